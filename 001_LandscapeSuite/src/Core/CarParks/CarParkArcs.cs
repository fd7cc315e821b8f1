using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
using Rounded = LandscapeSuite.Core.CarParks.CarParkIslandBlock.Rounded;

namespace LandscapeSuite.Core.CarParks
{
    // Converge plan polylines to rounded "arc rings":
    //   Fit / FitOpen — recognise runs of points that are really a tangent circular arc and
    //              collapse them to ONE vertex + bulge.
    //   Straighten — take out vertices that join two straights almost in line.
    //   AbsorbStubs — merge short straight stubs that carry an arc on into that arc,
    //              re-solving its bulge.
    //   SmoothKinks — collapse runs of gently turning straights into one arc or chord.
    //   SmoothWaves — replace a wavy run of points with one fitted arc.
    public static class CarParkArcs
    {
        // ---- 1. point polyline -> minimal {vertex, bulge} ring ----
        // Greedy from each kept point: while three consecutive spans join tangentially,
        // take one more and ask whether all the points through it sit on one circle within
        // tol — if so replace them with a single vertex + bulge.
        public static Rounded Fit(IList<LayPt> pts, bool closed = true, double tol = 2.0)
        {
            // Near-duplicate points are cleaned out first, so no span shorter than the cleaning
            // tolerance reaches Smooth or OnArc.
            var r = new Rounded();
            var p = CarParkGeom.Clean(pts, 0.01);
            int n = p.Count;
            // With fewer than two points there is nothing to fit, so each point is returned as is
            // with a zero bulge.
            if (n < 2) { r.Pts.AddRange(p); foreach (var _ in p) r.Bulges.Add(0); return r; }
            // A closed ring has one span per point because the last point wraps back to the first.
            // An open line has one span fewer.
            int segs = closed ? n : n - 1;
            // The index wraps both ways, so P(-1) is the last point and P(n) is the first. This
            // lets runs on a closed ring cross the seam.
            Func<int, LayPt> P = i => p[((i % n) + n) % n];
            int start = 0;
            // If every join on the ring is smooth, no break is found and start stays 0.
            if (closed)
                for (int i = 0; i < n; i++)
                    if (!Smooth(P(i - 1), P(i), P(i + 1))) { start = i; break; } // start at a join, not mid-arc
            int t = 0;
            while (t < segs)
            {
                // Position t counts spans from start. Each pass emits exactly one vertex, and that
                // vertex owns the span or arc that leaves it.
                int i = start + t;
                // the longest arc run meeting the test: at least four positions (three
                // spans), every join smooth and every point on the fitted circle within tol
                int bestLen = 0; double bestB = 0;
                // A run of len spans covers len + 1 points, from i to i + len. It grows while
                // every inner join stays smooth and OnArc still holds. The first failure stops the
                // growth, so bestLen is the last length that passed.
                for (int len = 3; t + len <= segs; len++)
                {
                    bool ok = true;
                    for (int k = 1; k < len && ok; k++) ok = Smooth(P(i + k - 1), P(i + k), P(i + k + 1));
                    if (!ok || !OnArc(P, i, len, tol, out double b)) break;
                    bestLen = len; bestB = b;
                }
                // The run's first point becomes the vertex. Its bulge describes the whole arc to
                // P(i + bestLen), and the points in between are dropped.
                r.Pts.Add(P(i));
                if (bestLen >= 3)
                {
                    r.Bulges.Add(bestB);
                    // Skipping bestLen spans makes the arc's end point the next vertex, so
                    // consecutive arcs and straights share their end points.
                    t += bestLen;
                }
                else { r.Bulges.Add(0); t++; }
            }
            // An open line ends on its last point. That point owns no segment, so its bulge is 0.
            if (!closed) { r.Pts.Add(p[n - 1]); r.Bulges.Add(0); }
            return r;
        }

