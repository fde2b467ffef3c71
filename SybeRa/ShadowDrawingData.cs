/*
 * Scans the model space of an AutoCAD database inside one read-only transaction and turns what it
 * finds into Core data. Raster images whose definition name or source file name parses to a
 * location become photos, with their placement axes, resolved file path and date. Block references
 * and text on one fixed layer become north-symbol and north-label candidates, and Core matches
 * these against the photos. Separately, `Buildings` converts selected model-space entities into
 * footprint rows: polyline vertices, a convex hull of a block's inner geometry, or an extents box
 * as the last fallback. Every 3D value is projected to XY through the `XY` helpers.
 */
namespace SybeRa;

/// <summary>Reads image references and north symbols from the current AutoCAD drawing.</summary>
internal static class ShadowDrawingData
{
    /// <summary>
    /// Drops Z. Photos keep the Z parts of their axes in separate properties instead.
    /// </summary>
    private static Core.ShadowPoint XY(Autodesk.AutoCAD.Geometry.Point3d p) => new(p.X, p.Y);

    private static Core.ShadowPoint XY(Autodesk.AutoCAD.Geometry.Vector3d v) => new(v.X, v.Y);

    /// <summary>
    /// No Commit is called, so the transaction serves only for reading. `definitions` is filled
    /// first because each image lookup below depends on it.
    /// </summary>
    internal static ShadowDrawingSnapshot Read(Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        using var tr = database.TransactionManager.StartTransaction();
        var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        var model = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(blockTable[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        var photos = new List<Core.ShadowPhoto>();
        var symbols = new List<Core.ShadowNorthSymbol>();
        var labels = new List<Core.ShadowNorthLabel>();
        // Maps each image definition's object id to its key in the image dictionary. That key is
        // the first text tried for a location.
        var definitions = new Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, string>();
        // A drawing without images can have no image dictionary. In that case the map stays empty
        // and every definition name falls back to "".
        var dictionaryId = Autodesk.AutoCAD.DatabaseServices.RasterImageDef.GetImageDictionary(database);
        if (!dictionaryId.IsNull)
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry entry
                in (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(dictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                definitions[entry.Value] = entry.Key;
        }

        // Counts every model-space object, including non-entities and skipped ones. An image that
        // is the third object gets 3 even if the first two were lines, so the value reflects
        // model-space order, not the index among photos.
        long drawOrder = 0;
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in model)
        {
            ++drawOrder;
            if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                is not Autodesk.AutoCAD.DatabaseServices.Entity entity)
                continue;

            // Every path through this branch ends in `continue`, so a raster image is never
            // treated as a north symbol, whatever its layer.
            if (entity is Autodesk.AutoCAD.DatabaseServices.RasterImage image && !image.ImageDefId.IsNull)
            {
                try
                {
                    var definition = (Autodesk.AutoCAD.DatabaseServices.RasterImageDef)tr.GetObject(
                        image.ImageDefId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // `TryGetValue` leaves the name null when the definition is missing from the
                    // dictionary, and the next line turns that into "".
                    definitions.TryGetValue(image.ImageDefId, out string? definitionName);
                    definitionName ??= "";
                    // The dictionary name is tried before the source file name. If neither parses
                    // to a location, the image is not a photo and is skipped.
                    Core.LatLng? coordinates = Core.ShadowPhotoLocation.Parse(definitionName)
                                               ?? Core.ShadowPhotoLocation.Parse(definition.SourceFileName);
                    if (coordinates is null)
                        continue;
                    Autodesk.AutoCAD.Geometry.CoordinateSystem3d system = image.Orientation;
                    // Takes `ActiveFileName` when it is non-blank and otherwise uses
                    // `SourceFileName`.
                    string stored = string.IsNullOrWhiteSpace(definition.ActiveFileName)
                        ? definition.SourceFileName : definition.ActiveFileName;
                    string? absolute = null;
                    try
                    {
                        // A relative stored path is resolved only when the drawing folder is
                        // itself fully qualified. For example, "img\a.jpg" beside "C:\p\d.dwg"
                        // gives "C:\p\img\a.jpg". Otherwise `absolute` stays null, and path errors
                        // caught below also leave it null without dropping the photo.
                        string drawingFolder = System.IO.Path.GetDirectoryName(database.Filename) ?? "";
                        if (!string.IsNullOrWhiteSpace(stored)
                            && (System.IO.Path.IsPathFullyQualified(stored) || System.IO.Path.IsPathFullyQualified(drawingFolder)))
                        {
                            // Keep only explicit/current-drawing paths. Do not guess an absolute path for a
                            // merely relative identifier that came from another machine's drawing.
                            absolute = System.IO.Path.GetFullPath(System.IO.Path.IsPathFullyQualified(stored)
                                ? stored : System.IO.Path.Combine(drawingFolder, stored));
                        }
                    }
                    catch (Exception ex) when (ex is ArgumentException or System.IO.IOException or NotSupportedException)
                    {
                    }
                    // `coordinates` is known to be non-null at this point. An empty definition
                    // name is replaced by UI text. The Z components go into separate properties
                    // because `XY` discards them.
                    photos.Add(new Core.ShadowPhoto(
                        id.Handle.ToString(),
                        definitionName.Length > 0 ? definitionName : Core.UiText.Get("ShadowDrawingHost.Text001"),
                        coordinates.GetValueOrDefault(),
                        XY(system.Origin), XY(system.Xaxis), XY(system.Yaxis),
                        drawOrder)
                    {
                        DefinitionId = image.ImageDefId.Handle.ToString(),
                        SourcePath = absolute,
                        Placement = HazardPhotoXData.Read(image),
                        DateInfo = ReadPhotoDate(image, absolute),
                        OriginZ = system.Origin.Z,
                        XAxisZ = system.Xaxis.Z,
                        YAxisZ = system.Yaxis.Z
                    });
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // A damaged image definition must not block import of the remaining photos.
                }
                continue;
            }

            // The layer comparison is an exact, case-sensitive string match. Entities on this
            // layer other than block references, MText and DBText are ignored.
            if (entity.Layer == "SYBERA_方位")
            {
                if (entity is Autodesk.AutoCAD.DatabaseServices.BlockReference block)
                {
                    // A dynamic block reference reads its name from `DynamicBlockTableRecord`,
                    // which gives the base definition's name rather than the record the reference
                    // currently points to.
                    Autodesk.AutoCAD.DatabaseServices.ObjectId definitionId = block.IsDynamicBlock
                        ? block.DynamicBlockTableRecord : block.BlockTableRecord;
                    string name = ((Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord)tr.GetObject(
                        definitionId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Name;
                    // The rotation is derived from the block's unit X and Y axes after the block
                    // transform, together with its normal.
                    Autodesk.AutoCAD.Geometry.Matrix3d transform = block.BlockTransform;
                    double? rotation = Core.ShadowSetup.NorthSymbolRotation(
                        XY(Autodesk.AutoCAD.Geometry.Vector3d.XAxis.TransformBy(transform)),
                        XY(Autodesk.AutoCAD.Geometry.Vector3d.YAxis.TransformBy(transform)),
                        block.Normal.X, block.Normal.Y, block.Normal.Z);
                    // When `NorthSymbolRotation` returns null, the symbol is still kept with
                    // rotation 0, and the last argument flags that the rotation could not be
                    // derived.
                    symbols.Add(new Core.ShadowNorthSymbol(XY(block.Position), rotation ?? 0, name, rotation is null));
                }
                else if (entity is Autodesk.AutoCAD.DatabaseServices.MText label)
                    labels.Add(new Core.ShadowNorthLabel(XY(label.Location), label.Text.Trim())
                    {
                        Reference = NorthLabelXData.Read(label),
                        HasReferenceMarker = NorthLabelXData.HasMarker(label)
                    });
                else if (entity is Autodesk.AutoCAD.DatabaseServices.DBText text)
                    labels.Add(new Core.ShadowNorthLabel(XY(text.Position), text.TextString.Trim())
                    {
                        Reference = NorthLabelXData.Read(text),
                        HasReferenceMarker = NorthLabelXData.HasMarker(text)
                    });
            }
        }

        // A single image definition can be inserted multiple times; drop exact duplicates.
        IReadOnlyList<Core.ShadowPhoto> imageStack = Core.ShadowPhotos.Distinct(photos);
        // The two parts of the returned pair go straight into the snapshot next to the
        // deduplicated photo list.
        var pairs = Core.ShadowSetup.MatchNorthCandidates(imageStack, symbols, labels);
        return new ShadowDrawingSnapshot(imageStack, pairs.Item1, pairs.Item2);
    }

    /// <summary>
    /// A date stored in the image's XData is used only when it resolves to `Fetched`. Any other
    /// embedded result is discarded, and the date is resolved again from the file's creation and
    /// last-write times. Both times stay null when the path is null, the file is missing, or
    /// reading them throws.
    /// </summary>
    private static Core.ShadowPhotoDate ReadPhotoDate(
        Autodesk.AutoCAD.DatabaseServices.RasterImage image, string? sourcePath)
    {
        Core.ShadowPhotoDate embedded = Core.ShadowPhotoDates.Resolve(
            PhotoInfoXDataStore.Read(image), null, null);
        if (embedded.Kind == Core.ShadowPhotoDateKind.Fetched)
            return embedded;
        DateTimeOffset? created = null, modified = null;
        try
        {
            if (sourcePath is not null && System.IO.File.Exists(sourcePath))
            {
                // The UTC `DateTime` values produce offsets of zero.
                created = new DateTimeOffset(System.IO.File.GetCreationTimeUtc(sourcePath));
                modified = new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(sourcePath));
            }
        }
        catch (Exception)
        {
            // Metadata unavailability must not prevent a valid image from importing.
        }
        return Core.ShadowPhotoDates.Resolve(null, created, modified);
    }

    /// <summary>
    /// Returns one row per usable selected entity. Entities not owned by model space, and entities
    /// whose extents cannot be read when no vertices were found, are skipped. `heightM` is
    /// formatted with the invariant culture, so the text always uses a dot as the decimal
    /// separator.
    /// </summary>
    internal static IReadOnlyList<ShadowBuildingRow> Buildings(
        Autodesk.AutoCAD.DatabaseServices.Database database,
        IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids, double heightM)
    {
        using var tr = database.TransactionManager.StartTransaction();
        var rows = new List<ShadowBuildingRow>();
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ids)
        {
            if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                is not Autodesk.AutoCAD.DatabaseServices.Entity entity)
                continue;
            if (entity.OwnerId != Autodesk.AutoCAD
                .DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(database))
                continue;
            IReadOnlyList<Core.ShadowPoint> raw;
            // The default kind applies to entity types that reach the extents-box fallback.
            string kind = Core.UiText.Get("ShadowDrawingHost.Text003");
            if (entity is Autodesk.AutoCAD.DatabaseServices.Polyline light)
            {
                var points = new List<Core.ShadowPoint>();
                for (int i = 0; i < light.NumberOfVertices; i++)
                    points.Add(XY(light.GetPoint3dAt(i)));
                raw = points;
                kind = Core.UiText.Get("ShadowDrawingHost.Text004");
            }
            else if (entity is Autodesk.AutoCAD.DatabaseServices.Polyline2d heavy)
            {
                raw = Vertices(heavy, tr).Select(XY).ToList();
                kind = Core.UiText.Get("ShadowDrawingHost.Text004");
            }
            else if (entity is Autodesk.AutoCAD.DatabaseServices.Polyline3d fit)
            {
                raw = Vertices(fit, tr).Select(XY).ToList();
                kind = Core.UiText.Get("ShadowDrawingHost.Text004");
            }
            else if (entity is Autodesk.AutoCAD.DatabaseServices.BlockReference block)
            {
                // Only the definition's lines, points and polylines contribute vertices. Nested
                // blocks, arcs, circles and other types are ignored. Each point is mapped into
                // world space by `Add` and the points are reduced to a hull. An AutoCAD read
                // failure leaves the list empty, so the entity falls through to the extents box.
                try
                {
                    var points = new List<Core.ShadowPoint>();
                    var definition = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                        block.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId innerId in definition)
                    {
                        if (tr.GetObject(innerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                            is not Autodesk.AutoCAD.DatabaseServices.Entity inner)
                            continue;
                        if (inner is Autodesk.AutoCAD.DatabaseServices.Line line)
                        {
                            Add(line.StartPoint, block, points);
                            Add(line.EndPoint, block, points);
                        }
                        else if (inner is Autodesk.AutoCAD.DatabaseServices.DBPoint point)
                            Add(point.Position, block, points);
                        else if (inner is Autodesk.AutoCAD.DatabaseServices.Polyline lightInner)
                            for (int vertex = 0; vertex < lightInner.NumberOfVertices; vertex++)
                                Add(lightInner.GetPoint3dAt(vertex), block, points);
                        else if (inner is Autodesk.AutoCAD.DatabaseServices.Polyline2d heavyInner)
                            foreach (Autodesk.AutoCAD.Geometry.Point3d pt in Vertices(heavyInner, tr))
                                Add(pt, block, points);
                        else if (inner is Autodesk.AutoCAD.DatabaseServices.Polyline3d fitInner)
                            foreach (Autodesk.AutoCAD.Geometry.Point3d pt in Vertices(fitInner, tr))
                                Add(pt, block, points);
                    }
                    raw = Core.ShadowGeometry.Hull(points);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Empty and reported below; reading failure is not an
                    // exception in the user's running command.
                    raw = Array.Empty<Core.ShadowPoint>();
                }
                kind = Core.UiText.Get("ShadowDrawingHost.Text005");
            }
            else
                raw = Array.Empty<Core.ShadowPoint>();

            // The list is copied so the extents fallback can add points to it.
            var defined = raw.ToList();
            string bboxWarning = "";
            // The extents box corners run (minX,minY), (maxX,minY), (maxX,maxY), (minX,maxY). Only
            // block references receive the warning text. If the extents cannot be read, the entity
            // produces no row.
            if (defined.Count == 0)
            {
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Extents3d box = entity.GeometricExtents;
                    defined.AddRange([ new Core.ShadowPoint(box.MinPoint.X, box.MinPoint.Y),
                                       new Core.ShadowPoint(box.MaxPoint.X, box.MinPoint.Y),
                                       new Core.ShadowPoint(box.MaxPoint.X, box.MaxPoint.Y),
                                       new Core.ShadowPoint(box.MinPoint.X, box.MaxPoint.Y) ]);
                    if (entity is Autodesk.AutoCAD.DatabaseServices.BlockReference)
                        bboxWarning = Core.UiText.Get("ShadowDrawingHost.Text006");
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    continue;
                }
            }
            // When cleaning leaves exactly two points, they are widened to their bounding box. A
            // line from (0,0) to (10,5) becomes (0,0), (10,0), (10,5), (0,5).
            defined = Core.ShadowGeometry.CleanRing(defined).ToList();
            if (defined.Count == 2)
            {
                bboxWarning = Core.UiText.Get("ShadowDrawingHost.Text007");
                defined = Bounds(defined);
            }
            // A single remaining point is still kept as a row. Entities with zero points are
            // dropped.
            if (defined.Count >= 1)
                rows.Add(new ShadowBuildingRow
                {
                    Kind = kind,
                    Corners = [.. defined],
                    SourceId = id.Handle.ToString(),
                    HeightText = heightM.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    SourceWarning = bboxWarning
                });
        }
        return rows;
    }

