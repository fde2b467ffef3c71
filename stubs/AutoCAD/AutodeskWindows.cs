// Stand-in for AutoCAD: Autodesk.Windows (AdWindows, the ribbon object model), only what the plug-in calls. Not
// Autodesk's code. Nothing is drawn: the ribbon holds the tabs, panels and buttons added to it, and a button is
// "clicked" by running its CommandHandler with its CommandParameter, as the ribbon does.
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows;

public static class ComponentManager
{
    /// <summary>The ribbon of a full AutoCAD; this host plays one, so it is there from the start.</summary>
    public static RibbonControl? Ribbon { get; } = new();

    /// <summary>Raised as the ribbon initializes one of its items; this ribbon is ready from the start, so never.</summary>
    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized
    {
        add { }
        remove { }
    }
}

public class RibbonItemEventArgs : EventArgs
{
    public RibbonItemEventArgs(RibbonItem item) => Item = item;

    public RibbonItem Item { get; }
}

public sealed class RibbonTabCollection : ObservableCollection<RibbonTab>
{
}

public sealed class RibbonPanelCollection : ObservableCollection<RibbonPanel>
{
}

public sealed class RibbonItemCollection : ObservableCollection<RibbonItem>
{
}

public class RibbonControl
{
    public RibbonTabCollection Tabs { get; } = new();
}

public class RibbonTab
{
    public string? Id { get; set; }

    public string? Title { get; set; }

    public string? Name { get; set; }

    public bool IsActive { get; set; }

    public bool IsVisible { get; set; } = true;

    public RibbonPanelCollection Panels { get; } = new();
}

public class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }

    public bool IsVisible { get; set; } = true;
}

public class RibbonPanelSource
{
    public string? Id { get; set; }

    public string? Title { get; set; }

    public string? Name { get; set; }

    public RibbonItemCollection Items { get; } = new();
}

public enum RibbonItemSize
{
    Standard = 0,
    Large = 1,
}

/// <summary>An item of a panel. Images are WPF ImageSources in AutoCAD; here any object is kept as given.</summary>
public class RibbonItem
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Text { get; set; }

    public string? Description { get; set; }

    public object? ToolTip { get; set; }

    public bool ShowText { get; set; } = true;

    public bool ShowImage { get; set; } = true;

    public object? Image { get; set; }

    public object? LargeImage { get; set; }

    public RibbonItemSize Size { get; set; }

    public bool IsEnabled { get; set; } = true;

    public bool IsVisible { get; set; } = true;

    public object? Tag { get; set; }
}

public class RibbonCommandItem : RibbonItem
{
    /// <summary>Runs when the item is clicked, with <see cref="CommandParameter" />.</summary>
    public ICommand? CommandHandler { get; set; }

    public object? CommandParameter { get; set; }
}

public class RibbonButton : RibbonCommandItem
{
}

public class RibbonRowPanel : RibbonItem
{
    public RibbonItemCollection Items { get; } = new();
}

public class RibbonRowBreak : RibbonItem
{
}
