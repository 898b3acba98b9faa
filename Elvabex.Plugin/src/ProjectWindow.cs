/*
 * Shows a project picker that pulls a project's data into the drawing. On load it fetches the
 * user's projects in the background. Choosing one fetches its manifest and builds a checkbox for
 * each item, grouped as geometry or tables, plus a files section with two upload buttons. Pull
 * sends the ticked keys and closes the window with DialogResult true, leaving Pulled and NewOffset
 * for the caller. While background work runs, Busy disables the body and the pull button, and the
 * busy flag stops uploads and pulls from overlapping. RasterDb places a raster image in a
 * database's model space, framed either by a bounding box or by an origin and two axes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Autodesk.AutoCAD.DatabaseServices;
using Elvabex.Core;
using Visibility = System.Windows.Visibility;
namespace Elvabex.Plugin;

/// <summary>The popup with the project data: pick a project, pull what you're
/// entitled to.</summary>
internal sealed class ProjectWindow : Window
{
    /// <summary>
    /// Null means the drawing has no basepoint yet. That decides whether the ITM section is shown,
    /// whether Pull computes NewOffset, and whether a preset item is pulled without a click.
    /// </summary>
    readonly double[] offset;                  // null until the drawing has a basepoint
    readonly bool canAlign;                    // the drawing isn't anchored to Israel Grid
    readonly Func<Window, string, double[]> pickPoint;
    public Pulled Pulled;                     // what was pulled
    /// <summary>
    /// Set only by Pull when there is no basepoint and the manifest has an origin. It is a zero
    /// vector for real coordinates, or the picked point minus the origin, and it is reset to null
    /// if the pull fails.
    /// </summary>
    public double[] NewOffset;                // and where the drawing is to be
    public string PresetProject;              // the running file's own project, auto-selected
    /// <summary>
    /// Used once by Load for the preset project and then cleared, so reloading after an upload
    /// doesn't tick it again.
    /// </summary>
    public string PresetItem;                 // an item behind what it asked for, already checked
    public bool FocusUpload;                  // the file isn't in the project: land on that button
    /// <summary>
    /// UploadCurrent deletes the whole directory holding the returned path after sending, so the
    /// copy has to sit in a directory of its own.
    /// </summary>
    public Func<string> SaveCopy;             // saves a copy of the drawing aside, returns its path

    readonly StackPanel body = new(), items = new();
    readonly ComboBox projects = new() { Height = 36, Margin = new(0, 4, 0, 0) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new(0, 0, 0, 12) };
    readonly Button pull = new() { Content = "משוך לשרטוט", Height = 40, IsEnabled = false };
    readonly List<CheckBox> boxes = [];
    /// <summary>
    /// Null when the ITM section was never built. Pull treats null the same as "real coordinates"
    /// being checked.
    /// </summary>
    RadioButton? real;                         // enter the real coordinates, or line up with a picked point
    Manifest? manifest;
    bool busy;

    public ProjectWindow(bool dark, double[]? offset, bool canAlign, Func<Window, string, double[]> pickPoint)
    {
        this.offset = offset;
        this.canAlign = canAlign;
        this.pickPoint = pickPoint;
        Theme.Apply(this, "נתוני פרויקט - ELVABEX", dark);
        // Leaves 80 units of the work area free, with a floor of 480. A 1040-high work area gives
        // 960, and a 500-high one gives 480.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 80);

        var root = new DockPanel();
        var titleBar = Theme.TitleBar(this, "site");
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);

        var foot = new StackPanel { Margin = new(16) };
        foot.Children.Add(status);
        foot.Children.Add(Theme.Styled(pull, "Primary"));
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        body.Children.Add(Theme.Section("פרויקט", projects));
        body.Children.Add(items);
        if (offset is null && canAlign) body.Children.Add(ItmSection());

        pull.Click += async (_, _) => await Pull();
        // Setting ItemsSource and SelectedIndex in Loaded raises this, so the first selected
        // project loads without a click.
        projects.SelectionChanged += async (_, _) => await Load(projects.SelectedItem as ProjectRef);

        Say("טוען את הפרויקטים…");
        Loaded += async (_, _) =>
        {
            string? err = null;
            var list = await Task.Run(() => ProjectData.Projects(out err));
            if (list is null) { Say(err, true); return; }
            if (list.Count == 0) { Say("אין לך עדיין פרויקטים ב-ELVABEX.", true); return; }
            Say("");
            projects.ItemsSource = list;
            // FindIndex gives -1 when PresetProject is null or not in the list, and Math.Max turns
            // that into the first project.
            projects.SelectedIndex = Math.Max(0, list.FindIndex(p => p.Id == PresetProject));
        };
    }

    System.Windows.Controls.Border ItmSection()
    {
        var panel = new StackPanel();
        var note = Theme.Note("לשרטוט הזה אין עוגן ברשת ישראל. איך למקם את נתוני הפרויקט?");
        note.Margin = new(0, 0, 0, 12);
        panel.Children.Add(note);
        real = new RadioButton { Content = "הכנס בקואורדינטות האמיתיות", IsChecked = true, GroupName = "itm" };
        panel.Children.Add(real);
        panel.Children.Add(new RadioButton { Content = "יישר לנקודה שאבחר (נקודת האתר)", GroupName = "itm" });
        panel.Children.Add(Theme.Note("הזזה בלבד, בלי סיבוב. שרטוט מסובב מיישרים אחר כך עם ALIGN."));
        return Theme.Section("השרטוט לא ברשת ישראל (ITM)", panel);
    }

    async Task Load(ProjectRef? p)
    {
        if (p is null) return;
        // Clears the previous project's boxes and manifest before fetching, so Pull can't send
        // stale keys while the new manifest loads.
        items.Children.Clear(); boxes.Clear(); manifest = null; pull.IsEnabled = false;
        Busy(true, "בודק מה יש בפרויקט…");
        string? err = null;
        var man = await Task.Run(() => ProjectData.Manifest(p.Id, out err));
        Busy(false);
        // A slower reply for a project that is no longer selected is dropped, so it can't
        // overwrite the current one.
        if (!ReferenceEquals(projects.SelectedItem, p)) return;      // they picked another while this ran
        if (man is null)
        {
            Say(err, true);
            return;
        }
        manifest = man;
        Say("");

        foreach (var g in new[] { ("geometry", "גיאומטריה"), ("tables", "טבלאות") })
        {
            var panel = new StackPanel();
            foreach (var i in man.Items.Where(i => i.Group == g.Item1))
            {
                var row = new StackPanel { Margin = new(0, 0, 0, 6) };
                // The count shows only for ready items with more than one entry, e.g. "Parcels
                // (3)". Tag carries the key that Pull sends. Items that aren't ready stay
                // unchecked and disabled.
                var box = new CheckBox
                {
                    Content = i.Name + (i.Ready && i.Count > 1 ? " (" + i.Count + ")" : ""),
                    IsChecked = i.Ready,
                    IsEnabled = i.Ready,
                    Tag = i.Key,
                };
                row.Children.Add(box);
                if (!i.Ready)
                {
                    var note = Theme.Note((i.State == "pending" ? "ממתין · " : "לא זמין · ") + i.Reason);
                    note.Margin = new(24, 0, 0, 0);
                    row.Children.Add(note);
                }
                boxes.Add(box);
                panel.Children.Add(row);
            }
            items.Children.Add(Theme.Section(g.Item2, panel));
        }
        items.Children.Add(FilesSection(p, man));

        // Enabled only if at least one item can be pulled. IsDefault lets Enter trigger the pull.
        pull.IsEnabled = boxes.Any(b => b.IsEnabled);
        pull.IsDefault = true;

        if (PresetItem != null && p.Id == PresetProject)
        {
            foreach (var b in boxes)
                b.IsChecked = b.IsEnabled && (string?)b.Tag == PresetItem;   // the one they clicked, ticked for them
            // The pull starts by itself only when the drawing already has a basepoint, since
            // otherwise the user must first choose how to place the data. The tag must also have
            // matched an enabled box.
            bool go = offset is not null && boxes.Any(b => b.IsChecked == true);
            PresetItem = null;
            if (go) await Pull();     // and every import after the first one is one click
        }
    }

    System.Windows.Controls.Border FilesSection(ProjectRef p, Manifest m)
    {
        var panel = new StackPanel();
        if (m.Files.Count == 0) panel.Children.Add(Theme.Note("עוד לא הועלו קבצים."));
        // Lists at most eight files. With 11 files that gives eight rows and a note for 3 more.
        foreach (var f in m.Files.Take(8))
            panel.Children.Add(new TextBlock { Text = f.ToString(), FontSize = 12, Margin = new(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis });
        if (m.Files.Count > 8) panel.Children.Add(Theme.Note("ועוד " + (m.Files.Count - 8) + " קבצים"));
        var up = new Button { Content = "העלאה לפרויקט…", Height = 36, Margin = new(0, 8, 0, 0) };
        up.Click += async (_, _) => await Upload(p);
        panel.Children.Add(up);
        var cur = new Button { Content = "העלאת השרטוט הנוכחי", Height = 36, Margin = new(0, 8, 0, 0) };
        cur.Click += async (_, _) => await UploadCurrent(p);
        panel.Children.Add(cur);
        if (FocusUpload)
        {
            FocusUpload = false;
            // Deferred so the focus runs after the returned section has been added to the window.
            // It is cleared first, so later reloads don't refocus.
            Dispatcher.BeginInvoke(new Action(() => { up.Focus(); up.BringIntoView(); }));
            Say("בחרו פרויקט ולחצו \"העלאה לפרויקט…\".");
        }
        return Theme.Section("קבצים בפרויקט", panel);
    }

    async Task Upload(ProjectRef p)
    {
        if (busy) return;
        var dlg = new OpenFileDialog
        {
            Title = "העלאה לפרויקט " + p.Name,
            Filter = "קבצים לפרויקט|*.dxf;*.dwg;*.zip;*.shp;*.kml;*.kmz;*.geojson;*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.tif;*.tiff",
            CheckFileExists = true,
        };
        // ShowDialog returns a nullable bool, so a cancel or a closed dialog both stop here.
        if (dlg.ShowDialog(this) != true) return;
        await Send(p, dlg.FileName);
    }

    async Task UploadCurrent(ProjectRef p)
    {
        // The drawing you have open, not whatever is saved on disk — which, a
        // lot of the time, is still the old version by the time you mean this.
        if (busy) return;
        string path;
        // A failed save is logged, reported and shown, and nothing is uploaded.
        try { path = SaveCopy(); }
        catch (Exception ex) { Log.Write("upload: copy failed: " + ex); ErrorReport.Send("elvabex", "upload: copy", ex.ToString()); Say("לא הצלחתי לשמור עותק של השרטוט: " + ex.Message, true); return; }
        // The temporary copy's directory is removed recursively whether the upload succeeds or
        // not. Errors while deleting are ignored.
        try { await Send(p, path); }
        finally { try { Directory.Delete(Path.GetDirectoryName(path)!, true); } catch { } }
    }

    async Task Send(ProjectRef p, string path)
    {
        var name = Path.GetFileName(path);
        Busy(true, "מעלה את " + name + "…");
        string? err = null;
        var f = await Task.Run(() => ProjectData.Upload(p.Id, path, out err));
        Busy(false);
        if (f is null) { Say("ההעלאה נכשלה: " + err, true); return; }      // the server's own words
        Log.Write("upload: " + p.Id + " " + f.Size + " bytes");
        // Reloads the manifest so the new file appears. The success message comes after Load,
        // because Load clears the status.
        await Load(p);
        Say("הועלה לפרויקט: " + f);
    }

    async Task Pull()
    {
        // Skipped while another operation runs or before any manifest has loaded.
        if (busy || manifest is null) return;
        var keys = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag!).ToList();
        if (keys.Count == 0) { Say("סמנו לפחות פריט אחד.", true); return; }
        if (offset is null && manifest.Origin is not null)
        {
            // Example of the picked case: point (1000, 2000) with origin (180000, 650000) gives an
            // offset of (-179000, -648000).
            if (real is null || real.IsChecked == true) NewOffset = new double[2];
            else
            {
                var p = pickPoint(this, "בחרו בשרטוט את הנקודה שמתאימה לנקודת האתר: ");
                if (p is null) { Say("הבחירה בוטלה.", true); return; }
                NewOffset = [p[0] - manifest.Origin[0], p[1] - manifest.Origin[1]];
            }
        }
        Busy(true, "מושך…");
        string? err = null;
        // Captured before the background call, so the pull uses this manifest's project even if
        // another one loads meanwhile.
        var id = manifest.ProjectId;
        var got = await Task.Run(() => ProjectData.Pull(id, keys, out err));
        Busy(false);
        // The offset is dropped so a caller won't move the drawing for data that never arrived.
        if (got is null) { NewOffset = null; Say(err, true); return; }
        Pulled = got;
        Log.Write("pull: " + id + " " + got.Answer.Count + " features, " + got.Answer.Tables.Count + " tables");
        // Setting DialogResult closes the modal window and returns true to the caller.
        DialogResult = true;
    }

    void Busy(bool on, string text = "")
    {
        busy = on;
        // Pull stays disabled while busy, and also afterwards if no box is enabled.
        pull.IsEnabled = !on && boxes.Any(b => b.IsEnabled);
        body.IsEnabled = !on;
        // When it ends with no text, the current status stays, so an error shown before
        // Busy(false) isn't wiped.
        if (on || text.Length > 0) Say(text);
    }

    void Say(string? text, bool error = false)
    {
        status.Text = text ?? "";
        status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        // The colour comes from the theme's Error or Dim resource, so it follows the active theme.
        status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }
}

static class RasterDb
{
    /// <summary>
    /// Turns bbox [minX, minY, maxX, maxY] into a frame. For (10, 20, 110, 70) that is origin (10,
    /// 20), u (100, 0) and v (0, 50).
    /// </summary>
    public static ObjectId Attach(Autodesk.AutoCAD.DatabaseServices.Database db, string path, double[] bbox,
                                  string layer, bool below)
        => Attach(db, path, [[bbox[0], bbox[1]], [bbox[2] - bbox[0], 0], [0, bbox[3] - bbox[1]]], layer, below);

    /// <summary>
    /// The frame is [origin, u, v]: the image's lower-left corner and its edge vectors along width
    /// and height.
    /// </summary>
    public static ObjectId Attach(Autodesk.AutoCAD.DatabaseServices.Database db, string path, double[][] frame,
                                  string layer, bool below)
    {
        // creating the definition goes through the working database
        var prev = HostApplicationServices.WorkingDatabase;
        // Swapped only when it differs, and restored in finally even if the transaction throws.
        if (prev != db) HostApplicationServices.WorkingDatabase = db;
        try
        {
            using var t = db.TransactionManager.StartTransaction();
            var dictId = RasterImageDef.GetImageDictionary(db);
            if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
            var dict = (DBDictionary)t.GetObject(dictId, OpenMode.ForWrite);

            var name = Path.GetFileNameWithoutExtension(path);
            // Avoids clashes in the image dictionary: "plan" becomes "plan-2", then "plan-3", and
            // so on.
            for (int n = 2; dict.Contains(name); n++) name = Path.GetFileNameWithoutExtension(path) + "-" + n;

            var def = new RasterImageDef { SourceFileName = path };
            def.Load();
            var defId = dict.SetAt(name, def);
            t.AddNewlyCreatedDBObject(def, true);

            var space = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var img = new RasterImage { ImageDefId = defId, ShowImage = true };
            img.Orientation = new Autodesk.AutoCAD.Geometry.CoordinateSystem3d(
                new(frame[0][0], frame[0][1], 0),
                new(frame[1][0], frame[1][1], 0),
                new(frame[2][0], frame[2][1], 0));
            // The image goes on the named layer, which is resolved through ElementsDb in the same
            // transaction.
            img.LayerId = ElementsDb.Layer(t, db, AcadNames.LayerName(layer));
            space.AppendEntity(img);
            t.AddNewlyCreatedDBObject(img, true);

            // Reactors are switched on before the image is tied to its definition, so the two stay
            // linked in the database.
            RasterImage.EnableReactors(true);
            img.AssociateRasterDef(def);

            if (below)
            {
                var order = (DrawOrderTable)t.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
                // Sends the image below everything already in model space, so it acts as an
                // underlay.
                order.MoveToBottom(new ObjectIdCollection([img.ObjectId]));
            }

            t.Commit();
            Log.Write("raster: " + name + " on " + layer);
            return img.ObjectId;
        }
        finally
        {
            if (prev != db) HostApplicationServices.WorkingDatabase = prev;
        }
    }
}
