/*
 * Plans the layout for stitching a square grid of photos into one image, with each photo placed by
 * its centre. Offsets gives each tile's east and north offset from the grid centre, in row-major
 * order from the north-west corner. Plan expects the captured frames in that same order. It turns
 * each frame's origin into pixel offsets from the first frame, rejects grids whose neighbours
 * leave gaps, and cuts the largest square about the frames' mean centre that fits inside the area
 * all edge tiles cover. NearUtmZoneBoundary is a separate check on whether a centre lies close to
 * a six-degree zone edge.
 */
namespace SybeRa.Core;

/// <summary>複数枚の写真を 1 枚に並べる計算。写真の中心を配置点に使う。</summary>
public static class MosaicLayout
{
    /// <summary>UTM 帯の境界からの既定の余裕距離（m）。</summary>
    public const double MinZoneBoundaryMarginM = 400.0;

    // 赤道での経度 1 度あたりの長さ（m）。
    private const double MetersPerDegreeAtEquator = 111320.0;

    /// <summary>中心が UTM 帯の境界に近いかを判定する。</summary>
    public static bool NearUtmZoneBoundary(LatLng center, double marginM = MinZoneBoundaryMarginM)
    {
        // Round(lng / 6) * 6 is the nearest multiple of 6 degrees, and the east-west gap to it is
        // scaled by cos(lat). For example, lng 138.1 at lat 35 gives 0.1 × 111320 × 0.819 ≈ 9119
        // m, which is not near at the 400 m margin, while lng 138.0 gives 0 m.
        var meridianM = System.Math.Abs(center.Lng - System.Math.Round(center.Lng / 6.0) * 6.0)
            * MetersPerDegreeAtEquator * System.Math.Cos(center.Lat * System.Math.PI / 180.0);
        return meridianM < marginM;
    }

    /// <summary>枚数・距離から各枚の中心オフセットを決める。端を含めて等間隔で並ぶ。</summary>
    public static IReadOnlyList<TileOffset> Offsets(int tiles, double stepM)
    {
        if (tiles < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(tiles), tiles, "つなぐ枚数は 2 × 2 以上です。");
        }

        // Written as !(stepM > 0) so that NaN is rejected along with zero and negative steps.
        if (!(stepM > 0) || double.IsInfinity(stepM))
        {
            throw new ArgumentOutOfRangeException(nameof(stepM), stepM, "写真の中心の間は 0 より大きい有限の値です。");
        }

        var result = new TileOffset[tiles * tiles];
        // Half is the index of the middle column or row, which may be fractional, so offsets are
        // symmetric about the centre. With tiles = 3 and stepM = 100, row 0 col 0 is (-100, +100)
        // and row 2 col 2 is (+100, -100): east grows with col and north shrinks with row.
        var half = (tiles - 1) / 2.0;
        for (var row = 0; row < tiles; row++)
        {
            for (var col = 0; col < tiles; col++)
            {
                result[row * tiles + col] = new TileOffset((col - half) * stepM + 0, (half - row) * stepM + 0);
            }
        }

