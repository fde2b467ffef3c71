/*
 * Joins roof faces across overlapping height sheets. The largest usable, unwarped faces act as
 * seeds, taken largest first, and for each seed the heights of the other sheets near its edge are
 * compared with the seed's plane. Compute validates and converts the sheets, then runs Examine on
 * each seed. Examine builds a window in the shared Grid, marks cells that fit the plane, floods
 * them into pieces and hands admissible ones to Absorb, which records them in donor tables.
 * Examine also measures offsets of compatible faces and queues them as candidates;
 * State.JoinCandidates merges units only after all seeds, and State.Finish builds the RoofSeamMap.
 * Cells claimed by earlier seeds are skipped by later ones, so seed order affects the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core
{
    /// <summary>
    /// Finds the places where one height sheet overlays another and the data
    /// shows a roof face of one continuing into the other. Each seed face's
    /// plane is compared with the surrounding heights of every other sheet;
    /// matching cells are claimed, and the units and buildings the seams
    /// connect are joined into one <see cref="RoofSeamMap"/>.
    /// </summary>
    internal static partial class RoofSeamJoin
    {
        /// <summary>
        /// Minimum area for a seed face, and for its cells that stay visible once earlier sheets
        /// take precedence in the grid; a non-matching face of another sheet this large blocks
        /// targeting.
        /// </summary>
        public const double SourceMinAreaM2 = 100.0;
        /// <summary>
        /// Converted to cells by CellsOf, this is the radius of every dilation here and the
        /// smoothing radius and step in DropByLocalGradient.
        /// </summary>
        public const double SeedGapM = 1.0;
        /// <summary>
        /// The height tolerance is FitRmsFactor times the seed face's robust RMS, clamped to
        /// FitMinM..FitMaxM: an RMS of 0.08 gives 0.2, raised to 0.3; an RMS of 0.3 gives 0.75, cut
        /// to 0.6.
        /// </summary>
        public const double FitMinM = 0.3;
        public const double FitMaxM = 0.6;
        public const double FitRmsFactor = 2.5;
        /// <summary>
        /// A flood-filled piece is admissible from RegionMinAreaM2 with mean and seed-adjacent
        /// median residuals within RegionMaxBiasM; its residual gradient is fitted and checked only
        /// from RegionGradientMinAreaM2 up.
        /// </summary>
        public const double RegionMinAreaM2 = 3.0;
        public const double RegionMaxBiasM = 0.2;
        public const double RegionGradientMinAreaM2 = 50.0;
        public const double SeamMaxStepM = 0.2;
        public const double VetoMinAreaM2 = 100.0;
        /// <summary>
        /// Limits of Compatible: gradient vectors at most 0.05 apart and downslope directions at
        /// most 60 degrees apart.
        /// </summary>
        public const double GroupMaxGradientDiff = 0.05;
        public const double GroupMaxAzimuthDiffDeg = 60.0;
        /// <summary>
        /// A compatible face covering at least LinkMinShare of the seed's area is kept out of
        /// absorption but still linked; a link is accepted when its median offset from the seed
        /// plane is within LinkMaxStepM.
        /// </summary>
        public const double LinkMinShare = 0.25;
        public const double LinkMaxStepM = 0.3;
        /// <summary>
        /// How far the second window reaches around the seed's visible cells.
        /// </summary>
        public const double MaxReachM = 60.0;
        public const double LocalWindowM = 2.0;
        /// <summary>
        /// Largest allowed difference between a smoothed local gradient and the seed's gradient in
        /// DropByLocalGradient; RmsOf also uses it as the floor of its residual limit in metres.
        /// </summary>
        public const double LocalMaxGradientDiff = 0.1;
        /// <summary>
        /// Both the local and the seed gradient must reach this magnitude before opposing
        /// directions drop a cell.
        /// </summary>
        public const double LocalFlat = 0.02;
        // The RMS a face with no fit of its own is confined by: ordinary terrain.
        public const double DefaultRmsM = 0.12;
        /// <summary>
        /// Cap on recorded sources; seeds that Examine turns down do not count against it.
        /// </summary>
        public const int MaxSources = 64;

        // A visiting point never sits exactly on a map cell's corner, so a
        // position is always unambiguous.
        private const double Nudge = 1e-6;
        // Tolerance for floating-point grid arithmetic.
        private const double Slack = 1e-9;

        // Per-cell flags of the working grid.
        private const byte Roof = 1;
        /// <summary>
        /// Warped marks cells of warped faces and Own the seed face's cells; Near, NearWarped and
        /// OtherNear are dilations of the seed face, warped faces and other sheets' cells; Target
        /// marks cells fitting the seed plane, Region the cells finally absorbed.
        /// </summary>
        private const byte Warped = 2;
        private const byte Own = 4;
        private const byte Near = 8;
        private const byte NearWarped = 16;
        private const byte Target = 32;
        private const byte Region = 64;
        private const byte OtherNear = 128;

        /// <summary>
        /// Returns RoofSeamMap.Empty for fewer than two sheets, a sheet without origin or cells,
        /// conflicting zones or no seed; otherwise every chosen seed is examined before any unit is
        /// joined.
        /// </summary>
        public static RoofSeamMap Compute(IReadOnlyList<HeightTable> tables)
        {
            // Sheet indices are stored as shorts in the grid's owner array, so the count must stay
            // below short.MaxValue.
            if (tables.Count < 2 || tables.Count >= short.MaxValue) return RoofSeamMap.Empty;
            // Every sheet needs a grid origin and cells, and all must lie in
            // one UTM zone.
            int? zone = null;
            foreach (HeightTable table in tables)
            {
                if (!table.OriginEastingM.HasValue || !table.OriginNorthingM.HasValue
                    || table.CellSizeM <= 0 || table.Columns <= 0 || table.Rows <= 0
                    || (table.UtmZone.HasValue && zone.HasValue && table.UtmZone != zone))
                    return RoofSeamMap.Empty;
                // Only the first zone seen is kept; sheets without a zone pass, and a zone
                // appearing after zoneless sheets becomes the reference.
                zone ??= table.UtmZone;
            }
            // Select's index overload gives each sheet its list position, which is also its
            // precedence when Fill lets the first sheet with a value take a cell.
            Sheet[] sheets = tables.Select(ToSheet).ToArray();
            // Seeds, largest first.
            List<(double Area, int Sheet, int Face)> seeds = new();
            // A seed needs a face map and planes, a usable unwarped face with a plane, a unit, and
            // at least SourceMinAreaM2 of cells.
            foreach (Sheet probe in sheets)
            {
                RoofFaceMap map = probe.Map;
                if (map == null || probe.Planes == null) continue;
                for (int face = 0; face < probe.FaceCount; face++)
                {
                    double faceArea = probe.AreaOf(face);
                    if (!probe.Usable(face) || probe.WarpedFaces[face]) continue;
                    if (probe.Plane(face) == null || map.UnitOfFace[face] < 0 || faceArea < SourceMinAreaM2) continue;
                    seeds.Add((faceArea, probe.Index, face));
                }
            }
            if (seeds.Count == 0) return RoofSeamMap.Empty;
            // Area descending; ties go to the higher sheet index, then the higher face index, so
            // the order is fully determined.
            seeds.Sort((first, second) => first.Area != second.Area
                ? second.Area.CompareTo(first.Area)
                : first.Sheet != second.Sheet ? second.Sheet.CompareTo(first.Sheet) : second.Face.CompareTo(first.Face));

            // Prefix sums flatten each sheet's units and buildings into one index space for the
            // union-finds: with 3 units in sheet 0 and 5 in sheet 1, unitBase is [0, 3, 8] and
            // unit 2 of sheet 1 becomes 5.
            int[] unitBase = new int[sheets.Length + 1];
            int[] buildingBase = new int[sheets.Length + 1];
            for (int table = 0; table < sheets.Length; table++)
            {
                unitBase[table + 1] = unitBase[table] + (sheets[table].Map?.UnitCount ?? 0);
                buildingBase[table + 1] = buildingBase[table] + (sheets[table].Map?.BoxOfBuilding.Length ?? 0);
            }
            Union units = new(unitBase[^1]);
            Union buildings = new(buildingBase[^1]);
            // Holds the shared scratch grid, both union-finds and everything collected across
            // seeds.
            State state = new(sheets, units, buildings, unitBase, buildingBase);
            int used = 0;
            foreach ((double area, int index, int face) in seeds)
            {
                // Examine returns true only when it records a source, so rejected seeds leave the
                // budget untouched.
                if (used >= MaxSources) break;
                if (!Examine(state, sheets[index], face, area)) continue;
                used++;
            }
            // Unit joins wait until every seed is examined, so candidates are merged in order of
            // gradient gap rather than seed order.
            state.JoinCandidates();
            return state.Finish(tables);
        }

        /// <summary>
        /// Copies a table's geometry into a Sheet and attaches faces, planes and elevations only
        /// when their sizes match; a sheet whose values do not fill its grid gets no visible boxes
        /// and so never takes a grid cell.
        /// </summary>
        private static Sheet ToSheet(HeightTable table, int index)
        {
            Sheet sheet = new()
            {
                Index = index,
                Table = table,
                OriginE = table.OriginEastingM!.Value,
                OriginN = table.OriginNorthingM!.Value,
                Cell = table.CellSizeM,
                Columns = table.Columns,
                Rows = table.Rows,
                Values = table.Values
            };
            // Full extent: rows run south from the origin, columns east.
            UtmBox whole = new(sheet.OriginE, sheet.OriginN,
                sheet.OriginE + sheet.Columns * sheet.Cell, sheet.OriginN - sheet.Rows * sheet.Cell);
            // Empty visible boxes are dropped; without a visible list the whole extent is shown.
            sheet.Shown = table.Visible is { } visible
                ? visible.Where(box => !box.IsEmpty).ToArray()
                : new[] { whole };
            long cellCount = (long)table.Columns * table.Rows;
            if (table.Values.Length != cellCount)
            {
                sheet.Shown = Array.Empty<UtmBox>();
                return sheet;
            }
            // Face ids, face map and warped flags come only with slopes covering every cell;
            // otherwise WarpedFaces stays empty and FaceCount zero.
            if (table.Slopes is { } slopes && slopes.FaceIds.Length == cellCount)
            {
                sheet.Faces = slopes.FaceIds;
                sheet.FaceCount = slopes.ById.Count;
                sheet.Map = RoofFaceMap.For(table);
                sheet.WarpedFaces = new bool[sheet.FaceCount];
                // Planes are accepted only on a matching column count and cell size; warped ids
                // outside the face range are ignored.
                if (table.Planes is { } planes && planes.Columns == table.Columns
                    && Math.Abs(planes.CellSizeM - table.CellSizeM) <= Slack)
                {
                    sheet.Planes = planes;
                    foreach (int id in planes.WarpedFaces ?? Array.Empty<int>())
                        if (id >= 0 && id < sheet.FaceCount) sheet.WarpedFaces[id] = true;
                }
            }
            // Without matching elevations Fill gives this sheet's cells a NaN elevation, so they
            // are never roof, and RmsOf falls back to DefaultRmsM.
            if (table.Elevation is { } elevation && elevation.Values.Length == cellCount)
            {
                sheet.Elevations = elevation.Values;
                sheet.ElevationBase = elevation.BaseM;
            }
            return sheet;
        }

        /// <summary>
        /// Mean tangent weighted by carried weight, else by own area, else 0: weights 100 and 300
        /// with tangents 0.5 and 0.3 give (50 + 90) / 400 = 0.35.
        /// </summary>
        internal static double SeamSlopeTan(double weightSum, double weightedTan, double areaSum, double areaTan) =>
            weightSum > 0 ? weightedTan / weightSum : areaSum > 0 ? areaTan / areaSum : 0;

        // Two slopes share a region's gradient when their difference and the
        // angle between their facet directions are each within tolerance.
        internal static bool Compatible(double a1, double b1, double a2, double b2)
        {
            // A difference equal to GroupMaxGradientDiff, up to 1e-12, still passes.
            if (Hypot(a1 - a2, b1 - b2) > GroupMaxGradientDiff + 1e-12) return false;
            return Turn(a1, b1, a2, b2) <= GroupMaxAzimuthDiffDeg + Slack;
        }

        /// <summary>
        /// Angle in degrees, 0 to 180, between the downslope directions (-a, -b) measured from
        /// north toward east: 350 and 10 degrees give (350 - 10 + 180) % 360 = 160, and |160 - 180|
        /// = 20.
        /// </summary>
        private static double Turn(double a1, double b1, double a2, double b2)
        {
            double first = Math.Atan2(-a1, -b1) * 180 / Math.PI;
            double second = Math.Atan2(-a2, -b2) * 180 / Math.PI;
            double turn = (first - second + 180) % 360;
            if (turn < 0) turn += 360;
            return Math.Abs(turn - 180);
        }

        private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

        /// <summary>
        /// Metres to a whole cell count, rounding half to even, at least 1: 1 m at 0.5 m cells is
        /// 2; at 2 m cells 0.5 rounds to 0 and becomes 1; 60 m at 0.5 m is 120.
        /// </summary>
        private static int CellsOf(double meters, double cell) =>
            Math.Max(1, (int)Math.Round(meters / cell, MidpointRounding.ToEven));

        // The seed's own surface lens, then the lens around the intersection, in
        // which every other sheet's surface is compared with the seed's plane.
        private static bool Examine(State state, Sheet origin, int face, double area)
        {
            RoofFaceMap map = origin.Map!;
            // The plane gives height as c0 + a0 * east - b0 * south, both distances measured in
            // metres from the origin sheet's corner to cell centres.
            var (a0, b0, c0) = origin.Plane(face)!.Value;
            double cell = origin.Cell;
            int grown = CellsOf(SeedGapM, cell);
            int extra = CellsOf(MaxReachM, cell);

            var (row0, row1, column0, column1) = map.BoxOfFace[face];
            // The union of all sheets' extents in the origin sheet's rows and columns, one cell of
            // margin; both windows are clipped to it.
            int i0 = (int)Math.Floor((origin.OriginN - state.North) / cell) - 1;
            int i1 = (int)Math.Ceiling((origin.OriginN - state.South) / cell) + 1;
            int j0 = (int)Math.Floor((state.West - origin.OriginE) / cell) - 1;
            int j1 = (int)Math.Ceiling((state.East - origin.OriginE) / cell) + 1;
            // The seed face's bounding box grown by the gap, in UTM; unless another sheet's
            // visible box touches it, the seed is rejected.
            UtmBox near = new(origin.OriginE + (column0 - grown) * cell, origin.OriginN - (row0 - grown) * cell,
                origin.OriginE + (column1 + 1 + grown) * cell, origin.OriginN - (row1 + 1 + grown) * cell);
            bool local = false;
            foreach (Sheet sheet in state.Sheets)
                if (sheet.Index != origin.Index && sheet.Shown.Any(box => !box.Intersect(near).IsEmpty))
                { local = true; break; }
            if (!local) return false;
            Grid grid = state.Grid;
            // First window: the face box grown by the gap, clipped to the union extent; only
            // owners are filled, which is enough to count visible cells.
            int minRow = Math.Max(i0, row0 - grown), maxRow = Math.Min(i1, row1 + grown + 1);
            int minColumn = Math.Max(j0, column0 - grown), maxColumn = Math.Min(j1, column1 + grown + 1);
            if (maxRow <= minRow || maxColumn <= minColumn) return false;
            grid.Reset(origin, minRow, minColumn, maxRow - minRow, maxColumn - minColumn, false);
            Fill(grid, state.Sheets, origin, false);

            int cells = grid.H * grid.W;
            long shown = 0;
            int firstRow = int.MaxValue, lastRow = -1, firstColumn = int.MaxValue, lastColumn = -1;
            bool joined = false;
            // Counts seed face cells the origin sheet still owns after earlier sheets took
            // precedence, with their row and column bounds, and notes whether another sheet owns
            // any cell here.
            for (int i = 0; i < grid.H; i++)
            {
                int row = grid.R0 + i;
                for (int j = 0; j < grid.W; j++)
                {
                    int at = i * grid.W + j;
                    int column = grid.C0 + j;
                    bool own = grid.Owner[at] == origin.Index && row >= 0 && row < origin.Rows && column >= 0 && column < origin.Columns
                        && origin.Faces![row * origin.Columns + column] == face;
                    grid.Mask[at] = (byte)(own ? 1 : 0);
                    if (own) { shown++; firstRow = Math.Min(firstRow, row); lastRow = Math.Max(lastRow, row); firstColumn = Math.Min(firstColumn, column); lastColumn = Math.Max(lastColumn, column); }
                    joined |= grid.Owner[at] >= 0 && grid.Owner[at] != origin.Index;
                }
            }
            // Example: at 0.5 m cells, fewer than 400 visible face cells is under 100 m² and the
            // seed is rejected.
            if (!joined || shown * cell * cell < SourceMinAreaM2) return false;
            // After dilation by the gap, the seed's visible cells must reach a cell owned by
            // another sheet, otherwise no seam lies within the gap.
            Dilate(grid.Mask, grid.Scratch, grid.W, grid.H, grown);
            bool rival = false;
            for (int i = 0; i < cells && !rival; i++) rival = grid.Mask[i] != 0 && grid.Owner[i] >= 0 && grid.Owner[i] != origin.Index;
            if (!rival) return false;

            // The other sheets' surfaces around the facet, out to the reach.
            minRow = Math.Max(i0, firstRow - extra);
            // Second window: the visible cells' bounds plus MaxReachM, clipped to the union
            // extent, and kept as the frame DropByLocalGradient measures its margin from.
            maxRow = Math.Min(i1, lastRow + extra + 1);
            minColumn = Math.Max(j0, firstColumn - extra);
            maxColumn = Math.Min(j1, lastColumn + extra + 1);
            grid.WindowR0 = minRow; grid.WindowR1 = maxRow; grid.WindowC0 = minColumn; grid.WindowC1 = maxColumn;
            int extend = CellsOf(SeedGapM, cell);
            // Margin kept beyond other sheets' boxes; since extend equals grown this is 3 * grown
            // + 1, e.g. 7 cells for a gap of 2 cells.
            int probe = Math.Max(2 * grown, grown + 2 * extend) + 1;
            int censusR0 = int.MaxValue, censusR1 = int.MinValue, censusC0 = int.MaxValue, censusC1 = int.MinValue;
            foreach (Sheet sheet in state.Sheets)
                if (sheet.Index != origin.Index)
                    foreach (UtmBox box in sheet.Shown)
                    {
                        // Each visible box of another sheet in origin rows and columns, one cell
                        // of margin; only boxes meeting the window widen the census.
                        int boxR0 = (int)Math.Floor((origin.OriginN - box.North) / cell) - 1;
                        int boxR1 = (int)Math.Ceiling((origin.OriginN - box.South) / cell) + 1;
                        int boxC0 = (int)Math.Floor((box.West - origin.OriginE) / cell) - 1;
                        int boxC1 = (int)Math.Ceiling((box.East - origin.OriginE) / cell) + 1;
                        if (boxR1 > minRow && boxR0 < maxRow && boxC1 > minColumn && boxC0 < maxColumn)
                        { censusR0 = Math.Min(censusR0, boxR0); censusR1 = Math.Max(censusR1, boxR1); censusC0 = Math.Min(censusC0, boxC0); censusC1 = Math.Max(censusC1, boxC1); }
                    }
            // With no box meeting the window the census bounds stay at int.MaxValue and
            // int.MinValue, the clipped window is empty and the seed is rejected.
            minRow = Math.Max(minRow, censusR0 - probe); maxRow = Math.Min(maxRow, censusR1 + probe);
            minColumn = Math.Max(minColumn, censusC0 - probe); maxColumn = Math.Min(maxColumn, censusC1 + probe);
            if (maxRow <= minRow || maxColumn <= minColumn) return false;
            // The full fill adds faces, elevations and the Roof and Warped flags; Reset clears
            // flags for the new size first.
            grid.Reset(origin, minRow, minColumn, maxRow - minRow, maxColumn - minColumn, true);
            Fill(grid, state.Sheets, origin, true);
            cells = grid.H * grid.W;
            int width = grid.W, height = grid.H;
            byte[] flags = grid.Flags;
            short[] owner = grid.Owner;
            for (int i = 0; i < height; i++)
            {
                int row = grid.R0 + i;
                for (int j = 0; j < width; j++)
                {
                    int at = i * width + j;
                    int column = grid.C0 + j;
                    // Unlike the first pass, the face test reads the grid's face, which Fill sets
                    // only where cell sizes match.
                    bool own = owner[at] == origin.Index && grid.Face[at] == face
                        && row >= 0 && row < origin.Rows && column >= 0 && column < origin.Columns;
                    if (own) flags[at] |= Own;
                    grid.Mask[at] = (byte)(own ? 1 : 0);
                }
            }
            // Three dilations by the gap, each reusing Mask: around the seed face (Near), around
            // warped faces (NearWarped) and around other sheets' cells (OtherNear).
            Dilate(grid.Mask, grid.Scratch, width, height, grown);
            Mark(flags, grid.Mask, cells, Near);
            for (int i = 0; i < cells; i++)
                grid.Mask[i] = (byte)((flags[i] & Warped) != 0 ? 1 : 0);
            Dilate(grid.Mask, grid.Scratch, width, height, grown);
            Mark(flags, grid.Mask, cells, NearWarped);
            for (int i = 0; i < cells; i++)
                grid.Mask[i] = owner[i] >= 0 && owner[i] != origin.Index ? (byte)1 : (byte)0;
            Dilate(grid.Mask, grid.Scratch, width, height, grown);
            Mark(flags, grid.Mask, cells, OtherNear);

            // The facet's own undulation bounds the tolerance, with a floor and
            // a ceiling.
            double tolerance = Math.Min(FitMaxM, Math.Max(FitMinM, FitRmsFactor * RmsOf(grid, origin, face)));
            int minI = int.MaxValue, maxI = -1, minJ = int.MaxValue, maxJ = -1;
            for (int i = 0; i < height; i++)
            {
                // Distance south of the origin to the row's centre, which the plane multiplies by
                // b0 and subtracts.
                double northing = (grid.R0 + i + 0.5) * cell;
                for (int j = 0; j < width; j++)
                {
                    int at = i * width + j;
                    int region = owner[at];
                    // Only owned roof cells away from warped faces are candidates: another sheet's
                    // cell passes through, a faceless origin cell near another sheet fills a gap,
                    // and origin cells with faces are skipped.
                    if (region < 0 || (flags[at] & Roof) == 0 || (flags[at] & NearWarped) != 0) continue;
                    bool through = region != origin.Index;
                    bool gap = !through && grid.Face[at] < 0 && (flags[at] & OtherNear) != 0;
                    if (!through && !gap) continue;
                    // Residual against the seed plane; with tolerance 0.3, a cell 0.25 m above the
                    // plane is kept and one 0.35 m below is not.
                    double difference = grid.Elevation[at] - (c0 + a0 * (grid.C0 + j + 0.5) * cell - b0 * northing);
                    if (Math.Abs(difference) > tolerance + Slack) continue;
                    // A cell already claimed as a donor stays with its claimant.
                    Sheet sheet = state.Sheets[region];
                    RoofSeamDonors? donors = sheet.Donors;
                    if (donors != null)
                    {
                        int donorCell = CellOf(sheet, grid, i, j);
                        if (donorCell >= 0 && donors[donorCell] >= 0) continue;
                    }
                    flags[at] |= Target;
                    // Target bounds limit the work of DropByLocalGradient.
                    minI = Math.Min(minI, i); maxI = Math.Max(maxI, i);
                    minJ = Math.Min(minJ, j); maxJ = Math.Max(maxJ, j);
                }
            }
            if (maxI >= 0) DropByLocalGradient(grid, a0, b0, c0, cell, tolerance, minI, maxI, minJ, maxJ);
            // Sheets with a target or near-seed cell; only their faces get verdicts below.
            bool[] touched = new bool[state.Sheets.Length];
            for (int at = 0; at < cells; at++)
            {
                int region = owner[at];
                if (region >= 0 && region != origin.Index && (flags[at] & (Target | Near)) != 0) touched[region] = true;
            }
            // The gradients of every face in the seed's own unit.
            List<(double A, double B)> ownGroup = new();
            // Includes the seed face itself, so a face matching the group is compatible with the
            // seed too.
            for (int other = 0; other < origin.FaceCount; other++)
                if (map.UnitOfFace[other] == map.UnitOfFace[face] && origin.Plane(other) is { } plane)
                    ownGroup.Add((plane.A, plane.B));
            bool GroupMatches(double a, double b)
            {
                foreach ((double A, double B) in ownGroup)
                    if (!Compatible(A, B, a, b)) return false;
                return true;
            }

            // A verdict per touched face of another sheet: whether it blocks
            // the region, and whether it is a candidate for linking.
            const int FaceSeen = 1, FaceBlocked = 2, FaceLinked = 4;
            // Verdicts are keyed by sheet * RoofSeamMap.FaceSpan + face and worked out once per
            // face, the first time one of its cells is met.
            var verdicts = new Dictionary<int, int>();
            var linked = new List<int>();
            for (int at = 0; at < cells; at++)
            {
                int other = owner[at];
                int otherFace = grid.Face[at];
                if (other < 0 || other == origin.Index || otherFace < 0 || !touched[other]) continue;
                int code = other * RoofSeamMap.FaceSpan + otherFace;
                if (!verdicts.TryGetValue(code, out int verdict))
                {
                    verdict = FaceSeen;
                    Sheet sheet = state.Sheets[other];
                    // A usable face with a plane is judged against the seed's unit: incompatible
                    // and at least SourceMinAreaM2 blocks; compatible is always linked and also
                    // blocks from LinkMinShare of the seed area. A usable face without a plane
                    // blocks; an unusable face does neither.
                    if (sheet.Usable(otherFace) && sheet.Plane(otherFace) is { } plane)
                    {
                        double otherArea = sheet.AreaOf(otherFace);
                        bool own = GroupMatches(plane.A, plane.B);
                        if (!own && otherArea >= SourceMinAreaM2) verdict |= FaceBlocked;
                        else if (own)
                        {
                            // Example: for a 400 m² seed, a compatible 80 m² face stays absorbable
                            // and is linked, while a 120 m² one is linked but blocked.
                            if (otherArea >= LinkMinShare * area) verdict |= FaceBlocked;
                            verdict |= FaceLinked;
                            linked.Add(code);
                        }
                    }
                    else if (sheet.Usable(otherFace)) verdict |= FaceBlocked;
                    verdicts[code] = verdict;
                }
                // Every cell of a blocked face loses Target, so no piece extends into it.
                if ((verdict & FaceBlocked) != 0) flags[at] &= unchecked((byte)~Target);
            }
            // Largest linked face first, ties by code, so links are recorded in a fixed order.
            linked.Sort((first, second) =>
            {
                double firstArea = state.Sheets[first / RoofSeamMap.FaceSpan].AreaOf(first % RoofSeamMap.FaceSpan);
                double secondArea = state.Sheets[second / RoofSeamMap.FaceSpan].AreaOf(second % RoofSeamMap.FaceSpan);
                return firstArea == secondArea ? first.CompareTo(second) : secondArea.CompareTo(firstArea);
            });
            // Scratch and Mask are reused as visited and in-part markers now that the dilations
            // are done.
            byte[] visited = grid.Scratch;
            byte[] inPart = grid.Mask;
            Array.Clear(visited, 0, cells);
            Array.Clear(inPart, 0, cells);
            List<int> piece = new();
            List<int> part = new();
            List<double> seedDifferences = new();
            List<int> absorbed = new();
            int seeds = 0, largest = 0, pieces = 0;
            double mainDifference = 0, mainSeed = 0, mainGradient = 0, mainTurn = 0;
            // Adds an unvisited Target neighbour to the current piece; Near is only required at a
            // piece's start cell.
            void Include(int index)
            {
                if ((flags[index] & Target) == 0 || visited[index] != 0) return;
                visited[index] = 1;
                piece.Add(index);
            }
            // Adds a visited, not yet taken neighbour owned by another sheet to the current part.
            void IncludeOutside(int index)
            {
                if (visited[index] == 0 || inPart[index] != 0 || owner[index] == origin.Index) return;
                inPart[index] = 1;
                part.Add(index);
            }
            // Difference, mean-centre sums and seed-only samples in one traversal.
            (bool Admissible, double Mean, double Seed, double Gradient, double Turn) Assemble(List<int> members)
            {
                // The mean is over all members; the seed median only over members next to the seed
                // face (Near), and 0 when there are none.
                double extent = members.Count * cell * cell;
                double sum = 0, sumI = 0, sumJ = 0;
                seedDifferences.Clear();
                foreach (int at in members)
                {
                    double difference = Difference(grid, at, a0, b0, c0, cell);
                    sum += difference; sumI += at / width; sumJ += at % width;
                    if ((flags[at] & Near) != 0) seedDifferences.Add(difference);
                }
                double mean = sum / members.Count;
                double seed = seedDifferences.Count > 0 ? Median(seedDifferences.ToArray(), seedDifferences.Count) : 0;
                double gradient = 0, turn = 0;
                bool agree = true;
                // From RegionGradientMinAreaM2 up, a least-squares plane is fitted to the
                // residuals about the members' centroid; its gradient added to the seed's gives
                // the piece's own gradient, which must still match the seed's unit.
                if (extent >= RegionGradientMinAreaM2)
                {
                    double centerI = sumI / members.Count, centerJ = sumJ / members.Count;
                    double sxx = 0, sxy = 0, syy = 0, sxd = 0, syd = 0;
                    foreach (int at in members)
                    {
                        // East and north offsets from the centroid in metres; grid rows grow
                        // southward, hence the sign.
                        double east = (at % width - centerJ) * cell;
                        double north = -(at / width - centerI) * cell;
                        double d = Difference(grid, at, a0, b0, c0, cell);
                        sxx += east * east; sxy += east * north; syy += north * north;
                        sxd += east * d; syd += north * d;
                    }
                    var (a, b) = SolveGradient(sxx, sxy, syy, sxd, syd);
                    gradient = Hypot(a, b);
                    turn = Turn(a0, b0, a0 + a, b0 + b);
                    agree = GroupMatches(a0 + a, b0 + b);
                }
                return (extent >= RegionMinAreaM2 && Math.Abs(mean) <= RegionMaxBiasM + Slack
                    && Math.Abs(seed) <= RegionMaxBiasM + Slack && agree, mean, seed, gradient, turn);
            }
            // Each piece starts at a Target cell next to the seed face and spreads through
            // four-neighbour Target cells, near or not.
            for (int start = 0; start < cells; start++)
            {
                if ((flags[start] & (Target | Near)) != (Target | Near) || visited[start] != 0) continue;
                piece.Clear();
                visited[start] = 1;
                piece.Add(start);
                for (int head = 0; head < piece.Count; head++)
                {
                    int at = piece[head];
                    int row = at / width, col = at - row * width;
                    if (row > 0) Include(at - width);
                    if (row + 1 < height) Include(at + width);
                    if (col > 0) Include(at - 1);
                    if (col + 1 < width) Include(at + 1);
                }
                var assembled = Assemble(piece);
                pieces++; seeds += piece.Count;
                // The largest piece supplies the recorded difference, seed median, residual
                // gradient and turn, whether admissible or not.
                if (piece.Count > largest)
                {
                    largest = piece.Count;
                    mainDifference = assembled.Mean; mainSeed = assembled.Seed;
                    mainGradient = assembled.Gradient; mainTurn = assembled.Turn;
                }
                if (assembled.Admissible)
                {
                    // The origin sheet's cells of an admissible piece are absorbed outright; other
                    // sheets' cells are regrouped into four-connected parts that are judged again.
                    foreach (int at in piece) if (owner[at] == origin.Index) { flags[at] |= Region; absorbed.Add(at); }
                    foreach (int at in piece)
                        if (owner[at] != origin.Index && inPart[at] == 0)
                        {
                            part.Clear(); inPart[at] = 1; part.Add(at);
                            for (int head = 0; head < part.Count; head++)
                            {
                                int value = part[head];
                                int row = value / width, col = value - row * width;
                                if (row > 0) IncludeOutside(value - width);
                                if (row + 1 < height) IncludeOutside(value + width);
                                if (col > 0) IncludeOutside(value - 1);
                                if (col + 1 < width) IncludeOutside(value + 1);
                            }
                            // A part can only grow within its own piece, so one spanning the whole
                            // piece has already passed Assemble.
                            if (part.Count == piece.Count || Assemble(part).Admissible)
                            { foreach (int value in part) flags[value] |= Region; absorbed.AddRange(part); }
                        }
                }
            }
            // A seed with no absorbed cell is still recorded, with admissible false and its links
            // measured.
            bool admissible = absorbed.Count > 0;
            if (admissible) Absorb(state, grid, origin, face, absorbed, verdicts, a0, b0, c0, tolerance);

            // Each linkable face's offset against the seed's plane, measured
            // near the claimed region.
            var links = new List<(int Sheet, int Face, double Difference, bool Accepted)>();
            if (linked.Count > 0)
            {
                // Links are measured in the gap around the seed face and its absorbed cells.
                for (int at = 0; at < cells; at++) grid.Mask[at] = (byte)((flags[at] & (Own | Region)) != 0 ? 1 : 0);
                Dilate(grid.Mask, grid.Scratch, width, height, grown);
                var groups = new Dictionary<int, List<double>>();
                for (int i = 0; i < height; i++)
                    for (int j = 0; j < width; j++)
                    {
                        int at = i * width + j;
                        int other = owner[at];
                        int otherFace = grid.Face[at];
                        if (grid.Mask[at] == 0 || other < 0 || other == origin.Index || otherFace < 0) continue;
                        int code = other * RoofSeamMap.FaceSpan + otherFace;
                        if (!verdicts.TryGetValue(code, out int verdict) || (verdict & FaceLinked) == 0) continue;
                        Sheet sheet = state.Sheets[other];
                        var (otherA, otherB, otherC) = sheet.Plane(otherFace)!.Value;
                        double easting = origin.OriginE + (grid.C0 + j + 0.5) * cell;
                        double northing = origin.OriginN - (grid.R0 + i + 0.5) * cell;
                        // The other face's plane evaluated at this cell centre from its own
                        // sheet's corner, then compared with the seed plane at the same centre.
                        double offset = otherC + otherA * (easting - sheet.OriginE) - otherB * (sheet.OriginN - northing);
                        double surface = c0 + a0 * (grid.C0 + j + 0.5) * cell - b0 * (grid.R0 + i + 0.5) * cell;
                        if (!groups.TryGetValue(code, out List<double>? differences)) groups[code] = differences = new List<double>();
                        differences.Add(offset - surface);
                    }
                foreach (int code in linked)
                {
                    if (!groups.TryGetValue(code, out List<double>? differences)) continue;
                    int otherSheet = code / RoofSeamMap.FaceSpan;
                    int otherFace = code % RoofSeamMap.FaceSpan;
                    // Median offset per linked face; faces with no cell in the mask get no link
                    // entry.
                    double difference = Median(differences.ToArray(), differences.Count);
                    bool accept = Math.Abs(difference) <= LinkMaxStepM + Slack;
                    if (accept)
                    {
                        var (otherA, otherB, _) = state.Sheets[otherSheet].Plane(otherFace)!.Value;
                        // The gap is the gradient difference rounded to 9 decimals; the same pair
                        // with the same gap is stored once.
                        state.AddCandidate(Math.Round(Hypot(a0 - otherA, b0 - otherB), 9),
                            (origin.Index, face), (otherSheet, otherFace));
                    }
                    links.Add((otherSheet, otherFace, difference, accept));
                }
            }

            // Records the seed with its tolerance, total cells in pieces, the largest piece's
            // figures, admissibility, links, piece count and absorbed count.
            state.Sources.Add(new RoofSeamSource(origin.Index, face, area, tolerance, seeds,
                mainDifference, mainSeed, mainGradient, mainTurn, admissible, links, pieces, absorbed.Count));
            return true;
        }

        // The signed residual of a grid cell's height against a facet's plane.
        private static double Difference(Grid grid, int index, double a0, double b0, double c0, double cell)
        {
            // j stays in cells and is scaled by cell in the plane, as in the target loop.
            int i = index / grid.W;
            int j = index - i * grid.W;
            double easting = grid.C0 + j + 0.5;
            double northing = (grid.R0 + i + 0.5) * cell;
            return grid.Elevation[index] - (c0 + a0 * easting * cell - b0 * northing);
        }

        // The index of the sheet's own cell under a grid position, or -1
        // outside the sheet.
        private static int CellOf(Sheet sheet, Grid grid, int i, int j)
        {
            // Uses the grid's nudged cell centres, so it also maps onto sheets whose cell size
            // differs from the origin's.
            double rowF = (sheet.OriginN - grid.N[i]) / sheet.Cell;
            double colF = (grid.E[j] - sheet.OriginE) / sheet.Cell;
            if (rowF < 0 || colF < 0) return -1;
            double rowFloor = Math.Floor(rowF), colFloor = Math.Floor(colF);
            if (rowFloor >= sheet.Rows || colFloor >= sheet.Columns) return -1;
            return (int)rowFloor * sheet.Columns + (int)colFloor;
        }

        // Each grid cell takes the first sheet that shows a value there; with
        // full set, also that sheet's face, elevation and flags.
        private static void Fill(Grid grid, Sheet[] sheets, Sheet origin, bool full)
        {
            int width = grid.W;
            foreach (Sheet sheet in sheets)
            {
                // Faces and elevations come only from sheets with the origin's cell size; others
                // still take ownership but, with no face and a NaN elevation, never count as roof.
                bool sameCell = Math.Abs(sheet.Cell - origin.Cell) <= Slack * origin.Cell;
                foreach (UtmBox box in sheet.Shown)
                {
                    // Columns with centres in [West, East) and rows with centres in (South,
                    // North], the same containment CountShown tests.
                    int j0 = FirstAtLeast(grid.E, width, box.West);
                    int j1 = FirstAtLeast(grid.E, width, box.East);
                    int i0 = FirstAtMost(grid.N, grid.H, box.North);
                    int i1 = FirstAtMost(grid.N, grid.H, box.South);
                    if (j1 <= j0 || i1 <= i0) continue;
                    for (int j = j0; j < j1; j++)
                    {
                        double easting = (grid.E[j] - sheet.OriginE) / sheet.Cell;
                        // Per-box map from grid column to the sheet's column, -1 outside the
                        // sheet.
                        grid.Columns[j] = easting >= 0 && Math.Floor(easting) < sheet.Columns ? (int)Math.Floor(easting) : -1;
                    }
                    for (int i = i0; i < i1; i++)
                    {
                        double rowF = (sheet.OriginN - grid.N[i]) / sheet.Cell;
                        if (rowF < 0 || Math.Floor(rowF) >= sheet.Rows) continue;
                        int sheetRow = (int)Math.Floor(rowF) * sheet.Columns;
                        int gridRow = i * width;
                        for (int j = j0; j < j1; j++)
                        {
                            int at = gridRow + j;
                            // An earlier sheet or box that already gave this cell a value keeps
                            // it; a missing value (short.MinValue) leaves it for later sheets.
                            if (grid.Owner[at] >= 0 || grid.Columns[j] < 0) continue;
                            int own = sheetRow + grid.Columns[j];
                            short value = sheet.Values[own];
                            if (value == short.MinValue) continue;
                            grid.Owner[at] = (short)sheet.Index;
                            if (!full) continue;
                            int face = -1;
                            if (sameCell && sheet.Faces is { } faces)
                            {
                                face = faces[own];
                                if (face < 0 || face >= sheet.FaceCount) face = -1;
                            }
                            grid.Face[at] = (short)face;
                            double elevation = double.NaN;
                            if (sameCell && sheet.Elevations is { } heights && heights[own] != short.MinValue)
                                elevation = sheet.ElevationBase + heights[own] * HeightTable.UnitM;
                            grid.Elevation[at] = elevation;
                            byte bits = 0;
                            // A cell is roof when it has an elevation and either a face or a value
                            // times HeightTable.UnitM of at least HeightTable.RoofMinHeightM.
                            if (!double.IsNaN(elevation)
                                && (face >= 0 || value * HeightTable.UnitM >= HeightTable.RoofMinHeightM))
                                bits |= Roof;
                            if (face >= 0 && sheet.WarpedFaces[face]) bits |= Warped;
                            grid.Flags[at] = bits;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lower bound in an ascending array: the first index whose value is at least the limit, or
        /// count when none is.
        /// </summary>
        private static int FirstAtLeast(double[] ascending, int count, double limit)
        {
            int low = 0, high = count;
            while (low < high) { int mid = (low + high) / 2; if (ascending[mid] >= limit) high = mid; else low = mid + 1; }
            return low;
        }

        /// <summary>
        /// The same search on a descending array: the first index whose value is at most the limit.
        /// </summary>
        private static int FirstAtMost(double[] descending, int count, double limit)
        {
            int low = 0, high = count;
            while (low < high) { int mid = (low + high) / 2; if (descending[mid] <= limit) high = mid; else low = mid + 1; }
            return low;
        }

        private static void Mark(byte[] flags, byte[] mask, int count, byte bit)
        {
            for (int i = 0; i < count; i++) if (mask[i] != 0) flags[i] |= bit;
        }

        // Square dilation by the radius, done separably: rows into the
        // scratch buffer, then columns back into the mask.
        internal static void Dilate(byte[] mask, byte[] scratch, int width, int height, int radius)
        {
            // Each pass carries the distance since the last set cell, capped at radius + 1; a
            // forward and a backward pass per row, then per column, give a (2r+1)-square. Radius 2
            // turns one set cell into a 5x5 block.
            int sentinel = radius + 1;
            for (int i = 0; i < height; i++)
            {
                int rowStart = i * width;
                int running = sentinel;
                for (int j = 0; j < width; j++) { running = mask[rowStart + j] != 0 ? 0 : Math.Min(sentinel, running + 1); scratch[rowStart + j] = (byte)(running <= radius ? 1 : 0); }
                running = sentinel;
                for (int j = width - 1; j >= 0; j--) { running = mask[rowStart + j] != 0 ? 0 : Math.Min(sentinel, running + 1); if (running <= radius) scratch[rowStart + j] = 1; }
            }
            for (int j = 0; j < width; j++)
            {
                int running = sentinel;
                for (int i = 0; i < height; i++) { int at = i * width + j; running = scratch[at] != 0 ? 0 : Math.Min(sentinel, running + 1); mask[at] = (byte)(running <= radius ? 1 : 0); }
                running = sentinel;
                for (int i = height - 1; i >= 0; i--) { int at = i * width + j; running = scratch[at] != 0 ? 0 : Math.Min(sentinel, running + 1); if (running <= radius) mask[at] = 1; }
            }
        }

        // Drops target cells whose locally smoothed gradient departs from the
        // seed's plane, or slopes clearly against it.
        private static void DropByLocalGradient(Grid grid, double a0, double b0, double c0, double cell,
            double tolerance, int minI, int maxI, int minJ, int maxJ)
        {
            // Step and smoothing radius both equal the gap in cells, so each central difference
            // spans 2 * offset cells and each smoothed value averages up to (2r+1)² cells.
            int radius = CellsOf(SeedGapM, cell);
            int offset = radius;
            int width = grid.W, height = grid.H;
            // The target bounds widened by offset + radius, clipped to the grid, cover every cell
            // a smoothed value can read.
            int i0 = Math.Max(0, minI - offset - radius), i1 = Math.Min(height, maxI + offset + radius + 1);
            int j0 = Math.Max(0, minJ - offset - radius), j1 = Math.Min(width, maxJ + offset + radius + 1);
            int gridWindowHeight = i1 - i0, gridWindowWidth = j1 - j0, strideBox = gridWindowWidth + 1;
            int cellCount = (gridWindowHeight + 1) * strideBox;
            // Summed-area tables of heights and counts; they grow with the window and are kept on
            // the grid.
            if (grid.Sums.Length < cellCount) { grid.Sums = new double[cellCount]; grid.Counts = new int[cellCount]; }
            double[] sums = grid.Sums;
            int[] countBox = grid.Counts;
            // Mean of the kept heights in a square around a cell, clipped to the window, from four
            // table lookups; NaN when the box is empty or holds no kept cell.
            double Smoothed(int centerI, int centerJ)
            {
                int top = Math.Max(i0, centerI - radius) - i0, bottom = Math.Min(i1, centerI + radius + 1) - i0;
                int left = Math.Max(j0, centerJ - radius) - j0, right = Math.Min(j1, centerJ + radius + 1) - j0;
                if (bottom <= top || right <= left) return double.NaN;
                int count = countBox[bottom * strideBox + right] - countBox[top * strideBox + right]
                    - countBox[bottom * strideBox + left] + countBox[top * strideBox + left];
                if (count <= 0) return double.NaN;
                return (sums[bottom * strideBox + right] - sums[top * strideBox + right]
                    - sums[bottom * strideBox + left] + sums[top * strideBox + left]) / count;
            }
            // Row and column 0 of the tables stay zero; each entry adds the row's running total to
            // the entry above.
            Array.Clear(sums, 0, strideBox);
            Array.Clear(countBox, 0, strideBox);
            for (int i = 0; i < gridWindowHeight; i++)
            {
                double running = 0;
                int residualCount = 0;
                double northing = (grid.R0 + i0 + i + 0.5) * cell;
                sums[(i + 1) * strideBox] = 0;
                countBox[(i + 1) * strideBox] = 0;
                for (int j = 0; j < gridWindowWidth; j++)
                {
                    int at = (i0 + i) * width + j0 + j;
                    if ((grid.Flags[at] & Roof) != 0)
                    {
                        double elevation = grid.Elevation[at];
                        double diff = elevation - (c0 + a0 * (grid.C0 + j0 + j + 0.5) * cell - b0 * northing);
                        // Only roof cells within the tolerance enter the sums, as heights above
                        // c0, so cells off the plane do not shape the local slope.
                        if (Math.Abs(diff) <= tolerance + Slack) { running += elevation - c0; residualCount++; }
                    }
                    sums[(i + 1) * strideBox + j + 1] = sums[i * strideBox + j + 1] + running;
                    countBox[(i + 1) * strideBox + j + 1] = countBox[i * strideBox + j + 1] + residualCount;
                }
            }
            double gradientMag = Hypot(a0, b0);
            for (int i = minI; i <= maxI; i++)
                for (int j = minJ; j <= maxJ; j++)
                {
                    int at = i * width + j;
                    if ((grid.Flags[at] & Target) == 0) continue;
                    int absI = grid.R0 + i, absJ = grid.C0 + j;
                    // Targets closer than offset to the second window's edge are not checked and
                    // stay targets.
                    if (absJ < grid.WindowC0 + offset || absJ >= grid.WindowC1 - offset || absI < grid.WindowR0 + offset || absI >= grid.WindowR1 - offset) continue;
                    // Central differences of smoothed heights; north is up, so the row above minus
                    // the row below.
                    double de = (Smoothed(i, j + offset) - Smoothed(i, j - offset)) / (2 * offset * cell);
                    double dn = (Smoothed(i - offset, j) - Smoothed(i + offset, j)) / (2 * offset * cell);
                    if (double.IsNaN(de) || double.IsNaN(dn)) continue;
                    de = Math.Round(de, 9); dn = Math.Round(dn, 9);
                    // Example: seed (0.03, 0) and local (-0.05, 0) differ by 0.08, within 0.1, but
                    // point opposite with both at least 0.02, so the cell is dropped; local (0.08,
                    // 0.05) differs by about 0.07 and is kept.
                    bool localGradientDeparts = Hypot(de - a0, dn - b0) > LocalMaxGradientDiff + Slack;
                    bool localGradientOpposes = de * a0 + dn * b0 < -Slack && Hypot(de, dn) >= LocalFlat - Slack
                        && gradientMag >= LocalFlat - Slack;
                    if (localGradientDeparts || localGradientOpposes) grid.Flags[at] &= unchecked((byte)~Target);
                }
        }

        // A 2x2 normal-equation solve is singular when the inputs are aligned or
        // the whole neighbourhood was rejected. Project onto the better-supported
        // axis instead of inventing an arbitrary nonzero vector for zero data.
        private static (double East, double North) SolveGradient(double sxx, double sxy, double syy, double sxd, double syd)
        {
            // Solves the normal equations for the residual gradient, with a determinant test
            // relative to sxx * syy.
            double determinant = sxx * syy - sxy * sxy;
            if (Math.Abs(determinant) > Slack * Math.Max(1e-300, sxx * syy))
                return ((syy * sxd - sxy * syd) / determinant, (sxx * syd - sxy * sxd) / determinant);
            double total = sxx + syy;
            if (total <= 0) return (0, 0);
            // Fallback: the normal-matrix row with the larger diagonal gives the axis. Members in
            // a single row give syy = sxy = 0, axis (1, 0) and gradient (sxd / sxx, 0), a line fit
            // along that row; a single member gives total 0 and (0, 0).
            double axisEast = sxx >= syy ? sxx : sxy, axisNorth = sxx >= syy ? sxy : syy;
            double axis = Hypot(axisEast, axisNorth);
            if (axis <= 0) return (0, 0);
            axisEast /= axis; axisNorth /= axis;
            double scale = (axisEast * sxd + axisNorth * syd) / total;
            return (axisEast * scale, axisNorth * scale);
        }

        // Claims the region's cells for the seed face, together with adjoining
        // cells of other sheets that fit its plane, and joins the seed's
        // building with the buildings of the faces it meets.
        private static void Absorb(State state, Grid grid, Sheet origin, int face,
            List<int> region, Dictionary<int, int> verdicts, double a0, double b0, double c0, double tolerance)
        {
            // Must equal the FaceBlocked bit in Examine's verdicts.
            const int FaceBlocked = 2;
            Sheet[] sheets = state.Sheets;
            int width = grid.W, height = grid.H;
            // The claimant code written into donor tables and used in Boxes keys.
            int code = origin.Index * RoofSeamMap.FaceSpan + face;
            double cell = origin.Cell;
            int building = origin.Map!.BuildingOfFace[face];
            HashSet<int> met = new();
            (origin.Absorbed ??= new long[origin.FaceCount])[face] += region.Count;
            state.AbsorbedCells += region.Count;
            state.Involved.Add(origin.Index);
            // Each region cell is claimed in the sheet that owns it in the grid, at that sheet's
            // own cell index.
            foreach (int at in region)
            {
                int rowG = at / width, colG = at - rowG * width;
                Sheet shown = sheets[grid.Owner[at]];
                int own = CellOf(shown, grid, rowG, colG);
                if (own < 0) continue;
                Claim(shown, own);
                if (shown.Index != origin.Index)
                {
                    state.Involved.Add(shown.Index);
                    // Faces met by the seam: the cell's own face and the faces of four-neighbour
                    // cells the same sheet owns.
                    if (grid.Face[at] >= 0) met.Add(shown.Index * RoofSeamMap.FaceSpan + grid.Face[at]);
                    for (int direction = 0; direction < 4; direction++)
                    {
                        int neighborRow = rowG + (direction == 0 ? -1 : direction == 1 ? 1 : 0);
                        int neighborColumn = colG + (direction == 2 ? -1 : direction == 3 ? 1 : 0);
                        if (neighborRow < 0 || neighborColumn < 0 || neighborRow >= height || neighborColumn >= width) continue;
                        int neighbor = neighborRow * width + neighborColumn;
                        if (grid.Owner[neighbor] == shown.Index && grid.Face[neighbor] >= 0) met.Add(shown.Index * RoofSeamMap.FaceSpan + grid.Face[neighbor]);
                    }
                    // Around a claimed cell, grid positions this sheet does not own may hide cells
                    // of it; such a cell is also claimed when it has a value and elevation, is not
                    // yet donated, lies on an unwarped, unblocked face with a verdict or is
                    // faceless and high enough, and fits the seed plane.
                    for (int rowSign = -1; rowSign <= 1; rowSign++)
                        for (int columnSign = -1; columnSign <= 1; columnSign++)
                        {
                            int neighborRow = rowG + rowSign, neighborColumn = colG + columnSign;
                            if (rowSign == 0 && columnSign == 0) continue;
                            if (neighborRow < 0 || neighborColumn < 0 || neighborRow >= height || neighborColumn >= width) continue;
                            int neighbor = neighborRow * width + neighborColumn;
                            if (grid.Owner[neighbor] == shown.Index) continue;
                            int neighborOwn = CellOf(shown, grid, neighborRow, neighborColumn);
                            if (neighborOwn < 0 || shown.Values[neighborOwn] == short.MinValue) continue;
                            RoofSeamDonors? skippedDonors = shown.Donors;
                            if (skippedDonors != null && skippedDonors[neighborOwn] >= 0) continue;
                            if (shown.Elevations is not { } heights || heights[neighborOwn] == short.MinValue) continue;
                            short[]? faces = shown.Faces;
                            int neighborFace = faces == null || faces[neighborOwn] < 0 || faces[neighborOwn] >= shown.FaceCount ? -1 : faces[neighborOwn];
                            if (neighborFace >= 0)
                            {
                                if (shown.WarpedFaces[neighborFace] || shown.Index == origin.Index
                                    || verdicts.TryGetValue(shown.Index * RoofSeamMap.FaceSpan + neighborFace, out int verdict) && (verdict & FaceBlocked) != 0) continue;
                                if (!verdicts.ContainsKey(shown.Index * RoofSeamMap.FaceSpan + neighborFace)) continue;
                            }
                            else if (shown.Values[neighborOwn] * HeightTable.UnitM < HeightTable.RoofMinHeightM) continue;
                            // The seed plane at the neighbour's grid centre against the hidden
                            // cell's own elevation.
                            double expected = c0 + a0 * (grid.C0 + neighborColumn + 0.5) * cell - b0 * (grid.R0 + neighborRow + 0.5) * cell;
                            if (Math.Abs(shown.ElevationBase + heights[neighborOwn] * HeightTable.UnitM - expected) <= tolerance + Slack)
                                Claim(shown, neighborOwn);
                        }
                }
            }
            // The seed's building is joined with the building of each met face, through flat
            // indices from BuildingBase.
            if (building >= 0)
                foreach (int value in met)
                {
                    Sheet other = sheets[value / RoofSeamMap.FaceSpan];
                    int otherBuilding = other.Map!.BuildingOfFace[value % RoofSeamMap.FaceSpan];
                    if (otherBuilding < 0) continue;
                    if (state.Buildings.Join(state.BuildingBase[origin.Index] + building, state.BuildingBase[other.Index] + otherBuilding))
                        state.AnyBuildingJoined = true;
                }

            // Marks the cell in the sheet's donor table with the seed's code, creating the table
            // on first claim, and widens that claim's bounding box in the sheet.
            void Claim(Sheet claimed, int index)
            {
                (claimed.Donors ??= new RoofSeamDonors(claimed.Columns * claimed.Rows)).Set(index, code);
                int row = index / claimed.Columns;
                int column = index - row * claimed.Columns;
                (int, int) key = (claimed.Index, code);
                state.Boxes[key] = state.Boxes.TryGetValue(key, out var box)
                    ? (Math.Min(box.Row0, row), Math.Max(box.Row1, row), Math.Min(box.Column0, column), Math.Max(box.Column1, column))
                    : (row, row, column, column);
            }
        }

        // Robust RMS of a face's heights about its own plane: residuals beyond
        // a scaled median absolute deviation are left out.
        private static double RmsOf(Grid grid, Sheet sheet, int face)
        {
            // Reads the face's cells in the sheet itself, not the grid; the grid only lends
            // buffers, grown to the face's cell count.
            short[]? heights = sheet.Elevations;
            if (heights == null || sheet.Plane(face) is not { } plane || sheet.Map is not { } map) return DefaultRmsM;
            var (row0, row1, column0, column1) = map.BoxOfFace[face];
            if (grid.Differences.Length < map.CellsOfFace[face])
            {
                grid.Differences = new double[map.CellsOfFace[face]];
                grid.Work = new double[map.CellsOfFace[face]];
            }
            double[] differences = grid.Differences;
            int count = 0;
            for (int row = row0; row <= row1; row++)
            {
                double northing = (row + 0.5) * sheet.Cell;
                int rowStart = row * sheet.Columns;
                for (int column = column0; column <= column1; column++)
                {
                    int at = rowStart + column;
                    if (sheet.Faces![at] == face && heights[at] != short.MinValue)
                        differences[count++] = sheet.ElevationBase + heights[at] * HeightTable.UnitM
                            - (plane.C + plane.A * (column + 0.5) * sheet.Cell - plane.B * northing);
                }
            }
            if (count == 0) return DefaultRmsM;
            double[] work = grid.Work;
            Array.Copy(differences, work, count);
            // Residuals whose magnitude exceeds the larger of LocalMaxGradientDiff and a fixed
            // multiple of the MAD are left out; residuals within ±0.05 with median 0 and MAD 0.02
            // get a limit of 0.1, so all are used.
            double median = Median(work, count);
            for (int i = 0; i < count; i++) work[i] = Math.Abs(differences[i] - median);
            double limit = Math.Max(LocalMaxGradientDiff, 4.4478 * Median(work, count));
            double sum = 0;
            int used = 0;
            for (int i = 0; i < count; i++)
                if (Math.Abs(differences[i]) <= limit)
                {
                    sum += differences[i] * differences[i];
                    used++;
                }
            if (used <= 0) return DefaultRmsM;
            return Math.Sqrt(sum / used);
        }

        // Median of the first count values; reorders them.
        internal static double Median(double[] values, int count)
        {
            // For an even count, quickselect leaves the lower half at or below the upper middle,
            // so the lower middle is their maximum: {4, 1, 3, 2} gives upper 3, lower 2, median
            // 2.5. An empty input gives NaN.
            if (count <= 0) return double.NaN;
            int half = count / 2;
            double upper = Select(values, count, half);
            if (count % 2 == 1) return upper;
            double lower = double.NegativeInfinity;
            for (int i = 0; i < half; i++) lower = Math.Max(lower, values[i]);
            return (lower + upper) / 2;
        }

        // Quickselect: the k-th smallest of the first count values.
        private static double Select(double[] values, int count, int k)
        {
            // Partitions around the middle value and keeps the side holding k; it stops early when
            // k falls between the sides, where every value equals the pivot.
            int low = 0, high = count - 1;
            while (low < high)
            {
                double pivot = values[low + (high - low) / 2];
                int i = low, j = high;
                while (i <= j)
                {
                    while (values[i] < pivot) i++;
                    while (values[j] > pivot) j--;
                    if (i <= j)
                    {
                        (values[i], values[j]) = (values[j], values[i]);
                        i++;
                        j--;
                    }
                }
                if (k <= j) high = j;
                else if (k < i) break;
                else low = i;
            }
            return values[k];
        }

        // Cells per face that the sheet itself shows: not donated, inside its
        // visible boxes and not covered by an earlier sheet with a value there.
        private static long[] CountShown(Sheet[] sheets, Sheet sheet)
        {
            // Feeds the weights in State.Finish, repeating Fill's precedence with nudged centres
            // of the sheet's own cells.
            long[] counts = new long[sheet.FaceCount];
            short[] faces = sheet.Faces!;
            List<Sheet> earlier = new();
            for (int row = 0; row < sheet.Rows; row++)
            {
                double northing = sheet.OriginN - (row + 0.5 + Nudge) * sheet.Cell;
                earlier.Clear();
                // Earlier sheets with a visible box spanning this row; only they can cover a cell
                // of it.
                for (int index = 0; index < sheet.Index; index++)
                    foreach (UtmBox box in sheets[index].Shown)
                        if (northing <= box.North && northing > box.South)
                        {
                            earlier.Add(sheets[index]);
                            break;
                        }
                bool shownRow = false;
                foreach (UtmBox box in sheet.Shown) shownRow |= northing <= box.North && northing > box.South;
                if (!shownRow) continue;
                int rowStart = row * sheet.Columns;
                for (int column = 0; column < sheet.Columns; column++)
                {
                    int at = rowStart + column;
                    int face = faces[at];
                    if (face < 0 || face >= counts.Length || sheet.Values[at] == short.MinValue) continue;
                    RoofSeamDonors? donors = sheet.Donors;
                    if (donors != null && donors[at] >= 0) continue;
                    double easting = sheet.OriginE + (column + 0.5 + Nudge) * sheet.Cell;
                    // The centre must lie in one of this sheet's visible boxes; it is covered when
                    // an earlier sheet shows a value there.
                    if (!Contains(sheet.Shown, easting, northing)) continue;
                    bool covered = false;
                    foreach (Sheet other in earlier)
                    {
                        if (!Contains(other.Shown, easting, northing)) continue;
                        double rowF = (other.OriginN - northing) / other.Cell;
                        double colF = (easting - other.OriginE) / other.Cell;
                        if (rowF >= 0 && colF >= 0 && Math.Floor(rowF) < other.Rows && Math.Floor(colF) < other.Columns
                            && other.Values[(int)Math.Floor(rowF) * other.Columns + (int)Math.Floor(colF)] != short.MinValue)
                        {
                            covered = true;
                            break;
                        }
                    }
                    if (!covered) counts[face]++;
                }
            }
            return counts;
        }

        private static bool Contains(UtmBox[] boxes, double eastingM, double northingM)
        {
            for (int i = 0; i < boxes.Length; i++)
                if (boxes[i].Contains(eastingM, northingM)) return true;
            return false;
        }

        private sealed partial class Sheet
        {
            /// <summary>
            /// Index is the sheet's input position, grid owner id and precedence. Faces, Map,
            /// Planes and Elevations may be absent; Donors and Absorbed are created on first claim.
            /// </summary>
            public int Index;
            public HeightTable Table = null!; public double OriginE, OriginN, Cell;
            public int Columns, Rows;
            public short[] Values = null!;
            public short[]? Faces;
            public int FaceCount;
            public short[]? Elevations;
            public double ElevationBase;
            public RoofPlaneTable? Planes;
            public RoofFaceMap? Map;
            public bool[] WarpedFaces = Array.Empty<bool>();
            public UtmBox[] Shown = Array.Empty<UtmBox>();
            public RoofSeamDonors? Donors;
            public long[]? Absorbed;

            /// <summary>
            /// Gradient east and north and the height at the sheet's corner; null without planes or
            /// a plane for the face.
            /// </summary>
            public (double A, double B, double C)? Plane(int face)
            {
                RoofPlaneTable? planes = Planes;
                if (planes == null || face < 0 || face >= planes.ByFace.Count || planes.ByFace[face] is not { } plane)
                    return null;
                return (plane.DzdE, plane.DzdN, planes.BaseM + plane.ZM);
            }

            /// <summary>
            /// A face is usable when its id has a slope entry in the table.
            /// </summary>
            public bool Usable(int face)
            {
                RoofSlopeTable? slopes = Table.Slopes;
                return slopes != null && face >= 0 && face < FaceCount && face < slopes.ById.Count
                    && slopes.ById[face].HasValue;
            }

            /// <summary>
            /// Cells of the face in the face map times the cell area; 0 without a map or for an id
            /// out of range.
            /// </summary>
            public double AreaOf(int face)
            {
                RoofFaceMap? map = Map;
                return map == null || face < 0 || face >= map.CellsOfFace.Length ? 0
                    : map.CellsOfFace[face] * Cell * Cell;
            }
        }

        // One figure's scratch, sized to its own window: the buffers are only
        // grown, never shrunk.
        private sealed class Grid
        {
            /// <summary>
            /// R0, C0 are the origin sheet's row and column of the grid's top-left cell, H and W
            /// its size; the Window bounds hold the second window before census clipping, in the
            /// same rows and columns.
            /// </summary>
            public int R0, C0, H, W;
            public int WindowR0, WindowR1, WindowC0, WindowC1;
            public short[] Owner = Array.Empty<short>();
            public short[] Face = Array.Empty<short>();
            public double[] Elevation = Array.Empty<double>();
            public byte[] Flags = Array.Empty<byte>();
            public byte[] Mask = Array.Empty<byte>(), Scratch = Array.Empty<byte>();
            public double[] E = Array.Empty<double>(), N = Array.Empty<double>();
            public int[] Columns = Array.Empty<int>();
            public double[] Sums = Array.Empty<double>();
            public int[] Counts = Array.Empty<int>();
            public double[] Differences = Array.Empty<double>(), Work = Array.Empty<double>();
            /// <summary>
            /// Owners reset to -1 on every call, flags only on full fills; Fill writes faces and
            /// elevations for the cells it owns.
            /// </summary>
            public void Reset(Sheet origin, int r0, int c0, int h, int w, bool full)
            {
                R0 = r0; C0 = c0; H = h; W = w;
                int cells = h * w;
                if (Owner.Length < cells)
                {
                    Owner = new short[cells]; Mask = new byte[cells]; Scratch = new byte[cells];
                }
                Array.Fill(Owner, (short)-1, 0, cells);
                if (full)
                {
                    if (Face.Length < cells)
                    {
                        Face = new short[cells]; Elevation = new double[cells]; Flags = new byte[cells];
                    }
                    Array.Clear(Flags, 0, cells);
                }
                if (E.Length < w)
                {
                    E = new double[w]; Columns = new int[w];
                }
                if (N.Length < h)
                    N = new double[h];
                // Nudged cell centres of the origin sheet; E ascends and N descends, as the
                // searches in Fill expect.
                for (int j = 0; j < w; j++) E[j] = origin.OriginE + (c0 + j + 0.5 + Nudge) * origin.Cell;
                for (int i = 0; i < h; i++) N[i] = origin.OriginN - (r0 + i + 0.5 + Nudge) * origin.Cell;
            }
        }

        /// <summary>
        /// Disjoint sets over flat unit or building indices.
        /// </summary>
        private sealed class Union
        {
            private readonly int[] _parent;
            public Union(int count)
            {
                _parent = new int[count];
                for (int i = 0; i < count; i++) _parent[i] = i;
            }

            public int Count => _parent.Length;

            /// <summary>
            /// Path halving: each step points a node at its grandparent.
            /// </summary>
            public int Find(int item)
            {
                while (_parent[item] != item)
                {
                    _parent[item] = _parent[_parent[item]];
                    item = _parent[item];
                }
                return item;
            }

            /// <summary>
            /// Hangs the other root under the keep root; false when both are already one set.
            /// </summary>
            public bool Join(int keep, int other)
            {
                int keepRoot = Find(keep), otherRoot = Find(other);
                if (keepRoot == otherRoot) return false;
                _parent[otherRoot] = keepRoot;
                return true;
            }
        }

        private sealed class State
        {
            public Grid Grid { get; } = new();
            public List<RoofSeamSource> Sources { get; } = new();
            /// <summary>
            /// Bounding rows and columns of each claim, keyed by claimed sheet and claimant code.
            /// </summary>
            public Dictionary<(int Sheet, int Claim), (int Row0, int Row1, int Column0, int Column1)> Boxes { get; } = new();
            public HashSet<int> Involved { get; } = new();
            private readonly Dictionary<int, List<(double A, double B)>> _gradients = new();
            public State(Sheet[] sheets, Union units, Union buildings, int[] unitBase, int[] buildingBase)
            {
                Sheets = sheets; Units = units; Buildings = buildings;
                UnitBase = unitBase; BuildingBase = buildingBase;
                // Extent of all sheets in UTM; north is the top edge, south the bottom.
                West = sheets.Min(sheet => sheet.OriginE);
                East = sheets.Max(sheet => sheet.OriginE + sheet.Columns * sheet.Cell);
                North = sheets.Max(sheet => sheet.OriginN);
                South = sheets.Min(sheet => sheet.OriginN - sheet.Rows * sheet.Cell);
            }

            public Sheet[] Sheets { get; }
            public Union Units { get; }
            public Union Buildings { get; }
            public int[] UnitBase { get; }
            public int[] BuildingBase { get; }
            public double West { get; }
            public double East { get; }
            public double North { get; }
            public double South { get; }
            public int AbsorbedCells { get; set; }
            public bool AnyUnitJoined { get; set; }
            public bool AnyBuildingJoined { get; set; }

            /// <summary>
            /// Gradients of every face in a unit set, cached by root. A miss can only be a unit
            /// never joined, since each join stores the merged list under the surviving root, so
            /// reading that unit's own faces is complete.
            /// </summary>
            public List<(double A, double B)> GradientsOf(int unit)
            {
                int flat = Units.Find(unit);
                if (!_gradients.TryGetValue(flat, out List<(double A, double B)>? result))
                {
                    RoofFaceKey key = KeyOfUnit(flat);
                    Sheet sheet = Sheets[key.Table];
                    result = new List<(double A, double B)>();
                    for (int face = 0; face < sheet.FaceCount; face++)
                        if (sheet.Map!.UnitOfFace[face] == key.Unit && sheet.Plane(face) is { } plane)
                            result.Add((plane.A, plane.B));
                    _gradients[flat] = result;
                }
                return result;
            }

            // Each measured link along which two faces were found to be one
            // surface. They are joined after all examinations, smallest
            // gradient discrepancy first.
            private readonly HashSet<(double Gap, int S1, int F1, int S2, int F2)> _candidates = new();

            /// <summary>
            /// The pair is stored in sheet-then-face order, so the same link found from either seed
            /// with the same gap is kept once.
            /// </summary>
            public void AddCandidate(double gradientGap, (int Table, int Face) first, (int Table, int Face) second)
            {
                var (low, high) = first.Table < second.Table || (first.Table == second.Table && first.Face <= second.Face)
                    ? (first, second) : (second, first);
                _candidates.Add((gradientGap, low.Table, low.Face, high.Table, high.Face));
            }

            public void JoinCandidates()
            {
                // Smallest gradient gap first, then by indices, giving an order independent of
                // hash set enumeration.
                foreach (var candidate in _candidates.OrderBy(item => item.Gap).ThenBy(item => item.S1)
                    .ThenBy(item => item.F1).ThenBy(item => item.S2).ThenBy(item => item.F2))
                {
                    Sheet one = Sheets[candidate.S1], other = Sheets[candidate.S2];
                    int unitOne = UnitBase[candidate.S1] + one.Map!.UnitOfFace[candidate.F1];
                    int unitOther = UnitBase[candidate.S2] + other.Map!.UnitOfFace[candidate.F2];
                    if (Units.Find(unitOne) == Units.Find(unitOther)) continue;
                    // A join can fail when a gradient of one set is incompatible with one of the
                    // other, including gradients added by earlier joins.
                    if (!TryJoinUnits(unitOne, unitOther)) continue;
                    int buildingOne = one.Map!.BuildingOfFace[candidate.F1];
                    int buildingOther = other.Map!.BuildingOfFace[candidate.F2];
                    if (buildingOne >= 0 && buildingOther >= 0
                        && Buildings.Join(BuildingBase[candidate.S1] + buildingOne, BuildingBase[candidate.S2] + buildingOther))
                        AnyBuildingJoined = true;
                    Involved.Add(candidate.S1);
                    Involved.Add(candidate.S2);
                }
                // Each link is re-read against the final unit assignment: it
                // stays accepted only where both faces ended up in one unit.
                for (int index = 0; index < Sources.Count; index++)
                {
                    // with builds a copy of the record carrying the re-read links.
                    RoofSeamSource entry = Sources[index];
                    int own = Units.Find(UnitBase[entry.Table] + Sheets[entry.Table].Map!.UnitOfFace[entry.Face]);
                    Sources[index] = entry with { Links = entry.Links.Select(link => (link.Item1, link.Item2, link.Item3,
                        link.Item4 && Units.Find(UnitBase[link.Item1] + Sheets[link.Item1].Map!.UnitOfFace[link.Item2]) == own)).ToArray() };
                }
            }

            public bool TryJoinUnits(int keep, int other)
            {
                // Already joined counts as success without a compatibility check.
                if (Units.Find(keep) == Units.Find(other)) return true;
                var keepGradients = GradientsOf(keep);
                var otherGradients = GradientsOf(other);
                // Units join only when every gradient of one is compatible with
                // every gradient of the other.
                foreach (var mine in keepGradients)
                    foreach (var yours in otherGradients)
                        if (!Compatible(mine.A, mine.B, yours.A, yours.B)) return false;
                // The other set's old root is read before the join so its cache entry can be
                // dropped; the merged list goes under the surviving root.
                int previous = Units.Find(other);
                Units.Join(keep, other);
                keepGradients.AddRange(otherGradients);
                _gradients.Remove(previous);
                _gradients[Units.Find(keep)] = keepGradients;
                AnyUnitJoined = true;
                return true;
            }

            public RoofSeamMap Finish(IReadOnlyList<HeightTable> tables)
            {
                // Nothing absorbed or joined: the per-sheet arrays are allocated but every entry
                // stays null.
                if (AbsorbedCells == 0 && !AnyUnitJoined && !AnyBuildingJoined)
                {
                    RoofSeamDonors[] noDonors = new RoofSeamDonors[Sheets.Length];
                    RoofSeamUnit[][] noUnits = new RoofSeamUnit[Sheets.Length][];
                    RoofBuildingKey[][] noBuildings = new RoofBuildingKey[Sheets.Length][];
                    Dictionary<RoofBuildingKey, RoofBuildingKey[]> noGroups = new();
                    double[][] noWeights = new double[Sheets.Length][];
                    return new RoofSeamMap(noDonors, noUnits, noBuildings, noGroups, noWeights, Boxes, 0, Array.Empty<RoofSeamUnit>(), Sources);
                }
                // One joined unit per set of faces, with every member's area
                // credited from the cells it shows and the cells it absorbed.
                Dictionary<int, List<RoofFaceKey>> sets = new();
                // Every unit of every sheet is grouped by its root; single-unit sets are left out
                // below.
                for (int table = 0; table < Sheets.Length; table++)
                {
                    int count = Sheets[table].Map?.UnitCount ?? 0;
                    for (int unit = 0; unit < count; unit++)
                    {
                        int root = Units.Find(UnitBase[table] + unit);
                        if (!sets.TryGetValue(root, out List<RoofFaceKey>? list)) sets[root] = list = new();
                        list.Add(new RoofFaceKey(table, unit));
                    }
                }
                // Sheets with a unit in a joined set get weights even where no cell was absorbed.
                foreach (List<RoofFaceKey> list in sets.Values.Where(list => list.Count > 1))
                    foreach (RoofFaceKey member in list) Involved.Add(member.Table);
                // Weights only for involved sheets with faces; elsewhere MakeUnit falls back to
                // each face's own area.
                double[][] weights = new double[Sheets.Length][];
                foreach (int table in Involved)
                {
                    Sheet sheet = Sheets[table];
                    if (sheet.Faces is null) continue;
                    long[] shown = CountShown(Sheets, sheet);
                    double[] weight = new double[sheet.FaceCount];
                    for (int face = 0; face < sheet.FaceCount; face++)
                        weight[face] = (shown[face] + (sheet.Absorbed?[face] ?? 0)) * sheet.Cell * sheet.Cell;
                    weights[table] = weight;
                }
                RoofSeamUnit[][] unitsByTable = new RoofSeamUnit[Sheets.Length][];
                List<RoofSeamUnit> groups = new();
                // Groups are built in root order; every member unit of a group maps to the same
                // RoofSeamUnit.
                foreach (var set in sets.Where(pair => pair.Value.Count > 1).OrderBy(pair => pair.Key))
                {
                    // The lead is the member in the lowest sheet, then with the lowest plane group
                    // number.
                    RoofFaceKey lead = set.Value.OrderBy(member => member.Table).ThenBy(GroupNumber).First();
                    RoofSeamUnit built = MakeUnit(lead, set.Value, weights);
                    groups.Add(built);
                    foreach (RoofFaceKey member in set.Value)
                        (unitsByTable[member.Table] ??= new RoofSeamUnit[Sheets[member.Table].Map!.UnitCount])[member.Unit] = built;
                }
                // Join every pair of buildings that meet between two lists.
                Dictionary<int, List<RoofBuildingKey>> buildingSets = new();
                // Buildings are grouped by root, in sheet then building order.
                for (int table = 0; table < Sheets.Length; table++)
                {
                    int count = Sheets[table].Map?.BoxOfBuilding.Length ?? 0;
                    for (int building = 0; building < count; building++)
                    {
                        int root = Buildings.Find(BuildingBase[table] + building);
                        if (!buildingSets.TryGetValue(root, out List<RoofBuildingKey>? list)) buildingSets[root] = list = new();
                        list.Add(new RoofBuildingKey(table, building));
                    }
                }
                RoofBuildingKey[][] buildingsByTable = new RoofBuildingKey[Sheets.Length][];
                Dictionary<RoofBuildingKey, RoofBuildingKey[]> buildingMembers = new();
                foreach (List<RoofBuildingKey> list in buildingSets.Values.Where(list => list.Count > 1))
                {
                    // Lists fill in sheet then building order, so the lead is the lowest sheet's
                    // lowest building.
                    RoofBuildingKey lead = list[0];
                    buildingMembers[lead] = list.ToArray();
                    // A sheet with any joined building gets a full array in which unjoined
                    // buildings map to themselves; other sheets stay null.
                    foreach (RoofBuildingKey member in list)
                        (buildingsByTable[member.Table] ??= Enumerable.Range(0, Sheets[member.Table].Map!.BoxOfBuilding.Length)
                            .Select(building => new RoofBuildingKey(member.Table, building)).ToArray())[member.Building] = lead;
                }
                return new RoofSeamMap(Sheets.Select(sheet => sheet.Donors).ToArray(), unitsByTable, buildingsByTable, buildingMembers, weights,
                    Boxes, AbsorbedCells, groups, Sources);
            }

            /// <summary>
            /// Group of the first face in the unit that has a plane, else the unit number.
            /// </summary>
            private int GroupNumber(RoofFaceKey key)
            {
                Sheet sheet = Sheets[key.Table];
                for (int face = 0; face < sheet.FaceCount; face++)
                    if (sheet.Map!.UnitOfFace[face] == key.Unit
                        && sheet.Planes is { } planes && face < planes.ByFace.Count
                        && planes.ByFace[face] is { } plane)
                        return plane.Group;
                return key.Unit;
            }

            /// <summary>
            /// Finds the sheet whose range holds a flat unit index: with unitBase [0, 3, 8], index
            /// 5 is sheet 1, unit 2.
            /// </summary>
            private RoofFaceKey KeyOfUnit(int flat)
            {
                int table = 0;
                while (UnitBase[table + 1] <= flat) table++;
                return new RoofFaceKey(table, flat - UnitBase[table]);
            }

            /// <summary>
            /// Slope and ground of a joined unit from its member faces that have planes.
            /// </summary>
            private RoofSeamUnit MakeUnit(RoofFaceKey lead, List<RoofFaceKey> members, double[][] weights)
            {
                double weight = 0, weightedTan = 0, area = 0, areaTan = 0, largestArea = double.NegativeInfinity;
                double? ground = null;
                HashSet<RoofFaceKey> membership = new(members);
                foreach (int table in members.Select(member => member.Table).Distinct().OrderBy(table => table))
                {
                    Sheet sheet = Sheets[table];
                    for (int face = 0; face < sheet.FaceCount; face++)
                    {
                        int unit = sheet.Map!.UnitOfFace[face];
                        if (unit < 0 || !membership.Contains(new RoofFaceKey(table, unit))) continue;
                        if (sheet.Planes is not { } planes || face >= planes.ByFace.Count) continue;
                        if (planes.ByFace[face] is not { } plane) continue;
                        double tan = Math.Sqrt(plane.DzdE * plane.DzdE + plane.DzdN * plane.DzdN);
                        double ownArea = sheet.AreaOf(face);
                        // Involved sheets carry shown-plus-absorbed weight; others fall back to
                        // the face's area.
                        double carried = weights[table]?[face] ?? ownArea;
                        weight += carried;
                        weightedTan += carried * tan;
                        area += ownArea;
                        areaTan += ownArea * tan;
                        // Ground comes from the largest member face, by its own area, that has a
                        // ground height.
                        if (plane.GroundM.HasValue && ownArea > largestArea)
                        {
                            largestArea = ownArea;
                            ground = planes.BaseM + plane.GroundM.Value;
                        }
                    }
                }
                // Example: a combined tangent of 0.35 gives a slope of about 19.29 degrees.
                double tanTotal = RoofSeamJoin.SeamSlopeTan(weight, weightedTan, area, areaTan);
                return new RoofSeamUnit(lead, members.ToArray(),
                    new RoofSlope(Math.Atan(tanTotal) * 180 / Math.PI), ground, weight);
            }
        }
    }
}
