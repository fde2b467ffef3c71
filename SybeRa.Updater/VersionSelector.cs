/*
 * Chooses which installed version folder to load for one runtime at each start, and records the
 * outcome in state.json beside the versions. Start reads the state and turns a leftover trying
 * marker into a crash count. It then builds an ordered candidate list (the trial, current and
 * previous, then the other versions when rebuilding or falling back) and calls the caller's
 * activate delegate on each. Afterwards it updates current, previous, pending, the failures and
 * the transient counts, saves, and prunes folders. The trying marker is saved around risky
 * activations so that a start that dies mid-load is noticed next time. Nothing is written unless
 * canWrite is true.
 */
namespace SybeRa.Updater;

/// <summary>起動のたびにどの版を読み込むかを選び、その結果を状態に記録する。</summary>
public static class VersionSelector
{
    /// <summary>
    /// A .download file is stale only after twice the download timeout since its last write.
    /// </summary>
    public static readonly TimeSpan StaleDownloadAge = UpdateDefaults.DownloadTimeout * 2;
    /// <summary>
    /// With a surviving marker count of 1 a trial is retried once; a count of 2 records it as
    /// failed.
    /// </summary>
    public const int CrashLimit = 2;
    /// <summary>
    /// Consecutive Unavailable results before a version is recorded as failed, and then only if
    /// some other version could be rolled back to.
    /// </summary>
    public const int TransientLimit = 3;

    public static string StatePath(string versionsDirectory) => Path.Combine(versionsDirectory, "state.json");

    public static string FolderFor(string versionsDirectory, string version, string runtime) =>
        Path.Combine(versionsDirectory, version, runtime);

    /// <summary>
    /// Lists version-named subfolders that contain a folder for the runtime, sorted with
    /// CompareDescending. A missing versions directory gives an empty list. Callers take the first
    /// match as the newest.
    /// </summary>
    public static IReadOnlyList<string> InstalledVersions(string versionsDirectory, string runtime)
    {
        if (!Directory.Exists(versionsDirectory))
        {
            return Array.Empty<string>();
        }

        var versions = new List<string>();
        foreach (var directory in Directory.EnumerateDirectories(versionsDirectory))
        {
            var name = Path.GetFileName(directory);
            if (PluginVersionNumber.IsValid(name) && Directory.Exists(Path.Combine(directory, runtime)))
            {
                versions.Add(name);
            }
        }

        versions.Sort(PluginVersionNumber.CompareDescending);
        return versions;
    }

