namespace SybeRa.Core;

/// <summary>
/// A tile's footprint on the ground, stripped down to the four numbers
/// [MosaicLayout] reads, so it does not depend on [FetchedImage].
/// </summary>
public sealed record TileFrame(double OriginEastingM, double OriginNorthingM, int WidthPx, int HeightPx);
