using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SybeRa.Core;
using Panel = System.Windows.Controls.Panel;
using MessageBox = System.Windows.MessageBox;

namespace SybeRa;

public partial class MainWindow : Window
{
  /// <summary>
  /// Fetches the place: a cached set first unless this is a refetch, then GSI or Google,
  /// as one tile or as a mosaic, and stores the result as a new cached set.
  /// </summary>
  private async Task FetchAsync(LatLng center, string imageInput, string? note = null, string? label = null, bool refetch = false)
  {
    using (UiText.Use(_screenLanguage))
    {
      SolarRange range = RangeBox.SelectedItem as SolarRange ?? SolarRange.Default;
      string place = label is { Length: > 0 } ? label : center.ToString();
      // On a refetch the open set is replaced, and it is deleted only once the new set is stored.
      PhotoSet? replaced = refetch ? OpenSet : null;

      // Opened and Stopped both end the fetch; only Unavailable goes on to fetch.
      if (!refetch && await TryOpenCachedAsync(center, place, note, imageInput) is CacheOpenResult.Opened or CacheOpenResult.Stopped)
        return;

      if (!SaveCacheState()) // before the billed request, so it is never billed unsaved
      {
        ShowError(UiText.Get("MainWindowxaml.Text094"));
        return;
      }

      if (IsGsi)
      {
        await FetchGsiAsync(center, range, imageInput, place, note, replaced);
        return;
      }

      MosaicSession? mosaic = null;
      int fromCache = 0;
      if (range.IsMosaic)
      {
        // A session is reused only for the same center and range outside a refetch, which keeps
        // its fetched tiles.
        mosaic = !refetch && _mosaic is { } again && again.Matches(center, range) ? again : new MosaicSession(center, range);
        // The size limit is checked before any tile is asked for.
        string? sizeReason = FetchRules.MosaicBlockReason(center, range, null, null, 0);
        if (sizeReason != null)
        {
          ShowError(sizeReason);
          return;
        }

        // Tiles already held on the device fill the mosaic first; a refetch re-asks
        // everything, on purpose.
        if (!refetch && _cache is { } cache)
        {
          CachedTile[] held = mosaic.Offsets.Select(offset => cache.FindTile(new TileRequest(center, range.PixelSizeM, range.RadiusM, offset, ImagerySource.Google, "latest")))
                                             .ToArray();
          // Busy is cleared by the finally even if prefilling throws.
          SetBusy(true, UiText.Get("MainWindowxaml.Text022"));
          try
          {
            fromCache = await PrefillMosaicAsync(mosaic, held);
          }
          finally
          {
            SetBusy(false);
          }
          // This clears the prefill message.
          StatusText.Text = "";
          if (_closed)
            return;
        }

        (bool statusKnown, DeviceStatus? refreshed) = await RefreshStatusBeforeMosaicAsync();
        // The window closed or a block reason was shown; either way the fetch stops.
        if (!statusKnown)
          return;
        // The limits are checked again against the refreshed status, counting tiles already
        // fetched.
        string? afterRefresh = FetchRules.MosaicBlockReasonAfterRefresh(center, range, refreshed, mosaic.Fetched);
        if (afterRefresh != null)
        {
          ShowError(afterRefresh);
          return;
        }
      }
      else if (_status == null && !_loginRequired)
      {
        // A single tile asks for status only when it is unknown and no login is required.
        if (!(await RefreshStatusBeforeMosaicAsync(StatusBeforeFetchText)).statusKnown)
          return;
      }

      _mosaic = mosaic;

      // The session is kept before anything below can fail, so tiles already fetched
      // are not fetched (billed) again.
      string? storageProblem = StorageProblem();
      if (storageProblem != null)
      {
        ShowError(storageProblem);
        return;
      }

      bool recount = false;
      // The per-fetch usage guard and server flag are reset before the first paid request.
      _usedSeenInThisFetch = null;
      _failureReachedServer = false;
      SetBusy(true, UiText.Get("MainWindowxaml.Text023"));
      _fetchStamp++;
      try
      {
        FetchedImage image = mosaic == null
          ? await FetchTileAsync(center, range, default)
          : await FinishMosaicAsync(mosaic);
        FetchProgress.Work(FetchStageKind.Opening);
        // Decoding runs off the UI thread; Decode freezes the bitmap so it can come back.
        BitmapSource bitmap = await Task.Run(() => Decode(image));
        if (_closed)
          return;
        if (!SaveCacheState())
        {
          ShowError(UiText.Get("MainWindowxaml.Text094"));
          return;
        }
        // ShowImage clears OpenSet and the cache flags, so the new set is started after it.
        ShowImage(image, bitmap, imageInput);
        string? cacheError = StartCacheSet(center, range, mosaic != null ? mosaic.CacheIds() : [image.CacheId], place, image) ? null : UiText.Get("MainWindowImagery.Text011");
        // The replaced set is deleted only once the new one was stored.
        if (cacheError == null && replaced != null)
        {
          if (_cache?.DeleteSet(replaced.Id) == false)
            cacheError = UiText.Get("MainWindowImagery.Text012");
          RefreshCacheList();
        }

        // For example, 12 tiles with 5 from cache reports 5 and 7.
        string? mosaicNote = fromCache > 0 && mosaic != null
          ? UiText.Format("MainWindowxaml.Text024", fromCache, mosaic.Total - fromCache) : null;
        ShowInfo(JoinLines(JoinLines(JoinLines(note, mosaicNote), ImageryDates.MixedNotice(image.ImageryDate)), cacheError));
      }
      catch (MosaicException ex)
      {
        // A failed mosaic session is dropped, so the next fetch starts a new one.
        _mosaic = null;
        ShowError(UiText.LocalMessage(ex));
      }
      catch (OperationCanceledException)
      {
        // cancelled by the operator; nothing to report
      }
      catch (ServerException ex)
      {
        // For example, 9 tiles with 4 fetched tells of 4 kept and 5 still to fetch.
        string retained = mosaic is { Fetched: > 0 }
          ? UiText.Format("MainWindowxaml.Text025", mosaic.Total, mosaic.Fetched, FetchWording.FetchButtonName, mosaic.Total - mosaic.Fetched)
          : "";
        ShowError(Describe(ex) + retained);
        if (ServerGuidance.RequiresLogin(ex.Code))
          RequireLogin();
        else
          recount = _failureReachedServer; // a failure may or may not have cost a fetch
      }
      catch (Exception ex)
      {
        ShowError(UiText.Format("MainWindowImagery.Text013", ex.GetType().Name));
      }
      finally
      {
        // This also runs on the returns inside try, for a closed window or a failed save.
        SetBusy(false);
        RefreshLabels();
        Redraw();
      }

      // A recount refreshes status in full; otherwise status is fetched only if missing.
      if (recount && !_closed)
        await RefreshStatusAsync(false);
      else
        await RefreshStatusIfMissingAsync();
    }
  }

