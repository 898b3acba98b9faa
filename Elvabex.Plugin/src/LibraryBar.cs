using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Winforms = System.Windows.Forms;

namespace Elvabex.Plugin;

/// <summary>The library of reusable blocks and sheets. Both live in a folder - the one installed
/// with the plugin or one the office has pointed at its own shared drive. Blocks are inserted
/// into the current drawing; sheets are imported into it as layouts.</summary>
internal static class LibraryBar
{
    /// <summary>Opens the block library; a chosen block is inserted with a point, a scale and a rotation.</summary>
    public static void Blocks()
    {
        Log.Write("cmd: blocks");
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            string folder;
            bool standard;
            while (true)
            {
                folder = LibraryDb.Folder("blocks", out standard);
                var w = new BlocksWindow(PluginApp.Dark(), folder, standard);
                bool ok = Application.ShowModalWindow(w) == true;
                if (w.NewFolder != null)
                {
                    Library.Choose("blocks", w.NewFolder == "" ? null : w.NewFolder);
                    continue;
                }
                if (w.Add)
                {
                    AddBlock(doc, folder, standard, w.Dirs);
                    continue;
                }
                if (!ok || w.Chosen == null)
                    return;
                Insert(doc, w.Chosen);
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Write("blocks failed: " + ex);
            ErrorReport.Send("elvabex", "blocks", ex.ToString());
            SheetBar.Say("הבלוק לא נוסף: " + ex.Message);
        }
    }

    private static void Insert(Document doc, LibBlock t)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        var id = LibraryDb.Define(db, t);

        var pr = ed.GetPoint("\nנקודת הכנסה של " + t.Name + ": ");
        if (pr.Status != PromptStatus.OK)
            return;

        // the scale is sticky: walking a façade wants one scale for the whole run
        var po = new PromptDoubleOptions("\nקנה מידה: ")
        {
            DefaultValue = scale,
            UseDefaultValue = true,
            AllowNegative = false,
            AllowZero = false,
        };
        var sc = ed.GetDouble(po);
        if (sc.Status != PromptStatus.OK)
            return;
        scale = sc.Value;

        var ao = new PromptAngleOptions("\nזווית סיבוב (Enter = 0): ")
        {
            BasePoint = pr.Value,
            UseBasePoint = true,
            AllowNone = true,  // Enter = 0 degrees, which is what you want most of the time
        };
        var ar = ed.GetAngle(ao);
        if (ar.Status != PromptStatus.OK && ar.Status != PromptStatus.None)
            return;
        var ucs = ed.CurrentUserCoordinateSystem;
        // Asked in UCS terms, but a block is placed in WCS - in a rotated UCS the student
        // would be rotating it around the wrong axes.
        var rotation = (ar.Status == PromptStatus.OK ? ar.Value : 0) + Math.Atan2(ucs.CoordinateSystem3d.Xaxis.Y, ucs.CoordinateSystem3d.Xaxis.X);

        var values = new Dictionary<string, string>();
        foreach (var (tag, prompt, def) in LibraryDb.Attributes(db, id))
        {
            var val = def;
            if (!SheetBar.Ask(ed, prompt, ref val))
                return;
            values[tag] = val;
        }

