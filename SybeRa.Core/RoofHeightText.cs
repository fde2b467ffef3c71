using System.Globalization;

namespace SybeRa.Core;

/// <summary>Absence wording for Pro height, quality and preview warnings.</summary>
public static class RoofHeightAbsence
{
    public const string NotRequested = "not-requested";
    public const string OldServer = "old-server";
    public const string NotAllowed = "not-allowed";
    /// <summary>
    /// Nothing in Message matches this code, so it falls to the default wording, as do null and any
    /// unrecognised code.
    /// </summary>
    public const string Unreadable = "bad-package";

    /// <summary>
    /// This is kept apart from Message so Note can put a re-fetch hint after it in place of the
    /// usual tail.
    /// </summary>
    public static string NotRequestedLead => UiText.Get("RoofHeights.Text002");

    public static string Message(string code) => code switch
    {
        NotRequested => NotRequestedLead + UiText.Get("RoofHeights.Text003"),
        OldServer => UiText.Get("RoofHeights.Text004"),
        NotAllowed => UiText.Get("RoofHeights.Text005"),
        "busy" => UiText.Get("RoofHeights.Text006"),
        _ => UiText.Get("RoofHeights.Text007"),
    };
}

/// <summary>Conservative wording and arithmetic for optional panel-height annotations.</summary>
public static class RoofHeightText
{
    public static string ProOnly => UiText.Get("RoofHeights.Text008");
    public static string LowQualityNote => UiText.Get("RoofHeights.Text009");
    public static string WarpedNote => UiText.Get("RoofHeights.Text010");
    public static string WarpedDisclaimer => UiText.Get("RoofHeights.Text011");

    /// <summary>Shown when heights are present but no roof slopes were measured.</summary>
    public static string NoSlopesNote => UiText.Get("RoofHeights.Text012");

    /// <summary>Re-fetch hints appended to the notes above.
    /// <paramref name="fetchCount"/> is the fetch index the caller supplies.</summary>
    public static string RefetchForHeights(int fetchCount) => UiText.Format("RoofHeights.Text013", fetchCount);
    public static string RefetchForSlopes(int fetchCount) => UiText.Format("RoofHeights.Text014", fetchCount);

    /// <summary>Whether a fresh request could plausibly supply the missing package.
    /// Server answers (<c>old-server</c>, <c>not-allowed</c>) do not change on a re-fetch.</summary>
    public static bool RefetchMayHelp(string? missingCode) =>
        missingCode != RoofHeightAbsence.NotAllowed && missingCode != RoofHeightAbsence.OldServer;

    /// <summary>Whether a re-fetch is worth suggesting for this image: when heights are missing and
    /// a new request may help, or when slopes are missing or failed.</summary>
    public static bool RefetchSuggested(FetchedImage image, bool groundSpecified = false)
    {
        // With no heights, slope state is ignored. Only the height absence code decides, and a
        // null code counts as possibly fixed by a re-fetch.
        if (image.Heights is not { Count: > 0 })
            return RefetchMayHelp(image.HeightsMissing);
        // With heights present, only the slope failure or legacy absence decides.
        return RoofSlopeAbsence.HasFailure(image, groundSpecified)
            || RoofSlopeAbsence.HasLegacyAbsence(image, groundSpecified);
    }

    /// <summary>Note naming the count of other selected faces.</summary>
    public static string OtherFacesNote(int count) => UiText.Format("RoofHeights.Text015", count);

    /// <summary>Compact one-line summary for a panel's preview-stats strip. Returns "" when no face is
    /// marked; otherwise the other-faces note, or the marked count when there are no other faces.</summary>
    public static string FacesNote(int marked, int others)
    {
        // No marked face gives an empty strip, even when other faces are selected.
        if (marked <= 0) return "";
        // Other faces win over the marked count.
        return others > 0 ? OtherFacesNote(others) : UiText.Format("RoofHeights.Text016", marked);
    }

    /// <summary>Help footer shared by the roof and ground height buttons.</summary>
    public static string FinishHint => UiText.Get("RoofHeights.Text017");

    /// <summary>Introductions for the pair of height buttons, each followed by the shared footer.</summary>
    public static string RoofHint => UiText.Get("RoofHeights.Text018") + FinishHint;
    public static string GroundHint => UiText.Get("RoofHeights.Text019") + FinishHint;

    public static string RoofButtonName => UiText.Get("RoofHeights.Text020");
    public static string RoofFinishName => UiText.Get("RoofHeights.Text021");
    public static string GroundButtonName => UiText.Get("RoofHeights.Text022");
    public static string GroundFinishName => UiText.Get("RoofHeights.Text023");

