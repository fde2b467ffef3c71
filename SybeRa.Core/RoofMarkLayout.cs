namespace SybeRa.Core;

/// <summary>One resolved slope annotation for one roof face: where its label sits and whether it
/// had to move from the centroid.</summary>
/// <param name="Mark">The slope measurement being drawn.</param>
/// <param name="LabelXMm">Label origin X, possibly offset from the face centroid.</param>
/// <param name="LabelYMm">Label origin Y, possibly offset from the face centroid.</param>
/// <param name="Moved">True when the label moved away from its centroid.</param>
public sealed record RoofMarkLayout(RoofMark Mark, double LabelXMm, double LabelYMm, bool Moved)
{
    /// <summary>
    /// The label text is returned so the record displays as its mark rather than its positional
    /// fields.
    /// </summary>
    public override string ToString() => Mark.Label;
}
