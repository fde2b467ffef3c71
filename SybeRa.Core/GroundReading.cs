/*
 * Defines a ground reading whose elevation is optional, and a labelled roof mark placed in
 * millimetres that prints as its label.
 */
namespace SybeRa.Core;

/// <summary>地面の高さを1本の点で選んだ結果。</summary>
public readonly record struct GroundReading(GroundReadingKind Kind, double? ElevationM = null);

public sealed record RoofMark(
    double XMm,
    double YMm,
    string Label,
    RoofMarkKind Kind = RoofMarkKind.Point)
{
    public override string ToString() => Label;
}
