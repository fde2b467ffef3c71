namespace SybeRa.Core;

/// <summary>
/// Turns supplier facet slopes into a roof face map (docs/roof-height.md §4).
/// </summary>
public static class RoofFaces
{
    /// <summary>
    /// A chosen roof at or above this share of the face counts as one the drawing marks. Lower
    /// shares are some other roof that falls across the footprint (§6.8); large enough on its own
    /// to map.
    /// </summary>
    public const double OtherMinShare = 0.05;

    /// <summary>
    /// The roof face of whatever roof is under a map point, as its seam class's canonical member
    /// (§4.3) — so the two pitches of a gable are one <i>KeyAt</i> and what was marked is what is
    /// recomputed. Null where the map says none: no supplier surface there, a wall, open sky, or
    /// a roof plane the building-shape test would not treat as one of its faces (§4.2).
    /// </summary>
    public static RoofFaceKey? KeyAt(
        FetchedImage image, double pixelX, double pixelY, bool groundSpecified = false)
    {
        var cell = RoofHeights.Locate(image, pixelX, pixelY, groundSpecified);
        if (cell is null) return null;
        var tables = image.Heights;
        RoofSeamMap seams = RoofSeamMap.For(tables);
        (int Table, int Face)? source = seams.SourceOf(tables, cell.Value.Table, cell.Value.Cell);
        if (source is null) return null;
        var map = RoofFaceMap.For(tables[source.Value.Table]);
        int unit = map.UnitOfFace[source.Value.Face];
        // A unit below zero is a face the map leaves out. Canonical folds the seam-mates into one
        // key.
        return unit < 0 ? null : seams.Canonical(new RoofFaceKey(source.Value.Table, unit));
    }

    /// <summary>
    /// The building a map point's roof is part of, as its seam-class canonical member (§4.3) —
    /// chiefly the roof that runs as far as an eave they share (§6.10.2), which the face test
    /// leaves with no building. A seam donor answers for the building it was draped off; null
    /// where there is no roof there to decompose the way the engraving is split.
    /// </summary>
    public static RoofBuildingKey? BuildingAt(
        FetchedImage image, double pixelX, double pixelY, bool groundSpecified = false)
    {
        var cell = RoofHeights.Locate(image, pixelX, pixelY, groundSpecified);
        if (cell is null) return null;
        var tables = image.Heights;
        RoofSeamMap seams = RoofSeamMap.For(tables);
        (int Table, int Face)? donor = seams.DonorOf(cell.Value.Table, cell.Value.Cell);
        (int Table, int Face) resolved;
        if (donor is not null) resolved = donor.Value;
        else
        {
            RoofSlopeTable? buildingTable = tables[cell.Value.Table].Slopes;
            if (buildingTable is null) return null;
            short raw = buildingTable.FaceIds[cell.Value.Cell];
            // Raw is an int16 face code. A negative code is a cell with no face, and a code past
            // ById would overrun the face lists.
            if (raw < 0 || raw >= buildingTable.ById.Count) return null;
            resolved = (cell.Value.Table, raw);
        }
        int building = RoofFaceMap.For(tables[resolved.Table]).BuildingOfFace[resolved.Face];
        return building < 0 ? null : seams.Canonical(new RoofBuildingKey(resolved.Table, building));
    }

    /// <summary>
    /// Whether one building's roof is one body with a neighbour's (§6.10.2): its unit of a
    /// seam class, or cells draped off that neighbour's unit.
    /// </summary>
    internal static bool SeamJoined(
        RoofSeamMap seams, IReadOnlyList<HeightTable> tables, RoofBuildingKey lead)
    {
        // With no seams, no building can be joined.
        if (seams.IsEmpty) return false;
        // More than one member means the class spans buildings, so it is joined without checking
        // donors.
        if (seams.MembersOf(lead).Count > 1) return true;
        foreach ((int tableIndex, int face) in seams.Donors)
        {
            // Only donors in the lead's own table that belong to the lead's building count.
            if (tableIndex != lead.Table || tables[tableIndex].Slopes is null) continue;
            if (RoofFaceMap.For(tables[tableIndex]).BuildingOfFace[face] == lead.Building)
                return true;
        }
        return false;
    }

