/*
 * Computes the geometry of a coordinate frame around a rectangular extent and stores the style
 * that shapes it. Choose picks a grid step from the extent's size. Build turns an extent, a pair
 * of coordinate offsets and a CoordStyle into a FrameGeometry of rectangles, tick and cross
 * segments and labels, sizing everything as multiples of the style's Step. Marks supplies the grid
 * values in offset coordinates, which Build shifts back onto the drawing, and Build then grows a
 * copy of the extent over every drawn piece so the caller learns the frame's full footprint.
 * CoordStyle loads and saves its switches and coefficients as name=value lines, accepting only the
 * offered coefficient values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvabex.Core;

/// <summary>The coordinate frame around a site: inner and outer squares, tick marks, coordinate labels and crosses.</summary>
public static class CoordFrame
{
    /// <summary>
    /// Estimated width of one character as a fraction of text height; label boxes use it, e.g.
    /// "1500" at height 12 is 0.8 × 12 × 4 = 38.4 wide.
    /// </summary>
    public const double CharWidth = 0.8;
    private static readonly int[] Small = new[] { 25, 50, 100 };
    private static readonly int[] Large = new[] { 250, 500, 1_000 };

    /// <summary>
    /// The larger side picks the candidate list: up to 800 (eight times the largest small step) it
    /// uses Small, else Large. Base is the largest candidate that still gives at least four
    /// intervals across that side, or the first when none does; e.g. span 300 gives 300/50 = 6 but
    /// 300/100 = 3, so base 50, and span 2000 gives 500.
    /// </summary>
    public static (int[] Marks, int Base) Choose(double width, double height)
    {
        double span = Math.Max(Math.Abs(width), Math.Abs(height));
        int[] marks = span <= 8 * Small[^1] ? Small : Large;
        int bottom = marks[0];
        foreach (int m in marks)
            if (span / m >= 4)
                bottom = m;
        return (marks, bottom);
    }

    public static List<double> Marks(double min, double max, double step)
    {
        var marks = new List<double>();
        // Starts at the first multiple of step at or above min and stops past max, with a 1e-9
        // tolerance so bounds that fall on a multiple up to rounding are kept. Writing 0
        // explicitly avoids the negative zero Math.Ceiling returns for values like -0.6, which
        // would format as "-0". E.g. min -30, max 120, step 50 gives 0, 50, 100.
        for (double k = Math.Ceiling(min / step - 1e-9); k * step <= max + 1e-9; k++)
            marks.Add(k == 0 ? 0 : k * step);
        return marks;
    }

    /// <summary>
    /// extent is left, bottom, right, top of the inner square; offsets shift the grid so marks fall
    /// on multiples of Step counted from the offsets rather than from the origin.
    /// </summary>
    public static FrameGeometry Build(double[] extent, double[] offsets, CoordStyle s)
    {
        double step = s.Step;
        double h = s.Text * step;
        double clear = 0.3 * h;
        double tickLen = s.TickLen * step;
        // Half the cross arm length, since each arm runs this far either side of the grid point.
        double cross = s.Cross * step / 2;
        // Only outward ticks take room in the band; inward ones lie inside the inner square.
        double tickExtra = s.Ticks && s.TicksOut ? tickLen : 0;

        // Room the band must give: ticks, then with labels between the squares a clearance, the
        // text height and another clearance, or just a clearance after outward ticks. With Step
        // 100 and default coefficients that is 5 + 3.6 + 12 + 3.6 = 24.2, under the offset 25, so
        // the band stays 25; with Text 0.16 it is 30.6, the band grows and Widened is set.
        bool between = s.Outer && s.Labels && s.Between;
        double clearAll = tickExtra;
        if (between)
            clearAll += clear + h + clear;
        else if (tickExtra > 0)
            clearAll += clear;
        double band = s.Outer ? Math.Max(s.Offset * step, clearAll) : 0;
        bool widened = s.Outer && clearAll > s.Offset * step + 1e-9;

        var g = new FrameGeometry();
        if (s.Inner)
            g.Rects.Add(new[] { extent[0], extent[1], extent[2], extent[3] });
        if (s.Outer)
            g.Rects.Add(new[] { extent[0] - band, extent[1] - band, extent[2] + band, extent[3] + band });

        // Distance from the inner edge to the near side of a label: centred in the room between
        // tick ends and outer square when between, outside the outer square otherwise, or past the
        // ticks when there is no outer square. With band 25, ticks 5 and h 12 that is 5 + 4 = 9,
        // so label centres sit gap = 15 from the inner edge.
        double tangent = between
            ? tickExtra + (band - tickExtra - h) / 2
            : s.Outer ? band + clear : tickExtra + clear;
        double gap = tangent + h / 2;

        // Marks are found in offset coordinates and shifted back by adding the offset wherever
        // they are placed.
        List<double> xs = Marks(extent[0] - offsets[0], extent[2] - offsets[0], step);
        List<double> ys = Marks(extent[1] - offsets[1], extent[3] - offsets[1], step);

        if (s.Ticks)
        {
            // A positive tick reaches away from the inner square on each side, a negative one into
            // it.
            double tick = s.TicksOut ? tickLen : -tickLen;
            foreach (double mx in xs)
            {
                double x = mx + offsets[0];
                // Marks lying on the inner square's sides get no tick, since the side line already
                // covers them; without an inner square they keep their ticks.
                if (!OnEdge(x, extent[0], extent[2]))
                {
                    g.Ticks.Add(new[] { x, extent[1], x, extent[1] - tick });
                    g.Ticks.Add(new[] { x, extent[3], x, extent[3] + tick });
                }
            }
            foreach (double my in ys)
            {
                double y = my + offsets[1];
                if (!OnEdge(y, extent[1], extent[3]))
                {
                    g.Ticks.Add(new[] { extent[0], y, extent[0] - tick, y });
                    g.Ticks.Add(new[] { extent[2], y, extent[2] + tick, y });
                }
            }
        }

        if (s.Labels)
        {
            foreach (var (text, x) in Decimated(xs, offsets[0], extent[0], extent[2]))
            {
                // Horizontal labels get a box w wide and h high; left and right labels are turned
                // a quarter turn, so their box becomes h by w.
                double w = CharWidth * h * text.Length;
                if (s.Bottom) g.Labels.Add(Label(text, x, extent[1] - gap, h, 0, w, h));
                if (s.Top) g.Labels.Add(Label(text, x, extent[3] + gap, h, 0, w, h));
            }
            foreach (var (text, y) in Decimated(ys, offsets[1], extent[1], extent[3]))
            {
                double w = CharWidth * h * text.Length;
                if (s.Left) g.Labels.Add(Label(text, extent[0] - gap, y, h, Math.PI / 2, h, w));
                if (s.Right) g.Labels.Add(Label(text, extent[2] + gap, y, h, Math.PI / 2, h, w));
            }
        }

        if (s.Crosses)
        {
            foreach (double mx in xs)
                foreach (double my in ys)
                {
                    double x = mx + offsets[0], y = my + offsets[1];
                    // Only crosses whose whole arms fit inside the inner square are drawn; a grid
                    // point on the left edge, for one, is skipped.
                    if (x < extent[0] + cross || x > extent[2] - cross || y < extent[1] + cross || y > extent[3] - cross)
                        continue;
                    g.Crosses.Add(new[] { x - cross, y, x + cross, y });
                    g.Crosses.Add(new[] { x, y - cross, x, y + cross });
                }
        }

        // Starts from a copy of extent, leaving the caller's array untouched, and grows it over
        // rectangles, ticks and label boxes; crosses already lie inside extent.
        var ex = new[] { extent[0], extent[1], extent[2], extent[3] };
        Note(g.Rects, ex); Note(g.Ticks, ex); NoteLabels(g, ex);
        g.Band = band;
        g.Widened = widened;
        g.Extents = ex;
        return g;

        bool OnEdge(double v, double lo, double hi) => s.Inner
            && (Math.Abs(v - lo) < 1e-6 * step || Math.Abs(v - hi) < 1e-6 * step);

        // A label pushed inward to fit the frame is dropped when it would crowd a neighbour.
        List<(string, double)> Decimated(List<double> vs, double off, double lo, double hi)
        {
            // at and w live outside the loop because Neighbour reads them for the current mark.
            var kept = new List<(string, double)>();
            double at = 0, w = 0;
            for (int j = 0; j < vs.Count; j++)
            {
                double mark = vs[j] + off;
                w = LabelWidth(j);
                // A label is slid inward until it no longer overhangs lo or hi, unless the span is
                // narrower than the label, where it stays on its mark. E.g. lo 0 and a label 9.6
                // wide on mark 0 moves to 4.8.
                at = hi - lo < w ? mark : Math.Min(Math.Max(mark, lo + w / 2), hi - w / 2);
                // Only a moved label is tested: it is dropped when a neighbour's own mark lies
                // within half the two widths plus one text height; an unmoved label is always
                // kept.
                bool clash = at != mark
                    && (Neighbour(j - 1) || Neighbour(j + 1));
                if (!clash)
                    kept.Add((Text(vs[j]), at));
            }
            return kept;

            double LabelWidth(int j) => CharWidth * h * Text(vs[j]).Length;

            bool Neighbour(int j) => j >= 0 && j < vs.Count
                && Math.Abs(at - (vs[j] + off)) < (w + LabelWidth(j)) / 2 + h;
        }
    }

    /// <summary>
    /// Rounds to a whole number in invariant culture, so grid values show without decimals.
    /// </summary>
    private static string Text(double v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    private static FrameLabel Label(string t, double x, double y, double h, double rot, double bw, double bh) =>
        new() { Text = t, X = x, Y = y, Height = h, Rotation = rot, Box = new[] { x - bw / 2, y - bh / 2, x + bw / 2, y + bh / 2 } };

    /// <summary>
    /// Grows ex over each entry's two corner points, which suits both segments and rectangles
    /// stored as x0, y0, x1, y1.
    /// </summary>
    private static void Note(List<double[]> es, double[] ex)
    {
        foreach (var e in es) { ex[0] = Math.Min(ex[0], Math.Min(e[0], e[2])); ex[1] = Math.Min(ex[1], Math.Min(e[1], e[3])); ex[2] = Math.Max(ex[2], Math.Max(e[0], e[2])); ex[3] = Math.Max(ex[3], Math.Max(e[1], e[3])); }
    }

    private static void NoteLabels(FrameGeometry g, double[] ex)
    {
        foreach (var l in g.Labels) Note(new List<double[]> { l.Box }, ex);
    }
}

public sealed class FrameGeometry
{
    /// <summary>
    /// Each rectangle, tick and cross is x0, y0, x1, y1: opposite corners for rectangles, end
    /// points for segments.
    /// </summary>
    public readonly List<double[]> Rects = new();
    public readonly List<double[]> Ticks = new();
    public readonly List<double[]> Crosses = new();
    public readonly List<FrameLabel> Labels = new();
    /// <summary>How far the outer square reaches beyond the inner one.</summary>
    public double Band;
    /// <summary>True when ticks and labels needed more room than the style's offset.</summary>
    public bool Widened;
    /// <summary>The rectangle the drawn frame occupies.</summary>
    public double[] Extents;
}

public sealed class FrameLabel
{
    public string Text;
    public double X, Y, Height, Rotation;
    /// <summary>The box this text occupies, left/bottom/right/top.</summary>
    public double[] Box;
}

public sealed class CoordStyle
{
    /// <summary>
    /// Grid step in metres; set by the caller, never read from or written to the style file.
    /// </summary>
    public int Step;
    public bool Inner = true, Outer = true, Ticks = true, TicksOut = true;
    public bool Labels = true, Between = true, Crosses = true;
    public bool Top = true, Bottom = true, Left = true, Right = true;
    /// <summary>All below are coefficients of Step (meters).</summary>
    public double Offset = 0.25, TickLen = 0.05, Text = 0.12, Cross = 0.1;

    /// <summary>
    /// The only values Load accepts for Offset, TickLen, Text and Cross respectively; a stored
    /// value outside its list leaves the default.
    /// </summary>
    public static readonly double[] Offsets = { 0.25, 0.35, 0.5 };
    public static readonly double[] TickLens = { 0.03, 0.05, 0.1 };
    public static readonly double[] Texts = { 0.08, 0.12, 0.16 };
    public static readonly double[] CrossSizes = { 0.06, 0.1, 0.16 };

    private static double[] Choices(string field) => field switch
    {
        nameof(Offset) => Offsets, nameof(TickLen) => TickLens,
        nameof(Text) => Texts, nameof(Cross) => CrossSizes, _ => Array.Empty<double>(),
    };

    public static string FilePath => System.IO.Path.Combine(Folders.Data, "coord-frame.txt");

    /// <summary>
    /// Every instance field is a number or a bool, so the shallow copy shares nothing with the
    /// original.
    /// </summary>
    public CoordStyle Copy() => (CoordStyle)MemberwiseClone();

    public static CoordStyle Load(string path = null)
    {
        var s = new CoordStyle();
        // A missing file or folder leaves the defaults silently; any other failure is logged and
        // the style is still returned.
        try
        {
            // Each line is Name=value for a public instance field; lines with nothing before '='
            // or with an unknown name are skipped, and a value that fails to parse keeps the
            // default.
            foreach (var line in System.IO.File.ReadAllLines(path ?? FilePath))
            {
                int eq = line.IndexOf('=');
                var f = eq <= 0 ? null : typeof(CoordStyle).GetField(line[..eq]);
                // Only the fields the dialog controls; a value that was never offered is no setting.
                if (f is null || f.IsStatic || f.Name == nameof(Step))
                    continue;
                string raw = line[(eq + 1)..];
                // bool.TryParse ignores case, so the True and False that Save writes read back.
                if (f.FieldType == typeof(bool) && bool.TryParse(raw, out bool b))
                    f.SetValue(s, b);
                else if (f.FieldType == typeof(double) && double.TryParse(raw, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out double d) && Array.IndexOf(Choices(f.Name), d) >= 0)
                    f.SetValue(s, d);
            }
        }
        catch (System.IO.FileNotFoundException) { }
        catch (System.IO.DirectoryNotFoundException) { }
        catch (Exception e) { Log.Write("coord frame: style not read: " + e.Message); }
        return s;
    }

    public void Save(string path = null)
    {
        try
        {
            path ??= FilePath;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var lines = new System.Collections.Generic.List<string>();
            // Writes every public instance field except Step in invariant culture, the same
            // culture Load parses with; a failure is logged, not thrown.
            foreach (var f in typeof(CoordStyle).GetFields())
                if (!f.IsStatic && f.Name != nameof(Step))
                    lines.Add(f.Name + "=" + Convert.ToString(f.GetValue(this), System.Globalization.CultureInfo.InvariantCulture));
            System.IO.File.WriteAllLines(path, lines);
        }
        catch (Exception e) { Log.Write("coord frame: style not saved: " + e.Message); }
    }
}
