/*
 * Turns server codes into user-facing text with a next-step line. Compose joins a message and
 * NextStep's result with a newline, or returns the message alone when the code has no step. The
 * status-aware NextStep handles monthly-cap upgrade advice and plan-unassigned with a device name,
 * then falls back to the code-only table. The other members derive plan labels, count labels,
 * trial detection, and plugin update notices and levels from a DeviceStatus.
 */
namespace SybeRa.Core;

/// <summary>
/// サーバへの通信が通らないときに、利用者へ何を伝えるかを決める(§18.29)。
/// 状態の取得・ログイン・取り込みの3つが同じ決まりを使う。
/// </summary>
public static class ServerGuidance
{
    /// <summary>月の上限に達したときに出した、古い上げ方への案内(上の段へ上げるとすぐに取れる)。</summary>
    public const string LegacyServerUpgradeHint =
        "上の段へ上げると、すぐに取れます(会社の管理者が利用者のページで)。";

    /// <summary>
    /// ログインが必要か。ログインしていなければ、サーバへ聞きにいく仕事を
    /// そもそも組むべきでない。
    /// </summary>
    public static bool RequiresLogin(string code) =>
        code is "not-logged-in" or "device-token-invalid";

    /// <summary>月の上限に達したとき、上げると解決することを伝えた文。</summary>
    public static string ServerUpgradeHint => UiText.Get("Server.MonthlyUpgrade", Language.Japanese);

    /// <summary>
    /// 上げ方を伝えた文を含むか(§18.37a)。
    /// 古い文面も受け付ける。
    /// </summary>
    public static bool HasServerUpgradeHint(string message) =>
        message.Contains(ServerUpgradeHint, StringComparison.Ordinal) ||
        message.Contains(LegacyServerUpgradeHint, StringComparison.Ordinal);

    /// <summary>
    /// 上げると、より多く取れる立場か。
    /// 一番上(pro)と、プランの上限を使わない立場には上げ先が無い(§18.37a §18.37f)。
    /// </summary>
    public static bool CanUpgradeForMoreFetches(DeviceStatus status, DateTimeOffset now) =>
        status.UsesPlanLimits(now) && status.Plan?.Id is "light" or "standard";

    /// <summary>
    /// 利用者に次に何をすればよいかを伝える文(§18.25/§18.29a)。
    ///
    /// すでに手元の状態を持つ呼出し(取り込みなど)はstatusとnowを渡す。月の上限に
    /// 達した案内が、上げられる立場なら上げ方の案内になる(§18.37e)。
    /// </summary>
    public static string NextStep(string code, Uri siteUrl, DeviceStatus status, DateTimeOffset now) =>
        code switch
        {
            "monthly-cap" when status is not null && CanUpgradeForMoreFetches(status, now)
                => UiText.Format("ServerGuidance.Text002", siteUrl),
            "plan-unassigned" => PlanUnassignedStep(status?.DeviceName, siteUrl),
            _ => NextStep(code, siteUrl),
        };

    /// <summary>
    /// Codes not listed here, including "", return null, so Compose leaves the message without a
    /// step line.
    /// </summary>
    public static string? NextStep(string code, Uri siteUrl) => code switch
    {
        "not-logged-in" => UiText.Get("ServerGuidance.Text003"),
        "device-token-invalid" => UiText.Get("ServerGuidance.Text004"),
        "invalid-credentials" or "too-many-attempts" => UiText.Format("ServerGuidance.Text005", siteUrl),
        "email-not-verified" => UiText.Get("ServerGuidance.Text006"),
        "no-company" => UiText.Format("ServerGuidance.Text007", siteUrl),
        "seat-limit" => UiText.Format("ServerGuidance.Text008", siteUrl),
        "suspended" => UiText.Format("ServerGuidance.Text009", siteUrl),
        "monthly-cap" => UiText.Get("ServerGuidance.Text010"),
        "daily-cap" => UiText.Get("ServerGuidance.Text011"),
        "geocode-cap" => UiText.Get("ServerGuidance.Text012"),
        "geocode-upstream" => UiText.Get("ServerGuidance.Text013"),
        // 試用・支払い・解約(§18.30a/§18.37o-38)
        "trial-ended" => UiText.Format("ServerGuidance.Text014", siteUrl),
        "payment-failed" => UiText.Format("ServerGuidance.Text015", siteUrl),
        "canceled" => UiText.Format("ServerGuidance.Text016", siteUrl),
        "plugin-too-old" => UiText.Format("ServerGuidance.Text017", siteUrl),
        "plan-unassigned" => PlanUnassignedStep(null, siteUrl),
        _ => null,
    };

    /// <summary>
    /// プランが割り当てられていないときの案内。端末名があれば添える(§18.26/§18.37g)。
    /// </summary>
    private static string PlanUnassignedStep(string? deviceName, Uri siteUrl)
    {
        // A null or empty device name falls through to the generic wording that has only the site
        // URL.
        if (deviceName is { Length: > 0 } named)
        {
            return UiText.Format("ServerGuidance.Text018", named, siteUrl);
        }

        return UiText.Format("ServerGuidance.Text019", siteUrl);
    }

