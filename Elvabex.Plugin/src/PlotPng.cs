/*
 * Plots a model-space window or a whole paper layout to a PNG file through the PublishToWeb
 * PNG.pc3 device. Media checks that the device exists and lets AiImage.PickMedia choose a page
 * size within a maximum width. Window and Layout each set only the plot area and rotation, then
 * hand over to Plot. Plot overrides the layout's settings with scale-to-fit and runs the publish
 * engine with background plotting off. Square chains Media, Window and a temporary file to return
 * the image bytes. Failures come back as message strings, and null means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>הדפסה לקובץ PNG דרך PublishToWeb PNG.pc3.</summary>
internal static class PlotPng
{
    /// <summary>
    /// Media matches this name case-insensitively against the device list, while Plot passes the
    /// constant directly.
    /// </summary>
    public const string Device = "PublishToWeb PNG.pc3";

    /// <summary>גודל הדף של ההתקן שמתאים לרוחב המרבי, עם הרוחב והגובה שלו.</summary>
    public static (string Media, int Width, int Height)? Media(Database db, int maxWidth, out string? error)
    {
        error = null;
        BlockTableRecord? model;
        Layout? layout;
        PlotSettingsValidator? psv;
        List<string> devices;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            model  = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            layout = (Layout)tr.GetObject(model.LayoutId, OpenMode.ForRead);
            psv    = PlotSettingsValidator.Current;
            // The full list is kept so that the error can name up to 15 of the installed devices.
            devices = psv.GetPlotDeviceList().Cast<string>().ToList();
            string? device = devices.FirstOrDefault(d => string.Equals(d, Device, StringComparison.OrdinalIgnoreCase));
            if (device is null)
            {
                error = "אין PublishToWeb PNG.pc3. ההתקנים: " + string.Join(", ", devices.Take(15));
                return null;
            }
            // The layout itself is only opened for reading, and this scratch copy takes the device
            // so that RefreshLists fills the media names for it.
            using var ps = new PlotSettings(layout.ModelType);
            ps.CopyFrom(layout);
            psv.SetPlotConfigurationName(ps, device, null);
            psv.RefreshLists(ps);
            var pick = AiImage.PickMedia(psv.GetCanonicalMediaNameList(ps).Cast<string>(), maxWidth);
            // A null first item means no page size suits maxWidth.
            if (pick.Item1 is null) { error = "אין גודל דף ל-PNG"; return null; }
            return pick;
        }
    }

    /// <param name="window">[x0,y0,x1,y1]</param>
    public static string? Window(Database db, double[] window, string media, string png) =>
        Plot(db, null, media, png, (psv, ps) =>
        {
            psv.SetPlotWindowArea(ps, new Extents2d(window[0], window[1], window[2], window[3]));
            psv.SetPlotType(ps, PlotType.Window);
        });

    /// <summary>הדפסת פריסת נייר שלמה.</summary>
    public static string? Layout(Database db, string layout, string media, string png)
    {
        var manager = LayoutManager.Current;
        // The current layout is remembered and restored in finally, even when plotting throws. A
        // failed restore is only logged.
        string basis = manager.CurrentLayout;
        try
        {
            manager.CurrentLayout = layout;
            return Plot(db, manager.GetLayoutId(layout), media, png,
                (psv, ps) =>
                {
                    psv.SetPlotType(ps, PlotType.Layout);
                    psv.SetPlotRotation(ps, PlotRotation.Degrees000);
                });
        }
        finally
        {
            try { if (manager.CurrentLayout != basis) manager.CurrentLayout = basis; }
            catch (Exception ex) { Log.Write("plot png: restore layout " + ex.Message); }
        }
    }

    private static string? Plot(Database db, ObjectId? layoutId, string media, string png,
        Action<PlotSettingsValidator, PlotSettings> area)
    {
        // If a plot is already running, an error is returned instead of starting another.
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting) return "AutoCAD כבר מדפיס";

        var savedBackground = Application.GetSystemVariable("BACKGROUNDPLOT");
        // With BACKGROUNDPLOT at 0 the plot runs in the foreground, so the file exists when the
        // engine calls return, which the File.Exists check below relies on.
        Application.SetSystemVariable("BACKGROUNDPLOT", (short)0);
        try
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // With no layout id given, the model space's layout is plotted, as Window does.
                var id   = layoutId ?? ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).LayoutId;
                var layout   = (Layout)tr.GetObject(id, OpenMode.ForRead);
                var psv = PlotSettingsValidator.Current;

                using (var s = new PlotSettings(layout.ModelType))
                {
                    s.CopyFrom(layout);
                    psv.SetPlotConfigurationName(s, Device, media);
                    area(psv, s);
                    psv.SetUseStandardScale(s, true);
                    psv.SetStdScaleType(s, StdScaleType.ScaleToFit);
                    // Centring applies to window plots; layout plots keep their own origin.
                    if (s.PlotType != PlotType.Layout) psv.SetPlotCentered(s, true);

                    var info = new PlotInfo { Layout = id, OverrideSettings = s };
                    new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);

                    using (var engine = PlotFactory.CreatePublishEngine())
                    {
                        // The Begin and End calls must pair in this nested order: plot, document,
                        // page, graphics. The document is one copy, plotted to the file png.
                        engine.BeginPlot(null, null);
                        engine.BeginDocument(info, Application.DocumentManager.MdiActiveDocument.Name, null,
                            1, true, png);
                        engine.BeginPage(new PlotPageInfo(), info, true, null);
                        engine.BeginGenerateGraphics(null);
                        engine.EndGenerateGraphics(null);
                        engine.EndPage(null);
                        engine.EndDocument(null);
                        engine.EndPlot(null);
                    }

                    Log.Write($"plot png: PublishToWeb PNG.pc3 {media}");
                }
                tr.Commit();
            }
        }
        finally
        {
            // The saved value is put back whether or not the plot failed, and an error while
            // restoring is ignored.
            try { Application.SetSystemVariable("BACKGROUNDPLOT", savedBackground); } catch { }
        }
        if (!File.Exists(png)) return "ההדפסה הסתיימה בלי קובץ";
        return null;
    }

    /// <summary>הדפסת ריבוע מהמודל ל-PNG, ומחזירה את תוכן הקובץ.</summary>
    public static byte[]? Square(Database db, double[] square, out string? error)
    {
        var pick = Media(db, 2048, out error);
        if (pick is null) return null;
        var (media, w, h) = pick.Value;
        // PlotWindow adapts the square to the page's width and height; when either size is unknown
        // (0), the square is plotted as given.
        var window = w > 0 && h > 0 ? AiImage.PlotWindow(square, w, h) : square;
        // A new GUID per call keeps concurrent plots from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "elvabex-plot-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            error = Window(db, window, media, path);
            return error is null ? File.ReadAllBytes(path) : null;
        }
        finally { try { File.Delete(path); } catch { } }
    }
}
