/*
 * Turns roof height annotations into a flat list of drawing items (circles, triangles, leader
 * lines and text) sized against a drawing widthMm by heightMm. Every size scales from a text
 * height of width divided by 150. The north symbol, its label and the summary lines sit in a
 * column beyond the right edge, near the top. ColumnBoxes measures that column, and Build passes
 * those boxes with the note boxes to RoofHeights.LayoutMarks so labels are placed around them.
 * Build then emits each mark, a leader if its label moved, the label, and finally the summary
 * lines.
 */
namespace SybeRa.Core;

public sealed record RoofDrawingItem(
    RoofDrawingKind Kind,
    RoofDrawingRole Role,
    RoofDrawingLayer Layer,
    IReadOnlyList<(double X, double Y)> Points,
    double SizeMm,
    string Text = "")
{
    /// <summary>
    /// Gives the role alone when Text is empty, otherwise the role followed by the text in corner
    /// brackets.
    /// </summary>
    public override string ToString() => Text.Length <= 0 ? Role.ToString() : $"{Role}「{Text}」";
}

public static class RoofDrawingPlan
{
    public const double TextHeightDivisor = 150.0;

    public const double NorthSizeRatio = 0.08;
    public const double NorthCenterOffsetRatio = 0.8;
    public const double NorthLabelGapRatio = 0.95;

    public const double MarkRadiusRatio = 0.35;

    /// <summary>
    /// For example, a 3000 mm wide drawing gives a text height of 20.
    /// </summary>
    public static double TextHeight(double widthMm) => widthMm / TextHeightDivisor;
    public static double NorthSize(double widthMm, double heightMm) => Math.Min(widthMm, heightMm) * NorthSizeRatio;

    /// <summary>
    /// For 3000 by 2000, size is 160 and the center is (3128, 1872), just past the right edge.
    /// </summary>
    public static (double X, double Y) NorthCenter(double widthMm, double heightMm)
    {
        var size = NorthSize(widthMm, heightMm);
        return (widthMm + size * NorthCenterOffsetRatio, heightMm - size * NorthCenterOffsetRatio);
    }

    /// <summary>
    /// The label top sits 0.95 symbol sizes from the center; the same 3000 by 2000 case gives
    /// (3128, 1720).
    /// </summary>
    public static (double X, double Y) NorthLabelTop(double widthMm, double heightMm)
    {
        var (cx, cy) = NorthCenter(widthMm, heightMm);
        return (cx, cy - NorthSize(widthMm, heightMm) * NorthLabelGapRatio);
    }

    public static (double X, double Y) SummaryLineTopLeft(int line, double widthMm, double heightMm)
    {
        var textHeight = TextHeight(widthMm);
        var topY = NorthLabelTop(widthMm, heightMm).Y - textHeight * 2.6;
        return (widthMm + textHeight, topY - line * textHeight * RoofExtremeText.LineStepRatio);
    }

    /// <summary>
    /// The rotated symbol bounds are scaled by size around the center, the label box is centered on
    /// its top point, and the label and line boxes are 1.3 text heights tall; null summaryLines
    /// adds no line boxes.
    /// </summary>
    public static IReadOnlyList<UpBox> ColumnBoxes(
        string northLabel,
        double northRotationDeg,
        IReadOnlyList<string> summaryLines,
        double widthMm,
        double heightMm,
        NorthSymbolStyle symbol = NorthSymbolStyle.ArrowN)
    {
        var boxes = new List<UpBox>();
        var textHeight = TextHeight(widthMm);
        var size = NorthSize(widthMm, heightMm);
        var (cx, cy) = NorthCenter(widthMm, heightMm);

        var arrow = NorthSymbols.Define(symbol).Bounds(northRotationDeg);
        boxes.Add(new UpBox(cx + arrow.Left * size, cy + arrow.Top * size, arrow.Width * size, arrow.Height * size));

        var (nx, ny) = NorthLabelTop(widthMm, heightMm);
        var nw = RoofHeightText.EstimatedWidth(northLabel, textHeight);
        boxes.Add(new UpBox(nx - nw / 2, ny, nw, textHeight * 1.3));

        for (var i = 0; i < (summaryLines?.Count ?? 0); i++)
        {
            var (x, y) = SummaryLineTopLeft(i, widthMm, heightMm);
            boxes.Add(new UpBox(x, y, RoofHeightText.EstimatedWidth(summaryLines[i], textHeight), textHeight * 1.3));
        }
        return boxes;
    }

