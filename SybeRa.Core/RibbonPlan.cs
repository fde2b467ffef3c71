/*
 * Describes the SybeRa ribbon tab as plain data, with one panel of four large buttons. Three
 * buttons send a command macro to the command line, and the user-page button carries only an
 * action, with no command or macro. Labels and tooltips come from UiText lookups, and each tooltip
 * is formatted with a brand-and-version tag so the running version shows on hover. Current feeds
 * the plugin's version into Build.
 */
namespace SybeRa.Core;

/// <summary>
/// One button's description; CommandName and Macro are null when Action is not Command, as with the
/// user-page button.
/// </summary>
public sealed record RibbonButtonPlan(
    string Id,
    string Label,
    RibbonIcon Icon,
    bool Large,
    RibbonAction Action,
    string? CommandName,
    string? Macro,
    string ToolTip);

public sealed record RibbonTabPlan(
    string TabId,
    string Title,
    string PanelTitle,
    IReadOnlyList<RibbonButtonPlan> Buttons)
{
    /// <summary>
    /// Build puts this id in TabId, and RibbonTabKeeper checks whether the tab exists by the plan's
    /// TabId.
    /// </summary>
    public const string MainTabId = "SYBERA_TAB";

    /// <summary>
    /// 點按鈕時往指令列送的字串。開頭那兩個 <c>^C</c> 取消正在跑的指令、
    /// 回到乾淨的提示符，底下呼叫的是 SybeRa 自註冊的指令。
    /// </summary>
    public static string CommandMacro(string commandName) => "\u0003\u0003_" + commandName + " ";

    public static RibbonTabPlan Build(string version)
    {
        // For version "1.2" this is the brand text followed by " v1.2", and every tooltip below
        // receives the same tag.
        var versionTag = UiText.Get("Brand.SybeRa") + " v" + version;
        return new RibbonTabPlan(
            TabId: MainTabId,
            Title: UiText.Get("Brand.SybeRa"),
            PanelTitle: UiText.Get("ShadowDrawingHost.Text001"),
            Buttons: new[]
            {
                new RibbonButtonPlan(
                    Id: "SYBERA_PASTE",
                    Label: UiText.Get("RibbonPlan.Text001"),
                    Icon: RibbonIcon.Paste,
                    Large: true,
                    Action: RibbonAction.Command,
                    CommandName: "AERIAL",
                    Macro: CommandMacro("AERIAL"),
                    ToolTip: UiText.Format("RibbonPlan.Text002", versionTag)),
                new RibbonButtonPlan(
                    Id: "SYBERA_SHADOW",
                    Label: UiText.Get("ShadowWindowxaml.Text009"),
                    Icon: RibbonIcon.Shadow,
                    Large: true,
                    Action: RibbonAction.Command,
                    CommandName: "AERIALSHADOW",
                    Macro: CommandMacro("AERIALSHADOW"),
                    ToolTip: UiText.Format("RibbonPlan.Text003", versionTag)),
                new RibbonButtonPlan(
                    Id: "SYBERA_LOGIN",
                    Label: UiText.Get("RibbonPlan.Text004"),
                    Icon: RibbonIcon.Login,
                    Large: true,
                    Action: RibbonAction.Command,
                    CommandName: "AERIALLOGIN",
                    Macro: CommandMacro("AERIALLOGIN"),
                    ToolTip: UiText.Format("RibbonPlan.Text005", versionTag)),
                new RibbonButtonPlan(
                    Id: "SYBERA_USERPAGE",
                    Label: UiText.Get("RibbonPlan.Text006"),
                    Icon: RibbonIcon.UserPage,
                    Large: true,
                    Action: RibbonAction.OpenUserPage,
                    CommandName: null,
                    Macro: null,
                    ToolTip: UiText.Format("RibbonPlan.Text007", versionTag)),
            });
    }

    /// <summary>用目前 <see cref="PluginInfo.Version"/> 算好的那一份。</summary>
    public static RibbonTabPlan Current() => Build(PluginInfo.Version);
}
