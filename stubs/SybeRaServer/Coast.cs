// Stand-in for the SybeRa server: coast distance and wind-roughness answer from the shoreline shipped beside it (shoreline.json).
using System.Text.Json;
using SybeRa.Core;

namespace SybeRaServer;

/// <summary>
/// 起点(点か外形)から同梱の海岸線までの最短距離と、そこから決まる地表面粗度の区分 II の当否。
/// 500 m 以内に海岸線があれば当たる。ただし高さ 13 m 以下、または 200 m を超えて高さ 31 m 以下は当たらない。
/// </summary>
internal static class Coast
{
    private static readonly (string Title, string DataDate, LatLng[][] Lines) Shoreline = Load();

    public static CoastAssessment Assess(CoastOrigin origin, double? heightM)
    {
        var anchor = origin.Points[0];
        var shape = origin.Points.Select(point => Geo.ToLocal(anchor, point)).ToArray();
        // 外形は閉じた辺の列、点はその 1 点
        ((double X, double Y) A, (double X, double Y) B)[] edges = origin.Kind == "point"
            ? [(shape[0], shape[0])]
            : shape.Select((point, index) => (point, shape[(index + 1) % shape.Length])).ToArray();
        var best = (Distance: double.MaxValue, From: (0.0, 0.0), To: (0.0, 0.0));
        foreach (var line in Shoreline.Lines)
        {
            var local = line.Select(point => Geo.ToLocal(anchor, point)).ToArray();
            for (var i = 0; i + 1 < local.Length; i++)
                foreach (var edge in edges)
                {
                    var pair = Closest(edge.A, edge.B, local[i], local[i + 1]);
                    if (pair.Distance < best.Distance)
                        best = pair;
                }
        }

        var from = Geo.FromLocal(anchor, best.From.Item1, best.From.Item2);
        var to = Geo.FromLocal(anchor, best.To.Item1, best.To.Item2);
        var azimuth = (Math.Atan2(best.To.Item1 - best.From.Item1, best.To.Item2 - best.From.Item2) * 180 / Math.PI + 360) % 360;
        var touches = best.Distance < 0.5;
        var distance = Math.Round(best.Distance, 1);
        var shore = new CoastShoreline("sea", "", distance, from, to, azimuth, null, 1500) { Touches = touches };
        var (place, boundary) = Places.Municipality(origin.Points.Count == 1 ? anchor : Centre(origin.Points));
        return new CoastAssessment(
            new CoastDistance(distance, from, to, azimuth, touches),
            Roughness(shore, heightM),
            new CoastAuthority(new CoastMunicipality(place.Code, place.Municipality, place.Prefecture, Math.Round(boundary)), []),
            [new CoastSource("stand-in-shoreline", Shoreline.Title, "SybeRa server stand-in", "stand-in data",
                "http://localhost:8787/", Shoreline.DataDate, "")],
            ["代用のサーバが手描きの海岸線から求めた値です。"]);
    }

    private static CoastRoughness Roughness(CoastShoreline shore, double? heightM)
    {
        if (shore.DistanceM > 500)
            return new CoastRoughness(shore, null, heightM, "not_applies", "no_shoreline_within_500", []);
        var far = shore.DistanceM > 200;
        string Outcome(double height) => height <= 13 || far && height <= 31 ? "not_applies" : "applies";
        if (heightM is { } height)
        {
            var reason = height <= 13 ? "height_13_or_less" : far && height <= 31 ? "over_200_and_height_31_or_less" : "within_500";
            return new CoastRoughness(shore, null, height, Outcome(height), reason, []);
        }
        return new CoastRoughness(shore, null, null, "depends_on_height", "within_500",
        [
            new CoastHeightCase("13 m 以下", Outcome(13)),
            new CoastHeightCase("13 m を超え 31 m 以下", Outcome(31)),
            new CoastHeightCase("31 m を超える", Outcome(32)),
        ]);
    }

    /// <summary>2 つの線分のいちばん近い点の組。交われば距離 0。</summary>
    private static (double Distance, (double, double) From, (double, double) To) Closest(
        (double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        if (Crossing(a, b, c, d) is { } cross)
            return (0, cross, cross);
        var candidates = new[]
        {
            (From: a, To: OnSegment(a, c, d)), (From: b, To: OnSegment(b, c, d)),
            (From: OnSegment(c, a, b), To: c), (From: OnSegment(d, a, b), To: d),
        };
        var best = candidates.MinBy(pair => Length(pair.From, pair.To));
        return (Length(best.From, best.To), best.From, best.To);
    }

    private static (double X, double Y) OnSegment((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        var (dx, dy) = (b.X - a.X, b.Y - a.Y);
        var squared = dx * dx + dy * dy;
        var t = squared == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / squared, 0, 1);
        return (a.X + t * dx, a.Y + t * dy);
    }

    private static (double, double)? Crossing((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        var denominator = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
        if (denominator == 0)
            return null;
        var t = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / denominator;
        var u = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / denominator;
        return t is >= 0 and <= 1 && u is >= 0 and <= 1 ? (a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)) : null;
    }

    private static double Length((double X, double Y) a, (double X, double Y) b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    private static LatLng Centre(IReadOnlyList<LatLng> points) => new(points.Average(p => p.Lat), points.Average(p => p.Lng));

    private static (string, string, LatLng[][]) Load()
    {
        using var stream = typeof(Coast).Assembly.GetManifestResourceStream("shoreline.json")
            ?? throw new InvalidOperationException("shoreline.json is missing.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        return (root.GetProperty("title").GetString()!, root.GetProperty("dataDate").GetString()!,
            root.GetProperty("lines").EnumerateArray()
                .Select(line => line.GetProperty("points").EnumerateArray()
                    .Select(point => new LatLng(point[0].GetDouble(), point[1].GetDouble())).ToArray())
                .ToArray());
    }
}
