/*
 * Holds the records that describe one photo set: a point on the image, the original capture and
 * the photos added later. Range finds the matching choice by edge length, pixel size (within 1e-9)
 * and tile count. A GSI capture only matches with a 0.5 m pixel and one tile, and when nothing
 * matches the result is FirstOrDefault's default.
 */
using System.Globalization;

namespace SybeRa.Core;

public readonly record struct ImagePoint(double X, double Y)
{
    /// <summary>
    /// "0.#" keeps at most one decimal, and the invariant culture keeps the dot as separator:
    /// (12.34, 5) prints as "(12.3, 5)".
    /// </summary>
    public override string ToString() => $"({X.ToString("0.#", CultureInfo.InvariantCulture)}, {Y.ToString("0.#", CultureInfo.InvariantCulture)})";
}

/// <summary>
/// もとの取得(中心・縁の長さ・画素の大きさ・枚数・写真の数字の並び・出どころ・レイヤー)です。
/// </summary>
public sealed record PhotoSetBase(
    LatLng Center,
    int EdgeMeters,
    double PixelSizeM,
    int Tiles,
    IReadOnlyList<string> TileIds,
    ImagerySource Source = ImagerySource.Google,
    string Layer = "latest")
{
    /// <summary>この取得に合う取得範囲の選択肢です(GSIは 0.5 m・1 枚のときだけ合います)。</summary>
    public SolarRange Range => Source == ImagerySource.Gsi
        ? ImagerySelection.GsiRanges.FirstOrDefault(choice => choice.EdgeMeters == EdgeMeters && PixelSizeM == 0.5 && Tiles == 1)
        : SolarRange.Choices.FirstOrDefault(choice => choice.EdgeMeters == EdgeMeters
            && Math.Abs(choice.PixelSizeM - PixelSizeM) < 1e-9
            && choice.Tiles == Tiles);

    /// <summary>
    /// The count shown is TileIds.Count, not the Tiles field.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"もとの取得 {EdgeMeters} m 四方・{TileIds.Count} 枚");
}

/// <summary>後から足した写真の数字の並びと、置く範囲(<see cref="Canvas"/>)です。</summary>
public sealed record PhotoSetFill(
    IReadOnlyList<string> TileIds,
    PixelRect? Canvas)
{
    public override string ToString() => $"足した写真 {TileIds.Count} 枚";
}
