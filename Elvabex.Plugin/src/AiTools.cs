/*
 * Runs the assistant's drawing tools and builds the reports it reads about the open drawing. Step
 * takes a batch of model calls, dispatches each through Run to an entity builder, the layer helper
 * or a query, and turns each outcome or error into one result for the model. Context and Selection
 * each open their own read-only transaction to summarise the drawing or a set of ids. Add, Layer
 * and the argument helpers are shared by every creating tool, and Describe gives the entity format
 * used by both Query and Selection.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Elvabex.Plugin
{
    /// <summary>
    /// The assistant's tools, executed against whichever drawing is open.
    /// Errors come back to the model, not to the user.
    /// </summary>
    internal static class AiTools
    {
        /// <summary>
        /// Character budget for one query_entities page, measured on the serialized entity
        /// descriptions in Query.
        /// </summary>
        const int QueryChars = 18000;

        /// <summary>
        /// True for every tool name except these two; any other unknown name still reaches Run,
        /// whose default case turns it into an error result for the model.
        /// </summary>
        public static bool Handles(string name) => name != "zoom" && name != "run_lisp";

        /// <summary>
        /// One step of the tool loop: all calls in ONE AutoCAD transaction.
        /// </summary>
        public static List<object> Step(Database db, IList<Elvabex.Core.AiCall> calls)
            => ElementsDb.InDb(db, tr =>
        {
            // One result per call, in call order, so each result lines up with its call id.
            var results = new List<object>();
            foreach (var c in calls)
            {
                // Each call has its own try, so a failing call never stops the later calls in the
                // same batch.
                try { results.Add(Elvabex.Core.Assistant.Result(c.Id, Run(tr, db, c), false)); }
                // A REFUSAL, not a fault: no trace.
                catch (AiToolError e) { results.Add(Elvabex.Core.Assistant.Result(c.Id, e.Message, true)); }
                catch (System.Exception e)
                {
                    // Only unexpected exceptions are logged; the model gets the exception type and
                    // message as an error result.
                    Elvabex.Core.Log.Write("ai: tool " + c.Name + " " + e.GetType().Name + ": " + e.Message);
                    results.Add(Elvabex.Core.Assistant.Result(c.Id, e.GetType().Name + ": " + e.Message, true));
                }
            }
            return results;
        });

        /// <summary>
        /// Maps a tool name to its work and returns a JSON-ready object; argument problems are
        /// thrown as AiToolError so Step reports them as plain refusals.
        /// </summary>
        static object Run(Transaction tr, Database db, Elvabex.Core.AiCall c)
        {
            var a = c.Input;
            switch (c.Name)
            {
                case "create_line":
                    return Add(tr, db, a, new Line(P3(Need(a, "start")), P3(Need(a, "end"))));
                case "create_polyline":
                {
                    // Needs at least two points and no malformed point; each vertex is added with
                    // zero bulge and zero widths, so every segment is straight.
                    var pts = Elvabex.Core.Assistant.Pts(Elvabex.Core.Json.Get(a, "points"));
                    if (pts == null || pts.Count < 2 || pts.Any(p => p == null))
                        throw new AiToolError("points: at least 2 [x, y] points");
                    var pl = new Polyline();
                    for (int i = 0; i < pts.Count; i++)
                        pl.AddVertexAt(i, new Point2d(pts[i][0], pts[i][1]), 0, 0, 0);
                    pl.Closed = Elvabex.Core.Json.Bool(a, "closed");
                    return Add(tr, db, a, pl);
                }
                case "create_circle":
                    return Add(tr, db, a, new Circle(P3(Need(a, "center")),
                        Vector3d.ZAxis, Size(a, "radius")));
                case "create_arc":
                    // Angles arrive in degrees and Rad converts them, e.g. 90 becomes π/2; a
                    // missing angle counts as 0.
                    return Add(tr, db, a, new Arc(P3(Need(a, "center")), Size(a, "radius"),
                        Rad(a, "start_angle"), Rad(a, "end_angle")));
                case "create_text":
                {
                    var t = new DBText { Position = P3(Need(a, "position")),
                        TextString = Text(a), Height = Size(a, "height"),
                        Rotation = Rad(a, "rotation") };
                    t.TextStyleId = ElementsDb.HebStyle(tr, db);
                    return Add(tr, db, a, t);
                }
                case "create_mtext":
                {
                    // Anchored at the top left, so the given position is the text's upper-left
                    // corner; the width is set only when it is greater than zero.
                    var t = new MText { Location = P3(Need(a, "position")),
                        Contents = Elvabex.Core.AcadNames.MTextEscape(Text(a)), TextHeight = Size(a, "height"),
                        Attachment = AttachmentPoint.TopLeft };
                    var w = Elvabex.Core.Json.Num(a, "width");
                    if (w > 0) t.Width = w.Value;
                    t.TextStyleId = ElementsDb.HebStyle(tr, db);
                    return Add(tr, db, a, t);
                }
                case "set_layer":
                {
                    var name = Elvabex.Core.Json.Str(a, "name") ?? throw new AiToolError("name is required");
                    // Checked before Layer runs, so "created" tells whether this call made the
                    // layer; a locked layer is refused by Layer, so it never becomes current.
                    var had = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(name);
                    // Color 7 = default (white/black)
                    db.Clayer = Layer(tr, db, name, (short)((double?)Elvabex.Core.Json.Num(a, "color") is double color && color >= 1 && color <= 255 ? color : 7));
                    return Elvabex.Core.Json.Obj("current", name, "created", !had);
                }
                case "insert_elvabex_block":
                {
                    // A missing element name is searched as an empty string, so an unknown or
                    // missing element, and land-use, all get the same refusal listing the allowed
                    // ids.
                    var el = Elvabex.Core.Elements.Find(Elvabex.Core.Json.Str(a, "element") ?? "");
                    if (el == null || el.Id == "land-use") throw new AiToolError(
                        "element: one of plot-tag, level, north, scale-bar, bay-row, tree-row, stamp");
                    // Scales outside 1 to 100000 fall back to 100 instead of being clamped, e.g. 0
                    // or 200000 give 100; 50.9 becomes 50.
                    var scale = (int)((double?)Elvabex.Core.Json.Num(a, "scale") is double s && s >= 1 && s <= 100000 ? s : 100);
                    // Non-string values are dropped and keys upper-cased, so "level" and "LEVEL"
                    // match; two keys differing only in case make ToDictionary throw, which comes
                    // back as an error result.
                    var attrs = (Elvabex.Core.Json.Get(a, "attributes") as Dictionary<string, object> ?? new())
                        .Where(kv => kv.Value is string).ToDictionary(kv => kv.Key.ToUpperInvariant(), kv => (string)kv.Value);
                    // A level's value is turned into its display text.
                    if (el.Id == "level" && attrs.TryGetValue("LEVEL", out var lvl))
                        attrs["LEVEL"] = Elvabex.Core.Elements.LevelText(lvl);
                    var ms = SymbolUtilityServices.GetBlockModelSpaceId(db);
                    var did = ElementsDb.Place(tr, db, (BlockTableRecord)tr.GetObject(ms, OpenMode.ForWrite),
                        el, Need(a, "position"), Elvabex.Core.Elements.InsertScale(el, false, scale),
                        Rad(a, "rotation"), attrs,
                        ElementsDb.Layer(tr, db, el.BlockName, null));
                    return Elvabex.Core.Json.Obj("handle", did.Handle.ToString(), "block", el.BlockName, "layer", el.BlockName);
                }
                case "get_layers":
                    return Layers(tr, db);
                case "query_entities":
                    return Query(tr, db, a);
                default:
                    throw new AiToolError("unknown tool " + c.Name);
            }
        }

        // ---- drawing context / selection -------------------------------

        public static Dictionary<string, object> Context(Database db)
        {
            // Runs outside the tool transaction; an open-close transaction only reads here and is
            // disposed when the method returns.
            var offset = Placement.ReadOffset(db);
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            // Only the first 300 layer names are listed, keeping the context small on drawings
            // with many layers.
            var layers = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                .Cast<ObjectId>().Select(id => ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name)
                .Take(300).Cast<object>().ToList();
            return Elvabex.Core.Json.Obj(
                "units", db.Insunits.ToString(),
                "itm_anchor", offset == null ? null
                    : (object)Elvabex.Core.Json.Obj("offset", new List<object> { offset[0], offset[1] },
                        "meaning", "drawing = ITM + offset (metres)"),
                "current_layer", ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name,
                "layers", layers,
                // Real extents ONLY — Extmin/Extmax are sentinels on an empty drawing.
                "extents", Placement.Empty(db) ? (object)null : (object)new List<object>
                    { db.Extmin.X, db.Extmin.Y, db.Extmax.X, db.Extmax.Y });
        }

        /// <summary>
        /// Ids that do not open as entities are dropped; counts cover every entity, but only the
        /// first 50 handles and the first 20 full descriptions are sent.
        /// </summary>
        public static Dictionary<string, object> Selection(Database db, IList<ObjectId> ids)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var ents = ids.Select(id => tr.GetObject(id, OpenMode.ForRead) as Entity)
                .Where(e => e != null).ToList();
            // Counts are sent as doubles, matching the numbers used throughout the JSON sent to
            // the model.
            return Elvabex.Core.Json.Obj(
                "count", (double)ents.Count,
                "by_type", ents.GroupBy(e => e.GetRXClass().DxfName).ToDictionary(g => g.Key, g => (object)(double)g.Count()),
                "by_layer", ents.GroupBy(e => e.Layer).ToDictionary(g => g.Key, g => (object)(double)g.Count()),
                "handles", ents.Take(50).Select(e => (object)e.Handle.ToString()).ToList(),
                "objects", ents.Take(20).Select(e => (object)Describe(e)).ToList());
        }
        /// <summary>
        /// Shared tail of every create tool: defaults, layer, model space, then the result with the
        /// new handle.
        /// </summary>
        static object Add(Transaction tr, Database db, Dictionary<string, object> a, Entity e)
        {
            // Defaults are applied first so an explicit layer below overrides the default one.
            e.SetDatabaseDefaults(db);
            var layer = Elvabex.Core.Json.Str(a, "layer");
            // A blank or whitespace-only layer is ignored and the entity keeps the default layer
            // from SetDatabaseDefaults; a given name is trimmed first.
            if (!string.IsNullOrWhiteSpace(layer))
                // A new caller-supplied layer gets color 7.
                try { e.LayerId = Layer(tr, db, layer.Trim(), 7); }
                catch { e.Dispose(); throw; }
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            ms.AppendEntity(e);
            // Registers the new entity with the transaction so it is committed or discarded
            // together with the rest of the batch.
            tr.AddNewlyCreatedDBObject(e, true);
            return Elvabex.Core.Json.Obj("handle", e.Handle.ToString(), "type", e.GetRXClass().DxfName, "layer", e.Layer);
        }

        /// <summary>Get-or-create a layer; a locked layer is refused.</summary>
        static ObjectId Layer(Transaction tr, Database db, string name, short aci)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned with its own colour; the aci argument is used only
            // when a new layer is made.
            if (table.Has(name))
            {
                if (((LayerTableRecord)tr.GetObject(table[name], OpenMode.ForRead)).IsLocked)
                    throw new AiToolError("layer " + name + " is locked");
                return table[name];
            }
            // The name is validated before the table is opened for write, so a bad name leaves the
            // table untouched.
            try { SymbolUtilityServices.ValidateSymbolName(name, false); }
            catch { throw new AiToolError("invalid layer name: " + name + " (no < > / \\ \" : ; ? * | , = `)"); }
            table.UpgradeOpen();
            var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, aci) };
            var id = table.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        // ---- argument helpers / serializers ----------------------------

        static double[] Need(Dictionary<string, object> a, string key)
            => Elvabex.Core.Assistant.Pt(Elvabex.Core.Json.Get(a, key)) ?? throw new AiToolError(key + ": [x, y] is required");
        static double Size(Dictionary<string, object> a, string key)
            => Elvabex.Core.Assistant.Positive(Elvabex.Core.Json.Get(a, key)) ?? throw new AiToolError(key + ": a positive number is required");
        static string Text(Dictionary<string, object> a)
        { var t = Elvabex.Core.Json.Str(a, "text"); if (string.IsNullOrEmpty(t)) throw new AiToolError("text is required"); return t; }
        /// <summary>
        /// Degrees to radians, with a missing value read as 0, e.g. 180 gives π.
        /// </summary>
        static double Rad(Dictionary<string, object> a, string key)
            => (Elvabex.Core.Json.Num(a, key) ?? 0) * System.Math.PI / 180;
        /// <summary>
        /// All created geometry lies at z = 0.
        /// </summary>
        static Point3d P3(double[] p) => new Point3d(p[0], p[1], 0);

        /// <summary>
        /// Counts per layer cover model space only, so a layer used only in paper space or inside
        /// block definitions reports 0 objects.
        /// </summary>
        static object Layers(Transaction tr, Database db)
        {
            var counts = new Dictionary<ObjectId, int>();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                var l = ((Entity)tr.GetObject(id, OpenMode.ForRead)).LayerId;
                counts[l] = counts.TryGetValue(l, out var n) ? n + 1 : 1;
            }
            var list = new List<object>();
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                list.Add(Elvabex.Core.Json.Obj(
                    "name", l.Name, "color", (double)l.Color.ColorIndex, "on", !l.IsOff,
                    "frozen", l.IsFrozen, "locked", l.IsLocked,
                    "objects", (double)(counts.TryGetValue(id, out var n) ? n : 0)));
            }
            return Elvabex.Core.Json.Obj("current", ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForRead)).Name, "layers", list);
        }

        static object Query(Transaction tr, Database db, Dictionary<string, object> a)
        {
            // The type is upper-cased to match DXF names, so "line" matches LINE; all filters must
            // pass together.
            var type = Elvabex.Core.Json.Str(a, "type")?.ToUpperInvariant();
            var layer = Elvabex.Core.Json.Str(a, "layer");
            // handles = re-inspect specific entities (the answer to describe_selection)
            var handles = (Elvabex.Core.Json.Arr(a, "handles") ?? new List<object>()).OfType<string>().Select(h => h.ToUpperInvariant()).ToList();
            var win = Elvabex.Core.Assistant.Pts(Elvabex.Core.Json.Get(a, "window"));
            // The two window corners are put in min/max order, e.g. [[10,5],[0,8]] becomes
            // [0,5,10,8]; anything other than two valid points disables the window filter.
            var wo = win != null && win.Count == 2 && win[0] != null && win[1] != null ? new[]
                { System.Math.Min(win[0][0], win[1][0]), System.Math.Min(win[0][1], win[1][1]),
                  System.Math.Max(win[0][0], win[1][0]), System.Math.Max(win[0][1], win[1][1]) } : null;
            // A negative offset is read as 0 and the limit is held within 1 to 1000, default 200.
            var offset = System.Math.Max(0, (int)(Elvabex.Core.Json.Num(a, "offset") ?? 0));
            var limit = System.Math.Max(1, System.Math.Min(1000, (int)(Elvabex.Core.Json.Num(a, "limit") ?? 200)));
            var all = new List<Entity>();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                if (type != null && e.GetRXClass().DxfName != type) continue;
                if (layer != null && !e.Layer.Equals(layer, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (handles.Count > 0 && !handles.Contains(e.Handle.ToString())) continue;
                if (wo != null)
                {
                    Extents3d ex;
                    try { ex = e.GeometricExtents; } catch { continue; }   // no extents (degenerate)
                    // Keeps an entity whose extents overlap the window at all, not only one lying
                    // fully inside it.
                    if (ex.MaxPoint.X < wo[0] || ex.MinPoint.X > wo[2] || ex.MaxPoint.Y < wo[1] || ex.MinPoint.Y > wo[3]) continue;
                }
                all.Add(e);
            }
            // A busy drawing can hold thousands of polylines: a full page
            // would exceed the 18 000-char budget, so the page is cut short.
            var ents = new List<object>();
            int size = 0;
            foreach (var e in all.Skip(offset).Take(limit))
            {
                var d = Describe(e);
                // Cost is the serialized length plus one for a separator.
                int cost = Elvabex.Core.Json.Write(d).Length + 1;
                // The first entity is always kept even if it alone exceeds the budget, so a page
                // is never empty while matches remain past the offset.
                if (ents.Count > 0 && size + cost > QueryChars) break;
                ents.Add(d);
                size += cost;
            }
            // Let the model say how to FETCH the rest, not guess the arithmetic.
            var nextOffset = offset + ents.Count;
            return Elvabex.Core.Json.Obj(
                "count", (double)all.Count, "returned", (double)ents.Count,
                "entities", ents,
                "next_offset", nextOffset < all.Count ? (object)(double)nextOffset : null);
        }

        /// <summary>
        /// Coordinates are rounded to four decimals to keep descriptions short.
        /// </summary>
        static List<object> Xy(Point3d p) => new List<object> { System.Math.Round(p.X, 4), System.Math.Round(p.Y, 4) };

        /// <summary>
        /// Common fields come first; type-specific fields are added for the kinds below, and any
        /// other entity keeps only the common ones.
        /// </summary>
        static Dictionary<string, object> Describe(Entity e)
        {
            var d = Elvabex.Core.Json.Obj("handle", e.Handle.ToString(), "type", e.GetRXClass().DxfName,
                "layer", e.Layer, "color", (double)e.Color.ColorIndex);
            switch (e)
            {
                case Line l:
                    d["start"] = Xy(l.StartPoint); d["end"] = Xy(l.EndPoint); d["length"] = System.Math.Round(l.Length, 4); break;
                case Arc ar:
                    d["center"] = Xy(ar.Center); d["radius"] = ar.Radius;
                    // Angles go back to degrees, the same unit the create tools accept.
                    d["start_angle"] = System.Math.Round(ar.StartAngle * 180 / System.Math.PI, 4);
                    d["end_angle"] = System.Math.Round(ar.EndAngle * 180 / System.Math.PI, 4); break;
                case Circle c:
                    d["center"] = Xy(c.Center); d["radius"] = c.Radius; break;
                case Polyline pl:
                    d["closed"] = pl.Closed; d["vertices"] = (double)pl.NumberOfVertices;
                    // At most 200 points are listed, while "vertices" still gives the full count,
                    // so a longer outline shows as truncated.
                    d["points"] = Enumerable.Range(0, System.Math.Min(pl.NumberOfVertices, 200)).Select(i => (object)Xy(pl.GetPoint3dAt(i))).ToList();
                    d["length"] = System.Math.Round(pl.Length, 4);
                    // Area is reported only for closed polylines.
                    if (pl.Closed) d["area"] = System.Math.Round(pl.Area, 4); break;
                case DBText t:
                    d["text"] = t.TextString; d["position"] = Xy(t.Position); d["height"] = t.Height; break;
                case MText m:
                    // Text gives the plain string rather than the formatted Contents written by
                    // create_mtext.
                    d["text"] = m.Text; d["position"] = Xy(m.Location); d["height"] = m.TextHeight; break;
                case BlockReference b:
                    d["block"] = b.Name; d["position"] = Xy(b.Position);
                    d["rotation"] = System.Math.Round(b.Rotation * 180 / System.Math.PI, 4); break;
            }
            return d;
        }
    }
}
