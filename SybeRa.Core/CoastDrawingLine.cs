using SybeRa.Core;

namespace SybeRa.Core;

/// <summary>One offset line with its arrow and label.</summary>
public sealed record CoastDrawingLine(
    HazardVector3 From,
    HazardVector3 To,
    IReadOnlyList<HazardVector3> Arrow,
    HazardVector3 TextAt,
    string Text,
    bool Clipped,
    bool Roughness)
{
    /// <summary>The width of the label text.</summary>
    public double TextWidth { get; init; }
}

/// <summary>A label placed on the drawing.</summary>
public sealed record CoastDrawingLabel(HazardVector3 At, string Text, double TextWidth, bool Roughness);
