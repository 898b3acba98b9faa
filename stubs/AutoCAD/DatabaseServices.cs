// A plain stand-in of the CAD host's database API for this project (not the real thing). A Database
// holds its objects in memory by handle; an ObjectId is a reference to one of them. Transactions
// hand the objects out and keep every change at once: Commit and Dispose change nothing. Files:
// see Database.cs.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead = 0, ForWrite = 1 }

public enum FileOpenMode { OpenForReadAndAllShare = 3 }

public enum DwgVersion { Current = 0, Newest = 1 }

public enum DuplicateRecordCloning { Ignore = 1, Replace = 2 }

public enum MeasurementValue { English = 0, Metric = 1 }

public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }

public enum LineWeight { ByLineWeightDefault = -3, ByLayer = -1 }

public enum DxfCode
{
    Text = 1,
    Real = 40,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
}

public readonly struct Handle
{
    public long Value { get; }
    public Handle(long value) { Value = value; }
    public override string ToString() => Value.ToString("X");
}

/// <summary>A reference to an object of a database; Null refers to none.</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal readonly DBObject Object;
    internal ObjectId(DBObject o) { Object = o; }

    public static ObjectId Null => default;
    public bool IsNull => Object == null;
    public bool IsErased => Object != null && Object.IsErased;
    public Handle Handle => Object?.Handle ?? default;
    public Database Database => Object?.Database;

    public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
    public override bool Equals(object? o) => o is ObjectId id && Equals(id);
    public override int GetHashCode() => Object == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Object);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => "(" + Handle + ")";
}

public class ObjectIdCollection : List<ObjectId>
{
    public ObjectIdCollection() { }
    public ObjectIdCollection(IEnumerable<ObjectId> ids) : base(ids) { }
}

// ---- extended data ----------------------------------------------------------------------------

public readonly struct TypedValue
{
    public short TypeCode { get; }
    public object Value { get; }
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
}

public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
{
    private readonly List<TypedValue> values;
    public ResultBuffer(params TypedValue[] values) { this.values = new List<TypedValue>(values); }
    public TypedValue[] AsArray() => values.ToArray();
    public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

// ---- objects ----------------------------------------------------------------------------------

public class DBObject : IDisposable
{
    internal Database database;
    internal long handle;
    internal ObjectId owner;
    internal bool erased;
    // The extended data, by application, each list starting with its 1001 name.
    internal List<List<TypedValue>> xdata = new();

    public ObjectId ObjectId => database == null ? ObjectId.Null : new ObjectId(this);
    public Database Database => database;
    public Handle Handle => new(handle);
    public bool IsErased => erased;

    public void Erase() => erased = true;
    /// <summary>
    /// Does nothing here, because objects are never opened in a mode, so an object got ForRead can
    /// be changed as it is. In the host, changing an object opened for read throws until
    /// UpgradeOpen opens it for write.
    /// </summary>
    public void UpgradeOpen() { }
    public void Dispose() { }

    internal virtual string DxfName => GetType().Name.ToUpperInvariant();
    public RXClass GetRXClass() => new(GetType().Name, DxfName);

    /// <summary>Setting replaces the data of each application named in the buffer and keeps the rest.</summary>
    public ResultBuffer XData
    {
        get => xdata.Count == 0 ? null : new ResultBuffer(xdata.SelectMany(g => g).ToArray());
        set
        {
            foreach (var tv in value ?? new ResultBuffer())
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    xdata.RemoveAll(g => string.Equals((string)g[0].Value, (string)tv.Value, StringComparison.OrdinalIgnoreCase));
                    xdata.Add(new List<TypedValue> { tv });
                }
                else if (xdata.Count > 0) xdata[^1].Add(tv);
            }
        }
    }

    public ResultBuffer GetXDataForApplication(string application)
    {
        var g = xdata.FirstOrDefault(x => string.Equals((string)x[0].Value, application, StringComparison.OrdinalIgnoreCase));
        return g == null ? null : new ResultBuffer(g.ToArray());
    }

    internal Database Need() => database ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);

    // A copy for another database: the fields copied, then the references and lists re-pointed.
    internal DBObject CopyFor(Copier c)
    {
        var o = (DBObject)MemberwiseClone();
        o.database = null;
        o.handle = 0;
        o.xdata = xdata.Select(g => g.ToList()).ToList();
        return o;
    }

    internal virtual void Relink(Copier c)
    {
        owner = c.Id(owner);
    }
}

