/*
 * Pastes a photo first and then optionally attaches a hazard preview, so a failed hazard step
 * never loses the pasted photo. PasteTogether runs the caller's paste and then the attach
 * callback. It turns a ServerException into its server message and any other exception into a
 * generic text. AttachPreview checks the pro flag, the placement and the map source, then plans
 * tiles at the preview zoom and fetches only uncached layers. It composes the images on a pool
 * thread and hands them to the attach callback. Each failure handled here returns the same photo
 * with no attachment, a message ending in a shared suffix, and HazardFailed set.
 */
namespace SybeRa.Core;

/// <summary>
/// Attachment is null when nothing was attached. HazardFailed separates a failed hazard step from a
/// plain paste, where Message is also null.
/// </summary>
public sealed record HazardPasteOutcome<TPhoto>(
    TPhoto Photo,
    HazardAttachment? Attachment,
    string? Message,
    bool HazardFailed);

/// <summary>
/// Product-owned photo+hazard sequence. UI supplies concrete photo handling
/// and drawing mutations; the fail-safe semantics stay shared and testable.
/// </summary>
public static class HazardPasteWorkflow {
    public static HazardPasteOutcome<TPhoto> PasteTogether<TPhoto>(
        Func<TPhoto> pastePhoto, Func<TPhoto, HazardPasteOutcome<TPhoto>>? attachPreview) {
        // The paste runs outside the try, so an exception from it reaches the caller instead of
        // becoming a hazard failure.
        var photo = pastePhoto();
        // A null callback means no hazard was requested: the photo comes back with no attachment,
        // no message and HazardFailed false.
        if (attachPreview is null)
            return new(photo, null, null, false);
        try {
            return attachPreview(photo);
        }
        catch (ServerException e) {
            return Failed(photo, ServerMessageText.For(e));
        }
        catch (Exception) {
            return Failed(photo, UiText.Get("HazardPasteWorkflow.Text001"));
        }
    }

    /// <summary>
    /// Checks run in order: pro access, then placement, then whether GoogleMapRules allows the
    /// preview source; the first one that fails decides the message.
    /// </summary>
    public static HazardPasteOutcome<TPhoto> AttachPreview<TPhoto>(
        TPhoto photo, HazardPhotoPlacement? placement, HazardPreview preview,
        bool proAllowed, Func<HazardPlan, IReadOnlyList<HazardLayerTiles>> fetch,
        Func<TPhoto, IReadOnlyList<HazardLayerImage>, HazardAttachment> attach) {
        if (!proAllowed)
            return Failed(photo, HazardText.ProOnly + UiText.Get("Common.FullStop"));
        if (placement is null)
            return Failed(photo, HazardText.MissingPlacement);
        if (!GoogleMapRules.AllowsNonGoogleMap(preview.Source))
            return Failed(photo, GoogleMapRules.HazardBlocked);
        // reason is reassigned before each stage, so a non-server exception reports the stage
        // where it was thrown.
        var reason = UiText.Get("HazardPasteWorkflow.Text002");
        try {
            var stage = HazardTilePlanner.AtZoom(placement, preview.Selection.Layers, preview.Zoom);
            // When PlaceTiles is present it may rewrite the preview for this stage; otherwise the
            // preview is kept.
            preview = preview.PlaceTiles?.Apply(preview, stage) ?? preview;
            // Only layers lacking cached tiles in the stage's range are fetched; when every layer
            // is cached, fetching is skipped entirely.
            var missing = HazardPreview.Missing(
                preview.Selection.Layers, stage.Range, preview.Cached);
            if (missing.Count > 0) {
                var plan = HazardTilePlanner.AtZoom(placement, missing, preview.Zoom);
                reason = UiText.Get("HazardPasteWorkflow.Text003");
                // With a PlaceTiles host the fetch goes through its FetchAsync, wrapping the
                // synchronous fetch in a completed task and blocking on the result.
                var tiles = preview.PlaceTiles is { } host
                    ? host.FetchAsync(plan, proAllowed,
                        (plan, _) => Task.FromResult(fetch(plan)), CancellationToken.None).GetAwaiter().GetResult()
                    : fetch(plan);
                preview = preview.With(preview.Selection, plan, tiles);
            }
            reason = UiText.Get("HazardPasteWorkflow.Text004");
            // Composition and PNG preparation run on a pool thread and are waited on
            // synchronously; only layers with data get PreparePng.
            var work = Task.Run(() => {
                var composed = preview.Compose(placement);
                foreach (var layer in composed)
                    if (layer.HasData) layer.Image.PreparePng();
                return (Composed: composed,
                    Display: HazardDisplayInfo.Create(composed));
            }).GetAwaiter().GetResult();
            reason = UiText.Get("HazardPasteWorkflow.Text005");
            // The attached count returned by attach feeds the display message.
            var attached = attach(photo, work.Composed);
            return new(photo, attached, work.Display.AttachedMessage(attached.Count), false);
        }
        catch (ServerException e) {
            return Failed(photo, ServerMessageText.For(e));
        }
        catch (Exception) {
            return Failed(photo, reason);
        }
    }

    /// <summary>
    /// Lets callers report their own failure reason with the same suffix and flags as internal
    /// failures.
    /// </summary>
    public static HazardPasteOutcome<TPhoto> Unavailable<TPhoto>(TPhoto photo, string reason) =>
        Failed(photo, reason);

    /// <summary>
    /// Every failure appends the same suffix and sets HazardFailed with a null attachment.
    /// </summary>
    static HazardPasteOutcome<TPhoto> Failed<TPhoto>(TPhoto photo, string reason) =>
        new(photo, null, reason + UiText.Get("HazardPasteWorkflow.Text006"), true);
}
