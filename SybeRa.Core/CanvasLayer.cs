namespace SybeRa.Core;

/// <summary>
/// 写真の画像と置き場を集めた図の1つの部品。
/// </summary>
/// <param name="ImageBytes">貼る写真の画像の中身。</param>
/// <param name="X">横の置き場。</param>
/// <param name="Y">縦の置き場。</param>
/// <param name="Coverage">実際に写真がある四角。</param>
internal sealed record CanvasLayer(
    byte[] ImageBytes,
    int X,
    int Y,
    IReadOnlyList<PixelRect>? Coverage = null)
{
    /// <summary>どこに置く写真かを短い言葉で返す。</summary>
    public override string ToString() => $"写真の置き場 左 {X} 上 {Y}";
}
