using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// One loop of an area's EDGES. Each edge is a segment, or a BULGED segment — an arc given by
    /// its bulge.
    /// </summary>
    public sealed class KerbLoop
    {
        /// <summary>The loop's vertices, Pts[i]→Pts[i+1] WRAPPING.</summary>
        public List<LayPt> Pts = new List<LayPt>();
        /// <summary>Bulges — bulge of edge i: Pts[i]→Pts[i+1]. Absent = 0, a straight edge.</summary>
        public List<double> Bulges = new List<double>();
        public int Count { get { return Pts.Count; } }

        /// <summary>The edge's bulge, 0 when it has none.</summary>
        public double Bulge(int i) { return (Bulges == null || i < 0 || i >= Bulges.Count) ? 0 : Bulges[i]; }

        /// <summary>The loop's flattened boundary polygon — every bulged edge's ARC flattened into
        /// facets of at most 5° (at least four per arc), straight edges kept.
        /// Never read the Pts for area: a quadrant's corners sum to its SQUARE, not its quarter circle.</summary>
        public List<LayPt> Facets()
        {
            var pts = new List<LayPt>();
            for (int i = 0; i < Pts.Count; i++)
            {
                LayPt a = Pts[i], b = Pts[(i + 1) % Pts.Count];
                // Only each edge's start is added, and the arc adds the points in between, so the
                // loop's end point is never doubled.
                pts.Add(a);
                ArcPiece arc;                   // the arc this edge IS
                if (SetOutCurves.ArcOfBulge(a.X, a.Y, b.X, b.Y, Bulge(i), out arc))
                {
                    // At most 5° per facet and never fewer than four: a 90° arc gives 18 facets, a
                    // 10° arc gives 4.
                    int facets = Math.Max(4, (int)Math.Ceiling(Math.Abs(arc.Sweep) * 180d / Math.PI / 5d));
                    double a0 = Math.Atan2(a.Y - arc.Cy, a.X - arc.Cx);
                    for (int k = 1; k < facets; k++)
                    {
                        double ang = a0 + arc.Sweep * k / facets;
                        pts.Add(new LayPt(arc.Cx + arc.R * Math.Cos(ang), arc.Cy + arc.R * Math.Sin(ang)));
                    }
                }
            }
            return pts;
        }
    }

    /// <summary>One connected stretch of a loop's edges, by edge index, wrapping past the last
    /// edge to the first. Closed = the whole loop, every edge.</summary>
    public sealed class EdgeChain
    {
        public int Loop;
        public List<int> Edges = new List<int>();
        public bool Closed;
        /// <summary>The PICK KEYS (LayEdgePick.EdgeKey) of this stretch, in edge order.</summary>
        public List<string> Keys { get { return Edges.Select(e => LayEdgePick.EdgeKey(Loop, e)).ToList(); } }
    }

    /// <summary>
    /// The pure edge maths: pick an area's edge at a point, the picked keys back into chains of
    /// consecutive edges, a chain's polyline — its points plus their bulges — and its length.
    /// </summary>
    public static class KerbEdges
    {
        /// <summary>One click on an area: the nearest EDGE within <paramref name="tol"/>, else the
        /// area's interior (Inside), else nothing.</summary>
        public static EdgeHit Pick(LayPt clickWorld, IList<KerbLoop> loops, double tol)
        {
            var none = new EdgeHit { Kind = EdgeHitKind.None };
            if (loops == null) return none;
            var hit = none;
            double best = double.MaxValue;
            for (int l = 0; l < loops.Count; l++)
            {
                KerbLoop L = loops[l];
                if (L == null || L.Count < 2) continue;
                for (int i = 0; i < L.Count; i++)
                {
                    LayPt at; double t;
                    double d = Distance(clickWorld, L.Pts[i], L.Pts[(i + 1) % L.Count], L.Bulge(i), out at, out t);
                    // Ties keep the first edge found; a click beyond the tolerance of every edge
                    // falls back to the inside test.
                    if (d <= tol && d < best)
                    {
                        best = d;
                        hit = new EdgeHit { Kind = EdgeHitKind.Edge, Loop = l, Index = i, T = t, At = at, Distance = d };
                    }
                }
            }
            if (hit.Kind == EdgeHitKind.Edge) return hit;
            return InsideArea(loops, clickWorld)
                ? new EdgeHit { Kind = EdgeHitKind.Inside, At = clickWorld }
                : hit;
        }

        /// <summary>Distance from a point to one edge (Pts[i]→Pts[i+1], with its bulge): the straight
        /// segment, or the ARC the bulge bows — clamped to its own endpoints, so a click beside a
        /// ROUND edge picks the round edge, not its chord.</summary>
        public static double Distance(LayPt p, LayPt a, LayPt b, double bulge, out LayPt nearest, out double t)
        {
            ArcPiece arc;
            if (SetOutCurves.ArcOfBulge(a.X, a.Y, b.X, b.Y, bulge, out arc))
            {
                double a0 = Math.Atan2(a.Y - arc.Cy, a.X - arc.Cx);
                double an = Math.Atan2(p.Y - arc.Cy, p.X - arc.Cx);
                // The click's angle is taken relative to the arc start and moved into the sweep's
                // direction, so k from 0 to 1 means the click lies within the arc's span.
                double d = Math.IEEERemainder(an - a0, 2 * Math.PI);
                if (arc.Sweep > 0 && d < 0) d += 2 * Math.PI;
                if (arc.Sweep < 0 && d > 0) d -= 2 * Math.PI;
                double k = d / arc.Sweep;
                if (k >= 0 && k <= 1)
                {
                    nearest = new LayPt(arc.Cx + arc.R * Math.Cos(an), arc.Cy + arc.R * Math.Sin(an));
                    t = k;
                    return (p - nearest).Length;
                }
                // Beyond the arc's span the nearer endpoint is returned, with t at 0 or 1.
                double da = (p - a).Length, db = (p - b).Length;           // past the ends → the nearer endpoint
                if (da <= db) { nearest = a; t = 0; return da; }
                nearest = b; t = 1; return db;
            }
            LayPt v = b - a;
            double len2 = v.Dot(v);
            t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(v) / len2));
            nearest = a + v * t;
            return (p - nearest).Length;
        }

        /// <summary>Inside the area: inside an odd number of its rings (EvenOdd across rings).
        /// Bulged edges read FLATTENED arcs (Facets).</summary>
        public static bool InsideArea(IList<KerbLoop> loops, LayPt p)
        {
            int inside = 0;
            foreach (KerbLoop L in loops ?? new List<KerbLoop>())
                if (L != null && L.Count >= 3 && LayMath.Inside(L.Facets(), p)) inside++;
            return (inside % 2) == 1;
        }

        /// <summary>Toggle a pick key: add if absent, remove if present. Returns whether it is
        /// now picked.</summary>
        public static bool Toggle(ISet<string> picked, int loop, int edge)
        {
            string key = LayEdgePick.EdgeKey(loop, edge);
            if (picked.Contains(key)) { picked.Remove(key); return false; }
            picked.Add(key);
            return true;
        }

        /// <summary>"e{loop}:{edge}" → parts.</summary>
        public static bool ParseKey(string key, out int loop, out int edge)
        {
            loop = edge = -1;
            // A key is "e" then loop then ":" then edge; anything else parses to -1, -1 and
            // returns false.
            if (string.IsNullOrEmpty(key) || key[0] != 'e') return false;
            string[] p = key.Substring(1).Split(':');
            return p.Length == 2 &&
                   int.TryParse(p[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out loop) &&
                   int.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out edge);
        }

        /// <summary>
        /// The picked keys grouped into maximal CONSECUTIVE runs per loop (circular indices — a
        /// run that crosses the shape's own end, i = N−1 then i = 0, is one run), ordered by loop;
        /// no keys at all means the whole of loop 0; a loop whose every edge is picked is one
        /// closed chain. Keys that name no edge are skipped.
        /// </summary>
        public static List<EdgeChain> Chains(IList<KerbLoop> loops, ICollection<string> keys)
        {
            var chains = new List<EdgeChain>();
            if (loops == null || loops.Count == 0) return chains;
            var picked = new Dictionary<int, SortedSet<int>>();     // loop → its picked edge indices
            // With no keys the whole of loop 0 is taken. Later loops are only ever reached through
            // picked keys.
            if (keys == null || keys.Count == 0)
            {
                var all = new SortedSet<int>();
                for (int i = 0; i < loops[0].Count; i++) all.Add(i);
                picked[0] = all;                                    // nothing picked → the whole loop 0
            }
            else
                foreach (string k in keys)
                    if (ParseKey(k, out int l, out int e) && l >= 0 && l < loops.Count && e >= 0 && e < loops[l].Count)
                    {
                        SortedSet<int> set;
                        if (!picked.TryGetValue(l, out set)) picked[l] = set = new SortedSet<int>();
                        set.Add(e);
                    }
            foreach (var kv in picked.OrderBy(x => x.Key))
            {
                int n = loops[kv.Key].Count;
                SortedSet<int> set = kv.Value;
                // When every edge is picked the loop is one closed chain, with no start to look
                // for.
                if (set.Count == n)                                 // the whole closed loop
                {
                    chains.Add(new EdgeChain { Loop = kv.Key, Edges = set.ToList(), Closed = true });
                    continue;
                }
                foreach (int e in set)                              // maximal consecutive runs
                {
                    // Only an edge whose previous edge is unpicked starts a run, so a run that
                    // wraps past the last edge is found once, from its true start.
                    if (set.Contains((e - 1 + n) % n)) continue;    // not a run's first edge
                    var c = new EdgeChain { Loop = kv.Key };
                    // The count cap stops the walk going round the loop for ever.
                    for (int k = e; set.Contains(k) && c.Edges.Count < n; k = (k + 1) % n) c.Edges.Add(k);
                    chains.Add(c);
                }
            }
            return chains;
        }

        /// <summary>
        /// A chain's polyline: each edge's start point with that edge's bulge, plus, for an OPEN
        /// chain, the far end with bulge 0.
        /// </summary>
        public static void Polyline(KerbLoop loop, EdgeChain c, out List<LayPt> pts, out List<double> bulges)
        {
            pts = new List<LayPt>();
            bulges = new List<double>();
            if (loop == null || c == null || c.Edges.Count == 0) return;
            int n = loop.Count;
            foreach (int e in c.Edges) { pts.Add(loop.Pts[e]); bulges.Add(loop.Bulge(e)); }   // each point carries its outbound edge's bulge
            // An open chain ends on the far point of its last edge; a closed chain stops at its
            // last start point, as the loop wraps.
            if (!c.Closed) { pts.Add(loop.Pts[(c.Edges[c.Edges.Count - 1] + 1) % n]); bulges.Add(0); }
        }

        /// <summary>A chain's length — the arc's own length where an edge is bulged, else the
        /// edge's own span.</summary>
        public static double Length(KerbLoop loop, EdgeChain c)
        {
            double len = 0;
            if (loop == null || c == null) return 0;
            foreach (int e in c.Edges)
            {
                LayPt a = loop.Pts[e], b = loop.Pts[(e + 1) % loop.Count];
                ArcPiece arc;
                // A bulged edge adds its arc length, radius times the absolute sweep: a quarter
                // circle of radius 2 m adds about 3.14 m.
                len += SetOutCurves.ArcOfBulge(a.X, a.Y, b.X, b.Y, loop.Bulge(e), out arc) ? Math.Abs(arc.Sweep) * arc.R : (b - a).Length;
            }
            return len;
        }

        /// <summary>The live line for a pick — "Paving Around Trees · 2 edges · 23.4 + 5.0 m · …":
        /// each chain's length scaled by <paramref name="unitsToProject"/> to one decimal, in
        /// <paramref name="unit"/> (metres when none is given).
        /// </summary>
        public static string LiveWords(string area, IList<KerbLoop> loops, IList<EdgeChain> chains,
                                       double unitsToProject, string unit)
        {
            if (chains == null || chains.Count == 0)
                return (area ?? "the area") + " · no edge picked · Enter takes every edge";
            int edges = chains.Sum(c => c.Edges.Count);
            // Each chain's length is listed on its own, in drawing units times the scale, to one
            // decimal.
            string[] egs = chains.Select(c => (Length(loops[c.Loop], c) * unitsToProject).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return (area ?? "the area") + " · " + edges + (edges == 1 ? " edge · " : " edges · ") +
                   string.Join(" + ", egs) + " " + (unit ?? "m") + " · hosted by " + (area ?? "it") + " · Enter lays";
        }
    }
}
