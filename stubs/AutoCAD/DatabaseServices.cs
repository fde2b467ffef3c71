// Stand-in for AutoCAD: Autodesk.AutoCAD.DatabaseServices, only what the plug-in calls. Not Autodesk's code.
// An in-memory drawing: objects with increasing handles, owners and open modes; transactions (nested and open-close)
// that roll back what they changed when aborted; symbol tables, dictionaries, XData per application, layouts, curves,
// texts, raster images and their extents. No DWG file is read or written.
using System.Collections;
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>AutoCAD's error statuses, as the text of the stand-in's <see cref="Runtime.Exception" />.</summary>
internal static class Errors
{
    internal static Runtime.Exception Status(string status, string? detail = null) =>
        new(detail is null ? status : status + ": " + detail);
}

// ---------------------------------------------------------------------------------------------------------------
// Enums and small values
// ---------------------------------------------------------------------------------------------------------------

public enum OpenMode
{
    ForRead = 0,
    ForWrite = 1,
    ForNotify = 2,
}

public enum DxfCode
{
    Start = 0,
    Text = 1,
    Real = 40,
    Int16 = 70,
    Int32 = 90,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataControlString = 1002,
    ExtendedDataLayerName = 1003,
    ExtendedDataBinaryChunk = 1004,
    ExtendedDataHandle = 1005,
    ExtendedDataXCoordinate = 1010,
    ExtendedDataReal = 1040,
    ExtendedDataDist = 1041,
    ExtendedDataScale = 1042,
    ExtendedDataInteger16 = 1070,
    ExtendedDataInteger32 = 1071,
}

public enum LineWeight
{
    ByLineWeightDefault = -3,
    ByBlock = -2,
    ByLayer = -1,
    LineWeight000 = 0,
    LineWeight005 = 5,
    LineWeight009 = 9,
    LineWeight013 = 13,
    LineWeight015 = 15,
    LineWeight018 = 18,
    LineWeight020 = 20,
    LineWeight025 = 25,
    LineWeight030 = 30,
    LineWeight035 = 35,
    LineWeight040 = 40,
    LineWeight050 = 50,
    LineWeight053 = 53,
    LineWeight060 = 60,
    LineWeight070 = 70,
    LineWeight080 = 80,
    LineWeight090 = 90,
    LineWeight100 = 100,
    LineWeight106 = 106,
    LineWeight120 = 120,
    LineWeight140 = 140,
    LineWeight158 = 158,
    LineWeight200 = 200,
    LineWeight211 = 211,
}

public enum AttachmentPoint
{
    TopLeft = 1,
    TopCenter = 2,
    TopRight = 3,
    MiddleLeft = 4,
    MiddleCenter = 5,
    MiddleRight = 6,
    BottomLeft = 7,
    BottomCenter = 8,
    BottomRight = 9,
}

public enum TextHorizontalMode
{
    TextLeft = 0,
    TextCenter = 1,
    TextRight = 2,
    TextAlign = 3,
    TextMid = 4,
    TextFit = 5,
}

public enum TextVerticalMode
{
    TextBase = 0,
    TextBottom = 1,
    TextVerticalMid = 2,
    TextTop = 3,
}

public enum Vertex2dType
{
    SimpleVertex = 0,
    CurveFitVertex = 1,
    SplineFitVertex = 2,
    SplineControlVertex = 3,
}

public enum Vertex3dType
{
    SimpleVertex = 0,
    ControlVertex = 1,
    FitVertex = 2,
}

public enum PlotPaperUnit
{
    Inches = 0,
    Millimeters = 1,
    Pixels = 2,
}

public enum PlotRotation
{
    Degrees000 = 0,
    Degrees090 = 1,
    Degrees180 = 2,
    Degrees270 = 3,
}

public enum PlotType
{
    Display = 0,
    Extents = 1,
    Limits = 2,
    View = 3,
    Window = 4,
    Layout = 5,
}

public enum StdScaleType
{
    ScaleToFit = 0,
    StdScale1To1 = 16,
}

/// <summary>A handle: the object's number in its drawing, written in hexadecimal.</summary>
public readonly struct Handle : IEquatable<Handle>
{
    public Handle(long value) => Value = value;

    public long Value { get; }

    public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;

    public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;

    public bool Equals(Handle other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is Handle other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
}

/// <summary>Names one object of one open drawing; equal ids name the same object.</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal ObjectId(DBObject target) => Object = target;

    /// <summary>The object itself (the stand-in keeps one instance per object).</summary>
    internal DBObject? Object { get; }

    public static ObjectId Null => default;

    public bool IsNull => Object is null;

    /// <summary>False for the null id and for an object whose creation was rolled back.</summary>
    public bool IsValid => Object?.Database is not null;

    public bool IsErased => Object is { IsErased: true };

    public Handle Handle => Object?.Handle ?? default;

    public Database? Database => Object?.Database;

    /// <summary>Opens the object in the top transaction.</summary>
    public DBObject GetObject(OpenMode mode)
    {
        Transaction transaction = Database?.TransactionManager.TopTransaction ??
                                  throw Errors.Status("eNoActiveTransactions");
        return transaction.GetObject(this, mode);
    }

    public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Object, b.Object);

    public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Object, b.Object);

    public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);

    public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);

    public override int GetHashCode() =>
        Object is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Object);

    public override string ToString() => "(" + (Object is null ? "0" : Handle.ToString()) + ")";
}

public sealed class ObjectIdCollection : IEnumerable, IDisposable
{
    private readonly List<ObjectId> _ids = new();

    public ObjectIdCollection()
    {
    }

    public ObjectIdCollection(ObjectId[] values) => _ids.AddRange(values);

    public int Count => _ids.Count;

    public ObjectId this[int index]
    {
        get => _ids[index];
        set => _ids[index] = value;
    }

    public int Add(ObjectId value)
    {
        _ids.Add(value);
        return _ids.Count - 1;
    }

    public void Remove(ObjectId value) => _ids.Remove(value);

    public bool Contains(ObjectId value) => _ids.Contains(value);

    public int IndexOf(ObjectId value) => _ids.IndexOf(value);

    public void Clear() => _ids.Clear();

    public IEnumerator GetEnumerator() => _ids.GetEnumerator();

    public void Dispose()
    {
    }
}

/// <summary>One value of XData or of an Xrecord: a DXF group code and its value.</summary>
public readonly struct TypedValue : IEquatable<TypedValue>
{
    public TypedValue(int typeCode)
        : this(typeCode, null)
    {
    }

    public TypedValue(int typeCode, object? value)
    {
        TypeCode = (short)typeCode;
        Value = value!;
    }

    public short TypeCode { get; }

    public object Value { get; }

    public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);

    public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);

    public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);

    public override bool Equals(object? obj) => obj is TypedValue other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(TypeCode, Value);

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0},{1})", TypeCode, Value);

    /// <summary>The value as AutoCAD stores it for this group code (a 1070 keeps a short, a 1040 a double, ...).</summary>
    internal TypedValue Stored()
    {
        try
        {
            object? value = TypeCode switch
            {
                >= 1010 and <= 1013 or >= 10 and <= 18 => Value,
                >= 1000 and <= 1009 or >= 0 and <= 9 => Value is byte[] ? Value : Convert.ToString(Value, CultureInfo.InvariantCulture),
                >= 1040 and <= 1059 or >= 38 and <= 59 => Convert.ToDouble(Value, CultureInfo.InvariantCulture),
                >= 1060 and <= 1070 or >= 60 and <= 79 => Convert.ToInt16(Value, CultureInfo.InvariantCulture),
                1071 or >= 90 and <= 99 => Convert.ToInt32(Value, CultureInfo.InvariantCulture),
                _ => Value,
            };
            return new TypedValue(TypeCode, value);
        }
        catch (System.Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw Errors.Status("eInvalidResBuf", $"value {Value} for group code {TypeCode}");
        }
    }
}

/// <summary>A list of typed values (XData, Xrecord data).</summary>
public sealed class ResultBuffer : IEnumerable, IDisposable
{
    private readonly List<TypedValue> _values = new();

    public ResultBuffer()
    {
    }

    public ResultBuffer(params TypedValue[] values) => _values.AddRange(values);

    public void Add(TypedValue value) => _values.Add(value);

    public TypedValue[] AsArray() => _values.ToArray();

    public IEnumerator GetEnumerator() => _values.GetEnumerator();

    public void Dispose()
    {
    }
}

public readonly struct Extents3d : IEquatable<Extents3d>
{
    public Extents3d(Point3d min, Point3d max)
    {
        MinPoint = min;
        MaxPoint = max;
    }

    public Point3d MinPoint { get; }

    public Point3d MaxPoint { get; }

    public bool Equals(Extents3d other) => MinPoint == other.MinPoint && MaxPoint == other.MaxPoint;

    public override bool Equals(object? obj) => obj is Extents3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(MinPoint, MaxPoint);

    public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
}

public readonly struct Extents2d : IEquatable<Extents2d>
{
    public Extents2d(Point2d min, Point2d max)
    {
        MinPoint = min;
        MaxPoint = max;
    }

    public Extents2d(double minX, double minY, double maxX, double maxY)
        : this(new Point2d(minX, minY), new Point2d(maxX, maxY))
    {
    }

    public Point2d MinPoint { get; }

    public Point2d MaxPoint { get; }

    public bool Equals(Extents2d other) => MinPoint == other.MinPoint && MaxPoint == other.MaxPoint;

    public override bool Equals(object? obj) => obj is Extents2d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(MinPoint, MaxPoint);
}