public sealed class Xrecord : DBObject
{
    public ResultBuffer Data { get; set; }
    internal override string DxfName => "XRECORD";
}

public struct DBDictionaryEntry
{
    public string Key { get; }
    public ObjectId Value { get; }
    public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
}

/// <summary>Named objects in the order they were set; keys compare without case.</summary>
public class DBDictionary : DBObject, IEnumerable
{
    internal List<DBDictionaryEntry> entries = new();
    private int anonymous;

    public bool Contains(string key) => Live().Any(e => Same(e.Key, key));

    public ObjectId GetAt(string key) =>
        Live().FirstOrDefault(e => Same(e.Key, key)).Value is { IsNull: false } id ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

    /// <summary>Adds or replaces; the key "*" gives an anonymous name (*A1, *A2...).</summary>
    public ObjectId SetAt(string key, DBObject value)
    {
        if (key == "*") key = "*A" + ++anonymous;
        var id = value.database == null ? Need().Add(value, ObjectId) : value.ObjectId;
        entries.RemoveAll(e => Same(e.Key, key));
        entries.Add(new DBDictionaryEntry(key, id));
        return id;
    }

    internal void Remove(string key) => entries.RemoveAll(e => Same(e.Key, key));

    internal void Rename(string from, string to)
    {
        var i = entries.FindIndex(e => Same(e.Key, from));
        entries[i] = new DBDictionaryEntry(to, entries[i].Value);
    }

    private IEnumerable<DBDictionaryEntry> Live() => entries.Where(e => !e.Value.IsErased);
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live().ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    internal override string DxfName => "DICTIONARY";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        entries = entries.Select(e => new DBDictionaryEntry(e.Key, c.Id(e.Value))).Where(e => !e.Value.IsNull).ToList();
    }
}

// ---- symbol tables ----------------------------------------------------------------------------

public abstract class SymbolTableRecord : DBObject
{
    public virtual string Name { get; set; } = "";
    public bool IsDependent => Name.Contains('|');
}

/// <summary>Records by name, compared without case; enumerating gives their ids.</summary>
public abstract class SymbolTable : DBObject, IEnumerable
{
    internal List<ObjectId> records = new();

    public bool Has(string name) => Find(name) is { IsNull: false };

