/*
 * Holds per-cell roof data on a grid where each cell is a flat row-major index. Cells map to face
 * ids with slopes, to stored heights as integer steps above a base, and to a fitted plane per face
 * whose heights are relative to BaseM. Row numbers grow southward and column numbers grow
 * eastward. Out-of-range cells or faces give null instead of throwing.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SybeRa.Core;

internal sealed record RoofFaceExportInfo(string Reason, int? FitCells, double? RmsM);

public sealed record RoofSlopeTable(short[] FaceIds, IReadOnlyList<RoofSlope?> ById)
{
    internal IReadOnlyList<RoofFaceExportInfo>? ExportInfo { get; init; }

    /// <summary>どの面でもない印。</summary>
    public const short NoFace = -1;

    /// <summary><paramref name="cell"/> を含む面、無ければ null。</summary>
    internal int? FaceAt(int cell)
    {
        // A cell outside FaceIds has no face.
        if (cell < 0 || cell >= FaceIds.Length) return null;
        int id = FaceIds[cell];
        // Unlike At, this reports a face id only when that face has a slope, so NoFace (-1), ids
        // past ById and faces without a slope all give null.
        return id >= 0 && id < ById.Count && ById[id].HasValue ? id : null;
    }

    public RoofSlope? At(int cell)
    {
        if (cell < 0 || cell >= FaceIds.Length) return null;
        int id = FaceIds[cell];
        return id >= 0 && id < ById.Count ? ById[id] : null;
    }

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"勾配の表(面 {ById.Count(slope => slope.HasValue)} 個)");
}

public sealed record ElevationTable(double BaseM, short[] Values)
{
    /// <summary><paramref name="cell"/> の高さ [m]。値が無いところ (short.MinValue) は null。</summary>
    public double? At(int cell)
    {
        if (cell < 0 || cell >= Values.Length) return null;
        short v = Values[cell];
        // Values are whole steps of HeightTable.UnitM above BaseM, and short.MinValue is the only
        // marker for a missing height.
        return v == short.MinValue ? null : BaseM + v * HeightTable.UnitM;
    }

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"元の高さの表(基準 {BaseM:0.#} m)");
}

/// <summary>
/// ZM is the plane's height at the grid's north-west corner, and GroundM is compared against
/// heights on the same relative scale. Group indexes Groups, where a negative value means no group.
/// </summary>
public readonly record struct RoofPlane(
    double DzdE, double DzdN, double ZM, double? GroundM, int Group);

public sealed record RoofPlaneTable(
    double BaseM, double CellSizeM, int Columns,
    IReadOnlyList<RoofPlane?> ByFace, IReadOnlyList<RoofSlope> Groups,
    IReadOnlyList<int>? WarpedFaces = null, IReadOnlyList<int>? TierOfFace = null)
{
    internal IReadOnlyList<double?>? ExportGroupAreas { get; init; }

    /// <summary>面 <paramref name="face"/> の段、分割していなければ null。</summary>
    internal int? TierOf(int face) =>
        TierOfFace is { } tiers && face >= 0 && face < tiers.Count && tiers[face] >= 0
            ? tiers[face] : null;

    /// <summary>
    /// A null WarpedFaces list means no face is warped; otherwise this is a linear search of the
    /// list.
    /// </summary>
    public bool IsWarped(int face) => face >= 0 && WarpedFaces?.Contains(face) == true;

    public RoofSlope? GroupSlope(int face) =>
        Plane(face) is { } plane && plane.Group >= 0 && plane.Group < Groups.Count
            ? Groups[plane.Group] : null;

    /// <summary><paramref name="cell"/> の高さ [m]。面が無いところは null。</summary>
    public double? ElevationAt(int face, int cell) => Relative(face, cell) is { } h ? BaseM + h : null;

    /// <summary>面の平面上で、東へ <paramref name="eastM"/>・南へ <paramref name="southM"/> の位置の高さ [m]。</summary>
    internal double? ElevationAtOffset(int face, double eastM, double southM) =>
        Plane(face) is { } plane
            ? BaseM + plane.ZM + plane.DzdE * eastM - plane.DzdN * southM
            : null;

    /// <summary>
    /// <paramref name="cell"/> の地面からの高さ [m]。0.1 m 単位に丸め、負なら 0。
    /// 面か地面の高さが無ければ null。
    /// </summary>
    public double? HeightAboveGround(int face, int cell)
    {
        if (Relative(face, cell) is not { } relative ||
            Plane(face)?.GroundM is not { } ground) return null;
        // Subtracting in decimal avoids binary residue before rounding. For example, 5.25 − 2.0 =
        // 3.25 rounds away from zero to 3.3, and −0.04 rounds to 0.0 and then stays 0.
        decimal above = (decimal)relative - (decimal)ground;
        return (double)Math.Max(0m, Math.Round(above, 1, MidpointRounding.AwayFromZero));
    }

    /// <summary>面 <paramref name="face"/> の、与えられた勾配群への割り当て。</summary>
    internal int? GroupOf(int face) =>
        Plane(face) is { Group: >= 0 and var group } && group < Groups.Count ? group : null;

    private RoofPlane? Plane(int face) =>
        face >= 0 && face < ByFace.Count ? ByFace[face] : null;

    private double? Relative(int face, int cell)
    {
        // A Columns of zero or less would make the row/column split divide by zero, so such tables
        // give null.
        if (Plane(face) is not { } plane || cell < 0 || Columns <= 0) return null;
        // For example, with Columns 10, cell 23 is row 2, column 3. With CellSizeM 0.5, the cell's
        // centre then sits 1.75 m east and 1.25 m south of the corner.
        int row = cell / Columns, column = cell % Columns;
        return plane.ZM + plane.DzdE * (column + 0.5) * CellSizeM
                        - plane.DzdN * (row + 0.5) * CellSizeM;
    }

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"面の平面の表(面 {ByFace.Count(plane => plane.HasValue)} 個・組 {Groups.Count} 個)");
}
