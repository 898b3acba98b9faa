// A plain stand-in of the CAD host's layouts and page setups for this project (not the real
// thing): a layout is a named paper space with its plot settings; the layout manager works on the
// working database; the plot settings validator just records what it is told.
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum PlotType { Window = 4, Layout = 5 }

public enum PlotRotation { Degrees000 = 0, Degrees090 = 1 }

public enum PlotPaperUnit { Millimeters = 1 }

public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

public class PlotSettings : DBObject
{
    public PlotSettings(bool modelType) { ModelType = modelType; }

    public bool ModelType { get; internal set; }
    public string PlotConfigurationName { get; internal set; } = "None";
    public string CanonicalMediaName { get; internal set; } = "";
    public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
    public PlotRotation PlotRotation { get; internal set; }
    public PlotType PlotType { get; internal set; } = PlotType.Layout;
    public bool UseStandardScale { get; internal set; }
    public StdScaleType StdScaleType { get; internal set; }
    public bool PlotCentered { get; internal set; }
    public Extents2d PlotWindowArea { get; internal set; }

    /// <summary>The page setup of another (ModelType stays).</summary>
    public void CopyFrom(PlotSettings from)
    {
        PlotConfigurationName = from.PlotConfigurationName;
        CanonicalMediaName = from.CanonicalMediaName;
        PlotPaperUnits = from.PlotPaperUnits;
        PlotRotation = from.PlotRotation;
        PlotType = from.PlotType;
        UseStandardScale = from.UseStandardScale;
        StdScaleType = from.StdScaleType;
        PlotCentered = from.PlotCentered;
        PlotWindowArea = from.PlotWindowArea;
    }
}

/// <summary>A layout: a tab with its space's block record.</summary>
public sealed class Layout : PlotSettings
{
    internal Layout() : base(false) { }

    public string LayoutName { get; internal set; } = "";
    public int TabOrder { get; set; }
    public ObjectId BlockTableRecordId { get; internal set; }
    /// <summary>
    /// Always null in this stub; AutoCAD gives the layout's stored preview image when it has one.
    /// </summary>
    public System.Drawing.Bitmap Thumbnail => null;

    internal override string DxfName => "LAYOUT";

    /// <summary>The viewports on the layout's paper space, in the order they were added.</summary>
    public ObjectIdCollection GetViewports() =>
        new(((BlockTableRecord)BlockTableRecordId.Object).Cast<ObjectId>().Where(id => id.Object is Viewport));

    /// <summary>Gives a layout without viewports its paper viewport: the whole sheet of its media, turned
    /// with the plot rotation.</summary>
    public void Initialize()
    {
        if (GetViewports().Count > 0) return;
        // The sheet size here comes only from the numbers in the media name, such as
        // (210.00_x_297.00_, and not from a plot device. A media name without that pattern leaves
        // the groups empty, so the parse on the next line throws.
        var mm = Regex.Match(CanonicalMediaName, @"\(([\d.]+)_x_([\d.]+)_");
        double w = double.Parse(mm.Groups[1].Value, CultureInfo.InvariantCulture), h = double.Parse(mm.Groups[2].Value, CultureInfo.InvariantCulture);
        if (PlotRotation == PlotRotation.Degrees090) (w, h) = (h, w);
        ((BlockTableRecord)BlockTableRecordId.Object).AppendEntity(new Viewport { CenterPoint = new Point3d(w / 2, h / 2, 0), Width = w, Height = h });
    }

    internal override void Relink(Copier c)
    {
        base.Relink(c);
        BlockTableRecordId = c.Id(BlockTableRecordId);
    }
}

/// <summary>Layouts of the working database.</summary>
public sealed class LayoutManager
{
    public static LayoutManager Current { get; } = new();

