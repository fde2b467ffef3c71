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
        // Only the loader and the updater are copied; versions/ holds no body.
        var loader = Directory.CreateDirectory(Path.Combine(bundle, "loader")).FullName;
        foreach (var file in new[] { "SybeRa.Loader.dll", "SybeRa.Updater.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(loader, file));

        var output = RunHost(loader, Path.Combine(bundle, "a.dwg"), "AERIALDUMP\n");

        Assert.Contains("AERIAL CAD の本体を読み込めませんでした", output);
        // The updater writes its log under versions/ even when there is no body to choose.
        Assert.Contains("本体を選び終えました", File.ReadAllText(Path.Combine(bundle, "versions", "update.log")));
    }

    // AutoCAD.Host in a process of its own, as AutoCAD with the loader in this folder and this drawing open: the input is
    // typed on its command line, and what it printed is returned once it has run out of input and exited. It runs
    // signed out (without SYBERA_DEVICE_TOKEN, which tests in this process may have set).
    internal static string RunHost(string loader, string drawing, string input)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "AutoCAD.Host.dll"), loader, drawing },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment.Remove("SYBERA_DEVICE_TOKEN");
        using var host = Process.Start(start)!;
        host.StandardInput.Write(input);
        // Closing standard input ends the input, so the host runs out of commands and exits.
        host.StandardInput.Close();
        // Output is read before WaitForExit, so a full pipe cannot stall the child.
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }
}
