namespace SybeRa.Core;

/// <summary>
/// A cross mosaic that was interrupted part-way through.
///
/// It holds onto the tiles that did arrive, so an interrupted run can be resumed
/// without fetching them again.
///
/// Tiles are stored in the order of <see cref="Offsets"/> (centre first), and
/// [FetchedImage.CacheId] records which tile landed in each slot.
/// </summary>
public sealed class MosaicSession : ITileSlots
{
    private readonly FetchedImage?[] _tiles;

    public MosaicSession(LatLng center, SolarRange range)
    {
        Center = center;
        Range = range;
        Offsets = MosaicLayout.Offsets(range);
        // One slot per offset, all null at the start, so Total counts slots rather than fetched
        // tiles.
        _tiles = new FetchedImage?[Offsets.Count];
    }

    public LatLng Center { get; }
    public SolarRange Range { get; }

    /// <summary>Tile offsets, centre first.</summary>
    public IReadOnlyList<TileOffset> Offsets { get; }

    public int Total => _tiles.Length;
    /// <summary>
    /// Scans every slot on each read.
    /// </summary>
    public int Fetched => _tiles.Count(tile => tile is not null);

    /// <summary>
    /// Whether this session is for the area being asked about. A new address draws from
    /// scratch rather than appending, so its centre or requested size is what settles it.
    /// </summary>
    public bool Matches(LatLng center, SolarRange range) =>
        Center == center
        && Range == range;

    /// <summary>The first tile that has not been fetched, centre out, or <c>null</c> when complete.</summary>
    public int? NextMissing()
    {
        int index = Array.FindIndex(_tiles, tile => tile is null);
        // FindIndex returns -1 once every slot is filled, and that becomes null here.
        return index < 0 ? null : index;
    }

    /// <summary>Tiles not yet fetched, in centre-out order.</summary>
    public IReadOnlyList<int> Missing()
    {
        var missing = new List<int>();
        for (int index = 0; index < _tiles.Length; index++)
        {
            if (_tiles[index] is null) missing.Add(index);
        }
        return missing;
    }

    public void Store(int index, FetchedImage tile)
    {
        // Replaces any tile already in the slot. An index outside Offsets throws
        // IndexOutOfRangeException.
        _tiles[index] = tile;
    }

    /// <summary>The tiles' cache ids in slot order, <c>null</c> where a tile is missing.</summary>
    public IReadOnlyList<string?> CacheIds() =>
        _tiles.Select(tile => tile?.CacheId).ToArray();

    /// <summary>
    /// Builds the mosaic from the tiles held here.
    ///
    /// Refuses with [MosaicException] while any tile is still missing, rather than
    /// trusting the caller.
    /// </summary>
    public FetchedImage Build()
    {
        if (NextMissing() is not null)
        {
            throw new MosaicException(UiText.Get("MosaicBuilder.Text001"));
        }

        // The null-forgiving select holds because the check above found no empty slot. Tiles go in
        // slot order, which matches Offsets.
        return MosaicBuilder.Build(Center, Range, _tiles.Select(tile => tile!).ToArray());
    }
}
