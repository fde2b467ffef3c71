namespace SybeRa.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Resolves the ground-plane bearing of north for a shadow photo.
/// Grid convergence is atan(tan(lng - central meridian) * sin(lat)) within a UTM zone.
/// </summary>
public static class ShadowNorth
{
    /// <summary>Grid convergence, in degrees from north, of a latitude-longitude within the given UTM zone.</summary>
    public static double GridConvergenceDeg(LatLng location, int zone)
    {
        if (zone is < 1 or > 60
            || !double.IsFinite(location.Lat) || Math.Abs(location.Lat) > 90
            || !double.IsFinite(location.Lng) || Math.Abs(location.Lng) > 180)
            throw new ArgumentException(UiText.Get("ShadowNorth.Text001", Language.Japanese));

        // The zone's central meridian is 6 × zone − 183. Zone 54 gives 141°, so a point at 139.5°
        // is at −1.5° from it.
        return Math.Atan(Math.Tan((location.Lng - (6 * zone - 183)) * Math.PI / 180)
            * Math.Sin(location.Lat * Math.PI / 180)) * 180 / Math.PI;
    }

    /// <summary>
    /// Uses the manual value, else the georeferenced placement, else detected north symbols,
    /// else grid convergence at the photo's location.
    /// </summary>
    public static ShadowNorthResult? Resolve(
        ShadowPhoto photo,
        IEnumerable<ShadowNorthSymbol> symbols,
        IEnumerable<ShadowNorthLabel> labels,
        double? manual = null)
    {
        // A manual value always wins. A non-finite manual value gives null rather than trying the
        // other sources.
        if (manual is { } m)
            return double.IsFinite(m) ? new ShadowNorthResult(ShadowSetup.Normalize(m), UiText.Get("ShadowWindowxaml.Text023")) : null;

        // Tilted photo axes, or no north placement, end the search before any other source is
        // tried.
        if ((Math.Abs(photo.XAxisZ) > 1e-9 || Math.Abs(photo.YAxisZ) > 1e-9) || ShadowSetup.NorthPlacement(photo) is null)
            return null;
        var p = photo.Placement;
        if (p is not null)
        {
            var det = p.Eu * p.Nv - p.Ev * p.Nu;
            // A non-positive determinant means the placement is mirrored or degenerate.
            if (det <= 0) return null;
            // Convergence is taken at the centre of the photo.
            var location = p.ToLatLng(0.5, 0.5);
            // Only latitudes from 0 to 84 are accepted here.
            if (!double.IsFinite(location.Lat) || !double.IsFinite(location.Lng) || location.Lat < 0 || location.Lat > 84
                || Math.Abs(location.Lng) > 180)
                return null;
            var b = ShadowNorth.GridConvergenceDeg(location, p.Zone) * Math.PI / 180;
            var c = -Math.Sin(b);
            var cs = Math.Cos(b);
            // Solves the inverse placement for the photo-space components of grid north rotated by
            // the convergence.
            var i1 = (p.Nv * c - p.Ev * cs) / det;
            var j1 = (-p.Nu * c + p.Eu * cs) / det;
            return FromVector(photo.XAxis.X * i1 + photo.YAxis.X * j1, photo.XAxis.Y * i1 + photo.YAxis.Y * j1, UiText.Get("ShadowNorth.Text002"));
        }

        if (ShadowSetup.AutomaticNorth(photo, symbols, labels) is { } auto)
            return new ShadowNorthResult(auto, UiText.Get("ShadowNorth.Text003"));

        if (!double.IsFinite(photo.Location.Lat) || !double.IsFinite(photo.Location.Lng)
            || photo.Location.Lat is < 0 or > 84 || photo.Location.Lng is < -180 or >= 180)
            return null;
        var radians = ShadowNorth.GridConvergenceDeg(photo.Location, Utm.ZoneOf(photo.Location.Lng)) * Math.PI / 180;
        // Zero-length Y axis yields NaN, which FromVector turns into null.
        var magnitude = Math.Sqrt(photo.YAxis.X * photo.YAxis.X + photo.YAxis.Y * photo.YAxis.Y);
        var unitX = photo.YAxis.X / magnitude;
        var unitY = photo.YAxis.Y / magnitude;
        return FromVector(unitX * Math.Cos(radians) - unitY * Math.Sin(radians),
            unitX * Math.Sin(radians) + unitY * Math.Cos(radians), UiText.Get("ShadowNorth.Text004"), UiText.Get("ShadowNorth.Text005"));
    }

    private static ShadowNorthResult? FromVector(double x, double y, string source, string warning = "") =>
        !double.IsFinite(x) || !double.IsFinite(y) || (x == 0 && y == 0)
            ? null : new ShadowNorthResult(ShadowSetup.Normalize(Math.Atan2(y, x)), source, warning);

    /// <summary>Converts ground-plane radians to signed degrees clockwise from north, wrapped to [-180, 180).</summary>
    public static double ClockwiseDeg(double radians) => ((Math.PI / 2 - radians) * 180 / Math.PI % 360 + 540) % 360 - 180;

    /// <summary>Formats radians in the same degree convention used by the shadow window.</summary>
    public static string Describe(double radians)
    {
        var degrees = ClockwiseDeg(radians);
        return UiText.Format("ShadowNorth.Text006", degrees < 0 ? UiText.Get("Window.Counterclockwise") : UiText.Get("Window.Clockwise"), Math.Abs(degrees));
    }
}

/// <summary>A resolved north bearing; the warning is empty except for the location-based fallback.</summary>
public sealed record ShadowNorthResult(double Radians, string Source, string Warning = "")
{
    /// <summary>Display label, including the source and any warning.</summary>
    public string Description => Source + ": " + ShadowNorth.Describe(Radians) + (Warning.Length > 0 ? "\n" + Warning : "");
}
