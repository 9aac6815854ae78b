/*
 * Installs an AppDomain.AssemblyResolve handler that loads a requested assembly from a manifest
 * resource named "embedded/<simple name>.dll" in this assembly. Each result is cached by name, so
 * later requests for that name return the same Assembly or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace FreeWiFiHotspot.App;

/// <summary>
/// Resolves formerly separate application assemblies from the single executable payload.
/// </summary>
internal static class EmbeddedAssemblyLoader
{
    /// <summary>
    /// Keyed case-insensitively by simple name. A null value records that no matching resource
    /// exists, so a miss is not looked up again.
    /// </summary>
    private static readonly Dictionary<string, Assembly?> Loaded = new(StringComparer.OrdinalIgnoreCase);

    public static void Register()
    {
        AppDomain.CurrentDomain.AssemblyResolve += static (sender, args) =>
        {
            var simpleName = new AssemblyName(args.Name).Name;
            if (simpleName is null || simpleName.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The lock makes concurrent resolutions of one name load it only once.
            lock (Loaded)
            {
                if (Loaded.TryGetValue(simpleName, out var cached))
                {
                    return cached;
                }

                using var stream = typeof(EmbeddedAssemblyLoader).Assembly
                    .GetManifestResourceStream("embedded/" + simpleName + ".dll");
                Assembly? assembly = null;
                if (stream is not null)
                {
                    using var memory = new MemoryStream();
                    stream.CopyTo(memory);
                    assembly = Assembly.Load(memory.ToArray());
                }

                Loaded[simpleName] = assembly;
                return assembly;
            }
        };
    }
}
