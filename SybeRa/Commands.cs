/*
 * Runs two AutoCAD commands: an aerial photo paste driven entirely by command-line prompts, and a
 * JSON export of what sits in model space. The paste first checks that the drawing is saved and
 * that an image folder can be found, then runs a blocking preflight. It then asks in turn for an
 * address or coordinates, the capture edge, a pixel size when more than one fits, the heading,
 * north and the origin. Finally it fetches the image with progress output and passes everything to
 * PasteService.Paste. Cancelling any prompt ends the command quietly, while pressing Enter takes
 * the shown default. The dump reads model space in one transaction and writes its photos, texts
 * and block references to a file the user names.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace SybeRa
{
    public class Commands
    {
        /// <summary>
        /// Group name that Entry's AERIAL registration refers to; the other registrations in Entry
        /// spell the same group as a literal.
        /// </summary>
        public const string CommandGroup = "SYBERA";

        // Fast path for Autodesk hosts that don't fully support the MVVM ribbon handlers
        // (notably AutoCAD LT, but used everywhere so there is a single reliable code path).
        public void AerialCommandLine()
        {
            // Switches the UI text language for the rest of the method; disposing the returned
            // scope at method exit restores the previous setting.
            using var _ = UiText.Use(LanguagePreference.Load().Screen);
            Document document = Application.DocumentManager.MdiActiveDocument;
            Editor editor = document.Editor;
            Entry.WriteUpdateNotice(editor);
            DeviceStatus? status = null;

            try
            {
                // A drawing without a saved path ends the command here, since the path is needed
                // both to resolve the image folder and to paste.
                if (!PasteService.TryGetSavedDrawingPath(document, out var drawingPath)) return;
                PasteService.EnsureModelSpace();

                // Resolves the image folder once and discards the result, so a drawing without a
                // usable folder stops before the preflight and the prompts; the folder actually
                // used is resolved again before fetching.
                if (!PasteService.TryResolveImageFolder(editor, drawingPath, null, out var _)) return;

                editor.WriteMessage(UiText.Get("Commands.Text001"));
                editor.UpdateScreen();

                // Keeps the preflight status so the catch block can hand it to Report; if the
                // preflight itself throws, status is still null.
                var preflight = PasteService.CommandLinePreflightBlocking();
                status = preflight.Status;
                // A stop reason ends the command, while a notice is only printed and the workflow
                // goes on.
                if (preflight.StopReason != null)
                {
                    editor.WriteMessage("\n" + preflight.StopReason + "\n");
                    return;
                }
                if (preflight.Notice != null)
                {
                    editor.WriteMessage("\n" + preflight.Notice + "\n");
                }

                var addressPrompt = new PromptStringOptions(UiText.Get("Commands.Text002"))
                {
                    AllowSpaces = true,
                };
                var address = editor.GetString(addressPrompt);
                if (address.Status != PromptStatus.OK) return;
                // Classify yields either a ready Center, for typed coordinates, or an Address that
                // still has to be geocoded.
                var place = PlaceInput.Classify(address.StringResult);

                // Street addresses must be geocoded; coordinates are used directly.
                LatLng center;
                if (place.Center is {} located)
                {
                    center = located;
                }
                else
                {
                    editor.WriteMessage(UiText.Get("Commands.Text003"));
                    editor.UpdateScreen();
                    var matches = PasteService.GeocodeBlocking(place.Address!);
                    if (matches.Count == 0)
                    {
                        editor.WriteMessage(UiText.Get("Commands.Text004"));
                        return;
                    }
                    // Only the first geocoding match is used; its display text and location are
                    // echoed back so the user can see which place was picked.
                    center = matches[0].Location;
                    editor.WriteMessage(UiText.Format("Commands.Text005", matches[0].Display, center));
                }

                var edgeList = string.Join("/", SolarRange.Edges);
                var sizePrompt = new PromptIntegerOptions(UiText.Format("Commands.Text006", edgeList))
                {
                    AllowNone = true,
                    DefaultValue = SolarRange.Default.EdgeMeters,
                    UseDefaultValue = true,
                };
                var size = editor.GetInteger(sizePrompt);
                // Cancel or any other status ends the command, while None (Enter on the empty
                // prompt) falls back to SolarRange.Default.EdgeMeters.
                if (size.Status != PromptStatus.OK && size.Status != PromptStatus.None) return;
                var edge = size.Status == PromptStatus.OK ? size.Value : SolarRange.Default.EdgeMeters;
                var captureSize = SolarRange.FromEdgeMeters(edge);
                // FromEdgeMeters returns null for an edge it does not support, and the message
                // then lists the accepted edges.
                if (captureSize is null)
                {
                    editor.WriteMessage(UiText.Format("Commands.Text007", string.Join(" / ", SolarRange.Edges)));
                    return;
                }

                // Several pixel sizes can cover the same metres. Offer them and default to the first.
                var pixelChoices = SolarRange.PixelSizesCm(edge);
                // With a single pixel size the capture size from FromEdgeMeters is kept as it is;
                // only with two or more choices is the user asked.
                if (pixelChoices.Count > 1)
                {
                    // Each choice is shown with the number of fetches it costs, which From(edge,
                    // size).FetchCount computes, so the user can weigh detail against request
                    // count.
                    var choices = string.Join(" / ", pixelChoices.Select(size =>
                        UiText.Format("Commands.Text008", size, SolarRange.From(edge, size).FetchCount)));
                    var resolutionPrompt = new PromptIntegerOptions(
                        UiText.Format("Commands.Text009", choices, string.Join("/", pixelChoices)))
                    {
                        AllowNone = true, DefaultValue = pixelChoices[0], UseDefaultValue = true,
                    };
                    var resolution = editor.GetInteger(resolutionPrompt);
                    if (resolution.Status != PromptStatus.OK && resolution.Status != PromptStatus.None) return;
                    var pixels = resolution.Status == PromptStatus.OK ? resolution.Value : pixelChoices[0];
                    // The capture size is rebuilt from the chosen pixel size; a typed value that
                    // is not one of the offered choices makes From return null, and the command
                    // stops.
                    captureSize = SolarRange.From(edge, pixels);
                    if (captureSize is null)
                    {
                        editor.WriteMessage(UiText.Format("Commands.Text010", string.Join(" / ", pixelChoices)));
                        return;
                    }
                }

                var headingPrompt = new PromptDoubleOptions(UiText.Get("Commands.Text011"))
                {
                    AllowNone = true,
                    DefaultValue = 0,
                    UseDefaultValue = true,
                };
                var heading = editor.GetDouble(headingPrompt);
                if (heading.Status != PromptStatus.OK && heading.Status != PromptStatus.None) return;
                // Pressing Enter gives a heading of 0, which is normalized like any typed value
                // before it is used.
                var headingDeg = ImageGeometry.NormalizeHeadingDeg(
                    heading.Status == PromptStatus.OK ? heading.Value : 0);

                var north = PasteService.PromptNorth(editor);
                // A null result from PromptNorth means the prompt was cancelled; the pattern binds
                // the non-null value for the paste call.
                if (north is not { } northReference) return;

                var origin = PasteService.PromptOrigin(editor);
                if (origin is not { } originPoint) return;

                // This second resolution supplies the folder the image is written to.
                if (!PasteService.TryResolveImageFolder(editor, drawingPath, null, out var folder))
                {
                    return;
                }

                editor.WriteMessage(UiText.Format("Commands.Text012", captureSize.FetchCount));
                editor.UpdateScreen();

                // Report the cells as they arrive.
                var image = PasteService.FetchBlocking(center, captureSize, (fetched, total) =>
                {
                    editor.WriteMessage(UiText.Format("Commands.Text013", fetched, total));
                });

                // The command-line path pastes without roof annotations and uses the default north
                // symbol and the format chosen for this capture size; it passes no frame and no
                // paper sheet or positions, which the dialog path fills in at the same argument
                // positions.
                PasteService.Paste(
                    document,
                    drawingPath,
                    folder,
                    image,
                    headingDeg,
                    originPoint,
                    RoofAnnotations.None,
                    ImageProcessor.DefaultFormatFor(captureSize),
                    northReference,
                    null,
                    NorthSymbols.Default,
                    null,
                    null,
                    null);
            }
            catch (Exception ex)
            {
                // Any failure, including one from a geocode or fetch, is reported with the
                // preflight status when one was obtained.
                PasteService.Report(editor, ex, status);
            }
        }

        // Undocumented formatting check: writes every text, image and block in model space to a
        // JSON file, so the output can be compared against a baseline.
        public void Dump()
        {
            using var _ = UiText.Use(LanguagePreference.Load().Screen);
            var document = Application.DocumentManager.MdiActiveDocument;
            var editor = document.Editor;
            // Any exception from the dump shows only the generic failure message, so a bad entity
            // or path never surfaces as an unhandled error.
            try
            {
                DumpBody(document, editor);
            }
            catch (Exception)
            {
                editor.WriteMessage(UiText.Get("Dump.Failed"));
            }
        }

        private static void DumpBody(Document document, Editor editor)
        {
            var ask = new PromptStringOptions(UiText.Get("Commands.Text014"))
            {
                AllowSpaces = true,
            };
            var path = editor.GetString(ask);
            // A cancelled prompt or a blank path ends the dump silently, without writing anything.
            if (path.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(path.StringResult)) return;

            // Normalize returns null for a path it rejects, which is reported with the same
            // failure message as an exception.
            var outPath = DumpTarget.Normalize(path.StringResult);
            if (outPath == null) { editor.WriteMessage(UiText.Get("Dump.Failed")); return; }

            var texts = new List<object>();
            var photos = new List<object>();
            var symbols = new List<object>();
            var database = document.Database;
            // The transaction only reads, and committing it just closes the objects that were
            // opened.
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Entities other than raster images, MText and block references are skipped.
                foreach (ObjectId id in modelSpace)
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead);
                    if (entity is RasterImage raster)
                    {
                        var definition = (RasterImageDef)tr.GetObject(raster.ImageDefId, OpenMode.ForWrite);
                        // The orientation's axes carry the rendered size.
                        var basis = raster.Orientation;
                        string activePath;
                        // If LocateActivePath throws an AutoCAD runtime exception, the path is
                        // recorded as empty, so one unresolved image does not abort the whole
                        // dump.
                        try { activePath = definition.LocateActivePath(); }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { activePath = ""; }
                        photos.Add(new
                        {
                            activePath, raster.Layer,
                            originX = basis.Origin.X, originY = basis.Origin.Y,
                            widthMm = basis.Xaxis.Length, heightMm = basis.Yaxis.Length,
                            rotationDeg = Math.Atan2(basis.Xaxis.Y, basis.Xaxis.X) * 180 / Math.PI,
                            definition.SourceFileName, definition.ActiveFileName, definition.IsLoaded,
                            sizeX = definition.Size.X, sizeY = definition.Size.Y,
                        });
                    }
                    else if (entity is MText text)
                    {
                        // The ms flag is true when the raw contents carry an MS Gothic font
                        // switch, which the plain Text property does not show.
                        texts.Add(new
                        {
                            layer = text.Layer, text = text.Text, ms = text.Contents.Contains("\\fMS Gothic", StringComparison.Ordinal),
                            height = text.TextHeight, x = text.Location.X, y = text.Location.Y, mask = text.BackgroundFill,
                        });
                    }
                    else if (entity is BlockReference symbol)
                    {
                        // The rotation is stored in radians and converted to degrees, and only the
                        // X scale factor is recorded.
                        symbols.Add(new
                        {
                            layer = symbol.Layer, block = symbol.Name,
                            rotationDeg = symbol.Rotation * 180 / Math.PI,
                            scale = symbol.ScaleFactors.X, x = symbol.Position.X, y = symbol.Position.Y,
                        });
                    }
                }
                tr.Commit();
            }
            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            // The file holds the plugin version next to the three lists, and any existing file at
            // that path is overwritten.
            System.IO.File.WriteAllText(outPath, System.Text.Json.JsonSerializer.Serialize(
                new { version = PluginInfo.Version, photos, texts, symbols }, options));
            editor.WriteMessage(UiText.Format("Commands.Text015", outPath));
        }
    }
}