public readonly struct CustomScale
{
    public CustomScale(double numerator, double denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    public double Numerator { get; }

    public double Denominator { get; }
}

/// <summary>The annotation scale (CANNOSCALE): paper units per drawing units.</summary>
public class AnnotationScale
{
    public string Name { get; set; } = "1:1";

    public double PaperUnits { get; set; } = 1;

    public double DrawingUnits { get; set; } = 1;

    public double Scale => DrawingUnits == 0 ? 0 : PaperUnits / DrawingUnits;
}

/// <summary>Grows an axis-aligned box from points and (transformed) ellipses.</summary>
internal sealed class ExtentsBuilder
{
    private double _minX = double.PositiveInfinity, _minY = double.PositiveInfinity, _minZ = double.PositiveInfinity;
    private double _maxX = double.NegativeInfinity, _maxY = double.NegativeInfinity, _maxZ = double.NegativeInfinity;

    internal bool IsEmpty => double.IsPositiveInfinity(_minX);

    internal Extents3d Result => new(new Point3d(_minX, _minY, _minZ), new Point3d(_maxX, _maxY, _maxZ));

    internal void Add(Point3d p)
    {
        _minX = Math.Min(_minX, p.X);
        _minY = Math.Min(_minY, p.Y);
        _minZ = Math.Min(_minZ, p.Z);
        _maxX = Math.Max(_maxX, p.X);
        _maxY = Math.Max(_maxY, p.Y);
        _maxZ = Math.Max(_maxZ, p.Z);
    }

    /// <summary>The ellipse center + cos(t) u + sin(t) v, all of it.</summary>
    internal void AddEllipse(Point3d center, Vector3d u, Vector3d v)
    {
        var half = new Vector3d(Math.Sqrt(u.X * u.X + v.X * v.X), Math.Sqrt(u.Y * u.Y + v.Y * v.Y),
            Math.Sqrt(u.Z * u.Z + v.Z * v.Z));
        Add(center - half);
        Add(center + half);
    }
}

// ---------------------------------------------------------------------------------------------------------------
// The drawing
// ---------------------------------------------------------------------------------------------------------------

public static class HostApplicationServices
{
    /// <summary>The drawing that entities without one of their own take their defaults from.</summary>
    public static Database? WorkingDatabase { get; set; }
}

public sealed class Database : IDisposable
{
    private readonly Dictionary<long, DBObject> _objects = new();
    private long _nextHandle = 1;

    /// <summary>
    ///     A new drawing. With <paramref name="buildDefaultDrawing" /> it holds what a new AutoCAD drawing holds:
    ///     the block, layer, text style and registered application tables (layer "0", style "Standard", model space),
    ///     the named objects dictionary with the layouts Model, Layout1 and Layout2, each paper layout with its
    ///     paper-space block and viewports. A drawing with a document becomes the working database.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        if (buildDefaultDrawing)
            BuildDefaultDrawing();
        if (!noDocument)
            HostApplicationServices.WorkingDatabase = this;
    }

    /// <summary>The path the drawing was opened from or saved to; empty for a new drawing.</summary>
    public string Filename { get; internal set; } = "";

    public TransactionManager TransactionManager { get; }

    public ObjectId BlockTableId { get; private set; }

    public ObjectId LayerTableId { get; private set; }

    public ObjectId TextStyleTableId { get; private set; }

    public ObjectId RegAppTableId { get; private set; }

    public ObjectId NamedObjectsDictionaryId { get; private set; }

    public ObjectId LayoutDictionaryId { get; private set; }

    /// <summary>The current layer (CLAYER).</summary>
    public ObjectId Clayer { get; set; }

    /// <summary>The current text style (TEXTSTYLE).</summary>
    public ObjectId Textstyle { get; set; }

    /// <summary>The default text height (TEXTSIZE).</summary>
    public double Textsize { get; set; } = 2.5;

    /// <summary>The annotation scale (CANNOSCALE).</summary>
    public AnnotationScale Cannoscale { get; set; } = new();

    /// <summary>The current layout's name (CTAB).</summary>
    internal string CurrentLayoutName { get; private set; } = "Model";

    /// <summary>The paper layout that TILEMODE 0 goes back to.</summary>
    private string _lastPaperLayout = "Layout1";

    /// <summary>CVPORT: 1 is paper space; 2 and up are model viewports (the Model tab's own is 2).</summary>
    internal int CurrentViewport { get; set; } = 2;

    /// <summary>TILEMODE: true in the Model tab; false in a paper layout.</summary>
    public bool TileMode
    {
        get => CurrentLayoutName == "Model";
        set
        {
            if (value != TileMode)
                SwitchLayout(value ? "Model" : _lastPaperLayout);
        }
    }

    /// <summary>Model space in the Model tab, else the current layout's paper-space block.</summary>
    public ObjectId CurrentSpaceId
    {
        get
        {
            if (TileMode || CurrentViewport != 1)
                return SymbolUtilityServices.GetBlockModelSpaceId(this);
            return Layouts().FirstOrDefault(l => l.LayoutName == CurrentLayoutName)?.BlockTableRecordId ??
                   SymbolUtilityServices.GetBlockModelSpaceId(this);
        }
    }

    /// <summary>
    /// The createIfNotFound and identifier arguments are not used: any handle this drawing does not
    /// hold throws eUnknownHandle, while AutoCAD, asked to create, hands back an id for the handle
    /// instead of failing.
    /// </summary>
    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
        _objects.TryGetValue(objHandle.Value, out DBObject? target) && target.Database == this
            ? target.ObjectId
            : throw Errors.Status("eUnknownHandle", objHandle.ToString());

    /// <summary>
    /// Only clears the working database when it was this one; every object and id stays usable
    /// afterwards, whereas AutoCAD's Dispose deletes the in-memory drawing and its objects with it.
    /// </summary>
    public void Dispose()
    {
        if (HostApplicationServices.WorkingDatabase == this)
            HostApplicationServices.WorkingDatabase = null;
    }

    // --- what the rest of the stand-in uses ---

    /// <summary>Makes <paramref name="target" /> part of this drawing with a new handle, open for write.</summary>
    internal ObjectId AddObject(DBObject target, ObjectId owner)
    {
        if (target.Database is not null)
            throw Errors.Status("eAlreadyInDb");
        long handle = _nextHandle++;
        target.Handle = new Handle(handle);
        target.Database = this;
        target.OwnerId = owner;
        target.Open.Mode = OpenMode.ForWrite;
        _objects[handle] = target;
        target.OnAddedToDatabase();
        return target.ObjectId;
    }

    /// <summary>Takes back an object whose creation was rolled back.</summary>
    internal void RemoveObject(DBObject target)
    {
        _objects.Remove(target.Handle.Value);
        target.Database = null;
    }

    internal T Get<T>(ObjectId id) where T : DBObject =>
        id.Object as T ?? throw Errors.Status("eWrongObjectType", typeof(T).Name);

    internal IEnumerable<Layout> Layouts() =>
        Get<DBDictionary>(LayoutDictionaryId).Entries().Select(e => e.Value.Object).OfType<Layout>()
            .Where(l => !l.IsErased);

    /// <summary>Makes another layout current (CTAB), as switching layout tabs does; TILEMODE and CVPORT follow.</summary>
    internal void SwitchLayout(string name)
    {
        Layout layout = Layouts().FirstOrDefault(l => string.Equals(l.LayoutName, name,
                            StringComparison.OrdinalIgnoreCase)) ??
                        throw Errors.Status("eKeyNotFound", "layout " + name);
        CurrentLayoutName = layout.LayoutName;
        if (layout.ModelType)
        {
            CurrentViewport = 2;
        }
        else
        {
            _lastPaperLayout = layout.LayoutName;
            CurrentViewport = 1;
        }
    }

    /// <summary>Sets CVPORT: 1 (paper space) or the number of one of the current layout's model viewports.</summary>
    internal void SetCurrentViewport(int number)
    {
        if (TileMode)
        {
            if (number != 2)
                throw Errors.Status("eInvalidInput", "CVPORT " + number + " in the Model tab");
            return;
        }

        Layout layout = Layouts().First(l => l.LayoutName == CurrentLayoutName);
        if (number != 1 && !layout.ViewportNumbers().Skip(1).Contains(number))
            throw Errors.Status("eInvalidInput", "no viewport " + number + " in " + CurrentLayoutName);
        CurrentViewport = number;
    }

    private T AddSystemObject<T>(T target, ObjectId owner) where T : DBObject
    {
        AddObject(target, owner);
        return target;
    }

    private void BuildDefaultDrawing()
    {
        // Only the block, layer, text style and registered application tables are made; a new
        // AutoCAD drawing also has linetype, dimension style, view, viewport and UCS tables, which
        // this Database neither builds nor gives ids for.
        var blocks = AddSystemObject(new BlockTable(), ObjectId.Null);
        BlockTableId = blocks.ObjectId;
        var layers = AddSystemObject(new LayerTable(), ObjectId.Null);
        LayerTableId = layers.ObjectId;
        var styles = AddSystemObject(new TextStyleTable(), ObjectId.Null);
        TextStyleTableId = styles.ObjectId;
        var applications = AddSystemObject(new RegAppTable(), ObjectId.Null);
        RegAppTableId = applications.ObjectId;
        var named = AddSystemObject(new DBDictionary(), ObjectId.Null);
        NamedObjectsDictionaryId = named.ObjectId;

        Clayer = layers.AddRecord(new LayerTableRecord { Name = "0", Color = Color.FromColorIndex(ColorMethod.ByAci, 7) });
        Textstyle = styles.AddRecord(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
        styles.AddRecord(new TextStyleTableRecord { Name = "Annotative", FileName = "txt" });
        applications.AddRecord(new RegAppTableRecord { Name = "ACAD" });

        var layouts = new DBDictionary();
        LayoutDictionaryId = named.AddEntry("ACAD_LAYOUT", layouts);
        string[] names = { "Model", "Layout1", "Layout2" };
        string[] spaces = { BlockTableRecord.ModelSpace, BlockTableRecord.PaperSpace, "*Paper_Space0" };
        for (int tab = 0; tab < names.Length; tab++)
        {
            var space = new BlockTableRecord { Name = spaces[tab] };
            ObjectId spaceId = blocks.AddRecord(space);
            var layout = new Layout(names[tab], tab, spaceId);
            space.LayoutId = layouts.AddEntry(names[tab], layout);
            // Both viewports of a paper layout exist from the start here, so GetViewports lists
            // them at once; in AutoCAD a layout that has never been made current has no viewports
            // yet, and GetViewports gives an empty collection.
            if (tab > 0)
                layout.AddDefaultViewports(this, space);
        }

        foreach (DBObject target in _objects.Values)
            target.Open.Mode = null;
    }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database database) =>
        database.Get<BlockTable>(database.BlockTableId)[BlockTableRecord.ModelSpace];
}

// ---------------------------------------------------------------------------------------------------------------
// Transactions
// ---------------------------------------------------------------------------------------------------------------

public class TransactionManager
{
    private readonly List<Transaction> _stack = new();

    internal TransactionManager(Database database) => Database = database;

    internal Database Database { get; }

    /// <summary>The innermost transaction started with StartTransaction that is still open; open-close ones are not counted.</summary>
    public Transaction? TopTransaction => _stack.Count == 0 ? null : _stack[^1];

    public Transaction StartTransaction()
    {
        var transaction = new Transaction(this, TopTransaction);
        _stack.Add(transaction);
        return transaction;
    }

    public OpenCloseTransaction StartOpenCloseTransaction() => new(this);

    internal void Ended(Transaction transaction)
    {
        // An outer transaction that ends first takes the inner ones with it.
        int index = _stack.IndexOf(transaction);
        if (index >= 0)
            _stack.RemoveRange(index, _stack.Count - index);
    }

    internal bool IsInnermost(Transaction transaction) => TopTransaction == transaction;
}

/// <summary>
///     Opens objects and closes them when it ends. Committed, its changes stay (an inner transaction hands them to the
///     one around it); aborted or disposed without Commit, every object it opened for write gets its former state back
///     and the objects it added leave the drawing.
/// </summary>
public class Transaction : IDisposable
{
    private sealed class Record
    {
        internal OpenMode? PreviousMode;
        internal Transaction? PreviousOpener;
        internal DBObject? Snapshot;
    }

