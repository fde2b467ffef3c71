using System.Diagnostics;
using System.Text.Json.Nodes;
using SybeRa.Core;
using SybeRa.Fetch.Export;
namespace SybeRa.Fetch;

/// <summary>
/// 道具が外の世界に触れるところ(環境変数・時計・ファイル・別の実行・サーバ)。
/// 既定は実物で、試験は init で差し替える。
/// </summary>
public sealed class FetchRuntime
{
    /// <summary>
    /// Tests replace this to set SYBERA_EXPORTS_DIR and SYBERA_FETCH_NO_TASK without touching the
    /// process environment.
    /// </summary>
    public Func<string, string?> EnvironmentValue { get; init; } = Environment.GetEnvironmentVariable;

    /// <summary>この実行ファイルのあるフォルダ。SybeRa.FetchWindow.exe もここに置く。</summary>
    public string ToolDirectory { get; init; } = AppContext.BaseDirectory;

    /// <summary>書き出しの索引 index.json とその鍵のフォルダ。</summary>
    public string IndexDirectory =>
        EnvironmentValue("SYBERA_EXPORTS_DIR") is { Length: > 0 } folder
            ? Path.GetFullPath(folder)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SybeRa", "exports");

    /// <summary>タスクの名前と起動者に使う利用者の識別。Windows 以外では利用者名で代える。</summary>
    public Func<string> UserSid { get; init; } = () => OperatingSystem.IsWindows()
        ? System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("利用者の識別を得られません。")
        : Environment.UserName;

    /// <summary>
    /// Always UTC here; the task XML converts it to local time itself.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>別の実行を終わりまで待ち、終了コードを返す。</summary>
    public Func<ProcessStartInfo, int> RunProcess { get; init; } = Run;

    public Func<string> UserProfileDirectory { get; init; } =
        () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public Func<string, string> ResolveRealPath { get; init; } = ExportLocations.RealPath;

    public Func<IReadOnlyList<string>> OneDriveFolders { get; init; } = ExportLocations.RegistryOneDriveFolders;

    public Func<string, IEnumerable<string>> EnumerateDirectories { get; init; } =
        path => Directory.EnumerateDirectories(path);

    public Action<string> DeleteFile { get; init; } = File.Delete;

    public Action<string, string> MoveDirectory { get; init; } = Directory.Move;

    public Action<string, JsonObject> WriteCase { get; init; } = ExportStore.WriteCase;

    /// <summary>片付けで消す・動かす道は、完全な道でリンクを含まないこと。</summary>
    public Action<string> CheckCleanupPath { get; init; } = path =>
    {
        // A relative path would resolve against the current directory, so it is refused before the
        // link check.
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("片付ける道が完全ではありません。");
        FetchDisk.NoLinks(path);
    };

    /// <summary>索引の鍵を開く。null なら鍵のファイルを排他で開く。</summary>
    public Func<string, FileStream>? OpenIndexLock { get; init; }

    public Action<TimeSpan>? WaitForIndex { get; init; } = Thread.Sleep;

    /// <summary>
    /// At the default 200 ms interval, a 30 second timeout leaves room for about 150 waits.
    /// </summary>
    public TimeSpan IndexLockTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan IndexLockInterval { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>片付けが書き直す説明の書き手。null なら ExportStore.WriteObject。</summary>
    public Action<string, JsonObject>? WriteManifest { get; init; }

    public Func<string, string, ExportFile> DescribeFile { get; init; } = ExportStore.Describe;

    public Func<string, FileAttributes> PathAttributes { get; init; } = File.GetAttributes;

    /// <summary>サーバへ送る場。既定は設定のサーバと保存したログイン(ループバックなら SYBERA_DEVICE_TOKEN)。</summary>
    public Func<ServerClient> CreateClient { get; init; } = Session.CreateClient;

    private static int Run(ProcessStartInfo info)
    {
        // Process.Start returns null when no new process was started, which is reported as an I/O
        // failure.
        using var process = Process.Start(info) ?? throw new IOException("起動できませんでした。");
        // 受け口が詰まって止まらないよう、両方を読み切る。
        var error = info.RedirectStandardError ? process.StandardError.ReadToEndAsync() : Task.FromResult("");
        if (info.RedirectStandardOutput) process.StandardOutput.ReadToEnd();
        // Waits for the error read to finish, so both pipes are drained before WaitForExit and
        // disposal.
        error.GetAwaiter().GetResult();
        process.WaitForExit();
        return process.ExitCode;
    }
}
