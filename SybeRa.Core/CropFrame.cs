/*
 * Holds a rectangle in a plane centred on the image, measured against the image's bounding box
 * after rotation by the heading. Full and Centered build starting frames. MoveEdges drags edges
 * under size and bounds limits. FitsWithin, CoversOnlyPhoto and HitGrip test a frame or a pointer
 * without changing it. Every edit returns a new record, so callers replace their frame. Creating,
 * moving and fitting all take their bounds from RotatedBoundsPx.
 */
using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// 利用者が指定する貼る範囲。画像中心を原点とした、光学補正後の画像座標で表す。
/// </summary>
public sealed record CropFrame(double Left, double Top, double Right, double Bottom)
{
    /// <summary>
    /// 指定できる範囲の最小の辺の長さ(画素)。
    /// これより小さい範囲は、画像上の線が重なって選び分けができない
    /// </summary>
    public const double MinSidePx = 16;

    /// <summary>
    /// Absorbs floating-point drift. WidthPx and HeightPx add it before flooring, so a width of
    /// 99.9999999 yields 100 rather than 99. CoversOnlyPhoto widens the photo by it, so a corner
    /// lying exactly on an edge still counts as inside. The Max(1, …) in those properties also
    /// turns a zero or negative extent into 1 pixel.
    /// </summary>
    const double EdgeTolerancePx = 1e-6;

    /// <summary>貼る範囲(画素)</summary>
    public double Width => Right - Left;

    /// <summary>貼る範囲(画素)</summary>
    public double Height => Bottom - Top;

    /// <summary>書き出す画像の横持ち(画素)。1画素は整数なので下向きに丸める</summary>
    public int WidthPx => Math.Max(1, (int)Math.Floor(Width + EdgeTolerancePx));

    /// <summary>書き出す画像の縦持ち(画素)</summary>
    public int HeightPx => Math.Max(1, (int)Math.Floor(Height + EdgeTolerancePx));

    /// <summary>画像全体を覆う初期値</summary>
    public static CropFrame Full(int photoWidthPx, int photoHeightPx, double headingDeg)
    {
        var (width, height) = ImageGeometry.RotatedBoundsPx(photoWidthPx, photoHeightPx, headingDeg);
        return Centered(width, height);
    }

    /// <summary>中心を原点に置いた、指定した大きさの貼る範囲</summary>
    public static CropFrame Centered(double width, double height)
        => new(-width / 2, -height / 2, width / 2, height / 2);

    /// <summary>
    /// 指定したつかみの動かす辺だけを平行移動し、他の辺はそのまま残す。対する辺は動かさない。
    /// 各辺は画像の範囲(と余白)の内側に収め、最小の辺の長さを下回らないように制限する。
    /// </summary>
    /// <param name="marginPx">画像の外へ出すことを許す余白(画素)</param>
    public CropFrame MoveEdges(CropGrip grip, double dx, double dy,
        int photoWidthPx, int photoHeightPx, double headingDeg, double marginPx = 0)
    {
        // The limits come from the same rotated bounds that Full uses, widened on every side by
        // the margin; a negative margin is treated as zero.
        var (width, height) = ImageGeometry.RotatedBoundsPx(photoWidthPx, photoHeightPx, headingDeg);
        var halfWidth = width / 2 + Math.Max(0, marginPx);
        var halfHeight = height / 2 + Math.Max(0, marginPx);
        // The minimum side shrinks to the bounds when the image is smaller than MinSidePx, so a
        // tiny image can still be framed.
        var minWidth = Math.Min(MinSidePx, width);
        var minHeight = Math.Min(MinSidePx, height);

        var left = Left;
        var top = Top;
        var right = Right;
        var bottom = Bottom;

        // The Max keeps the upper limit from falling below the lower one, which Math.Clamp would
        // reject with an exception. Example: bounds width 200, no margin, so halfWidth is 100;
        // with Left -40 and Right 50, dragging dx = +80 gives 40, clamped to 50 - 16 = 34.
        if (grip is CropGrip.Left or CropGrip.TopLeft or CropGrip.BottomLeft)
            left = Math.Clamp(Left + dx, -halfWidth, Math.Max(-halfWidth, Right - minWidth));
        // Mirrors the left case: the lower limit is capped at halfWidth, and the right edge cannot
        // come closer than minWidth to the current left edge.
        if (grip is CropGrip.Right or CropGrip.TopRight or CropGrip.BottomRight)
            right = Math.Clamp(Right + dx, Math.Min(halfWidth, Left + minWidth), halfWidth);
        // Top and bottom are limited the same way with halfHeight and minHeight; a corner grip
        // moves one horizontal and one vertical edge.
        if (grip is CropGrip.Top or CropGrip.TopLeft or CropGrip.TopRight)
            top = Math.Clamp(Top + dy, -halfHeight, Math.Max(-halfHeight, Bottom - minHeight));
        if (grip is CropGrip.Bottom or CropGrip.BottomLeft or CropGrip.BottomRight)
            bottom = Math.Clamp(Bottom + dy, Math.Min(halfHeight, Top + minHeight), halfHeight);

        return new CropFrame(left, top, right, bottom);
    }

