/*
 * Holds an extreme point's position and height; ToString prints metres to one decimal.
 */
namespace SybeRa.Core;

/// <summary>最高點・最低點才有的資料。</summary>
public sealed record RoofExtremePoint(double X, double Y, double HeightM)
{
    public override string ToString() => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{HeightM:0.0} m");
}
