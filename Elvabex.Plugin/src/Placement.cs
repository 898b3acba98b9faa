/*
 * Connects the plugin to the AutoCAD editor and drawing database. It reads the current view's
 * world extent, zooms to a box, and prompts for a point or a closed lightweight polyline while a
 * WPF window hands over control. It also stores and reads small settings as xrecords in the named
 * dictionary ELVABEX. Points pass as [x, y] arrays and boxes as [minX, minY, maxX, maxY]. ViewBox
 * and Zoom build the same view-to-world matrix, and Zoom inverts it. Reads open their own
 * transaction, while Write works inside the caller's.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Elvabex.Core;

namespace Elvabex.Plugin
{
    internal static class Placement
    {
        /// <summary>
        /// True when model space is active, or when paper space is shown but a floating viewport is
        /// current (CVPORT 1 is the paper-space viewport itself).
        /// </summary>
        public static bool InModel() =>
            Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TILEMODE")) == 1 ||
            Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT")) != 1;

        /// <summary>פינות התצוגה אינן מיושרות בהכרח לצירים בזווית/גובה —
        /// מסובבים אותן חזרה מ-(target, twist, viewDir) ומחזירים את תיבת הגבול שלהן.</summary>
        public static double[] ViewBox(Editor ed)
        {
            try
            {
                using var v = ed.GetCurrentView();
                // The product maps display coordinates to world coordinates: it places the plane
                // normal to the view direction, moves it to the target, then undoes the twist
                // about the target.
                var v2w = Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target) *
                          Matrix3d.Displacement(v.Target - Point3d.Origin) *
                          Matrix3d.PlaneToWorld(v.ViewDirection);
                var cx = v.CenterPoint.X;
                var cy = v.CenterPoint.Y;
                var hw = v.Width / 2;
                var hh = v.Height / 2;
                var corners = new List<double[]>();
                var localCorners = new[]
                {
                    new Point3d(cx - hw, cy - hh, 0),
                    new Point3d(cx + hw, cy - hh, 0),
                    new Point3d(cx + hw, cy + hh, 0),
                    new Point3d(cx - hw, cy + hh, 0)
                };
                foreach (var c in localCorners)
                {
                    var w = c.TransformBy(v2w);
                    corners.Add(new[] { w.X, w.Y });
                }
                // The four world corners go to Itm.BboxOf. Any failure is logged and yields null,
                // so callers must handle a missing box.
                return Itm.BboxOf(corners);
            }
            catch (Exception ex)
            {
                Log.Write("view: " + ex.Message);
                return null;
            }
        }

        public static double[] PickPoint(Editor ed, Window w, string prompt)
        {
            // The interaction scope lets the editor take input while the window is shown.
            using (ed.StartUserInteraction(w))
            {
                var r = ed.GetPoint("\n" + prompt);
                if (r.Status != PromptStatus.OK) return null;
                // GetPoint answers in the current UCS, so the point is moved to world coordinates
                // before Z is dropped.
                var wcs = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                return new[] { wcs.X, wcs.Y };
            }
        }

        /// <summary>פוליליין סגור — Points ללא חזרה על הקודקוד הראשון.
        /// במקרה של כשל מוחזרת הודעה ב-Error.</summary>
        public static PolyPick PickPolyline(Editor ed, Window w)
        {
            using (ed.StartUserInteraction(w))
            {
                var pico = new PromptEntityOptions("\nבחרו פוליליין סגור (קשתות נחשבות לקווים ישרים): ");
                pico.SetRejectMessage("\nרק פוליליין (LWPOLYLINE).");
                // exactMatch keeps out other polyline classes, so only lightweight polylines pass.
                pico.AddAllowedClass(typeof(Polyline), exactMatch: true);
                var pe = ed.GetEntity(pico);
                if (pe.Status != PromptStatus.OK) return new PolyPick { Error = "הבחירה בוטלה." };
                using (var otr = ed.Document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var pl = (Polyline)otr.GetObject(pe.ObjectId, OpenMode.ForRead);
                    if (!pl.Closed) return new PolyPick { Error = "הפוליליין לא סגור. סגרו אותו (Close) ונסו שוב." };
                    // Vertices come from GetPoint3dAt, so bulges are ignored and arc segments
                    // become chords.
                    if (pl.NumberOfVertices > 500) return new PolyPick { Error = "בפוליליין יותר מ-500 קודקודים. פשטו אותו ונסו שוב." };
                    var pts = new List<double[]>();
                    for (var i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var p = pl.GetPoint3dAt(i);
                        pts.Add(new[] { p.X, p.Y });
                    }
                    // A closed polyline stores no duplicate closing vertex, so the list already
                    // holds each corner once.
                    return pts.Count >= 3 ? new PolyPick { Points = pts } : new PolyPick { Error = "בפוליליין פחות מ-3 קודקודים." };
                }
            }
        }

        /// <summary>זום לתיבת הגבול עם שוליים. משנים Height והרוחב
        /// מסונכרן כדי לשמור את יחס המסך ולא למתוח את התוכנית.</summary>
        public static void Zoom(Autodesk.AutoCAD.ApplicationServices.Document doc, double[] b)
        {
            using var v = doc.Editor.GetCurrentView();
            var w2v = (Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target) *
                       Matrix3d.Displacement(v.Target - Point3d.Origin) *
                       Matrix3d.PlaneToWorld(v.ViewDirection)).Inverse();
            var vc = new Point3d((b[0] + b[2]) / 2, (b[1] + b[3]) / 2, 0).TransformBy(w2v);
            v.CenterPoint = new Point2d(vc.X, vc.Y);
            // Adds a 15% margin to each side length. Example: a box 100 wide and 50 tall with
            // screen aspect 1.5 gives need 115 and needH 57.5; 115/1.5 = 76.67 is larger, so
            // Height is 76.67 and Width is 115.
            var need = (b[2] - b[0]) * 1.15;
            var needH = (b[3] - b[1]) * 1.15;
            // The 1e-9 floor avoids division by zero for a degenerate view.
            var aspect = v.Width / Math.Max(1e-9, v.Height);
            v.Height = Math.Max(needH, need / aspect);
            v.Width = v.Height * aspect;
            doc.Editor.SetCurrentView(v);
        }

        /// <summary>
        /// Returns null when the dictionary, the key or the record's data is missing, so callers
        /// check before indexing.
        /// </summary>
        private static TypedValue[] Read(Database db, string key)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("ELVABEX")) return null;
            var d = (DBDictionary)tr.GetObject(nod.GetAt("ELVABEX"), OpenMode.ForRead);
            if (!d.Contains(key)) return null;
            return ((Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForRead)).Data?.AsArray();
        }

        /// <summary>היסט הנתונים (XRECORD ITM_OFFSET: x,y ב-ITM); null אם לא נשמר.</summary>
        public static double[] ReadOffset(Database db)
        {
            var data = Read(db, "ITM_OFFSET");
            // The record must hold at least two doubles in x, y order; any other shape counts as
            // not saved.
            if (data != null && data.Length >= 2 && data[0].Value is double x && data[1].Value is double y) return new[] { x, y };
            return null;
        }

        /// <summary>ערכת צבעים שנשמרה על הציור (XRECORD PALETTE): dark / light /
        /// aci. ברירת מחדל aci.</summary>
        public static string ReadPalette(Database db)
        {
            var data = Read(db, "PALETTE");
            var v = data != null && data.Length > 0 ? data[0].Value as string : null;
            // Any stored value other than dark or light, including a missing record, falls back to
            // aci.
            return v == "dark" || v == "light" ? v : "aci";
        }

        /// <summary>כתיבת XRECORD במילון ELVABEX תחת key; המילון והרשומה
        /// נוצרים לפי הצורך.</summary>
        public static void Write(Transaction tr, Database db, string key, params TypedValue[] values)
        {
            // The dictionary is opened for read and upgraded only when ELVABEX has to be created;
            // the caller's transaction must be committed for the change to persist.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary d;
            if (nod.Contains("ELVABEX")) d = (DBDictionary)tr.GetObject(nod.GetAt("ELVABEX"), OpenMode.ForWrite);
            else
            {
                nod.UpgradeOpen();
                d = new DBDictionary();
                nod.SetAt("ELVABEX", d);
                tr.AddNewlyCreatedDBObject(d, true);
            }
            // An existing record keeps its object but has its whole data replaced by the new
            // values.
            if (d.Contains(key))
                ((Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForWrite)).Data = new ResultBuffer(values);
            else
            {
                var xr = new Xrecord { Data = new ResultBuffer(values) };
                d.SetAt(key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
        }

        /// <summary>
        /// This relies on an empty drawing reporting minimum extents above maximum extents.
        /// </summary>
        public static bool Empty(Database db) => db.Extmin.X > db.Extmax.X;
    }
}
