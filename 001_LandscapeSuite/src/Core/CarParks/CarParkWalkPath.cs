using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>A walkway's path: the centreline a walk runs along, held as a real path rather than a quadrilateral. An open or
    /// closed polyline of vertices with bulges — a non-zero bulge on edge i makes that edge an arc — plus a width, which is the
    /// only dimension a walk has. Its outline is this path offset by half its width. A path stored without bulges reads
    /// straight. Independent of AutoCAD.</summary>
    public sealed class CarParkWalkPath
    {
        private double Bulge(int i)
        {
            // A path with fewer bulges than edges draws the missing edges straight.
            return i < Bulges.Count ? Bulges[i] : 0;
        }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public List<LayPt> Pts = new List<LayPt>();
        public double Width = 1500;
        public bool Closed;
        public List<double> Bulges = new List<double>();

        /// <summary>
        /// The path must have two points, a width over 1 mm and a centreline length over 100 mm.
        /// </summary>
        public bool Ok { get { return Pts.Count >= 2 && Width > 1 && LengthMm > 100; } }

        /// <summary>The path's length in millimetres, measured along the centreline with its arcs spelled out.</summary>
        public double LengthMm
        {
            get
            {
                var c = Centre();
                double m = 0;
                for (int i = 1; i < c.Count; i++) m += CarParkGeom.Dist(c[i - 1], c[i]);
                // For a closed path, Centre stops short of repeating the first point, so the
                // closing leg is added here.
                if (Closed && c.Count > 2) m += CarParkGeom.Dist(c[c.Count - 1], c[0]);
                return m;
            }
        }

        /// <summary>A deep copy: an editor works on one, and an editor that cancels must leave the original untouched.</summary>
        public CarParkWalkPath Copy()
        {
            // New lists are made, so editing the copy's points or bulges leaves this path's lists
            // alone.
            return new CarParkWalkPath { Pts = new List<LayPt>(Pts), Bulges = new List<double>(Bulges), Width = Width, Closed = Closed };
        }

        /// <summary>The centreline with every bulge spelled out: each bulged edge replaced by points along its arc, the rest
        /// straight. stepDeg is the tessellation step in degrees.</summary>
        public List<LayPt> Centre(double stepDeg = 5)
        {
            var o = new List<LayPt>();
            int n = Pts.Count;
            int edges = Closed ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                o.Add(Pts[i]);
                // An open path has no edge after its last point.
                if (i >= edges) break;
                // For a closed path the last edge wraps to point 0, using the last point's bulge.
                Arc(o, Pts[i], Pts[(i + 1) % n], Bulge(i), stepDeg);
            }
            return o;
        }

        /// <summary>The arc from a to b, appended to o excluding both ends: four times the arctangent of the bulge is the sweep,
        /// intermediate vertices at stepDeg degrees of it, each lying on the circle through the two ends.</summary>
        internal static void Arc(List<LayPt> o, LayPt a, LayPt b, double bulge, double stepDeg)
        {
            if (Math.Abs(bulge) < 1e-9) return;
            // The sweep is four times the arctangent of the bulge, so a bulge of 1 gives a 180°
            // semicircle and 0.414 gives about 90°.
            double sweep = 4 * Math.Atan(bulge);
            double chord = CarParkGeom.Dist(a, b);
            if (chord < 1e-9) return;
            // For a 10 mm chord with a bulge of 1, r = 10 / (2·sin 90°) = 5, and the centre sits
            // at the chord midpoint.
            double r = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
            var mid = (a + b) * 0.5;
            var u = (b - a) * (1.0 / chord);
            var left = new LayPt(-u.Y, u.X);
            double dist = r * Math.Cos(Math.Abs(sweep) / 2);
            // A positive bulge puts the centre on the left of a→b, so the arc runs anticlockwise.
            var centre = mid + left * (sweep > 0 ? dist : -dist);
            double a0 = Math.Atan2(a.Y - centre.Y, a.X - centre.X);
            // At the default 5°, a semicircle takes 36 steps, which is 35 inner points. There are
            // at least 2 steps, so every arc adds at least one point.
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) * 180 / Math.PI / stepDeg));
            for (int k = 1; k < steps; k++)
            {
                double t = a0 + sweep * k / steps;
                o.Add(new LayPt(centre.X + r * Math.Cos(t), centre.Y + r * Math.Sin(t)));
            }
        }

        /// <summary>The path as pieces: one offset quad per leg of the tessellated centreline, plus a small octagon at every
        /// interior vertex (every vertex of a closed path) so the legs join without a notch.</summary>
        public List<List<LayPt>> Pieces()
        {
            var pieces = new List<List<LayPt>>();
            var c = Centre();
            int n = c.Count;
            if (n < 2) return pieces;
            double off = Width / 2;
            int legs = Closed ? n : n - 1;
            for (int i = 0; i < legs; i++)
            {
                var a = c[i]; var b = c[(i + 1) % n];
                var d = b - a; double m = d.Length;
                // Coincident centreline points give no leg.
                if (m < 1e-6) continue;
                var u = d * (1.0 / m);
                var left = new LayPt(-u.Y, u.X) * off;
                pieces.Add(new List<LayPt> { a - left, b - left, b + left, a + left });
            }
            // The octagon's corners sit at odd multiples of 22.5°, with a circumradius of off /
            // cos 22.5°. That puts each flat side exactly half the width from the vertex, matching
            // the legs.
            double v = off / Math.Cos(Math.PI / 8);
            for (int i = 0; i < n; i++)
            {
                // An open path's two end points are left square, with no octagon.
                if (!Closed && (i == 0 || i == n - 1)) continue;
                var oct = new List<LayPt>();
                for (int k = 0; k < 8; k++)
                {
                    double t = Math.PI / 8 + k * Math.PI / 4;
                    oct.Add(new LayPt(c[i].X + v * Math.Cos(t), c[i].Y + v * Math.Sin(t)));
                }
                pieces.Add(oct);
            }
            return pieces;
        }

        /// <summary>The path as rings: where it is a loop, its two offset sides as two rings; else one ring running up one side
        /// and back down the other, capped square at the ends. Each side is the centreline offset by Width/2; bulged edges are
        /// tessellated straight.</summary>
        public List<List<LayPt>> Outline()
        {
            var results = new List<List<LayPt>>();
            // The centreline is cleaned at a 1 mm tolerance before its sides are built.
            var src = CarParkGeom.Clean(Centre(), 1);
            // An open path whose ends meet within 1 mm loses its last point, so its two ends do
            // not double back on each other.
            if (!Closed && src.Count >= 2 && CarParkGeom.Dist(src[0], src[src.Count - 1]) < 1) src.RemoveAt(src.Count - 1);
            if (src.Count < 2) return results;
            var l = Side(src, Width / 2);
            var r = Side(src, -Width / 2);
            if (Closed)
            {
                results.Add(l);
                results.Add(r);
                return results;
            }
            var o = new List<LayPt>(l);
            // The right side is appended in reverse, so the ring runs out along one side and back
            // along the other.
            for (int i = r.Count - 1; i >= 0; i--) o.Add(r[i]);
            results.Add(o);
            return results;
        }

        /// <summary>One side of the path: every centreline vertex moved off perpendicular to the mean of the edges meeting there,
        /// scaled over the cosine of the half-turn so each edge keeps its offset, with a floor on that cosine so a sharp reversal
        /// cannot divide by nothing.</summary>
        List<LayPt> Side(List<LayPt> src, double off)
        {
            var o = new List<LayPt>();
            int n = src.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt? inDir = null, outDir = null;
                if (i > 0 || Closed) { var e = src[i] - src[(i - 1 + n) % n]; if (e.Length > 1e-9) inDir = e * (1.0 / e.Length); }
                if (i < n - 1 || Closed) { var e = src[(i + 1) % n] - src[i]; if (e.Length > 1e-9) outDir = e * (1.0 / e.Length); }
                // Where two edges meet, the sum of their directions bisects the turn; an end uses
                // its single edge.
                LayPt du = inDir.HasValue && outDir.HasValue ? inDir.Value + outDir.Value : (inDir ?? outDir ?? new LayPt(1, 0));
                // A full reversal cancels the sum to zero, so the outgoing edge is used instead.
                if (du.Length < 1e-9) du = outDir ?? new LayPt(1, 0);
                du = du * (1.0 / du.Length);
                var norm = new LayPt(-du.Y, du.X);
                double scale = 1;
                if (inDir.HasValue && outDir.HasValue)
                {
                    var p = new LayPt(-inDir.Value.Y, inDir.Value.X);
                    // The cosine of the half-turn gives the mitre. At a 90° corner it is 0.707, so
                    // the offset is about 1.41 times half the width. The floor of 1/3 caps the
                    // mitre at three times half the width.
                    double cos = Math.Max(0.3333333333333333, norm.Dot(p));
                    scale = 1 / cos;
                }
                o.Add(src[i] + norm * (off * scale));
            }
            return o;
        }

        /// <summary>The bulge of the arc from → to whose tangent at from is along `tangent`, and the tangent left at its finish.
        /// A zero tangent, a straight run or a reversal gives a straight segment.</summary>
        public static double TangentBulge(LayPt from, LayPt tangent, LayPt to, out LayPt endTangent)
        {
            var ch = to - from;
            double len = ch.Length, tlen = tangent.Length;
            endTangent = len > 1e-9 ? ch * (1.0 / len) : tangent;
            if (len < 1e-9 || tlen < 1e-9) return 0;
            var t = tangent * (1.0 / tlen);
            // rot is the signed angle from the tangent to the chord; a tangent arc turns through
            // twice that.
            double rot = Math.Atan2(t.Cross(ch), t.Dot(ch));
            if (Math.Abs(rot) < 1e-6 || Math.Abs(Math.Abs(rot) - Math.PI) < 1e-6) return 0;
            // The end tangent is the start tangent turned by the full sweep of 2·rot.
            double cos = Math.Cos(2 * rot), sin = Math.Sin(2 * rot);
            endTangent = new LayPt(t.X * cos - t.Y * sin, t.X * sin + t.Y * cos);
            // The bulge is tan(sweep/4). With a tangent of (1,0) running from (0,0) to (1,1), rot
            // is 45°, the bulge is about 0.414 and the end tangent is (0,1).
            return Math.Tan(rot / 2);
        }

        /// <summary>The path a quad yields, long axis down the middle: the shorter of its first two sides gives the width, and
        /// the midpoints of that side and the one opposite give the path.</summary>
        public static CarParkWalkPath FromQuad(IList<LayPt> q)
        {
            if (q == null || q.Count < 4) return null;
            double w1 = CarParkGeom.Dist(q[0], q[1]), w2 = CarParkGeom.Dist(q[1], q[2]);
            var p = new CarParkWalkPath();
            // This assumes [0][1] is opposite [2][3] and [1][2] is opposite [3][0]; the shorter
            // pair sets the width and the other pair's midpoints set the path.
            if (w1 <= w2) { p.Pts.Add((q[0] + q[1]) * 0.5); p.Pts.Add((q[2] + q[3]) * 0.5); p.Width = w1; }
            else { p.Pts.Add((q[1] + q[2]) * 0.5); p.Pts.Add((q[3] + q[0]) * 0.5); p.Width = w2; }
            // One bulge is kept per point, so ToWord writes three fields for each point.
            p.Bulges.Add(0);
            p.Bulges.Add(0);
            return p;
        }

        /// <summary>The path as it is stored: width, closed flag and points on one text line, each point written as x,y,bulge.</summary>
        public string ToWord()
        {
            var s = new StringBuilder();
            // "R" in the invariant culture round-trips each double exactly, whatever the machine's
            // locale.
            s.Append("w=").Append(Width.ToString("R", Inv)).Append(";c=").Append(Closed ? 1 : 0).Append(";p=");
            for (int i = 0; i < Pts.Count; i++)
            {
                if (i > 0) s.Append(' ');
                s.Append(Pts[i].X.ToString("R", Inv)).Append(',').Append(Pts[i].Y.ToString("R", Inv)).Append(',').Append(Bulge(i).ToString("R", Inv));
            }
            return s.ToString();
        }

        /// <summary>The inverse of ToWord. A point's bulge is its third field, absent or zero alike. Null when what is there is
        /// not even a path.</summary>
        public static CarParkWalkPath Parse(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return null;
            var p = new CarParkWalkPath();
            foreach (var seg in word.Split(';'))
            {
                int eq = seg.IndexOf('=');
                // A segment with no '=' or an empty key is ignored.
                if (eq <= 0) continue;
                string k = seg.Substring(0, eq), v = seg.Substring(eq + 1);
                // A width that does not parse leaves the 1500 mm default.
                if (k == "w" && double.TryParse(v, System.Globalization.NumberStyles.Float, Inv, out var w)) p.Width = w;
                else if (k == "c") p.Closed = v == "1";
                else if (k == "p")
                    foreach (var pt in v.Split(' '))
                    {
                        var c = pt.Split(',');
                        // A point without two readable coordinates is skipped along with its
                        // bulge, so points and bulges stay paired.
                        if (c.Length >= 2 && double.TryParse(c[0], System.Globalization.NumberStyles.Float, Inv, out var x)
                            && double.TryParse(c[1], System.Globalization.NumberStyles.Float, Inv, out var y))
                        {
                            double b = 0;
                            // A bulge that does not parse reads as zero, because TryParse sets the
                            // value to 0 when it fails.
                            if (c.Length > 2) double.TryParse(c[2], System.Globalization.NumberStyles.Float, Inv, out b);
                            p.Pts.Add(new LayPt(x, y));
                            p.Bulges.Add(b);
                        }
                    }
            }
            // A stored path needs at least two readable points; a width or flag alone is not a
            // path.
            return p.Pts.Count < 2 ? null : p;
        }
    }
}
