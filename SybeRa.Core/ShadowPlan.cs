/*
 * Turns one day's sun positions and a set of building footprints into a flat list of drawing items
 * for a shadow diagram. Build validates the input, finds the day's daylight span and samples it at
 * a fixed step. Each sample yields every building's shadow outline, a legend entry and optionally
 * an hour label. Optional passes then add corner tip loci, multi-hour range outlines and a note
 * block with text, a north arrow and the legend. SpringEquinox only prepares a Build input with
 * fixed hours; nothing is kept between calls.
 */
namespace SybeRa.Core;

/// <summary>日影図ブロックの生成結果。</summary>
public sealed record ShadowDayPlan(
    IReadOnlyList<ShadowDrawingItem> Items, IReadOnlyList<ShadowLegendEntry> Legend, ShadowDaylight? Daylight,
    ShadowHourRange? Hours, string? BlockName, ShadowPoint BlockBase, bool HasConcaveBuilding,
    int ShadowCount, int RangeCount, double? NextNoteY, int ConvexHullFallbackCount = 0);

/// <summary>敷地境界ではなく、建物基礎線から伸びる投影影だけを生成する。</summary>
public static class ShadowPlan
{
    public const string LayerName = "#71.影軌跡";
    public const int NewLayerColor = 30;
    public const int RangeColor = 1;
    /// <summary>
    /// Range polylines get a width of text height times this factor, e.g. a text height of 2.5
    /// gives 0.25.
    /// </summary>
    public const double RangeWidthFactor = 0.1;

    /// <summary>年から春分日を求め、10時から14時の日影図入力を作る。</summary>
    public static ShadowDayInput? SpringEquinox(
        int year, double latitudeDeg, double? longitudeDeg, IReadOnlyList<ShadowBuilding> buildings, double northRadians,
        ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar) =>
        ShadowSun.SpringEquinoxDay(year) is { } day
            ? new ShadowDayInput(
                new DateOnly(year, 3, day), latitudeDeg, longitudeDeg, buildings, northRadians)
            {
                TimeBasis = basis, DayName = UiText.Get("Window.SpringDay"),
                FixedHours = new(10, 14), DrawRange = true
            }
            : null;

