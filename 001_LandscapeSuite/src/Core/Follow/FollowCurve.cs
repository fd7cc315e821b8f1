/*
 * Builds sampled plane curves as index-aligned lists of points and unit tangents, either by
 * walking a chain of straight and circular-arc segments from a start point and heading, or from a
 * given point list. Circle samples its points and passes them to Of, which derives tangents from
 * neighbouring points, while Chain computes each tangent from the running heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    public sealed class FollowCurve
    {
        /// <summary>
        /// Tan[i] is the unit direction of travel at Pts[i].
        /// </summary>
        public List<LayPt> Pts = new List<LayPt>();
        public List<LayPt> Tan = new List<LayPt>();
        public bool Closed;

        // 区間形式：[直線長] または [半径, 角度(度), 1=左/-1=右]
        public static FollowCurve Chain(LayPt p0, double h0deg, IList<double[]> segs, double step = 15)
        {
            double hd = h0deg * FollowGeom.D2R;
            LayPt cur = p0;
            var o = new FollowCurve();
            o.Pts.Add(cur);
            o.Tan.Add(new LayPt(Math.Cos(hd), Math.Sin(hd)));
            foreach (double[] sg in segs)
            {
                if (sg.Length == 1)
                {
                    double d = sg[0];
                    // Splits the line into equal pieces no longer than step, at least one: length
                    // 40 with step 15 gives 3 pieces of about 13.3.
                    int n = Math.Max(1, (int)Math.Ceiling(d / step));
                    LayPt st = cur;
                    for (int i = 1; i <= n; i++)
                    {
                        o.Pts.Add(new LayPt(st.X + Math.Cos(hd) * d * i / n, st.Y + Math.Sin(hd) * d * i / n));
                        o.Tan.Add(new LayPt(Math.Cos(hd), Math.Sin(hd)));
                    }
                }
                else
                {
                    double L = sg[0], th = sg[1] * FollowGeom.D2R, R = sg[2];
                    // Arc length is radius times radians: radius 30 over 90 degrees is about 47.1,
                    // so n = ceil(47.1 / 15) = 4.
                    int n = Math.Max(2, (int)Math.Ceiling(L * th / step));
                    // The centre sits one radius along the left normal for flag 1 and along the
                    // right for -1, so turning by flag times angle keeps the arc tangent to the
                    // incoming heading.
                    LayPt ctr = cur + new LayPt(-Math.Sin(hd), Math.Cos(hd)) * (R * L);
                    double a0 = Math.Atan2(cur.Y - ctr.Y, cur.X - ctr.X);
                    for (int i = 1; i <= n; i++)
                    {
                        double ai = a0 + R * th * i / n, h = hd + R * th * i / n;
                        o.Pts.Add(new LayPt(ctr.X + L * Math.Cos(ai), ctr.Y + L * Math.Sin(ai)));
                        o.Tan.Add(new LayPt(Math.Cos(h), Math.Sin(h)));
                    }
                    hd += R * th;
                }
                cur = o.Pts[o.Pts.Count - 1];
            }
            return o;
        }
        // 点列を折れ線曲線に
        public static FollowCurve Of(IList<LayPt> pts, bool closed)
        {
            var c = new FollowCurve { Closed = closed };
            int n = pts.Count;
            c.Pts.AddRange(pts);
            for (int i = 0; i < n; i++)
            {
                // Open ends use a one-sided difference with the endpoint itself; a single point
                // gets a zero tangent because Unit leaves a zero vector at zero.
                LayPt p = closed ? pts[(i - 1 + n) % n] : pts[Math.Max(0, i - 1)];
                LayPt q = closed ? pts[(i + 1) % n] : pts[Math.Min(n - 1, i + 1)];
                c.Tan.Add(FollowGeom.Unit(q - p));
            }
            return c;
        }
        public static FollowCurve Circle(LayPt c, double r, bool cw, double step = 15)
        {
            // At least 24 samples; radius 100 with step 15 gives ceil(41.9) = 42.
            int n = Math.Max(24, (int)Math.Ceiling(2 * Math.PI * r / step));
            var pt = new List<LayPt>();
            for (int i = 0; i < n; i++)
            {
                double a = (cw ? -1 : 1) * 2 * Math.PI * i / n;
                pt.Add(new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return Of(pt, true);
        }
    }
}
