/*
 * Holds a UTM rectangle with north above south, because pixel rows grow downward while northing
 * shrinks. Points on the west and north edges count as inside, but points on the east and south
 * edges do not. Intersecting boxes that don't overlap gives an empty box instead of failing. A
 * pixel rectangle maps to north as origin minus row times pixel size, so row 10 at 0.5 m with
 * origin north 4000 gives north 3995.
 */
using System.Globalization;

namespace SybeRa.Core;

/// <summary>画像をぴったり覆う UTM の四角。</summary>
/// <remarks>
///  北が上だから N と S は逆に並ぶ。`N &gt; S` はその確認でもある。
/// </remarks>
public readonly record struct UtmBox(double West, double North, double East, double South)
{
    /// <summary>四角が空か(大きさがない)を示す。</summary>
    public bool IsEmpty => East <= West || North <= South;

    /// <summary>点が入っているか。西と北の辺は含み、東と南の辺は含まない。</summary>
    public bool Contains(double eastingM, double northingM) =>
        eastingM >= West && eastingM < East && northingM <= North && northingM > South;

    /// <summary>交わり。重ならないときは空の四角になる。</summary>
    public UtmBox Intersect(UtmBox other) =>
        new(Math.Max(West, other.West), Math.Min(North, other.North), Math.Min(East, other.East), Math.Max(South, other.South));

    /// <summary>画素の四角を、原点と画素の大きさから UTM の四角に直す。</summary>
    public static UtmBox FromPixels(PixelRect rect, double originE, double originN, double pixelSizeM) =>
        new(originE + rect.X * pixelSizeM,
            originN - rect.Y * pixelSizeM,
            originE + rect.Right * pixelSizeM,
            originN - rect.Bottom * pixelSizeM);

    /// <summary>
    /// Prints up to two decimals in the invariant culture, so a west of 500000.1234 shows as
    /// 500000.12.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"UTM の四角 西 {West:0.##} 北 {North:0.##} 東 {East:0.##} 南 {South:0.##}");
}
