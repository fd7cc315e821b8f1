using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// The kerb checks — pure, and the words they say.
    /// </summary>
    public static class KerbChecks
    {
        /// <summary>The shape profile's key for the highest upstand a kerb may show.</summary>
        public const string ProfileKey = "kc_up_max";
        /// <summary>The 150 mm.</summary>
        public const double ProfileStart = 150;

        // ----- the MATCH RULE — colour and finish inherit from the paving type UNDER the area -

        /// <summary>The differences, in the words the report reads:
        /// "its finish Mixed buff, AP9's Gault" · "its colour Graphite, AP9's Grey". Empty when the
        /// kerb and the paving agree; an empty value reads "none".</summary>
        public static List<string> MatchDiffers(string kerbFinish, string kerbColours,
                                                string pavFinish, string pavColours, string pavCode)
        {
            var d = new List<string>();
            // With no paving code the words read "the paving's finish …" instead of a code's
            // possessive.
            var who = string.IsNullOrEmpty(pavCode) ? "the paving's" : pavCode + "'s";
            // Finish and colour compare trimmed and case-blind, so "Buff " and "buff" agree; null
            // counts as empty and matches empty.
            if (!string.Equals((kerbFinish ?? "").Trim(), (pavFinish ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                d.Add("its finish " + Word(kerbFinish) + ", " + who + " " + Word(pavFinish));
            if (!string.Equals((kerbColours ?? "").Trim(), (pavColours ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                d.Add("its colour " + Word(kerbColours) + ", " + who + " " + Word(pavColours));
            return d;
        }

        /// <summary>
        /// Blank or whitespace-only values read "none" in the report, never an empty gap.
        /// </summary>
        private static string Word(string s) { return string.IsNullOrWhiteSpace(s) ? "none" : s.Trim(); }

        // ----- THE HOLD RULE — every kerbed edge has the band behind it -------------------------

        /// <summary>Whether a run holds an edge: every side order but "Fence" does. Case-insensitive.</summary>
        public static bool HoldsEdge(string runSort)
        {
            // Null or blank reads as a holding run; only "Fence", in any case and with spaces
            // trimmed, fails to hold.
            return !string.Equals((runSort ?? "").Trim(), "Fence", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The loop edges — Pts[i]→Pts[i+1] WRAP, first edge with i=0 — with nothing
        /// HOLDING them: no run line lies within <paramref name="tolMm"/> of the edge. Edges shorter
        /// than 1 mm are skipped; closed loops only.</summary>
        public static List<int> Unheld(IList<LayPt> outline, IList<IList<LayPt>> runLines, double tolMm)
        {
            var unheld = new List<int>();
            // Fewer than three points is no closed loop, so no edge is reported at all.
            if (outline == null || outline.Count < 3) return unheld;
            int n = outline.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt p = outline[i];
                LayPt q = outline[(i + 1) % n];
                // Edges under 1 mm are skipped, so a doubled vertex never counts as an unheld
                // edge.
                if ((q - p).Length < 1) continue;
                // a run's EXTENT, not its endpoints: sampling the edge at three points asks whether
                // a run holds THAT stretch, never whether its vertices happen to sit on it.
                bool held = false;
                // All three samples at a quarter, half and three quarters must be near some run;
                // the first miss stops the loop and the edge is unheld. A run that only touches
                // one end never holds the edge.
                foreach (double f in new[] { 0.25, 0.5, 0.75 })
                {
                    LayPt s = p + (q - p) * f;
                    // A null run list holds nothing, so every edge of a real loop is reported.
                    held = runLines != null && runLines.Any(l => Near(l, s, tolMm));
                    if (!held) break;
                }
                if (!held) unheld.Add(i);
            }
            return unheld;
        }

        private static bool Near(IList<LayPt> line, LayPt p, double tol)
        {
            if (line == null) return false;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                LayPt a = line[i], v = line[i + 1] - a;
                double d2 = v.Dot(v);
                // A zero-length segment measures to its start point; otherwise the projection is
                // clamped to the segment so a point past an end measures to that end.
                double t = d2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(v) / d2));
                if ((a + v * t - p).Length <= tol) return true;
            }
            return false;
        }

        /// <summary>The kerb warning's words: "A Kerbed Footway: 3 edges with nothing holding
        /// them — no kerb, no edging, no building line". The area's NAME leads.</summary>
        public static string UnheldWords(string area, int edges)
        {
            // Singular and plural both follow the count: 1 gives "1 edge … holding it", 3 gives "3
            // edges … holding them".
            return (area ?? "An area") + ": " + edges + (edges == 1 ? " edge" : " edges") +
                   " with nothing holding " + (edges == 1 ? "it" : "them") + " — " +
                   "no kerb, no edging, no building line";
        }

        // ----- THE HIGHER RULE ------------------------------------

        /// <summary>The ramp asked for by a crossing of a run: the upstand times the gradient's
        /// "1:N" (at least 1).</summary>
        public static double RampMm(double upstandMm, double gradientN)
        {
            // A negative upstand counts as 0 and a gradient below 1 as 1:1. Example: 200 mm at
            // 1:12 gives a 2,400 mm ramp.
            return Math.Max(0, upstandMm) * Math.Max(1, gradientN);
        }

        /// <summary>
        /// Positions are given in metres to one decimal; an infinite end reads "to its end". Ramps
        /// round to 10 mm, so 2,436 becomes 2,440.
        /// </summary>
        public static string HigherWords(string run, double upMm, double fromMm, double toMm,
                                         double maxMm, double gradientN)
        {
            // the STRETCH by place first — "from 9.6 m to 27.9 m, over the profile's 300 mm" —
            // and the ramp figures rounded to 10 mm.
            return (run ?? "A kerb") + ": " + MadeUnits.Said(Math.Round(upMm)) +
                   " from " + (fromMm / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m" +
                   (double.IsInfinity(toMm) ? " to its end" : " to " + (toMm / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m") +
                   ", over the profile's " + MadeUnits.Plain(Math.Round(maxMm)) +
                   " — a crossing there needs a " + MadeUnits.Said(Math.Round(RampMm(upMm, gradientN) / 10) * 10) +
                   " ramp (" + MadeUnits.Said(Math.Round(RampMm(maxMm, gradientN) / 10) * 10) + " at " +
                   MadeUnits.Plain(Math.Round(maxMm)) + ")";
        }

        /// <summary>The upstand over the max as STRETCHES: each kept stretch is {FromMm, ToMm, Mm},
        /// ordered by FromMm, the last running to <paramref name="lengthMm"/>. With no upstand table
        /// the whole run is one stretch at <paramref name="startMm"/>.</summary>
        public static List<double[]> Higher(KerbRule rule, double startMm, double lengthMm, double maxMm)
        {
            var kept = new List<double[]>();
            // Upstand stretches are sorted by start so each stretch runs to the next one's start;
            // the last runs to the given length.
            var band = rule != null && rule.Upstand.Count > 0
                ? rule.Upstand.OrderBy(s => s.FromMm).ToList()
                : new List<UpstandStretch>{ new UpstandStretch(0, startMm) };
            for (int i = 0; i < band.Count; i++)
            {
                double to = i + 1 < band.Count ? band[i + 1].FromMm : lengthMm;
                // Only stretches strictly over the max are kept; the 1e-6 margin keeps a stretch
                // exactly at the max from being flagged.
                if (band[i].Mm > maxMm + 1e-6) kept.Add(new[] { band[i].FromMm, to, band[i].Mm });
            }
            return kept;
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
