/*
 * Registers four AI commands, and all of them run through AiToolRun.Run. Run checks for sign-in
 * and model space and, for schema, works out a placement offset, then shows AiToolWindow as a
 * modal window. The window gathers the area, plots it to PNG through a delegate and sends it on a
 * background task. It sets one of Traced, Image or Schema and closes with DialogResult true. Run
 * then draws schema and trace answers with DrawImport, or saves and attaches an image as a raster,
 * and writes a summary to the command line. Any exception inside Run is logged, reported and shown
 * in a message box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
namespace Elvabex.Plugin {
    // The AI tools: trace, enhance, restyle and schema. Each asks for the area to process
    // (centre-view square or a picked one; for schema also a picked closed polyline), one
    // button and a status line. Image results are saved and attached as a raster; line
    // results and schemas draw as real editable objects.

    /// <summary>Each tool as its own command and ribbon button; the run waits for sign-in.</summary>
    public class AiToolCommands {
        /// <summary>
        /// All four commands share one flow; the id string selects the tool through AiImage.Tool.
        /// </summary>
        [CommandMethod("RTPTF", "RTPTF_AI_TRACE", CommandFlags.Modal)] public void Trace() { AiToolRun.Run("trace"); }
        [CommandMethod("RTPTF", "RTPTF_AI_ENHANCE", CommandFlags.Modal)] public void Enhance() { AiToolRun.Run("enhance"); }
        [CommandMethod("RTPTF", "RTPTF_AI_RESTYLE", CommandFlags.Modal)] public void Restyle() { AiToolRun.Run("restyle"); }
        [CommandMethod("RTPTF", "RTPTF_AI_SCHEMA", CommandFlags.Modal)] public void Schema() { AiToolRun.Run("schema"); }
    }

    static class AiToolRun {
        /// <summary>A row of tool buttons appended to the panel, broken after the second; a coming tool says so in its tip.</summary>
        public static void AddButtons(RibbonPanelSource src) {
            // All buttons share one RibbonRowPanel; the RibbonRowBreak added before index 2 moves
            // the third and later tools to a second line, so four tools make two rows of two.
            RibbonRowPanel row = new RibbonRowPanel();
            for (int i = 0; i < AiImage.Tools.Length; i++) {
                var t = AiImage.Tools[i];
                if (i == 2) row.Items.Add(new RibbonRowBreak());
                // A tool with Soon set gets a coming-soon tip instead of its paid description. The
                // underscore prefix sends the global command name and the trailing space completes
                // the typed input.
                RibbonButton b = new RibbonButton {
                    Text = t.Name, ShowText = true, ShowImage = false, Size = RibbonItemSize.Standard,
                    ToolTip = t.Name + ": " + (t.Soon == null ? t.About + " בתשלום בקיובים" : "בקרוב") + " (" + t.Command + ")",
                    CommandParameter = "_" + t.Command + " ", CommandHandler = new Ribbon.Handler()
                };
                row.Items.Add(b);
            }
            src.Items.Add(row);
        }

        /// <summary>One tool's whole flow. The modal window returns a schema or a line-art
        /// result to draw, or an image result to save and attach.</summary>
        public static void Run(string id) {
            // Looked up before the try so the catch can still use t.Command and t.Name.
            AiTool t = AiImage.Tool(id);
            Log.Write("cmd: " + t.Command);
            try {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // A missing document or a failed sign-in check ends the run without a message from
                // this method.
                if (doc == null) return;
                if (!PluginApp.SignedIn()) return;
                // Tools still marked Soon stop here, after sign-in, showing their Soon text.
                if (t.Soon != null) { Say(t.Name + " — בקרוב.\n\n" + t.Soon); return; }
                if (!Placement.InModel()) { Say("עברו למרחב המודל."); return; }
                Database db = doc.Database;
                Editor ed = doc.Editor;
                // Schema placement: the recorded offset, zero, or none, as Itm.Decide says from
                // the view centre; with none the window says so.
                double[] start = null;
                // Only schema gets a start offset; for other tools it stays null. The cursor is
                // the view box centre using x at indices 0 and 2 and y at 1 and 3. For example, a
                // view of 0,0,100,50 gives a cursor of 50,25.
                if (t.Id == "schema") {
                    double[] off = Placement.ReadOffset(db);
                    double[] view = Placement.ViewBox(ed);
                    double[] cursor = view == null ? null : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
                    var plan = Itm.Decide(off != null, Placement.Empty(db), cursor);
                    // Zero maps to {0,0}, UseRecord to the recorded offset, and any other plan to
                    // null, which the window treats as having no placement.
                    start = plan == Itm.Placement.Zero ? new double[] { 0, 0 } : plan == Itm.Placement.UseRecord ? off : null;
                }
                // The delegates close over ed and db, so the window reaches the drawing only
                // through them. The plot lambda turns PlotPng.Square's out error into the second
                // item of a tuple.
                AiToolWindow win = new AiToolWindow(PluginApp.Dark(), t, () => Placement.ViewBox(ed), w => PickSquare(ed, w),
                    sq => { string s; return (PlotPng.Square(db, sq, out s), s); }, w => Placement.PickPolyline(ed, w), start);
                // Anything but true, such as a cancel or close, ends the run with nothing drawn or
                // attached.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) != true) return;
                string msg;
                // Schema is checked first, then Traced, and otherwise Image is used, since the
                // window fills only one of them per run.
                if (win.Schema != null) {
                    AiSchemaResult r = win.Schema;
                    // Drawn at the placement offset, keeping the answer's own colours.
                    DrawImport.Result counts = DrawImport.Run(db, r.Answer, r.Catalog, new DrawImport.Options { Offset = start ?? new double[2], Palette = Placement.ReadPalette(db), KeepRgb = true });
                    msg = AiImage.DoneText(t, r.Cubes, r.Mock) + " " + counts.Count + " אובייקטים ב-" + r.Answer.Layers.Count + " שכבות וטבלת חוקים.";
                    if (r.Rationale.Length > 0) msg += " " + r.Rationale;
                    // Hatches that DrawImport could not create are counted and reported, not
                    // treated as a failure.
                    if (counts.FailedHatches > 0) msg += " " + counts.FailedHatches + " מילויים לא נוצרו (הפרטים ביומן).";
                    if (r.Answer.Warnings.Count > 0) msg += " הערות: " + string.Join(" · ", r.Answer.Warnings);
                }
                else if (win.Traced != null) {
                    // Unlike schema, no Offset or KeepRgb is set, so the Options defaults apply to
                    // traced lines.
                    DrawImport.Result counts = DrawImport.Run(db, win.Traced.Answer, win.Traced.Catalog, new DrawImport.Options { Palette = Placement.ReadPalette(db) });
                    msg = AiImage.DoneText(t, win.Traced.Cubes, win.Traced.Mock) + " " + counts.Count + " אובייקטים ב-" + win.Traced.Answer.Layers.Count + " שכבות.";
                    if (counts.FailedHatches > 0) msg += " " + counts.FailedHatches + " מילויים לא נוצרו (הפרטים ביומן).";
                }
                else {
                    AiImageResult r = win.Image;
                    // The drawing's name goes into the save only once the drawing has been saved
                    // under a name; unnamed drawings pass null.
                    string path = AiImage.Save(r, doc.IsNamedDrawing ? doc.Name : null, t.Id, DateTime.Now);
                    // The raster goes on the tool's layer at the result's Bbox; the final flag is
                    // true only for enhance.
                    RasterDb.Attach(db, path, r.Bbox, t.Layer, t.Id == "enhance");
                    msg = AiImage.DoneText(t, r.Cubes, r.Mock) + " התמונה: " + path;
                }
                Log.Write("ai tools: " + msg);
                ed.WriteMessage("\nELVABEX: " + msg + "\n");
            }
            catch (System.Exception e) {
                // The full exception goes to the log and the error report, while the user sees
                // only a short message; the command itself ends normally.
                Log.Write(t.Command + " failed: " + e);
                ErrorReport.Send("elvabex", t.Command, e.ToString());
                Say(t.Name + " נכשל (הפרטים ביומן).");
            }
        }

        /// <summary>Two corners picked in the drawing; AiImage.SquareFrom makes the square.</summary>
        static double[] PickSquare(Editor ed, Window w) {
            // StartUserInteraction hides the modal window during picking and brings it back when
            // disposed.
            using (ed.StartUserInteraction(w)) {
                var p1 = ed.GetPoint(new PromptPointOptions("\nפינה ראשונה של הריבוע: "));
                if (p1.Status != PromptStatus.OK) return null;
                // GetCorner rubber-bands a rectangle from the first point; cancelling either
                // prompt returns null.
                var p2 = ed.GetCorner(new PromptCornerOptions("\nהפינה הנגדית: ", p1.Value));
                if (p2.Status != PromptStatus.OK) return null;
                // Picked points are in the current UCS; TransformBy with
                // CurrentUserCoordinateSystem puts them in world coordinates, and Z is dropped.
                Point3d c1 = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem), c2 = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                return AiImage.SquareFrom(new[] { c1.X, c1.Y }, new[] { c2.X, c2.Y });
            }
        }

        /// <summary>
        /// Message boxes read right to left to suit the Hebrew text.
        /// </summary>
        static void Say(string text) { Msg.Show(text, "ELVABEX", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign); }
    }

    /// <summary>The AI tool window (Hebrew): price, the inputs this tool needs, one button,
    /// status. Dark when the drawing is.</summary>
    sealed class AiToolWindow : Window {
        readonly AiTool tool;
        /// <summary>
        /// Drawing access comes only through these delegates supplied by Run; offset is null when
        /// the schema has no placement.
        /// </summary>
        readonly Func<double[]> viewBox;
        readonly Func<Window, double[]> pickSquare;
        readonly Func<double[], (byte[], string)> plot;
        readonly Func<Window, PolyPick> pickRing;
        readonly double[] offset;
        public AiTraceResult Traced;     // when trace ran
        public AiImageResult Image;      // when enhance or restyle ran
        public AiSchemaResult Schema;    // when the planner tool ran
        readonly StackPanel body;
        readonly TextBlock cost, status;
        readonly Button run;
        readonly TextBox brief;
        /// <summary>
        /// Stays null until the Loaded handler fetches prices; the run button stays disabled until
        /// then.
        /// </summary>
        Dictionary<string, int> prices;
        /// <summary>
        /// Defaults are the view-centre area, sharpen mode and the first schema model; schema
        /// switches area to pick further down.
        /// </summary>
        string area = "view", mode = "sharpen", model = AiImage.SchemaModels[0].Item1;
        readonly Dictionary<string, TextBox> rules = new Dictionary<string, TextBox>();
        /// <summary>
        /// busy blocks re-entry and closing during a request; closed stops DialogResult being set
        /// on a window that has already closed, which WPF rejects.
        /// </summary>
        bool busy, closed;

        public AiToolWindow(bool dark, AiTool tool, Func<double[]> viewBox, Func<Window, double[]> pickSquare, Func<double[], (byte[], string)> plot, Func<Window, PolyPick> pickRing = null, double[] offset = null) {
            this.tool = tool; this.pickRing = pickRing; this.offset = offset; this.viewBox = viewBox; this.pickSquare = pickSquare; this.plot = plot;
            // The height cap is the work area minus 80 but at least 480; for example, a 1040 work
            // area gives 960.
            Theme.Apply(this, tool.Name + " - ELVABEX", dark); MaxHeight = Math.Max(480, System.Windows.SystemParameters.WorkArea.Height - 80);

            body = new StackPanel();
            cost = new TextBlock { FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };
            cost.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };
            run = new Button { Content = "הפעל", Height = 40, IsEnabled = false };
            brief = new TextBox { Height = 80, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // The title docks top and the cost, status and button dock bottom; the scrolling body
            // is added last so it fills the space in between.
            var root = new DockPanel();
            var title = Theme.TitleBar(this, "ai"); DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
            var bottom = new StackPanel { Margin = new Thickness(16) };
            bottom.Children.Add(cost); bottom.Children.Add(status); bottom.Children.Add(Theme.Styled(run, "Primary"));
            DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            var about = new StackPanel();
            about.Children.Add(Wrap(Theme.Styled(new TextBlock { Text = tool.About }, "Label")));
            var provenance = Wrap(Theme.Note("המקור: מה שמוצג בשרטוט בתוך הריבוע (למשל תצ״א שצירפתם). תצ״א מהשרת של ELVABEX — בקרוב."));
            provenance.Margin = new Thickness(0, 8, 0, 0); about.Children.Add(provenance);
            body.Children.Add(Theme.Section(tool.Name, about));
            if (tool.Id == "enhance")
                body.Children.Add(Theme.Section("סוג", Radios("mode", new[] { ("sharpen", "חידוד (מהיר)"), ("upscale", "הגדלה ×2 (Magnific, איטי ויקר יותר)") }, mode, v => { mode = v; ShowCost(); })));
            if (tool.Id == "restyle") {
                var panel = new StackPanel();
                panel.Children.Add(brief);
                var style = Wrap(Theme.Note("ריק = שיפור הקריאות וההיררכיה, כמו ב-SITE. הגאומטריה לא זזה."));
                style.Margin = new Thickness(0, 6, 0, 0); panel.Children.Add(style);
                body.Children.Add(Theme.Section("מה לשנות בעיצוב", panel));
            }
            if (tool.Id == "schema") {
                var panel = new StackPanel();
                panel.Children.Add(brief);
                var hint = Wrap(Theme.Note("למשל: ארבעה בנייני מגורים 24×14 בשורה, חניה ושצ״פ עם עצים. מה שמסומן הוא המגרש."));
                hint.Margin = new Thickness(0, 6, 0, 0); panel.Children.Add(hint);
                body.Children.Add(Theme.Section("מה לתכנן", panel));
                body.Children.Add(Theme.Section("מודל", Radios("model", AiImage.SchemaModels, model, v => model = v)));
                var rulesPanel = new StackPanel();
                // Each box is stored in rules under its key, such as setbackM; GoSchema reads them
                // back by these keys.
                foreach (var def in new[] { ("setbackM", "קו בניין (מ׳)"), ("maxHeightM", "גובה מרבי (מ׳)"), ("coverage", "תכסית מרבית (%)"), ("units", "יחידות דיור") }) {
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                    var box = new TextBox { Width = 80, Height = 32 }; DockPanel.SetDock(box, Dock.Left);
                    row.Children.Add(box);
                    row.Children.Add(Theme.Styled(new TextBlock { Text = def.Item2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }, "Label"));
                    rules[def.Item1] = box;
                    rulesPanel.Children.Add(row);
                }
                rulesPanel.Children.Add(Wrap(Theme.Note("לא חובה. ריק = לא ידוע, והמודל לא ימציא מספר. הטבלה בשרטוט מראה מה נשמר.")));
                body.Children.Add(Theme.Section("חוקי תכנון", rulesPanel));
                // Set before Radios builds the group, so the polyline option starts checked for
                // schema.
                area = "pick";
                body.Children.Add(Theme.Section("המגרש", Radios("area", new[] { ("pick", "קו מצולע סגור שאבחר…"), ("view", "הריבוע במרכז התצוגה") }, area, v => area = v)));
                if (offset == null) body.Children.Add(Wrap(Theme.Note("לשרטוט אין מיקום ברשת ישראל: הסכמה תתוכנן לפי השרטוט והתמונה בלבד, בלי חלקות, מבנים ודרכים מהשרת.")));
            } else {
                body.Children.Add(Theme.Section("ריבוע", Radios("area", new[] { ("view", "הריבוע במרכז התצוגה"), ("pick", "ריבוע שאבחר (שתי פינות)…") }, area, v => area = v)));
            }

            run.Click += async (s, e) => await Go();
            // While a request is in flight, closing is cancelled, so the window stays open until
            // the background call returns.
            Closing += (s, e) => { if (busy) e.Cancel = true; };
            Closed += (s, e) => closed = true;

            Say("טוען מחיר…", false);
            // Prices are fetched off the UI thread. On failure, the error stays in the status and
            // the button stays disabled. On success, the cost shows and the button is enabled and
            // made the Enter default.
            Loaded += async (s, e) => {
                string err = null;
                prices = await System.Threading.Tasks.Task.Run(() => AiImage.Prices(out err));
                if (prices == null) { Say(err, true); return; }
                ShowCost(); Say("", false); run.IsEnabled = true; run.IsDefault = true;
            };
        }

        static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

        /// <summary>
        /// IsChecked is set before the Checked handler is attached, so building the group does not
        /// call set for the starting choice.
        /// </summary>
        static StackPanel Radios(string group, (string Id, string Text)[] items, string current, Action<string> set) {
            var panel = new StackPanel();
            foreach (var item in items) {
                string id = item.Id;
                var radio = new RadioButton { Content = item.Text, GroupName = group, IsChecked = id == current };
                radio.Checked += (s, e) => set(id);
                panel.Children.Add(radio);
            }
            return panel;
        }

        /// <summary>
        /// Enhance is priced by its mode, sharpen or upscale; other tools are priced by their id.
        /// </summary>
        void ShowCost() { cost.Text = AiImage.CostText(prices, tool.Id == "enhance" ? mode : tool.Id); }

        /// <summary>
        /// The steps run in order: area, plot on the UI thread, a background request, then close. A
        /// missing area or failed plot stops before anything is sent.
        /// </summary>
        async System.Threading.Tasks.Task Go() {
            if (busy) return;
            if (tool.Id == "schema") { await GoSchema(); return; }
            double[] sq;
            if (area == "pick") sq = pickSquare(this);
            else { var vb = viewBox(); sq = vb == null ? null : AiImage.CentreSquare(vb); }
            if (sq == null) { Say(area == "pick" ? "הבחירה בוטלה." : "לא הצלחתי לקרוא את האזור שעל המסך.", true); return; }

            Busy(true, "מדפיס את הריבוע לתמונה…");
            var plotted = plot(sq);
            byte[] png = plotted.Item1; string perr = plotted.Item2;
            if (png == null) { Busy(false, ""); Say("ההדפסה לתמונה נכשלה: " + perr, true); return; }
            Say("שולח ל-ELVABEX… (עד דקה או שתיים" + (mode == "upscale" && tool.Id == "enhance" ? ", בהגדלה עד שלוש" : "") + ")", false);
            // The brief is read on the UI thread because the TextBox cannot be touched from the
            // background task.
            string err = null, brief = this.brief.Text;
            if (tool.Id == "trace") Traced = await System.Threading.Tasks.Task.Run(() => AiImage.Trace(png, sq, out err));
            else if (tool.Id == "enhance") Image = await System.Threading.Tasks.Task.Run(() => AiImage.Enhance(png, sq, mode, out err));
            else Image = await System.Threading.Tasks.Task.Run(() => AiImage.Restyle(png, sq, brief, out err));
            Busy(false, "");
            // err is filled by the out parameter inside the background lambda and read after the
            // await.
            if (Traced == null && Image == null) { Say(err, true); return; }
            if (!closed) DialogResult = true;
        }

        async System.Threading.Tasks.Task GoSchema() {
            // An empty or whitespace-only brief stops the run before anything is picked or sent.
            string brief = this.brief.Text.Trim();
            if (brief.Length == 0) { Say("כתבו מה לתכנן.", true); return; }
            var rules = new Dictionary<string, double?>();
            foreach (var kv in this.rules) {
                string text = kv.Value.Text.Trim();
                if (text.Length == 0) continue;
                double v;
                // Parsing uses the invariant culture, so "12.5" gives 12.5. A value of zero or
                // below, or text that does not parse, stops the whole run. Empty boxes are left
                // out of the dictionary rather than sent as zero.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0) { Say("מספר לא תקין בחוקי התכנון: " + text, true); return; }
                rules[kv.Key] = v;
            }
            List<double[]> ring;
            if (area == "pick") {
                var picked = pickRing(this);
                if (picked.Points == null) { Say(picked.Error, true); return; }
                ring = picked.Points;
            } else {
                var vb = viewBox();
                if (vb == null) { Say("לא הצלחתי לקרוא את האזור שעל המסך.", true); return; }
                var sq = AiImage.CentreSquare(vb);
                // The view-centre square becomes a four-corner ring in the order min/min, max/min,
                // max/max, min/max. For example, a square of 0,0,10,10 gives 0,0 10,0 10,10 0,10.
                ring = new List<double[]> { new[] { sq[0], sq[1] }, new[] { sq[2], sq[1] }, new[] { sq[2], sq[3] }, new[] { sq[0], sq[3] } };
            }
            Busy(true, "מדפיס את האזור לתמונה…");
            // The plotted picture covers the square that AiImage.RingSquare derives from the ring,
            // not the ring itself.
            var shown = plot(AiImage.RingSquare(ring));
            byte[] png = shown.Item1; string perr = shown.Item2;
            // A line drawing is the content itself: the AI still plans without the picture.
            if (png == null) Log.Write("schema: plot failed, sent without a picture: " + perr);
            // With an offset, each point goes through Itm.ToItm; without one, the drawing
            // coordinates are sent unchanged, and the last SchemaBody argument records which case
            // applies.
            var site = offset == null ? ring : ring.Select(p => Itm.ToItm(p, offset)).ToList();
            var body = AiImage.SchemaBody(site, brief, model, rules, png, offset != null);
            Say("המודל מתכנן… (כמה דקות: הוא בודק את האתר, מתכנן ומתקן)", false);
            string err = null;
            Schema = await System.Threading.Tasks.Task.Run(() => AiImage.Schema(body, out err));
            Busy(false, "");
            if (Schema == null) { Say(err, true); return; }
            if (!closed) DialogResult = true;
        }

        /// <summary>
        /// Busy(false, "") leaves the last status text in place until a following Say replaces it.
        /// </summary>
        void Busy(bool on, string text) { busy = on; run.IsEnabled = !on; body.IsEnabled = !on; if (on || text.Length > 0) Say(text, false); }
        void Say(string text, bool error) {
            // A null or empty text collapses the status line; the error flag switches its colour
            // between the Error and Dim resources.
            status.Text = text ?? ""; status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
        }
    }
}
