/*
 * Adds one analysis result to the current drawing. Run checks that the command can proceed, works
 * out the offset between plan coordinates and the drawing, and reopens the analysis dialog until
 * the user finishes it. While the dialog is shut, the user may place building height blocks by
 * hand. Draw then sends the result through DrawImport, wraps the diagram and legend entities into
 * blocks, attaches the relief image, and optionally inserts roof heights. It returns status lines
 * that Run prints, and shows them in a box only when fills failed. Any exception is logged,
 * reported and shown to the user, and nothing else happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Elvabex.Core;

#nullable enable
namespace Elvabex.Plugin;

/// <summary>Draws one AI-analysis result on the current plan area, chosen in the
/// analysis dialog. The result travels through <see cref="DrawImport"/> like an
/// import answer, with a block per diagram/legend; the relief image is then placed
/// as a georeferenced site raster.</summary>
internal static class AnalysisRun
{
    public static void Run()
    {
        Log.Write("cmd: analysis");
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // When R3.Ready is false, the SiteWindow dialog is shown and the command ends without
            // drawing, so it has to be run again afterwards.
            if (!R3.Ready)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(
                    new SiteWindow(PluginApp.Dark()));
                return;
            }
            if (!Placement.InModel())
            {
                Say("עברו למרחב המודל כדי להוסיף ניתוח.");
                return;
            }
            var db = doc.Database;
            var ed = doc.Editor;
            var stored = Placement.ReadOffset(db);
            double[]? viewCentre = null;
            var view = Placement.ViewBox(ed);
            // The view centre is the midpoint of the view box (entries 0 and 2, then 1 and 3). For
            // example, a box [0,0,100,50] gives [50,25].
            if (view != null) viewCentre = [(view[0] + view[2]) / 2, (view[1] + view[3]) / 2];
            // Stored reuses the saved offset and ViewCentre uses a zero offset. Any other outcome
            // leaves the offset null and aborts. Only the ViewCentre case later asks DrawImport to
            // write the offset into the drawing.
            var placement = Elvabex.Core.Itm.Decide(stored != null, Placement.Empty(db), viewCentre);
            var offset = placement == Elvabex.Core.Itm.Placement.Stored ? stored
                         : placement == Elvabex.Core.Itm.Placement.ViewCentre ? [0d, 0d]
                         : null;
            if (offset == null)
            {
                Say("לשרטוט הזה אין מיקום ברשת ישראל (ITM). ייבאו קודם משהו מ\"ייבוא\" (למשל גושים וחלקות) " +
                    "כדי לעגן אותו, ואז הוסיפו ניתוח.");
                return;
            }
            var palette = Placement.ReadPalette(db);
            string? start = null;
            AnalysisWindow win;
            // Each time the user asks to add heights, the dialog closes, HeightLoop runs, and a
            // new dialog opens on the same kind through Start. Closing or cancelling the dialog
            // ends the command without drawing.
            while (true)
            {
                win = new AnalysisWindow(PluginApp.Dark(), offset, palette, w => Placement.PickPolyline(ed, w),
                    () => Placement.ViewBox(ed), (w, prompt) => Placement.PickPoint(ed, w, prompt),
                    w => PickBuildings(ed, w)) { Start = start };
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) != true)
                    return;
                if (!win.AddHeights) break;
                start = win.Kind;
                HeightLoop(doc, win.DefaultHeight);
            }
            // An accepted dialog may still carry no result, and then nothing is drawn.
            if (win.Result == null) return;
            var (notes, failed) = Draw(doc, win.Result, offset, placement == Elvabex.Core.Itm.Placement.ViewCentre,
                palette, win.OsmRoofs);
            // Index 1 places the buildings note straight after the summary line, which Draw always
            // puts first.
            if (win.BuildingsNote != null)
                notes.Insert(1, win.BuildingsNote);
            Log.Write("analysis: " + win.Result.Kind + " drawn, " + failed + " hatches failed");
            ed.WriteMessage("\nELVABEX: " + string.Join(" ", notes) + "\n");
            // The full notes appear in a message box only when some fills failed. Otherwise they
            // go only to the command line.
            if (failed > 0)
                Say(string.Join("\n", notes));
        }
        catch (Exception ex)
        {
            Log.Write("analysis failed: " + ex);
            ErrorReport.Send("elvabex", "analysis", ex.ToString());
            Say("הניתוח לא נוסף: " + ex.Message);
        }
    }

    /// <summary>The shared drawing tail of <see cref="Run"/>: draws the result, hangs the
    /// block over the diagram/legend, places the relief image. Returns the status lines
    /// and the failed-hatch count.</summary>
    internal static (List<string> Notes, int Failed) Draw(
        Autodesk.AutoCAD.ApplicationServices.Document doc, AnalysisResult res, double[] offset,
        bool writeOffset, string palette, bool osmRoofs = false)
    {
        var db = doc.Database;
        var answer = res.Answer;
        // KeepRgb keeps the colours set by the result instead of the drawing's palette.
        var drawn = DrawImport.Run(db, answer, res.Catalog, new DrawImport.Options
        {
            Offset = offset,
            WriteOffset = writeOffset,
            Palette = palette,
            KeepRgb = true
        });
        var notes = new List<string> { res.Name + ": " + drawn.Count + " אובייקטים ב-" +
                                       drawn.Layers.Count + " שכבות. " + res.Summary };
        // The diagram anchor is the centre of the answer's bounding box, converted with the same
        // offset as the drawn entities. With no box it is null, and legends are always given null.
        double[]? diagC = answer.Bbox == null ? null
            : Elvabex.Core.Itm.FromItm([(answer.Bbox[0] + answer.Bbox[2]) / 2,
                                     (answer.Bbox[1] + answer.Bbox[3]) / 2], offset);
        foreach (var pair in drawn.Ids.Where(k => Analysis.IsDiagram(k.Key) || Analysis.IsLegend(k.Key))
                                   .ToList())
        {
            bool legend = Analysis.IsLegend(pair.Key);
            var block = BlockDb.Wrap(db, pair.Value, res.Name, legend ? null : diagC,
                                     legend ? "מקרא" : "דיאגרמה");
            // A null block adds no note for that diagram or legend.
            if (block != null) notes.Add((legend ? "המקרא הוא הבלוק " : "הדיאגרמה היא הבלוק ") + block + ".");
        }
        // The relief image is placed as a georeferenced site raster.
        if (res.Image != null)
        {
            // The saved file is named from the drawing when the drawing has been saved under a
            // name, and without it otherwise.
            var path = AiImage.Save(new AiImageResult { Bytes = res.Image, Mime = "image/png" },
                                    doc.IsNamedDrawing ? doc.Name : null, "relief", DateTime.Now);
            // ImageBbox holds two corners, entries 0 and 1 and entries 2 and 3. Each corner is
            // converted separately, and they are passed on as one four-value box.
            var sw = Elvabex.Core.Itm.FromItm([res.ImageBbox[0], res.ImageBbox[1]], offset);
            var ne = Elvabex.Core.Itm.FromItm([res.ImageBbox[2], res.ImageBbox[3]], offset);
            RasterDb.Attach(db, path, [sw[0], sw[1], ne[0], ne[1]], res.ImageLayer, true);
            notes.Add("התמונה נשמרה ב-" + path + ".");
        }
        // OpenStreetMap roofs, only on the user's explicit tick: one height block at the
        // centre of every roof ring that carries a positive height.
        var roofInserts = new List<(double[] At, double Height)>();
        // The roofs layer is found by the id "analysis.<kind>.roofs". If the box is unticked or
        // the layer is missing, no roof blocks are made.
        if (osmRoofs && answer.Layers.FirstOrDefault(l =>
                l.Id == "analysis." + res.Kind + ".roofs") is { } roofLayer)
            foreach (var f in roofLayer.Features ?? [])
            {
                // Only the first ring of a feature gives the block position.
                if (f.Rings == null || f.Rings.Count == 0) continue;
                double? h = Analysis.Height(f.Props.FirstOrDefault(
                    kv => kv.Key == "height_m").Value);
                // A missing, zero or negative height_m value places no block.
                if (h is > 0)
                    roofInserts.Add((Elvabex.Core.Itm.FromItm(
                        Analysis.Centre(f.Rings[0]), offset), h.Value));
            }
        if (roofInserts.Count > 0)
        {
            // The block size is 0.8 of the answer's text height, with a floor of 0.3. For example,
            // a text height of 2 gives 1.6, and 0.25 gives 0.3.
            BlockDb.InsertHeight(db, roofInserts, Math.Max(0.3, answer.TextHeight * 0.8));
            notes.Add(roofInserts.Count + " בלוקי \"ELVABEX-גובה מבנה\" נוספו במבנים של OpenStreetMap.");
        }
        if (drawn.FailedHatches > 0)
            notes.Add(drawn.FailedHatches + " מילויים לא נוצרו (הפרטים ביומן).");
        // Warnings from the answer come last, after the drawing notes.
        notes.AddRange(answer.Warnings);
        return (notes, drawn.FailedHatches);
    }

    /// <summary>Picks the existing closed polyline(s) of one building layer, returned raw;
    /// the dialog converts them to the plan frame.</summary>
    private static BuildingPick PickBuildings(Autodesk.AutoCAD.EditorInput.Editor ed, System.Windows.Window w)
    {
        // Disposing the interaction scope hands control back to dialog w after the pick.
        using (ed.StartUserInteraction(w))
        {
            var sel = ed.GetEntity(new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                "\nבחרו קו מתאר של מבנה אחד (כל הפוליליינים הסגורים בשכבה שלו ייחשבו מבנים): "));
            // Any status other than OK, such as Escape, returns only an error message.
            if (sel.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                return new BuildingPick { Error = "הבחירה בוטלה." };
            string layer;
            // The transaction is used only to read the picked entity's layer name.
            using (var tr = ed.Document.Database.TransactionManager.StartOpenCloseTransaction())
                layer = ((Entity)tr.GetObject(sel.ObjectId, OpenMode.ForRead)).Layer;
            // Everything BlockDb.ReadBuildings finds on that layer is returned unconverted,
            // together with its blocks.
            var (rings, blocks) = BlockDb.ReadBuildings(ed.Document.Database, layer);
            return new BuildingPick { Layer = layer, Rings = rings, Blocks = blocks };
        }
    }

    /// <summary>The "add height per building" loop: one point picked inside a building at
    /// a time, its height entered in metres, a block inserted -- until the user presses
    /// Enter on an empty prompt.</summary>
    private static void HeightLoop(Autodesk.AutoCAD.ApplicationServices.Document doc, double fallback)
    {
        var ed = doc.Editor;
        var view = Placement.ViewBox(ed);
        // The block size is the shorter view side divided by 80, with a floor of 0.3, or 1 when
        // there is no view. For example, a 400×200 view gives 2.5.
        double scale = view == null ? 1 : Math.Max(0.3, Math.Min(view[2] - view[0], view[3] - view[1]) / 80);
        double last = fallback;
        int created = 0;
        while (true)
        {
            var pt = ed.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions(
                "\nנקודה בתוך מבנה לבלוק הגובה (Enter לסיום): ") { AllowNone = true });
            // AllowNone lets an empty Enter end the loop, and cancelling ends it too.
            if (pt.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
            var value = ed.GetDouble(new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions(
                "\nגובה המבנה במטרים: ") { DefaultValue = last, UseDefaultValue = true,
                    AllowNegative = false, AllowZero = false });
            if (value.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
            // A height over 300 is refused and the point is asked for again. The default keeps its
            // previous value.
            if (value.Value > 300) { ed.WriteMessage("\nגובה עד 300 מטר."); continue; }
            last = value.Value;
            var ucs = ed.CurrentUserCoordinateSystem;
            // The picked point is in user coordinates and is moved to world coordinates before the
            // block is inserted.
            var wp = pt.Value.TransformBy(ucs);
            BlockDb.InsertHeight(doc.Database, [([wp.X, wp.Y], value.Value)], scale);
            created++;
        }
        ed.WriteMessage("\nELVABEX: נוספו " + created + " בלוקי \"ELVABEX-גובה מבנה\".\n");
    }

    /// <summary>
    /// Shows an information box with right-aligned, right-to-left text for the Hebrew messages.
    /// </summary>
    private static void Say(string text)
        => Msg.Show(text, "ELVABEX", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information, System.Windows.MessageBoxResult.OK,
            System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
}
