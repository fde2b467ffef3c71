/*
 * Makes, checks and assembles PNG previews whose long edge is at most LongEdgePx. Size derives the
 * preview size from the full photo size, and Create and IsValid both compare the PNG header
 * against the expected size before decoding. Compose lays out per-tile previews with MosaicLayout
 * and scales every placement down to the combined preview size. Decoding and drawing failures
 * listed in IsImageProblem give null or false rather than an exception.
 */
namespace SybeRa.Core;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>Plans, validates and composes the small preview of a download. Photo geometry remains the only source of its shape.</summary>
public static class PhotoThumbnails
{
    public const int LongEdgePx = 192;
    public const string FileName = "thumbnail.png";
    /// <summary>
    /// Upper bound on the size of a stored preview file, checked by IsValid.
    /// </summary>
    internal const int MaxFileBytes = 512 * 1024;

    public static (int Width, int Height) Size(int width, int height)
    {
        // Never enlarges. Example: 1000 by 500 gives factor 0.192 and a 192 by 96 preview, while
        // 100 by 50 stays as it is; each side is at least 1.
        var factor = Math.Min(1, (double)LongEdgePx / Math.Max(width, height));
        return (Math.Max(1, (int)Math.Round(width * factor)), Math.Max(1, (int)Math.Round(height * factor)));
    }

    public static byte[]? Create(byte[] png, int width, int height)
    {
        // The header must state the given size before decoding; the long product avoids int
        // overflow and caps input at 8192 squared pixels.
        if (!HeaderMatches(png, width, height) || (long)width * height > 8192L * 8192) return null;
        try
        {
            using var decoded = new MemoryStream(png, false);
            using var source = new Bitmap(decoded);
            var (thumbnailWidth, thumbnailHeight) = Size(width, height);
            // 32-bit ARGB keeps any transparency from the source.
            using var thumbnail = new Bitmap(thumbnailWidth, thumbnailHeight, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(thumbnail))
            {
                Configure(graphics);
                graphics.DrawImage(source, new Rectangle(0, 0, thumbnailWidth, thumbnailHeight));
            }
            return Encode(thumbnail);
        }
        catch (Exception exception) when (IsImageProblem(exception)) { return null; }
    }

    public static bool IsValid(byte[] png, int width, int height)
    {
        var (thumbnailWidth, thumbnailHeight) = Size(width, height);
        // The expected preview size is derived from the full photo size, so a preview made for
        // another size fails here.
        if (png is null || png.Length > MaxFileBytes || !HeaderMatches(png, thumbnailWidth, thumbnailHeight)) return false;
        try
        {
            using var decoded = new MemoryStream(png, false);
            using var image = new Bitmap(decoded);
            return image.Width == thumbnailWidth && image.Height == thumbnailHeight;
        }
        catch (Exception exception) when (IsImageProblem(exception)) { return false; }
    }

    public static byte[]? Compose(IReadOnlyList<byte[]> previews, IReadOnlyList<TileFrame> frames, int tiles, double pixelSizeM, int edgePixels,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Needs exactly tiles squared previews, one frame per preview, and at least one preview.
        if (previews.Count != frames.Count || previews.Count != tiles * tiles || previews.Count == 0) return null;
        try
        {
            // A single tile's preview is returned as is, without re-encoding.
            if (tiles == 1) return previews[0];
            var plan = MosaicLayout.Plan(frames, tiles, pixelSizeM, edgePixels);
            var (width, height) = Size(plan.WidthPx, plan.HeightPx);
            using var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(image))
            {
                Configure(graphics);
                for (var i = 0; i < previews.Count; i++)
                {
                    // Cancellation throws OperationCanceledException, which is not listed in
                    // IsImageProblem and therefore propagates to the caller.
                    cancellationToken.ThrowIfCancellationRequested();
                    using var decoded = new MemoryStream(previews[i], false);
                    using var tilePreview = new Bitmap(decoded);
                    var placement = plan.Placements[i];
                    // Placements and frame sizes are in full-resolution pixels and are scaled by
                    // the preview-to-plan ratio, so each tile preview is stretched to its share
                    // whatever its own size.
                    graphics.DrawImage(tilePreview, new RectangleF((float)placement.X * width / plan.WidthPx,
                        (float)placement.Y * height / plan.HeightPx, frames[i].WidthPx * (float)width / plan.WidthPx,
                        frames[i].HeightPx * (float)height / plan.HeightPx));
                }
            }
            return Encode(image);
        }
        catch (Exception exception) when (IsImageProblem(exception)) { return null; }
    }

    /// <summary>
    /// In PNG the first chunk type sits at bytes 12 to 15 and must be IHDR, followed by width and
    /// height as big-endian 32-bit integers.
    /// </summary>
    private static bool HeaderMatches(byte[] bytes, int width, int height) => width > 0 && height > 0 && bytes.Length >= 24 && ImageProcessor.IsPng(bytes)
        && bytes[12] == 'I' && bytes[13] == 'H' && bytes[14] == 'D' && bytes[15] == 'R'
        && BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)) == width && BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)) == height;

    private static void Configure(Graphics graphics)
    {
        // Bicubic filtering for the large downscale; SourceOver blends partly transparent pixels
        // over what is already drawn.
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.CompositingMode = CompositingMode.SourceOver;
    }

    private static byte[] Encode(Bitmap image)
    {
        using var output = new MemoryStream();
        image.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// These exception types are treated as bad image data; any other exception propagates.
    /// </summary>
    private static bool IsImageProblem(Exception exception) => exception is ArgumentException or IOException or ExternalException or OutOfMemoryException
        or InvalidOperationException or NotSupportedException;
}
