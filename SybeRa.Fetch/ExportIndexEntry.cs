/*
 * Records one export's bookkeeping state and works out where exports may live on disk.
 * ExportIndexEntry is a mutable property bag holding an export's folders, expiry, pending work and
 * failure counters. ExportLocations holds static path helpers. Paths go through Normalize first,
 * so Within and the other comparisons all work on one absolute form. Real locations are found by
 * resolving the nearest existing ancestor and then appending the rest, either through the runtime
 * or through RealPath.
 */
using System.Text.Json.Nodes;

namespace SybeRa.Fetch;

public sealed class ExportIndexEntry
{
    public string? ExportRoot { get; set; }
    public string ExportFolder { get; set; } = ""; public string ExportId { get; set; } = "";
    public string? CaseFolder { get; set; }
    public bool RawDeleted { get; set; }
    public bool MissingFolder { get; set; }
    /// <summary>
    /// Leaves MissingLocationConfirmed out of the written JSON while it is false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool MissingLocationConfirmed { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string? FacesJob { get; set; }
    public string? PendingSupersedes { get; set; }
    public bool MetadataRefreshPending { get; set; }
    public string? StagingFolder { get; set; }
    public JsonObject? StagingManifest { get; set; }
    /// <summary>
    /// Each failure pair holds when an operation started failing, null while it is not failing, and
    /// how many attempts have failed.
    /// </summary>
    public DateTimeOffset? DeleteFailedSinceUtc { get; set; }
    public int DeleteFailures { get; set; }
    public DateTimeOffset? SupersedeFailedSinceUtc { get; set; }
    public int SupersedeFailures { get; set; }
    public DateTimeOffset? CaseRestoreFailedSinceUtc { get; set; }
    public int CaseRestoreFailures { get; set; }
    public bool RetentionOnly { get; set; }
    public bool AwaitingManifest { get; set; }
    public override string ToString() => "書き出しの索引の項目";
}

