/*
 * Puts a project's data into the open drawing, uploads files to a project, and saves the current
 * sheet or model view as a versioned project output. Panel builds three buttons whose command
 * lines reach ProjectCommands, which call Run (with or without upload focus) or SaveToMind. Run
 * works out how project coordinates map onto the drawing, lets ProjectWindow fetch the data, draws
 * it with DrawImport and zooms to it. SaveToMind plots to a temporary PNG, trims the white margin
 * from layout plots and sends the picture to the chosen project. The static fields keep the
 * buttons for repainting and remember the last chosen project between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin
{
    // Pull project data down onto the open AutoCAD document (ITM, metres), upload a
    // file to the project, or save the open sheet (or the model view) to MIND.

    internal static class ProjectPull
    {
        public static RibbonPanel Panel()
        {
            // The buttons go into static fields so SetIcon can reach them. Calling Panel again
            // replaces them with the new ones.
            button = new RibbonButton
            {
                Text = "נתוני פרויקט", ShowText = true, ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "משיכת נתוני פרויקט ELVABEX לשרטוט: קו כחול, חלקות, נקודת אתר וטבלאות (RTPTF_PROJECT_DATA)",
                CommandParameter = "_RTPTF_PROJECT_DATA ",
                CommandHandler = new Ribbon.Handler()
            };
            uploadButton = new RibbonButton
            {
                Text = "העלאה לפרויקט", ShowText = true, ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "העלאת קובץ (DXF, DWG, SHP ב-ZIP, KML, PDF, תמונה) ישר לפרויקט ELVABEX. הוא מופיע בנתוני הפרויקט (RTPTF_PROJECT_UPLOAD)",
                CommandParameter = "_RTPTF_PROJECT_UPLOAD ",
                CommandHandler = new Ribbon.Handler()
            };
            var source = new RibbonPanelSource { Title = "פרויקט" };
            source.Items.Add(button);
            source.Items.Add(uploadButton);
            mindButton = new RibbonButton
            {
                Text = "שמור ב-MIND", ShowText = true, ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "הגיליון הפתוח (או מה שעל המסך במודל) נשמר כתוצר של פרויקט ELVABEX ב-MIND. שמירה חוזרת מחליפה ומעלה גרסה (RTPTF_PROJECT_OUTPUT)",
                CommandParameter = "_RTPTF_PROJECT_OUTPUT ",
                CommandHandler = new Ribbon.Handler()
            };
            source.Items.Add(mindButton);
            return new RibbonPanel { Source = source };
        }

        // The button the panel above built, kept so the theme switch can repaint it.
        private static RibbonButton button;
        private static RibbonButton uploadButton;
        private static RibbonButton mindButton;

        // The project the last save went to, offered first the next time.
        private static string lastProject;

        /// <summary>
        /// Panel sets all three fields together, so checking button alone covers the other two.
        /// </summary>
        public static void SetIcon(bool dark)
        {
            // The panel may not have been built yet.
            if (button == null) return;
            button.Image = Icons.Render("project", dark);
            button.LargeImage = Icons.Render("project", dark, 32);
            uploadButton.Image = Icons.Render("upload", dark);
            uploadButton.LargeImage = Icons.Render("upload", dark, 32);
            mindButton.Image = Icons.Render("sheet", dark);
            mindButton.LargeImage = Icons.Render("sheet", dark, 32);
        }

        public static void Run(string projectId = null, string item = null, bool upload = false)
        {
            Elvabex.Core.Log.Write(upload ? "cmd: project upload" : "cmd: project data");
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Both checks end the command without a message from this method.
                if (!PluginApp.SignedIn()) return;
                if (!Placement.InModel())
                {
                    Say("עברו למרחב המודל כדי למשוך נתונים.");
                    return;
                }

                Database db = doc.Database;
                Editor ed = doc.Editor;
                // recorded is the offset stored in the drawing, if any. The centre is the middle
                // of the visible box: a box from 0,0 to 100,50 gives 50,25.
                double[] recorded = Placement.ReadOffset(db);
                double[] view = Placement.ViewBox(ed);
                double[] centre = view == null ? null
                    : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
                // Decide weighs whether an offset is recorded, whether the drawing is empty, and
                // the view centre. Zero means no shift and UseRecord reuses the stored offset. Any
                // other placement leaves offset null, and the window is told whether the placement
                // is something other than Where.
                Itm.Placement placement = Itm.Decide(recorded != null, Placement.Empty(db), centre);
                double[] offset = placement == Itm.Placement.Zero ? new double[2]
                    : placement == Itm.Placement.UseRecord ? recorded
                    : null;

                // PickPoint lets the window ask for a point in this drawing's editor. SaveCopy
                // gives it a fresh DWG copy of this document to upload.
                var window = new ProjectWindow(PluginApp.Dark(), offset, placement != Itm.Placement.Where,
                    (w, prompt) => Placement.PickPoint(ed, w, prompt))
                {
                    PresetProject = projectId,
                    PresetItem = item,
                    FocusUpload = upload,
                    SaveCopy = () => SaveCopy(doc)
                };
                // Cancelling, or closing without pulled data, ends here without touching the
                // drawing.
                if (Application.ShowModalWindow(window) != true || window.Pulled == null) return;

                var answer = window.Pulled.Answer;
                // The offset priority is a point chosen in the window, then the decided offset,
                // then zero.
                double[] at = window.NewOffset ?? offset ?? new double[2];
                string palette = Placement.ReadPalette(db);
                // The offset is written into the drawing only when the window set a new one or the
                // placement was Zero, so later pulls find it as the recorded offset. With no data
                // box, the tables go at the view centre, converted to ITM with the offset.
                var drawn = DrawImport.Run(db, answer, window.Pulled.Catalog, new DrawImport.Options
                {
                    Offset = at,
                    WriteOffset = window.NewOffset != null || placement == Itm.Placement.Zero,
                    Palette = palette,
                    TablesAt = answer.Bbox == null && centre != null ? Itm.ToItm(centre, at) : null
                });

                // With tables, the box widens east by 40 text heights: a text height of 2.5 adds
                // 100. Both corners are then converted from ITM back to drawing coordinates before
                // the zoom.
                if (answer.Bbox != null)
                {
                    // Room on the east for the tables drawn beside the data.
                    double[] box =
                    {
                        answer.Bbox[0], answer.Bbox[1],
                        answer.Bbox[2] + (answer.Tables.Count > 0 ? 40.0 * answer.TextHeight : 0.0),
                        answer.Bbox[3]
                    };
                    double[] min = Itm.FromItm(new[] { box[0], box[1] }, at);
                    double[] max = Itm.FromItm(new[] { box[2], box[3] }, at);
                    Placement.Zoom(doc, new[] { min[0], min[1], max[0], max[1] });
                }

                var lines = new List<string>
                {
                    "נמשכו " + drawn.Count + " אובייקטים ל-" + drawn.Layers.Count + " שכבות (ITM, מטרים)."
                };
                lines.AddRange(answer.Warnings);
                Elvabex.Core.Log.Write("pull: drew " + drawn.Count + " objects, " + answer.Tables.Count + " tables");
                ed.WriteMessage("\nELVABEX: " + string.Join(" ", lines) + "\n");
                // The summary always goes to the command line. A message box appears only when
                // there are warnings.
                if (answer.Warnings.Count > 0) Say(string.Join("\n", lines));
            }
            catch (System.Exception e)
            {
                // Any failure in the pull is logged, sent as an error report and shown with the
                // exception message.
                Elvabex.Core.Log.Write("project data failed: " + e);
                ErrorReport.Send("elvabex", "project data", e.ToString());
                Say("המשיכה לא הצליחה: " + e.Message);
            }
        }

        public static void SaveToMind()
        {
            Elvabex.Core.Log.Write("cmd: project output");
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (!PluginApp.SignedIn()) return;

                Database db = doc.Database;
                string layout = LayoutManager.Current.CurrentLayout;
                // TILEMODE 1 means model space is active, and then the visible box is what gets
                // plotted. Otherwise the current layout is plotted.
                bool model = Convert.ToInt32(Application.GetSystemVariable("TILEMODE")) == 1;
                double[] view = model ? Placement.ViewBox(doc.Editor) : null;
                if (model && view == null)
                {
                    Say("אין מה לשמור: המסך ריק.");
                    return;
                }

                List<ProjectRef> projects = ProjectData.Projects(out string error);
                // A null or empty list ends here. With no error text, the no-projects message is
                // shown.
                if (projects == null || projects.Count == 0)
                {
                    Say(error ?? "אין פרויקטים בחשבון הזה.");
                    return;
                }

                // The model view gets a fixed title and a layout gets Sheet.LegendName of its
                // name. The title is shown in the dialog and stored with the output.
                string title = model ? "מודל" : Sheet.LegendName(layout);
                // lastProject preselects the project of the last successful save.
                var dialog = new OutputWindow(PluginApp.Dark(), projects, lastProject, title);
                if (Application.ShowModalWindow(dialog) != true || dialog.Chosen == null) return;

                // Uses the same width cap as the slide export.
                var medium = PlotPng.Media(db, 4000, out error);
                if (medium == null)
                {
                    Say(error);
                    return;
                }

                string png = Path.Combine(Path.GetTempPath(),
                    "elvabex-mind-" + Guid.NewGuid().ToString("N") + ".png");
                // version is assigned only inside the try. The early return there still runs
                // finally, which deletes the PNG.
                int version;
                try
                {
                    error = model
                        ? PlotPng.Window(db, view, medium.Value.Item1, png)
                        : PlotPng.Layout(db, layout, medium.Value.Item1, png);
                    if (error != null)
                    {
                        Say("הגיליון לא צולם: " + error);
                        return;
                    }

                    string drawing = Path.GetFileNameWithoutExtension(doc.Name);
                    byte[] bytes = File.ReadAllBytes(png);
                    // Only layout plots are trimmed; a model-view plot is sent as plotted.
                    if (!model) bytes = TrimWhite(bytes);
                    // The output is keyed by a reference built from the database fingerprint and
                    // document name, plus the layout name or Model. A returned version of 0 is
                    // treated as failure below.
                    version = ProjectData.SaveOutput(dialog.Chosen.Id, bytes,
                        ProjectData.OutputDrawing(db.FingerprintGuid, doc.Name), drawing,
                        model ? "Model" : layout, title, out error);
                }
                finally
                {
                    try { File.Delete(png); } catch { }
                }

                if (version == 0)
                {
                    Say("השמירה ל-MIND לא הצליחה: " + error);
                    return;
                }

                // lastProject changes only after a successful save.
                lastProject = dialog.Chosen.Id;
                Elvabex.Core.Log.Write("output: " + title + " v" + version + " → " + dialog.Chosen.Id);
                Say("\"" + title + "\" נשמר ב-MIND, בפרויקט " + dialog.Chosen.Name + " (גרסה " + version + ").");
            }
            catch (System.Exception e)
            {
                Elvabex.Core.Log.Write("project output failed: " + e);
                ErrorReport.Send("elvabex", "project output", e.ToString());
                Say("השמירה ל-MIND לא הצליחה: " + e.Message);
            }
        }

        // A plotted sheet comes with a white margin; crop the picture to what is drawn.
        private static byte[] TrimWhite(byte[] png)
        {
            // Any failure while decoding or cropping returns the original bytes, so trimming never
            // stops the save.
            try
            {
                using (var stream = new MemoryStream(png))
                using (var bitmap = new Bitmap(stream))
                {
                    int width = bitmap.Width;
                    int height = bitmap.Height;
                    // Format32bppArgb gives four bytes per pixel in blue, green, red, alpha order.
                    // Copying the pixels out lets the scan run on a managed array after
                    // UnlockBits.
                    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    var pixels = new byte[data.Stride * height];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    bitmap.UnlockBits(data);

                    int left = width, top = height, right = -1, bottom = -1;
                    for (int y = 0; y < height; y++)
                    {
                        // Stride can include padding at the end of each row, so each row starts at
                        // y times Stride rather than at y times width times 4.
                        int at = y * data.Stride;
                        for (int x = 0; x < width; x++, at += 4)
                        {
                            // Not transparent and not near-white: something is drawn here.
                            if (pixels[at + 3] > 8
                                && (pixels[at] < 250 || pixels[at + 1] < 250 || pixels[at + 2] < 250))
                            {
                                // The four extremes grow into the bounding box of drawn pixels:
                                // ink at (10,5) and (90,40) gives left 10, top 5, right 90, bottom
                                // 40.
                                if (x < left) left = x;
                                if (x > right) right = x;
                                if (y < top) top = y;
                                if (y > bottom) bottom = y;
                            }
                        }
                    }

                    // right stays -1 when nothing is drawn, so a blank plot comes back unchanged.
                    // A box that covers the whole image also skips re-encoding.
                    if (right < 0 || right - left + 1 == width && bottom - top + 1 == height) return png;

                    // The box includes both edges, so its width is right - left + 1: left 10 and
                    // right 90 give 81 columns.
                    using (Bitmap cropped = bitmap.Clone(
                               new Rectangle(left, top, right - left + 1, bottom - top + 1),
                               PixelFormat.Format32bppArgb))
                    using (var output = new MemoryStream())
                    {
                        cropped.Save(output, ImageFormat.Png);
                        return output.ToArray();
                    }
                }
            }
            catch (System.Exception e)
            {
                Elvabex.Core.Log.Write("output: trim " + e.Message);
                return png;
            }
        }

        // A copy of the drawing for the upload, written out of the open document.
        private static string SaveCopy(Document doc)
        {
            // An empty file name falls back to a fixed one, and each call writes into its own GUID
            // folder, so copies never overwrite each other.
            string name = Path.GetFileNameWithoutExtension(doc.Name);
            string folder = Path.Combine(Path.GetTempPath(), "elvabex-upload", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, (name.Length == 0 ? "drawing" : name) + ".dwg");
            // Wblock reads the open document's database, so the document is locked for the copy.
            // The copy is saved in the current DWG format and disposed.
            using (doc.LockDocument())
            using (Database copy = doc.Database.Wblock())
            {
                copy.SaveAs(path, DwgVersion.Current);
            }
            Elvabex.Core.Log.Write("upload: copy of " + doc.Name + " → " + path);
            return path;
        }

        /// <summary>
        /// All messages are right-aligned with right-to-left reading to suit the message text.
        /// </summary>
        private static void Say(string text) =>
            Msg.Show(text, "ELVABEX", MessageBoxButton.OK, MessageBoxImage.Information,
                     MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }

    /// <summary>
    /// Registers the command names the ribbon buttons send. Modal commands cannot start while
    /// another command is running, and each method only calls into ProjectPull.
    /// </summary>
    public class ProjectCommands
    {
        [CommandMethod("RTPTF", "RTPTF_PROJECT_DATA", CommandFlags.Modal)]
        public void ProjectData() => ProjectPull.Run();

        // Opens the project window with the upload in focus.
        [CommandMethod("RTPTF", "RTPTF_PROJECT_UPLOAD", CommandFlags.Modal)]
        public void ProjectUpload() => ProjectPull.Run(upload: true);

        // Saves the open sheet, or the model view, as an output of a project.
        [CommandMethod("RTPTF", "RTPTF_PROJECT_OUTPUT", CommandFlags.Modal)]
        public void ProjectOutput() => ProjectPull.SaveToMind();
    }
}
