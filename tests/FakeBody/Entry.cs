namespace SybeRa;

/// <summary>The five entry methods the loader binds (SybeRa.Updater.BodyEntry), with nothing behind them.</summary>
public static class Entry
{
    public static void Attach(Func<string?> takeUpdateNotice) { }
    public static void Aerial() { }
    public static void AerialCommandLine() { }
    public static void Login() { }
    public static void Dump() { }
}
