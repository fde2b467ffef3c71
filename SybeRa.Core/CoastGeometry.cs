/*
 * Validates coastal origins and converts points between latitude/longitude, photograph fractions
 * and drawing space. A placement maps fractions (u, v) linearly to UTM easting and northing from
 * E0 and N0. An orientation maps them to an origin plus multiples of U and V. Each ToPhoto inverts
 * one of these, and the other conversions chain them. Outline origins are checked in one UTM zone
 * for enough distinct vertices, non-zero area and no touching or crossing edges, throwing
 * ArgumentException otherwise.
 */
namespace SybeRa.Core;

using System;
using System.Linq;

/// <summary>Coast distance geometry. Planar work happens in UTM coordinates.</summary>
public static class CoastGeometry
{
    /// <summary>Largest distance in metres by which an origin outside the photograph is moved onto its edge.</summary>
    public const double OriginSnapToleranceM = 0.05;

    /// <summary>Finite WGS84 coordinates in the northern hemisphere up to 84° only; no normalization.</summary>
    public static bool ValidCoordinate(LatLng point)
        => double.IsFinite(point.Lat) && double.IsFinite(point.Lng)
            && point.Lat is >= 0 and <= 84
            && point.Lng is >= -180 and < 180;

    /// <summary>Rejects malformed point or outline origins.</summary>
    public static void ValidateOrigin(CoastOrigin? origin)
    {
        // A point origin needs exactly one coordinate and an outline at least three; any other
        // kind is rejected.
        if (origin is null || origin.Points is null
            || origin.Points.Any(p => !ValidCoordinate(p))
            || (origin.Kind == "point" ? origin.Points.Count != 1 : origin.Kind != "outline" || origin.Points.Count < 3))
        {
            throw new ArgumentException(UiText.Get("CoastGeometry.Text001", Language.Japanese));
        }
        if (origin.Kind == "outline")
        {
            // Every vertex uses the first vertex's zone, so the outline lies in one plane even
            // across a zone boundary.
            var vertices = origin.Points.Select(
                p => Utm.FromLatLng(p.Lat, p.Lng, Utm.ZoneOf(origin.Points[0].Lng))).ToArray();
            // A repeated closing vertex is dropped.
            if (origin.Points[0] == origin.Points[^1]) { vertices = vertices[..^1]; }
            if (vertices.Length < 3) { throw new ArgumentException(UiText.Get("CoastGeometry.Text002", Language.Japanese)); }
            double signedArea = 0;
            for (var i = 0; i < vertices.Length; i++)
            {
                var a = vertices[i];
                var b = vertices[(i + 1) % vertices.Length];
                // Twice the shoelace area, taken relative to the first vertex to keep the products
                // small; near zero means the vertices are collinear.
                signedArea += (a.E - vertices[0].E) * (b.N - vertices[0].N)
                    - (b.E - vertices[0].E) * (a.N - vertices[0].N);
            }
            if (Math.Abs(signedArea) < 1e-8) { throw new ArgumentException(UiText.Get("CoastGeometry.Text002", Language.Japanese)); }
            for (var i = 0; i < vertices.Length; i++)
            {
                var (a, b) = (vertices[i], vertices[(i + 1) % vertices.Length]);
                // Vertices closer than a micrometre form a zero-length edge.
                if (Math.Pow(a.E - b.E, 2) + Math.Pow(a.N - b.N, 2) < 1e-12)
                {
                    throw new ArgumentException(UiText.Get("CoastGeometry.Text003", Language.Japanese));
                }
                // Starting at i + 2 and skipping the first-and-last pair leaves out neighbouring
                // edges, which share a vertex.
                for (var j = i + 2; j < vertices.Length; j++)
                {
                    if (i == 0 && j == vertices.Length - 1) { continue; }
                    var (c, d) = (vertices[j], vertices[(j + 1) % vertices.Length]);
                    var abc = Cross(a, b, c);
                    var abd = Cross(a, b, d);
                    var cda = Cross(c, d, a);
                    var cdb = Cross(c, d, b);
                    // Ends on opposite sides of each other's lines mean a proper crossing, as in
                    // the bow tie (0,0), (1,1), (1,0), (0,1); OnSegment catches an end touching or
                    // overlapping the other edge.
                    if (Math.Sign(abc) != Math.Sign(abd) && Math.Sign(cda) != Math.Sign(cdb)
                        || OnSegment(a, b, c, abc) || OnSegment(a, b, d, abd)
                        || OnSegment(c, d, a, cda) || OnSegment(c, d, b, cdb))
                    {
                        throw new ArgumentException(UiText.Get("CoastGeometry.Text004", Language.Japanese));
                    }
                }
            }
        }
    }

    public static (double U, double V) ToPhoto(HazardPhotoPlacement placement, LatLng point)
    {
        var (e, n, _) = Utm.FromLatLng(point.Lat, point.Lng, placement.Zone);
        var de = e - placement.E0;
        var dn = n - placement.N0;
        var determinant = placement.Eu * placement.Nv - placement.Ev * placement.Nu;
        // Cramer's rule on the placement's 2 × 2 matrix turns the easting and northing offsets
        // into fractions.
        return ((de * placement.Nv - placement.Ev * dn) / determinant,
            (placement.Eu * dn - de * placement.Nu) / determinant);
    }

    public static HazardVector3 ToDrawing(
        HazardPhotoPlacement placement, HazardOrientation photo, LatLng point)
    {
        var (u, v) = ToPhoto(placement, point);
        return photo.Origin + photo.U * u + photo.V * v;
    }

