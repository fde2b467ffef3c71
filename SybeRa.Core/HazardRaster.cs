/*
 * Holds one decoded tile as a private copy of RGBA bytes. HasData records whether any pixel has
 * non-zero alpha, and the PNG encoding is built lazily. ToPng writes the RGBA rows into a GDI+
 * 32bpp ARGB bitmap, which is BGRA in memory, and encodes it through ImageProcessor. DecodeTilePng
 * does the reverse for incoming PNG bytes. It first lets CheckPng walk the chunk structure and
 * CRCs, so GDI+ only sees structurally sound 256×256 PNGs. Failures of the caught kinds surface as
 * one ArgumentException with a fixed message.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SybeRa.Core;

/// <summary>復号済みのタイル画像。画素は RGBA 順の生の値で持つ。</summary>
public sealed class HazardRaster
{
    // PNG のチャンクの CRC を直に計算するための CRC テーブル。
    private static readonly uint[] CrcTable = BuildCrcTable();
    /// <summary>
    /// The Lazy runs ToPng at most once. PreparedPng reads IsValueCreated, so reading it never
    /// starts encoding.
    /// </summary>
    private readonly Lazy<byte[]> _preparedPng;
    /// <summary>RGBA 順（左上起点、1 画素 4 バイト）の生の画素から作る。大きさが合わなければ判定で弾く。</summary>
    public HazardRaster(int width, int height, byte[] rgba)
    {
        // The product is taken in long so a large width times height cannot wrap around. For
        // 256×256 the array must hold exactly 262144 bytes.
        if (width < 1 || height < 1 || (long)width * height * 4 != rgba.Length)
        {
            throw new ArgumentException("画像の画素数を確かめてください。");
        }
        Width = width;
        Height = height;
        // The input is cloned so later changes to the caller's array do not reach this raster.
        Rgba = (byte[])rgba.Clone();
        // Byte index*4+3 is the alpha of a pixel, so a fully transparent tile gets false.
        HasData = Enumerable.Range(0, Width * Height).Any(index => Rgba[index * 4 + 3] > 0);
        _preparedPng = new Lazy<byte[]>(ToPng);
    }

    public int Width { get; }

    public int Height { get; }

    public byte[] Rgba { get; }

    public bool HasData { get; }

    /// <summary>符号化済みの PNG。まだ符号化していなければ null。</summary>
    public byte[]? PreparedPng => _preparedPng.IsValueCreated ? _preparedPng.Value : null;

    /// <summary>PNG への符号化を先に済ませておく。</summary>
    public void PreparePng()
    {
        // Forces the lazy encoding, so PreparedPng returns bytes from here on.
        _ = _preparedPng.Value;
    }
    /// <summary>画素を PNG へ符号化する。</summary>
    public byte[] ToPng()
    {
        using var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        BitmapData data = bitmap.LockBits(
            new Rectangle(0, 0, Width, Height),
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // A single row buffer is reused for every row. Each row is copied to Scan0 + y*Stride
            // because Stride can be larger than Width*4.
            var row = new byte[Width * 4];
            for (int y = 0; y < Height; y++)
            {
                // Bitmap の 32bpp ARGB（メモリ順 BGRA）へ直す。
                for (int x = 0; x < Width; x++)
                {
                    int source = (y * Width + x) * 4;
                    int target = x * 4;
                    // Red and blue swap places, and green and alpha stay where they are.
                    row[target] = Rgba[source + 2];
                    row[target + 1] = Rgba[source + 1];
                    row[target + 2] = Rgba[source];
                    row[target + 3] = Rgba[source + 3];
                }
                Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
            }
        }
        finally
        {
            // The bitmap is unlocked in finally, even if copying throws, and before it is encoded.
            bitmap.UnlockBits(data);
        }
        return ImageProcessor.Encode(bitmap, ImageFileFormat.Png);
    }

    private static uint[] BuildCrcTable()
    {
        // Builds the byte-wise lookup table for the reflected CRC-32 that PNG chunk CRCs use. Each
        // entry is its byte value shifted eight times, folding in 0xEDB88320 whenever the low bit
        // was set.
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            table[n] = c;
        }
        return table;
    }

    // ---------------------------------------------------------------- PNG の検査と読取り ---

    private static void CheckPng(byte[] png)
    {
        byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // On input shorter than 8 bytes, Take yields fewer elements, so SequenceEqual fails and
        // such input is rejected here.
        if (!png.Take(8).SequenceEqual(signature))
        {
            // These bare ArgumentExceptions are replaced by the message in DecodeTilePng's catch.
            throw new ArgumentException();
        }
        int offset = 8;
        bool hasHeader = false;
        bool hasData = false;
        // Every chunk needs at least 12 bytes: the length, the type and the CRC.
        while (offset <= png.Length - 12)
        {
            uint declared = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset, 4));
            // The length is compared as ulong against the bytes left, so a declared 0xFFFFFFFF is
            // rejected before the int cast. At offset 8 in a 57-byte file, 37 data bytes is the
            // limit.
            if (declared > (ulong)(png.Length - offset - 12))
            {
                throw new ArgumentException();
            }
            var length = (int)declared;
            uint typeCode = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 4, 4));
            uint crc = 0xFFFFFFFFu;
            // The CRC covers the type and data bytes but not the length field, as PNG specifies.
            for (int i = offset + 4; i < offset + 8 + length; i++)
            {
                crc = CrcTable[(int)((crc ^ png[i]) & 0xFF)] ^ (crc >> 8);
            }
            if ((crc ^ 0xFFFFFFFFu) != BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 8 + length, 4)))
            {
                throw new ArgumentException();
            }
            if (!hasHeader)
            {
                // The first chunk must be an IHDR of 13 bytes whose width at offset+8 and height
                // at offset+12 are both 256. Any later IHDR is rejected.
                if (typeCode != 0x49484452 || length != 13
                    || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 8, 4)) != 256
                    || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 12, 4)) != 256)
                {
                    throw new ArgumentException();
                }
                hasHeader = true;
            }
            else if (typeCode == 0x49484452)
            {
                throw new ArgumentException();
            }
            if (typeCode == 0x49444154)
            {
                hasData = true;
            }
            // Moves past the 4-byte length, the 4-byte type, the data and the 4-byte CRC.
            offset += length + 12;
            if (typeCode == 0x49454E44)
            {
                // IEND must be empty, must follow at least one IDAT, and must end exactly at the
                // end of the array, so trailing bytes fail.
                if (length == 0 && hasData && offset == png.Length)
                {
                    return;
                }
                throw new ArgumentException();
            }
        }
        // Reached when the chunks run out without an IEND.
        throw new ArgumentException();
    }

    /// <summary>256 ピクセル正方のタイルの PNG を検査して、復号する。</summary>
    public static HazardRaster DecodeTilePng(byte[] png)
    {
        try
        {
            CheckPng(png);
            using var stream = new MemoryStream(png, writable: false);
            using var bitmap = new Bitmap(stream);
            // GDI+ confirms the format and size again after its own decode.
            if (bitmap.RawFormat.Guid != ImageFormat.Png.Guid || bitmap.Width != 256 || bitmap.Height != 256)
            {
                throw new ArgumentException();
            }
            var rgba = new byte[256 * 256 * 4];
            var row = new byte[256 * 4];
            // Locking as Format32bppArgb makes GDI+ convert whatever pixel format the PNG used.
            BitmapData data = bitmap.LockBits(
                new Rectangle(0, 0, 256, 256),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < 256; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (int x = 0; x < 256; x++)
                    {
                        int target = (y * 256 + x) * 4;
                        int source = x * 4;
                        rgba[target] = row[source + 2];
                        rgba[target + 1] = row[source + 1];
                        rgba[target + 2] = row[source];
                        rgba[target + 3] = row[source + 3];
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return new HazardRaster(256, 256, rgba);
        }
        catch (Exception exc) when (exc is ArgumentException or ExternalException or OutOfMemoryException)
        {
            // The inner exception's message is dropped, so all the caught failure kinds look the
            // same to callers.
            throw new ArgumentException("ハザードのタイル画像を読めませんでした。");
        }
    }
}
