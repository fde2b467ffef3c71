/*
 * Checks that an arc through a start, middle and end point stays inside the photo area, and throws
 * ArgumentException when it does not. The three points are checked first. Then the circle through
 * them is built in 3D, and the points where its u or v coordinate peaks are also checked when they
 * lie on the arc.
 */
namespace SybeRa.Core;

using System;

/// <summary>写真平面のアーク境界は弧の端点だけでなく極値も検査されます。</summary>
public static class CoastArcBounds
{
    public static void Validate(HazardOrientation photo, HazardVector3 a, HazardVector3 middle, HazardVector3 b)
    {
        HazardVector3 center;
        HazardVector3 z;
        HazardVector3 x;
        bool forward;
        double start;
        double sweep;
        double radius;

        double Angle(HazardVector3 t) => Math.Atan2(Dot(t - center, z), Dot(t - center, x));

        void CheckExtreme(double angle)
        {
            // Accepts the candidate angle only if it lies within the sweep, measured from start in
            // the arc's direction.
            if (Positive(forward ? angle - start : start - angle) <= sweep + 1e-12)
            {
                Check(center + x * (radius * Math.Cos(angle)) + z * (radius * Math.Sin(angle)));
            }
        }

        void Check(HazardVector3 point)
        {
            var (u, v) = CoastGeometry.ToPhoto(photo, point);
            var projected = photo.Origin + photo.U * u + photo.V * v;
            // Rejects a point that is outside the photo area, is non-finite, or sits off the photo
            // plane by more than a tiny distance relative to the axis lengths.
            if (
                !CoastGeometry.Inside(u, v)
                || !double.IsFinite(point.Length)
                || (point - projected).Length > Math.Max(photo.U.Length, photo.V.Length) * 1e-8
            )
            {
                throw new ArgumentException(UiText.Get("CoastArcBounds.Text002", Language.Japanese));
            }
        }

        Check(a);
        Check(middle);
        Check(b);
        var chord = b - a;
        double length = chord.Length;
        if (length == 0)
        {
            throw new ArgumentException(UiText.Get("CoastArcBounds.Text001", Language.Japanese));
        }

        x = chord * (1 / length);
        var toMiddle = middle - a;
        double along = Dot(toMiddle, x);
        var perpendicular = toMiddle - x * along;
        double offset = perpendicular.Length;
        // A middle point this close to the chord makes a straight segment, and its ends have
        // already been checked.
        double tolerance = Math.Max(length, Math.Max(a.Length, Math.Max(middle.Length, b.Length))) * 1e-14;
        if (offset <= tolerance)
        {
            return;
        }

        z = perpendicular * (1 / offset);
        // Offset of the centre from the chord midpoint along z. For example, a=(0,0,0), b=(2,0,0),
        // middle=(1,1,0) gives length 2, along 1 and offset 1, so (−1+1)/2 = 0 and the radius is
        // 1.
        double centerOffset = (along * (along - length) + offset * offset) / (2 * offset);
        center = a + x * (length / 2) + z * centerOffset;
        radius = (a - center).Length;
        start = Angle(a);
        double endAngle = Positive(Angle(b) - start);
        double middleAngle = Positive(Angle(middle) - start);
        // If middle lies beyond b when going in increasing angle, the arc runs the other way over
        // the remaining angle.
        forward = middleAngle <= endAngle;
        sweep = forward ? endAngle : Math.Tau - endAngle;
        var photoCenter = CoastGeometry.ToPhoto(photo, center);
        var photoX = CoastGeometry.ToPhoto(photo, center + x * radius);
        var photoZ = CoastGeometry.ToPhoto(photo, center + z * radius);
        // Angles where u, then v, peak on the circle, found from the photo images of the two
        // radius ends; adding π gives each minimum.
        foreach (
            double angle in new[]
            {
                Math.Atan2(photoZ.Item1 - photoCenter.Item1, photoX.Item1 - photoCenter.Item1),
                Math.Atan2(photoZ.Item2 - photoCenter.Item2, photoX.Item2 - photoCenter.Item2),
            }
        )
        {
            CheckExtreme(angle);
            CheckExtreme(angle + Math.PI);
        }
    }

    /// <summary>
    /// Wraps any angle into [0, τ); for example, −π/2 becomes 3π/2.
    /// </summary>
    private static double Positive(double angle) => (angle % Math.Tau + Math.Tau) % Math.Tau;

    private static double Dot(HazardVector3 a, HazardVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}
