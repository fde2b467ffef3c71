/*
 * Renders the raster layers of a hazard-map PDF page over one extent: Hazard resamples overlay
 * tiles with a transparency factor, Background builds an opaque base from tiles over gray,
 * Acquired drapes a fetched photo onto that base, and Jpeg flattens the overlay onto the base.
 * Size and Sample treat the extent as fractions of a world 256·2^z pixels wide, so layers built at
 * different zooms line up. Legend separately splits a PNG into colour and alpha planes. The long
 * loops poll cancellation once per row.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace SybeRa.Core;

public static class HazardPdfMap
{
    /// <summary>
    /// Gray level each RGB channel falls back to where a background tile is absent or not fully
    /// opaque.
    /// </summary>
    public const byte MissingBackgroundGray = 235;

    /// <summary>
    /// Each output pixel takes RGB from the tile pixel under its centre, and its alpha is scaled by
    /// (100 − transparency)/100, so alpha 200 at transparency 30 becomes 140. Pixels that
    /// HazardComposer.Sample rejects stay all zero, which is fully transparent. The displayed set
    /// and the drawn flag accumulate over every Sample call and are returned with the image, the
    /// set sorted ascending.
    /// </summary>
    public static HazardLayerImage Hazard(
        HazardPdfView view,
        HazardLayerTiles tiles,
        int transparency,
        CancellationToken token)
    {
        var range = view.HazardRange;
        // Transparency is capped at 90, so at least a tenth of each tile's alpha survives.
        if (range is null || range.Z < tiles.Layer.MinZoom
            || transparency is < 0 or > 90)
            throw new ArgumentException("この範囲のハザードを作れません。");
        range.Validate(17);
        var size = Size(view.Extent, range.Z);
        var output = new byte[size.Width * size.Height * 4];
        var displayed = new HashSet<int>();
        var drawn = false;
        for (var py = 0; py < size.Height; py++)
        {
            token.ThrowIfCancellationRequested();
            for (var px = 0; px < size.Width; px++)
            {
                var sample = Sample(view.Extent, range.Z, px, py, size.Width, size.Height);
                if (HazardComposer.Sample(
                    tiles, sample.Tile, sample.Offset, displayed, ref drawn, out var raster))
                {
                    var index = (py * size.Width + px) * 4;
                    Array.Copy(raster!.Rgba, sample.Offset, output, index, 3);
                    var alpha = raster.Rgba[sample.Offset + 3];
                    output[index + 3] =
                        (byte)Math.Round(alpha * (100 - transparency) / 100.0);
                }
            }
        }
        return new HazardLayerImage(
            tiles.Layer,
            new HazardRaster(size.Width, size.Height, output),
            displayed.OrderBy(value => value).ToArray(),
            drawn);
    }

    public static HazardRaster Background(
        HazardPdfView view,
        IReadOnlyDictionary<(int X, int Y), HazardRaster?> tiles,
        CancellationToken token) =>
        Background(view, tiles, out _, token);

    /// <summary>
    /// Each channel is (tile·α + 235·(255 − α) + 127)/255, rounded to nearest. A tile that is
    /// missing or null counts as α = 0 and yields 235. For red 255 at α 128 the result is (32640 +
    /// 29845 + 127)/255 = 245. hasMissing turns true on any α below 255, and every output alpha is
    /// 255.
    /// </summary>
    public static HazardRaster Background(
        HazardPdfView view,
        IReadOnlyDictionary<(int X, int Y), HazardRaster?> tiles,
        out bool hasMissing,
        CancellationToken token)
    {
        var zoom = view.BaseRange.Z;
        var size = Size(view.Extent, zoom);
        var output = new byte[size.Width * size.Height * 4];
        hasMissing = false;
        for (var py = 0; py < size.Height; py++)
        {
            token.ThrowIfCancellationRequested();
            for (var px = 0; px < size.Width; px++)
            {
                var sample = Sample(view.Extent, zoom, px, py, size.Width, size.Height);
                var index = (py * size.Width + px) * 4;
                var background = tiles.GetValueOrDefault(sample.Tile);
                var alpha = background?.Rgba[sample.Offset + 3] ?? 0;
                if (alpha < 255) hasMissing = true;
                for (var channel = 0; channel < 3; channel++)
                    output[index + channel] = (byte)(
                        ((background?.Rgba[sample.Offset + channel] ?? 0) * alpha
                            + MissingBackgroundGray * (255 - alpha) + 127) / 255);
                output[index + 3] = byte.MaxValue;
            }
        }
        return new HazardRaster(size.Width, size.Height, output);
    }

    /// <summary>
    /// Rounds the extent's share of the 256·2^z-pixel world up, never below 1: width 0.001 at z 12
    /// gives ceil(1048.576) = 1049. The shift is done on a long so it cannot overflow int at high
    /// zooms.
    /// </summary>
    private static (int Width, int Height) Size(HazardPdfExtent e, int z) =>
        (Math.Max(1, (int)Math.Ceiling(e.Width * (256L << z))),
         Math.Max(1, (int)Math.Ceiling(e.Height * (256L << z))));

    /// <summary>
    /// Finds the global pixel under an output pixel's centre, then its tile and its byte offset in
    /// a 256×256 row-major RGBA tile. Global (600, 300) is tile (2, 1) at local (88, 44), giving
    /// offset (44·256 + 88)·4 = 45408.
    /// </summary>
    private static ((int X, int Y) Tile, int Offset) Sample(
        HazardPdfExtent e,
        int z,
        int x,
        int y,
        int w,
        int h)
    {
        var scale = 256.0 * (1 << z);
        var gx = (int)Math.Floor((e.Left + (x + .5) / w * e.Width) * scale);
        var gy = (int)Math.Floor((e.Top + (y + .5) / h * e.Height) * scale);
        return ((gx / 256, gy / 256),
            (gy % 256 * 256 + gx % 256) * 4);
    }

    /// <summary>
    /// Each background pixel centre is converted to latitude/longitude and projected to UTM in the
    /// photo's zone. It is painted only if it lies inside both the footprint and the photo's own
    /// placement. Photo pixels are alpha-blended over the cloned background with truncating
    /// division, and the background alpha is kept.
    /// </summary>
    public static HazardRaster Acquired(
        HazardRaster background,
        HazardPdfExtent extent,
        FetchedImage source,
        HazardPhotoPlacement footprint,
        CancellationToken token)
    {
        if (source.Source != ImagerySource.Gsi)
            throw new InvalidOperationException("取得した写真を PDF に使えません。");
        using var stream = new MemoryStream(source.ImageBytes);
        using var image = new Bitmap(stream);
        if (image.Width != source.WidthPx || image.Height != source.HeightPx)
            throw new ArgumentException("取得した写真の大きさを確かめてください。");
        var placement = HazardPhotoPlacement.Create(
            source,
            0,
            CropFrame.Centered(source.WidthPx, source.HeightPx));
        // Each point is projected once, into the photo's zone, and then tested against both
        // placements, so their zones must agree.
        if (footprint.Zone != placement.Zone)
            throw new ArgumentException("写真の位置の帯を確かめてください。");
        // Determinant of the map (u, v) → (Eu·u + Ev·v, Nu·u + Nv·v); the loop inverts that map by
        // Cramer's rule.
        var photoDeterminant =
            placement.Eu * placement.Nv - placement.Ev * placement.Nu;
        var footprintDeterminant =
            footprint.Eu * footprint.Nv - footprint.Ev * footprint.Nu;
        var output = (byte[])background.Rgba.Clone();
        for (var py = 0; py < background.Height; py++)
        {
            token.ThrowIfCancellationRequested();
            for (var px = 0; px < background.Width; px++)
            {
                var longitude = extent.Left + (px + .5) / background.Width * extent.Width;
                var latitude = extent.Top + (py + .5) / background.Height * extent.Height;
                var point = HazardPdfGeometry.LatLngAt(longitude, latitude);
                var projected = Utm.FromLatLng(point.Lat, point.Lng, placement.Zone);
                var xf = (projected.E - footprint.E0) * footprint.Nv
                    - footprint.Ev * (projected.N - footprint.N0);
                var yf = footprint.Eu * (projected.N - footprint.N0)
                    - (projected.E - footprint.E0) * footprint.Nu;
                var u = xf / footprintDeterminant;
                var v = yf / footprintDeterminant;
                // A u or v outside 0–1 means the point lies outside the footprint.
                if (u is < 0 or > 1 || v is < 0 or > 1) continue;
                var pe = projected.E - placement.E0;
                var pn = projected.N - placement.N0;
                var cameraU = (pe * placement.Nv - placement.Ev * pn) / photoDeterminant;
                var cameraV = (placement.Eu * pn - pe * placement.Nu) / photoDeterminant;
                // Half-open bounds keep both indices inside the image. v is flipped because v = 1
                // is the top row, while bitmap rows count downward.
                if (cameraU is < 0 or >= 1 || cameraV is <= 0 or > 1) continue;
                var sx = Math.Min(image.Width - 1, (int)(cameraU * image.Width));
                var sy = Math.Min(
                    image.Height - 1, (int)((1 - cameraV) * image.Height));
                // When coverage rectangles are given, photo pixels outside all of them leave the
                // background showing.
                if (source.Coverage is { } coverage
                    && !coverage.Any(rect =>
                        sx >= rect.X && sx < rect.Right
                        && sy >= rect.Y && sy < rect.Bottom)) continue;
                var pixel = image.GetPixel(sx, sy);
                var index = (py * background.Width + px) * 4;
                output[index] =
                    (byte)((pixel.R * pixel.A + output[index] * (255 - pixel.A)) / 255);
                output[index + 1] =
                    (byte)((pixel.G * pixel.A + output[index + 1] * (255 - pixel.A)) / 255);
                output[index + 2] =
                    (byte)((pixel.B * pixel.A + output[index + 2] * (255 - pixel.A)) / 255);
            }
        }
        return new HazardRaster(background.Width, background.Height, output);
    }

    /// <summary>
    /// The output has the background's size. Each pixel takes the overlay pixel nearest its centre,
    /// so a smaller overlay is stretched, and blends it as (overlay·α + background·(255 − α) +
    /// 127)/255. Background alpha is ignored.
    /// </summary>
    public static byte[] Jpeg(
        HazardRaster background,
        HazardRaster overlay,
        CancellationToken token = default)
    {
        using var image = new Bitmap(
            background.Width,
            background.Height,
            PixelFormat.Format24bppRgb);
        // 24-bit rows are padded to a multiple of 4 bytes, so width 5 needs 15 bytes and gets 16.
        var bytesPerRow = ((image.Width * 3) + 3) / 4 * 4;
        var row = new byte[bytesPerRow];
        var data = image.LockBits(
            new Rectangle(0, 0, image.Width, image.Height),
            ImageLockMode.WriteOnly,
            PixelFormat.Format24bppRgb);
        try
        {
            for (var py = 0; py < image.Height; py++)
            {
                token.ThrowIfCancellationRequested();
                var oy = Math.Min(overlay.Height - 1,
                    (int)((py + .5) / image.Height * overlay.Height));
                for (var px = 0; px < image.Width; px++)
                {
                    var ox = Math.Min(overlay.Width - 1,
                        (int)((px + .5) / image.Width * overlay.Width));
                    var backgroundIndex = (py * image.Width + px) * 4;
                    var hazardIndex = (oy * overlay.Width + ox) * 4;
                    var alpha = overlay.Rgba[hazardIndex + 3];
                    for (var channel = 0; channel < 3; channel++)
                        row[px * 3 + (2 - channel)] = (byte)
                            ((overlay.Rgba[hazardIndex + channel] * alpha
                              + background.Rgba[backgroundIndex + channel] * (255 - alpha)
                              + 127) / 255);
                }
                Marshal.Copy(row, 0, data.Scan0 + py * data.Stride, row.Length);
            }
        }
        finally
        {
            // Runs even when cancellation throws partway through the image.
            image.UnlockBits(data);
        }
        return ImageProcessor.Encode(image, ImageFileFormat.Jpeg);
    }

    /// <summary>
    /// Places the legend at x with its top edge at top, since the picture's bottom is top −
    /// height·scale. Scale fits both limits but never exceeds 0.65: a 400×200 image within 300×500
    /// gives min(0.75, 2.5), capped to 0.65, so 260×130.
    /// </summary>
    public static PdfPicture Legend(
        byte[] png,
        double x,
        double top,
        double maxWidth,
        double maxHeight,
        CancellationToken token = default)
    {
        using var stream = new MemoryStream(png);
        using var image = new Bitmap(stream);
        var rgb = new byte[image.Width * image.Height * 3];
        var alpha = new byte[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
        {
            for (var pixelX = 0; pixelX < image.Width; pixelX++)
            {
                if (pixelX == 0) token.ThrowIfCancellationRequested();
                var c = image.GetPixel(pixelX, y);
                var index = y * image.Width + pixelX;
                rgb[index * 3] = c.R;
                rgb[index * 3 + 1] = c.G;
                rgb[index * 3 + 2] = c.B;
                alpha[index] = c.A;
            }
        }
        var scale = Math.Min(0.65, Math.Min(
            maxWidth / image.Width,
            maxHeight / image.Height));
        // A zero or negative limit gives a non-positive scale, so the legend cannot be placed.
        if (scale <= 0) throw new InvalidOperationException("凡例を紙に収められません。");
        return new PdfPicture(
            rgb,
            image.Width,
            image.Height,
            x,
            top - image.Height * scale,
            image.Width * scale,
            image.Height * scale,
            false,
            alpha);
    }
}
