/*
 * Registers the AERIALCOAST command once AutoCAD is idle with a quiescent document, then runs the
 * coast workflow. The command checks model space and login, fetches device status off the UI
 * thread and hands over to Run. Run resolves a photo and its placement metadata, asks for an
 * origin and an optional height, and sends them to the server. It builds a drawing plan from the
 * assessment and draws it beside the photo. Every failure becomes a command-line message plus an
 * alert dialog, never an exception out of the command.
 */
using SybeRa.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DrawingOrientation = SybeRa.Core.HazardOrientation;
using DrawingPlacement = SybeRa.Core.HazardPhotoPlacement;
using Exception = System.Exception;

namespace SybeRa;

internal static class CoastCommands
{
    /// <summary>
    /// Repeated calls do nothing, so the Idle handler is attached at most once.
    /// </summary>
    internal static void Start()
    {
        if (_started) return;
        _started = true;
        Application.Idle += Register;
    }

    /// <summary>
    /// Only thrown exceptions count toward this limit; idle ticks with no document or a busy editor
    /// just wait for the next tick.
    /// </summary>
    private const int MaxRegisterFailures = 20;
    /// <summary>
    /// One delegate instance kept in a static field is what AddCommand receives, so the registered
    /// callback stays referenced while the class is loaded.
    /// </summary>
    private static readonly CommandCallback Callback = RunCommand;
    private static bool _started;
    private static bool _registered;
    private static int _failures;

