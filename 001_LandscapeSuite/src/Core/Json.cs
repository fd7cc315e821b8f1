using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LandscapeSuite.Core
{
    // The suite's own small JSON: the writer the records build their text with (Str, Prop,
    // PropNum append to a StringBuilder), and a reader that turns such text back into nodes.
    // Numbers and booleans keep the text they were written as, so a value such as 1e3 or an
    // "R"-formatted double is read back exactly and can be written back unchanged.
    public static class Json
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public enum Kind { Null, Bool, Num, Str, Arr, Obj }

        /// <summary>One parsed value. Props is set only on an object (in the order given),
        /// Items only on an array; Text is the string, or the number/boolean as written.</summary>
        public sealed class Node
        {
            public Kind Kind;
            public string Text;
            public List<Node> Items;
            public Dictionary<string, Node> Props;

            /// <summary>The member of an object by its exact name; null when absent or not an object.</summary>
            public Node this[string key]
            {
                get
                {
                    Node n;
                    return Props != null && key != null && Props.TryGetValue(key, out n) ? n : null;
                }
            }

            /// <summary>Members of an array, or of an object; 0 for anything else.</summary>
            public int Count => Items != null ? Items.Count : Props != null ? Props.Count : 0;

            /// <summary>The value as text: a string as it is, a number or boolean as written;
            /// null for null, arrays and objects.</summary>
            public string AsString => Kind == Kind.Str || Kind == Kind.Num || Kind == Kind.Bool ? Text : null;

            /// <summary>The value as a whole number (a number, or a string holding one); 0 otherwise.</summary>
            public long AsLong
            {
                get
                {
                    if (Kind != Kind.Num && Kind != Kind.Str) return 0;
                    string t = (Text ?? "").Trim();
                    long l;
                    if (long.TryParse(t, NumberStyles.Integer, Inv, out l)) return l;
                    double d;
                    if (double.TryParse(t, NumberStyles.Float, Inv, out d) && !double.IsNaN(d) && !double.IsInfinity(d)
                        && d >= long.MinValue && d <= long.MaxValue) return (long)d;
                    return 0;
                }
            }
        }

        // ---- writer ------------------------------------------------------------------------------

        /// <summary>Appends s as a quoted JSON string ("" for null).</summary>
        public static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s ?? "")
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
                        // Control characters (the unit and record separators the records join
                        // with among them) are written as \u escapes.
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Appends "key":"value", then a comma unless this is the object's last property.</summary>
        public static void Prop(StringBuilder sb, string key, string value, bool comma = true)
        {
            Str(sb, key);
            sb.Append(':');
            Str(sb, value);
            if (comma) sb.Append(',');
        }

        /// <summary>Appends "key":number, then a comma unless this is the object's last property.</summary>
        public static void PropNum(StringBuilder sb, string key, long value, bool comma = true)
        {
            Str(sb, key);
            sb.Append(':').Append(value.ToString(Inv));
            if (comma) sb.Append(',');
        }

        public static void PropNum(StringBuilder sb, string key, double value, bool comma = true)
        {
            Str(sb, key);
            // A number JSON cannot carry is written as null.
            sb.Append(':');
            if (double.IsNaN(value) || double.IsInfinity(value)) sb.Append("null");
            else sb.Append(value.ToString("R", Inv));
            if (comma) sb.Append(',');
        }

        // ---- reader ------------------------------------------------------------------------------

        /// <summary>The value the text holds; null for blank text. Text that is not JSON throws
        /// a FormatException naming the place it stopped.</summary>
        public static Node Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            int i = 0;
            // A byte-order mark left at the front of a file read as text is skipped.
            if (text[0] == '\uFEFF') i = 1;
            Node n = Value(text, ref i);
            Skip(text, ref i);
            if (i < text.Length) throw Bad(text, i, "more text after the value");
            return n;
        }

        static Node Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Bad(s, i, "the text ends where a value should be");
            char c = s[i];
            switch (c)
            {
                case '{': return Obj(s, ref i);
                case '[': return Arr(s, ref i);
                case '"': return new Node { Kind = Kind.Str, Text = Quoted(s, ref i) };
                case 't': Word(s, ref i, "true"); return new Node { Kind = Kind.Bool, Text = "true" };
                case 'f': Word(s, ref i, "false"); return new Node { Kind = Kind.Bool, Text = "false" };
                case 'n': Word(s, ref i, "null"); return new Node { Kind = Kind.Null };
                default:
                    if (c == '-' || c == '+' || c == '.' || char.IsDigit(c)) return Num(s, ref i);
                    throw Bad(s, i, "'" + c + "' cannot start a value");
            }
        }

        static Node Obj(string s, ref int i)
        {
            var n = new Node { Kind = Kind.Obj, Props = new Dictionary<string, Node>(StringComparer.Ordinal) };
            i++;                                                        // past '{'
            while (true)
            {
                Skip(s, ref i);
                if (i >= s.Length) throw Bad(s, i, "an object is not closed");
                if (s[i] == '}') { i++; return n; }                     // also takes a trailing comma
                if (s[i] != '"') throw Bad(s, i, "a property name should be quoted");
                string key = Quoted(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ':') throw Bad(s, i, "':' should follow a property name");
                i++;
                // A repeated name keeps the last value, as most readers do.
                n.Props[key] = Value(s, ref i);
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return n; }
                throw Bad(s, i, "',' or '}' should follow a property");
            }
        }

        static Node Arr(string s, ref int i)
        {
            var n = new Node { Kind = Kind.Arr, Items = new List<Node>() };
            i++;                                                        // past '['
            while (true)
            {
                Skip(s, ref i);
                if (i >= s.Length) throw Bad(s, i, "an array is not closed");
                if (s[i] == ']') { i++; return n; }
                n.Items.Add(Value(s, ref i));
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return n; }
                throw Bad(s, i, "',' or ']' should follow an array member");
            }
        }

        static string Quoted(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;                                                        // past the opening quote
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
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
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, Inv, out code))
                            throw Bad(s, i, "a \\u escape needs four hex digits");
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: throw Bad(s, i - 1, "unknown escape \\" + e);
                }
            }
            throw Bad(s, i, "a string is not closed");
        }

        static Node Num(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && ("+-.eE".IndexOf(s[i]) >= 0 || char.IsDigit(s[i]))) i++;
            string t = s.Substring(start, i - start);
            double d;
            if (!double.TryParse(t, NumberStyles.Float, Inv, out d)) throw Bad(s, start, "'" + t + "' is not a number");
            return new Node { Kind = Kind.Num, Text = t };
        }

        static void Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) throw Bad(s, i, "expected " + word);
            i += word.Length;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static FormatException Bad(string s, int at, string why)
        {
            return new FormatException("JSON: " + why + " (at character " + at.ToString(Inv) + " of " + s.Length.ToString(Inv) + ")");
        }
    }
}