    /// <summary>
    /// existingBlockNames is only read at the end, to choose a block name that does not clash with
    /// them.
    /// </summary>
    public static ShadowDayPlan Build(ShadowDayInput input, IEnumerable<string> existingBlockNames)
    {
        // Validate runs first, so later steps can index Buildings[0] and Corners[0] and rely on
        // finite coordinates and positive scales.
        Validate(input);
        // The day number is computed once and reused for every hourly, locus and range sample.
        var j = ShadowSun.JulianDay0(input.Date.Year, input.Date.Month, input.Date.Day);
        var sun = ShadowSun.DaylightAt(input.LatitudeDeg, input.LongitudeDeg, j, input.TimeBasis);
        var items = new List<ShadowDrawingItem>();
        var legend = new List<ShadowLegendEntry>();
        // The block base is the first corner of the first building, which Validate guarantees to
        // exist.
        var blockBase = input.Buildings[0].Corners[0];
        // The concave flag is set whenever any footprint fails IsConvex, whether or not a hull
        // fallback is later used.
        var concave = input.Buildings.Any(b => !ShadowGeometry.IsConvex(b.Corners));
        var convexHullFallbacks = 0;
        // When no daylight value is returned, the plan comes back with empty items and legend and
        // zero counts.
        if (sun is not { } value)
            return new(items, legend, null, null, null, blockBase, concave, 0, 0, input.NotePoint?.Y);
        // Without fixed hours the span runs from the whole hour after sunrise to the last whole
        // hour at or before sunset, e.g. sunrise 5.8 and sunset 17.6 give 6 to 17.
        var hours = input.FixedHours ?? new ShadowHourRange(Math.Truncate(value.Sunrise) + 1, Math.Truncate(value.Sunset));
        var hourFormat = ShadowText.FormatFor(input.StepHours, hours);
        // Expected sample count, used only to spread hour colours; e.g. 6 to 17 in 0.5 steps gives
        // 1 + floor(22.000001) = 23, and the small epsilon keeps a quotient like 21.9999999 from
        // losing a step.
        var steps = 1 + (int)Math.Floor(0.000001 + (hours.End - hours.Start) / input.StepHours);
        var textHeight = input.TextHeight;
        var shadows = 0;
        var drawnShadows = 0;
        var ranges = 0;
        var sampleCount = 0;
        ShadowPoint? lastLabel = null;
        // The 1e-06 tolerance keeps the last hour despite float drift in t, and sampleCount caps
        // the loop at 289 samples, skipped ones included.
        for (var t = hours.Start; sampleCount < 289 && t <= hours.End + 1e-06; t += input.StepHours, sampleCount++)
        {
            // A sample with no vector is skipped entirely: no shadow, legend entry or label, and
            // shadows is not incremented, so colours stay consecutive.
            if (ShadowGeometry.VectorAt(input.LatitudeDeg, input.LongitudeDeg, j, t, input.UnitsPerMeter,
                    input.NorthRadians, input.TimeBasis) is not { } unit) continue;
            // The colour index counts samples actually drawn, not the clock time.
            var color = ShadowText.HourColor(shadows, steps);
            foreach (var building in input.Buildings)
            {
                // Same call as above, but scaled by the building height, giving the offset of a
                // roof-height point's shadow.
                var target = ShadowGeometry.VectorAt(input.LatitudeDeg, input.LongitudeDeg, j, t,
                    building.HeightM * input.UnitsPerMeter, input.NorthRadians, input.TimeBasis)!.Value;
                if (building.Corners.Count >= 3)
                {
                    var result = ShadowGeometry.Outline(building.Corners, target);
                    if (result.UsedConvexHullFallback) ++convexHullFallbacks;
                    // Loops with fewer than two points cannot form a polyline and are dropped.
                    foreach (var loop in result.Loops.Where(lp => lp.Count >= 2))
                        items.Add(new(ShadowDrawingKind.Polyline, ShadowDrawingRole.HourShadow, loop,
                            color, true, 0, 0, ""));
                }
                else
                {
                    // A one-corner building is drawn as a line from its base to its shadow tip,
                    // e.g. base (0,0) with target (3,-4) ends at (3,-4).
                    var b = building.Corners[0];
                    items.Add(new(ShadowDrawingKind.Line, ShadowDrawingRole.HourShadow, new[]
                    {
                        b, new ShadowPoint(b.X + target.X, b.Y + target.Y)
                    }, color, false, 0, 0, ""));
                }
                // Counts building-samples, so three buildings over five drawn samples give 15.
                drawnShadows++;
            }
            var label = ShadowText.Label(t, hourFormat);
            legend.Add(new(t, label, color));
            if (input.DrawHourLabels)
            {
                var far = ShadowGeometry.FarCorner(input.Buildings, unit);
                var labelPoint = ShadowGeometry.LabelPoint(far.Corner, far.Tip, textHeight);
                // A label is skipped if it lies within 2.5 text heights of the last label drawn;
                // with text height 2 it must be more than 5 units away.
                if (lastLabel is not { } p || Math.Sqrt(Math.Pow(labelPoint.X - p.X, 2) + Math.Pow(labelPoint.Y - p.Y, 2)) > textHeight * 2.5)
                {
                    items.Add(Text(ShadowDrawingRole.HourLabel, labelPoint, label, textHeight, color));
                    lastLabel = labelPoint;
                }
            }
            // Advanced only for samples that produced a vector.
            shadows++;
        }
        if (input.DrawLocus)
        {
            foreach (var building in input.Buildings)
            foreach (var p in building.Corners)
            {
                var locusPoints = new List<ShadowPoint>();
                var locusSamples = 0;
                // Loci always sample every 5 minutes whatever StepHours is; 289 samples cover 24
                // hours at that step.
                for (var t = hours.Start; locusSamples < 289 && t <= hours.End + 1e-06; t += 1.0 / 12, locusSamples++)
                    if (ShadowGeometry.Tip(p, input.LatitudeDeg, input.LongitudeDeg, j, t, building.HeightM * input.UnitsPerMeter,
                            input.NorthRadians, input.TimeBasis) is { } tip)
                        locusPoints.Add(tip);
                // A corner whose tips were mostly missing needs at least two points to yield a
                // locus.
                if (locusPoints.Count >= 2)
                    items.Add(new(ShadowDrawingKind.Polyline, ShadowDrawingRole.Locus, locusPoints.ToArray(), null, false, 0, 0, ""));
            }
        }
        if (input.DrawRange)
            foreach (var building in input.Buildings)
            {
                // The range covers the whole hour span for each building in one call.
                var result = ShadowGeometry.Range(building.Corners, input.LatitudeDeg, input.LongitudeDeg, j,
                    hours.Start, hours.End, building.HeightM * input.UnitsPerMeter, input.NorthRadians, input.TimeBasis);
                if (result.UsedConvexHullFallback) ++convexHullFallbacks;
                var any = false;
                foreach (var loop in result.Loops.Where(lp => lp.Count >= 2))
                {
                    items.Add(new(ShadowDrawingKind.Polyline, ShadowDrawingRole.Range, loop, ShadowPlan.RangeColor,
                        true, textHeight * ShadowPlan.RangeWidthFactor, 0, ""));
                    any = true;
                }
                // ranges counts buildings with at least one drawn range loop; it decides whether
                // the range legend appears.
                if (any) ++ranges;
            }
        // Suffixes go on the first and last legend entries only when hours came from sunrise and
        // sunset and there are at least two entries.
        if (input.FixedHours is null && legend.Count > 1)
        {
            legend[0] = legend[0] with { Text = legend[0].Text + UiText.Get("Document.Text033") };
            legend[^1] = legend[^1] with { Text = legend[^1].Text + UiText.Get("Document.Text034") };
        }
        // Without a note block, the returned note position is just the input note's Y, or null.
        var noteY = input.NotePoint?.Y;
        if (input.NotePoint is { } note)
        {
            // When all heights are equal, only one value is shown.
            var minHeight = input.Buildings.Min(b => b.HeightM);
            var maxHeight = input.Buildings.Max(b => b.HeightM);
            var texts = new[]
            {
                UiText.Get("Document.Text035") + (input.DayName.Length == 0 ? "" : "  " + input.DayName),
                UiText.Format("Document.Text037", input.Date.Year, input.Date.Month, input.Date.Day),
                UiText.Format(input.TimeBasis == ShadowTimeBasis.JapanStandard ? "ShadowBasis.Hours" : "Document.Text038",
                    ShadowText.Label(hours.Start, hourFormat), ShadowText.Label(hours.End, hourFormat), ShadowText.StepText(input.StepHours, UiText.CurrentLanguage)),
                UiText.Format(input.TimeBasis == ShadowTimeBasis.JapanStandard ? "ShadowBasis.Daylight" : "Document.Text039",
                    ShadowText.HourMinute(sun.Value.Sunrise * 60), ShadowText.HourMinute(sun.Value.Sunset * 60)),
                UiText.Format("Document.Text040", F(minHeight, 1), minHeight == maxHeight ? "" : "～" + F(maxHeight, 1)),
                UiText.Format("Document.Text042", F(input.LatitudeDeg, 4),
                input.LongitudeDeg is { } longitude ? UiText.Format("Document.Text041", F(longitude, 4)) : ""),
                ""
            };
            // Note lines are stacked downward 1.6 text heights apart; the trailing empty string
            // adds a blank gap.
            var y = note.Y;
            foreach (var line in texts)
            {
                items.Add(Text(ShadowDrawingRole.Note, new(note.X, y), line, textHeight));
                y -= textHeight * 1.6;
            }
            // The arrow starts 2.5 text heights right of the note and 4 below its last line, with
            // a shaft 3 text heights long pointing along NorthRadians.
            var arrow = new ShadowPoint(note.X + textHeight * 2.5, y - textHeight * 4);
            var tip = Polar(arrow, input.NorthRadians, textHeight * 3);
            AddLine(items, ShadowDrawingRole.North, arrow, tip);
            // Each arrowhead stroke turns 150 degrees from north and is 0.84 text heights long (3
            // × 0.28).
            AddLine(items, ShadowDrawingRole.North, tip, Polar(tip, input.NorthRadians + ShadowSun.Radians(150),
                textHeight * 3 * 0.28));
            AddLine(items, ShadowDrawingRole.North, tip, Polar(tip, input.NorthRadians - ShadowSun.Radians(150),
                textHeight * 3 * 0.28));
            items.Add(Text(ShadowDrawingRole.North, Polar(tip, input.NorthRadians, textHeight * 0.5), "N", textHeight));
            // Drops 8.5 text heights to clear the arrow before the legend.
            y -= textHeight * 8.5;
            foreach (var entry in legend)
            {
                // Each swatch is 2 text heights long, 0.4 above the text baseline, and its text
                // starts 2.6 text heights right.
                AddLine(items, ShadowDrawingRole.HourLegend, new ShadowPoint(note.X, y + textHeight * 0.4), new ShadowPoint(note.X + textHeight * 2, y + textHeight * 0.4), entry.Color);
                items.Add(Text(ShadowDrawingRole.HourLegend, new ShadowPoint(note.X + textHeight * 2.6, y), entry.Text, textHeight, entry.Color));
                y -= textHeight * 1.6;
            }
            if (ranges > 0)
            {
                // The range swatch uses the same colour and width as the range polylines.
                items.Add(new(ShadowDrawingKind.Polyline, ShadowDrawingRole.RangeLegend, new[]
                {
                    new ShadowPoint(note.X, y + textHeight * 0.4), new(note.X + textHeight * 2, y + textHeight * 0.4)
                }, RangeColor, false, textHeight * RangeWidthFactor, 0, ""));
                foreach (var line in new[] { UiText.Format("Document.Text043", ShadowText.Label(hours.Start, hourFormat), ShadowText.Label(hours.End, hourFormat)), UiText.Get("Document.Text036") })
                {
                    items.Add(Text(ShadowDrawingRole.RangeLegend, new ShadowPoint(note.X + textHeight * 2.6, y), line, textHeight, RangeColor));
                    y -= textHeight * 1.6;
                }
            }
            // Leaves 2.5 text heights below the last line for whatever the caller places next.
            noteY = y - textHeight * 2.5;
        }
        string F(double value, int decimals) => ShadowText.Fixed(value, decimals);
        // The returned daylight is the value found above, never null on this path.
        return new(items.ToArray(), legend.ToArray(), value, hours,
            ShadowText.UniqueBlockName(input.DayName, existingBlockNames), blockBase, concave, drawnShadows, ranges, noteY, convexHullFallbacks);
    }

