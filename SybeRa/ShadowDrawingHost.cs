/*
 * Implements the window host's drawing operations for one AutoCAD document. Each public method
 * gives control to the editor for the calling window through `StartUserInteraction`, prompts the
 * user, and converts the answers into rows or an angle. Picked points come back in the current UCS
 * and are transformed to world coordinates before projection to XY. A cancelled prompt gives an
 * empty list or null.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Window = System.Windows.Window;

namespace SybeRa;

/// <summary>AutoCAD-backed aerial background import.</summary>
internal sealed class ShadowDrawingHost : IShadowWindowHost
{
    /// <summary>
    /// Its editor is used for every prompt, and its database is used for reading selections.
    /// </summary>
    private readonly Autodesk.AutoCAD.ApplicationServices.Document _document;
    internal ShadowDrawingHost(Autodesk.AutoCAD.ApplicationServices.Document document)
        => _document = document;

    private static Core.ShadowPoint XY(Point3d p) => new(p.X, p.Y);
    private static Core.ShadowPoint XY(Vector3d v) => new(v.X, v.Y);

    /// <summary>
    /// Static pass-through so callers can read a snapshot without creating a host.
    /// </summary>
    internal static ShadowDrawingSnapshot Read(Autodesk.AutoCAD.DatabaseServices.Database database)
        => ShadowDrawingData.Read(database);

    public IReadOnlyList<ShadowBuildingRow> SelectBuildings(Window window, double heightM)
    {
        using IDisposable interaction = _document.Editor.StartUserInteraction(window);
        // The interaction scope opened above lasts until the method returns. If selection does not
        // end with OK, an empty list is returned.
        PromptSelectionResult result = _document.Editor.GetSelection(new PromptSelectionOptions
        {
            MessageForAdding = Core.UiText.Get("ShadowDrawingHost.Text002")
        });
        if (result.Status != PromptStatus.OK)
            return [];
        return ShadowDrawingData.Buildings(_document.Database, result.Value.GetObjectIds(), heightM);
    }

    /// <summary>
    /// Any prompt status other than OK gives null. With a base point, the prompt shows a
    /// rubber-band line from that point.
    /// </summary>
    Point3d? Pick(string message, Point3d? basePoint = null)
    {
        var options = new PromptPointOptions(message);
        if (basePoint is { } point)
        {
            options.UseBasePoint = true;
            options.BasePoint = point;
        }
        PromptPointResult result = _document.Editor.GetPoint(options);
        return result.Status == PromptStatus.OK ? result.Value : null;
    }

    public IReadOnlyList<ShadowBuildingRow> PointBuilding(Window window, double heightM)
    {
        using IDisposable interaction = _document.Editor.StartUserInteraction(window);
        if (Pick(Core.UiText.Get("ShadowDrawingHost.Text008")) is not Point3d p)
            return [];
        // Maps the UCS point into world coordinates.
        Point3d current = p.TransformBy(_document.Editor.CurrentUserCoordinateSystem);
        return
        [
            new ShadowBuildingRow
            {
                Kind = Core.UiText.Get("ShadowDrawingHost.Text009"), Corners = [XY(current)],
                HeightText = heightM.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }
        ];
    }

    public IReadOnlyList<ShadowBuildingRow> RectangleBuilding(Window window, double heightM)
    {
        using IDisposable interaction = _document.Editor.StartUserInteraction(window);
        Point3d first;
        if (Pick(Core.UiText.Get("ShadowDrawingHost.Text010")) is { } start)
            first = start;
        else
            return [];
        // The second pick is anchored at the first. Coincident picks, and picks that share an X or
        // Y coordinate so the rectangle has no area, return no row.
        if (Pick(Core.UiText.Get("ShadowDrawingHost.Text011"), first) is not Point3d second
            || first.DistanceTo(second) <= 1e-9)
            return [];
        if (Math.Abs(first.X - second.X) <= 1e-9 || Math.Abs(first.Y - second.Y) <= 1e-9)
            return [];
        // Corners are built in UCS and then transformed, so the rectangle follows the UCS axes.
        // Picks (0,0) and (4,3) give (0,0), (4,0), (4,3), (0,3) before transformation, all at the
        // first pick's Z.
        Matrix3d transform = _document.Editor.CurrentUserCoordinateSystem;
        Core.ShadowPoint[] corners =
        [
            XY(first.TransformBy(transform)),
            XY(new Point3d(second.X, first.Y, first.Z).TransformBy(transform)),
            XY(second.TransformBy(transform)),
            XY(new Point3d(first.X, second.Y, first.Z).TransformBy(transform))
        ];
        return
        [
            new ShadowBuildingRow
            {
                Kind = Core.UiText.Get("ShadowDrawingHost.Text012"), DrawRectangle = true, Corners = corners,
                HeightText = heightM.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }
        ];
    }

    public double? PickNorth(Window window)
    {
        using IDisposable interaction = _document.Editor.StartUserInteraction(window);
        if (Pick(Core.UiText.Get("ShadowDrawingHost.Text013")) is not Point3d root
            || Pick(Core.UiText.Get("ShadowDrawingHost.Text014"), root) is not Point3d tip)
            return null;
        // Both picks are mapped to world coordinates. A squared XY length of at most 1e-18, which
        // means a length of at most 1e-9, returns null. Otherwise the angle from the world X axis,
        // measured counterclockwise in radians by `Atan2`, is passed to `Normalize`.
        Matrix3d transform = _document.Editor.CurrentUserCoordinateSystem;
        Vector3d difference = tip.TransformBy(transform) - root.TransformBy(transform);
        return Math.Abs(difference.X) * Math.Abs(difference.X)
             + Math.Abs(difference.Y) * Math.Abs(difference.Y) <= 1e-18
            ? null
            : Core.ShadowSetup.Normalize(Math.Atan2(difference.Y, difference.X));
    }
}
