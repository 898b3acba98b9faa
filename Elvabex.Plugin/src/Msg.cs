/*
 * Shows a modal message dialog that takes the same arguments and returns the same results as
 * MessageBox.Show, drawn as a themed WPF window. Msg.Show builds a MsgWindow using the dark flag
 * from PluginApp.Dark(). If building it throws, Msg.Show uses the native MessageBox instead.
 * Otherwise it shows the window modally, either over the given owner or through AutoCAD's
 * ShowModalWindow. MsgWindow sets a default Result in its constructor and lets each button
 * overwrite it before closing, so Show can read Result once the modal call returns.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Elvabex.Core;
using WpfApplication = System.Windows.Application;

namespace Elvabex.Plugin;

/// <summary>
/// Themed stand-in for MessageBox — a borderless themed window with the
/// same button/result semantics as MessageBox.Show.
/// </summary>
internal static class Msg
{
    /// <summary>
    /// Passes a null owner, which sends the themed window through AutoCAD's modal call.
    /// </summary>
    public static MessageBoxResult Show(string text, string caption = "ELVABEX",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult def = MessageBoxResult.None,
        MessageBoxOptions options = MessageBoxOptions.None)
        => Show(null, text, caption, buttons, icon, def, options);

    /// <summary>
    /// The options argument only reaches the native fallback; the themed window does not use it.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult def = MessageBoxResult.None,
        MessageBoxOptions options = MessageBoxOptions.None)
    {
        MsgWindow win;
        try
        {
            // Any exception while building the window, including from the Theme helpers, lands in
            // the catch below, so the caller still gets an answer from the native box.
            win = new MsgWindow(PluginApp.Dark(), text, caption, buttons, icon, def);
        }
        catch (Exception ex)
        {
            // Styling failure must never break a dialog — fall back to native.
            Log.Write("msg: " + ex.Message);
            // Keeps the caller's owner in the fallback so the native box is parented the same way.
            return owner != null
                ? System.Windows.MessageBox.Show(owner, text, caption, buttons, icon, def, options)
                : System.Windows.MessageBox.Show(text, caption, buttons, icon, def, options);
        }
        if (owner != null)
        {
            // Caller explicitly named an owner.
            win.Owner = owner;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            win.ShowDialog();
        }
        else
        {
            // Default to AutoCAD's main window as the modal owner.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
        }
        // Closing the window without a button click returns the value preset in the constructor.
        return win.Result;
    }
}

internal sealed class MsgWindow : Window
{
    public MessageBoxResult Result { get; private set; }

    public MsgWindow(bool dark, string text, string caption,
        MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult def)
    {
        // Applies theme and caption before any content is built; the title bar below is built from
        // the same caption.
        Theme.Apply(this, caption, dark);

        var labels = buttons switch
        {
            MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
            MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            _ => new[] { MessageBoxResult.OK },
        };
        // A default that is not among the buttons becomes the first button, e.g. YesNo with def
        // Cancel or None makes Yes the default.
        if (!labels.Contains(def)) def = labels[0];
        // Presets the close-without-click answer as Cancel if offered, else No, else OK, so YesNo
        // gives No and OK gives OK.
        Result = labels.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
            : labels.Contains(MessageBoxResult.No) ? MessageBoxResult.No
            : MessageBoxResult.OK;

        var root = new System.Windows.Controls.DockPanel();
        var title = Theme.TitleBar(this, caption);
        // Title bar is docked first at the top, and the button row is added before the body,
        // because the DockPanel's last child, the body, fills the remaining space.
        System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Top);
        root.Children.Add(title);

        // Button row docked to the bottom, aligned right
        var btnRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 4, 20, 18),
        };
        System.Windows.Controls.Button? focus = null;
        foreach (var r in labels)
        {
            // OK, Yes and No get their own Hebrew labels, and any other result falls through to
            // the cancel label.
            var btn = new System.Windows.Controls.Button
            {
                Content = r == MessageBoxResult.OK ? "אישור"
                        : r == MessageBoxResult.Yes ? "כן"
                        : r == MessageBoxResult.No ? "לא" : "ביטול",
                Height = 36,
                MinWidth = 88,
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = r == def,
            };
            // Only the default button gets the Primary style and initial focus, and it is also
            // marked IsDefault so Enter presses it.
            if (r == def) { Theme.Styled(btn, "Primary"); focus = btn; }
            var answer = r;
            // Records this button's result, then closes, which ends ShowDialog or ShowModalWindow
            // in Msg.Show.
            btn.Click += (_, _) => { Result = answer; Close(); };
            btnRow.Children.Add(btn);
        }

        System.Windows.Controls.DockPanel.SetDock(btnRow, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(btnRow);

        // Message row: glyph in the first column, text in the second
        var body = new System.Windows.Controls.Grid { Margin = new Thickness(20, 20, 20, 16) };
        body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        // With no glyph the Auto first column has zero width, so the text starts at the left
        // margin.
        var sign = Sign(icon);
        if (sign != null) body.Children.Add(sign);

        var msg = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 13.5,
            LineHeight = 21,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        // A resource reference rather than a fixed brush, so the theme's Text colour applies.
        msg.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");
        // Scroll (not clip) when the text is taller than its share
        var scroll = new System.Windows.Controls.ScrollViewer
        {
            Content = msg,
            MaxHeight = 420,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
        };
        System.Windows.Controls.Grid.SetColumn(scroll, 1);
        body.Children.Add(scroll);

        root.Children.Add(body);
        Content = root;
        // Focus waits for Loaded, when the button belongs to a displayed window.
        if (focus != null) Loaded += (_, _) => focus.Focus();
    }

    /// <summary>
    /// WPF aliases share values, so Hand and Stop match Error, Exclamation matches Warning, and
    /// Asterisk matches Information; None returns null.
    /// </summary>
    private static System.Windows.FrameworkElement? Sign(MessageBoxImage icon)
    {
        // Circled mark (accent for info/question, error tone for error/warning)
        string glyph, tone;
        switch (icon)
        {
            case MessageBoxImage.Question: glyph = "?"; tone = "Accent"; break;
            case MessageBoxImage.Information: glyph = "i"; tone = "Accent"; break;
            case MessageBoxImage.Warning: glyph = "!"; tone = "Error"; break;
            case MessageBoxImage.Error: glyph = "×"; tone = "Error"; break;
            default: return null;
        }
        var t = new System.Windows.Controls.TextBlock
        {
            Text = glyph,
            FontFamily = Theme.Mono,
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, tone);
        // A 28 by 28 border with corner radius 14 draws a full circle around the glyph.
        var ring = new System.Windows.Controls.Border
        {
            Child = t,
            Width = 28,
            Height = 28,
            CornerRadius = new System.Windows.CornerRadius(14),
            BorderThickness = new Thickness(1.5),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        ring.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, tone);
        return ring;
    }
}
