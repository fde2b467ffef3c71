// Stand-in for the SybeRa server: a made-up town computed from coordinates, drawn as photos and measured as heights.
using System.IO.Compression;
using SybeRa.Core;

namespace SybeRaServer;

/// <summary>
/// 座標だけから決まる架空の街。UTM の 40 m ごとの街区が道に囲まれ、建物か公園を 1 つ持つ。
/// 同じ座標はいつも同じに描かれるので、となり合う写真や高さの表はつながる。
/// </summary>
internal static class World
{
    private const double Block = 40;
    private const double HalfRoad = 4;

    /// <summary>写真の範囲と、それに合わせた高さの表のます目。</summary>
    internal sealed record Frame(int Zone, double OriginE, double OriginN, int WidthPx, int HeightPx, double PixelSizeM)
    {
        public double CellM => Math.Max(PixelSizeM, 0.5);
        public int Columns => (int)Math.Ceiling(WidthPx * PixelSizeM / CellM - 1e-9);
        public int Rows => (int)Math.Ceiling(HeightPx * PixelSizeM / CellM - 1e-9);

        /// <summary>中心と半径から、画素の升目にそろえた範囲を決める。</summary>
        public static Frame Around(LatLng center, double radiusM, double pixelSizeM)
        {
            var (east, north, zone) = Utm.FromLatLng(center.Lat, center.Lng);
            var size = Math.Max(1, (int)Math.Round(2 * radiusM / pixelSizeM));
            return new Frame(zone,
                Math.Round((east - size * pixelSizeM / 2) / pixelSizeM) * pixelSizeM,
                Math.Round((north + size * pixelSizeM / 2) / pixelSizeM) * pixelSizeM,
                size, size, pixelSizeM);
        }
    }

    /// <summary>切妻か陸屋根の建物。切妻の面は棟の南(西)が 0、北(東)が 1。</summary>
    internal readonly record struct Building(
        double West, double South, double East, double North, double EaveM, double SlopeDeg, bool RidgeEastWest, int Palette)
    {
        public bool Contains(double e, double n) => e >= West && e < East && n >= South && n < North;

        public int FaceAt(double e, double n) =>
            SlopeDeg == 0 ? 0 : RidgeEastWest ? (n < (South + North) / 2 ? 0 : 1) : (e < (West + East) / 2 ? 0 : 1);

        public double HeightAt(double e, double n) =>
            EaveM + Math.Tan(SlopeDeg * Math.PI / 180)
                * (RidgeEastWest ? Math.Min(n - South, North - n) : Math.Min(e - West, East - e));
    }

    /// <summary>地面の標高(m)。緯度・経度のなめらかな関数で、どこでも 1〜29 m。</summary>
    internal static double Ground(double lat, double lng) =>
        15 + 7 * Math.Sin(lat * 157) + 5 * Math.Cos(lng * 131) + 2 * Math.Sin((lat + lng) * 411);

    internal static (long X, long Y) BlockOf(double e, double n) =>
        ((long)Math.Floor(e / Block), (long)Math.Floor(n / Block));

    /// <summary>街区の建物。公園なら null。</summary>
    internal static Building? BuildingOf(int zone, long bx, long by)
    {
        var hash = Hash(zone, bx, by);
        if (hash % 7 == 0)
            return null;
        double Pick(int shift, double min, double max) => min + ((hash >> shift) & 0xFF) / 255.0 * (max - min);
        var width = Pick(8, 10, 26);
        var depth = Pick(16, 10, 26);
        var west = bx * Block + HalfRoad + 2 + Pick(24, 0, Block - 2 * HalfRoad - 4 - width);
        var south = by * Block + HalfRoad + 2 + Pick(32, 0, Block - 2 * HalfRoad - 4 - depth);
        var flat = ((hash >> 40) & 3) == 0;
        return new Building(west, south, west + width, south + depth,
            flat ? Pick(42, 6, 30) : Pick(42, 3, 7),
            flat ? 0 : new[] { 15.0, 20.0, 25.0, 30.0 }[(hash >> 50) & 3],
            ((hash >> 52) & 1) == 0,
            (int)((hash >> 56) & 3));
    }

