/*
 * A point of the north symbol's outline, which can be turned about the origin by a number of
 * degrees.
 */
namespace SybeRa.Core;

/// <summary>北の記号の形を作る点。</summary>
public readonly record struct NorthSymbolPoint(double X, double Y)
{
    /// <summary>原点のまわりに反時計回りに回した点。</summary>
    public NorthSymbolPoint Rotate(double degrees)
    {
        // Standard 2D rotation after converting to radians; for example, (0, 1) turned by 90 gives
        // (-1, 0).
        var radians = degrees * Math.PI / 180.0;
        return new NorthSymbolPoint(
            X * Math.Cos(radians) - Y * Math.Sin(radians),
            X * Math.Sin(radians) + Y * Math.Cos(radians));
    }
}
