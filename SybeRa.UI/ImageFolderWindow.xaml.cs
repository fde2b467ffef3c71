/*
 * Edits the paste image folder choice: the kind comes from two radio buttons, the fixed path from
 * a folder picker, and the folder name from a text box. Every handler runs inside a scope for the
 * window's own language, so its texts stay in the language the window opened with. OK builds a
 * copy of the current options and closes only when ImageFolders finds no problem with it, leaving
 * Result set.
 */
using System.IO;
using System.Windows;
using SybeRa.Core;
using Microsoft.Win32;

namespace SybeRa;

/// <summary>
/// Chooses where pasted images are written: a named folder beside the drawing,
/// or one fixed folder.
/// </summary>
public partial class ImageFolderWindow : Window
{
    /// <summary>
    /// Captured once when the window is created, so a later change of the app language does not mix
    /// languages inside it.
    /// </summary>
    internal Language ScreenLanguage { get; } = UiText.CurrentLanguage;

    private readonly PasteOptions _current;
    private readonly string _drawingPath;
    /// <summary>
    /// Starts as the current fixed folder and changes only through the folder picker; it is kept
    /// even while the beside-drawing kind is chosen.
    /// </summary>
    private string _fixedFolder;

    public ImageFolderWindow(PasteOptions current, string drawingPath)
    {
        using var screenLanguage = UiText.Use(ScreenLanguage);
        WindowLanguage.SetScreen(this, ScreenLanguage);
        InitializeComponent();
        _current = current;
        _drawingPath = drawingPath;
        _fixedFolder = current.FixedFolder;
        NameBox.Text = current.FolderName;
        (current.FolderKind == ImageFolderKind.Fixed ? FixedRadio : BesideRadio).IsChecked = true;
    }

    /// <summary>The chosen folder, or null when the window was cancelled.</summary>
    public PasteOptions? Result { get; private set; }

    private ImageFolderKind SelectedKind =>
        FixedRadio.IsChecked == true ? ImageFolderKind.Fixed : ImageFolderKind.BesideDrawing;

    private void OnKindChecked(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(ScreenLanguage);
        ErrorText.Visibility = Visibility.Collapsed;
        ShowFixedFolder();
    }

    /// <summary>Typing a name means the beside-the-file folder is wanted.</summary>
    private void OnNameFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        using var screenLanguage = UiText.Use(ScreenLanguage);
        BesideRadio.IsChecked = true;
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(ScreenLanguage);
        var pick = new OpenFolderDialog { Title = UiText.Get("ImageFolderWindowxaml.Text001") };
        // Opens at the fixed folder if it exists, otherwise at the drawing's folder when a drawing
        // path is known, otherwise at the picker's default.
        if (_fixedFolder is { Length: > 0 } && Directory.Exists(_fixedFolder)) pick.InitialDirectory = _fixedFolder;
        else if (_drawingPath is not { Length: > 0 }) { }
        else if (Path.GetDirectoryName(_drawingPath) is { Length: > 0 } drawingDir) pick.InitialDirectory = drawingDir;
        if (pick.ShowDialog(this) != true) return;
        // A picked folder also switches the choice to fixed, since only that kind uses it.
        _fixedFolder = pick.FolderName;
        FixedRadio.IsChecked = true;
        ErrorText.Visibility = Visibility.Collapsed;
        ShowFixedFolder();
    }

    private void ShowFixedFolder()
    {
        using var screenLanguage = UiText.Use(ScreenLanguage);
        var chosen = !string.IsNullOrEmpty(_fixedFolder);
        FixedLabel.Text = chosen ? _fixedFolder! : UiText.Get("ImageFolderWindowxaml.Text002");
        FixedLabel.Foreground = AerialVisuals.Brush(this, chosen ? "TextBrush" : "MutedBrush");
        FixedLabel.ToolTip = chosen ? _fixedFolder : null;
        // The other-drive note shows only for the fixed kind, and only when ImageFolders reports
        // the folder on a different drive from the drawing.
        OtherDriveNote.Visibility = SelectedKind == ImageFolderKind.Fixed
            && ImageFolders.IsOtherDrive(_drawingPath, _fixedFolder)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        using var screenLanguage = UiText.Use(ScreenLanguage);
        var kind = SelectedKind;
        // Keep the earlier name while its own box is hidden; otherwise a bad
        // name would block choosing a fixed folder that does not use it.
        var name = kind == ImageFolderKind.BesideDrawing
            || ImageFolders.FolderNameProblem(NameBox.Text) is null
                ? ImageFolders.NormalizeFolderName(NameBox.Text) : _current.FolderName;
        // The with-copy keeps every other paste option unchanged; only kind, name and fixed folder
        // come from this window.
        var chosen = _current with { FolderKind = kind, FolderName = name, FixedFolder = _fixedFolder };
        var problem = ImageFolders.ChoiceProblem(chosen);
        if (problem is not null)
        {
            // Stay open, with the problem where the dialog warned about it.
            ErrorText.Text = problem;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Result = chosen;
        // Setting DialogResult closes the modal window; closing it any other way leaves Result
        // null.
        DialogResult = true;
    }
}
