using SybeRa.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace SybeRa;

/// <param name="ImagePath">The selected photo path.</param>
/// <param name="StoredPath">The stored image path.</param>
/// <param name="WidthMm">The raster width in millimeters.</param>
/// <param name="HeightMm">The raster height in millimeters.</param>
/// <param name="NorthRotationDeg">The photo rotation relative to north, in degrees.</param>
/// <param name="North">The north direction represented by <paramref name="NorthRotationDeg" />.</param>
public sealed record AttachResult(string ImagePath, string StoredPath, double WidthMm, double HeightMm, double NorthRotationDeg, NorthReference North = NorthReference.True)
{
    /// <summary>Gets the new AutoCAD raster image object identifier.</summary>
    public ObjectId PhotoId { get; init; }

    /// <summary>Gets the photo placement fields.</summary>
    public HazardPhotoPlacement Placement { get; init; }

    /// <summary>Gets the view bounds.</summary>
    public HazardViewBounds Bounds { get; init; }
}
