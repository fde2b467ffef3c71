using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// 屋根の勾配の面。鍵・傾斜・面積と、面の外周の点列を持つ。
/// </summary>
public sealed record RoofFaceRegion(
    RoofFaceKey Key,
    RoofSlope Slope,
    double AreaM2,
    IReadOnlyList<IReadOnlyList<ViewPoint>> Loops)
{
    /// <summary>文字で出すときは傾斜と面積だけ</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"勾配の面({RoofHeightText.SlopeText(Slope)}・{AreaM2:0} m²)");
}
