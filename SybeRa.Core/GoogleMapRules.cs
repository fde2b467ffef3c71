namespace SybeRa.Core;

/// <summary>
/// Elevation and hazard data are GSI products and may be used only with a
/// GSI photograph or GSI drawing.
/// </summary>
public static class GoogleMapRules
{
    /// <summary>
    /// Every source other than Gsi counts as Google, so any source added later stays locked out of
    /// hazard layers unless it is excluded here.
    /// </summary>
    public static bool IsGoogle(ImagerySource source) => source != ImagerySource.Gsi;

    /// <summary>Whether the fetched photograph came from Google.</summary>
    public static bool IsGooglePhoto(FetchedImage? photo) =>
        photo is not null && IsGoogle(photo.Source);

    /// <summary>
    /// Whether a drawing came from Google. A drawing saved before the tile
    /// source was recorded cannot be proven to be a GSI drawing, so it is
    /// treated as Google and its hazard layers stay locked.
    /// </summary>
    public static bool IsGoogleDrawingPhoto(ImagerySource? recorded) =>
        recorded is null || IsGoogle(recorded.Value);

    /// <summary>
    /// A null photo allows other maps, because only a fetched Google photograph is proven to rule
    /// them out.
    /// </summary>
    public static bool AllowsNonGoogleMap(FetchedImage? photo) => !IsGooglePhoto(photo);

    public static string HazardBlocked => UiText.Get("GoogleMap.HazardBlocked");

    /// <summary>
    /// Why the hazard layers are unavailable for a drawing. A legacy drawing
    /// names its unknown source instead of calling itself a Google drawing,
    /// which it may not be.
    /// </summary>
    public static string DrawingHazardBlocked(ImagerySource? recorded) =>
        recorded is null
            ? UiText.Get("GoogleMap.DrawingUnknown")
            : UiText.Get("GoogleMap.DrawingHazardBlocked");
    public static string CoastTextOnly => UiText.Get("GoogleMap.CoastTextOnly");
}
