namespace Elvabex.Core;

/// <summary>
/// The statistics layer (`stats` source): ask the site to paint an attribute /
/// area / city value as a choropleth. The client asks for the variable
/// catalog, then for one map per request, and only reads what comes back.
/// </summary>
public static class Stats
{
    public const string SourceId = "stats";

    // ---- variables: what can be asked for (one GET) --------------------------

    public static StatsCatalog? Variables(out string? error)
    {
        var v = SiteData.Ask<StatsCatalog?>(HttpMethod.Get, "/api/site/data/stats/variables",
            null, 30, ParseCatalog, out error);
        return v;
    }

    // ---- a map ---------------------------------------------------------------

    public static StatsMap? Map(StatsRequest r, out string? error)
    {
        var v = SiteData.Ask<StatsMap?>(HttpMethod.Post, "/api/site/data/stats",
            Body(r), 75, ParseMap, out error);
        return v;
    }

    /// <summary>What to ask: a value set, over a rectangle, a polygon or a
    /// city.</summary>
    public static Dictionary<string, object?> Body(StatsRequest r)
    {
        var b = Json.Obj("variable", r.Variable, "classes", (double)r.Classes,
            "method", r.Method, "palette", r.Palette, "theme", r.Theme);
        if (r.Bbox != null)
        {
            b["bbox"] = r.Bbox.Select(v => (object)Math.Round(v, 2)).ToList<object?>();
        }
        else if (r.Polygon != null)
        {
            b["polygon"] = r.Polygon.Select(p => (object)new List<object?>
            {
                Math.Round(p[0], 2), Math.Round(p[1], 2)
            }).ToList<object?>();
        }
        else
        {
            b["city"] = r.City;
        }
        return b;
    }

    public static StatsCatalog? ParseCatalog(object? v)
    {
        var arr = Json.Arr(v, "variables");
        if (arr == null)
        {
            return null;              // no catalog, no map
        }
        var c = new StatsCatalog
        {
            Ready = Json.Bool(v, "ready"),
            Error = Json.Str(v, "error"),
            MaxSide = Json.Num(v, "max_side_m") ?? 0
        };
        foreach (var x in arr)
        {
            var item = new StatsVariable
            {
                Id = Json.Str(x, "id"),
                Set = Json.Str(x, "set"),
                Name = Json.Str(x, "name_he"),
                Unit = Json.Str(x, "unit_he") ?? "",
                Source = Json.Str(x, "source_he") ?? "",
                Note = Json.Str(x, "note_he"),
                Year = (int)(Json.Num(x, "year") ?? 0)
            };
            if (item.Id != null && item.Name != null)
            {
                c.Variables.Add(item);
            }
        }

        c.Methods = Choices(v, "methods");
        c.Palettes = Choices(v, "palettes");
        var cl = Json.Get(v, "classes");
        c.Min = (int)(Json.Num(cl, "min") ?? 3);
        c.Max = (int)(Json.Num(cl, "max") ?? 9);
        c.Default = (int)(Json.Num(cl, "default") ?? 5);
        return c.Variables.Count > 0 && c.Methods.Count > 0 && c.Palettes.Count > 0
            ? c : null;
    }

    /// <summary>A {id, name_he} list, or the empty list — a missing list is a
    /// catalog this build cannot offer, not one it may invent.</summary>
    private static List<StatsChoice> Choices(object? v, string key)
    {
        return (Json.Arr(v, key) ?? new())
            .Select(x => new StatsChoice { Id = Json.Str(x, "id"),
                Name = Json.Str(x, "name_he") })
            .Where(x => x.Id != null && x.Name != null).ToList();
    }

    public static StatsMap? ParseMap(object? v)
    {
        var (answer, catalog) = ParseLayered(v, SourceId, "מפה סטטיסטית");
        if (answer == null)
        {
            return null;
        }
        return new StatsMap
        {
            Answer = answer,
            Catalog = catalog!,
            Classes = (int)(Json.Num(v, "classes") ?? 0),
            Variable = Json.Str(v, "variable", "id")
        };
    }

    /// <summary>The shared envelope parse: an `answer` plus an `acad_layers`
    /// description. Null for anything out of contract — a map unprintable as
    /// asked fails the whole answer rather than printing a part of it.</summary>
    internal static (Answer? answer, Catalog? catalog) ParseLayered(
        object? v, string sourceId, string sourceName)
    {
        var answer = SiteData.ParseAnswer(v);
        var layers = Json.Arr(v, "acad_layers");
        if (answer == null || layers == null)
        {
            return (null, null);
        }
        var src = new Source { Id = sourceId, Name = sourceName, Status = "live", Ready = true };
        foreach (var d in layers)
        {
            var sub = new SubLayer
            {
                Id = Json.Str(d, "id"),
                Name = Json.Str(d, "name"),
                Geom = Json.Str(d, "geom"),
                FillOnly = Json.Bool(d, "fill_only"),
                Light = SiteData.ParseStyle(Json.Get(d, "style", "light")),
                Dark = SiteData.ParseStyle(Json.Get(d, "style", "dark"))
            };
            if (sub.Id == null || sub.Name == null || sub.Light == null || sub.Dark == null)
            {
                return (null, null);
            }
            src.Layers.Add(sub);
        }
        // every layer in the answer must be one the description carried — a
        // map built on a layer this client does not know could not be named
        if (answer.Layers.Any(x => src.Layers.All(s => s.Id != x.Id)))
        {
            return (null, null);
        }
        var catalog = new Catalog();
        catalog.Sources.Add(src);
        return (answer, catalog);
    }

    /// <summary>How many primitives a map's answer promises, per geometry:
    /// fill-only parts as polygons, outline parts as polylines (one per ring),
    /// the rest as filled points.</summary>
    public static (int Polygons, int Polylines, int Points) Expected(StatsMap m)
    {
        int poly = 0, line = 0, point = 0;
        foreach (var layer in m.Answer.Layers)
        {
            var meta = m.Catalog.Layer(layer.Id);
            if (meta.FillOnly)
            {
                poly += layer.Features.Count(f => f.Rings != null);
            }
            else if (layer.Id.EndsWith(".outline"))
            {
                line += layer.Features.Where(f => f.Rings != null).Sum(f => f.Rings!.Count);
            }
            else
            {
                point += layer.Features.Count(f => f.Rings != null && f.FillColor != null);
            }
        }
        return (poly, line, point);
    }
}
