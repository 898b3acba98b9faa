// A plain stand-in of the maker's site for this project: the open-data paths (/api/site/data/*) answered from the
// data files in data/: the catalog, the registry, locate, plans, extract, search and plan cards. Not the real site.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Elvabex.Stubs;

public static partial class SiteServer
{
    static JsonNode layers, plans, stats, projects;
    static readonly Dictionary<string, JsonArray> Files = new();        // layer id → its features
    static readonly string[] FeatureFiles = { "parcels", "buildings", "roads", "contours", "addresses" };

    static void LoadData()
    {
        layers = Load("layers"); plans = Load("plans"); stats = Load("statistics"); projects = Load("projects");
        foreach (var f in FeatureFiles) Files[f] = A(Load(f), "features");
        Outputs.Clear(); Tasks.Clear();
    }

    static (int, JsonNode) DataRoute(Req r, string p, string email)
    {
        var b = r.Body;
        switch (p)
        {
            case "layers": return Ok(layers.DeepClone().AsObject());
            case "registry": return Ok(new JsonObject { ["acad"] = new JsonObject { ["categories"] = Registry() } });
            case "locate": return Locate(b);
            case "plans": return PlansAt(b);
            case "extract": return Extract(b);
            case "search": return Find(S(b, "q"), email);
            case "plan": return PlanCard(r.Query["number"]);
            case "plan/docs": return PlanDocs(r.Query["number"]);
            case "stats/variables": return StatsVariables();
            case "stats": return StatsMap(b);
            case "analysis/kinds": return AnalysisKinds();
            case "analysis": return Analyse(b);
        }
        return NoRoute(r.Path);
    }

    // ---- the catalog ---------------------------------------------------------------------------

    static IEnumerable<(JsonNode Source, JsonNode Layer)> CatalogLayers() =>
        A(layers, "sources").SelectMany(s => A(s, "layers").Select(l => (s, l)));

    static JsonNode LayerOf(string id) => CatalogLayers().FirstOrDefault(x => S(x.Layer, "id") == id).Layer;
    static string SourceOf(string id) => S(CatalogLayers().FirstOrDefault(x => S(x.Layer, "id") == id).Source, "id");

    /// <summary>The same layers by the registry's categories and groups (each layer names both).</summary>
    static JsonArray Registry()
    {
        var cats = new JsonArray();
        foreach (var (src, l) in CatalogLayers())
        {
            var name = S(l, "category");
            var cat = cats.FirstOrDefault(c => S(c, "id") == name);
            if (cat == null) cats.Add(cat = new JsonObject { ["id"] = name, ["name"] = name, ["status"] = "live", ["groups"] = new JsonArray() });
            var groups = A(cat, "groups");
            var group = groups.FirstOrDefault(g => S(g, "name") == S(l, "group"));
            if (group == null) groups.Add(group = new JsonObject { ["name"] = S(l, "group"), ["layers"] = new JsonArray() });
            A(group, "layers").Add(new JsonObject
            {
                ["id"] = S(l, "id"), ["name"] = S(l, "name"), ["geom"] = S(l, "geom"), ["labels"] = B(l, "labels"),
                ["max_side_m"] = D(l, "max_side_m"), ["available"] = true, ["source"] = S(src, "id"),
                ["theme"] = S(l, "theme"), ["style"] = l["style"].DeepClone(),
            });
        }
        return cats;
    }

    // ---- features ------------------------------------------------------------------------------

