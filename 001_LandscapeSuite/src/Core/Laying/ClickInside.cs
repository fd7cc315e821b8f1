namespace LandscapeSuite.Core.Laying
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using LandscapeSuite.Core.Lay;
    using LandscapeSuite.Core.Placing;

    public static class ClickInside
    {
        /// <summary>How long a walk may take before it stops and says so.</summary>
        public const int WalkBudgetMs = 2000;

        /// <summary>Past these the view is too much to trace: Pick Outlines,
        /// or Draw It.</summary>
        public const int TraceMaxBlocks = 40;
        public const long TraceMaxWeight = 6000;

        /// <summary>The most pieces a block will open.</summary>
        public const int BlockPiecesCap = 500;

        /// <summary>One loop of what a walk reads; null where the curve holds
        /// too few points to trace, or no area at all.</summary>
        public static InsideLoop Make(long key, InsideKind kind, IList<LayPt> pts, int index = 0)
        {
            // Fewer than three points cannot enclose any area, so there is nothing to trace.
            if (pts == null || pts.Count < 3) return null;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (LayPt p in pts)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            // The sign only says which way the loop winds; the size is what is compared, so loops
            // drawn either way are treated alike.
            double area = Math.Abs(FillEngine.SignedArea(pts));
            double span = Math.Max(maxX - minX, maxY - minY);
            // The area is tested against the squared span, so a sliver is dropped at any drawing
            // scale: a span of 1000 needs an area above 1e-6. Written as a negated comparison so a
            // NaN area also returns null.
            if (!(area > 1e-12 * Math.Max(1, span * span))) return null;
            return new InsideLoop { Key = key, Index = index, Kind = kind, Pts = pts, MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY, Area = area };
        }

        /// <summary>Does the loop hold the point: its box first, then its
        /// polygon.</summary>
        public static bool Holds(InsideLoop l, double x, double y)
        {
            // The cheap box test runs first and the polygon test runs only for points inside the
            // box.
            return l != null && l.BoxHolds(x, y) && FillEngine.PointIn(l.Pts, x, y);
        }

        // The same shape? Box within a thousandth of the span, area within
        // two thousandths.
        public static bool SameShape(InsideLoop a, InsideLoop b)
        {
            if (a == null || b == null) return false;
            double span = Math.Max(Math.Max(a.MaxX - a.MinX, a.MaxY - a.MinY),
                                   Math.Max(b.MaxX - b.MinX, b.MaxY - b.MinY));
            // The floor of 1e-9 keeps the tolerance above zero when both loops are degenerate in
            // size.
            double tol = Math.Max(1e-9, span * 0.001);
            return Math.Abs(a.MinX - b.MinX) <= tol && Math.Abs(a.MaxX - b.MaxX) <= tol
                && Math.Abs(a.MinY - b.MinY) <= tol && Math.Abs(a.MaxY - b.MaxY) <= tol
                && Math.Abs(a.Area - b.Area) <= Math.Max(a.Area, b.Area) * 0.002;
        }

        /// <summary>The loop to lay inside: the smallest loop holding the
        /// click; of two of the same shape, a closed curve wins over a
        /// hatch's loop.</summary>
        public static InsideLoop Outer(IEnumerable<InsideLoop> holders, double x, double y)
        {
            InsideLoop best = null;
            foreach (InsideLoop l in holders)
            {
                if (!Holds(l, x, y)) continue;
                if (best == null)
                {
                    best = l;
                }
                else if (SameShape(l, best))
                {
                    // With equal shapes the closed curve is kept even if the hatch's loop came
                    // first; other kinds never replace it.
                    if (l.Kind == InsideKind.Curve && best.Kind != InsideKind.Curve) best = l;
                }
                else if (l.Area < best.Area)
                {
                    best = l;
                }
            }
            return best;
        }

        /// <summary>The holes inside an outer: closed curves smaller than it,
        /// inside it, not of its shape and not holding the click. The
        /// candidates default to the holders.</summary>
        public static List<InsideLoop> HolesOf(InsideLoop outer, IEnumerable<InsideLoop> candidates, double x, double y)
        {
            var holes = new List<InsideLoop>();
            if (outer == null || candidates == null) return holes;
            foreach (InsideLoop l in candidates)
            {
                if (l == null || l == outer || l.Kind != InsideKind.Curve) continue;
                // A closed curve whose key matches the outer's is a loop of the outer's own
                // entity, so it is not a hole.
                if (l.Key == outer.Key && outer.Kind == InsideKind.Curve) continue;
                if (!l.BoxInside(outer) || l.Area >= outer.Area || SameShape(l, outer)) continue;
                // A loop that holds the click would have the click inside a hole, so it cannot be
                // one.
                if (Holds(l, x, y)) continue;
                if (!FillArea.LoopInside(l.Pts, outer.Pts)) continue;
                holes.Add(l);
            }
            // Largest first: a hole inside a hole already kept, or of the
            // same shape as one, is dropped.
            List<InsideLoop> big = holes.OrderByDescending(l => l.Area).ToList();
            var kept = new List<InsideLoop>();
            foreach (InsideLoop l in big)
            {
                // The largest holes are kept first, so a smaller loop is checked only against
                // holes already accepted.
                bool nested = false;
                foreach (InsideLoop k in kept)
                    if (l.BoxInside(k) && FillArea.LoopInside(l.Pts, k.Pts)) { nested = true; break; }
                if (!nested && !kept.Any(k => SameShape(k, l))) kept.Add(l);
            }
            return kept;
        }

        public static InsideFind Find(IList<InsideLoop> holders, IList<InsideLoop> candidates, double x, double y)
        {
            // With no holders there is no outer, and the result is null instead of an empty find.
            InsideLoop outer = Outer(holders ?? new List<InsideLoop>(), x, y);
            if (outer == null) return null;
            // When no separate candidates are given, the holders double as hole candidates.
            return new InsideFind { Outer = outer, Holes = HolesOf(outer, candidates ?? holders, x, y) };
        }

        public static InsideFind Find(IList<InsideLoop> loops, double x, double y) => Find(loops, loops, x, y);

        // —— When a reader's load is too much to trace ——

        public static string TooMuch(InsideLoad v)
            => v == null ? null
             : v.Plants + v.Blocks <= TraceMaxBlocks && v.Weight <= TraceMaxWeight ? null
             : TooMuchWords(v);

        /// <summary>
        /// The two limits are separate: 40 plants and blocks together, or a weight of 6000, is each
        /// enough to trip the message.
        /// </summary>
        public static string TooMuchWords(InsideLoad v)
        {
            // Plants and blocks first, then the rest by count; up to three
            // that are not zero.
            var parts = new List<Tuple<long, string>>();
            Add(parts, v.Plants, "plant", "plants");
            Add(parts, v.Blocks, "block", "blocks");
            Add(parts, v.Tags, "tag", "tags");
            Add(parts, v.Hatches, "hatch", "hatches");
            Add(parts, v.Lines, "line", "lines");
            Add(parts, v.Texts, "text", "texts");
            // The first two entries stay in their fixed order and only the rest are sorted. Zero
            // counts are filtered after that ordering, so zero plants never take one of the three
            // places.
            List<string> named = parts.Take(2)
                .Concat(parts.Skip(2).OrderByDescending(p => p.Item1))
                .Where(p => p.Item1 > 0).Take(3).Select(p => p.Item2).ToList();
            return "Too much in view to trace here"
                + (named.Count > 0 ? " (" + string.Join(", ", named) + ")" : "")
                + ": Pick Outlines, or Draw It. Nothing is drawn.";
        }

        /// <summary>
        /// Counts use the invariant culture, so 1234 always reads "1,234" whatever the machine's
        /// locale.
        /// </summary>
        private static void Add(List<Tuple<long, string>> parts, long n, string one, string many)
            => parts.Add(Tuple.Create(n, n.ToString("N0", CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many)));

        // A walk that ran out of time says so; Esc says this instead.
        public static string WalkStopped(bool esc, int read)
            => esc ? "Click Inside stopped (Esc): nothing is drawn. Pick Outlines, or Draw It."
                   : "Too much in view to trace here (" + read.ToString("N0", CultureInfo.InvariantCulture) + " things read in " + (WalkBudgetMs / 1000) + " s): Pick Outlines, or Draw It. Nothing is drawn.";

        /// <summary>One sentence for the saved run.</summary>
        public static string LogLine(string road, InsideFind f, int read, long ms)
            => "click inside › " + road + (f == null || f.Outer == null ? ": nothing holds the click"
                : ": " + (f.Outer.Kind == InsideKind.Curve ? "his closed curve" : "a hatch's loop")
                  + " + " + f.Holes.Count + (f.Holes.Count == 1 ? " hole" : " holes"))
              + " · " + read.ToString(CultureInfo.InvariantCulture) + " read in " + ms.ToString(CultureInfo.InvariantCulture) + " ms";
    }
}
