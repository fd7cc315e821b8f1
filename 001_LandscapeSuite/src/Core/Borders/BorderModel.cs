/*
 * Describes border units and the specs built on them, deriving a spec's lay, corner and make-up
 * from its unit when they are not set, and the course sizes from the lay. FacetArcs finds which
 * runs of a closed point ring follow circular arcs. It first asks FollowEngine for curved edges
 * and fits arcs of at least three facets inside them, then scans the rest of the ring for smooth
 * runs of at least six facets. Arc ranges are inclusive facet indices that may wrap past the
 * ring's end, and results are cached per point list.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// A paving unit of length L and width W. In Same, a null Id matches no other object, so an
    /// unnamed unit only matches itself.
    /// </summary>
    public sealed class BorderUnit
    {
        public string Id;
        public double L;
        public double W;
        public LayJoint Joint;
        public double Gap;
        public double JointMax = 5;
        public bool CutToSize;
        public bool HasCornerUnit;

        public BorderUnit() { }

        public BorderUnit(string id, double l, double w, double jointMax = 5, bool cutToSize = false)
        {
            Id = id; L = l; W = w; JointMax = jointMax; CutToSize = cutToSize;
        }

        /// <summary>
        /// The gap counts only for two-line joints with a positive Gap. Any other joint, or a zero
        /// or negative Gap, gives 0, so course sizes are then the bare unit sizes.
        /// </summary>
        public double EffGap { get { return Joint == LayJoint.TwoLines && Gap > 0 ? Gap : 0; } }

        /// <summary>
        /// Two units are the same if they are one object or share a non-null Id; their sizes are
        /// not compared.
        /// </summary>
        public static bool Same(BorderUnit a, BorderUnit b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            return a.Id != null && a.Id == b.Id;
        }
    }

    public struct BorderCourse
    {
        /// <summary>
        /// P is the size along the run and D the size across it, each including the effective gap.
        /// BorderSpec.Width multiplies D by the course count.
        /// </summary>
        public double P;
        public double D;
        public BorderCourse(double p, double d) { P = p; D = d; }
    }

    public static class BorderRules
    {
        public const double SmallUnit = 200;
        public const double SettUnit = 150;

        /// <summary>
        /// A long side above 0 and up to SettUnit gets 15; anything else, including 0 or a negative
        /// value, gets 5. E.g. 100 gives 15, 150 gives 15 and 200 gives 5.
        /// </summary>
        public static double DefaultJointMax(double longSide)
        {
            return longSide > 0 && longSide <= SettUnit ? 15 : 5;
        }

        public static BorderLay DefaultLay(BorderUnit u)
        {
            return u.L <= SmallUnit ? BorderLay.Soldier : BorderLay.Stretcher;
        }

        /// <summary>
        /// A dedicated corner unit wins; otherwise units up to SmallUnit long butt and longer ones
        /// mitre.
        /// </summary>
        public static BorderCorner DefaultCorner(BorderUnit u)
        {
            if (u.HasCornerUnit) return BorderCorner.Piece;
            return u.L <= SmallUnit ? BorderCorner.Butt : BorderCorner.Mitre;
        }

        public static BorderMakeUp DefaultMakeUp(BorderUnit u)
        {
            return u.CutToSize ? BorderMakeUp.Equal : BorderMakeUp.RunEnd;
        }

        /// <summary>
        /// Soldier lays the unit's width along the run and its length across; stretcher does the
        /// reverse. E.g. a 200 × 100 unit with a 3 two-line gap gives soldier P 103, D 203 and
        /// stretcher P 203, D 103.
        /// </summary>
        public static BorderCourse CourseOf(BorderUnit u, BorderLay lay)
        {
            double g = u.EffGap;
            return lay == BorderLay.Soldier
                ? new BorderCourse(u.W + g, u.L + g)
                : new BorderCourse(u.L + g, u.W + g);
        }
    }

    /// <summary>
    /// Lay, Corner and MakeUp are optional overrides. When one is null its Eff property falls back
    /// to the unit's default, so Unit must be set before those are read.
    /// </summary>
    public sealed class BorderSpec
    {
        public BorderUnit Unit;
        public int Courses = 1;
        public BorderLay? Lay;
        public BorderCorner? Corner;
        public BorderMakeUp? MakeUp;
        public FieldFit Fit;
        public CurveRule Curves;

        public BorderSpec() { }

        public BorderSpec(BorderUnit unit, int courses = 1)
        {
            Unit = unit; Courses = courses;
        }

        public BorderLay EffLay { get { return Lay ?? BorderRules.DefaultLay(Unit); } }
        public BorderCorner EffCorner { get { return Corner ?? BorderRules.DefaultCorner(Unit); } }
        public BorderMakeUp EffMakeUp { get { return MakeUp ?? BorderRules.DefaultMakeUp(Unit); } }

        public BorderCourse Course { get { return BorderRules.CourseOf(Unit, EffLay); } }

        /// <summary>
        /// Null when no unit is set; otherwise a new CurveLay on each read.
        /// </summary>
        public CurveLay CurveLay { get { return Unit == null ? null : new CurveLay(Unit, Curves); } }

        /// <summary>
        /// Depth of all courses together. A Courses of 0 or less counts as one, and e.g. D 103 with
        /// 3 courses gives 309.
        /// </summary>
        public double Width { get { return Course.D * Math.Max(1, Courses); } }

        /// <summary>
        /// Borders match on unit identity and effective lay only, so course count, corner and
        /// make-up may differ.
        /// </summary>
        public static bool SameBorder(BorderSpec a, BorderSpec b)
        {
            return a != null && b != null && BorderUnit.Same(a.Unit, b.Unit) && a.EffLay == b.EffLay;
        }
    }

    public static class FacetArcs
    {
        /// <summary>
        /// MinFacets is the shortest arc inside a detected curve, LooseFacets the shortest arc on
        /// the open ring, and MaxFacetTurn the largest turn in degrees allowed at a vertex of an
        /// arc.
        /// </summary>
        public const int MinFacets = 3;
        public const int LooseFacets = 6;
        public const double MaxFacetTurn = 15.0;

        /// <summary>
        /// Unsigned turn in degrees at vertex v between its incoming and outgoing edges, wrapping
        /// at both ends of the list. It is 0 for a straight vertex or a zero-length edge and 90 for
        /// a square corner. The cosine is clamped so that rounding cannot push Acos out of its
        /// domain.
        /// </summary>
        static double TurnDeg(IList<LayPt> P, int v)
        {
            int n = P.Count;
            LayPt a = P[v] - P[(v - 1 + n) % n];
            LayPt b = P[(v + 1) % n] - P[v];
            double la = a.Length, lb = b.Length;
            if (la < 1e-9 || lb < 1e-9) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, a.Dot(b) / (la * lb)))) * 180 / Math.PI;
        }

        sealed class Memo
        {
            public int Sig;
            public List<int[]> Ranges;
        }
        /// <summary>
        /// Holds, for each point list, the last recovered ranges and the signature they were built
        /// under.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IList<LayPt>, Memo> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<IList<LayPt>, Memo>();

        /// <summary>
        /// Non-empty given ranges are returned unchanged, and so is an empty list when pts is null
        /// or has fewer than four points; only a null or empty list leads to recovery. A cached hit
        /// returns the same list object as before, so changes a caller makes to it persist.
        /// </summary>
        public static List<int[]> Of(IList<LayPt> pts, List<int[]> given)
        {
            List<int[]> arcs = given ?? new List<int[]>();
            if (pts == null || pts.Count < 4 || arcs.Count > 0) return arcs;
            int sig = pts.Count * 31 + arcs.Count;
            if (given != null)
                foreach (int[] r in given)
                    if (r != null && r.Length > 1) sig = sig * 17 + r[0] * 7 + r[1];
            Memo m;
            // Keyed weakly on the point list itself. ConditionalWeakTable
            // compares by reference, so an identical copy is recovered again,
            // and an entry dies with its points.
            if (Cache.TryGetValue(pts, out m) && m.Sig == sig) return m.Ranges;
            List<int[]> r2 = Recover(pts, arcs);
            // Remove comes before Add because ConditionalWeakTable.Add throws when the key is
            // already present, as it is after a signature mismatch.
            Cache.Remove(pts);
            Cache.Add(pts, new Memo { Sig = sig, Ranges = r2 });
            return r2;
        }

        // Finds the runs of facets that lie on one circle.
        static List<int[]> Recover(IList<LayPt> P, List<int[]> given)
        {
            // Returns the given ranges followed by the new ones, each as [first facet, last
            // facet], where facet v runs from P[v] to P[v+1].
            int n = P.Count;
            // owned marks the facets inside given ranges, walking forward with wrap; a range with
            // an end outside 0..n-1 is ignored.
            bool[] owned = new bool[n];
            foreach (int[] r in given)
            {
                if (r == null || r.Length < 2 || r[0] < 0 || r[0] >= n || r[1] < 0 || r[1] >= n) continue;
                for (int v = r[0]; ; v = (v + 1) % n) { owned[v] = true; if (v == r[1]) break; }
            }
            var arcs = new List<int[]>(given);

            // The follow path's own detector is asked where the curves are.
            List<FollowEdge> edges;
            try
            {
                // If the follow engine throws, only the given ranges are returned.
                edges = FollowEngine.Edges(P, 0, given.Count > 0 ? given : null);
            }
            catch { return arcs; }

            foreach (FollowEdge e in edges)
            {
                if (!e.Curved || e.Pts == null) continue;
                var q = new List<LayPt>(e.Pts);
                // A whole-ring edge is closed by repeating P[0], so its last facet back to the
                // start is tested too.
                if (e.Whole) q.Add(P[0]);
                int m = q.Count - 1;
                if (m < MinFacets) continue;
                // Greedy scan. From each free facet i, j grows from i + MinFacets and to keeps the
                // last end that still fits one arc; the search stops at an owned facet or at the
                // first misfit after a fit, and the next search starts at to. E.g. if OnOneArc
                // holds for j = i+3 and i+4 but not i+5, facets i..i+3 become one range.
                for (int i = 0; i < m; )
                {
                    int at = (e.I0 + i) % n;
                    if (owned[at]) { i++; continue; }
                    int to = -1;
                    for (int j = i + MinFacets; j <= m; j++)
                    {
                        if (owned[(e.I0 + j - 1) % n]) break;
                        if (OnOneArc(q, i, j)) to = j;
                        else if (to >= 0) break;
                    }
                    if (to < 0) { i++; continue; }
                    arcs.Add(new[] { at, (e.I0 + to - 1) % n });
                    i = to;
                }
            }

            // Then work the ring itself: every run of turns up to 15° that the
            // arcs found so far do not claim.
            var claimed = new bool[n];
            // claimed marks every facet of every range found so far; the g bound stops each walk
            // after one lap.
            foreach (int[] r in arcs)
            {
                int v = r[0];
                for (int g = 0; g < n; g++) { claimed[v] = true; if (v == r[1]) break; v = (v + 1) % n; }
            }
            // Starting at a sharp corner or at a claimed boundary keeps a run from being split by
            // the wrap. A ring with no sharp turn and no claimed boundary has no start, so nothing
            // more is added.
            int start = -1;

            // Start on a sharp corner or where a claimed run begins or ends.
            for (int i = 0; i < n; i++)
                if (TurnDeg(P, i) > MaxFacetTurn || claimed[(i - 1 + n) % n] != claimed[i]) { start = i; break; }
            if (start < 0) return arcs;
            // a counts the facets walked from start. Each unclaimed run is scanned once, and a
            // then jumps past it.
            for (int a = 0; a < n; )
            {
                int i = (start + a) % n;
                if (claimed[i]) { a++; continue; }
                // A sharp corner after the run's first vertex ends the run.
                var q = new List<LayPt> { P[i] };
                int m = 0;
                // q collects the run's points and m counts its facets. A run ends at a claimed
                // facet, at a vertex turning more than MaxFacetTurn, or after a full lap.
                for (; a + m < n; m++)
                {
                    int j = (start + a + m) % n;
                    if (claimed[j]) break;
                    if (m > 0 && TurnDeg(P, j) > MaxFacetTurn) break;
                    q.Add(P[(j + 1) % n]);
                }
                int i0 = 0;
                while (i0 < m)
                {
                    int to = -1;
                    // The same greedy fit as for detected curves, but needing at least LooseFacets
                    // facets, so short smooth stretches of the ring are not taken as arcs.
                    for (int j = i0 + LooseFacets; j <= m; j++)
                    {
                        if (OnOneArc(q, i0, j)) to = j; else if (to >= 0) break;
                    }
                    if (to < 0) { i0++; continue; }
                    arcs.Add(new[] { (start + a + i0) % n, (start + a + to - 1) % n });
                    i0 = to;
                }
                a += Math.Max(1, m);
            }
            return arcs;
        }

        // Every point lies on one circle, every facet turns the same way and
        // none turns more than 15°.
        static bool OnOneArc(IList<LayPt> q, int i, int j)
        {
            LayPt o; double r;
            // Fits the circle through the two end points and the middle point q[(i+j)/2];
            // near-straight runs with a radius over 1e6 are rejected. The tolerance is 0.2% of the
            // radius but at least 1, so a radius of 2000 allows 4 and a radius of 300 allows 1.
            if (!Circle3(q[i], q[(i + j) / 2], q[j], out o, out r) || r > 1e6) return false;
            double tol = Math.Max(1, r * 0.002);
            int sense = 0;
            for (int k = i; k <= j; k++)
            {
                if (Math.Abs((q[k] - o).Length - r) > tol) return false;
                if (k <= i) continue;
                // Each step's angle about the centre, wrapped into -π..π, must keep one sign so
                // the run never doubles back, and must not exceed 15°. Zero steps are allowed.
                double d = Math.Atan2(q[k - 1].Y - o.Y, q[k - 1].X - o.X);
                double t = Math.Atan2(q[k].Y - o.Y, q[k].X - o.X) - d;
                while (t > Math.PI) t -= 2 * Math.PI;
                while (t < -Math.PI) t += 2 * Math.PI;
                int s = Math.Sign(t);
                if (s != 0)
                {
                    if (sense == 0) sense = s; else if (s != sense) return false;
                }
                if (Math.Abs(t) > 15 * Math.PI / 180) return false;
            }
            return true;
        }

        static bool Circle3(LayPt a, LayPt b, LayPt c, out LayPt o, out double r)
        {
            o = new LayPt(0, 0); r = 0;
            // d is four times the signed triangle area. Near zero means the points are collinear
            // or coincide, and no circle exists.
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-9) return false;
            double sa = a.X * a.X + a.Y * a.Y;
            double sb = b.X * b.X + b.Y * b.Y;
            double sc = c.X * c.X + c.Y * c.Y;
            // Circumcentre by the standard determinant formula; r is its distance to a.
            o = new LayPt((sa * (b.Y - c.Y) + sb * (c.Y - a.Y) + sc * (a.Y - b.Y)) / d,
                          (sa * (c.X - b.X) + sb * (a.X - c.X) + sc * (b.X - a.X)) / d);
            r = (a - o).Length;
            return !double.IsNaN(r);
        }

        // [i,j], wrapping past the end
        public static bool In(int[] r, int i)
        {
            // Inclusive range test. When r[0] > r[1] the range wraps, so [8, 2] holds 8 and above
            // and 0 to 2, but not 5.
            if (r == null || r.Length < 2) return false;
            if (r[0] <= r[1]) return i >= r[0] && i <= r[1];
            return i >= r[0] || i <= r[1];
        }
    }
}
