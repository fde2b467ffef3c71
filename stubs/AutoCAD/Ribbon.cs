// Stand-in for AutoCAD: Autodesk.AutoCAD.Ribbon, only what the plug-in calls. Not Autodesk's code.
using Autodesk.Windows;

namespace Autodesk.AutoCAD.Ribbon;

public static class RibbonServices
{
    /// <summary>The palette that holds the ribbon; a full AutoCAD (which this host plays) has one.</summary>
    public static RibbonPaletteSet? RibbonPaletteSet { get; } = new();

    /// <summary>Raised when the palette is made; in this host it is there from the start, so this is never raised.</summary>
    public static event EventHandler? RibbonPaletteSetCreated
    {
        add { }
        remove { }
    }
}

public class RibbonPaletteSet
{
    internal RibbonPaletteSet()
    {
    }

    public RibbonControl? RibbonControl => ComponentManager.Ribbon;

    /// <summary>Raised after a workspace is loaded (WSCURRENT set); the ribbon is rebuilt without plug-in tabs.</summary>
    public event EventHandler? WorkspaceLoaded;

    internal void LoadWorkspace()
    {
        ComponentManager.Ribbon?.Tabs.Clear();
        WorkspaceLoaded?.Invoke(this, EventArgs.Empty);
    }
}
