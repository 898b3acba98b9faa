using System.Net.Http;

namespace Elvabex.Core;

/// <summary>
/// The ELVABEX assistant (doc/plugin-assistant.md). The editor sends the prompt and its context. The
/// server either answers or asks the editor to run drawing tools. The editor sends the results back
/// until there is nothing left to run.
///
/// This class only talks to the server. The prompt, the context and applying the tools live elsewhere.
/// </summary>
public static class Assistant
{
    public const string Sonnet = "sonnet";
    public const string Opus = "opus";
    const int Timeout = 300;

    public const string NoCubes = "אין מספיק קיובים להמשך המשימה. אפשר לטעון קיובים בחשבון ELVABEX.";

    // --- Requests -----------------------------------------------------------------

    /// <summary>A new task with the message. The context goes once per task.</summary>
    public static AiReply Start(string prompt, string model, Dictionary<string, object?> context, string? previous)
    {
        var body = Json.Obj("prompt", prompt, "model", model == Opus ? Opus : Sonnet, "context", context ?? Json.Obj());
        if (!string.IsNullOrEmpty(previous)) body["previous"] = previous;
        return Post("/api/elvabex/ai/task", body);
    }

    /// <summary>The editor's answer to a tool call</summary>
    public static AiReply Results(string taskId, List<object?> results) =>
        Post(StepPath(taskId), Json.Obj("results", results));

    /// <summary>The user pressed OK; the server continues the task</summary>
    public static AiReply Confirm(string taskId) => Post(StepPath(taskId), Json.Obj("confirm", true));

    /// <summary>The user pressed Cancel</summary>
    public static AiReply Stop(string taskId) => Post(StepPath(taskId), Json.Obj("stop", true));

    static string StepPath(string taskId) => "/api/elvabex/ai/task/" + Uri.EscapeDataString(taskId ?? "") + "/step";

    /// <summary>One tool's answer: text as it is, any other value as JSON</summary>
    public static Dictionary<string, object?> Result(string id, object? content, bool isError = false)
    {
        var r = Json.Obj("id", id, "content", content as string ?? Json.Write(content));
        if (isError) r["is_error"] = true;
        return r;
    }

    /// <summary>One POST to the server. A failure becomes a Hebrew error, and the details go only
    /// to the log.</summary>
    static AiReply Post(string path, Dictionary<string, object?> body)
    {
        try
        {
            string? e = R3.Call(HttpMethod.Post, path, body, Timeout, out int code, out object? v);
            return e != null ? new AiReply { Error = e } : Parse(code, v);
        }
        catch (Exception e)
        {
            Log.Write("ai: " + path + " " + e.GetType().Name + ": " + e.Message);
            return new AiReply { Error = "השרת של ELVABEX לא ענה כרגיל" };
        }
    }

    /// <summary>The server's answer read into a reply. A 402 means the cubes ran out. Any other
    /// failure keeps the server's own error, and a tool-call state without calls counts as a failure.</summary>
    public static AiReply Parse(int code, object? v)
    {
        if (code == 402)
            return new AiReply
            {
                Error = NoCubes,
                TaskId = Json.Str(v, "task_id"),
                State = Json.Str(v, "state") == "stopped" ? "stopped" : "failed",
                CubesCharged = Json.Num(v, "cubes_charged") is double charged402 ? (int)charged402 : (int?)null,
                Mock = Json.Bool(v, "mock"),
            };
        var r = new AiReply
        {
            TaskId = Json.Str(v, "task_id"),
            State = Json.Str(v, "state") ?? "failed",
            Text = Json.Str(v, "text") ?? "",
            CubesSoFar = (int)(Json.Num(v, "cubes_so_far") ?? 0),
            Cap = (int)(Json.Num(v, "cap") ?? 0),
            CubesCharged = Json.Num(v, "cubes_charged") is double charged ? (int)charged : (int?)null,
            Mock = Json.Bool(v, "mock"),
            Continued = Json.Bool(v, "continued"),
        };
        if (code != 200 || !Json.Bool(v, "ok"))
        {
            r.State = r.State == "stopped" ? "stopped" : "failed";
            r.Error = Json.Str(v, "error") ?? "השרת של ELVABEX לא ענה כרגיל (HTTP " + code + ")";
            Log.Write("ai: HTTP " + code + " " + r.Error);
            return r;
        }
        foreach (var call in Json.Arr(v, "calls") ?? [])
        {
            string? id = Json.Str(call, "id"), name = Json.Str(call, "name");
            if (id != null && name != null)
                r.Calls.Add(new AiCall { Id = id, Name = name, Input = Json.Get(call, "input") as Dictionary<string, object?> ?? new Dictionary<string, object?>() });
        }
        if (r.State == "tool_calls" && r.Calls.Count == 0)
        {
            r.State = "failed";
            r.Error = "השרת של ELVABEX לא ענה כרגיל";
        }
        return r;
    }

