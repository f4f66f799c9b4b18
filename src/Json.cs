/*
 * Reads and writes the small JSON the tray exchanges. Parse drives a Parser that walks the string
 * with one cursor. Value looks at the first character and hands off to Object, Array, String, a
 * literal word or Number, and every failure throws a FormatException carrying the cursor position.
 * Objects come back as ordinal-keyed Dictionary<string, object> and arrays as List<object>, which
 * Obj and Get read without throwing on null. Write goes the other way through Emit, which sorts
 * object keys so the same dictionary always gives the same text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Quavonix
{
    // The small JSON the tray speaks: the companion's /v1/version and /v1/write/status, and the answers it gives
    // back on the pipe. The parser reads exactly what it's given: nothing guessed, nothing repaired, and a
    // document that doesn't parse is `null` rather than a partial scan of it.
    public static class Json
    {
        /// <summary>
        /// The top value is depth 0 and each object or array level adds one, so 65 nested empty
        /// arrays parse and 66 don't. Deep input fails as a FormatException rather than exhausting
        /// the stack.
        /// </summary>
        const int Deepest = 64;

        // Whole numbers come back as `long`, everything else numeric as `double`.
        public static object Parse(string text)
        {
            // Null text is treated as empty, so it fails with "no value". Whitespace is skipped on
            // both sides, and anything left afterwards fails, so "1 2" is refused rather than read
            // as 1.
            Parser p = new Parser(text ?? "");
            p.Space();
            object value = p.Value(0);
            p.Space();
            if (!p.End)
                throw p.Fail("text after the value");
            return value;
        }

        public static object TryParse(string text)
        {
            // Only FormatException is caught. A literal null, a null text and a bad document all
            // give null.
            try { return text == null ? null : Parse(text); }
            catch (FormatException) { return null; }
        }

        public static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            Emit(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// Obj is null for anything that isn't an object, and Get is null for a null dictionary or
        /// a missing key. Lookups can therefore chain, as in Get(Obj(Get(v, "update")), "version").
        /// </summary>
        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        public static object Get(Dictionary<string,object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }

        static void Emit(StringBuilder sb, object v)
        {
            if (v == null)
            {
                sb.Append("null");
                return;
            }
            // Strings are tested before IEnumerable because a string is itself enumerable.
            string text = v as string;
            if (text != null)
            {
                Quote(sb, text);
                return;
            }
            if (v is bool)
            {
                sb.Append((bool)v ? "true" : "false");
                return;
            }
            if (v is double)
            {
                double d = (double)v;
                // NaN and infinities have no JSON form, so they are written as null. The "R"
                // format keeps enough digits to read the same double back.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d)
                    ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is float)
            {
                // A float is widened to double first, so it gets the same NaN check.
                Emit(sb, (double)(float)v);
                return;
            }
            // Dictionaries come before IEnumerable; otherwise they would be written as a list of
            // key/value pairs.
            IDictionary<string, object> items = v as IDictionary<string, object>;
            if (items != null)
            {
                sb.Append('{');
                bool first = true;
                // Keys are sorted ordinally, so a dictionary filled b then a writes as
                // {"a":…,"b":…}.
                foreach (string key in items.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    if (!first)
                        sb.Append(',');
                    first = false;
                    Quote(sb, key);
                    sb.Append(':');
                    Emit(sb, items[key]);
                }
                sb.Append('}');
                return;
            }
            System.Collections.IEnumerable seq = v as System.Collections.IEnumerable;
            if (seq != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in seq)
                {
                    if (!first)
                        sb.Append(',');
                    first = false;
                    Emit(sb, item);
                }
                sb.Append(']');
                return;
            }
            // Integers and other formattable values use the invariant culture, so no local
            // separators or decimal marks appear.
            IFormattable number = v as IFormattable;
            if (number != null)
            {
                sb.Append(number.ToString(null, CultureInfo.InvariantCulture));
                return;
            }
            // Anything else is written as its ToString, quoted.
            Quote(sb, v.ToString());
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        sealed class Parser
        {
            /// <summary>
            /// s is the whole document and i is the single cursor every method advances.
            /// </summary>
            readonly string s;
            int i;

            public Parser(string text) { s = text; }
            public bool End { get { return i >= s.Length; } }
            /// <summary>
            /// Fail returns the exception rather than throwing it, so callers write throw
            /// Fail(...).
            /// </summary>
            public FormatException Fail(string what) { return new FormatException("JSON: " + what + " at " + i); }

            public void Space()
            {
                // Only the four JSON whitespace characters are skipped.
                while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r'))
                    i++;
            }

            public object Value(int depth)
            {
                if (depth > Deepest)
                    throw Fail("nested too deep");
                if (End)
                    throw Fail("no value");
                // Anything unexpected falls to Number, which reports "a value" when no digit
                // follows.
                switch (s[i])
                {
                    case '{': return Object(depth);
                    case '[': return Array(depth);
                    case '"': return String();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default: return Number();
                }
            }

            void Word(string w)
            {
                // Comparing with a fixed length also fails a truncated "tru". A word followed by
                // letters, such as truex, passes here and fails at the next separator check.
                if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0)
                    throw Fail("unknown word");
                i += w.Length;
            }

            Dictionary<string, object> Object(int depth)
            {
                // A repeated key keeps its last value, because the indexer overwrites.
                Dictionary<string, object> members = new Dictionary<string, object>(StringComparer.Ordinal);
                i++;
                Space();
                // The empty object is handled up front, so the loop can demand a key after each
                // comma and reject {"a":1,}.
                if (!End && s[i] == '}')
                {
                    i++;
                    return members;
                }
                while (true)
                {
                    Space();
                    if (End || s[i] != '"')
                        throw Fail("a key");
                    string key = String();
                    Space();
                    if (End || s[i] != ':')
                        throw Fail("':'");
                    i++;
                    Space();
                    members[key] = Value(depth + 1);
                    Space();
                    if (End)
                        throw Fail("unclosed object");
                    if (s[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    if (s[i] == '}')
                    {
                        i++;
                        return members;
                    }
                    throw Fail("',' or '}'");
                }
            }

            List<object> Array(int depth)
            {
                List<object> list = new List<object>();
                i++;
                Space();
                // After a comma a value is required, so [1,] fails with "a value".
                if (!End && s[i] == ']')
                {
                    i++;
                    return list;
                }
                while (true)
                {
                    Space();
                    list.Add(Value(depth + 1));
                    Space();
                    if (End)
                        throw Fail("unclosed array");
                    if (s[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    if (s[i] == ']')
                    {
                        i++;
                        return list;
                    }
                    throw Fail("',' or ']'");
                }
            }

            // An unescaped control character inside a string is rejected rather than repaired.
            string String()
            {
                i++;
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    if (End)
                        throw Fail("unclosed string");
                    // The cursor moves past each character as it is read, so on the closing quote
                    // it already sits after the string.
                    char c = s[i++];
                    if (c == '"')
                        return sb.ToString();
                    if (c < ' ')
                        throw Fail("control character in a string");
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    if (End)
                        throw Fail("unclosed escape");
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); continue;
                        case '\\': sb.Append('\\'); continue;
                        case '/': sb.Append('/'); continue;
                        case 'b': sb.Append('\b'); continue;
                        case 'f': sb.Append('\f'); continue;
                        case 'n': sb.Append('\n'); continue;
                        case 'r': sb.Append('\r'); continue;
                        case 't': sb.Append('\t'); continue;
                        case 'u':
                            if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier,
                                    CultureInfo.InvariantCulture, out int hex))
                                throw Fail("bad \\u escape");
                            sb.Append((char)hex);
                            i += 4;
                            continue;
                        default: throw Fail("bad escape");
                    }
                }
            }

            object Number()
            {
                int begin = i;
                // The scan only finds the span (optional minus, at least one digit, optional
                // fraction and exponent), and the parsers below judge it. For example, -12 gives
                // long -12, 1.5e3 gives double 1500, and 1e fails as a bad number.
                if (i < s.Length && s[i] == '-')
                    i++;
                int whole = i;
                while (i < s.Length && s[i] >= '0' && s[i] <= '9')
                    i++;
                if (i == whole)
                    throw Fail("a value");
                bool integral = true;
                if (i < s.Length && s[i] == '.')
                {
                    integral = false;
                    i++;
                    while (i < s.Length && s[i] >= '0' && s[i] <= '9')
                        i++;
                }
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                {
                    integral = false;
                    i++;
                    if (i < s.Length && (s[i] == '+' || s[i] == '-'))
                        i++;
                    while (i < s.Length && s[i] >= '0' && s[i] <= '9')
                        i++;
                }
                string text = s.Substring(begin, i - begin);
                // A whole number too large for long, such as 9223372036854775808, falls through to
                // double rather than failing.
                if (integral && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                        out long whole64))
                    return whole64;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double f))
                    return f;
                throw Fail("bad number");
            }
        }
    }
}
