/*
 * Holds the main window's state and runs two flows: the coast-drawing option, and finishing roof
 * faces in the background before a paste. FetchAndRememberAsync runs a fetch inside a progress
 * scope, optionally counts it, then caches the result with the same progress reporter. StartFaces
 * collects the pending height tables and runs ContinueFacesAsync. That run shares
 * _facesCancellation with StopFaces, and StopFaces raises _facesGeneration so earlier waits know
 * they are stale. WaitForFacesPasteAsync holds a paste until _facesTask ends and then replays the
 * paste click. OnPasteWithoutFacesClick ends the wait and pastes at once.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SybeRa.Core;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace SybeRa;

/// <summary>
/// Main plugin window.
/// This window connects WPF screen events with shared plugin behavior.
/// </summary>
public partial class MainWindow : Window
{
    private const double GripSize = 9;

    private const double GripTolerance = 6;

    /// <summary>Transparency used while filling a plane. Higher is more solid.</summary>
    internal const byte FaceFillAlpha = 51;

    /// <summary>
    /// Win32 call that returns the system double-click interval in milliseconds.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    // ----- server connection --------------------------------------------

    private readonly ServerClient _client;

    private readonly PluginSettings _settings;

    internal const string RoofExtremeHighestTag =
        "roof-extreme-highest";

    internal const string RoofExtremeLowestTag =
        "roof-extreme-lowest";

    internal const string RoofExtremeLabelTag =
        "roof-extreme-label";

    internal const string RoofFaceMarkedTag =
        "roof-face-marked";

    internal const string RoofFaceOtherTag =
        "roof-face-other";

    private const double RoofHitTolerance = 8;

    private const double PreviewLabelFontSize = 12;

    /// <summary>
    /// Source of the running faces continuation; StopFaces cancels and clears it, and
    /// ContinueFacesAsync clears it only while it still holds this same source.
    /// </summary>
    private CancellationTokenSource? _facesCancellation;
    private bool _facesStopped;
    /// <summary>
    /// True while a paste is held until faces finish; the normal paste button is hidden and the
    /// skip button shown meanwhile.
    /// </summary>
    private bool _facesPasteWaiting;
    /// <summary>
    /// Set by the skip button just before it calls the paste handler.
    /// </summary>
    private bool _facesPasteBypass;
    /// <summary>
    /// Raised by every StopFaces, so a WaitForFacesPasteAsync that captured an older value returns
    /// without pasting.
    /// </summary>
    private int _facesGeneration;

    private DeviceStatus? _status;

    private UsageCount _usage;

    private bool _loginRequired;

    private bool _closed;

    // ----- current photo ------------------------------------------------
    private int _fetchStamp; // tags each picture; older results are ignored

    private FetchedImage? _image;
    private FetchProgressDisplay? _fetchProgress;
    private int _photoGeneration;
    private BitmapSource? _bitmap;

    // Image pixel count.
    private int _imageWidthPx;
    private int _imageHeightPx;
    private double _headingDeg;

    /// <summary>
    /// Reports false when no progress display exists yet, without creating one.
    /// </summary>
    internal bool FetchProgressTimerRunning =>
        _fetchProgress?.TimerRunning ?? false;

    /// <summary>
    /// Created lazily on first use, tied to this window's Dispatcher and ShowProgress.
    /// </summary>
    private FetchProgressDisplay FetchProgress =>
        _fetchProgress ??= new FetchProgressDisplay(
            Dispatcher,
            ShowProgress,
            null);

    /// <summary>
    /// The fetch receives the progress reporter from the Begin scope; when counted, it runs through
    /// CountedFetchAsync. The fetched image and the same reporter then go to CacheImageAsync, whose
    /// result is returned. The progress scope stays open until caching ends.
    /// </summary>
    private async Task<FetchedImage> FetchAndRememberAsync(
        TileRequest request,
        Func<IProgress<FetchStage>, System.Threading.Tasks.Task<FetchedImage>> fetch,
        bool counted = true)
    {
        // Each method here opens a UiText scope with the screen language for its whole body.
        using var _ = UiText.Use(_screenLanguage);
        using var progress = FetchProgress.Begin();
        FetchedImage image = counted
            ? await CountedFetchAsync(() => fetch(progress))
            : await fetch(progress);
        return await CacheImageAsync(request, image, progress);
    }

    private HazardPreview? _hazardPreview;
    private HazardPlaceTiles? _hazardPlaceTiles;
    private HazardCopiesRequest? _pendingHazardCopies;
    private BitmapSource? _hazardBitmap;
    private long _hazardEpoch;

    internal Func<
        HazardPlan,
        DeviceStatus,
        CancellationToken,
        Task<IReadOnlyList<HazardLayerTiles>>>? FetchPlaceTiles
    { get; set; }

    internal HazardPlaceTiles? CurrentHazardPlaceTiles =>
        _hazardPlaceTiles;

    private bool _imageryReady;
    private bool _applyingImagery;
    private int _yearsGeneration;
    private LatLng? _yearsCenter;
    private CancellationTokenSource? _yearsCancellation;
    private bool _yearsWaitingForInput;
    internal const string ManualUrl =
        "https://docs.vendor.example/manual/";

    private MainWindow.PickMode _mode;

    private Point? _pointA;

    private Point? _pointB;

    private Line? _rubberBand; // follows the cursor while picking

    private (FetchedImage Image, string Key)? _faceOverlayFor;

    private Point? _panFrom; // drag start while the map is grabbed

    private CropFrame _frame;

    private CropGrip? _dragGrip;

    private Point _dragFrom; // mouse position when the drag began

    private CropFrame _dragStartFrame; // frame when the drag began

    private int _fetchCount; // fetches since the last verified usage

    private int? _usedSeenInThisFetch; // last usage value this fetch saw

    private bool _failureReachedServer; // whether the failure reached the server
    private string _imagePlaceInput;
    private bool _busy;

    // ----- batch fetching -----------------------------------------------

    private MosaicSession? _mosaic;

    // ----- filling with the per-pixel fitted plane ----------------------

    private FillPlan? _fillPlan;

    private (FetchedImage, double, CropFrame, (int, int)) _fillPlanFor;

    private FetchedImage? _heldFor;

    private readonly PhotoCache _cache;

    // The shown photo is recorded for "keep in cache" / updating the timestamp.

    private PhotoSet? _openSet;

    private bool _openedFromCache;
    private bool _mapAddressSearchRunning;
    private NorthSymbolStyle _selectedSymbol = NorthSymbols.Default;

    private IPaperNorthPointPicker? _paperPointPicker;

    private DispatcherTimer? _historyThumbnailTimer;
    private FileSystemWatcher? _historyThumbnailWatcher;
    private int _historyThumbnailEpoch;

    private LanguageOptions _languageOptions;
    private readonly Language _documentLanguage;
    private readonly Language _screenLanguage;

    private bool _addedByFetch;  // whether it went in because it was fetched

    private IReadOnlyList<ImagePoint>? _keptRoof;

    private IReadOnlyList<ImagePoint>? _keptGround;

    private GroundChoice? _ground;

    private string? _groundResetNote;

    private DispatcherOperation<Task>? _cachePreparation;

    private ImageFileFormat? _chosenFormat;

    private bool _applyingFormat;

    private NorthReference _preferredNorth;
    private bool _applyingNorth;
    private PasteOptions _pasteOptions = PasteOptions.Default;

    public DeviceStatus? CoastStatus => _status;

    /// <summary>
    /// A null status counts as not allowed, because a null bool? compared with true is false; both
    /// the status and the paste option must agree.
    /// </summary>
    internal bool CoastSelected =>
        _status?.RoofHeights == true && _pasteOptions.DrawCoast;

    /// <summary>
    /// Builds a fresh checkable item on each call. The item is enabled only when idle and roof
    /// heights are allowed, and its tooltip follows that state. When disabled it shows the ProOnly
    /// text, even if the only cause is being busy. When enabled it shows Text002, plus the Google
    /// map note on a second line when AllowsNonGoogleMap is false.
    /// </summary>
    internal MenuItem CoastOptionItem()
    {
        using var _ = UiText.Use(_screenLanguage);
        bool enabled = !_busy && _status?.RoofHeights == true;
        var item = new MenuItem
        {
            Header = UiText.Get("MainWindowCoast.Text001"),
            IsCheckable = true,
            IsChecked = CoastSelected,
            IsEnabled = enabled,
            ToolTip = !enabled
                ? CoastText.ProOnly
                : GoogleMapRules.AllowsNonGoogleMap(_image)
                    ? UiText.Get(
                        "MainWindowCoast.Text002")
                    : UiText.Get("MainWindowCoast.Text002") + "\n" +
                        UiText.Get("GoogleMap.CoastMenu")
        };
        // Keeps the tooltip visible on a disabled item so the reason can still be read.
        ToolTipService.SetShowOnDisabled(item, true);
        item.Click += (_, _) =>
        {
            // The state is read again at click time, because it can change while the menu is open.
            if (!_busy && _status?.RoofHeights == true)
            {
                // Non-destructive copy; only DrawCoast changes, taken from the check state the
                // click just toggled.
                _pasteOptions = _pasteOptions with
                {
                    DrawCoast = item.IsChecked
                };
                RefreshCoastOptions();
            }
        };
        return item;
    }

    private void OnCoastOptionsClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        // A new menu is built per click and opened under the button, so it always reflects the
        // current state.
        var menu = new ContextMenu
        {
            PlacementTarget = CoastOptionsButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        menu.Items.Add(CoastOptionItem());
        menu.IsOpen = true;
    }

    private void RefreshCoastOptions()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Returns early when the button is null.
        if (CoastOptionsButton is null) return;
        CoastOptionsButton.IsEnabled = !_busy &&
            _status?.RoofHeights == true;
        ToolTipService.SetShowOnDisabled(
            CoastOptionsButton,
            true);
        // Tooltip trace: no roof heights gives ProOnly; allowed and selected gives Text003,
        // otherwise Text004, each with the Google map note appended when AllowsNonGoogleMap is
        // false.
        CoastOptionsButton.ToolTip =
            _status?.RoofHeights == true
                ? (CoastSelected
                    ? UiText.Get("MainWindowCoast.Text003")
                    : UiText.Get("MainWindowCoast.Text004")) +
                    (GoogleMapRules.AllowsNonGoogleMap(_image)
                        ? ""
                        : "\n" + UiText.Get("GoogleMap.CoastMenu"))
                : CoastText.ProOnly;
    }
    private bool _initialLoadStarted;
    private readonly Size _normalMinimum;
    private readonly string? _drawingPath;
    private RoofLabelStyle _roofLabelStyle;
    private bool _applyingRoofLabel;
    private string? _candidatePrompt;
    private string? _candidatePlaceInput;
    public const int PreviewMaxPx = 4096;

    private int _seamRuns;

    // For the header design only (whether to hide the count; true after a confirmed count).
    private bool _headerUsageKnown;

    // A condition targeted at the image shown now. If unchanged, reuse it
    // without re-requesting; drop it when the image leaves the screen.
    private (FetchedImage Image, double Angle,
        CropFrame Frame, double? GroundM, string Points)? _extremesFor;

    private TaskCompletionSource<bool>? _confirm; // wait for Yes/No with overlay hidden

    // Return focus to where the user was after Esc closes the overlay.
    private IInputElement? _focusBeforeOverlay;
    private IInputElement? _focusBeforeConfirm;
    private bool _restoringFocus;
    private DispatcherOperation? _stepScroll;
    private MainWindow.OverlayKind _overlay;

    // ----- roof faces finished in the background -------------------------

    internal Task? PendingRoofFaces => _facesTask;

    internal bool WaitingForRoofFacesPaste => _facesPasteWaiting;

    internal Func<
        HeightTable,
        CancellationToken,
        Task<RoofFacesReply>>? FetchFacesOverride
    { get; set; }

    private string FacesProgressText
    {
        get
        {
            // A stopped run shows only the stopped note.
            if (_facesStopped) return RoofFacesContinuation.StoppedNote;
            // A percentage appears only when there is at least one job and every job has reported;
            // e.g. reports 0.5 and 1.0 average to 0.75, shown by P0 as about 75 percent. With any
            // job still null, only the pending note is shown.
            double? share = _facesProgress.Count > 0 &&
                _facesProgress.Values.All(value => value.HasValue)
                    ? _facesProgress.Values.Average(value => value!.Value)
                    : null;
            return RoofFacesContinuation.PendingNote +
                (share is double done ? $" {done:P0}" : "");
        }
    }

    private void StopFaces()
    {
        using var _ = UiText.Use(_screenLanguage);
        // The generation is raised before cancelling, so any waiter that resumes sees the
        // mismatch.
        _facesGeneration++;
        _facesCancellation?.Cancel();
        _facesCancellation = null;
        // Busy is released only when a paste was being held, since WaitForFacesPasteAsync is what
        // set it.
        if (_facesPasteWaiting)
        {
            _facesPasteWaiting = false;
            if (!_closed) SetBusy(false, null);
        }
    }

    private void StartFaces()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Stopping first leaves at most one continuation running and releases any held paste.
        StopFaces();
        _facesProgress.Clear();
        _facesStopped = false;
        // Leaves cleared progress and starts nothing when the window is closed, roof work is not
        // allowed, or the image has no heights.
        if (_closed || !RoofAllowed || _image?.Heights is not { } heights)
        {
            return;
        }
        // One table per faces job, keeping the first in each group; tables with jobs A, A, B give
        // two resumes.
        HeightTable[] pending = heights
            .Where(RoofFacesContinuation.IsPending)
            .GroupBy(table => table.FacesJob)
            .Select(group => group.First())
            .ToArray();
        if (pending.Length == 0) return;
        var cancellation = new CancellationTokenSource();
        _facesCancellation = cancellation;
        foreach (HeightTable table in pending)
        {
            // Every job starts as null, so no percentage shows until each has reported.
            _facesProgress[table.FacesJob] = null;
        }
        _facesTask = ContinueFacesAsync(pending, cancellation);
        RefreshRoof();
    }

    private async Task ContinueFacesAsync(
        HeightTable[] tables,
        CancellationTokenSource cancellation)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Yields so StartFaces stores the returned task before any resume work runs.
        await Task.Yield();
        try
        {
            await Task.WhenAll(tables.Select(
                table => ResumeFacesAsync(table, cancellation)));
        }
        catch (OperationCanceledException)
            when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Any other failure marks faces stopped, but only when the window is open and this run
            // is still the current one.
            if (!_closed && _facesCancellation == cancellation)
            {
                _facesStopped = true;
                RefreshRoof();
            }
        }
        finally
        {
            // A newer StartFaces may have replaced the field, so it is cleared only while it still
            // holds this source; the source is always disposed here.
            if (_facesCancellation == cancellation)
            {
                _facesCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    private FetchedImage KeepCurrentFaces(
        FetchedImage source,
        FetchedImage merged)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Returns merged unchanged when either image has no heights.
        if (source.Heights is not { } sourceHeights ||
            _image?.Heights is not { } currentHeights)
        {
            return merged;
        }
        foreach (HeightTable table in
            sourceHeights.Where(RoofFacesContinuation.IsPending))
        {
            // Looks in the shown image for a table whose Values match by ==. If that table's job
            // has already finished, its result is applied to merged through
            // RoofFacesContinuation.Apply.
            HeightTable? current = currentHeights.FirstOrDefault(
                candidate => candidate.Values == table.Values);
            if (current is not null && current.FacesJob is null)
            {
                merged = RoofFacesContinuation.Apply(
                    merged, table.FacesJob, current);
            }
        }
        return merged;
    }

    private void RefreshFacesPaste()
    {
        using var _ = UiText.Use(_screenLanguage);
        // While a paste is held, the normal paste button and the skip button swap visibility.
        PasteButton.Visibility = _facesPasteWaiting
            ? Visibility.Collapsed
            : Visibility.Visible;
        PasteWithoutFacesButton.Visibility = _facesPasteWaiting
            ? Visibility.Visible
            : Visibility.Collapsed;
        PasteWithoutFacesButton.IsEnabled = _facesPasteWaiting && !_closed;
        // Paste stays disabled and the note shows progress; the tooltip repeats the note so long
        // text can be read.
        if (_facesPasteWaiting)
        {
            PasteButton.IsEnabled = false;
            PasteNote.Text = FacesProgressText;
            PasteNote.ToolTip = PasteNote.Text;
        }
    }

    private async Task WaitForFacesPasteAsync()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Ignored when closed, busy or already waiting, so only one held paste exists at a time.
        if (_closed || _busy || _facesPasteWaiting) return;
        // Captured so a StopFaces or restart during the await can be detected.
        int generation = _facesGeneration;
        _facesPasteWaiting = true;
        SetBusy(true, RoofFacesContinuation.PendingNote);
        RefreshFacesPaste();
        try
        {
            await _facesTask;
            // Returns without pasting if the window closed, faces were restarted or stopped, or
            // the skip button already ended the wait.
            if (_closed || generation != _facesGeneration ||
                !_facesPasteWaiting)
            {
                return;
            }
            // Still pending after the task ended means some job did not finish. Faces are marked
            // stopped, and the waiting state stays so the user can paste without them.
            if (RoofFacesContinuation.IsPending(_image))
            {
                _facesStopped = true;
                RefreshRoof();
                RefreshFacesPaste();
                return;
            }
            // Waiting and busy are cleared before the paste click is replayed.
            _facesPasteWaiting = false;
            SetBusy(false, null);
            OnPasteClick(PasteButton, new RoutedEventArgs());
        }
        catch (Exception)
        {
            // Errors mark faces stopped only for the current generation in an open window.
            if (!_closed && generation == _facesGeneration)
            {
                _facesStopped = true;
                RefreshFacesPaste();
            }
        }
    }

    private void OnPasteWithoutFacesClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Acts only while a paste is being held.
        if (!_facesPasteWaiting || _closed) return;
        _facesPasteWaiting = false;
        SetBusy(false, null);
        // Busy is released and the bypass flag set before the paste handler runs.
        _facesPasteBypass = true;
        OnPasteClick(PasteButton, e);
    }
}
