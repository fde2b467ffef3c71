namespace SybeRa;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

/// <summary>
/// Registers <c>-AERIALSHADOW</c> through Utils.AddCommand on the
/// first idle moment with a quiet document. The registered callback runs
/// the same headless shadow command.
/// </summary>
internal static class ShadowCommandRegistration
{
    private static bool _started;
    private static bool _registered;
    private static bool _logged;
    private static int _failures;

    /// <summary>
    /// How many failed idle attempts are made before registration gives up.
    /// </summary>
    private const int MaxRegisterFailures = 20;

    /// <summary>
    /// The static field keeps the delegate handed to AddCommand referenced for the whole process.
    /// </summary>
    private static readonly CommandCallback Callback =
        new CommandCallback(ShadowCommand.Run);

    /// <summary>
    /// Register the command once, on the first idle moment after startup.
    /// </summary>
    internal static void StartOnIdle()
    {
        // _started stays true after registration gives up, so a later call never restarts the
        // attempts.
        if (_started || _registered)
        {
            return;
        }

        _started = true;
        Application.Idle += RegisterOnIdle;
    }

    private static void RegisterOnIdle(object? sender, EventArgs e)
    {
        if (_registered)
        {
            Application.Idle -= RegisterOnIdle;
            return;
        }

        try
        {
            Document? document = Application.DocumentManager.MdiActiveDocument;
            // A missing or busy document just waits for the next idle and is not counted as a
            // failure.
            if (document is null || !document.Editor.IsQuiescent)
            {
                return;
            }

            // If the command is already defined, for example through its CommandMethod attribute,
            // no second one is added, but registration still counts as done.
            if (!Utils.IsCommandDefined("-AERIALSHADOW"))
            {
                Utils.AddCommand(
                    "SYBERA",
                    "-AERIALSHADOW",
                    "-AERIALSHADOW",
                    CommandFlags.Modal,
                    Callback);
            }

            _registered = true;
            Application.Idle -= RegisterOnIdle;
        }
        catch (System.Exception)
        {
            // Twenty failures are allowed. The first logs a retry note, the twentieth unhooks the
            // handler and logs that it gave up, and the ones between are silent.
            if (++_failures >= MaxRegisterFailures)
            {
                Application.Idle -= RegisterOnIdle;
                ShadowCommands.WriteLog(
                    "画面なしの影の命令を登録できなかったため、再試行をやめました。");
            }
            else if (!_logged)
            {
                _logged = true;
                ShadowCommands.WriteLog(
                    "画面なしの影の命令をまだ登録できません。次の待機時に再試行します。");
            }
        }
    }
}
