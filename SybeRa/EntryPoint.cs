#pragma warning disable CA1416

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using SybeRa.Core;
using Exception = System.Exception;

namespace SybeRa
{
    /// <summary>
    /// Holds the registered commands and the startup run when the plugin is attached.
    /// </summary>
    public static class Entry
    {
        /// <summary>
        /// Stays null until Attach runs, so WriteUpdateNotice writes nothing before then.
        /// </summary>
        static Func<string?>? _takeUpdateNotice;

        static object? _ribbon;

        public static void Attach(Func<string?> takeUpdateNotice)
        {
            _takeUpdateNotice = takeUpdateNotice;
            bool ribbonHost = false;
            try
            {
                using var process = Process.GetCurrentProcess();
                // The null check keeps a repeated Attach from starting the ribbon and the
                // background tasks a second time.
                if (_ribbon == null && RibbonTabKeeper.HasRibbonHost(process.ProcessName))
                {
                    ribbonHost = true;
                    // The cache cleanup and the fetch install run off the critical path.
                    System.Threading.Tasks.Task.Run(CleanPhotoCache);
                    System.Threading.Tasks.Task.Run(FetchStartup.Run);
                    _ribbon = StartRibbon();
                }
            }
            catch (Exception)
            {
                // No ribbon in this host: the text commands still work, and a
                // probe failure never strands the plugin's core commands.
            }

            try
            {
                // Body commands are registered only in a host that has a ribbon.
                if (ribbonHost) StartBodyCommands();
            }
            catch (Exception)
            {
                // Shadow and coast command registration is optional; the core commands
                // must remain available.
            }
        }

        // The cache cleanup runs off the loader thread and never blocks a launch.
        static void CleanPhotoCache()
        {
            try { PhotoCache.CreateDefault().Cleanup(); }
            catch (Exception) { }
        }

        /// <summary>
        /// NoInlining keeps this method separate from its caller, so a type that fails to load
        /// throws at this call, inside the caller's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static object StartRibbon() => RibbonSetup.Start();

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartBodyCommands()
        {
            // Registration only: the shadow computation runs when you ask for it.
            try { StartShadowCommands(); }
            catch (Exception) { }

            // Registration only: runs when you ask for it.
            try { StartCoastCommands(); }
            catch (Exception) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartShadowCommands() => ShadowCommands.Start();

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartCoastCommands() => CoastCommands.Start();

        [CommandMethod(Commands.CommandGroup, "AERIAL", CommandFlags.Modal)]
        public static void Aerial() => new DialogCommands().Aerial();

        //--- Command-line workflow (used by Plant 3D/LT where the Ribbon handlers can't bind)

        [CommandMethod("SYBERA", "SYBERA", CommandFlags.Modal)]
        public static void AerialCommandLine() => new Commands().AerialCommandLine();

        [CommandMethod("SYBERA", "AERIALAI_LOGIN", CommandFlags.Modal)]
        public static void Login() => new DialogCommands().Login();

        // Hidden command that exports a JSON dump of the drawing for offline checks.

        [CommandMethod("SYBERA", "SYBERA_DUMP", CommandFlags.Modal)]
        public static void Dump() => new Commands().Dump();

        internal static void WriteUpdateNotice(Editor editor)
        {
            string? notice;
            // Any failure while taking the notice means it is skipped silently.
            try { notice = _takeUpdateNotice?.Invoke(); }
            catch (Exception) { return; }  // a host without the ribbon cannot show the notice

            if (!string.IsNullOrEmpty(notice)) editor.WriteMessage("\n" + notice + "\n");
        }

    }

    internal static class FetchStartup
    {
        internal static void Run()
        {
            try
            {
                var directory = Path.GetDirectoryName(typeof(Entry).Assembly.Location)!;
                // Install failures are ignored; the cleanup still runs.
                try { InstallEntry(directory); }
                catch (Exception) { }
                StartCleanup(directory);
            }
            catch (Exception) { }
        }

