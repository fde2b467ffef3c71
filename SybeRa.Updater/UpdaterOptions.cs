using System;

namespace SybeRa.Updater;

/// <summary>
/// バックグラウンド更新に渡す値です。
/// </summary>
public sealed record UpdaterOptions(
    Uri ManifestUrl, string PublicKey, UrlPolicy Policy,
    string VersionsDirectory, string Runtime,
    string EndpointPath,
    string RunningVersion, int MaxRuntimeMajor,
    BodyLayout Layout);
