using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Elvabex.Core;

/// <summary>
/// Terrain and climate analysis done by the server. Slope, viewshed and relief come back as a picture
/// that the editor places as an image on its own layer. Sun, wind and temperature come back as diagram
/// layers. Two calls: the kinds with their limits, and one run.
/// </summary>
public static class Analysis
{
    public const string SourceId = "analysis";
    public const string DiagramSuffix = ".diagram";
    public const string LegendSuffix = ".legend";
    public const int MaxBuildings = 500;
    public const int MaxRingPoints = 200;

    public static readonly string[] Hidden = ["relief"];

    public static readonly (string Id, string Label)[] Days =
    [
        ("12-21", "21.12 (היום הקצר)"),
        ("06-21", "21.6 (היום הארוך)"),
        ("03-21", "21.3"),
        ("09-21", "21.9"),
    ];

    /// <summary>Whether a layer the answer brought is a diagram.</summary>
    public static bool IsDiagram(string? layerId) => layerId?.EndsWith(DiagramSuffix, StringComparison.Ordinal) == true;
    /// <summary>Whether a layer the answer brought is an analysis legend.</summary>
    public static bool IsLegend(string? layerId) => layerId?.StartsWith("analysis.", StringComparison.Ordinal) == true && layerId.EndsWith(LegendSuffix, StringComparison.Ordinal);

    /// <summary>Fetch what can be analysed and its limits.</summary>
    public static AnalysisCatalog? Kinds(out string? error) =>
        SiteData.Ask(HttpMethod.Get, "/api/site/data/analysis/kinds", null, 30, ParseKinds, out error);

    /// <summary>Run an analysis.</summary>
    public static AnalysisResult? Run(AnalysisRequest r, out string? error) =>
        SiteData.Ask(HttpMethod.Post, "/api/site/data/analysis", Body(r), 75, ParseResult, out error);

    // --- The body ---------------------------------------------------------------------------

    /// <summary>The body posted to the server. Points take the place of a single point, and a bbox
    /// takes the place of a polygon. Coordinates are rounded to 2 dp.</summary>
    public static Dictionary<string, object?> Body(AnalysisRequest r)
    {
        var body = Json.Obj("kind", r.Kind, "theme", r.Theme, "params", r.Params);
        if (r.Points != null) body["points"] = r.Points.Select(p => (object?)Pt(p)).ToList();
        else if (r.Point != null) body["point"] = Pt(r.Point);
        if (r.Bbox != null) body["bbox"] = r.Bbox.Select(v => (object?)Math.Round(v, 2)).ToList();
        else if (r.Polygon != null) body["polygon"] = r.Polygon.Select(p => (object?)Pt(p)).ToList();
        return body;
    }

    private static List<object?> Pt(double[] p) => [Math.Round(p[0], 2), Math.Round(p[1], 2)];

    // --- Parsing ----------------------------------------------------------------------------

    /// <summary>The kinds the server offers and its limits. Null when none is offered.</summary>
    public static AnalysisCatalog? ParseKinds(object v)
    {
        var kinds = Json.Arr(v, "kinds");
        if (kinds == null) return null;
        var catalog = new AnalysisCatalog
        {
            // The grid's limits: the side of the slope and relief raster, and the farthest radius
            // the viewshed may span.
            MaxSide = Json.Num(v, "max_side_m") ?? 2000,
            MaxRadius = Json.Num(v, "view_max_radius_m") ?? 2000,
        };
        foreach (var k in kinds)
        {
            var one = new AnalysisKind
            {
                Id = Json.Str(k, "id"), Name = Json.Str(k, "name_he"),
                Available = Json.Bool(k, "available"), Error = Json.Str(k, "error"),
            };
            if (one.Id != null && one.Name != null) catalog.Kinds.Add(one);
        }
        catalog.SlopePresets = (Json.Arr(v, "slope_presets") ?? [])
            .Select(x => new StatsChoice { Id = Json.Str(x, "id"), Name = Json.Str(x, "name_he") })
            .Where(x => x.Id != null && x.Name != null).ToList();
        catalog.Targets = (Json.Arr(v, "targets") ?? [])
            .Select(x => new StatsChoice { Id = Json.Str(x, "id"), Name = Json.Str(x, "name_he") })
            .Where(x => x.Id != null && x.Name != null).ToList();
        return catalog.Kinds.Count > 0 ? catalog : null;
    }

