/*
 * Holds a grid of heights stored as shorts in 10 cm units, row by row from north to south, and
 * maps UTM positions or offsets from the image's top-left corner to a cell index. Every lookup
 * ends in Cell, which floors the fractional column and row and rejects non-finite or out-of-grid
 * input. CellAt also needs both origin values and, when Visible is set, a point inside one of its
 * boxes. The pixel lookups skip both of those checks. Per-cell slope, height and elevation use the
 * roof plane's value when Slopes gives the cell a face and Planes returns a value for it;
 * otherwise they fall back to the raw slope, grid or elevation table.
 */
using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// 読み込んだ範囲について、マス目ごとの高さを値の小さい整数で表したもの
/// </summary>
/// <param name="OriginEastingM">左上の UTM 東座標 m。この範囲に基準座標が無いときは <c>null</c></param>
/// <param name="OriginNorthingM">左上の UTM 北座標 m。<see cref="OriginEastingM"/> と向きを揃えて読む</param>
/// <param name="UtmZone">起点の測地系に現れる UTM ゾーン番号。無ければ <c>null</c></param>
/// <param name="CellSizeM">1 マスの一辺。m</param>
/// <param name="Columns">東へのマスの数</param>
/// <param name="Rows">北へのマスの数</param>
/// <param name="Values">
/// 高さ、10 cm を単位に整数にしたもの。行ごとに北から南へ並ぶ。
/// 測れないところは <see cref="NoData"/> とする
/// </param>
/// <param name="LowQuality">
/// 質が低い航空写真に基づく段階のマスを含むとき <c>true</c>
/// </param>
/// <param name="ImageryQuality">
/// この表を起こした画像のキャプション
/// </param>
/// <param name="Visible">
/// 画像が見えている範囲。<c>null</c> なら範囲で刈らない。
/// 複数の矩形のどれかに入れば見えているとみなす
/// </param>
/// <param name="Slopes">
/// 屋根の勾配。家屋の範囲を読み取ったときに添え、無ければ <c>null</c>
/// </param>
/// <param name="Planes">
/// 屋根の面ごとの平面
/// </param>
public sealed partial record HeightTable(
    double? OriginEastingM,
    double? OriginNorthingM,
    int? UtmZone,
    double CellSizeM,
    int Columns,
    int Rows,
    short[] Values,
    bool LowQuality,
    string ImageryQuality,
    IReadOnlyList<UtmBox>? Visible = null,
    RoofSlopeTable? Slopes = null,
    ElevationTable? Elevation = null,
    RoofPlaneTable? Planes = null,
    string? SlopesMissing = null,
    string? FacesJob = null,
    DateTimeOffset? FacesFetchedAt = null)
{
    internal string? ExportAlignment { get; init; }

    /// <summary>10 cm を単位とする</summary>
    public const double UnitM = 0.1;

    /// <summary>測れないマスの値</summary>
    public const short NoData = -32768;

    /// <summary>これより低いマスは屋根とみない</summary>
    public const double RoofMinHeightM = 2.5;

    /// <summary>
    /// Reads the raw grid value and not the plane-adjusted HeightOf. It returns null without an
    /// origin, outside Visible, outside the grid, or on a NoData cell.
    /// </summary>
    public double? HeightAt(double eastingM, double northingM)
        => CellAt(eastingM, northingM) is { } cell ? Height(cell) : null;

    /// <summary>
    /// 座標の位置の屋根の勾配
    /// </summary>
    public RoofSlope? SlopeAt(double eastingM, double northingM)
        => CellAt(eastingM, northingM) is { } cell ? SlopeOf(cell) : null;

    /// <summary>
    /// 画像の左上を原点に、西から <paramref name="eastFromLeftM"/>・
    /// 北から <paramref name="southFromTopM"/> の位置の斜度。範囲を持たない表でもマスは引ける
    /// </summary>
    public RoofSlope? SlopeAtPixel(double eastFromLeftM, double southFromTopM)
        => this.Cell(eastFromLeftM / CellSizeM, southFromTopM / CellSizeM) is { } cell ? SlopeOf(cell) : null;

    /// <summary>面の高さへ調整した後の斜度。無ければ図から読んだ斜度</summary>
    internal RoofSlope? SlopeOf(int cell)
    {
        // The group slope is used only when the cell has a face and Planes returns a slope for
        // that face. Otherwise the result is the cell's own slope from Slopes.
        if (Slopes?.FaceAt(cell) is { } face && Planes?.GroupSlope(face) is { } grouped) return grouped;
        return Slopes?.At(cell);
    }

    /// <summary>面の斜度。群れの斜度があればそれ</summary>
    internal RoofSlope? SlopeOfFace(int face)
    {
        RoofSlopeTable? slopes = Slopes;
        // Casting to uint folds the negative check into the upper bound check: a face of -1
        // becomes a huge value and fails.
        RoofSlope? local = slopes != null && (uint)face < (uint)slopes.ById.Count ? slopes.ById[face] : null;
        if (local is null) return null;
        // The face's own slope only gates the result: if it is null, the group slope is never
        // consulted.
        return Planes?.GroupSlope(face) ?? local;
    }

    /// <summary>面の高さへ調整したマスの標高。無ければ図から読んだ高さ</summary>
    internal double? HeightOf(int cell)
    {
        // A NoData cell returns null before any plane adjustment is tried.
        if (Height(cell) is not { } baseline) return null;
        return Slopes?.FaceAt(cell) is { } face && Planes?.HeightAboveGround(face, cell) is { } refined
            ? refined
            : baseline;
    }

    internal double? ElevationOf(int cell)
    {
        // Without an Elevation table, or with no value at this cell, the result is null even if a
        // plane would have one.
        if (Elevation?.At(cell) is not { } baseline) return null;
        return Slopes?.FaceAt(cell) is { } face && Planes?.ElevationAt(face, cell) is { } refined ? refined : baseline;
    }

    /// <summary>地盤を指定したときは標高が、そうでなければ高さがあるマスか</summary>
    internal bool HasMeasurement(int cell, bool groundSpecified)
        => groundSpecified ? Elevation?.At(cell) is not null : HasHeight(cell);

    /// <summary>
    /// When groundSpecified is true, this gives the plane-adjusted elevation; otherwise it gives
    /// the plane-adjusted height. Cells without a measurement yield null.
    /// </summary>
    internal double? MeasurementValue(int cell, bool groundSpecified)
        => HasMeasurement(cell, groundSpecified) ? groundSpecified ? ElevationOf(cell) : HeightOf(cell) : null;

    /// <summary>標高の表がある位置なら、地盤から数えた値</summary>
    public double? ElevationAt(double eastingM, double northingM)
        => CellAt(eastingM, northingM) is { } cell ? Elevation?.At(cell) : null;

    /// <summary>
    /// Unlike ElevationAt, this needs no origin and ignores Visible.
    /// </summary>
    public double? ElevationAtPixel(double eastFromLeftM, double southFromTopM)
        => this.Cell(eastFromLeftM / CellSizeM, southFromTopM / CellSizeM) is { } cell ? Elevation?.At(cell) : null;

    /// <summary>
    /// 面が割り当てられたマスか、屋根とみる高さ以上のマスを屋根とみる
    /// </summary>
    internal bool IsRoof(int cell)
    {
        RoofSlopeTable? slopes = Slopes;
        // A face id of 0 or more means the cell belongs to a face. Cells beyond FaceIds fall
        // through to the height test, so a stored 25 (2.5 m) already counts as a roof.
        if (slopes is not null && (uint)cell < (uint)slopes.FaceIds.Length && slopes.FaceIds[cell] >= 0) return true;
        return Height(cell) is { } value && value >= RoofMinHeightM;
    }

    /// <summary>マスの面が歪んだ面か</summary>
    internal bool WarpedAt(int cell)
    {
        RoofSlopeTable? slopes = Slopes;
        // This is false when Planes is null or the index is outside FaceIds.
        return slopes is not null && (uint)cell < (uint)slopes.FaceIds.Length && Planes?.IsWarped(slopes.FaceIds[cell]) == true;
    }

    internal int? CellAtPosition(double eastingM, double northingM) => CellAt(eastingM, northingM);

    /// <summary>
    /// 画像の左上を原点に、西から <paramref name="eastFromLeftM"/>・
    /// 北から <paramref name="southFromTopM"/> の位置のマス。SVGの座標から引くのに使う
    /// </summary>
    internal int? CellAtPixel(double eastFromLeftM, double southFromTopM)
        => this.Cell(eastFromLeftM / CellSizeM, southFromTopM / CellSizeM);

    private int? CellAt(double eastingM, double northingM)
    {
        if (OriginEastingM is not { } east || OriginNorthingM is not { } north) return null;
        // A Visible list that is not null but empty rejects every position.
        if (Visible is not null && !InVisible(Visible, eastingM, northingM)) return null;
        // Rows count southward, so the northing is subtracted from the origin. For example, an
        // origin northing of 1000, a cell size of 0.5 and a northing of 998.7 give row 2.6, which
        // floors to row 2.
        return this.Cell((eastingM - east) / CellSizeM, (north - northingM) / CellSizeM);
    }

    private static bool InVisible(IReadOnlyList<UtmBox> boxes, double eastingM, double northingM)
    {
        for (var index = 0; index < boxes.Count; index++)
            if (boxes[index].Contains(eastingM, northingM)) return true;
        return false;
    }

    /// <summary>
    /// There is no bounds check here, so the caller must pass an index below Values.Length.
    /// </summary>
    internal bool HasHeight(int cell) => Values[cell] != NoData;

    /// <summary>
    /// With an existing Visible, every own box is intersected with every new box and the empty
    /// results are dropped. If nothing overlaps, Visible becomes empty and all UTM lookups return
    /// null.
    /// </summary>
    public HeightTable LimitTo(IReadOnlyList<UtmBox> boxes) => this with
    {
        Visible = (Visible is null
            ? boxes
            : Visible.SelectMany(own => boxes.Select(own.Intersect)))
            .Where(box => !box.IsEmpty).ToArray(),
    };

    /// <summary>
    /// 画像の左上を原点に、西から <paramref name="eastFromLeftM"/>・
    /// 北から <paramref name="southFromTopM"/> の位置の高さ。SVGの座標から引くのに使う
    /// </summary>
    public double? HeightAtPixel(double eastFromLeftM, double southFromTopM)
        => this.Cell(eastFromLeftM / CellSizeM, southFromTopM / CellSizeM) is { } cell ? Height(cell) : null;

    private double? Height(int cell)
    {
        var value = Values[cell];
        // For example, a stored 123 becomes 12.3 m.
        return value == NoData ? null : value * UnitM;
    }

    private int? Cell(double column, double row)
    {
        // This catches NaN or infinity, such as results from dividing by a zero CellSizeM.
        if (!double.IsFinite(column) || !double.IsFinite(row)) return null;

        var c = Math.Floor(column);
        var r = Math.Floor(row);
        // Flooring before the range check makes -0.3 become -1, which is rejected instead of
        // truncating to column 0. For example, column 2.7 and row 1.2 with 10 columns give cell
        // 12.
        if (c < 0.0 || r < 0.0 || c >= Columns || r >= Rows) return null;
        return (int)r * Columns + (int)c;
    }

    /// <summary>
    /// The invariant culture keeps a period as the decimal separator in the cell size.
    /// </summary>
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"高さの表 {Columns} × {Rows}(1 マス {CellSizeM:0.###} m)");
}
