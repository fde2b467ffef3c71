/*
 * Holds one layer's decoded tiles, checked and copied into read-only dictionaries. Both creation
 * paths run through one private constructor. It checks that the layer is usable, that every raster
 * is 256×256 at non-negative coordinates, that only landslide layers carry prefecture tiles, and
 * that prefecture codes come from ConditionalPrefectures. The public constructor also requires
 * each prefecture tile to sit at a key present in Tiles. WithMaskNeighbors, used by
 * HazardComposition, lifts only that position rule.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace SybeRa.Core;

/// <summary>一層の復号済みのタイル（docs/specs/07-hazard.md §8.1）。</summary>
public sealed class HazardLayerTiles
{
    /// <summary>
    /// A landslide layer must pass a non-null prefTiles, though an empty one is accepted. Any other
    /// layer may pass null or an empty dictionary, but not entries.
    /// </summary>
    public HazardLayerTiles(
        HazardLayer layer, IReadOnlyDictionary<(int x, int y), HazardRaster> tiles,
        IReadOnlyDictionary<int, IReadOnlyDictionary<(int x, int y), HazardRaster>>? prefTiles = null)
        : this(layer, tiles, prefTiles, false)
    {
    }
    /// <summary>
    /// Skips only the rule that prefecture tile keys must also be keys of tiles. Every other check
    /// still applies.
    /// </summary>
    internal static HazardLayerTiles WithMaskNeighbors(
        HazardLayer layer, IReadOnlyDictionary<(int x, int y), HazardRaster> tiles,
        IReadOnlyDictionary<int, IReadOnlyDictionary<(int x, int y), HazardRaster>>? prefTiles)
    {
        return new HazardLayerTiles(layer, tiles, prefTiles, true);
    }
    private HazardLayerTiles(
        HazardLayer layer, IReadOnlyDictionary<(int x, int y), HazardRaster> tiles,
        IReadOnlyDictionary<int, IReadOnlyDictionary<(int x, int y), HazardRaster>>? prefTiles,
        bool maskNeighbors)
    {
        // The layer is checked by HazardCatalog before any tile is examined.
        HazardCatalog.RequireUsable([layer]);
        // 府県別タイルは地すべりの層だけが持ち、その他の層では持たない。
        // 府県別タイルは取り込んだ域のタイルと同じ位置に限る（周りを許す場合を除く）。
        if ((layer.IsLandslide && prefTiles is null)
            || (!layer.IsLandslide && prefTiles is not null && prefTiles.Count > 0)
            || tiles.Any(pair => pair.Key.x < 0 || pair.Key.y < 0 || pair.Value.Width != 256 || pair.Value.Height != 256)
            || (prefTiles is not null
                && prefTiles.Any(pref => !ConditionalPrefectures.Contains(pref.Key)
                    || pref.Value.Any(pair => (!maskNeighbors && !tiles.ContainsKey(pair.Key))
                        || pair.Key.x < 0 || pair.Key.y < 0 || pair.Value.Width != 256 || pair.Value.Height != 256))))
        {
            throw new ArgumentException("ハザードの府県別タイルを確かめてください。");
        }
        Layer = layer;
        // The dictionaries are copied so later changes to the caller's dictionary do not show
        // through. The HazardRaster objects themselves are shared, not copied.
        Tiles = new ReadOnlyDictionary<(int x, int y), HazardRaster>(
            tiles.ToDictionary(pair => pair.Key, pair => pair.Value));
        var normalizedPref = prefTiles is null
            ? null
            : prefTiles.ToDictionary(
                pref => pref.Key,
                pref => (IReadOnlyDictionary<(int x, int y), HazardRaster>)
                    new ReadOnlyDictionary<(int x, int y), HazardRaster>(
                        pref.Value.ToDictionary(pair => pair.Key, pair => pair.Value)));
        // A null prefTiles is stored as an empty dictionary, so PrefTiles is never null.
        PrefTiles = new ReadOnlyDictionary<int, IReadOnlyDictionary<(int x, int y), HazardRaster>>(
            normalizedPref ?? new Dictionary<int, IReadOnlyDictionary<(int x, int y), HazardRaster>>());
    }

    public HazardLayer Layer { get; }

    /// <summary>取り込んだ域のタイル（タイル座標ごと）。</summary>
    public IReadOnlyDictionary<(int x, int y), HazardRaster> Tiles { get; }

    /// <summary>府県別タイルを持ちうる府県コード。</summary>
    public static IReadOnlyList<int> ConditionalPrefectures { get; } = Array.AsReadOnly([14, 26, 30, 31, 34, 42]);

    /// <summary>府県コードごとの府県別タイル。</summary>
    public IReadOnlyDictionary<int, IReadOnlyDictionary<(int x, int y), HazardRaster>> PrefTiles { get; }
}
