/*
 * Puts an image or a vector file into model space at real scale, north and place, started from a
 * ribbon button. Run checks the document, the R3 state and model space, opens a file dialog, and
 * sends the file to Raster or Vector by its kind. Raster picks a page, converts to PNG what cannot
 * be attached, and places the image from its own ITM georeference or through AlignWindow. Vector
 * inserts an SVG, an XREF or an underlay at a clicked point, then runs Align's three optional
 * steps with snap variables changed and restored. Both read, or decide and save, the drawing's ITM
 * offset through Offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using Microsoft.Win32;
using Elvabex.Core;
using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin;

// Insert an image or any drawing file, at scale, with north and control point.
internal static class InsertRun
{
    /// <summary>
    /// The last button built by Button, kept so SetIcon can redraw it; null until then.
    /// </summary>
    static RibbonButton button;

    public static RibbonPanel Panel()
    {
        var source = new RibbonPanelSource { Title = "הכנסה" };
        source.Items.Add(Button());
        return new RibbonPanel { Source = source };
    }

    public static RibbonButton Button()
    {
        // The ribbon sends CommandParameter to the command line; the trailing space ends the
        // command name like Enter.
        var button = new RibbonButton
        {
            Text = "קובץ בקנה מידה", ShowText = true, ShowImage = true,
            Size = RibbonItemSize.Large, Orientation = Orientation.Vertical,
            ToolTip = "הכנסת תמונה, סריקה, PDF, DWF, DGN, DWG או SVG — בקנה מידה, בכיוון הצפון ובמקום הנכון (ELVABEX_INSERT_FILE)",
            CommandParameter = "_ELVABEX_INSERT_FILE ",
            CommandHandler = new Ribbon.Handler(),
        };
        InsertRun.button = button;
        return button;
    }

    // The icon follows the app's own theme, which is not Windows's.
    public static void SetIcon(bool dark)
    {
        // Called before the button exists, this does nothing.
        if (button == null) return;
        button.Image = Icons.Render("insert-file", dark, 16);
        button.LargeImage = Icons.Render("insert-file", dark, 32);
    }

    /// <summary>
    /// Right-to-left options, since every message here is Hebrew.
    /// </summary>
    static void Say(string text) => Msg.Show(text, "ELVABEX",
        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information,
        System.Windows.MessageBoxResult.OK,
        System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);

    /// <summary>
    /// Any exception in the flow is logged, sent to ErrorReport and shown to the user, so a failed
    /// insert does not escape the command.
    /// </summary>
    public static void Run()
    {
        Log.Write("cmd: insert file");
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // When R3 is not ready, the site window opens instead and this run ends without
            // inserting.
            if (!R3.Ready) { app.ShowModalWindow(new SiteWindow(PluginApp.Dark())); return; }
            if (!Placement.InModel()) { Say("עברו למרחב המודל כדי להכניס קובץ."); return; }

            var pick = new OpenFileDialog
            {
                Title = "הכנסת קובץ בקנה מידה",
                Filter = "כל הקבצים הנתמכים|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.webp;*.heic;*.heif;*.emf;*.wmf;*.pdf;*.dwf;*.dwfx;*.dgn;*.dwg;*.svg|" +
                         "תמונות|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.webp;*.heic;*.heif;*.emf;*.wmf|" +
                         "PDF|*.pdf|DWF / DWFx|*.dwf;*.dwfx|DGN|*.dgn|DWG (XREF)|*.dwg|SVG (קווים)|*.svg",
                CheckFileExists = true,
            };
            if (pick.ShowDialog() != true) return;

            var path = pick.FileName;
            // A non-null refusal text ends the command before any kind-specific work.
            var refusal = InsertFile.Refusal(path);
            if (refusal != null) { Say(refusal); return; }
            var kind = InsertFile.KindOf(path);
            Log.Write("insert: " + kind + " " + path);

            if (InsertFile.IsRaster(kind)) Raster(doc, path, kind);
            else Vector(doc, path, kind);
        }
        catch (Exception e)
        {
            Log.Write("insert failed: " + e);
            ErrorReport.Send("elvabex", "insert", e.ToString());
            Say("הקובץ לא הוכנס: " + e.Message);
        }
    }

    // The drawing's offset from ITM: the one saved in the drawing, else one
    // decided from the view, asking the user when it is unclear.
    // Null means the user cancelled.
    static double[] Offset(Document doc, double[] itm, out bool write)
    {
        // write is false only when the offset is already saved in the drawing, so each newly
        // decided offset is written back once by the caller. A [0, 0] result means the drawing
        // uses real ITM coordinates.
        write = false;
        var db = doc.Database;
        var saved = Placement.ReadOffset(db);
        if (saved != null) return saved;

        var view = Placement.ViewBox(doc.Editor);
        // The view's centre, or null when the view cannot be read; Itm.Decide weighs it with
        // whether the drawing is empty.
        var centre = view == null ? null : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
        var decision = Itm.Decide(false, Placement.Empty(db), centre);
        write = true;

        if (decision != Itm.Placement.Ask) return new double[2];

        var go = Msg.Show("השרטוט לא יושב ברשת ישראל (ITM).\n\n" +
            "כן = להכניס בקואורדינטות האמיתיות.\n" +
            "לא = לבחור בשרטוט איפה תשב נקודת הציון.", "ELVABEX",
            System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.Yes,
            System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
        if (go == System.Windows.MessageBoxResult.Yes) return new double[2];
        // Cancel, or closing the box, gives null, and each caller then stops.
        if (go != System.Windows.MessageBoxResult.No) return null;

        var ed = doc.Editor;
        var p = ed.GetPoint(new PromptPointOptions($"\nאיפה בשרטוט תשב נקודת הציון ({Num(itm[0])}, {Num(itm[1])}): "));
        if (p.Status != PromptStatus.OK) return null;
        // GetPoint answers in the UCS, so the point is moved to world coordinates first. A click
        // at (1000, 2000) for ITM (179545, 665797) gives offset (-178545, -663797).
        var drawn = p.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        return new[] { drawn.X - itm[0], drawn.Y - itm[1] };
    }

    static void WriteOffset(Database db, double[] offset)
    {
        // Stores the offset as two reals under "ITM_OFFSET" through Placement.Write, committed in
        // its own transaction.
        using var t = db.TransactionManager.StartTransaction();
        Placement.Write(t, db, "ITM_OFFSET",
            new TypedValue((int)DxfCode.Real, offset[0]),
            new TypedValue((int)DxfCode.Real, offset[1]));
        t.Commit();
    }

    /// <summary>
    /// Up to two decimals in the invariant culture, e.g. 179545.678 gives "179545.68".
    /// </summary>
    static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    // Images: placed from the file when it carries an ITM location,
    // otherwise aligned in a dialog.
    static void Raster(Document doc, string path, InsertFile.Kind kind)
    {
        var db = doc.Database;
        var ed = doc.Editor;

        // Only plain raster files are counted. DelayCreation avoids decoding the pixels, and a
        // decoder failure leaves one page and a log line.
        var pages = 1;
        if (kind == InsertFile.Kind.Raster)
            try
            {
                using var input = System.IO.File.OpenRead(path);
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(input,
                    System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                pages = dec.Frames.Count;
            }
            catch (Exception e) { Log.Write("insert: frames " + e.Message); }

        // A file with several images: the user picks one.
        var frame = 0;
        // The chosen index counts from zero, so the first page is 0.
        if (pages > 1)
        {
            var which = new OptionsWindow(PluginApp.Dark(), path,
                Enumerable.Range(1, pages).Select(i => "עמוד " + i).ToList(), false, false);
            if (app.ShowModalWindow(which) != true) return;
            frame = which.Item;
        }

        // AutoCAD cannot attach HEIC, TIFF pages beyond the first, EMF or WMF.
        var raw = path;
        // raw keeps the user's file for the symbol name and the georeference, while path may
        // become the converted PNG.
        if (kind == InsertFile.Kind.Convert || frame > 0)
        {
            var png = ToPng(path, frame, db.Filename, out var why);
            if (png == null) { Say(why); return; }
            path = png;
        }

        var name = InsertFile.SymbolName(raw);
        int w, h;
        // The size comes from the file that is actually attached, which may be the converted PNG.
        using (var stream = System.IO.File.OpenRead(path))
        {
            var first = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
            w = first.PixelWidth;
            h = first.PixelHeight;
        }

        // The file may carry its own place - and the original beats any
        // header rebuilt from it.
        var file = path == raw ? GeoRef.Read(path) : null;
        // An Epsg of 0 passes this check, so a georeference with no stated system is treated as
        // ITM; a known non-ITM system is reported and dropped.
        if (file != null && file.Epsg != 0 && !GeoRef.IsItm(file.Epsg))
        {
            // Not on the Israeli grid: reported, then aligned by hand.
            Say("לקובץ יש מיקום גאוגרפי, אבל לא ברשת ישראל (EPSG " + file.Epsg + "). נמשיך ביישור ידני.");
            file = null;
        }
        if (file != null)
        {
            // The image centre, pixel (w/2, h/2), is tested, and a place outside Israel falls back
            // silently to manual alignment.
            var itm = file.Transform.Apply(w / 2.0, h / 2.0);
            if (!Itm.InIsrael(itm[0], itm[1]))
            {
                Log.Write("insert: georef outside Israel, manual");
                file = null;
            }
            else
            {
                var offset = Offset(doc, itm, out var save);
                if (offset == null) return;
                if (save) WriteOffset(db, offset);
                // The file's pixel-to-ITM transform is shifted by the offset into drawing
                // coordinates, then turned into the image's frame.
                var fromFile = file.Transform.Shift(offset[0], offset[1]).Frame(w, h);
                RasterDb.Attach(db, path, fromFile, name, true);
                Show(doc, fromFile); Done(doc, "התמונה הוכנסה לפי המיקום שבקובץ (" + file.Source + ", רשת ישראל), " +
                    Num(file.Transform.Scale) + " מ׳ לפיקסל.");
                return;
            }
        }

        // Reached with no usable georeference, including one outside Israel; cancelling the dialog
        // ends the command.
        var align = new AlignWindow(PluginApp.Dark(), path, w, h, System.IO.Path.GetFileName(raw));
        if (app.ShowModalWindow(align) != true) return;
        var solved = align.Solved;

        double[] at;
        // With an ITM anchor from the dialog, the drawing position follows from the offset;
        // otherwise the user clicks where the image centre goes.
        if (solved.AnchorItm != null)
        {
            var fromDialog = Offset(doc, solved.AnchorItm, out var saveFromDialog);
            if (fromDialog == null) return;
            if (saveFromDialog) WriteOffset(db, fromDialog);
            at = Itm.FromItm(solved.AnchorItm, fromDialog);
        }
        else
        {
            var p = ed.GetPoint("\nאיפה בשרטוט ישב מרכז התמונה: ");
            if (p.Status != PromptStatus.OK) return;
            var local = p.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            at = new[] { local.X, local.Y };
        }

        // The solved scale and rotation are placed at the chosen point, giving the frame attached
        // and zoomed to.
        var fr = solved.At(at).Frame(w, h);
        RasterDb.Attach(db, path, fr, name, true);
        Show(doc, fr);
        Done(doc, "התמונה הוכנסה: " + Num(solved.Scale) + " מ׳ לפיקסל, סיבוב " +
                  Num(solved.Rotation * 180 / Math.PI) + "°.");
    }

    /// <summary>
    /// f[0] is the corner and f[1] and f[2] the edge vectors, so the box covers a rotated image
    /// too. For f0 = (0, 0), f1 = (10, 5) and f2 = (-5, 10), the zoom box is (-5, 0) to (10, 15).
    /// </summary>
    static void Show(Document doc, double[][] f)
    {
        var x = new[] { f[0][0], f[0][0] + f[1][0], f[0][0] + f[2][0], f[0][0] + f[1][0] + f[2][0] };
        var y = new[] { f[0][1], f[0][1] + f[1][1], f[0][1] + f[2][1], f[0][1] + f[1][1] + f[2][1] };
        Placement.Zoom(doc, new[] { x.Min(), y.Min(), x.Max(), y.Max() });
    }

    static void Done(Document doc, string text)
    {
        doc.Editor.WriteMessage("\nELVABEX: " + text + "\n");
        Log.Write("insert: " + text);
    }

    // Images AutoCAD cannot attach: render one frame, save a PNG next to
    // the drawing, same imgs folder as image cells.
    static string ToPng(string src, int frame, string dwg, out string why)
    {
        why = null;
        // Pages after the first get a number counted from one, so frame 2 adds "-3"; the current
        // time goes to AiImage.ImagePath with the stem.
        var stem = System.IO.Path.GetFileNameWithoutExtension(src) + (frame > 0 ? "-" + (frame + 1) : "");
        var output = AiImage.ImagePath(dwg, stem, DateTime.Now, ".png");
        var ext = System.IO.Path.GetExtension(src).ToLowerInvariant();
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(output));
            if (ext == ".emf" || ext == ".wmf")
            {
                // Draws with the same GDI AutoCAD's raster engine uses.
                using (var mf = new System.Drawing.Imaging.Metafile(src))
                {
                    // Metafiles are enlarged so the longer side reaches at least 3000 pixels and
                    // never shrunk: 600 by 400 becomes 3000 by 2000, and 4000 wide stays as it is.
                    // The inner Max guards a zero size.
                    var scale = Math.Max(1.0, 3000.0 / Math.Max(1, Math.Max(mf.Width, mf.Height)));
                    var rw = (int)Math.Round(mf.Width * scale);
                    var rh = (int)Math.Round(mf.Height * scale);
                    using (var bmp = new System.Drawing.Bitmap(rw, rh))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            // A transparent background keeps areas the metafile leaves undrawn
                            // see-through in the PNG.
                            g.Clear(System.Drawing.Color.Transparent);
                            g.DrawImage(mf, 0, 0, rw, rh);
                            bmp.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
            }
            else
            {
                // Everything else goes through the Windows imaging decoders; OnLoad reads the file
                // fully, and the chosen frame is saved as a one-frame PNG.
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(src),
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(dec.Frames[frame]));
                using (var f = System.IO.File.Create(output)) enc.Save(f);
            }
            Log.Write("insert: converted " + src + " → " + output);
            return output;
        }
        catch (Exception e)
        {
            Log.Write("insert: convert " + src + ": " + e);
            // A failed HEIC or WEBP read is explained as a missing Windows codec; any other
            // failure shows the exception message.
            why = ext == ".heic" || ext == ".heif"
                ? "Windows לא יודע לקרוא קובצי HEIC במחשב הזה.\nהתקינו מ-Microsoft Store את \"HEIF Image Extensions\" (חינם; ואם צריך גם \"HEVC Video Extensions\"), או שמרו את התמונה כ-JPG ונסו שוב."
                : ext == ".webp"
                ? "Windows לא יודע לקרוא קובצי WEBP במחשב הזה.\nהתקינו מ-Microsoft Store את \"Webp Image Extensions\", או שמרו את התמונה כ-PNG ונסו שוב."
                : "לא הצלחתי להמיר את הקובץ לתמונה: " + e.Message;
            return null;
        }
    }

    // Vector: dropped in, then the user pins down scale, north and one
    // point, each optional.
    static void Vector(Document doc, string path, InsertFile.Kind kind)
    {
        var db = doc.Database;
        var ed = doc.Editor;

        // SVG is parsed here and drawn as lines into the drawing.
        List<SvgShape> svg = null;
        // SVG with no parsed shapes ends here, since nothing would be drawn.
        if (kind == InsertFile.Kind.Svg)
        {
            svg = Svg.Parse(System.IO.File.ReadAllText(path));
            if (svg.Count == 0)
            {
                Say("לא נמצאו קווים בקובץ ה-SVG. טקסט ותמונות בתוך SVG לא נכנסים; שמרו אותו כ-PDF ונסו שוב.");
                return;
            }
        }
        // DWG and SVG have no sub-items; for the other kinds InsertDb.Items lists them, and PDF
        // items are shown as pages.
        var items = kind == InsertFile.Kind.Dwg || svg != null ? new List<string>() : InsertDb.Items(kind, path);

        var options = new OptionsWindow(PluginApp.Dark(), path,
            items.Count > 1 ? items.Select(i => (kind == InsertFile.Kind.Pdf ? "עמוד " : "") + i).ToList() : null,
            kind == InsertFile.Kind.Dwg, true);
        if (app.ShowModalWindow(options) != true) return;
        // With one item or none, no choice is shown, and item is that one or null.
        var item = items.Count > 1 ? items[options.Item] : items.FirstOrDefault();

        var layer = InsertFile.Layer(path);
        var p = ed.GetPoint("\nנקודת הכנסה של הקובץ (אחר כך: קנה מידה, צפון ונקודת ציון): ");
        if (p.Status != PromptStatus.OK) return;
        var point = p.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var at = new[] { point.X, point.Y };

        ObjectId id;
        // The SVG is drawn as entities, a DWG becomes an XREF, optionally an overlay, and the
        // other kinds become underlays. All go on the file's own layer at the clicked point.
        if (svg != null) id = InsertDb.Svg(db, svg, path, at, layer);
        else if (kind == InsertFile.Kind.Dwg) id = InsertDb.Xref(db, path, options.Overlay, at, layer);
        else id = InsertDb.Underlay(db, kind, path, item, at, layer);
        // An SVG arrives wherever its author drew it - show it before aligning.
        if (svg != null) ZoomTo(doc, id);

        // UOSNAP and PDFOSNAP follow the user's snap choice. Every variable
        // set here goes back where it was when this ends.
        var saved = new Dictionary<string, object>();
        try
        {
            Set("UOSNAP", (short)(options.Snap == true ? 1 : 0));
            Set("PDFOSNAP", (short)(options.Snap == true ? 1 : 0));
            var osmode = Convert.ToInt32(app.GetSystemVariable("OSMODE"));
            // OSMODE bit 16384 turns object snap off, so it is cleared when the user wants
            // snapping and set otherwise. For example, 4133 becomes 20517 with snapping off.
            Set("OSMODE", (short)(options.Snap ? osmode & ~16384
                                              : osmode |  16384));
            Align(doc, id, out var report);
            Done(doc, System.IO.Path.GetFileName(path) + " הוכנס על " + layer + ". " + report);
        }
        finally
        {
            // Every variable that was read is put back, even when Align throws, and a failed
            // restore is ignored so the rest are still tried.
            foreach (var pair in saved)
                try { app.SetSystemVariable(pair.Key, pair.Value); } catch { }
        }

        // The old value is recorded before the change, so a set that then fails still restores
        // harmlessly.
        void Set(string name, object v)
        {
            try { saved[name] = app.GetSystemVariable(name); app.SetSystemVariable(name, v); }
            catch (Exception e) { Log.Write("insert: " + name + " " + e.Message); }
        }
    }

    // The three optional steps: mark a known length, mark north, give one
    // known point. Each one skipped leaves the file as it stood.
    static void Align(Document doc, ObjectId id, out string report)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        var done = new List<string>();

        // 1 - scale: two points on a known-length line and what that line
        //     really is. Cancelling the distance too, keeps the scale 1.
        var on = Click(ed, "1/3 קנה מידה: נקודה ראשונה של קו שאורכו ידוע (Enter = לדלג): ", null);
        if (on != null)
        {
            var to = Click(ed, "נקודה שנייה של הקו: ", on);
            if (to != null)
            {
                var len = ed.GetDouble(new PromptDoubleOptions("\nהאורך האמיתי של הקו במטרים: ")
                    { AllowNegative = false, AllowZero = false });
                // Only a confirmed positive length goes to Align.Scale; cancelling it leaves the
                // scale unchanged.
                var s = len.Status == PromptStatus.OK ? Elvabex.Core.Align.Scale(on, to, len.Value) : (double?)null;
                if (s != null)
                {
                    InsertDb.Transform(db, id, InsertDb.Scale(s.Value, on));
                    done.Add("קנה מידה ×" + s.Value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        // 2 - north: a base point and a second point in that direction.
        var basePt = Click(ed, "2/3 צפון: נקודת בסיס של חץ הצפון בקובץ (Enter = לדלג): ", null);
        if (basePt != null)
        {
            var toPt = Click(ed, "נקודה בכיוון הצפון: ", basePt);
            // The rotation turns the picked direction to north about the base point; a skipped
            // second point skips the turn.
            var r = toPt == null ? null : Elvabex.Core.Align.North(basePt, toPt, false);
            if (r != null)
            {
                InsertDb.Transform(db, id, InsertDb.Turn(r.Value, basePt));
                done.Add("סיבוב " + Num(r.Value * 180 / Math.PI) + "°");
            }
        }

        // 3 - a known coordinate in the drawing's own ITM.
        var item = Click(ed, "3/3 נקודת ציון: נקודה בקובץ שהקואורדינטות שלה ידועות (Enter = לדלג): ", null);
        if (item != null)
        {
            double[] want = null;
            // Asks again until the text parses as an ITM point in Israel, or until the user
            // cancels, which skips the step.
            while (want == null)
            {
                var typed = ed.GetString(
                    new PromptStringOptions("\nהקואורדינטות שלה ברשת ישראל X,Y (למשל 179545,665797): ") { AllowSpaces = true });
                if (typed.Status != PromptStatus.OK) break;
                want = Elvabex.Core.Align.ParseItm(typed.StringResult);
                if (want == null)
                    ed.WriteMessage("\nלא נקודה בישראל ברשת ישראל (X 100000–300000, Y 350000–820000). נסו שוב או Esc.");
            }
            if (want != null)
            {
                // The picked file point is moved onto where that ITM point lies in the drawing,
                // using the saved or newly decided offset.
                var offset = Offset(doc, want, out var save);
                if (offset != null)
                {
                    if (save) WriteOffset(db, offset);
                    InsertDb.Transform(db, id, InsertDb.Move(item, Itm.FromItm(want, offset)));
                    ZoomTo(doc, id);
                    done.Add("נקודת ציון " + Num(want[0]) + ", " + Num(want[1]));
                }
            }
        }

        // The report lists only the steps that were applied; with none, it says the file stays at
        // scale 1.
        report = done.Count == 0 ? "בלי יישור (קנה מידה 1)." : string.Join(" · ", done) + ".";
    }

    /// <summary>
    /// A failed zoom, such as on an entity without extents, is only logged, so the insert still
    /// completes.
    /// </summary>
    static void ZoomTo(Document doc, ObjectId id)
    {
        try
        {
            using var t = doc.Database.TransactionManager.StartTransaction();
            var e = ((Entity)t.GetObject(id, OpenMode.ForRead)).GeometricExtents;
            Placement.Zoom(doc, new[] { e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y });
            t.Commit();
        }
        catch (Exception e) { Log.Write("insert: zoom " + e.Message); }
    }

    // A plain click, or Enter to skip. Returns a local point.
    static double[] Click(Editor ed, string prompt, double[] basePt)
    {
        // AllowNone makes Enter return a status other than OK, which gives null for a skipped
        // step. The base point is held in world coordinates and moved into the UCS for the rubber
        // band.
        var o = new PromptPointOptions("\n" + prompt) { AllowNone = true };
        if (basePt != null)
        {
            o.UseBasePoint = true;
            o.BasePoint = new Point3d(basePt[0], basePt[1], 0).TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
        }
        var p = ed.GetPoint(o);
        if (p.Status != PromptStatus.OK) return null;
        var w = p.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        return new[] { w.X, w.Y };
    }
}