  /// <summary>The busy text while the status is fetched before a single-tile fetch.</summary>
  internal static string StatusBeforeFetchText => UiText.Get("MainWindowxaml.Text026");

  private async Task<(bool statusKnown, DeviceStatus? refreshed)> RefreshStatusBeforeMosaicAsync(string? busyText = null)
  {
    using (UiText.Use(_screenLanguage))
    {
      SetBusy(true, busyText ?? UiText.Get("MainWindowxaml.Text027"));
      DeviceStatus? refreshed = null;
      try
      {
        // A failed request leaves refreshed null; only a closed window or a block reason stops the
        // caller.
        refreshed = await _client.GetDeviceStatusAsync();
      }
      catch (Exception)
      {
        refreshed = null;
        // The header count is marked unknown until status arrives again.
        _headerUsageKnown = false;
        RefreshUsageLabels();
      }
      finally
      {
        SetBusy(false);
      }

      if (_closed)
        return (false, null);
      if (refreshed != null)
      {
        ApplyStatus(refreshed, false);
        // The block reason is read after ApplyStatus, from the refreshed status.
        if (BlockReason is { } reason)
        {
          ShowError(reason);
          return (false, refreshed);
        }
      }
      return (true, refreshed);
    }
  }

  /// <summary>
  /// One tile the ordinary way, remembered when it arrives.
  /// </summary>
  private async Task<FetchedImage> FetchTileAsync(LatLng center, SolarRange range, TileOffset offset)
  {
    using (UiText.Use(_screenLanguage))
    {
      return await FetchAndRememberAsync(
        new TileRequest(center, range.PixelSizeM, range.RadiusM, offset, ImagerySource.Google, "latest"),
        progress => _client.FetchTileAsync(center, range, offset, default, progress),
        true);
    }
  }

