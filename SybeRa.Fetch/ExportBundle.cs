/*
 * Writes a fetched image and its single height table into an export folder as PNG, JSON, a
 * compressed GeoTIFF and a manifest, and reads such a folder back for resuming. Write and
 * ReplaceFaces put manifest.json last, so it records files that already exist on disk.
 * ReadForResume checks the manifest's byte counts and SHA-256 values against the disk before it
 * rebuilds an ExportContext, and ReadElevation parses only the strip layout that
 * Export.GeoTiffWriter produces. The resumed context has its faces marked pending, so ReplaceFaces
 * can later rewrite faces.json and update the manifest in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SybeRa.Fetch;

public static class ExportBundle
{
    /// <summary>
    /// The list patterns match only when Heights holds exactly one table. A pending faces
    /// continuation wins over Complete; having no table, more than one table, or no elevation gives
    /// Partial.
    /// </summary>
    public static Export.ExportStatus Status(Core.FetchedImage image) =>
        image.Heights is [{ Elevation: not null } height] && Core.RoofFacesContinuation.IsPending(height)
            ? Export.ExportStatus.FacesPending
            : image.Heights is [{ Elevation: not null, Slopes: not null }]
            ? Export.ExportStatus.Complete
            : Export.ExportStatus.Partial;

    /// <summary>
    /// No slopes gives Pending if a continuation is still outstanding, otherwise Unavailable.
    /// </summary>
    public static Export.FacesStatus FacesState(Core.HeightTable table) =>
        table.Slopes is null
            ? Core.RoofFacesContinuation.IsPending(table) ? Export.FacesStatus.Pending : Export.FacesStatus.Unavailable
            : Export.FacesStatus.Included;

    public static void Write(
        string folder, Export.ExportContext context, bool refetch, string? reason, string? supersedes,
        Action<string, byte[]>? write = null)
    {
        // The write delegate lets callers redirect all file output; by default it goes through
        // FetchDisk.
        write ??= (path, bytes) => FetchDisk.Write(path, bytes);
        FetchDisk.NoLinks(folder);
        Directory.CreateDirectory(folder);
        write(Path.Combine(folder, "photo.png"), context.Image.ImageBytes);
        write(Path.Combine(folder, "photo.json"), Export.ExportModel.Photo(context));
        var files = new List<Export.ExportFile>
        {
            ExportStore.Describe(folder, "photo.png"),
            ExportStore.Describe(folder, "photo.json"),
        };
        // Heights with zero or several tables is treated like no heights at all.
        Core.HeightTable? table = context.Image.Heights is [{ } only] ? only : null;
        if (table?.Elevation is not null)
        {
            write(Path.Combine(folder, "dsm.tif"), Export.GeoTiffWriter.Write(table));
            write(Path.Combine(folder, "dsm.json"), Export.ExportModel.Dsm(context));
            files.Add(ExportStore.Describe(folder, "dsm.tif"));
            files.Add(ExportStore.Describe(folder, "dsm.json"));
        }
        else
        {
            // The reason says whether the whole height table or only its elevation is absent.
            files.Add(Export.ExportFile.Missing("dsm.tif",
                table is null ? context.Image.HeightsMissing ?? "heights-unavailable" : "elevation-unavailable"));
            files.Add(Export.ExportFile.Missing("dsm.json",
                table is null ? context.Image.HeightsMissing ?? "heights-unavailable" : "elevation-unavailable"));
        }
        // faces.json is written whenever a table exists, even without elevation, so its FacesState
        // can say why slopes are absent.
        if (table is not null)
        {
            write(Path.Combine(folder, "faces.json"),
                Export.ExportModel.Faces(context, FacesState(table), table.SlopesMissing));
            files.Add(ExportStore.Describe(folder, "faces.json"));
        }
        else files.Add(Export.ExportFile.Missing("faces.json", context.Image.HeightsMissing ?? "heights-unavailable"));
        // Comes last because the file list passed to it was built from files already on disk.
        write(Path.Combine(folder, "manifest.json"),
            Export.ExportModel.Manifest(context, files, Status(context.Image), refetch, reason, supersedes));
    }

    public static void ReplaceFaces(string folder, Export.ExportContext context, Action<string, byte[]>? write = null)
    {
        write ??= (path, bytes) => FetchDisk.Write(path, bytes);
        // This method expects Heights to hold at least one table.
        var table = context.Image.Heights![0];
        var manifest = ExportStore.ReadObject(Path.Combine(folder, "manifest.json"));
        // The existing manifest is validated before faces.json is overwritten.
        ExportStore.ValidateFiles(manifest);
        write(Path.Combine(folder, "faces.json"),
            Export.ExportModel.Faces(context, FacesState(table), table.SlopesMissing));
        var files = manifest["files"]!.AsArray();
        // Single throws unless exactly one manifest entry names faces.json.
        var index = Enumerable.Range(0, files.Count).Single(i => files[i]!["path"]!.GetValue<string>() == "faces.json");
        files[index] = ExportCleanup.ChangeState(files[index]!.AsObject(), "present", null);
        manifest["status"] = Export.ExportModel.StatusName(Status(context.Image));
        // The present entries are refreshed only after the new faces.json has been written, and
        // before the manifest is saved.
        ExportStore.RefreshPresent(folder, manifest);
        ExportStore.WriteObject(Path.Combine(folder, "manifest.json"), manifest);
    }

    public static Export.ExportContext ReadForResume(string folder)
    {
        var manifest = ExportStore.Manifest(folder);
        foreach (var node in manifest["files"]!.AsArray())
        {
            var path = node!["path"]?.GetValue<string>();
            // Only the files needed to rebuild the context are checked; faces.json may still be
            // missing or stale.
            if (path is not ("photo.json" or "dsm.json" or "dsm.tif")) continue;
            if (node["state"]?.GetValue<string>() != "present") throw new InvalidDataException("再開に必要なファイルがありません。");
            var actual = ExportStore.Describe(folder, node["path"]!.GetValue<string>());
            // A size or hash that differs from the manifest stops the resume before any content is
            // parsed.
            if (node["bytes"]?.GetValue<long>() != actual.Bytes || node["sha256"]?.GetValue<string>() != actual.Sha256)
                throw new InvalidDataException("書き出しの実物と一覧が一致しません。");
        }
        var photo = ExportStore.ReadObject(Path.Combine(folder, "photo.json"));
        var dsm = ExportStore.ReadObject(Path.Combine(folder, "dsm.json"));
        int columns = dsm["columns"]!.GetValue<int>(), rows = dsm["rows"]!.GetValue<int>();
        // The cell count is checked against MaxCells as a long, so a large columns × rows product
        // cannot wrap.
        if (columns <= 0 || rows <= 0 || (long)columns * rows > Core.RoofHeightPackage.MaxCells) throw new InvalidDataException();
        double cellM = dsm["cellSizeM"]!.GetValue<double>();
        if (cellM <= 0 || !double.IsFinite(cellM)) throw new InvalidDataException();
        var elevation = ReadElevation(Path.Combine(folder, "dsm.tif"), columns, rows);
        // The height array is filled with short.MinValue because the loaded elevation replaces it.
        // Slopes stay null with SlopesMissing "pending", so FacesState reports Pending if
        // RoofFacesContinuation agrees.
        var table = new Core.HeightTable(
            dsm["upperLeftEastingM"]!.GetValue<double>(), dsm["upperLeftNorthingM"]!.GetValue<double>(),
            dsm["crs"]!["zone"]!.GetValue<int>(), cellM, columns, rows,
            Enumerable.Repeat(short.MinValue, checked(columns * rows)).ToArray(),
            dsm["lowQuality"]!.GetValue<bool>(), dsm["imageryQuality"]!.GetValue<string>(),
            Elevation: elevation, Slopes: null, SlopesMissing: "pending")
        {
            ExportAlignment = dsm["alignment"]?.GetValue<string>(),
        };
        var center = new Core.LatLng(photo["center"]!["lat"]!.GetValue<double>(), photo["center"]!["lng"]!.GetValue<double>());
        // The photo bytes are not loaded, so the image array is empty. The rebuilt image carries
        // only the recovered table.
        var image = new Core.FetchedImage(
            Array.Empty<byte>(), photo["widthPx"]!.GetValue<int>(), photo["heightPx"]!.GetValue<int>(),
            photo["pixelSizeM"]!.GetValue<double>(), photo["gridConvergenceDeg"]!.GetValue<double>(),
            photo["imageryQuality"]!.GetValue<string>(), photo["imageryDate"]!.GetValue<string>(),
            photo["attribution"]!.GetValue<string>(), center, Usage: null,
            photo["upperLeftEastingM"]!.GetValue<double>(), photo["upperLeftNorthingM"]!.GetValue<double>(),
            photo["crs"]!["zone"]!.GetValue<int>(), Heights: [table], HeightsMissing: "not-requested");
        var request = manifest["request"]!;
        var source = new Export.ExportRequest(
            request["input"]!.GetValue<string>(), center,
            request["edgeM"]!.GetValue<int>(), request["pixelSizeM"]!.GetValue<double>());
        return new Export.ExportContext(image, source, ExportStore.Instant(manifest["fetchedAtUtc"]),
            ExportStore.Instant(manifest["createdAtUtc"]), manifest["tool"]!["version"]!.GetValue<string>(),
            manifest["exportId"]!.GetValue<string>(),
            manifest["case"]!["name"]!.GetValue<string>());
    }

    private static Core.ElevationTable ReadElevation(string path, int columns, int rows)
    {
        FetchDisk.NoLinks(path);
        // The file size is capped before anything is read.
        if (new FileInfo(path).Length > 67_141_632L * 2) throw new InvalidDataException();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);
        // Accepts only a little-endian TIFF header ("II" followed by 42), then jumps to the first
        // IFD.
        if (reader.ReadUInt16() != 0x4949 || reader.ReadUInt16() != 42) throw new InvalidDataException();
        stream.Position = reader.ReadUInt32();
        int count = reader.ReadUInt16();
        // A cap on the number of IFD entries keeps a corrupt count from driving a long loop.
        if (count > 64) throw new InvalidDataException();
        var tags = new Dictionary<ushort, uint[]>();
        for (int i = 0; i < count; i++)
        {
            ushort tag = reader.ReadUInt16(), type = reader.ReadUInt16(); uint n = reader.ReadUInt32(), value = reader.ReadUInt32();
            long next = stream.Position;
            // Only LONG-typed tags with at most rows values are kept. A single value is stored
            // inline, while longer arrays are read from the offset in the entry. The stream is
            // then restored so the next 12-byte entry is read from the right place.
            if (type == 4 && n > 0 && n <= rows)
            {
                if (n == 1) tags.Add(tag, new[] { value });
                else
                {
                    stream.Position = value;
                    tags.Add(tag, Enumerable.Range(0, checked((int)n)).Select(_ => reader.ReadUInt32())
                        .ToArray());
                }
            }
            stream.Position = next;
        }
        // Width, height and rows per strip (tags 256, 257 and 278) must match the manifest and the
        // writer. Tags 273 and 279 hold the strip offsets and byte counts.
        if (tags[256][0] != columns || tags[257][0] != rows || tags[278][0] != Export.GeoTiffWriter.RowsPerStrip)
            throw new InvalidDataException();
        var offsets = tags[273]; var byteCounts = tags[279];
        // The strip count is rows divided by rows per strip, rounded up. For example, 25 rows at
        // 10 rows per strip gives 3 strips, and the last strip holds 5 rows.
        var strips = (rows + Export.GeoTiffWriter.RowsPerStrip - 1) / Export.GeoTiffWriter.RowsPerStrip; if (offsets.Length != strips || offsets.Length != byteCounts.Length)
            throw new InvalidDataException();
        var values = new double?[checked(columns * rows)];
        for (int strip = 0; strip < strips; strip++)
        {
            int rowsIn = Math.Min(Export.GeoTiffWriter.RowsPerStrip, rows - strip * Export.GeoTiffWriter.RowsPerStrip), expected = rowsIn * columns;
            // The compressed size may be at most 8 bytes per cell plus 64 KiB, and the strip must
            // lie inside the file.
            if (byteCounts[strip] > (ulong)expected * 8 + 65_536 || (long)offsets[strip] + byteCounts[strip] > stream.Length)
                throw new InvalidDataException();
            stream.Position = offsets[strip];
            using var source = new MemoryStream(reader.ReadBytes(checked((int)byteCounts[strip])));
            using var z = new ZLibStream(source, CompressionMode.Decompress);
            using var raw = new BinaryReader(z);
            for (int i = 0; i < expected; i++)
            {
                float value = raw.ReadSingle();
                // NoData cells stay null. Other values must be finite and are rounded to 0.1 m.
                // Values go into the flat row-major array, starting at the strip's first row.
                if (value != Export.GeoTiffWriter.NoData)
                    values[strip * Export.GeoTiffWriter.RowsPerStrip * columns + i] =
                        float.IsFinite(value) ? Math.Round(value, 1, MidpointRounding.ToEven)
                                              : throw new InvalidDataException();
            }
            // Each strip must decompress to exactly its expected floats, with no trailing data.
            if (z.ReadByte() != -1) throw new InvalidDataException();
        }
        // The base is the floor of the lowest elevation, or 0 if every cell is NoData.
        var baseM = Math.Floor(values.Where(v => v is not null).Select(v => v!.Value).DefaultIfEmpty(0).Min());
        // Values are stored as shorts in decimetres above the base, with NoData as short.MinValue.
        // For example, 12.3 and 15.7 give base 12 and codes 3 and 37. A range too wide for a short
        // throws OverflowException.
        return new Core.ElevationTable(baseM, values.Select(v => v is null ? short.MinValue
            : checked((short)Math.Round((v.Value - baseM) * 10))).ToArray());
    }
}
