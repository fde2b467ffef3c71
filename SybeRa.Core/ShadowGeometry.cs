/*
 * Computes building shadow shapes on a drawing plane from a sun position. Vector, VectorAt and Tip
 * turn a sun position into a shadow offset for a given height. Outline and Range build a set of
 * such offsets and pass it to Sweep, which returns the area covered by a footprint moved by every
 * offset. A convex footprint gets the convex hull of all moved corners. Otherwise Sweep unions the
 * footprint with each edge's swept hull, keeps the edge pieces that have covered area on one side
 * only, and chains them into loops; if chaining fails it returns the hull with the flag set.
 * FarCorner and LabelPoint place a label at the shadow tip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core;

public static class ShadowGeometry
{
    /// <summary>
    /// Twice the signed area of triangle o, a, b: positive for a left turn, zero when collinear.
    /// Example: o=(0,0), a=(1,0), b=(0,1) gives 1.
    /// </summary>
    public static double Cross(ShadowPoint o, ShadowPoint a, ShadowPoint b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>Andrew's monotone chain。共線点は除外し、CCW、先頭重複なしで返す。</summary>
    public static IReadOnlyList<ShadowPoint> Hull(IEnumerable<ShadowPoint> points)
    {
        // Points within 1e-6 of an earlier point are dropped, keeping the first; each point is
        // checked against all kept ones, so this is quadratic.
        var input = new List<ShadowPoint>();
        foreach (var p in points)
            if (!input.Any(q => Math.Abs(p.X - q.X) <= 1e-6 && Math.Abs(p.Y - q.Y) <= 1e-6))
                input.Add(p);
        // With fewer than 3 distinct points the deduplicated points are returned as they are.
        if (input.Count < 3) return input.ToArray();

        var pts = input.ToArray();
        // X values within 1e-9 count as equal, and the order then falls back to Y.
        Array.Sort(pts, (a, b) => Math.Abs(a.X - b.X) > 1e-9 ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        void Append(List<ShadowPoint> chain, ShadowPoint m)
        {
            // The `<= 0` test also pops collinear points, so only true corners stay on the chain.
            while (chain.Count >= 2 && Cross(chain[^2], chain[^1], m) <= 0)
                chain.RemoveAt(chain.Count - 1);
            chain.Add(m);
        }
        var lower = new List<ShadowPoint>();
        var upper = new List<ShadowPoint>();
        foreach (var p in pts) Append(lower, p);
        foreach (var p in pts.Reverse()) Append(upper, p);
        // Each chain ends where the other begins, so both last points are dropped. Example: square
        // (0,0),(1,0),(1,1),(0,1) gives lower (0,0),(1,0),(1,1) and upper (1,1),(0,1),(0,0), hence
        // (0,0),(1,0),(1,1),(0,1).
        return lower.Take(lower.Count - 1).Concat(upper.Take(upper.Count - 1)).ToArray();
    }

    public static bool IsConvex(IReadOnlyList<ShadowPoint> points)
    {
        points = CleanRing(points);
        // After cleaning, three or fewer points always count as convex.
        if (points.Count < 4) return true;
        var sign = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var v = Cross(points[i], points[(i + 1) % points.Count], points[(i + 2) % points.Count]);
            // Near-collinear triples are skipped; every other turn must have the same sign as the
            // first non-zero one.
            if (Math.Abs(v) <= 1e-9) continue;
            if (sign == 0) sign = Math.Sign(v);
            else if (sign != Math.Sign(v)) return false;
        }
        return true;
    }

    /// <summary>
    /// 太陽位置を図面単位のベクトルへ変換する。高度3°以下は数値が暴れるため無日影扱い。
    /// AzimuthDeg は真北0°・時計回りから角度へ、太陽と反対向きにして変換する。
    /// </summary>
    public static ShadowPoint? Vector(
        ShadowSunPosition sun, double heightDraw, double northRadians)
    {
        // Returns null at or below 3°, so callers treat that time as casting no shadow.
        if (sun.ElevationDeg <= 3) return null;
        // Shadow length is the drawing height divided by the tangent of the elevation; lower sun
        // gives a longer shadow.
        var length = heightDraw / ShadowSun.Tan(ShadowSun.Radians(sun.ElevationDeg));
        // Adding π turns the direction from the sun around to point away from it. Subtracting the
        // clockwise azimuth from the drawing's north angle gives the counterclockwise angle that
        // Cos and Sin expect.
        var angle = northRadians - ShadowSun.Radians(sun.AzimuthDeg) + Math.PI;
        return new ShadowPoint(length * Math.Cos(angle), length * Math.Sin(angle));
    }

    public static ShadowPoint? VectorAt(
        double latitudeDeg, double? longitudeDeg, double julianDay0, double solarHour,
        double heightDraw, double northRadians,
        ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar)
        => Vector(
            ShadowSun.PositionAt(latitudeDeg, longitudeDeg, julianDay0, solarHour, basis),
            heightDraw, northRadians);

    public static ShadowPoint? Tip(
        ShadowPoint corner, double latitudeDeg, double? longitudeDeg, double julianDay0,
        double solarHour, double heightDraw, double northRadians,
        ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar)
    {
        var vector = VectorAt(
            latitudeDeg, longitudeDeg, julianDay0, solarHour, heightDraw,
            northRadians, basis);
        // A low sun gives no vector, so no tip.
        if (vector is not { } v) return null;
        return new ShadowPoint(corner.X + v.X, corner.Y + v.Y);
    }

    public static ShadowLoopResult Outline(
        IReadOnlyList<ShadowPoint> corners, ShadowPoint vector)
        => Sweep(corners, new[] { new ShadowPoint(0, 0), vector });

    public static ShadowLoopResult Range(
        IReadOnlyList<ShadowPoint> corners,
        double latitudeDeg, double? longitudeDeg, double julianDay0,
        double startHour, double endHour, double heightDraw, double northRadians,
        ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar)
    {
        // NaN, infinite or reversed times throw; equal times are allowed and give one step.
        if (!double.IsFinite(startHour) || !double.IsFinite(endHour) || endHour < startHour)
            throw new ArgumentOutOfRangeException(nameof(endHour), "時刻の範囲を正しく指定してください。");
        const double intervalHour = 5.0 / 60.0;
        // The step count is the range divided into 5-minute steps, rounded up. Example: 9 to 15
        // gives 6 / (1/12) = 72 steps and 73 samples. `checked` throws on an overflowing count.
        var steps = Math.Max(1, checked((int)(0.999999 + (endHour - startHour)
            / intervalHour)));
        // The zero offset keeps the footprint inside the result. Insertion order does not matter,
        // because Hull sorts its input.
        var samples = new List<ShadowPoint> { new(0, 0) };
        for (var i = 0; i <= steps; i++)
        {
            var hour = startHour + (endHour - startHour) * (i / (double)steps);
            // Samples with a low sun are skipped; if all are skipped, only the zero offset
            // remains.
            if (VectorAt(
                latitudeDeg, longitudeDeg, julianDay0, hour, heightDraw,
                northRadians, basis) is { } vector)
                samples.Insert(0, vector);
        }
        return Sweep(corners, Hull(samples));
    }

    /// <summary>
    /// 平面上で最も遠い影の角と、その建物角の組を選ぶ。
    /// </summary>
    public static ShadowLabelCorner FarCorner(
        IReadOnlyList<ShadowBuilding> buildings, ShadowPoint vectorPerMeter)
    {
        ShadowLabelCorner? best = null;
        var score = 0.0;
        foreach (var building in buildings)
            foreach (var corner in building.Corners)
            {
                var tip = new ShadowPoint(
                    corner.X + vectorPerMeter.X * building.HeightM,
                    corner.Y + vectorPerMeter.Y * building.HeightM);
                // Scores the tip by its projection on the shadow direction, so "farthest" means
                // farthest along the shadow. On ties the first corner is kept.
                var candidate = tip.X * vectorPerMeter.X + tip.Y * vectorPerMeter.Y;
                if (best == null || candidate > score)
                {
                    best = new ShadowLabelCorner(corner, tip);
                    score = candidate;
                }
            }
        // Throws when there are no buildings or no corners at all.
        return best ?? throw new ArgumentException("建物の角を指定してください。", nameof(buildings));
    }

    public static ShadowPoint LabelPoint(ShadowPoint corner, ShadowPoint tip, double textHeight)
    {
        // If the tip equals the corner, Atan2(0, 0) is 0 and the label moves along +X.
        var angle = Math.Atan2(tip.Y - corner.Y, tip.X - corner.X);
        return new ShadowPoint(
            tip.X + textHeight * 0.6 * Math.Cos(angle),
            tip.Y + textHeight * 0.6 * Math.Sin(angle));
    }

    /// <summary>
    /// Directed edge; Sweep keeps the covered side to its left.
    /// </summary>
    readonly record struct Segment(ShadowPoint A, ShadowPoint B);
    readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// Inclusive on all sides, so points on the border count as inside the box.
        /// </summary>
        internal bool Contains(ShadowPoint p) =>
            p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

        /// <summary>
        /// Each side is widened by tol, so boxes that touch or nearly touch count as overlapping.
        /// </summary>
        internal bool Overlaps(Bounds b, double tol) =>
            b.MinY <= MaxY + tol && b.MaxY >= MinY - tol &&
            b.MinX <= MaxX + tol && b.MaxX >= MinX - tol;
    }
    /// <summary>
    /// A polygon with its box cached, so InAny can reject points cheaply before the full ring test.
    /// </summary>
    sealed record Component(IReadOnlyList<ShadowPoint> Points, Bounds Box);

    static double Distance(ShadowPoint a, ShadowPoint b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static ShadowPoint Move(ShadowPoint p, ShadowPoint v) => new(p.X + v.X, p.Y + v.Y);

    static Bounds Box(IReadOnlyList<ShadowPoint> points) => new(
        points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));

    /// <summary>
    /// Drops consecutive points within the tolerance, plus a last point that repeats the first.
    /// Example: (0,0),(1,0),(1,0),(0,0) becomes (0,0),(1,0).
    /// </summary>
    public static IReadOnlyList<ShadowPoint> CleanRing(
        IReadOnlyList<ShadowPoint> points, double tolerance = 1e-9)
    {
        var clean = new List<ShadowPoint>();
        foreach (var point in points)
            if (clean.Count == 0 || Distance(point, clean[^1]) > tolerance) clean.Add(point);
        if (clean.Count > 1 && Distance(clean[0], clean[^1]) <= tolerance) clean.RemoveAt(clean.Count - 1);
        return clean.ToArray();
    }

    /// <summary>
    /// Shoelace formula over the closed ring; the absolute value makes either winding give a
    /// positive area.
    /// </summary>
    public static double Area(IReadOnlyList<ShadowPoint> points)
    {
        if (points.Count == 0) return 0;
        double area = 0;
        var previous = points[^1];
        foreach (var current in points)
        {
            area += previous.X * current.Y - current.X * previous.Y;
            previous = current;
        }
        return Math.Abs(area / 2);
    }

    /// <summary>
    /// Even-odd ray cast toward +X. The division only runs when the edge straddles point.Y, so its
    /// Y values differ. Points exactly on an edge can land either way.
    /// </summary>
    public static bool InPolygon(ShadowPoint point, IReadOnlyList<ShadowPoint> polygon)
    {
        if (polygon.Count == 0) return false;
        var inside = false;
        var previous = polygon[^1];
        foreach (var current in polygon)
        {
            if ((current.Y > point.Y) != (previous.Y > point.Y) &&
                point.X < current.X + (previous.X - current.X) * (point.Y - current.Y) /
                          (previous.Y - current.Y))
                inside = !inside;
            previous = current;
        }
        return inside;
    }

    static bool InAny(ShadowPoint p, IReadOnlyList<Component> components) =>
        components.Any(c => c.Box.Contains(p) && InPolygon(p, c.Points));

    /// <summary>
    /// A zero fraction returns a exactly, so the first piece of a split edge starts on the original
    /// vertex.
    /// </summary>
    static ShadowPoint Lerp(ShadowPoint a, ShadowPoint b, double fraction) =>
        fraction == 0 ? a :
        new(a.X + fraction * (b.X - a.X), a.Y + fraction * (b.Y - a.Y));

    /// <summary>
    /// Yields parameters along e (0 at e.A, 1 at e.B) where f meets it. Only f's own range is
    /// checked here; SplitEdge filters the range on e.
    /// </summary>
    static IEnumerable<double> Cuts(Segment e, Segment f, double tol)
    {
        var dx = e.B.X - e.A.X; var dy = e.B.Y - e.A.Y;
        var fx = f.B.X - f.A.X; var fy = f.B.Y - f.A.Y;
        var cx = f.A.X - e.A.X; var cy = f.A.Y - e.A.Y;
        var denominator = dx * fy - dy * fx;
        var el = Math.Sqrt(dx * dx + dy * dy);
        var fl = Math.Sqrt(fx * fx + fy * fy);
        // Zero-length edges produce no cuts.
        if (el <= tol || fl <= tol) yield break;
        // Treated as parallel when the sine of the angle between the edges is below 1e-12.
        if (Math.Abs(denominator) > 1e-12 * el * fl)
        {
            var t0 = (cx * fy - cy * fx) / denominator;
            var t1 = (cx * dy - cy * dx) / denominator;
            if (t1 >= -tol / fl && t1 <= 1 + tol / fl) yield return t0;
        }
        else if (Math.Abs(cx * dy - cy * dx) / el < tol)
        {
            yield return (cx * dx + cy * dy) / (el * el);
            yield return ((f.B.X - e.A.X) * dx + (f.B.Y - e.A.Y) * dy) / (el * el);
        }
    }

    static IReadOnlyList<Segment> SplitEdge(
        int index, IReadOnlyList<Segment> edges, IReadOnlyList<Bounds> boxes, double tol)
    {
        var e = edges[index];
        // Converts the absolute tolerance into parameter units on this edge.
        var tp = tol / Distance(e.A, e.B);
        var cuts = new List<double>();
        for (var i = 0; i < edges.Count; i++) if (i != index && boxes[index].Overlaps(boxes[i], tol))
            cuts.AddRange(Cuts(e, edges[i], tol).Where(s => s > tp && s < 1 - tp));
        var result = new List<Segment>();
        var previous = 0d;
        // Cuts closer than tp to the previous kept cut are merged into it.
        foreach (var s in cuts.Distinct().OrderBy(s => s))
            if (s - previous > tp) { result.Add(new Segment(Lerp(e.A, e.B, previous), Lerp(e.A, e.B, s))); previous = s; }
        // The pieces end exactly at e.B and are returned last-first.
        result.Add(new Segment(Lerp(e.A, e.B, previous), e.B)); result.Reverse();
        return result;
    }

    /// <summary>
    /// Greedily links pieces whose start lies within tol of the current end. A single open path
    /// makes the whole result null.
    /// </summary>
    static IReadOnlyList<IReadOnlyList<ShadowPoint>>? Chain(
        IReadOnlyList<Segment> segments, double tol)
    {
        var remaining = new List<Segment>(segments);
        var loops = new List<IReadOnlyList<ShadowPoint>>();
        var unclosed = false;
        while (remaining.Count > 0)
        {
            var first = remaining[0]; remaining.RemoveAt(0);
            var start = first.A; var end = first.B;
            var polygon = new List<ShadowPoint> { start, end };
            while (remaining.Count > 0 && Distance(end, start) > tol)
            {
                var k = remaining.FindIndex(s => Distance(s.A, end) <= tol);
                if (k < 0) break;
                var next = remaining[k];
                // Also removes any identical duplicate of the chosen piece.
                remaining.RemoveAll(s => s == next);
                end = next.B;
                polygon.Add(end);
            }
            if (Distance(end, start) <= tol)
            {
                polygon.RemoveAt(polygon.Count - 1);
                // Loops with fewer than 3 points are dropped.
                if (polygon.Count >= 3) loops.Add(polygon.ToArray());
            }
            else unclosed = true;
        }
        return unclosed ? null : loops;
    }

    internal static IReadOnlyList<ShadowPoint> SimplifyRing(
        IReadOnlyList<ShadowPoint> points, double tol)
    {
        while (points.Count > 3)
        {
            var keep = new List<ShadowPoint>();
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[(i + points.Count - 1) % points.Count];
                var b = points[i];
                var c = points[(i + 1) % points.Count];
                var length = Distance(a, c);
                // Removes b when it lies within tol of line a–c and the path keeps going forward
                // (positive dot product), so spikes stay. Example: in (0,0),(1,0),(2,0),(2,2) the
                // point (1,0) is removed.
                if (length > tol && Math.Abs(Cross(a, b, c)) / length < tol &&
                    (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y) > 0) continue;
                keep.Add(b);
            }
            // Stops when a pass removes nothing or would leave fewer than 3 points.
            if (keep.Count >= points.Count || keep.Count < 3) break;
            points = keep.ToArray();
        }
        return points;
    }

    public static ShadowLoopResult Sweep(
        IReadOnlyList<ShadowPoint> corners, IReadOnlyList<ShadowPoint> translations)
    {
        // Hull of every corner at every offset; this is the result for convex footprints and the
        // fallback otherwise.
        var unionHull = Hull(translations.SelectMany(v => corners.Select(p => Move(p, v))));
        var fallback = new[] { unionHull };
        var source = CleanRing(corners);
        // Convex or short rings return the hull with the flag false.
        if (source.Count < 4 || IsConvex(source)) return new(fallback, false);
        var origin = source[0];
        // Shifts coordinates to the first vertex and adds it back at the end.
        source = source.Select(p => new ShadowPoint(p.X - origin.X, p.Y - origin.Y)).ToArray();

        var unionBox = Box(unionHull);
        var diagonal = Distance(new(unionBox.MinX, unionBox.MinY), new(unionBox.MaxX, unionBox.MaxY));
        var tol = diagonal * 1e-9;
        // Both values scale with the result's size. Example: diagonal 100 gives tol 1e-7, a probe
        // offset of 1e-4 and a minimum area of 0.01.
        var tinyArea = diagonal * 1e-6;
        var components = new List<Component> { new(source, Box(source)) };
        for (var i = 0; i < source.Count; i++)
        {
            var a = source[i]; var b = source[(i + 1) % source.Count];
            // The hull of an edge's endpoints at every offset is the edge swept over the hull of
            // the offsets.
            var points = Hull(translations.Select(v => Move(a, v)).Concat(translations.Select(v => Move(b, v))));
            if (points.Count < 3 || Area(points) <= diagonal * tinyArea) continue;
            components.Insert(0, new(points, Box(points)));
        }

        var edges = new List<Segment>();
        foreach (var component in components)
        {
            var previous = component.Points[^1];
            // Every component edge is collected; the list ends up in reverse order.
            foreach (var p in component.Points) { edges.Insert(0, new(previous, p)); previous = p; }
        }
        var boxes = edges.Select(e => Box(new[] { e.A, e.B })).ToArray();
        var selected = new List<Segment>();
        for (var i = 0; i < edges.Count; i++) foreach (var piece in SplitEdge(i, edges, boxes, tol))
        {
            var a = piece.A; var b = piece.B;
            var length = Distance(a, b);
            if (length <= tol) continue;
            var mx = (a.X + b.X) / 2; var my = (a.Y + b.Y) / 2;
            // The offset is along the left normal, (a.Y−b.Y, b.X−a.X), 90° counterclockwise from
            // a→b.
            var nx = tinyArea * ((a.Y - b.Y) / length);
            var ny = tinyArea * ((b.X - a.X) / length);
            var insideLeft = InAny(new(mx + nx, my + ny), components);
            var insideRight = InAny(new(mx - nx, my - ny), components);
            // A piece is kept only if exactly one side is covered; pieces inside the area or
            // outside it are dropped.
            if (insideLeft == insideRight) continue;
            var boundary = insideLeft ? new Segment(a, b) : new Segment(b, a);
            // Skips duplicate pieces from collinear edges shared by several components.
            if (!selected.Any(s => Distance(s.A, boundary.A) <= tol && Distance(s.B, boundary.B) <= tol))
                selected.Add(boundary);
        }

        var chained = Chain(selected, tol * 10);
        // On failure the hull is returned with the flag set to true.
        if (chained == null || chained.Count == 0) return new(fallback, true);
        return new(chained.Select(lp => SimplifyRing(lp, tol)
            .Select(p => Move(p, origin)).ToArray()).ToArray(), false);
    }
}
