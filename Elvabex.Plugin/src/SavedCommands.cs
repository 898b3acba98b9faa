/*
 * Shows a modal window listing the user's saved commands as cards, each with a toggle to show its
 * code, a run button when the command is intact and a delete button. Render rebuilds the whole
 * card list after every change, while the set of names whose code is expanded survives across
 * rebuilds, so toggling or deleting one card leaves the others as they were. Running closes the
 * window before the command starts.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using System.Windows.Controls;
using ADColor = Autodesk.AutoCAD.Colors.Color;
using AcWindow = System.Windows.Window;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elvabex.Plugin
{
    internal sealed class SavedCommands : AcWindow
    {
        private readonly StackPanel list = new StackPanel();
        /// <summary>
        /// Names of commands whose code is currently shown; case-insensitive, so names differing
        /// only in case count as one entry.
        /// </summary>
        private readonly HashSet<string> codeOpen = new(StringComparer.OrdinalIgnoreCase);

        public static void Show(bool dark)
        {
            // Any failure building or showing the window is logged and reported rather than thrown
            // to the caller.
            try { Application.ShowModalWindow(new SavedCommands(dark)); }
            catch (System.Exception ex) { Elvabex.Core.Log.Write("tools: window " + ex); Elvabex.Core.ErrorReport.Send("elvabex", "tools window", ex.ToString()); }
        }

        private SavedCommands(bool dark)
        {
            Theme.Apply(this, "הכלים שלי - ELVABEX", dark);
            // Caps the height at the work area less 80 but never below 480: a 1040 high work area
            // gives 960, a 500 high one gives 480.
            MaxHeight = System.Math.Max(480, System.Windows.SystemParameters.WorkArea.Height - 80);

            var host = new DockPanel();
            var bar = Theme.TitleBar(this, "site");
            DockPanel.SetDock(bar, Dock.Top);
            host.Children.Add(bar);
            host.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(12) });
            Content = host;
            PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
            Render();
        }

        private void Render()
        {
            // Clears every card first, so each call redraws the list from the current saved state.
            list.Children.Clear();
            List<Elvabex.Core.SavedTool> tools;
            // A failing listing is logged and treated as empty, so the window shows the
            // no-commands note instead of failing.
            try { tools = MyTools.List(); }
            catch (System.Exception ex) { tools = new(); Elvabex.Core.Log.Write("tools: list " + ex.Message); }
            if (tools.Count == 0)
            {
                list.Children.Add(Theme.Note("אין פקודות שמורות."));
                return;
            }

            list.Children.Add(Theme.Note("פקודות ששמרתם בעבר. מקלידים את השם בשורת הפקודה, בכל שרטוט."));
            foreach (var t in tools)
            {
                var card = new StackPanel();
                card.Children.Add(new TextBlock { Text = t.Name, FontFamily = Theme.Mono, FontWeight = FontWeights.SemiBold, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right });
                if (!string.IsNullOrWhiteSpace(t.Explanation))
                    card.Children.Add(new TextBlock { Text = t.Explanation, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
                if (t.Problem is not null)
                {
                    // The warning is shown above; the code stays behind a button.
                    var warn = new TextBlock { Text = t.Problem, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
                    warn.SetResourceReference(TextBlock.ForegroundProperty, "Error");
                    card.Children.Add(warn);
                }

                var row = new WrapPanel();
                var key = t.Name;
                var open = codeOpen.Contains(key);
                row.Children.Add(Act(open ? "הסתרת הקוד" : "הקוד", () =>
                {
                    // Remove returns false when the name was absent, so this one line flips the
                    // entry either way before the list is redrawn.
                    if (!codeOpen.Remove(key)) codeOpen.Add(key);
                    Render();
                }));
                // Offered only for intact commands; the window is closed before the command is
                // run.
                if (t.Intact) row.Children.Add(Act("הרצה", () => { Close(); MyTools.Run(key); }));
                row.Children.Add(Act("מחיקה", () => Delete(key)));
                card.Children.Add(row);

                if (open)
                    card.Children.Add(new TextBox { Text = Elvabex.Core.ToolStore.Code(t) ?? "", IsReadOnly = true, FontFamily = Theme.Mono, FontSize = 12, FlowDirection = FlowDirection.LeftToRight, TextWrapping = TextWrapping.Wrap, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0) });

                var border = new Border
                {
                    Child = card, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new System.Windows.CornerRadius(8),
                    Margin = new Thickness(0, 2, 0, 6), BorderThickness = new Thickness(1)
                };
                border.SetResourceReference(Border.BackgroundProperty, "Field");
                border.SetResourceReference(Border.BorderBrushProperty, "Line");
                list.Children.Add(border);
            }
        }

        /// <summary>Asks before removing: it cannot be undone.</summary>
        private void Delete(string name)
        {
            // The default answer is No, and anything but Yes leaves the command untouched.
            if (Msg.Show(this, $"למחוק את הפקודה {name}? אי אפשר לבטל את זה.", "ELVABEX", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != MessageBoxResult.Yes) return;
            try { MyTools.Delete(name); }
            catch (System.Exception ex) { Msg.Show(this, "המחיקה לא הצליחה: " + ex.Message, "ELVABEX", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading); }
            // Whether or not deletion succeeded, the expanded state is dropped and the list
            // redrawn from what the store now holds.
            codeOpen.Remove(name);
            Render();
        }

        /// <summary>
        /// The assistant's saved-command tools. my_commands lists the saved commands; propose_command
        /// checks the code and shows it in the pane with a "שמור כפקודה" button, and nothing is saved
        /// before the person clicks it.
        /// </summary>
        public static object Tool(string name, Dictionary<string, object> args)
        {
            if (name == "my_commands")
                return MyTools.List().Select(t => (object)Elvabex.Core.Json.Obj("name", t.Name, "explanation", t.Explanation, "loads", t.Intact)).ToList();
            string cmd = Elvabex.Core.Json.Str(args, "name"), lisp = Elvabex.Core.Json.Str(args, "lisp"), explanation = Elvabex.Core.Json.Str(args, "explanation");
            string why = Elvabex.Core.Lisp.Check(cmd, lisp) ?? (MyTools.AcadHas(cmd) ? cmd.ToUpperInvariant() + " is an AutoCAD command: choose another name" : null);
            if (why != null) throw new Elvabex.Core.ToolFailed("Refused: " + why);
            var card = new StackPanel();
            card.Children.Add(new TextBlock { Text = cmd.ToUpperInvariant(), FontFamily = Theme.Mono, FontWeight = FontWeights.SemiBold, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right });
            card.Children.Add(new TextBlock { Text = explanation, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            card.Children.Add(new TextBox { Text = lisp, IsReadOnly = true, FontFamily = Theme.Mono, FontSize = 12, FlowDirection = FlowDirection.LeftToRight, TextWrapping = TextWrapping.Wrap, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0) });
            Button save = null;
            save = Act("שמור כפקודה", () =>
            {
                try { var t = MyTools.Save(cmd, lisp, explanation); save.IsEnabled = false; AiLocal.Pane.Say("הפקודה " + t.Name + " נשמרה, ועובדת מעכשיו בכל שרטוט.", false); }
                catch (System.Exception ex) { AiLocal.Pane.Say("השמירה לא הצליחה: " + ex.Message, true); }
            });
            card.Children.Add(save);
            AiLocal.Pane.Card(card);
            return "Shown to the person with a \"שמור כפקודה\" button. Nothing is saved until they click it; then " + cmd.ToUpperInvariant() + " works in every drawing.";
        }

        /// <summary>
        /// Builds a uniformly sized button that calls the given action on each click.
        /// </summary>
        private static Button Act(string text, System.Action a)
        {
            var b = new Button { Content = text, Height = 28, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 2, 6, 2) };
            b.Click += (s, e) => a();
            return b;
        }
    }
}
