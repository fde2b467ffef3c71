namespace SybeRa;

/// <summary>What the shadow drawing reads from the drawing: the photos, and the north symbols and labels beside them.</summary>
internal sealed record ShadowDrawingSnapshot(
    IReadOnlyList<Core.ShadowPhoto> Photos,
    IReadOnlyList<Core.ShadowNorthSymbol> Symbols,
    IReadOnlyList<Core.ShadowNorthLabel> Labels);
