/*
 * Manages the window's saved work records: the history overlay and its buttons, and opening,
 * deleting and refetching records. It also saves and restores each record's work state, which is
 * the heading, crop frame, and roof and ground sample points. A record opened from the list is
 * loaded by id, while one reached by location is found by its tile ids or created new; both are
 * handed to OpenCachedSetAsync. SaveCacheState writes OpenSet together with the current work
 * state, and it runs before any switch so current work is not replaced unsaved. Sample points can
 * be held in _keptRoof and _keptGround until the roof tables exist or roof values are allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SybeRa.Core;

namespace SybeRa;

public partial class MainWindow
{
    /// <summary>作業欄に置ける地面標高の採り点の最大数</summary>
    private const int MaxGroundPoints = 20;
    /// <summary>作業欄に置ける屋根の高さの採り点の最大数</summary>
    private const int MaxRoofPoints = 100;

    /// <summary>
    /// 履歴ボタン。
    /// 履歴が無いか作業中ならそっと引っ込む
    /// そうでなければ履歴が開く
    /// ボタンの名前には何件あるかが書かれる
    /// </summary>
    private void RefreshCacheUi()
    {
        using var scope = UiText.Use(_screenLanguage);
        var count = _cacheEntries.Count;
        CacheButton.Content = ImportText.HistoryButton(count);
        // The history button is disabled while busy or when the history is empty, and its label
        // carries the entry count.
        CacheButton.IsEnabled = !_busy && count > 0;

        // An open history overlay is closed once the list empties or work starts, so a stale list
        // cannot be used.
        if (_overlay == OverlayKind.History && (count == 0 || _busy))
            CloseOverlay();

        // 開く／削除の有効性も、ここで一括で決める
        // （一覧の選択変更と再取得の両方から呼ばれる）
        var chosen = CacheList.SelectedItem is PhotoSetSummary;
        // Open and delete both need an idle window and a PhotoSetSummary selected in the list.
        CacheOpenButton.IsEnabled = !_busy && chosen;
        CacheDeleteButton.IsEnabled = !_busy && chosen;

        // 再取得ボタン。
        var showRefetch = (_openedFromCache
                || SybeRa.Core.RoofSlopeAbsence.HasFailure(_image, _ground?.Points?.Count > 0))
            && OpenSet?.Base.Range is not null && _image is not null;
        // Refetch shows when the image came from history or the roof-slope check reports a
        // failure. It also needs an open set with a range and a loaded image.
        RefetchButton.Visibility = showRefetch ? Visibility.Visible : Visibility.Collapsed;
        var now = DateTimeOffset.UtcNow;
        // GSI imagery checks its block reason through ImagerySelection and other sources through
        // FetchRules. A null reason means fetching is allowed.
        var blocked = OpenSet?.Base.Source == SybeRa.Core.ImagerySource.Gsi
            ? ImagerySelection.BlockReason(_status, _loginRequired, _settings.SiteUrl, now)
            : FetchRules.BlockReason(
                _status, _loginRequired, _settings.SiteUrl, now);
        // Enablement is set apart from visibility, so a hidden button can still be enabled.
        RefetchButton.IsEnabled = !_busy && blocked is null;
        // Only a visible non-GSI refetch shows the record's fetch count in its label.
        RefetchButton.Content = showRefetch && OpenSet!.Base.Source != SybeRa.Core.ImagerySource.Gsi
            ? UiText.Format("MainWindowxaml.Text089", OpenSet.Base.Range!.FetchCount)
            : UiText.Get("MainWindowxaml.Text090");
        // The roof panel's refetch button mirrors the main one.
        RoofRefetchButton.IsEnabled = RefetchButton.IsEnabled;
        RoofRefetchButton.Content = RefetchButton.Content;
    }

    /// 作業記録（PhotoSet）を開き直す
    private void OnCacheButtonClick(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        ShowHistory();
    }

    internal void ShowHistory()
    {
        using var scope = UiText.Use(_screenLanguage);
        // Does nothing while busy or with no records. The buttons are refreshed before the overlay
        // opens, then thumbnails start and the list takes keyboard focus.
        if (_busy || _cacheEntries.Count <= 0) return;
        RefreshCacheUi();
        ShowOverlay(OverlayKind.History, ImportText.HistoryName);
        StartHistoryThumbnails();
        CacheList.Focus();
    }

    private void OnCacheSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        RefreshCacheUi();
    }

    private async void OnCacheOpenClick(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        try
        {
            // Exceptions are caught inside the async void handler, and only the exception type
            // name is shown.
            if (CacheList.SelectedItem is PhotoSetSummary chosen) await OpenCachedEntryAsync(chosen.Id);
        }
        catch (Exception ex) { ShowError(UiText.Format("MainWindowxaml.Text091", ex.GetType().Name)); }
    }

    private async void OnCacheDoubleClick(object sender, MouseButtonEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        try
        {
            // Double-clicking takes the same path as the Open button.
            if (CacheList.SelectedItem is PhotoSetSummary chosen) await OpenCachedEntryAsync(chosen.Id);
        }
        catch (Exception ex) { ShowError(UiText.Format("MainWindowxaml.Text091", ex.GetType().Name)); }
    }

    private async void OnCacheDeleteClick(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        try
        {
            if (CacheList.SelectedItem is PhotoSetSummary chosen) await DeleteCachedEntryAsync(chosen.Id);
        }
        catch (Exception ex) { ShowError(UiText.Format("MainWindowxaml.Text092", ex.GetType().Name)); }
    }

    private async void OnRefetchClick(object sender, RoutedEventArgs e)
    {
        using var scope = UiText.Use(_screenLanguage);
        try
        {
            await RefetchAsync();
        }
        catch (Exception ex) { ShowError(UiText.Format("MainWindowxaml.Text093", ex.GetType().Name)); }
    }

    internal async Task OpenCachedEntryAsync(string id)
    {
        using var scope = UiText.Use(_screenLanguage);
        // Ignored while busy, after the window closed, without a cache, or while a confirmation is
        // pending.
        if (_busy || _closed || _cache is null || _confirm is not null) return;
        // If the current work cannot be saved, nothing is opened, so it is not replaced unsaved.
        if (!SaveCacheState())
        {
            ShowError(UiText.Get("MainWindowxaml.Text094"));
            return;
        }
        // 記録が無いか開けないときは、一覧を組み直して戻る
        var set = _cache.LoadSet(id);
        // A missing set, a set without a range, or an Unavailable result shows an error and
        // rebuilds the list. A Stopped result is left alone. save is false because the record
        // already exists.
        if (set?.Base.Range is null || await OpenCachedSetAsync(set, null, fromList: true, save: false, note: null) == CacheOpenResult.Unavailable)
        {
            // The window may have closed during the await.
            if (!_closed)
            {
                ShowError(UiText.Get("MainWindowxaml.Text095"));
                RefreshCacheList();
            }
        }
    }

    /// <summary>
    /// 記録を削除する。確かめのあとから始まった作業にまでは及ばない。
    /// </summary>
    internal async Task DeleteCachedEntryAsync(string id)
    {
        using var scope = UiText.Use(_screenLanguage);
        if (_busy || _cache is null || _confirm is not null) return;
        // summary can be null if the id is not listed; the message then gets a null label.
        var summary = _cacheEntries.FirstOrDefault(item => item.Id == id);
        if (!await ConfirmAsync(UiText.Format("MainWindowxaml.Text096", summary?.Label), ImportText.DeleteCacheTitle, ImportText.DeleteCacheOkName))
            return;
        // Rechecked after the awaited dialog, because the window may have closed or work may have
        // started meanwhile.
        if (_closed || _busy || _cache is null) return;
        StopHistoryThumbnails();
        var done = _cache.DeleteSet(id);
        // The list is rebuilt whether or not the deletion succeeded.
        RefreshCacheList();
        if (done)
        {
            // Dropping OpenSet keeps a later SaveCacheState from passing the deleted set to
            // SaveSet again.
            if (OpenSet?.Id == id)
            {
                // 作業中の記録だったなら、その印から手を離す
                OpenSet = null;
                _openedFromCache = false;
            }
        }
        RefreshCacheUi();
        // 片づいたのならそう言う
        if (done)
            ShowInfo(UiText.Get("MainWindowxaml.Text097"));
        else
            ShowError(UiText.Get("MainWindowxaml.Text098"));
    }

    /// <summary>
    /// いま開いている画像に使われたタイルだけをサーバから取り直し、同じ記録へ上書きする。
    /// </summary>
    internal async Task RefetchAsync()
    {
        using var scope = UiText.Use(_screenLanguage);
        var open = OpenSet;
        // Needs an open set with a range, an idle and open window, and nothing covering the
        // screen.
        if (open?.Base.Range is not { } range || _busy || _closed || Covered)
            return;
        if (!SaveCacheState())
        {
            ShowError(UiText.Get("MainWindowxaml.Text099"));
            return;
        }
        // Reselects the record's source, layer and center, then claims the fetch. It puts the
        // record's range in RangeBox and fetches with refetch set. The place text prefers the
        // typed input over the record label.
        SelectImagery(open.Base.Source, open.Base.Layer, open.Base.Center);
        if (!TryBeginFetch()) return;
        RangeBox.SelectedItem = range;
        await FetchAsync(open.Base.Center, _imagePlaceInput ?? open.Label, null, open.Label, refetch: true);
    }

    /// <summary>
    /// 選ばれた場所と幅を記録と照らし合わせて開く。
    /// </summary>
    private async Task<CacheOpenResult> OpenCachedBaseAsync(LatLng center, SolarRange range,
        IReadOnlyList<string> tileIds, string place, string? note, string imageInput)
    {
        using var scope = UiText.Use(_screenLanguage);
        // 保存に失敗したときは、いまの作業を上書きしないために開かない
        if (_cache is not { } cache) return CacheOpenResult.Unavailable;
        if (!SaveCacheState())
        {
            ShowError(UiText.Get("MainWindowxaml.Text094"));
            return CacheOpenResult.Stopped;
        }
        // 同じタイルの記録があればそれを開き、無ければ新しく作る
        var found = cache.FindSet(tileIds);
        // A new set gets a fresh id, the current time and empty quality text. It takes the
        // currently selected source and layer, no fills and an empty state. It is saved only when
        // newly made.
        var set = found ?? new PhotoSet(cache.NewId(), place, DateTimeOffset.UtcNow, "",
            new PhotoSetBase(center, range.EdgeMeters, range.PixelSizeM, range.Tiles, tileIds.ToArray(), SelectedSource, SelectedLayer),
            [], PhotoWorkState.Empty);
        return await OpenCachedSetAsync(set, imageInput, fromList: false, save: found is null, note);
    }

    /// <summary>PhotoSet の器から合成可能なタイル列へ復元する（材料の出所）。</summary>
    private static FetchedImage? BuildSet(PhotoCache cache, PhotoSet set, SolarRange range, bool withHeights)
    {
        // The null-forgiving operator only silences the compiler; missing tiles are checked next.
        // A tile from another source or layer also fails the rebuild.
        var tiles = set.Base.TileIds.Select(id => cache.LoadTile(id, withHeights)!).ToArray();
        if (tiles.Any(tile => tile is null ||
                              tile.Source != set.Base.Source ||
                              tile.Layer != set.Base.Layer))
            return null;
        // Mosaic ranges are stitched around the record's center, and a single-tile range uses its
        // one tile as is.
        FetchedImage image = range.IsMosaic
            ? MosaicBuilder.Build(set.Base.Center, range, [.. tiles])
            : tiles[0];
        // Fills are merged in recorded order, each within its canvas, and any missing fill tile
        // fails the whole rebuild. For example, 4 base tiles and 2 fills give one mosaic and then
        // 2 merges.
        foreach (var fill in set.Fills)
        {
            var fillTiles = fill.TileIds.Select(id => cache.LoadTile(id, withHeights)!).ToArray();
            if (fillTiles.Any(tile => tile is null)) return null;
            image = PhotoMerger.Merge(image, [.. fillTiles], fill.Canvas);
        }
        return image;
    }

    /// 記録から開いた作業状態を画面へ写す。
    ///
    /// 角度は必ず 0〜360 度に直す。
    /// 画像に収まらない枠は、画像全体の枠に戻す。
    private void RestoreState(PhotoWorkState state, bool tablesShown)
    {
        using var scope = UiText.Use(_screenLanguage);
        if (_image is null) return;
        _headingDeg = ImageGeometry.NormalizeHeadingDeg(state.HeadingDeg);
        // The saved frame is checked against the normalized heading and the planner's margin.
        _frame = state.Frame is { } saved && saved.FitsWithin(_imageWidthPx, _imageHeightPx, _headingDeg,
            FillPlanner.FrameMarginPx(_image))
            ? saved : CropFrame.Full(_imageWidthPx, _imageHeightPx, _headingDeg);
        // 前の画像の採り点は捨てる
        _roofPoints.Clear(); _ground = null;
        if (!tablesShown)
        {
            // 屋根の表がまだ無いので採り点は預かるだけ。
            // 確定は屋根の表が出来てから RestoreKeptPoints が行う
            _keptRoof = state.RoofPoints; _keptGround = state.GroundPoints;
        }
        else RestorePoints(state.RoofPoints, state.GroundPoints);
    }

    /// 構成比較表が出来てから、預かっていた採り点を確定する。
    private bool RestoreKeptPoints()
    {
        using var scope = UiText.Use(_screenLanguage);
        // Returns false when nothing is held, roof values are not allowed, the tables are missing,
        // or there is no image. True means the points were placed.
        if ((_keptRoof is null && _keptGround is null) || !RoofAllowed || !HasRoofTables || _image is null)
            return false;
        // Either held list may be null and is then treated as empty.
        RestorePoints(_keptRoof ?? [], _keptGround ?? []);
        return true;
    }

    /// 屋根の値を扱えないうちは、採り点を一時に預かる。
    private bool SetAsidePointsIfNotAllowed()
    {
        using var scope = UiText.Use(_screenLanguage);
        // && binds tighter than ||, so this returns false when roof values are allowed or there
        // are no points at all.
        if (RoofAllowed || _roofPoints.Count == 0 && _ground is null)
            return false;
        // ??= keeps lists already held instead of overwriting them with the current points.
        _keptRoof ??= _roofPoints.Select(point => new ImagePoint(point.X, point.Y)).ToArray();
        _keptGround ??= _ground?.Points.Select(point => new ImagePoint(point.X, point.Y)).ToArray() ?? [];
        _roofPoints.Clear();
        _ground = null;
        return true;
    }

    /// <summary>
    /// 保存された地面・屋根の採り点を、いまの画像から読み直す。
    /// 上限を超える分は捨て、値の読めない点は採らない
    /// </summary>
    private void RestorePoints(IReadOnlyList<ImagePoint> roofPoints, IReadOnlyList<ImagePoint> groundPoints)
    {
        using var scope = UiText.Use(_screenLanguage);
        if (_image is null) return;
        // Clearing the held lists here stops the same points from being restored twice.
        _roofPoints.Clear(); _ground = null; _keptRoof = _keptGround = null;
        List<GroundPoint> opened = [];
        // Ground is read before roof because roof heights use the ground height. With 25 saved
        // ground points, only the first 20 are read and unreadable ones are dropped.
        foreach (var point in groundPoints.Take(MainWindow.MaxGroundPoints))
        {
            var reading = RoofHeights.ReadGround(_image, point.X, point.Y);
            if (reading.Kind == GroundReadingKind.Ok && reading.ElevationM is { } value)
                opened.Add(new GroundPoint(point.X, point.Y, value));
        }
        _ground = opened.Count > 0 ? new GroundChoice(opened) : null;
        foreach (var point in roofPoints.Take(MainWindow.MaxRoofPoints))
        {
            // Roof readings get the ground height or null. Points without a height are skipped,
            // and at most 100 are read.
            var reading = RoofHeights.Read(_image, point.X, point.Y, _ground?.GroundM);
            if (reading.HeightM is { } value)
                _roofPoints.Add(new RoofPoint(point.X, point.Y, value, reading.LowQuality, reading.Slope, reading.Warped));
        }
    }

    /// <summary>
    /// 取得した画像を新しい記録として開き、保存する。保存できたかを返す。
    /// </summary>
    private bool StartCacheSet(LatLng center, SolarRange range, IReadOnlyList<string> tileIds, string place, FetchedImage image)
    {
        using var scope = UiText.Use(_screenLanguage);
        // With no cache, no tile ids or any null id, nothing is created and OpenSet is unchanged.
        if (_cache is not { } cache || tileIds.Count == 0 || tileIds.Any(id => id is null)) return false;
        // Source, layer and quality come from the fetched image, not from the current selection.
        OpenSet = new PhotoSet(cache.NewId(), place, DateTimeOffset.UtcNow, image.ImageryQuality,
            new PhotoSetBase(center, range.EdgeMeters, range.PixelSizeM, range.Tiles, tileIds.ToArray(),
            image.Source, image.Layer), [], PhotoWorkState.Empty);
        // The list is refreshed even when saving failed.
        var saved = SaveCacheState();
        RefreshCacheList();
        return saved;
    }

    /// 補い撮りしたタイルを、開いている記録に添える
    private void RecordFill(IReadOnlyList<FetchedImage> tiles, PixelRect? limit)
    {
        using var scope = UiText.Use(_screenLanguage);
        var open = OpenSet;
        if (open is null) return;
        // A tile with no cache id could not be reloaded later, so the record is released.
        if (tiles.Any(tile => tile.CacheId is null))
        {
            // 保存されていないタイルがあれば、記録から手を離す
            OpenSet = null;
            _openedFromCache = false;
            return;
        }
        // The fill's tile ids and limit are appended to the record, and the save result is
        // ignored.
        OpenSet = open with
        {
            Fills = [.. open.Fills, new PhotoSetFill([.. tiles.Select(tile => tile.CacheId!)], limit)],
        };
        SaveCacheState();
    }

    /// <summary>
    /// 作業状態の保存に最後に失敗した理由。成功したときは null
    /// </summary>
    internal string? LastCacheStateSaveFailure { get; private set; }

    private bool SaveCacheState()
    {
        using var scope = UiText.Use(_screenLanguage);
        // With no cache, open set or image there is nothing to save, and that counts as success.
        LastCacheStateSaveFailure = null;
        if (_cache is not { } cache || OpenSet is not { } open || _image is null) return true;
        // operation names the current stage for RecordStateSaveFailure. The restart makes the
        // elapsed time cover only the SaveSet stage once it begins.
        var operation = "窓の作業状態の組み立て";
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Held points win over on-screen ones, because the on-screen lists are empty while
            // points are held.
            var roofPoints = _keptRoof ?? _roofPoints.Select(point => new ImagePoint(point.X, point.Y)).ToArray();
            var groundPoints = _keptGround ?? _ground?.Points
                .Select(point => new ImagePoint(point.X, point.Y)).ToArray() ?? [];
            // OpenSet takes the new state before SaveSet runs, so memory holds it even if the
            // write fails.
            OpenSet = open with
            {
                State = new PhotoWorkState(_headingDeg, _frame, roofPoints,
                    groundPoints)
            };
            operation = "窓から SaveSet の呼び出し";
            stopwatch.Restart();
            var ok = cache.SaveSet(OpenSet, out var failure);
            LastCacheStateSaveFailure = failure;
            return ok;
        }
        catch (Exception exception)
        {
            LastCacheStateSaveFailure = cache.RecordStateSaveFailure(operation, exception, open,
                stopwatch.ElapsedMilliseconds);
            return false;
        }
    }

    /// <summary>
    /// 記録に残っているタイルで合成の欠けを埋め、埋めた枚数を返す
    /// </summary>
    private async Task<int> PrefillMosaicAsync(MosaicSession mosaic, IReadOnlyList<CachedTile?> found)
    {
        using var scope = UiText.Use(_screenLanguage);
        var stored = 0;
        // found is indexed by mosaic position. Null entries and unreadable tiles leave their slot
        // missing, and only stored tiles are counted.
        foreach (var index in mosaic.Missing())
        {
            if (found[index] is not { } tile) continue;
            if (await LoadCachedTileAsync(tile.Id) is { } restored)
            {
                mosaic.Store(index, restored);
                stored++;
            }
        }
        return stored;
    }

    /// <summary>
    /// 記録にある 1 枚のタイルを背景で読む。高さの値も読むかどうかは、
    /// いま屋根の値を扱う状態かで決める
    /// </summary>
    private async Task<FetchedImage?> LoadCachedTileAsync(string id)
    {
        using var scope = UiText.Use(_screenLanguage);
        if (_cache is not { } cache) return null;
        // Height values are loaded when roof values are allowed or when no status exists yet.
        var withHeights = RoofAllowed || _status is null;
        // The tile is read off the UI thread, and any exception is returned as null like a missing
        // tile.
        try { return await Task.Run(() => cache.LoadTile(id, withHeights)); }
        catch (Exception) { return null; }
    }
}