    public ObjectId this[string name] =>
        Find(name) is { IsNull: false } id ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);

    public ObjectId Add(SymbolTableRecord record)
    {
        if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, record.Name);
        var id = Need().Add(record, ObjectId);
        records.Add(id);
        return id;
    }

    private ObjectId Find(string name) =>
        records.FirstOrDefault(r => !r.IsErased && string.Equals(((SymbolTableRecord)r.Object).Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<ObjectId> GetEnumerator() => records.Where(r => !r.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        records = records.Select(c.Id).ToList();
    }
}

public sealed class BlockTable : SymbolTable { }
public sealed class LayerTable : SymbolTable { }
public sealed class TextStyleTable : SymbolTable { }
public sealed class LinetypeTable : SymbolTable { }
public sealed class RegAppTable : SymbolTable { }

public sealed class LayerTableRecord : SymbolTableRecord
{
    public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
    public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    public Colors.Transparency Transparency { get; set; } = new(255);
    public ObjectId LinetypeObjectId { get; set; }
    public string Description { get; set; } = "";
    public bool IsOff { get; set; }
    /// <summary>
    /// Always false here and has no setter, unlike the host's layer, whose frozen state can be set.
    /// </summary>
    public bool IsFrozen { get; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Always true here and has no setter, unlike the host's layer, where plotting can be turned
    /// off.
    /// </summary>
    public bool IsPlottable { get; } = true;
    internal override string DxfName => "LAYER";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        LinetypeObjectId = c.Id(LinetypeObjectId);
    }
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    public string FileName { get; set; } = "txt";
    internal override string DxfName => "STYLE";
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
    internal override string DxfName => "LTYPE";
}

public sealed class RegAppTableRecord : SymbolTableRecord
{
    internal override string DxfName => "APPID";
}

/// <summary>A block definition: its entities in the order they were appended.</summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    internal const string ModelSpace = "*Model_Space", PaperSpace = "*Paper_Space";
    internal List<ObjectId> entities = new();
    private ObjectId drawOrder;

    public Point3d Origin { get; set; }
    public string Comments { get; set; } = "";
    public ObjectId LayoutId { get; internal set; }
    public bool IsLayout => !LayoutId.IsNull;
    public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
    public bool IsFromExternalReference { get; internal set; }
    internal string PathName = "";
    public System.Drawing.Bitmap PreviewIcon => null;

    public ObjectId AppendEntity(Entity entity)
    {
        var id = Need().Add(entity, ObjectId);
        entities.Add(id);
        return id;
    }

    public IEnumerator<ObjectId> GetEnumerator() => entities.Where(e => !e.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>The references to this block anywhere in its database.</summary>
    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
        new(Need().Objects.OfType<BlockReference>().Where(b => b.BlockTableRecord == ObjectId).Select(b => b.ObjectId));

    public ObjectId DrawOrderTableId
    {
        get
        {
            if (drawOrder.IsNull) drawOrder = Need().Add(new DrawOrderTable { Space = ObjectId }, ObjectId);
            return drawOrder;
        }
    }

    internal override string DxfName => "BLOCK_RECORD";

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        entities = entities.Select(c.Id).Where(e => !e.IsNull).ToList();
        LayoutId = c.Id(LayoutId);
        drawOrder = ObjectId.Null;
    }
}

/// <summary>The drawing order of one space's entities; moving changes only this list.</summary>
public sealed class DrawOrderTable : DBObject
{
    internal ObjectId Space;
    internal List<ObjectId> order = new();

    private void Sync()
    {
        var space = (BlockTableRecord)Space.Object;
        order.RemoveAll(id => !space.entities.Contains(id));
        order.AddRange(space.entities.Where(id => !order.Contains(id)));
    }

    public void MoveToBottom(ObjectIdCollection ids)
    {
        Sync();
        order.RemoveAll(ids.Contains);
        order.InsertRange(0, ids);
    }

    public void MoveToTop(ObjectIdCollection ids)
    {
        Sync();
        order.RemoveAll(ids.Contains);
        order.AddRange(ids);
    }

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        Space = c.Id(Space);
        order = order.Select(c.Id).Where(e => !e.IsNull).ToList();
    }
}

/// <summary>A named set of entities, kept in the group dictionary.</summary>
public sealed class Group : DBObject
{
    internal List<ObjectId> members = new();
    internal readonly string Description;
    /// <summary>
    /// The selectable argument is ignored here, while the host's group keeps it as a flag.
    /// </summary>
    public Group(string description, bool selectable) { Description = description; }
    public void Append(ObjectIdCollection ids) => members.AddRange(ids);

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        members = members.Select(c.Id).Where(e => !e.IsNull).ToList();
    }
}

/// <summary>A view as the editor keeps it: centre, size, target, direction and twist.</summary>
public sealed class ViewTableRecord : SymbolTableRecord
{
    public Point2d CenterPoint { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public double ViewTwist { get; set; }
}

// ---- transactions -----------------------------------------------------------------------------

public class Transaction : IDisposable
{
    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
        if (id.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
        return id.Object;
    }

    /// <summary>An object is in its database from the call that added it (AppendEntity, Add, SetAt).</summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

