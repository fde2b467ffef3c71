/*
 * Turns a stored imagery-date string, whose parts are joined by the separator, into display text.
 * It also merges date lists into one joined string with duplicates removed. Display leaves the
 * value unchanged in English; in any other language it rewrites each part separately. MixedNotice
 * splits one value and returns a notice only when two or more distinct dates remain.
 */
namespace SybeRa.Core;

/// <summary>国土地理院の写真年度を表で見やすい文字にする。</summary>
public static class ImageryDates
{
    /// <summary>2つの撮影年度のあいだに入れる文字。</summary>
    public const string Separator = " / ";

    /// <summary>表示する言葉で、実年度はそのまま。</summary>
    public static string Display(string value) => UiText.CurrentLanguage == Language.English
        ? value
        : string.Join(Separator, value
            .Split(Separator, StringSplitOptions.None)
            .Select(part =>
            {
                // The part is compared with the Japanese label whatever the current language is,
                // and is then swapped for the label in the current language.
                if (part == UiText.Get(
                    "ImageryDates.GsiLatest",
                    Language.Japanese))
                {
                    return UiText.Get("ImageryDates.GsiLatest");
                }
                // A part that lacks the suffix or fails ShadowPhotoDates.ValidImageryDate is
                // passed through unchanged.
                if (!part.EndsWith(
                        "年度",
                        StringComparison.Ordinal)
                    || ShadowPhotoDates.ValidImageryDate(part) is null)
                {
                    return part;
                }
                // The two-character suffix is dropped before the part goes into the template, so
                // "2020年度" is formatted from "2020".
                return UiText.Format(
                    "MainWindowImagery.Text009",
                    part[..^2]);
            }));

    /// <summary>写真の日付を表や字に残す形へ並べる。</summary>
    public static string Join(IEnumerable<string> dates) =>
        string.Join(Separator, Distinct(dates));

    /// <summary>違う日付の写真が表に混ざる時の案内。</summary>
    public static string? MixedNotice(string? imageryDate)
    {
        // A null value becomes an empty string, which yields no dates and therefore no notice.
        var dates = Distinct([imageryDate ?? ""]).ToArray();
        return dates.Length > 1
            ? UiText.Format("Photo.DateMismatch", string.Join(Separator, dates))
            : null;
    }

    /// <summary>
    /// Each entry is split again and trimmed, and empty pieces are dropped, so "A / B" and "B" give
    /// A and B.
    /// </summary>
    private static IEnumerable<string> Distinct(IEnumerable<string> dates) =>
        [.. dates.SelectMany(date => date.Split(
                Separator,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(date => date.Length > 0)
            .Distinct(StringComparer.Ordinal)];
}
