using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SybeRa.Core;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SybeRa;

public partial class MainWindow : Window
{
    // ----- labels and heading -----

    private void RefreshLabels()
    {
        using var _i = UiText.Use(_screenLanguage);
        RefreshUsageLabels();
        HeadingLabel.Text = UiText.Format("MainWindowxaml.Text030", _headingDeg);
        // Written with the invariant culture and two decimals, matching the invariant parse in
        // ApplyAngle.
        AngleBox.Text = _headingDeg.ToString("F2", CultureInfo.InvariantCulture);
        RefreshNorthOffsets();
        RefreshRoof();
        RefreshCacheUi();
        RefreshChrome();
        // The labels below need an open picture.
        if (_image == null || _bitmap == null) return;

        var gsi = _image.Source == ImagerySource.Gsi;
        SourceLabel.Text = gsi
            ? UiText.Format("Source.GsiAttribution", _image.Attribution)
            : UiText.Format("MainWindowxaml.Text031", _image.Attribution);
        GsiDateLabel.Visibility = gsi ? Visibility.Visible : Visibility.Collapsed;
        GsiDateLabel.Text = gsi ? UiText.Get("MainWindowxaml.Text032") + ImageryDates.Display(_image.ImageryDate) : "";
        CenterLabel.Text = UiText.Format("MainWindowxaml.Text033", _image.Center);
        // Size in metres is pixels times metres per pixel; the second part is centimetres per
        // pixel, e.g. 0.05 m/px shows 5.
        RangeLabel.Text = UiText.Format("MainWindowxaml.Text034", _imageWidthPx * _image.PixelSizeM, _imageHeightPx * _image.PixelSizeM)
                          + UiText.Format("MainWindowxaml.Text035", _image.PixelSizeM * 100.0);
        QualityLabel.Text = UiText.Get("MainWindowxaml.Text036") + (_image.ImageryQuality switch
        {
            "HIGH" => UiText.Get("MainWindowxaml.Text037"),
            "MEDIUM" => UiText.Get("MainWindowxaml.Text038"),
            "BASE" => UiText.Get("MainWindowxaml.Text039"),
            _ => "-"
        });
        // GSI pictures replace the quality text with a fixed one.
        if (gsi) QualityLabel.Text = UiText.Get("MainWindowxaml.Text040");
    }

    // A new heading resets the crop frame to the whole picture at that angle.
    private void SetHeading(double headingDeg)
    {
        using var _i = UiText.Use(_screenLanguage);
        // Heading changes are ignored while busy.
        if (_busy) return;
        if (_mode != PickMode.None) ExitPickMode();
        _headingDeg = ImageGeometry.NormalizeHeadingDeg(headingDeg);
        // A drag in hand is ended before the frame is replaced; otherwise its next move would
        // rebuild the frame from the old drag start.
        FinishFrameDrag();
        // No picture, no frame.
        _frame = _bitmap == null ? null : CropFrame.Full(_imageWidthPx, _imageHeightPx, _headingDeg);
        RefreshLabels();
        Redraw();
    }

    private void OnPlus90(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        SetHeading(_headingDeg + 90);
    }

    private void OnMinus90(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        SetHeading(_headingDeg - 90);
    }

    private void OnPlus180(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        SetHeading(_headingDeg + 180);
    }

    private void OnResetHeading(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        SetHeading(0);
    }

    private void OnApplyAngle(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        ApplyAngle();
    }