    /// <summary>
    /// One building's roof as the geometry decomposes it (docs/roof-height.md §6.8): the bounding
    /// box of every non-plan face and of every clipped cell the building's side walls stand on —
    /// including the pieces over neighbouring primitives and in neighbouring rasters (§6.10.2) —
    /// its chosen roofs, and each one's share of the building's whole, measured against that
    /// whole. The shares are the weights a run inside this frame carries: over a pitched neighbour
    /// they are small so its wall engraves little, where the flat claim is the whole range.
    /// Buildings sit ascending by (<i>Table</i>, <i>Building</i>), so the caller numbers them
    /// against the same order. Empty for a building that touches no roof.
    /// </summary>
    internal static IReadOnlyList<RoofBuildingPart> PartsOf(FetchedImage image, RoofBuildingKey building)
    {
        var tables = image.Heights;
        // The range and null-slope guards come before RoofFaceMap.For, which needs the table's
        // slopes.
        if (tables is null || building.Table < 0 || building.Table >= tables.Count
            || tables[building.Table].Slopes is null) return Array.Empty<RoofBuildingPart>();
        RoofFaceMap pieces = RoofFaceMap.For(tables[building.Table]);
        if (building.Building < 0 || building.Building >= pieces.BoxOfBuilding.Length)
            return Array.Empty<RoofBuildingPart>();
        RoofSeamMap seams = RoofSeamMap.For(tables);
        // Members are listed from the canonical key, so every building in a class yields the same
        // parts.
        RoofBuildingKey lead = seams.Canonical(building);
        IReadOnlyList<RoofBuildingKey> members = seams.MembersOf(lead);
        // A building that is not seam-joined is one part in its own table. Its shares come
        // straight from the table map, with no stage or seam weighting.
        if (!SeamJoined(seams, tables, lead))
        {
            var own = new bool[pieces.BuildingOfFace.Length];
            var faceShare = new double[own.Length];
            for (int i = 0; i < own.Length; i++)
            {
                // Requiring a unit of 0 or more also keeps the ShareOfUnit lookup below from
                // indexing with −1.
                own[i] = pieces.BuildingOfFace[i] == building.Building
                    && pieces.UnitOfFace[i] >= 0;
                faceShare[i] = own[i] ? pieces.ShareOfUnit[pieces.UnitOfFace[i]] : 0;
            }
            (int minI, int maxI, int minJ, int maxJ) box = pieces.BoxOfBuilding[building.Building];
            return new[] { new RoofBuildingPart(
                building.Table, own, pieces.UnitOfFace, faceShare,
                box.minI, box.maxI, box.minJ, box.maxJ) };
        }
        // Staged roofs (§4.3): `unit` stays the roof a map point records, the tier under a storey
        // of it stays that same roof everywhere (§4.2), and the parts measure a facet against
        // the stage it sits in (§6.8).
        bool staged = members.Any(member => RoofFaceMap.For(tables[member.Table]).HasTiers);
        var stageIndex = new Dictionary<(int Table, int Stage), int>();
        var stageParent = new List<int>();
        var stageArea = new List<double>();
        int StageOf(int table, RoofFaceMap own, int face)
        {
            var key = (table, own.StageOfUnit[own.UnitOfFace[face]]);
            if (!stageIndex.TryGetValue(key, out int index))
            {
                stageIndex[key] = index = stageParent.Count;
                stageParent.Add(index);
                stageArea.Add(0);
            }
            return index;
        }
        int Stage(int stage)
        {
            while (stageParent[stage] != stage) stage = stageParent[stage] = stageParent[stageParent[stage]];
            return stage;
        }
        var stageOfParent = new Dictionary<RoofFaceKey, int>();
        var areaOfKey = new Dictionary<RoofFaceKey, double>();
        double whole = 0;
        foreach (RoofBuildingKey member in members)
        {
            RoofFaceMap map = RoofFaceMap.For(tables[member.Table]);
            double cellSize = tables[member.Table].CellSizeM;
            for (int j = 0; j < map.BuildingOfFace.Length; j++)
            {
                if (map.BuildingOfFace[j] != member.Building || map.UnitOfFace[j] < 0) continue;
                // A class one member staged is staged where another did not (§4.2): this
                // face's area joins its seam unit's stage, below.
                double
                    area = seams.WeightOf(member.Table, j) is double weight ? weight
                        : map.CellsOfFace[j] * cellSize * cellSize;
                RoofFaceKey key = seams.Canonical(new RoofFaceKey(member.Table, map.UnitOfFace[j]));
                areaOfKey[key] = areaOfKey.GetValueOrDefault(key) + area;
                whole += area;
                if (staged)
                {
                    int stage = StageOf(member.Table, map, j);
                    stageArea[stage] += area;
                    // The first face seen for a canonical key records its stage. A later face with
                    // the same key merges its stage into that one, so a seam class that one member
                    // staged and another did not ends up as a single stage.
                    if (stageOfParent.TryGetValue(key, out int first))
                    {
                        int a = Stage(first), b = Stage(stage);
                        // Linking the larger index under the smaller makes each root the
                        // earliest-created stage, so roots do not depend on the order in which the
                        // merges happen.
                        if (a != b) stageParent[Math.Max(a, b)] = Math.Min(a, b);
                    }
                    else stageOfParent[key] = stage;
                }
            }
        }
        // The whole against which share is measured is what this building's facets cover (§6.8),
        // so a run carries the same beside the building's other roofs (the weighting they do not
        // get) or under another building swallowing the footprint whole (§6.8.1) as over an
        // eave's own building.
        whole = whole > 0 ? whole : 1;
        // Stage areas are summed at their roots only after every merge is done. Summing inside the
        // loop would credit roots that a later merge replaces.
        var stageAreaOfRoot = new double[stageParent.Count];
        for (int stage = 0; stage < stageParent.Count; stage++)
            stageAreaOfRoot[Stage(stage)] += stageArea[stage];
        var parts = new List<RoofBuildingPart>();
        // One part per table that holds a member or an absorbed run. Tables with neither add
        // nothing, so parts ascend by table.
        for (int t = 0; t < tables.Count; t++)
        {
            RoofFaceMap? map = tables[t].Slopes is null ? null : RoofFaceMap.For(tables[t]);
            int count = map?.BuildingOfFace.Length ?? 0;
            var own = new bool[count];
            var faceShare = new double[count];
            var absorbedShare = new double[count];
            var keys = new RoofFaceKey[count];
            (int minI, int maxI, int minJ, int maxJ) = (int.MaxValue, -1, int.MaxValue, -1);
            var has = false;
            // This table's pieces of the merged roof — its own plus the runs the decomposition
            // handed it (§6.10.3, absorbed cells).
            // Any piece past the box still measures against the roof whole (§6.8.1).
            foreach (RoofBuildingKey member in members)
            {
                if (member.Table != t || map is null) continue;
                has = true;
                (minI, maxI, minJ, maxJ) = Union((minI, maxI, minJ, maxJ), map.BoxOfBuilding[member.Building]);
                for (int j = 0; j < count; j++)
                {
                    if (map.BuildingOfFace[j] != member.Building || map.UnitOfFace[j] < 0) continue;
                    own[j] = true;
                    keys[j] = seams.Canonical(new RoofFaceKey(t, map.UnitOfFace[j]));
                    (faceShare[j], absorbedShare[j]) = Share(
                        t, map, j, keys[j],
                        seams.WeightOf(t, j) is double weight ? weight
                            : map.CellsOfFace[j] * tables[t].CellSizeM * tables[t].CellSizeM);
                }
            }
            // The runs the decomposition handed this table's draping buildings (§6.10.1): their
            // extent widens this table's box — a donated face's building offers no cells in
            // it — and each carries a share of its own.
            List<RoofAbsorbedFace> absorbed = new();
            foreach ((int fromTable, int fromFace, int i0, int i1, int j0, int j1)
                     in seams.AbsorbedIn(t))
            {
                RoofFaceMap other = RoofFaceMap.For(tables[fromTable]);
                int otherBuilding = other.BuildingOfFace[fromFace];
                if (otherBuilding < 0) continue;
                RoofBuildingKey otherLead = seams.Canonical(new RoofBuildingKey(fromTable, otherBuilding));
                // Only runs whose building falls in this lead's seam class belong to this part.
                // Runs from other classes are skipped.
                if (otherLead != lead) continue;
                RoofFaceKey key = seams.Canonical(new RoofFaceKey(fromTable, other.UnitOfFace[fromFace]));
                (double add, double faceAdd) = Share(
                    fromTable, other, fromFace, key,
                    seams.WeightOf(fromTable, fromFace) is double weight ? weight
                        : other.CellsOfFace[fromFace] * tables[fromTable].CellSizeM * tables[fromTable].CellSizeM);
                // Table and face are packed into one id with FaceSpan as the stride, so table 2,
                // face 7 becomes 2 × FaceSpan + 7.
                absorbed.Add(new RoofAbsorbedFace(fromTable * RoofSeamMap.FaceSpan + fromFace,
                    fromTable, fromFace, key, add, faceAdd));
                (minI, maxI, minJ, maxJ) = Union((minI, maxI, minJ, maxJ), (i0, i1, j0, j1));
                has = true;
            }
            if (has)
            {
                parts.Add(new RoofBuildingPart(
                    t, own, map?.UnitOfFace ?? Array.Empty<int>(), faceShare, minI, maxI, minJ, maxJ)
                    {
                        KeyOfFace = keys, FaceShare = absorbedShare, Donors = seams.DonorsOf(t), Absorbed = absorbed
                    });
            }
        }
        // Share is a local function declared after the return. It captures areaOfKey, whole,
        // staged and the stage tables built above.
        return parts;
        // A face's share of the roof whole the drawing measures against (§4.3), and the slice of
        // its own stage it carries for a run under it (§6.8).
        (double Share, double Absorbed) Share(
            int table, RoofFaceMap own, int face, RoofFaceKey key, double faceArea)
        {
            // A key with no area collected for this building counts as zero.
            double union = areaOfKey.GetValueOrDefault(key);
            int unit = face >= 0 && face < own.UnitOfFace.Length ? own.UnitOfFace[face] : -1;
            if (!staged || unit < 0 || !stageIndex.TryGetValue(
                (table, own.StageOfUnit[unit]), out int stage))
                return (union / whole, faceArea / whole);
            // The stage the storey sits on (§3.3.7), capped at what this step stands on. The roof
            // whole is left where it is: the base roof is what the drawing measures against.
            double step = stageAreaOfRoot[Stage(stage)];
            // Worked example: unit 20 m², step 40 m², whole 100 m² gives min(40/100, 20/40) = 0.4.
            // The absorbed slice is faceArea over the step, or 0 for an empty step.
            return (RoofFaces.StageShare(union, step, whole), step > 0 ? faceArea / step : 0);
        }
    }
    /// <summary>
    /// A building's share of its stage (docs/roof-height.md §6.8): the smaller of the stage's
    /// share of this building and this building's share of the stage. Zero where the stage or
    /// the building has no area.
    /// </summary>
    internal static double StageShare(double unitArea, double stageArea, double buildingArea)
        => stageArea > 0 && buildingArea > 0
           ? Math.Min(stageArea / buildingArea, unitArea / stageArea)
           : 0;

