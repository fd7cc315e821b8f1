/*
 * Holds what is needed to redraw one ramp or set of steps and to tell whether a profile change
 * affects it: the two ends with their heights, the chosen fit, the width and item picks, the
 * measured results, and a snapshot of the numbers used. ToJson writes a flat JSON object by hand
 * through the S and D helpers, and FromJson reads it back through Json.Parse, with defaults for
 * missing fields. Snapshot stores the numbers at lay time, and ChangedSince compares them with a
 * later set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    // What is remembered about a ramp or a set of steps, so a change of the profile can be checked
    // against it. Stored as JSON text.
    public sealed class AccessRecord
    {
        public const string Dict = "LS_ACCESS";
        public const string KindRamp = "ramp";
        public const string KindSteps = "steps";

        public string Id = "";
        public string Name = "";
        public string Kind = KindRamp;
        public string JobId = "";
        public string Drawing = "";
        public double MmPerUnit = 1;
        public double Elev;

        public LayPt A, B;
        public double ZA, ZB;
        public bool Swapped;
        public string FromA = "typed", FromB = "typed";
        public string WordA = "", WordB = "";

        // The design, so the profile can refit it: the drawing is recomputed from these numbers and these ends.
        public string FitKind = "straight";
        public double N;
        public int Side;
        public string Where = "bottom";

        public double WidthMm;
        public string BlockId = "", VariantKey = "", VariantId = "";
        public string ItemName = "";
        public Dictionary<string, string> Vals = new Dictionary<string, string>(StringComparer.Ordinal);

        // What the design consumed: re-running with these and a CHANGED profile says what moved.
        public Dictionary<string, double> Numbers = new Dictionary<string, double>(StringComparer.Ordinal);
        public string ProfileName = "";
        public double RiseMm, WalkMm, AreaMm2, RailsMm, RiserMm, GoingMm;
        public int Flights, Risers;
        public string Groove = "", Words = "";

        // ---------------- persistence ----------------

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string ToJson()
        {
            // Each field the helpers write ends with a comma, which gives valid JSON only because
            // the vals and numbers objects come last.
            var sb = new StringBuilder("{");
            S(sb, "id", Id); S(sb, "name", Name); S(sb, "kind", Kind); S(sb, "job", JobId); S(sb, "drawing", Drawing);
            D(sb, "mm_per_unit", MmPerUnit); D(sb, "elev", Elev);
            D(sb, "ax", A.X); D(sb, "ay", A.Y); D(sb, "bx", B.X); D(sb, "by", B.Y); D(sb, "za", ZA); D(sb, "zb", ZB);
            S(sb, "from_a", FromA); S(sb, "from_b", FromB); S(sb, "word_a", WordA); S(sb, "word_b", WordB);
            // The bool is written as "1" or empty text, and FromJson treats only "1" as true.
            S(sb, "swapped", Swapped ? "1" : "");
            // Side, Flights and Risers are written as doubles and rounded back to int when read.
            S(sb, "fit", FitKind); D(sb, "n", N); D(sb, "side", Side); S(sb, "where", Where);
            D(sb, "width", WidthMm); S(sb, "block", BlockId); S(sb, "variant_key", VariantKey); S(sb, "variant_id", VariantId);
            S(sb, "item", ItemName); S(sb, "profile", ProfileName);
            D(sb, "rise", RiseMm); D(sb, "walk", WalkMm); D(sb, "area", AreaMm2); D(sb, "rails", RailsMm);
            D(sb, "riser", RiserMm); D(sb, "going", GoingMm); D(sb, "flights", Flights); D(sb, "risers", Risers);
            S(sb, "groove", Groove); S(sb, "words", Words);
            Json.Str(sb, "vals"); sb.Append(":{");
            bool first = true;
            // An empty Vals still writes "vals":{}, and the first flag puts commas only between
            // entries.
            foreach (var kv in Vals) { if (!first) sb.Append(','); first = false; Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? ""); }
            sb.Append("},");
            Json.Str(sb, "numbers"); sb.Append(":{");
            first = true;
            // The round-trip "R" format with invariant culture lets each double load back to
            // exactly the value saved.
            foreach (var kv in Numbers) { if (!first) sb.Append(','); first = false; Json.Str(sb, kv.Key); sb.Append(':').Append(kv.Value.ToString("R", Inv)); }
            sb.Append("}}");
            return sb.ToString();
        }

        public static AccessRecord FromJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                Json.Node doc = Json.Parse(text);
                if (doc == null || doc.Props == null) return null;
                // Any kind text other than steps, including a missing one, reads back as a ramp.
                var r = new AccessRecord
                {
                    Id = T(doc, "id"), Name = T(doc, "name"), Kind = T(doc, "kind") == KindSteps ? KindSteps : KindRamp,
                    JobId = T(doc, "job"), Drawing = T(doc, "drawing"), MmPerUnit = Num(doc, "mm_per_unit", 1),
                    Elev = Num(doc, "elev", 0),
                    A = new LayPt(Num(doc, "ax", 0), Num(doc, "ay", 0)), B = new LayPt(Num(doc, "bx", 0), Num(doc, "by", 0)),
                    ZA = Num(doc, "za", 0), ZB = Num(doc, "zb", 0),
                    FromA = T(doc, "from_a"), FromB = T(doc, "from_b"), WordA = T(doc, "word_a"), WordB = T(doc, "word_b"),
                    Swapped = T(doc, "swapped") == "1", FitKind = T(doc, "fit"), N = Num(doc, "n", 0),
                    Side = (int)Math.Round(Num(doc, "side", 0)), Where = T(doc, "where"),
                    WidthMm = Num(doc, "width", 0), BlockId = T(doc, "block"), VariantKey = T(doc, "variant_key"),
                    VariantId = T(doc, "variant_id"), ItemName = T(doc, "item"), ProfileName = T(doc, "profile"),
                    RiseMm = Num(doc, "rise", 0), WalkMm = Num(doc, "walk", 0), AreaMm2 = Num(doc, "area", 0),
                    RailsMm = Num(doc, "rails", 0), RiserMm = Num(doc, "riser", 0), GoingMm = Num(doc, "going", 0),
                    Flights = (int)Math.Round(Num(doc, "flights", 0)), Risers = (int)Math.Round(Num(doc, "risers", 0)),
                    Groove = T(doc, "groove"), Words = T(doc, "words"),
                };
                // T returns empty text for a missing field, so FitKind and Where are reset to
                // their field defaults here.
                if (string.IsNullOrEmpty(r.FitKind)) r.FitKind = "straight";
                if (string.IsNullOrEmpty(r.Where)) r.Where = "bottom";
                Json.Node vs = doc["vals"];
                if (vs != null && vs.Props != null) foreach (var kv in vs.Props) r.Vals[kv.Key] = kv.Value != null ? (kv.Value.Text ?? "") : "";
                Json.Node ns = doc["numbers"];
                // Number entries that fail to parse are skipped rather than stored as zero.
                if (ns != null && ns.Props != null)
                    foreach (var kv in ns.Props)
                        if (kv.Value != null && kv.Value.Text != null && double.TryParse(kv.Value.Text, NumberStyles.Float, Inv, out double v)) r.Numbers[kv.Key] = v;
                // A record without an id counts as unreadable and gives null, as any parse
                // exception does.
                return string.IsNullOrEmpty(r.Id) ? null : r;
            }
            catch (Exception ex) { Fault.Note("AccessRecord.FromJson — an unreadable record", ex); return null; }
        }

        /// <summary>The next name in a family: R-3 follows R-1 and R-2.</summary>
        public static string NextName(string kind, ICollection<string> used)
        {
            string pre = kind == KindSteps ? "ST-" : "R-";
            // Counts up from 1 and returns the first name not in use, so gaps are refilled: with
            // R-1 and R-3 used, R-2 comes next. A null collection gives R-1 or ST-1.
            for (int i = 1; ; i++) if (used == null || !used.Contains(pre + i)) return pre + i;
        }

        /// <summary>Remember the numbers the design was computed with.</summary>
        public void Snapshot(AccessNumbers p)
        {
            // Clearing first means a null set leaves an empty snapshot and keeps the old
            // ProfileName.
            Numbers.Clear();
            if (p == null) return;
            ProfileName = p.ProfileName ?? "";
            // All 21 keys are stored, walking keys first and then Access keys, and an absent key
            // reads as 0 from the indexer.
            foreach (string k in AccessProfile.ReusedKeys) Numbers[k] = p[k];
            foreach (string k in AccessProfile.Keys) Numbers[k] = p[k];
        }

        /// <summary>The keys whose value changed since this design was laid, against these numbers.</summary>
        public List<string> ChangedSince(AccessNumbers now)
        {
            var o = new List<string>();
            if (now == null) return o;
            // Only snapshot keys are checked. A key absent from now reads as 0, so it counts as
            // changed unless it was 0, and differences within 1e-6 are ignored.
            foreach (var kv in Numbers) if (Math.Abs(now[kv.Key] - kv.Value) > 1e-6) o.Add(kv.Key);
            return o;
        }

        static void S(StringBuilder sb, string k, string v) { Json.Str(sb, k); sb.Append(':'); Json.Str(sb, v ?? ""); sb.Append(','); }
        static void D(StringBuilder sb, string k, double v) { Json.Str(sb, k); sb.Append(':').Append(v.ToString("R", Inv)).Append(','); }
        /// <summary>
        /// Gives empty text, never null, for a missing or textless field.
        /// </summary>
        static string T(Json.Node n, string k) { Json.Node f = n[k]; return f != null && f.Text != null ? f.Text : ""; }
        static double Num(Json.Node n, string k, double dflt = 0)
        {
            Json.Node f = n[k];
            return f != null && f.Text != null && double.TryParse(f.Text, NumberStyles.Float, Inv, out double v) ? v : dflt;
        }
    }
}
