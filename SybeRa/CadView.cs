/*
 * Provides the view helper used to zoom the active AutoCAD editor so a hazard bounds box fills the
 * current view, keeping the view's direction and twist.
 */
using SybeRa.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace SybeRa;

internal static class CadView
{
    internal static void ZoomToBounds(Editor editor, HazardViewBounds bounds)
    {
        using var current = editor.GetCurrentView();
        // The display-to-world matrix is built in this order: plane of the view direction, then
        // shifted to the target, then untwisted about the target. Its inverse takes each bound
        // corner into the view's own frame, where CenterPoint, Width and Height are measured.
        var toDisplay = Matrix3d.PlaneToWorld(current.ViewDirection);
        toDisplay = Matrix3d.Displacement(current.Target - Point3d.Origin) * toDisplay;
        toDisplay = Matrix3d.Rotation(-current.ViewTwist, current.ViewDirection, current.Target) * toDisplay;
        var toWorld = toDisplay.Inverse();
        var view = HazardZoomWindow.FitToView(
            bounds,
            p =>
            {
                var point = new Point3d(p.X, p.Y, p.Z).TransformBy(toWorld);
                return new HazardVector3(point.X, point.Y, point.Z);
            },
            current.Width / current.Height);
        current.CenterPoint = new Point2d(view.Center.X, view.Center.Y);
        current.Width = view.Width;
        current.Height = view.Height;
        editor.SetCurrentView(current);
    }
}