    private void OnAngleKeyDown(object sender, KeyEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ApplyAngle();
        }
    }

    // The typed angle, full-width digits accepted.
    private void ApplyAngle()
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_busy) return;
        // FormKC turns full-width digits, signs and points into ASCII. IsFinite rejects "NaN" and
        // "Infinity", which the invariant parse accepts.
        if (!double.TryParse(AngleBox.Text.Normalize(NormalizationForm.FormKC).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var angle) || !double.IsFinite(angle))
        {
            ShowError(UiText.Get("MainWindowxaml.Text041"));
            return;
        }
        ExitPickMode();
        StatusText.Text = "";
        SetHeading(angle);
    }

    // ----- pick modes -----

    private void OnLevelToggle(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (LevelButton.IsChecked == true)
        {
            EnterPickMode(PickMode.Level, ImportText.LevelHintStart);
            return;
        }
        ExitPickMode();
    }

    private void OnRecenterToggle(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (RecenterButton.IsChecked == true)
        {
            EnterPickMode(PickMode.Recenter, IsGsi ? UiText.Get("MainWindowxaml.Text042") : FetchWording.RecenterNote(SelectedRange));
            return;
        }
        ExitPickMode();
    }

    private void EnterPickMode(PickMode mode, string hint)
    {
        using var _i = UiText.Use(_screenLanguage);
        // The toggle has already checked itself on click, so every mode button is unchecked again.
        if (_bitmap == null || _busy)
        {
            LevelButton.IsChecked = false;
            RecenterButton.IsChecked = false;
            RoofButton.IsChecked = false;
            GroundButton.IsChecked = false;
            ShowError(UiText.Format("MainWindowxaml.Text043", FetchWording.FetchButtonName));
            return;
        }
        // A frame drag ends first; grips only respond with no mode armed.
        FinishFrameDrag();
        ShowStep(StepOf(mode));
        _mode = mode;
        _pointA = _pointB = null;
        LevelButton.IsChecked = mode == PickMode.Level;
        RecenterButton.IsChecked = mode == PickMode.Recenter;
        RoofButton.IsChecked = mode == PickMode.Roof;
        GroundButton.IsChecked = mode == PickMode.Ground;
        PreviewCanvas.Cursor = IdleCursor;
        HintText.Text = hint;
        StatusText.Text = "";
        Redraw();
    }

    private void ExitPickMode()
    {
        using var _i = UiText.Use(_screenLanguage);
        LeaveMode();
        Redraw();
    }

    private void LeaveMode()
    {
        using var _i = UiText.Use(_screenLanguage);
        _mode = PickMode.None;
        _pointA = _pointB = null;
        LevelButton.IsChecked = false;
        RecenterButton.IsChecked = false;
        RoofButton.IsChecked = false;
        GroundButton.IsChecked = false;
        PreviewCanvas.Cursor = IdleCursor;
        HintText.Text = DefaultHint;
    }

    /// <summary>
    /// Esc: answers an open question with Cancel, else closes an open overlay, else leaves
    /// an armed pick mode. Does nothing while one of the drop-downs is open.
    /// </summary>
    internal bool EscapePressed()
    {
        using var _i = UiText.Use(_screenLanguage);
        // Returning false leaves Esc unhandled, so the open drop-down closes itself.
        if (RangeListOpen) return false;
        // One Esc does one thing, in this order: confirm, then overlay, then pick mode.
        if (_confirm != null) { FinishConfirm(false); return true; }
        if (_overlay != OverlayKind.None) { CloseOverlay(); return true; }
        if (_mode == PickMode.None) return false;
        ExitPickMode();
        return true;
    }

    /// <summary>When set, used instead of asking the drop-downs whether one is open.</summary>
    internal bool? RangeListOpenOverride { get; set; }

    private bool RangeListOpen =>
        RangeListOpenOverride
        ?? (SourceBox.IsDropDownOpen || GsiLayerBox.IsDropDownOpen || RangeBox.IsDropDownOpen ||
            RoofLabelBox.IsDropDownOpen || NorthSymbolBox.IsDropDownOpen || ScreenLanguageBox.IsDropDownOpen || DocumentLanguageBox.IsDropDownOpen);

    /// <summary>One Esc key down; a repeated key down is swallowed without acting again.</summary>
    internal bool EscapeKeyDown(bool isRepeat) { using var _i = UiText.Use(_screenLanguage); return isRepeat || EscapePressed(); }

    /// <summary>Every Esc key down, tunnelling first so a focused control cannot swallow it.</summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (e.Key == Key.Escape && EscapeKeyDown(e.IsRepeat)) e.Handled = true;
    }

    /// <summary>
    /// Picking a point reads as a cross hair; with no mode armed it is the ordinary arrow.
    /// </summary>
    private Cursor IdleCursor => _mode != PickMode.None ? Cursors.Cross : Cursors.Arrow;

    // ----- picking a point on the picture -----

    // Where a press landed, in image pixels, if a picture exists and the viewport is ready.
    private bool TryToImagePoint(Point canvasPoint, out Point imagePoint)
    {
        using var _i = UiText.Use(_screenLanguage);
        imagePoint = default;
        if (_bitmap == null || !_view.IsReady) return false;
        var v = _view.ToImage(new ViewPoint(canvasPoint.X, canvasPoint.Y));
        // Clamped to the picture, so a press just outside it picks the nearest edge point.
        imagePoint = new Point(Math.Clamp(v.X, 0, _imageWidthPx),
                               Math.Clamp(v.Y, 0, _imageHeightPx));
        return true;
    }

    private async void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        try
        {
            // The press time is recorded even when the press is then ignored.
            _lastPressTick = TickNow();
            // An open overlay hides the picture; nothing beneath it may move.
            if (Covered) return;
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (e.ClickCount >= 2) { ShowWhole(); return; }   // double-click shows the whole picture
                // A single middle press drags the image around.
                BeginPan(PointerOn(e)); return;
            }
            // A right click removes a roof or ground point.
            if (e.ChangedButton == MouseButton.Right && _mode == PickMode.Roof) { RemoveRoofPointAt(PointerOn(e)); return; }
            if (e.ChangedButton == MouseButton.Right && _mode == PickMode.Ground) { RemoveGroundPointAt(PointerOn(e)); return; }
            if (e.ChangedButton != MouseButton.Left) return;
            if (_mode == PickMode.None) { LeftPressed(PointerOn(e)); return; }

            if (_mode == PickMode.Roof) { RoofPressed(PointerOn(e)); return; }
            if (_mode == PickMode.Ground) { GroundPressed(PointerOn(e)); return; }
            // Level and recenter need a point on the picture; roof and ground presses do their own
            // checks.
            if (_busy || !TryToImagePoint(PointerOn(e), out var picked)) return;

            if (_mode == PickMode.Level)
            {
                PlaceLevelPoint(picked);
                return;
            }

            // The only mode left here is Recenter.
            await RecenterAsync(picked);
        }
        catch (Exception ex)
        {
            // async void: an escaping exception would reach the dispatcher, so it is shown here
            // instead.
            ShowError(UiText.Format("MainWindowxaml.Text044", ex.GetType().Name));
        }
    }

    /// <summary>
    /// Scrolling over the picture zooms it in or out around the cursor.
    /// </summary>
    private void OnPreviewWheel(object sender, MouseWheelEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_bitmap == null || Covered) return;
        e.Handled = true;
        // No zoom while an edge is being dragged.
        if (_dragGrip != null) return;
        var p = PointerOn(e);
        // One wheel notch (delta 120) is one zoom step; a delta of 240 is two.
        if (_view.ZoomAt(p.X, p.Y, e.Delta / 120.0)) Redraw();
    }

    private void OnFitClick(object sender, RoutedEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        ShowWhole();
    }

    /// <summary>Back to the whole picture.</summary>
    private void ShowWhole()
    {
        using var _i = UiText.Use(_screenLanguage);
        _view.Reset();
        Redraw();
    }

    // A pan, tracked on mouse moves between the press and its release.
    private void BeginPan(Point at)
    {
        using var _i = UiText.Use(_screenLanguage);
        // At the fitted view there is nothing to pan.
        if (_bitmap == null || (!_view.IsZoomed && !_view.IsZoomedOut)) return;
        _panFrom = at;
        PreviewCanvas.Cursor = Cursors.SizeAll;
        // Captured so moves and the release still arrive when the pointer leaves the canvas.
        PreviewCanvas.CaptureMouse();
    }

    private void EndPan()
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_panFrom == null) return;
        _panFrom = null;
        PreviewCanvas.Cursor = IdleCursor;
        PreviewCanvas.ReleaseMouseCapture();
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e) { using var _i = UiText.Use(_screenLanguage); PointerReleased(); }

    /// <summary>The press is over: a frame edge in hand is let go and a pan ends.</summary>
    internal void PointerReleased()
    {
        using var _i = UiText.Use(_screenLanguage);
        FinishFrameDrag();
        EndPan();
    }
    /// <summary>
    /// Losing the capture ends the press like a release.
    /// </summary>
    private void OnPreviewLostCapture(object sender, MouseEventArgs e) { using var _i = UiText.Use(_screenLanguage); PointerReleased(); }

    /// <summary>When set, used instead of the pointer position taken from the event.</summary>
    internal Point? PointerOverride { get; set; }

    private Point PointerOn(MouseEventArgs e) { using var _i = UiText.Use(_screenLanguage); return PointerOverride ?? e.GetPosition(PreviewCanvas); }

    /// <summary>A Left press with no mode armed: a frame edge or key takes it when the press
    /// lands on one, otherwise the press begins a pan.</summary>
    internal void LeftPressed(Point at)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (Covered) return;
        if (BeginFrameDrag(at))
        {
            if (_dragGrip is { } grip) { PreviewCanvas.Cursor = CursorFor(grip); PreviewCanvas.CaptureMouse(); }
            return;
        }
        BeginPan(at);
    }

    // A press picks up the frame edge or key under it, if any.
    private bool BeginFrameDrag(Point canvasPoint)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_mode != PickMode.None || _busy || _frame == null) return false;
        if (GripAt(canvasPoint) is not { } hit) return false;
        _dragGrip = hit;
        _dragFrom = canvasPoint;
        // Each move measures travel from the press against this start frame, so moves do not add
        // up; going back to the press point restores the frame.
        _dragStartFrame = _frame;
        return true;
    }

    // Moves the dragged edges by the pointer's travel, converted to image pixels.
    private void DragFrameTo(Point canvasPoint)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_dragGrip is not { } grip || _dragStartFrame == null || !_view.IsReady) return;
        // Canvas travel becomes image pixels through the fit scale, e.g. at 0.5, 20 canvas px move
        // an edge 40 image px.
        var scale = _view.Fit;
        _frame = _dragStartFrame.MoveEdges(grip,
            (canvasPoint.X - _dragFrom.X) / scale,     // the dragged edge follows the cursor's x
            (canvasPoint.Y - _dragFrom.Y) / scale,
            _imageWidthPx, _imageHeightPx,
            _headingDeg,
            FillPlanner.FrameMarginPx(_image));
        Redraw();
    }

    private void EndFrameDrag()
    {
        using var _i = UiText.Use(_screenLanguage);
        _dragGrip = null;
        _dragStartFrame = null;
    }

    // Ends a drag in hand, restores the cursor and releases the capture.
    private void FinishFrameDrag()
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_dragGrip == null) return;
        EndFrameDrag();
        PreviewCanvas.Cursor = IdleCursor;
        PreviewCanvas.ReleaseMouseCapture();
    }

    // The grip whose key or edge lies under the point, if any.
    private CropGrip? GripAt(Point canvasPoint)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_mode != PickMode.None || FrameOnCanvas() is not { } f) return null;
        return CropFrame.HitGrip(canvasPoint.X, canvasPoint.Y, f.Left, f.Top, f.Right, f.Bottom, GripTolerance);
    }

    // The resize cursor for a grip, by the direction of its edge or key.
    private static Cursor CursorFor(CropGrip grip) => grip switch
    {
        CropGrip.Left or CropGrip.Right => Cursors.SizeWE,
        CropGrip.Top or CropGrip.Bottom => Cursors.SizeNS,
        CropGrip.TopLeft or CropGrip.BottomRight => Cursors.SizeNWSE,
        _ => Cursors.SizeNESW                                   // NE / SW
    };

    // ----- level mode: pick two points along a wall -----

    private void PlaceLevelPoint(Point picked)
    {
        using var _i = UiText.Use(_screenLanguage);
        // A press after a completed line starts a new one.
        if (_pointA == null || _pointB != null)
        {
            // first press, or a fresh start after a completed line
            _pointA = picked;
            _pointB = null;
            HintText.Text = ImportText.LevelHintEnd;
            Redraw();
            return;
        }

        var a = _pointA.Value;
        // reject a degenerate click at (effectively) the same spot
        if ((picked.X - a.X) * (picked.X - a.X) + (picked.Y - a.Y) * (picked.Y - a.Y) < 100) return;

        _pointB = picked;
        var newHeading = ImageGeometry.HeadingFromTwoPoints(a.X, a.Y, picked.X, picked.Y);
        // Mode is left before the heading changes, so the new frame is drawn without the level
        // points.
        ExitPickMode();
        SetHeading(newHeading);
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        using var _i = UiText.Use(_screenLanguage);
        PointerMoved(PointerOn(e));
    }

    /// <summary>One pointer move: a dragged frame edge follows, a pan moves the picture, with
    /// no mode armed the cursor shows a resize shape over an edge or key, and in level mode a
    /// rubber band runs from the first point to the cursor.</summary>
    internal void PointerMoved(Point at)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_dragGrip != null) { DragFrameTo(at); return; }
        // The pan origin moves to each new point, so PanBy gets only the step since the last move.
        if (_panFrom is { } from) { var now = at; _panFrom = now; if (_view.PanBy(now.X - from.X, now.Y - from.Y)) Redraw(); return; }

        // nothing armed and no edge in hand: an edge or key shows a resize cursor, else the idle cursor
        if (_mode == PickMode.None) { PreviewCanvas.Cursor = GripAt(at) is { } g1 ? CursorFor(g1) : IdleCursor; return; }

        // The rubber band shows only in level mode, between the first and the second point.
        if (_mode != PickMode.Level || _pointA == null || _pointB != null) return;
        var a = ToCanvas(_pointA.Value);
        var b = at;

        // The line is created once and reused on later moves.
        if (_rubberBand == null)
        {
            _rubberBand = new Line
            {
                Stroke = PointBrush,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 2 }
            };
            Overlay.Children.Add(_rubberBand);
        }
        _rubberBand.X1 = a.X;
        _rubberBand.Y1 = a.Y;
        _rubberBand.X2 = b.X;
        _rubberBand.Y2 = b.Y;
    }

    // ----- recenter mode: a new center, same size -----

    /// <summary>
    /// A new center, same size: the picked point becomes the picture's centre, opened from
    /// the cache when it holds it, otherwise fetched again.
    /// </summary>
    internal async Task RecenterAsync(Point picked)
    {
        using var _i = UiText.Use(_screenLanguage);
        if (_image == null || _bitmap == null || Covered) return;   // an open overlay owns the pointer
        // The new centre is read before the mode is left.
        var newCenter = ImageGeometry.PickedLocation(_image, picked.X, picked.Y, _imageWidthPx, _imageHeightPx);
        ExitPickMode();

        // The cache is tried first; a fetch follows only when it reports Unavailable.
        if (!_busy && !_closed && CachedBaseIds(newCenter, SelectedRange) != null)
        {
            PlaceBox.Text = newCenter.ToString();
            if (await TryOpenCachedAsync(newCenter, newCenter.ToString(), null, newCenter.ToString()) != CacheOpenResult.Unavailable) return;
        }

        // a new center is a new place: ask first, unless the imagery is GSI
        if (!TryBeginFetch()) return;
        var imagesNeeded = SelectedRange.FetchCount;
        // Google fetches are confirmed with the image count; after the await, a closed or busy
        // window also stops the fetch.
        if (!IsGsi && (!await ConfirmAsync(
                UiText.Format("MainWindowxaml.Text045", newCenter, imagesNeeded),
                ImportText.RecenterTitle,
                ImportText.RecenterOkName(imagesNeeded)) || _closed || _busy)) return;

        PlaceBox.Text = newCenter.ToString();
        await FetchAsync(newCenter, newCenter.ToString());
    }

    private bool RoofAllowed => _status?.RoofHeights == true;

    private bool HasRoofTables => _image?.Heights is { Count: > 0 };
}
