namespace SybeRa.Core;


/// <summary>
/// Members are numbered by order, so inserting one shifts every later value.
/// </summary>
public enum RibbonIcon { Paste, Login, UserPage, Shadow }

/// <summary>
/// How a button starts its commands.
/// </summary>
public enum RibbonAction { Command, OpenUserPage }

public interface IRibbonHost
{
    bool IsReady { get; }
    bool HasTab(string tabId);
    void AddTab(RibbonTabPlan plan);
}