    private static void Register(object? sender, EventArgs e)
    {
        using var screen = UiText.Use(LanguagePreference.Load(null, null).Screen);
        // An idle event already queued can still arrive after registration, so it only detaches
        // itself.
        if (_registered)
        {
            Application.Idle -= Register;
            return;
        }
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null || !document.Editor.IsQuiescent) return;
            Autodesk.AutoCAD.Internal.Utils.AddCommand("SYBERA", "AERIALCOAST", "AERIALCOAST", CommandFlags.Modal, Callback);
            _registered = true;
            Application.Idle -= Register;
        }
        catch (Exception)
        {
            // Pre-increment means the 20th exception makes _failures equal 20, fails the test and
            // ends the retries.
            if (++_failures < MaxRegisterFailures) return;
            Application.Idle -= Register;
            // Reporting is best effort; the empty catch keeps the idle handler from ever throwing.
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(UiText.Get("CoastCommands.Registration"));
            }
            catch (Exception)
            {
            }
        }
    }

    private static void RunCommand()
    {
        using var screen = UiText.Use(LanguagePreference.Load(null, null).Screen);
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        // TileMode is false while a paper-space layout is active, so the command only runs from
        // the model tab.
        if (!document.Database.TileMode)
        {
            document.Editor.WriteMessage(UiText.Get("CoastCommands.Text001"));
            return;
        }
        Entry.WriteUpdateNotice(document.Editor);
        try
        {
            // Login is prompted only when no session exists; a failed or cancelled login ends the
            // command without a message.
            if (!Session.IsLoggedIn
                && !ShadowCommands.LoginForCommand())
                return;
            var client = Session.CreateClient();
            document.Editor.WriteMessage(UiText.Get("CoastCommands.Text002"));
            // The command is modal, but this RPC still runs off the AutoCAD UI thread.
            var status = Task.Run(() => client.GetDeviceStatusAsync()).GetAwaiter().GetResult();
            Run(document, client, status);
        }
        catch (ServerException error)
        {
            Notify(document.Editor, ServerMessageText.For(error));
        }
        catch (Exception)
        {
            Notify(document.Editor, UiText.Get("CoastCommands.Text003"));
        }
    }

    /// <summary>
    /// A non-null photoId means the caller already has a photo, for example after a paste, and
    /// every error then gets an extra suffix text. source and groundM are only used when fresh
    /// imagery is available.
    /// </summary>
    internal static void Run(Document document, ServerClient client, DeviceStatus status, ObjectId photoId = default, FetchedImage? source = null, double? groundM = null)
    {
        var afterPaste = !photoId.IsNull;
        void Error(string message) => Notify(document.Editor, message + (afterPaste ? UiText.Get("CoastCommands.Text012") : ""));
        try
        {
            // Without the RoofHeights entitlement nothing is prompted or drawn.
            if (!status.RoofHeights) { Notify(document.Editor, CoastText.ProOnly); return; }
            DrawingPlacement placement;
            DrawingOrientation photo;
            bool drawingOutput;
            if (photoId.IsNull)
            {
                // Fresh imagery is the recovery path after a paste/bind turns
                // the raster into xrefs: it can rebuild both placement metadata
                // and the Google country/province context without reading a
                // crossing child from the current drawing.
                if (source is not null) photoId = CoastSourcePhoto.Create(document, source);
                else
                {
                    // The user is only asked to pick a photo if the drawing holds at least one;
                    // otherwise the missing-placement error is shown.
                    var latest = HazardCommands.LatestPhoto(document.Database);
                    if (latest.IsNull) { Error(HazardText.MissingPlacement); return; }
                    photoId = HazardCommands.PromptPhoto(document.Database, document.Editor);
                }
            }
            // The photo prompt returns a null id on cancel, which ends the command quietly.
            if (photoId.IsNull) return;
            // The photo is opened read-only just long enough to read placement, orientation and
            // source into locals that are used after the transaction closes.
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var photoObject = (RasterImage)transaction.GetObject(photoId, OpenMode.ForRead);
                var metadata = HazardPhotoXData.Read(photoObject);
                if (metadata is null) { Error(HazardText.MissingPlacement); return; }
                placement = metadata;
                photo = CoastDrawing.FromCad(photoObject.Orientation);
                // A fresh source's type wins over the one stored on the image. When the photo
                // counts as a Google drawing photo, the plan is built for text-only output and a
                // notice is printed at the end.
                drawingOutput = !GoogleMapRules.IsGoogleDrawingPhoto(source?.Source ?? PhotoSourceXDataStore.Read(photoObject));
            }
            // A null origin means the user cancelled.
            var origin = PromptOrigin(document.Database, document.Editor, placement, photo);
            if (origin is null) return;
            double? recommendedHeight = null;
            // A failed roof-height lookup must not stop the coast plan;
            // manual input still works.
            try { if (source is not null) recommendedHeight = CoastRoofHeight.Maximum(source, origin, groundM); }
            catch (Exception) { document.Editor.WriteMessage(UiText.Get("CoastCommands.Text004")); }
            // Enter is allowed and maps to keyword U, and zero and negative heights are rejected.
            // The R keyword is only offered when a roof height was found.
            var heightOptions = new PromptDoubleOptions(UiText.Get("CoastCommands.Text005") + (recommendedHeight is null ? "" : UiText.Get("CoastCommands.Text006")) + "] <U>:") { AllowNone = true, AllowNegative = false, AllowZero = false, AppendKeywordsToMessage = false };
            heightOptions.Keywords.Add("U"); heightOptions.Keywords.Default = "U";
            if (recommendedHeight is not null) heightOptions.Keywords.Add("R");
            var heightResult = document.Editor.GetDouble(heightOptions);
            if (heightResult.Status is PromptStatus.Cancel or PromptStatus.Error) return;
            // The result maps to a height as follows: typing 12.5 gives 12.5, R gives the
            // recommended height, and U or a bare Enter gives null.
            double? height = heightResult.Status is PromptStatus.OK ? heightResult.Value : null;
            // Keyword/None still means the blank Enter default. R is the
            // keyword route, so pressing Enter cannot silently reuse roof height.
            if (heightResult.Status == PromptStatus.Keyword && heightResult.StringResult == "R") { height = recommendedHeight; document.Editor.WriteMessage(UiText.Format("CoastCommands.Text007", recommendedHeight!.Value)); }
            else if (heightResult.Status is not PromptStatus.OK) height = null;
            document.Editor.WriteMessage(UiText.Get("CoastCommands.Text009"));
            // This uses the same off-UI-thread blocking pattern as the device-status call.
            var assessment = Task.Run(() => client.AssessCoastAsync(origin, height, status)).GetAwaiter().GetResult();
            CoastDrawingLayout sourcePlan;
            using (UiText.Use(DocumentText.OutputLanguage))
                // Drawing text follows the output language, not the screen language.
                sourcePlan = CoastDrawingPlan.Build(assessment, placement, photo, origin, drawingOutput);
            // Drawing happens in its own transaction, after the read transaction above has closed.
            CoastDrawing.Draw(document, photoId, sourcePlan);
            document.Editor.WriteMessage(UiText.Get("CoastCommands.Text010"));
            if (!drawingOutput) document.Editor.WriteMessage("\n" + GoogleMapRules.CoastTextOnly + "\n");
        }
        catch (ServerException error) { Error(ServerMessageText.For(error)); }
        catch (Exception) { Error(UiText.Get("CoastCommands.Text011")); }
    }

    /// <summary>
    /// Loops until it gets a valid origin, or returns null on cancel or error. Enter or C gives the
    /// photo centre at normalized 0.5, 0.5. P gives a picked point. Anything else must be a closed
    /// lightweight polyline, 2D polyline or circle. Invalid input prints a message and prompts
    /// again.
    /// </summary>
    private static CoastOrigin? PromptOrigin(Database database, Editor editor, DrawingPlacement placement, DrawingOrientation photo)
    {
        CoastOrigin PointOrigin(HazardVector3 point) => new("point", [Coordinate(CoastDrawing.Point(point))]);
        // Throws ArgumentException for any point outside the photo; both callers catch it and
        // prompt again instead of failing.
        LatLng Coordinate(Point3d point)
        {
            var drawing = CoastDrawing.Vector(point);
            var image = CoastGeometry.ToPhoto(photo, drawing);
            if (!CoastGeometry.Inside(image.U, image.V)) throw new ArgumentException();
            return CoastGeometry.ToLatLng(placement, photo, drawing);
        }
        while (true)
        {
            var selectOptions = new PromptEntityOptions(UiText.Get("CoastCommands.Text013")) { AllowNone = true, AppendKeywordsToMessage = false };
            selectOptions.Keywords.Add("P"); selectOptions.Keywords.Add("C"); selectOptions.Keywords.Default = "C";
            var selection = editor.GetEntity(selectOptions);
            if (selection.Status is PromptStatus.Cancel or PromptStatus.Error) return null;
            if (selection.Status == PromptStatus.None || (selection.Status == PromptStatus.Keyword && selection.StringResult == "C")) return new("point", [placement.ToLatLng(.5, .5)]) { PhotoCenter = true };
            if (selection.Status == PromptStatus.Keyword)
            {
                var point = editor.GetPoint(UiText.Get("CoastCommands.Text014"));
                if (point.Status != PromptStatus.OK) return null;
                try
                {
                    // GetPoint returns UCS coordinates, so the point is moved to world coordinates
                    // before it is tested against the photo.
                    return PointOrigin(CoastDrawing.Vector(point.Value.TransformBy(editor.CurrentUserCoordinateSystem)));
                }
                catch (ArgumentException) { editor.WriteMessage(UiText.Get("CoastCommands.Text015")); }
                continue;
            }
            using var transaction = database.TransactionManager.StartOpenCloseTransaction();
            {
                if (transaction.GetObject(selection.ObjectId, OpenMode.ForRead) is not Curve curve || curve is not (Polyline or Polyline2d or Circle) || !curve.Closed) { editor.WriteMessage(UiText.Get("CoastCommands.Text016")); continue; }
                try
                {
                    var outline = new List<LatLng>();
                    var corners = new List<LatLng>();
                    // Corners hold the curve's own vertices; a circle yields none, so its corner
                    // list is empty.
                    foreach (var vertex in OriginalVertices(curve, transaction)) corners.Add(Coordinate(vertex));
                    var start = curve.StartParam;
                    var end = curve.EndParam;
                    for (var sampleStart = start; sampleStart < end;)
                    {
                        // Parameters are walked in chunks of one segment for polylines and a
                        // quarter turn for circles. A closed four-vertex polyline runs from 0 to 4
                        // in chunks [0,1] to [3,4]; a circle runs from 0 to 2π in four chunks.
                        var sampleEnd = Math.Min(end, sampleStart + (curve is Circle ? Math.PI / 2 : 1));
                        var curveSamples = CoastCurveSubdivision.Sample(placement, photo, sampleStart, sampleEnd, value => CoastDrawing.Vector(curve.GetPointAtParameter(value)));
                        // The last sample of each chunk is skipped because the next chunk starts
                        // there. On a closed curve the final end equals the start, so no point
                        // appears twice.
                        for (var step = 0; step < curveSamples.Count - 1; step++)
                            outline.Add(Coordinate(CoastDrawing.Point(curveSamples[step].Point)));
                        sampleStart = sampleEnd;
                    }
                    var origin = new CoastOrigin("outline", outline) { Corners = corners.AsReadOnly() };
                    // Validation failures throw ArgumentException, which leads to the outline
                    // error and a new prompt.
                    CoastGeometry.ValidateOrigin(origin);
                    return origin;
                }
                catch (ArgumentException) { editor.WriteMessage(UiText.Get("CoastCommands.Text017")); }
            }
        }
    }

    /// <summary>
    /// Lazily yields the defining vertices: every vertex of a lightweight polyline and the 2D
    /// polyline vertices that are not spline control points. Other curves yield nothing.
    /// </summary>
    private static IEnumerable<Point3d> OriginalVertices(Curve curve, Transaction transaction)
    {
        if (curve is Polyline polyline) for (var i = 0; i < polyline.NumberOfVertices; i++) yield return polyline.GetPoint3dAt(i);
        else if (curve is Polyline2d polyline2d) foreach (ObjectId id in polyline2d)
            {
                var vertex = (Vertex2d)transaction.GetObject(id, OpenMode.ForRead);
                if (vertex.VertexType != Vertex2dType.SplineControlVertex) yield return polyline2d.VertexPosition(vertex);
            }
    }

    /// <summary>
    /// Writes the message to the command line and also shows a modal alert, so it has to be
    /// dismissed.
    /// </summary>
    private static void Notify(Editor editor, string message) { editor.WriteMessage("\n" + message + "\n"); Application.ShowAlertDialog(message); }
}