  /// <summary>
  /// One PAID request, counted ONCE, and counted from the USAGE OBJECT the request returned,
  /// not from a second status fetch afterwards.
  /// </summary>
  private async Task<FetchedImage?> CountedFetchAsync(Func<Task<FetchedImage?>> fetch)
  {
    using (UiText.Use(_screenLanguage))
    {
      FetchedImage? image;
      try
      {
        image = await fetch();
      }
      catch (ServerException ex)
      {
        // A failure the server may have billed is counted like a success.
        if (ex.MayHaveBeenBilled)
          _fetchCount++; // the server acted on the request and may have billed it
        // Only "unreachable" shows that the request never got to the server.
        if (ex.Code != "unreachable")
          _failureReachedServer = true; // it may have reached the server and been billed
        throw;
      }

      // A success is counted here exactly once.
      _fetchCount++;

      // Without a usage object, only the local count moves.
      if (image.Usage is not { } usage)
        return image;

      // A count lower than one already seen in this fetch is older; it never lowers the shown count.
      if (_usedSeenInThisFetch is { } recorded && usage.Used < recorded)
        return image;
      _usedSeenInThisFetch = usage.Used;

      _usage = usage;
      _headerUsageKnown = true;
      if (_status != null)
        _status = _status with { Usage = usage }; // the same truth, so a later profile refresh cannot undo it

      return image;
    }
  }

  /// <summary>
  /// Shows a FetchedImage as the map and picture, resetting everything pinned to the
  /// old photo.
  /// </summary>
  internal void ShowImage(FetchedImage image, BitmapSource bitmap, string? imageInput = null)
  {
    using (UiText.Use(_screenLanguage))
    {
      // The generation bump ends waits, such as a paste, begun for the old photo.
      _photoGeneration++;
      _facesPasteBypass = false;
      StopHistoryThumbnails();

      // Another photo, or one not allowed on a non-Google map, drops the hazard preview
      // and its place tiles.
      if (!HazardPhotoIdentity.IsCurrent(image, _image) || !SybeRa.Core.GoogleMapRules.AllowsNonGoogleMap(image))
      {
        ClearHazardPreview();
        ResetHazardPlaceTiles();
      }

      _image = image;
      _imagePlaceInput = imageInput ?? PlaceBox.Text;
      RefreshMapLinks();
      _bitmap = bitmap;
      // A downsized preview still measures in the fetched image's own pixels.
      bool downsized = Math.Max(image.WidthPx, image.HeightPx) > PreviewMaxPx;
      _imageWidthPx = downsized ? image.WidthPx : bitmap.PixelWidth;
      _imageHeightPx = downsized ? image.HeightPx : bitmap.PixelHeight;

      // Points, ground, heading and frame are all in the old photo's pixels, so they are reset.
      _pointA = _pointB = null;
      _roofPoints.Clear();
      _ground = null;
      _headingDeg = 0;
      // The new frame covers the whole image at heading 0.
      _frame = CropFrame.Full(_imageWidthPx, _imageHeightPx, _headingDeg);

      OpenSet = null;
      _openedFromCache = false;
      _addedByFetch = false;
      _keptRoof = _keptGround = null;
      _heldTiles = new();
      _heldFor = null;

      FinishFrameDrag();
      _view.Reset();
      ExitPickMode();
      ShowStep(ImportStep.Adjust);
      // Seams are prepared after _image is set, because PrepareSeams reads it.
      PrepareSeams();
      StartFaces();
    }
  }

  /// <summary>Whether a seam join or load is still running for the current photo.</summary>
  internal bool SeamsPending => _seamRuns > 0;