    private readonly Dictionary<DBObject, Record> _opened = new(ReferenceEqualityComparer.Instance);
    private readonly List<DBObject> _created = new();
    private readonly Transaction? _parent;
    private bool _ended;

    internal Transaction(TransactionManager manager, Transaction? parent)
    {
        TransactionManager = manager;
        _parent = parent;
    }

    public TransactionManager TransactionManager { get; }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

    /// <summary>
    /// The forceOpenOnLockedLayer argument is ignored: layers here have no lock, so opening an
    /// entity for write never fails, where AutoCAD throws eOnLockedLayer for an entity on a locked
    /// layer when the flag is false.
    /// </summary>
    public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        EnsureActive();
        DBObject target = id.Object ?? throw Errors.Status("eNullObjectId");
        if (target.Database is null)
            throw Errors.Status("ePermanentlyErased", id.ToString());
        if (target.IsErased && !openErased)
            throw Errors.Status("eWasErased", id.ToString());
        Track(target);
        if (mode == OpenMode.ForWrite)
            OpenForWrite(target);
        else if (target.Open.Mode is null)
            target.Open.Mode = OpenMode.ForRead;
        return target;
    }

    /// <summary>Takes a new object (already added to its owner) into the transaction, open for write.</summary>
    public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        EnsureActive();
        if (obj.Database is null)
            throw Errors.Status("eNoDatabase", "add the object to its owner first");
        // With add false the call does nothing here; in AutoCAD it takes the object back out of
        // the transaction.
        if (!add)
            return;
        if (!_opened.ContainsKey(obj))
            _opened[obj] = new Record { PreviousMode = null, PreviousOpener = null };
        if (!_created.Contains(obj))
            _created.Add(obj);
        obj.Open.Mode = OpenMode.ForWrite;
        obj.Open.By = this;
    }

    public virtual void Commit()
    {
        EnsureActive();
        if (_parent is not null && !TransactionManager.IsInnermost(this))
            throw Errors.Status("eNotTopTransaction");
        _ended = true;
        TransactionManager.Ended(this);
        if (_parent is { _ended: false })
            HandToParent(_parent);
        else
            Close();
    }

    public virtual void Abort()
    {
        if (_ended)
            return;
        _ended = true;
        TransactionManager.Ended(this);
        foreach (DBObject created in _created)
            created.Database?.RemoveObject(created);
        foreach ((DBObject target, Record record) in _opened)
        {
            if (record.Snapshot is not null)
                target.RestoreFrom(record.Snapshot);
        }

        Close();
    }

    public void Dispose()
    {
        if (!_ended)
            Abort();
        GC.SuppressFinalize(this);
    }

    /// <summary>Called by DBObject.UpgradeOpen on an object this transaction opened.</summary>
    internal void OpenForWrite(DBObject target)
    {
        Record record = Track(target);
        record.Snapshot ??= _created.Contains(target) ? null : target.TakeSnapshot();
        target.Open.Mode = OpenMode.ForWrite;
    }

    private Record Track(DBObject target)
    {
        if (!_opened.TryGetValue(target, out Record? record))
        {
            record = new Record { PreviousMode = target.Open.Mode, PreviousOpener = target.Open.By };
            _opened[target] = record;
        }

        target.Open.By = this;
        return record;
    }

    private void HandToParent(Transaction parent)
    {
        foreach ((DBObject target, Record record) in _opened)
        {
            if (parent._opened.TryGetValue(target, out Record? outer))
                outer.Snapshot ??= record.Snapshot;
            else
                parent._opened[target] = record;
            target.Open.By = parent;
        }

        parent._created.AddRange(_created.Where(c => !parent._created.Contains(c)));
    }

    private void Close()
    {
        foreach ((DBObject target, Record record) in _opened)
        {
            if (target.Open.By != this)
                continue;
            target.Open.Mode = record.PreviousMode;
            target.Open.By = record.PreviousOpener;
        }

        _opened.Clear();
        _created.Clear();
    }

    private void EnsureActive()
    {
        if (_ended)
            throw Errors.Status("eNoActiveTransactions", "the transaction has ended");
    }
}

/// <summary>A transaction outside the manager's stack (it is never the TopTransaction).</summary>
public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(TransactionManager manager)
        : base(manager, null)
    {
    }
}

// ---------------------------------------------------------------------------------------------------------------
// Objects
// ---------------------------------------------------------------------------------------------------------------

/// <summary>How an object is open now: closed (null), for read or for write, and by which transaction.</summary>
internal sealed class OpenState
{
    internal OpenMode? Mode;
    internal Transaction? By;
}

public abstract class DBObject : IDisposable
{
    private static readonly Dictionary<Type, FieldInfo[]> FieldsByType = new();

    // Not part of the object's state: a rollback leaves it alone.
    internal OpenState Open = new();

    // XData by application, each group starting with its (1001, name); replaced, never changed in place.
    private ImmutableList<TypedValue[]> _xdata = ImmutableList<TypedValue[]>.Empty;
    private ObjectId _extensionDictionary;
    private bool _erased;

    public ObjectId ObjectId => Database is null ? ObjectId.Null : new ObjectId(this);

    public ObjectId OwnerId { get; internal set; }

    public Handle Handle { get; internal set; }

    /// <summary>The drawing that holds the object; null until it is added to an owner.</summary>
    public Database? Database { get; internal set; }

    public bool IsErased => _erased;

    /// <summary>True for an object not (yet) in a drawing, and for one open for write.</summary>
    public bool IsWriteEnabled => Database is null || Open.Mode == OpenMode.ForWrite;

    public ObjectId ExtensionDictionary => _extensionDictionary;

    /// <summary>Opens the object for write in the transaction that opened it for read.</summary>
    public void UpgradeOpen()
    {
        if (IsWriteEnabled)
            return;
        if (Open.By is { } transaction)
            transaction.OpenForWrite(this);
        else
            throw Errors.Status("eNotOpenForRead");
    }

    public void Erase() => Erase(true);

    public void Erase(bool erasing)
    {
        AssertWriteEnabled();
        _erased = erasing;
    }

    public void CreateExtensionDictionary()
    {
        AssertWriteEnabled();
        if (Database is null)
            throw Errors.Status("eNoDatabase");
        if (!_extensionDictionary.IsNull && !_extensionDictionary.IsErased)
            return;
        var dictionary = new DBDictionary();
        _extensionDictionary = Database.AddObject(dictionary, ObjectId);
        dictionary.Open.Mode = null;
    }

    /// <summary>
    ///     Every application's XData, one group after another, or null when the object has none. Setting it replaces the
    ///     data of each application named in the buffer (a lone (1001, name) removes that application's data) and
    ///     keeps the others'.
    /// </summary>
    public ResultBuffer? XData
    {
        get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.SelectMany(g => g).ToArray());
        set
        {
            AssertWriteEnabled();
            if (value is null)
                return;
            TypedValue[] values = value.AsArray();
            if (values.Length == 0)
                return;
            if (values[0].TypeCode != (int)DxfCode.ExtendedDataRegAppName)
                throw Errors.Status("eBadDxfSequence", "XData starts with a 1001 application name");
            ImmutableList<TypedValue[]> result = _xdata;
            int start = 0;
            while (start < values.Length)
            {
                int end = start + 1;
                while (end < values.Length && values[end].TypeCode != (int)DxfCode.ExtendedDataRegAppName)
                    end++;
                string application = values[start].Value as string ??
                                     throw Errors.Status("eBadDxfSequence", "the application name is not text");
                if (Database is not null &&
                    !Database.Get<RegAppTable>(Database.RegAppTableId).Has(application))
                    throw Errors.Status("eRegappIdNotFound", application);
                TypedValue[] group = values[start..end].Select((v, i) => i == 0 ? v : v.Stored()).ToArray();
                int existing = result.FindIndex(g => SameName(g[0], application));
                if (existing >= 0)
                    result = group.Length == 1 ? result.RemoveAt(existing) : result.SetItem(existing, group);
                else if (group.Length > 1)
                    result = result.Add(group);
                start = end;
            }

            // No size check is made, so any amount of XData is kept; AutoCAD refuses more than
            // about 16 KB of XData on one object.
            _xdata = result;
        }
    }

    /// <summary>[(1001, application), values...] of one application, or null.</summary>
    public ResultBuffer? GetXDataForApplication(string applicationName)
    {
        TypedValue[]? group = _xdata.FirstOrDefault(g => SameName(g[0], applicationName));
        return group is null ? null : new ResultBuffer(group);
    }

    /// <summary>
    /// The body is empty: an object never added to a drawing lives on until it is collected,
    /// whereas AutoCAD's Dispose deletes such an object's unmanaged part at once.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    private static bool SameName(TypedValue value, string name) =>
        string.Equals(value.Value as string, name, StringComparison.OrdinalIgnoreCase);

    protected internal void AssertWriteEnabled()
    {
        if (!IsWriteEnabled)
            throw Errors.Status("eNotOpenForWrite", GetType().Name + " " + Handle);
    }

    /// <summary>Called when the object joins a drawing (to bring along what was added to it before).</summary>
    internal virtual void OnAddedToDatabase()
    {
    }

    // Every collection in an object's state is immutable and replaced on change, so a shallow copy is a snapshot.
    internal DBObject TakeSnapshot() => (DBObject)MemberwiseClone();

    internal void RestoreFrom(DBObject snapshot)
    {
        foreach (FieldInfo field in StateFields(GetType()))
            field.SetValue(this, field.GetValue(snapshot));
    }

    private static FieldInfo[] StateFields(Type type)
    {
        lock (FieldsByType)
        {
            if (FieldsByType.TryGetValue(type, out FieldInfo[]? fields))
                return fields;
            var list = new List<FieldInfo>();
            for (Type? t = type; t is not null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                          BindingFlags.DeclaredOnly)
                    .Where(f => f.Name != nameof(Open) && f.Name != "<" + nameof(Database) + ">k__BackingField" &&
                                f.Name != "<" + nameof(Handle) + ">k__BackingField"));
            return FieldsByType[type] = list.ToArray();
        }
    }
}

// ---------------------------------------------------------------------------------------------------------------
// Dictionaries and records
// ---------------------------------------------------------------------------------------------------------------

public readonly struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }

    public ObjectId Value { get; }
}

/// <summary>Objects by name (names compare without case); enumerates DBDictionaryEntry.</summary>
public class DBDictionary : DBObject, IEnumerable
{
    private ImmutableList<DBDictionaryEntry> _entries = ImmutableList<DBDictionaryEntry>.Empty;

    public int Count => Entries().Count();

    public bool Contains(string searchKey) => Find(searchKey) is not null;

    public bool Contains(ObjectId id) => Entries().Any(e => e.Value == id);

    public ObjectId GetAt(string entryName) =>
        Find(entryName)?.Value ?? throw Errors.Status("eKeyNotFound", entryName);