        // Open fit: same as Fit, then any vertex left joining a straight to a straight
        // almost in line (under 0.05 deg) is taken out.
        public static Rounded FitOpen(IList<LayPt> pts, double tol = 2.0)
        {
            var r = Fit(pts, closed: false, tol: tol);
            var o = new Rounded();
            int n = r.Pts.Count;
            for (int i = 0; i < n; i++)
            {
                // Only a vertex with straights on both sides is tested. Vertices next to an arc,
                // and the two end vertices, are always kept.
                if (i > 0 && i < n - 1 && Math.Abs(r.Bulges[i - 1]) < 1e-12 && Math.Abs(r.Bulges[i]) < 1e-12)
                {
                    // The incoming direction is taken from the last vertex kept, not from the
                    // original neighbour. A chain of tiny bends therefore cannot add up past 0.05
                    // deg unnoticed.
                    LayPt u = r.Pts[i] - o.Pts[o.Pts.Count - 1];
                    LayPt v = r.Pts[i + 1] - r.Pts[i];
                    if (u.Length > 1e-9 && v.Length > 1e-9 && Math.Abs(Math.Atan2(u.Cross(v), u.Dot(v))) < 0.05 * Math.PI / 180)
                        continue;
                }
                o.Pts.Add(r.Pts[i]); o.Bulges.Add(r.Bulges[i]);
            }
            // The last kept vertex may be one that owned a segment in the fit, so its bulge is
            // forced to 0.
            if (o.Bulges.Count > 0) o.Bulges[o.Bulges.Count - 1] = 0;   // last vertex owns no segment
            return o;
        }

        // Closed ring: a vertex joining a straight to a straight almost in line (under
        // 0.05 deg) is taken out. Returns the ring unchanged when fewer than three
        // vertices would remain.
        public static Rounded Straighten(Rounded f)
        {
            int n = f == null ? 0 : f.Pts.Count;
            // With three or fewer vertices there is nothing to remove without collapsing the ring.
            if (n < 4) return f;
            var o = new Rounded();
            for (int i = 0; i < n; i++)
            {
                // Vertex 0 is never tested, so the ring always keeps its first vertex. For i = n -
                // 1, the outgoing span wraps to vertex 0.
                if (i > 0 && Math.Abs(f.Bulges[i - 1]) < 1e-12 && Math.Abs(f.Bulges[i]) < 1e-12)
                {
                    LayPt u = f.Pts[i] - o.Pts[o.Pts.Count - 1];
                    LayPt v = f.Pts[(i + 1) % n] - f.Pts[i];
                    if (u.Length > 1e-9 && v.Length > 1e-9 && Math.Abs(Math.Atan2(u.Cross(v), u.Dot(v))) < 0.05 * Math.PI / 180)
                        continue;
                }
                o.Pts.Add(f.Pts[i]); o.Bulges.Add(f.Bulges[i]);
            }
            // If removals would leave fewer than three vertices, the input ring is returned
            // unchanged.
            return o.Pts.Count < 3 ? f : o;
        }


