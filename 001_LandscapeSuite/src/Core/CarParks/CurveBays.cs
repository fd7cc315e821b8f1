/*
 * Places parking bays along a polyline and measures the stripe lines that hatch car park areas.
 * CurveBays walks a base line by arc length through the nested Line helper, which stores
 * cumulative lengths and vertex normals and returns a point and normal at any distance. Each slot
 * grows until its narrower edge reaches the profile's bay width: a coarse step finds a bracket,
 * then bisection narrows it. Lay fills a whole run and splits it into bays, islands and skips,
 * while Facing tries one slot at a time and lets the caller accept or reject each one. CarParkZone
 * hatches polygons with parallel stripes, sums their length and counts connected groups of quads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Plain value with a type tag, a width and optional nested parts; the constructor leaves Parts
    /// null unless one is given.
    /// </summary>
    public struct RowItem
    {
        public string T;
        public double W;
        public List<RowItem> Parts;
        public RowItem(string t, double w, List<RowItem> parts = null) { T = t; W = w; Parts = parts; }
    }

    public static class CarParkZone
    {
        /// <summary>
        /// Hatches polygon q with parallel lines spaced every apart, at deg degrees from q's first
        /// edge. Each line is a level h of the unit normal n, and h is a multiple of every.
        /// Example: every=500 with projections from -730 to 1200 gives h = -500, 0, 500 and 1000.
        /// Each line is cut against every edge, and the extreme crossings become one segment.
        /// Returns nothing for fewer than three points, for every ≤ 1 or for a first edge shorter
        /// than 1.
        /// </summary>
        public static List<LayPt[]> Stripes(IList<LayPt> q, double every, double deg)
        {
            var R = new List<LayPt[]>();
            if (q == null || q.Count < 3 || every <= 1) return R;
            LayPt d = q[1] - q[0];
            double len = d.Length;
            if (len < 1) return R;
            LayPt tt = d * (1 / len);
            double th = deg * Math.PI / 180;
            LayPt t = new LayPt(tt.X * Math.Cos(th) - tt.Y * Math.Sin(th),
                                tt.X * Math.Sin(th) + tt.Y * Math.Cos(th));
            LayPt n = new LayPt(-t.Y, t.X);
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (LayPt p in q) { double h = p.Dot(n); lo = Math.Min(lo, h); hi = Math.Max(hi, h); }
            for (double h = Math.Ceiling(lo / every) * every; h <= hi; h += every)
            {
                double lo2 = double.MaxValue, hi2 = double.MinValue;
                LayPt o = n * h;
                int m = q.Count;
                for (int i = 0; i < m; i++)
                {
                    LayPt a = q[i], b = q[(i + 1) % m];
                    double ha = a.Dot(n) - h, hb = b.Dot(n) - h;
                    // Skips edges that lie wholly on one side of the line. An endpoint within 1e-9
                    // of the line still counts as a crossing.
                    if ((ha > 0) == (hb > 0) && Math.Abs(ha) > 1e-9 && Math.Abs(hb) > 1e-9) continue;
                    // An edge with equal heights at both ends runs parallel to the line, so the
                    // crossing formula below would divide by about zero.
                    if (Math.Abs(hb - ha) < 1e-12) continue;
                    // Finds where the edge crosses the line and stores its position along t
                    // measured from o = n*h. Because t and n are orthonormal, o + t*u gives the
                    // crossing point back.
                    double u = (a + (b - a) * (ha / (ha - hb)) - o).Dot(t);
                    lo2 = Math.Min(lo2, u); hi2 = Math.Max(hi2, u);
                }
                // Drops lines that cut the polygon over 10 or less, such as those grazing a
                // vertex.
                if (hi2 - lo2 > 10) R.Add(new[] { o + t * lo2, o + t * hi2 });
            }
            return R;
        }

        /// <summary>
        /// Sums the Euclidean length of every stripe over all quads. A null collection gives 0.
        /// </summary>
        public static double Length(IEnumerable<IList<LayPt>> quads, double every, double deg)
        {
            double mm = 0;
            if (quads == null) return 0;
            foreach (var q in quads)
                foreach (var s in Stripes(q, every, deg))
                    mm += CarParkGeom.Dist(s[0], s[1]);
            return mm;
        }

        /// <summary>
        /// Returns stripe length only when mark is null or "Stripes", and 0 for any other mark. A
        /// spacing of 1 or less is replaced by 500.
        /// </summary>
        public static double StripesOf(IEnumerable<IList<LayPt>> quads, string mark, double every, double deg)
        {
            if ((mark ?? "Stripes") != "Stripes") return 0;
            return Length(quads, every > 1 ? every : 500, deg);
        }

        /// <summary>
        /// Swaps an old stripe length for a new one inside a line total and clamps it at zero;
        /// negative stripe inputs count as zero. Example: 1000 - 300 + 450 = 1150.
        /// </summary>
        public static double Restripe(double lineMm, double wasStripesMm, double nowStripesMm)
        {
            return Math.Max(0, lineMm - Math.Max(0, wasStripesMm) + Math.Max(0, nowStripesMm));
        }

        /// <summary>
        /// Counts the groups of acc quads that touch or share a front line. Zone quads can join acc
        /// quads into one group, but groups made only of zones are not counted. Inputs with fewer
        /// than four points are ignored, and every pair is tested.
        /// </summary>
        public static int Rows(IList<IList<LayPt>> acc, IList<IList<LayPt>> zones = null)
        {
            var quads = new List<IList<LayPt>>();
            if (acc != null) foreach (var q in acc) if (q != null && q.Count >= 4) quads.Add(q);
            int accN = quads.Count;
            if (zones != null) foreach (var q in zones) if (q != null && q.Count >= 4) quads.Add(q);
            int n = quads.Count;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            Func<int, int> find = null;
            // Union-find root lookup that also points each visited node straight at its root.
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                    if (Touch(quads[a], quads[b]) || OneFront(quads[a], quads[b]))
                        parent[find(a)] = find(b);
            var roots = new HashSet<int>();
            for (int i = 0; i < accN; i++) roots.Add(find(i));
            return roots.Count;
        }

        /// <summary>
        /// True when any vertex of a lies within 50 of any vertex of b.
        /// </summary>
        static bool Touch(IList<LayPt> a, IList<LayPt> b)
        {
            foreach (LayPt p in a) foreach (LayPt q in b) if (CarParkGeom.Dist(p, q) < 50) return true;
            return false;
        }

        /// <summary>
        /// True when the first edges point the same way within 1 degree and b's first vertex lies
        /// less than 100 off the line through a's first edge. Opposite directions fail the dot
        /// test.
        /// </summary>
        static bool OneFront(IList<LayPt> a, IList<LayPt> b)
        {
            LayPt da = a[1] - a[0], db = b[1] - b[0];
            double la = da.Length, lb = db.Length;
            if (la < 1 || lb < 1) return false;
            da = da * (1 / la); db = db * (1 / lb);
            if (da.Dot(db) < Math.Cos(1 * Math.PI / 180)) return false;
            return Math.Abs(da.Cross(b[0] - a[0])) < 100;
        }

        /// <summary>
        /// Moves p into a frame with its origin at origin and rotated by rot radians. Example: rot
        /// = 90 degrees and p - origin = (0,1) gives (1,0).
        /// </summary>
        public static LayPt Local(LayPt origin, double rot, LayPt p)
        {
            double c = Math.Cos(rot), s = Math.Sin(rot);
            double dx = p.X - origin.X, dy = p.Y - origin.Y;
            return new LayPt(dx * c + dy * s, -dx * s + dy * c);
        }
    }

    public static class CurveBays
    {
        /// <summary>
        /// Fills the base line from start to end with consecutive slots depth deep on the given
        /// side. W returns the narrower and the wider of the base chord and the offset chord. A
        /// slot whose wider chord exceeds BayWMax becomes a skip. Each run of slots between skips
        /// is then marked as islands and bays using RowBuilder.EveryN. With follow set, non-bay
        /// slots also get a bent outline.
        /// </summary>
        public static List<CarParkSlot> Lay(IList<LayPt> basePts, double depth, int side, CarParkProfile p, int every, bool follow = false)
        {
            var R = new List<CarParkSlot>();
            if (basePts == null || basePts.Count < 2) return R;
            var L = new Line(basePts, side);
            double bw = p.BayW, wmax = p.BayWMax;
            double s = 0;
            var placed = new List<double[]>();
            Func<double, double, double[]> W = (a, b) =>
            {
                LayPt pa, na, pb, nb;
                L.At(a, out pa, out na); L.At(b, out pb, out nb);
                double wN = CarParkGeom.Dist(pa, pb), wW = CarParkGeom.Dist(pa + na * depth, pb + nb * depth);
                return new[] { Math.Min(wN, wW), Math.Max(wN, wW) };
            };
            while (s < L.Total)
            {
                const double G = 50;
                double g = s + G;
                while (g <= L.Total && W(s, g)[0] < bw) g += G;
                if (g > L.Total)
                {
                    // The rest of the line is too short for a full bay, so the row ends here.
                    if (W(s, L.Total)[0] < bw - 1e-6) break;
                    g = L.Total;
                }
                double lo = Math.Max(s, g - G), hi = g;
                for (int k = 0; k < 30 && hi - lo > .01; k++)
                {
                    double m = (lo + hi) / 2;
                    if (W(s, m)[0] >= bw) hi = m; else lo = m;
                }
                g = hi;
                var w8 = W(s, g);
                LayPt p1, n1, p8, n8;
                L.At(s, out p1, out n1); L.At(g, out p8, out n8);
                // Corners run from the offset edge to the base edge. Facing builds its corners in
                // the opposite order.
                var Q = new List<LayPt> { p1 + n1 * depth, p8 + n8 * depth, p8, p1 };
                string kind = w8[1] > wmax + 1e-6 ? "skip" : "bay";
                var sl = new CarParkSlot { T = kind, Q = Q, Narrow = w8[0], Wide = w8[1] };
                R.Add(sl);
                // Stores the arc range at the same index as the slot in R, so Follow can look it
                // up later.
                placed.Add(new[] { s, g });
                s = g;
            }
            int i = 0;
            while (i < R.Count)
            {
                if (R[i].T == "skip") { i++; continue; }
                int j = i;
                while (j < R.Count && R[j].T != "skip") j++;
                // Runs restart after each skip; slots where the pattern is true become islands.
                bool[] pat = RowBuilder.EveryN(j - i, every);
                for (int k = i; k < j; k++) R[k].T = pat[k - i] ? "island" : "bay";
                i = j;
            }
            if (follow)
                for (int k = 0; k < R.Count; k++)
                    if (R[k].T != "bay")
                        R[k].Bent = Follow(L, placed[k][0], placed[k][1], depth);
            return R;
        }

        static List<LayPt> Follow(Line L, double si, double sj, double depth)
        {
            return FollowPts(L, si, sj, depth);
        }

        /// <summary>
        /// Line ends count as turning. An inside vertex turns only for an angle above 0.0001 rad
        /// and below 12 degrees, so straight and sharp vertices both fail.
        /// </summary>
        static bool Turns(Line L, int i)
        {
            if (i <= 0 || i >= L.P.Count - 1) return true;
            LayPt u = L.P[i] - L.P[i - 1], v = L.P[i + 1] - L.P[i];
            double a = Math.Abs(Math.Atan2(u.Cross(v), u.Dot(v)));
            return a > 0.0001 && a < 12 * Math.PI / 180;
        }

        /// <summary>
        /// Builds an outline that follows the curve from arc si to sj. It keeps the inner vertices
        /// more than 1 away from both ends whose own turn and both neighbours' turns are gentle.
        /// The offset edge runs through those vertices, then the base runs back in reverse. Returns
        /// null for fewer than two such vertices, or when the end normals differ by less than 0.25
        /// degrees and the plain quad already fits.
        /// </summary>
        static List<LayPt> FollowPts(Line L, double si, double sj, double depth)
        {
            var mid = new List<int>();
            for (int k = 1; k + 1 < L.P.Count; k++)

                if (L.S[k] <= si + 1 || L.S[k] >= sj - 1) continue;
                else if (!Turns(L, k)) continue;
                else if (!Turns(L, k - 1)) continue;
                else if (!Turns(L, k + 1)) continue;
                else mid.Add(k);
            LayPt pa, na, pb, nb;
            L.At(si, out pa, out na); L.At(sj, out pb, out nb);
            if (mid.Count < 2 || na.Dot(nb) > Math.Cos(0.25 * Math.PI / 180)) return null;
            var Q = new List<LayPt> { pa + na * depth };
            foreach (int k in mid) Q.Add(L.P[k] + L.N[k] * depth);
            Q.Add(pb + nb * depth);
            Q.Add(pb);
            for (int k = mid.Count - 1; k >= 0; k--) Q.Add(L.P[mid[k]]);
            Q.Add(pa);
            return Q;
        }

        /// <summary>
        /// Places slots one at a time from the start of the line. Each one is offered to take, and
        /// only accepted slots are kept. A blocked mid-bay probe moves s on by 2.5*step. An
        /// oversized, kinked or over-turned slot, or one take rejects, moves s on by step. An
        /// accepted slot moves s to its far end. The Line here uses 15-degree sharp corners, so
        /// normals do not blend across tight bends.
        /// </summary>
        public static List<CarParkSlot> Facing(IList<LayPt> line, double depth, int side, CarParkProfile p, double step, Func<CarParkSlot, bool> take, Func<LayPt, bool> clear = null)
        {
            var R = new List<CarParkSlot>();
            if (line == null || line.Count < 2) return R;
            var L = new Line(line, side, 15);
            double bw = p.BayW, wmax = p.BayWMax;
            double s = 0;
            Func<double, double, double[]> W = (a, b) =>
            {
                LayPt pa, na, pb, nb;
                L.At(a, out pa, out na); L.At(b, out pb, out nb);
                double wN = CarParkGeom.Dist(pa, pb), wW = CarParkGeom.Dist(pa + na * depth, pb + nb * depth);
                return new[] { Math.Min(wW, wN), Math.Max(wW, wN) };
            };
            while (s + bw * 0.5 < L.Total)
            {
                if (clear != null)
                {
                    LayPt cp, cn;
                    L.At(s + bw / 2, out cp, out cn);
                    // Tests three points at the bay's middle, at 10%, 50% and 90% of its depth.
                    if (!clear(cp + cn * (depth * 0.5)) || !clear(cp + cn * (depth * 0.9)) || !clear(cp + cn * (depth * 0.1)))
                    { s += 2.5 * step; continue; }
                }
                const double G = 100;
                double g = s + bw * 0.5;
                while (g <= L.Total && W(s, g)[0] < bw) g += G;
                // Unlike Lay, a leftover too short for a bay ends the run and makes no partial
                // slot.
                if (g > L.Total) break;
                double lo = Math.Max(s, g - G), hi = g;
                for (int k = 0; k < 24 && hi - lo > .05; k++)
                {
                    double m = (lo + hi) / 2;
                    if (W(s, m)[0] >= bw) hi = m; else lo = m;
                }
                g = hi;
                var w8 = W(s, g);
                if (w8[1] > wmax + 1e-6) { s += step; continue; }
                LayPt p1, n1, p8, n8;
                L.At(s, out p1, out n1); L.At(g, out p8, out n8);
                bool kink = false;
                for (int i = 1; i + 1 < L.P.Count; i++)
                {
                    if (L.S[i] <= s + 1 || L.S[i] >= g - 1) continue;
                    LayPt u = L.P[i] - L.P[i - 1], v = L.P[i + 1] - L.P[i];
                    // Any inner vertex in the span turning more than 15 degrees marks the slot as
                    // kinked.
                    if (Math.Abs(Math.Atan2(u.Cross(v), u.Dot(v))) > 15 * Math.PI / 180) kink = true;
                }
                // Also rejects slots whose end normals differ by more than 30 degrees.
                if (kink || n1.Dot(n8) < Math.Cos(30 * Math.PI / 180)) { s += step; continue; }
                var sl = new CarParkSlot { T = "bay", Q = new List<LayPt> { p1, p8, p8 + n8 * depth, p1 + n1 * depth }, Narrow = w8[0], Wide = w8[1] };
                if (take(sl)) { R.Add(sl); s = g; } else s += step;
            }
            return R;
        }

        /// <summary>
        /// Scales the narrow width by BayWMax over the wide width. Example: 2400 * 2700 / 3000 =
        /// 2160. A null slot or a Wide of zero or less gives 0, which avoids dividing by zero.
        /// </summary>
        public static double InsideWidth(CarParkSlot s, CarParkProfile p)
        {
            if (s == null || s.Wide <= 0) return 0;
            return s.Narrow * p.BayWMax / s.Wide;
        }

        /// <summary>
        /// Polyline with cumulative arc lengths S, Total length and unit vertex normals N. The sign
        /// of side picks which side the normals face. Callers pass at least two points.
        /// </summary>
        class Line
        {
            public List<LayPt> P, N;
            public double[] S;
            public double Total;
            LayPt[] N0, N1;
            /// <summary>
            /// Gives each segment its own start and end normals. At line ends and at corners
            /// sharper than sharpDeg it uses the segment's own normal instead of the averaged
            /// vertex normal. A sharpDeg of zero or less leaves N0 and N1 null, so At falls back to
            /// N.
            /// </summary>
            public Line(IList<LayPt> pts, int side, double sharpDeg) : this(pts, side)
            {
                int n = P.Count;
                if (n < 2 || sharpDeg <= 0) return;
                N0 = new LayPt[n - 1]; N1 = new LayPt[n - 1];
                for (int i = 0; i + 1 < n; i++)
                {
                    LayPt d = P[i + 1] - P[i]; double l = d.Length; if (l < 1e-9) l = 1;
                    LayPt seg = new LayPt(-d.Y / l * side, d.X / l * side);
                    N0[i] = Sharp(i, sharpDeg) ? seg : N[i];
                    N1[i] = Sharp(i + 1, sharpDeg) ? seg : N[i + 1];
                }
            }
            bool Sharp(int v, double deg)
            {
                if (v <= 0 || v >= P.Count - 1) return true;
                LayPt a = P[v] - P[v - 1], b = P[v + 1] - P[v];
                return Math.Abs(Math.Atan2(a.Cross(b), a.Dot(b))) > deg * Math.PI / 180;
            }
            public Line(IList<LayPt> pts, int side)
            {
                P = new List<LayPt>(pts);
                int n = P.Count;
                S = new double[n];
                for (int i = 1; i < n; i++) S[i] = S[i - 1] + CarParkGeom.Dist(P[i - 1], P[i]);
                Total = S[n - 1];
                var segN = new LayPt[Math.Max(1, n - 1)];
                for (int i = 0; i + 1 < n; i++)
                {
                    LayPt d = P[i + 1] - P[i];
                    double l = d.Length; if (l < 1e-9) l = 1;
                    segN[i] = new LayPt(-d.Y / l * side, d.X / l * side);
                }
                N = new List<LayPt>(n);
                for (int i = 0; i < n; i++)
                {
                    // Averages the normals of the segments before and after each vertex; each end
                    // vertex has only one segment. If they cancel on a full reversal, the next
                    // segment's normal is used.
                    LayPt a = segN[Math.Max(0, i - 1)];
                    LayPt b = segN[Math.Min(n - 2, i)];
                    LayPt m = a + b;
                    double len = m.Length;
                    N.Add(len < 1e-9 ? b : new LayPt(m.X / len, m.Y / len));
                }
            }
            /// <summary>
            /// Clamps s to the line, then searches S for the segment that holds it. Example: S =
            /// [0, 1000, 3000] and s = 1500 give lo=1, hi=2, t=0.25. The normal is blended across
            /// the segment and rescaled to unit length.
            /// </summary>
            public void At(double s, out LayPt p, out LayPt nrm)
            {
                if (s <= 0) { p = P[0]; nrm = N[0]; return; }
                if (s >= Total) { p = P[P.Count - 1]; nrm = N[N.Count - 1]; return; }
                int lo = 0, hi = S.Length - 1;
                while (hi - lo > 1) { int m = (lo + hi) / 2; if (S[m] <= s) lo = m; else hi = m; }
                double ds = S[hi] - S[lo];
                // Zero-length segments give ds = 0, so t falls back to 0.
                double t = ds <= 0 ? 0 : (s - S[lo]) / ds;
                p = P[lo] + (P[hi] - P[lo]) * t;
                LayPt a = N0 != null ? N0[lo] : N[lo];
                LayPt b = N1 != null ? N1[lo] : N[hi];
                LayPt m3 = a + (b - a) * t;
                double l3 = m3.Length;
                nrm = l3 < 1e-9 ? N[lo] : new LayPt(m3.X / l3, m3.Y / l3);
            }
        }
    }

    public sealed class CarParkSlot
    {
        public string T = "bay";
        public string Id = "";
        public List<LayPt> Q;
        public List<CarParkSlot> Parts;
        public double Narrow, Wide;
        public List<LayPt> Bent;
        /// <summary>
        /// Deep copy: the corner lists and nested parts are copied, so changing the copy leaves the
        /// original alone.
        /// </summary>
        public CarParkSlot Clone()
        {
            var c = new CarParkSlot { T = T, Q = Q == null ? null : new List<LayPt>(Q), Id = Id, Narrow = Narrow, Wide = Wide, Bent = Bent == null ? null : new List<LayPt>(Bent) };
            if (Parts != null) { c.Parts = new List<CarParkSlot>(); foreach (var s in Parts) c.Parts.Add(s.Clone()); }
            return c;
        }
        /// <summary>
        /// The signed X difference between the first two corners, not their distance. It is 0 when
        /// Q is null.
        /// </summary>
        public double Width { get { return Q != null ? Q[1].X - Q[0].X : 0; } }
    }

    public sealed class CarParkRow
    {
        public string Id = "";

        public int S = 1;

        public List<CarParkSlot> Slots = new List<CarParkSlot>();

        public List<List<LayPt>> Ends = new List<List<LayPt>>();

        public double Front, Back, W, Lean, EndMin, A, B;
        public bool Curve, Fill, Room, AlongRing;
        /// <summary>
        /// MemberwiseClone copies the scalar fields; Slots and Ends are then rebuilt so the clone
        /// shares no lists with the original.
        /// </summary>
        public CarParkRow Clone()
        {
            var c = (CarParkRow)MemberwiseClone();
            c.Slots = new List<CarParkSlot>();
            foreach (var s in Slots) c.Slots.Add(s.Clone());
            c.Ends = new List<List<LayPt>>();
            foreach (var e in Ends) c.Ends.Add(new List<LayPt>(e));
            return c;
        }
        /// <summary>
        /// An "accg" slot that has parts counts its direct parts instead of itself, so it never
        /// counts as "accg" itself. Parts nested deeper are not counted.
        /// </summary>
        public int CountOf(string t)
        {
            int n = 0;
            foreach (var s in Slots)
            {
                if (s.T == "accg" && s.Parts != null) { foreach (var p in s.Parts) if (p.T == t) n++; continue; }
                if (s.T == t) n++;
            }
            return n;
        }
    }
}