    /// <summary>Adds or replaces an entry; a replaced object is erased, as AutoCAD does.</summary>
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        AssertWriteEnabled();
        if (string.IsNullOrEmpty(searchKey))
            throw Errors.Status("eInvalidKey");
        if (Find(searchKey) is { } old)
        {
            if (old.Value.Object == newValue)
                return old.Value;
            if (old.Value.Object is { } replaced && !replaced.IsErased)
                replaced.EraseDirectly();
            _entries = _entries.RemoveAll(e => string.Equals(e.Key, searchKey, StringComparison.OrdinalIgnoreCase));
        }

        ObjectId id = newValue.Database is null
            ? (Database ?? throw Errors.Status("eNoDatabase", "add the dictionary to the drawing first"))
            .AddObject(newValue, ObjectId)
            : newValue.ObjectId;
        newValue.OwnerId = ObjectId;
        _entries = _entries.Add(new DBDictionaryEntry(searchKey, id));
        return id;
    }

    public ObjectId Remove(string key)
    {
        AssertWriteEnabled();
        DBDictionaryEntry entry = Find(key) ?? throw Errors.Status("eKeyNotFound", key);
        _entries = _entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        return entry.Value;
    }

    public void Remove(ObjectId objId)
    {
        AssertWriteEnabled();
        if (!Contains(objId))
            throw Errors.Status("eKeyNotFound", objId.ToString());
        _entries = _entries.RemoveAll(e => e.Value == objId);
    }

    public IEnumerator GetEnumerator() => Entries().ToList().GetEnumerator();

    internal IEnumerable<DBDictionaryEntry> Entries() =>
        _entries.Where(e => e.Value.Object is { IsErased: false, Database: not null });

    /// <summary>An entry made while the drawing is built (no open modes yet).</summary>
    internal ObjectId AddEntry(string key, DBObject value)
    {
        ObjectId id = value.Database is null ? Database!.AddObject(value, ObjectId) : value.ObjectId;
        value.Open.Mode = null;
        _entries = _entries.Add(new DBDictionaryEntry(key, id));
        return id;
    }

    private DBDictionaryEntry? Find(string key)
    {
        foreach (DBDictionaryEntry entry in Entries())
            if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                return entry;
        return null;
    }
}

internal static class DBObjectExtensions
{
    /// <summary>Erase without the write check (a dictionary erasing the object it replaces).</summary>
    internal static void EraseDirectly(this DBObject target)
    {
        OpenMode? mode = target.Open.Mode;
        target.Open.Mode = OpenMode.ForWrite;
        target.Erase();
        target.Open.Mode = mode;
    }
}

/// <summary>Data kept in a dictionary (an extension dictionary, usually).</summary>
public class Xrecord : DBObject
{
    private TypedValue[] _data = Array.Empty<TypedValue>();

    public ResultBuffer? Data
    {
        get => _data.Length == 0 ? null : new ResultBuffer(_data);
        set
        {
            AssertWriteEnabled();
            _data = value?.AsArray().Select(v => v.Stored()).ToArray() ?? Array.Empty<TypedValue>();
        }
    }
}

public abstract class SymbolTable : DBObject, IEnumerable
{
    private ImmutableList<ObjectId> _records = ImmutableList<ObjectId>.Empty;

    /// <summary>The record of this name (without case), or an eKeyNotFound exception.</summary>
    public ObjectId this[string key] => Find(key) ?? throw Errors.Status("eKeyNotFound", key);

    public bool Has(string key) => Find(key) is not null;

    public bool Has(ObjectId id) => Records().Any(r => r.ObjectId == id);

    public ObjectId Add(SymbolTableRecord value)
    {
        AssertWriteEnabled();
        return AddRecord(value);
    }

    public IEnumerator GetEnumerator() => Records().Select(r => r.ObjectId).ToList().GetEnumerator();

    internal IEnumerable<SymbolTableRecord> Records() =>
        _records.Select(id => id.Object).OfType<SymbolTableRecord>().Where(r => r is { IsErased: false, Database: not null });

    internal abstract Type RecordType { get; }

    internal ObjectId AddRecord(SymbolTableRecord value)
    {
        if (!RecordType.IsInstanceOfType(value))
            throw Errors.Status("eWrongObjectType", value.GetType().Name + " in " + GetType().Name);
        if (string.IsNullOrEmpty(value.Name))
            throw Errors.Status("eInvalidInput", "a record needs a name");
        if (Has(value.Name))
            throw Errors.Status("eDuplicateRecordName", value.Name);
        Database database = Database ?? throw Errors.Status("eNoDatabase");
        ObjectId id = value.Database is null ? database.AddObject(value, ObjectId) : value.ObjectId;
        _records = _records.Add(id);
        return id;
    }

    private ObjectId? Find(string key)
    {
        foreach (SymbolTableRecord record in Records())
            if (string.Equals(record.Name, key, StringComparison.OrdinalIgnoreCase))
                return record.ObjectId;
        return null;
    }
}

public abstract class SymbolTableRecord : DBObject
{
    private string _name = "";

    public string Name
    {
        get => _name;
        set
        {
            AssertWriteEnabled();
            _name = value;
        }
    }
}

public sealed class BlockTable : SymbolTable
{
    internal override Type RecordType => typeof(BlockTableRecord);
}

public sealed class LayerTable : SymbolTable
{
    internal override Type RecordType => typeof(LayerTableRecord);
}

public sealed class TextStyleTable : SymbolTable
{
    internal override Type RecordType => typeof(TextStyleTableRecord);
}

public sealed class RegAppTable : SymbolTable
{
    internal override Type RecordType => typeof(RegAppTableRecord);
}

/// <summary>A block: model space, a layout's paper space, or a block definition. Enumerates its entities' ids.</summary>
public class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";

    private ImmutableList<Entity> _entities = ImmutableList<Entity>.Empty;
    private Point3d _origin;

    public Point3d Origin
    {
        get => _origin;
        set
        {
            AssertWriteEnabled();
            _origin = value;
        }
    }

    /// <summary>True for model space and the paper-space blocks of layouts.</summary>
    public bool IsLayout => Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) ||
                            Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);

    public ObjectId LayoutId { get; internal set; }

    /// <summary>Adds the entity to this block (and so to the drawing); the entity's owner becomes this block.</summary>
    public ObjectId AppendEntity(Entity entity)
    {
        AssertWriteEnabled();
        if (entity.Database is not null)
            throw Errors.Status("eAlreadyInDb");
        _entities = _entities.Add(entity);
        if (Database is null)
            return ObjectId.Null; // joins the drawing with this block
        return AddToDatabase(entity);
    }

    /// <summary>The ids of the entities that are not erased, in the order they were added.</summary>
    public IEnumerator GetEnumerator() => Entities().Select(e => e.ObjectId).ToList().GetEnumerator();

    internal IEnumerable<Entity> Entities() => _entities.Where(e => e is { IsErased: false, Database: not null });

    internal override void OnAddedToDatabase()
    {
        foreach (Entity entity in _entities.Where(e => e.Database is null))
        {
            AddToDatabase(entity);
            entity.Open.Mode = null;
        }
    }

    private ObjectId AddToDatabase(Entity entity)
    {
        Database database = Database!;
        entity.TakeDefaultsIfMissing(database);
        return database.AddObject(entity, ObjectId);
    }
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    private Color _color = Color.FromColorIndex(ColorMethod.ByAci, 7);
    private bool _isFrozen, _isOff;
    private LineWeight _lineWeight = LineWeight.ByLineWeightDefault;

    public Color Color
    {
        get => _color;
        set
        {
            AssertWriteEnabled();
            _color = value;
        }
    }

    public bool IsFrozen
    {
        get => _isFrozen;
        set
        {
            AssertWriteEnabled();
            _isFrozen = value;
        }
    }

    public bool IsOff
    {
        get => _isOff;
        set
        {
            AssertWriteEnabled();
            _isOff = value;
        }
    }

    public LineWeight LineWeight
    {
        get => _lineWeight;
        set
        {
            AssertWriteEnabled();
            _lineWeight = value;
        }
    }
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    private string _fileName = "", _bigFontFileName = "";
    private FontDescriptor _font = new("", false, false, 0, 0);
    private double _xScale = 1, _textSize, _obliquingAngle;
    private bool _isVertical, _isShapeFile;
    private byte _flagBits;

    public string FileName
    {
        get => _fileName;
        set
        {
            AssertWriteEnabled();
            _fileName = value;
        }
    }

    public string BigFontFileName
    {
        get => _bigFontFileName;
        set
        {
            AssertWriteEnabled();
            _bigFontFileName = value;
        }
    }

    public FontDescriptor Font
    {
        get => _font;
        set
        {
            AssertWriteEnabled();
            _font = value;
        }
    }

    public double XScale
    {
        get => _xScale;
        set
        {
            AssertWriteEnabled();
            _xScale = value;
        }
    }

    public double TextSize
    {
        get => _textSize;
        set
        {
            AssertWriteEnabled();
            _textSize = value;
        }
    }

    public double ObliquingAngle
    {
        get => _obliquingAngle;
        set
        {
            AssertWriteEnabled();
            _obliquingAngle = value;
        }
    }

    public bool IsVertical
    {
        get => _isVertical;
        set
        {
            AssertWriteEnabled();
            _isVertical = value;
        }
    }

    public bool IsShapeFile
    {
        get => _isShapeFile;
        set
        {
            AssertWriteEnabled();
            _isShapeFile = value;
        }
    }

    /// <summary>2: drawn backwards; 4: drawn upside down.</summary>
    public byte FlagBits
    {
        get => _flagBits;
        set
        {
            AssertWriteEnabled();
            _flagBits = value;
        }
    }
}

public sealed class RegAppTableRecord : SymbolTableRecord
{
}

/// <summary>A view (what Editor.GetCurrentView gives): centre and size in display coordinates, target, direction, twist.</summary>
public sealed class ViewTableRecord : SymbolTableRecord
{
    private Point2d _centerPoint;
    private double _height = 1, _width = 1, _viewTwist;
    private Point3d _target;
    private Vector3d _viewDirection = Vector3d.ZAxis;

    public Point2d CenterPoint
    {
        get => _centerPoint;
        set
        {
            AssertWriteEnabled();
            _centerPoint = value;
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            AssertWriteEnabled();
            _height = value;
        }
    }

    public double Width
    {
        get => _width;
        set
        {
            AssertWriteEnabled();
            _width = value;
        }
    }

    public Point3d Target
    {
        get => _target;
        set
        {
            AssertWriteEnabled();
            _target = value;
        }
    }

    public Vector3d ViewDirection
    {
        get => _viewDirection;
        set
        {
            AssertWriteEnabled();
            _viewDirection = value;
        }
    }

    public double ViewTwist
    {
        get => _viewTwist;
        set
        {
            AssertWriteEnabled();
            _viewTwist = value;
        }
    }

    internal ViewTableRecord Copy() => new()
    {
        _centerPoint = _centerPoint,
        _height = _height,
        _width = _width,
        _target = _target,
        _viewDirection = _viewDirection,
        _viewTwist = _viewTwist,
    };
}