    /// <summary>状態を読み、版を選んで読み込み、状態を書き戻す。読み込めた版と知らせを返す。</summary>
    /// <param name="inspect">版のフォルダが戻り先に使えるかを調べる。使えるときは null を返す。</param>
    public static StartupResult Start(
        string versionsDirectory,
        string runtime,
        Func<string, string, ActivationOutcome> activate,
        bool canWrite,
        UpdateLog? log = null,
        Func<string, string, ActivationOutcome>? inspect = null)
    {
        // 書き込めないときはどこにも書かない。読むだけ。
        if (canWrite)
        {
            // Runs before the state file is read and the folders are listed, so whatever it
            // changes there is seen by this start.
            PackageInstaller.RecoverPrepared(versionsDirectory, runtime, inspect, log);
        }

        var loaded = UpdateState.Load(StatePath(versionsDirectory));
        // When Load returns null a fresh UpdateState is used, and the log notes that the folders
        // will be used to rebuild.
        var state = loaded ?? new UpdateState();
        if (loaded is null)
        {
            log?.Write("状態のファイルが無い・読めないので、版のフォルダから組み立て直します(" + runtime + ")。");
        }

        // before is a private copy of this runtime's record. Crash handling edits it, after is
        // cloned from it once that is done, and MarkTrying saves copies of it, so a crash verdict
        // reaches disk with the first marker.
        var before = state.For(runtime).Clone();
        var installed = InstalledVersions(versionsDirectory, runtime);
        // 戻り先は 1 度の起動で 2 度調べない。
        var inspected = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Caches the inspect answer per version for this start. With no inspect delegate every
        // version counts as a rollback target; a null outcome means usable.
        bool CanRollBack(string version)
        {
            if (inspect is null)
            {
                return true;
            }

            if (!inspected.TryGetValue(version, out var answer))
            {
                answer = inspect(version, FolderFor(versionsDirectory, version, runtime)) is null;
                inspected[version] = answer;
            }

            return answer;
        }
        bool Loadable(string? version) =>
            version is not null && installed.Contains(version) && !before.HasFailed(version);
        // True when some other installed version that is not failed in the given state passes
        // CanRollBack.
        bool RollbackIn(string version, RuntimeState state) =>
            installed.Any(v => v != version && !state.HasFailed(v) && CanRollBack(v));

        string? crashedTrial = null;
        string? carriedTrying = null;
        var carriedCount = 0;
        // A Trying value left in the state means an earlier start set the marker and never cleared
        // it. count is at least 1. For example, a count of 1 is carried over so the next marker is
        // written as 2, while a saved 2 reaches CrashLimit. The current version, and a version
        // with no fallback, are never penalised.
        if (canWrite && before.Trying is { } trying)
        {
            var count = Math.Max(1, before.TryingCount);
            if (trying != before.Current && RollbackIn(trying, before))
            {
                if (count >= CrashLimit)
                {
                    crashedTrial = trying;
                    before.MarkFailed(trying);
                    before.Transient.Remove(trying);
                    log?.Write($"版 {trying}({runtime})は続けて {count} 回、読む途中で AutoCAD ごと止まったので、失敗に記録します。");
                }
                else
                {
                    carriedTrying = trying;
                    carriedCount = count;
                    log?.Write($"版 {trying}({runtime})は前の起動で読み終えた印がありません({count} 回目)。もう一度だけ試します。");
                }
            }

            // The marker is cleared in before in every case, so the next save does not carry it
            // again.
            before.Trying = null;
            before.TryingCount = 0;
        }

        var after = before.Clone();
        var unavailable = new List<string>();
        var skipped = new List<string>(); // 試している最中の印を書けずに飛ばした版。
        var notices = new List<string>();
        // With no write access there is no trial.
        var trial = canWrite ? ChooseTrial(before, installed) : null;

        var candidates = new List<string>();
        if (trial is not null)
        {
            candidates.Add(trial);
        }

        // Candidates run in order: the trial first, then current and previous if installed and not
        // failed, with no duplicates.
        foreach (var version in new[] { before.Current, before.Previous })
        {
            if (Loadable(version) && !candidates.Contains(version!))
            {
                candidates.Add(version!);
            }
        }

        // 記録が空・いまの版と前の版がどちらも使えなかったら、残りの版を新しい順に試す。
        var rebuild = before.Current is null || (!Loadable(before.Current) && !Loadable(before.Previous));
        // For example, if current is recorded as failed and previous is gone from disk, every
        // installed non-failed version is appended after the trial in listing order.
        if (rebuild)
        {
            if (loaded is not null && before.Current is not null)
            {
                log?.Write("状態のいまの版・前の版が使えないので、版のフォルダから組み立て直します(" + runtime + ")。");
            }

            candidates.AddRange(installed.Where(v => !before.HasFailed(v) && !candidates.Contains(v)));
        }

        string? running = null;
        var brokenOthers = new List<string>();
        bool blocked = false;
        string? brokenTrial = null;

        // Stops at the first version that loads. A Blocked result abandons the rest of the list,
        // while Unavailable and Broken results move on to the next version.
        void Try(IReadOnlyList<string> versions)
        {
            for (var i = 0; i < versions.Count; i++)
            {
                var version = versions[i];
                // 試験は読みはじめる直前に記録して、2 度落ちた版を次も続けない。
                // 戻り先があるときだけ印をつけ、戻り先のない版は罰しない。
                var counted = false;
                // During a rebuild a version is marked only when a later entry in this list could
                // serve as its fallback, so the last entry runs unmarked. When the marker cannot
                // be written, or canWrite is false, the version is skipped and listed as
                // unavailable.
                if (version == trial
                    ? RollbackIn(version, before)
                    : rebuild && versions.Skip(i + 1).Any(v => v != version && !before.HasFailed(v) && CanRollBack(v)))
                {
                    // A version carried over from the previous start continues its count (1
                    // becomes 2); any other version starts at 1.
                    if (!canWrite || !MarkTrying(version, (carriedTrying == version ? carriedCount : 0) + 1))
                    {
                        unavailable.Add(version);
                        skipped.Add(version);
                        continue;
                    }

                    counted = true;
                }

                var result = activate(version, FolderFor(versionsDirectory, version, runtime));
                // The marker is cleared as soon as activate returns, whatever the result, so only
                // a start that dies inside activate leaves it behind.
                if (counted)
                {
                    MarkTrying(null, 0);
                }

                if (result.Result == ActivationResult.Loaded)
                {
                    running = version;
                    log?.Write($"版 {version}({runtime})を読み込みました。");
                    break;
                }

                log?.Write($"版 {version}({runtime})を読み込めません: {result.Reason}");
                switch (result.Result)
                {
                    case ActivationResult.Blocked:
                        // 外側(AutoCAD の側)に原因があり版を変えても直らない。
                        blocked = true;
                        break;
                    case ActivationResult.Unavailable:
                        // Unavailable versions are counted towards TransientLimit after the loops,
                        // unless they were skipped.
                        unavailable.Add(version);
                        break;
                    default:
                        if (version == trial)
                        {
                            brokenTrial = version;
                        }
                        else
                        {
                            brokenOthers.Add(version);
                        }
                        break;
                }

                if (result.Result == ActivationResult.Blocked)
                {
                    return;
                }
            }
        }

        // Saves a copy of before with only the marker changed, so results gathered during this
        // start are not written until the final save. Returns false when the write fails.
        bool MarkTrying(string? version, int count)
        {
            var record = before.Clone();
            record.Trying = version;
            record.TryingCount = count;
            state.Runtimes[runtime] = record;
            try
            {
                state.Save(StatePath(versionsDirectory));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log?.Write(version is null
                    ? "試している最中の印を消せません(" + ex.GetType().Name + ")。次の起動で 1 回分として数えます。"
                    : $"試している最中の印を書けないので、版 {version}({runtime})は今回は試しません({ex.GetType().Name})。");
                return false;
            }
        }

        // Fallback versions are those older than current that are not failed and were not already
        // candidates.
        bool Untried(string v) => !before.HasFailed(v) && !candidates.Contains(v) && PluginVersionNumber.IsNewer(before.Current, v);

        Try(candidates);
        // いまの版・前の版が読めなければ、いまの版より古い残りの版を試す。
        var abandoned = false;
        // Runs only outside a rebuild, because a rebuild has already queued every installed
        // version. abandoned later makes the final step choose a new previous.
        if (running is null && !blocked && !rebuild)
        {
            var fallback = installed.Where(Untried).ToList();
            if (fallback.Count > 0)
            {
                abandoned = true;
                log?.Write("いまの版・前の版が読めないので、残りの版のフォルダを試します(" + runtime + ")。");
                Try(fallback);
            }
        }

        if (canWrite)
        {
            // A broken trial is recorded as failed even when nothing loaded.
            if (brokenTrial is not null)
            {
                after.MarkFailed(brokenTrial);
            }

            // 戻り先に使えない版は失敗に記録して選ばない。
            bool UsableAsPrevious(string version)
            {
                // Unlike CanRollBack, this calls inspect again without the cache, and only a
                // Broken outcome disqualifies; Blocked or Unavailable still count as usable.
                var outcome = inspect?.Invoke(version, FolderFor(versionsDirectory, version, runtime));
                if (outcome is not null && outcome.Result == ActivationResult.Broken)
                {
                    log?.Write($"版 {version}({runtime})は戻り先に使えません: {outcome.Reason}");
                    after.MarkFailed(version);
                    return false;
                }

                return true;
            }

            // For example, if pending is the trial and comes back Unavailable, it stays pending
            // for the next start. Otherwise any trial, or a pending version that is not the
            // running one, clears pending.
            if (trial is not null && unavailable.Contains(trial))
            {
                // 保留の版だった試験が一時的に読めなかったら、保留のまま残す。
                after.Pending = before.Pending == trial ? trial : null;
            }
            else if (trial is not null || (before.Pending is not null && before.Pending != running))
            {
                after.Pending = null;
            }

            // 外側が原因で止まったら、それまでに読めなかった版を失敗に記録する。
            if (running is null && blocked)
            {
                // brokenTrial was already recorded above; this adds the other broken versions.
                foreach (var version in brokenOthers)
                {
                    after.MarkFailed(version);
                }
            }

            if (running is not null)
            {
                // A loaded trial becomes current. Previous becomes the old current or old previous
                // if it is still loadable and inspect does not call it Broken; otherwise it is the
                // first qualifying installed version older than the trial.
                if (running == trial)
                {
                    after.Previous = new[] { before.Current, before.Previous }.FirstOrDefault(v => v != running && Loadable(v) && UsableAsPrevious(v!))
                        ?? installed.FirstOrDefault(v => PluginVersionNumber.IsNewer(running, v) && !after.HasFailed(v) && UsableAsPrevious(v));
                    after.Current = running;
                }
                else if (running != before.Current)
                {
                    // Another version loaded in place of current, so the versions that broke on
                    // the way are recorded as failed.
                    foreach (var version in brokenOthers)
                    {
                        after.MarkFailed(version);
                    }

                    // If the old current was only Unavailable it stays current, and the loaded
                    // version at most fills an empty or invalid previous slot.
                    if (before.Current is not null && unavailable.Contains(before.Current))
                    {
                        log?.Write($"版 {before.Current}({runtime})は一時的に読めないので、いまの版はそのままにします。");
                        if (after.Previous is null || after.Previous == before.Current
                            || !installed.Contains(after.Previous) || after.HasFailed(after.Previous))
                        {
                            after.Previous = running;
                        }
                    }
                    else
                    {
                        // Otherwise the loaded version replaces current. A new previous is picked
                        // from older installed versions only after a rebuild or fallback; it is
                        // left empty when the old previous is what loaded.
                        after.Current = running;
                        after.Previous = (rebuild || abandoned)
                            ? installed.FirstOrDefault(v => PluginVersionNumber.IsNewer(running, v) && !after.HasFailed(v) && UsableAsPrevious(v))
                            : null;
                    }
                }

                // Drops a previous that is no longer installed or has since been marked failed,
                // for example by UsableAsPrevious.
                if (after.Previous is not null &&
                    (!installed.Contains(after.Previous) || after.HasFailed(after.Previous)))
                {
                    after.Previous = null;
                }

                // At most one notice is added: a broken trial, a crash-failed trial when the trial
                // is not what loaded, or a rollback away from a current version that is installed
                // and was not merely Unavailable.
                if (brokenTrial is not null)
                {
                    notices.Add(UpdateNotices.TrialFailed(brokenTrial, running));
                }
                else if (crashedTrial is not null && running != trial)
                {
                    notices.Add(UpdateNotices.TrialFailed(crashedTrial, running));
                }
                else if (before.Current is not null && running != before.Current && running != trial
                    && installed.Contains(before.Current) && !unavailable.Contains(before.Current))
                {
                    notices.Add(UpdateNotices.RolledBack(before.Current, running));
                }

                // A version that loads loses its transient count, so TransientLimit counts only
                // consecutive misses.
                after.Transient.Remove(running);
            }

            // 無くなった版・失敗に記録した版の一時的な失敗の数を消し、今回読めなかった版を数える。
            foreach (var version in after.Transient.Keys.Where(v => !installed.Contains(v) || after.HasFailed(v)).ToList())
            {
                after.Transient.Remove(version);
            }

            // Each version is counted once per start, and skipped versions are excluded. For
            // example, seen 2 gives a total of 3, which reaches TransientLimit and records a
            // failure if a fallback exists; otherwise the count keeps rising.
            foreach (var version in unavailable.Except(skipped).Distinct())
            {
                var seen = after.Transient.TryGetValue(version, out var n) ? n : 0;
                var total = seen + 1;
                if (total >= TransientLimit && RollbackIn(version, after))
                {
                    log?.Write($"版 {version}({runtime})は続けて {total} 回読めなかったので、失敗に記録します。");
                    after.MarkFailed(version);
                    after.Transient.Remove(version);
                    if (after.Pending == version)
                    {
                        after.Pending = null;
                    }
                }
                else
                {
                    after.Transient[version] = total;
                }
            }

            // The final save writes after with the marker cleared. A write failure is only logged,
            // so the returned state can differ from the file.
            after.Trying = null;
            after.TryingCount = 0;
            state.Runtimes[runtime] = after;
            try
            {
                state.Save(StatePath(versionsDirectory));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log?.Write("状態のファイルを書けません(" + ex.GetType().Name + ")。");
            }

            // 読み込めた版があるときだけ古い版のフォルダを片付ける(今回読めなかった版は残す)。
            if (running is not null)
            {
                // Versions that were Unavailable this start are kept alongside the running one so
                // they can be tried again.
                Prune(versionsDirectory, runtime, after, log, unavailable.Append(running!));
            }
        }

        // Read-only starts return before, which crash handling has not touched.
        return new StartupResult(running, notices, canWrite ? after : before);
    }

