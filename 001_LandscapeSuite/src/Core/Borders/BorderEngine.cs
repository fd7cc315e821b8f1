/*
 * Lays border pieces along a base outline: a closed polygon with a depth per edge, or an open
 * polyline with one depth. Closed works out two cut segments at each vertex, one ending the
 * previous edge and one starting the next. It then splits the depth into rows, lays straight edges
 * through BorderLeg.Lay and runs of arc-labelled edges through ArcPieces or ArcCourse, and builds
 * the inner ring with a source map. CoursesCore stacks courses either in one Closed pass or by
 * feeding each inner ring back in as the next base.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    public static class BorderEngine
    {
        /// <summary>
        /// Turn angles in degrees: a corner that turns less than this is always mitred.
        /// </summary>
        public const double AlwaysMitreUnderTurn = 60;
        /// <summary>
        /// A convex corner that turns more than this always gets a separate corner piece.
        /// </summary>
        public const double AlwaysPieceOverTurn = 150;

        /// <summary>
        /// Needs one depth per edge in ds, where edge i runs from vertex i to vertex i+1. An edge
        /// with depth zero gets no pieces. rows, when given, splits the depth of every edge into
        /// courses in proportion to each row's D.
        /// </summary>
        public static BorderResult Closed(IList<LayPt> poly, IList<double> ds, double p, BorderMakeUp rule, BorderCorner corner,
            bool outward = false, IList<string> arc = null, IList<BorderCourse> rows = null, CurveLay curve = null,
            ICollection<int> swap = null)
        {
            int n = poly.Count;
            // un holds the unit normals on the side the border grows into, and inner holds the
            // offset ring.
            var un = BorderGeom.Normals(poly, outward);
            var inner = BorderGeom.Offset(poly, ds, outward);
            var dir = new LayPt[n];
            for (int i = 0; i < n; i++) dir[i] = BorderGeom.Unit(poly[(i + 1) % n] - poly[i]);

            // Sa[i] is the cut across the start of edge i and En[i] is the cut across its end.
            // Both are two-point segments.
            var Sa = new LayPt[n][];
            var En = new LayPt[n][];
            var res = new BorderResult();
            for (int i = 0; i < n; i++)
            {
                int prev = (i - 1 + n) % n;
                var c = poly[i];
                var oi = inner[i];
                // The default cut runs from the vertex to the offset vertex, which is a mitre.
                LayPt[] sa = { c, oi }, en = { c, oi };
                bool straight = Straight(dir[prev], dir[i]);
                // When the edges are nearly in line, each side takes its own normal offset
                // instead. A change of depth then shows as a step rather than a slanted mitre.
                if (straight)
                {
                    sa = new[] { c, c + un[prev] * ds[prev] };
                    en = new[] { c, c + un[i] * ds[i] };
                }

                // Corner rules only apply at real turns where both edges carry a border.
                bool varying = !straight && ds[prev] != 0 && ds[i] != 0;
                if (varying)
                {
                    // The corner counts as convex when the next edge heads toward the side that
                    // the previous edge's normal points to.
                    bool convex = un[prev].Dot(dir[i]) > 0;
                    double turn = Math.Acos(Math.Max(-1, Math.Min(1, dir[prev].Dot(dir[i])))) * 180 / Math.PI;
                    var ucorner = corner;
                    if (turn < AlwaysMitreUnderTurn) ucorner = BorderCorner.Mitre;
                    if (convex && turn > AlwaysPieceOverTurn) ucorner = BorderCorner.Piece;
                    // This is true when "previous edge shorter than next" agrees with "i is listed
                    // in swap". With edges of 2 and 3 and i not in swap, it gives true == false,
                    // which is false. Listing i flips it, so swap chooses which edge runs through
                    // at a butt joint.
                    bool mixedWalk = (((poly[i] - poly[prev]).Length < (poly[(i + 1) % n] - poly[i]).Length) == (swap != null && swap.Contains(i)));

                    if (ucorner == BorderCorner.Butt)
                        res.Corners.Add(new ButtCorner(i, c, mixedWalk));
                    // A and B are points on the offset lines of the previous edge and of edge i.
                    var A = poly[prev] + un[prev] * ds[prev];
                    var B = poly[i] + un[i] * ds[i];
                    if (convex)
                    {
                        // X is where the previous edge's offset line meets edge i's base line, and
                        // Y is where edge i's offset line meets the previous base line. If either
                        // pair of lines does not meet, the mitre cut stays.
                        if (BorderGeom.LineX(A, dir[prev], poly[i], dir[i], out var X) &&
                            BorderGeom.LineX(B, dir[i], poly[prev], dir[prev], out var Y))
                        {
                            // For a butt joint one edge runs through to the corner and the other
                            // stops against it. A corner piece leaves both edges short and fills
                            // the gap with a quad.
                            if (ucorner == BorderCorner.Butt && mixedWalk) { sa = new[] { c, X }; en = new[] { X, oi }; }
                            else if (ucorner == BorderCorner.Butt) { sa = new[] { Y, oi }; en = new[] { c, Y }; }
                            else if (ucorner == BorderCorner.Piece) { sa = new[] { Y, oi }; en = new[] { X, oi }; res.Pieces.Add(Corner(c, Y, oi, X)); }
                        }
                    }
                    else
                    {
                        if (BorderGeom.LineX(poly[prev], dir[prev], B, dir[i], out var X) &&
                            BorderGeom.LineX(poly[i], dir[i], A, dir[prev], out var Y))
                        {
                            if (ucorner == BorderCorner.Butt && mixedWalk) { sa = new[] { X, oi }; en = new[] { c, X }; }
                            else if (ucorner == BorderCorner.Butt) { sa = new[] { c, Y }; en = new[] { Y, oi }; }
                            else if (ucorner == BorderCorner.Piece) { sa = new[] { c, Y }; en = new[] { c, X }; res.Pieces.Add(Corner(c, X, oi, Y)); }
                        }
                    }
                }
                // The cut at vertex i closes the previous edge and opens edge i.
                En[prev] = sa;
                Sa[i] = en;
            }

            // Rows.
            int rowCount = rows == null ? 1 : rows.Count;
            double total = 0;
            if (rows != null) foreach (var r in rows) total += r.D;
            double cum = 0;
            for (int c = 0; c < rowCount; c++)
            {
                // Cuts are split by fractions of depth. Rows of D 100 and 50 give total 150, so
                // row 0 spans fractions 0 to 0.667 and row 1 spans 0.667 to 1.
                double cLimit = rows == null ? 1 : cum + rows[c].D / total;
                double cP = rows == null ? p : rows[c].P;
                var Oc = new LayPt[n][];
                var Ic = new LayPt[n][];
                for (int i = 0; i < n; i++)
                {
                    // Each row takes the slice of each cut between its two fractions, measured
                    // from the cut's first point toward its second.
                    Oc[i] = new[] { Lerp(Sa[i], cum), Lerp(Sa[i], cLimit) };
                    Ic[i] = new[] { Lerp(En[i], cum), Lerp(En[i], cLimit) };
                }

                var taken = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    if (ds[i] == 0) continue;
                    double hh = rows == null ? ds[i] : rows[c].D;
                    // With rows, the laying line moves out from the base by the depth already
                    // used.
                    var wallAt = rows == null ? poly[i] : poly[i] + un[i] * (cum * ds[i]);
                    // Run is the mean of the row's outer and inner side lengths, counted only for
                    // the first row.
                    if (c == 0) res.Run += ((Ic[i][0] - Oc[i][0]).Length + (Ic[i][1] - Oc[i][1]).Length) / 2;
                    if (arc != null && arc[i] != null)
                    {
                        // Edges already laid as part of an earlier arc run are skipped.
                        if (taken[i]) continue;
                        int lo = i;
                        // Walks backward to the first edge of the run that shares this label. The
                        // guard and the prev == i test stop the walk when every edge carries the
                        // same label.
                        for (int guard = 0; guard < n; guard++)
                        {
                            int prev = (lo - 1 + n) % n;
                            if (prev == i || arc[prev] != arc[i] || ds[prev] == 0) break;
                            lo = prev;
                        }
                        var run = new List<int>();
                        int k = lo;
                        // Collects the run forward, stopping when it wraps back to lo or meets a
                        // different label or a zero depth.
                        do { run.Add(k); taken[k] = true; k = (k + 1) % n; }
                        while (k != lo && arc[k] == arc[i] && ds[k] != 0);
                        List<BorderPiece> ap;
                        if (curve == null)
                            ap = ArcPieces(run, Oc, Ic, cP, rule);
                        else
                        {
                            int bi = (lo - 1 + n) % n;
                            int ei = run[run.Count - 1];
                            double turn0 = run.Count > 1 ? Turn(dir[run[0]], dir[run[1]]) : 0;
                            // Tolerance in degrees for joining a neighbouring edge smoothly. A
                            // first turn of 8 degrees gives 7, so a neighbour turning 5 degrees
                            // counts as a smooth join.
                            double taper = 0.75 * turn0 + 1;
                            // k != lo means the run does not close the whole ring. Only then can
                            // it have neighbouring edges to join.
                            bool tapStart = k != lo && ds[bi] != 0 && arc[bi] != arc[i] && Turn(dir[bi], dir[lo]) <= taper;
                            bool tapEnd = k != lo && ds[k] != 0 && arc[k] != arc[i] && Turn(dir[ei], dir[k]) <= taper;
                            ap = ArcCourse(run, Oc, Ic, cP, hh, rule, curve, out var open, out var whole, tapStart, tapEnd);
                            if (whole)
                            {
                                res.CurveOpen = Math.Max(res.CurveOpen, open);
                                // The small tolerance keeps a gap that equals JointMax within the
                                // limit.
                                if (open > curve.JointMax + 1e-9) res.CurvePastLimit = true;
                            }
                            else res.CurveTaperOpen = Math.Max(res.CurveTaperOpen, open);
                        }
                        // Every piece of the run is tagged with the run's first edge.
                        foreach (var pc in ap) { pc.Edge = run[0]; if (rows != null) pc.Course = c; res.Pieces.Add(pc); }
                        continue;
                    }
                    // The quad runs outer start, inner start, inner end, outer end along the row's
                    // slice of the edge.
                    var poly4 = new List<LayPt> { Oc[i][0], Ic[i][0], Ic[i][1], Oc[i][1] };
                    foreach (var pc in BorderLeg.Lay(wallAt, dir[i], un[i], hh, poly4, cP, rule))
                    {
                        pc.Edge = i; if (rows != null) pc.Course = c; res.Pieces.Add(pc);
                    }
                }
                cum = cLimit;
            }

            var innerPts = new List<LayPt>(n);
            var src = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                int prev = (i - 1 + n) % n;
                var c = poly[i];
                bool straight = Straight(dir[prev], dir[i]);
                // A straight vertex with a change of depth adds two inner points. The first has
                // source -1 because it maps to no base vertex.
                if (straight && Math.Abs(ds[prev] - ds[i]) > 1e-6)
                {
                    innerPts.Add(c + un[prev] * ds[prev]); src.Add(-1);
                    innerPts.Add(c + un[i] * ds[i]); src.Add(i);
                }
                else
                {
                    // At a straight vertex the normal offset is used instead of inner[i].
                    innerPts.Add(straight ? c + un[i] * ds[i] : inner[i]);
                    src.Add(i);
                }
            }
            res.Inner = innerPts;
            res.Src = src.ToArray();
            return res;
        }

        /// <summary>
        /// Counts two unit directions as in line when they differ by less than half a degree.
        /// </summary>
        private static bool Straight(LayPt a, LayPt b) => a.Dot(b) > Math.Cos(0.5 * Math.PI / 180);

        /// <summary>
        /// Angle between unit directions in degrees. The dot product is clamped so rounding cannot
        /// push Acos outside its domain.
        /// </summary>
        private static double Turn(LayPt a, LayPt b) => Math.Acos(Math.Max(-1, Math.Min(1, a.Dot(b)))) * 180 / Math.PI;

        private static LayPt Lerp(LayPt[] seg, double f) => seg[0] + (seg[1] - seg[0]) * f;

        /// <summary>
        /// Lays tapered pieces along a curved run. Each step's length is the longer of its outer
        /// and inner sides. Both chains share that one cumulative list, so a joint lands at the
        /// same step and the same fraction of that step on both sides.
        /// </summary>
        public static List<BorderPiece> ArcPieces(IList<int> run, LayPt[][] S, LayPt[][] En, double p, BorderMakeUp rule)
        {
            Chains(run, S, En, out var O, out var I);
            var cum = new List<double> { 0 };
            for (int i = 1; i < O.Count; i++) cum.Add(cum[cum.Count - 1] + Math.Max((O[i] - O[i - 1]).Length, (I[i] - I[i - 1]).Length));
            double total = cum[cum.Count - 1];

            var joints = new List<double> { 0 };
            joints.AddRange(BorderLeg.Joints(0, total, p, rule));
            joints.Add(total);

            var outPieces = new List<BorderPiece>();
            for (int q = 0; q + 1 < joints.Count; q++)
            {
                double a = joints[q], b = joints[q + 1];
                // Spans shorter than one unit produce no piece.
                if (b - a < 1) continue;
                At(a, O, cum, out int ia); At(b, O, cum, out int ib);
                At(a, I, cum, out int ja); At(b, I, cum, out int jb);
                var op = new List<LayPt> { At(a, O, cum, out _) };
                for (int k = ia + 1; k <= ib; k++) op.Add(O[k]);
                op.Add(At(b, O, cum, out _));
                var ip = new List<LayPt> { At(a, I, cum, out _) };
                for (int k = ja + 1; k <= jb; k++) ip.Add(I[k]);
                ip.Add(At(b, I, cum, out _));
                // The ring runs forward along the outer side and back along the inner side.
                var ring = new List<LayPt>(op);
                for (int k = ip.Count - 1; k >= 0; k--) ring.Add(ip[k]);
                double ratio = (b - a) / p;
                // A piece under a third of p is a sliver, and any longer one is a taper.
                outPieces.Add(new BorderPiece { Poly = ring, Kind = ratio < 1.0 / 3.0 ? PieceKind.Sliver : PieceKind.Taper, Ratio = ratio,
                    TaperOut = PathLength(op), TaperIn = PathLength(ip) });
            }
            return outPieces;
        }

        private static void Chains(IList<int> run, LayPt[][] S, LayPt[][] En, out List<LayPt> O, out List<LayPt> I)
        {
            O = new List<LayPt> { S[run[0]][0] };
            I = new List<LayPt> { S[run[0]][1] };
            for (int k = 1; k < run.Count; k++) { O.Add(S[run[k]][0]); I.Add(S[run[k]][1]); }
            O.Add(En[run[run.Count - 1]][0]);
            I.Add(En[run[run.Count - 1]][1]);
        }

        public static List<BorderPiece> ArcCourse(IList<int> run, LayPt[][] S, LayPt[][] En, double p, double d, BorderMakeUp rule, CurveLay curve,
            out double open, out bool whole, bool joinStart = false, bool joinEnd = false)
        {
            var taper = WholeCourse(run, S, En, p, d, rule, out var gap, joinStart, joinEnd);
            // open adds the layout's own gap to the gap between pieces.
            open = gap + curve.LaidGap;
            whole = curve.Rule == CurveRule.Whole || (curve.Rule == CurveRule.ByUnit && open <= curve.JointMax + 1e-9);
            // When the whole-unit layout is rejected, the tapered layout replaces it and the
            // whole-unit pieces are dropped.
            if (!whole) return ArcPieces(run, S, En, p, rule);
            return taper;
        }

        /// <summary>
        /// Lays pieces of full length along the shorter of the two chains, T, and gives each piece
        /// a rectangular depth d. open returns the widest gap that opens across the depth between
        /// neighbouring pieces.
        /// </summary>
        public static List<BorderPiece> WholeCourse(IList<int> run, LayPt[][] S, LayPt[][] En, double p, double d, BorderMakeUp rule, out double open,
            bool joinStart = false, bool joinEnd = false)
        {
            Chains(run, S, En, out var sa, out var en);
            bool outer = PathLength(sa) <= PathLength(en);
            var T = outer ? sa : en;
            var U = outer ? en : sa;
            var cumT = new List<double> { 0 };
            for (int i = 1; i < T.Count; i++) cumT.Add(cumT[i - 1] + (T[i] - T[i - 1]).Length);
            var cumU = new List<double> { 0 };
            for (int i = 1; i < U.Count; i++) cumU.Add(cumU[i - 1] + (U[i] - U[i - 1]).Length);
            double hT = cumT[cumT.Count - 1];
            double hU = cumU[cumU.Count - 1];

            double th0 = 0, sweep = 0;
            // If T lies on a circle, lengths and piece ends follow the exact arc instead of the
            // chord steps.
            bool circle = OnCircle(T, out var cc, out double rr);
            if (circle)
            {
                th0 = Math.Atan2(T[0].Y - cc.Y, T[0].X - cc.X);
                double th1 = Math.Atan2(T[T.Count / 2].Y - cc.Y, T[T.Count / 2].X - cc.X);
                double th2 = Math.Atan2(T[T.Count - 1].Y - cc.Y, T[T.Count - 1].X - cc.X);
                // The sweep adds two wrapped halves, start to middle and middle to end. This lets
                // a sweep beyond 180 degrees keep its size and sign.
                sweep = Wrap(th1 - th0) + Wrap(th2 - th1);
                hT = rr * Math.Abs(sweep);
            }

            LayPt Outer(double s)
            {
                if (!circle) return At(s, T, cumT, out _);
                double th = th0 + LoopClean.Sign(sweep) * s / rr;
                return new LayPt(cc.X + rr * Math.Cos(th), cc.Y + rr * Math.Sin(th));
            }

            var joints = new List<double> { 0 };
            joints.AddRange(BorderLeg.Joints(0, hT, p, rule));
            joints.Add(hT);

            var pieces = new List<BorderPiece>();
            open = 0;
            LayPt prevNorm = new LayPt(0, 0);
            bool havePrev = false;
            for (int q = 0; q + 1 < joints.Count; q++)
            {
                double a = joints[q], b = joints[q + 1];
                if (b - a < 1) continue;
                LayPt OA = Outer(a), OB = Outer(b);
                LayPt n = BorderGeom.Perp(BorderGeom.Unit(OB - OA));
                // The matching point on U is found by scaling the arc length by hU/hT, and the
                // normal is flipped to face U.
                LayPt uMid = At((a + b) / 2 * (hT > 0 ? hU / hT : 1), U, cumU, out _);
                if (n.Dot(uMid - (OA + OB) * 0.5) < 0) n *= -1;
                // The gap between normals times the depth approximates the far-side gap. Normals
                // 10 degrees apart differ by 2·sin(5°) ≈ 0.174, so d = 100 opens about 17.4.
                if (havePrev) open = Math.Max(open, (n - prevNorm).Length * d);
                prevNorm = n;
                havePrev = true;
                LayPt IA = OA + n * d, IB = OB + n * d;
                // When the course joins a neighbouring edge, the first and last pieces are also
                // checked against the seam from T to U at that end.
                if (joinStart && q == 0)
                {
                    LayPt seam = BorderGeom.Unit(U[0] - T[0]);
                    open = Math.Max(open, (n - seam).Length * d);
                }
                if (joinEnd && q + 2 == joints.Count)
                {
                    LayPt seam = BorderGeom.Unit(U[U.Count - 1] - T[T.Count - 1]);
                    open = Math.Max(open, (n - seam).Length * d);
                }
                bool edge = false;
                // End pieces are snapped onto the chain ends so that they meet the adjoining cuts.
                // They become cut pieces if their square inner corner lay more than one unit off.
                if (q == 0)
                {
                    if ((IA - U[0]).Length > 1) edge = true;
                    OA = T[0]; IA = U[0];
                }
                if (q + 2 == joints.Count)
                {
                    if ((IB - U[U.Count - 1]).Length > 1) edge = true;
                    OB = T[T.Count - 1]; IB = U[U.Count - 1];
                }
                double ratio = (b - a) / p;
                // A piece is full only when it is not an edge piece and reaches 98% of p.
                var kind = ratio < 1.0 / 3.0 ? PieceKind.Sliver : (!edge && ratio >= 0.98 ? PieceKind.Full : PieceKind.Cut);
                // Either order starts the ring on the sa chain.
                List<LayPt> ring = outer ? new List<LayPt> { OA, OB, IB, IA } : new List<LayPt> { IA, IB, OB, OA };
                pieces.Add(new BorderPiece { Poly = ring, Kind = kind, Ratio = ratio });
            }
            return pieces;
        }

        /// <summary>
        /// Fits a circle through the second, middle and second-to-last points and then checks every
        /// interior point. The endpoints are left out of the fit and the test.
        /// </summary>
        public static bool OnCircle(IList<LayPt> pts, out LayPt c, out double r)
        {
            c = new LayPt(0, 0);
            r = 0;
            int n = pts.Count;
            if (n < 5) return false;
            var A = pts[1];
            var B = pts[n / 2];
            var C = pts[n - 2];
            double den = 2 * (A.X * (B.Y - C.Y) + B.X * (C.Y - A.Y) + C.X * (A.Y - B.Y));
            // Collinear fit points give a near-zero denominator and no circle.
            if (Math.Abs(den) < 1e-9) return false;
            double a2 = A.X * A.X + A.Y * A.Y;
            double b2 = B.X * B.X + B.Y * B.Y;
            double c2 = C.X * C.X + C.Y * C.Y;
            c = new LayPt((a2 * (B.Y - C.Y) + b2 * (C.Y - A.Y) + c2 * (A.Y - B.Y)) / den,
                          (a2 * (C.X - B.X) + b2 * (A.X - C.X) + c2 * (B.X - A.X)) / den);
            r = (A - c).Length;
            // Tolerance is 0.1% of the radius but never below one unit. r = 2000 gives 2, and r =
            // 500 gives 1.
            double tol = Math.Max(1.0, r * 0.001);
            for (int i = 1; i < n - 1; i++)
                if (Math.Abs((pts[i] - c).Length - r) > tol) return false;
            return true;
        }

        /// <summary>
        /// Normalises an angle in radians into the range (-π, π].
        /// </summary>
        private static double Wrap(double a)
        {
            while (a <= -Math.PI) a += 2 * Math.PI;
            while (a > Math.PI) a -= 2 * Math.PI;
            return a;
        }

        /// <summary>
        /// Returns the point at arc length t along arr, and the step index in k. t beyond either
        /// end clamps to that end. A zero-length step divides by one instead of zero. Needs at
        /// least two points.
        /// </summary>
        private static LayPt At(double t, IList<LayPt> arr, IList<double> cum, out int k)
        {
            k = 0;
            while (k < cum.Count - 2 && cum[k + 1] < t) k++;
            double seg = cum[k + 1] - cum[k];
            if (seg == 0) seg = 1;
            double f = Math.Max(0.0, Math.Min(1.0, (t - cum[k]) / seg));
            return arr[k] + (arr[k + 1] - arr[k]) * f;
        }

        /// <summary>
        /// Sum of step lengths. It is zero for fewer than two points.
        /// </summary>
        public static double PathLength(IList<LayPt> pts)
        {
            double length = 0;
            for (int i = 1; i < pts.Count; i++) length += (pts[i] - pts[i - 1]).Length;
            return length;
        }

        /// <summary>
        /// Corner pieces take Edge -1 because they belong to no single edge.
        /// </summary>
        private static BorderPiece Corner(LayPt a, LayPt b, LayPt c, LayPt d) => new BorderPiece
        {
            Poly = new List<LayPt> { a, b, c, d },
            Kind = PieceKind.Corner,
            Ratio = 1,
            Edge = -1,
        };

        /// <summary>
        /// With arc labels, BorderFillet.Find runs on the total depth of all courses. If it returns
        /// any entries, the whole layout is handed to BorderFillet.Lay.
        /// </summary>
        public static BorderResult Courses(IList<LayPt> poly, IList<bool> mask, IList<BorderCourse> list, BorderMakeUp rule, BorderCorner corner,
            bool outward = false, IList<string> arc = null, CurveLay curve = null, ICollection<int> swap = null)
        {
            if (arc != null)
            {
                double depth = 0;
                foreach (var row in list) depth += row.D;
                var tighten = BorderFillet.Find(poly, mask, arc, depth, outward);
                if (tighten.Count > 0)
                    return BorderFillet.Lay(poly, mask, list, rule, corner, outward, arc, curve, swap, tighten);
            }
            return CoursesCore(poly, mask, list, rule, corner, outward, arc, curve, swap);
        }

        /// <summary>
        /// Otherwise each course is laid by Closed on the inner ring of the course before it.
        /// </summary>
        internal static BorderResult CoursesCore(IList<LayPt> poly, IList<bool> mask, IList<BorderCourse> list, BorderMakeUp rule, BorderCorner corner,
            bool outward, IList<string> arc, CurveLay curve, ICollection<int> swap)
        {
            // Butt corners lay the whole stack in one pass with every row at once, so
            // the alternate-end rule holds across the whole stack instead of restarting
            // at each course.
            if (corner == BorderCorner.Butt && list.Count > 1)
            {
                double depth = 0;
                foreach (var row in list) depth += row.D;
                var dsAll = new double[poly.Count];
                // Edges left out of the mask get depth zero and therefore no pieces.
                for (int i = 0; i < dsAll.Length; i++) dsAll[i] = mask[i] ? depth : 0;
                return Closed(poly, dsAll, list[0].P, rule, corner, outward, arc, list, curve, swap);
            }

            IList<LayPt> cur = poly;
            var msk = new List<bool>(mask);
            var arcc = arc == null ? null : new List<string>(arc);
            var result = new BorderResult { Inner = new List<LayPt>(poly), Src = new int[poly.Count] };
            for (int i = 0; i < poly.Count; i++) result.Src[i] = i;
            for (int c = 0; c < list.Count; c++)
            {
                var ds = new double[cur.Count];
                for (int i = 0; i < ds.Length; i++) ds[i] = msk[i] ? list[c].D : 0;
                // swap only applies to the first course.
                var leg = Closed(cur, ds, list[c].P, rule, corner, outward, arcc, null, curve, c == 0 ? swap : null);
                foreach (var piece in leg.Pieces)
                {
                    piece.Course = c;
                    result.Pieces.Add(piece);
                }
                // Each course's inner ring is the next base; src gives each of its
                // vertices its place on the original base.
                if (c == 0) { result.Run = leg.Run; result.Corners = leg.Corners; }
                result.CurveOpen = Math.Max(result.CurveOpen, leg.CurveOpen);
                result.CurvePastLimit |= leg.CurvePastLimit;
                result.CurveTaperOpen = Math.Max(result.CurveTaperOpen, leg.CurveTaperOpen);
                var nm = new List<bool>(leg.Src.Length);
                var na = arcc == null ? null : new List<string>(leg.Src.Length);
                var ns = new int[leg.Src.Length];
                // Mask and labels follow each inner vertex back to its source. An inserted step
                // point gets no mask and no label, so the short step edge that starts there
                // carries no border in later courses. ns composes the maps back to the original
                // base.
                for (int k = 0; k < leg.Src.Length; k++) { int from = leg.Src[k]; nm.Add(from >= 0 && msk[from]); if (na != null) na.Add(from >= 0 ? arcc[from] : null); ns[k] = from >= 0 ? result.Src[from] : -1; }
                msk = nm;
                arcc = na;
                result.Src = ns;
                cur = leg.Inner;
                result.Inner = leg.Inner;
            }
            return result;
        }

        public static BorderResult Lay(IList<LayPt> poly, IList<bool> mask, BorderSpec spec, bool outward = false)
        {
            var rows = new List<BorderCourse>();
            // Always lays at least one course, and every course is a copy of spec.Course.
            for (int c = 0; c < Math.Max(1, spec.Courses); c++) rows.Add(spec.Course);
            return Courses(poly, mask, rows, spec.EffMakeUp, spec.EffCorner, outward, null, spec.CurveLay);
        }

        /// <summary>
        /// Lays one course on an open polyline. side multiplies the normal, so its sign picks which
        /// side the border grows on. Needs at least two points.
        /// </summary>
        public static BorderResult Open(IList<LayPt> pts, double d, double p, BorderMakeUp rule, int side)
        {
            int n = pts.Count;
            var dir = new LayPt[n - 1];
            var un = new LayPt[n - 1];
            for (int i = 0; i < n - 1; i++) { dir[i] = BorderGeom.Unit(pts[i + 1] - pts[i]); un[i] = BorderGeom.Perp(dir[i]) * side; }
            var inner = new List<LayPt>(n);
            for (int i = 0; i < n; i++)
            {
                // End vertices take a plain offset. Interior vertices meet at the crossing of the
                // two offset lines, or take edge i's offset if those lines do not meet.
                if (i == 0) inner.Add(pts[0] + un[0] * d);
                else if (i == n - 1) inner.Add(pts[i] + un[n - 2] * d);
                else inner.Add(BorderGeom.LineX(pts[i - 1] + un[i - 1] * d, dir[i - 1], pts[i] + un[i] * d, dir[i], out var X) ? X : pts[i] + un[i] * d);
            }
            var br = new BorderResult { Inner = inner };
            for (int i = 0; i < n - 1; i++)
            {
                var poly4 = new List<LayPt> { pts[i], pts[i + 1], inner[i + 1], inner[i] };
                foreach (var piece in BorderLeg.Lay(pts[i], dir[i], un[i], d, poly4, p, rule))
                {
                    piece.Edge = i;
                    br.Pieces.Add(piece);
                }
                // Run is the mean of each segment's outer and inner lengths.
                br.Run += ((pts[i + 1] - pts[i]).Length + (inner[i + 1] - inner[i]).Length) / 2;
            }
            return br;
        }
    }
}
