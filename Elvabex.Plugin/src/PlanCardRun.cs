/*
 * Imports what the user confirms in PlanCardWindow into the model space of the active drawing.
 * Draw merges the bounding boxes of the two answers and the image frames, then chooses a shift: a
 * stored one, a zero one, or one the user picks. It draws each answer through DrawImport, records
 * the shift at most once, and saves and attaches the images as rasters. It then zooms to the
 * placed box and reports counts and warnings.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;

namespace Elvabex.Plugin;

internal static class PlanCardRun
{
    public static void Run(string? number, PlanCardInfo? known)
    {
        // Without R3 ready, only the site window is shown and the import ends; the user has to
        // start it again.
        if (!R3.Ready) { Application.ShowModalWindow(new SiteWindow(PluginApp.Dark())); return; }

        var win = new PlanCardWindow(number, known, PluginApp.Dark(), true, true);
        // Any result other than true, such as a closed or cancelled window, ends the run without
        // drawing.
        if (Application.ShowModalWindow(win) != true) return;

        try { Draw(win); }
        catch (Exception ex) { Log.Write("plan import: " + ex); Say("הייבוא לא הצליח: " + ex.Message); }
    }

    private static void Draw(PlanCardWindow win)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        if (!Placement.InModel()) { Say("עברו למרחב המודל כדי לייבא."); return; }
        var db = doc.Database;

        // Boxes are [x0,y0,x1,y1], and Union returns null only when both inputs are null. So box
        // stays null only when neither answer nor any image supplies one.
        double[]? box = Union(win.MirrorAnswer?.Bbox, win.MamagAnswer?.Bbox);
        foreach (var im in win.Images) box = Union(box, ImageBox(im.Frame));
        if (box is null) { Say("לא נמצא מה לייבא."); return; }

        double[]? offset = Placement.ReadOffset(db);
        var view = Placement.ViewBox(doc.Editor);
        // The view centre, for example, a view [0,0,100,50] gives [50,25].
        double[]? view0 = view is null ? null : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
        var place = Itm.Decide(offset is not null, Placement.Empty(db), view0);
        bool repeat = place is Itm.Placement.SiteOrigin or Itm.Placement.ViewCentre;
        // Stored reuses the drawing's offset, SiteOrigin and ViewCentre use a zero shift, and any
        // other placement leaves shift null for the question below.
        double[]? shift = place == Itm.Placement.Stored ? offset : repeat ? new double[2] : null;
        // A zero shift chosen here is recorded as ITM_OFFSET.
        bool writeOffset = repeat;

        if (shift is null) // קובץ חדש, וכבר יש דברים בשרטוט לא ברשת ישראל:
        {
            var edge = Msg.Show(
                "בשרטוט כבר יש דברים, והם לא ברשת ישראל. איפה לשים את התוכנית?\n\n" +
                "כן: במיקום האמיתי שלה, רחוק ממה שכבר משורטט.\n" +
                "לא: לבחור נקודה בשרטוט שתהיה מרכז התוכנית.",
                "ELVABEX", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.Yes);
            if (edge == System.Windows.MessageBoxResult.Cancel) return;
            if (edge == System.Windows.MessageBoxResult.Yes) shift = new double[2];
            else
            {
                var pr = doc.Editor.GetPoint("\nבחרו את הנקודה שתתאים למרכז התוכנית: ");
                if (pr.Status != PromptStatus.OK) return;
                // GetPoint returns UCS coordinates, so the point is moved to WCS before the shift
                // is computed.
                var p = pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                // The shift moves the box centre onto the picked point. For box [100,200,300,400]
                // the centre is (200,300), and a pick at (10,20) gives shift (-190,-280).
                shift = new[] { p.X - (box[0] + box[2]) / 2, p.Y - (box[1] + box[3]) / 2 };
            }
            writeOffset = true;
        }

        string palette = Placement.ReadPalette(db);

        int total = 0, layers = 0, failed = 0;
        foreach (var (a, cat) in new[] { (win.MirrorAnswer, win.MirrorCat), (win.MamagAnswer, win.MamagCat) })
            if (a is not null)
            {
                var res = DrawImport.Run(db, a, cat,
                    new DrawImport.Options { Offset = shift, WriteOffset = writeOffset, Palette = palette });
                // Only the first answer drawn is asked to write the offset, so it is written once.
                writeOffset = false;
                total += res.Count; layers += res.Layers.Count; failed += res.FailedHatches;
            }
        // Reached with writeOffset still true only when no answer was drawn, for example images
        // only. Every path that sets writeOffset also sets shift, so shift is non-null here. Group
        // code 40 holds a real value.
        if (writeOffset)
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Placement.Write(tr, db, "ITM_OFFSET",
                    new TypedValue(40, shift![0]), new TypedValue(40, shift![1]));
                tr.Commit();
            }

        foreach (var im in win.Images)
        {
            string png = AiImage.ImagePath(doc.Name, "ממג-" + Elvabex.Core.Shp.SafeFile(im.File), DateTime.Now, im.Extension);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(png)!);
            System.IO.File.WriteAllBytes(png, im.Bytes);
            // Only the frame origin is shifted, because Frame[1] and Frame[2] are edge vectors
            // relative to it.
            var pos = Itm.FromItm(im.Frame[0], shift);
            RasterDb.Attach(db, png, new[] { pos, im.Frame[1], im.Frame[2] }, "ממ״ג תמונות", true);
        }

        var o0 = Itm.FromItm(new[] { box[0], box[1] }, shift);
        var o1 = Itm.FromItm(new[] { box[2], box[3] }, shift);
        Placement.Zoom(doc, new[] { o0[0], o0[1], o1[0], o1[1] });

        var done = new System.Collections.Generic.List<string>
        {
            $"יובאו {total} אובייקטים ל-{layers} שכבות" + (win.Images.Count > 0 ? $" ו-{win.Images.Count} תמונות." : "."),
        };
        if (failed > 0) done.Add($"{failed} מילויים לא נוצרו (הפרטים ביומן).");
        done.AddRange(win.Notes);
        if (win.MirrorAnswer is not null) done.AddRange(win.MirrorAnswer.Warnings);
        Log.Write($"plan import: {total} objects, {win.Images.Count} images");
        doc.Editor.WriteMessage("\nELVABEX: " + string.Join(" ", done) + "\n");
        // A message box appears only when fills failed or notes exist; otherwise the summary goes
        // to the command line alone.
        if (failed > 0 || win.Notes.Count > 0) Say(string.Join("\n", done));
    }

    /// <summary>
    /// A frame is an origin plus two edge vectors, and the four parallelogram corners give the box.
    /// Origin (0,0), u (3,4) and v (-4,3) give xs 0,3,-4,-1 and ys 0,4,3,7, so the result is
    /// [-4,0,3,7].
    /// </summary>
    private static double[] ImageBox(double[][] f)
    {
        double[] xs = { f[0][0], f[0][0] + f[1][0], f[0][0] + f[2][0], f[0][0] + f[1][0] + f[2][0] },
                 ys = { f[0][1], f[0][1] + f[1][1], f[0][1] + f[2][1], f[0][1] + f[1][1] + f[2][1] };
        return new[] { System.Linq.Enumerable.Min(xs), System.Linq.Enumerable.Min(ys),
                       System.Linq.Enumerable.Max(xs), System.Linq.Enumerable.Max(ys) };
    }

    /// <summary>מלבן שמכסה שני מלבנים — להגדלת המסך בסיום.</summary>
    private static double[]? Union(double[]? a, double[]? b)
    {
        // A null box counts as empty, so the other box is returned unchanged.
        if (a is null) return b;
        if (b is null) return a;
        return new[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3]) };
    }

    private static void Say(string text) =>
        Msg.Show(text, "ELVABEX", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
}
