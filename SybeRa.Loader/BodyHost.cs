/*
 * Finds, loads and wires up a versioned main assembly, the body, for this AutoCAD loader. Start
 * creates the versions folder and log beside the loader and hooks assembly resolution. It builds a
 * background updater only when a manifest address and a configured public key are both present,
 * then hands control to StartupFlow.Run. Run gets Activate as its callback for loading a chosen
 * version. Activate checks the folder, loads the main assembly into the loader's own load context
 * and publishes the bound entry delegates through the static properties. ResolveBodyPart serves
 * later dependency requests from the folder Activate recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using SybeRa.Updater;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SybeRa.Loader;

internal static class BodyHost
{
    /// <summary>
    /// Activate sets this before loading and clears it if that load fails; while it is null,
    /// ResolveBodyPart resolves nothing.
    /// </summary>
    private static string _bodyDirectory;

    public const string PublicKeyMetadata = "SybeRa.UpdatePublicKey";

    /// <summary>
    /// These stay null until Activate has bound all four entries, and Run treats null as a body
    /// that did not load.
    /// </summary>
    public static Action Aerial { get; private set; }
    public static Action AerialCommandLine { get; private set; }
    public static Action Login { get; private set; }
    public static Action Dump { get; private set; }

    public static string LoadedVersion { get; private set; }

    private static readonly UpdateNotices Notices = new UpdateNotices();
    private static readonly BodyReferences BodyNames = new BodyReferences();

    public static UpdateLog Log { get; private set; } = new UpdateLog(null);

    private static string Runtime
    {
        // Picks the runtime label from the running major version: 8 gives "net8", while 10 or
        // higher gives "net10".
        get { return Environment.Version.Major < 10 ? "net8" : "net10"; }
    }

    public static void Start()
    {
        StartupDeadline timer = StartupDeadline.Start(StartupFlow.UpdateWait);
        var loaderAssembly = typeof(BodyHost).Assembly;
        // The two GetDirectoryName calls climb from the assembly file to the parent of its folder,
        // so C:\A\B\loader.dll gives C:\A.
        string loaderFolder = Path.GetDirectoryName(Path.GetDirectoryName(loaderAssembly.Location));
        string versionsFolder = Path.Combine(loaderFolder, "versions");
        Directory.CreateDirectory(versionsFolder);
        Log = new UpdateLog(Path.Combine(versionsFolder, "update.log"));

        // The handler is attached before any body load, so dependencies the body asks for are
        // routed through ResolveBodyPart. Default is used when the loader's context cannot be
        // found.
        AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(loaderAssembly) ?? AssemblyLoadContext.Default;
        context.Resolving += ResolveBodyPart;

        BundledManifestSource bundled = null;
        BackgroundUpdater updater = null;
        HttpClient http = null;
        try
        {
            // This is null when the loader has no metadata attribute with this key.
            string publicKey = typeof(BodyHost).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == PublicKeyMetadata)?.Value;
            string endpointSource = EndpointFile.ResolvePath();
            var location = ManifestLocation();
            Uri manifestLocation = location.Address;
            UrlPolicy manifestPolicy = location.Policy;

            bundled = new BundledManifestSource(loaderFolder, publicKey, endpointSource, manifestPolicy);

            // Without both an address and a configured key, updater stays null and StartupFlow
            // runs with no background checks.
            if (manifestLocation != null && ManifestVerifier.IsKeyConfigured(publicKey))
            {
                var options = new UpdaterOptions(manifestLocation, publicKey, manifestPolicy,
                    versionsFolder, Runtime, endpointSource, null, Environment.Version.Major, BodyLayout.Default);
                http = new HttpClient(new SocketsHttpHandler
                {
                    ConnectTimeout = TimeSpan.FromSeconds(10),
                    MaxAutomaticRedirections = 3
                });
                // This turns off the client's overall request limit, so the 10-second connect
                // limit is the only timeout this client sets.
                http.Timeout = Timeout.InfiniteTimeSpan;
                http.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "SybeRa-Loader/" + loaderAssembly.GetName().Version?.ToString(3));
                updater = new BackgroundUpdater(http, options, Log);
            }
            else if (manifestLocation != null)
            {
                Log.Write("公開鍵が未設定なので、一覧を取りに行きません。");
            }
        }
        catch (Exception e)
        {
            // Any setup failure disposes the client and drops the updater so startup still
            // continues; bundled keeps whatever value it reached before the throw.
            Log.Write("一覧の確かめの用意で止まりました(" + e.GetType().Name + ")。");
            http?.Dispose();
            http = null;
            updater = null;
        }

        StartupFlowResult result = StartupFlow.Run(
            versionsFolder, Runtime, (version, folder) => Activate(context, version, folder),
            (version, folder) => BodyInspector.Inspect(folder, version, Environment.Version.Major, BodyLayout.Default),
            bundled, updater, timer, Notices, Log);
        LoadedVersion = result.Startup.LoadedVersion;
        // The client is copied to a local for the continuation, which disposes it once the
        // background task ends; with no background task, it is disposed at once.
        if (http != null)
        {
            HttpClient client = http;
            if (result.Background != null)
                result.Background.ContinueWith(_ => client.Dispose(), TaskScheduler.Default);
            else
                client.Dispose();
        }
    }

    public static void Run(Action command)
    {
        // A null command means activation never completed, so the active document's editor gets a
        // message instead; with no open document, nothing is shown.
        if (command != null) { command(); return; }
        Autodesk.AutoCAD.EditorInput.Editor ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
        if (ed == null) return;
        ed.WriteMessage("\nAERIAL CAD の本体を読み込めませんでした。" +
            "AutoCAD を起動し直しても直らなければ、入れ直してください。\n");
    }

    private static (Uri Address, UrlPolicy Policy) ManifestLocation()
    {
        string overrideLocation = Environment.GetEnvironmentVariable("SYBERA_UPDATE_MANIFEST_URL");
        if (string.IsNullOrWhiteSpace(overrideLocation))
            return (new Uri("https://app.sybera.example/releases/manifest.json"), UrlPolicy.Released);

        if (string.Equals(overrideLocation.Trim(), "none", StringComparison.OrdinalIgnoreCase))
        {
            Log.Write("一覧の場所が none なので、一覧を取りに行きません。");
            return (null, UrlPolicy.Released);
        }

        if (!Uri.TryCreate(overrideLocation.Trim(), UriKind.Absolute, out Uri uri)) return (null, UrlPolicy.Released);
        UrlPolicy policy = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback ? UrlPolicy.Loopback : UrlPolicy.Released;
        return UrlRules.IsAllowed(uri, policy) ? (uri, policy) : (null, UrlPolicy.Released);
    }

    private static ActivationOutcome Activate(AssemblyLoadContext context, string version, string folder)
    {
        ActivationOutcome problem = BodyInspector.Inspect(folder, version, Environment.Version.Major, BodyLayout.Default);
        if (problem != null) return problem;

        string mainName = Path.GetFileNameWithoutExtension(BodyLayout.Default.MainFile);
        // An assembly with the main file's name is already loaded in this context, so a second
        // version is refused rather than loaded alongside it.
        if (context.Assemblies.Any(a => a.GetName().Name == mainName))
            return ActivationOutcome.Blocked(
                "この AutoCAD では、もう別の版の本体を読みかけています。");

        // This is set before the load so that dependencies requested during the load can already
        // be resolved from this folder.
        _bodyDirectory = folder;
        Assembly bodyAssembly;
        try
        {
            bodyAssembly = context.LoadFromAssemblyPath(Path.Combine(folder, BodyLayout.Default.MainFile));
            BodyNames.Add(bodyAssembly);
        }
        catch (Exception e)
        {
            _bodyDirectory = null;
            // Transient file errors are reported as Unavailable; every other load failure is
            // reported as Broken.
            return TransientFileError.Is(e)
                ? ActivationOutcome.Unavailable("いまは読み込めません(" + e.GetType().Name + ")。")
                : ActivationOutcome.Broken("読み込めません(" + e.GetType().Name + ")。");
        }

        try
        {
            // All entries are bound before any property is assigned, so a failed bind leaves the
            // published delegates unchanged. Attach hands the body a callback that drains the
            // pending notices.
            Type entryClass = bodyAssembly.GetType(BodyLayout.Default.EntryType, throwOnError: true);
            Action aerial = BodyEntry.Aerial.Bind<Action>(entryClass);
            Action aerialCommandLine = BodyEntry.AerialCommandLine.Bind<Action>(entryClass);
            Action login = BodyEntry.Login.Bind<Action>(entryClass);
            Action dump = BodyEntry.Dump.Bind<Action>(entryClass);
            BodyEntry.Attach.Bind<Action<Func<string>>>(entryClass)(() => Notices.TakeAll());
            Aerial = aerial;
            AerialCommandLine = aerialCommandLine;
            Login = login;
            Dump = dump;
            return ActivationOutcome.Loaded;
        }
        catch (Exception e)
        {
            return EntryFailure.Classify(e, folder);
        }
    }

    private static Assembly ResolveBodyPart(AssemblyLoadContext context, AssemblyName name)
    {
        string folder = _bodyDirectory;
        // Returning null lets resolution fall through to the runtime's normal failure for names
        // outside the body.
        if (folder == null || !BodyNames.Allows(name))
            return null;

        string partPath = BodyParts.PathFor(folder, name);
        if (partPath == null) return null;

        try
        {
            Assembly loaded = context.LoadFromAssemblyPath(partPath);
            BodyNames.Add(loaded);
            return loaded;
        }
        catch (Exception e) when (TransientFileError.Is(e))
        {
            // Only transient file errors are logged and swallowed here; any other exception
            // propagates from the Resolving event.
            Log.Write(name.Name + " をいまは読めません(" + e.GetType().Name + ")。");
            return null;
        }
    }
}
