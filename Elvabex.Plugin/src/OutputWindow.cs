/*
 * Modal dialog that asks which project the open sheet is saved to, preselecting the project whose
 * Id matches last. The caller shows it as a dialog, then reads Chosen only when it returns true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>Which project the open sheet is saved to as an output.</summary>
internal sealed class OutputWindow : Window
{
    /// <summary>
    /// Stays null until the save button is clicked, then holds the combo box's selection.
    /// </summary>
    public ProjectRef Chosen;

    public OutputWindow(bool dark, List<ProjectRef> projects, string last, string sheetName)
    {
        Theme.Apply(this, "שמור ב-MIND - ELVABEX", dark);
        var outer = new DockPanel();
        var bar = Theme.TitleBar(this, "sheet");
        DockPanel.SetDock(bar, Dock.Top);
        outer.Children.Add(bar);

        var stack = new StackPanel { Margin = new Thickness(16) };
        // Expects at least one project, because the first project is preselected when no Id equals
        // last.
        var box = new ComboBox
        {
            Height = 36,
            ItemsSource = projects,
            SelectedItem = projects.Find(p => p.Id == last) ?? projects[0],
        };
        stack.Children.Add(Theme.Section("לאיזה פרויקט", box));
        stack.Children.Add(Theme.Note("\"" + sheetName + "\" יישמר כתוצר של הפרויקט. שמירה חוזרת של אותו גיליון מחליפה אותו ומעלה גרסה. בלי תשלום."));
        var save = Theme.Styled<Button>(new Button
        {
            Content = "שמור ב-MIND",
            Height = 36,
            IsDefault = true,
            Margin = new Thickness(0, 12, 0, 0)
        }, "Primary");
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        save.Click += (s, e) => { Chosen = box.SelectedItem as ProjectRef; DialogResult = true; };
        stack.Children.Add(save);

        outer.Children.Add(stack);
        Content = outer;
        // Escape closes without setting DialogResult, so the dialog returns false and Chosen stays
        // null.
        PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }
}
