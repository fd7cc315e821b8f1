/*
 * Picks the set-out points of a polyline run and labels them: S and E at the ends of an open run,
 * TP at each vertex touching an arc segment, and AP at each vertex where straight segments turn.
 * Words summarises such a list by counting labels, and What prefixes a label with the run's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SetOut
{
    public sealed class RunPoint
    {
        public string Label = "";
        public double X, Y;
        public int Vertex;
        public override string ToString() { return Label + "@" + Vertex.ToString(CultureInfo.InvariantCulture); }
    }

    public static class RunPoints
    {
        /// <summary>
        /// Smallest heading change, in radians, that makes a vertex an angle point. Smaller turns
        /// count as straight, and that vertex is not listed.
        /// </summary>
        const double StraightOn = 0.0001;

        public static List<RunPoint> Of(IList<LayPt> v, IList<double> bulges, bool closed)
        {
            var outp = new List<RunPoint>();
            if (v == null || v.Count < 2) return outp;
            int n = v.Count;
            int segs = closed ? n : n - 1;
            // A missing bulge list or an out-of-range index reads as a straight segment.
            Func<int, double> bulge = i => bulges != null && i >= 0 && i < bulges.Count ? bulges[i] : 0;
            Func<int, bool> curved = i => Math.Abs(bulge(((i % n) + n) % n)) > 1e-12;
            int tp = 0, ap = 0;
            if (!closed) outp.Add(new RunPoint { Label = "S", X = v[0].X, Y = v[0].Y, Vertex = 0 });
            // An open run visits only the interior vertices 1..n-2, since its ends are S and E. A
            // closed run visits every vertex, with segment n-1 joining the last vertex back to the
            // first.
            for (int i = closed ? 0 : 1; i <= (closed ? n - 1 : n - 2); i++)
            {
                // Segment i runs from vertex i to i+1, so each vertex sits between segment i-1 and
                // segment i, both wrapped to the segment count. TP and AP numbers count up
                // separately in vertex order.
                int before = ((i - 1) % segs + segs) % segs, after = i % segs;
                bool curveIn = curved(before), curveOut = curved(after);
                if (curveIn || curveOut)
                {
                    outp.Add(new RunPoint { Label = "TP" + (++tp).ToString(CultureInfo.InvariantCulture),
                        X = v[i].X, Y = v[i].Y, Vertex = i });
                    continue;
                }
                LayPt p0 = v[((i - 1) % n + n) % n], p1 = v[i], p2 = v[(i + 1) % n];
                double h0 = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
                double h1 = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                // IEEERemainder wraps the heading change into -π..π, so headings of 179° and -179°
                // give a 2° turn rather than 358°.
                if (Math.Abs(Math.IEEERemainder(h1 - h0, Math.PI * 2)) >= StraightOn)
                    outp.Add(new RunPoint { Label = "AP" + (++ap).ToString(CultureInfo.InvariantCulture),
                        X = v[i].X, Y = v[i].Y, Vertex = i });
            }
            if (!closed) outp.Add(new RunPoint { Label = "E", X = v[n - 1].X, Y = v[n - 1].Y, Vertex = n - 1 });
            return outp;
        }

        public static string Words(IList<RunPoint> pts)
        {
            if (pts == null || pts.Count == 0) return "no points";
            var w = new List<string>();
            bool start = pts.Any(p => p.Label == "S"), end = pts.Any(p => p.Label == "E");
            if (start | end) w.Add(start & end ? "start and end" : start ? "start" : "end");
            int tp = pts.Count(p => p.Label.StartsWith("TP", StringComparison.Ordinal));
            int ap = pts.Count(p => p.Label.StartsWith("AP", StringComparison.Ordinal));
            if (tp > 0) w.Add(tp + " tangent point" + (tp == 1 ? "" : "s"));
            if (ap > 0) w.Add(ap + " angle point" + (ap == 1 ? "" : "s"));
            return string.Join(" · ", w.ToArray());
        }

        public static string What(string runName, string label)
        { return (string.IsNullOrEmpty(runName) ? "A Run" : runName) + " · " + label; }
    }
}
