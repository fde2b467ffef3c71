/*
 * Drives the hazard overlay on the fetched photo and the choice of imagery source with its GSI
 * year layers. A click opens HazardWindow, which returns one of three outcomes: draw hazards on
 * the drawing, paste new copies, or start PreviewHazardAsync. PreviewHazardAsync fetches only
 * newly added layer tiles through a per-photo HazardPlaceTiles cache, composes them off the UI
 * thread and shows the bitmap over PreviewImage. _hazardEpoch, _photoGeneration and the _status
 * reference let late async results be dropped after a clear, a photo change or a status change.
 * The GSI half keeps a center, a generation counter and per-location cached answers so that year
 * lists are reloaded only when needed.
 */
using SybeRa.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SybeRa;

public partial class MainWindow : Window {
    /// <summary>
    /// Set only by PrepareDrawingHazard, which records the status the caller should use when
    /// hazards go onto the drawing rather than onto a preview.
    /// </summary>
    public DeviceStatus? HazardOverlayStatus { get; private set; }
    public DeviceStatus? HazardPreviewStatus => _status;
    internal HazardPreview? CurrentHazardPreview => _hazardPreview;
    /// <summary>
    /// Yields the preview only when roof heights are enabled, the preview's source is still the
    /// current photo by HazardPhotoIdentity, and that source is allowed off Google maps; otherwise
    /// null.
    /// </summary>
    internal HazardPreview? HazardForPaste => _status?.RoofHeights == true
        && _hazardPreview is { } h && HazardPhotoIdentity.IsCurrent(h.Source, _image)
        && GoogleMapRules.AllowsNonGoogleMap(h.Source) ? h : null;
    internal string? HazardPreferencePath { get; set; }
    internal System.Func<HazardPlan, DeviceStatus, Task<IReadOnlyList<HazardLayerTiles>>>? FetchPreviewTiles { get; set; }

    /// <summary>
    /// Reuses the cached tile set while it reports itself current for this photo. Otherwise it
    /// resets before building a new one, so tiles from one photo never serve another. A null cache
    /// makes IsCurrent yield null, which also forces a rebuild.
    /// </summary>
    private HazardPlaceTiles PlaceTilesFor(FetchedImage photo) {
        using var locale = UiText.Use(_screenLanguage);
        if (_hazardPlaceTiles?.IsCurrent(photo) != true) {
            ResetHazardPlaceTiles();
            _hazardPlaceTiles = new(photo);
        }
        return _hazardPlaceTiles;
    }

    /// <summary>
    /// Pending copies are cleared too because that request holds the tile set being invalidated
    /// here.
    /// </summary>
    private void ResetHazardPlaceTiles() {
        using var locale = UiText.Use(_screenLanguage);
        _hazardPlaceTiles?.Invalidate();
        _hazardPlaceTiles = null;
        _pendingHazardCopies = null;
    }

    /// <summary>
    /// Uses the FetchPlaceTiles delegate when one is assigned, otherwise the client's server fetch.
    /// </summary>
    private Task<IReadOnlyList<HazardLayerTiles>> FetchPlaceAsync(HazardPlan plan, DeviceStatus status, System.Threading.CancellationToken token) {
        using var locale = UiText.Use(_screenLanguage);
        return FetchPlaceTiles is { } fetch ? fetch(plan, status, token) : _client.FetchHazardTilesAsync(plan, status, token);
    }

    /// <summary>
    /// Differs from PrepareDrawingHazard only by also requiring that no photo is loaded.
    /// </summary>
    internal bool PrepareHazardOverlay() {
        using var locale = UiText.Use(_screenLanguage);
        if (_closed || Covered || _busy || _status is null || _image is not null) return false;
        return PrepareDrawingHazard();
    }

    /// <summary>
    /// Clears Result and records the status; callers then set DialogResult to true to close with
    /// this outcome.
    /// </summary>
    private bool PrepareDrawingHazard() {
        using var locale = UiText.Use(_screenLanguage);
        if (_closed || Covered || _busy || _status is null) return false;
        Result = null;
        HazardOverlayStatus = _status;
        return true;
    }

