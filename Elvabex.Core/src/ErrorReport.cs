using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Globalization;
using Elvabex.Core;

namespace Elvabex.Core
{
    // Auto-reporting of a failure the user did not notice. One process gets up to five reports
    // for the whole session, one report per distinct step, and nothing later: a network that is
    // down or a layer that is locked would otherwise send the same report every time the same
    // file rebuilds.
    public static class ErrorReport
    {
        // The reports go to ELVABEX_ERRORS when set, else to the production address.
        private static string Url => (Environment.GetEnvironmentVariable("ELVABEX_ERRORS") ?? "https://errors.example").TrimEnd('/') + "/api/plugin/error";
        public const int MaxPerSession = 5;
        public const int MaxText = 4000;
        public const int MaxLog = 19900;
        public const int MaxError = 12000;
        public const int LogLines = 60;
        public const int MaxBody = 60000;
        private static readonly object Gate = new object();
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static bool disabled;

        private static readonly Regex FailureRx = new Regex(
            @"fail|error|exception", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // A pair of numbers of four digits or more each: an absolute coordinate.
        private static readonly Regex XyRx = new Regex(
            @"-?\d{4,}(?:\.\d+)?\s*[,;]\s*-?\d{4,}(?:\.\d+)?", RegexOptions.Compiled);
        // A drive, UNC or profile path with its directories; its last part is group 1. A single
        // backslash does not start a path; two of them before a server name do.
        private static readonly Regex PathRx = new Regex(
            @"(?:(?<![A-Za-z0-9])[A-Za-z]:\\|\\\\(?=[^\\\s])|%USERPROFILE%\\)" +
            @"(?:[^\\/:*?""<>|\r\n\t;]+\\(?!\\))*" +
            @"([^\\/:*?""<>|\r\n\t;]*?\.[A-Za-z0-9]{1,8}(?![A-Za-z0-9])|[^\\/:*?""<>|\s;,()\[\]']*)",
            RegexOptions.Compiled);

        // Fire and forget: a slow network or an intercepting proxy that swallows the request
        // must never move the command along, and nothing here may turn a successful build into
        // a visible failure. No application-level retry either; a failed send is not turned
        // into a second send.
        public static void Send(string area, string command, string error)
        {
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        if (disabled || Offline(error))
                        {
                            return;
                        }
                        lock (Gate)
                        {
                            if (!Admit(Seen, area, command, error))
                            {
                                return;
                            }
                        }
                        var (text, log) = Shape(area, command, error, Tail(),
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            Environment.UserName);
                        var body = Body(area, command, text, log, InstallId(),
                            Environment.OSVersion.VersionString,
                            CultureInfo.CurrentUICulture.Name);
                        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                        {
                            http.DefaultRequestHeaders.UserAgent.ParseAdd("ELVABEX-AutoCAD/0.10.4");
                            using (var content = new StringContent(body, Encoding.UTF8,
                                "application/json"))
                            {
                                var reply = http.PostAsync(Url, content).GetAwaiter().GetResult();
                                int code = (int)reply.StatusCode;
                                // 402 etc: the server has stopped taking these reports.
                                if (code >= 400 && code < 500 && code != 429 && code != 404)
                                {
                                    disabled = true;
                                }
                                Log.Write("error report " + (reply.IsSuccessStatusCode ? "sent"
                                    : "failed " + ((int)reply.StatusCode)) + ": " + area + " " + command);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("error report failed: " + ex.GetType().Name + " " + ex.Message);
                    }
                });
            }
            catch { }
        }

        // The whole request in one string, both fields already cut to their own limits. While
        // the request is over MaxBody bytes, the log is cut in half again.
        public static string Body(string area, string command, string text, string log,
            string installId, string os, string locale)
        {
            Func<string> make = () => Json.Write(Json.Obj(
                "product", "elvabex-acad",
                "edition", "paid",
                "version", "0.10.4",
                "install_id", installId,
                "area", area,
                "command", command ?? "",
                "text", text,
                "log", log,
                "os", os,
                "locale", locale));
            string body = make();
            while (Encoding.UTF8.GetByteCount(body) > MaxBody && log.Length > 0)
            {
                log = log.Substring(0, log.Length / 2);
                body = make();
            }
            return body;
        }

