/*
 * Immutable records for plan points, cornered buildings with heights, and label corner-tip pairs.
 */
namespace SybeRa.Core;
public readonly record struct ShadowPoint(double X, double Y);
public sealed record ShadowBuilding(IReadOnlyList<ShadowPoint> Corners, double HeightM);
public readonly record struct ShadowLabelCorner(ShadowPoint Corner, ShadowPoint Tip);
