using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Site sides marked as carrying a solid screen, and what those screens take off the park.
    /// </summary>
    public static class CarParkScreens
    {
        /// <summary>
        /// Tolerance in drawing units.
        /// </summary>
        public const double Eps = 2;
        /// <summary>How far from a side a picked point may lie and still choose it.</summary>
        public const double Reach = 3000;

        /// <summary>
        /// The site's edges grouped into straight walls, as runs of vertex indices.
        /// </summary>
        public static List<int[]> Sides(IList<LayPt> site)
        {
            // Returns an empty list for a null site or one with fewer than three vertices.
            var runs = new List<int[]>();
            int n = site == null ? 0 : site.Count;
            if (n < 3) return runs;
            var corner = new bool[n];
            int n0 = 0;
            for (int i = 0; i < n; i++)
            {
                LayPt prev = site[(i - 1 + n) % n], pt = site[i], next = site[(i + 1) % n];
                LayPt d0 = pt - prev, d1 = next - pt;
                if (d0.Length < 1e-9 || d1.Length < 1e-9) continue;
                // A turn of 20 degrees or less between edges does not start a new side, so a
                // slightly bent wall counts as one side.
                if (Math.Abs(Math.Atan2(d0.Cross(d1), d0.Dot(d1))) <= 20 * Math.PI / 180)
                    continue;
                corner[i] = true;
                n0++;
            }
            // With no corner at all, the whole ring is a single side running from vertex 0 to the
            // last.
            if (n0 == 0)
            {
                // Each run is {first vertex, last vertex}; its edges leave each vertex in the run,
                // wrapping past the end of the ring.
                runs.Add(new[] { 0, n - 1 });
                return runs;
            }
            int start = 0;
            while (!corner[start]) start++;
            int first = start;
            do
            {
                int e = first;
                while (!corner[(e + 1) % n]) e = (e + 1) % n;
                runs.Add(new[] { first, e });
                first = (e + 1) % n;
            }
            while (first != start);
            return runs;
        }

        static IEnumerable<int> Segs(int[] side, int n)
        {
            int i = side[0];
            // The guard caps the walk at n+1 indices in case side[1] is never reached.
            for (int guard = 0; guard <= n; guard++)
            {
                yield return i;
                if (i == side[1]) yield break;
                i = (i + 1) % n;
            }
        }

        public static int SideOf(IList<LayPt> site, LayPt pt)
        {
            List<int[]> sides = Sides(site);
            int n = site.Count, best = -1;
            // Starting from Reach means a point further than Reach from every edge returns -1.
            double bestd = Reach;
            for (int k = 0; k < sides.Count; k++)
                foreach (int s in Segs(sides[k], n))
                {
                    double dd = CarParkGeom.SegDist(pt, site[s], site[(s + 1) % n]);
                    if (dd < bestd) { bestd = dd; best = k; }
                }
            return best;
        }

        /// <summary>One flag per vertex, true where the edge leaving it belongs to a marked side.</summary>
        public static bool[] Flags(IList<LayPt> site, IEnumerable<LayPt> marks)
        {
            int n = site == null ? 0 : site.Count;
            var f = new bool[n];
            if (n < 3 || marks == null) return f;
            List<int[]> sides = Sides(site);
            foreach (LayPt m in marks)
            {
                int k = SideOf(site, m);
                if (k < 0) continue;
                foreach (int s in Segs(sides[k], n)) f[s] = true;
            }
            return f;
        }

        /// <summary>The middle of a side, used to draw the symbol and to remember which one is chosen.</summary>
        public static LayPt MarkOf(IList<LayPt> site, int side)
        {
            List<int[]> sides = Sides(site);
            int n = site.Count;
            int[] s = sides[side];
            double total = 0;
            foreach (int i in Segs(s, n)) total += CarParkGeom.Dist(site[i], site[(i + 1) % n]);
            double at = 0, half = total / 2;
            foreach (int i in Segs(s, n))
            {
                LayPt a = site[i], b = site[(i + 1) % n];
                double d = CarParkGeom.Dist(a, b);
                if (at + d >= half && d > 0) return a + (b - a) * ((half - at) / d);
                at += d;
            }
            return site[s[0]];
        }

        /// <summary>
        /// Toggles the side the point is on. True when the side is now marked; false when it was
        /// unmarked or the point was nowhere near the site.
        /// </summary>
        public static bool Toggle(IList<LayPt> site, List<LayPt> marks, LayPt pt)
        {
            int k = SideOf(site, pt);
            if (k < 0) return false;
            int before = marks.Count;
            // Every existing mark on the same side is removed, so duplicate marks for one side are
            // cleared together.
            marks.RemoveAll(m => SideOf(site, m) == k);
            if (marks.Count != before) return false;
            // The mark is stored at the side's midpoint rather than the picked point, so later
            // lookups land squarely on that side.
            marks.Add(MarkOf(site, k));
            return true;
        }

        /// <summary>
        /// The outline the park is laid in: the site offset by <paramref name="setback"/> less 2
        /// along each marked side and by -2 everywhere else; null when that outline is degenerate.
        /// </summary>
        public static List<LayPt> LayOutline(IList<LayPt> site, bool[] flags, double setback)
        {
            var d = new double[site.Count];
            for (int i = 0; i < d.Length; i++)
                d[i] = flags != null && i < flags.Length && flags[i]
                    ? Math.Max(0, setback) - 2 : -2;
            List<LayPt> r = BorderGeom.Offset(site, d, false);
            // An outline under 1e6 square units, 1 m² in millimetres, is treated as degenerate.
            if (r.Count < 3 || CarParkGeom.SelfIntersects(r) || CarParkGeom.Area(r) < 1e6) return null;
            return r;
        }

        /// <summary>
        /// The strips a marked screen takes off the park: one per marked edge, reaching in as far
        /// as its setback.
        /// </summary>
        public static List<List<LayPt>> Bands(IList<LayPt> site, bool[] flags, double setback)
        {
            var bands = new List<List<LayPt>>();
            int n = site == null ? 0 : site.Count;
            if (n < 3 || flags == null || setback <= 0) return bands;

            var grow = new double[n];
            for (int i = 0; i < n; i++) grow[i] = i < flags.Length && flags[i] ? setback : 0;
            List<LayPt> shrunk = BorderGeom.Offset(site, grow, false);
            // Bands pair each vertex with its offset partner, so an offset that gained or lost
            // vertices cannot be used.
            if (shrunk.Count != n) return bands;

            for (int i = 0; i < n; i++)
            {
                if (i >= flags.Length || !flags[i]) continue;
                int j = (i + 1) % n;
                List<LayPt> rim = CarParkGeom.Clean(new List<LayPt> { site[i], site[j], shrunk[j], shrunk[i] }, 0.5);
                // Strips of 10000 square units or less, 0.01 m² in millimetres, are discarded.
                if (rim.Count >= 3 && CarParkGeom.Area(rim) > 10000) bands.Add(rim);
            }
            return bands;
        }

        /// <summary>
        /// Removes from every parking strip the stretch along it that a door's throat covers. A
        /// strip the throat does not touch is left alone; one it crosses comes out as up to two
        /// pieces.
        /// </summary>
        public static List<List<LayPt>> Cut(List<List<LayPt>> quads, IList<LayPt> throat)
        {
            if (throat == null || throat.Count < 3) return quads;
            var outq = new List<List<LayPt>>();
            foreach (List<LayPt> q in quads)
            {
                // Only four-sided strips are cut; anything else, or a strip the throat does not
                // overlap, passes through unchanged.
                if (q.Count != 4 || !CarParkGeom.BoxesMeet(q, throat, 1)
                    || !CarParkGeom.Overlap(q, throat, 1))
                {
                    outq.Add(q);
                    continue;
                }
                // The strip's length runs along edge q[0] to q[1]; the throat is projected onto
                // that line to find the stretch it covers.
                LayPt a = q[0], b = q[1];
                double len = CarParkGeom.Dist(a, b);
                // A strip shorter than 1 unit that the throat touches is dropped entirely.
                if (len < 1) continue;
                LayPt dir = (b - a) * (1 / len);
                LayPt Pt(double t) => a + dir * t;

                double lo = double.MaxValue, hi = double.MinValue;
                foreach (LayPt v in throat)
                {
                    double along = (v - a).Dot(dir);
                    lo = Math.Min(lo, along);
                    hi = Math.Max(hi, along);
                }
                // The point on the opposite edge at the same distance along.
                LayPt Far(double t)
                {
                    LayPt p = Pt(t), c = q[3], e = q[2];
                    double den = (e - c).Dot(dir);
                    double frac = Math.Abs(den) < 1e-9 ? 0 : (p - c).Dot(dir) / den;
                    return c + (e - c) * frac;
                }
                // A leftover piece must be over 100 long on its side of the throat; e.g. a 5000
                // strip with the throat spanning 2000 to 3000 gives pieces 0–2000 and 3000–5000.
                if (lo > 100)
                    outq.Add(CarParkGeom.Clean(new List<LayPt> { a, Pt(Math.Min(lo, len)),
                                             Far(Math.Min(lo, len)), q[3] }, 0.5));
                if (hi < len - 100)
                    outq.Add(CarParkGeom.Clean(new List<LayPt> { Pt(Math.Max(0, hi)), b,
                                             q[2], Far(Math.Max(0, hi)) }, 0.5));
            }
            outq.RemoveAll(x => x.Count < 3 || CarParkGeom.Area(x) < 10000);
            return outq;
        }

        public static string SideName(IList<LayPt> site, int side)
        {
            List<int[]> sides = Sides(site);
            int n = site.Count;
            if (side < 0 || side >= sides.Count) return "an edge";
            LayPt nrm = new LayPt(0, 0);
            // Edge normals are weighted by edge length, so the longest part of a bent side decides
            // its compass name.
            LayPt[] normals = BorderGeom.Normals(site, true);
            foreach (int i in Segs(sides[side], n))
                nrm += normals[i] * CarParkGeom.Dist(site[i], site[(i + 1) % n]);
            return "the " + Compass(nrm) + " edge";
        }

        /// <summary>
        /// Compass name of a direction. Atan2(x, y) — easting first, so the angle is measured
        /// clockwise from north.
        /// </summary>
        public static string Compass(LayPt d)
        {
            if (d.Length < 1e-9) return "";
            string[] names = { "north", "north-east", "east", "south-east",
                               "south", "south-west", "west", "north-west" };
            double deg = Math.Atan2(d.X, d.Y) * 180 / Math.PI;
            deg = ((deg % 360) + 360) % 360;
            // Adding 22.5 centres each 45-degree sector on its name; e.g. 30° gives
            // floor(52.5/45)=1, north-east.
            return names[(int)Math.Floor((deg + 22.5) / 45) % 8];
        }

        /// <summary>Two letters, for buttons that have no room for a sentence.</summary>
        public static string Short(LayPt d)
        {
            if (d.Length < 1e-9) return "";
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            double deg = Math.Atan2(d.X, d.Y) * 180 / Math.PI;
            deg = ((deg % 360) + 360) % 360;
            return names[(int)Math.Floor((deg + 22.5) / 45) % 8];
        }
    }
}
