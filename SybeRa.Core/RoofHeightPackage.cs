/*
 * Reads and writes a zip package that holds a roof photo plus optional int16 grids and JSON
 * metadata: a height table, a face-id table with per-face slopes, an elevation table and a
 * per-face plane table. Read pulls the photo, then hands ReadParts a callback that fetches a named
 * entry under a byte cap. ReadParts builds the height table first, because its columns and rows
 * set the size limits and shape checks for every later grid. Parts does the reverse, turning a
 * table into named entries. Malformed optional pieces are dropped and the rest is kept, while size
 * or shape mismatches in the core table give null.
 */
using System.IO.Compression;
using System.Text.Json;

namespace SybeRa.Core;

public static class RoofHeightPackage
{
    public const string MediaType = "application/zip";
    const string ImageEntry = "image.png";
    const string MetaEntry = "heights.json";
    const string TableEntry = "heights.i16";
    const string FacesMetaEntry = "faces.json";
    const string FacesTableEntry = "faces.i16";
    const string ElevationMetaEntry = "elevation.json";
    const string ElevationTableEntry = "elevation.i16";
    const string PlanesEntry = "planes.json";
    /// <summary>
    /// The only entry names, besides the photo, that Read accepts before it tries to build a table;
    /// ReadParts looks up each of them by name.
    /// </summary>
    internal static readonly string[] TableEntries =
        [MetaEntry, TableEntry, FacesMetaEntry, FacesTableEntry, ElevationMetaEntry, ElevationTableEntry, PlanesEntry];
    /// <summary>
    /// Byte caps are checked against both the declared and the actually decompressed size in
    /// ReadEntry; MaxFacesMetaBytes also caps planes.json.
    /// </summary>
    public const long MaxImageBytes = 32L * 1024 * 1024;
    public const long MaxMetaBytes = 64L * 1024;
    /// <summary>
    /// 16,777,216 cells is 4096 by 4096, so an int16 grid can be at most 32 MiB, and columns times
    /// rows always fits in an int.
    /// </summary>
    public const long MaxCells = 16_777_216;
    public const long MaxFacesMetaBytes = 8L * 1024 * 1024;
    const int SupportedVersion = 1;
    const int SupportedFacesVersion = 1;
    const int SupportedElevationVersion = 1;
    const int SupportedPlanesVersion = 1;
    // 式に入る値の上限
    const double MaxPlaneGradient = 1.75;
    const double MaxPlaneHeightM = 20000;

    // 基準の高さとして受ける範囲
    internal const double MinBaseM = -1000;
    internal const double MaxBaseM = 10000;

    // 写真と高さの表。ほかの項目が混じる包みは表を読まない
    public static (byte[] Image, HeightTable? Table) Read(byte[] package)
    {
        // The archive reads straight from the caller's byte array; it is disposed on return, so
        // every entry must be read fully before then.
        using var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        // A missing photo, or two entries both named image.png, throws; the photo is required even
        // when the table is skipped.
        var image = ReadEntry(Single(archive, ImageEntry) ?? throw new InvalidDataException("写真が入っていません。"), MaxImageBytes);
        HeightTable? table = null;
        var names = archive.Entries.Select(entry => entry.FullName).ToArray();
        // Any unknown or repeated entry name skips the table entirely and returns only the photo,
        // instead of reading part of the package.
        if (names.All(name => name == ImageEntry || TableEntries.Contains(name))
            && names.Distinct().Count() == names.Length)
        {
            table = ReadParts((name, maxBytes) => Single(archive, name) is { } entry ? ReadEntry(entry, maxBytes) : null);
        }
        return (image, table);
    }

