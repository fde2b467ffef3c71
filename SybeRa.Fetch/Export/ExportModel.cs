using System.Globalization;
using System.Text.Json.Nodes;
using SybeRa.Core;

namespace SybeRa.Fetch.Export;

/// <summary>
/// 書き出しのフォルダに置く説明(photo.json, dsm.json, faces.json, manifest.json)の形。
/// ExportStore.ValidateManifest と ExportBundle.ReadForResume はこの形を読み戻す。
/// </summary>
public static class ExportModel
{
    /// <summary>一時のデータ(dsm と面)を使ってよい日数。取得の時刻から数える。</summary>
    public const int RetentionDays = 30;

    /// <summary>
    /// Whole seconds only; sub-second precision is lost in the text.
    /// </summary>
    public static string Utc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>一時のデータの期限。秒より細かい端は切り捨てて、説明の文字と同じ時刻にする。</summary>
    public static DateTimeOffset ExpiresAtUtc(DateTimeOffset fetchedAt)
    {
        // Truncating to the second keeps this expiry equal to fetchedAtUtc text plus 30 days. For
        // example, 12:00:00.7 expires at 12:00:00 thirty days later.
        var ticks = fetchedAt.UtcTicks;
        return new DateTimeOffset(ticks - ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero).AddDays(RetentionDays);
    }

    public static byte[] Photo(ExportContext context)
    {
        var image = context.Image;
        var (east, north, zone) = Origin(image);
        // Ground size in metres. For example, 1000 px at 0.25 m is 250 m.
        double width = image.WidthPx * image.PixelSizeM, height = image.HeightPx * image.PixelSizeM;
        return ExportStore.Bytes(new JsonObject
        {
            ["schema"] = "sybera.sc.photo",
            ["version"] = 1,
            ["exportId"] = context.ExportId,
            ["file"] = "photo.png",
            ["center"] = Point(image.Center),
            ["widthPx"] = image.WidthPx,
            ["heightPx"] = image.HeightPx,
            ["pixelSizeM"] = image.PixelSizeM,
            ["gridConvergenceDeg"] = image.GridConvergenceDeg,
            ["imageryQuality"] = image.ImageryQuality,
            ["imageryDate"] = image.ImageryDate,
            ["attribution"] = image.Attribution,
            ["upperLeftEastingM"] = east,
            ["upperLeftNorthingM"] = north,
            ["crs"] = Crs(zone),
            ["bounds"] = new JsonObject
            {
                ["westM"] = east,
                ["northM"] = north,
                ["eastM"] = east + width,
                ["southM"] = north - height,
            },
        });
    }

    public static byte[] Dsm(ExportContext context)
    {
        var table = Table(context);
        var model = new JsonObject
        {
            ["schema"] = "sybera.sc.dsm",
            ["version"] = 1,
            ["exportId"] = context.ExportId,
            ["file"] = "dsm.tif",
            ["format"] = "geotiff-float32",
            ["unit"] = "m",
            ["nodata"] = GeoTiffWriter.NoData,
            ["columns"] = table.Columns,
            ["rows"] = table.Rows,
            ["cellSizeM"] = table.CellSizeM,
            ["upperLeftEastingM"] = table.OriginEastingM,
            ["upperLeftNorthingM"] = table.OriginNorthingM,
            ["crs"] = Crs(table.UtmZone ?? Origin(context.Image).Zone),
            ["lowQuality"] = table.LowQuality,
            ["imageryQuality"] = table.ImageryQuality,
        };
        // The key is written only when there is an alignment; ReadForResume reads it with ?. and
        // gets null when it is absent.
        if (table.ExportAlignment is { } alignment) model["alignment"] = alignment;
        return ExportStore.Bytes(model);
    }

