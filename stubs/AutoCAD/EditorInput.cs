// Stand-in for AutoCAD: Autodesk.AutoCAD.EditorInput, only what the plug-in calls. Not Autodesk's code.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
///     The command line: messages go to the host's output; prompts read their answers from the host's input, one line
///     each, and show the prompt and the answer in the output.
///     <list type="bullet">
///         <item>End of input, an ESC character, "^C" or "*Cancel*" cancel the prompt (PromptStatus.Cancel).</item>
///         <item>
///             An empty line is Enter: the default value (UseDefaultValue), else None (AllowNone), else the default
///             keyword (Keyword), else the prompt asks again.
///         </item>
///         <item>A keyword is given by its local or global name or its capitals (PromptStatus.Keyword, its global name).</item>
///         <item>Points are "x,y" or "x,y,z" in the current UCS, or "@dx,dy[,dz]" from the base (or last) point.</item>
///         <item>
///             An entity is picked by its handle (hex) or by a point inside its extents (the topmost one); a selection
///             is any number of handles, points and ALL, over one or more lines up to an empty line.
///         </item>
///     </list>
/// </summary>
public sealed class Editor
{
    private readonly TextWriter _output;
    private readonly CommandLineReader _input;
    private ViewTableRecord _view = new()
    {
        CenterPoint = new Point2d(210, 148.5),
        Height = 297,
        Width = 528,
    };
    private Point3d _lastPoint;

    internal Editor(TextReader input, TextWriter output)
    {
        _input = new CommandLineReader(input);
        _output = output;
    }

    /// <summary>The host's input, one line per command name or prompt answer; what SendStringToExecute sends comes first.</summary>
    internal TextReader Input => _input;

    /// <summary>Set by the host while a command runs.</summary>
    internal bool CommandActive { get; set; }

    public Document Document { get; internal set; } = null!;

    /// <summary>True between commands (the host raises Idle then).</summary>
    public bool IsQuiescent => !CommandActive;

    /// <summary>From the current UCS to the world; the identity unless a caller sets one.</summary>
    public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

    public void WriteMessage(string message, params object[] parameter)
    {
        _output.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        _output.Flush();
    }

    public void UpdateScreen() => _output.Flush();

    public ViewTableRecord GetCurrentView() => _view.Copy();

    public void SetCurrentView(ViewTableRecord value)
    {
        if (value.Height <= 0 || value.Width <= 0)
            throw new Runtime.Exception("eInvalidInput: a view needs a size");
        _view = value.Copy();
    }

    /// <summary>Hides a window while the user picks in the drawing (there is no window here).</summary>
    public EditorUserInteraction StartUserInteraction(IntPtr hwnd) => new();

    /// <summary>Takes the WPF window (System.Windows.Window in AutoCAD; this stand-in has no WPF).</summary>
    public EditorUserInteraction StartUserInteraction(object window) => new();

    /// <summary>In a paper layout, makes the first model viewport current (CVPORT 2).</summary>
    public void SwitchToModelSpace()
    {
        Database database = Document.Database;
        if (!database.TileMode)
            database.SetCurrentViewport(2);
    }

    /// <summary>In a paper layout, makes paper space current (CVPORT 1).</summary>
    public void SwitchToPaperSpace()
    {
        Database database = Document.Database;
        if (database.TileMode)
            throw new Runtime.Exception("eNotApplicable: the Model tab has no paper space");
        database.SetCurrentViewport(1);
    }

    // --- prompts ---

    public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

    public PromptResult GetString(PromptStringOptions options)
    {
        string? answer = Ask(options, options.UseDefaultValue ? options.DefaultValue : null);
        if (answer is null)
            return new PromptResult(PromptStatus.Cancel, "");
        if (!options.AllowSpaces && answer.IndexOf(' ') is var space and >= 0)
            answer = answer[..space];
        if (answer.Length == 0 && options.UseDefaultValue)
            answer = options.DefaultValue;
        return new PromptResult(PromptStatus.OK, answer);
    }

    public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

