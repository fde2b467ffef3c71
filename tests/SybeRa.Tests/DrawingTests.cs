using System.Drawing;
using System.Drawing.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

// The body's drawing code on the AutoCAD stand-in's in-memory drawing.
[Collection("AutoCAD stand-in")]
public class DrawingTests
{
    /// <summary>
    /// Internal so other tests can place their photos at the same point.
    /// </summary>
    internal static readonly LatLng Tokyo = new(35.681236, 139.767125);

    // A new drawing, saved in a temp folder; its prompts read the lines of input, its messages go to output.
    internal static Document Drawing(out string folder, string input = "", TextWriter? output = null)
    {
        // A fresh folder per drawing, so the image folder beside a.dwg starts empty in every test.
        folder = Directory.CreateTempSubdirectory("sybera-drawing-").FullName;
        return new Document(Path.Combine(folder, "a.dwg"), new Editor(new StringReader(input), output ?? new StringWriter()));
    }

    private static FetchedImage Photo()
    {
        using var bitmap = new Bitmap(100, 80, PixelFormat.Format24bppRgb);
        // The width and height passed match the 100 × 80 bitmap just encoded.
        return new FetchedImage(ImageProcessor.EncodeBitmapFile(bitmap), 100, 80, 0.5, 0.3, "", "2023年度", "国土地理院", Tokyo,
            Source: ImagerySource.Gsi) { FetchedAt = new DateTimeOffset(2025, 5, 1, 0, 0, 0, TimeSpan.Zero) };
    }

    // The entities of a block (model space, a layout's paper space or a block definition), opened for read.
    internal static List<Entity> Entities(ObjectId block, Transaction transaction) =>
        [.. ((BlockTableRecord)transaction.GetObject(block, OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead))];

    internal static List<Entity> ModelSpace(Database database, Transaction transaction) =>
        Entities(SymbolUtilityServices.GetBlockModelSpaceId(database), transaction);

    // The rest of the paste (photo file, raster, north symbol, attribution, XData) is PasteJobTests' -AERIAL.
    [Fact]
    public void PasteStoresTheImagePathRelativeToTheDrawingAndDrawsTheRoofMarks()
    {
        var document = Drawing(out var folder);
        var roof = new RoofAnnotations([new RoofMark(20000, 20000, "12.3m")], "参考値");

        var result = PasteService.Paste(document, document.Name, new ImageFolder(Path.Combine(folder, "SybeRa_Images"),
            ImageFolderKind.BesideDrawing), Photo(), 30, new Point3d(1000, 2000, 0), roof, ImageFileFormat.Png);

        Assert.True(File.Exists(result.ImagePath));
        Assert.Equal(Path.Combine(".", "SybeRa_Images", Path.GetFileName(result.ImagePath)), result.StoredPath);
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var entities = ModelSpace(document.Database, transaction);
        // One roof mark was given, so exactly one circle is on the height layer.
        Assert.Single(entities.OfType<Circle>(), mark => mark.Layer == ImageAttacher.HeightLayer);
        Assert.Contains(entities.OfType<MText>(), text => text.Layer == ImageAttacher.HeightLayer && text.Text == "12.3m");
    }
}
