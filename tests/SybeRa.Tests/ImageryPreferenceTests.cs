using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public sealed class ImageryPreferenceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sybera-imagery-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void The_chosen_source_loads_back_and_a_missing_file_means_Google()
    {
        // The SybeRa folder does not exist yet; Save has to create it.
        var path = Path.Combine(_folder, "SybeRa", "imagery.json");

        Assert.Equal(ImagerySource.Google, ImageryPreference.Load(path));
        Assert.True(ImageryPreference.Save(ImagerySource.Gsi, path));
        Assert.Equal(ImagerySource.Gsi, ImageryPreference.Load(path));
        Assert.True(ImageryPreference.Save(ImagerySource.Google, path));
        Assert.Equal(ImagerySource.Google, ImageryPreference.Load(path));
    }

    [Theory]
    [InlineData("{not json")]
    [InlineData("{\"source\":\"Bing\"}")]
    [InlineData("{\"source\":\"7\"}")]
    [InlineData("[\"Gsi\"]")]
    public void A_damaged_file_never_throws_and_means_Google(string content)
    {
        var path = Path.Combine(_folder, "imagery.json");
        File.WriteAllText(path, content);

        Assert.Equal(ImagerySource.Google, ImageryPreference.Load(path));
    }

    [Fact]
    public void A_save_that_cannot_be_written_says_so()
    {
        // The folder to write into is a file.
        var blocker = Path.Combine(_folder, "blocker");
        // A file stands where the folder should be, so the write fails; Save reports false instead
        // of throwing.
        File.WriteAllText(blocker, "");

        Assert.False(ImageryPreference.Save(ImagerySource.Gsi, Path.Combine(blocker, "imagery.json")));
    }
}
