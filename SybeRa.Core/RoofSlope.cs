/*
 * Holds a roof slope in degrees; its text comes from RoofHeightText.
 */
namespace SybeRa.Core;

/// <summary>屋根の勾配。度</summary>
public readonly record struct RoofSlope(double SlopeDeg)
{
    public override string ToString() => RoofHeightText.SlopeText(this);
}
