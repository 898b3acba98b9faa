// A plain stand-in of the maker's site for this project: the surveyor's projects (/api/core/projects/*) from
// data/projects.json, keeping what is uploaded and numbering the outputs while it runs. Not the real site.
using System.Text;
using System.Text.Json.Nodes;

namespace Elvabex.Stubs;

public static partial class SiteServer
{
    static readonly Dictionary<string, int> Outputs = new();            // project|drawing → last version
    static readonly string[] PullLayers = { "parcels", "buildings", "roads", "plan_blue", "plan_zones", "contours", "addresses" };

    static (int, JsonNode) ProjectRoute(Req r, string p)
    {
        if (p == "")
            return (200, Arr(A(projects, "projects").Select(x => (JsonNode)new JsonObject
            {
                ["id"] = S(x, "id"), ["name"] = S(x, "name"), ["place"] = x["place"].DeepClone(),
                ["isGlobal"] = B(x, "isGlobal"), ["isMine"] = B(x, "isMine"),
            })));
        var parts = p.TrimStart('/').Split('/', 2);
        var project = A(projects, "projects").FirstOrDefault(x => S(x, "id") == Uri.UnescapeDataString(parts[0]));
        if (project == null) return Fail(404, "הפרויקט לא נמצא.");
        var area = new List<List<double[]>> { Close(Pts(project["area"])) };
        switch (parts.Length > 1 ? parts[1] : "")
        {
            case "pull": return Manifest(project, area);
            case "pull/geometry":
                var asked = A(r.Body, "items").Select(x => (string)x).ToList();
                var tables = A(project, "tables");
                var answer = Answer(asked.Where(k => tables.All(t => S(t, "id") != k)), area, false, 0);
                answer["tables"] = Arr(tables.Where(t => asked.Contains(S(t, "id"))).Select(t => t.DeepClone()));
                var keys = A(answer, "layers").Select(l => S(l, "id")).ToList();
                answer["catalog"] = new JsonObject
                {
                    ["sources"] = Arr(A(layers, "sources").Where(s => A(s, "layers").Any(l => keys.Contains(S(l, "id")))).Select(s =>
                    {
                        var c = s.DeepClone();
                        c["layers"] = Arr(A(s, "layers").Where(l => keys.Contains(S(l, "id"))).Select(l => l.DeepClone()));
                        return c;
                    })),
                };
                return Ok(answer);
            case "files":
                var form = Form(r);
                if (!form.TryGetValue("file", out var file)) return Fail(400, "לא נשלח קובץ.");
                var files = A(project, "files");
                var kept = new JsonObject
                {
                    ["id"] = "f" + (files.Count + 1), ["filename"] = form.TryGetValue("filename", out var name) ? Encoding.UTF8.GetString(name.Data) : file.Name,
                    ["size"] = file.Data.Length,
                };
                files.Add(kept);
                return Ok(new JsonObject { ["file"] = kept.DeepClone() });
            case "outputs":
                var output = Form(r);
                if (!output.ContainsKey("file") || !output.TryGetValue("drawing", out var drawing)) return Fail(400, "חסר הגיליון או השרטוט.");
                var key = S(project, "id") + "|" + Encoding.UTF8.GetString(drawing.Data);
                Outputs[key] = Outputs.GetValueOrDefault(key) + 1;
                return Ok(new JsonObject { ["version"] = Outputs[key] });
        }
        return NoRoute(r.Path);
    }

    /// <summary>Each layer that can be pulled, with how many of its features lie in the project's area, and the
    /// project's tables with their rows.</summary>
    static (int, JsonNode) Manifest(JsonNode project, List<List<double[]>> area)
    {
        var items = new JsonArray();
        foreach (var id in PullLayers)
        {
            int count = Features(id).Count(f => Meets(ShapeOf(f["geometry"]), area[0]));
            items.Add(new JsonObject
            {
                ["key"] = id, ["group"] = "geometry", ["name"] = S(LayerOf(id), "name"), ["state"] = count > 0 ? "ready" : "empty",
                ["reason"] = count > 0 ? null : "אין נתונים בתחום הפרויקט.", ["count"] = count,
            });
        }
        foreach (var t in A(project, "tables"))
            items.Add(new JsonObject { ["key"] = S(t, "id"), ["group"] = "tables", ["name"] = S(t, "title"), ["state"] = "ready", ["count"] = A(t, "rows").Count });
        return Ok(new JsonObject
        {
            ["project"] = new JsonObject { ["id"] = S(project, "id"), ["name"] = S(project, "name") },
            ["origin"] = project["origin"].DeepClone(), ["items"] = items, ["files"] = project["files"].DeepClone(),
        });
    }

    /// <summary>The parts of a multipart form by name: the file name where given, and the bytes.</summary>
    static Dictionary<string, (string Name, byte[] Data)> Form(Req r)
    {
        var parts = new Dictionary<string, (string, byte[])>();
        var at = r.ContentType.IndexOf("boundary=", StringComparison.Ordinal);
        if (at < 0) return parts;
        var mark = Encoding.ASCII.GetBytes("--" + r.ContentType[(at + 9)..].Split(';')[0].Trim('"'));
        var raw = r.Raw;
        int start = Find(raw, mark, 0);
        while (start >= 0)
        {
            int from = start + mark.Length + 2, next = Find(raw, mark, from);
            if (next < 0) break;
            int body = Find(raw, "\r\n\r\n"u8.ToArray(), from) + 4;
            var head = Encoding.UTF8.GetString(raw, from, body - from);
            string Attr(string k)
            {
                int i = head.IndexOf(k + "=", StringComparison.Ordinal);
                return i < 0 ? null : head[(i + k.Length + 1)..].Split(';', '\r')[0].Trim('"');
            }
            if (Attr("name") is string name) parts[name] = (Attr("filename"), raw[body..(next - 2)]);
            start = next;
        }
        return parts;
    }

    static int Find(byte[] hay, byte[] needle, int from)
    {
        for (int i = from; i <= hay.Length - needle.Length; i++)
            if (hay.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }
}
