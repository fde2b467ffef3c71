/*
 * Places a list of label boxes one at a time, each near its anchor plus a shared offset, so that
 * none overlaps an earlier visible label (allowing for the gap) or any obstacle. Place fixes the
 * order and the fallbacks. Find tries the anchor, then a ring of whole-label shifts around it,
 * then either a scan of the bounds or a row below everything already placed. The placed list is
 * shared across calls, so an earlier label can push later ones aside but is never moved itself.
 */
namespace SybeRa.Core;

/// <summary>
/// Places roof labels so they keep clear of each other and of obstacles, inside optional bounds.
/// Units are metres.
/// </summary>
public static class RoofLabelLayout
{
    /// <summary>
    /// Ring limit when no bounds are given. Find also uses an unbounded search in that case, so it
    /// can still place the label after these rings run out.
    /// </summary>
    public const int MaxRings = 80;

    /// <summary>Search rings used when bounds are given.</summary>
    public const int NearRings = 3;

    public static IReadOnlyList<LabelPlacement> Place(
        IReadOnlyList<(double X, double Y, double Width, double Height)> labels,
        double offsetX, double offsetY, double gap,
        IReadOnlyList<LabelBox>? obstacles = null, LabelBox? bounds = null,
        IReadOnlyList<double>? shortWidths = null,
        IReadOnlyList<bool>? later = null, bool shelf = true,
        IReadOnlyList<bool>? nearOnly = null)
    {
        var blocked = obstacles ?? Array.Empty<LabelBox>();
        var placed = new List<LabelPlacement>(labels.Count);
        var result = new LabelPlacement[labels.Count];
        // Labels flagged later go last, nearOnly labels go after the rest, and ties keep input
        // order, so unflagged labels claim the free space first.
        foreach (var i in Enumerable.Range(0, labels.Count)
            .OrderBy(i => later != null && i < later.Count && later[i])
            .ThenBy(i => nearOnly != null && i < nearOnly.Count && nearOnly[i])
            .ThenBy(i => i).ToArray())
        {
            var (x, y, width, height) = labels[i];
            var guide = new LabelBox(x + offsetX, y + offsetY, width, height);
            LabelPlacement placement;
            var fit = Find(guide, gap, placed, blocked, bounds, shelf,
                nearOnly != null && i < nearOnly.Count && nearOnly[i]);
            // Moved is true only when the box found differs from the offset anchor box.
            if (fit is { } box) placement = new LabelPlacement(x, y, box, box != guide, false);
            else
            {
                var shortWidth = shortWidths != null && i < shortWidths.Count ? shortWidths[i] : 0;
                LabelBox? trim = null;
                // The shorter width is tried only after the full width fails; a result from it is
                // marked both moved and trimmed.
                if (shortWidth > 0)
                {
                    var shortBox = guide;
                    shortBox.Width = shortWidth;
                    if (Find(shortBox, gap, placed, blocked, bounds, shelf,
                        nearOnly != null && i < nearOnly.Count && nearOnly[i]) is { } shortFit) trim = shortFit;
                }
                // When neither width fits, the label keeps its anchor box with the extra flag set.
                // It is still added to placed, but Find skips placements whose Hidden is set.
                placement = trim is { } fitBox
                    ? new LabelPlacement(x, y, fitBox, true, true)
                    : new LabelPlacement(x, y, guide, false, false, true);
            }
            placed.Add(placement);
            result[i] = placement;
        }
        return result;
    }

