/*
 * Reads JSON text into plain .NET values and writes such values back out as JSON. Parse drives a
 * private cursor-based Parser that picks a reader from the first character of each value and
 * recurses for objects and arrays. Objects come back as JObj, arrays as List<object>, integers as
 * long and other numbers as double. Serialize turns values back into text by type tests in a fixed
 * order, recursing through dictionaries and sequences, and indents by two spaces when asked. JObj
 * adds typed getters that give null or false instead of throwing, plus a deep Clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garsania.Setup
{
    /// <summary>One parsed JSON object: numbers are long (or double), arrays List&lt;object&gt;; a missing or wrong-typed key gives null or false.</summary>
    public class JObj : Dictionary<string, object>
    {
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive and independent of culture, so "Name" and
        /// "name" are two different keys.
        /// </summary>
        public JObj() : base(StringComparer.Ordinal) { }

        /// <summary>
        /// Hides the dictionary indexer so that a missing or null key reads as null instead of
        /// throwing. Setting still goes through the base indexer, so setting with a null key throws
        /// ArgumentNullException.
        /// </summary>
        public new object this[string key]
        {
            get { object v; return key != null && TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }

        /// <summary>
        /// Unlike the indexer, this tells a key that holds JSON null apart from a key that is
        /// absent.
        /// </summary>
        public bool Has(string k) { return k != null && ContainsKey(k); }
        public string Str(string k) { return this[k] as string; }
        /// <summary>
        /// Accepts only whole values: a long as is, an int widened, or a double with no fraction
        /// that fits in a long. For example 3.0 gives 3, while 3.5, "3" and a missing key all give
        /// null.
        /// </summary>
        public long? Long(string k)
        {
            object v = this[k];
            if (v is long) return (long)v;
            if (v is int) return (int)v;
            // The 9.2e18 bound keeps the cast inside long's range (about 9.22e18). A double such
            // as 1e19 therefore gives null instead of an unspecified conversion.
            if (v is double && Math.Abs((double)v) < 9.2e18 && Math.Floor((double)v) == (double)v) return (long)(double)v;
            return null;
        }
        /// <summary>
        /// Only a stored boolean true gives true; a missing key, null, the string "true" or the
        /// number 1 all give false.
        /// </summary>
        public bool Bool(string k) { object v = this[k]; return v is bool && (bool)v; }
        public JObj Obj(string k) { return this[k] as JObj; }
        public List<object> Arr(string k) { return this[k] as List<object>; }

        /// <summary>
        /// Nested JObj and List&lt;object&gt; values are copied recursively, so editing the clone's
        /// nested objects or lists leaves this object's untouched. Any other value is shared as the
        /// same reference.
        /// </summary>
        public JObj Clone()
        {
            var c = new JObj();
            foreach (var kv in this) c[kv.Key] = CloneValue(kv.Value);
            return c;
        }

        private static object CloneValue(object v)
        {
            var o = v as JObj;
            if (o != null) return o.Clone();
            var l = v as List<object>;
            // ConvertAll builds a new list and clones each element in turn, so objects inside
            // arrays are deep-copied too.
            if (l != null) return l.ConvertAll(CloneValue);
            return v;
        }
    }

    /// <summary>The JSON reader and writer; bad text throws FormatException.</summary>
    public static class Json
    {
        /// <summary>
        /// Skips leading whitespace, reads exactly one value, then requires that only whitespace
        /// remains. For example " 42 " gives 42L, while "{} x" throws with the position of the x.
        /// </summary>
        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("no JSON text");
            var p = new Parser(text);
            p.Ws();
            object v = p.Value();
            p.Ws();
            if (p.Pos < text.Length) throw new FormatException("unexpected text after JSON at " + p.Pos);
            return v;
        }

        /// <summary>Bad text throws FormatException; valid JSON that is not an object gives null.</summary>
        public static JObj ParseObject(string text)
        {
            return Parse(text) as JObj;
        }

        /// <summary>
        /// Without indent the output is compact. With indent each member or element goes on its own
        /// line, two spaces deeper per level, so {"a":1} is written as {, newline, two spaces and
        /// "a": 1, newline, }.
        /// </summary>
        public static string Serialize(object value, bool indent)
        {
            var sb = new StringBuilder();
            Write(sb, value, indent, 0);
            return sb.ToString();
        }

        /// <summary>
        /// The order of the type tests matters. A string is IEnumerable and so is a dictionary, so
        /// both must be caught before the sequence branch. A char is a primitive, so it must be
        /// caught before the bare-number branch to be written quoted.
        /// </summary>
        private static void Write(StringBuilder sb, object v, bool indent, int depth)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is char) { Quote(sb, v.ToString()); return; }
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // NaN and infinities have no JSON form, so they become null. The "R" format keeps
                // enough digits that parsing the text gives back the same double.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is decimal) { sb.Append(((decimal)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is Enum) { Quote(sb, v.ToString()); return; }
            // Covers the integer primitives left over (int, long, byte and the like), written bare
            // with invariant digits. Bool, char, double and float were already handled above.
            if (v is IConvertible && v.GetType().IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            // Written in the round-trip "o" format inside quotes; Parse reads it back as a string,
            // not as a DateTime.
            if (v is DateTime) { Quote(sb, ((DateTime)v).ToString("o", CultureInfo.InvariantCulture)); return; }
            var dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                // Each key goes through invariant ToString, so any key type becomes a JSON string.
                // Members come out in the dictionary's enumeration order.
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(indent ? ": " : ":");
                    Write(sb, e.Value, indent, depth + 1);
                }
                // An empty dictionary stays {} with no line break inside. Otherwise the closing
                // brace goes on its own line at the parent's depth; the array branch below does
                // the same.
                if (!first) NewLine(sb, indent, depth);
                sb.Append('}');
                return;
            }
            var seq = v as IEnumerable;
            if (seq != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in seq)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    Write(sb, item, indent, depth + 1);
                }
                if (!first) NewLine(sb, indent, depth);
                sb.Append(']');
                return;
            }
            // Any other object falls back to its ToString, written as a quoted string.
            Quote(sb, v.ToString());
        }

        private static void NewLine(StringBuilder sb, bool indent, int depth)
        {
            if (!indent) return;
            sb.Append('\n').Append(' ', depth * 2);
        }

        private static void Quote(StringBuilder sb, string s)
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
        /// Holds the text and one moving position. Each reader starts at Pos and leaves it just
        /// past what it consumed, and this is how Parse can see text left over after the value.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _s;
            public int Pos;
            public Parser(string s) { _s = s; }

            /// <summary>
            /// Whitespace here is whatever char.IsWhiteSpace accepts, which is a wider set than
            /// JSON's four characters.
            /// </summary>
            public void Ws() { while (Pos < _s.Length && char.IsWhiteSpace(_s[Pos])) Pos++; }

            private FormatException Bad(string what) { return new FormatException("bad JSON at " + Pos + ": " + what); }

            /// <summary>
            /// The reader is chosen from the current character alone. Literals must match whole, so
            /// "tru" fails as an unexpected 't'.
            /// </summary>
            public object Value()
            {
                if (Pos >= _s.Length) throw Bad("unexpected end");
                char c = _s[Pos];
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                throw Bad("unexpected '" + c + "'");
            }

            private bool Word(string w)
            {
                // CompareOrdinal compares only the characters that exist, so a literal cut short
                // by the end of the text compares unequal instead of reading past the end.
                if (string.CompareOrdinal(_s, Pos, w, 0, w.Length) != 0) return false;
                Pos += w.Length;
                return true;
            }

            /// <summary>
            /// Enters on '{'. An immediate '}' gives an empty object; otherwise it loops over key,
            /// ':', value, then ',' or '}'. A repeated key keeps its last value because the indexer
            /// overwrites it. A trailing comma, as in {"a":1,}, throws "expected a key".
            /// </summary>
            private JObj Object()
            {
                var o = new JObj();
                Pos++; Ws();
                if (Pos < _s.Length && _s[Pos] == '}') { Pos++; return o; }
                while (true)
                {
                    Ws();
                    if (Pos >= _s.Length || _s[Pos] != '"') throw Bad("expected a key");
                    string k = String();
                    Ws();
                    if (Pos >= _s.Length || _s[Pos] != ':') throw Bad("expected ':'");
                    Pos++; Ws();
                    o[k] = Value();
                    Ws();
                    if (Pos >= _s.Length) throw Bad("unexpected end");
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == '}') { Pos++; return o; }
                    throw Bad("expected ',' or '}'");
                }
            }

            /// <summary>
            /// Has the same shape as Object but without keys. In "[1,]" the ']' reaches Value and
            /// throws as an unexpected character.
            /// </summary>
            private List<object> Array()
            {
                var l = new List<object>();
                Pos++; Ws();
                if (Pos < _s.Length && _s[Pos] == ']') { Pos++; return l; }
                while (true)
                {
                    Ws();
                    l.Add(Value());
                    Ws();
                    if (Pos >= _s.Length) throw Bad("unexpected end");
                    if (_s[Pos] == ',') { Pos++; continue; }
                    if (_s[Pos] == ']') { Pos++; return l; }
                    throw Bad("expected ',' or ']'");
                }
            }

            /// <summary>
            /// Enters on the opening quote and reads up to the next unescaped quote. Raw control
            /// characters inside the string are copied as they are.
            /// </summary>
            private string String()
            {
                var sb = new StringBuilder();
                Pos++;
                while (true)
                {
                    if (Pos >= _s.Length) throw Bad("unterminated string");
                    char c = _s[Pos++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= _s.Length) throw Bad("unterminated escape");
                    char e = _s[Pos++];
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
                            if (Pos + 4 > _s.Length || !int.TryParse(_s.Substring(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw Bad("bad \\u escape");
                            sb.Append((char)code); Pos += 4; break;
                        default: throw Bad("bad escape");
                    }
                }
            }

            /// <summary>
            /// Takes the longest run of digits, signs, dots and exponent letters, then picks the
            /// type. With no '.', 'e' or 'E' it tries long, so "42" gives 42L. "1.5" and "2e3" give
            /// doubles. "99999999999999999999" overflows long and falls back to the double 1E+20.
            /// </summary>
            private object Number()
            {
                int start = Pos;
                if (_s[Pos] == '-') Pos++;
                while (Pos < _s.Length && "0123456789+-.eE".IndexOf(_s[Pos]) >= 0) Pos++;
                string t = _s.Substring(start, Pos - start);
                long l;
                if (t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
                double d;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                throw Bad("bad number '" + t + "'");
            }
        }
    }
}