        // A straight stub of at most stubMm that carries an arc on, turning less than
        // maxTurnDeg from the arc's end tangent, is merged into the arc: the bulge is
        // re-solved through the arc's start, its middle and the stub's far end, and the
        // merge is kept only when the arc and the stub stay within 50 of the new circle.
        public static Rounded AbsorbStubs(Rounded f, double stubMm = 6000, double maxTurnDeg = 6)
        {
            int n = f == null ? 0 : f.Pts.Count;
            if (n < 4) return f;
            var pts = new List<LayPt>(f.Pts);
            var bul = new List<double>(f.Bulges);
            // Each pass applies at most one merge and then rescans from the start, because indices
            // shift after a removal. There are at most n passes.
            for (int pass = 0; pass < n && pts.Count >= 4; pass++)
            {
                bool changed = false;
                int old = pts.Count;
                for (int k = 0; k < old && !changed; k++)
                    // the stub after the arc, or the stub before it
                    foreach (var fwd in new[] { true, false })
                {
                    // Forward: the arc ends at vertex k and the stub leaves it. Backward: the stub
                    // ends at vertex k and the arc starts there. In both cases vertex k is the
                    // join that gets removed.
                    int arc   = fwd ? (k - 1 + old) % old : k;          // the bulge being grown
                    int stub  = fwd ? k : (k - 1 + old) % old;          // the vertex it absorbs
                    // The arc side must carry a bulge and the stub side must be straight. Any
                    // other pairing is skipped.
                    if (Math.Abs(bul[arc]) < 1e-9 || Math.Abs(bul[stub]) > 1e-12) continue;
                    LayPt s0 = pts[stub], s1 = pts[(stub + 1) % old];
                    if (CarParkGeom.Dist(s0, s1) > stubMm || CarParkGeom.Dist(s0, s1) < 1e-6) continue;
                    LayPt q0 = pts[arc], q1 = pts[(arc + 1) % old];
                    // The included angle is four times the arctangent of the bulge. For example, a
                    // bulge of 0.414 gives about 90 deg.
                    double theta = 4 * Math.Atan(bul[arc]);
                    double h1 = Math.Atan2(q1.Y - q0.Y, q1.X - q0.X);
                    // The tangent at the arc's end is the chord heading plus half the sweep. Its
                    // start tangent is the chord heading minus half the sweep, which is the side
                    // the backward stub meets.
                    double aEnd = fwd ? h1 + theta / 2 : h1 - theta / 2;
                    // the stub must leave the arc's end tangent by less than maxTurnDeg
                    double turn = Math.Atan2(s1.Y - s0.Y, s1.X - s0.X) - aEnd;
                    while (turn > Math.PI) turn -= 2 * Math.PI;
                    while (turn < -Math.PI) turn += 2 * Math.PI;
                    if (Math.Abs(turn) * 180 / Math.PI >= maxTurnDeg) continue;
                    var ch = Sample(new Rounded { Pts = new List<LayPt> { q0, q1 }, Bulges = new List<double> { bul[arc], 0 } }, 2.0);
                    // The last sampled point is dropped before the middle sample is picked. That
                    // middle sample then anchors the re-solved circle.
                    ch = ch.Take(ch.Count - 1).ToList();
                    LayPt mid = ch[ch.Count / 2];
                    LayPt na = fwd ? q0 : s0, nb = fwd ? s1 : q1;
                    // The new circle runs through the outer end of the arc, the old arc's
                    // midpoint, and the far end of the stub. The merge is accepted only if the old
                    // arc samples and the stub's ends and midpoint all stay within 50 of it.
                    if (BulgeThrough(na, mid, nb, out LayPt ctr, out double rad) is double b2
                         && !double.IsNaN(b2)
                         && new List<LayPt>(ch) { s0, (s0 + s1) * 0.5, s1 }
                              .All(p => Math.Abs(CarParkGeom.Dist(p, ctr) - rad) < 50))
                    {
                        // Vertex k - 1 now starts the merged arc. It is the arc vertex going
                        // forward, or the stub vertex going backward.
                        int prev = (k - 1 + old) % old;
                        bul[prev] = b2;
                        pts.RemoveAt(k); bul.RemoveAt(k);
                        changed = true;
                        break;
                    }
                }
                if (!changed) break;
            }
            // If merges would leave fewer than three vertices, the input ring is returned.
            return pts.Count < 3 ? f : new Rounded { Pts = pts, Bulges = bul };
        }
        /// <summary>
        /// This solves the circle through three points and returns the bulge that sweeps p0 to p1
        /// by way of m. It returns NaN when the points are collinear or the sweep is half a circle
        /// or more.
        /// </summary>
        static double BulgeThrough(LayPt p0, LayPt m, LayPt p1, out LayPt centre, out double radius)
        {
            centre = default; radius = 0;
            double x0 = p0.X, y0 = p0.Y, x1 = m.X, y1 = m.Y, x2 = p1.X, y2 = p1.Y;
            double d = 2 * (x0 * (y1 - y2) + x1 * (y2 - y0) + x2 * (y0 - y1));
            if (Math.Abs(d) < 1e-9) return double.NaN;              // collinear: no circle through them
            double a0 = x0 * x0 + y0 * y0, a1 = x1 * x1 + y1 * y1, a2 = x2 * x2 + y2 * y2;
            double cx = (a0 * (y1 - y2) + a1 * (y2 - y0) + a2 * (y0 - y1)) / d;
            double cy = (a0 * (x2 - x1) + a1 * (x0 - x2) + a2 * (x1 - x0)) / d;
            centre = new LayPt(cx, cy);
            radius = Math.Sqrt((x0 - cx) * (x0 - cx) + (y0 - cy) * (y0 - cy));
            double t0 = Math.Atan2(y0 - cy, x0 - cx);
            double tM = Math.Atan2(y1 - cy, x1 - cx);
            double t1 = Math.Atan2(y2 - cy, x2 - cx);
            Func<double, double> norm = t => { while (t > Math.PI) t -= 2 * Math.PI; while (t <= -Math.PI) t += 2 * Math.PI; return t; };
            double tM0 = norm(tM - t0), t10 = norm(t1 - t0);
            double sweep = t10;
            // The short way from p0 to p1 is kept only if m lies on it. Otherwise the arc goes
            // round the other side.
            if (Math.Sign(tM0) != Math.Sign(t10) || Math.Abs(tM0) > Math.Abs(t10))
                sweep = t10 > 0 ? t10 - 2 * Math.PI : t10 + 2 * Math.PI;
            if (Math.Abs(sweep) >= Math.PI) return double.NaN;
            // The bulge is tan(sweep / 4). For example, a quarter circle of pi/2 gives about
            // 0.414.
            return Math.Tan(sweep / 4);
        }

