using System.Diagnostics;
using Xunit;

namespace SybeRa.Tests;

public class HostTests
{
    [Fact]
    public void WithNoBodyTheLoaderCommandsSayTheBodyCouldNotBeLoaded()
    {
        // A bundle of the loader and the updater only: loader/ and an empty versions/.
        var bundle = Directory.CreateTempSubdirectory("sybera-bundle-").FullName;
        var loader = Directory.CreateDirectory(Path.Combine(bundle, "loader")).FullName;
        foreach (var file in new[] { "SybeRa.Loader.dll", "SybeRa.Updater.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(loader, file));

        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "AutoCAD.Host.dll"), loader, Path.Combine(bundle, "a.dwg") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var host = Process.Start(start)!;
        host.StandardInput.WriteLine("AERIALDUMP");
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        Assert.Contains("AERIAL CAD の本体を読み込めませんでした", output);
        Assert.Contains("本体を選び終えました", File.ReadAllText(Path.Combine(bundle, "versions", "update.log")));
    }
}
