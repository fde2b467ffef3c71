/*
 * Holds the window's shared static colours and brushes, built once when the class is initialised,
 * along with a fixed input quiet span and a record pairing an imagery source with a label. One
 * palette of face colours feeds two parallel brush arrays, so index i in the fills and in the
 * strokes refers to the same hue.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using SybeRa.Core;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfListBox = System.Windows.Controls.ListBox;

namespace SybeRa;

public partial class MainWindow : Window
{
    internal static readonly TimeSpan GsiInputQuietTime = TimeSpan.FromMilliseconds(800);

    private static readonly Brush FrameBrush = Frozen(Color.FromRgb(239, 154, 92));
    private static readonly Brush PointBrush = Frozen(Color.FromRgb(34, 197, 94));
    private static readonly Brush RoofBrush = Frozen(Color.FromRgb(0xFF, 0xE5, 0x78));
    private static readonly Brush RoofOutsideBrush = Frozen(Color.FromRgb(0x9C, 0xA3, 0xAF));
    /// <summary>
    /// Alpha 0xF0 is 240 of 255, so label backgrounds are nearly opaque.
    /// </summary>
    private static readonly Brush RoofLabelBackground = Frozen(Color.FromArgb(0xF0, 0x23, 0x32, 0x3B));
    private static readonly Brush GroundBrush = Frozen(Color.FromRgb(0x4C, 0xDE, 0xEA));
    private static readonly Color[] FaceColors =
    [
        Color.FromRgb(59, 130, 246),
        Color.FromRgb(77, 154, 42),
        Color.FromRgb(139, 92, 246),
        Color.FromRgb(13, 148, 136),
        Color.FromRgb(160, 76, 176),
        Color.FromRgb(100, 116, 139)
    ];
    /// <summary>
    /// This must stay below FaceColors, because static initialisers in one file run in text order
    /// and FaceColors would otherwise still be null here.
    /// </summary>
    private static readonly Brush[] FaceFills =
        FaceColors.Select(color => Frozen(Color.FromArgb(FaceFillAlpha, color.R, color.G, color.B))).ToArray();
    private static readonly Brush[] FaceStrokes = FaceColors.Select(Frozen).ToArray();
    private static readonly Brush OtherFaceBrush = Frozen(Colors.White);
    /// <summary>
    /// Alpha 176 of 255 gives a shadow about 69% opaque.
    /// </summary>
    private static readonly Brush OtherFaceShadow = Frozen(Color.FromArgb(176, 17, 24, 39));
    private static readonly Brush ExtremeBrush = Frozen(Colors.White);

    /// <summary>A data source the designer may choose between.</summary>
    private sealed record SourceChoice(ImagerySource Source, string Label);

}
