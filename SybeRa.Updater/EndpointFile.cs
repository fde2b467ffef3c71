/*
 * Keeps the server address record as a small JSON file and decides when that record may change.
 * Read and ReadForUpdate both parse it leniently into an EndpointRecord and treat a missing,
 * oversized or malformed file as absent. Only ReadForUpdate throws EndpointUnreadableException
 * when the file exists but cannot be opened. Accept takes a lock file beside the record, rereads
 * the record under that lock and refuses a lower sequence. It then writes through a temporary file
 * that is moved over the path. TransientFileError separately sorts file exceptions into ones worth
 * retrying and ones that are not.
 */
using System.Text.Json;

namespace SybeRa.Updater;

/// <summary>
/// このPCの『サーバの住所』。署名されたリリースを受け入れた時にだけ書く。
/// 指したPCのファイルをそのまま鍵に使うので、偽装された住所はもともと何の力もない。
/// </summary>
/// <remarks>
/// JSON スキーマ:
/// { "serverUrl": "https://...", "sequence": 1, "issuedAt": "..." }
/// 署名済みリリースを受け入れた時にのみ書く。
/// </remarks>
public sealed record EndpointRecord(Uri ServerUrl, long Sequence, DateTimeOffset IssuedAt);

public static class EndpointFile
{
    /// <summary>テストから実体のパスを差し替えるための環境変数。</summary>
    public const string EnvironmentVariable = "SYBERA_ENDPOINT_FILE";

    /// <summary>
    /// 64 * 1024 = 65,536 bytes; LimitedFile rejects anything larger, and ReadForUpdate then treats
    /// it as absent.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024;

    public static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeRa", "endpoint.json");

    /// <summary>
    /// An unset or empty variable falls back to DefaultPath; any non-empty value is used exactly as
    /// given.
    /// </summary>
    public static string ResolvePath()
        => Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } overridden
            ? overridden : DefaultPath;

    /// <summary>
    /// 表示側の読み方。読めない・無理な形は「無い」と同じ。
    /// </summary>
    public static EndpointRecord? Read(string path)
    {
        // Folds the present-but-unreadable case into null, so callers of Read cannot tell it from
        // a missing file.
        try { return ReadForUpdate(path); }
        catch (EndpointUnreadableException) { return null; }
    }

    /// <summary>
    /// 決める側の読み方 — 在るのに読めない時は、無かった時と区別して例外にする。
    /// </summary>
    public static EndpointRecord? ReadForUpdate(string path)
    {
        byte[] bytes;
        try
        {
            // Only a missing file, a missing directory or the size rejection mean absent; any
            // other IO or access error means the file exists but could not be read.
            bytes = LimitedFile.Read(path, MaxFileBytes, "サーバの住所のファイル");
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (UpdateRejectedException) { return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 存在はするが読めない。無かった時と混ぜない
            throw new EndpointUnreadableException(ex);
        }

        try
        {
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            // 署名を確かめていないので、境界でも形を確かめる
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("serverUrl", out var u) && u.ValueKind == JsonValueKind.String
                && Uri.TryCreate(u.GetString(), UriKind.Absolute, out var url)
                && root.TryGetProperty("sequence", out var s) && s.TryGetInt64(out var sequence))
            {
                // issuedAt is optional: when it is missing or not a date string, the record
                // carries DateTimeOffset.MinValue instead of being rejected.
                var issued = root.TryGetProperty("issuedAt", out var i)
                    && i.ValueKind == JsonValueKind.String && i.TryGetDateTimeOffset(out var d)
                    ? d : DateTimeOffset.MinValue;
                return new EndpointRecord(url, sequence, issued);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return null;
    }

    /// <summary>
    /// 採る列番号の下限。ファイルが無い時は <c>0</c>。
    /// 在るのに読めない時は <see cref="EndpointUnreadableException"/> をそのまま送出する —
    /// 呼び出し側はこの例外を「拒んだ」として数える。
    /// </summary>
    public static long MinimumSequence(string path)
        => ReadForUpdate(path)?.Sequence ?? 0;

    /// <summary>
    /// サーバの住所のファイルの横に置いた鍵ファイルで錠を取る。取れなければ <c>null</c>。
    /// </summary>
    public static UpdateLock? TryLock(string path, TimeSpan wait)
        => UpdateLock.TryAcquireFile(path + ".lock", wait);

    /// <summary>
    /// 署名を確かめたリリースだけから作る。
    /// 列番号が今の記録より小さい時は書かずに <c>false</c> を返す。
    /// </summary>
    public static bool Accept(string path, ReleaseManifest manifest)
        => Accept(path, manifest, LockWait);

    /// <summary>
    /// Throws IOException if the lock is not obtained within lockWait, and lets
    /// EndpointUnreadableException from the reread propagate, so nothing is written in either case.
    /// </summary>
    public static bool Accept(string path, ReleaseManifest manifest, TimeSpan lockWait)
    {
        // 錠が取れない時は書かない — 二つの処理が別々に通って上書きし合うのを止めるため。
        using var owned = TryLock(path, lockWait)
            ?? throw new IOException("サーバの住所のファイルの鍵が取れません。");
        // 錠の内側で今の記録を読み直す。列番号は下へは下がらない。
        var current = ReadForUpdate(path);
        // Example: with a stored sequence of 5, manifest 4 returns false and manifest 5 passes; a
        // missing record counts as 0.
        if (manifest.Sequence < (current?.Sequence ?? 0)) return false;
        // 同じ住所と同じ列番号なら書き直さずに済ませる
        if (current is { } c && c.Sequence == manifest.Sequence
            && c.ServerUrl == manifest.ServerUrl) return true;

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing to path.tmp first means the path holds either the old contents or the complete
        // new ones.
        var temp = path + ".tmp";
        using (var stream = File.Create(temp))
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("serverUrl", manifest.ServerUrl.ToString());
            writer.WriteNumber("sequence", manifest.Sequence);
            writer.WriteString("issuedAt", manifest.IssuedAt);
            writer.WriteEndObject();
        }
        // Replaces an existing record in one move; without overwrite the move would fail once the
        // record exists.
        File.Move(temp, path, overwrite: true);
        return true;
    }
}

/// <summary>
/// ファイルは在るが読めない(<see cref="EndpointFile.ReadForUpdate"/> だけが送出する)。
/// 無かった時の <c>null</c> とは区別する。
/// </summary>
public sealed class EndpointUnreadableException : IOException
{
    public EndpointUnreadableException(Exception inner)
        : base($"サーバの住所のファイルを読めません({inner.GetType().Name})。", inner) { }
}

/// <summary>
/// 少し待てば自然に治りうるファイルの掴みあいかどうかを判定する。
/// <para>
/// アクセス拒否・共有違反・鍵のかかったファイル・その他の <c>IOException</c> は一時的とみなす。
/// ファイルやディレクトリが無い・途中で終わった・パスが長すぎる時は一時的とみなさない。
/// </para>
/// </summary>
public static class TransientFileError
{
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// Arm order matters: FileNotFoundException, DirectoryNotFoundException, EndOfStreamException,
    /// PathTooLongException and FileLoadException all derive from IOException, so they must match
    /// before the catch-all IOException arm. FileLoadException counts only for the two named
    /// HResults.
    /// </summary>
    public static bool Is(Exception exception) => exception switch
    {
        UnauthorizedAccessException => true,
        FileNotFoundException
            or DirectoryNotFoundException or EndOfStreamException or PathTooLongException => false,
        FileLoadException ex => ex.HResult == SharingViolation || ex.HResult == LockViolation,
        IOException => true,
        _ => false,
    };
}
