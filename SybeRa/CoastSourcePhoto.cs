using SybeRa.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace SybeRa;

/// <summary>
/// Pastes freshly fetched imagery as the coast plan's photo, with its placement and source XData, when the drawing
/// holds no photo the plan can read.
/// </summary>
internal static class CoastSourcePhoto
{
    /// <summary>The pasted photo; a null id when the drawing is unsaved or the user cancels.</summary>
    internal static ObjectId Create(Document document, FetchedImage source)
    {
        var editor = document.Editor;
        // Needs a saved drawing, then an image folder, then an insertion point; if any step fails,
        // nothing is pasted.
        if (!PasteService.TryGetSavedDrawingPath(document, out var drawingPath)
            || !PasteService.TryResolveImageFolder(editor, drawingPath, null, out var folder)
            || PasteService.PromptOrigin(editor) is not { } origin)
            return ObjectId.Null;
        // Pasted with heading 0 and no roof annotations.
        return PasteService.Paste(document, drawingPath, folder, source, 0, origin, RoofAnnotations.None).PhotoId;
    }
}
