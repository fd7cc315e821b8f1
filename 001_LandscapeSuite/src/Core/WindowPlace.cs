using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Where a new floating window belongs, in sheet coordinates where Y grows DOWN.
    ///
    /// The decision is a PURE FUNCTION, testable without showing a window.
    ///
    /// THE RULES:
    ///   1. overlap only up to <see cref="Allowed"/> of the smaller window's area;
    ///   2. a side-by-side place must lie inside the working area;
    ///   3. when no such place exists: step diagonally from the most covered window, clamped to
    ///      the working area, never landing on another window's corner, keeping the least
    ///      overlap found.
    /// </summary>
    public static class WindowPlace
    {
        public const double Gap = 8;
        public const double Step = 36;
        public const double Allowed = 0.10;

        public struct Box
        {
            public double X, Y, W, H;
            public double Right { get { return X + W; } }
            public double Bottom { get { return Y + H; } }
            public Box(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
            public override string ToString() { return X + "," + Y + " " + W + "×" + H; }
        }

        /// <summary>Overlap area over the smaller rect's area — a small window under most of a
        /// big one counts as mostly covered.</summary>
        public static double Overlap(Box a, Box b)
        {
            // A negative width or height means no intersection; touching edges give zero and count
            // as no overlap.
            double w = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
            double h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
            if (w <= 0 || h <= 0) return 0;
            // Dividing by the smaller area means a 100×100 window fully under a 1000×1000 one
            // scores 1.0, not 0.01.
            double s = Math.Min(a.W * a.H, b.W * b.H);
            return s > 0 ? (w * h) / s : 0;
        }

        static double Worst(Box me, IList<Box> others)
        {
            double r = 0;
            if (others != null) foreach (var b in others) r = Math.Max(r, Overlap(me, b));
            return r;
        }

        static bool Inside(Box b, Box work)
        {
            // The half-unit slack lets rounded coordinates on the working-area edge still count as
            // inside.
            return b.X >= work.X - 0.5 && b.Y >= work.Y - 0.5
                && b.Right <= work.Right + 0.5 && b.Bottom <= work.Bottom + 0.5;
        }

        static Box Clamp(Box b, Box work)
        {
            // When the box is larger than the work area the Max wins, pinning it to the left or
            // top edge.
            double x = Math.Max(work.X, Math.Min(b.X, work.Right - b.W));
            double y = Math.Max(work.Y, Math.Min(b.Y, work.Bottom - b.H));
            return new Box(x, y, b.W, b.H);
        }

        /// <summary>The asked place when it is free enough; else the first free place beside a
        /// window inside the working area; else the diagonal step with the least overlap.</summary>
        public static Box Place(Box me, IList<Box> others, Box work)
        {
            // With no other windows, or no overlap beyond 10%, the asked place is kept unchanged.
            if (others == null || others.Count == 0 || Worst(me, others) <= Allowed) return me;

            // a free place beside ANY window, at the gap
            var direct = new List<Box>();
            foreach (var o in others)
            {
                // Six candidates per window are right, left, right and left aligned to its top,
                // below, and above, all Gap apart; the first that fits wins.
                direct.Add(new Box(o.Right + Gap, me.Y, me.W, me.H));
                direct.Add(new Box(o.X - Gap - me.W, me.Y, me.W, me.H));
                direct.Add(new Box(o.Right + Gap, o.Y, me.W, me.H));
                direct.Add(new Box(o.X - Gap - me.W, o.Y, me.W, me.H));
                direct.Add(new Box(me.X, o.Bottom + Gap, me.W, me.H));
                direct.Add(new Box(me.X, o.Y - Gap - me.H, me.W, me.H));
            }
            foreach (var c in direct)
                if (Inside(c, work) && Worst(c, others) <= Allowed) return c;

            // the fallback: step away from the most covered window, keep the shallowest overlap
            var best = others[0];
            double top = -1;
            foreach (var o in others) { var ov = Overlap(me, o); if (ov > top) { top = ov; best = o; } }

            // The first step is the default, so something is always returned even if every step is
            // skipped.
            var far = Clamp(new Box(best.X + Step, best.Y + Step, me.W, me.H), work);
            double bestWorst = double.MaxValue;
            for (int k = 1; k <= 8; k++)
            {
                var c = Clamp(new Box(best.X + Step * k, best.Y + Step * k, me.W, me.H), work);
                bool clipped = false;
                foreach (var o in others)
                    if (Math.Abs(c.X - o.X) < Step * 0.5 && Math.Abs(c.Y - o.Y) < Step * 0.5) clipped = true;
                if (clipped) continue;
                double w = Worst(c, others);
                // A step nearly covered is never kept; the loop stops at the first step within the
                // allowance.
                if (w < 0.999 && w < bestWorst) { far = c; bestWorst = w; }
                if (w <= Allowed) break;
            }
            return far;
        }
    }
}
