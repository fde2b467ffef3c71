// Stand-in for the SybeRa server: geocoding and municipalities from the small place list shipped beside it (places.json).
using System.Text.Json;
using SybeRa.Core;

namespace SybeRaServer;

internal sealed record Place(
    string Name, string Label, double Lat, double Lng, bool Precise, string Code, string Prefecture, string Municipality)
{
    public LatLng Location => new(Lat, Lng);
}

/// <summary>同梱の地名の一覧。住所の検索と、海岸の調べの市区町村に使う。</summary>
internal static class Places
{
    public static IReadOnlyList<Place> All { get; } = Load();

    /// <summary>文字が地名の一部か、地名を含むものを返す。無ければ空。</summary>
    public static IReadOnlyList<Place> Find(string address)
    {
        var text = address.Replace(" ", "").Replace("\u3000", "");
        return text.Length == 0
            ? []
            : All.Where(place => place.Label.Contains(text, StringComparison.Ordinal)
                || text.Contains(place.Name, StringComparison.Ordinal)).ToArray();
    }

    /// <summary>
    /// いちばん近い地名を市区町村とし、境までの距離は 2 番目に近い地名との垂直二等分線までとする。
    /// </summary>
    public static (Place Place, double BoundaryDistanceM) Municipality(LatLng point)
    {
        var sorted = All.OrderBy(place => Geo.Distance(point, place.Location)).ToArray();
        var (nearest, second) = (sorted[0], sorted[1]);
        var d1 = Geo.Distance(point, nearest.Location);
        var d2 = Geo.Distance(point, second.Location);
        var apart = Geo.Distance(nearest.Location, second.Location);
        return (nearest, apart > 0 ? Math.Max(0, (d2 * d2 - d1 * d1) / (2 * apart)) : 0);
    }

    private static Place[] Load()
    {
        using var stream = typeof(Places).Assembly.GetManifestResourceStream("places.json")
            ?? throw new InvalidOperationException("places.json is missing.");
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("places").Deserialize<Place[]>(JsonSerializerOptions.Web)!;
    }
}

/// <summary>小さな範囲で使う平面の近似(緯度・経度と m)。</summary>
internal static class Geo
{
    public static (double X, double Y) ToLocal(LatLng origin, LatLng point) =>
        ((point.Lng - origin.Lng) * Math.Cos(origin.Lat * Math.PI / 180) * 111320, (point.Lat - origin.Lat) * 110574);

    public static LatLng FromLocal(LatLng origin, double x, double y) =>
        new(origin.Lat + y / 110574, origin.Lng + x / (Math.Cos(origin.Lat * Math.PI / 180) * 111320));

    public static double Distance(LatLng a, LatLng b)
    {
        var (x, y) = ToLocal(a, b);
        return Math.Sqrt(x * x + y * y);
    }
}
