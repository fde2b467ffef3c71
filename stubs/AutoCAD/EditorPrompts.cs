// Stand-in for AutoCAD: the prompt options and results of Autodesk.AutoCAD.EditorInput, only what the plug-in calls.
// Not Autodesk's code. The Editor (EditorInput.cs) asks them on the command line and reads the answers from the host's
// input.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus
{
    None = 5000,
    Modeless = 5027,
    Other = 5028,
    OK = 5100,
    Keyword = -5005,
    Cancel = -5002,
    Error = -5001,
}

/// <summary>A keyword of a prompt: what the code sees (global), what the user types (local), what is shown (display).</summary>
public sealed class Keyword
{
    internal Keyword(string globalName, string localName, string displayName)
    {
        GlobalName = globalName;
        LocalName = localName;
        DisplayName = displayName;
    }

    public string GlobalName { get; }

    public string LocalName { get; }

    public string DisplayName { get; }

    public bool Visible { get; set; } = true;

    public bool Enabled { get; set; } = true;
}

public sealed class KeywordCollection : IEnumerable
{
    private readonly List<Keyword> _keywords = new();
    private string _default = "";

    public int Count => _keywords.Count;

    public Keyword this[int index] => _keywords[index];

    /// <summary>The global name of the keyword Enter stands for; "" for none.</summary>
    public string Default
    {
        get => _default;
        set
        {
            if (!string.IsNullOrEmpty(value) && _keywords.All(k => k.GlobalName != value))
                throw new Runtime.Exception("eInvalidInput: no keyword " + value);
            _default = value ?? "";
        }
    }

    public void Add(string globalAndLocalName) => Add(globalAndLocalName, globalAndLocalName, globalAndLocalName);

    public void Add(string globalName, string localName) => Add(globalName, localName, localName);

    public void Add(string globalName, string localName, string displayName) =>
        _keywords.Add(new Keyword(globalName, localName, displayName));

    public void Clear()
    {
        _keywords.Clear();
        _default = "";
    }

    public IEnumerator GetEnumerator() => _keywords.GetEnumerator();

    /// <summary>"[A/B/C]" of the visible keywords' display names.</summary>
    public string GetDisplayString(bool showNoDefault) =>
        "[" + string.Join("/", _keywords.Where(k => k.Visible).Select(k => k.DisplayName)) + "]";

    /// <summary>
    ///     The keyword an answer names: its local or global name, or a start of the local name at least as long as the
    ///     local name's leading capitals (AutoCAD's shortcut), without case.
    /// </summary>
    internal Keyword? Match(string answer)
    {
        if (answer.Length == 0)
            return null;
        foreach (Keyword keyword in _keywords.Where(k => k.Enabled))
            if (string.Equals(answer, keyword.LocalName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(answer, keyword.GlobalName, StringComparison.OrdinalIgnoreCase))
                return keyword;
        foreach (Keyword keyword in _keywords.Where(k => k.Enabled))
        {
            int capitals = keyword.LocalName.TakeWhile(char.IsUpper).Count();
            if (answer.Length >= Math.Max(1, capitals) &&
                keyword.LocalName.StartsWith(answer, StringComparison.OrdinalIgnoreCase))
                return keyword;
        }

        return null;
    }
}

public abstract class PromptOptions
{
    protected PromptOptions(string message) => Message = message;

    public string Message { get; set; }

    /// <summary>Whether the prompt shows the keywords after the message (true unless set off).</summary>
    public bool AppendKeywordsToMessage { get; set; } = true;

    public KeywordCollection Keywords { get; } = new();
}

public sealed class PromptStringOptions : PromptOptions
{
    public PromptStringOptions(string message)
        : base(message)
    {
    }

    /// <summary>With spaces allowed only Enter ends the answer; otherwise a space ends it too.</summary>
    public bool AllowSpaces { get; set; }

    public string DefaultValue { get; set; } = "";

