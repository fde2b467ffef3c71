/*
 * Holds update constants and derives a signature address from a manifest address.
 */
using System;

namespace SybeRa.Updater;

public static class UpdateDefaults
{
    public const string ManifestUrl = "https://updates.example/releases/manifest.json";

    public const string ManifestUrlEnvironmentVariable = "SYBERA_UPDATE_MANIFEST_URL";

    /// <summary>
    /// 一緒に配る一覧と署名のファイル名です。
    /// </summary>
    public const string BundledManifestFile = "manifest.json";
    public const string BundledSignatureFile = "manifest.sig";

    /// <summary>
    /// 署名ファイルの場所は、一覧の場所から決めます。
    /// </summary>
    public static Uri SignatureUrlFor(Uri manifestUrl)
    {
        // Query and fragment are dropped. The extension is replaced only when the last dot follows
        // the last slash: /releases/manifest.json gives /releases/manifest.sig, while
        // /v1.2/manifest gives /v1.2/manifest.sig.
        var builder = new UriBuilder(manifestUrl) { Query = "", Fragment = "" };
        var path = builder.Path;
        var slash = path.LastIndexOf('/');
        var dot = path.LastIndexOf('.');
        builder.Path = (dot > slash ? path[..dot] : path) + ".sig";
        return builder.Uri;
    }

    /// <summary>全体の制限時間です。よそのサイトが無言で待たせても帰ります。</summary>
    public static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);
}
