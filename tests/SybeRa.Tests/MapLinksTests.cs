using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public class MapLinksTests
{
    private static readonly LatLng Tokyo = new(35.681236, 139.767125);
    private static readonly PlaceInput AtTokyo = new(Tokyo, null);

    [Fact]
    public void Each_map_opens_at_the_place_and_a_wider_edge_zooms_out()
    {
        // A 500 m edge is used for all three links, so each map opens at a zoom that fits that
        // edge.
        var google = MapLinks.GoogleMapsUrl(AtTokyo, 500);
        var gsi = MapLinks.GsiMapsUrl(AtTokyo, 500);
        var hazard = MapLinks.HazardMapsUrl(AtTokyo, 500);

        // The links read back as the same place (MapUrlParser knows Google's @ and GSI's #z/lat/lng).
        Assert.Equal(Tokyo, MapUrlParser.Parse(google));
        Assert.Equal(Tokyo, MapUrlParser.Parse(gsi));
        Assert.StartsWith("https://www.google.com/maps/@35.681236,139.767125,", google);
        Assert.EndsWith("/data=!3m1!1e3", google);   // satellite, like the photo
        Assert.Contains("&base=ort", gsi);              // GSI's latest photos
        Assert.StartsWith("https://disaportal.gsi.go.jp/maps/?ll=35.681236,139.767125&z=", hazard);

        // A wider edge gives a smaller zoom number.
        Assert.True(MapLinks.Zoom(Tokyo, 100) > MapLinks.Zoom(Tokyo, 1930));
        Assert.InRange(MapLinks.Zoom(Tokyo, 1930), 5, 18);
        // A 1 m edge would need a zoom beyond the top level, so it is capped at 18.
        Assert.Equal(18, MapLinks.Zoom(Tokyo, 1));
    }

    [Fact]
    public void An_address_is_searched_on_Google_Maps_but_the_other_maps_need_coordinates()
    {
        // The "&" must reach Google percent-escaped, or it would end the query parameter early.
        var address = new PlaceInput(null, "東京都千代田区丸の内1 & 2");

        Assert.Equal("https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString("東京都千代田区丸の内1 & 2"),
            MapLinks.GoogleMapsUrl(address, 500));
        // Without coordinates the GSI and hazard links refuse the place rather than search for it.
        Assert.Throws<ArgumentException>(() => MapLinks.GsiMapsUrl(address, 500));
        Assert.Throws<ArgumentException>(() => MapLinks.HazardMapsUrl(address, 500));
    }

    [Fact]
    public void The_place_is_the_chosen_candidate_then_the_shown_photo_then_the_typed_text()
    {
        var photo = new LatLng(34.702485, 135.495951);

        // A chosen candidate wins even while the box still holds the text the photo was fetched
        // for.
        Assert.Equal(Tokyo, MapLinks.Resolve(Tokyo, "大阪駅", photo, "大阪駅")!.Center);
        // The box still holds what the photo was fetched for, or nothing: the photo's own centre.
        Assert.Equal(photo, MapLinks.Resolve(null, "大阪駅", photo, "大阪駅")!.Center);
        Assert.Equal(photo, MapLinks.Resolve(null, "  ", photo, "大阪駅")!.Center);
        // Something new typed: that, as an address or as coordinates.
        Assert.Equal("東京駅", MapLinks.Resolve(null, "東京駅", photo, "大阪駅")!.Address);
        Assert.Equal(Tokyo, MapLinks.Resolve(null, "35.681236, 139.767125", null, null)!.Center);
        Assert.Null(MapLinks.Resolve(null, "", null, null));
        // A link that yields no coordinates is refused, not searched as an address.
        Assert.Throws<FormatException>(() => MapLinks.Resolve(null, "https://example.com/somewhere", null, null));
    }

    [Fact]
    public async Task Google_Earth_needs_the_ground_height_or_opens_the_location_only()
    {
        // The height lookup answers 3.5, which appears as the "3.5a" altitude in the link.
        var flat = await MapLinks.ResolveEarthAsync(AtTokyo, null, 500, false, (_, _) => Task.FromResult<double?>(3.5));
        var tilted = await MapLinks.ResolveEarthAsync(AtTokyo, null, 500, true, (_, _) => Task.FromResult<double?>(3.5));
        var unknown = await MapLinks.ResolveEarthAsync(AtTokyo, null, 500, true, (_, _) => Task.FromResult<double?>(null));
        // A failing height lookup is not rethrown; the link falls back to the location only.
        var failed = await MapLinks.ResolveEarthAsync(AtTokyo, null, 500, false,
            (_, _) => Task.FromException<double?>(new HttpRequestException()));

        Assert.False(flat.LocationOnly);
        // The camera distance is rounded to whole metres; 0t is the flat view and 60t the tilted
        // one.
        Assert.Equal("https://earth.google.com/web/@35.681236,139.767125,3.5a,"
            + Math.Round(MapLinks.EarthDistanceM(500)) + "d,35y,0h,0t,0r", flat.Url);
        Assert.EndsWith(",60t,0r", tilted.Url);
        // With no ground height only the search link is given, and it is flagged as location only.
        Assert.Equal((("https://earth.google.com/web/search/35.681236,139.767125"), true), unknown);
        Assert.True(failed.LocationOnly);
    }
}
