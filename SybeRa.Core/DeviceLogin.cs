/*
 * Decides which token a client sends to a server, and checks the device name typed at login.
 * ResolveToken prefers an environment value for loopback servers. Otherwise it uses the stored
 * login, but only when that login was saved for the same server. DeviceNameInput returns an error
 * text, or null when the name is acceptable.
 */
using System.Text;

namespace SybeRa.Core;

/// <summary>
/// ログイン情報を読む入口を 1 か所にまとめる(ADR-0022)。
/// </summary>
public static class DeviceLogin
{
    // 接続先がループバックのときだけ使う、トークンを渡す環境変数
    public const string TokenEnvironmentVariable = "SYBERA_DEVICE_TOKEN";

    /// <summary>送るトークンを決める。接続先がループバックの場合のみ環境変数を使う</summary>
    public static string? ResolveToken(IDeviceTokenStore store, Uri serverUrl, string? environmentValue)
    {
        // A blank or whitespace-only environment value is ignored, so even on loopback the stored
        // login is used.
        if (serverUrl.IsLoopback && !string.IsNullOrWhiteSpace(environmentValue))
            return environmentValue.Trim();
        return ForServer(store, serverUrl)?.Token;
    }

    /// <summary>保存済みのログイン先が接続先と一致するときだけ返す</summary>
    public static SavedLogin? ForServer(IDeviceTokenStore store, Uri serverUrl)
    {
        var saved = store.Load();
        return saved is not null && SameServer(saved.ServerUrl, serverUrl) ? saved : null;
    }

    /// <summary>
    /// Compares only the part up to the authority, case-insensitively, and ignores paths, so a
    /// token saved for one host or port is not sent to another.
    /// </summary>
    static bool SameServer(Uri a, Uri b)
        => string.Equals(a.GetLeftPart(UriPartial.Authority), b.GetLeftPart(UriPartial.Authority),
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// ログイン画面が入力した PC 名の値検査
/// </summary>
public static class DeviceNameInput
{
    /// <summary>
    /// 制御文字を含まない入力だけを受け付ける(ADR-0022)。
    /// 空白を除いて空の値と、長すぎる値も失敗にする。
    /// 長さは空白除去後の値で判定する
    /// </summary>
    public static string? Error(string value)
    {
        // Control characters are checked before trimming, so a newline anywhere, even at the end,
        // is rejected rather than trimmed away.
        foreach (var rune in value.EnumerateRunes())
        {
            if (Rune.IsControl(rune))
                return UiText.Get("DeviceNameInput.Text001");
        }
        // Length counts Unicode scalar values, not UTF-16 units, so a character outside the BMP
        // counts as one toward the 100 limit.
        var trimmedRunes = 0;
        foreach (var rune in value.Trim().EnumerateRunes())
            trimmedRunes++;
        if (trimmedRunes == 0)
            return UiText.Get("DeviceNameInput.Text002");
        if (trimmedRunes > 100)
            return UiText.Get("DeviceNameInput.Text003");
        return null;
    }
}
