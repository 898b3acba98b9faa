/*
 * Exposes three assistant tools that read a drawing other than the open one and copy blocks or
 * objects from it into the open document. Text the person writes is recorded through Said, and
 * paths they attach with the palette button go into picked; both lists share one lock, and
 * NewConversation empties them. Every tool call first passes through Source, which refuses any
 * path not found in those records. Inspection runs without a document lock, while the two imports
 * hold a write lock for the copy and the following regen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using Elvabex.Core;

namespace Elvabex.Plugin
{
    internal static class OtherDrawings
    {
        /// <summary>
        /// Lets the caller route a tool name here before calling Tool.
        /// </summary>
        public static bool IsTool(string name)
        {
            return name == "other_file_inspect" || name == "import_blocks" || name == "import_entities";
        }

        /// <summary>
        /// The lock on said also guards picked, so both lists always change together and are read
        /// together in Source.
        /// </summary>
        static readonly List<string> said = new List<string>();
        static readonly List<string> picked = new List<string>();

        public static void Said(string text)
        {
            lock (said) said.Add(text);
        }

        /// <summary>
        /// Clearing both lists under one lock means no path from an earlier conversation can still
        /// pass the check in Source.
        /// </summary>
        public static void NewConversation()
        {
            lock (said) { said.Clear(); picked.Clear(); }
        }

        public static System.Windows.Controls.Button AttachButton(AiPane pane)
        {
            var b = new System.Windows.Controls.Button
            {
                Content = "צירוף שרטוט…",
                Height = 28,
                Padding = new System.Windows.Thickness(8, 0, 8, 0),
                Margin = new System.Windows.Thickness(6, 0, 0, 0),
                ToolTip = "צירוף שרטוט DWG/DXF: העוזר יוכל לקרוא את הקובץ ולייבא ממנו בלוקים ואובייקטים. הקובץ עצמו לא משתנה.",
            };
            b.Click += (s, e) =>
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "שרטוטים (*.dwg;*.dxf)|*.dwg;*.dxf",
                    CheckFileExists = true,
                    Multiselect = false,
                    Title = "שרטוט שהעוזר יקרא",
                };
                if (dlg.ShowDialog() != true) return;
                string reason;
                // Storing the normalized form lets Source match it against the model's argument,
                // which it normalizes the same way; a refused file is reported in the pane and
                // nothing is recorded.
                string p = OtherFile.Normalize(dlg.FileName, out reason);
                if (p == null) { pane.Say("אי אפשר לצרף את הקובץ הזה: " + reason, true); return; }
                lock (said) picked.Add(p);
                // The quoted path and trailing space go into the input box, so the person can keep
                // typing the request after it.
                pane.AppendInput("\"" + p + "\" ");
            };
            return b;
        }

        // The model's path must be one the person put in play; otherwise a
        // hallucinated absolute path reads whatever file it names.
        static string Source(Dictionary<string, object> args)
        {
            string reason;
            string path = OtherFile.Normalize(Json.Str(args, "path"), out reason);
            if (path == null) throw new ToolFailed(reason);
            bool named;
            // Named runs under the lock so neither list can change while it is checked.
            lock (said) named = OtherFile.Named(path, said, picked);
            if (!named)
            {
                Log.Write("ai: other file refused (not named by the person)");
                throw new ToolFailed("Only a drawing the person named in this conversation (its full path) or attached with the palette's file button can be read. Ask the person for it.");
            }
            // CheckFile returns null for an acceptable file and otherwise the reason for refusing
            // it.
            reason = OtherFile.CheckFile(path);
            if (reason != null) throw new ToolFailed(reason);
            // Only the extension and size are logged; the right shift by 10 turns bytes into whole
            // KB, so 5,000,000 bytes logs as 4882 KB.
            Log.Write("ai: other file " + Path.GetExtension(path) + " " + ((new System.IO.FileInfo(path).Length) >> 10) + " KB");
            return path;
        }

        /// <summary>
        /// A missing key gives an empty list, non-string and blank entries are dropped, and at most
        /// 1000 remain; for example ["A", 3, " ", "B"] yields ["A", "B"].
        /// </summary>
        static List<string> Strings(Dictionary<string, object> a, string key)
        {
            var l = Json.Arr(a, key);
            return ((l == null) ? new List<object>() : l).OfType<string>().Where(s => s.Trim().Length > 0).Take(1000).ToList();
        }

        public static object Tool(string name, Dictionary<string, object> args, Document d)
        {
            string path = Source(args);
            if (name == "other_file_inspect")
                // Read-only; no document lock.
                return OtherFileCore.Inspect(path);

            // Both write the host drawing.
            object result;
            using (d.LockDocument(DocumentLockMode.Write, "RTPTF_AI_STEP", "RTPTF_AI_STEP", false))
            {
                if (name == "import_blocks")
                {
                    var names = Strings(args, "names");
                    if (names.Count == 0) throw new ToolFailed("names: which blocks to copy (other_file_inspect lists them).");
                    // Only the exact value "replace" turns replacement on; a missing or any other
                    // value leaves it off.
                    result = OtherFileCore.ImportBlocks(d.Database, path, names, Json.Str(args, "duplicates") == "replace");
                }
                else
                {
                    var layers = Strings(args, "layers");
                    var types = Strings(args, "types");
                    var handles = Strings(args, "handles");
                    if (layers.Count == 0 && types.Count == 0 && handles.Count == 0)
                        throw new ToolFailed("Say which objects: layers, types or handles.");
                    // A missing limit is passed as 0, and objects are copied into the document's
                    // current space.
                    result = OtherFileCore.ImportEntities(d.Database, d.Database.CurrentSpaceId, path, layers, types, handles, (int)(Json.Num(args, "limit") ?? 0));
                }
                // A failed regen is only logged, so the import already made is still returned as
                // the result.
                try { d.Editor.Regen(); } catch (System.Exception ex) { Log.Write("ai: regen " + ex.Message); }
            }
            return result;
        }
    }
}