  /// <summary>
  /// Prepares the current photo's seams, then applies them on the UI thread if the
  /// photo is still the one shown.
  /// </summary>
  private async void PrepareSeams()
  {
    using (UiText.Use(_screenLanguage))
    {
      // The counter rises before the first await, so SeamsPending is true while preparing runs.
      Interlocked.Increment(ref _seamRuns);
      try
      {
        FetchedImage image = _image;
        Task<bool> preparing = RoofSeams.PrepareAsync(image);
        // When preparing finished synchronously, the apply runs within this call and skips its own
        // redraw.
        bool immediate = preparing.IsCompleted;
        bool joined = await preparing;
        if (image == null)
          return; // no photo open
        // The continuation may resume off the UI thread, so the apply is sent back to it.
        if (!Dispatcher.CheckAccess())
          await Dispatcher.InvokeAsync(() => ApplySeams(image, joined, redraw: true));
        else
          ApplySeams(image, joined, redraw: !immediate);
      }
      catch (Exception)
      {
        // a failed join leaves the photo as it is
      }
      finally
      {
        Interlocked.Decrement(ref _seamRuns);
      }
    }
  }

  /// <summary>THE UI THREAD reacting to a join or a load: the highlight, the ruler.</summary>
  private void ApplySeams(FetchedImage image, bool joined, bool redraw)
  {
    using (UiText.Use(_screenLanguage))
    {
      try
      {
        // A late result for a photo no longer shown is ignored.
        if (_closed || !ReferenceEquals(_image, image))
          return;
        if (!joined)
        {
          // No join came up; the roof display is only refreshed.
          if (redraw)
            RefreshRoof();
          return;
        }

        // The points are measured again on the joined photo, and the overlays are read anew.
        RemeasureRoofPoints();
        _faceOverlayFor = null; // the guard must not refuse the re-read
        _extremesFor = null;
        if (redraw)
          Redraw();
      }
      catch (Exception)
      {
        // a late delivery never disables the program
      }
    }
  }

  internal CropFrame Frame => _frame;

  // Inspectable state

  internal FetchedImage? CurrentImage => _image;

  internal double HeadingDeg => _headingDeg;

  internal IReadOnlyList<RoofPoint> RoofPoints => _roofPoints;

  internal GroundChoice? Ground => _ground;

  internal PhotoSet? CacheSet => _openSet;

  internal bool OpenedFromCache => _openedFromCache;

  internal IReadOnlyList<PhotoSetSummary> CacheEntries => _cacheEntries;

  /// <summary>
  /// Decodes a fetched image to WPF bytes. BitmapCacheOption.OnLoad so the stream can
  /// be disposed right away; Freeze so it is usable from any thread. A large map is
  /// decoded already downscaled to the preview's size (DecodePixelWidth/Height).
  /// </summary>
  internal static BitmapSource Decode(FetchedImage image)
  {
    var bitmap = new BitmapImage();
    bitmap.BeginInit();
    bitmap.CacheOption = BitmapCacheOption.OnLoad;
    // For example, 8000 by 4000 decodes to the limit's width and half of it in height.
    if (Math.Max(image.WidthPx, image.HeightPx) > PreviewMaxPx)
    {
      // The preview's long edge only; the other scales to match. Exactly one nonzero,
      // so the aspect ratio is kept.
      if (image.WidthPx >= image.HeightPx)
        bitmap.DecodePixelWidth = PreviewMaxPx;
      else
        bitmap.DecodePixelHeight = PreviewMaxPx;
    }
    // The stream is set inside BeginInit and EndInit with the decode sizes; OnLoad reads it all at
    // EndInit.
    bitmap.StreamSource = new MemoryStream(image.ImageBytes);
    bitmap.EndInit();
    bitmap.Freeze();
    return bitmap;
  }

  // Canvas overlay (display; recalculated on resize, zoom and pan)

