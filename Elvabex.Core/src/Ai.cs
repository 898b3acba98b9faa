using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Elvabex.Core
{
    /// <summary>
    /// One AI tool offered in the ribbon. The ribbon dropdown lists these; the command
    /// runs the selection.
    /// </summary>
    public sealed class AiTool
    {
        public string Id;          // the /ai/tools/<id> route
        public string Name;        // Hebrew ribbon label
        public string Command;     // AutoCAD command name
        public string Layer;       // the result layer's name
        public string About;       // one line, printed when the mode starts
        public string Soon;         // set only on buttons not built yet
    }

    /// <summary>
    /// The image a tool returned, kept whole: the original bytes are what gets written to disk.
    /// </summary>
    public sealed class AiImageResult
    {
        public byte[] Bytes;       // PNG or JPEG, exactly as returned
        public string Mime;        // "image/png" or "image/jpeg"
        public double[] Bbox;      // the square it belongs to
        public int Cubes;          // the tool's price (0 when not charged)
        public bool Mock;          // true → no model was called, nothing charged (demo mode)
        /// <summary>The file extension the bytes go to disk under (Mime, already defaulted).</summary>
        public string Extension => Mime == "image/jpeg" ? ".jpg" : ".png";
    }

    /// <summary>
    /// The trace tool's answer: layered vectors for the square's interior, with the catalog
    /// they are drawn on, the charge and the demo flag.
    /// </summary>
    public sealed class AiTraceResult
    {
        public Answer Answer;
        public Catalog Catalog;
        public int Cubes;
        public bool Mock;
    }

    /// <summary>The composite schema tool's answer: the composed layers, on catalog colours.</summary>
    public sealed class AiSchemaResult
    {
        public Answer Answer;
        public Catalog Catalog;
        public int Cubes;
        public bool Mock;
        public List<string> Done = new List<string>();   // the server's done lines
        public string Rationale;                          // the planner's short account of the rules it used
    }

    /// <summary>
    /// The AI tools behind the ribbon's dropdown: trace the square's drawing
    /// into layered geometry, sharpen it, re-draw it from a prompt, or compose a schematic plan.
    /// </summary>
    public static class AiImage
    {
        // Where the result came from — carried on every answer.
        public const string SourceNote =
            "המקור: מה שמוצג בשרטוט בתוך הריבוע (למשל תצ״א שצירפתם). תצ״א מהשרת של ELVABEX — בקרוב.";

        // The line shown instead of the server's out-of-credit code.
        public const string NoCubes = "אין מספיק קיובים. אפשר לטעון קיובים בחשבון ELVABEX.";

        private const int Timeout = 300;   // a ribbon tool, not a one-question round trip

        /// <summary>The tool's ribbon entry (label, command, layer, the one line printed when it starts).</summary>
        public static AiTool Tool(string id) => Tools.First(t => t.Id == id);

        // The ribbon dropdown, in order.
        public static readonly AiTool[] Tools = new[]
        {
            new AiTool
            {
                Id = "trace", Name = "המרה", Command = "ELVABEX_AI_TRACE", Layer = "המרה",
                About = "ריבוע מהשרטוט הופך לשש שכבות גאומטריה (פוליליינים ומילויים), שכבה לכל צבע/חומר.",
            },
            new AiTool
            {
                Id = "enhance", Name = "חידוד", Command = "ELVABEX_AI_ENHANCE", Layer = "חידוד",
                About = "אותו ריבוע, חד ונקי יותר — כתמונה מעוגנת במקום.",
            },
            new AiTool
            {
                Id = "restyle", Name = "עיצוב", Command = "ELVABEX_AI_RESTYLE", Layer = "עיצוב",
                About = "השרטוט שבריבוע מעוצב מחדש לפי מה שתכתבו — כתמונה מעל השרטוט.",
            },
            new AiTool
            {
                Id = "schema", Name = "סכמה", Command = "ELVABEX_AI_SCHEMA", Layer = "סכמה",
                About = "קו מצולע סגור (המגרש) ומשפט אחד הופכים לתוכנית סכמטית: בניינים, דרכים, שבילים ורכיבים בשכבות ELVABEX-סכמה, וטבלת חוקי התכנון לידה.",
            },
        };

        // The models the schema tool can think with: the id sent, and its Hebrew label.
        public static readonly (string id, string label)[] SchemaModels = new[]
        {
            ("claude-opus-5", "Opus 5 — תכנון מלא (ברירת המחדל)"),
            ("claude-fable-5-1", "Fable 5.1 — החזק ביותר, יקר פי שניים"),
            ("claude-sonnet-5", "Sonnet 5 — מהיר וזול"),
        };

        /// <summary>The tools' prices per /ai/tools/prices ("cubes" map, whole cubes rounded up);
        /// null on failure with Hebrew in <paramref name="error"/>.</summary>
        public static Dictionary<string, int> Prices(out string error) =>
            Ask<Dictionary<string, int>>(HttpMethod.Get, "/api/elvabex/ai/tools/prices", null, 30, v =>
            {
                var cubes = Json.Get(v, "cubes") as Dictionary<string, object>;
                if (cubes == null) return null;
                return cubes.Where(kv => kv.Value is double)
                    .ToDictionary(kv => kv.Key, kv => (int)Math.Ceiling((double)kv.Value));
            }, out error);

        /// <summary>The request body common to every tool: the round's PNG (base64), its
        /// square, and the host.</summary>
        public static Dictionary<string, object> Body(byte[] png, double[] bbox)
        {
            var body = Json.Obj("image", Convert.ToBase64String(png), "host", "acad");
            body["bbox"] = bbox.Select(x => (object)Math.Round(x, 3)).ToList();
            return body;
        }

        /// <summary>trace: the square's drawing became layered geometry. Null on
        /// failure with Hebrew in <paramref name="error"/>.</summary>
        public static AiTraceResult Trace(byte[] png, double[] bbox, out string error) =>
            Ask(HttpMethod.Post, "/api/elvabex/ai/tools/trace", Body(png, bbox), Timeout, ParseTrace, out error);

        /// <summary>enhance: the square's drawing, sharpened (mode: sharpen | upscale).
        /// Null on failure with Hebrew in <paramref name="error"/>.</summary>
        public static AiImageResult Enhance(byte[] png, double[] bbox, string mode, out string error)
        {
            var body = Body(png, bbox);
            body["mode"] = mode == "upscale" ? "upscale" : "sharpen";
            return Ask(HttpMethod.Post, "/api/elvabex/ai/tools/enhance", body, Timeout, ParseImage, out error);
        }

        /// <summary>restyle: the square's drawing re-imagined from <paramref name="prompt"/>.
        /// Null on failure with Hebrew in <paramref name="error"/>.</summary>
        public static AiImageResult Restyle(byte[] png, double[] bbox, string prompt, out string error)
        {
            var body = Body(png, bbox);
            body["prompt"] = (prompt ?? "").Trim();
            return Ask(HttpMethod.Post, "/api/elvabex/ai/tools/restyle", body, Timeout, ParseImage, out error);
        }

        /// <summary>
        /// One tool round-trip; the server's out-of-credit code becomes the Hebrew line.
        /// </summary>
        private static T Ask<T>(HttpMethod m, string path, Dictionary<string, object> body,
            int timeout, Func<object, T> parse, out string error) where T : class
        {
            var result = SiteData.Ask(m, path, body, timeout, parse, out error);
            if (error == "insufficient-credits") error = NoCubes;
            return result;
        }

        /// <summary>
        /// A tool's answer: bytes (base64) + bbox (4 numbers) + mime (png | jpeg), plus the
        /// charge and the demo flag; null when the bytes or the bbox are missing or corrupt.
        /// </summary>
        public static AiImageResult ParseImage(object v)
        {
            string b64 = Json.Str(v, "image");
            List<object> bbox = Json.Arr(v, "bbox");
            double[] b = bbox == null ? null : bbox.OfType<double>().ToArray();
            if (string.IsNullOrEmpty(b64) || b == null || b.Length != 4) return null;
            try
            {
                string mime = Json.Str(v, "mime") == "image/jpeg" ? "image/jpeg" : "image/png";
                return new AiImageResult
                {
                    Bytes = Convert.FromBase64String(b64), Mime = mime, Bbox = b,
                    Cubes = (int)(Json.Num(v, "cubes_charged") ?? 0), Mock = Json.Bool(v, "mock"),
                };
            }
            catch (FormatException) { return null; }   // a corrupt answer, not a reason to throw
        }

        /// <summary>
        /// The schema tool's request body: the Hebrew brief, the model to think with, ITM
        /// coordinates, the outline as an area mark, the rules that were set (positive values
        /// only), and the optional image.
        /// </summary>
        public static Dictionary<string, object> SchemaBody(
            IList<double[]> ring, string brief,
            string model, IDictionary<string, double?> rules, byte[] png, bool itm)
        {
            var body = Json.Obj("request", (brief ?? "").Trim(), "model", model,
                "itm", itm, "host", "acad");
            body["marks"] = new List<object> { Json.Obj("kind", "area", "note", "",
                "coords", ring.Select(p => (object)new List<object> { Math.Round(p[0], 3), Math.Round(p[1], 3) }).ToList()) };
            // Only the rules given a positive value are sent.
            var set = new Dictionary<string, object>();
            foreach (var kv in rules ?? new Dictionary<string, double?>())
                if (kv.Value is double d && d > 0) set[kv.Key] = d;
            body["rules"] = set;
            if (png != null) body["image"] = Convert.ToBase64String(png);
            return body;
        }

        /// <summary>schema: the outline and its brief became a composed schematic plan.</summary>
        public static AiSchemaResult Schema(Dictionary<string, object> body, out string error) =>
            Ask(HttpMethod.Post, "/api/elvabex/ai/tools/schema", body, Timeout, ParseSchema, out error);

        /// <summary>The server's composed answer, the rules it used, its charge and the demo flag.</summary>
        public static AiSchemaResult ParseSchema(object v)
        {
            var (answer, catalog) = Stats.ParseLayered(v, "schema", "סכמה");
            if (answer == null) return null;
            return new AiSchemaResult
            {
                Answer = answer, Catalog = catalog,
                Cubes = (int)(Json.Num(v, "cubes_charged") ?? 0), Mock = Json.Bool(v, "mock"),
                Rationale = Json.Str(v, "rationale") ?? "",
                Done = ((Json.Arr(v, "done") ?? new List<object>()).OfType<string>()).ToList(),
            };
        }

        /// <summary>The square around <paramref name="ring"/>: same centre, side = 1.3 × the
        /// longer extent (at least 1).</summary>
        public static double[] RingSquare(IList<double[]> ring)
        {
            double minX = ring.Min(p => p[0]), minY = ring.Min(p => p[1]);
            double maxX = ring.Max(p => p[0]), maxY = ring.Max(p => p[1]);
            double s = Math.Max(Math.Max(maxX - minX, maxY - minY) * 1.3, 1), cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            return new[] { cx - s / 2, cy - s / 2, cx + s / 2, cy + s / 2 };
        }

        /// <summary>trace: the server's vectors (layered) and its charge; null when missing.</summary>
        public static AiTraceResult ParseTrace(object v)
        {
            var (answer, catalog) = Stats.ParseLayered(v, "trace", "המרה");
            if (answer == null) return null;
            return new AiTraceResult { Answer = answer, Catalog = catalog,
                Cubes = (int)(Json.Num(v, "cubes_charged") ?? 0), Mock = Json.Bool(v, "mock") };
        }

        /// <summary>The square inside <paramref name="b"/> (same centre, side = the shorter one).</summary>
        public static double[] CentreSquare(double[] b)
        {
            double s = Math.Min(b[2] - b[0], b[3] - b[1]), cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
            return new[] { cx - s / 2, cy - s / 2, cx + s / 2, cy + s / 2 };
        }

        /// <summary>The square dragged out from corner <paramref name="p"/> towards
        /// <paramref name="q"/>, its side the longer of the two offsets.</summary>
        public static double[] SquareFrom(double[] p, double[] q)
        {
            double dx = q[0] - p[0], dy = q[1] - p[1];
            double s = Math.Max(Math.Abs(dx), Math.Abs(dy));
            double x = dx < 0 ? p[0] - s : p[0], y = dy < 0 ? p[1] - s : p[1];
            return new[] { x, y, x + s, y + s };
        }

        /// <summary>
        /// The window the rendered media covers around the centre of <paramref name="sq"/>:
        /// the shorter media side spans the square's side, the longer one keeps the aspect.
        /// </summary>
        public static double[] PlotWindow(double[] sq, int mediaW, int mediaH)
        {
            double side = sq[2] - sq[0], cx = (sq[0] + sq[2]) / 2, cy = (sq[1] + sq[3]) / 2;
            double w = mediaW >= mediaH ? side * mediaW / mediaH : side;
            double h = mediaW >= mediaH ? side : side * mediaH / mediaW;
            return new[] { cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2 };
        }

        /// <summary>
        /// The biggest picture whose width is under the ceiling (by pixel count); if none
        /// qualifies, the first name with no size.
        /// </summary>
        public static (string name, int w, int h) PickMedia(IEnumerable<string> names, int maxWidth)
        {
            var all = new List<string>(names ?? Enumerable.Empty<string>());
            // Only names that carry <w>_x_<h>_Pixels.
            var ok = all.Select(n => (name: n, m: Pixels.Match(n)))
                .Where(x => x.m.Success)
                .Select(x => (x.name, w: int.Parse(x.m.Groups[1].Value, CultureInfo.InvariantCulture),
                              h: int.Parse(x.m.Groups[2].Value, CultureInfo.InvariantCulture)))
                .Where(x => x.w <= maxWidth)
                .OrderByDescending(x => (long)x.w * x.h)
                .ToList();
            return ok.Count > 0 ? ok[0] : (all.FirstOrDefault(), 0, 0);
        }

        /// <summary>The Hebrew price line for a tool (whole cubes rounded up, from tools/prices).</summary>
        public static string CostText(Dictionary<string, int> prices, string key)
        {
            // The schema tool is priced per model round and billed once at the end.
            if (prices != null && prices.TryGetValue(key, out int c))
                return key == "schema"
                    ? $"סבב אחד של המודל עולה בערך {c} קיובים; משימה היא כמה סבבים, ומחויבת פעם אחת בסוף."
                    : $"עולה בערך {c} קיובים";
            return "המחיר לא נטען";
        }

        /// <summary>The Hebrew line a completed tool round ends with: demo, charged, or not charged.</summary>
        public static string DoneText(AiTool t, int cubes, bool mock)
            => $"{t.Name}: הושלם. " +
               (mock ? "מצב דמו, לא חויב." : cubes > 0 ? $"חויבו {cubes} קיובים." : "לא חויב.");

        /// <summary>Where the file goes: next to the drawing, '&lt;name&gt;-ELVABEX-&lt;tool&gt;-&lt;stamp&gt;&lt;ext&gt;' (ext = the bytes' own).</summary>
        public static string ImagePath(string dwgPath, string toolId, DateTime now, string ext)
        {
            bool onDisk = !string.IsNullOrEmpty(dwgPath) && Path.IsPathRooted(dwgPath) && File.Exists(dwgPath);
            string dir = onDisk ? Path.GetDirectoryName(dwgPath) : TempImages;
            string stem = onDisk ? Path.GetFileNameWithoutExtension(dwgPath) : "drawing";
            return Path.Combine(dir, $"{stem}-ELVABEX-{toolId}-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}{ext}");
        }

        /// <summary>Where results go when the drawing has no on-disk path: under
        /// %LOCALAPPDATA%\ELVABEX-AutoCAD\images.</summary>
        public static string TempImages => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ELVABEX-AutoCAD", "images");

        /// <summary>Writes the image beside the drawing, or under <see cref="TempImages"/> when
        /// that write is refused. Returns the path actually written.</summary>
        public static string Save(AiImageResult r, string dwgPath, string toolId, DateTime now)
        {
            string path = ImagePath(dwgPath, toolId, now, r.Extension);
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, r.Bytes); return path; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Write($"ai tools: cannot write {path}: {e.Message}");
                path = ImagePath(null, toolId, now, r.Extension);   // the fallback only
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, r.Bytes);
                return path;
            }
        }

        // e.g. "1024_x_686_Pixels" in a media name.
        private static readonly Regex Pixels = new Regex(
            @"(\d+)(?:\.\d+)?[ _]x[ _](\d+)(?:\.\d+)?[ _]Pixels", RegexOptions.IgnoreCase);
    }
}
