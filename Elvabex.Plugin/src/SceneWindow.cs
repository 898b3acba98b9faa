using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// The scene window: a name, a paper size, an orientation, a scale, and which rectangle the
/// scene covers (the pre-selected polyline, the current view, or a polyline picked when the window answers).
/// </summary>
internal sealed class SceneWindow : Window
{
    /// <summary>
    /// These are results and are meaningful only after a true DialogResult. Until the click, Paper
    /// is A3 and Landscape is true.
    /// </summary>
    public string SheetTitle, Paper = "A3";
    /// <summary>
    /// UsePicked means the polyline selected before the window opened. It is separate from Picked,
    /// which is filled only by a pick made from this window.
    /// </summary>
    public bool Landscape = true, UsePicked;
    public int Scale;
    /// <summary>
    /// Stays null unless the pick option succeeded.
    /// </summary>
    public List<double[]>? Picked;                 // map coordinates, when a polyline was picked

    /// <summary>
    /// With hasPicked true, the pre-selected option is shown and checked; otherwise the view-centre
    /// option is the default.
    /// </summary>
    public SceneWindow(bool dark, string title, int scale, bool hasPicked, Func<Window, PolyPick?> pickPolyline)
    {
        Theme.Apply(this, "סצנה - ELVABEX", dark);
        var root = new DockPanel();
        var bar = Theme.TitleBar(this, "site");
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var body = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
        var name = new System.Windows.Controls.TextBox { Text = title, Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(Theme.Section("שם הסצנה (שם ה-Layout: ELVABEX-…)", name));

        // Preselects the entry whose text is "1:" + scale, for example "1:500" for a scale of 500.
        var scales = SheetBar.Combo(SheetBar.ScaleNames, "1:" + scale);
        var papers = SheetBar.Combo(Core.Sheet.Papers, "A3");
        var paperPanel = new StackPanel();
        paperPanel.Children.Add(Theme.Styled(new TextBlock { Text = "קנה מידה" }, "FieldLabel"));
        paperPanel.Children.Add(scales);
        paperPanel.Children.Add(Theme.Styled(new TextBlock { Text = "גודל דף", Margin = new Thickness(0, 8, 0, 0) }, "FieldLabel"));
        paperPanel.Children.Add(papers);
        var land = new System.Windows.Controls.RadioButton { Content = "לרוחב", GroupName = "or", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        var port = new System.Windows.Controls.RadioButton { Content = "לאורך", GroupName = "or" };
        paperPanel.Children.Add(land); paperPanel.Children.Add(port);
        body.Children.Add(Theme.Section("דף", paperPanel));

        var areaPanel = new StackPanel();
        // Collapsed when nothing was pre-selected, which leaves only the view and pick options in
        // group "c".
        var picked = new System.Windows.Controls.RadioButton { Content = "הפוליליין שנבחר", GroupName = "c", IsChecked = hasPicked, Visibility = hasPicked ? Visibility.Visible : Visibility.Collapsed };
        var view = new System.Windows.Controls.RadioButton { Content = "מרכז התצוגה הנוכחית", GroupName = "c", IsChecked = !hasPicked };
        var poly = new System.Windows.Controls.RadioButton { Content = "פוליליין שאבחר…", GroupName = "c" };
        areaPanel.Children.Add(picked); areaPanel.Children.Add(view); areaPanel.Children.Add(poly);
        body.Children.Add(Theme.Section("מרכז הגיליון", areaPanel));

        var status = Theme.Note(""); status.TextWrapping = TextWrapping.Wrap;
        var go = Theme.Styled(new System.Windows.Controls.Button { Content = "צור גיליון", Height = 40, IsDefault = true }, "Primary");
        var foot = new StackPanel { Margin = new Thickness(16) };
        foot.Children.Add(status); foot.Children.Add(go);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);
        // Added last so the DockPanel's last child fills the space between the title bar and the
        // footer.
        root.Children.Add(body);
        Content = root;

        go.Click += (s, e) =>
        {
            // Every click re-reads all controls, so a retry after a failed pick picks up any
            // edits.
            Scale = SheetBar.ScaleOf(scales.SelectedItem);
            Paper = papers.SelectedItem as string ?? "A3";
            Landscape = land.IsChecked == true;
            // A blank name falls back to the given title; any other name is trimmed.
            SheetTitle = string.IsNullOrWhiteSpace(name.Text) ? title : name.Text.Trim();
            UsePicked = picked.IsChecked == true;
            if (poly.IsChecked == true)
            {
                var result = pickPolyline(this);
                // A cancel or failure shows the callback's error, or a default cancelled message.
                // It returns without setting DialogResult, so the window stays open.
                if (result?.Points is null) { status.Text = result?.Error ?? "הבחירה בוטלה."; return; }
                Picked = result.Points;
            }
            // Setting DialogResult closes the modal window and makes it report true.
            DialogResult = true;
        };
    }
}