    private void OnHazardOverlayClick(object sender, RoutedEventArgs e) {
        using var locale = UiText.Use(_screenLanguage);
        if (_closed || Covered || _busy || _status is null) return;
        // With no photo there is nothing to preview, so the click goes straight to drawing mode.
        if (_image is null) {
            if (PrepareHazardOverlay()) DialogResult = true;
            return;
        }
        var previous = _hazardPreview;
        // The last preview's transparency and layer ids become the dialog's defaults.
        var options = previous is not null
            ? new HazardOptions(previous.Selection.TransparencyPercent, previous.Selection.Layers.Select(layer => layer.Id).ToArray())
            : null;
        // Snapshots the photo state so that later SavePdf calls use the photo that was shown when
        // the dialog opened, even if the fields change meanwhile.
        var pdfPhoto = _image; var pdfPlaceLabel = _imagePlaceInput; var pdfHeading = _headingDeg; var pdfFrame = _frame; var pdfStatus = _status;
        var placeTiles = PlaceTilesFor(pdfPhoto);
        var thumbnailContext = new HazardThumbnailContext(pdfPhoto, pdfHeading, pdfFrame, placeTiles,
            (plan, token) => FetchPlaceAsync(plan, pdfStatus, token));
        // The span is the longer pixel side times metres per pixel, e.g. 1000 x 800 px at 0.5 m
        // gives 500 m.
        var window = new HazardWindow(_image.Center, Math.Max(_image.WidthPx, _image.HeightPx) * _image.PixelSizeM,
            _status.RoofHeights, options, HazardPreferencePath, true, thumbnailContext) { Owner = this };
        // Tiles and placement are built under the document language, then the PDF window is
        // created under the screen language. The first view of A3 geometry sets the tile area, and
        // the shared placeTiles cache is tried before the server.
        window.SavePdf = transparency => {
            using var pdfDocument = UiText.Use(_documentLanguage);
            var pdfPlacement = HazardPhotoPlacement.Create(pdfPhoto, pdfHeading, pdfFrame);
            var pdfTiles = new HazardPdfCachedTiles(placeTiles,
                new HazardPdfServerTiles(_client, pdfStatus), pdfStatus.RoofHeights,
                HazardPdfGeometry.Views(pdfPlacement, HazardPdfPaper.A3)[0]);
            using var pdfScreen = UiText.Use(_screenLanguage);
            var pdfWindow = new HazardPdfWindow(pdfPhoto, pdfPlacement, pdfStatus.RoofHeights, transparency, _drawingPath,
                pdfTiles, true,
                (origin, token) => _client.AssessCoastAsync(origin, null, pdfStatus, token),
                photoPlaceLabel: pdfPlaceLabel, documentLanguage: _documentLanguage) { Owner = window };
            ShowHazardPdfDialog(pdfWindow);
            return Task.CompletedTask;
        };
        if (ShowHazardDialog(window) != true) return;
        // Drawing mode closes this window; no preview is made.
        if (window.UseDrawingPhoto) { if (PrepareDrawingHazard()) DialogResult = true; return; }
        if (window.Result is not { } request) return;
        if (!GoogleMapRules.AllowsNonGoogleMap(_image)) { ShowError(GoogleMapRules.HazardBlocked); return; }
        if (window.UseNewCopies) {
            // The photo or status may have changed while the dialog was open, so the tile set and
            // roof-height flag are checked again before queuing copies.
            if (!placeTiles.IsCurrent(_image) || _status?.RoofHeights != true) { ShowError(UiText.Get("MainWindowHazard.Text001")); return; }
            _pendingHazardCopies = new HazardCopiesRequest(pdfPhoto, request, placeTiles);
            OnPasteClick(this, new RoutedEventArgs());
            return;
        }
        // The task is kept so that callers can await the preview.
        LastHazardPreviewTask = PreviewHazardAsync(request);
    }

