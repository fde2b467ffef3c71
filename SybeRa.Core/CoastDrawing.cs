/*
 * Lays the coast distance and shoreline measurements onto a photograph placed in drawing space, as
 * lines, label-only entries and a note block. Build maps each measured pair of latitude/longitude
 * ends to photograph fractions, where 0 to 1 along U and V spans the photograph. It clips any line
 * leaving the photograph and puts an arrowhead at the edge. Each line label is then slid along its
 * line to a spot inside a 3 % margin that clears the arrowhead. Every size derives from one text
 * height, so the layout scales with the photograph width.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core;

/// <summary>Up to two lines: the coast distance and the shoreline roughness measurement.</summary>
public sealed record CoastDrawingLayout(
    IReadOnlyList<CoastDrawingLine> Lines,
    HazardVector3 NoteTop, double TextHeight, double NoteWidth, IReadOnlyList<string> Notes)
{
    public Language DocumentLanguage { get; init; }

    public IReadOnlyList<CoastDrawingLabel> Labels { get; init; } = Array.Empty<CoastDrawingLabel>();
}

/// <summary>
/// Places the coast measurements on the photograph in drawing coordinates, together with their labels
/// and the note block below the photograph.
/// </summary>
public static class CoastDrawingPlan
{
    public const string DistanceLayer = "SYBERA_海岸線_距離";
    public const string RoughnessLayer = "SYBERA_海岸線_告示の岸";
    public const string NoteLayer = "SYBERA_海岸線_注記";

    public static CoastDrawingLayout Build(
        CoastAssessment assessment, HazardPhotoPlacement placement, HazardOrientation photo,
        CoastOrigin? origin = null, bool linesAllowed = true)
    {
        // Called only for its check: this ToPhoto throws when the U and V axes are zero, parallel
        // or not finite, so a degenerate photograph fails before anything is placed.
        CoastGeometry.ToPhoto(photo, photo.Origin);
        // A 300-unit-wide photograph gives a text height of 2.
        var textHeight = photo.U.Length / 150;
        var lines = new List<CoastDrawingLine>();
        var labels = new List<CoastDrawingLabel>();
        // The origin is snapped into the photograph, throwing if it lies beyond the snap
        // tolerance. Then either a label alone or a clipped line with arrowhead and label is
        // recorded in the captured lists.
        void Add(LatLng from, LatLng to, string text, bool roughness, bool touches)
        {
            if (!linesAllowed) { return; }
            var source = CoastGeometry.SnapOriginToPhoto(placement, from);
            // Coinciding ends share the snapped origin point.
            var target = from == to ? source : CoastGeometry.ToPhoto(placement, to);
            var width = RoofHeightText.EstimatedWidth(text, textHeight);
            // Long labels wrap at three quarters of the photograph width; the block grows downwards.
            var wrap = System.Math.Min(width, photo.U.Length * 0.75);
            // Example: width 300 gives text height 2 and a wrap limit of 225; a label estimated
            // 450 wide wraps into two lines, so the block is 2 × 2 × 1.6 = 6.4 high.
            var height = System.Math.Ceiling(width / wrap) * textHeight * 1.6;
            if (touches || (photo.U * (target.U - source.U) + photo.V * (target.V - source.V)).Length == 0)
            {
                // No line to draw: only the label is placed next to the origin.
                labels.Add(new CoastDrawingLabel(
                    Anchor(source.U, source.V + (roughness ? -0.04 : 0.04), wrap, height), text, wrap,
                    roughness));
                return;
            }
            var delta = (target.U - source.U, target.V - source.V);
            var visibleEnd = 1.0;
            var clipped = !CoastGeometry.Inside(target.U, target.V);
            // Takes the smallest line parameter at which the segment reaches u or v of 0 or 1;
            // source u 0.5 with delta u 1 gives 0.5, ending the line on the right edge.
            if (clipped)
            {
                if (delta.Item1 > 0) { visibleEnd = Math.Min(visibleEnd, (1 - source.U) / delta.Item1); }
                else if (delta.Item1 < 0) { visibleEnd = Math.Min(visibleEnd, -source.U / delta.Item1); }
                if (delta.Item2 > 0) { visibleEnd = Math.Min(visibleEnd, (1 - source.V) / delta.Item2); }
                else if (delta.Item2 < 0) { visibleEnd = Math.Min(visibleEnd, -source.V / delta.Item2); }
            }
            visibleEnd = Math.Clamp(visibleEnd, 0, 1);
            var start = photo.Origin + photo.U * source.U + photo.V * source.V;
            var end = start + photo.U * (delta.Item1 * visibleEnd) + photo.V * (delta.Item2 * visibleEnd);
            // Arrowhead at the photograph edge when the line is clipped there.
            var direction = photo.U * delta.Item1 + photo.V * delta.Item2;
            var arrow = new List<HazardVector3>();
            if (clipped && direction.Length > 0)
            {
                direction *= 1 / direction.Length;
                // The photograph normal crossed with the line direction gives the in-plane
                // sideways axis for the two barbs, set two text heights back and 0.7 text height
                // either side of the tip.
                var normal = Cross(photo.U, photo.V);
                normal *= 1 / normal.Length;
                var side = Cross(normal, direction);
                arrow =
                [
                    end - direction * (textHeight * 2) + side * textHeight * 0.7,
                    end,
                    end - direction * (textHeight * 2) - side * textHeight * 0.7,
                ];
            }
            var anchor = Outside(start, end, direction, wrap, height, arrow);
            lines.Add(new CoastDrawingLine(
                start, end, arrow, anchor, text, clipped, roughness) { TextWidth = wrap });
        }
        // Converts a wanted top-left corner in fractions to drawing space, clamped so the label
        // stays inside a 3 % margin; a label too wide or tall for that space is pinned at the left
        // or top margin.
        HazardVector3 Anchor(double u, double v, double width, double height)
        {
            var left = Math.Clamp(u, 0.03, Math.Max(0.03, 0.97 - width / photo.U.Length));
            var top = Math.Clamp(v, Math.Min(0.97, 0.03 + height / photo.V.Length), 0.97);
            return photo.Origin + photo.U * left + photo.V * top;
        }
        // Places the label beside the line midpoint, then slides it along the line as little as
        // possible so it stays within the margins and clears the arrowhead.
        HazardVector3 Outside(
            HazardVector3 start, HazardVector3 end, HazardVector3 direction,
            double width, double height, IReadOnlyList<HazardVector3> arrow)
        {
            if (direction.Length <= 0) { return Anchor(0.5, 0.5, width, height); }
            var tangent = direction * (1 / direction.Length);
            var normal = Cross(photo.U, photo.V);
            normal *= 1 / normal.Length;
            var side = Cross(normal, tangent);
            var middle = (start + end) * 0.5;
            var center = photo.Origin + (photo.U + photo.V) * 0.5;
            // The label goes on the side of the line that faces the photograph centre.
            if (Dot(side, center - middle) < -textHeight * 1e-6) { side *= -1; }
            var uAxis = photo.U * (1 / photo.U.Length);
            var vAxis = photo.V * (1 / photo.V.Length);
            // Half the label's extent across the line, so its edge rather than its centre sits
            // 0.75 text height off the line.
            var reach = (Math.Abs(Dot(side, uAxis)) * width + Math.Abs(Dot(side, vAxis)) * height) * 0.5;
            var offset = middle + side * (reach + textHeight * 0.75);
            // Labels grow toward lower V from their anchor, so the top-left corner is half a width
            // back along U and half a height up along V from the offset centre.
            var anchor = offset - uAxis * (width * 0.5) + vAxis * (height * 0.5);
            var (u0, v0) = CoastGeometry.ToPhoto(photo, anchor);
            var (u1, v1) = CoastGeometry.ToPhoto(photo, anchor + tangent);
            var du = u1 - u0;
            var dv = v1 - v0;
            var widthShare = width / photo.U.Length;
            var heightShare = height / photo.V.Length;
            var first = double.NegativeInfinity;
            var last = double.PositiveInfinity;
            // Limit narrows first and last to the slides keeping the label inside the margins, so
            // both must start unbounded before these calls; an empty range uses the fallback.
            if (!Limit(u0, du, 0.03, 0.97 - widthShare) || !Limit(v0, dv, 0.03 + heightShare, 0.97))
            {
                return Fallback();
            }
            // Candidates are no slide, either range end and, with an arrowhead, the slides putting
            // the label two text heights clear of each side of the arrowhead's bounding box.
            var candidates = new List<double> { 0, first, last };
            double minU = 0, maxU = 0, minV = 0, maxV = 0;
            var textU = textHeight / photo.U.Length;
            var textV = textHeight / photo.V.Length;
            if (arrow.Count > 0)
            {
                var points = arrow.Select(p => CoastGeometry.ToPhoto(photo, p)).ToArray();
                minU = points.Min(p => p.U);
                maxU = points.Max(p => p.U);
                minV = points.Min(p => p.V);
                maxV = points.Max(p => p.V);
                if (Math.Abs(du) > 1e-12)
                {
                    candidates.Add((minU - textU * 2 - widthShare - u0) / du);
                    candidates.Add((maxU + textU * 2 - u0) / du);
                }
                if (Math.Abs(dv) > 1e-12)
                {
                    candidates.Add((minV - textV * 2 - v0) / dv);
                    candidates.Add((maxV + textV * 2 + heightShare - v0) / dv);
                }
            }
            var best = double.PositiveInfinity;
            var shift = 0.0;
            // Each candidate is clamped into the allowed range and kept only if the label there
            // clears the arrowhead box by one text height; the smallest slide wins.
            foreach (var candidate in candidates)
            {
                var t = Math.Clamp(candidate, first, last);
                var u = u0 + du * t;
                var v = v0 + dv * t;
                if ((arrow.Count == 0 || u + widthShare < minU - textU || u > maxU + textU
                        || v < minV - textV || v - heightShare > maxV + textV)
                    && Math.Abs(t) < best)
                {
                    best = Math.Abs(t);
                    shift = t;
                }
            }
            if (!double.IsFinite(best)) { return Fallback(); }
            return anchor + tangent * shift;

            bool Limit(double value, double step, double low, double high)
            {
                if (high < low) { return false; }
                // When sliding does not change this coordinate, the label fits on this axis either
                // everywhere or nowhere.
                if (Math.Abs(step) < 1e-12) { return value >= low && value <= high; }
                var a = (low - value) / step;
                var b = (high - value) / step;
                first = Math.Max(first, Math.Min(a, b));
                last = Math.Min(last, Math.Max(a, b));
                return first <= last;
            }

            // With an arrowhead, moves the label back along the line so it ends two text heights
            // before the rearmost arrowhead point.
            HazardVector3 Fallback()
            {
                if (arrow.Count == 0) { return anchor; }
                var along = (Math.Abs(Dot(tangent, uAxis)) * width + Math.Abs(Dot(tangent, vAxis)) * height) * 0.5;
                var nearest = arrow.Min(p => Dot(tangent, p - middle));
                return anchor + tangent * (nearest - textHeight * 2 - along);
            }
        }
        if (assessment.Coast is { } coast)
        {
            Add(coast.From, coast.To, CoastText.CoastLabel(coast), false, coast.Touches);
        }
        var roughness = assessment.Roughness.Shoreline;
        // A shoreline within 500 m is drawn unless both its ends coincide with the coast measurement
        // (within 1 % of the text height); drawing it again would stack two labels on one line.
        if (roughness is not null && roughness.DistanceM <= 500 && (assessment.Coast is not { } coastDistance
            || roughness.Kind == "lake" || roughness.Touches != coastDistance.Touches
            || (CoastGeometry.ToDrawing(placement, photo, roughness.To)
                - CoastGeometry.ToDrawing(placement, photo, coastDistance.To)).Length > textHeight * 0.01
            || (CoastGeometry.ToDrawing(placement, photo, roughness.From)
                - CoastGeometry.ToDrawing(placement, photo, coastDistance.From)).Length > textHeight * 0.01))
        {
            // Touching shorelines use the touch text; others get a lake or non-lake prefix plus
            // distance and azimuth, and every shoreline label ends with the across text in
            // parentheses.
            Add(roughness.From, roughness.To,
                (roughness.Touches ? CoastText.ShoreTouchText(roughness)
                    : (roughness.Kind == "lake" ? UiText.Get("Document.Text117") : UiText.Get("Document.Text118")) + CoastText.Distance(roughness.DistanceM, roughness.AzimuthDeg))
                + "(" + CoastText.Across(roughness) + ")", true, roughness.Touches);
        }
        // The note block starts three text heights from the photograph origin, opposite to V, and
        // is as wide as the photograph.
        return new CoastDrawingLayout(lines,
            photo.Origin - photo.V * ((textHeight * 3) / photo.V.Length),
            textHeight, photo.U.Length, CoastText.Notes(assessment, origin))
        {
            Labels = labels.AsReadOnly(),
            DocumentLanguage = UiText.CurrentLanguage,
        };
    }

    private static double Dot(HazardVector3 a, HazardVector3 b)
        => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static HazardVector3 Cross(HazardVector3 a, HazardVector3 b)
        => new(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);
}