// ---------------------------------------------------------------------------------------------------------------
// Layouts
// ---------------------------------------------------------------------------------------------------------------

/// <summary>How a layout plots. A new layout plots its sheet (ISO A4 landscape, millimetres) at 1:1.</summary>
public class PlotSettings : DBObject
{
    private bool _modelType;
    private PlotPaperUnit _plotPaperUnits = PlotPaperUnit.Millimeters;
    private PlotRotation _plotRotation = PlotRotation.Degrees000;
    private Point2d _plotPaperSize = new(297, 210);
    private Extents2d _plotPaperMargins = new(5.79, 17.79, 5.79, 17.79);
    private PlotType _plotType = PlotType.Layout;
    private bool _useStandardScale = true;
    private StdScaleType _stdScaleType = StdScaleType.StdScale1To1;
    private Point2d _plotOrigin;
    private CustomScale _customPrintScale = new(1, 1);

    internal PlotSettings(bool modelType) => _modelType = modelType;

    public bool ModelType => _modelType;

    /// <summary>
    /// This setter and the other PlotSettings setters here write their field after a write check;
    /// in AutoCAD these properties are read-only and change only through PlotSettingsValidator.
    /// </summary>
    public PlotPaperUnit PlotPaperUnits
    {
        get => _plotPaperUnits;
        set
        {
            AssertWriteEnabled();
            _plotPaperUnits = value;
        }
    }

    public PlotRotation PlotRotation
    {
        get => _plotRotation;
        set
        {
            AssertWriteEnabled();
            _plotRotation = value;
        }
    }

    /// <summary>The paper's width and height, in millimetres.</summary>
    public Point2d PlotPaperSize
    {
        get => _plotPaperSize;
        set
        {
            AssertWriteEnabled();
            _plotPaperSize = value;
        }
    }

    /// <summary>The unprintable margins: left and bottom in MinPoint, right and top in MaxPoint (mm).</summary>
    public Extents2d PlotPaperMargins
    {
        get => _plotPaperMargins;
        set
        {
            AssertWriteEnabled();
            _plotPaperMargins = value;
        }
    }

    public PlotType PlotType
    {
        get => _plotType;
        set
        {
            AssertWriteEnabled();
            _plotType = value;
        }
    }

    public bool UseStandardScale
    {
        get => _useStandardScale;
        set
        {
            AssertWriteEnabled();
            _useStandardScale = value;
        }
    }

    public StdScaleType StdScaleType
    {
        get => _stdScaleType;
        set
        {
            AssertWriteEnabled();
            _stdScaleType = value;
        }
    }

    public Point2d PlotOrigin
    {
        get => _plotOrigin;
        set
        {
            AssertWriteEnabled();
            _plotOrigin = value;
        }
    }

    public CustomScale CustomPrintScale
    {
        get => _customPrintScale;
        set
        {
            AssertWriteEnabled();
            _customPrintScale = value;
        }
    }
}

public sealed class Layout : PlotSettings
{
    private readonly string _layoutName;
    private readonly int _tabOrder;

    internal Layout(string name, int tabOrder, ObjectId blockTableRecordId)
        : base(name == "Model")
    {
        _layoutName = name;
        _tabOrder = tabOrder;
        BlockTableRecordId = blockTableRecordId;
    }

    public string LayoutName => _layoutName;

    public int TabOrder => _tabOrder;

    public ObjectId BlockTableRecordId { get; }

    /// <summary>The layout's viewports; the first is the paper-space viewport itself, the others show model space.</summary>
    public ObjectIdCollection GetViewports() =>
        new(Viewports().Select(v => v.ObjectId).ToArray());

    internal IEnumerable<int> ViewportNumbers() => Viewports().Select(v => v.Number);

    private IEnumerable<Viewport> Viewports() =>
        (BlockTableRecordId.Object as BlockTableRecord)?.Entities().OfType<Viewport>() ?? Enumerable.Empty<Viewport>();

    /// <summary>What a paper layout holds once it is set up: the sheet's viewport and one model viewport inside the margins.</summary>
    internal void AddDefaultViewports(Database database, BlockTableRecord space)
    {
        Point2d size = PlotPaperSize;
        Extents2d margins = PlotPaperMargins;
        var sheet = new Viewport(1)
        {
            CenterPoint = new Point3d(size.X / 2, size.Y / 2, 0),
            Width = size.X,
            Height = size.Y,
        };
        double left = margins.MinPoint.X, bottom = margins.MinPoint.Y;
        double width = size.X - margins.MinPoint.X - margins.MaxPoint.X;
        double height = size.Y - margins.MinPoint.Y - margins.MaxPoint.Y;
        var model = new Viewport(2)
        {
            CenterPoint = new Point3d(left + width / 2, bottom + height / 2, 0),
            Width = width,
            Height = height,
        };
        foreach (Viewport viewport in new[] { sheet, model })
        {
            viewport.SetDatabaseDefaults(database);
            space.AppendEntity(viewport);
        }
    }
}

/// <summary>Switches layouts of the working drawing (CTAB).</summary>
public sealed class LayoutManager
{
    private LayoutManager()
    {
    }

    public static LayoutManager Current { get; } = new();

    public string CurrentLayout
    {
        get => Working.CurrentLayoutName;
        set => Working.SwitchLayout(value);
    }

    private static Database Working =>
        HostApplicationServices.WorkingDatabase ?? throw Errors.Status("eNoDatabase", "no working drawing");
}

// ---------------------------------------------------------------------------------------------------------------
// Entities
// ---------------------------------------------------------------------------------------------------------------

public abstract class Entity : DBObject
{
    private ObjectId _layerId;
    private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    private LineWeight _lineWeight = LineWeight.ByLayer;
    private Database? _defaults;

    /// <summary>The layer's name; setting it finds the layer in the entity's drawing (eKeyNotFound if there is none).</summary>
    public string Layer
    {
        get => (_layerId.Object as LayerTableRecord)?.Name ?? "";
        set
        {
            AssertWriteEnabled();
            Database database = Database ?? _defaults ?? HostApplicationServices.WorkingDatabase ??
                throw Errors.Status("eNoDatabase", "layer " + value);
            _layerId = database.Get<LayerTable>(database.LayerTableId)[value];
        }
    }

    public ObjectId LayerId
    {
        get => _layerId;
        set
        {
            AssertWriteEnabled();
            if (value.Object is not LayerTableRecord)
                throw Errors.Status("eWrongObjectType", "not a layer");
            _layerId = value;
        }
    }

    public Color Color
    {
        get => _color;
        set
        {
            AssertWriteEnabled();
            _color = value;
        }
    }

    /// <summary>0 by block, 256 by layer, else the AutoCAD Color Index.</summary>
    public int ColorIndex
    {
        get => _color.ColorIndex;
        set
        {
            AssertWriteEnabled();
            _color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }
    }

    public LineWeight LineWeight
    {
        get => _lineWeight;
        set
        {
            AssertWriteEnabled();
            _lineWeight = value;
        }
    }

    /// <summary>The box around the entity in world coordinates; eNullExtents for an entity with nothing to show.</summary>
    public Extents3d GeometricExtents
    {
        get
        {
            var builder = new ExtentsBuilder();
            CollectExtents(Matrix3d.Identity, builder, 0);
            return builder.IsEmpty ? throw Errors.Status("eNullExtents") : builder.Result;
        }
    }

    /// <summary>The box around the entity's own geometry (not around its parts' boxes), in world coordinates.</summary>
    public Extents3d GeometryExtentsBestFit() => GeometricExtents;

    /// <summary>Takes the drawing's current layer, colour by layer, line weight by layer (and its text defaults).</summary>
    public void SetDatabaseDefaults(Database database)
    {
        AssertWriteEnabled();
        _defaults = database;
        _layerId = database.Clayer;
        _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        _lineWeight = LineWeight.ByLayer;
        TakeTextDefaults(database);
    }

    public void SetDatabaseDefaults() =>
        SetDatabaseDefaults(HostApplicationServices.WorkingDatabase ?? throw Errors.Status("eNoDatabase"));

    internal void TakeDefaultsIfMissing(Database database)
    {
        if (_layerId.IsNull)
            _layerId = database.Clayer;
        if (_defaults is null)
            TakeTextDefaults(database);
        _defaults ??= database;
    }

    internal virtual void TakeTextDefaults(Database database)
    {
    }

    /// <summary>Adds the entity's geometry, moved by <paramref name="transform" />, to the box.</summary>
    internal abstract void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth);
}

public abstract class Curve : Entity
{
    public abstract double StartParam { get; }

    public abstract double EndParam { get; }

    public bool Closed => IsClosed;

    public Point3d StartPoint => GetPointAtParameter(StartParam);

    public Point3d EndPoint => GetPointAtParameter(EndParam);

    public abstract Point3d GetPointAtParameter(double value);

    internal abstract bool IsClosed { get; }

    internal void CheckParameter(double value)
    {
        if (value < StartParam - 1e-9 || value > EndParam + 1e-9 || double.IsNaN(value))
            throw Errors.Status("eInvalidInput", "parameter " + value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The point a fraction along a straight (bulge 0) or arc segment of a polyline.</summary>
    internal static Point2d SegmentPoint(Point2d start, Point2d end, double bulge, double fraction)
    {
        if (Math.Abs(bulge) < 1e-12 || start == end)
            return new Point2d(start.X + (end.X - start.X) * fraction, start.Y + (end.Y - start.Y) * fraction);
        double sweep = 4 * Math.Atan(bulge);
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        double offset = chord / 2 / Math.Tan(sweep / 2);
        // The centre is to the left of the chord for a counterclockwise (positive) arc under a half circle.
        double cx = (start.X + end.X) / 2 - dy / chord * offset;
        double cy = (start.Y + end.Y) / 2 + dx / chord * offset;
        double radius = Math.Sqrt((start.X - cx) * (start.X - cx) + (start.Y - cy) * (start.Y - cy));
        double angle = Math.Atan2(start.Y - cy, start.X - cx) + sweep * fraction;
        return new Point2d(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));
    }

    /// <summary>Points along a polyline segment, enough to bound an arc.</summary>
    internal static IEnumerable<Point2d> SegmentOutline(Point2d start, Point2d end, double bulge)
    {
        int steps = Math.Abs(bulge) < 1e-12 ? 1 : 32;
        for (int i = 0; i <= steps; i++)
            yield return SegmentPoint(start, end, bulge, (double)i / steps);
    }
}

public sealed class Line : Curve
{
    private Point3d _startPoint, _endPoint;

    public Line()
    {
    }

    public Line(Point3d pointer1, Point3d pointer2)
    {
        _startPoint = pointer1;
        _endPoint = pointer2;
    }

    public new Point3d StartPoint
    {
        get => _startPoint;
        set
        {
            AssertWriteEnabled();
            _startPoint = value;
        }
    }

