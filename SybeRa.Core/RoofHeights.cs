/*
 * Turns photo pixels into roof heights and places their labels on a rotated, cropped drawing. Read
 * and ReadGround map a pixel to one cell per height table through Cells, then take the first table
 * in order that answers. When a roof seam map is not empty, ReadCell can switch to a joined or
 * donor plane and its slope. Annotations feeds in-frame points through Marks and ToOutputMm, which
 * share ToFrame's rotation. LayoutMarks then places each label while avoiding the marks and the
 * note bands from NoteBoxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core;

public static partial class RoofHeights
{
    public const int MaxPoints = 100;
    public const int LabelShelfMaxPoints = 50;
    public const int NearOnlyAbovePoints = 10;
    /// <summary>
    /// Multiples of the text height; NoteBoxes uses them as the bottom offsets of the attribution
    /// and disclaimer bands.
    /// </summary>
    public const double AttributionOffsetRatio = 1.0;
    public const double DisclaimerOffsetRatio = 2.8;

    public static string MaxPointsMessage => UiText.Format("RoofHeights.Text043", MaxPoints);

    public static RoofReading Read(FetchedImage image, double pixelX, double pixelY) =>
        Read(image, pixelX, pixelY, null);

    /// <summary>
    /// With no tables, HasTables is false. If tables exist but none measures the pixel, HasTables
    /// is true with a null height. Otherwise the first table, in order, whose ReadCell gives a
    /// reading wins.
    /// </summary>
    public static RoofReading Read(FetchedImage image, double pixelX, double pixelY, double? groundM)
    {
        var tables = image.Heights ?? Array.Empty<HeightTable>();
        if (tables.Count == 0) return new RoofReading(false, null, false);
        // The seam map is built once per call from all tables, so every cell check sees the same
        // joined planes.
        var seams = RoofSeamMap.For(tables);
        foreach (var (index, cell) in Cells(image, tables, pixelX, pixelY))
            if (ReadCell(tables, seams, index, cell, groundM) is { } reading) return reading;
        return new RoofReading(true, null, false);
    }

    internal static RoofReading? ReadCell(
        IReadOnlyList<HeightTable> tables,
        RoofSeamMap seams,
        int index,
        int cell,
        double? groundM)
    {
        var table = tables[index];
        // A null here makes the caller move on to the next table. Passing whether a ground height
        // was given lets the table pick which value counts as a measurement.
        if (table.MeasurementValue(cell, groundM is not null) is not { } elevation) return null;
        (int table, int face)? plane = null;
        // A plane comes from a donor entry for this cell first. Failing that, it is the cell's own
        // face, but only if the seam map joins that face to something. With an empty map, the
        // plain per-cell path is always used.
        if (!seams.IsEmpty)
        {
            if (seams.DonorOf(index, cell) is { } donor) plane = donor;
            else if (table.Slopes?.FaceAt(cell) is { } face
                     && seams.JoinedOf(tables, (index, face)) is not null)
                plane = (index, face);
        }
        if (groundM is null)
        {
            if (plane is not { } source)
                return new RoofReading(true, elevation,
                    table.LowQuality, table.SlopeOf(cell), table.WarpedAt(cell),
                    RoofSlopeAbsence.Reason(table));
            var reference = RoofSeamMap.PlaneElevation(tables, source, index, cell);
            // Without a chosen ground, a plane reading is measured against the seam map's local
            // ground for that plane. If either the plane elevation or that ground is missing, the
            // cell's own value is kept.
            double above = reference is { } planeElevation
                && seams.GroundOf(tables, source) is { } local
                    ? Above(planeElevation, local)
                    : elevation;
            // The result is low quality if either the cell's table or the plane's table is. The
            // slope-absence reason is dropped because a plane slope is being supplied.
            return new RoofReading(true, above,
                table.LowQuality || tables[source.table].LowQuality,
                SeamSlope(tables, seams, source), table.WarpedAt(cell), null);
        }
        if (plane is not { } adjusted)
            return new RoofReading(true, Above(elevation, groundM!.Value),
                table.LowQuality, table.SlopeOf(cell), table.WarpedAt(cell),
                RoofSlopeAbsence.Reason(table));
        var seam = RoofSeamMap.PlaneElevation(tables, adjusted, index, cell);
        // With a ground height, the plane elevation is preferred over the cell value. Either one
        // is reduced to metres above that ground.
        return new RoofReading(true, Above(seam ?? elevation, groundM!.Value),
            table.LowQuality || tables[adjusted.table].LowQuality, SeamSlope(tables, seams, adjusted),
            table.WarpedAt(cell), null);
    }

    /// <summary>
    /// A joined unit's shared slope wins over the single face's own slope.
    /// </summary>
    private static RoofSlope? SeamSlope(
        IReadOnlyList<HeightTable> tables, RoofSeamMap seams, (int Table, int Face) source) =>
        seams.JoinedOf(tables, source) is { } unit
            ? unit.Slope
            : tables[source.Table].SlopeOfFace(source.Face);

    /// <summary>Metres above local ground, rendered to decimetre precision.</summary>
    private static double Above(double elevationM, double groundM) =>
        (double)Math.Max(0m, Math.Round((decimal)elevationM - (decimal)groundM, 1,
            MidpointRounding.AwayFromZero));

    /// <summary>
    /// The cell that <see cref="Read"/> uses under a photo pixel: the first table, in order,
    /// whose cell there has a measurement. Null where no table measures that spot.
    /// </summary>
    internal static (int Table, int Cell)? Locate(
        FetchedImage image, double pixelX, double pixelY, bool groundSpecified)
    {
        var tables = image.Heights ?? Array.Empty<HeightTable>();
        foreach (var (index, cell) in Cells(image, tables, pixelX, pixelY))
            if (tables[index].HasMeasurement(cell, groundSpecified)) return (index, cell);
        return null;
    }

    /// <summary>
    /// Each table's cell under a photo pixel, in table order. The pixel goes to UTM from the
    /// photo's top-left origin; a table without an origin is laid from the photo's top-left.
    /// </summary>
    internal static IEnumerable<(int Index, int Cell)> Cells(
        FetchedImage image, IReadOnlyList<HeightTable> tables, double pixelX, double pixelY)
    {
        // Pixel offsets become metres from the photo's top-left. Going down the photo means going
        // south, so northing is reduced below.
        var eastFromLeftM = pixelX * image.PixelSizeM;
        var southFromTopM = pixelY * image.PixelSizeM;
        for (var index = 0; index < tables.Count; index++)
        {
            var table = tables[index];
            int? cell;
            if (table.OriginEastingM is null) cell = table.CellAtPixel(eastFromLeftM, southFromTopM);
            else if (image.OriginEastingM is { } east && image.OriginNorthingM is { } north)
                cell = table.CellAtPosition(east + eastFromLeftM, north - southFromTopM);
            else cell = null;
            if (cell is { } found) yield return (index, found);
        }
    }

    /// <summary>
    /// Ground can be chosen only when there is at least one table and every table carries an
    /// elevation grid. This is what lets ReadGround use table.Elevation without a null check.
    /// </summary>
    public static bool CanChooseGround(FetchedImage image) =>
        image.Heights is { Count: > 0 } && image.Heights.All(table => table.Elevation is not null);

    public static GroundReading ReadGround(FetchedImage image, double pixelX, double pixelY)
    {
        var tables = image.Heights ?? Array.Empty<HeightTable>();
        if (tables.Count == 0) return new GroundReading(GroundReadingKind.NoTables);
        if (!CanChooseGround(image)) return new GroundReading(GroundReadingKind.NoElevation);
        foreach (var (index, cell) in Cells(image, tables, pixelX, pixelY))
        {
            var table = tables[index];
            // A table with no elevation at this cell is skipped. The first table that has one
            // decides the result: OnRoof if the cell is roof, otherwise Ok with that elevation.
            if (table.Elevation.At(cell) is not { } elevation) continue;
            return table.IsRoof(cell) ? new GroundReading(GroundReadingKind.OnRoof)
                : new GroundReading(GroundReadingKind.Ok, elevation);
        }
        return new GroundReading(GroundReadingKind.Unknown);
    }

    public static bool InFrame(RoofPoint point, int photoWidthPx, int photoHeightPx,
        double headingDeg, CropFrame frame)
    {
        var (rightPx, downPx) = ToFrame(point.X, point.Y, photoWidthPx, photoHeightPx, headingDeg);
        return rightPx >= frame.Left && rightPx <= frame.Right
            && downPx >= frame.Top && downPx <= frame.Bottom;
    }

    public static IReadOnlyList<RoofMark> Marks(
        IReadOnlyList<RoofPoint> points, int photoWidthPx, int photoHeightPx,
        double headingDeg, CropFrame frame, double pixelSizeM,
        RoofLabelStyle style = RoofLabelStyle.Full) =>
        Marks(
            points,
            photoWidthPx,
            photoHeightPx,
            headingDeg,
            frame,
            pixelSizeM,
            style,
            points,
            points.Count);

    /// <summary>
    /// The text comes from points, but label mode and slope-absence checks look at measured at the
    /// same index. Both lists therefore need the same order and at least as many entries as points.
    /// Slope-absence reasons are looked up only when an image is passed.
    /// </summary>
    private static IReadOnlyList<RoofMark> Marks(
        IReadOnlyList<RoofPoint> points,
        int photoWidthPx,
        int photoHeightPx,
        double headingDeg,
        CropFrame frame,
        double pixelSizeM,
        RoofLabelStyle style,
        IReadOnlyList<RoofPoint> measured,
        int labelPointCount,
        FetchedImage? image = null,
        bool groundSpecified = false)
    {
        var marks = new List<RoofMark>();
        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            // Points outside the crop get no mark, so the result can be shorter than the input.
            if (InFrame(point, photoWidthPx, photoHeightPx, headingDeg, frame))
            {
                var (xMm, yMm) = ToOutputMm(
                    point.X, point.Y, photoWidthPx, photoHeightPx, headingDeg, frame, pixelSizeM);
                marks.Add(new RoofMark(xMm, yMm, RoofHeightText.DrawingLabel(
                    point.HeightM, point.Slope, style,
                    RoofHeightText.PointLabelMode(measured[index], point, labelPointCount).SlopeAvailable,
                    image is null ? null : RoofSlopeAbsence.AtPoint(image, measured[index], groundSpecified),
                    labelPointCount), RoofMarkKind.Point));
            }
        }
        return marks;
    }

    internal static (double XMm, double YMm) ToOutputMm(
        double pixelX, double pixelY, int photoWidthPx, int photoHeightPx,
        double headingDeg, CropFrame frame, double pixelSizeM)
    {
        var (rightPx, downPx) = ToFrame(pixelX, pixelY, photoWidthPx, photoHeightPx, headingDeg);
        // The frame's centre is moved to the middle of its pixel size. For example, Left −100,
        // Right 100 and WidthPx 200 map a rotated x of 0 to 100 px.
        var xPx = rightPx - ((frame.Left + frame.Right) / 2.0) + frame.WidthPx / 2.0;
        var yPx = downPx - ((frame.Top + frame.Bottom) / 2.0) + frame.HeightPx / 2.0;
        // The y value is flipped against the frame height so that millimetres run upward from the
        // frame's bottom.
        return (ImageGeometry.LengthMm(xPx, pixelSizeM),
                ImageGeometry.LengthMm(frame.HeightPx - yPx, pixelSizeM));
    }

    internal static bool InFrame(double pixelX, double pixelY, int photoWidthPx, int photoHeightPx,
        double headingDeg, CropFrame frame)
    {
        var (rightPx, downPx) =
            ToFrame(pixelX, pixelY, photoWidthPx, photoHeightPx, headingDeg);
        return rightPx >= frame.Left && rightPx <= frame.Right
            && downPx >= frame.Top && downPx <= frame.Bottom;
    }

    public static RoofAnnotations Annotations(
        FetchedImage image,
        double headingDeg,
        CropFrame frame,
        IReadOnlyList<RoofPoint> points,
        RoofLabelStyle style,
        bool groundSpecified,
        int? labelPointCount = null)
    {
        if (frame is null || points is null || points.Count <= 0) return RoofAnnotations.None;
        // Labels use the per-face slope list, while measured data and the disclaimer flags still
        // come from the original points. That includes points that fall outside the frame.
        var marked = RoofFaces.SlopeOncePerFace(image, points, headingDeg, frame, groundSpecified);
        var marks = Marks(marked, image.WidthPx, image.HeightPx, headingDeg, frame,
            image.PixelSizeM, style, points, labelPointCount ?? points.Count,
            image, groundSpecified);
        // If no point lands in the frame, there is no disclaimer either.
        if (marks.Count == 0) return RoofAnnotations.None;
        return new RoofAnnotations(
            marks,
            Disclaimer: RoofHeightText.Disclaimer(
            points.Any(point => point.LowQuality), style,
            groundSpecified, points.Any(point => point.Warped)));
    }

    public static IReadOnlyList<RoofMarkLayout> LayoutMarks(
        IReadOnlyList<RoofMark> marks,
        double textHeight,
        double markRadius,
        IReadOnlyList<UpBox>? avoid = null)
    {
        var labelHeight = textHeight * 1.3;
        var side = markRadius * 1.5;
        // Layout works with y pointing down, so each mark's y is negated. Every mark reserves a
        // square of twice its radius, and the optional avoid boxes are added with their tops
        // negated the same way.
        var occupied = marks.Select(mark => new LabelBox(
                mark.XMm - markRadius, -mark.YMm - markRadius,
                2 * markRadius, 2 * markRadius))
            .Concat((avoid ?? Array.Empty<UpBox>()).Select(note => new LabelBox(
                note.Left, -note.Top, note.Width, note.Height)))
            .ToArray();
        // Each label is first tried 1.5 mark radii to the right of and above its mark, with a gap
        // of 0.2 text heights. Its height is 1.3 text heights.
        var placed = RoofLabelLayout.Place(
            marks.Select(mark => (mark.XMm, -mark.YMm,
                RoofHeightText.EstimatedWidth(mark.Label, textHeight), labelHeight)).ToArray(),
            side, -side - labelHeight, textHeight * 0.2, occupied);
        // Placed boxes come back in input order and are turned back to y-up by negating their
        // bottom edge.
        return marks.Select((mark, index) =>
                new RoofMarkLayout(mark, placed[index].Box.Left,
                    -placed[index].Box.Bottom, placed[index].Moved))
            .ToArray();
    }

    public static IReadOnlyList<UpBox> NoteBoxes(
        string attribution, string? disclaimer, double textHeight)
    {
        // Each band is widened by 0.15 text heights on both sides and is 1.3 text heights tall.
        // For a text height of 2, the attribution band gets 1.7 and 4.3 as its first two values.
        UpBox Band(string text, double bottom) => new(
            textHeight * AttributionOffsetRatio - textHeight * 0.15,
            bottom + textHeight * 1.15,
            RoofHeightText.EstimatedWidth(text, textHeight) + textHeight * 0.3,
            textHeight * 1.3);
        var notes = new List<UpBox> { Band(attribution, textHeight * AttributionOffsetRatio) };
        // A null or empty disclaimer adds no second band.
        if (!string.IsNullOrEmpty(disclaimer))
            notes.Add(Band(disclaimer, textHeight * DisclaimerOffsetRatio));
        return notes;
    }

    // The marked point rotated by the heading into the frame's own axes:
    // x-right, y-down, with the image centre at the origin.
    private static (double RightPx, double DownPx) ToFrame(
        double pixelX, double pixelY, int widthPx, int heightPx, double headingDeg)
    {
        // The rotation is about the image centre. At a heading of 90°, a point 10 px right of
        // centre ends at (0, −10).
        var radians = headingDeg * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var centredX = pixelX - widthPx / 2.0;
        var centredY = pixelY - heightPx / 2.0;
        return (centredX * cos + centredY * sin, -centredX * sin + centredY * cos);
    }

    internal static (IReadOnlyList<HeightTable>? Tables, string? UnavailableMissing) Combine(
        IEnumerable<FetchedImage> photos,
        IEnumerable<IReadOnlyList<UtmBox>?>? visible = null)
    {
        var images = photos.ToArray();
        // Without visible areas, every photo's tables are used whole. Otherwise, entry i clips the
        // tables of photo i, and a null entry leaves them whole.
        var areas = visible?.ToArray() ?? new IReadOnlyList<UtmBox>?[images.Length];
        var tables = images
            .SelectMany((photo, index) => (photo.Heights ?? Array.Empty<HeightTable>()).Select(table =>
            {
                var area = areas[index];
                return area is null ? table : table.LimitTo(area);
            })).ToArray();
        // Only when no photo gives any table is the first non-null missing-heights code reported.
        // Otherwise that code is null.
        return tables.Length == 0
            ? (null, images.Select(photo => photo.HeightsMissing).FirstOrDefault(code => code is not null))
            : (tables, null);
    }
}

/// <summary>
/// HeightM stays null when no table measures the pixel. HasTables separates that case from an image
/// that has no height tables at all.
/// </summary>
public readonly record struct RoofReading(
    bool HasTables, double? HeightM, bool LowQuality, RoofSlope? Slope = null,
    bool Warped = false, string? SlopesMissing = null);
