using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>What the shape-and-text data becomes inside AutoCAD.
///
///   LAND-USE    a block carries NO geometry, only the attribute, so the colour comes
///               from a closed hatch drawn under it, in a layer named after the block it serves.
///   everything  else is ONE block per element, tagged ELVABEX so the panel can find it;
///               its outline sits on layer 0 and takes the host layer's colour (ByLayer), so a
///               layer is what it is for a whole family.
///   TEXTS       a value text becomes an AttributeDefinition in that same block, so a run shows
///               the value; a label stays a DBText.  A text is
///               ANCHORED rather than faked: its insertion point is where its middle goes, so
///               AdjustAlignment is what puts the line upright on the point it was drawn at.
/// </summary>
internal static class ElementsDb
{
    /// <summary>the closed hatch that carries the colour — drawn UNDER the block, in its name</summary>
    public static string FillLayer(Element e) => e.BlockName + " - מילוי";

    /// <summary>
    /// The colour a freehand family's layer takes.  The outline sits on layer 0 and inherits the
    /// host layer's colour (ByLayer), so this is the only place a family's colour is chosen.
    /// Other elements keep a clean layer-per-pattern drawing.
    /// </summary>
    private static string? Colour(Element e) => e.Id switch { "tree-row" => "#5FAB4E", "bay-row" => "#8A95A3", _ => null };

