using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;

namespace Elvabex.Plugin;

/// <summary>
/// One dialog for everything the ELVABEX analyses endpoint offers: the list of kinds the
/// server currently serves (an unknown kind is a grey "soon" item, not an error), each
/// kind's settings, and the area to analyse: the current view, a picked polygon, or, for
/// the sun's shadow fan, the drawing's own building polyline. The work happens here, off
/// the UI thread, so the map keeps panning while the server computes; the result is
/// handed back for the caller to draw.
/// </summary>
sealed class AnalysisWindow : Window
{
    readonly double[] offset;
    readonly string theme;
    readonly Func<Window, PolyPick?> pickPolygon;
    readonly Func<double[]?> viewBox;
    readonly Func<Window, string, double[]?> pickPoint;
    readonly Func<Window, BuildingPick?> pickBuildings;
    /// <summary>The drawn marker set on completion.</summary>
    public AnalysisResult? Result;
    /// <summary>The verb that brought the dialog up, to open on that kind.</summary>
    public string? Start;
    /// <summary>True when the user chose "add heights" instead (the base's verb).</summary>
    public bool AddHeights;
    /// <summary>True when the sun analysis takes its buildings from OpenStreetMap, so the
    /// caller also draws their roofs as a 3D layer.</summary>
    public bool OsmRoofs;
    /// <summary>The default building height (meters), given when the user chose "add heights".</summary>
    public double DefaultHeight = 9;
    /// <summary>A short line from the last run about the drawing's buildings (how many had a
    /// height block), shown in the map's footer.</summary>
    public string? BuildingsNote;