  private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e)
  {
    using (UiText.Use(_screenLanguage))
      Redraw();
  }

  /// <summary>Recalculates the scene fit, then repositions the image and all overlays.</summary>
  private void Redraw()
  {
    using (UiText.Use(_screenLanguage))
    {
      // Every overlay element is rebuilt on each redraw.
      Overlay.Children.Clear();
      _rubberBand = null; // the elements die here; a drag in progress would keep pointing at them

      if (_bitmap == null)
      {
        // Nothing opened: the empty hint instead of an empty map.
        PreviewImage.Source = null;
        RedrawHazardPreview(); // and the hazard pictures with it
        EmptyHint.Visibility = _busy ? Visibility.Collapsed : Visibility.Visible;
        FitButton.IsEnabled = false;
        ViewHint.Text = "";
        FrameSizeText.Text = "";
        RefreshFill();
        RefreshRoof();

        RefreshChrome();
        return;
      }

      EmptyHint.Visibility = Visibility.Collapsed;

      FrameSizeText.Text = FrameSizeLabel();
      RefreshFill();
      RefreshRoof();
      RefreshChrome();

      double width = PreviewCanvas.ActualWidth;
      double height = PreviewCanvas.ActualHeight;
      // The canvas has not been laid out yet.
      if (width < 2 || height < 2)
        return;

      int pixelWidth = _imageWidthPx;
      int pixelHeight = _imageHeightPx;
      // Outside the frame modes the image is drawn unrotated.
      double heading = ShowsFrame ? _headingDeg : 0;

      ViewBox? restriction = null;
      // While the frame is dragged, the view follows the frame the drag started from.
      CropFrame? shown = _dragStartFrame ?? _frame;
      if (ShowsFrame && shown != null)
        restriction = new ViewBox(shown.Left, shown.Top, shown.Right, shown.Bottom);

      _view.SetScene(width, height, pixelWidth, pixelHeight, heading, restriction);
      double fit = _view.Fit;
      ViewPoint center = _view.ImageCenter;
      double imageWidth = pixelWidth * fit;
      double imageHeight = pixelHeight * fit;

      PreviewImage.Source = _bitmap;
      PreviewImage.Width = imageWidth;
      PreviewImage.Height = imageHeight;
      // The image is centred on the view's image center.
      Canvas.SetLeft(PreviewImage, center.X - imageWidth / 2);
      Canvas.SetTop(PreviewImage, center.Y - imageHeight / 2);
      // The image turns by the negative heading about its own centre.
      PreviewImage.RenderTransform = new RotateTransform(-heading, imageWidth / 2, imageHeight / 2);
      // The hazard preview moves under the same transform.
      RedrawHazardPreview();
      // High quality when shrunk, low quality near full size, and plain pixels when
      // enlarged far; this is the on-screen copy, not the fetched data.
      RenderOptions.SetBitmapScalingMode(PreviewImage, fit < 0.5 ? BitmapScalingMode.HighQuality : fit < 3 ? BitmapScalingMode.LowQuality : BitmapScalingMode.NearestNeighbor);

      DrawRoofFaces();

      Rect? frameOnCanvas = FrameOnCanvas();
      if (frameOnCanvas is { } box)
      {
        var rectangle = new Rectangle { Width = box.Width, Height = box.Height, Stroke = FrameBrush, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 6, 3 } };
        Canvas.SetLeft(rectangle, box.Left);
        Canvas.SetTop(rectangle, box.Top);
        Overlay.Children.Add(rectangle);

        // Grips appear only outside pick modes, when the frame can be dragged.
        if (_mode == PickMode.None)
        {
          foreach (CropGrip handle in Enum.GetValues<CropGrip>())
          {
            Point at = GripPoint(box, handle);
            var grip = new Rectangle
            {
              Width = GripSize,
              Height = GripSize,
              Stroke = FrameBrush,
              StrokeThickness = 1.5,
              Fill = System.Windows.Media.Brushes.White
            };
            // Each grip is centred on its point.
            Canvas.SetLeft(grip, at.X - GripSize / 2);
            Canvas.SetTop(grip, at.Y - GripSize / 2);
            Overlay.Children.Add(grip);
          }
        }
      }

      if (_mode == PickMode.Level)
        DrawLevelPoints();
      // Ground points first, so the roof points land on top where both mark one spot.
      if (ShowsFrame)
        DrawGroundPoints();
      DrawRoofPoints();

      bool zoomedOut = _view.IsZoomedOut;
      // Fit is enabled only when the view differs from the whole-image fit.
      FitButton.IsEnabled = _view.IsZoomed || zoomedOut;
      ViewHint.Text = _view.IsZoomed || zoomedOut ? UiText.Format("MainWindowxaml.Text028", ZoomText(_view.Zoom)) : ViewHintWhole;
    }
  }

  /// <summary>
  /// For example, 1.5 gives "1.5" and 0.25 gives "0.25", always with a point.
  /// </summary>
  internal static string ZoomText(double zoom) =>
    zoom.ToString(zoom >= 1 ? "0.0" : "0.00", CultureInfo.InvariantCulture);

  /// <summary>The frame's on-screen box under the current view, or null when no image is shown.</summary>
  internal Rect? FrameOnCanvas()
  {
    using (UiText.Use(_screenLanguage))
    {
      if (_bitmap == null || _frame == null || !_view.IsReady)
        return null;

      // Outside the frame modes, the box is the whole image at heading 0.
      CropFrame frame = ShowsFrame ? _frame : CropFrame.Full(_imageWidthPx, _imageHeightPx, 0);
      ViewPoint center = _view.ImageCenter;
      double fit = _view.Fit;
      // The frame's edges are pixel offsets from the image centre scaled by fit, for example Left
      // -400 at fit 0.5 lies 200 left of the centre.
      return new Rect(center.X + frame.Left * fit, center.Y + frame.Top * fit, frame.Width * fit, frame.Height * fit);
    }
  }

  private bool ShowsFrame => _mode == PickMode.None || _mode == PickMode.Ground || _mode == PickMode.Roof;

  internal static Point GripPoint(Rect frame, CropGrip grip)
  {
    double midX = (frame.Left + frame.Right) / 2;
    double midY = (frame.Top + frame.Bottom) / 2;
    // Sides sit at edge midpoints and corners at corners; any other grip falls to BottomRight.
    return grip switch
    {
      CropGrip.Left => new Point(frame.Left, midY),
      CropGrip.Top => new Point(midX, frame.Top),
      CropGrip.Right => new Point(frame.Right, midY),
      CropGrip.Bottom => new Point(midX, frame.Bottom),
      CropGrip.TopLeft => frame.TopLeft,
      CropGrip.TopRight => frame.TopRight,
      CropGrip.BottomLeft => frame.BottomLeft,
      _ => frame.BottomRight,
    };
  }

  private string FrameSizeLabel()
  {
    using (UiText.Use(_screenLanguage))
    {
      if (_image == null || _frame == null)
        return "";

      double metersPerPixel = _image.PixelSizeM;
      // For example, 800 px at 0.25 m reads as 200 m.
      return UiText.Format("MainWindowxaml.Text029", _frame.WidthPx * metersPerPixel, _frame.HeightPx * metersPerPixel);
    }
  }

  private Point ToCanvas(Point imagePoint)
  {
    using (UiText.Use(_screenLanguage))
    {
      ViewPoint screen = _view.ToScreen(new ViewPoint(imagePoint.X, imagePoint.Y));
      return new Point(screen.X, screen.Y);
    }
  }

  private void DrawLevelPoints()
  {
    using (UiText.Use(_screenLanguage))
    {
      if (_pointA is { } a)
        AddMarker(ToCanvas(a), "A");
      if (_pointB is { } b)
        AddMarker(ToCanvas(b), "B");
    }
  }

  private void AddMarker(Point at, string label)
  {
    using (UiText.Use(_screenLanguage))
    {
      var dot = new Ellipse { Width = PreviewLabelFontSize, Height = PreviewLabelFontSize, Stroke = PointBrush, StrokeThickness = 2, Fill = System.Windows.Media.Brushes.White };
      Canvas.SetLeft(dot, at.X - 6);
      Canvas.SetTop(dot, at.Y - 6);
      Overlay.Children.Add(dot);
      var tag = new TextBlock { Text = label, Foreground = PointBrush, FontWeight = System.Windows.FontWeights.Bold };
      Canvas.SetLeft(tag, at.X + 9);
      Canvas.SetTop(tag, at.Y - 20);
      Overlay.Children.Add(tag);
    }
  }

  private void RefreshUsageLabels()
  {
    using (UiText.Use(_screenLanguage))
    {
      // One timestamp serves the plan label, the trial test and the header.
      DateTimeOffset now = DateTimeOffset.UtcNow;
      CountLabel.Text = ServerGuidance.CountLabel(
        _usage,
        _fetchCount,
        ServerGuidance.PlanLabel(_status, now),
        ServerGuidance.IsTrialUsage(_status, now));
      // The header shows no usage while it is unknown or a login is required.
      HeaderCountLabel.Text = ImportText.HeaderCount(_headerUsageKnown && !_loginRequired ? _usage : null, _status, now);
    }
  }

}
