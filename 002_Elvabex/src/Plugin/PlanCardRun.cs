/*
 * Imports a plan into model space: Run shows the card window and, only when it closes with an
 * explicit OK, passes its mirror and MAMAG answers, catalogs, photos and notes to Draw. Draw
 * merges every bounding box into one extent and chooses an offset: the stored one, zero, or one
 * from a picked point. It then hands each answer to DrawImport.Run, attaches the photos as
 * rasters, zooms to the result and reports. The offset is saved in the drawing once, either by the
 * first DrawImport call or by Draw itself when no answer was drawn. The shp flag only changes the
 * wording of prompts and the summary.
 */
using Elvabex.Core;

namespace Elvabex.Plugin;

/** The plan card → drawing → photos. */
internal static class PlanCardRun
{
    public static void Run(string number, PlanCardInfo? known)
    {
        // When R3 is not ready, the site window is shown instead and nothing is imported, even if
        // R3 becomes ready while that window is open.
        if (!R3.Ready)
        {
            Application.ShowModalWindow(new SiteWindow(PluginApp.Dark()));
            return;
        }

        PlanCardWindow window = new(number, known, PluginApp.Dark(), true, true);
        // Negating a bool? keeps null, so both a false result and a window closed without a result
        // (null) end here; only true goes on.
        if (!Application.ShowModalWindow(window) ?? true)
        {
            return;
        }

        try
        {
            // Any failure while drawing is logged in full and shown to the user as its message,
            // instead of escaping to AutoCAD.
            Draw(window.MirrorAnswer, window.MirrorCat, window.MamagAnswer, window.MamagCat,
                window.Images, window.Notes, false);
        }
        catch (Exception ex)
        {
            Log.Write("plan import: " + ex);
            Say("הייבוא לא הצליח: " + ex.Message);
        }
    }

