/*
 * Keeps user-approved AutoLISP commands as one file each in a tools folder, with a tools.json
 * index recording each name, explanation, file hash and save time. Save validates the code with
 * Lisp.Check, writes the file behind a fixed notice line, and then rewrites the index. List
 * re-reads the index and every file, and marks a tool intact only when the file exists, its hash
 * matches and its body still passes Lisp.Check. LoadExpression loads only intact files, and
 * WithTrusted computes a TRUSTEDPATHS value that includes the folder. Save and Delete rebuild the
 * index from List, so entries failing CheckName drop out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Elvabex.Core
{
    /// <summary>A command the person has asked ParametriCAD to save, kept as one
    /// command-defun in its own file.</summary>
    public sealed class SavedTool
    {
        /// <summary>
        /// Save upper-cases the name; List keeps it as found in the index.
        /// </summary>
        public string Name;
        public string Explanation;
        /// <summary>
        /// Hex SHA-256 of the whole file text including the notice, as computed by Sha when saving.
        /// </summary>
        public string Sha256;
        /// <summary>
        /// Local time in the form yyyy-MM-dd HH:mm, written by Save.
        /// </summary>
        public string Saved;
        public string File;
        public bool Intact;     // parses, checks, and the file is unchanged since saving
        public string Problem;  // when not intact: why the file would not be loaded
    }

    public static class ToolStore
    {
        /// <summary>Tests point this elsewhere. The live location is user data in AppData, never
        /// source.</summary>
        public static string DirOverride;
        /// <summary>
        /// DirOverride wins when set; otherwise the folder is ParametriCAD-AutoCAD\tools under the
        /// roaming ApplicationData folder.
        /// </summary>
        public static string Dir
        {
            get
            {
                return DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ParametriCAD-AutoCAD", "tools");
            }
        }

        /// <summary>
        /// Limit on how many tools Save keeps, not counting one being replaced.
        /// </summary>
        public const int MaxTools = 200;
        public const int MaxExplanation = 1000;

        // A person may open this file in a text editor, so the notice is plain and needs no
        // tool to explain it.
        private const string Header =
            ";; ParametriCAD for AutoCAD: a saved command, approved by the person. Changing this file stops it from loading.\n";

        private static string Index(string dir) { return Path.Combine(dir, "tools.json"); }

        /// <summary>A file is reused only while its contents match what was saved. A file someone
        /// edited behind this plugin's back is reported instead, and not loaded.</summary>
        public static string Sha(string text)
        {
            // Hashes the UTF-8 bytes and yields 64 lower-case hex characters, removing the hyphens
            // BitConverter puts between upper-case pairs.
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The saved commands as listed in the index.
        /// Checks each file as well as the index, because the index is editable text too.</summary>
        public static List<SavedTool> List(string dir)
        {
            var result = new List<SavedTool>();
            object idx = null;
            // A missing or unparsable index yields an empty list instead of an error; the failure
            // is only logged.
            try { if (File.Exists(Index(dir))) idx = Json.Parse(File.ReadAllText(Index(dir), Encoding.UTF8)); }
            catch (Exception ex) { Log.Write("tools: index unreadable " + ex.Message); }
            foreach (object o in Json.Arr(idx, "tools") ?? new List<object>())
            {
                // Explanation defaults to empty, while the other fields stay null when absent.
                var t = new SavedTool { Name = Json.Str(o, "name"), Explanation = Json.Str(o, "explanation") ?? "", Sha256 = Json.Str(o, "sha256"), Saved = Json.Str(o, "saved") };
                if (Lisp.CheckName(t.Name) != null) continue; // not a usable name; no file is read for it
                // CheckName has limited the name to letters, digits, _ and -, so the combined path
                // is a plain file directly in dir.
                t.File = Path.Combine(dir, t.Name + ".lsp");
                try
                {
                    string text = File.Exists(t.File) ? File.ReadAllText(t.File, Encoding.UTF8) : null;
                    // The checks stop at the first problem: missing file, changed hash, then
                    // Lisp.Check on the body without the notice. Only passing all three sets
                    // Intact.
                    if (text == null) t.Problem = "הקובץ חסר";
                    else if (Sha(text) != t.Sha256) t.Problem = "הקובץ שונה מחוץ לתוסף, ולכן לא נטען";
                    else
                    {
                        string why = Lisp.Check(t.Name, Body(text));
                        if (why != null) t.Problem = "הקוד לא עובר את בדיקת הבטיחות: " + why;
                        else t.Intact = true;
                    }
                }
                catch (Exception ex) { t.Problem = ex.Message; }
                result.Add(t);
            }
            return result;
        }

        /// <summary>The part of the file after the notice.</summary>
        private static string Body(string file)
        {
            // The notice is removed only on an exact ordinal match, newline included; otherwise
            // the text is returned whole.
            return file.StartsWith(Header, StringComparison.Ordinal) ? file.Substring(Header.Length) : file;
        }

        /// <summary>The code the person would load, without the notice. Null when the file cannot be
        /// read.</summary>
        public static string Code(SavedTool t)
        {
            // Any read failure yields null. The single trailing newline Save adds is trimmed.
            try { return Body(File.ReadAllText(t.File, Encoding.UTF8)).TrimEnd('\n'); }
            catch { return null; }
        }

        public static SavedTool Save(string dir, string name, string code, string explanation)
        {
            // The check happens before anything is touched, so a refused command leaves the folder
            // and the index unchanged.
            string why = Lisp.Check(name, code);
            if (why != null) throw new InvalidOperationException(why);
            explanation = (explanation ?? "").Trim();
            // Bounded, since the explanation is shown every time the saved commands are listed.
            if (explanation.Length > MaxExplanation) explanation = explanation.Substring(0, MaxExplanation);
            // An existing entry of the same name, in any case, is dropped, so re-saving replaces
            // it and does not count toward MaxTools. With 200 tools saved, re-saving one is
            // allowed but a new name is refused.
            var all = List(dir).Where(t => !t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (all.Count >= MaxTools) throw new InvalidOperationException("there are already " + MaxTools + " saved commands; delete some first");
            Directory.CreateDirectory(dir);
            // Line endings become \n and exactly one trailing newline is added; the hash stored
            // below is of this exact text.
            string file = Header + code.Replace("\r\n", "\n").Trim() + "\n";
            // The upper-cased name matches t.Name, so List finds the file at Name + .lsp.
            string target = Path.Combine(dir, name.ToUpperInvariant() + ".lsp");
            // An older file of the same name, in any case, is removed rather than left behind.
            foreach (string old in Directory.GetFiles(dir, "*.lsp").Where(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase)))
                File.Delete(old);
            // Sha hashes this string, and List hashes the string read back, so both sides compare
            // text.
            File.WriteAllText(target, file, new UTF8Encoding(false));
            var t = new SavedTool { Name = name.ToUpperInvariant(), Explanation = explanation, Sha256 = Sha(file), Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), File = target, Intact = true };
            all.Add(t);
            // The index is written after the file. A failure in between leaves a new name out of
            // the list, or an older entry whose hash no longer matches, which List then reports.
            WriteIndex(dir, all);
            return t;
        }

        public static bool Delete(string dir, string name)
        {
            // Matching is case-insensitive, and the file is removed before the index is rewritten
            // without the entry.
            var all = List(dir);
            var t = all.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (t == null) return false;
            if (File.Exists(t.File)) File.Delete(t.File);
            WriteIndex(dir, all.Where(x => x != t).ToList());
            return true;
        }

        private static void WriteIndex(string dir, List<SavedTool> tools)
        {
            // Ordering by name makes the index content independent of save order.
            var list = tools.OrderBy(t => t.Name, StringComparer.Ordinal).Select(t => Json.Obj(
                "name", t.Name, "explanation", t.Explanation ?? "", "sha256", t.Sha256, "saved", t.Saved ?? "")).ToList();
            var text = Json.Pretty(Json.Obj("tools", list));
            // The index is written to a .tmp file first and then moved into place, so tools.json
            // is never partly written. Between the delete and the move no index exists, and List
            // would see no tools.
            string tmp = Index(dir) + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(Index(dir))) File.Delete(Index(dir));
            File.Move(tmp, Index(dir));
        }

        /// <summary>A file name inside a (load) call must not end the string.</summary>
        public static string LispPath(string path)
        {
            // Backslashes become forward slashes, because inside an AutoLISP string a backslash
            // would start an escape.
            string p = path.Replace('\\', '/');
            // A double quote would end the string early, so such a path is refused instead of
            // escaped.
            if (p.IndexOf('"') >= 0) throw new InvalidOperationException("a path with a quote cannot be loaded");
            return "\"" + p + "\"";
        }

        /// <summary>The one expression that sends every saved command back to AutoCAD. Loading
        /// defines c:name for each; nothing is run yet.</summary>
        public static string LoadExpression(IEnumerable<SavedTool> tools)
        {
            // Only intact tools are included, and when there are none the result is null instead
            // of an empty progn.
            var valid = tools.Where(t => t.Intact).ToList();
            if (valid.Count == 0) return null;
            // Loading a file does not run the command; (progn ... (princ)) keeps the load from
            // printing everything it read.
            return "(progn " + string.Concat(valid.Select(t => "(load " + LispPath(t.File) + " nil) ")) + "(princ))";
        }

        /// <summary>The value of AutoCAD's TRUSTEDPATHS with the tool folder in it. Returns null
        /// when it is already there, so nothing changes while the folder is trusted.</summary>
        public static string WithTrusted(string trusted, string dir)
        {
            // Entries are split on ;, trimmed and stripped of empties, so a null or empty value
            // yields just the folder.
            var parts = (trusted ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            string d = dir.TrimEnd('\\', '/');
            // The comparison ignores case and trailing slashes on both sides, so an entry ending
            // in \ matches the same folder without it.
            if (parts.Any(p => p.TrimEnd('\\', '/').Equals(d, StringComparison.OrdinalIgnoreCase))) return null;
            parts.Add(d);
            // Besides the added folder, the returned value has its entries trimmed and empty ones
            // removed.
            return string.Join(";", parts);
        }
    }
}
