// Stand-in for the Windows Runtime API (Windows.ApplicationModel), which no package serves here.
// Like any unpackaged process, this one has no package identity, so Package.Current throws.
using System;

namespace Windows.ApplicationModel;

public sealed class Package
{
    private Package()
    {
    }

    public static Package Current => throw new InvalidOperationException("The process has no package identity.");

    public PackageId Id { get; } = new();
}

public sealed class PackageId
{
    public string FamilyName { get; } = string.Empty;
}
