/*
 * Lets the user pick one server-side site analysis, set its options, choose where it applies, and
 * send the request. The window closes with DialogResult true and the response in Result. On Loaded
 * the catalog is fetched on a worker thread, and a radio button is built for every kind not in
 * Analysis.Hidden. Checking a kind runs Pick, which rebuilds the settings and area panels from
 * controls shared across kinds. Add reads those controls into an AnalysisRequest, runs the picks
 * through the injected delegates, and converts drawing coordinates with Itm and offset before
 * calling Analysis.Run off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>Area analyses for the current view; the result of the chosen analysis is kept in Result.</summary>
internal sealed class AnalysisWindow : Window
{
    /// <summary>
    /// Passed to every Itm conversion, so all points, polygons and boxes sent are shifted by the
    /// same value.
    /// </summary>
    private readonly double[] offset;
    private readonly string theme;
    /// <summary>
    /// Each pick delegate gets this window. A null result, or a result whose Points or Rings is
    /// null, is handled as a cancelled pick.
    /// </summary>
    private readonly Func<Window, PolyPick> pickPolygon;
    private readonly Func<double[]> viewBox;
    private readonly Func<Window, string, double[]> pickPoint;
    private readonly Func<Window, BuildingPick> pickBuildings;
    /// <summary>
    /// Null until Loaded finishes. Pick reads cat.MaxSide, and the kind radio buttons only exist
    /// after cat is set.
    /// </summary>
    private AnalysisCatalog cat;
    /// <summary>
    /// Null until a kind is checked; Add does nothing while it is null.
    /// </summary>
    private string kind;
    /// <summary>
    /// Either "view" or "polyline". It is kept across kind switches and only read for area-based
    /// kinds.
    /// </summary>
    private string area = "view";
    public string Kind => kind;
    private readonly StackPanel body = new();
    private readonly StackPanel kinds = new();
    private readonly StackPanel settings = new();
    private readonly StackPanel areaPanel = new();
    /// <summary>
    /// These input controls are created once and re-added by each Pick, so typed values survive
    /// switching between kinds.
    /// </summary>
    private readonly ComboBox presets = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBox eye = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0), FlowDirection = FlowDirection.LeftToRight, Text = "1.6" };
    private readonly ComboBox radius = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// One checkbox per Analysis.Days entry: Item2 is shown, Item1 goes in Tag and is what gets
    /// sent. Only the first starts checked.
    /// </summary>
    private readonly List<CheckBox> days = Analysis.Days.Select((d, i) => new CheckBox
    {
        Content = d.Item2, Tag = d.Item1, IsChecked = i == 0, Margin = new Thickness(0, 4, 0, 0)
    }).ToList();
    private readonly TextBox defaultH = new()
    { Height = 36, Margin = new Thickness(0, 4, 0, 0), FlowDirection = FlowDirection.LeftToRight, Text = "9" };
    private readonly Button addHeights = new() { Content = "הוסף בלוק גובה", Height = 36, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Either "drawing" or the id of the alternative given to BuildingsSection ("osm" for sun,
    /// "none" for viewshed).
    /// </summary>
    private string buildingsFrom = "drawing";
    private readonly TextBox minutes = new()
    { Height = 36, Margin = new Thickness(0, 4, 0, 0), FlowDirection = FlowDirection.LeftToRight, Text = "5, 10, 15" };
    private readonly ComboBox target = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox byFoot = new() { Content = "הליכה", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    private readonly CheckBox byCar = new() { Content = "רכב", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };
    private readonly Button add = new() { Content = "הוסף לשרטוט", Height = 40, IsEnabled = false };
    /// <summary>
    /// The public fields below are outputs the caller reads after the dialog closes.
    /// </summary>
    public AnalysisResult Result;
    public string Start;
    /// <summary>
    /// AddHeights is set only by the height-block button. OsmRoofs is set when sun uses the
    /// non-drawing building source.
    /// </summary>
    public bool AddHeights, OsmRoofs;

    public double DefaultHeight = 9;
    public string BuildingsNote;

    /// <summary>Walk analysis points the user adds on the plan, in addition to the one
    /// picked before, up to this amount.</summary>
    private const int MaxWalkPoints = 10;

    public AnalysisWindow(bool dark, double[] offset, string theme, Func<Window, PolyPick> pickPolygon,
        Func<double[]> viewBox,
        Func<Window, string, double[]> pickPoint,
        Func<Window, BuildingPick> pickBuildings)
    {
        this.offset = offset;
        this.theme = theme;
        this.pickPolygon = pickPolygon;
        this.viewBox = viewBox;
        this.pickPoint = pickPoint;
        this.pickBuildings = pickBuildings;

        Theme.Apply(this, "ניתוח - ELVABEX", dark);
        // The window is capped at the work area minus 80 px, but never below 480 px.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

        var root = new DockPanel();
        var title = Theme.TitleBar(this, "site");
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        var bottom = new StackPanel { Margin = new Thickness(16) };
        bottom.Children.Add(status);
        bottom.Children.Add(Theme.Styled(add, "Primary"));
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        // Added last, so with the DockPanel's default last-child fill the scroll area takes the
        // space between the title and the bottom bar.
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        body.Children.Add(Theme.Section("ניתוח", kinds));
        body.Children.Add(Theme.Section("הגדרות", settings));
        body.Children.Add(Theme.Section("אזור", areaPanel));
        // Radius choices are in metres. If nothing valid is selected, Add falls back to 1000.
        radius.ItemsSource = new[] { 250, 500, 1000, 2000 };
        radius.SelectedItem = 1000;
        add.Click += async (_, _) => await Add();
        addHeights.Click += (_, _) =>
        {
            // Uses the same Analysis.Height check as Buildings, so the button and the analyses
            // accept the same heights. A null result is handled as invalid input.
            var h = Analysis.Height(defaultH.Text);
            if (h is null)
            {
                Say("גובה ברירת המחדל: מספר בין 0 ל-300 מטר (למשל 9).", true);
                return;
            }
            DefaultHeight = h.Value;
            AddHeights = true;
            // Closes the dialog with Result still null; the caller tells this path apart by
            // AddHeights.
            DialogResult = true;
        };
        Say("טוען את הניתוחים…", false);

        Loaded += async (_, _) =>
        {
            string err = null;
            // The err out-value is written on the worker thread and read only after the await,
            // once the lambda has finished.
            cat = await Task.Run(() => Analysis.Kinds(out err));
            if (cat is null) { Say(err, true); return; }
            presets.ItemsSource = cat.SlopePresets;
            presets.SelectedIndex = 0;
            target.ItemsSource = cat.Targets;
            // School is preferred as the route target. Otherwise the first target is used, or none
            // if the list is empty.
            target.SelectedItem = cat.Targets.FirstOrDefault(t => t.Id == "poi_edu_school") ?? cat.Targets.FirstOrDefault();
            // Hidden kinds get no button. Unavailable ones get a disabled button followed by an
            // indented note, using the server's error text when there is one.
            foreach (var k in cat.Kinds.Where(k => !Analysis.Hidden.Contains(k.Id)))
            {
                var rb = new RadioButton
                {
                    Content = k.Name,
                    GroupName = "kind",
                    IsEnabled = k.Available,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = k.Id,
                };
                rb.Checked += (_, _) => Pick(k.Id);
                kinds.Children.Add(rb);
                if (!k.Available)
                {
                    var note = Theme.Note("בקרוב: " + (k.Error ?? "הנתונים עוד לא בשרת של ELVABEX."));
                    note.TextWrapping = TextWrapping.Wrap;
                    note.Margin = new Thickness(24, 0, 0, 4);
                    kinds.Children.Add(note);
                }
            }
            // Start is honoured only if that kind is enabled. For example, an unavailable Start of
            // "sun" falls back to the first enabled button.
            var first = kinds.Children.OfType<RadioButton>().Where(b => b.IsEnabled)
                .FirstOrDefault(b => (string)b.Tag == Start) ?? kinds.Children.OfType<RadioButton>().FirstOrDefault(b => b.IsEnabled);
            if (first is null) { Say("אף ניתוח לא זמין כרגע בשרת של ELVABEX.", true); return; }
            // Checking the button raises Checked, so Pick has built the panels before Add is
            // enabled.
            first.IsChecked = true;
            add.IsEnabled = true;
            // Makes Enter in the window trigger Add.
            add.IsDefault = true;
            Say("", false);
        };
    }

    /// <summary>
    /// Pass gap false for the first label of a panel, which gives it no top margin; otherwise the
    /// margin is 8.
    /// </summary>
    private static TextBlock Label(string text, bool gap = true) =>
        Theme.Styled(new TextBlock { Text = text, Margin = new Thickness(0, gap ? 8 : 0, 0, 0) }, "FieldLabel");

    private static TextBlock Wrap(string text)
    {
        var note = Theme.Note(text);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 8, 0, 0);
        return note;
    }

    /// <summary>"Buildings" section: from the drawing or the other given source, and the
    /// height of a building without a height block (9 m by default).</summary>
    private void BuildingsSection((string Id, string Label) other)
    {
        // Reset on every build so the radio checked state matches the field. A previous building
        // source is not remembered between kinds.
        buildingsFrom = "drawing";
        settings.Children.Add(Label("מבנים"));
        // The drawing option always comes first. Each handler captures its own id.
        foreach (var (id, text) in new[] { ("drawing", "מהשרטוט: שכבה של פוליליינים סגורים"), other })
        {
            var rb = new RadioButton
            {
                Content = text,
                GroupName = "buildings",
                IsChecked = id == buildingsFrom,
                Margin = new Thickness(0, 4, 0, 0)
            };
            rb.Checked += (_, _) => buildingsFrom = id;
            settings.Children.Add(rb);
        }
        settings.Children.Add(Label("גובה מבנה בלי בלוק גובה (מ׳)"));
        settings.Children.Add(defaultH);
        settings.Children.Add(Wrap("הגובה של כל מבנה: בלוק \"ELVABEX-גובה מבנה\" (תכונה HEIGHT, במטרים) בתוך קו המתאר שלו. מבנה בלי בלוק מקבל את הגובה שלמעלה."));
        settings.Children.Add(addHeights);
    }

    /// <summary>
    /// Rebuilds the settings and area panels for the chosen kind. It runs every time a kind radio
    /// button becomes checked.
    /// </summary>
    private void Pick(string id)
    {
        // Set first because PointPrompt, called below, switches on kind.
        kind = id;
        settings.Children.Clear();
        areaPanel.Children.Clear();
        switch (id)
        {
            case "wind":
                settings.Children.Add(Wrap("שושנת רוחות שנתית של נקודת הרשת הקרובה (NASA POWER, ממוצע 10 שנים), במרכז האזור (בלוק)."));
                break;
            case "topo":
                settings.Children.Add(Wrap("רצועות גובה מהנמוך לגבוה ממודל הגבהים המקומי (בלי גגות ועצים), עם מקרא. לא מדידה. אותו דבר ב\"קווי גובה\" ← \"צבעים לפי גובה\"."));
                break;
            case "slope":
                settings.Children.Add(Label("מחלקות שיפוע", false));
                settings.Children.Add(presets);
                settings.Children.Add(Wrap("ממודל הגבהים המקומי (Copernicus, תא של 30 מ׳, כולל גגות ועצים). לא מדידה."));
                break;
            case "roadslope":
                settings.Children.Add(Wrap("שיפוע האורך של כל קטע דרך באזור (דרכים מ-OpenStreetMap על מודל הגבהים), צבוע לפי מחלקות, עם מקרא. לא מדידה."));
                break;
            case "route":
                settings.Children.Add(Label("אל הנקודה הקרובה מסוג", false));
                settings.Children.Add(target);
                settings.Children.Add(byFoot);
                settings.Children.Add(byCar);
                settings.Children.Add(Wrap("היעד הקרוב בקו אווירי (עד 2.5 ק״מ), המסלול ברחובות עם מרחק וזמן. המסלולים מ-OSRM (שירות חינמי של OpenStreetMap)."));
                break;
            case "walk":
                settings.Children.Add(Label("דקות הליכה (עד 5, למשל 5, 10, 15)", false));
                settings.Children.Add(minutes);
                settings.Children.Add(Wrap("טבעת לכל משך הליכה סביב כל נקודה שתבחרו (ברחובות כשיש שירות מסלולים, אחרת בקו אווירי ב-4.8 קמ״ש), עם מקרא."));
                break;
            case "sun":
                settings.Children.Add(Label("ימים", false));
                foreach (var d in days) settings.Children.Add(d);
                settings.Children.Add(Wrap("מניפת צל: בכמה שעות ביום (מזריחה עד שקיעה) כל נקודה בקרקע בצל המבנים, ממוצע הימים שסומנו. שכבות שקופות מבהיר (שעה אחת) לכהה (כל היום), עם מקרא."));
                BuildingsSection(("osm", "מ-OpenStreetMap, עם בלוק גובה לכל מבנה"));
                break;
            case "viewshed":
                settings.Children.Add(Label("גובה העין מעל הקרקע (מ׳)", false));
                settings.Children.Add(eye);
                settings.Children.Add(Label("רדיוס (מ׳)"));
                settings.Children.Add(radius);
                BuildingsSection(("none", "בלי מבנים (רק פני הקרקע)"));
                break;
            // Any id not listed above, including temperature, gets the temperature note.
            default:
                settings.Children.Add(Wrap("טמפרטורה חודשית (מינימום, מקסימום, ממוצע) של נקודת הרשת הקרובה (NASA POWER), מימין לאזור (בלוק)."));
                break;
        }

        // Walk points are collected interactively in Add, so there is no area choice.
        if (id == "walk")
        {
            areaPanel.Children.Add(Wrap($"אחרי \"הוסף לשרטוט\" בחרו נקודה אחת או יותר בשרטוט (עד {MaxWalkPoints}), Enter לסיום."));
            return;
        }
        // Point-based kinds (viewshed, route) skip the area choice and only explain the pick.
        var point = PointPrompt();
        if (point != null)
        {
            // The trailing colon of the prompt is trimmed so it reads inside the sentence.
            areaPanel.Children.Add(Wrap("אחרי \"הוסף לשרטוט\" בחרו את " + point.TrimEnd(':') + " בשרטוט."));
            return;
        }
        // IsChecked comes from area, so the earlier view or polyline choice stays selected.
        foreach (var (a, text) in new[] { ("view", "התצוגה הנוכחית"), ("polyline", "פוליליין שאבחר…") })
        {
            var rb = new RadioButton { Content = text, GroupName = "area", IsChecked = a == area };
            rb.Checked += (_, _) => area = a;
            areaPanel.Children.Add(rb);
        }
        // For example, MaxSide 5000 is shown as "5,000", since the invariant culture's N0 uses a
        // comma group separator.
        areaPanel.Children.Add(Wrap($"עד {cat.MaxSide.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} מטר לצלע" +
            (id is "wind" or "temperature" ? " (לרוח ולטמפרטורה כל גודל: הן נקראות בנקודה אחת)." : ".")));
    }

    /// <summary>The prompt for the point an analysis needs (the eye of a viewshed, the
    /// start of a route), or null when it is area-based.</summary>
    private string PointPrompt() => kind switch
    {
        "viewshed" => "נקודת המבט:",
        "route" => "נקודת המוצא:",
        _ => null,
    };

    /// <summary>
    /// Builds the request in three stages: kind-specific parameters, then the geometry (walk
    /// points, one point, a polygon or the view box), then the server call. Any failure shows a
    /// message and leaves the window open.
    /// </summary>
    private async Task Add()
    {
        // The busy flag stops a second click while a request is running.
        if (busy || kind is null) return;
        // Any theme other than "dark" is sent as "light".
        var req = new AnalysisRequest { Kind = kind, Theme = theme == "dark" ? "dark" : "light" };
        // Cleared so values from an earlier failed attempt do not reach the caller.
        BuildingsNote = null;
        OsmRoofs = false;

        if (kind == "sun")
        {
            // The Tag strings are cast to object so the day ids form a List<object>.
            var sel = days.Where(d => d.IsChecked == true).Select(d => (object)(string)d.Tag).ToList();
            if (sel.Count == 0) { Say("סמנו לפחות יום אחד.", true); return; }
            req.Params["days"] = sel;
            req.Params["paper"] = false;
            if (buildingsFrom == "drawing")
            {
                var bld = Buildings();
                // Buildings has already shown the reason, so this only stops.
                if (bld is null) return;
                req.Params["buildings"] = bld;
            }
            else OsmRoofs = true;
        }
        else if (kind == "slope")
        {
            // "default" is sent when no preset is selected.
            req.Params["classes"] = (presets.SelectedItem as StatsChoice)?.Id ?? "default";
        }
        else if (kind == "viewshed")
        {
            // Parsed with the invariant culture, so "1.6" uses a dot whatever the system locale.
            // The range is 0 to 300 inclusive.
            if (!double.TryParse(eye.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var eyeM) || eyeM < 0 || eyeM > 300)
            { Say("גובה העין: מספר בין 0 ל-300 מטר (למשל 1.6).", true); return; }
            req.Params["eye_m"] = eyeM;
            req.Params["radius_m"] = (double)(radius.SelectedItem is int r ? r : 1000);
            req.Params["osm"] = false;
            if (buildingsFrom == "drawing")
            {
                var bld = Buildings();
                if (bld is null) return;
                req.Params["buildings"] = bld;
            }
            else req.Params["buildings"] = false;
        }
        else if (kind == "walk")
        {
            // A null from Analysis.Minutes is taken as invalid input.
            var mins = Analysis.Minutes(minutes.Text);
            if (mins is null) { Say("דקות הליכה: עד 5 מספרים שלמים בין 1 ל-60, מופרדים בפסיק (למשל 5, 10, 15).", true); return; }
            req.Params["minutes"] = mins;
            // The first point is required, and cancelling it aborts. A null on a later pick just
            // ends the list.
            var center = pickPoint(this, "נקודת מרכז:");
            if (center is null) { Say("הבחירה בוטלה.", true); return; }
            var points = new List<double[]> { center };
            // The total, including the centre, is capped at MaxWalkPoints. With 10, that is the
            // centre plus at most 9 extra points.
            while (points.Count < MaxWalkPoints)
            {
                var extra = pickPoint(this, "נקודה נוספת (Enter לסיום):");
                if (extra is null) break;
                points.Add(extra);
            }
            // Setting Points makes every geometry branch below skip, so walk sends points only.
            req.Points = points.Select(p => Itm.ToItm(p, offset)).ToList<double[]>();
        }
        else if (kind == "route")
        {
            var t = (target.SelectedItem as StatsChoice)?.Id;
            var modes = new List<object>();
            if (byFoot.IsChecked == true) modes.Add("foot");
            if (byCar.IsChecked == true) modes.Add("car");
            // A target type and at least one of walking or driving are both required.
            if (t is null || modes.Count == 0) { Say("בחרו סוג נקודה, והליכה או רכב.", true); return; }
            req.Params["target"] = t;
            req.Params["modes"] = modes;
        }

        // The geometry order is: walk points already set, then a single point for point kinds,
        // then a polygon if chosen, else the current view.
        var prompt = PointPrompt();
        if (req.Points is null && prompt != null)
        {
            var point = pickPoint(this, prompt);
            if (point is null) { Say("הבחירה בוטלה.", true); return; }
            req.Point = Itm.ToItm(point, offset);
        }
        else if (req.Points is null && area == "polyline")
        {
            var pk = pickPolygon(this);
            // Covers both a null pick and one without points. The delegate's Error text is shown
            // when it gives one.
            if (pk?.Points is null) { Say(pk?.Error ?? "הבחירה בוטלה.", true); return; }
            req.Polygon = pk.Points.Select(p => Itm.ToItm(p, offset)).ToList<double[]>();
        }
        else if (req.Points is null)
        {
            var box = viewBox();
            if (box is null) { Say("לא הצלחתי לקרוא את האזור שעל המסך.", true); return; }
            req.Bbox = Itm.BoxToItm(box, offset);
        }

        // Disables the inputs and sets busy, so Add cannot re-enter during the await.
        Busy(true, "מכין את הניתוח…");
        string err = null;
        var res = await Task.Run(() => Analysis.Run(req, out err));
        // With empty text, Busy leaves the "preparing" status in place; the error message below
        // replaces it on failure.
        Busy(false, "");
        if (res is null) { Say(err, true); return; }
        Result = res;
        Log.Write($"analysis: {kind} {res.Answer.Count} features");
        DialogResult = true;
    }

    /// <summary>The buildings of the chosen layer, each with the height of the height block
    /// inside it or, without a block, the default height above; null when there is
    /// nothing to use.</summary>
    private List<object> Buildings()
    {
        // The default height is checked before the pick, so bad input does not cost the user a
        // selection.
        var def = Analysis.Height(defaultH.Text);
        if (def is null) { Say("גובה מבנה בלי בלוק גובה: מספר בין 0 ל-300 מטר (למשל 9).", true); return null; }
        var pick = pickBuildings(this);
        if (pick?.Rings is null) { Say(pick?.Error ?? "הבחירה בוטלה.", true); return null; }
        if (pick.Rings.Count == 0)
        { Say($"בשכבה {pick.Layer} אין פוליליינים סגורים. בחרו קו מתאר של מבנה (פוליליין סגור).", true); return null; }
        // More than 500 closed polylines on the layer is refused.
        if (pick.Rings.Count > 500)
        { Say($"בשכבה {pick.Layer} יש {pick.Rings.Count} מבנים (עד {500}). בחרו שכבה עם פחות מבנים.", true); return null; }
        // default_ is reported as the number of buildings with a height block; the rest get def.
        // For example, 12 buildings with default_ 8 and def 9 reads "8 with block, 4 at 9 m".
        var list = Analysis.Buildings(pick.Rings, pick.Blocks, def.Value, offset, out int default_);
        BuildingsNote = $"{list.Count} מבנים מהשכבה {pick.Layer}: {default_} עם בלוק גובה" +
            (list.Count > default_ ? $", {list.Count - default_} בגובה {def.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} מ׳." : ".");
        return list;
    }

    /// <summary>
    /// True while Analysis.Run is in flight; checked at the top of Add.
    /// </summary>
    private bool busy;
    private void Busy(bool on, string text)
    {
        busy = on;
        add.IsEnabled = !on;
        body.IsEnabled = !on;
        // When turning off with empty text, the current status is left unchanged.
        if (on || text.Length > 0) Say(text, false);
    }

    private void Say(string text, bool error)
    {
        // A null text is shown as empty, and an empty status is collapsed so it takes no space.
        status.Text = text ?? "";
        status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        // Uses resource references to "Error" or "Dim", so the colour follows the theme resources
        // rather than a fixed brush.
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }
}