    public PromptIntegerResult GetInteger(PromptIntegerOptions options)
    {
        while (true)
        {
            string? answer = Ask(options, options.UseDefaultValue ? Text(options.DefaultValue) : null)?.Trim();
            if (answer is null)
                return new PromptIntegerResult(PromptStatus.Cancel, "", 0);
            if (answer.Length == 0)
            {
                if (options.UseDefaultValue)
                    return new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue);
                if (Enter(options, options.AllowNone) is { } status)
                    return new PromptIntegerResult(status, status == PromptStatus.Keyword ? options.Keywords.Default : "", 0);
            }
            else if (options.Keywords.Match(answer) is { } keyword)
            {
                return new PromptIntegerResult(PromptStatus.Keyword, keyword.GlobalName, 0);
            }
            else if (int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                if (Allowed(options, value))
                    return new PromptIntegerResult(PromptStatus.OK, "", value);
                continue;
            }

            WriteMessage("\nRequires an integer value.");
        }
    }

    public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
        while (true)
        {
            string? answer = Ask(options, options.UseDefaultValue ? Text(options.DefaultValue) : null)?.Trim();
            if (answer is null)
                return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
            if (answer.Length == 0)
            {
                if (options.UseDefaultValue)
                    return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue);
                if (Enter(options, options.AllowNone) is { } status)
                    return new PromptDoubleResult(status, status == PromptStatus.Keyword ? options.Keywords.Default : "", 0);
            }
            else if (options.Keywords.Match(answer) is { } keyword)
            {
                return new PromptDoubleResult(PromptStatus.Keyword, keyword.GlobalName, 0);
            }
            else if (double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
                     double.IsFinite(value))
            {
                if (Allowed(options, value))
                    return new PromptDoubleResult(PromptStatus.OK, "", value);
                continue;
            }

            WriteMessage("\nRequires a numeric value.");
        }
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        while (true)
        {
            string? answer = Ask(options, null)?.Trim();
            if (answer is null)
                return new PromptPointResult(PromptStatus.Cancel, "", default);
            if (answer.Length == 0)
            {
                if (Enter(options, options.AllowNone) is { } status)
                    return new PromptPointResult(status, status == PromptStatus.Keyword ? options.Keywords.Default : "",
                        default);
            }
            else if (options.Keywords.Match(answer) is { } keyword)
            {
                return new PromptPointResult(PromptStatus.Keyword, keyword.GlobalName, default);
            }
            else if (ParsePoint(answer, options.UseBasePoint ? options.BasePoint : _lastPoint) is { } point)
            {
                _lastPoint = point;
                return new PromptPointResult(PromptStatus.OK, "", point);
            }

            WriteMessage("\nInvalid point.");
        }
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        while (true)
        {
            string? answer = Ask(options, options.Keywords.Default.Length > 0 ? options.Keywords.Default : null)?.Trim();
            if (answer is null)
                return new PromptResult(PromptStatus.Cancel, "");
            if (answer.Length == 0)
            {
                if (options.Keywords.Default.Length > 0)
                    return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                if (options.AllowNone)
                    return new PromptResult(PromptStatus.None, "");
            }
            else if (options.Keywords.Match(answer) is { } keyword)
            {
                return new PromptResult(PromptStatus.OK, keyword.GlobalName);
            }

            WriteMessage("\nInvalid option keyword.");
        }
    }

    public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        while (true)
        {
            string? answer = Ask(options, null)?.Trim();
            if (answer is null)
                return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null, default);
            if (answer.Length == 0)
            {
                if (Enter(options, options.AllowNone) is { } status)
                    return new PromptEntityResult(status,
                        status == PromptStatus.Keyword ? options.Keywords.Default : "", ObjectId.Null, default);
                WriteMessage("\n*Invalid selection*");
                continue;
            }

            if (options.Keywords.Match(answer) is { } keyword)
                return new PromptEntityResult(PromptStatus.Keyword, keyword.GlobalName, ObjectId.Null, default);
            Point3d? picked = ParsePoint(answer, _lastPoint);
            Entity? entity = picked is { } point ? EntityAt(point) : EntityByHandle(answer);
            if (entity is null)
            {
                WriteMessage("\nNothing selected.");
                continue;
            }

            if (!options.Allows(entity))
            {
                WriteMessage(options.RejectMessage.Length > 0 ? options.RejectMessage : "\n*Invalid selection*");
                continue;
            }

            return new PromptEntityResult(PromptStatus.OK, "", entity.ObjectId, picked ?? default);
        }
    }

    public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());

    public PromptSelectionResult GetSelection(PromptSelectionOptions options)
    {
        var selected = new List<ObjectId>();
        string message = options.MessageForAdding.Length > 0 ? options.MessageForAdding : "Select objects: ";
        while (true)
        {
            string? line = Ask(message);
            if (line is null)
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            if (line.Trim().Length == 0)
                break;
            int found = 0;
            foreach (string token in line.Split(' ', '\t', StringSplitOptions.RemoveEmptyEntries))
            {
                IEnumerable<Entity> entities = string.Equals(token, "ALL", StringComparison.OrdinalIgnoreCase)
                    ? SpaceEntities()
                    : (ParsePoint(token, _lastPoint) is { } point ? EntityAt(point) : EntityByHandle(token)) is { } one
                        ? new[] { one }
                        : Array.Empty<Entity>();
                foreach (Entity entity in entities)
                {
                    found++;
                    if (!selected.Contains(entity.ObjectId))
                        selected.Add(entity.ObjectId);
                }
            }

            WriteMessage($"\n{found} found, {selected.Count} total");
            if (options.SingleOnly && selected.Count > 0)
                break;
        }

        return selected.Count == 0
            ? new PromptSelectionResult(PromptStatus.Error, null)
            : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(selected.ToArray()));
    }

    // --- reading answers ---

    /// <summary>Shows the prompt and reads one answer; null when the user cancels.</summary>
    private string? Ask(PromptOptions options, string? defaultText)
    {
        string message = options.Message;
        bool decorated = false;
        if (options.AppendKeywordsToMessage && options.Keywords.Cast<Keyword>().Any(k => k.Visible))
        {
            message = message.TrimEnd().TrimEnd(':').TrimEnd() + " " + options.Keywords.GetDisplayString(true);
            decorated = true;
        }

        if (defaultText is not null)
        {
            message = message.TrimEnd().TrimEnd(':').TrimEnd() + " <" + defaultText + ">";
            decorated = true;
        }

        return Ask(decorated ? message + ": " : message);
    }

    private string? Ask(string message)
    {
        WriteMessage(message.StartsWith('\n') ? message : "\n" + message);
        string? line = _input.ReadLine();
        if (line is null || line.Contains('\u001b') || line.Contains('\u0003') ||
            line.Trim() is "^C" or "*Cancel*")
        {
            WriteMessage("*Cancel*\n");
            return null;
        }

        WriteMessage(line);
        return line;
    }

    /// <summary>What Enter (an empty answer) gives, or null when the prompt must ask again.</summary>
    private static PromptStatus? Enter(PromptOptions options, bool allowNone) =>
        allowNone ? PromptStatus.None : options.Keywords.Default.Length > 0 ? PromptStatus.Keyword : null;

    private bool Allowed(PromptNumericalOptions options, double value)
    {
        if (!options.AllowZero && value == 0)
        {
            WriteMessage("\nValue must be nonzero.");
            return false;
        }

        if (!options.AllowNegative && value < 0)
        {
            WriteMessage("\nValue must be positive.");
            return false;
        }

        return true;
    }

    private static string Text(double value) => value.ToString("G", CultureInfo.InvariantCulture);

    private static Point3d? ParsePoint(string text, Point3d from)
    {
        bool relative = text.StartsWith('@');
        string[] parts = (relative ? text[1..] : text).Split(',');
        if (parts.Length is < 2 or > 3)
            return null;
        var values = new double[3];
        for (int i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                !double.IsFinite(values[i]))
                return null;
        var point = new Point3d(values[0], values[1], values[2]);
        return relative ? from + (point - Point3d.Origin) : point;
    }

    // --- picking ---

    /// <summary>The entities of the current space that are not erased, in drawing order.</summary>
    private IEnumerable<Entity> SpaceEntities()
    {
        Database database = Document.Database;
        return database.Get<BlockTableRecord>(database.CurrentSpaceId).Entities();
    }

    private Entity? EntityByHandle(string text)
    {
        if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle))
            return null;
        return SpaceEntities().FirstOrDefault(e => e.Handle.Value == handle);
    }

    /// <summary>The topmost entity whose extents hold the point (a pick point is in the UCS).</summary>
    private Entity? EntityAt(Point3d point)
    {
        Point3d world = point.TransformBy(CurrentUserCoordinateSystem);
        foreach (Entity entity in SpaceEntities().Reverse())
        {
            Extents3d box;
            try
            {
                box = entity.GeometricExtents;
            }
            catch (Runtime.Exception)
            {
                continue;
            }

            double margin = 1e-6 * Math.Max(1, Math.Max(box.MaxPoint.X - box.MinPoint.X, box.MaxPoint.Y - box.MinPoint.Y));
            if (world.X >= box.MinPoint.X - margin && world.X <= box.MaxPoint.X + margin &&
                world.Y >= box.MinPoint.Y - margin && world.Y <= box.MaxPoint.Y + margin)
                return entity;
        }

        return null;
    }

    /// <summary>The host's input, after what SendStringToExecute queued.</summary>
    private sealed class CommandLineReader(TextReader input) : TextReader
    {
        private readonly Queue<string> _pending = new();

        internal void Enqueue(string line) => _pending.Enqueue(line);

        internal void CancelPending() => _pending.Clear();

        public override string? ReadLine() => _pending.TryDequeue(out string? line) ? line : input.ReadLine();
    }

    /// <summary>
    ///     Types a string on the command line, as SendStringToExecute does: each Ctrl+C (\u0003) cancels what was typed
    ///     before it, and each space or line break is Enter.
    /// </summary>
    internal void Type(string text)
    {
        int cancel = text.LastIndexOf('\u0003');
        if (cancel >= 0)
        {
            _input.CancelPending();
            text = text[(cancel + 1)..];
        }

        if (text.Length == 0)
            return;
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        string[] lines = text.Split(' ', '\n');
        // What follows the last space or line break is typed but not entered; here it is entered too.
        int entered = text[^1] is ' ' or '\n' ? lines.Length - 1 : lines.Length;
        foreach (string line in lines.Take(entered))
            _input.Enqueue(line);
    }
}
