/*
 * Validates a user-approved AutoLISP command before it is saved or loaded by reading its text into
 * a small tree and inspecting that tree without evaluating anything. Read turns text into forms
 * made of nested List<object>, Sym and Str, using Skip for whitespace and comments and recursing
 * through Form. Check vets the name with CheckName, then the raw characters, then requires exactly
 * one (defun c:NAME args body...) form. It then hands each body form to Walk, which recurses
 * through lists and consults SymWhy for every symbol. The static sets are the denied, allowed and
 * reserved names those checks compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Elvabex.Core
{
    /// <summary>The saved command file may contain one defun and nothing else. This reader
    /// follows only the part of AutoLISP that is needed to say that with certainty: lists, symbols and
    /// strings. Anything it cannot read makes the file unsaveable or unloadable, never loadable
    /// with holes.</summary>
    public static class Lisp
    {
        /// <summary>
        /// A symbol atom whose name is upper-cased on construction, so IsSym and the checks in Walk
        /// can compare with plain equality.
        /// </summary>
        public sealed class Sym
        {
            public readonly string Name;
            public Sym(string n) { Name = n.ToUpperInvariant(); }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// A string literal with its escapes already resolved, so Walk sees the text AutoCAD would
        /// receive; for example, the source "_.LINE" yields a Value of _.LINE.
        /// </summary>
        public sealed class Str
        {
            public readonly string Value;
            public Str(string v) { Value = v; }
        }

        /// <summary>
        /// Upper bound on the code length Check accepts; longer code is refused before it is read.
        /// </summary>
        public const int MaxChars = 20000;

        /// <summary>Reads a whole text as a list of forms. It does not run anything.</summary>
        public static List<object> Read(string text)
        {
            // p advances through the text. Each pass skips whitespace and comments, returns
            // cleanly at the end, and otherwise reads exactly one top-level form, so trailing
            // comments add no extra form.
            int p = 0; var forms = new List<object>();
            for (;;)
            {
                Skip(text, ref p);
                if (p >= text.Length) return forms;
                forms.Add(Form(text, ref p, 0));
            }
        }

        /// <summary>AutoLISP's own comments: a semicolon to the end of the line, and the inline
        /// ;|...|; form. The inline form is what Visual LISP itself writes into saved programs —
        /// the one it generates for global variables. Treating it as code would read the whole
        /// body as a comment, so a program Visual LISP had produced could never be saved.</summary>
        private static void Skip(string t, ref int i)
        {
            // Stops on the first character that is neither whitespace nor part of a comment and
            // leaves i there; at the end of the text it returns with i == t.Length, which every
            // caller tests next.
            while (i < t.Length)
            {
                if (char.IsWhiteSpace(t[i])) { i++; continue; }
                if (t[i] == ';')
                {
                    // For ;| the scan jumps past the matching |;, searching from i + 2 so the
                    // opening pair cannot close itself; for example, ;|a|;(x) resumes at the (.
                    if (i + 1 < t.Length && t[i + 1] == '|')
                    {
                        int close = t.IndexOf("|;", i + 2, StringComparison.Ordinal);
                        if (close < 0) throw new FormatException("an inline comment ;| is not closed with |;");
                        i = close + 2;
                        continue;
                    }
                    while (i < t.Length && t[i] != '\n') i++;
                    continue;
                }
                return;
            }
        }

        private static object Form(string t, ref int i, int depth)
        {
            // The depth limit bounds the recursion, so deeply nested input becomes a
            // FormatException that Check reports as a reason instead of exhausting the stack.
            if (depth > 200) throw new FormatException("nested too deep");
            Skip(t, ref i);
            // Running out of text while a form is expected happens inside an unclosed list or
            // after a trailing apostrophe.
            if (i >= t.Length) throw new FormatException("missing )");
            char c = t[i];
            if (c == '(')
            {
                i++; var list = new List<object>();
                for (;;)
                {
                    Skip(t, ref i);
                    if (i >= t.Length) throw new FormatException("missing )");
                    if (t[i] == ')') { i++; return list; }
                    list.Add(Form(t, ref i, depth + 1));
                }
            }
            // A ) where a form should start has no matching (.
            if (c == ')') throw new FormatException("an extra )");
            // 'x becomes (QUOTE x), so quoted data is walked like any other list and the symbols
            // inside it are still checked.
            if (c == '\'') { i++; return new List<object> { new Sym("QUOTE"), Form(t, ref i, depth + 1) }; }
            if (c == '"')
            {
                i++; var sb = new StringBuilder();
                while (true)
                {
                    if (i >= t.Length) throw new FormatException("a string is not closed with \"");
                    char ch = t[i++];
                    if (ch == '"') return new Str(sb.ToString());
                    // A backslash takes the next character literally, except n, t, r and e, which
                    // become newline, tab, carriage return and escape. A backslash as the very
                    // last character is appended as is, and the next pass then throws because the
                    // string is unclosed.
                    if (ch == '\\' && i < t.Length)
                    {
                        char e = t[i++];
                        sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'e' ? '\u001b' : e);
                        continue;
                    }
                    sb.Append(ch);
                }
            }
            // Anything else is an atom running up to whitespace, a paren, a double quote, an
            // apostrophe or a semicolon. Numbers also become Sym, so 3.5 gives a symbol named 3.5,
            // which no set matches.
            int s = i;
            while (i < t.Length && !char.IsWhiteSpace(t[i]) && t[i] != '(' && t[i] != ')' && t[i] != '"' && t[i] != '\'' && t[i] != ';') i++;
            return new Sym(t.Substring(s, i - s));
        }

        /// <summary>
        /// Command names and aliases a saved command may not take, compared case-insensitively by
        /// CheckName, so names like c:LINE or c:co are refused.
        /// </summary>
        private static readonly HashSet<string> BuiltIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "3D","3DARRAY","3DFACE","3DMOVE","3DORBIT","3DROTATE","3DSCALE","ADCENTER","ALIGN","APERTURE","APPLOAD","ARC","AREA","ARRAY","ARRAYCLASSIC","ARRAYRECT","ARRAYPOLAR","ARRAYPATH","ATTDEF","ATTDISP","ATTEDIT","ATTEXT","ATTSYNC","AUDIT","BASE","BATTMAN","BEDIT","BHATCH","BLOCK","BOUNDARY","BOX","BREAK","BROWSER","CAL","CHAMFER","CHANGE","CHPROP","CIRCLE","CLOSE","CLOSEALL","COLOR","COPY","COPYBASE","COPYCLIP","CUI","CUTCLIP","DDEDIT","DDPTYPE","DIM","DIMALIGNED","DIMANGULAR","DIMBASELINE","DIMCONTINUE","DIMDIAMETER","DIMEDIT","DIMLINEAR","DIMRADIUS","DIMSTYLE","DIST","DIVIDE","DONUT","DRAWORDER","DSETTINGS","DTEXT","DWGPROPS","EATTEDIT","ELLIPSE","ERASE","EXPLODE","EXPORT","EXTEND","EXTRUDE","FILLET","FILTER","FIND","GRID","GROUP","HATCH","HATCHEDIT","HELP","HIDE","ID","IMAGE","IMPORT","INSERT","INTERSECT","ISOLATEOBJECTS","JOIN","LAYER","LAYFRZ","LAYISO","LAYOFF","LAYON","LAYTHW","LAYOUT","LEADER","LENGTHEN","LIMITS","LINE","LINETYPE","LIST","LOAD","LTSCALE","LWEIGHT","MATCHPROP","MEASURE","MENU","MIRROR","MLEADER","MLINE","MOVE","MSPACE","MTEXT","MVIEW","NETLOAD","NEW","OFFSET","OOPS","OPEN","OPTIONS","ORTHO","OSNAP","OVERKILL","PAN","PASTECLIP","PEDIT","PLINE","PLOT","POINT","POLYGON","PROPERTIES","PSPACE","PUBLISH","PURGE","QDIM","QLEADER","QSAVE","QSELECT","QUIT","RAY","RECOVER","RECTANG","REDO","REDRAW","REGEN","REGION","RENAME","REVCLOUD","REVOLVE","ROTATE","SAVE","SAVEAS","SCALE","SCRIPT","SECTION","SELECT","SETVAR","SHADEMODE","SHELL","SKETCH","SLICE","SNAP","SOLID","SPELL","SPLINE","SPLINEDIT","STARTAPP","STRETCH","STYLE","SUBTRACT","TABLE","TEXT","TEXTEDIT","TIME","TOLERANCE","TOOLPALETTES","TRIM","U","UCS","UNDO","UNION","UNITS","VBARUN","VIEW","VPORTS","WBLOCK","WIPEOUT","XATTACH","XCLIP","XLINE","XREF","ZOOM","EXIT","SH","START","SECURELOAD","TRUSTEDPATHS","VLIDE","VLISP","PYLOAD","ARX","RSCRIPT","ACTIONPLAY","QNEW","SAVEALL","ETRANSMIT","ARCHIVE","DXFOUT","DXFIN","PSETUPIN","CLEANSCREENON","TEXTSCR","GRAPHSCR","NAVVCUBE","LAYMCUR","LAYMRG","LAYDEL","COPYTOLAYER","TCOUNT","A","AA","AL","AR","ATT","B","BH","BO","BR","C","CH","CHA","CO","CP","D","DAL","DAN","DBA","DCO","DDI","DI","DIV","DLI","DO","DR","DRA","DS","DT","E","ED","EL","EX","EXT","F","FI","G","GR","H","HE","HI","I","IM","IN","IO","J","L","LA","LE","LEN","LI","LS","LT","LTS","LW","M","MA","ME","MI","ML","MO","MS","MT","MV","O","OP","OS","P","PA","PE","PL","PO","POL","PR","PRE","PS","PU","R","RA","RE","REA","REC","REG","REN","REV","RO","S","SC","SCR","SE","SL","SN","SO","SP","SPL","SPE","ST","SU","T","TA","TB","TH","TI","TO","TOL","TOR","TR","UN","UNI","V","VS","W","WE","X","XA","XB","XC","XL","XR","Z"
        };

        /// <summary>
        /// 1 to 31 characters: one letter, then up to 30 letters, digits, underscores or hyphens,
        /// with the anchors forcing the whole name to match.
        /// </summary>
        private static readonly Regex NameRe = new Regex("^[A-Za-z][A-Za-z0-9_-]{0,30}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Function names refused anywhere in a body, whether they are called or passed as a value;
        /// SymWhy tests this set first.
        /// </summary>
        private static readonly HashSet<string> Denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "STARTAPP","LOAD","AUTOLOAD","AUTOARXLOAD","AUTOXLOAD","_AUTOARXLOAD","ARXLOAD","ARXUNLOAD","ARX","XLOAD","XUNLOAD","EVAL","READ","APPLY","SET","DEFUN-Q","DEFUN-Q-LIST-SET","DEFUN-Q-LIST-REF","ATOMS-FAMILY","OPEN","WRITE-LINE","WRITE-CHAR","READ-LINE","READ-CHAR","FINDFILE","FINDTRUSTEDFILE","GETENV","SETENV","GETCFG","SETCFG","HELP","SETFUNHELP","MENUCMD","ACAD_HELPDLG"
        };
        /// <summary>
        /// Compared ordinally against the already upper-cased symbol name. VL- is handled
        /// separately through SafeVl and never reaches this list.
        /// </summary>
        private static readonly string[] DeniedPrefixes = { "VLA-", "VLAX-", "VLR-", "VLISP-", "VLE-", "_VL", "ACET-", "DOS_", "S::", "AI_" };
        /// <summary>
        /// The only VL- functions SymWhy lets through; every other VL- name is refused before the
        /// prefix check runs.
        /// </summary>
        private static readonly HashSet<string> SafeVl = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "VL-STRING-SEARCH","VL-STRING-SUBST","VL-STRING-TRIM","VL-STRING-LEFT-TRIM","VL-STRING-RIGHT-TRIM","VL-STRING-TRANSLATE","VL-STRING-POSITION","VL-STRING-MISMATCH","VL-STRING-ELT","VL-STRING->LIST","VL-LIST->STRING","VL-SORT","VL-SORT-I","VL-REMOVE","VL-REMOVE-IF","VL-REMOVE-IF-NOT","VL-POSITION","VL-MEMBER-IF","VL-MEMBER-IF-NOT","VL-SOME","VL-EVERY","VL-CONSP","VL-LIST*","VL-LIST-LENGTH","VL-PRINC-TO-STRING","VL-PRIN1-TO-STRING","VL-SYMBOL-NAME","VL-SYMBOLP","VL-CATCH-ALL-ERROR-P","VL-CATCH-ALL-ERROR-MESSAGE","VL-FILENAME-BASE","VL-FILENAME-EXTENSION"
        };
        /// <summary>
        /// Names that may stand only at the head of a list. Walk checks the arguments of these
        /// calls, and that check would not apply if the function were passed around as a value.
        /// </summary>
        private static readonly HashSet<string> CallOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "COMMAND", "COMMAND-S", "VL-CMDF", "SETVAR", "SETQ", "DEFUN" };
        /// <summary>
        /// System variables a body may not set, matched against setvar's first argument and against
        /// every text argument of a command call.
        /// </summary>
        private static readonly HashSet<string> DeniedSysvars = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SECURELOAD","TRUSTEDPATHS","TRUSTEDDOMAINS","LEGACYCODESEARCH","ACADLSPASDOC","LISPSYS","LISPINIT","SAVEFILEPATH","SAVEFILE","SAVETIME","AUTOSAVE","LOGFILEPATH","LOGFILEMODE","PLOTLOGPATH","MTEXTED","PSTYLEPOLICY","DEMANDLOAD","PROXYNOTICE","FILEDIA","STARTUP","STARTMODE","QAFLAGS","SDI","REPORTERROR","TEMPPREFIX"
        };
        /// <summary>
        /// Command names refused as text inside a command call, in addition to whatever
        /// CommandGuard.IsBlocked reports.
        /// </summary>
        private static readonly HashSet<string> ToolBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SETVAR","MULTIPLE","UNDEFINE","REDEFINE","XREF","XATTACH","CLASSICXREF","XOPEN","PARTIALOPEN","IMAGE","IMAGEATTACH","PDFATTACH","DWFATTACH","DGNATTACH","ATTACH","POINTCLOUDATTACH","COORDINATIONMODELATTACH","INSERTOBJ","OLELINKS","PASTESPEC","GEOGRAPHICLOCATION","GEOMAP","APPAUTOLOAD","SECURITYOPTIONS","OPTIONS","CUSTOMIZE"
        };

        /// <summary>Checks a command's name. Returns null if it may be used, otherwise the
        /// reason.</summary>
        public static string CheckName(string name)
        {
            // Checks run in order and the first failure wins: shape, plugin prefixes, a clash with
            // commands, then Windows device names, since the name also becomes a file name in
            // ToolStore.
            if (name == null || !NameRe.IsMatch(name)) return "the name must be 1 to 31 Latin letters, digits, _ or -, starting with a letter";
            if (name.StartsWith("PCAD_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("PCAD-", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ELVABEX", StringComparison.OrdinalIgnoreCase))
                return "names starting with PCAD_ or ELVABEX belong to the plugin";
            if (BuiltIn.Contains(name) || CommandGuard.IsBlocked(name)) return name.ToUpperInvariant() + " is an AutoCAD command or alias: choose another name";
            string upper = name.ToUpperInvariant();
            // COM and LPT count only at exactly four characters ending in a digit, so COM1 is
            // refused while COM12 and COMX pass.
            if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL"
                || (upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT")) && char.IsDigit(upper[3])))
                return name + " is a reserved file name on Windows";
            return null;
        }

        /// <summary>Checks a file that would be saved. Returns null if it passes, otherwise the
        /// reason.</summary>
        public static string Check(string name, string code)
        {
            string nameWhy = CheckName(name);
            if (nameWhy != null) return nameWhy;
            if (string.IsNullOrWhiteSpace(code)) return "the code is empty";
            if (code.Length > MaxChars) return "the code is longer than " + MaxChars + " characters";
            // Tab, newline and carriage return are the only control characters allowed; anything
            // else below 32, such as form feed, refuses the code before it is read.
            if (code.Any(ch => ch == '\0' || (ch < 32 && ch != '\n' && ch != '\r' && ch != '\t'))) return "the code has control characters";
            List<object> forms;
            // Only FormatException becomes a reason. The reader raises it for every structural
            // problem, including excessive nesting.
            try { forms = Read(code); } catch (FormatException ex) { return "the code does not read as AutoLISP: " + ex.Message; }
            // The single form must be (defun c:NAME args ...) with at least one body expression,
            // and args must be a list or NIL. Both sides are upper-cased, so for the name Box the
            // head may read c:box, C:BOX or any other casing.
            if (forms.Count != 1 || !(forms[0] is List<object>) || ((List<object>)forms[0]).Count < 4
                || !IsSym(((List<object>)forms[0])[0], "DEFUN")
                || !IsSym(((List<object>)forms[0])[1], "C:" + name)
                || !(((List<object>)forms[0])[2] is List<object> || IsSym(((List<object>)forms[0])[2], "NIL")))
                return "the code must be exactly one form, (defun c:" + name + " (/ locals) ...), and nothing outside it";
            var def = (List<object>)forms[0];
            // Only body forms from index 3 on are walked; the defun symbol, the command name and
            // the argument list are not passed to Walk.
            for (int i = 3; i < def.Count; i++) { string why = Walk(def[i], false, name); if (why != null) return why; }
            return null;
        }

        /// <summary>
        /// The argument is upper-cased because Sym names already are.
        /// </summary>
        private static bool IsSym(object o, string name) { var s = o as Sym; return s != null && s.Name == name.ToUpperInvariant(); }

        /// <summary>
        /// Returns the first matching reason in a fixed order: the denied set, unlisted VL- names,
        /// denied prefixes, then call-only names outside head position. Null means the symbol
        /// passes.
        /// </summary>
        private static string SymWhy(Sym s, bool head, string self)
        {
            string n = s.Name;
            if (Denied.Contains(n)) return n.ToLowerInvariant() + " is not allowed in a saved command (it loads or runs code, or reaches files, the OS or settings)";
            if (n.StartsWith("VL-") && !SafeVl.Contains(n)) return n.ToLowerInvariant() + " is not allowed in a saved command (only the vl- string and list functions are)";
            // FirstOrDefault takes the first prefix in array order, and the message names that
            // prefix.
            string pre = DeniedPrefixes.FirstOrDefault(p => n.StartsWith(p, StringComparison.Ordinal));
            if (pre != null) return n.ToLowerInvariant() + " is not allowed in a saved command (" + pre.ToLowerInvariant() + "… reaches COM, files or startup)";
            // head is true only for the first element of a list. For example, (command ...) passes
            // here, but (mapcar 'command ...) does not, because 'command reads as (QUOTE COMMAND)
            // with COMMAND at index 1.
            if (!head && CallOnly.Contains(n)) return n.ToLowerInvariant() + " may only be called directly, not passed as a value";
            return null;
        }

        /// <summary>A saved command runs without anyone watching, so it may not change how
        /// AutoCAD runs or reach another computer.</summary>
        public static bool BlockedInTool(string cmd)
        {
            // Before the ToolBlocked lookup, the text is trimmed and stripped of any leading _ . -
            // ' + characters, so "_.xref" and "-XREF" both match XREF. CommandGuard.IsBlocked
            // receives the text unchanged.
            return CommandGuard.IsBlocked(cmd) ||
                ToolBlocked.Contains((cmd ?? "").Trim().TrimStart('_', '.', '-', '\'', '+'));
        }

        /// <summary>
        /// True for paths starting with two backslashes or two slashes, and for any text containing
        /// ://. Surrounding spaces are ignored.
        /// </summary>
        private static bool Remote(string v)
        {
            string s = (v ?? "").Trim();
            return s.StartsWith("\\\\") || s.StartsWith("//") || s.IndexOf("://", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Depth-first walk that returns the first reason found, or null. Symbols go to SymWhy and
        /// strings to Remote; a list gets head-specific checks before each of its elements is
        /// walked in turn.
        /// </summary>
        private static string Walk(object o, bool head, string self)
        {
            var s = o as Sym;
            if (s != null) return SymWhy(s, head, self);
            var str = o as Str; if (str != null && Remote(str.Value)) return "a saved command may not point at another computer or a web address (" + str.Value.Trim() + ")";
            var l = o as List<object>;
            // A string that is not remote, and the empty list (), end here with no reason.
            if (l == null || l.Count == 0) return null;
            var hs = l[0] as Sym;
            string h = hs == null ? null : hs.Name;
            if (h == "COMMAND" || h == "COMMAND-S")
            {
                // The command name must be literal text, so that the loop below can check it.
                if (l.Count > 1 && !(l[1] is Str)) return "a command call must start with the command's name as text, e.g. (command \"_.LINE\" ...)";
                // Every argument is either a point that is already given, a value, or a word an
                // option of that command asks for. None of those runs anything on their own, but
                // a text starting with ( would be code this reader has not seen, so it stops here.
                foreach (var a in l.Skip(1))
                {
                    var ts = a as Str;
                    // Text joined from written pieces is checked as the text it makes, so
                    // (strcat "XR" "EF") is read as XREF.
                    var al = a as List<object>;
                    if (al != null && al.Count > 1 && IsSym(al[0], "STRCAT") && al.Skip(1).All(x => x is Str))
                        ts = new Str(string.Concat(al.Skip(1).Select(x => ((Str)x).Value)));
                    if (ts == null) continue;
                    string t = ts.Value.Trim();
                    // Text starting with ( or ! at a command prompt is evaluated by AutoCAD as
                    // AutoLISP, so such text is refused.
                    if (t.StartsWith("(") || t.StartsWith("!")) return "AutoLISP inside a command's text is not allowed";
                    // Every text argument is checked, not only the first, so a later "XREF" after
                    // "_.LINE" is also refused.
                    string bare = t.TrimStart('_', '.', '-', '\'', '+');
                    if (BlockedInTool(t)) return bare.ToUpperInvariant() + " is not allowed in a saved command";
                    if (DeniedSysvars.Contains(bare)) return bare.ToUpperInvariant() + " may not be changed by a saved command";
                }
            }
            else if (h == "SETVAR")
            {
                // The variable name must be literal text so it can be compared with DeniedSysvars.
                if (l.Count < 2 || !(l[1] is Str nm)) return "setvar needs the variable's name as text, e.g. (setvar \"OSMODE\" 0)";
                if (DeniedSysvars.Contains(nm.Value.Trim())) return nm.Value.Trim().ToUpperInvariant() + " may not be changed by a saved command";
            }
            else if (h == "SETQ")
            {
                // Setting a command or a denied function would replace it for everything
                // that runs after this command.
                for (int i = 1; i < l.Count; i += 2)
                {
                    // setq takes name/value pairs, so names sit at the odd indices 1, 3, 5; for
                    // example, (setq a 1 b 2) checks A and B.
                    var ns = l[i] as Sym; if (ns == null) return "setq needs a name to set";
                    // C: names are commands and S:: names are startup hooks; Denied and CallOnly
                    // names are the functions checked elsewhere in this file.
                    if (ns.Name.StartsWith("C:") || ns.Name.StartsWith("S::") || Denied.Contains(ns.Name) || CallOnly.Contains(ns.Name))
                        return "a saved command may not redefine " + ns.Name.ToLowerInvariant();
                }
            }
            else if (h == "DEFUN") return "a saved command may not define other functions or commands inside it (use local helper code instead)";
            // Element 0 is walked with head true, which lets a call-only name such as SETQ start a
            // list. Every other element, including nested lists and setq's values, is walked as a
            // value.
            for (int i = 0; i < l.Count; i++)
            {
                if (h == "SETQ" && i % 2 == 1) continue; // the name, checked above
                string w = Walk(l[i], i == 0, self); if (w != null) return w;
            }
            return null;
        }
    }
}
