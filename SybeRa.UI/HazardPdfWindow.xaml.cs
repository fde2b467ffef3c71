/*
 * Code-behind for a WPF dialog that collects PDF export settings (background map, paper size,
 * coast inclusion, parent folder and new folder name), checks the target path, and runs an
 * asynchronous export. The constructor builds one radio button per base-map choice, restores saved
 * preferences and fills default paths. Validate then decides whether Save is enabled. SaveAsync
 * stores the preferences, creates the font off the UI thread and hands the request to
 * HazardPdfExport. While an export runs, the shared _cancellation field is non-null, so Cancel and
 * window closing cancel the export instead of closing. Once _result is set, the inputs stay
 * disabled and Open shows the output folder.
 */
using System.Windows;
using System.Windows.Controls;
using SybeRa.Core;
using System.ComponentModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SybeRa;

public partial class HazardPdfWindow
{
    private readonly FetchedImage _photo;
    private readonly HazardPhotoPlacement _placement;
    private readonly bool _pro;
    private readonly int _transparency;
    private readonly IHazardPdfTiles _tiles;
    private readonly Func<CoastOrigin, CancellationToken, Task<CoastAssessment>> _assessCoast;
    /// <summary>
    /// Captured once at construction. Every handler wraps its work in UiText.Use with this value,
    /// so text lookups use this language.
    /// </summary>
    private readonly Language _screenLanguage = UiText.CurrentLanguage;
    internal Language ScreenLanguage => _screenLanguage;
    internal Language DocumentLanguage { get; }
    internal string PhotoPlaceLabel { get; }
    internal IHazardPdfTiles TileProvider => _tiles;
    internal Func<IPdfFontSource> FontSource { get; set; }
    private readonly string _preferencePath;
    internal IHazardPdfStore Store { get; set; } = new HazardPdfFileStore();
    /// <summary>
    /// The default starts the process and disposes the returned handle at once. The property is
    /// settable, so the launch can be replaced.
    /// </summary>
    internal Action<ProcessStartInfo> StartFolder { get; set; } = static info => { using (Process.Start(info)) { } };
    /// <summary>
    /// Holds the task from the latest Save click, because OnSave does not await it.
    /// </summary>
    internal Task LastSave { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Non-null only while an export runs; Validate, OnCancel and OnClosing all check it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Stays false until the constructor has filled the boxes, so OnInput skips Validate for the
    /// TextChanged events raised while filling them.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set after a successful export or by ShowResult; while set, Validate keeps Save disabled.
    /// </summary>
    private HazardPdfResult? _result;

    public HazardPdfWindow(FetchedImage photo, HazardPhotoPlacement placement,
        bool pro, int transparency, string drawingPath, IHazardPdfTiles tiles, bool paleAllowed = true,
        Func<CoastOrigin, CancellationToken, Task<CoastAssessment>>? assessCoast = null, string? preferencePath = null,
        string? photoPlaceLabel = null, Language? documentLanguage = null)
    {
        using var _ = UiText.Use(_screenLanguage);
        // With no explicit language, the saved language preference supplies the document language.
        DocumentLanguage = documentLanguage ?? LanguagePreference.Load().Document;
        // Deferred factory: SaveAsync calls it on a worker thread.
        FontSource = () => HazardPdfFont.Create(DocumentLanguage);
        _photo = photo; _placement = placement; _pro = pro; _transparency = transparency; _tiles = tiles;
        PhotoPlaceLabel = photoPlaceLabel;
        _assessCoast = assessCoast;
        _preferencePath = preferencePath;
        WindowLanguage.SetScreen(this, _screenLanguage);
        InitializeComponent();
        var saved = HazardPdfPreference.Load(preferencePath);
        // Each choice gets its own StackPanel holding exactly one RadioButton plus an optional
        // note; Choices depends on this shape.
        foreach (var option in HazardPdfBaseMaps.Choices(photo.Source, paleAllowed))
        {
            var group = new StackPanel { Margin = new Thickness(0, 4, 0, 3) };
            group.Children.Add(new RadioButton { Content = option.Name, Tag = option.Choice, IsEnabled = option.Allowed, IsChecked = false, GroupName = "Background" });
            if (option.Note.Length > 0)
                group.Children.Add(new TextBlock { Text = option.Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 3, 0, 0) });
            BaseChoices.Children.Add(group);
        }
        (Choices.FirstOrDefault(c => c.IsEnabled && (HazardPdfBaseMap)c.Tag == saved.Background) ?? Choices[0]).IsChecked = true;
        // Index 1 means A3 and index 0 means A4; SaveAsync maps the index back the same way.
        PaperBox.SelectedIndex = saved.Paper == HazardPdfPaper.A3 ? 1 : 0;
        IncludeCoastBox.IsChecked = saved.IncludeCoast;
        IncludeCoastBox.IsEnabled = pro;
        ParentBox.Text = DefaultParent(drawingPath);
        // The date is formatted with the invariant culture, so the digits do not depend on the
        // user's locale.
        FolderBox.Text = "ハザードマップ_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        TransparencyNote.Text = UiText.Format("HazardPdfWindowxaml.Text001", transparency);
        _ready = true;
        Validate();
        Closing += OnClosing;
        // Clamps the window to the work area; Math.Max keeps MaxHeight positive even if the
        // reported height is zero.
        var usable = Math.Max(1, SystemParameters.WorkArea.Height);
        MinHeight = Math.Min(MinHeight, usable);
        MaxHeight = usable;
        Height = Math.Min(Height, usable);
    }

