/*
 * Registers four AutoCAD commands. Each one passes a tool id to AiToolRun.Run, which looks up the
 * tool and checks for an active document, sign-in, tool availability and model space. It then
 * shows a modal AiToolWindow, wired with callbacks that read the view box, pick a square, plot
 * that square and pick a polyline. After the dialog is confirmed, whichever result the window
 * filled decides the output: a schema or trace answer is drawn into the database by DrawImport,
 * otherwise the image is saved and attached as a raster. Outcomes are logged and echoed on the
 * command line, and exceptions are logged, reported and shown in a message box.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Elvabex.Core;
using Window = System.Windows.Window;

namespace Elvabex.Plugin;

/// <summary>The AI image tools. Each one is a command with a dialog in front;
/// nothing runs unless the dialog is confirmed.</summary>
public class AiToolCommands
{
    [CommandMethod("ELVABEX", "ELVABEX_AI_TRACE", CommandFlags.Modal)]
    public void Trace() => AiToolRun.Run("trace");

    [CommandMethod("ELVABEX", "ELVABEX_AI_ENHANCE", CommandFlags.Modal)]
    public void Enhance() => AiToolRun.Run("enhance");

    [CommandMethod("ELVABEX", "ELVABEX_AI_RESTYLE", CommandFlags.Modal)]
    public void Restyle() => AiToolRun.Run("restyle");

    [CommandMethod("ELVABEX", "ELVABEX_AI_SCHEMA", CommandFlags.Modal)]
    public void Schema() => AiToolRun.Run("schema");
}

internal static class AiToolRun
{
    /// <summary>The AI tool buttons — text only, in two rows, tooltips with the
    /// tool's status and command.</summary>
    public static void AddButtons(Autodesk.Windows.RibbonPanelSource src)
    {
        var row = new Autodesk.Windows.RibbonRowPanel();
        for (int i = 0; i < AiImage.Tools.Length; i++)
        {
            var t = AiImage.Tools[i];
            // The break goes in before the third tool, so the first two tools share the top row
            // and all later tools go on the second.
            if (i == 2) row.Items.Add(new Autodesk.Windows.RibbonRowBreak());
            row.Items.Add(new Autodesk.Windows.RibbonButton
            {
                Text = t.Name,
                ShowText = true, ShowImage = false,
                Size = Autodesk.Windows.RibbonItemSize.Standard,
                ToolTip = t.Name + ": " + (t.Soon != null ? "בקרוב" : t.About + " בתשלום בקיובים") + " (" + t.Command + ")",
                CommandParameter = "_" + t.Command + " ",
                CommandHandler = new Ribbon.Handler()
            });
        }
        src.Items.Add(row);
    }

    public static void Run(string id)
    {
        // The lookup runs outside the try, so a failure here skips the logging and reporting in
        // the catch below.
        AiTool tool = AiImage.Tool(id);
        Log.Write("cmd: " + tool.Command);
        try
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!PluginApp.SignedIn()) return;

            if (tool.Soon != null)
            {
                Say(tool.Name + " — בקרוב.\n\n" + tool.Soon);
                return;
            }
            if (!Placement.InModel()) { Say("עברו למרחב המודל."); return; }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            double[]? offset = null;
            // Only the schema tool gets an offset. Itm.Decide weighs whether a stored offset
            // exists, whether the drawing is empty, and the view-box centre; a box {0,0,100,50}
            // gives centre {50,25}. Stored yields the saved offset, ViewCentre a zero offset, and
            // any other choice null.
            if (tool.Id == "schema")
            {
                double[]? fixedOffset = Placement.ReadOffset(db);
                double[]? box = Placement.ViewBox(ed);
                offset = Itm.Decide(fixedOffset != null, Placement.Empty(db),
                    box == null ? null : new[] { (box[0] + box[2]) / 2, (box[1] + box[3]) / 2 }) switch
                {
                    Itm.Placement.Stored => fixedOffset,
                    Itm.Placement.ViewCentre => new double[2],
                    _ => null
                };
            }
            var win = new AiToolWindow(PluginApp.Dark(), tool,
                () => Placement.ViewBox(ed),
                w => PickSquare(ed, w),
                sq => (PlotPng.Square(db, sq, out string reason), reason),
                w => Placement.PickPolyline(ed, w),
                offset);

            // A null dialog result, such as closing the window, is treated the same as cancelling.
            bool go = Application.ShowModalWindow(win) ?? false;
            if (!go) return;

            string done;
            // Schema is tested before Traced, so if both were set the schema answer would be
            // drawn.
            if (win.Schema != null)
            {
                AiSchemaResult s = win.Schema;
                // A null offset is replaced by zero here, and only the schema path asks for RGB
                // colours to be kept.
                var st = DrawImport.Run(db, s.Answer, s.Catalog, new DrawImport.Options { Offset = offset ?? new double[2], Palette = Placement.ReadPalette(db), KeepRgb = true });
                done = AiImage.DoneText(tool, s.Cubes, s.Mock) + " " + st.Count + " אובייקטים ב-" + s.Answer.Layers.Count + " שכבות וטבלת חוקים.";
                if (s.Rationale.Length > 0) done += " " + s.Rationale;
                if (st.FailedHatches > 0) done += " " + st.FailedHatches + " מילויים לא נוצרו (הפרטים ביומן).";
                if (s.Answer.Warnings.Count > 0) done += " הערות: " + string.Join(" · ", s.Answer.Warnings);
            }
            else if (win.Traced != null)
            {
                var st = DrawImport.Run(db, win.Traced.Answer, win.Traced.Catalog, new DrawImport.Options { Palette = Placement.ReadPalette(db) });
                done = AiImage.DoneText(tool, win.Traced.Cubes, win.Traced.Mock) + " " + st.Count + " אובייקטים ב-" + win.Traced.Answer.Layers.Count + " שכבות.";
                if (st.FailedHatches > 0) done += " " + st.FailedHatches + " מילויים לא נוצרו (הפרטים ביומן).";
            }
            else
            {
                // With neither answer set, the image result is assumed to be present.
                var res = win.Image!;
                // Saved under the current drawing's name, or none for an unnamed drawing.
                string saved = AiImage.Save(res, doc.IsNamedDrawing ? doc.Name : null, tool.Id, System.DateTime.Now);
                // The last argument is true only for the enhance tool.
                RasterDb.Attach(db, saved, res.Bbox, tool.Layer, tool.Id == "enhance");
                done = AiImage.DoneText(tool, res.Cubes, res.Mock) + " התמונה: " + saved;
            }
            Log.Write("ai tools: " + done);
            ed.WriteMessage("\nELVABEX: " + done + "\n");
        }
        catch (System.Exception ex)
        {
            Log.Write(tool.Command + " failed: " + ex);
            ErrorReport.Send("elvabex", tool.Command, ex.ToString());
            Say(tool.Name + " נכשל (הפרטים ביומן).");
        }
    }

    /// <summary>Place square — two corners picked in model space; null = cancelled
    /// or bad square.</summary>
    private static double[]? PickSquare(Editor ed, Window w)
    {
        // Hides the dialog while the user picks in the drawing and brings it back when disposed.
        using (ed.StartUserInteraction(w))
        {
            var p1 = ed.GetPoint(new PromptPointOptions("\nפינה ראשונה של הריבוע: "));
            if (p1.Status != PromptStatus.OK) return null;
            var p2 = ed.GetCorner(new PromptCornerOptions("\nהפינה הנגדית: ", p1.Value));
            if (p2.Status != PromptStatus.OK) return null;
            // Picked points are in the current UCS. Transforming them puts the square in world
            // coordinates, and only X and Y are kept.
            Point3d a = p1.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            Point3d c = p2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // SquareFrom's null result is passed straight back, so a bad square reads the same as
            // a cancelled pick.
            return AiImage.SquareFrom(new[] { a.X, a.Y }, new[] { c.X, c.Y });
        }
    }

    // Right-to-left information box.
    private static void Say(string text) => Msg.Show(text, "ELVABEX",
        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information,
        System.Windows.MessageBoxResult.OK,
        System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
}
