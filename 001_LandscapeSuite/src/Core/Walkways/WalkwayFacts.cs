/*
 * Turns one walkway build's WalkwayPlanResult into stored counts and findings, and round-trips
 * them through a flat JSON string. Of copies the result's figures and lists, numbers kerb-cut
 * records by build position, tallies crossings and cuts per kind code, and notes openings wider
 * than 1400 mm. ToJson writes each field under a short key, joining lists with U+001F and opening
 * fields with U+001E. FromJson reads the same keys back, and a missing number comes back as zero,
 * missing text as empty.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text;
using LandscapeSuite.Core.Access; using LandscapeSuite.Core.CarParks; using LandscapeSuite.Core.Lay;
namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// What the walkway was laid as, and what the build found, kept so the schedules and reports read the
    /// counts of the build they describe rather than laying the line again. A walkway that has not been
    /// laid has nothing here to count.
    /// </summary>
    public sealed class WalkwayFacts
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public double LengthMm, WidthMm, PavingM2, TactileM2, PaintM2, TableM2, PlantingEdgeMm, AisleEdgeMm;
        public bool Closed;
        /// <summary>
        /// Both default to true on a fresh instance, but FromJson sets them from s_ok and e_ok, so
        /// a stored word lacking those keys reads back as neither end reaching.
        /// </summary>
        public bool StartReaches = true, EndReaches = true;
        public string StartWord = "", EndWord = "", Ends = "";
        public LayPt StartAt, EndAt, Mid;

        public string Units = "";
        public int UnitsWhole, UnitsCut, UnitsTapered;

        public string LevelWords = "";
        public List<string> LevelSay = new List<string>();
        public List<string> LevelInfo = new List<string>();

        public List<LayPt> Narrow = new List<LayPt>();
        public List<string> RefugeWords = new List<string>();

        public List<KerbCutRecord> CutRecs = new List<KerbCutRecord>();
        public List<string> Skipped = new List<string>();

        /// <summary>
        /// Word carries a "{0}" slot for the width, Mm holds that width, and At is where the
        /// opening sits.
        /// </summary>
        public sealed class Opening { public string Word = ""; public double Mm; public LayPt At; }
        public List<Opening> Openings = new List<Opening>();

        /// <summary>Kind code → how many were laid, e.g. CX→2, GK→5.</summary>
        public Dictionary<string, int> Cuts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Kind code of each crossing's plan → how many of that kind the build laid, counted the
        /// same way as Cuts.
        /// </summary>
        public Dictionary<string, int> Crossings = new Dictionary<string, int>(StringComparer.Ordinal);

        public int CutCount => Cuts.Values.Sum();
        public int CrossingCount => Crossings.Values.Sum();

        public static WalkwayFacts Of(WalkwayPlanResult r)
        {
            var f = new WalkwayFacts();
            // A null result still yields an instance, with zeros, empty lists and both ends
            // reaching, unlike FromJson, which returns null on empty text.
            if (r == null) return f;
            f.LengthMm = r.LengthMm;
            f.WidthMm = r.WidthMm;
            f.Closed = r.Closed;
            f.PavingM2 = r.PavingM2;
            f.TactileM2 = r.TactileM2;
            f.PaintM2 = r.PaintM2;
            f.TableM2 = r.TableM2;
            f.PlantingEdgeMm = r.EdgingMm("planting");
            f.AisleEdgeMm = r.EdgingMm("aisle");
            f.StartReaches = r.StartEnd.Reaches;
            f.StartWord = r.StartEnd.Word;
            f.StartAt = r.StartEnd.At;
            f.EndReaches = r.EndEnd.Reaches;
            f.EndWord = r.EndEnd.Word;
            f.EndAt = r.EndEnd.At;
            // A closed walkway reports "a loop" whatever its end words say.
            f.Ends = r.Closed ? "a loop" : r.EndWords();
            // The midpoint is half the laid length along the line; with no line it falls back to
            // the default point.
            f.Mid = r.Line == null ? new LayPt() : r.Line.PointAt(r.LengthMm / 2);
            f.Skipped = new List<string>(r.Skipped);
            f.Units = r.SurfaceWords();
            f.UnitsWhole = r.SurfaceWhole;
            f.UnitsCut = r.SurfaceCut;
            f.UnitsTapered = r.SurfaceTapers;
            f.LevelWords = r.Levels.Words(null);
            f.LevelSay = new List<string>(r.Levels.Say);
            f.LevelInfo = new List<string>(r.Levels.Info);
            f.Narrow = new List<LayPt>(r.Narrow);
            f.RefugeWords = new List<string>(r.RefugeWords);
            // Ids and names follow the position in r.Cuts, skipped cuts included: if cut two has
            // no result, the records are cut-1 and cut-3.
            for (int i = 0; i < r.Cuts.Count; i++)
            {
                var c = r.Cuts[i];
                if (c.Result == null) continue;
                f.CutRecs.Add(new KerbCutRecord { Id = "cut-" + (i + 1).ToString(Inv), Name = r.Name + " · cut " + (i + 1).ToString(Inv),
                    Place = c.Own ? "own" : "", Site = c.Result.Site.Copy(), Cells = c.Result.Cells.Copy() });
            }
            foreach (var x in r.Crossings)
            {
                if (x.Plan == null) continue;
                // TryGetValue leaves ex at 0 for an unseen kind, so the first crossing of a kind
                // stores 1 and the next stores 2.
                f.Crossings.TryGetValue(x.Plan.Kind, out int ex);
                f.Crossings[x.Plan.Kind] = ex + 1;
                // Only crossings opening wider than 1400 mm are recorded, placed at the middle of
                // their span.
                if (x.Plan.OpeningMm > 1400)
                    f.Openings.Add(new Opening { Word = "the " + x.Plan.Kind.ToLowerInvariant() + " crossing is flush {0} wide",
                        Mm = x.Plan.OpeningMm, At = (x.Span.A + x.Span.B) * 0.5 });
            }
            // Every cut is tallied here, including those with no result, which got no record in
            // the loop above.
            foreach (var c in r.Cuts)
            {
                string k = KerbCutKinds.Code(c.Kind);
                f.Cuts.TryGetValue(k, out int ex);
                f.Cuts[k] = ex + 1;
                // Only lowered-footway cuts with a result and an opening over 1400 mm become
                // openings.
                if (c.Kind == KerbCutKind.Lowered && c.Result != null && c.Result.OpeningMm > 1400)
                    f.Openings.Add(new Opening { Word = "the lowered footway is open {0}", Mm = c.Result.OpeningMm, At = c.At });
            }
            return f;
        }

        // --- what the site saves beside a walkway, so the console still has its shapes after a save ---
        public string ToJson()
        {
            var sb = new StringBuilder("{");
            N(sb, "len", LengthMm); N(sb, "w", WidthMm); N(sb, "pave", PavingM2); N(sb, "tact", TactileM2);
            N(sb, "paint", PaintM2); N(sb, "table", TableM2); N(sb, "edge_p", PlantingEdgeMm); N(sb, "edge_a", AisleEdgeMm);
            // Booleans are stored as the numbers 1 and 0 through N and read back as "not zero".
            N(sb, "closed", Closed ? 1 : 0); N(sb, "s_ok", StartReaches ? 1 : 0);
            Json.Prop(sb, "s_word", StartWord, true); Json.Prop(sb, "s_at", CarParkEdits.Pt(StartAt), true);
            N(sb, "e_ok", EndReaches ? 1 : 0); Json.Prop(sb, "e_word", EndWord, true); Json.Prop(sb, "e_at", CarParkEdits.Pt(EndAt), true);
            Json.Prop(sb, "ends", Ends, true); Json.Prop(sb, "mid", CarParkEdits.Pt(Mid), true);
            Json.Prop(sb, "units", Units, true); N(sb, "u_whole", UnitsWhole); N(sb, "u_cut", UnitsCut); N(sb, "u_taper", UnitsTapered);
            Json.Prop(sb, "lv", LevelWords, true);
            Json.Prop(sb, "lv_say", string.Join("\u001F", LevelSay), true);
            Json.Prop(sb, "lv_info", string.Join("\u001F", LevelInfo), true);
            Json.Prop(sb, "narrow", CarParkEdits.Pts(Narrow), true);
            Json.Prop(sb, "refuges", string.Join("\u001F", RefugeWords), true);
            Json.Prop(sb, "cut_recs", string.Join("\u001F", CutRecs.Select(c => c.ToJson())), true);
            Json.Prop(sb, "skipped", string.Join("\u001F", Skipped), true);
            // Any U+001E inside the word becomes a space, so a stored entry splits into exactly
            // three fields when read back.
            Json.Prop(sb, "openings", string.Join("\u001F", Openings.Select(o => o.Word.Replace("\u001E", " ") + "\u001E" + o.Mm.ToString("R", Inv) + "\u001E" + CarParkEdits.Pt(o.At))), true);
            // Counts are written as "CX=2;GK=5", and Counts splits them back at the first '='.
            Json.Prop(sb, "cuts", string.Join(";", Cuts.Select(kv => kv.Key + "=" + kv.Value.ToString(Inv))), true);
            // This is the only call that passes false, and it is the last property before the
            // closing brace.
            Json.Prop(sb, "crossings", string.Join(";", Crossings.Select(kv => kv.Key + "=" + kv.Value.ToString(Inv))), false);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes key, colon, the value in round-trip form and always a trailing comma, so a
        /// numeric entry can never be the object's last.
        /// </summary>
        static void N(StringBuilder sb, string k, double v)
        {
            Json.Str(sb, k);
            sb.Append(':').Append(v.ToString("R", Inv)).Append(',');
        }

        /// <summary>The facts a walkway keeps from its last build — null on no such word.</summary>
        public static WalkwayFacts FromJson(string text)
        {
            // Empty or blank text gives null, so a walkway without stored facts keeps Facts null.
            if (string.IsNullOrWhiteSpace(text)) return null;
            Json.Node n;
            try { n = Json.Parse(text); }
            catch (Exception ex) { Fault.Note("WalkwayFacts.FromJson", ex); return null; }
            // A parse that gives no node or no properties is treated like no word at all.
            if (n == null || n.Props == null) return null;
            // Counts are stored as numbers and cast back to int, which truncates any fractional
            // part.
            var f = new WalkwayFacts
            {
                LengthMm = D(n, "len"), WidthMm = D(n, "w"), PavingM2 = D(n, "pave"), TactileM2 = D(n, "tact"),
                PaintM2 = D(n, "paint"), TableM2 = D(n, "table"), PlantingEdgeMm = D(n, "edge_p"), AisleEdgeMm = D(n, "edge_a"),
                Closed = D(n, "closed") != 0, StartReaches = D(n, "s_ok") != 0, StartWord = T(n, "s_word"),
                EndReaches = D(n, "e_ok") != 0, EndWord = T(n, "e_word"), Ends = T(n, "ends"),
                StartAt = One(T(n, "s_at")), EndAt = One(T(n, "e_at")), Mid = One(T(n, "mid")),
                Units = T(n, "units"), UnitsWhole = (int)D(n, "u_whole"), UnitsCut = (int)D(n, "u_cut"), UnitsTapered = (int)D(n, "u_taper"),
                LevelWords = T(n, "lv"),
                LevelSay = Split(T(n, "lv_say")),
                LevelInfo = Split(T(n, "lv_info")),
                Narrow = CarParkEdits.Unpts(T(n, "narrow")),
                RefugeWords = Split(T(n, "refuges"))
            };
            // Records that fail to parse are dropped, and the rest keep their stored order.
            foreach (var r in Split(T(n, "cut_recs")))
            {
                var c = KerbCutRecord.FromJson(r);
                if (c != null) f.CutRecs.Add(c);
            }
            foreach (var s in T(n, "skipped").Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries)) f.Skipped.Add(s);
            foreach (var o in T(n, "openings").Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = o.Split(new[] { '\u001E' });
                // An entry that does not split into word, width and point, or whose width fails to
                // parse, is dropped.
                if (p.Length == 3 && double.TryParse(p[1], NumberStyles.Float, Inv, out double mm)) f.Openings.Add(new Opening { Word = p[0], Mm = mm, At = One(p[2]) });
            }
            Counts(T(n, "cuts"), f.Cuts);
            Counts(T(n, "crossings"), f.Crossings);
            return f;
        }

        static List<string> Split(string s) => s.Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>
        /// Exactly one stored point is needed; none or several give the default point rather than
        /// failing.
        /// </summary>
        static LayPt One(string s)
        {
            var p = CarParkEdits.Unpts(s);
            return p.Count == 1 ? p[0] : new LayPt();
        }

        /// <summary>
        /// "CX=2;GK=5" fills CX→2 and GK→5; a part with no '=' or a leading one, or a non-integer
        /// count, is skipped, and a repeated key keeps its last count.
        /// </summary>
        static void Counts(string s, Dictionary<string, int> into)
        {
            foreach (var part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = part.IndexOf('=');
                if (i > 0 && int.TryParse(part.Substring(i + 1), NumberStyles.Integer, Inv, out int k)) into[part.Substring(0, i)] = k;
            }
        }

        static string T(Json.Node n, string k) => n[k] != null && n[k].Text != null ? n[k].Text : "";
        /// <summary>
        /// A missing key or unparsable text reads as 0, so absent flags come back false and absent
        /// sizes as zero.
        /// </summary>
        static double D(Json.Node n, string k) => n[k] != null && n[k].Text != null && double.TryParse(n[k].Text, NumberStyles.Float, Inv, out double v) ? v : 0;
    }
}
