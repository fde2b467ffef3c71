namespace SybeRa.Core;

/// <summary>Where a tile lands, in integer pixels from the mosaic's top-left corner.</summary>
public readonly record struct TilePlacement(int X, int Y);
