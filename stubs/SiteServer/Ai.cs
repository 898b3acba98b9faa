// A plain stand-in of the maker's site for this project: the AI tools and the assistant (/api/elvabex/ai/*). No model
// is called: unpaid, the charged calls are refused with 402 as the site refuses an account without cubes; paid (tests
// only), each answer is a plain one computed from the request and marked mock. Not the real site.
using System.Text.Json.Nodes;

namespace Elvabex.Stubs;

public static partial class SiteServer
{
    static readonly Dictionary<string, string> Tasks = new();          // task id → its prompt
    static readonly JsonObject Prices = new() { ["trace"] = 5, ["sharpen"] = 3, ["upscale"] = 6, ["restyle"] = 4, ["schema"] = 8 };

    static (int, JsonNode) NoCubes(JsonObject extra = null)
    {
        var o = extra ?? new JsonObject();
        o["ok"] = false;
        o["error"] = "insufficient-credits";
        return (402, o);
    }

    static (int, JsonNode) AiRoute(Req r, string p)
    {
        var b = r.Body;
        if (p == "tools/prices") return Ok(new JsonObject { ["cubes"] = Prices.DeepClone() });
        if (p.StartsWith("tools/"))
        {
            if (!Paid) return NoCubes();
            return p switch
            {
                "tools/enhance" or "tools/restyle" => Picture(b),
                "tools/trace" => Trace(b),
                "tools/schema" => Schema(b),
                _ => NoRoute(r.Path),
            };
        }
        if (p == "task")
        {
            if (!Paid) return NoCubes(new JsonObject { ["state"] = "failed" });
            var id = "t" + (Tasks.Count + 1);
            Tasks[id] = S(b, "prompt") ?? "";
            return Ok(new JsonObject
            {
                ["task_id"] = id, ["state"] = "tool_calls", ["text"] = "כותב את הבקשה כטקסט בשרטוט.",
                ["continued"] = S(b, "previous") is string prev && Tasks.ContainsKey(prev), ["mock"] = true,
                ["calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = id + "-1", ["name"] = "create_text",
                    ["input"] = new JsonObject { ["position"] = Nums(0, 0), ["text"] = Tasks[id], ["height"] = 2.5 },
                }),
            });
        }
        var step = p.Split('/');
        if (step.Length == 3 && step[0] == "task" && step[2] == "step")
        {
            var id = Uri.UnescapeDataString(step[1]);
            if (!Tasks.ContainsKey(id)) return Fail(404, "המשימה לא נמצאה.");
            var o = new JsonObject { ["task_id"] = id, ["cubes_charged"] = 0, ["mock"] = true };
            if (B(b, "stop")) o["state"] = "stopped";
            else
            {
                o["state"] = "done";
                o["text"] = "בוצע: " + string.Join(", ", (A(b, "results") ?? new JsonArray()).Select(x => S(x, "content")));
            }
            return Ok(o);
        }
        return NoRoute(r.Path);
    }

    static double[] Square(JsonNode b) => A(b, "bbox") is { Count: 4 } bb ? bb.Select(x => (double)x).ToArray() : null;

    /// <summary>enhance and restyle: the square's own picture back, in its place.</summary>
    static (int, JsonNode) Picture(JsonNode b)
    {
        var box = Square(b);
        if (S(b, "image") is not string image || box == null) return Fail(400, "חסרים התמונה או הריבוע.");
        return Ok(new JsonObject { ["image"] = image, ["bbox"] = Nums(box), ["mime"] = "image/png", ["cubes_charged"] = 0, ["mock"] = true });
    }

    /// <summary>trace: the square's frame, with the picture's size in pixels as its label.</summary>
    static (int, JsonNode) Trace(JsonNode b)
    {
        var box = Square(b);
        if (S(b, "image") is not string image || box == null) return Fail(400, "חסרים התמונה או הריבוע.");
        var size = PngSize(Convert.FromBase64String(image));
        var frame = new JsonObject
        {
            ["id"] = "frame", ["geometry"] = Polygon(BoxRing(box)), ["properties"] = new JsonObject(),
            ["label"] = size == null ? "?" : size[0] + "×" + size[1], ["label_pt"] = Nums((box[0] + box[2]) / 2, (box[1] + box[3]) / 2),
        };
        return Ok(new JsonObject
        {
            ["layers"] = new JsonArray(new JsonObject { ["id"] = "trace.frame", ["source"] = "trace", ["features"] = new JsonArray(frame) }),
            ["acad_layers"] = new JsonArray(AcadLayer("trace.frame", "המרה - מסגרת", "polygon", "#1F4FD8")),
            ["bbox"] = Nums(box), ["cubes_charged"] = 0, ["mock"] = true,
        });
    }

    /// <summary>schema: the lot as drawn and one building at 60% of it around its centre, with the rules given as
    /// a table.</summary>
    static (int, JsonNode) Schema(JsonNode b)
    {
        var ring = Pts(A(b, "marks")?.FirstOrDefault()?["coords"]);
        if (ring == null || ring.Count < 3) return Fail(400, "חסר המגרש.");
        ring = Close(ring);
        var c = Centre(ring);
        var building = ring.Select(p => new[] { c[0] + (p[0] - c[0]) * 0.6, c[1] + (p[1] - c[1]) * 0.6 }).ToList();
        JsonNode F(string id, List<double[]> r) => new JsonObject { ["id"] = id, ["geometry"] = Polygon(r), ["properties"] = new JsonObject() };
        var rules = (b["rules"] as JsonObject ?? new JsonObject()).Select(kv => (JsonNode)new JsonArray(kv.Key, kv.Value.ToJsonString()));
        var o = new JsonObject
        {
            ["layers"] = new JsonArray(
                new JsonObject { ["id"] = "schema.lot", ["source"] = "schema", ["features"] = new JsonArray(F("lot", ring)) },
                new JsonObject { ["id"] = "schema.building", ["source"] = "schema", ["features"] = new JsonArray(F("building", building)) }),
            ["acad_layers"] = new JsonArray(
                AcadLayer("schema.lot", "סכמה - מגרש", "polygon", "#606060"),
                AcadLayer("schema.building", "סכמה - בניין", "polygon", "#C0392B", "#F5B7B1")),
            ["done"] = new JsonArray("מגרש", "בניין אחד ב-60% מהמגרש"),
            ["rationale"] = "סכמה פשוטה לפי הבקשה: " + S(b, "request"),
            ["bbox"] = Nums(BoxOf(ring)), ["cubes_charged"] = 0, ["mock"] = true,
        };
        var rows = Arr(rules);
        if (rows.Count > 0) o["tables"] = new JsonArray(new JsonObject { ["id"] = "rules", ["title"] = "חוקי התכנון", ["rows"] = rows });
        return Ok(o);
    }
}
