using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// The kerb line the cut is taken from: a polyline with bulges — the shape an
    /// AutoCAD LWPOLYLINE has, and the shape a paving loop is stored in here.
    ///
    /// A drawn line's vertices are not evenly spaced, so the line has to be
    /// walked by LENGTH along it — through the arcs — or a twelve-metre kerb with
    /// one vertex on it looks straight.
    /// </summary>
    public sealed class KerbLine
    {
        public List<LayPt> Pts = new List<LayPt>();
        public List<double> Bulges = new List<double>();    // parallel; 0 = straight
        public bool Closed;

        public KerbLine() { }

        public KerbLine(IEnumerable<LayPt> pts, IEnumerable<double> bulges = null, bool closed = false)
        {
            Pts = pts.ToList();
            // Bulges are padded with zeros to the point count, so Bulges[i] exists for every
            // segment index.
            Bulges = bulges == null ? Pts.Select(p => 0.0).ToList() : bulges.ToList();
            while (Bulges.Count < Pts.Count) Bulges.Add(0);
            Closed = closed;
        }

        private int Segs
        {
            // A closed line has one more segment than an open one: the closing one, from the last
            // point back to the first.
            get { return Pts.Count < 2 ? 0 : (Closed ? Pts.Count : Pts.Count - 1); }
        }

        /// <summary>
        /// Wraps the index so the closing segment's end, P(Count), is the first point.
        /// </summary>
        private LayPt P(int i) { return Pts[i % Pts.Count]; }

        public double Length
        {
            get
            {
                double l = 0;
                for (int i = 0; i < Segs; i++)
                    l += SegLen(P(i), P(i + 1), Bulges[i]);
                return l;
            }
        }

        public LayPt Start { get { return Pts[0]; } }
        public LayPt End { get { return Closed ? Pts[0] : Pts[Pts.Count - 1]; } }

        // --- an LWPOLYLINE arc: a bulge is tan(th/4) of the included angle ---

        public static double SegLen(LayPt a, LayPt b, double bulge)
        {
            double c = (b - a).Length;
            if (Math.Abs(bulge) < 1e-9 || c < 1e-12) return c;
            double th = 4 * Math.Atan(bulge);
            // Arc length is rad·|th| with rad = chord / (2·sin(|th|/2)). For example, bulge 1 over
            // a 2 mm chord is a half circle of radius 1 and length π.
            return Math.Abs(c / (2 * Math.Sin(Math.Abs(th) / 2)) * th);
        }

        public static LayPt SegAt(LayPt a, LayPt b, double bulge, double t)
        {
            if (Math.Abs(bulge) < 1e-9)
                return a + (b - a) * t;
            LayPt ctr;
            double rad, a0, th;
            Arc(a, b, bulge, out ctr, out rad, out a0, out th);
            double ang = a0 + th * t;
            return new LayPt(ctr.X + rad * Math.Cos(ang), ctr.Y + rad * Math.Sin(ang));
        }

        private static void Arc(LayPt a, LayPt b, double bulge,
            out LayPt ctr, out double rad, out double a0, out double th)
        {
            th = 4 * Math.Atan(bulge);
            LayPt c = b - a;
            double len = c.Length;
            LayPt m = a + c * 0.5;
            LayPt n = new LayPt(-c.Y / len, c.X / len);
            // This is the signed distance from the chord's midpoint to the centre along the left
            // normal. The sign of th puts the centre on the side the arc bends away from.
            double d = len / 2 / Math.Tan(th / 2);
            ctr = m + n * d;
            rad = (a - ctr).Length;
            a0 = Math.Atan2(a.Y - ctr.Y, a.X - ctr.X);
        }

        /// <summary>A point at a given arc length along the line, walking the arcs.</summary>
        public LayPt PointAt(double d)
        {
            if (Pts.Count == 0) return default(LayPt);
            double acc = 0;
            for (int i = 0; i < Segs; i++)
            {
                double s = SegLen(P(i), P(i + 1), Bulges[i]);
                // Past the end, the last segment takes the point and t is clamped to 1. A negative
                // length clamps to the start.
                if (d <= acc + s || i == Segs - 1)
                    return SegAt(P(i), P(i + 1), Bulges[i], s < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (d - acc) / s)));
                acc += s;
            }
            // This is reached only when there is no segment, that is, a single point.
            return Pts[0];
        }

        /// <summary>
        /// The part of the line between two arc lengths, as a kerb's own line — a
        /// straight chord across an arc would put the low end of the ramp off the
        /// kerb it is cut in, and the two ends of one kerb have to be one edge.
        ///
        /// On a closed line, lengths before the start or past the end wrap round.
        /// (An open line is clamped — there is nothing to wrap to.)
        /// </summary>
        public KerbLine Sub(double d0, double d1)
        {
            KerbLine o = new KerbLine();
            double total = Length;
            // An empty or reversed span, or a line with no segment, gives an empty line.
            if (Segs == 0 || d1 <= d0) return o;

            if (!Closed)
            {
                d0 = Math.Max(0, d0);
                d1 = Math.Min(total, d1);
                if (d1 <= d0) return o;
            }
            else if (total > 0)
            {
                // Both ends shift by the same whole lengths, so the span's length is kept and d0
                // lands in [0, total).
                while (d0 < 0) { d0 += total; d1 += total; }
                while (d0 >= total) { d0 -= total; d1 -= total; }
            }

            // A closed line is walked twice, with acc running on, so a span that passes the start
            // carries into the second lap.
            int passes = Closed ? 2 : 1;
            double acc = 0;
            for (int pass = 0; pass < passes; pass++)
            for (int i = 0; i < Segs; i++)
            {
                LayPt a = P(i), b = P(i + 1);
                double bulge = Bulges[i];
                double s = SegLen(a, b, bulge);
                double end = acc + s;
                if (acc + s > d0 + 1e-9 && acc < d1 - 1e-9 && s > 1e-12)
                {
                    double t0 = Math.Max(0, (d0 - acc) / s);
                    double t1 = Math.Min(1, (d1 - acc) / s);
                    LayPt pa = SegAt(a, b, bulge, t0);
                    if (o.Pts.Count == 0) o.Pts.Add(pa);
                    // The bulge of the piece [t0,t1] of this arc is tan of a quarter
                    // of its included angle.
                    o.Bulges.Add(Math.Tan(4 * Math.Atan(bulge) * (t1 - t0) / 4));
                    o.Pts.Add(SegAt(a, b, bulge, t1));
                }
                acc = end;
            }
            // Trims the bulges back to one per point. The last one is 0, because an open piece has
            // no segment after its last point.
            o.Bulges.Add(0);
            while (o.Bulges.Count > o.Pts.Count) o.Bulges.RemoveAt(o.Bulges.Count - 1);
            if (o.Pts.Count > 0 && o.Bulges.Count == o.Pts.Count)
                o.Bulges[o.Bulges.Count - 1] = 0;
            return o;
        }

        /// <summary>Arc length along the line at the point of it nearest to a point.</summary>
        public double DistAt(LayPt p)
        {
            double best = double.MaxValue;
            double bestD = 0;
            double acc = 0;
            for (int i = 0; i < Segs; i++)
            {
                LayPt a = P(i), b = P(i + 1);
                double bulge = Bulges[i];
                double s = SegLen(a, b, bulge);
                double t;
                if (Math.Abs(bulge) < 1e-9)
                {
                    LayPt ab = b - a;
                    double l2 = ab.Dot(ab);
                    t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / l2));
                }
                else
                {
                    LayPt c;
                    double r, a0, th;
                    Arc(a, b, bulge, out c, out r, out a0, out th);
                    double ang = Math.Atan2(p.Y - c.Y, p.X - c.X) - a0;
                    double tau = 2 * Math.PI;
                    // The angle is measured from the start in the arc's own sweep direction. A t
                    // past 1 means the point lies off the arc, so it snaps to the nearer end.
                    if (th > 0) { while (ang < 0) ang += tau; while (ang >= tau) ang -= tau; t = ang / th; }
                    else { while (ang > 0) ang -= tau; while (ang <= -tau) ang += tau; t = ang / th; }
                    if (t > 1) t = (p - a).Length <= (p - b).Length ? 0 : 1;
                }
                double err = (SegAt(a, b, bulge, t) - p).Length;
                // The nearest segment wins. On a tie the earlier one is kept, so the smallest
                // length is returned.
                if (err < best) { best = err; bestD = acc + t * s; }
                acc += s;
            }
            return bestD;
        }

        public KerbLine Reversed()
        {
            // Points are taken in reverse order. Bulges change sign because each arc is now walked
            // the other way.
            KerbLine o = new KerbLine { Closed = Closed };
            int n = Pts.Count;
            for (int i = n - 1; i >= 0; i--) o.Pts.Add(Pts[i]);
            // The bulge between reversed vertices i-1 -> i is the negation of the
            // one that stood between the original i -> i+1, and sits on segment i.
            for (int j = 0; j < n - 1; j++) o.Bulges.Add(-Bulges[n - 2 - j]);
            // A closed line's closing segment is reversed too.
            o.Bulges.Add(Closed && n > 0 && Bulges.Count >= n ? -Bulges[n - 1] : 0);
            return o;
        }
    }
}
