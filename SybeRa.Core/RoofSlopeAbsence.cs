/*
 * Turns the slope-missing reasons recorded on height tables into note and label text. Normalize
 * folds each reason into a small known set, and only tables returned by RoofTableVisibility.Used
 * are consulted. A failing table that supplies no visible measurements therefore raises no note.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SybeRa.Core;

/// <summary>
/// Explains roof slopes that the service declined rather than
/// estimated. If a later image no longer contains that area, its table does not
/// speak for visible roof
/// </summary>
public static class RoofSlopeAbsence
{
    public static string TimedOutLabel => UiText.Get("RoofSlopeAbsence.Text001");
    public static string FailedLabel => UiText.Get("RoofSlopeAbsence.Text002");
    public static string TimedOutNote => UiText.Get("RoofSlopeAbsence.Text003");
    public static string FailedNote => UiText.Get("RoofSlopeAbsence.Text004");
    public static string RefetchMayHelpNote => UiText.Get("RoofSlopeAbsence.Text005");

    /// <summary>
    /// Null and the four known reasons pass through unchanged; any other value becomes "error".
    /// </summary>
    public static string? Normalize(string? reason) => reason switch
    {
        null => null,
        "timeout" or "no-time" or "pending" or "job-not-found" => reason,
        _ => "error"
    };

    /// <summary>
    /// A reason counts only while the table has no slopes; a table with slopes yields null even
    /// when SlopesMissing is set.
    /// </summary>
    public static string? Reason(HeightTable table)
        => table.Slopes is null ? Normalize(table.SlopesMissing) : null;

    static string?[] Failures(FetchedImage? image, bool groundSpecified)
    {
        // A null image or null heights gives an empty result, and so does a set of heights in
        // which no table records a reason; in that case the visibility sweep is skipped.
        if (image?.Heights is not { } heights || !heights.Any(table => Reason(table) is not null))
            return Array.Empty<string?>();

        return RoofTableVisibility.Used(image, groundSpecified)
            .Select(Reason)
            .Where(reason => reason is not null)
            .ToArray();
    }

    public static bool HasFailure(FetchedImage? image, bool groundSpecified = false)
        => Failures(image, groundSpecified).Any(reason => reason != "pending");

    internal static bool HasLegacyAbsence(FetchedImage image, bool groundSpecified = false)
    {
        // Visibility is computed only when some table records a reason; otherwise every table is
        // checked. The result is true only for a non-empty set in which every table lacks slopes
        // and records no reason.
        var tables = image.Heights?.Any(table => table.SlopesMissing is not null) == true
            ? RoofTableVisibility.Used(image, groundSpecified)
            : image.Heights;

        return tables is { Count: > 0 }
            && tables.All(table => table.Slopes is null && Reason(table) is null);
    }

    public static string Note(FetchedImage? image, bool groundSpecified = false)
    {
        var reasons = Failures(image, groundSpecified);
        // Pending takes precedence over job-not-found, and both take precedence over timeout and
        // error notes. Example: reasons [timeout, error] are not all time-related, so FailedNote
        // plus RefetchMayHelpNote is returned.
        if (reasons.Contains("pending")) return RoofFacesContinuation.PendingNote;
        if (reasons.Contains("job-not-found")) return RoofFacesContinuation.MissingNote;

        return reasons.Length > 0
            ? (reasons.All(reason => reason is "timeout" or "no-time")
                ? TimedOutNote
                : FailedNote) + RefetchMayHelpNote
            : "";
    }

    public static string? AtPoint(FetchedImage image, RoofPoint point, bool groundSpecified)
        => RoofHeights.Read(image, point.X, point.Y, groundSpecified ? 0 : null).SlopesMissing;

    public static string PointSuffix(string? reason) => Normalize(reason) switch
    {
        null => "",
        "pending" => UiText.Get("RoofSlopeAbsence.Text006"),
        "timeout" or "no-time" => UiText.Get("MainWindowNorthSymbols.Text004") + TimedOutLabel,
        _ => UiText.Get("MainWindowNorthSymbols.Text004") + FailedLabel
    };

    public static string RefetchHint(int fetchCount)
        => UiText.Format("RoofSlopeAbsence.Text007", fetchCount);
}
