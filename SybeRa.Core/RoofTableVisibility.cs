/*
 * Picks which height tables actually supply measurements somewhere in a fetched image, and caches
 * the answer per image and per ground mode. FindUsed places each table in image metres, clips it
 * to the image and to its visible boxes, then cuts the image into horizontal bands at every box
 * edge and row edge. Within a band, each table's row and box set stay fixed. Each band is swept at
 * its midpoint in table order: earlier tables occlude later ones, and a table is marked used once
 * its non-null cells reach a span not yet covered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SybeRa.Core;

internal static class RoofTableVisibility
{
    // Visibility derives from immutable table facts and fixed download geometry,
    // so an exhaustive sweep needs to occur once for each fetch result
    static readonly ConditionalWeakTable<FetchedImage, HeightTable[]> AutomaticCache = new();
    static readonly ConditionalWeakTable<FetchedImage, HeightTable[]> SpecifiedCache = new();

    internal static IReadOnlyList<HeightTable> Used(FetchedImage image,
        bool groundSpecified = false) => (groundSpecified ? SpecifiedCache : AutomaticCache)
        .GetValue(image, photo => FindUsed(photo, groundSpecified));

    static HeightTable[] FindUsed(FetchedImage image, bool groundSpecified)
    {
        // Image size in metres; x runs east and y runs south from the image origin.
        double imageWidth = image.WidthPx * image.PixelSizeM;
        double imageHeight = image.HeightPx * image.PixelSizeM;
        var sheets = new List<Sheet>();
        var bounds = new SortedSet<double>() { 0, imageHeight };

        foreach (var table in image.Heights ?? Array.Empty<HeightTable>())
        {
            // Authored tables fill the requested image and have no provider origin
            bool authored = !table.OriginEastingM.HasValue;
            // A provider table that lacks its northing origin, or an image that lacks either
            // origin, cannot be placed and is left out of the result.
            if (!authored
                && (!image.OriginEastingM.HasValue || !image.OriginNorthingM.HasValue
                    || !table.OriginNorthingM.HasValue))
                continue;

            double left = authored
                ? 0
                : table.OriginEastingM!.Value - image.OriginEastingM!.Value;
            double top = authored
                ? 0
                : image.OriginNorthingM!.Value - table.OriginNorthingM!.Value;
            // This is the table's footprint clipped to the image. A table lying entirely outside
            // the image yields an inverted box, which the filter below drops.
            var cover = new ImageBox(
                Math.Max(0, left), Math.Max(0, top),
                Math.Min(imageWidth, left + (table.Columns * table.CellSizeM)),
                Math.Min(imageHeight, top + (table.Rows * table.CellSizeM)));

            // Visible boxes are given as west, north, east and south values in the same frame as
            // the origins. They are shifted the same way, then clipped to the footprint.
            var boxes = authored || table.Visible is null
                ? [cover]
                : table.Visible.Select(box => new ImageBox(
                    Math.Max(cover.Left, box.West - image.OriginEastingM!.Value),
                    Math.Max(cover.Top, image.OriginNorthingM!.Value - box.North),
                    Math.Min(cover.Right, box.East - image.OriginEastingM!.Value),
                    Math.Min(cover.Bottom, image.OriginNorthingM!.Value - box.South)))
                    .ToArray();

            // Sorting by Left lets Append merge each band's box spans in one pass.
            boxes = boxes
                .Where(box => box.Right > box.Left && box.Bottom > box.Top)
                .OrderBy(box => box.Left)
                .ToArray();
            if (boxes.Length == 0) continue;

            sheets.Add(new Sheet(table, left, top, boxes));

            foreach (var box in boxes)
            {
                bounds.Add(box.Top);
                bounds.Add(box.Bottom);
            }

            // Interior row boundaries become band edges, so each band lies within a single row of
            // this table. Example: top 10, cell 2 and three rows add 12 and 14 when they fall
            // inside the cover.
            for (int row = 1; row < table.Rows; row++)
            {
                double boundary = top + (row * table.CellSizeM);
                if (boundary > cover.Top && boundary < cover.Bottom)
                    bounds.Add(boundary);
            }
        }

        // Exhaustive result with short-circuit for complete coverage
        var used = new bool[sheets.Count];
        int remaining = sheets.Count;
        // lowest is the last unused sheet; every sheet after it is already used and needs no
        // visit.
        int lowest = sheets.Count - 1;

        double[] edges = [.. bounds];
        var covered = new List<(double Left, double Right)>();
        var firstRuns = new List<(double Left, double Right)>();
        var secondRuns = new List<(double Left, double Right)>();
        var mergedRuns = new List<(double Left, double Right)>();

        for (int band = 1; band < edges.Length; band++)
        {
            // The set yields sorted, unique edges, so each band has positive height and its
            // midpoint lies strictly inside it.
            double y = edges[band - 1] + ((edges[band] - edges[band - 1]) / 2);
            covered.Clear();

            for (int index = 0; index <= lowest; index++)
            {
                var entry = sheets[index];
                var table = entry.Table;
                // Example: sheet top 10, cell 2 and y 13 give row 1.
                int row = (int)Math.Floor((y - entry.Top) / table.CellSizeM);
                if (row < 0 || row >= table.Rows) continue;

                firstRuns.Clear();
                foreach (var box in entry.Boxes)
                    if (y >= box.Top && y < box.Bottom)
                        Append(firstRuns, box.Left, box.Right);
                // A table whose visible spans in this band are already fully covered cannot add
                // anything, so its cells are not read.
                if (firstRuns.Count == 0 || !HasUncovered(firstRuns, covered)) continue;

                secondRuns.Clear();
                foreach (var run in firstRuns)
                {
                    // These are the columns touched by the run. Example: sheet left 0, cell 2 and
                    // run (3, 7) give columns 1 to 3, and the appended span is clipped back to (3,
                    // 7).
                    int firstColumn = Math.Max(
                        0, (int)Math.Floor((run.Left - entry.Left) / table.CellSizeM));
                    int endColumn = Math.Min(
                        table.Columns, (int)Math.Ceiling((run.Right - entry.Left) / table.CellSizeM));

                    int column = firstColumn;
                    while (column < endColumn)
                    {
                        // Cells are indexed row-major. Consecutive non-null cells become data
                        // spans, and null cells leave gaps that later tables may fill.
                        if (table.MeasurementValue(row * table.Columns + column,
                            groundSpecified) is null)
                        {
                            column++;
                            continue;
                        }

                        int startColumn = column++;
                        while (column < endColumn
                            && table.MeasurementValue(row * table.Columns + column,
                                groundSpecified) is not null)
                            column++;

                        Append(secondRuns,
                            Math.Max(run.Left, entry.Left + (startColumn * table.CellSizeM)),
                            Math.Min(run.Right, entry.Left + (column * table.CellSizeM)));
                    }
                }

                if (secondRuns.Count == 0) continue;

                // Only data spans decide use, so a table whose box shows an area but whose cells
                // there are all null is not marked.
                if (!used[index] && HasUncovered(secondRuns, covered))
                {
                    used[index] = true;
                    remaining--;
                    if (remaining == 0)
                        return sheets.Select(entry => entry.Table).ToArray();

                    while (lowest >= 0 && used[lowest]) lowest--;
                }

                // Past the last unused sheet, growing the covered set would only serve sheets that
                // are already decided.
                if (index >= lowest) break;

                // Coverage also grows for tables that are already used, because they still occlude
                // later ones; the swap reuses the buffer lists.
                Merge(covered, secondRuns, mergedRuns);
                (covered, mergedRuns) = (mergedRuns, covered);

                // A single span across the whole width leaves nothing for later tables in this
                // band.
                if (covered.Count == 1 && covered[0].Left <= 0 && covered[0].Right >= imageWidth)
                    break;
            }
        }

        // Used tables come back in sheet order; tables skipped during placement never appear.
        return sheets.Where((_, index) => used[index]).Select(sheet => sheet.Table).ToArray();
    }

    static bool HasUncovered(
        List<(double Left, double Right)> runs, List<(double Left, double Right)> covered)
    {
        // One cursor serves all runs because both lists are sorted by Left. Covered spans are
        // merged, so a single covered span must hold the whole run. Example: covered [(0, 5)] and
        // run (3, 8) return true because 5 < 8.
        int cursor = 0;
        foreach (var (left, right) in runs)
        {
            while (cursor < covered.Count && covered[cursor].Right <= left) cursor++;
            if (cursor == covered.Count || covered[cursor].Left > left
                || covered[cursor].Right < right) return true;
        }

        return false;
    }

    static void Append(List<(double Left, double Right)> spans, double left, double right)
    {
        // Empty or reversed spans are dropped. A span that touches or overlaps the last one
        // extends it, which merges correctly only when calls arrive in ascending Left order.
        // Example: [(0, 4)] plus (4, 6) becomes [(0, 6)].
        if (right <= left) return;
        if (spans.Count > 0 && spans[^1].Right >= left)
            spans[^1] = (spans[^1].Left, Math.Max(spans[^1].Right, right));
        else
            spans.Add((left, right));
    }

    static void Merge(List<(double Left, double Right)> covered,
        List<(double Left, double Right)> runs, List<(double Left, double Right)> result)
    {
        result.Clear();
        int c = 0;
        int r = 0;

        // Two-pointer merge by Left: ties take the covered span first, and Append joins
        // overlapping spans.
        while (c < covered.Count || r < runs.Count)
        {
            var span = r == runs.Count
                || (c < covered.Count && covered[c].Left <= runs[r].Left)
                    ? covered[c++] : runs[r++];
            Append(result, span.Left, span.Right);
        }
    }

    readonly record struct ImageBox(double Left, double Top, double Right, double Bottom);

    sealed record Sheet(
        HeightTable Table, double Left, double Top, IReadOnlyList<ImageBox> Boxes);
}
