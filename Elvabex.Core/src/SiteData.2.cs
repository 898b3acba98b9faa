using System.Globalization;

namespace Elvabex.Core;

/// <summary>The ELVABEX client for the site's open data. Every call goes through <see cref="R3.Call"/> and
/// either resolves or names what is wrong - never a silent pass.</summary>
public static class SiteData
{
    /// <summary>The one Hebrew line the whole feature shows the user when an answer is unusual. It never
    /// carries a raw exception, a path, or an address.</summary>
    public const string Unusual = "השרת של ELVABEX לא ענה כרגיל";

    /// <summary>The extraction's transport budget: a request with no answer after this many seconds FAILS.
    /// A fixed ceiling, never a hang.</summary>
    public const int ExtractTimeout = 75;

    public static Catalog? Layers(out string? error)
        => Ask(HttpMethod.Get, "/api/site/data/layers", null, 30, ParseCatalog, out error, needOk: true);

    public static Catalog? Registry(out string? error)
        => Ask(HttpMethod.Get, "/api/site/data/registry", null, 45, ParseRegistry, out error, needOk: true);

    public static Located? Locate(string address, out string? error)
        => Ask(HttpMethod.Post, "/api/site/data/locate", Json.Obj("address", address), 30, ParseLocated, out error);

    public static Located? Locate(int gush, int helka, out string? error)
        => Ask(HttpMethod.Post, "/api/site/data/locate",
            Json.Obj("gush", (double)gush, "helka", (double)helka), 30, ParseLocated, out error);

    public static PlanList? Plans(double[]? point, int gush, int helka, bool approvedOnly, out string? error)
    {
        var body = Json.Obj("approved_only", approvedOnly);
        if (point is not null) body["point"] = Pt(point);
        else { body["gush"] = (double)gush; body["helka"] = (double)helka; }
        return Ask(HttpMethod.Post, "/api/site/data/plans", body, 30, ParsePlans, out error);
    }

    public static Answer? Extract(ExtractRequest r, out string? error, int timeoutSeconds = ExtractTimeout)
        => Ask(HttpMethod.Post, "/api/site/data/extract", Body(r), timeoutSeconds, ParseAnswer, out error, needOk: true);

    /// <summary>The v1 body for one scope. Rounded to a centimetre in the site's own metres - no sub-millimetre
    /// coordinate means anything.</summary>
    public static Dictionary<string, object?> Body(ExtractRequest r)
    {
        var body = Json.Obj("v", 1d, "layers", r.Layers.Cast<object>().ToList());
        if (r.Bbox is not null) body["bbox"] = r.Bbox.Select(R2).Cast<object>().ToList();
        else if (r.Polygon is not null) body["polygon"] = r.Polygon.Select(Pt).Cast<object>().ToList();
        else if (r.PlanNumbers is not null) body["plans"] = Json.Obj("numbers", r.PlanNumbers.Cast<object>().ToList(), "no_fill", new List<object>());
        body["options"] = Json.Obj("approved_only", r.ApprovedOnly);
        if (r.IntervalM > 0) ((Dictionary<string, object?>)body["options"]!)["interval_m"] = (double)r.IntervalM;
        return body;
    }

    static double R2(double v) => Math.Round(v, 2);
    static List<object> Pt(double[] p) => new() { R2(p[0]), R2(p[1]) };

    internal static T? Ask<T>(HttpMethod method, string path, Dictionary<string, object?>? body, int timeout,
                              Func<object?, T?> parse, out string? error, bool needOk = true, HttpContent? content = null,
                              bool soft = false, bool allowGuestData = false) where T : class
    {
        try
        {
            if (!allowGuestData && !R3.SignedIn) { error = R3.SignInFirst; return null; }
            error = R3.Call(method, path, body, timeout, out var status, out var any, content);
            if (error is not null) return null;                       // the surface already resolved what is wrong
            if (soft && status == 404 && Json.Str(any, "error") is null) { Log.Write($"site: {path} not on this site"); return null; }
            if (status != 200 || (needOk && !Json.Bool(any, "ok")))
            {
                error = Json.Str(any, "error") ?? $"{Unusual} (HTTP {status})";
                Log.Write($"site: {path} HTTP {status} {Json.Str(any, "reason")}");
                return null;
            }
            var v = parse(any);
            if (v is null) { error = Unusual; Log.Write($"site: {path} unparsable answer"); }
            return v;
        }
        catch (Exception ex)                                          // the fail-feature discipline: never a pass
        {
            Log.Write($"site: {path} {ex.GetType().Name}: {ex.Message}");
            error = Unusual;
            return null;
        }
    }