    /// <summary>
    /// The enumeration is lazy and reads vertices through `tr`, so it must be consumed while that
    /// transaction is open. The callers above consume it with `ToList` or `foreach` inside the
    /// transaction. Spline control vertices are skipped.
    /// </summary>
    static IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> Vertices(
        Autodesk.AutoCAD.DatabaseServices.Polyline2d polyline,
        Autodesk.AutoCAD.DatabaseServices.Transaction tr)
    {
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in polyline)
        {
            var vertex = (Autodesk.AutoCAD.DatabaseServices.Vertex2d)tr.GetObject(
                id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            // `VertexPosition` yields the vertex in world coordinates, because a 2D vertex stores
            // its position in the polyline's own plane.
            if (vertex.VertexType != Autodesk.AutoCAD.DatabaseServices.Vertex2dType.SplineControlVertex)
                yield return polyline.VertexPosition(vertex);
        }
    }

    /// <summary>
    /// Works like the 2D overload: it is lazy, tied to `tr`, and skips control vertices. A 3D
    /// vertex's `Position` is already in world coordinates.
    /// </summary>
    static IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> Vertices(
        Autodesk.AutoCAD.DatabaseServices.Polyline3d polyline,
        Autodesk.AutoCAD.DatabaseServices.Transaction tr)
    {
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in polyline)
        {
            var vertex = (Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d)tr.GetObject(
                id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            if (vertex.VertexType != Autodesk.AutoCAD.DatabaseServices.Vertex3dType.ControlVertex)
                yield return vertex.Position;
        }
    }

    /// <summary>
    /// Returns the axis-aligned box corners in the same order as the extents fallback. `Min` and
    /// `Max` throw on an empty list, and the only caller passes exactly two points.
    /// </summary>
    static List<Core.ShadowPoint> Bounds(IReadOnlyList<Core.ShadowPoint> points)
    {
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        return [ new(minX, minY), new(maxX, minY), new(maxX, maxY), new(minX, maxY) ];
    }

    /// <summary>
    /// Maps a point from block-definition space into world space through the reference's
    /// `BlockTransform`, which includes its position, scale, rotation and normal, before projecting
    /// it to XY.
    /// </summary>
    static void Add(Autodesk.AutoCAD.Geometry.Point3d point,
                    Autodesk.AutoCAD.DatabaseServices.BlockReference block,
                    List<Core.ShadowPoint> points)
    {
        points.Add(XY(point.TransformBy(block.BlockTransform)));
    }
}
