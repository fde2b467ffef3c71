/*
 * Turns each north choice into user-facing text through UiText keys, picks a choice from typed
 * input, and decides whether magnetic north can be used at a location from MagneticDeclination's
 * range. It also works out how far the chosen north lies west of true north and adds that to the
 * grid-based arrow rotation from ImageGeometry. Choices is the ordered list that this class, the
 * label tag decoder and the preference parser all search.
 */
using System.Globalization;

namespace SybeRa.Core;

/// <summary>図の方位注記に記す北の選択肢。</summary>
public static class NorthReferences
{
    /// <summary>既定の指定。真北。</summary>
    public static NorthReference Default => NorthReference.True;

    /// <summary>利用者へ見せる表記。</summary>
    public static string Name(NorthReference north) => north switch
    {
        NorthReference.True => UiText.Get("NorthReference.Text001"),
        NorthReference.Magnetic => UiText.Get("NorthReference.Text002"),
        _ => throw new ArgumentOutOfRangeException(nameof(north)),
    };

    /// <summary>指定と改定年を残す図の文字。</summary>
    public static string DrawingLabel(NorthReference north)
    {
        // The magnetic label carries the 2020.0 epoch, the same value written into the magnetic
        // label tag.
        return north == NorthReference.Magnetic
            ? UiText.Format("NorthReference.Text003", "2020.0")
            : Name(north);
    }

    /// <summary>操作画面の説明。</summary>
    public static string Description(NorthReference north) => north switch
    {
        NorthReference.True => UiText.Get("NorthReference.Text004") + UiText.Get("NorthReference.Text005"),
        NorthReference.Magnetic => UiText.Get("NorthReference.Text006") + UiText.Get("NorthReference.Text007"),
        _ => throw new ArgumentOutOfRangeException(nameof(north)),
    };

    /// <summary>入力された語から選ぶ。前後の空白を除いた語頭一致で返す。</summary>
    public static NorthReference? FromKeyword(string? keyword)
    {
        // Null or all-space input gives null. Otherwise the first choice whose name starts with
        // the text wins, ignoring case: "t" gives True, "M" gives Magnetic, "x" gives null.
        var text = (keyword ?? "").Trim();
        if (text.Length == 0)
        {
            return null;
        }

        foreach (var choice in Choices)
        {
            if (choice.ToString().StartsWith(text, StringComparison.OrdinalIgnoreCase))
            {
                return choice;
            }
        }

        return null;
    }

    /// <summary>指定がその場所で使えるか。場所が無ければ使えるとみなす。</summary>
    public static bool IsAvailable(NorthReference north, LatLng? center) =>
        north != NorthReference.Magnetic
        || center is not { } where
        || MagneticDeclination.IsInRange(where);

    /// <summary>使えない指定なら既定で置く。</summary>
    public static NorthReference Effective(NorthReference preferred, LatLng? center) =>
        IsAvailable(preferred, center) ? preferred : Default;

    /// <summary>真北からずれた度数。正は西へ。</summary>
    public static double WestOfTrueNorthDeg(NorthReference north, double gridConvergenceDeg, LatLng center) =>
        north switch
        {
            NorthReference.True => 0,
            NorthReference.Magnetic => MagneticDeclination.WestDeg(center),
            _ => throw new ArgumentOutOfRangeException(nameof(north)),
        };

    /// <summary>北矢印記号の回転度数。</summary>
    public static double ArrowRotationDeg(
        NorthReference north, double gridConvergenceDeg, double headingDeg, LatLng center) =>
        ImageGeometry.NorthArrowRotationDeg(gridConvergenceDeg, headingDeg)
        + WestOfTrueNorthDeg(north, gridConvergenceDeg, center);

    /// <summary>指定した北が真北からずれている度数を示す文。真北では空。</summary>
    public static string OffsetText(
        NorthReference north, double gridConvergenceDeg, LatLng center, int decimals = 1, string? place = null)
    {
        place ??= UiText.Get("NorthReference.Text008");
        // True north has no offset to report, so callers get an empty string.
        if (north == NorthReference.True)
        {
            return "";
        }

        // Outside the declination range no number is shown, only a message naming the place.
        if (north == NorthReference.Magnetic && !MagneticDeclination.IsInRange(center))
        {
            return UiText.Format("NorthReference.Text009", place);
        }

        // The offset is rounded away from zero at the requested decimals, so 7.25 with one decimal
        // becomes 7.3. A value such as -0.04 rounds to zero and takes the zero-offset message.
        var offset = Math.Round(
            WestOfTrueNorthDeg(north, gridConvergenceDeg, center), decimals, MidpointRounding.AwayFromZero);
        if (offset == 0)
        {
            return UiText.Format("NorthReference.Text010", place);
        }

        // Positive offsets are worded as west and negative as east, with the magnitude in
        // invariant-culture digits, for example "7.3".
        var digits = Math.Abs(offset).ToString($"F{decimals}", CultureInfo.InvariantCulture);
        return UiText.Format(
            "NorthReference.Text011", place,
            offset > 0 ? UiText.Get("North.West") : UiText.Get("North.East"), digits);
    }

    /// <summary>
    /// Order matters: every lookup that scans this list returns its first match.
    /// </summary>
    public static IReadOnlyList<NorthReference> Choices { get; } = [NorthReference.True, NorthReference.Magnetic];
}
