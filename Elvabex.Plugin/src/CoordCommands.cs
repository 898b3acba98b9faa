/*
 * Draws a grid-coordinate frame around a rectangle in model space. The command calls CoordRun.Run,
 * which checks for an active document in model space, gets the rectangle from PickBox, shifts it
 * by the stored drawing offset to test that it lies in the Israeli grid, and drops candidate steps
 * that would need too many lines. The user can then edit the step and style in a modal window. The
 * accepted style is saved before CoordFrame builds the geometry, and Draw writes every entity in
 * one transaction as a single group. Any exception is logged, reported and shown rather than
 * thrown.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;

namespace Elvabex.Plugin;

// The coordinate frame: ELVABEX_CORD draws, around a chosen rectangle, a
// surveying-plan frame (CORD): a rectangle with the round Israeli grid
// numbers on its sides, at a step chosen to fit its size.
public class CoordCommands
{
    [CommandMethod("ELVABEX", "ELVABEX_CORD", CommandFlags.Modal)] public void Cord() => CoordRun.Run();
}

internal static class CoordRun
{
    /// <summary>
    /// The leading underscore and trailing space in the command parameter send the command name
    /// followed by the Enter that runs it.
    /// </summary>
    public static RibbonButton Button() => new()
    {
        Text = "מסגרת קואורדינטות", ShowText = true, ShowImage = true, Size = RibbonItemSize.Large,
        Orientation = System.Windows.Controls.Orientation.Vertical,
        ToolTip = "מסגרת קואורדינטות: בוחרים מלבן, ומסביבו נוצרת מסגרת עם המספרים " +
                  "העגולים של רשת ישראל, כמו בתכנית מדידה (CORD)",
        CommandParameter = "_ELVABEX_CORD ",
        CommandHandler = new Ribbon.Handler()
    };

    public static void Run()
    {
        Log.Write("cmd: coord frame");
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!Placement.InModel())
            {
                SheetBar.Say("עברו למרחב המודל ובחרו שם מלבן.");
                return;
            }
            var ed = doc.Editor;
            var db = doc.Database;
            var box = PickBox(ed, db); // xmin, ymin, xmax, ymax
            if (box == null) return;
            // Two corners with the same X or Y give a zero width or height, which is refused
            // below.
            double w = box[2] - box[0], h = box[3] - box[1];
            if (w <= 0 || h <= 0) { ed.WriteMessage("\nהמלבן ריק, לא צויר כלום."); return; }
            // With no stored offset, the drawing coordinates are tested as they are.
            var off = Placement.ReadOffset(db) ?? [0, 0];
            var llBox = Itm.BoxToItm(box, off);
            // This is only a warning, and the frame is still drawn.
            if (!Itm.InIsrael(llBox[0], llBox[1]) || !Itm.InIsrael(llBox[2], llBox[3]))
                ed.WriteMessage("\nשימו לב: המלבן לא נראה ברשת ישראל (ITM, מטרים). המסגרת תצויר בכל זאת.");
            // The candidate steps and the suggested one, editable in the window.
            var (steps, step0) = CoordFrame.Choose(w, h);
            // Steps that give more than 100 lines on the longer side are dropped.
            steps = [.. steps.Where(i => Math.Max(w, h) / i <= 100)];
            // The list is empty when every candidate step is too fine. For example, a 5000 m side
            // with a 25 m step needs 200 lines and is dropped, while a 100 m step needs 50 lines
            // and is kept.
            if (steps.Length == 0)
            {
                ed.WriteMessage("\nהמלבן גדול מדי למסגרת קואורדינטות (יותר מ-100 קווים בצלע גם במרווח של 1000 מ'). לא צויר כלום.");
                return;
            }
            var style = CoordStyle.Load();
            // The suggested step replaces the saved one, but the window can still change it.
            style.Step = step0;
            var win = new CoordWindow(PluginApp.Dark(), box, off, steps, style);
            // On cancel nothing is drawn and the saved style is left unchanged.
            if (Application.ShowModalWindow(win) != true) return;
            style = win.Style;
            style.Save();
            // The step is read back from the window's style because the user may have edited it;
            // here it is only used in the message.
            int step = style.Step;
            var g = CoordFrame.Build(box, off, style);
            // If Draw throws, the transaction is disposed without a commit, so nothing is left in
            // the drawing.
            using var tr = db.TransactionManager.StartTransaction();
            var ids = Draw(tr, db, g);
            tr.Commit();
            ed.WriteMessage("\nמסגרת קואורדינטות כל " + step + " מ' צוירה בשכבה " + Layer + " (" + ids + " אובייקטים בקבוצה אחת).");
        }
        catch (System.Exception e)
        {
            Log.Write($"coord frame failed: {e}");
            ErrorReport.Send("elvabex", "coord frame", e.ToString());
            SheetBar.Say("מסגרת הקואורדינטות לא צוירה: " + e.Message);
        }
    }

    // Where the frame's entities go: a layer of their own, so it can be
    // turned on or off as a whole.
    static string Layer => "ELVABEX-קואורדינטות";

    // The rectangle to frame: a picked polyline's extents, or two corners
    // given in the active UCS; a polyline that is not a straight rectangle
    // still gets the frame drawn around its bounding box, with a note.
    static double[]? PickBox(Editor ed, Database db)
    {
        var peo = new PromptEntityOptions("\nבחרו מלבן סגור (או Enter כדי לסמן שתי פינות): ") { AllowNone = true };
        peo.SetRejectMessage("\nזה לא קו מרובה (Polyline). בחרו מלבן.");
        peo.AddAllowedClass(typeof(Polyline), true);
        // AllowNone lets Enter return None, which switches to picking two corners.
        var per = ed.GetEntity(peo);
        if (per.Status == PromptStatus.None)
        {
            var p1 = ed.GetPoint(new PromptPointOptions("\nפינה ראשונה: "));
            if (p1.Status != PromptStatus.OK) return null;
            var p2 = ed.GetCorner(new PromptCornerOptions("\nהפינה הנגדית: ", p1.Value));
            if (p2.Status != PromptStatus.OK) return null;
            // The picked points are in the UCS. Transforming them into world coordinates matches
            // the polyline branch, whose extents are in world coordinates.
            var m = ed.CurrentUserCoordinateSystem;
            var a = p1.Value.TransformBy(m);
            var b = p2.Value.TransformBy(m);
            return Itm.BboxOf([[a.X, a.Y], [b.X, b.Y]]);
        }
        // Escape or any other failed pick returns null, and the command stops silently.
        if (per.Status != PromptStatus.OK) return null;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var pl = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead);
        var ext = pl.GeometricExtents;
        // A rotated rectangle yields larger extents than its own sides, so the frame encloses it.
        var box = new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y };
        if (!IsBox(pl, box))
            ed.WriteMessage("\nהקו שנבחר אינו מלבן ישר (מסובב, פתוח או בצורה אחרת): " +
                            "המסגרת תצויר על המלבן שחוסם אותו.");
        return box;
    }

    static bool IsBox(Polyline pl, double[] b)
    {
        // The tolerance scales with the longer side, so a 2000 m side gives 0.002 m. The small
        // constant keeps it positive for a zero-size box.
        double tol = 1e-6 * Math.Max(b[2] - b[0], b[3] - b[1]) + 1e-9;
        var pts = Enumerable.Range(0, pl.NumberOfVertices).Select(pl.GetPoint3dAt).ToList();
        bool closed = pl.Closed;
        // A polyline closed by repeating its first vertex as a fifth is treated as closed, and the
        // duplicate is dropped.
        if (pts.Count == 5 && pts[0].DistanceTo(pts[4]) < tol) { pts.RemoveAt(4); closed = true; }
        if (!closed || pts.Count != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            // Any arc segment means the shape is not a rectangle.
            if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) return false;
            var a = pts[i];
            var c = pts[(i + 1) % 4];
            // Each vertex must lie on both an X edge and a Y edge of the extents, which puts it at
            // a corner.
            bool onX = Math.Abs(a.X - b[0]) < tol || Math.Abs(a.X - b[2]) < tol;
            bool onY = Math.Abs(a.Y - b[1]) < tol || Math.Abs(a.Y - b[3]) < tol;
            if (!onX || !onY) return false;
            // Consecutive vertices must share X or Y, so every side is axis-parallel and diagonal
            // vertex orders are rejected.
            if (Math.Abs(a.X - c.X) > tol && Math.Abs(a.Y - c.Y) > tol) return false;
        }
        return true;
    }

    // Writes the frame as one anonymous Group (frame + ticks + crosses + the
    // numbers): selecting any part selects the whole thing. Returns the
    // number of entities written.
    static int Draw(Transaction tr, Database db, FrameGeometry g)
    {
        var layer = ElementsDb.Layer(tr, db, Layer, null);
        var style = ElementsDb.HebStyle(tr, db);
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var ids = new ObjectIdCollection();
        // Every entity goes through this helper: it gets the frame layer, is appended, is
        // registered with the transaction, and its id is kept for the group.
        void Add(Entity e)
        {
            e.LayerId = layer;
            ids.Add(space.AppendEntity(e));
            tr.AddNewlyCreatedDBObject(e, true);
        }
        foreach (var r in g.Rects)
        {
            var pl = new Polyline();
            // r holds xmin, ymin, xmax, ymax, and the corners run counterclockwise from the lower
            // left.
            pl.AddVertexAt(0, new Point2d(r[0], r[1]), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(r[2], r[1]), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(r[2], r[3]), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(r[0], r[3]), 0, 0, 0);
            pl.Closed = true;
            pl.SetDatabaseDefaults(db);
            Add(pl);
        }
        // Ticks and crosses are both segments stored as x1, y1, x2, y2.
        foreach (var t in g.Ticks.Concat(g.Crosses))
        {
            var ln = new Line(new Point3d(t[0], t[1], 0), new Point3d(t[2], t[3], 0));
            ln.SetDatabaseDefaults(db);
            Add(ln);
        }
        foreach (var lb in g.Labels)
        {
            var t = new DBText();
            t.SetDatabaseDefaults(db);
            t.TextString = lb.Text;
            t.TextStyleId = style;
            t.Height = lb.Height;
            t.Rotation = lb.Rotation;
            // Centred on the point, horizontally and vertically.
            t.HorizontalMode = TextHorizontalMode.TextCenter;
            t.VerticalMode = TextVerticalMode.TextVerticalMid;
            // With centred alignment AutoCAD places the text by its alignment point, so both
            // points are set to the label point.
            t.Position = t.AlignmentPoint = new Point3d(lb.X, lb.Y, 0);
            Add(t);
            // This runs after the text is appended. A failure only leaves that label unadjusted
            // and does not stop the frame.
            try { t.AdjustAlignment(db); }
            catch (System.Exception ex) { Log.Write($"coord frame: align {ex.Message}"); }
        }
        var gd = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
        var grp = new Group("ELVABEX מסגרת קואורדינטות", true);
        // The key "*" adds the group under a generated anonymous name, and the true flag makes it
        // selectable as a whole.
        gd.SetAt("*", grp);
        tr.AddNewlyCreatedDBObject(grp, true);
        grp.Append(ids);
        // The count covers polylines, lines and texts, not the group itself.
        return ids.Count;
    }
}
