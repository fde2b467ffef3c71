/*
 * Turns the north-symbol geometry embedded here as JSON into immutable records for a chosen style.
 * Define parses the whole JSON text on each call, picks the entry whose array position equals the
 * style's integer value, and builds items of points, size, width and text. ForDrawing runs Define
 * under a language scope and, for any language but Japanese, renames the block with a language
 * suffix and swaps the four compass glyphs. Bounds gathers corner points from every item, rotates
 * them and returns their axis-aligned box.
 */
namespace SybeRa.Core;

// Drawing block geometry in source-map-mm, to be anchored at the DRESULT point
// and rotated by UP's NORTH angle. NorthTip marks its zero rotation angle.
//
// LineWeightHundredthsMm=0 is the source's 0.18 mm ByBlock within this block.
// The DRawX false/true/mixed display override remains separate and no shown North
// symbol has one.
//
// PreviewStrokeWidth is UpDrawing.cpp's GetPreviewSymbolWidth neutral-scale shell.
public sealed record NorthSymbolItem(
    NorthSymbolKind Kind,
    IReadOnlyList<NorthSymbolPoint> Points,
    double Size,
    double Width,
    string Text)
{
    /// <summary>
    /// Fill and Text items, as they appear in the data, report false here, so only Outline, Line
    /// and Circle get a stroke.
    /// </summary>
    public bool HasStroke => Kind is NorthSymbolKind.Outline or NorthSymbolKind.Line or NorthSymbolKind.Circle;
}

public sealed record NorthSymbolDefinition(
    string Name,
    string BlockName,
    NorthSymbolPoint NorthTip,
    IReadOnlyList<NorthSymbolItem> Items,
    int LineWeightHundredthsMm,
    double PreviewStrokeWidth)
{
    /// <summary>
    /// Each item contributes corners: a Circle adds the square around its centre (Points[0]) with
    /// Size as radius, a Text adds a box Width wide centred on Points[0] and Size tall above it,
    /// and other kinds add all their points. For ArrowN at 0° the text box spans y 0.636 to 0.86,
    /// so the result is left -0.18, top 0.86, width 0.36 and height 1.36.
    /// </summary>
    public UpBox Bounds(double rotationDeg = 0)
    {
        var corners = new List<NorthSymbolPoint>();
        foreach (var item in Items)
        {
            // Every item needs at least one point, and an empty Items list makes the Min calls
            // below throw on an empty sequence.
            var point = item.Points[0];
            if (item.Kind is NorthSymbolKind.Circle)
                corners.AddRange(
                [
                    new(point.X - item.Size, point.Y - item.Size),
                    new(point.X + item.Size, point.Y - item.Size),
                    new(point.X + item.Size, point.Y + item.Size),
                    new(point.X - item.Size, point.Y + item.Size),
                ]);
            else if (item.Kind is NorthSymbolKind.Text)
                corners.AddRange(
                [
                    new(point.X - item.Width / 2, point.Y),
                    new(point.X + item.Width / 2, point.Y),
                    new(point.X + item.Width / 2, point.Y + item.Size),
                    new(point.X - item.Width / 2, point.Y + item.Size),
                ]);
            else corners.AddRange(item.Points);
        }
        // The corners are rotated, not the circle or the glyphs themselves, so at angles other
        // than right angles a circle's box can come out larger than the circle's true extent.
        var rotated = corners.Select(point => point.Rotate(rotationDeg)).ToArray();
        var left = rotated.Min(point => point.X);
        var right = rotated.Max(point => point.X);
        var bottom = rotated.Min(point => point.Y);
        var top = rotated.Max(point => point.Y);
        // The arguments are passed as left, top, width and height, with height taken as top minus
        // bottom because y grows upward in this geometry.
        return new(left, top, right - left, top - bottom);
    }
}

