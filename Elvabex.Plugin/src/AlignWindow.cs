/*
 * Shows an image in a modal WPF dialog where the user marks a two-point scale line, an optional
 * north arrow and an optional reference point, then hands those marks to `Solve`. Very large
 * images are decoded at a reduced preview size. Marks are stored in full-resolution pixels and
 * converted through the preview size and the pan/zoom matrix `m` whenever they are drawn or
 * hit-tested. Mouse handlers create, drag and pan. Arrow keys nudge the last selected mark. After
 * every change `Redraw` rebuilds the overlay. `Finish` parses the two text fields and sets
 * `Solved` and `DialogResult` only when `Solve` returns no error.
 */
using System.Globalization;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Elvabex.Core.Align;

namespace Elvabex.Plugin;

/// <summary>Mark three things on a full-resolution image.</summary>
internal sealed class AlignWindow : Window
{
    /// <summary>
    /// Cap on the longest decoded side of the preview bitmap; the full-resolution size is still
    /// kept in `fullW`/`fullH` for the marks.
    /// </summary>
    private const int MaxPreview = 6000;
    /// <summary>
    /// Grab radius in view units for picking an existing handle with the mouse.
    /// </summary>
    private const double Hit = 9;
    /// <summary>
    /// Loupe edge length in view units, and how many times more magnified it is than the current
    /// view zoom.
    /// </summary>
    private const double LoupeSize = 168, LoupeZoom = 4;
    /// <summary>
    /// Stays unset unless `Finish` gets a result without an error.
    /// </summary>
    public Solved Solved;

    /// <summary>
    /// All mark coordinates here are full-resolution image pixels, clamped to 0..`fullW` and
    /// 0..`fullH`, independent of preview decoding and zoom.
    /// </summary>
    private readonly Marks marks = new();
    private readonly int fullW, fullH;
    /// <summary>
    /// For example, a 12000×8000 image decoded at 6000 wide gives k = 2.
    /// </summary>
    private readonly double k;                          /* full pixels per source pixel */

