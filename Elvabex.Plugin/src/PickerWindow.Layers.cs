using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WPF = System.Windows.Controls;

namespace Elvabex.Plugin;

internal sealed partial class PickerWindow
{
    /// <summary>The layers under their group names, in the catalogue's order. A layer
    /// the site cannot give now stays on the list, greyed, with the reason as its tooltip.</summary>
    private Border GroupedSection()
    {
        var s = new StackPanel();
        foreach (var group in source.Layers.GroupBy(l => l.Group ?? ""))
        {
            var head = new WPF.TextBlock { Text = group.Key, Margin = new Thickness(0, s.Children.Count > 0 ? 8 : 0, 0, 0) }.Styled("FieldLabel");
            s.Children.Add(head);
            foreach (var l in group)
            {
                var b = new WPF.CheckBox { Content = l.Name, IsChecked = l.Default && l.Available, Tag = l.Id, IsEnabled = l.Available };
                if (!l.Available && l.Unavailable != null) { b.ToolTip = l.Unavailable; ToolTipService.SetShowOnDisabled(b, true); }
                layerBoxes.Add(b);
                s.Children.Add(b);
            }
        }
        LayerNotes(s);
        return Theme.Section("שכבות", s);
    }
}