    // 名前と上限から項目を読む関数で表を組み立てる。読めないときは null
    internal static HeightTable? ReadParts(Func<string, long, byte[]?> read)
    {
        try
        {
            // The read callback returns null when an entry is absent or repeated, and ReadEntry
            // throws InvalidDataException when an entry is over its cap; the catch below turns
            // that into null.
            var meta = read(MetaEntry, MaxMetaBytes);
            if (meta is null)
                return null;
            var (columns, rows) = ReadSize(meta);
            // Every int16 grid must be exactly this size, e.g. 200 columns by 150 rows gives
            // 60,000 bytes; a larger entry fails in ReadEntry.
            var cellLimit = (long)columns * rows * sizeof(short);
            var raw = read(TableEntry, cellLimit);
            if (raw is null)
                return null;
            var parsed = ParseTable(meta, raw);
            // Faces are parsed against the finished height table, so their column and row counts
            // must match it.
            var (facesReady, slopes) = ReadFaces(read, parsed);
            var (elevationReady, elevation) = ReadPair(read, ElevationMetaEntry, MaxMetaBytes, ElevationTableEntry, cellLimit,
                (pairMeta, pairRaw) => ParseElevation(pairMeta, pairRaw, columns, rows));
            // Ready is false only when exactly one of a meta/table pair is present; such a half
            // pair rejects the whole table, while a pair that is present but malformed is only
            // dropped.
            if (!facesReady || !elevationReady)
                return null;
            var table = parsed with { Slopes = slopes, Elevation = elevation };
            // Planes refer to face ids, so they are read only when a face table was accepted;
            // otherwise planes.json is ignored.
            return slopes is null ? table : table with { Planes = ReadPlanes(read, table) };
        }
        catch (Exception exception) when (IsFormatProblem(exception))
        {
            return null;
        }
    }

    // 面の表
    static (bool Ready, RoofSlopeTable? Slopes) ReadFaces(Func<string, long, byte[]?> read, HeightTable table) =>
        ReadPair(read, FacesMetaEntry, MaxFacesMetaBytes, FacesTableEntry,
            (long)table.Columns * table.Rows * sizeof(short),
            (meta, raw) => ParseSlopes(meta, raw, table.Columns, table.Rows));

    // あとから届いた面の表と平面の表を高さの表に添える
    public static HeightTable AddFaces(byte[] package, HeightTable table)
    {
        // Unlike Read, this path throws on any problem, because a faces response exists only to
        // supply the face table.
        using var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        var names = archive.Entries.Select(entry => entry.FullName).ToArray();
        // Only faces.json, faces.i16 and planes.json may appear, each at most once; the photo and
        // height entries are not allowed here.
        if (names.Distinct().Count() != names.Length || names.Any(name => name != FacesMetaEntry && name != FacesTableEntry && name != PlanesEntry))
            throw new InvalidDataException("屋根の面の応答を読めませんでした。");
        var (ready, slopes) = ReadFaces(
            (name, max) => Single(archive, name) is { } entry ? ReadEntry(entry, max) : null,
            table);
        // Both faces entries are required here; a missing pair and a malformed pair are treated
        // alike.
        if (!ready || slopes is null)
            throw new InvalidDataException("屋根の面の応答を読めませんでした。");
        // Clearing SlopesMissing and FacesJob happens before planes are read, and ParsePlanes is
        // given this result so it checks face ids against the new slopes.
        var result = table with { Slopes = slopes, SlopesMissing = null, FacesJob = null };
        return result with
        {
            Planes = ReadPlanes(
            (name, max) => Single(archive, name) is { } entry ? ReadEntry(entry, max) : null,
            result)
        };
    }

    // 両方が無ければ揃ったものとして、片方だけなら揃っていないものとして返す。
    // 読めるのに値がおかしいときは捨てる
    static (bool Ready, T? Value) ReadPair<T>(Func<string, long, byte[]?> read,
        string metaName, long metaMax, string rawName, long rawMax,
        Func<byte[], byte[], T?> parse) where T : class
    {
        // Both entries are fetched before either is parsed, so an oversized second entry drops the
        // pair even when the first was valid.
        byte[]? meta, raw;
        try { meta = read(metaName, metaMax); raw = read(rawName, rawMax); }
        catch (Exception exception) when (IsFormatProblem(exception)) { return (true, null); }
        if (meta is null || raw is null)
            return (meta is null && raw is null, null);
        // A parse failure still reports Ready, so a bad optional grid is dropped without losing
        // the height table.
        try { return (true, parse(meta, raw)); }
        catch (Exception exception) when (IsFormatProblem(exception)) { return (true, null); }
    }

