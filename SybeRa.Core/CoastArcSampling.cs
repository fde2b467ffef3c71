/*
 * Turns a parametric curve into an ordered list of sample points by recursive midpoint bisection,
 * refining each span until its midpoint lies close enough to the straight chord between its ends.
 */
namespace SybeRa.Core;

public readonly record struct CoastCurvePoint(double Parameter, HazardVector3 Point);

/// <summary>Midpoint subdivision for projective curves.</summary>
public static class CoastCurveSubdivision
{
    /// <summary>
    /// Throws on a null function or an empty, reversed or non-finite interval; on success the
    /// result holds start and end plus every accepted midpoint.
    /// </summary>
    public static IReadOnlyList<CoastCurvePoint> Sample(HazardPhotoPlacement placement,
        HazardOrientation photo, double start, double end, Func<double, HazardVector3> pointAt)
    {
        if (pointAt is null) throw new ArgumentNullException(nameof(pointAt));
        if (!double.IsFinite(start) || !double.IsFinite(end) || end <= start)
            throw new ArgumentException("Curve sampling interval is empty or invalid.");

        var first = pointAt(start);
        var last = pointAt(end);
        var points = new List<CoastCurvePoint> { new(start, first) };
        Subdivide(start, end, first, last, 0);
        points.Add(new CoastCurvePoint(end, last));
        return points.AsReadOnly();

        void Subdivide(double a, double b, HazardVector3 pa, HazardVector3 pb, int depth)
        {
            var m = (a + b) / 2.0;
            var pm = pointAt(m);
            CoastArcBounds.Validate(photo, pa, pm, pb);
            var segment = pb - pa;
            var chord = pa + segment * 0.5;
            if (CoastGeometry.ChordErrorM(placement, photo, pm, chord) <= 0.1) return;
            // The depth cap of 20 limits the whole interval to at most 2^20 pieces before sampling
            // gives up.
            if (depth >= 20)
                throw new ArgumentException("Projective curvature is too high for safe drawing.");

            // Recursing left, adding the midpoint, then recursing right keeps the points sorted by
            // parameter.
            Subdivide(a, m, pa, pm, depth + 1);
            points.Add(new CoastCurvePoint(m, pm));
            Subdivide(m, b, pm, pb, depth + 1);
        }
    }
}
