/*
 * Works out the plugin's server and site URLs from two small JSON files and one environment
 * variable, and falls back to built-in defaults. Every Load overload ends in the four-argument
 * Load, which calls LoadFile. LoadFile takes a server URL from the endpoint file through
 * LoadEndpoint and then lets settings.json replace it and set the site URL. Both files are read
 * through ReadSmallText, which caps their size, and their URLs are parsed by ReadUrl. A
 * loopback-only override from the environment is applied last, and IO, JSON and access errors
 * leave the defaults in place.
 */
using System.Text;
using System.Text.Json;

namespace SybeRa.Core;

/// <summary>図面側 <c>%AppData%\AerialCAD\settings.json</c> の値。無ければ本番値で動く。</summary>
public sealed record PluginSettings(Uri ServerUrl, Uri SiteUrl)
{
    public const string DefaultServerUrl = "https://api.site.example";
    public const string DefaultSiteUrl = "https://site.example";
    public const string DefaultUserPageUrl = "https://app.site.example";
    public const string LocalUserPageUrl = "http://localhost:5181";

    public Uri UserPageUrl => new(ServerUrl.IsLoopback ? LocalUserPageUrl : DefaultUserPageUrl);

    public const string LocalServerEnvironmentVariable = "SYBERA_LOCAL_SERVER_URL";
    public const string EndpointFileName = "endpoint.json";

    /// <summary>
    /// 65536 is used both as the byte limit on the stream and as the character limit on the decoded
    /// text.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024;

    // When set, the plugin reads endpoint.json from this path instead of the
    // default one.
    public const string EndpointFileEnvironmentVariable = "SYBERA_ENDPOINT_FILE";

    public static string DefaultEndpointPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeRa", EndpointFileName);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeRa", "settings.json");

    /// <summary>
    /// A null settings path means DefaultPath; the endpoint path comes from SYBERA_ENDPOINT_FILE
    /// when it is non-empty, and from DefaultEndpointPath otherwise.
    /// </summary>
    public static PluginSettings Load() =>
        Load(null, Environment.GetEnvironmentVariable(LocalServerEnvironmentVariable),
             Environment.GetEnvironmentVariable(EndpointFileEnvironmentVariable) is { Length: > 0 } overridePath
                 ? overridePath : DefaultEndpointPath);

    /// <summary>
    /// Through the next overload, endpoint.json is looked for in the folder of the settings file,
    /// so C:\x\settings.json pairs with C:\x\endpoint.json.
    /// </summary>
    public static PluginSettings Load(string? path) =>
        Load(path, Environment.GetEnvironmentVariable(LocalServerEnvironmentVariable));

    /// <summary>環境変数はローカルループバックにだけ差し替えられる。</summary>
    public static PluginSettings Load(string? path, string? localServerOverride) =>
        Load(path, localServerOverride,
             Path.Combine(Path.GetDirectoryName(path ?? DefaultPath)!, EndpointFileName));

    public static PluginSettings Load(string? path, string? localServerOverride, string? endpointPath)
    {
        var settings = LoadFile(path, endpointPath);
        if (!Uri.TryCreate(localServerOverride, UriKind.Absolute, out var local) ||
            !local.IsLoopback ||
            !string.IsNullOrEmpty(local.UserInfo) ||
            (local.Scheme != Uri.UriSchemeHttp && local.Scheme != Uri.UriSchemeHttps))
            return settings;

        return settings with { ServerUrl = local };
    }

    private static PluginSettings LoadFile(string? path, string? endpointPath)
    {
        // A valid serverUrl in settings.json below overrides this value, so settings.json wins
        // when both files give one.
        var serverUrl = LoadEndpoint(endpointPath) ?? new Uri(DefaultServerUrl);
        Uri siteUrl = new(DefaultSiteUrl);
        try
        {
            var candidate = path ?? DefaultPath;
            if (!File.Exists(candidate)) return new(serverUrl, siteUrl);
            // A private per-user file may be empty/odd, but an adversarial or
            // runaway config must not grow memory before Deserialize buffers it.
            var json = ReadSmallText(candidate);
            if (json == null) return new(serverUrl, siteUrl);
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return new(serverUrl, siteUrl);
            // Applies the same rule as the endpoint file; siteUrl on the next check only has to be
            // absolute http(s), and user info is not checked for it.
            if (ReadUrl(document.RootElement, "serverUrl") is { } service &&
                string.IsNullOrEmpty(service.UserInfo) &&
                (service.Scheme == Uri.UriSchemeHttps || service.IsLoopback))
                serverUrl = service;
            if (ReadUrl(document.RootElement, "siteUrl") is { } site) siteUrl = site;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Settings are convenience only; a read or parse error keeps the defaults.
        }
        return new(serverUrl, siteUrl);
    }

    // The endpoint must be https, or http only on a loopback host, and carry
    // no user info.
    private static Uri? LoadEndpoint(string? endpointPath)
    {
        try
        {
            // A missing, oversized or non-object file yields null, so the caller uses
            // DefaultServerUrl.
            if (endpointPath == null || !File.Exists(endpointPath) ||
                ReadSmallText(endpointPath) is not { } json) return null;
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            return ReadUrl(document.RootElement, "serverUrl") is { } endpoint &&
                   string.IsNullOrEmpty(endpoint.UserInfo) &&
                   (endpoint.Scheme == Uri.UriSchemeHttps || endpoint.IsLoopback) ?
                endpoint : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // A file longer than MaxFileBytes is rejected as a whole rather than
    // read in part.
    private static string? ReadSmallText(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Rejects on byte length before any decoding, so a large file is never buffered.
        if (stream.Length > MaxFileBytes) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        // One extra slot lets overflow be seen: if the text grew past the length check, count
        // reaches 65537 and the result is null.
        var buffer = new char[MaxFileBytes + 1];
        var count = 0;
        while (count < buffer.Length)
        {
            var read = reader.Read(buffer, count, buffer.Length - count);
            if (read <= 0) break;
            count += read;
        }
        return count > MaxFileBytes ? null : new string(buffer, 0, count);
    }

    // Only absolute http(s) URLs are read; any other scheme is ignored.
    private static Uri? ReadUrl(JsonElement root, string name)
    {
        // Returns null for a missing property, a non-string value, a relative URL or any scheme
        // other than http or https.
        if (!root.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.String ||
            !Uri.TryCreate(element.GetString(), UriKind.Absolute, out var url) ||
            (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            return null;
        return url;
    }
}