    public static byte[] Faces(ExportContext context, FacesStatus status, string? slopesMissing)
    {
        var table = Table(context);
        var faces = new JsonArray();
        if (status == FacesStatus.Included)
        {
            // Included is chosen by FacesState only when Slopes is non-null.
            var slopes = table.Slopes!;
            var planes = table.Planes;
            double gamma = context.Image.GridConvergenceDeg, cellArea = table.CellSizeM * table.CellSizeM;
            foreach (var face in FaceGeometry.Build(table))
            {
                int id = face.Id;
                AbsolutePlane? plane = face.Plane;
                var direction = plane is null ? default : FaceGeometry.Direction(plane.DzdE, plane.DzdN, gamma);
                int? group = planes?.GroupOf(id);
                // Fit details are optional per face; an id past the list gives null rather than
                // throwing.
                var fit = slopes.ExportInfo is { } infos && id < infos.Count ? infos[id] : null;
                faces.Add(new JsonObject
                {
                    ["id"] = id,
                    ["buildingId"] = face.BuildingId,
                    ["usable"] = slopes.ById[id] is not null,
                    ["cells"] = face.Cells,
                    ["areaM2"] = Math.Round(face.Cells * cellArea, 2),
                    ["slopeDeg"] = Round(table.SlopeOfFace(id)?.SlopeDeg, 2),
                    ["group"] = group,
                    ["groupAreaM2"] = group is int g && planes?.ExportGroupAreas is { } areas && g < areas.Count ? areas[g] : null,
                    ["tier"] = planes?.TierOf(id),
                    ["warped"] = planes?.IsWarped(id) ?? false,
                    ["azimuthDeg"] = Round(direction.Azimuth, 2),
                    ["trueAzimuthDeg"] = Round(direction.Astronomical, 2),
                    ["planeSlopeDeg"] = plane is null ? null : Math.Round(direction.Slope, 2),
                    ["plane"] = plane is null ? null : new JsonObject
                    {
                        ["refEastingM"] = plane.RefEastingM,
                        ["refNorthingM"] = plane.RefNorthingM,
                        ["refElevationM"] = Math.Round(plane.RefElevationM, 3),
                        ["dzdE"] = plane.DzdE,
                        ["dzdN"] = plane.DzdN,
                    },
                    ["groundElevationM"] = Round(face.GroundElevationM, 2),
                    ["minElevationM"] = Round(face.MinElevationM, 2),
                    ["maxElevationM"] = Round(face.MaxElevationM, 2),
                    ["minHeightM"] = Round(face.MinHeightM, 2),
                    ["maxHeightM"] = Round(face.MaxHeightM, 2),
                    ["fit"] = fit is null ? null : new JsonObject
                    {
                        ["reason"] = fit.Reason,
                        ["fitCells"] = fit.FitCells,
                        ["rmsM"] = fit.RmsM,
                    },
                    ["polygons"] = new JsonArray(face.Polygons.Select(polygon => (JsonNode)new JsonObject
                    {
                        ["exterior"] = Ring(polygon.Exterior),
                        ["holes"] = new JsonArray(polygon.Holes.Select(hole => (JsonNode)Ring(hole)).ToArray()),
                    }).ToArray()),
                });
            }
        }
        return ExportStore.Bytes(new JsonObject
        {
            ["schema"] = "sybera.sc.faces",
            ["version"] = 1,
            ["exportId"] = context.ExportId,
            ["status"] = status switch
            {
                FacesStatus.Included => "included",
                FacesStatus.Pending => "pending",
                _ => "unavailable",
            },
            ["reason"] = status == FacesStatus.Included ? null : slopesMissing,
            ["crs"] = Crs(table.UtmZone ?? Origin(context.Image).Zone),
            ["gridConvergenceDeg"] = context.Image.GridConvergenceDeg,
            ["faces"] = faces,
        });
    }