    /// <summary>A layer's features, fresh copies, with their labels where the layer has them.</summary>
    static List<JsonObject> Features(string layer)
    {
        var list = new List<JsonObject>();
        if (layer is "plan_blue" or "plan_zones")
            foreach (var p in A(plans, "plans"))
            {
                string number = S(p, "pl_number");
                bool approved = B(p, "approved");
                if (layer == "plan_blue")
                    list.Add(new JsonObject
                    {
                        ["id"] = number,
                        ["geometry"] = new JsonObject { ["type"] = "Polygon", ["coordinates"] = p["limits"].DeepClone() },
                        ["properties"] = new JsonObject { ["pl_number"] = number, ["pl_name"] = S(p, "pl_name"), ["status"] = S(p, "status"), ["approved"] = approved },
                    });
                else
                    foreach (var z in A(p, "zones"))
                    {
                        var f = z.DeepClone().AsObject();
                        f["properties"]["pl_number"] = number;
                        f["properties"]["approved"] = approved;
                        f["fill"] = new JsonObject { ["color"] = S(z["properties"], "color") };
                        list.Add(f);
                    }
            }
        else if (Files.TryGetValue(layer, out var fs)) list.AddRange(fs.Select(f => f.DeepClone().AsObject()));
        foreach (var f in list) Label(layer, f);
        return list;
    }

    static void Label(string layer, JsonObject f)
    {
        var pr = f["properties"];
        string label = layer switch
        {
            "parcels" => Text(D(pr, "helka")),
            "plan_blue" => S(pr, "pl_number"),
            "plan_zones" => S(pr, "zone"),
            "roads" => S(pr, "name"),
            "contours" => Text(D(pr, "elev")),
            "addresses" => S(pr, "street") + " " + Text(D(pr, "number")),
            _ => null,
        };
        if (label == null) return;
        var s = ShapeOf(f["geometry"]);
        var at = s.Type == "Polygon" ? Centre(s.Outer) : s.Outer[s.Outer.Count / 2];
        f["label"] = label;
        f["label_pt"] = Nums(at[0], at[1]);
    }

    static string Text(double? v) => v?.ToString(CultureInfo.InvariantCulture);

    static List<double[]> Close(List<double[]> ring) =>
        ring[0][0] == ring[^1][0] && ring[0][1] == ring[^1][1] ? ring : ring.Append(ring[0]).ToList();

    /// <summary>The asked area as rings: the bbox, the polygon, or the limits of the numbered plans; null when
    /// none was asked.</summary>
    static List<List<double[]>> AreaOf(JsonNode b, out List<string> numbers)
    {
        numbers = A(b?["plans"], "numbers")?.Select(n => (string)n).ToList();
        if (A(b, "bbox") is { Count: 4 } bb) return new() { BoxRing(bb.Select(x => (double)x).ToArray()) };
        if (A(b, "polygon") is { Count: >= 3 } pg) return new() { Close(Pts(pg)) };
        var nums = numbers;
        if (nums != null) return A(plans, "plans").Where(p => nums.Contains(S(p, "pl_number"))).Select(p => Pts(p["limits"][0])).ToList();
        return null;
    }

    /// <summary>Each asked layer's features that meet the area, approved plans only when asked, contours at the
    /// asked interval.</summary>
    static (int, JsonNode) Extract(JsonNode b)
    {
        var area = AreaOf(b, out var numbers);
        if (area == null) return Fail(400, "לא נבחר אזור לייבוא.");
        if (area.Count == 0) return Fail(404, "התוכניות שנבחרו לא נמצאו.");
        var answer = Answer(A(b, "layers").Select(x => (string)x), area, B(b["options"], "approved_only"),
            D(b["options"], "interval_m") ?? 0, numbers);
        return Ok(answer);
    }