        // Runs of vertices that each join two straights with a turn under maxTurnDeg are
        // collapsed: from the straight before the run to the straight after it one arc
        // through the run's middle vertex (when all turns share one sense), else one chord.
        // Where any replaced vertex lies more than 50 off that arc or chord, the run stays
        // as it was.
        public static Rounded SmoothKinks(Rounded f, double maxTurnDeg = 6.0)
        {
            int n = f == null ? 0 : f.Pts.Count;
            if (n < 4) return f;
            Func<int, double> Dir = i =>
            {
                LayPt a = f.Pts[((i - 1) + n) % n], b = f.Pts[((i) + n) % n], c = f.Pts[((i + 1) + n) % n];
                LayPt u = b - a, v = c - b;
                if (u.Length < 1e-9 || v.Length < 1e-9) return 0;
                return Math.Atan2(u.Cross(v), u.Dot(v)) * 180 / Math.PI;
            };
            Func<int, bool> IsStraight = i => Math.Abs(f.Bulges[((i % n) + n) % n]) < 1e-12;
            var good = new bool[n];
            for (int i = 0; i < n; i++)
                good[i] = IsStraight(i - 1) && IsStraight(i) && Math.Abs(Dir(i)) < maxTurnDeg;
            // If every vertex is good, there is no kept vertex to anchor a run.
            if (good.All(x => x) || !good.Any(x => x)) return f;                    // nothing to collapse, or no run boundary
            // The walk starts at a non-good vertex, so every collapsed run lies between two kept
            // vertices and never crosses the seam.
            int k0 = Array.FindIndex(good, x => !x);                                 // start at a boundary between runs

            var r = new Rounded();
            int pos = 0;
            while (pos < n)
            {
                int a = (k0 + pos) % n;
                int j = pos + 1; while (j < n && good[(k0 + j) % n]) j++;            // consecutive good = j - pos - 1
                int len = j - pos - 1;
                r.Pts.Add(f.Pts[a]);
                if (len == 0) { r.Bulges.Add(f.Bulges[a]); pos = j; continue; }      // no run follows this vertex: keep
                // A is the kept vertex before the run, and B is the next non-good vertex after it.
                // A single new segment from A to B replaces the run.
                LayPt A = f.Pts[a], B = f.Pts[(k0 + j) % n], mid = f.Pts[(k0 + pos + 1 + len / 2) % n];
                double tot = 0;
                bool okArc = true;
                int sense = 0;
                for (int k = pos + 1; k < j; k++)
                {
                    double d = Dir((k0 + k) % n);
                    int sg = Math.Abs(d) < 1e-6 ? 0 : Math.Sign(d);
                    if (sg != 0) { if (sense == 0) sense = sg; else if (sg != sense) okArc = false; }
                    tot += d;
                }
                double turnBulge = 0;
                bool keep = false;
                // If the turns change sense, or the total turn is under 0.01 deg, the chord test
                // below is used instead of an arc.
                if (okArc && Math.Abs(tot) > 0.01)
                {
                    double Ax = A.X, Ay = A.Y, Mx = mid.X, My = mid.Y, Bx = B.X, By = B.Y;
                    double dq = 2 * (Ax * (My - By) + Mx * (By - Ay) + Bx * (Ay - My));
                    if (Math.Abs(dq) > 1e-9)
                    {
                        double cx = ((Ax * Ax + Ay * Ay) * (My - By) + (Mx * Mx + My * My) * (By - Ay) + (Bx * Bx + By * By) * (Ay - My)) / dq;
                        double cy = ((Ax * Ax + Ay * Ay) * (Bx - Mx) + (Mx * Mx + My * My) * (Ax - Bx) + (Bx * Bx + By * By) * (Mx - Ax)) / dq;
                        double t0 = Math.Atan2(Ay - cy, Ax - cx);
                        // Sweep from A to B around the circle through A, the middle vertex and B.
                        double t1 = Math.Atan2(By - cy, Bx - cx) - t0;
                        while (t1 > Math.PI) t1 -= 2 * Math.PI; while (t1 < -Math.PI) t1 += 2 * Math.PI;
                        // The sweep direction is forced to match the sign of the total turn.
                        if (Math.Sign(t1) != Math.Sign(tot)) t1 = t1 > 0 ? t1 - 2 * Math.PI : t1 + 2 * Math.PI;
                        // If the sweep is half a circle or more, the run is kept as it was.
                        if (Math.Abs(t1) < Math.PI) turnBulge = Math.Tan(t1 / 4); else keep = true;
                        // every replaced vertex must lie on that circle within 50
                        double ctrLen = Math.Sqrt((Ax-cx)*(Ax-cx)+(Ay-cy)*(Ay-cy));
                        for (int k = pos + 1; k < j && !keep; k++)
                        {
                            LayPt v = f.Pts[(k0 + k) % n];
                            double vLen = Math.Sqrt((v.X-cx)*(v.X-cx)+(v.Y-cy)*(v.Y-cy));
                            if (Math.Abs(vLen - ctrLen) > 50) keep = true;
                        }
                    }
                    else keep = true;
                }
                else
                {
                    // chord: every replaced vertex must lie within 50 of it
                    for (int k = pos + 1; k < j && !keep; k++)
                        if (CarParkGeom.SegDist(f.Pts[(k0 + k) % n], A, B) > 50) keep = true;
                }
                if (keep)
                {
                    // When the run is kept, the original vertices and bulges are copied back
                    // unchanged.
                    r.Bulges.Add(f.Bulges[a]);
                    for (int k = pos + 1; k < j; k++) { r.Pts.Add(f.Pts[(k0 + k) % n]); r.Bulges.Add(f.Bulges[(k0 + k) % n]); }
                }
                else r.Bulges.Add(turnBulge);
                pos = j;
            }
            if (r.Pts.Count < 3) return f;
            return r;
        }