    /// <summary>Clamps an origin onto the photograph and rejects one lying farther outside than the tolerance.</summary>
    public static (double U, double V) SnapOriginToPhoto(
        HazardPhotoPlacement placement, LatLng point)
    {
        var (u, v) = ToPhoto(placement, point);
        var u1 = Math.Clamp(u, 0, 1);
        var v1 = Math.Clamp(v, 0, 1);
        // The clamped-away part is converted back to metres: with U running 300 m east, u 1.0001
        // is 0.03 m out and snaps to the edge, while u 1.0002 is 0.06 m out and throws.
        var deltaE = placement.Eu * (u - u1) + placement.Ev * (v - v1);
        var deltaN = placement.Nu * (u - u1) + placement.Nv * (v - v1);
        if (!double.IsFinite(deltaE) || !double.IsFinite(deltaN)
            || Math.Sqrt(deltaE * deltaE + deltaN * deltaN) > OriginSnapToleranceM + 1e-7)
        {
            throw new ArgumentException(UiText.Get("CoastGeometry.Text005", Language.Japanese));
        }
        return (u1, v1);
    }

    public static (double U, double V) ToPhoto(HazardOrientation photo, HazardVector3 point)
    {
        var delta = point - photo.Origin;
        var uu = Dot(photo.U, photo.U);
        var vv = Dot(photo.V, photo.V);
        var uv = Dot(photo.U, photo.V);
        // Solves the projection's normal equations, so U and V need not be perpendicular; the Gram
        // determinant is zero only for parallel or zero axes.
        var determinant = uu * vv - uv * uv;
        if (!double.IsFinite(determinant) || determinant <= 0)
        {
            throw new ArgumentException(UiText.Get("CoastGeometry.Text006", Language.Japanese));
        }
        return ((Dot(delta, photo.U) * vv - Dot(delta, photo.V) * uv) / determinant,
            (Dot(delta, photo.V) * uu - Dot(delta, photo.U) * uv) / determinant);
    }

    /// <summary>Ground distance in metres between the true midpoint and the chord midpoint.</summary>
    public static double ChordErrorM(
        HazardPhotoPlacement placement, HazardOrientation photo,
        HazardVector3 middle, HazardVector3 chordMiddle)
    {
        var truePhoto = ToPhoto(photo, middle);
        var chordPhoto = ToPhoto(photo, chordMiddle);
        var du = truePhoto.U - chordPhoto.U;
        var dv = truePhoto.V - chordPhoto.V;
        // Only the placement's linear part is used, since E0 and N0 cancel in a difference.
        var east = placement.Eu * du + placement.Ev * dv;
        var north = placement.Nu * du + placement.Nv * dv;
        return Math.Sqrt(east * east + north * north);
    }

    public static LatLng ToLatLng(
        HazardPhotoPlacement placement, HazardOrientation photo, HazardVector3 point)
    {
        var (u, v) = ToPhoto(photo, point);
        var inverse = photo.Origin + photo.U * u + photo.V * v;
        // Rebuilding the point from its fractions rejects points lying off the photograph plane.
        if ((point - inverse).Length > Math.Max(photo.U.Length, photo.V.Length) * 1e-8)
        {
            throw new ArgumentException(UiText.Get("CoastGeometry.Text007", Language.Japanese));
        }
        return placement.ToLatLng(u, v);
    }

    public static bool Inside(double u, double v)
        => u is >= -1e-8 and <= 1 + 1e-8 && v is >= -1e-8 and <= 1 + 1e-8;

    public static string OriginText(CoastOrigin? origin, LatLng from)
    {
        if (origin is null) { return UiText.Get("Document.Text114"); }
        if (origin.Kind == "point")
        {
            return origin.PhotoCenter ? UiText.Get("Document.Text115") : UiText.Get("Document.Text116");
        }
        var zone = Utm.ZoneOf(from.Lng);
        var (e, n, _) = Utm.FromLatLng(from.Lat, from.Lng, zone);
        var vertices = origin.Points
            .Select(p => Utm.FromLatLng(p.Lat, p.Lng, zone)).ToArray();
        var centerE = vertices.Average(p => p.E);
        var centerN = vertices.Average(p => p.N);
        // Corners come from Corners when given, else from the outline vertices when HasCorners is
        // set, else there are none.
        var inclusiveVertices = origin.Corners?
            .Select(p => Utm.FromLatLng(p.Lat, p.Lng, zone))
            .ToArray()
            ?? (origin.HasCorners ? vertices : Array.Empty<(double E, double N, int Zone)>());
        // 0.0625 is 0.25 squared, so from counts as on a corner within 0.25 m.
        var inclusive = inclusiveVertices.Any(p => Math.Pow(p.E - e, 2) + Math.Pow(p.N - n, 2) <= 0.0625);
        // Bearing of from as seen from the vertex mean, clockwise from north, in degrees between
        // -180 and 180.
        var degrees = Math.Atan2(e - centerE, n - centerN) * 180 / Math.PI;
        return UiText.Format("Document.Text113", CoastText.Direction(degrees), inclusive ? UiText.Get("Document.Text111") : UiText.Get("Document.Text112"));
    }

    private static double Dot(HazardVector3 a, HazardVector3 b)
        => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Twice the signed triangle area; positive when c lies left of the line from a to b.
    /// </summary>
    private static double Cross(
        (double E, double N, int Zone) a, (double E, double N, int Zone) b, (double E, double N, int Zone) c)
        => (b.E - a.E) * (c.N - a.N) - (b.N - a.N) * (c.E - a.E);

    private static bool OnSegment(
        (double E, double N, int Zone) a, (double E, double N, int Zone) b,
        (double E, double N, int Zone) p, double cross)
        => Math.Abs(cross) < 1e-8
            && p.E >= Math.Min(a.E, b.E) && p.E <= Math.Max(a.E, b.E)
            && p.N >= Math.Min(a.N, b.N) && p.N <= Math.Max(a.N, b.N);
}
