using System.IO.Compression;
using System.Security.Cryptography;

namespace SybeRa.Updater;

/// <summary>
/// 一覧に載った包み(zip)を落とし、版のフォルダ <c>versions/{版}/{runtime}</c> として置く。
/// 開いて調べ終えた包みは、いったん <c>.{版}-{runtime}.ready</c> に置いてから所定の場所へ移す。
/// 移す前に止まったら、次の起動の <see cref="RecoverPrepared"/> が移し終える。
/// </summary>
public static class PackageInstaller
{
    /// <summary>包みを <paramref name="path"/> に落とす。大きさと SHA-256 が一覧と合わなければ拒む。</summary>
    public static async Task DownloadAsync(HttpClient http, ReleasePackage package, string path, CancellationToken token)
    {
        // Headers-only completion streams the body instead of buffering it, so the size limit
        // below can stop an oversized download early.
        using var response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
        }

        // An announced length is checked up front; with no Content-Length header the loop's count
        // is the only check.
        if (response.Content.Headers.ContentLength is { } length && length != package.Size)
        {
            throw new UpdateRejectedException("包みの大きさが一覧と合いません。");
        }

        // Hashing as the bytes are written means the file is never read back.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var chunk = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The limit is checked before these bytes are hashed or written, so the file never
                // grows past the listed size.
                if (total > package.Size)
                {
                    throw new UpdateRejectedException("包みが一覧の大きさより大きいです。");
                }

                hash.AppendData(chunk, 0, read);
                await target.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
            }

            // This catches a body that ends early.
            if (total != package.Size)
            {
                throw new UpdateRejectedException("包みが一覧の大きさより小さいです。");
            }
        }

        // Manifest hashes are lowercased when parsed, so lowercase hex compares exactly.
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != package.Sha256)
        {
            throw new UpdateRejectedException("包みの SHA-256 が一覧と合いません。");
        }
    }

    /// <summary>
    /// 落とした包みを開いて調べ、版のフォルダとして置く。版のロックを持って呼ぶ。
    /// 調べて使えない包みは拒み(<see cref="UpdateRejectedException"/>)、何も置かない。
    /// </summary>
    public static void Install(string versionsDirectory, string version, string runtime, string downloadPath,
        int maxRuntimeMajor, BodyLayout layout)
    {
        // The process id keeps two processes installing the same version from sharing a staging
        // folder. The ".extract" ending is never picked up by RecoverPrepared.
        var staging = Path.Combine(versionsDirectory, $".{version}-{runtime}.{Environment.ProcessId}.extract");
        try
        {
            // This is a leftover from an earlier run that had the same process id.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }

            try
            {
                ZipFile.ExtractToDirectory(downloadPath, staging);
            }
            catch (InvalidDataException)
            {
                throw new UpdateRejectedException("包みを zip として開けません。");
            }

            // Inspection runs in staging, so a refused package never becomes a .ready folder.
            if (BodyInspector.Inspect(staging, version, maxRuntimeMajor, layout) is { } problem)
            {
                throw new UpdateRejectedException(problem.Reason ?? problem.Result.ToString());
            }

            var ready = ReadyFolder(versionsDirectory, version, runtime);
            if (Directory.Exists(ready))
            {
                Directory.Delete(ready, recursive: true);
            }

            // Staging and ready both sit under versionsDirectory, so this is a rename: the ready
            // folder appears whole or not at all.
            Directory.Move(staging, ready);
            MoveIntoPlace(versionsDirectory, version, runtime, ready);
        }
        finally
        {
            // After a successful move, staging no longer exists. Delete errors are swallowed so
            // they do not hide the exception already in flight.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// 前の起動が置き終えなかった <c>.{版}-{runtime}.ready</c> を所定の場所へ移す。版のロックを持って呼ぶ。
    /// 調べて壊れている準備は消す。移せないものは次の起動に回す。
    /// </summary>
    public static void RecoverPrepared(string versionsDirectory, string runtime,
        Func<string, string, ActivationOutcome>? inspect, UpdateLog? log)
    {
        if (!Directory.Exists(versionsDirectory))
        {
            return;
        }

        var suffix = "-" + runtime + ".ready";
        // For net10 the pattern is ".*-net10.ready".
        foreach (var ready in Directory.EnumerateDirectories(versionsDirectory, ".*" + suffix))
        {
            // ".1.2.0-net10.ready" gives "1.2.0"; the leading dot and the suffix are cut off.
            var version = Path.GetFileName(ready)[1..^suffix.Length];
            try
            {
                // A name that is not a valid version, including an empty one, can never become a
                // version folder, so it is removed.
                if (!PluginVersionNumber.IsValid(version))
                {
                    Directory.Delete(ready, recursive: true);
                    continue;
                }

                // With no inspector the folder is moved unchecked; a null outcome means it is
                // usable.
                var outcome = inspect?.Invoke(version, ready);
                if (outcome is not null && outcome.Result == ActivationResult.Broken)
                {
                    log?.Write($"準備してあった版 {version}({runtime})は使えないので消します: {outcome.Reason}");
                    Directory.Delete(ready, recursive: true);
                    continue;
                }

                // Any other outcome keeps the folder for a later start.
                if (outcome is not null)
                {
                    log?.Write($"準備してあった版 {version}({runtime})はいまは置けません: {outcome.Reason}");
                    continue;
                }

                MoveIntoPlace(versionsDirectory, version, runtime, ready);
                log?.Write($"準備してあった版 {version}({runtime})を置き終えました。");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log?.Write($"準備してあった版 {version}({runtime})を置けません({ex.GetType().Name})。次の起動でもう一度。");
            }
        }
    }

    private static string ReadyFolder(string versionsDirectory, string version, string runtime) =>
        Path.Combine(versionsDirectory, $".{version}-{runtime}.ready");

    /// <summary>準備の済んだフォルダを版のフォルダにする。同じ版の古いフォルダは、使われていなければ置きかえる。</summary>
    private static void MoveIntoPlace(string versionsDirectory, string version, string runtime, string ready)
    {
        var target = VersionSelector.FolderFor(versionsDirectory, version, runtime);
        // If another AutoCAD still uses the old folder, the ready folder stays, and
        // RecoverPrepared retries on a later start.
        if (!VersionFolder.DeleteIfUnused(target))
        {
            throw new IOException($"版 {version}({runtime})のフォルダはほかの AutoCAD が使っています。");
        }

        // Directory.Move does not create a missing parent, so the version folder is made first.
        Directory.CreateDirectory(Path.Combine(versionsDirectory, version));
        Directory.Move(ready, target);
    }
}
