/*
 * Combines a current photo with neighbouring tiles on the same grid into one larger photo. Tile
 * positions are derived from UTM origin differences in the current photo's pixel frame. The union
 * canvas is then narrowed by an optional limit and a per-axis maximum, and tiles that no longer
 * touch it are dropped. The remaining tiles and the current photo become canvas layers for
 * PhotoCanvas.Compose. Metadata such as quality, dates, coverage, origin and roof heights is then
 * rebuilt from the photos actually used.
 */
namespace SybeRa.Core;

using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>Builds a merged photo from pieces that come from the same grid. The tiles are drawn first and the current photo last, over them.
/// An optional limit rectangle bounds the result together with the current photo, and each axis is kept to at most 10000 pixels.</summary>
public static class PhotoMerger
{
    public static FetchedImage Merge(FetchedImage current, IReadOnlyList<FetchedImage> tiles, PixelRect? limit = null)
    {
        // No tiles means nothing to merge, and the current photo is returned unchanged without
        // validation.
        if (tiles.Count == 0) return current;
        var photos = new List<FetchedImage> { current };
        photos.AddRange(tiles);
        // After this check every origin is non-null, which the null-forgiving reads below depend
        // on.
        PhotoCanvas.RequireSameGrid(photos, "");
        var pixelSizeM = current.PixelSizeM;
        double originE = current.OriginEastingM!.Value, originN = current.OriginNorthingM!.Value;
        // The bounding rectangle always contains the current photo, so it is never empty.
        var current0 = new PixelRect(0, 0, current.WidthPx, current.HeightPx);
        // Rows grow southward, so y uses the northing difference in reverse. Example: a tile 100 m
        // east and 50 m north at 0.5 m pitch sits at (200, -100).
        var tileRects = tiles.Select(tile => new PixelRect(
            (int)Math.Round((tile.OriginEastingM!.Value - originE) / pixelSizeM),
            (int)Math.Round((originN - tile.OriginNorthingM!.Value) / pixelSizeM),
            tile.WidthPx, tile.HeightPx)).ToArray();
        var canvas = tileRects.Aggregate(current0, (union, rect) => union.Union(rect));
        // The limit is widened to include the current photo, so it can cut tiles but not the
        // current photo.
        if (limit is { } cap) canvas = canvas.Intersect(cap.Union(current0));
        canvas = KeepWithinMax(canvas, current0);
        // Tiles cut away entirely play no part in pixels, quality, dates or heights.
        var used = Enumerable.Range(0, tiles.Count).Where(i => !tileRects[i].Intersect(canvas).IsEmpty).ToArray();
        var usedPhotos = new List<FetchedImage> { current };
        usedPhotos.AddRange(used.Select(i => tiles[i]));
        var coverage = new List<PixelRect>();
        foreach (var i in used)
            AddCoverage(coverage, tileRects[i].Intersect(canvas).Offset(-canvas.X, -canvas.Y));
        foreach (var rect in current.Coverage ?? [current0])
            AddCoverage(coverage, rect.Offset(-canvas.X, -canvas.Y));
        // When coverage fills the whole canvas, no bleed is needed and the result's Coverage
        // becomes null.
        var opaque = CoversRect(coverage, new PixelRect(0, 0, canvas.Width, canvas.Height));
        var layers = new List<CanvasLayer>();
        foreach (var i in used)
            layers.Add(new CanvasLayer(tiles[i].ImageBytes, tileRects[i].X - canvas.X, tileRects[i].Y - canvas.Y,
                [tileRects[i].Intersect(canvas).Offset(-tileRects[i].X, -tileRects[i].Y)]));
        // Added last so the current photo is drawn over every tile.
        layers.Add(new CanvasLayer(current.ImageBytes, -canvas.X, -canvas.Y, current.Coverage ?? [current0]));
        byte[] bytes;
        // Drawing and encoding failures are turned into a MosaicException with the flag set to
        // true.
        try { bytes = PhotoCanvas.Compose(canvas.Width, canvas.Height, layers, bleed: !opaque); }
        catch (Exception exception) when (exception is ArgumentException or OutOfMemoryException or ExternalException)
        { throw new MosaicException(UiText.Get("PhotoMerger.Text006"), true); }
        var canvasInCurrent = canvas; // the bounding rectangle always contains the current photo
        var footprint = (current.Coverage ?? [current0]).Select(rect => rect.Intersect(canvasInCurrent))
            .Where(rect => !rect.IsEmpty).Select(rect => UtmBox.FromPixels(rect, originE, originN, pixelSizeM)).ToArray();
        // Tiles are listed from last drawn to first, each with the UTM box of its part that stays
        // on the canvas; the footprint of the current photo comes first.
        var boxes = used.Reverse()
            .Select(i => (IReadOnlyList<UtmBox>)[UtmBox.FromPixels(tileRects[i].Intersect(canvasInCurrent), originE, originN, pixelSizeM)])
            .ToArray();
        var (heights, missing) = RoofHeights.Combine([current, .. used.Reverse().Select(i => tiles[i])], [footprint, .. boxes]);
        // Example for the new origin: canvas.X of -200 at 0.5 m moves the easting 100 m west.
        // Usage takes the largest Used across every input photo, including dropped tiles.
        return current with
        {
            ImageBytes = bytes,
            WidthPx = canvas.Width,
            HeightPx = canvas.Height,
            ImageryQuality = PhotoCanvas.WorstQuality(usedPhotos),
            ImageryDate = ImageryDates.Join(usedPhotos.Select(photo => photo.ImageryDate)),
            FetchedAt = ShadowPhotoDates.LatestFetchedAt(usedPhotos),
            Usage = photos.Select(photo => photo.Usage).Where(usage => usage is not null)
                .MaxBy(usage => usage!.Used),
            OriginEastingM = originE + canvas.X * pixelSizeM,
            OriginNorthingM = originN - canvas.Y * pixelSizeM,
            Coverage = opaque ? null : coverage,
            Lattice = current.Lattice ?? new FillLattice(originE, originN, current.WidthPx, current.HeightPx),
            Heights = heights,
            HeightsMissing = missing
        };
    }

