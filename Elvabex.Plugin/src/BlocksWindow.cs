/*
 * Shows a dialog of block tiles loaded from a library folder and reports the user's choice through
 * public fields instead of a return value. The constructor builds the layout, then defers loading
 * to the Loaded event, where LibraryBar.Load hands back the tiles, the folder list and failure
 * information. Each tile is kept with its button in a shared list that a local Filter function
 * rescans whenever the category, the search text or the loaded set changes. Picking a tile closes
 * with DialogResult true, while choosing a folder or pressing the add button closes with false, so
 * the caller must read NewFolder and Add to tell those from a cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>ספריית הבלוקים: תצוגה מקדימה +
/// חיפוש, קטגוריות ושמירה לכל המשרד</summary>
internal sealed class BlocksWindow : Window
{
    /// <summary>
    /// Set only by a tile click, just before DialogResult becomes true.
    /// </summary>
    public LibBlock? Chosen;    /// <summary>הבלוק שנבחר להוספה</summary>
    public string? NewFolder;   /// <summary>תיקייה חדשה נבחרה</summary>
    public bool Add;            /// <summary>נבחר "הוסף לספרייה"</summary>
    /// <summary>
    /// Replaced by the list the loader reports; it stays empty if the window closes before loading
    /// completes.
    /// </summary>
    public List<string> Dirs = []; /// <summary>תיקיות הקובץ, לשמירה מאוחר יותר</summary>

    public BlocksWindow(bool dark, string folder, bool installed)
    {
        Theme.Apply(this, "בלוקים - ELVABEX", dark);
        LibraryBar.Size(this, 800);

        var root = new DockPanel();
        var title = Theme.TitleBar(this, "site");
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        // Picking another folder records it and closes the dialog at once.
        root.Children.Add(LibraryBar.FolderRow(folder, installed, p =>
        {
            NewFolder = p;
            DialogResult = false;
        }));

        // לפני חיפוש וטעינה, המארז כבר יושב במקומו
        var status = Theme.Note("");
        status.TextWrapping = TextWrapping.Wrap;
        var add = new Button
        {
            Content = "הוסף בלוק לספרייה",
            Height = 36,
            Margin = new(0, 8, 0, 0),
            IsEnabled = false,
            ToolTip = "בלוק מהשרטוט הזה נשמר בתיקייה כקובץ DWG, "
                + "לכל המשרד",
        };
        // Closes without choosing a block; the caller sees Add set.
        add.Click += (_, _) =>
        {
            Add = true;
            DialogResult = false;
        };
        var bottom = new StackPanel
        {
            Margin = new(16, 4, 16, 12),
        };
        bottom.Children.Add(status);
        bottom.Children.Add(add);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // The bottom panel is docked before main is added, because a DockPanel fills its remaining
        // space with its last child, which must be the scrolling tile area.
        root.Children.Add(bottom);

        var all = new
            List<(LibBlock Blk, Button Btn)>();
        var key = "";
        TextBox? text = null;
        // Refers to the same TextBlock as status; the load callbacks write progress and the final
        // notice into it.
        TextBlock? status2 = status;
        WrapPanel? grid = null;

        // A tile stays visible only when both its category matches the selected key and the search
        // text matches its name or category. An empty list makes this a no-op, so it is harmless
        // before loading finishes.
        void Filter()
        {
            foreach (var (Blk, Btn) in all)
            {
                Btn.Visibility = Library.InCategory(
                    Blk.Category, key)
                    && Library.Match(text!.Text,
                        [Blk.Name, Blk.Category])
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
        grid = new WrapPanel
        {
            Margin = new(12, 0, 12, 12),
        };
        main.Children.Add(new ScrollViewer
        {
            Content = grid,
            VerticalScrollBarVisibility =
                ScrollBarVisibility.Auto,
        });
        root.Children.Add(main);
        Content = root;

        // הטעינה אחרי שהחלון מוצג
        Loaded += (_, _) =>
        {
            text!.Focus();
            // The progress callback updates the status text, and the completion callback builds
            // the tiles.
            LibraryBar.Load(this, folder, Library.BlockFiles,
                LibraryDb.Blocks, p => status2!.Text = p,
                (tiles, dirs, failed, capped) =>
                {
                    Dirs = dirs;
                    // A null tile list is treated as empty, so no tiles are built, but the notice
                    // is still shown.
                    foreach (var t in tiles
                        ?? [])
                    {
                        var b = Tile(t);
                        all.Add((t, b)!);
                        grid.Children.Add(b);
                    }
                    // Categories are filled from the loaded tiles, so the category list only
                    // offers values that actually occur.
                    LibraryBar.FillCategories(cats,
                        all.Select(x => x.Blk.Category));
                    status2!.Text = LibraryBar.Notice(
                        tiles?.Count, failed, capped,
                        "קובצי DWG") ?? "";
                    // Enabled whenever loading returned a list, even an empty one, but left
                    // disabled when tiles is null.
                    add.IsEnabled = tiles != null;
                    // Applies any category or search text entered while loading was in progress.
                    Filter();
                });
        };
    }

    /// <summary>אריח בלוק: התמונה, השם והקטגוריה בקטן,
    /// השם והקובץ בכלי מידע</summary>
    private Button Tile(LibBlock t)
    {
        var stack = new StackPanel();
        var img = LibraryBar.Preview(t.Thumb, t.Lines,
            96, 56);
        img.Margin = new(0, 4, 0, 6);
        stack.Children.Add(img);
        stack.Children.Add(new TextBlock
        {
            Text = t.Name,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 120,
        });
        // The category line is added only for a non-empty category, which keeps uncategorised
        // tiles shorter.
        if (t.Category.Length > 0)
        {
            var c = Theme.Note(t.Category);
            c.HorizontalAlignment =
                HorizontalAlignment.Center;
            c.FontSize = 10;
            c.TextTrimming =
                TextTrimming.CharacterEllipsis;
            c.MaxWidth = 120;
            stack.Children.Add(c);
        }
        // Fixed 132 by 108 buttons let the WrapPanel lay tiles out in an even grid; the tooltip
        // shows the full name and file that the 120-wide labels may trim.
        var b = new Button
        {
            Content = stack,
            Width = 132,
            Height = 108,
            Margin = new(4),
            ToolTip = t.Name + "\n" + t.File,
        };
        b.Click += (_, _) =>
        {
            Chosen = t;
            DialogResult = true;
        };
        return b;
    }
}
