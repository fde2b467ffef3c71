namespace SybeRa.Updater;

/// <summary>サーバーへの照会の結果。</summary>
public enum UpdateCheckResult
{
    /// <summary>鍵が設定されていない。</summary>
    KeyNotConfigured,
    /// <summary>サーバーに届かなかった。</summary>
    Unreachable,
    /// <summary>サーバーに拒まれた。</summary>
    Rejected,
    /// <summary>新しい版がない。</summary>
    UpToDate,
    /// <summary>取り込み中。</summary>
    Busy,
    /// <summary>新しい版を準備した。</summary>
    Prepared
}

internal enum UpdateCheckpoint
{
    /// <summary>マニフェストを検証したあと。</summary>
    ManifestVerified,
    /// <summary>宛先を受け付けたあと。</summary>
    EndpointAccepted
}

/// <summary>照会先のアドレスの方針。</summary>
public enum UrlPolicy
{
    /// <summary>https だけを許す。</summary>
    Released,
    /// <summary>ループバックでは http も許す。</summary>
    Loopback
}