    /// <summary>
    /// The roof faces under the given points, each once, in the order first met.
    /// </summary>
    public static IReadOnlyList<RoofFaceKey> KeysOf(
        FetchedImage image, IEnumerable<RoofPoint> points, bool groundSpecified = false)
    {
        var keys = new List<RoofFaceKey>();
        var seen = new HashSet<RoofFaceKey>();
        foreach (RoofPoint point in points)
        {
            // A null key is skipped, and a failed seen.Add drops repeats while keeping first-met
            // order.
            if (KeyAt(image, point.X, point.Y, groundSpecified) is { } key && seen.Add(key))
                keys.Add(key);
        }
        return keys;
    }

    /// <summary>
    /// The slope edits a roof's points carry (docs/roof-height.md §8.3): only the first marked
    /// point inside each roof face gets one, so the planes cross but do not step at a ridge.
    /// <paramref name="frame"/> null means identity — every point is in frame; dims from
    /// metadata when <paramref name="image"/> has none, same as the analysis it edits (§6.5).
    /// </summary>
    public static IReadOnlyList<RoofPoint> SlopeOncePerFace(
        FetchedImage image, IReadOnlyList<RoofPoint> points, double headingDeg,
        CropFrame? frame, bool groundSpecified = false)
    {
        var keys = new RoofFaceKey?[points.Count];
        var carrier = new Dictionary<RoofFaceKey, (int Index, bool InFrame)>();
        for (int i = 0; i < points.Count; i++)
        {
            RoofPoint point = points[i];
            // Points without a slope never compete to carry one and pass through unchanged.
            if (point.Slope is null) continue;
            RoofFaceKey? key = KeyAt(image, point.X, point.Y, groundSpecified);
            if (key is null) continue;
            keys[i] = key;
            bool inFrame = frame is null
                || RoofHeights.InFrame(point, image.WidthPx, image.HeightPx, headingDeg, frame);
            // First in frame carries it; an in-frame point displaces an off-frame carrier; and
            // with nothing in frame the survivor stays somewhere edited rather than losing it
            // altogether — the stance is off-frame already, so it lands the same either way.
            if (!carrier.TryGetValue(key.Value, out var so) || (inFrame && !so.InFrame))
                carrier[key.Value] = (i, inFrame);
        }
        // Keys are set only for sloped points that hit a face. Every such key has a carrier, so
        // the lookup cannot miss.
        return points.Select((point, i) =>
            keys[i] is { } key && carrier[key].Index != i ? point with { Slope = null } : point).ToArray();
    }

