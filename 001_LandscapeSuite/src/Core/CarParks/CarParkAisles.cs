using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    public static class CarParkAisles
    {
        // How the edges of the aisles are marked, and how wide that edge is.
        public const string EdgesNone = "None", EdgesRaised = "Raised", EdgesPainted = "Painted";
        public static readonly string[] EdgeChoices = { EdgesNone, EdgesRaised, EdgesPainted };
        public static double EdgeW(CarParkSpec spec, CarParkProfile p)
        {
            string k = spec == null ? EdgesNone : spec.AisleEdges;
            if (k == EdgesRaised) return Math.Max(0, p["aisle_kerb"]);
            if (k == EdgesPainted) return Math.Max(0, p["aisle_paint"]);
            return 0;
        }

        // What splits a two-way aisle: a divider, a line, or an island.
        public const string MiddleDivider = "Divider", MiddleLine = "Line", MiddleIsland = "Island";
        public static readonly string[] MiddleChoices = { MiddleDivider, MiddleLine, MiddleIsland };
        public static double MiddleW(CarParkSpec spec, CarParkProfile p)
        {
            // A null spec or an empty BendMiddle counts as a divider.
            string k = spec != null && !string.IsNullOrEmpty(spec.BendMiddle) ? spec.BendMiddle : MiddleDivider;
            if (k == MiddleLine) return 0;
            // An island takes the spec's strip width when that is positive, and otherwise the
            // profile's strip_w.
            if (k == MiddleIsland) return spec != null && spec.StripMm > 0 ? spec.StripMm : Math.Max(0, p["strip_w"]);
            return Math.Max(0, p["bend_divider"]);
        }

        // The width a bend needs: the drivable surface, plus the middle on a two-way bend and
        // the kerbs at either edge when the aisles have marked edges.
        public static double BendLane(CarParkSpec spec, CarParkProfile p, bool twoWay, out double kin, out double kout, out double mid)
        {
            double rin = Math.Max(0, p["bend_r_in"]);
            double full = twoWay ? p["bend_2w"] : p["bend_1w"];
            double rfull = twoWay ? p["bend_r_out_2w"] : p["bend_r_out_1w"];
            // A turning lane narrower than its outer radius minus the inner one could not hold the
            // turn, so the larger of the two is used.
            double need = Math.Max(full, rfull - rin);
            mid = twoWay ? MiddleW(spec, p) : 0;   // one-way: nothing splits the lane
            bool kd = spec != null && (spec.AisleEdges == EdgesRaised || spec.AisleEdges == EdgesPainted);
            kin = kd ? Math.Max(0, p["bend_kerb_in"]) : 0;    // the carriageway's own kerbs
            kout = kd ? Math.Max(0, p["bend_kerb_out"]) : 0;
            return need + mid + kin + kout;    // drivable surface + middle + kerbs
        }

        static LayPt Unit(LayPt v) { return LandscapeSuite.Core.Borders.BorderGeom.Unit(v); }

        // A bend for one vehicle turning between two aisles that meet at o.
        //   d1, d2 - unit directions along each aisle, away from o
        //   w1, w2 - the lane width the bend gives each aisle
        //   a1, a2 - each aisle's own width; where the lane is wider, the bend widens back along it
        //   r      - the inner radius
        // Null where the two aisles are too near parallel to bend between.
        public static AisleBend Make(LayPt o, LayPt d1, LayPt d2, double w1, double w2, double a1, double a2, double r,
            double kin = 0, double kout = 0, double mid = -1, string middleKind = "")
        {
            double c = d1.Dot(d2);
            double s = Math.Abs(d1.Cross(d2));    // sin of the angle between them
            // Below half a degree (sin of pi/360) the divisions by s further down would send the
            // centre off towards infinity.
            if (s < Math.Sin(Math.PI / 360)) return null;
            r = Math.Max(0, r);

            LayPt e1 = Unit(d2 - d1 * c), e2 = Unit(d1 - d2 * c);   // normals, one per aisle
            // The centre sits w2 + r off aisle 1's line and w1 + r off aisle 2's line. Moving
            // along d1 changes the distance from aisle 2's line by s per unit, hence the division
            // by s. At a right angle, with w1 = w2 = 6000 and r = 3000, the centre is 9000 along
            // each aisle.
            LayPt ctr = o + d1 * ((w2 + r) / s) + d2 * ((w1 + r) / s);
            // t1 and t2 are the centre's feet on each aisle line, which is where the inner arc
            // touches that aisle.
            LayPt t1 = o + d1 * (ctr - o).Dot(d1), t2 = o + d2 * (ctr - o).Dot(d2);
            LayPt outer1 = t1 + e1 * w1, outer2 = t2 + e2 * w2;
            // The lead-in is the part of the bend lane wider than the aisle itself. It is zero
            // when the aisle is at least as wide as the lane.
            double iw1 = Math.Max(0, w1 - a1), iw2 = Math.Max(0, w2 - a2);
            LayPt inner1 = t1 + d1 * iw1, inner2 = t2 + d2 * iw2;
            LayPt jn1 = inner1 + e1 * Math.Min(a1, w1), jn2 = inner2 + e2 * Math.Min(a2, w2);

            double a0 = Math.Atan2(outer1.Y - ctr.Y, outer1.X - ctr.X);
            double a1e = Math.Atan2(outer2.Y - ctr.Y, outer2.X - ctr.X);
            double c0 = Math.Atan2(o.Y - ctr.Y, o.X - ctr.X);
            double sweep = Norm(a1e - a0);
            // Atan2 alone cannot tell which way round the arc runs; if the short sweep's midpoint
            // faces more than 90 degrees away from o, the arc is going the wrong way, so it is
            // taken the long way round instead.
            if (Math.Abs(Norm(a0 + sweep / 2 - c0)) > Math.PI / 2) sweep -= 2 * Math.PI * Math.Sign(sweep);
            List<LayPt> arcIn = ArcPts(ctr, r, a0, sweep);

            AisleBend b = new AisleBend { At = o, R = r, Lane = Math.Max(w1, w2), Widened = iw1 > 1 || iw2 > 1 };
            var outline = new List<LayPt> { o, inner1 };
            if (iw1 > 1) outline.Add(jn1);          // lead-in straight
            outline.AddRange(arcIn);
            if (iw2 > 1) outline.Add(jn2);          // lead-out straight
            outline.Add(inner2);
            b.Region = CarParkGeom.Clean(outline, 1);
            b.InnerArc = arcIn;

            // The kerbs at the inner and outer edge, `kin`/`kout` wide; `mid` asks for the
            // middle, centred on the carriageway the kerbs leave.
            if (kin > 0 || kout > 0)
            {
                if (kin > 0) b.KerbIn = Sector(ctr, r, r + kin, a0, sweep);
                if (kout > 0)
                {
                    // The outer kerb's tip lies on the bisector, kout off both aisle lines, which
                    // gives the same 1/s scaling as the centre.
                    LayPt et = o + d1 * (kout / s) + d2 * (kout / s);
                    b.KerbOut = CarParkGeom.Clean(new List<LayPt> { inner1, o, inner2, inner2 + e2 * kout, et, inner1 + e1 * kout }, 1);
                }
            }
            if (mid >= 0)
            {
                // kin and kout are taken off the narrower lane. The middle is centred on the width
                // the kerbs leave, not on the full lane.
                double carW = Math.Min(w1, w2) - kin - kout;     // what the kerbs leave, lane to lane
                double mr = r + kin + carW / 2;
                b.MidLine = ArcPts(ctr, mr, a0, sweep);
                b.MiddleKind = middleKind;
                if (mid > 0) b.Middle = Sector(ctr, mr - mid / 2, mr + mid / 2, a0, sweep);
            }
            return b;
        }

        // Fits a bend, and where it does not fit, the largest radius that does.
        public static AisleBend Fit(LayPt o, LayPt d1, LayPt d2, double w1, double w2, double a1, double a2, double need,
            Func<AisleBend, bool> ok, double kin = 0, double kout = 0, double mid = -1, string middleKind = "")
        {
            AisleBend b = Make(o, d1, d2, w1, w2, a1, a2, need, kin, kout, mid, middleKind);
            if (b == null) return null;
            b.Need = need;
            if (ok == null || ok(b)) return b;

            // A bend at radius 0 is the smallest this can make. If even that fails, it is returned
            // marked Tight with R = 0, and no search follows.
            AisleBend nb = Make(o, d1, d2, w1, w2, a1, a2, 0, kin, kout, mid, middleKind);
            nb.Need = need;
            nb.Tight = true;
            if (!ok(nb)) return nb;

            double lo = 0, hi = need;
            // 14 halvings leave the bracket at need / 16384. For a need of 16384 that is about 1
            // unit.
            for (int i = 0; i < 14; i++)
            {
                double m = (lo + hi) / 2;
                AisleBend t = Make(o, d1, d2, w1, w2, a1, a2, m, kin, kout, mid, middleKind);
                if (ok(t)) { lo = m; nb = t; } else hi = m;
            }
            nb.Need = need;
            nb.Tight = true;
            // The reported radius is rounded down to a multiple of 10, so it never shows more than
            // the radius that was checked. The geometry stays that of the last bend that passed.
            nb.R = Math.Floor(lo / 10) * 10;
            return nb;
        }

        // Whether every corner of q and the middle of every edge lie inside the site and, with
        // s > 0, no nearer its edge than s (less 50).
        public static bool Inside(CarParkRegion site, IList<LayPt> q, double s)
        {
            int n = q.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt a = q[i], mid = (q[i] + q[(i + 1) % n]) * 0.5;
                if (!site.Contains(a) || !site.Contains(mid)) return false;
                // The 50 slack lets a point lie up to 50 nearer the edge than s without failing
                // the check.
                if (s > 0 && (site.DistToEdge(a) < s - 50 || site.DistToEdge(mid) < s - 50)) return false;
            }
            return true;
        }

        static double Norm(double a) { while (a > Math.PI) a -= 2 * Math.PI; while (a <= -Math.PI) a += 2 * Math.PI; return a; }

        static List<LayPt> ArcPts(LayPt c, double r, double a0, double sweep)
        {
            List<LayPt> p = new List<LayPt>();
            // A radius under 1 reduces the arc to its centre point, so a zero-radius bend is a
            // sharp corner.
            if (r < 1) { p.Add(c); return p; }
            // This gives one segment per 5 degrees (pi/36), with at least 2 segments, so even a
            // tiny sweep has a midpoint.
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
            for (int i = 0; i <= steps; i++)
            {
                double a = a0 + sweep * i / steps;
                p.Add(new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return p;
        }

        // An annular sector - the lane of a bend, or any band between two arcs that share a
        // centre - as a closed outline: outer edge one way, inner edge back the other.
        static List<LayPt> Sector(LayPt c, double r0, double r1, double a0, double sweep)
        {
            List<LayPt> outer = new List<LayPt>(ArcPts(c, Math.Max(0, r1), a0, sweep));
            List<LayPt> inner = ArcPts(c, Math.Max(0, r0), a0, sweep);
            inner.Reverse();
            outer.AddRange(inner);
            return CarParkGeom.Clean(outer, 1);
        }

        // The bends round a ring of aisles A wide: O1 is one edge of the ring, O2 (when it has
        // as many vertices) the other. Gentle turns become curves, widened where their radius
        // is small and tapered back along the edges either side; sharp turns become corners.
        internal static List<AisleBend> Ring(List<LayPt> O1, List<LayPt> O2, double A, CarParkRegion site, double s,
            CarParkProfile p, CarParkSpec spec)
        {
            List<AisleBend> list = new List<AisleBend>();
            if (O1 == null || O1.Count < 3) return list;
            double kin, kout, mid;
            double rin = Math.Max(0, p["bend_r_in"]);
            // A ring is always treated as two-way, and its bend surface is never narrower than the
            // ring's own width A.
            double surface = Math.Max(A, BendLane(spec, p, true, out kin, out kout, out mid));
            string middleKind = spec != null && !string.IsNullOrEmpty(spec.BendMiddle) ? spec.BendMiddle : MiddleDivider;
            int n = O1.Count;
            bool ccw = CarParkGeom.SignedArea(O1) > 0;
            bool hasOuter = O2 != null && O2.Count == n;
            Func<AisleBend, bool> inSite = b => Inside(site, b.Region, s);
            Func<AisleBend, bool> inRing = b =>
            {
                if (!inSite(b)) return false;
                foreach (LayPt q in b.Region)
                    if (!CarParkGeom.InPoly(q, O1) && EdgeDist(q, O1) > 5) return false;
                return true;
            };
            AisleBend tightest = null;
            double widened = Math.Max(A, surface - Math.Max(0, mid));
            // When the profile gives no positive threshold, curves under radius 30000 are widened.
            double widenBelow = p["bend_widen_below_r"] > 0 ? p["bend_widen_below_r"] : 30000;
            double rate = 0.2;
            double[] lane = new double[n];
            bool[] sharpAt = new bool[n];
            double[] radius = new double[n];
            for (int i = 0; i < n; i++)
            {
                LayPt prev = O1[(i - 1 + n) % n], cur = O1[i], next = O1[(i + 1) % n];
                LayPt u = Unit(cur - prev), w = Unit(next - cur);
                double turn = Math.Atan2(u.Cross(w), u.Dot(w));
                bool convex = ccw ? turn > 0 : turn < 0;
                // Turns over 20 degrees (pi/9) count as sharp corners. Turns under half a degree
                // count as straight, and neither kind is widened.
                sharpAt[i] = Math.Abs(turn) > Math.PI / 9;
                lane[i] = A;
                radius[i] = double.MaxValue;
                if (!sharpAt[i] && !(Math.Abs(turn) < Math.PI / 360))
                {
                    // The curve radius is estimated as half the summed neighbouring edge lengths
                    // over the turn angle, which treats the vertex as a sampled arc. On the convex
                    // side the lane's far edge sits `widened` further in, so that amount is taken
                    // off.
                    double rc = 0.5 * (CarParkGeom.Dist(prev, cur) + CarParkGeom.Dist(cur, next)) / Math.Abs(turn);
                    radius[i] = Math.Max(0, convex ? rc - widened : rc);
                    if (radius[i] < widenBelow) lane[i] = widened;
                }
            }
            double[] edgeLen = new double[n];
            for (int i = 0; i < n; i++) edgeLen[i] = CarParkGeom.Dist(O1[i], O1[(i + 1) % n]);

            // Each widened lane tapers back to A along the edges either side, at `rate`.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    if (!sharpAt[j] && !sharpAt[i]) lane[j] = Math.Max(lane[j], lane[i] - rate * edgeLen[i]);
                }
                for (int i = n - 1; i >= 0; i--)
                {
                    int j = (i + 1) % n;
                    if (!sharpAt[j] && !sharpAt[i]) lane[i] = Math.Max(lane[i], lane[j] - rate * edgeLen[i]);
                }
            }
            // The lane width at distance t along edge i.
            Func<int, double, double> laneAt = (i, t) =>
            {
                int j = (i + 1) % n;
                double l0 = sharpAt[i] ? A : lane[i];
                double l1 = sharpAt[j] ? A : lane[j];
                // The lane is the larger of the two tapers, one falling from each end, and is
                // never less than A. With lane[i] = A + 2000 and rate 0.2, the taper reaches A
                // 10000 along the edge.
                return Math.Max(A, Math.Max(l0 - rate * t, l1 - rate * (edgeLen[i] - t)));
            };

            for (int i = 0; i < n; i++)
            {
                LayPt prev = O1[(i - 1 + n) % n], v = O1[i], next = O1[(i + 1) % n];
                LayPt u = Unit(v - prev), w = Unit(next - v);
                double turn = Math.Atan2(u.Cross(w), u.Dot(w));
                bool convex = ccw ? turn > 0 : turn < 0;
                bool sharp = Math.Abs(turn) > Math.PI / 9;
                if (!sharp)
                {
                    int back = (i - 1 + n) % n;
                    double halfBack = edgeLen[back] / 2, halfAhead = edgeLen[i] / 2;
                    double widest = A;
                    List<double> ahead = new List<double> { 0, halfAhead };
                    // These are the points where a taper reaches A. Sampling them, as well as 0
                    // and the half edge, catches the outline's kinks.
                    foreach (double t in new[] { (lane[i] - A) / rate, edgeLen[i] - (lane[(i + 1) % n] - A) / rate })
                        if (t > 0 && t < halfAhead) ahead.Add(t);
                    List<double> behind = new List<double> { 0, halfBack };
                    foreach (double t in new[] { (lane[i] - A) / rate, edgeLen[back] - (lane[back] - A) / rate })
                        if (t > 0 && t < halfBack) behind.Add(t);
                    ahead.Sort();
                    behind.Sort();
                    foreach (double t in ahead) widest = Math.Max(widest, laneAt(i, t));
                    foreach (double t in behind) widest = Math.Max(widest, laneAt(back, edgeLen[back] - t));
                    bool bent = Math.Abs(turn) >= Math.PI / 360;
                    // Where nothing is widened and the line is straight there is no bend. That
                    // also ends any run of tight curves.
                    if (widest <= A + 1 && !bent)
                    {
                        tightest = null;
                        continue;
                    }

                    double sideSign = ccw ? 1 : -1;
                    LayPt nu = new LayPt(-u.Y, u.X) * sideSign, nw = new LayPt(-w.Y, w.X) * sideSign;
                    LayPt bis = Unit(nu + nw);
                    // The floor of 0.2 keeps the mitre (lane / cosHalf) to at most five times the
                    // lane width.
                    double cosHalf = Math.Max(0.2, bis.Dot(nu));
                    List<LayPt> edge = new List<LayPt>(), outer = new List<LayPt>();
                    for (int k = behind.Count - 1; k >= 0; k--)
                    {
                        double t = behind[k];
                        LayPt on = v - u * t;
                        edge.Add(on);
                        outer.Add(on + nu * laneAt(back, edgeLen[back] - t));
                    }
                    outer.Add(v + bis * (lane[i] / cosHalf));
                    for (int k = 0; k < ahead.Count; k++)
                    {
                        double t = ahead[k];
                        LayPt on = v + w * t;
                        edge.Add(on);
                        outer.Add(on + nw * laneAt(i, t));
                    }
                    // Reversing the outer edge lets edge followed by outer form one closed loop.
                    outer.Reverse();
                    edge.AddRange(outer);

                    AisleBend curve = new AisleBend { Kind = "ring curve", At = v, Need = rin, Lane = widest,
                        Widened = widest > A + 1, Region = CarParkGeom.Clean(edge, 1) };
                    curve.R = bent ? radius[i] : 0;
                    // Of a run of tight curves only the tightest one is marked.
                    if (bent && radius[i] < rin - 1)
                    {
                        curve.Tight = true;
                        // A curve that is no tighter than the run's current tightest one stays
                        // unmarked. A tighter curve takes the mark from the previous one.
                        if (tightest != null && tightest.R <= curve.R) curve.Tight = false;
                        else
                        {
                            if (tightest != null) tightest.Tight = false;
                            tightest = curve;
                        }
                    }
                    else tightest = null;
                    // A curve that is not widened still goes on the list, for its radius and tight
                    // flag, but it paves nothing.
                    if (!curve.Widened) curve.Region = new List<LayPt>();
                    curve.TwoWay = true;
                    list.Add(curve);
                }
                else if (convex)
                {
                    double half = Math.Abs(turn) / 2;
                    AisleBend b = Corner(v, u, w, rin, ccw ? 1 : -1);
                    if (b != null)
                    {
                        // This is the lane width measured across the mitre at the corner, with
                        // only the straight part (A - R) stretched by 1 / cos(half).
                        b.Lane = (A - b.R) / Math.Cos(half) + b.R;
                        b.TwoWay = true;
                        int side = ccw ? 1 : -1;
                        LayPt nu = new LayPt(-u.Y, u.X) * side, nw = new LayPt(-w.Y, w.X) * side;
                        LayPt bis = Unit(nu + nw);
                        double cosHalf = Math.Cos(half);
                        // The middle line runs at least 1000 past each tangent so that it joins
                        // the straight aisle.
                        double lead = Math.Max(1000, A - b.R);
                        Func<double, List<LayPt>> line = off => new List<LayPt>
                        {
                            b.TanA - u * lead + nu * off, v + bis * (off / cosHalf), b.TanB + w * lead + nw * off
                        };
                        b.MidLine = line(A / 2);
                        b.MiddleKind = middleKind;
                        if (mid > 0)
                        {
                            List<LayPt> l1 = line(A / 2 - mid / 2), l2 = line(A / 2 + mid / 2);
                            l2.Reverse(); l1.AddRange(l2);
                            b.Middle = CarParkGeom.Clean(l1, 0.5);
                        }
                        list.Add(b);
                        tightest = null;
                    }
                }
                else if (!hasOuter) tightest = null;
                else
                {
                    AisleBend round = RoundTurn(O1[i], O2[i], u, w, Math.Min(edgeLen[(i - 1 + n) % n], edgeLen[i]),
                        rin, A, ccw ? 1 : -1, mid, middleKind);
                    if (round != null)
                    {
                        list.Add(round);
                        tightest = null;
                    }
                    else
                    {
                        LayPt o = O2[i];
                        LayPt d1 = Unit(O2[(i - 1 + n) % n] - O2[i]), d2 = Unit(O2[(i + 1) % n] - O2[i]);
                        // Corners whose tighter turn could not be rounded fall back to a fillet
                        // bend on the O2 side.
                        AisleBend b = Fit(o, d1, d2, surface, surface, A, A, rin, convex ? inRing : inSite, kin, kout, mid, middleKind);
                        if (b != null)
                        {
                            b.Kind = "ring corner";
                            tightest = null;
                            b.TwoWay = true;
                            list.Add(b);
                        }
                    }
                }
            }
            return list;
        }

        internal static double TurnR(double need, double A) { return need + A; }

        // A corner turned with both edges of the lane on arcs about one centre: the edge at v1
        // on radius r1, the edge at v2 on r1 + A. Null where the legs are too short for a
        // radius of at least `need`, or the two arcs do not share their centre.
        internal static AisleBend RoundTurn(LayPt v1, LayPt v2, LayPt u, LayPt w, double legMin,
            double need, double A, int side, double mid, string mk)
        {
            double ty = Math.Abs(Math.Atan2(u.Cross(w), u.Dot(w)));
            if (ty < Math.PI / 180 || need <= 0) return null;
            double tan = Math.Tan(ty / 2);
            double r1 = TurnR(need, A);
            // Both arcs must fit in half the shorter leg. The outer tangent length is (r1 + A) *
            // tan(half-turn), so r1 shrinks until it fits.
            if ((r1 + A) * tan > legMin / 2) r1 = legMin / 2 / tan - A;   // keep the arc on the leg
            if (r1 < need - 1) return null;                    // too tight to be a real corner

            AisleBend cA = Corner(v1, u, w, r1, -side);        // the lane's two edges
            AisleBend cB = Corner(v2, u, w, r1 + A, -side);
            // The two edges share a centre only when v2 sits exactly A off v1 along the corner's
            // normal. Any other case gives no bend.
            if (cA == null || cB == null || CarParkGeom.Dist(cA.Centre, cB.Centre) > 5) return null;
            AisleBend b = new AisleBend { Kind = "ring corner", At = v1, R = r1, Need = need, Lane = A,
                TwoWay = true, Region = cA.Corner, Tip = cB.Corner, InnerArc = cA.InnerArc,
                Centre = cA.Centre, TanA = cA.TanA, TanB = cA.TanB, MiddleKind = mk };
            // The middle line and band follow the same arcs, carried on past each end.
            double lead = Math.Max(1000, A);
            Func<double, List<LayPt>> line = off =>
            {
                // v1 + (v2 - v1) * off / A moves the vertex across the lane in step with the
                // radius, so every offset line stays concentric.
                AisleBend bb = Corner(v1 + (v2 - v1) * (off / A), u, w, r1 + off, -side);
                if (bb == null) return null;
                List<LayPt> q = new List<LayPt> { bb.TanA - u * lead };
                q.AddRange(bb.InnerArc);
                q.Add(bb.TanB + w * lead);
                return q;
            };
            b.MidLine = line(A / 2);
            if (mid > 0 && mid < A)
            {
                List<LayPt> l1 = line(A / 2 - mid / 2), l2 = line(A / 2 + mid / 2);
                if (l1 != null && l2 != null)
                {
                    l2.Reverse(); l1.AddRange(l2);
                    b.Middle = CarParkGeom.Clean(l1, 0.5);
                }
            }
            return b;
        }

        internal static double CornerDepth(AisleBend b, LayPt p)
        {
            if (b == null || b.Corner == null) return 0;
            double th = CarParkGeom.Dist(b.At, b.TanA);
            if (th < 1) return 0;
            foreach (LayPt[] half in new[] { new[] { b.TanA, b.At }, new[] { b.TanB, b.At } })
            {
                LayPt u = (half[1] - half[0]) * (1 / th);
                double t = (p - half[0]).Dot(u);
                // Points more than 300 off a half's line, or more than 300 past the vertex along
                // it, belong to neither half. They have zero depth.
                if (Math.Abs((p - half[0]).Cross(u)) > 300) continue;   // off this half's line
                if (t <= 0 || t > th + 300) continue;                   // outside it
                return Math.Max(0, CarParkGeom.Dist(p, b.Centre) - b.R);
            }
            return 0;
        }

        // The distance from q to the nearest edge of poly.
        static double EdgeDist(LayPt q, IList<LayPt> poly)
        {
            double best = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
                best = Math.Min(best, CarParkGeom.SegDist(q, poly[i], poly[(i + 1) % poly.Count]));
            return best;
        }

        internal static List<AisleBend> Connectors(List<Seg> segs, List<List<LayPt>> conns,
            CarParkRegion R, double s, CarParkProfile p, CarParkSpec spec, bool twoWay)
        {
            List<AisleBend> list = new List<AisleBend>();
            double rin = Math.Max(0, p["bend_r_in"]);
            double kin, kout, mid;
            double surface = BendLane(spec, p, twoWay, out kin, out kout, out mid);
            string middleKind = spec != null && !string.IsNullOrEmpty(spec.BendMiddle) ? spec.BendMiddle : MiddleDivider;
            Func<AisleBend, bool> inSite = b => Inside(R, b.Region, s);
            foreach (List<LayPt> q in conns)
            {
                double qx0, qy0, qx1, qy1;
                CarParkGeom.Box(q, out qx0, out qy0, out qx1, out qy1);
                // Only connectors taller than they are wide are used. Their width is the row the
                // bend turns into.
                if (qx1 - qx0 > qy1 - qy0) continue;
                double row = qx1 - qx0;
                foreach (Seg d in segs)
                {
                    if (!d.Live) continue;
                    // The connector must span the aisle's whole length range, lie within its
                    // height, and have 1-unit slack on each test.
                    if (d.Lo > qx0 + 1 || d.Hi < qx1 - 1 || qy0 > d.Y0 + 1 || qy1 < d.Y1 - 1) continue;
                    double clear = d.Y1 - d.Y0;
                    bool freeTop = qy1 > d.Y1 + 100, freeBot = qy0 < d.Y0 - 100;
                    bool freeL = d.Lo < qx0 - 100, freeR = d.Hi > qx1 + 100;
                    foreach (double xd in new[] { -1.0, 1.0 })
                    {
                        if (xd < 0 ? !freeL : !freeR) continue;
                        foreach (double yd in new[] { 1.0, -1.0 })
                        {
                            if (yd > 0 ? !freeTop : !freeBot) continue;
                            LayPt o = new LayPt(xd < 0 ? qx1 : qx0, yd > 0 ? d.Y0 : d.Y1);
                            LayPt d1 = new LayPt(xd, 0), d2 = new LayPt(0, yd);
                            // A bend is only made where one side of the connector is open and the
                            // opposite side is closed. When both sides are open, the traffic has
                            // no need to turn there.
                            if ((xd < 0 ? freeR : freeL)) continue;    // the away side is clear, needs nothing
                            if ((yd > 0 ? freeBot : freeTop)) continue; // the far end is clear, needs nothing
                            // Both lanes are widened to at least the aisle's clear height and the
                            // connector's row width, so the bend never narrows either one.
                            double surf = Math.Max(surface, Math.Max(clear, row));
                            AisleBend b = Fit(o, d1, d2, surf, surf, clear, row, rin,
                                inSite, kin, kout, twoWay ? mid : -1, middleKind);
                            // A tight result that still sticks out of the site even at its
                            // smallest radius is dropped.
                            if (b == null || (b.Tight && !inSite(b))) continue;
                            b.Kind = "connector"; b.Fill = FillOf(b, o, d1, d2);
                            b.TwoWay = twoWay;
                            list.Add(b);
                        }
                    }
                }
            }
            return list;
        }

        // The area between a bend's inner arc and the corner its two ends square off to; null
        // where there is none worth drawing.
        internal static List<LayPt> FillOf(AisleBend b, LayPt o, LayPt d1, LayPt d2)
        {
            if (b == null || b.Region == null || b.Region.Count < 4) return null;
            // Leaving out the vertex, the first lead-in point and the last point, what remains
            // is the inner edge.
            var arc = new List<LayPt>();
            // This relies on the order Make builds the outline in: o, inner1, then optional jn1,
            // ... inner2. The slice misses the first lead-in point only when there is no lead-in.
            for (int i = 2; i < b.Region.Count - 1; i++) arc.Add(b.Region[i]);
            if (arc.Count < 2) return null;
            LayPt inA = arc[0], inB = arc[arc.Count - 1];
            // Where the lines along each aisle through the arc's two ends meet.
            LayPt ctr = o + d1 * (inA - o).Dot(d1) + d2 * (inB - o).Dot(d2);
            var f = new List<LayPt> { inA, ctr, inB };
            for (int i = arc.Count - 2; i >= 1; i--) f.Add(arc[i]);
            f = CarParkGeom.Clean(f, 0.5);
            // Fills of 10000 square units or less (for example 100 by 100) are dropped.
            return f.Count >= 3 && CarParkGeom.Area(f) > 10000 ? f : null;
        }

        // A fillet of radius r where an edge running along u turns onto w at v; side picks the
        // side the centre lies on.
        internal static AisleBend Corner(LayPt v, LayPt u, LayPt w, double r, int side)
        {
            double ty = Math.Abs(Math.Atan2(u.Cross(w), u.Dot(w)));
            if (ty < Math.PI / 180 || r <= 0) return null;
            double h = r * Math.Tan(ty / 2);
            LayPt ta = v - u * h, tb = v + w * h;
            LayPt In = new LayPt(-u.Y, u.X) * side;
            LayPt ct = ta + In * r;
            double g0 = Math.Atan2(ta.Y - ct.Y, ta.X - ct.X);
            double sweep = Norm(Math.Atan2(tb.Y - ct.Y, tb.X - ct.X) - g0);
            List<LayPt> arc = ArcPts(ct, r, g0, sweep);
            // The corner's outline: the vertex, tangent B, back along the arc, tangent A.
            var arcList = new List<LayPt> { v, tb };
            // The arc's end points are skipped because ta and tb stand in for them.
            for (int i = arc.Count - 2; i >= 1; i--) arcList.Add(arc[i]);
            arcList.Add(ta);
            return new AisleBend { Kind = "ring corner", At = v, R = r, Need = r,
                Region = new List<LayPt>(), InnerArc = arc, Corner = CarParkGeom.Clean(arcList, 0.5),
                Centre = ct, TanA = ta, TanB = tb };
        }

        // The strips along the aisles' marked edges, EdgeW wide: along each long side of every
        // aisle, connector and the throat, wherever that side borders no paving (the throat)
        // or the site's wall (the rest), and no widened bend covers it.
        internal static List<List<LayPt>> Strips(CarParkLayout L, CarParkSpec spec, CarParkProfile p)
        {
            List<List<LayPt>> strips = new List<List<LayPt>>();
            double ew = p == null ? 0 : EdgeW(spec, p);
            if (ew <= 0) return strips;

            List<List<LayPt>> paved = new List<List<LayPt>>();
            paved.AddRange(L.Aisles);
            paved.AddRange(L.Conns);
            paved.AddRange(L.Mouths);
            if (L.Throat != null) paved.Add(L.Throat);
            foreach (AisleBend b in L.Bends)
                if (b.Region != null && b.Region.Count >= 3) paved.Add(b.Region);
            List<List<LayPt>> bends = new List<List<LayPt>>();
            foreach (AisleBend b in L.Bends)
                if (b.Widened && b.Region != null && b.Region.Count >= 3) bends.Add(b.Region);

            Func<LayPt, List<List<LayPt>>, bool> inAny = (pt, set) =>
            {
                foreach (List<LayPt> poly in set)
                {
                    double x0, y0, x1, y1;
                    CarParkGeom.Box(poly, out x0, out y0, out x1, out y1);
                    if (pt.X < x0 || pt.X > x1 || pt.Y < y0 || pt.Y > y1) continue;
                    if (CarParkGeom.InPoly(pt, poly)) return true;
                }
                return false;
            };
            Func<LayPt, bool> wall = pt => L.SiteF != null && !L.SiteF.Contains(pt);

            // Each side: its two ends, the normal into the paving, and (1, 0) for the throat.
            List<LayPt[]> sides = new List<LayPt[]>();
            foreach (List<LayPt> q in L.Aisles.Concat(L.Conns))
            {
                if (q.Count != 4) continue;
                double x0, y0, x1, y1;
                CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
                if (x1 - x0 >= y1 - y0)
                {
                    sides.Add(new[] { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(0, 1), new LayPt(0, 0) });
                    sides.Add(new[] { new LayPt(x0, y1), new LayPt(x1, y1), new LayPt(0, -1), new LayPt(0, 0) });
                }
                else
                {
                    sides.Add(new[] { new LayPt(x0, y0), new LayPt(x0, y1), new LayPt(1, 0), new LayPt(0, 0) });
                    sides.Add(new[] { new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(-1, 0), new LayPt(0, 0) });
                }
            }
            if (L.Throat != null && L.Throat.Count == 4)
            {
                LayPt c0 = L.Throat[0], c1 = L.Throat[1], c2 = L.Throat[2], c3 = L.Throat[3];
                LayPt across = Unit(c1 - c0);
                sides.Add(new[] { c0, c3, across, new LayPt(1, 0) });
                sides.Add(new[] { c1, c2, across * -1, new LayPt(1, 0) });
            }

            foreach (LayPt[] side in sides)
            {
                LayPt a0 = side[0], a1 = side[1], nIn = side[2];
                // side[3] marks throat sides. Their test is "nothing paved beyond". Every other
                // side uses "the site wall beyond".
                bool entry = side[3].X > 0.5;
                double len = CarParkGeom.Dist(a0, a1);
                if (len < 500) continue;
                LayPt dir = (a1 - a0) * (1 / len);
                Func<double, bool> good = t =>
                {
                    // Samples are held 0.5 inside each end so that a corner point does not test
                    // against both neighbours.
                    LayPt at = a0 + dir * Math.Min(len - 0.5, Math.Max(0.5, t));
                    // 150 units outward from the side is where the test looks for the wall or the
                    // paving.
                    LayPt beyond = at - nIn * 150;
                    if (entry ? inAny(beyond, paved) : !wall(beyond)) return false;
                    // A widened bend that covers the strip near its inner edge, its middle or its
                    // outer edge stops the strip.
                    foreach (double f in new[] { 0.02, 0.5, 0.98 })
                        if (inAny(at + nIn * (ew * f), bends)) return false;
                    return true;
                };
                // Where between lo and hi `good` changes, to within a millimetre.
                Func<double, double, double> change = (lo, hi) =>
                {
                    bool first = good(lo);
                    // 20 halvings, or fewer once the bracket is under 1. The value returned is the
                    // one on the good side.
                    for (int it = 0; it < 20 && hi - lo > 1; it++)
                    {
                        double m = (lo + hi) / 2;
                        if (good(m) == first) lo = m; else hi = m;
                    }
                    return first ? lo : hi;
                };

                // Sides are sampled every 200, and each change is then narrowed down. Runs shorter
                // than 500 are dropped, as are sides shorter than 500.
                int steps = Math.Max(1, (int)Math.Ceiling(len / 200));
                double runStart = good(0) ? 0 : -1;
                bool was = runStart >= 0;
                for (int k = 1; k <= steps; k++)
                {
                    double t1 = Math.Min(len, k * 200.0), t0 = Math.Min(len, (k - 1) * 200.0);
                    bool now = good(t1);
                    if (now && !was) runStart = change(t0, t1);
                    // A run also closes at the last step when it is still good, and then it ends
                    // at len.
                    if ((!now && was) || (now && k == steps))
                    {
                        double runEnd = now ? len : change(t0, t1);
                        if (runStart >= 0 && runEnd - runStart >= 500)
                        {
                            LayPt p0 = a0 + dir * runStart, p1 = a0 + dir * runEnd;
                            strips.Add(new List<LayPt> { p0, p1, p1 + nIn * ew, p0 + nIn * ew });
                        }
                        runStart = -1;
                    }
                    was = now;
                }
            }
            return strips;
        }

        // A lengthwise strip whose one long side runs mostly outside the site, or within
        // s + 300 of its edge, is widened by `clean` towards its other side.
        internal static List<LayPt> AlongOutline(List<LayPt> q, CarParkRegion R, double s, double clean)
        {
            double x0, y0, x1, y1;
            if (q == null || q.Count != 4 || R == null) return q;
            CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
            if (x1 - x0 >= y1 - y0) return q;     // across rows, not along - nothing to do
            Func<double, bool> off = x =>
            {
                int n = 0, bad = 0;
                // Sampling starts 500 in from each end and steps by 1000. A strip shorter than
                // 1000 gets no samples and is left as it is.
                for (double y = y0 + 500; y < y1 - 500; y += 1000)
                {
                    n++;
                    if (!R.Contains(new LayPt(x, y)) || R.DistToEdge(new LayPt(x, y)) < s + 300) bad++;
                }
                // A side counts as along the outline when at least 60% of its samples are outside
                // the site or within s + 300 of its edge.
                return n > 0 && bad >= n * 0.6;
            };
            if (off(x0 - 200)) return CarParkGeom.Rect(x0, y0, x1 + clean, y1);
            if (off(x1 + 200)) return CarParkGeom.Rect(x0 - clean, y0, x1, y1);
            return q;
        }

        // Whether a bend's outer kerb lies along the site's outline: none of its points is
        // inside the site and more than 1300 from its edge.
        internal static bool OuterStripAlongOutline(AisleBend b, CarParkRegion site)
        {
            if (b == null || b.KerbOut == null || site == null) return false;
            foreach (LayPt p in b.KerbOut)
                if (site.Contains(p) && site.DistToEdge(p) > 1300) return false;
            return true;
        }

        public static string Words(AisleBend b, Func<double, string> len)
        {
            if (b == null) return "";
            return len != null ? "Bend at R " + len(b.R) + ", needs " + len(b.Need) : b.Name;
        }
    }
}