    public void Commit() { }
    /// <summary>
    /// In the host, disposing a transaction that was not committed undoes the changes made in it.
    /// Here a change made before an exception stays in the database.
    /// </summary>
    public void Dispose() { }
}

public sealed class OpenCloseTransaction : Transaction { }

public sealed class TransactionManager
{
    public Transaction StartTransaction() => new();
    public OpenCloseTransaction StartOpenCloseTransaction() => new();
}

// ---- copies -----------------------------------------------------------------------------------

public sealed class IdPair
{
    public ObjectId Key { get; }
    public ObjectId Value { get; }
    internal IdPair(ObjectId key, ObjectId value) { Key = key; Value = value; }
}

public sealed class IdMapping
{
    internal readonly Dictionary<ObjectId, ObjectId> map = new();
    public IdPair this[ObjectId key] => new(key, map.TryGetValue(key, out var v) ? v : throw new Runtime.Exception(ErrorStatus.KeyNotFound));
}

/// <summary>Copies objects from one database into another. A named record (layer, style, block...)
/// the target already has is used as it is; any other object reached is copied with it. Within one
/// database only the objects the copies own (attributes) are copied too.</summary>
internal sealed class Copier
{
    private readonly Database from, to;
    private readonly Dictionary<ObjectId, ObjectId> map;
    private readonly bool whole;

    internal Copier(Database from, Database to, Dictionary<ObjectId, ObjectId> map, bool whole)
    {
        this.from = from; this.to = to; this.map = map; this.whole = whole;
    }

    public ObjectId Id(ObjectId src)
    {
        if (src.IsNull || src.Database != from) return src;
        if (map.TryGetValue(src, out var done)) return done;
        if (whole) return ObjectId.Null;
        var o = src.Object;
        if (from == to && !map.ContainsKey(o.owner)) return src;   // within one database only what the copies own is copied
        if (o is SymbolTableRecord r && to.TableFor(r) is { } table)
        {
            if (table.Has(r.Name)) return map[src] = table[r.Name];
            var rec = (SymbolTableRecord)o.CopyFor(this);
            var id = map[src] = table.Add(rec);
            rec.Relink(this);
            rec.owner = table.ObjectId;
            return id;
        }
        return Copy(src, ObjectId.Null);
    }

    // A copy of one object, owned by owner when given.
    public ObjectId Copy(ObjectId src, ObjectId owner)
    {
        var c = src.Object.CopyFor(this);
        var id = map[src] = to.Add(c, ObjectId.Null);
        c.Relink(this);
        if (!owner.IsNull)
        {
            c.owner = owner;
            if (owner.Object is BlockTableRecord b && c is Entity) b.entities.Add(id);
        }
        return id;
    }
}

// ---- services ---------------------------------------------------------------------------------

public static class UnitsConverter
{
    private static double Metres(UnitsValue u) => u switch
    {
        UnitsValue.Inches => 0.0254, UnitsValue.Feet => 0.3048, UnitsValue.Millimeters => 0.001,
        UnitsValue.Centimeters => 0.01, UnitsValue.Kilometers => 1000, _ => 1,
    };

    /// <summary>What a length in the first unit is multiplied by to be in the second; 1 when either is undefined.</summary>
    public static double GetConversionFactor(UnitsValue from, UnitsValue to) =>
        from == UnitsValue.Undefined || to == UnitsValue.Undefined ? 1 : Metres(from) / Metres(to);
}

/// <summary>The working database: the one set, else the active document's.</summary>
public static class HostApplicationServices
{
    private static Database working;

    public static Database WorkingDatabase
    {
        get => working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
        set => working = value;
    }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Object)[BlockTableRecord.ModelSpace];

    public static void ValidateSymbolName(string name, bool allowVerticalBar)
    {
        var bad = allowVerticalBar ? "<>/\\\":;?*,=`" : "<>/\\\":;?*|,=`";
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny(bad.ToCharArray()) >= 0)
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "invalid symbol name: " + name);
    }
}
