using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;

namespace Elvabex.Plugin;

// The blocks of an analysis: a drawn diagram or legend gathered into one block, the building
// height block ("ELVABEX-גובה מבנה", attribute HEIGHT in metres), and the buildings of a layer read
// back with the height blocks that stand in them.
internal static class BlockDb
{
    public const string HeightBlock = "ELVABEX-גובה מבנה";

    // Moves the drawn entities into a new block, named by Analysis.BlockName, whose base
    // point is the given point (the lower-left corner of what was drawn when none is given), and
    // puts one reference of it where they were, on the layer of the first. Returns the block's
    // name, or null when there was nothing to gather.
    public static string? Wrap(Database db, List<ObjectId> ids, string name, double[]? basePoint, string kind)
    {
        if (ids.Count == 0) return null;
        return ElementsDb.InDb(db, tr =>
        {
            var ents = ids.Select(id => (Entity)tr.GetObject(id, OpenMode.ForWrite)).ToList();
            var at = basePoint != null ? new Point3d(basePoint[0], basePoint[1], 0) : Corner(ents);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            string block = Analysis.BlockName(name, bt.Has, kind);          // a second run keeps the first
            var def = new BlockTableRecord { Name = block, Origin = Point3d.Origin, Comments = "ELVABEX: " + kind };
            bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);

            // The copies sit around the block's origin; the originals go.
            var map = new IdMapping();
            db.DeepCloneObjects(new ObjectIdCollection(ids.ToArray()), def.ObjectId, map, false);
            var back = Matrix3d.Displacement(Point3d.Origin - at);
            foreach (var id in ids)
                ((Entity)tr.GetObject(map[id].Value, OpenMode.ForWrite)).TransformBy(back);
            foreach (var e in ents) e.Erase();

            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var br = new BlockReference(at, def.ObjectId);
            br.SetDatabaseDefaults(db);
            br.LayerId = ents[0].LayerId;
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            return block;
        });
    }

    // The lower-left corner of what the entities draw; the origin when none has extents.
    static Point3d Corner(IEnumerable<Entity> ents)
    {
        double x = double.MaxValue, y = double.MaxValue;
        foreach (var e in ents)
        {
            try { var b = e.GeometricExtents; x = Math.Min(x, b.MinPoint.X); y = Math.Min(y, b.MinPoint.Y); }
            catch { }                       // no extents (an empty text)
        }
        return x == double.MaxValue ? Point3d.Origin : new Point3d(x, y, 0);
    }

    // One height block per point, in model space, its HEIGHT the building's height in metres.
    // The block is made once per drawing: a small ring with the value beside it.
    public static void InsertHeight(Database db, List<(double[] At, double Height)> inserts, double scale)
        => ElementsDb.InDb(db, tr =>
        {
            var def = HeightDef(tr, db);
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var layer = ElementsDb.Layer(tr, db, HeightBlock, null);
            foreach (var (at, height) in inserts)
                ElementsDb.PlaceDef(tr, db, space, def, at, scale, 0, new Dictionary<string, string>
                {
                    ["HEIGHT"] = Math.Round(height, 2).ToString(CultureInfo.InvariantCulture),
                }, layer);
            return inserts.Count;
        });

    static ObjectId HeightDef(Transaction tr, Database db)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(HeightBlock)) return bt[HeightBlock];
        bt.UpgradeOpen();
        var btr = new BlockTableRecord { Name = HeightBlock, Origin = Point3d.Origin, Comments = "ELVABEX: building height" };
        var def = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);
        var ring = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.3);
        ring.SetDatabaseDefaults(db);
        ring.Layer = "0";
        ring.ColorIndex = 256;                                // the reference's layer colour
        btr.AppendEntity(ring);
        tr.AddNewlyCreatedDBObject(ring, true);
        var tag = new AttributeDefinition
        {
            Tag = "HEIGHT", Prompt = "גובה המבנה (מ׳)", TextString = "",
            Position = new Point3d(0.5, -0.5, 0), Height = 1,
            TextStyleId = ElementsDb.HebStyle(tr, db),
        };
        tag.SetDatabaseDefaults(db);
        tag.Layer = "0";
        tag.ColorIndex = 256;
        btr.AppendEntity(tag);
        tr.AddNewlyCreatedDBObject(tag, true);
        return def;
    }

    // The buildings of one layer: every closed polyline on it in model space, as its corners, and
    // every height block in model space, as its insertion point and its HEIGHT (blocks without a
    // readable height are left out).
    public static (List<List<double[]>> Rings, List<(double[] At, double H)> Blocks) ReadBuildings(Database db, string layer)
    {
        var rings = new List<List<double[]>>();
        var blocks = new List<(double[] At, double H)>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
        {
            var e = tr.GetObject(id, OpenMode.ForRead);
            if (e is Polyline pl && pl.Closed && pl.NumberOfVertices >= 3
                && pl.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase))
                rings.Add(Enumerable.Range(0, pl.NumberOfVertices)
                    .Select(i => { var p = pl.GetPoint3dAt(i); return new[] { p.X, p.Y }; }).ToList());
            else if (e is BlockReference br && br.Name == HeightBlock)
                foreach (ObjectId aid in br.AttributeCollection)
                    if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && ar.Tag == "HEIGHT"
                        && Analysis.Height(ar.TextString) is double h)
                        blocks.Add((new[] { br.Position.X, br.Position.Y }, h));
        }
        return (rings, blocks);
    }
}