    static double D(object? v, string k, double def = 0) => Json.Num(v, k) ?? def;
    static List<object> A(object? v, string k) => Json.Arr(v, k) ?? new List<object>();

    /// <summary>One json coordinate, or null - data the builder cannot use.</summary>
    static double[]? P(object? v) => v is List<object> { Count: >= 2 } l && l[0] is double x && l[1] is double y ? new[] { x, y } : null;
    static List<double[]>? Points(object? v) => v is List<object> l ? l.Select(P).Where(p => p is not null).Select(p => p!).ToList() : null;
    static List<string> Strings(object? v, string k) => A(v, k).OfType<string>().ToList();

    /// <summary>One drawing: the colours and the pattern. The angle defaults to 0 - a solid fill needs none - so no
    /// layer is refused, and nothing is stamped that the json did not carry.</summary>
    internal static Style? ParseStyle(object? v)
    {
        if (v is not Dictionary<string, object?>) return null;
        var f = Json.Get(v, "fill");
        return new Style
        {
            Stroke = Json.Str(v, "stroke"),
            LwMm = D(v, "lw_mm"),
            WidthM = D(v, "width_m"),
            Fill = f as string ?? Json.Str(f, "color"),       // a string is the old shape - a fill given bare
            Transparency = (int)D(f, "transparency"),
            Pattern = Json.Str(f, "pattern") ?? "SOLID",
            PatternAngle = D(f, "angle"),
            Linetype = Json.Str(v, "linetype"),
            Glyph = Json.Str(v, "glyph"),
        };
    }

    /// <summary>Parse catalog v1 into the shared <see cref="Catalog"/>, so the picker, the drawers and the message build
    /// do not fork. null on any shape CAD does not understand: never a part-filled list, and so never a
    /// silent pass.</summary>
    public static Catalog? ParseCatalog(object? v)
    {
        var raw = Json.Arr(v, "sources");
        if (raw is null) return null;
        var cat = new Catalog();
        foreach (var item in raw)
        {
            var s = new Source
            {
                Id = Json.Str(item, "id"),
                Name = Json.Str(item, "name"),
                Status = Json.Str(item, "status") ?? "soon",
                Ready = Json.Bool(item, "ready"),
                Stale = Json.Bool(item, "stale"),
                DataDate = Json.Str(item, "data_date"),
                Note = Json.Str(item, "note"),
                Error = Json.Str(item, "error"),
                Area = Strings(item, "area"),
            };
            if (s.Id is null || s.Name is null) return null;
            foreach (var rawLayer in A(item, "layers"))
            {
                var l = new SubLayer
                {
                    Id = Json.Str(rawLayer, "id"),
                    Name = Json.Str(rawLayer, "name"),
                    Geom = Json.Str(rawLayer, "geom"),
                    Default = Json.Bool(rawLayer, "default"),
                    Labels = Json.Bool(rawLayer, "labels"),
                    MaxSide = D(rawLayer, "max_side_m"),
                    Light = ParseStyle(Json.Get(rawLayer, "style", "light")),
                    Dark = ParseStyle(Json.Get(rawLayer, "style", "dark")),
                };
                if (l.Id is null || l.Name is null || (s.Live && (l.Light is null || l.Dark is null))) return null;
                s.Layers.Add(l);
            }
            foreach (var rawItem in A(item, "items"))
                s.Items.Add(new Item { Id = Json.Str(rawItem, "id"), Name = Json.Str(rawItem, "name"), Status = Json.Str(rawItem, "status") ?? "soon", Note = Json.Str(rawItem, "note") });
            foreach (var rawOption in A(item, "options"))
                s.Options.Add(new Option { Id = Json.Str(rawOption, "id"), Name = Json.Str(rawOption, "name"), Default = Json.Bool(rawOption, "default") });
            s.Intervals = A(item, "intervals").OfType<double>().Select(d => (int)d).Where(i => i > 0).ToList();
            s.IntervalDefault = (int)D(item, "interval_default");                                // 0 when absent: no default to declare
            cat.Sources.Add(s);
        }
        return cat;
    }

