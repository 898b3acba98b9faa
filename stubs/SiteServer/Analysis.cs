// A plain stand-in of the maker's site for this project: statistics maps and the terrain analyses, computed from the
// data files in data/. Slope and coloured contours only; the other analyses are offered as unavailable. Not the real site.
using System.Text.Json.Nodes;

namespace Elvabex.Stubs;

public static partial class SiteServer
{
    // ---- statistics ----------------------------------------------------------------------------

    static (int, JsonNode) StatsVariables()
    {
        var o = new JsonObject { ["ready"] = true, ["max_side_m"] = D(stats, "max_side_m") };
        foreach (var k in new[] { "variables", "classes" }) o[k] = stats[k].DeepClone();
        foreach (var k in new[] { "methods", "palettes" })
            o[k] = Arr(A(stats, k).Select(x => (JsonNode)new JsonObject { ["id"] = S(x, "id"), ["name_he"] = S(x, "name_he") }));
        return Ok(o);
    }

    static JsonObject AcadLayer(string id, string name, string geom, string stroke, string fill = null, bool fillOnly = false)
    {
        JsonObject St() => fill == null ? new() { ["stroke"] = stroke, ["lw_mm"] = 0.25 }
            : new() { ["stroke"] = stroke, ["lw_mm"] = 0.25, ["fill"] = new JsonObject { ["color"] = fill, ["pattern"] = "SOLID" } };
        return new() { ["id"] = id, ["name"] = name, ["geom"] = geom, ["fill_only"] = fillOnly, ["style"] = new JsonObject { ["light"] = St(), ["dark"] = St() } };
    }

    /// <summary>The statistical areas in the bbox, the polygon or the city, split into classes by the method and
    /// painted in the palette: one fill layer a class and one outline layer.</summary>
    static (int, JsonNode) StatsMap(JsonNode b)
    {
        var id = S(b, "variable");
        var variable = A(stats, "variables").FirstOrDefault(v => S(v, "id") == id);
        if (variable == null) return Fail(400, "המשתנה לא מוכר.");
        var area = AreaOf(b, out _);
        var city = S(b, "city");
        var areas = A(stats, "areas").Where(f => D(f["properties"], id) != null
            && (area != null ? area.Any(r => Meets(ShapeOf(f["geometry"]), r)) : S(f["properties"], "city") == city)).ToList();
        var cl = stats["classes"];
        int n = (int)Math.Clamp(D(b, "classes") ?? D(cl, "default").Value, D(cl, "min").Value, D(cl, "max").Value);
        var palette = A(stats, "palettes").FirstOrDefault(p => S(p, "id") == S(b, "palette")) ?? A(stats, "palettes")[0];
        var values = areas.Select(f => D(f["properties"], id).Value).OrderBy(v => v).ToList();
        // The class limits: equal steps between the lowest and highest value, or the values at equal steps
        // along the sorted list (between two values in proportion); a value is in the class whose limits hold it.
        double Limit(int i)
        {
            if (S(b, "method") == "equal") return values[0] + (values[^1] - values[0]) * i / n;
            double at = (values.Count - 1) * (double)i / n;
            int k = (int)at;
            return k + 1 < values.Count ? values[k] + (at - k) * (values[k + 1] - values[k]) : values[k];
        }
        int ClassOf(double v) => Enumerable.Range(1, n - 1).Count(i => v >= Limit(i));

        var outLayers = new JsonArray();
        var acad = new JsonArray();
        for (int i = 0; i < n; i++)
        {
            var colour = Blend(S(palette, "from"), S(palette, "to"), n == 1 ? 1 : (double)i / (n - 1));
            var mine = areas.Where(f => ClassOf(D(f["properties"], id).Value) == i).ToList();
            var range = values.Count == 0 ? "" : " " + Math.Round(Limit(i), 1) + "–" + Math.Round(Limit(i + 1), 1);
            acad.Add(AcadLayer("stats.c" + (i + 1), S(variable, "name_he") + range, "polygon", colour, colour, true));
            outLayers.Add(new JsonObject
            {
                ["id"] = "stats.c" + (i + 1), ["source"] = "stats",
                ["features"] = Arr(mine.Select(f => { var c = f.DeepClone(); c["fill"] = new JsonObject { ["color"] = colour }; return c; })),
            });
        }
        acad.Add(AcadLayer("stats.outline", "גבולות אזורים סטטיסטיים", "polygon", "#606060"));
        outLayers.Add(new JsonObject { ["id"] = "stats.outline", ["source"] = "stats", ["features"] = Arr(areas.Select(f => f.DeepClone())) });
        var o = new JsonObject
        {
            ["layers"] = outLayers, ["acad_layers"] = acad, ["classes"] = n,
            ["variable"] = new JsonObject { ["id"] = id, ["name_he"] = S(variable, "name_he") },
            ["attribution"] = new JsonArray(S(variable, "source_he") + " " + D(variable, "year")),
        };
        if (areas.Count > 0) o["bbox"] = Nums(BoxOf(areas.SelectMany(f => ShapeOf(f["geometry"]).Points)));
        return Ok(o);
    }