    /// <summary>Run work against the named drawing, and put the host's working database back.</summary>
    public static T InDb<T>(Database db, Func<Transaction, T> draw)
    {
        Database work = HostApplicationServices.WorkingDatabase;
        if (work != db) HostApplicationServices.WorkingDatabase = db;
        try
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            T done = draw(tr);
            tr.Commit();
            return done;
        }
        finally { if (work != db) HostApplicationServices.WorkingDatabase = work; }
    }

    /// <summary>Draw an element at a point, at a given scale and rotation.
    ///
    /// A BLOCK REFERENCE is not in the drawing until it is added to a transaction, so the block is
    /// made first and its reference is created and tagged INSIDE that same transaction.
    /// </summary>
    public static ObjectId Insert(Database db, ObjectId space, Element e, double[] at,
        double scale, double rotation, IDictionary<string, string>? values)
        => InDb(db, tr => Place(tr, db, (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite),
            e, at, scale, rotation, values, Layer(tr, db, e.BlockName, Colour(e))));

    /// <summary>Colour a LAND-USE ring.</summary>
    public static int LandUse(Database db, ObjectId space, List<double[]> ring, Elvabex.Core.LandUse u,
        double[] at, double scale)
    {
        Element e = Elements.Find("land-use");
        return InDb(db, tr =>
        {
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);
            int hatches = 0;
            if (ring != null && ring.Count >= 3)
            {
                ObjectId fill = Layer(tr, db, FillLayer(e), null);
                if (Hatch(tr, db, ms, ring, "SOLID", 0, DrawImport.Exact(u.Color), fill)) hatches++;
                (string pattern, double angle) = Pattern(u.Pattern);
                if (pattern != null && Hatch(tr, db, ms, ring, pattern, angle,
                        Rgb(db, "#3A3A38"), fill)) hatches++;          // the pattern reads over the colour
            }
            Place(tr, db, ms, e, at, scale, 0, new Dictionary<string, string>
            {
                ["USE"] = u.Name, ["CODE"] = u.Code,
            }, Layer(tr, db, e.BlockName, null));
            return hatches;
        });
    }

    /// <summary>hatch-45 / hatch-135 are ANSI31 diagonals.</summary>
    private static (string? name, double angle) Pattern(string p) => p switch
    {
        "hatch-45" => ("ANSI31", 0),
        "hatch-135" => ("ANSI31", Math.PI / 2),
        "cross" => ("ANSI37", 0),
        "dots" => ("DOTS", 0),
        "waves" => ("SWAMP", 0),
        _ => (null, 0),
    };

    /// <summary>Put an element's block reference down, tagged, with its text values filled in.</summary>
    public static ObjectId Place(Transaction tr, Database db, BlockTableRecord space, Element e,
        double[] at, double scale, double rotation, IDictionary<string, string>? values,
        ObjectId layer)
        => PlaceDef(tr, db, space, Define(tr, db, e), at, scale, rotation, values, layer);

    /// <summary>Place an ALREADY-DEFINED block — the red family splits one DWG block into many
    /// sibling definitions (IN-19/IN-20/MY-2), so the caller picks the definition itself.</summary>
    public static ObjectId PlaceDef(Transaction tr, Database db, BlockTableRecord space, ObjectId def,
        double[] at, double scale, double rotation, IDictionary<string, string>? values,
        ObjectId layer)
    {
        var br = new BlockReference(new Point3d(at[0], at[1], 0), def);
        br.SetDatabaseDefaults(db);
        if (!layer.IsNull) br.LayerId = layer;                    // on the layer named after the block
        br.ScaleFactors = new Scale3d(scale);
        br.Rotation = rotation;
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);

        // An AttributeDefinition only BECOMES an attribute inside a reference.  The REFERENCE
        // keeps no copy of the block's prompt or flags — those live on the definition.
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            var ar = new AttributeReference();
            ar.SetAttributeFromBlock(ad, br.BlockTransform);
            if (values != null && values.TryGetValue(ad.Tag, out string? v) && v != null) ar.TextString = v;
            br.AttributeCollection.AppendAttribute(ar);
            tr.AddNewlyCreatedDBObject(ar, true);
            try { ar.AdjustAlignment(db); }
            catch (Exception ex) { Log.Write("elements: align " + ad.Tag + " " + ex.Message); }
        }
        return br.ObjectId;
    }

    /// <summary>The block for an element, built once per drawing.</summary>
    public static ObjectId Define(Transaction tr, Database db, Element e)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(e.BlockName)) return bt[e.BlockName];
        ObjectId style = HebStyle(tr, db);
        bt.UpgradeOpen();
        var btr = new BlockTableRecord
        {
            Name = e.BlockName,
            Origin = Point3d.Origin,
            Comments = "ELVABEX: " + e.Id,
        };
        ObjectId def = bt.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, true);
        Draw(tr, db, btr, e, style);
        return def;
    }

    /// <summary>The geometry and the texts, as entities of the block being built.</summary>
    public static void Draw(Transaction tr, Database db, BlockTableRecord b, Element e, ObjectId style)
    {
        foreach (Shape s in e.Shapes)
        {
            if (s.Filled && s.Closed)
                Hatch(tr, db, b, s.Pts, "SOLID", 0, Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0), ObjectId.Null);   // ByBlock: the reference's colour

            var pl = new Polyline();
            for (int i = 0; i < s.Pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(s.Pts[i][0], s.Pts[i][1]), 0, 0, 0);
            pl.Closed = s.Closed;
            Add(tr, db, b, pl);
        }

        foreach (ElementText t in e.Texts)
        {
            var at = new Point3d(t.At[0], t.At[1], 0);
            DBText ent = t.Tag == null
                ? new DBText()
                : new AttributeDefinition { Tag = t.Tag, Prompt = t.Prompt ?? t.Tag };
            ent.SetDatabaseDefaults(db);
            ent.TextString = t.Text ?? "";
            ent.Height = t.H;
            ent.TextStyleId = style;
            ent.HorizontalMode = TextHorizontalMode.TextCenter;
            ent.VerticalMode = TextVerticalMode.TextVerticalMid;
            ent.Position = at;                 // the MIDDLE of the line — and where AdjustAlignment centres it
            ent.AlignmentPoint = at;
            Add(tr, db, b, ent);
            try { ent.AdjustAlignment(db); }   // the run is a line, not a point: it must be SEEN to lie on one
            catch (Exception ex) { Log.Write("elements: align " + e.Id + " " + ex.Message); }
        }
    }

    /// <summary>A block's own entities live on layer 0 — only an INSERT carries a layer.</summary>
    private static void Add(Transaction tr, Database db, BlockTableRecord b, Entity en)
    {
        en.SetDatabaseDefaults(db);
        en.Layer = "0";
        en.ColorIndex = 256;                                // the host layer's colour
        b.AppendEntity(en);
        tr.AddNewlyCreatedDBObject(en, true);
    }

    /// <summary>A real hatch: a closed outline and a pattern.
    /// True when the patch was drawn.</summary>
    private static bool Hatch(Transaction tr, Database db, BlockTableRecord owner,
        List<double[]> ring, string pattern, double angle, Autodesk.AutoCAD.Colors.Color color, ObjectId layer)
    {
        var h = new Hatch();
        try
        {
            h.SetDatabaseDefaults(db);
            if (layer.IsNull) h.Layer = "0";
            else h.LayerId = layer;            // the layer goes on BEFORE the hatch joins the drawing
            owner.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);

            h.SetHatchPattern(HatchPatternType.PreDefined, pattern);
            if (pattern != "SOLID")
            {
                h.PatternAngle = angle;
                h.PatternScale = 0.5 * (db.Measurement == MeasurementValue.English ? 25.4 : 1);
                h.SetHatchPattern(h.PatternType, h.PatternName);
            }
            h.Associative = false;

            var pts = new Point2dCollection();
            var bulges = new DoubleCollection();
            foreach (double[] p in ring.Concat(new[] { ring[0] }))
            { pts.Add(new Point2d(p[0], p[1])); bulges.Add(0); }
            h.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline, pts, bulges);
            h.EvaluateHatch(true);
            h.Color = color;                    // land-use is not ByLayer — the colour is its own
            h.Transparency = new Autodesk.AutoCAD.Colors.Transparency(255);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("elements: hatch " + pattern + " " + ex.Message);
            try { if (!h.ObjectId.IsNull) h.Erase(); else h.Dispose(); } catch { }
            return false;
        }
    }

    /// <summary>A host layer for the elements.</summary>
    public static ObjectId Layer(Transaction tr, Database db, string name, string? hex = null)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return lt[name];
        lt.UpgradeOpen();
        var ltr = new LayerTableRecord { Name = name, Color = Rgb(db, hex) ?? Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7) };
        ObjectId id = lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
        ltr.Description = "ELVABEX";
        return id;
    }

    /// <summary>The text style for Hebrew texts, on the arial TrueType font.</summary>
    public static ObjectId HebStyle(Transaction tr, Database db)
    {
        var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (st.Has("ELVABEX-HEB")) return st["ELVABEX-HEB"];
        st.UpgradeOpen();
        var ts = new TextStyleTableRecord { Name = "ELVABEX-HEB" };
        ObjectId id = st.Add(ts);
        tr.AddNewlyCreatedDBObject(ts, true);
        ts.FileName = "arial.ttf";
        return id;
    }

    /// <summary>A layer colour in the drawing's own palette.</summary>
    private static Autodesk.AutoCAD.Colors.Color? Rgb(Database db, string? hex)
    {
        byte[]? c = AcadNames.Rgb(hex);
        if (c == null) return null;
        return Placement.ReadPalette(db) == "aci"
            ? Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, AcadNames.NearestAci(c[0], c[1], c[2]))
            : Autodesk.AutoCAD.Colors.Color.FromRgb(c[0], c[1], c[2]);
    }
}
