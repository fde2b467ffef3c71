namespace SybeRa.Fetch.Export;

/// <summary>
/// The ALL_FLAT-0 affine relation  z = RefElevation + DzdE*(E - RefE) + DzdN*(N - RefN).
/// RefElevation is an absolute DTM/ellipsoid height (NOT "volume height").
/// </summary>
public sealed record AbsolutePlane(double RefEastingM, double RefNorthingM, double RefElevationM, double DzdE, double DzdN)
{
    /// <summary>Plane elevation at a point (meters E/N) in the band-0 frame.</summary>
    public double At(double eastM, double northM)
        => RefElevationM + DzdE * (eastM - RefEastingM) + DzdN * (northM - RefNorthingM);
}