    /// <summary>
    /// Validates input, snapshots the state, fetches only the layers not yet cached, composes off
    /// the UI thread, and applies the result only if currentRequest still holds after each await.
    /// </summary>
    internal async Task PreviewHazardAsync(HazardPasteRequest request) {
        HazardPlaceTiles placeTiles;
        FetchedImage source;
        DeviceStatus status;
        long epoch;
        int photoGeneration;
        using (var locale = UiText.Use(_screenLanguage)) {
            if (_closed || Covered || _busy || _image is null || _status is null) return;
            if (!_status.RoofHeights) { ShowError(HazardText.ProOnly + UiText.Get("Common.FullStop")); return; }
            if (!GoogleMapRules.AllowsNonGoogleMap(_image)) { ShowError(GoogleMapRules.HazardBlocked); return; }
            // Called before SetBusy and outside the try, so anything it throws reaches the caller
            // instead of the handlers below.
            HazardCatalog.RequireUsable(request.Layers);
            source = _image;
            status = _status;
            epoch = _hazardEpoch;
            photoGeneration = _photoGeneration;
            var heading = _headingDeg;
            var frame = _frame;
            var cached = _hazardPreview;
            placeTiles = PlaceTilesFor(source);
            SetBusy(true, UiText.Get("MainWindowHazard.Text002"));
            try {
                HazardPhotoPlacement? currentPlacement = null;
                HazardPreview state;
                if (cached is null) {
                    // With no cached preview, the zoom is the one the tile set already covers for
                    // these layers, else the planner's zoom; the cached list starts empty.
                    currentPlacement = HazardPreview.Footprint(source, heading, frame);
                    var covered = placeTiles.CoveredZoom(currentPlacement, request.Layers, false);
                    var requestedZoom = covered ?? HazardTilePlanner.Plan(currentPlacement, request.Layers).Range.Z;
                    state = new HazardPreview(source, request, requestedZoom, []) { PlaceTiles = placeTiles };
                } else state = cached;
                // Rewraps even a cached preview so it points at the current tile set.
                state = new HazardPreview(state.Source, state.Selection, state.Zoom, state.Cached) { PlaceTiles = placeTiles };
                // Only layers missing from the cache are fetched, and at the state's zoom, so all
                // layers stay at one zoom.
                var added = HazardPreview.Added(request.Layers, state.Cached);
                if (added.Count > 0) {
                    currentPlacement ??= HazardPreview.Footprint(source, heading, frame);
                    var fetch = HazardTilePlanner.AtZoom(currentPlacement, added, state.Zoom);
                    // Not cancellable; a stale result is dropped by currentRequest instead.
                    var images = await placeTiles.FetchAsync(fetch, status.RoofHeights, (plan, token) => FetchPlaceAsync(plan, status, token), CancellationToken.None);
                    state = state.With(request, fetch, images);
                } else state = state.With(request, null, null);
                state = placeTiles.Refresh(state);
                if (!currentRequest()) return;
                // Composition runs on a pool thread; the bitmap is frozen, which lets the UI
                // thread use it.
                var display = await Task.Run(() => {
                    var info = HazardText.Show(state.Selection.Layers.Count);
                    var composed = BuildHazardBitmap(state.Compose(currentPlacement ?? HazardPreview.Footprint(state.Source, heading, frame)));
                    return (info, composed);
                });
                if (!currentRequest()) return;
                // If the photo object was replaced without a generation change, the preview is
                // rebound to the current _image.
                _hazardPreview = ReferenceEquals(state.Source, _image) ? state : new HazardPreview(_image, state.Selection, state.Zoom, state.Cached);
                _hazardBitmap = display.composed;
                HazardBadgeText.Text = display.info.Badge;
                RemoveHazardButton.ToolTip = display.info.ToolTip + UiText.Get("MainWindowHazard.Text003");
                HazardBadge.Visibility = Visibility.Visible;
                ShowInfo(UiText.Get("MainWindowHazard.Text004"));
            } catch (ServerException error) { if (currentRequest()) ShowError(ServerMessageText.For(error));
            } catch (ArgumentException) { if (currentRequest()) ShowError(UiText.Get("MainWindowHazard.Text005"));
            } catch (Exception) { if (currentRequest()) ShowError(UiText.Get("MainWindowHazard.Text006"));
            } finally {
                // Runs on every exit, including early returns after a stale check, so the busy
                // state is always cleared unless the window has closed.
                if (!_closed) { SetBusy(false); Redraw(); }
            }
        }

        // ClearHazardPreview bumps the epoch, so clearing during a fetch discards its result; a
        // new photo or status does the same.
        bool currentRequest() => !_closed && _image is not null && _hazardEpoch == epoch && _photoGeneration == photoGeneration
            && ReferenceEquals(_status, status);
    }

