using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// Links that open the current place in an outside map: Google Maps, Google Earth (flat or
/// tilted), GSI Maps on its latest photos, and the GSI hazard-map portal. Google Maps also
/// searches a typed address; the others need coordinates.
/// </summary>
public static class MapLinks
{
    /// <summary>Map window width, in screen pixels, that the place's edge should fill.</summary>
    public const int ViewPixels = 800;

    /// <summary>Google Earth's field of view, degrees.</summary>
    public const double EarthFieldOfViewDeg = 35;

    /// <summary>Google Earth's tilt for the 3D view, degrees from straight down.</summary>
    public const double EarthTiltDeg = 60;

    /// <summary>
    /// The place a map link opens: a chosen candidate; else the shown photo while the box is
    /// empty or still holds what the photo was fetched for; else what the box holds. Null
    /// when there is nothing to open. A box that holds no readable place throws
    /// <see cref="FormatException"/>.
    /// </summary>
    public static PlaceInput? Resolve(LatLng? location, string text, LatLng? imageCenter, string? imageInput)
    {
        if (location is { } chosen) return new PlaceInput(chosen, null);
        if (imageCenter is { } center && (string.IsNullOrWhiteSpace(text) || text == imageInput))
            return new PlaceInput(center, null);
        return string.IsNullOrWhiteSpace(text) ? null : PlaceInput.Classify(text);
    }

    /// <summary>Google Maps: the satellite view over the coordinates, or a search for the address.</summary>
    public static string GoogleMapsUrl(PlaceInput target, double edgeM)
    {
        if (target.Center is not { } center)
            return "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(target.Address ?? "");
        var range = Math.Max(100, Math.Round(edgeM * 1.5));
        return Invariant($"https://www.google.com/maps/@{center.Lat:0.######},{center.Lng:0.######},{range:0}m/data=!3m1!1e3");
    }

    /// <summary>GSI Maps on its latest aerial photos.</summary>
    public static string GsiMapsUrl(PlaceInput target, double edgeM)
    {
        var center = CenterOf(target);
        return Invariant($"https://maps.gsi.go.jp/#{Zoom(center, edgeM)}/{center.Lat:0.######}/{center.Lng:0.######}/&base=ort");
    }

    /// <summary>The GSI hazard-map portal on its pale base map.</summary>
    public static string HazardMapsUrl(PlaceInput target, double edgeM)
    {
        var center = CenterOf(target);
        return Invariant($"https://disaportal.gsi.go.jp/maps/?ll={center.Lat:0.######},{center.Lng:0.######}&z={Zoom(center, edgeM)}&base=pale");
    }

    /// <summary>
    /// Google Earth looking at the place from a distance that shows the edge, straight down or
    /// tilted for 3D. The view needs the ground's height: read from the shown photo when the
    /// place is its centre, else asked of <paramref name="elevation"/>. Without a height only
    /// the location opens (<c>LocationOnly</c>).
    /// </summary>
    public static async Task<(string Url, bool LocationOnly)> ResolveEarthAsync(PlaceInput target, FetchedImage? image,
        double edgeM, bool threeD, Func<LatLng, CancellationToken, Task<double?>> elevation,
        CancellationToken token = default)
    {
        var center = CenterOf(target);
        double? ground = null;
        if (image is not null && image.Center == center
            && RoofHeights.ReadGround(image, image.WidthPx / 2.0, image.HeightPx / 2.0) is { Kind: GroundReadingKind.Ok } reading)
            ground = reading.ElevationM;
        if (ground is null)
        {
            try { ground = await elevation(center, token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException) { ground = null; }
        }
        if (ground is not { } height || !double.IsFinite(height))
            return (Invariant($"https://earth.google.com/web/search/{center.Lat:0.######},{center.Lng:0.######}"), true);
        var distance = EarthDistanceM(edgeM);
        var tilt = threeD ? EarthTiltDeg : 0;
        return (Invariant(
            $"https://earth.google.com/web/@{center.Lat:0.######},{center.Lng:0.######},{height:0.#}a,{distance:0}d,{EarthFieldOfViewDeg:0}y,0h,{tilt:0}t,0r"),
            false);
    }

    /// <summary>The camera distance at which the field of view spans the edge.</summary>
    public static double EarthDistanceM(double edgeM) =>
        Math.Max(50, edgeM / (2 * Math.Tan(EarthFieldOfViewDeg / 2 * Math.PI / 180)));

    /// <summary>
    /// The web-map zoom at which the edge fills <see cref="ViewPixels"/>, between 5 and 18.
    /// </summary>
    public static int Zoom(LatLng center, double edgeM)
    {
        var metresPerPixelAtZoom0 = 156543.03392 * Math.Cos(center.Lat * Math.PI / 180);
        var zoom = Math.Floor(Math.Log2(metresPerPixelAtZoom0 * ViewPixels / Math.Max(1, edgeM)));
        return (int)Math.Clamp(double.IsFinite(zoom) ? zoom : 18, 5, 18);
    }

    private static LatLng CenterOf(PlaceInput target) =>
        target.Center ?? throw new ArgumentException(null, nameof(target));

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
