/*
 * Describes the hazard layers the app offers and checks which of them a caller may request. Each
 * HazardLayer holds its group, name, short name and reason either as UiText keys, looked up on
 * every read, or as literal text. HazardCatalog keeps one fixed list in menu order: Get finds a
 * layer by id, and RequireUsable checks a selection against that list. HazardLayerImage pairs a
 * layer with its fetched raster and the prefectures looked up, and can re-encode the raster as
 * PNG.
 */
namespace SybeRa.Core;

/// <summary>One GSI tile layer: its menu name, tile folder, and zoom range.</summary>
public sealed class HazardLayer
{
    /// <summary>
    /// When true, the four text fields below are UiText keys resolved on each property read, so the
    /// shown text follows the current language; when false they are shown exactly as given.
    /// </summary>
    private readonly bool _localizedNames;
    private readonly string _groupKey;
    private readonly string _nameKey;
    private readonly string _shortNameKey;
    private readonly string? _reason;

    internal HazardLayer(
        string id, string group, string name, string? tileName,
        string? legend, string shortName, int minZoom = 2, bool landslide = false,
        string? reason = null, bool localizedNames = false)
    {
        Id = id;
        _localizedNames = localizedNames;
        _groupKey = group;
        _nameKey = name;
        TileName = tileName;
        LegendName = legend;
        _shortNameKey = shortName;
        MinZoom = minZoom;
        IsLandslide = landslide;
        _reason = reason;
    }

    public string Id { get; }
    public string Group => _localizedNames ? UiText.Get(_groupKey) : _groupKey;
    public string Name => _localizedNames ? UiText.Get(_nameKey) : _nameKey;
    /// <summary>
    /// Usability rests only on having a tile folder. Of the sixteen catalog rows, five pass null,
    /// so eleven are usable.
    /// </summary>
    public bool IsUsable => TileName is not null;
    /// <summary>
    /// A reason is translated only for localized layers that have one; otherwise the stored value,
    /// possibly null, is returned unchanged.
    /// </summary>
    public string? UnavailableReason => _localizedNames && _reason is not null
        ? UiText.Get(_reason)
        : _reason;
    public string AvailabilityText => IsUsable ? "" : UiText.Get("HazardWindowThumbnails.Text001");

    /// <summary>Tile folder; null where the layer is unavailable.</summary>
    public string? TileName { get; }
    public int MinZoom { get; }
    /// <summary>
    /// The top zoom is 17 for every layer, while MinZoom defaults to 2 and is 4 for flood-flow and
    /// flood-erosion.
    /// </summary>
    public int MaxZoom => 17;
    public string? LegendName { get; }
    /// <summary>
    /// Appends ".png" to the legend name, so "naisui_legend" becomes "naisui_legend.png"; every row
    /// without a tile folder also has no legend and gets null.
    /// </summary>
    public string? LegendFileName => LegendName is null ? null : LegendName + ".png";
    public bool IsLandslide { get; }
    public string RowNote => IsLandslide ? UiText.Get("HazardCatalog.Text001") : "";
    public string ShortName => _localizedNames ? UiText.Get(_shortNameKey) : _shortNameKey;
    public override string ToString() => Name;
}

/// <summary>
/// The hazard layers GSI publishes at maps.gsi.go.jp/layers, each read
/// against a GSI drawing, in menu order.
/// </summary>
public static class HazardCatalog
{
    /// <summary>
    /// Reason keys shared by several unusable rows, so those rows show the same explanation.
    /// </summary>
    private const string ThirdParty = "HazardCatalog.Text002";
    private const string Avalanche = "HazardCatalog.Text003";

    /// <summary>
    /// Ids are matched exactly and case-sensitively. An unknown id throws with the Japanese
    /// message, whatever the current UI language.
    /// </summary>
    public static HazardLayer Get(string id) =>
        Layers.FirstOrDefault(layer => layer.Id == id)
        ?? throw new ArgumentException(UiText.Get("HazardCatalog.Text004", Language.Japanese), nameof(id));

    public static IReadOnlyList<HazardLayer> RequireUsable(IEnumerable<HazardLayer> layers)
    {
        // Copying to an array lets the checks and the returned list see one fixed snapshot of the
        // input.
        var selected = layers.ToArray();
        // A selection must hold one to eleven layers, all non-null, all taken from Layers
        // (HazardLayer defines no equality, so a copy built elsewhere fails Contains) and all
        // usable, with no layer twice. For example, [flood-l2, flood-l2] passes every test but the
        // duplicate check and throws.
        if (selected is { Length: < 1 or > 11 }
            || selected.Any(layer => layer is null || !Layers.Contains(layer) || !layer.IsUsable)
            || selected.Distinct().Count() != selected.Length)
        {
            throw new ArgumentException(UiText.Get("HazardCatalog.Text005", Language.Japanese), nameof(layers));
        }
        return Array.AsReadOnly(selected);
    }

