/*
 * Stores and reads a hazard photo's placement as extended data on a raster image under one
 * registered application name. Write registers that name when it is missing, then wraps the
 * encoded values in a result buffer. Read converts the image's buffer back and passes Decode null
 * when the image has none.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using SybeRa.Core;

namespace SybeRa;

internal static class HazardPhotoXData
{
  internal static void Write(Database database, Transaction transaction, RasterImage photo, HazardPhotoPlacement placement)
  {
    RegAppTable registeredApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);

    if (!registeredApps.Has("SYBERA_HAZARD_PHOTO"))
    {
      // The table was opened for reading, so it must be upgraded before the new record can be
      // added.
      registeredApps.UpgradeOpen();
      RegAppTableRecord applicationRecord = new() { Name = "SYBERA_HAZARD_PHOTO" };
      registeredApps.Add(applicationRecord);
      transaction.AddNewlyCreatedDBObject(applicationRecord, true);
    }

    using ResultBuffer values = new(HazardXData.Encode(placement)
      .Select(value => new TypedValue(value.Code, value.Value))
      .ToArray());
    photo.XData = values;
  }

  internal static HazardPhotoPlacement? Read(RasterImage photo)
  {
    using ResultBuffer? values = photo.GetXDataForApplication("SYBERA_HAZARD_PHOTO");
    return HazardXData.Decode(values?
      .AsArray()
      .Select(value => new HazardXDataValue(value.TypeCode, value.Value))
      .ToArray());
  }
}