        return result;
    }

    /// <summary>範囲の記録から各枚の中心オフセットを決める。</summary>
    public static IReadOnlyList<TileOffset> Offsets(SolarRange range) => Offsets(range.Tiles, range.TileStepM);

    /// <summary>各枚の貼り付け位置と、全枚の重なる範囲に収まる正方形の大きさを決める。</summary>
    public static MosaicPlan Plan(IReadOnlyList<TileFrame> frames, int tiles, double pixelSizeM, int targetEdgePx)
    {
        // Frames must be exactly tiles × tiles, indexed row * tiles + col with row 0 at the north,
        // matching the order Offsets produces.
        if (frames.Count != tiles * tiles)
        {
            throw new InvalidOperationException("つなぐ写真の枚数が足りません。");
        }

        // The negated comparison also rejects a NaN pixel size.
        if (!(pixelSizeM > 0) || targetEdgePx < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelSizeM));
        }

        var anchor = frames[0];
        var left = new int[frames.Count];
        var top = new int[frames.Count];

        for (var index = 0; index < frames.Count; index++)
        {
            // Pixel offsets are measured from frame 0's origin; x grows eastward, and y grows
            // southward because northing falls down the image. For example, a frame 50 m east of
            // the anchor at 0.5 m per pixel gets left = 100.
            left[index] = (int)System.Math.Round((frames[index].OriginEastingM - anchor.OriginEastingM) / pixelSizeM);
            top[index] = (int)System.Math.Round((anchor.OriginNorthingM - frames[index].OriginNorthingM) / pixelSizeM);
        }

        // 隣り合う枚の間に隙間があれば、別の地図につながずに止める。
        var stitchedLeft = int.MinValue;
        var stitchedTop = int.MinValue;
        var stitchedRight = int.MaxValue;
        var stitchedBottom = int.MaxValue;
        // Besides checking gaps, this pass builds the box covered on every side: the innermost
        // left edge of column 0, right edge of the last column, top of row 0 and bottom of the
        // last row.
        for (var row = 0; row < tiles; row++)
        {
            for (var col = 0; col < tiles; col++)
            {
                var index = row * tiles + col;
                var right = left[index] + frames[index].WidthPx;
                var bottom = top[index] + frames[index].HeightPx;
                if (col == 0)
                {
                    stitchedLeft = System.Math.Max(stitchedLeft, left[index]);
                }

                if (col == tiles - 1)
                {
                    stitchedRight = System.Math.Min(stitchedRight, right);
                }

                if (row == 0)
                {
                    stitchedTop = System.Math.Max(stitchedTop, top[index]);
                }

                if (row == tiles - 1)
                {
                    stitchedBottom = System.Math.Min(stitchedBottom, bottom);
                }

                // Only the right and lower neighbours are checked, and edges that exactly touch
                // (right == next left) count as joined.
                if (col + 1 < tiles && right < left[index + 1])
                {
                    throw new InvalidOperationException(UiText.Get("MosaicLayout.Gaps", Language.Japanese));
                }

                if (row + 1 < tiles && bottom < top[index + tiles])
                {
                    throw new InvalidOperationException(UiText.Get("MosaicLayout.Gaps", Language.Japanese));
                }
            }
        }

        // The centre is the mean of all tile centres in pixels, not the centre of the covered box.
        var centerEastingPx = Enumerable.Range(0, frames.Count).Average(i => left[i] + frames[i].WidthPx / 2.0);
        var centerNorthingPx = Enumerable.Range(0, frames.Count).Average(i => top[i] + frames[i].HeightPx / 2.0);
        // This is the smallest distance from the centre to any side of the covered box, so a
        // square of twice that size about the centre stays inside it. For example, a centre at x
        // 500 in a box from 100 to 850 gives 350 on that axis.
        var availablePx = System.Math.Min(
            System.Math.Min(centerEastingPx - stitchedLeft, stitchedRight - centerEastingPx),
            System.Math.Min(centerNorthingPx - stitchedTop, stitchedBottom - centerNorthingPx));
        // The edge is capped at targetEdgePx. Available 350 gives floor(700) = 700, and a target
        // of 600 then yields 600.
        var edgePx = System.Math.Min(targetEdgePx, (int)System.Math.Floor(availablePx * 2));

        // A centre outside the covered box makes availablePx negative, so the edge falls below 1
        // and planning stops here.
        if (edgePx < 1)
        {
            throw new InvalidOperationException(UiText.Get("MosaicLayout.Order", Language.Japanese));
        }

        // The square's top-left corner, rounded to whole pixels. Centre 500 with edge 600 gives
        // 200.
        var originLeftPx = (int)System.Math.Round(centerEastingPx - edgePx / 2.0);
        var originTopPx = (int)System.Math.Round(centerNorthingPx - edgePx / 2.0);
        var placements = new TilePlacement[frames.Count];

        for (var index = 0; index < frames.Count; index++)
        {
            // Placements are relative to the square, so they can be negative. A tile whose left is
            // 0 is pasted at -200 when originLeftPx is 200.
            placements[index] = new TilePlacement(left[index] - originLeftPx, top[index] - originTopPx);
        }

        return new MosaicPlan(edgePx, edgePx, placements);
    }
}

/// <summary>全体の大きさと、各枚の全体に対する貼り付け左上座標。</summary>
public sealed record MosaicPlan(int WidthPx, int HeightPx, IReadOnlyList<TilePlacement> Placements);
