/*
 * Keeps fetched images and the sets built from them on disk under Root, and reads them back for
 * reuse. Save builds a tile folder under a temporary name and renames it into place, and
 * WriteAtomic replaces single files the same way, so ReadTile only sees finished records. ReadTile
 * rejects records that are too large, of another FormatVersion or carrying a different id. Sets
 * hold only tile ids: Open reloads those tiles into one image, while Cleanup and DeleteSet remove
 * tiles that are expired or no longer referenced. _inUse and _version are shared under _gate, and
 * tiles named in the latest SetInUse call stay usable past Lifetime.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeRa.Core;

/// <summary>
/// 写真を取りに行くときの条件(中心座標・画素の大きさ・半径・ずれ・出どころ・レイヤー)です。
/// </summary>
public readonly record struct TileRequest(
    LatLng Center,
    double PixelSizeM,
    double RadiusM,
    TileOffset Offset,
    ImagerySource Source = ImagerySource.Google,
    string Layer = "latest")
{
    /// <summary>同じ場所とみなす中心どうしの距離の上限(メートル)です。</summary>
    public const double SamePlaceToleranceM = 1d;

    /// <summary>条件がすべて同じで、中心が<see cref="SamePlaceToleranceM"/>以内なら同じ場所とみなします。</summary>
    public bool SamePlace(TileRequest other) =>
        Source == other.Source
        && Layer == other.Layer
        && Math.Abs(PixelSizeM - other.PixelSizeM) < 1e-9
        && Math.Abs(RadiusM - other.RadiusM) < 1e-6
        && Math.Abs(Offset.EastM - other.Offset.EastM) < 1e-6
        && Math.Abs(Offset.NorthM - other.Offset.NorthM) < 1e-6
        && DistanceM(Center, other.Center) <= SamePlaceToleranceM;

    /// <summary>二点間のおおよその距離(メートル)です。</summary>
    public static double DistanceM(LatLng a, LatLng b)
    {
        // One degree of latitude is taken as 111320 m, so a 0.00001° difference gives about 1.11
        // m, which is already beyond SamePlaceToleranceM.
        double north = (a.Lat - b.Lat) * 111320d;
        // Longitude degrees shrink with the cosine of the mean latitude: at 35° the cosine is
        // about 0.819, so 0.00001° east is about 0.91 m.
        double east = (a.Lng - b.Lng) * 111320d * Math.Cos((a.Lat + b.Lat) / 2d * Math.PI / 180d);
        // Treats the two offsets as a flat right triangle, which is close enough over the
        // one-metre tolerance it is compared against.
        return Math.Sqrt(north * north + east * east);
    }

    /// <summary>
    /// PixelSizeM is shown in centimetres, so 0.25 prints as 25 cm.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture,
        $"取得の要求(中心 {Center}・半径 {RadiusM:0.#} m・1 画素 {PixelSizeM * 100d:0.#} cm)");
}

/// <summary>
/// ハードディスクに止めておいた写真です。取りに行った条件ともらった日時を持ち、
/// 同じ場所・同じ条件の要求にはこの写真を使います。
/// </summary>
/// <param name="Id">覚えた写真の数字です。</param>
/// <param name="Request">その写真を取りに行った条件です。</param>
/// <param name="FetchedAt">もらった日時です。</param>
/// <param name="WidthPx">写真の横幅(画素数)です。</param>
/// <param name="HeightPx">写真の高さ(画素数)です。</param>
/// <param name="PixelSizeM">一画素の大きさ(メートル)です。</param>
/// <param name="OriginEastingM">画像の左上のUTM東距(メートル)です。</param>
/// <param name="OriginNorthingM">画像の左上のUTM北距(メートル)です。</param>
/// <param name="UtmZone">UTMの帯の番号です。</param>
/// <param name="ImageryQuality">撮れた品質の印です。</param>
/// <param name="Bytes">写真の大きさ(バイト)です。</param>
public sealed record CachedTile(
    string Id,
    TileRequest Request,
    DateTimeOffset FetchedAt,
    int WidthPx,
    int HeightPx,
    double PixelSizeM,
    double? OriginEastingM,
    double? OriginNorthingM,
    int? UtmZone,
    string ImageryQuality,
    long Bytes)
{
    /// <summary>使えなくなる日時です。</summary>
    public DateTimeOffset ExpiresAt => FetchedAt + PhotoCache.Lifetime;

    public override string ToString() => $"覚えた写真 {Id}";
}

/// <summary>
/// 取得した写真をハードディスクに覚えておく場所です。
/// 写真は <c>tiles/番号/</c>(画像 image.png・条件 tile.json・高さの表・見本 thumbnail.png)、
/// 写真の組は <c>sets/番号.json</c> に置きます。
/// もらってから <see cref="Lifetime"/> を過ぎた写真は、使っている最中のものを除いて使わず、片づけで消します。
/// </summary>
public sealed class PhotoCache
{
    /// <summary>写真を覚えておける期間です。</summary>
    public static TimeSpan Lifetime { get; } = TimeSpan.FromDays(30);

    /// <summary>置き場所を既定から変える環境変数です。</summary>
    public const string DirectoryEnvironmentVariable = "SYBERA_CACHE_DIR";

    /// <summary>
    /// Layout under Root is tiles/&lt;id&gt;/ (image.png, tile.json, heights/&lt;index&gt;/ and the
    /// thumbnail) and sets/&lt;id&gt;.json.
    /// </summary>
    const string TilesFolder = "tiles";
    const string SetsFolder = "sets";
    const string HeightsFolder = "heights";
    const string ImageFile = "image.png";
    const string TileFile = "tile.json";
    const string SetExtension = ".json";
    const string FailureLogFile = "state-save-failures.log";
    /// <summary>
    /// Records written with any other version read back as null and are treated as absent.
    /// </summary>
    const int FormatVersion = 1;
    /// <summary>
    /// 4L &lt;&lt; 20 is 4,194,304 bytes (4 MiB). Larger tile.json or set files are refused before
    /// they are deserialized.
    /// </summary>
    const long MaxRecordBytes = 4L << 20;
    /// <summary>
    /// Once the failure log passes 64 KiB, the next entry replaces the whole file instead of being
    /// appended.
    /// </summary>
    const long MaxFailureLogBytes = 64 * 1024;

    /// <summary>書きかけのまま残ったものを消してよいとみなすまでの時間です。</summary>
    static readonly TimeSpan LeftoverAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Read-only properties such as ExpiresAt are not written, so they are always recomputed from
    /// FetchedAt. Enums are stored by name.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Guards _inUse and _version. _inUse is only ever swapped for a new set and never changed in
    /// place, so a copy taken under the lock stays consistent.
    /// </summary>
    readonly object _gate = new();
    HashSet<string> _inUse = new(StringComparer.Ordinal);
    int _version;

    /// <param name="root">置き場所のフォルダです。無ければ作ります。</param>
    public PhotoCache(string root)
    {
        // A relative root is resolved against the current directory once, so later path building
        // does not depend on it changing.
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Path.Combine(Root, TilesFolder));
        // The sets folder must exist before WriteAtomic can write its temporary file there. Tile
        // folders are created per tile by Save.
        Directory.CreateDirectory(Path.Combine(Root, SetsFolder));
    }

    /// <summary>既定の置き場所(%LocalAppData%\SybeRa\cache。環境変数があればそちら)です。</summary>
    public static string DefaultRoot =>
        Environment.GetEnvironmentVariable(DirectoryEnvironmentVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SybeRa", "cache");

    public static PhotoCache CreateDefault() => new(DefaultRoot);

    /// <summary>置き場所のフォルダです。</summary>
    public string Root { get; }

    /// <summary>写真を覚えたり消したりするたびに変わる数です。枚数が同じでも入れ替わりが分かります。</summary>
    public int Version
    {
        get { lock (_gate) return _version; }
    }

    /// <summary>新しい写真・写真の組の番号です。</summary>
    public string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>開いている組の写真です。期限を過ぎても、使っている間は消しません。</summary>
    public void SetInUse(IEnumerable<string> tileIds)
    {
        // The caller's sequence is copied and its duplicates collapse before the lock is taken, so
        // later changes to that sequence have no effect.
        var ids = new HashSet<string>(tileIds, StringComparer.Ordinal);
        lock (_gate) _inUse = ids;
    }

    // ---- 写真 ----

    /// <summary>
    /// 写真を覚え、その番号を返します。書けなかったときは null です。
    /// 書きかけは別の名前のフォルダに作り、できあがってから名前を付け替えます。
    /// </summary>
    public string? Save(TileRequest request, FetchedImage image)
    {
        var id = NewId();
        // If the image carries no fetch time, the lifetime starts now.
        var tile = new CachedTile(id, request, image.FetchedAt ?? DateTimeOffset.UtcNow,
            image.WidthPx, image.HeightPx, image.PixelSizeM,
            image.OriginEastingM, image.OriginNorthingM, image.UtmZone,
            image.ImageryQuality, image.ImageBytes.LongLength);
        // Height table contents go to their own files. Only their job and missing-slope details
        // travel in tile.json, through TableRecord.
        var record = new TileRecord(FormatVersion, tile, image.GridConvergenceDeg, image.ImageryDate,
            image.Attribution, image.Center, image.Coverage, image.Lattice, image.HeightsMissing,
            image.Heights?.Select(TableRecord.Of).ToArray(), image.Source, image.Layer);
        // The ".tmp" suffix contains a dot, which IsId rejects, so listings never take the staging
        // folder for a tile. Cleanup removes it after LeftoverAge if it is left behind.
        var staging = Path.Combine(Root, TilesFolder, id + ".tmp");
        try
        {
            Directory.CreateDirectory(staging);
            File.WriteAllBytes(Path.Combine(staging, ImageFile), image.ImageBytes);
            // Each table gets the folder heights/0, heights/1 and so on, in list order. LoadTile
            // and StoreFacesResult locate tables by that index.
            for (var index = 0; index < (image.Heights?.Count ?? 0); index++)
                WriteTable(Path.Combine(staging, HeightsFolder, Index(index)), image.Heights![index]);
            // tile.json is written last, so a staging folder without it never reads as a tile.
            File.WriteAllBytes(Path.Combine(staging, TileFile), JsonSerializer.SerializeToUtf8Bytes(record, Json));
            // Renaming the whole folder makes the tile appear complete or not at all.
            Directory.Move(staging, TileFolder(id));
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            // Removing the staging folder is best effort. If that fails too, Cleanup removes the
            // leftover once it is a day old.
            TryDelete(staging);
            return null;
        }
        // The version only changes after the folder has its final name.
        lock (_gate) _version++;
        return id;
    }

    /// <summary>使える(期限内か、使っている最中の)写真の一覧です。</summary>
    public IReadOnlyList<CachedTile> Tiles()
    {
        var now = DateTimeOffset.UtcNow;
        // Expired records are read too and dropped here, unless they are in use.
        return ReadTiles().Values.Where(tile => Usable(tile, now)).ToArray();
    }

    /// <summary>同じ場所・同じ条件で取った、使える写真のうち一番新しいものです。</summary>
    public CachedTile? FindTile(TileRequest request)
        => Tiles().Where(tile => tile.Request.SamePlace(request)).MaxBy(tile => tile.FetchedAt);

    /// <summary>
    /// 覚えた写真を読み直します。無い・読めない・期限切れなら null です。
    /// <paramref name="withHeights"/> が false なら高さの表は読みません。
    /// </summary>
    public FetchedImage? LoadTile(string id, bool withHeights)
    {
        // Returns null for a malformed id, a missing or rejected record, or a tile that is expired
        // and not in use.
        if (!IsId(id) || ReadTile(id) is not { } record || !Usable(record.Tile, DateTimeOffset.UtcNow))
            return null;
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(Path.Combine(TileFolder(id), ImageFile));
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return null;
        }

        IReadOnlyList<HeightTable>? heights = null;
        var missing = record.HeightsMissing;
        // With no stored tables, the recorded HeightsMissing value is passed on unchanged.
        if (record.Heights is { Count: > 0 } stored)
        {
            if (!withHeights)
            {
                missing = RoofHeightAbsence.NotRequested;
            }
            else
            {
                // Tables are all or nothing: if any one fails to read, none are returned and the
                // reason becomes Unreadable.
                var tables = stored.Select((table, index) => ReadTable(id, index, table)).ToArray();
                if (tables.All(table => table is not null))
                    heights = tables!;
                else
                    missing = RoofHeightAbsence.Unreadable;
            }
        }

        var tile = record.Tile;
        // FetchedAt is carried over so that saving this image again keeps the original fetch time
        // instead of restarting Lifetime.
        return new FetchedImage(bytes, tile.WidthPx, tile.HeightPx, tile.PixelSizeM, record.GridConvergenceDeg,
            tile.ImageryQuality, record.ImageryDate, record.Attribution, record.Center, null,
            tile.OriginEastingM, tile.OriginNorthingM, tile.UtmZone, record.Coverage, record.Lattice,
            heights, missing!, id, record.Source, record.Layer)
        {
            FetchedAt = tile.FetchedAt,
        };
    }

    /// <summary>
    /// あとから届いた屋根の面を、その仕事番号を待っていた写真の高さの表に書き足します。
    /// 書けた写真があれば true です。
    /// </summary>
    public bool StoreFacesResult(string job, RoofFacesResult result)
    {
        // A job that SafeJob rejects matches no tile.
        if (RoofFacesContinuation.SafeJob(job) is null)
            return false;
        var stored = false;
        // Every tile folder is scanned, expired ones included, since any of them may be waiting on
        // this job.
        foreach (var id in TileIds())
        {
            if (ReadTile(id) is not { Heights: { } tables } record)
                continue;
            // replaced collects every change for this tile, so a second matching table in the same
            // tile keeps the first one's update when tile.json is rewritten.
            var replaced = tables.ToArray();
            for (var index = 0; index < replaced.Length; index++)
            {
                if (replaced[index].FacesJob != job)
                    continue;
                try
                {
                    // The table files are written before tile.json. If the tile.json write fails,
                    // the new files stay while the record keeps the old job.
                    WriteTable(Path.Combine(TileFolder(id), HeightsFolder, Index(index)), result.Table);
                    replaced[index] = TableRecord.Of(result.Table);
                    WriteAtomic(Path.Combine(TileFolder(id), TileFile),
                        JsonSerializer.SerializeToUtf8Bytes(record with { Heights = replaced }, Json));
                    stored = true;
                }
                catch (Exception exception) when (IsStorageProblem(exception))
                {
                    // この写真には書けなかった。ほかの写真は続ける
                }
            }
        }
        // True when at least one table was written through to tile.json.
        return stored;
    }

    // ---- 写真の組 ----

    /// <summary>もとの写真の並びがちょうどこれである組のうち、一番新しいものです。</summary>
    public PhotoSet? FindSet(IReadOnlyList<string> tileIds)
        => ReadSets().Where(set => set.Base.TileIds.SequenceEqual(tileIds, StringComparer.Ordinal))
            .MaxBy(set => set.CreatedAt);

    /// <summary>組を読み直します。無い・読めないなら null です。</summary>
    public PhotoSet? LoadSet(string id)
    {
        if (!IsId(id))
            return null;
        try
        {
            var path = SetPath(id);
            // A missing or oversized file reads as no set.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxRecordBytes)
                return null;
            var record = JsonSerializer.Deserialize<SetRecord>(File.ReadAllBytes(path), Json);
            // The id inside the file must match its file name, and the base tile list must be
            // present.
            return record is { Version: FormatVersion, Set: { } set } && set.Id == id && set.Base?.TileIds is not null
                ? set : null;
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return null;
        }
    }

    /// <summary>組を書きます。書けなかったときは理由を <paramref name="failure"/> に入れて false を返します。</summary>
    public bool SaveSet(PhotoSet set, out string? failure)
    {
        failure = null;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // IsStorageProblem catches this ArgumentException, so a bad id is logged and reported
            // through failure like a write error.
            if (!IsId(set.Id))
                throw new ArgumentException("組の番号に使えない文字があります。", nameof(set));
            WriteAtomic(SetPath(set.Id), JsonSerializer.SerializeToUtf8Bytes(new SetRecord(FormatVersion, set), Json));
            return true;
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            // The message also goes to the failure log, with the time spent before the error.
            failure = RecordStateSaveFailure("SaveSet の書き込み", exception, set, stopwatch.ElapsedMilliseconds);
            return false;
        }
    }

    /// <summary>
    /// 組を消します。ほかの組も使っておらず、使っている最中でもない写真は一緒に消します。
    /// 組が残っていなければ true です。
    /// </summary>
    public bool DeleteSet(string id)
    {
        if (!IsId(id))
            return false;
        // The set is read before its file goes, so its tile ids are still known afterwards.
        var set = LoadSet(id);
        try
        {
            // Deleting a file that is not there does not throw, so an unknown id with a valid name
            // returns true.
            File.Delete(SetPath(id));
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return false;
        }
        // An unreadable set has its file removed, but no tiles are touched.
        if (set is null)
            return true;

        // Read after the delete, so the removed set no longer protects its own tiles. Any tile
        // also listed by another set is kept.
        var keep = ReadSets().SelectMany(other => other.AllTileIds).ToHashSet(StringComparer.Ordinal);
        lock (_gate) keep.UnionWith(_inUse);
        // Each tile id counts once. A path that no longer exists also counts as deleted, because
        // TryDelete reports success for it.
        var removed = set.AllTileIds.Distinct(StringComparer.Ordinal)
            .Where(tileId => !keep.Contains(tileId) && IsId(tileId))
            .Count(tileId => TryDelete(TileFolder(tileId)));
        if (removed > 0)
            lock (_gate) _version++;
        return true;
    }

    /// <summary>開ける組の一覧です。新しい順に並べます。</summary>
    public IReadOnlyList<PhotoSetSummary> ListSets()
    {
        var now = DateTimeOffset.UtcNow;
        // All tiles are read once and shared by every set instead of being reread per set.
        var tiles = ReadTiles();
        var list = new List<PhotoSetSummary>();
        foreach (var set in ReadSets())
        {
            // Sets with any missing or unusable tile are left out of the list.
            if (ExpiresAt(set, tiles, now) is not { } expires)
                continue;
            list.Add(new PhotoSetSummary(set.Id, set.Label, set.CreatedAt, set.Base.EdgeMeters,
                set.Base.PixelSizeM, set.ImageryQuality, DaysLeft(expires, now), set.Base.Source, set.Base.Layer));
        }
        return list.OrderByDescending(summary => summary.CreatedAt).ToArray();
    }

    /// <summary>組の写真のうち、一番早く期限が来るものまでの残りの日数です。</summary>
    public int DaysLeft(PhotoSet set)
    {
        var now = DateTimeOffset.UtcNow;
        // Zero when any tile of the set is missing or unusable.
        return ExpiresAt(set, ReadTiles(set.AllTileIds), now) is { } expires ? DaysLeft(expires, now) : 0;
    }

    /// <summary>
    /// 組の写真を読み、つなぎ・補い撮りを重ねて 1 枚に戻します。
    /// 写真が欠けているか、組と出どころが違うときは null です。
    /// </summary>
    public FetchedImage? Open(PhotoSet set, SolarRange range, bool withHeights)
    {
        var tiles = set.Base.TileIds.Select(id => LoadTile(id, withHeights)).ToArray();
        // Base tiles must all load and share the set's source and layer. An empty base list also
        // fails.
        if (tiles.Length == 0 || tiles.Any(tile => tile is null || tile.Source != set.Base.Source || tile.Layer != set.Base.Layer))
            return null;
        // Without a mosaic range, only the first base tile is used.
        var image = range.IsMosaic ? MosaicBuilder.Build(set.Base.Center, range, tiles!) : tiles[0]!;
        // Fills are merged in stored order, each on top of the result so far. A single missing
        // fill tile fails the whole open.
        foreach (var fill in set.Fills)
        {
            var fillTiles = fill.TileIds.Select(id => LoadTile(id, withHeights)).ToArray();
            if (fillTiles.Any(tile => tile is null))
                return null;
            image = PhotoMerger.Merge(image, fillTiles!, fill.Canvas);
        }
        return image;
    }

    /// <summary>
    /// 作業の状態を保存できなかったことを置き場所の記録に書き足し、その説明を返します。
    /// 記録が書けなくても説明は返します。
    /// </summary>
    public string RecordStateSaveFailure(string operation, Exception exception, PhotoSet set, long elapsedMilliseconds)
    {
        // The returned text names the operation, exception type and message, set id and elapsed
        // milliseconds.
        var text = string.Create(CultureInfo.InvariantCulture,
            $"{operation}に失敗しました({exception.GetType().Name}: {exception.Message})。組 {set.Id}、{elapsedMilliseconds} ms");
        try
        {
            var path = Path.Combine(Root, FailureLogFile);
            var line = string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow:O} {text}{Environment.NewLine}");
            // When the log is over the limit, this entry replaces its contents, so the log is
            // capped near 64 KiB plus one line.
            if (File.Exists(path) && new FileInfo(path).Length > MaxFailureLogBytes)
                File.WriteAllText(path, line);
            else
                File.AppendAllText(path, line);
        }
        catch (Exception problem) when (IsStorageProblem(problem))
        {
            // 記録は書けなくてもよい
        }
        return text;
    }

    /// <summary>
    /// 期限の過ぎた写真(使っている最中のものを除く)、写真の欠けた組、書きかけの残りを消します。
    /// 片づけはどこで失敗しても例外を出しません。
    /// </summary>
    public void Cleanup()
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            HashSet<string> inUse;
            // Works from a snapshot, so a SetInUse call during the pass does not change which
            // tiles it spares.
            lock (_gate) inUse = new HashSet<string>(_inUse, StringComparer.Ordinal);

            // Holds the ids of tile folders that still exist after the pass; any set naming an id
            // outside it is removed below.
            var kept = new HashSet<string>(StringComparer.Ordinal);
            var removed = 0;
            foreach (var folder in Entries(Path.Combine(Root, TilesFolder), directories: true))
            {
                var id = Path.GetFileName(folder);
                var tile = IsId(id) ? ReadTile(id)?.Tile : null;
                if (tile is null)
                {
                    // 書きかけか壊れたもの。書いている最中かもしれないので、古いものだけ消す
                    if (OlderThan(folder, now, LeftoverAge))
                        TryDelete(folder);
                    else if (IsId(id))
                        kept.Add(id);
                }
                else if (!Usable(tile, now, inUse) && TryDelete(folder))
                {
                    removed++;
                }
                else
                {
                    kept.Add(id);
                }
            }

            foreach (var file in Entries(Path.Combine(Root, SetsFolder), directories: false))
            {
                var name = Path.GetFileName(file);
                // Names not ending in .json, such as WriteAtomic temporaries, count as unreadable
                // and are removed only once they are older than LeftoverAge.
                var set = name.EndsWith(SetExtension, StringComparison.Ordinal)
                    ? LoadSet(name[..^SetExtension.Length]) : null;
                // An unreadable set waits for LeftoverAge before removal. A readable one goes as
                // soon as any of its tiles is gone.
                if (set is null ? OlderThan(file, now, LeftoverAge) : set.AllTileIds.Any(id => !kept.Contains(id)))
                    TryDelete(file);
            }

            // Only removed tiles bump the version. Set files and leftovers do not.
            if (removed > 0)
                lock (_gate) _version++;
        }
        catch (Exception)
        {
            // 片づけは次の機会にやり直せばよい
        }
    }

    // ---- 見本 ----

    /// <summary>
    /// 組の見本を作ります。写真ごとの見本は写真のフォルダに残して使い回します。
    /// 組・写真が無いか読めないときは null です。
    /// </summary>
    public PhotoThumbnail? LoadThumbnail(string id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DateTime written;
        try
        {
            if (!IsId(id) || !File.Exists(SetPath(id)))
                return null;
            // The set file's write time is taken before the set is loaded and kept in the
            // thumbnail, for IsThumbnailCurrent.
            written = File.GetLastWriteTimeUtc(SetPath(id));
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return null;
        }
        if (LoadSet(id) is not { } set)
            return null;
        var now = DateTimeOffset.UtcNow;
        var tiles = ReadTiles(set.AllTileIds);
        // No thumbnail for a set with any missing or unusable tile.
        if (ExpiresAt(set, tiles, now) is not { } expires)
            return null;

        var baseTiles = set.Base.TileIds.Select(tileId => tiles[tileId]).ToArray();
        // Several tiles can only be placed using their UTM origins. A single tile without one is
        // placed at 0,0.
        if (baseTiles.Length > 1 && baseTiles.Any(tile => tile.OriginEastingM is null || tile.OriginNorthingM is null))
            return null;
        var previews = new List<byte[]>();
        foreach (var tile in baseTiles)
        {
            // Cancellation is checked before each tile, because making a preview can mean decoding
            // a full image.
            cancellationToken.ThrowIfCancellationRequested();
            if (TilePreview(tile) is not { } preview)
                return null;
            previews.Add(preview);
        }
        var frames = baseTiles.Select(tile => new TileFrame(tile.OriginEastingM ?? 0, tile.OriginNorthingM ?? 0,
            tile.WidthPx, tile.HeightPx)).ToArray();
        // The canvas side in pixels is the edge over the pixel size, rounded: 100 m at 0.25 m
        // gives 400.
        var png = PhotoThumbnails.Compose(previews, frames, set.Base.Tiles, set.Base.PixelSizeM,
            (int)Math.Round(set.Base.EdgeMeters / set.Base.PixelSizeM), cancellationToken);
        return png is null ? null : new PhotoThumbnail(set, expires, png, written);
    }

    /// <summary>見本の期限までの残りです。過ぎていれば 0 以下です。</summary>
    public TimeSpan ThumbnailTimeLeft(PhotoThumbnail thumbnail) => thumbnail.ExpiresAt - DateTimeOffset.UtcNow;

    /// <summary>見本のもとの組と写真が、まだ置き場所にあるか。</summary>
    public bool IsThumbnailPresent(PhotoThumbnail thumbnail)
    {
        try
        {
            // Checks only that the files exist. Expiry and readability are not checked.
            return IsId(thumbnail.Set.Id) && File.Exists(SetPath(thumbnail.Set.Id))
                && thumbnail.Set.Base.TileIds.All(id => IsId(id)
                    && File.Exists(Path.Combine(TileFolder(id), ImageFile))
                    && File.Exists(Path.Combine(TileFolder(id), TileFile)));
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return false;
        }
    }

    /// <summary>見本を作ったあとで、組のもとの写真が入れ替わっていないか。</summary>
    public bool IsThumbnailCurrent(PhotoThumbnail thumbnail)
    {
        try
        {
            if (!IsId(thumbnail.Set.Id) || !File.Exists(SetPath(thumbnail.Set.Id)))
                return false;
            // An unchanged write time means the set is unchanged.
            if (File.GetLastWriteTimeUtc(SetPath(thumbnail.Set.Id)) == thumbnail.SetWrittenAtUtc)
                return true;
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return false;
        }
        // 組は書き直された。作業の状態だけの書き直しなら、見本はそのまま使える
        return LoadSet(thumbnail.Set.Id) is { } stored
            && stored.Base.TileIds.SequenceEqual(thumbnail.Set.Base.TileIds, StringComparer.Ordinal);
    }

    // ---- 中身 ----

    /// <summary>tile.json の中身です。</summary>
    sealed record TileRecord(
        int Version,
        CachedTile Tile,
        double GridConvergenceDeg,
        string ImageryDate,
        string Attribution,
        LatLng Center,
        IReadOnlyList<PixelRect>? Coverage,
        FillLattice? Lattice,
        string? HeightsMissing,
        IReadOnlyList<TableRecord>? Heights,
        ImagerySource Source,
        string Layer);

    /// <summary>高さの表のうち、包みの項目に入らない続きの情報です。</summary>
    sealed record TableRecord(string? SlopesMissing, string? FacesJob, DateTimeOffset? FacesFetchedAt)
    {
        /// <summary>
        /// These three fields are not among the table's part files. ReadTable puts them back onto
        /// the table it reads.
        /// </summary>
        public static TableRecord Of(HeightTable table) => new(table.SlopesMissing, table.FacesJob, table.FacesFetchedAt);
    }

    /// <summary>sets/番号.json の中身です。</summary>
    sealed record SetRecord(int Version, PhotoSet Set);

    string TileFolder(string id) => Path.Combine(Root, TilesFolder, id);

    string SetPath(string id) => Path.Combine(Root, SetsFolder, id + SetExtension);

    /// <summary>
    /// The invariant culture keeps folder names such as "12" the same in every locale.
    /// </summary>
    static string Index(int index) => index.ToString(CultureInfo.InvariantCulture);

    /// <summary>番号はフォルダ名・ファイル名にそのまま使うので、英数字と - _ だけを受けます。</summary>
    static bool IsId(string? id)
        => id is { Length: > 0 and <= 64 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// A tile stops being usable exactly at ExpiresAt, unless it is in use.
    /// </summary>
    static bool Usable(CachedTile tile, DateTimeOffset now, HashSet<string> inUse)
        => tile.ExpiresAt > now || inUse.Contains(tile.Id);

    bool Usable(CachedTile tile, DateTimeOffset now)
    {
        lock (_gate) return Usable(tile, now, _inUse);
    }

    /// <summary>
    /// Whole days remaining, rounded down and never negative: 2.9 days gives 2, and an expired set
    /// gives 0.
    /// </summary>
    static int DaysLeft(DateTimeOffset expires, DateTimeOffset now)
        => Math.Max(0, (int)Math.Floor((expires - now).TotalDays));

    /// <summary>組の写真のうち一番早い期限です。使えない写真が 1 枚でもあれば null です。</summary>
    DateTimeOffset? ExpiresAt(PhotoSet set, IReadOnlyDictionary<string, CachedTile> tiles, DateTimeOffset now)
    {
        // A set with no tile ids at all also ends up null, so it is treated as unusable.
        DateTimeOffset? earliest = null;
        foreach (var id in set.AllTileIds)
        {
            if (!tiles.TryGetValue(id, out var tile) || !Usable(tile, now))
                return null;
            if (earliest is null || tile.ExpiresAt < earliest)
                earliest = tile.ExpiresAt;
        }
        return earliest;
    }

    /// <summary>
    /// Folder names that IsId rejects, such as staging folders, are skipped.
    /// </summary>
    IEnumerable<string> TileIds()
        => Entries(Path.Combine(Root, TilesFolder), directories: true).Select(Path.GetFileName).Where(IsId)!;

    /// <summary>読める写真すべて(期限切れも含む)です。</summary>
    Dictionary<string, CachedTile> ReadTiles() => ReadTiles(TileIds());

    /// <summary><paramref name="ids"/> のうち読める写真(期限切れも含む)です。</summary>
    Dictionary<string, CachedTile> ReadTiles(IEnumerable<string> ids)
    {
        // Ids that fail IsId or whose records cannot be read are left out, not reported.
        var tiles = new Dictionary<string, CachedTile>(StringComparer.Ordinal);
        foreach (var id in ids)
            if (IsId(id) && ReadTile(id) is { } record)
                tiles[id] = record.Tile;
        return tiles;
    }

    TileRecord? ReadTile(string id)
    {
        try
        {
            var path = Path.Combine(TileFolder(id), TileFile);
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxRecordBytes)
                return null;
            var record = JsonSerializer.Deserialize<TileRecord>(File.ReadAllBytes(path), Json);
            // Beyond the version, the record must carry the same id as its folder.
            return record is { Version: FormatVersion, Tile: { } tile } && tile.Id == id ? record : null;
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Materialized once, so callers that enumerate more than once do not reread the folder.
    /// </summary>
    IEnumerable<PhotoSet> ReadSets()
        => Entries(Path.Combine(Root, SetsFolder), directories: false)
            .Select(Path.GetFileName)
            .Where(name => name!.EndsWith(SetExtension, StringComparison.Ordinal))
            .Select(name => LoadSet(name![..^SetExtension.Length]))
            .OfType<PhotoSet>()
            .ToArray();

    /// <summary>包みの項目をひとつずつファイルにして、表を書きます。この表に無い項目のファイルは消します。</summary>
    static void WriteTable(string folder, HeightTable table)
    {
        Directory.CreateDirectory(folder);
        var parts = RoofHeightPackage.Parts(table);
        foreach (var (name, bytes) in parts)
            WriteAtomic(Path.Combine(folder, name), bytes);
        // Removes part files that this table no longer has, so a replaced table with fewer parts
        // leaves nothing stale behind.
        foreach (var name in RoofHeightPackage.TableEntries.Except(parts.Select(part => part.Name)))
            File.Delete(Path.Combine(folder, name));
    }

    HeightTable? ReadTable(string id, int index, TableRecord record)
    {
        var folder = Path.Combine(TileFolder(id), HeightsFolder, Index(index));
        try
        {
            // A missing part is passed on as null. An oversized part throws InvalidDataException,
            // an IOException, so the whole table reads as null.
            var table = RoofHeightPackage.ReadParts((name, maxBytes) =>
            {
                var file = new FileInfo(Path.Combine(folder, name));
                if (!file.Exists)
                    return null;
                if (file.Length > maxBytes)
                    throw new InvalidDataException("高さの表の項目が大きすぎます。");
                return File.ReadAllBytes(file.FullName);
            });
            return table is null ? null : table with
            {
                SlopesMissing = record.SlopesMissing,
                FacesJob = record.FacesJob,
                FacesFetchedAt = record.FacesFetchedAt,
            };
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return null;
        }
    }

    /// <summary>写真ひとつの見本。残っている見本が正しければそれを、無ければ作って残します。</summary>
    byte[]? TilePreview(CachedTile tile)
    {
        var folder = TileFolder(tile.Id);
        var path = Path.Combine(folder, PhotoThumbnails.FileName);
        try
        {
            // A kept preview is reused only if it is valid for this tile's dimensions. Otherwise a
            // new one is made from the full image.
            if (File.Exists(path) && File.ReadAllBytes(path) is var kept && PhotoThumbnails.IsValid(kept, tile.WidthPx, tile.HeightPx))
                return kept;
            var made = PhotoThumbnails.Create(File.ReadAllBytes(Path.Combine(folder, ImageFile)), tile.WidthPx, tile.HeightPx);
            if (made is not null)
            {
                // If the preview cannot be stored, it is still returned and will be made again
                // next time.
                try { WriteAtomic(path, made); }
                catch (Exception exception) when (IsStorageProblem(exception)) { }
            }
            return made;
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return null;
        }
    }

    /// <summary>別の名前に書いてから置き換えるので、読む側が書きかけを見ることはありません。</summary>
    static void WriteAtomic(string path, byte[] bytes)
    {
        // The temporary file sits in the same folder under a unique name, so concurrent writers do
        // not collide and the move is a rename.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }
        finally
        {
            // Runs when the write or the move failed, so no temporary file is left behind.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    static IEnumerable<string> Entries(string folder, bool directories)
    {
        try
        {
            // A missing or unreadable folder yields an empty list instead of an error.
            return directories ? Directory.GetDirectories(folder) : Directory.GetFiles(folder);
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return [];
        }
    }

    static bool OlderThan(string path, DateTimeOffset now, TimeSpan age)
    {
        try
        {
            // Uses the folder's or the file's write time, whichever the path is. An unreadable
            // time counts as not old, so the item is kept.
            return now - new DateTimeOffset(Directory.Exists(path)
                ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path), TimeSpan.Zero) > age;
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return false;
        }
    }

    static bool TryDelete(string path)
    {
        try
        {
            // Folders are deleted with their contents. A path that does not exist counts as
            // success, because File.Delete ignores a missing file.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else
                File.Delete(path);
            return true;
        }
        catch (Exception exception) when (IsStorageProblem(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Also covers bad paths and arguments, so every caller treats them as an ordinary read or
    /// write failure. Any other exception propagates, except in Cleanup, which catches everything.
    /// </summary>
    static bool IsStorageProblem(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException
            or ArgumentException or InvalidOperationException or System.Security.SecurityException;
}
