/*
 * Formats numbers, hour labels, step text, colour indices and block names for shadow drawings in
 * invariant culture; FormatFor decides from the step and the range whether labels show whole hours
 * or h:mm.
 */
namespace SybeRa.Core;

using System.Globalization;

public static class ShadowText
{
    internal static string Fixed(double value, int decimals) => Math.Round(value, decimals, MidpointRounding.AwayFromZero)
        .ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    public static string HourMinute(double minutes)
    {
        // Rounds to the nearest minute for non-negative input: 89.6 becomes 90 and shows as
        // "1:30".
        int total = (int)(minutes + 0.5);
        return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" + (total % 60).ToString("D2", CultureInfo.InvariantCulture);
    }

    public static ShadowHourFormat FormatFor(double stepHours, ShadowHourRange hours) =>
        Math.Abs(stepHours - Math.Truncate(stepHours)) <= 1e-6 && Whole(hours.Start) && Whole(hours.End)
            ? ShadowHourFormat.Hours : ShadowHourFormat.HoursAndMinutes;

    public static string Label(double solarHour, ShadowHourFormat format) => format == ShadowHourFormat.Hours
        ? UiText.Format("Document.Text044", (int)(solarHour + 1e-6))
        : HourMinute(solarHour * 60d);

    public static string Label(double solarHour, double stepHours, ShadowHourRange? hours = null) =>
        Label(solarHour, FormatFor(stepHours, hours ?? new ShadowHourRange(solarHour, solarHour)));

    private static bool Whole(double value) => Math.Abs(value - Math.Round(value)) <= 1e-6;

    public static string StepText(double stepHours, Language language = Language.Japanese) => WindowText.ShadowStep(stepHours, true, language);

    /// <summary>
    /// Spreads index i of n over 24 bands, giving colours 10 to 240 in steps of 10; i=3, n=12 gives
    /// band 6 and colour 70. Math.Max guards against n of 0.
    /// </summary>
    public static int HourColor(int i, int n) => 10 + 10 * ((int)(i * 24d / Math.Max(n, 1)) % 24);

    public static string UniqueBlockName(string dayName, System.Collections.Generic.IEnumerable<string> existingNames)
    {
        // Names are compared without regard to case, and numbering starts at 0001 and stops at the
        // first free name.
        var names = new System.Collections.Generic.HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        string stem = "日影図" + (dayName.Length == 0 ? "" : "-" + dayName);
        int n = 1;
        while (true)
        {
            string candidate = stem + "-" + n.ToString("D4", CultureInfo.InvariantCulture);
            if (!names.Contains(candidate)) return candidate;
            n++;
        }
    }

}