    static JsonObject Answer(IEnumerable<string> ids, List<List<double[]>> area, bool approvedOnly, double interval, List<string> numbers = null)
    {
        var outLayers = new JsonArray();
        var warnings = new JsonArray();
        foreach (var id in ids)
        {
            var source = SourceOf(id);
            if (source == null) { warnings.Add("השכבה " + id + " לא מוכרת."); continue; }
            var plan = id.StartsWith("plan_");
            var kept = Features(id).Where(f =>
                area.Any(ring => Meets(ShapeOf(f["geometry"]), ring))
                && (!plan || !approvedOnly || B(f["properties"], "approved"))
                && (!plan || numbers == null || numbers.Contains(S(f["properties"], "pl_number")))
                && (id != "contours" || interval <= 0 || D(f["properties"], "elev") % interval == 0));
            outLayers.Add(new JsonObject { ["id"] = id, ["source"] = source, ["features"] = Arr(kept) });
        }
        var box = BoxOf(area.SelectMany(r => r));
        return new JsonObject
        {
            ["layers"] = outLayers, ["bbox"] = Nums(box),
            ["text_height"] = Math.Max(0.5, Math.Round(Math.Max(box[2] - box[0], box[3] - box[1]) / 300, 1)),
            ["attribution"] = new JsonArray("נתוני דוגמה של שרת ELVABEX המקומי"),
            ["attribution_acad"] = new JsonArray("נתוני דוגמה של שרת ELVABEX המקומי"),
            ["warnings"] = warnings, ["warnings_acad"] = warnings.DeepClone(), ["tables"] = new JsonArray(),
        };
    }

    // ---- places and plans ----------------------------------------------------------------------

    static IEnumerable<string> Words(string text) =>
        Regex.Split((text ?? "").ToLowerInvariant(), @"[\s,.\-־/]+").Where(w => w.Length > 0);

    static JsonNode Parcel(JsonNode b) => Files["parcels"].FirstOrDefault(f =>
        D(f["properties"], "gush") == D(b, "gush") && D(f["properties"], "helka") == D(b, "helka"));

    /// <summary>The first address holding every word asked, or the parcel by its gush and helka.</summary>
    static (int, JsonNode) Locate(JsonNode b)
    {
        if (S(b, "address") is string text)
        {
            var asked = Words(text).ToList();
            if (asked.Count == 0) return Fail(400, "כתבו כתובת.");
            foreach (var f in Files["addresses"])
            {
                var pr = f["properties"];
                var label = S(pr, "street") + " " + Text(D(pr, "number")) + ", " + S(pr, "city");
                if (!asked.All(Words(label).Contains)) continue;
                var p = Pt(f["geometry"]["coordinates"]);
                return Ok(new JsonObject { ["point"] = Nums(p), ["bbox"] = Nums(p[0] - 50, p[1] - 50, p[0] + 50, p[1] + 50), ["label"] = label });
            }
            return Fail(404, "הכתובת לא נמצאה.");
        }
        var parcel = Parcel(b);
        if (parcel == null) return Fail(404, "הגוש והחלקה לא נמצאו.");
        var ring = ShapeOf(parcel["geometry"]).Outer;
        return Ok(new JsonObject
        {
            ["point"] = Nums(Centre(ring)), ["bbox"] = Nums(BoxOf(ring)),
            ["label"] = "גוש " + Text(D(b, "gush")) + " חלקה " + Text(D(b, "helka")),
        });
    }

    /// <summary>The plans whose limits hold the point, or meet the parcel (edge_only when its centre lies
    /// outside them).</summary>
    static (int, JsonNode) PlansAt(JsonNode b)
    {
        List<double[]> parcel = null;
        double[] point = A(b, "point") is { } pt ? Pt(pt) : null;
        if (point == null)
        {
            var f = Parcel(b);
            if (f == null) return Fail(404, "הגוש והחלקה לא נמצאו.");
            parcel = ShapeOf(f["geometry"]).Outer;
            point = Centre(parcel);
        }
        var list = new JsonArray();
        foreach (var p in A(plans, "plans"))
        {
            var limits = Pts(p["limits"][0]);
            bool holds = Inside(point, limits);
            if (!holds && (parcel == null || !Meets(new Shape { Type = "Polygon", Parts = { parcel } }, limits))) continue;
            if (B(b, "approved_only") && !B(p, "approved")) continue;
            list.Add(new JsonObject
            {
                ["pl_number"] = S(p, "pl_number"), ["pl_name"] = S(p, "pl_name"), ["status"] = S(p, "status"),
                ["date"] = S(p, "date"), ["kind"] = S(p, "kind"), ["url"] = S(p, "url"), ["approved"] = B(p, "approved"),
                ["edge_only"] = !holds, ["huge"] = B(p, "huge"), ["area_m2"] = AreaOf(limits),
            });
        }
        return Ok(new JsonObject { ["plans"] = list, ["warnings"] = new JsonArray() });
    }

