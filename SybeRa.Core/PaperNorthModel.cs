/*
 * Immutable records for paper size, margins, origin, rotation, unit and print scale, a plotting
 * subset of origin and scale, and a placement with position, scale, rotation and bounds.
 */
namespace SybeRa.Core;

public sealed record PaperNorthSettings(
    double WidthMm,
    double HeightMm,
    double LeftMm,
    double BottomMm,
    double RightMm,
    double TopMm,
    double OriginXMm,
    double OriginYMm,
    int RotationDeg,
    PaperNorthUnit Unit,
    double PrintScale = 1.0);

public sealed record PaperNorthPlotSettings(
    double OriginXMm,
    double OriginYMm,
    double PrintScale);

public sealed record PaperNorthPlacement(
    double X,
    double Y,
    double Scale,
    double RotationDeg,
    UpBox Bounds);
