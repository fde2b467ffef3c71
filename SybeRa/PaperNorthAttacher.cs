/*
 * Lists a drawing's paper-space layouts, reads and writes a per-layout paper north offset, and
 * inserts a north block reference into a layout's paper space. Each offset is stored as one text
 * value in an Xrecord under a fixed key in the layout's extension dictionary. Sheets and Positions
 * only read, inside their own open-close transaction. SavePositions and Attach change objects
 * through the caller's transaction, so nothing they do is kept until that transaction is
 * committed. Attach rotates the block from a model angle and the viewport twists, has PaperNorth
 * compute its scale and position, and tags it with XData. References found by that tag are erased
 * only after the new one is in place.
 */
using SybeRa.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SybeRa;

/// <summary>
/// Displays oriented paper north indicators.
/// </summary>
static class PaperNorthAttacher
{
    /// <summary>
    /// Returns all layout sheet names ordered by tab position.
    /// </summary>
    /// <param name="database">The drawing database.</param>
    public static IReadOnlyList<string> Sheets(Database database)
    {
        // Only reads happen here, so the open-close transaction is disposed at the end of the
        // method without Commit.
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);

        var sheets = new List<(string Name, int TabOrder)>();
        foreach (DBDictionaryEntry entry in layouts)
        {
            var layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
            // The Model layout is left out, so only paper-space sheets are returned.
            if (!layout.ModelType)
            {
                sheets.Add((layout.LayoutName, layout.TabOrder));
            }
        }

