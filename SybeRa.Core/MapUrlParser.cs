using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SybeRa.Core;

/// <summary>
/// Reads a location out of a pasted map link or typed "lat,lng" text.
/// Google Maps (<c>!3d…!4d…</c> place pins, <c>q=</c>/<c>query=</c>/<c>ll=</c>, <c>@lat,lng,zoom</c>)
/// and GSI Maps (<c>#zoom/lat/lng</c>) links are understood; anything else is a <see cref="FormatException"/>.
/// </summary>
public static class MapUrlParser
{
    private const string Number = @"(-?\d+(?:\.\d+)?)";

    /// <summary>Typed coordinates: two numbers and a comma (an ideographic comma counts too).</summary>
    private static readonly Regex Plain = new(
        $@"^\s*{Number}\s*,\s*{Number}\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Link forms, most precise first: a place pin is the place itself, a query names a
    /// point, while <c>@</c> is only where the map view was centred.
    /// </summary>
    private static readonly Regex[] Links =
    {
        new($@"!3d{Number}!4d{Number}", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new($@"[?&](?:q|query|ll)=(?:loc:)?{Number}\s*,\s*{Number}(?![\d.])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
        new($@"@{Number},{Number}(?![\d.])", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new($@"#\d+(?:\.\d+)?/{Number}/{Number}(?![\d.])", RegexOptions.Compiled | RegexOptions.CultureInvariant),
    };

    /// <summary>The location in <paramref name="input"/>; throws <see cref="FormatException"/> when there is none.</summary>
    public static LatLng Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new FormatException(UiText.Get("MapUrlParser.Text001"));
        }

        // Full-width digits and commas typed with a Japanese IME read as plain ones.
        var text = input.Normalize(NormalizationForm.FormKC).Replace('\u3001', ',').Trim();

        var plain = Plain.Match(text);
        if (plain.Success)
        {
            return Checked(plain);
        }

        // Percent-escapes and '+' for spaces, as browsers write query strings.
        var decoded = Uri.UnescapeDataString(text.Replace('+', ' '));

        foreach (var link in Links)
        {
            var match = link.Match(decoded);
            if (match.Success)
            {
                return Checked(match);
            }
        }

        throw new FormatException(UiText.Get("MapUrlParser.Text001"));
    }

    private static LatLng Checked(Match match)
    {
        var lat = double.Parse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        var lng = double.Parse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (lat is < -90 or > 90 || lng is < -180 or > 180)
        {
            throw new FormatException(UiText.Get("MapUrlParser.Text002"));
        }

        return new LatLng(lat, lng);
    }
}
