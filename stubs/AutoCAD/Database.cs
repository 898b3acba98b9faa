// A plain stand-in of the CAD host's drawing database for this project (not the real thing): the
// tables, dictionaries and entities of one drawing in memory, by handle. Copies between databases
// (Wblock, Insert, WblockCloneObjects) copy the objects themselves. A drawing saved with SaveAs is
// kept for this process under its path (a short note is written to the file), and ReadDwgFile
// reads only such a drawing back; any other file is refused.
using System.IO;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class Database : IDisposable
{
    // The drawings saved in this process, by full path.
    private static readonly Dictionary<string, Database> Saved = new(StringComparer.OrdinalIgnoreCase);

    private Dictionary<long, DBObject> objects = new();
    private long next = 1;

    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        if (buildDefaultDrawing) Defaults();
    }

    internal IEnumerable<DBObject> Objects => objects.Values.Where(o => !o.erased).ToList();

    internal ObjectId Add(DBObject o, ObjectId owner)
    {
        o.database = this;
        o.handle = next++;
        o.owner = owner;
        objects[o.handle] = o;
        return o.ObjectId;
    }

    public TransactionManager TransactionManager { get; } = new();

    public ObjectId BlockTableId { get; private set; }
    public ObjectId LayerTableId { get; private set; }
    public ObjectId TextStyleTableId { get; private set; }
    public ObjectId LinetypeTableId { get; private set; }
    public ObjectId RegAppTableId { get; private set; }
    public ObjectId NamedObjectsDictionaryId { get; private set; }
    public ObjectId LayoutDictionaryId { get; private set; }
    public ObjectId GroupDictionaryId { get; private set; }
    public ObjectId Clayer { get; set; }
    public ObjectId Textstyle { get; set; }
    public ObjectId Tablestyle => ObjectId.Null;
    public ObjectId LayerZero => ((LayerTable)LayerTableId.Object)["0"];
    public ObjectId GeoDataObject { get; internal set; }

    public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
    public MeasurementValue Measurement { get; set; } = MeasurementValue.Metric;
    public bool LineWeightDisplay { get; set; }
    public Point3d Insbase { get; set; }
    public System.Drawing.Bitmap ThumbnailBitmap => null;
    public string Filename { get; private set; } = "";
    public string FingerprintGuid { get; private set; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";

    /// <summary>Nothing to do: the extents are measured each time they are read.</summary>
    public void UpdateExt(bool findExtentsFromScratch) { }

    // The layout that is current: "Model" or a paper layout's name.
    internal string CurrentLayout = "Model";

    public ObjectId CurrentSpaceId => ((Layout)((DBDictionary)LayoutDictionaryId.Object).GetAt(CurrentLayout).Object).BlockTableRecordId;

    // The drawn extents of model space; an empty drawing has the sentinels min 1e20, max -1e20.
    public Point3d Extmin => Extents()?.MinPoint ?? new Point3d(1e20, 1e20, 1e20);
    public Point3d Extmax => Extents()?.MaxPoint ?? new Point3d(-1e20, -1e20, -1e20);

    private Extents3d? Extents()
    {
        Extents3d? all = null;
        foreach (ObjectId id in (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(this).Object)
        {
            Extents3d e;
            try { e = ((Entity)id.Object).GeometricExtents; } catch (Runtime.Exception) { continue; }
            if (all == null) all = e;
            else { var a = all.Value; a.AddExtents(e); all = a; }
        }
        return all;
    }

    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : ObjectId.Null;
        return !id.IsNull;
    }

    private void Defaults()
    {
        var nod = new DBDictionary();
        NamedObjectsDictionaryId = Add(nod, ObjectId.Null);
        BlockTableId = Add(new BlockTable(), ObjectId.Null);
        LayerTableId = Add(new LayerTable(), ObjectId.Null);
        TextStyleTableId = Add(new TextStyleTable(), ObjectId.Null);
        LinetypeTableId = Add(new LinetypeTable(), ObjectId.Null);
        RegAppTableId = Add(new RegAppTable(), ObjectId.Null);
        Clayer = ((LayerTable)LayerTableId.Object).Add(new LayerTableRecord { Name = "0" });
        Textstyle = ((TextStyleTable)TextStyleTableId.Object).Add(new TextStyleTableRecord { Name = "Standard" });
        foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" })
            ((LinetypeTable)LinetypeTableId.Object).Add(new LinetypeTableRecord { Name = n });
        ((RegAppTable)RegAppTableId.Object).Add(new RegAppTableRecord { Name = "ACAD" });
        LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
        GroupDictionaryId = nod.SetAt("ACAD_GROUP", new DBDictionary());
        NewLayout("Model", BlockTableRecord.ModelSpace, 0);
        NewLayout("Layout1", BlockTableRecord.PaperSpace, 1);
    }

    // A layout and the block record of its space.
    internal ObjectId NewLayout(string name, string blockName, int tabOrder)
    {
        var bt = (BlockTable)BlockTableId.Object;
        var btr = new BlockTableRecord { Name = blockName };
        var btrId = bt.Add(btr);
        var lo = new Layout { LayoutName = name, TabOrder = tabOrder, BlockTableRecordId = btrId, ModelType = blockName == BlockTableRecord.ModelSpace };
        var id = ((DBDictionary)LayoutDictionaryId.Object).SetAt(name, lo);
        btr.LayoutId = id;
        return id;
    }

    internal SymbolTable TableFor(SymbolTableRecord r) => r switch
    {
        BlockTableRecord => (SymbolTable)BlockTableId.Object,
        LayerTableRecord => (SymbolTable)LayerTableId.Object,
        TextStyleTableRecord => (SymbolTable)TextStyleTableId.Object,
        LinetypeTableRecord => (SymbolTable)LinetypeTableId.Object,
        RegAppTableRecord => (SymbolTable)RegAppTableId.Object,
        _ => null,
    };

    /// <summary>Adds the linetype by name, as if the file had it.</summary>
    public void LoadLineTypeFile(string lineTypeName, string fileName)
    {
        var lt = (LinetypeTable)LinetypeTableId.Object;
        if (!lt.Has(lineTypeName)) lt.Add(new LinetypeTableRecord { Name = lineTypeName });
    }

    // ---- copies and files ---------------------------------------------------------------------

    /// <summary>Every object of this database copied into target, whose own content it replaces.</summary>
    private void CopyAllInto(Database target)
    {
        var map = new Dictionary<ObjectId, ObjectId>();
        var c = new Copier(this, target, map, whole: true);
        target.objects = new();
        target.next = 1;
        var copies = new List<DBObject>();
        foreach (var o in objects.Values.OrderBy(o => o.handle))
        {
            var copy = o.CopyFor(c);
            copy.database = target;
            copy.handle = o.handle;
            target.objects[o.handle] = copy;
            map[o.ObjectId] = copy.ObjectId;
            copies.Add(copy);
        }
        target.next = next;
        foreach (var copy in copies) copy.Relink(c);
        target.BlockTableId = c.Id(BlockTableId);
        target.LayerTableId = c.Id(LayerTableId);
        target.TextStyleTableId = c.Id(TextStyleTableId);
        target.LinetypeTableId = c.Id(LinetypeTableId);
        target.RegAppTableId = c.Id(RegAppTableId);
        target.NamedObjectsDictionaryId = c.Id(NamedObjectsDictionaryId);
        target.LayoutDictionaryId = c.Id(LayoutDictionaryId);
        target.GroupDictionaryId = c.Id(GroupDictionaryId);
        target.Clayer = c.Id(Clayer);
        target.Textstyle = c.Id(Textstyle);
        target.GeoDataObject = c.Id(GeoDataObject);
        target.Insunits = Insunits;
        target.Measurement = Measurement;
        target.LineWeightDisplay = LineWeightDisplay;
        target.Insbase = Insbase;
        target.CurrentLayout = CurrentLayout;
        target.FingerprintGuid = FingerprintGuid;
    }

    public void SaveAs(string fileName, DwgVersion version)
    {
        var path = Path.GetFullPath(fileName);
        var copy = new Database(false, true);
        CopyAllInto(copy);
        File.WriteAllText(path, "A drawing of the CAD stand-in, kept in memory by the process that saved it.\n");
        Saved[path] = copy;
        Filename = path;
    }

    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        var path = Path.GetFullPath(fileName);
        if (!File.Exists(path)) throw new Runtime.Exception(ErrorStatus.FileNotFound, path);
        if (!Saved.TryGetValue(path, out var saved))
            throw new Runtime.Exception(ErrorStatus.NotImplementedYet, "the CAD stand-in reads only drawings it saved itself: " + path);
        saved.CopyAllInto(this);
        Filename = path;
    }

    /// <summary>As ReadDwgFile: only a drawing this stand-in saved.</summary>
    public void DxfIn(string fileName, string logFilename) => ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, "");

    public void CloseInput(bool closeFile) { }

    /// <summary>A copy of the whole drawing.</summary>
    public Database Wblock()
    {
        var copy = new Database(false, true);
        CopyAllInto(copy);
        return copy;
    }

    /// <summary>A new drawing whose model space holds the block's entities.</summary>
    public Database Wblock(ObjectId blockId)
    {
        var db = new Database(true, true);
        var ids = new ObjectIdCollection(((BlockTableRecord)blockId.Object).Cast<ObjectId>());
        WblockCloneObjects(ids, SymbolUtilityServices.GetBlockModelSpaceId(db), new IdMapping(), DuplicateRecordCloning.Ignore, false);
        return db;
    }

    /// <summary>A block named blockName made of the other drawing's model space.</summary>
    public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
    {
        var id = ((BlockTable)BlockTableId.Object).Add(new BlockTableRecord { Name = blockName, Origin = dataBase.Insbase });
        var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(dataBase).Object;
        dataBase.WblockCloneObjects(new ObjectIdCollection(ms.Cast<ObjectId>()), id, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        return id;
    }

    /// <summary>Copies the objects into the owner's database: entities into the owner block, records
    /// into their table. A block name already there is kept as it is, or with Replace takes the copied
    /// block's entities. What they use comes with them.</summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping,
        DuplicateRecordCloning cloning, bool deferTranslation)
    {
        var c = new Copier(this, id.Database, mapping.map, whole: false);
        var blocks = (BlockTable)id.Database.BlockTableId.Object;
        foreach (var src in identifiers)
        {
            if (mapping.map.ContainsKey(src)) continue;
            if (cloning == DuplicateRecordCloning.Replace && src.Object is BlockTableRecord b && blocks.Has(b.Name))
            {
                var mine = (BlockTableRecord)blocks[b.Name].Object;
                foreach (var e in mine) e.Object.Erase();
                mapping.map[src] = mine.ObjectId;
                mine.Origin = b.Origin;
                foreach (var e in b) c.Copy(e, mine.ObjectId);
            }
            else if (src.Object is SymbolTableRecord) c.Id(src);
            else c.Copy(src, id);
        }
    }

    /// <summary>Copies the entities into the owner block of the same database (attributes with them).</summary>
    public void DeepCloneObjects(ObjectIdCollection objectIds, ObjectId owner, IdMapping idMap, bool deferXlation)
    {
        var c = new Copier(this, this, idMap.map, whole: false);
        foreach (var src in objectIds)
            if (!idMap.map.ContainsKey(src)) c.Copy(src, owner);
    }

    public ObjectId AttachXref(string fileName, string blockName) => Xref(fileName, blockName);
    public ObjectId OverlayXref(string fileName, string blockName) => Xref(fileName, blockName);

    // An external reference: a block that names the file and holds the model space of a drawing
    // this process saved, empty otherwise.
    private ObjectId Xref(string fileName, string blockName)
    {
        var btr = new BlockTableRecord { Name = blockName, IsFromExternalReference = true, PathName = fileName };
        var id = ((BlockTable)BlockTableId.Object).Add(btr);
        if (Saved.TryGetValue(Path.GetFullPath(fileName), out var src))
        {
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(src).Object;
            src.WblockCloneObjects(new ObjectIdCollection(ms.Cast<ObjectId>()), id, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        }
        return id;
    }

    public void Dispose() { }
}
