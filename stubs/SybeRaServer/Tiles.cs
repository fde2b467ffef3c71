// Stand-in for the SybeRa server: hazard and base-map tiles drawn for z/x/y instead of fetched from GSI.
using SybeRa.Core;

namespace SybeRaServer;

/// <summary>256 × 256 画素のタイルを z/x/y から描く。</summary>
internal static class Tiles
{
    private const int Size = 256;

    // 浸水の深さの凡例の色(0.5 m 未満から 20 m 以上まで)
    private static readonly (double Below, byte R, byte G, byte B)[] DepthColors =
    [
        (0.5, 247, 245, 169), (3, 255, 216, 192), (5, 255, 183, 183),
        (10, 255, 145, 145), (20, 242, 133, 201), (double.MaxValue, 220, 122, 220),
    ];

    /// <summary>
    /// ハザードの層のタイル。浸水の層は地面が層ごとの水位より低いところを深さの色で、
    /// ほかの層は高いところを黄と赤で塗る。何も無いタイルは null(GSI の 404 にあたる)。
    /// </summary>
    internal static byte[]? Hazard(string tileName, int z, int x, int y)
    {
        var level = 8 + (double)(tileName.Aggregate(2166136261u, (hash, c) => (hash ^ c) * 16777619u) % 9);
        var flood = tileName.Contains("flood") || tileName.Contains("tsunami")
            || tileName.Contains("takashio") || tileName.Contains("naisui");
        var rgba = new byte[Size * Size * 4];
        var any = false;
        for (var row = 0; row < Size; row++)
        {
            for (var column = 0; column < Size; column++)
            {
                var point = At(z, x * Size + column + 0.5, y * Size + row + 0.5);
                var ground = World.Ground(point.Lat, point.Lng);
                (byte R, byte G, byte B)? color = null;
                if (flood && level - ground is > 0 and var depth)
                {
                    var band = DepthColors.First(entry => depth < entry.Below);
                    color = (band.R, band.G, band.B);
                }
                else if (!flood && ground - level - 10 is > 0 and var rise)
                {
                    color = rise > 4 ? ((byte)230, (byte)0, (byte)0) : ((byte)255, (byte)230, (byte)0);
                }
                if (color is not { } paint)
                    continue;
                var at = (row * Size + column) * 4;
                (rgba[at], rgba[at + 1], rgba[at + 2], rgba[at + 3]) = (paint.R, paint.G, paint.B, 255);
                any = true;
            }
        }
        return any ? Png.Encode(Size, Size, 4, rgba) : null;
    }

    /// <summary>
    /// 下に敷く地図のタイル。"seamlessphoto" は写真と同じ街を、"pale" は淡い地図を描く。
    /// 街の升目が見分けられない縮尺(z &lt; 12)と UTM の外は地の色だけにする。
    /// </summary>
    internal static byte[] Basemap(string layer, int z, int x, int y)
    {
        var pale = layer == "pale";
        var pixels = new byte[Size * Size * 3];
        var (north, west) = At(z, x * Size, y * Size);
        var (south, east) = At(z, (x + 1) * Size, (y + 1) * Size);
        (double E, double N, int Zone)[]? corners = null;
        if (z >= 12 && south >= 0 && north <= 84)
        {
            var zone = Utm.ZoneOf((west + east) / 2);
            corners = [Utm.FromLatLng(north, west, zone), Utm.FromLatLng(north, east, zone),
                Utm.FromLatLng(south, west, zone), Utm.FromLatLng(south, east, zone)];
        }
        for (var row = 0; row < Size; row++)
        {
            var v = (row + 0.5) / Size;
            for (var column = 0; column < Size; column++)
            {
                var u = (column + 0.5) / Size;
                (byte R, byte G, byte B) color = pale ? ((byte)240, (byte)240, (byte)236) : ((byte)96, (byte)120, (byte)90);
                if (corners is not null)
                {
                    var e = (1 - v) * ((1 - u) * corners[0].E + u * corners[1].E) + v * ((1 - u) * corners[2].E + u * corners[3].E);
                    var n = (1 - v) * ((1 - u) * corners[0].N + u * corners[1].N) + v * ((1 - u) * corners[2].N + u * corners[3].N);
                    color = pale ? Pale(World.Color(corners[0].Zone, e, n)) : World.Color(corners[0].Zone, e, n);
                }
                var at = (row * Size + column) * 3;
                (pixels[at], pixels[at + 1], pixels[at + 2]) = color;
            }
        }
        return Png.Encode(Size, Size, 3, pixels);
    }

    /// <summary>写真の色を淡い地図の色に寄せる。</summary>
    private static (byte, byte, byte) Pale((byte R, byte G, byte B) photo)
    {
        var level = (photo.R * 3 + photo.G * 6 + photo.B) / 10;
        return ((byte)(200 + level / 5), (byte)(200 + level / 5), (byte)(196 + level / 5));
    }

    /// <summary>z の世界の画素(列, 行)の緯度・経度。</summary>
    private static LatLng At(int z, double column, double row) =>
        HazardPdfGeometry.LatLngAt(column / (Size * (double)(1 << z)), row / (Size * (double)(1 << z)));
}
