using System;
using System.Collections.Generic;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    // ==================================================================
    // WALKWAY pieces. A walkway line is made of segments, each straight or
    // a BULGE — one polyline arc per segment.
    // ==================================================================

    public struct WalkwaySeg
    {
        public LayPt A, B;
        // the polyline arc: 0 a straight; else sweep is 4*atan(Bulge) — positive
        // bulges LEFT of A->B.
        public double Bulge;

        public WalkwaySeg(LayPt a, LayPt b, double bulge)
        {
            A = a;
            B = b;
            // Bulges under 1e-12 are snapped to exactly 0, so Straight can test with ==.
            Bulge = Math.Abs(bulge) < 1e-12 ? 0 : bulge;
        }

        public bool Straight
        {
            get { return Bulge == 0; }
        }
        double Chord
        {
            get { return CarParkGeom.Dist(A, B); }
        }

        // the arc's own sweep in rad, SIGNED by Bulge's own sign
        public double Sweep
        {
            get { return 4 * Math.Atan(Bulge); }
        }

        public double Radius
        {
            get
            {
                double c = Chord;
                double a = Math.Abs(Sweep);
                // The chord is 2r·sin(sweep/2); a half circle (bulge 1) over a chord of 10 has
                // radius 5. Straights and zero chords report infinity.
                return !Straight && c >= 1e-9 ? c / (2 * Math.Sin(a / 2)) : double.PositiveInfinity;
            }
        }

        // the arc's OWN centre; a straight's is its midpoint.
        public LayPt Centre
        {
            get
            {
                double c = Chord;
                if (Straight || c < 1e-9) return (A + B) * 0.5;
                LayPt mid = (A + B) * 0.5;
                LayPt u = (B - A) * (1 / c);
                LayPt left = new LayPt(-u.Y, u.X);
                double a = Math.Abs(Sweep);
                // The centre lies r·cos(sweep/2) from the chord, on the left for a positive sweep.
                // Past a half circle the cosine goes negative and the centre crosses to the other
                // side.
                double r = Radius * Math.Cos(a / 2);                        // the centre's distance from the chord
                return mid + left * (Sweep > 0 ? r : -r);
            }
        }

        // the length ALONG the segment — an arc's own length, not its chord.
        public double Length
        {
            // For an arc this is r·|sweep|; a half circle over a chord of 10 is 5π ≈ 15.7.
            get { return Straight ? Chord : Radius * Math.Abs(Sweep); }
        }

        public LayPt PointAt(double t)
        {
            if (Straight) return A + (B - A) * t;
            LayPt c = Centre;
            double r = Radius;
            // The angle runs from A about the centre, by the signed sweep, so t = 1 lands on B.
            double a0 = Math.Atan2(A.Y - c.Y, A.X - c.X);
            double a = a0 + Sweep * t;
            return new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }

        // the unit TANGENT at the fraction t of the segment.
        public LayPt TangentAt(double t)
        {
            if (Straight)
            {
                LayPt d = B - A;
                double l = d.Length;
                return l > 1e-12 ? d * (1 / l) : new LayPt(1, 0);
            }
            LayPt c = Centre;
            LayPt rad = PointAt(t) - c;
            double len = rad.Length;
            if (len < 1e-12) return new LayPt(1, 0);
            LayPt left = new LayPt(-rad.Y / len, rad.X / len);
            return Sweep > 0 ? left : left * -1;                       // a negative sweep rides the right
        }

        // the part of this segment between the fractions t0 and t1 (0..1), as
        // a segment of its own — over the part the arc sweeps (t1-t0) times as
        // much: Bulge = tan(Sweep*(t1-t0)/4). A straight one stays straight.
        public WalkwaySeg Split(double t0, double t1)
        {
            LayPt a = PointAt(t0);
            LayPt b = PointAt(t1);
            // The sub-arc keeps the radius and centre; its bulge comes from the swept share, so
            // half of a half circle has bulge tan(π/8).
            return new WalkwaySeg(a, b, Straight ? 0 : Math.Tan(Sweep * (t1 - t0) / 4));
        }
    }

    // A line made of pieces, each one STRAIGHT or AN ARC (`WalkwaySeg`).
    // Distance ALONG it walks the pieces and adds up each one's OWN length.
    public sealed class WalkwayLine
    {
        public readonly List<WalkwaySeg> Segs = new List<WalkwaySeg>();

        // the path's points and bulges as segments; zero-length ones are skipped
        public static WalkwayLine Of(CarParkWalkPath path)
        {
            var wl = new WalkwayLine();
            if (path == null || path.Pts.Count < 2) return wl;
            int n = path.Pts.Count;
            int end = path.Closed ? n : n - 1;
            for (int i = 0; i < end; i++)
            {
                var a = path.Pts[i];
                // The modulo closes a closed path back to its first point. A bulge list shorter
                // than the points makes the missing ones straight.
                var b = path.Pts[(i + 1) % n];
                if (CarParkGeom.Dist(a, b) < 1e-6) continue;
                wl.Segs.Add(new WalkwaySeg(a, b, i < path.Bulges.Count ? path.Bulges[i] : 0));
            }
            return wl;
        }

        public double Length
        {
            get { double n = 0; foreach (var g in Segs) n += g.Length; return n; }
        }

        // the segment and the fraction on it at arc-length s; the path start at
        // s<=0, and anything past the end lands on the last segment.
        private void Find(double s, out int i, out double t)
        {
            i = 0;
            t = 0;
            if (Segs.Count == 0) return;
            if (s <= 0) return;
            double acc = 0;
            for (int j = 0; j < Segs.Count; j++)
            {
                double l = Segs[j].Length;
                // The last segment takes any s past the end, and t is clamped to 1, so the point
                // stays on the line.
                if (s <= acc + l || j == Segs.Count - 1)
                {
                    i = j;
                    t = l > 1e-12 ? Math.Max(0, Math.Min(1, (s - acc) / l)) : 0;
                    return;
                }
                acc += l;
            }
        }

        // the point at arc-length s (s = 0 .. Length)
        public LayPt PointAt(double s)
        {
            int i;
            double t;
            Find(s, out i, out t);
            return Segs.Count > 0 ? Segs[i].PointAt(t) : default(LayPt);
        }

        // the unit tangent at arc-length s
        public LayPt TangentAt(double s)
        {
            int i;
            double t;
            Find(s, out i, out t);
            return Segs.Count > 0 ? Segs[i].TangentAt(t) : new LayPt(1, 0);
        }

        // (s, point) pairs along the line, arcs sampled to `step`, ending at the last point
        public List<KeyValuePair<double, LayPt>> Sample(double step)
        {
            var outL = new List<KeyValuePair<double, LayPt>>();
            double acc = 0;
            foreach (var g in Segs)
            {
                double len = g.Length;
                // Segments are cut into ceil(len/step) even pieces, at least one; a step under 1
                // is taken as 1.
                int n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(1, step)));
                for (int k = 0; k < n; k++) outL.Add(new KeyValuePair<double, LayPt>(acc + len * k / n, g.PointAt((double)k / n)));
                acc += len;
            }
            // The end point is added once on its own, since each segment adds its start but never
            // its end.
            if (Segs.Count > 0) outL.Add(new KeyValuePair<double, LayPt>(acc, Segs[Segs.Count - 1].B));
            return outL;
        }

        // the part between arc-lengths s0 and s1 (swapped if given the wrong way
        // round); arcs stay arcs through `Split`.
        public WalkwayLine Sub(double s0, double s1)
        {
            var w = new WalkwayLine();
            if (s1 < s0)
            {
                double t = s0;
                s0 = s1;
                s1 = t;
            }
            double acc = 0;
            foreach (var g in Segs)
            {
                double glen = g.Length;
                double from = acc;
                double to = acc + glen;
                acc = to;
                // Segments wholly outside the range, or touching it only within 1e-9, are left
                // out.
                if (glen < 1e-9 || to <= s0 + 1e-9 || from >= s1 - 1e-9) continue;
                double t0 = Math.Max(0, (s0 - from) / glen);
                double t1 = Math.Min(1, (s1 - from) / glen);
                if ((t1 - t0) * glen < 1e-6) continue;
                // A segment wholly inside is kept as it is, not split again.
                w.Segs.Add(t0 <= 0 && t1 >= 1 ? g : g.Split(t0, t1));
            }
            return w;
        }

        // ONE SIDE of the line, `off` mm over it (positive goes LEFT), as points
        // and per-point bulges.
        public void Side(double off, out List<LayPt> pts, out List<double> bulges)
        {
            pts = new List<LayPt>();
            bulges = new List<double>();
            for (int i = 0; i < Segs.Count; i++)
            {
                var g = Segs[i];
                LayPt ta = Left(g.TangentAt(0));
                LayPt tb = Left(g.TangentAt(1));
                LayPt a = g.A + ta * off;
                LayPt b = g.B + tb * off;
                double bu = g.Straight ? 0 : Bulged(g, off);
                if (pts.Count > 0)
                {
                    var pg = Segs[i - 1];
                    if (pg.Straight && g.Straight)
                    {
                        // a straight/straight seam: the two offset edges meet
                        // at their intersection, when it is near the corner
                        LayPt prev = pts[pts.Count - 1];
                        LayPt d1 = pg.TangentAt(1);
                        LayPt d2 = g.TangentAt(0);
                        double cr = d1.Cross(d2);
                        if (Math.Abs(cr) > 1e-9)
                        {
                            // The seam meets where the previous offset edge crosses this one,
                            // found by a 2D cross product.
                            double t = (a - prev).Cross(d2) / cr;
                            LayPt ip = prev + d1 * t;
                            // Near-straight seams give far-off crossings; past three offsets from
                            // the corner the two ends are left apart and joined straight.
                            if (CarParkGeom.Dist(ip, g.A) <= 3 * Math.Abs(off) + 1e-6)
                            {
                                pts[pts.Count - 1] = ip;
                                a = ip;
                            }
                        }
                    }
                    // a gap to the previous end joins straight; a shared point
                    // carries this segment's bulge
                    if (CarParkGeom.Dist(pts[pts.Count - 1], a) > 1e-6)
                    {
                        // The previous end's bulge goes to 0 so the gap closes with a straight
                        // piece.
                        bulges[bulges.Count - 1] = 0;
                        pts.Add(a);
                        bulges.Add(bu);
                    }
                    else
                    {
                        bulges[bulges.Count - 1] = bu;
                    }
                }
                else
                {
                    pts.Add(a);
                    bulges.Add(bu);
                }

                pts.Add(b);
                bulges.Add(0);
            }
        }

        private static LayPt Left(LayPt t)
        {
            return new LayPt(-t.Y, t.X);
        }

        // the offset arc keeps its bulge while its radius stays above 1; else it straightens
        private static double Bulged(WalkwaySeg g, double off)
        {
            double r = g.Radius;
            // A positive sweep bends left, so a left offset shrinks its radius; at 1 or below the
            // arc would fold, so it is drawn straight.
            return (g.Sweep > 0 ? r - off : r + off) > 1 ? g.Bulge : 0;
        }

        // the whole corridor OUTLINE: left edge, then the right edge back to
        // the start — a ring one half-width wide either side of the line
        public void Outline(double half, out List<LayPt> pts, out List<double> bulges)
        {
            List<LayPt> left;
            List<double> bl;
            Side(half, out left, out bl);
            List<LayPt> right;
            List<double> br2;
            Side(-half, out right, out br2);
            pts = new List<LayPt>(left);
            bulges = new List<double>(bl);
            // The jump from the left edge's end across to the right edge is straight.
            if (bulges.Count > 0) bulges[bulges.Count - 1] = 0;
            for (int i = right.Count - 1; i >= 0; i--)
            {
                pts.Add(right[i]);
                // Walking the right edge backwards flips each arc's direction, so its bulge
                // changes sign, and a point's bulge lives on the segment before it in the forward
                // list.
                bulges.Add(i > 0 ? -br2[i - 1] : 0);
            }
        }
    }

    public sealed class WalkwayIsland
    {
        public List<LayPt> Q;
        public string Fill = "Planting";
        public double KerbMm = 150;
    }
}
