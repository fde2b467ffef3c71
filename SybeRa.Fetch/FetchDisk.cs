using SybeRa.Core;
namespace SybeRa.Fetch;

internal static class FetchDisk
{
    private const long MaxReadBytes = 16L * 1024 * 1024;

    private static readonly AsyncLocal<string?> ManagedRoot = new();

    /// <summary>
    /// AsyncLocal lets the root flow with the async context. Disposing restores the previous root,
    /// so nested scopes must end in reverse order.
    /// </summary>
    internal static IDisposable UseBoundary(string boundary)
    {
        var previous = ManagedRoot.Value;
        ManagedRoot.Value = Path.GetFullPath(boundary);
        return new BoundaryScope(previous);
    }
    internal static void NoLinks(string path, string? boundary = null) =>
        FetchPathSafety.Check(path, boundary ?? Boundary(path));

    internal static string Boundary(string path)
    {
        var full = Path.GetFullPath(path);
        var managed = ManagedRoot.Value;
        // A scoped root containing the path wins. Otherwise the nearest ancestor named SYBERA (any
        // case), else the parent directory.
        if (managed is not null && ExportLocations.Within(full, managed))
            return managed;
        for (var current = full; current is not null;
            current = Path.GetDirectoryName(current))
            if (string.Equals(Path.GetFileName(current), "SYBERA",
                StringComparison.OrdinalIgnoreCase))
                return current;
        return Path.GetDirectoryName(full) ?? full;
    }

    internal static void Write(string path, byte[] bytes, string? boundary = null)
    {
        NoLinks(path, boundary);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target directory so the move stays on one volume;
        // CreateNew refuses an existing name.
        var temporary = Path.Combine(directory, ".write-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            // Checked again because the path may have changed during the write.
            NoLinks(path, boundary);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static byte[] Read(string path, string? boundary = null)
    {
        NoLinks(path, boundary);
        if (new FileInfo(path).Length > MaxReadBytes)
            throw new IOException("説明のファイルが大きすぎます。");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        // Rechecked on the open stream because the file can grow after the FileInfo check.
        if (stream.Length > MaxReadBytes)
            throw new IOException("説明のファイルが大きすぎます。");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    internal static FileStream Lock(string path, string code, string? boundary = null)
    {
        try
        {
            NoLinks(path, boundary);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // FileShare.None makes the open stream the lock, held until the caller disposes it.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new FetchFailure(2, code, "FetchCli.Locked");
        }
    }

    private sealed class BoundaryScope(string? previous) : IDisposable
    {
        public void Dispose() => ManagedRoot.Value = previous;
    }
}