public static class NorthSymbols
{
    // North_Symbols.cpp static array order. Generated migration data.
    private const string Definitions = """
[
  {"key": "ArrowN", "block": "SYBERA_NORTH_2", "northTip": [0, 0.5], "lineWeightHundredthsMm": 0, "previewStrokeWidth": 0.004, "items": [
    {"kind":"Outline","points":[[0,0.5],[-0.18,-0.5],[0,-0.3],[0.18,-0.5]],"size":0,"width":0,"text":""},
    {"kind":"Fill","points":[[0,0.5],[-0.18,-0.5],[0,-0.3]],"size":0,"width":0,"text":""},
    {"kind":"Text","points":[[0,0.636]],"size":0.224,"width":0.24,"text":"N"}
   ]},
  {"key": "CardinalCircle", "block": "SYBERA_NORTH_CARDINAL_CIRCLE_3", "northTip": [0, 0.5], "lineWeightHundredthsMm": 0, "previewStrokeWidth": 0.004, "items": [
    {"kind":"Circle","points":[[0,0]],"size":0.3787878787878788,"width":0,"text":""},
    {"kind":"Line","points":[[-0.2678434777221771,-0.2678434777221771],[0.2678434777221771,0.2678434777221771]],"size":0,"width":0,"text":""},
    {"kind":"Line","points":[[-0.2678434777221771,0.2678434777221771],[0.2678434777221771,-0.2678434777221771]],"size":0,"width":0,"text":""},
    {"kind":"Outline","points":[[0.0,0.5],[-0.041666666666666664,0.3787878787878788],[0.0,0.3333333333333333],[0.041666666666666664,0.3787878787878788]],"size":0,"width":0,"text":""},
    {"kind":"Outline","points":[[-0.5,0.0],[-0.3787878787878788,-0.041666666666666664],[-0.3333333333333333,0.0],[-0.3787878787878788,0.041666666666666664]],"size":0,"width":0,"text":""},
    {"kind":"Outline","points":[[-0.0,-0.5],[0.041666666666666664,-0.3787878787878788],[-0.0,-0.3333333333333333],[-0.041666666666666664,-0.3787878787878788]],"size":0,"width":0,"text":""},
    {"kind":"Outline","points":[[0.5,-0.0],[0.3787878787878788,0.041666666666666664],[0.3333333333333333,-0.0],[0.3787878787878788,-0.041666666666666664]],"size":0,"width":0,"text":""},
    {"kind":"Text","points":[[0,0.14545454545454545]],"size":0.13333333333333333,"width":0.13333333333333333,"text":"北"},
    {"kind":"Text","points":[[0.21212121212121213,-0.06666666666666667]],"size":0.13333333333333333,"width":0.13333333333333333,"text":"東"},
    {"kind":"Text","points":[[0,-0.2787878787878788]],"size":0.13333333333333333,"width":0.13333333333333333,"text":"南"},
    {"kind":"Text","points":[[-0.21212121212121213,-0.06666666666666667]],"size":0.13333333333333333,"width":0.13333333333333333,"text":"西"}
   ]},
  {"key": "CircleArrow", "block": "SYBERA_NORTH_CIRCLE_ARROW_2", "northTip": [0, 0.27], "lineWeightHundredthsMm": 0, "previewStrokeWidth": 0.004, "items": [
    {"kind":"Circle","points":[[0,-0.1]],"size":0.33,"width":0,"text":""},
    {"kind":"Line","points":[[0,-0.5],[0,0.27]],"size":0,"width":0,"text":""},
    {"kind":"Outline","points":[[0,0.27],[-0.13,-0.03],[0,0.04],[0.13,-0.03]],"size":0,"width":0,"text":""},
    {"kind":"Fill","points":[[0,0.27],[-0.13,-0.03],[0,0.04]],"size":0,"width":0,"text":""},
    {"kind":"Text","points":[[0,0.364]],"size":0.136,"width":0.144,"text":"N"}
   ]},
  {"key": "EightPointStar", "block": "SYBERA_NORTH_EIGHT_POINT_STAR_2", "northTip": [0, 0.34], "lineWeightHundredthsMm": 0, "previewStrokeWidth": 0.004, "items": [
    {"kind":"Outline","points":[[-0.0,0.34],[-0.036354926075,0.007768555589],[-0.176776695297,0.096776695297],[-0.087768555589,-0.043645073925],[-0.42,-0.08],[-0.087768555589,-0.116354926075],[-0.176776695297,-0.256776695297],[-0.036354926075,-0.167768555589],[-0.0,-0.5],[0.036354926075,-0.167768555589],[0.176776695297,-0.256776695297],[0.087768555589,-0.116354926075],[0.42,-0.08],[0.087768555589,-0.043645073925],[0.176776695297,0.096776695297],[0.036354926075,0.007768555589]],"size":0,"width":0,"text":""},
    {"kind":"Fill","points":[[-0.0,0.34],[-0.036354926075,0.007768555589],[0.036354926075,0.007768555589]],"size":0,"width":0,"text":""},
    {"kind":"Text","points":[[0,0.388]],"size":0.112,"width":0.12,"text":"N"}
   ]},
  {"key": "ArrowKanji", "block": "SYBERA_NORTH_ARROW_KANJI_2", "northTip": [0, 0.5], "lineWeightHundredthsMm": 0, "previewStrokeWidth": 0.004, "items": [
    {"kind":"Line","points":[[0,-0.23],[0,0.5]],"size":0,"width":0,"text":""},
    {"kind":"Fill","points":[[0,0.5],[-0.12,0.24],[0.12,0.24]],"size":0,"width":0,"text":""},
    {"kind":"Text","points":[[0,-0.5]],"size":0.144,"width":0.144,"text":"北"}
   ]}
]
""";

