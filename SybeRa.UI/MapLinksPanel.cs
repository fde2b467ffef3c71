/*
 * Places map-destination buttons side by side in a row 31 units high with fixed gaps.
 * MeasureOverride records each child's natural width, and ArrangeOverride reuses that record to
 * pad or shrink the children to the final width, so an arrange must follow a measure over the same
 * children.
 */
using System.Windows;
using System.Windows.Controls;

namespace SybeRa;

/// <summary>地図の送り先ボタンを自然な長さのまま段落内へ収める。</summary>
public sealed class MapLinksPanel : Panel
{
    public const double Gap = 4;
    /// <summary>
    /// Natural widths from the last measure pass, indexed like InternalChildren.
    /// </summary>
    private double[] _widths = [];

    protected override Size MeasureOverride(Size availableSize)
    {
        _widths = new double[InternalChildren.Count];
        double total = 0;
        for (int index = 0; index < InternalChildren.Count; index++)
        {
            InternalChildren[index].Measure(new Size(double.PositiveInfinity, 31));
            _widths[index] = InternalChildren[index].DesiredSize.Width;
            total += _widths[index];
        }

        return new Size(total + Gap * Math.Max(0, InternalChildren.Count - 1), 31);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double natural = 0;
        foreach (double width in _widths)
            natural += width;
        double available = Math.Max(
            0, finalSize.Width - Gap * Math.Max(0, InternalChildren.Count - 1));
        // Take children 50 and 70 wide. A final width of 200 leaves 196, so each child gets 38
        // extra and ends up 88 and 108 wide. A final width of 64 leaves 60, so the scale is 0.5
        // and the widths become 25 and 35.
        double extra = InternalChildren.Count == 0
            ? 0 : Math.Max(0, available - natural) / InternalChildren.Count;
        double scale = natural <= 0 ? 0 : Math.Min(1, available / natural);
        double x = 0;
        for (int index = 0; index < InternalChildren.Count; index++)
        {
            double width = _widths[index] * scale + extra;
            InternalChildren[index].Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width + Gap;
        }
        return finalSize;
    }
}
