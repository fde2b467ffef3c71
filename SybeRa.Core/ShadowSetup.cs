/*
 * Picks the photo a shadow drawing belongs to and works out where, and at what angle, the north
 * indicator sits on it. Each photo is a parallelogram given by an origin and two axis vectors.
 * Contains inverts that frame to test points, and NorthPlacement maps RoofDrawingPlan offsets into
 * drawing coordinates. MatchNorthCandidates uses those placements to tag symbols and labels with
 * photo ids. AutomaticNorth then needs exactly one nearby symbol and one nearby label per photo to
 * return a true-north angle in [0, 2π).
 */
namespace SybeRa.Core;

public sealed record ShadowNorthSymbol(
    ShadowPoint Position,
    double RotationRadians,
    string BlockName,
    bool Mirrored = false)
{
    /// <summary>
    /// Null means unmatched; MatchNorthCandidates overwrites it, and AutomaticNorth treats null as
    /// belonging to any photo.
    /// </summary>
    public string? PhotoId { get; init; }
}

public sealed record ShadowNorthLabel(ShadowPoint Position, string Text)
{
    /// <summary>
    /// When set, AutomaticNorth uses this instead of parsing Text.
    /// </summary>
    public NorthReference? Reference { get; init; }

    /// <summary>
    /// When true and Reference is null, the label text is not parsed, so AutomaticNorth yields
    /// null.
    /// </summary>
    public bool HasReferenceMarker { get; init; }

    public string? PhotoId { get; init; }
}

/// <summary>Center and label anchor of the north indicator on a photo, and its size.</summary>
public readonly record struct ShadowNorthPlacement(ShadowPoint Center, ShadowPoint LabelTop, double Size);

public static class ShadowAccess
{
    /// <summary>
    /// A null status and a null RoofHeights both mean drawing is not allowed.
    /// </summary>
    public static bool CanDraw(DeviceStatus? status) =>
        status?.RoofHeights ?? false;

    /// <summary>
    /// Empty exactly when CanDraw is true; a null status gets a different message from a status
    /// without roof heights.
    /// </summary>
    public static string Message(DeviceStatus? status) =>
        status is null
            ? UiText.Get("ShadowSetup.Text003")
            : CanDraw(status) ? ""
            : UiText.Get("HazardPdfWindowxaml.Text002");
}

public static class ShadowSetup
{
    /// <summary>Whether the point lies within the photo's parallelogram, with a 1e-9 tolerance.</summary>
    public static bool Contains(ShadowPhoto photo, ShadowPoint point)
    {
        // The 2D cross product of the axes; near zero means they are collinear, so the frame
        // cannot be inverted.
        var determinant = (photo.XAxis.X * photo.YAxis.Y) - (photo.XAxis.Y * photo.YAxis.X);

        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-9)
        {
            return false;
        }