        // A request that never reached the server is an internet problem, not a bug report.
        public static bool Offline(string error)
        {
            return new[] { "System.Net.Http.HttpRequestException", "System.Threading.Tasks.TaskCanceledException",
                "System.OperationCanceledException", "System.Net.Sockets.SocketException",
                "System.Net.WebException", "System.TimeoutException" }
                .Any(t => (error ?? "").Contains(t));
        }

        // At most one report per distinct FIRST LINE of the error, and five in all. The first
        // line is the stable part: it names the step and what it refused, while the rest of the
        // text varies from run to run.
        public static bool Admit(ISet<string> seen, string area, string command, string error)
        {
            if (seen.Count >= MaxPerSession)
            {
                return false;
            }
            return seen.Add(area + "|" + command + "|" + FirstLine(error));
        }

        public static string FirstLine(string error)
        {
            return (error ?? "").Split('\n')[0].Trim();
        }

        // What leaves the machine, with every path of this machine already gone. The text is one
        // line: the "[auto]" prefix, area, command and the error's first line. The log part is
        // the full error first, and then the log lines that speak of a failure, all scrubbed and
        // cut to their limits.
        public static (string text, string log) Shape(string area, string command, string error,
            string logTail, string profile, string user)
        {
            string text = Scrub("[auto] " + area + " " + command + ": " + FirstLine(error),
                profile, user);
            if (text.Length > MaxText) text = text.Substring(0, MaxText);
            string full = Scrub(error ?? "", profile, user);
            if (full.Length > MaxError) full = full.Substring(0, MaxError);
            string rest = string.Join("\n", (logTail ?? "").Split('\n').Where(l => FailureRx.IsMatch(l)));
            string log = full + "\n\n--- " + Path.GetFileName(Log.FilePath) + " ---\n" + Scrub(rest, profile, user);
            if (log.Length > MaxLog) log = log.Substring(0, MaxLog);
            return (text, log);
        }

        // The user's own profile goes first, so that every path under it reads %USERPROFILE%.
        // Any other profile path, the login name, and then every remaining path follow; the
        // coordinate pairs are cut last.
        public static string Scrub(string s, string profile, string user)
        {
            if (!string.IsNullOrEmpty(profile))
            {
                s = Regex.Replace(s, Regex.Escape(profile.TrimEnd('\\')),
                    "%USERPROFILE%", RegexOptions.IgnoreCase);
            }
            // A path copied from the log of another machine, or typed with a profile that is not
            // this one, names the login all the same.
            s = Regex.Replace(s, @"[A-Za-z]:\\Users\\[^\\/\s""':;]+", "%USERPROFILE%",
                RegexOptions.IgnoreCase);
            // The Windows account name must not reach a report in any other form either.
            if (!string.IsNullOrEmpty(user))
            {
                s = Regex.Replace(s, @"(?<![\p{L}\p{N}])" + Regex.Escape(user) + @"(?![\p{L}\p{N}])", "<user>",
                    RegexOptions.IgnoreCase);
            }
            // A file name carries the project's own words, so every path becomes "<path>" and
            // keeps only the extension of its file. A .cs file keeps its name: it names the step
            // the error came from.
            s = PathRx.Replace(s, delegate (Match m)
            {
                string file = m.Groups[1].Value;
                string ext = Regex.Match(file, @"\.[A-Za-z0-9]{1,8}$").Value;
                return "<path>" + (ext == "" ? "" : @"\" + (ext.Equals(".cs", StringComparison.OrdinalIgnoreCase)
                    ? file : "<file>" + ext));
            });
            return XyRx.Replace(s, "<xy>");
        }

        // The last lines of the local log, or nothing at all when there is none.
        private static string Tail()
        {
            try
            {
                using (var fs = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                {
                    string[] lines = reader.ReadToEnd().Split('\n');
                    return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - LogLines)));
                }
            }
            catch { return ""; }
        }

        // One per installation, never a person: a random GUID made on first use and kept in
        // the data folder. What is sent is the GUID alone, never the machine name.
        internal static string InstallId()
        {
            string path = Path.Combine(Folders.Data, "install-id.txt");
            try
            {
                string cached = File.ReadAllText(path).Trim();
                if (Regex.IsMatch(cached, @"^[A-Za-z0-9-]{8,64}$"))
                {
                    return cached;
                }
            }
            catch { }
            string id = Guid.NewGuid().ToString();
            try
            {
                Directory.CreateDirectory(Folders.Data);
                File.WriteAllText(path, id);
            }
            catch { }
            return id;
        }
    }
}
