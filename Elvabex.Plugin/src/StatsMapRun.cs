/*
 * Runs the statistical-map command. It stops early without an active document, without a sign-in,
 * or outside model space. It then chooses a placement from any stored offset, whether the drawing
 * is empty and the view centre, and offers the matching anchor to a modal StatsWindow. A chosen
 * map is drawn through DrawImport with that offset and optionally zoomed to. A summary goes to the
 * command line, and a message box appears only when something needs attention. Any exception is
 * logged, reported and shown.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Elvabex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

#nullable enable
namespace Elvabex.Plugin;

/// <summary>The statistical map: the statistical areas of one CBS variable, coloured by value,
/// chosen in the statistics window and drawn like an import answer.</summary>
internal static class StatsMapRun
{
    /// <param name="variableId">The variable to select once the list has arrived; null for none.</param>
    public static void Run(string? variableId)
    {
        Log.Write("cmd: stats map");
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Stops quietly when PluginApp reports no sign-in.
            if (!PluginApp.SignedIn()) return;
            if (!Placement.InModel())
            {
                Say("עברו למרחב המודל כדי לייבא.");
                return;
            }

            var db = doc.Database;
            var ed = doc.Editor;
            double[]? offset = Placement.ReadOffset(db);
            double[]? view = Placement.ViewBox(ed);
            // The midpoint of the view box; a box of 100,200,300,400 gives 200,300.
            double[]? viewCentre = view == null ? null : new[] { (view[0] + view[2]) / 2, (view[1] + view[3]) / 2 };
            var where = Itm.Decide(offset != null, Placement.Empty(db), viewCentre);
            // Stored offers the saved offset and ViewCentre offers a 0,0 offset. Any other
            // placement offers null, meaning no anchor.
            double[]? offer = where == Itm.Placement.Stored ? offset
                            : where == Itm.Placement.ViewCentre ? new double[2] : null;
            string palette = Placement.ReadPalette(db);
            // The window receives callbacks, so it can pick a polyline or read the current view
            // while it is open.
            var win = new StatsWindow(PluginApp.Dark(), offer, palette,
                w => Placement.PickPolyline(ed, w), () => Placement.ViewBox(ed))
            {
                PresetVariable = variableId
            };
            // A cancelled window, or one without a map, draws nothing.
            if (Application.ShowModalWindow(win) != true || win.Map == null) return;

            // Without an anchor the window offers only a whole city, in its real ITM place.
            var use = offer ?? new double[2];
            var answer = win.Map.Answer;
            // WriteOffset is set only for the ViewCentre and SiteOrigin placements.
            var res = DrawImport.Run(db, answer, win.Map.Catalog, new DrawImport.Options
            {
                Offset = use,
                WriteOffset = where is Itm.Placement.ViewCentre or Itm.Placement.SiteOrigin,
                Palette = palette
            });
            // The ITM bounding box is converted with the same offset used for drawing, so the zoom
            // matches the drawn objects.
            if (win.ZoomToAnswer && answer.Bbox != null)
            {
                var lo = Itm.FromItm(new[] { answer.Bbox[0], answer.Bbox[1] }, use);
                var hi = Itm.FromItm(new[] { answer.Bbox[2], answer.Bbox[3] }, use);
                Placement.Zoom(doc, new[] { lo[0], lo[1], hi[0], hi[1] });
            }

            var lines = new List<string>();
            // When nothing was found, one line says so in place of the counts.
            if (answer.Count == 0)
                lines.Add("לא נמצאו כאן אזורים סטטיסטיים.");
            else
                lines.Add($"יובאו {res.Count} אובייקטים ל-{res.Layers.Count} שכבות (ITM, מטרים).");
            if (res.FailedHatches > 0) lines.Add($"{res.FailedHatches} מילויים לא נוצרו (הפרטים ביומן).");
            lines.AddRange(answer.Warnings);
            Log.Write($"stats map: {win.Map.Variable} drew {res.Count} objects, {res.FailedHatches} hatches failed");
            ed.WriteMessage("\nELVABEX: " + string.Join(" ", lines) + "\n");
            // A plain success is only printed. Empty results, failed hatches or warnings also open
            // a message box.
            if (answer.Count == 0 || res.FailedHatches > 0 || answer.Warnings.Count > 0)
                Say(string.Join("\n", lines));
        }
        catch (Exception ex)
        {
            // The full exception is logged and sent, while the user sees only its message.
            Log.Write("stats map failed: " + ex);
            ErrorReport.Send("elvabex", "stats map", ex.ToString());
            Say("המפה הסטטיסטית לא נוספה: " + ex.Message);
        }
    }

    /// <summary>
    /// Right-aligned with RTL reading, for the Hebrew messages.
    /// </summary>
    private static void Say(string text)
        => Msg.Show(text, "ELVABEX", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information, System.Windows.MessageBoxResult.OK,
            System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
}
