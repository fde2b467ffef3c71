/*
 * Holds a roof height mark whose text form is the full drawing label built from its height and
 * optional slope.
 */
namespace SybeRa.Core;

/// <summary>屋根伏図に置く1つの高さの印。</summary>
public sealed record RoofPoint(
    double X,
    double Y,
    double HeightM,
    bool LowQuality,
    RoofSlope? Slope = null,
    bool Warped = false)
{
    public override string ToString() =>
        RoofHeightText.DrawingLabel(HeightM, Slope, RoofLabelStyle.Full, false, null, 0);
}
