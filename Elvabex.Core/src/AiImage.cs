/*
 * Client side of the paid image tools. It holds a fixed descriptor for each tool, request builders
 * that send a plotted PNG as base64 with its drawing-space frame, and parsers that turn the
 * server's JSON into typed results. Every tool call passes through Ask, which wraps the shared
 * SiteData request and swaps the out-of-credit code for a message the user can act on. Geometry
 * helpers choose the square to capture (the centre of a view, a dragged box, or a margin around a
 * polygon), widen it to the plot media's aspect ratio and pick a media size. ImagePath and Save
 * put returned pictures beside the drawing, with a folder of the plugin's own as fallback. The
 * analysis types at the end only carry data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Elvabex.Core
{
    // One cube tool, as this repository carries it. About is the button's
    // tooltip, in Hebrew: the text says what a tool does, and nothing about
    // where a result goes or what it costs.
    public sealed class AiTool
    {
        /// <summary>
        /// Tool(id) matches this field exactly, with ordinal string equality.
        /// </summary>
        public string Id;
        public string Name;
        public string Command;
        public string Layer;
        public string About;
        public string Soon;
    }

    // The answer of /tools/enhance and /tools/restyle: the delivered frame and
    // its own frame in drawing coordinates. The image arrives as bytes, so the
    // caller saves it.
    public sealed class AiImageResult
    {
        public byte[] Bytes;
        public string Mime;                // "image/png" | "image/jpeg"
        /// <summary>
        /// The order is the same as the four-number boxes the helpers below produce and consume.
        /// </summary>
        public double[] Bbox;              // [minX, minY, maxX, maxY]
        public int Cubes;
        public bool Mock;

        /// <summary>
        /// ParseImage already narrows Mime to the two supported types, so any value other than JPEG
        /// maps to ".png".
        /// </summary>
        public string Extension { get { return Mime == "image/jpeg" ? ".jpg" : ".png"; } }
    }

    // The answer of /tools/trace: layered geometry and its catalogue.
    public sealed class AiTraceResult
    {
        public Answer Answer;
        public Catalog Catalog;
        public int Cubes;
        public bool Mock;
    }

    // The answer of /tools/schema: layered geometry, its catalogue, the
    // model's rationale and the list of what was done.
    public sealed class AiSchemaResult
    {
        public Answer Answer;
        public Catalog Catalog;
        public int Cubes;
        public bool Mock;
        public string Rationale;
        public List<string> Done = new List<string>();
    }

    // The chargeable cube tools: their commands, the server calls and where
    // their results are saved.
    public static class AiImage
    {
        // Where a tool's picture comes from.
        public const string SourceNote = "המקור: מה שמוצג בשרטוט בתוך הריבוע (למשל תצ״א שצירפתם). תצ״א מהשרת של ELVABEX — בקרוב.";

        // Shown when the server refuses a charge because the balance is empty.
        public const string NoCubes = "אין מספיק קיובים. אפשר לטעון קיובים בחשבון ELVABEX.";

        // The tools take long, so they are given a long timeout.
        private const int Timeout = 300;

        /// <summary>
        /// Every Command starts with "RTPTF_", the prefix Updates.Count accepts, so running any of
        /// these tools is counted toward the usage report.
        /// </summary>
        public static readonly AiTool[] Tools = new[]
        {
            new AiTool
            {
                Id = "trace", Name = "המרה", Command = "RTPTF_AI_TRACE", Layer = "המרה",
                About = "ריבוע מהשרטוט הופך לשש שכבות גאומטריה (פוליליינים ומילויים), שכבה לכל צבע/חומר."
            },
            new AiTool
            {
                Id = "enhance", Name = "חידוד", Command = "RTPTF_AI_ENHANCE", Layer = "חידוד",
                About = "אותו ריבוע, חד ונקי יותר — כתמונה מעוגנת במקום."
            },
            new AiTool
            {
                Id = "restyle", Name = "עיצוב", Command = "RTPTF_AI_RESTYLE", Layer = "עיצוב",
                About = "השרטוט שבריבוע מעוצב מחדש לפי מה שתכתבו — כתמונה מעל השרטוט."
            },
            new AiTool
            {
                Id = "schema", Name = "סכמה", Command = "RTPTF_AI_SCHEMA", Layer = "סכמה",
                About = "קו מצולע סגור (המגרש) ומשפט אחד הופכים לתוכנית סכמטית: בניינים, דרכים, "
                      + "שבילים ורכיבים בשכבות ELVABEX-סכמה, וטבלת חוקי התכנון לידה."
            },
        };

        public static AiTool Tool(string id)
        {
            // First throws InvalidOperationException for an unknown id, so callers must pass one
            // of the four ids declared above.
            return Tools.First(t => t.Id == id);
        }

        // The models a schema run can use; the first is the default.
        public static readonly (string Id, string Label)[] SchemaModels = new[]
        {
            ("claude-opus-5", "Opus 5 — תכנון מלא (ברירת המחדל)"),
            ("claude-fable-5-1", "Fable 5.1 — החזק ביותר, יקר פי שניים"),
            ("claude-sonnet-5", "Sonnet 5 — מהיר וזול"),
        };

        // Reads a size such as "1920 x 1080 Pixels" out of a media name.
        private static readonly Regex Pixels = new Regex(
            @"(\d+)(?:\.\d+)?[ _]x[ _](\d+)(?:\.\d+)?[ _]Pixels",
            RegexOptions.IgnoreCase);

        // The server's price for one run of each tool, rounded up to whole
        // cubes; null with an error when it could not be read.
        public static Dictionary<string, int> Prices(out string error)
        {
            // Prices use a 30-second limit, unlike the tools' 300, since only a small lookup is
            // expected.
            return Ask(HttpMethod.Get, "/api/elvabex/ai/tools/prices", null, 30,
                v =>
                {
                    // Only entries whose value is a double are kept, each rounded up: 2.1 becomes
                    // 3 and 3.0 stays 3. A reply without a "cubes" object makes the parser return
                    // null.
                    var c = Json.Get(v, "cubes") as Dictionary<string, object>;
                    return c == null ? null
                        : c.Where(kv => kv.Value is double)
                           .ToDictionary(kv => kv.Key,
                                         kv => (int)Math.Ceiling((double)kv.Value));
                }, out error);
        }

        public static Dictionary<string, object> Body(byte[] png, double[] bbox)
        {
            // The PNG travels base64-encoded in the JSON body, and "host" marks the request as
            // coming from the AutoCAD side.
            var body = Json.Obj("image", Convert.ToBase64String(png), "host", "acad");
            // The frame is sent rounded to three decimals.
            body["bbox"] = bbox.Select(x => (object)Math.Round(x, 3)).ToList();
            return body;
        }

        public static AiTraceResult Trace(byte[] png, double[] bbox, out string error)
        {
            return Ask(HttpMethod.Post, "/api/elvabex/ai/tools/trace",
                Body(png, bbox), Timeout, ParseTrace, out error);
        }

        public static AiImageResult Enhance(byte[] png, double[] bbox, string mode,
                                      out string error)
        {
            var body = Body(png, bbox);
            // Any mode other than exactly "upscale", null included, is sent as "sharpen".
            body["mode"] = mode == "upscale" ? "upscale" : "sharpen";
            return Ask(HttpMethod.Post, "/api/elvabex/ai/tools/enhance",
                body, Timeout, ParseImage, out error);
        }

        public static AiImageResult Restyle(byte[] png, double[] bbox, string prompt,
                                      out string error)
        {
            var body = Body(png, bbox);
            // A null prompt is sent as an empty string, and surrounding whitespace is trimmed.
            body["prompt"] = (prompt ?? "").Trim();
            return Ask(HttpMethod.Post, "/api/elvabex/ai/tools/restyle",
                body, Timeout, ParseImage, out error);
        }

        // One request. A tool's missing balance says what to do — that is a
        // product message, not a technical one, so it is replaced here, not
        // by the caller.
        private static T Ask<T>(HttpMethod m, string path,
                                Dictionary<string, object> body, int timeout,
                                Func<object, T> parse, out string error) where T : class
        {
            var v = SiteData.Ask(m, path, body, timeout, parse, out error, true, null);
            // Only this exact error code is replaced. Every other error, and a null one, passes
            // through unchanged.
            if (error == "insufficient-credits")
                error = NoCubes;
            return v;
        }

        // The frame parses only when BOTH fields do: the image and its
        // four-number box.
        public static AiImageResult ParseImage(object v)
        {
            var b64 = Json.Str(v, "image");
            // Entries that are not doubles are dropped before the length test, so a box with any
            // non-numeric entry fails the check for four values.
            var box = Json.Arr(v, "bbox")?.OfType<double>().ToArray();
            if (string.IsNullOrEmpty(b64) || box == null || box.Length != 4)
                return null;
            try
            {
                // Any mime other than JPEG, including a missing one, is recorded as PNG, so
                // Extension always gets one of its two known values.
                var mime = Json.Str(v, "mime") == "image/jpeg" ? "image/jpeg" : "image/png";
                // A missing "cubes_charged" counts as 0 and a fraction is cut off. A malformed
                // base64 string throws FormatException, which is caught below as a null result.
                return new AiImageResult
                {
                    Bytes = Convert.FromBase64String(b64),
                    Mime = mime,
                    Bbox = box,
                    Cubes = (int)(Json.Num(v, "cubes_charged") ?? 0),
                    Mock = Json.Bool(v, "mock"),
                };
            }
            catch (FormatException) { return null; }
        }

        // The body of /tools/schema: the brief, the model, the area as one
        // mark, the filled rules and an optional image.
        public static Dictionary<string, object> SchemaBody(
            System.Collections.Generic.IList<double[]> ring, string brief,
            string model, IDictionary<string, double?> rules,
            byte[] png, bool itm)
        {
            // The brief is trimmed and a null brief is sent as empty, while the model id and the
            // itm flag go as given.
            var body = Json.Obj(
                "request", (brief ?? "").Trim(),
                "model", model,
                "itm", itm,
                "host", "acad");
            // The polygon is sent as a single "area" mark whose vertices are [x, y] pairs rounded
            // to three decimals. Any further components of a point are ignored.
            body["marks"] = new List<object>
            {
                Json.Obj(
                    "kind", "area",
                    "note", "",
                    "coords", ring.Select(p => (object)new List<object>
                    {
                        Math.Round(p[0], 3), Math.Round(p[1], 3)
                    }).ToList()),
            };
            // Only the rules that are actually filled: a blank or a zero is
            // left out, so the model uses its own default instead of a 0%
            // coverage that can be nobody's wish.
            var rulesPart = new Dictionary<string, object>();
            // Null rules count as none. The v > 0 test also drops nulls, negatives and NaN,
            // because NaN > 0 is false.
            foreach (var kv in rules ?? new Dictionary<string, double?>())
                if (kv.Value is double v && v > 0)
                    rulesPart[kv.Key] = v;
            body["rules"] = rulesPart;
            // The image key is left out entirely when there is no picture, rather than being sent
            // empty.
            if (png != null)
                body["image"] = Convert.ToBase64String(png);
            return body;
        }

        public static AiSchemaResult Schema(Dictionary<string, object> body, out string error)
        {
            return Ask(HttpMethod.Post, "/api/elvabex/ai/tools/schema",
                body, Timeout, ParseSchema, out error);
        }

        // Null when the answer holds no layered geometry; the rationale and
        // the list of what was done come along.
        public static AiSchemaResult ParseSchema(object v)
        {
            // Item1 is the layered geometry and Item2 its catalogue. Only a missing geometry makes
            // the whole result null.
            var ac = Stats.ParseLayered(v, "schema", "סכמה");
            var answer = ac.Item1;
            var catalog = ac.Item2;
            if (answer == null) return null;
            return new AiSchemaResult
            {
                Answer = answer,
                Catalog = catalog,
                Cubes = (int)(Json.Num(v, "cubes_charged") ?? 0),
                Mock = Json.Bool(v, "mock"),
                Rationale = Json.Str(v, "rationale") ?? "",
                Done = (Json.Arr(v, "done") ?? new List<object>()).OfType<string>().ToList(),
            };
        }

        // A square around the ring: its wider side plus 30%, at least one
        // unit, centred on the ring's bounds.
        public static double[] RingSquare(System.Collections.Generic.IList<double[]> ring)
        {
            // The ring must be non-empty, since Min and Max throw on an empty sequence.
            var x0 = ring.Min(p => p[0]);
            var y0 = ring.Min(p => p[1]);
            var x1 = ring.Max(p => p[0]);
            var y1 = ring.Max(p => p[1]);
            // For a ring spanning x 0 to 10 and y 0 to 4, the side is 10 × 1.3 = 13 around the
            // centre (5, 2), which gives [-1.5, -4.5, 11.5, 8.5]. A ring of one point still gets a
            // side of 1.
            var side = Math.Max(Math.Max(x1 - x0, y1 - y0) * 1.3, 1.0);
            var cx = (x0 + x1) / 2;
            var cy = (y0 + y1) / 2;
            return new[] { cx - side / 2, cy - side / 2, cx + side / 2, cy + side / 2 };
        }

        // The trace answer as layered geometry, or null.
        public static AiTraceResult ParseTrace(object v)
        {
            var ac = Stats.ParseLayered(v, "trace", "המרה");
            var answer = ac.Item1;
            var catalog = ac.Item2;
            return answer == null ? null : new AiTraceResult
            {
                Answer = answer,
                Catalog = catalog,
                Cubes = (int)(Json.Num(v, "cubes_charged") ?? 0),
                Mock = Json.Bool(v, "mock"),
            };
        }

        // The centre square the button promises when nothing is selected.
        public static double[] CentreSquare(double[] b)
        {
            // The side is the shorter extent, so the square fits inside the box. For [0, 0, 100,
            // 60] the side is 60 around (50, 30), which gives [20, 0, 80, 60].
            var side = Math.Min(b[2] - b[0], b[3] - b[1]);
            var cx = (b[0] + b[2]) / 2;
            var cy = (b[1] + b[3]) / 2;
            return new[] { cx - side / 2, cy - side / 2, cx + side / 2, cy + side / 2 };
        }

        // The square a rubber-band rectangle spans: AutoCAD drags a box between
        // the two corners, and the side is the larger of the dragged
        // dimensions, so the frame does not change shape with the drag
        // direction.
        public static double[] SquareFrom(double[] p, double[] q)
        {
            var dx = q[0] - p[0];
            var dy = q[1] - p[1];
            var side = Math.Max(Math.Abs(dx), Math.Abs(dy));
            // The square is anchored at p and grows toward q on each axis. For p (10, 10) and q
            // (4, 13), dx is -6 and dy is 3, so the side is 6 and the result is [4, 10, 10, 16].
            var x = dx < 0 ? p[0] - side : p[0];
            var y = dy < 0 ? p[1] - side : p[1];
            return new[] { x, y, x + side, y + side };
        }

        // The window around the square with the media's aspect ratio: the
        // square's side becomes the shorter dimension and the other follows
        // the ratio, so the picture is not distorted.
        public static double[] PlotWindow(double[] sq, int mediaW, int mediaH)
        {
            // Only the x extent is read, so the input is expected to be a square.
            var side = sq[2] - sq[0];
            var cx = (sq[0] + sq[2]) / 2;
            var cy = (sq[1] + sq[3]) / 2;
            // The multiplication happens first on the double side, so there is no integer
            // division. For a side of 10 on 1920 × 1080 media, the width is about 17.78 and the
            // height is 10.
            var width = mediaW >= mediaH ? side * mediaW / mediaH : side;
            var height = mediaW >= mediaH ? side : side * mediaH / mediaW;
            return new[] { cx - width / 2, cy - height / 2, cx + width / 2, cy + height / 2 };
        }

        // The largest media no wider than maxWidth; the first name, with no
        // size, when none fits.
        public static (string Path, int W, int H) PickMedia(
            System.Collections.Generic.IEnumerable<string> names, int maxWidth)
        {
            var all = (names ?? Enumerable.Empty<string>()).ToList();
            // The pixel dimensions come from the media name only, and any decimals after the
            // numbers are ignored. Areas are compared as long, so large sizes cannot overflow.
            // Equal areas keep their input order.
            var sizes = all
                .Select(n => new { Path = n, M = Pixels.Match(n) })
                .Where(x => x.M.Success)
                .Select(x => new
                {
                    x.Path,
                    W = int.Parse(x.M.Groups[1].Value, CultureInfo.InvariantCulture),
                    H = int.Parse(x.M.Groups[2].Value, CultureInfo.InvariantCulture),
                })
                .Where(x => x.W <= maxWidth)
                .OrderByDescending(x => (long)x.W * x.H)
                .ToList();
            // With no matching size the first name is returned with zero dimensions. An empty or
            // null list gives a null path.
            return sizes.Count > 0
                ? (sizes[0].Path, sizes[0].W, sizes[0].H)
                : (all.FirstOrDefault(), 0, 0);
        }

        // The price line for a tool button, worded from the server's own
        // price when one is known; a schema run is priced per model turn.
        public static string CostText(System.Collections.Generic.Dictionary<string, int> prices, string key)
        {
            int n;
            // A null dictionary or a missing key shows the not-loaded text. A schema run gets
            // different wording, priced per model turn and charged once at the end.
            if (prices != null && prices.TryGetValue(key, out n))
                return key == "schema"
                    ? "סבב אחד של המודל עולה בערך " + n + " קיובים; משימה היא כמה סבבים, "
                      + "ומחויבת פעם אחת בסוף."
                    : "עולה בערך " + n + " קיובים";
            return "המחיר לא נטען";
        }

        // The line shown when a tool is done: demo, charged or free.
        public static string DoneText(AiTool t, int cubes, bool mock)
        {
            // Demo mode takes precedence over the charge. A charge of zero or less reads as not
            // charged.
            return t.Name + ": הושלם. " + (mock ? "מצב דמו, לא חויב."
                : cubes > 0 ? "חויבו " + cubes + " קיובים." : "לא חויב.");
        }

        // Where a tool's picture goes: NEXT TO the drawing — in the drawing's
        // own folder, under its name. A drawing that is not on disk has no
        // folder to write into, and then it goes to a folder of the plugin's
        // own.
        public static string ImagePath(string dwgPath, string toolId, DateTime now, string ext)
        {
            // The drawing's folder is used only if the path is rooted and the file exists. A
            // relative or unsaved path falls back to TempImages with the base name "drawing".
            var onDisk = !string.IsNullOrEmpty(dwgPath) && Path.IsPathRooted(dwgPath)
                         && File.Exists(dwgPath);
            var dir = onDisk
                      ? Path.GetDirectoryName(dwgPath)
                      : TempImages;
            var name = onDisk
                       ? Path.GetFileNameWithoutExtension(dwgPath) : "drawing";
            // The name is the drawing name, "-ELVABEX-", the tool id and a timestamp to the second,
            // using invariant culture. Two saves of the same tool within one second map to the
            // same path, and the later write replaces the earlier file.
            return Path.Combine(dir,
                name + "-ELVABEX-" + toolId + "-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ext);
        }

        // The plugin's own folder for results of a drawing that has not been
        // saved yet — under LocalApplicationData, the same place as the
        // update check.
        public static string TempImages
        {
            get
            {
                // This is the same parent folder as the default update cache, but it does not
                // follow Updates.StateOverride.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ELVABEX-FREE-AutoCAD", "images");
            }
        }

        // Writes the delivered frame and returns its path, or throws — the
        // caller says the local file could not be written.
        public static string Save(AiImageResult r, string dwgPath, string toolId, DateTime now)
        {
            // Only IO and permission errors trigger the retry. Any other exception, or a failure
            // on the retry itself, reaches the caller.
            var path = ImagePath(dwgPath, toolId, now, r.Extension);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, r.Bytes);
                return path;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The folder is not writable — read only, or a network drive:
                // fall back to the plugin's own folder rather than losing it.
                Log.Write("ai tools: cannot write " + path + ": " + e.Message);
                // A null drawing path forces the plugin's folder and the "drawing" name, while the
                // tool id and time stay the same.
                path = ImagePath(null, toolId, now, r.Extension);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, r.Bytes);
                return path;
            }
        }
    }

    // One kind of analysis, as the catalogue carries it, and whether it is
    // available.
    public sealed class AnalysisKind
    {
        public string Id;
        public string Name;
        public string Error;
        /// <summary>
        /// Error is kept next to Available; nothing in this class links the two.
        /// </summary>
        public bool Available;

        // What the command line's numbered choice lists.
        public override string ToString() { return Name; }
    }

    // What an inspection needs before it can ask: the same lists the site
    // offers, so one and the other ask for the same thing.
    public sealed class AnalysisCatalog
    {
        public List<AnalysisKind> Kinds = new List<AnalysisKind>();
        public List<StatsChoice> SlopePresets = new List<StatsChoice>();
        /// <summary>
        /// MaxSide and MaxRadius both start at 2000 until something sets them.
        /// </summary>
        public double MaxSide = 2000;
        public double MaxRadius = 2000;
        public List<StatsChoice> Targets = new List<StatsChoice>();
    }

    // What one inspection asks. Kind names the action; Params are the values
    // that action takes, under the names the server uses for them.
    public sealed class AnalysisRequest
    {
        public string Kind;
        public double[] Bbox;
        public List<double[]> Polygon;   // line coordinates, when the window was a polygon
        public double[] Point;           // the marked point
        public List<double[]> Points;    // the marked points
        /// <summary>
        /// The theme defaults to "light" when the caller does not set one.
        /// </summary>
        public string Theme = "light";
        public Dictionary<string, object> Params = new Dictionary<string, object>();
    }

    // One inspection's answer: layered geometry with its catalogue, and/or
    // a rendered frame with its box and layer, plus a summary.
    public sealed class AnalysisResult
    {
        public string Kind;
        public string Name;
        public Answer Answer;
        public Catalog Catalog;
        public byte[] Image;
        public double[] ImageBbox;
        public string ImageLayer;
        /// <summary>
        /// Summary starts as an empty string, not null, so it can be printed without a null check.
        /// </summary>
        public string Summary = "";
    }
}
