/*
 * Pastes copies of a photo for several hazard layers at once, attaches each layer's map, then
 * zooms to the result. HazardCopies.Paste drives the loop. This class supplies callbacks that
 * paste a copy photo, read its orientation, attach a preview through HazardCommands, fetch tiles
 * with a cancellation token and report bounds.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Geometry = Autodesk.AutoCAD.Geometry;

namespace SybeRa;

internal static class HazardCopyCommands
{
    internal static void Run(
        Document document, string drawingPath, ImageFolder folder, ServerClient client, DeviceStatus status,
        PasteRequest original, Autodesk.AutoCAD.Geometry.Point3d origin)
    {
        // Requires the roof-heights feature and a copies request; if either is missing it throws
        // instead of showing a message.
        if (!status.RoofHeights || original.NewHazardCopies is not { } request)
        {
            throw new InvalidOperationException(HazardText.ProOnly + UiText.Get("Common.FullStop"));
        }
        using DocumentText.OutputScope outputScope = DocumentText.UseOutput(original.DocumentLanguage);
        Editor editor = document.Editor;
        PasteRequest copy = original.ForHazardCopy();
        HazardCopiesOutcome<AttachResult> outcome = HazardCopies.Paste(
            request,
            status.RoofHeights,
            copy.HeadingDeg,
            copy.Frame,
            copy.Format,
            new(origin.X, origin.Y, origin.Z),
            item => PasteService.Paste(document, drawingPath, folder, item.Source, copy.HeadingDeg,
                new Geometry.Point3d(item.Origin.X, item.Origin.Y, item.Origin.Z),
                copy.Annotations(), copy.Format, copy.North, copy.Frame, copy.Symbol, copy.PaperSheet, copy.PaperPositions,
                item.Photo),
            photo => ReadOrientation(document, photo),
            (photo, preview) => HazardCommands.AttachPreview(document, drawingPath, client, status, photo, preview),
            (plan, token) => client.FetchHazardTilesAsync(plan, status, token),
            photo => photo.Bounds);
        // The view is zoomed to the combined bounds before the summary dialog opens.
        CadView.ZoomToBounds(editor, outcome.Bounds);
        // One line per copy: layer name and its message, or a default text when there is none.
        string summary = string.Join("\n", outcome.Copies.Select(copy =>
            copy.Layer.Name + ": " + (copy.Outcome.Message ?? UiText.Get("HazardCopyCommands.Text001"))));
        editor.WriteMessage("\n" + summary + "\n");
        Application.ShowAlertDialog(summary);
    }

    private static HazardOrientation ReadOrientation(Document document, AttachResult result)
    {
        using OpenCloseTransaction transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        // Same mapping as HazardAttacher.FromCad: the X and Y axes become U and V.
        Geometry.CoordinateSystem3d orientation = ((RasterImage)transaction.GetObject(result.PhotoId, OpenMode.ForRead)).Orientation;
        return new(
            new(orientation.Origin.X, orientation.Origin.Y, orientation.Origin.Z),
            new(orientation.Xaxis.X, orientation.Xaxis.Y, orientation.Xaxis.Z),
            new(orientation.Yaxis.X, orientation.Yaxis.Y, orientation.Yaxis.Z));
    }
}