    /// <summary>
    /// Returns tiles whose full rectangle is not inside the merged coverage; tiles without a
    /// position, or every tile if the merged photo has none, count as not kept.
    /// </summary>
    public static IReadOnlyList<FetchedImage> NotFullyKept(FetchedImage merged, IEnumerable<FetchedImage> tiles)
    {
        if (!FillPlanner.HasPosition(merged))
            return tiles.ToArray();
        var coverage = merged.Coverage ?? [new PixelRect(0, 0, merged.WidthPx, merged.HeightPx)];
        return tiles.Where(tile => !FillPlanner.HasPosition(tile)
            || !CoversRect(coverage, new PixelRect(
                (int)Math.Round((tile.OriginEastingM!.Value - merged.OriginEastingM!.Value) / merged.PixelSizeM),
                (int)Math.Round((merged.OriginNorthingM!.Value - tile.OriginNorthingM!.Value) / merged.PixelSizeM),
                tile.WidthPx, tile.HeightPx))).ToArray();
    }

    /// <summary>
    /// Source position in the merged photo's pixel frame, rounded to whole pixels; (0, 0) if either
    /// photo lacks a position.
    /// </summary>
    public static (int X, int Y) SourceOffset(FetchedImage source, FetchedImage merged)
    {
        if (!FillPlanner.HasPosition(source) || !FillPlanner.HasPosition(merged))
            return (0, 0);
        return (
            (int)Math.Round((source.OriginEastingM!.Value - merged.OriginEastingM!.Value) / merged.PixelSizeM),
            (int)Math.Round((merged.OriginNorthingM!.Value - source.OriginNorthingM!.Value) / merged.PixelSizeM));
    }

    /// <summary>Keeps the merged canvas at no more than 10000 pixels per axis.</summary>
    private static PixelRect KeepWithinMax(PixelRect canvas, PixelRect current)
    {
        // Each axis is fitted separately, keeping the current photo's span whenever possible.
        const int max = FillPlanner.MaxCompositeSidePx;
        var (x, width) = Fit(canvas.X, canvas.Width, current.X, current.Right, max);
        var (y, height) = Fit(canvas.Y, canvas.Height, current.Y, current.Bottom, max);
        return new PixelRect(x, y, width, height);
    }

    /// <summary>Drops what a larger rectangle already holds, and lets a rectangle supersede the ones it covers, so the list stays
    /// the size of the area rather than the number of pieces drawn into it.</summary>
    private static void AddCoverage(List<PixelRect> coverage, PixelRect rect)
    {
        // Empty rectangles and those already inside one entry are skipped; entries the new
        // rectangle contains are removed first.
        if (rect.IsEmpty || coverage.Any(existing => existing.Contains(rect))) return;
        coverage.RemoveAll(rect.Contains);
        coverage.Add(rect);
    }

    /// <summary>Shortens a span to <paramref name="max"/>, trimming the end only as far as it reaches past the kept end, and the rest from the start.</summary>
    internal static (int Start, int Length) Fit(int start, int length, int keepStart, int keepEnd, int max)
    {
        // Example: start 0, length 15000, keep 12000 to 14000, max 10000. Then discard is 5000 and
        // fromEnd is min(5000, 15000 - 14000) = 1000, giving start 4000 and length 10000, which
        // still holds the kept span.
        if (length <= max) return (start, length);
        var end = start + length;
        var discard = length - max;
        var fromEnd = Math.Min(discard, Math.Max(0, end - Math.Max(keepEnd, start + max)));
        end -= fromEnd;
        start += discard - fromEnd;
        return (start, end - start);
    }

    /// <summary>
    /// Splits the target into a grid at every coverage edge inside it; each cell must sit wholly
    /// inside a single rectangle. Empty coverage gives one uncovered cell and returns false, while
    /// a zero-width or zero-height target has no cells and returns true.
    /// </summary>
    private static bool CoversRect(IReadOnlyList<PixelRect> coverage, PixelRect target)
    {
        var columns = coverage.SelectMany(rect => new[] { rect.X, rect.Right })
            .Append(target.X).Append(target.Right).Where(x => x >= target.X && x <= target.Right).Distinct().OrderBy(x => x).ToArray();
        var rows = coverage.SelectMany(rect => new[] { rect.Y, rect.Bottom })
            .Append(target.Y).Append(target.Bottom).Where(y => y >= target.Y && y <= target.Bottom).Distinct().OrderBy(y => y).ToArray();
        for (var column = 0; column + 1 < columns.Length; column++)
        {
            for (var row = 0; row + 1 < rows.Length; row++)
            {
                var cell = new PixelRect(columns[column], rows[row], columns[column + 1] - columns[column], rows[row + 1] - rows[row]);
                if (!coverage.Any(rect => rect.Contains(cell))) return false;
            }
        }
        return true;
    }
}
