/*
 * Converts a border record to line-based text and back, and cuts that text into fixed-size chunks
 * for storage. RawLoop keeps one outline loop as parallel coordinate and bulge lists plus handles,
 * and works out its area with arc segments included; BorderRecord.OutlineArea combines the loops
 * by treating the largest as the outer ring and subtracting the rest. ToText writes one
 * tab-separated key/value line per field, one "loop" line per outline loop, and "po"/"ph" lines
 * for the plan area. Parse reads the keys back in any order, but a "ph" line only counts once a
 * "po" line has been read. Text values are percent-escaped, so the separators (',', ';', '=', '|',
 * tab, newline) inside them survive the trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// One closed loop of a region outline, with a bulge per vertex for arc segments.
    /// </summary>
    public sealed class RawLoop
    {
        /// <summary>
        /// Written and read back as a whole number; nothing here gives it a meaning.
        /// </summary>
        public int Type;
        /// <summary>
        /// Index i in X, Y and Bulge describes vertex i, and Bulge[i] belongs to the segment from
        /// vertex i to the next one, wrapping to the first. Bulge may be shorter than X; a missing
        /// entry is read as 0.
        /// </summary>
        public List<double> X = new List<double>(), Y = new List<double>(), Bulge = new List<double>();
        public List<string> Handles = new List<string>();
        /// <summary>
        /// Follows X alone, so Y and Bulge must hold at least as many entries.
        /// </summary>
        public int Count { get { return X.Count; } }
        /// <summary>Shoelace including bulge segments — a bulge swells the boundary, so counting
        /// the chords alone would understate the area exactly where curves are chosen.</summary>
        public double SignedArea
        {
            get
            {
                // Fewer than two vertices gives 0; with two, the chord term is 0 but bulges can
                // still add caps.
                int n = X.Count; if (n < 2) return 0;
                double a = 0;
                for (int i = 0; i < n; i++)
                {
                    // The modulo closes the loop from the last vertex back to the first.
                    int j = (i + 1) % n;
                    a += X[i] * Y[j] - X[j] * Y[i];
                }
                // Plain shoelace on the chords: positive for a counter-clockwise loop, negative
                // for a clockwise one.
                a /= 2;
                for (int i = 0; i < n; i++)
                {
                    // Bulges smaller than 1e-12 count as straight segments, which also avoids
                    // dividing by a near-zero sine.
                    double b = i < Bulge.Count ? Bulge[i] : 0; if (Math.Abs(b) < 1e-12) continue;
                    int j = (i + 1) % n;
                    double chord = Math.Sqrt((X[j] - X[i]) * (X[j] - X[i]) + (Y[j] - Y[i]) * (Y[j] - Y[i]));
                    // The bulge is the tangent of a quarter of the arc's included angle. For
                    // example, b = 1 gives turn = π, a semicircle.
                    double turn = 4 * Math.Atan(Math.Abs(b));
                    // Radius from the chord and half-angle. Chord 2 with turn π gives r = 2 /
                    // (2·sin(π/2)) = 1.
                    double r = chord / (2 * Math.Sin(turn / 2));
                    // Area between the arc and its chord: for r = 1 and turn = π, that is 1/2·(π −
                    // 0) = π/2, half a unit disc.
                    double cap = r * r / 2 * (turn - Math.Sin(turn));
                    // The cap is added with the bulge's sign, so the result stays a signed area.
                    a += Math.Sign(b) * cap;
                }
                return a;
            }
        }
    }

    /// <summary>
    /// A border's record: its outline loops, its id, its lay and its plan area, written as text
    /// so that it can be stored with the drawing in chunks.
    /// </summary>
    public sealed class BorderRecord
    {
        public string BorderId;
        public DraftLay Lay;
        public PlanArea Plan;
        public List<RawLoop> Outline = new List<RawLoop>();
        public string Fp = "";
        public List<string> Inner = new List<string>(), Band = new List<string>();
        public Dictionary<string, string> Pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Steps = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The handles of all outline loops, each once.</summary>
        public IEnumerable<string> OutlineHandles
        {
            // Distinct keeps first-seen order, so a handle shared by several loops appears once.
            get { return Outline.SelectMany(l => l.Handles).Distinct(); }
        }

        /// <summary>The largest loop's area less the areas of all other loops.</summary>
        public double OutlineArea
        {
            get
            {
                if (Outline.Count == 0) return 0;
                // Orientation is ignored, since both the largest area and each loop's area are
                // taken as absolute values.
                double largest = Outline.Max(l => Math.Abs(l.SignedArea));
                double area = 0;
                bool counted = false;
                foreach (RawLoop l in Outline)
                {
                    double la = Math.Abs(l.SignedArea);
                    // Only the first loop matching the largest area within 1e-9 is added; every
                    // other loop is subtracted, including a second one of equal size. Loops of
                    // 100, 20 and 5 give 100 − 20 − 5 = 75.
                    if (!counted && Math.Abs(la - largest) < 1e-9) { area += la; counted = true; }
                    else area -= la;
                }
                return area;
            }
        }

        // -------------------------- writing ---------------------------

        static string E(string s) { return Uri.EscapeDataString(s ?? ""); }
        /// <summary>
        /// If unescaping throws, the text is returned unchanged.
        /// </summary>
        static string U(string s) { try { return Uri.UnescapeDataString(s ?? ""); } catch { return s ?? ""; } }
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// "R" format lets the value parse back to the same double.
        /// </summary>
        static string N(double v) { return v.ToString("R", Inv); }
        /// <summary>
        /// Text that does not parse becomes 0, so a malformed number never stops a parse.
        /// </summary>
        static double D(string s) { double v; return double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : 0; }
        /// <summary>
        /// Each item is escaped so a comma inside an item cannot split it.
        /// </summary>
        static string Set(IEnumerable<string> xs) { return string.Join(",", xs.Select(E)); }
        /// <summary>
        /// Empty text yields no items.
        /// </summary>
        static IEnumerable<string> Unset(string s)
        { return string.IsNullOrEmpty(s) ? System.Linq.Enumerable.Empty<string>() : s.Split(',').Select(U); }
        /// <summary>
        /// Keys are sorted ordinally, so the same map always produces the same text.
        /// </summary>
        static string Map(IDictionary<string, string> m)
        { return string.Join(",", m.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => E(kv.Key) + "=" + E(kv.Value))); }
        static void Unmap(string s, IDictionary<string, string> into)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (string p in s.Split(','))
            {
                // A piece with no '=' is skipped; a repeated key overwrites the earlier value.
                int eq = p.IndexOf('='); if (eq < 0) continue;
                into[U(p.Substring(0, eq))] = U(p.Substring(eq + 1));
            }
        }
        /// <summary>
        /// A lay, as text, for the border record: every field keyed and '%'-escaped, joined by ';'.
        /// Empty for a border with no lay.
        /// </summary>
        public static string LayText(DraftLay L)
        {
            // ParseLay turns the empty string back into null.
            if (L == null) return "";
            var parts = new List<string>
            {
                "a=" + Set(L.Areas), "sp=" + (L.Split ? "1" : "0"), "fr=" + E(L.From), "it=" + E(L.Item),
                "ly=" + E(L.Lay), "rw=" + L.Rows.ToString(Inv), "co=" + E(L.Corner), "cv=" + L.Curves.ToString(),
                "jm=" + (L.JointMax.HasValue ? L.JointMax.Value.ToString("R", Inv) : ""),
                "ct=" + (L.CutToSize.HasValue ? (L.CutToSize.Value ? "1" : "0") : ""),
                "cu=" + (L.CornerUnit.HasValue ? (L.CornerUnit.Value ? "1" : "0") : ""),
                "ts=" + (L.TrueSize ? "1" : "0"),
                "pk=" + (L.PickEdges ? "1" : "0"), "on=" + Set(L.On), "of=" + Set(L.Off), "io=" + Set(L.IsleOff),
                "sw=" + Set(L.Swap), "se=" + Map(L.Seams), "nb=" + Map(L.Nbr),
                "is=" + string.Join(",", L.Islands.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => E(kv.Key) + "=" + (kv.Value ? "1" : "0"))),
                "dr=" + string.Join("|", L.Drawn.Select(p => string.Join(" ", p.Select(v => N(v.X) + "," + N(v.Y)))))
            };
            // The key is written only for a non-zero value; when it is absent, Sits keeps its
            // default.
            if (L.Sits != 0) parts.Add("st=" + BandSit.Code(L.Sits));
            return string.Join(";", parts);
        }
        public static DraftLay ParseLay(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            DraftLay L = new DraftLay();
            foreach (string p in s.Split(';'))
            {
                // Keys not listed in the switch are ignored.
                int eq = p.IndexOf('='); if (eq < 0) continue;
                string k = p.Substring(0, eq), v = p.Substring(eq + 1);
                switch (k)
                {
                    case "a": L.Areas.AddRange(Unset(v)); break;
                    case "sp": L.Split = v == "1"; break;
                    // E writes null as empty, and empty reads back as null, so null and "" both
                    // return as null.
                    case "fr": L.From = v.Length == 0 ? null : U(v); break;
                    case "it": L.Item = v.Length == 0 ? null : U(v); break;
                    case "ly": L.Lay = v.Length == 0 ? null : U(v); break;
                    // Rows is at least 1, and fractional text is truncated.
                    case "rw": L.Rows = Math.Max(1, (int)D(v)); break;
                    case "co": L.Corner = v.Length == 0 ? null : U(v); break;
                    // Written as the enum's name; a name that does not parse gives the default
                    // value.
                    case "cv": { CurveRule cr; L.Curves = Enum.TryParse(v, out cr) ? cr : default(CurveRule); break; }
                    case "jm":
                    {
                        // Only a positive bound is kept.
                        double jm = D(v);
                        L.JointMax = v.Length > 0 && jm > 0 ? jm : (double?)null;
                        break;
                    }
                    // Three states survive the trip: empty means null, "1" means true, and
                    // anything else means false.
                    case "ct": L.CutToSize = v.Length > 0 ? (bool?)(v == "1") : null; break;
                    case "cu": L.CornerUnit = v.Length > 0 ? (bool?)(v == "1") : null; break;
                    case "ts": L.TrueSize = v == "1"; break;
                    case "st": L.Sits = BandSit.Of(v); break;
                    case "pk": L.PickEdges = v == "1"; break;
                    case "on": L.On.UnionWith(Unset(v)); break;
                    case "of": L.Off.UnionWith(Unset(v)); break;
                    case "io": L.IsleOff.UnionWith(Unset(v)); break;
                    case "sw": L.Swap.UnionWith(Unset(v)); break;
                    case "se": Unmap(v, L.Seams); break;
                    case "nb": Unmap(v, L.Nbr); break;
                    case "is":
                        // Island keys are unescaped; only a value of exactly "1" counts as true.
                        if (v.Length > 0) foreach (string q in v.Split(','))
                        { int e = q.IndexOf('='); if (e >= 0) L.Islands[U(q.Substring(0, e))] = q.Substring(e + 1) == "1"; }
                        break;
                    case "dr":
                        // Paths are split on '|', points on spaces, and coordinates on commas; a
                        // path with fewer than two points is dropped.
                        if (v.Length > 0) foreach (string q in v.Split('|'))
                        { List<LayPt> pp = Unpts(q); if (pp.Count > 1) L.Drawn.Add(pp); }
                        break;
                }
            }
            return L;
        }
        static string Pts(IList<LayPt> p) { return string.Join(" ", p.Select(v => N(v.X) + "," + N(v.Y))); }
        static List<LayPt> Unpts(string s)
        {
            List<LayPt> list = new List<LayPt>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string pr in s.Split(' '))
            {
                // A point without a comma is skipped.
                int c = pr.IndexOf(','); if (c < 0) continue;
                list.Add(new LayPt(D(pr.Substring(0, c)), D(pr.Substring(c + 1))));
            }
            return list;
        }
        /// <summary>
        /// Only elements 0 and 1 of each array are written, as "start-end".
        /// </summary>
        static string Runs(IEnumerable<int[]> r) { return string.Join(" ", r.Select(x => x[0].ToString(Inv) + "-" + x[1].ToString(Inv))); }
        static List<int[]> Unruns(string s)
        {
            List<int[]> list = new List<int[]>();
            if (string.IsNullOrEmpty(s)) return list;
            // A piece without '-' is skipped; both numbers pass through D and are truncated to
            // int.
            foreach (string p in s.Split(' '))
            { int d = p.IndexOf('-'); if (d < 0) continue; list.Add(new[] { (int)D(p.Substring(0, d)), (int)D(p.Substring(d + 1)) }); }
            return list;
        }

        /// <summary>The record as tab-separated key/value lines, values '%'-escaped where they are text.</summary>
        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            Action<string, string> put = (k, vv) => sb.Append(k).Append('\t').Append(vv ?? "").Append('\n');
            // Parse returns null unless it sees a "v" line, whatever its value.
            put("v", "1");
            put("id", E(BorderId));
            // Lay text uses ';' and '=' but holds no raw tab or newline, so it fits on one line.
            put("lay", LayText(this.Lay));
            put("fp", E(Fp));
            put("in", Set(Inner));
            put("band", Set(Band));
            put("pairs", Map(Pairs));
            put("steps", Map(Steps));
            foreach (RawLoop l in Outline)
            {
                // Format is Type;x,y,bulge for each vertex, space-separated;handles. A missing
                // bulge is written as 0, so after parsing Bulge is as long as X.
                put("loop", l.Type.ToString(Inv) + ";" + string.Join(" ", Enumerable.Range(0, l.Count).Select(i => N(l.X[i]) + "," + N(l.Y[i]) + "," + N(i < l.Bulge.Count ? l.Bulge[i] : 0))) + ";" + Set(l.Handles));
            }
            if (Plan != null)
            {
                // Format is id;outer points;arc runs. The "ph" lines follow in hole order, and a
                // hole with no HoleArcs entry gets an empty run list.
                put("po", E(Plan.Id) + ";" + Pts(Plan.Outer) + ";" + Runs(Plan.Arcs));
                for (int i = 0; i < Plan.Holes.Count; i++) put("ph", Pts(Plan.Holes[i]) + ";" + Runs(i < Plan.HoleArcs.Count ? Plan.HoleArcs[i] : new List<int[]>()));
            }
            return sb.ToString();
        }
        public static BorderRecord Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            BorderRecord r = new BorderRecord();
            bool any = false;
            foreach (string line in text.Split('\n'))
            {
                // Lines without a tab are skipped, including the empty string after the final
                // newline.
                int tab = line.IndexOf('\t'); if (tab < 0) continue;
                string k = line.Substring(0, tab), v = line.Substring(tab + 1);
                switch (k)
                {
                    case "v": any = true; break;
                    case "id": r.BorderId = v.Length == 0 ? null : U(v); break;
                    case "lay": r.Lay = ParseLay(v); break;
                    case "fp": r.Fp = U(v); break;
                    case "in": r.Inner.AddRange(Unset(v)); break;
                    case "band": r.Band.AddRange(Unset(v)); break;
                    case "pairs": Unmap(v, r.Pairs); break;
                    case "steps": Unmap(v, r.Steps); break;
                    case "loop":
                        string[] f = v.Split(';');
                        // Type passes through D and is truncated.
                        RawLoop l = new RawLoop { Type = f.Length > 0 ? (int)D(f[0]) : 0 };
                        if (f.Length > 1 && f[1].Length > 0)
                            foreach (string pr in f[1].Split(' '))
                            {
                                string[] xy = pr.Split(',');
                                // A vertex needs both x and y; a missing bulge becomes 0.
                                if (xy.Length >= 2) { l.X.Add(D(xy[0])); l.Y.Add(D(xy[1])); l.Bulge.Add(xy.Length > 2 ? D(xy[2]) : 0); }
                            }
                        if (f.Length > 2) l.Handles.AddRange(Unset(f[2]));
                        r.Outline.Add(l);
                        break;
                    case "po":
                    {
                        string[] q = v.Split(';');
                        // Each "po" line replaces Plan, dropping any holes read before it.
                        r.Plan = new PlanArea(q.Length > 0 ? U(q[0]) : null, q.Length > 1 ? Unpts(q[1]) : new List<LayPt>());
                        if (q.Length > 2) r.Plan.Arcs.AddRange(Unruns(q[2]));
                        break;
                    }
                    case "ph":
                    {
                        // A "ph" line that arrives before any "po" line is ignored.
                        if (r.Plan == null) break;
                        string[] q = v.Split(';');
                        // Split always returns at least one element, so q[0] exists.
                        r.Plan.Holes.Add(Unpts(q[0]));
                        r.Plan.HoleArcs.Add(q.Length > 1 ? Unruns(q[1]) : new List<int[]>());
                        break;
                    }
                }
            }
            return any ? r : null;
        }
        /// <summary>
        /// Splits the text into pieces of size characters, with a shorter last piece: 2500
        /// characters give 1000, 1000 and 500. Null or empty text gives one empty chunk, so there
        /// is always at least one.
        /// </summary>
        public static List<string> Chunks(string text, int size = 1000)
        {
            List<string> list = new List<string>();
            for (int i = 0; i < (text ?? "").Length; i += size) list.Add(text.Substring(i, Math.Min(size, text.Length - i)));
            if (list.Count == 0) list.Add("");
            return list;
        }
    }
}
