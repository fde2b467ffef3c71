using System.Reflection;

namespace SybeRa.Core;

/// <summary>バージョン入りのウィンドウ名。</summary>
public static class PluginInfo
{
    /// <summary>
    /// Read once; "0.0.0" when the assembly has no version.
    /// </summary>
    public static string Version { get; } =
        typeof(PluginInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>題名の後に全角空白と「v」、バージョンを付ける。</summary>
    public static string WithVersion(string title) => title + "\u3000v" + Version;
}

/// <summary>ウィンドウタイトルの正本。見出しと押下先の文言が食い違わないよう一か所にまとめる。</summary>
public static class WindowTitles
{
    /// <summary>
    /// Built on each read, so the title uses whatever UiText.Get returns then.
    /// </summary>
    public static string Import => PluginInfo.WithVersion(UiText.Get("ServerGuidance.Text001"));
    public static string Login => PluginInfo.WithVersion(UiText.Get("ServerGuidance.Text047"));
}