    /// <summary>真上から見た色。古い白黒の写真なら灰色にする。</summary>
    internal static (byte R, byte G, byte B) Color(int zone, double e, double n, bool gray = false)
    {
        var (bx, by) = BlockOf(e, n);
        var x = e - bx * Block;
        var y = n - by * Block;
        var noise = (int)(Hash(zone, (long)Math.Floor(e * 2), (long)Math.Floor(n * 2)) % 13) - 6;
        (int R, int G, int B) color;
        if (x < HalfRoad || x >= Block - HalfRoad || y < HalfRoad || y >= Block - HalfRoad)
            color = (92, 94, 98);
        else if (BuildingOf(zone, bx, by) is not { } building)
            color = Hash(zone, (long)Math.Floor(e / 4), (long)Math.Floor(n / 4)) % 3 == 0 ? (48, 92, 44) : (104, 146, 84);
        else if (!building.Contains(e, n))
            color = (168, 160, 140);
        else if (building.SlopeDeg == 0)
            color = (180, 178, 172);
        else
        {
            var roof = new (int, int, int)[] { (150, 70, 60), (70, 80, 100), (110, 110, 115), (60, 100, 90) }[building.Palette];
            // 日の当たる南・東の面を明るく
            var light = building.RidgeEastWest ? building.FaceAt(e, n) == 0 : building.FaceAt(e, n) == 1;
            var factor = light ? 1.15 : 0.8;
            color = ((int)(roof.Item1 * factor), (int)(roof.Item2 * factor), (int)(roof.Item3 * factor));
        }
        color = (color.R + noise, color.G + noise, color.B + noise);
        if (gray)
        {
            var level = (color.R * 3 + color.G * 6 + color.B) / 10;
            color = (level, level, level);
        }
        return (Clamp(color.R), Clamp(color.G), Clamp(color.B));
    }

    /// <summary>範囲の写真を PNG で描く。</summary>
    internal static byte[] Photo(Frame frame, bool gray = false)
    {
        var pixels = new byte[frame.WidthPx * frame.HeightPx * 3];
        Parallel.For(0, frame.HeightPx, row =>
        {
            var n = frame.OriginN - (row + 0.5) * frame.PixelSizeM;
            for (var column = 0; column < frame.WidthPx; column++)
            {
                var (r, g, b) = Color(frame.Zone, frame.OriginE + (column + 0.5) * frame.PixelSizeM, n, gray);
                var at = (row * frame.WidthPx + column) * 3;
                pixels[at] = r;
                pixels[at + 1] = g;
                pixels[at + 2] = b;
            }
        });
        return Png.Encode(frame.WidthPx, frame.HeightPx, 3, pixels);
    }

    /// <summary>
    /// 範囲の高さの表(地面からの高さと、基準からの標高)。
    /// <paramref name="withFaces"/> なら屋根の面と面ごとの平面も添える。
    /// </summary>
    internal static HeightTable Heights(Frame frame, bool withFaces)
    {
        var columns = frame.Columns;
        var rows = frame.Rows;
        var cell = frame.CellM;
        var width = columns * cell;
        var height = rows * cell;
        // 標高は四隅の緯度・経度から内挿した位置で求める
        var corners = new[]
        {
            Utm.ToLatLng(frame.OriginE, frame.OriginN, frame.Zone),
            Utm.ToLatLng(frame.OriginE + width, frame.OriginN, frame.Zone),
            Utm.ToLatLng(frame.OriginE, frame.OriginN - height, frame.Zone),
            Utm.ToLatLng(frame.OriginE + width, frame.OriginN - height, frame.Zone),
        };
        LatLng At(double u, double v) => new(
            (1 - v) * ((1 - u) * corners[0].Lat + u * corners[1].Lat) + v * ((1 - u) * corners[2].Lat + u * corners[3].Lat),
            (1 - v) * ((1 - u) * corners[0].Lng + u * corners[1].Lng) + v * ((1 - u) * corners[2].Lng + u * corners[3].Lng));
        var middle = At(0.5, 0.5);
        var baseM = Math.Round(Ground(middle.Lat, middle.Lng));

        var values = new short[columns * rows];
        var elevation = new short[columns * rows];
        var faceIds = new short[columns * rows];
        var faces = new Dictionary<(long, long, int), short>();
        var slopes = new List<RoofSlope?>();
        var planes = new List<RoofPlane?>();
        var groups = new List<RoofSlope>();
        for (var row = 0; row < rows; row++)
        {
            var n = frame.OriginN - (row + 0.5) * cell;
            for (var column = 0; column < columns; column++)
            {
                var e = frame.OriginE + (column + 0.5) * cell;
                var index = row * columns + column;
                var (bx, by) = BlockOf(e, n);
                var above = 0.0;
                faceIds[index] = RoofSlopeTable.NoFace;
                if (BuildingOf(frame.Zone, bx, by) is { } building && building.Contains(e, n))
                {
                    above = building.HeightAt(e, n);
                    var key = (bx, by, building.FaceAt(e, n));
                    if (!faces.TryGetValue(key, out var id))
                    {
                        faces[key] = id = (short)slopes.Count;
                        slopes.Add(new RoofSlope(building.SlopeDeg));
                        planes.Add(Plane(frame, building, key.Item3, baseM, groups));
                    }
                    faceIds[index] = id;
                }
                var ground = At((column + 0.5) / columns, (row + 0.5) / rows);
                values[index] = (short)Math.Round(above / HeightTable.UnitM);
                elevation[index] = (short)Math.Round((Ground(ground.Lat, ground.Lng) + above - baseM) / HeightTable.UnitM);
            }
        }

        var table = new HeightTable(frame.OriginE, frame.OriginN, frame.Zone, cell, columns, rows, values, false, "HIGH",
            Elevation: new ElevationTable(baseM, elevation));
        return withFaces
            ? table with
            {
                Slopes = new RoofSlopeTable(faceIds, slopes),
                Planes = new RoofPlaneTable(baseM, cell, columns, planes, groups),
            }
            : table;
    }