    public static IReadOnlyList<RoofDrawingItem> Build(
        RoofAnnotations roof,
        string attribution,
        string northLabel,
        double northRotationDeg,
        double widthMm,
        double heightMm,
        NorthSymbolStyle symbol = NorthSymbolStyle.ArrowN)
    {
        var items = new List<RoofDrawingItem>();
        // With no marks nothing is drawn, not even the disclaimer or summary lines.
        if (roof.Marks.Count == 0) return items;

        var textHeight = TextHeight(widthMm);
        var radius = textHeight * MarkRadiusRatio;

        if (!string.IsNullOrEmpty(roof.Disclaimer))
            items.Add(new RoofDrawingItem(
                RoofDrawingKind.BandedText, RoofDrawingRole.Disclaimer, RoofDrawingLayer.Attribution,
                new[] { (textHeight, textHeight * RoofHeights.DisclaimerOffsetRatio) }, textHeight, roof.Disclaimer));

        var summaryLines = roof.SummaryLines;
        // The same column boxes are reserved here that the summary lines and north symbol fill, so
        // mark labels steer clear of them.
        var avoid = RoofHeights.NoteBoxes(attribution, roof.Disclaimer, textHeight)
            .Concat(ColumnBoxes(northLabel, northRotationDeg, summaryLines, widthMm, heightMm, symbol)).ToArray();
        foreach (var layout in RoofHeights.LayoutMarks(roof.AllMarks, textHeight, radius, avoid))
        {
            double x = layout.Mark.XMm, y = layout.Mark.YMm;
            var (lx, ly) = (layout.LabelXMm, layout.LabelYMm);
            if (layout.Mark.Kind == RoofMarkKind.Point)
                items.Add(new RoofDrawingItem(
                    RoofDrawingKind.Circle, RoofDrawingRole.PointMark, RoofDrawingLayer.Height,
                    new[] { (x, y) }, radius));
            else
            {
                // The apex points one way for the highest mark and the opposite way for the
                // lowest; with text height 20, tri is 11, the highest apex is (x, y+11), and the
                // base corners are (x∓9.9, y−6.6).
                var highest = layout.Mark.Kind == RoofMarkKind.Highest;
                var tri = textHeight * 0.55;
                var dir = highest ? tri : -tri;
                items.Add(new RoofDrawingItem(
                    RoofDrawingKind.Polygon, highest ? RoofDrawingRole.HighestMark : RoofDrawingRole.LowestMark, RoofDrawingLayer.Height,
                    new[] { (x, y + dir), (x - tri * 0.9, y - dir * 0.6), (x + tri * 0.9, y - dir * 0.6) }, tri));
            }
            // A leader is added only when LayoutMarks moved the label; it runs from the mark to
            // 0.65 text heights off the label anchor.
            if (layout.Moved)
                items.Add(new RoofDrawingItem(
                    RoofDrawingKind.Line, RoofDrawingRole.Leader, RoofDrawingLayer.Height,
                    new[] { (x, y), (lx, ly + textHeight * 0.65) }, 0, ""));
            items.Add(new RoofDrawingItem(
                RoofDrawingKind.BandedText,
                layout.Mark.Kind == RoofMarkKind.Point ? RoofDrawingRole.PointLabel : RoofDrawingRole.ExtremeLabel, RoofDrawingLayer.Height,
                new[] { (lx, ly) }, textHeight, layout.Mark.Label));
        }

        // These lines land at the positions ColumnBoxes reserved, since both use
        // SummaryLineTopLeft.
        for (var i = 0; i < summaryLines.Count; i++)
        {
            var (sx, sy) = SummaryLineTopLeft(i, widthMm, heightMm);
            items.Add(new RoofDrawingItem(
                RoofDrawingKind.PlainText, RoofDrawingRole.SummaryLine, RoofDrawingLayer.Height,
                new[] { (sx, sy) }, textHeight, summaryLines[i]));
        }
        return items;
    }
}
