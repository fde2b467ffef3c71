namespace SybeRa.Core;

/// <summary>What the kept photograph leaves outside the extent, as geometry.</summary>
internal static class FrameCoverage
{
    /// <summary>The drawn frame in image pixels.</summary>
    public static Polygon FramePolygon(CropFrame frame, int photoWidthPx, int photoHeightPx, double headingDeg)
    {
        var heading = headingDeg * Math.PI / 180.0;
        double cos = Math.Cos(heading), sin = Math.Sin(heading);
        var corners = new[]
        {
            (frame.Left, frame.Top), (frame.Right, frame.Top),
            (frame.Right, frame.Bottom), (frame.Left, frame.Bottom),
        };
        var pixels = new List<(double X, double Y)>(4);
        foreach (var (localX, localY) in corners)
        {
            var imageX = localX * cos - localY * sin;
            var imageY = localX * sin + localY * cos;
            pixels.Add((imageX + photoWidthPx / 2.0, imageY + photoHeightPx / 2.0));
        }
        return new Polygon(pixels);
    }

    /// <summary>The area of the polygon left uncovered after the kept tiles are taken away.</summary>
    public static double UncoveredArea(Polygon polygon, IReadOnlyList<PixelRect> covered) =>
        UncoveredCells(polygon, covered, [], []).Sum(cell => cell.Area);

    /// <summary>
    /// The cells of the polygon the kept tiles leave bare. The grid stops at
    /// every tile edge, so no cell straddles a tile and checking each one
    /// against the tiles tests whole tiles, not points.
    /// </summary>
    /// <param name="extraXs">Further grid lines to cut at.</param>
    public static List<Cell> UncoveredCells(
        Polygon polygon,
        IReadOnlyList<PixelRect> covered,
        IEnumerable<double> extraXs,
        IEnumerable<double> extraYs)
    {
        var (minX, minY, maxX, maxY) = polygon.Bounds;
        var xs = Cuts(minX, maxX, covered.SelectMany(rect => new double[] { rect.X, rect.Right }).Concat(extraXs));
        var ys = Cuts(minY, maxY, covered.SelectMany(rect => new double[] { rect.Y, rect.Bottom }).Concat(extraYs));

        var cells = new List<Cell>();
        for (var i = 0; i + 1 < xs.Length; i++)
        {
            for (var j = 0; j + 1 < ys.Length; j++)
            {
                var x0 = xs[i];
                var x1 = xs[i + 1];
                var y0 = ys[j];
                var y1 = ys[j + 1];
                if (covered.Any(rect =>
                        rect.X <= x0 && x1 <= rect.Right && rect.Y <= y0 && y1 <= rect.Bottom))
                {
                    continue;
                }
                var area = ClippedArea(polygon.Points, x0, y0, x1, y1);
                if (area > 1e-9)
                {
                    cells.Add(new Cell(x0, y0, x1, y1, area));
                }
            }
        }
        return cells;
    }

    /// <summary>The grid lines: the bounds and every line inside them.</summary>
    private static double[] Cuts(double min, double max, IEnumerable<double> lines) =>
        lines.Where(line => line > min && line < max)
            .Append(min)
            .Append(max)
            .Distinct()
            .OrderBy(line => line)
            .ToArray();

    /// <summary>The area of the polygon inside a cell, by clipping it to the cell.</summary>
    private static double ClippedArea(
        IReadOnlyList<(double X, double Y)> points, double x0, double y0, double x1, double y1)
    {
        var clipped = points.ToList();
        clipped = Clip(clipped, p => p.X >= x0,
            (a, b) => Cross(a, b, x0, true));
        clipped = Clip(clipped, p => p.X <= x1,
            (a, b) => Cross(a, b, x1, true));
        clipped = Clip(clipped, p => p.Y >= y0,
            (a, b) => Cross(a, b, y0, false));
        clipped = Clip(clipped, p => p.Y <= y1,
            (a, b) => Cross(a, b, y1, false));

        double twice = 0;
        for (var i = 0; i < clipped.Count; i++)
        {
            var (ax, ay) = clipped[i];
            var (bx, by) = clipped[(i + 1) % clipped.Count];
            twice += ax * by - bx * ay;
        }
        return Math.Abs(twice) / 2;
    }

    /// <summary>One Sutherland-Hodgman pass: keep the side the predicate marks.</summary>
    private static List<(double X, double Y)> Clip(
        List<(double X, double Y)> points,
        Func<(double X, double Y), bool> inside,
        Func<(double X, double Y), (double X, double Y), (double X, double Y)> cross)
    {
        var result = new List<(double X, double Y)>(points.Count + 2);
        for (var i = 0; i < points.Count; i++)
        {
            var current = points[i];
            var previous = points[(i + points.Count - 1) % points.Count];
            var currentInside = inside(current);
            var previousInside = inside(previous);
            if (currentInside)
            {
                if (!previousInside)
                {
                    result.Add(cross(previous, current));
                }
                result.Add(current);
            }
            else if (previousInside)
            {
                result.Add(cross(previous, current));
            }
        }
        return result;
    }

    private static (double X, double Y) Cross(
        (double X, double Y) a,
        (double X, double Y) b,
        double at,
        bool vertical)
    {
        var t = vertical ? (at - a.X) / (b.X - a.X) : (at - a.Y) / (b.Y - a.Y);
        return vertical
            ? (at, a.Y + t * (b.Y - a.Y))
            : (a.X + t * (b.X - a.X), at);
    }
}