    private readonly BitmapSource img;
    private readonly Canvas view;
    private readonly Image picture;
    private readonly Canvas overlay;
    private readonly Border loupe;
    private readonly ImageBrush loupeBrush;
    private Matrix m = Matrix.Identity;                 /* preview pixels to view units */
    private enum Tool { Scale, North, Point }
    private Tool tool;
    /// <summary>
    /// `drag` holds the handle key only while the left button is down; `selected` keeps that key
    /// afterwards, for highlighting and keyboard nudging.
    /// </summary>
    private string drag, selected;
    /// <summary>
    /// Last mouse position of an active middle- or right-button pan; null when not panning.
    /// </summary>
    private Point? panFrom;
    private readonly Dictionary<Tool, Button> toolButtons = new();
    private readonly TextBox length = new() { Height = 36, FlowDirection = FlowDirection.LeftToRight }, angle = new() { Height = 36, FlowDirection = FlowDirection.LeftToRight }, itm = new() { Height = 36, FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBlock status;
    private readonly Brush accent;

    public AlignWindow(bool dark, string file, int w, int h, string name)
    {
        Theme.Apply(this, "הכנסת קובץ בקנה מידה - ELVABEX", dark);
        SizeToContent = SizeToContent.Manual;
        Width = 1120; Height = 760; ResizeMode = ResizeMode.CanResizeWithGrip;
        accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#2EFFB8" : "#0B5E42"));
        fullW = w; fullH = h;

        var bi = new System.Windows.Media.Imaging.BitmapImage();
        bi.BeginInit();
        bi.UriSource = new System.Uri(file);
        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        // Only one decode dimension is set, so WPF scales the other one to keep the aspect ratio.
        if (Math.Max(w, h) > MaxPreview)
        {
            if (w >= h) bi.DecodePixelWidth = MaxPreview; else bi.DecodePixelHeight = MaxPreview;
        }
        bi.EndInit();
        // OnLoad caching plus freezing lets the same bitmap back both the picture and the loupe
        // brush.
        bi.Freeze();
        img = bi;
        // Derived from the actually decoded width, so it is 1 when no downscaling happened.
        k = (double)w / img.PixelWidth;
        picture = new Image { Source = img, Stretch = Stretch.Fill, Width = img.PixelWidth, Height = img.PixelHeight };
        overlay = new Canvas { IsHitTestVisible = false };
        loupeBrush = new ImageBrush(img) { ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Stretch = Stretch.Fill };
        // Nearest-neighbour scaling keeps individual pixels sharp in the magnifier.
        RenderOptions.SetBitmapScalingMode(loupeBrush, BitmapScalingMode.NearestNeighbor);
        loupe = new Border
        {
            Width = LoupeSize, Height = LoupeSize, BorderThickness = new Thickness(1),
            BorderBrush = accent, Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            Child = new Grid
            {
                Background = Brushes.Black,
                Children =
                {
                    new System.Windows.Shapes.Rectangle { Fill = loupeBrush },
                    new System.Windows.Shapes.Line { X1 = LoupeSize / 2, X2 = LoupeSize / 2, Y1 = 0, Y2 = LoupeSize, Stroke = accent, StrokeThickness = 1 },
                    new System.Windows.Shapes.Line { X1 = 0, X2 = LoupeSize, Y1 = LoupeSize / 2, Y2 = LoupeSize / 2, Stroke = accent, StrokeThickness = 1 },
                }
            },
        };
        // Forced left-to-right so view coordinates are not mirrored by the window's text
        // direction; it must be focusable to take arrow keys.
        view = new Canvas { ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(6, 9, 16)), FlowDirection = FlowDirection.LeftToRight, Focusable = true, Cursor = Cursors.Cross };
        view.Children.Add(picture);
        view.Children.Add(overlay);
        view.Children.Add(loupe);

        var root = new DockPanel();
        var title = Theme.TitleBar(this, "site");
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);

        var side = new StackPanel { Width = 300 };
        side.Children.Add(Theme.Section(name, Theme.Note($"{fullW} × {fullH} פיקסלים. גלגלת = זום, גרירה בכפתור האמצעי או הימני = הזזה, חצים = הזזה עדינה של הנקודה האחרונה (Shift = עדינה יותר).")));
        side.Children.Add(ToolSection(Tool.Scale, "1. קנה מידה", "לחצו על שתי נקודות של קו שאורכו ידוע.", "אורך אמיתי (מטרים)", length));
        side.Children.Add(ToolSection(Tool.North, "2. חץ צפון", "לחצו במקום החץ וגררו את ראשו לכיוון הצפון שבתמונה. לא חובה.", "זווית (מעלות, עם כיוון השעון מלמעלה)", angle));
        side.Children.Add(ToolSection(Tool.Point, "3. נקודת ציון", "לחצו על נקודה וכתבו את הקואורדינטות שלה. לא חובה: בלעדיה תבחרו בשרטוט איפה ישב מרכז התמונה.", "X, Y ברשת ישראל", itm));
        status = Theme.Note("");
        status.TextWrapping = TextWrapping.Wrap;
        status.SetResourceReference(TextBlock.ForegroundProperty, "Error");
        var fit = new Button { Content = "כל התמונה", Height = 32, Margin = new Thickness(0, 0, 0, 8) };
        fit.Click += (s, e) => Fit();
        var go = Theme.Styled(new Button { Content = "הכנס לשרטוט", Height = 40, IsDefault = true }, "Primary");
        go.Click += (s, e) => Finish();
        var foot = new StackPanel { Margin = new Thickness(16) };
        foot.Children.Add(status);
        foot.Children.Add(fit);
        foot.Children.Add(go);
        var panel = new DockPanel { Width = 300 };
        DockPanel.SetDock(foot, Dock.Bottom);
        panel.Children.Add(foot);
        panel.Children.Add(new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        DockPanel.SetDock(panel, Dock.Right);
        root.Children.Add(panel);
        root.Children.Add(new Border { Child = view, Margin = new Thickness(0, 0, 0, 0) });
        Content = root;

        angle.LostFocus += (s, e) => AngleTyped();
        angle.KeyDown += (s, e) => { if (e.Key == Key.Enter) AngleTyped(); };
        view.MouseWheel += Wheel;
        view.MouseDown += Down;
        view.MouseMove += MoveMouse;
        view.MouseUp += Up;
        view.MouseLeave += (s, e) => loupe.Visibility = Visibility.Collapsed;
        // Fits the image once, on the first layout pass, when the canvas first gets a real size.
        view.SizeChanged += (s, e) => { if (e.PreviousSize.Width == 0) Fit(); };
        PreviewKeyDown += Nudge;
        SetTool(Tool.Scale);
    }

