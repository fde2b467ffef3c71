/*
 * Resumes a roof-faces job for a height table and sends progress to the UI thread. When the job
 * finishes, it stores the result in the cache and replaces the shown image with one that carries
 * the new faces. After every await, the code checks that the window is still open and that the
 * same cancellation source is still current, so an outdated run changes nothing. A held tile takes
 * its origin and size from the fetched image if there is one, and from the cached tile otherwise.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SybeRa.Core;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using Label = System.Windows.Controls.Label;

namespace SybeRa;

public partial class MainWindow : Window
{
    internal sealed record GsiLayerChoice(string Value, string Label);

    private sealed record LanguageChoice(Language Language, string Name);

    private async Task ResumeFacesAsync(HeightTable table, CancellationTokenSource cancellation)
    {
        using var scope = UiText.Use(_screenLanguage);
        string job = table.FacesJob;
        RoofFacesResult result;
        try
        {
            result = await RoofFacesContinuation.ResumeAsync(
                table,
                FetchFacesOverride ?? new Func<HeightTable, CancellationToken, Task<RoofFacesReply>>(_client.FetchRoofFacesAsync),
                progress => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Progress arrives through BeginInvoke, so it can land after the window closed
                    // or after a newer run replaced this one; such updates are dropped.
                    if (_closed || !ReferenceEquals(_facesCancellation, cancellation)) return;
                    _facesProgress[job] = progress;
                    RefreshRoof();
                    RefreshFacesPaste();
                })),
                cancellation.Token,
                FacesDelayAsync,
                null);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            // Any failure other than this run's own cancellation becomes a paused result, so the
            // roof shows as stopped instead of the error escaping.
            result = new RoofFacesResult(table, true, null);
        }

        if (_closed || cancellation.IsCancellationRequested || !ReferenceEquals(_facesCancellation, cancellation)) return;

        if (result.Paused)
        {
            _facesStopped = true;
            RefreshRoof();
            return;
        }

        var cache = _cache;
        if (cache is not null)
        {
            // The store runs off the UI thread. If it reports false, a notice is shown, but the
            // result is still applied below.
            bool stored = await Task.Run(() => cache.StoreFacesResult(job, result));
            if (_closed || cancellation.IsCancellationRequested || !ReferenceEquals(_facesCancellation, cancellation)) return;
            if (!stored) ShowInfo(UiText.Get("MainWindowFaces.Text001"));
        }

        if (_image is null) return;
        var previous = _image;
        _image = RoofFacesContinuation.Apply(previous, job, result.Table);
        // A held reference to the old image is moved to the new one, so it keeps matching.
        if (ReferenceEquals(_heldFor, previous)) _heldFor = _image;

        var preview = _hazardPreview;
        // The preview is rebuilt only while its source is still the image being replaced.
        if (preview is not null && HazardPhotoIdentity.IsCurrent(preview.Source, previous))
            _hazardPreview = new HazardPreview(_image, preview.Selection, preview.Zoom, preview.Cached);

        _facesProgress[job] = 1;
        PrepareSeams();
        RemeasureRoofPoints();
        _faceOverlayFor = null;
        _extremesFor = null;
        RefreshLabels();
        Redraw();
        SaveCacheState();
    }

    private sealed record HeldTile(FetchedImage? Image, CachedTile Cached)
    {
        /// <summary>
        /// If there is no fetched image and the cached origin is null, this throws.
        /// </summary>
        public double OriginEastingM => Image?.OriginEastingM ?? Cached.OriginEastingM!.Value;
        public double OriginNorthingM => Image?.OriginNorthingM ?? Cached.OriginNorthingM!.Value;
        public int WidthPx => Image?.WidthPx ?? Cached.WidthPx;
        public int HeightPx => Image?.HeightPx ?? Cached.HeightPx;
        public override string ToString() => Image is null ? UiText.Get("MainWindowxaml.Text053") : UiText.Get("MainWindowxaml.Text052");
    }
}
