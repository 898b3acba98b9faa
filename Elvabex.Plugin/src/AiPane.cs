/*
 * Builds the assistant panel as a WPF control: a header with the model choice, a new-conversation
 * button and provider tabs, a scrolling conversation, and an input area with a cost line and send,
 * stop and attach buttons. Sending goes to AiRun for the ELVABEX server or to AiLocal for a local
 * provider, and is refused while either is working. The constructor registers the pane as
 * AiLocal.Pane. The public methods write into the conversation, and Idle restores the buttons when
 * a task ends. Every added element goes through Add, which keeps the newest item in view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// חלונית העוזר. שיחה חדשה, בחירת מודל, שורת עלות, וכפתור עצירה. מתחזקת שדה-טקסט
/// פעיל בזמן שדה הקליט לא שלה.
/// </summary>
internal sealed class AiPane : UserControl
{
    private readonly TextBox input;
    private readonly StackPanel chat;
    private readonly ScrollViewer scroll;
    private readonly TextBlock cost;
    private readonly RadioButton sonnet, opus;
    private readonly Button send, stop;
    // Who answers: the ELVABEX server's assistant, or the person's own assistant CLI (AiLocal),
    // whose state the chip shows.
    private Provider provider = Provider.Elvabex;
    /// <summary>
    /// Hidden at first; Choose hands it to AiLocal.Chip only while a local provider is selected, so
    /// the ELVABEX tab never shows it.
    /// </summary>
    private readonly StackPanel chip = new() { Margin = new Thickness(8, 0, 8, 4), Visibility = Visibility.Collapsed };
    private readonly Button attach;

    public AiPane(bool dark)
    {
        input = new TextBox
        {
            MinHeight = 56, MaxHeight = 140,
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        chat = new StackPanel { Margin = new Thickness(8) };
        cost = new TextBlock { FontSize = 11, FontFamily = Theme.Mono, Margin = new Thickness(8, 0, 8, 4),
                               TextWrapping = TextWrapping.Wrap };

        // The brush keys used below ("Floor", "Dim", "Field", "Line", "Card", "Error") are
        // resolved by reference against this dictionary, and the dark flag decides which one is
        // loaded.
        Resources.MergedDictionaries.Add(Theme.Load(dark));
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = Theme.Ui; FontSize = 13;
        SetResourceReference(BackgroundProperty, "Floor");
        cost.SetResourceReference(TextBlock.ForegroundProperty, "Dim");

        // Heights belong to the elements, widths do not: everything is allowed to take
        // every column, so the box fills the panel instead of the other way round.
        DockPanel top = new() { Margin = new Thickness(8, 8, 8, 4) };
        Image ai = new() { Source = Icons.Render("ai", dark, 16), Width = 16, Height = 16,
                           Margin = new Thickness(0, 0, 8, 0) };
        top.Children.Add(ai);
        StackPanel models = new() { Orientation = Orientation.Horizontal };
        sonnet = Theme.Styled(new RadioButton { Content = "Sonnet", GroupName = "elvabex-ai-model", IsChecked = true,
                                                ToolTip = "ברירת המחדל: מהיר וזול" }, "Seg");
        opus = Theme.Styled(new RadioButton { Content = "Opus", GroupName = "elvabex-ai-model",
                                              ToolTip = "חזק יותר, יקר יותר" }, "Seg");
        models.Children.Add(sonnet); models.Children.Add(opus);
        DockPanel.SetDock(models, Dock.Right);
        top.Children.Add(models);

        Button fresh = new()
        {
            Content = "שיחה חדשה", Height = 28, Padding = new Thickness(8, 0, 8, 0),
            ToolTip = "מתחילים שיחה בלי ההקשר של הקודמת",
        };
        fresh.Click += (s, e) =>
        {
            // A reset is ignored while either runner is working, so the context is never dropped
            // under a running task; otherwise both runners and OtherDrawings forget their context
            // before the visible chat and cost line are cleared.
            if (AiRun.Busy || AiLocal.Running) return;
            AiRun.Previous = null;
            AiLocal.NewConversation();
            OtherDrawings.NewConversation();
            chat.Children.Clear();
            cost.Text = "";
        };
        top.Children.Add(fresh);

        StackPanel head = new();
        head.Children.Add(top);
        StackPanel tabs = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 4) };
        // One tab per Provider value; only the tab equal to the starting provider begins checked,
        // and each handler passes its own loop value to Choose.
        foreach (var p in Enum.GetValues<Provider>())
        {
            var tab = Theme.Styled(new RadioButton { Content = LocalAi.Short(p), GroupName = "elvabex-ai-provider",
                                                     IsChecked = p == provider, ToolTip = LocalAi.Label(p) }, "Seg");
            tab.Checked += (s, e) => Choose(p);
            tabs.Children.Add(tab);
        }
        head.Children.Add(tabs);
        head.Children.Add(chip);
        AiLocal.Pane = this;

        scroll = new ScrollViewer { Content = chat, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        send = Theme.Styled(new Button
        {
            Content = "שלח", Height = 36, MinWidth = 72, IsDefault = true,
        }, "Primary");
        stop = new Button
        {
            Content = "עצור", Height = 36, MinWidth = 72, IsEnabled = false,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "עוצר אחרי הצעד הנוכחי. מחויב רק מה שכבר נעשה.",
        };
        send.Click += (s, e) => Send();
        // The button disables itself at once; a local run is stopped directly, while a server run
        // only gets a flag and a notice, so it ends after its current step.
        stop.Click += (s, e) =>
        {
            stop.IsEnabled = false;
            if (AiLocal.Running) { AiLocal.Stop(); return; }
            AiRun.StopAsked = true;
            Say("עוצר אחרי הצעד הנוכחי…");
        };
        input.PreviewKeyDown += (s, e) =>
        {
            // Plain Enter sends and is marked handled so the box never sees it; Enter with any
            // modifier falls through untouched.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; Send(); }
        };

        input.GotKeyboardFocus += (s, e) => AiRun.KeepFocus(true);
        input.ToolTip = "מה לשרטט? למשל: \"חדר 4 על 3 מטר עם דלת\". Enter שולח.";

        StackPanel bar = new() { Orientation = Orientation.Horizontal,
                                 Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        bar.Children.Add(send);
        bar.Children.Add(stop);
        attach = OtherDrawings.AttachButton(this);
        // Starts hidden because the ELVABEX tab is selected first; Choose shows it for local
        // providers.
        attach.Visibility = Visibility.Collapsed;
        bar.Children.Add(attach);

        StackPanel dock = new() { Margin = new Thickness(8) };
        dock.Children.Add(cost);
        dock.Children.Add(input);
        dock.Children.Add(bar);
        dock.Children.Add(Theme.Note("חיוב אחד בקיובים בסוף כל משימה. כל משימה = פעולת UNDO אחת."));

        DockPanel root = new();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(dock, Dock.Bottom);
        root.Children.Add(head);
        root.Children.Add(dock);
        // DockPanel fills the remaining space with its last child, so the scroll viewer must be
        // added after head and dock to take the middle.
        root.Children.Add(scroll);

        Content = root;
    }

    /// <summary>AutoCAD מחזיר פוקוס לתצוגה אחרי הרצת פקודה. בלי זה, ההקלדה הבאה נבלעת.</summary>
    public void FocusInput()
    {
        input.Focus();
        Keyboard.Focus(input);
    }

    private void Send()
    {
        string text = input.Text.Trim();
        // Whitespace-only text, or any runner still busy, sends nothing and leaves the box as
        // typed.
        if (text.Length == 0 || AiRun.Busy || AiLocal.Running) return;
        bool local = provider != Provider.Elvabex;
        // Only the server path needs an account; local providers skip this check.
        if (!local && !PluginApp.SignedIn()) { Say("עוזר ה-AI עובד אחרי התחברות לחשבון ELVABEX (כפתור SITE).", true); return; }
        // Anything but a checked Opus, including a null IsChecked, picks sonnet.
        string model = opus.IsChecked == true ? "opus" : "sonnet";
        if (local) OtherDrawings.Said(text);
        // OtherDrawings hears the text before AiLocal tries to send it; if AiLocal refuses, no
        // bubble is added and the input keeps its text.
        if (local && !AiLocal.Send(provider, text, model)) return;

        // The user's bubble, the cleared box and the button swap happen only once the request is
        // accepted; send stays disabled until Idle is called.
        Bubble(text, "Card", "Text", HorizontalAlignment.Right);
        input.Clear();
        send.IsEnabled = false;
        stop.IsEnabled = true;

        // The server run starts last, after the panel is already in its busy state.
        if (!local) AiRun.Begin(text, model);
    }

    /// <summary>A tab of the switcher: the ELVABEX assistant keeps its own path; a local one goes
    /// through AiLocal, which checks it now and draws its state in the chip.</summary>
    private void Choose(Provider p)
    {
        provider = p;
        // Hidden on every switch so a state drawn for one provider never lingers under another.
        chip.Visibility = Visibility.Collapsed;
        attach.Visibility = p == Provider.Elvabex ? Visibility.Collapsed : Visibility.Visible;
        AiLocal.Chip = p == Provider.Elvabex ? null : chip;
        if (p != Provider.Elvabex) { AiLocal.Chosen(p); AiLocal.Opened(); }   // opened on the ELVABEX tab, the local look starts here
    }

    /// <summary>The palette was opened: a local assistant looks at the machine (once).</summary>
    public void Opened()
    {
        if (provider != Provider.Elvabex) AiLocal.Opened();
    }

    /// <summary>Text added at the end of the input box, the caret after it.</summary>
    public void AppendInput(string text)
    {
        input.AppendText(text);
        // Moving the caret to the full length leaves the cursor after the appended text.
        input.CaretIndex = input.Text.Length;
        FocusInput();
    }

    /// <summary>
    /// Assistant replies sit on the opposite side from the user's bubbles and use the "Field"
    /// background instead of "Card".
    /// </summary>
    public void Ai(string text) => Bubble(text, "Field", "Text", HorizontalAlignment.Left);

    /// <summary>A card in the conversation (a proposed command with its save button).</summary>
    public void Card(UIElement content)
    {
        Border border = new()
        {
            Child = content, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 2, 0, 6), BorderThickness = new Thickness(1),
        };
        border.SetResourceReference(Border.BackgroundProperty, "Field");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        Add(border);
    }

    /// <summary>
    /// All steps become one dim line, for example ["wall", "door"] gives "• wall · door"; an empty
    /// list still adds the bullet alone.
    /// </summary>
    public void Steps(IEnumerable<string> steps) => Line("• " + string.Join(" · ", steps), "Dim");

    public void Say(string text, bool error = false)
    {
        // Null or empty text adds nothing, so callers can pass empty messages freely.
        if (string.IsNullOrEmpty(text)) return;
        Line(text, error ? "Error" : "Dim");
    }

    public void Cost(AiReply r)
    {
        string line = Elvabex.Core.Assistant.CostLine(r);
        // The cost line is replaced, not appended; an empty result leaves the previous text, and a
        // mock reply adds the demo marker.
        if (line.Length > 0) cost.Text = line + (r.Mock ? " · מצב דמו" : "");
    }

    public void Idle()
    {
        // Reverses the button swap made by Send, letting the next request through.
        send.IsEnabled = true;
        stop.IsEnabled = false;
    }

    private void Line(string text, string brush)
    {
        TextBlock t = new()
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Margin = new Thickness(2, 2, 2, 6),
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        Add(t);
    }

    private void Bubble(string text, string bg, string fg, HorizontalAlignment side)
    {
        TextBlock t = new() { Text = text, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, fg);
        Border border = new()
        {
            Child = t, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 2, 0, 6), HorizontalAlignment = side, MaxWidth = 320,
            BorderThickness = new Thickness(1),
        };
        border.SetResourceReference(Border.BackgroundProperty, bg);
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        Add(border);
    }

    private void Add(UIElement e)
    {
        chat.Children.Add(e);
        // Scrolling after each addition keeps the newest message visible.
        scroll.ScrollToEnd();
    }
}
