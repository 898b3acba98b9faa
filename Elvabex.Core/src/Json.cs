/*
 * A JSON reader and writer over plain .NET values. Parse walks the text with one index passed by
 * ref through Value, Text, Word and Skip, and each helper leaves it just past what it consumed.
 * Get walks a key path down nested dictionaries, and Str, Num, Bool and Arr cast what it finds.
 * Write and Pretty both go through Emit, which differs between them only in whether Line adds
 * newlines and indentation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elvabex.Core
{
    /// <summary>JSON over plain values: an object is a Dictionary&lt;string, object&gt; in insertion
    /// order (a key with a null value stays), an array a List&lt;object&gt;, a number always a double,
    /// and strings, bools and null as they are.</summary>
    public static class Json
    {
        /// <summary>An object from alternating keys and values.</summary>
        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var o = new Dictionary<string, object>();
            // Entries are read in pairs, so an odd key left at the end with no value is dropped,
            // and a repeated key keeps its last value. Obj("a", 1, "b") gives {"a": 1}. A key that
            // is not a string makes the cast throw.
            for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
            return o;
        }

        /// <summary>The value at the end of the path of keys, or null where a step is missing or
        /// not an object.</summary>
        public static object Get(object v, params string[] path)
        {
            // Each step needs the current value to be a string-keyed dictionary; TryGetValue
            // overwrites v with the child, so the loop walks down. An empty path returns v itself,
            // and a key stored with a null value reads the same as a missing one.
            foreach (var key in path)
            {
                if (!(v is IDictionary<string, object> o) || !o.TryGetValue(key, out v)) return null;
            }
            return v;
        }

        /// <summary>
        /// Only a string comes back; a number is not turned into text.
        /// </summary>
        public static string Str(object v, params string[] path) => Get(v, path) as string;

        public static double? Num(object v, params string[] path)
        {
            var x = Get(v, path);
            // Parse only makes doubles, but objects built in code (through Obj, say) may hold int,
            // long, float or decimal, so those are converted too. Anything else, a numeric string
            // included, gives null.
            return x is double d ? d : x is int or long or float or decimal ? Convert.ToDouble(x, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>False unless the value is JSON true.</summary>
        public static bool Bool(object v, params string[] path) => Get(v, path) is bool b && b;

        /// <summary>The array at the path, or null when missing (an empty array stays empty).</summary>
        public static List<object> Arr(object v, params string[] path) => Get(v, path) as List<object>;

        public static bool TryParse(string text, out object value)
        {
            // Parse throws FormatException for null text as well, so null gives false here.
            try { value = Parse(text); return true; }
            catch (FormatException) { value = null; return false; }
        }

        /// <summary>Throws FormatException on anything but one JSON value.</summary>
        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("no input");
            int i = 0;
            // The whole text must be one value with only whitespace after it: "1 2" fails at index
            // 2.
            var v = Value(text, ref i);
            Skip(text, ref i);
            if (i < text.Length) throw new FormatException("unexpected '" + text[i] + "' at " + i);
            return v;
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            // Value skips leading whitespace itself, so callers can stop right after a ',' or ':'.
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end of input");
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                // An empty object is handled before the loop, because the loop demands a key. That
                // is also why a trailing comma, as in {"a":1,}, fails with "expected a key".
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("expected a key at " + i);
                    var key = Text(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("expected ':' at " + i);
                    i++;
                    // A duplicate key overwrites the earlier value instead of failing.
                    o[key] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    throw new FormatException("expected ',' or '}' at " + i);
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Skip(s, ref i);
                // Empty array first. In [1,] the value after the comma starts with ']', which
                // nothing below matches, so it fails.
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    throw new FormatException("expected ',' or ']' at " + i);
                }
            }
            if (c == '"') return Text(s, ref i);
            // Word matches a prefix only, so in "truex" it takes "true" and the 'x' then fails in
            // the caller.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i > start && double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return d;
            throw new FormatException("unexpected '" + c + "' at " + start);
        }

        private static bool Word(string s, ref int i, string w)
        {
            // Compares the text at i with the word, without moving i when they differ; i moves
            // past the word only on a match.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private static string Text(string s, ref int i)
        {
            var b = new StringBuilder();
            // Called with i on the opening quote. Returns with i just past the closing quote.
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                // A backslash as the last character leaves the loop and ends in "unterminated
                // string".
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 't': b.Append('\t'); break;
                    case 'r': b.Append('\r'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var u))
                            throw new FormatException("bad \\u escape at " + i);
                        b.Append((char)u); i += 4; break;
                    // \", \\ and \/ come through as the character itself, and so does any other
                    // escaped character: \q gives q.
                    default: b.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }

        /// <summary>Compact, on one line.</summary>
        public static string Write(object v)
        {
            var b = new StringBuilder();
            // A null indent means compact output with no newlines or spaces.
            Emit(b, v, null, 0);
            return b.ToString();
        }

        /// <summary>Indented, for files.</summary>
        public static string Pretty(object v)
        {
            var b = new StringBuilder();
            // Two spaces per level of nesting.
            Emit(b, v, "  ", 0);
            return b.ToString();
        }

        private static void Emit(StringBuilder b, object v, string indent, int depth)
        {
            switch (v)
            {
                case null: b.Append("null"); return;
                case string s: Quote(b, s); return;
                case bool x: b.Append(x ? "true" : "false"); return;
                case double or float or decimal or int or long or short or byte or uint or ulong:
                    var d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    // Every numeric type goes through double. NaN and infinities are written as
                    // null because JSON has no token for them, and "R" prints enough digits to
                    // read the same double back.
                    b.Append(double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "null");
                    return;
                // Order matters here: string comes before IEnumerable, so it is not written as an
                // array of characters, and dictionaries come before IEnumerable, so they become
                // objects rather than arrays of pairs.
                case IDictionary<string, object> o:
                    b.Append('{');
                    int n = 0;
                    foreach (var kv in o)
                    {
                        if (n++ > 0) b.Append(',');
                        Line(b, indent, depth + 1);
                        Quote(b, kv.Key);
                        b.Append(indent == null ? ":" : ": ");
                        Emit(b, kv.Value, indent, depth + 1);
                    }
                    // n counts entries, so commas go only between them and an empty object stays
                    // "{}" with no newline. Pretty output of {"a":1} is "{", then a line "  \"a\":
                    // 1", then "}".
                    if (n > 0) Line(b, indent, depth);
                    b.Append('}');
                    return;
                // Lists, arrays and any other enumerable are written as JSON arrays.
                case IEnumerable e:
                    b.Append('[');
                    int m = 0;
                    foreach (var x in e)
                    {
                        if (m++ > 0) b.Append(',');
                        Line(b, indent, depth + 1);
                        Emit(b, x, indent, depth + 1);
                    }
                    if (m > 0) Line(b, indent, depth);
                    b.Append(']');
                    return;
                // Any other type is written as its invariant-culture string in quotes, an enum
                // value as its name.
                default: Quote(b, Convert.ToString(v, CultureInfo.InvariantCulture)); return;
            }
        }

        private static void Line(StringBuilder b, string indent, int depth)
        {
            // Compact mode adds nothing.
            if (indent == null) return;
            b.Append('\n');
            for (int i = 0; i < depth; i++) b.Append(indent);
        }

        private static void Quote(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
        }
    }
}
