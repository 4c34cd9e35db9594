/*
 * Reads JSON by recursive descent over one cursor index passed by ref: Value looks at the next
 * character and hands off to Obj, Arr, Text, Word or Number, each of which moves the cursor past
 * what it read or returns false. Obj and Arr call Value back with depth plus one, which is how
 * nesting is counted and capped. Parse runs the walk from the start, demands the whole text be
 * used, and turns any failure or exception into null. The helpers below read the resulting tree
 * without casts, giving null or the caller's default when a shape does not match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Teltalor
{
    /// <summary>
    /// Reads the small JSON answers of the drive. An object comes back as a
    /// Dictionary&lt;string, object&gt;, an array as a List&lt;object&gt;, a string as a string, a
    /// whole number as a long, any other number as a double, true/false as a bool and null as
    /// null.
    /// </summary>
    internal static class JsonLite
    {
        // Deeper nesting than this is taken as bad input, so a hostile answer cannot exhaust the
        // stack.
        private const int MaxDepth = 256;

        // The value the text holds; null when it is not JSON, or cut off.
        public static object Parse(string text)
        {
            if (text == null) return null;
            try
            {
                int at = 0;
                object value;
                // A false result means the text is malformed or ends early, and the cursor is then
                // meaningless, so nothing more is read.
                if (!Value(text, ref at, 0, out value)) return null;
                SkipSpace(text, ref at);
                // Anything after the value means the text was not one JSON value.
                return at == text.Length ? value : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Gives null for a null or non-object value, so reads chain as Long(Object(x), "k", 0)
        /// without checks.
        /// </summary>
        public static Dictionary<string, object> Object(object value)
        {
            return value as Dictionary<string, object>;
        }

        public static List<object> Array(object value)
        {
            return value as List<object>;
        }

        /// <summary>
        /// True even when the key holds a JSON null; keys compare ordinally, so "Id" and "id"
        /// differ.
        /// </summary>
        public static bool Has(Dictionary<string, object> o, string key)
        {
            return o != null && o.ContainsKey(key);
        }

        // The whole number under key; dflt when it is missing or not a whole number.
        public static long Long(Dictionary<string, object> o, string key, long dflt)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v)) return dflt;
            if (v is long) return (long)v;
            if (v is double)
            {
                double d = (double)v;
                // 9.2233720368547758E18 is 2^63; the bound is strict because long.MaxValue
                // converted to a double rounds up to that value, and casting it back would not
                // fit. So 1e3 gives 1000, while 3.5 gives dflt.
                if (d == Math.Floor(d) && d >= long.MinValue && d < 9.2233720368547758E18) return (long)d;
            }
            return dflt;
        }

        public static bool Bool(Dictionary<string, object> o, string key, bool dflt)
        {
            object v;
            // Only a real JSON bool counts: null, a number or the string "true" all give dflt.
            if (o == null || !o.TryGetValue(key, out v) || !(v is bool)) return dflt;
            return (bool)v;
        }

        // The string under key; null when o is null, or the key is missing or not a string.
        public static string Str(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || !o.TryGetValue(key, out v)) return null;
            return v as string;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped; any other space character ends up
        /// as a stray character and fails the parse.
        /// </summary>
        private static void SkipSpace(string s, ref int at)
        {
            while (at < s.Length && (s[at] == ' ' || s[at] == '\t' || s[at] == '\n' || s[at] == '\r')) at++;
        }

        private static bool Value(string s, ref int at, int depth, out object value)
        {
            value = null;
            // Checked before reading, so a container at depth 256 can still be read but any value
            // inside it fails, allowing 257 levels in all.
            if (depth > MaxDepth) return false;
            SkipSpace(s, ref at);
            // Empty or all-space text fails here, so Parse("") gives null.
            if (at >= s.Length) return false;
            char c = s[at];
            if (c == '{') return Obj(s, ref at, depth, out value);
            if (c == '[') return Arr(s, ref at, depth, out value);
            if (c == '"')
            {
                string str;
                if (!Text(s, ref at, out str)) return false;
                value = str;
                return true;
            }
            if (Word(s, ref at, "true")) { value = true; return true; }
            if (Word(s, ref at, "false")) { value = false; return true; }
            // value is already null from the start of the method, so a JSON null succeeds with a
            // null value; callers tell it from failure only by the return.
            if (Word(s, ref at, "null")) return true;
            return Number(s, ref at, out value);
        }

        private static bool Word(string s, ref int at, string word)
        {
            if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        private static bool Obj(string s, ref int at, int depth, out object value)
        {
            value = null;
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            at++;
            SkipSpace(s, ref at);
            // An empty object is accepted only right after the brace; {"a":1,} fails because the
            // loop then needs a quoted key.
            if (at < s.Length && s[at] == '}') { at++; value = o; return true; }
            for (; ; )
            {
                SkipSpace(s, ref at);
                string key;
                if (at >= s.Length || s[at] != '"' || !Text(s, ref at, out key)) return false;
                SkipSpace(s, ref at);
                if (at >= s.Length || s[at] != ':') return false;
                at++;
                object item;
                // One level deeper than this object, so the depth cap counts every container on
                // the way down.
                if (!Value(s, ref at, depth + 1, out item)) return false;
                // A key given twice keeps its last value.
                o[key] = item;
                SkipSpace(s, ref at);
                if (at >= s.Length) return false;
                if (s[at] == ',') { at++; continue; }
                if (s[at] != '}') return false;
                at++;
                value = o;
                return true;
            }
        }

        private static bool Arr(string s, ref int at, int depth, out object value)
        {
            value = null;
            var list = new List<object>();
            at++;
            SkipSpace(s, ref at);
            // [] is accepted only here; [1,] fails because Value after the comma meets ']' and
            // falls through to Number, which needs a digit.
            if (at < s.Length && s[at] == ']') { at++; value = list; return true; }
            for (; ; )
            {
                object item;
                if (!Value(s, ref at, depth + 1, out item)) return false;
                list.Add(item);
                SkipSpace(s, ref at);
                if (at >= s.Length) return false;
                if (s[at] == ',') { at++; continue; }
                if (s[at] != ']') return false;
                at++;
                value = list;
                return true;
            }
        }

        // A string starting at the quote at `at`; false when it does not end or has a bad escape.
        private static bool Text(string s, ref int at, out string value)
        {
            value = null;
            var sb = new StringBuilder();
            // The scan uses its own index and moves at only once the closing quote is found.
            int i = at + 1;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"')
                {
                    at = i;
                    value = sb.ToString();
                    return true;
                }
                // Raw control characters must be escaped in JSON, so one inside the quotes fails
                // the string.
                if (c < ' ') return false;
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) return false;
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) return false;
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: return false;
                }
            }
            // The text ran out before a closing quote.
            return false;
        }

        private static bool Number(string s, ref int at, out object value)
        {
            value = null;
            int start = at;
            int i = at;
            // A leading '+' or a bare '.5' fails, since a digit must follow the optional minus;
            // leading zeros such as 007 are still accepted.
            if (i < s.Length && s[i] == '-') i++;
            int digits = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            if (i == digits) return false;
            bool whole = true;
            if (i < s.Length && s[i] == '.')
            {
                whole = false;
                i++;
                int frac = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                // "1." fails: a decimal point needs at least one digit after it, as an exponent
                // does below.
                if (i == frac) return false;
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                whole = false;
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                int exp = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
                if (i == exp) return false;
            }
            string text = s.Substring(start, i - start);
            at = i;
            long n;
            // A whole number too large for a long is kept as a double.
            if (whole && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
            {
                value = n;
                return true;
            }
            double d;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return false;
            value = d;
            return true;
        }
    }
}