    public new Point3d EndPoint
    {
        get => _endPoint;
        set
        {
            AssertWriteEnabled();
            _endPoint = value;
        }
    }

    public double Length => _startPoint.DistanceTo(_endPoint);

    public override double StartParam => 0;

    /// <summary>A line's parameter is the distance from its start.</summary>
    public override double EndParam => Length;

    internal override bool IsClosed => false;

    public override Point3d GetPointAtParameter(double value)
    {
        CheckParameter(value);
        double length = Length;
        return length == 0 ? _startPoint : _startPoint + (_endPoint - _startPoint) * (value / length);
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        extents.Add(_startPoint.TransformBy(transform));
        extents.Add(_endPoint.TransformBy(transform));
    }
}

public sealed class Circle : Curve
{
    private Point3d _center;
    private Vector3d _normal = Vector3d.ZAxis;
    private double _radius;

    public Circle()
    {
    }

    public Circle(Point3d center, Vector3d normal, double radius)
    {
        _center = center;
        _normal = normal.GetNormal();
        _radius = radius;
    }

    public Point3d Center
    {
        get => _center;
        set
        {
            AssertWriteEnabled();
            _center = value;
        }
    }

    public Vector3d Normal
    {
        get => _normal;
        set
        {
            AssertWriteEnabled();
            _normal = value.GetNormal();
        }
    }

    public override double StartParam => 0;

    /// <summary>A circle's parameter is the angle from its plane's X axis, 0 to 2π.</summary>
    public override double EndParam => 2 * Math.PI;

    internal override bool IsClosed => true;

    public override Point3d GetPointAtParameter(double value)
    {
        CheckParameter(value);
        (Vector3d x, Vector3d y) = Matrix3d.ArbitraryAxes(_normal);
        return _center + x * (_radius * Math.Cos(value)) + y * (_radius * Math.Sin(value));
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        (Vector3d x, Vector3d y) = Matrix3d.ArbitraryAxes(_normal);
        extents.AddEllipse(_center.TransformBy(transform), (x * _radius).TransformBy(transform),
            (y * _radius).TransformBy(transform));
    }
}

/// <summary>A lightweight polyline: 2D vertices with bulges in the plane of its normal at its elevation.</summary>
public sealed class Polyline : Curve
{
    private readonly record struct Vertex(Point2d Point, double Bulge);

    private ImmutableList<Vertex> _vertices = ImmutableList<Vertex>.Empty;
    private bool _closed;
    private double _elevation;
    private Vector3d _normal = Vector3d.ZAxis;

    public int NumberOfVertices => _vertices.Count;

    public new bool Closed
    {
        get => _closed;
        set
        {
            AssertWriteEnabled();
            _closed = value;
        }
    }

    public double Elevation
    {
        get => _elevation;
        set
        {
            AssertWriteEnabled();
            _elevation = value;
        }
    }

    public Vector3d Normal
    {
        get => _normal;
        set
        {
            AssertWriteEnabled();
            _normal = value.GetNormal();
        }
    }

    /// <summary>
    /// The startWidth and endWidth arguments are dropped, as a vertex here keeps only its point and
    /// bulge; AutoCAD stores both widths with the vertex.
    /// </summary>
    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        AssertWriteEnabled();
        if (index < 0 || index > _vertices.Count)
            throw Errors.Status("eInvalidIndex", index.ToString(CultureInfo.InvariantCulture));
        _vertices = _vertices.Insert(index, new Vertex(pt, bulge));
    }

    /// <summary>The vertex in world coordinates.</summary>
    public Point3d GetPoint3dAt(int value)
    {
        CheckIndex(value);
        return ToWorld(_vertices[value].Point);
    }

    public override double StartParam => 0;

    /// <summary>A polyline's parameter is the vertex index: n - 1 at the last vertex, n back at the first when closed.</summary>
    public override double EndParam => _vertices.Count == 0 ? 0 : _closed ? _vertices.Count : _vertices.Count - 1;

    internal override bool IsClosed => _closed;

    public override Point3d GetPointAtParameter(double value)
    {
        if (_vertices.Count == 0)
            throw Errors.Status("eDegenerateGeometry", "no vertices");
        CheckParameter(value);
        int segment = Math.Min((int)Math.Floor(value), Math.Max(0, (int)EndParam - 1));
        if (_vertices.Count == 1)
            return ToWorld(_vertices[0].Point);
        double fraction = value - segment;
        Vertex start = _vertices[segment];
        Vertex end = _vertices[(segment + 1) % _vertices.Count];
        return ToWorld(SegmentPoint(start.Point, end.Point, start.Bulge, fraction));
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        int segments = _closed ? _vertices.Count : _vertices.Count - 1;
        if (_vertices.Count == 1)
            extents.Add(ToWorld(_vertices[0].Point).TransformBy(transform));
        for (int i = 0; i < segments; i++)
        {
            Vertex start = _vertices[i];
            Vertex end = _vertices[(i + 1) % _vertices.Count];
            foreach (Point2d point in SegmentOutline(start.Point, end.Point, start.Bulge))
                extents.Add(ToWorld(point).TransformBy(transform));
        }
    }

    private Point3d ToWorld(Point2d point) =>
        new Point3d(point.X, point.Y, _elevation).TransformBy(Matrix3d.PlaneToWorld(_normal));

    private void CheckIndex(int index)
    {
        if (index < 0 || index >= _vertices.Count)
            throw Errors.Status("eInvalidIndex", index.ToString(CultureInfo.InvariantCulture));
    }
}

public sealed class Vertex2d : Entity
{
    private Point3d _position;

    /// <summary>The vertex in the polyline's own (OCS) coordinates.</summary>
    public Point3d Position
    {
        get => _position;
        set
        {
            AssertWriteEnabled();
            _position = value;
        }
    }

    public Vertex2dType VertexType { get; internal set; }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth) =>
        extents.Add(_position.TransformBy(transform));
}

public sealed class PolylineVertex3d : Entity
{
    private Point3d _position;

    public PolylineVertex3d()
    {
    }

    public PolylineVertex3d(Point3d point) => _position = point;

    public Point3d Position
    {
        get => _position;
        set
        {
            AssertWriteEnabled();
            _position = value;
        }
    }

    public Vertex3dType VertexType { get; internal set; }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth) =>
        extents.Add(_position.TransformBy(transform));
}

/// <summary>
///     A polyline whose vertices are objects of their own (Vertex2d / PolylineVertex3d); enumerates their ids. The
///     plug-in only reads such polylines, never makes one, so the stand-in's have no vertices.
/// </summary>
public abstract class VertexPolyline : Curve, IEnumerable
{
    public IEnumerator GetEnumerator() => Enumerable.Empty<ObjectId>().GetEnumerator();

    public override double StartParam => 0;

    public override double EndParam => 0;

    internal override bool IsClosed => false;

    public override Point3d GetPointAtParameter(double value) => throw Errors.Status("eDegenerateGeometry", "no vertices");

    /// <summary>
    /// Nothing is added, so GeometricExtents of any Polyline2d or Polyline3d here throws
    /// eNullExtents, where AutoCAD gives the box around the vertices.
    /// </summary>
    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
    }
}

public sealed class Polyline2d : VertexPolyline
{
    private double _elevation;
    private Vector3d _normal = Vector3d.ZAxis;

    public double Elevation
    {
        get => _elevation;
        set
        {
            AssertWriteEnabled();
            _elevation = value;
        }
    }

    public Vector3d Normal
    {
        get => _normal;
        set
        {
            AssertWriteEnabled();
            _normal = value.GetNormal();
        }
    }

    /// <summary>The vertex in world coordinates.</summary>
    public Point3d VertexPosition(Vertex2d vertex) =>
        new Point3d(vertex.Position.X, vertex.Position.Y, _elevation).TransformBy(Matrix3d.PlaneToWorld(_normal));
}

public sealed class Polyline3d : VertexPolyline
{
}

/// <summary>A filled triangle or quadrilateral (points in the order 0, 1, 3, 2 round its edge).</summary>
public sealed class Solid : Entity
{
    private ImmutableArray<Point3d> _points;

    public Solid() => _points = ImmutableArray.Create(Point3d.Origin, Point3d.Origin, Point3d.Origin, Point3d.Origin);

    public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3)
        : this(pointer1, pointer2, pointer3, pointer3)
    {
    }

    public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) =>
        _points = ImmutableArray.Create(pointer1, pointer2, pointer3, pointer4);

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        foreach (Point3d point in _points)
            extents.Add(point.TransformBy(transform));
    }
}

public sealed class DBPoint : Entity
{
    private Point3d _position;

    public DBPoint()
    {
    }

    public DBPoint(Point3d position) => _position = position;

    public Point3d Position
    {
        get => _position;
        set
        {
            AssertWriteEnabled();
            _position = value;
        }
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth) =>
        extents.Add(_position.TransformBy(transform));
}

/// <summary>A flat area bounded by a closed curve. The plug-in only names the type, so the stand-in's has no boundary.</summary>
public sealed class Region : Entity
{
    /// <summary>
    /// Nothing is added, so GeometricExtents of any Region here throws eNullExtents, where AutoCAD
    /// gives the box around the region's boundary.
    /// </summary>
    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
    }
}

/// <summary>Text width estimates: the stand-in has no fonts, so a character is 0.75 of the height, a wide (CJK) one 1.</summary>
internal static class TextMeasure
{
    internal static double Width(string line, double height, double widthFactor) =>
        line.Sum(c => c >= 0x1100 ? 1.0 : c == ' ' ? 0.5 : 0.75) * height * widthFactor;

    /// <summary>The four corners of the box [x0, x1] × [y0, y1] of a text plane at origin with these axes.</summary>
    internal static void AddBox(ExtentsBuilder extents, Matrix3d transform, Point3d origin, Vector3d x, Vector3d y,
        double x0, double x1, double y0, double y1)
    {
        foreach ((double u, double v) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
            extents.Add((origin + x * u + y * v).TransformBy(transform));
    }

    /// <summary>The text plane's X axis for this direction and normal (the direction laid into the plane).</summary>
    internal static (Vector3d X, Vector3d Y) Axes(Vector3d direction, Vector3d normal)
    {
        Vector3d n = normal.GetNormal();
        Vector3d x = direction - n * direction.DotProduct(n);
        x = x.Length < 1e-12 ? Matrix3d.ArbitraryAxes(n).X : x.GetNormal();
        return (x, n.CrossProduct(x).GetNormal());
    }
}

/// <summary>Single-line text.</summary>
public sealed class DBText : Entity
{
    private Point3d _position, _alignmentPoint;
    private double _height, _widthFactor = 1, _rotation;
    private string _textString = "";
    private ObjectId _textStyleId;
    private TextHorizontalMode _horizontalMode;
    private TextVerticalMode _verticalMode;
    private Vector3d _normal = Vector3d.ZAxis;

    /// <summary>The left end of the base line.</summary>
    public Point3d Position
    {
        get => _position;
        set
        {
            AssertWriteEnabled();
            _position = value;
        }
    }