    // ---- terrain -------------------------------------------------------------------------------

    static readonly (string Id, string Name)[] Kinds =
        { ("slope", "שיפוע"), ("sun", "שמש וצל"), ("viewshed", "שדה ראייה"), ("wind", "רוח"), ("temperature", "טמפרטורה"), ("relief", "תבליט") };

    static (int, JsonNode) AnalysisKinds() => Ok(new JsonObject
    {
        ["kinds"] = Arr(Kinds.Select(k => (JsonNode)new JsonObject
        {
            ["id"] = k.Id, ["name_he"] = k.Name, ["available"] = k.Id == "slope",
            ["error"] = k.Id == "slope" ? null : "הניתוח הזה לא זמין בשרת המקומי.",
        })),
        ["max_side_m"] = 2000, ["view_max_radius_m"] = 2000,
        ["slope_presets"] = new JsonArray(
            new JsonObject { ["id"] = "default", ["name_he"] = "5% / 10% / 20%" },
            new JsonObject { ["id"] = "roads", ["name_he"] = "3% / 6% / 9%" }),
        ["targets"] = new JsonArray(),
    });

    static (int, JsonNode) Analyse(JsonNode b)
    {
        var area = AreaOf(b, out _);
        if (area == null) return Fail(400, "לא נבחר אזור לניתוח.");
        var box = BoxOf(area[0]);
        var contours = Features("contours").Where(f => Meets(ShapeOf(f["geometry"]), area[0])).ToList();
        return S(b, "kind") switch
        {
            "topo" => Topo(contours, box),
            "slope" => Slope(contours, box, S(b["params"], "classes")),
            _ => Fail(400, "הניתוח הזה לא זמין בשרת המקומי."),
        };
    }

    /// <summary>The contours coloured from low (green) to high (brown).</summary>
    static (int, JsonNode) Topo(List<JsonObject> contours, double[] box)
    {
        if (contours.Count == 0) return Fail(422, "אין קווי גובה באזור הזה.");
        double lo = contours.Min(f => D(f["properties"], "elev").Value), hi = contours.Max(f => D(f["properties"], "elev").Value);
        foreach (var f in contours)
            f["properties"]["color"] = Blend("#2E7D32", "#8D4E1A", hi == lo ? 0 : (D(f["properties"], "elev").Value - lo) / (hi - lo));
        return Ok(new JsonObject
        {
            ["kind"] = "topo", ["name_he"] = "קווי גובה צבעוניים", ["bbox"] = Nums(box),
            ["layers"] = new JsonArray(new JsonObject { ["id"] = "analysis.topo", ["source"] = "analysis", ["features"] = Arr(contours) }),
            ["acad_layers"] = new JsonArray(AcadLayer("analysis.topo", "קווי גובה צבעוניים", "line", "#8D6E63")),
            ["summary_he"] = $"קווי גובה {lo}–{hi} מ׳.",
        });
    }

