/*
 * A modal WPF dialog that builds a statistics-map request, fetches the map and hands it back to
 * its caller. When the window loads, it fetches the variable catalog on a worker thread and fills
 * the four combo boxes. Until that succeeds, the import button stays disabled. The area radio
 * buttons keep the shared `mode` field current, and `Import` reads that field to choose between a
 * city name, a picked polygon or the visible box. On success the public `Map` and `ZoomToAnswer`
 * fields are set just before `DialogResult` closes the window; on failure the status line shows
 * the error and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;
using Input = System.Windows.Input;

namespace Elvabex.Plugin
{
    internal sealed class StatsWindow : Window
    {
        /// <summary>
        /// Anchor used to convert drawing points to ITM. Null means the drawing has no anchor, and
        /// then only the city option is offered, so `Import` never reaches the conversions with a
        /// null offset.
        /// </summary>
        private readonly double[]? offset;
        /// <summary>
        /// Forwarded to the request, where any value other than "dark" becomes "light".
        /// </summary>
        private readonly string theme;
        // The polyline has to be asked of the user on AutoCAD's own
        // command line (it owns the lock) while this window still
        // waits. It comes back in drawing units.
        private readonly Func<Window, PolyPick> pickPolygon;
        // What is on the screen right now, in drawing units. Read at
        // the moment of the click, so panning after the window opened
        // does not send the export back to where we started.
        private readonly Func<double[]?> viewBox;

        /// <summary>
        /// Stays null until `Import` succeeds.
        /// </summary>
        public StatsMap? Map;
        // Only when the user asked for the city itself. An arbitrary
        // rectangle keeps the place it has on the screen.
        public bool ZoomToAnswer;

        // Id of the variable to select once the list has arrived.
        public string? PresetVariable;

        private readonly StackPanel body = new();
        private readonly ComboBox variables = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        private readonly ComboBox classes = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        private readonly ComboBox methods = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        private readonly ComboBox palettes = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBox city = new() { Height = 36, Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock note = Theme.Note("");
        private readonly TextBlock status = new()
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 12)
        };
        private readonly Button import = new() { Content = "ייבא לשרטוט", Height = 40, IsEnabled = false };

        /// <summary>
        /// One of "view", "polyline" or "city", set by the constructor and by the area radio
        /// buttons.
        /// </summary>
        private string mode;
        /// <summary>
        /// Blocks a second `Import` while a map request is still in flight.
        /// </summary>
        private bool busy;

        public StatsWindow(bool dark, double[]? offset, string theme,
            Func<Window, PolyPick> pickPolygon, Func<double[]?> viewBox)
        {
            this.offset = offset;
            this.theme = theme;
            this.pickPolygon = pickPolygon;
            this.viewBox = viewBox;
            // Field maps need the site as the anchor, and the site is
            // by definition somewhere on the screen. The city is the
            // only choice that makes sense on a drawing without one.
            mode = offset == null ? "city" : "view";

            Theme.Apply(this, "מפה סטטיסטית - ELVABEX", dark);
            // At least 480, otherwise the work area less 80: a 1040 work area gives 960, a 500 one
            // gives 480, and the body scrolls beyond that.
            MaxHeight = System.Math.Max(480, SystemParameters.WorkArea.Height - 80);

            var root = new DockPanel();
            var bar = Theme.TitleBar(this, "site");
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(status);
            panel.Children.Add(Theme.Styled(import, "Primary"));
            DockPanel.SetDock(panel, Dock.Bottom);
            root.Children.Add(panel);
            // Added last, so the DockPanel gives it whatever height the title bar and the bottom
            // panel leave free.
            root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            note.Margin = new Thickness(0, 8, 0, 0);
            note.TextWrapping = TextWrapping.Wrap;
            var vbox = new StackPanel();
            vbox.Children.Add(variables);
            vbox.Children.Add(note);
            body.Children.Add(Theme.Section("משתנה (נתוני הלמ״ס)", vbox));

            var how = new StackPanel();
            how.Children.Add(Theme.Styled(new TextBlock { Text = "מספר מחלקות" }, "FieldLabel"));
            how.Children.Add(classes);
            how.Children.Add(Theme.Styled(new TextBlock { Text = "שיטת חלוקה", Margin = new Thickness(0, 8, 0, 0) }, "FieldLabel"));
            how.Children.Add(methods);
            how.Children.Add(Theme.Styled(new TextBlock { Text = "צבעים", Margin = new Thickness(0, 8, 0, 0) }, "FieldLabel"));
            how.Children.Add(palettes);
            body.Children.Add(Theme.Section("חלוקה וצבעים", how));

            body.Children.Add(AreaSection());

            // Also fires when the Loaded handler sets `SelectedIndex`, so the note shows the first
            // variable's source straight away.
            variables.SelectionChanged += (_, _) => note.Text = Describe(variables.SelectedItem as StatsVariable);
            import.Click += async (_, _) => await Import();
            Say("טוען את המשתנים…", false);

            // The catalog is read on the thread pool, and `err` is filled through the closure.
            // Code after the await runs back on the UI thread, where the controls may be touched.
            Loaded += async (_, _) =>
            {
                string? err = null;
                var catalog = await Task.Run(() => Stats.Variables(out err));
                // Returning here leaves import disabled, so the window can only be closed.
                if (catalog == null)
                {
                    Say(err, true);
                    return;
                }
                if (!catalog.Ready)
                {
                    Say(catalog.Error ?? "נתוני הלמ״ס עוד לא מוכנים בשרת של ELVABEX.", true);
                    return;
                }
                variables.ItemsSource = catalog.Variables;
                // `FindIndex` gives -1 when `PresetVariable` is null or not in the list, and
                // Math.Max turns that into the first entry.
                variables.SelectedIndex = Math.Max(
                    0,
                    catalog.Variables.FindIndex(v => v.Id == PresetVariable));
                // Inclusive range from Min to Max: Min 3 and Max 7 give a count of 5, that is 3,
                // 4, 5, 6 and 7.
                classes.ItemsSource = Enumerable.Range(catalog.Min, catalog.Max - catalog.Min + 1).ToList();
                // If Default is outside that range nothing is selected, and `Import` then falls
                // back to 5 classes.
                classes.SelectedItem = catalog.Default;
                methods.ItemsSource = catalog.Methods;
                methods.SelectedIndex = 0;
                palettes.ItemsSource = catalog.Palettes;
                palettes.SelectedIndex = 0;
                import.IsEnabled = true;
                import.IsDefault = true;
                // Empty text hides the status line.
                Say("", false);
            };
        }

        /// <summary>
        /// The source, followed by the note on its own line when there is one; an empty string when
        /// nothing is selected.
        /// </summary>
        private static string Describe(StatsVariable? v) =>
            v == null ? "" : v.Source + (v.Note == null ? "" : "\n" + v.Note);

        /// <summary>
        /// Builds the area radio group. View and polyline exist only with an anchor, while city is
        /// always offered. The radio matching the current `mode` starts checked, and checking any
        /// radio stores its id in `mode` and shows the city name field only for "city".
        /// </summary>
        private Border AreaSection()
        {
            var stack = new StackPanel();
            var cityRow = new StackPanel { Visibility = mode == "city" ? Visibility.Visible : Visibility.Collapsed };
            cityRow.Children.Add(Theme.Styled(new TextBlock { Text = "שם היישוב (למשל תל אביב - יפו)" }, "FieldLabel"));
            cityRow.Children.Add(city);

            var options = new List<(string id, string label)>();
            if (offset != null)
            {
                options.Add(("view", "התצוגה הנוכחית"));
                options.Add(("polyline", "פוליליין שאבחר…"));
            }
            options.Add(("city", "יישוב שלם"));
            foreach (var opt in options)
            {
                var radio = new RadioButton
                {
                    Content = opt.label, GroupName = "area", IsChecked = opt.id == mode
                };
                FrameworkElement target = radio;
                // Each handler keeps its own id, so checking a radio sets that option and not the
                // last one in the loop.
                var id = opt.id;
                radio.Checked += (_, _) =>
                {
                    mode = id;
                    cityRow.Visibility = id == "city" ? Visibility.Visible : Visibility.Collapsed;
                };
                stack.Children.Add(target);
            }
            stack.Children.Add(cityRow);
            // Without an anchor, the city is the only area on offer, so this hint explains why.
            if (offset == null)
            {
                var hint = Theme.Note("לשרטוט הזה אין עוגן ברשת ישראל: בחרו יישוב, והאזורים ייכנסו בקואורדינטות האמיתיות שלהם (ITM).");
                hint.TextWrapping = TextWrapping.Wrap;
                hint.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(hint);
            }
            return Theme.Section("אזור", stack);
        }

        /// <summary>
        /// Checks the inputs for the chosen area, converts drawing coordinates to ITM, then awaits
        /// the map off the UI thread. Every early return leaves the window open with a message.
        /// </summary>
        private async Task Import()
        {
            // Returns silently while a request runs or before the catalog has supplied a variable.
            if (busy || variables.SelectedItem is not StatsVariable variable) return;
            // Each missing choice falls back to a fixed default: 5 classes, "quantile" and "mint".
            var req = new StatsRequest
            {
                Variable = variable.Id,
                Classes = classes.SelectedItem is int c ? c : 5,
                Method = (methods.SelectedItem as StatsChoice)?.Id ?? "quantile",
                Palette = (palettes.SelectedItem as StatsChoice)?.Id ?? "mint",
                Theme = theme == "dark" ? "dark" : "light"
            };
            if (mode == "city")
            {
                // Whitespace-only names are rejected. Otherwise the name is sent trimmed.
                if (string.IsNullOrWhiteSpace(city.Text))
                {
                    Say("הקלידו את שם היישוב.", true);
                    return;
                }
                req.City = city.Text.Trim();
            }
            else if (mode == "polyline")
            {
                // AutoCAD owns the command line; this window is still
                // modal behind it. The answer arrives as points in the
                // drawing's own units, and is converted here.
                var pick = pickPolygon(this);
                // A null result or one without points counts as cancelled, and the picker's own
                // error is shown when it gave one.
                if (pick?.Points is not { } recorded)
                {
                    Say(pick?.Error ?? "הבחירה בוטלה.", true);
                    return;
                }
                // Each picked point is shifted through the anchor into ITM. The polyline option
                // exists only when `offset` is non-null.
                req.Polygon = recorded.Select(p => Itm.ToItm(p, offset!)).ToList();
            }
            else
            {
                // The box is read at click time, and a null box stops the import.
                if (viewBox() is not { } box)
                {
                    Say("לא הצלחתי לקרוא את האזור שעל המסך.", true);
                    return;
                }
                req.Bbox = Itm.BoxToItm(box, offset!);
            }
            // Disables the button and the whole form for the duration of the request.
            Busy(true, "מכין את המפה…");
            string? err = null;
            var map = await Task.Run(() => Stats.Map(req, out err));
            // With empty text this does not clear the status line: on success the window closes
            // still showing the progress message, and on failure `Say` below replaces it.
            Busy(false, "");
            if (map == null)
            {
                Say(err, true);
                return;
            }
            Map = map;
            // Zooming on the city is right only when the city is the
            // thing that was asked for. On a drawn area the area stays.
            ZoomToAnswer = mode == "city";
            Log.Write("stats map: " + variable.Id + " " + map.Classes + " classes, " + map.Answer.Count + " features");
            // Setting `DialogResult` closes the modal window, and the caller then finds `Map` and
            // `ZoomToAnswer` already set.
            DialogResult = true;
        }

        private void Busy(bool on, string text)
        {
            busy = on;
            import.IsEnabled = !on;
            body.IsEnabled = !on;
            // Turning busy off with empty text leaves the last message on screen.
            if (on || text.Length > 0) Say(text, false);
        }

        /// <summary>
        /// Null or empty text collapses the line. The colour comes by resource reference from the
        /// "Error" or "Dim" key, so it follows the theme dictionary merged into the window.
        /// </summary>
        private void Say(string? text, bool error)
        {
            status.Text = text ?? "";
            status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
        }
    }
}
