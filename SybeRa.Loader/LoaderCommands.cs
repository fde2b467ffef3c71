/*
 * Registers four modal commands in the SYBERA group. Each passes its BodyHost delegate to Run,
 * which reads the property at call time, so commands only work after activation.
 */
using Autodesk.AutoCAD.Runtime;

namespace SybeRa.Loader;

public sealed class LoaderCommands
{
    public const string CommandGroup = "SYBERA";

    [CommandMethod(CommandGroup, "AERIAL", CommandFlags.Modal)]
    public void Aerial() => BodyHost.Run(BodyHost.Aerial);

    [CommandMethod(CommandGroup, "-AERIAL", CommandFlags.Modal)]
    public void AerialCommandLine() => BodyHost.Run(BodyHost.AerialCommandLine);

    [CommandMethod(CommandGroup, "AERIALLOGIN", CommandFlags.Modal)]
    public void Login() => BodyHost.Run(BodyHost.Login);

    [CommandMethod(CommandGroup, "AERIALDUMP", CommandFlags.Modal)]
    public void Dump() => BodyHost.Run(BodyHost.Dump);
}
