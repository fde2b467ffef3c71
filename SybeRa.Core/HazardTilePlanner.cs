/*
 * Turns a photo placement and hazard layers into a download plan: a Web Mercator zoom, an
 * inclusive tile rectangle of at most 25 tiles, and an output pixel size. Plan searches downward
 * from the finest zoom that all layers share, while AtZoom takes a fixed zoom. Both get their tile
 * range from RangeAtZoom, which projects a grid across the placement through WebPixel and
 * RangeForPixels. Output sizes are limited to a 2048-pixel edge.
 */
namespace SybeRa.Core;

/// <summary>
/// An inclusive rectangle of Web Mercator tile coordinates.
/// </summary>
public sealed record HazardTileRange(int Z, int XMin, int YMin, int XMax, int YMax)
{
    /// <summary>
    /// Computed as long so that wide ranges cannot overflow; X 3..5 with Y 10..11 gives 3 × 2 = 6.
    /// </summary>
    public long Count => ((long)XMax - XMin + 1) * ((long)YMax - YMin + 1);

    public bool Contains(int x, int y, int margin = 0) =>
        x >= XMin - margin && x <= XMax + margin && y >= YMin - margin && y <= YMax + margin;

    /// <summary>
    /// Z must lie in 2..maxZoom and both axes must lie inside 0..2^Z − 1; maxZoom is capped at 30
    /// so that 1 &lt;&lt; Z stays within int.
    /// </summary>
    public void Validate(int maxZoom = 17)
    {
        if (maxZoom is < 2 or > 30) throw new ArgumentOutOfRangeException(nameof(maxZoom));
        if (Z < 2 || Z > maxZoom || XMin < 0 || YMin < 0 || XMax < XMin || YMax < YMin ||
            XMax >= (1 << Z) || YMax >= (1 << Z) || Count > HazardTilePlanner.MaxTiles)
            throw new ArgumentException(UiText.Get("HazardTilePlanner.Text001", Language.Japanese));
    }
}

/// <summary>What one download will fetch, and the layers it carries.</summary>
public sealed class HazardPlan
{
    internal HazardPlan(HazardPhotoPlacement placement, IReadOnlyList<HazardLayer> layers,
        HazardTileRange range, int width, int height)
    {
        Placement = placement;
        Layers = layers;
        Range = range;
        Width = width;
        Height = height;
    }

    public HazardPhotoPlacement Placement { get; }
    public IReadOnlyList<HazardLayer> Layers { get; }
    public HazardTileRange Range { get; }
    public int Width { get; }
    public int Height { get; }
}

public static class HazardTilePlanner
{
    internal const long MaxTiles = 25;
    private const int TileSize = 256;
    private const int Divisions = 16;
    private const int MaxOutputEdge = 2048;

    public static HazardPlan AtZoom(HazardPhotoPlacement placement, IEnumerable<HazardLayer> layers, int z,
        int? width = null, int? height = null)
    {
        var licensed = HazardCatalog.RequireUsable(layers);
        // Every layer must support this exact zoom; unlike Plan, no other zoom is tried, and a
        // range larger than MaxTiles throws at Validate.
        if (licensed.Any(layer => z < layer.MinZoom || z > layer.MaxZoom))
            throw new ArgumentException(UiText.Get("HazardTilePlanner.Text002", Language.Japanese));
        var range = RangeAtZoom(placement, z);
        range.Validate();
        var size = RecommendSize(placement, z);
        int outputWidth = width ?? size.Width;
        int outputHeight = height ?? size.Height;
        CheckSize(outputWidth, outputHeight);
        return new HazardPlan(placement, licensed, range, outputWidth, outputHeight);
    }

    /// <summary>The tiles covering a web mercator pixel rectangle at zoom z.</summary>
    public static HazardTileRange RangeForPixels(int z, double left, double top, double right, double bottom)
    {
        // Pulls values within 1e-9 of a whole number onto it: a right edge of 512.0000000001 snaps
        // to 2 tile widths, so the last tile is 1 and no extra tile 2 is added.
        static double Snap(double value) =>
            Math.Abs(value - Math.Round(value)) < 1e-9 ? Math.Round(value) : value;
        if (z is < 2 or > 17 || new[] { left, top, right, bottom }.Any(value => !double.IsFinite(value)) ||
            right <= left || bottom <= top || left < 0 || top < 0 ||
            right > (double)TileSize * (1 << z) || bottom > (double)TileSize * (1 << z))
            throw new ArgumentException(UiText.Get("HazardTilePlanner.Text003", Language.Japanese));
        // Right and bottom are exclusive edges: left 300 and right 768 give tiles floor(1.17) = 1
        // through ceil(3) − 1 = 2.
        return new HazardTileRange(z, (int)Math.Floor(Snap(left / TileSize)), (int)Math.Floor(Snap(top / TileSize)),
            (int)Math.Ceiling(Snap(right / TileSize)) - 1, (int)Math.Ceiling(Snap(bottom / TileSize)) - 1);
    }

