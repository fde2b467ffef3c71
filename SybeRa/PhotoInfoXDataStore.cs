/*
 * Stores a PhotoInfo on a raster image as XData under its own registered application and reads it
 * back. Write works inside the caller's transaction: it registers the application name on first
 * use, then sets the image's XData to the encoded values. Read needs no transaction.
 */
using SybeRa.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace SybeRa;

internal static class PhotoInfoXDataStore
{
    internal static void Write(Database database, Transaction transaction, RasterImage photo,
        PhotoInfo info)
    {
        // The registry record has to exist once per drawing before any entity
        // carries XData under the application.
        var registryTable = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (!registryTable.Has(PhotoInfoXData.ApplicationName))
        {
            // The table was opened for read, so it must be upgraded to write before a record can
            // be added.
            registryTable.UpgradeOpen();
            var record = new RegAppTableRecord { Name = PhotoInfoXData.ApplicationName };
            registryTable.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        using var resultBuffer = new ResultBuffer(
            PhotoInfoXData.Encode(info).Select(value => new TypedValue(value.Code, value.Value)).ToArray());
        photo.XData = resultBuffer;
    }

    internal static PhotoInfo? Read(RasterImage photo)
    {
        try
        {
            using ResultBuffer? resultBuffer = photo.GetXDataForApplication(PhotoInfoXData.ApplicationName);
            // When the image has no XData for the application, the buffer is null and Decode
            // receives null. An AutoCAD runtime error while reading also yields null.
            return PhotoInfoXData.Decode(resultBuffer?.AsArray()
                .Select(value => new PhotoInfoXDataValue(value.TypeCode, value.Value)).ToArray());
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return null;
        }
    }
}
