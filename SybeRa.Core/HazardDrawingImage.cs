/*
 * Immutable records holding the placed geometry of each hazard map and the notes block that
 * HazardDrawingPlan.Build produces for a drawing.
 */
namespace SybeRa.Core;

public sealed record HazardDrawingImage(
    HazardLayerImage Source,
    string LayerName,
    HazardOrientation Overlay,
    HazardOrientation Legend,
    HazardVector3 Caption,
    double TextHeight,
    double LegendWidth);

public sealed record HazardDrawingLayout(
    IReadOnlyList<HazardDrawingImage> Images,
    HazardVector3 NoteTop,
    double TextHeight,
    double NoteWidth,
    IReadOnlyList<string> Notes);
