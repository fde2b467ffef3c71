using System.Globalization;
using System.Text.Json;

namespace SybeRa.Core;

/// <summary>
/// 写真を取りに行くときの条件(中心座標・画素の大きさ・半径・ずれ・出どころ・レイヤー)です。
/// </summary>
public readonly record struct TileRequest(
    LatLng Center,
    double PixelSizeM,
    double RadiusM,
    TileOffset Offset,
    ImagerySource Source = ImagerySource.Google,
    string Layer = "latest")
{
    /// <summary>同じ場所とみなす中心どうしの距離の上限(メートル)です。</summary>
    public const double SamePlaceToleranceM = 1d;

    /// <summary>条件がすべて同じで、中心が<see cref="SamePlaceToleranceM"/>以内なら同じ場所とみなします。</summary>
    public bool SamePlace(TileRequest other) =>
        Source == other.Source
        && Layer == other.Layer
        && Math.Abs(PixelSizeM - other.PixelSizeM) < 1e-9
        && Math.Abs(RadiusM - other.RadiusM) < 1e-6
        && Math.Abs(Offset.EastM - other.Offset.EastM) < 1e-6
        && Math.Abs(Offset.NorthM - other.Offset.NorthM) < 1e-6
        && DistanceM(Center, other.Center) <= SamePlaceToleranceM;

    /// <summary>二点間のおおよその距離(メートル)です。</summary>
    public static double DistanceM(LatLng a, LatLng b)
    {
        double north = (a.Lat - b.Lat) * 111320d;
        double east = (a.Lng - b.Lng) * 111320d * Math.Cos((a.Lat + b.Lat) / 2d * Math.PI / 180d);
        return Math.Sqrt(north * north + east * east);
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture,
        $"取得の要求(中心 {Center}・半径 {RadiusM:0.#} m・1 画素 {PixelSizeM * 100d:0.#} cm)");
}

/// <summary>
/// ハードディスクに止めておいた写真です。取りに行った条件ともらった日時を持ち、
/// 同じ場所・同じ条件の要求にはこの写真を使います。
/// </summary>
/// <param name="Id">覚えた写真の数字です。</param>
/// <param name="Request">その写真を取りに行った条件です。</param>
/// <param name="FetchedAt">もらった日時です。</param>
/// <param name="WidthPx">写真の横幅(画素数)です。</param>
/// <param name="HeightPx">写真の高さ(画素数)です。</param>
/// <param name="PixelSizeM">一画素の大きさ(メートル)です。</param>
/// <param name="OriginEastingM">画像の左上のUTM東距(メートル)です。</param>
/// <param name="OriginNorthingM">画像の左上のUTM北距(メートル)です。</param>
/// <param name="UtmZone">UTMの帯の番号です。</param>
/// <param name="ImageryQuality">撮れた品質の印です。</param>
/// <param name="Bytes">写真の大きさ(バイト)です。</param>
public sealed record CachedTile(
    string Id,
    TileRequest Request,
    DateTimeOffset FetchedAt,
    int WidthPx,
    int HeightPx,
    double PixelSizeM,
    double? OriginEastingM,
    double? OriginNorthingM,
    int? UtmZone,
    string ImageryQuality,
    long Bytes)
{
    /// <summary>使えなくなる日時です。</summary>
    public DateTimeOffset ExpiresAt => FetchedAt + PhotoCache.Lifetime;

    public override string ToString() => $"覚えた写真 {Id}";
}
