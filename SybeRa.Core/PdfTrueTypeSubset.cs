/*
 * Rebuilds a TrueType font with only a fixed set of tables. It writes a new sorted directory,
 * padded table data, per-table checksums and the head checksumAdjustment. HazardPhotoPlacement is
 * an affine map from output-image coordinates (u, v) to UTM metres. It is built from the image's
 * georeference and an ImageProcessingPlan, and is stored as a versioned list of values.
 */
using System.Buffers.Binary;

namespace SybeRa.Core;

public static class PdfTrueTypeSubset
{
    /// <summary>
    /// If any of these is absent, Trim rejects the font.
    /// </summary>
    static readonly HashSet<string> Required = ["head", "hhea", "maxp", "loca", "glyf", "hmtx"];
    /// <summary>
    /// Tables with any other tag, cmap for example, are left out of the output.
    /// </summary>
    static readonly HashSet<string> Allowed = [.. Required, "cvt ", "fpgm", "prep", "OS/2", "post", "name"];

    public static byte[] Trim(byte[] source)
    {
        // Only the 0x00010000 TrueType version tag is accepted; the header is 12 bytes.
        if (source.Length < 12 || U32(source, 0) != 0x00010000)
            throw new ArgumentException("TrueType の文字を読み込めませんでした。");
        int tables = U16(source, 4);
        // Each directory record is 16 bytes, so 10 tables need at least 172 bytes.
        if (12 + tables * 16 > source.Length)
            throw new ArgumentException("TrueType の表が壊れています。");

        // Ordinal sorting writes the tables in ascending tag order, which the binary-search header
        // fields assume.
        var values = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        for (int i = 0; i < tables; i++)
        {
            int at = 12 + i * 16;
            string tag = System.Text.Encoding.ASCII.GetString(source, at, 4);
            uint offset = U32(source, at + 8);
            uint length = U32(source, at + 12);
            // Adding in ulong keeps a large offset plus length from wrapping around. Repeated tags
            // are caught only among kept tables, because only those go into values.
            if ((ulong)offset + length > (ulong)source.Length || values.ContainsKey(tag))
                throw new ArgumentException("TrueType の表が壊れています。");
            if (Allowed.Contains(tag)) values.Add(tag, source.AsSpan((int)offset, (int)length).ToArray());
        }
        // head must reach byte 12 so that clearing bytes 8 to 11 stays in range.
        if (Required.Any(tag => !values.ContainsKey(tag)) || values["head"].Length < 12)
            throw new ArgumentException("TrueType の必要な表がありません。");

        // TrueType specification requires 'head' checksumAdjustment to be zeroed
        // before the whole-file checksum is computed.
        values["head"].AsSpan(8, 4).Clear();
        int dataStart = 12 + values.Count * 16;
        // Each table is padded to a multiple of 4 bytes; a 13-byte table takes 16.
        var output = new byte[dataStart + values.Values.Sum(b => (b.Length + 3) & ~3)];
        W32(output, 0, 0x00010000);
        W16(output, 4, values.Count);

        int searchRange = 1, entrySelector = 0;
        // searchRange ends as the largest power of two not above the table count. With 9 tables:
        // searchRange 8 and entrySelector 3, so the fields written are 128, 3 and 144 − 128 = 16.
        while (searchRange * 2 <= values.Count) { searchRange *= 2; entrySelector++; }
        W16(output, 6, searchRange * 16);
        W16(output, 8, entrySelector);
        W16(output, 10, values.Count * 16 - searchRange * 16);

        int table = 0, offsetPosition = dataStart, checksumAt = 0;
        foreach (var value in values)
        {
            int at = 12 + table++ * 16;
            System.Text.Encoding.ASCII.GetBytes(value.Key).CopyTo(output, at);
            // Checksum pads with zeros, so the unpadded table gives the same sum as its padded
            // copy.
            W32(output, at + 4, Checksum(value.Value));
            W32(output, at + 8, (uint)offsetPosition);
            W32(output, at + 12, (uint)value.Value.Length);
            value.Value.CopyTo(output, offsetPosition);
            if (value.Key == "head") checksumAt = offsetPosition;
            offsetPosition += (value.Value.Length + 3) & ~3;
        }

        // Summed with the adjustment still zero, so after writing this value the whole file sums
        // to the fixed constant the TrueType format requires; unchecked lets the subtraction wrap.
        W32(output, checksumAt + 8, unchecked(0xB1B0AFBAu - Checksum(output)));
        return output;
    }

