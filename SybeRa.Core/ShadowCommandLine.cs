/*
 * Parses and validates command-line text for the shadow tool, returning null on invalid input
 * instead of throwing. Handle normalizes hex entity handles so Handles and Heights compare them
 * consistently, and Number underlies every numeric parser. Options combines parsed pieces into a
 * ShadowOptions, and ResultLine formats the summary line reported after a run.
 */
using System.Globalization;
using System.Linq;
namespace SybeRa.Core;
public static class ShadowCommandLine
{
    public const string DefaultLayer = "#10-10.高さのある物";
    public const string TextMaskEnvironmentVariable = "SYBERA_SHADOW_TEXT_MASK";
    /// <summary>
    /// Only the exact string "1" enables masking; null, empty or "true" leave it off.
    /// </summary>
    public static bool ReadTextMask(string? value) => value == "1";
    /// <summary>
    /// Parses hex with surrounding spaces removed and reprints it uppercase without leading zeros,
    /// so "0a1f" becomes "A1F"; zero, non-hex or overflowing text gives null.
    /// </summary>
    static string Handle(string text)
    { return long.TryParse(text.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var n) && n != 0 ? n.ToString("X", CultureInfo.InvariantCulture) : null; }
    public static IReadOnlyList<string> Handles(string text)
    {
        var handles = text.Split(',').Select(Handle).ToArray();
        // Rejects the whole list if any entry fails Handle or two entries normalize to the same
        // handle, such as "a1" and "00A1".
        return handles.Length == 0 || !handles.All(v => v is not null) || handles.Distinct().Count() != handles.Length ? null : handles.Select(v => v).ToArray(); }
    public static IReadOnlyDictionary<string, double> Heights(string text, IReadOnlyList<string> handles)
    { var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (handles.Count == 0 || handles.Any(h => Handle(h) == null) ||
            handles.Select(Handle).Distinct().Count() != handles.Count)
            return null;
        // A single positive number applies to every handle; otherwise the text must be a comma
        // list of handle=height pairs.
        var common = Positive(text);
        if (common is double value)
        {
            foreach (var h in handles)
                result.Add(Handle(h), value);
            return result;
        }
        foreach (var item in text.Split(','))
        {
            var pair = item.Split('=');
            // Each pair must name a listed handle once with a positive height; any bad pair voids
            // the whole result.
            if (pair.Length != 2 || Handle(pair[0]) is not { } h ||
                Positive(pair[1]) is not double n ||
                handles.All(v => Handle(v) != h) || !result.TryAdd(h, n))
                return null;
        }
        // Every listed handle needs a height, so "A1=3" with handles A1 and B2 returns null.
        return result.Count == handles.Count ? result : null; }
    public static string ResultLine(ShadowTimeBasis basis,
        LatLng location, double degrees, int days, int shadows, int ranges,
        int shadowLines, int rangeLines, bool maskText, string handle)
    => $"SHADOW-RESULT ok=1 basis={(basis == ShadowTimeBasis.JapanStandard ? "JST" : "TST")} lat={Text(location.Lat, "0.######")} lng={Text(location.Lng, "0.######")} north={Text(degrees, "0.#########")} days={days} shadows={shadows} ranges={ranges} shadowLines={shadowLines} rangeLines={rangeLines} mask={(maskText ? 1 : 0)} handle={handle}";
    public static string Keyword(string text, string choices, string defaultValue)
    {
        var value = text.Trim();
        if (value.Length == 0) return defaultValue;
        // A leading underscore is dropped before matching, so "_s" with choices "SM" yields "S";
        // longer or unlisted words give null.
        if (value.StartsWith("_", StringComparison.Ordinal)) value = value[1..];
        value = value.ToUpperInvariant();
        return value.Length == 1 && choices.Contains(value, StringComparison.Ordinal) ? value : null;
    }
    public static double? Number(string text)
    => double.TryParse(text.Trim(), NumberStyles.Float,
        CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
        ? value : null;
    public static double? Positive(string text) => Number(text) is double value && value > 0 ? value : null;
    public static LatLng? Location(string text)
    {
        var p = text.Split(','); return p.Length == 2 &&
        Number(p[0]) is double lat && Math.Abs(lat) <= 90 &&
        Number(p[1]) is double lng && Math.Abs(lng) <= 180 ? new LatLng(lat, lng) : null;
    }
    public static ShadowPoint? Point(string text)
    {
        var p = text.Split(','); return p.Length == 2 &&
        Number(p[0]) is double x && Number(p[1]) is double y
        ? new ShadowPoint(x, y) : null;
    }
    public static double? North(string text)
    => Number(text) is not double degrees ? null : ShadowSetup.Normalize(degrees % 360 * Math.PI / 180 + Math.PI / 2);
    public static ShadowMonthDay MonthDay(string text, int year)
    {
        if (year is < 1980 or > 2099) return null;
        var p = text.Trim().Split('/');
        // NumberStyles.None rejects signs and inner spaces, so "3/ 21" or "-3/21" fail.
        if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.None,
            CultureInfo.InvariantCulture, out var month) ||
            !int.TryParse(p[1], NumberStyles.None,
            CultureInfo.InvariantCulture, out var day))
            return null;
        var value = new ShadowMonthDay(month, day);
        return value.IsValid(year) ? value : null;
    }
    public static ShadowPhoto Photo(IReadOnlyList<ShadowPhoto> photos,
        IEnumerable<ShadowBuilding> buildings)
    {
        var points = buildings.SelectMany(b => b.Corners).ToArray();
        if (points.Length == 0) return null;
        var p = new ShadowPoint(points.Average(p => p.X), points.Average(p => p.Y));
        // Prefers a photo containing every building corner, then one containing the corners'
        // average point, and finally the only photo if exactly one exists.
        return ShadowSetup.LatestContainingPhoto(photos, points) ??
            ShadowSetup.LatestContainingPhoto(photos, [p]) ??
            (photos.Count == 1 ? photos[0] : null);
    }
    public static (ShadowPhoto Photo, ShadowNorthResult Result)? PhotoNorth(
        IReadOnlyList<ShadowPhoto> photos, IEnumerable<ShadowBuilding> buildings,
        IEnumerable<ShadowNorthSymbol> symbols, IEnumerable<ShadowNorthLabel> labels)
        => Photo(photos, buildings) is { } photo &&
            ShadowNorth.Resolve(photo, symbols, labels) is { } result ? (photo, result) : null;
    public static ShadowOptions Options(int year, bool spring, ShadowMonthDay date,
        double start, double end, double step, ShadowTimeBasis basis, bool range,
        double textHeight, bool notes)
    {
        // A year with no equinox day or a non-positive or non-finite text height invalidates all
        // options.
        if (ShadowSun.SpringEquinoxDay(year) is not int fixedDay ||
            !Enum.IsDefined(basis) || !double.IsFinite(textHeight) || textHeight <= 0)
            return null;
        // The spring flag replaces any given date with March of the computed equinox day.
        date = spring ? new ShadowMonthDay(3, fixedDay) : date;
        if (date is null) return null;
        var schedule = new ShadowSchedule { Dates = [date], Hours = new(start, end), StepHours = step, DrawRange = range };
        if (!schedule.IsValid(year)) return null;
        // SpringEquinox mode is chosen only for the exact 10 to 14 hourly schedule with range
        // drawing; any other values stay Custom.
        return new ShadowOptions { Year = year,
            DayMode = spring && start == 10 && end == 14 && step == 1 && range
                ? ShadowDayMode.SpringEquinox : ShadowDayMode.Custom,
            TimeBasis = basis,
            CustomSchedule = schedule, TextHeight = textHeight,
            PlaceNotes = notes, DrawHourLabels = true, DrawLocus = false,
            MakeBlocks = true };
    }
    internal static string Text(double value, string format = "0.######")
    => value.ToString(format, CultureInfo.InvariantCulture);
}
