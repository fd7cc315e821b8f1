using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    // Where a band sits on an area's outline: inside it, outside it, or
    // centred on it. This holds the stored code for each choice and the
    // arithmetic that goes with it.
    public enum BandSits { Inside, Outside, Centred, None }

    // The sit's arithmetic, with no AutoCAD in it.
    public static class BandSit
    {
        public static readonly string[] Words = { "Inside", "Outside", "Centred" };

        public static string Code(BandSits s)
        {
            switch (s) {
            case BandSits.Outside: return "out";
            case BandSits.Centred: return "mid";
            default: return "in";
            }
        }

        public static BandSits Of(string code)
        {
            // Any code it does not know, including null, reads as Inside.
            return code == "out" ? BandSits.Outside : code == "mid" ? BandSits.Centred : BandSits.Inside;
        }

        // How far the outline moves for each sit: the full width when the
        // band is outside, half of it when centred, and none when inside.
        public static double Offset(BandSits s, double width)
        {
            if (width <= 0) return 0;
            switch (s) {
            case BandSits.Outside: return width;
            case BandSits.Centred: return width / 2;
            default: return 0;
            }
        }

        // What each sit does to the field, in the words the chooser shows.
        public static string FieldWords(BandSits s)
        {
            switch (s) {
            // These texts are shown to the user, so a change here changes what the chooser shows.
            case BandSits.Outside: return "the band runs outside your outline · the field keeps its outline and its m²";
            case BandSits.Centred: return "the band sits on your outline, half each side · the field shrinks by half the band";
            default: return "your outline doesn’t move";
            }
        }

        // Grows the area by the band width. Edges it shares with the other
        // areas stay where they are. Holes are offset the same way, and the
        // arcs are copied across.
        public static PlanArea Grow(PlanArea a, double d,
            IEnumerable<PlanArea> others)
        {
            // The same instance comes back unchanged when there is nothing to grow.
            if (a == null || d <= 1e-9 || a.Outer == null || a.Outer.Count < 3) return a;
            var cut = new List<LayPt[]>();
            if (others != null) {
                foreach (PlanArea o in others) {
                    // Both the reference and the Id are checked, so a copy of the area itself is
                    // not taken as a neighbour.
                    if (o == null || (object)o == a || o.Id == a.Id) continue;
                    AddEdges(cut, o.Outer);
                    foreach (var h in o.Holes) AddEdges(cut, h);
                }
            }
            var g = new PlanArea(a.Id, Offset(a.Outer, d, false, cut));
            foreach (List<LayPt> h in a.Holes) g.Holes.Add(Offset(h, d, true, cut));
            // The arc index arrays are cloned so the grown area does not share them with the
            // original.
            g.Arcs.AddRange(a.Arcs.Select(r => (int[])r.Clone()));
            foreach (List<int[]> hr in a.HoleArcs)
                g.HoleArcs.Add(hr.Select(r => (int[])r.Clone()).ToList());
            return g;
        }

        static void AddEdges(List<LayPt[]> segs, IList<LayPt> loop)
        {
            if (loop == null) return;
            for (int i = 0; i < loop.Count; i++)
                segs.Add(new[] { loop[i], loop[(i + 1) % loop.Count] });
        }

        public static bool Shared(LayPt a, LayPt b, IEnumerable<LayPt[]> others)
        {
            if (others == null) return false;
            foreach (LayPt[] o in others)
                if (BorderPlan.Overlap(a, b, o[0], o[1]) > 1) return true;
            return false;
        }

        // Offsets the outline by d. Each vertex goes to where the lines of
        // its two offset edges cross, so a square corner stays square. Shared
        // edges do not move, and each vertex moves at most 4 × d. For an
        // island (a hole) the direction is reversed.
        public static List<LayPt> Offset(IList<LayPt> loop, double d, bool island,
            IEnumerable<LayPt[]> shared)
        {
            int n = loop.Count;
            var v = new List<LayPt>(n);
            if (n < 3) { v.AddRange(loop); return v; }
            // The sign of the area sets the winding, so the normal points outward whichever way
            // the loop runs.
            double sgn = LayMath.Area(loop) >= 0 ? 1 : -1;
            if (island) sgn = -sgn;
            var edge = shared == null ? new List<LayPt[]>() : shared.ToList();
            var off = new double[n];
            var n0 = new LayPt[n];
            for (int i = 0; i < n; i++) {
                LayPt a = loop[i], b = loop[(i + 1) % n];
                LayPt r = b - a;
                double L = r.Length;
                n0[i] = L < 1e-9 ? new LayPt(0, 0) : new LayPt(r.Y / L * sgn, -r.X / L * sgn);
                off[i] = Shared(a, b, edge) ? 0 : d;
            }
            for (int i = 0; i < n; i++) {
                int prev = (i - 1 + n) % n;
                LayPt p = loop[i];
                LayPt u = n0[prev], w = n0[i];
                double cross = u.X * w.Y - u.Y * w.X;
                if (Math.Abs(cross) < 1e-9) {
                    // parallel edges: a straight run
                    double e = Math.Max(off[prev], off[i]);
                    var use = w.Length > 0 ? w : u;
                    v.Add(p + use * e);
                    continue;
                }
                double s = off[prev], t = off[i];
                // This solves rel·u = s and rel·w = t, giving the corner where the two offset
                // lines cross.
                double x = (s * w.Y - t * u.Y) / cross;
                double y = (u.X * t - w.X * s) / cross;
                var rel = new LayPt(x, y);
                // Sharp corners would send the mitre far out, so it is clamped to 4 times the
                // larger offset.
                double limit = 4 * Math.Max(s, t);
                if (limit > 0 && rel.Length > limit) rel *= limit / rel.Length;
                v.Add(p + rel);
            }
            return v;
        }
    }
}
