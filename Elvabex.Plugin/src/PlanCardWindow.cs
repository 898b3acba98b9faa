/*
 * Shows one plan as a WPF dialog card, either from a card already fetched or by fetching it in a
 * background task once the window has loaded. Show fills the rows and links, then starts LoadDocs
 * and, in pick mode, LoadMirror; LoadDocs in turn starts LoadMamag with the pack URL it found. The
 * two waiting flags are shared between the loaders, and Ready enables the button only after both
 * have finished. A click either sets AddBlue and closes, or in pick mode runs Import, which fills
 * the public answer, catalog, image and note fields for the caller to read after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>Plan card: what the plan says about itself, then the documents to read. A plan without a
/// blue line is shown the same way, with nothing to draw.</summary>
sealed class PlanCardWindow : Window
{
    /// <summary>
    /// Set to true only by a click outside pick mode, just before the dialog closes.
    /// </summary>
    public bool AddBlue;
    /// <summary>
    /// Last card passed to Show; Import takes the plan number from it.
    /// </summary>
    public PlanCardInfo Info;

    /// <summary>
    /// Each panel is cleared before it is refilled, so calling Show again does not duplicate rows
    /// or links.
    /// </summary>
    readonly StackPanel rows = new(), docs = new(), links = new();
    /// <summary>
    /// Single status line; Say sets its text, visibility and colour.
    /// </summary>
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };

    /// <param name="known">The card if the plans list already fetched it, otherwise null and we fetch it.</param>
    public PlanCardWindow(string number, PlanCardInfo known, bool dark, bool canAdd, bool pickWhat = false)
    {
        Theme.Apply(this, "תוכנית " + (known?.Number ?? number) + " - ELVABEX", dark);
        Width = 440;
        // The height is capped at the work area minus 80, but never below 480: a 1040 work area
        // gives 960, and a 500 work area gives 480.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

        var root = new DockPanel();
        var head = Theme.TitleBar(this, "site");
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        add = new Button { Content = "הוסף קו כחול לשרטוט", Height = 40, IsEnabled = false };
        // Stored before Show can run at the end of the constructor, because Show reads it.
        this.pickWhat = pickWhat;
        var foot = new StackPanel { Margin = new Thickness(16, 16, 16, 16) };
        foot.Children.Add(status);
        // Without canAdd the button is still built and wired but never placed, so the card is
        // read-only.
        if (canAdd) foot.Children.Add(Theme.Styled(add, "Primary"));
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        var body = new StackPanel();
        body.Children.Add(Theme.Section("תוכנית", rows));
        if (pickWhat)
        {
            // LoadMirror inserts at the top of this panel and LoadMamag appends below, so their
            // order holds whichever finishes first.
            body.Children.Add(Theme.Section("מה לייבא", what));
            add.Content = "ייבא לשרטוט";
        }
        body.Children.Add(Theme.Section("מסמכים", docs));
        body.Children.Add(Theme.Section(null, links));
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // In pick mode the dialog closes only if Import succeeds; otherwise the click records the
        // choice and closes.
        add.Click += async (_, __) =>
        {
            if (pickWhat) { await Import(); return; }
            AddBlue = true;
            DialogResult = true;
        };

        // A known card is shown at once, with no fetch and no loading message.
        if (known != null) { Show(known); return; }
        Say("טוען את התוכנית…", false);
        Loaded += async (_, __) =>
        {
            string err = null;
            // The out error is read only after the await, once the background call has set it.
            var card = await Task.Run(() => PlanCards.Card(number, out err));
            // On failure the error is shown and every section stays empty.
            if (card == null) { Say(err, true); return; }
            Say("", false);
            Show(card);
        };
    }

    void Show(PlanCardInfo c)
    {
        Info = c;
        rows.Children.Clear();
        var title = new TextBlock { Text = c.Name ?? c.Number, FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        rows.Children.Add(title);
        foreach (var (label, value) in PlanCards.Rows(c))
            rows.Children.Add(Row(label, value));
        if (c.Description != null) rows.Children.Add(Theme.Note(c.Description));
        // This note appears only for drawable plans that DrawAtOnce rejects; the same test sets
        // the default tick in LoadMirror.
        if (!PlanCards.DrawAtOnce(c) && c.Drawable)
            rows.Children.Add(Theme.Note("תוכנית ארצית/מחוזית: הקו הכחול שלה ברוחב עשרות ק״מ. ההוספה פותחת את חלון התב״עות כדי לאשר."));

        links.Children.Clear();
        if (c.Url != null)
            links.Children.Add(Link("פתח את דף התוכנית", c.Url, true));
        else
            links.Children.Add(Theme.Note("אין קישור לדף התוכנית במבא״ת. חפשו את מספר התוכנית באתר מבא״ת."));

        // In pick mode the button stays off here until Ready sees both loaders done; IsDefault
        // lets Enter press it.
        add.IsEnabled = c.Drawable && !pickWhat;
        add.IsDefault = c.Drawable;

        // Non-drawable plans start no loaders, so in pick mode Ready never runs and the button
        // stays disabled.
        if (!c.Drawable)
        {
            docs.Children.Clear();
            docs.Children.Add(Theme.Note("לתוכנית הזאת אין קו כחול ואין מסמכים לשרטוט. המידע המלא בדף התוכנית."));
            return;
        }
        // Both loaders run side by side, and each updates its own panel when it finishes.
        if (pickWhat) _ = LoadMirror(c);
        _ = LoadDocs(c.Number);
    }

    // What to import: the plan layers of the site data, and the layers and photos of the plan's ממ״ג pack.
    public Answer MirrorAnswer;
    public Elvabex.Core.Answer MamagAnswer;
    public Catalog MirrorCat, MamagCat;
    public List<MamagImage> Images = [];
    public List<string> Notes = [];

    /// <summary>
    /// Kept from LoadMirror so Import can hand it out as MirrorCat.
    /// </summary>
    Catalog mirrorCatalog;
    /// <summary>
    /// Each loader clears its own flag. In pick mode the mamag flag is cleared only through
    /// LoadDocs, which starts LoadMamag.
    /// </summary>
    bool mamagWaiting = true, mirrorWaiting = true;

    async Task LoadMirror(PlanCardInfo c)
    {
        string err = null;
        var cat = await Task.Run(() => SiteData.Layers(out err));
        mirrorCatalog = cat;
        mirrorWaiting = false;
        // A null catalog and a missing "plans" layer both lead to the message path.
        var layer = mirrorCatalog?.Find("plans");
        if (layer == null)
        {
            what.Children.Insert(0, Theme.Note(err ?? "לא הצלחתי לקרוא את שכבות התוכנית."));
            Ready();
            return;
        }
        var list = new StackPanel();
        foreach (var sub in layer.Layers)
        {
            // Tag holds the sub-layer Id that Import collects.
            var row = new CheckBox { Content = sub.Name, IsChecked = PlanCards.DrawAtOnce(c), Tag = sub.Id };
            mirrorBoxes.Add(row);
            list.Children.Add(row);
        }
        // Both are inserted at index 0, list first, so the label ends up above the list.
        what.Children.Insert(0, list);
        what.Children.Insert(0, Theme.Styled(new TextBlock { Text = "שכבות התוכנית" }, "FieldLabel"));
        Ready();
    }

    readonly List<CheckBox> mirrorBoxes = [], mamagBoxes = [], imageBoxes = [];

    /// <summary>Downloads the plan's ממ״ג pack and lists its layers, photos and notes to pick from.</summary>
    async Task LoadMamag(string url)
    {
        what.Children.Add(Theme.Styled(new TextBlock { Text = "קבצי ממ״ג", Margin = new Thickness(0, 8, 0, 0) }, "FieldLabel"));
        var wait = Theme.Note("מוריד את קבצי הממ״ג…");
        what.Children.Add(wait);
        string err = null;
        // A null url skips the download and falls through to the no-files message.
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
            // Tag holds the layer object itself, passed to Mamag.ToAnswer on import; the label
            // shows its feature count.
            var row = new CheckBox { Content = layer.Name + " · " + layer.Features.Count, IsChecked = true, Tag = layer };
            mamagBoxes.Add(row);
            what.Children.Add(row);
        }
        foreach (var image in pack.Images)
        {
            // Size shown in MB to one decimal: 1,572,864 bytes / 1,048,576 gives "1.5 MB".
            var row = new CheckBox { Content = "תמונה " + image.File + " · " + (image.Bytes.Length / 1048576.0).ToString("0.0") + " MB",
                IsChecked = true, Tag = image };
            imageBoxes.Add(row);
            what.Children.Add(row);
        }
        foreach (var note in pack.Notes) what.Children.Add(Theme.Note(note));
        Ready();
    }

    /// <summary>
    /// Called at the end of each loader; only the later of the two calls enables the button.
    /// </summary>
    void Ready() { if (!mamagWaiting && !mirrorWaiting) add.IsEnabled = true; }

    readonly bool pickWhat;
    readonly StackPanel what = new();

    async Task Import()
    {
        // IsChecked is a bool?, so comparing it to true counts only ticked boxes.
        var layers = mirrorBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        var shp = mamagBoxes.Where(b => b.IsChecked == true).Select(b => (MamagLayer)b.Tag).ToList();
        Images = imageBoxes.Where(b => b.IsChecked == true).Select(b => (MamagImage)b.Tag).ToList();
        // With nothing ticked, the error is shown and the dialog stays open.
        if (layers.Count == 0 && shp.Count == 0 && Images.Count == 0)
        { Say("סמנו לפחות דבר אחד.", true); return; }

        if (layers.Count > 0)
        {
            // The button is disabled during the extract so it cannot be clicked a second time.
            add.IsEnabled = false;
            Say("מייבא…", false);
            string err = null;
            MirrorAnswer = await Task.Run(() => SiteData.Extract(new ExtractRequest
            {
                Layers = layers,
                PlanNumbers = [Info.Number],
                ApprovedOnly = false,
            }, out err, 75));
            // If the window was closed while the extract ran, stop without setting DialogResult.
            if (!IsVisible) return;
            add.IsEnabled = true;
            // A failed extract aborts only when nothing else was chosen; otherwise its error goes
            // into Notes and the import continues.
            if (MirrorAnswer == null) { if (shp.Count == 0 && Images.Count == 0) { Say(err, true); return; } Notes.Add(err); }
            MirrorCat = mirrorCatalog;
        }
        if (shp.Count > 0)
        {
            // The chosen layers are converted on the UI thread into an answer and its catalog.
            var (a, c) = Elvabex.Core.Mamag.ToAnswer(shp);
            MamagAnswer = a; MamagCat = c;
        }
        DialogResult = true;
    }

    async Task LoadDocs(string number)
    {
        docs.Children.Clear();
        docs.Children.Add(Theme.Note("מחפש את התקנון והתשריט… (עד חצי דקה)"));
        string err = null;
        var got = await Task.Run(() => PlanCards.Docs(number, out err));
        docs.Children.Clear();
        // Started before the null check, so in pick mode the mamag flag is always cleared; with no
        // result, LoadMamag gets a null url.
        if (pickWhat) _ = LoadMamag(got?.Mamag);
        if (got == null) { docs.Children.Add(Theme.Note(err)); return; }
        if (got.Takanon != null) docs.Children.Add(Link("פתח תקנון", got.Takanon, false));
        // Drawings are numbered only when there is more than one: one drawing gets the plain
        // label, while three get 1, 2 and 3.
        for (int i = 0; i < got.Tasrit.Count; i++)
            docs.Children.Add(Link(got.Tasrit.Count > 1 ? "פתח תשריט " + (i + 1) : "פתח תשריט", got.Tasrit[i], false));
        if (got.Mamag != null) docs.Children.Add(Link("הורד ממ״ג (קבצי התוכנית)", got.Mamag, false));
        // The note appears only when neither kind of document was found, and the result's own note
        // takes precedence.
        if (got.Takanon == null && got.Tasrit.Count == 0)
            docs.Children.Add(Theme.Note(got.Note ?? "לא נמצאו תקנון ותשריט לתוכנית הזאת."));
    }

    static FrameworkElement Row(string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var l = new TextBlock { Text = label };
        l.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
        // The "שטח" label is in this set but is excluded on the next check, so only the other
        // matches get the mono font.
        bool numeric = label == "מספר" || label.StartsWith("תאריך") || label == "עדכון אחרון" || label == "שטח";
        var v = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
        if (numeric && label != "שטח") v.FontFamily = Theme.Mono;
        Grid.SetColumn(v, 1);
        grid.Children.Add(l);
        grid.Children.Add(v);
        return grid;
    }

    Button Link(string text, string url, bool primary)
    {
        var b = new Button
        {
            Content = text,
            Height = 36,
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = url,
        };
        // Primary links keep the default content alignment, while the others align right.
        if (!primary)
        {
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right;
        }
        // The url is also shown as the tooltip, and clicking hands it to Browser.Open.
        b.Click += (_, __) => Browser.Open(url);
        return b;
    }

    readonly Button add;

    void Say(string text, bool error)
    {
        status.Text = text ?? "";
        // Null or empty text hides the line entirely; the flag picks the Error or Dim colour
        // resource.
        status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }
}
