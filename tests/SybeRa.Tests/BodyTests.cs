using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using SybeRa.Core;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SybeRa.Tests;

// The in-process tests share the stand-in's one active document.
[Collection("AutoCAD stand-in")]
public class BodyTests
{
    [Fact]
    public void TheLoaderLoadsTheLaidOutBodyAndItsCommandsRunTheBody()
    {
        // The bundle as the build lays it out (artifacts/bundle), copied so that this run's log and state stay apart.
        var laidOut = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "bundle"));
        // Only each version's net10 folder is copied, under the version folder's own name, so the
        // copied bundle holds the loader and one net10 body per version.
        var bundle = Directory.CreateTempSubdirectory("sybera-bundle-").FullName;
        Copy(Path.Combine(laidOut, "loader"), Path.Combine(bundle, "loader"));
        foreach (var version in Directory.GetDirectories(Path.Combine(laidOut, "versions")))
            Copy(Path.Combine(version, "net10"), Path.Combine(bundle, "versions", Path.GetFileName(version), "net10"));
        var dump = Path.Combine(bundle, "dump.json");

        // Each loader command runs the body's entry, or says it has none: AERIAL and AERIALLOGIN open their windows
        // (WPF, which this machine lacks), -AERIAL stops at the sign-in.
        var output = HostTests.RunHost(Path.Combine(bundle, "loader"), Path.Combine(bundle, "a.dwg"),
            $"AERIALDUMP\n{dump}\n-AERIAL\nAERIAL\nAERIALLOGIN\n");

        // The log is read from the copy, under versions, so an earlier run's log cannot satisfy
        // this check.
        Assert.Contains("を読み込みました", File.ReadAllText(Path.Combine(bundle, "versions", "update.log")));
        Assert.DoesNotContain("本体を読み込めませんでした", output);
        // The host's output is the failure message, so a missing dump shows what the host printed.
        Assert.True(File.Exists(dump), output);
    }

    [Fact]
    public void DumpListsTheRasterTheTextAndTheBlockReferenceOfModelSpace()
    {
        var folder = Directory.CreateTempSubdirectory("sybera-dump-").FullName;
        var dump = Path.Combine(folder, "dump.json");
        // The editor's input holds only the dump path and a line break, which answers Dump's one
        // prompt.
        var document = new Document(Path.Combine(folder, "a.dwg"), new Editor(new StringReader(dump + "\n"), new StringWriter()));
        var database = document.Database;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
            var model = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            void Add(Entity entity)
            {
                entity.SetDatabaseDefaults(database);
                model.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
            }

            var images = (DBDictionary)transaction.GetObject(RasterImageDef.CreateImageDictionary(database), OpenMode.ForWrite);
            var definition = new RasterImageDef { SourceFileName = Path.Combine(folder, "photo.png") };
            var definitionId = images.SetAt("photo", definition);
            transaction.AddNewlyCreatedDBObject(definition, true);
            Add(new RasterImage
            {
                ImageDefId = definitionId,
                Orientation = new CoordinateSystem3d(new Point3d(10, 20, 0), new Vector3d(0, 300, 0), new Vector3d(-200, 0, 0)),
            });
            // The dump is expected to give the bare 出典, without the font braces, and ms as true
            // for this font code.
            Add(new MText { Contents = "{\\fMS Gothic|b0|i0|c128|p49;出典}", TextHeight = 2, Location = new Point3d(12, 22, 0) });
            var north = new BlockTableRecord { Name = "SYBERA_NORTH_2" };
            blocks.Add(north);
            transaction.AddNewlyCreatedDBObject(north, true);
            // A uniform scale of 16 should come back as a scale of 16.
            Add(new BlockReference(new Point3d(320, 190, 0), north.ObjectId) { ScaleFactors = new Scale3d(16) });
            transaction.Commit();
        }
        // Dump is given no document, so this one is made active first.
        AcApp.DocumentManager.MdiActiveDocument = document;

        new Commands().Dump();

        using var json = JsonDocument.Parse(File.ReadAllText(dump));
        var photo = json.RootElement.GetProperty("photos").EnumerateArray().Single();
        Assert.Equal((10.0, 300.0, 200.0, 90.0), (photo.GetProperty("originX").GetDouble(), photo.GetProperty("widthMm").GetDouble(),
            photo.GetProperty("heightMm").GetDouble(), photo.GetProperty("rotationDeg").GetDouble()));
        var text = json.RootElement.GetProperty("texts").EnumerateArray().Single();
        Assert.Equal(("出典", true), (text.GetProperty("text").GetString(), text.GetProperty("ms").GetBoolean()));
        var symbol = json.RootElement.GetProperty("symbols").EnumerateArray().Single();
        Assert.Equal(("SYBERA_NORTH_2", 16.0), (symbol.GetProperty("block").GetString(), symbol.GetProperty("scale").GetDouble()));
    }

    [Fact]
    public void TheRibbonGetsTheAerialTabWhoseButtonsTypeTheCommands()
    {
        var editor = new Editor(new StringReader(""), new StringWriter());
        AcApp.DocumentManager.MdiActiveDocument = new Document(Path.Combine(Path.GetTempPath(), "a.dwg"), editor);

        RibbonSetup.Start();
        AcApp.RaiseIdle();

        var tab = Assert.Single(ComponentManager.Ribbon!.Tabs, tab => tab.Id == RibbonTabPlan.MainTabId);
        var typed = new List<string?>();
        foreach (var button in tab.Panels.SelectMany(panel => panel.Source!.Items).OfType<RibbonButton>()
                     .Where(button => button.Id != "SYBERA_USERPAGE"))
        {
            button.CommandHandler!.Execute(button.CommandParameter);
            // Each button's line is read right after it runs. A button that types nothing adds
            // null, and so the list no longer matches.
            typed.Add(editor.Input.ReadLine());
        }
        Assert.Equal(["_AERIAL", "_AERIALSHADOW", "_AERIALLOGIN"], typed);
    }

    private static void Copy(string from, string to)
    {
        // Only the top-level files are copied; subfolders are not.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
    }
}
