/*
 * Pure geometry for placing photos: heading normalization, pixel-to-millimetre conversion, the
 * square and bounding box of a rotated photo, heading between two points, and projection of a
 * clicked pixel to latitude and longitude. PickedLocation uses exact UTM arithmetic when the image
 * carries an origin and zone, and otherwise falls back to OffsetCenter's metres-per-degree
 * approximation around the image centre. ImageProcessingPlan is an immutable description of how
 * output pixels relate to photo pixels. Its OutputToSource undoes the same
 * translate-rotate-translate chain that the drawing code applies.
 */
using System;

namespace SybeRa.Core;

/// <summary>
/// 画像処理・配置計算の純計算群。副作用なしに保つ。
/// </summary>
public static class ImageGeometry
{
    /// <summary>
    /// 向きを -180° 以上 +180° 未満の範囲へ正規化する。
    /// </summary>
    public static double NormalizeHeadingDeg(double deg)
    {
        // The shift by 180 moves the range boundary to 0, but C# % keeps the sign of the dividend,
        // so negative input needs the correction on the next line. Example: -190 gives -10, then
        // 350, then 170. An input of +180 gives 0 and returns -180, keeping the upper end open.
        double n = (deg + 180.0) % 360.0;
        if (n < 0) n += 360.0;
        return n - 180.0;
    }

    /// <summary>ピクセル数をミリメートルへ換算する（pixelSize は m 前提）。</summary>
    public static double LengthMm(double pixels, double pixelSizeM) => pixels * pixelSizeM * 1000.0;

    /// <summary>
    /// 写真 <paramref name="widthPx"/>×<paramref name="heightPx"/> を
    /// <paramref name="headingDeg"/> 回したときに、余白なしで切り抜ける
    /// 正方形の一辺。
    /// <c>min(w, h) / (|cos θ| + |sin θ|)</c>。
    /// </summary>
    public static double InscribedSquareSidePx(int widthPx, int heightPx, double headingDeg)
    {
        // The absolute values make the result independent of the rotation's sign. Example: 100×60
        // at 45° gives 60 / (0.707 + 0.707) ≈ 42.4, while at 0° it gives 60.
        double theta = headingDeg * Math.PI / 180.0;
        return Math.Min(widthPx, heightPx)
            / (Math.Abs(Math.Cos(theta)) + Math.Abs(Math.Sin(theta)));
    }

    /// <summary>
    /// 写真 <paramref name="widthPx"/>×<paramref name="heightPx"/> を
    /// <paramref name="headingDeg"/> 回したときの、軸平行なバウンディング
    /// ボックスのサイズ。
    /// </summary>
    public static (double W, double H) RotatedBoundsPx(int widthPx, int heightPx, double headingDeg)
    {
        double theta = headingDeg * Math.PI / 180.0;
        // Using absolute values makes the box width and height non-negative in every quadrant. At
        // 90° the width and height simply swap.
        double c = Math.Abs(Math.Cos(theta)), s = Math.Abs(Math.Sin(theta));
        return (widthPx * c + heightPx * s, widthPx * s + heightPx * c);
    }

    /// <summary>二点を結ぶ方向の角度を算出する。</summary>
    public static double HeadingFromTwoPoints(double ax, double ay, double bx, double by)
        => Math.Atan2(by - ay, bx - ax) * 180.0 / Math.PI;

    /// <summary>北点の回転角（子午線収差角と向きの和）。</summary>
    public static double NorthArrowRotationDeg(double gridConvergenceDeg, double headingDeg)
        => gridConvergenceDeg + headingDeg;

    /// <summary>
    /// 画像上のクリック位置を地理座標へ投影する。原点と座標系が分かっている
    /// ときは UTM で直接計算、そうでないときは元画像中心からの幾何近似を使う。
    /// </summary>
    public static LatLng PickedLocation(
        FetchedImage image,
        double pixelX,
        double pixelY,
        int widthPx,
        int heightPx)
    {
        // UTM is used only when all three values are present. Pixel Y grows downward, so northing
        // subtracts it: with a 0.5 m pixel, pixel (10, 20) lands 5 m east and 10 m south of the
        // origin.
        if (image.OriginEastingM is double originEasting
            && image.OriginNorthingM is double originNorthing
            && image.UtmZone is int zone)
        {
            return Utm.ToLatLng(
                originEasting + pixelX * image.PixelSizeM,
                originNorthing - pixelY * image.PixelSizeM,
                zone);
        }
        // Without a UTM origin, the click is placed relative to the image centre, and the grid
        // convergence angle corrects the pixel axes.
        return OffsetCenter(
            image.Center,
            pixelX,
            pixelY,
            widthPx,
            heightPx,
            image.PixelSizeM,
            image.GridConvergenceDeg);
    }

