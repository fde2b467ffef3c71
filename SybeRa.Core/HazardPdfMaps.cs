/*
 * Holds the PDF output options and the base-map choices offered for them. Given an imagery source,
 * it decides whether each choice is allowed, which tile layer it draws from and which notes
 * accompany it.
 */
namespace SybeRa.Core;

public sealed record HazardPdfOptions(
    HazardPdfBaseMap Background,
    HazardPdfPaper Paper,
    bool IncludeCoast)
{
    /// <summary>
    /// Photo base map on A4 with the coast included; Load falls back to these values field by
    /// field.
    /// </summary>
    public static HazardPdfOptions Default => new(
        HazardPdfBaseMap.Photo,
        HazardPdfPaper.A4,
        true);
}

public sealed record HazardPdfBaseChoice(
    HazardPdfBaseMap Choice,
    string Name,
    bool Allowed,
    string Note);

public static class HazardPdfBaseMaps
{
    public const bool PaleMapAllowed = true;
    public static string GoogleReplacement =>
        UiText.Get("PdfScreen.GoogleReplacement", Language.Japanese);

    public static IReadOnlyList<HazardPdfBaseChoice> Choices(
        ImagerySource source,
        bool paleAllowed = PaleMapAllowed) =>
        [new(HazardPdfBaseMap.Photo, UiText.Get("PdfScreen.Photo"), true, ""),
         new(HazardPdfBaseMap.Pale,
             UiText.Get("PdfScreen.Pale"), paleAllowed,
             paleAllowed ? "" : UiText.Get("PdfScreen.Terms")),
         new(HazardPdfBaseMap.Acquired, UiText.Get("PdfScreen.Acquired"), true,
             GoogleMapRules.IsGoogle(source)
                 ? UiText.LocalMessage(GoogleReplacement) : "")];

    /// <summary>
    /// A Google source never uses the acquired image even when Acquired is chosen; Choices marks
    /// that case with the replacement note.
    /// </summary>
    public static bool UseAcquired(
        HazardPdfBaseMap choice,
        ImagerySource source) =>
        choice == HazardPdfBaseMap.Acquired && !GoogleMapRules.IsGoogle(source);

    /// <summary>
    /// Every choice except Pale, Acquired included, uses the seamlessphoto layer.
    /// </summary>
    public static string Layer(HazardPdfBaseMap choice) =>
        choice == HazardPdfBaseMap.Pale ? "pale" : "seamlessphoto";

    /// <summary>
    /// Pale yields three notes, Acquired with a Google source two, and anything else one.
    /// </summary>
    public static IReadOnlyList<string> Notes(
        HazardPdfBaseMap choice,
        ImagerySource source) =>
        choice == HazardPdfBaseMap.Pale
            ? [UiText.Get("Document.Text015"),
                UiText.Get("Document.Text016"),
                UiText.Get("Document.Text017")]
            : choice == HazardPdfBaseMap.Acquired && GoogleMapRules.IsGoogle(source)
                ? [UiText.Get("Document.Text018"),
                   UiText.Get("PdfScreen.GoogleReplacement")]
                : [UiText.Get("Document.Text018")];
}
