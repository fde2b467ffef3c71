/*
 * Shows a dialog where the user picks hazard layers and an overlay transparency, and turns the
 * choice into a HazardPasteRequest. The constructor builds one checkbox row per catalog layer
 * under a heading for each group, and pre-checks rows from the remembered options or the saved
 * preference file. In preview mode the rows sit in wrap panels with thumbnails and extra PDF,
 * browser, drawing-photo and new-copies buttons. Every checkbox or slider change runs Refresh,
 * which recomputes which buttons are enabled and their tooltips. Paste, new copies and drawing
 * photo close the dialog with DialogResult true. The PDF and browser actions run asynchronously
 * and expose their tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using SybeRa.Core;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SybeRa;

public partial class HazardWindow : Window
{
    /// <summary>
    /// Checkboxes keyed by layer Id, each with its HazardLayer in Tag. BuildRequest, Refresh and
    /// the thumbnail code read the layer back from there. A duplicate Id in the catalog would make
    /// Add throw in the constructor.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _checks = [];
    /// <summary>
    /// Filled only in preview mode, because AddThumbnail returns early otherwise, so the Thumbnail
    /// accessors below throw for any id outside preview mode.
    /// </summary>
    private readonly Dictionary<string, ThumbnailRow> _thumbnails = [];
    private HazardThumbnailContext? _thumbnailContext;
    /// <summary>
    /// Cancelled once, by StopThumbnails. The photo, fetch and render work all observe this token
    /// or a source linked to it.
    /// </summary>
    private readonly CancellationTokenSource _thumbnailLifetime = new();
    private readonly HazardThumbnailRenderer _thumbnailRenderer = new();
    /// <summary>
    /// Source for the render currently in flight. The next render cancels it.
    /// </summary>
    private CancellationTokenSource? _thumbnailRender;
    /// <summary>
    /// Makes the Loaded handler start thumbnail work only once.
    /// </summary>
    private bool _thumbnailStarted;
    private bool _thumbnailClosed;
    /// <summary>
    /// True while LoadThumbnailsAsync runs, so Retry clicks and repeat calls cannot overlap it.
    /// </summary>
    private bool _thumbnailLoading;
    /// <summary>
    /// Set after the first fetch attempt, whether it succeeded or failed, and from then on
    /// transparency changes may re-render.
    /// </summary>
    private bool _thumbnailReady;
    /// <summary>
    /// Bumped by each render and by StopThumbnails. A finished render updates the rows only if its
    /// captured number is still the latest.
    /// </summary>
    private long _thumbnailVersion;
    private readonly bool _proAllowed;
    private readonly bool _previewMode;
    private readonly bool _overlayBlocked;

    internal string ThumbnailText(string id) => _thumbnails[id].State.Text;
    internal ImageSource? ThumbnailSource(string id) => _thumbnails[id].Image.Source;
    internal Button ThumbnailRetry(string id) => _thumbnails[id].Retry;
    internal Button ThumbnailSelect(string id) => _thumbnails[id].Select;
    internal Border ThumbnailBand(string id) => _thumbnails[id].Band;
    /// <summary>
    /// When set, replaces the confirmation message box for new copies and returns whether the user
    /// confirmed.
    /// </summary>
    internal Func<string, bool>? ConfirmNewCopies { get; set; }
    public bool UseNewCopies { get; private set; }
    private readonly LatLng _center;
    private readonly double _edgeMeters;
    private readonly string? _preferencePath;
    internal Task LastThumbnails { get; private set; } = Task.CompletedTask;
    internal Task LastThumbnailPhoto { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// By default starts the shell process and disposes the returned handle straight away.
    /// </summary>
    internal System.Action<ProcessStartInfo> StartBrowser { get; set; } = static info => Process.Start(info)?.Dispose();
    internal Task LastBrowserLaunch { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Captured at construction. Every handler re-enters this language through UiText.Use, so text
    /// lookups stay consistent even if the current language changes later.
    /// </summary>
    private readonly Language _screenLanguage = UiText.CurrentLanguage;
    internal Language ScreenLanguage => _screenLanguage;

    public HazardWindow(LatLng center, double edgeMeters, bool proAllowed,
        HazardOptions? remembered = null, string? preferencePath = null,
        bool previewMode = false, HazardThumbnailContext? thumbnails = null)
    {
        using var _ = UiText.Use(_screenLanguage);
        _center = center;
        _edgeMeters = edgeMeters;
        _proAllowed = proAllowed;
        _preferencePath = preferencePath;
        _previewMode = previewMode;
        // Blocked only in preview mode, and only when the map rules reject a non-Google map for
        // the context photo. A null context passes a null photo.
        _overlayBlocked = previewMode && !GoogleMapRules.AllowsNonGoogleMap(thumbnails?.Photo);
        WindowLanguage.SetScreen(this, _screenLanguage);
        InitializeComponent();
        // Preview mode relabels the actions, shows the extra buttons and moves BrowserButton from
        // ActionButtons into SecondaryActions with a tighter layout.
        if (previewMode)
        {
            ActionText.Text = UiText.Get("HazardWindowxaml.Text001");
            NewCopiesButton.Visibility = Visibility.Visible;
            TargetNote.Text = UiText.Get("HazardWindowxaml.Text002");
            DrawingPhotoButton.Visibility = Visibility.Visible;
            SelectionTitle.Visibility = Visibility.Collapsed;
            PdfButton.Visibility = Visibility.Visible;
            PdfButton.IsEnabled = proAllowed;
            PdfButton.ToolTip = proAllowed
                ? UiText.Get("HazardWindowxaml.Text003") : UiText.Get("HazardPdfWindowxaml.Text002");
            ActionButtons.Children.Remove(BrowserButton);
            BrowserButton.Padding = new Thickness(6, 0, 6, 0);
            BrowserButton.Margin = new Thickness(0, 0, 4, 8);
            SecondaryActions.Children.Add(BrowserButton);
            MinHeight = 360;
        }
        // Keeps the window within the work area height, with a floor of 1. Example: for a
        // 300-pixel work area, a MinHeight of 360 becomes 300 and Height is capped at 300.
        var maximumUsable = Math.Max(1, SystemParameters.WorkArea.Height);
        MinHeight = Math.Min(MinHeight, maximumUsable);
        MaxHeight = maximumUsable;
        Height = Math.Min(Height, MaxHeight);
        // Options passed by the caller take precedence over the preference file.
        var preference = remembered ?? HazardPreference.Load(preferencePath);
        // One bold heading per layer group, followed by that group's rows.
        foreach (var layers in HazardCatalog.Layers.GroupBy(layer => layer.Group))
        {
            LayerPanel.Children.Add(new TextBlock
            {
                Text = layers.Key, FontSize = AerialVisuals.Size(this, "HeadingFontSize"),
                FontWeight = FontWeights.Bold,
                Foreground = AerialVisuals.Brush(this, "ActiveBrush"),
                Margin = new Thickness(0, 8, 0, 5)
            });
            var group = new WrapPanel();
            // In preview mode the rows go into this wrap panel, placed right under the heading.
            // Otherwise the rows go straight into LayerPanel and the wrap panel stays unused.
            if (_previewMode) LayerPanel.Children.Add(group);
            foreach (var layer in layers)
            {
                var row = new Grid { Margin = new Thickness(0, 2, 0, 4), Tag = layer };
                if (_previewMode)
                {
                    row.Width = 176;
                    row.Margin = new Thickness(0, 2, 8, 8);
                }
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // A layer that is not usable is disabled and never pre-checked, even if the
                // preference lists its Id.
                var check = new CheckBox
                {
                    Content = new TextBlock
                    {
                        Text = layer.Name, TextWrapping = TextWrapping.Wrap
                    },
                    Tag = layer, IsEnabled = layer.IsUsable,
                    IsChecked = layer.IsUsable && preference.LayerIds.Contains(layer.Id),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    ToolTip = layer.UnavailableReason
                };
                // Lets the unavailable reason show on a disabled checkbox.
                ToolTipService.SetShowOnDisabled(check, true);
                _checks.Add(layer.Id, check);
                var checkPanel = new StackPanel();
                checkPanel.Children.Add(check);
                if (_previewMode) check.MinHeight = 48;
                AddThumbnail(layer, checkPanel);
                if (layer.RowNote.Length > 0)
                    checkPanel.Children.Add(new TextBlock
                    {
                        Text = layer.RowNote, TextWrapping = TextWrapping.Wrap,
                        Foreground = AerialVisuals.Brush(this, "WarningBrush"), FontSize = AerialVisuals.Size(this, "NoteFontSize"),
                        Margin = new Thickness(20, 2, 0, 0)
                    });
                row.Children.Add(checkPanel);
                // For an unusable layer, the availability text goes under the row in preview mode,
                // where rows are 176 wide, and beside it in column 1 otherwise.
                if (!layer.IsUsable)
                {
                    row.ToolTip = layer.UnavailableReason;
                    var unavailable = new TextBlock
                    {
                        Text = layer.AvailabilityText,
                        Foreground = AerialVisuals.Brush(this, "MutedBrush"),
                        FontSize = AerialVisuals.Size(this, "NoteFontSize"), Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    if (_previewMode)
                    {
                        row.RowDefinitions.Add(new() { Height = GridLength.Auto });
                        row.RowDefinitions.Add(new() { Height = GridLength.Auto });
                        unavailable.Margin = new Thickness(4);
                        unavailable.TextWrapping = TextWrapping.Wrap;
                        unavailable.VerticalAlignment = VerticalAlignment.Top;
                        Grid.SetRow(unavailable, 1);
                        row.Children.Add(unavailable);
                    }
                    else
                    {
                        Grid.SetColumn(unavailable, 1);
                        row.Children.Add(unavailable);
                    }
                }
                // Handlers are attached after IsChecked is set, so pre-checking does not call
                // Refresh once per box. Refresh runs once at the end instead.
                check.Checked += OnSelectionChanged;
                check.Unchecked += OnSelectionChanged;
                if (_previewMode) group.Children.Add(row);
                else LayerPanel.Children.Add(row);
            }
        }
        // Clamps the remembered value to 0..90. Example: a stored 120 becomes 90.
        TransparencySlider.Value = Math.Clamp(preference.TransparencyPercent, 0, 90);
        // Joins the non-empty lines among the pro-only note and the map-blocked note. An empty
        // result collapses the note.
        ProOnlyNote.Text = string.Join("\n", new[]
        {
            proAllowed ? "" : HazardText.ProOnly,
            _overlayBlocked ? GoogleMapRules.HazardBlocked : ""
        }.Where(line => line.Length > 0));
        ProOnlyNote.Visibility = ProOnlyNote.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
        InitializeThumbnails(thumbnails);
    }

    /// <summary>
    /// Receives the transparency rounded to a whole percent.
    /// </summary>
    internal Func<int, Task>? SavePdf { get; set; }
    internal Task LastPdf { get; private set; } = Task.CompletedTask;

    private void OnPdfClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Does nothing outside preview mode, for users without pro access, or when no saver is
        // set.
        if (!_proAllowed || !_previewMode || SavePdf is null) return;
        LastPdf = OpenPdfAsync(SavePdf);
    }

    private async Task OpenPdfAsync(Func<int, Task> save)
    {
        using var _ = UiText.Use(_screenLanguage);
        try
        {
            // Any failure from the saver is shown as a generic error instead of propagating.
            await save((int)Math.Round(TransparencySlider.Value));
        }
        catch (Exception) { ErrorText.Text = UiText.Get("HazardWindowxaml.Text004"); ErrorText.Visibility = Visibility.Visible; }
    }

    public HazardPasteRequest? Result { get; private set; }
    public bool UseDrawingPhoto { get; private set; }

    /// <summary>
    /// Closes the dialog without building a request, so Result stays null.
    /// </summary>
    private void OnDrawingPhotoClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        UseDrawingPhoto = true;
        DialogResult = true;
    }

    internal IReadOnlyDictionary<string, CheckBox> LayerChecks => _checks;

    /// <summary>
    /// Collects the checked layers from their Tag, together with the slider value rounded to a
    /// whole percent.
    /// </summary>
    internal HazardPasteRequest BuildRequest()
    {
        using var _ = UiText.Use(_screenLanguage);
        return new HazardPasteRequest(_proAllowed,
            _checks.Values.Where(check => check.IsChecked == true)
                .Select(check => (HazardLayer)check.Tag),
            (int)Math.Round(TransparencySlider.Value));
    }

    /// <summary>
    /// Clears Result first, so it stays null if saving the preference throws. Result is set only
    /// after the save succeeds.
    /// </summary>
    internal HazardPasteRequest Confirm()
    {
        using var _ = UiText.Use(_screenLanguage);
        Result = null;
        var request = BuildRequest();
        HazardPreference.Save(request, _preferencePath);
        Result = request;
        return request;
    }

    private void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        Refresh();
    }

    /// <summary>
    /// A transparency change also queues a delayed re-render of the thumbnails.
    /// </summary>
    private void OnTransparencyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        using var _ = UiText.Use(_screenLanguage);
        Refresh();
        QueueThumbnailRender();
    }

    private void Refresh()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Returns early while any of these named elements is still null, which can happen if a
        // change event fires during InitializeComponent.
        if (PasteButton is null || TransparencyText is null || TransparencySlider is null) return;
        TransparencyText.Text = Math.Round(TransparencySlider.Value)
            .ToString(CultureInfo.InvariantCulture) + " %";
        var anySelected = _checks.Values.Any(check => check.IsChecked == true);
        // True when any checked layer is not usable. The constructor never checks such a layer,
        // but a checkbox reached through LayerChecks could be.
        var unavailable = _checks.Values.Any(check =>
            check.IsChecked == true && !((HazardLayer)check.Tag!).IsUsable);
        // Paste needs pro access, at least one selection, no unusable selection and no map block.
        PasteButton.IsEnabled = _proAllowed && anySelected && !unavailable && !_overlayBlocked;
        NewCopiesButton.IsEnabled = _previewMode && _proAllowed && anySelected
            && !unavailable && !_overlayBlocked;
        // The first matching reason wins: pro access, then map block, then unusable selection,
        // then empty selection, then the ready text.
        NewCopiesButton.ToolTip = !_proAllowed ? HazardText.ProOnly
            : _overlayBlocked ? GoogleMapRules.HazardBlocked
            : unavailable ? UiText.Get("HazardWindowxaml.Text005") : !anySelected ? UiText.Get("HazardWindowxaml.Text006")
            : UiText.Get("HazardWindowxaml.Text007");
        RefreshThumbnailSelection();
        // Unlike the new-copies tooltip, this one has no separate text for an unusable selection.
        PasteButton.ToolTip = !_proAllowed ? HazardText.ProOnly
            : _overlayBlocked ? GoogleMapRules.HazardBlocked
            : !anySelected ? UiText.Get("HazardWindowxaml.Text006")
            : _previewMode ? UiText.Get("HazardWindowxaml.Text008") : UiText.Get("HazardWindowxaml.Text009");
    }

    private void OnPasteClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        if (_overlayBlocked) return;
        try
        {
            // ArgumentException or InvalidOperationException from Confirm is shown as a localized
            // message and the dialog stays open. Any other exception propagates.
            Confirm();
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            ErrorText.Text = UiText.LocalMessage(ex);
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void OnBrowserClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        LastBrowserLaunch = OpenBrowserAsync();
    }

    private async Task OpenBrowserAsync()
    {
        using var _ = UiText.Use(_screenLanguage);
        try
        {
            var info = new ProcessStartInfo(MapLinks.HazardMapsUrl(
                new PlaceInput(_center, null), _edgeMeters)) { UseShellExecute = true };
            // Copies the delegate before Task.Run, so a later change to StartBrowser does not
            // affect this launch. Any failure, including building the link, shows a fixed error
            // text.
            var start = StartBrowser;
            await Task.Run(() => start(info));
        }
        catch (Exception) { ErrorText.Text = UiText.Get("MainWindowMapLinks.Text010"); ErrorText.Visibility = Visibility.Visible; }
    }
}
