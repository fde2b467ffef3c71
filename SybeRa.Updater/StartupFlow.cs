using System.Diagnostics;

namespace SybeRa.Updater;

/// <summary>
///     Startup has a time limit because the plugin waits for it inside its own initialization and stays unavailable
///     until this returns. The limit is an absolute point fixed once, and every wait inside the flow is capped by what
///     remains of it, so budgets added up apiece cannot outgrow the limit when one step runs slow.
/// </summary>
public sealed class StartupDeadline
{
    /// <summary>
    /// This is read on every query, so Remaining and Expired always reflect the current moment.
    /// </summary>
    private readonly Func<TimeSpan> _elapsed;

    /// <summary>The clock is injected so tests can supply their own; <see cref="Start" /> supplies a real one.</summary>
    internal StartupDeadline(TimeSpan limit, Func<TimeSpan> elapsed)
    {
        Limit = limit;
        _elapsed = elapsed;
    }

    /// <summary>Begins measuring now.</summary>
    public static StartupDeadline Start(TimeSpan limit)
    {
        var watch = Stopwatch.StartNew();
        return new StartupDeadline(limit, () => watch.Elapsed);
    }

    public TimeSpan Limit { get; }

    /// <summary>Time since the limit began, which only moves forward.</summary>
    public TimeSpan Elapsed => _elapsed();