    /// <summary>The registry's acad categories into the same model, every one ready in both the view and the polyline area.
    /// null on any layer without an id, a name or both styles.</summary>
    public static Catalog? ParseRegistry(object? v)
    {
        var raw = Json.Arr(Json.Get(v, "acad"), "categories");
        if (raw is null) return null;
        var cat = new Catalog();
        foreach (var item in raw)
        {
            var s = new Source
            {
                Id = Json.Str(item, "id"),
                Name = Json.Str(item, "name"),
                Status = Json.Str(item, "status") ?? "soon",
                Note = Json.Str(item, "note"),
                Ready = true,
                Area = new List<string> { "view", "polyline" },
            };
            if (s.Id is null || s.Name is null) return null;
            foreach (var g in A(item, "groups"))
                foreach (var rawLayer in A(g, "layers"))
                {
                    var l = new SubLayer
                    {
                        Id = Json.Str(rawLayer, "id"),
                        Name = Json.Str(rawLayer, "name"),
                        Geom = Json.Str(rawLayer, "geom"),
                        Group = Json.Str(g, "name"),
                        Labels = Json.Bool(rawLayer, "labels"),
                        MaxSide = D(rawLayer, "max_side_m"),
                        // what this layer has IS what is drawn: the greyed state is the registry's own,
                        // and the reason rides beside it.
                        Available = Json.Bool(rawLayer, "available"),
                        Unavailable = Json.Str(rawLayer, "error"),
                        Origin = Json.Str(rawLayer, "source"),
                        Theme = Json.Str(rawLayer, "theme"),
                        Sub = Json.Str(rawLayer, "sub"),
                        Light = ParseStyle(Json.Get(rawLayer, "style", "light")),
                        Dark = ParseStyle(Json.Get(rawLayer, "style", "dark")),
                    };
                    if (l.Id is null || l.Name is null || l.Light is null || l.Dark is null) return null;
                    s.Layers.Add(l);
                }
            cat.Sources.Add(s);
        }
        return cat;
    }

    /// <summary>One open-data theme as a view of the registry: its own feature sublayers, in their own groups,
    /// under that theme's own title; or - when the registry carries no themes, or the picked layer has none - the category
    /// holding the picked layer, else the fallback category, re-filed under the id. Empty when neither answers.</summary>
    public static Catalog ThemeView(Catalog reg, string id, string fallback, string? layerId = null)
    {
        if (reg is null) return null!;
        var all = reg.Sources.SelectMany(s => s.Layers).ToList();
        var hit = layerId is null ? null : all.FirstOrDefault(l => l.Id == layerId);     // the dropdown's own answer
        if (all.Any(l => l.Theme is not null) && (hit is null || hit.Theme is not null))
        {
            var theme = hit?.Theme ?? id;
            var group = new Source
            {
                Id = id, Name = Themes.FirstOrDefault(t => t.Id == theme).Title ?? theme,
                Status = "live", Ready = true, Area = new List<string> { "view", "polyline" },
            };
            foreach (var l in all.Where(l => l.Theme == theme))
                groupAdd(group, l);
            if (group.Layers.Count == 0) { group.Status = "soon"; group.Note = "בקרוב."; }
            var res = new Catalog(); res.Sources.Add(group);
            return res;
        }
        var src = (hit != null ? reg.Sources.FirstOrDefault(s => s.Layers.Contains(hit)) : null)
                  ?? (fallback is not null ? reg.Find(fallback) : null);
        if (src is null) return new Catalog();
        src.Id = id;                                                // re-filed under the open-data theme id
        var byCategory = new Catalog(); byCategory.Sources.Add(src);
        return byCategory;

        static void groupAdd(Source s, SubLayer l) { l.Group = l.Sub ?? l.Group; s.Layers.Add(l); }
    }

    /// <summary>The themes and their titles, in the catalog's own order.</summary>
    public static readonly (string Id, string Title)[] Themes =
    {
        ("project", "הפרויקט"),
        ("planning", "תכנון"),
        ("cadastre", "קדסטר וגבולות"),
        ("transport", "דרכים ותחבורה"),
        ("infra", "תשתיות"),
        ("nature", "טבע וסביבה"),
        ("public", "מבני ציבור ושירותים"),
        ("topo", "טופוגרפיה"),
        ("background", "רקע ותצלומי אוויר"),
        ("analysis", "ניתוחים"),
    };

    static Located? ParseLocated(object? v)
    {
        var pt = P(Json.Get(v, "point"));
        if (pt is null) return null;
        var bb = Json.Arr(v, "bbox")?.OfType<double>().ToArray();
        return new Located { Point = pt, Bbox = bb is { Length: 4 } ? bb : null, Label = Json.Str(v, "label") };
    }

