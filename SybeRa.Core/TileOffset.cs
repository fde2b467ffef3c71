namespace SybeRa.Core;

/// <summary>
/// Where a tile sits relative to the centre tile of a cross mosaic.
/// East is +X and north is +Y here.
/// </summary>
public readonly record struct TileOffset(double EastM, double NorthM)
{
    /// <summary>The centre tile itself.</summary>
    public bool IsZero => EastM == 0 && NorthM == 0;
}
