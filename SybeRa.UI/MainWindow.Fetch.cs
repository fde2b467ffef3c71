/*
 * Drives the fetch side of the window: north and roof-label choices, the Fetch button's state,
 * server status and the import commands. A Fetch press or Enter runs FetchFromInputAsync through
 * RunGuardedAsync, which tries a selected candidate first, then cached tiles for a typed
 * coordinate, then the TryBeginFetch guards before classifying the input as coordinate or address.
 * An address goes to the geocoder, which either fetches a single acceptable result or shows a
 * candidate list whose prompt OnRangeChanged can rewrite. Status from RefreshStatusAsync flows
 * through ApplyStatus into login state, usage, update notices and roof-face work. The
 * _applyingNorth, _applyingRoofLabel and _applyingImagery flags are set while code changes
 * controls, so handlers don't take those changes as user choices.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using SybeRa.Core;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SybeRa;

/// <summary>The insert/update window: geocode an address or take a typed coordinate, fetch an aerial tile, preview it, then send it to AutoCAD.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one radio button and one help line per north choice. Each radio's content ends in an
    /// empty Run that RefreshNorthOffsets later fills with offset text, and the tuple stored in
    /// _northChoices keeps the choice, radio and Run together for that.
    /// </summary>
    private void BuildNorthChoices()
    {
        // Text lookups in this method use the screen language, and the scope is disposed when the
        // method returns; every method here opens the same scope.
        using var _ = UiText.Use(_screenLanguage);
        var muted = AerialVisuals.Brush(this, "MutedBrush");
        var active = AerialVisuals.Brush(this, "ActiveBrush");
        for (var index = 0; index < NorthReferences.Choices.Count; index++)
        {
            var north = NorthReferences.Choices[index];
            var supporting = new Run { Foreground = active };
            var name = new TextBlock { TextWrapping = TextWrapping.Wrap };
            name.Inlines.Add(new Run(NorthReferences.Name(north)) { FontWeight = FontWeights.Bold });
            name.Inlines.Add(supporting);
            var radio = new RadioButton
            {
                GroupName = "North",
                Content = name,
                IsChecked = north == _preferredNorth,
                Margin = new Thickness(0, 2, index == NorthReferences.Choices.Count - 1 ? 0 : 16, 0),
                VerticalContentAlignment = VerticalAlignment.Top,
                ToolTip = NorthReferences.Description(north)
            };
            // A radio disabled because its north is unavailable still shows its tool tip.
            ToolTipService.SetShowOnDisabled(radio, true);
            // Clamps the column so extra choices share the last column: with 3 columns, choice
            // index 3 goes to column 2.
            Grid.SetColumn(radio, Math.Min(index, NorthPanel.ColumnDefinitions.Count - 1));
            // A check made while _applyingNorth is set leaves _preferredNorth alone, so a forced
            // switch to the effective north doesn't replace the user's preference; RefreshChrome
            // runs either way.
            radio.Checked += (_, _) => { if (!_applyingNorth) _preferredNorth = north; RefreshChrome(); };
            NorthPanel.Children.Add(radio);
            _northChoices.Add((north, radio, supporting));
            var help = new TextBlock
            {
                Foreground = muted,
                FontSize = AerialVisuals.Size(this, "NoteFontSize"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, index == 0 ? 0 : 3, 0, 0)
            };
            help.Inlines.Add(new Run(NorthReferences.Name(north) + ": ") { FontWeight = FontWeights.Bold });
            help.Inlines.Add(new Run(NorthReferences.Description(north)));
            NorthHelpPanel.Children.Add(help);
        }
    }

    internal RoofLabelStyle SelectedRoofLabelStyle => _roofLabelStyle;

    /// <summary>
    /// Sets the combo box items and selection under _applyingRoofLabel so OnRoofLabelChanged
    /// ignores the SelectionChanged those assignments can raise.
    /// </summary>
    private void BuildRoofLabelChoices()
    {
        using var _ = UiText.Use(_screenLanguage);
        _applyingRoofLabel = true;
        try
        {
            RoofLabelBox.ItemsSource = RoofLabelStyles.Choices.Select(RoofLabelStyles.Name).ToArray();
            // IndexOf gives -1 when the stored style isn't among the choices, and Math.Max turns
            // that into the first row.
            RoofLabelBox.SelectedIndex = Math.Max(0,
                RoofLabelStyles.Choices.ToList().IndexOf(_roofLabelStyle));
        }
        finally
        {
            _applyingRoofLabel = false;
        }
        // The sample follows the stored style, not the row that was selected.
        RoofLabelSample.Text = RoofLabelStyles.Sample(_roofLabelStyle);
    }

    private void OnRoofLabelChanged(object sender, SelectionChangedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Ignores changes made while the choices are rebuilt, and an index outside the choices,
        // such as -1 when the selection is cleared.
        if (_applyingRoofLabel || RoofLabelBox.SelectedIndex < 0
            || RoofLabelBox.SelectedIndex >= RoofLabelStyles.Choices.Count)
            return;
        _roofLabelStyle = RoofLabelStyles.Choices[RoofLabelBox.SelectedIndex];
        RoofLabelSample.Text = RoofLabelStyles.Sample(_roofLabelStyle);
        // Redraws so the preview shows the new label style.
        Redraw();
    }

    /// <summary>Explains the north directions at the chosen target and reflects the latest import's grid convergence.</summary>
    private void RefreshNorthOffsets()
    {
        using var _ = UiText.Use(_screenLanguage);
        var center = _image?.Center;
        // With no image the center is null, and Effective picks the north to use from the
        // preference and that center.
        var effective = NorthReferences.Effective(_preferredNorth, center);
        _applyingNorth = true;
        try
        {
            foreach (var (north, radio, supporting) in _northChoices)
            {
                // Offsets need the latest image's grid convergence, so without an image every
                // choice gets empty supporting text.
                var offset = _image is null ? "" : NorthReferences.OffsetText(
                    north, _image.GridConvergenceDeg, _image.Center, 1,
                    UiText.Get("MainWindowxaml.Text007"));
                // The two spaces separate the offset from the bold name only when there is offset
                // text.
                supporting.Text = offset.Length == 0 ? "" : "  " + offset;
                radio.IsEnabled = NorthReferences.IsAvailable(north, center);
                // Checking the effective choice here, under _applyingNorth, moves the selection
                // off a choice that just became unavailable without changing the preference.
                if (north == effective && radio.IsChecked != true) radio.IsChecked = true;
            }
        }
        finally
        {
            _applyingNorth = false;
        }
    }

    /// <summary>
    /// Updates both button captions for the chosen range, and for IsGsi uses fixed texts instead.
    /// </summary>
    private void OnRangeChanged()
    {
        using var _ = UiText.Use(_screenLanguage);
        var range = RangeBox.SelectedItem as SolarRange ?? SolarRange.Default;
        FetchButton.Content = IsGsi
            ? UiText.Get("MainWindowxaml.Text008")
            : FetchWording.FetchButton(range);
        RecenterButton.Content = IsGsi
            ? UiText.Get("MainWindowxaml.Text009")
            : ImportText.RecenterButton(range);
        // The candidate prompt is rewritten for the new range only while the status line still
        // shows it, the list is visible and it isn't the map prompt, so any message shown since is
        // not overwritten.
        if (_candidatePrompt is not null
            && _candidatePrompt != MapCandidatePrompt
            && StatusText.Text == _candidatePrompt
            && CandidateList.Visibility == Visibility.Visible
            && CandidateList.ItemsSource is IReadOnlyList<GeocodeResult> candidates)
        {
            _candidatePrompt = IsGsi
                ? UiText.Get("MainWindowxaml.Text010")
                : FetchWording.CandidatePrompt(candidates.Count, range);
            ShowInfo(_candidatePrompt);
        }
        ApplyFormat(range);
        // Rechecks the button, because cached tiles are looked up per range.
        RefreshFetchButton();
    }

    /// <summary>The reason search and import are both refused.</summary>
    private string? BlockReason => IsGsi
        ? ImagerySelection.BlockReason(_status, _loginRequired, _settings.SiteUrl,
            DateTimeOffset.UtcNow)
        : FetchRules.BlockReason(_status, _loginRequired, _settings.SiteUrl, DateTimeOffset.UtcNow);

    /// <summary>
    /// Fetch is offered when there is a place to fetch and nothing refuses it. A place whose
    /// photo is already in the history stays offered even when fetching is refused, because it
    /// opens from the history. The tool tip says why the button is off. The map links follow
    /// the same place.
    /// </summary>
    private void RefreshFetchButton()
    {
        using var _ = UiText.Use(_screenLanguage);
        RefreshMapLinks();
        // The cache lookup is skipped while busy or closed, which leaves cached null.
        var cached = !_busy && !_closed ? CachedInputCenter() : null;
        string? reason;
        // With the list visible, a missing row selection is the reason; otherwise an empty or
        // blank place box is.
        if (CandidateList.Visibility == Visibility.Visible)
            reason = CandidateList.SelectedItem is GeocodeResult
                ? null : UiText.Format("MainWindowxaml.Text016", FetchWording.FetchButtonName);
        else
            reason = string.IsNullOrWhiteSpace(PlaceBox.Text) ? UiText.Get("MapUrlParser.Text004") : null;
        // Block reasons and the year-list check are consulted only when no cached tiles match, so
        // a cached place keeps the button enabled even when fetching is refused.
        if (reason is null && cached is null)
        {
            reason = BlockReason;
            // The year list decides which GSI photo is fetched.
            if (reason is null && IsGsi && (_yearsCancellation is not null || GsiLayerBox.SelectedItem is null))
                reason = UiText.Get("MainWindowImagery.Text005");
        }
        FetchButton.IsEnabled = !_busy && !_closed && reason is null;
        // The tool tip gives the refusal reason, or a note about cached tiles when they will be
        // reused, and is cleared otherwise.
        FetchButton.ToolTip = reason ?? (cached is not null ? UiText.Get("MainWindowxaml.Text146") : null);
    }

    /// <summary>Common guard for every import command.</summary>
    private bool TryBeginFetch()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Busy, closed or covered returns false silently; only block and storage problems are
        // reported, in that order.
        if (_busy || _closed || Covered) return false;
        var reason = BlockReason;
        if (reason is not null) { ShowError(reason); return false; }
        var storage = StorageProblem();
        if (storage is not null) { ShowError(storage); return false; }
        return true;
    }

    /// <summary>The next fetch writes under its drawing's image folder, so a folder that cannot be resolved must be refused before the fetch starts.</summary>
    private string? StorageProblem()
    {
        using var _ = UiText.Use(_screenLanguage);
        // With no drawing path there is no folder to check.
        if (_drawingPath is null) return null;
        try
        {
            // The resolved folder is discarded; only whether resolving throws matters here.
            ImageFolders.Resolve(_drawingPath, _pasteOptions);
            return null;
        }
        catch (ImageFolderException exception)
        {
            return UiText.LocalMessage(exception);
        }
    }

    internal async Task RefreshStatusAsync(bool announce)
    {
        using var _ = UiText.Use(_screenLanguage);
        try
        {
            // A fetch starting mid-read can leave the response with the previous
            // quota, so retry while the fetch stamp moves.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // The stamp is read before the request; if _fetchStamp moves while awaiting, the
                // response is discarded and the call repeated, up to three tries, after which no
                // status is applied.
                var stamp = _fetchStamp;
                var status = await _client.GetDeviceStatusAsync();
                // A fetch in progress or a closed window drops the response without applying it.
                if (_closed || _busy) return;
                if (stamp == _fetchStamp)
                {
                    ApplyStatus(status, announce);
                    return;
                }
            }
        }
        catch (ServerException exception)
        {
            if (_closed) return;
            // A failed read marks usage as unknown, so the usage labels stop showing stale
            // figures.
            _headerUsageKnown = false;
            RefreshUsageLabels();
            // A login-related code switches to the login state even when errors are not announced.
            if (ServerGuidance.RequiresLogin(exception.Code))
                RequireLogin();
            if (announce) ShowError(Describe(exception));
        }
        catch (Exception exception)
        {
            if (_closed) return;
            _headerUsageKnown = false;
            RefreshUsageLabels();
            if (announce && !_closed)
                ShowError(UiText.Format("MainWindowxaml.Text011", exception.GetType().Name));
        }
    }

    private async Task RefreshStatusIfMissingAsync()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Runs only when no status is held, no login is pending and the window is open, and never
        // announces errors.
        if (_status is null && !_loginRequired && !_closed)
            await RefreshStatusAsync(false);
    }

    private void ApplyStatus(DeviceStatus status, bool announce)
    {
        using var _ = UiText.Use(_screenLanguage);
        _status = status;
        // The client is told whether to request roof heights; when they aren't allowed face work
        // stops, and when they are a pending continuation starts if no face job is tracked.
        _client.RequestRoofHeights = status.RoofHeights;
        if (!status.RoofHeights)
        {
            StopFaces();
        }
        else if (_facesCancellation is null && RoofFacesContinuation.IsPending(_image))
        {
            StartFaces();
        }
        _usage = status.Usage;
        _headerUsageKnown = true;
        _loginRequired = false;
        ReloginButton.Visibility = Visibility.Collapsed;
        AccountLabel.Text = status.CompanyName;
        // The badge shows only for a plan whose Id is "pro"; a null plan hides it.
        PlanBadge.Visibility = status.Plan?.Id == "pro" ? Visibility.Visible : Visibility.Collapsed;
        var note = ServerGuidance.PluginUpdateNotice(status, PluginInfo.Version, _settings.SiteUrl);
        // A null notice hides the update panel; the required level picks the stronger colours.
        UpdateNote.Text = note ?? "";
        UpdatePanel.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        var required = ServerGuidance.PluginUpdateLevelOf(status) == PluginUpdateLevel.Required;
        UpdatePanel.Background = required ? RequiredBackground : AvailableBackground;
        UpdatePanel.BorderBrush = required ? RequiredBorder : AvailableBorder;
        UpdateNote.Foreground = required ? RequiredText : AvailableText;
        if (announce)
        {
            var reason = BlockReason;
            if (reason is not null) ShowError(reason);
        }
        // Remembers whether any faces were marked before points are set aside or restored, so
        // Redraw runs only when one of those steps changed what is shown.
        var wasMarked = _faceOverlay.Marked.Count > 0;
        var stoppedRoofOutlines = SetAsidePointsIfNotAllowed();
        var restoredRoofOutlines = RestoreKeptPoints();
        RefreshFetchButton();
        RefreshLabels();
        if (stoppedRoofOutlines || restoredRoofOutlines || wasMarked != _faceOverlay.Marked.Count > 0)
            Redraw();
    }

    private string Describe(ServerException exception)
    {
        using var _ = UiText.Use(_screenLanguage);
        // The "not-logged-in" code gets a fixed text; any other code is composed with the site
        // URL, status and current UTC time.
        return exception.Code == "not-logged-in"
            ? UiText.Get("MainWindowxaml.Text012")
            : ServerGuidance.Compose(exception, _settings.SiteUrl, _status, DateTimeOffset.UtcNow);
    }

    private void RequireLogin()
    {
        using var _ = UiText.Use(_screenLanguage);
        // The flag is set before RefreshFetchButton so BlockReason already sees the login state.
        _loginRequired = true;
        _headerUsageKnown = false;
        RefreshUsageLabels();
        AccountLabel.Text = UiText.Get("MainWindowxaml.Text013");
        PlanBadge.Visibility = Visibility.Collapsed;
        ReloginButton.Visibility = Visibility.Visible;
        RefreshFetchButton();
    }

    private async void OnReloginClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        try
        {
            // Cancelling the dialog leaves the login state unchanged.
            var login = new LoginWindow { Owner = this };
            if (login.ShowDialog() != true) return;
            StatusText.Text = "";
            // Use the status the login returned; otherwise ask the server again.
            if (login.Status is { } returned) ApplyStatus(returned, announce: true);
            else
            {
                // The flag is cleared before asking the server, so a status read that fails for a
                // non-login reason doesn't keep the window in the login state.
                _loginRequired = false;
                await RefreshStatusAsync(announce: true);
            }
        }
        catch (Exception exception)
        {
            // Exceptions are caught here because an async void handler has no caller to receive
            // them.
            ShowError(UiText.Format("MainWindowxaml.Text014", exception.GetType().Name));
        }
    }

    private async void OnFetchClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        await RunGuardedAsync(FetchFromInputAsync, UiText.Get("MainWindowxaml.Text015"));
    }

    private async void OnPlaceKeyDown(object sender, KeyEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter is not processed further by the place box.
        e.Handled = true;
        await RunGuardedAsync(FetchFromInputAsync, UiText.Get("MainWindowxaml.Text015"));
    }

    internal async Task RunGuardedAsync(Func<Task> action, string failText)
    {
        using var _ = UiText.Use(_screenLanguage);
        try { await action(); }
        catch (Exception exception)
        {
            // Failures after closing are dropped; otherwise busy is cleared so the window isn't
            // left locked, and any error while reporting is swallowed so the calling handler never
            // throws.
            if (_closed) return;
            try
            {
                if (_busy) SetBusy(false);
                ShowError($"{failText}({exception.GetType().Name})。");
            }
            catch (Exception) { }
        }
    }

    internal async Task FetchFromInputAsync()
    {
        using var _ = UiText.Use(_screenLanguage);
        if (Covered) return;
        // A selected candidate is handed straight to FetchCandidateAsync, which does its own cache
        // check and guard.
        if (!_busy && !_closed && CandidateList.Visibility == Visibility.Visible
            && CandidateList.SelectedItem is GeocodeResult selected)
        {
            await FetchCandidateAsync(selected);
            return;
        }
        // A typed coordinate whose tiles are already cached opens from the cache.
        if (!_busy && !_closed && CandidateList.Visibility != Visibility.Visible
            && CenterOf(PlaceBox.Text) is { } typedCoordinate
            && await TryOpenCachedAsync(typedCoordinate, PlaceLabel(PlaceBox.Text, typedCoordinate), null, PlaceBox.Text)
                is MainWindow.CacheOpenResult.Opened or MainWindow.CacheOpenResult.Stopped)
            return;
        if (!TryBeginFetch()) return;
        if (CandidateList.Visibility == Visibility.Visible)
        {
            if (CandidateList.SelectedItem is GeocodeResult choice)
                await FetchCandidateAsync(choice);
            else
                ShowError(UiText.Format("MainWindowxaml.Text016", FetchWording.FetchButtonName));
            return;
        }

        PlaceInput input;
        var placeText = PlaceBox.Text;
        // An input that can't be classified becomes a localized error and nothing is fetched.
        try { input = PlaceInput.Classify(placeText); }
        catch (FormatException exception) { ShowError(UiText.LocalMessage(exception)); return; }
        // A typed coordinate is fetched directly, labelled by PlaceLabel because it has no street
        // name.
        if (input.Center is { } typed)
        {
            // A typed coordinate has no street name, so its label is the input itself or the coordinate.
            await FetchAsync(typed, placeText, null, PlaceLabel(placeText, typed), false);
            return;
        }

        // An address is searched, then the status is loaded if none is held yet.
        await SearchAddressAsync(input.Address!, placeText);
        await RefreshStatusIfMissingAsync();
    }

    /// <summary>
    /// Returns a location only when openMapOnly is set and one candidate can be taken without
    /// choosing; every other path returns null after fetching, listing candidates or reporting an
    /// error.
    /// </summary>
    private async Task<LatLng?> SearchAddressAsync(string address, string imageInput, bool openMapOnly = false)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Busy is set for the geocode call and cleared in finally whatever the outcome.
        SetBusy(true, UiText.Get("MainWindowxaml.Text017"));
        IReadOnlyList<GeocodeResult> candidates;
        try
        {
            candidates = await _client.GeocodeAsync(address);
            if (!_closed) StatusText.Text = "";
        }
        catch (ServerException exception)
        {
            if (!_closed)
            {
                ShowError(Describe(exception));
                if (ServerGuidance.RequiresLogin(exception.Code)) RequireLogin();
                else if (exception.Code == "plugin-too-old") _status = null; // re-check, which now shows the notice
            }
            return null;
        }
        catch (Exception exception)
        {
            if (!_closed)
                ShowError(UiText.Format("MainWindowxaml.Text018", exception.GetType().Name));
            return null;
        }
        finally { SetBusy(false); }
        // For a map-only search, a result is dropped if the place box text changed while the call
        // was waiting.
        if (_closed || (openMapOnly && PlaceBox.Text != imageInput)) return null;
        if (candidates.Count == 0) { ShowError(UiText.Get("MainWindowxaml.Text019")); return null; }

        if (FetchRules.CanFetchWithoutChoosing(candidates))
        {
            if (openMapOnly) return candidates[0].Location;
            await FetchCandidateAsync(candidates[0], imageInput);
            return null;
        }
        _candidatePlaceInput = imageInput;
        CandidateList.ItemsSource = candidates;
        // A map view leaves no row selected.
        CandidateList.SelectedIndex = openMapOnly ? -1 : 0;
        CandidateList.Visibility = Visibility.Visible;
        RequestGsiYears(false);
        RefreshFetchButton();
        // The prompt is stored so later range changes and double clicks can tell which prompt is
        // showing.
        _candidatePrompt = openMapOnly
            ? MapCandidatePrompt
            : IsGsi
                ? UiText.Get("MainWindowxaml.Text010")
                : FetchWording.CandidatePrompt(candidates.Count,
                    RangeBox.SelectedItem as SolarRange ?? SolarRange.Default);
        ShowInfo(_candidatePrompt);
        return null;
    }

    private async Task FetchCandidateAsync(GeocodeResult candidate, string? searchedInput = null)
    {
        using var _ = UiText.Use(_screenLanguage);
        // The input stored with the drawing comes from the searched text, else the input saved
        // when the list was shown, else the candidate's own label.
        var imageInput = searchedInput ?? _candidatePlaceInput ?? candidate.Label;
        if (Covered) return;
        if (IsGsi && !_busy && !_closed)
            _yearsTask = RefreshGsiYearsAsync(candidate.Location, false, null);
        // When cached tiles exist, Stopped keeps the list, and any other result hides it; Opened
        // then ends the command and the rest go on to a fresh fetch.
        if (!_busy && !_closed && CachedBaseIds(candidate.Location, SelectedRange) is not null)
        {
            var opened = await TryOpenCachedAsync(candidate.Location, candidate.Label,
                UiText.Format("MainWindowxaml.Text020", candidate.Label), imageInput);
            if (opened == MainWindow.CacheOpenResult.Stopped) return;
            HideCandidates();
            if (opened == MainWindow.CacheOpenResult.Opened) return;
        }
        if (!TryBeginFetch()) return;
        HideCandidates();
        await FetchAsync(candidate.Location, imageInput, UiText.Format("MainWindowxaml.Text021", candidate.Label), candidate.Label, false);
    }

    /// <summary>The session label stored on a fetched drawing record. A coordinate-only input has no street name.</summary>
    internal static string PlaceLabel(string input, LatLng center)
    {
        // Example: "  Main St 5 " becomes "Main St 5"; empty input, text containing "://" or more
        // than 80 characters falls back to center.ToString().
        var trimmed = input.Trim();
        return trimmed.Length == 0 || trimmed.Contains("://", StringComparison.Ordinal) || trimmed.Length > 80
            ? center.ToString() : trimmed;
    }

    private async void OnCandidateDoubleClick(object sender, MouseButtonEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        // A list shown for a map view never fetches on double click; it only repeats its prompt.
        if (_candidatePrompt == MapCandidatePrompt)
        {
            if (!_closed && !Covered) ShowInfo(MapCandidatePrompt);
            return;
        }
        if (CandidateList.SelectedItem is not GeocodeResult chosen) return;
        await RunGuardedAsync(() => FetchCandidateAsync(chosen), UiText.Get("MainWindowxaml.Text015"));
    }

    /// <summary>Typing always means "import this exact input", even while an older candidate list is visible.</summary>
    private void OnPlaceTextChanged(object sender, TextChangedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Editing the text drops any candidate list and asks for a fresh year list for the new
        // input.
        HideCandidates();
        RefreshFetchButton();
        RequestGsiYears(true);
    }

    /// <summary>Whose cached tiles a Fetch press would reuse right now: a selected candidate, else a typed coordinate.</summary>
    private LatLng? CachedInputCenter()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Without a visible list the typed text is parsed as a coordinate; with a visible list the
        // selected row's location is used, and a null center or no cached tiles for the range
        // gives null.
        var center = CandidateList.Visibility != Visibility.Visible
            ? CenterOf(PlaceBox.Text)
            : (CandidateList.SelectedItem as GeocodeResult)?.Location;
        return center is { } at && CachedBaseIds(at, SelectedRange) is not null ? at : null;
    }

    private void HideCandidates()
    {
        using var _ = UiText.Use(_screenLanguage);
        _candidatePrompt = null;
        _candidatePlaceInput = null;
        // The list may not exist yet; the prompt and saved input are still cleared.
        if (CandidateList is null) return;
        // Resetting the list must not be taken for a user's choice.
        var applying = _applyingImagery;
        _applyingImagery = true;
        try
        {
            CandidateList.Visibility = Visibility.Collapsed;
            CandidateList.ItemsSource = null;
        }
        finally
        {
            _applyingImagery = applying;
        }
        RefreshFetchButton();
    }
}
