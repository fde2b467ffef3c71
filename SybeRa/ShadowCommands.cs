/*
 * Registers the AERIALSHADOW command once AutoCAD becomes idle and runs the shadow study when it
 * is invoked. Start hooks RegisterOnIdle onto Application.Idle. That handler retries until a
 * document is active and its editor is quiescent, then adds the command and unhooks itself. Run
 * reads the drawing, shows ShadowWindow, optionally asks for a note point, and hands the result to
 * ShadowDrawing.Draw. Failures are written to shadow.log under local application data rather than
 * thrown.
 */
using System;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using SybeRa.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace SybeRa;

internal static class ShadowCommands
{
    /// <summary>
    /// Set by Start so that repeated calls hook the Idle handler only once.
    /// </summary>
    private static bool _started;
    private static bool _registered;
    private static bool _logged;
    private static int _failures;
    private const int MaxRegisterFailures = 20;

    /// <summary>
    /// Held in a static field so the delegate passed to AddCommand stays referenced for the life of
    /// the process.
    /// </summary>
    private static readonly CommandCallback Callback = Run;

    // 自動開始で呼ぶと、AutoCAD のコマンドライン入力が始まる前に処置文字列を置いて
    // CommandLineNotActive で落ちるに応じ、画面が立ったあとの Idle で登録します。
    internal static void Start()
    {
        if (_started) return;
        _started = true;
        Application.Idle += RegisterOnIdle;
        try
        {
            StartCommandLine();
        }
        catch (Exception)
        {
            WriteLog("画面なしの影の命令の登録を始められませんでした。");
        }
    }

    /// <summary>
    /// Kept out of line so that a failure to resolve ShadowCommandRegistration surfaces when this
    /// method is compiled, which happens inside Start's try, and not when Start itself is compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void StartCommandLine() => ShadowCommandRegistration.StartOnIdle();

    private static void RegisterOnIdle(object sender, EventArgs e)
    {
        if (_registered)
        {
            Application.Idle -= RegisterOnIdle;
            return;
        }
        try
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            // Returning here leaves the handler attached, so the next Idle event tries again; no
            // failure is counted for this case.
            if (document is null || !document.Editor.IsQuiescent) return;
            Autodesk.AutoCAD.Internal.Utils.AddCommand(
                "SYBERA", "AERIALSHADOW", "AERIALSHADOW",
                CommandFlags.Modal, Callback);
            _registered = true;
            Application.Idle -= RegisterOnIdle;
        }
        catch (Exception)
        {
            // Each throwing attempt counts; on the 20th failure the handler detaches and retries
            // stop.
            if (++_failures >= MaxRegisterFailures)
            {
                Application.Idle -= RegisterOnIdle;
                WriteLog("影の範囲の命令を登録できなかったため、再試行をやめました。");
                return;
            }
            // Only the first failure is logged, so retries do not fill the log.
            if (_logged) return;
            _logged = true;
            WriteLog("影の範囲の命令をまだ登録できません。次の待機時に再試行します。");
        }
    }

    /// <summary>
    /// Any I/O error is swallowed, so logging can never break the caller.
    /// </summary>
    internal static void WriteLog(string line)
    {
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SybeRa");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "shadow.log"),
                line + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A null or false dialog result both count as not logged in.
    /// </summary>
    internal static bool LoginForCommand()
        => Application.ShowModalWindow(new LoginWindow()) == true;

    private static void Run()
    {
        using var language = UiText.Use(
            LanguagePreference.Load().Screen);
        Editor? editor = null;
        try
        {
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return;
            editor = document.Editor;
            // TileMode is false while a paper space layout is current, and the command then only
            // prints a message.
            if (!document.Database.TileMode)
            {
                editor.WriteMessage(UiText.Get("CoastCommands.Text001"));
                return;
            }
            Entry.WriteUpdateNotice(editor);
            if (!Session.IsLoggedIn)
            {
                if (Application.ShowModalWindow(new LoginWindow()) != true) return;
            }

            var drawing = ShadowDrawingHost.Read(document.Database);
            double? scaleFactor = null;
            try
            {
                var scale = document.Database.Cannoscale;
                // The PaperUnits check avoids dividing by zero. For example, a 1:100 annotation
                // scale with DrawingUnits 100 and PaperUnits 1 gives 100, and a failure leaves
                // scaleFactor null.
                if (scale.PaperUnits > 0)
                {
                    scaleFactor = scale.DrawingUnits / scale.PaperUnits;
                }
            }
            catch (Exception e)
            {
                WriteLog(e.GetType().Name);
            }
            var window = new ShadowWindow(
                drawing.Photos, drawing.Symbols, drawing.Labels,
                () => Session.CreateClient().GetDeviceStatusAsync(),
                new ShadowDrawingHost(document),
                ShadowPreference.Load(),
                scaleFactor: scaleFactor,
                writeLog: WriteLog);
            // Stops when the dialog is cancelled or gives no Result.
            if (Application.ShowModalWindow(window) != true
                || window.Result is not { } result) return;
            ShadowPoint? note = null;
            if (result.Options.PlaceNotes)
            {
                PromptPointResult point = editor.GetPoint(
                    UiText.Get("ShadowCommands.Text001"));
                if (point.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {
                    // GetPoint returns UCS coordinates, so they are converted to world coordinates
                    // before building the note point.
                    var clicked = point.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                    note = new ShadowPoint(clicked.X, clicked.Y);
                }
            }
            // Passing false means no per-day lines are written to shadow.log.
            ShadowDrawing.Draw(document, result, note, false);
        }
        catch (Exception e)
        {
            // Only the exception type name is logged, and a failure to print the message is
            // ignored.
            WriteLog(e.GetType().Name);
            try { editor?.WriteMessage(UiText.Get("ShadowCommands.Text002")); }
            catch (Exception)
            {
            }
        }
    }
}
