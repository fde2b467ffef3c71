// Stand-in for the SybeRa server: the endpoints, following the protocol written at the top of Core's ServerClient.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SybeRa.Core;

namespace SybeRaServer;

/// <summary>失敗の応答 {code, message, billed}。</summary>
internal sealed class Refusal(int status, string code, string message) : Exception(message)
{
    public const string PlanUnassigned = "プランが割り当てられていません。管理者にプランの割り当てを依頼してください。";

    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>SybeRa サーバの代わり。答えはどれも要求から計算する(写真やタイルは描き、地名と海岸線は同梱の一覧から)。</summary>
public static class SybeRaServerApp
{
    public const string DefaultUrl = "http://localhost:8787";

    private static readonly int[] GsiYears = [1947, 1961, 1974, 1979, 1984, 1988, 1992, 2007, 2009, 2012, 2015, 2017, 2019, 2021, 2023];

    /// <summary>試験から使う: <paramref name="url"/>(ポート 0 なら空きポート)で起動し、アプリと端末の記録を返す。</summary>
    public static async Task<(WebApplication App, AccountStore Accounts)> StartAsync(string url = "http://127.0.0.1:0")
    {
        var accounts = new AccountStore();
        var app = Build(["--urls", url, "--Logging:LogLevel:Default=Warning"], accounts);
        await app.StartAsync();
        return (app, accounts);
    }

