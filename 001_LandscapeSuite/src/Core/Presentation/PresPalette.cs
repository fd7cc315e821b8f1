/*
 * Holds named colour tables for leaf, flower and hard finish, plus per-kind default triples, and
 * turns free-text colour words into "#rrggbb" values. Shipped builds the built-in tables, and Read
 * starts from them and overlays whatever palette.json (or its .bak) supplies. Save writes all four
 * tables back through a temp file. Lookups go through Pick and FirstKnown, which map words to a
 * table key or return the table's fallback. Static helpers shift, mix, shade, desaturate and tone
 * "#rrggbb" strings, clamping each channel to 0–255.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core.Presentation {
    // The colour books — Leaf colour, Flower colour, Hard finish.
    // A pale is picked by WHICH WORD matches, never by arithmetic: the hex values are chosen by hand,
    // and an average of them does not land on any of them.
    public sealed class PresPalette {
        /// <summary>
        /// Pick returns these when no word matches; the leaf and finish fallbacks are also the
        /// values of the "Green" and "Sand, brushed" entries.
        /// </summary>
        public const string LeafFallback   = "#4a7d3c";
        public const string FlowerFallback = "#e0764a";
        public const string FinishFallback = "#d6c6a4";

        /// <summary>
        /// Keys compare case-insensitively, so a file key "pink" and the shipped "Pink" are the
        /// same entry.
        /// </summary>
        public readonly Dictionary<string, string> Leaf   = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Flower = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Finish = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each value is {pave/layout, leaf, foliage}; Read only accepts lists of three or more
        /// items and keeps the first three.
        /// </summary>
        public readonly Dictionary<string, string[]> Defaults = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public static PresPalette Shipped() {
            var p = new PresPalette();

            // Each row is {name, hex}; the loop below copies the rows into the dictionary.
            string[,] leaf = {
                {"Green", LeafFallback},   {"Blue/Blue-green", "#5f8a7a"}, {"Silver", "#8a9a8a"},
                {"Variegated", "#8aa04a"}, {"Yellow", "#b8a83a"},          {"Bronze", "#8a6a3a"},
                {"Burgundy", "#6a2a3a"},   {"Purple", "#5a3a6a"},          {"Red", "#8a3a2a"},
                {"Orange", "#b8843a"},     {"Grey", "#7a7a7a"},            {"White", "#d8d8c8"},
                {"Pink", "#c07a9a"},       {"Black", "#2a2a2a"},           {"Brown", "#6a4a2a"},
                {"Blue", "#4a6a9a"}
            };
            for (int i = 0; i < leaf.GetLength(0); i++) p.Leaf[leaf[i, 0]] = leaf[i, 1];

            string[,] flower = {
                {"Blue", "#6a8ad0"}, {"Brown", "#8a6a4a"}, {"Green", "#8aa86a"}, {"Orange", "#e08a3a"},
                {"Pink", "#e88aa8"}, {"Purple", "#a394de"}, {"Red", "#d9583a"}, {"White", "#f6f2e8"},
                {"White/Creamy", "#f0e8c8"}, {"Yellow", "#e9c845"}
            };
            for (int i = 0; i < flower.GetLength(0); i++) p.Flower[flower[i, 0]] = flower[i, 1];

            string[,] finish = {
                {"Flamed grey", "#8a8f93"}, {"Flamed light", "#b3b6b8"}, {"Flamed dark", "#62666a"},
                {"Sand, brushed", FinishFallback}, {"Beige, honed", "#e0d6c3"}, {"Timber, oiled", "#b58c5c"},
                {"Terracotta", "#c6775c"}, {"Gravel grey 10–20", "#c9c3b6"}, {"Polished black", "#3a3c40"},
                {"Timber", "#a8794a"}, {"Hardwood", "#8f5f3a"}, {"Steel", "#7c8288"}, {"Stainless steel", "#a9adb2"},
                {"Aluminium", "#b9bcc0"}, {"Corten", "#9a5a3a"}, {"Cast iron", "#3e4145"}, {"Concrete", "#b8b5ae"},
                {"Precast", "#c2bfb7"}, {"Stone", "#a89f90"}, {"Painted", "#c9c4b8"}, {"Powder-coated", "#5e6368"},
                {"Plastic", "#c7c9c4"}, {"Recycled plastic", "#7e8a7a"}, {"Composite", "#9a7a5a"}, {"Bamboo", "#c4a86a"},
                {"Rope", "#d3c39a"}, {"Glass", "#cfe0e4"}
            };
            for (int i = 0; i < finish.GetLength(0); i++) p.Finish[finish[i, 0]] = finish[i, 1];

            // Kind -> {pave/layout, leaf, foliage} — Lab's seasonal propositions, so the dial starts somewhere sensible.
            p.Defaults["Trees"]            = new[] { "Round", "Green", "Evergreen" };
            p.Defaults["Palms"]            = new[] { "Palm", "Green", "Evergreen" };
            p.Defaults["Shrubs"]           = new[] { "Shrub", "Green", "Evergreen" };
            p.Defaults["Hedges"]           = new[] { "Hedge", "Green", "Evergreen" };
            p.Defaults["Groundcover"]      = new[] { "Groundcover", "Green", "Evergreen" };
            p.Defaults["Climbers"]         = new[] { "Climber", "Green", "Evergreen" };
            p.Defaults["Lawn"]             = new[] { "Lawn", "Green", "Evergreen" };
            p.Defaults["Seasonal"]         = new[] { "Groundcover", "Green", "Deciduous" };
            p.Defaults["Cacti & Succulents"] = new[] { "Rosette", "Blue/Blue-green", "Evergreen" };
            return p;
        }

        public string LeafHex(string words)   { return Pick(Leaf,   words, LeafFallback); }
        public string FlowerHex(string words) { return Pick(Flower, words, FlowerFallback); }
        public string FinishHex(string word)  { return Pick(Finish, word,  FinishFallback); }

        // Flowering is not a foliage colour: a plan with none of these words written gets no flower body and no petals.
        public bool HasFlowerWord(string words) { return FirstKnown(Flower, words) != null; }

        /// <summary>
        /// A matched key whose stored hex is empty still yields the fallback, so callers always get
        /// a non-empty colour.
        /// </summary>
        static string Pick(Dictionary<string, string> table, string words, string fallback) {
            string hit = FirstKnown(table, words);
            string hex;
            return hit != null && table.TryGetValue(hit, out hex) && !string.IsNullOrEmpty(hex) ? hex : fallback;
        }

        // The word itself first: "Pink" always reads Pink, never an average.
        static string FirstKnown(Dictionary<string, string> table, string words) {
            // Null or empty words match nothing, which sends Pick to its fallback.
            if (string.IsNullOrEmpty(words)) return null;
            // A whole name that is itself a key (even one holding a comma) wins before any split.
            if (table.ContainsKey(words.Trim())) return words.Trim();
            // Parts are tried left to right, and the first part with any hit wins; with "Red;
            // Yellow" the exact key "Red" is returned.
            foreach (string part in words.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)) {
                string t = part.Trim();
                if (t.Length == 0) continue;
                if (table.ContainsKey(t)) return t;
                // Containment runs both ways and returns the first key found in the table's
                // enumeration. For example, flower part "Creamy" lies inside "White/Creamy", and
                // "Deep pink" contains "Pink"; a one-letter part matches the first key holding
                // that letter.
                foreach (var k in table.Keys) {
                    if (t.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0
                        || k.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return k;
                }
            }
            return null;
        }

        // A small per-name shift of each channel (red ±11%, green ±5.4%, blue ±8%), deterministic from the name.
        public static string ShadeOwn(string hex, string name) {
            // Each step is masked to 16 bits, so h stays in 0..65535 and every remainder below is
            // non-negative. With a null or empty name, h = 0 gives red −11%, green −5.4% and blue
            // −8%, so even that case shifts the colour.
            int h = 0;
            foreach (char c in name ?? "") h = unchecked(h * 31 + c) & 0xFFFF;
            double db = ((h % 23) - 11) / 100.0;
            double dw = (((h >> 4) % 19) - 9) / 100.0 * 0.6;
            double ds = (((h >> 8) % 17) - 8) / 100.0;
            int[] rgb = Rgb(hex);
            return Hex(rgb[0] * (1 + db), rgb[1] * (1 + dw), rgb[2] * (1 + ds));
        }
        public static int[] Rgb(string hex) {
            // Leading '#' is stripped, and a string under six characters reads as the leaf
            // fallback green. Only the first six characters are used, and non-hex characters make
            // Convert.ToInt32 throw FormatException.
            string s = (hex ?? "").TrimStart('#'); if (s.Length < 6) s = "4a7d3c";
            return new[] { Convert.ToInt32(s.Substring(0, 2), 16), Convert.ToInt32(s.Substring(2, 2), 16), Convert.ToInt32(s.Substring(4, 2), 16) };
        }
        public static string Hex(double r, double g, double b) {
            // Each channel is rounded and then clamped, so values above 255 or below 0 from the
            // helpers saturate instead of wrapping; output is lowercase.
            Func<double, string> p = v => ((int)Math.Max(0, Math.Min(255, Math.Round(v)))).ToString("x2");
            return "#" + p(r) + p(g) + p(b);
        }
        public static string Mix(string a, string b, double t) {
            int[] A = Rgb(a), B = Rgb(b);
            // This is linear interpolation: t = 0 gives a and t = 1 gives b. Mix("#000000",
            // "#ffffff", 0.5) gives 127.5 per channel, which rounds to even as 128, so the result
            // is "#808080".
            return Hex(A[0] + (B[0] - A[0]) * t, A[1] + (B[1] - A[1]) * t, A[2] + (B[2] - A[2]) * t);
        }
        public static string Shade(string a, double k) { int[] A = Rgb(a); return Hex(A[0] * k, A[1] * k, A[2] * k); }
        public static string Desat(string a, double t) {
            // l is the luma (0.3 R + 0.59 G + 0.11 B); t = 1 moves every channel to that grey, and
            // t = 0 leaves the colour unchanged.
            int[] A = Rgb(a); double l = 0.3 * A[0] + 0.59 * A[1] + 0.11 * A[2];
            return Hex(A[0] + (l - A[0]) * t, A[1] + (l - A[1]) * t, A[2] + (l - A[2]) * t);
        }
        // k<1 darkens, k>1 lightens — a channel gamma, so dark stays dark.
        public static string Tone(string a, double k) {
            int[] A = Rgb(a);
            // k is floored at 0.2. Channel 64 with k = 2 becomes 255·(64/255)^0.5 ≈ 127.75, which
            // rounds to 128; channels 0 and 255 stay put for any k.
            Func<int, double> f = v => 255 * Math.Pow(v / 255.0, 1.0 / Math.Max(0.2, k));
            return Hex(f(A[0]), f(A[1]), f(A[2]));
        }

        // ── The file ───────────────
        public static string Folder   { get { return LibraryHome.Dir(LibraryHome.Kind.Presentation); } }
        public static string FilePath { get { return System.IO.Path.Combine(Folder, "palette.json"); } }

        // Never throws — a missing or broken file reads as the shipped table, and the fault says so.
        public static PresPalette Read() {
            // Starting from the shipped tables means keys the file leaves out keep their built-in
            // values.
            var p = Shipped();
            try {
                if (!File.Exists(FilePath)) return p;
                var root = Json.Parse(File.ReadAllText(FilePath));
                // Only a root that is not an object falls through to palette.json.bak; if that is
                // also missing or not an object, the shipped tables are returned.
                if (root == null || root.Kind != Json.Kind.Obj) {
                    Fault.Note("PresPalette.Read — palette.json is not a table; the .bak is read instead",
                               new InvalidOperationException(FilePath));
                    string bak = FilePath + ".bak";
                    if (File.Exists(bak)) root = Json.Parse(File.ReadAllText(bak));
                    if (root == null || root.Kind != Json.Kind.Obj) return p;
                }
                // An entry that is not a "#rrggbb" (table, list, bare word) is skipped, not read as a stray key.
                Table(root["leaf"], p.Leaf);
                Table(root["flower"], p.Flower);
                Table(root["finish"], p.Finish);
                var defs = root["defaults"];
                if (defs != null && defs.Props != null)
                    foreach (var kv in defs.Props) {
                        // A default whose value is not a list of at least three items is skipped
                        // and keeps its shipped triple.
                        if (kv.Value.Items == null || kv.Value.Items.Count < 3) continue;
                        p.Defaults[kv.Key] = new[] {
                            kv.Value.Items[0].AsString, kv.Value.Items[1].AsString, kv.Value.Items[2].AsString };
                    }
            } catch (Exception ex) { Fault.Note("PresPalette.Read — palette.json was not read; the shipped table stands in", ex); }
            return p;
        }

        static void Table(Json.Node n, Dictionary<string, string> into) {
            if (n == null || n.Props == null) return;
            foreach (var kv in n.Props) {
                string v = kv.Value.AsString;
                // Only values of exactly seven characters starting with '#' are stored,
                // lowercased; anything else leaves the existing entry as it was.
                if (!string.IsNullOrEmpty(v) && v.StartsWith("#") && v.Length == 7)
                    into[kv.Key] = v.ToLowerInvariant();
            }
        }

        // Temp-file-then-replace, the prior file kept as palette.json.bak.
        public void Save() {
            // Unlike Read, Save lets IO exceptions reach the caller. The JSON is built by hand in
            // the order leaf, flower, finish, defaults.
            Directory.CreateDirectory(Folder);
            var sb = new StringBuilder();
            sb.Append("{\n");
            Write(sb, "leaf", Leaf);   sb.Append(",\n");
            Write(sb, "flower", Flower); sb.Append(",\n");
            Write(sb, "finish", Finish); sb.Append(",\n");
            Json.Str(sb, "defaults"); sb.Append(":{");
            bool first = true;
            foreach (var kv in Defaults) {
                if (!first) sb.Append(','); first = false;
                sb.Append('\n'); Json.Str(sb, kv.Key); sb.Append(":[");
                for (int i = 0; i < kv.Value.Length; i++) { if (i > 0) sb.Append(','); Json.Str(sb, kv.Value[i]); }
                sb.Append(']');
            }
            sb.Append("}\n}\n");
            string path = FilePath, tmp = path + ".tmp";
            // Writing the temp file first means a failed write leaves the existing palette.json
            // untouched.
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(path)) {
                string bak = path + ".bak";
                // Any old .bak is deleted first, and File.Replace then moves the current file to
                // .bak and the temp file into place.
                if (File.Exists(bak)) File.Delete(bak);
                File.Replace(tmp, path, bak);
            } else File.Move(tmp, path);
        }

        static void Write(StringBuilder sb, string key, Dictionary<string, string> t) {
            Json.Str(sb, key); sb.Append(":{");
            bool first = true;
            foreach (var kv in t) { if (!first) sb.Append(','); first = false; sb.Append('\n'); Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value); }
            sb.Append("}");
        }

        public PresPalette Clone() {
            var c = new PresPalette();
            foreach (var kv in Leaf)     c.Leaf[kv.Key] = kv.Value;
            foreach (var kv in Flower)   c.Flower[kv.Key] = kv.Value;
            foreach (var kv in Finish)   c.Finish[kv.Key] = kv.Value;
            // Each triple array is copied, so editing the clone's Defaults entries does not change
            // this palette; hex strings are immutable and can be shared.
            foreach (var kv in Defaults) c.Defaults[kv.Key] = (string[])kv.Value.Clone();
            return c;
        }

        // How many of this palette's entries the other one disagrees with — for the panel's "palette differs" line.
        public int Differences(PresPalette other) {
            int n = 0;
            // Only keys in this palette are counted: one counts when the other lacks the key or
            // holds a different value, ignoring case. Keys that exist only in the other palette
            // and the Defaults table are not compared, so a.Differences(b) can differ from
            // b.Differences(a).
            foreach (var pair in new[] { new[] { Leaf, other.Leaf }, new[] { Flower, other.Flower }, new[] { Finish, other.Finish } }) {
                foreach (var kv in pair[0]) {
                    string o; if (!pair[1].TryGetValue(kv.Key, out o) || !string.Equals(o, kv.Value, StringComparison.OrdinalIgnoreCase)) n++;
                }
            }
            return n;
        }
    }
}