    static JsonNode PlanBy(string number) => A(plans, "plans").FirstOrDefault(p => S(p, "pl_number") == number);

    static (int, JsonNode) PlanCard(string number)
    {
        var p = PlanBy(number);
        if (p == null) return Fail(404, "התוכנית לא נמצאה.");
        return Ok(new JsonObject
        {
            ["plan"] = new JsonObject
            {
                ["number"] = number, ["name"] = S(p, "pl_name"), ["status"] = S(p, "status"), ["approved"] = B(p, "approved"),
                ["approval_date"] = B(p, "approved") ? S(p, "date") : null, ["deposit_date"] = S(p, "deposit_date"),
                ["updated"] = S(p, "updated"), ["kind"] = S(p, "kind"), ["scope"] = S(p, "scope"), ["url"] = S(p, "url"),
                ["source"] = S(p, "source"), ["area_m2"] = AreaOf(Pts(p["limits"][0])),
            },
        });
    }

    static (int, JsonNode) PlanDocs(string number)
    {
        var p = PlanBy(number);
        if (p == null) return Fail(404, "התוכנית לא נמצאה.");
        return Ok(new JsonObject
        {
            ["docs"] = new JsonObject
            {
                ["state"] = "ready", ["takanon"] = S(p, "url") + "/takanon.pdf", ["mamag"] = null,
                ["tasrit"] = new JsonArray(S(p, "url") + "/tasrit.pdf"), ["note"] = "לתוכנית הזאת אין קבצי ממ״ג.",
            },
        });
    }

    // ---- search --------------------------------------------------------------------------------

    /// <summary>Plans, sources, statistics and (signed in) projects holding every word asked.</summary>
    static (int, JsonNode) Find(string q, string email)
    {
        var asked = Words(q).ToList();
        if (asked.Count == 0) return Fail(400, "כתבו מה לחפש.");
        var hits = new JsonArray();
        void Hit(string text, string kind, string id, string title, string subtitle, string category = null, string scope = null, string url = null)
        {
            if (!asked.All(w => text.ToLowerInvariant().Contains(w))) return;
            hits.Add(new JsonObject
            {
                ["kind"] = kind, ["id"] = id, ["title_he"] = title, ["subtitle_he"] = subtitle, ["category"] = category,
                ["scope"] = scope, ["url"] = url, ["score"] = 1.0,
            });
        }
        foreach (var p in A(plans, "plans"))
            Hit(S(p, "pl_number") + " " + S(p, "pl_name"), "plan", S(p, "pl_number"), S(p, "pl_name"), "תוכנית · " + S(p, "pl_number"),
                "תכנון", S(p, "scope"), S(p, "url"));
        foreach (var s in A(layers, "sources").Where(s => S(s, "status") == "live"))
            Hit(S(s, "name") + " " + string.Join(" ", A(s, "layers").Select(l => S(l, "name"))), "source", S(s, "id"), S(s, "name"), "שכבות SITE");
        foreach (var v in A(stats, "variables"))
            Hit(S(v, "name_he") + " " + S(v, "note_he"), "stats", S(v, "id"), S(v, "name_he"), "סטטיסטיקה · " + S(v, "unit_he"));
        if (email != null)
            foreach (var p in A(projects, "projects").Where(p => B(p, "isMine")))
                Hit(S(p, "name") + " " + S(p["place"], "city"), "project", S(p, "id"), S(p, "name"), S(p["place"], "city") ?? "פרויקט");
        return Ok(new JsonObject { ["results"] = hits, ["warnings"] = new JsonArray() });
    }
}
