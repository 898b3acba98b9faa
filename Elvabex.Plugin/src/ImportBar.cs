/*
 * Builds the «ייבוא» ribbon panel and runs the import commands behind its buttons. Panel creates
 * one button per entry of the Buttons table plus a large SHP button, and records each in the
 * static made list and shp field so SetIcons can re-render them when the theme changes. Run checks
 * for a document, R3 data and model space, works out where the drawing sits on the national grid,
 * and opens PickerWindow. Its answer is then drawn either as an analysis colouring or as a regular
 * import, followed by an optional zoom and a summary. RunShp skips the server and draws shapefiles
 * chosen from disk.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using Microsoft.Win32;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin;

/// <summary>
/// «ייבוא»: לחיצה לכל שכבה מביאה אותה לתוך השרטוט, ולחיצה נוספת פותחת
/// קובץ SHP מהמחשב.
/// </summary>
internal static class ImportBar
{

    /// <summary>כל לחיצה ושכבת היעד שלה: מזהה, כותרת, שם הפקודה.</summary>
    private static readonly (string Id, string Title, string Command)[] Buttons =
[
        ("parcels", "גושים וחלקות", "RTPTF_PARCELS"),
        ("plans", "תב״עות", "RTPTF_PLANS"),
        ("buildings", "מבנים", "RTPTF_BUILDINGS"),
        ("roads", "דרכים", "RTPTF_ROADS"),
        ("contours", "קווי גובה", "RTPTF_CONTOURS"),
        ("aerial", "תצ״א", "RTPTF_AERIAL"),
    ];

    /// <summary>הפאנל עם הכותרת שלו.</summary>
    public static RibbonPanel Panel()
    {
        // Panel is the place that starts a fresh made list, so the buttons it creates are the only
        // ones SetIcons will later restyle.
        RibbonPanelSource source = new() { Title = "ייבוא" };
        made.Clear();

        RibbonRowPanel row = new();
        // With six entries, breaks go in before i = 2 and i = 4, giving three rows of two buttons.
        for (int i = 0; i < Buttons.Length; i++)
        {
            // שתי לחיצות בכל שורה.
            if (i > 0 && i % 2 == 0)
                row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Button(Buttons[i].Id));
        }
        source.Items.Add(row);

        // קובץ SHP שלא בא מהשרת: כפתור גדול ואנכי בסוף הפאנל.
        RibbonButton shp = ShpButton();
        // ShpButton builds a standard horizontal button, so the panel overrides its size and
        // orientation here.
        shp.Size = RibbonItemSize.Large;
        shp.Orientation = System.Windows.Controls.Orientation.Vertical;
        source.Items.Add(shp);

        return new RibbonPanel { Source = source };
    }

    /// <summary>הכפתור של קובץ SHP מהמחשב.</summary>
    public static RibbonButton ShpButton()
    {
        // CommandParameter is the command text handed to Ribbon.Handler, written in AutoCAD's
        // "_NAME " command-string form.
        RibbonButton b = new()
        {
            Text = "קובץ SHP",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            ToolTip = "פתיחת קובץ SHP מהמחשב (או ZIP של קבצי SHP) לתוך השרטוט, במקום האמיתי שלו. הקובץ לא נשלח לשום מקום (RTPTF_IMPORT_SHP)",
            CommandParameter = "_RTPTF_IMPORT_SHP ",
            CommandHandler = new Ribbon.Handler(),
        };
        // Kept in the static field so SetIcons can give this button its "shp-file" icon.
        shp = b;
        return b;
    }

    /// <summary>
    /// פתיחת קובץ SHP (או ZIP של קבצי SHP) מהמחשב ושרטוטו במקום האמיתי שלו.
    /// </summary>
    public static void RunShp()
    {
        Log.Write("cmd: import shp");
        try
        {
            // Nothing is done without an active drawing.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            if (!Placement.InModel())
            {
                Say("עברו למרחב המודל כדי לייבא.");
                return;
            }
            OpenFileDialog dlg = new()
            {
                Title = "פתיחת קובץ SHP",
                Filter = "קבצי SHP או ZIP (*.shp;*.zip)|*.shp;*.zip",
                Multiselect = true,
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null)
            // ends the command.
            if (dlg.ShowDialog() != true)
                return;
            MamagPack loaded = Mamag.Open(dlg.FileNames);
            // When no layer could be read, the notes from Mamag.Open are the only explanation the
            // user gets.
            if (loaded.Layers.Count == 0)
            {
                Say("לא שורטט כלום.\n" + string.Join("\n", loaded.Notes));
                return;
            }
            (Answer answer, Catalog catalog) = Mamag.ToAnswer(loaded.Layers, true);
            // The shapefile's answer goes to PlanCardRun.Draw with empty placement inputs; the
            // loader notes travel along with it.
            PlanCardRun.Draw(null, null, answer, catalog, [], loaded.Notes, true);
        }
        catch (Exception ex)
        {
            // Failures are logged, reported and shown, so an exception never escapes into AutoCAD.
            Log.Write("import shp failed: " + ex);
            ErrorReport.Send("elvabex", "import shp", ex.ToString());
            Say("הקובץ לא נפתח: " + ex.Message);
        }
    }

    public static RibbonButton Button(string id)
    {
        // First throws when the id is not in Buttons, so only ids from the table can be passed.
        var (_, title, name) = Buttons.First(x => x.Id == id);
        RibbonButton b = new()
        {
            Text = title,
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            ToolTip = "ייבוא " + title + " לשרטוט (" + name + ")",
            CommandParameter = "_" + name + " ",
            CommandHandler = new Ribbon.Handler(),
        };
        // Replacing any earlier entry for this id keeps exactly one button per id in made, even
        // when a button is built again.
        made.RemoveAll(m => m.Id == id);
        made.Add((id, b));
        return b;
    }

    /// <summary>כפתור קובץ ה-SHP, לעדכון האייקון שלו.</summary>
    private static RibbonButton? shp;

    /// <summary>אייקונים לפי בהירות הרקע: מוקצים כשנכנסים ומתעדכנים בזמן הריצה.</summary>
    public static void SetIcons(bool dark)
    {
        // SetIcons only reaches buttons already built by Button and ShpButton.
        foreach (var (id, button) in made)
        {
            button.Image = Icons.Render(id, dark, 16);
            button.LargeImage = Icons.Render(id, dark, 32);
        }
        if (shp != null)
        {
            shp.Image = Icons.Render("shp-file", dark, 16);
            shp.LargeImage = Icons.Render("shp-file", dark, 32);
        }
    }

    private static readonly List<(string Id, RibbonButton Button)> made = [];

    /// <summary>מריץ יבוא לפי מזהה השכבה, עם הכותרת שלה.</summary>
    public static void Run(string id, PickerWindow.Preset? preset = null) =>
        Run(id, Text(id), null, preset);

    /// <summary>הכותרת של השכבה לפי המזהה שלה.</summary>
    public static string Text(string id) =>
        Buttons.First(b => b.Id == id).Title;

    /// <summary>האם המזהה הוא אחת משכבות הייבוא.</summary>
    public static bool IsSource(string id) =>
        Buttons.Any(b => b.Id == id);

    /// <summary>
    /// מריץ יבוא: חלון הבחירה, ואחריו שרטוט במקום האמיתי. <paramref name="load"/>
    /// מביא את הנתונים במקום השרת, כשהוא ניתן.
    /// </summary>
    public static void Run(string id, string title, PickerWindow.Loader? load, PickerWindow.Preset? preset = null)
    {
        // The aerial command without a loader opens its own bar. With a loader it falls through to
        // the normal picker flow.
        if (id == "aerial" && load == null)
        {
            // לתצ"א יש סרגל משלה.
            AerialMap.Run();
            return;
        }

        Log.Write("cmd: import " + id);
        try
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            // The command ends after the site window closes, so the user has to run it again once
            // R3 data is ready.
            if (R3.Ready == false)
            {
                // בלי נתוני R3 אי אפשר להביא דבר: פותחים קודם את חלון האתר.
                Application.ShowModalWindow(new SiteWindow(PluginApp.Dark()));
                return;
            }

            // ייבוא: רק במרחב המודל.
            if (!Placement.InModel())
            {
                Say("עברו למרחב המודל כדי לייבא.");
                return;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            // Reads the stored national-grid anchor and the visible view box, which ViewBox may
            // not return.
            double[] off = Placement.ReadOffset(db);
            double[]? view = Placement.ViewBox(ed);
            // The view box is read as two corners, so its centre is their midpoint; a view of 0,0
            // to 100,50 gives 50,25.
            double[]? centre = view == null ? null
                : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
            // Itm.Decide chooses the placement mode from three inputs: whether an anchor is
            // stored, whether the drawing is empty, and the view centre.
            Itm.Placement mode = Itm.Decide(off != null, Placement.Empty(db), centre);
            // The seed anchor comes from the mode: Zero seeds 0,0, UseRecord seeds the stored
            // offset, and any other mode gives no seed, so the picker has to find the place
            // itself.
            double[]? seed = mode switch
            {
                Itm.Placement.Zero => new double[2],
                Itm.Placement.UseRecord => off,
                _ => null,
            };
            string palette = Placement.ReadPalette(db);

            // The flag tells the picker whether placement is already settled; it is false only in
            // Where mode.
            PickerWindow win = new(id, title, PluginApp.Dark(), seed,
                !(mode == Itm.Placement.Where), palette,
                (w, prompt) => Placement.PickPoint(ed, w, prompt), w => Placement.PickPolyline(ed, w),
                () => Placement.ViewBox(ed), load!){ Pre = preset };
            if (Application.ShowModalWindow(win) != true || win.Answer == null)
                return;

            // An anchor chosen in the picker wins over the seed.
            double[] newOff = win.NewOffset ?? seed!;   // רשת ישראל של העוגן
            // When the picker returns analysis colours, the analysis drawing replaces the regular
            // import, and the command ends after its zoom and summary.
            if (win.Colours != null)
            {
                // צביעה לפי ניתוח: המחלקות שנבחרו, בצבעים שנבחרו בחלון.
                var (lines, lit) = AnalysisRun.Draw(doc, win.Colours, newOff,
                    win.NewOffset != null || mode == Itm.Placement.Zero,
                    win.Palette, false);
                if (win.ZoomTo != null)
                {
                    // הזום: מהאזור שנבחר לשרטוט לפי העוגן.
                    Placement.Zoom(doc, new[]
                    {
                        win.ZoomTo[0] + newOff[0], win.ZoomTo[1] + newOff[1],
                        win.ZoomTo[2] + newOff[0], win.ZoomTo[3] + newOff[1],
                    });
                }

                ed.WriteMessage("\nELVABEX: " + string.Join(" ", lines) + "\n");
                if (lit > 0)
                    Say(string.Join("\n", lines));
                return;
            }

            // The anchor is written to the drawing only when it is new or comes from Zero mode.
            // Recolouring happens only when the picker's palette differs from the one stored in
            // the drawing.
            var drawn = DrawImport.Run(db, win.Answer, win.Catalog!, new DrawImport.Options
            {
                Offset = newOff,
                WriteOffset = win.NewOffset != null || mode == Itm.Placement.Zero,
                Recolour = win.Palette != palette,
                Palette = win.Palette,
                Fill = win.Fill,
                Bar = true,
            });

            if (win.ZoomTo != null)
            {
                // שתי הפינות מרשת ישראל לשרטוט.
                double[] lo = Itm.FromItm(new[] { win.ZoomTo[0], win.ZoomTo[1] }, newOff);
                double[] hi = Itm.FromItm(new[] { win.ZoomTo[2], win.ZoomTo[3] }, newOff);
                Placement.Zoom(doc, new[] { lo[0], lo[1], hi[0], hi[1] });
            }

            List<string> msg = [];
            // An empty answer gets a "nothing found" line in place of the object and layer counts.
            if (win.Answer.Count == 0)
                msg.Add("לא נמצא כאן כלום מהסוג הזה.");
            else
                msg.Add("יובאו " + drawn.Count + " אובייקטים ל-" + drawn.Layers.Count
                    + " שכבות (ITM, מטרים).");
            if (drawn.FailedHatches > 0)
                msg.Add(drawn.FailedHatches + " מילויים לא נוצרו (הפרטים ביומן).");
            msg.AddRange(win.Answer.Warnings);
            Log.Write("import: " + id + " drew " + drawn.Count + " objects, "
                + drawn.FailedHatches + " hatches failed");
            ed.WriteMessage("\nELVABEX: " + string.Join(" ", msg) + "\n");
            // A successful import only writes to the command line; a dialog appears only when the
            // answer was empty, hatches failed or warnings came back.
            if (win.Answer.Count == 0 || drawn.FailedHatches > 0 || win.Answer.Warnings.Count > 0)
                Say(string.Join("\n", msg));
        }
        catch (Exception ex)
        {
            Log.Write("import " + id + " failed: " + ex);
            ErrorReport.Send("elvabex", "import " + id, ex.ToString());
            Say("הייבוא לא הצליח: " + ex.Message);
        }
    }

    /// <summary>
    /// All user messages go through this right-aligned, right-to-left information box.
    /// </summary>
    private static void Say(string text) =>
        Msg.Show(text, "ELVABEX", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information,
            System.Windows.MessageBoxResult.OK,
            System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
}