    // 平面の表。版が変わる・いまの表に合わない・値がおかしいときは捨てる
    static RoofPlaneTable? ReadPlanes(Func<string, long, byte[]?> read, HeightTable table)
    {
        try
        {
            // Plane metadata shares the faces metadata cap and has no binary grid.
            var meta = read(PlanesEntry, MaxFacesMetaBytes);
            return meta is null ? null : ParsePlanes(meta, table);
        }
        catch (Exception exception) when (IsFormatProblem(exception))
        {
            return null;
        }
    }

    public static RoofPlaneTable ParsePlanes(byte[] metaJson, HeightTable table)
    {
        // A plane table without a face table throws here; callers reach it only after slopes are
        // set.
        var faces = table.Slopes ?? throw new InvalidDataException("勾配の表が無いので面の平面を使えません。");
        using var document = JsonDocument.Parse(metaJson);
        var root = document.RootElement;
        var cellSize = root.GetProperty("cellSizeM").GetDouble();
        var baseM = root.GetProperty("baseM").GetDouble();
        // The negated range tests also reject NaN for baseM, since every comparison with NaN is
        // false; cell size must match the height table within 1e-9.
        if (root.GetProperty("version").GetInt32() != SupportedPlanesVersion
            || root.GetProperty("columns").GetInt32() != table.Columns
            || root.GetProperty("rows").GetInt32() != table.Rows
            || !double.IsFinite(cellSize) || Math.Abs(cellSize - table.CellSizeM) > 1e-9
            || !(baseM >= MinBaseM) || !(baseM <= MaxBaseM))
            throw new InvalidDataException("面の平面の表の形が対応外です。");

        var groups = new List<RoofSlope>();
        var groupAreas = new List<double?>();
        // Group ids must run 0, 1, 2 in array order, so a group's id equals its position in
        // groups.
        foreach (var element in root.GetProperty("groups").EnumerateArray())
        {
            var angle = element.GetProperty("slopeDeg").GetDouble();
            if (element.GetProperty("id").GetInt32() != groups.Count || !double.IsFinite(angle) || angle is < 0 or > 90)
                throw new InvalidDataException("面の組の番号か勾配がおかしいです。");
            groups.Add(new RoofSlope(angle));
            groupAreas.Add(OptionalNumber(element, "areaM2"));
        }
        // One slot per face id from the face table; slots stay null for faces with no plane entry.
        var byFace = new RoofPlane?[faces.ById.Count];
        foreach (var element in root.GetProperty("faces").EnumerateArray())
        {
            var id = element.GetProperty("id").GetInt32();
            var group = element.GetProperty("group").GetInt32();
            var dzdE = element.GetProperty("dzdE").GetDouble();
            var dzdN = element.GetProperty("dzdN").GetDouble();
            var zM = element.GetProperty("zM").GetDouble();
            var groundM = element.TryGetProperty("groundM", out var ground) ? (double?)ground.GetDouble() : null;
            // A plane is accepted only for a face whose slope is usable (non-null), at most once
            // per id, and only for an existing group; gradients are capped at 1.75 and heights at
            // 20000 m in absolute value.
            if (id < 0 || id >= byFace.Length || faces.ById[id] is null || byFace[id] is not null
                || group < 0 || group >= groups.Count
                || Math.Abs(dzdE) > MaxPlaneGradient || Math.Abs(dzdN) > MaxPlaneGradient
                || Math.Abs(zM) > MaxPlaneHeightM || groundM is { } value && Math.Abs(value) > MaxPlaneHeightM)
                throw new InvalidDataException("面の平面の番号か値がおかしいです。");
            byFace[id] = new RoofPlane(dzdE, dzdN, zM, groundM, group);
        }

        // Warped face ids must be faces the face table marks unusable (null slope), each listed
        // once; any other id throws and drops the planes.
        var warped = new List<int>();
        if (root.TryGetProperty("warpedFaces", out var warpedList))
            foreach (var face in warpedList.EnumerateArray())
            {
                var id = face.GetInt32();
                if (id < 0 || id >= byFace.Length || faces.ById[id] is not null || warped.Contains(id))
                    throw new InvalidDataException("崩れの疑いの面の番号がおかしいです。");
                warped.Add(id);
            }
        // 棚の印。合わないときは印なしで使う
        var tiers = ParseTiers(root, byFace);
        return new RoofPlaneTable(baseM, table.CellSizeM, table.Columns, byFace, groups, warped, tiers) { ExportGroupAreas = groupAreas };
    }

