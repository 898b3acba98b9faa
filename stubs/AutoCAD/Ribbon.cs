// A plain stand-in of the CAD host's ribbon for this project (not the real thing): the ribbon is
// there from the start and its tabs, panels and buttons just hold their items and settings.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

#pragma warning disable CS0067 // ItemInitialized: the ribbon is already there, so it never fires

namespace Autodesk.AutoCAD.Ribbon
{
    /// <summary>Holds nothing the plug-in calls; it keeps the namespace the plug-in names.</summary>
    public static class RibbonServices { }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new();
        public static event EventHandler ItemInitialized;
    }

    public sealed class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public sealed class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new();
    }

    public sealed class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public sealed class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new();
    }

    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public object ToolTip { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public Collection<RibbonItem> Items { get; } = new();
    }

    public class RibbonRowBreak : RibbonItem { }

    public enum RibbonItemSize { Standard, Large }
}
