using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System;

/// <summary>
/// The async file helpers that net48 lacks. Linked into each project that uses them.
/// </summary>
internal static class FileAsync
{
    // UTF-8 without a byte order mark, as the newer File.WriteAllTextAsync writes.
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    public static async Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        using var reader = new StreamReader(stream, Utf8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    public static async Task WriteAllTextAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        var bytes = Utf8.GetBytes(text);
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// net48's File.Move cannot overwrite; File.Replace swaps an existing destination in one step.
    /// </summary>
    public static void MoveOverwrite(string source, string destination)
    {
        if (File.Exists(destination))
        {
            File.Replace(source, destination, null);
        }
        else
        {
            File.Move(source, destination);
        }
    }
}
