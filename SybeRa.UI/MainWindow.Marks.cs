using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SybeRa.Core;

namespace SybeRa;

/// <summary>The main window</summary>
public partial class MainWindow : Window
{
    /// <summary>Draw the ground choice at 1:1: squares at its true coordinates, and the pick marker while
    /// the sample point is being placed</summary>
    private void DrawGroundPoints()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (_ground is not { } ground)
        {
            return;
        }
        foreach (var point in ground.Points)
        {
            var at = ToCanvas(new Point(point.X, point.Y));
            // A 9 by 9 square turned 45 degrees about its own centre (4.5, 4.5) draws as a
            // diamond; shifting it by 4.5 both ways centres it on the point.
            var marker = new Rectangle { Width = 9, Height = 9, Stroke = Brushes.Black, StrokeThickness = 1.5, Fill = GroundBrush,
                RenderTransform = new RotateTransform(45, 4.5, 4.5) };
            Canvas.SetLeft(marker, at.X - 4.5);
            Canvas.SetTop(marker, at.Y - 4.5);
            Overlay.Children.Add(marker);

            if (_mode == PickMode.Ground)
            {
                var caption = new TextBlock
                {
                    Text = UiText.Get("MainWindowxaml.Text050"),
                    Foreground = GroundBrush,
                    FontWeight = FontWeights.Bold,
                };
                Canvas.SetLeft(caption, at.X + 8);
                Canvas.SetTop(caption, at.Y - 8);
                Overlay.Children.Add(caption);
            }
        }
    }

    /// <summary>Draw the roof points and the building extremes at 1:1: a mark at each and a label placed
    /// where there is room for it. A label that finds no room is left out and the mark stays.</summary>
    private void DrawRoofPoints()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        _roofLabelBoxes.Clear();
        _extremeLabelBoxes.Clear();
        var marks = new List<(Point At, Brush Brush, Border Label, double AbbreviatedWidth, string Text, bool Outside)>();
        var nearOnly = new List<bool>();
        // One slope per face; the picked points themselves stay in the list
        var drawnRoofPoints = _image is not null
            ? RoofFaces.SlopeOncePerFace(_image, _roofPoints, _headingDeg, _frame, _ground?.Points?.Count > 0)
            : (IReadOnlyList<RoofPoint>)_roofPoints;
        for (var index = 0; index < drawnRoofPoints.Count; index++)
        {
            var point = drawnRoofPoints[index];

            // The picked point is read from _roofPoints at the same index as the drawn one, so the
            // drawn list must hold the same points in the same order and never be longer.
            var absence = _image is null ? null : RoofSlopeAbsence.AtPoint(_image, _roofPoints[index], _ground is not null);
            var (heightOnly, sameFace) = RoofHeightText.PointLabelMode(_roofPoints[index], point, _roofPoints.Count, absence);
            nearOnly.Add(heightOnly);
            var inFrame = _frame is null || RoofHeights.InFrame(point, _imageWidthPx, _imageHeightPx, _headingDeg, _frame);

            // A point outside the displayed crop gets its own brush and says so in its label
            var markBrush = inFrame ? RoofBrush : RoofOutsideBrush;
            var labelText = RoofHeightText.PreviewLabel(point.HeightM, point.Slope, _roofLabelStyle, sameFace, absence,
                _roofPoints.Count)
                + (inFrame ? "" : UiText.Get("MainWindowxaml.Text051"));
            var label = new Border
            {
                Background = RoofLabelBackground,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 1, 4, 1),
                Child = LabelText(labelText, markBrush),
            };
            // Measured with unlimited room, so DesiredSize is the label's natural one-line size
            // before it is in the tree; the layout below works from that size.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label without the outside note, measured for when there is no room for the full one
            var abbreviatedLabel = RoofHeightText.PreviewLabel(point.HeightM, point.Slope, _roofLabelStyle, sameFace, absence,
                _roofPoints.Count);
            // Only labels outside the frame have a shorter form; zero stands for "no shorter
            // form".
            var abbreviatedWidth = 0.0;
            if (inFrame == false)
            {
                // Same padding and no background, so the measured width matches what the shortened
                // label would take.
                var shorter = new Border { Padding = label.Padding, Child = LabelText(abbreviatedLabel, markBrush) };
                shorter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                abbreviatedWidth = shorter.DesiredSize.Width;
            }
            // The entry keeps the shortened text, which is swapped in only if the layout shortens
            // this label.
            marks.Add((ToCanvas(new Point(point.X, point.Y)), markBrush, label, abbreviatedWidth, abbreviatedLabel, inFrame == false));
        }

        // Roof points come first in marks and extremes after them; indices from roofCount on map
        // into extremeKinds at index - roofCount.
        var roofCount = marks.Count;
        var extremes = CurrentExtremes();
        var extremeKinds = new List<RoofMarkKind>();
        foreach (var group in extremes)
        {
            // Each group adds two marks, highest then lowest, matching the two entries added to
            // extremeKinds.
            foreach (var (extreme, kind) in new[] { (group.Highest, RoofMarkKind.Highest), (group.Lowest, RoofMarkKind.Lowest) })
            {
                // The group's name is shown only when there is more than one group.
                var text = RoofExtremeText.Label(kind, extreme.HeightM, extremes.Count > 1 ? group.Name : null);
                var label = new Border
                {
                    Background = RoofLabelBackground,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 1, 4, 1),
                    Child = LabelText(text, ExtremeBrush),
                    Tag = RoofExtremeLabelTag,
                };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                marks.Add((ToCanvas(new Point(extreme.X, extreme.Y)), ExtremeBrush, label, 0, text, false));
                // nearOnly must stay index-aligned with marks, since the layout reads both by
                // position.
                nearOnly.Add(false);
                extremeKinds.Add(kind);
            }
        }

        // Labels are kept below the hint panel. At least 32 is reserved, so an unmeasured panel
        // still pushes them down: margin 10 and height 20 give 10 + 32 + 2 = 44.
        var hintBottom = HintPanel.Visibility == Visibility.Visible ? HintPanel.Margin.Top + Math.Max(HintPanel.ActualHeight, 32) + 2 : 0;

        // Each mark's 10 by 10 box around its point is an obstacle, so no label covers a mark.
        var markBoxes = marks.Select(item => new LabelBox(item.At.X - 5, item.At.Y - 5, 10, 10)).ToList();
        // The corner panel counts as an obstacle only once laid out and showing a panel. Its top
        // is taken from the bottom margin, with 2 pixels of room on each side.
        if (CornerPanel.ActualHeight > 0 && (LegendPanel.Visibility == Visibility.Visible || StatusPanel.Visibility == Visibility.Visible))
        {
            markBoxes.Add(new LabelBox(
                CornerPanel.Margin.Left - 2,
                PreviewCanvas.ActualHeight - CornerPanel.Margin.Bottom - CornerPanel.ActualHeight - 2,
                CornerPanel.ActualWidth + 4,
                CornerPanel.ActualHeight + 4));
        }

        // placed comes back in the same order as marks and is read by the same index below.
        var placed = RoofLabelLayout.Place(
            marks.Select(item => (item.At.X, item.At.Y, item.Label.DesiredSize.Width, item.Label.DesiredSize.Height)).ToArray(),
            // Above the mark and just right of it
            offsetX: 2,
            offsetY: -(marks.Count > 0 ? marks.Max(item => item.Label.DesiredSize.Height) : 17) - 5,
            gap: 8,
            obstacles: markBoxes.ToArray(),
            bounds: new LabelBox(0, hintBottom, PreviewCanvas.ActualWidth, Math.Max(0, PreviewCanvas.ActualHeight - hintBottom)),
            shortWidths: marks.Select(item => item.AbbreviatedWidth).ToArray(),
            // Points outside the frame are placed after the others
            later: marks.Select(item => item.Outside).ToArray(),
            // Labels may be squeezed only while there are not too many of them
            shelf: nearOnly.Count(near => near == false) <= RoofHeights.LabelShelfMaxPoints,
            // A label that names its point stays beside it
            nearOnly: nearOnly);

        for (var index = 0; index < marks.Count; index++)
        {
            var (at, brush, label, _, text, outside) = marks[index];
            var box = placed[index].Box;

            // For extremes the stored text is the full text, so shortening leaves it unchanged.
            if (placed[index].Shortened)
            {
                ((TextBlock)label.Child).Text = text;
            }
            var kind = index < roofCount ? RoofMarkKind.Point : extremeKinds[index - roofCount];

            if (placed[index].Hidden || ShowsHeightLabels == false)
            {
                // the marks stay, the numbers go
                AddPointMark(at, brush, kind);
                continue;
            }

            if (placed[index].Moved)
            {
                // a leader line from the point to its moved label
                Overlay.Children.Add(new Line { X1 = at.X, Y1 = at.Y, X2 = box.Left, Y2 = box.Top + box.Height / 2, Stroke = brush, StrokeThickness = 1 });
            }
            AddPointMark(at, brush, kind);
            Canvas.SetLeft(label, box.Left);
            Canvas.SetTop(label, box.Top);
            Overlay.Children.Add(label);
            (index < roofCount ? _roofLabelBoxes : _extremeLabelBoxes).Add(box);
        }
    }

    /// <summary>Draw one height's mark: a circle at a roof point, a triangle at a building extreme - the two
    /// shapes say what each one IS, without reading a word.</summary>
    private void AddPointMark(Point at, Brush brush, RoofMarkKind kind)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (kind == RoofMarkKind.Point)
        {
            var dot = new Ellipse { Width = 10, Height = 10, Stroke = Brushes.Black, StrokeThickness = 1.5, Fill = brush };
            Canvas.SetLeft(dot, at.X - 5);
            Canvas.SetTop(dot, at.Y - 5);
            Overlay.Children.Add(dot);
            return;
        }

        // The triangle sits on its point: pointing up for the highest, down for the lowest
        var side = kind == RoofMarkKind.Highest ? -7 : 7;
        var triangle = new System.Windows.Shapes.Polygon
        {
            Points = new PointCollection { new(0, side), new(6.5, -side * 0.6), new(-6.5, -side * 0.6) },
            Stroke = Brushes.Black, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round,
            Fill = brush,
            Tag = kind == RoofMarkKind.Highest ? RoofExtremeHighestTag : RoofExtremeLowestTag,
        };
        // The polygon's coordinates are relative to the point itself, not to a corner.
        Canvas.SetLeft(triangle, at.X);
        Canvas.SetTop(triangle, at.Y);
        Overlay.Children.Add(triangle);
    }

    internal IReadOnlyList<LabelBox> ExtremeLabelBoxes => _extremeLabelBoxes;

    private TextBlock LabelText(string text, Brush brush)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        return new TextBlock
        {
            Text = text,
            Foreground = brush,
            FontWeight = FontWeights.Bold,
            FontFamily = FontFamily,
            FontSize = PreviewLabelFontSize,
            FontStyle = FontStyle,
            FontStretch = FontStretch
        };
    }

    /// <summary>The live preview image's drawn size.</summary>
    internal Size PreviewSize => new(PreviewCanvas.ActualWidth, PreviewCanvas.ActualHeight);

    internal IReadOnlyList<LabelBox> RoofLabelBoxes => _roofLabelBoxes;

    /// <summary>How prompts (cache wipe, "connect before filling") are answered when no window will ever be
    /// open to ask. Left null, the dialog appears; set, it answers instead.</summary>
    internal Func<string, bool>? ConfirmOverride { get; set; }
    internal Func<FetchedImage, IReadOnlyList<FetchedImage>, PixelRect?, FetchedImage>? MergeOverride { get; set; }

    private IReadOnlyList<FetchedImage> HeldTiles()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Held tiles count only while they belong to the very image object on screen; once another
        // image is shown, they count as none.
        return _heldFor is not null && ReferenceEquals(_heldFor, _image) ? _heldTiles : [];
    }

    /// <summary>Held tiles WITH a place: what the merge can paste, be pasted INTO, and count as skipped pixels.
    /// Tiles without a position are left out.</summary>
    private IReadOnlyList<HeldTile> PlaceableHeldTiles()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // An image without a position has nothing for held tiles to be placed against
        if (_image is null || FillPlanner.HasPosition(_image) == false)
        {
            return [];
        }
        // In-memory tiles come first, then cached ones; each HeldTile carries one of the two and
        // null for the other.
        var inMemory = HeldTiles().Where(FillPlanner.HasPosition).ToArray();
        return inMemory.Select(tile => new HeldTile(tile, null))
            .Concat(CachedHeldTiles(inMemory).Select(tile => new HeldTile(null, tile)))
            .ToArray();
    }

    private IReadOnlyList<CachedTile> CachedHeldTiles(IReadOnlyList<FetchedImage> memory)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        if (_cache is null || _image is null || _frame is null)
        {
            return [];
        }
        // Cache ids of tiles already in memory are excluded, so one tile is never offered twice.
        // Tiles without a cache id are dropped from the set.
        var exclude = new HashSet<string>(memory.Select(tile => tile.CacheId).OfType<string>(), StringComparer.Ordinal);
        // Tiles the merge already refused are not offered again
        exclude.UnionWith(_unusableCacheIds);
        var canvas = FillPlanner.FrameCanvas(_frame, _imageWidthPx, _imageHeightPx, _headingDeg);
        // The origins are read without a null check, so the image must have both set when this
        // runs.
        var originE = _image.OriginEastingM!.Value;
        var originN = _image.OriginNorthingM!.Value;
        var pixel = _image.PixelSizeM;
        bool Overlaps(CachedTile tile)
        {
            // A cached tile without a position cannot be placed against the image
            if (tile.Request.Source == ImagerySource.Gsi || exclude.Contains(tile.Id)
                || tile.OriginEastingM is not { } east || tile.OriginNorthingM is not { } north)
            {
                return false;
            }
            // Easting grows to the right, but northing grows up while pixel rows grow down, hence
            // the reversed subtraction. A tile 30 m east and 20 m south of the origin at 0.5 m
            // pixels lands at (60, 40).
            var x = (int)Math.Round((east - originE) / pixel);
            var y = (int)Math.Round((originN - north) / pixel);
            var rect = new PixelRect(x, y, tile.WidthPx, tile.HeightPx);
            return PixelRect.Intersect(rect, canvas) is not null;
        }
        return _cache.Tiles().Where(Overlaps).ToArray();
    }

    private IReadOnlyList<PixelRect> HeldRects(IReadOnlyList<HeldTile> tiles)
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // Same metre-to-pixel conversion as in CachedHeldTiles, so planned rectangles agree with
        // the overlap test.
        return tiles.Select(tile => new PixelRect(
            (int)Math.Round((tile.OriginEastingM - _image!.OriginEastingM!.Value) / _image.PixelSizeM),
            (int)Math.Round((_image.OriginNorthingM!.Value - tile.OriginNorthingM) / _image.PixelSizeM),
            tile.WidthPx, tile.HeightPx)).ToArray();
    }

    /// <summary>The fill plan for the current image, heading and frame, given the held tiles that could be
    /// pasted in. The plan is kept until one of those, or the cache, changes.</summary>
    internal FillPlan? CurrentFillPlan()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // No plan for this source, or before the bitmap and the frame exist.
        if (_image is null || _image.Source == ImagerySource.Gsi || _bitmap is null || _frame is null)
        {
            return null;
        }
        var tiles = PlaceableHeldTiles();
        // Keyed on the cache's version as well as the count: evicting one tile and storing another keeps the
        // count the same
        var cacheFingerprint = _cache?.Version ?? 0;
        var key = (_image, _headingDeg, _frame, (tiles.Count, cacheFingerprint));
        // The image is compared by reference, so a different image object replans even if it holds
        // equal data.
        if (ReferenceEquals(_fillPlanFor.Item1, _image) == false || _fillPlanFor.Item2 != _headingDeg || _fillPlanFor.Item3 != _frame
            || _fillPlanFor.Item4 != (tiles.Count, cacheFingerprint) || _fillPlan is null)
        {
            _fillPlan = FillPlanner.Plan(_image, _imageWidthPx, _imageHeightPx, _headingDeg, _frame, HeldRects(tiles));
            _fillPlanFor = key;
        }
        return _fillPlan;
    }

    private void RefreshFill()
    {
        using var screenLanguage = UiText.Use(_screenLanguage);
        // This source has nothing to fill: a fill would paste imagery behind the picture it is meant to cover
        if (_image?.Source == ImagerySource.Gsi)
        {
            // Unlike the no-plan case, the button stays visible but disabled, and the note says
            // why.
            _fillPlan = null;
            FillButton.Visibility = Visibility.Visible;
            FillButton.IsEnabled = false;
            FillButton.Content = UiText.Get("MainWindowxaml.Text054");
            FillNote.Visibility = Visibility.Visible;
            FillNote.Text = ImagerySelection.NoFill;
            return;
        }
        var plan = CurrentFillPlan();
        if (plan is null)
        {
            _fillPlan = null;
            FillButton.Visibility = Visibility.Collapsed;
            FillNote.Visibility = Visibility.Collapsed;
            FillButton.IsEnabled = false;
            return;
        }
        var heldOnly = plan.HeldOnly;
        FillButton.Visibility = Visibility.Visible;
        FillNote.Visibility = Visibility.Visible;
        FillButton.Content = plan.CanFill ? UiText.Format("MainWindowxaml.Text055", plan.Count)
            : heldOnly ? UiText.Get("MainWindowxaml.Text056")
            : UiText.Get("MainWindowxaml.Text054");
        // Held tiles alone still allow a click even when the plan itself cannot fill.
        FillButton.IsEnabled = _busy == false && (plan.CanFill || heldOnly);
        // A refused plan states its own reason
        FillNote.Text = plan.RefuseReason is not null ? RefusalFor(plan.RefuseReason) : plan.CanFill
            ? (plan.UsesHeld ? UiText.Format("MainWindowxaml.Text057", plan.Count) : UiText.Format("MainWindowxaml.Text058", plan.Count))
            : heldOnly ? UiText.Get("MainWindowxaml.Text059")
            : UiText.Get("MainWindowxaml.Text060");
    }

    /// <summary>The fill note for a refused plan: that nothing is filled, and why.</summary>
    private static string RefusalFor(string reason) => UiText.Format("MainWindowxaml.Text145", reason);

    /// <summary>
    /// async void: no caller awaits this, so any failure must be caught here or it is lost; only
    /// the exception's type name is shown.
    /// </summary>
    private async void OnFillClick(object sender, RoutedEventArgs e)
    {
        using var languageScope = UiText.Use(_screenLanguage);
        try
        {
            await FillAsync();
        }
        catch (Exception caught)
        {
            // Any failure - a refused plan included - must leave a stated result
            ShowError(UiText.Format("MainWindowxaml.Text061", caught.GetType().Name));
        }
    }
}