    /// <summary>
    /// A fully qualified drawing path yields its directory. A blank or relative path such as
    /// "plan.dwg", or any path API exception, falls back to My Documents.
    /// </summary>
    private static string DefaultParent(string drawingPath)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(drawingPath) && Path.IsPathFullyQualified(drawingPath)) return Path.GetDirectoryName(drawingPath)!;
        }
        catch (Exception) { }
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private void OnInput(object sender, TextChangedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        if (_ready) Validate();
    }
    internal void Validate()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Checks run in order and the first failure wins: non-pro mode, then a path or name error
        // (which also considers the file names of usable layers), then an existing target folder,
        // then a missing parent folder.
        var error = !_pro
            ? UiText.Get("HazardPdfWindowxaml.Text002")
            : HazardPdfNames.PathError(ParentBox.Text, FolderBox.Text,
            HazardPdfNames.Files(HazardCatalog.Layers.Where(l => l.IsUsable)).Values);
        var duplicate = false;
        if (error is null)
        {
            duplicate = Store.Exists(Path.Combine(ParentBox.Text, FolderBox.Text));
            if (duplicate) error = UiText.LocalMessage(HazardPdfNames.Duplicate);
            else if (!Directory.Exists(ParentBox.Text)) error = UiText.Get("HazardPdfWindowxaml.Text003");
        }
        ValidationText.Text = error ?? "";
        // Only the duplicate case offers the suggestion button.
        SuggestionButton.Visibility = duplicate ? Visibility.Visible : Visibility.Collapsed;
        // Save also stays off while an export runs or after one has finished.
        SaveButton.IsEnabled = error is null && _cancellation is null && _result is null;
    }

    private void OnSuggest(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Available searches for a folder name that Store reports as not existing under the
        // current parent.
        FolderBox.Text = HazardPdfNames.Available(FolderBox.Text, name => Store.Exists(Path.Combine(ParentBox.Text, name)));
    }
    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        try
        {
            // If the dialog throws, an error message is shown instead of the exception
            // propagating.
            var dialog = new OpenFolderDialog { Title = UiText.Get("HazardPdfWindowxaml.Text004"), InitialDirectory = ParentBox.Text };
            if (dialog.ShowDialog(this) == true) ParentBox.Text = dialog.FolderName;
        }
        catch (Exception) { ErrorText.Text = UiText.Get("HazardPdfWindowxaml.Text005"); }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        LastSave = SaveAsync();
    }
    internal async Task SaveAsync()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Validation runs again because the target folder may have appeared since the last edit;
        // this also blocks a second save while one is running.
        Validate();
        if (!SaveButton.IsEnabled) return;
        // The outer finally disposes this source only after the inner finally has cleared
        // _cancellation.
        var cancellation = new CancellationTokenSource();
        try
        {
            _cancellation = cancellation;
            Inputs.IsEnabled = false;
            SaveButton.IsEnabled = false;
            CancelButton.Content = UiText.Get("HazardPdfWindowxaml.Text006");
            ErrorText.Text = "";
            // The constructor checks one button, so exactly one should be checked here.
            var selected = Choices.Single(c => c.IsChecked == true);
            var request = new HazardPdfRequest(_pro, _photo, _placement, (HazardPdfBaseMap)selected.Tag,
                PaperBox.SelectedIndex == 1 ? HazardPdfPaper.A3 : HazardPdfPaper.A4, _transparency,
                ParentBox.Text, FolderBox.Text, DateTimeOffset.Now) { IncludeCoast = IncludeCoastBox.IsChecked == true,
                PhotoPlaceLabel = PhotoPlaceLabel, DocumentLanguage = DocumentLanguage };
            // Preferences are saved before the export, so they persist even if the export fails or
            // is cancelled.
            HazardPdfPreference.Save(new(request.Background, request.Paper, request.IncludeCoast), _preferencePath);
            try
            {
                ProgressText.Text = UiText.Get("HazardPdfWindowxaml.Text007");
                // The token only prevents font creation from starting if cancellation has already
                // been requested.
                var font = await Task.Run(FontSource, cancellation.Token);
                // Progress is created on the UI thread, so its callback updates ProgressText on
                // that thread.
                _result = await HazardPdfExport.SaveAsync(request, _tiles, font, HazardLegends.Read, Store,
                    new Progress<string>(text => ProgressText.Text = text), cancellation.Token, _assessCoast);
                ProgressText.Text = UiText.Get("HazardPdfWindowxaml.Text008");
                ResultText.Text = _result.Text;
                OpenButton.Visibility = Visibility.Visible;
                // Returning still runs the finally block; because _result is non-null, the inputs
                // stay disabled.
                return;
            }
            catch (OperationCanceledException) { ProgressText.Text = UiText.Get("HazardPdfWindowxaml.Text009"); }
            catch (ServerException ex) { ErrorText.Text = ServerMessageText.For(ex); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                       || (ex is IOException && ex.Message == HazardPdfNames.Duplicate))
            { ErrorText.Text = UiText.LocalMessage(ex); }
            catch (Exception) { ErrorText.Text = UiText.Get("HazardPdfWindowxaml.Text010"); }
            finally
            {
                _cancellation = null;
                // After a failure or cancellation the inputs are enabled again, so the user can
                // retry.
                Inputs.IsEnabled = _result is null;
                CancelButton.Content = UiText.Get("ImportScreenText.Text055");
                Validate();
            }
        }
        finally { if (cancellation is not null) cancellation.Dispose(); }
    }

    /// <summary>
    /// A new array is built on each access, in panel order, one button per panel.
    /// </summary>
    internal IReadOnlyList<RadioButton> Choices => BaseChoices.Children.OfType<StackPanel>()
        .Select(p => p.Children.OfType<RadioButton>().Single()).ToArray();

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        if (_cancellation is not null) _cancellation.Cancel();
        else Close();
    }

    /// <summary>
    /// While an export runs, the close is vetoed and the export cancelled; the user must close
    /// again once it stops.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        if (_cancellation is null) return;
        _cancellation.Cancel();
        e.Cancel = true;
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        await OpenFolderAsync();
    }
    internal async Task OpenFolderAsync()
    {
        using var _ = UiText.Use(_screenLanguage);
        if (_result is null) return;
        // The folder is passed through ArgumentList, so a path containing spaces arrives as one
        // argument.
        var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
        info.ArgumentList.Add(_result.Folder);
        // The launch runs off the UI thread; any failure shows a message instead of throwing.
        try { await Task.Run(() => StartFolder(info)); }
        catch (Exception) { ErrorText.Text = UiText.Get("HazardPdfWindowxaml.Text012"); }
    }

    /// <summary>
    /// Puts the window into the finished state without running an export; the following Validate
    /// call disables Save.
    /// </summary>
    internal void ShowResult(HazardPdfResult result)
    {
        using var _ = UiText.Use(_screenLanguage);
        _result = result;
        ProgressText.Text = UiText.Get("HazardPdfWindowxaml.Text008");
        ResultText.Text = result.Text;
        OpenButton.Visibility = Visibility.Visible;
        Validate();
    }
}
