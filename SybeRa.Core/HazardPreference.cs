using System.Text.Json;

namespace SybeRa.Core;

/// <summary>Localized hazard messages.</summary>
public static class HazardText
{
    public static string ProOnly => UiText.Get("CoastText.Text004");
    public static string MissingPlacement => UiText.Get("HazardPreference.Text006");
    public static string Caution => UiText.Get("HazardPreference.Text005");

    /// <summary>The badge over a photo showing hazard layers, and its tool tip.</summary>
    public static (string Badge, string ToolTip) Show(int layers) =>
        (UiText.Format("HazardText.Badge", layers), UiText.Format("HazardText.ToolTip", layers));
}

/// <summary>Selection plus the paste-time transparency.</summary>
public sealed class HazardPasteRequest
{
    public HazardPasteRequest(bool proAllowed, IEnumerable<HazardLayer> layers, int transparencyPercent)
    {
        // The Pro check runs before the layers are looked at, so a non-Pro caller gets this error
        // whatever it selected.
        if (!proAllowed) throw new InvalidOperationException(HazardText.ProOnly + UiText.Get("Common.FullStop"));
        Layers = HazardCatalog.RequireUsable(layers);
        // 0 to 90 inclusive, the same range Load accepts from a file.
        if (transparencyPercent is < 0 or > 90)
            throw new ArgumentException(UiText.Get("HazardComposer.Text001", Language.Japanese));
        TransparencyPercent = transparencyPercent;
    }
    public IReadOnlyList<HazardLayer> Layers { get; }
    public int TransparencyPercent { get; }
}

/// <summary>
/// The last selection, about to ride on the next paste, and nothing more: layer ids and a
/// percentage, under the user's application-data directory. No coordinates, no tokens, no
/// project paths — a roaming profile may sync this file, and sharing it shares only names.
/// </summary>
public sealed record HazardOptions(int TransparencyPercent, IReadOnlyList<string> LayerIds)
{
    public static HazardOptions Default => new(40, Array.Empty<string>());
}

/// <summary>An unreadable file is never an error; a save failing is reported, not thrown.</summary>
public static class HazardPreference
{
    /// <summary>
    /// Points the store at a specific file. One variable rather than more settings-UI
    /// decisions; consumption stays manually verifiable without touching the real profile.
    /// </summary>
    public const string FileEnvironmentVariable = "SYBERA_HAZARD_FILE";

