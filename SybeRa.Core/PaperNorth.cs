/*
 * Computes where a north symbol goes on a plotted sheet, in the sheet's paper units. PrintableArea
 * checks the paper settings and turns the margins into a box that is measured from the plot origin
 * and divided by the print scale. Place scales the symbol to a fixed 20 mm height and puts it a
 * gap to the right of that box, level with its top. PlaceAt reuses Place for the scale, then
 * shifts the origin so the symbol's centre lands on a chosen point. Small helpers combine
 * rotations, pick a sheet and decide which existing symbol block is replaced.
 */
namespace SybeRa.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public static class PaperNorth
{
    public const string ApplicationName = "SYBERA_PAPER_NORTH";
    public const string Marker = "north-v1";
    /// <summary>
    /// Both values pass through ToPaper before use, so they are converted to the sheet unit and
    /// also divided by PrintScale.
    /// </summary>
    public const double HeightMm = 20, GapMm = 5;

    /// <summary>
    /// Layouts count as fixed unless both standard scale and scale-to-fit are set; model space is
    /// never fixed.
    /// </summary>
    public static bool UsesFixedLayoutPlot(
        bool isLayout, bool useStandardScale, bool isScaleToFit)
        => isLayout && !(useStandardScale && isScaleToFit);

    /// <summary>
    /// With no plot settings the copy gets origin 0,0 and scale 1, so the box comes straight from
    /// the paper margins.
    /// </summary>
    public static PaperNorthSettings PlacementSettings(
        PaperNorthSettings paper, PaperNorthPlotSettings? plot)
        => paper with
        {
            OriginXMm = plot?.OriginXMm ?? 0, OriginYMm = plot?.OriginYMm ?? 0,
            PrintScale = plot?.PrintScale ?? 1
        };
    /// <summary>
    /// Any id other than the first listed one counts as a model viewport; an empty list gives
    /// false.
    /// </summary>
    public static bool IsModelViewport<T>(T viewportId, IReadOnlyList<T> layoutViewportIds)
    {
        return layoutViewportIds.Count > 0 &&
            !EqualityComparer<T>.Default.Equals(viewportId, layoutViewportIds[0]);
    }

    /// <summary>
    /// The conversion runs from millimetres into the given unit, so 50.8 mm in Inches gives 2.
    /// </summary>
    public static double FromMillimeters(double value, PaperNorthUnit unit)
        => unit switch
        {
            PaperNorthUnit.Millimeters => value,
            PaperNorthUnit.Inches => value / 25.4,
            _ => throw new ArgumentOutOfRangeException(nameof(unit))
        };

    public static UpBox PrintableArea(PaperNorthSettings settings)
    {
        // Rotation must be exactly 0, 90, 180 or 270, and margins may be zero but not negative.
        if (new[] {
                settings.WidthMm, settings.HeightMm, settings.LeftMm, settings.BottomMm,
                settings.RightMm, settings.TopMm, settings.OriginXMm, settings.OriginYMm
            }.Any(value => !double.IsFinite(value)) ||
            settings.LeftMm < 0 || settings.BottomMm < 0 || settings.RightMm < 0 ||
            settings.TopMm < 0 || !double.IsFinite(settings.PrintScale) ||
            settings.PrintScale <= 0 ||
            !(settings.RotationDeg is 0 or 90 or 180 or 270))
            throw new ArgumentException(UiText.Get("PaperNorth.Text001"));
        // For example, a 297 mm width with 10 mm left and right margins leaves 277 mm.
        double width = settings.WidthMm - settings.LeftMm - settings.RightMm;
        double height = settings.HeightMm - settings.BottomMm - settings.TopMm;
        if (width <= 0 || height <= 0)
            throw new ArgumentException(UiText.Get("PaperNorth.Text002"));
        // A quarter turn swaps the usable width and height.
        if (settings.RotationDeg is 90 or 270) (width,height)=(height,width);
        // Left is -OriginX and Top is height minus OriginY, with y growing upward; with height
        // 190, origin 0 and scale 1, Top is 190.
        return new UpBox(
            ToPaper(-settings.OriginXMm, settings),
            ToPaper(height - settings.OriginYMm, settings),
            ToPaper(width, settings), ToPaper(height, settings));
    }

    public static double Rotation(double modelDeg, IReadOnlyList<double> twistsDeg)
    {
        if (!double.IsFinite(modelDeg) || twistsDeg.Any(value => !double.IsFinite(value)))
            throw new ArgumentException(UiText.Get("PaperNorth.Text003"));
        // A twist is used only when every twist matches the first modulo 360 within 1e-8, so [30,
        // 390] gives 30, while [30, 45] or an empty list gives 0.
        double twist = twistsDeg.Count > 0 && twistsDeg.All(value =>
            Math.Abs(Math.IEEERemainder(value - twistsDeg[0], 360.0)) <= 1e-8)
            ? twistsDeg[0] : 0;
        // The C# % keeps the sign of the sum, so 400 gives 40 and -30 stays -30.
        return (modelDeg + twist) % 360.0;
    }