    static LabelBox? Find(LabelBox first, double gap, List<LabelPlacement> placed,
        IReadOnlyList<LabelBox> blocked, LabelBox? bounds, bool shelf, bool nearOnly)
    {
        // Other placed labels must stay the gap apart, while obstacles only need to not overlap.
        bool Fits(LabelBox box) => RoofLabelLayout.Fits(box, bounds)
            && !placed.Any(other => !other.Hidden && other.Box.Overlaps(box, gap))
            && !blocked.Any(other => other.Overlaps(box, 0));
        if (nearOnly)
            return Fits(first) ? first : null;
        // Each candidate shifts by whole label widths or heights plus the gap. Column 1, row -1
        // moves the box one width plus gap along X and one height plus gap back along Y.
        foreach (var (column, row) in Candidates(bounds == null ? MaxRings : NearRings))
        {
            var box = first;
            box.Left = first.Left + column * (first.Width + gap);
            box.Top = first.Top + row * (first.Height + gap);
            if (Fits(box)) return box;
        }
        if (bounds.HasValue && !shelf) return null;
        // The scan tries tops in ascending order, and lefts in ascending order within each top.
        // Candidates are every half height from the bounds' edge, plus the positions just past
        // each visible label and each obstacle.
        if (bounds is { } area)
        {
            // The floor keeps the step positive, so the loop in Steps ends even for a zero-height
            // label.
            var step = Math.Max(1e-6, first.Height / 2);
            foreach (var top in Steps(area.Top, area.Bottom - first.Height, step)
                .Concat(placed.Where(other => !other.Hidden).Select(other => other.Box.Bottom + gap))
                .Concat(blocked.Select(other => other.Bottom + 1e-6))
                .Where(top => top >= area.Top && top + first.Height <= area.Bottom + 1e-9)
                .Distinct()
                .OrderBy(top => top).ToArray())
            foreach (var left in Steps(area.Left, area.Right - first.Width, step)
                .Concat(placed.Where(other => !other.Hidden).Select(other => other.Box.Right + gap))
                .Concat(blocked.Select(other => other.Right + 1e-6))
                .Where(left => left >= area.Left && left + first.Width <= area.Right + 1e-9)
                .OrderBy(left => left))
            {
                var box = first;
                box.Left = left;
                box.Top = top;
                if (Fits(box)) return box;
            }
            return null;
        }
        // Without a declared bounds the caller gives no vertical ceiling, so the row may drop
        // past the ring budget until it passes every placed label and blocker.
        var bottom = placed.Where(other => !other.Hidden).Select(other => other.Box.Bottom)
            .Concat(blocked.Select(other => other.Bottom))
            .DefaultIfEmpty(first.Top).Max();
        // Guide top 2, visible bottoms 5 and 7, gap 0.5 gives top 7.5. Here the shelf flag is
        // ignored.
        var shelfBox = first;
        shelfBox.Top = Math.Max(first.Top, bottom + gap);
        return shelfBox;
    }

    /// <summary>
    /// The 1e-9 tolerance accepts boxes that touch the bounds after rounding.
    /// </summary>
    static bool Fits(LabelBox box, LabelBox? bounds)
        => bounds is not { } area || (box.Left >= area.Left - 1e-9 && box.Top >= area.Top - 1e-9
            && box.Right <= area.Right + 1e-9 && box.Bottom <= area.Bottom + 1e-9);

    static IEnumerable<double> Steps(double from, double to, double step)
    {
        for (var value = from; value <= to + 1e-9; value += step) yield return value;
    }

    /// <summary>Origin first, then ring by ring: inner columns before outer, inner rows before outer,
    /// non-negative rows before negative ones, then non-negative columns before negative ones.</summary>
    static IEnumerable<(int Column, int Row)> Candidates(int rings)
    {
        // In ring 1 the order is (0,1), (0,-1), (1,0), (-1,0), (1,1), (-1,1), (1,-1), (-1,-1).
        yield return (0, 0);
        for (var ring = 1; ring <= rings; ring++)
        {
            var cells = new List<(int Column, int Row)>();
            for (var row = -ring; row <= ring; row++)
            for (var column = -ring; column <= ring; column++)
            {
                if (Math.Max(Math.Abs(column), Math.Abs(row)) == ring) cells.Add((column, row));
            }
            foreach (var cell in cells.OrderBy(cell => Math.Abs(cell.Column))
                .ThenBy(cell => Math.Abs(cell.Row))
                .ThenBy(cell => cell.Row < 0).ThenBy(cell => cell.Column < 0)) yield return cell;
        }
    }
}
