using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SybeRa.Updater;
using Xunit;

namespace SybeRa.Tests;

// The update job end to end: a manifest signed with the test's own key and a package, served over loopback, fetched by
// BackgroundUpdater into versions/, then loaded by StartupFlow the way the loader does.
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// One key for the whole run; Check gives the updater its public half.
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly byte[] Body = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "fakebody", "SybeRa.dll"));
    // A .NET assembly without SybeRa.Entry: BodyInspector must refuse it.
    static readonly byte[] NotABody = File.ReadAllBytes(typeof(BodyLayout).Assembly.Location);

    readonly string _root = Directory.CreateTempSubdirectory("sybera-update-").FullName;
    readonly Dictionary<string, byte[]> _files = new();
    readonly HttpListener _server = new();
    readonly Uri _base;

    string Versions => Path.Combine(_root, "versions");
    string Endpoint => Path.Combine(_root, "endpoint.json");
    UpdateLog Log => new(Path.Combine(Versions, "update.log"));
    string LogText => File.ReadAllText(Path.Combine(Versions, "update.log"));

    public UpdateTests()
    {
        Directory.CreateDirectory(Versions);
        // The probe finds a free loopback port, and the HttpListener then serves on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _server.Prefixes.Add(_base.ToString());
        _server.Start();
        // Left running; it ends when Dispose closes the listener.
        _ = Serve();
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_root, recursive: true);
    }

    async Task Serve()
    {
        try
        {
            while (true)
            {
                var context = await _server.GetContextAsync();
                // Only published paths are served; everything else gets 404.
                if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var bytes))
                {
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
    }

    // Serves manifest.json, manifest.sig and a net10 package of `version` holding `dll` as SybeRa.dll.
    void Publish(long sequence, string version, byte[] dll, string? packageUrl = null, ECDsa? signer = null)
    {
        using var zip = new MemoryStream();
        // The archive is disposed before zip.ToArray so that the zip is complete when it is hashed
        // and sized.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = archive.CreateEntry("SybeRa.dll").Open())
            entry.Write(dll);
        var package = _files["/body.zip"] = zip.ToArray();
        var manifest = _files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            sequence, issuedAt = "2025-01-01T00:00:00Z", serverUrl = "https://app.sybera.example/", latestVersion = version,
            packages = new[] { new { version, runtime = "net10", url = packageUrl ?? _base + "body.zip",
                size = package.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(package)) } },
        });
        // The signature covers the exact manifest bytes served and is sent as Base64 text.
        _files["/manifest.sig"] = Encoding.ASCII.GetBytes(
            Convert.ToBase64String((signer ?? Key).SignData(manifest, HashAlgorithmName.SHA256)));
    }

    async Task<UpdateCheckResult> Check()
    {
        // No proxy, so loopback requests go direct.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        var options = new UpdaterOptions(new Uri(_base, "manifest.json"),
            Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()), UrlPolicy.Loopback, Versions, "net10", Endpoint,
            RunningVersion: null!, Environment.Version.Major, BodyLayout.Default);
        return await new BackgroundUpdater(http, options, Log).RunAsync(CancellationToken.None);
    }

    // The loader's start without an updater: the version it loads.
    string? Start() => StartupFlow.Run(Versions, "net10", Activate, Inspect, bundled: null, updater: null,
        StartupDeadline.Start(TimeSpan.FromSeconds(5)), new UpdateNotices(), Log).Startup.LoadedVersion;

    static ActivationOutcome Inspect(string version, string folder) =>
        BodyInspector.Inspect(folder, version, Environment.Version.Major, BodyLayout.Default)!;

    // As BodyHost.Activate: inspected first, then loaded and its Attach bound and called.
    static ActivationOutcome Activate(string version, string folder)
    {
        if (Inspect(version, folder) is { } problem)
            return problem;
        // A collectible context named for the version, so each version loads apart from the
        // others.
        var body = new AssemblyLoadContext(version, isCollectible: true).LoadFromAssemblyPath(Path.Combine(folder, "SybeRa.dll"));
        BodyEntry.Attach.Bind<Action<Func<string>>>(body.GetType("SybeRa.Entry", throwOnError: true)!)(() => "");
        return ActivationOutcome.Loaded;
    }

    void Place(string folder, byte[] dll)
    {
        Directory.CreateDirectory(Path.Combine(Versions, folder));
        File.WriteAllBytes(Path.Combine(Versions, folder, "SybeRa.dll"), dll);
    }

    [Fact]
    public async Task NewerVersionIsInstalledAndTheNextStartLoadsIt()
    {
        Place("1.0.0/net10", Body);
        Assert.Equal("1.0.0", Start());
        Publish(1, "1.1.0", Body);

        // Prepared means installed under versions/1.1.0/net10 for the next start; the running
        // version is unchanged.
        Assert.Equal(UpdateCheckResult.Prepared, await Check());
        Assert.True(File.Exists(Path.Combine(Versions, "1.1.0", "net10", "SybeRa.dll")));
        // The endpoint file records the manifest's serverUrl.
        Assert.Equal(new Uri("https://app.sybera.example/"), EndpointFile.Read(Endpoint)!.ServerUrl);
        Assert.Equal("1.1.0", Start());
        // The same manifest again installs nothing.
        Assert.Equal(UpdateCheckResult.UpToDate, await Check());
    }

    [Theory]
    [InlineData("signature", "署名が合いません")]
    [InlineData("sequence", "受け入れ済みの番号 5 より古いです")]
    [InlineData("address", "url(http://updates.example/body.zip)は方針(Loopback)で使えない住所です")]
    public async Task RefusedManifestIsLoggedAndInstallsNothing(string fault, string logged)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (fault == "sequence")
            File.WriteAllText(Endpoint, """{ "serverUrl": "https://app.sybera.example/", "sequence": 5 }""");
        Publish(fault == "sequence" ? 4 : 6, "1.1.0", Body,
            packageUrl: fault == "address" ? "http://updates.example/body.zip" : null,
            signer: fault == "signature" ? other : null);

        Assert.Equal(UpdateCheckResult.Rejected, await Check());
        Assert.Contains(logged, LogText);
        Assert.False(Directory.Exists(Path.Combine(Versions, "1.1.0")));
        // A rejected manifest leaves the minimum sequence as it was: 5 from the file, or 0 with no
        // file.
        Assert.Equal(fault == "sequence" ? 5 : 0, EndpointFile.MinimumSequence(Endpoint));
    }

    [Fact]
    public async Task BodyThatFailsInspectionIsNotLoadedAndThePreviousVersionIs()
    {
        Place("1.0.0/net10", Body);
        Assert.Equal("1.0.0", Start());

        // A package: refused before it is placed.
        Publish(1, "1.1.0", NotABody);
        Assert.Equal(UpdateCheckResult.Rejected, await Check());
        // The downloaded package is inspected before it is placed under versions/.
        Assert.Contains("版 1.1.0 を使いません: 版 1.1.0 に入口の型 SybeRa.Entry がありません。", LogText);
        Assert.False(Directory.Exists(Path.Combine(Versions, "1.1.0")));

        // A version folder already in place: skipped at start.
        Place("1.2.0/net10", NotABody);
        // 1.2.0 is newer but fails inspection at start, so 1.0.0 loads.
        Assert.Equal("1.0.0", Start());
    }

    [Fact]
    public void InterruptedInstallIsFinishedOnTheNextStart()
    {
        // ".<version>-<runtime>.ready" folders are staged installs; Start moves the ones that pass
        // into <version>/<runtime> and removes every staged folder.
        Place(".1.1.0-net10.ready", Body);
        Place(".1.2.0-net10.ready", NotABody);

        Assert.Equal("1.1.0", Start());
        Assert.True(File.Exists(Path.Combine(Versions, "1.1.0", "net10", "SybeRa.dll")));
        Assert.Empty(Directory.GetDirectories(Versions, ".*.ready"));
        Assert.False(Directory.Exists(Path.Combine(Versions, "1.2.0")));
    }
}