    /// <summary>
    /// 表示するプランの名。プランの上限を使わない立場では別の札を返す(§18.32g)。
    /// </summary>
    public static string? PlanLabel(DeviceStatus? status, DateTimeOffset now)
    {
        // No label appears when there is no status, when no plan was reported, or when neither
        // PlanLimitsActive nor TrialEndsAt is known.
        if (status is null || !status.PlanReported ||
            (status.PlanLimitsActive is null && status.TrialEndsAt is null))
        {
            return null;
        }

        if (!status.UsesPlanLimits(now))
        {
            // IsTrialUsage compares against this same text, so changing this label also changes
            // trial detection.
            return UiText.Get("ServerGuidance.Text020");
        }

        var plan = status.Plan;
        if (plan is null)
        {
            // Plan limits apply but no plan object was sent, so a separate label is shown.
            return UiText.Get("ServerGuidance.Text021");
        }

        // In Japanese the server's plan.Name is shown as is; other languages map the known ids to
        // localized names, and unknown ids fall back to Name.
        return UiText.CurrentLanguage == Language.Japanese
            ? plan.Name
            : plan.Id switch
            {
                "light" => UiText.Get("Plan.Light"),
                "standard" => UiText.Get("Plan.Standard"),
                "pro" => UiText.Get("Plan.Pro"),
                _ => plan.Name,
            };
    }

    /// <summary>
    /// 試用の案内を出す条件。契約の状態(試用中)または打ち切りの理由(試用期間の終了・
    /// 試用分を使い切った)で判定する(§18.30a/§18.36g)。
    /// </summary>
    public static bool IsTrialUsage(DeviceStatus? status, DateTimeOffset now) =>
        status is not null && (
            status.CompanyStatus == "trial" ||
            status.DenyCode is "trial-ended" or "trial-quota-exhausted" ||
            PlanLabel(status, now) == UiText.Get("ServerGuidance.Text020"));

    /// <param name="trial">試用と分かっているときは呼出し側が渡す(§18.30a)。</param>
    public static string CountLabel(
        UsageCount? usage,
        int fetchCount,
        string? planLabel,
        bool trial) =>
        usage is not null
            ? trial
                ? UiText.Format("ServerGuidance.Text022", usage.Remaining, usage.Limit)
                : planLabel is not null
                    ? UiText.Format("ServerGuidance.Text023", usage.Remaining, usage.Limit, planLabel)
                    : UiText.Format("ServerGuidance.Text024", usage.Remaining, usage.Limit, usage.Used)
            : fetchCount > 0
                ? UiText.Format("ServerGuidance.Text025", fetchCount)
                : UiText.Get("ServerGuidance.Text026");

    /// <summary>
    /// 試用でないときの回数の札。
    /// </summary>
    public static string CountLabel(UsageCount? usage, int fetchCount, string? planLabel) =>
        CountLabel(usage, fetchCount, planLabel, false);

    /// <summary>
    /// プラグイン更新の案内(§18.30.2/§18.30.6)。更新が必要なときと、新しい版が
    /// 出ているときで文を分ける。
    /// </summary>
    public static string? PluginUpdateNotice(DeviceStatus status, string currentVersion, Uri siteUrl)
    {
        var latest = status.LatestPluginVersion;
        // For example, "2.1" becomes "(2.1)"; a missing or empty version gives an empty string, so
        // the format shows nothing extra.
        var latestText = latest is { Length: > 0 } ? "(" + latest + ")" : "";
        // Required is checked first, so when both flags are set only the required wording is
        // returned.
        if (status.PluginUpdateRequired)
        {
            return UiText.Format("ServerGuidance.Text027", currentVersion, latestText);
        }

        // Returns null when no update is required or available.
        return status.PluginUpdateAvailable
            ? UiText.Format("ServerGuidance.Text028", latestText, currentVersion)
            : null;
    }

    /// <summary>
    /// 更新案内の重さ。必要・任意・なしの3段。
    /// </summary>
    public static PluginUpdateLevel PluginUpdateLevelOf(DeviceStatus status)
    {
        // Uses the same precedence as PluginUpdateNotice, so the level and the wording always
        // agree.
        if (status.PluginUpdateRequired)
        {
            return PluginUpdateLevel.Required;
        }
        return status.PluginUpdateAvailable
            ? PluginUpdateLevel.Available
            : PluginUpdateLevel.None;
    }

    public static string Compose(ServerException exception, Uri siteUrl)
    {
        // An exception without a code passes "", so no next step is appended.
        return Compose(
            ServerMessageText.For(exception),
            exception.HasCode ? exception.Code! : "",
            siteUrl);
    }

    public static string Compose(string message, string code, Uri siteUrl)
    {
        // For example, message "X" with code "suspended" gives "X", a newline, and the suspended
        // step with the site URL.
        var step = NextStep(code, siteUrl);
        return step is null ? message : $"{message}\n{step}";
    }

    public static string Compose(ServerException exception, Uri siteUrl, DeviceStatus status, DateTimeOffset now)
    {
        // A monthly-cap exception skips the status-aware upgrade branch and always uses the
        // code-only cap step.
        if (exception.Code == "monthly-cap")
        {
            var upgradeStep = NextStep("monthly-cap", siteUrl);
            var capMessage = ServerMessageText.For(exception);
            // The raw server text is checked, because capMessage may already be translated. When
            // the hint is present, Text029 joins the message, the step and the site URL.
            return HasServerUpgradeHint(exception.Message)
                ? UiText.Format("ServerGuidance.Text029", capMessage, upgradeStep, siteUrl)
                : $"{capMessage}\n{upgradeStep}";
        }

        // All other codes use the status-aware NextStep, so plan-unassigned can name the device.
        return Compose(
            ServerMessageText.For(exception),
            exception.HasCode ? exception.Code! : "",
            siteUrl,
            status,
            now);
    }

    public static string Compose(string message, string code, Uri siteUrl, DeviceStatus status, DateTimeOffset now)
    {
        // Joins the message and step the same way as the code-only overload, but picks the step
        // with the status and time.
        var step = NextStep(code, siteUrl, status, now);
        return step is null ? message : $"{message}\n{step}";
    }
}
