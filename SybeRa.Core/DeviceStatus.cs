/*
 * Reads the server's JSON answer into the PC status record. Parse needs an object with a boolean
 * canFetch and integer usageUsed and usageLimit, and throws ServerException when any of them is
 * missing. Every other field is optional. Absent identity texts become "", unreadable flags become
 * false, and missing optional values stay null. The record keeps PlanReported and PlanLimitsActive
 * so that UsesPlanLimits can tell three cases apart: a server decision, a reported plan, and no
 * report at all.
 */
using System.Globalization;
using System.Text.Json;

namespace SybeRa.Core;

/// <summary>どの会社で、いま何を送っているかを PC 側で知るための状態です。</summary>
public sealed record DeviceStatus(
    string DeviceId, string DeviceName, string UserEmail,
    string CompanyName, string CompanyStatus,
    bool CanFetch, string? DenyCode, string? DenyMessage,
    string UsageMonth, UsageCount Usage,
    DateTimeOffset? TrialEndsAt,
    string? LatestPluginVersion = null, bool PluginUpdateAvailable = false, bool PluginUpdateRequired = false,
    UsageCount? CompanyUsage = null,
    DevicePlan? Plan = null, bool PlanReported = false, bool? PlanLimitsActive = null,
    bool RoofHeights = false,
    bool FetchExport = false)
{
    /// <summary>サーバの応答から PC の状態を読みます。必要な値が欠けていれば <see cref="ServerException"/> を投げます。</summary>
    public static DeviceStatus Parse(JsonElement root)
    {
        // Fails on a non-object root, a canFetch that is not a JSON boolean, or usage counts that
        // are absent, non-numeric, fractional or outside Int32, such as 3.5 or "3"; TryReadInt
        // never treats these as zero.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("canFetch", out var canFetch)
            || canFetch.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !TryReadInt(root, "usageUsed", out var used)
            || !TryReadInt(root, "usageLimit", out var limit))
        {
            throw new ServerException("サーバの応答を読めませんでした(PC の状態)。", "bad-response", 0, false);
        }

        // ReadText returns null for absent or non-string values; identity fields are turned into
        // "" when the record is built, while denyCode and denyMessage stay null.
        var deviceId = ReadText(root, "deviceId");
        var deviceName = ReadText(root, "deviceName");
        var userEmail = ReadText(root, "userEmail");
        var companyName = ReadText(root, "companyName");
        var companyStatus = ReadText(root, "companyStatus");
        var denyCode = ReadText(root, "denyCode");
        var denyMessage = ReadText(root, "denyMessage");
        var usageMonth = ReadText(root, "usageMonth");
        var usage = new UsageCount(used, limit);

        DateTimeOffset? trialEndsAt = null;
        // A missing or unparseable trial date leaves TrialEndsAt null; a timestamp without an
        // offset is read as UTC because of AssumeUniversal.
        if (ReadText(root, "trialEndsAt") is { } trialText
            && DateTimeOffset.TryParse(trialText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            trialEndsAt = parsed;
        }

        var latestPluginVersion = ReadText(root, "latestPluginVersion");
        // ReadBool is true only for JSON true, so false, null, the string "true" or a missing key
        // all give false.
        var pluginUpdateAvailable = ReadBool(root, "pluginUpdateAvailable");
        var pluginUpdateRequired = ReadBool(root, "pluginUpdateRequired");

        UsageCount? companyUsage = null;
        // Company usage is set only when both counts are valid integers; either one alone leaves
        // CompanyUsage null.
        if (TryReadInt(root, "companyUsageUsed", out var companyUsed)
            && TryReadInt(root, "companyUsageLimit", out var companyLimit))
        {
            companyUsage = new UsageCount(companyUsed, companyLimit);
        }

        // planReported lets callers tell "server reported no plan" apart from "server said nothing
        // about the plan".
        var plan = ReadPlan(root, out var planReported);
        // Stays null unless the server sends a JSON boolean, which lets UsesPlanLimits fall back
        // to the plan and trial rule.
        var planLimitsActive = root.TryGetProperty("planLimitsActive", out var limitsActive)
            && limitsActive.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? limitsActive.GetBoolean() : (bool?)null;

        // Feature flags live in a nested "features" object; if it is absent or not an object, both
        // flags are false.
        var roofHeights = root.TryGetProperty("features", out var roofFeatures)
            && roofFeatures.ValueKind == JsonValueKind.Object
            && ReadBool(roofFeatures, "roofHeights");
        var fetchExport = root.TryGetProperty("features", out var exportFeatures)
            && exportFeatures.ValueKind == JsonValueKind.Object
            && ReadBool(exportFeatures, "fetchExport");

        return new DeviceStatus(deviceId ?? "", deviceName ?? "", userEmail ?? "", companyName ?? "", companyStatus ?? "",
            canFetch.GetBoolean(), denyCode, denyMessage, usageMonth ?? "", usage, trialEndsAt,
            latestPluginVersion, pluginUpdateAvailable, pluginUpdateRequired, companyUsage,
            plan, planReported, planLimitsActive, roofHeights, fetchExport);
    }

    /// <summary>プランを読みます。無い・読めないときは未報告、null のときは報告済みでプランなし。</summary>
    private static DevicePlan? ReadPlan(JsonElement root, out bool reported)
    {
        // Traced cases: key absent gives null and unreported; "plan": null gives null and
        // reported; an object with non-empty string id and name gives a plan and reported;
        // anything else, such as an array or an empty id, gives null and unreported.
        reported = false;
        if (!root.TryGetProperty("plan", out var p))
        {
            return null;
        }
        if (p.ValueKind == JsonValueKind.Null)
        {
            reported = true;
            return null;
        }
        if (p.ValueKind != JsonValueKind.Object
            || ReadText(p, "id") is not { Length: > 0 } id
            || ReadText(p, "name") is not { Length: > 0 } name)
        {
            return null;
        }
        reported = true;
        return new DevicePlan(id, name);
    }

    private static bool ReadBool(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string? ReadText(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>数が届いていないときは false を返します。0 に見立てません。</summary>
    private static bool TryReadInt(JsonElement root, string name, out int result)
    {
        // TryGetInt32 fails for fractional or out-of-range numbers, and result is reset so callers
        // never see a partial value.
        result = 0;
        return root.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out result);
    }

    /// <summary>当月の送信数が上限に達したかどうか。</summary>
    public bool MonthlyCapReached => Usage.Used >= Usage.Limit;

    /// <summary>プランの上限を使うかどうか。</summary>
    /// <remarks>
    /// サーバの指定があればそれに従います。無ければ、プランが報告済みで試用期限を
    /// <paramref name="now"/> が過ぎているときだけ使います。
    /// </remarks>
    public bool UsesPlanLimits(DateTimeOffset now)
        => PlanLimitsActive ?? (PlanReported && TrialEndsAt is { } until && now > until);
}
