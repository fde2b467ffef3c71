using System.Text.Json.Nodes;
using SybeRa.Core;
using SybeRa.Fetch;
using Xunit;

namespace SybeRa.Tests;

// sybera-fetch through Program.RunAsync, with its index and export root in a temp folder (FetchRuntime),
// and the server stand-in started in-process on a free loopback port.
public sealed class FetchCliTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder, deleted in
    /// DisposeAsync.
    /// </summary>
    readonly string _temp = Directory.CreateTempSubdirectory("sybera-fetch-").FullName;
    ServerStandIn _server = null!;

    public async Task InitializeAsync() => _server = await ServerStandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_temp, true);
    }

    string IndexDirectory => Path.Combine(_temp, "index");
    string CaseFolder => Path.Combine(_temp, "cases", "山田邸");
    string ExportRoot => Path.Combine(_temp, "home", "SybeRa-export");

    /// <summary>
    /// Every variable not listed reads as unset, so the machine's own environment never reaches the
    /// CLI. A given time freezes the clock; without one the real clock runs. A null token means
    /// signed out.
    /// </summary>
    FetchRuntime Runtime(string? token = null, DateTimeOffset? now = null) => new()
    {
        EnvironmentValue = name => name switch
        {
            "SYBERA_EXPORTS_DIR" => IndexDirectory,
            "USERPROFILE" => Path.Combine(_temp, "home"),
            "SYBERA_FETCH_NO_TASK" => "1",
            _ => null,
        },
        OneDriveFolders = () => [],
        Clock = now is { } at ? () => at : () => DateTimeOffset.UtcNow,
        CreateClient = () => new ServerClient(_server.Http, _server.Url, () => token, null, null),
    };

    /// <summary>
    /// A new device id on every call, so each test registers a device of its own; paid decides
    /// whether its plan allows fetching.
    /// </summary>
    async Task<string> DeviceAsync(bool paid) =>
        (await _server.RegisterAsync("fetch@example.co.jp", Guid.NewGuid().ToString("N"), paid)).Registration.DeviceToken;

    /// <summary>
    /// The CLI must print exactly one non-empty line, a JSON object, per run; the error stream is
    /// returned as text.
    /// </summary>
    static async Task<(int Exit, JsonObject Json, string Error)> RunAsync(FetchRuntime runtime, params string[] args)
    {
        using var output = new StringWriter();
        using var error = new StringWriter();
        var exit = await Fetch.Program.RunAsync(args, output, error, runtime, Language.Japanese);
        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Single(lines);
        return (exit, JsonNode.Parse(lines[0])!.AsObject(), error.ToString());
    }

    Task<(int Exit, JsonObject Json, string Error)> ExportAsync(FetchRuntime runtime) =>
        RunAsync(runtime, "export", "東京駅", "--case", CaseFolder, "--edge", "100");

    static JsonObject Read(string folder, string name) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(folder, name)))!.AsObject();

    [Fact]
    public async Task Cleanup_OnAnEmptyIndex_PrintsTheJsonLine_AndQuietPrintsNothing()
    {
        var (exit, json, _) = await RunAsync(Runtime(), "cleanup");

        Assert.Equal(0, exit);
        // Assert.Equal compares sequences in order, so the key order of the JSON line is checked
        // too.
        Assert.Equal(["ok", "code", "exitCode", "billed", "fetchCount", "exportFolder", "manifest", "expiresAtUtc",
            "files", "usage", "tool", "message", "error", "cleanup"], json.Select(pair => pair.Key));
        Assert.Equal((true, "cleanup", 0), ((bool)json["ok"]!, (string)json["code"]!, (int)json["cleanup"]!["deletedFiles"]!));
        // Cleanup on an empty index still writes the index file as an empty array.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(IndexDirectory, "index.json")));

        using var output = new StringWriter();
        using var error = new StringWriter();
        // With --quiet nothing goes to either stream, not even the JSON line.
        Assert.Equal(0, await Fetch.Program.RunAsync(["cleanup", "--quiet"], output, error, Runtime(), Language.Japanese));
        Assert.Equal("", output.ToString() + error.ToString());
    }

    /// <summary>
    /// Each line is refused before any work, so no export root is created.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("fetch 東京駅")]
    [InlineData("cleanup extra")]
    [InlineData("cleanup --scan")]
    [InlineData("export 東京駅")]
    [InlineData("export 東京駅 --case C --edge 150")]
    [InlineData("export 東京駅 --case C --edge 970 --pixel 0.25")]
    [InlineData("export 東京駅 --case C --refetch")]
    [InlineData("faces")]
    public async Task BadArguments_ExitTwo_WithTheArgumentsText(string line)
    {
        var (exit, json, error) = await RunAsync(Runtime(), line.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal((2, "bad-arguments"), (exit, (string)json["code"]!));
        // Only the first line of the error text is compared; TrimEnd drops the \r of a Windows
        // line break.
        Assert.Equal(UiText.Get("FetchCli.Arguments", Language.Japanese), error.Split('\n')[0].TrimEnd('\r'));
        Assert.False(Directory.Exists(ExportRoot));
    }

    [Fact]
    public async Task Export_ByAnUnpaidDevice_IsRefused_AndWritesNothing()
    {
        var (exit, json, _) = await ExportAsync(Runtime(await DeviceAsync(paid: false)));

        // Exit 3 and billed false: the refusal comes from the server and costs nothing.
        Assert.Equal((3, "fetch-denied", false), (exit, (string)json["code"]!, (bool)json["billed"]!));
        Assert.Equal("plan-unassigned", (string)json["error"]!["serverCode"]!);
        Assert.False(Directory.Exists(ExportRoot));
    }

    [Fact]
    public async Task Export_WritesTheFolderFilesAndIndex_AndASecondExportOfThePlaceReusesIt()
    {
        var runtime = Runtime(await DeviceAsync(paid: true));

        var (exit, json, _) = await ExportAsync(runtime);

        Assert.Equal((0, "exported", true, 1), (exit, (string)json["code"]!, (bool)json["billed"]!, (int)json["fetchCount"]!));
        var folder = (string)json["exportFolder"]!;
        Assert.Equal(Path.Combine(ExportRoot, "山田邸"), Path.GetDirectoryName(folder));
        // The folder name carries the coordinates 東京駅 resolves to, e.g.
        // solar_35.681236_139.767125_3fa2.
        Assert.Matches(@"\Asolar_35\.681236_139\.767125_[0-9a-f]{4}\z", Path.GetFileName(folder));
        foreach (var name in new[] { "photo.png", "photo.json", "dsm.tif", "dsm.json", "faces.json", "manifest.json" })
            Assert.True(File.Exists(Path.Combine(folder, name)), name);
        var manifest = ExportStore.Manifest(folder);  // validates every field
        Assert.Equal("faces-pending", (string)manifest["status"]!);
        Assert.All(manifest["files"]!.AsArray(), file => Assert.Equal("present", (string)file!["state"]!));
        var entry = Assert.Single(new ExportStore(runtime).ReadIndex());
        // A finished export has no staging folder left in the index.
        Assert.Equal((folder, (string?)null), (entry.ExportFolder, entry.StagingFolder));
        // The faces job stays recorded while faces.json is still pending.
        Assert.NotNull(entry.FacesJob);
        var record = Read(Path.GetDirectoryName(folder)!, "case.json");
        Assert.Equal(CaseFolder, (string)record["caseFolder"]!);
        Assert.Equal(Path.GetFileName(folder), (string)Assert.Single(record["exports"]!.AsArray())!["exportId"]!);

        var (again, reused, _) = await ExportAsync(runtime);

        // Same place again: the same folder is returned, unbilled, and usage stays at 1.
        Assert.Equal((0, "reused", false, folder), (again, (string)reused["code"]!, (bool)reused["billed"]!, (string)reused["exportFolder"]!));
        Assert.Equal(1, (int)reused["usage"]!["used"]!);
        Assert.Single(new ExportStore(runtime).ReadIndex());
    }

    [Fact]
    public async Task Cleanup_AfterExpiry_DeletesTheTemporaryFiles_AndMarksTheManifestExpired()
    {
        var token = await DeviceAsync(paid: true);
        var folder = (string)(await ExportAsync(Runtime(token))).Json["exportFolder"]!;

        // Thirty-one days on, cleanup deletes dsm.tif, dsm.json and faces.json and keeps the photo
        // and the manifest.
        var (exit, json, _) = await RunAsync(Runtime(token, DateTimeOffset.UtcNow.AddDays(31)), "cleanup");

        Assert.Equal((0, 3), (exit, (int)json["cleanup"]!["deletedFiles"]!));
        // Where keeps the array's order, so this lists the surviving files in that order.
        Assert.Equal(["photo.png", "photo.json", "manifest.json"],
            new[] { "photo.png", "photo.json", "dsm.tif", "dsm.json", "faces.json", "manifest.json" }
                .Where(name => File.Exists(Path.Combine(folder, name))));
        var manifest = ExportStore.Manifest(folder);
        Assert.Equal("expired", (string)manifest["status"]!);
        // The manifest lists five files, itself excluded: two present, then the three deleted
        // ones.
        Assert.Equal(["present", "present", "deleted", "deleted", "deleted"],
            manifest["files"]!.AsArray().Select(file => (string)file!["state"]!));
    }

    [Fact]
    public async Task FacesResume_RewritesFacesJson_AndCompletesTheExport()
    {
        var runtime = Runtime(await DeviceAsync(paid: true));
        var folder = (string)(await ExportAsync(runtime)).Json["exportFolder"]!;
        Assert.Equal("pending", (string)Read(folder, "faces.json")["status"]!);

        var (exit, json, _) = await RunAsync(runtime, "faces", folder);

        Assert.Equal((0, "faces-included"), (exit, (string)json["code"]!));
        var faces = Read(folder, "faces.json");
        Assert.Equal("included", (string)faces["status"]!);
        Assert.NotEmpty(faces["faces"]!.AsArray());
        var manifest = ExportStore.Manifest(folder);
        Assert.Equal("complete", (string)manifest["status"]!);
        var recorded = manifest["files"]!.AsArray().Single(file => (string)file!["path"]! == "faces.json")!;
        // The recorded hash is updated to the rewritten faces.json, not the pending one.
        Assert.Equal(ExportStore.Describe(folder, "faces.json").Sha256, (string)recorded["sha256"]!);
        Assert.Null(Assert.Single(new ExportStore(runtime).ReadIndex()).FacesJob);
    }
}
