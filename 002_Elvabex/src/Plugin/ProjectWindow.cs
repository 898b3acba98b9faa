/*
 * A dialog that loads the user's projects on a worker thread, then fetches the selected project's
 * manifest and lists its geometry and table items as checkboxes, its files and two upload buttons.
 * Changing the project rebuilds everything through Load, and each upload goes through Send, which
 * reloads the same project afterwards. Pull gathers the ticked item keys, decides a shift when the
 * drawing has no offset, fetches the data and closes with a true result. The caller then reads
 * Pulled and NewOffset. The busy flag, set through Busy, stops uploads and pulls from overlapping
 * while a worker call runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// Top to bottom: the project, the data it holds, the files it holds, and one button that
/// pulls what is ticked. Until the pull the drawing is untouched.
/// </summary>
internal sealed class ProjectWindow : Window
{
    private readonly StackPanel body = new();
    private readonly StackPanel items = new();
    private readonly ComboBox projects = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };
    private readonly Button pull = new() { Content = "משוך לשרטוט", Height = 40, IsEnabled = false };
    /// <summary>
    /// Holds one checkbox per manifest item, with its Tag holding the item key; the list is rebuilt
    /// on every Load and read by Pull and Busy.
    /// </summary>
    private readonly List<CheckBox> boxes = [];
    /// <summary>
    /// The drawing's existing offset, or null when it has none; only a null offset brings in the
    /// ITM section and the shift decision in Pull.
    /// </summary>
    private readonly double[]? offset;
    private readonly bool canAlign;
    private readonly Func<Window, string, double[]?>? pickPoint;
    /// <summary>
    /// Stays null when the ITM section is not built.
    /// </summary>
    private RadioButton? real;
    private Manifest? manifest;
    private bool busy;

    public Pulled? Pulled;
    public double[]? NewOffset;   // set when the drawing was not on ITM
    public string? PresetProject; // chosen from the search
    public string? PresetItem;    // cleared after its first use

    public bool FocusUpload;                           // open straight onto the upload button
    public Func<string>? SaveCopy;                     // saves the current drawing to a path, or throws

    public ProjectWindow(bool dark, double[]? offset, bool canAlign, Func<Window, string, double[]?>? pickPoint)
    {
        this.offset = offset;
        this.canAlign = canAlign;
        this.pickPoint = pickPoint;

        Theme.Apply(this, "נתוני פרויקט - ELVABEX", dark);
        // Uses the work area height less 80, but never less than 480, so the window fits the
        // screen and the body scrolls instead.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

        var dock = new DockPanel();
        var title = Theme.TitleBar(this, "site");
        DockPanel.SetDock(title, Dock.Top);
        dock.Children.Add(title);

        var footer = new StackPanel { Margin = new Thickness(16) };
        footer.Children.Add(status);
        footer.Children.Add(Theme.Styled(pull, "Primary"));
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        dock.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = dock;

        body.Children.Add(Theme.Section("פרויקט", projects));
        body.Children.Add(items);

        if (offset is null && canAlign)
        {
            body.Children.Add(ItmSection());
        }

        pull.Click += async (_, _) => await Pull();
        projects.SelectionChanged += async (_, _) => await Load(projects.SelectedItem as ProjectRef);

        Say("טוען את הפרויקטים…");
        Loaded += async (_, _) =>
        {
            string? err = null;
            // Runs the fetch off the UI thread; a null list means failure, and err then carries
            // the message.
            var list = await Task.Run(() => ProjectData.Projects(out err));
            if (list is null)
            {
                Say(err!, error: true);
                return;
            }
            if (list.Count == 0)
            {
                Say("אין לך עדיין פרויקטים ב-ELVABEX.", error: true);
                return;
            }

            Say("");
            projects.ItemsSource = list;
            // FindIndex gives -1 when PresetProject is absent, so the first project is chosen.
            // Setting the index raises SelectionChanged, which runs Load.
            projects.SelectedIndex = Math.Max(0, list.FindIndex(p => p.Id == PresetProject));
        };
    }

    /// <summary>Only when the drawing is not on ITM: the true coordinates, or a shift to a picked point.</summary>
    private Border ItmSection()
    {
        var panel = new StackPanel();
        var intro = Theme.Note("לשרטוט הזה אין עוגן ברשת ישראל. איך למקם את נתוני הפרויקט?");
        intro.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(intro);
        // Both radios share the group itm, and only the first is kept, since its checked state
        // alone tells the two options apart.
        panel.Children.Add(real = new RadioButton { Content = "הכנס בקואורדינטות האמיתיות", IsChecked = true, GroupName = "itm" });
        panel.Children.Add(new RadioButton { Content = "יישר לנקודה שאבחר (נקודת האתר)", GroupName = "itm" });
        panel.Children.Add(Theme.Note("הזזה בלבד, בלי סיבוב. שרטוט מסובב מיישרים אחר כך עם ALIGN."));
        return Theme.Section("השרטוט לא ברשת ישראל (ITM)", panel)!;
    }

    // ------------------------------------------------------------------
    // What is in the project
    // ------------------------------------------------------------------
    private async Task Load(ProjectRef? p)
    {
        if (p is null)
        {
            return;
        }
        // Clears everything from the previous project first, so Pull cannot act on stale boxes or
        // a stale manifest while the new one loads.
        items.Children.Clear();
        boxes.Clear();
        manifest = null;
        pull.IsEnabled = false;
        Busy(true, "בודק מה יש בפרויקט…");

        string? err = null;
        var data = await Task.Run(() => ProjectData.Manifest(p.Id, out err));
        Busy(false, "");
        // The user may have picked another project during the await, so a late answer for the old
        // one is dropped.
        if (projects.SelectedItem != (object)p)
        {
            return;
        }
        if (data is null)
        {
            Say(err!, error: true);
            return;
        }
        manifest = data;
        Say("");

        var groups = new[] { ("geometry", "גיאומטריה"), ("tables", "טבלאות") };
        foreach (var (group, label) in groups)
        {
            var stack = new StackPanel();
            foreach (var item in data.Items.Where(i => i.Group == group))
            {
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
                // The count shows only for ready items with more than one, so a ready item with
                // Count 3 reads as its name followed by (3). Items that are not ready get a
                // disabled, unticked box.
                var box = new CheckBox
                {
                    Content = item.Name + (item.Ready && item.Count > 1 ? $" ({item.Count})" : ""),
                    IsChecked = item.Ready,
                    IsEnabled = item.Ready,
                    Tag = item.Key,
                };
                row.Children.Add(box);
                if (!item.Ready)
                {
                    var note = Theme.Note((item.State == "pending" ? "ממתין · " : "לא זמין · ") + item.Reason);
                    note.Margin = new Thickness(24, 0, 0, 0);
                    row.Children.Add(note);
                }
                boxes.Add(box);
                stack.Children.Add(row);
            }
            items.Children.Add(Theme.Section(label, stack));
        }

        items.Children.Add(FilesSection(p, data));

        pull.IsEnabled = boxes.Any(b => b.IsEnabled);
        // Set only after loading, so Enter pulls.
        pull.IsDefault = true;

        // From a search result: tick only the asked item, and pull it straight away.
        if (PresetItem is not null && p.Id == PresetProject)
        {
            foreach (var b in boxes)
            {
                // Ticks only the enabled box whose key matches, which means an item that is not
                // ready is never ticked this way.
                b.IsChecked = b.IsEnabled && (string)b.Tag == PresetItem;
            }
            // Pulls at once only when the drawing already has an offset; otherwise the user must
            // first choose how to place the data.
            var go = offset is not null && boxes.Any(b => b.IsChecked == true);
            // Cleared before the pull, so later reloads, such as the one after an upload, neither
            // re-tick nor re-pull.
            PresetItem = null;
            if (go)
            {
                await Pull();
            }
        }
    }

    /// <summary>The files the project holds, and where to send the current drawing.</summary>
    private Border FilesSection(ProjectRef p, Manifest data)
    {
        var stack = new StackPanel();
        if (data.Files.Count == 0)
        {
            stack.Children.Add(Theme.Note("עוד לא הועלו קבצים."));
        }
        // Lists at most eight files; with 11 files, eight rows appear and a note counts the other
        // 3.
        foreach (var f in data.Files.Take(8))
        {
            stack.Children.Add(new TextBlock
            {
                Text = f.ToString(), FontSize = 12, Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        if (data.Files.Count > 8)
        {
            stack.Children.Add(Theme.Note($"ועוד {data.Files.Count - 8} קבצים"));
        }

        var up = new Button
        {
            Content = "העלאה לפרויקט…", Height = 36, Margin = new Thickness(0, 8, 0, 0),
        };
        up.Click += async (_, _) => await Upload(p);
        stack.Children.Add(up);

        var cur = new Button { Content = "העלאת השרטוט הנוכחי", Height = 36, Margin = new Thickness(0, 8, 0, 0) };
        cur.Click += async (_, _) => await UploadCurrent(p);
        stack.Children.Add(cur);

        if (FocusUpload)
        {
            FocusUpload = false;
            // Queued on the dispatcher so focusing runs after the section has been added to the
            // window. FocusUpload is cleared, so only the first load does this.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                up.Focus();
                up.BringIntoView();
            }));
            Say("בחרו פרויקט ולחצו \"העלאה לפרויקט…\".");
        }
        return Theme.Section("קבצים בפרויקט", stack)!;
    }

    private async Task Upload(ProjectRef p)
    {
        if (busy)
        {
            return;
        }
        var dlg = new OpenFileDialog
        {
            Title = $"העלאה לפרויקט {p.Name}",
            Filter = "קבצים לפרויקט|*.dxf;*.dwg;*.zip;*.shp;*.kml;*.kmz;*.geojson;*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.tif;*.tiff",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        await Send(p, dlg.FileName);
    }

    /// <summary>
    /// Saves a copy of the current drawing, uploads it, and removes the copy's folder afterwards.
    /// </summary>
    private async Task UploadCurrent(ProjectRef p)
    {
        if (busy)
        {
            return;
        }
        string path;
        try
        {
            // If SaveCopy throws, the error is logged, reported and shown, and nothing is
            // uploaded.
            path = SaveCopy!();
        }
        catch (Exception ex)
        {
            Log.Write("upload: copy failed: " + ex);
            ErrorReport.Send("elvabex", "upload: copy", ex.ToString());
            Say($"לא הצלחתי לשמור עותק של השרטוט: {ex.Message}", error: true);
            return;
        }
        try
        {
            await Send(p, path);
        }
        finally
        {
            try
            {
                // Deletes the whole folder holding the copy, not just the file, whether or not the
                // upload succeeded. Errors from the delete are swallowed so they never replace the
                // upload's outcome.
                System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(path)!, recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>One file, to the project, and the project reloaded.</summary>
    private async Task Send(ProjectRef p, string path)
    {
        var name = System.IO.Path.GetFileName(path);
        Busy(true, $"מעלה את {name}…");
        string? err = null;
        // Returns the uploaded file record, or null with err set.
        var file = await Task.Run(() => ProjectData.Upload(p.Id, path, out err));
        Busy(false, "");
        if (file is null)
        {
            Say($"ההעלאה נכשלה: {err}", error: true);
            return;
        }
        Log.Write($"upload: {p.Id} {file.Size} bytes");

        // Reloading rebuilds the item and file lists. The success message is set after it so
        // Load's own status text does not overwrite it.
        await Load(p);
        Say($"הועלה לפרויקט: {file}");
    }

    // ------------------------------------------------------------------
    // Pulling
    // ------------------------------------------------------------------
    private async Task Pull()
    {
        if (busy || manifest is null)
        {
            return;
        }
        // Collects the Tags of the ticked boxes, and Load only ever ticks enabled boxes, so only
        // ready items are sent.
        var keys = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        if (keys.Count == 0)
        {
            Say("סמנו לפחות פריט אחד.", error: true);
            return;
        }

        // The drawing is not on ITM: ship the true coordinates, or shift them to a picked point.
        if (offset is null && manifest.Origin is not null)
        {
            // Reached only when the drawing has no offset and the manifest has an origin;
            // otherwise NewOffset is left as it was. A missing radio counts as choosing true
            // coordinates, and a zero shift keeps them.
            if (real is null || real.IsChecked == true)
            {
                NewOffset = [0, 0];
            }
            else
            {
                var point = pickPoint!(this, "בחרו בשרטוט את הנקודה שמתאימה לנקודת האתר: ");
                if (point is null)
                {
                    Say("הבחירה בוטלה.", error: true);
                    return;
                }
                // The shift moves the manifest origin onto the picked point: origin (200000,
                // 600000) and point (10, 20) give (-199990, -599980).
                NewOffset = [point[0] - manifest.Origin[0], point[1] - manifest.Origin[1]];
            }
        }

        Busy(true, "מושך…");
        string? err = null;
        var id = manifest.ProjectId;
        var adaptation = await Task.Run(() => ProjectData.Pull(id, keys, out err));
        Busy(false, "");
        if (adaptation is null)
        {
            // A failed pull clears the shift, so the caller does not adopt an offset for data that
            // never arrived.
            NewOffset = null;
            Say(err!, error: true);
            return;
        }

        Pulled = adaptation;
        Log.Write($"pull: {id} {adaptation.Answer.Count} features, {adaptation.Answer.Tables.Count} tables");
        // Setting DialogResult closes the window, after which the caller reads Pulled and
        // NewOffset.
        DialogResult = true;
    }

    private void Busy(bool on, string text)
    {
        busy = on;
        // The pull button is live only when idle and when at least one item is ready; while busy,
        // the whole body is disabled.
        pull.IsEnabled = !on && boxes.Any(b => b.IsEnabled);
        body.IsEnabled = !on;
        // Turning busy off with empty text keeps the current status, so the caller's next Say sets
        // it.
        if (on || text.Length > 0)
        {
            Say(text);
        }
    }

    private void Say(string text, bool error = false)
    {
        status.Text = text ?? "";
        status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        // Uses a resource reference rather than a fixed brush, so the colour follows the theme's
        // Error or Dim resource.
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }
}