        // Layouts with tab orders 2 and 1 come back with the tab-1 name first. OrderBy is stable,
        // so equal tab orders keep dictionary order.
        return sheets.OrderBy(sheet => sheet.TabOrder).Select(sheet => sheet.Name).ToArray();
    }

    /// <summary>
    /// Returns stored paper north offsets.
    /// </summary>
    /// <param name="database">The drawing database.</param>
    public static IReadOnlyList<PaperNorthPosition> Positions(Database database)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
        var positions = new List<PaperNorthPosition>();

        foreach (DBDictionaryEntry entry in layouts)
        {
            var layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
            // A layout with no extension dictionary has no stored offset. It is skipped instead of
            // getting a dictionary, because the layout is open only for read.
            if (layout.ModelType || layout.ExtensionDictionary.IsNull)
            {
                continue;
            }

            var extension = (DBDictionary)transaction.GetObject(layout.ExtensionDictionary, OpenMode.ForRead);
            if (!extension.Contains("SYBERA_PAPER_NORTH_POSITION"))
            {
                continue;
            }

            // If something other than an Xrecord sits under the key, it is ignored.
            if (transaction.GetObject(extension.GetAt("SYBERA_PAPER_NORTH_POSITION"), OpenMode.ForRead)
                is Xrecord record)
            {
                using ResultBuffer? data = record.Data;
                TypedValue[]? values = data?.AsArray();
                // Only a single value with type code 1 (DxfCode.Text, the shape SavePositions
                // writes) is passed on. Any other shape gives Decode a null, and a null result
                // from Decode drops the layout.
                string? encoded = values is { Length: 1 } && values[0].TypeCode == 1 ? values[0].Value as string : null;
                PaperNorthPosition? position = PaperNorthPositions.Decode(layout.LayoutName, encoded);
                if (position is not null)
                {
                    positions.Add(position);
                }
            }
        }

        return positions;
    }

    /// <summary>
    /// Stores independent paper north offsets.
    /// </summary>
    /// <param name="database">The drawing database.</param>
    /// <param name="transaction">The active transaction.</param>
    /// <param name="rows">The constrained positions.</param>
    public static void SavePositions(Database database, Transaction transaction,
        IReadOnlyList<PaperNorthPosition> rows)
    {
        var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
        foreach (PaperNorthPosition row in rows)
        {
            // An unknown sheet throws in the middle of the loop. Rows handled before it have
            // already changed objects in the caller's transaction, and the caller decides whether
            // to commit or abort.
            if (!layouts.Contains(row.Sheet))
            {
                throw new InvalidOperationException(UiText.Get("PaperNorthAttacher.Text001"));
            }
            var layout = (Layout)transaction.GetObject(layouts.GetAt(row.Sheet), OpenMode.ForRead);
            // Rows that name the Model layout are skipped without error.
            if (layout.ModelType)
            {
                continue;
            }

            // When ShouldStore is false, any stored record is deleted instead of overwritten.
            bool store = PaperNorthPositions.ShouldStore(row);
            if (layout.ExtensionDictionary.IsNull)
            {
                // No extension dictionary is created just to find there is nothing to delete.
                if (!store)
                {
                    continue;
                }
                // The layout was opened for read, and it must be open for write before it can get
                // an extension dictionary.
                layout.UpgradeOpen();
                layout.CreateExtensionDictionary();
            }

            var extension = (DBDictionary)transaction.GetObject(layout.ExtensionDictionary, OpenMode.ForWrite);
            if (!store)
            {
                if (extension.Contains("SYBERA_PAPER_NORTH_POSITION"))
                {
                    ObjectId id = extension.GetAt("SYBERA_PAPER_NORTH_POSITION");
                    // The dictionary entry is removed and the record is erased, so neither an
                    // empty key nor an orphaned record is left behind.
                    extension.Remove("SYBERA_PAPER_NORTH_POSITION");
                    transaction.GetObject(id, OpenMode.ForWrite).Erase();
                }
                continue;
            }

            Xrecord record;
            if (extension.Contains("SYBERA_PAPER_NORTH_POSITION"))
            {
                var existing = transaction.GetObject(extension.GetAt("SYBERA_PAPER_NORTH_POSITION"),
                    OpenMode.ForWrite);
                if (existing is Xrecord xrecord)
                {
                    record = xrecord;
                }
                else
                {
                    // If the key holds some other object type, that object is replaced by a new
                    // Xrecord.
                    extension.Remove("SYBERA_PAPER_NORTH_POSITION");
                    existing.Erase();
                    record = new Xrecord();
                    extension.SetAt("SYBERA_PAPER_NORTH_POSITION", record);
                    // The new record is registered with the transaction after it is added to the
                    // dictionary, so the transaction owns it.
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
            }
            else
            {
                record = new Xrecord();
                extension.SetAt("SYBERA_PAPER_NORTH_POSITION", record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }
            // The encoded row becomes the record's only value, as a DxfCode.Text entry, which is
            // the shape Positions reads back.
            using var data = new ResultBuffer(new TypedValue((int)DxfCode.Text, PaperNorthPositions.Encode(row)));
            record.Data = data;
        }
    }

    /// <summary>
    /// Creates a fixed sheet-annotation north indicator.
    /// </summary>
    /// <param name="database">The drawing database.</param>
    /// <param name="transaction">The active transaction.</param>
    /// <param name="sheet">The target layout name.</param>
    /// <param name="blockId">The block started with WBLOCK.</param>
    /// <param name="layerId">The existing layer.</param>
    /// <param name="modelDeg">Model +Y mapped to AutoCAD's counterclockwise document frame.</param>
    /// <param name="position">The optional independent bottom-left offset.</param>
    public static void Attach(Database database, Transaction transaction, string sheet,
        ObjectId blockId, ObjectId layerId, double modelDeg, PaperNorthPosition? position = null)
    {
        var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
        if (!layouts.Contains(sheet))
        {
            // Uses the same message as SavePositions for a missing sheet. All validation throws
            // before anything is written.
            throw new InvalidOperationException(UiText.Get("PaperNorthAttacher.Text001"));
        }

        var layout = (Layout)transaction.GetObject(layouts.GetAt(sheet), OpenMode.ForRead);
        if (layout.ModelType)
        {
            throw new InvalidOperationException(UiText.Get("PaperNorthAttacher.Text002"));
        }

        // Only inches and millimeters are accepted. Any other paper unit throws before the block
        // is touched.
        PaperNorthUnit unit = layout.PlotPaperUnits switch
        {
            PlotPaperUnit.Inches => PaperNorthUnit.Inches,
            PlotPaperUnit.Millimeters => PaperNorthUnit.Millimeters,
            _ => throw new InvalidOperationException(UiText.Get("PaperNorthAttacher.Text003"))
        };
        int rotation = layout.PlotRotation switch
        {
            PlotRotation.Degrees000 => 0,
            PlotRotation.Degrees090 => 90,
            PlotRotation.Degrees180 => 180,
            PlotRotation.Degrees270 => 270,
            _ => throw new InvalidOperationException(UiText.Get("PaperNorthAttacher.Text004"))
        };
        Point2d paperSize = layout.PlotPaperSize;
        Extents2d margins = layout.PlotPaperMargins;
        var paperSettings = new PaperNorthSettings(paperSize.X, paperSize.Y,
            margins.MinPoint.X, margins.MinPoint.Y, margins.MaxPoint.X, margins.MaxPoint.Y, 0, 0, rotation, unit);
        // Each flag depends on the one before it. An extents or window plot makes all three false,
        // and a custom scale on a layout plot makes only layoutPlot true.
        bool layoutPlot = layout.PlotType == PlotType.Layout;
        bool standardScale = layoutPlot && layout.UseStandardScale;
        bool scaleToFit = standardScale && layout.StdScaleType == StdScaleType.ScaleToFit;
        PaperNorthPlotSettings? fixedPlot = null;
        if (PaperNorth.UsesFixedLayoutPlot(layoutPlot, standardScale, scaleToFit))
        {
            Point2d origin = layout.PlotOrigin;
            CustomScale scale = layout.CustomPrintScale;
            // The plot scale is the custom ratio. For example, a numerator of 1 and a denominator
            // of 2 gives 0.5.
            fixedPlot = new PaperNorthPlotSettings(origin.X, origin.Y, scale.Numerator / scale.Denominator);
        }
        PaperNorthSettings settings = PaperNorth.PlacementSettings(paperSettings, fixedPlot);

        // Viewport ids are collected first, so that IsModelViewport can tell which Viewport
        // entities count toward the twist list.
        var viewportIds = layout.GetViewports().Cast<ObjectId>().ToArray();
        var container = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        var modelTwists = new List<double>();
        var previous = new List<ObjectId>();
        foreach (ObjectId entityId in container)
        {
            DBObject entity = transaction.GetObject(entityId, OpenMode.ForRead);
            if (entity is Viewport viewport && PaperNorth.IsModelViewport(entityId, viewportIds))
            {
                // Twist is stored in radians and converted to degrees. For example, π/2 gives 90.
                modelTwists.Add(viewport.TwistAngle * 180.0 / Math.PI);
            }
            if (entity is BlockReference existingReference)
            {
                using ResultBuffer? data = existingReference.GetXDataForApplication("SYBERA_PAPER_NORTH");
                TypedValue[]? values = data?.AsArray();
                // The XData must be exactly the registered application name followed by one ASCII
                // string. Anything else gives Replaces a null.
                string? stored = values is { Length: 2 } &&
                                 values[0].TypeCode == (int)DxfCode.ExtendedDataRegAppName &&
                                 values[1].TypeCode == (int)DxfCode.ExtendedDataAsciiString
                    ? values[1].Value as string
                    : null;
                if (PaperNorth.Replaces(sheet, layout.LayoutName, true, stored))
                {
                    // Matching references are only collected here. They are erased at the end,
                    // after the new reference exists.
                    previous.Add(entityId);
                }
            }
        }

        var registry = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        // The application name is registered before XData using it is attached, because AutoCAD
        // rejects XData for an unregistered application.
        if (!registry.Has("SYBERA_PAPER_NORTH"))
        {
            registry.UpgradeOpen();
            var record = new RegAppTableRecord { Name = "SYBERA_PAPER_NORTH" };
            registry.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        double rotationDeg = PaperNorth.Rotation(modelDeg, modelTwists);
        var reference = new BlockReference(new Point3d(0, 0, 0), blockId);
        reference.SetDatabaseDefaults(database);
        reference.LayerId = layerId;
        // The reference is added to the database before it is measured, so that extents can be
        // taken both at zero rotation and after rotating.
        container.AppendEntity(reference);
        transaction.AddNewlyCreatedDBObject(reference, true);
        Extents3d rest = reference.GeometryExtentsBestFit();
        reference.Rotation = rotationDeg * Math.PI / 180.0;
        Extents3d rotated = reference.GeometryExtentsBestFit();
        // Each box is built from the left X, the top Y, the width and the height. For extents
        // (0,0)–(10,20), this gives (0, 20, 10, 20).
        var restBox = new UpBox(rest.MinPoint.X, rest.MaxPoint.Y, rest.MaxPoint.X - rest.MinPoint.X,
            rest.MaxPoint.Y - rest.MinPoint.Y);
        var box = new UpBox(rotated.MinPoint.X, rotated.MaxPoint.Y, rotated.MaxPoint.X - rotated.MinPoint.X,
            rotated.MaxPoint.Y - rotated.MinPoint.Y);
        // The stored offset is used only when both X and Y have values. Otherwise PaperNorth
        // chooses the position itself.
        PaperNorthPlacement placement = position?.X is { } x && position.Y is { } y
            ? PaperNorth.PlaceAt(settings, restBox, box, rotationDeg, x, y)
            : PaperNorth.Place(settings, restBox, box, rotationDeg);

        // The same scale is applied to all three axes.
        reference.ScaleFactors = new Scale3d(placement.Scale);
        reference.Position = new Point3d(placement.X, placement.Y, 0);
        using (var data = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, "SYBERA_PAPER_NORTH"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "north-v1")))
        {
            // This tag is what a later Attach on the same sheet reads when it looks for references
            // to replace.
            reference.XData = data;
        }
        foreach (ObjectId old in previous)
        {
            transaction.GetObject(old, OpenMode.ForWrite).Erase();
        }
    }
}
