/*
 * Holds a precomputed roof-seam map for a list of height tables: which cells were absorbed into
 * which donor face, the joined face units, grouped building keys, per-face weights and absorb
 * rectangles. RoofSeamJoin.Compute builds it. Each result is cached against the identity of the
 * tables list, either synchronously through For or in the background through PrepareAsync, and
 * Ready polls for it. While a background computation is running, For returns Empty instead of
 * blocking. The lookups bounds-check their indexes and fall back to null or to the key itself.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SybeRa.Core;

/// <summary>
/// 屋根継ぎ目で消されたマスの対応表（1枚のメッシュを作る前に算出する）＋つないだ面の索引.
/// 取り込まれたマスの点の座標は面を決めたときの平面の値ではなく、吸収先マスの当てはめ平面の
/// 高さで作り直す。だからこの表には座標ではなく吸収先のマスだけを記録する。
/// </summary>
internal sealed class RoofSeamMap
{
    /// <summary>
    /// Packs a (table, face) pair into one int as table * 32768 + face. For example, table 2, face
    /// 5 becomes 65541, which unpacks as 65541 / 32768 = 2 and 65541 % 32768 = 5. The pair
    /// round-trips only for faces 0 to 32767.
    /// </summary>
    internal const int FaceSpan = 32768;

    /// <summary>
    /// One entry per table, indexed by cell through DonorOf. A negative value means the cell was
    /// not absorbed, and a null row means the table is not covered.
    /// </summary>
    private readonly RoofSeamDonors?[] _donors;
    /// <summary>
    /// One row per table, indexed by unit number in UnitOf. Both rows and entries may be null.
    /// </summary>
    private readonly RoofSeamUnit?[][] _units;
    /// <summary>建物キー＝高さ帯インデックス＋建物の番号.</summary>
    private readonly RoofBuildingKey[][] _buildings;
    /// <summary>
    /// Maps a canonical building key to all of its member keys. A key that is absent counts as its
    /// own only member.
    /// </summary>
    private readonly Dictionary<RoofBuildingKey, RoofBuildingKey[]> _buildingMembers;
    /// <summary>面ごとの取り分.</summary>
    private readonly double[][] _weights;
    /// <summary>(吸収先, 材料面) ごとの取り込む矩形.</summary>
    private readonly Dictionary<(int Owner, int Donor), (int C0, int R0, int C1, int R1)> _absorbBoxes;
    /// <summary>
    /// Packed donor codes taken from the absorb-box keys, so IsDonor is a set lookup instead of a
    /// scan over the boxes.
    /// </summary>
    private readonly HashSet<int> _donorCodes;

    internal RoofSeamMap(
        RoofSeamDonors?[] donors,
        RoofSeamUnit?[][] units,
        RoofBuildingKey[][] buildings,
        Dictionary<RoofBuildingKey, RoofBuildingKey[]> buildingMembers,
        double[][] weights,
        Dictionary<(int, int), (int, int, int, int)> absorbBoxes,
        int absorbedCells,
        IReadOnlyList<RoofSeamUnit> joined,
        IReadOnlyList<RoofSeamSource> sources)
    {
        _donors = donors;
        _units = units;
        _buildings = buildings;
        _buildingMembers = buildingMembers;
        _weights = weights;
        _absorbBoxes = absorbBoxes;
        // Item2 is the Donor half of the (Owner, Donor) key.
        _donorCodes = new HashSet<int>(absorbBoxes.Keys.Select(key => key.Item2));
        AbsorbedCells = absorbedCells;
        Units = joined;
        Sources = sources;
        // Donors, weights and absorb boxes are not consulted here; only the absorbed count, the
        // joined units and the building groups decide emptiness.
        IsEmpty = absorbedCells == 0 && joined.Count == 0 && buildingMembers.Count == 0;
    }

    /// <summary>対応関係なしの表（計算に失敗したとき・入力がないとき）.</summary>
    private static RoofSeamMap Unconnected(string? failureType = null) => new(
        [], [], [], new Dictionary<RoofBuildingKey, RoofBuildingKey[]>(),
        [], new Dictionary<(int, int), (int, int, int, int)>(),
        0, [], [])
    { FailureType = failureType };

    /// <summary>計算に失敗したときの型名.失敗を再試行しないために記録する（無効値にはしない）.</summary>
    public string? FailureType { get; private init; }
    /// <summary>対応関係のない表.</summary>
    public bool IsEmpty { get; }
    /// <summary>取り込まれたマス数.</summary>
    public int AbsorbedCells { get; }
    /// <summary>つないだ面の組.</summary>
    public IReadOnlyList<RoofSeamUnit> Units { get; }
    /// <summary>現在の材料対応.</summary>
    public IReadOnlyList<RoofSeamSource> Sources { get; }

    /// <summary>
    /// Keyed weakly by the identity of the tables list, so an entry dies with its list. A different
    /// list with equal contents is computed again.
    /// </summary>
    private static readonly ConditionalWeakTable<object, RoofSeamMap> Cache = new();
    /// <summary>
    /// In-flight background tasks, guarded together with Cache by Gate.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Task<RoofSeamMap>> Pending = new();
    private static readonly object Gate = new();
    /// <summary>取り込み・つなぎ組みのない空の表.</summary>
    public static RoofSeamMap Empty { get; } = Unconnected();

    /// <summary>
    /// 加工済みの m 標高から導き、結果を表に載せて再利用する.
    /// 裏で計算中の標高表には待たずに空の表を返す.
    /// </summary>
    public static RoofSeamMap For(IReadOnlyList<HeightTable> tables)
    {
        // Fewer than two tables gets the shared Empty, and nothing is cached.
        if (tables is null || tables.Count < 2) return Empty;
        // Lock-free fast path; the check is repeated under the lock.
        if (Cache.TryGetValue(tables, out var cached)) return cached;

        lock (Gate)
        {
            if (Cache.TryGetValue(tables, out cached)) return cached;
            // A background computation is already running, so Empty is returned uncached and the
            // caller does not wait. Later calls can then pick up the real result.
            if (Pending.TryGetValue(tables, out _)) return Empty;
        }

        // Computed outside the lock so other lookups are not held up. Two concurrent For calls may
        // therefore both compute.
        var computed = ComputeSafely(tables);

        lock (Gate)
        {
            // Another thread may have stored a result in the meantime. That first result is kept
            // so every caller shares one instance, and the check also matters because
            // ConditionalWeakTable.Add throws on an existing key.
            if (Cache.TryGetValue(tables, out cached)) return cached;
            Cache.Add(tables, computed);
            return computed;
        }
    }

    /// <summary>
    /// 初回の描画・識別・稜線の処理に先立って、重い対応表をあらかじめ作る.
    /// <para>
    /// 大きな標高表では取り込みの計算が重く、初回の描画のたびに始めると画面が返らない。
    /// 計算中は <see cref="Ready"/> が null を返し、計算し終えた表を引き受ける。
    /// 同じ標高表について並行して始めた計算は共有する。
    /// </para>
    /// </summary>
    public static Task<RoofSeamMap> PrepareAsync(IReadOnlyList<HeightTable> tables)
    {
        if (tables is null || tables.Count < 2) return Task.FromResult(Empty);

        lock (Gate)
        {
            if (Cache.TryGetValue(tables, out var cached)) return Task.FromResult(cached);
            // Concurrent requests for the same list share one task.
            if (Pending.TryGetValue(tables, out var pending)) return pending;

            var task = Task.Run(() =>
            {
                // Starts as Empty so the finally block still has something to store if
                // ComputeSafely throws one of the exceptions it does not catch.
                var computed = Empty;
                try
                {
                    computed = ComputeSafely(tables, background: true);
                }
                finally
                {
                    lock (Gate)
                    {
                        // AddOrUpdate because For may already have added a result for this list.
                        // Removing from Pending under the same lock means no reader sees the list
                        // in neither table.
                        Cache.AddOrUpdate(tables, computed);
                        Pending.Remove(tables);
                    }
                }
                return computed;
            });
            // This Add runs while Gate is held, and the task's finally must take Gate before it
            // removes the entry, so the removal can never run before the Add.
            Pending.Add(tables, task);
            return task;
        }
    }

    /// <summary>計算済みの表を取り出す.まだ無ければ null.</summary>
    public static RoofSeamMap? Ready(IReadOnlyList<HeightTable> tables)
    {
        // Short lists report Empty instead of null, so callers never wait on them.
        if (tables is null || tables.Count < 2) return Empty;
        return Cache.TryGetValue(tables, out var ready) ? ready : null;
    }

    /// <summary>裏での計算の直前に呼ばれるテスト用フック.通常は何もしない.</summary>
    internal static Action<IReadOnlyList<HeightTable>>? BackgroundHook { get; set; }

    /// <summary>重い計算の失敗を再試行しない。失敗は Unconnected として表に記録する.</summary>
    private static RoofSeamMap ComputeSafely(IReadOnlyList<HeightTable> tables, bool background = false)
    {
        try
        {
            if (background) BackgroundHook?.Invoke(tables);
            return RoofSeamJoin.Compute(tables);
        }
        catch (Exception failure)
            when (failure is not StackOverflowException
                  && failure is not AccessViolationException)
        {
            // FullName can be null, in which case the plain Name is used.
            var failureType = failure.GetType().FullName ?? failure.GetType().Name;
            try
            {
                Trace.TraceError("屋根の継ぎ目の計算に失敗しました。例外={0}", failureType);
            }
            catch (Exception traceFailure)
                when (traceFailure is not StackOverflowException
                      && traceFailure is not AccessViolationException)
            {
                // 記録できなくても失敗記録は保つ。
            }
            // The failure comes back as an ordinary map, so For and PrepareAsync cache it and the
            // same list is not computed again.
            return Unconnected(failureType);
        }
    }

    /// <summary>(表, マス) の材料面.消されていないマスは null.</summary>
    public (int Table, int Face)? DonorOf(int table, int cell)
    {
        if (table < 0 || table >= _donors.Length || _donors[table] is not { } donors) return null;
        var donor = donors[cell];
        // Negative means not absorbed; any other value is unpacked into (table, face).
        return donor < 0 ? null : (donor / FaceSpan, donor % FaceSpan);
    }

    /// <summary>標高表ごとの材料面表.対象外の表・範囲外は null.</summary>
    public RoofSeamDonors? DonorsOf(int table) =>
        table >= 0 && table < _donors.Length ? _donors[table] : null;

    /// <summary>つないだ面（無ければ null）.</summary>
    public RoofSeamUnit? UnitOf(int table, int unit) =>
        table >= 0 && table < _units.Length && _units[table] is { } row && unit >= 0 && unit < row.Length
            ? row[unit]
            : null;

    /// <summary>つないだ面の代表面（離れて置かれた面はそのまま）.</summary>
    public RoofFaceKey Canonical(RoofFaceKey key) => UnitOf(key.Table, key.Unit)?.Key ?? key;

    /// <summary>
    /// 代表面を作る元々の面.識別IDは代表面一つにしか無いので、たどるときはここで全部を拾う。
    /// 離れて置かれた面と、つなぐ候補から外れた面は元のときと同じ一件。
    /// </summary>
    public IReadOnlyList<RoofFaceKey> MembersOf(RoofFaceKey key) =>
        UnitOf(key.Table, key.Unit)?.Members ?? [key];

    /// <summary>建物の代表キー（無ければそのまま）.高さ帯インデックス＋建物の番号.</summary>
    public RoofBuildingKey Canonical(RoofBuildingKey key) =>
        key.Table >= 0 && key.Table < _buildings.Length
            && _buildings[key.Table] is { } row
            && key.Building >= 0 && key.Building < row.Length
            ? row[key.Building]
            : key;

    /// <summary>代表キーに属する建物のキー（無ければ自身）.</summary>
    public IReadOnlyList<RoofBuildingKey> MembersOf(RoofBuildingKey canonical) =>
        _buildingMembers.TryGetValue(canonical, out var members) ? members : [canonical];

    /// <summary>(表, 屋根面) の取り分.範囲外は null.</summary>
    public double? WeightOf(int table, int face)
    {
        if (table < 0 || table >= _weights.Length || _weights[table] is not { } weights
            || face < 0 || face >= weights.Length)
            return null;
        return weights[face];
    }

    /// <summary>
    /// Packs the pair the same way as FaceSpan and tests the set.
    /// </summary>
    public bool IsDonor(int table, int face) => _donorCodes.Contains(table * FaceSpan + face);

    /// <summary>
    /// Order follows the HashSet and is not defined.
    /// </summary>
    public IEnumerable<(int Table, int Face)> Donors =>
        _donorCodes.Select(code => (code / FaceSpan, code % FaceSpan));

    public IEnumerable<(int DonorTable, int DonorFace, int C0, int R0, int C1, int R1)> AbsorbedIn(int owner)
    {
        // Scans every absorb box on each call and unpacks the donor code for each box owned by
        // owner.
        foreach (var pair in _absorbBoxes)
            if (pair.Key.Owner == owner)
                yield return (pair.Key.Donor / FaceSpan, pair.Key.Donor % FaceSpan,
                    pair.Value.C0, pair.Value.R0, pair.Value.C1, pair.Value.R1);
    }

    /// <summary>対応表で描かれるときの材料面.吸収されたマスは吸収先の面、それ以外は自身の面.面が無ければ null.</summary>
    public (int Table, int Face)? SourceOf(IReadOnlyList<HeightTable> tables, int table, int cell) =>
        DonorOf(table, cell)
        ?? (tables[table].Slopes?.FaceAt(cell) is { } face ? (table, face) : null);

    /// <summary>材料面の当てはめ平面の、表 table のマス cell での高さ.</summary>
    public static double? PlaneElevation(IReadOnlyList<HeightTable> tables, (int Table, int Face) source, int table, int cell)
    {
        var sourceTable = tables[source.Table];
        if (sourceTable.Planes is not { } sourcePlanes) return null;
        // Same table: the plane is evaluated directly at the cell.
        if (source.Table == table) return sourcePlanes.ElevationAt(source.Face, cell);
        var target = tables[table];
        if (target.OriginEastingM is not { } targetEasting || target.OriginNorthingM is not { } targetNorthing ||
            sourceTable.OriginEastingM is not { } sourceEasting || sourceTable.OriginNorthingM is not { } sourceNorthing ||
            target.Columns <= 0 || cell < 0) return null;
        // Cells are row-major. With 100 columns, cell 253 is row 2, column 53.
        var row = cell / target.Columns;
        var col = cell - row * target.Columns;
        // Offset east from the source origin to the target cell centre. With a target origin of
        // 1000, column 53, a cell size of 0.5 and a source origin of 1010, it is 1000 + 26.75 −
        // 1010 = 16.75.
        var easting = targetEasting + (col + 0.5) * target.CellSizeM - sourceEasting;
        // Rows run southward from the origin's northing, so the cell centre is targetNorthing −
        // (row + 0.5) × size. The offset is measured south from the source origin.
        var northing = sourceNorthing - (targetNorthing - (row + 0.5) * target.CellSizeM);
        return sourcePlanes.ElevationAtOffset(source.Face, easting, northing);
    }

    /// <summary>材料面の地盤高.つないだ組に属すればその組の値、そうでなければ面の値に基準高を足した値.</summary>
    public double? GroundOf(IReadOnlyList<HeightTable> tables, (int Table, int Face) source)
    {
        var planes = tables[source.Table].Planes;
        // The face index is checked against ByFace, and a null face entry also gives null.
        if (planes is null || source.Face < 0 || source.Face >= planes.ByFace.Count ||
            planes.ByFace[source.Face] is not { } face) return null;
        // A joined unit's ground height takes precedence over the face's own.
        if (JoinedOf(tables, source) is { } joined) return joined.GroundM;
        // The face's ground is relative to the planes' BaseM.
        return face.GroundM is { } local ? planes.BaseM + local : null;
    }
    public RoofSeamUnit? JoinedOf(IReadOnlyList<HeightTable> tables, (int Table, int Face) source)
    {
        if (Units.Count == 0 || tables[source.Table].Slopes is null) return null;
        // RoofFaceMap gives the unit index for each face of this table, which UnitOf then
        // resolves.
        var unitOfFace = RoofFaceMap.For(tables[source.Table]).UnitOfFace;
        if (source.Face < 0 || source.Face >= unitOfFace.Length) return null;
        return UnitOf(source.Table, unitOfFace[source.Face]);
    }

    public override string ToString() => $"継ぎ目の対応(取り込み {AbsorbedCells} マス・つないだ組 {Units.Count} 個)";
}