        var px = point.X - photo.Origin.X;
        var py = point.Y - photo.Origin.Y;
        // Solves point − origin = u·XAxis + v·YAxis by Cramer's rule. Example: origin (0,0), axes
        // (2,0) and (0,1), point (1,0.5): determinant 2, u = 0.5, v = (2·0.5 − 0)/2 = 0.5, so the
        // point is inside.
        var u = ((px * photo.YAxis.Y) - (py * photo.YAxis.X)) / determinant;
        var v = ((photo.XAxis.X * py) - (photo.XAxis.Y * px)) / determinant;
        return u >= -1e-9 && u <= 1 + 1e-9 && v >= -1e-9 && v <= 1 + 1e-9;
    }

    /// <summary>The latest photo containing every building corner, else the newest photo.</summary>
    public static ShadowPhoto? SelectPhoto(
        IReadOnlyList<ShadowPhoto> photos, IEnumerable<ShadowBuilding> buildings)
    {
        // With no buildings the array is empty, LatestContainingPhoto returns null, and the newest
        // photo is chosen.
        var vertices = buildings.SelectMany(b => b.Corners).ToArray();
        return LatestContainingPhoto(photos, vertices) ?? photos.OrderByDescending(p => p.Order).FirstOrDefault();
    }

    internal static ShadowPhoto? LatestContainingPhoto(
        IReadOnlyList<ShadowPhoto> photos, IReadOnlyList<ShadowPoint> points)
    {
        // Without this check, All on an empty list is true and every photo would qualify.
        if (points.Count == 0)
        {
            return null;
        }

        return photos.Where(p => points.All(c => Contains(p, c))).OrderByDescending(p => p.Order).FirstOrDefault();
    }

    /// <summary>Null when the photo axes leave the horizontal plane, have no finite
    /// positive length or are not counterclockwise.</summary>
    public static ShadowNorthPlacement? NorthPlacement(ShadowPhoto photo)
    {
        // Only photos lying flat in the horizontal plane get a placement; NaN fails the IsFinite
        // checks.
        if (!double.IsFinite(photo.XAxisZ) || !double.IsFinite(photo.YAxisZ)
            || Math.Abs(photo.XAxisZ) > 1e-9 || Math.Abs(photo.YAxisZ) > 1e-9)
        {
            return null;
        }

        var width = Math.Sqrt((photo.XAxis.X * photo.XAxis.X) + (photo.XAxis.Y * photo.XAxis.Y));
        var height = Math.Sqrt((photo.YAxis.X * photo.YAxis.X) + (photo.YAxis.Y * photo.YAxis.Y));
        var determinant = (photo.XAxis.X * photo.YAxis.Y) - (photo.XAxis.Y * photo.YAxis.X);

        // A determinant of zero or below rejects clockwise or degenerate axes.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0
            || !double.IsFinite(determinant) || determinant <= 0)
        {
            return null;
        }

        // U and V are distances along the unit axes, not fractions of the photo. Example: origin
        // (10,0), XAxis (4,0), YAxis (0,2) give width 4 and height 2, and (1,1) maps to (11,1).
        ShadowPoint Point((double U, double V) p) => new(
            photo.Origin.X + (photo.XAxis.X / width) * p.U + (photo.YAxis.X / height) * p.V,
            photo.Origin.Y + (photo.XAxis.Y / width) * p.U + (photo.YAxis.Y / height) * p.V);

        return new ShadowNorthPlacement(
            Point(RoofDrawingPlan.NorthCenter(width, height)),
            Point(RoofDrawingPlan.NorthLabelTop(width, height)),
            RoofDrawingPlan.NorthSize(width, height));
    }

    /// <summary>Rotation of the north symbol derived from the y axis; null unless the
    /// axes are counterclockwise and the normal points straight up.</summary>
    public static double? NorthSymbolRotation(
        ShadowPoint xAxis, ShadowPoint yAxis, double normalX, double normalY, double normalZ)
    {
        var determinant = (xAxis.X * yAxis.Y) - (xAxis.Y * yAxis.X);

        if (!double.IsFinite(determinant) || determinant <= 0
            || !double.IsFinite(normalX) || !double.IsFinite(normalY) || !double.IsFinite(normalZ)
            || Math.Abs(normalX) > 1e-9 || Math.Abs(normalY) > 1e-9 || Math.Abs(normalZ - 1) > 1e-9)
        {
            return null;
        }

        // The angle of the y axis from straight up: (0,1) gives π/2 − π/2 = 0, and (−1,0) gives π
        // − π/2 = π/2.
        return Normalize(Math.Atan2(yAxis.Y, yAxis.X) - (Math.PI / 2));
    }

    // Each symbol and label goes to the nearest photo within half the placement size;
    // ties within 1e-9 leave it unassigned, and unassigned ones are dropped.
    public static (IReadOnlyList<ShadowNorthSymbol> Symbols, IReadOnlyList<ShadowNorthLabel> Labels) MatchNorthCandidates(
        IReadOnlyList<ShadowPhoto> photos,
        IEnumerable<ShadowNorthSymbol> symbols,
        IEnumerable<ShadowNorthLabel> labels)
    {
        // Photos without a placement are skipped, so candidates near them stay unmatched.
        var placements = photos
            .Select(p => (Photo: p, Placement: NorthPlacement(p)))
            .Where(p => p.Placement is not null)
            .ToArray();

        // The label flag selects the LabelTop anchor instead of Center. Each photo uses its own
        // tolerance.
        string? Nearest(ShadowPoint point, bool label) =>
            placements
                .Select(p =>
                {
                    var pl = p.Placement!.Value;
                    var anchor = label ? pl.LabelTop : pl.Center;
                    var distance = Math.Sqrt(
                        Math.Pow(point.X - anchor.X, 2) + Math.Pow(point.Y - anchor.Y, 2));
                    return (p.Photo.Id, D: distance, Tolerance: pl.Size * 0.5);
                })
                .Where(p => p.D <= p.Tolerance)
                .OrderBy(p => p.D)
                .ToArray() is { Length: > 0 } near
                    && !(near.Length > 1 && Math.Abs(near[0].D - near[1].D) <= 1e-9)
                ? near[0].Id
                : null;

        // Records are copied with PhotoId replaced, so any earlier assignment is discarded.
        return (
            symbols
                .Select(s => s with { PhotoId = Nearest(s.Position, label: false) })
                .Where(s => s.PhotoId is not null)
                .ToArray(),
            labels
                .Select(l => l with { PhotoId = Nearest(l.Position, label: true) })
                .Where(l => l.PhotoId is not null)
                .ToArray());
    }

    public static double? AutomaticNorth(
        ShadowPhoto photo, IEnumerable<ShadowNorthSymbol> symbols, IEnumerable<ShadowNorthLabel> labels)
    {
        var placement = NorthPlacement(photo);

        if (placement is null)
        {
            return null;
        }

        var tolerance = placement.Value.Size * 0.5;
        // Accepts every north-symbol block name for every language plus the two fixed names,
        // ignoring case.
        var names = new HashSet<string>(
            Languages.Choices.SelectMany(
                language => NorthSymbols.Choices.Select(s => NorthSymbols.ForDrawing(s, language).BlockName)),
            StringComparer.OrdinalIgnoreCase)
        {
            "SYBERA_NORTH",
            "SYBERA_NORTH_CARDINAL_CIRCLE_2",
        };

        bool Near(ShadowPoint a, ShadowPoint b) =>
            Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y))) <= tolerance;

        var photoSymbols = symbols
            .Where(s => s.PhotoId is null || s.PhotoId == photo.Id)
            .Where(s => names.Contains(s.BlockName) && Near(s.Position, placement.Value.Center))
            .ToArray();
        var photoLabels = labels
            .Where(l => l.PhotoId is null || l.PhotoId == photo.Id)
            .Where(l => Near(l.Position, placement.Value.LabelTop))
            .ToArray();
        // Two or more candidates are treated like none, giving null.
        var symbol = photoSymbols.Length == 1 ? photoSymbols[0] : null;
        var label = photoLabels.Length == 1 ? photoLabels[0] : null;
        NorthReference? reference = label is null
            ? null
            : label.Reference ?? (!label.HasReferenceMarker ? DocumentText.ReadNorthLabel(label.Text) : null);

        if (symbol is null || label is null || reference is null || symbol.Mirrored
            || !double.IsFinite(symbol.RotationRadians))
        {
            return null;
        }

        // With rotation 0, north points straight up at π/2; a symbol turned by 0.1 rad gives π/2 +
        // 0.1.
        var trueNorth = (Math.PI / 2) + symbol.RotationRadians;

        if (reference == NorthReference.Magnetic)
        {
            if (!MagneticDeclination.IsInRange(photo.Location))
            {
                return null;
            }

            // Subtracts the WestDeg value after converting it from degrees to radians; 10 gives
            // about 0.1745 rad.
            trueNorth -= MagneticDeclination.WestDeg(photo.Location) * Math.PI / 180;
        }

        return Normalize(trueNorth);
    }

    public static double Normalize(double angle)
    {
        const double full = Math.PI * 2;
        // The second modulo brings negative angles into range: −π/2 % 2π is −π/2, adding 2π gives
        // 3π/2, and 2π itself maps to 0.
        return ((angle % full) + full) % full;
    }

    // The saved height if finite and positive, else five times a finite positive
    // annotation scale, else the fallback.
    public static double InitialTextHeight(double? saved, double? annotationScale)
    {
        const double fallback = 1000;

        if (saved is { } h && double.IsFinite(h) && h > 0)
        {
            return h;
        }

        // Checking s * 5 rejects scales so large that the product overflows to infinity.
        if (annotationScale is { } s && double.IsFinite(s) && s > 0 && double.IsFinite(s * 5))
        {
            return s * 5;
        }

        return fallback;
    }
}