    /// <summary>
    /// Angle is in radians, measured counterclockwise from the +X axis.
    /// </summary>
    static ShadowPoint Polar(ShadowPoint p, double angle, double length) =>
        new(p.X + length * Math.Cos(angle), p.Y + length * Math.Sin(angle));

    /// <summary>
    /// Text items hold one anchor point, zero width, and the text height as their height.
    /// </summary>
    static ShadowDrawingItem Text(ShadowDrawingRole role, ShadowPoint p, string text, double height, int? color = null) =>
        new(ShadowDrawingKind.Text, role, [p], color, false, 0, height, text);

    static void AddLine(List<ShadowDrawingItem> items, ShadowDrawingRole role, ShadowPoint start, ShadowPoint end, int? color = null) =>
        items.Add(new(ShadowDrawingKind.Line, role, [start, end], color, false, 0, 0, ""));

    /// <summary>
    /// Rejects a non-finite or out-of-range latitude or longitude, non-positive scales, sampling
    /// that CanSample refuses, no buildings, and footprints other than one corner or three and
    /// more. It also rejects a height whose scaled value overflows.
    /// </summary>
    internal static void Validate(ShadowDayInput input)
    {
        if (!Enum.IsDefined(input.TimeBasis) || !double.IsFinite(input.LatitudeDeg) || Math.Abs(input.LatitudeDeg) > 90 ||
            (input.LongitudeDeg is { } longitude && (!double.IsFinite(longitude) || Math.Abs(longitude) > 180)) ||
            !double.IsFinite(input.NorthRadians) || !ValidScale(input.UnitsPerMeter) || !ValidScale(input.TextHeight) ||
            !ShadowSampling.CanSample(input.FixedHours, input.StepHours, !input.DrawRange) || input.Buildings.Count == 0 ||
            input.DayName is null || input.NotePoint is { } note && !ValidPoint(note) ||
            input.Buildings.Any(b => (b.Corners.Count != 1 && b.Corners.Count < 3) || !ValidScale(b.HeightM) ||
            !double.IsFinite(b.HeightM * input.UnitsPerMeter) || b.Corners.Any(p => !ValidPoint(p))))
            throw new ArgumentException("日影図の入力を正しく指定してください。", nameof(input));
    }

    /// <summary>
    /// Zero, negatives, NaN and infinities are all refused.
    /// </summary>
    internal static bool ValidScale(double value) => double.IsFinite(value) && value > 0;

    internal static bool ValidPoint(ShadowPoint p) => double.IsFinite(p.X) && double.IsFinite(p.Y);
}