    /// <summary>試す版を選ぶ。保留の版を先に、なければいまの版より新しい版のうち最も新しい版を選ぶ。</summary>
    private static string? ChooseTrial(RuntimeState state, IReadOnlyList<string> installed)
    {
        // Qualifies when installed, not failed, and newer than current, or any such version when
        // current is null.
        bool Loadable(string? version) =>
            version is not null && !state.HasFailed(version) && installed.Contains(version)
            && (state.Current is null || PluginVersionNumber.IsNewer(version, state.Current));

        if (Loadable(state.Pending))
        {
            return state.Pending;
        }

        // With no current and no qualifying pending version there is no trial; the rebuild path
        // covers a fresh state.
        if (state.Current is null)
        {
            return null;
        }

        // installed comes first-newest, so this is the newest qualifying version.
        return installed.FirstOrDefault(Loadable);
    }

    /// <summary>記録に残っていない版のフォルダを消す。空になった版のフォルダと、残った作業用のファイル・フォルダも消す。</summary>
    public static void Prune(string versionsDirectory, string runtime, RuntimeState state, UpdateLog? log = null, IEnumerable<string>? alsoKeep = null)
    {
        // Null current, previous or pending only add a null entry, which matches no folder name.
        var keep = new HashSet<string>(StringComparer.Ordinal) { state.Current!, state.Previous!, state.Pending! };
        keep.UnionWith(alsoKeep ?? Array.Empty<string>());
        foreach (var version in InstalledVersions(versionsDirectory, runtime))
        {
            if (keep.Contains(version))
            {
                continue;
            }

            var folder = FolderFor(versionsDirectory, version, runtime);
            // Errors are caught per version, so one failed delete does not stop the loop.
            try
            {
                // 使われているフォルダは消さない(次以降に回す)。
                if (!VersionFolder.DeleteIfUnused(folder))
                {
                    log?.Write($"古い版 {version}({runtime})は、ほかの AutoCAD が使っているので今回は消しません。");
                    continue;
                }

                // 空になった版のフォルダは残さない。
                var versionRoot = Path.Combine(versionsDirectory, version);
                // The version folder can still hold other runtimes' folders; it is removed only
                // once empty.
                if (!Directory.EnumerateFileSystemEntries(versionRoot).Any())
                {
                    Directory.Delete(versionRoot);
                }
                log?.Write($"古い版 {version}({runtime})のフォルダを消しました。");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log?.Write($"古い版 {version}({runtime})のフォルダを消せません({ex.GetType().Name})。");
            }
        }

        // Second pass over top-level entries whose names match this runtime's pattern. Directories
        // are removed regardless of age, and files are removed except .ready entries and recent
        // .download files.
        foreach (var leftover in Directory.EnumerateFileSystemEntries(versionsDirectory, ".*-" + runtime + ".*"))
        {
            // 準備の済んだ版(.ready)は残す。
            if (leftover.EndsWith("-" + runtime + ".ready", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                if (Directory.Exists(leftover))
                {
                    Directory.Delete(leftover, recursive: true);
                }
                else if (!leftover.EndsWith(".download", StringComparison.OrdinalIgnoreCase)
                    || File.GetLastWriteTimeUtc(leftover) < DateTime.UtcNow - StaleDownloadAge)
                {
                    // ダウンロード中のファイルは、古くなったものだけ消す。
                    File.Delete(leftover);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // ほかのプロセスが使っていることがある。次回以降に回す。
            }
        }
    }
}
