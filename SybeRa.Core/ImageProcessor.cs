/*
 * Turns encoded photo bytes into a rotated, cropped PNG or JPEG. Plan chooses the output size and
 * one of three modes from the photo size, heading, optional crop frame and coverage. RotateAndCrop
 * decodes the photo, enforces size limits, and draws it through the plan's transform with GDI+,
 * clipped to the coverage rectangles. Encode then writes the bytes, flattening alpha onto white
 * for JPEG. Holes maps uncovered cells through SourceToOutput into output rectangles stored on the
 * plan, which travels with the result in ProcessedImage.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SybeRa.Core;

/// <summary>
/// 処理済み画像の結果。
/// </summary>
/// <param name="HasTransparency">
/// 切り取りまたは回転後も、画像に透過領域が残るか。
/// </param>
public sealed record ProcessedImage(byte[] Bytes, int WidthPx, int HeightPx,
    ImageFileFormat Format = ImageFileFormat.Png, bool HasTransparency = false)
{
    /// <summary>
    /// RotateAndCrop sets this so that callers can map output pixels back to the photo with
    /// OutputToSource.
    /// </summary>
    public ImageProcessingPlan? Plan { get; init; }

    /// <summary>保存済み <see cref="Bytes"/> に合わせた拡張子（ドット付き）。</summary>
    public string Extension => ImageProcessor.ExtensionOf(Format);
}

/// <summary>出力画像が安全なサイズ上限を超えた場合の検証失敗。</summary>
public sealed class ImageTooLargeException(Exception inner)
    : Exception(DefaultMessage, inner)
{
    /// <summary>
    /// The message is always looked up in Japanese, whatever language the rest of the interface
    /// uses.
    /// </summary>
    public static string DefaultMessage
        => UiText.Get("ImageProcessor.Text001", Language.Japanese);
}

/// <summary>
/// 写真を向きに合わせて回し、貼る範囲で切り取って画像ファイルにする。
/// 貼る範囲は画像中心を原点とした、回した後の画素で表す(<see cref="CropFrame"/>)。
/// </summary>
public static class ImageProcessor
{
    /// <summary>書き出す画像の画素数の上限。32 bit の画素で 1 GiB になる。</summary>
    public const long MaxOutputPixels = 1L << 28;

    /// <summary>書き出す画像の一辺の上限(JPEG で書ける長さ)。</summary>
    public const int MaxOutputSidePx = 65500;

    const long JpegQuality = 85;
    /// <summary>
    /// A normalized heading below this counts as upright, which allows the exact pixel-crop path.
    /// </summary>
    const double AngleToleranceDeg = 1e-9;
    /// <summary>
    /// A frame edge within this distance of an integer counts as pixel-aligned. Holes uses the same
    /// tolerance so that rounding noise does not widen a rectangle by a whole pixel.
    /// </summary>
    const double PixelTolerance = 1e-6;

    /// <summary>
    /// This is the standard 8-byte PNG file signature that IsPng compares against.
    /// </summary>
    static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// 写真の大きさ・向き・貼る範囲から、書き出す画像の大きさと写し方を決める。
    /// 範囲なしで向きが 0 なら写真そのまま(全体の切り抜き)、範囲なしで回すときは写真と同じ大きさの中で回す。
    /// 向きが 0 で範囲が画素の境に揃って写真の内側にあれば、ただの切り抜きにする。
    /// </summary>
    public static ImageProcessingPlan Plan(int widthPx, int heightPx, double headingDeg,
        CropFrame? frame, IReadOnlyList<PixelRect>? coverage)
    {
        // An empty photo is rejected before any size or centre is derived from it.
        if (widthPx < 1 || heightPx < 1)
            throw new ArgumentOutOfRangeException(nameof(widthPx), $"{widthPx} × {heightPx} 画素");
        if (!double.IsFinite(headingDeg))
            throw new ArgumentOutOfRangeException(nameof(headingDeg));

        // Normalizing first lets headings such as 360 or -720 count as upright.
        var heading = ImageGeometry.NormalizeHeadingDeg(headingDeg);
        var upright = Math.Abs(heading) < AngleToleranceDeg;
        // Without a frame, the frame built from the photo size stands in for both the coverage
        // check and the hole search.
        var area = frame ?? CropFrame.Centered(widthPx, heightPx);
        var covers = area.CoversOnlyPhoto(widthPx, heightPx, heading, coverage);

        ImageProcessingPlan plan;
        if (frame is null)
        {
            // With no frame, an upright photo is copied whole at offset 0. A turned photo is
            // rotated about its centre into a canvas of the same size, so its corners fall outside
            // the canvas and its edges leave empty triangles.
            plan = upright
                ? new(ImageProcessingMode.PixelCrop, widthPx, heightPx)
                : Turned(ImageProcessingMode.Square, widthPx, heightPx, area, widthPx, heightPx, heading);
        }
        else if (upright && PixelAligned(area, widthPx, heightPx) is var (cropX, cropY))
        {
            // An upright, aligned frame inside the photo needs no resampling, only an integer
            // offset.
            plan = new(ImageProcessingMode.PixelCrop, area.WidthPx, area.HeightPx, cropX, cropY);
        }
        else
        {
            // Every other case, whether rotated, off the pixel grid or partly outside the photo,
            // goes through the general rotate-and-translate mapping.
            plan = Turned(ImageProcessingMode.WorldFrame, area.WidthPx, area.HeightPx, area, widthPx, heightPx, heading);
        }

        // Holes needs the finished transform, so the plan is built first and then rebuilt
        // immutably with the coverage flag and holes attached.
        var holes = coverage is null ? null : Holes(plan, area, widthPx, heightPx, heading, coverage);
        return new(plan.Mode, plan.Width, plan.Height, plan.CropX, plan.CropY, plan.Angle,
            plan.TargetX, plan.TargetY, plan.SourceX, plan.SourceY, covers, holes);
    }

    /// <summary>
    /// 写真を回して貼る範囲で切り取り、指定の形式で書き出す。
    /// 写真のない所(範囲が写真の外に出た所と、<paramref name="coverage"/> の外)は透明にする。
    /// JPEG は透明を持てないので白で埋める。
    /// </summary>
    /// <exception cref="ImageTooLargeException">書き出す画像が上限を超えるとき。</exception>
    public static ProcessedImage RotateAndCrop(byte[] imageBytes, double headingDeg, ImageFileFormat format,
        CropFrame? frame, IReadOnlyList<PixelRect>? coverage)
    {
        // GDI+ needs the stream to stay open for the Bitmap's lifetime. The using declarations
        // dispose the photo before the stream.
        using var stream = new MemoryStream(imageBytes, false);
        using var photo = new Bitmap(stream);
        var plan = Plan(photo.Width, photo.Height, headingDeg, frame, coverage);
        // The limits are checked before allocation. The long cast keeps, say, 70000×70000 from
        // overflowing int.
        if ((long)plan.Width * plan.Height > MaxOutputPixels || Math.Max(plan.Width, plan.Height) > MaxOutputSidePx)
            throw new ImageTooLargeException(new ArgumentOutOfRangeException(nameof(frame),
                $"{plan.Width} × {plan.Height} 画素"));

        Bitmap output;
        try
        {
            // The ARGB format lets areas that draw nothing stay transparent.
            output = new Bitmap(plan.Width, plan.Height, PixelFormat.Format32bppArgb);
        }
        catch (Exception exception) when (exception is ArgumentException or OutOfMemoryException)
        {
            // GDI+ は確保できない大きさを「引数が正しくない」として返す
            throw new ImageTooLargeException(exception);
        }

        using (output)
        {
            using (var graphics = Graphics.FromImage(output))
            {
                graphics.Clear(Color.Transparent);
                // Half offset puts pixel centres at half coordinates, so integer translations copy
                // pixels exactly.
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                if (plan.Mode is ImageProcessingMode.Square or ImageProcessingMode.WorldFrame)
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // 描く点 = Target + 回転(Angle)·(写真の点 + Source)。後に足した変換から先に効く
                    graphics.TranslateTransform(plan.TargetX, plan.TargetY);
                    graphics.RotateTransform(plan.Angle);
                    graphics.TranslateTransform(plan.SourceX, plan.SourceY);
                }
                else
                {
                    // A pixel crop is a whole-pixel shift, so nearest neighbour copies the values
                    // unchanged.
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.TranslateTransform(-plan.CropX, -plan.CropY);
                }

                // 覆っている範囲は写真の画素で与えられるので、変換を決めたあとに切り抜きを置く
                if (coverage is not null)
                {
                    using var covered = PhotoCanvas.UnionRegion(coverage, 0, 0);
                    // Replace discards any earlier clip. The region is in photo pixels at zero
                    // offset, matching the coordinates passed to DrawImage.
                    graphics.SetClip(covered, CombineMode.Replace);
                }

                // 写真の縁の画素を外の透明と混ぜないよう、縁は折り返して補間する
                using var attributes = new ImageAttributes();
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(photo, new Rectangle(0, 0, photo.Width, photo.Height),
                    0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel, attributes);
            }

            // A JPEG is flattened onto white, so only a PNG that is not fully photo-covered
            // reports transparency.
            var transparent = format == ImageFileFormat.Png && !plan.CoversOnlyPhoto;
            return new ProcessedImage(Encode(output, format), plan.Width, plan.Height, format, transparent)
            {
                Plan = plan,
            };
        }
    }

    /// <summary>画像を PNG か JPEG のバイト列にする。JPEG では透明な所を白で埋める。</summary>
    public static byte[] Encode(Bitmap bitmap, ImageFileFormat format)
    {
        using var stream = new MemoryStream();
        switch (format)
        {
            case ImageFileFormat.Png:
                bitmap.Save(stream, ImageFormat.Png);
                break;
            case ImageFileFormat.Jpeg:
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                    // Single throws if the system lists no JPEG encoder, or more than one.
                    var codec = ImageCodecInfo.GetImageEncoders().Single(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    // Bitmaps with an alpha channel, including every output of RotateAndCrop, are
                    // composited onto white first, so transparent pixels become white.
                    if (Image.IsAlphaPixelFormat(bitmap.PixelFormat))
                    {
                        using var flat = OnWhite(bitmap);
                        flat.Save(stream, codec, parameters);
                    }
                    else
                    {
                        bitmap.Save(stream, codec, parameters);
                    }
                }
                break;
            default:
                // Only PNG and JPEG are supported, and any other value throws.
                throw new ArgumentOutOfRangeException(nameof(format), format, null);
        }
        return stream.ToArray();
    }

    /// <summary>合成した画像を、画素を損なわない画像ファイル(PNG)にする。</summary>
    public static byte[] EncodeBitmapFile(Bitmap bitmap) => Encode(bitmap, ImageFileFormat.Png);

    /// <summary>保存する画像ファイルの拡張子(ドット付き)。</summary>
    public static string ExtensionOf(ImageFileFormat format) => format switch
    {
        ImageFileFormat.Png => ".png",
        ImageFileFormat.Jpeg => ".jpg",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };

    /// <summary>PNG の印(先頭 8 バイト)で始まるか。</summary>
    public static bool IsPng(byte[] bytes)
        => bytes is { Length: >= 8 } && bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature);

    /// <summary>
    /// 取得範囲ごとの既定の形式。つないだ写真は大きいので JPEG、1 枚なら透明を残せる PNG。
    /// </summary>
    public static ImageFileFormat DefaultFormatFor(SolarRange range)
        => range.IsMosaic ? ImageFileFormat.Jpeg : ImageFileFormat.Png;

    /// <summary>
    /// 回して写す計画。貼る範囲の点 (x, y) が出力の (x - Left, y - Top) に来て、
    /// 写真では中心から <see cref="CropFrame.CoversOnlyPhoto(int, int, double)"/> と同じ回転をした所に当たる。
    /// </summary>
    static ImageProcessingPlan Turned(ImageProcessingMode mode, int width, int height, CropFrame area,
        int photoWidthPx, int photoHeightPx, double headingDeg)
        => new(mode, width, height, angle: (float)-headingDeg,
            targetX: (float)-area.Left, targetY: (float)-area.Top,
            sourceX: (float)(-photoWidthPx / 2.0), sourceY: (float)(-photoHeightPx / 2.0));

    /// <summary>範囲が写真の画素の境に揃い、写真の内側にあるなら、その左上の画素。</summary>
    static (int X, int Y)? PixelAligned(CropFrame area, int photoWidthPx, int photoHeightPx)
    {
        // The frame is expressed relative to the photo centre, so half the photo size is added.
        // Example: a 100-pixel-wide photo with Left = -30 gives column 20.
        var left = area.Left + photoWidthPx / 2.0;
        var top = area.Top + photoHeightPx / 2.0;
        int x = (int)Math.Round(left), y = (int)Math.Round(top);
        // A fractional offset beyond the tolerance would need resampling, so it rules out a plain
        // crop.
        if (Math.Abs(left - x) > PixelTolerance || Math.Abs(top - y) > PixelTolerance)
            return null;
        // The whole frame must lie within the photo. Otherwise the crop would read outside it and
        // could not be a plain copy.
        if (x < 0 || y < 0 || x + area.WidthPx > photoWidthPx || y + area.HeightPx > photoHeightPx)
            return null;
        return (x, y);
    }

    /// <summary>
    /// 写真の内側なのに覆われていない所(継ぎ目の欠けなど)を、出力の画素の矩形で返す。
    /// 回したときは、欠けを囲む矩形になる。
    /// </summary>
    static IReadOnlyList<PixelRect> Holes(ImageProcessingPlan plan, CropFrame area,
        int photoWidthPx, int photoHeightPx, double headingDeg, IReadOnlyList<PixelRect> coverage)
    {
        // The frame outline is taken in photo pixels, and the photo rectangle is split into cells
        // that the coverage does not reach.
        var polygon = FrameCoverage.FramePolygon(area, photoWidthPx, photoHeightPx, headingDeg);
        var cells = FrameCoverage.UncoveredCells(polygon, coverage,
            [0.0, photoWidthPx], [0.0, photoHeightPx]);
        var output = new PixelRect(0, 0, plan.Width, plan.Height);
        var holes = new List<PixelRect>();
        foreach (var cell in cells)
        {
            // Only gaps inside the photo count. Anything outside the photo is already blank,
            // because nothing is drawn there.
            if (cell.X0 < 0 || cell.Y0 < 0 || cell.X1 > photoWidthPx || cell.Y1 > photoHeightPx)
                continue;
            // Under rotation a cell becomes a tilted quadrilateral, so all four corners are mapped
            // and boxed.
            var corners = new[]
            {
                SourceToOutput(plan, cell.X0, cell.Y0), SourceToOutput(plan, cell.X1, cell.Y0),
                SourceToOutput(plan, cell.X0, cell.Y1), SourceToOutput(plan, cell.X1, cell.Y1),
            };
            // The tolerance stops a corner at 5.0000001 from flooring or ceiling the box one pixel
            // outward.
            var left = (int)Math.Floor(corners.Min(p => p.X) + PixelTolerance);
            var top = (int)Math.Floor(corners.Min(p => p.Y) + PixelTolerance);
            var right = (int)Math.Ceiling(corners.Max(p => p.X) - PixelTolerance);
            var bottom = (int)Math.Ceiling(corners.Max(p => p.Y) - PixelTolerance);
            // The box is clipped to the output, and parts that fall entirely outside are dropped
            // as empty.
            var hole = new PixelRect(left, top, right - left, bottom - top).Intersect(output);
            if (!hole.IsEmpty)
                holes.Add(hole);
        }
        return holes;
    }

    /// <summary><see cref="ImageProcessingPlan.OutputToSource"/> の逆。</summary>
    static (double X, double Y) SourceToOutput(ImageProcessingPlan plan, double x, double y)
    {
        if (plan.Mode == ImageProcessingMode.PixelCrop)
            return (x - plan.CropX, y - plan.CropY);
        double theta = plan.Angle * Math.PI / 180.0;
        double c = Math.Cos(theta);
        double s = Math.Sin(theta);
        // The source offset is added, then the point is rotated by Angle and the target offset is
        // added, in the same order as the Graphics transform built in RotateAndCrop.
        x += plan.SourceX;
        y += plan.SourceY;
        return (plan.TargetX + x * c - y * s, plan.TargetY + x * s + y * c);
    }

    /// <summary>
    /// Returns a new bitmap that the caller must dispose.
    /// </summary>
    static Bitmap OnWhite(Bitmap bitmap)
    {
        // A 24-bit format has no alpha, so the encoder receives only opaque pixels.
        var flat = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(flat);
        graphics.Clear(Color.White);
        // Drawing at the same size with nearest neighbour keeps each pixel. Only its alpha is
        // blended against the white background.
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel);
        return flat;
    }
}