    /// <summary>
    /// Returns a per-face tier array with -1 where no tier is set, or null unless the tier data is
    /// complete and consistent.
    /// </summary>
    static int[]? ParseTiers(JsonElement root, RoofPlane?[] byFace)
    {
        try
        {
            if (!root.TryGetProperty("tiers", out var list) || list.ValueKind != JsonValueKind.Array)
                return null;
            var count = 0;
            foreach (var element in list.EnumerateArray())
            {
                // Tier ids must run 0, 1, 2 in order, and there can be no more tiers than face
                // slots.
                if (element.GetProperty("id").GetInt32() != count || count >= byFace.Length)
                    return null;
                count++;
            }
            var tiers = new int[byFace.Length];
            Array.Fill(tiers, -1);
            var used = new bool[count];
            var byGroup = new Dictionary<int, int>();
            var faces = 0;
            var filled = 0;
            // Every face entry is counted, so one face without a tier rejects all tiers because
            // filled then falls short of faces.
            foreach (var element in root.GetProperty("faces").EnumerateArray())
            {
                faces++;
                if (!element.TryGetProperty("tier", out var value))
                    continue;
                var id = element.GetProperty("id").GetInt32();
                var tier = value.GetInt32();
                // Faces in the same group must share a tier: if faces 3 and 4 are both in group 1
                // but have tiers 0 and 1, the second one sets known to 0, it differs from 1, and
                // null is returned.
                if (tier < 0 || tier >= count || id < 0 || id >= byFace.Length
                    || byFace[id] is not { } plane || byGroup.TryGetValue(plane.Group, out var known) && known != tier)
                    return null;
                byGroup[plane.Group] = tier;
                tiers[id] = tier;
                used[tier] = true;
                filled++;
            }
            // Also every listed tier must be used by at least one face; for example, tiers 0 to 2
            // where no face names tier 2 give null.
            return filled > 0 && filled == faces && Array.TrueForAll(used, value => value) ? tiers : null;
        }
        catch (Exception exception) when (IsFormatProblem(exception))
        {
            return null;
        }
    }

    // 壊れたデータはここで捨てる。
    // 型違いは InvalidOperationException、欠けている項目は KeyNotFoundException
    static bool IsFormatProblem(Exception exception) =>
        exception is JsonException or InvalidDataException or InvalidOperationException
            or FormatException or KeyNotFoundException;

    public static ElevationTable ParseElevation(byte[] metaJson, byte[] raw, int columns, int rows)
    {
        using var document = JsonDocument.Parse(metaJson);
        var root = document.RootElement;
        // The format fields must match what Parts writes for elevation.i16, including the "base"
        // reference that separates it from the "ground" height table.
        if (root.GetProperty("version").GetInt32() != SupportedElevationVersion
            || root.GetProperty("dtype").GetString() != "int16"
            || root.GetProperty("byteOrder").GetString() != "little"
            || root.GetProperty("rowOrder").GetString() != "north-to-south"
            || root.GetProperty("reference").GetString() != "base"
            || root.GetProperty("nodata").GetInt32() != -32768
            || Math.Abs(root.GetProperty("unitM").GetDouble() - 0.1) > 1e-9)
            throw new InvalidDataException("元の高さの表の形が対応外です。");
        var baseM = root.GetProperty("baseM").GetDouble();
        if (!(baseM >= MinBaseM) || !(baseM <= MaxBaseM)
            || root.GetProperty("columns").GetInt32() != columns
            || root.GetProperty("rows").GetInt32() != rows
            || (long)columns * rows * sizeof(short) != raw.Length)
            throw new InvalidDataException("元の高さの表の大きさが高さの表と合いません。");
        var values = new short[columns * rows];
        for (var item = 0; item < values.Length; item++)
            values[item] = (short)(raw[2 * item] | (raw[2 * item + 1] << 8));
        return new ElevationTable(baseM, values);
    }

