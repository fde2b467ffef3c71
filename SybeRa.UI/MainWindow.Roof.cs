/*
 * Lets the user measure roof heights and mark ground points by clicking on the image, and keeps
 * the roof panel's buttons, notes and overlays in step with the shared window state (_image,
 * _bitmap, _ground, _roofPoints, _busy, _mode). A click in roof or ground pick mode first tries to
 * remove a nearby existing point and only otherwise reads a new value through RoofHeights.
 * Changing the ground re-reads every roof point through RemeasureRoofPoints, which may drop
 * points. Face overlays and extremes are cached against the image instance and a string key built
 * from their inputs, so the paint path can ask for them repeatedly. RefreshRoof also leaves a pick
 * mode that the current state no longer permits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SybeRa.Core;

namespace SybeRa;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes every roof and ground control from scratch, so it can be called after any state
    /// change; it reads state but only changes _mode, through LeaveMode.
    /// </summary>
    private void RefreshRoof()
    {
        using var scope = UiText.Use(_screenLanguage);
        // A ground object whose Points list is empty counts as not specified, the same test
        // CurrentFaceOverlay and CurrentExtremes use.
        bool groundSpecified = _ground?.Points is { Count: > 0 };
        // Measuring needs a non-Gsi source, permission, height tables and a loaded bitmap; the Gsi
        // source is excluded even when the rest holds.
        var canMeasure = _image?.Source != ImagerySource.Gsi
            && RoofAllowed && HasRoofTables && _bitmap is not null;
        RoofButton.IsEnabled = !_busy && canMeasure;
        // Clearing stays possible when measuring is not, so points left over from an earlier state
        // can still be removed.
        RoofClearButton.IsEnabled = !_busy && _roofPoints.Count > 0;
        // Sources without relief have nothing to age against - the note
        // would only repeat what they do not have.
        var refetchable = _image?.Source != ImagerySource.Gsi
            && (_openedFromCache || RoofSlopeAbsence.HasFailure(_image, groundSpecified))
            && _image is not null
            ? OpenSet?.Base.Range
            : null;
        // Null whenever the source is Gsi, no image is loaded, or neither a cache open nor a slope
        // failure applies; that null also hides the refetch button below.
        var fetchCount = refetchable?.FetchCount;
        // The Gsi source always gets the fixed no-heights text; the other inputs are only
        // consulted for other sources.
        RoofNote.Text = _image?.Source == ImagerySource.Gsi
            ? ImagerySelection.NoHeights
            : RoofHeightText.Note(_status is not null, RoofAllowed, _bitmap is null ? null : _image,
                _roofPoints.Count, RoofPointsOutside(), _roofPoints.Any(point => point.Warped),
                fetchCount, groundSpecified);
        // Besides returning the overlay, this refreshes the cached geometries that DrawRoofFaces
        // paints.
        var overlay = CurrentFaceOverlay();
        var seamsWaiting = canMeasure && !RoofSeams.IsReady(_image);
        var slopeAbsenceNote = RoofAllowed && _bitmap is not null
            ? RoofSlopeAbsence.Note(_image, groundSpecified) : "";
        // A pending faces continuation replaces the whole note, including the slope-absence text.
        FaceNote.Text = RoofAllowed && RoofFacesContinuation.IsPending(_image)
            ? FacesProgressText
            : slopeAbsenceNote + (seamsWaiting
                ? RoofSeams.PendingNote
                : RoofHeightText.FacesNote(overlay.Marked.Count, overlay.Others.Count));
        // The key for unmarked faces only appears when such faces are actually drawn and nothing
        // is still pending.
        FaceNoteKey.Visibility = !seamsWaiting && !RoofFacesContinuation.IsPending(_image)
                                 && overlay.Others.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        RoofCountText.Text = canMeasure ? ImportText.PointCount(_roofPoints.Count) : "";
        RoofExtremesText.Text = RoofExtremeText.ScreenText(CurrentExtremes());
        // The ground only means something where heights were measured.
        var groundPickable = canMeasure && _image is not null
            && RoofHeights.CanChooseGround(_image);
        GroundButton.IsEnabled = !_busy && groundPickable;
        GroundResetButton.IsEnabled = !_busy && _ground is not null;
        GroundResetButton.Visibility = _ground is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Empty with no status or when measuring is off; otherwise it describes the ground or says
        // it cannot be chosen.
        GroundNote.Text = _status is null || !canMeasure
            ? ""
            : groundPickable ? RoofHeightText.GroundNote(_ground)
                             : RoofHeightText.GroundUnavailable;
        // Every condition must hold; a null fetchCount alone is enough to hide the button.
        RoofRefetchButton.Visibility =
            _status is not null
            && RoofAllowed && fetchCount is not null && _image is not null && _bitmap is not null
            && RoofHeightText.RefetchSuggested(_image, groundSpecified)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // && binds tighter than ||, so this reads as: roof mode that can no longer measure or is
        // busy, or ground mode whose ground is no longer pickable or is busy.
        if (_mode == PickMode.Roof && (!canMeasure || _busy)
            || _mode == PickMode.Ground && (!groundPickable || _busy))
        {
            LeaveMode();
            // Leaving the mode changes what the toolbar shows, so the chrome is refreshed straight
            // after.
            RefreshChrome();
        }
    }

    /// <summary>
    /// Counts measured points that fall outside the current frame; with no frame it reports 0
    /// rather than treating every point as outside.
    /// </summary>
    private int RoofPointsOutside()
    {
        using var scope = UiText.Use(_screenLanguage);
        return _frame is null ? 0
            : _roofPoints.Count(point =>
                !RoofHeights.InFrame(point, _imageWidthPx, _imageHeightPx, _headingDeg, _frame));
    }

    /// <summary>The measured points that lie inside the current frame.</summary>
    internal IReadOnlyList<RoofPoint> RoofPointsToPaste()
    {
        using var scope = UiText.Use(_screenLanguage);
        // With no frame nothing is pasted, even though RoofPointsOutside then reports no points
        // outside.
        return _frame is null
            ? []
            : _roofPoints.Where(point => RoofHeights.InFrame(
                point, _imageWidthPx, _imageHeightPx, _headingDeg, _frame)).ToArray();
    }

    private void OnRoofToggle(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        // Checking the button enters roof mode; unchecking it leaves whatever pick mode is active.
        if (RoofButton.IsChecked == true)
        {
            // A button checked while measuring is not allowed is unchecked again and the panel
            // refreshed, instead of entering the mode.
            if (!RoofAllowed || !HasRoofTables)
            {
                RoofButton.IsChecked = false;
                RefreshRoof();
                return;
            }
            EnterPickMode(PickMode.Roof, RoofHeightText.RoofHint);
        }
        else
        {
            ExitPickMode();
        }
    }

    /// <summary>
    /// async void handler, so every exception is caught here and shown by type name instead of
    /// escaping.
    /// </summary>
    private async void OnRoofClear(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        try
        {
            await ClearRoofPointsAsync();
        }
        catch (Exception exception)
        {
            ShowError(UiText.Format("MainWindowxaml.Text046", exception.GetType().Name));
        }
    }

    /// <summary>Clears measured heights after asking, and only when there are
    /// points to erase. Internal so the headless build measures the same task.</summary>
    internal async Task ClearRoofPointsAsync()
    {
        using var scope = UiText.Use(_screenLanguage);
        // Returns silently, without asking, when there is nothing to clear or the window is busy
        // or Covered.
        if (_busy || Covered || _roofPoints.Count == 0)
        {
            return;
        }
        // The dialog awaits, so _closed and _busy are checked again afterwards: the window may
        // have closed or a task started meanwhile.
        if (!await ConfirmAsync(ImportText.ClearMessage(_roofPoints.Count),
                ImportText.ClearTitle, ImportText.ClearOkName)
            || _closed || _busy)
        {
            return;
        }
        _roofPoints.Clear();
        // The status note spoke of the heights that were just removed.
        StatusText.Text = "";
        Redraw();
    }

    /// <summary>Where a measured position sits on the canvas, through the same
    /// view every other mark uses. Internal so the headless build measures the
    /// same call the canvas makes.</summary>
    internal Point CanvasPointOf(double imageX, double imageY)
    {
        using var scope = UiText.Use(_screenLanguage);
        // Uses the same ToCanvas mapping that draws every other mark, so positions agree with what
        // is painted.
        return ToCanvas(new Point(imageX, imageY));
    }

    /// <summary>A click in the roof mode. Clicking a measured point removes it,
    /// otherwise measures. Internal so the headless build drives the same path.</summary>
    internal void RoofPressed(Point canvasPoint)
    {
        using var scope = UiText.Use(_screenLanguage);
        // All of mode, idle state, image, bitmap and a ready view are needed before a click can be
        // read.
        if (_mode != PickMode.Roof || _busy || Covered || _image is null || _bitmap is null
            || !_view.IsReady)
        {
            return;
        }
        // Removal is tried first, so a click on an existing mark never also measures a new point.
        if (RemoveRoofPointAt(canvasPoint))
        {
            return;
        }
        var imagePoint = _view.ToImage(new ViewPoint(canvasPoint.X, canvasPoint.Y));
        // The bounds are inclusive: a point exactly at the width or height edge is accepted.
        if (imagePoint.X < 0 || imagePoint.Y < 0
            || imagePoint.X > _imageWidthPx || imagePoint.Y > _imageHeightPx)
        {
            ShowError(UiText.Get("MainWindowxaml.Text047"));
            return;
        }
        // The cap is checked after removal, so a full list still lets points be removed by
        // clicking them.
        if (_roofPoints.Count >= MaxRoofPoints)
        {
            ShowError(RoofHeights.MaxPointsMessage);
            return;
        }
        // The height is read relative to the chosen ground elevation when a ground exists,
        // otherwise with null.
        var reading = RoofHeights.Read(_image, imagePoint.X, imagePoint.Y, _ground?.GroundM);
        // Missing tables and a missing height at this spot are different failures with different
        // messages.
        if (!reading.HasTables)
        {
            ShowError(RoofHeightAbsence.Message(_image.HeightsMissing));
            return;
        }
        if (reading.HeightM is not { } height)
        {
            ShowError(UiText.Get("MainWindowxaml.Text048"));
            return;
        }
        // The reading's quality, slope and warp flags are stored with the point so notes and
        // redraws can use them later.
        _roofPoints.Add(new RoofPoint(imagePoint.X, imagePoint.Y, height, reading.LowQuality,
            reading.Slope, reading.Warped));
        StatusText.Text = "";
        Redraw();
    }

    /// <summary>The colour regions implied by the measured points under the
    /// current view. Cached on the points key, so calling it per request is
    /// fine.</summary>
    internal RoofFaceOverlay FaceOverlay => CurrentFaceOverlay();

    /// <summary>
    /// Returns the face regions for the current points, rebuilding them only when the image
    /// instance or the key built from the points changes.
    /// </summary>
    private RoofFaceOverlay CurrentFaceOverlay()
    {
        using var scope = UiText.Use(_screenLanguage);
        if (_image is null || _bitmap is null || !RoofAllowed || !HasRoofTables
            || _roofPoints.Count == 0)
        {
            // Clearing the cache key here means that after points reappear the overlay is always
            // rebuilt, never taken from a stale entry.
            _faceOverlayFor = null;
            _faceMarkedGeometries = _faceOtherGeometries = [];
            return _faceOverlay = RoofFaceOverlay.Empty;
        }
        var measured = _ground?.Points is { Count: > 0 };
        var keys = RoofFaces.KeysOf(_image, _roofPoints, measured);
        // The key is the ground flag and each table:unit pair; for example measured true and one
        // key with table t and unit 3 gives "True;t:3", so points that map to the same keys reuse
        // the overlay.
        var overlayKey = $"{measured};" + string.Join(";", keys.Select(item =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{item.Table}:{item.Unit}")));
        // A hit needs the same image object by reference, not just an equal one, and an identical
        // key string.
        if (_faceOverlayFor is var (faceImage, faceKey)
            && ReferenceEquals(faceImage, _image) && faceKey == overlayKey)
        {
            return _faceOverlay;
        }
        var overlay = RoofFaces.Build(_image, keys, RoofFaces.RasterMaxCells, measured);
        _faceOverlay = overlay;
        _faceOverlayFor = (_image, overlayKey);
        // Geometries are built once per cache miss and reused on every paint until the key
        // changes.
        _faceMarkedGeometries = [.. overlay.Marked.Select(FaceGeometry)];
        _faceOtherGeometries = [.. overlay.Others.Select(FaceGeometry)];
        return overlay;
    }

    /// <summary>The roof's measured extremes under the current view. Cached on
    /// its inputs like the face overlay.</summary>
    internal IReadOnlyList<RoofBuildingExtremes> Extremes => CurrentExtremes();

    /// <summary>
    /// Returns the per-building extremes, recomputed only when the image, heading, frame, ground or
    /// point positions change.
    /// </summary>
    private IReadOnlyList<RoofBuildingExtremes> CurrentExtremes()
    {
        using var scope = UiText.Use(_screenLanguage);
        if (_image is null || _bitmap is null || _frame is null || !RoofAllowed
            || !HasRoofTables || _roofPoints.Count == 0)
        {
            _extremesFor = null;
            return _extremes = [];
        }
        // The ground elevation takes part only when ground points exist, matching how heights were
        // read.
        var ground = _ground?.Points is { Count: > 0 } ? (double?)_ground!.GroundM : null;
        // Round-trip format in the invariant culture makes the key change whenever any coordinate
        // changes; a point at (10.5, 3) contributes "10.5,3".
        var points = string.Join(";", _roofPoints.Select(point =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{point.X:R},{point.Y:R}")));
        // The tuple's pattern fails when the cache is null, so the first call after a reset always
        // computes.
        if (_extremesFor is var (extremesImage, extremesHeading, extremesFrame,
                    extremesGround, extremesPoints)
                && ReferenceEquals(extremesImage, _image)
                && extremesHeading == _headingDeg && extremesFrame == _frame
                && extremesGround == ground && extremesPoints == points)
        {
            return _extremes;
        }
        _extremes = RoofExtremes.Compute(_image, _roofPoints, _headingDeg, _frame,
            ground, 0.05);
        _extremesFor = (_image, _headingDeg, _frame, ground, points);
        return _extremes;
    }

    /// <summary>
    /// Builds one frozen, image-space geometry per region; even-odd filling makes an inner loop cut
    /// a hole in its outer one.
    /// </summary>
    private static Geometry FaceGeometry(RoofFaceRegion region)
    {
        var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var context = geometry.Open())
        {
            foreach (var loop in region.Loops)
            {
                // Loops with fewer than three vertices cannot enclose an area and are skipped.
                if (loop.Count < 3)
                {
                    continue;
                }
                context.BeginFigure(new Point(loop[0].X, loop[0].Y), isFilled: true,
                    isClosed: true);
                // The first vertex is already the figure start, so only the rest are added; the
                // figure is closed back to it.
                context.PolyLineTo([.. loop.Skip(1).Select(point => new Point(point.X, point.Y))],
                    true, false);
            }
        }
        // Frozen so the same instance can be shared by several paths and groups on every paint.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Draws the colour regions through the current view. Called from
    /// the canvas paint; a no-op with nothing marked.</summary>
    private void DrawRoofFaces()
    {
        using var scope = UiText.Use(_screenLanguage);
        // With no marked faces nothing is drawn, including the outlines of unmarked faces.
        if (CurrentFaceOverlay().Marked.Count == 0 || !_view.IsReady)
        {
            return;
        }
        // The regions are stored in image pixel space; one frozen transform
        // per paint carries every region to canvas space.
        var origin = ToCanvas(new Point(0, 0));
        var along = ToCanvas(new Point(1, 0));
        var perpendicular = ToCanvas(new Point(0, 1));
        var toCanvas = new MatrixTransform(
            along.X - origin.X, along.Y - origin.Y,
            perpendicular.X - origin.X, perpendicular.Y - origin.Y,
            origin.X, origin.Y);
        // Wraps a cached frozen geometry in a group that carries the transform, so the shared
        // geometry itself is never changed.
        Geometry Placed(Geometry shape)
        {
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Transform = toCanvas;
            group.Children.Add(shape);
            group.Freeze();
            return group;
        }
        toCanvas.Freeze();
        // Unmarked surfaces read as a dashed outline over a faint shadow.
        for (var index = 0; index < _faceOtherGeometries.Length; index++)
        {
            // Each unmarked face gets two paths on the same geometry: a wide shadow underneath and
            // a thinner dashed line on top.
            var geometry = Placed(_faceOtherGeometries[index]);
            Overlay.Children.Add(new Path
            {
                Data = geometry,
                Stroke = OtherFaceShadow,
                StrokeThickness = 3.5,
                StrokeDashArray = [8.0 / 7, 6.0 / 7],
            });
            Overlay.Children.Add(new Path
            {
                Data = geometry,
                Stroke = OtherFaceBrush,
                StrokeThickness = 1.5,
                StrokeDashArray = [8.0 / 3, 2],
                Tag = RoofFaceOtherTag,
            });
        }
        // Marked surfaces are filled and outlined in their own colour.
        for (int index = 0; index < _faceMarkedGeometries.Length; index++)
        {
            Overlay.Children.Add(new Path
            {
                Data = Placed(_faceMarkedGeometries[index]),
                Fill = FaceFills[index % FaceFills.Length],
                Stroke = FaceStrokes[index % FaceStrokes.Length],
                StrokeThickness = 1.5,
                Tag = RoofFaceMarkedTag,
            });
        }
    }

    /// <summary>
    /// Removes the roof point whose mark is nearest the click within RoofHitTolerance canvas units
    /// and reports whether one was removed.
    /// </summary>
    internal bool RemoveRoofPointAt(Point canvasPoint)
    {
        using var scope = UiText.Use(_screenLanguage);
        var nearest = -1;
        // Starting from the squared tolerance means only marks within it can win; with <=, the
        // later of two equally near points is taken.
        var nearestSquared = RoofHitTolerance * RoofHitTolerance;
        for (var index = 0; index < _roofPoints.Count; index++)
        {
            var point = _roofPoints[index];
            var screen = ToCanvas(new Point(point.X, point.Y));
            var squared = (screen.X - canvasPoint.X) * (screen.X - canvasPoint.X)
                          + (screen.Y - canvasPoint.Y) * (screen.Y - canvasPoint.Y);
            if (squared <= nearestSquared)
            {
                nearestSquared = squared;
                nearest = index;
            }
        }
        if (nearest < 0)
        {
            return false;
        }
        _roofPoints.RemoveAt(nearest);
        Redraw();
        return true;
    }

    /// <summary>
    /// Unchecking leaves pick mode; checking is refused with a refresh when heights are
    /// unavailable, or with a message when this image cannot supply a ground.
    /// </summary>
    private void OnGroundToggle(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        if (GroundButton.IsChecked == true)
        {
            if (!RoofAllowed || !HasRoofTables || _image is null)
            {
                GroundButton.IsChecked = false;
                RefreshRoof();
                return;
            }
            if (!RoofHeights.CanChooseGround(_image))
            {
                GroundButton.IsChecked = false;
                ShowError(RoofHeightText.GroundUnavailable);
                return;
            }
            EnterPickMode(PickMode.Ground, RoofHeightText.GroundHint);
        }
        else
        {
            ExitPickMode();
        }
    }

    private void OnGroundReset(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        ResetGround();
    }

    /// <summary>Discards the marked ground and re-measures every height.
    /// Internal so the headless test build measures the same path the button
    /// takes.</summary>
    internal void ResetGround()
    {
        // When busy or with no ground set, nothing happens; otherwise heights are re-read with no
        // ground elevation.
        using var scope = UiText.Use(_screenLanguage);
        if (_busy || _ground is null)
        {
            return;
        }
        _ground = null;
        RemeasureRoofPoints();
        StatusText.Text = "";
        Redraw();
    }

    /// <summary>A click in the ground mode. Clicking a marked ground point
    /// removes it. Internal so the headless build drives the same path.</summary>
    internal void GroundPressed(Point canvasPoint)
    {
        using var scope = UiText.Use(_screenLanguage);
        // Same guards as RoofPressed, applied to ground mode.
        if (_mode != PickMode.Ground || _busy || Covered || _image is null || _bitmap is null
            || !_view.IsReady)
        {
            return;
        }
        if (RemoveGroundPointAt(canvasPoint))
        {
            return;
        }
        var imagePoint = _view.ToImage(new ViewPoint(canvasPoint.X, canvasPoint.Y));
        if (imagePoint.X < 0 || imagePoint.Y < 0
            || imagePoint.X > _imageWidthPx || imagePoint.Y > _imageHeightPx)
        {
            ShowError(UiText.Get("MainWindowxaml.Text049"));
            return;
        }
        // With no ground yet the cap check and the append start from an empty list.
        var loaded = _ground?.Points ?? [];
        if (loaded.Count >= MaxGroundPoints)
        {
            ShowError(GroundChoice.MaxPointsMessage);
            return;
        }
        var reading = RoofHeights.ReadGround(_image, imagePoint.X, imagePoint.Y);
        switch (reading.Kind)
        {
            case GroundReadingKind.Ok:
            {
                // A new GroundChoice is built from a copy with the point appended, replacing the
                // old one rather than changing it.
                _ground = new GroundChoice(loaded.Append(
                    new GroundPoint(imagePoint.X, imagePoint.Y, reading.ElevationM!.Value)).ToArray());
                // Every roof height depends on the ground, so all points are re-read and some may
                // be dropped.
                RemeasureRoofPoints();
                StatusText.Text = "";
                Redraw();
                return;
            }
            // Each failure kind has its own message; any unknown kind falls to a general one.
            case GroundReadingKind.OnRoof:
                ShowError(RoofHeightText.GroundOnRoof);
                return;
            case GroundReadingKind.NoElevation:
                ShowError(RoofHeightText.GroundUnavailable);
                return;
            case GroundReadingKind.NoTables:
                ShowError(RoofHeightAbsence.Message(_image.HeightsMissing));
                return;
            default:
                ShowError(RoofHeightText.GroundUnknown);
                return;
        }
    }

    /// <summary>
    /// Removes the ground point whose mark is nearest the click, if close
    /// enough. Returns whether a point was removed.
    /// </summary>
    internal bool RemoveGroundPointAt(Point canvasPoint)
    {
        using var scope = UiText.Use(_screenLanguage);
        // Taken into a local so the loop and removal work on one ground choice.
        var measured = _ground;
        if (measured is null)
        {
            return false;
        }
        var nearest = -1;
        var nearestSquared = RoofHitTolerance * RoofHitTolerance;
        for (var index = 0; index < measured.Points.Count; index++)
        {
            var point = measured.Points[index];
            var screen = ToCanvas(new Point(point.X, point.Y));
            var squared = (screen.X - canvasPoint.X) * (screen.X - canvasPoint.X)
                          + (screen.Y - canvasPoint.Y) * (screen.Y - canvasPoint.Y);
            if (squared <= nearestSquared)
            {
                nearestSquared = squared;
                nearest = index;
            }
        }
        if (nearest < 0)
        {
            return false;
        }
        var remaining = measured.Points.Where((_, i) => i != nearest).ToArray();
        // Removing the last point clears the ground entirely rather than keeping an empty choice,
        // which GroundResetButton and the notes treat as no ground.
        _ground = remaining.Length == 0 ? null : new GroundChoice(remaining);
        RemeasureRoofPoints();
        Redraw();
        return true;
    }

    /// <summary>
    /// Re-measures every roof point against the current ground. Returns how
    /// many points could no longer be measured and were dropped.
    /// </summary>
    private int RemeasureRoofPoints()
    {
        using var scope = UiText.Use(_screenLanguage);
        if (_image is null)
        {
            return 0;
        }
        var dropped = 0;
        // Walks backwards so RemoveAt does not shift the indices still to be visited.
        for (var index = _roofPoints.Count - 1; index >= 0; index--)
        {
            var point = _roofPoints[index];
            var reading = RoofHeights.Read(_image, point.X, point.Y, _ground?.GroundM);
            if (reading.HeightM is { } height)
            {
                // The position is kept; only the height and the reading's flags are replaced.
                _roofPoints[index] = point with
                {
                    HeightM = height,
                    LowQuality = reading.LowQuality,
                    Slope = reading.Slope,
                    Warped = reading.Warped,
                };
            }
            else
            {
                _roofPoints.RemoveAt(index);
                dropped++;
            }
        }
        // The cache-related controls are refreshed even when no point changed.
        RefreshCacheUi();
        // Callers in this part discard the count of dropped points.
        return dropped;
    }
}
