// Stand-in for AutoCAD: Autodesk.AutoCAD.ApplicationServices, only what the plug-in calls. Not Autodesk's code.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

public sealed class DocumentCollection
{
    internal DocumentCollection()
    {
    }

    /// <summary>The drawing the host opened; null before it opens one.</summary>
    public Document? MdiActiveDocument
    {
        get => field;
        internal set
        {
            field = value;
            if (value is not null)
                HostApplicationServices.WorkingDatabase = value.Database;
        }
    }
}

/// <summary>An open drawing, named by its path (no DWG file is read or written).</summary>
public sealed class Document
{
    /// <summary>
    ///     Opens the drawing at <paramref name="name" /> as a new in-memory drawing; as it has a path it counts as saved
    ///     (DWGTITLED 1).
    /// </summary>
    internal Document(string name, Editor editor)
    {
        Name = name;
        Editor = editor;
        editor.Document = this;
        // Filename is set directly here. In AutoCAD it is read-only and comes from the file that
        // was opened or saved.
        Database = new Database(true, false) { Filename = name };
    }

    public string Name { get; }

    public Editor Editor { get; }

    public Database Database { get; }

    /// <summary>
    ///     Types <paramref name="command" /> on this document's command line: the host runs it when it next reads a
    ///     command or an answer. Ctrl+C (\u0003) cancels what was typed before it; a space or line break is Enter.
    /// </summary>
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
        Editor.Type(command);
}

public class SystemVariableChangedEventArgs : EventArgs
{
    public SystemVariableChangedEventArgs(string name, bool changed)
    {
        Name = name;
        Changed = changed;
    }

    public string Name { get; }

    public bool Changed { get; }
}

public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

/// <summary>AutoCAD's application (acmgd); the same state as <see cref="Core.Application" />.</summary>
public static class Application
{
    public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

    public static event EventHandler? Idle
    {
        add => Core.Application.Idle += value;
        remove => Core.Application.Idle -= value;
    }

    public static event SystemVariableChangedEventHandler? SystemVariableChanged
    {
        add => Core.Application.SystemVariableChanged += value;
        remove => Core.Application.SystemVariableChanged -= value;
    }

    public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

    public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);

    public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);

    public static bool? ShowModalWindow(object window) => Core.Application.ShowModalWindow(window);

    public static Windows.Window MainWindow => Core.Application.MainWindow;
}
