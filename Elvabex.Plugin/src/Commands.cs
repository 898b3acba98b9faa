using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using WinForms = System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The import commands.
namespace Elvabex.Plugin
{
    // ── Commands ──────────────────────────────────────────────────────
    public class ImportCommands
    {
        // ITM.
        [CommandMethod("ELVABEX", "ELVABEX_PARCELS", CommandFlags.Modal)]
        public void Parcels() { ImportBar.Run("parcels"); }
        [CommandMethod("ELVABEX", "ELVABEX_PLANS", CommandFlags.Modal)]
        public void Plans() { ImportBar.Run("plans"); }
        [CommandMethod("ELVABEX", "ELVABEX_BUILDINGS", CommandFlags.Modal)]
        public void Buildings() { ImportBar.Run("buildings"); }
        [CommandMethod("ELVABEX", "ELVABEX_ROADS", CommandFlags.Modal)]
        public void Roads() { ImportBar.Run("roads"); }
        [CommandMethod("ELVABEX", "ELVABEX_CONTOURS", CommandFlags.Modal)]
        public void Contours() { ImportBar.Run("contours"); }

        // The aerial photographs.
        [CommandMethod("ELVABEX", "ELVABEX_AERIAL", CommandFlags.Modal)]
        public void Aerial() { ImportBar.Run("aerial"); }