    public static byte[] Manifest(ExportContext context, List<ExportFile> files, ExportStatus status,
        bool refetch, string? reason, string? supersedes)
    {
        var image = context.Image;
        var expires = ExpiresAtUtc(context.FetchedAtUtc);
        var list = new JsonArray();
        foreach (var file in files)
        {
            // Every path must be in ExportStore.FileNames. An unknown path gives -1, and
            // FileRoles[-1] throws. Names from index DeliverableFiles on are temporary and carry
            // the expiry.
            int index = Array.IndexOf(ExportStore.FileNames, file.Path);
            bool temporary = index >= ExportStore.DeliverableFiles;
            var item = new JsonObject
            {
                ["path"] = file.Path,
                ["role"] = ExportStore.FileRoles[index],
                ["retention"] = temporary ? "temporary" : "deliverable",
                ["expiresAtUtc"] = temporary ? Utc(expires) : null,
                ["state"] = file.State switch
                {
                    ExportFileState.Present => "present",
                    ExportFileState.Missing => "missing",
                    _ => "deleted",
                },
            };
            if (file.State == ExportFileState.Missing) item["reason"] = file.Reason;
            // A deleted file with no recorded time uses the export's creation time.
            if (file.State == ExportFileState.Deleted) item["deletedAtUtc"] = Utc(file.DeletedAtUtc ?? context.CreatedAtUtc);
            item["bytes"] = file.Bytes;
            item["sha256"] = file.Sha256;
            list.Add(item);
        }
        return ExportStore.Bytes(new JsonObject
        {
            ["schema"] = "sybera.sc.manifest",
            ["version"] = 1,
            ["exportId"] = context.ExportId,
            ["status"] = StatusName(status),
            ["createdAtUtc"] = Utc(context.CreatedAtUtc),
            ["fetchedAtUtc"] = Utc(context.FetchedAtUtc),
            ["expiresAtUtc"] = Utc(expires),
            ["tool"] = new JsonObject { ["name"] = "sybera-fetch", ["version"] = context.ToolVersion },
            ["case"] = new JsonObject { ["name"] = context.CaseName },
            ["source"] = image.Source == ImagerySource.Gsi ? "gsi" : "google",
            ["attribution"] = image.Attribution,
            ["request"] = new JsonObject
            {
                ["input"] = context.Request.Input,
                ["edgeM"] = context.Request.EdgeM,
                ["pixelSizeM"] = context.Request.PixelSizeM,
                ["center"] = Point(context.Request.Center),
            },
            ["fetch"] = new JsonObject
            {
                ["fetchCount"] = 1,
                ["refetch"] = refetch,
                ["refetchReason"] = refetch ? reason : null,
            },
            ["crs"] = Crs(Origin(image).Zone),
            ["rules"] = new JsonObject
            {
                ["permittedUse"] = "design-of-this-case",
                ["doNotUseTemporaryAfterExpiry"] = true,
                ["deleteDerivedCopiesByExpiry"] = true,
                ["showAttribution"] = true,
                ["noNonGoogleMapOverlay"] = true,
                ["noDatabaseMapOrMachineLearning"] = true,
            },
            ["supersedes"] = supersedes,
            ["supersededBy"] = null,
            ["files"] = list,
        });
    }

    /// <summary>説明の status の文字。</summary>
    internal static string StatusName(ExportStatus status) => status switch
    {
        ExportStatus.Complete => "complete",
        ExportStatus.FacesPending => "faces-pending",
        ExportStatus.Partial => "partial",
        ExportStatus.Expired => "expired",
        _ => "superseded",
    };

    /// <summary>写真の左上と帯。サーバが添えなければ中心と大きさから求める。</summary>
    private static (double East, double North, int Zone) Origin(FetchedImage image)
    {
        // A server-supplied origin is used only when both easting and northing are present.
        // Otherwise the origin is the projected centre minus half the width east and plus half the
        // height north.
        int zone = image.UtmZone ?? Utm.ZoneOf(image.Center.Lng);
        if (image.OriginEastingM is double east && image.OriginNorthingM is double north) return (east, north, zone);
        var center = Utm.FromLatLng(image.Center.Lat, image.Center.Lng, zone);
        return (center.E - image.WidthPx * image.PixelSizeM / 2, center.N + image.HeightPx * image.PixelSizeM / 2, zone);
    }

    /// <summary>
    /// Exactly one height table is required; none or several throws.
    /// </summary>
    private static HeightTable Table(ExportContext context) =>
        context.Image.Heights is [{ } table] ? table : throw new ArgumentException("高さの表が 1 つではありません。");

    private static JsonObject Crs(int zone) => new()
    {
        ["datum"] = "WGS84",
        ["projection"] = "UTM",
        ["hemisphere"] = "N",
        ["zone"] = zone,
        ["epsg"] = 32600 + zone,
    };

    private static JsonObject Point(LatLng point) => new() { ["lat"] = point.Lat, ["lng"] = point.Lng };

    private static JsonArray Ring(IReadOnlyList<ExportPoint> ring) =>
        new(ring.Select(point => (JsonNode)new JsonArray(Math.Round(point.EastM, 3), Math.Round(point.NorthM, 3))).ToArray());

    /// <summary>
    /// Null passes through so missing values stay null in the JSON.
    /// </summary>
    private static double? Round(double? value, int digits) => value is double v ? Math.Round(v, digits) : null;
}
