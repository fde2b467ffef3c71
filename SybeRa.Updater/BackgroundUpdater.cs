/*
 * Fetches a signed release manifest, verifies and records it, then downloads, installs and stages
 * the newest suitable package for this runtime. RunAsync gets the manifest and its signature under
 * one time limit and checks them with the public key, using the sequence stored in the endpoint
 * file as the floor. It then writes the manifest through EndpointFile.Accept and stages the
 * package as the pending version in the state file. The final install step holds the
 * versions-directory lock and then the endpoint-file lock. Listed failure types become a result
 * code plus a log line. AcceptBundledManifest applies the same checks to a manifest shipped beside
 * the contents.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SybeRa.Updater;

/// <summary>
/// 起動を邪魔しない経路です。
/// </summary>
public sealed class BackgroundUpdater
{
    private readonly HttpClient _http;
    private readonly UpdaterOptions _options;
    private readonly UpdateLog _log;

    public BackgroundUpdater(HttpClient http, UpdaterOptions options, UpdateLog log)
    {
        _http = http;
        _options = options;
        _log = log;
    }

    /// <summary>
    /// 落として用意した版(次回に試す版)。
    /// </summary>
    public string? PreparedVersion { get; private set; }

    /// <summary>
    /// 一覧を確かめた後と、受け入れた後に呼ばれます。
    /// </summary>
    internal Action<UpdateCheckpoint>? Checkpoint { get; set; }

    /// <summary>
    /// 同梱の一覧の署名を確かめて、受け入れます。
    ///
    /// 戻り値: 受け入れた(true)か。鍵がない・ファイルがない・確かめられない・読めないときは false。
    /// </summary>
    public static bool AcceptBundledManifest(
        string contentsDirectory, string publicKey, string endpointPath, UrlPolicy policy,
        UpdateLog log, TimeSpan? lockWait = null)
    {
        // Without a configured key nothing is read, so no unsigned manifest can be accepted.
        if (!ManifestVerifier.IsKeyConfigured(publicKey)) return false;
        var bundled = Path.Combine(contentsDirectory, UpdateDefaults.BundledManifestFile);
        var sig = Path.Combine(contentsDirectory, UpdateDefaults.BundledSignatureFile);
        if (!File.Exists(bundled) || !File.Exists(sig)) return false;

        try
        {
            // 落としてくる一覧と同じ大きさの決まりを当てます。
            var signature = LimitedFile.Read(sig, 4096, "bundle の中の署名");
            // The sequence currently saved in the endpoint file is passed as the minimum the
            // verifier accepts.
            var manifest = ManifestVerifier.Verify(
                LimitedFile.Read(bundled, 256 * 1024, "bundle の中の一覧"),
                signature, publicKey, EndpointFile.MinimumSequence(endpointPath), policy);
            // The result of Accept is returned as is, but the log line is written whether or not
            // Accept stored the manifest.
            var accepted = EndpointFile.Accept(endpointPath, manifest, lockWait ?? EndpointFile.LockWait);
            log.Write($"bundle の中の一覧(番号 {manifest.Sequence})を確かめました。");
            return accepted;
        }
        catch (UpdateRejectedException e)
        {
            log.Write("bundle の中の一覧を使いません: " + e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is logged, not its message; exceptions of other types
            // propagate to the caller.
            log.Write($"bundle の中の一覧を読めません({e.GetType().Name})。");
        }
        return false;
    }

    /// <summary>
    /// Returns KeyNotConfigured, Rejected, Busy, Unreachable, UpToDate or Prepared; PreparedVersion
    /// is set only on Prepared.
    /// </summary>
    public async Task<UpdateCheckResult> RunAsync(CancellationToken token)
    {
        // 鍵がないときは、一覧を取りに行きません。
        if (!ManifestVerifier.IsKeyConfigured(_options.PublicKey))
        {
            _log.Write("公開鍵が未設定なので、一覧を取りに行きません。");
            return UpdateCheckResult.KeyNotConfigured;
        }

        ReleaseManifest manifest;
        // The linked source ends on either the caller's token or ManifestTimeout, and this single
        // timeout covers both the manifest and signature requests.
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            timeout.CancelAfter(UpdateDefaults.ManifestTimeout);
            try
            {
                var manifestBytes = await GetSmallAsync(_options.ManifestUrl,
                    256 * 1024, timeout.Token).ConfigureAwait(false);
                // The signature address comes from the manifest address, for example
                // .../manifest.json becomes .../manifest.sig.
                var signature = await GetSmallAsync(UpdateDefaults.SignatureUrlFor(_options.ManifestUrl),
                    4096, timeout.Token).ConfigureAwait(false);
                manifest = ManifestVerifier.Verify(manifestBytes, signature,
                    _options.PublicKey, EndpointFile.MinimumSequence(_options.EndpointPath), _options.Policy);
            }
            catch (UpdateRejectedException e)
            {
                _log.Write($"一覧を使いません({UpdateLog.Location(_options.ManifestUrl)}): " + e.Message);
                return UpdateCheckResult.Rejected;
            }
            catch (EndpointUnreadableException e)
            {
                // An unreadable endpoint file gives Busy rather than Rejected, so the next start
                // tries again.
                _log.Write(e.Message + "今回は一覧を使いません。");
                return UpdateCheckResult.Busy;
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
            {
                // 取れないだけです。
                _log.Write($"一覧を取れません({UpdateLog.Location(_options.ManifestUrl)}、{e.GetType().Name})。次の起動でもう一度。");
                return UpdateCheckResult.Unreachable;
            }
        }

        // Fires after verification but before anything is written.
        Checkpoint?.Invoke(UpdateCheckpoint.ManifestVerified);
        try
        {
            // False means a newer manifest was stored first; I/O or access errors on that file
            // also stop the run, as Busy.
            if (!EndpointFile.Accept(_options.EndpointPath, manifest))
            {
                _log.Write($"一覧(番号 {manifest.Sequence})より新しい一覧がもう保存されているので、今回は使いません。");
                return UpdateCheckResult.Rejected;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Write($"サーバの住所のファイルを読み書きできないので、今回は落としません({e.GetType().Name})。");
            return UpdateCheckResult.Busy;
        }

        _log.Write($"一覧(番号 {manifest.Sequence}、最新 {manifest.LatestVersion})を確かめました。");
        Checkpoint?.Invoke(UpdateCheckpoint.EndpointAccepted);

        var latest = manifest.LatestVersion;

        ReleasePackage? package;
        // With a zero wait, a held lock returns at once instead of blocking; the lock is released
        // before the download so it is not held for minutes.
        using (var early = UpdateLock.TryAcquire(_options.VersionsDirectory, TimeSpan.Zero))
        {
            if (early is null)
            {
                _log.Write("ほかの AutoCAD が版のフォルダを書き換え中なので、今回は落としません。");
                return UpdateCheckResult.Busy;
            }
            // Rechecked under the lock because another process may have stored a newer manifest
            // since Accept.
            if (SavedIsNewerOrUnknown(manifest.Sequence))
            {
                _log.Write($"一覧(番号 {manifest.Sequence})より新しい一覧がもう保存されている(か読めない)ので、今回は使いません。");
                return UpdateCheckResult.Rejected;
            }
            if (!NeedsDownload(latest)) return UpdateCheckResult.UpToDate;
            package = manifest.PackageFor(latest, _options.Runtime);
            if (package is null)
            {
                _log.Write($"一覧に版 {latest} の {_options.Runtime} 用がありません。");
                return UpdateCheckResult.Rejected;
            }
        }

        // Version, runtime and process id keep parallel downloads apart, for example version
        // 2.1.0, runtime x64 and process 1234 give ".2.1.0-x64.1234.download".
        var download = Path.Combine(_options.VersionsDirectory, $".{latest}-{_options.Runtime}.{Environment.ProcessId}.download");
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // A separate five-minute limit, independent of the manifest limit.
                timeout.CancelAfter(UpdateDefaults.DownloadTimeout);
                await PackageInstaller.DownloadAsync(_http, package,
                    download, timeout.Token).ConfigureAwait(false);
            }
            // 版のロックと、サーバの住所のファイルの鍵を取ります。
            using var versions = UpdateLock.TryAcquire(_options.VersionsDirectory, EndpointFile.LockWait);
            // This time it waits up to EndpointFile.LockWait instead of giving up at once.
            if (versions is null)
            {
                _log.Write($"ほかの AutoCAD が版のフォルダを書き換え中なので、版 {latest} は今回は用意しません。");
                return UpdateCheckResult.Busy;
            }
            // Taken after the versions lock; both stay held until the end of the try block.
            using var serverPlace = EndpointFile.TryLock(_options.EndpointPath, EndpointFile.LockWait);
            if (serverPlace is null)
            {
                _log.Write($"サーバの住所のファイルの鍵が取れないので、版 {latest} は今回は用意しません。");
                return UpdateCheckResult.Busy;
            }

            // 落とすあいだに新しい一覧が覚えられていたら、止めます。
            if (SavedIsNewerOrUnknown(manifest.Sequence))
            {
                _log.Write($"落とす間に一覧(番号 {manifest.Sequence})より新しい一覧が保存された(か読めない)ので、版 {latest} は用意しません。");
                return UpdateCheckResult.Rejected;
            }
            // Checked again because another process may have installed this or a newer version
            // during the download.
            if (!NeedsDownload(latest)) return UpdateCheckResult.UpToDate;

            var statePath = VersionSelector.StatePath(_options.VersionsDirectory);
            var state = UpdateState.Load(statePath) ?? new UpdateState();
            // Install runs before Pending is set and saved, so if Install throws, the state never
            // names an uninstalled version.
            PackageInstaller.Install(_options.VersionsDirectory, latest, _options.Runtime,
                download, _options.MaxRuntimeMajor, _options.Layout);
            state.For(_options.Runtime).Pending = latest;
            state.Save(statePath);
        }
        catch (UpdateRejectedException e)
        {
            _log.Write($"版 {latest} を使いません: " + e.Message);
            return UpdateCheckResult.Rejected;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // 取れないだけです。
            _log.Write($"版 {latest} を落とせません({e.GetType().Name})。次の起動でもう一度。");
            return UpdateCheckResult.Unreachable;
        }
        finally
        {
            // Runs on every path, including success; File.Delete does nothing when the file is
            // already gone.
            try { File.Delete(download); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        _log.Write($"版 {latest}({_options.Runtime})を次に試す版にしました。");
        PreparedVersion = latest;
        return UpdateCheckResult.Prepared;
    }

    /// <summary>
    /// ほかの AutoCAD がもう新しい一覧を保存しているか、読めなくて見当がつかないか。
    /// </summary>
    private bool SavedIsNewerOrUnknown(long sequence)
    {
        try
        {
            // An unreadable file counts as newer, so the caller backs off rather than guessing.
            return EndpointFile.MinimumSequence(_options.EndpointPath) > sequence;
        }
        catch (EndpointUnreadableException e)
        {
            _log.Write(e.Message);
            return true;
        }
    }

    /// <summary>
    /// たったいま見ている一覧で、落としに行く価値があるか。
    /// </summary>
    private bool NeedsDownload(string latest)
    {
        // State is reloaded on each call so changes by other processes are seen. Example: running
        // 1.2, current 1.3, no pending; latest 1.4 passes, while latest 1.3 fails at the current
        // check.
        var state = UpdateState.Load(VersionSelector.StatePath(_options.VersionsDirectory)) ?? new UpdateState();
        var runtime = state.For(_options.Runtime);
        if (runtime.HasFailed(latest)) return false;
        if (!PluginVersionNumber.IsNewer(latest, _options.RunningVersion)) return false;
        if (runtime.Current is not null && !PluginVersionNumber.IsNewer(latest, runtime.Current)) return false;
        return runtime.Pending is null || PluginVersionNumber.IsNewer(latest, runtime.Pending);
    }

    private async Task<byte[]> GetSmallAsync(Uri url, int maxBytes, CancellationToken token)
    {
        // Reading headers first lets the size be judged before the body is pulled; a non-success
        // status becomes HttpRequestException, which RunAsync reports as Unreachable.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)response.StatusCode}");

        if (response.Content.Headers.ContentLength is { } length && length > maxBytes)
            throw new UpdateRejectedException("一覧の大きさが決まりの外です。");

        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        // The byte count is checked while reading, since the length header may be missing; an
        // oversized body throws UpdateRejectedException, which RunAsync maps to Rejected.
        while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes) throw new UpdateRejectedException("一覧の大きさが決まりの外です。");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
