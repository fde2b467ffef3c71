/*
 * Narrows cached decoded tiles to the plan's layers and tile range, then hands them to
 * HazardComposer, which does the compositing. The public overload passes no progress callback, and
 * the internal one can report each finished row per layer. Landslide layers' prefecture tiles are
 * rebuilt through WithMaskNeighbors, so prefecture tiles that have no matching main tile still
 * pass validation.
 */
using System.Linq;

namespace SybeRa.Core;

/// <summary>取得済みのタイルを、目立つ順（重ねる順）に見える画像へ直す（docs/specs/07-hazard.md §8.2）。</summary>
public static class HazardComposition
{
    /// <summary>指定して取得済みの各タイルを、目立つ順（重ねる順）に合成する。</summary>
    public static IReadOnlyList<HazardLayerImage> Compose(
        HazardPlan plan, IEnumerable<HazardLayerTiles> cached, int transparency,
        CancellationToken token = default)
    {
        // Progress reporting is internal only, so public callers always get a null row callback.
        return Compose(plan, cached, transparency, token, null);
    }
    internal static IReadOnlyList<HazardLayerImage> Compose(
        HazardPlan plan, IEnumerable<HazardLayerTiles> cached, int transparency, CancellationToken token,
        Action<HazardLayer, int>? rowCompleted)
    {
        // Cancellation is checked once before the LINQ filtering, which does not watch the token
        // itself.
        token.ThrowIfCancellationRequested();
        // 計画の層だけを残し、取り込んだ域のタイルに絞る。地すべりの府県別タイルは周り一枚分まで残す。
        HazardLayerTiles[] ordered = (from item in cached
                                      where plan.Layers.Contains(item.Layer)
                                      select HazardLayerTiles.WithMaskNeighbors(
                                          item.Layer,
                                          item.Tiles.Where(pair => plan.Range.Contains(pair.Key.x, pair.Key.y, 0))
                                                    .ToDictionary(pair => pair.Key, pair => pair.Value),
                                          item.Layer.IsLandslide
                                              ? item.PrefTiles.ToDictionary(
                                                    pref => pref.Key,
                                                    pref => (IReadOnlyDictionary<(int x, int y), HazardRaster>)pref.Value
                                                        .Where(pair => plan.Range.Contains(pair.Key.x, pair.Key.y, 1))
                                                        .ToDictionary(pair => pair.Key, pair => pair.Value))
                                              : null)).ToArray();
        // The array keeps the order of cached, not the order of plan.Layers. Cached layers that
        // are not in the plan are dropped, and plan layers missing from cached are simply absent.
        return HazardComposer.Compose(plan, ordered, transparency, token, rowCompleted);
    }
}
