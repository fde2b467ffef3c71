/*
 * Wraps another tile source: hazard requests go through the shared place cache, handing it the pro
 * flag and the inner fetch, while base-layer requests pass straight through when pro is allowed.
 */
namespace SybeRa.Core;

public sealed class HazardPdfCachedTiles(
    HazardPlaceTiles cache, IHazardPdfTiles inner, bool proAllowed, HazardPdfView? photoView = null) :
    IHazardPdfTiles
{
    public HazardPdfView? PhotoView { get; } = photoView;
    public Task<IReadOnlyList<HazardLayerTiles>> HazardAsync(HazardPlan plan, CancellationToken token)
        => cache.FetchAsync(plan, proAllowed, inner.HazardAsync, token);

    public Task<IReadOnlyDictionary<(int X, int Y), HazardRaster>> BaseAsync(
        string layer, HazardTileRange range, CancellationToken token)
    {
        // Rejects before the inner source is called, so a non-pro caller never starts a base
        // fetch.
        if (!proAllowed) throw new InvalidOperationException(HazardText.ProOnly + UiText.Get("Common.FullStop"));
        return inner.BaseAsync(layer, range, token);
    }
}
