/*
 * Provides the dialog-based AERIAL command and the login command. Aerial logs in if needed, then
 * collects the whole request in one modal MainWindow and branches on what it returns. A hazard
 * overlay runs on its own, and new hazard copies go to HazardCopyCommands. Otherwise the photo is
 * pasted, with any chosen hazard preview attached in the same step, the view zooms to the result,
 * and the coastline is drawn if it was asked for. Login shows the login window and prints the
 * account and the remaining usage.
 */
#pragma warning disable CA1416 // Autodesk.AutoCAD.Windows are Windows-only; AutoCAD only runs on Windows

using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using SybeRa.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace SybeRa
{
    public class DialogCommands
    {
        public void Aerial()
        {
            using var _ = UiText.Use(LanguagePreference.Load().Screen);
            Document document = Application.DocumentManager.MdiActiveDocument;
            Editor editor = document.Editor;
            Entry.WriteUpdateNotice(editor);
            try
            {
                if (!PasteService.TryGetSavedDrawingPath(document, out var drawingPath)) return;
                PasteService.EnsureModelSpace();

                // Open the request window before any prompt, so the operative can search and
                // choose first; the prompts below run in that window's place.
                if (!Session.IsLoggedIn && !Application.ShowModalWindow(new LoginWindow()).GetValueOrDefault()) return;
                // The client is built from the session settings after login, so it carries the
                // credentials the login window set up.
                var settings = Session.Settings;
                var client = Session.CreateClient(settings);

                // One window carries the whole request: the address search, the graphic size and
                // the heading.
                var window = new MainWindow(
                    client,
                    settings,
                    drawingPath,
                    null,
                    PaperNorthAttacher.Sheets(document.Database),
                    PaperNorthAttacher.Positions(document.Database),
                    new PaperNorthPointPicker(document));
                // Closing or cancelling the window ends the command before anything is written to
                // the drawing.
                if (!Application.ShowModalWindow(window).GetValueOrDefault()) return;
                // Sets the language of text written into the drawing, chosen in the window,
                // separately from the UI language set at the start; it stays in effect until the
                // method exits.
                using var text = DocumentText.UseOutput(window.DocumentOutputLanguage);
                // The hazard overlay does not fetch or paste a photo.
                if (window.HazardOverlayStatus is {} overlayStatus)
                {
                    HazardCommands.Run(document, drawingPath, client, overlayStatus);
                    return;
                }
                // A window closed with success but no result has nothing to paste.
                if (window.Result is null) return;

                // The folder is resolved with the storage choice made in the window rather than a
                // default.
                if (!PasteService.TryResolveImageFolder(editor, drawingPath, window.Result.Storage, out var folder))
                {
                    return;
                }

                var origin = PasteService.PromptOrigin(editor);
                if (origin is not { } originPoint) return;

                if (window.Result.NewHazardCopies is {} hazardCopies)
                {
                    // Copying hazards needs the preview status as well; without it the command
                    // ends silently.
                    if (window.HazardPreviewStatus is not {} copyStatus) return;
                    HazardCopyCommands.Run(document, drawingPath, folder, client, copyStatus, window.Result, originPoint);
                    return;
                }

                // Attach the hazard preview alongside the photo when one was chosen.
                Func<AttachResult, HazardPasteOutcome<AttachResult>>? attachHazard = null;
                // A preview is attached only when both the chosen preview and its status exist;
                // otherwise attachHazard stays null and only the photo is pasted.
                if (window.Result.Hazard is {} preview && window.HazardPreviewStatus is {} status)
                {
                    attachHazard = photo => HazardCommands.AttachPreview(
                        document, drawingPath, client, status, photo, preview);
                }

                // PasteTogether runs the photo paste and then the optional attach, and returns the
                // photo, any attachment and any message to show.
                var pasted = HazardPasteWorkflow.PasteTogether(() => PasteService.Paste(
                    document,
                    drawingPath,
                    folder,
                    window.Result.Image,
                    window.Result.HeadingDeg,
                    originPoint,
                    window.Result.Annotations(),
                    window.Result.Format,
                    window.Result.North,
                    window.Result.Frame,
                    window.Result.Symbol,
                    window.Result.PaperSheet,
                    window.Result.PaperPositions,
                    null), attachHazard);
                var attached = pasted.Photo;
                // The message goes both to the command line and to an alert dialog, so it is seen
                // even when the command line is hidden.
                if (pasted.Message is {} note)
                {
                    editor.WriteMessage("\n" + note + "\n");
                    Application.ShowAlertDialog(note);
                }

                // Zoom to the attachment's bounds, or to the photo's own when there is none.
                var pasteOrientation = new HazardOrientation(
                    new HazardVector3(originPoint.X, originPoint.Y, originPoint.Z),
                    new HazardVector3(attached.WidthMm, 0, 0),
                    new HazardVector3(0, attached.HeightMm, 0));
                var bounds = pasted.Attachment?.Bounds ?? HazardZoomWindow.Calculate(pasteOrientation);
                CadView.ZoomToBounds(editor, bounds);
                // The coastline is drawn only when the user asked for it and the window supplied a
                // status; it is linked to the pasted photo by its id.
                if (window.Result.DrawCoast && window.CoastStatus is {} coastStatus)
                {
                    CoastCommands.Run(document, client, coastStatus, attached.PhotoId, window.Result.Image, window.Result.GroundM);
                }
            }
            catch (Exception ex)
            {
                // Unlike the command-line path, no preflight status is passed to Report.
                PasteService.Report(editor, ex);
            }
        }

        public void Login()
        {
            using var _ = UiText.Use(LanguagePreference.Load().Screen);
            var editor = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                var window = new LoginWindow();
                // The message is printed only when the window succeeded and also produced a status
                // with the user, company and remaining usage.
                if (Application.ShowModalWindow(window).GetValueOrDefault() && window.Status is {} status)
                {
                    editor.WriteMessage(UiText.Format("DialogCommands.Text001", status.UserEmail, status.CompanyName) +
                                        UiText.Format("DialogCommands.Text002", status.Usage.Remaining));
                }
            }
            catch (Exception ex)
            {
                PasteService.Report(editor, ex);
            }
        }
    }
}
