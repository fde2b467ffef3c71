using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public sealed class LanguagePreferenceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sybera-language-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Saved_languages_load_back_and_a_missing_file_means_Japanese()
    {
        var path = Path.Combine(_folder, "SybeRa", "language.json");

        // A missing file gives Japanese for both the screen and the document.
        Assert.Equal(new LanguageOptions(Language.Japanese, Language.Japanese), LanguagePreference.Load(path));
        Assert.True(LanguagePreference.Save(new LanguageOptions(Language.Korean, Language.English), path));
        Assert.Equal(new LanguageOptions(Language.Korean, Language.English), LanguagePreference.Load(path));
    }

    [Fact]
    public void A_damaged_file_never_throws_and_keeps_what_it_can_read()
    {
        var path = Path.Combine(_folder, "language.json");

        // The unknown document language falls back to Japanese; the readable screen language is
        // kept.
        File.WriteAllText(path, "{\"screen\":\"English\",\"document\":\"Klingon\"}");
        Assert.Equal(new LanguageOptions(Language.English, Language.Japanese), LanguagePreference.Load(path));

        // Unparsable JSON drops both back to Japanese.
        File.WriteAllText(path, "{not json");
        Assert.Equal(new LanguageOptions(Language.Japanese, Language.Japanese), LanguagePreference.Load(path));
    }
}
