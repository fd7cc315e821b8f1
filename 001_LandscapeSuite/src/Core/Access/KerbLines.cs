using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    public static class KerbLines
    {
        /// <summary>Join the segments of one split kerb end to end into one line again. Each part is
        /// matched at either end, reversed where needed, and appended or prepended. Returns null when a
        /// part cannot be joined to the run.</summary>
        public static KerbLine Join(IList<KerbLine> parts, double tol)
        {
            // Parts that are null or have fewer than two points are dropped before matching, so
            // they never count as a gap.
            var ps = (parts ?? new List<KerbLine>()).Where(p => p != null && p.Pts.Count >= 2).ToList();
            if (ps.Count == 0) return null;
            // The first part seeds the run as an open line; its points and bulges are the ones the
            // run grows from.
            var line = new KerbLine(ps[0].Pts, ps[0].Bulges, false);
            ps.RemoveAt(0);
            bool grew = true;
            // Each pass joins at most one part and starts the scan again; a pass that joins
            // nothing ends the loop, leaving the unmatched parts in ps.
            while (ps.Count > 0 && grew)
            {
                grew = false;
                for (int j = 0; j < ps.Count; j++)
                {
                    var p = ps[j];
                    KerbLine next = null; bool atTail = false;
                    // Tail-to-head is tried first, then each reversed or leading case; with all
                    // four ends inside tol, the first test wins.
                    if ((p.Start - line.End).Length <= tol) next = p;
                    else if ((p.End - line.End).Length <= tol) next = p.Reversed();
                    else if ((p.End - line.Start).Length <= tol) { next = p; atTail = true; }
                    else if ((p.Start - line.Start).Length <= tol) { next = p.Reversed(); atTail = true; }
                    if (next == null) continue;
                    if (!atTail)
                    {  // append: the last vertex stands in for both ends - it takes the peer's first bulge
                        // The run's last bulge is replaced rather than added, so Pts and Bulges
                        // stay the same length after the append.
                        line.Bulges[line.Bulges.Count - 1] = next.Bulges[0];
                        for (int i = 1; i < next.Pts.Count; i++)
                        {
                            line.Pts.Add(next.Pts[i]); line.Bulges.Add(next.Bulges[i]);
                        }
                    }
                    else
                    {   // prepend - KerbLine keeps Bulges[i] as the span FOLLOWING Pts[i], so it leads with its span
                        // The peer's last point equals the run's start, so it is dropped; its last
                        // bulge is dropped with it and the run's own first bulge stays.
                        var ap = next.Pts.Take(next.Pts.Count - 1).ToList();
                        var ab = next.Bulges.Take(next.Pts.Count - 1).ToList();
                        line.Pts.InsertRange(0, ap);
                        line.Bulges.InsertRange(0, ab);
                    }
                    ps.RemoveAt(j); grew = true;
                    break;
                }
            }
            // Null whenever any part could not reach the run, even if every other part joined.
            return ps.Count == 0 ? line : null;  // a gap in the run
        }

        /// <summary>Split a line at one station - <paramref name="atMm"/> mm along the line - into the
        /// kerb cuts' spans. <paramref name="kerbs"/> give each span's From/To relative to the station,
        /// ordered along the line; the result is one span per entry, and <paramref name="outer"/> gets
        /// the line left outside the outermost of them.</summary>
        public static List<KerbLine> Split(KerbLine line, double atMm, IList<KerbCutKerb> kerbs,
            out List<KerbLine> outer)
        {
            outer = new List<KerbLine>();
            var spans = new List<KerbLine>();
            // With no line or no kerbs, both the spans and the outer pieces are empty.
            if (line == null || kerbs == null || kerbs.Count == 0) return spans;
            double L = line.Length;
            // Only the first From and the last To bound the outer pieces, so the kerbs must
            // already be in order along the line.
            double lo = atMm + kerbs[0].FromMm;
            double hi = atMm + kerbs[kerbs.Count - 1].ToMm;
            foreach (var k in kerbs)
                spans.Add(line.Sub(atMm + k.FromMm, atMm + k.ToMm));
            if (line.Closed)
            {   // one run round the loop from the last span's end back to the first span's start
                // The outer run wraps past the loop's start: for example, with L = 10000, lo =
                // 2000 and hi = 5000 it runs from 5000 to 12000. Nothing is added when the spans
                // cover the whole loop.
                if (hi - lo < L - 1e-6) outer.Add(line.Sub(hi, lo + L));
            }
            else
            {
                // the piece before the first span and the piece after the last
                if (lo > 1e-6) outer.Add(line.Sub(0, lo));
                // A tolerance of 1e-6 keeps a zero-length piece from being added when a span meets
                // a line end.
                if (hi < L - 1e-6) outer.Add(line.Sub(hi, L));
            }
            return spans;
        }
    }
}
