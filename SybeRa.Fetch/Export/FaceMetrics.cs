namespace SybeRa.Fetch.Export;

/// <summary>
/// One ALL_FLAT-0 face after the full toggle chain, polygonized in the band-0 frame
/// with its fitted absolute plane and the plane-derived absolute rooftop metrics.
/// </summary>
public sealed record FaceMetrics(
    int Id,
    int? BuildingId,
    long Cells,
    AbsolutePlane Plane,
    double? GroundElevationM,
    double? MinElevationM,
    double? MaxElevationM,
    double? MinHeightM,
    double? MaxHeightM,
    IReadOnlyList<ExportPolygon> Polygons);
