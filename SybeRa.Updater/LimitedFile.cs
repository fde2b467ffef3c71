/*
 * Reads a whole file into memory only if it fits under a byte limit. It throws
 * UpdateRejectedException when the length is over the limit up front, and also when bytes remain
 * after the buffer has filled.
 */
namespace SybeRa.Updater;

/// <summary>
/// 大きさに上限を設けてファイルを読む。上限を超えるものは読まずに拒む。
/// </summary>
public static class LimitedFile
{
    public static byte[] Read(string path, int maxBytes, string label)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maxBytes)
            throw new UpdateRejectedException($"{label}が大きすぎるので読みません。");

        var buffer = new byte[(int)stream.Length];
        var total = 0;
        int read;
        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;

        // 読んでいる間に伸びた時も拒む
        if (stream.ReadByte() >= 0)
            throw new UpdateRejectedException($"{label}が大きすぎるので読みません。");

        // Trims the buffer when the file shrank while being read.
        return total == buffer.Length ? buffer : buffer[..total];
    }
}
