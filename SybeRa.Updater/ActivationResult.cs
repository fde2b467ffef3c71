namespace SybeRa.Updater;

/// <summary>版を読み込んだ結果。</summary>
public enum ActivationResult
{
    /// <summary>読み込めた。</summary>
    Loaded = 0,
    /// <summary>版そのものが壊れている。</summary>
    Broken = 1,
    /// <summary>版の外側に原因があり、版を変えても直らない。</summary>
    Blocked = 2,
    /// <summary>一時的に読めない。</summary>
    Unavailable = 3
}