    /// <summary>
    /// Adds big-endian 32-bit words modulo 2^32 and pads a short tail with zeros. For example,
    /// bytes 01 02 03 04 05 give 0x01020304 + 0x05000000 = 0x06020304.
    /// </summary>
    internal static uint Checksum(byte[] bytes)
    {
        uint sum = 0;
        for (int i = 0; i < bytes.Length; i += 4)
        {
            uint word = 0;
            for (int j = 0; j < 4; j++) word = (word << 8) | (i + j < bytes.Length ? bytes[i + j] : (byte)0);
            sum += word;
        }
        return sum;
    }

    static ushort U16(byte[] b, int p) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p, 2));
    static uint U32(byte[] b, int p) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p, 4));
    /// <summary>
    /// The checked cast throws OverflowException when a value does not fit in 16 bits.
    /// </summary>
    static void W16(byte[] b, int p, int v) => BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(p, 2), checked((ushort)v));
    static void W32(byte[] b, int p, uint v) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(p, 4), v);
}

/// <summary>写真の背景へ重ねるもとの写真の幾何学。UTM 座標、単位はメートル。</summary>
public sealed class HazardPhotoPlacement
{
    public HazardPhotoPlacement(int zone, double e0, double eu, double ev, double n0, double nu, double nv)
    {
        // A zero determinant means the u and v axes are parallel and the map cannot be inverted.
        // The finite check also rejects a determinant that overflows.
        if (zone is < 1 or > 60 || new[] { e0, eu, ev, n0, nu, nv }.Any(value => !double.IsFinite(value)) || !double.IsFinite(eu * nv - ev * nu) ||
            Math.Abs(eu * nv - ev * nu) < double.Epsilon)
            throw new ArgumentException(UiText.Get("HazardPhotoPlacement.Text001", Language.Japanese));
        Zone = zone; E0 = e0; Eu = eu; Ev = ev; N0 = n0; Nu = nu; Nv = nv;
    }

    public int Zone { get; }
    public double E0 { get; }
    public double Eu { get; }
    public double Ev { get; }
    public double N0 { get; }
    public double Nu { get; }
    public double Nv { get; }

    /// <summary>
    /// (0, 0) maps to (E0, N0); Eu and Nu give the step along u, Ev and Nv the step along v.
    /// </summary>
    public (double E, double N) ToUtm(double u, double v) => (E0 + Eu * u + Ev * v, N0 + Nu * u + Nv * v);

    public LatLng ToLatLng(double u, double v)
    {
        var (e, n) = ToUtm(u, v);
        return Utm.ToLatLng(e, n, Zone);
    }

    /// <summary>
    /// The layout is version 1, the zone, then the six coefficients, which is exactly what
    /// FromValues reads back.
    /// </summary>
    public IReadOnlyList<object?> ToValues() => Array.AsReadOnly<object?>([1, Zone, E0, Eu, Ev, N0, Nu, Nv]);

    public static HazardPhotoPlacement? FromValues(IReadOnlyList<object?>? values)
    {
        // Boxed types must match exactly; for example, a long zone or an int coefficient gives
        // null.
        if (values == null || values.Count != 8 || values[0] is not int version || version != 1 ||
            values[1] is not int zone || values.Skip(2).Any(value => value is not double)) return null;
        // A constructor rejection also gives null instead of an exception.
        try { return new(zone, (double)values[2]!, (double)values[3]!, (double)values[4]!, (double)values[5]!, (double)values[6]!, (double)values[7]!); }
        catch (ArgumentException) { return null; }
    }

