using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// The pixels to fetch and the order to paint them in.
/// </summary>
public sealed record FillPlan(
    IReadOnlyList<FillTile> Tiles,
    string? RefuseReason = null,
    PixelRect? Canvas = null,
    IReadOnlyList<int>? HeldUsed = null)
{
    /// <summary>Nothing to do, and no reason to say so.</summary>
    public static FillPlan Nothing { get; } = new(Array.Empty<FillTile>());

    public static FillPlan Refused(string reason) => new(Array.Empty<FillTile>(), reason);

    /// <summary>How many to fetch.</summary>
    public int Count => Tiles.Count;

    /// <summary>Whether there is anything to fetch.</summary>
    public bool CanFill => RefuseReason is null && Tiles.Count > 0;

    /// <summary>Whether the photos already on hand cover part of the frame.</summary>
    public bool UsesHeld => HeldUsed is { Count: > 0 };

    /// <summary>Held photos alone cover it, so nothing is fetched.</summary>
    public bool HeldOnly => RefuseReason is null && Tiles.Count == 0 && UsesHeld;

    public override string ToString() =>
        RefuseReason is { } reason
            ? "補えない: " + reason
            : string.Create(CultureInfo.InvariantCulture, $"補う写真 {Tiles.Count} 枚") +
              (UsesHeld ? "(取得済みの写真も使う)" : "");

    /// <summary>
    /// Whether two plans sketch the same growth.
    /// </summary>
    public bool SameAs(FillPlan other) =>
        RefuseReason == other.RefuseReason &&
        Canvas == other.Canvas &&
        (HeldUsed ?? Array.Empty<int>()).SequenceEqual(other.HeldUsed ?? Array.Empty<int>()) &&
        Tiles.SequenceEqual(other.Tiles);
}

/// <summary>
/// Which lattice cells are needed to cover the capture frame.
/// </summary>
public static partial class FillPlanner
{
    /// <summary>The edge of one fetched tile, in pixels.</summary>
    public static int TileEdgePx { get; } = 2000;

    /// <summary>How far apart consecutive tiles sit.</summary>
    public static int TileStepPx { get; } = (int)Math.Round(TileEdgePx * 0.96);

    /// <summary>The composite's longest side.</summary>
    public const int MaxCompositeSidePx = 10_000;

    /// <summary>Uncovered area, in square pixels, that still counts as covered.</summary>
    public const double CoverageTolerancePx2 = 0.5;

    public const int DeliverySlackPx = 10;

    /// <summary>What ended a plan at the cap.</summary>
    public static string TooWideMessage => UiText.Get("FillPlanner.Text001");

    /// <summary>What a photo without a usable position says.</summary>
    public static string NoPositionMessage => UiText.Get("FillPlanner.Text002");

    /// <summary>Whether the photo knows where it lies: a UTM origin and zone.</summary>
    public static bool HasPosition(FetchedImage image) =>
        image.OriginEastingM.HasValue && image.OriginNorthingM.HasValue && image.UtmZone.HasValue;

    /// <summary>What a fill that leaves the UTM zone says.</summary>
    public static string ZoneMessage => UiText.Get("FillPlanner.Text003");

    /// <summary>How much two neighbouring tiles overlap.</summary>
    public static int OverlapPx => TileEdgePx - TileStepPx;

    public static double TileRadiusM(double pixelSizeM) => pixelSizeM * 1000;

    /// <summary>
    /// A fill photo's margin in caller pixels.
    /// </summary>
    public static double FrameMarginPx(FetchedImage? image) =>
        image is not null && HasPosition(image) ? TileStepPx - DeliverySlackPx : 0;

    /// <summary>
    /// The crop frame in caller pixels: the frame's bounds floored to whole
    /// pixels, joined with the photo itself.
    /// </summary>
    public static PixelRect FrameCanvas(CropFrame frame, int photoWidthPx, int photoHeightPx, double headingDeg)
    {
        var (minX, minY, maxX, maxY) = FrameCoverage.FramePolygon(frame, photoWidthPx, photoHeightPx, headingDeg).Bounds;
        PixelRect floored = new(
            (int)Math.Floor(minX),
            (int)Math.Floor(minY),
            (int)Math.Ceiling(maxX) - (int)Math.Floor(minX),
            (int)Math.Ceiling(maxY) - (int)Math.Floor(minY));
        return new PixelRect(0, 0, photoWidthPx, photoHeightPx).Union(floored);
    }