        static string Local(string child) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SybeRa", child);

        static void NoLinks(string path, string boundary) =>
            FetchPathSafety.Check(path, boundary);

        static void InstallEntry(string directory)
        {
            var source = Path.Combine(directory, "SybeRa.Fetch.exe");
            if (!File.Exists(source)) return;  // a dev build without Fetch still loads as a plugin
            NoLinks(source, directory);
            // The environment variable replaces the default per-user bin folder.
            var binary = Environment.GetEnvironmentVariable("SYBERA_FETCH_BIN_DIR") ?? Local("bin");
            NoLinks(binary, binary);
            Directory.CreateDirectory(binary);
            // The lock keeps two hosts from writing the marker at once.
            var hold = Path.Combine(binary, ".lock");
            NoLinks(hold, binary);
            // FileShare.None makes a second host's open throw; that aborts its install in Run
            // instead of waiting.
            using var mutex = new FileStream(hold, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var marker = Path.Combine(binary, "fetch-location.json");
            NoLinks(marker, binary);
            string? current = null, currentPath = null;
            if (File.Exists(marker))
            {
                if (new FileInfo(marker).Length > 65536) return;  // corrupt, but never replaced
                // A marker missing "version" or "exe" throws here, which abandons the install.
                using var read = JsonDocument.Parse(File.ReadAllBytes(marker));
                current = read.RootElement.GetProperty("version").GetString();
                currentPath = read.RootElement.GetProperty("exe").GetString();
            }
            // The existing marker's exe counts only if that file still exists.
            if (!FetchEntryRules.ShouldWrite(true, PluginInfo.Version, current,
                    currentPath != null && File.Exists(currentPath))) return;
            // The command file is written before the marker, so if it fails the marker keeps its
            // old version and a later launch tries again.
            Atomic(Path.Combine(binary, "sybera-fetch.cmd"),
                System.Text.Encoding.UTF8.GetBytes(FetchEntryRules.Command(source,
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))));
            Atomic(marker, JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = PluginInfo.Version,
                runtime = "net" + Environment.Version.Major,
                exe = source,
                window = Path.Combine(directory, "SybeRa.FetchWindow.exe"),
                // Invariant and unambiguous: DateTimeOffset.ToString() uses CurrentCulture.
                bound = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture),
            }));
        }

        /// <summary>
        /// Writes a uniquely named temporary file and moves it over the target with overwrite, so
        /// readers see either the old file or the new one whole.
        /// </summary>
        static void Atomic(string path, byte[] bytes)
        {
            NoLinks(path, Path.GetDirectoryName(path)!);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                // The link check is repeated just before the move, because the target can change
                // while the temporary file is being written.
                NoLinks(path, Path.GetDirectoryName(path)!);
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        static void StartCleanup(string directory)
        {
            var index = Path.Combine(Environment.GetEnvironmentVariable("SYBERA_EXPORTS_DIR") ?? Local("exports"), "index.json");
            NoLinks(index, Path.GetDirectoryName(index)!);
            // 16L << 20 is 16,777,216 bytes; the size is checked before opening and again on the
            // open stream, since the file can grow in between.
            if (!File.Exists(index) || new FileInfo(index).Length > 16L << 20) return;
            using var stream = new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            if (stream.Length > 16L << 20) return;  // a 16 MB retention index is already corrupt
            using var entries = JsonDocument.Parse(stream);
            // A non-array or empty index leaves nothing to clean, so no process is started.
            if (entries.RootElement.ValueKind != JsonValueKind.Array || entries.RootElement.GetArrayLength() == 0) return;
            var window = Path.Combine(directory, "SybeRa.FetchWindow.exe");
            if (!File.Exists(window)) return;
            NoLinks(window, directory);
            // Disposing the process only releases its handle; the cleanup keeps running and this
            // method does not wait for it.
            using var process = Process.Start(new ProcessStartInfo(window)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList = { "cleanup", "--quiet" },
            });
        }
    }
}
