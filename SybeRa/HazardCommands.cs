/*
 * Runs the interactive hazard-map paste and offers photo lookup helpers. Run opens a layer dialog
 * centred on the most recent placed photo and lets the user pick the target photo. It then fetches
 * and composes tiles off the calling thread and hands the images to HazardAttacher, reporting
 * outcomes on the command line and in an alert. AttachPreview wires the same fetch and attach
 * steps into HazardPasteWorkflow. A photo counts as placed only when its raster image carries
 * placement XData that HazardPhotoXData can read.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using SybeRa.Core;

namespace SybeRa;

internal static class HazardCommands
{
    internal static void Run(Document document, string drawingPath, ServerClient client, DeviceStatus status)
    {
        Editor editor = document.Editor;
        // Every user-facing outcome goes to both the command line and a modal alert.
        void Message(string text)
        {
            editor.WriteMessage("\n" + text + "\n");
            Application.ShowAlertDialog(text);
        }
        try
        {
            // The dialog is centred on the newest placed photo, before the user picks the target
            // photo.
            ObjectId initialPhoto = LatestPhoto(document.Database);
            if (initialPhoto.IsNull)
            {
                Message(HazardText.MissingPlacement);
                return;
            }
            // Non-null here, since LatestPhoto only returns images whose placement XData reads
            // back.
            HazardPhotoPlacement latest = ReadPlacement(document.Database, initialPhoto)!;
            // The longer photo edge, each edge being the length of its east and north parts; e.g.
            // Eu 30, Nu 40 gives 50, Ev 0, Nv 20 gives 20, so 50 is used.
            double edgeMeters = Math.Max(
                Math.Sqrt(latest.Eu * latest.Eu + latest.Nu * latest.Nu),
                Math.Sqrt(latest.Ev * latest.Ev + latest.Nv * latest.Nv));
            // The point at 0.5, 0.5, halfway along both image axes, centres the dialog map.
            HazardWindow dialog = new(latest.ToLatLng(0.5, 0.5), edgeMeters, status.RoofHeights);
            // Owned by the AutoCAD main window so the modal dialog stays in front of it.
            new System.Windows.Interop.WindowInteropHelper(dialog).Owner = Application.MainWindow.Handle;
            if (Application.ShowModalWindow(dialog) != true)
            {
                return;
            }
            HazardPasteRequest? request = dialog.Result;
            if (request is null)
            {
                return;
            }
            HazardCatalog.RequireUsable(request.Layers);
            if (!status.RoofHeights)
            {
                // Without the roof-heights feature the run stops after the dialog, before a photo
                // is picked or tiles are fetched.
                Message(HazardText.ProOnly + UiText.Get("Common.FullStop"));
                return;
            }
            ObjectId photoId = PromptPhoto(document.Database, editor);
            if (photoId.IsNull)
            {
                return;
            }
            ImagerySource? photoSource = PhotoSourceXDataStore.Read(document.Database, photoId);
            if (GoogleMapRules.IsGoogleDrawingPhoto(photoSource))
            {
                Message(GoogleMapRules.DrawingHazardBlocked(photoSource));
                return;
            }
            // The chosen photo's placement is read again; a null here surfaces through the generic
            // catch.
            HazardPhotoPlacement placement = ReadPlacement(document.Database, photoId)
                ?? throw new InvalidOperationException(HazardText.MissingPlacement);
            HazardPlan plan = HazardTilePlanner.Plan(placement, request.Layers);
            editor.WriteMessage(UiText.Get("HazardCommands.Text001"));
            // Run on the thread pool and blocked on, so the async fetch never has to resume on the
            // blocked calling thread.
            IReadOnlyList<HazardLayerTiles> tiles = Task.Run(() => client.FetchHazardTilesAsync(plan, status)).GetAwaiter().GetResult();
            editor.WriteMessage(UiText.Get("HazardCommands.Text002"));
            // Composition and PNG encoding also run off the calling thread; encoding layers with
            // data here lets HazardAttacher reuse PreparedPng.
            IReadOnlyList<HazardLayerImage> images = Task.Run(() =>
            {
                IReadOnlyList<HazardLayerImage> composed = HazardComposition.Compose(
                    plan, tiles, request.TransparencyPercent);
                foreach (HazardLayerImage image in composed)
                {
                    if (image.HasData)
                    {
                        image.Image.PreparePng();
                    }
                }
                return composed;
            }).GetAwaiter().GetResult();
            // Layers without data are reported by message instead of being laid.
            string[] messages = images.Where(image => !image.HasData)
                .Select(image => HazardNotes.NoData(image.Layer)).ToArray();
            string[] notes = HazardNotes.Lines(
                    images.Select(image => image.Layer),
                    images.SelectMany(image => image.Prefectures),
                    images.Any(image => image.KyotoRemoved))
                .Skip(3).ToArray();
            editor.WriteMessage(UiText.Get("HazardCommands.Text003"));
            int count = HazardAttacher.Attach(document.Database, drawingPath, photoId, images);
            // Either the laid count or a no-layers text leads, followed by the no-data lines and
            // the notes.
            Message(string.Join("\n", new[] { count > 0
                ? UiText.Format("HazardCommands.Text004", count)
                : UiText.Get("HazardDisplayInfo.Text053") }.Concat(messages).Concat(notes)));
        }
        catch (ServerException error)
        {
            // Server failures get their own text; any other exception ends in a generic message
            // with no detail.
            Message(ServerMessageText.For(error));
        }
        catch (Exception)
        {
            Message(UiText.Get("HazardCommands.Text005"));
        }
    }

    /// <summary>
    /// The same fetch and attach steps as Run, injected into HazardPasteWorkflow for a pasted
    /// photo; this attach asks for view bounds.
    /// </summary>
    internal static HazardPasteOutcome<AttachResult> AttachPreview(
        Document document, string drawingPath, ServerClient client, DeviceStatus status, AttachResult photo,
        HazardPreview? preview) =>
        HazardPasteWorkflow.AttachPreview(photo, photo.Placement, preview, status.RoofHeights,
            plan => Task.Run(() => client.FetchHazardTilesAsync(plan, status)).GetAwaiter().GetResult(),
            (attachedPhoto, images) =>
            {
                int count = HazardAttacher.Attach(document.Database, drawingPath, attachedPhoto.PhotoId,
                    images, out HazardViewBounds bounds);
                return new HazardAttachment(count, bounds);
            });

    internal static ObjectId PromptPhoto(Database database, Editor editor)
    {
        for (; ; )
        {
            // Enter (AllowNone) and the hidden keyword L both mean the latest placed photo; raster
            // images, including derived types, are the only selectable entities.
            PromptEntityOptions options = new(UiText.Get("HazardCommands.Text006")) { AllowNone = true };
            options.AppendKeywordsToMessage = false;
            options.Keywords.Add("L");
            options.Keywords.Default = "L";
            options.SetRejectMessage(UiText.Get("HazardCommands.Text007"));
            options.AddAllowedClass(typeof(RasterImage), false);
            PromptEntityResult result = editor.GetEntity(options);
            // Cancel or error ends the prompt with a null id.
            if (result.Status is PromptStatus.Cancel or PromptStatus.Error)
            {
                return ObjectId.Null;
            }
            ObjectId photoId = result.Status is PromptStatus.Keyword or PromptStatus.None
                ? LatestPhoto(database) : result.ObjectId;
            // An image without placement data, or no latest photo at all, prints the message and
            // prompts again.
            if (!photoId.IsNull && ReadPlacement(database, photoId) is not null)
            {
                return photoId;
            }
            editor.WriteMessage("\n" + HazardText.MissingPlacement + "\n");
        }
    }

    internal static HazardPhotoPlacement? ReadPlacement(Database database, ObjectId id)
    {
        using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        // Non-raster ids give null, as do images whose placement XData does not read.
        return transaction.GetObject(id, OpenMode.ForRead) is RasterImage image
            ? HazardPhotoXData.Read(image) : null;
    }

    /// <summary>
    /// Scans every layout block for placed photos and takes the one with the highest handle value
    /// as newest; returns a null id when none is found.
    /// </summary>
    internal static ObjectId LatestPhoto(Database database)
    {
        using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        BlockTable spaces = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        ObjectId result = ObjectId.Null;
        long newest = long.MinValue;
        foreach (ObjectId spaceId in spaces)
        {
            BlockTableRecord space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead);
            if (space.IsLayout)
            {
                foreach (ObjectId id in space)
                {
                    // Erased ids and handles not above the current best are skipped before
                    // opening.
                    if (id.IsErased || id.Handle.Value <= newest)
                    {
                        continue;
                    }
                    if (transaction.GetObject(id, OpenMode.ForRead) is RasterImage image
                        && HazardPhotoXData.Read(image) is not null)
                    {
                        result = id;
                        newest = id.Handle.Value;
                    }
                }
            }
        }
        return result;
    }
}
