/*
 * Builds one raster from several photo layers placed at pixel offsets on a shared canvas, for use
 * by the mosaic merger. RequireSameGrid rejects pieces that cannot share such a canvas. Compose
 * then decodes each layer, draws it clipped to its coverage rectangles, and encodes the canvas.
 * With bleed on, it first computes the canvas area left uncovered by every layer's coverage, and
 * writes only there when repeating edges. WorstQuality and UnionRegion are helpers that the merger
 * also calls directly.
 */
namespace SybeRa.Core;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

/// <summary>Draws decoded aerial photos onto one canvas at their pixel positions. With bleed on, each photo's outer rows and columns are
/// repeated outward by <see cref="BleedPx"/> pixels, but only into canvas area that no layer covers.</summary>
internal static class PhotoCanvas
{
    /// <summary>
    /// Background used when bleed is on; canvas pixels that no layer and no bleed strip reaches
    /// keep this colour.
    /// </summary>
    public static readonly Color HoleColor = Color.FromArgb(32, 32, 32);

    /// <summary>How many pixels a photo's edge is repeated outward into uncovered canvas area.</summary>
    public const int BleedPx = 3;

    /// <summary>
    /// Ranked best to worst, so a larger index means worse quality; WorstQuality relies on this
    /// order.
    /// </summary>
    private static readonly string[] QualityOrder = ["HIGH", "MEDIUM", "BASE", "LOW"];

    /// <summary>The pieces of a mosaic must come from one source and layer, share a UTM zone and pixel size, and have known origins.</summary>
    public static void RequireSameGrid(IReadOnlyList<FetchedImage> photos, string advice)
    {
        // Exactly one (Source, Layer) pair must appear; an empty list gives zero pairs and is
        // rejected here as well.
        if (photos.Select(photo => (photo.Source, photo.Layer)).Distinct().Count() != 1)
            throw new MosaicException(UiText.Get("PhotoMerger.Text001"), false);
        // The remaining checks only need the geometry, so they are delegated to the metadata
        // overload.
        RequireSameGrid(photos.Select(photo => (photo.OriginEastingM, photo.OriginNorthingM, photo.UtmZone, photo.PixelSizeM)), advice);
    }

    public static void RequireSameGrid(IEnumerable<(double? OriginE, double? OriginN, int? Zone, double Pitch)> metadata,
        string advice)
    {
        // Materialised because the checks below enumerate the sequence several times.
        var items = metadata.ToArray();
        // A missing origin or zone makes pixel offsets impossible to compute; the caller's advice
        // text is appended to the message.
        if (items.Any(photo => photo.OriginE is null || photo.OriginN is null || photo.Zone is null))
            throw new MosaicException(UiText.Get("PhotoMerger.Text002") + advice, false);
        if (items.Select(photo => photo.Zone).Distinct().Count() != 1)
            throw new MosaicException(UiText.Get("PhotoMerger.Text003") + advice, false);
        // Safe to index because an empty list already failed the single-zone check above.
        var pixelSizeM = items[0].Pitch;
        // Relative tolerance: at a 0.5 m pitch, sizes may differ by up to 0.0000005 m.
        if (items.Any(photo => Math.Abs(photo.Pitch - pixelSizeM) > pixelSizeM * 1e-6))
            throw new MosaicException(UiText.Get("PhotoMerger.Text004"), false);
    }

