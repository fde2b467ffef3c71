/*
 * Runs a settings dialog that gathers everything needed to draw building shadows: a place and
 * north angle taken from a photo or typed, a list of buildings with heights, a day mode, time
 * options and named schedule presets. The constructor fills the controls from saved options while
 * `_ready` is false, so handlers that fire during setup do nothing. After that, each edit ends in
 * `Refresh`, which rebuilds panel visibility and the validation text, and enables Draw only when
 * `Options`, `Location` and `_north` all yield values. Thumbnails load on a background thread and
 * the device status loads after `Loaded`. `_loadingCustom`, `_settingNorth` and
 * `_choosingPhotoAutomatically` stop programmatic control changes from being treated as user
 * edits. Preferences are saved when a preset changes and when the window closes.
 */
using SybeRa.Core;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SybeRa;

public partial class ShadowWindow : Window
{
    /// <summary>
    /// Step choices for the custom panel, in hours (1/6 is ten minutes). `CustomStepBox` items are
    /// built from this array or from an extended copy in the same order, so a combo index maps
    /// straight back to a value.
    /// </summary>
    private static readonly double[] CustomSteps = [1, .5, 1d / 6, .25, 1d / 3, 2];
    private readonly IShadowWindowHost? _host;
    private readonly IReadOnlyList<ShadowPhoto> _photos;
    private readonly IReadOnlyList<ShadowNorthSymbol> _symbols;
    private readonly IReadOnlyList<ShadowNorthLabel> _northLabels;
    private readonly string? _preferencePath;
    private readonly Func<Task<DeviceStatus?>> _readStatus;
    private readonly Action<string>? _recordFailureType;
    /// <summary>
    /// `_ready` is false until the constructor has set every control. `_settingNorth` marks text
    /// written by `SetNorth`. `_manualPhoto` becomes true once the user picks a photo, which stops
    /// later building changes from picking one for them.
    /// </summary>
    private bool _ready, _settingNorth, _manualPhoto, _choosingPhotoAutomatically;
    private double? _north;
    /// <summary>
    /// Volatile because the background thumbnail loop reads it while the UI thread sets it on
    /// close.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// True while code is filling the custom panel or switching `DayModeBox` itself;
    /// `CustomChanged` and `InputChanged` return early while it is set.
    /// </summary>
    private bool _loadingCustom;
    /// <summary>
    /// Name of the preset whose schedule was last loaded or saved. It enables Overwrite, Rename and
    /// Delete, and stays set after the panel is edited so Overwrite can store the edits.
    /// </summary>
    private string? _editingPreset;
    private readonly Language _screenLanguage = UiText.CurrentLanguage;
    private readonly Language _documentLanguage = LanguagePreference.Load().Document;
    private IReadOnlyList<ShadowPreset> _presets = [];
    private readonly ObservableCollection<ShadowMonthDay> _customDates = [];
    private DeviceStatus? _status;
    /// <summary>
    /// Minimum size from the XAML, kept so `FitToWorkArea` can shrink the live minimum for a small
    /// screen and restore it on a larger one.
    /// </summary>
    private readonly Size _normalMinimum;
    /// <summary>
    /// Parallel to the items of `CustomStepBox` and of the two hour boxes, so a selected index
    /// reads its value here.
    /// </summary>
    private double[] _stepValues = CustomSteps, _hourValues = [];
    /// <summary>
    /// Last options written to disk; used as the base for a partial save when the form does not
    /// validate.
    /// </summary>
    private ShadowOptions _savedOptions = new();
    public ShadowWindowResult? Result { get; private set; }
    public Func<string, bool>? ConfirmPresetDeletion { get; set; }
    /// <summary>
    /// Completes when the background thumbnail loop stops, either after the last photo or early on
    /// close.
    /// </summary>
    public Task ThumbnailsLoaded { get; private set; } = Task.CompletedTask;
    public ObservableCollection<ShadowBuildingRow> Buildings { get; } = [];
    /// <summary>
    /// Replaced on `Loaded` with the first status read, so callers can await it.
    /// </summary>
    public Task InitialLoad { get; private set; } = Task.CompletedTask;
    internal Language ScreenLanguage => _screenLanguage;
    /// <summary>
    /// Modifier reader for the photo wheel; it can be replaced so the Shift branch can be driven
    /// without a keyboard.
    /// </summary>
    internal Func<ModifierKeys> ReadWheelModifiers { get; set; } = () => Keyboard.Modifiers;
    public ShadowWindow(IReadOnlyList<ShadowPhoto> photos, IReadOnlyList<ShadowNorthSymbol> symbols,
        IReadOnlyList<ShadowNorthLabel> northLabels, Func<Task<DeviceStatus?>> readStatus,
        IShadowWindowHost? host = null, ShadowOptions? options = null, double? scaleFactor = null,
        string? preferencePath = null, Action<string>? writeLog = null, Func<string, BitmapSource?>? readThumbnail = null)
    {
        // The whole setup runs inside the screen-language scope so every text lookup uses
        // `_screenLanguage`.
        using (UiText.Use(_screenLanguage))
        {
            WindowLanguage.SetScreen(this, _screenLanguage);
            InitializeComponent();
            // Read before `FitToWorkArea` lowers `MinWidth` and `MinHeight`.
            _normalMinimum = new(MinWidth, MinHeight);
            // Looks up the converter resource at once, so a missing key or wrong type fails while
            // the window is built rather than at first use.
            _ = (ScreenTextConverter)FindResource("ScreenText");
            FitToWorkArea();
            // Fits again after the first render, when the real size is known.
            ContentRendered += (_, _) => FitToWorkArea();
            // Duplicate photos are removed here, so counts and later selections refer to the
            // distinct list.
            _photos = ShadowPhotos.Distinct(photos); _symbols = symbols; _northLabels = northLabels; _host = host;
            _readStatus = readStatus; _preferencePath = preferencePath; _recordFailureType = writeLog;
            var o = options ?? new();
            _savedOptions = o;
            // Photos are listed newest first; each view is filled in later by the thumbnail loop.
            var views = ShadowPhotoDates.NewestFirst(_photos).Select(p => new ShadowPhotoView(p)).ToArray();
            PhotoBox.ItemsSource = views;
            PhotoBox.Visibility = _photos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ThumbnailsLoaded = LoadThumbnailsAsync(views, readThumbnail ?? ShadowThumbnail.Read);
            _presets = o.Presets;
            RebuildPresetChoices();
            CustomDatesBox.ItemsSource = _customDates;
            LoadSchedule(o.CustomSchedule);
            var today = DateTime.Today;
            // Uses today's month and day in the saved year, clamped to that month's length.
            // Example: on 29 Feb with year 2023 the date becomes 28 Feb 2023.
            CustomDateBox.SelectedDate = new DateTime(o.Year, today.Month, Math.Min(today.Day, DateTime.DaysInMonth(o.Year, today.Month)));
            _editingPreset = o.SelectedPreset;
            var presetIndex = _presets.ToList().FindIndex(p => p.Name == o.SelectedPreset);
            // `DayModeBox` holds four fixed modes, then one entry per preset. A saved Custom mode
            // whose preset still exists selects 4 + its index; a preset that was removed falls
            // back to the plain custom entry at 3.
            DayModeBox.SelectedIndex = o.DayMode == ShadowDayMode.Custom && presetIndex >= 0 ? 4 + presetIndex : (int)o.DayMode;
            // `InputChanged` ignores this selection because `_ready` is still false, so the
            // preset's schedule and name are loaded here.
            if (DayModeBox.SelectedIndex >= 4)
            {
                LoadSchedule(_presets[presetIndex].Schedule);
                PresetNameBox.Text = _editingPreset;
            }
            TimeModeBox.SelectedIndex = (int)o.TimeMode;
            TimeBasisBox.SelectedIndex = (int)o.TimeBasis;
            // Only a saved step of exactly 0.5 selects the half-hour item; any other value shows
            // one hour.
            StepBox.SelectedIndex = o.StepHours == .5 ? 1 : 0;
            YearBox.Text = o.Year.ToString(CultureInfo.InvariantCulture);
            DateBox.SelectedDate = o.SpecifiedDate;
            AllHeightBox.Text = o.AllHeightM.ToString(CultureInfo.InvariantCulture);
            TextHeightBox.Text = ShadowSetup.InitialTextHeight(o.TextHeight, scaleFactor).ToString(CultureInfo.InvariantCulture);
            LabelsBox.IsChecked = o.DrawHourLabels; NotesBox.IsChecked = o.PlaceNotes;
            MaskTextBox.IsChecked = o.MaskText; BlocksBox.IsChecked = o.MakeBlocks; LocusBox.IsChecked = o.DrawLocus;
            BuildingsGrid.ItemsSource = Buildings;
            // Each add or remove renumbers the rows and, unless the user has picked a photo,
            // chooses one to fit the buildings. A row without a height counts at the all-buildings
            // height, or at 5 when that text is not a positive number.
            Buildings.CollectionChanged += (_, _) =>
            {
                Renumber();
                if (!_manualPhoto && _photos.Count > 0)
                    ChooseDefaultPhoto(Buildings.Select(e => new ShadowBuilding(e.Corners, e.Height ?? Positive(AllHeightBox.Text) ?? 5)));
                Refresh();
            };
            // From here on, handlers respond to changes.
            _ready = true;
            // With no photos there is no north source, so north is cleared and the validation text
            // asks for it.
            if (_photos.Count > 0)
                ChooseDefaultPhoto([]);
            else
                SetNorth(null, "");
            // Runs the year handler once so a specified date is moved into the saved year and the
            // first `Refresh` happens.
            InputChanged(YearBox, new());
            Loaded += (_, _) =>
            {
                FitToWorkArea();
                // Status is read only after load, so `RefreshStatusAsync` can update text that is
                // already on screen.
                InitialLoad = RefreshStatusAsync();
            };
            // Setting `_closed` stops the thumbnail loop; the current form is then saved, falling
            // back to `_savedOptions` fields if it does not validate.
            Closed += (_, _) => { _closed = true; SavePreference(); };
        }
    }
    internal Rect? WorkAreaOverride { get; set; }
    /// <summary>
    /// Keeps the window inside the work area: minimums are lowered to fit, width and height are
    /// clamped between minimum and area, and the window moves up or left if it spills over.
    /// Example: area 1000 high, Height 1200, Top 300 gives Height 1000 and Top equal to the area
    /// top.
    /// </summary>
    internal void FitToWorkArea()
    {
        using (UiText.Use(_screenLanguage))
        {
        var area = WorkAreaOverride ?? SystemParameters.WorkArea;
        // An empty or zero-sized area, possible through `WorkAreaOverride`, leaves the window
        // unchanged.
        if (area.Width <= 0 || area.Height <= 0) return;
        MinHeight = Math.Min(_normalMinimum.Height, area.Height);
        MinWidth = Math.Min(_normalMinimum.Width, area.Width);
        var height = Math.Max(MinHeight, Math.Min(Height, area.Height));
        var width = Math.Max(MinWidth, Math.Min(Width, area.Width));
        if (!double.IsNaN(height) && height != Height) Height = height;
        if (!double.IsNaN(width) && width != Width) Width = width;
        // Windows not yet positioned (NaN) or whose top-left corner lies outside the area are not
        // moved.
        if (double.IsNaN(Left) || double.IsNaN(Top) || !area.Contains(new Point(Left, Top))) return;
        if (Top + Height > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
        if (Left + Width > area.Right) Left = Math.Max(area.Left, area.Right - Width);
        }
    }
    /// <summary>
    /// Reads thumbnails one by one on a dedicated long-running thread, so slow image reads never
    /// block the UI.
    /// </summary>
    private Task LoadThumbnailsAsync(IReadOnlyList<ShadowPhotoView> views, Func<string, BitmapSource?> read)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (views.Count == 0) return Task.CompletedTask;
        return Task.Factory.StartNew(() =>
        {
            foreach (var view in views)
            {
                // Checked both before and after each read, so closing stops the loop at the next
                // photo.
                if (_closed || Dispatcher.HasShutdownStarted) return;
                BitmapSource? image;
                // A failed read leaves that photo without an image instead of ending the loop.
                try { image = read(view.Photo.SourcePath); }
                catch (Exception) { image = null; }
                if (_closed || Dispatcher.HasShutdownStarted) return;
                // Waits for each UI update before the next read, so thumbnails fill in list order.
                // A cancelled dispatcher operation during shutdown ends the loop.
                try { Dispatcher.InvokeAsync(() => { if (!_closed) view.Complete(image); }).Task.GetAwaiter().GetResult(); }
                catch (TaskCanceledException) { return; }
            }
        }, System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
    /// <summary>
    /// Depth-first search of the visual tree; returns the first `ScrollViewer` found under the
    /// element, or null before the template is applied.
    /// </summary>
    private static ScrollViewer? InnerScroll(DependencyObject element)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is ScrollViewer scroll) return scroll;
            if (InnerScroll(child) is { } found) return found;
        }
        return null;
    }
    /// <summary>
    /// Marks the wheel event handled and raises a copy on the outer `FormScroll`, so the whole form
    /// scrolls instead of the inner control.
    /// </summary>
    private void ForwardWheel(MouseWheelEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        e.Handled = true;
        FormScroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = FormScroll });
        }
    }
    private void PhotoWheel(object sender, MouseWheelEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        ScrollPhotoWheel(e, ReadWheelModifiers());
    }
    /// <summary>
    /// With Shift held, the wheel scrolls the photo strip sideways, one line per event: wheel down
    /// moves right, wheel up moves left. Without Shift, the form scrolls.
    /// </summary>
    internal void ScrollPhotoWheel(MouseWheelEventArgs e, ModifierKeys modifiers)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            var scroll = InnerScroll(PhotoBox);
            if (scroll != null)
            {
                if (e.Delta < 0) scroll.LineRight();
                else if (e.Delta > 0) scroll.LineLeft();
            }
            e.Handled = true;
            return;
        }
        ForwardWheel(e);
        }
    }
    /// <summary>
    /// The building grid keeps the wheel while it can still scroll that way. At its top edge going
    /// up, at its bottom edge going down, or with no scroller, the event goes to the form.
    /// </summary>
    private void BuildingsWheel(object sender, MouseWheelEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        var scroll = InnerScroll(BuildingsGrid);
        if (scroll == null || e.Delta > 0 && scroll.VerticalOffset <= 0 || e.Delta < 0 && scroll.VerticalOffset >= scroll.ScrollableHeight)
            ForwardWheel(e);
        }
    }
    /// <summary>
    /// Removes every preset entry after the four fixed modes and adds the current presets in order,
    /// keeping `DayModeBox` indexes equal to 4 + preset index.
    /// </summary>
    private void RebuildPresetChoices()
    {
        using (UiText.Use(_screenLanguage))
        {
        while (DayModeBox.Items.Count > 4) DayModeBox.Items.RemoveAt(4);
        foreach (var preset in _presets)
            DayModeBox.Items.Add(new ComboBoxItem { Content = UiText.Format("ShadowWindowxaml.Text003", preset.Name) });
        }
    }
    /// <summary>
    /// Builds a schedule from the custom panel. Hours are kept only when the second time choice is
    /// selected; an unselected hour or step becomes NaN, and the schedule's own `IsValid` check
    /// decides whether it is accepted.
    /// </summary>
    private ShadowSchedule ReadSchedule()
    {
        using (UiText.Use(_screenLanguage))
        {
        return new() { Dates = _customDates.ToArray(), Hours = CustomTimeBox.SelectedIndex == 1 ? new ShadowHourRange(HourValue(StartHourBox), HourValue(EndHourBox)) : null,
            StepHours = CustomStepBox.SelectedIndex >= 0 && CustomStepBox.SelectedIndex < _stepValues.Length ? _stepValues[CustomStepBox.SelectedIndex] : double.NaN,
            DrawRange = CustomRangeBox.IsChecked == true };
        }
    }
    /// <summary>Shows a schedule in the custom panel: its dates, the hour range, the step and the range line.
    /// Hours run every half hour from 0 to 24 and steps are the fixed choices; a saved value off those
    /// lists is added so the schedule reads back as it was stored.</summary>
    private void LoadSchedule(ShadowSchedule schedule)
    {
        using (UiText.Use(_screenLanguage))
        {
        // The previous flag is restored in `finally`, so a nested load does not clear the guard
        // early.
        var loading = _loadingCustom;
        _loadingCustom = true;
        try
        {
            _customDates.Clear();
            foreach (var date in schedule.Dates) _customDates.Add(date);
            // Hour choices run 0, 0.5 … 24, which is 49 values.
            var hours = Enumerable.Range(0, 49).Select(half => half / 2d);
            if (schedule.Hours is { } saved && ShadowSampling.IsValidRange(saved))
                hours = hours.Append(saved.Start).Append(saved.End);
            // Distinct and sorted, so a saved 7.25 sits between 7 and 7.5, and a saved 8 adds no
            // duplicate.
            _hourValues = hours.Distinct().Order().ToArray();
            // A step that is already a fixed choice, or that `ShadowSampling.IsValidStep` rejects,
            // is not appended; an invalid saved step then matches no item and shows nothing.
            _stepValues = CustomSteps.Contains(schedule.StepHours) || !ShadowSampling.IsValidStep(schedule.StepHours)
                ? CustomSteps : [.. CustomSteps, schedule.StepHours];
            var hourTexts = _hourValues.Select(hour => ShadowText.HourMinute(hour * 60)).ToArray();
            StartHourBox.ItemsSource = hourTexts;
            EndHourBox.ItemsSource = hourTexts;
            CustomStepBox.ItemsSource = _stepValues.Select(step => WindowText.ShadowStep(step, false, _screenLanguage)).ToArray();
            CustomTimeBox.SelectedIndex = schedule.Hours is null ? 0 : 1;
            // With no saved hour range, the hour boxes show 8 to 16 but stay disabled until the
            // range choice is selected.
            var shown = schedule.Hours ?? new ShadowHourRange(8, 16);
            // `Array.IndexOf` returns -1 for a value not in the list, which leaves that box
            // unselected.
            StartHourBox.SelectedIndex = Array.IndexOf(_hourValues, shown.Start);
            EndHourBox.SelectedIndex = Array.IndexOf(_hourValues, shown.End);
            CustomStepBox.SelectedIndex = Array.IndexOf(_stepValues, schedule.StepHours);
            CustomRangeBox.IsChecked = schedule.DrawRange;
        }
        finally { _loadingCustom = loading; }
        }
    }
    private double HourValue(ComboBox box)
    {
        using (UiText.Use(_screenLanguage))
        return box.SelectedIndex >= 0 && box.SelectedIndex < _hourValues.Length ? _hourValues[box.SelectedIndex] : double.NaN;
    }
    /// <summary>
    /// Any edit in the custom panel switches the day mode to plain custom (index 3). The guard
    /// keeps `InputChanged` from running, so `_editingPreset` still names the preset that was
    /// edited.
    /// </summary>
    private void CustomChanged(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (!_ready || _loadingCustom) return;
        _loadingCustom = true;
        try { DayModeBox.SelectedIndex = 3; } finally { _loadingCustom = false; }
        PresetMessage.Text = "";
        Refresh();
        }
    }
    private void AddDateClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (CustomDateBox.SelectedDate is not { } selected) { PresetMessage.Text = UiText.Get("ShadowWindowxaml.Text004"); return; }
        var value = new ShadowMonthDay(selected.Month, selected.Day);
        // Adding a date already listed changes nothing, but the panel is still marked as custom
        // and refreshed.
        if (!_customDates.Contains(value)) _customDates.Add(value);
        CustomChanged(sender, e);
        }
    }
    private void RemoveDateClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if ((sender as FrameworkElement)?.DataContext is ShadowMonthDay value)
        {
            _customDates.Remove(value);
            CustomChanged(sender, e);
        }
        }
    }
    /// <summary>
    /// Saves the panel's schedule as a preset; `replacing` is null for a new name or the old name
    /// when overwriting. The schedule must be valid for the year in the box before the name is
    /// checked.
    /// </summary>
    private void SavePreset(string? replacing)
    {
        using (UiText.Use(_screenLanguage))
        {
        var schedule = ReadSchedule();
        if (!int.TryParse(YearBox.Text, out var year) || !schedule.IsValid(year))
        { PresetMessage.Text = UiText.Get("ShadowWindowxaml.Text005"); return; }
        var error = ShadowPresets.NameError(PresetNameBox.Text, _presets, replacing);
        if (error != null) { PresetMessage.Text = error; return; }
        _presets = ShadowPresets.Save(_presets, PresetNameBox.Text, schedule, replacing);
        var name = PresetNameBox.Text.Trim();
        _loadingCustom = true;
        // Selects the saved preset's entry. If its name cannot be found, 4 + -1 selects the plain
        // custom entry.
        try { RebuildPresetChoices(); DayModeBox.SelectedIndex = 4 + _presets.ToList().FindIndex(p => p.Name == name); }
        finally { _loadingCustom = false; }
        _editingPreset = name;
        PresetMessage.Text = UiText.Get("ShadowWindowxaml.Text006");
        // Written at once, so the preset survives even if the window later closes with an invalid
        // form.
        SavePreference();
        Refresh();
        }
    }
    private void SavePresetClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        SavePreset(null);
    }
    private void OverwritePresetClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (_editingPreset != null) SavePreset(_editingPreset);
        }
    }
    /// <summary>
    /// Renames the preset using its stored schedule, not the panel contents. If a preset entry was
    /// selected, the renamed entry is reselected; otherwise the mode stays plain custom.
    /// </summary>
    private void RenamePresetClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (_editingPreset == null) return;
        var error = ShadowPresets.NameError(PresetNameBox.Text, _presets, _editingPreset);
        if (error != null) { PresetMessage.Text = error; return; }
        var old = _presets.Single(p => p.Name == _editingPreset);
        _presets = ShadowPresets.Save(_presets, PresetNameBox.Text, old.Schedule, _editingPreset);
        var name = PresetNameBox.Text.Trim();
        var custom = DayModeBox.SelectedIndex >= 4;
        _loadingCustom = true;
        try { RebuildPresetChoices(); DayModeBox.SelectedIndex = custom ? 4 + _presets.ToList().FindIndex(p => p.Name == name) : 3; }
        finally { _loadingCustom = false; }
        _editingPreset = name;
        PresetMessage.Text = UiText.Get("ShadowWindowxaml.Text007");
        SavePreference();
        Refresh();
        }
    }
    private void DeletePresetClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        var name = _editingPreset;
        if (name == null) return;
        // A caller-set confirmation replaces the message box, so deletion can run without UI.
        var confirmed = ConfirmPresetDeletion is { } confirm
            ? confirm(name)
            : MessageBox.Show(this, UiText.Get("ShadowWindowxaml.Text008"), UiText.Get("ShadowWindowxaml.Text009"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!confirmed) return;
        _presets = ShadowPresets.Delete(_presets, name);
        // With no preset being edited, `Refresh` disables Overwrite, Rename and Delete.
        _editingPreset = null;
        _loadingCustom = true;
        try { RebuildPresetChoices(); DayModeBox.SelectedIndex = 3; }
        finally { _loadingCustom = false; }
        PresetMessage.Text = UiText.Get("ShadowWindowxaml.Text010");
        SavePreference();
        Refresh();
        }
    }
    private void SymbolNorthClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (PhotoBox.SelectedValue is not ShadowPhoto photo) return;
        // Recomputes north from the selected photo's north symbols and labels.
        var angle = ShadowSetup.AutomaticNorth(photo, _symbols, _northLabels);
        SetNorth(angle, UiText.Get("ShadowWindowxaml.Text011"));
        }
    }
    /// <summary>
    /// Clears the status and shows the pending text, so Draw is disabled while reading. A failed
    /// read leaves the status null and logs only the exception type name.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        using var languageScope = UiText.Use(_screenLanguage);
        _status = null; AccessText.Text = UiText.Get("ShadowWindowxaml.Text012"); Refresh();
        try { _status = await _readStatus(); }
        catch (Exception exception) { _status = null; RecordFailure(exception); }
        AccessText.Text = ShadowAccess.Message(_status); Refresh();
    }
    /// <summary>
    /// Errors from the logging callback are swallowed so logging can never break the dialog.
    /// </summary>
    private void RecordFailure(Exception exception)
    {
        using (UiText.Use(_screenLanguage))
        {
        try { _recordFailureType?.Invoke(exception.GetType().Name); }
        catch (Exception) { }
        }
    }
    /// <summary>
    /// Accepts only finite values above zero in invariant format. Example: "2.5" gives 2.5; "0",
    /// "-1", "NaN" and "2,5" give null.
    /// </summary>
    private static double? Positive(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) && v > 0 ? v : null;
    /// <summary>
    /// Parses the place text as a map link or coordinates; a parse error or a non-finite coordinate
    /// gives null.
    /// </summary>
    private LatLng? Location()
    {
        using (UiText.Use(_screenLanguage))
        {
        try
        {
            var value = MapUrlParser.Parse(PlaceBox.Text);
            return double.IsFinite(value.Lat) && double.IsFinite(value.Lng) ? value : null;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException) { return null; }
        }
    }
    /// <summary>
    /// Returns null when any field is invalid. The year must have a spring equinox day, both
    /// heights must be positive, a specified date must be set and exist in that year (29 Feb fails
    /// in 2023), and a custom or preset schedule must be valid for the year.
    /// </summary>
    private ShadowOptions? Options()
    {
        using (UiText.Use(_screenLanguage))
        {
        if (!int.TryParse(YearBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) || ShadowSun.SpringEquinoxDay(year) is null || Positive(AllHeightBox.Text) is not { } height || Positive(TextHeightBox.Text) is not { } textHeight)
            return null;
        if (DayModeBox.SelectedIndex == 2 && DateBox.SelectedDate is null) return null;
        // In modes other than a specified date, the date is not used for checks and defaults to
        // today.
        var date = DateBox.SelectedDate ?? DateTime.Today;
        if (DayModeBox.SelectedIndex == 2)
        {
            try { _ = new DateOnly(year, date.Month, date.Day); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
        if (DayModeBox.SelectedIndex >= 3 && !ReadSchedule().IsValid(year)) return null;
        // Preset entries are stored as Custom mode plus `SelectedPreset`, the same pair the
        // constructor uses to restore the preset index.
        return new ShadowOptions { Year = year, DayMode = (ShadowDayMode)(DayModeBox.SelectedIndex >= 3 ? 3 : DayModeBox.SelectedIndex), TimeMode = (ShadowTimeMode)TimeModeBox.SelectedIndex,
            TimeBasis = (ShadowTimeBasis)TimeBasisBox.SelectedIndex, StepHours = StepBox.SelectedIndex == 1 ? .5 : 1, SpecifiedDate = date, AllHeightM = height, TextHeight = textHeight,
            DrawHourLabels = LabelsBox.IsChecked == true, PlaceNotes = NotesBox.IsChecked == true, MaskText = MaskTextBox.IsChecked == true, MakeBlocks = BlocksBox.IsChecked == true,
            DrawLocus = LocusBox.IsChecked == true, CustomSchedule = ReadSchedule(), Presets = _presets, SelectedPreset = DayModeBox.SelectedIndex >= 4 ? _presets[DayModeBox.SelectedIndex - 4].Name : null };
        }
    }
    private void Refresh()
    {
        using (UiText.Use(_screenLanguage))
        {
        // Ignored during construction, where controls are still being filled.
        if (!_ready) return;
        TimeBasisDescription.Text = UiText.Get(TimeBasisBox.SelectedIndex == 1 ? "ShadowBasis.Description" : "ShadowWindowxaml.Text057");
        var legacy = DayModeBox.SelectedIndex == 0;
        var scheduled = DayModeBox.SelectedIndex >= 3;
        CustomPanel.Visibility = scheduled ? Visibility.Visible : Visibility.Collapsed;
        LegacyTimePanel.Visibility = legacy || scheduled ? Visibility.Collapsed : Visibility.Visible;
        StartHourBox.IsEnabled = EndHourBox.IsEnabled = CustomTimeBox.SelectedIndex == 1;
        OverwritePresetButton.IsEnabled = RenamePresetButton.IsEnabled = DeletePresetButton.IsEnabled = _editingPreset != null;
        TimeModeBox.IsEnabled = StepBox.IsEnabled = !legacy;
        DateBox.IsEnabled = DayModeBox.SelectedIndex == 2;
        DateBox.Visibility = DayModeBox.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        // A failed parse leaves the year at 0, and the legacy text then depends on what
        // `SpringEquinoxDay` gives for 0.
        int.TryParse(YearBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year);
        var day = ShadowSun.SpringEquinoxDay(year);
        DateText.Text = !legacy ? DayModeBox.SelectedIndex == 1 ? UiText.Get("ShadowWindowxaml.Text015") : scheduled ? UiText.Get("ShadowWindowxaml.Text016") : UiText.Get("ShadowWindowxaml.Text017") : day is null ? UiText.Get("ShadowWindowxaml.Text014") : UiText.Format("ShadowWindowxaml.Text013", year, day.Value);
        // Checks run in a fixed order (location, north, any buildings, every height, remaining
        // options) and only the first problem is shown. An empty string means the form is
        // complete.
        var validation = Location() is not null && _north != null
            ? Buildings.Count == 0
                ? UiText.Get("ShadowWindowxaml.Text020")
                : Buildings.Any(b => b.Height is null)
                    ? UiText.Get("ShadowWindowxaml.Text021")
                    : Options() is null ? UiText.Get("ShadowWindowxaml.Text022") : ""
            : Location() is null ? UiText.Get("ShadowWindowxaml.Text018") : UiText.Get("ShadowWindowxaml.Text019");
        ValidationText.Text = validation;
        DrawButton.IsEnabled = validation.Length == 0 && ShadowAccess.CanDraw(_status);
        // While status is still loading, the pending text set by `RefreshStatusAsync` is kept.
        if (AccessText.Text.Length == 0 || _status != null) AccessText.Text = ShadowAccess.Message(_status);
        }
    }
    /// <summary>
    /// Stores north in radians and shows it in the box as clockwise degrees. `_settingNorth` keeps
    /// `NorthChanged` from parsing that text back and replacing the stored value.
    /// </summary>
    private void SetNorth(double? angle, string source, string warning = "")
    {
        using (UiText.Use(_screenLanguage))
        {
        NorthWarningText.Text = warning;
        NorthWarningText.Visibility = warning.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _north = angle; _settingNorth = true;
        NorthBox.Text = angle is { } value ? ShadowNorth.ClockwiseDeg(value).ToString("0.####", CultureInfo.InvariantCulture) : "";
        _settingNorth = false;
        NorthText.Text = angle is null ? UiText.Get("ShadowWindowxaml.Text019") : new ShadowNorthResult(angle.Value, source, "").Description;
        Refresh();
        }
    }
    /// <summary>
    /// The flag marks this selection as automatic, so `PhotoChanged` does not set `_manualPhoto`.
    /// </summary>
    private void ChooseDefaultPhoto(IEnumerable<ShadowBuilding> buildings)
    {
        using (UiText.Use(_screenLanguage))
        {
        _choosingPhotoAutomatically = true;
        try { PhotoBox.SelectedValue = ShadowSetup.SelectPhoto(_photos, buildings); }
        finally { _choosingPhotoAutomatically = false; }
        }
    }
    private void PhotoChanged(object sender, SelectionChangedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (!_ready || PhotoBox.SelectedValue is not ShadowPhoto photo) return;
        if (!_choosingPhotoAutomatically) _manualPhoto = true;
        // A selected photo fixes the place, so the place box becomes read-only and shows the
        // photo's location.
        PlaceBox.IsReadOnly = true; PlaceBox.Text = photo.Location.ToString();
        var north = ShadowNorth.Resolve(photo, _symbols, _northLabels, null);
        SetNorth(north?.Radians, north?.Source ?? "", north?.Warning ?? "");
        }
    }
    private void PlaceChanged(object sender, TextChangedEventArgs e) { using (UiText.Use(_screenLanguage)) Refresh(); }
    /// <summary>
    /// Turns typed clockwise degrees into the stored angle with π/2 − deg·π/180, then normalizes
    /// it. Example: 0° gives π/2 and 90° gives 0. Unparsable text clears north, and a typed value
    /// removes any photo warning.
    /// </summary>
    private void NorthChanged(object sender, TextChangedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (!_ready || _settingNorth) return;
        _north = double.TryParse(NorthBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var clockwise) && double.IsFinite(clockwise)
            ? ShadowSetup.Normalize(Math.PI / 2 - clockwise / 180 * Math.PI) : null;
        NorthWarningText.Text = "";
        NorthWarningText.Visibility = Visibility.Collapsed;
        NorthText.Text = _north is null ? UiText.Get("ShadowWindowxaml.Text019") : new ShadowNorthResult(_north.Value, UiText.Get("ShadowWindowxaml.Text023"), "").Description;
        Refresh();
        }
    }
    private void InputChanged(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (_loadingCustom) return;
        // Choosing a preset entry loads its schedule and name; choosing a fixed mode clears
        // `_editingPreset`.
        if (_ready && sender == DayModeBox && !_loadingCustom)
        {
            var presetIndex = DayModeBox.SelectedIndex - 4;
            _editingPreset = presetIndex >= 0 && presetIndex < _presets.Count ? _presets[presetIndex].Name : null;
            if (presetIndex >= 0 && presetIndex < _presets.Count)
            {
                LoadSchedule(_presets[presetIndex].Schedule);
                PresetNameBox.Text = _editingPreset;
            }
        }
        // When the year or mode changes in specified-date mode, the date moves to the new year,
        // limited to years 1980 to 2099.
        if (_ready && (sender == YearBox || sender == DayModeBox) && DayModeBox.SelectedIndex == 2 &&
            int.TryParse(YearBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) &&
            year is >= 1980 and <= 2099 && DateBox.SelectedDate is { } date && date.Year != year)
        {
            try { DateBox.SelectedDate = new DateTime(year, date.Month, date.Day); }
            catch (ArgumentOutOfRangeException)
            {
                // A day that does not exist in the new year clears the date and shows that month
                // instead. Example: 29 Feb 2024 with year 2023 shows February 2023 with no date.
                DateBox.DisplayDate = new DateTime(year, date.Month, 1);
                DateBox.SelectedDate = null;
            }
        }
        Refresh();
        }
    }
    private void DateChanged(object? sender, SelectionChangedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        // Picking a date in specified-date mode copies its year into the year box.
        if (_ready && DateBox.IsEnabled && DateBox.SelectedDate is { } date)
            YearBox.Text = date.Year.ToString(CultureInfo.InvariantCulture);
        Refresh();
        }
    }
    /// <summary>
    /// Numbers rows from 1 in list order and redraws the grid so the new numbers show.
    /// </summary>
    private void Renumber() { using (UiText.Use(_screenLanguage)) { for (var i = 0; i < Buildings.Count; i++) Buildings[i].Number = i + 1; BuildingsGrid.Items.Refresh(); } }
    /// <summary>
    /// Asks the host for building rows at the all-buildings height; does nothing without a host or
    /// a positive height. Each row added triggers the collection handler.
    /// </summary>
    private void Add(Func<IShadowWindowHost, double, IReadOnlyList<ShadowBuildingRow>> pick)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (_host == null || Positive(AllHeightBox.Text) is not { } height) return;
        try { foreach (var row in pick(_host, height)) Buildings.Add(row); }
        catch (Exception exception) { RecordFailure(exception); Refresh(); ValidationText.Text = UiText.Get("ShadowWindowxaml.Text024"); return; }
        Refresh();
        }
    }
    private void SelectBuildingsClick(object sender, RoutedEventArgs e) { using (UiText.Use(_screenLanguage)) Add((h, v) => h.SelectBuildings(this, v)); }
    private void PointBuildingClick(object sender, RoutedEventArgs e) { using (UiText.Use(_screenLanguage)) Add((h, v) => h.PointBuilding(this, v)); }
    private void RectangleBuildingClick(object sender, RoutedEventArgs e) { using (UiText.Use(_screenLanguage)) Add((h, v) => h.RectangleBuilding(this, v)); }
    private void PickNorthClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (_host == null) return;
        // A null result, such as a cancelled pick, leaves north unchanged.
        try { if (_host.PickNorth(this) is { } angle) SetNorth(angle, UiText.Get("ShadowWindowxaml.Text025")); }
        catch (Exception exception) { RecordFailure(exception); ValidationText.Text = UiText.Get("ShadowWindowxaml.Text026"); }
        }
    }
    private void ApplyHeightClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if (Positive(AllHeightBox.Text) == null) { Refresh(); return; }
        // Copies the height text exactly as typed to every row, after it has been checked to be
        // positive.
        foreach (var row in Buildings) row.HeightText = AllHeightBox.Text;
        BuildingsGrid.Items.Refresh();
        Refresh();
        }
    }
    private void RemoveBuildingClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        if ((sender as FrameworkElement)?.DataContext is ShadowBuildingRow row) Buildings.Remove(row);
        }
    }
    /// <summary>
    /// The edit is not yet committed when this event fires, so `Refresh` is queued at background
    /// priority to see the new value.
    /// </summary>
    private void BuildingEditEnding(object? sender, DataGridCellEditEndingEventArgs e) { using (UiText.Use(_screenLanguage)) Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Refresh)); }
    /// <summary>
    /// Saves the current options, or, when they do not validate, `_savedOptions` with each field
    /// that can still be read. The year is taken only if it has an equinox day, and the schedule
    /// only if it is valid for year 2000. `_savedOptions` changes only after a successful write.
    /// </summary>
    private void SavePreference()
    {
        using (UiText.Use(_screenLanguage))
        {
        var options = Options();
        if (options is null)
        {
            options = _savedOptions with
            {
                DayMode = (ShadowDayMode)(DayModeBox.SelectedIndex >= 3 ? 3 : Math.Max(0, DayModeBox.SelectedIndex)),
                Year = int.TryParse(YearBox.Text, out var year) && ShadowSun.SpringEquinoxDay(year) is not null ? year : _savedOptions.Year,
                SpecifiedDate = DateBox.SelectedDate ?? _savedOptions.SpecifiedDate,
                TimeBasis = (ShadowTimeBasis)(TimeBasisBox.SelectedIndex == 1 ? 1 : 0),
                TimeMode = (ShadowTimeMode)(TimeModeBox.SelectedIndex == 1 ? 1 : 0),
                StepHours = StepBox.SelectedIndex == 1 ? .5 : 1,
                MaskText = MaskTextBox.IsChecked == true,
                Presets = _presets,
                SelectedPreset = DayModeBox.SelectedIndex is >= 4 and var selectedPreset && selectedPreset - 4 < _presets.Count ? _presets[selectedPreset - 4].Name : null,
                CustomSchedule = ReadSchedule().IsValid(2000) ? ReadSchedule() : _savedOptions.CustomSchedule,
            };
        }
        if (ShadowPreference.Save(options, _preferencePath)) _savedOptions = options;
        else PresetMessage.Text = UiText.Get("ShadowWindowxaml.Text027");
        }
    }
    private void CloseClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        Close();
    }
    /// <summary>
    /// Commits any open cell and row edit first, so a height still being typed is counted, then
    /// refreshes to re-check the Draw button.
    /// </summary>
    private void DrawClick(object sender, RoutedEventArgs e)
    {
        using (UiText.Use(_screenLanguage))
        {
        BuildingsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        BuildingsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Refresh();
        if (DrawButton.IsEnabled && Options() is { } options && Location() is { } location && _north is { } north)
        {
            // The result holds its own copy of the building list; setting `DialogResult` closes
            // the dialog.
            Result = new(options, location, north, [.. Buildings]) { DocumentLanguage = _documentLanguage };
            DialogResult = true;
        }
        }
    }
}
