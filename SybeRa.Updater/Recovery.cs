/*
 * Carries the outcome of an activation and of startup, and collects notices for the user.
 * ActivationOutcome has a factory for each result kind. UpdateNotices keeps pending messages
 * behind one lock, drops duplicates and hands them all out at once. Its static methods build the
 * message text.
 */
using System.Text.Json;

namespace SybeRa.Updater;

/// <summary>
/// 内側の起動の結果。
/// </summary>
public sealed record ActivationOutcome(ActivationResult Result, string? Reason = null)
{
    public static ActivationOutcome Broken(string reason) => new(ActivationResult.Broken, reason);
    public static ActivationOutcome Blocked(string reason) => new(ActivationResult.Blocked, reason);
    public static ActivationOutcome Unavailable(string reason) => new(ActivationResult.Unavailable, reason);
    /// <summary>
    /// One shared instance, since a successful load carries no reason.
    /// </summary>
    public static ActivationOutcome Loaded { get; } = new(ActivationResult.Loaded);
}

/// <summary>
/// この起動の結果 — 読み込んだ版と利用者へ出す予定の通知。
/// </summary>
public sealed record StartupResult(
    string? LoadedVersion,
    IReadOnlyList<string> Notices,
    RuntimeState State);

/// <summary>
/// 利用者へ出す予定の通知を集める。複数のスレッドから積まれても同じ通知は一度だけ持つ。
/// </summary>
public sealed class UpdateNotices
{
    private readonly object _gate = new();
    private readonly List<string> _pending = new();

    public void Add(string notice)
    {
        lock (_gate)
        {
            // A notice that is already pending is not added again, so first-arrival order is kept.
            if (!_pending.Contains(notice)) _pending.Add(notice);
        }
    }

    /// <summary>集めたものを改行でつないで取り出し、空っぽにする。無いときは null。</summary>
    public string? TakeAll()
    {
        lock (_gate)
        {
            if (_pending.Count == 0) return null;
            var joined = string.Join("\n", _pending);
            // Clearing under the same lock means each pending notice is returned by exactly one
            // TakeAll call.
            _pending.Clear();
            return joined;
        }
    }

    /// <summary>
    /// 新版の準備ができ、再起動で更新される時の文言。
    /// </summary>
    public static string Prepared(string version)
        => $"新しいバージョン({version})の準備ができました。AutoCAD を再起動すると更新されます。";

    /// <summary>
    /// 新しいバージョンに置きかえた時の文言。
    /// </summary>
    public static string Switched(string version)
        => $"バージョン {version} に更新しました。";

    /// <summary>
    /// 新しいバージョンが読めず、前と同じバージョンで動いている時の文言。
    /// </summary>
    public static string TrialFailed(string trial, string running)
        => $"新しいバージョン({trial})を読み込めなかったため、以前のバージョン({running})で動作しています。";

    /// <summary>
    /// 置きかえた後で読みこめず、前のバージョンへ戻した時の文言。
    /// </summary>
    public static string RolledBack(string broken, string running)
        => $"バージョン {broken} を読み込めなかったため、以前のバージョン({running})に戻しました。";
}