    /// <summary>
    /// Builds one sidebar section. Its button and its text box both switch to tool `t`, and the
    /// button is registered so `SetTool` can restyle it.
    /// </summary>
    private FrameworkElement ToolSection(Tool t, string title, string help, string field, TextBox box)
    {
        var p = new StackPanel();
        var mark = new Button { Content = "סמן על התמונה", Height = 32 };
        mark.Click += (s, e) => SetTool(t);
        toolButtons[t] = mark;
        p.Children.Add(Theme.Note(help));
        p.Children.Add(mark);
        p.Children.Add(Theme.Styled(new TextBlock { Text = field, Margin = new Thickness(0, 8, 0, 0) }, "FieldLabel"));
        p.Children.Add(box);
        box.GotFocus += (s, e) => SetTool(t);
        return Theme.Section(title, p);
    }

    /// <summary>
    /// Highlights only the active tool's button and clears the style on the others.
    /// </summary>
    private void SetTool(Tool t)
    {
        tool = t;
        foreach (var kv in toolButtons)
            if (kv.Key == t) Theme.Styled(kv.Value, "Primary");
            else kv.Value.ClearValue(StyleProperty);
        Redraw();
    }

    /* --- view mapping --- */
    private double Zoom => m.M11;

    /// <summary>
    /// Full pixels are divided by `k` to get preview pixels, which the view matrix then maps to
    /// screen.
    /// </summary>
    private Point Screen(double[] filePx) => m.Transform(new Point(filePx[0] / k, filePx[1] / k));

    /// <summary>
    /// Inverse of `Screen`, clamped to the image bounds, so clicks outside the picture land on its
    /// nearest edge.
    /// </summary>
    private double[] FilePx(Point screen)
    {
        var inv = m;
        inv.Invert();
        var p = inv.Transform(screen);
        return new[] { Math.Max(0, Math.Min(fullW, p.X * k)), Math.Max(0, Math.Min(fullH, p.Y * k)) };
    }

    /// <summary>
    /// Scales to 95% of the largest fit and centres the image. For a 1000×500 view and a 6000×4000
    /// preview, s = min(0.1667, 0.125)·0.95 = 0.11875, with offsets 143.75 and 12.5.
    /// </summary>
    private void Fit()
    {
        // Skipped before layout, while the canvas has no size yet.
        if (view.ActualWidth <= 0) return;
        double s = Math.Min(view.ActualWidth / img.PixelWidth, view.ActualHeight / img.PixelHeight) * 0.95;
        m = new Matrix(s, 0, 0, s, (view.ActualWidth - img.PixelWidth * s) / 2, (view.ActualHeight - img.PixelHeight * s) / 2);
        Apply();
    }

