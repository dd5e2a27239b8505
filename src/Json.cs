/*
 * Turns JSON text into plain .NET values and writes such values back as indented JSON text, with J
 * giving typed access to what was read that returns null instead of throwing. Parse hands the text
 * to a Reader, a recursive-descent parser whose methods all share one cursor, At; each method
 * consumes its token and leaves At just past it. Write walks a value recursively and passes the
 * nesting depth down, so each level indents two more spaces. No state survives between calls,
 * since each Parse gets its own Reader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// A small JSON reader and writer. Objects read as Dictionary&lt;string, object&gt; in document
/// order, arrays as List&lt;object&gt;, every number as double. Writing uses the layout of Python's
/// json.dumps(indent=2), without a trailing newline.
/// </summary>
internal static class Json {
    public static object Parse(string text) {
        if (text == null) throw new FormatException("no JSON text");
        var reader = new Reader(text);
        // A BOM kept by Encoding.UTF8.GetString is skipped.
        if (text.Length > 0 && text[0] == '\uFEFF') reader.At = 1;
        // Value skips leading whitespace itself, so an empty or all-space text throws "unexpected
        // end of JSON" here.
        object value = reader.Value();
        reader.Space();
        if (reader.At < text.Length) throw reader.Error("unexpected text after the value");
        return value;
    }

    public static string Write(object value) {
        var sb = new StringBuilder();
        WriteValue(sb, value, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Only boxed built-in numeric types count; a char, a bool or a numeric string such as "3" does
    /// not.
    /// </summary>
    public static bool IsNumber(object o) =>
        o is double || o is float || o is int || o is long || o is short || o is byte ||
        o is sbyte || o is uint || o is ulong || o is ushort || o is decimal;

    /// <summary>
    /// The order of the tests matters: string comes before IEnumerable because a string enumerates
    /// its chars, and IDictionary comes before IEnumerable because a dictionary enumerates its
    /// entries. Anything left unmatched is written as the quoted invariant-culture text of the
    /// object.
    /// </summary>
    static void WriteValue(StringBuilder sb, object value, int depth) {
        if (value == null) { sb.Append("null"); return; }
        if (value is string s) { WriteString(sb, s); return; }
        if (value is bool b) { sb.Append(b ? "true" : "false"); return; }
        // A float is widened to double first, so 0.1f is written with the double's digits,
        // 0.10000000149011612.
        if (value is double || value is float) { sb.Append(Number(Convert.ToDouble(value, CultureInfo.InvariantCulture))); return; }
        // Other numbers keep their own invariant text, so 12.50m is written as 12.50 and a long
        // keeps all its digits instead of passing through double.
        if (IsNumber(value)) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
        if (value is IDictionary map) {
            // An empty container stays on one line instead of opening an indented block.
            if (map.Count == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            bool first = true;
            foreach (DictionaryEntry kv in map) {
                // The comma goes in front of the newline before every entry but the first, so no
                // trailing comma appears; a one-entry map {"a": 1} at depth 0 comes out as "{",
                // newline, two spaces, "a": 1, newline, "}".
                sb.Append(first ? "\n" : ",\n").Append(' ', 2 * (depth + 1));
                first = false;
                // Keys that are not strings are written as their invariant-culture text, always
                // quoted.
                WriteString(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                sb.Append(": ");
                WriteValue(sb, kv.Value, depth + 1);
            }
            sb.Append('\n').Append(' ', 2 * depth).Append('}');
            return;
        }
        if (value is IEnumerable items) {
            // The sequence is copied into a list once, so the empty check and the indexed loop see
            // the same items and a one-pass sequence is enumerated only once.
            var list = items.Cast<object>().ToList();
            if (list.Count == 0) { sb.Append("[]"); return; }
            sb.Append('[');
            for (int i = 0; i < list.Count; i++) {
                sb.Append(i == 0 ? "\n" : ",\n").Append(' ', 2 * (depth + 1));
                WriteValue(sb, list[i], depth + 1);
            }
            sb.Append('\n').Append(' ', 2 * depth).Append(']');
            return;
        }
        WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    /// <summary>The shortest text that reads back as the same double: 0.4, 6, 1e-05. JSON has no
    /// NaN or infinity, so those are written as null.</summary>
    static string Number(double d) {
        if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
        // The "R" text is parsed back and compared; if it does not give the same double, the
        // 17-significant-digit form, which always round-trips, is used instead.
        string r = d.ToString("R", CultureInfo.InvariantCulture);
        if (double.Parse(r, NumberStyles.Float, CultureInfo.InvariantCulture) != d) r = d.ToString("G17", CultureInfo.InvariantCulture);
        // Lower-casing turns an exponent such as 1E-05 into 1e-05.
        return r.ToLowerInvariant();
    }

    static void WriteString(StringBuilder sb, string s) {
        sb.Append('"');
        foreach (char c in s) {
            switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Parse may set At directly before the first read, as it does to step over a BOM.
    /// </summary>
    sealed class Reader {
        readonly string text;
        public int At;
        public Reader(string text) { this.text = text; }

        public FormatException Error(string what) {
            int line = 1, column = 1;
            for (int i = 0; i < At && i < text.Length; i++) {
                if (text[i] == '\n') { line++; column = 1; } else column++;
            }
            return new FormatException($"{what} at line {line}, column {column}");
        }

        /// <summary>
        /// Only the four whitespace characters JSON allows are skipped; any other space character
        /// fails at the next token.
        /// </summary>
        public void Space() {
            while (At < text.Length && (text[At] == ' ' || text[At] == '\t' || text[At] == '\n' || text[At] == '\r')) At++;
        }

        /// <summary>
        /// The first character picks the kind of value; a leading '+', '.' or single quote falls
        /// through to the error.
        /// </summary>
        public object Value() {
            Space();
            if (At >= text.Length) throw Error("unexpected end of JSON");
            char c = text[At];
            switch (c) {
                case '{': return Object();
                case '[': return Array();
                case '"': return String();
                case 't': Word("true"); return true;
                case 'f': Word("false"); return false;
                case 'n': Word("null"); return null;
                default:
                    if (c == '-' || (c >= '0' && c <= '9')) return Number();
                    throw Error($"unexpected character '{c}'");
            }
        }

        void Word(string word) {
            // Only the word's own length is compared, so "trueish" reads as true and the caller
            // then fails at the 'i'; a text that ends early, as in "tru", compares unequal.
            if (string.CompareOrdinal(text, At, word, 0, word.Length) != 0) throw Error("unexpected word");
            At += word.Length;
        }

        Dictionary<string, object> Object() {
            var map = new Dictionary<string, object>();
            At++;
            Space();
            // An empty object, "{}" or "{ }", returns before the loop, because the loop needs a
            // key.
            if (At < text.Length && text[At] == '}') { At++; return map; }
            while (true) {
                Space();
                // After a comma a key is required, so a trailing comma as in {"a":1,} fails here.
                if (At >= text.Length || text[At] != '"') throw Error("expected a string key");
                string key = String();
                Space();
                if (At >= text.Length || text[At] != ':') throw Error("expected ':'");
                At++;
                // A repeated key overwrites the earlier value, so {"a":1,"a":2} reads a as 2.
                map[key] = Value();
                Space();
                if (At < text.Length && text[At] == ',') { At++; continue; }
                if (At < text.Length && text[At] == '}') { At++; return map; }
                throw Error("expected ',' or '}'");
            }
        }

        /// <summary>
        /// Entered with At on '['; a trailing comma as in [1,] fails inside Value at the ']'.
        /// </summary>
        List<object> Array() {
            var list = new List<object>();
            At++;
            Space();
            if (At < text.Length && text[At] == ']') { At++; return list; }
            while (true) {
                list.Add(Value());
                Space();
                if (At < text.Length && text[At] == ',') { At++; continue; }
                if (At < text.Length && text[At] == ']') { At++; return list; }
                throw Error("expected ',' or ']'");
            }
        }

        /// <summary>
        /// Entered with At on the opening quote and left just past the closing one; the decoded
        /// text is built up as escapes are met.
        /// </summary>
        string String() {
            var sb = new StringBuilder();
            At++;
            while (true) {
                if (At >= text.Length) throw Error("unterminated string");
                char c = text[At];
                if (c == '"') { At++; return sb.ToString(); }
                // Raw control characters must be escaped in JSON, so a literal tab or newline
                // inside quotes is an error.
                if (c < 0x20) throw Error("control character in string");
                if (c != '\\') { sb.Append(c); At++; continue; }
                if (At + 1 >= text.Length) throw Error("unterminated string");
                char e = text[At + 1];
                At += 2;
                switch (e) {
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
                        if (At + 4 > text.Length || !int.TryParse(text.Substring(At, 4), NumberStyles.AllowHexSpecifier,
                                                                  CultureInfo.InvariantCulture, out code))
                            throw Error("bad \\u escape");
                        sb.Append((char)code);
                        At += 4;
                        break;
                    default:
                        // Stepping back one puts the reported position on the bad escape letter.
                        At--;
                        throw Error($"bad escape '\\{e}'");
                }
            }
        }

        /// <summary>
        /// Follows the JSON number grammar: an optional minus, then either a single 0 or a run of
        /// digits, an optional fraction with at least one digit, and an optional exponent; only the
        /// scanned slice goes to double.Parse. A leading zero ends the integer part, so "01" reads
        /// 0 and the caller fails at '1', while "-", "1." and "1e" fail here.
        /// </summary>
        double Number() {
            int start = At;
            if (text[At] == '-') At++;
            if (At < text.Length && text[At] == '0') At++;
            else if (!Digits()) throw Error("bad number");
            if (At < text.Length && text[At] == '.') { At++; if (!Digits()) throw Error("bad number"); }
            if (At < text.Length && (text[At] == 'e' || text[At] == 'E')) {
                At++;
                if (At < text.Length && (text[At] == '+' || text[At] == '-')) At++;
                if (!Digits()) throw Error("bad number");
            }
            return double.Parse(text.Substring(start, At - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        bool Digits() {
            int start = At;
            while (At < text.Length && text[At] >= '0' && text[At] <= '9') At++;
            return At > start;
        }
    }
}

/// <summary>Null-safe accessors for parsed JSON.</summary>
internal static class J {
    public static object Get(Dictionary<string, object> d, string key) {
        object value;
        // A null map, a null key, a missing key and a JSON null all give null alike.
        return d != null && key != null && d.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// Only a string value is returned; a number is not converted to text.
    /// </summary>
    public static string Str(Dictionary<string, object> d, string key) => Get(d, key) as string;

    public static Dictionary<string, object> Obj(object o) => o as Dictionary<string, object>;

    public static List<object> Arr(object o) => o as List<object>;

    /// <summary>
    /// Any boxed numeric type widens to double; a string such as "3" gives null.
    /// </summary>
    public static double? Double(object o) =>
        Json.IsNumber(o) ? Convert.ToDouble(o, CultureInfo.InvariantCulture) : (double?)null;

    /// <summary>A whole number that fits an int; anything else is null.</summary>
    public static int? Int(object o) {
        double? d = Double(o);
        // NaN fails the Floor test and infinities fail the range test, so 2.0 gives 2 while 2.5,
        // 3e9 and NaN give null.
        if (d == null || d.Value != Math.Floor(d.Value) || d.Value < int.MinValue || d.Value > int.MaxValue) return null;
        return (int)d.Value;
    }

    public static bool? Bool(object o) => o is bool b ? b : (bool?)null;

    /// <summary>A positive size from [w, h] or from text like "192x208".</summary>
    public static SizeD? Size(object o) {
        double? w, h;
        // Both parts must parse and be above zero: "192x208" and [192, 208] give 192 by 208, while
        // "0x5" and "192x208x1" give null.
        if (!Pair(o, new[] { 'x', 'X', '×' }, out w, out h) || !(w > 0) || !(h > 0)) return null;
        return new SizeD(w.Value, h.Value);
    }

    /// <summary>A point from [x, y] or from text like "4,-2".</summary>
    public static PointD? Point(object o) {
        double? x, y;
        // The comma splits "4,-2" into "4" and "-2"; each part then goes through
        // Store.ParseDouble.
        if (!Pair(o, new[] { ',' }, out x, out y)) return null;
        return new PointD(x.Value, y.Value);
    }

    /// <summary>
    /// The result is false, with both outputs left null or only one set, unless the input is a
    /// two-item list or a string holding exactly one separator and both parts read as numbers.
    /// </summary>
    static bool Pair(object o, char[] separators, out double? a, out double? b) {
        a = b = null;
        if (o is List<object> list && list.Count == 2) { a = Double(list[0]); b = Double(list[1]); }
        else if (o is string s) {
            string[] parts = s.Split(separators);
            if (parts.Length == 2) { a = Store.ParseDouble(parts[0]); b = Store.ParseDouble(parts[1]); }
        }
        return a != null && b != null;
    }

    /// <summary>
    /// Boxes each double, so the list has the shape Parse produces for a JSON array of numbers.
    /// </summary>
    public static List<object> Numbers(params double[] v) => v.Select(x => (object)x).ToList();

    /// <summary>"a" gives [a]; a list gives its strings; anything else, null included, gives an
    /// empty list.</summary>
    public static List<string> StringList(object o) {
        if (o is string s) return new List<string> { s };
        // Items that are not strings, nulls included, are dropped: ["a", 1, null] gives ["a"].
        if (o is List<object> list) return list.OfType<string>().ToList();
        return new List<string>();
    }
}