    /// <summary>画像の外へ出ていない範囲か</summary>
    public bool FitsWithin(int photoWidthPx, int photoHeightPx, double headingDeg,
        double marginPx = 0)
    {
        var (width, height) = ImageGeometry.RotatedBoundsPx(photoWidthPx, photoHeightPx, headingDeg);
        // One extra pixel of slack on each limit, and on the minimum sizes below, lets frames that
        // differ by rounding still pass.
        var halfWidth = width / 2 + Math.Max(0, marginPx) + 1;
        var halfHeight = height / 2 + Math.Max(0, marginPx) + 1;
        return double.IsFinite(Left) && double.IsFinite(Top) && double.IsFinite(Right) && double.IsFinite(Bottom)
            && Left >= -halfWidth && Right <= halfWidth
            && Top >= -halfHeight && Bottom <= halfHeight
            && Width >= Math.Min(MinSidePx, width) - 1
            && Height >= Math.Min(MinSidePx, height) - 1;
    }

    /// <summary>貼る範囲のすべてに実写の画像が重なっているか</summary>
    public bool CoversOnlyPhoto(int photoWidthPx, int photoHeightPx, double headingDeg)
    {
        // 目標の座標平面の中心から見た4隅を、回転前の画像の座標へ戻して判定する
        var radians = headingDeg * Math.PI / 180.0;
        // Each corner is rotated back by the heading into the unrotated photo's plane, where the
        // photo is an axis-aligned box around the origin. At heading 0, cosine 1 and sine 0 leave
        // the corner unchanged, so the test becomes a plain comparison with half the photo size.
        var cosine = Math.Cos(radians);
        var sine = Math.Sin(radians);
        var halfWidth = photoWidthPx / 2.0 + EdgeTolerancePx;
        var halfHeight = photoHeightPx / 2.0 + EdgeTolerancePx;
        // Testing only the corners is enough: both shapes are convex rectangles, so if all four
        // corners are inside, the whole frame is inside.
        foreach (var (x, y) in new[] { (Left, Top), (Right, Top), (Left, Bottom), (Right, Bottom) })
        {
            var sourceX = x * cosine - y * sine;
            var sourceY = x * sine + y * cosine;
            if (Math.Abs(sourceX) > halfWidth || Math.Abs(sourceY) > halfHeight)
                return false;
        }
        return true;
    }

    /// <summary>
    /// 実際に画像のある範囲を指定して判定する版。
    /// 貼る範囲の多角形のうち画像に覆われていない面積で判定する。
    /// 範囲の指定がなければ4隅だけで判定する。
    /// </summary>
    public bool CoversOnlyPhoto(int photoWidthPx, int photoHeightPx, double headingDeg,
        IReadOnlyList<PixelRect>? coverage)
    {
        // Without a coverage list, this falls back to the corner test against the full photo
        // rectangle.
        if (coverage is null)
            return CoversOnlyPhoto(photoWidthPx, photoHeightPx, headingDeg);
        // The frame becomes a polygon, and the area left uncovered by the coverage rectangles is
        // measured; a residue up to the planner's tolerance still counts as covered.
        var framePolygon = FrameCoverage.FramePolygon(this, photoWidthPx, photoHeightPx, headingDeg);
        return FrameCoverage.UncoveredArea(framePolygon, coverage) <= FillPlanner.CoverageTolerancePx2;
    }

    /// <summary>並行移動</summary>
    public CropFrame Offset(double dx, double dy)
        => new(Left + dx, Top + dy, Right + dx, Bottom + dy);

    /// <summary>
    /// 画面上の座標から、つかまれているつかみの場所を求める。
    /// 4隅以外に上・下・左・右の辺の中ほどもつかめる(8点ハンドル)
    /// </summary>
    public static CropGrip? HitGrip(double x, double y, double left, double top,
        double right, double bottom, double tolerance)
    {
        // 四角から離れすぎた点をつかまない
        int? Band(double value, double start, double end, double frame)
        {
            // The band reaches a distance of tolerance outside each edge; a point beyond it on
            // either axis gets no grip.
            if (value < start - frame || value > end + frame)
                return null;
            // The edge zone is at most a quarter of the side, so a middle band always remains.
            // With left 0, right 100 and tolerance 8, the zone is 8: x up to 8 gives -1, x from 92
            // gives 1, and anything between gives 0. With a width of 20, the zone shrinks to 5.
            var edge = Math.Max(0, Math.Min(frame, (end - start) / 4));
            return value <= start + edge ? -1 : value >= end - edge ? 1 : 0;
        }
        var horizontal = Band(x, left, right, tolerance);
        var vertical = Band(y, top, bottom, tolerance);
        if (horizontal is null || vertical is null)
            return null;
        // When both axes fall in the middle band, the point is inside the frame away from every
        // handle, which gives null.
        return (horizontal, vertical) switch
        {
            (-1, -1) => CropGrip.TopLeft,
            (1, -1) => CropGrip.TopRight,
            (-1, 1) => CropGrip.BottomLeft,
            (1, 1) => CropGrip.BottomRight,
            (-1, 0) => CropGrip.Left,
            (1, 0) => CropGrip.Right,
            (0, -1) => CropGrip.Top,
            (0, 1) => CropGrip.Bottom,
            _ => null,
        };
    }

    /// <summary>詳細表示・診断ログ用</summary>
    public override string ToString()
    {
        // Invariant culture keeps the decimal point the same on every locale; values show at most
        // one decimal place.
        return string.Create(CultureInfo.InvariantCulture, $"貼る範囲 左 {Left:0.#} 上 {Top:0.#} 右 {Right:0.#} 下 {Bottom:0.#}(画素)");
    }
}
