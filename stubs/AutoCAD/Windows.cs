// A plain stand-in of the CAD host's palette windows for this project (not the real thing): a
// palette set keeps its settings and shows nothing, since WPF does not run here.
namespace Autodesk.AutoCAD.Windows;

public sealed class PaletteSet
{
    public PaletteSet(string name, string cmd, Guid toolId) { }

    public PaletteSetStyles Style { get; set; }
    public DockSides DockEnabled { get; set; }
    public DockSides Dock { get; set; }
    public System.Drawing.Size MinimumSize { get; set; }
    public System.Drawing.Size Size { get; set; }
    public System.Drawing.Point Location { get; set; }
    public bool Visible { get; set; }
    public bool KeepFocus { get; set; }

    public void AddVisual(string name, System.Windows.Media.Visual control) { }

    public void Activate(int index) { }
}

[Flags]
public enum PaletteSetStyles { ShowCloseButton = 8, ShowPropertiesMenu = 16 }

[Flags]
public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000 }

/// <summary>The host's main window, as Application.MainWindow.</summary>
public sealed class Window
{
    public System.Windows.Point DeviceIndependentLocation { get; } = new(0, 0);
    public System.Windows.Size DeviceIndependentSize { get; } = new(1600, 1000);
}
