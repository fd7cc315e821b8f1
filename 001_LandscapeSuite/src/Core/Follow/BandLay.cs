/*
 * Reads a band's outline loops into a graph of centre-line legs and nodes, then lays pieces along
 * it and checks the result. Read drops duplicate loops and winds them with FollowEngine.Wind. It
 * reads each loop's edges as straights and arcs, measures widths by rays cast from each side to
 * the side facing it, and builds centre-line lines and arcs that it merges, joins into nodes and
 * cuts into legs. TryLay calls Read, plans courses for legs wider than a unit, and runs Solve,
 * which caches BandSearch results under a signature string in a lock-guarded static dictionary.
 * Pieces then pass through BandCourses, BandFill and BandNeedle for splitting, clipping, filling
 * and merging, and are checked for bare area, overlap and spill before CutListOf groups them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Follow
{
    /// <summary>
    /// A band read from its outline: the width between its facing sides, its centre line as straights and arcs split into legs at its
    /// nodes, laid along each leg in pieces of the unit's length, with course plans for legs wider than a unit and a cutting list.
    /// The search over the decisions is BandSearch.
    /// </summary>
    public static class BandLay
    {
        internal const double FitTol = 2d;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Guards Cache: Solve takes it for each lookup and for each insert, so concurrent calls
        /// can share the dictionary.
        /// </summary>
        static readonly object CacheLock = new object();
        /// <summary>
        /// Search results keyed by the Sig string. Solve empties the whole dictionary before an
        /// insert once it holds more than 64 entries.
        /// </summary>
        static readonly Dictionary<string, BandSearch.Found> Cache = new Dictionary<string, BandSearch.Found>();

        // ------------------------------------------------------------------ the band read from the loops

        sealed class OEdge
        {
            /// <summary>
            /// One side of the outline, read either as a straight (A to B, unit direction D, normal
            /// N = Perp(D)) or as an arc (centre C, radius R, start angle Start, signed Sweep). Len
            /// is the chord length for a straight and R·|Sweep| for an arc; Pts keeps the outline
            /// points it was read from.
            /// </summary>
            public int Loop;
            public bool Curved;
            public LayPt A, B, D, N;
            public double Len;
            public LayPt C;
            public double R, Start, Sweep;
            public List<LayPt> Pts;
        }

        // the little lines the band is laid along, all at the full width: each a line or an arc, spanning [lo,hi] along its own direction
        sealed class Prim
        {
            /// <summary>
            /// A centre-line primitive. Pt maps a line's parameter t to Cn·t + Perp(Cn)·Off, so t
            /// runs along the line and Off fixes where it lies across. For an arc, t is an angle
            /// about C. W is the width measured for it, and Tight marks an arc whose inner edge
            /// radius is below one width.
            /// </summary>
            public bool Arc;
            public LayPt Cn;               // line: its direction
            public double Off;             // where it is across
            public double Lo, Hi;          // line: along Cn; arc: about C, in radians
            public LayPt C;                // arc
            public double R;
            public bool Tight;
            public double W;
            /// <summary>
            /// ParamOf undoes Pt for a point on the primitive. For an arc it returns an Atan2 angle
            /// in (-π, π], so Lo/Hi ranges can sit on either side of that cut and are wrapped where
            /// they are compared.
            /// </summary>
            public LayPt Pt(double t) { return Arc ? new LayPt(C.X + R * Math.Cos(t), C.Y + R * Math.Sin(t)) : Cn * t + BandGraph.Perp(Cn) * Off; }
            public LayPt Tan(double t) { return Arc ? new LayPt(-Math.Sin(t), Math.Cos(t)) : Cn; }
            public double ParamOf(LayPt p) { return Arc ? Math.Atan2(p.Y - C.Y, p.X - C.X) : Cn.Dot(p); }
        }

        // an end of a little line, outward
        sealed class EndPt
        {
            /// <summary>
            /// Out points away from the primitive: the low end's tangent is reversed. Node -1 means
            /// still free, and -2 marks a tight arc's ends, which are then left out of free-end
            /// passes and of leg building, both of which test for -1 or &gt;= 0.
            /// </summary>
            public int Prim, Which;        // Which 0 = the low end
            public LayPt At, Out;
            public double Param;
            public int Node = -1;
        }

        /// do the points lie on one circle? c, r: the circle; sw: the signed sweep (closed: all the way round)
        static bool OneArc(IList<LayPt> pts, bool closed, out LayPt c, out double r, out double sw)
        {
            sw = 0;
            if (!Circle3(pts[0], pts[pts.Count / 2], closed ? pts[pts.Count / 4] : pts[pts.Count - 1], out c, out r)) return false;
            if (closed && pts.Count >= 4 && !Circle3(pts[0], pts[pts.Count / 4], pts[pts.Count / 2], out c, out r)) return false;
            double tol = Math.Max(1, r * 0.002);
            foreach (LayPt p in pts) if (Math.Abs((p - c).Length - r) > tol) return false;
            // The sweep sums the signed step angles, so its sign gives the direction; a closed
            // loop adds the closing step and comes to about ±2π.
            for (int k = 1; k < pts.Count; k++) sw += Ang(pts[k - 1], pts[k], c);
            if (closed) sw += Ang(pts[pts.Count - 1], pts[0], c);
            return true;
        }

        static double Ang(LayPt a, LayPt b, LayPt c)
        {
            // The signed angle from a to b about c, wrapped into (-π, π]. For a at 170° and b at
            // -170°, the raw difference of -340° wraps to +20°, so a step across the Atan2 cut
            // still counts as a small step.
            double t = Math.Atan2(b.Y - c.Y, b.X - c.X) - Math.Atan2(a.Y - c.Y, a.X - c.X);
            while (t > Math.PI) t -= 2 * Math.PI;
            while (t < -Math.PI) t += 2 * Math.PI;
            return t;
        }

        /// every point of q in [i,j] lies on one line
        static bool FitsLine(IList<LayPt> q, int i, int j, double tol)
        {
            // The inner points' perpendicular distances from the chord q[i]→q[j] must stay within
            // tol; a chord under 1e-9 long fits no line.
            LayPt d = q[j] - q[i]; double L = d.Length; if (L < 1e-9) return false;
            d = d * (1 / L); LayPt n = BandGraph.Perp(d);
            for (int k = i + 1; k < j; k++) if (Math.Abs((q[k] - q[i]).Dot(n)) > tol) return false;
            return true;
        }

        /// every point of q in [i,j] is one radius off one centre, sweeping one way
        static bool FitsArc(IList<LayPt> q, int i, int j, double tol, out LayPt c, out double r)
        {
            // Needs at least three points. The circle runs through both ends and the middle point,
            // and a radius over 1e6 is refused so that nearly straight runs are left to FitsLine.
            c = new LayPt(0, 0); r = 0;
            if (j - i < 2) return false;
            if (!Circle3(q[i], q[(i + j) / 2], q[j], out c, out r)) return false;
            if (r > 1e6) return false;
            int sign = 0;
            for (int k = i; k <= j; k++)
            {
                if (Math.Abs((q[k] - c).Length - r) > tol) return false;
                // Each step's turn about c must keep one sign, so an S-bend whose points happen to
                // lie near one circle does not fit.
                if (k > i) { int s = Math.Sign(Ang(q[k - 1], q[k], c)); if (s != 0) { if (sign == 0) sign = s; else if (s != sign) return false; } }
            }
            return true;
        }

        /// Splits a polyline into pieces that each fit one straight or one arc, broken at the given indices into q; neighbours that fit as
        /// one are joined, and a straight running into an arc, or two arcs, have their join moved to where they touch.
        internal static List<KeyValuePair<List<LayPt>, bool>> SplitCurve(List<LayPt> q, ICollection<int> breaks)
        {
            // The cut indices are 0, every break strictly inside the polyline, and the last index.
            // Each span between cuts is split greedily both forwards and backwards, and the split
            // with fewer pieces wins; on a tie, the one with the smaller total deviation (Dev)
            // wins.
            var cuts = new List<int> { 0 };
            for (int k = 1; k < q.Count - 1; k++) if (breaks != null && breaks.Contains(k)) cuts.Add(k);
            cuts.Add(q.Count - 1);
            var pieces = new List<KeyValuePair<List<LayPt>, bool>>();
            for (int s = 0; s + 1 < cuts.Count; s++)
            {
                int i0 = cuts[s], i1 = cuts[s + 1];
                List<int[]> fwd = Greedy(q, i0, i1);
                // Greedy runs on the reversed list, and its index triples are mapped back: a
                // reversed index t becomes Count-1-t, start and end swap, and the list is reversed
                // into forward order. With Count 11, span 3..7 maps to reversed 3..7.
                List<int[]> bwd = Greedy(q.AsEnumerable().Reverse().ToList(), q.Count - 1 - i1, q.Count - 1 - i0).Select(t => new[] { q.Count - 1 - t[1], q.Count - 1 - t[0], t[2] }).Reverse().ToList();
                List<int[]> use = fwd.Count < bwd.Count || (fwd.Count == bwd.Count && Dev(q, fwd) <= Dev(q, bwd)) ? fwd : bwd;
                // GetRange takes both end indices, so neighbouring pieces share their join point;
                // the merge below relies on that in Skip(1).
                foreach (var t in use) pieces.Add(new KeyValuePair<List<LayPt>, bool>(q.GetRange(t[0], t[1] - t[0] + 1), t[2] == 1));
            }
            // two pieces that fit as one are joined
            for (int a = 0; a + 1 < pieces.Count; )
            {
                var P = pieces[a]; var Q = pieces[a + 1];
                // The union drops Q's first point, which is P's last. After a merge the index
                // stays put, so the joined piece is tried against the next piece too.
                var both = new List<LayPt>(P.Key); both.AddRange(Q.Key.Skip(1));
                bool merge = false;
                // Two straights join if the union is one line within 1.0. A straight and an arc
                // are never joined here.
                if (!P.Value && !Q.Value) merge = FitsLine(both, 0, both.Count - 1, 1.0);
                else if (P.Value && Q.Value)
                {
                    LayPt c1, c2; double r1, r2;
                    // Two arcs join only if their radii agree within max(1, 0.2 % of the larger)
                    // and the union both lies on one circle (OneArc) and sweeps one way (FitsArc).
                    merge = P.Key.Count >= 3 && Q.Key.Count >= 3
                        && Circle3(P.Key[0], P.Key[P.Key.Count / 2], P.Key[P.Key.Count - 1], out c1, out r1)
                        && Circle3(Q.Key[0], Q.Key[Q.Key.Count / 2], Q.Key[Q.Key.Count - 1], out c2, out r2)
                        && Math.Abs(r1 - r2) <= Math.Max(1.0, 0.002 * Math.Max(r1, r2))
                        && OneArc(both, false, out var cf, out var rf, out var sf) && FitsArc(both, 0, both.Count - 1, Math.Max(1.0, rf * 0.002), out cf, out rf);
                }
                if (merge) { pieces[a] = new KeyValuePair<List<LayPt>, bool>(both, P.Value); pieces.RemoveAt(a + 1); }
                else a++;
            }
            // where a straight meets an arc, or two arcs meet, the join moves to the point where they touch
            for (int a = 0; a + 1 < pieces.Count; a++)
            {
                var P = pieces[a]; var Q = pieces[a + 1];
                if (P.Value != Q.Value)
                {
                    bool pLine = !P.Value;
                    // SnapLineArc wants the straight ordered toward the join and the arc ordered
                    // away from it. If P was the arc, both lists are reversed here and swapped
                    // back on the next line, so pieces keep their order along the curve.
                    List<LayPt> L = pLine ? P.Key.ToList() : Q.Key.AsEnumerable().Reverse().ToList();   // the straight, out of the join
                    List<LayPt> A = pLine ? Q.Key.ToList() : P.Key.AsEnumerable().Reverse().ToList();   // the arc, likewise outward
                    if (!SnapLineArc(L, A, out var nl, out var na)) continue;
                    if (!pLine) { var sw = nl; nl = na.AsEnumerable().Reverse().ToList(); na = sw.AsEnumerable().Reverse().ToList(); }   // P was the arc, so nl is P
                    // The snapped pieces replace the old ones only if each still has at least two
                    // points; otherwise the old split stands.
                    if (nl.Count >= 2 && na.Count >= 2) { pieces[a] = new KeyValuePair<List<LayPt>, bool>(nl, P.Value); pieces[a + 1] = new KeyValuePair<List<LayPt>, bool>(na, Q.Value); }
                }
                else if (P.Value && SnapArcArc(P.Key, Q.Key, out var na, out var nb)) { pieces[a] = new KeyValuePair<List<LayPt>, bool>(na, P.Value); pieces[a + 1] = new KeyValuePair<List<LayPt>, bool>(nb, Q.Value); }
            }
            return pieces;
        }

        /// <summary>
        /// From i, the line run grows while FitsLine holds within 1.0, and the arc run grows while
        /// FitsArc holds within 2.0. The longer run is taken, and a tie goes to the line, since the
        /// arc flag needs jA &gt; jL. Both start at i+1, so each piece advances at least one point
        /// and the loop ends. The third entry of each triple is 1 for an arc.
        /// </summary>
        static List<int[]> Greedy(List<LayPt> q, int i, int end)
        {
            var pieces = new List<int[]>();
            while (i < end)
            {
                int jL = i + 1; while (jL + 1 <= end && FitsLine(q, i, jL + 1, 1.0)) jL++;
                int jA = i + 1; while (jA + 1 <= end && FitsArc(q, i, jA + 1, 2.0, out _, out _)) jA++;
                int j = Math.Max(jL, jA);
                pieces.Add(new[] { i, j, jA > jL ? 1 : 0 });
                i = j;
            }
            return pieces;
        }

        /// how far the pieces stand off the outline (to pick the direction that fits more closely)
        static double Dev(List<LayPt> q, List<int[]> parts)
        {
            // For each piece, the largest distance of its points from its straight or circle is
            // summed. An arc piece whose three fit points are collinear adds 0.
            double sum = 0;
            foreach (var t in parts)
            {
                int i = t[0], j = t[1]; double m = 0;
                if (t[2] == 1)
                {
                    if (Circle3(q[i], q[(i + j) / 2], q[j], out var c, out var r))
                        for (int k = i; k <= j; k++) m = Math.Max(m, Math.Abs((q[k] - c).Length - r));
                }
                else
                {
                    LayPt n = BandGraph.Perp(BandGraph.Unit(q[j] - q[i]));
                    for (int k = i; k <= j; k++) m = Math.Max(m, Math.Abs((q[k] - q[i]).Dot(n)));
                }
                sum += m;
            }
            return sum;
        }

        /// does the straight run tangent into the arc? if so the join moves to the tangent point
        static bool SnapLineArc(List<LayPt> L, List<LayPt> A, out List<LayPt> nl, out List<LayPt> na)
        {
            // The arc's circle comes from its first, middle and last points. The foot of the
            // centre on the straight's line must lie within max(4, 1 % of r) of one radius from
            // the centre, which makes the straight nearly tangent.
            nl = na = null;
            if (A.Count < 3 || L.Count < 2) return false;
            if (!Circle3(A[0], A[A.Count / 2], A[A.Count - 1], out var c, out var r)) return false;
            LayPt dir = BandGraph.Unit(L[L.Count - 1] - L[0]);
            LayPt proj = L[0] + dir * (c - L[0]).Dot(dir);                    // the foot of the centre on the straight's line
            if (Math.Abs((c - proj).Length - r) > Math.Max(4.0, 0.01 * r)) return false;   // not near-tangent
            LayPt maybe = L[L.Count - 1];
            double span = 0; for (int m = 1; m < A.Count; m++) span += (A[m] - A[m - 1]).Length;
            // The foot must also lie near where the straight now ends: within min(half the arc's
            // length, √(16·r)) + 1. For r = 1000 and a long arc, that is about 127.5.
            if ((proj - maybe).Length > Math.Min(0.5 * span, Math.Sqrt(2 * r * 4 * 2)) + 1.0) return false;
            var tried = new List<LayPt>(L); tried.AddRange(A.Skip(1));
            double tp = (proj - L[0]).Dot(dir);
            // All points are joined in order, and k is the first point lying past the foot along
            // the straight's direction. Up to k stays straight, ended at the foot, and the rest
            // becomes the arc, started at the foot.
            int k = 1; while (k < tried.Count && (tried[k] - L[0]).Dot(dir) <= tp + 1e-6) k++;
            if (k >= tried.Count) return false;                               // nothing past the tangent point
            nl = tried.GetRange(0, k);
            if ((nl[nl.Count - 1] - proj).Length > 1e-3) nl.Add(proj);
            // A point within 0.5 of the foot beside it is dropped, so no leftover segment is near
            // zero length.
            if (nl.Count >= 2 && (nl[nl.Count - 2] - proj).Length < 0.5) nl.RemoveAt(nl.Count - 2);
            na = new List<LayPt> { proj }; na.AddRange(tried.Skip(k));
            if (na.Count >= 2 && (na[1] - proj).Length < 0.5) na.RemoveAt(1);
            return nl.Count >= 2 && na.Count >= 3;
        }

        /// two arcs tangent one inside the other: the join moves to the point where they touch
        static bool SnapArcArc(List<LayPt> a, List<LayPt> b, out List<LayPt> na, out List<LayPt> nb)
        {
            // Internal tangency means the centre distance equals |r1 - r2| within max(4, 1 % of
            // the larger radius). Centres under 1 apart are refused, since SplitCurve's merge
            // treats such parts as one ring.
            na = nb = null;
            if (a.Count < 3 || b.Count < 3) return false;
            if (!Circle3(a[0], a[a.Count / 2], a[a.Count - 1], out var c1, out var r1) || !Circle3(b[0], b[b.Count / 2], b[b.Count - 1], out var c2, out var r2)) return false;
            double d = (c1 - c2).Length;
            if (d < 1.0) return false;                                        // concentric parts are one ring
            if (Math.Abs(d - Math.Abs(r1 - r2)) > Math.Max(4.0, 0.01 * Math.Max(r1, r2))) return false;   // not tangent
            LayPt s = r1 >= r2 ? c1 : c2, l = r1 >= r2 ? c2 : c1; double R = Math.Max(r1, r2);
            // s is the larger circle's centre and l the smaller's, so the touch point lies R along
            // the line from s through l. For r1 = 1000 at the origin and r2 = 600 centred at (400,
            // 0), the joint is (1000, 0).
            LayPt joint = s + BandGraph.Unit(l - s) * R;                      // the point where both circles touch
            LayPt maybe = a[a.Count - 1];
            // The joint must lie within a quarter of the smaller radius, plus 1, of where a now
            // ends.
            if ((joint - maybe).Length > 0.25 * Math.Min(r1, r2) + 1.0) return false;   // too far from where the arcs meet
            var U = new List<LayPt>(a); U.AddRange(b.Skip(1));
            double sg = Math.Sign(Ang(U[0], U[1], c1));
            if (sg == 0) return false;
            // hub measures each point's angle about c1 from U[0], in a's direction of sweep and
            // wrapped to [0, 2π). Points with hub at or below the joint's stay in a, and the rest
            // go to b.
            Func<LayPt, double> hub = p =>
            { double t = sg * (Math.Atan2(p.Y - c1.Y, p.X - c1.X) - Math.Atan2(U[0].Y - c1.Y, U[0].X - c1.X)); while (t < -1e-9) t += 2 * Math.PI; return t; };
            double tj = hub(joint);
            int k = 1; while (k < U.Count && hub(U[k]) <= tj + 1e-9) k++;
            if (k >= U.Count) return false;
            na = U.GetRange(0, k);
            if ((na[na.Count - 1] - joint).Length > 1e-3) na.Add(joint);
            if (na.Count >= 2 && (na[na.Count - 2] - joint).Length < 0.5) na.RemoveAt(na.Count - 2);
            nb = new List<LayPt> { joint }; nb.AddRange(U.Skip(k));
            if (nb.Count >= 2 && (nb[1] - joint).Length < 0.5) nb.RemoveAt(1);
            return na.Count >= 3 && nb.Count >= 3;
        }

        static double RayHit(LayPt c, double a, IList<LayPt> q)
        {
            // The nearest hit along the ray from c at angle a on the open polyline q, with no
            // closing segment, or NaN if none. t is the distance along the unit ray, and u is the
            // place on the segment, given 1e-6 of slack at each end.
            LayPt r = new LayPt(Math.Cos(a), Math.Sin(a)); double best = double.NaN;
            for (int i = 0; i + 1 < q.Count; i++)
            {
                LayPt e = q[i + 1] - q[i]; double den = r.Cross(e); if (Math.Abs(den) < 1e-12) continue;
                LayPt w = q[i] - c; double t = w.Cross(e) / den, u = w.Cross(r) / den;
                if (t > 0 && u >= -1e-6 && u <= 1 + 1e-6 && (double.IsNaN(best) || t < best)) best = t;
            }
            return best;
        }

        /// one direction, one sign: pointing east, or north where it runs straight up or down
        static LayPt Canon(LayPt d) { LayPt u = BandGraph.Unit(d); return u.X > 1e-9 || (Math.Abs(u.X) <= 1e-9 && u.Y > 0) ? u : u * -1; }
        /// <summary>
        /// Wraps an angle into [0, 2π).
        /// </summary>
        static double Wrap2Pi(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

        /// do two arcs, the first given start and signed sweep, the second likewise, share any of their ring?
        static bool AngOverlap(double l1, double s1, double l2, double s2, out double lo, out double hi)
        {
            // Both intervals come as a start plus a positive length; callers pass |sweep|. The
            // second is tried shifted by -2π, 0 and +2π, and the longest common stretch is kept.
            // For l1 = 6.0, s1 = 0.5, l2 = 0.1, s2 = 0.5, the +2π shift gives 6.383..6.5.
            lo = hi = 0; double best = 0;
            for (int k = -1; k <= 1; k++)
            {
                double a = Math.Max(l1, l2 + 2 * Math.PI * k), b = Math.Min(l1 + s1, l2 + s2 + 2 * Math.PI * k);
                if (b - a > best) { best = b - a; lo = a; hi = b; }
            }
            return best > 1e-4;
        }

        static bool Circle3(LayPt a, LayPt b, LayPt c, out LayPt o, out double r)
        {
            o = new LayPt(0, 0); r = 0;
            // d is twice the signed area of triangle abc, so d near 0 means collinear points and
            // no circle. The centre comes from the circumcentre determinant formula, and a radius
            // of 1e8 or more is also refused.
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-9) return false;
            double aa = a.Dot(a), bb = b.Dot(b), cc = c.Dot(c);
            o = new LayPt((aa * (b.Y - c.Y) + bb * (c.Y - a.Y) + cc * (a.Y - b.Y)) / d,
                (aa * (c.X - b.X) + bb * (a.X - c.X) + cc * (b.X - a.X)) / d);
            r = (a - o).Length; return r < 1e8;
        }

        /// <summary>
        /// loops[0] is taken as the outer boundary and every other loop as a hole, so a point
        /// counts only if it is inside the first loop and in none of the rest.
        /// </summary>
        static bool InBand(List<List<LayPt>> loops, LayPt p)
        {
            if (!FollowGeom.Inside(loops[0], p)) return false;
            for (int k = 1; k < loops.Count; k++) if (FollowGeom.Inside(loops[k], p)) return false;
            return true;
        }

        /// Read the width and the lines from the outline. Returns null with why if the outline is no band.
        public static BandGraph Read(IList<IList<LayPt>> loopsIn, List<List<int[]>> arcsIn, double maxWidth, out string why, out List<List<LayPt>> loops, double ripW = 0)
        {
            // Returns null with a reason in why at the first failure. loops is set to the wound
            // loops once duplicates are dropped, so TryLay can reuse them.
            why = null; loops = null;
            if (loopsIn == null || loopsIn.Count == 0) { why = "no outline"; return null; }
            // a loop given twice (the same area about the same centroid, whichever way it runs) is kept once
            var loopsU = new List<IList<LayPt>>(); var arcsU = arcsIn == null ? null : new List<List<int[]>>();
            for (int a = 0; a < loopsIn.Count; a++)
            {
                // Two loops count as one when their areas agree within 0.1 % + 1 and their
                // centroids lie under 1 apart. For an area of 1,000,000 mm², the areas may differ
                // by up to 1001.
                var b = loopsIn[a]; double ba = Math.Abs(FollowGeom.Area(b)); var bc = LayMath.Centroid(b); bool dup = false;
                foreach (var pc in loopsU)
                {
                    double pa = Math.Abs(FollowGeom.Area(pc));
                    if (Math.Abs(ba - pa) <= 0.001 * Math.Max(ba, pa) + 1.0 && (LayMath.Centroid(pc) - bc).Length < 1.0) { dup = true; break; }
                }
                // The arc ranges stay aligned with the kept loops; a loop with no entry in arcsIn
                // gets an empty list.
                if (!dup) { loopsU.Add(b); if (arcsU != null) arcsU.Add(a < arcsIn.Count ? arcsIn[a] : new List<int[]>()); }
            }
            loopsIn = loopsU; arcsIn = arcsU;
            // Wind returns the loops it keeps and their arc ranges. If the counts differ, no range
            // can be matched to its loop, so all ranges are dropped and counted.
            loops = FollowEngine.Wind(loopsIn, arcsIn, out List<List<int[]>> baked);
            if (loops.Count == 0) { why = "the outline has fewer than three distinct points"; return null; }
            int dropped = 0;
            if (baked != null)
            {
                if (baked.Count != loops.Count) { dropped = baked.Sum(a => a == null ? 0 : a.Count); baked = null; }
                else for (int L = 0; L < loops.Count; L++)
                {
                    var q = loops[L]; int n = q.Count; var keep = new List<int[]>();
                    foreach (int[] t in baked[L] ?? new List<int[]>())
                    {
                        // A range whose indices fall outside the loop is dropped and counted.
                        if (t == null || t.Length < 2 || t[0] < 0 || t[0] >= n || t[1] < 0 || t[1] >= n) { dropped++; continue; }
                        var seg = new List<LayPt>();
                        // The range [t0, t1] is walked with wraparound and takes the point after
                        // t1 as well. On a 10-point loop, [8, 1] gives q8, q9, q0, q1, q2.
                        int k0 = t[0]; for (int k = 0; k <= n; k++) { seg.Add(q[k0]); if (k0 == (t[1] + 1) % n) break; k0 = (k0 + 1) % n; }
                        // a range is kept only where its points lie on one arc
                        if (seg.Count < 3 || OneArc(seg, false, out _, out _, out _)) keep.Add(t); else dropped++;
                    }
                    baked[L] = keep;
                }
            }

            // ------------------------------------------------------------------ the lines, from the edges

            var edges = new List<OEdge>();
            var facets = new List<LayPt[]>(); var facetOwner = new List<int>();
            int degraded = 0, curves = 0;
            for (int L = 0; L < loops.Count; L++)
            {
                var q = loops[L]; int n = q.Count;
                if (n < 3) { why = "a loop of fewer than three points"; return null; }
                var bakedL = baked != null && L < baked.Count ? baked[L] : null;
                // Each kept range adds its first index and the index after its end as joints, the
                // places where an arc given with the outline begins and ends.
                var joints = new HashSet<int>();
                if (bakedL != null)
                    foreach (int[] t in bakedL)
                        if (t[0] >= 0 && t[0] < n && t[1] >= 0 && t[1] < n) { joints.Add(t[0]); joints.Add((t[1] + 1) % n); }
                foreach (var e0 in FollowEngine.Edges(q, L, bakedL))
                {
                    var p = e0.Pts; if (p == null || p.Count < 2) continue;
                    // first is the index the next edge will take. facetOwner ties each outline
                    // segment to that edge, so a width ray cast from an edge can skip its own
                    // segments.
                    int first = edges.Count;
                    if (!e0.Curved)
                    {
                        var oe = new OEdge { Loop = L, A = p[0], B = p[p.Count - 1] };
                        // Straight sides under 0.5 long are skipped, facets included.
                        oe.Len = (oe.B - oe.A).Length; if (oe.Len < 0.5) continue;
                        oe.D = (oe.B - oe.A) * (1 / oe.Len); oe.N = BandGraph.Perp(oe.D);
                        // A straight is kept whole only if all its points lie within 1.0 of its
                        // chord; otherwise it falls through to SplitCurve below.
                        if (p.All(z => Math.Abs((z - oe.A).Dot(oe.N)) <= 1.0))
                        {
                            oe.Pts = p.ToList();
                            edges.Add(oe);
                            for (int k = 0; k + 1 < p.Count; k++) { facets.Add(new[] { p[k], p[k + 1] }); facetOwner.Add(first); }
                            continue;
                        }
                        // a straight that bends is read below as the pieces it is made of
                    }
                    else
                    {
                        // a curve read as one arc unless an arc range of the outline ends inside it
                        bool joint = false; for (int k = 1; k + 1 < p.Count && !joint; k++) if (joints.Contains((e0.I0 + k) % n)) joint = true;
                        if (!joint && OneArc(p, e0.Whole, out var oc, out var oradius, out var osweep))
                        {
                            // A whole closed curve gets a sweep of exactly ±2π, so the centre-line
                            // arc read from it spans the full ring.
                            if (e0.Whole) osweep = Math.Sign(osweep) * 2 * Math.PI;
                            edges.Add(new OEdge { Loop = L, Curved = true, A = p[0], B = p[p.Count - 1], C = oc, R = oradius, Start = Math.Atan2(p[0].Y - oc.Y, p[0].X - oc.X), Sweep = osweep, Len = oradius * Math.Abs(osweep), Pts = p.ToList() });
                            for (int k = 0; k + 1 < p.Count; k++) { facets.Add(new[] { p[k], p[k + 1] }); facetOwner.Add(first); }
                            if (!e0.Whole) continue;
                            facets.Add(new[] { p[p.Count - 1], p[0] }); facetOwner.Add(first); continue;             // a whole circle closes on itself
                        }
                    }
                    // otherwise each arc and straight of it reads as its own
                    var seq = p.ToList(); if (e0.Whole) seq.Add(p[0]);
                    // A closed curve repeats its first point so that SplitCurve sees it closed,
                    // and joints inside it become forced breaks.
                    var breaksC = new HashSet<int>(); for (int k = 1; k + 1 < seq.Count; k++) if (joints.Contains((e0.I0 + k) % n)) breaksC.Add(k);
                    var parts = SplitCurve(seq, breaksC); degraded++;
                    foreach (var part in parts)
                    {
                        var pp = part.Key; if (pp.Count < 2) continue;
                        int firstP = edges.Count;
                        bool arc = false;
                        // A part flagged as arc still reads as a straight if its three fit points
                        // are collinear or give a radius of 1e6 or more.
                        if (part.Value && pp.Count >= 3 && Circle3(pp[0], pp[pp.Count / 2], pp[pp.Count - 1], out var pc, out var pr) && pr < 1e6)
                        {
                            double sw = 0; for (int k = 1; k < pp.Count; k++) sw += Ang(pp[k - 1], pp[k], pc);
                            edges.Add(new OEdge { Loop = L, Curved = true, A = pp[0], B = pp[pp.Count - 1], C = pc, R = pr, Start = Math.Atan2(pp[0].Y - pc.Y, pp[0].X - pc.X), Sweep = sw, Len = pr * Math.Abs(sw), Pts = pp }); curves++;
                            arc = true;
                        }
                        if (!arc)
                        {
                            var oe = new OEdge { Loop = L, A = pp[0], B = pp[pp.Count - 1], Pts = pp };
                            // A straight part under 0.5 long is dropped together with its facets,
                            // so no ray can hit it.
                            oe.Len = (oe.B - oe.A).Length; if (oe.Len < 0.5) continue;
                            oe.D = (oe.B - oe.A) * (1 / oe.Len); oe.N = BandGraph.Perp(oe.D);
                            edges.Add(oe);
                        }
                        for (int k = 0; k + 1 < pp.Count; k++) { facets.Add(new[] { pp[k], pp[k + 1] }); facetOwner.Add(firstP); }
                    }
                }
            }
            if (edges.Count < 3) { why = "too few sides"; return null; }

            // ------------------------------------------------------------------ the band

            var samples = new List<double[]>();
            // Casts from q along nrm and returns the nearest segment of another edge lying more
            // than 0.01 away, as [distance, owning edge index], or [∞, -1] on no hit.
            Func<LayPt, LayPt, int, double[]> ray = (q, nrm, self) =>
            {
                double best = double.PositiveInfinity; int by = -1;
                for (int i = 0; i < facets.Count; i++)
                {
                    if (facetOwner[i] == self) continue;
                    LayPt[] f = facets[i]; LayPt e = f[1] - f[0]; double den = nrm.Cross(e); if (Math.Abs(den) < 1e-12) continue;
                    LayPt w = f[0] - q; double t = w.Cross(e) / den, u = w.Cross(nrm) / den;
                    if (t > 0.01 && u >= -1e-6 && u <= 1 + 1e-6 && t < best) { best = t; by = facetOwner[i]; }
                }
                return new[] { best, by };
            };
            for (int i = 0; i < edges.Count; i++)
            {
                OEdge oe = edges[i];
                for (int k = 0; k < 9; k++)
                {
                    // Nine sample points per edge, at the odd eighteenths of its length (1/18,
                    // 3/18 … 17/18), so no sample sits on a corner.
                    double u = (k + 0.5) / 9.0;
                    LayPt pm, nrm;
                    if (!oe.Curved) { pm = oe.A + oe.D * (oe.Len * u); nrm = oe.N; }
                    else { double the = oe.Start + oe.Sweep * u; LayPt ur = new LayPt(Math.Cos(the), Math.Sin(the)); pm = oe.C + ur * oe.R; nrm = oe.Sweep > 0 ? ur * -1 : ur; }
                    double[] hit = ray(pm, nrm, i);
                    int j = (int)hit[1]; if (j < 0) continue;
                    OEdge o2 = edges[j];
                    // A sample is kept only across two straights running opposite within 3°, or
                    // two arcs sweeping opposite ways whose centres lie within half the larger
                    // radius plus 2. Each sample is [width, side length it stands for (Len/9),
                    // edge i, edge j].
                    if (!oe.Curved && !o2.Curved && oe.D.Dot(o2.D) < -Math.Cos(3 * Math.PI / 180))
                        samples.Add(new[] { hit[0], oe.Len / 9.0, i, j });
                    else if (oe.Curved && o2.Curved && (oe.C - o2.C).Length < 0.5 * Math.Max(oe.R, o2.R) + 2 && Math.Sign(oe.Sweep) != Math.Sign(o2.Sweep))
                        samples.Add(new[] { hit[0], oe.Len / 9.0, i, j });
                }
            }
            if (samples.Count == 0) { why = "no two sides face each other across a band"; return null; }
            var sorted = samples.OrderBy(s => s[0]).ToList();
            // half holds the total weight, and W is the weighted median width: the first sorted
            // distance at which the running weight reaches half the total. Samples of 300 (weight
            // 2000), 310 (500) and 900 (1000) give a total of 3500, and 300 alone passes 1750, so
            // W = 300.
            double half = sorted.Sum(s => s[1]), acc = 0, W = sorted[0][0];
            foreach (var s in sorted) { acc += s[1]; if (acc >= half / 2) { W = s[0]; break; } }
            double tol = Math.Max(5, 0.03 * W);
            // tolN is the snap distance for nodes and ends: max(3, 5 % of W), which is 15 for W =
            // 300.
            double tolN = Math.Max(3.0, 0.05 * W);
            if (W > maxWidth + 1)
                { why = "the band is " + MadeUnits.Said(W) + " wide, wider than the unit can be ripped to (" + MadeUnits.Said(maxWidth) + ")"; return null; }
            var g = new BandGraph { W = W };
            g.Notes.Add("band " + MadeUnits.Said(W) + " wide (pairs within ± " + MadeUnits.Said(tol) + ": max(5 mm, 3 %))");
            if (degraded > 0) g.Notes.Add(degraded + (degraded == 1 ? " curve" : " curves") + " of the outline read as the arcs and straights " + (degraded == 1 ? "it is" : "they are") + " made of (" + curves + " arcs; a spline within " + MadeUnits.Said(2) + ")");
            if (dropped > 0) g.Notes.Add(dropped + " arc ranges given with the outline did not lie on it: its curves read from the outline itself");
            var widths = new List<double> { W };
            // Widths are binned to 5 mm and taken heaviest first. Each bin's centre is its
            // weighted mean, and a bin is skipped with under 1000 of side, above the limit, below
            // a quarter of W, or within max(5, 3 %) of a width already kept. W stays first.
            foreach (var gp in samples.GroupBy(s => Math.Round(s[0] / 5) * 5).OrderByDescending(gr => gr.Sum(s => s[1])))
            {
                double c = gp.Sum(s => s[1] * s[0]) / gp.Sum(s => s[1]);
                if (gp.Sum(s => s[1]) < 1000) continue;                        // under a metre of one width is noise, not a leg
                // The limit is ripW when the main width fits it and maxWidth otherwise.
                if (c > (ripW > 0 && W <= ripW + 1 ? ripW : maxWidth) + 1 || c < 0.25 * W) continue;   // wider than the unit rips to, or too narrow
                if (widths.Any(v => Math.Abs(v - c) <= Math.Max(5, 0.03 * v))) continue;
                widths.Add(c);
            }
            Func<double, double> fit = d =>
            {
                // fit returns the first kept width within max(5, 3 %) of d, and NaN if none. The
                // first listed width, W, wins where two overlap.
                foreach (double wv in widths) if (Math.Abs(d - wv) <= Math.Max(5, 0.03 * wv)) return wv;
                return double.NaN;
            };
            if (widths.Count > 1) g.Notes.Add("its legs " + string.Join(" · ", widths.Select(v => MadeUnits.Said(v)).ToArray()) + " wide, each ripped to its own");

            // Distances that match no kept width but are under 2W, in 5 mm bins of at least 1000
            // of side, are only reported in Width2. TryLay appends Width2 to its low-coverage
            // reason.
            var wide = samples.Where(s => double.IsNaN(fit(s[0])) && s[0] < 2 * W).GroupBy(s => Math.Round(s[0] / 5) * 5).Where(gp => gp.Sum(s => s[1]) >= 1000);
            g.Width2 = wide.Any()
                ? "also " + string.Join(", ", wide.Select(gp => MadeUnits.Said(gp.Key) + " along " + (gp.Sum(s => s[1]) / 1000).ToString("0.0", Inv) + " m").ToArray()) + " of side"
                : null;

            // ------------------------------------------------------------------ the model: the band as little lines and little arcs

            var P2 = new List<Prim>();
            var seenV = new HashSet<long>();
            foreach (double[] s in samples)
            {
                double fitW = fit(s[0]); if (double.IsNaN(fitW)) continue;
                int iA = (int)s[2], iB = (int)s[3];
                // Each unordered pair of facing edges is modelled once, whichever of the two cast
                // the ray.
                long key = (long)Math.Min(iA, iB) * 100000 + Math.Max(iA, iB);
                if (!seenV.Add(key)) continue;
                OEdge A = edges[iA], B = edges[iB];
                if (!A.Curved)
                {
                    // the stretch of A that B faces, measured across at both its ends
                    LayPt D = A.D, N = A.N;
                    // Both straights here, since a straight side is sampled only against another
                    // straight. B's end points are projected onto A's direction and clamped to A's
                    // length, giving the stretch of A that B faces; under 1 of overlap is skipped.
                    double a0 = (B.A - A.A).Dot(D), b0 = (B.B - A.A).Dot(D);
                    double latJ = Math.Max(0, Math.Min(a0, b0)), latK = Math.Min(A.Len, Math.Max(a0, b0));
                    if (latK - latJ < 1) continue;
                    LayPt jx = A.A + D * latJ, kx = A.A + D * latK;
                    // The widths at the two ends of that stretch are found by meeting A's normal
                    // with B's line, and both must fit one kept width within max(5, 3 %). A pair
                    // whose sides taper too much is left out.
                    double wj = BandGraph.Meet(jx, N, B.A, B.B - B.A), wkv = BandGraph.Meet(kx, N, B.A, B.B - B.A);
                    if (double.IsNaN(wj) || double.IsNaN(wkv)) continue;
                    double fill = fit((wj + wkv) / 2);
                    if (double.IsNaN(fill) || Math.Abs(wj - fill) > Math.Max(5, 0.03 * fill) || Math.Abs(wkv - fill) > Math.Max(5, 0.03 * fill)) continue;
                    LayPt n1 = jx + N * (wj / 2), n2 = kx + N * (wkv / 2);
                    // the line runs through the midpoints across at both ends
                    LayPt cn = Canon(n2 - n1);
                    double t0 = cn.Dot(n1), t1 = cn.Dot(n2);
                    // The centre line runs through the two midpoints across, in Canon's direction,
                    // with Lo/Hi sorted so Lo ≤ Hi; W is the mean of the two end widths.
                    P2.Add(new Prim { Cn = cn, Off = cn.Cross(n1), Lo = Math.Min(t0, t1), Hi = Math.Max(t0, t1), W = (wj + wkv) / 2 });
                    continue;
                }
                // The arc sweeping positive is treated as the outer ring: both width formulas
                // below take its radius minus the other's.
                OEdge C = A.Sweep > 0 ? A : B, Co = A.Sweep > 0 ? B : A;
                // rings about different centres: the width measured by rays from the first ring's centre
                if ((C.C - Co.C).Length >= 2.0 + 0.002 * Math.Max(C.R, Co.R))
                {
                    if (C.Pts == null || Co.Pts == null) continue;
                    LayPt e = C.C;
                    // Both arcs are turned into angle intervals about C's centre that start at
                    // their low end, with positive length, so AngOverlap can compare them.
                    double ang0 = Wrap2Pi(C.Sweep > 0 ? C.Start : C.Start + C.Sweep), wc = Math.Abs(C.Sweep);
                    double the2 = Math.Atan2(Co.A.Y - e.Y, Co.A.X - e.X), wo = 0;
                    for (int k = 1; k < Co.Pts.Count; k++) wo += Ang(Co.Pts[k - 1], Co.Pts[k], e);
                    double anw = Wrap2Pi(wo > 0 ? the2 : the2 + wo), ww = Math.Abs(wo);
                    if (!AngOverlap(ang0, wc, anw, ww, out double ol, out double oh)) continue;
                    var wd = new List<double>();
                    // Nine rays from C's centre across the common angles meet Co's points, and
                    // each width is C.R minus the hit distance. At least three hits are needed,
                    // and every width must lie within max(5, 3 %) of their mean.
                    for (int k = 0; k <= 8; k++) { double th = ol + (oh - ol) * (k + 0.5) / 9.0; double h = RayHit(e, th, Co.Pts); if (!double.IsNaN(h)) wd.Add(C.R - h); }
                    if (wd.Count < 3) continue;
                    double wm = wd.Average();
                    if (double.IsNaN(fit(wm)) || wd.Any(v => Math.Abs(v - wm) > Math.Max(5, 0.03 * wm))) continue;
                    double R0 = C.R - wm / 2;                                     // the band's centre line, half a width in from the outer ring
                    // Tight when the inner edge's radius R0 - wm/2 is below one width. With C.R =
                    // 800 and wm = 300, R0 = 650 and the inner radius is 500, so it is not tight;
                    // with C.R = 500 the inner radius is 200, so it is tight.
                    P2.Add(new Prim { Arc = true, C = e, R = R0, Lo = ol, Hi = oh, W = wm, Tight = R0 - wm / 2 < wm - 1e-6 });
                    continue;
                }
                double rw = C.R - Co.R;                                      // the two rings about one centre
                if (double.IsNaN(fit(rw))) continue;
                double a0r = Wrap2Pi(C.Sweep > 0 ? C.Start : C.Start + C.Sweep); double wc2 = Math.Abs(C.Sweep);
                double a1r = Wrap2Pi(Co.Sweep > 0 ? Co.Start : Co.Start + Co.Sweep); double ww2 = Math.Abs(Co.Sweep);
                if (!AngOverlap(a0r, wc2, a1r, ww2, out double lo, out double hi)) continue;
                LayPt cc = (C.C + Co.C) * 0.5; double rr = (C.R + Co.R) / 2;
                // For rings about one centre, the centre line takes the mean of the two centres
                // and the mean radius, and the width is the difference of the radii.
                P2.Add(new Prim { Arc = true, C = cc, R = rr, Lo = lo, Hi = hi, W = rw, Tight = rr - rw / 2 < rw - 1e-6 });
            }
            var band = loops;
            var sLines = new List<Prim>();
            // Lines on one track are sorted along it and chained. A gap under 1 joins them; a gap
            // up to 2.2 widths joins them only if points at a quarter, half and three quarters of
            // the gap lie inside the band. For W = 300, gaps up to 660 can be bridged.
            foreach (var part in GroupLines(P2.Where(p => !p.Arc).ToList(), 2 + 0.005 * W))
            {
                var whole = part.OrderBy(p => p.Lo).ToList();
                // The group's first line is copied before its Hi is extended, so the Prim in P2 is
                // left as it was.
                var acc2 = whole[0]; acc2 = new Prim { Cn = acc2.Cn, Off = acc2.Off, Lo = acc2.Lo, Hi = acc2.Hi, W = acc2.W };
                for (int k = 1; k < whole.Count; k++)
                {
                    var nx = whole[k];
                    bool link = nx.Lo <= acc2.Hi + 1.0;                            // adjacency is meeting
                    if (!link && nx.Lo - acc2.Hi <= 2.2 * Math.Max(W, acc2.W))
                    {
                        // a short gap along the same line is bridged where it lies inside the band
                        link = true;
                        foreach (double fr in new[] { 0.25, 0.5, 0.75 }) if (!InBand(band, acc2.Pt(acc2.Hi + (nx.Lo - acc2.Hi) * fr))) { link = false; break; }
                    }
                    if (link) { acc2.Hi = Math.Max(acc2.Hi, nx.Hi); continue; }
                    sLines.Add(acc2); acc2 = new Prim { Cn = nx.Cn, Off = nx.Off, Lo = nx.Lo, Hi = nx.Hi, W = nx.W };
                }
                sLines.Add(acc2);
            }
            var sArcs = new List<Prim>();
            foreach (var b in P2.Where(p => p.Arc))
            {
                // An arc joins an earlier one with a centre within 2 + 0.2 % of R, a radius within
                // 2 and a width within max(3, 1 %) that overlaps it in angle. Otherwise it is kept
                // on its own.
                var m = sArcs.FirstOrDefault(p => (p.C - b.C).Length < 2 + 0.002 * b.R && Math.Abs(p.R - b.R) < 2 && Math.Abs(p.W - b.W) <= Math.Max(3, 0.01 * b.W));
                // b's interval is shifted by whole turns until its start lies within π of m.Lo, so
                // the union of the two intervals is taken on one branch of the angle.
                if (m != null && AngOverlap(m.Lo, m.Hi - m.Lo, b.Lo, b.Hi - b.Lo, out double ol, out double oh)) { double lo0 = m.Lo, hi0 = m.Hi, bl = b.Lo, bh = b.Hi; while (bl < lo0 - Math.PI) { bl += 2 * Math.PI; bh += 2 * Math.PI; } while (bl > lo0 + Math.PI) { bl -= 2 * Math.PI; bh -= 2 * Math.PI; }
                        m.Lo = Math.Min(lo0, bl); m.Hi = Math.Max(hi0, bh); }
                else sArcs.Add(b);
            }
            P2 = new List<Prim>(); P2.AddRange(sLines); P2.AddRange(sArcs);
            if (P2.Count == 0) { why = "no centreline found"; return null; }

            var nodes = new List<LayPt>();
            // nodeAt returns the first node within tolN of q and otherwise adds a new node. Order
            // matters: a point near two nodes joins the older one.
            Func<LayPt, int> nodeAt = q =>
            {
                for (int k = 0; k < nodes.Count; k++) if ((nodes[k] - q).Length <= tolN) return k;
                nodes.Add(q); return nodes.Count - 1;
            };
            var ends = new List<EndPt>();
            for (int i = 0; i < P2.Count; i++)
            {
                Prim p = P2[i];
                ends.Add(new EndPt { Prim = i, Which = 0, At = p.Pt(p.Lo), Out = p.Tan(p.Lo) * -1, Param = p.Lo });
                ends.Add(new EndPt { Prim = i, Which = 1, At = p.Pt(p.Hi), Out = p.Tan(p.Hi), Param = p.Hi });
            }
            // exact records (primitive, [parameter, node]) for a node that lies inside a line
            // rather than at an end; such nodes become extra cut points when the legs are built.
            var exact = new List<KeyValuePair<int, double[]>>();   // prim → (param, node) where a node lies inside a line
            // A straight's end parameter is re-projected onto its node, so the leg ends exactly
            // there; an arc keeps its Lo/Hi angle.
            Action<EndPt, LayPt> attachLine = (ep, X) => { ep.Node = nodeAt(X); Prim p = P2[ep.Prim]; if (!p.Arc) ep.Param = p.ParamOf(X); };

            foreach (EndPt te in ends)
            {
                foreach (EndPt o in ends) if (!ReferenceEquals(o, te) && o.Prim != te.Prim)
                    {
                        if (o.Node >= 0 && te.Node >= 0) continue;
                        if ((o.At - te.At).Length > tolN) continue;
                        // Two free ends of different primitives within tolN join at te's position
                        // only if their outward directions are opposite within 6°, or within 3°
                        // when both are straights. A corner between two straights is therefore
                        // left to the run-on pass.
                        if (o.Out.Dot(te.Out) > -Math.Cos(6 * Math.PI / 180)) continue;  // not one running on into the other
                        if (P2[te.Prim].Tight || P2[o.Prim].Tight) continue;             // a curve too tight to follow is handled below
                        if (!P2[te.Prim].Arc && !P2[o.Prim].Arc && o.Out.Dot(te.Out) > -Math.Cos(3 * Math.PI / 180)) continue;  // two straights must run on within three degrees
                        LayPt X = te.At;
                        if (te.Node < 0) attachLine(te, X);
                        if (o.Node < 0) attachLine(o, X);
                    }
            }
            // a curve tighter than the unit can follow: the straights either side run on to meet, or, past 100°, meet a straight laid
            // across the curve's apex
            foreach (Prim p in P2.Where(x => x.Arc && x.Tight).ToList())
            {
                int ti = P2.IndexOf(p);
                EndPt eA = ends.First(x => x.Prim == ti && x.Which == 0), eB = ends.First(x => x.Prim == ti && x.Which == 1);
                Func<EndPt, EndPt> other = te => ends.Where(x => !P2[x.Prim].Arc && x.Node < 0 && (x.At - te.At).Length <= tolN && x.Out.Dot(te.Out) < -Math.Cos(6 * Math.PI / 180))
                    .OrderBy(x => (x.At - te.At).Length).FirstOrDefault();
                // Each end of the tight arc needs a free straight end within tolN that runs on
                // from it within 6°, the nearest being taken; without both, Read fails.
                EndPt pa = other(eA), pb = other(eB);
                if (pa == null || pb == null) { why = "a tight curve that does not join two straights"; return null; }
                double sweep = p.Hi - p.Lo;
                // Marked -2, the arc's ends drop out of every pass that looks for -1 and out of
                // leg building, which needs a node >= 0.
                eA.Node = eB.Node = -2;
                // Up to 100° of sweep, the two straights are run on to meet where their lines
                // cross. For example, two straights meeting at a 90° turn end at that corner.
                if (sweep <= 100 * Math.PI / 180)
                {
                    double ts = BandGraph.Meet(pa.At, pa.Out, pb.At, pb.Out);
                    if (double.IsNaN(ts)) { why = "a tight curve between parallel straights"; return null; }
                    LayPt Xc = pa.At + pa.Out * ts; attachLine(pa, Xc); attachLine(pb, Xc);
                    continue;
                }
                // Past 100°, a straight is laid along the tangent at the arc's middle, each side
                // straight is run on to meet it, and the new line is added to P2 with both its
                // ends on those meeting nodes.
                double mid = (p.Lo + p.Hi) / 2; LayPt P3 = p.Pt(mid), T3 = p.Tan(mid);
                double ta = BandGraph.Meet(pa.At, pa.Out, P3, T3), tb = BandGraph.Meet(pb.At, pb.Out, P3, T3);
                if (double.IsNaN(ta) || double.IsNaN(tb)) { why = "a hairpin that could not be read"; return null; }
                LayPt A = pa.At + pa.Out * ta, B = pb.At + pb.Out * tb; attachLine(pa, A); attachLine(pb, B);
                LayPt cn = Canon(B - A); double x0 = cn.Dot(A), x1 = cn.Dot(B);
                var lin = new Prim { Cn = cn, Off = cn.Cross(A), Lo = Math.Min(x0, x1), Hi = Math.Max(x0, x1), W = p.W };
                P2.Add(lin); int li = P2.Count - 1;
                var e1 = new EndPt { Prim = li, Which = 0, At = lin.Pt(lin.Lo), Out = lin.Cn * -1, Param = lin.Lo };
                var e2 = new EndPt { Prim = li, Which = 1, At = lin.Pt(lin.Hi), Out = lin.Cn, Param = lin.Hi };
                attachLine(e1, e1.At); attachLine(e2, e2.At);
                ends.Add(e1); ends.Add(e2);
            }
            // a straight's end with no node yet: run on to the nearest other straight
            for (int round = 0; round < 2; round++)
            foreach (EndPt te in ends.Where(x => x.Node == -1 && !P2[x.Prim].Arc).ToList())
            {
                // An earlier end in this same round may already have attached this one as the
                // other line's end, hence the recheck.
                if (te.Node != -1) continue;
                double best = double.PositiveInfinity; int bq = -1; LayPt nr = new LayPt(0, 0); Prim QQ = null; double tqq = 0;
                for (int q = 0; q < P2.Count; q++)
                {
                    if (q == te.Prim || P2[q].Arc) continue;
                    Prim line = P2[q];
                    // where the end's own line meets the other straight's, no further than 2.5 widths on and no more than 2.5 widths
                    // past either end of the other
                    double t = BandGraph.Meet(te.At, te.Out, line.Pt(line.Lo), line.Cn);
                    // The end's outward line is met with each other straight's line. The meeting
                    // may lie from tolN behind the end up to 2.5 widths ahead, and within 2.5
                    // widths past either end of that line; for W = 300 that reaches 750.
                    if (double.IsNaN(t) || t < -tolN || t > 2.5 * W) continue;
                    LayPt m = te.At + te.Out * t;
                    double param = line.ParamOf(m);
                    if (param < line.Lo - 2.5 * W || param > line.Hi + 2.5 * W) continue;
                    // the run on must lie inside the band
                    if (t > tolN && !new[] { 0.33, 0.66, 1.0 }.All(fr => InBand(band, te.At + te.Out * (t * fr)))) continue;
                    if (Math.Abs(t) < Math.Abs(best)) { best = t; bq = q; nr = m; QQ = line; tqq = param; }
                }
                if (bq < 0) continue;
                attachLine(te, nr);
                // If the meeting lies within tolN of the other line's end, that end shares the
                // node when still free. Otherwise the node cuts the other line partway, recorded
                // in exact.
                if (tqq <= QQ.Lo + tolN || tqq >= QQ.Hi - tolN)
                {
                    var n3 = ends.FirstOrDefault(x => x.Prim == bq && x.Which == (tqq <= QQ.Lo + tolN ? 0 : 1));
                    if (n3 != null && n3.Node == -1) attachLine(n3, nr);
                }
                else exact.Add(new KeyValuePair<int, double[]>(bq, new[] { tqq, te.Node }));
            }

            // two straights crossing inside both (no end of either)
            for (int i = 0; i < P2.Count; i++)
                for (int j = i + 1; j < P2.Count; j++)
                {
                    Prim A = P2[i], B = P2[j]; if (A.Arc || B.Arc) continue;
                    double ts = BandGraph.Meet(A.Pt(A.Lo), A.Cn, B.Pt(B.Lo), B.Cn);
                    if (double.IsNaN(ts)) continue;
                    LayPt X = A.Pt(A.Lo) + A.Cn * ts;
                    double t = A.ParamOf(X), u = B.ParamOf(X);
                    // A crossing counts only if it lies more than tolN inside both lines;
                    // crossings near an end are left to the joins above.
                    if (t <= A.Lo + tolN || t >= A.Hi - tolN || u <= B.Lo + tolN || u >= B.Hi - tolN) continue;
                    int nd = nodeAt(X); exact.Add(new KeyValuePair<int, double[]>(i, new[] { t, nd })); exact.Add(new KeyValuePair<int, double[]>(j, new[] { u, nd }));
                }
            // every end still free is a node of its own
            foreach (EndPt ep in ends.Where(x => x.Node == -1))
            {
                ep.Node = nodeAt(ep.At);
                // An arc's parameter is reset to its Lo/Hi angle so that leg building uses its own
                // ends.
                if (P2[ep.Prim].Arc) ep.Param = ep.Which == 0 ? P2[ep.Prim].Lo : P2[ep.Prim].Hi;
            }

            // the legs: each line or arc cut at its nodes in order along it
            var used = new Dictionary<int, int>();
            // gid gives a node its BandNode id on first use, so only nodes that end a kept leg
            // appear in g.Nodes, numbered in the order the legs reach them.
            Func<int, int> gid = k => { if (!used.TryGetValue(k, out int id)) { id = g.Nodes.Count; used[k] = id; g.Nodes.Add(new BandNode { Id = id, At = nodes[k] }); } return id; };
            for (int k = 0; k < P2.Count; k++)
            {
                Prim p = P2[k];
                if (p.Arc && p.Tight) continue;                    // a curve too tight to follow is laid by the straights either side of it
                var evs = new List<double[]>();
                // The cut points of a primitive are its attached ends plus any interior nodes from
                // exact, sorted by parameter; each neighbouring pair with different nodes becomes
                // a leg.
                foreach (EndPt x in ends.Where(x => x.Prim == k && x.Node >= 0)) evs.Add(new[] { p.Arc ? (x.Which == 0 ? p.Lo : p.Hi) : x.Param, x.Node });
                foreach (var ex in exact.Where(t => t.Key == k)) evs.Add(ex.Value);
                evs = evs.OrderBy(t => t[0]).ToList();
                for (int i = 0; i + 1 < evs.Count; i++)
                {
                    double t0 = evs[i][0], t1 = evs[i + 1][0];
                    int na = (int)evs[i][1], nb = (int)evs[i + 1][1];
                    if (na == nb) continue;
                    // Arc legs are built from the angles and straight legs from the two node
                    // positions, so a straight leg runs exactly node to node. Legs are named L0,
                    // L1 … in the order they are made.
                    BandLeg lg = p.Arc ? BandLeg.ArcOf("L" + g.Legs.Count.ToString(Inv), p.C, p.R, t0, t1) : BandLeg.Line("L" + g.Legs.Count.ToString(Inv), nodes[na], nodes[nb]);
                    lg.W = p.W;
                    // A leg under 1 long is dropped before gid runs, so its nodes are not created
                    // for it.
                    if (lg.Len < 1) continue;
                    lg.N0 = gid(na); lg.N1 = gid(nb);
                    g.Legs.Add(lg);
                }
            }
            if (g.Legs.Count == 0) { why = "no legs"; return null; }

            // A non-null string from Classify is a reason the graph cannot be laid, and Read
            // returns it as why.
            var why2 = g.Classify(null);
            if (why2 != null) { why = why2; return null; }
            // a dead end of a straight leg is cut along the outline side it runs into, within three widths, unless that side is
            // within two degrees of running along the leg
            foreach (BandNode n in g.Nodes) if (n.Kind == BandNodeKind.End && n.Ends.Count == 1)
                {
                    // A leg end is numbered leg·2 + end, so en >> 1 is the leg and en & 1 is which
                    // end.
                    int en = n.Ends[0]; BandLeg L = g.Legs[en >> 1];
                    if (L.Arc) continue;
                    LayPt o = L.EndPt(en & 1), away = L.Out(en & 1); double h = g.WOf(en >> 1);
                    double best = double.PositiveInfinity; LayPt bn = new LayPt(0, 0);
                    foreach (LayPt[] f in facets)
                    {
                        LayPt e = f[1] - f[0]; double den = away.Cross(e); if (Math.Abs(den) < 1e-12) continue;
                        LayPt w = f[0] - o; double t = w.Cross(e) / den, u = w.Cross(away) / den;
                        // The outline segment hit first along the end's outward ray counts if it
                        // lies between 1 behind and three widths ahead. bn is that segment's
                        // direction.
                        if (t > -1.0 && t < 3 * h && u >= -1e-6 && u <= 1 + 1e-6 && t < best) { best = t; bn = BandGraph.Unit(e); }
                    }
                    // |bn·away| under sin 2° (about 0.035) means the side crosses the leg within
                    // 2° of square, and then the end is left as it is. A side parallel to the leg
                    // is never hit, since such rays are skipped above.
                    if (double.IsInfinity(best) || Math.Abs(bn.Dot(away)) < Math.Sin(2 * Math.PI / 180)) continue;
                    // The end's default cut is replaced by one along that side, and the end is
                    // listed in FaceEnds so TryLay can square it again if the cut runs too long.
                    g.Defaults[en] = g.EndCut(en, o + away * best, bn, 0, true);
                    g.FaceEnds.Add(en);
                    g.FaceMitres++;
                }
            g.Notes.Add((g.Legs.Count) + " legs · " + g.Nodes.Count + " nodes · " + g.Decisions.Count + " decisions");
            return g;
        }

        static List<List<BandLay.Prim>> GroupLines(List<Prim> ls, double tolOff)
        {
            var groups = new List<List<Prim>>();
            foreach (var p in ls)
            {
                // Lines join a group if they are parallel within a cross product of 0.002 (about
                // 0.11°) of its first member, with an offset within tolOff and a width within
                // max(3, 1 %).
                var g0 = groups.FirstOrDefault(gr => Math.Abs(gr[0].Cn.Cross(p.Cn)) < 0.002 && Math.Abs(gr[0].Off - p.Off) <= tolOff && Math.Abs(gr[0].W - p.W) <= Math.Max(3.0, 0.01 * p.W));
                if (g0 == null) groups.Add(new List<Prim> { p });
                else
                {
                    var a = g0[0];
                    // Later members are re-expressed on the first member's Cn and Off through
                    // their end points, so all Lo/Hi in a group lie on one axis.
                    LayPt p0 = p.Pt(p.Lo), p1 = p.Pt(p.Hi);
                    double v0 = a.Cn.Dot(p0), v1 = a.Cn.Dot(p1);
                    g0.Add(new Prim { Cn = a.Cn, Off = a.Off, Lo = Math.Min(v0, v1), Hi = Math.Max(v0, v1), W = p.W });
                }
            }
            return groups;
        }

        // ------------------------------------------------------------------ the pieces

        /// the point at distance s along a run, and its direction there
        static LayPt RunPt(BandGraph g, BandRun r, double s, out LayPt tan)
        {
            int i = 0;
            // The leg is the last one whose LegFrom ≤ s. Before the first LegFrom, leg 0 is used
            // with a negative offset, and past the run's end, the last leg is extended.
            for (int k = 0; k < r.Legs.Count; k++) if (s >= r.LegFrom[k] - 1e-9) i = k;
            BandLeg L = g.Legs[r.Legs[i]]; double o = s - r.LegFrom[i];
            if (!r.Back[i]) return L.At(o, out tan);
            // A leg walked backwards is measured from its far end, with its tangent reversed to
            // follow the run.
            LayPt p = L.At(L.Len - o, out tan); tan = tan * -1; return p;
        }

        static LayPt RunDir(BandGraph g, BandRun r, double s) { RunPt(g, r, s, out var tan); return tan; }

        /// A piece's outline between ca and cb along a run: half a width either side of the run, an arc sampled every step; an end given
        /// is cut along its end lines. left/right: the lengths of its two sides.
        static List<LayPt> Cell(BandGraph g, BandRun r, double ca, double cb, BandEnd? start, BandEnd? end, double step, out double left, out double right)
        {
            var gi = new List<double> { ca };
            // Breakpoints are the span's ends and each leg change strictly inside it, kept more
            // than 0.01 from either end.
            for (int i = 1; i < r.Legs.Count; i++) if (r.LegFrom[i] > ca + 0.01 && r.LegFrom[i] < cb - 0.01) gi.Add(r.LegFrom[i]);
            gi.Add(cb); gi.Sort();
            var all = new List<double>();
            for (int k = 0; k + 1 < gi.Count; k++)
            {
                all.Add(gi[k]);
                double m = (gi[k] + gi[k + 1]) / 2;
                int li = 0; for (int i = 0; i < r.Legs.Count; i++) if (m >= r.LegFrom[i] - 1e-9) li = i;
                // Arc stretches are split into ceil(length/step) equal steps; straight stretches
                // keep only their ends. For a 250 arc stretch with step 20, that is 13 steps, so
                // 12 interior points.
                if (g.Legs[r.Legs[li]].Arc && step > 0) for (int m2 = (int)Math.Ceiling((gi[k + 1] - gi[k]) / step), s2 = 1; s2 < m2; s2++) all.Add(gi[k] + (gi[k + 1] - gi[k]) * s2 / m2);
            }
            all.Add(gi[gi.Count - 1]);
            var L = new List<LayPt>(); var Rr = new List<LayPt>();
            // Both sides are offset by half the width of the run's first leg, throughout the run.
            double hw = g.WOf(r.Legs[0]) / 2;
            foreach (double s in all)
            {
                LayPt tn; LayPt pt = RunPt(g, r, s, out tn);
                LayPt nn = BandGraph.Perp(tn); L.Add(pt + nn * hw); Rr.Add(pt - nn * hw);
            }
            Action<int, BandEnd, bool> slant = (i, e, atEnd) =>
            {
                RunPt(g, r, all[i], out var rt);
                // The end lines pair with the sides differently at the two ends: the left side
                // meets LineP/LineD at the run's end and LineP2/LineD2 at its start, and the right
                // side the other way round.
                LayPt lp = atEnd ? e.LineP : e.LineP2, ld = atEnd ? e.LineD : e.LineD2, rp = atEnd ? e.LineP2 : e.LineP, rd = atEnd ? e.LineD2 : e.LineD;
                double t = BandGraph.Meet(L[i], rt, lp, ld);
                double u = BandGraph.Meet(Rr[i], rt, rp, rd);
                // An end point moves along the run's tangent to its end line only if the move is
                // under four widths (8·hw); with hw = 150, that is under 1200.
                if (!double.IsNaN(t) && Math.Abs(t) < 4 * hw * 2) L[i] = L[i] + rt * t;
                if (!double.IsNaN(u) && Math.Abs(u) < 4 * hw * 2) Rr[i] = Rr[i] + rt * u;
            };
            if (start.HasValue) slant(0, start.Value, false);
            if (end.HasValue) slant(all.Count - 1, end.Value, true);
            left = right = 0;
            for (int i = 1; i < L.Count; i++) { left += (L[i] - L[i - 1]).Length; right += (Rr[i] - Rr[i - 1]).Length; }
            var poly = new List<LayPt>(L);
            // Left side forward, end apex, right side backward, then start apex. The polygon is
            // reversed whenever FollowGeom.Area gives a negative area.
            if (end.HasValue && end.Value.HasApex) poly.Add(end.Value.Apex);
            for (int i = Rr.Count - 1; i >= 0; i--) poly.Add(Rr[i]);
            if (start.HasValue && start.Value.HasApex) poly.Add(start.Value.Apex);
            if (FollowGeom.Area(poly) < 0) poly.Reverse();
            return poly;
        }

        public static List<BandPiece> Pieces(BandGraph g, BandSpec s, BandScore sc)
        {
            var outp = new List<BandPiece>();
            // step is the joint width s.J. Arc stretches are sampled every 20 only under
            // BandCurve.C; otherwise jArc 0 leaves them as single chords, since Cell adds no arc
            // points for a step of 0.
            double step = s.J, jLin = 20, jArc = s.Curve == BandCurve.C ? 20 : 0;
            foreach (var r in sc.Runs)
                for (int k = 0; k < r.Spans.Count; k++)
                {
                    double a = r.Spans[k][0], bb = r.Spans[k][1];
                    bool first = a <= 0.01, last = bb >= r.R - 0.01;
                    // Inside the run, each polygon reaches half a joint past its span, so
                    // neighbours meet at the joint's centre, while the run's own ends are cut by
                    // End0/End1. With J = 10, spans [0, 600] and [610, 1210] give polygons 0..605
                    // and 605..1210.
                    double la = first ? 0 : a - step / 2, lb = last ? r.R : bb + step / 2;
                    var poly = Cell(g, r, la, lb, first ? r.End0 : (BandEnd?)null, last ? r.End1 : (BandEnd?)null, jArc, out _, out _);
                    // The piece belongs to the leg holding the span's midpoint.
                    int leg = r.Legs[0]; for (int i = 0; i < r.Legs.Count; i++) if ((a + bb) / 2 >= r.LegFrom[i] - 1e-9) leg = r.Legs[i];
                    // A second Cell over the exact span, without the joint margins, gives the side
                    // lengths stored as Left and Right.
                    Cell(g, r, a, bb, first ? r.End0 : (BandEnd?)null, last ? r.End1 : (BandEnd?)null, jArc, out var L0, out var R0);
                    outp.Add(new BandPiece { Poly = poly, Kind = r.Kinds[k], Run = r.Id, Leg = leg, Length = bb - a, Left = L0, Right = R0, Width = g.WOf(leg), Dir = RunDir(g, r, (a + bb) / 2), Mid = RunPt(g, r, (a + bb) / 2, out _), Flagged = r.Kinds[k] == BandPieceKind.Sliver });
                }
            if (sc.Choice != null) for (int di = 0; di < g.Decisions.Count; di++)
                {
                    var dd = g.Decisions[di];
                    if (dd.Kind != BandDecisionKind.Curve) continue;
                    var o = dd.Options[sc.Choice[di]]; if (!o.ArcPieces) continue;
                    var lg = g.Legs[dd.Leg]; int qq = BandSearch.CornerPieces(g, s, dd.Leg);
                    // A curve decision whose chosen option lays arc pieces splits its leg into qq
                    // equal pieces with qq-1 joints between them. For Len 1000, qq 4 and step 10,
                    // u = (1000 - 30)/4 = 242.5, giving pieces at 0..242.5, 252.5..495, and so on.
                    double u = (lg.Len - (qq - 1) * step) / qq;
                    // A one-leg run with Id -1 lets Cell and RunPt walk the leg on its own; these
                    // arcs are always sampled every 20.
                    var rn = new BandRun { Id = -1, R = lg.Len };
                    rn.Legs.Add(dd.Leg); rn.Back.Add(false); rn.LegFrom.Add(0);
                    for (int k = 0; k < qq; k++)
                    {
                        double a2 = k * (u + step), b2 = a2 + u;
                        double c0 = k == 0 ? 0 : a2 - step / 2, c1 = k == qq - 1 ? lg.Len : b2 + step / 2;
                        var poly = Cell(g, rn, c0, c1, null, null, jLin, out _, out _);
                        Cell(g, rn, a2, b2, null, null, jLin, out var L1, out var R1);
                        outp.Add(new BandPiece { Poly = poly, Kind = BandPieceKind.CornerPiece, Run = -1, Leg = dd.Leg, Length = u, Left = L1, Right = R1, Width = g.WOf(dd.Leg), Dir = RunDir(g, rn, (a2 + b2) / 2), Mid = RunPt(g, rn, (a2 + b2) / 2, out _) });
                    }
                }
            return outp;
        }

        static bool Convex(IList<LayPt> p)
        {
            // True when all turns larger than 1e-6 in cross product share one sign, with
            // wraparound; collinear steps are ignored.
            int n = p.Count, sgn = 0;
            for (int i = 0; i < n; i++)
            {
                double c = (p[(i + 1) % n] - p[i]).Cross(p[(i + 2) % n] - p[(i + 1) % n]);
                if (Math.Abs(c) < 1e-6) continue;
                int s = Math.Sign(c);
                if (sgn == 0) sgn = s; else if (s != sgn) return false;
            }
            return true;
        }

        static double DistToLoop(IList<LayPt> loop, LayPt p)
        {
            // The least distance from p to any segment of the closed loop, each projection clamped
            // to its segment; zero-length segments measure to their point.
            double best = double.MaxValue;
            for (int i = 0; i < loop.Count; i++)
            {
                LayPt a = loop[i], ab = loop[(i + 1) % loop.Count] - a;
                double L = ab.Dot(ab), u = L < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / L));
                best = Math.Min(best, (a + ab * u - p).Length);
            }
            return best;
        }

        static string Sig(BandGraph g, BandSpec s)
        {
            var b = new System.Text.StringBuilder();
            // The key holds every input the search sees: unit length, joint, curve mode, weights,
            // reference or geometric reading, and band width to three decimals.
            b.Append(s.P.ToString("0.###", Inv)).Append('|').Append(s.J.ToString("0.###", Inv)).Append('|').Append(s.Curve).Append('|').Append(s.Weights.Text()).Append('|').Append(g.Reference ? "ref|" : "geo|").Append(g.W.ToString("0.###", Inv)).Append('|');
            // Fixed options are sorted by ordinal key, so two dictionaries with the same entries
            // in different order give one signature.
            var fx = s.Fixed.ToList(); fx.Sort((c, d) => StringComparer.Ordinal.Compare(c.Key, d.Key));
            foreach (var kv in fx) b.Append(kv.Key).Append('=').Append(kv.Value).Append(',');
            // Legs enter by their end keys, with arc radius and width rounded to 0.1, followed by
            // decision keys and the nonzero default end adjustments. The run-on shifts in TryLay
            // change Adj, so they change the signature as well.
            foreach (BandLeg L in g.Legs) b.Append(BandGraph.Key(L.A)).Append(">").Append(BandGraph.Key(L.B)).Append(L.Arc ? "a" + L.R.ToString("0.#", Inv) : "").Append("w").Append(L.W.ToString("0.#", Inv)).Append(";");
            foreach (BandDecision d in g.Decisions) b.Append(d.Key).Append(',');
            if (g.Defaults != null) for (int i = 0; i < g.Defaults.Length; i++)
                    if (Math.Abs(g.Defaults[i].Adj) > 1e-6) b.Append('d').Append(i).Append('=').Append(g.Defaults[i].Adj.ToString("0.###", Inv)).Append(';');
            return b.ToString();
        }

        public static BandLayResult Solve(BandGraph g, BandSpec s)
        {
            string sig = Sig(g, s);
            BandSearch.Found f;
            // The lookup and the insert take the lock separately, and BandSearch.Solve runs
            // outside it.
            lock (CacheLock) Cache.TryGetValue(sig, out f);
            if (f == null)
            {
                f = BandSearch.Solve(g, s);
                lock (CacheLock) { if (Cache.Count > 64) Cache.Clear(); Cache[sig] = f; }
            }
            var res = new BandLayResult { Graph = g, Spec = s, Score = f.Best, How = f.How, Combinations = f.Combinations, Tried = f.Tried };
            // Chosen maps each decision's key to the option index the best score picked, in
            // g.Decisions order.
            for (int i = 0; i < g.Decisions.Count; i++) res.Chosen[g.Decisions[i].Key] = f.Best.Choice[i];
            res.Pieces = Pieces(g, s, f.Best);
            res.PieceArea = res.Pieces.Sum(p => Math.Abs(FollowGeom.Area(p.Poly)));
            res.CutList = CutListOf(res.Pieces, s, g.W);
            return res;
        }

        public static BandLayResult TryLay(IList<IList<LayPt>> loopsIn, List<List<int[]>> arcs, double unitL, double unitW, double joint, BandCurve curve, Dictionary<string, int> fixedOpts, out string why)
            => TryLay(loopsIn, arcs, unitL, unitW, joint, curve, fixedOpts, null, out why);

        public static BandLayResult TryLay(IList<IList<LayPt>> loopsIn, List<List<int[]>> arcs, double unitL, double unitW, double joint, BandCurve curve, Dictionary<string, int> fixedOpts, IList<IList<LayPt>> hidden, out string why)
        {
            List<List<LayPt>> loops;
            // The width limit comes from BandCourses.MaxWidth for the unit width and joint, and
            // the unit width is passed as ripW, so legs that fit one unit are judged against it.
            var g = Read(loopsIn, arcs, BandCourses.MaxWidth(unitW, Math.Max(0, joint)), out why, out loops, unitW);
            if (g == null) return null;

            // every leg wider than one unit: its own course plan, from the two sides and that unit's width
            var plans = new Dictionary<int, CoursePlan>();
            var choices = new List<BandCourseChoice>();
            double jointW = Math.Max(0, joint);
            for (int i = 0; i < g.Legs.Count; i++)
            {
                double wi = g.WOf(i);
                // Only legs more than 1 wider than the unit get a course plan.
                if (wi <= unitW + 1) continue;
                LayPt ctr = g.Legs[i].At(g.Legs[i].Len / 2, out LayPt tn); LayPt nn = BandGraph.Perp(tn);
                // The plan's key comes from the leg's midpoint, and a fixed option under that key
                // is used only if it lies in 0..2 and so casts to a CourseCut.
                string key = "c:" + BandGraph.Key(ctr);
                int o; CourseCut? fix = null; if (fixedOpts != null && fixedOpts.TryGetValue(key, out o) && o >= 0 && o <= 2) fix = (CourseCut)o;
                var plan = BandCourses.Plan(wi, unitW, jointW, fix, out CourseCut defOpt);
                // which side is which is read from the outline
                string oww; int sign = BandCourses.ThisSide(g, i, loops, hidden, out oww);
                // ThisSide gives the sign of the leg's side named oww; an OtherEdge cut flips it
                // so the cut course lands on the other side.
                BandCourses.Side(plan, plan.Cut == CourseCut.OtherEdge ? -sign : sign);
                plans[i] = plan;
                // At and AtOther mark points half a width either side of the leg's middle, At
                // being on the sign's side.
                if (!plan.Exact)   // an exact course plan has nothing to choose
                    choices.Add(new BandCourseChoice { Key = key, Leg = i, At = ctr + nn * (sign * wi / 2), AtOther = ctr - nn * (sign * wi / 2), Option = (int)plan.Cut, Default = (int)defOpt, Fixed = fix.HasValue, ThisSide = oww, Plan = plan });
            }
            // a band laid in courses must run at least three of its widest widths along its legs; shorter is a field, not a band
            if (plans.Count > 0)
            {
                double widest = plans.Values.Max(p => p.W);
                double flow = g.Legs.Sum(l => l.Len);
                // Where courses are planned, the legs' total length must be at least three times
                // the widest planned width. A 1200 wide plan needs 3.6 m of legs.
                if (flow < 3 * widest)
                { why = string.Format(Inv, "{0:0} mm wide but only {1:0.0} m along its legs: a field, not a band laid in courses", widest, flow / 1000); return null; }
            }

            var s = new BandSpec { P = unitL, J = Math.Max(0, joint), Curve = curve };
            if (fixedOpts != null) foreach (var kvf in fixedOpts) s.Fixed[kvf.Key] = kvf.Value;
            // a dead end cut along its face goes back to square where the cut runs over a third of the unit's length
            foreach (int en in g.FaceEnds.ToList())
                if (g.Defaults[en].H > s.P / 3 - 1e-6) { g.SquareAgain(en); g.FaceEnds.Remove(en); g.FaceMitres--; }
            if (g.FaceMitres > 0) g.Notes.Add(g.FaceMitres + (g.FaceMitres == 1 ? " dead end" : " dead ends") + " cut at an angle to its face");
            double areaW = BandFill.Area(loops);

            var res = Solve(g, s);
            if (plans.Count > 0) res.Pieces = BandCourses.Split(g, plans, res.Pieces, unitL);
            // pieces past the outline are cut back to it before the bare area is measured
            BandFill.ClipToArea(loops, res.Pieces);
            var bare0 = BandFill.Bare(loops, res.Pieces);
            double bareArea = bare0.Sum(b => b.Value);
            // bareBefore keeps the bare parts of 1 mm² or more from the first lay, largest first,
            // for the result.
            var bareBefore = bare0.Select(b => b.Value).Where(v => v >= 1).OrderByDescending(v => v).ToList();
            // free ends that stop short of the area beyond them run on into it, and the band is laid again
            var globalDes = BandFill.RunOn(g, bare0);
            if (globalDes.Count > 0)
            {
                foreach (var kv in globalDes)
                {
                    BandEnd e = g.Defaults[kv.Key]; LayPt d = g.Legs[kv.Key >> 1].Out(kv.Key & 1);
                    e.Adj += kv.Value; e.RefAdj += kv.Value; e.LineP += d * kv.Value; e.LineP2 += d * kv.Value; if (e.HasApex) e.Apex += d * kv.Value;
                    g.Defaults[kv.Key] = e;
                }
                res = Solve(g, s);
                if (plans.Count > 0) res.Pieces = BandCourses.Split(g, plans, res.Pieces, unitL);
                BandFill.ClipToArea(loops, res.Pieces);
                bare0 = BandFill.Bare(loops, res.Pieces);
                res.Notes.Add(globalDes.Count + (globalDes.Count == 1 ? " free end runs" : " free ends run") + " on into the area beyond it, its pieces cut to the width there");
            }
            bareArea = bare0.Sum(b => b.Value);
            // More than 15 % of the area left bare fails; the reason reports the share covered.
            // With 100,000 bare of 1,000,000, that is 90.0 %, which passes.
            if (bareArea > 0.15 * areaW) { why = string.Format(Inv, "the legs found cover only {0:0.0} % of the area: not a band this way lays", 100.0 * (1 - bareArea / Math.Max(1, areaW))) + (g.Width2 != null ? " (" + g.Width2 + ")" : ""); return null; }
            // Absorb returns the bare parts it leaves, and those are what BandFill.Lay fills with
            // cut-to-fit pieces; filler is split into courses like the rest.
            bare0 = BandFill.Absorb(res.Pieces, bare0, s.P, unitW, Math.Max(1, s.J / 2));  // thin bare parts along the pieces are taken into them
            var filler = BandFill.Lay(g, s, loops, bare0, unitW);
            if (plans.Count > 0) filler = BandCourses.Split(g, plans, filler, unitL);
            res.Pieces.AddRange(filler);
            // Merge reports how many small pieces it joined to a neighbour and how many it had to
            // keep; kept later counts as slivers in the score.
            int merged, kept; BandFill.Merge(res.Pieces, s.P, unitW, out merged, out kept);
            int tails = BandNeedle.Tails(res.Pieces, s.P, unitW, out int needles);
            if (needles > 0) res.Notes.Add(needles + (needles == 1 ? " needle" : " needles") + " (a piece under a third of its width along its middle) taken into the piece beside, still one unit");
            if (tails > 0) res.Notes.Add(tails + (tails == 1 ? " piece ends" : " pieces end") + " a narrowing tail (where the outline closes to a point): cut to fit, flagged under a third");
            if (filler.Count > 0) res.Notes.Add(filler.Count + " cut-to-fit pieces fill what the legs leave (a notch, a jog)");
            if (merged > 0) res.Notes.Add(merged + " pieces under a third merged into the neighbour they meet (still one unit)");
            if (kept > 0) res.Notes.Add(kept + " pieces under a third no neighbour could take: flagged in the cutting list");

            BandFill.ClipToArea(loops, res.Pieces);
            // small bare parts left are taken into the pieces beside them and cut back to the outline again
            var tiny = BandFill.Bare(loops, res.Pieces).Where(b => b.Value < 5000).ToList();
            if (tiny.Count > 0) { BandFill.Absorb(res.Pieces, tiny, s.P, unitW, Math.Max(1, s.J / 2)); BandFill.ClipToArea(loops, res.Pieces); }
            var bare = BandFill.Bare(loops, res.Pieces);
            res.Bare = bare.Select(b => b.Value).Where(v => v >= 1).OrderByDescending(v => v).ToList();
            res.BareBefore = bareBefore;
            res.BandArea = areaW;
            res.PieceArea = res.Pieces.Sum(pc => Math.Abs(FollowGeom.Area(pc.Poly)));
            res.Notes.AddRange(g.Notes);
            // A bare part of 5000 mm² or more left at the end fails the lay.
            if (res.Bare.Count > 0 && res.Bare[0] >= 5000)
            { why = string.Format(Inv, "a part of {0:0} mm² would be left bare: not a band this way lays", res.Bare[0]); return null; }
            double bandArea = areaW - res.Bare.Sum();
            // The pieces may exceed the covered area by 0.5 % + 1000 before counting as overlap.
            // For 2,000,000 covered, up to 2,011,000 passes.
            if (res.PieceArea > bandArea * 1.005 + 1000)
            { why = string.Format(Inv, "pieces would overlap ({0:0} mm² laid twice): not a band this way lays", res.PieceArea - bandArea); return null; }
            // A piece counts as outside when more than max(1000, 5 % of its area) lies beyond the
            // loops.
            int outs = res.Pieces.Count(pc => BandFill.Outside(loops, pc) > Math.Max(1000, 0.05 * Math.Abs(FollowGeom.Area(pc.Poly))));
            if (outs > 0) { why = outs + " pieces would fall outside the area: not a band this way lays"; return null; }

            // the fill and the merges counted into the score's own cost
            var sc0 = res.Score.Copy();
            sc0.Runs = res.Score.Runs;
            sc0.Square += res.Pieces.Count(pc => pc.Kind == BandPieceKind.CutToFit);
            sc0.Slivers += kept + tails;
            sc0.Pieces = res.Pieces.Count;
            var ww = s.Weights; sc0.Cost = sc0.Square * ww.SquareCut + sc0.Mitres * ww.MitreCut + sc0.Tapered * ww.Tapered + sc0.Corner * ww.CornerPiece + sc0.Slivers * ww.Sliver;
            res.Score = sc0;

            res.CutList = CutListOf(res.Pieces, s, g.W);
            res.Notes.Add(string.Format(Inv, "every leg laid along its own direction: {0} runs · {1} · {2}", res.Score.Runs.Count, res.Score.Words(), res.How));
            {
                // units needed: the pieces of each width, as many strips of that width as one unit gives, rounded up
                int perUnit = Math.Max(1, (int)Math.Floor(unitW / Math.Max(1, g.W) + 1e-6));
                res.Strips = perUnit;
                // Units are counted per rounded width as ceil(pieces / strips per unit). Ten 200
                // wide pieces at 600 need 4 units, and five 300 wide pieces need 3.
                res.Units = res.Pieces.GroupBy(pc => Math.Round(pc.Width))
                    .Sum(gp => (int)Math.Ceiling(gp.Count() / (double)Math.Max(1, (int)Math.Floor(unitW / Math.Max(1, gp.Key) + 1e-6))));
                if (perUnit > 1) res.Notes.Add(string.Format(Inv, "{0} pieces from {1} units of {2:0} × {3:0}, each ripped into strips the width of its leg", res.Pieces.Count, res.Units, unitL, unitW));
            }
            // the course plan of every leg laid in courses, and on which side its cut course lies
            res.Courses = plans; res.CourseChoices = choices;
            foreach (var kv in plans.OrderBy(k => k.Key))
            {
                var ch = choices.FirstOrDefault(c => c.Leg == kv.Key);
                // The side's wording depends on the cut edge and on whether ThisSide is "kerb":
                // ThisEdge gives kerb or outer, the other edge open or inner. Leg numbers in the
                // note start at 1.
                string side = ch == null ? "" : (kv.Value.Cut == CourseCut.ThisEdge ? (ch.ThisSide == "kerb" ? "kerb" : "outer") : ch.ThisSide == "kerb" ? "open" : "inner");
                string how = kv.Value.Exact ? kv.Value.Widths.Count + " whole courses" : kv.Value.Cut == CourseCut.Equal ? "both edges equal" : "cut course on the " + side + " side";
                res.Notes.Add("Leg " + (kv.Key + 1).ToString(Inv) + " · " + how + " · " + kv.Value.Words);
            }
            // a leg width close to whole courses is reported
            foreach (double lw in g.Legs.Select((l, k) => Math.Round(g.WOf(k), 1)).Distinct())
                if (BandCourses.NearFit(lw, unitW, jointW) is BandNearFit nr) { res.NearFits.Add(nr); res.Notes.Add(nr.Text); }
            return res;
        }

        static string N(double v) { return v.ToString("0", Inv); }

        /// the cutting list: one line per kind and size, with the course width where a piece is cut in a course, the most frequent first
        public static List<KeyValuePair<string, int>> CutListOf(List<BandPiece> pieces, BandSpec s, double w)
        {
            // order keeps labels in first-seen order, and count tallies them. The final
            // OrderByDescending is stable, so equal counts stay in first-seen order.
            var order = new List<string>(); var count = new Dictionary<string, int>();
            Action<string> put = k =>
            {
                if (count.TryGetValue(k, out int n)) count[k] = n + 1; else { count[k] = 1; order.Add(k); }
            };
            foreach (var pc in pieces)
            {
                string cw = pc.Course >= 0 && pc.CourseW > 0 && pc.Kind != BandPieceKind.Whole ? " · " + MadeUnits.Plain(BorderCutList.R5(pc.CourseW)) + " course" : "";
                // For each piece, put is wrapped to append the course suffix, if any, and restored
                // after the switch, so the suffix never leaks into the next piece.
                var c0 = put; put = k => c0(k + cw);
                // a and b are the shorter and longer side, rounded with R5. A square cut lists its
                // edges only when they differ by more than 5.
                double a = BorderCutList.R5(Math.Min(pc.Left, pc.Right)), b = BorderCutList.R5(Math.Max(pc.Left, pc.Right)), L = BorderCutList.R5(pc.Length);
                switch (pc.Kind)
                {
                    case BandPieceKind.Whole: put("Whole · " + MadeUnits.Plain(s.P) + " × " + MadeUnits.Plain(BorderCutList.R5(pc.Width > 0 ? pc.Width : w))); break;
                    case BandPieceKind.SquareCut: put("Square Cut · " + MadeUnits.Said(L) + (b - a > 5 ? " (edges " + MadeUnits.Plain(b) + " / " + MadeUnits.Plain(a) + ")" : "")); break;
                    case BandPieceKind.MitreCut: put("Mitre Cut · " + MadeUnits.Plain(b) + " / " + MadeUnits.Said(a)); break;
                    case BandPieceKind.Tapered: put("Tapered (curve) · " + MadeUnits.Plain(b) + " / " + MadeUnits.Said(a)); break;
                    case BandPieceKind.CornerPiece: put("Corner Piece (curve) · " + MadeUnits.Plain(b) + " / " + MadeUnits.Said(a)); break;
                    case BandPieceKind.CutToFit: put("Cut to Fit · " + MadeUnits.Plain(L) + " × " + MadeUnits.Said(BorderCutList.R5(pc.Across > 0 ? pc.Across : pc.Width)) + " (to the outline)"); break;
                    default:
                        if (pc.Tail) put("Under a Third · Tail's End, Cut to Fit · " + MadeUnits.Plain(L) + " × " + MadeUnits.Said(BorderCutList.R5(pc.Across > 0 ? pc.Across : pc.Width)) + " (flagged)");
                        else put("Under a Third" + (pc.Flagged ? " (flagged: no neighbour can take it)" : "") + " · " + MadeUnits.Said(L)); break;
                }
                put = c0;
            }
            return order.Select(k => new KeyValuePair<string, int>(k, count[k])).OrderByDescending(kv => kv.Value).ToList();
        }
    }
}
