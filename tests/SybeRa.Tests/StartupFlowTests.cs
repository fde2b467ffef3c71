using SybeRa.Updater;
using Xunit;

namespace SybeRa.Tests;

public class StartupFlowTests
{
    // Runs the startup flow over versions/ folders made here; activate loads every version but the broken ones.
    static (StartupFlowResult Result, List<string> Tried) Start(string[] folders, params string[] broken)
    {
        var versions = Directory.CreateTempSubdirectory("sybera-versions-").FullName;
        foreach (var folder in folders)
            Directory.CreateDirectory(Path.Combine(versions, folder));
        var tried = new List<string>();
        // Version folders sort as numbers, so 1.10.0 is newer than 1.9.0.
        var result = StartupFlow.Run(versions, "net10",
            (version, _) =>
            {
                tried.Add(version);
                return broken.Contains(version) ? ActivationOutcome.Broken("test") : ActivationOutcome.Loaded;
            },
            (_, _) => null!, bundled: null, updater: null, StartupDeadline.Start(TimeSpan.FromSeconds(5)),
            new UpdateNotices(), new UpdateLog(Path.Combine(versions, "update.log")));
        return (result, tried);
    }

    [Fact]
    public void LoadsTheNewestValidInstalledVersion()
    {
        // "9.0.0" has no net10 folder and "latest" is no version number: neither is installed.
        var (result, tried) = Start(["1.0.0/net10", "1.10.0/net10", "1.9.0/net10", "9.0.0/net8", "latest/net10"]);

        Assert.Equal("1.10.0", result.Startup.LoadedVersion);
        // The newest version loads at the first attempt, so older ones are never tried.
        Assert.Equal(["1.10.0"], tried);
    }

    [Fact]
    public void SkipsABrokenVersionAndRecordsIt()
    {
        var (result, tried) = Start(["1.0.0/net10", "1.2.0/net10", "1.1.0/net10"], broken: "1.2.0");

        Assert.Equal("1.1.0", result.Startup.LoadedVersion);
        // Versions are tried newest first: the broken one, then the next.
        Assert.Equal(["1.2.0", "1.1.0"], tried);
        // The failure is recorded in the startup state.
        Assert.True(result.Startup.State.HasFailed("1.2.0"));
    }
}
