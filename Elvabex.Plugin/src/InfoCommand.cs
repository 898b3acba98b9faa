/*
 * The ELVABEX_INFO command lets the user pick one entity in model space and shows, in a modal
 * window, what the drawing holds about it. InfoRun.Run checks for an active document and model
 * space, takes the pick, converts the picked point to world coordinates and passes the entity id
 * and point to InfoDb.Read. Read fills an InfoData from the entity, its layer's description, its
 * ELVABEX XDATA, any block attributes and the pick's ITM and WGS84 positions. InfoWindow lays that
 * record out in three sections. InfoRun keeps the last ribbon button it built in a static field so
 * the theme can repaint its icon.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin
{
    // ── ELVABEX_INFO ─────────────────────────────────────────────────────
    public class InfoCommands
    {
        [CommandMethod("ELVABEX", "ELVABEX_INFO", CommandFlags.Modal)]
        public void InfoCmd() => InfoRun.Run();
    }

    // ── The information panel ────────────────────────────
    //
    // A picking tool, like the import buttons, not a toggle.
    internal static class InfoRun
    {
        /// <summary>
        /// Only the most recent button from Button() is held here, so SetIcon repaints that one and
        /// no earlier instance.
        /// </summary>
        private static RibbonButton button;

        public static RibbonButton Button()
        {
            // Like the import buttons, this one carries its command text in CommandParameter for
            // Ribbon.Handler to run.
            var b = new RibbonButton
            {
                Text = "מידע",
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "מידע על אובייקט: המקור, המאפיינים והקואורדינטות (ELVABEX_INFO)",
                CommandParameter = "_ELVABEX_INFO ",
                CommandHandler = new Ribbon.Handler()
            };
            button = b;
            return b;
        }

        /// <summary>
        /// Does nothing until Button() has run once.
        /// </summary>
        public static void SetIcon(bool dark)
        {
            if (button == null) return;
            button.Image = Icons.Render("info", dark);
            button.LargeImage = Icons.Render("info", dark, 32);
        }

        /// <summary>
        /// Any exception from the pick, the read or the window is logged, reported and shown as a
        /// message, so none reaches AutoCAD.
        /// </summary>
        public static void Run()
        {
            Log.Write("cmd: info");
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // The model space check.
                if (!Placement.InModel())
                {
                    SheetBar.Say("עברו למרחב המודל (או לחלון של סצנה) ובחרו שם אובייקט.");
                    return;
                }

                var ed = doc.Editor;
                var res = ed.GetEntity("\nבחרו אובייקט: ");
                // Escape or a failed pick ends the command quietly, with no message.
                if (res.Status != PromptStatus.OK) return;
                // PickedPoint comes back in UCS coordinates; transforming by the current UCS
                // matrix gives world coordinates, the frame the drawing's stored offset is in.
                var pick = res.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
                // Only X and Y are passed on, so the pick's elevation plays no part in the
                // coordinates.
                var info = InfoDb.Read(doc.Database, res.ObjectId, new[] { pick.X, pick.Y });
                Application.ShowModalWindow(new InfoWindow(PluginApp.Dark(), info));
            }
            catch (System.Exception ex)
            {
                Log.Write("info failed: " + ex);
                ErrorReport.Send("elvabex", "info", ex.ToString());
                SheetBar.Say("המידע לא נקרא: " + ex.Message);
            }
        }
    }

    // Everything the panel shows, read from the drawing.
    internal sealed class InfoData
    {
        /// <summary>
        /// Kind is the DXF class name, for example LWPOLYLINE for a lightweight polyline.
        /// </summary>
        public string Layer, Kind;
        /// <summary>
        /// When this is null, the window reports the layer as not belonging to ELVABEX.
        /// </summary>
        public (string Source, string Part)? Source;   // read from the layer's description
        public EntityInfo Tags;                         // decoded from XDATA
        public string Block;                            // for a block reference
        public List<KeyValuePair<string, string>> Attributes = new();
        /// <summary>
        /// Null when the drawing has no offset and the pick lies outside Israel; Wgs is also null
        /// when the ITM point falls outside Israel.
        /// </summary>
        public double[] Itm;                            // where the pick lies, site ITM
        public double[] Wgs;
    }

    internal static class InfoDb
    {
        /// <summary>
        /// All entity data is read inside one open-close transaction. The coordinates are worked
        /// out after it closes, from the offset stored in the database.
        /// </summary>
        public static InfoData Read(Database db, ObjectId id, double[] pick)
        {
            var d = new InfoData();
            double[] offset;
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                d.Layer = e.Layer;
                d.Kind = e.GetRXClass().DxfName;
                // What the layer description says about where it came from.
                var layer = (LayerTableRecord)tr.GetObject(e.LayerId, OpenMode.ForRead);
                d.Source = EntityInfo.LayerOf(layer.Description);

                // The XDATA stored for this feature.
                var x = e.GetXDataForApplication("ELVABEX");
                // Without ELVABEX XDATA, Tags stays null and the window shows no stored tags.
                if (x != null)
                {
                    var vals = x.AsArray();
                    // The first value in the chain is skipped. Every value that is not a string
                    // becomes an empty string, so positions are kept: a string followed by a
                    // number gives the string and "".
                    d.Tags = EntityInfo.Parse(vals.Skip(1).Select(v => v.Value as string ?? "").ToList());
                }

                // Only block references fill Block and Attributes; for other entities Block stays
                // null and Attributes stays empty.
                if (e is BlockReference br)
                {
                    d.Block = br.Name;
                    // Ids in the collection that do not open as AttributeReference are skipped.
                    foreach (ObjectId aid in br.AttributeCollection)
                        if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar)
                            d.Attributes.Add(new KeyValuePair<string, string>(ar.Tag, ar.TextString));
                }
            }

            // Coordinates: the drawing's offset first, the pick's own position if the drawing has
            // none and the pick lies in Israel anyway (a drawing that was never imported into).
            offset = Placement.ReadOffset(db) ?? (Itm.InIsrael(pick[0], pick[1]) ? new double[2] : null);
            // With neither a stored offset nor an in-Israel pick, Itm and Wgs stay null and the
            // window says the drawing has no anchor.
            if (offset != null)
            {
                d.Itm = Itm.ToItm(pick, offset);
                // WGS84 is only computed for a point that lies in Israel after conversion.
                if (Itm.InIsrael(d.Itm[0], d.Itm[1])) d.Wgs = Wgs84.FromItm(d.Itm);
            }
            return d;
        }
    }

    // ── The window ────────────────────────────────────────────────────
    internal sealed class InfoWindow : Window
    {
        /// <summary>
        /// Builds the whole layout once from the InfoData: a title bar docked on top, then one
        /// scrolling body holding the source, attributes and coordinates sections.
        /// </summary>
        public InfoWindow(bool dark, InfoData d)
        {
            Theme.Apply(this, "מידע על אובייקט - ELVABEX", dark);

            // The parcel and plan records run long: past what the screen shows, the window
            // scrolls.
            MaxHeight = System.Math.Max(480, SystemParameters.WorkArea.Height - 80);

            var root = new DockPanel();
            var title = Theme.TitleBar(this, "site");
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);

            var body = new StackPanel();

            // What it is, and where it came from.
            var src = new StackPanel();
            // The first line pairs the layer's legend name with the DXF class name.
            src.Children.Add(new TextBlock { Text = Sheet.LegendName(d.Layer) + " · " + d.Kind, TextWrapping = TextWrapping.Wrap });
            src.Children.Add(Theme.Note(d.Source != null
                ? "שכבת SITE: " + d.Source.Value.Source + Part(d.Source.Value.Part)
                : "שכבה שאינה של ELVABEX"));
            body.Children.Add(Theme.Section("שכבה ומקור", src));

            // Attributes: the stored tags first (the decoded XDATA), then anything else attached.
            var attrs = new Grid();
            // Two columns: labels take their own width, values take what is left.
            attrs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            attrs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row order: the feature id (only when it is non-empty), the decoded properties, the
            // block name, then the block attributes.
            var rows = new List<KeyValuePair<string, string>>();
            if (d.Tags != null && d.Tags.FeatureId.Length > 0)
                rows.Add(new KeyValuePair<string, string>("מזהה", d.Tags.FeatureId));
            if (d.Tags != null)
                rows.AddRange(d.Tags.Props);
            if (d.Block != null)
                rows.Add(new KeyValuePair<string, string>("בלוק", d.Block));
            rows.AddRange(d.Attributes);
            for (int i = 0; i < rows.Count; i++)
            {
                attrs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var k = Theme.Styled(new TextBlock
                {
                    Text = rows[i].Key,
                    Margin = new Thickness(0, 2, 12, 2)
                }, "FieldLabel");
                // A read-only, borderless TextBox is used for the value so the text can be
                // selected and copied.
                var v = new TextBox
                {
                    Text = rows[i].Value,
                    IsReadOnly = true,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                // The foreground is bound to the "Text" resource, so it follows whatever that key
                // holds in the applied theme.
                v.SetResourceReference(TextBox.ForegroundProperty, "Text");
                // Labels stay in the default column 0; values go to column 1 on the same row.
                Grid.SetRow(k, i); Grid.SetRow(v, i);
                Grid.SetColumn(v, 1);
                attrs.Children.Add(k); attrs.Children.Add(v);
            }
            FrameworkElement attrBody;
            // When there are rows, they scroll inside a 280-pixel cap. With none, the note depends
            // on Source: it says either that there is no ELVABEX data or that this particular
            // object carries no properties.
            if (rows.Count > 0)
            {
                attrBody = new ScrollViewer
                {
                    Content = attrs,
                    MaxHeight = 280,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
            }
            else
            {
                attrBody = Theme.Note(d.Source == null
                    ? "אין לאובייקט נתוני מקור של ELVABEX."
                    : "לאובייקט הזה אין מאפיינים (מילוי, תווית או טבלה: בחרו את קו המתאר).");
            }
            body.Children.Add(Theme.Section("מאפיינים", attrBody));

            // Coordinates: the pick, ITM and its own reading in WGS84, one Copy apiece.
            var coords = new StackPanel();
            // One status line is shared by every Copy button, so each copy result replaces the
            // previous one.
            var status = Theme.Note("");
            if (d.Itm == null)
                coords.Children.Add(Theme.Note("לשרטוט אין עוגן ברשת ישראל: ייבאו אליו שכבה מ-ELVABEX קודם."));
            else
            {
                coords.Children.Add(Coord("רשת ישראל (ITM) מזרח, צפון", EntityInfo.ItmText(d.Itm), status));
                // The WGS84 row appears only when Read could compute it.
                if (d.Wgs != null)
                    coords.Children.Add(Coord("WGS84 רוחב, אורך", EntityInfo.WgsText(d.Wgs), status));
            }
            coords.Children.Add(status);
            body.Children.Add(Theme.Section("נקודת הבחירה", coords));

            // The outer scroll viewer covers the whole body, so the window's MaxHeight takes
            // effect even when the attribute section is already capped.
            var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(scroll);
            Content = root;
        }

        /// <summary>
        /// Maps "fill" and "labels" to a bracketed suffix; any other part adds nothing.
        /// </summary>
        private static string Part(string part) =>
            part == "fill" ? " (מילוי)" : part == "labels" ? " (תוויות)" : "";

        /// <summary>
        /// Builds one labelled row: a read-only monospace box with a Copy button docked to its
        /// right.
        /// </summary>
        private static UIElement Coord(string label, string value, TextBlock status)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(Theme.Styled(new TextBlock { Text = label }, "FieldLabel"));
            var line = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var copy = new Button
            {
                Content = "העתק",
                Height = 32,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(8, 0, 0, 0)
            };
            // Clipboard.SetText can throw, for example when another process holds the clipboard.
            // The failure is reported in the status line and does not escape the click handler.
            copy.Click += (_, _) =>
            {
                try { System.Windows.Clipboard.SetText(value); status.Text = "הועתק: " + value; }
                catch (System.Exception e) { status.Text = "ההעתקה נכשלה: " + e.Message; }
            };
            // The button is docked and added first, so the TextBox, added last, fills the
            // remaining width of the DockPanel.
            DockPanel.SetDock(copy, Dock.Right);
            line.Children.Add(copy);
            line.Children.Add(new TextBox
            {
                Text = value,
                IsReadOnly = true,
                Height = 32,
                FontFamily = Theme.Mono,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,   // the numbers read left to right
                VerticalContentAlignment = VerticalAlignment.Center
            });
            row.Children.Add(line);
            return row;
        }
    }
}
