/*
 * Stores a car park's saved edits and check results, and converts them to and from JSON text.
 * ToJson writes most lists as flat strings inside one object: ';' separates records, '|' separates
 * fields, a space separates points, and a comma separates a point's X and Y. FromJson splits those
 * strings back apart with the same separators. Text that fails to parse gives an empty object, and
 * a malformed record is dropped on its own without affecting the others. Choices copies the
 * settings part of an edit set into a new object and leaves every other field at its default.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Walkways;

namespace LandscapeSuite.Core.CarParks {
    /// <summary>
    /// Record of a row name, an integer end and one point. It is used for both Cuts and RowEnds,
    /// and is written as Row|End|X,Y.
    /// </summary>
    public sealed class CarParkRowCut {
        public int End;
        public Lay.LayPt At;
        public string Row = "";
    }

    public sealed class CarParkEdits {
        public const string Dict = "LS_CARPARK_EDITS";

        public string Id = "";
        /// <summary>
        /// ToJson writes these keys in ordinal order, so the same content always gives the same
        /// text.
        /// </summary>
        public readonly Dictionary<string, string> BayTypes =
            new Dictionary<string, string>(System.StringComparer.Ordinal);
        public string DeadEnds = "";
        public List<CarParkRowCut> Cuts = new List<CarParkRowCut>();

        public string TreeId = "";
        public string TreeName = "";
        public List<List<Lay.LayPt>> Walks = new List<List<Lay.LayPt>>();
        public List<CarParkWalkPath> WalkPaths = new List<CarParkWalkPath>();
        public List<Walkways.Walkway> Walkways = new List<Walkways.Walkway>();
        public List<Lay.LayPt> Screens = new List<Lay.LayPt>();
        public List<Lay.LayPt> NoPathAt = new List<Lay.LayPt>();
        public List<Lay.LayPt> Sight = new List<Lay.LayPt>();
        public List<Lay.LayPt> Cross = new List<Lay.LayPt>();
        public double CrownMm;
        public List<CarParkSkip> Skips = new List<CarParkSkip>();
        public List<AisleBend> TightBends = new List<AisleBend>();
        public List<AisleMeet> Narrow = new List<AisleMeet>();
        /// <summary>
        /// Written as the key, a '|', then the list items joined by spaces. FromJson splits the
        /// items back on spaces.
        /// </summary>
        public readonly Dictionary<string, List<string>> Rows =
            new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        public List<CarParkRowCut> RowEnds = new List<CarParkRowCut>();
        public List<Lay.LayPt> DeadAt = new List<Lay.LayPt>();
        public int DeadN, DeadHead, DeadLoop;
        public string DeadWay = "";
        public List<string> Gone = new List<string>();
        public List<string> Extra = new List<string>();
        public double Check;

        /// <summary>
        /// Only bay types, cuts and dead ends count here. Walks, screens, tree settings and the
        /// stored results do not make this true.
        /// </summary>
        public bool HasEdits {
            get { return BayTypes.Count > 0 || Cuts.Count > 0 || DeadEnds.Length > 0; }
        }

        public string ToJson() {
            var sb = new StringBuilder("{");
            // The last argument is true wherever another property follows, and false for the first
            // entry inside "types", where the loop adds the commas itself.
            Json.Prop(sb, "id", Id, true);
            Json.Str(sb, "types"); sb.Append(":{");
            bool firstT = true;
            foreach (var kv in BayTypes.OrderBy(k => k.Key, System.StringComparer.Ordinal)) {
                if (!firstT) sb.Append(',');
                firstT = false;
                Json.Prop(sb, kv.Key, kv.Value, false);
            }
            sb.Append("},");
            Json.Prop(sb, "dead", DeadEnds, true);
            // A cut on row "A" at end 1 and point (10, 20.5) becomes "A|1|10,20.5". Several cuts
            // are joined by ';'.
            Json.Prop(sb, "cuts",
                string.Join(";", Cuts.Select(c =>
                    c.Row + "|" + c.End.ToString(Inv) + "|" + Pt(c.At))), true);
            Json.Prop(sb, "tree_id", TreeId, true);
            Json.Prop(sb, "tree_name", TreeName, true);
            Num(sb, "crown", CrownMm);
            Json.Prop(sb, "walks",
                string.Join(";", Walks.Select(q => Pts(q))), true);
            Json.Prop(sb, "walk_paths",
                string.Join("|", WalkPaths.Where(w => w != null).Select(w => w.ToWord())), true);
            // Unlike the flattened lists, walkways are a real JSON array of each walkway's own
            // JSON, with null entries skipped.
            sb.Append("\"walkways\":[")
              .Append(string.Join(",", Walkways.Where(w => w != null).Select(w => w.ToJson())))
              .Append("],");
            Json.Prop(sb, "screens", Pts(Screens), true);
            Json.Prop(sb, "no_path", Pts(NoPathAt), true);
            Json.Prop(sb, "sight", Pts(Sight), true);
            Json.Prop(sb, "cross", Pts(Cross), true);
            Json.Prop(sb, "skips",
                string.Join(";", Skips.Select(s => s.BayNo.ToString(Inv) + "|" + R(s.InsideMm) + "|" +
                    R(s.NarrowMm) + "|" + R(s.WideMm) + "|" + Pt(s.At))), true);
            Json.Prop(sb, "bends",
                string.Join(";", TightBends.Select(b => (b.Kind ?? "").Replace("|", " ").Replace(";", " ") +
                    "|" + R(b.R) + "|" + R(b.Need) + "|" + Pt(b.At))), true);
            Json.Prop(sb, "narrow",
                string.Join(";", Narrow.Select(m => R(m.Deg) + "|" + R(m.StretchMm) + "|" + Pt(m.At) +
                    "|" + (m.Why ?? "").Replace("|", " ").Replace(";", ","))), true);
            Json.Prop(sb, "rows",
                string.Join(";", Rows.Select(kv => kv.Key + "|" + string.Join(" ", kv.Value))), true);
            Json.Prop(sb, "ends",
                string.Join(";", RowEnds.Select(c =>
                    c.Row + "|" + c.End.ToString(Inv) + "|" + Pt(c.At))), true);
            Json.Prop(sb, "dead_at", Pts(DeadAt), true);
            Num(sb, "dead_n", DeadN);
            Num(sb, "dead_head", DeadHead);
            Num(sb, "dead_loop", DeadLoop);
            Json.Prop(sb, "dead_way", DeadWay, true);
            // Gone is written as a JSON array of strings rather than a joined string, so its items
            // may contain any separator.
            sb.Append("\"gone\":[");
            for (int i = 0; i < Gone.Count; i++) {
                if (i > 0) sb.Append(',');
                Json.Str(sb, Gone[i]);
            }
            sb.Append("],");
            Json.Prop(sb, "extra", string.Join(" ", Extra), true);
            // Check comes last and has no trailing comma, then the brace closes the object.
            Json.Str(sb, "check"); sb.Append(':').Append(Check.ToString("R", Inv));
            sb.Append('}');
            return sb.ToString();
        }

        public static CarParkEdits FromJson(string text) {
            var e = new CarParkEdits();
            // Null, empty or whitespace text gives an object with every field at its default.
            if (string.IsNullOrWhiteSpace(text)) return e;
            Json.Node root;
            try { root = Json.Parse(text); }
            catch (System.Exception fx) { Fault.Note("CarParkEdits.FromJson", fx); return e; }
            if (root == null || root.Props == null) return e;
            e.Id = T(root, "id");
            var ty = root["types"];
            if (ty != null && ty.Props != null)
                foreach (var kv in ty.Props)
                    if (kv.Value != null && kv.Value.Text != null)
                        e.BayTypes[kv.Key] = kv.Value.Text;
            e.DeadEnds = T(root, "dead");
            foreach (var c in Split(T(root, "cuts"), ';')) {
                var p = c.Split('|');
                var pt = Unpts(p.Length > 2 ? p[2] : "");
                // A cut is kept only with exactly three fields, an integer end and exactly one
                // parsable point. Otherwise it is dropped.
                if (p.Length == 3 && int.TryParse(p[1],
                        System.Globalization.NumberStyles.Integer, Inv, out int en) && pt.Count == 1)
                    e.Cuts.Add(new CarParkRowCut { Row = p[0], End = en, At = pt[0] });
            }
            e.TreeId = T(root, "tree_id");
            e.TreeName = T(root, "tree_name");
            e.CrownMm = D(root, "crown");
            foreach (var c in Split(T(root, "walks"), ';')) {
                var q = Unpts(c);
                // Entries with fewer than three points are discarded.
                if (q.Count >= 3) e.Walks.Add(q);
            }
            foreach (var c in Split(T(root, "walk_paths"), '|')) {
                var p = CarParkWalkPath.Parse(c);
                if (p != null) e.WalkPaths.Add(p);
            }
            var wal = root["walkways"];
            if (wal != null && wal.Items != null)
                foreach (var it in wal.Items) {
                    var nw = Walkway.FromNode(it);
                    if (nw != null) e.Walkways.Add(nw);
                }
            e.Screens = Unpts(T(root, "screens"));
            e.NoPathAt = Unpts(T(root, "no_path"));
            e.Sight = Unpts(T(root, "sight"));
            e.Cross = Unpts(T(root, "cross"));
            foreach (var c in Split(T(root, "skips"), ';')) {
                var p = c.Split('|');
                var at = Unpts(p.Length > 4 ? p[4] : "");
                // A skip needs exactly five fields and four numbers. An unreadable point does not
                // drop it but leaves At at its default.
                if (p.Length == 5 && int.TryParse(p[0],
                        System.Globalization.NumberStyles.Integer, Inv, out int bn) &&
                    Dbl(p[1], out double i1) && Dbl(p[2], out double i2) && Dbl(p[3], out double i3))
                    e.Skips.Add(new CarParkSkip {
                        BayNo = bn, InsideMm = i1, NarrowMm = i2, WideMm = i3,
                        At = at.Count == 1 ? at[0] : default(Lay.LayPt) });
            }
            foreach (var c in Split(T(root, "bends"), ';')) {
                var p = c.Split('|');
                if (p.Length == 4 && Dbl(p[1], out double b1) && Dbl(p[2], out double b2)) {
                    var at = Unpts(p[3]);
                    // Every bend read back is marked Tight, because only tight bends are stored.
                    e.TightBends.Add(new AisleBend { Kind = p[0], R = b1, Need = b2, Tight = true,
                        At = at.Count == 1 ? at[0] : default(Lay.LayPt) });
                }
            }
            foreach (var c in Split(T(root, "narrow"), ';')) {
                var p = c.Split('|');
                // Three fields are enough. A missing fourth gives an empty Why.
                if (p.Length >= 3 && Dbl(p[0], out double m1) && Dbl(p[1], out double m2)) {
                    var at = Unpts(p[2]);
                    e.Narrow.Add(new AisleMeet { Deg = m1, StretchMm = m2,
                        At = at.Count == 1 ? at[0] : default(Lay.LayPt),
                        Why = p.Length > 3 ? p[3] : "" });
                }
            }
            foreach (var r in Split(T(root, "rows"), ';')) {
                int b = r.IndexOf('|');
                // The name must be non-empty (b > 0). Later entries with the same name replace
                // earlier ones.
                if (b > 0) e.Rows[r.Substring(0, b)] = Split(r.Substring(b + 1), ' ').ToList();
            }
            foreach (var c in Split(T(root, "ends"), ';')) {
                var p = c.Split('|');
                var pt = Unpts(p.Length > 2 ? p[2] : "");
                if (p.Length == 3 && int.TryParse(p[1],
                        System.Globalization.NumberStyles.Integer, Inv, out int en) && pt.Count == 1)
                    e.RowEnds.Add(new CarParkRowCut { Row = p[0], End = en, At = pt[0] });
            }
            e.DeadAt = Unpts(T(root, "dead_at"));
            // These counts are read as doubles and cast, so a missing or unreadable value becomes
            // 0.
            e.DeadN = (int)D(root, "dead_n");
            e.DeadHead = (int)D(root, "dead_head");
            e.DeadLoop = (int)D(root, "dead_loop");
            e.DeadWay = T(root, "dead_way");
            var g = root["gone"];
            if (g != null && g.Items != null)
                foreach (var n in g.Items)
                    if (n != null && n.Text != null) e.Gone.Add(n.Text);
            e.Extra = Split(T(root, "extra"), ' ').ToList();
            e.Check = D(root, "check");
            return e;
        }

        /// <summary>
        /// The new object owns its own lists and cut records, and walk paths and walkways are
        /// copied through their Copy methods. Sight, Cross, skips, bends, narrow meets, rows, row
        /// ends, dead-end results, Gone, Extra and Check are left at their defaults.
        /// </summary>
        public CarParkEdits Choices() {
            var c = new CarParkEdits { Id = Id, DeadEnds = DeadEnds,
                TreeId = TreeId, TreeName = TreeName, CrownMm = CrownMm };
            foreach (var kv in BayTypes) c.BayTypes[kv.Key] = kv.Value;
            foreach (var x in Cuts)
                c.Cuts.Add(new CarParkRowCut { Row = x.Row, End = x.End, At = x.At });
            foreach (var q in Walks) c.Walks.Add(new List<Lay.LayPt>(q));
            foreach (var w in WalkPaths) if (w != null) c.WalkPaths.Add(w.Copy());
            foreach (var p in this.Walkways) if (p != null) c.Walkways.Add(p.Copy());
            c.Screens = new List<Lay.LayPt>(Screens);
            c.NoPathAt = new List<Lay.LayPt>(NoPathAt);
            return c;
        }

        static readonly System.Globalization.CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Rounds to one decimal before writing. For example, 1234.56 is written as "1234.6".
        /// </summary>
        static string R(double v) { return System.Math.Round(v, 1).ToString("R", Inv); }
        static void Num(StringBuilder sb, string k, double v) {
            Json.Str(sb, k); sb.Append(':').Append(v.ToString("R", Inv)).Append(','); }
        static string T(Json.Node n, string k) {
            var v = n[k]; return v != null && v.Text != null ? v.Text : "";
        }
        /// <summary>
        /// Returns 0 when the key is missing, has no text, or does not parse as an
        /// invariant-culture number.
        /// </summary>
        static double D(Json.Node n, string k) {
            var v = n[k];
            return v != null && v.Text != null && Dbl(v.Text, out double d) ? d : 0;
        }
        static bool Dbl(string s, out double d) {
            return double.TryParse(s, NumberStyles.Float, Inv, out d);
        }
        /// <summary>
        /// Empty pieces are removed, so "a;;b" gives two entries and null or empty input gives
        /// none.
        /// </summary>
        static IEnumerable<string> Split(string s, char c) {
            return string.IsNullOrEmpty(s)
                ? new string[0] : s.Split(new[] { c }, System.StringSplitOptions.RemoveEmptyEntries);
        }
        internal static string Pt(Lay.LayPt p) {
            return p.X.ToString("R", Inv) + "," + p.Y.ToString("R", Inv);
        }
        internal static string Pts(IEnumerable<Lay.LayPt> pts) {
            return string.Join(" ", pts.Select(Pt));
        }
        /// <summary>
        /// Reads space-separated "x,y" tokens. "1.5,2 3,4" gives two points, and a token without
        /// exactly one comma or with a bad number is skipped.
        /// </summary>
        internal static List<Lay.LayPt> Unpts(string s) {
            var r = new List<Lay.LayPt>();
            foreach (string c in Split(s, ' ')) {
                var xy = c.Split(',');
                if (xy.Length == 2 && Dbl(xy[0], out double x) && Dbl(xy[1], out double y))
                    r.Add(new Lay.LayPt(x, y));
            }
            return r;
        }
    }
}