    /// <summary>
    /// Plans the tiles that would cover the part of the capture frame not
    /// already covered by the photo or by photos on hand.
    /// </summary>
    /// <param name="alsoCovered">What the user already holds beyond the photo.</param>
    public static FillPlan Plan(
        FetchedImage image,
        int photoWidthPx,
        int photoHeightPx,
        double headingDeg,
        CropFrame frame,
        IReadOnlyList<PixelRect>? alsoCovered = null)
    {
        if (image.Source == ImagerySource.Gsi)
        {
            return FillPlan.Refused(ImagerySelection.NoFill);
        }

        PixelRect own = new(0, 0, photoWidthPx, photoHeightPx);
        var covered = image.Coverage ?? new[] { own };
        var polygon = FrameCoverage.FramePolygon(frame, photoWidthPx, photoHeightPx, headingDeg);
        double uncovered = FrameCoverage.UncoveredArea(polygon, covered);
        if (uncovered <= CoverageTolerancePx2)
        {
            return FillPlan.Nothing;
        }

        if (!HasPosition(image) || !(image.PixelSizeM > 0))
        {
            return FillPlan.Refused(NoPositionMessage);
        }

        var held = alsoCovered ?? Array.Empty<PixelRect>();
        var alreadyOnHand = PickHeld(polygon, covered, held, uncovered, out double heldUncovered);
        PixelRect[] coveredWithHeld = covered.Concat(alreadyOnHand.Select(index => held[index])).ToArray();
        PixelRect canvas = FrameCanvas(frame, photoWidthPx, photoHeightPx, headingDeg);

        if (alreadyOnHand.Count > 0 && heldUncovered <= CoverageTolerancePx2)
        {
            // Held photos alone cover the frame, so nothing is fetched.
            alreadyOnHand = DropUnneeded(polygon, covered, held, alreadyOnHand);
            var aroundHeld = alreadyOnHand.Aggregate(own, (union, index) => union.Union(held[index]));
            PixelRect heldCanvas = aroundHeld.Intersect(canvas);
            return TooWide(heldCanvas)
                ? FillPlan.Refused(TooWideMessage)
                : new FillPlan(Array.Empty<FillTile>(), Canvas: heldCanvas, HeldUsed: alreadyOnHand);
        }

        var (minX, minY, maxX, maxY) = polygon.Bounds;
        var (anchorX, anchorY, latticeWidth, latticeHeight) = Anchor(image, photoWidthPx, photoHeightPx);
        int[] columns = Positions(latticeWidth, minX - anchorX, maxX - anchorX).Select(x => x + anchorX).ToArray();
        int[] rows = Positions(latticeHeight, minY - anchorY, maxY - anchorY).Select(y => y + anchorY).ToArray();

        var candidates = new List<(int Col, int Row, PixelRect Rect)>();
        for (int row = 0; row < rows.Length; row++)
        {
            for (int col = 0; col < columns.Length; col++)
            {
                candidates.Add((col, row, new PixelRect(columns[col], rows[row], TileEdgePx, TileEdgePx)));
            }
        }

        List<Cell> cells = FrameCoverage.UncoveredCells(
            polygon,
            coveredWithHeld,
            columns.SelectMany(x => new double[] { x, x + TileEdgePx }),
            rows.SelectMany(y => new double[] { y, y + TileEdgePx }));
        List<Cell>[] cellsOf = candidates
            .Select(candidate => cells.Where(cell => cell.IsInside(candidate.Rect)).ToList())
            .ToArray();

        // Greedy: the tile that covers the most still-uncovered area, until none adds any.
        var remaining = new HashSet<Cell>(cells);
        var picked = new List<int>();
        while (remaining.Sum(cell => cell.Area) > CoverageTolerancePx2)
        {
            int best = -1;
            double bestArea = 0;
            for (int index = 0; index < candidates.Count; index++)
            {
                double area = cellsOf[index].Where(remaining.Contains).Sum(cell => cell.Area);
                if (area > bestArea + 1e-6)
                {
                    best = index;
                    bestArea = area;
                }
            }
            if (best < 0)
            {
                break;
            }
            picked.Add(best);
            remaining.ExceptWith(cellsOf[best]);
        }

        if (picked.Count == 0)
        {
            return FillPlan.Nothing;
        }

        alreadyOnHand = DropUnneeded(polygon,
            covered.Concat(picked.Select(index => candidates[index].Rect)).ToArray(),
            held, alreadyOnHand);

        PixelRect painted = picked.Aggregate(own, (union, index) => union.Union(candidates[index].Rect));
        if (alreadyOnHand.Count > 0)
        {
            painted = alreadyOnHand.Aggregate(painted, (union, index) => union.Union(held[index])).Intersect(canvas);
        }
        else if (TooWide(painted))
        {
            painted = painted.Intersect(canvas);
        }

        if (TooWide(painted))
        {
            return FillPlan.Refused(TooWideMessage);
        }

        List<FillTile> plannedTiles = new();

        double pixelSizeM = image.PixelSizeM;
        double originE = image.OriginEastingM!.Value;
        double originN = image.OriginNorthingM!.Value;
        int zone = image.UtmZone!.Value;

        foreach (int index in picked
            .OrderBy(index => candidates[index].Row)
            .ThenBy(index => candidates[index].Col))
        {
            var (col, row, rect) = candidates[index];
            if (!WithinZone(rect, originE, originN, pixelSizeM, zone, out var center))
            {
                return FillPlan.Refused(ZoneMessage);
            }

            plannedTiles.Add(new FillTile(col, row, rect, center, TileRadiusM(pixelSizeM)));
        }

        return new FillPlan(plannedTiles, Canvas: painted, HeldUsed: alreadyOnHand);
    }