    // 表を包みの項目に分けて返す（面のない表は2つだけ）
    internal static IReadOnlyList<(string Name, byte[] Bytes)> Parts(HeightTable table)
    {
        // The height meta fields mirror what ParseTable checks, so a written table reads back;
        // "alignment" is not written.
        var parts = new List<(string, byte[])>
        {
            (MetaEntry, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["version"] = SupportedVersion,
                ["columns"] = table.Columns,
                ["rows"] = table.Rows,
                ["cellSizeM"] = table.CellSizeM,
                ["originEastingM"] = table.OriginEastingM,
                ["originNorthingM"] = table.OriginNorthingM,
                ["utmZone"] = table.UtmZone,
                ["unitM"] = 0.1,
                ["nodata"] = -32768,
                ["dtype"] = "int16",
                ["byteOrder"] = "little",
                ["rowOrder"] = "north-to-south",
                ["imageryQuality"] = table.ImageryQuality,
                ["lowQuality"] = table.LowQuality,
                ["reference"] = "ground"
            })),
            (TableEntry, ToBytes(table.Values))
        };
        if (table.Slopes is { } faces)
        {
            // Faces without a usable slope are written with slopeDeg 0.0 and usable false;
            // ParseSlopes maps them back to null.
            parts.Add((FacesMetaEntry, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["version"] = SupportedFacesVersion,
                ["columns"] = table.Columns,
                ["rows"] = table.Rows,
                ["dtype"] = "int16",
                ["byteOrder"] = "little",
                ["rowOrder"] = "north-to-south",
                ["nodata"] = -1,
                ["faces"] = faces.ById.Select((slope, id) => new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["slopeDeg"] = slope?.SlopeDeg ?? 0.0,
                    ["usable"] = slope is not null
                }).ToArray()
            })));
            // The face-id grid comes from faces.FaceIds in the same little-endian int16 layout as
            // the height grid.
            parts.Add((FacesTableEntry, ToBytes(faces.FaceIds)));
        }
        // 元の高さの表
        if (table.Elevation is { } elevation)
        {
            parts.Add((ElevationMetaEntry, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["version"] = SupportedElevationVersion,
                ["columns"] = table.Columns,
                ["rows"] = table.Rows,
                ["baseM"] = elevation.BaseM,
                ["unitM"] = 0.1,
                ["nodata"] = -32768,
                ["dtype"] = "int16",
                ["byteOrder"] = "little",
                ["rowOrder"] = "north-to-south",
                ["reference"] = "base"
            })));
            parts.Add((ElevationTableEntry, ToBytes(elevation.Values)));
        }
        // 面の平面の表。面の表があるときだけ書く
        if (table.Planes is { } planes && table.Slopes is { } faceTable)
        {
            var body = new Dictionary<string, object?>
            {
                ["version"] = SupportedPlanesVersion,
                ["columns"] = table.Columns,
                ["rows"] = table.Rows,
                ["cellSizeM"] = table.CellSizeM,
                ["baseM"] = planes.BaseM,
                ["faces"] = planes.ByFace.Select((plane, id) => (plane, id))
                    .Where(item => item.plane is not null)
                    .Select(item => new Dictionary<string, object?>
                    {
                        ["id"] = item.id,
                        ["group"] = item.plane!.Value.Group,
                        ["dzdE"] = item.plane.Value.DzdE,
                        ["dzdN"] = item.plane.Value.DzdN,
                        ["zM"] = item.plane.Value.ZM,
                        // 値のない項目は出さない
                        ["groundM"] = item.plane.Value.GroundM,
                        ["tier"] = planes.TierOf(item.id)
                    }
                    .Where(pair => pair.Value is not null)
                    .ToDictionary(pair => pair.Key, pair => pair.Value))
                    .ToArray(),
                ["groups"] = planes.Groups.Select((group, id) => new Dictionary<string, object?>
                {
                    ["id"] = id, ["slopeDeg"] = group.SlopeDeg
                }).ToArray(),
                ["warpedFaces"] = (planes.WarpedFaces ?? []).ToArray()
            };
            // Tier summaries are added only when a tier array exists; ParseTiers on read then
            // checks that their ids run 0 to count-1.
            if (planes.TierOfFace is not null)
                body["tiers"] = TierSummaries(planes, faceTable, table.CellSizeM);
            parts.Add((PlanesEntry, JsonSerializer.SerializeToUtf8Bytes(body)));
        }
        return parts;
    }

    static Dictionary<string, object?>[] TierSummaries(
        RoofPlaneTable planes, RoofSlopeTable faceTable, double cellSizeM)
    {
        var tiers = planes.TierOfFace;
        // Tier count is the largest tier plus one; an array of only -1 gives Math.Max(-1, -1) + 1
        // = 0 tiers.
        var count = tiers.Count == 0 ? 0 : Math.Max(-1, tiers.Max()) + 1;
        var faces = new int[count];
        var cells = new long[count];
        for (var id = 0; id < tiers.Count; id++)
            if (planes.TierOf(id) is { } tier)
                faces[tier]++;
        // Area counts every grid cell whose face code maps to a tier, so it follows the face grid,
        // not the plane list.
        foreach (var code in faceTable.FaceIds)
            if (planes.TierOf(code) is { } tier)
                cells[tier]++;
        return Enumerable.Range(0, count).Select(tier => new Dictionary<string, object?>
        {
            ["id"] = tier,
            ["faces"] = faces[tier],
            ["areaM2"] = Math.Round(cells[tier] * cellSizeM * cellSizeM, 1)
        }).ToArray();
    }

    static byte[] ToBytes(short[] values)
    {
        // Two bytes per value, low byte first, the layout that the parse methods decode.
        var bytes = new byte[values.Length * sizeof(short)];
        for (var item = 0; item < values.Length; item++)
        {
            bytes[2 * item] = (byte)(values[item] & 0xff);
            // Arithmetic shift keeps the sign, and masking takes the high byte: -2 (0xFFFE) is
            // written as 0xFE, 0xFF.
            bytes[2 * item + 1] = (byte)((values[item] >> 8) & 0xff);
        }
        return bytes;
    }

    public static RoofSlopeTable ParseSlopes(byte[] metaJson, byte[] raw, int columns, int rows)
    {
        using var document = JsonDocument.Parse(metaJson);
        var root = document.RootElement;
        // nodata is -1 here because the grid stores face ids, which start at 0.
        if (root.GetProperty("version").GetInt32() != SupportedFacesVersion
            || root.GetProperty("dtype").GetString() != "int16"
            || root.GetProperty("byteOrder").GetString() != "little"
            || root.GetProperty("rowOrder").GetString() != "north-to-south"
            || root.GetProperty("nodata").GetInt32() != -1)
            throw new InvalidDataException("勾配の表の形が対応外です。");
        // Unlike ParseTable, this trusts the columns and rows passed by the caller instead of
        // checking them against MaxCells itself.
        if (root.GetProperty("columns").GetInt32() != columns
            || root.GetProperty("rows").GetInt32() != rows
            || (long)columns * rows * sizeof(short) != raw.Length)
            throw new InvalidDataException("勾配の表の大きさが高さの表と合いません。");
        var list = new List<RoofSlope?>();
        var faces = new List<RoofFaceExportInfo>();
        // 面の番号をそのまま配列の位置にする（番号は0からの昇順でなければ受けない）
        foreach (var element in root.GetProperty("faces").EnumerateArray())
        {
            var id = element.GetProperty("id").GetInt32();
            var angle = element.GetProperty("slopeDeg").GetDouble();
            // Ids above short.MaxValue could not be stored in the int16 face grid, so they are
            // rejected.
            if (id != list.Count || id > short.MaxValue
                || !double.IsFinite(angle) || angle is < 0 or > 90)
                throw new InvalidDataException("勾配の一覧の番号か勾配がおかしいです。");
            // usable=false の面は null
            list.Add(element.GetProperty("usable").GetBoolean() ? new RoofSlope(angle) : null);
            // 書き出し案内に載せる指標。キーのない応答はなしで読む
            faces.Add(new RoofFaceExportInfo(
                element.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String
                    ? reason.GetString() : null,
                element.TryGetProperty("fitCells", out var cells) && cells.ValueKind == JsonValueKind.Number
                    && cells.TryGetInt32(out var cellCount) ? cellCount : null,
                OptionalNumber(element, "rmsM")));
        }
        // Each cell holds a face id that indexes list, or -1 for no face; the grid values are not
        // checked against list's length here.
        var values = new short[columns * rows];
        for (var item = 0; item < values.Length; item++)
            values[item] = (short)(raw[2 * item] | (raw[2 * item + 1] << 8));
        return new RoofSlopeTable(values, list) { ExportInfo = faces };
    }

    public static HeightTable ParseTable(byte[] metaJson, byte[] raw)
    {
        using var document = JsonDocument.Parse(metaJson);
        var root = document.RootElement;
        if (root.GetProperty("version").GetInt32() != SupportedVersion
            || root.GetProperty("dtype").GetString() != "int16"
            || root.GetProperty("byteOrder").GetString() != "little"
            || root.GetProperty("rowOrder").GetString() != "north-to-south"
            || root.GetProperty("reference").GetString() != "ground"
            || root.GetProperty("nodata").GetInt32() != -32768
            || Math.Abs(root.GetProperty("unitM").GetDouble() - 0.1) > 1e-9)
            throw new InvalidDataException("高さの表の形が対応外です。");
        // Size is read through ReadSize again so the MaxCells and positive-size checks apply when
        // ParseTable is called directly.
        var (columns, rows) = ReadSize(metaJson);
        var cellSize = root.GetProperty("cellSizeM").GetDouble();
        // Written as cellSize <= 0 first, but the IsFinite test also rejects NaN and infinity.
        if (cellSize <= 0 || !double.IsFinite(cellSize) || (long)columns * rows * sizeof(short) != raw.Length)
            throw new InvalidDataException("高さの表の大きさが合いません。");
        var values = new short[columns * rows];
        for (var item = 0; item < values.Length; item++)
            values[item] = (short)(raw[2 * item] | (raw[2 * item + 1] << 8));
        // Origin, UTM zone, quality and alignment are optional; a missing or wrongly typed value
        // becomes null, false or "" instead of throwing.
        return new HeightTable(OptionalNumber(root, "originEastingM"), OptionalNumber(root, "originNorthingM"),
            root.TryGetProperty("utmZone", out var zone) && zone.ValueKind == JsonValueKind.Number ? zone.GetInt32() : null,
            cellSize, columns, rows, values,
            root.TryGetProperty("lowQuality", out var low) && low.ValueKind == JsonValueKind.True,
            root.TryGetProperty("imageryQuality", out var quality) && quality.ValueKind == JsonValueKind.String ? quality.GetString() ?? "" : "")
        { ExportAlignment = root.TryGetProperty("alignment", out var alignment) && alignment.ValueKind == JsonValueKind.String
            ? alignment.GetString() : null };
    }

    static (int Columns, int Rows) ReadSize(byte[] metaJson)
    {
        using var document = JsonDocument.Parse(metaJson);
        var columns = document.RootElement.GetProperty("columns").GetInt32();
        var rows = document.RootElement.GetProperty("rows").GetInt32();
        // The long product guards against int overflow, e.g. 70,000 × 70,000 overflows int but is
        // caught here as over 16,777,216.
        if (columns <= 0 || rows <= 0 || (long)columns * rows > MaxCells)
            throw new InvalidDataException("高さの表の大きさが合いません。");
        return (columns, rows);
    }

    /// <summary>
    /// Gives null for a missing key, a non-number, or a value that is not finite.
    /// </summary>
    static double? OptionalNumber(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;

    // 同名が2つ以上ある項目は受けない
    static ZipArchiveEntry? Single(ZipArchive archive, string name)
    {
        // Taking two matches is enough to tell one entry from a repeated name without collecting
        // them all.
        var hits = archive.Entries.Where(entry => entry.FullName == name).Take(2).ToArray();
        return hits.Length == 1 ? hits[0] : null;
    }

    // 展開した合計を数えて上限を超えたら読むのをやめる。
    // 切り詰めた表は化けるので、読まずに棄却する
    static byte[] ReadEntry(ZipArchiveEntry entry, long maxBytes)
    {
        // The declared length is checked first, but the loop below also counts real bytes, since
        // decompressed data can be longer than declared.
        if (entry.Length > maxBytes)
            throw new InvalidDataException("zip の項目が大きすぎます。");
        using var source = entry.Open();
        // Starting capacity is capped by maxBytes, so a false large declared length cannot force a
        // large allocation.
        using var memory = new MemoryStream((int)Math.Min(entry.Length, maxBytes));
        var buffer = new byte[81920];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Going over the cap throws instead of returning a cut-off array, which would decode
            // as a wrong grid.
            if (memory.Length + read > maxBytes)
                throw new InvalidDataException("zip の項目が大きすぎます。");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }
}
