/*
 * Adds an external file to a drawing database in one of three forms: a PDF, DWF or DGN underlay,
 * an attached or overlaid xref, or a new block built from SVG shapes. Each insert makes the target
 * database the working one, runs in one transaction and picks a name not yet used. It then places
 * the reference in model space on the given layer, sends it to the bottom of the draw order and
 * commits. Items lists the item names that Underlay accepts as its item argument. Scale, Turn and
 * Move build matrices that Transform applies in a transaction of its own.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elvabex.Core;

namespace Elvabex.Plugin;

internal static class InsertDb
{
    /// <summary>
    /// Runs f with db as the working database and restores the previous one afterwards, even when f
    /// throws. The swap is skipped when db is already the working database.
    /// </summary>
    private static T InDb<T>(Database db, System.Func<T> f)
    {
        Database saved = HostApplicationServices.WorkingDatabase;
        if (saved != db) HostApplicationServices.WorkingDatabase = db;
        try { return f(); }
        finally { if (saved != db) HostApplicationServices.WorkingDatabase = saved; }
    }

    /// <summary>
    /// Any kind other than Dwf or Pdf falls through to the DGN host.
    /// </summary>
    private static UnderlayHost Host(InsertFile.Kind k) => k switch
    {
        InsertFile.Kind.Dwf => UnderlayHost.DwfHost,
        InsertFile.Kind.Pdf => UnderlayHost.PdfHost,
        _ => UnderlayHost.DgnHost
    };

    /// <summary>
    /// Errors are logged, not thrown. If the file cannot be opened, the list comes back empty. If
    /// reading fails partway, it holds only the names read before the failure.
    /// </summary>
    public static List<string> Items(InsertFile.Kind k, string path)
    {
        var list = new List<string>();
        try
        {
            using UnderlayFile f = Host(k).GetFile(path, null);
            foreach (UnderlayItem u in f.Items) list.Add(u.Name);
        }
        catch (System.Exception e) { Log.Write($"insert: items of {path}: {e.Message}"); }
        return list;
    }

    /// <summary>
    /// at must hold at least two values, and Z is always 0. If loading fails, the throw leaves the
    /// transaction uncommitted, so the new dictionary, definition and name are all discarded with
    /// it.
    /// </summary>
    public static ObjectId Underlay(Database db, InsertFile.Kind k, string path,
        string item, double[] at, string layer)
    {
        return InDb(db, () =>
        {
            using var tr = db.TransactionManager.StartTransaction();

            // Uses the same fallback to DGN as Host, so the dictionary always matches the
            // definition type chosen below.
            string dictName = k == InsertFile.Kind.Pdf ? "ACAD_PDFDEFINITIONS" : k == InsertFile.Kind.Dwf ? "ACAD_DWFDEFINITIONS" : "ACAD_DGNDEFINITIONS";
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary dict;
            if (nod.Contains(dictName)) dict = (DBDictionary)tr.GetObject(nod.GetAt(dictName), OpenMode.ForWrite);
            else
            {
                // nod was opened for read, so it must be upgraded before the per-kind dictionary
                // can be added to it.
                nod.UpgradeOpen();
                dict = new DBDictionary();
                nod.SetAt(dictName, dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }

            UnderlayDefinition def = k == InsertFile.Kind.Pdf ? (UnderlayDefinition)new PdfDefinition()
                : k == InsertFile.Kind.Dwf ? new DwfDefinition() : new DgnDefinition();
            def.SourceFileName = path;
            if (!string.IsNullOrEmpty(item)) def.ItemName = item;

            // For example, if SymbolName returns "Plan" and item is "Sheet:1", the key becomes
            // "Plan - Sheet-1".
            string baseName = InsertFile.SymbolName(path) + (string.IsNullOrEmpty(item) ? "" : " - " + item);
            baseName = baseName.Replace(":", "-");
            string name = baseName;
            // If that key is taken, the loop tries "Plan - Sheet-1 (2)", then "(3)", and so on
            // until it finds a free key.
            for (int n = 2; dict.Contains(name); n++) name = baseName + " (" + n + ")";
            ObjectId defId = dict.SetAt(name, def);
            tr.AddNewlyCreatedDBObject(def, true);

            def.Load(null);
            if (!def.Loaded) throw new System.InvalidOperationException($"AutoCAD did not load {path}");

            UnderlayReference refr = k == InsertFile.Kind.Pdf ? (UnderlayReference)new PdfReference()
                : k == InsertFile.Kind.Dwf ? new DwfReference() : new DgnReference();
            refr.DefinitionId = defId;
            refr.Position = new Point3d(at[0], at[1], 0);
            refr.ScaleFactors = new Scale3d(1.0);

            ObjectId id = Append(tr, db, refr, layer);
            tr.Commit();
            Log.Write($"insert: underlay {k} {name} on {layer}");
            return id;
        });
    }

    /// <summary>
    /// The caller owns tr and must still commit it. This method only adds e to model space, sets
    /// its layer and registers it with the transaction.
    /// </summary>
    static ObjectId Append(Transaction tr, Database db, Entity e, string layer)
    {
        // Model space is opened for write because both AppendEntity and the draw order change need
        // it.
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        e.LayerId = ElementsDb.Layer(tr, db, layer, null);
        ObjectId id = ms.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        // A wipeout or underlay placed over existing linework would mask it.
        var draw = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
        draw.MoveToBottom(new ObjectIdCollection(new[] { id }));
        return id;
    }

    /// <summary>
    /// The name follows the same suffix scheme as underlays, but it is checked against the block
    /// table because an xref is a block definition. A null definition id throws before anything is
    /// placed.
    /// </summary>
    public static ObjectId Xref(Database db, string path, bool overlay, double[] at, string layer)
    {
        return InDb(db, () =>
        {
            using var tr = db.TransactionManager.StartTransaction();

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string baseName = InsertFile.SymbolName(path);
            string name = baseName;
            for (int n = 2; bt.Has(name); n++) name = baseName + " (" + n + ")";

            ObjectId defId = overlay
                ? db.OverlayXref(path, name)
                : db.AttachXref(path, name);
            if (defId.IsNull) throw new System.InvalidOperationException($"AutoCAD did not attach {path}");

            var bref = new BlockReference(new Point3d(at[0], at[1], 0), defId);
            ObjectId id = Append(tr, db, bref, layer);
            tr.Commit();
            Log.Write($"insert: xref {(overlay ? "overlay " : "attach ")}{name} on {layer}");
            return id;
        });
    }

    /// <summary>
    /// shapes is expected to use coordinates local to the block, since the reference is inserted at
    /// at with no scaling. The block name is made unique in the same way as for xrefs.
    /// </summary>
    public static ObjectId Svg(Database db, List<SvgShape> shapes, string path, double[] at, string layer)
    {
        return InDb(db, () =>
        {
            using var tr = db.TransactionManager.StartTransaction();

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            string baseName = InsertFile.SymbolName(path);
            string name = baseName;
            for (int n = 2; bt.Has(name); n++) name = baseName + " (" + n + ")";

            // Geometry on layer 0 so BYLAYER inside the block resolves to the
            // layer the block reference is placed on.
            var btr = new BlockTableRecord { Name = name };
            ObjectId btrId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            foreach (SvgShape s in shapes)
            {
                Entity e;
                // A shape with Circle set becomes a circle with centre c[0], c[1] and radius c[2].
                // Any other shape becomes a polyline through its points, with zero bulge and zero
                // width.
                if (s.Circle is double[] c)
                    e = new Circle(new Point3d(c[0], c[1], 0), Vector3d.ZAxis, c[2]);
                else
                {
                    var pl = new Polyline();
                    for (int n = 0; n < s.Points.Count; n++)
                        pl.AddVertexAt(n, new Point2d(s.Points[n][0], s.Points[n][1]), 0, 0, 0);
                    pl.Closed = s.Closed;
                    e = pl;
                }
                e.LayerId = db.LayerZero;
                btr.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }

            var bref = new BlockReference(new Point3d(at[0], at[1], 0), btrId);
            ObjectId id = Append(tr, db, bref, layer);
            tr.Commit();
            Log.Write($"insert: svg {name} {shapes.Count} shapes on {layer}");
            return id;
        });
    }

    /// <summary>
    /// Uses its own transaction, so it can act on an id returned by an insert method after that
    /// insert has committed.
    /// </summary>
    public static void Transform(Database db, ObjectId id, Matrix3d m)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
        e.TransformBy(m);
        tr.Commit();
    }

    public static Matrix3d Scale(double factor, double[] about)
        => Matrix3d.Scaling(factor, new Point3d(about[0], about[1], 0));

    /// <summary>
    /// The rotation is about the Z axis through the point about; positive radians turn
    /// counterclockwise in the XY plane.
    /// </summary>
    public static Matrix3d Turn(double radians, double[] about)
        => Matrix3d.Rotation(radians, Vector3d.ZAxis, new Point3d(about[0], about[1], 0));

    /// <summary>
    /// For example, from (1, 2) to (4, 6) gives a displacement of (3, 4, 0).
    /// </summary>
    public static Matrix3d Move(double[] from, double[] to)
        => Matrix3d.Displacement(new Vector3d(to[0] - from[0], to[1] - from[1], 0));
}
