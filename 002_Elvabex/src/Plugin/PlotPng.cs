/*
 * Plots through AutoCAD's PublishToWeb PNG device to a file. Media finds that device and picks a
 * sheet size for a given width. Window and Layout set the plot area and share Plot, which runs one
 * foreground page and returns an error string, or null when the PNG exists. Square chains these
 * steps: it picks media, fits the window to the sheet, plots to a temporary file and returns the
 * file's bytes.
 */
using Elvabex.Core;

namespace Elvabex.Plugin;

/** A drawing printed to a PNG, by AutoCAD itself. The picture
 *  is exactly what was drawn. */
internal static class PlotPng
{
    public const string Device = "PublishToWeb PNG.pc3";

    /** The PNG device's sheet size that fits the wanted width. */
    public static (string Media, int Width, int Height)? Media(
        Database db, int maxWidth, out string? error)
    {
        error = null;
        using OpenCloseTransaction t = db.TransactionManager.StartOpenCloseTransaction();
        BlockTableRecord model = (BlockTableRecord)t.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        Layout layout = (Layout)t.GetObject(model.LayoutId, OpenMode.ForRead);
        PlotSettingsValidator psv = PlotSettingsValidator.Current;
        List<string> devices = psv.GetPlotDeviceList().Cast<string>().ToList();
        // Device names are matched without regard to case; when the device is missing, the error
        // lists up to fifteen of the available devices.
        string? device = devices.FirstOrDefault(
            d => string.Equals(d, Device, StringComparison.OrdinalIgnoreCase));
        if (device == null)
        {
            error = "אין " + Device + ". ההתקנים: " + string.Join(", ", devices.Take(15));
            return null;
        }

        using PlotSettings ps = new(layout.ModelType);
        ((RXObject)ps).CopyFrom(layout);
        psv.SetPlotConfigurationName(ps, device, null);
        // RefreshLists makes the canonical media list come from the PNG device just set, not from
        // the layout's previous device.
        psv.RefreshLists(ps);
        var media = AiImage.PickMedia(psv.GetCanonicalMediaNameList(ps).Cast<string>(), maxWidth);
        // A null name means no sheet size suited maxWidth.
        if (media.Item1 == null)
        {
            error = "אין גודל דף ל-PNG";
            return null;
        }

        return media;
    }

    /** Print the model's window. */
    public static string? Window(Database db, double[] window, string media, string png) =>
        Plot(db, null, media, png, (psv, ps) =>
        {
            psv.SetPlotWindowArea(ps,
                new Extents2d(window[0], window[1], window[2], window[3]));
            psv.SetPlotType(ps, PlotType.Window);
        });

    /** Print a paper layout: its limits, its page setup, no window to keep up. */
    public static string? Layout(Database db, string layout, string media, string png)
    {
        // The layout is made current for plotting, and the previous one is put back in finally
        // even if the plot throws; a failure to restore is only logged, so it does not replace the
        // plot's outcome.
        LayoutManager lm = LayoutManager.Current;
        string was = lm.CurrentLayout;
        try
        {
            lm.CurrentLayout = layout;
            return Plot(db, lm.GetLayoutId(layout), media, png, (psv, ps) =>
            {
                psv.SetPlotType(ps, PlotType.Layout);
                psv.SetPlotRotation(ps, PlotRotation.Degrees000);
            });
        }
        finally
        {
            try
            {
                if (lm.CurrentLayout != was)
                {
                    lm.CurrentLayout = was;
                }
            }
            catch (Exception ex)
            {
                Log.Write("plot png: restore layout " + ex.Message);
            }
        }
    }

    private static string? Plot(Database db, ObjectId? layoutId, string media, string png,
                                Action<PlotSettingsValidator, PlotSettings> area)
    {
        // Only one plot can run at a time; while another is in progress, this one is refused with
        // a message.
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
        {
            return "AutoCAD כבר מדפיס";
        }

        // Background plotting spawns the plotter and lets us out of this command before it finishes.
        object? back = Application.GetSystemVariable("BACKGROUNDPLOT");
        Application.SetSystemVariable("BACKGROUNDPLOT", (short)0);
        try
        {
            using Transaction t = db.TransactionManager.StartTransaction();
            // Without a layout id, the model space's own layout is plotted.
            ObjectId id = layoutId ?? ((BlockTableRecord)t.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).LayoutId;
            Layout layout = (Layout)t.GetObject(id, OpenMode.ForRead);
            PlotSettingsValidator psv = PlotSettingsValidator.Current;
            using PlotSettings ps = new(layout.ModelType);
            ((RXObject)ps).CopyFrom(layout);
            psv.SetPlotConfigurationName(ps, Device, media);
            area(psv, ps);
            // Scale to fit makes the whole area fill the sheet; centring is set only for
            // non-layout plots.
            psv.SetUseStandardScale(ps, true);
            psv.SetStdScaleType(ps, StdScaleType.ScaleToFit);
            if (ps.PlotType != PlotType.Layout)
            {
                psv.SetPlotCentered(ps, true);
            }

            PlotInfo info = new() { Layout = id, OverrideSettings = ps };
            // Validation with media matching enabled lets AutoCAD match the requested media to the
            // device before the engine runs.
            new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }
                .Validate(info);
            using (PlotEngine engine = PlotFactory.CreatePublishEngine())
            {
                // The engine calls must nest in this order, each begun and then ended in reverse;
                // BeginDocument plots one copy to the file png.
                engine.BeginPlot(null, null);
                engine.BeginDocument(info, Application.DocumentManager.MdiActiveDocument.Name,
                    null, 1, true, png);
                engine.BeginPage(new PlotPageInfo(), info, true, null);
                engine.BeginGenerateGraphics(null);
                engine.EndGenerateGraphics(null);
                engine.EndPage(null);
                engine.EndDocument(null);
                engine.EndPlot(null);
            }

            Log.Write("plot png: " + Device + " " + media);
            t.Commit();
        }
        finally
        {
            try
            {
                // Errors while restoring the variable are swallowed, so they do not mask the
                // plot's own result.
                Application.SetSystemVariable("BACKGROUNDPLOT", back);
            }
            catch
            {
            }
        }

        // Success is judged by the file on disk, because the engine calls return nothing.
        return File.Exists(png) ? null : "ההדפסה הסתיימה בלי קובץ";
    }

    /** A square of the drawing in ITM metres, as PNG bytes. */
    public static byte[]? Square(Database db, double[] square, out string? error)
    {
        // Asks Media for a sheet that fits a width of 2048.
        var media = Media(db, 2048, out error);
        if (media == null)
        {
            return null;
        }

        // When the sheet's size is known, AiImage.PlotWindow reshapes the square for that width
        // and height; otherwise the square is plotted as given.
        double[] window = media.Value.Width > 0 && media.Value.Height > 0
            ? AiImage.PlotWindow(square, media.Value.Width, media.Value.Height)
            : square;
        // A fresh GUID in the name keeps this file from clashing with other or leftover plot
        // files.
        string png = Path.Combine(Path.GetTempPath(), "elvabex-plot-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            error = Window(db, window, media.Value.Media, png);
            return error == null ? File.ReadAllBytes(png) : null;
        }
        finally
        {
            // The temporary PNG is deleted whether or not the plot succeeded, after its bytes were
            // read; errors from the delete are ignored.
            try { File.Delete(png); } catch { }
        }
    }
}
