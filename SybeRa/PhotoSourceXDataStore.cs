/*
 * Keeps the imagery source of a raster image in XData under its own application name. Write
 * registers that name on first use within the caller's transaction, then sets the image's XData to
 * the encoded values. Both Read overloads convert the buffer into values for
 * PhotoSourceXData.Decode; the overload taking an id opens the image itself.
 */
using SybeRa.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace SybeRa;

internal static class PhotoSourceXDataStore
{
    internal static void Write(Database database, Transaction transaction, RasterImage photo, ImagerySource source)
    {
        var registryTable = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        // The name must be registered in the drawing before an entity can carry XData under it.
        // The table is upgraded to write only when a record actually has to be added.
        if (!registryTable.Has(PhotoSourceXData.ApplicationName))
        {
            registryTable.UpgradeOpen();
            var record = new RegAppTableRecord { Name = PhotoSourceXData.ApplicationName };
            registryTable.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        using var resultBuffer = new ResultBuffer(
            PhotoSourceXData.Encode(source).Select(value => new TypedValue(value.Code, value.Value)).ToArray());
        photo.XData = resultBuffer;
    }

    internal static ImagerySource? Read(RasterImage photo) => PhotoSourceXData.Decode(ReadValues(photo));

    /// <summary>
    /// Opens its own open-close transaction to read by id. An id that does not refer to a raster
    /// image gives null.
    /// </summary>
    internal static ImagerySource? Read(Database database, ObjectId photoId)
    {
        using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        return transaction.GetObject(photoId, OpenMode.ForRead) is RasterImage photo
            ? Read(photo)
            : (ImagerySource?)null;
    }

    private static IReadOnlyList<PhotoSourceXDataValue>? ReadValues(RasterImage photo)
    {
        try
        {
            using ResultBuffer? resultBuffer = photo.GetXDataForApplication(PhotoSourceXData.ApplicationName);
            // No XData for the application gives null rather than an empty list. An AutoCAD
            // runtime error also gives null, so Decode receives the same input in both cases.
            return resultBuffer?.AsArray()
                .Select(value => new PhotoSourceXDataValue(value.TypeCode, value.Value))
                .ToArray();
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return null;
        }
    }
}
