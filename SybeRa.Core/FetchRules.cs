/*
 * Decides whether a fetch must stop before it starts, and returns the user-facing reason, or null
 * to go ahead. BlockReason checks login, then a required plugin update, then the server's
 * permission, then the monthly cap. Each reason goes through ServerGuidance.Compose, which adds a
 * next-step line. The command-line path fetches device status under a timeout, turns cancellations
 * and unanswered network failures into stop reasons, and then runs CommandLineCheck. Mosaic and
 * fill checks compare the needed fetch count with the personal and then the company remaining
 * count through ShortOfRemaining.
 */
namespace SybeRa.Core;

/// <summary>
/// 取り込む手前で止めるかの判断(§18.25b)。
///
/// なぜ一箇所に集めているか: 足りなさの判断を取り込みと送信が別々に持つと、
/// 片方では足りず片方では足りる表示の食い違いが起きる。
/// </summary>
public static class FetchRules
{
    /// <summary>
    /// コマンド行からの起動で、状態の取得を待つ時間。
    /// </summary>
    public static readonly TimeSpan CommandLineStatusTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// 取り込む手前の判断(§18.25b)。
    /// ログインが要るか、プラグインの更新が要るか、取得が許されているか、
    /// 月の上限に達したかの順に見る。
    /// </summary>
    public static string? BlockReason(
        DeviceStatus? status, bool loginRequired, Uri siteUrl, DateTimeOffset? now = null)
    {
        // Login is checked before status, so a null status still blocks when login is required.
        if (loginRequired)
        {
            return UiText.Get("ServerGuidance.Text033");
        }
        // Without a status nothing else can be judged, so a missing status never blocks here.
        if (status is null)
        {
            return null;
        }

        if (status.PluginUpdateRequired)
        {
            // The server's own wording is used only when the deny code is plugin-too-old and a
            // non-empty message came with it; otherwise the fixed update text is used. Compose
            // then appends the plugin-too-old step.
            var message = status.DenyCode == "plugin-too-old" && status.DenyMessage is { Length: > 0 } reported
                ? ServerMessageText.For("plugin-too-old", reported)
                : UiText.Get("ServerGuidance.Text034");
            return ServerGuidance.Compose(
                message,
                "plugin-too-old",
                siteUrl);
        }

        // Passing now lets callers fix the time; NextStep uses it to decide whether monthly-cap
        // advice becomes upgrade advice.
        var at = now ?? DateTimeOffset.UtcNow;

        if (!status.CanFetch)
        {
            // A null DenyCode becomes "", which is not in the message table and has no step, so
            // the result is just DenyMessage or the fallback text.
            return ServerGuidance.Compose(
                ServerMessageText.For(status.DenyCode ?? "", status.DenyMessage ?? UiText.Get("ServerGuidance.Text035")),
                status.DenyCode ?? "",
                siteUrl,
                status,
                at);
        }
        if (status.MonthlyCapReached)
        {
            // The null-forgiving Usage relies on the server sending usage whenever
            // MonthlyCapReached is true; the limit is shown in the message.
            return ServerGuidance.Compose(
                UiText.Format("ServerGuidance.Text036", status.Usage!.Limit),
                "monthly-cap",
                siteUrl,
                status,
                at);
        }
        return null;
    }

    /// <summary>
    /// コマンド行からの起動で、応答を受け取った後の確認。
    /// 更新が必要なら止める理由を、そうでなければ更新の案内を返す(§18.25b)。
    /// </summary>
    public static CommandLinePreflight CommandLineCheck(
        DeviceStatus? status, string currentVersion, Uri siteUrl)
    {
        // A null status yields neither a stop reason nor a notice, and Status stays null.
        if (status is null)
        {
            return new CommandLinePreflight(null, null);
        }
        if (status.PluginUpdateRequired)
        {
            // loginRequired is passed as false and PluginUpdateRequired is true, so BlockReason
            // always returns the plugin-update reason here.
            return new CommandLinePreflight(
                BlockReason(status, false, siteUrl),
                null,
                status);
        }
        // PluginUpdateRequired is false on this path, so Notice is non-null only when
        // PluginUpdateAvailable is set.
        return new CommandLinePreflight(
            null,
            ServerGuidance.PluginUpdateNotice(status, currentVersion, siteUrl),
            status);
    }

