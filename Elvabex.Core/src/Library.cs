using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvabex.Core
{
    /// The engineer's drawing library: pick a folder once, then browse blocks
    /// and sheets from within AutoCAD. Where that folder lives per kind, where
    /// the bundled demo library sits, and what counts as a drawing here are the
    /// pieces shared with the extension so the two never drift apart.
    public static class Library
    {
        public const string Blocks = "blocks";
        public const string Sheets = "sheets";

        /// Presence in a folder means its demo library was unpacked over it. A
        /// marker instead of a set of file names, so the samples can be swapped
        /// without this having to change.
        public const string SamplesMarker = ".elvabex-samples";

        public static readonly string[] BlockFiles = { ".dwg" };
        public static readonly string[] SheetFiles = { ".dwt", ".dwg" };

        /// When set, the settings files live here instead of the data folder.
        public static string SettingsDir;

        /// Four levels of subfolders below the root. Enough for a generous
        /// organisation and small enough that a folder containing everything
        /// ends the walk in a blink.
        public const int MaxDepth = 4;
        /// The browser draws every name up front; past this the folder is
        /// almost certainly not a library.
        public const int MaxFiles = 3000;

        /// The synthetic filter entry. It never counts as a real category and
        /// is matched as a whole.
        public const string All = "הכול";

        /// One separator for every level of the tree, instead of a mix of "/"
        /// and "-". Kept at " / " so the names still read as paths.
        const string Sep = " / ";

        static string SettingFile(string kind) =>
            Path.Combine(SettingsDir ?? Folders.Data, kind + "-folder.txt");

        /// Where this copy keeps its demo library: a library folder beside the
        /// folder it runs from.
        public static string Installed(string kind, string dllDir) =>
            Path.GetFullPath(Path.Combine(dllDir, "..", "library", kind));

        public static string Chosen(string kind)
        {
            try
            {
                string f = SettingFile(kind);
                if (!File.Exists(f)) return null;
                string p = File.ReadAllText(f).Trim();
                return p.Length == 0 ? null : p;
            }
            catch { return null; }
        }

        /// Null or blank clears the choice, and with it the demo entries.
        public static void Choose(string kind, string folder)
        {
            string f = SettingFile(kind);
            if (string.IsNullOrWhiteSpace(folder))
            {
                if (File.Exists(f)) File.Delete(f);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, folder.Trim());
        }

        /// Empty and missing read the same way: the browser has to offer the
        /// demo drawings before this workstation has ever heard of them.
        public static bool NeedsSamples(string folder, string[] exts)
        {
            if (File.Exists(Path.Combine(folder, SamplesMarker))) return false;
            return (Scan(folder, exts)?.Count ?? 0) == 0;
        }

        /// The library: every usable drawing under the folder, recursed and
        /// sorted by label.
        public static List<LibFile> Scan(string folder, string[] exts,
                                         List<string> dirs = null)
        {
            try { if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null; }
            catch { return null; }

            string root = Path.GetFullPath(folder).TrimEnd('\\', '/');
            var list = new List<LibFile>();

            string Cat(string dir) => dir.Length <= root.Length
                ? "" : dir.Substring(root.Length + 1).Replace('\\', '/').Replace("/", Sep);

            void Walk(string dir, int depth)
            {
                string[] files, subs;
                try
                {
                    files = Directory.GetFiles(dir);
                    subs = Directory.GetDirectories(dir);
                }
                catch (System.Exception) { return; }   // unreadable: skip, keep going

                foreach (var f in files)
                {
                    if (list.Count >= MaxFiles) return;
                    string name = Path.GetFileName(f);
                    if (name.StartsWith("~")) continue;
                    if (!exts.Any(x => name.EndsWith(x, System.StringComparison.OrdinalIgnoreCase))) continue;
                    list.Add(new LibFile {
                        Path = f, Name = Path.GetFileNameWithoutExtension(f),
                        Category = Cat(dir) });
                }

                if (depth >= MaxDepth) return;
                foreach (var s in subs)
                {
                    if (list.Count >= MaxFiles) return;
                    if (Skipped(s)) continue;
                    dirs?.Add(Cat(s));
                    Walk(s, depth + 1);
                }
            }
            Walk(root, 0);
            dirs?.Sort(CompareCategories);
            return list.OrderBy(f => f.Category, System.Collections.Generic.Comparer<string>.Create(CompareCategories))
                       .ThenBy(f => f.Name, System.StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
        }

        /// Hidden, system and dot-, dollar- or tilde-prefixed folders are
        /// someone's private layout, not part of the library. Unreadable ones
        /// are skipped as well.
        static bool Skipped(string dir)
        {
            string name = Path.GetFileName(dir);
            if (name.Length == 0 || name[0] == '.' || name[0] == '$' || name[0] == '~')
                return true;
            try
            {
                return (File.GetAttributes(dir) & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            }
            catch { return true; }
        }

        /// Category key comparison: level by level by name, then by depth, so a
        /// folder reads before its own subfolders.
        public static int CompareCategories(string a, string b)
        {
            var pa = (a ?? "").Split(new[] { Sep }, System.StringSplitOptions.None);
            var pb = (b ?? "").Split(new[] { Sep }, System.StringSplitOptions.None);
            for (int i = 0; i < System.Math.Min(pa.Length, pb.Length); i++)
            {
                int c = string.Compare(pa[i], pb[i], System.StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
            }
            return pa.Length.CompareTo(pb.Length);
        }

        /// Whether a file lives under the given category, itself included.
        public static bool InCategory(string item, string key)
        {
            if (string.IsNullOrEmpty(key)) return true;
            return string.Equals(item, key, System.StringComparison.OrdinalIgnoreCase)
                || (item ?? "").StartsWith(key + Sep, System.StringComparison.OrdinalIgnoreCase);
        }

        /// Every ancestor of every file's folder, anchored with the root entry
        /// first. Intermediate levels need an entry too: a library that only
        /// carried the deepest levels would leave the levels above
        /// unreachable.
        public static List<(string Id, string Label, int Depth, int Count)> Categories(
            System.Collections.Generic.IEnumerable<string> items)
        {
            var files = (items ?? System.Linq.Enumerable.Empty<string>()).Select(c => c ?? "").ToList();
            // One entry per level: repeated ones would double-count in the
            // folder filter.
            var keys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var c in files.Where(c => c.Length > 0))
            {
                string[] p = c.Split(new[] { Sep }, System.StringSplitOptions.None);
                for (int i = 1; i <= p.Length; i++)
                    keys.Add(string.Join(Sep, p.Take(i)));
            }
            var cats = new List<(string, string, int, int)> { ("", All, 0, files.Count) };
            foreach (var k in keys.OrderBy(k => k, System.Collections.Generic.Comparer<string>.Create(CompareCategories)))
            {
                var parts = k.Split(new[] { Sep }, System.StringSplitOptions.None);
                cats.Add((k, parts[parts.Length - 1], parts.Length - 1,
                          files.Count(c => InCategory(c, k))));
            }
            return cats;
        }

        /// A path segment as the library names it. Blank or name-less input
        /// comes back empty instead of being papered over: a file named only
        /// "." or ".." would otherwise turn into a directory reference.
        public static string FileName(string text)
        {
            string s = Clean(text).TrimEnd('.', ' ');
            return s.Trim('.').Length == 0 ? "" : s;
        }

        /// Where an export goes: one folder per level of the user's category
        /// path, then an optional new folder, then the file. Every level is a
        /// FileName, so the levels see the same sanitised name the drawing
        /// gets. Null when the category is invalid or the file has no name;
        /// the caller shows that rather than letting the path silently change.
        public static string SaveTarget(string root, string category,
                                        string newFolder, string name, string ext)
        {
            string file = FileName(name);
            if (file.Length == 0 || string.IsNullOrWhiteSpace(root)) return null;

            string path = root;
            foreach (var part in (category ?? "").Split(
                new[] { Sep }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string seg = FileName(part);
                if (seg.Length == 0) return null;
                path = Path.Combine(path, seg);
            }
            string child = FileName(newFolder);
            if (child.Length > 0) path = Path.Combine(path, child);
            return Path.Combine(path, file + ext);
        }

        /// Every word of the query has to hit one of the fields, case and
        /// word order ignored: the engineer usually remembers only part.
        public static bool Match(string query, params string[] fields)
        {
            foreach (var word in (query ?? "").Split(
                new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                bool any = fields.Any(f => f != null &&
                    f.IndexOf(word, System.StringComparison.CurrentCultureIgnoreCase) >= 0);
                if (!any) return false;
            }
            return true;
        }

        public static string Clean(string text)
        {
            var sb = new StringBuilder();
            foreach (char ch in (text ?? "").Trim())
                sb.Append("<>/\\\":;?*|,=`".IndexOf(ch) >= 0 || ch < ' ' ? '-' : ch);
            string s = sb.ToString().Trim();
            return s.Length > 255 ? s.Substring(0, 255) : s;
        }

        /// A block file name as a block name. "block" when nothing usable is left.
        public static string BlockName(string fileName)
        {
            string s = Clean(fileName);
            return s.Length == 0 ? "block" : s;
        }

        /// A sheet file name as a layout name: "Model" and blanks get a
        /// substitute, and a repeat gets a number appended.
        public static string LayoutName(string wanted, string fallback,
                                        System.Collections.Generic.IEnumerable<string> taken)
        {
            var used = new System.Collections.Generic.HashSet<string>(
                taken ?? System.Linq.Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase) { "Model" };
            string name = Clean(wanted);
            if (name.Length == 0) name = Clean(fallback);
            if (name.Length == 0) name = "גליון";
            if (name.Length > 250) name = name.Substring(0, 250);
            string candidate = name;
            int n = 2;
            while (used.Contains(candidate)) candidate = name + " " + n++;
            return candidate;
        }
    }
}