    /// <summary>面の平面。表の左上を原点に、東へ x・南へ y の位置の標高が ZM + DzdE·x − DzdN·y(基準から)。</summary>
    private static RoofPlane Plane(Frame frame, Building building, int face, double baseM, List<RoofSlope> groups)
    {
        var group = groups.IndexOf(new RoofSlope(building.SlopeDeg));
        if (group < 0)
        {
            group = groups.Count;
            groups.Add(new RoofSlope(building.SlopeDeg));
        }
        var middle = Utm.ToLatLng((building.West + building.East) / 2, (building.South + building.North) / 2, frame.Zone);
        var ground = Ground(middle.Lat, middle.Lng) - baseM;
        var eave = ground + building.EaveM;
        var t = Math.Tan(building.SlopeDeg * Math.PI / 180);
        if (building.SlopeDeg == 0)
            return new RoofPlane(0, 0, eave, ground, group);
        return (building.RidgeEastWest, face) switch
        {
            (true, 0) => new RoofPlane(0, t, eave + t * (frame.OriginN - building.South), ground, group),
            (true, _) => new RoofPlane(0, -t, eave + t * (building.North - frame.OriginN), ground, group),
            (false, 0) => new RoofPlane(t, 0, eave + t * (frame.OriginE - building.West), ground, group),
            _ => new RoofPlane(-t, 0, eave + t * (building.East - frame.OriginE), ground, group),
        };
    }

    /// <summary>写真と高さの表の包み(RoofHeightPackage が読む zip)。</summary>
    internal static byte[] Package(byte[] image, HeightTable table) =>
        Zip([("image.png", image), .. RoofHeightPackage.Parts(table)]);

    /// <summary>あとから届ける屋根の面の包み(faces.json, faces.i16, planes.json)。</summary>
    internal static byte[] FacesPackage(HeightTable table) =>
        Zip(RoofHeightPackage.Parts(table).Where(part => part.Name is "faces.json" or "faces.i16" or "planes.json"));

    private static byte[] Zip(IEnumerable<(string Name, byte[] Bytes)> entries)
    {
        var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in entries)
            {
                using var stream = archive.CreateEntry(name, CompressionLevel.Fastest).Open();
                stream.Write(bytes);
            }
        }
        return memory.ToArray();
    }

    internal static ulong Hash(long a, long b, long c)
    {
        var x = (ulong)a * 0x9E3779B97F4A7C15UL ^ (ulong)b * 0xC2B2AE3D27D4EB4FUL ^ (ulong)c * 0x165667B19E3779F9UL;
        x ^= x >> 30;
        x *= 0xBF58476D1CE4E5B9UL;
        x ^= x >> 27;
        x *= 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }

    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
