using System;
using System.Windows;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The Placing card's small form: pure geometry for shrinking the card in
    /// place, holding one of its edges, keeping it on the screen's working
    /// area and growing it back.
    /// </summary>
    public static class ShrinkPlace
    {
        /// <summary>The full card's size, used when Grown is given none: 980 × 660.</summary>
        public const double FullW = 980.0, FullH = 660.0;

        /// <summary>Is the screen's room right of the full rect no more than its room on the left?</summary>
        public static bool HoldsRight(Rect full, Rect screen)
        {
            double rightShare = screen.Right - full.Right;
            double leftShare = full.Left - screen.Left;
            // On a tie the right edge is held.
            return rightShare <= leftShare; // a tie holds the right
        }

        /// <summary>
        /// The small form's rect: w × h at the full rect's top, its right edge
        /// held when <see cref="HoldsRight"/> says so, otherwise its left,
        /// kept inside the screen's working area.
        /// </summary>
        public static Rect Shrunk(Rect full, Rect screen, double w, double h,
            out bool holdsRight)
        {
            holdsRight = HoldsRight(full, screen);
            // Holding the right edge keeps the small form's right side where the full form's right
            // side was.
            double left = holdsRight ? full.Right - w : full.Left;
            double top = full.Top; // the top edge holds: the small form grows down
            return OnScreen(new Rect(left, top, w, h), screen);
        }

        /// <summary>
        /// The form back at full size: the held edge and the top stay, the
        /// size is <paramref name="full"/> (or <see cref="FullW"/> ×
        /// <see cref="FullH"/> where it has none), kept inside the screen's
        /// working area.
        /// </summary>
        public static Rect Grown(Rect shrunk, bool holdsRight, Size full, Rect screen)
        {
            double fw = full.Width > 0 ? full.Width : FullW;
            double fh = full.Height > 0 ? full.Height : FullH;
            // Regrowing keeps the same held edge: a right-held form grows out to the left.
            double left = holdsRight ? shrunk.Right - fw : shrunk.Left;
            return OnScreen(new Rect(left, shrunk.Top, fw, fh), screen);
        }

        /// <summary>
        /// The toggle back. The form may have moved since the shrink (a
        /// drag while small): when its rect is still where the shrink put it,
        /// the full form is back exactly where it was; otherwise the same
        /// held-edge rule again from the current spot, so a drag made while
        /// small is not thrown away.
        /// </summary>
        public static Rect GrowBack(Rect wasFull, Rect shrunkAt, Rect shrunkNow,
            bool holdsRight, Rect screen)
        {
            // A shift of half a pixel or less counts as not moved, so tiny rounding does not lose
            // the full form's old place.
            if (Math.Abs(shrunkAt.Left - shrunkNow.Left) <= 0.5
                && Math.Abs(shrunkAt.Top - shrunkNow.Top) <= 0.5)
                return wasFull;
            return Grown(shrunkNow, holdsRight, new Size(wasFull.Width, wasFull.Height), screen);
        }

        /// <summary>
        /// The rect moved (not resized) to lie inside a screen's working area;
        /// one bigger than the screen keeps its top-left at the screen's. An
        /// empty screen leaves the rect as it is.
        /// </summary>
        public static Rect OnScreen(Rect r, Rect screen)
        {
            if (screen.IsEmpty || screen.Width <= 0 || screen.Height <= 0) return r;
            double l = r.Left, t = r.Top;
            // The right and bottom pushes come first, and the left and top ones after them win, so
            // a rect bigger than the screen ends with its top-left on the screen's.
            if (l + r.Width > screen.Right) l = screen.Right - r.Width;
            if (t + r.Height > screen.Bottom) t = screen.Bottom - r.Height;
            if (l < screen.Left) l = screen.Left;
            if (t < screen.Top) t = screen.Top;
            return new Rect(l, t, r.Width, r.Height);
        }

        /// <summary>The share of the screen a w × h rect claims: 1 is full size.</summary>
        public static double ScreenShare(double w, double h, Rect screen)
        {
            double a = screen.Width * screen.Height;
            // An empty or zero-sized screen gives 0, not a division by zero.
            return a > 0 ? (w * h) / a : 0.0;
        }
    }
}
