using System.Runtime.InteropServices;

namespace SybeRa.Core;

/// <summary>下地に敷く地図のドメイン不変条件。</summary>
public static class BasemapTiles
{
    public static void Validate(string layer, HazardTileRange r)
    {
        try
        {
            if (layer is not "seamlessphoto" and not "pale") throw new ArgumentException();
            r.Validate(18);
        }
        catch (ArgumentException)
        {
            // A bad layer and a bad range share one message.
            throw new ArgumentException("下に敷く地図の取得範囲を確かめてください。");
        }
    }

    /// <summary>PNG か、256 × 256 画素の JPEG だけを貼る。</summary>
    public static HazardRaster Decode(byte[] bytes, string format)
    {
        if (format == "png") return HazardRaster.DecodeTilePng(bytes);
        try
        {
            // Checks the JPEG start (FF D8) and end (FF D9) markers before GDI+ decodes, so
            // truncated bytes fail early.
            if (format != "jpeg" || bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[^2] != 0xFF || bytes[^1] != 0xD9)
                throw new ArgumentException();
            using var ms = new MemoryStream(bytes);
            using var img = new System.Drawing.Bitmap(ms);
            if (img.Width != 256 || img.Height != 256 || img.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
                throw new ArgumentException();
            var rgba = new byte[256 * 256 * 4];
            for (var y = 0; y < 256; y++)
                for (var x = 0; x < 256; x++)
                {
                    var c = img.GetPixel(x, y);
                    var i = (y * 256 + x) * 4;
                    // JPEG carries no alpha, so every pixel is made opaque.
                    rgba[i] = c.R; rgba[i + 1] = c.G; rgba[i + 2] = c.B; rgba[i + 3] = 0xFF;
                }
            return new HazardRaster(256, 256, rgba);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            throw new ArgumentException("下に敷く地図のタイル画像を読めませんでした。");
        }
    }
}