    /// <summary>
    /// Blends the layers in list order with source-over on straight alpha, first layer at the
    /// bottom. It needs at least one image, and every image must be as large as the first. Example:
    /// a top pixel with alpha 0.5 over a pixel with alpha 1 gives an output alpha of 0.5 + 1 × 0.5
    /// = 1, and each channel becomes half top plus half bottom.
    /// </summary>
    private static BitmapSource BuildHazardBitmap(IReadOnlyList<HazardLayerImage> images) {
        int width = images[0].Image.Width, height = images[0].Image.Height;
        var rgba = new byte[width * height * 4];
        foreach (var image in images) for (var i = 0; i < rgba.Length; i += 4) {
            var alpha = image.Image.Rgba[i + 3] / 255.0;
            var destination = rgba[i + 3] / 255.0;
            var alphaOut = alpha + destination * (1 - alpha);
            // Both pixels are transparent, so the pixel stays zero and a divide by zero is
            // avoided.
            if (alphaOut == 0) continue;
            for (var channel = 0; channel < 3; channel++) rgba[i + channel] = (byte)Math.Round(
                (image.Image.Rgba[i + channel] * alpha + rgba[i + channel] * destination * (1 - alpha)) / alphaOut);
            rgba[i + 3] = (byte)Math.Round(alphaOut * 255);
        }
        // Swaps red and blue because the buffer is RGBA but Bgra32 expects blue first.
        for (var i = 0; i < rgba.Length; i += 4) (rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, rgba, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Copies PreviewImage's size, position and transform so the overlay lines up; it hides when
    /// there is no base bitmap or the photo is Google-only.
    /// </summary>
    private void RedrawHazardPreview() {
        using var locale = UiText.Use(_screenLanguage);
        HazardPreviewImage.Source = _bitmap is not null && GoogleMapRules.AllowsNonGoogleMap(_image)
            ? _hazardBitmap : null;
        HazardPreviewImage.Width = PreviewImage.Width;
        HazardPreviewImage.Height = PreviewImage.Height;
        Canvas.SetLeft(HazardPreviewImage, Canvas.GetLeft(PreviewImage));
        Canvas.SetTop(HazardPreviewImage, Canvas.GetTop(PreviewImage));
        HazardPreviewImage.RenderTransform = PreviewImage.RenderTransform;
    }

    internal void ClearHazardPreview() {
        using var locale = UiText.Use(_screenLanguage);
        // Bumping the epoch invalidates any preview still in flight.
        _hazardEpoch++;
        _hazardPreview = null;
        _hazardBitmap = null;
        HazardPreviewImage.Source = null;
        HazardBadge.Visibility = Visibility.Collapsed;
        HazardBadgeText.Text = "";
        RemoveHazardButton.ToolTip = UiText.Get("MainWindowHazard.Text007");
    }

    private void OnRemoveHazardClick(object sender, RoutedEventArgs e) {
        using var locale = UiText.Use(_screenLanguage);
        if (_busy || Covered) return;
        ClearHazardPreview();
        Redraw();
    }

    private void RefreshHazardOverlay() {
        using var locale = UiText.Use(_screenLanguage);
        // Returns early while the button does not yet exist.
        if (HazardOverlayButton is null) return;
        HazardOverlayButton.IsEnabled = !_busy && _status is not null;
        RemoveHazardButton.IsEnabled = !_busy;
        // The tooltip has three cases: a pro-only notice without roof heights, the normal hint, or
        // a Google-map block message.
        HazardOverlayButton.ToolTip = _status?.RoofHeights != true
            ? UiText.Get("MainWindowHazard.Text009") + HazardText.ProOnly + UiText.Get("Common.FullStop")
            : GoogleMapRules.AllowsNonGoogleMap(_image)
                ? UiText.Get("MainWindowHazard.Text008")
                : UiText.Get("GoogleMap.HazardButton");
    }

    internal Task? PendingGsiYears => _yearsTask;

    /// <summary>
    /// Falls back to Google when nothing is selected.
    /// </summary>
    private ImagerySource SelectedSource => (SourceBox.SelectedItem as SourceChoice)?.Source ?? ImagerySource.Google;
    private bool IsGsi => SelectedSource == ImagerySource.Gsi;
    /// <summary>GSI image layer number, or "latest".</summary>
    private string SelectedLayer {
        get {
            if (!IsGsi) return "latest";
            return (GsiLayerBox.SelectedItem as GsiLayerChoice)?.Value ?? "latest";
        }
    }

    private void InitializeImagery() {
        using var locale = UiText.Use(_screenLanguage);
        SourceBox.ItemsSource = new[] { new SourceChoice(ImagerySource.Google, UiText.Get("Brand.Google")), new SourceChoice(ImagerySource.Gsi, UiText.Get("MainWindowImagery.Text001")) };
        // Index 1 is GSI by the array order above. The handlers are attached after this, so the
        // initial selection does not trigger a save or a reload.
        SourceBox.SelectedIndex = ImageryPreference.Load() == ImagerySource.Gsi ? 1 : 0;
        SetGsiLayers([]);
        SourceBox.SelectionChanged += OnSourceChanged;
        GsiLayerBox.SelectionChanged += (_, _) => { if (_imageryReady) RefreshFetchButton(); };
        _imageryReady = true;
        ApplyImageryRanges();
    }

    private void OnSourceChanged(object sender, SelectionChangedEventArgs e) {
        using var locale = UiText.Use(_screenLanguage);
        // Ignores changes during setup or while imagery is being applied programmatically.
        if (!_imageryReady || _applyingImagery) return;
        ImageryPreference.Save(SelectedSource);
        // Drops the cached mosaic, since it belongs to the previous source.
        _mosaic = null;
        SetGsiLayers([]);
        ApplyImageryRanges();
        RefreshLabels();
        RefreshFetchButton();
        RequestGsiYears();
    }

    private void ApplyImageryRanges() {
        using var locale = UiText.Use(_screenLanguage);
        var previousEdge = SelectedRange.EdgeMeters;
        var ranges = IsGsi ? ImagerySelection.GsiRanges : SolarRange.Choices;
        RangeBox.ItemTemplate = (DataTemplate)FindResource(IsGsi ? "GsiRangeTemplate" : "GoogleRangeTemplate");
        RangeBox.ItemsSource = ranges;
        // Keeps the same edge length when the new list offers it, otherwise takes the first range.
        RangeBox.SelectedItem = ranges.FirstOrDefault(range => range.EdgeMeters == previousEdge) ?? ranges[0];
        SourceRangeLabel.Text = IsGsi ? UiText.Get("MainWindowImagery.Text002") : UiText.Get("MainWindowImagery.Text003");
        GsiLayerBox.Visibility = IsGsi ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the label's layout space in GSI mode.
        CountLabel.Visibility = IsGsi ? Visibility.Hidden : Visibility.Visible;
        GsiYearsNote.Visibility = IsGsi ? Visibility.Visible : Visibility.Collapsed;
        OnRangeChanged();
    }

    private LatLng? GsiInputCenter() {
        using var locale = UiText.Use(_screenLanguage);
        // In order of priority: the visible candidate selection, coordinates parsed from the box,
        // then the photo center when the box is empty or unchanged from the photo's place input;
        // otherwise null.
        return CandidateList.Visibility == Visibility.Visible
            ? (CandidateList.SelectedItem as GeocodeResult)?.Location
            : CenterOf(PlaceBox.Text) ?? (string.IsNullOrWhiteSpace(PlaceBox.Text) || PlaceBox.Text == _imagePlaceInput ? _image?.Center : null);
    }

    private void RequestGsiYears(bool waitForInput = false) {
        using var locale = UiText.Use(_screenLanguage);
        if (!_imageryReady || _applyingImagery) return;
        BeginGsiYears(IsGsi ? GsiInputCenter() : null, waitForInput);
    }

    internal Task RefreshGsiYearsAsync(LatLng? center, bool force = false, string? keepLayer = null) {
        using var locale = UiText.Use(_screenLanguage);
        return BeginGsiYears(center, false, force, keepLayer);
    }

    private Task BeginGsiYears(LatLng? center, bool waitForInput, bool force = false, string? keepLayer = null) {
        using var locale = UiText.Use(_screenLanguage);
        // Two null centers count as unchanged; a null and a value do not.
        var unchanged = center.HasValue == _yearsCenter.HasValue && (!center.HasValue || center.Value == _yearsCenter.Value);
        // With nothing new to load, the existing task is returned and only the requested layer is
        // reselected.
        if (!force && unchanged && !waitForInput && !_yearsWaitingForInput) {
            if (keepLayer is not null) SelectGsiLayer(keepLayer);
            return _yearsTask;
        }
        // An explicit layer wins; with the same center the current selection is kept; with a new
        // center the selection is dropped.
        var keptLayer = keepLayer ?? (unchanged ? SelectedLayer : null);
        _yearsCenter = center;
        var generation = ++_yearsGeneration;
        // Cancels the previous load so it cannot overwrite this one; the new generation goes to
        // the loader.
        _yearsCancellation?.Cancel();
        _yearsCancellation = null;
        _yearsWaitingForInput = false;
        GsiLayerBox.IsEnabled = !_busy;
        GsiYearsNote.Text = "";
        // A non-numeric layer such as "latest" leaves the list empty until years arrive.
        SetGsiLayers(int.TryParse(keptLayer, out var currentLayer) ? [currentLayer] : Array.Empty<int>());
        if (keptLayer is not null) SelectGsiLayer(keptLayer);
        // Without GSI, a center or an open window, a completed task is stored so that
        // PendingGsiYears reads as done.
        if (!IsGsi || center is not { } location || _closed) return _yearsTask = Task.CompletedTask;
        // Cached answers for this exact location skip the server unless force is set.
        if (!force && _yearsAnswers.TryGetValue(location, out var saved)) {
            SetGsiLayers(saved);
            if (keptLayer is not null) SelectGsiLayer(keptLayer);
            GsiLayerBox.ToolTip = UiText.Get("MainWindowImagery.Text004");
            return _yearsTask = Task.CompletedTask;
        }
        return _yearsTask = LoadGsiYearsAsync(location, generation, waitForInput);
    }
}
