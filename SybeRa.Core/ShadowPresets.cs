/*
 * Holds the validation rules and immutable records for shadow sampling schedules and named
 * presets. ShadowSampling bounds the step size and hour range and caps the sample count.
 * ShadowSchedule.IsValid combines those checks with per-date checks. ShadowPresets.Save and Delete
 * return new lists and leave their input unchanged.
 */
namespace SybeRa.Core;
using System.Collections.Generic;

public static class ShadowSampling
{
    public const double MinimumStepHours = 1.0 / 12;
    public const double MaximumStepHours = 12;
    /// <summary>
    /// The cap matches a full 0–24 range at the minimum step: 24 / (1/12) = 288 intervals, plus one
    /// endpoint, gives 289.
    /// </summary>
    public const int MaximumSamples = 289;

    public static bool IsValidStep(double step)
        => double.IsFinite(step) && step >= MinimumStepHours && step <= MaximumStepHours;

    public static bool IsValidRange(ShadowHourRange? hours, bool allowEqual = true)
    {
        // A null range means the whole day, 0 to 24.
        var range = hours ?? new ShadowHourRange(0, 24);
        return double.IsFinite(range.Start) && double.IsFinite(range.End) &&
               range.Start >= 0 && range.End <= 24 &&
               (allowEqual ? range.Start <= range.End : range.Start < range.End);
    }

    public static bool CanSample(ShadowHourRange? hours, double step, bool allowEqual = true)
    {
        var range = hours ?? new ShadowHourRange(0, 24);
        // The sample count is intervals plus one. For 0–24 at step 1 it is 1 + floor(24) = 25. The
        // 1e-6 term keeps a quotient that lands just below a whole number from losing a sample.
        return IsValidStep(step) && IsValidRange(hours, allowEqual) &&
               1 + Math.Floor((range.End - range.Start) / step + 1e-6) <= MaximumSamples;
    }
}

public sealed record ShadowMonthDay(int Month, int Day)
{
    public override string ToString() => UiText.Format("ShadowDrawing.Text003", Month, Day);
    /// <summary>
    /// The month check short-circuits before DaysInMonth, which would throw on a month outside
    /// 1–12. Day limits depend on the year, so 2/29 is valid only in leap years.
    /// </summary>
    public bool IsValid(int year)
        => Month is >= 1 and <= 12 && Day >= 1 && Day <= DateTime.DaysInMonth(year, Month);
}

public sealed record ShadowSchedule
{
    public IReadOnlyList<ShadowMonthDay> Dates { get; init; } = [new(3, 20)];
    public ShadowHourRange? Hours { get; init; }
    public double StepHours { get; init; } = 1;
    public bool DrawRange { get; init; }

    /// <summary>
    /// Distinct uses record value equality, so two entries with the same month and day count as
    /// duplicates. Passing false rejects an empty range where start equals end.
    /// </summary>
    public bool IsValid(int year)
        => year is >= 1980 and <= 2099 && Dates is { Count: > 0 } &&
           Dates.All(d => d is not null && d.IsValid(year)) &&
           Dates.Distinct().Count() == Dates.Count &&
           ShadowSampling.CanSample(Hours, StepHours, false);
}

public sealed record ShadowPreset(string Name, ShadowSchedule Schedule);

public static class ShadowPresets
{
    /// <summary>
    /// The clash test trims the name and ignores case, so "Summer " collides with "summer". The
    /// preset named exactly by replacing is skipped, which lets a rename keep its own name.
    /// </summary>
    public static string? NameError(string name, IEnumerable<ShadowPreset> presets, string? replacing = null)
        => string.IsNullOrWhiteSpace(name) ? UiText.Get("ShadowSchedule.Text001") :
           presets.Any(p => p.Name != replacing && string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
               ? UiText.Get("ShadowSchedule.Text002") : null;

    public static IReadOnlyList<ShadowPreset> Save(
        IReadOnlyList<ShadowPreset> presets, string name, ShadowSchedule schedule, string? replacing = null)
    {
        var error = NameError(name, presets, replacing); if (error is not null) throw new ArgumentException(error);
        // Year 2000 is a leap year, so a 2/29 date passes here.
        if (!schedule.IsValid(2000)) throw new ArgumentException(UiText.Get("ShadowWindowxaml.Text005", Language.Japanese));
        var values = presets.ToList();
        // If replacing is null or not found, the new preset is appended rather than replacing an
        // entry.
        var index = replacing is null ? -1 : values.FindIndex(p => p.Name == replacing);
        var preset = new ShadowPreset(name.Trim(), schedule);
        if (index < 0) values.Add(preset);
        else values[index] = preset;
        return values;
    }

    public static IReadOnlyList<ShadowPreset> Delete(IReadOnlyList<ShadowPreset> presets, string name)
        => presets.Where(p => p.Name != name).ToArray();
}

public sealed record ShadowPhoto(
    string Id, string Label, LatLng Location, ShadowPoint Origin,
    ShadowPoint XAxis, ShadowPoint YAxis, long Order)
{
    public string? DefinitionId { get; init; }
    public string? SourcePath { get; init; }
    public ShadowPhotoDate DateInfo { get; init; } = new(null, ShadowPhotoDateKind.Unknown);
    public HazardPhotoPlacement Placement { get; init; }
    public double OriginZ { get; init; }
    public double XAxisZ { get; init; }
    public double YAxisZ { get; init; }
    public string Coordinates
        => UiText.Format("ShadowSetup.Text001", Location.Lat, Location.Lng);
    /// <summary>
    /// Formats the origin coordinates and the length of the X-axis vector, each divided by 1000.
    /// </summary>
    public string DrawingSize
        => UiText.Format("ShadowSetup.Text002",
            Origin.X / 1000, Origin.Y / 1000, Math.Sqrt(XAxis.X * XAxis.X + XAxis.Y * XAxis.Y) / 1000);
    public override string ToString() => Label;
}
