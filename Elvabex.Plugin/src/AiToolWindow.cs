/*
 * A dialog that runs one AI tool on part of the drawing. The options it builds depend on the
 * tool's Id: "enhance", "restyle" or "schema", and any other tool gets only the area choice.
 * Prices are fetched on Loaded, and Run stays disabled until they arrive. Go takes a square (two
 * picked corners, or the centre square of the view), prints it to PNG through plot, and calls
 * AiImage.Trace, Enhance or Restyle on a worker thread. "schema" goes through GoSchema instead.
 * The result lands in Traced, Image or Schema and closes the dialog with DialogResult true. While
 * a request is out, the busy flag blocks a second run and refuses closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elvabex.Core;

namespace Elvabex.Plugin
{
    /// <summary>
    /// The AI tools, as one window: the chosen tool's options, its price from the server,
    /// and a Run button.
    /// </summary>
    internal sealed class AiToolWindow : Window
    {
        /// <summary>
        /// Its Id chooses the options built here, the price key and which AiImage call runs; Name
        /// and About fill the title and the first section.
        /// </summary>
        private readonly AiTool tool;
        /// <summary>
        /// Returns the visible view as a box, or null when it cannot be read; only the square at
        /// its centre, from AiImage.CentreSquare, is ever used.
        /// </summary>
        private readonly Func<double[]> viewBox;
        /// <summary>
        /// Lets the user pick two corners with this window as owner; a null result is reported as a
        /// cancelled pick.
        /// </summary>
        private readonly Func<Window, double[]> pickSquare;
        /// <summary>
        /// Prints a drawing square to PNG; a null Png comes with an Error text that is shown, or
        /// only logged for the schema tool.
        /// </summary>
        private readonly Func<double[], (byte[] Png, string Error)> plot;
        /// <summary>
        /// Used only by GoSchema when area is "pick"; a null Points means the pick did not give a
        /// ring, and its Error is shown.
        /// </summary>
        private readonly Func<Window, PolyPick> pickRing;
        /// <summary>
        /// The drawing's ITM offset; when set, the site is converted with Itm.ToItm before it is
        /// sent, and when null the schema options show a note that only the drawing and picture
        /// will be used.
        /// </summary>
        private readonly double[] offset;

        /// <summary>The result of whichever tool ran.</summary>
        public AiTraceResult Traced;
        /// <summary>
        /// Set by "enhance" and by "restyle"; "trace" sets Traced, and GoSchema sets Schema.
        /// </summary>
        public AiImageResult Image;
        public AiSchemaResult Schema;

        /// <summary>
        /// The scrolling options panel; Busy disables it while a request is out so the choices
        /// cannot change under it.
        /// </summary>
        private readonly StackPanel body = new StackPanel();             // whatever the chosen tool asks
        private readonly TextBlock cost = new TextBlock { FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };
        /// <summary>
        /// Enabled only after the prices load, and again after a failed request.
        /// </summary>
        private readonly Button run = new Button { Content = "הפעל", Height = 40, IsEnabled = false };
        /// <summary>
        /// Shared by "restyle" and "schema": for restyle an empty text is sent as it is, while
        /// GoSchema refuses an empty one.
        /// </summary>
        private readonly TextBox brief = new TextBox { Height = 80, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        /// <summary>
        /// Null until the Loaded handler gets them; ShowCost formats from this table.
        /// </summary>
        private Dictionary<string, int> prices;
        /// <summary>
        /// area is "view" or "pick" and is set to "pick" for the schema tool below; mode matters
        /// only to "enhance"; model starts at the first entry of AiImage.SchemaModels.
        /// </summary>
        private string area = "view", mode = "sharpen", model = AiImage.SchemaModels[0].Item1;
        /// <summary>
        /// The planning rule boxes by rule key, filled only for the schema tool; GoSchema reads
        /// them in this order.
        /// </summary>
        private readonly Dictionary<string, TextBox> rules = new Dictionary<string, TextBox>();
        /// <summary>
        /// closed stops a late result from setting DialogResult on a window that is already gone.
        /// </summary>
        private bool busy, closed;

        public AiToolWindow(bool dark, AiTool tool, Func<double[]> viewBox, Func<Window, double[]> pickSquare,
                            Func<double[], (byte[] Png, string Error)> plot,
                            Func<Window, PolyPick> pickRing = null, double[] offset = null)
        {
            this.tool = tool;
            this.pickRing = pickRing;
            this.offset = offset;
            this.viewBox = viewBox;
            this.pickSquare = pickSquare;
            this.plot = plot;
            Theme.Apply(this, tool.Name + " - ELVABEX", dark);
            // The scroll below is what keeps the Run button in reach when a longer tool's
            // options overflow the screen.
            MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

            // The docking order matters: title bar on top, footer with cost, status and Run at the
            // bottom, then the scroll viewer added last so it fills what is left and the footer
            // stays visible.
            var page = new DockPanel();
            var bar = Theme.TitleBar(this, "ai");
            DockPanel.SetDock(bar, Dock.Top);
            page.Children.Add(bar);

            var footer = new StackPanel { Margin = new Thickness(16) };
            // A resource reference, so the cost text follows the theme's "Text" brush when the
            // theme changes.
            cost.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            footer.Children.Add(cost);
            footer.Children.Add(status);
            footer.Children.Add(Theme.Styled(run, "Primary"));
            DockPanel.SetDock(footer, Dock.Bottom);
            page.Children.Add(footer);

            page.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = page;

            var what = new StackPanel();
            what.Children.Add(Wrap(Theme.Styled(new TextBlock { Text = tool.About }, "Label")));
            var source = Wrap(Theme.Note("המקור: מה שמוצג בשרטוט בתוך הריבוע (למשל תצ״א שצירפתם). תצ״א מהשרת של ELVABEX — בקרוב."));
            source.Margin = new Thickness(0, 8, 0, 0);
            what.Children.Add(source);
            body.Children.Add(Theme.Section(tool.Name, what));

            // The upscale and sharpen modes are priced apart, so choosing one redraws the cost.
            if (tool.Id == "enhance")
                body.Children.Add(Theme.Section("סוג", Radios("mode", new[] { ("sharpen", "חידוד (מהיר)"), ("upscale", "הגדלה ×2 (Magnific, איטי ויקר יותר)") },
                    "sharpen", v => { mode = v; ShowCost(); })));

            if (tool.Id == "restyle")
            {
                var world = new StackPanel();
                world.Children.Add(brief);
                var hint = Wrap(Theme.Note("ריק = שיפור הקריאות וההיררכיה, כמו ב-SITE. הגאומטריה לא זזה."));
                hint.Margin = new Thickness(0, 6, 0, 0);
                world.Children.Add(hint);
                body.Children.Add(Theme.Section("מה לשנות בעיצוב", world));
            }

            if (tool.Id == "schema")
            {
                var plan = new StackPanel();
                plan.Children.Add(brief);
                var example = Wrap(Theme.Note("למשל: ארבעה בנייני מגורים 24×14 בשורה, חניה ושצ״פ עם עצים. מה שמסומן הוא המגרש."));
                example.Margin = new Thickness(0, 6, 0, 0);
                plan.Children.Add(example);
                body.Children.Add(Theme.Section("מה לתכנן", plan));
                body.Children.Add(Theme.Section("מודל", Radios("model", AiImage.SchemaModels, model, v => { model = v; })));

                var rulesBox = new StackPanel();
                // Each rule gets a numeric box keyed by its rule name; an empty box stays out of
                // the request instead of being sent as zero.
                foreach (var r in new[] { ("setbackM", "קו בניין (מ׳)"), ("maxHeightM", "גובה מרבי (מ׳)"), ("coverage", "תכסית מרבית (%)"), ("units", "יחידות דיור") })
                {
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                    var box = new TextBox { Width = 80, Height = 32 };
                    DockPanel.SetDock(box, Dock.Left);
                    row.Children.Add(box);
                    row.Children.Add(Theme.Styled(new TextBlock { Text = r.Item2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }, "Label"));
                    rules[r.Item1] = box;
                    rulesBox.Children.Add(row);
                }
                rulesBox.Children.Add(Wrap(Theme.Note("לא חובה. ריק = לא ידוע, והמודל לא ימציא מספר. הטבלה בשרטוט מראה מה נשמר.")));
                body.Children.Add(Theme.Section("חוקי תכנון", rulesBox));

                // The site is a closed polyline picked by the user, or the square at the
                // centre of the view.
                area = "pick";
                // "pick" is checked to match the area just set; the model choice has no cost
                // handler since ShowCost prices the schema tool by its Id alone.
                body.Children.Add(Theme.Section("המגרש", Radios("area", new[] { ("pick", "קו מצולע סגור שאבחר…"), ("view", "הריבוע במרכז התצוגה") },
                    "pick", v => { area = v; })));
                if (offset == null)
                    body.Children.Add(Wrap(Theme.Note("לשרטוט אין מיקום ברשת ישראל: הסכמה תתוכנן לפי השרטוט והתמונה בלבד, בלי חלקות, מבנים ודרכים מהשרת.")));
            }
            else
                body.Children.Add(Theme.Section("ריבוע", Radios("area", new[] { ("view", "הריבוע במרכז התצוגה"), ("pick", "ריבוע שאבחר (שתי פינות)…") },
                    "view", v => { area = v; })));

            run.Click += async (s, e) => await Go();
            // Closing is cancelled while a request runs, so its result always has a window to come
            // back to.
            Closing += (s, e) => { if (busy) e.Cancel = true; };
            Closed += (s, e) => closed = true;

            // Prices are fetched once the window is loaded.
            Say("טוען מחיר…");
            // AiImage.Prices blocks, so it runs on a worker thread and hands its error out through
            // the captured err. On failure Run stays disabled, so no tool runs without a known
            // price.
            Loaded += async (s, e) =>
            {
                string err = null;
                prices = await Task.Run(() => AiImage.Prices(out err));
                if (prices == null) { Say(err, error: true); return; }
                ShowCost();
                Say(null);
                run.IsEnabled = true;
                // IsDefault lets Enter start the tool once prices are in.
                run.IsDefault = true;
            };
        }

        /// <summary>
        /// Returns the same block so it can wrap text inline while being added.
        /// </summary>
        private static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

        /// <param name="current">Which radio is checked; <paramref name="set"/> runs when one is chosen.</param>
        private static StackPanel Radios(string group, IEnumerable<(string Id, string Text)> items, string current, Action<string> set)
        {
            var stack = new StackPanel();
            foreach (var it in items)
            {
                var id = it.Id;
                var r = new RadioButton { Content = it.Text, GroupName = group, IsChecked = id == current };
                r.Checked += (s, e) => set(id);
                stack.Children.Add(r);
            }
            return stack;
        }

        /// <summary>
        /// "enhance" is priced by its mode and every other tool by its Id; for example, enhance
        /// with upscale asks CostText for "upscale".
        /// </summary>
        private void ShowCost() { cost.Text = AiImage.CostText(prices, tool.Id == "enhance" ? mode : tool.Id); }

        /// <summary>Prints the chosen square to an image and sends it to the chosen tool.</summary>
        private async Task Go()
        {
            // A second click while a request is out does nothing; "schema" has its own flow and
            // never reaches the square code below.
            if (busy) return;
            if (tool.Id == "schema") { await GoSchema(); return; }

            // A square picked by two corners, or the square at the centre of the view.
            double[] sq;
            // "pick" asks the user for two corners; otherwise the centre square of the view is
            // used.
            if (area == "pick")
                sq = pickSquare(this);
            else
            {
                var vis = viewBox();
                sq = vis == null ? null : AiImage.CentreSquare(vis);
            }
            // Null means the pick was cancelled or the view could not be read, and the message
            // says which.
            if (sq == null) { Say(area == "pick" ? "הבחירה בוטלה." : "לא הצלחתי לקרוא את האזור שעל המסך.", error: true); return; }

            Busy(true, "מדפיס את הריבוע לתמונה…");
            // The plot runs on the UI thread before any network work, so a failed print ends here
            // with Run enabled again.
            var plotted = plot(sq);
            var png = plotted.Png;
            if (png == null) { Busy(false, null); Say("ההדפסה לתמונה נכשלה: " + plotted.Error, error: true); return; }

            // The longer wait note appears only for enhance in upscale mode.
            Say("שולח ל-ELVABEX… (עד דקה או שתיים" + (mode == "upscale" && tool.Id == "enhance" ? ", בהגדלה עד שלוש" : "") + ")");
            string err = null;
            // The text is read on the UI thread, because the worker below must not touch the
            // TextBox.
            var text = brief.Text;
            // Any tool Id other than "trace" or "enhance" goes to Restyle.
            if (tool.Id == "trace") Traced = await Task.Run(() => AiImage.Trace(png, sq, out err));
            else if (tool.Id == "enhance") Image = await Task.Run(() => AiImage.Enhance(png, sq, mode, out err));
            else Image = await Task.Run(() => AiImage.Restyle(png, sq, text, out err));

            Busy(false, null);
            // Both results null means the call failed, and err holds the reason; otherwise the
            // dialog closes with success.
            if (Traced == null && Image == null) { Say(err, error: true); return; }
            if (!closed) DialogResult = true;
        }

        private async Task GoSchema()
        {
            // The brief is required here, and trimmed before the check and before it is sent.
            var text = brief.Text.Trim();
            if (text.Length == 0) { Say("כתבו מה לתכנן.", error: true); return; }

            var asked = new Dictionary<string, double?>();
            // Values parse in the invariant culture, so "12.5" is accepted, while "12,5", "0" or a
            // negative number stops the run with the offending text shown.
            foreach (var r in rules)
            {
                var t = r.Value.Text.Trim();
                if (t.Length == 0) continue;
                if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0)
                { Say("מספר לא תקין בחוקי התכנון: " + t, error: true); return; }
                asked[r.Key] = v;
            }

            // A picked closed polyline keeps its shape; a view becomes the square at its centre.
            List<double[]> site;
            // A picked ring keeps its vertices; the view's centre square becomes four corners
            // starting at (s[0], s[1]).
            if (area == "pick")
            {
                var pick = pickRing(this);
                if (pick.Points == null) { Say(pick.Error, error: true); return; }
                site = pick.Points;
            }
            else
            {
                var vis = viewBox();
                if (vis == null) { Say("לא הצלחתי לקרוא את האזור שעל המסך.", error: true); return; }
                var s = AiImage.CentreSquare(vis);
                site = new List<double[]>
                {
                    new[] { s[0], s[1] }, new[] { s[2], s[1] }, new[] { s[2], s[3] }, new[] { s[0], s[3] },
                };
            }

            Busy(true, "מדפיס את האזור לתמונה…");
            // The picture covers the square around the site's ring; if printing fails, the request
            // still goes out without it, and only the log records why.
            var plottedP = plot(AiImage.RingSquare(site));
            var png = plottedP.Png;
            // Without a picture the request still goes.
            if (png == null) Elvabex.Core.Log.Write("schema: plot failed, sent without a picture: " + plottedP.Error);

            // Points go in ITM only when the drawing has an offset, and the last argument tells
            // SchemaBody which kind they are. This local body shadows the options panel field,
            // which Busy still reaches.
            var siteItm = offset != null ? site.Select(p => Elvabex.Core.Itm.ToItm(p, offset)).ToList() : site;
            var body = AiImage.SchemaBody(siteItm, text, model, asked, png, offset != null);
            Say("המודל מתכנן… (כמה דקות: הוא בודק את האתר, מתכנן ומתקן)");
            string err = null;
            // Planning can take minutes, so the call runs on a worker thread and the window stays
            // responsive but busy.
            Schema = await Task.Run(() => AiImage.Schema(body, out err));

            Busy(false, null);
            if (Schema == null) { Say(err, error: true); return; }
            if (!closed) DialogResult = true;
        }

        /// <summary>Disables the options and the Run button while a request is out.</summary>
        private void Busy(bool on, string text)
        {
            // Busy(false, null) leaves the last status in place, so the caller's next Say replaces
            // it or the dialog closes over it.
            busy = on;
            run.IsEnabled = !on;
            body.IsEnabled = !on;
            if (on || (text != null && text.Length > 0)) Say(text);
        }

        private void Say(string text, bool error = false)
        {
            // A null or empty text collapses the status line; errors use the "Error" brush and
            // other messages use "Dim".
            status.Text = text ?? "";
            status.Visibility = text == null || text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
        }
    }
}
