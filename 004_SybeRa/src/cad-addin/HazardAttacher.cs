using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;

namespace SybeRa;

internal static partial class HazardAttacher
{
    internal static int Attach(
        Database database, string drawingPath, ObjectId photoId,
        IReadOnlyList<HazardLayerImage> images) =>
        Attach(database, drawingPath, photoId, images, false, out _);

    internal static int Attach(
        Database database, string drawingPath, ObjectId photoId,
        IReadOnlyList<HazardLayerImage> images, out HazardViewBounds bounds) =>
        Attach(database, drawingPath, photoId, images, true, out bounds);

    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");

    private static HazardOrientation FromCad(CoordinateSystem3d orientation) => new(
        new(orientation.Origin.X, orientation.Origin.Y, orientation.Origin.Z),
        new(orientation.Xaxis.X, orientation.Xaxis.Y, orientation.Xaxis.Z),
        new(orientation.Yaxis.X, orientation.Yaxis.Y, orientation.Yaxis.Z));

    private static CoordinateSystem3d ToCad(HazardOrientation orientation) => new(
        new(orientation.Origin.X, orientation.Origin.Y, orientation.Origin.Z),
        new(orientation.U.X, orientation.U.Y, orientation.U.Z),
        new(orientation.V.X, orientation.V.Y, orientation.V.Z));

    private static ObjectId AttachLayer(
        string name, byte[] bytes, HazardOrientation orientation, ObjectId layer,
        ref AttachState state)
    {
        string path = System.IO.Path.Combine(state.directory, name + ".png");
        state.files.Write(path, bytes);
        RasterImageDef definition = new() { SourceFileName = path };
        definition.Load();
        ObjectId definitionId = state.dictionary.SetAt(name, definition);
        state.transaction.AddNewlyCreatedDBObject(definition, true);
        RasterImage image = new();
        image.SetDatabaseDefaults(state.database);
        image.ImageDefId = definitionId;
        image.Orientation = ToCad(orientation);
        image.ImageTransparency = true;
        image.LayerId = layer;
        ObjectId imageId = state.space.AppendEntity(image);
        state.transaction.AddNewlyCreatedDBObject(image, true);
        RasterImage.EnableReactors(true);
        image.AssociateRasterDef(definition);
        ImageAttacher.StoreRelativePath(definition, state.drawingDirectory, path);
        return imageId;
    }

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
            Extents3d extents = note.GeometricExtents;
            state.textBounds.Add(new(
                new(extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z),
                new(extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z)));
        }
    }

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
