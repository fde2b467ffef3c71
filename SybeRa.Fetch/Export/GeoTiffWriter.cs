/*
 * Encodes a height table's elevation grid as a little-endian GeoTIFF of 32-bit floats,
 * zlib-compressed in 16-row strips, with its top-left corner placed at the origin easting and
 * northing in a UTM zone. Strips are compressed first and the tags are laid out next. Then the
 * header, directory, out-of-line tag data and strips are written in that order.
 */
using System.IO.Compression;
using System.Text;
using SybeRa.Core;

namespace SybeRa.Fetch.Export;
public static class GeoTiffWriter {
	public const float NoData = -9999;
	public const int RowsPerStrip = 16;
	private sealed class Tag(ushort type, uint count, byte[] data) {
		public ushort Type { get; } = type;
		public uint Count { get; } = count;
		public byte[] Data { get; set; } = data;
		public uint Offset { get; set; }
	}
	/// <summary>
	/// The cell count is checked as a long so that columns times rows cannot overflow.
	/// </summary>
	public static byte[] Write(HeightTable table) {
		if (table.Elevation is not { } elevation || table.OriginEastingM is not double east || table.OriginNorthingM is not double north || table.UtmZone is not int zone || zone is < 1 or > 60
			|| table.Columns <= 0 || table.Rows <= 0 || (long)table.Columns * table.Rows != elevation.Values.Length || !double.IsFinite(east)
			|| !double.IsFinite(north) || !double.IsFinite(table.CellSizeM) || table.CellSizeM <= 0) throw new ArgumentException("元の高さと格子の位置を確かめてください。");
		var strips = new List<byte[]>();
		for (int start = 0; start < table.Rows; start += RowsPerStrip) {
			using MemoryStream raw = new();
			using (ZLibStream z = new(raw, CompressionLevel.Optimal, true))
			using (BinaryWriter writer = new(z, Encoding.UTF8, true))
				for (int i = start * table.Columns, end = Math.Min(start + RowsPerStrip, table.Rows) * table.Columns; i < end; i++)
					writer.Write(elevation.At(i) is double value ? (float)value : NoData);
			strips.Add(raw.ToArray());
		}
		// The sorted dictionary keeps directory entries in ascending tag order, as TIFF requires.
		var tags = new SortedDictionary<ushort, Tag>();
		void Add(ushort id, ushort type, uint count, byte[] bytes) => tags.Add(id, new(type, count, bytes));
		void Short(ushort id, ushort value) => Add(id, 3, 1, Bytes(w => w.Write(value)));
		void Long(ushort id, uint value) => Add(id, 4, 1, Bytes(w => w.Write(value)));
		Long(256, (uint)table.Columns); Long(257, (uint)table.Rows); Short(258, 32); Short(259, 8); Short(262, 1);
		// Strip offsets start as zeros of their final length, so the layout below reserves their
		// space before the offsets are known.
		Add(273, 4, (uint)strips.Count, new byte[strips.Count * 4]); Short(277, 1); Long(278, RowsPerStrip);
		Add(279, 4, (uint)strips.Count, Bytes(w => { foreach (byte[] s in strips) w.Write((uint)s.Length); }));
		Short(284, 1); Short(317, 1); Short(339, 3);
		Add(33550, 12, 3, Bytes(w => { w.Write(table.CellSizeM); w.Write(table.CellSizeM); w.Write(0.0); }));
		Add(33922, 12, 6, Bytes(w => { w.Write(0.0); w.Write(0.0); w.Write(0.0); w.Write(east); w.Write(north); w.Write(0.0); }));
		// The GeoKey directory is a header followed by four-value keys. The projected code is
		// 32600 plus the zone.
		ushort[] keys = [1, 1, 0, 5, 1024, 0, 1, 1, 1025, 0, 1, 1, 3072, 0, 1, (ushort)(32_600 + zone), 3076, 0, 1, 9001, 4099, 0, 1, 9001];
		Add(34735, 3, (uint)keys.Length, Bytes(w => { foreach (ushort key in keys) w.Write(key); }));
		Add(42113, 2, 6, Encoding.ASCII.GetBytes("-9999\0"));
		// The header is 8 bytes, then come a 2-byte count, 12 bytes per entry and a 4-byte next
		// pointer, so these 16 tags give 206. Tag data longer than 4 bytes follows from there,
		// each block padded to an even length.
		uint next = (uint)(10 + tags.Count * 12 + 4);
		foreach (Tag tag in tags.Values.Where(t => t.Data.Length > 4)) {
			tag.Offset = next; next = checked(next + (uint)(tag.Data.Length + 1 & ~1));
		}
		// Strips begin after all the out-of-line tag data, and each is also padded to an even
		// length.
		tags[273].Data = Bytes(w => { uint o = next; foreach (byte[] s in strips) { w.Write(o); o = checked(o + (uint)s.Length + (uint)(s.Length % 2)); } });
		using MemoryStream output = new();
		using (BinaryWriter w = new(output, Encoding.UTF8, true)) {
			w.Write((ushort)0x4949); w.Write((ushort)42); w.Write(8u); w.Write((ushort)tags.Count);
			foreach (var tag in tags) {
				w.Write(tag.Key); w.Write(tag.Value.Type); w.Write(tag.Value.Count);
				// Values of 4 bytes or fewer are stored inline and zero-padded to 4 bytes.
				if (tag.Value.Data.Length > 4) w.Write(tag.Value.Offset); else { w.Write(tag.Value.Data); w.Write(new byte[4 - tag.Value.Data.Length]); }
			}
			w.Write(0u);
			foreach (Tag tag in tags.Values.Where(t => t.Data.Length > 4)) { w.Write(tag.Data); if (tag.Data.Length % 2 != 0) w.Write((byte)0); }
			foreach (byte[] strip in strips) { w.Write(strip); if (strip.Length % 2 != 0) w.Write((byte)0); }
		}
		return output.ToArray();
	}
	private static byte[] Bytes(Action<BinaryWriter> write) {
		using MemoryStream stream = new(); using (BinaryWriter writer = new(stream)) write(writer); return stream.ToArray();
	}
}