        LibraryDb.Place(db, id, pr.Value.TransformBy(ucs), scale, rotation, values);
        ed.WriteMessage("\nELVABEX: " + t.Name + " נוסף.\n");
    }

    /// <summary>Saves a block of the drawing into the folder. The block is chosen in the
    /// window, or picked in the drawing.</summary>
    private static void AddBlock(Document doc, string folder, bool installed, List<string> dirs)
    {
        var db = doc.Database;
        string pick = null;
        for (; ; )
        {
            var items = LibraryDb.BlockNames(db);
            if (items.Count == 0)
            {
                SheetBar.Say("אין בשרטוט הזה בלוקים להוספה.");
                return;
            }
            var w = new SaveWindow(PluginApp.Dark(), "הוסף בלוק לספרייה", "blocks", "הבלוק", items, pick, dirs, installed, "בחירה בשרטוט…");
            bool ok = Application.ShowModalWindow(w) == true;
            if (w.Pick)
            {
                var po = new PromptEntityOptions("\nבחרו בלוק בשרטוט: ");
                po.SetRejectMessage("\nזה לא בלוק.");
                po.AddAllowedClass(typeof(BlockReference), false);
                var pr = doc.Editor.GetEntity(po);
                if (pr.Status == PromptStatus.OK)
                    pick = LibraryDb.BlockOf(db, pr.ObjectId) ?? pick;
                continue;
            }
            if (!ok)
                return;
            var path = Library.SaveTarget(folder, w.Category, w.NewFolder, w.FileName, ".dwg");
            if (MayWrite(path))
            {
                try
                {
                    LibraryDb.SaveBlock(db, w.Item, path);
                }
                catch (Exception ex)
                {
                    Log.Write("blocks: save " + path + " " + ex);
                    SheetBar.Say("הבלוק לא נשמר בתיקייה: " + ex.Message);
                    return;
                }
                doc.Editor.WriteMessage("\nELVABEX: הבלוק " + w.Item + " נשמר ב-" + path + "\n");
                return;
            }
        }
    }

    public static void Sheets()
    {
        Log.Write("cmd: sheets");
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            string folder;
            bool standard;
            while (true)
            {
                folder = LibraryDb.Folder("sheets", out standard);
                var w = new SheetsWindow(PluginApp.Dark(), folder, standard, LibraryDb.LayoutNames(doc.Database));
                bool imported = Application.ShowModalWindow(w) == true;
                if (w.NewFolder != null)
                {
                    Library.Choose("sheets", w.NewFolder == "" ? null : w.NewFolder);
                    continue;
                }
                if (w.Quick)
                {
                    SheetBar.Scene();
                    return;
                }
                if (w.Save)
                {
                    SaveSheet(doc, folder, standard, w.Dirs);
                    continue;
                }
                if (!imported || w.Chosen.Count == 0)
                    return;
                Import(doc, w.Chosen);
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Write("sheets failed: " + ex);
            ErrorReport.Send("elvabex", "sheets", ex.ToString());
            SheetBar.Say("הגליון לא יובא: " + ex.Message);
        }
    }

    /// <summary>Copies one of this drawing's sheets and its frame into the folder, as a <c>.dwt</c>
    /// that opens as a fresh untitled drawing - which is what a template is for.</summary>
    private static void SaveSheet(Document doc, string folder, bool installed, List<string> dirs)
    {
        var items = LibraryDb.PaperLayouts(doc.Database);
        if (items.Count == 0)
        {
            SheetBar.Say("אין בשרטוט הזה גליונות לשמירה.");
            return;
        }
        string pick = null;
        try { pick = LayoutManager.Current.CurrentLayout; } catch { }

        for (; ; )
        {
            var w = new SaveWindow(PluginApp.Dark(), "שמור גליון לתיקייה", "sheet", "הגליון", items, pick, dirs, installed, null);
            if (Application.ShowModalWindow(w) != true)
                return;
            pick = w.Item;
            var path = Library.SaveTarget(folder, w.Category, w.NewFolder, w.FileName, ".dwt");
            if (!MayWrite(path))
                continue;
            string saved;
            try
            {
                saved = LibraryDb.SaveLayout(doc.Database, w.Item, path);
            }
            catch (Exception ex)
            {
                Log.Write("sheets: save " + path + " " + ex);
                SheetBar.Say("הגליון לא נשמר בתיקייה: " + ex.Message);
                return;
            }
            doc.Editor.WriteMessage("\nELVABEX: הגליון " + w.Item + " נשמר ב-" + saved + "\n");
            return;
        }
    }

    /// <summary>Asks before replacing: what's in the company folder is what everyone imports,
    /// so the one that's about to disappear is named, not just implied.</summary>
    private static bool MayWrite(string path)
    {
        if (path == null)
        {
            SheetBar.Say("שם הקובץ לא תקין.");
            return false;
        }
        return File.Exists(path) == false || Msg.Show(
            "הקובץ " + System.IO.Path.GetFileName(path) + " כבר קיים בתיקייה:\n" + path + "\n\nלהחליף אותו?",
            "ELVABEX", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No,
            System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign) == System.Windows.MessageBoxResult.Yes;
    }

    private static void Import(Document doc, List<(LibLayout Layout, string Category)> chosen)
    {
        var db = doc.Database;
        var taken = LibraryDb.LayoutNames(db);
        var made = new List<string>();
        var errors = new List<string>();
        LibraryDb.NoAutoViewport(() =>
        {
            foreach (var (l, category) in chosen)
            {
                var name = Library.LayoutName(category, l.Layout, taken);
                try
                {
                    made.Add(LibraryDb.Import(db, l, name));
                    taken.Add(name);
                }
                catch (Exception ex)
                {
                    Log.Write("sheets: import " + l.File + " / " + l.Layout + " " + ex);
                    errors.Add(l.Layout + ": " + ex.Message);
                }
            }
            if (made.Count > 0)
            {
                try { LayoutManager.Current.CurrentLayout = made.Last(); }
                catch (Exception ex) { Log.Write("sheets: open layout " + ex.Message); }
            }
        });
        var say = made.Count == 0 ? "לא יובא אף גליון."
            : "יובאו " + made.Count + " גליונות: " + string.Join(", ", made) + ".";
        if (errors.Count > 0)
            say += "\nלא יובאו:\n" + string.Join("\n", errors);

        doc.Editor.WriteMessage("\nELVABEX: " + say.Replace("\n", " ") + "\n");
        // the bar's own line is one line: when there is more to say than one result, it has to be said where it can be read
        if (errors.Count > 0)
            SheetBar.Say(say);
    }

    /// <summary>Reads a folder off the UI thread and posts back, or not at all if the window is gone.</summary>
    internal static void Load<T>(Window w, string folder, string[] exts,
        Func<LibFile, List<T>> read, Action<string> progress, Action<List<T>, List<string>, int, bool> done)
    {
        var closed = false;
        w.Closed += (_, _) => closed = true;
        progress("טוען...");
        // Off AutoCAD's UI thread, so the window stays clickable.
        var dirs = new List<string>();
        Task.Run(() => Library.Scan(folder, exts, dirs)).ContinueWith(t => w.Dispatcher.BeginInvoke(() =>
        {
            // Nothing to post to once the window has closed.
            if (closed)
                return;
            var files = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
            if (files == null)
            {
                done(null, dirs, 0, false);
                return;
            }
            var items = new List<T>();
            int i = 0, failed = 0;
            // Read file by file at background priority, with the status line counting,
            // so the window doesn't just sit there blank.
            void step()
            {
                if (closed)
                    return;
                if (i == files.Count)
                {
                    done(items, dirs, failed, files.Count >= 3000);
                    return;
                }
                var f = files[i++];
                try
                {
                    items.AddRange(read(f));
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Write("library: " + f.Path + " " + ex.Message);
                }
                progress("טוען... " + i + " / " + files.Count);
                w.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)step);
            }
            step();
        }));
    }

    /// <summary>What to say when a folder has nothing to show, or when the scan had to stop.</summary>
    internal static string? Notice(int? count, int failed, bool capped, string what)
    {
        if (count == null)
            // Neither "doesn't exist" nor "is empty": a drive that's offline - the share this is
            // meant for - reads as one of the two, and both are wrong about it.
            return "התיקייה לא נמצאה או שאינה זמינה כרגע (כונן רשת מנותק?). בחרו תיקייה אחרת.";
        var says = new List<string>();
        if (count == 0)
            says.Add("אין בתיקייה " + what + ".");
        if (failed > 0)
            says.Add(failed + " קבצים לא נקראו (הפרטים ביומן).");
        if (capped)
            says.Add("מוצגים רק " + 3000 + " הקבצים הראשונים (ועד " + 4 + " רמות של תיקיות).");
        return says.Count == 0 ? null : string.Join(" ", says);
    }

    /// <param name="pick">What the selected category's blocks are from. The "all" entry is an empty
    /// string: its path is "", and no real folder gets that name.</param>
    internal static ListBox CategoryList(Action<string> pick) => new ListBox
    {
        Width = 190,
        Margin = new Thickness(0, 4, 12, 12),
    }.Tee(l =>
    {
        l.SelectionChanged += (_, _) => pick((l.SelectedItem as ListBoxItem)?.Tag as string ?? "");
        DockPanel.SetDock(l, Dock.Left);
    });

    internal static void FillCategories(ListBox list, IEnumerable<string> items)
    {
        list.Items.Clear();
        foreach (var (path, label, depth, count) in Library.Categories(items))
        {
            var row = new TextBlock
            {
                Margin = new Thickness(depth * 14, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            row.Inlines.Add(new Run(label));
            var cnt = new Run("  " + count) { FontFamily = Theme.Mono, FontSize = 11 };
            cnt.SetResourceReference(TextElement.ForegroundProperty, "Dim");
            row.Inlines.Add(cnt);
            list.Items.Add(new ListBoxItem
            {
                Content = row,
                Tag = path,
                ToolTip = path.Length == 0 ? label : path,
            });
        }
        list.SelectedIndex = 0;
    }

    /// <summary>Searching outranks the folder picked: a student asking for "סינון" wants it, wherever it is.</summary>
    internal static (FrameworkElement Panel, TextBox Box) Search(ListBox cats)
    {
        var box = new TextBox { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        box.TextChanged += (_, _) =>
        {
            if (box.Text.Trim().Length > 0 && cats.SelectedIndex > 0)
                cats.SelectedIndex = 0;   // back to "all", so the filter has the whole list
        };
        var panel = new StackPanel { Margin = new Thickness(12, 4, 12, 8) }
            .Add(Theme.Styled(new TextBlock { Text = "חיפוש בכל התיקיות" }, "FieldLabel"))
            .Add(box);
        DockPanel.SetDock(panel, Dock.Top);
        return (panel, box);
    }

    /// <summary>Says where the library is, and lets the office point it at its own shared drive.
    /// The way back to the default folder is offered only when another folder is in use.</summary>
    internal static FrameworkElement FolderRow(string folder, bool installed, Action<string> pick)
    {
        var body = new StackPanel()
            .Add(Theme.Styled(new TextBlock { Text = installed ? "התיקייה שהותקנה עם ELVABEX" : "תיקיית המשרד" }, "FieldLabel"))
            .Add(Theme.Note(folder).Tee(t =>
            {
                t.FontFamily = Theme.Mono;
                t.FlowDirection = FlowDirection.LeftToRight;
                t.TextAlignment = TextAlignment.Right;
                t.TextWrapping = TextWrapping.Wrap;
            }));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var choose = new Button { Content = "בחר תיקייה…", Height = 32, Padding = new Thickness(12, 0, 12, 0) };
        choose.Click += (_, _) =>
        {
            // A real folder dialog, not another text box: the folder is meant to be the
            // office's shared drive, and nobody types one of those correctly.
            using var dlg = new Winforms.FolderBrowserDialog
            {
                Description = "תיקייה לכל המשרד (למשל בכונן המשותף)",
                SelectedPath = folder,
                ShowNewFolderButton = true,
            };
            if (dlg.ShowDialog() == Winforms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                pick(dlg.SelectedPath);
        };
        row.Add(choose);
        if (!installed)
        {
            var std = new Button { Content = "תיקיית ברירת המחדל", Height = 32, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(8, 0, 0, 0) };
            std.Click += (_, _) => pick("");
            row.Add(std);
        }
        return Theme.Section(null, body.Add(row)).Tee(b => DockPanel.SetDock(b, Dock.Top));
    }

    /// <summary>What a file looks like before it's been clicked: the AutoCAD thumbnail if there is
    /// one, otherwise the block's own geometry.</summary>
    internal static FrameworkElement Preview(BitmapSource? thumb, List<List<Point2d>>? lines, double w, double h)
    {
        if (thumb != null)
            return new System.Windows.Controls.Image { Source = thumb, Width = w, Height = h, Stretch = Stretch.Uniform };
        var g = new PathGeometry();
        // WCS Y is up; the canvas's is down, so Y is flipped.
        foreach (var figure in (lines ?? new()).Where(f => f.Count >= 2))
        {
            var pf = new PathFigure { StartPoint = new Point(figure[0].X, -figure[0].Y), IsFilled = false };
            foreach (var p in figure.Skip(1))
                pf.Segments.Add(new LineSegment(new Point(p.X, -p.Y), true));
            g.Figures.Add(pf);
        }
        g.Freeze();
        var path = new System.Windows.Shapes.Path
        {
            Data = g,
            Width = w,
            Height = h,
            // One scale for both axes: two independent stretches would turn a door swing into
            // an ellipse once the window it was re-used in stops happening to be square.
            Stretch = Stretch.Uniform,
            StrokeThickness = 1
        };
        path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");
        return path;
    }

    /// <summary>Gives a library window a fixed width and a height that fits the working area.</summary>
    internal static void Size(Window w, double width)
    {
        w.Width = width;
        w.SizeToContent = SizeToContent.Manual;
        w.Height = Math.Max(480, Math.Min(680, SystemParameters.WorkArea.Height - 80));
    }

    private static double scale = 1;
}