    /// <summary>The answer of one run: the layered answer, and the picture when there is one. The
    /// picture comes embedded as base64 with its bbox and layer.</summary>
    public static AnalysisResult? ParseResult(object v)
    {
        var (answer, catalog) = Stats.ParseLayered(v, SourceId, "ניתוח");
        if (answer == null) return null;
        var result = new AnalysisResult
        {
            Kind = Json.Str(v, "kind"),
            Name = Json.Str(v, "name_he") ?? "ניתוח",
            Answer = answer,
            Catalog = catalog,
        };

        // A picture must decode and carry a bbox of four numbers, or the whole answer is dropped.
        var base64 = Json.Str(v, "image", "png");
        if (base64 != null)
        {
            try { result.Image = Convert.FromBase64String(base64); } catch (FormatException) { return null; }
            result.ImageBbox = Json.Arr(v, "image", "bbox")?.OfType<double>().ToArray();
            result.ImageLayer = Json.Str(v, "image", "layer") ?? "ניתוח-תבליט";
            if (result.ImageBbox == null || result.ImageBbox.Length != 4) return null;
        }

        result.Summary = Summary(v, result.Kind);
        return result;
    }

    private static string N(object v, int digits, params string[] path) =>
        Json.Num(v, path).GetValueOrDefault().ToString("N" + digits, CultureInfo.InvariantCulture);

    /// <summary>The one-line Hebrew answer for an analysis (what the panel shows).</summary>
    public static string Summary(object v, string? kind)
    {
        switch (kind)
        {
            case "slope": return "שיפוע ממוצע " + N(v, 1, "slope", "mean_pct") + "%, מרבי " + N(v, 0, "slope", "max_pct") + "%.";
            case "sun": return "השמש בגובה " + N(v, 0, "sun", "elevation") + "° ובכיוון " + N(v, 0, "sun", "azimuth") + "° (זריחה " + Json.Str(v, "sun", "sunrise") + ", שקיעה " + Json.Str(v, "sun", "sunset") + "); צללים של " + N(v, 0, "sun", "buildings") + " מבנים.";
            case "viewshed": return N(v, 0, "viewshed", "visible_pct") + "% מהשטח ברדיוס נראה מנקודת המבט.";
            case "wind": return "רוח שולטת מ" + Json.Str(v, "wind", "prevailing_he") + " (" + N(v, 0, "wind", "prevailing_pct") + "%), ממוצע " + N(v, 1, "wind", "mean_ms") + " מ׳/ש׳.";
            case "temperature": return "טמפרטורה חודשית של נקודת הרשת הקרובה (" + N(v, 0, "temperature", "km") + " ק״מ מהאתר).";
            case "relief": return "תבליט: אור מצפון-מערב בזווית 45°.";
        }
        // Any other kind uses the server's own Hebrew summary, or shows nothing.
        return Json.Str(v, "summary_he") ?? "";
    }

    // --- The drawing side (pure; unit-tested) -------------------------------------------------

    /// <summary>The name the geometry lands on: the panel's name and the part, plus a counter while
    /// the name is taken. A taken name may be someone else's drawing and is never chosen.</summary>
    public static string BlockName(string name, Func<string, bool> taken, string part = "דיאגרמה")
    {
        string safe = AcadNames.LayerName("ניתוח-" + name + "-" + part);
        string candidate = safe;
        int n = 2;
        while (taken(candidate)) candidate = safe + "-" + n++;
        return candidate;
    }