    public bool UseDefaultValue { get; set; }
}

public abstract class PromptNumericalOptions : PromptOptions
{
    protected PromptNumericalOptions(string message)
        : base(message)
    {
    }

    public bool AllowNone { get; set; }

    public bool AllowZero { get; set; } = true;

    public bool AllowNegative { get; set; } = true;

    public bool UseDefaultValue { get; set; }
}

public sealed class PromptIntegerOptions : PromptNumericalOptions
{
    public PromptIntegerOptions(string message)
        : base(message)
    {
    }

    public int DefaultValue { get; set; }
}

public sealed class PromptDoubleOptions : PromptNumericalOptions
{
    public PromptDoubleOptions(string message)
        : base(message)
    {
    }

    public double DefaultValue { get; set; }
}

public sealed class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message)
        : base(message)
    {
    }

    public bool AllowNone { get; set; }

    /// <summary>The point "@dx,dy" answers are relative to (when UseBasePoint).</summary>
    public Point3d BasePoint { get; set; }

    public bool UseBasePoint { get; set; }
}

public sealed class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message)
        : base(message)
    {
    }

    public bool AllowNone { get; set; }
}

public sealed class PromptEntityOptions : PromptOptions
{
    private readonly List<(Type Type, bool ExactMatch)> _allowed = new();

    public PromptEntityOptions(string message)
        : base(message)
    {
    }

    public bool AllowNone { get; set; }

    internal string RejectMessage { get; private set; } = "";

    /// <summary>Once a class is allowed, only entities of the allowed classes can be picked.</summary>
    public void AddAllowedClass(Type type, bool exactMatch)
    {
        if (RejectMessage.Length == 0)
            throw new Runtime.Exception("eNotApplicable: SetRejectMessage comes before AddAllowedClass");
        _allowed.Add((type, exactMatch));
    }

    public void SetRejectMessage(string message) => RejectMessage = message;

    internal bool Allows(Entity entity) =>
        _allowed.Count == 0 || _allowed.Any(a => a.ExactMatch ? entity.GetType() == a.Type : a.Type.IsInstanceOfType(entity));
}

public sealed class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = "";

    public bool SingleOnly { get; set; }
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult)
    {
        Status = status;
        StringResult = stringResult;
    }

    public PromptStatus Status { get; }

    /// <summary>The text typed (GetString), the keyword's global name (Keyword status, GetKeywords).</summary>
    public string StringResult { get; }
}

public sealed class PromptIntegerResult : PromptResult
{
    internal PromptIntegerResult(PromptStatus status, string stringResult, int value)
        : base(status, stringResult) => Value = value;

    public int Value { get; }
}

public sealed class PromptDoubleResult : PromptResult
{
    internal PromptDoubleResult(PromptStatus status, string stringResult, double value)
        : base(status, stringResult) => Value = value;

    public double Value { get; }
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, string stringResult, Point3d value)
        : base(status, stringResult) => Value = value;

    /// <summary>The point in the current user coordinate system.</summary>
    public Point3d Value { get; }
}

public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, string stringResult, ObjectId objectId, Point3d pickedPoint)
        : base(status, stringResult)
    {
        ObjectId = objectId;
        PickedPoint = pickedPoint;
    }

    public ObjectId ObjectId { get; }

    public Point3d PickedPoint { get; }
}

public sealed class SelectionSet
{
    private readonly ObjectId[] _ids;

    internal SelectionSet(ObjectId[] ids) => _ids = ids;

    public int Count => _ids.Length;

    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
}

public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value)
    {
        Status = status;
        Value = value!;
    }

    public PromptStatus Status { get; }

    /// <summary>The selected objects (null unless the status is OK).</summary>
    public SelectionSet Value { get; }
}

/// <summary>Returned by Editor.StartUserInteraction: the window steps aside while the user picks in the drawing.</summary>
public sealed class EditorUserInteraction : IDisposable
{
    internal EditorUserInteraction()
    {
    }

    public void End()
    {
    }

    public void Dispose() => End();
}