    /// <summary>Wording for the ground height selection.</summary>
    public static string GroundOnRoof => UiText.Get("RoofHeights.Text024");
    public static string GroundUnknown => UiText.Get("RoofHeights.Text025");
    public static string GroundUnavailable => UiText.Get("RoofHeights.Text026");

    /// <summary>
    /// A null choice and a choice with no points both get the same fallback wording.
    /// </summary>
    public static string GroundNote(GroundChoice? ground)
        => ground?.Points is { Count: > 0 } choice
            ? UiText.Format("RoofHeights.Text027", choice.Count)
            : UiText.Get("RoofHeights.Text028");

    /// <summary>Rise per 10, rounded to the nearest 0.5 with halves rounded upward.</summary>
    public static double SunRounded(double slopeDeg) => RoundHalfUp(Math.Tan(slopeDeg * Math.PI / 180) * 10, 0.5);
    /// <summary>
    /// Whole degrees, halves up. For example, 3.5 becomes 4.
    /// </summary>
    public static double DegreesRounded(double slopeDeg) => RoundHalfUp(slopeDeg, 1);

    /// <summary>Nearest multiple of <paramref name="step"/>, rounding .5 upward.</summary>
    public static double RoundHalfUp(double value, double step) => Math.Floor(value / step + 0.5) * step;

    /// <summary>
    /// Rise per 100 to whole units. For example, 30° gives tan 0.577 × 100 = 57.7, which becomes
    /// 58.
    /// </summary>
    public static double PerHundredRounded(double slopeDeg) => RoundHalfUp(Math.Tan(slopeDeg * Math.PI / 180) * 100, 1);

    /// <summary>
    /// RoundHalfUp is Floor(value / step + 0.5) × step. For example, 2.25 at step 0.5 gives
    /// Floor(5) × 0.5 = 2.5, and -2.25 gives Floor(-4) × 0.5 = -2.0, so halves move toward positive
    /// infinity. Sun example: 30° gives 5.77, which becomes 6.0.
    /// </summary>
    public static string SlopeText(RoofSlope slope) => SlopeText(slope, RoofLabelStyle.Full);

    /// <summary>Slope text in the given label style; empty for the height-only style.</summary>
    public static string SlopeText(RoofSlope slope, RoofLabelStyle style)
    {
        var sun = SunRounded(slope.SlopeDeg);
        var perHundred = PerHundredRounded(slope.SlopeDeg);
        // The empty height-only text is what makes PreviewLabel drop the separator and slope part.
        return style switch
        {
            RoofLabelStyle.Sun => UiText.Format("RoofHeights.Text029", sun),
            RoofLabelStyle.PerHundred => string.Create(CultureInfo.InvariantCulture, $"{perHundred:0}/100"),
            RoofLabelStyle.HeightOnly => "",
            _ => UiText.Format("RoofHeights.Text030", sun, DegreesRounded(slope.SlopeDeg), perHundred),
        };
    }

    /// <summary>Whether a Pro point label uses the height-only form and whether its slope is known.
    /// Ten or fewer polygon points never switch to the height-only form.</summary>
    public static (bool HeightOnly, bool SlopeAvailable) PointLabelMode(
        RoofPoint measured, RoofPoint shown, int pointCount, string? slopesMissing = null)
    {
        // The slope was measured but is withheld from the label shown.
        var hiddenSlope = measured.Slope.HasValue && !shown.Slope.HasValue;
        // No measured slope and a known absence reason. A null code means nothing is missing, and
        // "pending" may still arrive, so neither counts.
        var unavailableSlope = !measured.Slope.HasValue && slopesMissing is not null and not "pending";
        // Labels only switch to height-only above 10 points. At 10 or fewer they keep their full
        // form.
        var heightOnly = (hiddenSlope || unavailableSlope) && pointCount > 10;
        // This is true only for a hidden slope on a label that keeps its full form. A slope that
        // is shown reports false.
        return (heightOnly, hiddenSlope && !heightOnly);
    }


