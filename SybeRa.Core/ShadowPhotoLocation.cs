/*
 * Reads a latitude and longitude from an image file name of the fixed solar_ form after dropping
 * any directory part, and returns null when the name, the numbers or their ranges do not fit.
 */
namespace SybeRa.Core;

using System.Globalization;
using System.Text.RegularExpressions;

public static class ShadowPhotoLocation
{
    /// <summary>
    /// Each coordinate needs exactly six decimals, and a four-hex-digit tail follows; the png or
    /// jpg extension is optional and its case is ignored.
    /// </summary>
    private static readonly Regex NamePattern = new(
        @"\Asolar_(-?[0-9]+\.[0-9]{6})_(-?[0-9]+\.[0-9]{6})_[0-9a-fA-F]{4}(?:\.(?i:png|jpg))?\z",
        RegexOptions.CultureInvariant);

    public static LatLng? Parse(string? nameOrPath)
    {
        if (string.IsNullOrEmpty(nameOrPath)) return null;

        // Cuts after whichever separator, forward or back slash, comes last; with neither, the
        // index is -1 and the whole string is kept.
        string name = nameOrPath[(Math.Max(nameOrPath.LastIndexOf('/'), nameOrPath.LastIndexOf('\\')) + 1)..];

        Match match = NamePattern.Match(name);
        if (!match.Success
            || !double.TryParse(match.Groups[1].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double lat)
            || !double.TryParse(match.Groups[2].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double lng)
            || !double.IsFinite(lat)
            || !double.IsFinite(lng)
            || lat < -90 || lat > 90
            || lng < -180 || lng > 180)
        {
            return null;
        }

        return new LatLng(lat, lng);
    }
}