    /// <summary>
    /// Boxes are inclusive index ranges, and an empty second box leaves the first unchanged.
    /// </summary>
    private static (int MinI, int MaxI, int MinJ, int MaxJ) Union(
        (int MinI, int MaxI, int MinJ, int MaxJ) first,
        (int MinI, int MaxI, int MinJ, int MaxJ) second)
        => second.MaxI < second.MinI
            ? first
            : (Math.Min(first.MinI, second.MinI), Math.Max(first.MaxI, second.MaxI),
               Math.Min(first.MinJ, second.MinJ), Math.Max(first.MaxJ, second.MaxJ));

    // --- the overlay ---

    /// <summary>Cap on the shading raster's longer side: overlay pixels per raster cell ≈ the cap over this.</summary>
    public const int RasterMaxCells = 1024;

    /// <summary>A dominant face must reach this share of the bigger face's area to keep its loop (§4.5.3).</summary>
    public const double LoopMinShare = 0.05;

    /// <summary>
    /// The fill the front end draws (docs/roof-height.md §4.5): one face per request, its
    /// seam-mate tiers folded in (§4.3), its loops traced on a shading raster. A face may be
    /// empty of loops (its cells too scattered), and the overlay may hold no regions at all:
    /// the documented fallbacks of §8.5.
    /// </summary>
    public static RoofFaceOverlay Build(
        FetchedImage image, IReadOnlyList<RoofFaceKey> marked, int rasterMaxCells = RasterMaxCells,
        bool groundSpecified = false)
    {
        if (marked.Count == 0) return RoofFaceOverlay.Empty;
        var tables = image.Heights;
        if (tables is null || tables.Count == 0 || image.WidthPx <= 0 || image.HeightPx <= 0)
            return RoofFaceOverlay.Empty;

        RoofSeamMap seams = RoofSeamMap.For(tables);
        var maps = new RoofFaceMap?[tables.Count];
        // Per table: the shading-raster pixel label (label − 1 indexes `keys`) of each face — 0
        // where the face is under no mark (docs/roof-height.md §4.5.3).
        var labelOfUnit = new int[tables.Count][];
        var keys = new List<RoofFaceKey>();

        // Marking a face covers all of it (§4.5.2), its seam class included.
        void Add(RoofFaceKey key)
        {
            RoofFaceMap? map = Map(key.Table);
            if (map is null || key.Unit < 0 || key.Unit >= map.UnitCount) return;
            RoofFaceKey canonical = seams.Canonical(key);
            labelOfUnit[canonical.Table] ??= new int[Map(canonical.Table)!.UnitCount];
            // A nonzero label means this seam class was already added. Labels are 1-based, since
            // label − 1 indexes keys.
            if (labelOfUnit[canonical.Table][canonical.Unit] != 0) return;
            keys.Add(canonical);
            foreach (RoofFaceKey member in seams.MembersOf(canonical))
                (labelOfUnit[member.Table] ??= new int[Map(member.Table)!.UnitCount])[member.Unit] = keys.Count;
        }

        foreach (RoofFaceKey key in marked) Add(key);
        // Regions before this count are marked; regions after it come from the additions below.
        int marks = keys.Count;
        if (marks == 0) return RoofFaceOverlay.Empty;

        // The buildings the marks lie on: only their other faces are candidates below.
        var touched = new HashSet<RoofBuildingKey>();
        foreach (RoofFaceKey key in keys)
            foreach (RoofFaceKey member in seams.MembersOf(key))
                touched.Add(seams.Canonical(
                    new RoofBuildingKey(member.Table, Map(member.Table)!.BuildingOfUnit[member.Unit])));

        // A face's share of its building's seam class (§6.10.2), the share the run engraving
        // carries (§6.8.1). Null where the building is not seam-joined.
        var seamShares = new Dictionary<RoofBuildingKey, Dictionary<RoofFaceKey, double>>();
        double? SeamShare(RoofBuildingKey building, RoofFaceKey lead)
        {
            if (!RoofFaces.SeamJoined(seams, tables, building)) return null;
            if (!seamShares.TryGetValue(building, out var shares))
            {
                seamShares[building] = shares = new Dictionary<RoofFaceKey, double>();
                // Usable pieces of other buildings can share this class — a neighbouring primitive
                // painting over the same roof (mbr1 §3.3.2) — and their mass decomposes over the
                // roof they draped, distinct from the building being filtered (§4.5.1).
                foreach (RoofBuildingPart part in RoofFaces.PartsOf(image, building))
                    for (int j = 0; j < part.UsableFaces.Length; j++)
                        if (part.UsableFaces[j]) shares[part.KeyOfFace[j]] = part.ShareOfFace[j];
            }
            return shares.GetValueOrDefault(lead);
        }

        // The unmarked faces of a marked building keep their chosen roof (§4.5.3) when they reach
        // the minimum share — per table, largest first (§6.8). Usable faces of other buildings
        // stay unindexed (label 0) rather than shading as though chosen.
        var adds = new List<(RoofFaceKey Key, double Share)>();
        for (int table = 0; table < tables.Count; table++)
        {
            RoofFaceMap? map = Map(table);
            if (map is null) continue;
            for (int unit = 0; unit < map.UnitCount; unit++)
            {
                var key = new RoofFaceKey(table, unit);
                RoofFaceKey canonical = seams.Canonical(key);
                RoofBuildingKey building = seams.Canonical(new RoofBuildingKey(table, map.BuildingOfUnit[unit]));
                // Only canonical, not yet labelled faces of a touched building are candidates.
                if (canonical != key || labelOfUnit[table]?[unit] is > 0 || !touched.Contains(building)) continue;
                // A seam-joined building is filtered by its seam share, any other building by its
                // table share. The sort weight is the seam share or the unit's cell count.
                if (SeamShare(building, canonical) is { } share)
                {
                    if (share >= OtherMinShare) adds.Add((canonical, share));
                }
                else if (map.ShareOfUnit[unit] >= OtherMinShare)
                    adds.Add((canonical, map.CellsOfUnit[unit]));
            }
        }
        // Ordering by table, then weight descending, then unit fixes the label order for equal
        // weights.
        foreach ((RoofFaceKey key, _) in adds.OrderBy(other => other.Key.Table)
            .ThenByDescending(other => other.Share).ThenBy(other => other.Key.Unit))
            Add(key);

        // The shading raster (§4.5.3): each raster cell takes the label of the face its centre's
        // source lies in — one source lookup per cell — then one contour trace per face.
        int cell = Math.Max(1, (int)Math.Ceiling(
            Math.Max(image.WidthPx, image.HeightPx) / (double)Math.Max(1, rasterMaxCells)));
        int rasterW = (image.WidthPx + cell - 1) / cell, rasterH = (image.HeightPx + cell - 1) / cell;
        var labels = new int[rasterW * rasterH];
        for (int ri = 0; ri < rasterH; ri++)
        {
            // Each raster cell is sampled at its centre in image pixels.
            double pixelY = (ri + 0.5) * cell;
            for (int rj = 0; rj < rasterW; rj++)
            {
                (int Table, int Cell)? located = RoofHeights.Locate(
                    image, (rj + 0.5) * cell, pixelY, groundSpecified);
                if (located is null) continue;
                (int Table, int Face)? source =
                    seams.SourceOf(tables, located.Value.Table, located.Value.Cell);
                if (source is null) continue;
                int[]? unitLabels = labelOfUnit[source.Value.Table];
                // A table with no label array holds no marked or added face.
                if (unitLabels is null) continue;
                // A label array exists only where Map ran for that table, so maps holds an entry
                // there.
                int unit = maps[source.Value.Table]!.UnitOfFace[source.Value.Face];
                if (unit >= 0) labels[ri * rasterW + rj] = unitLabels[unit];
            }
        }
        List<IReadOnlyList<ViewPoint>>[] loops = RoofFaceContours.Trace(
            labels, rasterW, rasterH, keys.Count, cell, image.WidthPx, image.HeightPx);

        var regions = new List<RoofFaceRegion>(keys.Count);
        for (int label = 0; label < keys.Count; label++)
        {
            RoofFaceKey key = keys[label];
            RoofFaceMap map = maps[key.Table]!;
            double cellSize = tables[key.Table].CellSizeM;
            RoofSeamUnit? seam = seams.UnitOf(key.Table, key.Unit);
            regions.Add(new RoofFaceRegion(
                key,
                seam?.Slope ?? map.SlopeOfUnit[key.Unit],
                seam?.AreaM2 ?? map.CellsOfUnit[key.Unit] * cellSize * cellSize,
                MainLoops(loops[label], label < marks)));
        }
        // Marked regions are always returned, even with no loops. Added regions without loops are
        // dropped.
        return new RoofFaceOverlay(
            regions.Take(marks).ToArray(),
            regions.Skip(marks).Where(region => region.Loops.Count > 0).ToArray());

        // Maps build lazily: only the tables a face lives in pay for one (§6.10.2).
        RoofFaceMap? Map(int table) =>
            table >= 0 && table < tables.Count && tables[table].Slopes is not null
                ? maps[table] ??= RoofFaceMap.For(tables[table]) : null;
    }

    /// <summary>A face's drawn loops: the largest carries the label, plus loops near its size; the rest stay shaded (§4.5.3).</summary>
    private static IReadOnlyList<IReadOnlyList<ViewPoint>> MainLoops(
        List<IReadOnlyList<ViewPoint>> loops, bool keepSmallPieces)
    {
        // Zero or one loop is returned as is.
        if (loops.Count <= 1) return loops;
        double[] areas = loops.Select(SignedArea).ToArray();
        // The limit is 5% of the largest absolute loop area. For example, a largest loop of 1000
        // gives a limit of 50.
        double limit = LoopMinShare * areas.Max(Math.Abs);
        return loops.Where((_, i) =>
            Math.Abs(areas[i]) >= limit || (keepSmallPieces && areas[i] > 0)).ToArray();
    }

    /// <summary>Shoelace signed area of a closed screen loop.</summary>
    internal static double SignedArea(IReadOnlyList<ViewPoint> loop)
    {
        double sum = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            // The modulo closes the loop from the last point back to the first. The sign follows
            // the winding, and an empty loop gives 0.
            ViewPoint a = loop[i], b = loop[(i + 1) % loop.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }
}
