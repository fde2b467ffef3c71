/*
 * Handles the main window's busy state, status messages, overlays, import step panels, side panel
 * refresh and opening of cached photos. SetBusy sets _busy first and then refreshes every
 * dependent control, and status text goes through ShowInfo or ShowError to the status line and,
 * when an overlay is open, to the overlay note, each raising a live-region event. Overlays are
 * tracked by _overlay plus a fresh _overlaySession object per open or close, with keyboard focus
 * saved on the first open and restored on close. ShowStep queues a scroll at Loaded priority that
 * any later step click or body selection aborts. Most methods hold UiText.Use(_screenLanguage) so
 * text lookups use the window's screen language.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using SybeRa.Core;

namespace SybeRa;

public partial class MainWindow
{
    /// Prepares the roof seams for the loaded photo, then pastes it. A photo
    /// swapped in while the seams were prepared gets its own seams first.
    private async Task PasteAfterSeamsAsync()
    {
        // Disposing this at method end closes the screen-language scope used by any text lookup in
        // this call.
        using var language = UiText.Use(_screenLanguage);
        var image = _image;
        // With no photo there is nothing to paste, and while busy a second run is not started over
        // the first.
        if (image == null || _busy)
            return;
        SetBusy(true, RoofSeams.PasteWaitNote);
        // If _photoGeneration changes while seams are awaited, the loop below returns without
        // pasting.
        var generation = _photoGeneration;
        bool seams;
        try
        {
            // The loop repeats when _image became a different object during the await with the
            // generation unchanged. Example: seams for photo A finish while _image is now B, so a
            // second pass prepares B.
            do
            {
                image = _image;
                seams = await RoofSeams.PrepareAsync(image);
                if (_closed || generation != _photoGeneration)
                    return;
            } while (!ReferenceEquals(_image, image));
        }
        finally
        {
            // Busy is cleared even when PrepareAsync throws or the loop returns early, but not on
            // a closed window.
            if (!_closed)
                SetBusy(false, null);
        }
        // Seams are applied only to the exact photo they were prepared for, on a window still
        // open.
        if (_closed || !ReferenceEquals(_image, image))
            return;
        StatusText.Text = "";
        ApplySeams(image, seams, true);
        // The sender is the window itself when hazard copies are pending and PasteButton
        // otherwise, so OnPasteClick can tell the two cases apart.
        OnPasteClick(_pendingHazardCopies != null ? this : PasteButton, new RoutedEventArgs());
    }

    private void SetBusy(bool busy, string? status = null)
    {
        using var language = UiText.Use(_screenLanguage);
        // _busy is set before the refreshes below because RefreshChrome and ShowOverlayNote read
        // it.
        _busy = busy;
        // Progress runs only while busy and the window is open.
        FetchProgress.Reset(busy && !_closed);
        RefreshFetchButton();
        PlaceBox.IsEnabled = !busy;
        RangeBox.IsEnabled = !busy;
        SourceBox.IsEnabled = !busy;
        // The layer list also stays disabled while _yearsCancellation is set, even when not busy.
        GsiLayerBox.IsEnabled = !busy && _yearsCancellation == null;
        RefreshFill();
        RefreshRoof();
        RefreshCacheUi();
        RefreshChrome();
        Cursor = busy ? Cursors.Wait : null;
        BusyPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The empty hint shows only when idle with no bitmap loaded.
        EmptyHint.Visibility = !busy && _bitmap == null
            ? Visibility.Visible : Visibility.Collapsed;
        // A null status leaves the current message in place. It is shown after _busy is set, so
        // while busy the overlay note is cleared instead of repeating it.
        if (status != null)
            ShowProgress(status);
    }

    /// <summary>
    /// Puts the message on the status line and also in the busy panel's text.
    /// </summary>
    private void ShowProgress(string message)
    {
        using var language = UiText.Use(_screenLanguage);
        ShowInfo(message);
        BusyText.Text = message;
    }

    private void ShowInfo(string message)
    {
        using var language = UiText.Use(_screenLanguage);
        // Info and error messages differ only in these three brushes.
        StatusBack.Background = InfoBackground;
        StatusBack.BorderBrush = InfoBorder;
        StatusText.Foreground = InfoText;
        StatusText.Text = message;
        ShowOverlayNote(message, InfoText);
        Announce(StatusText);
    }

    private void ShowError(string message)
    {
        using var language = UiText.Use(_screenLanguage);
        StatusBack.Background = ErrorBackground;
        StatusBack.BorderBrush = ErrorBorder;
        StatusText.Foreground = ErrorText;
        StatusText.Text = message;
        ShowOverlayNote(message, ErrorText);
        Announce(StatusText);
    }

    /// Repeats a status message on the open overlay, which hides the status line.
    private void ShowOverlayNote(string message, Brush brush)
    {
        using var language = UiText.Use(_screenLanguage);
        // With no overlay the status line is visible, and while busy the busy panel carries the
        // text, so the note is emptied in both cases.
        if (_overlay == OverlayKind.None || _busy)
        {
            OverlayNote.Text = "";
            return;
        }
        OverlayNote.Foreground = brush;
        OverlayNote.Text = message;
        Announce(OverlayNote);
    }

    /// <summary>
    /// FromElement returns null when no automation peer exists, and the null-conditional call then
    /// does nothing.
    /// </summary>
    private static void Announce(UIElement element)
        => UIElementAutomationPeer.FromElement(element)
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);

    private void OnStatusCloseClick(object sender, RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        // Only the text is cleared; the colours stay until the next message sets them.
        StatusText.Text = "";
    }

    internal ImportStep OpenStep => _step;

    /// <summary>
    /// Roof and Ground pick modes belong to the roof step; every other mode, None included, maps to
    /// Adjust.
    /// </summary>
    static ImportStep StepOf(PickMode mode) => mode
        is PickMode.Roof or PickMode.Ground ? ImportStep.Roof : ImportStep.Adjust;

    /// <summary>
    /// Any pick mode not listed maps to ImportMode.None.
    /// </summary>
    private ImportMode CurrentMode => _mode switch
    {
        PickMode.Level => ImportMode.Level,
        PickMode.Recenter => ImportMode.Recenter,
        PickMode.Roof => ImportMode.Roof,
        PickMode.Ground => ImportMode.Ground,
        _ => ImportMode.None,
    };

    internal ImportMode Mode => CurrentMode;

    /// The scroll that ShowStep queued, if one has not run or been aborted yet.
    internal System.Threading.Tasks.Task PendingStepScroll
        => _stepScroll?.Task ?? System.Threading.Tasks.Task.CompletedTask;

    (System.Windows.Controls.Primitives.ToggleButton Header,
        System.Windows.Controls.StackPanel Body)
        StepControls(ImportStep step)
    {
        using var language = UiText.Use(_screenLanguage);
        // Any step other than Fetch or Adjust gets the third step's controls.
        return step switch
        {
            ImportStep.Fetch => (Step1Header, Step1Body),
            ImportStep.Adjust => (Step2Header, Step2Body),
            _ => (Step3Header, Step3Body),
        };
    }

    /// Picking a step leaves a pick mode that belongs to another step.
    void SelectStep(ImportStep step)
    {
        using var language = UiText.Use(_screenLanguage);
        // Example: in Roof pick mode, selecting Adjust exits pick mode, while selecting Roof keeps
        // it.
        if (_mode != PickMode.None && StepOf(_mode) != step)
            ExitPickMode();
        _step = step;
    }

    void OnStepHeaderClick(object sender, System.Windows.RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        // Any sender other than the first two headers counts as the roof step.
        var step = sender == Step1Header ? ImportStep.Fetch
            : sender == Step2Header ? ImportStep.Adjust : ImportStep.Roof;
        var (header, body) = StepControls(step);
        // The toggle has already flipped IsChecked, so it is reset to match the body and header
        // and body stay in agreement.
        if (Covered)
        {
            // A covered window draws nothing, so a click does nothing.
            header.IsChecked = body.Visibility == System.Windows.Visibility.Visible;
            return;
        }
        // A user click aborts a queued scroll so the panel does not jump away from what was
        // clicked.
        _stepScroll?.Abort();
        SelectStep(step);
        // The body follows the header's new checked state.
        body.Visibility = header.IsChecked == true
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    void SelectStepBody(object sender)
    {
        using var language = UiText.Use(_screenLanguage);
        // While _restoringFocus is set, focus arriving in a body does not change the step.
        if (Covered || _restoringFocus)
            return;
        _stepScroll?.Abort();
        SelectStep(sender == Step1Body ? ImportStep.Fetch
            : sender == Step2Body ? ImportStep.Adjust : ImportStep.Roof);
    }

    void OnStepBodyMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        SelectStepBody(sender);
    }

    void OnStepBodyGotKeyboardFocus(object sender,
        System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        SelectStepBody(sender);
    }

    /// Opens a step and scrolls it into view. The scroll waits a pass so the
    /// newly visible body is measured, and only then; setting a fraction before
    /// that could not be clamped to a height it had none of.
    internal void ShowStep(ImportStep step)
    {
        using var language = UiText.Use(_screenLanguage);
        if (_closed)
            return;
        SelectStep(step);
        var (header, body) = StepControls(step);
        header.IsChecked = true;
        body.Visibility = System.Windows.Visibility.Visible;

        // Only the latest ShowStep scroll survives; an earlier queued one is aborted.
        _stepScroll?.Abort();
        _stepScroll = Dispatcher.InvokeAsync(() =>
        {
            if (_closed)
                return;
            // Lays out the newly shown body before its position is read.
            SideScroll.UpdateLayout();
            // A raw offset is relative to the scrolled content, so it must be
            // clamped to what that content can actually scroll to.
            var top = header.TranslatePoint(new System.Windows.Point(0, 0), SideColumn).Y;
            // Example: a header 800 units down with a ScrollableHeight of 500 scrolls to 500.
            SideScroll.ScrollToVerticalOffset(System.Math.Min(top, SideScroll.ScrollableHeight));
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// An indeterminate check box counts as showing labels.
    /// </summary>
    bool ShowsHeightLabels => ShowHeightsBox.IsChecked != false;

    void OnShowHeightsChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        // The event can fire during XAML loading, before there is anything to redraw.
        if (IsInitialized)
            Redraw();
    }

    void OnModeFinishClick(object sender, System.Windows.RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        ExitPickMode();
    }

    void OnCornerSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        // Redraws only when a photo and at least one roof point exist.
        if (_bitmap != null && _roofPoints.Count > 0)
            Redraw();
    }

    /// A wheel over a closed list scrolls the side panel rather than turning
    /// the selected value of whichever list it happens to sit over.
    void OnClosedListWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        // With the drop-down open the list handles the wheel itself.
        if (sender is not System.Windows.Controls.ComboBox box || box.IsDropDownOpen)
            return;
        // Marking the event handled keeps the combo box from changing its selection, and a copy is
        // raised on SideScroll so the panel scrolls instead.
        e.Handled = true;
        SideScroll.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(
            e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
            Source = box,
        });
    }

    private void RefreshChrome()
    {
        using var language = UiText.Use(_screenLanguage);
        if (Step1Summary == null || PasteNote == null)
            return; // InitializeComponent fires early-laid-out events

        var haveBits = _bitmap != null && _image != null;
        var mode = CurrentMode;

        var modeTitle = ImportText.ModeTitle(mode, haveBits);
        // The title is announced only when it changes, so repeated refreshes do not repeat it to
        // screen readers.
        if (ModeTitle.Text != modeTitle)
        {
            ModeTitle.Text = modeTitle;
            Announce(ModeTitle);
        }
        ModeDot.Fill = mode == ImportMode.None ? ModeDotIdle : ModeDotActive;
        ModeFinishButton.Content = ImportText.FinishName(mode);
        ModeFinishButton.Visibility = mode == ImportMode.None
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        HintPanel.Visibility = mode == ImportMode.None
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // The legend shows with a photo and at least one roof point or ground point.
        LegendPanel.Visibility = haveBits
            && (_roofPoints.Count > 0 || _ground?.Points is { Count: > 0 })
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LegendOtherFace.Visibility = _faceOverlay.Others.Count > 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Points outside are counted only when a photo is loaded.
        var outside = haveBits ? RoofPointsOutside() : 0;
        OutsideNote.Text = ImportText.OutsideNote(outside);
        LegendOutside.Visibility = outside > 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LegendGround.Visibility = _ground?.Points is { Count: > 0 }
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        LegendExtremes.Visibility = _extremes.Count > 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // Sizes in metres are pixels times PixelSizeM. Example: 1000 px at 0.25 m gives 250 m.
        var widthM = haveBits ? _imageWidthPx * _image!.PixelSizeM : 0;
        var heightM = haveBits ? _imageHeightPx * _image!.PixelSizeM : 0;
        var cellM = haveBits ? _image!.PixelSizeM : 0;
        // The detailed fetch summary goes on step 1, while the short one becomes step 1's header
        // help. Both treat the photo as cached only when opened from the cache and not added by a
        // fetch.
        Step1Summary.Text = ImportText.FetchSummary(
            haveBits, widthM, heightM, cellM,
            _openedFromCache && !_addedByFetch, withDetails: true);
        var sourceNote = ImportText.FetchSummary(
            haveBits, widthM, heightM, cellM,
            _openedFromCache && !_addedByFetch, withDetails: false);
        Step2Summary.Text = ImportText.AdjustSummary(
            _headingDeg, haveBits ? SelectedNorth : _preferredNorth,
            haveBits && _frame != null ? _frame.WidthPx * _image!.PixelSizeM : null,
            haveBits && _frame != null ? _frame.HeightPx * _image!.PixelSizeM : null);
        // GSI imagery gets a fixed text instead of the roof summary.
        Step3Summary.Text = _image?.Source == ImagerySource.Gsi
            ? UiText.Get("MainWindowxaml.Text080")
            : ImportText.RoofSummary(
                _status != null, RoofAllowed, haveBits, HasRoofTables,
                _roofPoints.Count, _faceOverlay.Marked.Count, _faceOverlay.Others.Count);

        foreach (var (header, title, summary) in new[]
        {
            (Step1Header, Step1Title, Step1Summary),
            (Step2Header, Step2Title, Step2Summary),
            (Step3Header, Step3Title, Step3Summary),
        })
        {
            // Each header's automation name joins its Tag and title. Help is the short fetch note
            // for step 1 and the summary text for the others, and an empty help removes the
            // tooltip.
            AutomationProperties.SetName(header, $"{header.Tag} {title.Text}");
            var help = header == Step1Header ? sourceNote : summary.Text;
            AutomationProperties.SetHelpText(header, help);
            header.ToolTip = help.Length > 0
                ? $"{title.Text}: {help}" : null;
        }

        // Editing needs a photo and an idle window.
        var canEdit = haveBits && !_busy;
        LevelButton.IsEnabled = canEdit;
        RecenterButton.IsEnabled = canEdit;
        RotateButtons.IsEnabled = canEdit;
        AnglePanel.IsEnabled = canEdit;
        AdjustNote.Text = haveBits ? "" : ImportText.NeedPhoto;
        PasteButton.IsEnabled = canEdit;
        RefreshHazardOverlay();
        RefreshCoastOptions();
        PasteNote.Text = haveBits ? ImportText.PasteNext : ImportText.NeedPhoto;
        RefreshFacesPaste();
        DetailButton.Visibility = haveBits
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        AttributionText.Text = haveBits
            ? _image!.Source == ImagerySource.Gsi
                ? UiText.Format("Source.GsiAttribution", _image.Attribution)
                : _image.Attribution
            : "";
        // Set after PasteNote so the button's help matches the note just written.
        AutomationProperties.SetHelpText(PasteButton, PasteNote.Text);
    }

    internal bool OverlayOpen => _overlay != OverlayKind.None;

    internal string OverlayTitleText => _overlay != OverlayKind.None ? OverlayTitle.Text : "";

    private void ShowOverlay(OverlayKind kind, string title)
    {
        using var language = UiText.Use(_screenLanguage);
        // No overlay opens while a confirmation is showing.
        if (_confirm != null)
            return;
        // Any frame drag or pan is ended so it cannot continue under the overlay.
        FinishFrameDrag();
        EndPan();
        // Focus is saved only on the first open; switching from one overlay to another keeps it,
        // so closing returns to where focus was before any overlay.
        if (_overlay == OverlayKind.None)
            _focusBeforeOverlay = Keyboard.FocusedElement;
        OverlayNote.Text = "";
        StopHistoryThumbnails();
        _overlay = kind;
        // A fresh object marks each opening, so a reference held from an earlier session no longer
        // matches.
        _overlaySession = new object();
        OverlayTitle.Text = title;
        CachePanel.Visibility = kind == OverlayKind.History
            ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = kind == OverlayKind.Detail
            ? Visibility.Visible : Visibility.Collapsed;
        AccountDetail.Visibility = kind == OverlayKind.Account
            ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = kind == OverlayKind.Account
            ? Visibility.Visible : Visibility.Collapsed;
        HelpPanel.Visibility = kind == OverlayKind.Help
            ? Visibility.Visible : Visibility.Collapsed;
        // The help scroller follows the help panel's visibility.
        HelpScroll.Visibility = HelpPanel.Visibility;
        OverlayHost.Visibility = Visibility.Visible;
        AutomationProperties.SetName(OverlayCard, title);
        RefreshTabStops();
        OverlayCloseButton.Focus();
    }

    internal void CloseOverlay()
    {
        using var language = UiText.Use(_screenLanguage);
        // Closing with no overlay open does nothing, so focus is not restored twice.
        if (_overlay == OverlayKind.None)
            return;
        _overlay = OverlayKind.None;
        _overlaySession = new object();
        StopHistoryThumbnails();
        OverlayHost.Visibility = Visibility.Collapsed;
        OverlayNote.Text = "";
        RefreshTabStops();
        RestoreFocus(ref _focusBeforeOverlay);
    }

    private void OnOverlayCloseClick(object sender, RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        CloseOverlay();
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        ShowOverlay(OverlayKind.Help, ImportText.HelpName);
    }

    private void OnDetailClick(object sender, RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        ShowOverlay(OverlayKind.Detail, ImportText.DetailName);
    }

    private void OnAccountClick(object sender, RoutedEventArgs e)
    {
        using var language = UiText.Use(_screenLanguage);
        // The account text is rebuilt on each open so it reflects the current status.
        AccountDetail.Text = AccountText();
        ShowOverlay(OverlayKind.Account, ImportText.AccountName);
    }

    /// The signed-in company, user and device, one per line.
    private string AccountText()
    {
        using var language = UiText.Use(_screenLanguage);
        // A required login takes precedence over a missing status.
        if (_loginRequired)
            return UiText.Get("MainWindowxaml.Text081");
        var status = _status;
        if (status == null)
            return UiText.Get("MainWindowxaml.Text082");
        var lines = new List<string>
        {
            UiText.Format("MainWindowxaml.Text083", status.CompanyName),
            UiText.Format("MainWindowxaml.Text084", status.UserEmail),
        };
        if (status.DeviceName.Length > 0)
            lines.Add(UiText.Format("MainWindowxaml.Text085", status.DeviceName));
        // The count label line is added only for non-GSI imagery.
        if (!IsGsi)
            lines.Add(CountLabel.Text);
        if (UpdateNote.Text.Length > 0)
            lines.Add(UpdateNote.Text);
        return string.Join("\n", lines);
    }

    private SolarRange SelectedRange
        => RangeBox.SelectedItem as SolarRange ?? SolarRange.Default;

    private static LatLng? CenterOf(string text)
    {
        try
        {
            // Only FormatException becomes null; other exceptions propagate.
            return PlaceInput.Classify(text).Center;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// The cached tiles that make up the base photo at this place and range,
    /// or null unless every one of them is in the cache.
    private IReadOnlyList<string>? CachedBaseIds(LatLng center, SolarRange range)
    {
        using var language = UiText.Use(_screenLanguage);
        var cache = _cache;
        if (cache == null)
            return null;
        if (IsGsi)
        {
            // GSI needs a single tile at 0.5 with half the edge as radius. Example: an edge of
            // 1000 m gives 500.
            var tile = cache.FindTile(new TileRequest(center, 0.5, range.EdgeMeters / 2,
                default(TileOffset), ImagerySource.Gsi, SelectedLayer));
            return tile == null ? null : new[] { tile.Id };
        }
        // A non-mosaic range uses one default offset. Every offset must be cached, the first
        // missing tile returns null, and ids keep the offsets' order.
        IReadOnlyList<TileOffset> offsets = range.IsMosaic
            ? MosaicLayout.Offsets(range)
            : new TileOffset[1];
        var ids = new List<string>(offsets.Count);
        foreach (var offset in offsets)
        {
            var tile = cache.FindTile(new TileRequest(center, range.PixelSizeM, range.RadiusM,
                offset, ImagerySource.Google, "latest"));
            if (tile == null)
                return null;
            ids.Add(tile.Id);
        }
        return ids;
    }

    private async Task<CacheOpenResult> TryOpenCachedAsync(
        LatLng center, string label, string? note, string imageInput)
    {
        using var language = UiText.Use(_screenLanguage);
        // When busy or closed, the cache is not consulted at all.
        if (_busy || _closed)
            return CacheOpenResult.Unavailable;
        var range = SelectedRange;
        var ids = CachedBaseIds(center, range);
        return ids != null
            ? await OpenCachedBaseAsync(center, range, ids, label, note, imageInput)
            : CacheOpenResult.Unavailable;
    }

    /// <summary>
    /// A daysLeft of 1 or more shows the count, while 0 or less uses a different text.
    /// </summary>
    internal static string OpenedFromCacheMessage(int daysLeft)
        => UiText.Get("MainWindowxaml.Text086")
            + (daysLeft >= 1
                ? UiText.Format("MainWindowxaml.Text087", daysLeft)
                : UiText.Get("MainWindowxaml.Text088"));

    /// Clears out expired photos off the UI thread, then lists what is left.
    internal async Task PrepareCacheAsync()
    {
        using var language = UiText.Use(_screenLanguage);
        if (_closed)
            return;
        var cache = _cache;
        if (cache == null)
            return;
        try
        {
            // Cleanup runs on the thread pool so the UI stays responsive, and any exception from
            // it is swallowed.
            await Task.Run(() => cache.Cleanup());
        }
        catch (Exception)
        {
            // A cache that could not be cleaned is still listed.
        }
        // The window may have closed while cleanup ran.
        if (!_closed)
            RefreshCacheList();
    }

    private void RefreshCacheList()
    {
        using var language = UiText.Use(_screenLanguage);
        // Thumbnails stop before the list is replaced and restart only when the history overlay is
        // open.
        StopHistoryThumbnails();
        try
        {
            // No cache, or a listing that throws, leaves an empty list.
            _cacheEntries = _cache?.ListSets() ?? Array.Empty<PhotoSetSummary>();
        }
        catch (Exception)
        {
            _cacheEntries = Array.Empty<PhotoSetSummary>();
        }
        CacheList.ItemsSource = _cacheEntries;
        RefreshCacheUi();
        RefreshFetchButton();
        if (_overlay == OverlayKind.History)
            StartHistoryThumbnails();
    }
}
