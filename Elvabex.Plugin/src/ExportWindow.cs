/*
 * Builds a modal WPF dialog in which the user picks either ELVABEX layers to export as SHP files
 * or scenes to export as PowerPoint slides, and returns the choice through public fields. The
 * constructor builds both sections up front, and the radio buttons call the local SwitchMode to
 * show one of them. SwitchMode also swaps the path text between the folder and deck defaults and
 * recomputes whether Export is enabled. The click handler checks the selection and the path. On
 * success it sets Folder and DialogResult; on failure it writes a message into the status note and
 * the window stays open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Elvabex.Plugin;

/// <summary>בחירת מה לייצא: שכבות (קובץ לכל אחת) או שקופיות (הדפסת פריסת סצנות).</summary>
internal sealed class ExportWindow : Window
{
    /// <summary>
    /// Layer names picked in SHP mode. It is reassigned on every layer-mode click, even when the
    /// check that follows then rejects an empty set.
    /// </summary>
    public HashSet<string> Chosen = new();
    /// <summary>
    /// The trimmed path text. In PowerPoint mode it holds the deck file name rather than a folder.
    /// </summary>
    public string Folder;
    /// <summary>
    /// Scene names picked in PowerPoint mode. A null entry stands for the current view.
    /// </summary>
    public List<string> Slides;
    public ExportWindow(bool dark, List<(string Layer, int Count)> layers, string folder, bool itm,
                        List<string> scenes, bool hasView, string deck)
    {
        Theme.Apply(this, "ייצוא - ELVABEX", dark);
        // Caps the height at the work area minus 80 but never below 480. For example, a 1040-high
        // work area gives 960, and a 500-high one gives 480.
        MaxHeight = System.Math.Max(480, SystemParameters.WorkArea.Height - 80);

        var root = new DockPanel();
        var titleBar = Theme.TitleBar(this, "site");
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);

        var body = new StackPanel();

        var fmt = new StackPanel();
        var shp = new RadioButton { Content = "SHP (רשת ישראל, EPSG:2039)", GroupName = "f", IsChecked = true };
        var ppt = new RadioButton { Content = "PowerPoint (שקופית לכל סצנה)", GroupName = "f" };
        fmt.Children.Add(shp);
        fmt.Children.Add(ppt);
        body.Children.Add(Theme.Section("פורמט", fmt));

        // ── מצב שכבות ────────────────────────────────────────────────────
        var stack = new StackPanel();
        var boxes = new List<(CheckBox Box, string Layer)>();
        foreach (var (layer, count) in layers)
        {
            var cb = new CheckBox { Content = $"{Elvabex.Core.Sheet.LegendName(layer)} · {count}", IsChecked = true };
            boxes.Add((cb, layer));
            stack.Children.Add(cb);
        }
        if (layers.Count == 0) stack.Children.Add(Theme.Note("אין בשרטוט שכבות ELVABEX לייצוא."));

        var layerBox = Theme.Section("שכבות ELVABEX",
            new ScrollViewer { Content = stack, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(layerBox);

        // ── מצב שקופיות ──────────────────────────────────────────────────
        var slideStack = new StackPanel();
        var slideBoxes = new List<(CheckBox Box, string? Scene)>();
        if (hasView)
        {
            // The current view is pre-checked only when the drawing has no scenes, so scenes are
            // selected by default when any exist.
            var now = new CheckBox { Content = "התצוגה הנוכחית", IsChecked = scenes.Count == 0 };
            slideBoxes.Add((now, null));
            slideStack.Children.Add(now);
        }
        foreach (var s in scenes)
        {
            var cb = new CheckBox { Content = Elvabex.Core.Sheet.LegendName(s), IsChecked = true };
            slideBoxes.Add((cb, s));
            slideStack.Children.Add(cb);
        }
        // The count includes the current-view box, so this note appears only when there is neither
        // a view nor any scene.
        if (slideBoxes.Count == 0)
            slideStack.Children.Add(Theme.Note("אין סצנות בשרטוט: צרו גליון (כלים ← גליון ← גליון מהיר), או חזרו למרחב המודל כדי לייצא את התצוגה."));

        var slideBox = Theme.Section("שקופיות",
            new ScrollViewer { Content = slideStack, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Starts collapsed because the SHP radio button is checked by default.
        slideBox.Visibility = Visibility.Collapsed;
        body.Children.Add(slideBox);

        // ── תיקייה / שם קובץ ──────────────────────────────────────────────
        var path = new TextBox { Text = folder, Height = 36, Margin = new Thickness(0, 4, 0, 0), FlowDirection = System.Windows.FlowDirection.LeftToRight };
        var pathLabel = Theme.Styled(new TextBlock { Text = "תיקייה" }, "Label");
        var pathBox = new StackPanel();
        pathBox.Children.Add(pathLabel);
        pathBox.Children.Add(path);
        body.Children.Add(Theme.Section(null, pathBox));

        // Empty when the drawing has an ITM anchor, which leaves the status note blank in SHP
        // mode.
        var noItm = itm ? "" : "לשרטוט הזה אין עוגן ברשת ישראל (ITM): ייבאו אליו שכבה מ-ELVABEX קודם, כדי שהקואורדינטות בקבצים יהיו נכונות.";
        var status = Theme.Note(noItm);
        status.TextWrapping = TextWrapping.Wrap;

        // SHP export needs both an ITM anchor and at least one layer. This matches the non-deck
        // branch of SwitchMode.
        var go = new Button { Content = "ייצא", Height = 40, IsDefault = true, IsEnabled = itm && layers.Count > 0 };
        Theme.Styled(go, "Primary");

        void SwitchMode(bool deckMode)
        {
            layerBox.Visibility = deckMode ? Visibility.Collapsed : Visibility.Visible;
            slideBox.Visibility = deckMode ? Visibility.Visible : Visibility.Collapsed;
            pathLabel.Text = deckMode ? "קובץ" : "תיקייה";
            // Every mode switch resets the path to that mode's default, which discards anything
            // the user typed.
            path.Text = deckMode ? deck : folder;
            // Deck mode is enabled whenever any slide box exists and ignores the ITM anchor.
            go.IsEnabled = deckMode ? slideBoxes.Count > 0 : itm && layers.Count > 0;
            status.Text = deckMode
                ? "כל שקופית היא הדפסה של הסצנה כולה. PDF / PNG / DXF: מהכלים של AutoCAD עצמו."
                : noItm;
        }
        shp.Checked += (s, e) => SwitchMode(false);
        ppt.Checked += (s, e) => SwitchMode(true);

        go.Click += (s, e) =>
        {
            if (ppt.IsChecked == true)
            {
                // Keeps null Scene values, so the current view reaches Slides as a null entry.
                var chosen = slideBoxes.Where(b => b.Box.IsChecked == true).Select(b => b.Scene).ToList();
                if (chosen.Count == 0) { status.Text = "סמנו לפחות שקופית אחת."; return; }
                if (string.IsNullOrWhiteSpace(path.Text)) { status.Text = "כתבו שם קובץ."; return; }
                Slides = chosen;
                Folder = path.Text.Trim();
                DialogResult = true;
                return;
            }

            // Chosen is replaced before the checks below run.
            Chosen = new HashSet<string>(boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Layer));
            if (Chosen.Count == 0) { status.Text = "סמנו לפחות שכבה אחת."; return; }
            if (string.IsNullOrWhiteSpace(path.Text)) { status.Text = "כתבו תיקייה."; return; }
            Folder = path.Text.Trim();
            DialogResult = true;
        };

        var bottom = new StackPanel { Margin = new Thickness(16) };
        bottom.Children.Add(status);
        bottom.Children.Add(go);
        DockPanel.SetDock(bottom, Dock.Bottom);

        root.Children.Add(bottom);
        // Added last so the DockPanel gives the scrollable body the space left between the docked
        // title bar and bottom panel.
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}