    public static PaperNorthPlacement Place(
        PaperNorthSettings settings, NorthSymbolStyle symbol,
        double modelDeg, IReadOnlyList<double> twistsDeg)
    {
        double rotation = Rotation(modelDeg, twistsDeg);
        var definition = NorthSymbols.Define(symbol);
        return Place(settings, definition.Bounds(0), definition.Bounds(rotation), rotation);
    }

    public static PaperNorthPlacement Place(
        PaperNorthSettings settings, UpBox unrotatedBounds,
        UpBox rotatedBounds, double rotationDeg)
    {
        var printable = PrintableArea(settings);
        if (!ValidBounds(unrotatedBounds) || !ValidBounds(rotatedBounds) ||
            !double.IsFinite(rotationDeg))
            throw new ArgumentException(UiText.Get("PaperNorth.Text004"));
        double height = ToPaper(HeightMm, settings);
        double gap = ToPaper(GapMm, settings);
        // The scale comes from the unrotated height, so rotation does not change the symbol size;
        // a 20 mm target over a 40-unit symbol gives 0.5.
        double scale = height / unrotatedBounds.Height;
        double width = rotatedBounds.Width * scale;
        double mapHeight = rotatedBounds.Height * scale;
        double mapLeft = printable.Left + printable.Width + gap;
        double mapTop = printable.Top;
        // The origin is offset so the rotated footprint's top-left corner sits exactly at mapLeft,
        // mapTop.
        return new(mapLeft - rotatedBounds.Left * scale,
            mapTop - rotatedBounds.Top * scale, scale, rotationDeg,
            new UpBox(mapLeft, mapTop, width, mapHeight));
    }

    public static PaperNorthPlacement PlaceAt(
        PaperNorthSettings settings, UpBox unrotatedBounds,
        UpBox rotatedBounds, double rotationDeg, double x, double y)
    {
        // Running Place first checks the settings and bounds, so those errors are raised before
        // the coordinates are checked.
        var automatic = Place(settings, unrotatedBounds, rotatedBounds, rotationDeg);
        if (!PaperNorthPositions.ValidCoordinate(x) ||
            !PaperNorthPositions.ValidCoordinate(y))
            throw new ArgumentException(UiText.Get("PaperNorth.Text005"));
        // Top is the upper edge, so the centre lies half a height below it.
        double localX = unrotatedBounds.Left + unrotatedBounds.Width / 2;
        double localY = unrotatedBounds.Top - unrotatedBounds.Height / 2;
        double radians = rotationDeg * Math.PI / 180.0;
        // The centre is turned anticlockwise about the symbol origin by rotationDeg.
        double rotatedX = Math.Cos(radians) * localX - Math.Sin(radians) * localY;
        double rotatedY = Math.Sin(radians) * localX + Math.Cos(radians) * localY;
        // The scaled, rotated centre then lands exactly on x, y.
        double originX = x - automatic.Scale * rotatedX;
        double originY = y - automatic.Scale * rotatedY;
        return new PaperNorthPlacement(
            originX, originY, automatic.Scale, rotationDeg,
            new UpBox(originX + rotatedBounds.Left * automatic.Scale,
                originY + rotatedBounds.Top * automatic.Scale,
                rotatedBounds.Width * automatic.Scale, rotatedBounds.Height * automatic.Scale));
    }

    static bool ValidBounds(UpBox bounds)
        => double.IsFinite(bounds.Left) && double.IsFinite(bounds.Top) &&
            double.IsFinite(bounds.Height) && double.IsFinite(bounds.Width) &&
            bounds.Height > 0 && bounds.Width > 0;

    /// <summary>
    /// A remembered name is matched ignoring case; otherwise the first sheet is used, and an empty
    /// list gives null.
    /// </summary>
    public static string? SelectSheet(
        IReadOnlyList<string> sheets, string? remembered)
        => sheets.FirstOrDefault(name => string.Equals(name, remembered,
               StringComparison.OrdinalIgnoreCase)) ?? sheets.FirstOrDefault();

    static double ToPaper(double millimeters, PaperNorthSettings settings)
        => FromMillimeters(millimeters, settings.Unit) / settings.PrintScale;

    /// <summary>
    /// Only blocks carrying the current Marker on the same sheet, ignoring case, are replaced; a
    /// null target matches nothing.
    /// </summary>
    public static bool Replaces(
        string? targetSheet, string entitySheet, bool isBlock, string marker)
        => isBlock && marker == Marker &&
            string.Equals(targetSheet, entitySheet, StringComparison.OrdinalIgnoreCase);
}

public sealed record PaperNorthPosition(
    string Sheet, bool Enabled = false, double? X = null, double? Y = null);

public sealed record PaperNorthCoordinateSource(
    double? Value, string? DisplayText);
public sealed record PaperNorthPositionInput(
    string Sheet, bool Enabled, string X, string Y,
    PaperNorthCoordinateSource? SourceX = null,
    PaperNorthCoordinateSource? SourceY = null);

public sealed record PaperNorthPoint(double X, double Y);
