using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public class RoofHeightsTests
{
    const double East = 500_000;
    const double North = 4_000_010;

    // A 20 × 20 px photo at 0.5 m a pixel whose top-left is (East, North).
    static FetchedImage Photo(params HeightTable[] tables) => new(
        [], 20, 20, 0.5, 0, "q", "2024", "test", new LatLng(36.1, 135.0),
        OriginEastingM: East, OriginNorthingM: North, UtmZone: 53, Heights: tables);

    /// <summary>
    /// Cells are 1 m square in UTM zone 53. Photo pixels are 0.5 m, so a pixel's cell is (x / 2, y
    /// / 2).
    /// </summary>
    static HeightTable Table(double east, double north, int columns, int rows, short fill) =>
        new(east, north, 53, 1.0, columns, rows, Enumerable.Repeat(fill, columns * rows).ToArray(), false, "q");

    [Fact]
    public void Locate_TakesTheFirstTableThatMeasuresThePixel()
    {
        // The first table covers the photo but measures nothing; the second, 4 m east and 4 m
        // south, measures 6 m everywhere. Pixel (10, 10) is 5 m east and 5 m south: its cell (1, 1).
        var blank = Table(East, North, 10, 10, HeightTable.NoData) with
        {
            Elevation = new ElevationTable(30, Enumerable.Repeat((short)50, 100).ToArray()),
        };
        // This table is offset 4 m east and 4 m south, with 4 × 4 cells of 6 m each.
        var measured = Table(East + 4, North - 4, 4, 4, 60);
        var image = Photo(blank, measured);

        // The result is (table index, row × columns + column). Pixel (10, 10) is 5 m in, which is
        // 1 m into the second table: cell (1, 1).
        Assert.Equal((1, 1 * 4 + 1), RoofHeights.Locate(image, 10, 10, false));
        // With a ground given only the first table has elevations.
        Assert.Equal((0, 5 * 10 + 5), RoofHeights.Locate(image, 10, 10, true));
        // North-west of the second table nothing measures heights.
        Assert.Null(RoofHeights.Locate(image, 2, 2, false));
    }

    // One building: face 0 over rows and columns 2..7 less a notch at its top right, and face 1
    // a single cell under its south-west corner (1 of 33 cells, below the 5 % share). Another
    // building, face 2, stands alone in the notch, inside the first one's box.
    static FetchedImage Buildings()
    {
        // Heights are stored in tenths of a metre: 90 is 9 m, 30 is 3 m and 10 is 1 m.
        const int size = 10;
        var values = new short[size * size];
        var faces = Enumerable.Repeat(RoofSlopeTable.NoFace, size * size).ToArray();
        for (var row = 2; row <= 7; row++)
            for (var column = 2; column <= 7; column++)
            {
                faces[row * size + column] = 0;
                values[row * size + column] = 50;
            }
        foreach (var notch in new[] { 2 * size + 5, 2 * size + 6, 2 * size + 7, 3 * size + 6 })
            faces[notch] = RoofSlopeTable.NoFace;
        faces[2 * size + 6] = 2;
        values[2 * size + 6] = 150;  // the other building
        values[4 * size + 6] = 90;   // highest inside the frame
        // Pixel x of column 7 is 14 or more, past the frame, so 12 m never counts.
        values[3 * size + 7] = 120;  // higher, but right of the frame
        values[7 * size + 2] = 30;   // lowest of face 0
        faces[8 * size + 2] = 1;
        values[8 * size + 2] = 10;   // the small face
        var table = Table(East, North, size, size, 0) with
        {
            Values = values,
            Slopes = new RoofSlopeTable(faces, [new RoofSlope(20), new RoofSlope(10), new RoofSlope(30)]),
        };
        return Photo(table);
    }

    [Fact]
    public void Extremes_AreTheBuildingsHighestAndLowestCellsInTheFrame()
    {
        var image = Buildings();
        // Heading 0: the frame keeps pixels x ≤ 14, i.e. columns 0..6.
        var frame = new CropFrame(-10, -10, 4, 10);
        // Pixel (8, 8) falls on cell (4, 4), on face 0, so this point picks the first building.
        var onFace = new RoofPoint(8, 8, 5, false);

        var building = Assert.Single(RoofExtremes.Compute(image, [onFace], 0, frame, null));
        // The highest cell (6, 4) at 9 m is reported at pixel (13, 9).
        At(13, 9, 9, building.Highest);
        // The lowest is cell (2, 7) at 3 m. The small face's 1 m is left out because it is under 5
        // %.
        At(5, 15, 3, building.Lowest);

        // A point on the small face brings it in.
        var onSmallFace = new RoofPoint(5, 17, 1, false);
        // Touching the small face brings it in, so the lowest becomes its 1 m cell.
        var touched = Assert.Single(RoofExtremes.Compute(image, [onFace, onSmallFace], 0, frame, null));
        At(5, 17, 1, touched.Lowest);
        At(13, 9, 9, touched.Highest);
    }

    [Fact]
    public void Extremes_MeasureAFaceAgainstItsStorey_WhereOnlyOneSeamedTableHasTiers()
    {
        // A flat 6 m roof, 12 × 10 m west of the photo, runs on over the seam into the photo's
        // table: there 4 × 10 m of it is tier 0, and tier 1 is an upper storey of two faces, 9 m
        // over 4 cells and 8 m over 20. Against the whole roof (184 cells) the 9 m face is 2 %,
        // under the 5 % a face needs; against its storey (24 cells) it is 13 %.
        static HeightTable Roof(double east, int columns, short[] faces, RoofPlane[] planes, int[]? tiers)
        {
            // Cells without a face are 0. Other cells take their plane's height in tenths of a
            // metre.
            var values = faces.Select(face => (short)(face < 0 ? 0 : planes[face].ZM * 10)).ToArray();
            return Table(east, North, columns, 10, 0) with
            {
                Values = values,
                Slopes = new RoofSlopeTable(faces, planes.Select(_ => (RoofSlope?)new RoofSlope(0)).ToArray()),
                Elevation = new ElevationTable(50, values),
                Planes = new RoofPlaneTable(
                    50, 1.0, columns, planes.Select(plane => (RoofPlane?)plane).ToArray(), [], TierOfFace: tiers),
            };
        }
        static RoofPlane Flat(double heightM) => new(0, 0, heightM, 0, -1);
        // All 120 cells are face 0 (the array is zeroed), a 6 m roof with no tiers.
        var west = Roof(East - 12, 12, new short[120], [Flat(6)], null);
        // Columns 0–3 are face 0. Cells 4–7 (4 cells) are face 1 and cells 8–47 in columns 4–7 (20
        // cells) are face 2. The total is 120 + 40 + 4 + 20 = 184.
        var faces = Enumerable.Range(0, 80).Select(cell => (short)(
            cell % 8 < 4 ? 0 : cell < 8 ? 1 : cell < 48 ? 2 : RoofSlopeTable.NoFace)).ToArray();
        // TierOfFace puts face 0 in tier 0 and faces 1 and 2 in tier 1.
        var image = Photo(west, Roof(East, 8, faces, [Flat(6), Flat(9), Flat(8)], [0, 1, 1]));

        // Pixel (2, 10) is 1 m east and 5 m south: column 1, row 5, on face 0.
        var onLowerRoof = new RoofPoint(2, 10, 6, false);
        var wholePhoto = new CropFrame(-10, -10, 10, 10);
        var building = Assert.Single(RoofExtremes.Compute(image, [onLowerRoof], 0, wholePhoto, null));
        // 9 m is found because the face is weighed against its storey, not the whole roof.
        Assert.Equal(9, building.Highest.HeightM, 6);
    }

    static void At(double x, double y, double heightM, RoofExtremePoint point)
    {
        Assert.Equal((x, y), (point.X, point.Y));
        Assert.Equal(heightM, point.HeightM, 6);
    }
}
