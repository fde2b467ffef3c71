using System.Drawing;
using System.Drawing.Imaging;
using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public class ImageProcessorTests
{
    static readonly Color Red = Color.FromArgb(255, 255, 0, 0);
    static readonly Color Blue = Color.FromArgb(255, 0, 0, 255);
    static readonly Color Green = Color.FromArgb(255, 0, 160, 0);

    static byte[] Photo(int width, int height, Func<int, int, Color> pixel)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                bitmap.SetPixel(x, y, pixel(x, y));
        return ImageProcessor.EncodeBitmapFile(bitmap);
    }

    static Bitmap Decode(ProcessedImage image) => new(new MemoryStream(image.Bytes));

    /// <summary>
    /// Resampling and JPEG coding shift channels slightly, so each may differ by up to 8.
    /// </summary>
    static void Near(Color expected, Color actual)
    {
        Assert.True(Math.Abs(expected.A - actual.A) <= 8 && Math.Abs(expected.R - actual.R) <= 8
            && Math.Abs(expected.G - actual.G) <= 8 && Math.Abs(expected.B - actual.B) <= 8,
            $"expected {expected}, got {actual}");
    }

    [Fact]
    public void UprightFrame_IsCutFromThePhotoAroundItsCentre()
    {
        // Each pixel carries its own position, so the cut shows where it came from.
        var photo = Photo(100, 80, (x, y) => Color.FromArgb(x, y, 0));
        // Edges relative to the centre (50, 40): x 20 to 60 and y 20 to 70, so 40 × 50 pixels
        // starting at source (20, 20).
        var frame = new CropFrame(-30, -20, 10, 30);

        var processed = ImageProcessor.RotateAndCrop(photo, 0, ImageFileFormat.Png, frame, null);

        Assert.Equal(ImageProcessingMode.PixelCrop, processed.Plan!.Mode);
        Assert.Equal((40, 50), (processed.WidthPx, processed.HeightPx));
        Assert.True(ImageProcessor.IsPng(processed.Bytes));
        Assert.False(processed.HasTransparency);
        using var output = Decode(processed);
        Assert.Equal((40, 50), (output.Width, output.Height));
        Assert.Equal(Color.FromArgb(20, 20, 0).ToArgb(), output.GetPixel(0, 0).ToArgb());
        // An upright crop copies pixels exactly, so colours compare exactly; (39, 49) is source
        // (59, 69).
        Assert.Equal(Color.FromArgb(59, 69, 0).ToArgb(), output.GetPixel(39, 49).ToArgb());
    }

    [Fact]
    public void Heading_TurnsThePhotoAsTheFrameIsDrawn_AndLeavesTheCornersTransparent()
    {
        // Left half red, right half blue. The frame maps its point (x, y) to the photo at
        // (x cos h - y sin h, x sin h + y cos h) from the centre, so at 90° the top of the
        // output shows the photo's right side.
        var photo = Photo(100, 100, (x, _) => x < 50 ? Red : Blue);

        var turned = ImageProcessor.RotateAndCrop(photo, 90, ImageFileFormat.Png, CropFrame.Full(100, 100, 90), null);
        using (var output = Decode(turned))
        {
            Assert.Equal(ImageProcessingMode.WorldFrame, turned.Plan!.Mode);
            Near(Blue, output.GetPixel(50, 5));
            Near(Red, output.GetPixel(50, 94));
            var (sourceX, sourceY) = turned.Plan.OutputToSource(50, 5);
            // At 90° the output's (50, 5) samples the photo at (95, 50), on the blue right side.
            Assert.Equal(95, sourceX, 3);
            Assert.Equal(50, sourceY, 3);
        }

        // The whole photo at 45° needs the larger bounding square; its corners hold no photo.
        var full = ImageProcessor.RotateAndCrop(photo, 45, ImageFileFormat.Png, CropFrame.Full(100, 100, 45), null);
        // The turned 100-pixel square spans 100·√2 ≈ 141.4 pixels, cut to 141.
        Assert.Equal((141, 141), (full.WidthPx, full.HeightPx));
        Assert.True(full.HasTransparency);
        using (var output = Decode(full))
        {
            Assert.Equal((141, 141), (output.Width, output.Height));
            // Corners (2, 2) and (138, 138) lie outside the turned photo; (70, 40) lies inside.
            Assert.Equal(0, output.GetPixel(2, 2).A);
            Assert.Equal(0, output.GetPixel(138, 138).A);
            Assert.Equal(255, output.GetPixel(70, 40).A);
        }

        // Without a frame the photo turns inside its own size.
        var square = ImageProcessor.RotateAndCrop(photo, 45, ImageFileFormat.Png, null, null);
        Assert.Equal(ImageProcessingMode.Square, square.Plan!.Mode);
        Assert.Equal((100, 100), (square.WidthPx, square.HeightPx));
        using (var output = Decode(square))
            Assert.Equal(0, output.GetPixel(1, 1).A);
    }

    [Fact]
    public void Jpeg_FillsWhatThePhotoDoesNotCoverWithWhite()
    {
        var photo = Photo(100, 100, (_, _) => Red);

        var processed = ImageProcessor.RotateAndCrop(photo, 45, ImageFileFormat.Jpeg, null, null);

        Assert.Equal(ImageFileFormat.Jpeg, processed.Format);
        Assert.Equal(".jpg", processed.Extension);
        // FF D8 is the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, processed.Bytes[..2]);
        Assert.False(ImageProcessor.IsPng(processed.Bytes));
        Assert.False(processed.HasTransparency);
        using var output = Decode(processed);
        // JPEG has no alpha channel, so what the photo does not cover comes out white.
        Near(Color.White, output.GetPixel(1, 1));
        Near(Red, output.GetPixel(50, 50));
    }

    [Fact]
    public void Coverage_LeavesTheUncoveredPartTransparent_AndReportsItAsAHole()
    {
        // Only the photo's left half holds real pixels. Turned by 90°, its right half
        // becomes the output's top half.
        var photo = Photo(100, 100, (_, _) => Green);
        PixelRect[] coverage = [new PixelRect(0, 0, 50, 100)];

        var processed = ImageProcessor.RotateAndCrop(photo, 90, ImageFileFormat.Png, CropFrame.Centered(100, 100), coverage);

        Assert.False(processed.Plan!.CoversOnlyPhoto);
        // The covered left half turns into the bottom half, so the hole is the whole top half.
        Assert.Equal([new PixelRect(0, 0, 100, 50)], processed.Plan.Holes);
        Assert.True(processed.HasTransparency);
        using var output = Decode(processed);
        Assert.Equal(0, output.GetPixel(50, 20).A);
        Near(Green, output.GetPixel(50, 80));
    }

    [Fact]
    public void OutputAboveTheSizeCap_IsRefused()
    {
        var photo = Photo(10, 10, (_, _) => Red);

        Assert.Throws<ImageTooLargeException>(() =>
            ImageProcessor.RotateAndCrop(photo, 0, ImageFileFormat.Png, CropFrame.Centered(20_000, 20_000), null));
    }
}
