/*
 * Lays hazard map overlays onto a drawing beside an already placed aerial photo raster. Attach
 * reads the photo's orientation and prepares and measures each layer's legend PNG.
 * HazardDrawingPlan then decides where every overlay, legend, caption and note goes. Each PNG is
 * written into the photo's folder, registered as a raster definition under a name free in both the
 * image dictionary and that folder, and placed as an image entity; captions and notes become MText
 * in the photo's plane. All drawing changes go through one transaction, and the file batch is
 * completed only after that transaction commits.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;

namespace SybeRa;

internal static partial class HazardAttacher
{
    /// <summary>
    /// Returns only the layer count; no view bounds are computed.
    /// </summary>
    internal static int Attach(
        Database database, string drawingPath, ObjectId photoId,
        IReadOnlyList<HazardLayerImage> images) =>
        Attach(database, drawingPath, photoId, images, false, out _);

    /// <summary>
    /// Also returns bounds taken from the layout and the text boxes, for zooming the view.
    /// </summary>
    internal static int Attach(
        Database database, string drawingPath, ObjectId photoId,
        IReadOnlyList<HazardLayerImage> images, out HazardViewBounds bounds) =>
        Attach(database, drawingPath, photoId, images, true, out bounds);

    /// <summary>
    /// Lays each hazard layer that has data over the photo, with its caption and legend beside the photo and the
    /// notes below them; the images are written beside the photo's own image. Returns the number of layers laid.
    /// </summary>
    private static int Attach(
        Database database, string drawingPath, ObjectId photoId,
        IReadOnlyList<HazardLayerImage> images, bool includeBounds, out HazardViewBounds bounds)
    {
        using UiText.LanguageScope language = UiText.Use(DocumentText.OutputLanguage);
        using HazardFileBatch files = new();
        using Transaction transaction = database.TransactionManager.StartTransaction();
        // Everything is placed relative to this photo: its orientation drives the layout, its
        // definition gives the output folder and base name, and its owner block receives the new
        // entities.
        RasterImage photo = (RasterImage)transaction.GetObject(photoId, OpenMode.ForRead);
        HazardOrientation orientation = FromCad(photo.Orientation);
        Dictionary<string, byte[]> legends = new();
        Dictionary<string, HazardLegendSize> legendSizes = new();
        // Legends are prepared only for layers with data and keyed by layer id, so a repeated id
        // keeps the last legend.
        foreach (HazardLayerImage image in images.Where(image => image.HasData))
        {
            byte[] legend = HazardLegendTranslation.Prepare(ReadLegend(image.Layer), image.Layer,
                UiText.CurrentLanguage, paintLabels: true);
            legends[image.Layer.Id] = legend;
            legendSizes[image.Layer.Id] = PngSize(legend);
        }
        // The layout is given each legend's pixel size, not the PNG bytes, which are looked up
        // again by layer id when placing.
        HazardDrawingLayout layout = HazardDrawingPlan.Build(orientation, images, legendSizes);

        string drawingDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(drawingPath))!;
        ObjectId dictionaryId = RasterImageDef.GetImageDictionary(database);
        DBDictionary dictionary = (DBDictionary)transaction.GetObject(dictionaryId, OpenMode.ForWrite);
        RasterImageDef photoDefinition = (RasterImageDef)transaction.GetObject(photo.ImageDefId, OpenMode.ForRead);
        string photoPath = photoDefinition.SourceFileName;
        // A relative source path on the photo definition is resolved against the drawing's folder,
        // so the output folder is always absolute.
        if (!System.IO.Path.IsPathFullyQualified(photoPath))
        {
            photoPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(drawingDirectory, photoPath));
        }
        // Names start from the dictionary key under which the photo's definition is stored; with
        // no match the fallback stem is used, and with several matches the last one wins.
        string photoName = "hazard";
        foreach (DBDictionaryEntry entry in dictionary)
        {
            if (entry.Value == photo.ImageDefId)
            {
                photoName = entry.Key;
            }
        }
        // State shared by AttachLayer and AppendNote; PNGs go into the photo's own folder, while
        // drawingDirectory is kept for StoreRelativePath.
        AttachState state = new()
        {
            directory = System.IO.Path.GetDirectoryName(photoPath)!,
            files = files,
            dictionary = dictionary,
            transaction = transaction,
            database = database,
            space = (BlockTableRecord)transaction.GetObject(photo.OwnerId, OpenMode.ForWrite),
            drawingDirectory = drawingDirectory,
            photo = photo,
            noteLayer = ImageAttacher.EnsureLayer(database, transaction, HazardDrawingPlan.NoteLayer),
            includeBounds = includeBounds,
            textBounds = new List<HazardViewBounds>(),
        };
        // The output folder is ensured before any PNG is written into it.
        System.IO.Directory.CreateDirectory(state.directory);
        // Per layer, the overlay and its legend share one drawing layer, and the caption goes on
        // the common note layer; names come out as stem_layerId and stem_layerId_legend, suffixed
        // when taken.
        foreach (HazardDrawingImage map in layout.Images)
        {
            ObjectId layer = ImageAttacher.EnsureLayer(database, transaction, map.LayerName);
            HazardRaster raster = map.Source.Image;
            AttachLayer(FreeName(photoName + "_" + map.Source.Layer.Id, ref state),
                raster.PreparedPng ?? raster.ToPng(), map.Overlay, layer, ref state);
            AttachLayer(FreeName(photoName + "_" + map.Source.Layer.Id + "_legend", ref state),
                legends[map.Source.Layer.Id], map.Legend, layer, ref state);
            AppendNote(map.Source.Layer.Name, map.Caption, map.TextHeight, map.LegendWidth, ref state);
        }
        if (layout.Notes.Count > 0)
        {
            // All shared notes go into one MText, one line each.
            AppendNote(string.Join("\n", layout.Notes), layout.NoteTop, layout.TextHeight, layout.NoteWidth, ref state);
        }
        // Bounds are computed only on request; the other overload discards the null placeholder.
        bounds = includeBounds ? HazardZoomWindow.Calculate(orientation, layout, state.textBounds) : null!;
        // The batch is completed only after the commit; if anything throws first, it is disposed
        // without Complete.
        transaction.Commit();
        files.Complete();
        return layout.Images.Count;
    }

    // The legend images ship in the UI assembly, as HazardPdfWindow reads them; a layer without a legend fails
    // as a missing image does.
    private static byte[] ReadLegend(HazardLayer layer) => HazardLegends.Read(layer)
        ?? throw new InvalidOperationException(UiText.Get("HazardPdfWindowxaml.Text011", Language.Japanese));

    // A PNG's width and height, from its IHDR chunk.
    private static HazardLegendSize PngSize(byte[] png) => new(
        System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)),
        System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4)));

    // A definition name that neither the image dictionary nor the image folder holds yet.
    private static string FreeName(string stem, ref AttachState state)
    {
        string name = stem;
        // Both the dictionary key and a same-named PNG on disk must be free; e.g. with photo_flood
        // taken, photo_flood_2 and then photo_flood_3 are tried, suffixes starting at 2.
        for (int suffix = 2; state.dictionary.Contains(name)
            || System.IO.File.Exists(System.IO.Path.Combine(state.directory, name + ".png")); suffix++)
        {
            name = stem + "_" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return name;
    }

    /// <summary>
    /// Backslashes are doubled before braces are escaped, so the backslashes added for braces are
    /// not doubled again; layer names and notes then cannot be read as MText format codes.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");

    /// <summary>
    /// The photo's X and Y axes become U and V; for a raster image their lengths are its width and
    /// height in drawing units, not only directions.
    /// </summary>
    private static HazardOrientation FromCad(CoordinateSystem3d orientation) => new(
        new(orientation.Origin.X, orientation.Origin.Y, orientation.Origin.Z),
        new(orientation.Xaxis.X, orientation.Xaxis.Y, orientation.Xaxis.Z),
        new(orientation.Yaxis.X, orientation.Yaxis.Y, orientation.Yaxis.Z));

    /// <summary>
    /// The inverse of FromCad, giving a new image the placement the layout computed.
    /// </summary>
    private static CoordinateSystem3d ToCad(HazardOrientation orientation) => new(
        new(orientation.Origin.X, orientation.Origin.Y, orientation.Origin.Z),
        new(orientation.U.X, orientation.U.Y, orientation.U.Z),
        new(orientation.V.X, orientation.V.Y, orientation.V.Z));

    /// <summary>
    /// Writes the PNG, registers it under the given name in the image dictionary, and places an
    /// image entity that uses it; returns the entity's id.
    /// </summary>
    private static ObjectId AttachLayer(
        string name, byte[] bytes, HazardOrientation orientation, ObjectId layer,
        ref AttachState state)
    {
        string path = System.IO.Path.Combine(state.directory, name + ".png");
        state.files.Write(path, bytes);
        RasterImageDef definition = new() { SourceFileName = path };
        // The definition loads from the absolute path just written to.
        definition.Load();
        ObjectId definitionId = state.dictionary.SetAt(name, definition);
        state.transaction.AddNewlyCreatedDBObject(definition, true);
        RasterImage image = new();
        image.SetDatabaseDefaults(state.database);
        image.ImageDefId = definitionId;
        image.Orientation = ToCad(orientation);
        // Transparency is on so the overlay's transparent pixels let the photo show through.
        image.ImageTransparency = true;
        image.LayerId = layer;
        ObjectId imageId = state.space.AppendEntity(image);
        state.transaction.AddNewlyCreatedDBObject(image, true);
        // Reactors are enabled and the image is tied to its definition only after both are in the
        // database.
        RasterImage.EnableReactors(true);
        image.AssociateRasterDef(definition);
        ImageAttacher.StoreRelativePath(definition, state.drawingDirectory, path);
        return imageId;
    }

    /// <summary>
    /// MText lies in the photo's plane: the normal is the plane's unit normal, the direction is the
    /// photo's X axis, and the text hangs from its top-left corner, wrapping at the given width.
    /// </summary>
    private static void AppendNote(
        string text, HazardVector3 top, double height, double width, ref AttachState state)
    {
        Vector3d up = state.photo.Orientation.Xaxis.CrossProduct(state.photo.Orientation.Yaxis).GetNormal();
        MText note = new();
        note.SetDatabaseDefaults(state.database);
        if (UiText.CurrentLanguage == Language.Japanese)
        {
            note.TextStyleId = ImageAttacher.EnsureJapaneseTextStyle(state.database, state.transaction);
        }
        // Newlines become MText paragraph breaks only after escaping, so those inserted
        // backslashes are not doubled.
        note.Contents = DrawingTextFont.Format(Escape(text).Replace("\n", "\\P"), UiText.CurrentLanguage);
        note.TextHeight = height;
        note.Width = width;
        note.Attachment = AttachmentPoint.TopLeft;
        note.Normal = up;
        note.Direction = state.photo.Orientation.Xaxis.GetNormal();
        note.Location = new(top.X, top.Y, top.Z);
        note.LayerId = state.noteLayer;
        state.space.AppendEntity(note);
        state.transaction.AddNewlyCreatedDBObject(note, true);
        if (state.includeBounds)
        {
            // Extents are read after the note is in the database, and only when bounds were asked
            // for.
            Extents3d extents = note.GeometricExtents;
            state.textBounds.Add(new(
                new(extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z),
                new(extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z)));
        }
    }

    /// <summary>
    /// Passed by ref so every helper works on one copy; most fields are references shared with
    /// Attach.
    /// </summary>
    private struct AttachState
    {
        public string directory;
        public HazardFileBatch files;
        public DBDictionary dictionary;
        public Transaction transaction;
        public Database database;
        public BlockTableRecord space;
        public string drawingDirectory;
        public RasterImage photo;
        public ObjectId noteLayer;
        public bool includeBounds;
        public List<HazardViewBounds> textBounds;
    }
}