    /// <summary>Whether the server is in demo mode. It is only stated next to the toggle, and only
    /// when the server says so.</summary>
    public static bool ServerMocks()
    {
        try
        {
            return R3.Call(HttpMethod.Get, "/api/health", null, 15, out int code, out object? v) == null && code == 200 && Json.Bool(v, "mock");
        }
        catch
        { return false; }
    }

    /// <summary>The Hebrew question asked when the task reaches its cube cap</summary>
    public static string ConfirmText(int cubes) => "המשימה הגיעה ל-" + cubes + " קיובים. להמשיך?";

    /// <summary>The cost line shown beside the model toggle: what the task cost when it ended, or
    /// what it has cost so far with the cap while it runs</summary>
    public static string CostLine(AiReply r)
    {
        if (r.CubesCharged is {} charged) return r.Mock ? "מצב דמו — לא חויב" : "המשימה חויבה ב-" + charged + " קיובים";
        return r.CubesSoFar > 0 ? "עד עכשיו ≈ " + r.CubesSoFar + " קיובים · תקרה " + r.Cap : "";
    }

    /// <summary>One executed tool call in Hebrew words; an unknown tool keeps its name</summary>
    public static string StepText(AiCall c) => c.Name switch
    {
        "create_line" => "קו",
        "create_polyline" => "פוליליין",
        "create_circle" => "עיגול",
        "create_arc" => "קשת",
        "create_text" => "טקסט",
        "create_mtext" => "טקסט מרובה שורות",
        "set_layer" => "שכבה " + Json.Str(c.Input, "name"),
        "insert_elvabex_block" => "אלמנט ELVABEX " + Elements.Find(Json.Str(c.Input, "element") ?? "")?.Name,
        "query_entities" => "בודק אובייקטים",
        "get_layers" => "קורא שכבות",
        "zoom" => "זום",
        "run_lisp" => "קוד LISP",
        "propose_command" => "מציע פקודה קבועה",
        "my_commands" => "בודק את הכלים שלי",
        "other_file_inspect" => "קורא שרטוט אחר",
        "import_blocks" => "מעתיק בלוקים משרטוט אחר",
        "import_entities" => "מעתיק אובייקטים משרטוט אחר",
        _ => c.Name!,
    };

    /// <summary>A value read from a tool input as a point: a number pair in drawing units</summary>
    public static double[]? Pt(object? v)
    {
        if (v is List<object?> { Count: >= 2 } l && l[0] is double x && l[1] is double y
            && !double.IsNaN(x) && !double.IsNaN(y) && !double.IsInfinity(x) && !double.IsInfinity(y))
            return [x, y];
        return null;
    }

    /// <summary>A list of points, or null when there is none</summary>
    public static List<double[]>? Pts(object? v) => v is List<object?> l ? l.Select(Pt).ToList()! : null;

    /// <summary>A positive, finite size in drawing units</summary>
    public static double? Positive(object? v) => v is double d && d > 0 && !double.IsInfinity(d) ? d : null;

    /// <summary>The code on one line, with comment lines left out. Null when what is left does not
    /// start with a parenthesis or its parentheses do not balance.</summary>
    public static string? OneLine(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        string joined = string.Join(" ", NoComments(code.Replace("\r", "")).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith(";")));
        if (!joined.StartsWith("(")) return null;
        int depth = 0; bool str = false;
        for (int i = 0; i < joined.Length; i++)
        {
            char ch = joined[i];
            if (str) { if (ch == '\\') i++; else if (ch == '"') str = false; continue; }
            if (ch == '"') { str = true; continue; }
            if (ch == '(') depth++; else if (ch == ')' && --depth < 0) return null;
        }
        return depth == 0 && !str ? joined : null;
    }

    /// <summary>The code with each comment, from a semicolon outside a string to the end of its line, left out</summary>
    static string NoComments(string code)
    {
        var sb = new System.Text.StringBuilder();
        bool str = false, comment = false;
        for (int i = 0; i < code.Length; i++)
        {
            char ch = code[i];
            if (comment) { if (ch == '\n') { comment = false; sb.Append(ch); } continue; }
            if (str) { sb.Append(ch); if (ch == '\\' && i + 1 < code.Length) sb.Append(code[++i]); else if (ch == '"') str = false; continue; }
            if (ch == ';') { comment = true; continue; }
            if (ch == '"') str = true;
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
