/*
 * Builds the ribbon layer panel and runs the coordinate grid frame command. CategoryBar lays out
 * the theme buttons from Buttons and keeps them in made, so SetIcons can repaint them when the
 * theme turns light or dark. Its Run and RunSearch send a button or a search hit to the import
 * picker or the analysis run. CoordRun gets a rectangle from a picked polyline or two clicked
 * corners, then lets the user choose a grid step and style in a modal window. It then adds the
 * frame's polylines, lines and texts in one transaction, on one layer and in one group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Elvabex.Core;
using Autodesk.Windows;

namespace Elvabex.Plugin
{
    /// <summary>
    /// The SITE RIBBON layers panel: nine theme buttons that bring the same
    /// picker the "שכבות SITE" toolbar opens, but with one theme pinned
    /// (_RTPTF_SITE_<id>). They sit in 2 columns in their SITE order, and
    /// the statistical map follows as a full-width row.
    /// </summary>
    internal static class CategoryBar
    {
        /// <summary>
        /// Each entry gives the theme id passed to Run, the command the button sends, the icon name
        /// for SetIcons and a fallback label for Run's default case. The order of the entries sets
        /// the two-column layout.
        /// </summary>
        internal static readonly (string Id, string Command, string Svg, string Label)[] Buttons =
        {
            ("planning", "RTPTF_SITE_PLANNING", "cat-plans", "בסיס"),
            ("cadastre", "RTPTF_SITE_CADASTRE", "cat-base", "בסיס"),
            ("transport", "RTPTF_SITE_TRANSPORT", "cat-transport", "תחבורה"),
            ("infra", "RTPTF_SITE_INFRA", "cat-layers", "סביבה"),
            ("nature", "RTPTF_SITE_NATURE", "cat-environment", "סביבה"),
            ("public", "RTPTF_SITE_PUBLIC", "cat-poi", "נקודות ציון"),
            ("topo", "RTPTF_SITE_TOPO", "contours", null),
            ("background", "RTPTF_SITE_BACKGROUND", "aerial", null),
            ("analysis", "RTPTF_SITE_ANALYSIS", "cat-analysis", null)
        };

        // Folder name -> the category icon a search result sits under.
        private static readonly Dictionary<string, string> CategoryIcons =
            new Dictionary<string, string>
            {
                ["אישי"] = "cat-layers",
                ["מפה"] = "cat-map",
                ["תוכניות"] = "cat-plans",
                ["בסיס"] = "cat-base",
                ["תחבורה"] = "cat-transport",
                ["סביבה"] = "cat-environment",
                ["נקודות ציון"] = "cat-poi",
                ["ניתוח"] = "cat-analysis"
            };

        /// <summary>
        /// Looks the title up in SiteData.Themes and uses the id itself when the found title is
        /// null.
        /// </summary>
        private static string Name(string themeId) =>
            Array.Find(SiteData.Themes, t => t.Id == themeId).Title ?? themeId;

        /// <summary>
        /// Filled by Panel and read by SetIcons. A button not in this list never gets an icon.
        /// </summary>
        private static readonly List<(string Svg, RibbonButton Btn)> made =
            new List<(string, RibbonButton)>();

        public static RibbonPanel Panel()
        {
            var src = new RibbonPanelSource { Title = "שכבות SITE" };
            // Panel may be called again to rebuild the ribbon. Without the clear, SetIcons would
            // also paint buttons from an earlier panel that is no longer shown.
            made.Clear();
            for (int i = 0; i < Buttons.Length; i++)
            {
                // every second button starts a new row: four 2-cell rows,
                // the ninth button sits alone
                if (i > 0 && i % 2 == 0) src.Items.Add(new RibbonRowBreak());
                var b = Buttons[i];
                var btn = new RibbonButton
                {
                    Text = Name(b.Id),
                    ShowText = true,
                    ShowImage = true,
                    Size = RibbonItemSize.Standard,
                    Orientation = Orientation.Horizontal,
                    ToolTip = "שכבות SITE: " + Name(b.Id) + " (" + b.Command + ")",
                    CommandParameter = "_" + b.Command + " ",
                    CommandHandler = new Ribbon.Handler()
                };
                made.Add((b.Svg, btn));
                src.Items.Add(btn);
            }
            // the statistical map as a full-width row under the layer grid
            src.Items.Add(new RibbonRowBreak());
            var statsMap = new RibbonButton
            {
                Text = "מפה סטטיסטית",
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Standard,
                Orientation = Orientation.Horizontal,
                ToolTip = "מפה סטטיסטית: אזורים סטטיסטיים של הלמ״ס בצבע לפי ערך (RTPTF_STATS_MAP)",
                CommandParameter = "_RTPTF_STATS_MAP ",
                CommandHandler = new Ribbon.Handler()
            };
            // It reuses the analysis icon, so SetIcons repaints it with the theme buttons.
            made.Add(("cat-analysis", statsMap));
            src.Items.Add(statsMap);

            return new RibbonPanel { Source = src };
        }

        /// <summary>
        /// Renders each icon at 16 px for the standard image and 32 px for the large one. It must
        /// run after Panel, since it only walks made.
        /// </summary>
        public static void SetIcons(bool dark)
        {
            foreach (var (svg, btn) in made)
            {
                btn.Image = Icons.Render(svg, dark, 16);
                btn.LargeImage = Icons.Render(svg, dark, 32);
            }
        }

        public static void Run(string id)
        {
            switch (id)
            {
                // These three ids don't open a theme picker: two go to fixed imports and one to
                // the analysis run.
                case "topo": ImportBar.Run("contours"); break;
                case "background": ImportBar.Run("aerial"); break;
                case "analysis": AnalysisRun.Run(); break;
                default:
                    // Buttons is an array of value tuples, so an id not in it gives a default
                    // tuple and a null fallback label.
                    var fallback = Array.Find(Buttons, b => b.Id == id).Label;
                    ImportBar.Run(id, Name(id),
                        (out string e) => SiteData.ThemeView(SiteData.Registry(out e), id, fallback));
                    break;
            }
        }

        /// <summary>
        /// A search result opens under its real category: the theme the Esri
        /// service belongs to, with the layer preselected (and checked, like
        /// a toolbar preset).
        /// </summary>
        public static void RunSearch(string category, string layerId)
        {
            // A null layerId means the hit is a whole theme, not a single layer.
            if (layerId == null)
            {
                // a theme (SDE WFS): its candidate view, like the category button
                if (category == "ניתוח") { AnalysisRun.Run(); return; }
                ImportBar.Run(category, category, SiteData.Registry);
                return;
            }
            // The preset preselects and checks the hit layer, and Auto is set on it as well.
            ImportBar.Run("search", "שכבות SITE",
                (out string e) => SiteData.ThemeView(SiteData.Registry(out e), "search", null, layerId),
                new PickerWindow.Preset { Layers = { layerId }, Auto = true });
        }

        /// <summary>Icon for a theme folder name of the site (null when none).</summary>
        public static string IconOf(string category)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return category != null && CategoryIcons.TryGetValue(category, out var icon) ? icon : null;
        }
    }

    /// <summary>
    /// Registers a long and a short command name in the same command group, and both run the same
    /// frame command. Modal means neither can run while another command is active.
    /// </summary>
    public class CoordCommands
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("RTPTF", "RTPTF_CORD", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void Cord() => CoordRun.Run();

        [Autodesk.AutoCAD.Runtime.CommandMethod("RTPTF", "CORD", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void Short() => CoordRun.Run();
    }

    /// <summary>
    /// The "מסגרת קואורדינטות" button and command: a grid frame around a
    /// picked rectangle, in the round numbers of the Israel grid ITM.
    /// </summary>
    internal static class CoordRun
    {
        public static RibbonButton Button() => new RibbonButton
        {
            Text = "מסגרת קואורדינטות",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            ToolTip = "מסגרת קואורדינטות: בוחרים מלבן, ומסביבו נוצרת מסגרת עם המספרים " +
                "העגולים של רשת ישראל, כמו בתכנית מדידה (CORD)",
            CommandParameter = "_RTPTF_CORD ",
            CommandHandler = new Ribbon.Handler()
        };

        /// <summary>
        /// The layer that Draw puts every frame object on and that the final message names.
        /// </summary>
        private static string Layer => "ELVABEX-" + "קואורדינטות";

        public static void Run()
        {
            Log.Write("cmd: coord frame");
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no open drawing there is nothing to draw into, so the command ends quietly.
                if (doc == null) return;
                if (!Placement.InModel())
                {
                    SheetBar.Say("עברו למרחב המודל ובחרו שם מלבן.");
                    return;
                }
                var ed = doc.Editor;
                var db = doc.Database;

                double[] box = PickBox(ed, db);
                if (box == null) return;
                // box is always [minX, minY, maxX, maxY] in drawing units. A zero width or height
                // comes from a degenerate polyline or two corners on one line.
                double w = box[2] - box[0], h = box[3] - box[1];
                if (w <= 0 || h <= 0)
                {
                    ed.WriteMessage("\nהמלבן ריק, לא צויר כלום.");
                    return;
                }

                // With no stored offset, a zero offset is used, so drawing units are taken as ITM
                // metres as they stand.
                double[] off = Placement.ReadOffset(db) ?? new double[2];
                double[] itm = Itm.BoxToItm(box, off);
                // Only a warning: the frame is still built from the drawing coordinates.
                if (!Itm.InIsrael(itm[0], itm[1]) || !Itm.InIsrael(itm[2], itm[3]))
                    ed.WriteMessage("\nשימו לב: המלבן לא נראה ברשת ישראל (ITM, מטרים). המסגרת תצויר בכל זאת.");

                // only the spans that give at most 100 lines along the
                // longer side of the box are offered
                var (choices, def) = CoordFrame.Choose(w, h);
                // Example: for a 3000 by 1200 box the longer side is 3000. A step of 10 gives 300
                // lines and is dropped, while a step of 50 gives 60 lines and is kept.
                choices = choices.Where(i => Math.Max(w, h) / i <= 100).ToArray();
                if (choices.Length == 0)
                {
                    ed.WriteMessage("\nהמלבן גדול מדי למסגרת קואורדינטות " +
                        "(יותר מ-100 קווים בצלע גם במרווח של 1000 מ'). לא צויר כלום.");
                    return;
                }
                var style = CoordStyle.Load(null);
                // The default step from Choose replaces whatever step the loaded style held.
                style.Step = def;
                var win = new CoordWindow(PluginApp.Dark(), box, off, choices, style);
                // A false or null result means the window was cancelled or closed, and nothing is
                // drawn.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) != true)
                    return;
                style = win.Style;
                // The style is saved before drawing, so the chosen settings are kept even if
                // drawing fails.
                style.Save(null);
                int step = style.Step;

                int count;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // All entities and the group go into one transaction. An exception before
                    // Commit discards the whole frame, so no half frame is left behind.
                    count = Draw(tr, db, CoordFrame.Build(box, off, style));
                    tr.Commit();
                }
                ed.WriteMessage("\nמסגרת קואורדינטות כל " + step + " מ' צוירה בשכבה " +
                    Layer + " (" + count + " אובייקטים בקבוצה אחת).");
            }
            catch (Exception ex)
            {
                // Every failure is logged, reported and shown to the user, instead of escaping
                // into the host.
                Log.Write("coord frame failed: " + ex);
                ErrorReport.Send("elvabex", "coord frame", ex.ToString());
                SheetBar.Say("מסגרת הקואורדינטות לא צוירה: " + ex.Message);
            }
        }

        /// <summary>
        /// The drawing rectangle in drawing units: a selected rectangular
        /// polyline, or two corners clicked by the user; its bounding box
        /// either way.
        /// </summary>
        private static double[] PickBox(Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            var peo = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                "\nבחרו מלבן סגור (או Enter כדי לסמן שתי פינות): ") { AllowNone = true };
            peo.SetRejectMessage("\nזה לא קו מרובה (Polyline). בחרו מלבן.");
            // The true flag allows exactly this class, so only lightweight polylines can be
            // picked, not 2D or 3D polylines.
            peo.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
            var res = ed.GetEntity(peo);
            if (res.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None)
            {
                var p1 = ed.GetPoint(new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\nפינה ראשונה: "));
                if (p1.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
                var p2 = ed.GetCorner(new Autodesk.AutoCAD.EditorInput.PromptCornerOptions("\nהפינה הנגדית: ", p1.Value));
                if (p2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
                // Picked points are in the current UCS. Transforming by the UCS matrix puts them
                // in world coordinates, to match the extents of a picked polyline.
                var e = ed.CurrentUserCoordinateSystem;
                var q1 = p1.Value.TransformBy(e);
                var q2 = p2.Value.TransformBy(e);
                // BboxOf makes the order of the two corners irrelevant: any two opposite corners
                // give the same min/max box.
                return Itm.BboxOf(new[] { new[] { q1.X, q1.Y }, new[] { q2.X, q2.Y } });
            }
            if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            // the polyline's geometric extents
            using (var otr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var pl = (Autodesk.AutoCAD.DatabaseServices.Polyline)otr.GetObject(res.ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // GeometricExtents is the axis-aligned box around the whole curve, so a rotated or
                // irregular shape still gives a usable box.
                var ext = pl.GeometricExtents;
                var box = new double[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y };
                // A shape that is not a rectangle is not rejected. The user is told that its
                // bounding box is used instead.
                if (!IsBox(pl, box)) ed.WriteMessage("\nהקו שנבחר אינו מלבן ישר (מסובב, פתוח או בצורה אחרת): " +
                    "המסגרת תצויר על המלבן שחוסם אותו.");
                return box;
            }
        }

        /// <summary>
        /// Whether the closed polyline is a straight rectangle: four (or five,
        /// the last vertex closed on the first) vertices, every side axis
        /// aligned.
        /// </summary>
        private static bool IsBox(Autodesk.AutoCAD.DatabaseServices.Polyline pl, double[] b)
        {
            // The tolerance grows with the box: for a 1000-unit box it is about 0.001. The small
            // constant keeps a tiny box from getting a zero tolerance.
            double tol = 1e-6 * Math.Max(b[2] - b[0], b[3] - b[1]) + 1e-9;
            bool On(double v, double lo, double hi) => Math.Abs(v - lo) < tol || Math.Abs(v - hi) < tol;
            var v = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint3dAt(i)).ToList();
            bool closed = pl.Closed;
            // A closing vertex that repeats the first is dropped, and the shape is then treated as
            // closed even when the Closed flag is off.
            if (v.Count == 5 && v[0].DistanceTo(v[4]) < tol) { v.RemoveAt(4); closed = true; }
            if (!closed || v.Count != 4) return false;
            for (int i = 0; i < 4; i++)
            {
                // Any arc segment disqualifies the shape.
                if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) return false;
                var p = v[i];
                var q = v[(i + 1) % 4];
                // Every vertex must lie on a box corner: its X at the min or max X, and its Y at
                // the min or max Y.
                if (!On(p.X, b[0], b[2]) || !On(p.Y, b[1], b[3])) return false;
                // A side is rejected when it changes both X and Y, which means it is slanted.
                if (Math.Abs(p.X - q.X) > tol && Math.Abs(p.Y - q.Y) > tol) return false;
            }
            return true;
        }

        /// <summary>The frame geometry into an ELVABEX-קואורדינטות layer and a group.</summary>
        private static int Draw(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, FrameGeometry g)
        {
            var layer = ElementsDb.Layer(tr, db, Layer);
            var style = ElementsDb.HebStyle(tr, db);
            // Entities go into the current space. Run already made sure that is model space.
            var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            var ids = new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection();

            // Appends the entity to the space, registers it with the transaction and collects its
            // id for the group. All three are needed for each new entity.
            Autodesk.AutoCAD.DatabaseServices.Entity Add(Autodesk.AutoCAD.DatabaseServices.Entity e)
            {
                e.LayerId = layer;
                ids.Add(space.AppendEntity(e));
                tr.AddNewlyCreatedDBObject(e, true);
                return e;
            }

            foreach (var r in g.Rects)
            {
                var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                // Each rect is [x1, y1, x2, y2], drawn as a closed four-vertex polyline with zero
                // width and no bulge.
                pl.AddVertexAt(0, new Autodesk.AutoCAD.Geometry.Point2d(r[0], r[1]), 0, 0, 0);
                pl.AddVertexAt(1, new Autodesk.AutoCAD.Geometry.Point2d(r[2], r[1]), 0, 0, 0);
                pl.AddVertexAt(2, new Autodesk.AutoCAD.Geometry.Point2d(r[2], r[3]), 0, 0, 0);
                pl.AddVertexAt(3, new Autodesk.AutoCAD.Geometry.Point2d(r[0], r[3]), 0, 0, 0);
                pl.Closed = true;
                pl.SetDatabaseDefaults(db);
                Add(pl);
            }
            // Ticks and crosses share one format, [x1, y1, x2, y2], so both become plain lines.
            foreach (var q in g.Ticks.Concat(g.Crosses))
            {
                var ln = new Autodesk.AutoCAD.DatabaseServices.Line(
                    new Autodesk.AutoCAD.Geometry.Point3d(q[0], q[1], 0), new Autodesk.AutoCAD.Geometry.Point3d(q[2], q[3], 0));
                ln.SetDatabaseDefaults(db);
                Add(ln);
            }
            foreach (var l in g.Labels)
            {
                var txt = new Autodesk.AutoCAD.DatabaseServices.DBText();
                txt.SetDatabaseDefaults(db);
                txt.TextString = l.Text;
                txt.TextStyleId = style;
                txt.Height = l.Height;
                txt.Rotation = l.Rotation;
                txt.HorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter;
                txt.VerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid;
                // The text is centred horizontally and vertically, so the alignment point is what
                // places it. Position is set too, to give it a valid starting value.
                txt.Position = txt.AlignmentPoint = new Autodesk.AutoCAD.Geometry.Point3d(l.X, l.Y, 0);
                Add(txt);
                // The text is already added, so recomputing the alignment can fail without losing
                // the frame. Such a failure is only logged.
                try { txt.AdjustAlignment(db); }
                catch (Exception ex) { Log.Write("coord frame: align " + ex.Message); }
            }

            var groups = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)tr.GetObject(db.GroupDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            var group = new Autodesk.AutoCAD.DatabaseServices.Group("ELVABEX " + "מסגרת קואורדינטות", true);
            // The "*" key lets AutoCAD give the group a unique anonymous name, so repeated frames
            // never clash.
            groups.SetAt("*", group);
            tr.AddNewlyCreatedDBObject(group, true);
            // The ids are added only after the group is in the database.
            group.Append(ids);
            // The count covers the frame's entities only, not the group object.
            return ids.Count;
        }
    }
}
