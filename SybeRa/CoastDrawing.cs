/*
 * Turns a finished coast drawing plan into AutoCAD entities in one transaction. Lines, arrowheads
 * and labels go on a distance or roughness layer, and notes go on their own layer. Every entity is
 * appended to the block that owns the photo and uses ByLayer colour. Text lies flat on the photo's
 * plane, aligned with its X axis. Small structs passed by ref carry the database, plan,
 * transaction and target space between the helpers.
 */
using SybeRa.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DrawingOrientation = SybeRa.Core.HazardOrientation;
using DrawingVector = SybeRa.Core.HazardVector3;

namespace SybeRa;

internal static class CoastDrawing
{
    /// <summary>Draws the coast lines, their labels and the note block on the photo's own plane, in the space that holds the photo.</summary>
    internal static void Draw(Document document, ObjectId photoId, CoastDrawingLayout plan)
    {
        // Nothing is committed until the final Commit, so an exception part way through disposes
        // the transaction and discards every entity added so far.
        var c = new Ctx { database = document.Database, plan = plan };
        using var transaction = c.database.TransactionManager.StartTransaction();
        var t = new Tx { transaction = transaction };
        var photo = (RasterImage)transaction.GetObject(photoId, OpenMode.ForRead);
        var o = new Oriented
        {
            space = (BlockTableRecord)transaction.GetObject(photo.OwnerId, OpenMode.ForWrite),
            normal = photo.Orientation.Xaxis.CrossProduct(photo.Orientation.Yaxis).GetNormal(),
            photo = photo,
        };
        // EnsureLayer receives the AutoCAD colour indexes 1, 5 and 7 for the three layers.
        var distance = Layer(CoastDrawingPlan.DistanceLayer, 1, ref c, ref t);
        var roughness = Layer(CoastDrawingPlan.RoughnessLayer, 5, ref c, ref t);
        var notes = Layer(CoastDrawingPlan.NoteLayer, 7, ref c, ref t);
        foreach (var line in plan.Lines)
        {
            var layer = line.Roughness ? roughness : distance;
            Entity(new Line(Point(line.From), Point(line.To)), layer, ref c, ref t, ref o);
            // The arrowhead where the line leaves the photograph.
            for (var i = 0; i + 1 < line.Arrow.Count; i++)
                Entity(new Line(Point(line.Arrow[i]), Point(line.Arrow[i + 1])), layer, ref c, ref t, ref o);
            Text(line.Text, line.TextAt, layer, line.TextWidth, ref c, ref t, ref o);
        }
        foreach (var label in plan.Labels)
            Text(label.Text, label.At, label.Roughness ? roughness : distance, label.TextWidth, ref c, ref t, ref o);
        // Notes are joined into a single MText; each newline becomes an MText paragraph break in
        // Text.
        if (plan.Notes.Count > 0)
            Text(string.Join("\n", plan.Notes), plan.NoteTop, notes, plan.NoteWidth, ref c, ref t, ref o);
        transaction.Commit();
    }
    /// <summary>
    /// Backslashes are escaped first so the backslashes added for braces are not doubled, turning
    /// "{a}" into "\{a\}". Removing carriage returns turns "\r\n" into one newline and so one \P
    /// break.
    /// </summary>
    private static string Escape(string text) => text.Replace("\\", @"\\").Replace("{", @"\{").Replace("}", @"\}").Replace("\r", "");
    internal static DrawingVector Vector(Point3d p) => new(p.X, p.Y, p.Z);
    internal static Point3d Point(DrawingVector p) => new(p.X, p.Y, p.Z);
    internal static DrawingOrientation FromCad(CoordinateSystem3d orientation) => new(Vector(orientation.Origin), new(orientation.Xaxis.X, orientation.Xaxis.Y, orientation.Xaxis.Z), new(orientation.Yaxis.X, orientation.Yaxis.Y, orientation.Yaxis.Z));
    private static ObjectId Layer(string name, short color, ref Ctx c, ref Tx t) => ImageAttacher.EnsureLayer(c.database, t.transaction, name, color);
    private static void Entity(Entity entity, ObjectId layer, ref Ctx c, ref Tx t, ref Oriented o)
    {
        entity.SetDatabaseDefaults(c.database);
        entity.LayerId = layer;
        // Colour index 256 means ByLayer, so each entity takes the colour of its layer.
        entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        o.space.AppendEntity(entity); t.transaction.AddNewlyCreatedDBObject(entity, true);
    }
    private static void Text(string value, DrawingVector at, ObjectId layer, double width, ref Ctx c, ref Tx t, ref Oriented o)
    {
        var mtext = new MText(); mtext.SetDatabaseDefaults(c.database);
        // A Japanese text style is assigned only for Japanese output; other languages keep the
        // database default style.
        if (c.plan.DocumentLanguage == Language.Japanese)
            using (UiText.Use(c.plan.DocumentLanguage)) mtext.TextStyleId = ImageAttacher.EnsureJapaneseTextStyle(c.database, t.transaction);
        mtext.Contents = DrawingTextFont.Format(Escape(value).Replace("\n", @"\P"), c.plan.DocumentLanguage); mtext.TextHeight = c.plan.TextHeight; mtext.Width = width;
        // Top-left attachment makes the Location the upper-left corner of the text box, which
        // NoteTop and TextAt assume.
        mtext.Attachment = AttachmentPoint.TopLeft; mtext.Normal = o.normal; mtext.Direction = o.photo.Orientation.Xaxis.GetNormal(); mtext.Location = Point(at);
        Entity(mtext, layer, ref c, ref t, ref o);
    }
    /// <summary>
    /// These structs bundle state shared by the helpers; they are passed by ref, so no copy of them
    /// is made.
    /// </summary>
    private struct Ctx { public Database database; public CoastDrawingLayout plan; }
    private struct Tx { public Transaction transaction; }
    private struct Oriented { public BlockTableRecord space; public Vector3d normal; public RasterImage photo; }
}
