/*
 * Shows one plan's card and, depending on how it was opened, either draws its boundary line or
 * imports chosen data. The plan's details come either from the caller or, if none were given, from
 * a background fetch once the window has loaded. Show fills the details and links, then starts the
 * document lookup and, in pick mode, the layer catalog. When the documents arrive, the image and
 * data-file pack is loaded too. Both background loads report to Ready, and only when both are done
 * does the import button turn on. The caller reads the public fields after the dialog closes with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin
{
    /// <summary>The plan card: what MAVAT says about one תוכנית.</summary>
    internal sealed class PlanCardWindow : Window
    {
        /// <summary>
        /// Section contents: plan details, document links, and the plan-page link. Show and
        /// LoadDocs clear and refill them.
        /// </summary>
        private readonly StackPanel rows = new StackPanel();
        private readonly StackPanel docs = new StackPanel();
        private readonly StackPanel links = new StackPanel();
        private readonly TextBlock status = new TextBlock {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12)
        };
        /// <summary>
        /// One button serves both modes. The constructor relabels it in pick mode, and the click
        /// handler branches on pickWhat.
        /// </summary>
        private readonly Button add = new Button { Content = "הוסף קו כחול לשרטוט", Height = 40, IsEnabled = false };
        private readonly bool pickWhat;
        private readonly StackPanel what = new StackPanel();
        /// <summary>
        /// Each box list keeps its item in Tag, and Import casts it back: a layer Id string here, a
        /// MamagLayer in mamagBoxes, a MamagImage in imageBoxes.
        /// </summary>
        private readonly List<CheckBox> mirrorBoxes = new List<CheckBox>();
        private readonly List<CheckBox> mamagBoxes = new List<CheckBox>();
        private readonly List<CheckBox> imageBoxes = new List<CheckBox>();
        /// <summary>
        /// Stays null until the layer catalog has loaded, and also when loading it fails.
        /// </summary>
        private Catalog mirrorCatalog;
        private bool mirrorWaiting = true;
        /// <summary>
        /// Set to false by LoadMamag once it finishes, whether it succeeds or fails. Until then
        /// Ready keeps the import button disabled.
        /// </summary>
        private bool mamagWaiting = true;

        /// <summary>
        /// Results for the caller. Import fills the answers, catalogs, Images and Notes, and
        /// AddBlue is set only by the non-pick click path.
        /// </summary>
        public bool AddBlue;                     // the user asked to draw this one
        public PlanCardInfo Info;
        public Answer MirrorAnswer;
        public Answer MamagAnswer;
        public Catalog MirrorCat;
        public Catalog MamagCat;
        public List<MamagImage> Images = new List<MamagImage>();
        public List<string> Notes = new List<string>();

        public PlanCardWindow(string number, PlanCardInfo known, bool dark, bool canAdd, bool pickWhat = false)
        {
            this.pickWhat = pickWhat;
            Theme.Apply(this, "תוכנית " + (known?.Number ?? number) + " - ELVABEX", dark);
            Width = 440;
            // Never below 480; otherwise 80 short of the work area. A 1040-pixel work area gives
            // 960, and a 500-pixel one gives 480.
            MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

            var top = new DockPanel();
            var bar = Theme.TitleBar(this, "site");
            DockPanel.SetDock(bar, Dock.Top);
            top.Children.Add(bar);

            var foot = new StackPanel { Margin = new Thickness(16, 16, 16, 16) };
            foot.Children.Add(status);
            // Without canAdd the button is never placed in the window, so neither closing path can
            // run.
            if (canAdd) foot.Children.Add(Theme.Styled(add, "Primary"));
            DockPanel.SetDock(foot, Dock.Bottom);
            top.Children.Add(foot);

            var body = new StackPanel();
            body.Children.Add(Theme.Section("תוכנית", rows));
            if (pickWhat)
            {
                body.Children.Add(Theme.Section("מה לייבא", what));
                add.Content = "ייבא לשרטוט";
            }
            body.Children.Add(Theme.Section("מסמכים", docs));
            body.Children.Add(Theme.Section(null, links));
            top.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = top;

            add.Click += async (s, e) =>
            {
                // In pick mode the dialog closes only from inside Import, after the selections
                // have been collected.
                if (pickWhat) { await Import(); return; }
                AddBlue = true;
                DialogResult = true;
            };

            if (known != null) Show(known);
            else
            {
                Say("טוען את התוכנית…", false);
                // The fetch waits for Loaded so the window, with its loading message, appears
                // before the slow call. The out error is captured by the lambda and read once the
                // task completes.
                Loaded += async (s, e) =>
                {
                    string err = null;
                    var c = await Task.Run(() => PlanCards.Card(number, out err));
                    if (c == null) { Say(err, true); return; }
                    Say("", false);
                    Show(c);
                };
            }
        }

        private void Show(PlanCardInfo c)
        {
            Info = c;
            rows.Children.Clear();
            rows.Children.Add(new TextBlock
            {
                Text = c.Name ?? c.Number, FontSize = 15, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });
            foreach (var r in PlanCards.Rows(c)) rows.Children.Add(Row(r.Item1, r.Item2));

            if (c.Description != null) rows.Children.Add(Theme.Note(c.Description));

            // Drawable plans that are not drawn at once get a warning that their line is tens of
            // kilometres wide. In pick mode the same test also leaves their layer boxes unchecked.
            if (!PlanCards.DrawAtOnce(c) && c.Drawable)
                rows.Children.Add(Theme.Note("תוכנית ארצית/מחוזית: הקו הכחול שלה ברוחב עשרות ק״מ. ההוספה פותחת את חלון התב״עות כדי לאשר."));

            links.Children.Clear();
            if (c.Url != null) links.Children.Add(Link("פתח את דף התוכנית", c.Url, true));
            else links.Children.Add(Theme.Note("אין קישור לדף התוכנית במבא״ת. חפשו את מספר התוכנית באתר מבא״ת."));

            // In pick mode the button starts disabled and is turned on only by Ready. IsDefault
            // lets Enter press it whenever the plan is drawable.
            add.IsEnabled = c.Drawable && !pickWhat;
            add.IsDefault = c.Drawable;
            // Plans with no line skip both document and layer loading. In pick mode the button
            // therefore stays disabled.
            if (!c.Drawable)
            {
                docs.Children.Clear();
                docs.Children.Add(Theme.Note("לתוכנית הזאת אין קו כחול ואין מסמכים לשרטוט. המידע המלא בדף התוכנית."));
                return;
            }
            // Neither load is awaited, so the catalog and document lookups run at the same time.
            if (pickWhat) LoadMirror(c);
            LoadDocs(c.Number);
        }

        private async Task LoadMirror(PlanCardInfo c)
        {
            string err = null;
            mirrorCatalog = await Task.Run(() => SiteData.Layers(out err));
            mirrorWaiting = false;
            var plans = mirrorCatalog?.Find("plans");
            if (plans == null)
            {
                // Inserting at index 0 keeps layer content above the data-file section, which
                // LoadMamag appends to the same panel.
                what.Children.Insert(0, Theme.Note(err ?? "לא הצלחתי לקרוא את שכבות התוכנית."));
                Ready();
                return;
            }
            var list = new StackPanel();
            foreach (var layer in plans.Layers)
            {
                var box = new CheckBox { Content = layer.Name, IsChecked = PlanCards.DrawAtOnce(c), Tag = layer.Id };
                mirrorBoxes.Add(box);
                list.Children.Add(box);
            }
            what.Children.Insert(0, list);
            // Inserted after the list, so the label ends up on top of it.
            what.Children.Insert(0, Theme.Styled(new TextBlock { Text = "שכבות התוכנית" }, "FieldLabel"));
            Ready();
        }

        /// <summary>
        /// Called from LoadDocs with the pack URL. A null URL skips the download and shows a
        /// no-files note instead.
        /// </summary>
        private async Task LoadMamag(string url)
        {
            what.Children.Add(Theme.Styled(new TextBlock { Text = "קבצי ממ״ג", Margin = new Thickness(0, 8, 0, 0) }, "FieldLabel"));
            var wait = Theme.Note("מוריד את קבצי הממ״ג…");
            what.Children.Add(wait);
            string err = null;
            var pack = url == null ? null : await Task.Run(() => Mamag.Load(url, out err));
            what.Children.Remove(wait);
            mamagWaiting = false;
            if (pack == null)
            {
                what.Children.Add(Theme.Note(url == null ? "לתוכנית הזאת אין קבצי ממ״ג." : err));
                Ready();
                return;
            }
            foreach (var layer in pack.Layers)
            {
                var box = new CheckBox { Content = layer.Name + " · " + layer.Features.Count, IsChecked = true, Tag = layer };
                mamagBoxes.Add(box);
                what.Children.Add(box);
            }
            foreach (var image in pack.Images)
            {
                var box = new CheckBox
                {
                    Content = "תמונה " + image.File + " · " + (image.Bytes.Length / 1048576.0).ToString("0.0") + " MB",
                    IsChecked = true, Tag = image
                };
                imageBoxes.Add(box);
                what.Children.Add(box);
            }
            foreach (var note in pack.Notes) what.Children.Add(Theme.Note(note));
            Ready();
        }

        private void Ready()
        {
            // Both background loads must be finished; either one may call this first.
            if (!mamagWaiting && !mirrorWaiting) add.IsEnabled = true;
        }

        private async Task Import()
        {
            // Only checked boxes count. A null IsChecked counts as unchecked.
            var layers = mirrorBoxes.Where(b => b.IsChecked.GetValueOrDefault()).Select(b => (string)b.Tag).ToList();
            var shp = mamagBoxes.Where(b => b.IsChecked.GetValueOrDefault()).Select(b => (MamagLayer)b.Tag).ToList();
            // Written straight to the public field, so the caller gets the chosen images even when
            // no layers are extracted.
            Images = imageBoxes.Where(b => b.IsChecked.GetValueOrDefault()).Select(b => (MamagImage)b.Tag).ToList();
            if (layers.Count == 0 && shp.Count == 0 && Images.Count == 0)
            {
                Say("סמנו לפחות דבר אחד.", true);
                return;
            }
            if (layers.Count > 0)
            {
                // Disabled during extraction so a second click cannot start another run.
                add.IsEnabled = false;
                Say("מייבא…", false);
                string err = null;
                // Copied to a local before the lambda, so the background task does not read Info.
                string number = Info.Number;
                MirrorAnswer = await Task.Run(() => SiteData.Extract(new ExtractRequest
                {
                    Layers = layers, PlanNumbers = new List<string> { number }, ApprovedOnly = false
                }, out err, 75));
                add.IsEnabled = true;
                if (MirrorAnswer == null)
                {
                    // A failed extraction closes nothing when it was the only selection: the error
                    // is shown and the user can try again. When other items were also chosen, the
                    // error goes to Notes and the import continues.
                    if (shp.Count == 0 && Images.Count == 0) { Say(err, true); return; }
                    Notes.Add(err);
                }
                // Set whenever layers were requested, even if MirrorAnswer is null.
                MirrorCat = mirrorCatalog;
            }
            if (shp.Count > 0)
            {
                // Runs on the calling thread. Item1 is the answer and Item2 its catalog.
                var converted = Mamag.ToAnswer(shp, false);
                MamagAnswer = converted.Item1;
                MamagCat = converted.Item2;
            }
            DialogResult = true;
        }

        private async Task LoadDocs(string number)
        {
            docs.Children.Clear();
            docs.Children.Add(Theme.Note("מחפש את התקנון והתשריט… (עד חצי דקה)"));
            string err = null;
            var d = await Task.Run(() => PlanCards.Docs(number, out err));
            docs.Children.Clear();
            // Called before the null check, so the data-file section always settles. A failed
            // lookup passes a null URL, which ends the wait in LoadMamag.
            if (pickWhat) LoadMamag(d?.Mamag);
            if (d == null) { docs.Children.Add(Theme.Note(err)); return; }
            if (d.Takanon != null) docs.Children.Add(Link("פתח תקנון", d.Takanon, false));
            for (int i = 0; i < d.Tasrit.Count; i++)
                docs.Children.Add(Link(d.Tasrit.Count > 1 ? "פתח תשריט " + (i + 1) : "פתח תשריט", d.Tasrit[i], false));
            if (d.Mamag != null) docs.Children.Add(Link("הורד ממ״ג (קבצי התוכנית)", d.Mamag, false));
            // Shown only when neither bylaws nor map was found, preferring the lookup's own note.
            if (d.Takanon == null && d.Tasrit.Count == 0)
                docs.Children.Add(Theme.Note(d.Note ?? "לא נמצאו תקנון ותשריט לתוכנית הזאת."));
        }

        private static FrameworkElement Row(string label, string value)
        {
            var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // A fixed 96-pixel label column, with the value taking the rest and wrapping.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var l = new TextBlock { Text = label };
            l.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
            var v = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
            // Number, date labels, and last update get the monospaced font. Area passes the outer
            // test but is excluded inside, so it keeps the default font.
            if (label == "מספר" || label.StartsWith("תאריך") || label == "עדכון אחרון" || label == "שטח")
            { if (label != "שטח") v.FontFamily = Theme.Mono; }
            Grid.SetColumn(v, 1);
            g.Children.Add(l); g.Children.Add(v);
            return g;
        }

        private Button Link(string text, string url, bool primary)
        {
            var b = new Button { Content = text, Height = 36, Margin = new Thickness(0, 6, 0, 0), ToolTip = url };
            // Document links align their text to the right, while the primary plan-page link keeps
            // default alignment.
            if (!primary) b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
            // The URL is captured per button and also shown as its tooltip.
            b.Click += (s, e) => Browser.Open(url);
            return b;
        }

        private void Say(string text, bool error)
        {
            status.Text = text ?? "";
            // Null or empty text hides the status line instead of leaving an empty gap. The colour
            // comes from the Error or Dim resource.
            status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
        }
    }
}