    /// <summary>
    /// Returns the encoded canvas bytes; layers are drawn in list order, so later layers overwrite
    /// earlier ones where they overlap.
    /// </summary>
    public static byte[] Compose(int widthPx, int heightPx, IReadOnlyList<CanvasLayer> layers, bool bleed = false)
    {
        using var canvas = new Bitmap(widthPx, heightPx, PixelFormat.Format24bppRgb);
        // Computed before any drawing; it throws if any layer lacks coverage, so bleed requires
        // explicit coverage on every layer.
        using var outside = bleed ? OutsideRegion(widthPx, heightPx, layers) : null;
        using var graphics = Graphics.FromImage(canvas);
        if (bleed)
            graphics.Clear(HoleColor);
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Nearest-neighbour sampling with a half-pixel offset, so the one-pixel strips stretched
        // by Bleed are repeated rather than blended with neighbours.
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        // Copy replaces the pixel instead of blending it.
        graphics.CompositingMode = CompositingMode.SourceCopy;
        foreach (var layer in layers)
        {
            using var stream = new MemoryStream(layer.ImageBytes);
            using var photo = new Bitmap(stream);
            // Coverage is in photo coordinates and is shifted by the layer position; null coverage
            // draws the whole photo unclipped.
            using (var clip = layer.Coverage is null ? null : UnionRegion(layer.Coverage, layer.X, layer.Y))
            {
                if (clip is null) graphics.ResetClip();
                else graphics.Clip = clip;
                graphics.DrawImage(photo, new Rectangle(layer.X, layer.Y, photo.Width, photo.Height),
                    0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel);
            }
            if (outside is not null)
            {
                // Because the outside region excludes every layer's coverage, bleed from any layer
                // never overwrites pixels that a layer draws.
                graphics.Clip = outside;
                foreach (var rect in layer.Coverage ?? [new PixelRect(0, 0, photo.Width, photo.Height)])
                    Bleed(graphics, photo, rect, layer.X, layer.Y);
            }
            // Cleared so the next layer does not inherit this layer's clip.
            graphics.ResetClip();
        }
        return ImageProcessor.EncodeBitmapFile(canvas);
    }

    public static string WorstQuality(IReadOnlyList<FetchedImage> photos)
    {
        // Unknown quality strings give index -1; an empty list makes Max throw.
        var worst = photos.Max(photo => Array.IndexOf(QualityOrder, photo.ImageryQuality));
        // Example: HIGH and BASE give indices 0 and 2, so the result is BASE; if any value is
        // unknown, the first photo's quality is returned instead.
        return photos.All(photo => Array.IndexOf(QualityOrder, photo.ImageryQuality) >= 0) ? QualityOrder[worst] : photos[0].ImageryQuality;
    }

    public static Region UnionRegion(IEnumerable<PixelRect> rects, int x, int y)
    {
        // Starts empty, and each rectangle is shifted by (x, y) into canvas coordinates; the
        // caller owns and disposes the result.
        var region = new Region(Rectangle.Empty);
        foreach (var rect in rects)
            region.Union(new Rectangle(rect.X + x, rect.Y + y, rect.Width, rect.Height));
        return region;
    }

    private static Region OutsideRegion(int widthPx, int heightPx, IReadOnlyList<CanvasLayer> layers)
    {
        // Whole canvas minus the shifted coverage of every layer.
        var region = new Region(new Rectangle(0, 0, widthPx, heightPx));
        foreach (var layer in layers)
        {
            if (layer.Coverage is null)
                throw new InvalidOperationException(UiText.Get("PhotoMerger.Text005", Language.Japanese));
            using var areas = UnionRegion(layer.Coverage, layer.X, layer.Y);
            region.Exclude(areas);
        }
        return region;
    }

    private static void Bleed(Graphics graphics, Bitmap photo, PixelRect rect, int x, int y)
    {
        // Coverage may reach past the decoded photo, so it is clipped to the photo bounds first.
        var clipped = rect.Intersect(new PixelRect(0, 0, photo.Width, photo.Height));
        if (clipped.IsEmpty) return;
        var left = clipped.X + x;
        var top = clipped.Y + y;
        var right = clipped.Right + x;
        var bottom = clipped.Bottom + y;
        const int bleed = BleedPx;
        // The first column is stretched left into BleedPx columns and the last column right; these
        // strips span only the rectangle's height.
        graphics.DrawImage(photo, new Rectangle(left - bleed, top, bleed, clipped.Height),
            new Rectangle(clipped.X, clipped.Y, 1, clipped.Height), GraphicsUnit.Pixel);
        graphics.DrawImage(photo, new Rectangle(right, top, bleed, clipped.Height),
            new Rectangle(clipped.Right - 1, clipped.Y, 1, clipped.Height), GraphicsUnit.Pixel);
        // The top and bottom rows are stretched across the width plus both side margins, so the
        // corners are filled too.
        graphics.DrawImage(photo, new Rectangle(left - bleed, top - bleed, clipped.Width + 2 * bleed, bleed),
            new Rectangle(clipped.X, clipped.Y, clipped.Width, 1), GraphicsUnit.Pixel);
        graphics.DrawImage(photo, new Rectangle(left - bleed, bottom, clipped.Width + 2 * bleed, bleed),
            new Rectangle(clipped.X, clipped.Bottom - 1, clipped.Width, 1), GraphicsUnit.Pixel);
    }
}
