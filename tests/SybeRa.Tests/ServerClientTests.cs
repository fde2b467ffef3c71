using System.Net;
using System.Net.Sockets;
using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

// ServerClient against the server stand-in, started in-process on a free loopback port.
public sealed class ServerClientTests : IAsyncLifetime
{
    /// <summary>
    /// Used both as a fetch target and as the exact point the geocode test expects back.
    /// </summary>
    static readonly LatLng Tokyo = new(35.681236, 139.767125);

    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before every test, so the null-forgiving
    /// default is never read.
    /// </summary>
    ServerStandIn _server = null!;

    public async Task InitializeAsync() => _server = await ServerStandIn.StartAsync();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Every registration uses the same email and machine name; only the paid flag changes, and the
    /// sign-in test reads that email back from the status.
    /// </summary>
    Task<(ServerClient Client, DeviceRegistration Registration)> RegisterAsync(bool paid) =>
        _server.RegisterAsync("user@example.co.jp", "machine-1", paid);

    /// <summary>
    /// Assert.ThrowsAsync demands exactly ServerException, not a subclass, and returns it so
    /// callers can check its fields.
    /// </summary>
    static async Task<ServerException> Refused(Func<Task> call) => await Assert.ThrowsAsync<ServerException>(call);

    [Fact]
    public async Task SignIn_RegistersUnpaidDevices_AndRefusesTheirFetches()
    {
        // A client with no token source and an empty password is refused by the server with 401.
        var noPassword = await Refused(() => new ServerClient(_server.Http, _server.Url).RegisterDeviceAsync("user@example.co.jp", "", "m", "PC"));
        Assert.Equal(("invalid-credentials", 401), (noPassword.Code, noPassword.StatusCode));

        var (client, registration) = await RegisterAsync(paid: false);
        var status = await client.GetDeviceStatusAsync();
        Assert.Equal((false, "plan-unassigned", "user@example.co.jp"), (status.CanFetch, status.DenyCode, status.UserEmail));
        Assert.Equal(registration.Device.DeviceId, status.DeviceId);

        var refused = await Refused(() => client.FetchImageAsync(Tokyo, SolarRange.Choices[0]));
        // A plan refusal is a 403 that reports the fetch as not billed.
        Assert.Equal(("plan-unassigned", 403, false), (refused.Code, refused.StatusCode, refused.MayHaveBeenBilled));

        var unknown = await Refused(() => new ServerClient(_server.Http, _server.Url, () => "no-such-token", null, null).GetDeviceStatusAsync());
        Assert.Equal(("device-token-invalid", 401), (unknown.Code, unknown.StatusCode));
        // Without a token source the call fails before any request, hence status 0.
        var loggedOut = await Refused(() => new ServerClient(_server.Http, _server.Url).GetDeviceStatusAsync());
        Assert.Equal(("not-logged-in", 0), (loggedOut.Code, loggedOut.StatusCode));
    }

    [Fact]
    public void Settings_WithoutFiles_UseTheReleasedServer_AndOnlyALoopbackOverrideMovesThem()
    {
        // The GUID-named folder is never created, so Load finds no file and falls back to
        // defaults.
        var empty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        var released = PluginSettings.Load(empty, null);
        Assert.Equal((new Uri(PluginSettings.DefaultServerUrl), new Uri(PluginSettings.DefaultUserPageUrl)),
            (released.ServerUrl, released.UserPageUrl));
        Assert.False(released.ServerUrl.IsLoopback);
        // A loopback override replaces the server URL.
        Assert.Equal(_server.Url, PluginSettings.Load(empty, _server.Url.ToString()).ServerUrl);
        // A non-loopback override is ignored entirely: the result equals the released settings.
        Assert.Equal(released, PluginSettings.Load(empty, "http://sybera.example"));
    }

    [Fact]
    public async Task Client_RefusesPlainHttpElsewhere_AndReportsAClosedPortAsUnreachable()
    {
        // Plain HTTP to a non-loopback host is refused before any connection, with status 0.
        var insecure = await Refused(() => new ServerClient(_server.Http, new Uri("http://sybera.example"), () => "t", null, null).GetDeviceStatusAsync());
        Assert.Equal(("insecure-server", 0), (insecure.Code, insecure.StatusCode));

        // Binding port 0 lets the OS pick a free port; stopping the listener leaves that port
        // closed for the connect below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var unreachable = await Refused(() => new ServerClient(_server.Http, new Uri($"http://127.0.0.1:{port}"), () => "t", null, null).GetDeviceStatusAsync());
        Assert.Equal(("unreachable", 0, false), (unreachable.Code, unreachable.StatusCode, unreachable.MayHaveBeenBilled));
    }

