/*
 * Marks a north label with XData under a registered application name carrying the encoded north
 * reference, and reads the mark back. Write registers the application on first use. HasMarker and
 * Read treat an AutoCAD error as no marker.
 */
using Autodesk.AutoCAD.DatabaseServices;
using SybeRa.Core;

namespace SybeRa;

static class NorthLabelXData {
  internal static void Write(Database database, Transaction transaction,
      Entity label, NorthReference reference) {
    var applications = (RegAppTable)transaction.GetObject(database.RegAppTableId,
      OpenMode.ForRead);
    if (!applications.Has("SYBERA_NORTH_REFERENCE")) {
      if (!applications.IsWriteEnabled)
        applications.UpgradeOpen();
      var registration = new RegAppTableRecord {
        Name = "SYBERA_NORTH_REFERENCE"
      };
      applications.Add(registration);
      transaction.AddNewlyCreatedDBObject(registration, true);
    }
    // DXF group code 1001 names the application and 1000 holds the string.
    using var data = new ResultBuffer(
      new TypedValue(1001, "SYBERA_NORTH_REFERENCE"),
      new TypedValue(1000, NorthLabelMarker.Encode(reference))
    );
    label.XData = data;
  }

  internal static bool HasMarker(Entity label) {
    try {
      using ResultBuffer data = label.GetXDataForApplication(
        "SYBERA_NORTH_REFERENCE");
      return data != null;
    } catch (Autodesk.AutoCAD.Runtime.Exception) {
      return false;
    }
  }

  internal static NorthReference? Read(Entity label) {
    try {
      using ResultBuffer data = label.GetXDataForApplication(
        "SYBERA_NORTH_REFERENCE");
      TypedValue[] values = data?.AsArray();
      // Exactly two values, the application name and a 1000 string, are required; anything else
      // yields null.
      return values == null || values.Length != 2
        || values[1].TypeCode != 1000
        ? null
        : NorthLabelMarker.Decode(values[1].Value as string);
    } catch (Autodesk.AutoCAD.Runtime.Exception) {
      return null;
    }
  }
}
