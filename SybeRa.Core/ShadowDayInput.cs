namespace SybeRa.Core;

/// <summary>日影図を描く 1 日分の入力。長さは図面単位(既定は mm)。</summary>
public sealed record ShadowDayInput(
    DateOnly Date, double LatitudeDeg, double? LongitudeDeg, IReadOnlyList<ShadowBuilding> Buildings, double NorthRadians)
{
    public ShadowTimeBasis TimeBasis { get; init; }
    public string DayName { get; init; } = "";
    public ShadowHourRange? FixedHours { get; init; }
    public double StepHours { get; init; } = 1;
    public bool DrawRange { get; init; }
    public bool DrawHourLabels { get; init; } = true;
    public bool DrawLocus { get; init; }
    /// <summary>
    /// The default of 1000 is one metre at the default UnitsPerMeter. Build also derives label
    /// spacing, line spacing and the range line width from it.
    /// </summary>
    public double TextHeight { get; init; } = 1000;
    public ShadowPoint? NotePoint { get; init; }

    /// <summary>1 m あたりの図面単位。図面は mm なので 1000。</summary>
    public double UnitsPerMeter { get; init; } = 1000;
}
