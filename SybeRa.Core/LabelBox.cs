using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// 文字の置き場。置く位置の空きを調べるとき、実際に描いた幅と高さで比べる
/// </summary>
public record struct LabelBox(double Left, double Top, double Width, double Height)
{
    /// <summary>右端</summary>
    public double Right => Left + Width;

    /// <summary>下端</summary>
    public double Bottom => Top + Height;

    /// <summary>
    /// ほかの置き場との重なり。<paramref name="gap"/> より近いものも重なる、と数える
    /// </summary>
    public bool Overlaps(LabelBox other, double gap) =>
        Left < other.Right + gap && other.Left < Right + gap &&
        Top < other.Bottom + gap && other.Top < Bottom + gap;

    /// <summary>デバッグ表示用</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"文字の置き場 左 {Left:0.#} 上 {Top:0.#} 幅 {Width:0.#} 高さ {Height:0.#}");
}
