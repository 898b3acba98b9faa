/*
 * Builds the file-insertion dialog. It shows the file name, plus a page/sheet picker, an
 * Attach/Overlay choice and an object-snap checkbox, each depending on the constructor arguments.
 * The caller reads Item, Overlay and Snap after the dialog returns true. They are written only in
 * the continue button's handler, so if the dialog is closed any other way they keep their initial
 * values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Elvabex.Plugin;

/// <summary>אפשרויות הכנסת קובץ: בחירת עמוד/גיליון, וב-DWG — Attach או
/// Overlay.</summary>
internal sealed class OptionsWindow : Window
{
    /// <summary>
    /// Zero-based index into items; it stays 0 when the picker is not shown.
    /// </summary>
    public int Item;
    public bool Overlay;
    public bool Snap = true;

    public OptionsWindow(bool dark, string path, List<string> items, bool dwg, bool vector)
    {
        Theme.Apply(this, "הכנסת קובץ - ELVABEX", dark);
        var root = new DockPanel();
        var title = Theme.TitleBar(this, "site");
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        var body = new StackPanel();

        body.Children.Add(Theme.Section("קובץ", new TextBlock
        {
            Text = System.IO.Path.GetFileName(path),
            TextWrapping = TextWrapping.Wrap
        }));

        ComboBox? combo = null;
        // The picker appears only with two or more entries, so a null or single-entry list leaves
        // Item at 0.
        if (items != null && items.Count > 1)
        {
            combo = new ComboBox { Height = 36, ItemsSource = items, SelectedIndex = 0 };
            body.Children.Add(Theme.Section("איזה עמוד / גיליון", combo));
        }

        RadioButton? overlay = null;
        if (dwg)
        {
            var p = new StackPanel();
            var attach = new RadioButton { Content = "Attach — נכנס גם כשהשרטוט הזה עצמו מוכנס כ-XREF", GroupName = "x", IsChecked = true };
            overlay = new RadioButton { Content = "Overlay — רק בשרטוט הזה", GroupName = "x" };
            p.Children.Add(attach);
            p.Children.Add(overlay);
            body.Children.Add(Theme.Section("XREF", p));
        }

        CheckBox? snap = null;
        if (vector)
        {
            var p = new StackPanel();
            snap = new CheckBox { Content = "הצמדה לאובייקטים שבקובץ (OSNAP)", IsChecked = true };
            p.Children.Add(snap);
            p.Children.Add(Theme.Note("אחרי ההכנסה, בשורת הפקודה: 1) קו שאורכו ידוע ואורכו האמיתי, 2) חץ צפון, 3) נקודה והקואורדינטות שלה ברשת ישראל. כל שלב אפשר לדלג ב-Enter. גלגלת העכבר מתקרבת תוך כדי."));
            body.Children.Add(Theme.Section("יישור", p));
        }

        var ok = new Button { Content = "המשך", Height = 40, IsDefault = true };
        ok = Theme.Styled(ok, "Primary");
        var bar = new StackPanel { Margin = new Thickness(16) };
        bar.Children.Add(ok);
        // The bar is added before body because DockPanel's last child fills the remaining space,
        // and that space should go to body.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(body);
        Content = root;

        ok.Click += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, so Math.Max clamps it to 0. With no
            // picker, the ?? yields 0.
            Item = Math.Max(0, combo?.SelectedIndex ?? 0);
            Overlay = overlay?.IsChecked == true;
            // Comparing with != false makes an undetermined checkbox count as on, and leaves Snap
            // true when vector was false.
            Snap = snap?.IsChecked != false;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        };
    }
}
