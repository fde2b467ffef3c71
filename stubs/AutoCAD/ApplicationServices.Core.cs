// Stand-in for AutoCAD: Autodesk.AutoCAD.ApplicationServices.Core, only what the plug-in calls. Not Autodesk's code.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

public static class Application
{
    public static DocumentCollection DocumentManager { get; } = new();

    /// <summary>Raised by the host whenever it waits for the next command.</summary>
    public static event EventHandler? Idle;

    public static event SystemVariableChangedEventHandler? SystemVariableChanged;

    /// <summary>AutoCAD's main window (no window on screen here).</summary>
    public static Windows.Window MainWindow { get; } = new();

    /// <summary>
    ///     The system variables that are not the drawing's, by name, with AutoCAD's defaults. DWGTITLED, TILEMODE,
    ///     CVPORT and CTAB are read from (and written to) the active drawing.
    /// </summary>
    internal static Dictionary<string, object> SystemVariables { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WSCURRENT"] = "Drafting & Annotation",
    };

    public static object GetSystemVariable(string name)
    {
        Database? database = DocumentManager.MdiActiveDocument?.Database;
        switch (name.ToUpperInvariant())
        {
            case "DWGTITLED" when database is not null:
                return (short)(database.Filename.Length > 0 ? 1 : 0);
            case "TILEMODE" when database is not null:
                return (short)(database.TileMode ? 1 : 0);
            case "CVPORT" when database is not null:
                return (short)database.CurrentViewport;
            case "CTAB" when database is not null:
                return database.CurrentLayoutName;
        }

        // Only WSCURRENT and the four drawing variables exist in this stub, so any other name
        // throws here, unlike AutoCAD, which knows hundreds of system variables.
        return SystemVariables.TryGetValue(name, out object? value)
            ? value
            : throw new Runtime.Exception("eInvalidInput: no system variable " + name);
    }

    /// <summary>
    ///     Sets a system variable and raises SystemVariableChanged. TILEMODE switches between the Model tab and the
    ///     last paper layout; CVPORT takes 1 (paper space) or a model viewport of the current layout; a new WSCURRENT
    ///     loads that workspace, which rebuilds the ribbon without the tabs plug-ins added.
    /// </summary>
    public static void SetSystemVariable(string name, object value)
    {
        Database? database = DocumentManager.MdiActiveDocument?.Database;
        string key = name.ToUpperInvariant();
        switch (key)
        {
            case "DWGTITLED":
                throw new Runtime.Exception("eInvalidInput: DWGTITLED is read-only");
            case "TILEMODE" when database is not null:
                database.TileMode = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) != 0;
                break;
            case "CVPORT" when database is not null:
                database.SetCurrentViewport(Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "CTAB" when database is not null:
                database.SwitchLayout(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                break;
            case "WSCURRENT":
                string workspace = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                if (workspace.Length == 0)
                    throw new Runtime.Exception("eInvalidInput: no workspace name");
                SystemVariables[key] = workspace;
                Ribbon.RibbonServices.RibbonPaletteSet?.LoadWorkspace();
                break;
            default:
                // Any other name throws here too, though AutoCAD knows many more.
                if (!SystemVariables.ContainsKey(key))
                    throw new Runtime.Exception("eInvalidInput: no system variable " + name);
                SystemVariables[key] = value;
                break;
        }

        SystemVariableChanged?.Invoke(null!, new SystemVariableChangedEventArgs(key, true));
    }

    /// <summary>A message box; here its text goes to the command line output.</summary>
    public static void ShowAlertDialog(string message) =>
        DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[AutoCAD message] " + message + "\n");

    /// <summary>Takes a WPF window (System.Windows.Window in AutoCAD); this host cannot show one.</summary>
    public static bool? ShowModalWindow(object window) =>
        throw new PlatformNotSupportedException("The AutoCAD stand-in shows no windows.");

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}
