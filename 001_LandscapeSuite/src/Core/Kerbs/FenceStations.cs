using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// Where a fence falls along a kerb face: the posts, the panels between them, the gates, the legs
    /// between bends and the stretches between gates.
    /// All of it by arc length along the FACE — the thing that was laid out in the ground.
    /// </summary>
    public sealed class FenceStations
    {
        public List<LayPt> Posts = new List<LayPt>();                              // where the posts go, in order
        public List<KeyValuePair<LayPt[], double>> Panels = new List<KeyValuePair<LayPt[], double>>(); // each whole panel's run between posts, and its length
        public List<KeyValuePair<LayPt[], double>> Gates = new List<KeyValuePair<LayPt[], double>>();
        public List<double> Legs = new List<double>();                             // one per leg between bends
        public List<double> Stretches = new List<double>();                        // the runs between gates, or between the ends when there are none
        public int CutPanels;                                                      // panels shorter than the spacing, when not shared out equally
        public double PanelsMm, LastCutMm;
        public double GatesMm;                                                     // length given up to the gates

        public static FenceStations Of(KerbLine face, double spacingMm)
        {
            return Of(face, spacingMm, null);
        }

        public static FenceStations Of(KerbLine face, double spacingMm, IList<FenceGate> gates)
        {
            return Of(face, spacingMm, gates, false);
        }

        // `equal`: each stretch is shared out in equal panels instead of running at the spacing with
        // a cut on the end.
        public static FenceStations Of(KerbLine face, double spacingMm, IList<FenceGate> gates, bool equal)
        {
            FenceStations R = new FenceStations();
            // An empty result comes back for a missing face, a single point, or a spacing that is
            // zero, negative or NaN.
            if (face == null || face.Pts.Count < 2 || !(spacingMm > 0)) return R;
            int m = face.Pts.Count;
            int edges = face.Closed ? m : m - 1;
            List<double> at = new List<double> { 0 };
            // at[k] is the arc length from the start of the face to vertex k. A closed face has
            // one more edge, which wraps from the last vertex back to the first, so at ends at the
            // full ring length.
            for (int k = 0; k < edges; k++) at.Add(at[k] + KerbLine.SegLen(face.Pts[k], face.Pts[(k + 1) % m], k < face.Bulges.Count ? face.Bulges[k] : 0));
            double total = at[at.Count - 1];

            // The LEGS: the vertices where the face turns by more than half a degree.
            List<double> legs = new List<double> { 0 };
            for (int k = 1; k < edges; k++)
            {
                // On an open face the last vertex is an end, not a bend.
                if (!face.Closed && k >= m - 1) break;
                double ch = at[k];
                // The turn is measured with points 1 mm either side of the vertex rather than from
                // the segment ends, so a bulged segment is judged by its tangent at the vertex.
                LayPt p0 = face.PointAt(Math.Max(0, ch - 1)), p1 = face.PointAt(ch), p2 = face.PointAt(Math.Min(total, ch + 1));
                LayPt a = p1 - p0, b = p2 - p1;
                double la = a.Length, lb = b.Length;
                if (la < 1e-9 || lb < 1e-9) continue;
                // A leg breaks where the cosine of the turn is under cos 0.5°. For example, a 90°
                // corner gives 0, which breaks the leg, and a dead-straight run gives 1, which
                // does not.
                if (a.Dot(b) / (la * lb) < Math.Cos(0.5 * Math.PI / 180)) legs.Add(ch);
            }
            legs.Add(total);

            // the GATES: each in order along the face, clipped to it, with overlapping ones merged.
            List<KeyValuePair<double, double>> g = new List<KeyValuePair<double, double>>();
            // Gates with no width are dropped, and the rest are taken in order of From so that the
            // merge below only ever has to look at the last span kept.
            foreach (FenceGate w in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(gates ?? new List<FenceGate>(), x => x != null && x.WidthMm > 0), x => x.From))
            {
                double a = Math.Max(0, w.From), b = Math.Min(total, w.To);
                // A gate that keeps less than 1 mm of face after clipping is ignored.
                if (b - a < 1) continue;
                // A gate that starts within 1 mm of the previous span's end is folded into it. For
                // example, spans 1000–2000 and 2000.5–3000 become one span, 1000–3000.
                if (g.Count > 0 && a <= g[g.Count - 1].Value + 1)
                {
                    KeyValuePair<double, double> last = g[g.Count - 1];
                    g[g.Count - 1] = new KeyValuePair<double, double>(last.Key, Math.Max(last.Value, b));
                    continue;
                }
                g.Add(new KeyValuePair<double, double>(a, b));
            }
            foreach (KeyValuePair<double, double> sp in g) R.Gates.Add(new KeyValuePair<LayPt[], double>(new[] { face.PointAt(sp.Key), face.PointAt(sp.Value) }, sp.Value - sp.Key));

            // the POSTS: the leg points for what they are (corner, return), then the run runs at the
            // spacing, with a cut panel on the end of it, and each gate's opening holds a post either side.
            List<double> cuts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(legs, System.Linq.Enumerable.SelectMany(g, sp => new[] { sp.Key, sp.Value }))), c => c));
            List<double> cleaned = new List<double>();
            // Breakpoints within 1 mm of the one before are dropped, so a gate edge sitting on a
            // bend yields one post, not two.
            foreach (double s in cuts) if (cleaned.Count == 0 || s - cleaned[cleaned.Count - 1] > 1) cleaned.Add(s);
            // The end of the face is restored if the 1 mm clean-up removed it. Without it the last
            // stretch would never be fenced.
            if (cleaned.Count > 0 && total - cleaned[cleaned.Count - 1] > 1e-6 && Math.Abs(cleaned[cleaned.Count - 1] - total) > 1) cleaned.Add(total);

            for (int k = 1; k < legs.Count; k++) { double leg = legs[k] - legs[k - 1]; if (leg > 1e-6) R.Legs.Add(leg); }

            // A post within 1 mm of the last one placed is skipped. This is why consecutive
            // intervals can share their common end without doubling it.
            System.Action<LayPt> put = pt => { if (R.Posts.Count == 0 || (R.Posts[R.Posts.Count - 1] - pt).Length > 1) R.Posts.Add(pt); };
            for (int k = 0; k + 1 < cleaned.Count; k++)
            {
                double a = cleaned[k], b = cleaned[k + 1];
                if (b - a <= 1e-6) continue;
                double mid = 0.5 * (a + b);
                // The interval's midpoint decides whether it is a gate opening. Gate openings
                // carry posts at both ends and no panels.
                bool inGate = g.Any(sp => mid > sp.Key && mid < sp.Value);
                put(face.PointAt(a));
                if (inGate) { put(face.PointAt(b)); R.GatesMm += b - a; continue; }
                R.Stretches.Add(b - a);
                List<double> s2 = new List<double>();
                if (equal)
                {
                    // the stretch shares itself out: equal panels along the whole of it, never one at the
                    // spacing with a remainder on the end of it. n panels, each of (b-a)/n.
                    int n = Math.Max(1, (int)Math.Ceiling((b - a) / spacingMm - 1e-9));
                    for (int j = 0; j < n; j++) s2.Add(a + (b - a) * j / n);
                }
                else
                {
                    // Posts go down at the spacing until within 1 mm of b. A remainder of 1 mm or
                    // less is therefore absorbed into the last panel rather than making a sliver.
                    for (double x = a; x < b - 1; x += spacingMm) s2.Add(x);
                }
                // The stretch end is always a post, so the panel before it takes whatever length
                // is left.
                s2.Add(b);
                for (int j = 0; j < s2.Count; j++)
                {
                    LayPt pt = face.PointAt(s2[j]);
                    put(pt);
                    if (j == 0) continue;
                    double pn = s2[j] - s2[j - 1];
                    R.Panels.Add(new KeyValuePair<LayPt[], double>(new[] { face.PointAt(s2[j - 1]), pt }, pn));
                    R.PanelsMm += pn;
                    // Only panels at least 1 mm short count as cuts. LastCutMm keeps the most
                    // recent one, so with several stretches it reports the final stretch's cut.
                    if (!equal && pn < spacingMm - 1) { R.CutPanels++; R.LastCutMm = pn; }
                }
            }
            // a closed ring that ends where it began has one post too many on the seam (both ends meaning
            // the same place); a loose face keeps both of its ends.
            if (face.Closed && R.Posts.Count > 1 && (R.Posts[0] - R.Posts[R.Posts.Count - 1]).Length <= 1)
                R.Posts.RemoveAt(R.Posts.Count - 1);
            return R;
        }
    }

    /// <summary>
    /// Pin-to-pin words, for the boards and the report rows — one place knows what each thing is called.
    /// </summary>
    public static class RunSectionWords
    {
        public static string Title(string sort)
        {
            // A blank sort falls back to the generic wording. Otherwise HardKind supplies the
            // run's title.
            return string.IsNullOrWhiteSpace(sort) ? "Section" : HardKind.RunTitle(sort) + " Section";
        }

        public static string Pick(string sort)
        {
            return Title(sort) + " — select " + (string.IsNullOrWhiteSpace(sort) ? "a run" : "a " + HardKind.RunNoun(sort) + " run") + " (its line or its pieces): ";
        }

        public static string Where(string sort)
        {
            return Title(sort) + " — where the detail goes: ";
        }

        public static string NotARun(string sort)
        {
            return Title(sort) + ": that is not " + (string.IsNullOrWhiteSpace(sort) ? "a run" : "a " + HardKind.RunNoun(sort) + " run") + " laid by the suite.";
        }
    }

    public static class KerbPresentation
    {
        // Board joints exist to be red beads at a scale where a joint can be seen and snapped to.
        // Below that the same beads add substantial geometry without becoming useful, so large/detail
        // plots suppress them while coordinate dimensions and construction guides remain intact.
        public static bool JointsAt(double plotDen)
        {
            // The scale is inclusive at 1:100, and the tiny margin lets a value parsed as
            // 100.0000000001 still count. A zero or negative denominator shows no joints.
            return plotDen > 0 && plotDen <= 100.000000001;
        }

        // The shadow of an upstand: its height laid along the diagonal to the south-east.
        public static LayPt ShadowShift(double upstandMm)
        {
            // The offset is split equally over x and y so that its length equals the upstand.
            // Negative heights give no shadow.
            double s = Math.Max(0, upstandMm) / Math.Sqrt(2);
            return new LayPt(s, -s);
        }
    }
}
