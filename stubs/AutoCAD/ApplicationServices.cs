// Stand-in for AutoCAD: Autodesk.AutoCAD.ApplicationServices, only what the plug-in calls. Not Autodesk's code.
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

public sealed class DocumentCollection
{
    internal DocumentCollection()
    {
    }

    /// <summary>The drawing the host opened; null before it opens one.</summary>
    public Document? MdiActiveDocument { get; internal set; }
}

/// <summary>An open drawing, named by its path (no DWG file is read or written).</summary>
public sealed class Document
{
    internal Document(string name, Editor editor)
    {
        Name = name;
        Editor = editor;
    }

    public string Name { get; }

    public Editor Editor { get; }
}
