/*
 * Shows a modal dialog that asks which drawing item to save, under what file name, and into which
 * category folder, with an optional new subfolder. The caller reads Item, FileName, Category and
 * NewFolder only after ShowDialog returns true. The optional pick button also closes the dialog,
 * but sets Pick and a false result, so the caller must check Pick to tell it apart from a cancel.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin;

sealed class SaveWindow : Window
{
    /// <summary>
    /// Set only by a valid save; Category defaults to empty, meaning the main folder.
    /// </summary>
    public string Item;
    public string FileName;
    public string Category = "";
    public string NewFolder;
    public bool Pick;

    public SaveWindow(bool dark, string title, string icon, string itemLabel, List<string> items, string selected, List<string> dirs, bool installed, string pickText)
    {
        Theme.Apply(this, title + " - ELVABEX", dark);
        Width = 460;

        var root = new StackPanel();
        root.Children.Add(Theme.TitleBar(this, icon));

        var body = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        body.Children.Add(Theme.Styled(new TextBlock { Text = itemLabel + " מהשרטוט" }, "FieldLabel"));
        // items must hold at least one entry, because a selected value missing from the list falls
        // back to items[0].
        var item = SheetBar.Combo(items, items.Contains(selected) ? selected : items[0]);
        body.Children.Add(item);

        if (pickText != null)
        {
            var pick = new Button { Content = pickText, Height = 32, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 0, 12, 0) };
            // A false result makes ShowDialog return false, as a cancel does, and Pick is the only
            // sign of the difference.
            pick.Click += (s, e) => { Pick = true; DialogResult = false; };
            body.Children.Add(pick);
        }

        body.Children.Add(Theme.Styled(new TextBlock { Text = "שם הקובץ", Margin = new Thickness(0, 12, 0, 0) }, "FieldLabel"));
        var name = new TextBox { Text = item.SelectedItem as string ?? "", Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(name);

        /* Follow the chosen item while the name is untouched. */
        bool follow = true;
        // Only edits made while the box has keyboard focus stop the following, so text set by the
        // selection handler keeps it going.
        name.TextChanged += (s, e) => { if (name.IsKeyboardFocusWithin) follow = false; };
        item.SelectionChanged += (s, e) => { if (follow) name.Text = item.SelectedItem as string ?? ""; };

        body.Children.Add(Theme.Styled(new TextBlock { Text = "קטגוריה (תיקייה)", Margin = new Thickness(0, 12, 0, 0) }, "FieldLabel"));
        var folders = new List<string> { "התיקייה הראשית" };
        folders.AddRange(dirs ?? new List<string>());
        var cat = SheetBar.Combo(folders, "התיקייה הראשית");
        body.Children.Add(cat);

        body.Children.Add(Theme.Styled(new TextBlock { Text = "או קטגוריה חדשה בתוכה (לא חובה)", Margin = new Thickness(0, 12, 0, 0) }, "FieldLabel"));
        var fresh = new TextBox { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(fresh);

        if (installed)
        {
            var warn = Theme.Note("שימו לב: זו התיקייה שהותקנה עם ELVABEX, והתקנה מחדש מוחקת אותה. לספרייה של כל המשרד בחרו קודם תיקייה משותפת (\"בחר תיקייה…\").");
            warn.TextWrapping = TextWrapping.Wrap;
            warn.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(warn);
        }

        var status = Theme.Note("");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(status);

        var save = new Button { Content = "שמור בתיקייה", Height = 40, Margin = new Thickness(0, 12, 0, 0), IsDefault = true };
        save = Theme.Styled(save, "Primary");
        save.Click += (s, e) =>
        {
            // A name that Library.FileName reduces to empty, such as one made only of rejected
            // characters, keeps the dialog open with a message.
            if (Library.FileName(name.Text).Length == 0)       { status.Text = "תנו לקובץ שם."; return; }
            // The new category is checked only when it is not blank after trimming.
            if (fresh.Text.Trim().Length > 0 && Library.FileName(fresh.Text).Length == 0)
                               { status.Text = "שם הקטגוריה החדשה לא תקין."; return; }
            Item = item.SelectedItem as string;
            FileName = name.Text;
            // Index 0 is the added main-folder entry, which maps to an empty Category.
            Category = cat.SelectedIndex > 0 ? cat.SelectedItem as string : "";
            // Stored as typed, untrimmed.
            NewFolder = fresh.Text;
            DialogResult = true;
        };
        body.Children.Add(save);

        root.Children.Add(body);
        Content = root;
        // Focus starts in the name box.
        Loaded += (s, e) => name.Focus();
    }
}