    /// <summary>The ground's slope on a 40×40 grid: heights by inverse distance from points along the contours,
    /// the slope from their differences, coloured by the preset's classes; a legend beside the area.</summary>
    static (int, JsonNode) Slope(List<JsonObject> contours, double[] box, string preset)
    {
        var samples = new List<double[]>();
        foreach (var f in contours)
        {
            var path = ShapeOf(f["geometry"]).Outer;
            double z = D(f["properties"], "elev").Value;
            for (int i = 1; i < path.Count; i++)
            {
                double len = Math.Max(1, Math.Sqrt(Math.Pow(path[i][0] - path[i - 1][0], 2) + Math.Pow(path[i][1] - path[i - 1][1], 2)));
                for (double t = 0; t < 1; t += 10 / len)
                    samples.Add(new[] { path[i - 1][0] + (path[i][0] - path[i - 1][0]) * t, path[i - 1][1] + (path[i][1] - path[i - 1][1]) * t, z });
            }
        }
        if (contours.Select(f => D(f["properties"], "elev")).Distinct().Count() < 2) return Fail(422, "אין כאן די קווי גובה לחישוב שיפוע.");

        const int N = 40;
        double cw = (box[2] - box[0]) / N, ch = (box[3] - box[1]) / N;
        double Height(double x, double y)
        {
            double sw = 0, sz = 0;
            foreach (var s in samples)
            {
                double d2 = (s[0] - x) * (s[0] - x) + (s[1] - y) * (s[1] - y);
                if (d2 < 1e-6) return s[2];
                sw += 1 / d2; sz += s[2] / d2;
            }
            return sz / sw;
        }
        var pct = new double[N, N];
        for (int r = 0; r < N; r++)
            for (int c = 0; c < N; c++)
            {
                double x = box[0] + (c + 0.5) * cw, y = box[3] - (r + 0.5) * ch;
                double gx = (Height(x + cw / 2, y) - Height(x - cw / 2, y)) / cw, gy = (Height(x, y + ch / 2) - Height(x, y - ch / 2)) / ch;
                pct[r, c] = Math.Sqrt(gx * gx + gy * gy) * 100;
            }

        double[] limits = preset == "roads" ? new[] { 3.0, 6, 9 } : new[] { 5.0, 10, 20 };
        string[] colours = { "#4CAF50", "#FFEB3B", "#FF9800", "#E53935" };
        int Class(double p) => limits.Count(l => p >= l);
        var png = Png(N, N, (x, y) => Rgb(colours[Class(pct[y, x])]));

        var legend = new JsonArray();
        double side = Math.Max(cw, ch) * 2;
        for (int i = 0; i < colours.Length; i++)
        {
            double x0 = box[2] + side, y0 = box[3] - (i + 1) * side * 1.5;
            string text = i == 0 ? "עד " + limits[0] + "%" : i == limits.Length ? "מעל " + limits[^1] + "%" : limits[i - 1] + "%–" + limits[i] + "%";
            legend.Add(new JsonObject
            {
                ["id"] = "legend-" + i, ["geometry"] = Polygon(BoxRing(new[] { x0, y0, x0 + side, y0 + side })),
                ["fill"] = new JsonObject { ["color"] = colours[i] }, ["label"] = text, ["label_pt"] = Nums(x0 + side * 1.5, y0 + side / 2),
                ["properties"] = new JsonObject { ["class"] = text },
            });
        }
        var all = pct.Cast<double>().ToList();
        return Ok(new JsonObject
        {
            ["kind"] = "slope", ["name_he"] = "שיפוע", ["bbox"] = Nums(box),
            ["layers"] = new JsonArray(new JsonObject { ["id"] = "analysis.slope.legend", ["source"] = "analysis", ["features"] = legend }),
            ["acad_layers"] = new JsonArray(AcadLayer("analysis.slope.legend", "מקרא שיפוע", "polygon", "#606060")),
            ["image"] = new JsonObject { ["png"] = Convert.ToBase64String(png), ["bbox"] = Nums(box), ["layer"] = "ניתוח-שיפוע" },
            ["slope"] = new JsonObject { ["mean_pct"] = Math.Round(all.Average(), 2), ["max_pct"] = Math.Round(all.Max(), 2) },
        });
    }
}