    /// <summary>
    /// Choices holds every declared enum value, so Define can reject casts such as
    /// (NorthSymbolStyle)99 before indexing the JSON array.
    /// </summary>
    public static IReadOnlyList<NorthSymbolStyle> Choices { get; } =
        Array.AsReadOnly(Enum.GetValues<NorthSymbolStyle>());
    public const string LegacyBlockName = "SYBERA_NORTH";
    public const string DefaultBlockName = "SYBERA_NORTH_2";
    /// <summary>
    /// ArrowN's JSON entry uses DefaultBlockName as its block.
    /// </summary>
    public static NorthSymbolStyle Default => NorthSymbolStyle.ArrowN;

    public static NorthSymbolDefinition Define(NorthSymbolStyle style)
    {
        // The check passes only for declared values, and a declared value with no matching JSON
        // entry would still fail at the array index below.
        if (!Choices.Contains(style)) throw new ArgumentOutOfRangeException(nameof(style));
        // The document is disposed on return, which is safe here because every value is copied out
        // as a double, int or string first.
        using var document = System.Text.Json.JsonDocument.Parse(Definitions);
        // The array position is the enum's integer value, so enum order must stay in step with the
        // entry order in Definitions.
        var value = document.RootElement[(int)style];
        var items = value.GetProperty("items").EnumerateArray().Select(static value =>
        {
            // Each point is read as its first two numbers, and any further elements are ignored.
            var points = value.GetProperty("points").EnumerateArray().Select(static p => new NorthSymbolPoint(p[0].GetDouble(), p[1].GetDouble())).ToArray();
            // Kind strings must match a NorthSymbolKind name exactly, because Enum.Parse is
            // case-sensitive here and throws on a mismatch; the JSON "key" field is never read.
            return new NorthSymbolItem(Enum.Parse<NorthSymbolKind>(value.GetProperty("kind").GetString()!), Array.AsReadOnly(points),
                value.GetProperty("size").GetDouble(), value.GetProperty("width").GetDouble(), value.GetProperty("text").GetString()!);
        }).ToArray();
        // The display name is looked up under "NorthSymbol." plus the style name (for example
        // "NorthSymbol.ArrowN"), so the language active at call time decides the label.
        return new(UiText.Get("NorthSymbol." + style), value.GetProperty("block").GetString()!,
            ReadPoint(value.GetProperty("northTip")), Array.AsReadOnly(items),
            value.GetProperty("lineWeightHundredthsMm").GetInt32(),
            value.GetProperty("previewStrokeWidth").GetDouble());
    }

    // Translated glyph entities must use the language-distinct block they
    // reference; UI-only label translation is not enough.
    public static NorthSymbolDefinition ForDrawing(
        NorthSymbolStyle style, Language language)
    {
        // Define runs inside this language scope so that its name lookup uses the requested
        // language, and the scope is disposed when the method returns.
        using var _ = UiText.Use(language);
        var definition = Define(style);
        // Japanese keeps the block names and kanji glyphs that are stored in the data.
        if (language == Language.Japanese) return definition;
        // For other languages the block name gets an upper-cased language-code suffix (a code "xx"
        // turns SYBERA_NORTH_2 into SYBERA_NORTH_2_XX), and the remaining fields are copied
        // unchanged by the with expression.
        return definition with
        {
            BlockName = definition.BlockName + "_" + Languages.Code(language).ToUpperInvariant(),
            Items = Array.AsReadOnly(definition.Items.Select(item => item with
            {
                Text = item.Text switch
                {
                    "北" => language is Language.Korean ? UiText.Get("Document.Text056", language) : "N",
                    "東" => language is Language.Korean ? UiText.Get("North.East", language) : "E",
                    "南" => language is Language.Korean ? UiText.Get("Document.Text063", language) : "S",
                    "西" => language is Language.Korean ? UiText.Get("North.West", language) : "W",
                    _ => item.Text
                }
            }).ToArray())
        };
    }

    /// <summary>
    /// Matching ignores case, so "arrown" gives ArrowN, while a null or unknown text gives the
    /// enum's zero value rather than an error.
    /// </summary>
    public static NorthSymbolStyle Parse(string? text) =>
        Choices.FirstOrDefault(style => string.Equals(style.ToString(), text, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Reads a point stored as a two-number JSON array, using the same layout as the item points in
    /// Define.
    /// </summary>
    internal static NorthSymbolPoint ReadPoint(System.Text.Json.JsonElement p) => new(p[0].GetDouble(), p[1].GetDouble());
}
