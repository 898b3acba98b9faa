/*
 * Turns SVG text into world-space shapes for placement. Parse loads the XML and builds the root
 * viewport matrix from viewBox and width/height. Walk then descends the element tree, composing
 * each element's transform onto its parent's. Basic shapes become point lists through Add, and
 * circles that stay round under the matrix become SvgShape circles. Path data is read by PathData,
 * which flattens curves and arcs into line segments before handing each subpath to Add. Every
 * point passes through Apply, the one place the y axis is negated, and all numbers are parsed with
 * the invariant culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Elvabex.Core;

/// <summary>An image's geometry, as the placement reads it: either a circle
/// or a path approximation as 2-D world points.</summary>
public sealed class SvgShape
{
    /// <summary>
    /// Vertices already in world coordinates. Closed says whether the last point joins back to the
    /// first; the rect, polygon and ellipse outlines built here do not repeat the first point.
    /// </summary>
    public List<double[]> Points = new();
    /// <summary>Non-null → a circle (cx, cy, r in world units), Points empty.</summary>
    public double[]? Circle;
    public bool Closed;
}

/// <summary>
/// An image map's SVG, read into world-space shapes: transform chains walked,
/// curves as 16 segments, arcs and ellipses as polylines. Elements that are
/// not geometry (definitions, text, embedded images, scripts, hidden ones)
/// are skipped. SVG y runs down; world runs north, so y is negated at the
/// point where geometry meets the transform.
/// </summary>
public static class Svg
{
    /// <summary>
    /// Every cubic or quadratic segment becomes this many straight pieces, whatever its length.
    /// </summary>
    private const int CurveSegments = 16;
    /// <summary>
    /// Angular step in radians used to split arcs and non-circular ellipses; a smaller value gives
    /// more points.
    /// </summary>
    private static readonly double ArcStep = 0.17453292519943295;
    /// <summary>
    /// Elements named here are dropped together with all of their children.
    /// </summary>
    private static readonly string[] Skip =
    {
        "defs", "symbol", "clipPath", "mask", "pattern", "marker",
        "metadata", "title", "desc", "style", "text", "image", "script"
    };
    /// <summary>
    /// Matches one number in SVG syntax, including leading-dot and exponent forms. A sign or a
    /// second dot starts a new match, so "10-5" reads as 10 and -5, and "1.5.5" as 1.5 and .5.
    /// </summary>
    private static readonly Regex NumRx = new(@"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");

    /// <summary>Parse the SVG document text. An empty result means there is no
    /// geometry to place (e.g. a renderer SVG drawing nothing).</summary>
    public static List<SvgShape> Parse(string xml)
    {
        XElement? root;
        // Internal DTD entities are expanded, but with no resolver nothing external is loaded.
        // Expansion is capped at 100,000 characters, past which the reader throws; malformed XML
        // also throws out of Parse.
        using (var reader = XmlReader.Create(new StringReader(xml),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null,
                MaxCharactersFromEntities = 100_000 }))
        {
            root = XDocument.Load(reader).Root;
        }
        var shapes = new List<SvgShape>();
        if (root == null)
        {
            return shapes;
        }
        // The viewport matrix is the outermost transform, so every element's own transform is
        // composed inside it.
        Walk(root, Viewport(root), shapes);
        return shapes;
    }

    /// <summary>SVG transform matrices as [a,b,c,d,e,f]; post-multiplied like
    /// SVG does (p' = M(Np), outermost transform first).</summary>
    private static double[] Mul(double[] m, double[] n) => new[]
    {
        m[0]*n[0] + m[2]*n[1], m[1]*n[0] + m[3]*n[1],
        m[0]*n[2] + m[2]*n[3], m[1]*n[2] + m[3]*n[3],
        m[0]*n[4] + m[2]*n[5] + m[4], m[1]*n[4] + m[3]*n[5] + m[5]
    };

    /// <summary>Geometry enters at one place: here the y axis is flipped to
    /// world.</summary>
    private static double[] Apply(double[] m, double x, double y) =>
        new[] { m[0] * x + m[2] * y + m[4], -(m[1] * x + m[3] * y + m[5]) };

    /// <summary>
    /// Reads a transform list such as "translate(10) scale(2)" left to right, composing each entry
    /// as Mul(m, M), so the rightmost entry acts on a point first: (1,1) is scaled to (2,2), then
    /// translated to (12,2). Unknown functions, and a matrix with fewer than six numbers, are
    /// skipped rather than treated as errors.
    /// </summary>
    public static double[] Transform(string? s)
    {
        var m = Identity;
        if (string.IsNullOrWhiteSpace(s))
        {
            return m;
        }
        foreach (Match mt in Regex.Matches(s, @"(\w+)\s*\(([^)]*)\)"))
        {
            var a = Nums(mt.Groups[2].Value);
            // A missing argument takes the default given in each case below.
            double At(int j, double d) => j < a.Count ? a[j] : d;
            double[] M;
            switch (mt.Groups[1].Value)
            {
                case "matrix":
                    if (a.Count < 6)
                    {
                        continue;
                    }
                    M = a.Take(6).ToArray();
                    break;
                case "translate":
                    M = new[] { 1.0, 0, 0, 1, At(0, 0), At(1, 0) };
                    break;
                case "scale":
                    // A single scale argument scales both axes, so scale(3) gives sx = sy = 3.
                    M = new[] { At(0, 1.0), 0, 0, At(1, At(0, 1.0)), 0, 0 };
                    break;
                case "rotate":
                {
                    double th = At(0, 0) * Math.PI / 180, cx = At(1, 0), cy = At(2, 0);
                    double cs = Math.Cos(th), sn = Math.Sin(th);
                    // Rotation about (cx, cy), written out as one matrix: translate to (cx, cy),
                    // rotate, translate back.
                    M = new[] { cs, sn, -sn, cs, cx - cs * cx + sn * cy, cy - sn * cx - cs * cy };
                    break;
                }
                case "skewX":
                    M = new[] { 1.0, 0, Math.Tan(At(0, 0) * Math.PI / 180), 1, 0, 0 };
                    break;
                case "skewY":
                    M = new[] { 1.0, Math.Tan(At(0, 0) * Math.PI / 180), 0, 1, 0, 0 };
                    break;
                default:
                    continue;
            }
            m = Mul(m, M);
        }
        return m;
    }

    /// <summary>CSS length → px (user units); percentages are not resolvable
    /// to anything here.</summary>
    public static double? Length(string? s)
    {
        // Only a bare number with an optional absolute unit matches. A percentage, an em length or
        // any other text gives null, which callers treat as missing.
        var mt = Regex.Match((s ?? "").Trim(),
            @"^([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*(px|mm|cm|in|pt|pc)?$");
        if (!mt.Success)
        {
            return null;
        }
        double v = double.Parse(mt.Groups[1].Value, CultureInfo.InvariantCulture);
        // Units convert at 96 px per inch: "12pt" gives 12·96/72 = 16, "1in" gives 96 and "2pc"
        // gives 32.
        return mt.Groups[2].Value switch
        {
            "mm" => v * 96 / 25.4,
            "cm" => v * 96 / 2.54,
            "in" => v * 96,
            "pt" => v * 96 / 72,
            "pc" => v * 16,
            _ => v
        };
    }

    /// <summary>
    /// Maps the viewBox into the width × height viewport with one uniform scale, centring the
    /// leftover space on the other axis. Example: viewBox "0 0 100 50" with width and height 200
    /// gives sc = min(2, 4) = 2, an x offset of 0 and a y offset of (200 − 100)/2 = 50. A missing
    /// width or height defaults to the viewBox size, giving scale 1 on that axis.
    /// </summary>
    private static double[] Viewport(XElement root)
    {
        var vb = Nums((string?)root.Attribute("viewBox") ?? "");
        if (vb.Count < 4 || vb[2] <= 0 || vb[3] <= 0)
        {
            return Identity;
        }
        double w = Length((string?)root.Attribute("width")) ?? vb[2];
        double h = Length((string?)root.Attribute("height")) ?? vb[3];
        double sc = Math.Min(w / vb[2], h / vb[3]);
        return new[] { sc, 0, 0, sc, -vb[0] * sc + (w - vb[2] * sc) / 2,
            -vb[1] * sc + (h - vb[3] * sc) / 2 };
    }

    private static List<double> Nums(string? s) =>
        NumRx.Matches(s ?? "").Cast<Match>()
            .Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToList();

    /// <summary>
    /// A missing or unparsable attribute reads as 0, so a circle without r or a rect without width
    /// yields no shape.
    /// </summary>
    private static double A(XElement e, string name) => Length((string?)e.Attribute(name)) ?? 0;

    private static void Walk(XElement e, double[] m, List<SvgShape> list)
    {
        string t = e.Name.LocalName;
        // Hiding is tested only on the element's own attributes and inline style. A skipped
        // element's children are never visited.
        if (Skip.Contains(t) || (string?)e.Attribute("display") == "none"
            || (string?)e.Attribute("visibility") == "hidden"
            || Regex.IsMatch((string?)e.Attribute("style") ?? "",
                @"display\s*:\s*none|visibility\s*:\s*hidden"))
        {
            return;
        }
        // The parent matrix comes first, so the element's own transform acts on its coordinates
        // before any ancestor's; children inherit this composed matrix.
        m = Mul(m, Transform((string?)e.Attribute("transform")));
        switch (t)
        {
            case "path":
                PathData((string?)e.Attribute("d") ?? "", m, list);
                break;
            case "line":
                Add(list, m, false, new[] { A(e, "x1"), A(e, "y1") }, new[] { A(e, "x2"), A(e, "y2") });
                break;
            case "polyline":
            case "polygon":
            {
                var p = Nums((string?)e.Attribute("points"));
                Add(list, m, t == "polygon",
                    Enumerable.Range(0, p.Count / 2).Select(i => new[] { p[2 * i], p[2 * i + 1] }).ToArray());
                break;
            }
            case "rect":
            {
                double x = A(e, "x"), y = A(e, "y"), w = A(e, "width"), h = A(e, "height");
                if (w > 0 && h > 0)
                {
                    Add(list, m, true, new[] { x, y }, new[] { x + w, y }, new[] { x + w, y + h },
                        new[] { x, y + h });
                }
                break;
            }
            case "circle":
                Ellipse(list, m, A(e, "cx"), A(e, "cy"), A(e, "r"), A(e, "r"));
                break;
            case "ellipse":
                Ellipse(list, m, A(e, "cx"), A(e, "cy"), A(e, "rx"), A(e, "ry"));
                break;
        }
        foreach (var c in e.Elements())
        {
            Walk(c, m, list);
        }
    }

    /// <summary>
    /// Fewer than two points gives no shape, so a one-point polyline emits nothing.
    /// </summary>
    private static void Add(List<SvgShape> list, double[] m, bool closed, params double[][] pts)
    {
        if (pts.Length < 2)
        {
            return;
        }
        list.Add(new SvgShape { Closed = closed, Points = pts.Select(p => Apply(m, p[0], p[1])).ToList() });
    }

    /// <summary>
    /// Emits a true circle only when rx equals ry and the matrix's linear part has equal-length,
    /// orthogonal columns, i.e. rotation with uniform scale, possibly mirrored. The radius is then
    /// rx times that scale. Any other case, such as scale(2,1) or a skew, becomes a closed polygon
    /// sampled in parameter steps of about ArcStep and transformed point by point.
    /// </summary>
    private static void Ellipse(List<SvgShape> list, double[] m, double cx, double cy,
        double rx, double ry)
    {
        if (rx <= 0 || ry <= 0)
        {
            return;
        }
        // scale factors of the matrix linear part; uniform → still a circle
        double sx = Math.Sqrt(m[0] * m[0] + m[1] * m[1]);
        double sy = Math.Sqrt(m[2] * m[2] + m[3] * m[3]);
        if (Math.Abs(rx - ry) < 1e-12 && Math.Abs(sx - sy) < 1e-9 * Math.Max(1, sx)
            && Math.Abs(m[0] * m[2] + m[1] * m[3]) < 1e-9 * Math.Max(1, sx * sx))
        {
            var c = Apply(m, cx, cy);
            list.Add(new SvgShape { Circle = new[] { c[0], c[1], rx * sx } });
            return;
        }
        int n = (int)Math.Round(6.283185307179586 / ArcStep);
        Add(list, m, true, Enumerable.Range(0, n).Select(
            i => new[] { cx + rx * Math.Cos(6.283185307179586 * i / n), cy + ry * Math.Sin(6.283185307179586 * i / n) })
            .ToArray());
    }

    /// <summary>
    /// Transform returns this array itself when there is no transform, so it must never be written
    /// to; Mul always allocates a new array.
    /// </summary>
    private static readonly double[] Identity = { 1, 0, 0, 1, 0, 0 };

    private static void PathData(string d, double[] m, List<SvgShape> list)
    {
        // subpaths are collected and emitted once, on the closing Z, when a
        // new M starts the next one, or at the end of the data
        List<double[]>? pts = null;
        // Ends the current subpath. A subpath holding only its starting point is discarded.
        void Commit(bool closed)
        {
            if (pts != null && pts.Count > 1)
            {
                Add(list, m, closed, pts.ToArray());
            }
            pts = null;
        }
        double cx = 0, cy = 0;
        double startX = 0, startY = 0;  // where the current subpath began
        double qx = 0, qy = 0;  // last cubic/quad control point (S/T reflection)
        int i = 0;
        // The first drawn segment seeds the list with the current point, so a bare moveto never
        // creates a subpath on its own.
        void Line(double x, double y)
        {
            (pts ??= new List<double[]> { new[] { cx, cy } }).Add(new[] { x, y });
            cx = x; cy = y;
        }
        void Ws()
        {
            while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ','))
            {
                i++;
            }
        }
        double? Num()
        {
            Ws();
            var mt = NumRx.Match(d, i);
            if (!mt.Success || mt.Index != i)
            {
                return null;
            }
            i += mt.Length;
            return double.Parse(mt.Value, CultureInfo.InvariantCulture);
        }
        double? Flag()
        {
            Ws();
            // Each flag is a single character, so compact forms such as "a5 5 0 015 5" still read
            // correctly.
            return i < d.Length && (d[i] == '0' || d[i] == '1') ? d[i++] - '0' : null;
        }
        // Signed angle from vector u to vector v, taken as atan2 of their cross and dot products,
        // in (−π, π].
        static double[] Ang(double ux, double uy, double vx, double vy) =>
            new[] { Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy) };
        void Cubic(double x1, double y1, double x2, double y2, double x, double y)
        {
            // The start point is copied first because each Line call moves cx and cy.
            double x0 = cx, y0 = cy;
            for (int k = 1; k <= CurveSegments; k++)
            {
                double e = k / (double)CurveSegments, o = 1 - e;
                Line(o * o * o * x0 + 3 * o * o * e * x1 + 3 * o * e * e * x2 + e * e * e * x,
                     o * o * o * y0 + 3 * o * o * e * y1 + 3 * o * e * e * y2 + e * e * e * y);
            }
            // Kept so a following S can reflect it. With current point (10,0) and last control
            // (8,2), S uses (12,−2) as its first control.
            qx = x2; qy = y2;
        }
        void Quad(double x1, double y1, double x, double y)
        {
            double x0 = cx, y0 = cy;
            for (int k = 1; k <= CurveSegments; k++)
            {
                double e = k / (double)CurveSegments, o = 1 - e;
                Line(o * o * x0 + 2 * o * e * x1 + e * e * x, o * o * y0 + 2 * o * e * y1 + e * e * y);
            }
            qx = x1; qy = y1;
        }
        // Arc — SVG 1.1 appendix F.6, per call: rx/ry/rotation are properties
        // of the command and out-of-range ones are corrected for that command
        // alone.
        void Arc(double rx, double ry, double deg, bool large, bool sweep, double x2, double y2)
        {
            double x1 = cx, y1 = cy;
            rx = Math.Abs(rx);
            ry = Math.Abs(ry);
            // coincident endpoints (F.6.2) and degenerate radii collapse the
            // arc to its chord: dividing by a zero radius would corrupt every
            // later point
            if ((rx < 1e-12 || ry < 1e-12)
                || (Math.Abs(x1 - x2) < 1e-12 && Math.Abs(y1 - y2) < 1e-12))
            {
                Line(x2, y2);
                return;
            }
            double th = deg * Math.PI / 180;
            double cs = Math.Cos(th), sn = Math.Sin(th);
            double mx = (x1 - x2) / 2, my = (y1 - y2) / 2;
            double xp = cs * mx + sn * my, yp = -sn * mx + cs * my;
            // lam > 1 means the radii are too small to reach the endpoint. Both radii are scaled
            // by √lam so the arc just spans the chord, with its centre landing on the chord
            // midpoint.
            double lam = xp * xp / (rx * rx) + yp * yp / (ry * ry);
            if (lam > 1)
            {
                rx *= Math.Sqrt(lam);
                ry *= Math.Sqrt(lam);
            }
            double s0 = rx * rx * ry * ry - rx * rx * yp * yp - ry * ry * xp * xp;
            double s1 = rx * rx * yp * yp + ry * ry * xp * xp;
            // a slightly negative s0 (rounding) is treated as zero rather than
            // taking the root of a negative number
            double fq = Math.Sqrt(Math.Max(0, s0 / s1)) * (large == sweep ? -1 : 1);
            double cxp = fq * rx * yp / ry, cyp = -fq * ry * xp / rx;
            double cCx = cs * cxp - sn * cyp + (x1 + x2) / 2;
            double cCy = sn * cxp + cs * cyp + (y1 + y2) / 2;
            double th1 = Ang(1, 0, (xp - cxp) / rx, (yp - cyp) / ry)[0];
            double dq = Ang((xp - cxp) / rx, (yp - cyp) / ry, (-xp - cxp) / rx, (-yp - cyp) / ry)[0];
            // Brings dq to the sign the sweep flag asks for: positive when sweep is set, negative
            // otherwise.
            if (!sweep && dq > 0)
            {
                dq -= 6.283185307179586;
            }
            if (sweep && dq < 0)
            {
                dq += 6.283185307179586;
            }
            // At least two pieces. Intermediate points are sampled by angle and the exact endpoint
            // is added last, so rounding never leaves the arc short of (x2, y2).
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(dq) / ArcStep));
            for (int k = 1; k < n; k++)
            {
                double a = th1 + dq * k / n;
                Line(cCx + rx * Math.Cos(a) * cs - ry * Math.Sin(a) * sn,
                     cCy + rx * Math.Cos(a) * sn + ry * Math.Sin(a) * cs);
            }
            Line(x2, y2);
        }
        char cmd = ' ', lastSeg = ' ';
        while (true)
        {
            Ws();
            if (i >= d.Length)
            {
                break;
            }
            // A number with no letter before it repeats the previous command; this is how several
            // coordinate pairs can follow one L.
            if (char.IsLetter(d[i]))
            {
                cmd = d[i++];
            }
            else if (cmd == ' ')
            {
                break;  // leading garbage — nothing before a command is geometry
            }
            bool rel = char.IsLower(cmd);
            // Relative offsets come from the current point before this command. Arc radii and
            // rotation are never offset.
            double ox = rel ? cx : 0, oy = rel ? cy : 0;
            char C = char.ToUpperInvariant(cmd);
            if (C == 'Z')
            {
                Commit(true);
                // the current point returns to where the subpath began
                cx = startX;
                cy = startY;
                lastSeg = 'Z';
                // Clearing cmd means numbers that follow Z without a new letter stop the parse.
                cmd = ' ';
                continue;
            }
            // On a missing or malformed argument, parsing stops here, and the points read so far
            // are still emitted by the final Commit.
            int save = i;
            List<double?> ns = C switch
            {
                'L' or 'M' or 'T' => new List<double?> { Num(), Num() },
                'H' or 'V' => new List<double?> { Num() },
                'C' => new List<double?> { Num(), Num(), Num(), Num(), Num(), Num() },
                'Q' or 'S' => new List<double?> { Num(), Num(), Num(), Num() },
                'A' => new List<double?> { Num(), Num(), Num(), Flag(), Flag(), Num(), Num() },
                _ => new List<double?> { null }
            };
            if (ns.Any(v => v == null))
            {
                i = save;
                break;
            }
            var nn = ns.Select(v => v!.Value).ToArray();
            bool consumed = false;
            switch (C)
            {
                case 'M':
                    Commit(false);
                    cx = startX = nn[0] + ox; cy = startY = nn[1] + oy;
                    // Pairs after a moveto are implicit linetos, relative if the moveto was
                    // relative.
                    cmd = rel ? 'l' : 'L';
                    break;
                case 'L':
                    Line(nn[0] + ox, nn[1] + oy);
                    break;
                case 'H':
                    Line(nn[0] + ox, cy);
                    break;
                case 'V':
                    Line(cx, nn[0] + (rel ? cy : 0));
                    break;
                case 'C':
                    Cubic(nn[0] + ox, nn[1] + oy, nn[2] + ox, nn[3] + oy, nn[4] + ox, nn[5] + oy);
                    consumed = true;
                    break;
                case 'S':
                {
                    bool refl = lastSeg == 'C' || lastSeg == 'S';
                    Cubic(refl ? 2 * cx - qx : cx, refl ? 2 * cy - qy : cy,
                        nn[0] + ox, nn[1] + oy, nn[2] + ox, nn[3] + oy);
                    consumed = true;
                    break;
                }
                case 'Q':
                    Quad(nn[0] + ox, nn[1] + oy, nn[2] + ox, nn[3] + oy);
                    consumed = true;
                    break;
                case 'T':
                {
                    bool refl = lastSeg == 'Q' || lastSeg == 'T';
                    Quad(refl ? 2 * cx - qx : cx, refl ? 2 * cy - qy : cy, nn[0] + ox, nn[1] + oy);
                    consumed = true;
                    break;
                }
                case 'A':
                    Arc(nn[0], nn[1], nn[2], nn[3] != 0, nn[4] != 0, nn[5] + ox, nn[6] + oy);
                    break;
            }
            // Lets S and T reflect the stored control only right after a curve of their own
            // family; otherwise their first control is the current point.
            lastSeg = C;
            if (!consumed)
            {
                // Non-curve commands store the current point as the control point.
                qx = cx; qy = cy;
            }
        }
        // A subpath still open at the end of the data is emitted unclosed.
        Commit(false);
    }
}