    private static bool TooWide(PixelRect canvas) =>
        canvas.Width > MaxCompositeSidePx || canvas.Height > MaxCompositeSidePx;

    /// <summary>
    /// The held photos that cover the most uncovered area, one at a time
    /// until none covers any left.
    /// </summary>
    private static List<int> PickHeld(
        Polygon polygon,
        IReadOnlyList<PixelRect> own,
        IReadOnlyList<PixelRect> held,
        double ownUncovered,
        out double uncovered)
    {
        var used = new List<int>();
        uncovered = ownUncovered;
        while (uncovered > CoverageTolerancePx2)
        {
            int best = -1;
            double bestUncovered = uncovered;
            for (int index = 0; index < held.Count; index++)
            {
                if (used.Contains(index))
                {
                    continue;
                }
                double left = FrameCoverage.UncoveredArea(polygon, With(own, held, used.Append(index)));
                if (left < bestUncovered - 1e-6)
                {
                    best = index;
                    bestUncovered = left;
                }
            }
            if (best < 0)
            {
                break;
            }
            used.Add(best);
            uncovered = bestUncovered;
        }
        return used;
    }

    /// <summary>
    /// The picks that cover nothing the others do not are dropped, from the
    /// last pick down.
    /// </summary>
    private static List<int> DropUnneeded(
        Polygon polygon,
        IReadOnlyList<PixelRect> covered,
        IReadOnlyList<PixelRect> held,
        List<int> used)
    {
        var kept = new List<int>(used);
        for (int pick = kept.Count - 1; pick >= 0; pick--)
        {
            var without = kept.Where((_, j) => j != pick).ToList();
            if (FrameCoverage.UncoveredArea(polygon, With(covered, held, without)) <= CoverageTolerancePx2)
            {
                kept = without;
            }
        }
        kept.Sort();
        return kept;
    }

    private static PixelRect[] With(
        IReadOnlyList<PixelRect> covered,
        IReadOnlyList<PixelRect> held,
        IEnumerable<int> indices) =>
        covered.Concat(indices.Select(index => held[index])).ToArray();

