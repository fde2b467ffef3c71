/*
 * Runs the main import window. The constructor loads the language, paste-format, folder, north and
 * roof-label preferences, builds the choice controls and wires events. Once the window is loaded,
 * a status refresh runs first, then cache preparation at idle priority. Closing the window stops
 * that background work, along with the faces, years and confirm work. History thumbnails come from
 * a session object refreshed by a timer and by a file watcher on the cache root. An epoch counter,
 * bumped on every stop, lets stale watcher callbacks be told apart and dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using SybeRa.Core;

namespace SybeRa;

public partial class MainWindow : Window
{
    private Task _facesTask = Task.CompletedTask;
    private readonly Dictionary<string, double?> _facesProgress = new();

    /// <summary>
    /// Defaults to Task.Delay; it is settable, so the wait can be replaced.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> FacesDelayAsync { get; set; } = Task.Delay;

    internal Task LastHazardPreviewTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Both dialog hooks default to a modal ShowDialog and can be swapped for another way of
    /// showing the window.
    /// </summary>
    internal Action<HazardPdfWindow> ShowHazardPdfDialog { get; set; } =
        window => window.ShowDialog();

    internal Func<HazardWindow, bool?> ShowHazardDialog { get; set; } =
        window => window.ShowDialog();

    private Task _yearsTask = Task.CompletedTask;
    private readonly Dictionary<LatLng, IReadOnlyList<int>> _yearsAnswers = new();

    internal Func<TimeSpan, CancellationToken, Task> GsiInputDelayAsync { get; set; } = Task.Delay;

    /// <summary>
    /// The Process returned by Process.Start is disposed at once. A using on a null result is legal
    /// in C#, so no process object is kept.
    /// </summary>
    internal Action<ProcessStartInfo> StartBrowser { get; set; } = startInfo =>
    {
        using (Process.Start(startInfo)) { }
    };

    internal Task LastBrowserLaunch { get; private set; } = Task.CompletedTask;

    private IReadOnlyList<PaperNorthPosition> _paperPositions = Array.Empty<PaperNorthPosition>();

    internal PaperNorthDiagnostics PaperNorthLog { get; set; } = new PaperNorthDiagnostics(null);

    private readonly HistoryThumbnailSession _historyThumbnails = new();
    private readonly HashSet<Image> _historyImages = new();
    /// <summary>
    /// A value of -1 means no validation is queued. Otherwise it holds the epoch whose validation
    /// is waiting on the dispatcher.
    /// </summary>
    private int _historyThumbnailValidationEpoch = -1;
    private readonly List<RoofPoint> _roofPoints = new();
    private RoofFaceOverlay _faceOverlay = RoofFaceOverlay.Empty;
    private Geometry[] _faceMarkedGeometries = Array.Empty<Geometry>();
    private Geometry[] _faceOtherGeometries = Array.Empty<Geometry>();
    private readonly PreviewViewport _view = new() { Padding = 9 };
    private List<FetchedImage> _heldTiles = new();
    private IReadOnlyList<PhotoSetSummary> _cacheEntries = Array.Empty<PhotoSetSummary>();
    /// <summary>
    /// Ids are compared ordinally, so matching is exact and case-sensitive.
    /// </summary>
    private readonly HashSet<string> _unusableCacheIds = new(StringComparer.Ordinal);

    internal Task InitialWindowLoad { get; private set; } = Task.CompletedTask;

    private readonly List<(NorthReference North, RadioButton Radio, Run Label)> _northChoices = new();
    private IReadOnlyList<RoofBuildingExtremes> _extremes = Array.Empty<RoofBuildingExtremes>();
    private readonly List<LabelBox> _extremeLabelBoxes = new();
    private readonly List<LabelBox> _roofLabelBoxes = new();
    private long _lastPressTick = long.MinValue / 2;
    private long _confirmPressTick = long.MinValue / 2;
    private ImportStep _step = ImportStep.Fetch;
    private object _overlaySession = new();

    public MainWindow(
        ServerClient client,
        PluginSettings settings,
        string? drawingPath = null,
        PhotoCache? cache = null,
        IReadOnlyList<string>? sheets = null,
        IReadOnlyList<PaperNorthPosition>? paperPositions = null,
        IPaperNorthPointPicker? paperPointPicker = null)
    {
        _languageOptions = LanguagePreference.Load(null, null);
        _screenLanguage = _languageOptions.Screen;
        _documentLanguage = _languageOptions.Document;
        // The disposable scope from UiText.Use stays open for the whole constructor around the
        // UiText calls made here. Every method below opens the same scope.
        using var screen = UiText.Use(_screenLanguage);

        // The screen language is set before InitializeComponent, so it is already in place when
        // the markup is built.
        WindowLanguage.SetScreen(this, _screenLanguage);
        InitializeComponent();
        // Saves the markup's minimum size before FitToWorkArea lowers MinWidth and MinHeight, so a
        // later, larger work area can restore them.
        _normalMinimum = new Size(MinWidth, MinHeight);
        InitializeLanguages();
        FitToWorkArea();
        // Fits the window again after content first renders, in addition to the fit just above.
        ContentRendered += (_, _) => FitToWorkArea();

        _client = client;
        _settings = settings;
        _drawingPath = drawingPath;
        // The cache is null if the default cache cannot be created. Cache-dependent code then
        // skips its work, as StartHistoryThumbnails and the OpenSet setter do.
        _cache = cache ?? CreateDefaultCache();

        RangeBox.ItemsSource = SolarRange.Choices;
        // The default range is selected before SelectionChanged is hooked, so OnRangeChanged does
        // not fire here; it is called directly further down.
        RangeBox.SelectedItem = SolarRange.Default;
        InitializeImagery();

        _pasteOptions = PastePreference.Load(null);
        _chosenFormat = _pasteOptions.Format;
        ShowFolder();

        var north = NorthPreference.LoadSelection(null);
        _preferredNorth = north.North;
        _selectedSymbol = north.Symbol;
        BuildNorthChoices();
        BuildNorthSymbolChoices();
        BuildPaperNorthChoices(sheets ?? Array.Empty<string>(), north, paperPositions, paperPointPicker);

        _roofLabelStyle = RoofLabelPreference.Load(null);
        BuildRoofLabelChoices();

        RangeBox.SelectionChanged += (_, _) => OnRangeChanged();
        CandidateList.SelectionChanged += (_, _) =>
        {
            RefreshFetchButton();
            RequestGsiYears(false);
        };

        Step1Title.Text = ImportText.StepTitle(ImportStep.Fetch);
        Step2Title.Text = ImportText.StepTitle(ImportStep.Adjust);
        Step3Title.Text = ImportText.StepTitle(ImportStep.Roof);
        FrameHelp.Text = DefaultHint;
        HintText.Text = DefaultHint;
        // Each help line becomes a wrapped TextBlock, with a bottom margin, sized from the
        // BodyFontSize resource.
        foreach (var line in ImportText.HelpLines)
        {
            HelpPanel.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                FontSize = AerialVisuals.Size(this, "BodyFontSize"),
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        OnRangeChanged();
        RefreshCacheUi();
        RefreshChrome();

        Closed += (_, _) =>
        {
            // Set first so that pending async work, such as LoadInitialStateAsync and its
            // cancellation filter, sees the window as closed.
            _closed = true;
            // A null Result means no paste request was produced before closing.
            if (Result is null) ResetHazardPlaceTiles();
            StopFaces();
            _fetchProgress?.Reset(false);
            ContentRendered -= OnInitialContentRendered;
            _cachePreparation?.Abort();
            _stepScroll?.Abort();
            // Bumping the generation and cancelling the token stops both in-flight and late years
            // answers from being used.
            _yearsGeneration++;
            _yearsCancellation?.Cancel();
            _yearsCancellation = null;
            StopHistoryThumbnails();
            FinishConfirm(false);
            SaveCacheState();
        };

        Loaded += async (_, _) =>
        {
            FitToWorkArea();
            // Loaded can fire more than once. The flag ensures the initial load starts only once,
            // and never after closing.
            if (_closed || _initialLoadStarted) return;
            _initialLoadStarted = true;
            PlaceBox.Focus();
            InitialWindowLoad = LoadInitialStateAsync();
            await InitialWindowLoad;
        };
        // This handler removes itself on its first call, so the cache list is refreshed once,
        // after the first render.
        ContentRendered += OnInitialContentRendered;
    }

    internal Task? PendingCachePreparation => _cachePreparation?.Task;

    private async Task LoadInitialStateAsync()
    {
        using var screen = UiText.Use(_screenLanguage);
        // Status is refreshed before the cache is prepared. Nothing more runs if the window closed
        // meanwhile.
        await RefreshStatusAsync(true);
        if (_closed) return;

        // ContextIdle runs PrepareCacheAsync after pending layout and render work.
        // InvokeAsync<Task> gives an operation whose Task is a Task<Task>, hence the Unwrap below.
        _cachePreparation = Dispatcher.InvokeAsync<Task>(PrepareCacheAsync, DispatcherPriority.ContextIdle);
        try
        {
            // Aborting the operation on close surfaces as TaskCanceledException. It is swallowed
            // only when _closed is set; any other failure propagates.
            await _cachePreparation.Task.Unwrap();
        }
        catch (TaskCanceledException) when (_closed)
        {
        }
    }

    internal void OnInitialContentRendered(object? sender, EventArgs e)
    {
        using var screen = UiText.Use(_screenLanguage);
        ContentRendered -= OnInitialContentRendered;
        if (!_closed) RefreshCacheList();
    }

    /// <summary>Keeps the window's size and position within the screen's work area.</summary>
    internal void FitToWorkArea()
    {
        using var screen = UiText.Use(_screenLanguage);
        // Example: markup minimum 800x600, work area 1280x500. MinHeight becomes 500, and a Height
        // of 700 is clamped to 500. An auto (NaN) size stays NaN through Math.Min and is not
        // assigned.
        var area = WorkAreaOverride ?? SystemParameters.WorkArea;
        // An empty or negative work area leaves size and position untouched.
        if (area.Width <= 0 || area.Height <= 0) return;

        MinHeight = Math.Min(_normalMinimum.Height, area.Height);
        MinWidth = Math.Min(_normalMinimum.Width, area.Width);
        var height = Math.Max(MinHeight, Math.Min(Height, area.Height));
        var width = Math.Max(MinWidth, Math.Min(Width, area.Width));
        if (!double.IsNaN(height) && height != Height) Height = height;
        if (!double.IsNaN(width) && width != Width) Width = width;

        // Position is corrected only when the top-left corner lies inside the area. Then the
        // window is moved up or left to fit, but never past the area's top or left edge.
        if (double.IsNaN(Left) || double.IsNaN(Top) || !area.Contains(new Point(Left, Top))) return;
        if (Top + Height > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
        if (Left + Width > area.Right) Left = Math.Max(area.Left, area.Right - Width);
    }

    /// <summary>
    /// When set, this replaces SystemParameters.WorkArea in FitToWorkArea.
    /// </summary>
    internal Rect? WorkAreaOverride { get; set; }

    private static PhotoCache? CreateDefaultCache()
    {
        try
        {
            // Any failure here yields null, and the window runs without a cache.
            return PhotoCache.CreateDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public PasteRequest? Result { get; private set; }

    internal bool Busy => _busy;

    public Language DocumentOutputLanguage => _documentLanguage;

    internal Language ScreenLanguage => _screenLanguage;

    private static string DefaultHint => UiText.Get("MainWindowxaml.Text002");

    private static string ViewHintWhole => UiText.Get("MainWindowxaml.Text003");

    internal static IReadOnlyList<Color> FaceColorList => FaceColors;

    private static Brush Frozen(Color color)
    {
        // A frozen brush cannot be changed afterwards, and WPF lets it be used from any thread.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Each brush is looked up through AerialVisuals on every read; none is stored here.
    /// </summary>
    private Brush AvailableBackground => AerialVisuals.Brush(this, "WarningSurfaceBrush");
    private Brush AvailableBorder => AerialVisuals.Brush(this, "WarningBrush");
    private Brush AvailableText => AerialVisuals.Brush(this, "WarningBrush");
    private Brush RequiredBackground => AerialVisuals.Brush(this, "ErrorSurfaceBrush");
    private Brush RequiredBorder => AerialVisuals.Brush(this, "ErrorBrush");
    private Brush RequiredText => AerialVisuals.Brush(this, "ErrorBrush");
    private Brush InfoBackground => AerialVisuals.Brush(this, "WarningSurfaceBrush");
    private Brush InfoBorder => AerialVisuals.Brush(this, "WarningBrush");
    private Brush InfoText => AerialVisuals.Brush(this, "TextBrush");
    private Brush ErrorBackground => AerialVisuals.Brush(this, "ErrorSurfaceBrush");
    private Brush ErrorBorder => AerialVisuals.Brush(this, "ErrorBrush");
    private Brush ErrorText => AerialVisuals.Brush(this, "ErrorBrush");
    private Brush ModeDotActive => AerialVisuals.Brush(this, "ActiveBrush");
    private Brush ModeDotIdle => AerialVisuals.Brush(this, "MutedBrush");

    /// <summary>The open set; its tiles are marked in use in the cache.</summary>
    private PhotoSet? OpenSet
    {
        get => _openSet;
        set
        {
            _openSet = value;
            // With no set open, an empty list is passed instead of null.
            _cache?.SetInUse(value?.AllTileIds ?? Array.Empty<string>());
        }
    }

    // -- history thumbnails --

    internal int HistoryThumbnailCount => _historyThumbnails.Count;

    internal Task DrainHistoryThumbnailsAsync()
    {
        using var screen = UiText.Use(_screenLanguage);
        return _historyThumbnails.DrainAsync();
    }

    private void StartHistoryThumbnails()
    {
        using var screen = UiText.Use(_screenLanguage);
        // Stopping first disposes any earlier timer and watcher and moves to a new epoch. The
        // epoch captured next ties this run's callbacks to it.
        StopHistoryThumbnails();
        if (_closed || _overlay != OverlayKind.History || _cache is null) return;

        var epoch = _historyThumbnailEpoch;
        // The first check is after one second. UpdateHistoryThumbnailImages then resets the
        // interval to the session's NextCheck.
        _historyThumbnailTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(1),
            DispatcherPriority.Background,
            (_, _) => _ = ValidateHistoryThumbnailsAsync(),
            Dispatcher);

        try
        {
            // Only file and directory names are watched, across all cache subfolders. Deletes and
            // renames are filtered through HistoryThumbnailSourceChanged, and a watcher error
            // always queues a validation.
            var watcher = new FileSystemWatcher(_cache.Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
            };
            watcher.Deleted += (_, args) =>
            {
                if (HistoryThumbnailSourceChanged(args.Name)) QueueHistoryThumbnailValidation(epoch);
            };
            watcher.Renamed += (_, args) =>
            {
                if (HistoryThumbnailSourceChanged(args.Name)) QueueHistoryThumbnailValidation(epoch);
            };
            watcher.Error += (_, _) => QueueHistoryThumbnailValidation(epoch);
            // The watcher is stored before events are enabled, so the catch can dispose it if
            // enabling throws. If creation fails, the timer alone drives validation.
            _historyThumbnailWatcher = watcher;
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception)
        {
            _historyThumbnailWatcher?.Dispose();
            _historyThumbnailWatcher = null;
        }

        _historyThumbnails.Start(_cache, _cacheEntries, UpdateHistoryThumbnailImages, HistoryThumbnailLoadOverride);
    }

    private void QueueHistoryThumbnailValidation(int epoch)
    {
        using var screen = UiText.Use(_screenLanguage);
        // FileSystemWatcher raises events on thread-pool threads, so the work is marshalled to the
        // dispatcher unless it is shutting down.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Coalesces bursts of events: if this epoch is already queued, nothing more is posted.
        if (Interlocked.Exchange(ref _historyThumbnailValidationEpoch, epoch) == epoch) return;

        try
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Clears the marker so later events can queue again. The validation runs only if
                // the window is open, still on the same epoch and showing the History overlay.
                Interlocked.CompareExchange(ref _historyThumbnailValidationEpoch, -1, epoch);
                if (!_closed && epoch == _historyThumbnailEpoch && _overlay == OverlayKind.History)
                    _ = ValidateHistoryThumbnailsAsync();
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static bool HistoryThumbnailSourceChanged(string? name)
    {
        // A missing name counts as a change. Names are paths relative to the cache root.
        if (name is null) return true;

        var fileName = Path.GetFileName(name);
        var isSource = fileName is "image.png" or "tile.json";
        // Names without a dot, which covers folders, count as changes, as do image.png and
        // tile.json. Any other dotted file counts only when it lies under the sets folder.
        if (!isSource && fileName.Contains('.'))
            return name.StartsWith("sets" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        return true;
    }

    private void StopHistoryThumbnails()
    {
        using var screen = UiText.Use(_screenLanguage);
        // The new epoch makes any validation already queued, and the old watcher's closures,
        // no-ops.
        _historyThumbnailEpoch++;
        _historyThumbnailTimer?.Stop();
        _historyThumbnailTimer = null;
        _historyThumbnailWatcher?.Dispose();
        _historyThumbnailWatcher = null;
        _historyThumbnails.Stop();
        foreach (var image in _historyImages) image.Source = null;
        // Images lose their source, but the set is cleared only on close. While open, still-loaded
        // images stay tracked and are refilled when thumbnails restart.
        if (_closed) _historyImages.Clear();
    }

    internal Task ValidateHistoryThumbnailsAsync()
    {
        using var screen = UiText.Use(_screenLanguage);
        // A synchronous validation and image refresh come first. The async presence check then
        // refreshes the images again through the callback.
        _historyThumbnails.Validate();
        UpdateHistoryThumbnailImages();
        return _historyThumbnails.ValidatePresenceAsync(UpdateHistoryThumbnailImages);
    }

    private void UpdateHistoryThumbnailImages()
    {
        using var screen = UiText.Use(_screenLanguage);
        foreach (var image in _historyImages) UpdateHistoryThumbnailImage(image);
        if (_historyThumbnailTimer is not null)
            _historyThumbnailTimer.Interval = _historyThumbnails.NextCheck;
    }

    private void UpdateHistoryThumbnailImage(Image image)
    {
        using var screen = UiText.Use(_screenLanguage);
        // A thumbnail shows only while the window is open, the History overlay is active and the
        // image is bound to a PhotoSetSummary. Otherwise the source is cleared.
        image.Source = !_closed
            && _overlay == OverlayKind.History
            && image.DataContext is PhotoSetSummary summary
                ? _historyThumbnails.Get(summary.Id)
                : null;
    }

    private void OnHistoryThumbnailLoaded(object sender, RoutedEventArgs e)
    {
        using var screen = UiText.Use(_screenLanguage);
        if (sender is not Image image) return;
        // Loaded, unloaded and DataContext changes keep _historyImages matched to the images
        // currently realized in the list.
        _historyImages.Add(image);
        UpdateHistoryThumbnailImage(image);
    }

    private void OnHistoryThumbnailUnloaded(object sender, RoutedEventArgs e)
    {
        using var screen = UiText.Use(_screenLanguage);
        if (sender is not Image image) return;
        _historyImages.Remove(image);
        image.Source = null;
    }

    private void OnHistoryThumbnailContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        using var screen = UiText.Use(_screenLanguage);
        if (sender is Image image) UpdateHistoryThumbnailImage(image);
    }

    // -- format and folder --

    private ImageFileFormat SelectedFormat =>
        JpegRadio.IsChecked == true ? ImageFileFormat.Jpeg : ImageFileFormat.Png;

    private void OnFormatChecked(object sender, RoutedEventArgs e)
    {
        using var screen = UiText.Use(_screenLanguage);
        // ApplyFormat checks a radio in code. The guard stops that from overwriting the format the
        // user chose.
        if (_applyingFormat) return;
        _chosenFormat = sender == JpegRadio ? ImageFileFormat.Jpeg : ImageFileFormat.Png;
    }

    private void OnFormatClicked(object sender, RoutedEventArgs e)
    {
        using var screen = UiText.Use(_screenLanguage);
        // Click is raised by user input, not by setting IsChecked in code, so the choice is
        // recorded without a guard.
        _chosenFormat = sender == JpegRadio ? ImageFileFormat.Jpeg : ImageFileFormat.Png;
    }

    private void ApplyFormat(SolarRange range)
    {
        using var screen = UiText.Use(_screenLanguage);
        // The shown format comes from the user's choice adjusted by PastePreference for the range,
        // while _chosenFormat itself is left unchanged.
        var format = PastePreference.FormatFor(_chosenFormat, range);
        _applyingFormat = true;
        try
        {
            (format == ImageFileFormat.Jpeg ? JpegRadio : PngRadio).IsChecked = true;
        }
        finally
        {
            _applyingFormat = false;
        }
    }

    private void ShowFolder()
    {
        using var screen = UiText.Use(_screenLanguage);
        FolderLabel.Text = ImageFolders.Describe(_pasteOptions);
        // A fixed folder shows its path in the tooltip; any other kind shows the folder name.
        FolderLabel.ToolTip = _pasteOptions.FolderKind == ImageFolderKind.Fixed
            ? UiText.Format("MainWindowxaml.Text004", new object[]{_pasteOptions.FixedFolder!})
            : UiText.Format("MainWindowxaml.Text005", new object[]{_pasteOptions.FolderName!});
    }

    private void OnChangeFolderClick(object sender, RoutedEventArgs e)
    {
        using var screen = UiText.Use(_screenLanguage);
        var dialog = new ImageFolderWindow(_pasteOptions, _drawingPath) { Owner = this };
        // A cancelled dialog or a null result leaves the options unchanged.
        if (dialog.ShowDialog() != true || dialog.Result is null) return;

        // Only the folder settings come from the dialog. The current format is carried over before
        // the options are saved and shown.
        _pasteOptions = dialog.Result with { Format = _pasteOptions.Format };
        PastePreference.Save(_pasteOptions, null);
        ShowFolder();
        ShowInfo(UiText.Format("MainWindowxaml.Text006", new object[]{ImageFolders.Describe(_pasteOptions)}));
    }

    private NorthReference SelectedNorth
    {
        get
        {
            // The first checked radio decides. If none is checked, NorthReferences.Default is
            // used.
            foreach (var (north, radio, _) in _northChoices)
            {
                if (radio.IsChecked == true) return north;
            }
            return NorthReferences.Default;
        }
    }
}
