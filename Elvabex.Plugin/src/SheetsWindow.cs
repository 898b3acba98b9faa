/*
 * Shows a dialog listing sheet layouts found in a library folder, lets the user tick several and
 * name each, and reports the result through public fields. Construction builds the layout and
 * defers loading to the Loaded event, where each loaded layout becomes a row holding a checkbox, a
 * name box and an optional thumbnail. A shared list of rows is rescanned by a local Filter
 * function on every category, search or load change. The import button gathers the ticked rows
 * into Chosen and closes with true, while the folder, save and quick-sheet buttons close with
 * false and leave the caller to read NewFolder, Save or Quick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>ספריית הגליונות: תצוגה מקדימה, חיפוש,
/// קטגוריות והוספת הגליון לשרטוט לאחר הבחירה
/// או שמירה לכל המשרד</summary>
internal sealed class SheetsWindow : Window
{
    /// <summary>הגליונות שסומנו כשהפיקה אושרה, כל אחד עם
    /// השם שלו בשרטוט</summary>
    public readonly List<(LibLayout Layout, string Name)> Chosen =
        [];
    /// <summary>
    /// Picking another folder sets this and closes the dialog immediately.
    /// </summary>
    public string? NewFolder;   /// <summary>תיקייה חדשה נבחרה</summary>
    public bool Quick;          /// <summary>גליון מהיר מבוקש</summary>
    public bool Save;           /// <summary>נבחר "שמור גליון לתיקייה"</summary>
    public List<string> Dirs = []; /// <summary>תיקיות הקובץ, לשמירה מאוחר יותר</summary>

    public SheetsWindow(bool dark, string folder,
        bool installed, List<string> existing)
    {
        Theme.Apply(this, "גליון - ELVABEX", dark);
        LibraryBar.Size(this, 760);

        var root = new DockPanel();
        var title = Theme.TitleBar(this, "sheet");
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        // Same close-with-false pattern as the save and quick-sheet buttons.
        root.Children.Add(LibraryBar.FolderRow(folder, installed, p =>
        {
            NewFolder = p;
            DialogResult = false;
        }));

        // לפני חיפוש וטעינה, המארז כבר יושב במקומו
        var status = Theme.Note("");
        status.TextWrapping = TextWrapping.Wrap;
        // IsDefault lets Enter trigger the import; it starts disabled until at least one row has
        // loaded.
        var go = Theme.Styled(new Button
        {
            Content = "ייבא לשרטוט",
            Height = 40,
            Margin = new(0, 8, 0, 0),
            IsDefault = true,
            IsEnabled = false,
        }, "Primary");
        var save = new Button
        {
            Content = "שמור גליון לתיקייה",
            Height = 32,
            Padding = new(12, 0, 12, 0),
            IsEnabled = false,
            ToolTip = "גליון מהשרטוט הזה נשמר בתיקייה כתבנית DWT, "
                + "לכל המשרד",
        };
        save.Click += (_, _) =>
        {
            Save = true;
            DialogResult = false;
        };
        var quick = new Button
        {
            Content = "גליון מהיר: מסגרת, מקרא וחץ צפון סביב התצוגה",
            Height = 32,
            Padding = new(12, 0, 12, 0),
            Margin = new(8, 0, 0, 0),
            ToolTip = "הגליון האוטומטי של ELVABEX (ELVABEX_SHEET)",
        };
        quick.Click += (_, _) =>
        {
            Quick = true;
            DialogResult = false;
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(0, 8, 0, 0),
        };
        actions.Children.Add(save);
        actions.Children.Add(quick);
        var bottom = new StackPanel
        {
            Margin = new(16, 4, 16, 12),
        };
        bottom.Children.Add(status);
        bottom.Children.Add(go);
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Added before main so the DockPanel's last child, the scrolling list, fills the rest of
        // the window.
        root.Children.Add(bottom);

        var picks =
            new List<(CheckBox Cb, TextBox Name, LibLayout Lay,
                FrameworkElement Row)>();
        var key = "";
        TextBox? text = null;
        TextBlock? status2 = status;
        StackPanel? list = null;

        // A row is shown only when its category matches the selected key and the search text
        // matches its layout name, file name or category. Hiding a row does not untick it.
        void Filter()
        {
            foreach (var (_, Name, Lay, Row) in picks)
            {
                Row.Visibility =
                    Library.InCategory(Lay.Category, key)
                    && Library.Match(text!.Text,
                        [Lay.Layout, Lay.FileName, Lay.Category])
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }
        }

        var cats = LibraryBar.CategoryList(k =>
        {
            key = k;
            Filter();
        });
        root.Children.Add(cats);

        var (bar, tb) = LibraryBar.Search(cats);
        text = tb;
        text.TextChanged += (_, _) => Filter();
        var main = new DockPanel();
        main.Children.Add(bar);
        list = new StackPanel
        {
            Margin = new(12, 0, 12, 12),
        };
        main.Children.Add(new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility =
                ScrollBarVisibility.Auto,
        });
        root.Children.Add(main);
        Content = root;

        // הטעינה אחרי שהחלון מוצג
        Loaded += (_, _) =>
        {
            text!.Focus();
            LibraryBar.Load(this, folder, Library.SheetFiles,
                LibraryDb.Layouts, p => status2!.Text = p,
                (rows, dirs, failed, capped) =>
                {
                    Dirs = dirs;
                    // Starts from the drawing's existing layout names and grows with each
                    // suggestion, so every suggested name is computed against the existing names
                    // plus those already suggested for earlier rows.
                    var names = new List<string>(existing);
                    foreach (var s in rows ?? [])
                    {
                        var p = new DockPanel
                        {
                            Margin = new(0, 4, 0, 4),
                        };
                        // The thumbnail is optional and docked right, so rows without one just
                        // give the text more width.
                        if (s.Thumb != null)
                        {
                            var img = LibraryBar.Preview(
                                s.Thumb, null, 64, 44);
                            img.Margin = new(0, 0, 8, 0);
                            DockPanel.SetDock(img,
                                Dock.Right);
                            p.Children.Add(img);
                        }

                        // For example, category "Plans", file "A.dwt" and layout "S1" give "Plans
                        // / A.dwt · S1"; with an empty category the label is "A.dwt · S1".
                        var label = (s.Category.Length > 0
                            ? s.Category + " / " : "")
                            + s.FileName + " · " + s.Layout;
                        var cb = new CheckBox
                        {
                            Content = label,
                            VerticalAlignment =
                                VerticalAlignment.Center,
                        };
                        DockPanel.SetDock(cb, Dock.Top);
                        p.Children.Add(cb);

                        // As the last child of the row's DockPanel it fills the space under the
                        // checkbox; it is editable only while the row is ticked.
                        var name = new TextBox
                        {
                            Text = Library.LayoutName(
                                s.Layout, s.Layout, names),
                            Height = 30,
                            Margin = new(24, 4, 0, 0),
                            IsEnabled = false,
                            ToolTip = "שם הגליון בשרטוט",
                        };
                        names.Add(name.Text);
                        cb.Checked += (_, _) =>
                            name.IsEnabled = true;
                        cb.Unchecked += (_, _) =>
                            name.IsEnabled = false;
                        p.Children.Add(name);
                        picks.Add((cb, name, s, p));
                        list.Children.Add(p);
                    }
                    LibraryBar.FillCategories(cats,
                        picks.Select(x => x.Lay.Category));
                    status2!.Text = LibraryBar.Notice(
                        rows?.Count, failed, capped,
                        "קובצי DWT או DWG עם גליונות") ?? "";
                    // Import needs at least one row, while saving only needs the load to have
                    // returned a list, even an empty one.
                    go.IsEnabled = picks.Count > 0;
                    save.IsEnabled = rows != null;
                    // Applies any category or search text entered while loading was running.
                    Filter();
                });
        };

        // Chosen is rebuilt from scratch on each click, in list order, and includes ticked rows
        // currently hidden by the filter. Each entry takes the name box's current text, including
        // any edits.
        go.Click += (_, _) =>
        {
            Chosen.Clear();
            foreach (var (cb, nm, s, _) in picks)
            {
                if (cb.IsChecked == true)
                {
                    Chosen.Add((s, nm.Text));
                }
            }
            // With nothing ticked the dialog stays open and shows a prompt in the status line
            // instead of closing.
            if (Chosen.Count == 0)
            {
                status2!.Text = "סמנו לפחות גליון אחד.";
                return;
            }
            DialogResult = true;
        };
    }
}
