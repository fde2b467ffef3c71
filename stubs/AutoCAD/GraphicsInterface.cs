// Stand-in for AutoCAD: Autodesk.AutoCAD.GraphicsInterface, only what the plug-in calls. Not Autodesk's code.
namespace Autodesk.AutoCAD.GraphicsInterface;

/// <summary>The TrueType face of a text style (typeface, bold, italic, character set, pitch and family).</summary>
public readonly struct FontDescriptor : IEquatable<FontDescriptor>
{
    public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
    {
        _typeFace = typeFace;
        Bold = bold;
        Italic = italic;
        CharacterSet = characterSet;
        PitchAndFamily = pitchAndFamily;
    }

    private readonly string? _typeFace;

    public string TypeFace => _typeFace ?? "";

    public bool Bold { get; }

    public bool Italic { get; }

    public int CharacterSet { get; }

    public int PitchAndFamily { get; }

    public bool Equals(FontDescriptor other) =>
        TypeFace == other.TypeFace && Bold == other.Bold && Italic == other.Italic &&
        CharacterSet == other.CharacterSet && PitchAndFamily == other.PitchAndFamily;

    public override bool Equals(object? obj) => obj is FontDescriptor other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(TypeFace, Bold, Italic, CharacterSet, PitchAndFamily);
}
