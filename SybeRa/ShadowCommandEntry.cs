namespace SybeRa;

using Autodesk.AutoCAD.Runtime;
using System.Runtime.CompilerServices;

/// <summary>
/// The shadow command as an AutoCAD command that answers one
/// prompt at a time. It is what a command-line requester drives, while the
/// dialog above it gathers the same inputs into one window.
/// </summary>
public sealed class ShadowCommandEntry
{
    /// <summary>
    /// Draw the shadow of the requested buildings and leave the result as a
    /// fixed line a script can take apart.
    /// </summary>
    [CommandMethod("SYBERA",
        "-AERIALSHADOW",
        CommandFlags.Modal)]
    public static void Draw()
    {
        RunCommand();
    }

    /// <summary>
    /// Not inlined, so ShadowCommand is resolved only when RunCommand is compiled, not when Draw
    /// is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunCommand()
    {
        ShadowCommand.Run();
    }
}