    /// <summary>
    /// Arguments are, in order: id, group key, name key, tile folder, legend, short-name key, then
    /// the optional min zoom. Rows sharing a group key sit next to each other.
    /// </summary>
    public static IReadOnlyList<HazardLayer> Layers { get; } = Array.AsReadOnly<HazardLayer>(
    [
        new("flood-l2", "HazardCatalog.Text031", "HazardCatalog.Text041", "01_flood_l2_shinsuishin_data", "shinsui_legend3", "HazardCatalog.Text040", localizedNames: true),
        new("flood-l1", "HazardCatalog.Text031", "HazardCatalog.Text039", "01_flood_l1_shinsuishin_newlegend_data", "shinsui_legend3", "HazardCatalog.Text038", localizedNames: true),
        new("flood-duration", "HazardCatalog.Text031", "HazardCatalog.Text037", "01_flood_l2_keizoku_data", "shinsui_legend_l2_keizoku", "HazardCatalog.Text036", localizedNames: true),
        new("flood-flow", "HazardCatalog.Text031", "HazardCatalog.Text035", "01_flood_l2_kaokutoukai_hanran_data", "kaokutoukai_hanran", "HazardCatalog.Text034", 4, localizedNames: true),
        new("flood-erosion", "HazardCatalog.Text031", "HazardCatalog.Text033", "01_flood_l2_kaokutoukai_kagan_data", "kaokutoukai_kagan", "HazardCatalog.Text032", 4, localizedNames: true),
        new("reservoir", "HazardCatalog.Text031", "HazardCatalog.Text030", null, null, "HazardCatalog.Text029", reason: ThirdParty, localizedNames: true),
        new("inland", "HazardCatalog.Text027", "HazardCatalog.Text028", "02_naisui_data", "naisui_legend", "HazardCatalog.Text027", localizedNames: true),
        new("hightide", "HazardCatalog.Text025", "HazardCatalog.Text026", "03_hightide_l2_shinsuishin_data", "shinsui_legend3", "HazardCatalog.Text025", localizedNames: true),
        new("tsunami", "HazardCatalog.Text023", "HazardCatalog.Text024", "04_tsunami_newlegend_data", "shinsui_legend3", "HazardCatalog.Text023", localizedNames: true),
        new("debris", "HazardCatalog.Text016", "HazardCatalog.Text022", "05_dosekiryukeikaikuiki", "keikai_dosekiryu", "HazardCatalog.Text021", landslide: true, localizedNames: true),
        new("slope", "HazardCatalog.Text016", "HazardCatalog.Text020", "05_kyukeishakeikaikuiki", "keikai_kyukeisya", "HazardCatalog.Text019", landslide: true, localizedNames: true),
        new("landslide", "HazardCatalog.Text016", "HazardCatalog.Text018", "05_jisuberikeikaikuiki", "keikai_jisuberi", "HazardCatalog.Text017", landslide: true, localizedNames: true),
        new("avalanche", "HazardCatalog.Text016", "HazardCatalog.Text015", null, null, "HazardCatalog.Text014", reason: Avalanche, localizedNames: true),
        new("embankment", "HazardCatalog.Text009", "HazardCatalog.Text013", null, null, "HazardCatalog.Text012", reason: ThirdParty, localizedNames: true),
        new("liquefaction-landform", "HazardCatalog.Text009", "HazardCatalog.Text011", null, null, "HazardCatalog.Text010", reason: ThirdParty, localizedNames: true),
        new("liquefaction-prefecture", "HazardCatalog.Text009", "HazardCatalog.Text008", null, null, "HazardCatalog.Text007", reason: ThirdParty, localizedNames: true),
    ]);
}

/// <summary>A fetched layer image with the prefectures it looked up.</summary>
public sealed record HazardLayerImage(
    HazardLayer Layer,
    HazardRaster Image,
    IReadOnlyList<int> Prefectures,
    bool KyotoRemoved)
{
    /// <summary>Whether this layer has hazard data inside the extent (not all blank).</summary>
    public bool HasData => Image.HasData;
    /// <summary>
    /// Encodes the raster as PNG and carries the raster's own width and height with the bytes.
    /// </summary>
    public ProcessedImage ToPng() => new(Image.ToPng(), Image.Width, Image.Height, ImageFileFormat.Png, true);
}
