/*
 * Tracks which saved tool's LISP call is running in any open drawing and vetoes blocked commands
 * while it runs. Install hooks the document manager once, and Watch subscribes each document's
 * LISP start, end and cancel events a single time; the start handler sets the shared running name
 * only when the first line calls a listed tool. OnLock reads that name whenever a command changes
 * a document's lock and refuses the command if the core rule blocks it. No tool is recognised
 * until SetNames has supplied names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Elvabex.Core;
using ADColor = Autodesk.AutoCAD.Colors.Color;
using ColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Elvabex.Plugin
{
    /// <summary>While a saved tool runs, refuses the commands
    /// <see cref="Elvabex.Core.Lisp.BlockedInTool"/> names, writes why on the command line and
    /// reports each refusal. A tool is recognised by a LISP call <c>(C:NAME)</c> whose name was
    /// handed in through <see cref="SetNames"/>.</summary>
    public static class ToolGuard
    {
        // The tool whose LISP call is running, or null; set when the call starts and cleared
        // when it ends or is cancelled.
        private static volatile string? running;
        /// <summary>
        /// Guards names and watched, which document events reach from their handlers.
        /// </summary>
        private static readonly object gate = new object();

        private static HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Document> watched = new();
        private static bool installed;
        /// <summary>Every command refused so far.</summary>
        public static readonly List<string> Vetoed = new();

        /// <summary>Raised on every refusal with the tool and the command.</summary>
        public static event Action<string, string>? OnVeto;

        private static readonly Regex Call = new(@"^\s*\(\s*C:([A-Za-z0-9_-]+)\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static void SetNames(IEnumerable<string> list)
        {
            // Replaces the whole set, so a name left out of the new list stops counting; null is
            // taken as empty.
            lock (gate) names = new HashSet<string>(list ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public static void Install()
        {
            // Later calls return here, so the handlers are added only once.
            if (installed) return;
            installed = true;
            var dm = Application.DocumentManager;
            dm.DocumentLockModeChanged += OnLock;
            dm.DocumentCreated += (_, e) => Watch(e.Document);
            dm.DocumentToBeDestroyed += (_, e) => { lock (gate) watched.Remove(e.Document); };
            // Documents already open are watched as well as new ones; Watch ignores any it has
            // already seen.
            foreach (var obj in dm) Watch((Document)obj);
        }

        private static void Watch(Document d)
        {
            if (d == null) return;
            lock (gate) { if (!watched.Add(d)) return; }
            d.LispWillStart += (_, e) =>
            {
                // A first line of (c:mytool) matches with group mytool; if that name is listed,
                // running becomes MYTOOL, and any other LISP leaves running as it was.
                var m = Call.Match(e.FirstLine ?? "");
                bool is_tool;
                lock (gate) is_tool = m.Success && names.Contains(m.Groups[1].Value);
                if (is_tool) running = m.Groups[1].Value.ToUpperInvariant();
            };
            d.LispEnded += (_, _) => running = null;
            d.LispCancelled += (_, _) => running = null;
        }

        private static void OnLock(object? sender, DocumentLockModeChangedEventArgs e)
        {
            // Read once into a local, since the LISP events can clear running during this handler.
            var tool = running;
            if (tool is null) return;
            // A leading hash is dropped before the name is checked.
            var typed = (e.GlobalCommandName ?? "").Trim().TrimStart('#');
            if (typed.Length == 0 || !Lisp.BlockedInTool(typed)) return;
            // If the veto itself fails, nothing is recorded or reported.
            try { e.Veto(); } catch (System.Exception ex) { Log.Write("tools: veto failed " + ex.Message); return; }
            // Recorded without its prefixes, so the same command reads the same each time.
            var cmd = typed.TrimStart('_', '.', '-', '\'', '+').ToUpperInvariant();
            lock (Vetoed) Vetoed.Add(cmd);
            Log.Write($"tools: {cmd} vetoed inside {tool}");
            // Failures writing to the command line or inside a subscriber are swallowed so they
            // cannot escape the lock event.
            try
            {
                e.Document?.Editor.WriteMessage(
                    $"\nהפקודה {cmd} נחסמה בזמן שהכלי {tool} רץ: פקודה קבועה לא שומרת, לא טוענת קוד ולא פותחת קבצים.\n");
            }
            catch { }
            try { OnVeto?.Invoke(tool, cmd); } catch { }
        }
    }
}
