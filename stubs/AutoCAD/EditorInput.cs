// Stand-in for AutoCAD: Autodesk.AutoCAD.EditorInput, only what the plug-in calls. Not Autodesk's code.
namespace Autodesk.AutoCAD.EditorInput;

/// <summary>The command line: messages go to the host's output; prompts read their answers from the host's input.</summary>
public sealed class Editor
{
    private readonly TextWriter _output;

    internal Editor(TextReader input, TextWriter output)
    {
        Input = input;
        _output = output;
    }

    /// <summary>The host's input, one line per command name or prompt answer.</summary>
    internal TextReader Input { get; }

    public void WriteMessage(string message, params object[] parameter)
    {
        _output.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        _output.Flush();
    }
}
