/*
 * Draws an answer's layers, features, tables and legend or attribution into an AutoCAD database
 * inside a single transaction. Run makes the target database the working one for the duration, and
 * Draw commits only after every step succeeds. Draw creates layers on demand and stamps each with
 * a description that Recolour reads back on a later draw. Rings become hatches plus outlines,
 * paths become polylines, points become glyph block inserts and labels become MText. A Ctx carries
 * the transaction, model space, offset and colour mode to every helper. It also collects fills and
 * labels, which Order uses as the last step before commit to set draw order; tagged entities also
 * get xdata naming their layer id, feature and import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Elvabex.Core;
using A = Autodesk.AutoCAD.DatabaseServices;
using G = Autodesk.AutoCAD.Geometry;
using C = Autodesk.AutoCAD.Colors;

namespace Elvabex.Plugin;

// Draws an answer into a database, in one transaction.
internal static class DrawImport
{
    public sealed class Options
    {
        /// <summary>
        /// False drops the translucent fill only for the layer with id "buildings"; every other
        /// layer keeps its fill.
        /// </summary>
        public bool Fill = true;
        /// <summary>
        /// Selects each catalog layer's style through For, is stored in the PALETTE record, and
        /// when "aci" (with KeepRgb off) makes Rgb return nearest ACI indexes.
        /// </summary>
        public string Palette = "light";
        public bool WriteOffset;      // record ITM_OFFSET
        public bool Recolour;         // change the colours of the layers an earlier draw made
        public bool KeepRgb;          // true colour instead of the nearest ACI colour
        /// <summary>
        /// Added to every coordinate through P, so it needs at least two elements.
        /// </summary>
        public double[] Offset = [0, 0];
        /// <summary>
        /// Null lets ProjectData.TablesAt choose a spot from the plan's bounding box.
        /// </summary>
        public double[]? TablesAt;    // document units
        public bool Bar;              // legend instead of attribution, line weights kept visible
    }

    /// <summary>
    /// Count covers model-space entities added through Add plus every hatch made, but not legend
    /// block contents. Layers holds every name found or created by Layer, and Ids groups tagged
    /// entities by catalog layer id.
    /// </summary>
    public sealed class Result
    {
        public int Count;
        public int FailedHatches;
        public string ImportId = "";
        public HashSet<string> Layers = [];
        public Dictionary<string, List<A.ObjectId>> Ids = [];
    }

    /// <summary>
    /// Per-run state shared by every helper; Db, Tr and Ms are set in Run and Draw before any
    /// helper reads them.
    /// </summary>
    private sealed class Ctx
    {
        public A.Database Db = null!;
        public A.Transaction Tr = null!;
        public A.BlockTableRecord Ms = null!;
        public string ImportId = Guid.NewGuid().ToString();   // stamped on every tagged entity
        public A.ObjectId Style;
        public double[] Off = [0, 0];
        public bool Aci;
        public bool Bar;
        public Result R = new();
        public readonly List<(int Order, A.ObjectId Id)> Fills = [];   // by stack order, for draw order
        public readonly List<A.ObjectId> Labels = [];                  // send to the front
    }

    // Diagram and legend texts go on the layer itself and take its colour.
    private static bool OwnTexts(string layerId) =>
        Analysis.IsDiagram(layerId) || Analysis.IsLegend(layerId);

    /// <summary>
    /// Makes db the host's working database for the whole draw and restores the previous one in
    /// finally, even when Draw throws; nothing is switched when db already is the working database.
    /// </summary>
    public static Result Run(A.Database db, Answer a, Catalog cat, Options o)
    {
        // ACI colours only when the palette is "aci" and KeepRgb is off; "aci" with KeepRgb true
        // still draws true colour.
        var c = new Ctx { Db = db, Off = o.Offset, Aci = o.Palette == "aci" && !o.KeepRgb, Bar = o.Bar };
        c.R.ImportId = c.ImportId;
        var prior = A.HostApplicationServices.WorkingDatabase;
        if (prior != db) A.HostApplicationServices.WorkingDatabase = db;
        try { return Draw(c, db, a, cat, o); }
        finally { if (prior != db) A.HostApplicationServices.WorkingDatabase = prior; }
    }

    private static Result Draw(Ctx c, A.Database db, Answer a, Catalog cat, Options o)
    {
        // Disposing the transaction without reaching Commit aborts it, so any exception below
        // leaves the drawing unchanged.
        using var tr = db.TransactionManager.StartTransaction();
        c.Tr = tr;
        c.Ms = (A.BlockTableRecord)tr.GetObject(A.SymbolUtilityServices.GetBlockModelSpaceId(db), A.OpenMode.ForWrite);
        db.LineWeightDisplay = true;

        // Stored as two reals so a later run can read back where this drawing was shifted to.
        if (o.WriteOffset)
            Placement.Write(tr, db, "ITM_OFFSET", [new((int)A.DxfCode.Real, o.Offset[0]), new((int)A.DxfCode.Real, o.Offset[1])]);
        // Runs before this draw creates any layer, so it only touches layers already in the
        // drawing.
        if (o.Recolour) Recolour(c, cat, o.Palette);

        Placement.Write(tr, db, "PALETTE", [new((int)A.DxfCode.ExtendedDataAsciiString, o.Palette)]);

        // The ELVABEX application must be registered before Tag writes xdata under that name.
        RegApp(c);
        c.Style = TextStyle(c);

        foreach (var al in a.Layers)
        {
            var sl = cat.Layer(al.Id);
            if (sl == null) { Log.Write($"draw: unknown layer {al.Id}, skipped"); continue; }
            var st = sl.For(o.Palette);
            var acad = AcadNames.LayerName(sl.Name);
            // The layer with id "plan_building_lines" is always dashed, whatever its style says.
            var la = Layer(c, acad, st.Stroke, st.LwMm, sl.Id, sl.Id == "plan_building_lines" ? "DASHED" : st.Linetype);
            // Both are created lazily, at most once per answer layer, by the first feature that
            // needs them.
            var labLayer = A.ObjectId.Null;
            A.ObjectId fillLayer = A.ObjectId.Null;
            foreach (var f in al.Features)
            {
                // Rings take precedence over Path, and Path over Point; a fill-only layer gets
                // just a solid hatch with no outline.
                if (f.Rings != null && sl.FillOnly)
                {
                    Hatch(c, f, "SOLID", 0, Rgb(c, st.Fill ?? st.Stroke), la, sl.Id);
                }
                else if (f.Rings != null)
                {
                    if (f.FillColor != null)
                    {
                        // The feature's own fill ignores the palette; stripes are drawn only if
                        // the solid succeeded, the second at 90 degrees to the first for a cross
                        // pattern.
                        if (Hatch(c, f, "SOLID", 0, Exact(f.FillColor), la, sl.Id) && f.Stripes.Count > 0)
                        {
                            Hatch(c, f, "ANSI31", 0, Exact(f.Stripes[0]), la, sl.Id);
                            if (f.Stripes.Count > 1)
                                Hatch(c, f, "ANSI31", Math.PI / 2, Exact(f.Stripes[1]), la, sl.Id);
                        }
                    }
                    else if (st.Fill != null && (sl.Id != "buildings" || o.Fill))
                    {
                        // Translucent, on its own fill layer.
                        if (fillLayer.IsNull)
                            fillLayer = Layer(c, acad + " - מילוי", st.Fill, 0, sl.Id + ":fill", transparency: st.Transparency);
                        // The style angle is in degrees; a patterned fill that fails is retried
                        // once as SOLID on the same fill layer.
                        if (!Hatch(c, f, st.Pattern ?? "SOLID", st.PatternAngle * Math.PI / 180, null, fillLayer, sl.Id)
                            && st.Pattern != null && st.Pattern != "SOLID")
                            Hatch(c, f, "SOLID", 0, null, fillLayer, sl.Id);
                    }
                    // Every ring, holes included, also gets a closed outline on the stroke layer.
                    foreach (var r in f.Rings) Add(c, Poly(c, r, true), la, sl.Id, f);
                }
                else if (f.Path != null)
                {
                    var pl = Poly(c, f.Path, false);
                    // An "elev" value that does not parse as an invariant-culture number is
                    // ignored.
                    if (f.Props.FirstOrDefault(kv => kv.Key == "elev").Value is { } e && double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var ev))
                        pl.Elevation = ev;
                    // A width_m property overrides the style's width; zero or less leaves the
                    // polyline without constant width.
                    var w = Num(f, "width_m") ?? st.WidthM;
                    if (w > 0) pl.ConstantWidth = w;
                    // A "color" property that is not valid hex leaves the polyline's colour
                    // untouched.
                    if (f.Props.FirstOrDefault(kv => kv.Key == "color").Value is { } clr && Exact(clr) is { } exact)
                        pl.Color = exact;
                    Add(c, pl, la, sl.Id, f);
                }
                else if (!f.Props.Any(kv => kv.Key == "label_only"))
                {
                    // The glyph is one unit across, so scale 2 × PointSize gives a dot twice
                    // PointSize wide, e.g. PointSize 1.5 gives a dot 3 units across.
                    var p = P(c, f.Point);
                    var bref = new A.BlockReference(new G.Point3d(p.X, p.Y, 0), Glyph(c, st.Glyph ?? "point"))
                    { ScaleFactors = new G.Scale3d(2 * AcadNames.PointSize(a.TextHeight, a.Bbox)) };
                    Add(c, bref, la, sl.Id, f);
                }

                if (f.Label != null)
                {
                    // Diagram and legend text sits on the site's own layers; everything else on its site's label
                    // layer so it can be switched off or recoloured as a whole.
                    var own = OwnTexts(sl.Id);
                    if (labLayer.IsNull) labLayer = own ? la : Layer(c, AcadNames.LabelLayer(acad), st.Stroke, 0, sl.Id + ":labels");
                    // Height scales per label, e.g. TextHeight 2.5 with LabelScale 0.8 gives 2.0;
                    // the offset is applied inside Text.
                    var lbl = Text(c, AcadNames.DrawnText(f.Label, f.LabelAcad), f.LabelPt, a.TextHeight * f.LabelScale);
                    lbl.Rotation = f.LabelAngle;
                    // Only own-layer texts get an explicit colour; other labels take their label
                    // layer's colour.
                    if (own && Rgb(c, st.Stroke) != null) lbl.Color = Rgb(c, st.Stroke);
                    Add(c, lbl, labLayer, sl.Id, f);
                    // Collected so Order can bring every label to the front.
                    c.Labels.Add(lbl.ObjectId);
                }
            }
        }

        Tables(c, a, o.TablesAt);
        if (o.Bar) Legend(c, a, cat, o.Palette);
        else Attribution(c, a);
        // Runs after every entity is added so the draw order covers them all.
        Order(c);

        tr.Commit();
        return c.R;
    }

    // Below the plan, from its left edge, wrapped at 0.8 of its width. Nothing at all when the answer has no
    // such text.
    private static void Attribution(Ctx c, Answer a)
    {
        // In logical mode the plain lists are used; otherwise the Acad variants, each falling back
        // to its plain list when empty.
        var acad = AcadNames.UseLogical();
        var lines = (acad || a.AttributionAcad.Count == 0 ? a.Attribution : a.AttributionAcad)
            .Concat(acad || a.WarningsAcad.Count == 0 ? a.Warnings : a.WarningsAcad)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
        if (lines.Count == 0 || a.Bbox == null) return;

        var la = Layer(c, AcadNames.AttributionLayer, "#808080", 0, null);
        // Two text heights below the plan's lower-left corner, e.g. Bbox [100,200,300,400] with
        // height 2.5 puts it at (100,195) with width 160.
        var text = Text(c, string.Join("\n", lines), [a.Bbox[0], a.Bbox[1] - a.TextHeight * 2], a.TextHeight);
        text.Attachment = A.AttachmentPoint.TopLeft;
        text.Width = (a.Bbox[2] - a.Bbox[0]) * 0.8;   // word-wrapped in place
        // No layer id, so counted but not tagged.
        Add(c, text, la, null, null);
    }

    // A legend of what the import drew, as one block to the right of the plan. The rows drawn are stored with
    // the text height, so a later draw adds to them.
    private static void Legend(Ctx c, Answer a, Catalog cat, string palette)
    {
        var rows = ImportLegend.Rows(a, cat, palette);
        if (rows.Count == 0) return;

        var height = 0.0;
        var drawn = new List<LegendRow>();
        var dict = (A.DBDictionary)c.Tr.GetObject(c.Db.NamedObjectsDictionaryId, A.OpenMode.ForRead);
        // Reads back the record this method writes below: the first value is the earlier text
        // height, the rest are encoded rows.
        if (dict.Contains("ELVABEX") && c.Tr.GetObject(dict.GetAt("ELVABEX"), A.OpenMode.ForRead) is A.DBDictionary elvabex && elvabex.Contains("LEGEND")
            && ((A.Xrecord)c.Tr.GetObject(elvabex.GetAt("LEGEND"), A.OpenMode.ForRead)).Data?.AsArray() is { } done && done.Length > 0)
        {
            // Reusing the earlier height keeps new rows the same size as those already drawn.
            if (done[0].Value is double prev) height = prev;
            drawn.AddRange(done.Skip(1).Select(x => ImportLegend.Decode(x.Value as string)).Where(r => r != null)!);
        }
        // Falls back to the answer's text height, or 1 when that is zero or less.
        if (height <= 0) height = a.TextHeight > 0 ? a.TextHeight : 1;

        var fallback = Layer(c, ImportLegend.Layer, null, 0, null);

        // A row drawn earlier may be for a layer the file no longer has.
        var lt = (A.LayerTable)c.Tr.GetObject(c.Db.LayerTableId, A.OpenMode.ForRead);
        // Earlier and new rows are merged, then rows whose layer no longer exists are dropped
        // before being stored again.
        var stored = ImportLegend.Merge(drawn, rows).Where(r => lt.Has(r.Layer)).ToList();
        Placement.Write(c.Tr, c.Db, "LEGEND",
            [new((int)A.DxfCode.Real, height),
             .. stored.Select(r => new A.TypedValue((int)A.DxfCode.Text, AcadNames.Cut255(ImportLegend.Encode(r))))]);

        var lay = ImportLegend.Lay(stored, height);
        var bt = (A.BlockTable)c.Tr.GetObject(c.Db.BlockTableId, A.OpenMode.ForRead);
        A.BlockTableRecord def;
        // An existing definition is emptied and refilled, so every insert of it shows the new
        // rows.
        if (bt.Has("ELVABEX-מקרא"))
        {
            def = (A.BlockTableRecord)c.Tr.GetObject(bt["ELVABEX-מקרא"], A.OpenMode.ForWrite);
            foreach (A.ObjectId id in def) c.Tr.GetObject(id, A.OpenMode.ForWrite).Erase();   // every insert follows
        }
        else
        {
            bt.UpgradeOpen();
            def = new A.BlockTableRecord
            { Name = "ELVABEX-מקרא", Origin = G.Point3d.Origin, Comments = "ELVABEX: import legend" };
            bt.Add(def);
            c.Tr.AddNewlyCreatedDBObject(def, true);
        }

        foreach (var item in lay.Items)
        {
            // Items whose layer is missing go on the legend's own layer.
            var la = item.Layer != null && lt.Has(item.Layer) ? lt[item.Layer] : fallback;
            // A failing item is logged and skipped; the rest of the legend is still drawn.
            try { LegendItem(c, def, item, la, lt); }
            catch (Exception e) { Log.Write($"draw: legend {item.Kind} {item.Layer}: {e.Message}"); }
        }

        var inserted = def.GetBlockReferenceIds(true, false).Cast<A.ObjectId>()
            .Where(id => !id.IsErased).ToList();
        // Marks existing inserts modified so they redraw with the refilled definition.
        foreach (A.ObjectId id in inserted)
            ((A.Entity)c.Tr.GetObject(id, A.OpenMode.ForWrite)).RecordGraphicsModified(true);
        // Only on the first draw: after that the legend stays where it was put.
        if (inserted.Count > 0) return;
        if (a.Bbox == null) return;
        // Right of the plan by twice the height plus the legend width, level with its top, e.g.
        // right edge 300, height 2.5, width 40 gives x 345 before the offset.
        var at = P(c, [a.Bbox[2] + 2 * height + lay.Width, a.Bbox[3]]);   // to the right of the plan
        var bref = new A.BlockReference(new G.Point3d(at.X, at.Y, 0), def.ObjectId);
        // On the legend layer, untagged, and moved to the front with the labels.
        Add(c, bref, fallback, null, null);
        c.Labels.Add(bref.ObjectId);
    }

    private static void ByLayer(A.Entity e)
    {
        // Index 256 means ByLayer.
        e.ColorIndex = 256;
        e.LineWeight = A.LineWeight.ByLayer;
        e.Linetype = "ByLayer";
    }

    /// <summary>
    /// Builds one block entity per legend item; every kind except fill reaches the shared tail that
    /// sets the layer and appends.
    /// </summary>
    private static void LegendItem(Ctx c, A.BlockTableRecord def, LegendItem it,
        A.ObjectId layer, A.LayerTable lt)
    {
        A.Entity ent;
        switch (it.Kind)
        {
            case "fill":
            {
                // A fill only exists where its layer has a translucent fill; no sample otherwise.
                var fl = it.Layer + " - מילוי";
                // The name matches the fill layer Draw builds, so only layers drawn with a
                // translucent fill get a sample.
                if (!lt.Has(fl)) return;
                var h = new A.Hatch();
                h.SetDatabaseDefaults(c.Db);
                ByLayer(h);
                // Set after ByLayer and instead of the passed layer, so the sample shows the fill
                // layer's colour and transparency.
                h.LayerId = lt[fl];                 // the layer's own colour and transparency
                def.AppendEntity(h);
                c.Tr.AddNewlyCreatedDBObject(h, true);
                try
                {
                    h.SetHatchPattern(A.HatchPatternType.PreDefined, "SOLID");
                    h.Associative = false;
                    var b = it.Box!;
                    // Box is read as x0, y0, x1, y1; the loop repeats the first corner to close
                    // and has one zero bulge per point.
                    h.AppendLoop(A.HatchLoopTypes.External,
                        new G.Point2dCollection(
                        [
                            new(b[0], b[1]), new(b[2], b[1]), new(b[2], b[3]), new(b[0], b[3]), new(b[0], b[1]),
                        ]), new G.DoubleCollection([0, 0, 0, 0, 0]));
                    h.EvaluateHatch(true);
                }
                catch { h.Erase(); throw; }
                return;
            }
            case "frame":
            case "rect":
            {
                var b = it.Box!;
                var pl = new A.Polyline();
                pl.AddVertexAt(0, new G.Point2d(b[0], b[1]), 0, 0, 0);
                pl.AddVertexAt(1, new G.Point2d(b[2], b[1]), 0, 0, 0);
                pl.AddVertexAt(2, new G.Point2d(b[2], b[3]), 0, 0, 0);
                pl.AddVertexAt(3, new G.Point2d(b[0], b[3]), 0, 0, 0);
                pl.Closed = true;
                ent = pl;
                break;
            }
            case "line":
            {
                var b = it.Box!;
                var pl = new A.Polyline();
                pl.AddVertexAt(0, new G.Point2d(b[0], b[1]), 0, 0, 0);
                // A single segment from the box's first corner to its opposite one.
                pl.AddVertexAt(1, new G.Point2d(b[2], b[3]), 0, 0, 0);
                ent = pl;
                break;
            }
            case "point":
            {
                var br = new A.BlockReference(new G.Point3d(it.At![0], it.At[1], 0), Glyph(c, it.Glyph ?? "point"))
                { ScaleFactors = new G.Scale3d(it.H) };
                ent = br;
                break;
            }
            default:
                // Any other kind is text, right-aligned on At and not wrapped.
                ent = new A.MText
                {
                    Contents = AcadNames.MTextEscape(it.Text!),
                    Location = new G.Point3d(it.At![0], it.At[1], 0),
                    TextHeight = it.H,
                    TextStyleId = c.Style,
                    Attachment = A.AttachmentPoint.MiddleRight,
                    Width = 0,
                };
                break;
        }
        // MText keeps its own defaults; every other kind is made fully ByLayer.
        if (ent is not A.MText) { ent.SetDatabaseDefaults(c.Db); ByLayer(ent); }
        ent.LayerId = layer;
        def.AppendEntity(ent);
        c.Tr.AddNewlyCreatedDBObject(ent, true);
    }

    // Project tables, stacked from where the caller puts them or, failing that, where ProjectData places them.
    private static void Tables(Ctx c, Answer a, double[]? at)
    {
        if (a.Tables.Count == 0) return;
        var h = a.TextHeight;
        // Without a caller position, ProjectData places the tables relative to the plan's bounding
        // box.
        at ??= ProjectData.TablesAt(a.Bbox, new double[] { 0, 0 }, h);
        var grids = a.Tables.Select(t => ProjectData.Layout(t, h)).ToList();
        // One top-left point per table, stacked by ProjectData.
        var tops = ProjectData.Stack(at, grids, h);
        var layer = Layer(c, AcadNames.TablesLayer, "#304050", 0, null);
        for (var ti = 0; ti < grids.Count; ti++)
        {
            var grid = grids[ti];
            // Title on the first row, merged across the width.
            var rows = grid.Cells.Count + 1;
            var n = grid.Widths.Length;
            var tb = new A.Table();
            tb.SetDatabaseDefaults(c.Db);
            tb.TableStyle = c.Db.Tablestyle;
            tb.SetSize(rows, n);
            var pt = P(c, tops[ti]);
            tb.Position = new G.Point3d(pt.X, pt.Y, 0);
            for (var j = 0; j < n; j++) tb.Columns[j].Width = grid.Widths[j];
            for (var i = 0; i < rows; i++) tb.Rows[i].Height = grid.RowHeight;
            // The title row is merged only when there is more than one column.
            if (n > 1) tb.MergeCells(A.CellRange.Create(tb, 0, 0, 0, n - 1));

            Cell(c, tb.Cells[0, 0], grid.Title, h * 1.2);
            for (var i = 0; i < grid.Cells.Count; i++)
                for (var j = 0; j < n; j++)
                    Cell(c, tb.Cells[i + 1, j], grid.Cells[i][j], h);
            tb.GenerateLayout();
            // Tagged under "project_table" with a feature that carries only the table's id.
            Add(c, tb, layer, "project_table", new Feature { Id = a.Tables[ti].Id });
        }
    }

    private static void Cell(Ctx c, A.Cell cell, string text, double h)
    {
        // Null text becomes empty; cells are right-aligned.
        cell.TextString = AcadNames.MTextEscape(text ?? "");
        cell.TextStyleId = c.Style;
        cell.TextHeight = h;
        cell.Alignment = A.CellAlignment.MiddleRight;
    }

    // Fills to the back, by their stack order with the lowest at the very bottom; labels and the legend to the front.
    private static void Order(Ctx c)
    {
        try
        {
            var dot = (A.DrawOrderTable)c.Tr.GetObject(c.Ms.DrawOrderTableId, A.OpenMode.ForWrite);
            // Groups go from the highest order down, and each MoveToBottom goes under everything,
            // so the lowest order ends at the very bottom, e.g. orders 3, 2, 1 are moved in that
            // sequence.
            foreach (var g in c.Fills.GroupBy(x => x.Order).OrderByDescending(g => g.Key))
                dot.MoveToBottom(new A.ObjectIdCollection(g.Select(x => x.Id).ToArray()));
            // Labels and the legend insert go above everything drawn.
            if (c.Labels.Count > 0) dot.MoveToTop(new A.ObjectIdCollection(c.Labels.ToArray()));
        }
        catch (Exception e) { Log.Write($"draw: draw order {e.Message}"); }   // pixel-perfect is not required
    }

    // The Draw command's recolour: every layer this file created, read from the layer itself rather than from
    // the answer, so it also changes a drawing an older run made.
    private static void Recolour(Ctx c, Catalog cat, string palette)
    {
        var lt = (A.LayerTable)c.Tr.GetObject(c.Db.LayerTableId, A.OpenMode.ForRead);
        foreach (A.ObjectId id in lt)
        {
            var lr = (A.LayerTableRecord)c.Tr.GetObject(id, A.OpenMode.ForRead);
            var desc = lr.Description ?? "";
            if (!desc.StartsWith("ELVABEX:", StringComparison.Ordinal)) continue;   // not ours
            // "ELVABEX:roads" splits to one part (the stroke layer); "ELVABEX:roads:fill" gives a
            // fill layer and "ELVABEX:roads:labels" a label layer, which takes the stroke colour.
            var parts = desc["ELVABEX:".Length..].Split(':');
            var st = cat.Layer(parts[0])?.For(palette);
            var hex = parts.Length > 1 ? parts[1] : "";
            var colour = hex == "fill" ? st?.Fill : st?.Stroke;
            if (colour == null) continue;   // a fill the current palette gives none, or a layer the catalog no longer has
            lr.UpgradeOpen();
            // An unparsable colour keeps the layer's current colour.
            lr.Color = Rgb(c, colour) ?? lr.Color;
            // Only the main layer, with no suffix, gets its line weight reset, widened in Bar mode
            // like new layers.
            if (hex == "") lr.LineWeight = (A.LineWeight)AcadNames.Lineweight(c.Bar ? ImportLegend.VisibleLw(st.LwMm) : st.LwMm);
            if (hex == "fill") lr.Transparency = new C.Transparency(AcadNames.Alpha(st.Transparency));   // only the fill layers are translucent
        }
    }

    private static A.ObjectId Layer(Ctx c, string name, string? hex, double lwMm, string? id,
        string? linetype = null, int? transparency = null)
    {
        var lt = (A.LayerTable)c.Tr.GetObject(c.Db.LayerTableId, A.OpenMode.ForRead);
        // An existing layer is returned as it is; its colour and weight change only through
        // Recolour.
        if (lt.Has(name)) { c.R.Layers.Add(name); return lt[name]; }
        lt.UpgradeOpen();
        var lr = new A.LayerTableRecord
        {
            Name = name,
            // Defaults stay usable: a layer we could not resolve is drawn white rather than failing the import.
            Color = Rgb(c, hex) ?? C.Color.FromColorIndex(C.ColorMethod.ByAci, 7),
        };
        // In Bar mode the weight is widened before use; zero or less then keeps the default line
        // weight.
        if (c.Bar) lwMm = ImportLegend.VisibleLw(lwMm);
        if (lwMm > 0) lr.LineWeight = (A.LineWeight)AcadNames.Lineweight(lwMm);
        var add = lt.Add(lr);
        c.Tr.AddNewlyCreatedDBObject(lr, true);
        // Linetype: set after the layer exists, through the database.
        if (linetype != null)
        {
            var lty = Linetype(c, linetype);
            // A linetype that cannot be found or loaded leaves the layer's default.
            if (!lty.IsNull) lr.LinetypeObjectId = lty;
        }
        if (transparency != null) lr.Transparency = new C.Transparency(AcadNames.Alpha(transparency.Value));
        // Layers made with a null id, such as those for attribution, tables and legend, are never
        // recoloured.
        if (id != null) lr.Description = "ELVABEX:" + id;   // what the Draw command's recolour reads back
        c.R.Layers.Add(name);                            // created, not merely found
        return add;
    }

    // Loaded from acadiso.lin on demand.
    private static A.ObjectId Linetype(Ctx c, string name)
    {
        var lt = (A.LinetypeTable)c.Tr.GetObject(c.Db.LinetypeTableId, A.OpenMode.ForRead);
        if (!lt.Has(name))
        {
            // A failed load is only logged; the table is then read again and Null returned if the
            // name is still missing.
            try { c.Db.LoadLineTypeFile(name, "acadiso.lin"); }
            catch (Exception e) { Log.Write($"draw: linetype {name} {e.Message}"); }
        }
        lt = (A.LinetypeTable)c.Tr.GetObject(c.Db.LinetypeTableId, A.OpenMode.ForRead);
        return lt.Has(name) ? lt[name] : A.ObjectId.Null;
    }

    // A glyph is a block definition: a filled dot of unit diameter, one definition per name.
    private static A.ObjectId Glyph(Ctx c, string glyph)
    {
        var name = AcadNames.LayerName(glyph);
        var bt = (A.BlockTable)c.Tr.GetObject(c.Db.BlockTableId, A.OpenMode.ForRead);
        if (bt.Has(name)) return bt[name];
        bt.UpgradeOpen();
        var btr = new A.BlockTableRecord { Name = name, Origin = G.Point3d.Origin };
        var id = bt.Add(btr);
        c.Tr.AddNewlyCreatedDBObject(btr, true);

        var pl = new A.Polyline();
        // Two semicircles of radius 0.25 with width 0.5 fill a disk one unit across.
        pl.AddVertexAt(0, new G.Point2d(-0.25, 0), 1, 0.5, 0.5);
        pl.AddVertexAt(1, new G.Point2d(0.25, 0), 1, 0.5, 0.5);
        pl.Closed = true;
        pl.SetDatabaseDefaults(c.Db);
        // On layer 0 and BYBLOCK, so each insert's layer and colour decide how the dot looks.
        pl.Layer = "0";
        pl.ColorIndex = 0;   // BYBLOCK: each insert takes its own colour
        btr.AppendEntity(pl);
        c.Tr.AddNewlyCreatedDBObject(pl, true);
        return id;
    }

    private static A.ObjectId TextStyle(Ctx c)
    {
        const string elvabex = "ELVABEX-HEB";
        var ts = (A.TextStyleTable)c.Tr.GetObject(c.Db.TextStyleTableId, A.OpenMode.ForRead);
        // An existing style of this name is reused unchanged.
        if (ts.Has(elvabex)) return ts[elvabex];
        ts.UpgradeOpen();
        var rec = new A.TextStyleTableRecord { Name = elvabex };
        var id = ts.Add(rec);
        c.Tr.AddNewlyCreatedDBObject(rec, true);
        // Set after the record joins the table.
        rec.FileName = "arial.ttf";   // Hebrew in Arial
        return id;
    }

    private static void RegApp(Ctx c)
    {
        var ra = (A.RegAppTable)c.Tr.GetObject(c.Db.RegAppTableId, A.OpenMode.ForRead);
        if (ra.Has("ELVABEX")) return;
        ra.UpgradeOpen();
        var rec = new A.RegAppTableRecord { Name = "ELVABEX" };
        ra.Add(rec);
        c.Tr.AddNewlyCreatedDBObject(rec, true);
    }

    // True colour unless the palette asks for ACI.
    private static C.Color? Rgb(Ctx c, string? hex)
    {
        // Null or invalid hex gives null, so callers keep a default colour; e.g. "#FF8000" becomes
        // the nearest ACI index in ACI mode, true colour otherwise.
        var rgb = AcadNames.Rgb(hex);
        if (rgb == null) return null;
        return c.Aci
            ? C.Color.FromColorIndex(C.ColorMethod.ByAci, AcadNames.NearestAci(rgb[0], rgb[1], rgb[2]))
            : C.Color.FromRgb(rgb[0], rgb[1], rgb[2]);
    }

    // The file's own colour, always in true colour.
    internal static C.Color? Exact(string? hex) =>
        AcadNames.Rgb(hex) is { } rgb ? C.Color.FromRgb(rgb[0], rgb[1], rgb[2]) : null;

    /// <summary>
    /// Adds the run's offset, e.g. (10,20) with offset (1000,2000) gives (1010,2020).
    /// </summary>
    private static G.Point2d P(Ctx c, double[] p) => new(p[0] + c.Off[0], p[1] + c.Off[1]);

    private static double? Num(Feature f, string key)
    {
        // Uses the first property with that key; missing or unparsable values give null.
        var v = f.Props.FirstOrDefault(kv => kv.Key == key).Value;
        return v != null && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static A.Polyline Poly(Ctx c, List<double[]> pts, bool closed)
    {
        var pl = new A.Polyline();
        // Straight segments with no width; each point is shifted by the offset.
        for (var i = 0; i < pts.Count; i++) pl.AddVertexAt(i, P(c, pts[i]), 0, 0, 0);
        pl.Closed = closed;
        return pl;
    }

    private static A.MText Text(Ctx c, string text, double[] at, double height)
    {
        var p = P(c, at);
        // Centred and unwrapped; Attribution changes both after creation.
        return new A.MText
        {
            Contents = AcadNames.MTextEscape(text),
            Location = new G.Point3d(p.X, p.Y, 0),
            TextHeight = height,
            TextStyleId = c.Style,
            Attachment = A.AttachmentPoint.MiddleCenter,
            Width = 0,
        };
    }

    private static void Add(Ctx c, A.Entity e, A.ObjectId layer, string? layerId, Feature? f)
    {
        // The layer is set before appending; only entities with a layer id are tagged.
        e.LayerId = layer;
        c.Ms.AppendEntity(e);
        c.Tr.AddNewlyCreatedDBObject(e, true);
        c.R.Count++;
        if (layerId != null) Tag(c, e, layerId, f);
    }

    private static void Tag(Ctx c, A.Entity e, string layerId, Feature? f)
    {
        // Groups this entity's id under its catalog layer id in the result.
        if (!c.R.Ids.TryGetValue(layerId, out var ids)) c.R.Ids[layerId] = ids = [];
        ids.Add(e.ObjectId);
        // Xdata order is app name, layer id, feature id (empty when none), import id, then up to
        // ten key=value properties, each cut to 255 characters.
        using var rb = new A.ResultBuffer(
        [
            new A.TypedValue((int)A.DxfCode.ExtendedDataRegAppName, "ELVABEX"),
            new A.TypedValue((int)A.DxfCode.ExtendedDataAsciiString, AcadNames.Cut255(layerId)),
            new A.TypedValue((int)A.DxfCode.ExtendedDataAsciiString, AcadNames.Cut255(f?.Id ?? "")),
            // the import this entity came from
            new A.TypedValue((int)A.DxfCode.ExtendedDataAsciiString, c.ImportId),
            .. (f?.Props.Take(10) ?? [])   // the first ten properties as key=value
                .Select(kv => new A.TypedValue((int)A.DxfCode.ExtendedDataAsciiString, AcadNames.Cut255($"{kv.Key}={kv.Value}"))),
        ]);
        e.XData = rb;
    }

    // Drops repeated vertices and the closing ones; fewer than three left is no ring.
    private static List<double[]>? CleanRing(List<double[]> r, double eps = 1.0e-6)
    {
        // Points within eps on both axes count as equal; e.g. (0,0),(0,0),(1,0),(1,1),(0,0)
        // becomes (0,0),(1,0),(1,1), which is kept.
        var o = new List<double[]>();
        foreach (var p in r)
            if (o.Count == 0 || Math.Abs(o[^1][0] - p[0]) > eps || Math.Abs(o[^1][1] - p[1]) > eps) o.Add(p);
        while (o.Count > 1 && Math.Abs(o[0][0] - o[^1][0]) <= eps && Math.Abs(o[0][1] - o[^1][1]) <= eps) o.RemoveAt(o.Count - 1);
        return o.Count < 3 ? null : o;
    }

    // Returns whether the fill was drawn.
    private static bool Hatch(Ctx c, Feature f, string pattern, double angle, C.Color? color, A.ObjectId layer, string layerId)
    {
        // Rings with fewer than three distinct points are dropped; if none remain, the fill is
        // skipped without counting a failure.
        var rings = f.Rings.Select(r => CleanRing(r)).Where(r => r != null).ToList()!;
        if (rings.Count == 0) return false;
        // Loops from points first; a solid fill that fails that way is tried again with its loops as polylines.
        string? error;
        try { MakeHatch(c, rings, pattern, angle, color, layer, viaPolylines: false, f.Order, layerId, f); return true; }
        catch (Exception e) { error = e.Message; }
        // Only solid fills get the polyline retry; a failed pattern goes straight to failure.
        if (pattern == "SOLID")
        {
            try { MakeHatch(c, rings, pattern, angle, color, layer, viaPolylines: true, f.Order, layerId, f); return true; }
            catch (Exception e) { error = e.Message; }
        }
        // Counted as well as logged.
        c.R.FailedHatches++;
        Log.Write($"draw: hatch failed, {layerId} {f.Id} {pattern}: {error}");
        return false;
    }

    private static void MakeHatch(Ctx c, List<List<double[]>> rings, string pattern, double angle,
        C.Color? color, A.ObjectId layer, bool viaPolylines, int order, string layerId,
        Feature f)
    {
        // The hatch is appended to model space first, so it already belongs to the database when
        // its pattern and loops are set.
        var h = new A.Hatch();
        h.SetDatabaseDefaults(c.Db);
        h.LayerId = layer;
        c.Ms.AppendEntity(h);
        c.Tr.AddNewlyCreatedDBObject(h, true);
        var polys = new List<A.Entity>();
        try
        {
            h.SetHatchPattern(A.HatchPatternType.PreDefined, pattern);
            if (pattern != "SOLID")
            {
                // Half scale, times 25.4 in an imperial drawing.
                h.PatternAngle = angle;
                // Scale 0.5 in metric drawings, 12.7 in imperial ones.
                h.PatternScale = 0.5 * (c.Db.Measurement == A.MeasurementValue.English ? 25.4 : 1.0);
                h.SetHatchPattern(h.PatternType, h.PatternName);   // re-evaluates with the scale applied
            }
            h.Associative = false;
            h.HatchStyle = A.HatchStyle.Normal;

            for (var k = 0; k < rings.Count; k++)
            {
                // The first ring is the outer boundary; every later one is a hole.
                var type = k == 0 ? A.HatchLoopTypes.External : A.HatchLoopTypes.Default;
                if (viaPolylines)
                {
                    // Temporary boundaries are appended so the loop can reference them; the hatch
                    // is not associative, and the finally erases them on success or failure.
                    var pl = Poly(c, rings[k], true);
                    pl.LayerId = layer;
                    c.Ms.AppendEntity(pl);
                    c.Tr.AddNewlyCreatedDBObject(pl, true);
                    polys.Add(pl);
                    h.AppendLoop(type, new A.ObjectIdCollection([pl.ObjectId]));
                }
                else
                {
                    var ring = new G.Point2dCollection();
                    var bulges = new G.DoubleCollection();   // explicit zero bulges
                    // The first point is repeated to close the loop, with one zero bulge per
                    // point.
                    foreach (var p in rings[k].Concat(new[] { rings[k][0] }))
                    {
                        ring.Add(P(c, p));
                        bulges.Add(0);
                    }
                    h.AppendLoop(type | A.HatchLoopTypes.Polyline, ring, bulges);
                }
            }
            h.EvaluateHatch(true);
            if (color != null)
            {
                h.Color = color;
                // An explicit colour also makes the hatch opaque.
                h.Transparency = new C.Transparency(255);   // opaque, whatever the layer's transparency
            }
        }
        catch { h.Erase(); throw; }
        finally { foreach (var pl in polys) pl.Erase(); }
        // Counting, draw-order entry and tagging happen only after the hatch fully succeeded.
        c.R.Count++;
        c.Fills.Add((order, h.ObjectId));
        Tag(c, h, layerId, f);
    }
}
