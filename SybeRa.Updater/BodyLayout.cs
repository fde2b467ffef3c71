namespace SybeRa.Updater;

/// <summary>
/// 版のフォルダの中で、本体がどのファイルのどの型から始まるかです。
/// </summary>
public sealed record BodyLayout(string MainFile, string EntryType)
{
    /// <summary>いまのバンドルの形: SybeRa.dll の SybeRa.Entry。</summary>
    public static BodyLayout Default { get; } = new("SybeRa.dll", "SybeRa.Entry");
}
