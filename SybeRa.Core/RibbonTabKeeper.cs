/*
 * Adds the planned tab only when the host is ready and has no tab with that id, reporting which
 * case applied. Any exception becomes a Failed result, and its type name is kept in LastError.
 */
namespace SybeRa.Core;

public sealed class RibbonTabKeeper
{
    private readonly IRibbonHost _host;
    private readonly RibbonTabPlan _plan;
    public RibbonTabKeeper(IRibbonHost host, RibbonTabPlan plan)
    {
        _host = host;
        _plan = plan;
    }

    /// <summary>最後一個 <see cref="RibbonEnsureResult.Failed"/> 的例外類別名稱。</summary>
    public string? LastError { get; private set; }

    public RibbonEnsureResult Ensure()
    {
        try
        {
            if (!_host.IsReady) return RibbonEnsureResult.NoRibbon;
            if (_host.HasTab(_plan.TabId)) return RibbonEnsureResult.AlreadyThere;
            _host.AddTab(_plan);
            return RibbonEnsureResult.Added;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name;
            return RibbonEnsureResult.Failed;
        }
    }

    /// <summary>
    /// Returns false only for the process name accoreconsole, compared case-insensitively; every
    /// other name counts as having a ribbon.
    /// </summary>
    public static bool HasRibbonHost(string processName)
        => !string.Equals(processName, "accoreconsole", StringComparison.OrdinalIgnoreCase);
}