    /// <summary>
    /// コマンド行からの起動で状態を取得し、確認の結果を返す。
    /// </summary>
    public static Task<CommandLinePreflight> CommandLineCheckAsync(
        Func<ServerClient> createClient, string currentVersion, Uri siteUrl, TimeSpan timeout) =>
        CommandLineCheckAsync(
            cancellationToken => createClient().GetDeviceStatusAsync(cancellationToken),
            currentVersion,
            siteUrl,
            timeout);

    /// <summary>
    /// Runs the status request through Task.Run, so it starts on the thread pool and the caller's
    /// thread is not tied up.
    /// </summary>
    public static Task<CommandLinePreflight> CommandLineCheckAsync(
        Func<CancellationToken, Task<DeviceStatus>> getStatus,
        string currentVersion,
        Uri siteUrl,
        TimeSpan timeout) =>
        CommandLineCheckAsync(
            getStatus, currentVersion, siteUrl, timeout,
            work => Task.Run(work));

    /// <summary>
    /// CommandLineCheckAsync の配線(制限時間、例外の照合、cancellation の破棄)。
    /// 試験は start に偽の実行を渡す。
    /// </summary>
    internal static async Task<CommandLinePreflight> CommandLineCheckAsync(
        Func<CancellationToken, Task<DeviceStatus>> getStatus,
        string currentVersion,
        Uri siteUrl,
        TimeSpan timeout,
        Func<Func<Task<DeviceStatus>>, Task<DeviceStatus>> start)
    {
        // The same token goes to getStatus and to WaitAsync. The wait therefore ends at the
        // timeout even if getStatus ignores the token.
        var cancellation = new CancellationTokenSource(timeout);
        try
        {
            var token = cancellation.Token;
            DeviceStatus? status;
            try
            {
                // WaitAsync throws OperationCanceledException once the timeout fires. The first
                // catch tells this case apart from other cancellations by checking
                // IsCancellationRequested.
                status = await start(() => getStatus(token))
                    .WaitAsync(token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // 制限時間を過ぎた。
                return new CommandLinePreflight(
                    UiText.Format("ServerGuidance.Text037", timeout.TotalSeconds),
                    null);
            }
            catch (OperationCanceledException)
            {
                // This cancellation did not come from the timeout source, for example a
                // cancellation raised inside getStatus, so a general stop text is shown instead of
                // the timeout text.
                return new CommandLinePreflight(
                    UiText.Get("ServerGuidance.Text038"),
                    null);
            }
            catch (ServerException exception) when (UnansweredStopReason(exception) is { } reason)
            {
                // 回線の途切れ・待ち時間・離脱は、通信そのものが止まっている。
                return new CommandLinePreflight(reason, null);
            }
            catch (Exception)
            {
                // Any other failure, including a ServerException that got an HTTP status or has an
                // unlisted code, returns no stop and no notice, so the run continues without
                // status.
                return new CommandLinePreflight(null, null);
            }

            // Only a successfully fetched status reaches the update and notice checks.
            return CommandLineCheck(status, currentVersion, siteUrl);
        }
        finally
        {
            // The token source is disposed on every return path, including each catch.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// 応答がまだ届いていない通信の失敗に添える説明(§18.25, §18.28b)。
    /// サーバの応答に届いていれば対象にしない。
    /// </summary>
    private static string? UnansweredStopReason(ServerException exception) =>
        exception.StatusCode != 0
            ? null
            : exception.Code switch
            {
                "unreachable" => ServerMessageText.For(exception),
                "interrupted" => UiText.Get("ServerGuidance.Text039"),
                "timeout" => UiText.Get("ServerGuidance.Text040"),
                _ => null,
            };

    /// <summary>
    /// モザイクで取り込む手前で止めるかの判断(§18.53)。
    /// 中心が UTM の区画の境に近いときと、残りの回数が足りないときに止める。
    /// </summary>
    public static string? MosaicBlockReason(
        LatLng center,
        SolarRange range,
        UsageCount? usage,
        UsageCount? companyUsage = null,
        int alreadyFetched = 0)
    {
        // Ranges that are not mosaics skip both the zone check and the count check.
        if (!range.IsMosaic)
        {
            return null;
        }
        // The zone-boundary check comes first, so a center near a UTM zone edge blocks even when
        // enough fetches remain; the text ends with the range's single-fetch advice.
        if (MosaicLayout.NearUtmZoneBoundary(center, range.ZoneBoundaryMarginM))
        {
            return UiText.Get("ServerGuidance.Text041") + range.SingleFallbackAdvice;
        }
        // Only the remaining tiles count. For example, FetchCount 9 with alreadyFetched 4 gives
        // needed 5, and the resume wording (Text042) is used.
        var needed = range.FetchCount - alreadyFetched;
        return ShortOfRemaining(
            alreadyFetched > 0
                ? UiText.Format("ServerGuidance.Text042", needed)
                : UiText.Format("ServerGuidance.Text043", needed),
            needed,
            usage,
            companyUsage);
    }

    /// <summary>
    /// 取得の件数が個人・会社の残りを超えるとき、取り込む手前で止める理由。
    /// </summary>
    public static string? FillBlockReason(int needed, UsageCount? usage, UsageCount? companyUsage = null) =>
        ShortOfRemaining(
            UiText.Format("ServerGuidance.Text044", needed), needed, usage, companyUsage);

    /// <summary>個人内訳・会社枠のどちらが先に尽きるかを返す共通の検査。</summary>
    private static string? ShortOfRemaining(
        string need, int needed, UsageCount? usage, UsageCount? companyUsage)
    {
        // The personal count is checked first, so when both counts are short only the personal
        // message appears. For needed 5 and Remaining 3 this blocks; Remaining 5 passes because
        // the test is strict.
        if (usage is not null && usage.Remaining < needed)
        {
            return need + UiText.Format("ServerGuidance.Text045", usage.Remaining);
        }
        // The company count is checked only after the personal count passes or is absent.
        if (companyUsage is not null && companyUsage.Remaining < needed)
        {
            return need + UiText.Format("ServerGuidance.Text046", companyUsage.Remaining);
        }
        // Null usage objects are skipped, so with no counts at all nothing blocks.
        return null;
    }

    /// <summary>
    /// 状態を取り直したあとの残り回数で禁止を決める(§18.36m)。
    /// </summary>
    public static string? MosaicBlockReasonAfterRefresh(
        LatLng center, SolarRange range, DeviceStatus? refreshed, int alreadyFetched = 0) =>
        MosaicBlockReason(
            center, range, refreshed?.Usage, refreshed?.CompanyUsage, alreadyFetched);

    /// <summary>
    /// 候補を選ばせずに取り込んでよい住所か(§18.36j)。
    /// 結果が一件で、かつ精密なときだけ直接に取り込む。
    /// </summary>
    public static bool CanFetchWithoutChoosing(IReadOnlyList<GeocodeResult> results) =>
        results.Count == 1 && results[0].Precise;
}

/// <summary>コマンド行からの起動で、応答の確認を行った結果。</summary>
/// <param name="StopReason">
/// 止める理由の文(通信できていない、時間切れ、更新が必要など)。
/// </param>
/// <param name="Notice">
/// 確認できたときに出す案内。
/// </param>
public sealed record CommandLinePreflight(
    string? StopReason, string? Notice, DeviceStatus? Status = null);
