namespace SybeRa.Core;

/// <summary>最初の写真の格子。あとから埋める区画の基準になる。</summary>
public sealed record FillLattice(double OriginEastingM, double OriginNorthingM, int WidthPx, int HeightPx);
