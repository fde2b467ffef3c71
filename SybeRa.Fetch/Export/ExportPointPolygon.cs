namespace SybeRa.Fetch.Export;

/// <summary>A 2D point in the band-0 cell-center frame (meters east / north).</summary>
public readonly record struct ExportPoint(double EastM, double NorthM);

/// <summary>A polygon: one exterior ring plus zero or more hole rings.</summary>
public sealed record ExportPolygon(IReadOnlyList<ExportPoint> Exterior, IReadOnlyList<IReadOnlyList<ExportPoint>> Holes);
