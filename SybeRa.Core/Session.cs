/*
 * Holds one shared HttpClient, with redirects off and a 125-second timeout, plus a DPAPI token
 * store, and builds ServerClient instances from the current settings. Settings are loaded again on
 * every access, so CreateClient() and IsLoggedIn follow changes. Tokens are resolved through
 * DeviceLogin.ResolveToken from the store, the server URL and the SYBERA_DEVICE_TOKEN environment
 * variable.
 */
using System.Net.Http;

namespace SybeRa.Core;

/// <summary>
/// プラグインの送受信の土台。登録・取得の確認・住所の検索はどれも同じサーバへ行く。
///
/// 設定は変わるため毎回読み直す。
/// </summary>
public static class Session
{
    /// <summary>
    /// プラグインがサーバの応答を待つ時間。
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(125);

    /// <summary>
    /// A single client is shared by every ServerClient. Redirects are not followed automatically.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = RequestTimeout,
    };

    private static readonly IDeviceTokenStore Store = new DpapiDeviceTokenStore();

    public static PluginSettings Settings => PluginSettings.Load();

    /// <summary>利用者の操作に答える送信(ログイン・登録・更新・取得・状態の取得)の場。</summary>
    public static ServerClient CreateClient() => CreateClient(Settings);

    /// <summary>
    /// 設定のサーバへ送る場を作る。
    /// </summary>
    public static ServerClient CreateClient(PluginSettings settings)
    {
        // The URL is captured, so the client's token lookups keep using the server it was built
        // for even if settings change later.
        var serverUrl = settings.ServerUrl;
        return new ServerClient(
            Http,
            serverUrl,
            () => Token(serverUrl),
            null,
            null);
    }

    public static bool IsLoggedIn => Token(Settings.ServerUrl) is not null;

    /// <summary>
    /// 指定したサーバへ保存したログイン。
    /// </summary>
    public static SavedLogin? SavedFor(Uri serverUrl) => DeviceLogin.ForServer(Store, serverUrl);

    public static void Save(string deviceToken, string email, Uri serverUrl) =>
        Store.Save(new SavedLogin(deviceToken, email, serverUrl));

    public static bool Clear() => Store.Clear();

    /// <summary>
    /// The environment variable is read each time a token is needed, not cached.
    /// </summary>
    private static string? Token(Uri serverUrl) =>
        DeviceLogin.ResolveToken(
            Store,
            serverUrl,
            Environment.GetEnvironmentVariable("SYBERA_DEVICE_TOKEN"));
}
