/*
 * Caches hazard-layer tiles for one photo and assembles per-layer tile sets from that cache for
 * previews. FetchAsync lets one fetch run at a time through a gate, fetches only the layers the
 * cache cannot supply, checks the result, stores it, and then reads it back through TryRead. Apply
 * and Refresh rebuild HazardPreview instances from the same cache. _cached and _invalid are read
 * and written only under _sync. Invalidate empties the cache, makes later reads fail, and cancels
 * any fetch in progress.
 */
namespace SybeRa.Core;

/// <summary>地図の国土地理院タイルに依存しない、写真表示専用のハザード取得・キャッシュ。</summary>
public sealed class HazardPlaceTiles
{
    /// <summary>
    /// Guards _cached and _invalid; ReadLayer does not lock, so every caller takes this lock first.
    /// </summary>
    readonly object _sync = new();
    /// <summary>
    /// Lets only one FetchAsync run at a time, so a second caller sees what the first one stored
    /// instead of fetching the same layers again.
    /// </summary>
    readonly SemaphoreSlim _fetchGate = new(1, 1);
    /// <summary>
    /// Cancelled by Invalidate and linked into every fetch, so fetches in progress stop.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Nothing clears this once it is set, so after Invalidate every read on this instance fails.
    /// </summary>
    bool _invalid;
    /// <summary>
    /// Each entry pairs one layer's tiles with the range they were fetched for; ReadLayer prefers
    /// the entry added last.
    /// </summary>
    readonly List<HazardCachedLayer> _cached = [];

    public HazardPlaceTiles(FetchedImage source) => Source = source;
    public FetchedImage Source { get; }

    public bool IsCurrent(FetchedImage photo)
    {
        lock (_sync) return !_invalid && HazardPhotoIdentity.IsCurrent(Source, photo);
    }

    public void Invalidate()
    {
        // Marks the cache invalid under the lock before cancelling, so a fetch that ignores the
        // token still finds _invalid set when it goes to store its tiles.
        lock (_sync) { _invalid = true; _cached.Clear(); }
        _lifetime.Cancel();
    }

    /// <summary>縮小図用の、とても小さい取得内容を作る。</summary>
    public static HazardPlan ThumbnailPlan(FetchedImage photo, double heading, CropFrame frame)
    {
        var placement = HazardPhotoPlacement.Create(photo, heading, frame);
        // Only the first A4 view's tile range is used.
        var view = HazardPdfGeometry.Views(placement, HazardPdfPaper.A4)[0];
        var range = view.HazardRange ?? throw new ArgumentException(UiText.Get("HazardPlaceTiles.Text001", Language.Japanese));
        // Drops layers whose minimum zoom is finer than the range's zoom rather than rejecting the
        // plan.
        var layers = HazardCatalog.Layers.Where(l => l.IsUsable && l.MinZoom <= range.Z).ToArray();
        HazardCatalog.RequireUsable(layers);
        return new HazardPlan(placement, layers, range, 1, 1);
    }

    public bool TryRead(HazardPlan plan, out IReadOnlyList<HazardLayerTiles> tiles)
    {
        HazardCatalog.RequireUsable(plan.Layers);
        plan.Range.Validate();
        if (plan.Layers.Any(l => plan.Range.Z < l.MinZoom)) throw new ArgumentException(UiText.Get("HazardPlaceTiles.Text002", Language.Japanese));
        lock (_sync)
        {
            var result = new List<HazardLayerTiles>();
            // All or nothing: one unreadable layer gives an empty list and false. When the cache
            // is invalid, the loop is skipped and the method returns false with an empty list.
            if (!_invalid) foreach (var layer in plan.Layers)
                if (!ReadLayer(layer, plan.Range, out var layerTiles)) { tiles = Array.Empty<HazardLayerTiles>(); return false; }
                else result.Add(layerTiles);
            tiles = result;
            return !_invalid;
        }
    }