    /// <summary>The point the text is aligned to when it is not left/base aligned (see AdjustAlignment).</summary>
    public Point3d AlignmentPoint
    {
        get => _alignmentPoint;
        set
        {
            AssertWriteEnabled();
            _alignmentPoint = value;
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            AssertWriteEnabled();
            _height = value;
        }
    }

    public double WidthFactor
    {
        get => _widthFactor;
        set
        {
            AssertWriteEnabled();
            _widthFactor = value;
        }
    }

    public double Rotation
    {
        get => _rotation;
        set
        {
            AssertWriteEnabled();
            _rotation = value;
        }
    }

    public Vector3d Normal
    {
        get => _normal;
        set
        {
            AssertWriteEnabled();
            _normal = value.GetNormal();
        }
    }

    public string TextString
    {
        get => _textString;
        set
        {
            AssertWriteEnabled();
            _textString = value ?? "";
        }
    }

    public ObjectId TextStyleId
    {
        get => _textStyleId;
        set
        {
            AssertWriteEnabled();
            _textStyleId = value;
        }
    }

    public TextHorizontalMode HorizontalMode
    {
        get => _horizontalMode;
        set
        {
            AssertWriteEnabled();
            _horizontalMode = value;
        }
    }

    public TextVerticalMode VerticalMode
    {
        get => _verticalMode;
        set
        {
            AssertWriteEnabled();
            _verticalMode = value;
        }
    }

    public bool IsDefaultAlignment =>
        _horizontalMode == TextHorizontalMode.TextLeft && _verticalMode == TextVerticalMode.TextBase;

    /// <summary>Moves Position so that the text sits at AlignmentPoint as its modes say.</summary>
    public void AdjustAlignment(Database alignmentDb)
    {
        AssertWriteEnabled();
        // The alignmentDb argument is not used, and Align and Fit leave Position as it is; AutoCAD
        // fits such text between Position and AlignmentPoint, changing its height (Align) or its
        // width factor (Fit).
        if (IsDefaultAlignment || _horizontalMode is TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit)
            return;
        double width = TextMeasure.Width(_textString, _height, _widthFactor);
        double dx = _horizontalMode switch
        {
            TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => -width / 2,
            TextHorizontalMode.TextRight => -width,
            _ => 0,
        };
        double dy = _horizontalMode == TextHorizontalMode.TextMid
            ? -_height / 2
            : _verticalMode switch
            {
                TextVerticalMode.TextVerticalMid => -_height / 2,
                TextVerticalMode.TextTop => -_height,
                _ => 0,
            };
        (Vector3d x, Vector3d y) = Axes();
        _position = _alignmentPoint + x * dx + y * dy;
    }

    internal override void TakeTextDefaults(Database database)
    {
        _textStyleId = database.Textstyle;
        if (_height == 0)
            _height = database.Textsize;
    }

    /// <summary>
    /// The box starts at Position on the base line and is as tall as Height, with its width
    /// estimated per character (0.75 of the height each, so "AB" at height 2 is 3 wide); AutoCAD
    /// measures the font's glyphs, so its extents differ.
    /// </summary>
    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        if (_textString.Length == 0)
            return;
        (Vector3d x, Vector3d y) = Axes();
        TextMeasure.AddBox(extents, transform, _position, x, y, 0,
            TextMeasure.Width(_textString, _height, _widthFactor), 0, _height);
    }

    private (Vector3d X, Vector3d Y) Axes()
    {
        (Vector3d ax, Vector3d ay) = Matrix3d.ArbitraryAxes(_normal);
        Vector3d x = ax * Math.Cos(_rotation) + ay * Math.Sin(_rotation);
        return (x, _normal.CrossProduct(x).GetNormal());
    }
}

/// <summary>Multi-line text. <see cref="Contents" /> holds format codes; <see cref="Text" /> is the text without them.</summary>
public sealed class MText : Entity
{
    private string _contents = "";
    private double _textHeight, _width, _backgroundScaleFactor = 1.5;
    private AttachmentPoint _attachment = AttachmentPoint.TopLeft;
    private Point3d _location;
    private Vector3d _direction = Vector3d.XAxis, _normal = Vector3d.ZAxis;
    private ObjectId _textStyleId;
    private bool _backgroundFill, _useBackgroundColor;
    private Color _backgroundFillColor = Color.FromColorIndex(ColorMethod.ByAci, 7);

    public string Contents
    {
        get => _contents;
        set
        {
            AssertWriteEnabled();
            _contents = value ?? "";
        }
    }

    /// <summary>The contents without format codes; paragraph breaks (\P) become line breaks.</summary>
    public string Text => StripFormatting(_contents);

    public double TextHeight
    {
        get => _textHeight;
        set
        {
            AssertWriteEnabled();
            _textHeight = value;
        }
    }

    /// <summary>The wrapping width; 0 is no wrapping.</summary>
    public double Width
    {
        get => _width;
        set
        {
            AssertWriteEnabled();
            _width = value;
        }
    }

    public AttachmentPoint Attachment
    {
        get => _attachment;
        set
        {
            AssertWriteEnabled();
            _attachment = value;
        }
    }

    public Point3d Location
    {
        get => _location;
        set
        {
            AssertWriteEnabled();
            _location = value;
        }
    }

    public Vector3d Direction
    {
        get => TextMeasure.Axes(_direction, _normal).X;
        set
        {
            AssertWriteEnabled();
            _direction = value.GetNormal();
        }
    }

    public Vector3d Normal
    {
        get => _normal;
        set
        {
            AssertWriteEnabled();
            _normal = value.GetNormal();
        }
    }

    /// <summary>The angle of Direction from the X axis of the text's plane.</summary>
    public double Rotation
    {
        get
        {
            (Vector3d ax, Vector3d ay) = Matrix3d.ArbitraryAxes(_normal);
            Vector3d x = Direction;
            double angle = Math.Atan2(x.DotProduct(ay), x.DotProduct(ax));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        set
        {
            AssertWriteEnabled();
            (Vector3d ax, Vector3d ay) = Matrix3d.ArbitraryAxes(_normal);
            _direction = ax * Math.Cos(value) + ay * Math.Sin(value);
        }
    }

    public ObjectId TextStyleId
    {
        get => _textStyleId;
        set
        {
            AssertWriteEnabled();
            _textStyleId = value;
        }
    }

    public bool BackgroundFill
    {
        get => _backgroundFill;
        set
        {
            AssertWriteEnabled();
            _backgroundFill = value;
        }
    }

    public bool UseBackgroundColor
    {
        get => _useBackgroundColor;
        set
        {
            AssertWriteEnabled();
            _useBackgroundColor = value;
        }
    }

    public Color BackgroundFillColor
    {
        get => _backgroundFillColor;
        set
        {
            AssertWriteEnabled();
            _backgroundFillColor = value;
        }
    }

    public double BackgroundScaleFactor
    {
        get => _backgroundScaleFactor;
        set
        {
            AssertWriteEnabled();
            if (value is < 1 or > 5)
                throw Errors.Status("eInvalidInput", "background scale factor " + value);
            _backgroundScaleFactor = value;
        }
    }

    internal override void TakeTextDefaults(Database database)
    {
        _textStyleId = database.Textstyle;
        if (_textHeight == 0)
            _textHeight = database.Textsize;
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        (double width, double height) = Measure();
        if (width == 0 && height == 0)
            return;
        int column = ((int)_attachment - 1) % 3, row = ((int)_attachment - 1) / 3;
        double x0 = -width * column / 2.0;
        double y1 = row switch { 0 => 0, 1 => height / 2, _ => height };
        (Vector3d x, Vector3d y) = TextMeasure.Axes(_direction, _normal);
        TextMeasure.AddBox(extents, transform, _location, x, y, x0, x0 + width, y1 - height, y1);
    }

    /// <summary>Lines are 5/3 of the text height apart; a line wider than Width wraps.</summary>
    private (double Width, double Height) Measure()
    {
        string text = Text;
        if (text.Length == 0)
            return (0, 0);
        double widest = 0;
        int lines = 0;
        foreach (string line in text.Split('\n'))
        {
            double width = TextMeasure.Width(line.TrimEnd('\r'), _textHeight, 1);
            widest = Math.Max(widest, width);
            lines += _width > 0 && width > _width ? (int)Math.Ceiling(width / _width) : 1;
        }

        return (_width > 0 ? _width : widest, _textHeight * (1 + (lines - 1) * 5.0 / 3));
    }

    internal static string StripFormatting(string contents)
    {
        var text = new StringBuilder(contents.Length);
        for (int i = 0; i < contents.Length; i++)
        {
            char c = contents[i];
            if (c is '{' or '}')
                continue;
            if (c == '%' && i + 2 < contents.Length && contents[i + 1] == '%')
            {
                string? symbol = char.ToLowerInvariant(contents[i + 2]) switch
                {
                    'd' => "°",
                    'p' => "±",
                    'c' => "⌀",
                    '%' => "%",
                    _ => null,
                };
                if (symbol is not null)
                {
                    text.Append(symbol);
                    i += 2;
                    continue;
                }
            }

            if (c != '\\' || i + 1 >= contents.Length)
            {
                text.Append(c);
                continue;
            }

            char code = contents[++i];
            switch (code)
            {
                case '\\' or '{' or '}':
                    text.Append(code);
                    break;
                case 'P':
                    text.Append("\r\n");
                    break;
                case '~':
                    text.Append(' ');
                    break;
                case 'U' when i + 5 < contents.Length && contents[i + 1] == '+' &&
                              int.TryParse(contents.AsSpan(i + 2, 4), NumberStyles.HexNumber,
                                  CultureInfo.InvariantCulture, out int unicode):
                    text.Append((char)unicode);
                    i += 5;
                    break;
                case 'S':
                {
                    // A stacked fraction "\Snum^den;" reads as "num/den".
                    int end = contents.IndexOf(';', i + 1);
                    string stack = end < 0 ? contents[(i + 1)..] : contents[(i + 1)..end];
                    text.Append(stack.Replace('^', '/').Replace('#', '/'));
                    i = end < 0 ? contents.Length : end;
                    break;
                }
                case 'f' or 'F' or 'H' or 'W' or 'Q' or 'T' or 'A' or 'C' or 'c' or 'p':
                {
                    int end = contents.IndexOf(';', i + 1);
                    i = end < 0 ? contents.Length : end;
                    break;
                }
                default:
                    // \L \l \O \o \K \k \N \X and the like only change how the text looks.
                    break;
            }
        }

        return text.ToString();
    }
}

/// <summary>An insertion of a block: position, rotation about its normal, scale.</summary>
public sealed class BlockReference : Entity
{
    private Point3d _position;
    private ObjectId _blockTableRecord;
    private double _rotation;
    private Scale3d _scaleFactors = new(1);
    private Vector3d _normal = Vector3d.ZAxis;

    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        _position = position;
        _blockTableRecord = blockTableRecord;
    }