    /// <summary>Comma-separated minutes (the sun panel's "15,30,60" → [15,30,60]). Each one is whole,
    /// 1..60 and not repeated, and there are at most five, sorted. Null on anything else.</summary>
    public static List<object?>? Minutes(string? s)
    {
        var parsed = new List<int>();
        foreach (var part in (s ?? "").Split(new[] { ',', ' ', '/', '،' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
                || minutes < 1 || minutes > 60 || parsed.Contains(minutes)) return null;
            parsed.Add(minutes);
        }
        if (parsed.Count is < 1 or > 5) return null;
        parsed.Sort();
        return parsed.Select(m => (object?)m).ToList();
    }

    /// <summary>A building's height from its field: the leading number of metres, above 0 and at most 300.</summary>
    public static double? Height(string? s)
    {
        var m = Regex.Match(s ?? "", @"^\s*(\d+(?:[.,]\d+)?)");
        if (!m.Success) return null;
        double h = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        return h > 0 && h <= 300 ? h : null;
    }

    /// <summary>Whether a point is inside a ring, by the even-odd rule.</summary>
    public static bool Inside(double[] p, IList<double[]> ring)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if (ring[i][1] > p[1] != ring[j][1] > p[1]
                && p[0] < (ring[j][0] - ring[i][0]) * (p[1] - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
                inside = !inside;
        return inside;
    }

    /// <summary>A point inside a building. This is the area centroid when it IS inside (the centroid
    /// of a concave footprint can be outside it). Otherwise it is the middle of the widest span along
    /// a horizontal line through the footprint.</summary>
    public static double[] Centre(IList<double[]> ring)
    {
        double a = 0, cx = 0, cy = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            double w = ring[j][0] * ring[i][1] - ring[i][0] * ring[j][1];
            a += w; cx += (ring[j][0] + ring[i][0]) * w; cy += (ring[j][1] + ring[i][1]) * w;
        }
        if (Math.Abs(a) > 1e-9 && Inside(new[] { cx / (3 * a), cy / (3 * a) }, ring)) return new[] { cx / (3 * a), cy / (3 * a) };
        double y = (ring.Min(p => p[1]) + ring.Max(p => p[1])) / 2;
        var cross = new List<double>();
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var Pi = ring[i]; var Pj = ring[j];
            if ((Pi[1] > y) != (Pj[1] > y)) cross.Add(Pi[0] + (y - Pi[1]) * (Pj[0] - Pi[0]) / (Pj[1] - Pi[1]));
        }
        cross.Sort();
        double best = -1, bestX = ring[0][0];
        for (int k = 0; k + 1 < cross.Count; k += 2) if (cross[k + 1] - cross[k] > best) { best = cross[k + 1] - cross[k]; bestX = (cross[k] + cross[k + 1]) / 2; }
        return best > 0 ? new[] { bestX, y } : [ring[0][0], ring[0][1]];
    }

    /// <summary>A ring cut down to at most <paramref name="max"/> evenly spaced vertices, so the
    /// question stays small.</summary>
    public static List<double[]> Thin(IList<double[]> ring, int max = MaxRingPoints)
    {
        if (ring.Count <= max) return ring.ToList();
        return [.. Enumerable.Range(0, max).Select(k => ring[(int)((long)k * ring.Count / max)])];
    }

    /// <summary>The picked buildings as the server's list (ITM, rounded to 2 dp). Each is a ring of
    /// at most MaxRingPoints vertices with a height. The height is that of the first block standing
    /// inside the ring, else the fallback. <paramref name="fromBlocks"/> counts the heights taken
    /// from blocks.</summary>
    public static List<object?> Buildings(IEnumerable<List<double[]>> rings, IList<(double[] At, double H)> blocks, double fallback, double[] offset, out int fromBlocks)
    {
        var list = new List<object?>();
        fromBlocks = 0;
        foreach (var ring in rings)
        {
            if (ring == null || ring.Count < 3) continue;
            double? bh = blocks.Where(b => Inside(b.At, ring)).Select(b => (double?)b.H).FirstOrDefault();
            if (bh != null) fromBlocks++;
            var pts = Thin(ring).Select(p => { var q = Itm.ToItm(p, offset); return (object?)new List<object?> { Math.Round(q[0], 2), Math.Round(q[1], 2) }; }).ToList();
            list.Add(Json.Obj("ring", pts, "h", Math.Max(0.01, Math.Round(bh ?? fallback, 2))));
        }
        return list;
    }

    /// <summary>Normalises a time to HH:MM ("8:30" → "08:30"). Null on anything else.</summary>
    public static string? Time(string? s)
    {
        var m = Regex.Match(s ?? "", @"^\s*(\d{1,2}):(\d{2})\s*$");
        if (!m.Success) return null;
        int h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), min = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return h <= 23 && min <= 59 ? h.ToString("00", CultureInfo.InvariantCulture) + ":" + min.ToString("00", CultureInfo.InvariantCulture) : null;
    }
}
