/*
 * Draws one north-symbol style on a 52×66 element by turning each item of its definition into a
 * circle, a glyph outline or a line figure. All of them go through one mapping where a unit is 42
 * pixels, X is centred and Y points up from a baseline at 40.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SybeRa.Core;

namespace SybeRa;

/// <summary>選択した記号の形と感嘆符の位置を、ダイアログ上で直接確かめる。</summary>
internal sealed class NorthSymbolPreview : FrameworkElement
{
    public NorthSymbolStyle StyleChoice { get; init; }

    public NorthSymbolPreview()
    {
        Width = 52; Height = 66;
    }

    protected override void OnRender(DrawingContext context)
    {
        // Maps symbol units to pixels: the point (0.5, 0.5) lands at (26 + 21, 40 − 21) = (47,
        // 19).
        Point At(NorthSymbolPoint point) => new(
            Width / 2 + point.X * 42,
            40 - point.Y * 42);
        base.OnRender(context);
        var definition = NorthSymbols.Define(StyleChoice);
        Brush brush = SystemColors.ControlTextBrush;
        Pen pen = new(brush, definition.PreviewStrokeWidth * 42);
        foreach (NorthSymbolItem item in definition.Items)
        {
            if (item.Kind == NorthSymbolKind.Circle)
            {
                context.DrawEllipse(null, pen, At(item.Points[0]),
                    item.Size * 42, item.Size * 42);
                continue;
            }
            if (item.Kind == NorthSymbolKind.Text)
            {
                // 記号はビットマップではなく、MS Gothic の輪郭を取ったベクター図形にする。
                var formatted = new FormattedText(
                    item.Text, CultureInfo.GetCultureInfo("ja-JP"), FlowDirection.LeftToRight,
                    new Typeface("MS Gothic"), item.Size * 42, brush,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                Point center = At(item.Points[0]);
                // The glyph outline is stretched into a box Width wide and Size tall, centred
                // horizontally on the point, with its bottom edge on the point.
                Geometry scaled = FitText(formatted.BuildGeometry(new Point(0, 0)),
                    new Rect(center.X - item.Width * 42 / 2, center.Y - item.Size * 42,
                             item.Width * 42, item.Size * 42));
                context.DrawGeometry(brush, null, scaled);
                continue;
            }
            var geometry = new StreamGeometry();
            using (StreamGeometryContext g = geometry.Open())
            {
                // Fill items become closed, filled figures, Line items stay open, and any other
                // kind is closed but unfilled.
                g.BeginFigure(At(item.Points[0]), item.Kind == NorthSymbolKind.Fill, item.Kind != NorthSymbolKind.Line);
                for (int i = 1; i < item.Points.Count; i++)
                    g.LineTo(At(item.Points[i]), true, false);
            }
            geometry.Freeze();
            context.DrawGeometry(item.Kind == NorthSymbolKind.Fill ? brush : null,
                item.HasStroke ? pen : null, geometry);
        }
    }

    /// <summary>
    /// Stretches a geometry separately in X and Y so its bounds fill the target. Bounds 10×20 at
    /// (2, 3) fitted into (0, 0, 30, 40) give sx 3, sy 2 and an offset of (−6, −6). An empty or
    /// flat outline returns Geometry.Empty instead of dividing by zero.
    /// </summary>
    internal static Geometry FitText(Geometry glyph, Rect target)
    {
        Rect bounds = glyph.Bounds;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            return Geometry.Empty;
        double sx = target.Width / bounds.Width;
        double sy = target.Height / bounds.Height;
        Geometry scaled = glyph.Clone();
        scaled.Transform = new MatrixTransform(sx, 0, 0, sy,
            target.Left - bounds.Left * sx, target.Top - bounds.Top * sy);
        return scaled;
    }
}
