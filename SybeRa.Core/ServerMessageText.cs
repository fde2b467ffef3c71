/*
 * Replaces server failure text with localized text, looked up by code through a table of UiText
 * keys. The server's original text is kept when the UI is Japanese or the code is unknown. For
 * pro-feature, the key is chosen by matching the original against each candidate's Japanese text.
 * For monthly-cap, the upgrade hint is added again if the original carried it. Codes and IsKnown
 * expose the table keys for comparison.
 */
namespace SybeRa.Core;

/// <summary>
/// サーバからの失敗の原文を、利用者が読む文に置き換える(§18.29b)。
///
/// なぜ一箇所に集めているか: 原文をそのまま出す経路ごとに置き換えると漏れを呼ぶ。
/// コードが無いか見当がつかない原文は、そのまま見えるよう保つ。
/// </summary>
public static class ServerMessageText
{
    /// <summary>サーバが返しうるコードと、その呼出し。</summary>
    private static readonly IReadOnlyDictionary<string, string> Keys =
        new Dictionary<string, string>
        {
            ["insecure-server"] = "Server.insecure-server",
            ["faces-request-failed"] = "RoofFacesContinuation.Text003",
            ["monthly-cap"] = "Server.monthly-cap",
            ["daily-cap"] = "Server.daily-cap",
            ["geocode-cap"] = "Server.geocode-cap",
            ["suspended"] = "Server.suspended",
            ["trial-ended"] = "Server.trial-ended",
            ["trial-quota-exhausted"] = "Server.trial-quota-exhausted",
            ["payment-failed"] = "Server.payment-failed",
            ["canceled"] = "Server.canceled",
            ["plan-unassigned"] = "Server.plan-unassigned",
            ["seat-limit"] = "Server.seat-limit",
            ["invalid-credentials"] = "Server.invalid-credentials",
            ["email-not-verified"] = "Server.email-not-verified",
            ["no-company"] = "Server.no-company",
            ["too-many-attempts"] = "Server.too-many-attempts",
            ["geocode-upstream"] = "Server.geocode-upstream",
            ["bad-response"] = "Server.bad-response",
            ["error"] = "Server.error",
            ["not-logged-in"] = "ServerGuidance.Text033",
            ["device-token-invalid"] = "ServerGuidance.Text004",
            ["plugin-too-old"] = "ServerGuidance.Text034",
            ["unreachable"] = "ImagerySelection.Text008",
            ["interrupted"] = "ServerGuidance.Text039",
            ["timeout"] = "ServerGuidance.Text040",
            ["faces-job-not-found"] = "RoofFacesContinuation.Text004",
            ["roof-heights-not-allowed"] = "Server.roof-heights-not-allowed",
            ["coast-data-missing"] = "Server.coast-data-missing",
            ["coast-data-invalid"] = "Server.coast-data-invalid",
            ["pro-feature"] = "HazardPdfWindowxaml.Text002",
            ["gsi-elevation-upstream"] = "Server.gsi-elevation-upstream",
            ["gsi-no-photo"] = "Server.gsi-no-photo",
            ["gsi-upstream"] = "Server.gsi-upstream",
            ["gsi-rate-limit"] = "Server.gsi-rate-limit",
            ["gsi-tile-limit"] = "Server.gsi-tile-limit",
            ["id-token-invalid"] = "Server.id-token-invalid",
            ["forbidden"] = "Server.forbidden",
            ["not-found"] = "Server.not-found",
            ["bad-request"] = "Server.bad-request",
            ["request-range"] = "Server.request-range",
            ["key-missing"] = "Server.key-missing",
            ["upstream"] = "Server.upstream",
            ["identity-unavailable"] = "Server.identity-unavailable",
            ["method-not-allowed"] = "Server.method-not-allowed",
            ["busy"] = "Server.busy",
            ["internal-error"] = "Server.internal-error",
            ["invite-pending"] = "Server.invite-pending",
            ["email-in-use"] = "Server.email-in-use",
        };

    /// <summary>テストが、サーバのコードのカタログと照合するための読み取り専用の見え方。</summary>
    public static IEnumerable<string> Codes => Keys.Keys;

    /// <summary>テストが、サーバのコードのカタログと照合するための問い合わせ。</summary>
    public static bool IsKnown(string code) => Keys.ContainsKey(code);

    /// <summary>
    /// 失敗を利用者が読む文にする。コードが無ければ原文のまま。
    /// </summary>
    public static string For(ServerException exception) =>
        !exception.HasCode ? exception.Message : For(exception.Code, exception.Message);

    public static string For(string code, string original)
    {
        // The original text is returned when the UI language is Japanese, or when the code is
        // absent from Keys, including an empty code.
        if (UiText.CurrentLanguage == Language.Japanese
            || !Keys.TryGetValue(code, out var key))
        {
            return original;
        }

        // If no candidate's Japanese text matches, control falls through to the general
        // pro-feature key in Keys.
        if (code == "pro-feature")
        {
            // 同じコードで返る文が複数あるため、日本語の原文と照合して訳を選ぶ。
            foreach (var candidate in new[] { "Server.pro-feature", "Server.ProCoast", "Server.ProPdfBaseMap" })
            {
                if (original == UiText.Get(candidate, Language.Japanese))
                {
                    return UiText.Get(candidate);
                }
            }
        }

        // From here the code is known and the language is not Japanese, so the table's key is
        // translated.
        var message = UiText.Get(key);

        // 原文に上げ方の案内があれば、訳にも添える(§18.66)。
        if (code == "monthly-cap" && ServerGuidance.HasServerUpgradeHint(original))
        {
            // The hint is added after a space, in the current language, matching the hint found in
            // the Japanese original.
            message += $" {UiText.Get("Server.MonthlyUpgrade")}";
        }

        return message;
    }
}
