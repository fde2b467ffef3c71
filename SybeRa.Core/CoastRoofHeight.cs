/*
 * Estimates the tallest roof height, in meters above ground, inside a building outline by sampling
 * height-table cells within the outline on the aerial image's UTM grid. The outline ring and the
 * image's top-left corner are put in one UTM zone. Each height table in that zone is then walked
 * only over the cells covering the ring's bounding box. A cell counts only if its center lies
 * inside the ring, falls on the image, is located as roof, and gives a positive, finite reading
 * that is not warped. The result is the maximum such reading, or null when no cell qualifies.
 */
using System;
using System.Linq;

namespace SybeRa.Core;

/// <summary>航空写真から塩害判定の高さ(屋上の最高地盤面)を読む</summary>
/// <remarks>高さ図は元画像の外へ補間しないから、図の外の原点からは読めない。</remarks>
public static class CoastRoofHeight
{
    /// <summary>原点の上の建物の屋上の最高地盤面(AGL、m)。読めないときは null</summary>
    public static double? Maximum(FetchedImage image, CoastOrigin origin, double? groundM = null)
    {
        // Only outline origins are measured, and an image with a null or empty height list gives
        // null before any projection is done.
        if (origin.Kind != "outline" || image.Heights is not { Count: > 0 } heights)
        {
            return null;
        }
        CoastGeometry.ValidateOrigin(origin);
        var zone = 0;
        double originEasting;
        double originNorthing;
        (double easting, double northing, int) center = Utm.FromLatLng(image.Center.Lat, image.Center.Lng);
        {
            // The image's own zone and corner win; otherwise the corner is derived from the
            // center, half the image size up and to the left. For example, 1000 px at 0.5 m/px
            // puts the corner 250 m west of and 250 m north of the center.
            zone = (image.UtmZone ?? center.Item3);
            originEasting = (image.OriginEastingM ?? (center.easting - (image.WidthPx * (image.PixelSizeM) / 2f)));
            originNorthing = (image.OriginNorthingM ?? (center.northing + (image.HeightPx * (image.PixelSizeM) / 2f)));
        }
        (double easting, double northing, int)[] ring = (from p in origin.Points
         select Utm.FromLatLng(p.Lat, p.Lng, zone)).ToArray();
        // This bounding box of the ring limits the scan to the cells that can overlap the outline.
        var minX = (from p in ring
         select (p.easting)).Min();
        var maxX = (from p in ring
         select (p.easting)).Max();
        var minY = (from p in ring
         select (p.northing)).Min();
        var maxY = (from p in ring
         select (p.northing)).Max();
        double? best = null;
        foreach (var table in heights)
        {
            // A table with no zone is assumed to share the image's zone.
            if (table.UtmZone is { } tableZone && tableZone != zone)
            {
                continue;
            }
            // Empty tables and non-positive or non-finite cell sizes would break the cell
            // arithmetic below, so they are skipped.
            if (table.Columns < 1 || table.Rows < 1 || !double.IsFinite(table.CellSizeM) || table.CellSizeM <= 0)
            {
                continue;
            }
            var tableOriginX = (table.OriginEastingM ?? originEasting);
            var tableOriginY = (table.OriginNorthingM ?? originNorthing);
            // Tables grow east and south from their origin, so a ring wholly outside that
            // rectangle has nothing to read.
            if (maxX < tableOriginX || minX > tableOriginX + table.Columns * table.CellSizeM || minY > tableOriginY || maxY < tableOriginY - table.Rows * table.CellSizeM)
            {
                continue;
            }
            // Cell indices are clamped so a ring that runs past the table edge still scans the
            // edge cells. With origin 1000, cell 2 m and minX 1003.5, floor(1.75) gives column 1.
            var left = Math.Clamp((int)Math.Floor((minX - tableOriginX) / table.CellSizeM), 0, table.Columns - 1);
            var right = Math.Clamp((int)Math.Floor((maxX - tableOriginX) / table.CellSizeM), 0, table.Columns - 1);
            var firstRow = Math.Clamp((int)Math.Floor((tableOriginY - maxY) / table.CellSizeM), 0, table.Rows - 1);
            var lastRow = Math.Clamp((int)Math.Floor((tableOriginY - minY) / table.CellSizeM), 0, table.Rows - 1);
            for (var row = firstRow; row <= lastRow; row++)
            {
                for (var column = left; column <= right; column++)
                {
                    // Cell centers are tested, not corners. Column 1 in the example above is
                    // sampled at x = 1003.
                    var x = (tableOriginX + ((column + 0.5) * table.CellSizeM));
                    var y = (tableOriginY - ((row + 0.5) * table.CellSizeM));
                    if (!Inside(x, y))
                    {
                        continue;
                    }
                    // Converts from UTM to image pixels. A point 10 m east of the corner at 0.5
                    // m/px is pixel 20.
                    var pixelX = (x - originEasting) / (image.PixelSizeM);
                    var pixelY = (originNorthing - y) / (image.PixelSizeM);
                    if (pixelX < 0 || pixelY < 0 || pixelX >= image.WidthPx || pixelY >= image.HeightPx)
                    {
                        continue;
                    }
                    if (RoofHeights.Locate(image, pixelX, pixelY, groundM.HasValue) is not { } located || heights[located.Item1].IsRoof(located.Item2) == false)
                    {
                        continue;
                    }
                    var reading = RoofHeights.Read(image, pixelX, pixelY, groundM);
                    if (!reading.Warped && reading.HeightM is { } height && height > 0 && double.IsFinite(height))
                    {
                        // Heights are always positive here, so seeding the maximum with 0 cannot
                        // hide a real reading.
                        best = Math.Max(best ?? 0, height);
                    }
                }
            }
        }
        return best;
        // 地点がリング(原点の建物の輪郭)の中か
        bool Inside(double pointX, double pointY)
        {
            var inside = false;
            // Even-odd ray casting toward +x, where each edge that the horizontal line through the
            // point crosses to the point's right flips the result.
            for (int index = 0, previous = (ring.Length - 1); index < ring.Length; previous = (index++))
            {
                var current = ring[index];
                var prior = ring[previous];
                // The northing difference cannot be zero in the division, because the first test
                // requires the edge to straddle pointY.
                if ((current.northing > pointY) != (prior.northing > pointY) && (pointX < (((prior.easting - current.easting) * (pointY - current.northing)) / (prior.northing - current.northing) + current.easting)))
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