        // ---- wavy-path post-pass ----
        // A run of vertices turning both ways by at least minBackDeg each side, no single
        // turn over 100 deg and no longer than maxRunMm, is replaced by one arc (or a
        // straight) from its first to its last vertex, fitted to the run's vertices and span
        // midpoints and accepted only when none strays more than maxDevMm. With open given,
        // the ground 300 outside each vertex and each span, and every point of the new arc
        // outside the polygon, must be open. The longest run goes first, up to 20 passes;
        // a replacement that self-intersects ends the passes.
        public static List<LayPt> SmoothWaves(IList<LayPt> poly, Func<LayPt, bool> open = null,
            double maxDevMm = 750, double maxRunMm = 30000, double minBackDeg = 8)
        {
            // Callers always get a new list, or null when given null.
            if (poly == null || poly.Count < 4) return poly == null ? null : new List<LayPt>(poly);
            var p = CarParkGeom.Clean(poly, 1.0);
            bool cw = CarParkGeom.SignedArea(p) < 0;
            // Working counter-clockwise makes a positive turn a left turn. It also makes the
            // right-hand normal point outside the polygon. The original direction is restored at
            // the end.
            if (cw) p.Reverse();
            for (int pass = 0; pass < 20; pass++)
            {
                int n = p.Count;
                if (n < 5) break;
                double[] dir = new double[n];
                for (int i = 0; i < n; i++)
                {
                    LayPt u = p[i] - p[(i - 1 + n) % n], v = p[(i + 1) % n] - p[i];
                    dir[i] = (u.Length < 1e-9 || v.Length < 1e-9) ? 0 : Math.Atan2(u.Cross(v), u.Dot(v)) * 180 / Math.PI; // + = left (CCW in plan)
                }
                Func<int, LayPt> P = i => p[((i % n) + n) % n];
                // This is the unit bisector at vertex i, flipped to the outer side. For a
                // straight-through vertex it falls back to the right normal.
                Func<int, LayPt> tan = i => { LayPt u = P(i) - P(i - 1), v = P(i + 1) - P(i); u *= 1 / Math.Max(1e-9, u.Length); v *= 1 / Math.Max(1e-9, v.Length); LayPt b = u - v; if (b.Length < 1e-9) b = new LayPt(v.Y, -v.X); else b *= 1 / b.Length; if (u.Cross(v) < 0) b *= -1; return b; }; // bisector, outer side

                int bi = -1, bL = 0; double bd = 0, bb = 0;
                for (int i = 0; i < n; i++)
                {
                    double hold = 0, back = 0, run = 0;
                    // A candidate runs from P(i) to P(i + L), covering L spans with inner vertices
                    // i+1 to i+L-1. The turn at each inner vertex is added as the run grows.
                    for (int L = 1; L < n - 2; L++)
                    {
                        run += CarParkGeom.Dist(P(i + L - 1), P(i + L));
                        if (run > maxRunMm) break;
                        if (L >= 2)
                        {
                            double dv = dir[(i + L - 1) % n];
                            if (Math.Abs(dv) > 100) break;       // a sharp turn ends the run rather than being skipped through
                            // Back sums the left turns and hold sums the right turns. A wave needs
                            // at least minBackDeg in both directions.
                            if (dv > 0) back += dv; else hold -= dv;
                        }
                        // bL stores the number of inner vertices. Only runs at least as long as
                        // the best found so far are considered.
                        if (L >= 3 && Math.Min(back, hold) >= minBackDeg && L - 1 >= bL)
                        {
                            LayPt A0 = P(i), B0 = P(i + L);
                            double d = CarParkGeom.Dist(A0, B0);
                            // The chord is too short to fit, but a longer run from the same i may
                            // still pass, so this continues rather than breaks.
                            if (d < 500) continue;
                            LayPt u = (B0 - A0) * (1 / d), no = new LayPt(-u.Y, u.X);
                            // The fit samples are all points strictly after A0, plus every span
                            // midpoint.
                            var middles = Enumerable.Range(0, L).SelectMany(j => { LayPt q0 = P(i + j), q1 = P(i + j + 1); return new[] { q0, (q0 + q1) * 0.5 }; }).Skip(1).ToList();
                            double s2 = 0, s = 0; bool linear = true;
                            foreach (var q in middles)
                            {
                                double uq = (q - A0).Dot(u) / d, vq = (q - A0).Dot(no);
                                if (uq < -0.02 || uq > 1.02) { linear = false; break; }
                                // The weight 4u(1-u) is the parabola that is 0 at both ends and 1
                                // at the middle. N is its least-squares height off the chord.
                                double wq = 4 * uq * (1 - uq);
                                s2 += vq * wq; s += wq * wq;
                            }
                            if (!linear || s < 1e-12) continue;
                            // The bulge is about twice the sagitta over the chord. For example, d
                            // = 10000 and N = 500 give k = -0.1, about -22.8 deg of sweep. The
                            // sign is flipped because a positive bulge bows to the right of A0→B0.
                            double N = s2 / s, k = -2 * N / d;
                            // Bulges above tan 15 deg, a sweep of about 60 deg, are refused.
                            if (Math.Abs(k) > Math.Tan(15 * Math.PI / 180)) continue;
                            // A sweep under 1 deg is treated as a straight.
                            if (Math.Abs(4 * Math.Atan(k)) < 1.0 * Math.PI / 180) k = 0;
                            double dev = 0;
                            if (k == 0)
                            { foreach (var q in middles) dev = Math.Max(dev, Math.Abs((q - A0).Dot(no))); }
                            else
                            {
                                double th = 4 * Math.Atan(k), R = d / (2 * Math.Sin(Math.Abs(th) / 2));
                                double apb = R * Math.Cos(Math.Abs(th) / 2);
                                LayPt M0 = (A0 + B0) * 0.5 + no * (th > 0 ? apb : -apb);
                                foreach (var q in middles) dev = Math.Max(dev, Math.Abs(CarParkGeom.Dist(q, M0) - R));
                            }
                            if (dev > maxDevMm) continue;
                            // When two runs are equally long, the one with the smaller deviation
                            // wins.
                            if (L - 1 == bL && bi >= 0 && dev >= bd) continue;
                            if (open != null)
                            {
                                bool ok = true;
                                for (int j = 1; j < L & ok; j++) if (!open(P(i + j) + tan(i + j) * 300)) ok = false;
                                for (int j = 0; j < L & ok; j++)
                                {
                                    LayPt a0 = P(i + j), a1 = P(i + j + 1), sg = a1 - a0; double tln = sg.Length;
                                    if (tln < 1e-9) continue;
                                    // The right normal of a counter-clockwise span points out of
                                    // the polygon.
                                    if (!open((a0 + a1) * 0.5 + new LayPt(sg.Y / tln, -sg.X / tln) * 300)) ok = false;
                                }
                                if (!ok) continue;
                                foreach (var q in ArcPts(A0, B0, k, 1000))
                               {
                                   // New arc points inside the current polygon are accepted
                                   // without asking open.
                                   if (CarParkGeom.InPoly(q, p) || open(q)) continue;
                                   ok = false;
                                   break;
                               }
                                if (!ok) continue;
                            }
                            bi = i; bL = L - 1; bd = dev; bb = k;
                        }
                    }
                }
                if (bi < 0) break;
                int im = bL + 1;
                LayPt A = P(bi), B = P(bi + im);
                var tail = new List<LayPt>();
                // The tail walks from B round the ring and ends back at A, since P(bi + n) is A.
                for (int j = 0; j <= n - im; j++) tail.Add(P(bi + im + j));
                // A step of 0 gives spans of at most 2 deg and 5 m. The endpoints are not
                // included, because the tail already holds both.
                var arc = ArcPts(A, B, bb, 0);
                var np = new List<LayPt>(tail); np.AddRange(arc);
                var cand = CarParkGeom.Clean(np, 1.0);
                // If a replacement would self-intersect or collapse, the current polygon is kept
                // and no further passes run.
                if (cand.Count < 3 || CarParkGeom.SelfIntersects(cand)) break;
                p = cand;
            }
            if (cw) p.Reverse();
            return p;
        }

