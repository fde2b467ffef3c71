// Stand-in for AutoCAD: Autodesk.AutoCAD.Colors, only what the plug-in calls. Not Autodesk's code.
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    ByLayer = 192,
    ByBlock = 193,
    ByColor = 194,
    ByAci = 195,
    None = 200,
}

/// <summary>A colour by layer, by block, by AutoCAD Color Index (1..255) or by RGB.</summary>
public sealed class Color : IEquatable<Color>
{
    // ACI 1..9, the colours whose RGB is fixed in every AutoCAD palette.
    private static readonly (byte R, byte G, byte B)[] Basic =
    {
        (255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255), (0, 0, 255), (255, 0, 255), (255, 255, 255),
        (128, 128, 128), (192, 192, 192),
    };

    private Color(ColorMethod method, short index, byte red, byte green, byte blue)
    {
        ColorMethod = method;
        _index = index;
        Red = red;
        Green = green;
        Blue = blue;
    }

    private readonly short _index;

    public ColorMethod ColorMethod { get; }

    public byte Red { get; }

    public byte Green { get; }

    public byte Blue { get; }

    /// <summary>0 by block, 256 by layer, the ACI for an index colour, the nearest basic ACI for an RGB colour.</summary>
    public short ColorIndex => ColorMethod switch
    {
        ColorMethod.ByLayer => 256,
        ColorMethod.ByBlock => 0,
        ColorMethod.ByAci => _index,
        ColorMethod.ByColor => Nearest(Red, Green, Blue),
        _ => 257,
    };

    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
    {
        switch (colorMethod)
        {
            case ColorMethod.ByLayer:
            case ColorMethod.ByBlock:
            case ColorMethod.None:
                return new Color(colorMethod, colorIndex, 0, 0, 0);
            case ColorMethod.ByAci:
                // AutoCAD reads index 0 as by block and 256 as by layer.
                if (colorIndex == 0)
                    return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
                if (colorIndex == 256)
                    return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
                if (colorIndex is < 1 or > 255)
                    throw new Runtime.Exception("eInvalidInput: colour index " + colorIndex);
                (byte r, byte g, byte b) = colorIndex <= 9 ? Basic[colorIndex - 1] : ((byte)0, (byte)0, (byte)0);
                // Indexes 10 to 255 get red, green and blue of 0 here, unlike AutoCAD, whose Red,
                // Green and Blue give the palette colour of every index; only indexes 1 to 9 carry
                // their real colour.
                return new Color(ColorMethod.ByAci, colorIndex, r, g, b);
            default:
                throw new Runtime.Exception("eInvalidInput: colour method " + colorMethod);
        }
    }

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 0, red, green, blue);

    private static short Nearest(byte red, byte green, byte blue)
    {
        short best = 7;
        int bestDistance = int.MaxValue;
        for (int i = 0; i < Basic.Length; i++)
        {
            int dr = Basic[i].R - red, dg = Basic[i].G - green, db = Basic[i].B - blue;
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = (short)(i + 1);
            }
        }

        return best;
    }

    public bool Equals(Color? other) =>
        other is not null && ColorMethod == other.ColorMethod && ColorIndex == other.ColorIndex && Red == other.Red &&
        Green == other.Green && Blue == other.Blue;

    public override bool Equals(object? obj) => Equals(obj as Color);

    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);

    public override string ToString() => ColorMethod switch
    {
        ColorMethod.ByLayer => "BYLAYER",
        ColorMethod.ByBlock => "BYBLOCK",
        ColorMethod.ByAci => ColorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ColorMethod.ByColor => $"{Red},{Green},{Blue}",
        _ => "NONE",
    };
}