    public async Task<IReadOnlyList<HazardLayerTiles>> FetchAsync(
        HazardPlan plan, bool proAllowed,
        Func<HazardPlan, CancellationToken, Task<IReadOnlyList<HazardLayerTiles>>> fetch, CancellationToken token)
    {
        // The pro check runs before the plan is validated or any work starts.
        if (!proAllowed) throw new InvalidOperationException(HazardText.ProOnly + UiText.Get("Common.FullStop"));
        HazardCatalog.RequireUsable(plan.Layers);
        plan.Range.Validate();
        if (plan.Layers.Any(l => plan.Range.Z < l.MinZoom)) throw new ArgumentException(UiText.Get("HazardPlaceTiles.Text002", Language.Japanese));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        await _fetchGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // Waiting for the gate can take time, so the token is checked again once the gate is
            // held.
            linked.Token.ThrowIfCancellationRequested();
            HazardLayer[] missing;
            // The missing layers are worked out only after the gate is held, so layers stored by
            // the previous caller are not fetched again.
            lock (_sync) missing = plan.Layers.Where(l => !ReadLayer(l, plan.Range, out _)).ToArray();
            if (missing.Length > 0)
            {
                var request = new HazardPlan(plan.Placement, missing, plan.Range, plan.Width, plan.Height);
                var fetched = await Task.Run(() => fetch(request, linked.Token), linked.Token).ConfigureAwait(false);
                linked.Token.ThrowIfCancellationRequested();
                // The result must have one set per missing layer with no repeated layer, and no
                // tile outside the plan's range. For example, two sets for the same layer fail the
                // Distinct count.
                if (fetched.Count != missing.Length || fetched.Select(s => s.Layer).Distinct().Count() != missing.Length ||
                    fetched.Any(s => !missing.Contains(s.Layer) || s.Tiles.Keys.Any(k => !plan.Range.Contains(k.x, k.y))))
                    throw new InvalidOperationException(UiText.Get("HazardComposer.Text002", Language.Japanese));
                lock (_sync)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    // Invalidate may have run while fetch was working, so nothing is stored into a
                    // cleared cache.
                    if (_invalid) throw new OperationCanceledException(linked.Token);
                    foreach (var set in fetched)
                    {
                        // Removes older entries for this layer that HazardPreview.Covers reports
                        // for the new range, then adds the new set last so ReadLayer prefers it.
                        _cached.RemoveAll(c => c.Tiles.Layer == set.Layer && HazardPreview.Covers(plan.Range, c.Range));
                        _cached.Add(new(plan.Range, set));
                    }
                }
            }
            linked.Token.ThrowIfCancellationRequested();
            // TryRead fails here only if the cache was invalidated after storing, which is
            // reported as a cancellation.
            return TryRead(plan, out var tiles) ? tiles : throw new OperationCanceledException(linked.Token);
        }
        finally { _fetchGate.Release(); }
    }

    /// <summary>キャッシュ済みの段階のうち、重ねるものが出そろう、もっとも細かい段階を選ぶ。</summary>
    public int? CoveredZoom(HazardPhotoPlacement placement, IReadOnlyList<HazardLayer> layers, bool requireAll = true)
    {
        // Zooms are ordered finest first, so the first one that reads successfully is the answer.
        int[] cached; lock (_sync) cached = _cached.Select(c => c.Range.Z).Distinct().OrderByDescending(z => z).ToArray();
        // An ArgumentException, for example a zoom below a layer's MinZoom, only skips that zoom.
        foreach (int z in cached) try
        {
            var plan = HazardTilePlanner.AtZoom(placement, layers, z);
            // With requireAll false, each layer is tried on its own one-layer plan, and any single
            // readable layer is enough.
            if (requireAll ? TryRead(plan, out _) : layers.Any(layer => TryRead(new(placement, [layer], plan.Range, 1, 1), out _))) return z;
        }
        catch (ArgumentException) { }
        return null;
    }

    public HazardPreview Apply(HazardPreview preview, HazardPlan needed)
    {
        if (!IsCurrent(preview.Source)) return preview;
        // Refreshes existing entries first. Then each needed layer the cache can read replaces
        // every entry for that layer, whatever its range.
        var cached = Refresh(preview).Cached.ToList();
        lock (_sync) foreach (var layer in needed.Layers)
            if (ReadLayer(layer, needed.Range, out var tiles))
            { cached.RemoveAll(c => c.Tiles.Layer == layer); cached.Add(new(needed.Range, tiles)); }
        return new HazardPreview(preview.Source, preview.Selection, preview.Zoom, cached) { PlaceTiles = this };
    }

    public HazardPreview Refresh(HazardPreview preview)
    {
        if (!IsCurrent(preview.Source)) return preview;
        lock (_sync)
        {
            // The old tiles act as fallback, so an entry keeps its coverage. With a fallback,
            // ReadLayer fails only when the cache is invalid, and then the item stays as it is.
            var cached = preview.Cached.Select(item => ReadLayer(item.Tiles.Layer, item.Range, out var tiles, item.Tiles)
                ? new HazardCachedLayer(item.Range, tiles!) : item).ToArray();
            return new HazardPreview(preview.Source, preview.Selection, preview.Zoom, cached) { PlaceTiles = this };
        }
    }

    /// <summary>
    /// The caller must hold _sync.
    /// </summary>
    bool ReadLayer(HazardLayer layer, HazardTileRange range, out HazardLayerTiles result, HazardLayerTiles? fallback = null)
    {
        result = null!;
        if (_invalid) return false;
        // Only entries at the requested zoom count; other zoom levels are never mixed in.
        var sets = _cached.Where(c => c.Tiles.Layer == layer && c.Range.Z == range.Z).ToArray();
        var tiles = new Dictionary<(int x, int y), HazardRaster>();
        Dictionary<int, Dictionary<(int x, int y), HazardRaster>>? prefTiles = layer.IsLandslide
            ? HazardLayerTiles.ConditionalPrefectures.ToDictionary(p => p, _ => new Dictionary<(int x, int y), HazardRaster>())
            : null;
        for (int y = range.YMin; y <= range.YMax; y++) for (int x = range.XMin; x <= range.XMax; x++)
        {
            var source = sets.LastOrDefault(c => c.Range.Contains(x, y));
            // Without a fallback, one uncovered tile fails the whole layer. A covered tile missing
            // from its set's dictionary is left out and does not fail the layer.
            if (source == null && fallback == null) return false;
            var key = (x, y);
            if ((source?.Tiles ?? fallback)!.Tiles.TryGetValue(key, out var raster)) tiles[key] = raster;
        }
        // 県ごとの絵は、表示範囲の縁の外側1タイル分も集める
        if (prefTiles != null) for (int y = range.YMin - 1; y <= range.YMax + 1; y++) for (int x = range.XMin - 1; x <= range.XMax + 1; x++)
        {
            // In the outer ring an uncovered tile is skipped instead of failing the layer.
            var set = sets.LastOrDefault(c => c.Range.Contains(x, y))?.Tiles ?? fallback;
            if (set == null) continue;
            var key = (x, y);
            foreach (var mask in set.PrefTiles)
                if (mask.Value.TryGetValue(key, out var raster)) prefTiles[mask.Key][key] = raster;
        }
        // Non-landslide layers pass null for the per-prefecture tiles.
        result = HazardLayerTiles.WithMaskNeighbors(layer, tiles, prefTiles?.ToDictionary(p => p.Key, p => (IReadOnlyDictionary<(int, int), HazardRaster>)p.Value));
        return true;
    }
}