    /// <summary>
    /// The height always has one decimal in invariant form, so 12.34 becomes "12.3 m". The absence
    /// suffix needs no slope and no shared face, and then either pending slopes or at most 10
    /// points.
    /// </summary>
    public static string PreviewLabel(double heightM, RoofSlope? slope = null,
        RoofLabelStyle style = RoofLabelStyle.Full, bool sameFace = false,
        string? slopesMissing = null, int pointCount = 0) =>
        $"{heightM.ToString("0.0", CultureInfo.InvariantCulture)} m"
        + (slope is { } measured && SlopeText(measured, style) is { Length: > 0 } text ? UiText.Get("MainWindowNorthSymbols.Text004") + text
            : sameFace && style != RoofLabelStyle.HeightOnly ? UiText.Get("RoofHeights.Text031") : "")
        + (slope == null && !sameFace && (slopesMissing == "pending" || pointCount <= 10)
            ? RoofSlopeAbsence.PointSuffix(slopesMissing) : "");

    /// <summary>The form that reaches the drawing: a prefix, the preview label, and a note while
    /// slopes are still pending.</summary>
    public static string DrawingLabel(double heightM, RoofSlope? slope = null,
        RoofLabelStyle style = RoofLabelStyle.Full, bool sameFace = false,
        string? slopesMissing = null, int pointCount = 0) =>
        UiText.Get("RoofHeights.Text032") + PreviewLabel(heightM, slope, style, sameFace,
            slopesMissing == "pending" ? null : slopesMissing, pointCount)
        + (slopesMissing == "pending" && slope == null && !sameFace ? UiText.Get("RoofHeights.Text033") : "");

    /// <summary>Note for points that share one face.</summary>
    public static string SameFaceNote => UiText.Get("RoofHeights.Text034");

    /// <summary>Notes on the fetched heights; empty when the status is unknown or there is nothing to say.</summary>
    public static string Note(bool statusKnown, bool allowed, FetchedImage? image, int points, int outside,
        bool warped = false, int? refetchCount = null, bool groundSpecified = false)
    {
        // Unknown status or a missing image gives no note. A non-Pro user gets only the Pro
        // notice.
        if (!statusKnown) return "";
        if (!allowed) return ProOnly + "。";
        if (image == null) return "";
        if (image.Heights is not { Count: > 0 })
        {
            // Without a re-fetch index, or when a re-fetch cannot help, the plain absence message
            // stands alone.
            if (refetchCount is not { } count || !RefetchMayHelp(image.HeightsMissing))
                return RoofHeightAbsence.Message(image.HeightsMissing);
            // For not-requested, only the lead is kept, so the re-fetch hint replaces the
            // message's normal tail.
            var lead = image.HeightsMissing == RoofHeightAbsence.NotRequested
                ? RoofHeightAbsence.NotRequestedLead : RoofHeightAbsence.Message(image.HeightsMissing);
            return lead + RefetchForHeights(count);
        }
        // The notes are joined with no separator, in this order.
        var notes = new List<string>();
        // One low-quality table is enough to add the note once.
        if (image.Heights.Any(table => table.LowQuality))
            notes.Add(LowQualityNote + UiText.Get("RoofHeights.Text035"));
        if (RoofSlopeAbsence.HasLegacyAbsence(image, groundSpecified))
        {
            notes.Add(NoSlopesNote);
            if (refetchCount is { } refetch) notes.Add(RefetchForSlopes(refetch));
        }
        // A slope failure adds its hint only when a re-fetch index is given.
        if (RoofSlopeAbsence.HasFailure(image, groundSpecified) && refetchCount is { } again)
            notes.Add(RoofSlopeAbsence.RefetchHint(again));
        if (warped) notes.Add(WarpedNote);
        // The outside count is reported only when there are points to compare.
        if (points > 0 && outside > 0) notes.Add(UiText.Format("RoofHeights.Text036", outside));
        return string.Join("", notes);
    }

    /// <summary>Conservative glyph-width estimate used before exact metrics.</summary>
    public static double EstimatedWidth(string label, double textHeight)
        => textHeight * (label.Sum(c => c < 128 ? 0.6 : 1.1) + 0.4);

    /// <summary>
    /// Parts after the first are joined with "。". Height-only style leaves out the same-face note.
    /// </summary>
    public static string Disclaimer(bool lowQuality, RoofLabelStyle style = RoofLabelStyle.Full, bool groundSpecified = false,
        bool warped = false)
    {
        // Says what the number is measured against.
        var basis = groundSpecified ? UiText.Get("RoofHeights.Text037") : UiText.Get("MainWindowxaml.Text050");
        return (style == RoofLabelStyle.HeightOnly
            ? UiText.Format("RoofHeights.Text038", basis) : UiText.Format("RoofHeights.Text039", basis))
        + (style != RoofLabelStyle.HeightOnly ? "。" + SameFaceNote : "")
        + (lowQuality ? "。" + LowQualityNote : "") + (warped ? "。" + WarpedDisclaimer : "");
    }
}