    public static HazardPhotoPlacement Create(FetchedImage image, double headingDeg, CropFrame? frame = null)
    {
        if (image.WidthPx < 1 || image.HeightPx < 1 || !double.IsFinite(image.PixelSizeM) || image.PixelSizeM <= 0 || !double.IsFinite(headingDeg))
            throw new ArgumentException(UiText.Get("HazardPhotoPlacement.Text002", Language.Japanese));
        var plan = ImageProcessor.Plan(image.WidthPx, image.HeightPx, headingDeg, frame, image.Coverage);
        return Create(image, plan);
    }

    public static HazardPhotoPlacement? TryCreate(FetchedImage image, ImageProcessingPlan? plan)
    {
        // Unlike Create, an unusable plan gives null instead of throwing.
        if (plan is null || plan.Width < 1 || plan.Height < 1 || plan.Mode is not
            (ImageProcessingMode.Square or ImageProcessingMode.PixelCrop or ImageProcessingMode.WorldFrame) ||
            !float.IsFinite(plan.Angle) || !float.IsFinite(plan.TargetX) || !float.IsFinite(plan.TargetY) ||
            !float.IsFinite(plan.SourceX) || !float.IsFinite(plan.SourceY)) return null;
        if (plan.Mode == ImageProcessingMode.Square && (plan.Width != image.WidthPx || plan.Height != image.HeightPx))
            return null;
        // The crop rectangle must lie entirely inside the image.
        if (plan.Mode == ImageProcessingMode.PixelCrop && (plan.CropX < 0 || plan.CropY < 0 ||
            plan.CropX > image.WidthPx - plan.Width || plan.CropY > image.HeightPx - plan.Height)) return null;
        try { return Create(image, plan); }
        catch (ArgumentException) { return null; }
    }

    static HazardPhotoPlacement Create(FetchedImage image, ImageProcessingPlan plan)
    {
        if (image.WidthPx < 1 || image.HeightPx < 1 || !double.IsFinite(image.PixelSizeM) || image.PixelSizeM <= 0)
            throw new ArgumentException(UiText.Get("HazardPhotoPlacement.Text003", Language.Japanese));
        double originE, originN;
        int zone;
        // A stored UTM origin is used only when easting, northing and zone are all present.
        // Otherwise the top-left corner is derived from the centre: half the width west and half
        // the height north.
        if (image.OriginEastingM is double knownEasting && image.OriginNorthingM is double knownNorthing && image.UtmZone is int knownZone)
        { originE = knownEasting; originN = knownNorthing; zone = knownZone; }
        else
        {
            var centre = Utm.FromLatLng(image.Center.Lat, image.Center.Lng);
            zone = centre.Zone;
            originE = centre.E - image.WidthPx * image.PixelSizeM / 2;
            originN = centre.N + image.HeightPx * image.PixelSizeM / 2;
        }
        double m = image.PixelSizeM;
        // The bottom-left output corner is u = v = 0. u = 1 is the right edge and v = 1 is the top
        // edge.
        var origin = plan.OutputToSource(0, plan.Height);
        var right = plan.OutputToSource(plan.Width, plan.Height);
        var up = plan.OutputToSource(0, 0);
        // Source y grows downward, so northing terms are negated. If OutputToSource were the
        // identity, this would give E0 = originE, N0 = originN − Height·m, Eu = Width·m and Nv =
        // Height·m.
        return new HazardPhotoPlacement(zone,
            originE + origin.SourceX * m, (right.SourceX - origin.SourceX) * m, (up.SourceX - origin.SourceX) * m,
            originN - origin.SourceY * m, -(right.SourceY - origin.SourceY) * m, -(up.SourceY - origin.SourceY) * m);
    }

    /// <summary>
    /// Returns a fixed label, not the coordinates.
    /// </summary>
    public override string ToString() => "写真の位置の控え";
}