    public static WebApplication Build(string[] args, AccountStore accounts)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var app = builder.Build();
        var jobs = new ConcurrentDictionary<string, (string DeviceId, World.Frame Frame)>(StringComparer.Ordinal);

        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Refusal refusal)
            {
                context.Response.StatusCode = refusal.Status;
                await context.Response.WriteAsJsonAsync(new { code = refusal.Code, message = refusal.Message, billed = false });
            }
        });

        AccountStore.Device Device(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && accounts.Find(header[7..].Trim()) is { } device
                ? device
                : throw new Refusal(401, "device-token-invalid", "この PC のログインは無効です。もう一度ログインしてください。");
        }

        // 取得は払い済みの端末だけ
        AccountStore.Device Paid(HttpContext context)
        {
            var device = Device(context);
            return device.Paid ? device : throw new Refusal(403, "plan-unassigned", Refusal.PlanUnassigned);
        }

        app.MapPost("/device/register", async context =>
        {
            var body = await Body<RegisterBody>(context);
            var (token, status) = accounts.Register(body.Email ?? "", body.Password ?? "", body.MachineHash ?? "", body.DeviceName ?? "")
                ?? throw new Refusal(401, "invalid-credentials", "メールアドレスかパスワードが違います。");
            await context.Response.WriteAsJsonAsync(new JsonObject { ["deviceToken"] = token, ["device"] = status });
        });

        app.MapGet("/device/status", context => context.Response.WriteAsJsonAsync(accounts.Status(Device(context))));

        app.MapGet("/geocode", context =>
        {
            Device(context);
            var address = context.Request.Query["address"].ToString();
            if (address.Length > 200)
                throw new Refusal(400, "bad-request", "住所が長すぎます。");
            return context.Response.WriteAsJsonAsync(new
            {
                results = Places.Find(address).Select(place => new { label = place.Label, location = place.Location, precise = place.Precise }),
            });
        });

        app.MapPost("/photos", async context =>
        {
            var device = Paid(context);
            var body = await Body<PhotoBody>(context);
            var frame = PhotoFrame(body);
            if (!accounts.TryCount(device, out var used, out var limit))
                throw new Refusal(429, "monthly-cap", "今月の取得の上限に達しました。");
            var image = World.Photo(frame);
            byte[]? package = null;
            string? job = null;
            if (body.Heights)
            {
                package = World.Package(image, World.Heights(frame, false));
                job = "faces-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
                jobs[job] = (device.Id, frame);
            }
            var day = World.Hash(frame.Zone, (long)(frame.OriginE / 1000), (long)(frame.OriginN / 1000));
            await context.Response.WriteAsJsonAsync(Photo(body.Center, frame, "HIGH",
                new DateOnly(2019 + (int)(day % 6), 1, 1).AddDays((int)(day >> 8) % 365).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "代用のサーバが描いた写真", new { used, limit }, image, package,
                body.Heights ? null : RoofHeightAbsence.NotRequested, job));
        });

        app.MapPost("/gsi/photos", async context =>
        {
            Paid(context);
            var body = await Body<PhotoBody>(context);
            var frame = PhotoFrame(body);
            var years = Years(body.Center);
            var year = body.Layer == "latest" ? years[^1]
                : int.TryParse(body.Layer, NumberStyles.None, CultureInfo.InvariantCulture, out var asked) && years.Contains(asked) ? asked
                : throw new Refusal(404, "gsi-no-photo", "この場所にはその年度の写真がありません。");
            await context.Response.WriteAsJsonAsync(Photo(body.Center, frame, "GSI", $"{year}年度",
                "代用のサーバが描いた写真(国土地理院の写真の代わり)", null, World.Photo(frame, year < 1980), null,
                RoofHeightAbsence.NotRequested, null));
        });

        app.MapGet("/gsi/years", context =>
        {
            Device(context);
            return context.Response.WriteAsJsonAsync(new { years = Years(Point(context)) });
        });

        app.MapGet("/gsi/elevation", context =>
        {
            Device(context);
            var point = Point(context);
            return context.Response.WriteAsJsonAsync(new { elevationM = Math.Round(World.Ground(point.Lat, point.Lng), 1) });
        });

        app.MapGet("/roof-faces/{job}", context =>
        {
            var device = Device(context);
            if (!jobs.TryGetValue(context.Request.RouteValues["job"] as string ?? "", out var entry) || entry.DeviceId != device.Id)
                throw new Refusal(404, "faces-job-not-found", "屋根の面の処理が見つかりません。");
            return context.Response.WriteAsJsonAsync(new
            {
                status = "included",
                package = World.FacesPackage(World.Heights(entry.Frame, true)),
                progress = 1.0,
            });
        });

        app.MapPost("/hazard/tiles", async context =>
        {
            Paid(context);
            var body = await Body<HazardBody>(context);
            var range = TileRange(body.Range, 17);
            var layers = body.Layers ?? [];
            if (layers.Length is < 1 or > 11 || layers.Distinct().Count() != layers.Length
                || layers.Any(name => name.Length == 0 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')))
                throw new Refusal(400, "bad-request", "ハザードの層を確かめてください。");
            await context.Response.WriteAsJsonAsync(new
            {
                layers = layers.Select(name => new
                {
                    tileName = name,
                    tiles = Positions(range)
                        .Select(tile => (tile.X, tile.Y, Png: Tiles.Hazard(name, range.Z, tile.X, tile.Y)))
                        .Where(tile => tile.Png is not null)
                        .Select(tile => new { x = tile.X, y = tile.Y, png = tile.Png }),
                    prefTiles = Array.Empty<object>(),
                }),
            });
        });

        app.MapPost("/basemap/tiles", async context =>
        {
            Paid(context);
            var body = await Body<BasemapBody>(context);
            var range = TileRange(body.Range, 18);
            if (body.Layer is not ("seamlessphoto" or "pale"))
                throw new Refusal(400, "bad-request", "下に敷く地図の種類を確かめてください。");
            await context.Response.WriteAsJsonAsync(new
            {
                tiles = Positions(range).Select(tile => new
                {
                    x = tile.X, y = tile.Y, format = "png", data = Tiles.Basemap(body.Layer, range.Z, tile.X, tile.Y),
                }),
            });
        });

        app.MapPost("/coast/assess", async context =>
        {
            Paid(context);
            var body = await Body<CoastBody>(context);
            var origin = body.Origin;
            if (origin?.Points is not { } points
                || (origin.Kind == "point" ? points.Count != 1 : origin.Kind != "outline" || points.Count < 3)
                || points.Any(p => !CoastGeometry.ValidCoordinate(p))
                || body.HeightM is { } height && !(height >= 0 && double.IsFinite(height)))
                throw new Refusal(400, "bad-request", "海岸を調べる起点を確かめてください。");
            await context.Response.WriteAsJsonAsync(Coast.Assess(origin, body.HeightM));
        });

        app.MapFallback(() => { throw new Refusal(404, "not-found", "そのような呼び出しはありません。"); });
        return app;
    }

    /// <summary>写真の範囲。画素は 0.1〜1 m、半径は画素の 1000 倍まで。</summary>
    private static World.Frame PhotoFrame(PhotoBody body)
    {
        if (!(body.PixelSizeM is >= 0.1 and <= 1) || !(body.RadiusM > 0) || body.RadiusM > body.PixelSizeM * SolarRange.RadiusLimitFactor + 1e-6
            || !CoastGeometry.ValidCoordinate(body.Center))
            throw new Refusal(400, "request-range", "取得の範囲を確かめてください。");
        return World.Frame.Around(body.Center, body.RadiusM, body.PixelSizeM);
    }

    private static object Photo(LatLng center, World.Frame frame, string quality, string date, string attribution,
        object? usage, byte[] image, byte[]? package, string? heightsMissing, string? facesJob) => new
    {
        widthPx = frame.WidthPx,
        heightPx = frame.HeightPx,
        pixelSizeM = frame.PixelSizeM,
        gridConvergenceDeg = ShadowNorth.GridConvergenceDeg(center, frame.Zone),
        imageryQuality = quality,
        imageryDate = date,
        attribution,
        center,
        originEastingM = frame.OriginE,
        originNorthingM = frame.OriginN,
        utmZone = frame.Zone,
        usage,
        image = package is null ? image : null,
        package,
        heightsMissing,
        facesJob,
    };

    /// <summary>国土地理院の写真がある年度。近い場所(約 5 km の升目)は同じ年度を持つ。最新の年度はどこにもある。</summary>
    private static int[] Years(LatLng point) =>
        GsiYears.Where(year => year == GsiYears[^1]
            || World.Hash((long)Math.Floor(point.Lat * 20), (long)Math.Floor(point.Lng * 20), year) % 3 != 0).ToArray();

    private static HazardTileRange TileRange(RangeBody? range, int maxZoom)
    {
        if (range is not { } r || r.Z < 2 || r.Z > maxZoom || r.XMin < 0 || r.YMin < 0 || r.XMax < r.XMin || r.YMax < r.YMin
            || r.XMax >= 1 << r.Z || r.YMax >= 1 << r.Z || ((long)r.XMax - r.XMin + 1) * ((long)r.YMax - r.YMin + 1) > 25)
            throw new Refusal(400, "request-range", "タイルの範囲を確かめてください。");
        return new HazardTileRange(r.Z, r.XMin, r.YMin, r.XMax, r.YMax);
    }

    private static IEnumerable<(int X, int Y)> Positions(HazardTileRange range) =>
        from y in Enumerable.Range(range.YMin, range.YMax - range.YMin + 1)
        from x in Enumerable.Range(range.XMin, range.XMax - range.XMin + 1)
        select (x, y);

    private static LatLng Point(HttpContext context) =>
        double.TryParse(context.Request.Query["lat"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
        && double.TryParse(context.Request.Query["lng"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng)
        && new LatLng(lat, lng) is var point && CoastGeometry.ValidCoordinate(point)
            ? point
            : throw new Refusal(400, "bad-request", "緯度・経度を確かめてください。");

    private static async Task<T> Body<T>(HttpContext context) where T : class
    {
        try
        {
            return await context.Request.ReadFromJsonAsync<T>(JsonSerializerOptions.Web) ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new Refusal(400, "bad-request", "要求の形が正しくありません。");
        }
    }

    private sealed record RegisterBody(string? Email, string? Password, string? MachineHash, string? DeviceName);

    private sealed record PhotoBody(LatLng Center, double RadiusM, double PixelSizeM, bool Heights, string? Layer);

    private sealed record RangeBody(int Z, int XMin, int YMin, int XMax, int YMax);

    private sealed record HazardBody(string[]? Layers, RangeBody? Range);

    private sealed record BasemapBody(string? Layer, RangeBody? Range);

    private sealed record CoastBody(CoastOrigin? Origin, double? HeightM);
}
