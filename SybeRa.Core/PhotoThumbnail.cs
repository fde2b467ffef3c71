namespace SybeRa.Core;

/// <summary>
/// 写真の見本。
/// </summary>
/// <param name="Set">見本を持つ写真の種類。</param>
/// <param name="ExpiresAt">見本を使える期限。</param>
/// <param name="Png">見本の図形。</param>
/// <param name="SetWrittenAtUtc">この見本を保存した時刻。</param>
public sealed record PhotoThumbnail(
    PhotoSet Set,
    DateTimeOffset ExpiresAt,
    byte[] Png,
    DateTime SetWrittenAtUtc)
{
    /// <summary>写真の種類の名前だけが見える短い名前を返す。</summary>
    public override string ToString() => $"写真の見本「{Set.Label}」";
}