    /// <summary>The scrolling body with the sections. Disabled while working.</summary>
    readonly StackPanel body = new() { };
    readonly StackPanel kinds = new();
    readonly StackPanel settings = new();
    readonly StackPanel areaPanel = new();
    readonly ComboBox presets = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBox eye = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0), FlowDirection = FlowDirection.LeftToRight, Text = "1.6" };
    readonly ComboBox radius = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
    readonly List<CheckBox> days = Analysis.Days.Select((d, i) => new CheckBox
    {
        Content = d.Label, Tag = d.Id, IsChecked = i == 0, Margin = new Thickness(0, 4, 0, 0),
    }).ToList();
    readonly TextBox defaultH = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0), FlowDirection = FlowDirection.LeftToRight, Text = "9" };
    readonly Button addHeights = new() { Content = "הוסף בלוק גובה", Height = 36, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>What the settings use for the heights: the drawing's own polygons, the
    /// server's OpenStreetMap ("osm", for the sun), or no buildings ("none", for the viewshed).</summary>
    string buildingsFrom = "drawing";
    readonly TextBox minutes = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0), FlowDirection = FlowDirection.LeftToRight, Text = "5, 10, 15" };
    readonly ComboBox target = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
    readonly CheckBox byFoot = new() { Content = "הליכה", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    readonly CheckBox byCar = new() { Content = "רכב", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12),
    };
    readonly Button add = new() { Content = "הוסף לשרטוט", Height = 40, IsEnabled = false, };

    AnalysisCatalog? cat;
    string? kind;
    string area = "view";
    bool busy;

    public AnalysisWindow(bool dark, double[] offset, string theme,
        Func<Window, PolyPick?> pickPolygon, Func<double[]?> viewBox,
        Func<Window, string, double[]?> pickPoint,
        Func<Window, BuildingPick?> pickBuildings)
    {
        this.offset = offset;
        this.theme = theme;
        this.pickPolygon = pickPolygon;
        this.viewBox = viewBox;
        this.pickPoint = pickPoint;
        this.pickBuildings = pickBuildings;
        Theme.Apply(this, "ניתוח - ELVABEX", dark);
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

        var root = new DockPanel();
        var title = Theme.TitleBar(this, "site");
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var footer = new StackPanel { Margin = new Thickness(16) };
        footer.Children.Add(status);
        footer.Children.Add(Theme.Styled(add, "Primary"));
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        body.Children.Add(Theme.Section("ניתוח", kinds));
        body.Children.Add(Theme.Section("הגדרות", settings));
        body.Children.Add(Theme.Section("אזור", areaPanel));
        radius.ItemsSource = new[] { 250, 500, 1000, 2000 };
        radius.SelectedItem = 1000;
        add.Click += async (_, _) => await Add();
        addHeights.Click += (_, _) =>
        {
            var h = Analysis.Height(defaultH.Text);
            if (h == null) { Say("גובה ברירת המחדל: מספר בין 0 ל-300 מטר (למשל 9).", true); return; }
            DefaultHeight = h.Value;
            AddHeights = true;
            DialogResult = true;
        };

        Say("טוען את הניתוחים…");
        Loaded += async (_, _) =>
        {
            string? err = null;
            cat = await Task.Run(() => Analysis.Kinds(out err));
            if (cat == null) { Say(err!, error: true); return; }
            presets.ItemsSource = cat.SlopePresets;
            presets.SelectedIndex = 0;
            target.ItemsSource = cat.Targets;
            target.SelectedItem = cat.Targets.FirstOrDefault(t => t.Id == "poi_edu_school")
                                  ?? cat.Targets.FirstOrDefault();
            foreach (var k in cat.Kinds.Where(k => !Analysis.Hidden.Contains(k.Id)))
            {
                var b = new RadioButton
                {
                    Content = k.Name, GroupName = "kind", IsEnabled = k.Available,
                    Margin = new Thickness(0, 2, 0, 2), Tag = k.Id,
                };
                var id = k.Id;
                b.Checked += (_, _) => Pick(id);
                kinds.Children.Add(b);
                if (!k.Available)
                {
                    var note = Theme.Note("בקרוב: " + (k.Error ?? "הנתונים עוד לא בשרת של ELVABEX."));
                    note.TextWrapping = TextWrapping.Wrap;
                    note.Margin = new Thickness(24, 0, 0, 4);
                    kinds.Children.Add(note);
                }
            }
            var first = kinds.Children.OfType<RadioButton>().Where(b => b.IsEnabled).ToList();
            var pick = first.FirstOrDefault(b => (string?)b.Tag == Start) ?? first.FirstOrDefault();
            if (pick == null) { Say("אף ניתוח לא זמין כרגע בשרת של ELVABEX.", error: true); return; }
            pick.IsChecked = true;
            add.IsEnabled = true;
            add.IsDefault = true;
            Say("");
        };
    }

    /// <summary>The chosen kind's verb, when this dialog closed with a result.</summary>
    public string? Kind => kind;

    /// <summary>The walk's center is the first pick, then a few neighbours after it.</summary>
    const int MaxWalkPoints = 10;

    /// <summary>The most building outlines one layer may send.</summary>
    const int MaxBuildings = 500;

    static TextBlock Label(string text, bool gap = true) =>
        Theme.Styled(new TextBlock { Text = text, Margin = new Thickness(0, gap ? 8 : 0, 0, 0) }, "FieldLabel");

    static TextBlock Wrap(string text)
    {
        var t = Theme.Note(text);
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 8, 0, 0);
        return t;
    }

    /// <summary>Where a point-of-interest analysis gets its buildings from: the drawing's
    /// building polyline, or the caller's other choice ("osm" for the sun, "none" for the
    /// viewshed).</summary>
    void BuildingsSection((string Id, string Name) other)
    {
        buildingsFrom = "drawing";
        settings.Children.Add(Label("מבנים"));
        foreach (var (Id, Name) in new[] { ("drawing", "מהשרטוט: שכבה של פוליליינים סגורים"), other })
        {
            var b = new RadioButton
            {
                Content = Name, GroupName = "buildings",
                IsChecked = Id == buildingsFrom, Margin = new Thickness(0, 4, 0, 0),
            };
            var id = Id;
            b.Checked += (_, _) => buildingsFrom = id;
            settings.Children.Add(b);
        }
        settings.Children.Add(Label("גובה מבנה בלי בלוק גובה (מ׳)"));
        settings.Children.Add(defaultH);
        settings.Children.Add(Wrap(
            "הגובה של כל מבנה: בלוק \"ELVABEX-גובה מבנה\" (תכונה HEIGHT, במטרים) בתוך קו המתאר " +
            "שלו. מבנה בלי בלוק מקבל את הגובה שלמעלה."));
        settings.Children.Add(addHeights);
    }

    void Pick(string id)
    {
        kind = id;
        settings.Children.Clear();
        areaPanel.Children.Clear();

        switch (id)
        {
            case "slope":
                settings.Children.Add(Label("מחלקות שיפוע", gap: false));
                settings.Children.Add(presets);
                settings.Children.Add(Wrap("ממודל הגבהים המקומי (Copernicus, " +
                    "תא של 30 מ׳, כולל גגות ועצים). לא מדידה."));
                break;
            case "route":
                settings.Children.Add(Label("אל הנקודה הקרובה מסוג", gap: false));
                settings.Children.Add(target);
                settings.Children.Add(byFoot);
                settings.Children.Add(byCar);
                settings.Children.Add(Wrap("היעד הקרוב בקו אווירי (עד 2.5 ק״מ), המסלול ברחובות עם מרחק " +
                                           "וזמן. המסלולים מ-OSRM (שירות חינמי של OpenStreetMap)."));
                break;
            case "wind":
                settings.Children.Add(Wrap("שושנת רוחות שנתית של נקודת הרשת הקרובה (NASA POWER, ממוצע 10 שנים), " +
                                           "במרכז האזור (בלוק)."));
                break;
            case "walk":
                settings.Children.Add(Label("דקות הליכה (עד 5, למשל 5, 10, 15)", gap: false));
                settings.Children.Add(minutes);
                settings.Children.Add(Wrap("טבעת לכל משך הליכה סביב כל נקודה שתבחרו (ברחובות כשיש שירות מסלולים, " +
                                           "אחרת בקו אווירי ב-4.8 קמ״ש), עם מקרא."));
                break;
            case "topo":
                settings.Children.Add(Wrap("רצועות גובה מהנמוך לגבוה ממודל הגבהים המקומי (בלי גגות ועצים), עם מקרא. " +
                                           "לא מדידה. אותו דבר ב\"קווי גובה\" ← \"צבעים לפי גובה\"."));
                break;
            case "sun":
                settings.Children.Add(Label("ימים", gap: false));
                foreach (var d in days) settings.Children.Add(d);
                settings.Children.Add(Wrap("מניפת צל: בכמה שעות ביום (מזריחה עד שקיעה) כל נקודה בקרקע בצל " +
                                           "המבנים, ממוצע הימים שסומנו. שכבות שקופות מבהיר (שעה אחת) לכהה (כל היום), " +
                                           "עם מקרא."));
                BuildingsSection(("osm", "מ-OpenStreetMap, עם בלוק גובה לכל מבנה"));
                break;
            case "viewshed":
                settings.Children.Add(Label("גובה העין מעל הקרקע (מ׳)", gap: false));
                settings.Children.Add(eye);
                settings.Children.Add(Label("רדיוס (מ׳)"));
                settings.Children.Add(radius);
                BuildingsSection(("none", "בלי מבנים (רק פני הקרקע)"));
                break;
            case "roadslope":
                settings.Children.Add(Wrap("שיפוע האורך של כל קטע דרך באזור (דרכים מ-OpenStreetMap " +
                                           "על מודל הגבהים), צבוע לפי מחלקות, עם מקרא. לא מדידה."));
                break;
            default:
                settings.Children.Add(Wrap("טמפרטורה חודשית (מינימום, מקסימום, ממוצע) של נקודת הרשת הקרובה " +
                                           "(NASA POWER), מימין לאזור (בלוק)."));
                break;
        }

        if (id == "walk")
        {
            areaPanel.Children.Add(Wrap("אחרי \"הוסף לשרטוט\" בחרו נקודה אחת או יותר בשרטוט " +
                                        $"(עד {MaxWalkPoints}), Enter לסיום."));
            return;
        }

        var ask = PointPrompt();
        if (ask != null)
        {
            areaPanel.Children.Add(Wrap($"אחרי \"הוסף לשרטוט\" בחרו את {ask.TrimEnd(':')} בשרטוט."));
            return;
        }

        // An area: the current view (the default), or a polyline the user draws: for the
        // wind rose and the temperature it is read at a single point anyway, size is free.
        foreach (var (id2, name) in new[] { ("view", "התצוגה הנוכחית"), ("polyline", "פוליליין שאבחר…") })
        {
            var b = new RadioButton { Content = name, GroupName = "area", IsChecked = id2 == area };
            var idc = id2;
            b.Checked += (_, _) => area = idc;
            areaPanel.Children.Add(b);
        }
        areaPanel.Children.Add(Wrap("עד " + cat!.MaxSide.ToString("N0", CultureInfo.InvariantCulture) +
                                    " מטר לצלע" + (id is "wind" or "temperature"
                                        ? " (לרוח ולטמפרטורה כל גודל: הן נקראות בנקודה אחת)." : ".")));
    }

    /// <summary>What this kind needs picked on the drawing before it can run.</summary>
    string? PointPrompt() => kind switch
    {
        "viewshed" => "נקודת המבט:",
        "route" => "נקודת המוצא:",
        _ => null,
    };

    /// <summary>The drawing's building outlines on a picked layer, each with its height,
    /// or null (with the reason shown) when they cannot be used.</summary>
    List<object>? Buildings()
    {
        var h = Analysis.Height(defaultH.Text);
        if (h == null) { Say("גובה מבנה בלי בלוק גובה: מספר בין 0 ל-300 מטר (למשל 9).", error: true); return null; }
        var pick = pickBuildings(this);
        if (pick?.Rings == null) { Say(pick?.Error ?? "הבחירה בוטלה.", error: true); return null; }
        if (pick.Rings.Count == 0)
        {
            Say("בשכבה " + pick.Layer + " אין פוליליינים סגורים. בחרו קו מתאר של מבנה (פוליליין סגור).", error: true);
            return null;
        }
        if (pick.Rings.Count > MaxBuildings)
        {
            Say("בשכבה " + pick.Layer + " יש " + pick.Rings.Count + " מבנים (עד " + MaxBuildings +
                "). בחרו שכבה עם פחות מבנים.", error: true);
            return null;
        }
        var list = Analysis.Buildings(pick.Rings, pick.Blocks, h.Value, offset, out var withBlock);
        BuildingsNote = list.Count + " מבנים מהשכבה " + pick.Layer + ": " + withBlock + " עם בלוק גובה" +
                        (list.Count > withBlock
                            ? ", " + (list.Count - withBlock) + " בגובה " +
                              h.Value.ToString("0.##", CultureInfo.InvariantCulture) + " מ׳."
                            : ".");
        return list;
    }

    async Task Add()
    {
        if (busy || kind == null) return;
        var req = new AnalysisRequest { Kind = kind, Theme = theme == "dark" ? "dark" : "light" };
        BuildingsNote = null;
        OsmRoofs = false;

        // The buildings are asked for "on demand": from the drawing's own polygons (they
        // provide the shadow fan with its buildings and the viewshed with its blockers), or
        // from the server's OpenStreetMap (then only the fan draws the roofs, as a 3D layer).
        // "None" draws no roofs and blocks nothing.
        if (kind == "sun")
        {
            var dayIds = days.Where(d => d.IsChecked == true)
                .Select(d => (object)(string)d.Tag!).ToList();
            if (dayIds.Count == 0) { Say("סמנו לפחות יום אחד.", error: true); return; }
            req.Params["days"] = dayIds;
            req.Params["paper"] = false;
            if (buildingsFrom == "drawing")
            {
                var bld = Buildings();
                if (bld == null) return;
                req.Params["buildings"] = bld;
            }
            else
            {
                OsmRoofs = true;
            }
        }
        else if (kind == "slope")
        {
            req.Params["classes"] = (presets.SelectedItem as StatsChoice)?.Id ?? "default";
        }
        else if (kind == "viewshed")
        {
            if (!double.TryParse(eye.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var e)
                || e < 0 || e > 300) { Say("גובה העין: מספר בין 0 ל-300 מטר (למשל 1.6).", error: true); return; }
            req.Params["eye_m"] = e;
            req.Params["radius_m"] = radius.SelectedItem is int r ? (double)r : 1000.0;
            req.Params["osm"] = false;
            if (buildingsFrom == "drawing")
            {
                var bld = Buildings();
                if (bld == null) return;
                req.Params["buildings"] = bld;
            }
            else req.Params["buildings"] = false;
        }
        else if (kind == "walk")
        {
            var m = Analysis.Minutes(minutes.Text);
            if (m == null) { Say("דקות הליכה: עד 5 מספרים שלמים בין 1 ל-60, מופרדים בפסיק (למשל 5, 10, 15).", error: true); return; }
            req.Params["minutes"] = m;
            // The first pick is the center, the rest are extra walk points.
            var first = pickPoint(this, "נקודת מרכז:");
            if (first == null) { Say("הבחירה בוטלה.", error: true); return; }
            var pts = new List<double[]> { first };
            while (pts.Count < MaxWalkPoints)
            {
                var p = pickPoint(this, "נקודה נוספת (Enter לסיום):");
                if (p == null) break;
                pts.Add(p);
            }
            req.Points = pts.Select(p => Itm.ToItm(p, offset)).ToList();
        }
        else if (kind == "route")
        {
            var rtarget = (target.SelectedItem as StatsChoice)?.Id;
            var rmodes = new List<object>();
            if (byFoot.IsChecked == true) rmodes.Add("foot");
            if (byCar.IsChecked == true) rmodes.Add("car");
            if (rtarget == null || rmodes.Count == 0)
            { Say("בחרו סוג נקודה, והליכה או רכב.", error: true); return; }
            req.Params["target"] = rtarget;
            req.Params["modes"] = rmodes;
        }

        var ask = PointPrompt();
        if (req.Points == null && ask != null)
        {
            var pt = pickPoint(this, ask);
            if (pt == null) { Say("הבחירה בוטלה.", error: true); return; }
            req.Point = Itm.ToItm(pt, offset);
        }
        else if (req.Points == null && area == "polyline")
        {
            var pick = pickPolygon(this);
            if (pick?.Points == null) { Say(pick?.Error ?? "הבחירה בוטלה.", error: true); return; }
            req.Polygon = pick.Points.Select(p => Itm.ToItm(p, offset)).ToList();
        }
        else if (req.Points == null)
        {
            var box = viewBox();
            if (box == null) { Say("לא הצלחתי לקרוא את האזור שעל המסך.", error: true); return; }
            req.Bbox = Itm.BoxToItm(box, offset);
        }

        Busy(true, "מכין את הניתוח…");
        string? err = null;
        var result = await Task.Run(() => Analysis.Run(req, out err));
        Busy(false);
        if (result == null) { Say(err!, error: true); return; }
        Result = result;
        Log.Write($"analysis: {kind} {result.Answer.Count} features");
        DialogResult = true;
    }

    void Busy(bool on, string text = "")
    {
        busy = on;
        add.IsEnabled = !on;
        body.IsEnabled = !on;
        if (on || text.Length > 0) Say(text);
    }

    void Say(string text, bool error = false)
    {
        status.Text = text ?? "";
        status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }
}
