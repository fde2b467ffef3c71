/*
 * Builds lookup arrays that group a grid's faces into units and buildings, cached per slope table.
 * A single pass over the row-major face ids counts each face's cells, tracks its bounding box, and
 * joins faces whose cells touch across a right or lower side in a union-find. Sloped faces then
 * become units, and faces of one plane group share a unit and are joined as well. Each set holding
 * a unit becomes a building. Units are sorted into stages by building and tier, and each unit's
 * share of its building's usable cells is computed last.
 */
#nullable disable

using System.Runtime.CompilerServices;

namespace SybeRa.Core;

/// <summary>
/// 格子の面ごとに、引き直した面・建物・棚と、その格子の数と囲む矩形を引ける表です。
/// 表は勾配の表ごとにキャッシュします。
/// </summary>
internal sealed class RoofFaceMap
{
    /// <summary>
    /// 勾配の表ごとに作った面の対応のキャッシュです。
    /// </summary>
    private static readonly ConditionalWeakTable<RoofSlopeTable, Entry> Cache = new();

    /// <summary>
    /// キャッシュの中身です。作ったときの平面の表と列の数を併せ持ちます。
    /// </summary>
    private sealed record Entry(RoofPlaneTable Planes, int Columns, RoofFaceMap Map);

    private RoofFaceMap(
        int[] unitOfFace, int[] buildingOfUnit, long[] cellsOfUnit, RoofSlope[] slopeOfUnit,
        long[] usableCellsOfBuilding, int[] buildingOfFace,
        (int Row, int Row2, int Column, int Column2)[] boxOfBuilding, long[] cellsOfFace,
        (int Row, int Row2, int Column, int Column2)[] boxOfFace, bool hasTiers,
        int[] stageOfUnit, long[] cellsOfStage, double[] shareOfUnit)
    {
        HasTiers = hasTiers;
        StageOfUnit = stageOfUnit;
        CellsOfStage = cellsOfStage;
        ShareOfUnit = shareOfUnit;
        CellsOfFace = cellsOfFace;
        BoxOfFace = boxOfFace;
        UnitOfFace = unitOfFace;
        BuildingOfUnit = buildingOfUnit;
        CellsOfUnit = cellsOfUnit;
        SlopeOfUnit = slopeOfUnit;
        UsableCellsOfBuilding = usableCellsOfBuilding;
        BuildingOfFace = buildingOfFace;
        BoxOfBuilding = boxOfBuilding;
    }

    /// <summary>その面が属する建物です。属さなければ -1 です。</summary>
    public int[] BuildingOfFace { get; }

    /// <summary>その面の格子の数です。</summary>
    public long[] CellsOfFace { get; }

    /// <summary>その面の格子を囲む矩形です。</summary>
    public (int Row, int Row2, int Column, int Column2)[] BoxOfFace { get; }

    /// <summary>その建物の格子を囲む矩形です。</summary>
    public (int Row, int Row2, int Column, int Column2)[] BoxOfBuilding { get; }

    /// <summary>その面が属する引き直した面です。属さなければ -1 です。</summary>
    public int[] UnitOfFace { get; }

    /// <summary>引き直した面が属する建物です。</summary>
    public int[] BuildingOfUnit { get; }

    /// <summary>引き直した面の格子の数です。</summary>
    public long[] CellsOfUnit { get; }

    /// <summary>引き直した面の勾配です。</summary>
    public RoofSlope[] SlopeOfUnit { get; }

    /// <summary>その建物の使える格子の数です。</summary>
    public long[] UsableCellsOfBuilding { get; }

    /// <summary>引き直した面の数です。</summary>
    public int UnitCount => BuildingOfUnit.Length;

    /// <summary>層の割り当てがあるかどうか。</summary>
    public bool HasTiers { get; }

    /// <summary>引き直した面が属する棚です。</summary>
    public int[] StageOfUnit { get; }

    /// <summary>棚ごとの格子の数です。</summary>
    public long[] CellsOfStage { get; }

    /// <summary>引き直した面が建物の中で占める割合です。</summary>
    public double[] ShareOfUnit { get; }

    /// <summary>
    /// 高さの表から面の対応を返します。勾配の表ごとにキャッシュし、
    /// 平面の表と列の数が同じならキャッシュしたものを使います。
    /// </summary>
    public static RoofFaceMap For(HeightTable table)
    {
        RoofSlopeTable slopes = table.Slopes
            ?? throw new InvalidOperationException("勾配の表が無い表には、面の対応がありません。");
        // Lookup and creation run under one lock, so while one caller builds a map, others wait
        // and then reuse it if their planes and column count match.
        lock (Cache)
        {
            // An entry is reused only while the same plane table instance and the same column
            // count are passed; otherwise a new map is built and replaces it.
            if (Cache.TryGetValue(slopes, out Entry held)
                && ReferenceEquals(held.Planes, table.Planes)
                && held.Columns == table.Columns)
            {
                return held.Map;
            }
            RoofFaceMap created = Create(slopes, table.Planes, table.Columns);
            // ConditionalWeakTable holds no strong reference to its key, so the entry goes away
            // once the slope table is collected.
            Cache.AddOrUpdate(slopes, new Entry(table.Planes, table.Columns, created));
            return created;
        }
    }

