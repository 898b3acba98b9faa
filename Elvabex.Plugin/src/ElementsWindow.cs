/*
 * Builds a modal picker entirely in code: a title bar on top, a settings section docked at the
 * bottom with a label-scale combo and a land-use combo, and a wrap panel of element tiles filling
 * the rest. The combos write straight into the public Scale and Use fields whenever their
 * selection changes. A tile click stores its element in Chosen and sets DialogResult, so the
 * caller reads Chosen, Use and Scale once ShowDialog returns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elvabex.Core;
using C = Elvabex.Core.Elements;

namespace Elvabex.Plugin {

// The elements catalogue: every element drawn small as a tile, with the scale for model-space labels and
// the land use to apply. Clicking a tile chooses that element and closes the window.
internal sealed class ElementsWindow : Window {
  /// <summary>
  /// Stays null unless a tile is clicked; closing the window any other way leaves it unset.
  /// </summary>
  public Element Chosen;
  /// <summary>
  /// Set from the land-use combo at build time and on every change; the as cast yields null if the
  /// selected item is not a LandUse.
  /// </summary>
  public LandUse Use;
  /// <summary>
  /// Keeps the scale passed in until the user changes the scale combo, which replaces it through
  /// SheetBar.ScaleOf.
  /// </summary>
  public int Scale;

  public ElementsWindow(bool dark, int scale) {
    Scale = scale;
    Theme.Apply(this, "אלמנטים - ELVABEX", dark);
    Width = 448;

    var dock = new DockPanel();
    var bar = Theme.TitleBar(this, "site");
    DockPanel.SetDock(bar, Dock.Top);
    dock.Children.Add(bar);

    var settings = new StackPanel();
    // The preselected entry is found by its text, so a scale of 250 selects the item "1:250".
    var scales = SheetBar.Combo(SheetBar.ScaleNames, "1:" + scale);
    scales.SelectionChanged += (s, e) => { Scale = SheetBar.ScaleOf(scales.SelectedItem); };
    settings.Children.Add(Theme.Styled(new TextBlock { Text = "קנה מידה לתגיות במרחב המודל" }, "FieldLabel"));
    settings.Children.Add(scales);
    var uses = SheetBar.Combo(C.LandUses, C.LandUses.FirstOrDefault());
    // Read once here because the handler below only sees later changes, so without this line Use
    // would stay unset until the user picked another land use.
    Use = uses.SelectedItem as LandUse;
    uses.SelectionChanged += (s, e) => { Use = uses.SelectedItem as LandUse; };
    settings.Children.Add(Theme.Styled(new TextBlock { Text = "ייעוד קרקע (מבא״ת)", Margin = new Thickness(0, 8, 0, 0) }, "FieldLabel"));
    settings.Children.Add(uses);
    var pad = Theme.Section(null, settings);
    // The settings are docked before the wrap panel is added, so the tile grid, as the last child,
    // fills the space that remains.
    DockPanel.SetDock(pad, Dock.Bottom);
    dock.Children.Add(pad);

    var grid = new WrapPanel { Margin = new Thickness(12, 12, 12, 0) };
    foreach (var e in C.All) grid.Children.Add(Tile(e));
    dock.Children.Add(grid);
    Content = dock;
  }

  Button Tile(Element e) {
    var stack = new StackPanel();
    var tri = new System.Windows.Shapes.Path
      { Data = Preview(e), Width = 64, Height = 40, Stretch = Stretch.Uniform,
        StrokeThickness = 1.2, Margin = new Thickness(0, 4, 0, 6) };
    // Resource references rather than fixed brushes, so the preview follows whatever Accent and
    // AccentMuted resolve to and updates if they are replaced.
    tri.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "Accent");
    tri.SetResourceReference(System.Windows.Shapes.Path.FillProperty, "AccentMuted");
    stack.Children.Add(tri);
    stack.Children.Add(new TextBlock { Text = e.Name, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 });
    // A missing hint becomes empty text instead of null.
    var hint = Theme.Note(e.Hint ?? "");
    hint.HorizontalAlignment = HorizontalAlignment.Center; hint.FontSize = 10;
    stack.Children.Add(hint);
    var button = new Button { Content = stack, Width = 128, Height = 96, Margin = new Thickness(4), ToolTip = e.Name + " (" + e.BlockName + ")" };
    // The lambda captures this tile's own element, and setting DialogResult closes the dialog.
    button.Click += (s, a) => { Chosen = e; DialogResult = true; };
    return button;
  }

  // The picture is scaled from the mini world coordinates into a 64x40 box, Y flipped.
  static Geometry Preview(Element e) {
    var g = new PathGeometry { FillRule = FillRule.Nonzero };
    foreach (var line in e.Shapes) {
      // A figure needs a start point and at least one segment, so lines with fewer than two points
      // draw nothing.
      if (line.Pts.Count < 2) continue;
      var f = new PathFigure {
        StartPoint = new Point(line.Pts[0][0], -line.Pts[0][1]), IsClosed = line.Closed, IsFilled = line.Filled };
      foreach (var p in line.Pts.Skip(1))
        f.Segments.Add(new LineSegment(new Point(p[0], -p[1]), true));
      g.Figures.Add(f);
    }
    // Frozen because it is never changed after building, which lets WPF skip change tracking for
    // it.
    g.Freeze();
    return g;
  }
}
}