public static class ExportLocations
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, System.Text.StringBuilder path, uint length, uint flags);
    public static string Normalize(string path)
    {
        // Extended-length prefixes are removed so one folder compares equal however it was
        // spelled: \\?\UNC\srv\share\x becomes \\srv\share\x, and \\?\C:\x\ becomes C:\x after
        // trimming.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            path = @"\\" + path[8..];
        else if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            path = path[4..];
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
    public static bool Within(string path, string root)
    {
        path = Normalize(path); root = Normalize(root);
        // Matches the root itself or anything below it, ignoring case. A separator is added before
        // the prefix test, so C:\ab is not inside C:\a, while a drive root such as C:\ keeps its
        // separator after trimming and is used as it is.
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(Path.EndsInDirectorySeparator(root) ? root
                : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    public static string DefaultRoot(FetchRuntime runtime)
    {
        var profile = runtime.EnvironmentValue("USERPROFILE");
        // An unset or relative USERPROFILE falls back to the runtime's profile directory.
        if (profile is null || !Path.IsPathFullyQualified(profile)) profile = runtime.UserProfileDirectory();
        return Normalize(Path.Combine(profile, "SybeRa-export"));
    }
    public static string Root(FetchRuntime runtime, string? requested) =>
        requested is null ? DefaultRoot(runtime) : Normalize(requested);
    public static string CaseDirectory(string root, string caseFolder)
    {
        // Only the last component of the case folder names the destination, so C:\cases\alpha maps
        // to root\alpha. A drive root has no file name and is rejected as a bad argument.
        var name = Path.GetFileName(Normalize(caseFolder));
        if (name.Length == 0) throw new FetchFailure(2, "bad-arguments", "FetchCli.Arguments");
        return Path.Combine(root, name);
    }
    public static string ExistingParent(string path)
    {
        // Walks upward until a component exists as a directory. A component that exists as a file
        // is skipped like a missing one, and other access failures propagate.
        for (string? current = Normalize(path); current != null;
            current = Path.GetDirectoryName(current))
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.Directory)) return current;
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        throw new IOException("保存先の親を確かめられません。");
    }
    public static bool ConfirmMissing(string path, Func<string, FileAttributes> attributes)
    {
        // True only when trailing components are missing and every ancestor from the first
        // existing one up to the root is a directory. For C:\a\b\c with only C:\a present, c and b
        // set absent, C:\a and C:\ set exact, and the root check returns true.
        if (!Path.IsPathFullyQualified(path)) return false;
        var full = Normalize(path);
        var expectedRoot = Path.GetPathRoot(full);
        bool absent = false, exact = false;
        for (var current = full; current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                // An existing non-directory, or the full path itself existing, means the location
                // is not missing.
                if (!attributes(current).HasFlag(FileAttributes.Directory)
                    || ExportStore.SamePath(current, full)) return false;
                exact = true;
            }
            catch (Exception failure) when (failure is FileNotFoundException or DirectoryNotFoundException)
            {
                // A missing component above an existing one is inconsistent, so nothing is
                // confirmed.
                if (exact) return false;
                absent = true;
            }
            catch (Exception failure) when (failure is IOException
                or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return false;
            }
            // Stops at the path's own root. A missing root leaves exact false, so the result is
            // false.
            if (ExportStore.SamePath(current, expectedRoot)) return absent && exact;
        }
        return false;
    }
    public static string Resolved(FetchRuntime runtime, string path)
    {
        path = Normalize(path);
        // The tail that does not exist yet cannot be resolved, so only the nearest existing
        // ancestor is resolved and the rest is reattached. If C:\link resolves to D:\t, then
        // C:\link\new\x becomes D:\t\new\x.
        var parent = ExistingParent(path);
        return Normalize(Path.Combine(runtime.ResolveRealPath(parent),
            Path.GetRelativePath(parent, path)));
    }
    public static bool OverlapsCase(FetchRuntime runtime, string root, string caseFolder)
    {
        var destination = CaseDirectory(root, caseFolder);
        var realDestination = Resolved(runtime, destination);
        var realCase = Resolved(runtime, caseFolder);
        // Nesting in either direction counts, checked on both the written and the resolved paths,
        // so links cannot hide it.
        return Within(destination, caseFolder) || Within(caseFolder, destination)
            || Within(realDestination, realCase) || Within(realCase, realDestination);
    }
    public static bool InOneDrive(FetchRuntime runtime, string root)
    {
        // Candidates come from three environment variables and the runtime's list, keeping only
        // fully qualified paths.
        var names = new List<string>();
        foreach (var variable in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            var raw = runtime.EnvironmentValue(variable);
            if (raw != null && Path.IsPathFullyQualified(raw)) names.Add(raw);
        }
        names.AddRange(runtime.OneDriveFolders().Where(Path.IsPathFullyQualified));
        if (names.Count == 0) return false;
        var written = Normalize(root);
        if (names.Any(path => Within(written, path))) return true;
        string resolvedRoot = Resolved(runtime, root);
        foreach (var name in names)
        {
            if (Within(written, name) || Within(resolvedRoot, name)) return true;
            string resolved;
            // A OneDrive folder that cannot be resolved is skipped. The root, written and
            // resolved, is compared with each folder's resolved form so links on either side are
            // caught.
            try { resolved = Resolved(runtime, name); }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { continue; }
            if (Within(written, resolved) || Within(resolvedRoot, resolved)) return true;
        }
        return false;
    }
    public static void CheckManagedPath(string path, string exportRoot)
    {
        path = Normalize(path);
        exportRoot = Normalize(exportRoot);
        // Rejects paths outside the export root before any disk check. The boundary from
        // UseBoundary is held during the NoLinks call and disposed on return.
        if (!Within(path, exportRoot)) throw new IOException("管理する範囲の外は使えません。");
        using var stableBoundary = FetchDisk.UseBoundary(exportRoot);
        FetchDisk.NoLinks(path, null);
    }
    /// <summary>
    /// \A and \z make the whole name match: solar_, two signed decimals with exactly six fraction
    /// digits joined by an underscore, then an underscore and four hex digits, as in
    /// solar_12.000000_-3.500000_0f9A.
    /// </summary>
    public static bool IsExportId(string name) => System.Text.RegularExpressions.Regex
        .IsMatch(name, @"\Asolar_-?[0-9]+\.[0-9]{6}_-?[0-9]+\.[0-9]{6}_[0-9a-fA-F]{4}\z");
    internal static string? InferredRoot(string folder, IReadOnlyList<string>? knownRoots = null)
    {
        // When the parent is not named SYBERA, the grandparent is taken as the root. A folder at a
        // path root has a null parent and yields null.
        var parent = Path.GetDirectoryName(folder);
        if (!string.Equals(Path.GetFileName(parent), "SYBERA", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetDirectoryName(parent);
        }
        try
        {
            // Under a SYBERA parent, a fully qualified caseFolder confirms the grandparent, while
            // a case.json without that key yields null.
            var value = ExportStore.ReadCase(parent)["caseFolder"];
            if (value != null)
            {
                if (Path.IsPathFullyQualified(value.GetValue<string>())) return Path.GetDirectoryName(parent);
            }
            else if (File.Exists(Path.Combine(parent, "case.json"))) return null;
        }
        catch (Exception failure) when (ExportCleanup.IsFileFailure(failure)) { }
        // Otherwise, including after a file failure, the grandparent counts only if it matches a
        // known root.
        var grandparent = Path.GetDirectoryName(parent);
        return grandparent != null && knownRoots?.Any(root => ExportStore.SamePath(root, grandparent)) == true
            ? grandparent : null;
    }
    internal static string Boundary(ExportIndexEntry entry)
    {
        // Without a recorded root, FetchDisk decides the boundary. With one, the export folder
        // must sit exactly two levels below it, or the entry is invalid data.
        if (entry.ExportRoot == null) return FetchDisk.Boundary(entry.ExportFolder);
        var root = Normalize(entry.ExportRoot);
        if (!ExportStore.SamePath(Path.GetDirectoryName(Path.GetDirectoryName(entry.ExportFolder)), root))
            throw new InvalidDataException();
        return root;
    }
    public static IReadOnlyList<string> RegistryOneDriveFolders()
    {
        var folders = new List<string>();
        if (!OperatingSystem.IsWindows()) return folders;
        try
        {
            using var accounts = Microsoft.Win32.Registry
                .CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            if (accounts == null) return folders;
            foreach (var accountName in accounts.GetSubKeyNames())
            {
                // A failure on one account skips only that account. A failure opening the accounts
                // key keeps what has already been collected.
                try
                {
                    using var account = accounts.OpenSubKey(accountName);
                    // Tenant keys add the names of their values, not the data, when those names
                    // are fully qualified paths.
                    if (account?.GetValue("UserFolder") is string folder
                        && Path.IsPathFullyQualified(folder)) folders.Add(folder);
                    using var tenants = account?.OpenSubKey("Tenants");
                    if (tenants == null) continue;
                    foreach (var tenantName in tenants.GetSubKeyNames())
                    {
                        using var tenant = tenants.OpenSubKey(tenantName);
                        if (tenant != null)
                            folders.AddRange(tenant.GetValueNames().Where(Path.IsPathFullyQualified));
                    }
                }
                catch (Exception failure) when (failure is IOException
                    or UnauthorizedAccessException or System.Security.SecurityException) { }
            }
        }
        catch (Exception failure) when (failure is IOException
            or UnauthorizedAccessException or System.Security.SecurityException) { }
        return folders;
    }
    public static string RealPath(string existingDirectory)
    {
        // Off Windows, the path is rebuilt one component at a time from its root, and each link is
        // replaced by its final target before the next component is appended.
        if (!OperatingSystem.IsWindows())
        {
            var fixedRoot = Path.GetPathRoot(existingDirectory)!;
            var current = fixedRoot; var relative = Path.GetRelativePath(fixedRoot, existingDirectory);
            foreach (var component in relative == "." ? Array.Empty<string>()
                : relative.Split(Path.DirectorySeparatorChar))
            {
                current = Path.Combine(current, component);
                current = new DirectoryInfo(current).ResolveLinkTarget(true)?.FullName ?? current;
            }
            return Normalize(current);
        }
        // On Windows, a handle on the existing directory is asked for its final path, and
        // Normalize then strips the extended-length prefix.
        using var handle = CreateFile(existingDirectory, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
        if (handle.IsInvalid) throw new IOException("保存先の実パスを確かめられません。");
        var builder = new System.Text.StringBuilder(512);
        var length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        // A buffer that is too small makes the call return the size it needs, so it is retried
        // once with that size plus one. A zero result or a second shortfall is a failure.
        if (length >= (uint)builder.Capacity)
        {
            builder = new System.Text.StringBuilder(checked((int)length + 1));
            length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        }
        if (length == 0 || length >= (uint)builder.Capacity)
            throw new IOException("保存先の実パスを確かめられません。");
        return Normalize(builder.ToString());
    }
}
