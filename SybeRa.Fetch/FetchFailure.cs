namespace SybeRa.Fetch;

/// <summary>利用者に返す失敗。終了コード・応答のコード・文の鍵を持つ。</summary>
public sealed class FetchFailure : Exception
{
    public int ExitCode { get; }
    public string Code { get; }
    public string MessageKey { get; }

    /// <summary>
    /// The code is also the exception message, so a logged failure shows it even without the
    /// message key.
    /// </summary>
    public FetchFailure(int exitCode, string code, string messageKey) : base(code)
    {
        ExitCode = exitCode;
        Code = code;
        MessageKey = messageKey;
    }
}
