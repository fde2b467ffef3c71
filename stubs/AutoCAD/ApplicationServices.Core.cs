// Stand-in for AutoCAD: Autodesk.AutoCAD.ApplicationServices.Core, only what the plug-in calls. Not Autodesk's code.
namespace Autodesk.AutoCAD.ApplicationServices.Core;

public static class Application
{
    public static DocumentCollection DocumentManager { get; } = new();

    /// <summary>Raised by the host whenever it waits for the next command.</summary>
    public static event EventHandler? Idle;

    /// <summary>The system variables the host has set (DWGTITLED, ...), by name.</summary>
    internal static Dictionary<string, object> SystemVariables { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static object GetSystemVariable(string name) =>
        SystemVariables.TryGetValue(name, out object? value)
            ? value
            : throw new Runtime.Exception("eInvalidInput: no system variable " + name);

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}
