/*
 * ProjectCommands registers three AutoCAD commands, and each one calls into the static
 * ProjectPull. Panel builds a ribbon panel whose three buttons send those same command strings.
 * SetIcon fills in their images later. Run works out where data should land from the stored
 * offset, whether the drawing is empty and the view centre. It then shows ProjectWindow, draws the
 * pulled answer with DrawImport at the offset the window settled on, and zooms to it. SaveToMind
 * renders the current sheet or model view to a temporary PNG, crops a sheet's margins and sends
 * the image with ProjectData.SaveOutput. It keeps the chosen project in lastProject for the next
 * save. Both commands log any exception, report it and show it in a right-to-left message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin;

/// <summary>
/// Project data in, project outputs out: pulling a project's data into the drawing,
/// uploading a file to a project, and saving the open sheet as an output of a project.
/// </summary>
public class ProjectCommands
{
    /// <summary>
    /// Data and upload both go through Run. The upload flag only sets FocusUpload on the window, so
    /// the same dialog opens with its upload part in focus.
    /// </summary>
    [CommandMethod("ELVABEX", "ELVABEX_PROJECT_DATA", CommandFlags.Modal)]
    public void ProjectData()
        => ProjectPull.Run();

    [CommandMethod("ELVABEX", "ELVABEX_PROJECT_UPLOAD", CommandFlags.Modal)]
    public void ProjectUpload()
        => ProjectPull.Run(upload: true);

    [CommandMethod("ELVABEX", "ELVABEX_PROJECT_OUTPUT", CommandFlags.Modal)]
    public void ProjectOutput()
        => ProjectPull.SaveToMind();
}

static class ProjectPull
{
    /// <summary>
    /// Panel assigns these fields and SetIcon reads them; they stay null until Panel has run.
    /// </summary>
    private static RibbonButton button, uploadButton, mindButton;
    // The project a save last went to, so the next save opens on it rather than on the
    // alphabet.
    private static string lastProject;

    public static RibbonPanel Panel()
    {
        // In an AutoCAD command string, the leading underscore asks for the untranslated command
        // name and the trailing space acts as Enter.
        button = new RibbonButton
        {
            Text = "נתוני פרויקט",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            ToolTip = "משיכת נתוני פרויקט ELVABEX לשרטוט: קו כחול, חלקות, נקודת אתר וטבלאות (ELVABEX_PROJECT_DATA)",
            CommandParameter = "_ELVABEX_PROJECT_DATA ",
            CommandHandler = new Ribbon.Handler(),
        };
        uploadButton = new RibbonButton
        {
            Text = "העלאה לפרויקט",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            ToolTip = "העלאת קובץ (DXF, DWG, SHP ב-ZIP, KML, PDF, תמונה) ישר לפרויקט ELVABEX. הוא מופיע בנתוני הפרויקט (ELVABEX_PROJECT_UPLOAD)",
            CommandParameter = "_ELVABEX_PROJECT_UPLOAD ",
            CommandHandler = new Ribbon.Handler(),
        };
        var source = new RibbonPanelSource { Title = "פרויקט" };
        source.Items.Add(button);
        source.Items.Add(uploadButton);

        mindButton = new RibbonButton
        {
            Text = "שמור ב-MIND",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            ToolTip = "הגיליון הפתוח (או מה שעל המסך במודל) נשמר כתוצר של פרויקט ELVABEX ב-MIND. שמירה חוזרת מחליפה ומעלה גרסה (ELVABEX_PROJECT_OUTPUT)",
            CommandParameter = "_ELVABEX_PROJECT_OUTPUT ",
            CommandHandler = new Ribbon.Handler(),
        };
        source.Items.Add(mindButton);
        return new RibbonPanel { Source = source };
    }

    public static void SetIcon(bool dark)
    {
        // Panel assigns all three buttons in one call, so checking button alone covers the other
        // two.
        if (button == null) return;
        button.Image = Icons.Render("project", dark, 16);
        button.LargeImage = Icons.Render("project", dark, 32);
        uploadButton.Image = Icons.Render("upload", dark, 16);
        uploadButton.LargeImage = Icons.Render("upload", dark, 32);
        mindButton.Image = Icons.Render("sheet", dark, 16);
        mindButton.LargeImage = Icons.Render("sheet", dark, 32);
    }

    /// <summary>
    /// projectId and item are only passed to the window as presets; a null value leaves the choice
    /// to the user.
    /// </summary>
    public static void Run(string projectId = null, string item = null, bool upload = false)
    {
        Log.Write(upload ? "cmd: project upload" : "cmd: project data");
        try
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (!PluginApp.SignedIn()) return;
            if (!Placement.InModel())
            {
                Say("עברו למרחב המודל כדי למשוך נתונים.");
                return;
            }

            var db = doc.Database;
            var ed = doc.Editor;
            double[] offset = Placement.ReadOffset(db);
            double[] view = Placement.ViewBox(ed);
            // This is the midpoint of the visible box, read as [minX, minY, maxX, maxY]; for a
            // view of [0, 0, 100, 50] it is [50, 25]. It is null when there is no view box.
            double[] viewCentre = view is null ? null : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
            Itm.Placement placement = Itm.Decide(offset != null, Placement.Empty(db), viewCentre);
            // A view-centre placement starts from a zero offset [0, 0], a stored placement reuses
            // the saved offset, and any other placement hands the window null.
            double[] haveOffset = placement switch
            {
                Itm.Placement.ViewCentre => new double[2],
                Itm.Placement.Stored => offset,
                _ => null,
            };

            var window = new ProjectWindow(PluginApp.Dark(), haveOffset, placement != Itm.Placement.SiteOrigin,
                (w, prompt) => Placement.PickPoint(ed, w, prompt))
            {
                PresetProject = projectId,
                PresetItem = item,
                FocusUpload = upload,
                SaveCopy = () => SaveCopy(doc),
            };
            // A cancelled dialog, or one that pulled nothing, ends the command here without
            // drawing anything.
            if (AcadApp.ShowModalWindow(window) != true || window.Pulled == null) return;

            Answer answer = window.Pulled.Answer;
            // If the window moved the mark, that is where everything is placed — the
            // buildings, the tables, the zoom — not the offset it was handed.
            double[] effective = window.NewOffset ?? haveOffset ?? new[] { 0.0, 0.0 };
            string palette = Placement.ReadPalette(db);
            var drawn = DrawImport.Run(db, answer, window.Pulled.Catalog, new DrawImport.Options
            {
                Offset = effective,
                // Only write it when there is a mark to remember.
                WriteOffset = window.NewOffset != null || placement == Itm.Placement.ViewCentre,
                Palette = palette,
                // No bounding box still needs every table somewhere, and where the viewer
                // is looking is the best answer there is.
                TablesAt = answer.Bbox == null && viewCentre != null ? Itm.ToItm(viewCentre, effective) : null,
            });

            // Only the right edge grows for tables, by 40 text heights; with TextHeight 2.5, maxX
            // moves out by 100. Both corners are then shifted from ITM into drawing coordinates
            // with the effective offset.
            if (answer.Bbox != null)
            {
                // The zoom takes in the tables as well as the geometry.
                double[] forZoom = new[] { answer.Bbox[0], answer.Bbox[1],
                    answer.Bbox[2] + (answer.Tables.Count > 0 ? 40.0 * answer.TextHeight : 0.0),
                    answer.Bbox[3] };
                double[] low = Itm.FromItm(new[] { forZoom[0], forZoom[1] }, effective);
                double[] high = Itm.FromItm(new[] { forZoom[2], forZoom[3] }, effective);
                Placement.Zoom(doc, new[] { low[0], low[1], high[0], high[1] });
            }

            var note = new List<string> { "נמשכו " + drawn.Count + " אובייקטים ל-" + drawn.Layers.Count + " שכבות (ITM, מטרים)." };
            note.AddRange(answer.Warnings);
            Log.Write("pull: drew " + drawn.Count + " objects, " + answer.Tables.Count + " tables");
            ed.WriteMessage("\nELVABEX: " + string.Join(" ", note) + "\n");
            // The summary always goes to the command line, but a message box appears only when
            // there are warnings.
            if (answer.Warnings.Count > 0) Say(string.Join("\n", note));
        }
        catch (System.Exception ex)
        {
            Log.Write("project data failed: " + ex);
            // Any failure in the pull is written to the log, sent as an error report and shown to
            // the user, so nothing escapes the command.
            ErrorReport.Send("elvabex", "project data", ex.ToString()); Say("המשיכה לא הצליחה: " + ex.Message);
        }
    }

    /// <summary>
    /// Publish what is on the screen as an output of the chosen project. A layout is its
    /// own output page; model space publishes the current view.
    /// </summary>
    public static void SaveToMind()
    {
        Log.Write("cmd: project output");
        try
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!PluginApp.SignedIn()) return;

            var db = doc.Database;
            // "Model" is CurrentLayout's value in model space; there the current view is
            // what gets published.
            string layout = LayoutManager.Current.CurrentLayout;
            // TILEMODE is 1 while the model tab is active. In that case the current view box is
            // what gets plotted, and an empty screen stops the command early.
            bool model = System.Convert.ToInt32(AcadApp.GetSystemVariable("TILEMODE")) == 1;
            double[] view = model ? Placement.ViewBox(doc.Editor) : null;
            if (model && view == null) { Say("אין מה לשמור: המסך ריק."); return; }

            var projects = ProjectData.Projects(out string why);
            // The reason given by Projects is preferred, and a generic message is shown only when
            // it gives none.
            if (projects == null || projects.Count == 0) { Say(why ?? "אין פרויקטים בחשבון הזה."); return; }
            string name = model ? "מודל" : Sheet.LegendName(layout);

            var window = new OutputWindow(PluginApp.Dark(), projects, lastProject, name);
            if (AcadApp.ShowModalWindow(window) != true || window.Chosen == null) return;

            // Media's first item is the paper passed to both plot calls below; on null, why
            // already holds the reason to show.
            var media = PlotPng.Media(db, 4000, out why);
            if (media == null) { Say(why); return; }
            // A fresh GUID per save keeps temporary files apart. The finally block below deletes
            // the file on every path, including the early return when plotting fails.
            string png = Path.Combine(Path.GetTempPath(), "elvabex-mind-" + System.Guid.NewGuid().ToString("N") + ".png");
            int version;
            try
            {
                // A sheet publishes what it shows. The model publishes the window.
                why = model
                    ? PlotPng.Window(db, view, media.Value.Item1, png)
                    : PlotPng.Layout(db, layout, media.Value.Item1, png);
                if (why != null) { Say("הגיליון לא צולם: " + why); return; }

                string drawingId = ProjectData.OutputDrawing(db.FingerprintGuid, doc.Name);
                string docName = Path.GetFileNameWithoutExtension(doc.Name);
                byte[] image = File.ReadAllBytes(png);
                // Only sheets are cropped; a model image is the requested window as it is.
                if (!model) image = TrimWhite(image); // a sheet's paper is margin around what it shows
                // A version of 0 means the save failed. It is checked after the temporary file is
                // gone, and why then carries the reason.
                version = ProjectData.SaveOutput(window.Chosen.Id, image, drawingId, docName,
                    model ? "Model" : layout, name, out why);
            }
            finally { try { File.Delete(png); } catch { } }

            if (version == 0) { Say("השמירה ל-MIND לא הצליחה: " + why); return; }
            // The project is only remembered after a successful save, so a failed attempt does not
            // change where the next dialog opens.
            lastProject = window.Chosen.Id;
            Log.Write("output: " + name + " v" + version + " → " + window.Chosen.Id);
            Say("\"" + name + "\" נשמר ב-MIND, בפרויקט " + window.Chosen.Name + " (גרסה " + version + ").");
        }
        catch (System.Exception ex)
        {
            Log.Write("project output failed: " + ex);
            ErrorReport.Send("elvabex", "project output", ex.ToString()); Say("השמירה ל-MIND לא הצליחה: " + ex.Message);
        }
    }

    /// <summary>
    /// The sheet image cropped to what is on it — a sheet publishes its content, not its
    /// page. A pixel counts when it is not transparent and not white.
    /// </summary>
    private static byte[] TrimWhite(byte[] png)
    {
        // Any failure while decoding or cropping is logged and the uncropped image is returned, so
        // trimming can never stop a save.
        try
        {
            using (var ms = new MemoryStream(png))
            using (var bmp = new System.Drawing.Bitmap(ms))
            {
                int w = bmp.Width, h = bmp.Height;
                var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // Stride is the byte length of one row, which can exceed w × 4, so each row starts
                // at y × Stride.
                var pixels = new byte[data.Stride * h];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                bmp.UnlockBits(data);

                int left = w, top = h, right = -1, bottom = -1;
                // In Format32bppArgb memory order the bytes are blue, green, red, alpha. A pixel
                // counts when alpha is above 8 and any colour channel is below 250.
                for (int y = 0; y < h; y++)
                for (int x = 0, i = y * data.Stride; x < w; x++, i += 4)
                    if (pixels[i + 3] > 8 && (pixels[i] < 250 || pixels[i + 1] < 250 || pixels[i + 2] < 250))
                    {
                        if (x < left) left = x; if (x > right) right = x;
                        if (y < top) top = y; if (y > bottom) bottom = y;
                    }
                // The original is kept when nothing counts (right stays -1) or when the content
                // already spans the whole image.
                if (right < 0 || (right - left + 1 == w && bottom - top + 1 == h)) return png;

                // The crop is inclusive: content found from x 100 to 899 gives a width of 800.
                using (var cut = bmp.Clone(new System.Drawing.Rectangle(left, top,
                    right - left + 1, bottom - top + 1), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                using (var o = new MemoryStream())
                { cut.Save(o, System.Drawing.Imaging.ImageFormat.Png); return o.ToArray(); }
            }
        }
        catch (System.Exception ex) { Log.Write("output: trim " + ex.Message); return png; }
    }

    /// <summary>A copy of the open drawing for upload. The open file is never what gets
    /// sent: it stays where its owner has it.</summary>
    private static string SaveCopy(Document doc)
    {
        // An unnamed document falls back to the file name "drawing".
        string name = Path.GetFileNameWithoutExtension(doc.Name);
        // Each upload gets its own GUID folder, so the copy keeps the drawing's file name without
        // clashing with earlier uploads.
        string dir = Path.Combine(Path.GetTempPath(), "elvabex-upload", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, (name.Length == 0 ? "drawing" : name) + ".dwg");
        // The document is locked while Wblock copies its whole database into a new one, which is
        // then saved in the current DWG format at the temporary path.
        using (doc.LockDocument())
        using (var copy = doc.Database.Wblock())
            copy.SaveAs(path, DwgVersion.Current);
        Log.Write("upload: copy of " + doc.Name + " → " + path);
        return path;
    }

    /// <summary>
    /// The RtlReading and RightAlign options lay out the Hebrew messages right to left.
    /// </summary>
    private static void Say(string text)
        => Msg.Show(text, "ELVABEX", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information,
            System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
}
