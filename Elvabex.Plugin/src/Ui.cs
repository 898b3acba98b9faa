using System;
using System.Windows;
using System.Windows.Controls;

namespace Elvabex.Plugin;

/// <summary>Chained forms of what the windows do to a control as they build it.</summary>
internal static class UiExtensions
{
    /// <summary>Theme.Styled as an extension: the style by resource key, and the element back.</summary>
    public static T Styled<T>(this T element, string key) where T : FrameworkElement => Theme.Styled(element, key);

    /// <summary>Runs the setup on the element and hands the element back.</summary>
    public static T Tee<T>(this T element, Action<T> setup)
    {
        setup(element);
        return element;
    }

    /// <summary>Adds a child and hands the panel back, for the next Add.</summary>
    public static StackPanel Add(this StackPanel panel, UIElement child)
    {
        panel.Children.Add(child);
        return panel;
    }
}
