using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public sealed class ShadowPreferenceTests : IDisposable
{
    /// <summary>
    /// One folder for each test instance, so the fixed file name never collides between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("sybera-shadow-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Saved_options_load_back_with_their_presets()
    {
        var path = Path.Combine(_folder, "shadow.json");
        var schedule = new ShadowSchedule
        {
            Dates = [new ShadowMonthDay(6, 21)],
            Hours = new ShadowHourRange(8, 10),
            StepHours = 0.5,
            DrawRange = true,
        };
        var options = new ShadowOptions
        {
            DayMode = ShadowDayMode.Custom,
            Year = 2024,
            StepHours = 0.5,
            Presets = [new ShadowPreset("夏至の朝", schedule)],
            SelectedPreset = "夏至の朝",
            CustomSchedule = schedule,
        };

        // Save reports success as a bool.
        Assert.True(ShadowPreference.Save(options, path));
        var loaded = ShadowPreference.Load(path);

        Assert.Equal((ShadowDayMode.Custom, 2024, 0.5, "夏至の朝"),
            (loaded.DayMode, loaded.Year, loaded.StepHours, loaded.SelectedPreset));
        var preset = Assert.Single(loaded.Presets);
        Assert.Equal("夏至の朝", preset.Name);
        Assert.Equal(new ShadowMonthDay(6, 21), Assert.Single(preset.Schedule.Dates));
        Assert.Equal(new ShadowHourRange(8, 10), preset.Schedule.Hours);
        // The custom schedule is stored apart from the preset and loads back with its own
        // DrawRange.
        Assert.True(loaded.CustomSchedule.DrawRange);
    }

    [Theory]
    [InlineData("{not json")]
    [InlineData("{\"Presets\":null,\"CustomSchedule\":null}")]
    public void A_damaged_file_loads_as_usable_defaults(string content)
    {
        var path = Path.Combine(_folder, "shadow.json");
        File.WriteAllText(path, content);

        var loaded = ShadowPreference.Load(path);

        Assert.Empty(loaded.Presets);
        // The default custom schedule must pass validation; IsValid takes the year to check dates
        // against.
        Assert.True(loaded.CustomSchedule.IsValid(2024));
    }
}