    static PlanList? ParsePlans(object? v)
    {
        var raw = Json.Arr(v, "plans");
        if (raw is null) return null;
        var plans = raw.Select(p => new Plan
        {
            Number = Json.Str(p, "pl_number"),
            Name = Json.Str(p, "pl_name") ?? "",
            NameAcad = Json.Str(p, "pl_name_acad"),
            Status = Json.Str(p, "status") ?? "",
            Date = Json.Str(p, "date") ?? "",
            Kind = Json.Str(p, "kind") ?? "",
            Url = Json.Str(p, "url"),
            Approved = Json.Bool(p, "approved"),
            EdgeOnly = Json.Bool(p, "edge_only"),
            Huge = Json.Bool(p, "huge"),
            Area = D(p, "area_m2"),
        }).Where(p => p.Number is not null).ToList();
        return new PlanList { Plans = plans, Warnings = Strings(v, "warnings") };
    }

    public static Answer? ParseAnswer(object? v)
    {
        var layers = Json.Arr(v, "layers"); if (layers is null) return null;
        var a = new Answer
        {
            Bbox = Json.Arr(v, "bbox")?.OfType<double>().ToArray(),
            TextHeight = D(v, "text_height", 1),
            Attribution = Strings(v, "attribution"),
            AttributionAcad = Strings(v, "attribution_acad"),
            Warnings = Strings(v, "warnings"),
            WarningsAcad = Strings(v, "warnings_acad"),
        };
        if (a.Bbox is { Length: not 4 }) a.Bbox = null;
        a.Tables = A(v, "tables").Select((Func<object, PullTable?>)ProjectData.ParseTable).Where(x => x is not null).ToList()!;
        foreach (var l in layers)
        {
            var al = new AnswerLayer { Id = Json.Str(l, "id"), Source = Json.Str(l, "source") };
            if (al.Id is null) return null;
            foreach (var f in A(l, "features"))
            {
                var feature = ParseFeature(f);
                if (feature is not null) al.Features.Add(feature);
            }
            a.Layers.Add(al);
        }
        return a;
    }

    /// <summary>A GeoJSON feature to the <see cref="Feature"/> spine: polygon rings, a path or a point; a label only with
    /// its point; the fill colour and stripes; and every scalar property as text. null on a geometry CAD cannot draw.</summary>
    static Feature? ParseFeature(object f)
    {
        var type = Json.Str(f, "geometry", "type");
        var coords = Json.Get(f, "geometry", "coordinates");
        var r = new Feature { Id = Json.Str(f, "id") ?? "" };
        if (type == "Polygon")
        {
            r.Rings = coords is List<object> rs ? rs.Select(Points).Where(ring => ring is not null && ring.Count >= 3).Select(ring => ring!).ToList() : null;
            if (r.Rings is null || r.Rings.Count == 0) return null;
        }
        else if (type == "LineString") { r.Path = Points(coords); if (r.Path is null || r.Path.Count < 2) return null; }
        else if (type == "Point") { r.Point = P(coords); if (r.Point is null) return null; }
        else return null;
        var label = Json.Str(f, "label");
        var labelPt = P(Json.Get(f, "label_pt"));
        if (label is not null && labelPt is not null)
        {
            r.Label = label; r.LabelPt = labelPt;
            // the drawn words and their drawn size: the AutoCAD text where the server knew one, and a
            // per-label scale of the layer's own size.
            r.LabelAcad = Json.Str(f, "label_acad");
            r.LabelAngle = D(f, "label_angle");
            r.LabelScale = Math.Max(0.5, Math.Min(1.0, D(f, "label_scale", 1)));      // between half and the whole of the layer's own size
        }
        else                                                          // a half-pair is no label
        { r.Label = null; r.LabelPt = null; }
        r.FillColor = Json.Str(f, "fill", "color");
        r.Stripes = Json.Arr(Json.Get(f, "fill"), "stripes")?.OfType<string>().ToList() ?? new();
        if (Json.Get(f, "properties") is Dictionary<string, object?> props)
            foreach (var kv in props)
            {
                if (kv.Value == null || kv.Value is List<object> || kv.Value is Dictionary<string, object?>) continue;  // only scalar values become rows
                var text = kv.Value is double dv ? dv.ToString("R", CultureInfo.InvariantCulture) : kv.Value is bool b ? (b ? "true" : "false") : kv.Value.ToString();
                r.Props.Add(new(kv.Key, text!));
            }
        r.Order = (int)D(Json.Get(f, "properties"), "order");             // 0 when absent: the feature keeps its own place
        return r;
    }
}