        // The SITE layer categories and the statistical map (CategoryBar).
        [CommandMethod("ELVABEX", "ELVABEX_SITE_PROJECT", CommandFlags.Modal)]
        public void SiteProject() { CategoryBar.Run("project"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_PLANNING", CommandFlags.Modal)]
        public void SitePlanning() { CategoryBar.Run("planning"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_CADASTRE", CommandFlags.Modal)]
        public void SiteCadastre() { CategoryBar.Run("cadastre"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_TRANSPORT", CommandFlags.Modal)]
        public void SiteTransport() { CategoryBar.Run("transport"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_INFRA", CommandFlags.Modal)]
        public void SiteInfra() { CategoryBar.Run("infra"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_NATURE", CommandFlags.Modal)]
        public void SiteNature() { CategoryBar.Run("nature"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_PUBLIC", CommandFlags.Modal)]
        public void SitePublic() { CategoryBar.Run("public"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_TOPO", CommandFlags.Modal)]
        public void SiteTopo() { CategoryBar.Run("topo"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_BACKGROUND", CommandFlags.Modal)]
        public void SiteBackground() { CategoryBar.Run("background"); }
        [CommandMethod("ELVABEX", "ELVABEX_SITE_ANALYSIS", CommandFlags.Modal)]
        public void SiteAnalysis() { CategoryBar.Run("analysis"); }
        [CommandMethod("ELVABEX", "ELVABEX_STATS_MAP", CommandFlags.Modal)]
        public void StatsMap() { StatsMapRun.Run(null); }
    }

    // ── The Import tab's bar ──────────────────────────────────────────
    //
    // The same commands as buttons. One row of pairs, which fits the tab; the icons repaint
    // with the theme like the rest.
    internal static class ImportBar
    {
        // The button descriptors: command id, visible text, command name.
        private static readonly (string Id, string Text, string Cmd)[] Buttons =
        {
            ("parcels", "גושים וחלקות", "ELVABEX_PARCELS"),
            ("plans", "תב״עות", "ELVABEX_PLANS"),
            ("buildings", "מבנים", "ELVABEX_BUILDINGS"),
            ("roads", "דרכים", "ELVABEX_ROADS"),
            ("contours", "קווי גובה", "ELVABEX_CONTOURS"),
            ("aerial", "תצ״א", "ELVABEX_AERIAL"),
        };

        // The live buttons, by command id, so the tab can repaint them for the theme.
        private static readonly List<(string Id, RibbonButton Button)> made = new();

        public static RibbonPanel Panel()
        {
            var source = new RibbonPanelSource { Title = "ייבוא" };
            made.Clear();
            for (int i = 0; i < Buttons.Length; i++)
            {
                if (i > 0 && i % 2 == 0) source.Items.Add(new RibbonRowBreak());
                source.Items.Add(Button(Buttons[i].Id));
            }
            return new RibbonPanel { Source = source };
        }

        // One import button: it runs its command through CommandParameter.
        public static RibbonButton Button(string id)
        {
            var (_, text, cmd) = Buttons.First(x => x.Id == id);
            var b = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                ToolTip = "ייבוא " + text + " לשרטוט (" + cmd + ")",
                CommandParameter = "_" + cmd + " ",
                CommandHandler = new Ribbon.Handler()
            };
            made.RemoveAll(m => m.Id == id);
            made.Add((id, b));
            return b;
        }

        public static void SetIcons(bool dark)
        {
            foreach (var (id, b) in made)
            {
                b.Image = Icons.Render(id, dark);
                b.LargeImage = Icons.Render(id, dark, 32);
            }
        }

        public static void Run(string id, PickerWindow.Preset preset = null)
            => Run(id, Text(id), null, preset);   // no loader: the picker's own network fetch

        public static string Text(string id) => Buttons.First(b => b.Id == id).Text;

        // True for an id that is one of the bar's buttons.
        public static bool IsSource(string id)
            => Buttons.Any(b => b.Id == id);

        // The title and the loader are what make the same picker serve a reload: the title says
        // what is being offered, and the loader fetches a fresh one.
        public static void Run(string id, string title, PickerWindow.Loader load,
            PickerWindow.Preset preset = null)
        {
            // The aerial map without a loader does not go through the picker at all.
            if (id == "aerial" && load == null) { AerialMap.Run(); return; }

            Log.Write("cmd: import " + id);
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                if (!R3.Ready)
                {
                    // No site open: one blocking window answers it.
                    Application.ShowModalWindow(new SiteWindow(PluginApp.Dark()));
                    return;
                }

                // The model space check.
                if (!Placement.InModel())
                {
                    Say("עברו למרחב המודל כדי לייבא.");
                    return;
                }

                var db = doc.Database;
                var ed = doc.Editor;
                double[] offset = Placement.ReadOffset(db);
                double[] view = Placement.ViewBox(ed);
                double[] viewCentre = view == null ? null : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
                var where = Itm.Decide(offset != null, Placement.Empty(db), viewCentre);
                double[] offer = where == Itm.Placement.Stored ? offset
                               : where == Itm.Placement.ViewCentre ? new double[2] : null;
                // What the drawing's symbols are made of.
                string statedPalette = Placement.ReadPalette(db);
                var picker = new PickerWindow(id, title, PluginApp.Dark(), offer, where != Itm.Placement.SiteOrigin,
                    statedPalette,
                    (w, prompt) => Placement.PickPoint(ed, w, prompt),
                    (w) => Placement.PickPolyline(ed, w),
                    () => Placement.ViewBox(ed),
                    load);   // how Update asks for a fresh one
                picker.Pre = preset;
                if (Application.ShowModalWindow(picker) != true || picker.Answer == null) return;

                // Resolved once: the rest of this import and the zoom both read it.
                var use = picker.NewOffset ?? offer;

                // The symbology import: colours apply to the features the stored
                // analysis already classified. Its own path, leaving the catalogue import
                // below unchanged.
                if (picker.Colours != null)
                {
                    var (colLines, colBelow) = AnalysisRun.Draw(doc, picker.Colours, use,
                        picker.NewOffset != null || where == Itm.Placement.ViewCentre,
                        picker.Palette);
                    if (picker.ZoomTo != null)   // the box is site ITM, like the analysis extent
                        Placement.Zoom(doc, new[] { picker.ZoomTo[0] + use[0], picker.ZoomTo[1] + use[1],
                                                    picker.ZoomTo[2] + use[0], picker.ZoomTo[3] + use[1] });
                    ed.WriteMessage("\nELVABEX: " + string.Join(" ", colLines) + "\n");
                    if (colBelow > 0) Say(string.Join("\n", colLines));
                    return;
                }

                var res = DrawImport.Run(db, picker.Answer, picker.Catalog, new DrawImport.Options
                {
                    Offset = use,
                    // The first spot picked is what the drawing keeps.
                    WriteOffset = picker.NewOffset != null || where == Itm.Placement.ViewCentre,
                    // Recoloured only when the picker's palette is not the one the drawing states.
                    Recolour = picker.Palette != statedPalette,
                    Palette = picker.Palette,
                    Fill = picker.Fill,
                    Bar = true
                });
                if (picker.ZoomTo != null)   // site ITM, carried over unchanged below the offset
                {
                    var lo = Itm.FromItm(new[] { picker.ZoomTo[0], picker.ZoomTo[1] }, use);
                    var hi = Itm.FromItm(new[] { picker.ZoomTo[2], picker.ZoomTo[3] }, use);
                    Placement.Zoom(doc, new[] { lo[0], lo[1], hi[0], hi[1] });
                }

                var lines = new List<string>();
                if (picker.Answer.Count == 0)
                    lines.Add("לא נמצא כאן כלום מהסוג הזה.");   // an empty answer is normal, not an error
                else
                    lines.Add($"יובאו {res.Count} אובייקטים ל-{res.Layers.Count} שכבות (ITM, מטרים).");
                if (res.FailedHatches > 0) lines.Add($"{res.FailedHatches} מילויים לא נוצרו (הפרטים ביומן).");
                lines.AddRange(picker.Answer.Warnings);
                Log.Write($"import: {id} drew {res.Count} objects, {res.FailedHatches} hatches failed");
                ed.WriteMessage("\nELVABEX: " + string.Join(" ", lines) + "\n");
                if (picker.Answer.Count == 0 || res.FailedHatches > 0 || picker.Answer.Warnings.Count > 0)
                    Say(string.Join("\n", lines));
            }
            catch (System.Exception ex)
            {
                Log.Write("import " + id + " failed: " + ex);
                ErrorReport.Send("elvabex", "import " + id, ex.ToString());
                Say("הייבוא לא הצליח: " + ex.Message);
            }
        }

        private static void Say(string text) => Msg.Show(text);
    }
}
