/*
 * Defines the site elements offered in a palette, plus helpers for their labels and scaling.
 * Elements builds the list once, on first use of All, mixing elements drawn from fixed shapes here
 * with elements read from an embedded JSON resource, which is parsed once and cached together with
 * its land-use table. Each Element holds shapes and texts in its own units; texts with a Tag are
 * attributes carrying a prompt and default, the others fixed text. InsertScale, LevelText,
 * ScaleBarMetres and ScaleBarLabels compute the values used when placing paper elements and
 * filling their attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvabex.Core;

/// <summary>A vector shape of an element's drawing.</summary>
public sealed class Shape
{
    /// <summary>
    /// Each point is an x, y pair; Closed joins the last point back to the first.
    /// </summary>
    public List<double[]> Pts = new();
    public bool Closed;
    public bool Filled;
}

/// <summary>One block attribute when Tag is set, otherwise a fixed part of the drawing.</summary>
public sealed class ElementText
{
    public string Tag;
    public string Prompt;
    public string Text;
    /// <summary>
    /// Insertion point as x, y in the element's units; H is the text height.
    /// </summary>
    public double[] At;
    public double H;
}

public sealed class Element
{
    public string Id;
    public string Name;
    /// <summary>What goes in the Blocks box for this element.</summary>
    public string Hint;
    /// <summary>
    /// Marks an element sized for paper; InsertScale enlarges these when placed in model space.
    /// </summary>
    public bool Paper;
    public List<Shape> Shapes = new();
    public List<ElementText> Texts = new();

    public string BlockName => AcadNames.LayerName(Name);

    /// <summary>
    /// Only texts with a Tag count; fixed texts are left out.
    /// </summary>
    public IEnumerable<ElementText> Attributes => Texts.Where(t => t.Tag is not null);
}

/// <summary>A land-use code with its color, pattern and group.</summary>
public sealed class LandUse
{
    public string Code, Name, Color, Pattern, Group;
    public override string ToString() => Name + " (" + Code + ")";
}

/// <summary>
/// The site elements offered in the palette: annotation built from fixed shapes, and the
/// parking and tree rows read from the embedded site-elements.json.
/// </summary>
public static class Elements
{
    /// <summary>
    /// Ids that Find looks up; the bay-row and tree-row values are also the object ids read from
    /// the resource.
    /// </summary>
    public const string PlotTag = "plot-tag";
    public const string Level = "level";
    public const string North = "north";
    public const string ScaleBar = "scale-bar";
    public const string Parking = "bay-row";
    public const string Trees = "tree-row";
    public const string LandUseTag = "land-use";
    public const string Stamp = "stamp";

    private static object gis;

    /// <summary>
    /// Parses the embedded resource on the first call and keeps the result, so later calls reuse
    /// the same object.
    /// </summary>
    private static object Gis()
    {
        if (gis is not null)
            return gis;
        using var s = typeof(Elements).Assembly.GetManifestResourceStream("Elvabex.Core.site-elements.json");
        using var r = new System.IO.StreamReader(s);
        return gis = Json.Parse(r.ReadToEnd());
    }

    /// <summary>
    /// Built on first read from the resource's land_uses array and cached, so every later read
    /// returns the same list.
    /// </summary>
    public static List<LandUse> LandUses =>
        land ??= Json.Arr(Gis(), "land_uses").Select(u => new LandUse
        {
            Code = Json.Str(u, "code"), Name = Json.Str(u, "name"), Color = Json.Str(u, "color"),
            Pattern = Json.Str(u, "pattern"), Group = Json.Str(u, "group"),
        }).ToList();

    public static readonly int[] Scales = { 100, 200, 250, 500, 1000, 1250, 2000, 2500, 5000 };

    /// <summary>Every element this build offers, in palette order.</summary>
    public static List<Element> All => all ??= Build();

    /// <summary>
    /// Returns null when no element has the id.
    /// </summary>
    public static Element Find(string id) => All.FirstOrDefault(e => e.Id == id);

    private static double[] P(double x, double y) => new[] { x, y };

    /// <summary>
    /// Corners run from (x0, y0) through (x1, y0) and (x1, y1) to (x0, y1), and the shape is
    /// closed.
    /// </summary>
    private static Shape Rect(double x0, double y0, double x1, double y1, bool filled = false) =>
        new Shape { Pts = { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) }, Closed = true, Filled = filled };

    /// <summary>
    /// Reads the arguments as x, y pairs into an open shape; an odd last value is ignored.
    /// </summary>
    private static Shape Line(params double[] xy)
    {
        var s = new Shape();
        for (int i = 0; i + 1 < xy.Length; i += 2)
            s.Pts.Add(P(xy[i], xy[i + 1]));
        return s;
    }

    private static ElementText Fixed(string text, double x, double y, double h) =>
        new ElementText { Text = text, At = P(x, y), H = h };

    private static ElementText Attr(string tag, string prompt, string dflt, double x, double y, double h) =>
        new ElementText { Tag = tag, Prompt = prompt, Text = dflt, At = P(x, y), H = h };

    private static List<Element> all;
    private static List<LandUse> land;

    // Rings become closed shapes and strokes open ones, with their points as stored.
    private static Element FromGis(string id, string hint)
    {
        // First throws when the resource has no object with this id. Rings are read before
        // strokes, so closed shapes come first in Shapes.
        var o = Json.Arr(Gis(), "objects").First(x => Json.Str(x, "id") == id);
        var e = new Element { Id = id, Name = Json.Str(o, "name"), Hint = hint };
        foreach (var (key, closed) in new[] { ("rings", true), ("strokes", false) })
            foreach (var part in Json.Arr(o, key))
                e.Shapes.Add(new Shape { Closed = closed, Pts = ((List<object>)part).Select(p =>
                {
                    var xy = (List<object>)p;
                    return P((double)xy[0], (double)xy[1]);
                }).ToList() });
        return e;
    }

    /// <summary>
    /// The order of the Add calls is the palette order.
    /// </summary>
    private static List<Element> Build()
    {
        var list = new List<Element>();

        list.Add(new Element
        {
            Id = PlotTag, Name = "תגית מגרש", Paper = true, Hint = "מספר מגרש וייעוד",
            Shapes = { Rect(-10, -5, 10, 5), Line(-10, 0, 10, 0) },
            Texts = { Attr("LOT", "מספר מגרש", "1", 0, 2.5, 3.0), Attr("USE", "ייעוד", "מגורים", 0, -2.5, 2.2) },
        });

        list.Add(new Element
        {
            Id = Level, Name = "סימון מפלס", Paper = true, Hint = "▽ +0.00",
            Shapes = { new Shape { Pts = { P(0, 0), P(1.6, 2.8), P(-1.6, 2.8) }, Closed = true, Filled = true }, Line(-1.6, 2.8, 9, 2.8) },
            Texts = { Attr("LEVEL", "מפלס (מ׳)", "+0.00", 5.2, 4.6, 2.5) },
        });

        list.Add(new Element
        {
            Id = North, Name = "חץ צפון", Paper = true, Hint = "צפון רשת ישראל",
            Shapes =
            {
                new Shape { Pts = { P(0, 8), P(4, -4), P(0, -1.5), P(-4, -4) }, Closed = true },
                new Shape { Pts = { P(0, 8), P(4, -4), P(0, -1.5) }, Closed = true, Filled = true },
            },
            Texts = { Fixed("צ", 0, 11, 4) },
        });

        // The bar is drawn one unit long with its first and third quarters filled, and its texts
        // sit at 0, the middle and the end; MID and END start empty.
        list.Add(new Element
        {
            Id = ScaleBar, Name = "סרגל קנה מידה", Paper = true, Hint = "אורך עגול לפי קנה המידה",
            Shapes = { Rect(0, 0, 1, 0.05), Rect(0, 0, 0.25, 0.05, filled: true), Rect(0.5, 0, 0.75, 0.05, filled: true) },
            Texts = { Fixed("0", 0, 0.1, 0.06), Attr("MID", "אמצע", "", 0.5, 0.1, 0.06), Attr("END", "סוף", "", 1, 0.1, 0.06) },
        });

        list.Add(FromGis("bay-row", "5 חניות 2.5×5 מ׳"));
        list.Add(FromGis("tree-row", "5 עצים, צמרת 5.6 מ׳"));

        list.Add(new Element
        {
            Id = LandUseTag, Name = "ייעוד קרקע", Paper = true, Hint = "צבע ומילוי מבא״ת",
            Shapes = { Rect(-11, -4.5, 11, 4.5) },
            Texts = { Attr("USE", "ייעוד", "", 0, 1.3, 2.5), Attr("CODE", "קוד מבא״ת", "", 0, -2.4, 1.8) },
        });

        // A 70 by 30 box with its origin at the bottom-right corner, split into three rows, with
        // the bottom row halved at x = -35.
        list.Add(new Element
        {
            Id = Stamp, Name = "חותמת", Paper = true, Hint = "פרויקט, גיליון, קנה מידה, תאריך",
            Shapes = { Rect(-70, 0, 0, 30), Line(-70, 20, 0, 20), Line(-70, 10, 0, 10), Line(-35, 0, -35, 10) },
            Texts =
            {
                Fixed("פרויקט", -66, 27.5, 1.6),
                Fixed("גיליון", -66, 17.5, 1.6),
                Fixed("קנה מידה", -29, 7.5, 1.6),
                Fixed("תאריך", -64, 7.5, 1.6),
                Attr("PROJECT", "שם הפרויקט", "", -35, 24, 3.5),
                Attr("SHEET", "שם הגיליון", "", -35, 14, 3.0),
                Attr("SCALE", "קנה מידה", "", -17.5, 4, 2.5),
                Attr("DATE", "תאריך", "", -52.5, 4, 2.5),
            },
        });

        return list;
    }

    /// <summary>Paper elements placed in model space grow with the drawing's scale.</summary>
    public static double InsertScale(Element e, bool paperSpace, int scale) =>
        e.Paper && !paperSpace ? scale / 1000.0 : 1.0;

    public static string LevelText(string typed)
    {
        // Accepts a Unicode minus sign and a comma decimal separator and ignores surrounding
        // spaces; anything that is not a number gives null.
        if (!double.TryParse((typed ?? "").Trim().Replace("−", "-").Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
            return null;
        // Rounds to centimetres and always writes a sign with two decimals: " -1,5" gives "-1.50"
        // and "2" gives "+2.00"; -0.001 rounds to negative zero, which is not below zero, so it
        // gives "+0.00".
        v = Math.Round(v, 2);
        return (v < 0 ? "-" : "+") + Math.Abs(v).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The largest 1/2/5 × 10ⁿ length that fits maxMm on a drawing at this scale.</summary>
    public static double ScaleBarMetres(int scale, double maxMm = 40)
    {
        // E.g. maxMm 40 at scale 250 allows 10 m, at scale 100 allows 4 m.
        double allowed = maxMm * scale / 1000.0; // meters
        double best = 1;
        // Candidates rise from 0.01 as 1, 2, 5 per decade, so the last one that fits is the
        // largest: 4 m allowed gives 2, 10 gives 10. best stays 1 when even 0.01 does not fit.
        for (double d = 0.01; d <= 100_000; d *= 10)
            foreach (int m in new[] { 1, 2, 5 })
                if (m * d <= allowed + 1e-9)
                    best = m * d;
        // Rounding removes the error that repeated multiplication by 10 leaves in d.
        return Math.Round(best, 2);
    }

    /// <summary>"2.5" and "5 מ׳" — numbers LTR, unit last.</summary>
    public static (string Mid, string End) ScaleBarLabels(double metres)
    {
        // At most two decimals with trailing zeros dropped, so 25 gives "12.5" for the middle and
        // "25" for the end.
        string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        return (F(metres / 2), F(metres) + " מ׳");
    }
}
