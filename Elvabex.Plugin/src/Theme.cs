/*
 * Gives every plugin window the same look. `Load` reads the embedded Theme.xaml, replaces each
 * `$name$` placeholder with the dark or light value from `Tokens`, and parses the result into a
 * ResourceDictionary. `Apply` merges that dictionary into a window and fixes a borderless,
 * right-to-left layout with a fixed width and height that follows the content. The helpers build
 * the title bar, sections and notes and style them by resource key. Because those are dynamic
 * references, keys such as "Section" and "FieldLabel" resolve from the dictionary `Apply` merged
 * into the hosting window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Elvabex.Core;
using Input = System.Windows.Input;

namespace Elvabex.Plugin
{
    /// <summary>
    /// One theme for every window this plugin shows, read from
    /// Theme.xaml with the palette substituted in.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// Comma-separated fallback lists: WPF moves to the next family when the first is not
        /// installed.
        /// </summary>
        public static readonly FontFamily Ui = new("Rubik, Segoe UI");
        public static readonly FontFamily Mono = new("JetBrains Mono, Cascadia Code, Consolas");

        /// <summary>
        /// Each row is a placeholder name, then its dark value, then its light value. Eight-digit
        /// values carry alpha first, in WPF's #AARRGGBB form.
        /// </summary>
        private static readonly string[][] Tokens =
        {
            new[] { "floor",       "#0A0E13", "#E7ECF0" },
            new[] { "card",        "#19202A", "#FFFFFF" },
            new[] { "field",       "#B30A0E13", "#B3E7ECF0" },
            new[] { "line",        "#2B3543", "#D3DAE1" },
            new[] { "text",        "#F1F4F8", "#12161A" },
            new[] { "dim",         "#AAB5C1", "#4B545D" },
            new[] { "accent",      "#2EFFB8", "#0B5E42" },
            new[] { "accentHover", "#48FFC1", "#073F2C" },
            new[] { "accentMuted", "#1F2EFFB8", "#1F0B5E42" },
            new[] { "accentText",  "#060910", "#F4F3EF" },
            new[] { "error",       "#FF5A75", "#C42C42" },
            new[] { "hoverFill",   "#0DF1F4F8", "#0D12161A" },
            new[] { "hoverLine",   "#26F1F4F8", "#2612161A" }
        };

        /// <summary>
        /// Every call reads and parses a fresh dictionary from the embedded resource, so each
        /// window gets its own copy.
        /// </summary>
        public static ResourceDictionary Load(bool dark)
        {
            string xaml;
            using (var stream = typeof(Theme).Assembly.GetManifestResourceStream("Elvabex.Plugin.Resources.Theme.xaml")!)
            using (var reader = new StreamReader(stream))
                xaml = reader.ReadToEnd();
            // The dollar signs on both sides keep "$accent$" from matching inside "$accentHover$",
            // so the order of the rows does not matter.
            foreach (var token in Tokens)
                xaml = xaml.Replace("$" + token[0] + "$", token[dark ? 1 : 2]);
            return (ResourceDictionary)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Applies the theme and the borderless window layout, and asks
        /// the shell for rounded corners where it supports them.
        /// </summary>
        public static void Apply(Window w, string title, bool dark)
        {
            w.Resources.MergedDictionaries.Add(Load(dark));
            w.Title = title;
            // The width is fixed while the height follows the content, so a window that can grow
            // sets its own MaxHeight.
            w.Width = 420;
            w.SizeToContent = SizeToContent.Height;
            w.WindowStyle = WindowStyle.None;
            w.ResizeMode = ResizeMode.NoResize;
            w.ShowInTaskbar = false;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Inherited by every child unless it sets its own direction, as the title bar does.
            w.FlowDirection = FlowDirection.RightToLeft;
            w.FontFamily = Ui;
            w.FontSize = 13;
            // Keeps the 1px border on whole device pixels.
            w.UseLayoutRounding = true;
            w.BorderThickness = new Thickness(1);
            // Resource references rather than fixed brushes, so these colours come from the merged
            // dictionary.
            w.SetResourceReference(Control.BorderBrushProperty, "Line");
            w.SetResourceReference(Control.BackgroundProperty, "Floor");
            w.SetResourceReference(Control.ForegroundProperty, "Text");
            // Native attributes once the handle exists.
            w.SourceInitialized += (_, _) =>
            {
                try
                {
                    int round = 2;
                    // The window handle exists only from SourceInitialized onwards. The last
                    // argument, 4, is the byte size of the int passed by reference.
                    DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, 33, ref round, 4);
                }
                catch
                {
                    // Older Windows simply keeps square corners.
                }
            };
        }

        /// <summary>
        /// Window bar: logo, tool name and a close button; dragging the
        /// bar moves the window.
        /// </summary>
        public static FrameworkElement TitleBar(Window w, string tool)
        {
            // Left-to-right regardless of the window, so the brand sits on the left and the close
            // button on the right.
            var bar = new DockPanel { Height = 32, FlowDirection = FlowDirection.LeftToRight };
            bar.SetResourceReference(Panel.BackgroundProperty, "BarBg");

            // IsCancel lets Escape trigger this button, so Escape closes the window as well.
            var close = Styled(new Button { IsCancel = true, ToolTip = "סגירה" }, "BarClose");
            close.Click += (_, _) => w.Close();
            DockPanel.SetDock(close, Dock.Right);
            bar.Children.Add(close);

            var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Filled with a fixed white rather than a theme brush.
            var logo = new System.Windows.Shapes.Path
            {
                Data = Icons.Logo, Width = 22, Height = 22, Stretch = Stretch.Uniform,
                Opacity = 0.95, Fill = Brushes.White
            };
            brand.Children.Add(logo);
            var name = new TextBlock
            {
                Text = tool.ToLowerInvariant(), FontFamily = Mono, FontSize = 11,
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "BarDim");
            brand.Children.Add(name);
            // A development build carries its own name, so a window
            // left over from it cannot be mistaken for the installed
            // one. One line in the bar, nothing for a released build.
            if (R3.IsDevelop)
                brand.Children.Add(new TextBlock
                {
                    Text = "develop", FontFamily = Mono, FontSize = 11,
                    Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0xFF, 0xB8))
                });
            bar.Children.Add(brand);

            // WPF's `DragMove` requires the left button to be down, hence the check.
            bar.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == Input.MouseButtonState.Pressed) w.DragMove();
            };

            // A one-pixel bottom edge separates the bar from the content.
            var border = new Border { Child = bar, BorderThickness = new Thickness(0, 0, 0, 1) };
            border.SetResourceReference(Border.BorderBrushProperty, "BarLine");
            return border;
        }

        /// <summary>
        /// Wraps content in a "Section"-styled border, with a "Label" heading only when a label is
        /// given.
        /// </summary>
        public static Border Section(string? label, UIElement content)
        {
            var body = new StackPanel();
            if (label != null)
                body.Children.Add(Styled(new TextBlock { Text = label }, "Label"));
            body.Children.Add(content);
            return Styled(new Border { Child = body }, "Section");
        }

        /// <summary>
        /// Sets the element's style by resource key and returns the element.
        /// </summary>
        public static T Styled<T>(T element, string key) where T : FrameworkElement
        {
            // A dynamic reference, so the style resolves once the element sits in a window
            // carrying the theme dictionary.
            element.SetResourceReference(FrameworkElement.StyleProperty, key);
            return element;
        }

        public static TextBlock Note(string text) => Styled(new TextBlock { Text = text }, "Note");

        /// <summary>
        /// `Apply` discards the returned value and catches any exception the call throws.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    }
}