        /// <summary>
        /// This returns only the interior points of the arc from A to B. A positive bulge puts the
        /// centre to the left of A→B.
        /// </summary>
        static List<LayPt> ArcPts(LayPt A, LayPt B, double bulge, double stepMm)
        {
            var outp = new List<LayPt>();
            double span = CarParkGeom.Dist(A, B);
            if (span < 1e-9) return outp;
            if (Math.Abs(bulge) < 1e-12)
            { if (stepMm > 0) { int sn = Math.Max(1, (int)Math.Ceiling(span / stepMm)); for (int i = 1; i < sn; i++) outp.Add(A + (B - A) * ((double)i / sn)); } return outp; }
            double th = 4 * Math.Atan(bulge);
            double R = span / (2 * Math.Sin(Math.Abs(th) / 2));
            double apex = R * Math.Cos(Math.Abs(th) / 2);
            LayPt u = (B - A) * (1 / span), no = new LayPt(-u.Y, u.X);
            LayPt M0 = (A + B) * 0.5 + no * (th > 0 ? apex : -apex);
            double a0 = Math.Atan2(A.Y - M0.Y, A.X - M0.X);
            int ns = stepMm > 0
                ? Math.Max(2, (int)Math.Ceiling(Math.Abs(th) * R / stepMm))
                : Math.Max(4, (int)Math.Ceiling(Math.Abs(th) * 180 / Math.PI / 2));   // <= 2 deg spans
            ns = Math.Max(ns, (int)Math.Ceiling(Math.Abs(th) * R / 5000));            // and spans of at most 5 m
            for (int i = 1; i < ns; i++)
            {
                double ang = a0 + th * i / ns;
                outp.Add(new LayPt(M0.X + R * Math.Cos(ang), M0.Y + R * Math.Sin(ang)));
            }
            return outp;
        }

