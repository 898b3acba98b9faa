/*
 * Exports model-space drawing entities as shapefile groups, one per layer and geometry kind.
 * Layers counts the exportable entities on each layer whose name starts with "ELVABEX-" and passes
 * the sorted names through Sheet.LegendLayers. Export reads model space in one open-close
 * transaction and turns polylines, lines, points and block references into features whose
 * coordinates go through Itm.ToItm with the offset. It then writes each group with Shp.Write. Tags
 * adds an ID and key=value properties from the entity's ELVABEX xdata.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>📤 Eksporter lag til shp.</summary>
internal static class ShpDb
{
    public static List<(string Layer, int Count)> Layers(Database db)
    {
        var n = new Dictionary<string, int>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && Exportable(e)) n[e.Layer] = n.TryGetValue(e.Layer, out var k) ? k + 1 : 1;
        return Sheet.LegendLayers(n.Keys.Where(k => k.StartsWith("ELVABEX-", StringComparison.Ordinal)).OrderBy(k => k, StringComparer.Ordinal))
                    .Select(l => (l, n[l])).ToList();
    }

    private static bool Exportable(Entity e) => e is Polyline or Autodesk.AutoCAD.DatabaseServices.Line or DBPoint or BlockReference;

    /// <summary>
    /// Builds the file name ending for each kind, so a group on layer "Veg" of kind Line is written
    /// under a name built from "Veg_lines".
    /// </summary>
    private static readonly Dictionary<ShpKind, string> Suffix = new()
    {
        [ShpKind.Polygon] = "polygons", [ShpKind.Line] = "lines", [ShpKind.Point] = "points",
    };

    public static ShpResult Export(Database db, ICollection<string> layers, string folder, double[] offset)
    {
        var result = new ShpResult();
        var byLayer = new Dictionary<(string Layer, ShpKind Kind), List<ShpFeature>>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || !layers.Contains(e.Layer)) continue;
                // These types are dropped without counting, while other unsupported types reach
                // the final else and raise Skipped.
                if (e is Hatch or MText or Autodesk.AutoCAD.DatabaseServices.DBText or Table) continue;
                var f = new ShpFeature();
                f.Props.Add(new("LAYER", Sheet.LegendName(e.Layer)));
                ShpKind kind;
                if (e is Polyline pl)
                {
                    var ring = new List<double[]>();
                    for (int i = 0; i < pl.NumberOfVertices; i++) { Point2d p = pl.GetPoint2dAt(i); ring.Add(Itm.ToItm([p.X, p.Y], offset)); }
                    // An open polyline still counts as a polygon when it has at least four
                    // vertices and its first and last converted points match exactly. So an open
                    // three-vertex outline stays a Line.
                    kind = pl.Closed || (ring.Count >= 4 && ring[0][0] == ring[^1][0] && ring[0][1] == ring[^1][1]) ? ShpKind.Polygon : ShpKind.Line;
                    f.Parts.Add(ring);
                }
                else if (e is Autodesk.AutoCAD.DatabaseServices.Line ln)
                {
                    kind = ShpKind.Line;
                    f.Parts.Add([Itm.ToItm([ln.StartPoint.X, ln.StartPoint.Y], offset), Itm.ToItm([ln.EndPoint.X, ln.EndPoint.Y], offset)]);
                }
                else if (e is DBPoint pt)
                {
                    kind = ShpKind.Point;
                    f.Parts.Add([Itm.ToItm([pt.Position.X, pt.Position.Y], offset)]);
                }
                else if (e is BlockReference br) // blokktegn eksporteres som punkt med attributter
                {
                    kind = ShpKind.Point;
                    f.Parts.Add([Itm.ToItm([br.Position.X, br.Position.Y], offset)]);
                    f.Props.Add(new("BLOCK", br.Name));
                    foreach (ObjectId aid in br.AttributeCollection)
                        if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference att) f.Props.Add(new(att.Tag, att.TextString));
                }
                else { result.Skipped++; continue; }
                Tags(e, f);
                // The key includes the kind, so one layer holding both lines and closed polylines
                // yields two groups.
                if (!byLayer.TryGetValue((e.Layer, kind), out var list)) byLayer[(e.Layer, kind)] = list = [];
                list.Add(f);
            }

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting by layer, then kind, fixes which group receives a numeric suffix when names
        // collide.
        foreach (var kv in byLayer.OrderBy(k => k.Key.Layer, StringComparer.Ordinal).ThenBy(k => k.Key.Kind))
        {
            string baseName = Shp.SafeFile(Sheet.LegendName(kv.Key.Layer) + "_" + Suffix[kv.Key.Kind]);
            string name = baseName; int n = 2;
            while (used.Contains(name)) name = baseName + "_" + (n++);
            used.Add(name);
            int count = Shp.Write(folder, name, kv.Key.Kind, kv.Value);
            // A group whose write returns zero is not listed, though its name stays reserved in
            // used.
            if (count > 0) result.Files.Add(new ShpFile { Layer = kv.Key.Layer, Name = name, Kind = kv.Key.Kind, Count = count });
        }
        return result;
    }

    private static void Tags(Entity e, ShpFeature f)
    {
        var xd = e.GetXDataForApplication("ELVABEX")?.AsArray();
        // At least three values are needed, because index 2 holds the ID.
        if (xd is null || xd.Length < 3) return;
        if (xd[2].Value is string id && id.Length > 0) f.Props.Add(new("ID", id));
        // Values from index 4 on are read as properties, and index 3 is not used here.
        foreach (var tv in xd.Skip(4))
            if (tv.Value is string p)
            {
                int eq = p.IndexOf('=');
                // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c". Text
                // with no '=' or an empty key is ignored.
                if (eq > 0) f.Props.Add(new(p[..eq], p[(eq + 1)..]));
            }
    }
}
