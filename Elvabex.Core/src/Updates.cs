/*
 * Decides at most once a day whether to ask a remote version endpoint, and keeps the last answer
 * and its link in a small JSON state file so that runs without a network still report the last
 * known version. The same request carries a usage tally. Count raises per-command totals in a
 * separate text file under one shared lock. Check takes a snapshot of those totals, sends it as a
 * query value, and on a successful reply subtracts exactly that snapshot, so uses recorded during
 * the request survive. Page is reset from the cache on every Check and from the server on success,
 * and Line reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace Elvabex.Core
{
    // Checks its own site for a newer plugin once a day.
    public static class Updates
    {
        /// <summary>
        /// The query string already holds a parameter, so Url appends its extra parameters with
        /// "&amp;" and never with "?".
        /// </summary>
        private const string VersionUrl =
            "https://site.example/api/plugin/version?product=elvabex-acad";

        // Where "download" leads.
        public const string DownloadPage = "https://site.example/plugins/";

        // A second, looser cadence: the same daily call also reports which
        // commands were actually used since, so usage is counted in bulk.
        // The file is a few "NAME count" lines, NOT part of the settings
        // file: the user resetting their settings must not zero the counts.
        private static readonly object usageGate = new object();
        /// <summary>
        /// Names are only uppercase letters, digits and underscores, 1 to 40 of them, so none can
        /// contain the space, colon or comma that separate the usage file's fields and the query's
        /// pairs.
        /// </summary>
        private static readonly Regex CommandName =
            new Regex(@"^[A-Z0-9_]{1,40}$");

        // Filled on a successful fetch, cached or live; the download page otherwise.
        public static string Page { get; private set; } = DownloadPage;

        /// <summary>
        /// Check compares the age with &gt;=, so an answer exactly one day old already counts as
        /// stale.
        /// </summary>
        public static readonly TimeSpan Every = TimeSpan.FromDays(1);

        // Where the cache goes; replaceable so the test does not touch the
        // user's real file.
        public static string StateOverride;
        private static string StateFile
        {
            get
            {
                // Setting StateOverride also moves the usage file, because UsageFile takes its
                // folder from this path.
                return StateOverride ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ELVABEX-FREE-AutoCAD", "update-check.json");
            }
        }

        // True if version `a` is newer than `b`: compared number by number.
        public static bool Newer(string a, string b)
        {
            // Every run of digits becomes one number. A run too large for ulong becomes 0 instead
            // of throwing, and a null string gives an empty array.
            ulong[] Nums(string s)
            {
                return Regex.Matches(s ?? "", @"\d+").Cast<Match>()
                    .Select(m => ulong.TryParse(m.Value, out var v) ? v : 0UL).ToArray();
            }
            var na = Nums(a);
            var nb = Nums(b);
            // Parts are compared as numbers, so "1.10" is newer than "1.9" even though a string
            // comparison would say the opposite.
            for (var i = 0; i < Math.Min(na.Length, nb.Length); i++)
                if (na[i] != nb[i]) return na[i] > nb[i];
            // When every shared part is equal the longer version wins, so "1.2.1" is newer than
            // "1.2", and "1.2.0" also counts as newer than "1.2".
            return na.Length > nb.Length;
        }

        // The latest version if there is a newer one, otherwise null. The
        // asking happens only when the answer is a day old; `ask` is there so
        // the test can answer without a network connection. The usage
        // snapshot is taken BEFORE asking and subtracted AFTER, so a count
        // registered while the request is out is not lost.
        public static string Check(DateTime nowUtc, Func<object> ask)
        {
            // The asker without parameters ignores the usage string. The snapshot is still taken
            // and, on an ok reply, still subtracted.
            return Check(nowUtc, _ => ask());
        }

        public static string Check(DateTime nowUtc, Func<string, object> ask)
        {
            object state = null;
            // Any read or parse failure is swallowed, so a missing or damaged cache behaves like
            // no cache and leads to a request.
            try { state = Json.Parse(File.ReadAllText(StateFile, Encoding.UTF8)); }
            catch { }

            // Fallbacks: the last known answer, then the known constants.
            var latest = Json.Str(state, "latest");
            Page = PageOf(Json.Str(state, "url"));

            var checkedAt = Json.Str(state, "checked");
            DateTime at;
            // Three cases trigger a request: no parseable timestamp, a stamp a day old or more, or
            // a stamp later than now. RoundtripKind keeps the "o" format's UTC marker, so
            // ToUniversalTime does not shift the stored time.
            if (!DateTime.TryParse(checkedAt, null,
                    DateTimeStyles.RoundtripKind, out at)
                || nowUtc - at.ToUniversalTime() >= Every
                || at.ToUniversalTime() > nowUtc) // the disk can lie; argue back once
            {
                try
                {
                    // The snapshot is taken before asking, so uses counted while the request is
                    // out are not in sent and stay in the file after UsageSent.
                    var sent = FirstSixty(UsageSnapshot()).ToDictionary(kv => kv.Key, kv => kv.Value);
                    var answer = ask(UsageQuery(sent));
                    // Only a reply with ok true changes anything. Any other reply keeps the cached
                    // values and leaves the timestamp as it was, so the next Check asks again.
                    if (Json.Bool(answer, "ok"))
                    {
                        UsageSent(sent);
                        latest = Json.Str(answer, "latest");
                        Page = PageOf(Json.Str(answer, "url"));
                        Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                        // The cache is rewritten only here, with the request time in round-trip
                        // format and with the already filtered Page. It is written as UTF-8
                        // without a byte-order mark.
                        File.WriteAllText(
                            StateFile,
                            Json.Pretty(Json.Obj(
                                "checked", nowUtc.ToString("o"),
                                "latest", latest,
                                "url", Page)),
                            new UTF8Encoding(false));
                    }
                }
                catch (Exception e)
                {
                    // A bubble "never connected" for a plugin with no
                    // connection is wrong; one line in the log is enough.
                    Log.Write("updates: no answer (" + e.GetType().Name + ")");
                }
            }

            // Only a version newer than the plugin's own hard-coded version is returned. An equal
            // or older one, or none at all, gives null, so callers show nothing.
            return latest != null && Newer(latest, "0.10.6") ? latest : null;
        }

        // A link from the server is opened — only if it is on our own
        // site; otherwise the bubble still works and points at the
        // download page.
        private static string PageOf(string url)
        {
            // The prefix test is ordinal and includes the trailing slash. Null or any other link
            // falls back to DownloadPage.
            return url != null && url.StartsWith("https://site.example/", StringComparison.Ordinal)
                ? url : DownloadPage;
        }

        public static string Check()
        {
            // This is the production path: the real clock, and a live HTTP call that carries the
            // install id and the usage string.
            return Check(DateTime.UtcNow, used => Get(Url(ErrorReport.InstallId(), used)));
        }

        // The install id and the usage counts go along with the call when
        // there are any.
        public static string Url(string id, string used)
        {
            var url = VersionUrl;
            // Both values are percent-escaped, and an empty value leaves its parameter out
            // entirely.
            if (!string.IsNullOrEmpty(id))
                url += "&install_id=" + Uri.EscapeDataString(id);
            if (!string.IsNullOrEmpty(used))
                url += "&used=" + Uri.EscapeDataString(used);
            return url;
        }

        private static object Get(string url)
        {
            // A fresh client is created per call with a 15-second limit. A timeout or a
            // non-success status throws, and Check's catch turns that into one log line.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("ELVABEX-FREE-AutoCAD/0.10.6");
                // The call blocks on the async request, which keeps Check synchronous for its
                // callers.
                var body = http.GetStringAsync(url).GetAwaiter().GetResult();
                return Json.Parse(body);
            }
        }

        // The plugin's own knowledge of how many times each of its commands
        // was opened. Only names that start with "RTPTF_" count, kept
        // without that prefix.
        private static string UsageFile
        {
            get { return Path.Combine(Path.GetDirectoryName(StateFile), "usage.txt"); }
        }

        private static Dictionary<string, int> ReadUsage()
        {
            var counts = new Dictionary<string, int>();
            try
            {
                // A line is kept only if it is exactly "NAME count" with a valid name and a
                // positive integer. For a repeated name the later line wins, and a missing file
                // gives an empty dictionary.
                foreach (var line in File.ReadAllLines(UsageFile))
                {
                    var parts = line.Split(' ');
                    int count;
                    if (parts.Length == 2 && CommandName.IsMatch(parts[0])
                        && int.TryParse(parts[1], out count) && count > 0)
                        counts[parts[0]] = count;
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch { return null; }
            return counts;
        }

        private static void WriteUsage(Dictionary<string, int> d)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UsageFile));
                // Counts of zero or less are dropped on write, so a name that UsageSent brings
                // down to zero disappears from the file.
                File.WriteAllLines(UsageFile,
                    d.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value));
            }
            catch { }
        }

        public static void Count(string globalName)
        {
            var name = (globalName ?? "").ToUpperInvariant();
            // The name is uppercased first, so the prefix test ignores case: "rtptf_ai_trace" is
            // counted as "AI_TRACE".
            if (!name.StartsWith("RTPTF_", StringComparison.Ordinal)) return;
            name = name.Substring("RTPTF_".Length);
            if (!CommandName.IsMatch(name)) return;
            // The read-modify-write runs under the lock so that two counts in this process cannot
            // overwrite each other. The lock does not cover other processes sharing the file.
            lock (usageGate)
            {
                var d = ReadUsage();
                if (d == null) return;
                int c;
                d.TryGetValue(name, out c);
                // Each count stops at 9999, which keeps every pair in the query at most four
                // digits long.
                d[name] = Math.Min(c + 1, 9999);
                WriteUsage(d);
            }
        }

        public static Dictionary<string, int> UsageSnapshot()
        {
            lock (usageGate) return ReadUsage() ?? new Dictionary<string, int>();
        }

        // The part sent, as one ?used= value: name:count, by name, sixty at
        // most so the URL stays short.
        public static string UsageQuery(Dictionary<string, int> d)
        {
            // Pairs are sorted ordinally before the first sixty are taken: {B:2, A:5} becomes
            // "A:5,B:2".
            return string.Join(",", FirstSixty(d).Select(kv => kv.Key + ":" + kv.Value));
        }

        // The pairs one check sends and then takes away: the first sixty by name.
        private static IEnumerable<KeyValuePair<string, int>> FirstSixty(Dictionary<string, int> d)
        {
            return d.OrderBy(kv => kv.Key, StringComparer.Ordinal).Take(60);
        }

        // Takes away what was just sent; counts that came in since stay.
        private static void UsageSent(Dictionary<string, int> sent)
        {
            lock (usageGate)
            {
                var d = ReadUsage();
                if (d == null) return;
                foreach (var kv in sent)
                {
                    int now;
                    // Only names still in the file are reduced. With A:3 sent and A:5 now on disk,
                    // A:2 is written back.
                    if (d.TryGetValue(kv.Key, out now)) d[kv.Key] = now - kv.Value;
                }
                WriteUsage(d);
            }
        }

        public static string Line(string latest)
        {
            // The message embeds whatever Page the last Check set, whether from the server or the
            // fallback.
            return "ELVABEX: יש גרסה חדשה של התוסף (" + latest + "). להורדה: " + Page;
        }
    }
}