    /// <summary>
    /// An empty variable counts as unset and falls back to ApplicationData\SybeRa\hazard.json.
    /// </summary>
    public static string CurrentPath
        => Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } overridden
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SybeRa", "hazard.json");

    /// <summary>Only usable layers survive a round trip, so a file can't name a gated id.</summary>
    public static HazardOptions Load(string? path = null)
    {
        try
        {
            var file = path ?? CurrentPath;
            // A missing file or one over 64 KiB is not parsed and yields the defaults.
            if (!File.Exists(file) || new FileInfo(file).Length > 65_536)
                return HazardOptions.Default;
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var root = document.RootElement;
            // Valid JSON whose root is not an object also yields the defaults.
            if (root.ValueKind != JsonValueKind.Object) return HazardOptions.Default;
            // Transparency falls back to 40 on its own, e.g. a stored 95 gives 40 while the stored
            // layers are still kept.
            var transparency = root.TryGetProperty("transparencyPercent", out var t)
                && t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out var value)
                && value is >= 0 and <= 90
                ? value : 40;
            var ids = new List<string>();
            if (root.TryGetProperty("layers", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var item in a.EnumerateArray())
                {
                    // Non-string entries are skipped rather than failing the whole file.
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var id = item.GetString();
                    // Ids that are unknown, unusable or already taken are dropped. The rest keep
                    // the order of their first appearance.
                    if (HazardCatalog.Layers.Any(layer => layer.Id == id && layer.IsUsable)
                        && !ids.Contains(id!))
                        ids.Add(id!);
                }
            return new HazardOptions(transparency, ids.AsReadOnly());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or NotSupportedException
            or ArgumentException)
        {
            return HazardOptions.Default;
        }
    }

    /// <summary>False on any IO failure — the caller decides whether that matters.</summary>
    public static bool Save(HazardPasteRequest request, string? path = null)
    {
        // This sits outside the try, so anything it throws reaches the caller instead of turning
        // into false.
        HazardCatalog.RequireUsable(request.Layers);
        try
        {
            var file = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(file);
            // A bare file name has no directory part, so nothing is created.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // These property names must match the ones Load reads, or a saved file loads as the
            // defaults.
            var payload = JsonSerializer.Serialize(new
            {
                transparencyPercent = request.TransparencyPercent,
                layers = request.Layers.Select(layer => layer.Id).ToArray()
            });
            File.WriteAllText(file, payload);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>
/// A photo's identity, reduced to dimensions and extent. Being current also requires the
/// very same image instance.
/// </summary>
public sealed record HazardPhotoIdentity(
    LatLng Center, int Width, int Height, double PixelSize,
    double? OriginE, double? OriginN, int? Zone)
{
    public static HazardPhotoIdentity Of(FetchedImage image) => new(
        image.Center, image.WidthPx, image.HeightPx, image.PixelSizeM,
        image.OriginEastingM, image.OriginNorthingM, image.UtmZone);

    /// <summary>
    /// Requires the same instance and equal identities. A null current photo is never current.
    /// </summary>
    public static bool IsCurrent(FetchedImage? source, FetchedImage? current)
        => ReferenceEquals(source, current) && current is not null && Of(source) == Of(current);
}

public sealed record HazardCachedLayer(HazardTileRange Range, HazardLayerTiles Tiles);

/// <summary>
/// The live composer's whole state: the photo the paste actually used, the options that last
/// ran, the zoom those were fetched at, and the tiles behind it. Zoom rides along because a
/// raster's cells only mean something at the zoom they were decoded at.
/// </summary>
public sealed class HazardPreview
{
    public HazardPreview(
        FetchedImage source, HazardPasteRequest selection, int zoom,
        IEnumerable<HazardCachedLayer> cached)
    {
        Source = source;
        Selection = selection;
        Zoom = zoom;
        // Copied into an array, so later changes to the caller's sequence don't reach the hold.
        Cached = Array.AsReadOnly(cached.ToArray());
        // An empty hold skips the usability check.
        if (Cached.Count > 0)
            HazardCatalog.RequireUsable(Cached.Select(item => item.Tiles.Layer));
        // Each layer may appear at most once, and every range must be at the preview's own zoom.
        if (Cached.Select(item => item.Tiles.Layer).Distinct().Count() != Cached.Count
            || Cached.Any(item => item.Range.Z != zoom))
            throw new ArgumentException(UiText.Get("HazardPreview.Text001", Language.Japanese));
        // Each range must also fit zoom 17 and the tile cap.
        foreach (var item in Cached) item.Range.Validate(17);
    }

    /// <summary>
    /// Owned by the composer tab, not by a per-paint preview, so clicking paste again rebinds
    /// nothing: the tiles already in the store are never handed to a new source.
    /// </summary>
    public HazardPlaceTiles? PlaceTiles { get; init; }

    public FetchedImage Source { get; }
    public HazardPasteRequest Selection { get; }
    public int Zoom { get; }
    public IReadOnlyList<HazardCachedLayer> Cached { get; }
    /// <summary>
    /// The extent a fetch covers for this composer: the bounding box of the photo's native
    /// footprint and the selected crop's, so a rotated crop never misses a corner.
    /// </summary>
    public static HazardPhotoPlacement Footprint(FetchedImage image, double heading, CropFrame frame)
    {
        // The native footprint uses heading 0 and a centered frame, so it covers the whole
        // unrotated photo.
        var native = HazardPhotoPlacement.Create(image, 0, CropFrame.Centered(image.WidthPx, image.HeightPx));
        var selected = HazardPhotoPlacement.Create(image, heading, frame);
        var corners = new[] { native, selected }
            .SelectMany(p => new[]
            {
                p.ToUtm(0, 0), p.ToUtm(1, 0), p.ToUtm(0, 1), p.ToUtm(1, 1)
            })
            .ToArray();
        var eastMin = corners.Min(p => p.E); var eastMax = corners.Max(p => p.E);
        var northMin = corners.Min(p => p.N); var northMax = corners.Max(p => p.N);
        // An axis-aligned box over all eight corners, e.g. eastings from 100 to 400 give an origin
        // of 100 and a width of 300. The zone is taken from the native placement.
        return new HazardPhotoPlacement(native.Zone, eastMin, eastMax - eastMin, 0, northMin, 0, northMax - northMin);
    }

    /// <summary>Covers means the held tiles leave no hole for <c>needed</c>, at the same zoom.</summary>
    public static bool Covers(HazardTileRange held, HazardTileRange needed)
        => held.Z == needed.Z
        && held.XMin <= needed.XMin && held.XMax >= needed.XMax
        && held.YMin <= needed.YMin && held.YMax >= needed.YMax;

    /// <summary>
    /// Only the layers the held tiles don't already cover. A checkbox toggled on changes the
    /// selection, not the geometry — without this, every toggle changed the plan and refetched
    /// everything, including layers the hold already had.
    /// </summary>
    public static IReadOnlyList<HazardLayer> Added(
        IEnumerable<HazardLayer> selected, IEnumerable<HazardCachedLayer> cached)
    {
        var layers = HazardCatalog.RequireUsable(selected);
        var held = cached.ToArray();
        // A layer counts as added only when no held item carries it at all, whatever range that
        // item covers.
        return Array.AsReadOnly(layers.Where(layer => held.All(item => item.Tiles.Layer != layer)).ToArray());
    }

    /// <summary>
    /// Only the layers whose held tiles can't repaint the requested window — by layer AND
    /// coverage, because after a pan the held tiles cover half of a union and still don't
    /// cover the view.
    /// </summary>
    public static IReadOnlyList<HazardLayer> Missing(
        IEnumerable<HazardLayer> selected, HazardTileRange needed, IEnumerable<HazardCachedLayer> cached)
    {
        var layers = HazardCatalog.RequireUsable(selected);
        needed.Validate(17);
        var held = cached.ToArray();
        return Array.AsReadOnly(layers.Where(layer => !held.Any(item =>
            item.Tiles.Layer == layer && Covers(item.Range, needed))).ToArray());
    }

    /// <summary>
    /// The preview after a confirmed fetch.
    /// Only the layers the pass actually fetched are swapped in; the rest of the hold is
    /// untouched, so a later uncovered request can still merge what it doesn't repaint.
    /// </summary>
    public HazardPreview With(
        HazardPasteRequest selection, HazardPlan? fetchedPlan = null,
        IReadOnlyList<HazardLayerTiles>? fetched = null)
    {
        var cached = Cached.ToList();
        if (fetchedPlan is not null)
        {
            // The fetched tiles must match the plan's layers one-to-one and be at this preview's
            // zoom. Anything else is rejected before the hold changes.
            if (fetched is null || fetchedPlan.Range.Z != Zoom
                || fetched.Count != fetchedPlan.Layers.Count
                || fetched.Select(item => item.Layer).Distinct().Count() != fetched.Count
                || fetched.Any(item => !fetchedPlan.Layers.Contains(item.Layer)))
                throw new ArgumentException(UiText.Get("HazardComposer.Text002", Language.Japanese));
            // Replaces a fetched layer's old entry rather than merging ranges. Layers outside the
            // plan keep their old range.
            cached.RemoveAll(item => fetchedPlan.Layers.Contains(item.Tiles.Layer));
            cached.AddRange(fetched.Select(item => new HazardCachedLayer(fetchedPlan.Range, item)));
        }
        // The same PlaceTiles carries over, so a new preview never rebinds the tiles.
        return new HazardPreview(Source, selection, Zoom, cached) { PlaceTiles = PlaceTiles };
    }

    /// <summary>
    /// Composed against the hold's own zoom; throws when the held tiles don't cover the
    /// placement for every selected layer.
    /// </summary>
    public IReadOnlyList<HazardLayerImage> Compose(
        HazardPhotoPlacement placement, int? width = null, int? height = null)
    {
        var plan = HazardTilePlanner.AtZoom(placement, Selection.Layers, Zoom, width, height);
        // Checked before composing, so a hole in the hold throws instead of painting an incomplete
        // overlay.
        if (Missing(Selection.Layers, plan.Range, Cached).Count > 0)
            throw new InvalidOperationException(UiText.Get("HazardPreview.Text002", Language.Japanese));
        return HazardComposition.Compose(plan, Cached.Select(item => item.Tiles),
            Selection.TransparencyPercent);
    }

    public override string ToString() => "写真に重ねているハザード";
}
