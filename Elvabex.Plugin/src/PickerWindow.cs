/*
 * A WPF dialog for one catalogue source that gathers where to import (the view on screen, a closed
 * polyline, a picked point, an address or a block and parcel), which layers, contour options and a
 * palette, runs the request, and closes with DialogResult true. The constructor builds a fixed
 * frame. On Loaded it loads the catalogue on a worker thread and hands it to ShowCatalog, which
 * rebuilds every body section from the source's description. Resolve turns the place box into an
 * offset and runs first in both Search and Import; Search fills the plan list that Import turns
 * into plan numbers. The caller reads Answer, Colours, Palette, Fill, NewOffset and ZoomTo once
 * the dialog has closed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;
using WPF = System.Windows.Controls;

namespace Elvabex.Plugin;

/// <summary>The source picker: area, layers, contours and colours for one
/// source, and "Import to drawing" that closes with an Answer.</summary>
internal sealed partial class PickerWindow : Window
{
    /// <summary>
    /// Import rejects a request with more ticked layers than this before it resolves a place or
    /// calls the server.
    /// </summary>
    internal const int MaxLayers = 40;

    /// <summary>A place for the picker to start from: plan numbers, layers to
    /// tick, and whether to import at once.</summary>
    public sealed class Preset
    {
        /// <summary>
        /// When set, Import sends exactly these plan numbers instead of the ticked plan boxes or
        /// any area, and the view zooms to the answer's extent.
        /// </summary>
        public List<string> PlanNumbers = null;
        /// <summary>
        /// Auto imports as soon as the catalogue has loaded, but only when the offset is already
        /// known, the import button is enabled and at least one layer ends up ticked.
        /// </summary>
        public bool Auto;
        /// <summary>
        /// Layer ids compared with each layer box's Tag in ShowCatalog.
        /// </summary>
        public List<string> Layers = new List<string>();
    }

    private readonly string sourceId;
    /// <summary>
    /// Shift between drawing coordinates and ITM, passed to the Itm conversions. Null means the
    /// drawing has no anchor yet: ItmSection is shown and Resolve must fill it in. A zero pair
    /// means the drawing uses real ITM coordinates.
    /// </summary>
    private double[] offset;
    /// <summary>
    /// Host callback that shows a prompt and returns a drawing point, or null when the user
    /// cancels.
    /// </summary>
    private readonly System.Func<Window, string, double[]> pickPoint;
    /// <summary>
    /// Host callback for a closed polyline; a result whose Points is null means cancelled or
    /// failed, with Error saying why.
    /// </summary>
    private readonly System.Func<Window, PolyPick> pickPolygon;
    /// <summary>
    /// Host callback for the current screen extent in drawing coordinates, or null when it cannot
    /// be read.
    /// </summary>
    private readonly System.Func<double[]> viewBox;
    /// <summary>
    /// Only when true does ItmSection offer the second choice, aligning to a picked point.
    /// </summary>
    private readonly bool canAlign;
    private readonly bool dark;

    private readonly StackPanel body = new StackPanel();
    private readonly WPF.TextBlock status = new WPF.TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };
    private readonly WPF.Button import = new WPF.Button { Content = "ייבא לשרטוט", Height = 40, IsEnabled = false };
    private readonly List<WPF.CheckBox> layerBoxes = new List<WPF.CheckBox>();
    private readonly List<WPF.CheckBox> planBoxes = new List<WPF.CheckBox>();
    private readonly StackPanel planList = new StackPanel();
    /// <summary>
    /// The place, block and parcel boxes hold numbers and coordinates, so they are forced
    /// left-to-right inside a right-to-left window.
    /// </summary>
    private readonly WPF.TextBox place = Ltr(new WPF.TextBox());
    private readonly WPF.TextBox address = new WPF.TextBox();
    private readonly WPF.TextBox gush = Ltr(new WPF.TextBox());
    private readonly WPF.TextBox helka = Ltr(new WPF.TextBox());
    private readonly WPF.CheckBox fill = new WPF.CheckBox { Content = "מילוי", IsChecked = true };
    private readonly WPF.CheckBox approved = new WPF.CheckBox { Content = "רק תוכניות מאושרות", IsChecked = true };
    /// <summary>
    /// real is created only in ItmSection, which runs only while offset is null. Resolve reads it
    /// only in that state, because it returns early once offset is set.
    /// </summary>
    private WPF.RadioButton real, aci, light;
    /// <summary>
    /// Id of the checked area choice: view, polyline, point, address or gush. It also decides which
    /// choice is checked when the body is rebuilt.
    /// </summary>
    private string mode = "view";
    /// <summary>
    /// Contour spacing in metres. Import sends 0 instead when the source has no intervals.
    /// </summary>
    private int interval;
    /// <summary>
    /// True when colours by height is chosen; Import then runs a topo analysis instead of a plain
    /// extraction.
    /// </summary>
    private bool colours;

    /// <summary>The result of a colour import; null for every other import.</summary>
    public AnalysisResult Colours = null;

    public Answer Answer;
    public Catalog Catalog;
    /// <summary>
    /// Set only by Resolve, and cleared again when the place text changes.
    /// </summary>
    public double[] NewOffset;
    public double[] ZoomTo; // where to put the view: the imported extent
    public string Palette;
    public bool Fill = true;
    public Preset Pre;

    private Source source;
    /// <summary>
    /// realArea is the ITM box to import when placing in real coordinates. placePoint is the
    /// resolved place, which Search reuses as its search point.
    /// </summary>
    private double[] realArea, placePoint, searchPoint;
    /// <summary>
    /// Both stay 0 unless the last fresh search was by block and parcel.
    /// </summary>
    private int searchGush, searchHelka;
    /// <summary>
    /// searched lets the approved toggle re-run a search only after one has succeeded. busy blocks
    /// overlapping async work.
    /// </summary>
    private bool searched, busy;

    private const string RealNote = "בקואורדינטות האמיתיות מייבאים את החלקה, או 300 מטר סביב המקום, והתצוגה עוברת לשם.";
    internal const string NotLocal = " (אין עותק מקומי)";
    internal const string OneMetre = "קו כל מטר: מקור הגבהים ברזולוציה של כ-30 מטר, ולכן זו אינטרפולציה ולא מדידה.";
    internal const string NothingTicked = "לא סומנה אף תוכנית. כל התוכניות כאן כלל-עירוניות או ארציות — סמנו ידנית את מה שצריך.";

    /// <summary>Loads the catalogue.</summary>
    public delegate Catalog Loader(out string error);

    public PickerWindow(string sourceId, string title, bool dark, double[] offset, bool canAlign, string palette,
        System.Func<Window, string, double[]> pickPoint, System.Func<Window, PolyPick> pickPolygon,
        System.Func<double[]> viewBox, Loader load = null)
    {
        // Without a loader the window uses the server catalogue.
        load ??= SiteData.Layers;
        this.sourceId = sourceId;
        this.offset = offset;
        this.canAlign = canAlign;
        this.dark = dark;
        this.pickPoint = pickPoint;
        this.pickPolygon = pickPolygon;
        this.viewBox = viewBox;
        // Any palette other than dark or light falls back to aci.
        Palette = palette == "dark" || palette == "light" ? palette : "aci";
        Theme.Apply(this, title + " - ELVABEX", dark);
        // With a 1040 px work area the cap is 960. Below 560 px the 480 floor wins.
        MaxHeight = System.Math.Max(480, SystemParameters.WorkArea.Height - 80); // a laptop screen is not 1200 px

        var root = new DockPanel();
        var bar = Theme.TitleBar(this, "site");
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var footer = new StackPanel { Margin = new Thickness(16) };
        footer.Children.Add(status);
        footer.Children.Add(import.Styled("Primary"));
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        root.Children.Add(new WPF.ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        import.Click += async (_, __) => await Import();
        // Toggling "only approved" while results are on the screen re-runs the
        // search instead of leaving a stale list next to a different question.
        approved.Click += async (_, __) => { if (searched) await Search(fresh: false); };
        // Editing the place after a successful Resolve drops the computed offset and areas, so the
        // next search or import resolves the new text. A caller-supplied offset is kept, since
        // NewOffset is only ever set by Resolve, and Resolve only runs its body while offset is
        // null.
        place.TextChanged += (_, __) =>
        {
            if (NewOffset != null)
            {
                this.offset = NewOffset = null;
                realArea = placePoint = ZoomTo = null;
            }
        };
        Say("טוען…");

        // The load runs off the UI thread. err is filled through the closure and read after the
        // await.
        Loaded += async (_, __) =>
        {
            string err = null;
            var c = await Task.Run(() => load(out err));
            // ShowCatalog also copes with a null catalogue.
            ShowCatalog(c, err);
            // An automatic preset imports at once when something is ticked.
            if (Pre != null && Pre.Auto && this.offset != null && import.IsEnabled
                && layerBoxes.Any(b => b.IsChecked == true)) await Import();
        };
    }

    private static WPF.TextBox Ltr(WPF.TextBox t) { t.FlowDirection = FlowDirection.LeftToRight; return t; }

    /// <summary>
    /// Rebuilds the whole body from the catalogue entry for sourceId. It shows an error if the
    /// entry is missing, shows the coming-soon view if the source is not live, and otherwise builds
    /// the sections. The import button is enabled only when the source is also Ready; it starts
    /// disabled.
    /// </summary>
    internal void ShowCatalog(Catalog c, string error)
    {
        Catalog = c;
        body.Children.Clear();
        source = c?.Find(sourceId);
        if (source == null) { Say(error ?? "השרת של ELVABEX לא ענה כרגיל", true); return; }
        Say("");

        // A source that is not live gets only the coming-soon view, and no import.
        if (!source.Live) { Soon(); return; }

        // The ITM section appears only while the drawing has no known offset.
        if (offset == null) body.Children.Add(ItmSection());
        body.Children.Add(AreaSection());
        body.Children.Add(LayerSection());
        // Sources with no intervals get no contour section, and Import sends IntervalM 0 for them.
        if (source.Intervals.Count > 0) body.Children.Add(IntervalSection());
        body.Children.Add(ColourSection());

        // A preset ticks its layers, but only when the catalogue has any of
        // them at all.
        if (Pre != null && layerBoxes.Any(x => Pre.Layers.Contains((string)x.Tag)))
            foreach (var b in layerBoxes) b.IsChecked = b.IsEnabled && Pre.Layers.Contains((string)b.Tag);

        // The sections stay visible when the source is not ready, but the import button stays
        // disabled.
        if (!source.Ready) { Say(source.Error ?? "השרת של ELVABEX לא ענה כרגיל", true); return; }
        import.IsEnabled = true;
        import.IsDefault = true;
    }

    /// <summary>
    /// Shows the source's name with a coming-soon chip, its note, and a list of its items. Each
    /// item whose status is not "live" gets the chip too.
    /// </summary>
    private void Soon()
    {
        var s = new StackPanel();
        s.Children.Add(Heading(source.Name, soon: true));
        if (source.Note != null) s.Children.Add(Theme.Note(source.Note));
        body.Children.Add(Theme.Section(null, s));

        if (source.Items.Count > 0)
        {
            var list = new StackPanel();
            foreach (var it in source.Items)
            {
                var item = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                item.Children.Add(Heading(it.Name, it.Status != "live"));
                if (it.Note != null)
                {
                    var note = Theme.Note(it.Note);
                    note.Margin = new Thickness(0, 2, 0, 0);
                    item.Children.Add(note);
                }
                list.Children.Add(item);
            }
            body.Children.Add(Theme.Section("מקורות", list));
        }
        import.IsEnabled = false;
    }

    /// <summary>
    /// Picks the text direction from content: any character in the Hebrew block U+0590 to U+05FF
    /// makes the heading right-to-left. A Latin-only name stays left-to-right.
    /// </summary>
    private static UIElement Heading(string text, bool soon)
    {
        var head = new StackPanel { Orientation = WPF.Orientation.Horizontal };
        bool hebrew = text.Any(ch => ch >= '\u0590' && ch <= '\u05FF');
        head.Children.Add(new WPF.TextBlock
        {
            Text = text, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = hebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        });
        if (soon)
        {
            var chip = new WPF.TextBlock { Text = "בקרוב", FontSize = 11 };
            chip.SetResourceReference(WPF.TextBlock.ForegroundProperty, "Dim");
            head.Children.Add(new Border { Child = chip }.Styled("Chip"));
        }
        return head;
    }

    /// <summary>
    /// real starts checked. Without canAlign it is never added to the panel but stays checked, so
    /// Resolve always takes the real-coordinates branch.
    /// </summary>
    private Border ItmSection()
    {
        var s = new StackPanel();
        real = new WPF.RadioButton { Content = "הכנס בקואורדינטות האמיתיות", IsChecked = true }; real.GroupName = "itm";
        if (!canAlign)
        {
            s.Children.Add(Field("איפה לייבא? כתובת, גוש/חלקה (6216/45) או X,Y ברשת ישראל", place));
            s.Children.Add(Theme.Note(RealNote));
            return Theme.Section("מקום", s);
        }
        var intro = Theme.Note("לשרטוט הזה אין עוגן ברשת ישראל. איך למקם את מה שמייבאים?");
        intro.Margin = new Thickness(0, 0, 0, 12);
        s.Children.Add(intro);
        s.Children.Add(real);
        // The second choice has no field. Resolve treats "real not checked" as this choice.
        s.Children.Add(new WPF.RadioButton { Content = "יישר לנקודה שאבחר", GroupName = "itm" });
        s.Children.Add(Field("המקום: כתובת, גוש/חלקה (6216/45) או X,Y ברשת ישראל", place));
        s.Children.Add(Theme.Note(RealNote));
        s.Children.Add(Theme.Note("הזזה בלבד, בלי סיבוב. שרטוט מסובב מיישרים אחר כך עם ALIGN."));
        return Theme.Section("השרטוט לא ברשת ישראל (ITM)", s);
    }

    /// <summary>
    /// Every source offers the screen view and a closed polyline. Only the plans source adds point,
    /// address and block/parcel, which search for plans rather than an area.
    /// </summary>
    private Border AreaSection()
    {
        var s = new StackPanel();
        bool plans = sourceId == "plans";
        var options = new List<(string id, string label)>
        {
            ("view", "האזור שעל המסך"),
            ("polyline", "פוליליין סגור…")
        };
        // These three extra modes switch Import to sending plan numbers instead of an area.
        if (plans)
        {
            options.AddRange(new[] { ("point", "נקודה בשרטוט…"), ("address", "כתובת"), ("gush", "גוש וחלקה") });
        }
        var search = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        var addressRow = Field("כתובת", address);
        var gushRow = new Grid();
        gushRow.ColumnDefinitions.Add(new ColumnDefinition());
        gushRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        gushRow.ColumnDefinitions.Add(new ColumnDefinition());
        var gushBox = Field("גוש", gush);
        var helkaBox = Field("חלקה", helka);
        Grid.SetColumn(helkaBox, 2);
        gushRow.Children.Add(gushBox);
        gushRow.Children.Add(helkaBox);
        // Each Checked handler records its own id in mode. It shows the search panel only for the
        // three search modes, and within it only the matching address or block row.
        foreach (var (id, label) in options)
        {
            // Checking the choice that matches mode keeps the earlier selection when the body is
            // rebuilt.
            var r = new WPF.RadioButton { Content = label, GroupName = "area", IsChecked = id == mode };
            r.Checked += (_, __) => { mode = id; search.Visibility = id == "point" || id == "address" || id == "gush" ? Visibility.Visible : Visibility.Collapsed; addressRow.Visibility = id == "address" ? Visibility.Visible : Visibility.Collapsed; gushRow.Visibility = id == "gush" ? Visibility.Visible : Visibility.Collapsed; };
            s.Children.Add(r);
        }
        // For other sources the search panel stays empty, and the approved box is not shown.
        if (plans)
        {
            search.Children.Add(addressRow);
            search.Children.Add(gushRow);
            var find = new WPF.Button { Content = "חפש תוכניות", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 12) };
            // A fresh search discards the previous search point, block and parcel.
            find.Click += async (_, __) => await Search(fresh: true);
            search.Children.Add(find);
            search.Children.Add(planList);
            s.Children.Add(search);
            s.Children.Add(approved);
        }
        return Theme.Section("אזור", s);
    }

    /// <summary>
    /// layerBoxes is cleared so that boxes from an earlier build never count toward the chosen
    /// layers. Each box's Tag holds the layer id that Import and presets compare.
    /// </summary>
    private Border LayerSection()
    {
        var s = new StackPanel();
        layerBoxes.Clear();
        // A source whose layers carry groups gets the grouped list.
        if (source.Layers.Any(l => l.Group != null)) return GroupedSection();

        foreach (var l in source.Layers)
        {
            var b = new WPF.CheckBox { Content = l.Name, IsChecked = l.Default, Tag = l.Id };
            layerBoxes.Add(b);
            s.Children.Add(b);
        }
        LayerNotes(s);
        return Theme.Section("שכבות", s);
    }

    /// <summary>What follows either layer list: the buildings' fill box and a stale-data note.</summary>
    private void LayerNotes(StackPanel s)
    {
        // Only the buildings source offers the fill box; Import copies its state into Fill.
        if (sourceId == "buildings")
        {
            fill.Margin = new Thickness(24, 0, 0, 8);
            s.Children.Add(fill);
        }
        // The stale-data note needs both the Stale flag and a known date.
        if (source.Stale && source.DataDate != null) s.Children.Add(Theme.Note("הנתונים מתאריך " + source.DataDate + ". העדכון האחרון בשרת לא הצליח."));
    }

    /// <summary>
    /// Builds the lines-or-colours choice and the spacing choices; the spacing panel is hidden when
    /// colours is chosen.
    /// </summary>
    private Border IntervalSection()
    {
        // The default spacing is used only if it is in the list; otherwise the first entry.
        // Example: intervals 1, 5 and 10 with default 2 give 1, and the one-metre warning shows.
        interval = source.Intervals.Contains(source.IntervalDefault) ? source.IntervalDefault : source.Intervals[0];
        var panel = new StackPanel();
        var how = new StackPanel { Orientation = WPF.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var steps = new StackPanel();
        foreach (var (asColours, label) in new[] { (false, "קווים לפי מרווח"), (true, "צבעים לפי גובה") })
        {
            var r = new WPF.RadioButton { Content = label, GroupName = "contour_how", IsChecked = asColours == colours, Margin = new Thickness(0, 0, 16, 0) };
            r.Checked += (_, __) => { colours = asColours; steps.Visibility = asColours ? Visibility.Collapsed : Visibility.Visible; };
            how.Children.Add(r);
        }
        panel.Children.Add(new WPF.TextBlock { Text = "סוג הצגה" }.Styled("FieldLabel"));
        panel.Children.Add(how);
        panel.Children.Add(Theme.Note("צבעים לפי גובה: רצועות גובה מהנמוך לגבוה עם מקרא (בלוק אחד), עד 2,000 מטר לצלע."));
        panel.Children.Add(steps);

        var options = new StackPanel { Orientation = WPF.Orientation.Horizontal };
        var warn = Theme.Note(OneMetre);
        warn.SetResourceReference(WPF.TextBlock.ForegroundProperty, "Error");
        foreach (var m in source.Intervals)
        {
            var r = new WPF.RadioButton { Content = m + " מ׳", GroupName = "interval", IsChecked = m == interval, Margin = new Thickness(0, 0, 16, 0) };
            int step = m;
            // The warning shows only while the 1 m spacing is selected.
            r.Checked += (_, __) => { interval = step; warn.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed; };
            options.Children.Add(r);
        }
        steps.Children.Add(new WPF.TextBlock { Text = "מרווח בין קווים", Margin = new Thickness(0, 8, 0, 0) }.Styled("FieldLabel"));
        steps.Children.Add(options);
        // Sets the starting visibility to match the initial spacing, since no Checked handler has
        // run yet.
        warn.Visibility = interval == 1 ? Visibility.Visible : Visibility.Collapsed;
        steps.Children.Add(warn);
        if (source.Note != null) steps.Children.Add(Theme.Note(source.Note));
        steps.Children.Add(Theme.Note("כל קו חמישי הוא קו ראשי, עבה יותר ועם גובה כתוב. הגובה נשמר גם ב-Elevation של כל קו."));
        return Theme.Section("קווי גובה", panel);
    }

    /// <summary>
    /// Three equal-width segments. The dark one needs no field, because Import reads dark whenever
    /// neither aci nor light is checked.
    /// </summary>
    private Border ColourSection()
    {
        aci = new WPF.RadioButton { Content = "צבעי אוטוקאד", GroupName = "pal", IsChecked = Palette == "aci", Margin = new Thickness(0) }.Styled("Seg");
        light = new WPF.RadioButton { Content = "ELVABEX בהיר", GroupName = "pal", IsChecked = Palette == "light", Margin = new Thickness(0) }.Styled("Seg");
        var dk = new WPF.RadioButton { Content = "ELVABEX כהה", GroupName = "pal", IsChecked = Palette == "dark", Margin = new Thickness(0) }.Styled("Seg");
        var seg = new UniformGrid2();
        seg.Add(aci, light, dk);
        var s = new StackPanel();
        s.Children.Add(seg.Frame);
        s.Children.Add(Theme.Note("ההחלפה צובעת מחדש גם את שכבות ELVABEX שכבר בשרטוט."));
        return Theme.Section("צבעים", s);
    }

    /// <summary>
    /// A labelled text box with the shared field spacing.
    /// </summary>
    private static StackPanel Field(string label, WPF.TextBox box)
    {
        var p = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        p.Children.Add(new WPF.TextBlock { Text = label }.Styled("FieldLabel"));
        p.Children.Add(box);
        return p;
    }

    /// <summary>The place to import: typed coordinates are ITM, a name is found
    /// by searching, and otherwise the user picks it on the screen. Returns
    /// false when there is nothing yet — the error is already on the screen.</summary>
    private async Task<bool> Resolve()
    {
        // A known offset, whether passed in or set by an earlier Resolve, skips parsing and
        // picking.
        if (offset != null) return true;
        var parsed = Itm.ParsePlace(place.Text);
        // A parse error keeps the user in the place box.
        if (parsed.Error != null) { Say(parsed.Error, true); place.Focus(); return false; }

        var xy = parsed.Xy;
        double[] area = null;
        // Without typed coordinates the place is located on a worker thread, by address or by
        // block and parcel. The returned box becomes the import area.
        if (xy == null)
        {
            Busy(true, "מחפש את המקום…");
            string err = null;
            var found = await Task.Run(() => parsed.Address != null
                ? SiteData.Locate(parsed.Address, out err)
                : SiteData.Locate(parsed.Gush, parsed.Helka, out err));
            Busy(false);
            if (found == null) { Say(err, true); return false; }
            xy = found.Point;
            area = found.Bbox;
        }

        // Real coordinates: the offset is a zero pair, and the area is the located box or a box
        // from Itm.Around with 150 around the point.
        if (real.IsChecked == true)
        {
            offset = new double[2];
            realArea = area ?? Itm.Around(xy, 150);
            placePoint = xy;
        }
        else
        {
            // Align: the user picks the drawing point that matches the place, and the offset is
            // drawing minus ITM. Picking (1000, 2000) for place (180000, 660000) gives (-179000,
            // -658000).
            var p = pickPoint(this, "בחרו בשרטוט את הנקודה שמתאימה למקום: ");
            if (p == null) { Say("הבחירה בוטלה.", true); return false; }
            offset = new[] { p[0] - xy[0], p[1] - xy[1] };
        }
        // Exposed so the caller can keep the new offset.
        NewOffset = offset;
        return true;
    }

    /// <summary>The plans whose limits touch the place. "fresh" starts over
    /// from whatever is typed; the approved toggle re-runs without losing the
    /// place.</summary>
    private async Task Search(bool fresh)
    {
        // Resolve comes first so that offset exists before a picked point is converted to ITM.
        if (busy || !await Resolve()) return;
        if (fresh)
        {
            searchPoint = null;
            searchGush = searchHelka = 0;
            // A place already resolved from the place box wins over the chosen search mode.
            if (placePoint != null) searchPoint = placePoint;
            else if (mode == "point")
            {
                var p = pickPoint(this, "בחרו נקודה: כל התוכניות שחלות עליה יימצאו: ");
                if (p == null) { Say("הבחירה בוטלה.", true); return; }
                // The picked drawing point is converted to ITM with the current offset.
                searchPoint = Itm.ToItm(p, offset);
            }
            else if (mode == "address")
            {
                var a = address.Text.Trim();
                if (a.Length == 0) { Say("הקלידו כתובת.", true); return; }
                Busy(true, "מחפש את הכתובת…");
                string err = null;
                var found = await Task.Run(() => SiteData.Locate(a, out err));
                Busy(false);
                if (found == null) { Say(err, true); return; }
                searchPoint = found.Point;
            }
            else if (!int.TryParse(gush.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out searchGush)
                || !int.TryParse(helka.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out searchHelka))
            { Say("הקלידו מספר גוש ומספר חלקה.", true); return; }
        }

        Busy(true, "מחפש תוכניות…");
        string error = null;
        // The approved flag and search values are copied into locals before Task.Run, so the
        // worker reads a fixed snapshot.
        bool only = approved.IsChecked == true;
        double[] sp = searchPoint;
        int g = searchGush, h = searchHelka;
        var list = await Task.Run(() => SiteData.Plans(sp, g, h, only, out error));
        Busy(false);
        if (list == null) { Say(error, true); return; }
        // From here on, toggling approved re-runs the search with the kept values.
        searched = true;
        ShowPlans(list.Plans);
        // Server warnings take precedence over the nothing-found note. An empty string hides the
        // status line.
        Say(list.Warnings.Count > 0 ? string.Join("\n", list.Warnings) : list.Plans.Count == 0 ? "לא נמצאו כאן תוכניות." : "");
    }

    /// <summary>
    /// Rebuilds the plan list; each box's Tag is the plan number that Import sends.
    /// </summary>
    internal void ShowPlans(List<Plan> plans)
    {
        planList.Children.Clear();
        planBoxes.Clear();
        foreach (var p in plans)
        {
            var line = new StackPanel();
            line.Children.Add(new WPF.TextBlock { Text = p.Number + " · " + p.Status + " · " + p.Date, FontFamily = Theme.Mono, FontSize = 12 });
            // The note marks plans that touch only the parcel's edge, and large city-wide or
            // national/district plans.
            var name = Theme.Note(p.Name + (p.EdgeOnly ? " (נוגעת רק בשולי החלקה)" : "") + (p.Huge ? (p.National ? " (תוכנית ארצית/מחוזית — גדולה)" : " (תוכנית כלל-עירונית — גדולה)") : ""));
            name.Margin = new Thickness(0, 2, 0, 0);
            line.Children.Add(name);
            // A plan that only touches the edge, or covers a whole city or
            // country, is not ticked by default.
            var box = new WPF.CheckBox { Content = line, IsChecked = !p.EdgeOnly && !p.Huge, Tag = p.Number, Margin = new Thickness(0, 0, 0, 10) };
            planBoxes.Add(box);

            var card = new WPF.Button { Content = "כרטיס", Height = 32, Padding = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top, ToolTip = "כרטיס התוכנית: סטטוס, תקנון, תשריט, דף התוכנית" };
            string number = p.Number;
            // The card button captures its own plan number.
            card.Click += async (_, __) => await Card(number);

            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(card, Dock.Right);
            row.Children.Add(card);
            row.Children.Add(box);
            planList.Children.Add(row);
        }
    }

    /// <summary>A plan's card. Adding the plan from it ticks only that plan
    /// and the blue layer, and imports.</summary>
    private async Task Card(string number)
    {
        if (busy) return;
        var w = new PlanCardWindow(number, null, dark, true, false) { Owner = this };
        if (w.ShowDialog() != true || !w.AddBlue) return;
        foreach (var b in planBoxes) b.IsChecked = (string)b.Tag == number;
        foreach (var b in layerBoxes) b.IsChecked = (string)b.Tag == "plan_blue";
        await Import();
    }

    private async Task Import()
    {
        // The same guard as the button state, for calls that come from the preset, the card or the
        // default key.
        if (busy || source == null || !source.Live || !source.Ready) return;
        var chosen = layerBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        // Both count checks run before Resolve, so an invalid request never asks the user to pick
        // a point.
        if (chosen.Count == 0) { Say("בחרו לפחות שכבה אחת.", true); return; }
        if (chosen.Count > MaxLayers) { Say("עד " + MaxLayers + " שכבות בכל ייבוא.", true); return; }
        if (!await Resolve()) return;

        // The area fields are filled below, in order of precedence: preset plan numbers, then
        // ticked plans in the search modes, then the real-coordinates box, then a polyline, then
        // the screen view.
        var req = new ExtractRequest { Layers = chosen, ApprovedOnly = approved.IsChecked == true, IntervalM = source.Intervals.Count > 0 ? interval : 0 };
        if (Pre?.PlanNumbers != null)
        {
            req.PlanNumbers = Pre.PlanNumbers;
        }
        else if (mode == "point" || mode == "address" || mode == "gush")
        {
            req.PlanNumbers = planBoxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
            // With plans listed but none ticked the note explains that the defaults skip large
            // plans. With no list it asks for a search first.
            if (req.PlanNumbers.Count == 0)
            { Say(planBoxes.Count > 0 ? NothingTicked : "חפשו ובחרו לפחות תוכנית אחת.", true); return; }
        }
        else if (realArea != null) req.Bbox = realArea;
        else if (mode == "polyline")
        {
            var poly = pickPolygon(this);
            if (poly?.Points == null) { Say(poly?.Error ?? "הבחירה בוטלה.", true); return; }
            // Each polygon vertex is converted from drawing coordinates to ITM with the resolved
            // offset.
            req.Polygon = poly.Points.Select(p => Itm.ToItm(p, offset)).ToList();
        }
        else
        {
            var box = viewBox();
            if (box == null) { Say("לא הצלחתי לקרוא את האזור שעל המסך.", true); return; }
            // The screen box is converted to ITM the same way.
            req.Bbox = Itm.BoxToItm(box, offset);
        }

        // The extent being sent, for the size check below.
        var sent = req.Bbox ?? (req.Polygon != null ? Itm.BboxOf(req.Polygon) : null);

        // Stop before sending when the area is too large for a chosen layer.
        if (sent != null)
            foreach (var id in chosen)
            {
                // Each ticked layer is checked against its own MaxSide, and the first failing
                // layer's message stops the import.
                var l = source.Layers.First(x => x.Id == id);
                var msg = Itm.SideCheck(sent, l.MaxSide, l.Name);
                if (msg != null) { Say(msg, true); return; }
            }

        Busy(true, "מייבא…");
        import.Content = "מייבא…";
        string error = null;
        // The colour path runs only for contour sources with an area. Plan-number requests fall
        // through to the plain extraction.
        if (colours && source.Intervals.Count > 0 && (req.Bbox != null || req.Polygon != null))
        {
            Palette = aci.IsChecked == true ? "aci" : light.IsChecked == true ? "light" : "dark";
            // Only the dark palette asks for a dark analysis theme; aci and light both ask for
            // light.
            var ar = new AnalysisRequest { Kind = "topo", Theme = Palette == "dark" ? "dark" : "light", Bbox = req.Bbox, Polygon = req.Polygon };
            var result = await Task.Run(() => Analysis.Run(ar, out error));
            import.Content = "ייבא לשרטוט";
            Busy(false);
            if (result == null) { Say(error, true); return; }
            Colours = result;
            Answer = result.Answer;
            // The view moves only when placing in real coordinates, to the answer's box or else
            // the requested area.
            ZoomTo = realArea != null ? (result.Answer.Bbox ?? realArea) : null;
            DialogResult = true;
            return;
        }
        // Busy keeps the body and button disabled while the extraction runs on a worker thread.
        var answer = await Task.Run(() => SiteData.Extract(req, out error, 75));
        import.Content = "ייבא לשרטוט";
        Busy(false);
        if (answer == null) { Say(error, true); return; }
        Answer = answer;
        Palette = aci.IsChecked == true ? "aci" : light.IsChecked == true ? "light" : "dark";
        Fill = fill.IsChecked == true;
        // Preset plan-number imports also zoom to the answer's extent.
        ZoomTo = realArea != null ? (answer.Bbox ?? realArea) : (Pre?.PlanNumbers != null ? answer.Bbox : null);
        Log.Write("picker: " + sourceId + " " + answer.Count + " features in " + answer.Layers.Count + " layers");
        DialogResult = true;
    }

    /// <summary>
    /// Disables the body and the import button while on. When off, it re-enables the button only
    /// for a live, ready source. Turning off with no text leaves the status as it was, for the
    /// caller to replace.
    /// </summary>
    private void Busy(bool on, string text = "")
    {
        busy = on;
        import.IsEnabled = !on && source != null && source.Live && source.Ready;
        body.IsEnabled = !on;
        if (on || text.Length > 0) Say(text);
    }

    /// <summary>
    /// Null or empty text hides the line. The colour is bound as a resource reference, so it
    /// follows later theme changes.
    /// </summary>
    internal void Say(string text, bool error = false)
    {
        status.Text = text ?? "";
        status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        status.SetResourceReference(WPF.TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }

    /// <summary>Several choices share one width on one line, inside one
    /// framed border.</summary>
    private sealed class UniformGrid2
    {
        /// <summary>
        /// The border brush comes from the Line resource.
        /// </summary>
        public readonly Border Frame = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Height = 36 };
        private readonly Grid grid = new Grid();
        public UniformGrid2() { Frame.SetResourceReference(Border.BorderBrushProperty, "Line"); Frame.Child = grid; }
        /// <summary>
        /// Each item gets its own star column, so all items share the width equally. The column
        /// index is the current child count, which matches only while children are added through
        /// this method.
        /// </summary>
        public void Add(params UIElement[] items)
        {
            foreach (var c in items)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(c, grid.Children.Count);
                grid.Children.Add(c);
            }
        }
    }
}
