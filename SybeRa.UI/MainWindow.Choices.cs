/*
 * Handles the main window's choice controls and the work they start. It loads the GSI imagery
 * years for a point in the background, and it selects the imagery source and layer. It fetches and
 * caches GSI imagery and saves the language choice. It opens the manual and the map links in a
 * browser, and it manages paper north positions and north symbol items. Most methods first scope
 * UiText to `_screenLanguage`. Code that resumes after an await checks `_closed`, and the GSI code
 * also checks `_yearsGeneration`, so a closed window or a newer request is never overwritten by a
 * stale result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using SybeRa.Core;

namespace SybeRa;

public partial class MainWindow
{
    /// <summary>
    /// Each call carries a generation number; whenever it no longer equals `_yearsGeneration`, a
    /// later load owns the box, so this call drops its result and leaves the shared fields alone.
    /// The year box stays disabled while the call runs.
    /// </summary>
    private async Task LoadGsiYearsAsync(LatLng point, int generation, bool waitForInput)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // The source is published in `_yearsCancellation` and disposed only by the outer finally,
        // after the inner finally has cleared the field for the current generation.
        var cancellation = new CancellationTokenSource();
        try
        {
            _yearsCancellation = cancellation;
            _yearsWaitingForInput = waitForInput;
            GsiLayerBox.IsEnabled = false;
            GsiLayerBox.ToolTip = UiText.Get("MainWindowImagery.Text005");
            RefreshFetchButton();
            try
            {
                // When the request comes from typing, it first waits `GsiInputQuietTime` and then
                // rechecks everything, because cancellation or a newer generation may have come
                // during the wait.
                if (waitForInput)
                    await GsiInputDelayAsync(GsiInputQuietTime, cancellation.Token);
                if (_closed || generation != _yearsGeneration || !IsGsi || cancellation.IsCancellationRequested) return;
                _yearsWaitingForInput = false;
                var years = await _client.GetGsiYearsAsync(point, cancellation.Token);
                if (_closed || generation != _yearsGeneration || !IsGsi) return;
                // The answer is stored per point as an array, so a later enumeration cannot change
                // it.
                _yearsAnswers[point] = years.ToArray();
                // The current selection is read before `SetGsiLayers` resets the index to 0. It is
                // then restored if that year is still offered, and otherwise falls back to
                // "latest".
                var previous = SelectedLayer;
                SetGsiLayers(years);
                SelectGsiLayer(previous);
                GsiLayerBox.ToolTip = UiText.Get("MainWindowImagery.Text004");
            }
            catch (Exception)
            {
                // A failure from a superseded call is ignored; otherwise the list shrinks to just
                // "latest" and the user is told.
                if (_closed || generation != _yearsGeneration || !IsGsi) return;
                SetGsiLayers([]);
                GsiYearsNote.Text = UiText.Get("MainWindowImagery.Text006");
                GsiLayerBox.ToolTip = UiText.Get("MainWindowImagery.Text007");
                ShowInfo(UiText.Get("MainWindowImagery.Text007"));
            }
            finally
            {
                // Only the call that is still current may clear the shared fields; the box is
                // re-enabled unless the window is busy.
                if (generation == _yearsGeneration)
                {
                    _yearsCancellation = null;
                    _yearsWaitingForInput = false;
                    GsiLayerBox.IsEnabled = !_busy;
                    if (!_closed) RefreshFetchButton();
                }
            }
        }
        finally { cancellation.Dispose(); }
    }

    /// <summary>
    /// The first item is always "latest" after `SetGsiLayers`, so an unknown layer value selects
    /// "latest".
    /// </summary>
    private void SelectGsiLayer(string layer)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        GsiLayerBox.SelectedItem = GsiLayerBox.Items.Cast<GsiLayerChoice>()
            .FirstOrDefault(item => item.Value == layer) ?? GsiLayerBox.Items[0];
    }

    /// <summary>
    /// Item values are invariant-culture year strings, which `int.Parse` in `SelectImagery` reads
    /// back. For example, years [2019, 2021, 2019] give "latest", "2021", "2019".
    /// </summary>
    private void SetGsiLayers(IEnumerable<int> years)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        GsiLayerBox.ItemsSource = new GsiLayerChoice[] { new("latest", UiText.Get("MainWindowImagery.Text008")) }
            .Concat(years.Distinct().OrderByDescending(year => year).Select(year =>
                new GsiLayerChoice(year.ToString(CultureInfo.InvariantCulture), UiText.Format("MainWindowImagery.Text009", year))))
            .ToArray();
        GsiLayerBox.SelectedIndex = 0;
    }

    /// <summary>
    /// `_applyingImagery` stays raised while the boxes are changed here, and the finally always
    /// lowers it.
    /// </summary>
    private void SelectImagery(ImagerySource source, string layer, LatLng center)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // The existing year list is kept only when GSI is chosen for the same center as
        // `_yearsCenter`. Otherwise the list is seeded with the saved year when the layer is
        // numeric.
        var sameDestination = source == ImagerySource.Gsi && center == _yearsCenter;
        _applyingImagery = true;
        try
        {
            SourceBox.SelectedIndex = source == ImagerySource.Gsi ? 1 : 0;
            ApplyImageryRanges();
            if (!sameDestination) SetGsiLayers(int.TryParse(layer, out var savedYear) ? [savedYear] : []);
            SelectGsiLayer(layer);
        }
        finally { _applyingImagery = false; }
        // This call is not awaited; a null center is passed for non-GSI sources.
        RefreshGsiYearsAsync(source == ImagerySource.Gsi ? (LatLng?)center : null, false, layer);

        // If the refresh left out the saved year, it is added back so the saved choice stays
        // selectable. For example, items latest/2020/2018 and layer "2015" rebuild as latest,
        // 2020, 2018, 2015.
        if (source == ImagerySource.Gsi && int.TryParse(layer, out var selectedYear)
            && !GsiLayerBox.Items.Cast<GsiLayerChoice>().Any(item => item.Value == layer))
        {
            var years = GsiLayerBox.Items.Cast<GsiLayerChoice>().Where(item => item.Value != "latest")
                .Select(item => int.Parse(item.Value, CultureInfo.InvariantCulture)).Append(selectedYear).ToArray();
            SetGsiLayers(years);
        }
        SelectGsiLayer(layer);
        ImageryPreference.Save(source, null);
        RefreshLabels();
        RefreshFetchButton();
    }

    /// <summary>
    /// The layer is read once at the start, so a change during the fetch does not affect this
    /// request. A storage problem stops the fetch before anything is cleared.
    /// </summary>
    private async Task FetchGsiAsync(LatLng center, SolarRange range, string imageInput, string place, string note,
        PhotoSet? replaced)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var layer = SelectedLayer;
        if (StorageProblem() is { } problem) { ShowError(problem); return; }
        _mosaic = null;
        SetBusy(true, UiText.Get("MainWindowImagery.Text010"));
        try
        {
            // The tile request records the center, half of `range.EdgeMeters`, the GSI source and
            // the layer alongside the actual GSI fetch.
            var image = await FetchAndRememberAsync(new TileRequest(center, 0.5, range.EdgeMeters / 2,
                default(TileOffset), ImagerySource.Gsi, layer), progress =>
                _client.FetchGsiImageAsync(center, range, layer, progress: progress));
            FetchProgress.Work(FetchStageKind.Opening);
            // Decoding runs on the thread pool; the window may have closed meanwhile, hence the
            // `_closed` check after it.
            var source = await Task.Run(() => Decode(image));
            if (_closed) return;
            // Cache state must save before the image is shown; on failure nothing is displayed.
            if (!SaveCacheState()) { ShowError(UiText.Get("MainWindowxaml.Text094")); return; }
            ShowImage(image, source, imageInput);
            var cacheWritten = StartCacheSet(center, range, [image.CacheId], place, image);
            var cacheError = cacheWritten ? null : UiText.Get("MainWindowImagery.Text011");
            // The replaced set is deleted only after the new set was written. A null `_cache`
            // makes the comparison false, so no delete error is reported.
            if (cacheWritten && replaced is not null)
            {
                if (_cache?.DeleteSet(replaced.Id) == false) cacheError = UiText.Get("MainWindowImagery.Text012");
                RefreshCacheList();
            }
            // `cacheError` is null when caching worked, leaving only the note.
            ShowInfo(JoinLines(note, cacheError));
        }
        catch (ServerException exception)
        {
            if (_closed) return;
            ShowError(ImagerySelection.Error(exception) ?? Describe(exception));
            if (ServerGuidance.RequiresLogin(exception.Code)) RequireLogin();
        }
        catch (Exception exception)
        {
            // Other failures show only the exception type name.
            if (!_closed)
                ShowError(UiText.Format("MainWindowImagery.Text013", exception.GetType().Name));
        }
        finally
        {
            // Progress is always reset; UI updates are skipped once the window is closed.
            FetchProgress.Reset(false);
            if (!_closed) { SetBusy(false); RefreshLabels(); Redraw(); }
        }
    }

    /// <summary>
    /// Both boxes share one choice array. Handlers are attached after the initial values are set,
    /// so initialization does not save a preference.
    /// </summary>
    private void InitializeLanguages()
    {
        var choices = Languages.Choices.Select(language =>
            new LanguageChoice(language, Languages.NativeName(language))).ToArray();
        ScreenLanguageBox.ItemsSource = choices;
        DocumentLanguageBox.ItemsSource = choices;
        ScreenLanguageBox.SelectedValue = _languageOptions.Screen;
        DocumentLanguageBox.SelectedValue = _languageOptions.Document;
        ScreenLanguageBox.SelectionChanged += OnLanguageChanged;
        DocumentLanguageBox.SelectionChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Nothing is saved unless both boxes hold a `Language`. `_languageOptions` changes only if
    /// saving succeeds, while `_screenLanguage` is not changed here.
    /// </summary>
    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (ScreenLanguageBox.SelectedValue is not Language screen ||
            DocumentLanguageBox.SelectedValue is not Language document) return;
        var options = new LanguageOptions(screen, document);
        var saved = LanguagePreference.Save(options);
        if (saved) _languageOptions = options;
        LanguageNotice.Text = UiText.Get(saved ? "Language.NextWindow" : "Language.SaveFailed");
    }

    /// <summary>
    /// The launch task is kept in `LastBrowserLaunch` instead of awaited, so the handler returns at
    /// once.
    /// </summary>
    private void OnManualClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        LastBrowserLaunch = OpenManualAsync();
    }

    /// <summary>
    /// The overlay session is captured so a failure note is written only if the same help overlay
    /// is still open.
    /// </summary>
    private async Task OpenManualAsync()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (_closed || _overlay != OverlayKind.Help) return;
        var session = _overlaySession;
        try { await LaunchBrowserAsync(ManualUrl, StartBrowser); }
        catch (Exception)
        {
            if (!_closed && _overlay == OverlayKind.Help && session == _overlaySession)
                OverlayNote.Text = UiText.Get("MainWindowMapLinks.Text010");
        }
    }

    /// <summary>
    /// `UseShellExecute` lets the URL open with its registered handler, and the supplied start
    /// delegate runs on the thread pool.
    /// </summary>
    private static Task LaunchBrowserAsync(string url, Action<System.Diagnostics.ProcessStartInfo> startBrowser)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
        return Task.Run(() => startBrowser(startInfo));
    }

    /// <summary>
    /// A candidate counts only while the list is visible. `MapLinks.Resolve` may throw
    /// `FormatException`, which `RefreshMapLinks` turns into a tooltip.
    /// </summary>
    private PlaceInput? MapLinkTarget()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var selected = CandidateList.Visibility == Visibility.Visible
            ? CandidateList.SelectedItem as GeocodeResult : null;
        return MapLinks.Resolve(selected?.Location, PlaceBox.Text, _image?.Center, _imagePlaceInput);
    }

    private static string MapCandidatePrompt => UiText.Get("MainWindowMapLinks.Text001");
    internal Func<LatLng, CancellationToken, Task<double?>>? EarthElevationLookup { get; set; }
    private void RefreshMapLinks()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Returns early until every named control exists.
        if (GoogleMapsButton is null || GoogleEarthButton is null || GoogleEarth3DButton is null || GsiMapsButton is null
            || HazardMapsButton is null || PlaceBox is null || CandidateList is null) return;
        PlaceInput? target = null;
        string reason;
        // The parse error message becomes the tooltip of every disabled button.
        try { target = MapLinkTarget(); reason = UiText.Get("MainWindowMapLinks.Text002"); }
        catch (FormatException exception) { reason = exception.Message; }
        HazardMapsButton.IsEnabled = GoogleMapsButton.IsEnabled = GoogleEarthButton.IsEnabled =
            GoogleEarth3DButton.IsEnabled = GsiMapsButton.IsEnabled = target is not null;
        // The prefix is set only when the target has an address, and its text depends on whether
        // the candidate list is showing.
        var typed = target?.Address is not null
            ? CandidateList.Visibility == Visibility.Visible ? MapCandidatePrompt : UiText.Get("MainWindowMapLinks.Text003") : "";
        HazardMapsButton.ToolTip = target is null ? reason : UiText.Get("MainWindowMapLinks.Text004");
        GoogleMapsButton.ToolTip = target is null ? reason : UiText.Get("MainWindowMapLinks.Text005");
        GoogleEarthButton.ToolTip = target is null ? reason : typed + UiText.Get("MainWindowMapLinks.Text006");
        GoogleEarth3DButton.ToolTip = target is null ? reason : typed + UiText.Get("MainWindowMapLinks.Text007");
        // Without a center, the GSI Maps tooltip is just the address prefix.
        GsiMapsButton.ToolTip = target is null ? reason : !target.Center.HasValue ? typed : UiText.Get("MainWindowMapLinks.Text008");
    }

    /// <summary>
    /// Each map button follows the same pattern and differs only in the `MapLinkProvider` passed.
    /// </summary>
    private void OnGoogleMapsClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        LastBrowserLaunch = OpenMapLinkAsync(MapLinkProvider.GoogleMaps);
    }


    private void OnGoogleEarthClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        LastBrowserLaunch = OpenMapLinkAsync(MapLinkProvider.GoogleEarth);
    }

    private void OnGoogleEarth3DClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        LastBrowserLaunch = OpenMapLinkAsync(MapLinkProvider.GoogleEarth3D);
    }

    private void OnGsiMapsClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        LastBrowserLaunch = OpenMapLinkAsync(MapLinkProvider.GsiMaps);
    }

    private void OnHazardMapsClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        LastBrowserLaunch = OpenMapLinkAsync(MapLinkProvider.HazardMaps);
    }

    internal IReadOnlyList<PaperNorthPosition> PaperPositions => _paperPositions;

    /// <summary>
    /// The picker and positions are stored for the sheets dialog. The check can be used only when
    /// there are sheets, and its handlers keep the summary current.
    /// </summary>
    private void BuildPaperNorthChoices(IReadOnlyList<string> sheets, NorthSelection selection,
        IReadOnlyList<PaperNorthPosition> drawing, IPaperNorthPointPicker picker)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        _paperPointPicker = picker;
        _paperPositions = PaperNorthPositions.Initial(sheets, drawing, selection.RememberedPositions);
        PaperNorthCheck.IsEnabled = sheets.Count > 0;
        PaperNorthCheck.IsChecked = sheets.Count > 0 && selection.PaperEnabled;
        PaperNorthCheck.Checked += (_, _) => RefreshPaperNorthSummary();
        PaperNorthCheck.Unchecked += (_, _) => RefreshPaperNorthSummary();
        PaperNorthNote.Text = sheets.Count > 0 ? UiText.Get("MainWindowNorthSymbols.Text001")
            : UiText.Get("MainWindowNorthSymbols.Text002");
        RefreshPaperNorthSummary();
    }

    internal void SetPaperPositions(IReadOnlyList<PaperNorthPosition> positions)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        _paperPositions = positions.ToArray();
        RefreshPaperNorthSummary();
    }

    /// <summary>
    /// Only enabled rows are listed. In the tooltip, a row without X shows the text from `Text005`
    /// instead of its coordinates.
    /// </summary>
    private void RefreshPaperNorthSummary()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var rows = _paperPositions.Where(row => row.Enabled).ToArray();
        PaperNorthSummary.Text = rows.Length == 0 ? UiText.Get("MainWindowNorthSymbols.Text003")
            : string.Join(UiText.Get("MainWindowNorthSymbols.Text004"), rows.Select(row => row.Sheet));
        PaperNorthSheetsButton.ToolTip = rows.Length == 0 ? UiText.Get("MainWindowNorthSymbols.Text003") : string.Join(Environment.NewLine,
            rows.Select(row => row.X.HasValue
                ? $"{row.Sheet}：X {PaperNorthPositions.Display(row.X)}、Y {PaperNorthPositions.Display(row.Y)}"
                : UiText.Format("MainWindowNorthSymbols.Text005", row.Sheet)));
        // The sheets button requires the check to be both enabled and checked.
        PaperNorthSheetsButton.IsEnabled = PaperNorthCheck.IsEnabled && PaperNorthCheck.IsChecked == true;
    }

    /// <summary>
    /// Picking a point closes the dialog, runs the picker from the main window and reopens a new
    /// dialog with the updated rows, the row index and any problem. The loop ends when the dialog
    /// returns a result, or closes without a pick request, or no picker exists.
    /// </summary>
    private void OnPaperNorthSheets(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var dialog = new PaperNorthPositionsWindow(_paperPositions, _paperPointPicker is not null)
        { Owner = this };
        while (true)
        {
            if (dialog.ShowDialog() == true && dialog.Result is { } positions)
            {
                SetPaperPositions(positions);
                return;
            }
            if (dialog.PickRequest is not { } request || _paperPointPicker is null) return;
            // The rows are copied so the request's inputs stay unchanged; a null pick leaves the
            // row as it was with no problem.
            var rows = request.Inputs.ToArray();
            var row = rows[request.RowIndex];
            var problem = "";
            try
            {
                // Out-of-range X or Y leaves the row unchanged and reports the sheet.
                if (_paperPointPicker.Pick(this, row.Sheet) is { } picked)
                    if (!PaperNorthPositions.ValidCoordinate(picked.X)
                        || !PaperNorthPositions.ValidCoordinate(picked.Y))
                        problem = PaperNorthPositions.CoordinateTooLarge(row.Sheet);
                    else
                    {
                        // Both the raw picked value and its displayed text are kept as the row's
                        // source.
                        var displayedX = PaperNorthPositions.Display(picked.X);
                        var displayedY = PaperNorthPositions.Display(picked.Y);
                        rows[request.RowIndex] = row with
                        {
                            Enabled = true,
                            X = displayedX,
                            Y = displayedY,
                            SourceX = new PaperNorthCoordinateSource(picked.X, displayedX),
                            SourceY = new PaperNorthCoordinateSource(picked.Y, displayedY)
                        };
                    }
            }
            catch (Exception exception)
            {
                PaperNorthLog.Write("pick", exception);
                problem = UiText.Format("MainWindowNorthSymbols.Text006", row.Sheet, exception.GetType().Name);
            }
            // The reopened dialog always allows picking, since this point is reached only when a
            // picker exists.
            dialog = new PaperNorthPositionsWindow(rows, true, request.RowIndex, problem)
            { Owner = this };
        }
    }

    /// <summary>
    /// Each item's content is a panel, so its automation name is set to the symbol's name for
    /// screen readers. The initial selection is made before the handler is attached.
    /// </summary>
    private void BuildNorthSymbolChoices()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        foreach (var style in NorthSymbols.Choices)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new NorthSymbolPreview
            { StyleChoice = style, Margin = new Thickness(0, 0, 10, 0) });
            panel.Children.Add(new TextBlock
            { Text = NorthSymbols.Define(style).Name, VerticalAlignment = VerticalAlignment.Center });
            var item = new ComboBoxItem { Tag = style, Content = panel };
            AutomationProperties.SetName(item, NorthSymbols.Define(style).Name);
            NorthSymbolBox.Items.Add(item);
            if (style == _selectedSymbol) NorthSymbolBox.SelectedItem = item;
        }
        // Only items tagged with a `NorthSymbolStyle` update `_selectedSymbol`.
        NorthSymbolBox.SelectionChanged += (_, _) =>
        {
            if (NorthSymbolBox.SelectedItem is ComboBoxItem { Tag: NorthSymbolStyle style })
                _selectedSymbol = style;
        };
    }

    internal Func<string, CancellationToken, Task<PhotoThumbnail>>? HistoryThumbnailLoadOverride { get; set; }
    /// <summary>
    /// Exposes the task currently running in `_historyThumbnails`.
    /// </summary>
    internal Task HistoryThumbnailTask => _historyThumbnails.Running;
}
