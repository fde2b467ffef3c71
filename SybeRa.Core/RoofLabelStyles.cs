namespace SybeRa.Core;

/// <summary>Construction-label forms for roof heights and slopes.</summary>
public static class RoofLabelStyles
{
    public const double SampleHeightM = 8.5;

    /// <summary>The form used before a user has chosen one. Kept distinct from the list's order so
    /// reordering it never changes the fallback.</summary>
    public static RoofLabelStyle Default => RoofLabelStyle.Full;

    /// <summary>A sample roof pitch the preview can show whether or not a face is selected.</summary>
    public static RoofSlope SampleSlope { get; } = new(Math.Atan(0.06) * 180 / Math.PI);

    /// <summary>
    /// This list is the only set Parse accepts. Its order does not affect Default.
    /// </summary>
    public static IReadOnlyList<RoofLabelStyle> Choices { get; } =
    [
        RoofLabelStyle.Full, RoofLabelStyle.Sun, RoofLabelStyle.PerHundred, RoofLabelStyle.HeightOnly,
    ];

    /// <summary>
    /// The per-hundred name is a fixed symbol and is not localized. Values outside the list throw.
    /// </summary>
    public static string Name(RoofLabelStyle style) => style switch
    {
        RoofLabelStyle.Full => UiText.Get("RoofHeights.Text040"),
        RoofLabelStyle.Sun => UiText.Get("RoofHeights.Text041"),
        RoofLabelStyle.PerHundred => "◯/100",
        RoofLabelStyle.HeightOnly => UiText.Get("RoofHeights.Text042"),
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };

    /// <summary>
    /// With the sample pitch, the slope rise is 0.06, so per-hundred shows 6, sun 0.5 and degrees
    /// 3, next to the height "8.5 m".
    /// </summary>
    public static string Sample(RoofLabelStyle style) =>
        RoofHeightText.DrawingLabel(SampleHeightM, SampleSlope, style);

    /// <summary>Parses the culture-invariant enum name; display names are localized and never stored.</summary>
    public static RoofLabelStyle? Parse(string? text)
    {
        // Matching ignores case. Null or unknown text returns null, so the caller can fall back to
        // Default.
        foreach (var style in Choices)
            if (string.Equals(style.ToString(), text, StringComparison.OrdinalIgnoreCase)) return style;
        return null;
    }
}
