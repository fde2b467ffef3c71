/*
 * Holds ground sample points and a chosen set of them; the set's ground elevation is the mean of
 * its point elevations, averaged as decimal, so an empty set makes GroundM throw.
 */
using System.Globalization;

namespace SybeRa.Core;

/// <summary>地面の場所(標高)を取るために置いた1本の点。</summary>
public sealed record GroundPoint(double X, double Y, double ElevationM)
{
    /// <summary>
    /// The invariant culture with format 0 rounds coordinates to whole units, so X 12.6 prints as
    /// 13.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"地面の点({X:0}, {Y:0})");
}

/// <summary>地面として置いた点の組。</summary>
public sealed record GroundChoice(IReadOnlyList<GroundPoint> Points)
{
    public const int MaxPoints = 20;

    public static string MaxPointsMessage => UiText.Format("RoofHeights.Text001", MaxPoints);

    /// <summary>点ごとに高さが違うときの、地面の扱い(算術平均)。</summary>
    public double GroundM => (double)Points.Average(point => (decimal)point.ElevationM);

    public override string ToString() => $"指定した地面 {Points.Count} 点";
}