    public Point3d Position
    {
        get => _position;
        set
        {
            AssertWriteEnabled();
            _position = value;
        }
    }

    public double Rotation
    {
        get => _rotation;
        set
        {
            AssertWriteEnabled();
            _rotation = value;
        }
    }

    public Scale3d ScaleFactors
    {
        get => _scaleFactors;
        set
        {
            AssertWriteEnabled();
            _scaleFactors = value;
        }
    }

    public Vector3d Normal
    {
        get => _normal;
        set
        {
            AssertWriteEnabled();
            _normal = value.GetNormal();
        }
    }

    public ObjectId BlockTableRecord
    {
        get => _blockTableRecord;
        set
        {
            AssertWriteEnabled();
            _blockTableRecord = value;
        }
    }

    /// <summary>The stand-in has no dynamic blocks: a reference is never dynamic, and its dynamic block is its block.</summary>
    public bool IsDynamicBlock => false;

    public ObjectId DynamicBlockTableRecord => _blockTableRecord;

    public string Name => (_blockTableRecord.Object as BlockTableRecord)?.Name ?? "";

    /// <summary>From the block's coordinates to the world: base point to origin, scale, rotate, into the normal's plane, to Position.</summary>
    public Matrix3d BlockTransform
    {
        get
        {
            Point3d origin = (_blockTableRecord.Object as BlockTableRecord)?.Origin ?? Point3d.Origin;
            return Matrix3d.Displacement(_position - Point3d.Origin) * Matrix3d.PlaneToWorld(_normal) *
                   Matrix3d.Rotation(_rotation, Vector3d.ZAxis, Point3d.Origin) *
                   Matrix3d.Axes(new Vector3d(_scaleFactors.X, 0, 0), new Vector3d(0, _scaleFactors.Y, 0),
                       new Vector3d(0, 0, _scaleFactors.Z)) *
                   Matrix3d.Displacement(Point3d.Origin - origin);
        }
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        if (depth > 32 || _blockTableRecord.Object is not BlockTableRecord block)
            return;
        Matrix3d inner = transform * BlockTransform;
        foreach (Entity entity in block.Entities())
            entity.CollectExtents(inner, extents, depth + 1);
    }
}

/// <summary>A raster image: its definition (the file) and its placement, whose axes carry the image's width and height.</summary>
public sealed class RasterImage : Entity
{
    private ObjectId _imageDefId;
    private CoordinateSystem3d _orientation = new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    private bool _imageTransparency, _showImage = true;

    /// <summary>Whether image definitions follow the images that use them (set once by the caller, as in AutoCAD).</summary>
    internal static bool ReactorsEnabled { get; private set; }

    public ObjectId ImageDefId
    {
        get => _imageDefId;
        set
        {
            AssertWriteEnabled();
            if (!value.IsNull && value.Object is not RasterImageDef)
                throw Errors.Status("eWrongObjectType", "not an image definition");
            _imageDefId = value;
        }
    }

    /// <summary>Origin (lower left), the bottom edge (its length is the width) and the left edge (the height).</summary>
    public CoordinateSystem3d Orientation
    {
        get => _orientation;
        set
        {
            AssertWriteEnabled();
            if (value.Xaxis.Length == 0 || value.Yaxis.Length == 0)
                throw Errors.Status("eInvalidInput", "an image axis has no length");
            _orientation = value;
        }
    }

    public bool ImageTransparency
    {
        get => _imageTransparency;
        set
        {
            AssertWriteEnabled();
            _imageTransparency = value;
        }
    }

    public bool ShowImage
    {
        get => _showImage;
        set
        {
            AssertWriteEnabled();
            _showImage = value;
        }
    }

    public static void EnableReactors(bool enable) => ReactorsEnabled = enable;

    /// <summary>Links the image to its definition (the definition then knows the image uses it).</summary>
    public void AssociateRasterDef(RasterImageDef imageDef)
    {
        AssertWriteEnabled();
        if (imageDef.Database is null)
            throw Errors.Status("eNoDatabase", "add the image definition to the image dictionary first");
        _imageDefId = imageDef.ObjectId;
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth)
    {
        Point3d o = _orientation.Origin;
        foreach (Point3d corner in new[]
                 {
                     o, o + _orientation.Xaxis, o + _orientation.Xaxis + _orientation.Yaxis, o + _orientation.Yaxis,
                 })
            extents.Add(corner.TransformBy(transform));
    }
}

/// <summary>
///     An image file a drawing uses. SourceFileName is the path as stored (absolute, or relative to the drawing's
///     folder); Load finds the file, reads its pixel size from its header (PNG, JPEG, BMP, GIF) and sets ActiveFileName
///     to the path found.
/// </summary>
public sealed class RasterImageDef : DBObject
{
    private const string DictionaryName = "ACAD_IMAGE_DICT";

    private string _sourceFileName = "", _activeFileName = "";
    private bool _isLoaded;
    private Vector2d _size;

    public string SourceFileName
    {
        get => _sourceFileName;
        set
        {
            AssertWriteEnabled();
            _sourceFileName = value ?? "";
            _isLoaded = false;
            _activeFileName = "";
        }
    }

    /// <summary>The full path of the file that was found; empty until it is.</summary>
    public string ActiveFileName => _activeFileName;

    public bool IsLoaded => _isLoaded;

    /// <summary>The image's size in pixels (0, 0 until it is loaded).</summary>
    public Vector2d Size => _size;

    /// <summary>Finds the file and reads its size; eFileNotFound when there is no such file, eInvalidInput when it is no image.</summary>
    public void Load()
    {
        // Only PNG, GIF, BMP and JPEG headers are read here; a file in another format AutoCAD can
        // attach, such as TIFF, throws eInvalidInput.
        AssertWriteEnabled();
        string path = LocateActivePath();
        (int width, int height) = ImageHeader.PixelSize(path) ??
                                  throw Errors.Status("eInvalidInput", "not an image: " + path);
        _activeFileName = path;
        _size = new Vector2d(width, height);
        _isLoaded = true;
    }

    /// <summary>The full path the stored name leads to: as given when absolute, else beside the drawing; eFileNotFound otherwise.</summary>
    public string LocateActivePath()
    {
        // Only the stored path and the drawing's folder are tried; AutoCAD also searches its
        // support file and project search paths before it reports the file missing.
        if (string.IsNullOrWhiteSpace(_sourceFileName))
            throw Errors.Status("eFileNotFound", "no file name");
        // AutoCAD (on Windows) takes either separator in a stored path.
        string stored = Path.DirectorySeparatorChar == '/' ? _sourceFileName.Replace('\\', '/') : _sourceFileName;
        if (Path.IsPathFullyQualified(stored))
        {
            if (File.Exists(stored))
                return Path.GetFullPath(stored);
        }

        string drawing = (Database ?? HostApplicationServices.WorkingDatabase)?.Filename ?? "";
        string? folder = drawing.Length == 0 ? null : Path.GetDirectoryName(Path.GetFullPath(drawing));
        if (folder is not null)
        {
            if (!Path.IsPathFullyQualified(stored))
            {
                string beside = Path.GetFullPath(Path.Combine(folder, stored));
                if (File.Exists(beside))
                    return beside;
            }

            // AutoCAD also looks for the bare file name in the drawing's folder.
            string byName = Path.Combine(folder, Path.GetFileName(stored));
            if (File.Exists(byName))
                return byName;
        }

        throw Errors.Status("eFileNotFound", _sourceFileName);
    }

    /// <summary>The named objects dictionary's ACAD_IMAGE_DICT, or the null id when the drawing has none yet.</summary>
    public static ObjectId GetImageDictionary(Database database)
    {
        var named = database.Get<DBDictionary>(database.NamedObjectsDictionaryId);
        return named.Contains(DictionaryName) ? named.GetAt(DictionaryName) : ObjectId.Null;
    }

    /// <summary>The image dictionary, made first if the drawing has none.</summary>
    public static ObjectId CreateImageDictionary(Database database)
    {
        ObjectId existing = GetImageDictionary(database);
        if (!existing.IsNull)
            return existing;
        var named = database.Get<DBDictionary>(database.NamedObjectsDictionaryId);
        return named.AddEntry(DictionaryName, new DBDictionary());
    }
}

/// <summary>Reads an image's pixel size from its header.</summary>
internal static class ImageHeader
{
    internal static (int Width, int Height)? PixelSize(string path)
    {
        byte[] head = new byte[32];
        int length;
        using (FileStream stream = File.OpenRead(path))
            length = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        ReadOnlySpan<byte> b = head.AsSpan(0, length);
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            return (BigEndian(b, 16), BigEndian(b, 20));
        if (b.Length >= 10 && b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F')
            return (b[6] | b[7] << 8, b[8] | b[9] << 8);
        if (b.Length >= 26 && b[0] == (byte)'B' && b[1] == (byte)'M')
            return (BitConverter.ToInt32(b[18..22]), Math.Abs(BitConverter.ToInt32(b[22..26])));
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            return Jpeg(path);
        return null;
    }

    private static int BigEndian(ReadOnlySpan<byte> b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    /// <summary>Walks the JPEG segments to the first start-of-frame, which holds the size.</summary>
    private static (int, int)? Jpeg(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        int at = 2;
        while (at + 9 < data.Length)
        {
            if (data[at] != 0xFF)
                return null;
            byte marker = data[at + 1];
            if (marker == 0xFF)
            {
                at++;
                continue;
            }

            int length = data[at + 2] << 8 | data[at + 3];
            bool frame = marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC);
            if (frame)
                return (data[at + 7] << 8 | data[at + 8], data[at + 5] << 8 | data[at + 6]);
            at += 2 + length;
        }

        return null;
    }
}

/// <summary>A layout's window on model space (number 1 is the sheet's own viewport).</summary>
public sealed class Viewport : Entity
{
    private readonly int _number;
    private Point3d _centerPoint;
    private double _width, _height, _twistAngle;

    public Viewport()
        : this(-1)
    {
    }

    internal Viewport(int number) => _number = number;

    public int Number => _number;

    public Point3d CenterPoint
    {
        get => _centerPoint;
        set
        {
            AssertWriteEnabled();
            _centerPoint = value;
        }
    }

    public double Width
    {
        get => _width;
        set
        {
            AssertWriteEnabled();
            _width = value;
        }
    }

    public double Height
    {
        get => _height;
        set
        {
            AssertWriteEnabled();
            _height = value;
        }
    }

    /// <summary>How far the model view is turned in this viewport, in radians.</summary>
    public double TwistAngle
    {
        get => _twistAngle;
        set
        {
            AssertWriteEnabled();
            _twistAngle = value;
        }
    }

    internal override void CollectExtents(Matrix3d transform, ExtentsBuilder extents, int depth) =>
        TextMeasure.AddBox(extents, transform, _centerPoint, Vector3d.XAxis, Vector3d.YAxis, -_width / 2, _width / 2,
            -_height / 2, _height / 2);
}
