using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Elvabex.Core;

/// <summary>The ELVABEX site client: every call to the site goes through <see cref="Call"/>, with the signed-in
/// account's token. The token is kept between sessions in the data folder. The site's address is ELVABEX_SITE
/// when set, else the production site.</summary>
public static class R3
{
    const string Production = "https://site.example";
    public const string SignInFirst = "צריך להתחבר לחשבון ELVABEX קודם.";
    const string Offline = "אין חיבור לשרת של ELVABEX. בדקו את החיבור לאינטרנט.";
    const string Late = "השרת של ELVABEX לא ענה בזמן.";

    /// <summary>The account as the site window and the ribbon show it.</summary>
    public sealed class Status
    {
        public string? State;      // "signed-in", "offline", or null: not signed in
        public long Cubes;
        public string? Email;
    }

    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    static string TokenFile => Path.Combine(Folders.Data, "site.json");
    static string? token, email;
    static bool loaded;

    static string Site => (Environment.GetEnvironmentVariable("ELVABEX_SITE") ?? Production).TrimEnd('/');

    /// <summary>A build pointed at another site than the production one.</summary>
    public static bool IsDevelop => Site != Production;

    public static bool SignedIn { get { Load(); return token != null; } }

    /// <summary>The site can be used now: an account is signed in.</summary>
    public static bool Ready => SignedIn;

    /// <summary>One request to the site. Null when an answer came, whatever its status (the caller reads it);
    /// otherwise the Hebrew reason: no connection, no answer in time, or the site asks to sign in.</summary>
    public static string? Call(HttpMethod method, string path, object? body, int timeoutSeconds,
                               out int status, out object? json, HttpContent? content = null)
    {
        status = 0; json = null;
        Load();
        using var request = new HttpRequestMessage(method, Site + path);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = content ?? (body == null ? null : new StringContent(Json.Write(body), Encoding.UTF8, "application/json"));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using var response = Http.Send(request, cts.Token);
            status = (int)response.StatusCode;
            using var reader = new StreamReader(response.Content.ReadAsStream(cts.Token), Encoding.UTF8);
            Json.TryParse(reader.ReadToEnd(), out json);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Log.Write("r3: " + path + " timed out after " + timeoutSeconds + " s");
            return Late;
        }
        catch (HttpRequestException e)
        {
            Log.Write("r3: " + path + " " + e.Message);
            return Offline;
        }
        if (status == 401)                                          // no account, or the token has lapsed
        {
            Keep(null, null);
            return SignInFirst;
        }
        return null;
    }

    /// <summary>Signs in with the account's password. Null on success, else the Hebrew reason.</summary>
    public static string? SignIn(string email, string password)
    {
        var error = Call(HttpMethod.Post, "/api/auth/signin", Json.Obj("email", email, "password", password), 30, out int status, out object? v);
        if (error != null) return error;
        if (status != 200 || Json.Str(v, "token") == null) return Json.Str(v, "error") ?? "ההתחברות נכשלה (HTTP " + status + ")";
        Keep(Json.Str(v, "token"), Json.Str(v, "email") ?? email);
        return null;
    }

    public static void SignOut()
    {
        if (SignedIn) Call(HttpMethod.Post, "/api/auth/signout", null, 15, out _, out _);
        Keep(null, null);
    }

    /// <summary>The account and its cubes. Offline with the last e-mail when the site does not answer.</summary>
    public static Status Account(out string? error)
    {
        error = null;
        if (!SignedIn) return new Status();
        error = Call(HttpMethod.Get, "/api/auth/account", null, 15, out int status, out object? v);
        if (error == SignInFirst) return new Status();
        if (error == null && status != 200) error = Json.Str(v, "error") ?? "השרת של ELVABEX לא ענה כרגיל (HTTP " + status + ")";
        if (error != null) return new Status { State = "offline", Email = email };
        return new Status { State = "signed-in", Cubes = (long)(Json.Num(v, "cubes") ?? 0), Email = Json.Str(v, "email") ?? email };
    }

    static void Load()
    {
        if (loaded) return;
        loaded = true;
        try
        {
            if (File.Exists(TokenFile) && Json.TryParse(File.ReadAllText(TokenFile), out object v))
            { token = Json.Str(v, "token"); email = Json.Str(v, "email"); }
        }
        catch (Exception e) { Log.Write("r3: token not read: " + e.Message); }
    }

    static void Keep(string? newToken, string? newEmail)
    {
        token = newToken; email = newEmail; loaded = true;
        try
        {
            if (token == null) { File.Delete(TokenFile); return; }
            Directory.CreateDirectory(Folders.Data);
            File.WriteAllText(TokenFile, Json.Write(Json.Obj("token", token, "email", email)));
        }
        catch (Exception e) { Log.Write("r3: token not kept: " + e.Message); }
    }
}
