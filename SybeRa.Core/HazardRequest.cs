/*
 * Describes the inputs for building a hazard PDF and its result, whose Text is formatted by
 * WindowText.
 */
namespace SybeRa.Core;

public sealed record HazardPdfRequest(
    bool ProAllowed,
    FetchedImage? Photo,
    HazardPhotoPlacement? Placement,
    HazardPdfBaseMap Background,
    HazardPdfPaper Paper,
    int Transparency,
    string Parent,
    string FolderName,
    DateTimeOffset Created) {
    public Language DocumentLanguage { get; init; }
    /// <summary>
    /// Coast is included unless an initializer sets this false.
    /// </summary>
    public bool IncludeCoast { get; init; } = true;
    public string? PhotoPlaceLabel { get; init; }
}

public sealed record HazardPdfResult(
    string Folder, IReadOnlyList<HazardPdfRow> Rows) {
    public string Text => WindowText.PdfResult(this);
}
