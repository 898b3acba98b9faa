/*
 * Provides a free-text search bar that a ribbon button or Ctrl+Shift+F opens by queuing the
 * ELVABEX_FIND command. Open builds one floating palette holding a SearchBox on first use, then
 * shows and focuses it on every call. Enter runs Search.Find off the UI thread and lists the hits
 * in a popup above the input. Choosing a hit calls Perform, which parks it in the static Pending
 * field, hides the palette and queues _ELVABEX_FIND_GO. Go then reads and clears Pending and
 * dispatches on the hit's Kind.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using Elvabex.Core;
using ADWApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace Elvabex.Plugin;

/// <summary>The free search bar: a palette with an input, a status line and a list of results.</summary>
internal static class SearchBar
{
    /// <summary>
    /// A fixed Guid gives the PaletteSet the same identity each time it is constructed.
    /// </summary>
    private static readonly Guid PaletteId = new("2a9c64d8-71fe-4c35-93ab-0d58e1f7b246");
    /// <summary>
    /// Open assigns set and box together on first success and reuses them afterwards.
    /// </summary>
    private static PaletteSet? set;
    private static SearchBox? box;
    /// <summary>
    /// Remembered so SetIcon can restyle the button after it is built; each Button call replaces
    /// it.
    /// </summary>
    private static RibbonButton? button;

    /// <summary>The hit a chosen result hands over. Set just before the command that opens it.</summary>
    internal static SearchHit? Pending;

    /// <summary>
    /// Wraps a single button from Button, so building the panel also updates the remembered button.
    /// </summary>
    public static RibbonPanel Panel()
    {
        var source = new RibbonPanelSource { Title = "חיפוש" };
        source.Items.Add(Button());
        return new RibbonPanel { Source = source };
    }

    public static RibbonButton Button()
    {
        var item = new RibbonButton();
        item.Text = "חיפוש";
        item.ShowText = true;
        item.ShowImage = true;
        item.Size = RibbonItemSize.Large;
        item.Orientation = WpfOrientation.Vertical;
        item.ToolTip = "חיפוש חופשי: שכבות, תוכניות ונתוני פרויקט (ELVABEX_FIND · Ctrl+Shift+F)";
        // The trailing space submits the typed command, as Enter would.
        item.CommandParameter = "_ELVABEX_FIND ";
        item.CommandHandler = new Ribbon.Handler();
        button = item;
        return item;
    }

    /// <summary>The glass icon, dark on a light ribbon, white on a dark one.</summary>
    public static void SetIcon(bool dark)
    {
        // Does nothing until Button has created a button.
        if (button == null) return;
        button.Image = Icons.Render("search", dark, 16);
        button.LargeImage = Icons.Render("search", dark, 32);
    }

    /// <summary>Ctrl+Shift+F opens the bar from anywhere.</summary>
    public static void HookShortcut()
    {
        // Each call subscribes one more handler to every message AutoCAD pre-translates.
        ADWApp.PreTranslateMessage += (object? s, PreTranslateMessageEventArgs e) =>
        {
            // 0x0100 is the Win32 key-down message, and for letter keys wParam is the uppercase
            // character code, so 'F' matches the F key.
            if (e.Message.message != 0x0100 || e.Message.wParam != 'F') return;
            // The modifiers must equal Ctrl+Shift exactly; Ctrl+Shift+Alt+F does not match.
            if (Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return;
            // Marking the message handled stops AutoCAD from acting on the keystroke as well.
            e.Handled = true;
            // With no active document, nothing is queued.
            ADWApp.DocumentManager.MdiActiveDocument?.SendStringToExecute("_ELVABEX_FIND ", true, false, false);
        };
    }

    /// <summary>Whether the plugin assembly is loaded in this domain.</summary>
    private static bool ElvabexLoaded()
    {
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            if (a.GetName().Name == "Elvabex.Plugin") return true;
        return false;
    }

    public static void Open()
    {
        Log.Write("cmd: ELVABEX_FIND");
        try
        {
            // Everything in this block runs only while no palette exists yet.
            if (set == null)
            {
                box = new SearchBox(PluginApp.Dark());
                set = new PaletteSet("ELVABEX · חיפוש", "ELVABEX_FIND", PaletteId)
                {
                    Style = PaletteSetStyles.ShowCloseButton,
                    DockEnabled = DockSides.None,
                    MinimumSize = new System.Drawing.Size(240, 40),
                };
                set.AddVisual("חיפוש", box);
                set.Visible = true;
                set.Dock = DockSides.None;
                // The palette is sized to one row, 460 by 44, with a floor of 240 by 40 set above.
                set.Size = new System.Drawing.Size(460, 44);
                try
                {
                    // Centres the palette horizontally and puts it 240 units above the main
                    // window's bottom edge. For example, a window at X=0 that is 1920 wide gives
                    // X=(1920-460)/2=730. A failure here is only logged and leaves the default
                    // placement.
                    var wa = ADWApp.MainWindow.DeviceIndependentLocation;
                    var sz = ADWApp.MainWindow.DeviceIndependentSize;
                    set.Location = new System.Drawing.Point(
                        (int)(wa.X + (sz.Width - 460) / 2),
                        (int)(wa.Y + sz.Height - 240));
                }
                catch (System.Exception ex)
                { Log.Write("search: place " + ex.Message); }
            }
            // Runs on every call, so reopening after Release shows the palette again and holds
            // focus in it while typing.
            set.Visible = true;
            set.KeepFocus = true;
            set.Activate(0);
            // box is non-null here because it is assigned before set in the block above.
            box!.FocusInput();
        }
        catch (System.Exception ex)
        {
            // Errors are logged and reported, not rethrown into the command.
            Log.Write("ELVABEX_FIND failed: " + ex);
            ErrorReport.Send("elvabex", "ELVABEX_FIND", ex.ToString());
        }
    }

    /// <summary>Puts keyboard focus back on the drawing: a chosen result should put the cursor on
    /// the sheet, not leave it waiting inside the palette.</summary>
    internal static void Release()
    {
        // Dropping KeepFocus before hiding lets the drawing take focus; a failure to focus the
        // view is ignored.
        if (set != null) { set.KeepFocus = false; set.Visible = false; }
        try { Utils.SetFocusToDwgView(); } catch { }
    }

    /// <summary>Runs one result: hands the hit to the command that does the work, and focus back
    /// to the drawing on the way out.</summary>
    internal static void Perform(SearchHit h)
    {
        // The command runs later, when AutoCAD picks it up, so the hit must wait in Pending until
        // Go reads it.
        Pending = h;
        Release();
        ADWApp.DocumentManager.MdiActiveDocument?.SendStringToExecute("_ELVABEX_FIND_GO ", true, false, false);
    }

    public static void Go()
    {
        // Reading and clearing Pending means each hit runs at most once; a stray _ELVABEX_FIND_GO
        // with nothing pending does nothing.
        var h = Pending;
        Pending = null;
        if (h == null) return;
        Log.Write("search: go " + h.Kind + " " + h.Id);
        // Split yields a pair: the first part keys sources and project items, and the second is an
        // optional sub-item that may be null.
        var (first, sub) = h.Split();
        switch (h.Kind)
        {
            case "source":
                // Only recognised sources run. Any sub-item becomes the single preset layer, and
                // unknown sources fall through to the message at the end.
                if (ImportBar.IsSource(first))
                {
                    ImportBar.Run(first, sub == null ? null : new PickerWindow.Preset { Layers = { sub } });
                    return;
                }
                break;
            case "category":
                // A category runs only if CategoryBar has an icon for it. A layer searches its own
                // Category with its Id as the layer.
                if (CategoryBar.IconOf(h.Id) != null) { CategoryBar.RunSearch(h.Id, null); return; }
                break;
            case "layer":
                if (CategoryBar.IconOf(h.Category) != null) { CategoryBar.RunSearch(h.Category, h.Id); return; }
                break;
            case "plan":
            case "plan_info":
                // Exactly one argument is non-null: a plan passes its Id, and plan_info passes a
                // card built from the hit.
                PlanCardRun.Run(h.Kind == "plan" ? h.Id : null, h.Kind == "plan_info" ? PlanCards.FromInfo(h) : null);
                return;
            case "project":
                ProjectPull.Run(h.Id, null, false);
                return;
            case "project_item":
                ProjectPull.Run(first, sub, false);
                return;
            case "stats":
                // An Id of "*" is passed on as null.
                StatsMapRun.Run(h.Id == "*" ? null : h.Id);
                return;
            case "block":
                Say("ספריית הבלוקים של ELVABEX תגיע בשלב הבא.");
                return;
        }
        // Reached by unknown kinds and by source, category or layer hits that failed their checks
        // above.
        Say("את התוצאה הזו עוד אי אפשר לפתוח מכאן: " + h.Title);
    }

    /// <summary>The glyph a result wears: a source its own, a category or layer its category's,
    /// plans, statistics and projects their own, and the site glyph otherwise.</summary>
    internal static string IconOf(SearchHit h)
    {
        // Makes the same source and category checks as Go, falling back to "site" or "cat-layers"
        // when they fail.
        string first = h.Split().Item1;
        return h.Kind switch
        {
            "source" => ImportBar.IsSource(first) ? first : "site",
            "category" or "layer" => CategoryBar.IconOf(h.Kind == "category" ? h.Id : h.Category) ?? "cat-layers",
            "plan" or "plan_info" => "plans",
            "stats" => "cat-analysis",
            "project" or "project_item" => "project",
            _ => "site",
        };
    }

    /// <summary>
    /// Shows an information box laid out right-to-left.
    /// </summary>
    private static void Say(string text)
        => Msg.Show(text, "ELVABEX", MessageBoxButton.OK, MessageBoxImage.Information,
                    MessageBoxResult.OK, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
}

/// <summary>The palette's content: input, status line and a popup list of results.</summary>
internal sealed class SearchBox : UserControl
{
    private readonly bool dark;
    private readonly TextBox input;
    private readonly TextBlock status;
    private readonly ListBox list;
    private readonly System.Windows.Controls.Primitives.Popup popup;
    /// <summary>
    /// Guards Run so a second Enter cannot start a search while one is in flight.
    /// </summary>
    private bool busy;

    public SearchBox(bool dark)
    {
        this.dark = dark;
        input = new TextBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        status = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                 Margin = new Thickness(8, 0, 0, 0) };
        list = new ListBox { MaxHeight = 320, BorderThickness = new Thickness(0) };
        // The same dictionary is merged again into the list frame below. The popup is not part of
        // this control's content, so its resource references would otherwise not resolve.
        var res = Theme.Load(dark);
        Resources.MergedDictionaries.Add(res);
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = Theme.Ui;
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "Floor");
        status.SetResourceReference(TextBlock.ForegroundProperty, "Dim");

        var body = new DockPanel { Margin = new Thickness(8, 6, 8, 6), LastChildFill = true };
        var glass = new Image { Source = Icons.Render("search", dark, 16),
            Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(glass, Dock.Left);
        // The glass docks to one side and the status to the other, with the sides mirrored by
        // right-to-left flow. The input is added last and fills the space between them.
        DockPanel.SetDock(status, Dock.Right);
        body.Children.Add(glass);
        body.Children.Add(status);
        body.Children.Add(input);
        Content = body;

        input.ToolTip = "חפשו שכבה, תוכנית (מספר או שם) או נתון של פרויקט, ולחצו Enter";

        var listFrame = new Border { BorderThickness = new Thickness(1), Child = list,
                                     FlowDirection = FlowDirection.RightToLeft };
        listFrame.Resources.MergedDictionaries.Add(res);
        listFrame.SetResourceReference(Border.BorderBrushProperty, "Line");
        listFrame.SetResourceReference(Border.BackgroundProperty, "Card");
        list.SetResourceReference(BackgroundProperty, "Card");

        // The list opens above the input and closes when the user clicks outside it.
        popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = input,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            StaysOpen = false,
            Child = listFrame,
        };

        input.PreviewKeyDown += OnKey;
        // Any edit hides the now stale results and clears the status.
        input.TextChanged += (s, e) => { popup.IsOpen = false; Say(""); };
        list.PreviewMouseLeftButtonUp += (s, e) =>
        {
            // The row's Tag holds the hit that RowOf stored there.
            if (list.SelectedItem is ListBoxItem chosen) Choose((SearchHit)chosen.Tag!);
        };
    }

    /// <summary>
    /// SelectAll lets the next keystroke replace the previous query.
    /// </summary>
    public void FocusInput()
    {
        input.Focus();
        Keyboard.Focus(input);
        input.SelectAll();
    }

    /// <summary>
    /// This is an async void handler, so Run catches its own exceptions.
    /// </summary>
    private async void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                // Enter runs the highlighted hit while the list is open; otherwise it starts a new
                // search.
                if (popup.IsOpen && list.SelectedItem is ListBoxItem chosen) Choose((SearchHit)chosen.Tag!);
                else await Run();
                break;
            case Key.Up:
            case Key.Down:
            {
                if (!popup.IsOpen || list.Items.Count == 0) return;
                e.Handled = true;
                int step = e.Key == Key.Down ? 1 : -1;
                // Clamps the selection to the list. With 5 rows, Down at index 4 stays at 4, and
                // Up at index 0 stays at 0.
                list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + step));
                list.ScrollIntoView(list.SelectedItem);
                break;
            }
            case Key.Escape:
                e.Handled = true;
                // The first Escape closes the list; the second hides the palette and returns focus
                // to the drawing.
                if (popup.IsOpen) popup.IsOpen = false;
                else SearchBar.Release();
                break;
        }
    }

    private async Task Run()
    {
        string q = input.Text.Trim();
        // Empty or whitespace-only queries are ignored.
        if (busy || q.Length == 0) return;
        try
        {
            if (!R3.Ready) { Say(R3.SignInFirst, error: true); return; }
            busy = true;
            Say("מחפש…");
            string? err = null;
            // Search.Find runs on the thread pool so the palette stays responsive. The
            // continuation resumes on the UI thread, where err can be read and controls touched.
            var answer = await Task.Run(() => Search.Find(q, null, out err));
            busy = false;
            // A null answer means the search failed, and err carries the message to show.
            if (answer == null) { Say(err!, error: true); return; }
            Show(answer);
        }
        catch (System.Exception ex)
        {
            // busy is cleared here too, so searching still works after an exception.
            busy = false;
            Log.Write("search failed: " + ex);
            ErrorReport.Send("elvabex", "search", ex.ToString());
            Say("השרת של ELVABEX לא ענה כרגיל", error: true);
        }
    }

    private void Show(SearchAnswer a)
    {
        // New rows replace the old ones, and the first warning, when present, takes the status
        // line's place ahead of the count.
        list.Items.Clear();
        foreach (var h in a.Hits)
            list.Items.Add(RowOf(h));
        if (a.Hits.Count == 0)
        {
            Say(a.Warnings.Count > 0 ? a.Warnings[0] : "לא נמצא כלום. נסו מילה אחרת.");
            return;
        }
        Say(a.Warnings.Count > 0 ? a.Warnings[0] : a.Hits.Count + " תוצאות");
        list.SelectedIndex = 0;
        // The popup is at least 320 wide, or as wide as the input if that is wider.
        popup.MinWidth = Math.Max(320, input.ActualWidth);
        popup.IsOpen = true;
    }

    private ListBoxItem RowOf(SearchHit h)
    {
        var row = new DockPanel { Margin = new Thickness(4, 3, 4, 3) };
        var icon = new Image
        {
            Source = Icons.Render(SearchBar.IconOf(h), dark, 16),
            Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var text = new StackPanel { Orientation = WpfOrientation.Horizontal };
        var title = new TextBlock { Text = h.Title, VerticalAlignment = VerticalAlignment.Center };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        text.Children.Add(title);
        // A subtitle row is added only when there is subtitle text, and it is cut with an ellipsis
        // past 420.
        if (h.Subtitle.Length > 0)
        {
            var sub = new TextBlock { Text = "  " + h.Subtitle, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 420 };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
            text.Children.Add(sub);
        }
        row.Children.Add(text);
        return new ListBoxItem { Content = row, Tag = h, Padding = new Thickness(4, 2, 4, 2) };
    }

    private void Choose(SearchHit h)
    {
        // The popup is closed first, then Perform hides the palette.
        popup.IsOpen = false;
        SearchBar.Perform(h);
    }

    private void Say(string text, bool error = false)
    {
        // A null text shows as empty.
        status.Text = text ?? "";
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }
}
