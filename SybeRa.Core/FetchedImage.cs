namespace SybeRa.Core;

/// <summary>
/// サーバから受け取る航空写真と、その地理参照・範囲・高さの情報。
/// </summary>
public sealed record FetchedImage(
    byte[] ImageBytes,
    int WidthPx,
    int HeightPx,
    double PixelSizeM,
    double GridConvergenceDeg,
    string ImageryQuality,
    string ImageryDate,
    string Attribution,
    LatLng Center,
    UsageCount? Usage = null,
    double? OriginEastingM = null,
    double? OriginNorthingM = null,
    int? UtmZone = null,
    IReadOnlyList<PixelRect>? Coverage = null,
    FillLattice? Lattice = null,
    IReadOnlyList<HeightTable>? Heights = null,
    string HeightsMissing = "not-requested",
    string? CacheId = null,
    ImagerySource Source = ImagerySource.Google,
    string Layer = "latest")
{
    /// <summary>取得した時刻。</summary>
    public DateTimeOffset? FetchedAt { get; init; }

    /// <summary>レポートの識別行で使う 1 行表記(画像本体は出さない)。</summary>
    public override string ToString() => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"航空写真 {WidthPx} × {HeightPx} 画素(中心 {Center})");
}