    /// <summary>
    /// 画像中心を原点とする画素座標から、地図中心からの緯度・経度を返す。
    /// 画素の上方向は、真北から子午線収差角だけ回転して解釈する。
    /// </summary>
    public static LatLng OffsetCenter(
        LatLng center,
        double pixelX,
        double pixelY,
        int widthPx,
        int heightPx,
        double pixelSizeM,
        double gridConvergenceDeg)
    {
        // The offset from the image centre is converted to metres, and Y is negated so that up is
        // positive. Example: on a 200×200 image with a 1 m pixel, pixel (150, 50) gives xM = 50
        // and yM = 50.
        double xM = (pixelX - widthPx / 2.0) * pixelSizeM;
        double yM = -(pixelY - heightPx / 2.0) * pixelSizeM;
        double theta = gridConvergenceDeg * Math.PI / 180.0;
        // This rotates the pixel axes by the convergence angle into true east and north. At θ = 0
        // this leaves east = xM and north = yM.
        double eastM = xM * Math.Cos(theta) + yM * Math.Sin(theta);
        double northM = -xM * Math.Sin(theta) + yM * Math.Cos(theta);
        double latRad = center.Lat * Math.PI / 180.0;
        // 緯度 1 度・経度 1 度あたりの距離の標準的な近似式。
        double m1 = 111132.954
            - 559.822 * Math.Cos(2.0 * latRad)
            + 1.175 * Math.Cos(4.0 * latRad);
        // m2 shrinks with cos(latitude). At the equator m1 ≈ 110574 m and m2 ≈ 111319 m per
        // degree.
        double m2 = 111412.84 * Math.Cos(latRad)
            - 93.5 * Math.Cos(3.0 * latRad)
            + 0.118 * Math.Cos(5.0 * latRad);
        // The conversion is linear, so it holds only for offsets small enough that latitude barely
        // changes across the image.
        return new LatLng(center.Lat + northM / m1, center.Lng + eastM / m2);
    }
}

/// <summary>画像処理の結果を描画へ適用するための正規化済み変換。</summary>
public sealed class ImageProcessingPlan
{
    /// <summary>
    /// The constructor is internal, so plans come from ImageProcessor.Plan. The defaults describe
    /// an unrotated plan with zero offsets.
    /// </summary>
    internal ImageProcessingPlan(ImageProcessingMode mode,
        int width, int height, int cropX = 0, int cropY = 0, float angle = 0f,
        float targetX = 0f, float targetY = 0f, float sourceX = 0f, float sourceY = 0f,
        bool coversOnlyPhoto = true, System.Collections.Generic.IReadOnlyList<PixelRect>? holes = null)
    {
        Mode = mode;
        Width = width;
        Height = height;
        CropX = cropX;
        CropY = cropY;
        Angle = angle;
        TargetX = targetX;
        TargetY = targetY;
        SourceX = sourceX;
        SourceY = sourceY;
        CoversOnlyPhoto = coversOnlyPhoto;
        Holes = holes;
    }

    public ImageProcessingMode Mode { get; }
    public int Width { get; }
    public int Height { get; }
    public int CropX { get; }
    public int CropY { get; }
    /// <summary>
    /// This is in degrees, and it is the same angle passed to Graphics.RotateTransform when
    /// drawing.
    /// </summary>
    public float Angle { get; }
    public float TargetX { get; }
    public float TargetY { get; }
    public float SourceX { get; }
    public float SourceY { get; }

    /// <summary>
    /// 出力が写真の画素だけで作られていて、内部の空白が一切ない時 true。
    /// </summary>
    public bool CoversOnlyPhoto { get; }

    /// <summary>
    /// 回転切り取りで出力側に残った内部の空白矩形。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PixelRect>? Holes { get; }

    /// <summary>出力座標から原画素座標へ逆写像する。</summary>
    public (double SourceX, double SourceY) OutputToSource(double x, double y)
    {
        // None is the identity, and PixelCrop is a pure integer shift by the crop corner.
        if (Mode == ImageProcessingMode.None)
            return (x, y);
        if (Mode == ImageProcessingMode.PixelCrop)
            return (x + CropX, y + CropY);

        double theta = Angle * Math.PI / 180.0;
        double c = Math.Cos(theta);
        double s = Math.Sin(theta);
        // The target offset is removed first. Then the point is rotated by -Angle, using the
        // transpose of the forward matrix, and the source offset is subtracted. This is the exact
        // inverse of SourceToOutput.
        x -= TargetX;
        y -= TargetY;
        return (x * c + y * s - SourceX, -x * s + y * c - SourceY);
    }
}
