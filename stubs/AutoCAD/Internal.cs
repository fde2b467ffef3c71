// Stand-in for AutoCAD: Autodesk.AutoCAD.Internal, only what the plug-in calls. Not Autodesk's code.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Internal;

public delegate void CommandCallback();

public static class Utils
{
    /// <summary>
    ///     Every command the host can run, by global name: the [CommandMethod] ones the host registers when an assembly
    ///     loads, and the ones added here at run time.
    /// </summary>
    internal static readonly Dictionary<string, CommandCallback> Commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds (or replaces) a command that runs <paramref name="func" />.</summary>
    public static void AddCommand(string cmdGroupName, string cmdGlobalName, string cmdLocalName, CommandFlags cmdFlags,
        CommandCallback func) =>
        Commands[cmdGlobalName] = func;

    public static bool IsCommandDefined(string cmdName) => Commands.ContainsKey(cmdName);
}