    public TimeSpan Remaining
    {
        get
        {
            TimeSpan elapsed = Elapsed;
            // Clamped at zero, so Remaining is never negative. With a 5 s limit and 7 s elapsed,
            // it is zero.
            return Limit > elapsed ? Limit - elapsed : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Only true once elapsed reaches the limit, because of the clamp in Remaining.
    /// </summary>
    public bool Expired => Remaining == TimeSpan.Zero;

    /// <summary>What a wait of <paramref name="wait" /> may really be: the wait, or what the limit has left.</summary>
    public TimeSpan Cap(TimeSpan wait)
    {
        TimeSpan remaining = Remaining;
        // With a 5 s limit, 4 s elapsed and a 2 s wait, the capped wait is 1 s.
        return wait < remaining ? wait : remaining;
    }
}

/// <summary>
///     The whole startup flow: accept the bundled manifest, start the update check and wait for it as long as the
///     deadline allows, pick the version to load under the version-folder lock, and let a check that did not finish in
///     time go on in the background.
///
///     It exists as one class so the process can be tested without faking the host: the loader is injected, and whether
///     the machine is reachable is the updater's own decision already carried by its
///     <see cref="UpdateCheckResult" /> — the flow never probes networks of its own.
/// </summary>
public static class StartupFlow
{
    /// <summary>The wait: long enough for a normal check, short enough for nobody to count past it (5 seconds).</summary>
    public static readonly TimeSpan UpdateWait = TimeSpan.FromSeconds(5);

    /// <summary>Only 'the version set is not going to change' is worth this; everything else loads the cache underneath.</summary>
    public static readonly TimeSpan LockWait = TimeSpan.FromSeconds(2);

    public static StartupFlowResult Run(
        string versionsDirectory,
        string runtime,
        Func<string, string, ActivationOutcome> activate,
        Func<string, string, ActivationOutcome> inspect,
        BundledManifestSource? bundled,
        BackgroundUpdater? updater,
        StartupDeadline deadline,
        UpdateNotices notices,
        UpdateLog log) =>
        Run(versionsDirectory, runtime, activate, inspect, bundled, updater, deadline, notices, log,
            afterWait: null);

    /// <summary>
    ///     The wait, the version-folder lock and the bundle acceptance are test seams, so a unit test needs neither a
    ///     real check nor a realizable version.
    /// </summary>
    internal static StartupFlowResult Run(
        string versionsDirectory,
        string runtime,
        Func<string, string, ActivationOutcome> activate,
        Func<string, string, ActivationOutcome> inspect,
        BundledManifestSource? bundled,
        BackgroundUpdater? updater,
        StartupDeadline deadline,
        UpdateNotices notices,
        UpdateLog log,
        Action<Task<UpdateCheckResult>>? afterWait,
        Func<Task<UpdateCheckResult>, TimeSpan, bool>? waitForCheck = null,
        Func<string, TimeSpan, UpdateLock?>? acquireVersions = null,
        Func<BundledManifestSource, TimeSpan, bool>? acceptBundled = null)
    {
        // Task.Wait returns false on timeout and throws AggregateException if the task faults or
        // is cancelled within the wait.
        waitForCheck ??= static (task, timeout) => task.Wait(timeout);

        // The bundled manifest is accepted before the online check starts; a failure is logged and startup goes on.
        if (bundled is not null)
            AcceptBundled(bundled, deadline, log, acceptBundled);

        // The check is waited for at most what the deadline has left; one that does not finish in time goes on in the
        // background.
        UpdateCheckResult? checkedAtStartup = null;
        Task<UpdateCheckResult>? task = null;
        if (updater != null)
        {
            // The check runs on the thread pool, so its synchronous start does not delay the timed
            // wait that follows.
            task = Task.Run(() => updater.RunAsync(CancellationToken.None));
            bool finished;
            try
            {
                // Remaining may already be zero after the bundled step; the wait then only looks
                // at whether the task has finished.
                finished = waitForCheck(task, deadline.Remaining);
            }
            catch (AggregateException)
            {
                // A check that failed has finished too; Outcome logs why.
                finished = true;
            }

            if (finished)
            {
                checkedAtStartup = Outcome(task, log);
                log.Write($"起動の前の一覧の確かめ: {checkedAtStartup}({deadline.Elapsed.TotalMilliseconds:0} ms)。");
                // A null task means no continuation is attached below.
                task = null; // already observed; no background continuation is needed.
            }
            else
            {
                // The check goes on; the continuation below reads its result.
                log.Write($"起動の前の一覧の確かめが {deadline.Limit.TotalSeconds:0.#} 秒で終わらないので({deadline.Elapsed.TotalMilliseconds:0} ms)、いまの版で起動し、裏で続けます。");
                // The test seam receives the task that is still running.
                afterWait?.Invoke(task);
            }
        }

        // The version folder is changed only under its lock, which is waited for at most LockWait within the deadline.
        // Without the lock the selector only reads what is already there.
        TimeSpan versionsStarted = deadline.Elapsed;
        // Once the deadline has passed this is zero, and TryAcquire still makes one attempt before
        // giving up.
        TimeSpan lockWait = deadline.Cap(LockWait);
        UpdateLock? versions = acquireVersions is null
            ? UpdateLock.TryAcquire(versionsDirectory, lockWait)
            : acquireVersions(versionsDirectory, lockWait);
        if (versions is null)
            log.Write("ほかの AutoCAD が版のフォルダを書き換え中なので、いまの版を読むだけにします。");
        StartupResult startup;
        try
        {
            // Writing is allowed only while the lock is held. Without it, the selector neither
            // recovers nor saves state.
            startup = VersionSelector.Start(versionsDirectory, runtime, activate, versions is not null, log,
                inspect);
        }
        finally
        {
            // The lock is held only for selection. It is released before notices go out and before
            // any background result arrives.
            versions?.Dispose();
        }
        log.Write($"本体を選び終えました(起動の処理の先頭から {deadline.Elapsed.TotalMilliseconds:0} ms)。");

        foreach (string notice in startup.Notices)
            notices.Add(notice);

        // A prepared update is announced whether the check finished inside the wait or after it.
        if (checkedAtStartup == UpdateCheckResult.Prepared && updater?.PreparedVersion is { } first)
            AddPreparedNotice(first, startup, notices);

        Task<UpdateCheckResult>? background = null;
        if (task != null)
        {
            // ContinueWith rather than another Task.Run: the result is consumed here, and the continuation is what tells
            // the user an update is available — a check that nobody reads tells nobody.
            background = task.ContinueWith(done =>
            {
                // Outcome never throws on a faulted task, so the returned task always completes
                // with a result.
                UpdateCheckResult outcome = Outcome(done, log);
                log.Write($"一覧の確かめ(裏): {outcome}");
                if (outcome == UpdateCheckResult.Prepared && updater?.PreparedVersion is { } later)
                    AddPreparedNotice(later, startup, notices);
                return outcome;
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        // Waited is the elapsed time taken just before the lock wait. It covers the bundle step
        // and the check wait.
        return new StartupFlowResult(startup, checkedAtStartup, background, versionsStarted);
    }

    /// <summary>Tells of a switch when the prepared version is the one that loaded; otherwise offers it, unless it has failed before.</summary>
    private static void AddPreparedNotice(string prepared, StartupResult startup, UpdateNotices notices)
    {
        if (startup.LoadedVersion == prepared)
            notices.Add(UpdateNotices.Switched(prepared));
        else if (!startup.State.HasFailed(prepared))
            notices.Add(UpdateNotices.Prepared(prepared));
    }

    /// <summary>
    ///     Accepts the bundled manifest unless the deadline has already passed. Any failure is logged and does not stop
    ///     startup.
    /// </summary>
    private static void AcceptBundled(
        BundledManifestSource bundled,
        StartupDeadline deadline,
        UpdateLog log,
        Func<BundledManifestSource, TimeSpan, bool>? acceptBundled)
    {
        // With no time left, the bundled step is skipped entirely. It is not attempted with a zero
        // lock wait.
        if (deadline.Expired)
        {
            log.Write("起動の期限を過ぎたので、bundle の中の一覧は今回は確かめません。");
            return;
        }

        try
        {
            TimeSpan lockWait = deadline.Cap(EndpointFile.LockWait);
            if (acceptBundled is null)
                BackgroundUpdater.AcceptBundledManifest(
                    bundled.ContentsDirectory,
                    bundled.PublicKey,
                    bundled.EndpointPath,
                    bundled.Policy,
                    log,
                    lockWait);
            else
                acceptBundled(bundled, lockWait);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message.
            log.Write("bundle の中の一覧の確かめで止まりました(" + ex.GetType().Name + ")。");
        }
    }

    /// <summary>
    ///     Takes a finished task's result, or logs why it did not complete and turns it into
    ///     <see cref="UpdateCheckResult.Unreachable" />.
    /// </summary>
    private static UpdateCheckResult Outcome(Task<UpdateCheckResult> task, UpdateLog log)
    {
        // Result is read only after RanToCompletion, so it cannot throw here.
        if (task.Status == TaskStatus.RanToCompletion)
            return task.Result;
        // A faulted task logs its inner exception type; a cancelled task has no exception and logs
        // its status.
        log.Write("一覧の確かめで止まりました(" + (task.Exception?.InnerException?.GetType().Name ?? task.Status.ToString()) + ")。");
        return UpdateCheckResult.Unreachable;
    }
}

/// <summary>
///     What the startup flow hands to the plugin's initializer: the version that starts, the result of the wait, and the
///     background check, if one is still running. <paramref name="CheckedAtStartup" /> is null exactly when no check
///     completed inside the wait. <paramref name="Waited" /> is how long the flow had already worked when the version
///     work began.
/// </summary>
public sealed record StartupFlowResult(
    StartupResult Startup,
    UpdateCheckResult? CheckedAtStartup,
    Task<UpdateCheckResult>? Background,
    TimeSpan Waited);

/// <summary>Where the bundled manifest and the key and endpoint that verify it are found.</summary>
public sealed record BundledManifestSource(
    string ContentsDirectory,
    string PublicKey,
    string EndpointPath,
    UrlPolicy Policy);
