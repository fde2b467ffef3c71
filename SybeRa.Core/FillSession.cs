using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// The missing tiles of one underfilled capture and the tiles they fill.
/// A tile that fails may be refetched until it arrives.
/// </summary>
public sealed class FillSession : ITileSlots
{
    /// <summary>
    /// A null slot is a tile not yet fetched; slots line up with Tiles by index.
    /// </summary>
    private readonly FetchedImage?[] _images;

    public FillSession(IReadOnlyList<FillTile> tiles)
    {
        Tiles = tiles;
        _images = new FetchedImage?[tiles.Count];
    }

    public IReadOnlyList<FillTile> Tiles { get; }
    public int Total => _images.Length;
    public int Fetched => _images.Count(image => image is not null);

    public IReadOnlyList<FetchedImage> FetchedImages =>
        _images.Where(image => image is not null).Select(image => image!).ToArray();

    /// <summary>
    /// Indices come back in ascending order and can be passed straight to Store for a refetch.
    /// </summary>
    public IReadOnlyList<int> Missing() =>
        Enumerable.Range(0, _images.Length).Where(index => _images[index] is null).ToArray();

    /// <summary>
    /// Storing again at an index replaces the earlier image, and an index outside Tiles throws.
    /// </summary>
    public void Store(int index, FetchedImage tile) => _images[index] = tile;

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"補う取得 {Total} 枚中 {Fetched} 枚");
}