        // Length of an open bulged polyline: chord for a straight, arc length for an arc.
        public static double LengthOpen(Rounded r)
        {
            double len = 0;
            for (int i = 0; i + 1 < r.Pts.Count; i++)
            {
                double d = CarParkGeom.Dist(r.Pts[i], r.Pts[i + 1]);
                double bu = Math.Abs(r.Bulges[i]);
                if (bu < 1e-12) { len += d; continue; }
                double th = 4 * Math.Atan(bu);
                // The radius is d / (2 sin(th/2)) and the arc length is that radius times th. For
                // example, a bulge of 1 gives th = pi and a length of pi · d / 2.
                len += d / (2 * Math.Sin(th / 2)) * th;
            }
            return len;
        }

        // ---- helpers ----

        // Do the spans a-b and b-c join smoothly: both between 0.01 and 6000 long, with a
        // small but non-zero turn between them?
        static bool Smooth(LayPt a, LayPt b, LayPt c)
        {
            LayPt v1 = b - a, v2 = c - b;
            double L1 = v1.Length, L2 = v2.Length;
            if (L1 < 0.01 || L2 < 0.01 || L1 > 6000 || L2 > 6000) return false;
            double turn = Math.Atan2(v1.Cross(v2), v1.Dot(v2));
            // The limit pi/15 is 12 deg. A turn of zero is not smooth, so a straight run never
            // counts as an arc.
            return Math.Abs(turn) > 1e-4 && Math.Abs(turn) < Math.PI / 15;     // 0.006-12 deg per join
        }

