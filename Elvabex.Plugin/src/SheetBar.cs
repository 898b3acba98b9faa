/*
 * Builds the Sheet, Blocks and Export ribbon buttons and runs the sheet and export commands behind
 * them. Make fills the shared made list that SetIcons later repaints, so icons can only be set
 * once the buttons exist. Scene and Export first check for an active document and a sign-in. Each
 * then shows a modal window and hands its choices to SheetDb, ShpDb or PptxDb. Results go to the
 * command line and, where useful, to a right-to-left message box. Exceptions in either command are
 * logged, sent through ErrorReport and shown to the user instead of being thrown to the host.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin;

/// <summary>
/// Sheet, Blocks and Export as ribbon buttons: a panel in the ELVABEX tab, each one with its icon
/// and its command as the command parameter.
/// </summary>
internal static class SheetBar
{
    /// <summary>
    /// Each entry holds the button label, the English command name, the key passed to Icons.Render,
    /// and the tooltip text; the English name is used in both the tooltip and the command
    /// parameter.
    /// </summary>
    static readonly (string Hebrew, string English, string Command, string Tip)[] Buttons =
    {
        ("גליון", "ELVABEX_SHEETS", "sheet", "גליונות מתבניות המשרד (DWT / DWG בתיקייה), או גליון מהיר עם מקרא וחץ צפון"),
        ("בלוקים", "ELVABEX_BLOCKS", "elements", "ספריית הבלוקים של המשרד: בלוקים מתיקייה, עם תצוגה וחיפוש"),
        ("ייצוא", "ELVABEX_EXPORT", "export", "SHP ברשת ישראל · PowerPoint של סצנות ושל התצוגה"),
    };

    /// <summary>
    /// Pairs each built button with its icon key so that SetIcons can repaint them when the theme
    /// changes; it is emptied at every Make, so only the newest set of buttons is repainted.
    /// </summary>
    static readonly List<(string Icon, RibbonButton Button)> made = [];

    public static RibbonPanel Panel()
    {
        var source = new RibbonPanelSource { Title = "גיליון" };
        // Panel gets its buttons from Make, so building a panel also resets the list that SetIcons
        // works on.
        foreach (var button in Make()) source.Items.Add(button);

        return new RibbonPanel { Source = source };
    }

    public static List<RibbonButton> Make()
    {
        made.Clear();
        foreach (var (label, english, command, tip) in Buttons)
        {
            // The command parameter is the English name with a leading underscore and a trailing
            // space: ELVABEX_SHEETS becomes "_ELVABEX_SHEETS ", and the space ends the command as
            // Enter would. Each button gets its own Ribbon.Handler.
            var button = new RibbonButton
            {
                Text = label,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = $"{tip} ({english})",
                CommandParameter = "_" + english + " ",
                CommandHandler = new Ribbon.Handler(),
            };
            made.Add((command, button));
        }
        // Returns a new list of the buttons in Buttons order, while made keeps the icon keys.
        return made.ConvertAll(m => m.Button);
    }

    /// <summary>
    /// Repaints the icons for the light or the dark theme.
    /// </summary>
    public static void SetIcons(bool dark)
    {
        // Before any Make call, made is empty and nothing is painted; each button gets size 16 for
        // Image and 32 for LargeImage.
        foreach (var (icon, button) in made)
        {
            button.Image = Icons.Render(icon, dark, 16);
            button.LargeImage = Icons.Render(icon, dark, 32);
        }
    }

    /// <summary>
    /// Sheet and Export need a sign-in: without one the site window opens and the command stops.
    /// </summary>
    static bool SignedIn()
    {
        // When Core.R3.Ready is false the site window opens modally and false is returned whatever
        // happens in it, so the command must be run again after signing in.
        if (Core.R3.Ready) return true;
        Application.ShowModalWindow(new SiteWindow(PluginApp.Dark()));
        return false;
    }

    /// <summary>
    /// A message box read right to left: the framework does not know what language this is.
    /// </summary>
    internal static void Say(string text) => Msg.Show(text, "ELVABEX", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information,
        System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);

    /// <summary>
    /// The last scale confirmed in the scene window, offered as the default on the next Scene call;
    /// it starts at 500.
    /// </summary>
    static int scale = 500;
    /// <summary>
    /// Labels such as "1:500", one for each of Elements.Scales; ScaleOf turns them back into
    /// numbers.
    /// </summary>
    internal static readonly List<string> ScaleNames = Elements.Scales.Select(s => "1:" + s).ToList();

    /// <summary>
    /// The scene window, then a sheet of the chosen area in a new layout.
    /// </summary>
    public static void Scene()
    {
        Log.Write("cmd: sheet");
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null || !SignedIn()) return;
            if (!Placement.InModel()) { Say("עברו למרחב המודל: הסצנה נבנית מהתצוגה שבמודל."); return; }

            var ed = doc.Editor;
            var db = doc.Database;

            // Read before the scene window opens; the window is told only whether a polyline
            // exists.
            var picked = PickedPolyline(ed, db);
            // The default title number is one more than the count of layouts whose names start
            // with ELVABEX-: with two such layouts it is 3.
            int number = 1;
            using (var tx = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (DBDictionaryEntry entry in (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                    if (entry.Key.StartsWith("ELVABEX-", StringComparison.Ordinal)) number++;
            }
            var window = new SceneWindow(PluginApp.Dark(), "סצנה " + number, scale, picked is not null, w => Placement.PickPolyline(ed, w));
            if (Application.ShowModalWindow(window) != true) return;

            // The pre-selected polyline wins when the window says to use it, then one picked from
            // inside the window, then the current model view; the box is read as x0, y0, x1, y1.
            var box = window.UsePicked ? Core.Itm.BboxOf(picked!)
                : window.Picked is not null ? Core.Itm.BboxOf(window.Picked)
                : Placement.ViewBox(ed);
            if (box is null) { Say("לא הצלחתי לקרוא את האזור שעל המסך."); return; }

            // The scale is remembered only once a usable box has been found.
            scale = window.Scale;
            // The centre is the box midpoint: x from 100 to 300 and y from 50 to 150 give 200,
            // 100.
            var request = new SheetRequest
            {
                Title = window.SheetTitle,
                Paper = window.Paper,
                Landscape = window.Landscape,
                Scale = window.Scale,
                Centre = [(box[0] + box[2]) / 2, (box[1] + box[3]) / 2],
                Project = Path.GetFileNameWithoutExtension(doc.Name ?? ""),
            };

            var r = SheetDb.Make(db, request);
            List<string> notes = [$"גיליון {r.Layout}: {request.Paper}{(request.Landscape ? " לרוחב" : " לאורך")}, 1:{request.Scale}, מקרא של {r.Legend.Count} שכבות."];
            if (r.LegendCut > 0) notes.Add($"{r.LegendCut} שכבות לא נכנסו למקרא (דף גדול יותר יכיל יותר).");
            // Only a polyline area is compared with the sheet's model window; either side being
            // larger adds the warning.
            if ((window.UsePicked || window.Picked is not null) && (box[2] - box[0] > r.Plan.ModelW || box[3] - box[1] > r.Plan.ModelH))
                notes.Add($"הפוליליין גדול מהחלון בקנה מידה 1:{request.Scale}. בחרו קנה מידה קטן יותר או דף גדול יותר.");
            // The notes from r.Notes are not listed, only flagged.
            if (r.Notes.Count > 0) notes.Add("הגדרת הדף לא הושלמה (הפרטים ביומן).");

            ed.WriteMessage("\nELVABEX: " + string.Join(" ", notes) + "\n");
            // You asked for the sheet: take you there.
            try { LayoutManager.Current.CurrentLayout = r.Layout; } catch (Exception ex) { Log.Write("sheet: open layout " + ex.Message); }
            if (notes.Count > 1) Say(string.Join("\n", notes));   // one result, one box, not one per line
        }
        catch (Exception ex)
        {
            // Nothing is rethrown: the full exception goes to the log and the report, and only its
            // message is shown.
            Log.Write("sheet failed: " + ex);
            ErrorReport.Send("elvabex", "sheet", ex.ToString());
            Say("הגיליון לא נוצר: " + ex.Message);
        }
    }

    /// <summary>
    /// The pre-selected polyline, if one is. Two-D only: that is what scenes are.
    /// </summary>
    static List<double[]>? PickedPolyline(Editor ed, Database db)
    {
        try
        {
            // Only an implied selection of exactly one object counts; this method never prompts.
            var selected = ed.SelectImplied();
            if (selected.Status != PromptStatus.OK || selected.Value.Count != 1) return null;
            using var tx = db.TransactionManager.StartOpenCloseTransaction();
            // Any other entity type, or a polyline with fewer than two vertices, gives null.
            if (tx.GetObject(selected.Value[0].ObjectId, OpenMode.ForRead) is not Polyline poly || poly.NumberOfVertices < 2) return null;
            var points = new List<double[]>();
            // Only 2D vertex positions are kept; bulges are not read.
            for (int i = 0; i < poly.NumberOfVertices; i++) { var p = poly.GetPoint2dAt(i); points.Add([p.X, p.Y]); }
            return points;
        }
        catch { return null; }
    }

    /// <summary>
    /// One line of text, typed on the command line with its current value in brackets: Enter keeps it.
    /// </summary>
    internal static bool Ask(Editor ed, string what, ref string value)
    {
        // The current value appears in angle brackets only when it is not empty, as in "Title
        // <Plan>: ".
        var options = new PromptStringOptions("\n" + what + (string.IsNullOrEmpty(value) ? "" : " <" + value + ">") + ": ") { AllowSpaces = true };
        var answer = ed.GetString(options);
        if (answer.Status != PromptStatus.OK) return false;
        // A blank answer keeps the old value and still returns true; only a cancelled prompt
        // returns false.
        if (!string.IsNullOrWhiteSpace(answer.StringResult)) value = answer.StringResult.Trim();
        return true;
    }

    public static void Export()
    {
        Log.Write("cmd: export");
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null || !SignedIn()) return;
            var db = doc.Database;

            // An existing origin is kept; otherwise a drawing that already lies in Israel has a zero offset, not a missing one.
            var offset = Placement.ReadOffset(db);
            // This needs a non-empty drawing with both extents corners in Israel; otherwise offset
            // stays null and the window is told no origin is known.
            if (offset is null && !Placement.Empty(db) && Core.Itm.InIsrael(db.Extmin.X, db.Extmin.Y) && Core.Itm.InIsrael(db.Extmax.X, db.Extmax.Y))
                offset = [0, 0];

            var layers = ShpDb.Layers(db);
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The stem is the safe drawing name plus local time to the minute, shared by the SHP
            // folder and the .pptx name.
            var stem = Elvabex.Core.Shp.SafeFile(Path.GetFileNameWithoutExtension(doc.Name ?? "drawing")) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
            var folder = Path.Combine(documents, "ELVABEX-SHP", stem);
            var pptxPath = Path.Combine(documents, "ELVABEX-PowerPoint", stem + ".pptx");
            // The view box exists only in model space; elsewhere the window is told the current
            // view cannot be a slide.
            var view = Placement.InModel() ? Placement.ViewBox(doc.Editor) : null;
            var window = new ExportWindow(PluginApp.Dark(), layers, folder, offset is not null, PptxDb.Layouts(db), view is not null, pptxPath);
            if (Application.ShowModalWindow(window) != true) return;

            // A non-null Slides list means PowerPoint was chosen, and the SHP export is skipped.
            if (window.Slides is not null)
            {
                Deck(doc, window.Slides, view, window.Folder);
                return;
            }

            var result = ShpDb.Export(db, window.Chosen, window.Folder, offset);
            var msg = result.Files.Count == 0
                ? "לא נכתב אף קובץ: בשכבות שנבחרו אין קווים, פוליגונים או נקודות."
                : $"{result.Files.Count} קובצי SHP ({result.Files.Sum(f => f.Count)} אובייקטים) נכתבו ל-{window.Folder}, ברשת ישראל (EPSG:2039).";
            if (result.Skipped > 0) msg += $"\n{result.Skipped} אובייקטים מסוג אחר (קשתות, עיגולים, ספליינים) לא יוצאו.";
            Log.Write($"export: {result.Files.Count} files, {result.Skipped} skipped, {window.Folder}");
            doc.Editor.WriteMessage("\nELVABEX: " + msg.Replace("\n", " ") + "\n");
            Say(msg);
            // Explorer opens only when files were written, and any failure to start it is ignored.
            if (result.Files.Count > 0)
            {
                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + window.Folder + "\"");
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Log.Write("export failed: " + ex);
            ErrorReport.Send("elvabex", "export", ex.ToString());
            Say("הייצוא נכשל: " + ex.Message);
        }
    }

    /// <summary>
    /// One PowerPoint file, one slide per chosen layout or for the current view.
    /// </summary>
    static void Deck(Document doc, List<string?> slides, double[]? view, string path)
    {
        if (!path.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase)) path += ".pptx";
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A null layout name stands for the current view, whose box is null when the command
        // started outside model space.
        var picks = slides.Select(l => l is null ? new PptPick { Title = "התצוגה הנוכחית", Window = view }
                                                 : new PptPick { Title = Core.Sheet.LegendName(l), Layout = l }).ToList();
        PptResult r;
        // Only IOException is handled here; other failures reach the catch in Export.
        try { r = PptxDb.Export(doc.Database, picks, Path.GetFileNameWithoutExtension(doc.Name ?? ""), path); }
        catch (IOException io)
        {
            Log.Write("pptx: " + io.Message);
            Say("הקובץ לא נכתב: אולי הוא פתוח ב-PowerPoint. סגרו אותו ונסו שוב.\n" + path);
            return;
        }
        var msg = r.Slides == 0 ? "לא נוצרה מצגת." : $"מצגת של {r.Slides} שקופיות נכתבה ל-{path}";
        // With no slides the errors follow directly; otherwise they are listed as the ones left
        // out.
        if (r.Errors.Count > 0) msg += "\n" + (r.Slides == 0 ? "" : "לא נכנסו: ") + string.Join("\n", r.Errors);
        doc.Editor.WriteMessage("\nELVABEX: " + msg.Replace("\n", " ") + "\n");
        Say(msg);
        if (r.Slides > 0)
        {
            // The /select switch opens the folder with the new file highlighted.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }
    }

    internal static System.Windows.Controls.ComboBox Combo(System.Collections.IEnumerable items, object selected) =>
        new() { Height = 36, Margin = new System.Windows.Thickness(0, 4, 0, 0), ItemsSource = items, SelectedItem = selected };

    /// <summary>
    /// Drops the first two characters, the "1:" of ScaleNames, so "1:1000" gives 1000; a non-string
    /// or unparsable item gives 500.
    /// </summary>
    internal static int ScaleOf(object? item) =>
        item is string text && int.TryParse(text[2..], out int value) ? value : 500;

}
