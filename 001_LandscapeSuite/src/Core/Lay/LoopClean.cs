using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Lay
{
    public static class LoopClean
    {
 
        /// <summary>
        /// Lengths are in millimetres, so corners closer than half a millimetre count as one.
        /// </summary>
        public const double TolMm = 0.5;

        public static bool IsClean(IList<LayPt> loop, double tol = TolMm)
        {
            // Null passes as clean, so CleanAll copies it to an empty loop and then drops it.
            if (loop == null) return true;
            int n = loop.Count;
            for (int i = 0; i < n; i++) if (!Finite(loop[i])) return false;
            if (n < 3) return true;                     // a loop of any size short of a triangle is degenerate elsewhere
            for (int i = 0; i < n; i++)
            {
                LayPt a = loop[(i - 1 + n) % n], b = loop[i], c = loop[(i + 1) % n];
                if ((c - b).Length < tol) return false;                        // a leg that short is a twin of its neighbour
                if (IsSpike(a, b, c, tol)) return false;                       // the corner runs straight back over its own leg
            }
            return true;
        }

        public static List<LayPt> Clean(IList<LayPt> loop, IList<int[]> arcs, out List<int[]> arcsOut, double tol = TolMm)
        {
            arcsOut = new List<int[]>();
            if (loop == null) return new List<LayPt>();
            int n = loop.Count;

            bool[] keep = new bool[n];
            for (int i = 0; i < n; i++) keep[i] = Finite(loop[i]);     // reject the corrupt first; every stage below assumes finite input

            bool changed = true; int guard = 0;
            // Each pass drops at least one corner or stops, so the loop ends once corners run out;
            // 64 limits how many passes run.
            while (changed && guard++ < 64)            // guard: progress every pass at worst, so this always ends well before it
            {
                changed = false;
                List<int> idx = new List<int>();
                for (int i = 0; i < n; i++) if (keep[i]) idx.Add(i);
                int m = idx.Count;
                if (m < 3) break;                       // fewer than three corners left: nothing drawable

                // Twin corners are cleared first. The wrap leg and spikes are checked only on a
                // pass that drops no twin, so a spike is never judged against a corner that is
                // about to merge.
                for (int k = 1; k < m; k++)                        // neighbours
                    if ((loop[idx[k]] - loop[PrevKept(keep, idx[k], n)]).Length < tol)
                    { keep[idx[k]] = false; changed = true; }

                if (!changed)
                {
                    if ((loop[idx[m - 1]] - loop[idx[0]]).Length < tol)   // wrap leg: the last corner meets the first
                    { keep[idx[m - 1]] = false; changed = true; }
                    else
                        for (int k = 0; k < m; k++)                       // a corner that doubles back over its own leg
                        {
                            LayPt a = loop[idx[(k - 1 + m) % m]], b = loop[idx[k]], c = loop[idx[(k + 1) % m]];
                            // Only one spike is dropped per pass, since dropping it changes its
                            // neighbours' corners.
                            if (IsSpike(a, b, c, tol)) { keep[idx[k]] = false; changed = true; break; }
                        }
                }
            }

 
            List<LayPt> outPts = new List<LayPt>();
            int[] map = new int[n];
            for (int i = 0; i < n; i++)
            {
                if (keep[i]) outPts.Add(loop[i]);
                // A dropped corner maps to the last kept corner before it, so arc ends move onto
                // corners that survive.
                map[i] = outPts.Count - 1;             // index of the corner that carries a dropped one
            }
            // Fewer than three survivors gives an empty loop, and arcsOut stays empty.
            if (outPts.Count < 3) return new List<LayPt>();
            for (int i = 0; i < n && map[i] < 0; i++) map[i] = 0;   // nothing kept before index i: it joins corner 0

            if (arcs != null)
            {
                foreach (var a in arcs)
                {
                    if (a == null || a.Length < 2) continue;
                    // Out-of-range arc ends are clamped into the loop, not dropped.
                    int a0 = Math.Max(0, Math.Min(n - 1, a[0]));
                    int a1 = Math.Max(0, Math.Min(n - 1, a[1]));
                    int m0 = map[a0], m1 = map[a1];
                    if (m1 < m0 || m0 < 0 || m1 >= outPts.Count) continue;   // corrupt interval
                    // An arc whose two distinct ends collapsed onto one corner has no span left,
                    // so it is dropped.
                    if (m1 == m0 && a[1] > a[0]) continue;     // an arc whose corners all merged into one
                    arcsOut.Add(new[] { m0, m1 });
                }
            }
            return outPts;
        }

        public static List<LayPt> Clean(IList<LayPt> loop, double tol = TolMm)
        {
            List<int[]> ignored;
            return Clean(loop, null, out ignored, tol);
        }


        public static List<IList<LayPt>> CleanAll(IList<IList<LayPt>> loops, IList<List<int[]>> arcs, out List<List<int[]>> arcsOut, double tol = TolMm)
        {
            // arcsOut stays null when no arcs are given; otherwise it holds one entry per kept
            // loop, matching loopsOut.
            arcsOut = arcs == null ? null : new List<List<int[]>>();
            var loopsOut = new List<IList<LayPt>>();
            if (loops == null) return loopsOut;
            for (int i = 0; i < loops.Count; i++)
            {
                var loop = loops[i];
                var arc = (arcs != null && i < arcs.Count) ? arcs[i] : null;
                List<int[]> arcOut;
                List<LayPt> clean;
                // Clean loops are copied as they are, and their arcs are cloned so the output
                // shares no arrays with the input.
                if (IsClean(loop, tol))
                {
                    clean = loop == null ? new List<LayPt>() : new List<LayPt>(loop);
                    arcOut = arc == null ? new List<int[]>() : arc.Where(a => a != null).Select(a => (int[])a.Clone()).ToList();
                }
                else clean = Clean(loop, arc, out arcOut, tol);
                if (clean.Count < 3) continue;       // a loop that cleans away to nothing must not survive as a zero-corner loop
                loopsOut.Add(clean);
                if (arcsOut != null) arcsOut.Add(arcOut);
            }
            return loopsOut;
        }

        /// <summary>
        /// NaN gives 0 rather than the exception Math.Sign throws.
        /// </summary>
        public static int Sign(double v) { return double.IsNaN(v) ? 0 : Math.Sign(v); }

        public static bool Finite(LayPt p)
        {
            return !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);
        }

        public static bool Finite(IList<LayPt> poly)
        {
            if (poly == null) return true;
            for (int i = 0; i < poly.Count; i++) if (!Finite(poly[i])) return false;
            return true;
        }

        static int PrevKept(bool[] keep, int i, int n)
        {
            for (int k = i - 1; k >= 0; k--) if (keep[k]) return k;
            // Returning i itself gives a zero-length leg, which is below tol, so this path cannot
            // arise from the call in Clean, where k starts at 1 and idx[0] is kept.
            return i;                     // nothing kept below i
        }

        /// <summary>
        /// A spike is a reversing corner whose vertex lies within tol of the line from a to c and
        /// projects past either end of it. For example, a=(0,0), b=(10,0), c=(5,0.1) gives t=2,
        /// which is a spike.
        /// </summary>
        static bool IsSpike(LayPt a, LayPt b, LayPt c, double tol)
        {
            LayPt u = b - a, v = c - b;
            double lu = u.Length, lv = v.Length;
            if (lu < 1e-12 || lv < 1e-12) return false;      // a zero-length leg has no doubling-back; the other test reports it
            if (u.Dot(v) >= 0) return false;                 // the legs do not reverse
            LayPt ac = c - a;
            double lac = ac.Length;
            if (lac < tol) return true;                               // out and straight back to where it stood
            if (Math.Abs(ac.Cross(b - a)) / lac >= tol) return false; // it turns off that line: a real corner
            double t = (b - a).Dot(ac) / (lac * lac);
            return t < 0 || t > 1;                                    // the vertex projects off the chord, so it doubles back over itself
        }

    }
}
