using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvabex.Core
{
    /// <summary>Subprocesses with a hard deadline and without the variables a
    /// nested Claude Code session refuses to start with.</summary>
    public static class Spawn
    {
        /// <summary>A bare program name resolved the way the shell does: PATH
        /// first, then where the product's own installations live — because an
        /// Explorer session that started before the install does not have them on
        /// PATH however often it is repaired.</summary>
        public static string Find(string program)
        {
            // Checks this process's PATH, then the user and machine PATH values stored in the
            // registry, so a directory added after this process started is still found.
            return Find(program,
                new[] { Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User), Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) },
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        public static string Find(string program, IEnumerable<string> pathVars, string userProfile, string localAppData, string appData)
        {
            foreach (var path in pathVars)
                foreach (var dir in (path ?? "").Split(';').Where(d => d.Trim().Length > 0))
                {
                    var hit = InDir(dir.Trim().Trim('"'), program);
                    if (hit != null) return hit;
                }
            // Fallback folders are probed in the order they are added, and the first folder
            // holding the program wins.
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(userProfile))
            {
                dirs.Add(Path.Combine(userProfile, ".local", "bin"));           // the native installer's home
                dirs.Add(Path.Combine(userProfile, ".grok", "bin"));
            }
            if (!string.IsNullOrEmpty(localAppData))
            {
                dirs.Add(Path.Combine(localAppData, "Programs", "OpenAI", "Codex", "bin"));   // OpenAI's own installer
                dirs.Add(Path.Combine(localAppData, "agy", "bin"));                           // Google's own installer
                var winget = Path.Combine(localAppData, "Microsoft", "WinGet");
                dirs.Add(Path.Combine(winget, "Links"));
                // The package's own folder, which can hold the program before any
                // link points at it — the place a fresh install lands first.
                var pkg = program == "claude" ? "Anthropic.ClaudeCode_*"
                        : program == "codex" ? "OpenAI.Codex_*"
                        : program == "agy" ? "Google.AntigravityCLI_*" : null;
                // Package folders matching the wildcard are added after the Links folder; a
                // missing or unreadable Packages folder is ignored.
                if (pkg != null) try { dirs.AddRange(Directory.GetDirectories(Path.Combine(winget, "Packages"), pkg)); } catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { }
            }
            if (!string.IsNullOrEmpty(appData))
                dirs.Add(Path.Combine(appData, "npm"));
            return dirs.Select(d => InDir(d, program)).FirstOrDefault(p => p != null);
        }

        private static string InDir(string dir, string program)
        {
            // Extensions are tried in the order .exe, .cmd, .bat, so an .exe wins over a
            // same-named shim; an ArgumentException from a bad path character only skips that
            // extension.
            foreach (var ext in new[] { ".exe", ".cmd", ".bat" })
            {
                try { var p = Path.Combine(dir, program + ext); if (File.Exists(p)) return p; }
                catch (ArgumentException) { }
            }
            return null;
        }
        public static ProcessStartInfo Info(string exe, IList<string> args, string workDir = null)
        {
            // When exe is a batch file, CommandLine replaces the executable with cmd.
            var cl = CommandLine(exe, args);
            // Shell execute must be off, both for stream redirection and for EnvironmentVariables
            // to apply.
            var si = new ProcessStartInfo(cl.Key, cl.Value)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (workDir != null) si.WorkingDirectory = workDir;
            // Only the child's copy of the environment loses these variables; this process's own
            // environment stays as it is.
            si.EnvironmentVariables.Remove("CLAUDECODE");
            si.EnvironmentVariables.Remove("CLAUDE_CODE_ENTRYPOINT");
            return si;
        }

        /// <summary>Run to completion. Kills the whole tree on timeout and returns
        /// -1 with what it managed to say.</summary>
        public static (int Code, string Output) Run(string exe, IList<string> args, int timeoutMs,
            IDictionary<string, string> env = null, Action<string> progress = null, bool interactive = true)
        {
            var si = Info(exe, args);
            // Extra variables are applied after Info's removals, so a caller's env can set them
            // again.
            if (env != null) foreach (var kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(si))
            {
                var output = new StringBuilder();
                // Stdout and stderr lines are merged into one buffer in arrival order. The lock is
                // needed because both events fire on pool threads, a null line marks the end of a
                // stream, and an exception from progress is swallowed so reading goes on.
                void line(string l)
                {
                    if (l == null) return;
                    lock (output) { output.AppendLine(l); }
                    try { progress?.Invoke(l); } catch { }
                }
                p.OutputDataReceived += (s, e) => line(e.Data);
                p.ErrorDataReceived += (s, e) => line(e.Data);
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Closing stdin lets a child that reads input see end of file instead of waiting
                // until the timeout.
                if (!interactive) { try { p.StandardInput.Close(); } catch { } }
                if (!p.WaitForExit(timeoutMs))
                {
                    // Kill ends the whole tree, and only the output that had arrived so far is
                    // returned.
                    Kill(p.Id);
                    lock (output) { return (-1, output.ToString()); }
                }
                // WaitForExit() with no args drains the asynchronous output/error
                // readers (MS docs) — otherwise a slow writing child can lose its
                // final lines after exit. The timeout overload above does not.
                p.WaitForExit();
                lock (output) { return (p.ExitCode, output.ToString()); }
            }
        }

        public static void Kill(int pid)
        {
            try
            {
                // No console window for this invocation.
                var ti = new ProcessStartInfo("taskkill", "/T /F /PID " + pid) { UseShellExecute = false, CreateNoWindow = true };
                // taskkill's /T takes the child processes too and /F forces the kill; it gets five
                // seconds, and a failure to start or wait is ignored.
                using (var p = Process.Start(ti)) p?.WaitForExit(5000);
            }
            catch { }
        }

        /// <summary>Quote one argument for CreateProcess. Backslashes are literal
        /// unless they precede a quote. An empty argument becomes "".</summary>
        public static string Quote(string a)
        {
            // Arguments with no whitespace or quote pass unchanged; an empty argument takes the
            // quoted path and becomes a pair of quotes.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return a;
            var q = new StringBuilder("\"");
            int bs = 0;
            foreach (var c in a)
            {
                // Backslashes are counted rather than written until the next character decides how
                // many are needed.
                if (c == '\\') { bs++; continue; }
                // Before a quote, the backslashes are doubled and one more escapes the quote, so
                // a\" becomes "a\\\"".
                if (c == '"') { q.Append('\\', bs * 2 + 1).Append('"'); bs = 0; continue; }
                q.Append('\\', bs).Append(c);
                bs = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote, e.g. C:\my
            // dir\ becomes "C:\my dir\\".
            q.Append('\\', bs * 2).Append('"');
            return q.ToString();
        }

        /// <summary>A batch file is run through cmd, which strips one outer pair
        /// of double quotes from its /s /c command and treats characters such as
        /// &|<>()!^" as metacharacters. Each argument has its quotes and trailing
        /// backslashes escaped, is quoted, and then has its metacharacters
        /// caret-escaped twice, since a batch shim hands its arguments on to cmd
        /// again. The program path is caret-escaped once.</summary>
        static readonly System.Text.RegularExpressions.Regex Meta = new System.Text.RegularExpressions.Regex("([()\\][%!^\"`<>&|;, *?])");

        public static KeyValuePair<string, string> CommandLine(string program, IList<string> args)
        {
            // Programs that are not batch files keep their own path as the executable and get
            // their arguments quoted with Quote and joined by spaces.
            if (!(program.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                  || program.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)))
                return new KeyValuePair<string, string>(program, string.Join(" ", args.Select(Quote)));
            // A raw line break ends cmd's whole command, so the tail would never
            // run. Refuse it.
            if (args.Any(a => a.IndexOf('\n') >= 0 || a.IndexOf('\r') >= 0))
                throw new ArgumentException("a multi-line argument cannot go through " + Path.GetFileName(program));
            // e.g. C:\a b\x.cmd becomes C:\a^ b\x.cmd, because a space is one of the characters in
            // Meta.
            var inner = new List<string> { Meta.Replace(program, "^$1") };
            foreach (var arg in args)
            {
                // Each run of backslashes before a quote is doubled and the quote is escaped, so
                // a\"b becomes a\\\"b.
                var s = System.Text.RegularExpressions.Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\"");
                // Trailing backslashes are doubled so the closing quote added next stays a quote,
                // so dir\ becomes dir\\.
                s = System.Text.RegularExpressions.Regex.Replace(s, "(\\\\*)$", "$1$1");
                s = "\"" + s + "\"";
                // After two passes each metacharacter, the added quotes included, is preceded by
                // three carets, so "a&b" becomes ^^^"a^^^&b^^^".
                s = Meta.Replace(s, "^$1");
                s = Meta.Replace(s, "^$1");
                inner.Add(s);
            }
            // Runs ComSpec, or cmd.exe when it is unset. /d skips AutoRun commands, and /s /c
            // makes cmd strip only the outer quote pair added here.
            return new KeyValuePair<string, string>(
                Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                "/d /s /c \"" + string.Join(" ", inner) + "\"");
        }
    }
}
