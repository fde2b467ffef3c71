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
    private static readonly LatLng Tokyo = new(35.681236, 139.767125);

    private static Document Drawing(out string folder)
    {
        folder = Directory.CreateTempSubdirectory("sybera-drawing-").FullName;
        return new Document(Path.Combine(folder, "a.dwg"), new Editor(new StringReader(""), new StringWriter()));
    }

    private static FetchedImage Photo()
    {
        using var bitmap = new Bitmap(100, 80, PixelFormat.Format24bppRgb);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return new FetchedImage(stream.ToArray(), 100, 80, 0.5, 0.3, "", "2023年度", "国土地理院", Tokyo,
            Source: ImagerySource.Gsi) { FetchedAt = new DateTimeOffset(2025, 5, 1, 0, 0, 0, TimeSpan.Zero) };
    }

    private static List<Entity> ModelSpace(Database database, Transaction transaction) =>
        [.. ((BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead))];

    [Fact]
    public void PasteWritesThePhotoBesideTheDrawingAndAttachesItWithItsNorthAttributionMarksAndXData()
    {
        var document = Drawing(out var folder);
        var roof = new RoofAnnotations([new RoofMark(20000, 20000, "12.3m")], "参考値");

        var result = PasteService.Paste(document, document.Name, new ImageFolder(Path.Combine(folder, "SybeRa_Images"),
            ImageFolderKind.BesideDrawing), Photo(), 30, new Point3d(1000, 2000, 0), roof, ImageFileFormat.Png);

        Assert.True(File.Exists(result.ImagePath));
        Assert.Equal(Path.Combine(".", "SybeRa_Images", Path.GetFileName(result.ImagePath)), result.StoredPath);
        Assert.Equal((50000.0, 40000.0, 30.3), (result.WidthMm, result.HeightMm, Math.Round(result.NorthRotationDeg, 6)));
        Assert.NotNull(result.Placement);
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var entities = ModelSpace(document.Database, transaction);
        var photo = (RasterImage)transaction.GetObject(result.PhotoId, OpenMode.ForRead);
        Assert.Equal((ImageAttacher.PhotoLayer, 1000.0, 50000.0), (photo.Layer, photo.Orientation.Origin.X, photo.Orientation.Xaxis.Length));
        Assert.Equal(new PhotoInfo(new DateTimeOffset(2025, 5, 1, 0, 0, 0, TimeSpan.Zero), "2023年度"), PhotoInfoXDataStore.Read(photo));
        Assert.Equal(ImagerySource.Gsi, PhotoSourceXDataStore.Read(photo));
        Assert.Equal(result.Placement.E0, HazardPhotoXData.Read(photo)!.E0);
        var north = Assert.Single(entities.OfType<BlockReference>());
        Assert.Equal((ImageAttacher.NorthLayer, 30.3), (north.Layer, Math.Round(north.Rotation * 180 / Math.PI, 6)));
        var label = Assert.Single(entities.OfType<MText>(), text => text.Layer == ImageAttacher.NorthLayer);
        Assert.Equal(NorthReference.True, NorthLabelXData.Read(label));
        Assert.Contains(entities.OfType<MText>(), text => text.Layer == ImageAttacher.AttributionLayer
            && text.Text == DocumentText.Attribution(Photo()));
        Assert.Single(entities.OfType<Circle>(), mark => mark.Layer == ImageAttacher.HeightLayer);
        Assert.Contains(entities.OfType<MText>(), text => text.Layer == ImageAttacher.HeightLayer && text.Text == "12.3m");
    }

    [Fact]
    public void ShadowDrawsEachDayAsABlockOnTheShadowLayer_AndRefusesADayWithoutSun()
    {
        var document = Drawing(out _);
        var building = new ShadowBuildingRow { Corners = [new(0, 0), new(10000, 0), new(10000, 8000), new(0, 8000)], HeightText = "6" };
        var input = new ShadowDrawingInput(new ShadowOptions { DayMode = ShadowDayMode.SpringEquinox, Year = 2025 },
            Tokyo, Math.PI / 2, [building]);

        var drawn = ShadowDrawing.Draw(document, input, new ShadowPoint(-20000, 0), trackRecent: false);

        var day = Assert.Single(drawn);
        Assert.Equal(5, day.ShadowLines);
        Assert.Equal(1, day.RangeLines);
        using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var reference = Assert.Single(ModelSpace(document.Database, transaction).OfType<BlockReference>());
            Assert.Equal((ShadowPlan.LayerName, day.Plan.BlockName, day.Handle), (reference.Layer, reference.Name, reference.Handle.ToString()));
            var block = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            Assert.Equal(day.Plan.Items.Count, block.Cast<ObjectId>().Count());
        }

        var arctic = input with { Location = new LatLng(80, 15), Options = input.Options with { DayMode = ShadowDayMode.SpecifiedDate, SpecifiedDate = new DateTime(2025, 12, 21) } };
        Assert.Throws<ShadowNoSunException>(() => ShadowDrawing.Draw(document, arctic, null, trackRecent: false));
    }

    [Fact]
    public void HazardLaysEachLayerWithDataAndItsLegendOverThePhoto_WithTheNotesBelow()
    {
        var document = Drawing(out var folder);
        var images = new ImageFolder(Path.Combine(folder, "SybeRa_Images"), ImageFolderKind.BesideDrawing);
        var photo = PasteService.Paste(document, document.Name, images, Photo(), 0, Point3d.Origin, RoofAnnotations.None,
            ImageFileFormat.Png);
        var tsunami = HazardCatalog.Get("tsunami");
        var pixels = new byte[4 * 4 * 4];
        pixels[3] = 255;
        var layers = new[]
        {
            new HazardLayerImage(tsunami, new HazardRaster(4, 4, pixels), [13], false),
            new HazardLayerImage(HazardCatalog.Get("inland"), new HazardRaster(4, 4, new byte[4 * 4 * 4]), [13], false),
        };

        var count = HazardAttacher.Attach(document.Database, document.Name, photo.PhotoId, layers, out var bounds);

        Assert.Equal(1, count);
        Assert.True(bounds.Upper.X > photo.WidthMm);
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var entities = ModelSpace(document.Database, transaction);
        var laid = entities.OfType<RasterImage>().Where(image => image.Layer == HazardDrawingPlan.LayerName(tsunami)).ToArray();
        Assert.Equal(2, laid.Length);
        Assert.Equal(photo.WidthMm, laid[0].Orientation.Xaxis.Length, 6);
        Assert.All(laid, image => Assert.True(File.Exists(Path.Combine(images.Path,
            Path.GetFileName(((RasterImageDef)transaction.GetObject(image.ImageDefId, OpenMode.ForRead)).SourceFileName)))));
        Assert.Contains(entities.OfType<MText>(), text => text.Layer == HazardDrawingPlan.NoteLayer);
    }

    [Fact]
    public void CoastDrawsTheLinesWithTheirArrowAndLabelsAndTheNotesOnThePhotosPlane()
    {
        var document = Drawing(out var folder);
        var photo = PasteService.Paste(document, document.Name, new ImageFolder(Path.Combine(folder, "SybeRa_Images"),
            ImageFolderKind.BesideDrawing), Photo(), 0, Point3d.Origin, RoofAnnotations.None, ImageFileFormat.Png);
        var layout = new CoastDrawingLayout(
            [new CoastDrawingLine(new(25000, 20000, 0), new(50000, 20000, 0), [new(48000, 20500, 0), new(50000, 20000, 0), new(48000, 19500, 0)],
                new(30000, 25000, 0), "海岸線まで 1.2 km", true, false) { TextWidth = 8000 }],
            new(0, -1000, 0), 333, 50000, ["注記"]) { Labels = [new CoastDrawingLabel(new(1000, 39000, 0), "湖岸", 3000, true)] };

        CoastDrawing.Draw(document, photo.PhotoId, layout);

        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var entities = ModelSpace(document.Database, transaction);
        Assert.Equal(3, entities.OfType<Line>().Count(line => line.Layer == CoastDrawingPlan.DistanceLayer));
        Assert.Equal(["海岸線まで 1.2 km", "湖岸", "注記"], entities.OfType<MText>()
            .Where(text => text.Layer.StartsWith("SYBERA_海岸線", StringComparison.Ordinal)).Select(text => text.Text));
    }
}
