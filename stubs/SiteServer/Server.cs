// A plain stand-in of the maker's site for this project, on 127.0.0.1: not the real site. It serves the paths the
// Core clients call, from the small data files in data/, and lets any user sign in.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Elvabex.Stubs;

public static partial class SiteServer
{
    /// <summary>Billing. False: every account has no cubes, so the calls the site charges for are refused with
    /// 402. Only tests set it.</summary>
    public static bool Paid { get; set; }

    static HttpListener listener;
    static readonly object Gate = new();
    static readonly Dictionary<string, string> Tokens = new();          // token → e-mail
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--port");
        int port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 5077;
        Start(port);
        Console.WriteLine($"ELVABEX site stand-in on http://127.0.0.1:{port} (Ctrl+C stops it)");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        Stop();
        return 0;
    }

    /// <summary>Starts serving on 127.0.0.1:port with the data files as shipped.</summary>
    public static void Start(int port)
    {
        lock (Gate) LoadData();
        var l = listener = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = l.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }) { IsBackground = true }.Start();
    }

    public static void Stop()
    {
        listener?.Close();
        listener = null;
    }

    /// <summary>One request as the routes read it.</summary>
    sealed class Req
    {
        public string Path, Token, ContentType;
        public NameValueCollection Query;
        public byte[] Raw;
        public JsonNode Body;
    }

    static void Serve(HttpListenerContext c)
    {
        int status;
        JsonNode answer;
        try
        {
            var raw = new MemoryStream();
            c.Request.InputStream.CopyTo(raw);
            var auth = c.Request.Headers["Authorization"];
            var r = new Req
            {
                Path = c.Request.Url.AbsolutePath.TrimEnd('/'),
                Query = HttpUtility.ParseQueryString(c.Request.Url.Query),
                Token = auth != null && auth.StartsWith("Bearer ") ? auth[7..] : null,
                ContentType = c.Request.ContentType ?? "", Raw = raw.ToArray(),
            };
            if (r.ContentType.StartsWith("application/json") && r.Raw.Length > 0)
                try { r.Body = JsonNode.Parse(r.Raw); } catch (JsonException) { }
            lock (Gate) (status, answer) = Route(r);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("site stand-in: " + e);
            (status, answer) = Fail(500, "שגיאה בשרת.");
        }
        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString(Plain));
        try
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(bytes);
            c.Response.Close();
        }
        catch (HttpListenerException) { }                                 // the client went away
    }

    static (int, JsonNode) Route(Req r)
    {
        var p = r.Path;
        if (p == "/api/health") return Ok(new JsonObject { ["mock"] = true });
        if (p == "/api/auth/signin") return SignIn(r.Body);
        if (p == "/api/plugin/error") { Console.WriteLine($"error report: {S(r.Body, "area")} {S(r.Body, "command")}: {S(r.Body, "text")}"); return Ok(); }
        var email = r.Token != null && Tokens.TryGetValue(r.Token, out var e) ? e : null;
        if (email == null && p != "/api/site/data/search") return Fail(401, "צריך להתחבר לחשבון ELVABEX.");
        if (p == "/api/auth/signout") { Tokens.Remove(r.Token); return Ok(); }
        if (p == "/api/auth/account") return Ok(new JsonObject { ["email"] = email, ["cubes"] = Paid ? 1000 : 0 });
        if (p.StartsWith("/api/site/data/")) return DataRoute(r, p["/api/site/data/".Length..], email);
        if (p == "/api/core/projects" || p.StartsWith("/api/core/projects/")) return ProjectRoute(r, p["/api/core/projects".Length..]);
        if (p.StartsWith("/api/elvabex/ai/")) return AiRoute(r, p["/api/elvabex/ai/".Length..]);
        return NoRoute(p);
    }

    /// <summary>Any e-mail is let in, with any password.</summary>
    static (int, JsonNode) SignIn(JsonNode b)
    {
        var email = S(b, "email")?.Trim();
        if (string.IsNullOrEmpty(email) || !email.Contains('@')) return Fail(400, "כתובת הדוא״ל לא תקינה.");
        if (string.IsNullOrEmpty(S(b, "password"))) return Fail(400, "חסרה סיסמה.");
        var token = "t-" + Guid.NewGuid().ToString("N");
        Tokens[token] = email;
        return Ok(new JsonObject { ["token"] = token, ["email"] = email });
    }

    // ---- answers and readers -------------------------------------------------------------------

    static (int, JsonNode) Ok(JsonObject o = null)
    {
        o ??= new JsonObject();
        o["ok"] = true;
        return (200, o);
    }

    static (int, JsonNode) Fail(int status, string error) => (status, new JsonObject { ["ok"] = false, ["error"] = error });

    /// <summary>A path this site does not serve: 404 with no text of its own.</summary>
    static (int, JsonNode) NoRoute(string path) => (404, new JsonObject { ["ok"] = false, ["reason"] = "no route " + path });

    static string S(JsonNode n, string k) => (n as JsonObject)?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static double? D(JsonNode n, string k) => (n as JsonObject)?[k] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    static bool B(JsonNode n, string k) => (n as JsonObject)?[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    static JsonArray A(JsonNode n, string k) => (n as JsonObject)?[k] as JsonArray;
    static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.ToArray());
    static JsonArray Nums(params double[] v) => Arr(v.Select(x => (JsonNode)Math.Round(x, 2)));

    static JsonNode Load(string name)
    {
        using var s = typeof(SiteServer).Assembly.GetManifestResourceStream("data/" + name + ".json");
        return JsonNode.Parse(s);
    }
}