    private static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);
    private static DBDictionary Dict => (DBDictionary)Db.LayoutDictionaryId.Object;

    public string CurrentLayout
    {
        get => Db.CurrentLayout;
        set
        {
            if (!LayoutExists(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, value);
            Db.CurrentLayout = ((Layout)Dict.GetAt(value).Object).LayoutName;
        }
    }

    public bool LayoutExists(string name) => Dict.Contains(name);

    public ObjectId GetLayoutId(string name) => Dict.GetAt(name);

    /// <summary>A new paper layout after the last tab, with an empty paper space.</summary>
    public ObjectId CreateLayout(string newLayoutName)
    {
        if (LayoutExists(newLayoutName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, newLayoutName);
        var db = Db;
        var tabs = Dict.Cast<DBDictionaryEntry>().Select(e => ((Layout)e.Value.Object).TabOrder).DefaultIfEmpty(0).Max();
        var n = 0;
        var bt = (BlockTable)db.BlockTableId.Object;
        while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
        return db.NewLayout(newLayoutName, BlockTableRecord.PaperSpace + n, tabs + 1);
    }

    public void DeleteLayout(string name)
    {
        if (string.Equals(name, "Model", StringComparison.OrdinalIgnoreCase) || !LayoutExists(name))
            throw new Runtime.Exception(ErrorStatus.InvalidInput, name);
        var lo = (Layout)Dict.GetAt(name).Object;
        if (string.Equals(Db.CurrentLayout, lo.LayoutName, StringComparison.OrdinalIgnoreCase)) Db.CurrentLayout = "Model";
        lo.BlockTableRecordId.Object.Erase();
        lo.Erase();
        Dict.Remove(name);
    }

    public void RenameLayout(string oldName, string newName)
    {
        if (LayoutExists(newName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, newName);
        var lo = (Layout)Dict.GetAt(oldName).Object;
        Dict.Rename(oldName, newName);
        if (string.Equals(Db.CurrentLayout, lo.LayoutName, StringComparison.OrdinalIgnoreCase)) Db.CurrentLayout = newName;
        lo.LayoutName = newName;
    }
}

/// <summary>Sets a page setup's fields; the devices are the two the plug-in plots with.</summary>
public sealed class PlotSettingsValidator
{
    public static PlotSettingsValidator Current { get; } = new();

    private static readonly string[] Devices = { "DWG To PDF.pc3", "PublishToWeb PNG.pc3" };

    // The pixel sizes of the PNG device.
    private static readonly string[] PngMedia =
    {
        "VGA_(640.00_x_480.00_Pixels)", "SVGA_(800.00_x_600.00_Pixels)", "XGA_(1024.00_x_768.00_Pixels)",
        "SXGA_(1280.00_x_1024.00_Pixels)", "UXGA_(1600.00_x_1200.00_Pixels)", "Sun_Hi-Res_(1600.00_x_1280.00_Pixels)",
        "QXGA_(2048.00_x_1536.00_Pixels)",
    };

    public StringCollection GetPlotDeviceList() { var l = new StringCollection(); l.AddRange(Devices); return l; }

    public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
    {
        var l = new StringCollection();
        // Only the PNG device has media in this stub, so the PDF device or any other name gives an
        // empty list. AutoCAD lists each device's own paper sizes.
        if (plotSet.PlotConfigurationName == Devices[1]) l.AddRange(PngMedia);
        return l;
    }

    /// <summary>
    /// Does nothing here; AutoCAD rereads the device and media lists for these settings.
    /// </summary>
    public void RefreshLists(PlotSettings plotSet) { }

    /// <summary>
    /// Any device and media name is stored as given, with no check against the lists, where AutoCAD
    /// throws for a device or media it doesn't know. A null media name keeps the media already set.
    /// </summary>
    public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
    {
        plotSet.PlotConfigurationName = plotDeviceName;
        if (mediaName != null) plotSet.CanonicalMediaName = mediaName;
    }

    public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) => plotSet.PlotPaperUnits = units;
    public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotation) => plotSet.PlotRotation = rotation;
    public void SetPlotType(PlotSettings plotSet, PlotType type) => plotSet.PlotType = type;
    public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) => plotSet.UseStandardScale = useStandard;
    public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) => plotSet.StdScaleType = scaleType;
    public void SetPlotCentered(PlotSettings plotSet, bool isCentered) => plotSet.PlotCentered = isCentered;
    public void SetPlotWindowArea(PlotSettings plotSet, Extents2d window) => plotSet.PlotWindowArea = window;
}
