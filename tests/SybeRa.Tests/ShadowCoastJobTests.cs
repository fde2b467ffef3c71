using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using SybeRa.Core;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SybeRa.Tests;

// -AERIALSHADOW and AERIALCOAST as the host runs them: registered on Idle, answered through the host's Editor,
// signed in (SYBERA_DEVICE_TOKEN) to the server stand-in with a device this test marks paid.
[Collection("AutoCAD stand-in")]
public sealed class ShadowCoastJobTests : IAsyncLifetime
{
    /// <summary>
    /// One folder for each test instance; the drawing and pasted images live in it.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("sybera-job-").FullName;
    ServerStandIn _server = null!;
    ServerClient _client = null!;

    public async Task InitializeAsync()
    {
        _server = await ServerStandIn.StartAsync();
        // This sets process-wide environment variables, which is one reason the class is in a
        // collection whose tests run one at a time.
        _client = await _server.SignInPlugInAsync();
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    // A drawing named by its path (so saved), made current; the runtime commands are registered on Idle as in Entry.Attach.
    Document Open(out StringWriter output)
    {
        output = new StringWriter();
        // No answers yet: Run types them into this editor before each command.
        var document = new Document(Path.Combine(_folder, "a.dwg"), new Editor(new StringReader(""), output));
        // The commands act on the active document.
        AcApp.DocumentManager.MdiActiveDocument = document;
        ShadowCommands.Start();
        CoastCommands.Start();
        // The runtime commands are registered only on Idle, so until this runs Utils.Commands does
        // not hold them.
        AcApp.RaiseIdle();
        return document;
    }

    [Fact]
    public void Shadow_DrawsTheDaysOutlinesHourLabelsAndLegendForTwoBuildings_AndRefusesADayWithoutSun()
    {
        var document = Open(out var output);
        string[] handles;
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(document.Database), OpenMode.ForWrite);
            // Two closed 10000 × 8000 rectangles, the second starting 20000 to the right, leaving
            // a 10000 gap.
            handles = [.. new[] { 0.0, 20000.0 }.Select(x =>
            {
                var outline = new Polyline { Closed = true };
                foreach (var (dx, dy) in new[] { (0, 0), (10000, 0), (10000, 8000), (0, 8000) })
                    outline.AddVertexAt(outline.NumberOfVertices, new Point2d(x + dx, dy), 0, 0, 0);
                outline.SetDatabaseDefaults(document.Database);
                model.AppendEntity(outline);
                transaction.AddNewlyCreatedDBObject(outline, true);
                // The command is answered with these handles.
                return outline.Handle.ToString();
            })];
            transaction.Commit();
        }

        // buildings by handle, their heights, place, north (0° = up), year, day, hours 9-15 every hour, solar time,
        // the range, the default text height, notes at a point
        var text = Run(document, output, "-AERIALSHADOW", "H", string.Join(",", handles), $"{handles[0]}=6,{handles[1]}=12",
            "35.681236,139.767125", "0", "2025", "12/21", "9", "15", "1", "T", "Y", "", "-30000,0");

        var lines = text.Split('\n');
        // Hours 9 to 15 every hour give 7 sun positions.
        Assert.Equal(7, lines.Count(line => line.StartsWith("SHADOW-SUN t=", StringComparison.Ordinal)));
        var result = Assert.Single(lines, line => line.StartsWith("SHADOW-RESULT", StringComparison.Ordinal));
        // 14 shadows = 2 buildings × 7 hours; one range for each building.
        Assert.StartsWith("SHADOW-RESULT ok=1 basis=TST lat=35.681236 lng=139.767125 north=0 days=1 shadows=14 ranges=2", result);
        using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            // The block's handle is the hex number at the end of the result line; 7 skips
            // "handle=".
            var handle = new Handle(Convert.ToInt64(result[(result.LastIndexOf("handle=", StringComparison.Ordinal) + 7)..], 16));
            var reference = (BlockReference)transaction.GetObject(document.Database.GetObjectId(false, handle, 0), OpenMode.ForRead);
            Assert.Equal(ShadowPlan.LayerName, reference.Layer);
            var drawn = DrawingTests.Entities(reference.BlockTableRecord, transaction);
            // an outline per building and hour, the two range outlines and the legend's sample
            Assert.Equal(14 + 2 + 1, drawn.OfType<Polyline>().Count());
            var texts = drawn.OfType<DBText>().Select(label => label.TextString).ToList();
            // each hour labels its shadows and its legend row
            Assert.All(Enumerable.Range(9, 7), hour => Assert.Equal(2, texts.Count(label => label == $"{hour}時")));
            Assert.Contains("9時～15時 の日影の範囲", texts);
        }

        // At latitude 80 the sun stays below the horizon all day on 21 December. Empty answers
        // take the defaults.
        text = Run(document, output, "-AERIALSHADOW", "H", string.Join(",", handles), "6", "80,15", "0", "2025", "12/21",
            "", "", "", "", "", "", "");

        // The refusal is the last thing printed, and it reports ok=0 with reason=sun.
        Assert.EndsWith($"{UiText.Get("ShadowCli.NoSun")}\nSHADOW-RESULT ok=0 reason=sun\n", text);
    }

    [Fact]
    public async Task Coast_AsksForAPastedPhoto_AndDrawsTheDistanceLinesAndTextForAnOriginNearTheShoreline()
    {
        var document = Open(out var output);
        // With no pasted photo the command only reports the missing placement.
        Assert.Contains(HazardText.MissingPlacement, Run(document, output, "AERIALCOAST"));

        // a GSI photo as -AERIAL pastes it (upright, no frame), about 200 m from the stand-in's Tokyo Bay shoreline
        var image = await _client.FetchGsiImageAsync(new LatLng(35.6495, 139.7665), ImagerySelection.GsiRanges[0], "latest");
        var photo = PasteService.Paste(document, document.Name, new ImageFolder(Path.Combine(_folder, "SybeRa_Images"),
            ImageFolderKind.BesideDrawing), image, 0, Point3d.Origin, RoofAnnotations.None);

        // the photo, an origin point picked at its centre, a height of 20 m
        var text = Run(document, output, "AERIALCOAST", photo.PhotoId.Handle.ToString(), "P",
            $"{photo.WidthMm / 2},{photo.HeightMm / 2}", "20");

        Assert.EndsWith(UiText.Get("CoastCommands.Text010"), text);
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        var entities = DrawingTests.ModelSpace(document.Database, transaction);
        // the line to the shore and its arrowhead
        Assert.Equal(3, entities.OfType<Line>().Count(line => line.Layer == CoastDrawingPlan.DistanceLayer));
        Assert.Contains(entities.OfType<MText>(), label => label.Layer == CoastDrawingPlan.DistanceLayer && label.Text.StartsWith("海岸線まで 210 m", StringComparison.Ordinal));
        Assert.Contains(entities.OfType<MText>(), note => note.Layer == CoastDrawingPlan.NoteLayer && note.Text.Contains("地表面粗度区分 II", StringComparison.Ordinal));
    }

    // The answers are typed on the command line (one a line, "" is Enter), then the command runs as the host runs it.
    static string Run(Document document, StringWriter output, string command, params string[] answers)
    {
        // Cleared so the returned text holds only this run's output.
        output.GetStringBuilder().Clear();
        // A final newline enters the last answer, which would otherwise stay unsent.
        document.Editor.Type(string.Join("\n", answers) + "\n");
        Utils.Commands[command]();
        return output.ToString();
    }
}