        // Do points[i..i+len] lie on one circle? On success returns the bulge (+ = left turn).
        static bool OnArc(Func<int, LayPt> P, int i, int len, double tol, out double bulge)
        {
            bulge = 0;
            // The circle is set by the run's first, middle and last points. The run holds len
            // spans and len + 1 points.
            LayPt a = P(i), m = P(i + len / 2), b = P(i + len);
            if (!Circle(a, m, b, out LayPt ctr, out double r)) return false;
            LayPt d1 = m - a; double ori = Math.Sign(d1.Cross(b - m));          // consistent turning direction
            // a genuine arc has spans of about one length: no span over 2.5 times the median
            var spans = new List<double>(len);
            for (int k = 0; k < len; k++) spans.Add(CarParkGeom.Dist(P(i + k), P(i + k + 1)));
            // For an even count, the median used is the upper middle value.
            var sp = new List<double>(spans); sp.Sort(); double med = sp[sp.Count / 2];
            foreach (double s in spans) if (s > 2.5 * med + 0.01) return false;
            for (int t = 0; t <= len; t++)
                if (Math.Abs(CarParkGeom.Dist(P(i + t), ctr) - r) > tol) return false;     // every point within tol
            for (int t = 0; t + 2 <= len; t++)
                if (Math.Sign((P(i + t + 1) - P(i + t)).Cross(P(i + t + 2) - P(i + t + 1))) != ori) return false; // keeps turning same way, no S
            double t0 = Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
            double t1 = Math.Atan2(b.Y - ctr.Y, b.X - ctr.X) - t0;
            while (t1 > Math.PI) t1 -= 2 * Math.PI; while (t1 <= -Math.PI) t1 += 2 * Math.PI;
            if (Math.Sign(t1) != ori) t1 += ori * 2 * Math.PI;                  // sweep in the traversed direction
            // A sweep over 342 deg is refused, as is a sweep under 0.25 deg.
            if (Math.Abs(t1) > 342.0 * Math.PI / 180) return false;              // 95% of 360: a near-complete circle is refused
            if (Math.Abs(t1) < 0.25 * Math.PI / 180) return false;               // under 0.25 deg: leave it straight
            bulge = Math.Tan(t1 / 4);
            return true;
        }

        static bool Circle(LayPt a, LayPt b, LayPt c, out LayPt ctr, out double r)
        {
            ctr = default; r = 0;
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-9) return false;
            double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
            ctr = new LayPt((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
                             (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
            r = CarParkGeom.Dist(a, ctr);
            // nearly collinear points give a huge radius: refused
            return r < 1e9;
        }


        public static List<LayPt> Sample(Rounded r, double stepDeg = 5.0) => CarParkIslandBlock.Sample(r, stepDeg);
        public static Rounded World(Rounded r, LayPt origin, double rot)
        {
            return new Rounded { Pts = CarParkIslandBlock.World(r.Pts, origin, rot), Bulges = new List<double>(r.Bulges) };
        }
    }
}