    /// <summary>
    /// Moves the crop frame to follow a canvas that was resized and re-cut,
    /// expressed in the frame's rotated coordinates.
    /// </summary>
    public static CropFrame ShiftFrame(
        CropFrame frame,
        double headingDeg,
        int oldWidthPx,
        int oldHeightPx,
        int newWidthPx,
        int newHeightPx,
        int sourceX,
        int sourceY)
    {
        double offsetX = (newWidthPx - oldWidthPx) / 2.0 - sourceX;
        double offsetY = (newHeightPx - oldHeightPx) / 2.0 - sourceY;

        double headingRad = headingDeg * Math.PI / 180;
        double shiftX = offsetX * Math.Cos(headingRad) + offsetY * Math.Sin(headingRad);
        double shiftY = -offsetX * Math.Sin(headingRad) + offsetY * Math.Cos(headingRad);
        return frame.Offset(-shiftX, -shiftY);
    }

    /// <summary>
    /// Tile starts along one axis: the evenly spread starts across the
    /// lattice, plus steps beyond either end, kept where a tile reaches into
    /// <c>(min, max)</c>.
    /// </summary>
    internal static int[] Positions(int lengthPx, double min, double max)
    {
        int edge = TileEdgePx;
        int step = TileStepPx;
        int overlap = OverlapPx;
        var starts = new SortedSet<int>();
        int count = Math.Max(1, (int)Math.Ceiling((double)(lengthPx - overlap) / step));
        for (int index = 0; index < count; index++)
        {
            starts.Add(count == 1
                ? (int)Math.Round((lengthPx - edge) / 2.0)
                : (int)Math.Round((double)(index * (lengthPx - edge)) / (count - 1)));
        }
        for (int start = lengthPx - overlap; start < max; start += step)
        {
            starts.Add(start);
        }
        for (int start = overlap; start > min; start -= step)
        {
            starts.Add(start - edge);
        }
        return starts.Where(start => start < max && start + edge > min).ToArray();
    }

    private static (int originX, int originY, int width, int height) Anchor(
        FetchedImage image, int photoWidthPx, int photoHeightPx)
    {
        var lattice = image.Lattice;
        return lattice is null
            ? (0, 0, photoWidthPx, photoHeightPx)
            : (
                (int)Math.Round((lattice.OriginEastingM - image.OriginEastingM!.Value) / image.PixelSizeM),
                (int)Math.Round((image.OriginNorthingM!.Value - lattice.OriginNorthingM) / image.PixelSizeM),
                lattice.WidthPx,
                lattice.HeightPx);
    }

    /// <summary>
    /// Whether a cell stays inside the UTM zone the image is projected in.
    /// </summary>
    private static bool WithinZone(
        PixelRect rect,
        double originE,
        double originN,
        double pixelSizeM,
        int zone,
        out LatLng center)
    {
        center = default;
        try
        {
            double midX = rect.X + rect.Width / 2.0;
            double midY = rect.Y + rect.Height / 2.0;
            center = Utm.ToLatLng(originE + midX * pixelSizeM, originN - midY * pixelSizeM, zone);
            if (Utm.ZoneOf(center.Lng) != zone)
            {
                return false;
            }

            foreach (var (x, y) in new[]
                {
                    (rect.X, rect.Y),
                    (rect.Right, rect.Y),
                    (rect.X, rect.Bottom),
                    (rect.Right, rect.Bottom),
                })
            {
                if (Utm.ZoneOf(Utm.ToLatLng(originE + x * pixelSizeM, originN - y * pixelSizeM, zone).Lng) != zone)
                {
                    return false;
                }
            }
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}

/// <summary>
/// One piece of the frame's uncovered area, bounded by lattice lines.
/// </summary>
internal sealed record Cell(double X0, double Y0, double X1, double Y1, double Area)
{
    /// <summary>
    /// Whether the whole cell stays inside the given rectangle.
    /// </summary>
    public bool IsInside(PixelRect rect) =>
        rect.X <= X0 && X1 <= rect.Right && rect.Y <= Y0 && Y1 <= rect.Bottom;

    public override string ToString()
    {
        return string.Create(CultureInfo.InvariantCulture, $"升 {X0:0.#},{Y0:0.#}〜{X1:0.#},{Y1:0.#} 面積 {Area:0.#}");
    }
}

/// <summary>A polygon, for the area sums the fill measures.</summary>
internal sealed class Polygon
{
    public Polygon(IReadOnlyList<(double X, double Y)> points)
    {
        Points = points;
        Bounds = (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    public IReadOnlyList<(double X, double Y)> Points { get; }

    public (double MinX, double MinY, double MaxX, double MaxY) Bounds { get; }
}
