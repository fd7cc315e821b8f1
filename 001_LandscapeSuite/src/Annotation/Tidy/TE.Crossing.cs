using System;
using System.Collections.Generic;
using System.Linq;

// Leaders crossing and near-misses.
namespace LandscapeSuite.Annotation.Tidy {
    internal static partial class TE {
        // Two leaders cross as drawn lines, lie along each other, or come closer than the band
        // apart once the arrow ends are spared.
        internal static double LineEps(Ctx c) { return Math.Max(1e-9 * Math.Max(1.0, c != null ? c.M : 1.0), c != null ? Math.Max(0.0, Graze(c)) : 0.0); }
        /// <summary>
        /// The near-miss band is at least twice c.Ch, widened to the graze distance when that is
        /// larger.
        /// </summary>
        static double Band(Ctx c) { return Math.Max(2.0 * c.Ch, Math.Max(0, Graze(c))); }
        internal static bool LeadersMeet(Ctx c, Pt a, Pt b, bool aArrow, Pt p, Pt q, bool pArrow) {
            if (G.SegsCross(a, b, p, q) || G.CollinearOverlap(a, b, p, q, LineEps(c))) return true;
            if (JudgeCross(a, b, p, q)) return true;
            double band = Band(c);
            // A band of zero or NaN turns off the near-miss test.
            if (!(band > 0)) return false;
            Pt ea, eq;
            // A segment no longer than the band, with its arrow end trimmed off, is left out of
            // the near-miss test.
            if (!Spared(a, b, aArrow, band, out ea) || !Spared(p, q, pArrow, band, out eq)) return false;
            return G.SegSegDist(a, ea, p, eq) < band;
        }
        // True if the two segments properly cross, endpoints excluded.
        internal static bool JudgeCross(Pt a, Pt b, Pt p, Pt q) {
            double d1 = (q.X - p.X) * (a.Y - p.Y) - (q.Y - p.Y) * (a.X - p.X);
            double d2 = (q.X - p.X) * (b.Y - p.Y) - (q.Y - p.Y) * (b.X - p.X);
            double d3 = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            double d4 = (b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X);
            // Strict signs leave out touching at endpoints and collinear cases; those are left to
            // the overlap test above.
            return d1 * d2 < 0 && d3 * d4 < 0;
        }
        internal static bool LeadersMeet(Ctx c, Pt a, Pt b, Pt p, Pt q) { return LeadersMeet(c, a, b, false, p, q, false); }
        static bool Spared(Pt a, Pt b, bool arrow, double band, out Pt b2) {
            b2 = b;
            if (!arrow) return true;
            double len = G.Dist(a, b);
            if (len <= band) return false;
            // The arrow end is pulled back by band length: for len 10 and band 2, f is 0.8.
            double f = (len - band) / len;
            b2 = new Pt(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
            return true;
        }
        internal static bool LeadersMeet(Ctx c, IList<Pt> L, IList<Pt> M) {
            if (L == null || M == null) return false;
            for (int i = 0; i + 1 < L.Count; i++) for (int j = 0; j + 1 < M.Count; j++)
                if (LeadersMeet(c, L[i], L[i + 1], i + 2 == L.Count, M[j], M[j + 1], j + 2 == M.Count)) return true;
            return false;
        }
        // A wire is a continuous drawn line and always counts in full: it crosses where the segments
        // cross, and runs into another line only where the two lie along each other.
        internal static bool WireMeets(Ctx c, Pt a, Pt b, Pt p, Pt q) {
            return G.SegsCross(a, b, p, q) || G.CollinearOverlap(a, b, p, q, LineEps(c));
        }
        internal static bool SegMeets(Ctx c, Pt a, Pt b, bool aArrow, Seg s, bool stacked) {
            if (s.Wire) return WireMeets(c, a, b, s.A, s.B);
            // A leader rides the same wire as every other leader in its stack, so treat any
            // two stacked leader segments as the single line they are drawn as, not a crossing.
            if (stacked && s.Stacked) return G.SegsCross(a, b, s.A, s.B);
            return LeadersMeet(c, a, b, aArrow, s.A, s.B, s.Arrow);
        }
        internal static bool SegMeets(Ctx c, Pt a, Pt b, Seg s, bool stacked) { return SegMeets(c, a, b, false, s, stacked); }
        // Two stacked leader lines ride on the same wire and only count where they truly cross.
        internal static bool ShareRail(TTag a, TTag b) { return a != null && b != null && IsStacked(a) && IsStacked(b); }
        // Whether two balloons' leader lines cross.
        internal static bool TagLeadersMeet(Ctx c, TTag a, TTag b) {
            if (a == null || b == null || a.Leader == null || b.Leader == null) return false;
            if (ShareRail(a, b)) {
                // Stacked leaders count only where they truly cross, with no band and no collinear
                // overlap, since they share one wire.
                for (int i = 0; i + 1 < a.Leader.Count; i++)
                    for (int j = 0; j + 1 < b.Leader.Count; j++)
                        if (G.SegsCross(a.Leader[i], a.Leader[i + 1], b.Leader[j], b.Leader[j + 1])) return true;
                return false;
            }
            return LeadersMeet(c, a.Leader, b.Leader);
        }
        // A moved balloon that now overlaps another balloon.
        internal static bool MovedOntoBubble(Ctx c, List<TTag> tags, List<Bub> bubs, IList<KeyValuePair<int, TTag>> moves) {
            foreach (var kv in moves) for (int k = 0; k < tags.Count; k++)
                if (k != kv.Key && G.GapBub(bubs[kv.Key], bubs[k]) < -1e-9) return true;
            return false;
        }
        // Whether a proposed tag position would overlap another balloon.
        internal static bool OnAnyBubble(Ctx c, List<TTag> tags, List<Bub> bubs, int i, TTag n) {
            Bub b0 = BubAt(c, n.X, n.Y, n.Id);
            for (int k = 0; k < tags.Count; k++) if (k != i && G.GapBub(b0, bubs[k]) < -1e-9) return true;
            return false;
        }
        // Marks the owner's leader segments (not its wire) as stacked.
        internal static void MarkStacked(Ctx c, string id) {
            foreach (var s in c.Segs.L) if (s.Owner == id && !s.Wire) s.Stacked = true; }
    }
}