    private void Apply()
    {
        picture.RenderTransform = new MatrixTransform(m);
        // Switches to nearest-neighbour once zoomed past 2× so the user can place marks on exact
        // pixels.
        RenderOptions.SetBitmapScalingMode(picture, Zoom > 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        Redraw();
    }

    private void Wheel(object s, MouseWheelEventArgs e)
    {
        // Each standard 120-unit wheel notch multiplies the zoom by 1.25; scrolling back divides
        // by it.
        double f = Math.Pow(1.25, e.Delta / 120.0);
        double nz = Zoom * f;
        // Zoom outside 0.005..64 is refused outright rather than clamped.
        if (nz > 64 || nz < 0.005) return;
        var p = e.GetPosition(view);
        // `ScaleAt` keeps the point under the cursor fixed on screen.
        m.ScaleAt(f, f, p.X, p.Y);
        Apply();
        UpdateLoupe(p);
        e.Handled = true;
    }

    /* --- handles shared by the three tools --- */

    private IEnumerable<(string key, double[] p)> Handles()
    {
        if (marks.ScaleA != null) yield return ("sa", marks.ScaleA);
        if (marks.ScaleB != null) yield return ("sb", marks.ScaleB);
        if (marks.NorthTail != null) yield return ("nt", marks.NorthTail);
        if (marks.NorthTip != null) yield return ("np", marks.NorthTip);
        if (marks.Point != null) yield return ("p", marks.Point);
    }

    private void SetHandle(string key, double[] p)
    {
        switch (key)
        {
            case "sa": marks.ScaleA = p; break;
            case "sb": marks.ScaleB = p; break;
            // Moving the tail shifts the tip by the same offset, so the arrow translates and keeps
            // its direction and length.
            case "nt":
                if (marks.NorthTip != null && marks.NorthTail != null)
                    marks.NorthTip = new[] { marks.NorthTip[0] + p[0] - marks.NorthTail[0], marks.NorthTip[1] + p[1] - marks.NorthTail[1] };
                marks.NorthTail = p;
                break;
            case "np": marks.NorthTip = p; break;
            case "p": marks.Point = p; break;
        }
        // Keeps the angle box in sync with the arrow whenever either end of the arrow moves.
        if ((key == "nt" || key == "np") && marks.NorthTail != null && marks.NorthTip != null)
            angle.Text = ArrowDegrees(marks.NorthTail, marks.NorthTip).ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void Down(object s, MouseButtonEventArgs e)
    {
        view.Focus();
        var at = e.GetPosition(view);
        if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Right)
        {
            panFrom = at;
            view.CaptureMouse();
            loupe.Visibility = Visibility.Collapsed;
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;
        // Picks the nearest existing handle within `Hit` view units of the click, whatever tool is
        // active, so any mark can be dragged.
        string grab = Handles().Select(x => (x.key, d: (Screen(x.p) - at).Length)).Where(x => x.d <= Hit).OrderBy(x => x.d).Select(x => x.key).FirstOrDefault();
        if (grab != null) drag = grab;
        else
        {
            double[] fp = FilePx(at);
            switch (tool)
            {
                case Tool.Scale:
                    // A third click starts a new line: A is replaced and B cleared.
                    if (marks.ScaleA == null || marks.ScaleB != null) { marks.ScaleA = fp; marks.ScaleB = null; drag = "sa"; }
                    else { marks.ScaleB = fp; drag = "sb"; }
                    if (marks.ScaleB != null && string.IsNullOrWhiteSpace(length.Text))
                        Dispatcher.BeginInvoke(new System.Action(() => length.Focus()));
                    break;
                case Tool.North:
                    if (marks.NorthTail == null)
                    {
                        // The default tip is 80 view units above the tail. 80/Zoom converts to
                        // preview pixels, then ·k to full pixels; at zoom 0.5 and k = 2 that is
                        // 320 full pixels.
                        marks.NorthTail = fp; marks.NorthTip = ArrowTip(fp, 0, 80 / Zoom * k); drag = "np"; angle.Text = "0";
                    }
                    else { SetHandle("nt", fp); drag = "nt"; }
                    break;
                case Tool.Point:
                    marks.Point = fp; drag = "p";
                    if (string.IsNullOrWhiteSpace(itm.Text)) Dispatcher.BeginInvoke(new System.Action(() => itm.Focus()));
                    break;
            }
        }
        // After any left click `drag` holds a key, so this becomes the nudge target.
        selected = drag;
        // Capture keeps move and up events coming while the pointer leaves the canvas.
        view.CaptureMouse();
        Redraw();
        UpdateLoupe(at);
    }

    private void MoveMouse(object s, MouseEventArgs e)
    {
        var at = e.GetPosition(view);
        if (panFrom != null)
        {
            var d = at - panFrom.Value;
            // Pans by the screen delta since the last move event, then rebases `panFrom` so the
            // deltas do not accumulate.
            m.Translate(d.X, d.Y);
            panFrom = at;
            Apply();
            return;
        }
        if (drag != null) { SetHandle(drag, FilePx(at)); Redraw(); }
        UpdateLoupe(at);
    }

    private void Up(object s, MouseButtonEventArgs e)
    {
        panFrom = null;
        drag = null;
        view.ReleaseMouseCapture();
    }

    /// <summary>
    /// Handled in the window's preview phase. It is skipped while a text box has focus, so arrows
    /// still edit text there.
    /// </summary>
    private void Nudge(object s, KeyEventArgs e)
    {
        if (selected == null || Keyboard.FocusedElement is TextBox) return;
        double dx = 0, dy = 0;
        switch (e.Key)
        {
            case Key.Left: dx = -1; break;
            case Key.Right: dx = 1; break;
            case Key.Up: dy = -1; break;
            case Key.Down: dy = 1; break;
            default: return;
        }
        // One view unit expressed in full pixels, or a tenth of that with Shift, so each step
        // looks the same size at any zoom.
        double step = (k / Zoom) * ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.1 : 1);
        // A missing handle gives the default tuple, whose point is null.
        var cur = Handles().FirstOrDefault(x => x.key == selected).p;
        if (cur == null) return;
        SetHandle(selected, new[] { Math.Max(0, Math.Min(fullW, cur[0] + dx * step)), Math.Max(0, Math.Min(fullH, cur[1] + dy * step)) });
        Redraw();
        var sc = Screen(Handles().First(x => x.key == selected).p);
        UpdateLoupe(sc);
        e.Handled = true;
    }

    private void AngleTyped()
    {
        // Unparseable text is ignored and leaves the arrow unchanged.
        if (!double.TryParse(angle.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double deg)) return;
        // With no arrow drawn yet, the tail goes at the image centre.
        if (marks.NorthTail == null) marks.NorthTail = new[] { fullW / 2.0, fullH / 2.0 };
        // Keeps the existing arrow length, or uses the same 80-view-unit default as a new arrow.
        double keep = marks.NorthTip == null ? 80 / Zoom * k : Length(marks.NorthTail, marks.NorthTip);
        marks.NorthTip = ArrowTip(marks.NorthTail, deg, keep);
        Redraw();
    }

    private void UpdateLoupe(Point at)
    {
        // Hidden during panning (`Down` collapses it), and not shown again until the pan ends.
        if (panFrom != null) return;
        var inv = m;
        inv.Invert();
        var c = inv.Transform(at);
        // Half the preview-pixel span shown in the loupe. At zoom 1 it is 168/8 = 21, so 42
        // preview pixels fill 168 units, which is 4×.
        double half = LoupeSize / (2 * Zoom * LoupeZoom);
        double w = img.PixelWidth, h = img.PixelHeight;
        // The viewbox is relative to the image size, so preview pixels are divided by its width
        // and height.
        loupeBrush.Viewbox = new Rect((c.X - half) / w, (c.Y - half) / h, 2 * half / w, 2 * half / h);
        double x = at.X + 24, y = at.Y + 24;
        // Normally placed 24 units down and to the right of the cursor; it flips to the other side
        // when it would run past the view edge.
        if (x + LoupeSize > view.ActualWidth) x = at.X - 24 - LoupeSize;
        if (y + LoupeSize > view.ActualHeight) y = at.Y - 24 - LoupeSize;
        Canvas.SetLeft(loupe, x);
        Canvas.SetTop(loupe, y);
        loupe.Visibility = Visibility.Visible;
    }

    /* --- drawing --- */

    private void Redraw()
    {
        // The overlay is rebuilt from scratch on every change, so shapes always match the current
        // marks and matrix.
        overlay.Children.Clear();
        void Dot(double[] p, string key)
        {
            var sp = Screen(p);
            bool sel = key == selected;
            var e = new System.Windows.Shapes.Ellipse { Width = 12, Height = 12, Stroke = accent, StrokeThickness = 2, Fill = sel ? accent : Brushes.Transparent };
            Canvas.SetLeft(e, sp.X - 6);
            Canvas.SetTop(e, sp.Y - 6);
            overlay.Children.Add(e);
            overlay.Children.Add(new System.Windows.Shapes.Line { X1 = sp.X - 10, X2 = sp.X + 10, Y1 = sp.Y, Y2 = sp.Y, Stroke = accent, StrokeThickness = 1 });
            overlay.Children.Add(new System.Windows.Shapes.Line { X1 = sp.X, X2 = sp.X, Y1 = sp.Y - 10, Y2 = sp.Y + 10, Stroke = accent, StrokeThickness = 1 });
        }
        void Seg(double[] x, double[] y, double width)
        {
            var a = Screen(x);
            var b = Screen(y);
            overlay.Children.Add(new System.Windows.Shapes.Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = accent, StrokeThickness = width });
        }
        if (marks.ScaleA != null && marks.ScaleB != null) Seg(marks.ScaleA, marks.ScaleB, 2);
        if (marks.NorthTail != null && marks.NorthTip != null)
        {
            Seg(marks.NorthTail, marks.NorthTip, 3);
            var s0 = Screen(marks.NorthTail);
            var s1 = Screen(marks.NorthTip);
            var d = s1 - s0;
            // The head and label are skipped for arrows shorter than a pixel on screen, which also
            // avoids normalising a zero vector.
            if (d.Length > 1)
            {
                d.Normalize();
                var n = new Vector(-d.Y, d.X);
                // Triangle with its point at the tip, 16 units long and 16 wide, built from the
                // unit direction and its perpendicular.
                var head = new System.Windows.Shapes.Polygon { Fill = accent, Points = new PointCollection { s1, s1 - d * 16 + n * 8, s1 - d * 16 - n * 8 } };
                overlay.Children.Add(head);
                var txt = new TextBlock { Text = "N", Foreground = accent, FontFamily = Theme.Mono, FontWeight = FontWeights.Bold, FontSize = 14 };
                Canvas.SetLeft(txt, s1.X + d.X * 10 - 5);
                Canvas.SetTop(txt, s1.Y + d.Y * 10 - 10);
                overlay.Children.Add(txt);
            }
        }
        // Handles are drawn last so they sit on top of the lines, with the selected one filled.
        foreach (var (key, p) in Handles()) Dot(p, key);
    }

    private void Finish()
    {
        // A failed parse leaves `metres` at 0, and `Solve` receives that value.
        double.TryParse((length.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double metres);
        marks.Metres = metres;
        marks.PointItm = string.IsNullOrWhiteSpace(itm.Text) ? null : ParseItm(itm.Text);
        // Non-empty coordinates that `ParseItm` rejects stop here with a message, and the dialog
        // stays open.
        if (!string.IsNullOrWhiteSpace(itm.Text) && marks.PointItm == null)
        {
            status.Text = "הקואורדינטות לא בישראל ברשת ישראל (X 100000–300000, Y 350000–820000).";
            return;
        }
        var s = Solve(marks, fullW, fullH);
        if (s.Error != null) { status.Text = s.Error; return; }
        Solved = s;
        // Setting `DialogResult` closes a dialog shown with `ShowDialog`, and the caller then
        // reads `Solved`.
        DialogResult = true;
    }
}