    /** Draw mirror and MAMAG rows and the photos, then say what happened. */
    internal static void Draw(Answer? mirror, Catalog? mirrorCat, Answer? mamag, Catalog? mamagCat,
                              List<MamagImage> images, List<string> notes, bool shp = false)
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }

        if (!Placement.InModel())
        {
            Say("עברו למרחב המודל כדי לייבא.");
            return;
        }

        Database db = doc.Database;
        // Boxes are [minX, minY, maxX, maxY], and Union treats null as empty, so total stays null
        // only when neither answer has a box and there are no photos.
        double[]? total = Union(mirror?.Bbox, mamag?.Bbox);
        foreach (MamagImage image in images)
        {
            total = Union(total, ImageBox(image.Frame));
        }

        if (total == null)
        {
            Say("לא נמצא מה לייבא.");
            return;
        }

        // Here reuses the offset stored in the drawing; Zero and Where take coordinates as they
        // are and store a zero offset; any other result leaves offset null, and the user is asked.
        double[]? remembered = Placement.ReadOffset(db);
        double[]? view = Placement.ViewBox(doc.Editor);
        double[]? viewMid = view == null ? null :
            [(view[0] + view[2]) / 2, (view[1] + view[3]) / 2];
        Itm.Placement how = Itm.Decide(remembered != null,
            Placement.Empty(db), viewMid);

        bool remember = how == Itm.Placement.Zero || how == Itm.Placement.Where;
        double[]? offset = how == Itm.Placement.Here ? remembered :
            remember ? [0, 0] : null;
        if (offset == null)
        {
            MessageBoxResult choice = Msg.Show(shp
                    ? "בשרטוט כבר יש דברים, והם לא ברשת ישראל. איפה לשים את הקבצים?\n\n" +
                      "כן: במיקום האמיתי שלהם, רחוק ממה שכבר משורטט.\n" +
                      "לא: לבחור נקודה בשרטוט שתהיה מרכז הקבצים."
                    : "בשרטוט כבר יש דברים, והם לא ברשת ישראל. איפה לשים את התוכנית?\n\n" +
                      "כן: במיקום האמיתי שלה, רחוק ממה שכבר משורטט.\n" +
                      "לא: לבחור נקודה בשרטוט שתהיה מרכז התוכנית.",
                "ELVABEX", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
                MessageBoxResult.Yes);
            if (choice == MessageBoxResult.Cancel)
            {
                return;
            }

            if (choice == MessageBoxResult.Yes)
            {
                offset = [0, 0];
            }
            else
            {
                PromptPointResult picked = doc.Editor.GetPoint(shp
                    ? "\nבחרו את הנקודה שתתאים למרכז הקבצים: "
                    : "\nבחרו את הנקודה שתתאים למרכז התוכנית: ");
                if (picked.Status != PromptStatus.OK)
                {
                    return;
                }

                // The drawing's own axes, not the screen's.
                Point3d point = picked.Value
                    .TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                // The offset moves the centre of the whole extent onto the picked point: with
                // total [100, 200, 300, 400] and a pick at (10, 20), the offset is (-190, -280).
                offset = [point.X - (total[0] + total[2]) / 2,
                          point.Y - (total[1] + total[3]) / 2];
            }

            // A chosen offset, whether the real place or a picked point, is stored so that later
            // imports can find it as the remembered offset.
            remember = true;
        }

        string? palette = Placement.ReadPalette(db);
        int count = 0;
        int layerCount = 0;
        int failedHatches = 0;
        // Either answer may be null and is then skipped; the ! only satisfies the tuple's non-null
        // element types.
        foreach ((Answer answer, Catalog catalog) in new[] { (mirror!, mirrorCat!), (mamag!, mamagCat!) })
        {
            if (answer == null)
            {
                continue;
            }

            DrawImport.Result result = DrawImport.Run(db, answer, catalog, new DrawImport.Options
            {
                Offset = offset,
                WriteOffset = remember,
                Palette = palette
            });
            // Only the first import writes the offset, so it is stored once; later answers still
            // use it for drawing.
            remember = false;
            count += result.Count;
            layerCount += result.Layers.Count;
            failedHatches += result.FailedHatches;
        }

        // Still true only when no answer was drawn, for example with photos alone, so the offset
        // is written here instead; group code 40 stores each coordinate as a real.
        if (remember)
        {
            using Transaction t = db.TransactionManager.StartTransaction();
            Placement.Write(t, db, "ITM_OFFSET",
                new TypedValue(40, offset[0]), new TypedValue(40, offset[1]));
            t.Commit();
        }

        foreach (MamagImage image in images)
        {
            // Each photo is saved to a path that AiImage.ImagePath builds from the document name,
            // a prefixed safe file name, the current time and the extension; the raster refers to
            // that file, so it must exist on disk.
            string file = AiImage.ImagePath(doc.Name, "ממג-" + Shp.SafeFile(image.File),
                DateTime.Now, image.Extension);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, image.Bytes);
            // Only the frame's origin is shifted; its two edge vectors are directions and lengths,
            // which the offset does not change.
            double[] uv = Itm.FromItm(image.Frame[0], offset);
            RasterDb.Attach(db, file, new[] { uv, image.Frame[1], image.Frame[2] },
                AcadNames.LayerName("ממ״ג תמונות"), true);
        }

        // The work in view.
        double[] lo = Itm.FromItm([total[0], total[1]], offset);
        double[] hi = Itm.FromItm([total[2], total[3]], offset);
        Placement.Zoom(doc, [lo[0], lo[1], hi[0], hi[1]]);

        List<string> said = [shp
                ? (mamag!.Count == 1 ? "שורטטה צורה אחת" : $"שורטטו {mamag.Count} צורות") +
                  (mamag.Layers.Count == 1 ? " מקובץ אחד" : $" מ-{mamag.Layers.Count} קבצים") +
                  " (ITM, מטרים)."
                : $"יובאו {count} אובייקטים ל-{layerCount} שכבות" +
                  (images.Count > 0 ? $" ו-{images.Count} תמונות." : ".")];
        if (failedHatches > 0)
        {
            said.Add(failedHatches + " מילויים לא נוצרו (הפרטים ביומן).");
        }

        said.AddRange(notes);
        if (mirror != null) said.AddRange(mirror.Warnings);
        Log.Write((shp ? "shp import: " : "plan import: ") + count + " objects, " +
            images.Count + " images");
        doc.Editor.WriteMessage("\nELVABEX: " + string.Join(" ", said) + "\n");
        // A dialog appears only for failed hatches or notes; otherwise the summary goes to the
        // command line alone.
        if (failedHatches > 0 || notes.Count > 0)
        {
            Say(string.Join("\n", said));
        }
    }

    /// <summary>
    /// Frame f holds an origin and two edge vectors u and v; the box spans the corners origin, +u,
    /// +v and +u+v. Origin (10, 20), u (5, 0) and v (0, 3) give [10, 20, 15, 23].
    /// </summary>
    private static double[] ImageBox(double[][] f)
    {
        double[] xs = [f[0][0], f[0][0] + f[1][0], f[0][0] + f[2][0],
                       f[0][0] + f[1][0] + f[2][0]];
        double[] ys = [f[0][1], f[0][1] + f[1][1], f[0][1] + f[2][1],
                       f[0][1] + f[1][1] + f[2][1]];
        return [xs.Min(), ys.Min(), xs.Max(), ys.Max()];
    }

    /// <summary>
    /// Returns the smallest box holding both; a null side is ignored, so the result is null only
    /// when both are null.
    /// </summary>
    private static double[]? Union(double[]? a, double[]? b)
    {
        if (a == null)
        {
            return b;
        }

        if (b == null)
        {
            return a;
        }

        return [Math.Min(a[0], b[0]), Math.Min(a[1], b[1]),
                Math.Max(a[2], b[2]), Math.Max(a[3], b[3])];
    }

    private static void Say(string text) =>
        Msg.Show(text, "ELVABEX", MessageBoxButton.OK, MessageBoxImage.Information);
}