    [Fact]
    public async Task PaidFetch_ReturnsTheRequestedFrame_WithHeights_AndFacesLater()
    {
        var (client, _) = await RegisterAsync(paid: true);
        client.RequestRoofHeights = true;
        var stages = new List<FetchStageKind>();

        // 100 m square at 10 cm a pixel.
        var image = await client.FetchTileAsync(Tokyo, new SolarRange(100, 0.1), default, default, new SyncProgress(stage => stages.Add(stage.Kind)));

        var (east, north, zone) = Utm.FromLatLng(Tokyo.Lat, Tokyo.Lng);
        // 100 m at 0.1 m a pixel gives 1000 pixels on each side.
        Assert.Equal((1000, 1000, zone), (image.WidthPx, image.HeightPx, image.UtmZone));
        // The origin is the top-left corner: 50 m west and 50 m north of the centre, within one
        // pixel.
        Assert.InRange(image.OriginEastingM!.Value - (east - 50), -0.1, 0.1);
        Assert.InRange(image.OriginNorthingM!.Value - (north + 50), -0.1, 0.1);
        Assert.Equal(new UsageCount(1, 100), image.Usage);
        // Distinct keeps first-seen order, so each stage must first appear in this order.
        Assert.Equal(new[] { FetchStageKind.WaitingForResponse, FetchStageKind.Receiving, FetchStageKind.Opening }, stages.Distinct());

        var table = Assert.Single(image.Heights!);
        // The height grid shares the image origin and has 200 cells across 100 m, so 0.5 m a cell.
        Assert.Equal((image.OriginEastingM, image.OriginNorthingM, 200, 200), (table.OriginEastingM, table.OriginNorthingM, table.Columns, table.Rows));
        Assert.Contains(table.Values, value => value * HeightTable.UnitM >= HeightTable.RoofMinHeightM);
        // Faces are not in the first reply; they are fetched by a second call on the same table.
        Assert.True(RoofFacesContinuation.IsPending(table));

        var reply = await client.FetchRoofFacesAsync(table, default);
        Assert.Equal("included", reply.Status);
        var faced = RoofHeightPackage.AddFaces(reply.Package!, table);
        Assert.NotNull(faced.Slopes);
        Assert.NotNull(faced.Planes);

        // A copy with an unknown faces job gets a 404 from the server.
        var gone = await Refused(() => client.FetchRoofFacesAsync(table with { FacesJob = "faces-unknown" }, default));
        Assert.Equal(("faces-job-not-found", 404), (gone.Code, gone.StatusCode));
    }

    [Fact]
    public async Task Geocode_FindsShippedPlacesOnly()
    {
        var (client, _) = await RegisterAsync(paid: false);

        // Assert.Single fails unless exactly one place matches.
        var hit = Assert.Single(await client.GeocodeAsync("東京駅"));
        Assert.True(hit.Precise);
        Assert.Equal(Tokyo, hit.Location);
        Assert.Empty(await client.GeocodeAsync("存在しない町"));
    }

    [Fact]
    public async Task HazardAndBaseMapTiles_CoverTheRequestedRange()
    {
        var (client, _) = await RegisterAsync(paid: true);
        var status = await client.GetDeviceStatusAsync();
        var (east, north, zone) = Utm.FromLatLng(35.6, 139.8);
        // The offsets put the area's corner 1 km west and 1 km north of the point.
        var placement = new HazardPhotoPlacement(zone, east - 1000, 2000, 0, north + 1000, 0, -2000);
        var plan = HazardTilePlanner.AtZoom(placement, [HazardCatalog.Get("flood-l2")], 12);

        var layer = Assert.Single(await client.FetchHazardTilesAsync(plan, status));
        Assert.NotEmpty(layer.Tiles);
        // Every returned tile key must lie inside the planned range.
        Assert.All(layer.Tiles.Keys, key => Assert.True(plan.Range.Contains(key.x, key.y)));

        var basemap = await client.FetchBasemapTilesAsync("pale", plan.Range, status, default);
        // The base map returns one tile for each cell of the range.
        Assert.Equal(plan.Range.Count, basemap.Count);
    }

    [Fact]
    public async Task Coast_MeasuresFromTheShippedShoreline()
    {
        var (client, _) = await RegisterAsync(paid: true);
        var status = await client.GetDeviceStatusAsync();

        // About 100 m north of a shoreline vertex at Yokohama port, 20 m high: within 200 m, so it applies.
        var port = await client.AssessCoastAsync(new CoastOrigin("point", [new LatLng(35.4529, 139.645)]), 20, status);
        Assert.InRange(port.Coast.DistanceM, 1, 200);
        Assert.Equal(port.Coast.DistanceM, port.Roughness.Shoreline.DistanceM);
        // The 20 m height is passed along with a point inside 200 m of the shore.
        Assert.Equal(("applies", "within_500"), (port.Roughness.Result, port.Roughness.Reason));

        // Kyoto has no sea within 500 m.
        var kyoto = await client.AssessCoastAsync(new CoastOrigin("point", [new LatLng(34.985849, 135.758767)]), null, status);
        Assert.Equal(("not_applies", "no_shoreline_within_500"), (kyoto.Roughness.Result, kyoto.Roughness.Reason));
        // The authority lookup still answers where no shoreline applies.
        Assert.Equal("26106", kyoto.Authority.Municipality.Code);
    }

    // Progress<T> posts to the thread pool; this one records in order.
    sealed class SyncProgress(Action<FetchStage> report) : IProgress<FetchStage>
    {
        /// <summary>
        /// Calls the callback on the reporting thread, so stages are recorded in the order
        /// reported.
        /// </summary>
        public void Report(FetchStage value) => report(value);
    }
}
