/*
 * Shows a dialog where the user picks coordinate-frame options, with a live, scaled preview of the
 * result. CoordWindow builds the option controls, and each control reads and writes the public
 * Style object through small getter and setter delegates. Every change calls Redraw, which does
 * three things in order: it runs the registered refresh actions to resync every control with
 * Style, rebuilds the geometry with CoordFrame.Build from the selected box, the offset and Style,
 * and passes that geometry to FramePreview. FramePreview fits the geometry's extents into its own
 * area and draws it. The filling flag stops events raised during the resync from re-entering
 * Redraw.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>
/// Draws a scaled preview of the coordinate frame: its rectangles, ticks,
/// crosses and numbers, and optionally the selected rectangle as a dashed outline.
/// </summary>
internal sealed class FramePreview : FrameworkElement
{
    /// <summary>
    /// The selected rectangle as [minX, minY, maxX, maxY], drawn only as the dashed ghost outline.
    /// </summary>
    private double[] box;
    private FrameGeometry g;
    private bool ghost;

    /// <summary>
    /// Stores the new state and calls InvalidateVisual so WPF runs OnRender again with it.
    /// </summary>
    public void Set(double[] b, FrameGeometry geometry, bool showGhost)
    {
        box = b;
        g = geometry;
        ghost = showGhost;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Without geometry there is nothing to draw, and below 10 pixels the 36-pixel margin below
        // would give a negative scale.
        if (g == null || ActualWidth < 10 || ActualHeight < 10) return;

        var bg = TryFindResource("Text") as Brush ?? Brushes.White;
        var dim = TryFindResource("Dim") as Brush ?? Brushes.Gray;
        double[] b = g.Extents;
        // The scale fits the extents into the area less 18 pixels on each side, and taking the
        // smaller axis keeps the aspect ratio. The 1e-9 floor avoids dividing by zero on a flat
        // extent. Example: a 400×300 area with extents 100 by 50 gives min(364/100, 264/50) =
        // 3.64.
        double scale = System.Math.Min((ActualWidth - 36) / System.Math.Max(1e-9, b[2] - b[0]),
                                       (ActualHeight - 36) / System.Math.Max(1e-9, b[3] - b[1]));
        // Offsets that centre the scaled drawing. Continuing the example: ox = (400 − 364)/2 = 18
        // and oy = (300 − 182)/2 = 59.
        double ox = (ActualWidth - (b[2] - b[0]) * scale) / 2;
        double oy = (ActualHeight - (b[3] - b[1]) * scale) / 2;
        // Maps world to screen and flips y, so a larger world y is drawn higher, since screen y
        // grows downward.
        Point P(double x, double y) => new(ox + (x - b[0]) * scale, ActualHeight - oy - (y - b[1]) * scale);
        // From [minX, minY, maxX, maxY], the point (minX, maxY) becomes the top-left screen corner
        // and (maxX, minY) the bottom-right.
        Rect R(double[] u) => new(P(u[0], u[3]), P(u[2], u[1]));
        var line = new Pen(bg, 1);
        if (ghost)
            dc.DrawRectangle(null, new Pen(dim, 1) { DashStyle = DashStyles.Dash }, R(box));
        foreach (double[] ring in g.Rects)
            dc.DrawRectangle(null, line, R(ring));
        // Ticks and crosses are both plain segments stored as [x1, y1, x2, y2].
        foreach (double[] p in System.Linq.Enumerable.Concat(g.Ticks, g.Crosses))
            dc.DrawLine(line, P(p[0], p[1]), P(p[2], p[3]));
        var tf = new Typeface("Arial");
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (FrameLabel t in g.Labels)
        {
            // Converts the label height in world units to a font size in pixels, with a floor of
            // 1. Example: height 2 at scale 3.64 gives 7.28/0.716 ≈ 10.2.
            double em = System.Math.Max(1, t.Height * scale / 0.716);
            var ft = new FormattedText(t.Text, System.Globalization.CultureInfo.InvariantCulture,
                                       FlowDirection.LeftToRight, tf, em, bg, dpi);
            Point at = P(t.X, t.Y);
            // Moves the origin to the anchor point first, so the rotation turns the text about
            // that point.
            dc.PushTransform(new TranslateTransform(at.X, at.Y));
            // Rotation is stored in radians. It is negated because the y flip reverses the sense
            // of the angle on screen.
            dc.PushTransform(new RotateTransform(-t.Rotation * 180 / System.Math.PI));
            // Centres the text horizontally on the anchor, and shifts it vertically so the anchor
            // sits halfway through a 0.716·em span above the baseline.
            dc.DrawText(ft, new Point(-ft.Width / 2, -(ft.Baseline - 0.716 * em / 2)));
            // Two Pops undo the two pushed transforms, so the next label starts untransformed.
            dc.Pop();
            dc.Pop();
        }
    }
}

internal sealed class CoordWindow : Window
{
    /// <summary>
    /// Working options that every control edits. Its values are what remain when the dialog closes.
    /// </summary>
    public readonly CoordStyle Style;
    private readonly double[] box;
    private readonly double[] off;
    private readonly FramePreview preview = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBlock note = Theme.Note("");
    /// <summary>
    /// Actions that copy Style back into the controls; Row and Segs add to this list.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Action> refresh = new();
    /// <summary>
    /// True while refresh actions run, so the Checked handlers they trigger return early.
    /// </summary>
    private bool filling;

    public CoordWindow(bool dark, double[] box, double[] off, int[] options, CoordStyle style)
    {
        this.box = box;
        this.off = off;
        Style = style.Copy();
        // options must not be empty. A step that is not offered falls back to the first choice, so
        // one segment is always selected.
        if (!options.Contains(Style.Step)) Style.Step = options[0];
        Theme.Apply(this, "מסגרת קואורדינטות - ELVABEX", dark);
        Width = 900;
        // Keeps the window at least 480 tall, otherwise 80 below the work-area height.
        MaxHeight = System.Math.Max(480, SystemParameters.WorkArea.Height - 80);

        var root = new DockPanel();
        var bar = Theme.TitleBar(this, "cord");
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var ok = Theme.Styled(new Button { Content = "צייר", Height = 40, MinWidth = 120, IsDefault = true }, "Primary");
        // Setting DialogResult closes a modal dialog. The cancel button closes it through
        // IsCancel.
        ok.Click += (s, e) => { DialogResult = true; };
        var cancel = new Button { Content = "ביטול", Height = 40, MinWidth = 96, IsCancel = true,
                                  Margin = new Thickness(8, 0, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                                       Margin = new Thickness(16, 12, 16, 16) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var left = new StackPanel { Width = 400, Margin = new Thickness(16, 16, 0, 0) };

        left.Children.Add(Group(null, "מרווח הרשת",
            Row(null, Segs(options.Select(o => ((object)o, o + " מ׳")), () => Style.Step, v => Style.Step = (int)v))));

        // The offset row is enabled only while the outer rectangle is on.
        left.Children.Add(Group(null, "מסגרות",
            Check("מלבן מקורי (המלבן שנבחר)",       () => Style.Inner, v => Style.Inner = v),
            Check("מלבן חיצוני (אופסט)",            () => Style.Outer, v => Style.Outer = v),
            Row("מרחק", Sizes(CoordStyle.Offsets, () => Style.Offset, v => Style.Offset = v),
                () => Style.Outer)));

        left.Children.Add(Group(
            Check("קווים קצרים בנקודות הקואורדינטות", () => Style.Ticks, v => Style.Ticks = v),
            null,
            Row("אורך", Sizes(CoordStyle.TickLens, () => Style.TickLen, v => Style.TickLen = v), () => Style.Ticks),
            Row("כיוון", Segs(new[] { ((object)true, "החוצה"), ((object)false, "פנימה") },
                              () => Style.TicksOut, v => Style.TicksOut = (bool)v), () => Style.Ticks)));

        var sides = new WrapPanel();
        foreach (var item in new[] { ("למעלה", new System.Func<bool>(() => Style.Top), new System.Action<bool>(v => Style.Top = v)),
                                      ("למטה", new System.Func<bool>(() => Style.Bottom), new System.Action<bool>(v => Style.Bottom = v)),
                                      ("ימין", new System.Func<bool>(() => Style.Right), new System.Action<bool>(v => Style.Right = v)),
                                      ("שמאל", new System.Func<bool>(() => Style.Left), new System.Action<bool>(v => Style.Left = v)) })
        {
            var (text, get, set) = item;
            var cb = Check(text, get, set);
            cb.Margin = new Thickness(0, 0, 16, 0);
            cb.VerticalAlignment = VerticalAlignment.Center;
            sides.Children.Add(cb);
        }
        // The "between the frames" choice shows as selected only when Outer is also on. allowed
        // disables it while Outer is off, leaving only the outside position usable.
        left.Children.Add(Group(
            Check("מספרים", () => Style.Labels, v => Style.Labels = v),
            null,
            Row("גודל", Sizes(CoordStyle.Texts, () => Style.Text, v => Style.Text = v), () => Style.Labels),
            Row("מיקום", Segs(new[] { ((object)true, "בין המסגרות"), ((object)false, "מחוץ למסגרת") },
                              () => Style.Outer && Style.Between,
                              v => Style.Between = (bool)v,
                              v => !(bool)v || Style.Outer), () => Style.Labels),
            Row("צדדים", sides, () => Style.Labels)));

        left.Children.Add(Group(
            Check("צלבים באמצע", () => Style.Crosses, v => Style.Crosses = v),
            null,
            Row("גודל", Sizes(CoordStyle.CrossSizes, () => Style.Cross, v => Style.Cross = v), () => Style.Crosses)));

        var scroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroll, Dock.Left);
        var body = new DockPanel();
        body.Children.Add(scroll);

        // The preview is capped at 520 and shrinks to leave 240 for the other content when
        // MaxHeight is small.
        var pv = new Border { Child = preview, Height = System.Math.Min(520, MaxHeight - 240),
                              CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                              ClipToBounds = true };
        pv.SetResourceReference(Border.BackgroundProperty, "Card");
        pv.SetResourceReference(Border.BorderBrushProperty, "Line");
        var right = new StackPanel { Margin = new Thickness(16, 16, 16, 0) };
        right.Children.Add(pv);
        right.Children.Add(Theme.Note($"תצוגה מקדימה של המלבן שנבחר, {Size(box[2] - box[0])} × {Size(box[3] - box[1])} מ׳. "
                                       + "הכול יצויר בשכבה ELVABEX-קואורדינטות, בקבוצה אחת."));
        note.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        right.Children.Add(note);
        body.Children.Add(right);

        root.Children.Add(body);
        Content = root;
        // The first Redraw fills every control from Style and draws the preview.
        Redraw();
    }

    /// <summary>
    /// Values of 100 or more drop decimals, so 1234.5 gives "1,235"; smaller values keep up to two,
    /// so 12.345 gives "12.35" and 12 gives "12".
    /// </summary>
    private static string Size(double v) => v.ToString(v >= 100 ? "#,0" : "#,0.##",
                                                        CultureInfo.InvariantCulture);

    private void Redraw()
    {
        // Sets the guard before resyncing and clears it in finally, so an exception does not leave
        // every handler ignored.
        if (filling) return; filling = true;
        try { foreach (var act in refresh) act(); }
        finally { filling = false; }
        // Geometry is rebuilt only after the controls match Style.
        var g = CoordFrame.Build(box, off, Style);
        // When the inner rectangle is off, the selected box still appears as a dashed ghost.
        preview.Set(box, g, !Style.Inner);
        // Build may enlarge the band between frames. The note reports the new width and is
        // collapsed otherwise.
        note.Text = g.Widened
            ? $"המרחק בין המסגרות הוגדל ל-{Size(g.Band)} מ׳, כדי שהקווים והמספרים ייכנסו ביניהן בלי לגעת בהן."
            : "";
        note.Visibility = g.Widened ? Visibility.Visible : Visibility.Collapsed;
    }

    private Border Group(CheckBox head, string title, params UIElement[] rows)
    {
        var stack = new StackPanel();
        // An optional checkbox heads the group in place of, or above, the title.
        if (head != null) { head.FontWeight = FontWeights.SemiBold; head.Margin = new Thickness(0, 0, 0, 10); stack.Children.Add(head); }
        if (title != null)
        {
            var t = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold,
                                    Margin = new Thickness(0, 0, 0, 10) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            stack.Children.Add(t);
        }
        foreach (var r in rows) stack.Children.Add(r);
        var b = Theme.Section(null, stack);
        b.Padding = new Thickness(16, 12, 16, 4);
        b.Margin = new Thickness(0, 0, 0, 8);
        return b;
    }

    private CheckBox Check(string text, System.Func<bool> get, System.Action<bool> set)
    {
        var cb = new CheckBox { Content = text, IsChecked = get() };
        // Checking or unchecking writes the new value and redraws, except during a resync.
        cb.Checked   += (s, e) => { if (filling) return; set(true);  Redraw(); };
        cb.Unchecked += (s, e) => { if (filling) return; set(false); Redraw(); };
        return cb;
    }

    private UIElement Row(string label, UIElement content, System.Func<bool> on = null)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (label != null)
        {
            var t = Theme.Styled(new TextBlock { Text = label, Width = 56, VerticalAlignment = VerticalAlignment.Center },
                                 "FieldLabel");
            t.Margin = new Thickness(0);
            DockPanel.SetDock(t, Dock.Left);
            dock.Children.Add(t);
        }
        dock.Children.Add(content);
        // Rows with an on predicate are enabled or disabled and dimmed to 0.45 opacity on every
        // refresh.
        if (on != null)
            refresh.Add(() => { dock.IsEnabled = on(); dock.Opacity = dock.IsEnabled ? 1 : 0.45; });
        return dock;
    }

    /// <summary>
    /// A row of mutually exclusive choices drawn as one bordered strip.
    /// </summary>
    private UIElement Segs(System.Collections.Generic.IEnumerable<(object value, string text)> items,
                           System.Func<object> get, System.Action<object> set,
                           System.Func<object, bool> allowed = null, System.Func<object, string> live = null)
    {
        // A unique GroupName makes each strip its own exclusive set. Strips sharing a name would
        // uncheck one another.
        string group = "elvabex-cord-" + System.Guid.NewGuid().ToString("N");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (value, text) in items)
        {
            var label = new TextBlock { Text = text, Margin = new Thickness(12, 0, 12, 0) };
            // Labels with Hebrew letters, apart from the metre abbreviation, get the UI font at
            // size 12.
            if (text.Replace("מ׳", "").Any(ch => ch >= 0x05D0 && ch <= 0x05EA))
            {
                label.FontFamily = Theme.Ui;
                label.FontSize = 12;
            }
            var b = Theme.Styled(new RadioButton { Content = label, GroupName = group, MinWidth = 72 },
                                 "Seg");
            // Only Checked is handled, since choosing another segment raises Checked on that one.
            b.Checked += (s, e) => { if (filling) return; set(value); Redraw(); };
            refresh.Add(() =>
            {
                // object.Equals compares the boxed values by value, so the boxed int or double
                // from get matches the stored option.
                b.IsChecked = object.Equals(get(), value);
                if (allowed != null) b.IsEnabled = allowed(value);
                // Size labels start empty and are set here on each refresh. Example: share 0.5 at
                // step 100 reads "50 מ׳".
                if (live != null) label.Text = live(value);
            });
            row.Children.Add(b);
        }
        var frame = new Border
        {
            Child = row, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "Line");
        frame.SetResourceReference(Border.BackgroundProperty, "Field");
        return frame;
    }

    /// <summary>Choices given as fractions of the grid step, each labelled with the resulting size.</summary>
    private UIElement Sizes(double[] shares, System.Func<double> get, System.Action<double> set)
        => Segs(shares.Select(v => ((object)v, "")),
                () => get(),
                v => set((double)v),
                null,
                v => Size((double)v * Style.Step) + " מ׳");
}
