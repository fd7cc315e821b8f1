using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The rules and words of Show: what a row lights, how the view is
    /// fitted to the lit boxes, and the notes the lighting prints.
    /// </summary>
    public static class ShowLaw
    {
        /// <summary>
        /// The margin a view fit adds around the lit boxes.
        /// </summary>
        public const double FitMargin = 1.1;
        public const bool RedrawOnVeil = false;
        public const bool ShowSelects = false;

        /// <summary>Two presses of the same door within this many
        /// milliseconds count as a double press.</summary>
        public const double DoublePressMs = 250d;

        /// <summary>
        /// A null sequence for the chosen subject gives an empty list, never null.
        /// </summary>
        public static List<T> Lit<T>(ShowSubject subject,
            IEnumerable<T> tags, IEnumerable<T> things)
        {
            // Tags light the row's labels; things light the row itself.
            IEnumerable<T> part = subject == ShowSubject.Tags ? tags : things;
            return part == null ? new List<T>() : new List<T>(part);
        }

        /// <summary>
        /// Does this case light a tagged row as a whole? Not for no case,
        /// the hover cases, or a single untagged piece.
        /// </summary>
        public static bool TagWhole(LightCase c)
        {
            // Every case not named here lights the whole tagged row, so a new LightCase value
            // lights whole unless added to this list.
            return c != LightCase.None
                && c != LightCase.HoverSelf
                && c != LightCase.HoverBed
                && c != LightCase.HoverTag
                && c != LightCase.TagOneUntagged;
        }

        /// <summary>
        /// Is a thing of this size too small to be read at this zoom?
        /// </summary>
        public static bool Pinned(double sizeUnits, double unitsPerPixel)
        {
            return LightLook.TooSmall(sizeUnits, unitsPerPixel);
        }

        public static bool Marked(int lit, bool anyTooSmall)
        {
            return true;
        }

        /// <summary>
        /// Does a new Show clear the light of this case?
        /// </summary>
        public static bool ClearedByNewShow(LightCase c)
        {
            return LightLook.EscClears(c);
        }

        /// <summary>
        /// One world point in the view's display frame: its offset from
        /// the view's origin projected on the frame's two unit vectors.
        /// </summary>
        public static void ToDisplay(double wx, double wy,
            double ox, double oy, double rx, double ry, double ux, double uy,
            out double dx, out double dy)
        {
            // The frame vectors are expected to be unit length; otherwise the result is scaled.
            // Example: world (5, 3), origin (1, 1), r = (1, 0), u = (0, 1) gives (4, 2).
            double ex = wx - ox, ey = wy - oy;
            dx = ex * rx + ey * ry;
            dy = ex * ux + ey * uy;
        }

        /// <summary>
        /// Is this press of <paramref name="door"/> the second of a double
        /// press — the same door as the last one, pressed within
        /// <see cref="DoublePressMs"/>?
        /// </summary>
        public static bool IsDoublePress(string lastDoor, DateTime lastAt,
            string door, DateTime now)
        {
            // An empty door never pairs, even with an empty last door.
            if (string.IsNullOrEmpty(door)
                || !string.Equals(lastDoor, door, StringComparison.Ordinal))
            {
                return false;
            }
            // A clock stepping back gives a negative gap, which never counts as a double press;
            // exactly 250 ms does not count either.
            double ms = (now - lastAt).TotalMilliseconds;
            return ms >= 0d && ms < DoublePressMs;
        }

        /// <summary>
        /// The window a view must be fitted to so the lit boxes show.
        /// Move is true when the view must change.
        /// </summary>
        public struct ViewFit
        {
            public bool Move;
            public double Cx, Cy;      // required centre (world)
            public double W, H;        // required window size (world)
        }

        /// <summary>
        /// Decide whether the view must be fitted to the lit boxes: only
        /// when a box lies outside the view or is too small to be read.
        /// The fit takes the boxes' union with a margin, never below
        /// <paramref name="floor"/>, grown to the view's aspect.
        /// </summary>
        public static ViewFit Decide(IList<double[]> boxes,
            double viewW, double viewH, double unitsPerPx, double floor)
        {
            var none = default(ViewFit);
            // The negated comparisons also reject NaN sizes, which "<= 0" would let through.
            if (boxes == null || boxes.Count == 0 || !(viewW > 0) || !(viewH > 0))
            {
                return none;
            }
            // Boxes are in display units with the view centred on the origin, so the view spans
            // -half to +half on each axis.
            double halfW = viewW / 2.0, halfH = viewH / 2.0;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            bool offOrSmall = false;
            foreach (double[] b in boxes)
            {
                // Short or NaN boxes are skipped; if every box is skipped, the min/max stay
                // crossed and the check below returns no move.
                if (b == null || b.Length < 4
                    || double.IsNaN(b[0]) || double.IsNaN(b[1])
                    || double.IsNaN(b[2]) || double.IsNaN(b[3]))
                {
                    continue;
                }
                // Corners may come in either order; min and max normalise them.
                double x0 = Math.Min(b[0], b[2]), x1 = Math.Max(b[0], b[2]);
                double y0 = Math.Min(b[1], b[3]), y1 = Math.Max(b[1], b[3]);
                if (x0 < minX) minX = x0;
                if (x1 > maxX) maxX = x1;
                if (y0 < minY) minY = y0;
                if (y1 > maxY) maxY = y1;
                if (x0 < -halfW || x1 > halfW || y0 < -halfH || y1 > halfH)
                {
                    offOrSmall = true;
                }
                else
                {
                    double sz = Math.Max(x1 - x0, y1 - y0);
                    if (LightLook.TooSmall(sz, unitsPerPx)) offOrSmall = true;
                }
            }
            // One box that is off or too small makes the view fit all boxes, including those
            // already readable.
            if (minX > maxX || minY > maxY || !offOrSmall)
            {
                return none;
            }
            // Example: union 10 × 4 with a floor of 2 gives 11 × 4.4; for an aspect of 2, 11/4.4 =
            // 2.5 ≥ 2, so H grows to 5.5.
            double regionW = Math.Max((maxX - minX) * FitMargin, floor);
            double regionH = Math.Max((maxY - minY) * FitMargin, floor);
            // Guards a zero floor with a point box, so the aspect division never divides by zero.
            if (!(regionW > 0)) regionW = 1e-6;
            if (!(regionH > 0)) regionH = 1e-6;
            // Grow the short axis to the view's aspect.
            double aspect = viewW / viewH;
            if (regionW / regionH < aspect) regionW = regionH * aspect;
            else regionH = regionW / aspect;
            var want = new ViewFit();
            want.Move = true;
            want.Cx = (minX + maxX) / 2.0;
            want.Cy = (minY + maxY) / 2.0;
            want.W = regionW;
            want.H = regionH;
            return want;
        }

        // The lighting notes: the lit count with its noun, the line for a
        // row with nothing on the sheet, and the hidden-layer line.
        public static string Noun(int areas, int others, int n)
        {
            bool one = n == 1;
            if (areas > 0 && others == 0)
                return one ? "area" : "areas";
            return one ? "thing" : "things";
        }

        public static string LitLine(int n, string noun, string sheet)
        {
            return n + " " + noun + " lit"
                + (string.IsNullOrEmpty(sheet)
                    ? "" : " in " + sheet)
                + " — Esc clears the light.";
        }

        public static string NothingLine(string sheet)
        {
            return "Nothing of this row is in "
                + (string.IsNullOrEmpty(sheet)
                    ? "this drawing" : sheet)
                + " any more — nothing to light;"
                + " the list reads it again at the next settle.";
        }

        // The lit things that sit on layers which are off or frozen: names
        // the layers and says how to make the things show.
        public static string HiddenLine(int hidden, int total,
            string noun, IList<string> off, IList<string> frozen)
        {
            off = off ?? new List<string>();
            frozen = frozen ?? new List<string>();
            int n = off.Count + frozen.Count;
            if (n == 0 || hidden <= 0)
            {
                return null;
            }
            // Example: 2 hidden of 5 areas gives "2 of the 5 areas are"; all 5 hidden gives "The 5
            // areas are".
            string what = hidden >= total
                ? (total == 1 ? "The " + noun + " is"
                    : "The " + total + " " + noun + " are")
                : hidden + " of the " + total + " " + noun
                    + (hidden == 1 ? " is" : " are");
            string names;
            if (n == 1)
            {
                names = " on "
                    + (frozen.Count == 1
                        ? frozen[0] + ", which is frozen"
                        : off[0] + ", which is off");
            }
            else
            {
                var parts = new List<string>();
                foreach (string l in off) parts.Add(l + " (off)");
                foreach (string l in frozen) parts.Add(l + " (frozen)");
                // Two or more names join as "a, b and c"; n ≥ 2 here, so GetRange never gets a
                // negative count.
                names = " on " + string.Join(", ",
                    parts.GetRange(0, parts.Count - 1).ToArray())
                    + " and " + parts[parts.Count - 1];
            }
            string fix = frozen.Count == 0
                ? (off.Count == 1
                    ? "the layer is turned on (the Layer panel, or LAYON)"
                    : "those layers are turned on (the Layer panel, or LAYON)")
                : off.Count == 0
                    ? (frozen.Count == 1
                        ? "the layer is thawed (the Layer panel, or LAYTHW)"
                        : "those layers are thawed (the Layer panel, or LAYTHW)")
                    : "those layers are turned on and thawed"
                        + " (the Layer panel, or LAYON and LAYTHW)";
            return what + names + ": the light marks where they stand,"
                + " but they do not show until " + fix + ".";
        }
    }
}
