/*
 * Builds localized wording for shadow steps and hazard PDF results. ShadowStep chooses minutes or
 * hours and one of four text keys. PdfResult sorts result rows into made, no-data and failed
 * lists, joined with a separator chosen by language, then adds the count of files made. Error
 * chooses server or local wording for one failed cell.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SybeRa.Core;

/// <summary>Shadow and PDF wording.</summary>
public static class WindowText
{
    /// <summary>Shows a step under one hour in minutes.</summary>
    public static string ShadowStep(double hours, bool interval = true, Language? language = null)
    {
        bool minutes = hours < 1;
        // Under one hour, the value is rounded to whole minutes: 0.25 gives 15.5, then 15.
        // Otherwise one decimal is shown unless the fractional part is within 1e-6 of zero, so 2
        // gives no decimals and 1.5 gives one.
        string value = minutes
            ? ((int)(0.5 + hours * 60)).ToString(CultureInfo.InvariantCulture)
            : ShadowText.Fixed(hours, Math.Abs(hours - Math.Truncate(hours)) <= 1e-6 ? 0 : 1);
        string key = minutes
            ? (interval ? "Window.ShadowMinuteStep" : "Window.ShadowMinutes")
            : (interval ? "Window.ShadowHourStep" : "Window.ShadowHours");
        return UiText.FormatFor(language ?? UiText.CurrentLanguage, key, value);
    }

    /// <summary>A finished PDF's result line.</summary>
    public static string PdfResult(HazardPdfResult result)
    {
        string separator = UiText.CurrentLanguage == Language.Japanese ? "、" : ", ";
        // A row with a file counts as made. A usable layer with no data and no error in both Close
        // and Wide counts as no data. An error in either cell counts as failed, and Close's error
        // is shown first.
        return UiText.Format("PdfScreen.Made", string.Join(separator, result.Rows
                   .Where(r => r.FileName != null)
                   .Select(r => r.Layer.Name)))
               + UiText.Format("PdfScreen.NoData", string.Join(separator, result.Rows.Where(r => r.Layer.IsUsable
                       && !r.Close.HasData && !r.Wide.HasData
                       && r.Close.Error == null && r.Wide.Error == null)
                   .Select(r => r.Layer.Name)))
               + UiText.Format("PdfScreen.Failed", string.Join(separator, result.Rows.Where(r => r.Close.Error != null || r.Wide.Error != null)
                   .Select(r => r.Layer.Name + "(" + Error(r.Close.Error != null ? r.Close : r.Wide) + ")")))
               + UiText.Format("PdfScreen.Summary", result.Rows.Count(r => r.FileName != null));
    }

    /// <summary>Failure text by locale.</summary>
    private static string Error(HazardPdfCell cell) => cell.ErrorCode != null
        ? ServerMessageText.For(cell.ErrorCode, cell.Error ?? "")
        : UiText.LocalMessage(cell.Error ?? "");
}
