/*
 * Fills the area around the current photo with held and newly fetched tiles, merges them into one
 * picture, and moves everything drawn on the old photo onto the new one. It also runs the
 * in-window confirmation card and the paste step that ends the dialog. FillAsync checks state and
 * asks through ConfirmAsync. It then refreshes status, rebuilds the fill plan and compares it with
 * the confirmed one, fetches slots, and merges on worker threads. It hands the result to
 * ApplyFilled, which shifts the frame, roof points, ground clicks and kept points by the old
 * picture's offset. ConfirmAsync and FinishConfirm share _confirm, which together with _overlay
 * decides Covered and the Tab stops. The press stamp from the window's mouse-down handler keeps
 * the click that opened the card from also pressing OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SybeRa.Core;

namespace SybeRa;

public partial class MainWindow
{
    /// <summary>
    /// Many early returns here give no message: a busy, closed or covered window, a missing photo
    /// or frame, or a refused fetch start all just stop.
    /// </summary>
    internal async Task FillAsync()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (_busy || _closed || Covered || _image is null || _frame is null) return;
        if (_image.Source == ImagerySource.Gsi) { ShowInfo(ImagerySelection.NoFill); return; }
        // Pick mode and any frame drag end before the plan is read, so neither stays active while
        // the fill runs.
        if (_mode != PickMode.None) ExitPickMode();
        FinishFrameDrag();

        var plan = CurrentFillPlan();
        if (plan is null) return;
        if (plan.RefuseReason is { } refusal) { ShowError(refusal); return; }
        // A plan with nothing to fetch and no held tiles to place has nothing to do, so it is
        // reported as an error.
        if (plan.Count == 0 && !plan.UsesHeld)
        { ShowError(UiText.Get("MainWindowxaml.Text062")); return; }

        if (plan.Count > 0)
        {
            if (!TryBeginFetch()) return;
            // The remaining-usage line is added only when usage is known; otherwise the
            // confirmation text gets an empty string.
            var left = _usage is { } u ? UiText.Format("MainWindowxaml.Text063", u.Remaining) : "";
            if (!await ConfirmAsync(UiText.Format("MainWindowxaml.Text064", plan.Count, plan.Count, left),
                    ImportText.FillTitle, ImportText.FillOkName(plan.Count)) || _closed || _busy) return;

            // Status is refreshed only after the user agrees. The block check then uses the fresh
            // personal and company usage against plan.Count.
            var (fresh, status) = await RefreshStatusBeforeMosaicAsync();
            if (!fresh) return;
            if (FetchRules.FillBlockReason(plan.Count, status?.Usage, status?.CompanyUsage) is { } blocked)
            { ShowError(blocked); return; }
            if (StorageProblem() is { } full) { ShowError(full); return; }
        }
        // The awaits above let the window change, so the state is checked again. The plan is
        // rebuilt and must still match the confirmed one, or nothing unconfirmed is fetched.
        if (_busy || _closed || _image is null || _frame is null) return;
        var current = CurrentFillPlan();
        if (current is null || !current.SameAs(plan))
        { ShowError(UiText.Get("MainWindowxaml.Text065")); return; }

        var allHeld = HeldTiles();
        var placeable = PlaceableHeldTiles();
        // HeldUsed holds indexes into the placeable held tiles; null means no held tile is used.
        var heldTiles = (current.HeldUsed ?? []).Select(index => placeable[index]).ToArray();
        // Source photo, generation and canvas limit are captured so that later changes to the
        // window do not alter this run.
        var source = _image;
        var sourceGeneration = _photoGeneration;
        var limit = plan.Canvas;
        var session = new FillSession(plan.Tiles);
        var recount = false;  // only after /fetch was really sent
        // Per-fetch flags are reset; _failureReachedServer later decides whether usage must be
        // recounted.
        _usedSeenInThisFetch = null;
        _failureReachedServer = false;
        SetBusy(true, plan.Count > 0 ? UiText.Format("MainWindowxaml.Text066", session.Total)
                                        : UiText.Get("MainWindowxaml.Text067"));
        if (plan.Count > 0) FetchProgress.Counts(0, session.Total);
        _fetchStamp++;

        try
        {
            var held = new List<FetchedImage>();
            var unreadable = false;
            // A held tile uses its in-memory image or is loaded from the cache. Any that cannot be
            // read mark their cache id unusable, and the whole fill stops.
            foreach (var tile in heldTiles)
            {
                var image = tile.Image ?? await LoadCachedTileAsync(tile.Cached.Id);
                if (image is null) { _unusableCacheIds.Add(tile.Cached.Id); unreadable = true; continue; }
                held.Add(image);
            }
            if (unreadable)
            {
                // The preview can stay, but a later Paste/Save must run the
                // normal mosaic path instead of trusting this stale result.
                _fillPlan = null;
                ShowError(UiText.Get("MainWindowxaml.Text068"));
                return;
            }

            ServerException? failure = null;
            if (plan.Count > 0)
            {
                try
                {
                    // Each slot's request is built from that slot's center and radius at the
                    // source's pixel size. Progress updates the counters, and the fetch stops once
                    // the window closes. A ServerException is kept rather than thrown, so tiles
                    // already fetched still get merged.
                    await MosaicFetcher.FetchSlotsAsync(session, index => FetchAndRememberAsync(
                        new TileRequest(session.Tiles[index].Center, source.PixelSizeM, session.Tiles[index].RadiusM, default),
                        progress => _client.FetchAtAsync(session.Tiles[index].Center, source.PixelSizeM,
                                                         session.Tiles[index].RadiusM, progress: progress)),
                        (fetched, total) => { FetchProgress.Counts(fetched, total); RefreshLabels(); },
                        () => _closed);
                }
                catch (ServerException caught) { failure = caught; }
            }
            // The returns inside this try still run the finally block, so busy state is always
            // cleared.
            if (_closed) return;

            // Held tiles come first, followed by the ones fetched in this session.
            var tiles = new List<FetchedImage>(held);
            tiles.AddRange(session.FetchedImages);
            string? mergeProblem = null;
            if (tiles.Count > 0)
            {
                FetchProgress.Work(FetchStageKind.Joining);
                // MergeOverride, when set, replaces PhotoMerger.Merge.
                var merge = MergeOverride ?? PhotoMerger.Merge;
                FetchedImage merged;
                try
                {
                    // Merging and decoding both run off the UI thread; the window may close
                    // meanwhile, hence the check after decoding.
                    merged = await Task.Run(() => merge(source, tiles, limit));
                    FetchProgress.Work(FetchStageKind.Opening);
                    var bitmap = await Task.Run(() => Decode(merged));
                    if (_closed) return;
                    // A rotation or zoom during the merge wins.
                    if (sourceGeneration == _photoGeneration)
                        merged = KeepCurrentFaces(source, merged);
                    // ApplyFilled is what actually shows the merged picture.
                    ApplyFilled(source, merged, bitmap);
                    // The |= keeps the flag true once any fill has fetched something.
                    _addedByFetch |= session.Fetched > 0;
                    RecordFill(tiles, limit);
                    // Tiles only partly used in the merged picture stay held. _heldFor ties them
                    // to the merged picture only if it is the one now on screen.
                    var kept = PhotoMerger.NotFullyKept(
                        merged, allHeld.Concat(held).Concat(session.FetchedImages).Distinct().ToArray());
                    _heldTiles = kept.ToList();
                    _heldFor = kept.Count > 0 && ReferenceEquals(_image, merged) ? merged : null;
                }
                catch (MosaicException ex) when (!ex.CanRetry)
                {
                    // These tiles can never be merged: drop them and keep
                    // their cache entries out of later fills.
                    _heldTiles = [];
                    _heldFor = null;
                    // OfType<string> drops tiles that have no cache id.
                    _unusableCacheIds.UnionWith(tiles.Select(tile => tile.CacheId).OfType<string>());
                    mergeProblem = UiText.LocalMessage(ex);
                }
                catch (Exception ex)
                {
                    // Not merged: stay with what was on screen and keep all
                    // the tiles, so the next attempt retries only the layout.
                    _heldTiles = allHeld.Concat(held).Concat(session.FetchedImages).Distinct().ToList();
                    // Held tiles stay tied to the screen photo only if no rotation or zoom
                    // replaced it during the merge.
                    _heldFor = sourceGeneration == _photoGeneration ? _image : null;
                    var problem = ex is MosaicException mosaic ? UiText.LocalMessage(mosaic)
                                : UiText.Format("MainWindowxaml.Text069", ex.GetType().Name);
                    // The message adds how many tiles are still held for a retry.
                    mergeProblem = JoinLines(problem, UiText.Format("MainWindowxaml.Text070", _heldTiles.Count));
                }
            }

            // A merge problem replaces the success text, with any fetch failure placed before it.
            if (mergeProblem is not null)
                ShowError(JoinLines(failure is null ? null : Describe(failure), mergeProblem));
            else
            {
                // The mixed-dates notice is considered only when some tiles were added to the
                // picture.
                var warning = tiles.Count > 0 ? ImageryDates.MixedNotice(_image.ImageryDate) : null;
                // With no frame, the crop counts as filled.
                var fillsTheCrop = _frame is null
                    || _frame.CoversOnlyPhoto(_imageWidthPx, _imageHeightPx, _headingDeg, _image.Coverage);
                // Example: 3 tiles fetched gives the counted text; 0 fetched but held tiles placed
                // gives the other text; nothing placed gives "".
                var added = session.Fetched > 0 ? UiText.Format("MainWindowxaml.Text071", session.Fetched)
                          : (tiles.Count > 0 ? UiText.Get("MainWindowxaml.Text072") : "");
                // The ground reset note set by ApplyFilled is shown once and then cleared.
                if (_groundResetNote is { } ground) { added = JoinLines(added, ground); _groundResetNote = null; }
                if (failure is null)
                {
                    var progress = fillsTheCrop ? null : UiText.Get("MainWindowxaml.Text073");
                    ShowInfo(JoinLines(JoinLines(added, progress), warning));
                }
                else
                {
                    // On a partial fetch, the total and fetched counts are shown beside the
                    // failure.
                    var progress = session.Fetched > 0
                        ? UiText.Format("MainWindowxaml.Text074", session.Total, session.Fetched) : null;
                    ShowError(JoinLines(JoinLines(Describe(failure), progress), warning));
                }
            }
            if (failure is not null)
            {
                // A session that stopped working should never keep showing
                // "Logged in".
                if (ServerGuidance.RequiresLogin(failure.Code)) RequireLogin();
                else recount = _failureReachedServer;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ShowError(UiText.Format("MainWindowxaml.Text061", ex.GetType().Name)); }
        finally
        {
            // Busy state, labels and drawing are restored on every path, including errors and
            // cancellation.
            SetBusy(false);
            RefreshLabels();
            Redraw();
        }
        // A failure that reached the server forces a full status refresh; otherwise status is
        // loaded only if it is missing.
        if (recount && !_closed) await RefreshStatusAsync(false);
        else await RefreshStatusIfMissingAsync();
    }

    internal void ApplyFilled(FetchedImage source, FetchedImage merged, System.Windows.Media.Imaging.BitmapSource bitmap)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Any in-flight faces result is for the photo we are replacing.
        _photoGeneration++;
        // The old size is needed to shift the crop frame into the new picture.
        var oldWidth = _imageWidthPx;
        var oldHeight = _imageHeightPx;
        RoofSeams.PrepareAsync(merged);
        // The hazard preview and place tiles are dropped when they do not belong to the merged
        // photo or the map rule refuses it.
        if (!HazardPhotoIdentity.IsCurrent(merged, _image) || !GoogleMapRules.AllowsNonGoogleMap(merged))
        {
            ClearHazardPreview();
            ResetHazardPlaceTiles();
        }
        _image = merged;
        _bitmap = bitmap;
        // Past the preview size, photo pixels follow the record's size
        // rather than the preview bitmap's.
        var recordedLonger = Math.Max(merged.WidthPx, merged.HeightPx);
        // If the recorded longer side exceeds PreviewMaxPx, the record's size is used (for example
        // 6000×4000) even when the preview bitmap is smaller. Otherwise the bitmap's pixel size is
        // used.
        var downsized = recordedLonger > PreviewMaxPx;
        _imageWidthPx = downsized ? merged.WidthPx : bitmap.PixelWidth;
        _imageHeightPx = downsized ? merged.HeightPx : bitmap.PixelHeight;
        var (sourceX, sourceY) = PhotoMerger.SourceOffset(source, merged);   // where the old picture sits
        // The crop used the old picture's size; keep its place.
        if (_frame is not null)
            _frame = FillPlanner.ShiftFrame(_frame, _headingDeg, oldWidth, oldHeight,
                                            _imageWidthPx, _imageHeightPx, sourceX, sourceY);
        // Example: if the old picture sits at (300, 200) inside the merged one, a roof point at
        // (10, 20) moves to (310, 220).
        for (var index = 0; index < _roofPoints.Count; index++)
            _roofPoints[index] = _roofPoints[index] with
            {
                X = _roofPoints[index].X + sourceX,
                Y = _roofPoints[index].Y + sourceY,
            };
        // The ground clicks are photo pixels too: move them with the picture.
        if (_ground is { } ground)
        {
            _ground = new GroundChoice(ground.Points.Select(point => point with
            {
                X = point.X + sourceX,
                Y = point.Y + sourceY,
            }).ToArray());
            // If the merged photo no longer allows a ground choice, the ground is dropped, roof
            // points are measured again, and a note is left for FillAsync to show.
            if (!RoofHeights.CanChooseGround(merged))
            {
                _ground = null;
                RemeasureRoofPoints();
                _groundResetNote = UiText.Get("MainWindowxaml.Text075");
            }
        }
        _keptRoof = _keptRoof?.Select(point => new ImagePoint(point.X + sourceX, point.Y + sourceY)).ToArray();
        _keptGround = _keptGround?.Select(point => new ImagePoint(point.X + sourceX, point.Y + sourceY)).ToArray();
        // The A and B points are cleared rather than shifted.
        _pointA = _pointB = null;
        FinishFrameDrag();   // the drag's origin belongs to the old photo
        _view.Reset();    // a picture with new corners shows full-fit
        // Seams and faces are started again for the new photo.
        PrepareSeams();
        StartFaces();
    }

    // ---- In-window confirmation ----

    internal bool ConfirmOpen => _confirm is not null;

    /// <summary>
    /// The returned task completes only when FinishConfirm runs; the override answers at once
    /// without showing the card.
    /// </summary>
    private Task<bool> ConfirmAsync(string message, string title, string okName)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Tests hand in the wording and a canned answer.
        if (ConfirmOverride is { } ask) return Task.FromResult(ask(message));
        // Opening one confirmation must end the other (Cancel before OK).
        FinishConfirm(false);
        // Any frame drag or pan is ended so that no gesture continues underneath the card.
        FinishFrameDrag();
        EndPan();
        var source = new TaskCompletionSource<bool>();
        // Remember where the keyboard was before this card took it.
        _focusBeforeConfirm = Keyboard.FocusedElement;
        // Remember the latest press, so the click that opened the card
        // cannot also press OK.
        _confirmPressTick = _lastPressTick;
        // _confirm is set before the card shows, so Covered and RefreshTabStops already treat it
        // as open.
        _confirm = source;
        ConfirmTitle.Text = title;
        ConfirmText.Text = message;
        ConfirmOkButton.Content = okName;
        System.Windows.Automation.AutomationProperties.SetName(ConfirmCard, title);
        ConfirmHost.Visibility = Visibility.Visible;
        RefreshTabStops();
        ConfirmCancelButton.Focus();   // a stray Enter must not mean OK
        return source.Task;
    }

    /// <summary>
    /// With no card open this does nothing. _confirm is cleared before the result is set, so code
    /// resuming after ConfirmAsync sees the card as closed.
    /// </summary>
    internal void FinishConfirm(bool ok)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var finished = _confirm;
        if (finished is null) return;
        _confirm = null;
        ConfirmHost.Visibility = Visibility.Collapsed;
        RefreshTabStops();
        RestoreFocus(ref _focusBeforeConfirm);
        finished.TrySetResult(ok);
    }

    // --- Double-click guard ---
    // Every press on the window is stamped here, so OK ignores the second
    // press of the double-click that opened the card.

    private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Every press is stamped here, before any child control handles it.
        _lastPressTick = TickNow();
    }

    /// <summary>Null reads the real clock; tests pin a deliberate head-start.</summary>
    internal Func<long>? TickOverride { get; set; }

    private long TickNow()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // TickOverride, when set, replaces Environment.TickCount64.
        return TickOverride?.Invoke() ?? Environment.TickCount64;
    }

    /// <summary>
    /// The user's own double-click time, or 500 ms when it cannot be read.
    /// </summary>
    internal static long DoubleClickMilliseconds
    {
        get
        {
            try
            {
                var configured = GetDoubleClickTime();
                // Only values from 1 to 4999 ms are used; 0, larger values or an exception fall
                // back to 500.
                return configured is > 0 and < 5000 ? configured : 500;
            }
            catch (Exception)
            {
                return 500;
            }
        }
    }

    private void OnConfirmOkClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Example: with 500 ms and the opening press at tick 10000, OK at 10300 is ignored and OK
        // at 10600 is accepted.
        if (TickNow() - _confirmPressTick < DoubleClickMilliseconds)
            return;                       // second press of a double-click
        FinishConfirm(true);
    }

    private void OnConfirmCancelClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        FinishConfirm(false);
    }

    /// <summary>A covered half must not compete with the others for Tab.</summary>
    private void RefreshTabStops()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        var confirmOpen = _confirm is not null;
        // The main content loses Tab and Ctrl+Tab whenever a confirmation or an overlay is open.
        var mainTabs = confirmOpen || _overlay != OverlayKind.None
            ? KeyboardNavigationMode.None
            : KeyboardNavigationMode.Continue;
        KeyboardNavigation.SetTabNavigation(MainContent, mainTabs);
        KeyboardNavigation.SetControlTabNavigation(MainContent, mainTabs);
        // The overlay card keeps Tab to itself unless a confirmation covers it.
        var cardTabs = confirmOpen
            ? KeyboardNavigationMode.None
            : KeyboardNavigationMode.Cycle;
        KeyboardNavigation.SetTabNavigation(OverlayCard, cardTabs);
        KeyboardNavigation.SetControlTabNavigation(OverlayCard, cardTabs);
    }

    private void OnMainGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // While anything covers the main content, focus events reaching it are marked handled.
        if (Covered) e.Handled = true;
    }

    /// <summary>Put the keyboard back where a confirmation found it.</summary>
    private void RestoreFocus(ref IInputElement? remembered)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // The remembered element is cleared through the ref before use, so each remembered element
        // is restored at most once, and only if it is visible and enabled.
        var element = remembered;
        remembered = null;
        if (element is UIElement { IsVisible: true, IsEnabled: true } visible)
        {
            // _restoringFocus is true only during the Focus call and is reset even if Focus
            // throws.
            _restoringFocus = true;
            try { visible.Focus(); }
            finally { _restoringFocus = false; }
        }
    }

    private bool Covered => _overlay != OverlayKind.None || _confirm is not null;

    private static string JoinLines(string? first, string? second) =>
        string.Join("\n", new[] { first, second }.Where(line => !string.IsNullOrEmpty(line)));

    private void OnPasteClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Only the Paste button itself clears pending hazard copies; other senders keep them for
        // the checks below.
        if (sender == PasteButton) _pendingHazardCopies = null;
        // Pending hazard copies need roof-height status and tiles that still match the current
        // photo.
        if (_pendingHazardCopies is { } pendingHazardCopies &&
            (_status?.RoofHeights != true || !pendingHazardCopies.Tiles.IsCurrent(_image)))
        { ShowError(UiText.Get("MainWindowHazard.Text001")); return; }
        if (_pendingHazardCopies is not null && !GoogleMapRules.AllowsNonGoogleMap(_image))
        { _pendingHazardCopies = null; ShowError(GoogleMapRules.HazardBlocked); return; }
        // The cover check comes after the hazard checks, so those errors appear even while
        // covered.
        if (Covered) return;
        if (_image is null)
        {
            ShowError(UiText.Format("MainWindowxaml.Text043", FetchWording.FetchButtonName));
            return;
        }
        // While the candidate list is showing, paste is refused and the Fetch step is shown again.
        if (CandidateList.Visibility == Visibility.Visible)
        {
            // Fetch's text is already there, so the next move is picking.
            ShowStep(ImportStep.Fetch);
            ShowError(UiText.Format("MainWindowxaml.Text076", FetchWording.FetchButtonName)
                + UiText.Get("MainWindowxaml.Text077"));
            return;
        }
        // Roof or ground pick mode ends and paste continues; any other pick mode ends and stops
        // paste with an error.
        if (_mode is PickMode.Roof or PickMode.Ground) ExitPickMode();
        if (_mode != PickMode.None)
        {
            ExitPickMode();
            ShowError(UiText.Get("MainWindowxaml.Text078"));
            return;
        }
        // A full store refuses the paste before anything is copied.
        if (StorageProblem() is { } full) { ShowError(full); return; }

        // Roof faces still pending: wait for them, then paste.
        if (!_facesPasteBypass && RoofAllowed
            && RoofFacesContinuation.IsPending(_image))
        {
            if (!_facesPasteWaiting) WaitForFacesPasteAsync();
            return;
        }

        // Roof points make paste wait until their seams are measured; a guarded task runs the
        // paste afterwards.
        if (_roofPoints.Count > 0)
        {
            // The roof points are pasted only once their seams are measured.
            if (!RoofSeams.IsReady(_image))
            { RunGuardedAsync(PasteAfterSeamsAsync, UiText.Get("MainWindowxaml.Text079")); return; }
            if (_seamRuns > 0) ApplySeams(_image, true, redraw: true);
        }

        // The chosen format is recorded in the options before they are saved.
        _pasteOptions = _pasteOptions with
        {
            Format = SelectedFormat,
        };
        // The paper sheet and positions are passed only when the paper north box is checked; the
        // sheet comes from the first enabled row.
        Result = new PasteRequest(_image, _headingDeg, SelectedFormat, SelectedNorth, _pasteOptions,
                                  _frame, RoofPointsToPaste(), _roofLabelStyle,
                                  _ground is { Points.Count: > 0 },
                                  _ground is { Points.Count: > 0 } groundChoice ? groundChoice.GroundM : (double?)null,
                                  _roofPoints.Count, _selectedSymbol,
                                  PaperNorthCheck.IsChecked == true
                                      ? _paperPositions.FirstOrDefault(row => row.Enabled)?.Sheet : null,
                                  PaperNorthCheck.IsChecked == true ? _paperPositions.ToArray() : null,
                                  HazardForPaste, CoastSelected)
        { NewHazardCopies = _pendingHazardCopies, DocumentLanguage = _documentLanguage };
        // Caches and preferences are saved before DialogResult is set, which closes the dialog.
        SaveCacheState();
        PastePreference.Save(_pasteOptions);
        NorthPreference.Save(new NorthSelection(
            _preferredNorth, _selectedSymbol, PaperNorthCheck.IsChecked == true,
            _paperPositions.FirstOrDefault(row => row.Enabled)?.Sheet, _paperPositions));
        RoofLabelPreference.Save(_roofLabelStyle);
        DialogResult = true;
    }
}
