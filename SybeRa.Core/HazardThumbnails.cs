/*
 * Builds small PNG previews that lay each cached hazard map layer over the selected photo, plus a
 * photo-only preview for the no-data card. HazardThumbnailRenderer runs one render at a time on
 * the thread pool. Render first checks that the cache still matches the photo, then reads each
 * layer from the cache and composes the ones it finds. It then alpha-blends each composed layer
 * over a photo base whose longest side is 144 pixels. The token is checked between stages and on
 * every row, so an abandoned request stops with OperationCanceledException.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SybeRa.Core;

public sealed record HazardThumbnail(HazardLayerImage Hazard, byte[] Png)
{
    public static string NoData => UiText.Get("HazardThumbnails.Text001");
    /// <summary>
    /// Empty unless the layer image reports KyotoRemoved, so callers can show it without checking
    /// first.
    /// </summary>
    public string Note => !Hazard.KyotoRemoved ? "" : UiText.Get("HazardThumbnails.Text002");
}

public sealed class HazardThumbnailRenderer
{
    /// <summary>
    /// Lets only one render run at a time per renderer instance; later calls wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task<IReadOnlyList<HazardThumbnail>> RenderAsync(
        HazardThumbnailContext context, int transparency, CancellationToken token) =>
        RunAsync<IReadOnlyList<HazardThumbnail>>(cancellation =>
            HazardThumbnails.Render(context, transparency, cancellation), token);

    internal async Task<T> RunAsync<T>(Func<CancellationToken, T> render, CancellationToken token)
    {
        // The wait can be cancelled; it throws before the try block, so a gate that was never
        // taken is never released.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The drawing runs on the thread pool, and the same token is passed to the render so
            // it can stop partway through.
            return await Task.Run(() => render(token), token).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}

public static class HazardThumbnails
{
    public const int Edge = 144;

    /// <summary>A selected photo cut down to the thumbnail, for the "no data" card.</summary>
    public static byte[] Photo(FetchedImage source, double heading, CropFrame frame,
        CancellationToken token)
    {
        using var small = SmallPhoto(source, heading, frame, token);
        return ImageProcessor.Encode(small, ImageFileFormat.Png);
    }

    /// <summary>Rotated and cut down to the thumbnail's own size rather than the whole layer.</summary>
    private static Bitmap SmallPhoto(FetchedImage source, double heading, CropFrame frame, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var processed = ImageProcessor.RotateAndCrop(
            source.ImageBytes, heading, ImageFileFormat.Png, frame, source.Coverage);
        token.ThrowIfCancellationRequested();

        using var stream = new MemoryStream(processed.Bytes);
        using var photo = new Bitmap(stream);
        // The longest side becomes Edge: a 1000×500 result gives scale 0.144 and a 144×72 bitmap,
        // and Math.Max keeps a 2000×5 image one pixel high instead of zero.
        double scale = Edge / (double)Math.Max(processed.WidthPx, processed.HeightPx);
        int width = Math.Max(1, (int)Math.Round(processed.WidthPx * scale));
        int height = Math.Max(1, (int)Math.Round(processed.HeightPx * scale));
        var small = new Bitmap(width, height);
        using var graphics = Graphics.FromImage(small);
        // When GoogleMapRules.AllowsNonGoogleMap returns false, the bitmap stays plain white at
        // the same size and the photo is never drawn.
        if (!GoogleMapRules.AllowsNonGoogleMap(source))
        {
            graphics.Clear(Color.White);
            return small;
        }
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(photo, new Rectangle(0, 0, width, height));
        return small;
    }

    public static IReadOnlyList<HazardThumbnail> Render(
        HazardThumbnailContext context, int transparency, CancellationToken token) =>
        Render(context, transparency, token, null);

    /// <summary>The selected photo and the registered map tiles, composed like the drawing.</summary>
    internal static IReadOnlyList<HazardThumbnail> Render(
        HazardThumbnailContext context, int transparency, CancellationToken token,
        Action<HazardLayer, int>? rowCompleted)
    {
        token.ThrowIfCancellationRequested();
        // A cache that no longer matches this photo is reported as a cancellation rather than an
        // error.
        if (!context.Cache.IsCurrent(context.Photo))
            throw new OperationCanceledException(token);

        // Each layer is read from the cache under its own single-layer plan.
        var plan = HazardPlaceTiles.ThumbnailPlan(context.Photo, context.Heading, context.Frame);
        var layers = new List<HazardLayerTiles>();
        foreach (var hazardLayer in plan.Layers)
        {
            token.ThrowIfCancellationRequested();
            // Same placement and zoom but a single layer, so TryRead returns that layer alone;
            // layers missing from the cache are skipped rather than failing the render.
            var single = HazardTilePlanner.AtZoom(plan.Placement, [hazardLayer], plan.Range.Z);
            if (context.Cache.TryRead(single, out var cached))
                layers.Add(cached.Single());
        }
        if (layers.Count == 0)
            return [];
        // Rebuilt from only the layers actually found, so Compose gets a plan that matches the
        // layers it receives.
        var registered = HazardTilePlanner.AtZoom(plan.Placement,
            layers.Select(s => s.Layer), plan.Range.Z);
        IReadOnlyList<HazardLayerImage> images = HazardComposition.Compose(
            registered, layers, transparency, token, rowCompleted);
        token.ThrowIfCancellationRequested();

        using var base_ = SmallPhoto(context.Photo, context.Heading, context.Frame, token);
        int width = base_.Width, height = base_.Height;
        var thumbnails = new List<HazardThumbnail>();
        foreach (var image in images)
        {
            token.ThrowIfCancellationRequested();
            // Each layer is blended onto a fresh copy while colours are read from the untouched
            // base_, so layers never stack on one another.
            using var copy = new Bitmap(base_);
            if (!GoogleMapRules.AllowsNonGoogleMap(context.Photo))
            {
                thumbnails.Add(new HazardThumbnail(image, ImageProcessor.Encode(copy, ImageFileFormat.Png)));
                continue;
            }
            for (int y = 0; y < height; y++)
            {
                token.ThrowIfCancellationRequested();
                for (int x = 0; x < width; x++)
                {
                    // Nearest-pixel sampling at pixel centres: with a 144-wide thumbnail and a
                    // 288-wide layer, x = 0 maps to 0.5/144×288 = 1, and Math.Min keeps the last
                    // column inside the image.
                    int sx = Math.Min(image.Image.Width - 1, (int)((x + 0.5) / width * image.Image.Width));
                    int sy = Math.Min(image.Image.Height - 1, (int)((y + 0.5) / height * image.Image.Height));
                    int offset = (sy * image.Image.Width + sx) * 4;
                    int alpha = image.Image.Rgba[offset + 3];
                    var behind = base_.GetPixel(x, y);
                    // Source-over blending with alpha kept scaled by 255 so the maths stays in
                    // integers: alpha 128 over an opaque base gives 128×255 + 255×127 = 65025,
                    // which is full opacity.
                    int outAlpha = alpha * 255 + behind.A * (255 - alpha);
                    // Weighted and rounded mix: for pure red at alpha 128 over white, green is
                    // (255×255×127 + 32512) / 65025 = 127. When both sides are transparent the
                    // result is 0, which avoids a division by zero.
                    int Channel(int front, int back) => outAlpha == 0 ? 0
                        : (front * alpha * 255 + back * behind.A * (255 - alpha) + outAlpha / 2) / outAlpha;
                    copy.SetPixel(x, y, Color.FromArgb((outAlpha + 127) / 255,
                        Channel(image.Image.Rgba[offset], behind.R),
                        Channel(image.Image.Rgba[offset + 1], behind.G),
                        Channel(image.Image.Rgba[offset + 2], behind.B)));
                }
            }
            thumbnails.Add(new HazardThumbnail(image, ImageProcessor.Encode(copy, ImageFileFormat.Png)));
        }
        token.ThrowIfCancellationRequested();
        return thumbnails;
    }
}
