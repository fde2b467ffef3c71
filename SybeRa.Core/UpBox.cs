using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// 図面の上に置く四角
/// </summary>
public readonly record struct UpBox(double Left, double Top, double Width, double Height)
{
    /// <summary>デバッグ表示用</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"図面の四角 左 {Left:0.#} 上 {Top:0.#} 幅 {Width:0.#} 高さ {Height:0.#}");
}
