/*
 * Wraps the site's data endpoints and a subprocess launcher. Each SiteData endpoint call goes
 * through Ask, which sends via R3.Call, checks the HTTP status and the ok flag, and hands the
 * decoded JSON to a parser. The parsers rebuild catalogs, locations, plan lists or extracted
 * layers, and return null when a required field is malformed, so Ask reports the Unusual message.
 * Body builds the JSON that Extract sends. Spawn finds a program on PATH or in known install
 * folders, builds a command line that survives CreateProcess or cmd quoting, and runs it with
 * redirected output, killing the process tree on timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace Elvabex.Core
{
    /// <summary>Layers, plans and locations read live from the site.</summary>
    public static class SiteData
    {
        /// <summary>What the user sees when the site does not answer as expected.</summary>
        public const string Unusual = "השרת של ELVABEX לא ענה כרגיל";

        /// <summary>Seconds to wait for an extraction.</summary>
        public const int ExtractTimeout = 75;

        public static Catalog Layers(out string error)
        {
            // Reads the live-layer catalog with a 30-second timeout; ParseCatalog rejects the
            // whole answer if any source or layer lacks its id or name.
            var t = Ask<Catalog>(HttpMethod.Get, "/api/site/data/layers", null, 30, ParseCatalog, out error);
            // Ask returns a non-null result only with a null error, and this check keeps that
            // pairing for callers.
            return error == null ? t : null;
        }
        public static Catalog Registry(out string error)
        {
            // The registry has a different JSON shape, under acad.categories, so ParseRegistry
            // reads it, and it gets 45 seconds instead of 30.
            var t = Ask<Catalog>(HttpMethod.Get, "/api/site/data/registry", null, 45, ParseRegistry, out error);
            return error == null ? t : null;
        }

        public static Located Locate(string address, out string error)
        {
            // Looks up a free-text address; ParseLocated needs a point of two numbers, otherwise
            // the call reports the Unusual message.
            return Ask<Located>(HttpMethod.Post, "/api/site/data/locate",
                Json.Obj("address", address), 30, ParseLocated, out error);
        }

        public static Located Locate(int gush, int helka, out string error)
        {
            // Same endpoint keyed by parcel; gush and helka are sent as JSON numbers, hence the
            // casts to double.
            return Ask<Located>(HttpMethod.Post, "/api/site/data/locate",
                Json.Obj("gush", (double)gush, "helka", (double)helka), 30, ParseLocated, out error);
        }

        public static PlanList Plans(double[] point, int gush, int helka, bool approvedOnly, out string error)
        {
            // A point takes precedence over the parcel: when point is non-null, gush and helka are
            // not sent at all.
            var body = Json.Obj("approved_only", approvedOnly);
            // Pt rounds the point to two decimals, e.g. {1234.567, 89.004} is sent as [1234.57,
            // 89.0].
            if (point != null) body["point"] = Pt(point);
            else { body["gush"] = (double)gush; body["helka"] = (double)helka; }
            return Ask<PlanList>(HttpMethod.Post, "/api/site/data/plans", body, 30, ParsePlans, out error);
        }

        /// <summary>
        /// The timeout defaults to ExtractTimeout, 75 seconds, longer than the 30 used for lookups,
        /// and callers may pass their own.
        /// </summary>
        public static Answer Extract(ExtractRequest r, out string error, int timeoutSeconds = ExtractTimeout)
        {
            return Ask<Answer>(HttpMethod.Post, "/api/site/data/extract", Body(r),
                timeoutSeconds, ParseAnswer, out error);
        }

        public static Dictionary<string, object> Body(ExtractRequest r)
        {
            // Starts the request with version 1 and the layer ids; an area key and the options
            // object are added below.
            var body = Json.Obj("v", 1.0, "layers",
                r.Layers.Cast<object>().ToList());
            // Only one area is sent, chosen in this order: Bbox, else Polygon, else PlanNumbers;
            // if all three are null, no area key is written. Plan numbers go with an empty no_fill
            // list.
            if (r.Bbox != null)
                body["bbox"] = r.Bbox.Select(R2).Cast<object>().ToList();
            else if (r.Polygon != null)
                body["polygon"] = r.Polygon.Select(Pt).Cast<object>().ToList();
            else if (r.PlanNumbers != null)
                body["plans"] = Json.Obj("numbers", r.PlanNumbers.Cast<object>().ToList(),
                    "no_fill", new List<object>());
            // approved_only is always sent, whichever area was chosen.
            body["options"] = Json.Obj("approved_only", r.ApprovedOnly);
            // interval_m is added only for a positive IntervalM, so zero or a negative value
            // leaves it out; the cast is needed because options is stored as object.
            if (r.IntervalM > 0) ((Dictionary<string, object>)body["options"])["interval_m"] = (double)r.IntervalM;
            return body;
        }

        /// <summary>
        /// Math.Round's default rounds midpoints to even, so 0.125 becomes 0.12.
        /// </summary>
        private static double R2(double v) => Math.Round(v, 2);

        /// <summary>
        /// Expects at least two entries and keeps only the first two, so a third value such as a
        /// height is not sent.
        /// </summary>
        private static List<object> Pt(double[] p) => new List<object> { R2(p[0]), R2(p[1]) };

        /// <summary>One request to the site. Any failure becomes an error and a null result.</summary>
        internal static T Ask<T>(HttpMethod method, string path, Dictionary<string, object> body, int timeout,
            Func<object, T> parse, out string error, bool needOk = true, HttpContent content = null) where T : class
        {
            // Every path out sets error, which stays null only when the transport, status, ok flag
            // and parse all succeed.
            try
            {
                // A non-null error from R3.Call is passed straight to the caller.
                error = R3.Call(method, path, body, timeout, out var status, out var json, content);
                if (error != null) return null;
                // && binds tighter than ||: any non-200 status fails, and a 200 also fails when
                // needOk is set and Json.Bool reads ok as false.
                if (status != 200 || needOk && !Json.Bool(json, "ok"))
                {
                    // The server's own error text is preferred; otherwise the user sees the
                    // Unusual message with the status, e.g. "(HTTP 500)". The reason field goes
                    // only to the log.
                    error = Json.Str(json, "error") ?? Unusual + " (HTTP " + status + ")";
                    Log.Write("site: " + path + " HTTP " + status + " " + Json.Str(json, "reason"));
                    return null;
                }
                // A parser returns null for a malformed answer; that null is still returned, but
                // with the Unusual message as the error.
                var result = parse(json);
                if (result == null)
                {
                    error = Unusual;
                    Log.Write("site: " + path + " unparsable answer");
                }
                return result;
            }
            catch (Exception e)
            {
                // Any exception, including one thrown by the parser, is logged with its type name
                // and reaches the user only as the Unusual message.
                Log.Write("site: " + path + " " + e.GetType().Name + ": " + e.Message);
                error = Unusual;
                return null;
            }
        }

        /// <summary>
        /// Reads a number and falls back to def, which is 0 unless given, when Json.Num gives null.
        /// </summary>
        private static double Got(object v, string k, double def = 0) => Json.Num(v, k) ?? def;
        /// <summary>Empty list when the key is absent.</summary>
        private static List<object> A(object v, string k) => Json.Arr(v, k) ?? new List<object>();

        /// <summary>`[x, y]`, or null when malformed.</summary>
        private static double[] Point(object o)
        {
            var a = o as List<object>;
            // Both coordinates must already be doubles; any non-double entry makes the point null,
            // and entries past the second are ignored.
            return a != null && a.Count >= 2 && a[0] is double x && a[1] is double y ? new[] { x, y } : null;
        }

        private static List<double[]> Points(object o)
        {
            var a = o as List<object>;
            // Gives null when o is not a list, but drops malformed points one by one, so a list
            // with no valid points gives an empty list.
            return o is List<object> ? a.Select(Point).Where(p => p != null).ToList() : null;
        }

        /// <summary>
        /// Non-string entries are dropped.
        /// </summary>
        private static List<string> Strings(object v, string k) => A(v, k).OfType<string>().ToList();

        internal static Style ParseStyle(object v)
        {
            // Anything but a JSON object gives null, which the catalog parsers treat as a missing
            // style.
            if (!(v is Dictionary<string, object>)) return null;
            // fill may be a bare colour string or an object carrying color, transparency, pattern
            // and angle. Pattern falls back to SOLID when Json.Str gives null, and transparency is
            // truncated to int, e.g. 37.9 gives 37.
            var fill = Json.Get(v, "fill");
            return new Style
            {
                Stroke = Json.Str(v, "stroke"),
                LwMm = Got(v, "lw_mm"),
                Fill = fill as string ?? Json.Str(fill, "color"),
                Transparency = (int)Got(fill, "transparency"),
                Pattern = Json.Str(fill, "pattern") ?? "SOLID",
                PatternAngle = Got(fill, "angle"),
                Linetype = Json.Str(v, "linetype"),
                Glyph = Json.Str(v, "glyph"),
            };
        }

        public static Catalog ParseCatalog(object v)
        {
            // Without a sources array the whole answer counts as unparsable.
            var sources = Json.Arr(v, "sources");
            if (sources == null) return null;
            var catalog = new Catalog();
            foreach (var s in sources)
            {
                // Status falls back to "soon" when Json.Str gives null, and Area keeps only the
                // string entries.
                var source = new Source
                {
                    Id = Json.Str(s, "id"),
                    Name = Json.Str(s, "name"),
                    Status = Json.Str(s, "status") ?? "soon",
                    Ready = Json.Bool(s, "ready"),
                    Stale = Json.Bool(s, "stale"),
                    DataDate = Json.Str(s, "data_date"),
                    Note = Json.Str(s, "note"),
                    Error = Json.Str(s, "error"),
                    Area = Strings(s, "area"),
                };
                // A source missing its id or name rejects the whole catalog, not just that source.
                if (source.Id == null || source.Name == null) return null;
                foreach (var l in A(s, "layers"))
                {
                    var layer = new SubLayer
                    {
                        Id = Json.Str(l, "id"),
                        Name = Json.Str(l, "name"),
                        Geom = Json.Str(l, "geom"),
                        Default = Json.Bool(l, "default"),
                        Labels = Json.Bool(l, "labels"),
                        MaxSide = Got(l, "max_side_m"),
                        Light = ParseStyle(Json.Get(l, "style", "light")),
                        Dark = ParseStyle(Json.Get(l, "style", "dark")),
                    };
                    // Every layer needs an id and a name; when the source's Live is true, it also
                    // needs both a light and a dark style, otherwise the whole catalog is
                    // rejected.
                    if (layer.Id == null || layer.Name == null || source.Live && (layer.Light == null || layer.Dark == null))
                        return null;
                    source.Layers.Add(layer);
                }
                // Items and options are taken as given, with no check for a missing id or name.
                foreach (var i in A(s, "items"))
                    source.Items.Add(new Item
                    {
                        Id = Json.Str(i, "id"),
                        Name = Json.Str(i, "name"),
                        Status = Json.Str(i, "status") ?? "soon",
                        Note = Json.Str(i, "note"),
                    });
                foreach (var o in A(s, "options"))
                    source.Options.Add(new Option
                    {
                        Id = Json.Str(o, "id"),
                        Name = Json.Str(o, "name"),
                        Default = Json.Bool(o, "default"),
                    });
                // Keeps only numeric entries, truncates them to int and drops non-positive ones,
                // e.g. [5, 2.5, 0, -1, "x"] gives [5, 2].
                source.Intervals = A(s, "intervals").OfType<double>().Select(d => (int)d).Where(i => i > 0).ToList();
                // A missing interval_default becomes 0.
                source.IntervalDefault = (int)Got(s, "interval_default");
                catalog.Sources.Add(source);
            }
            return catalog;
        }

        public static Catalog ParseRegistry(object v)
        {
            // Each category becomes a Source marked Ready with area modes view and polyline. Its
            // groups are flattened into one layer list, and each layer keeps its group's name.
            var categories = Json.Arr(Json.Get(v, "acad"), "categories");
            if (categories == null) return null;
            var catalog = new Catalog();
            foreach (var c in categories)
            {
                var source = new Source
                {
                    Id = Json.Str(c, "id"),
                    Name = Json.Str(c, "name"),
                    Status = Json.Str(c, "status") ?? "soon",
                    Note = Json.Str(c, "note"),
                    Ready = true,
                    Area = new List<string> { "view", "polyline" },
                };
                if (source.Id == null || source.Name == null) return null;
                foreach (var g in A(c, "groups"))
                    foreach (var l in A(g, "layers"))
                    {
                        var layer = new SubLayer
                        {
                            Id = Json.Str(l, "id"),
                            Name = Json.Str(l, "name"),
                            Geom = Json.Str(l, "geom"),
                            Group = Json.Str(g, "name"),
                            Labels = Json.Bool(l, "labels"),
                            MaxSide = Got(l, "max_side_m"),
                            Available = Json.Bool(l, "available"),
                            Unavailable = Json.Str(l, "error"),
                            Light = ParseStyle(Json.Get(l, "style", "light")),
                            Dark = ParseStyle(Json.Get(l, "style", "dark")),
                        };
                        // Unlike ParseCatalog, every registry layer must have both styles whatever
                        // Live says; one bad layer rejects the whole registry.
                        if (layer.Id == null || layer.Name == null || layer.Light == null || layer.Dark == null)
                            return null;
                        source.Layers.Add(layer);
                    }
                catalog.Sources.Add(source);
            }
            return catalog;
        }

        private static Located ParseLocated(object o)
        {
            // The point is required. bbox is optional and kept only when exactly four numeric
            // entries remain, so [1,2,3] and [1,2,"x",4] both give a null Bbox.
            var p = Point(Json.Get(o, "point"));
            if (p == null) return null;
            var bbox = Json.Arr(o, "bbox");
            var b = bbox == null ? null : bbox.OfType<double>().ToArray();
            return new Located
            {
                Point = p,
                Bbox = b != null && b.Length == 4 ? b : null,
                Label = Json.Str(o, "label"),
            };
        }

        private static PlanList ParsePlans(object o)
        {
            var list = Json.Arr(o, "plans");
            // Plans without pl_number are dropped. The text fields fall back to empty strings so
            // display code need not test them, while NameAcad and Url may stay null.
            if (list == null) return null;
            return new PlanList
            {
                Plans = list.Select(p => new Plan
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
                    Area = Got(p, "area_m2"),
                }).Where(p => p.Number != null).ToList(),
                Warnings = A(o, "warnings").OfType<string>().ToList(),
            };
        }

        public static Answer ParseAnswer(object v)
        {
            var layers = Json.Arr(v, "layers");
            // A missing layers array, or any layer without an id, rejects the whole answer; a
            // malformed feature is only skipped.
            if (layers == null) return null;
            var bbox = Json.Arr(v, "bbox");
            // text_height falls back to 1, not 0.
            var answer = new Answer
            {
                Bbox = bbox == null ? null : bbox.OfType<double>().ToArray(),
                TextHeight = Got(v, "text_height", 1),
                Attribution = Strings(v, "attribution"),
                AttributionAcad = Strings(v, "attribution_acad"),
                Warnings = Strings(v, "warnings"),
                WarningsAcad = Strings(v, "warnings_acad"),
            };
            // A bbox survives only with exactly four numbers left after non-numeric entries are
            // dropped.
            if (answer.Bbox != null && answer.Bbox.Length != 4) answer.Bbox = null;
            // Tables that ProjectData.ParseTable returns as null are dropped.
            answer.Tables = A(v, "tables").Select(ProjectData.ParseTable).Where(t => t != null).ToList();
            foreach (var l in layers)
            {
                var layer = new AnswerLayer
                {
                    Id = Json.Str(l, "id"),
                    Source = Json.Str(l, "source"),
                };
                if (layer.Id == null) return null;
                foreach (var f in A(l, "features"))
                {
                    var feature = ParseFeature(f);
                    if (feature != null) layer.Features.Add(feature);
                }
                answer.Layers.Add(layer);
            }
            return answer;
        }

        private static Feature ParseFeature(object f)
        {
            var type = Json.Str(f, "geometry", "type");
            var coords = Json.Get(f, "geometry", "coordinates");
            var feature = new Feature { Id = Json.Str(f, "id") ?? "" };
            // Only Polygon, LineString and Point geometries are kept; any other type, including
            // the Multi types, returns null and the caller skips the feature.
            if (type == "Polygon")
            {
                // Rings that are not lists or have fewer than three valid points are dropped, and
                // a polygon left with no ring is rejected.
                feature.Rings = coords is List<object> rings
                    ? rings.Select(Points).Where(r => r != null && r.Count >= 3).ToList()
                    : null;
                if (feature.Rings == null || feature.Rings.Count == 0) return null;
            }
            else if (type == "LineString")
            {
                feature.Path = Points(coords);
                // A line needs at least two valid points.
                if (feature.Path == null || feature.Path.Count < 2) return null;
            }
            else if (type == "Point")
            {
                feature.Point = Point(coords);
                if (feature.Point == null) return null;
            }
            else return null;

            feature.Label = Json.Str(f, "label");
            feature.LabelPt = Point(Json.Get(f, "label_pt"));
            // A label is kept only together with its anchor point. If either is missing, both are
            // cleared, so drawing code can test Label alone.
            if (feature.Label != null && feature.LabelPt != null)
            {
                feature.LabelAcad = Json.Str(f, "label_acad");
                feature.LabelAngle = Got(f, "label_angle");
                // Scale falls back to 1 and is clamped to the range 0.5 to 1, e.g. 0.2 gives 0.5
                // and 3 gives 1.
                feature.LabelScale = Math.Max(0.5, Math.Min(1, Got(f, "label_scale", 1)));
            }
            else
            {
                feature.Label = null;
                feature.LabelPt = null;
            }
            feature.FillColor = Json.Str(f, "fill", "color");
            // Stripes keeps only the string entries of fill.stripes.
            feature.Stripes = A(Json.Get(f, "fill"), "stripes").OfType<string>().ToList();
            if (Json.Get(f, "properties") is Dictionary<string, object> props)
            {
                foreach (var kv in props)
                {
                    // Nulls, nested arrays and nested objects are skipped, so only scalar
                    // properties become text pairs.
                    if (kv.Value == null || kv.Value is List<object> || kv.Value is Dictionary<string, object>) continue;
                    // Numbers use the round-trip R format with the invariant culture, so 2.5
                    // becomes "2.5" even where the machine uses a decimal comma; booleans become
                    // lowercase true or false.
                    var text = kv.Value is double d ? d.ToString("R", CultureInfo.InvariantCulture)
                        : kv.Value is bool b ? (b ? "true" : "false")
                        : kv.Value.ToString();
                    feature.Props.Add(new KeyValuePair<string, string>(kv.Key, text));
                }
            }
            // order is read from properties, truncated to int, and falls back to 0.
            feature.Order = (int)Got(Json.Get(f, "properties"), "order");
            return feature;
        }
    }
}