    /// <summary>
    /// 勾配の表と平面の表から面の対応を作ります。
    /// </summary>
    private static RoofFaceMap Create(RoofSlopeTable slopes, RoofPlaneTable planes, int columns)
    {
        short[] faces = slopes.FaceIds;
        int count = slopes.ById.Count;
        int[] parent = new int[count];
        for (int id = 0; id < count; id++)
        {
            parent[id] = id;
        }
        // 面ごとの格子の数と、格子を囲む矩形です。
        long[] cellsOf = new long[count];
        int[] minRow = new int[count];
        int[] maxRow = new int[count];
        int[] minColumn = new int[count];
        int[] maxColumn = new int[count];
        // Minima start at int.MaxValue and maxima at −1 so the first cell sets the box; a face
        // with no cells keeps these values in BoxOfFace.
        Array.Fill(minRow, int.MaxValue);
        Array.Fill(minColumn, int.MaxValue);
        Array.Fill(maxRow, -1);
        Array.Fill(maxColumn, -1);

        // 右と下の格子だけを見て、隣り合う面を結びます。直前に結んだ組は飛ばします。
        int stride = Math.Max(1, columns);
        int lastFirst = -1;
        int lastSecond = -1;
        for (int i = 0; i < faces.Length; i++)
        {
            int face = faces[i];
            // Ids outside 0..count − 1 are neither counted nor joined.
            if (face < 0 || face >= count)
            {
                continue;
            }
            cellsOf[face]++;
            // stride is at least 1 so a zero column count cannot divide by zero; with stride 4,
            // cell 9 is row 2, column 1.
            int row = i / stride;
            int column = i - row * stride;
            minRow[face] = Math.Min(minRow[face], row);
            maxRow[face] = Math.Max(maxRow[face], row);
            minColumn[face] = Math.Min(minColumn[face], column);
            maxColumn[face] = Math.Max(maxColumn[face], column);
            // The last column has no right neighbour: with stride 4, cell 3 gives (3 + 1) % 4 = 0,
            // so it is not joined to cell 4 on the next row.
            if ((i + 1) % stride != 0 && i + 1 < faces.Length)
            {
                int right = faces[i + 1];
                // Repeating the previous ordered pair would change nothing in the union-find, so
                // skipping it only saves work.
                if (right >= 0 && right < count && right != face
                    && (face != lastFirst || right != lastSecond))
                {
                    Union(face, right);
                    (lastFirst, lastSecond) = (face, right);
                }
            }
            if (i + stride < faces.Length)
            {
                int down = faces[i + stride];
                if (down >= 0 && down < count && down != face
                    && (face != lastFirst || down != lastSecond))
                {
                    Union(face, down);
                    (lastFirst, lastSecond) = (face, down);
                }
            }
        }

        // 勾配のある面を引き直した面に割り振ります。同じ平面の組に入る面は 1 つにまとめます。
        int[] unitOfComponent = new int[count];
        Dictionary<int, int> unitOfGroup = [];
        List<int> faceOfUnit = [];
        List<RoofSlope> slopeOfUnit = [];
        for (int id = 0; id < count; id++)
        {
            unitOfComponent[id] = -1;
            // Faces without a slope get no unit, yet the cell pass has already joined them to
            // their neighbours, so they can still link sloped faces into one building.
            RoofSlope? slope = slopes.ById[id];
            if (!slope.HasValue)
            {
                continue;
            }
            // Without a plane table, each sloped face is its own unit with its own slope; with
            // one, the first face of a group creates the unit and takes the group's slope from
            // planes.Groups.
            int? group = planes?.GroupOf(id);
            if (group.HasValue)
            {
                int index = group.GetValueOrDefault();
                if (unitOfGroup.TryGetValue(index, out int unit))
                {
                    // Later faces of a group join its unit and building even when their cells
                    // never touch the first face.
                    unitOfComponent[id] = unit;
                    // 同じ組の面は同じ建物に結びます。
                    Union(faceOfUnit[unit], id);
                    continue;
                }
                unitOfGroup[index] = faceOfUnit.Count;
                slope = planes!.Groups[index];
            }
            unitOfComponent[id] = faceOfUnit.Count;
            faceOfUnit.Add(id);
            slopeOfUnit.Add(slope.GetValueOrDefault());
        }
        // A grouped unit's cell count sums all its member faces: faces of 10 and 15 cells in one
        // group give 25.
        int total = faceOfUnit.Count;
        long[] cellsOfUnit = new long[total];
        for (int id = 0; id < count; id++)
        {
            if (unitOfComponent[id] >= 0)
            {
                cellsOfUnit[unitOfComponent[id]] += cellsOf[id];
            }
        }

        // 結んだ根ごとに建物を振り、使える格子の数を足します。
        Dictionary<int, int> buildingOfRoot = [];
        int[] buildingOfUnit = new int[total];
        List<long> usableCellsOfBuilding = [];
        for (int unit = 0; unit < total; unit++)
        {
            // Buildings are numbered in the order their first unit appears, and usable cells sum
            // unit cells only, so faces without a slope add nothing.
            int root = Root(faceOfUnit[unit]);
            if (!buildingOfRoot.TryGetValue(root, out int building))
            {
                building = usableCellsOfBuilding.Count;
                buildingOfRoot[root] = building;
                usableCellsOfBuilding.Add(0L);
            }
            buildingOfUnit[unit] = building;
            usableCellsOfBuilding[building] += cellsOfUnit[unit];
        }

        int[] buildingOfFace = new int[count];
        (int Row, int Row2, int Column, int Column2)[] boxOfBuilding =
            new (int Row, int Row2, int Column, int Column2)[usableCellsOfBuilding.Count];
        Array.Fill(boxOfBuilding, (int.MaxValue, -1, int.MaxValue, -1));
        for (int id = 0; id < count; id++)
        {
            buildingOfFace[id] = -1;
            // Any face with cells whose set holds a unit gets that building and widens its box,
            // even without a slope; faces with no cells stay −1 even if they belong to a unit.
            if (cellsOf[id] != 0 && buildingOfRoot.TryGetValue(Root(id), out int building))
            {
                buildingOfFace[id] = building;
                (int Row, int Row2, int Column, int Column2) box = boxOfBuilding[building];
                boxOfBuilding[building] = (
                    Math.Min(box.Row, minRow[id]), Math.Max(box.Row2, maxRow[id]),
                    Math.Min(box.Column, minColumn[id]), Math.Max(box.Column2, maxColumn[id]));
            }
        }

        // 建物と層の組ごとに棚を振ります。層の無い面はそれぞれ別の棚になります。
        bool hasTiers = planes?.TierOfFace is not null;
        int[] stageOfUnit = new int[total];
        List<long> cellsOfStage = [];
        Dictionary<(int Building, int Tier), int> stageOf = [];
        for (int unit = 0; unit < total; unit++)
        {
            // The tier is read from the unit's first face only, and stages are numbered in order
            // of first use.
            int? tier = planes?.TierOf(faceOfUnit[unit]);
            if (tier.HasValue)
            {
                int value = tier.GetValueOrDefault();
                if (!stageOf.TryGetValue((buildingOfUnit[unit], value), out int stage))
                {
                    stageOf[(buildingOfUnit[unit], value)] = stage = cellsOfStage.Count;
                    cellsOfStage.Add(0L);
                }
                stageOfUnit[unit] = stage;
            }
            else
            {
                stageOfUnit[unit] = cellsOfStage.Count;
                cellsOfStage.Add(0L);
            }
            // A stage's cell count is the sum of its units' cells, which the share below uses when
            // tiers exist.
            cellsOfStage[stageOfUnit[unit]] += cellsOfUnit[unit];
        }
        // 建物の使える格子の数に対する割合です。層があるときは棚を通して割り振ります。
        double[] shareOfUnit = new double[total];
        for (int unit = 0; unit < total; unit++)
        {
            // The size is at least 1, so a building without usable cells cannot cause a division
            // by zero; without tiers, a 30-cell unit in a 120-cell building gets 0.25.
            long size = Math.Max(1L, usableCellsOfBuilding[buildingOfUnit[unit]]);
            shareOfUnit[unit] = hasTiers
                ? RoofFaces.StageShare(cellsOfUnit[unit], cellsOfStage[stageOfUnit[unit]], size)
                : (double)cellsOfUnit[unit] / size;
        }

        (int Row, int Row2, int Column, int Column2)[] boxOfFace = Enumerable.Range(0, count)
            .Select(face => (minRow[face], maxRow[face], minColumn[face], maxColumn[face]))
            .ToArray();
        // unitOfComponent becomes UnitOfFace, indexed by face id, with −1 for faces without a
        // slope.
        return new RoofFaceMap(
            unitOfComponent, buildingOfUnit, cellsOfUnit, slopeOfUnit.ToArray(),
            usableCellsOfBuilding.ToArray(), buildingOfFace, boxOfBuilding, cellsOf, boxOfFace,
            hasTiers, stageOfUnit, cellsOfStage.ToArray(), shareOfUnit);

        int Root(int face)
        {
            while (parent[face] != face)
            {
                // Path halving points each visited face at its grandparent, which shortens later
                // lookups.
                parent[face] = parent[parent[face]];
                face = parent[face];
            }
            return face;
        }

        void Union(int first, int second)
        {
            int left = Root(first);
            int right = Root(second);
            if (left != right)
            {
                // Putting the larger root under the smaller keeps each set's root at its lowest
                // face id, and buildings are keyed by that root.
                parent[Math.Max(left, right)] = Math.Min(left, right);
            }
        }
    }
}
