/*
 * Reconciles a persisted export index with what is on disk and deletes temporary export files once
 * they expire, or earlier once their export is superseded. Run holds the index lock and reads the
 * rows. It can also scan a directory tree and add export and staging folders the index does not
 * list. Then it works through each row inside that row's boundary and its case folder's `.lock`:
 * moving an interrupted staging folder into place, rebinding a moved export to its old row,
 * finishing supersession, deleting temporary files and rewriting manifests. Failure counters and
 * since-timestamps on each row carry retries into later runs, and the rows are written back once
 * at the end.
 */
using SybeRa.Fetch.Export;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SybeRa.Fetch;

/// <summary>
/// Holds no state across runs apart from the runtime hooks and the store, so each Run starts from
/// the persisted index.
/// </summary>
public sealed class ExportCleanup
{
    private readonly FetchRuntime runtime;
    private readonly ExportStore store;
    /// <summary>
    /// Scan limits: at most 8 levels below the scan root, 10000 directories visited and 1000 export
    /// folders yielded. Reaching any of them sets the report's limited flag instead of failing.
    /// </summary>
    public const int ScanDepth = 8, ScanDirectories = 10000, ScanManifests = 1000;
    public ExportCleanup(FetchRuntime runtime, ExportStore store)
    {
        this.runtime = runtime;
        this.store = store;
    }
    /// <summary>
    /// scan is an optional extra root to search for unindexed folders. When waitForIndex is false
    /// the index lock is requested with a zero timeout instead of null. The index is written only
    /// if the loop finishes, because exceptions outside the caught kinds leave Run before
    /// WriteIndex.
    /// </summary>
    public CleanupReport Run(string? scan = null, bool waitForIndex = true)
    {
        // The index lock is held for the whole run, so the rows read here are the ones written
        // back at the end.
        using var lockStream = store.LockIndex(waitForIndex ? null : TimeSpan.Zero);
        var entries = store.ReadIndex();
        var knownRoots = new List<string>();
        // Every indexed root bounds later scan and rebind decisions. A row whose boundary cannot
        // be computed just adds no root.
        foreach (var entry in entries.Where(e => e.ExportRoot is not null))
            try { knownRoots.Add(ExportLocations.Boundary(entry!)); } catch (Exception e) when (IsFileFailure(e)) { }
        // The default root is always known, even with an empty index.
        knownRoots.Add(ExportLocations.DefaultRoot(runtime));
        if (scan is not null)
        {
            // The scan root becomes a known root. If it is a case folder whose recorded name
            // matches, AddScanCaseRoot also adds its parent.
            knownRoots.Add(ExportLocations.Normalize(scan));
            AddScanCaseRoot(scan, knownRoots);
        }
        bool limited = false;
        // Scan calls this when it hits a limit, so the partial result is reported and not treated
        // as complete.
        void LimitScan() => limited = true;
        if (scan is not null)
        {
            // Scan is lazy, so each folder is checked here as it is found, and rows added below
            // are visible to the duplicate test for later folders.
            foreach (var folder in Scan(scan, knownRoots, LimitScan))
            {
                // A folder already indexed as an export or staging folder is left to the main
                // loop.
                if (entries.Any(entry => ExportStore.SamePath(entry.ExportFolder, folder) || entry.StagingFolder is not null && ExportStore.SamePath(entry.StagingFolder, folder)))
                    continue;
                try
                {
                    // Every read of a discovered folder runs under the narrowest known root that
                    // contains it, chosen by ScanBoundary.
                    using var _ = FetchDisk.UseBoundary(ScanBoundary(folder, scan, knownRoots));
                    // A staging folder's manifest names its export ID, and the destination is the
                    // sibling folder with that name. A destination that would itself be a staging
                    // name, or an invalid ID, is ignored.
                    if (IsStagingFolder(folder))
                    {
                        var manifest = ExportStore.ReadObject(Path.Combine(folder, "manifest.json"));
                        ExportStore.ValidateManifest(manifest);
                        var id = manifest["exportId"]!.GetValue<string>();
                        var destination = Path.Combine(Path.GetDirectoryName(folder)!, id);
                        if (IsStagingFolder(destination) || !ExportLocations.IsExportId(id))
                            continue;
                        var pendingEntry = new ExportIndexEntry
                        {
                            ExportRoot = ExportLocations.InferredRoot(destination, knownRoots),
                            ExportFolder = destination,
                            ExportId = id,
                            StagingFolder = folder,
                            StagingManifest = manifest,
                            ExpiresAtUtc = ExportStore.Instant(manifest["expiresAtUtc"]!),
                            PendingSupersedes = manifest["supersedes"]?.GetValue<string>()
                        };
                        // If nothing owns the destination yet, the staging row is added as the
                        // export's own row so RecoverStaging can move it into place. Otherwise it
                        // is kept only as a retained staging row.
                        if (!Directory.Exists(destination) && !entries.Any(e => ExportStore.SamePath(e.ExportFolder, destination)))
                            entries.Add(pendingEntry);
                        else
                            ExportStore.AddRetainedStaging(entries, pendingEntry);
                        continue;
                    }
                    // A manifest that cannot be read or validated throws into the catch below,
                    // where the folder may still be indexed as awaiting its manifest.
                    var discoveredManifest = ExportStore.Manifest(folder);
                    // Only a folder named by a valid export ID is registered, even with a readable
                    // manifest.
                    if (!ExportLocations.IsExportId(Path.GetFileName(folder)))
                        continue;
                    RegisterScanned(entries, new ExportIndexEntry
                    {
                        ExportRoot = ExportLocations.InferredRoot(folder, knownRoots),
                        ExportFolder = folder,
                        ExportId = discoveredManifest["exportId"]!.GetValue<string>(),
                        ExpiresAtUtc = ExportStore.Instant(discoveredManifest["expiresAtUtc"]!),
                        PendingSupersedes = discoveredManifest["supersedes"]?.GetValue<string>()
                    });
                }
                catch (Exception e) when (IsFileFailure(e))
                {
                    // An ID-named folder in a case layout without a usable manifest gets a
                    // MaxValue expiry and AwaitingManifest. It cannot expire until the main loop
                    // reads a real manifest.
                    if (IsPendingExportFolder(folder, knownRoots))
                        entries.Add(new ExportIndexEntry { ExportRoot = ExportLocations.InferredRoot(folder, knownRoots), ExportFolder = folder, ExportId = Path.GetFileName(folder), ExpiresAtUtc = DateTimeOffset.MaxValue, AwaitingManifest = true });
                }
            }
        }
        // Count the possible byte locations of every export ID before any row is rebound.
        var candidateCounts = entries.GroupBy(e => e.ExportId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Sum(CountCandidateLocations), StringComparer.Ordinal);
        // Number of files deleted by this run across all rows. It is passed on to the report.
        int deleted = 0;
        // The index moves on purpose: RemoveAt(i--) revisits the slot that now holds the next row,
        // and RebindMissing can remove an earlier row, so i is recomputed after it.
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            try
            {
                // All disk access for this row is confined to its boundary.
                using var _ = FetchDisk.UseBoundary(ExportLocations.Boundary(entry));
                // A missing case or export folder is forgotten only when nothing remains to be cleaned up.
                if (!Directory.Exists(Path.GetDirectoryName(entry.ExportFolder)!) || !Directory.Exists(entry.ExportFolder) && entry.StagingFolder is null)
                {
                    // A row with remaining work is kept and marked missing, so its failure and
                    // overdue tracking survives.
                    if (CanForgetMissing(entry))
                        entries.RemoveAt(i--);
                    else
                        MarkMissing(entry);
                    continue;
                }
                // Clear before the destination's write lock.
                entry.MissingFolder = false;
                // The missing flags are cleared only after the case and export folders were seen
                // to exist.
                entry.MissingLocationConfirmed = false;
                // The case folder's `.lock` is held for the rest of this row's work, including
                // staging moves, case writes and manifest rewrites.
                using var _lock = FetchDisk.Lock(Path.Combine(Path.GetDirectoryName(entry.ExportFolder)!, ".lock"), "case-locked", null);
                // A retention-only row is a kept staging folder. CleanRetained passes its
                // ExportFolder as the staging path, so that field holds a staging-named folder for
                // such rows.
                if (entry.RetentionOnly)
                {
                    deleted += CleanRetained(entry);
                    continue;
                }
                var staging = entry.StagingFolder;
                // If the target already exists, retain that exact staging folder separately and reset this
                // row until its manifest has been read again.
                if (staging is not null && Directory.Exists(entry.ExportFolder) && StagingMayRemain(staging))
                {
                    // The staging folder gets its own retained row. This row is rebuilt without
                    // staging, failure counters or supersession, with a MaxValue expiry and
                    // AwaitingManifest, so the next lines take expiry and supersession from the
                    // destination manifest.
                    var retained = ExportStore.AddRetainedStaging(entries, entry);
                    entry = new ExportIndexEntry
                    {
                        ExportRoot = entry.ExportRoot,
                        CaseFolder = entry.CaseFolder,
                        ExportFolder = entry.ExportFolder,
                        ExportId = entry.ExportId,
                        ExpiresAtUtc = DateTimeOffset.MaxValue,
                        AwaitingManifest = true
                    };
                    entries[i] = entry;
                    deleted += CleanRetained(retained);
                }
                // Moves the staging folder into place if the destination is absent, and records
                // the export in the case. It returns files deleted on the way.
                deleted += RecoverStaging(entry);
                // Still absent after recovery, for example when the staging folder is gone or held
                // back as unreadable.
                if (!Directory.Exists(entry.ExportFolder))
                {
                    MarkMissing(entry);
                    continue;
                }
                entry.MissingFolder = false;
                // The destination manifest, read for this row's export ID, drives every later
                // decision for the row.
                var manifest = ExportStore.Manifest(entry.ExportFolder, entry.ExportId);
                // Remaining temporary files, a pending metadata refresh or a live status invalidate an
                // earlier raw pass.
                InvalidateRawDeleted(entry, manifest);
                // May merge a confirmed-missing row with the same ID into this one and remove it.
                // That shifts indices, hence the IndexOf on the next line.
                RebindMissing(entries, entry, manifest, candidateCounts);
                i = entries.IndexOf(entry);
                if (entry.AwaitingManifest)
                {
                    // Because the awaiting row held MaxValue, Earlier yields the manifest's
                    // expiry. Failure counters from the manifest-less period are reset.
                    entry.ExpiresAtUtc = Earlier(entry.ExpiresAtUtc, ExportStore.Instant(manifest["expiresAtUtc"]!));
                    entry.PendingSupersedes = manifest["supersedes"]?.GetValue<string>();
                    entry.AwaitingManifest = false;
                    entry.DeleteFailures = 0;
                    entry.DeleteFailedSinceUtc = null;
                }
                // Remove leftover transaction temps in the case and export folders.
                CleanWriteTemps(Path.GetDirectoryName(entry.ExportFolder)!);
                CleanWriteTemps(entry.ExportFolder);
                // RestoreCase may have just set PendingSupersedes, so a recovered refetch retires
                // its predecessor in the same pass.
                if (entry.PendingSupersedes is not null)
                {
                    bool ok;
                    try { ok = CompleteSupersession(entry, entries); }
                    catch (Exception e) when (IsFileFailure(e) || e is FetchFailure) { ok = false; }
                    if (ok) { entry.SupersedeFailures = 0; entry.SupersedeFailedSinceUtc = null; }
                    else { entry.SupersedeFailures++; entry.SupersedeFailedSinceUtc ??= runtime.Clock(); }
                }
                // Keep the earlier instant so repeated runs cannot push expiry later.
                var expiry = Earlier(entry.ExpiresAtUtc, ExportStore.Instant(manifest["expiresAtUtc"]!));
                // Persisting the earlier instant keeps a later manifest value from extending the
                // row's life on the next run.
                entry.ExpiresAtUtc = expiry;
                // Before expiry only a superseded export goes on to deletion. Every other status
                // is left untouched.
                if (runtime.Clock() < expiry)
                {
                    if (manifest["status"]?.GetValue<string>() != "superseded") continue; // active export, skip
                    // A superseded export is cleaned up even before its expiry.
                }
                // Already settled: no present temporary files, no pending refresh and a final
                // status. The manifest is not rewritten.
                if (!HasTemporary(manifest) && !entry.MetadataRefreshPending && manifest["status"]?.GetValue<string>() is "expired" or "superseded")
                {
                    entry.RawDeleted = true;
                    entry.FacesJob = null;
                    entry.DeleteFailures = 0;
                    entry.DeleteFailedSinceUtc = null;
                    continue; // nothing raw left to delete
                }
                // A serialized snapshot so the manifest is saved only if this pass changed it.
                var before = manifest.ToJsonString();
                deleted += DeleteTemporary(entry.ExportFolder, manifest, out bool deleteFailed);
                // Describes the files left after deletion and records whether some could not be
                // read, which keeps RawDeleted false.
                entry.MetadataRefreshPending = ExportStore.RefreshPresent(entry.ExportFolder, manifest, true, runtime.DescribeFile);
                entry.FacesJob = null;
                if (deleteFailed)
                {
                    entry.DeleteFailures++;
                    entry.DeleteFailedSinceUtc ??= runtime.Clock();
                }
                else
                {
                    entry.DeleteFailures = 0;
                    entry.DeleteFailedSinceUtc = null;
                    // The status becomes expired only when every deletion succeeded. A superseded
                    // status is kept as it is.
                    if (manifest["status"]?.GetValue<string>() != "superseded")
                        manifest["status"] = "expired";
                }
                // The capped expiry is written to the manifest and to each temporary file entry,
                // so it persists on disk as well as in the index.
                manifest["expiresAtUtc"] = ExportModel.Utc(expiry);
                foreach (var file in manifest["files"]!.AsArray())
                    if (file!["retention"]?.GetValue<string>() == "temporary")
                        file["expiresAtUtc"] = ExportModel.Utc(expiry);
                // SaveManifest goes through the runtime's write hook when one is set.
                if (manifest.ToJsonString() != before) SaveManifest(Path.Combine(entry.ExportFolder, "manifest.json"), manifest);
                // The row counts as fully cleaned only when all of these hold together. Any one of
                // them failing leaves it for another pass.
                entry.RawDeleted = !deleteFailed && !entry.MetadataRefreshPending && !HasTemporary(manifest) && manifest["status"]?.GetValue<string>() is "expired" or "superseded";
            }
            catch (FetchFailure) { }
            catch (Exception e) when (IsFileFailure(e))
            {
                // Keep the entry (will retry next run); don't let it abort the rest.
                entry.RawDeleted = false;
                // The counter and first-failure time feed the failure and overdue counts in the
                // report.
                entry.DeleteFailures++;
                entry.DeleteFailedSinceUtc ??= runtime.Clock();
            }
        }
        // Rows added, removed or rebuilt during the run are persisted together here under the
        // still-held lock.
        store.WriteIndex(entries);
        // The report gives deleted files, rows with any failure counter above zero, rows overdue
        // by IsOverdue, and whether the scan was cut short.
        return new CleanupReport(deleted, entries.Count(e => e.DeleteFailures > 0 || e.SupersedeFailures > 0 || e.CaseRestoreFailures > 0), entries.Count(e => IsOverdue(e, runtime.Clock())), limited)
        {
            // Counts overdue rows whose folder is missing and whose absence ConfirmMissing proved.
            MissingOverdueExports = entries.Count(e => e.MissingFolder && e.MissingLocationConfirmed && IsOverdue(e, runtime.Clock()))
        };
    }
    /// <summary>
    /// Forwards to the store's staging-name test so every check here uses the same rule.
    /// </summary>
    private static bool IsStagingFolder(string folder) => ExportStore.IsStagingFolder(folder);

    /// <summary>
    /// Reads the case record inside the scan folder. If its caseFolder is fully qualified and ends
    /// in the same folder name, ignoring case, the scan folder's parent becomes a known root after
    /// a link check. For example, scanning D:\Cases\A whose record says E:\Old\A adds D:\Cases. Any
    /// file failure simply adds nothing.
    /// </summary>
    private static void AddScanCaseRoot(string scan, List<string> knownRoots)
    {
        try
        {
            using var _ = FetchDisk.UseBoundary(ScanBoundary(scan, scan, knownRoots));
            if (ExportStore.ReadCase(scan)["caseFolder"] is not JsonValue value || !value.TryGetValue<string>(out var folder) || folder is null || !Path.IsPathFullyQualified(folder))
                return;
            var normalized = ExportLocations.Normalize(scan);
            if (!string.Equals(Path.GetFileName(ExportLocations.Normalize(folder)), Path.GetFileName(normalized), StringComparison.OrdinalIgnoreCase))
                return;
            var parent = Path.GetDirectoryName(normalized);
            if (parent is null) return;
            FetchDisk.NoLinks(normalized, parent);
            knownRoots.Add(parent);
        }
        catch (Exception e) when (IsFileFailure(e)) { }
    }

    /// <summary>
    /// Only ever clears RawDeleted; setting it is left to the callers that have just finished
    /// deleting.
    /// </summary>
    private static void InvalidateRawDeleted(ExportIndexEntry entry, JsonObject manifest)
    {
        if (HasTemporary(manifest) || entry.MetadataRefreshPending || manifest["status"]?.GetValue<string>() is not ("expired" or "superseded"))
            entry.RawDeleted = false;
    }

    // An export-ID folder without a manifest counts as pending when it sits in an SYBERA case folder or
    // in a case directly below a known root.
    private static bool IsPendingExportFolder(string folder, IReadOnlyList<string> knownRoots) =>
        ExportLocations.IsExportId(Path.GetFileName(folder)) &&
        (string.Equals(Path.GetFileName(Path.GetDirectoryName(folder)), "SYBERA", StringComparison.OrdinalIgnoreCase) ||
         knownRoots.Any(root => ExportStore.SamePath(Path.GetDirectoryName(Path.GetDirectoryName(folder)), root)));

    /// <summary>
    /// Example: for R\case\id with R known, the grandparent test returns R. With no such root, a
    /// known root other than the scan root that contains the folder wins over the scan root itself.
    /// </summary>
    private static string ScanBoundary(string folder, string scan, IReadOnlyList<string> knownRoots)
    {
        // Prefer a known root two levels above the folder; otherwise the deepest other known root that
        // contains it, then the deepest containing root, then the scan root itself.
        var broad = knownRoots.Where(root => ExportLocations.Within(folder, root)).OrderByDescending(root => root.Length).FirstOrDefault();
        var grandparent = Path.GetDirectoryName(Path.GetDirectoryName(folder));
        if (grandparent is not null && knownRoots.Any(r => ExportStore.SamePath(r, grandparent))) return grandparent;
        return knownRoots.Where(r => !ExportStore.SamePath(r, scan) && ExportLocations.Within(folder, r))
            .OrderByDescending(r => r.Length).FirstOrDefault() ?? broad ?? scan;
    }

    /// <summary>
    /// A row with any of these still pending is kept by MarkMissing instead.
    /// </summary>
    private static bool CanForgetMissing(ExportIndexEntry entry) =>
        // Only a fully cleaned row with no pending work may be forgotten.
        entry.RawDeleted && !entry.MetadataRefreshPending && entry.StagingFolder is null &&
        entry.PendingSupersedes is null && entry.CaseRestoreFailures == 0;

    /// <summary>
    /// Before expiry a missing folder is not a failure, so the counters are reset. After expiry
    /// each run adds a failure dated from the expiry instant, so IsOverdue reports it seven days
    /// after expiry, not seven days after it was noticed.
    /// </summary>
    private void MarkMissing(ExportIndexEntry entry)
    {
        entry.MissingFolder = true;
        entry.MissingLocationConfirmed = ExportLocations.ConfirmMissing(entry.ExportFolder, runtime.PathAttributes);
        if (runtime.Clock() < entry.ExpiresAtUtc) { entry.DeleteFailures = 0; entry.DeleteFailedSinceUtc = null; }
        else { entry.DeleteFailures++; entry.DeleteFailedSinceUtc = entry.ExpiresAtUtc; }
    }

    /// <summary>
    /// Discovered folders are appended, so the main loop also processes them in this run.
    /// </summary>
    private static void RegisterScanned(List<ExportIndexEntry> entries, ExportIndexEntry discovered) => entries.Add(discovered);

    /// <summary>
    /// Counts the places, 0 to 2, where this row's bytes might be. The export folder counts unless
    /// proven missing, and a distinct staging folder counts likewise. A lookup failure counts as a
    /// place. Example: the same ID in two case folders gives 2, which blocks rebinding.
    /// </summary>
    private int CountCandidateLocations(ExportIndexEntry entry)
    {
        int count = MayContainCandidate(entry.ExportFolder) ? 1 : 0;
        if (entry.StagingFolder is not null)
            try
            {
                if (!ExportStore.SamePath(entry.StagingFolder, entry.ExportFolder) && MayContainCandidate(entry.StagingFolder)) count++;
            }
            catch (Exception e) when (IsFileFailure(e)) { count++; }
        return count;
    }

    /// <summary>
    /// Uncertainty counts as possibly present, so a failed check can only prevent a rebind, never
    /// allow one.
    /// </summary>
    private bool MayContainCandidate(string folder)
    {
        try { return !ExportLocations.ConfirmMissing(folder, runtime.PathAttributes); }
        catch (Exception e) when (IsFileFailure(e)) { return true; }
    }

    /// <summary>
    /// Only a row whose folder is proven missing, and whose path has no links inside its boundary,
    /// may hand its data to another row.
    /// </summary>
    private bool CanRebindSource(ExportIndexEntry entry)
    {
        try
        {
            if (!ExportLocations.ConfirmMissing(entry.ExportFolder, runtime.PathAttributes)) return false;
            using var _ = FetchDisk.UseBoundary(ExportLocations.Boundary(entry));
            FetchDisk.NoLinks(entry.ExportFolder);
            return true;
        }
        catch (Exception e) when (IsFileFailure(e)) { return false; }
    }

    /// <summary>
    /// The old row matches if its expiry equals the manifest's expiresAtUtc or the expiry computed
    /// from fetchedAtUtc. A missing or malformed field means no match.
    /// </summary>
    private static bool SameExport(ExportIndexEntry previous, JsonObject manifest)
    {
        try
        {
            // Match by the stored expiry or by the expiry derived from fetchedAtUtc.
            return previous.ExpiresAtUtc == ExportStore.Instant(manifest["expiresAtUtc"]!) ||
                   previous.ExpiresAtUtc == ExportModel.ExpiresAtUtc(ExportStore.Instant(manifest["fetchedAtUtc"]!));
        }
        catch (Exception e) when (IsFileFailure(e)) { return false; }
    }

    /// <summary>
    /// Merges one proven-missing row with the same ID into the discovered row. The merged row keeps
    /// the earlier expiry and fills its case folder and faces job from the old row where empty. The
    /// old row's staging folder survives as a retained row.
    /// </summary>
    private void RebindMissing(List<ExportIndexEntry> entries, ExportIndexEntry discovered, JsonObject manifest, IReadOnlyDictionary<string, int> candidates)
    {
        // Over-matching could delete the only real bytes belonging to a different case or export. Key every
        // check to the exact ID and require this location to be its single byte location.
        if (!candidates.TryGetValue(discovered.ExportId, out var count) || count != 1) return;
        var missing = entries.Where(e => !e.RetentionOnly && e.ExportId == discovered.ExportId && !ExportStore.SamePath(e.ExportFolder, discovered.ExportFolder) && CanRebindSource(e)).ToArray();
        // Zero or several candidates means the move is ambiguous, so nothing is merged.
        if (missing.Length != 1) return;
        var old = missing[0];
        if (!SameExport(old, manifest)) return;
        try
        {
            var caseFolder = old.CaseFolder is null ? null : ExportLocations.Normalize(old.CaseFolder);
            if (old.StagingFolder is not null) ExportStore.AddRetainedStaging(entries, old);
            discovered.ExpiresAtUtc = Earlier(discovered.ExpiresAtUtc, old.ExpiresAtUtc);
            discovered.CaseFolder ??= caseFolder;
            discovered.FacesJob ??= old.FacesJob;
            // Keep one membership.
            entries.Remove(old);
        }
        catch (Exception e) when (IsFileFailure(e)) { }
    }

    /// <summary>
    /// Answers whether a staging directory might still exist. A deterministic not-found, or a path
    /// that is a file, gives false. Any other failure gives true, so the row is treated as
    /// unsettled.
    /// </summary>
    private bool StagingMayRemain(string staging)
    {
        try
        {
            runtime.CheckCleanupPath(staging);
            // The cleanup path check runs before the attribute read.
            return (File.GetAttributes(staging) & FileAttributes.Directory) != 0;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (Exception e) when (IsFileFailure(e)) { return true; } // unprovable: nonconverged, not complete
    }

    /// <summary>
    /// Failures are recorded on the retained row itself and return zero deletions, so one bad
    /// retained folder does not stop the run.
    /// </summary>
    private int CleanRetained(ExportIndexEntry entry)
    {
        try { return PrepareStaging(entry, entry.ExportFolder, out _); }
        catch (Exception e) when (IsFileFailure(e) || e is FetchFailure)
        {
            entry.RawDeleted = false;
            entry.DeleteFailures++;
            entry.DeleteFailedSinceUtc ??= runtime.Clock();
            return 0;
        }
    }

    /// <summary>
    /// Finishes an interrupted attempt: the staging folder is prepared and moved to the destination
    /// when that is absent, and the case record is then restored. If RestoreCase fails,
    /// StagingFolder stays set, so a later run comes back here, finds the destination present and
    /// retries only the case step.
    /// </summary>
    private int RecoverStaging(ExportIndexEntry entry)
    {
        var staging = entry.StagingFolder;
        if (staging is null) return 0;
        int deleted = 0;
        var destination = entry.ExportFolder;
        // A malformed or substituted entry must not turn path arithmetic into a move or temporary-file
        // deletion outside that one failed attempt.
        if (!Path.IsPathFullyQualified(destination) || !Path.IsPathFullyQualified(staging) ||
            Path.GetFileName(destination) != entry.ExportId ||
            !ExportStore.SamePath(Path.GetDirectoryName(destination)!, Path.GetDirectoryName(staging)!) ||
            !IsStagingFolder(staging))
            throw new InvalidDataException();
        // These path checks come before any move, so a staging path outside cleanup limits, or a
        // linked destination, throws to Run's per-row catch.
        runtime.CheckCleanupPath(staging);
        FetchDisk.NoLinks(destination);
        // If the destination already exists the move is skipped, but the case link is still
        // restored.
        if (!Directory.Exists(destination))
        {
            if (!Directory.Exists(staging)) return 0;
            deleted += PrepareStaging(entry, staging, out var unreadable);
            // An unreadable staged file leaves the attempt in place for a later run.
            if (unreadable) return deleted;
            // The move happens only after the staged manifest was brought up to date and every
            // staged file was described.
            runtime.MoveDirectory(staging, destination);
        }
        try
        {
            // On success RestoreCase clears the row's staging fields. On failure they stay set for
            // the retry.
            RestoreCase(entry);
            entry.CaseRestoreFailures = 0;
            entry.CaseRestoreFailedSinceUtc = null;
        }
        catch (Exception e) when (IsFileFailure(e) || e is FetchFailure)
        {
            // Keep the durable index row and finish the case link on a later successful run.
            entry.CaseRestoreFailures++;
            entry.CaseRestoreFailedSinceUtc ??= runtime.Clock();
        }
        return deleted;
    }

    // Used for a retained failed attempt and for a staging folder before it is moved into place.
    private int PrepareStaging(ExportIndexEntry entry, string staging, out bool unreadable)
    {
        if (!Path.IsPathFullyQualified(staging) || !IsStagingFolder(staging))
            throw new InvalidDataException();
        runtime.CheckCleanupPath(staging);
        int deleted = 0;
        JsonObject? processedManifest = null;
        try
        {
            // The staged manifest on disk is preferred. If it cannot be read or validated, the
            // copy kept in the row is used, and without either the folder is rejected.
            processedManifest = ExportStore.ReadObject(Path.Combine(staging, "manifest.json"));
            ExportStore.ValidateManifest(processedManifest, entry.ExportId);
        }
        catch (Exception e) when (IsFileFailure(e))
        {
            processedManifest = null;
        }
        var manifest = processedManifest ?? entry.StagingManifest?.DeepClone().AsObject() ?? throw new InvalidDataException();
        ExportStore.ValidateManifest(manifest, entry.ExportId);
        InvalidateRawDeleted(entry, manifest);
        CleanWriteTemps(staging);
        var expiry = Earlier(entry.ExpiresAtUtc, ExportStore.Instant(manifest["expiresAtUtc"]!));
        entry.ExpiresAtUtc = expiry;
        // A retained folder that is expired, final and has no temporary files, listed or by fixed
        // name, is marked settled without another write.
        if (entry.RetentionOnly && runtime.Clock() >= expiry &&
            manifest["status"]?.GetValue<string>() == "expired" && !HasTemporary(manifest) && !entry.MetadataRefreshPending &&
            !ExportStore.TemporaryFileNames.Any(name => File.Exists(Path.Combine(staging, name))))
        {
            // Nothing is left to delete; stop reprocessing this retained folder.
            entry.RawDeleted = true;
            entry.DeleteFailures = 0;
            entry.DeleteFailedSinceUtc = null;
            entry.FacesJob = null;
            unreadable = false;
            return 0;
        }
        // Temporary files are deleted once the expiry instant is reached.
        if (runtime.Clock() >= expiry)
        {
            // includeUnrecorded is true here, so listed temporary files are tried even when their
            // state is not present.
            deleted += DeleteTemporary(staging, manifest, out bool failed, true);
            if (failed) { entry.DeleteFailures++; entry.DeleteFailedSinceUtc ??= runtime.Clock(); }
            else
            {
                entry.DeleteFailures = 0; entry.DeleteFailedSinceUtc = null;
                if (manifest["status"]?.GetValue<string>() != "superseded") manifest["status"] = "expired";
            }
            manifest["expiresAtUtc"] = ExportModel.Utc(expiry);
            foreach (var file in manifest["files"]!.AsArray())
                if (file!["retention"]?.GetValue<string>() == "temporary")
                    file["expiresAtUtc"] = ExportModel.Utc(expiry);
            entry.FacesJob = null;
            // Commit cleanup before the staged files are described again.
            ExportStore.WriteObject(Path.Combine(staging, "manifest.json"), manifest);
        }
        var files = manifest["files"]!.AsArray();
        unreadable = false;
        // A file that is readable again returns to present with fresh size and hash, so a replaced
        // file is not recorded as deleted.
        for (int i = 0; i < files.Count; i++)
        {
            var file = files[i]!.AsObject();
            var path = file["path"]!.GetValue<string>();
            try
            {
                // Describe every staged file again so an external replacement is recorded.
                var described = runtime.DescribeFile(staging, path);
                file["bytes"] = described.Bytes;
                file["sha256"] = described.Sha256;
                files[i] = ChangeState(file, "present");
            }
            catch (Exception e) when (IsFileFailure(e))
            {
                // Not-found only changes a file recorded as present. Files already deleted or
                // missing keep their state.
                if (e is FileNotFoundException or DirectoryNotFoundException)
                {
                    // Only a deterministic not-found proves the file is gone.
                    if (file["state"]?.GetValue<string>() == "present")
                    {
                        file["bytes"] = null;
                        file["sha256"] = null;
                        files[i] = ChangeState(file, "missing", "reason", "file-not-found");
                    }
                }
                else
                    // Transient/unreadable staged state cannot be proven settled and is not evidence of
                    // successful deletion.
                    unreadable = true;
            }
        }
        // Written again so the described states survive a crash before the index is saved.
        ExportStore.WriteObject(Path.Combine(staging, "manifest.json"), manifest);
        entry.StagingManifest = manifest.DeepClone().AsObject();
        entry.MetadataRefreshPending = unreadable;
        // DeleteFailures from this pass or earlier ones blocks RawDeleted as well.
        entry.RawDeleted = !unreadable && entry.DeleteFailures == 0 && !HasTemporary(manifest) &&
            manifest["status"]?.GetValue<string>() is "expired" or "superseded";
        return deleted;
    }

    /// <summary>
    /// Brings the case record in line with a moved export. It adds the export to the exports list
    /// if its ID is not there, fills a missing case name, and links a refetch to its predecessor.
    /// Staging fields are cleared only after WriteCase returns, so a failed write leaves the row to
    /// retry.
    /// </summary>
    private void RestoreCase(ExportIndexEntry entry)
    {
        var folder = entry.ExportFolder;
        var manifest = ExportStore.Manifest(folder, entry.ExportId);
        var caseFolder = Path.GetDirectoryName(folder)!;
        var document = ExportStore.ReadCaseWithManifests(caseFolder);
        if (entry.CaseFolder is not null)
        {
            // A known case folder must agree with the case document before it is written into it.
            ExportStore.CheckCaseFolder(document, entry.CaseFolder);
            document["caseFolder"] = ExportLocations.Normalize(entry.CaseFolder); // recognized by path, not a name guess only
        }
        if (!document["exports"]!.AsArray().Any(e => e!["exportId"]?.GetValue<string>() == entry.ExportId))
            document["exports"]!.AsArray().Add(new JsonObject { ["exportId"] = entry.ExportId, ["fetchedAtUtc"] = manifest["fetchedAtUtc"]?.DeepClone() });
        if (document["name"] is null) document["name"] = manifest["case"]?["name"]?.DeepClone();
        if (manifest["supersedes"]?.GetValue<string>() is { } previous)
        {
            // The predecessor must be a bare folder name, not a path or a dot entry, because it is
            // later combined with the case folder.
            if (System.IO.Path.GetFileName(previous) != previous || previous.Contains('\\') || previous.Contains('/') ||
                previous == "." || previous == "..") throw new InvalidDataException();
            // Completes an open refetch row for this predecessor. A new row is appended only if no
            // row already points to this export.
            if (document["refetches"]!.AsArray().FirstOrDefault(e => e?["after"] is null && e?["before"]?.GetValue<string>() == previous) is { } pending)
                pending["after"] = entry.ExportId; // complete the pending refetch row
            else if (!document["refetches"]!.AsArray().Any(e => e!["after"]?.GetValue<string>() == entry.ExportId))
                document["refetches"]!.AsArray().Add(new JsonObject
                {
                    ["atUtc"] = manifest["createdAtUtc"]?.DeepClone(), ["reason"] = manifest["fetch"]?["refetchReason"]?.DeepClone(),
                    ["before"] = previous, ["after"] = entry.ExportId
                });
            // Run then retires the predecessor through CompleteSupersession.
            entry.PendingSupersedes = previous; // retry superseding the export this one replaces
        }
        // The case document is written through the runtime's own write method.
        runtime.WriteCase(caseFolder, document);
        // Keep the faces job only while faces work is still pending.
        bool facesPending = manifest["status"]?.GetValue<string>() == "faces-pending";
        if (!facesPending)
        {
            // A faces.json that cannot be read counts as nothing pending, and the faces job is
            // dropped.
            try { facesPending = ExportStore.ReadObject(Path.Combine(folder, "faces.json"))["status"]?.GetValue<string>() == "pending"; }
            catch (Exception e) when (IsFileFailure(e)) { }
        }
        if (!facesPending)
            entry.FacesJob = null;
        entry.StagingFolder = null;
        entry.StagingManifest = null;
    }

    /// <summary>
    /// The runtime's manifest writer, when present, replaces the store's default writer for main
    /// export manifests.
    /// </summary>
    private void SaveManifest(string path, JsonObject manifest)
    {
        if (runtime.WriteManifest is { } write) write(path, manifest);
        else ExportStore.WriteObject(path, manifest);
    }

    /// <summary>
    /// Only temporary files still recorded as present count. Deleted and missing ones do not.
    /// </summary>
    internal static bool HasTemporary(JsonObject manifest) =>
        manifest["files"]!.AsArray().Any(file => file!["retention"]?.GetValue<string>() == "temporary" && file["state"]?.GetValue<string>() == "present");

    /// <summary>
    /// Retires the predecessor named by PendingSupersedes. It deletes the predecessor's temporary
    /// files, marks it superseded by this export and updates its index row. It returns true and
    /// clears the pending name only when no deletion failed, and it throws on a malformed
    /// predecessor name.
    /// </summary>
    public bool CompleteSupersession(ExportIndexEntry successor, List<ExportIndexEntry> entries)
    {
        var previous = successor.PendingSupersedes;
        if (previous is null) return true;
        if (previous == successor.ExportId || System.IO.Path.GetFileName(previous) != previous || previous.Contains('/') || previous.Contains('\\') || previous == "." || previous == "..") throw new InvalidDataException();
        var oldFolder = Path.Combine(Path.GetDirectoryName(successor.ExportFolder)!, previous);
        var oldManifest = ExportStore.Manifest(oldFolder, previous);
        // The old export is already fully superseded by this successor.
        if (!HasTemporary(oldManifest) && oldManifest["status"]?.GetValue<string>() == "superseded" && oldManifest["supersededBy"]?.GetValue<string>() == successor.ExportId)
        {
            successor.PendingSupersedes = null;
            return true;
        }
        _ = DeleteTemporary(oldFolder, oldManifest, out bool deleteFailed);
        var refreshPending = ExportStore.RefreshPresent(oldFolder, oldManifest, true, runtime.DescribeFile);
        // The superseded status is written even when some deletions failed. The successor keeps
        // PendingSupersedes so the deletion is retried.
        oldManifest["status"] = "superseded";
        oldManifest["supersededBy"] = successor.ExportId;
        SaveManifest(Path.Combine(oldFolder, "manifest.json"), oldManifest);
        var oldEntry = entries.FirstOrDefault(e => ExportStore.SamePath(e.ExportFolder, oldFolder));
        // The predecessor's own row, if indexed, receives the same deletion and refresh results.
        if (oldEntry is not null) { oldEntry.FacesJob = null; oldEntry.MetadataRefreshPending = refreshPending; oldEntry.RawDeleted = !deleteFailed && !refreshPending && !HasTemporary(oldManifest); if (deleteFailed) { oldEntry.DeleteFailures++; oldEntry.DeleteFailedSinceUtc ??= runtime.Clock(); } else { oldEntry.DeleteFailures = 0; oldEntry.DeleteFailedSinceUtc = null; } }
        if (!deleteFailed) successor.PendingSupersedes = null;
        return !deleteFailed;
    }

    // A crash or permission failure can leave a file that never entered this manifest. Remove exact
    // transaction-temp names only.
    private void CleanWriteTemps(string folder)
    {
        // `.write-*` text alone is not ownership of a transaction temp under a linked folder.
        FetchDisk.NoLinks(folder);
        // Only the top level is searched. The regex accepts exactly `.write-` followed by 32 hex
        // digits, so `.write-abc` or a longer name is left alone. A failed delete is ignored and
        // retried on a later run.
        foreach (var file in Directory.EnumerateFiles(folder, ".write-*", SearchOption.TopDirectoryOnly))
            if (Regex.IsMatch(Path.GetFileName(file), @"\A\.write-[0-9a-fA-F]{32}\z"))
            {
                FetchDisk.NoLinks(file); // validate the temp file itself, not its prefix match
                try { runtime.DeleteFile(file); } catch (Exception e) when (IsFileFailure(e)) { }
            }
    }

    /// <summary>
    /// On equal instants b is returned, which has the same value.
    /// </summary>
    public static DateTimeOffset Earlier(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>
    /// Overdue means any of the three failure kinds has lasted at least seven days since it was
    /// first recorded.
    /// </summary>
    public static bool IsOverdue(ExportIndexEntry entry, DateTimeOffset now) =>
        entry.DeleteFailedSinceUtc is { } a && now >= a.AddDays(7) ||
        entry.SupersedeFailedSinceUtc is { } b && now >= b.AddDays(7) ||
        entry.CaseRestoreFailedSinceUtc is { } c && now >= c.AddDays(7);

    /// <summary>
    /// Deletes the manifest's temporary files under folder and marks each deleted with a timestamp.
    /// It validates all paths and checks all of them for links before the first deletion, so a bad
    /// entry aborts with nothing deleted. IO and access errors set failed and deletion continues.
    /// Other exceptions propagate.
    /// </summary>
    internal int DeleteTemporary(string folder, JsonObject manifest, out bool failed, bool includeUnrecorded = false)
    {
        ExportStore.ValidateFiles(manifest); // reject every path before a first partial deletion
        // Check every temporary path for links before the first deletion.
        foreach (var file in manifest["files"]!.AsArray())
            if (file!["retention"]?.GetValue<string>() == "temporary")
                FetchDisk.NoLinks(Path.Combine(folder, file["path"]!.GetValue<string>()));
        int count = 0;
        failed = false;
        var files = manifest["files"]!.AsArray();
        for (int i = 0; i < files.Count; i++)
        {
            var file = files[i]!.AsObject();
            if (file["retention"]!.GetValue<string>() != "temporary") continue;
            var target = Path.Combine(folder, file["path"]!.GetValue<string>());
            var state = file["state"]!.GetValue<string>();
            if (state != "present" && !includeUnrecorded) continue;
            bool existed = File.Exists(target);
            try
            {
                FetchDisk.NoLinks(target);
                runtime.DeleteFile(target);
                // An unrecorded file is counted only if it existed before deletion. For example, a
                // file already marked deleted that reappeared gets a new deletedAtUtc and is
                // counted.
                if (state == "present" || existed)
                {
                    files[i] = ChangeState(file, "deleted", "deletedAtUtc", ExportModel.Utc(runtime.Clock()));
                    count++;
                }
            }
            catch (IOException) { failed = true; }
            catch (UnauthorizedAccessException) { failed = true; }
        }
        return count;
    }

    /// <summary>
    /// Rebuilds the file object in its original key order. It replaces state, drops any old reason
    /// or deletedAtUtc, and inserts the extra key right after state. For example, {path, state:
    /// present, bytes} with (deleted, deletedAtUtc, t) becomes {path, state: deleted, deletedAtUtc:
    /// t, bytes}.
    /// </summary>
    internal static JsonObject ChangeState(JsonObject original, string state, string? extra = null, string? value = null)
    {
        var result = new JsonObject();
        foreach (var item in original) if (item.Key is not ("reason" or "deletedAtUtc"))
        {
            result.Add(item.Key, item.Key == "state" ? JsonValue.Create(state) : item.Value?.DeepClone());
            if (item.Key == "state" && extra is not null) result.Add(extra, JsonValue.Create(value));
        }
        return result;
    }

    /// <summary>
    /// Breadth-first search that yields folders holding a manifest.json or looking like pending
    /// export folders, and still descends into them. Because it is an iterator, even the root link
    /// check runs only when enumeration starts, outside Run's per-folder catch.
    /// </summary>
    private IEnumerable<string> Scan(string root, IReadOnlyList<string> knownRoots, Action limit)
    {
        FetchDisk.NoLinks(root, ScanBoundary(Path.GetFullPath(root), Path.GetFullPath(root), knownRoots));
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((Path.GetFullPath(root), 0));
        int directories = 0, manifests = 0;
        while (queue.Count > 0)
        {
            // Every dequeued directory counts, including ones skipped after a failure.
            if (++directories > ScanDirectories) { limit(); yield break; }
            var current = queue.Dequeue();
            bool isExportFolder;
            try
            {
                FetchDisk.NoLinks(current.Path, ScanBoundary(current.Path, Path.GetFullPath(root), knownRoots));
                isExportFolder = File.Exists(Path.Combine(current.Path, "manifest.json")) ||
                    IsPendingExportFolder(current.Path, knownRoots);
            }
            catch (Exception e) when (IsFileFailure(e)) { continue; }
            if (isExportFolder)
            {
                if (++manifests > ScanManifests) { limit(); yield break; }
                yield return current.Path;
            }
            string[] children;
            // Enumeration is capped at one more than the directory limit, so a huge folder cannot
            // be read in full.
            try { children = runtime.EnumerateDirectories(current.Path).Take(ScanDirectories + 1).ToArray(); }
            catch (Exception e) when (IsFileFailure(e)) { continue; }
            // At the depth limit children are not queued, and the scan is reported as limited only
            // if some were found.
            if (current.Depth >= ScanDepth) { if (children.Length > 0) limit(); continue; }
            foreach (var child in children)
            {
                // Queued plus visited directories may not exceed the limit, which keeps the queue
                // bounded.
                if (queue.Count + directories >= ScanDirectories) { limit(); break; }
                queue.Enqueue((child, current.Depth + 1));
            }
        }
    }
    /// <summary>
    /// Treats disk, access, JSON, format, argument, cast, missing-key and null-node errors as
    /// per-item failures, so a malformed manifest node is handled like an unreadable file.
    /// FetchFailure is not among them.
    /// </summary>
    internal static bool IsFileFailure(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException
        or System.Text.Json.JsonException or NullReferenceException or InvalidCastException or InvalidOperationException
        or FormatException or ArgumentException or KeyNotFoundException or OverflowException;
}
