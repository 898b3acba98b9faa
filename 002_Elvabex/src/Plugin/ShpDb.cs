/*
 * Reads model space in two passes, both through an open-close transaction with objects opened for
 * read. The first counts exportable entities per ELVABEX- layer. The second builds features for the
 * chosen layers, mapping each vertex through Itm.ToItm with the offset and collecting LAYER,
 * block, attribute and xdata properties. Features are grouped by layer and geometry kind, then
 * each group goes to Shp.Write under a unique file name, and groups that wrote features are
 * recorded in the ShpResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// Reading the open drawing's model space and handing geometry to Elvabex.Core.Shp.
/// Objects are only opened for read.
/// </summary>
internal static class ShpDb
{
    /// <summary>
    /// Every ShpKind that Export produces needs an entry here, or the file-name lookup throws
    /// KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<ShpKind,string> Suffix=new()
        {[ShpKind.Polygon]="polygons",[ShpKind.Line]="lines",[ShpKind.Point]="points"};

    /// <summary>The drawing's own layers: every ELVABEX-* with how many exportable
    /// objects it holds, passed through Sheet.LegendLayers.</summary>
    public static List<(string Layer,int Count)> Layers(Database db)
    {
        var counts=new Dictionary<string,int>(); // ordinal
        using var tr=db.TransactionManager.StartOpenCloseTransaction();
        var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
        foreach(ObjectId id in ms)
        {
            if(tr.GetObject(id,OpenMode.ForRead) is Entity e&&Exportable(e))
                counts[e.Layer]=counts.TryGetValue(e.Layer,out int n)?n+1:1;
        }
        // The prefix test is case-sensitive. The count lookup requires every layer returned by
        // LegendLayers to be one of the keys passed in.
        return Sheet.LegendLayers(counts.Keys.Where(k=>k.StartsWith("ELVABEX-",StringComparison.Ordinal)).OrderBy(k=>k,StringComparer.Ordinal))
            .Select(l=>(l,counts[l])).ToList();
    }

    /// <summary>Polylines, lines, points and block references; everything else
    /// is not counted.</summary>
    static bool Exportable(Entity e)=>e is Polyline or Line or DBPoint or BlockReference;

    /// <summary>Write the export and report each file that was written.</summary>
    public static ShpResult Export(Database db,ICollection<string> layers,string folder,double[] offset)
    {
        var r=new ShpResult();
        var groups=new Dictionary<(string,ShpKind),List<ShpFeature>>();
        using(var tr=db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
            foreach(ObjectId id in ms)
            {
                // Hatches, text and tables are dropped without being counted. Other unhandled
                // types reach the default case and add to Skipped.
                if(tr.GetObject(id,OpenMode.ForRead) is not Entity e
                   ||!layers.Contains(e.Layer)
                   ||e is Hatch or MText or DBText or Table) continue;
                var f=new ShpFeature();
                f.Props.Add(new KeyValuePair<string,string>("LAYER",Sheet.LegendName(e.Layer)));
                ShpKind k;
                switch(e)
                {
                    case Polyline pl:
                    {
                        var ring=new List<double[]>();
                        for(int i=0;i<pl.NumberOfVertices;i++)
                        {
                            var p=pl.GetPoint2dAt(i);
                            ring.Add(Itm.ToItm(new[]{p.X,p.Y},offset));
                        }
                        // Coordinates are compared exactly, after conversion. A four-vertex
                        // polyline ending on its start is a polygon, but three vertices ending on
                        // the start (two distinct points) stay a line.
                        k=pl.Closed||(ring.Count>=4&&ring[0][0]==ring[ring.Count-1][0]&&ring[0][1]==ring[ring.Count-1][1])
                            ?ShpKind.Polygon:ShpKind.Line;
                        f.Parts.Add(ring);
                        break;
                    }
                    case Line ln:
                        k=ShpKind.Line;
                        f.Parts.Add(new(){Itm.ToItm(new[]{ln.StartPoint.X,ln.StartPoint.Y},offset),
                                          Itm.ToItm(new[]{ln.EndPoint.X,ln.EndPoint.Y},offset)});
                        break;
                    case DBPoint dp:
                        k=ShpKind.Point;
                        f.Parts.Add(new(){Itm.ToItm(new[]{dp.Position.X,dp.Position.Y},offset)});
                        break;
                    case BlockReference br:
                        k=ShpKind.Point;
                        f.Parts.Add(new(){Itm.ToItm(new[]{br.Position.X,br.Position.Y},offset)});
                        f.Props.Add(new("BLOCK",br.Name));
                        // Each attribute becomes a property named by its tag, after LAYER and
                        // BLOCK.
                        foreach(ObjectId aid in br.AttributeCollection)
                            if(tr.GetObject(aid,OpenMode.ForRead) is AttributeReference a)
                                f.Props.Add(new(a.Tag,a.TextString));
                        break;
                    default:
                        r.Skipped++;
                        continue;
                }
                // Xdata properties are appended last, after the geometry-specific ones.
                Tags(e,f);
                var g=(e.Layer,k);
                if(!groups.TryGetValue(g,out var lst)) groups[g]=lst=new();
                lst.Add(f);
            }
        }
        // Case-insensitive, so names differing only in case still get distinct files. If "A_lines"
        // is taken, the next becomes "A_lines_2", then "A_lines_3".
        var taken=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A fixed order of layer, then kind, keeps the numbered suffixes the same between runs.
        foreach(var g in groups.OrderBy(k=>k.Key.Item1,StringComparer.Ordinal).ThenBy(k=>k.Key.Item2))
        {
            // Each shapefile holds one geometry kind, so a layer writes one file
            // per kind it holds.
            string name=Shp.SafeFile(Sheet.LegendName(g.Key.Item1)+"_"+Suffix[g.Key.Item2]);
            string file=name;
            for(int n=2;taken.Contains(file);n++) file=name+"_"+n;
            taken.Add(file);
            // Groups that write no features are not reported.
            int feats=Shp.Write(folder,file,g.Key.Item2,g.Value);
            if(feats>0) r.Files.Add(new(){Layer=g.Key.Item1,Name=file,Kind=g.Key.Item2,Count=feats});
        }
        return r;
    }

    /// <summary>The ELVABEX xdata on the record: the ID, then the key=value fields.</summary>
    static void Tags(Entity e,ShpFeature f)
    {
        // Only the entries at index 2 and from index 4 on are read.
        var xd=e.GetXDataForApplication("ELVABEX")?.AsArray();
        if(xd==null||xd.Length<3) return;
        // The ID is added only when it is a non-empty string.
        if(xd[2].Value is string id&&id.Length>0) f.Props.Add(new("ID",id));
        foreach(var v in xd.Skip(4))
        {
            if(v.Value is not string s) continue;
            int eq=s.IndexOf('=');
            // Requiring eq>0 rejects an empty key, while the value may be empty. Later '=' signs
            // stay in the value, so "A=b=c" gives key A and value "b=c".
            if(eq>0) f.Props.Add(new(s.Substring(0,eq),s.Substring(eq+1)));
        }
    }
}
