using System.Diagnostics;
using System.Text;

namespace SybeRa.Updater;

/// <summary>
///     The cross-process lock: <c>.lock</c> in the versions directory, held exclusively so that only one process
///     writes into that folder at a time.
/// </summary>
/// <remarks>
///     The lock is taken with <see cref="FileShare.None" />: an exclusive open is the conventional,
///     driver-independent exclusion, and it is enforced by the file server itself.
/// </remarks>
public sealed class UpdateLock : IDisposable
{
    /// <summary>Test seam: fired once per attempt that finds the lock file held.</summary>
    internal static event Action<string>? Contended;
    public const string FileName = ".lock";
    private readonly FileStream _stream;

    /// <summary>
    /// The lock is exactly the open handle; disposing closes it and frees the file for the next
    /// process.
    /// </summary>
    private UpdateLock(FileStream stream) => _stream = stream;

    /// <summary>
    ///     Takes the lock, waiting up to <paramref name="wait" />.
    ///     <c>null</c> is the normal "someone else is already updating" answer, not an error.
    /// </summary>
    public static UpdateLock? TryAcquire(string versionsDirectory, TimeSpan wait) =>
        TryAcquireFile(Path.Combine(versionsDirectory, FileName), wait);

    /// <summary>
    ///     The lock at an explicit path, with the same wait, share mode, and null
    ///     answer as the version lock.
    /// </summary>
    public static UpdateLock? TryAcquireFile(string lockPath, TimeSpan wait)
    {
        // The path is made absolute once, so every attempt and every Contended report uses the
        // same path.
        string path = Path.GetFullPath(lockPath);
        // Measured from the first attempt, so the sleeps add up to about the wait.
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // This is inside the try, so failing to create the folder is retried like a held
                // lock.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The file is never deleted; its existence means nothing. Only an open handle
                // excludes others, because FileShare.None makes any other open fail.
                var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return new UpdateLock(stream);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A held lock file is a normal state; each loss is reported through Contended.
                Contended?.Invoke(path);
                TimeSpan remaining = wait - deadline.Elapsed;
                // There is always at least one attempt. A zero wait tries once and returns null.
                if (remaining <= TimeSpan.Zero)
                    return null;
                // Sleeps in steps of at most 100 ms, shortened to what is left. A 250 ms wait
                // tries at about 0, 100, 200 and 250 ms.
                Thread.Sleep(remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100));
            }
        }
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>
///     The updater's own log file, kept apart from the CAD's.
/// </summary>
public sealed class UpdateLog
{
    /// <summary>
    ///     How large the log file may grow (256 KiB).
    /// </summary>
    private const long MaxBytes = 256L * 1024;

    // Serializes appends within this process.
    private static readonly object Gate = new();
    /// <summary>
    /// A null path makes every Write return at once.
    /// </summary>
    private readonly string? _path;

    /// <summary>A null path makes a log that writes nothing.</summary>
    public UpdateLog(string? path) => _path = path;

    /// <summary>
    ///     Appends one line with the time. Never throws: the log is only a witness, so a line that cannot be written is
    ///     dropped. A file that would pass <see cref="MaxBytes" /> keeps only its newer half.
    /// </summary>
    public void Write(string message)
    {
        if (_path is null)
            return;
        try
        {
            // The text is built outside the lock to keep the locked part short.
            byte[] line = Encoding.UTF8.GetBytes(
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{Environment.ProcessId}] {message}\n");
            lock (Gate)
            {
                // Sharing read, write and delete lets other processes open the same log while this
                // one appends.
                using var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.ReadWrite | FileShare.Delete);
                // For example, 262,000 bytes plus a 200-byte line passes 262,144. The last 131,072
                // bytes are kept, starting after their first newline.
                if (stream.Length + line.Length > MaxBytes)
                {
                    // The older half goes, cut at a line start so no line is left torn.
                    var kept = new byte[Math.Min(stream.Length, MaxBytes / 2)];
                    stream.Seek(-kept.Length, SeekOrigin.End);
                    stream.ReadExactly(kept);
                    // With no newline in the kept part, IndexOf gives -1, so start is 0 and the
                    // whole part is kept.
                    int start = Array.IndexOf(kept, (byte)'\n') + 1;
                    stream.SetLength(0);
                    stream.Write(kept, start, kept.Length - start);
                }

                // Appends at the end whether or not the file was just trimmed.
                stream.Seek(0, SeekOrigin.End);
                stream.Write(line);
            }
        }
        catch (Exception)
        {
            // Nothing the log can do about its own file; the work it records goes on.
        }
    }

    /// <summary>
    ///     The address as text, without query, fragment, or userinfo. A query can be
    ///     anything a host was told, so none of it reaches the log. A relative address
    ///     is named without its components being read, because reading them would throw.
    /// </summary>
    public static string Location(Uri url) => url.IsAbsoluteUri
        ? url.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped)
        : "(相対の住所)";
}
