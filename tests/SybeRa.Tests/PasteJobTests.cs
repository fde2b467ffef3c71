using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SybeRa.Tests;

// The jobs through the paste path: -AERIAL through the host's Editor, the steps AERIAL takes after its window (photo
// with hazard overlay, hazard copies) and the hazard-map PDF, signed in (SYBERA_DEVICE_TOKEN) to the server stand-in
// with a device this test marks paid.
[Collection("AutoCAD stand-in")]
public sealed class PasteJobTests : IAsyncLifetime
{
    /// <summary>
    /// Both are set in InitializeAsync before each test runs, and the server is disposed after it.
    /// </summary>
    ServerStandIn _server = null!;
    ServerClient _client = null!;

    public async Task InitializeAsync()
    {
        _server = await ServerStandIn.StartAsync();
        _client = await _server.SignInPlugInAsync();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task AerialCommandLine_PastesTheFetchedPhotoWithItsNorthAttributionAndXData_AndRefusesAnEmptyAddress()
    {
        // The dump goes to a fresh temp folder, so earlier runs cannot leave a matching file.
        var dump = Path.Combine(Directory.CreateTempSubdirectory("sybera-dump-").FullName, "dump.json");
        var output = new StringWriter();
        // -AERIAL with an empty address; -AERIAL 東京駅, 100 m, 30°, true north, at 1000,2000; AERIALDUMP
        var document = DrawingTests.Drawing(out var folder, $"\n東京駅\n100\n30\n\n1000,2000\n{dump}\n", output);
        AcApp.DocumentManager.MdiActiveDocument = document;

        new Commands().AerialCommandLine();
        // The first run stops at the empty address with its message and writes no photo.
        Assert.EndsWith(": \n場所を入力してください。\n", output.ToString());
        new Commands().AerialCommandLine();
        new Commands().Dump();

        // The same photo as the server stand-in gives it, rotated and cropped as the command does.
        var fetched = await _client.FetchImageAsync(DrawingTests.Tokyo, SolarRange.Choices[0]);
        // This must give the same bytes the command wrote, so the file is compared byte for byte.
        var processed = ImageProcessor.RotateAndCrop(fetched.ImageBytes, 30, ImageProcessor.DefaultFormatFor(SolarRange.Choices[0]),
            null, fetched.Coverage);
        // Single: the refused first run left no file behind.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(folder, "SybeRa_Images")));
        Assert.Equal(processed.Bytes, File.ReadAllBytes(file));
        using var written = new Bitmap(file);
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var entities = DrawingTests.ModelSpace(document.Database, transaction);
        var photo = Assert.Single(entities.OfType<RasterImage>());
        Assert.Equal((ImageAttacher.PhotoLayer, new Point3d(1000, 2000, 0)), (photo.Layer, photo.Orientation.Origin));
        // Width in mm is pixels × metres per pixel × 1000; for example, 400 px at 0.25 m gives 100
        // 000 mm.
        Assert.Equal(written.Width * fetched.PixelSizeM * 1000, photo.Orientation.Xaxis.Length, 6);
        Assert.Equal(written.Height * fetched.PixelSizeM * 1000, photo.Orientation.Yaxis.Length, 6);
        // The north symbol turned by the heading and the grid convergence.
        var north = Assert.Single(entities.OfType<BlockReference>());
        Assert.Equal(ImageAttacher.NorthLayer, north.Layer);
        // Rotation is stored in radians. In degrees it is the 30° heading plus the grid
        // convergence.
        Assert.Equal(30 + fetched.GridConvergenceDeg, north.Rotation * 180 / Math.PI, 6);
        var label = Assert.Single(entities.OfType<MText>(), text => text.Layer == ImageAttacher.NorthLayer);
        Assert.Equal(NorthReference.True, NorthLabelXData.Read(label));
        Assert.Contains(entities.OfType<MText>(), text => text.Layer == ImageAttacher.AttributionLayer
            && text.Text == DocumentText.Attribution(fetched));
        Assert.Equal(fetched.ImageryDate, PhotoInfoXDataStore.Read(photo)!.ImageryDate);
        Assert.Equal(ImagerySource.Google, PhotoSourceXDataStore.Read(photo));
        // The photo's middle (0.5, 0.5) must map back to the fetched centre within 1e-6 degrees.
        Assert.Equal(fetched.Center, HazardPhotoXData.Read(photo)!.ToLatLng(0.5, 0.5), (a, b) =>
            Math.Abs(a.Lat - b.Lat) < 1e-6 && Math.Abs(a.Lng - b.Lng) < 1e-6);

        using var json = JsonDocument.Parse(File.ReadAllText(dump));
        var listed = json.RootElement.GetProperty("photos").EnumerateArray().Single();
        // The dump must name the same file, X origin and width as the pasted image.
        Assert.Equal((file, 1000.0, photo.Orientation.Xaxis.Length), (listed.GetProperty("activePath").GetString(),
            listed.GetProperty("originX").GetDouble(), listed.GetProperty("widthMm").GetDouble()));
    }

    [Fact]
    public async Task AerialWindowSteps_PasteAGsiPhotoUnderTheStandInsHazardTiles_AndMakeACopyPerLayer()
    {
        var document = DrawingTests.Drawing(out var folder);
        AcApp.DocumentManager.MdiActiveDocument = document;
        var status = await _client.GetDeviceStatusAsync();
        var image = await _client.FetchGsiImageAsync(DrawingTests.Tokyo, SolarRange.Choices[0], "latest");
        // At Tokyo the stand-in's ground lies below the inland-flood level and above the river-flood one.
        var (inland, river) = (HazardCatalog.Get("inland"), HazardCatalog.Get("flood-l2"));
        // Both layers go into one request; which of them has data at Tokyo decides what is drawn.
        var layers = new HazardPasteRequest(true, [inland, river], 30);
        // A north arrow for Layout1 at a stored point, none for Layout2.
        var request = new PasteRequest(image, 0, ImageFileFormat.Png, Frame: CropFrame.Centered(image.WidthPx, image.HeightPx),
            PaperPositions: [new("Layout1", true, 20, 30), new("Layout2")]);
        // The images folder sits beside the drawing, so the hazard files are checked there below.
        var images = new ImageFolder(Path.Combine(folder, "SybeRa_Images"), ImageFolderKind.BesideDrawing);

        // What DialogCommands.Aerial does with the window's result: the photo, then its hazard preview over it.
        var footprint = HazardPreview.Footprint(image, request.HeadingDeg, request.Frame!);
        // The preview uses the zoom the tile planner picks for the cropped footprint.
        var preview = new HazardPreview(image, layers, HazardTilePlanner.Plan(footprint, layers.Layers).Range.Z, []);
        // The paste runs first, and the preview is attached to the photo it returned.
        var pasted = HazardPasteWorkflow.PasteTogether(() => PasteService.Paste(document, document.Name, images, image,
                request.HeadingDeg, Point3d.Origin, request.Annotations(), request.Format, request.North, request.Frame,
                request.Symbol, request.PaperSheet, request.PaperPositions),
            photo => HazardCommands.AttachPreview(document, document.Name, _client, status, photo, preview));
        // Only the inland layer has data, so there is one attachment. Its bounds reach past the
        // photo's right edge.
        Assert.Equal(1, pasted.Attachment!.Count);
        Assert.True(pasted.Attachment.Bounds.Upper.X > pasted.Photo.WidthMm);
        // The river layer is reported as having no data instead of being drawn.
        Assert.Contains(HazardNotes.NoData(river), pasted.Message);
        // ... and with a request for new copies: the photo again, one per layer, each under its own layer.
        HazardCopyCommands.Run(document, document.Name, images, _client, status,
            request with { NewHazardCopies = new HazardCopiesRequest(image, layers, new HazardPlaceTiles(image)) }, new Point3d(0, -100000, 0));

        // The copies go to (0, -100000), away from the first photo at the origin.
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var entities = DrawingTests.ModelSpace(document.Database, transaction);
        // One original plus one copy per layer, two layers, makes three photos, the river copy
        // included.
        Assert.Equal(3, entities.OfType<RasterImage>().Count(raster => raster.Layer == ImageAttacher.PhotoLayer));
        // The inland layer over the first photo and over its copy, each with its legend beside it; the empty one nowhere.
        var laid = entities.OfType<RasterImage>().Where(raster => raster.Layer == HazardDrawingPlan.LayerName(inland)).ToArray();
        Assert.Equal(4, laid.Length);
        // The first inland raster is the map itself, as wide as the photo.
        Assert.Equal(pasted.Photo.WidthMm, laid[0].Orientation.Xaxis.Length, 6);
        // Every hazard image file must be in the drawing's image folder, not elsewhere.
        Assert.All(laid, raster => Assert.True(File.Exists(Path.Combine(images.Path,
            Path.GetFileName(((RasterImageDef)transaction.GetObject(raster.ImageDefId, OpenMode.ForRead)).SourceFileName)))));
        Assert.DoesNotContain(entities, entity => entity.Layer == HazardDrawingPlan.LayerName(river));
        Assert.Contains(entities.OfType<MText>(), text => text.Layer == HazardDrawingPlan.NoteLayer);
        // Only the placed row is stored; the automatic Layout2 row leaves nothing.
        Assert.Equal([new PaperNorthPosition("Layout1", true, 20, 30)], PaperNorthAttacher.Positions(document.Database));
        var layouts = (DBDictionary)transaction.GetObject(document.Database.LayoutDictionaryId, OpenMode.ForRead);
        // Layout1's paper space gets one north arrow and Layout2 gets none.
        Assert.Equal([1, 0], new[] { "Layout1", "Layout2" }.Select(name => ((BlockTableRecord)transaction.GetObject(
            ((Layout)transaction.GetObject(layouts.GetAt(name), OpenMode.ForRead)).BlockTableRecordId, OpenMode.ForRead))
            .Cast<ObjectId>().Count(id => transaction.GetObject(id, OpenMode.ForRead) is BlockReference { Layer: ImageAttacher.NorthLayer })));
    }

    [Fact]
    public async Task HazardPdf_WritesTheIndexForThePhotosPlaceAndAFilePerLayerWithData_EachMapWithItsLegend()
    {
        var folder = Directory.CreateTempSubdirectory("sybera-pdf-").FullName;
        var status = await _client.GetDeviceStatusAsync();
        var photo = await _client.FetchGsiImageAsync(DrawingTests.Tokyo, SolarRange.Choices[0], "latest");
        // As MainWindow hands it to HazardPdfWindow, and the window to HazardPdfExport when saved.
        var placement = HazardPhotoPlacement.Create(photo, 0, CropFrame.Centered(photo.WidthPx, photo.HeightPx));
        var tiles = new HazardPdfCachedTiles(new HazardPlaceTiles(photo), new HazardPdfServerTiles(_client, status),
            status.RoofHeights, HazardPdfGeometry.Views(placement, HazardPdfPaper.A3)[0]);
        // The label and the Japanese language must reach the index page; the folder is named after
        // the given name.
        var request = new HazardPdfRequest(status.RoofHeights, photo, placement, HazardPdfBaseMap.Photo, HazardPdfPaper.A4, 30,
            folder, "ハザードマップ_20250501", DateTimeOffset.Now) { PhotoPlaceLabel = "東京駅", DocumentLanguage = Language.Japanese };

        var result = await HazardPdfExport.SaveAsync(request, tiles, new TestFont(), Legend, new HazardPdfFileStore(), null,
            CancellationToken.None, (origin, token) => _client.AssessCoastAsync(origin, null, status, token));

        Assert.Equal(Path.Combine(folder, "ハザードマップ_20250501"), result.Folder);
        var written = result.Rows.Where(row => row.FileName is not null).ToArray();
        // The folder holds one file per layer with data plus the index.
        Assert.Equal(written.Length + 1, Directory.GetFiles(result.Folder).Length);
        Assert.Contains(written, row => row.Layer.Id == "inland");
        Assert.True(Pages(Path.Combine(result.Folder, "00_一覧表.pdf"), out var index) > 0);
        // PDF text is written as hex of big-endian UTF-16. TestFont maps each character to its own
        // code, so the label's hex shows up in the index.
        Assert.Contains(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes("東京駅")), index);
        foreach (var row in written)
        {
            // The close and the wide map, each with the layer's legend image (64 × 32).
            Assert.Equal(2, Pages(Path.Combine(result.Folder, row.FileName), out var text));
            // Two 64 × 32 legend images per file means one legend on each of the two pages.
            Assert.Equal(2, Regex.Count(text, "/Subtype /Image /Width 64 /Height 32 /ColorSpace /DeviceRGB"));
        }

        static int Pages(string path, out string text)
        {
            // Latin1 maps every byte to one character, so binary streams survive for the regex.
            text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
            Assert.StartsWith("%PDF-", text);
            // The lookahead skips "/Type /Pages", the page tree node, and counts only pages.
            return Regex.Count(text, @"/Type /Page\b(?!s)");
        }
    }

    // HazardPdfWindow's legends: the images that ship in the UI assembly.
    static byte[]? Legend(HazardLayer layer) => HazardLegends.Read(layer);

    // HazardPdfFont reads Windows' fonts through WPF; here every character has a glyph of its own code.
    sealed class TestFont : IPdfFontSource
    {
        public string PostScriptName => "TestGothic";
        /// <summary>
        /// The glyph is the character's own code, which keeps the page text readable as UTF-16 hex.
        /// </summary>
        public ushort Glyph(char character) => character;
        /// <summary>
        /// ASCII is half width and everything else full width.
        /// </summary>
        public double Advance(ushort glyph) => glyph < 0x80 ? 0.5 : 1;
        /// <summary>
        /// No font bytes are embedded; the tests read only text and images.
        /// </summary>
        public byte[] Subset(IReadOnlyCollection<ushort> glyphs) => [];
    }
}
