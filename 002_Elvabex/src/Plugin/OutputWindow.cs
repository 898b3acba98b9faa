/*
 * A modal dialog shown before each sheet save that asks which project to save into. The save
 * button stores the selected project in Chosen and closes the window with a true dialog result.
 * Escape closes it with Chosen left null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// Picks the project a sheet is saved into before every save.
/// </summary>
internal sealed class OutputWindow : Window
{
    /// <summary>
    /// Null until the save button is pressed, so it is meaningful only after the dialog returns
    /// true.
    /// </summary>
    public ProjectRef? Chosen;

    public OutputWindow(bool dark, List<ProjectRef> projects, string? last, string sheetName)
    {
        Theme.Apply(this, "שמור ב-MIND - ELVABEX", dark);

        var body = new DockPanel();
        var title = Theme.TitleBar(this, "sheet");
        DockPanel.SetDock(title, Dock.Top);
        body.Children.Add(title);

        var panel = new StackPanel { Margin = new Thickness(16) };

        // Preselects the project whose Id equals last, and falls back to the first project in the
        // list when none matches.
        var combo = new ComboBox
        {
            Height = 36,
            ItemsSource = projects,
            SelectedItem = projects.Find(p => p.Id == last) ?? projects[0],
        };
        panel.Children.Add(Theme.Section("לאיזה פרויקט", combo));
        panel.Children.Add(Theme.Note(
            $"\"{sheetName}\" יישמר כתוצר של הפרויקט. שמירה חוזרת של אותו גיליון מחליפה " +
            "אותו ומעלה גרסה. בלי תשלום."));

        var save = Theme.Styled(new Button
        {
            Content = "שמור ב-MIND", Height = 36, IsDefault = true, Margin = new Thickness(0, 12, 0, 0),
        }, "Primary");
        save.Click += (_, _) => { Chosen = combo.SelectedItem as ProjectRef; DialogResult = true; };
        panel.Children.Add(save);

        body.Children.Add(panel);
        Content = body;

        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