    public static HazardPlan Plan(HazardPhotoPlacement placement, IEnumerable<HazardLayer> layers)
    {
        // The 1×1 size only has to pass CheckSize; the chosen range is kept, and the size is
        // replaced by the recommendation for that zoom.
        var plan = Plan(placement, layers, 1, 1);
        var size = RecommendSize(placement, plan.Range.Z);
        return new HazardPlan(placement, plan.Layers, plan.Range, size.Width, size.Height);
    }

    public static HazardPlan Plan(HazardPhotoPlacement placement, IEnumerable<HazardLayer> layers,
        int width, int height)
    {
        var licensed = HazardCatalog.RequireUsable(layers);
        CheckSize(width, height);
        // The zooms all layers share run from the largest MinZoom to the smallest MaxZoom; if
        // these do not overlap, the loop never runs and the method throws.
        int coarsest = licensed.Max(layer => layer.MinZoom);
        int finest = licensed.Min(layer => layer.MaxZoom);
        // Finest first, so the most detailed zoom within MaxTiles wins: layers spanning 2..17 and
        // 10..14 try 14, then 13, down to 10.
        for (int z = finest; z >= coarsest; z--)
        {
            var range = RangeAtZoom(placement, z);
            if (range.Count > MaxTiles)
                continue;
            range.Validate();
            return new HazardPlan(placement, licensed, range, width, height);
        }
        throw new ArgumentException(UiText.Get("HazardTilePlanner.Text004", Language.Japanese));
    }

    public static HazardTileRange RangeAtZoom(HazardPhotoPlacement placement, int z)
    {
        // A georeferenced frame is curved in pixel space, so sample a grid across it
        // rather than fitting its corners with a rectangle.
        var pixels = Enumerable.Range(0, Divisions + 1).SelectMany(y => Enumerable.Range(0, Divisions + 1),
            (y, x) => WebPixel(placement.ToLatLng(x / (double)Divisions, y / (double)Divisions), z)).ToArray();
        return RangeForPixels(z, pixels.Min(p => p.Left), pixels.Min(p => p.Top),
            pixels.Max(p => p.Left), pixels.Max(p => p.Top));
    }

    public static (int Width, int Height) RecommendSize(HazardPhotoPlacement placement, int z)
    {
        if (z is < 2 or > 17) throw new ArgumentException(UiText.Get("HazardTilePlanner.Text005", Language.Japanese));
        // Euclidean lengths of the (Eu, Nu) and (Ev, Nv) pairs, which the division below treats as
        // meters.
        double eastWidth = Math.Sqrt(placement.Eu * placement.Eu + placement.Nu * placement.Nu);
        double northHeight = Math.Sqrt(placement.Ev * placement.Ev + placement.Nv * placement.Nv);
        var center = placement.ToLatLng(0.5, 0.5);
        double metersPerMapPixel = HazardPdfGeometry.WorldMeters * Math.Cos(center.Lat * Math.PI / 180.0) / (TileSize * (1 << z));
        // Aims for one output pixel per map pixel, shrunk so the longer side fits MaxOutputEdge:
        // at 2 m per map pixel a 300 m by 200 m frame gives 150 × 100, and an 8000 m wide frame is
        // scaled to 2048 wide.
        double outputPerMapPixel = Math.Min(1 / metersPerMapPixel, MaxOutputEdge / Math.Max(eastWidth, northHeight));
        return (Math.Max(1, (int)Math.Ceiling(Math.Min(MaxOutputEdge, eastWidth * outputPerMapPixel))),
            Math.Max(1, (int)Math.Ceiling(Math.Min(MaxOutputEdge, northHeight * outputPerMapPixel))));
    }

    public static (double Left, double Top) WebPixel(LatLng point, int z)
    {
        if (z is < 2 or > 17 || !double.IsFinite(point.Lat) || !double.IsFinite(point.Lng) ||
            point.Lat is < 0 or > 84 || point.Lng is < -180 or >= 180)
            throw new ArgumentException(UiText.Get("HazardTilePlanner.Text006", Language.Japanese));
        // At z = 2 the world is 1024 pixels wide, so longitude 0 and latitude 0 both map to 512.
        double side = (double)TileSize * (1 << z);
        double latitude = point.Lat * Math.PI / 180.0;
        return ((point.Lng + 180.0) / 360.0 * side,
            (1.0 - Math.Asinh(Math.Tan(latitude)) / Math.PI) / 2.0 * side);
    }

    internal static void CheckSize(int width, int height)
    {
        if (width < 1 || height < 1 || Math.Max(width, height) > MaxOutputEdge)
            throw new ArgumentException(UiText.Get("HazardTilePlanner.Text007", Language.Japanese));
    }
}
