using System;
using System.Globalization;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The far point — the ask before placing a point so far from everything
    /// else in the drawing that it is worth a word. Pure: no AutoCAD, no I/O;
    /// it answers two questions and words one sentence, nothing more.
    /// <para>
    /// The rule. A point is far when its distance to the box of everything
    /// already here is more than <see cref="Times"/> times the drawing's span
    /// — a test in MILLIMETRES, with a floor of <see cref="MinMm"/>, so a
    /// small drawing or a click just off it never asks.
    /// </para>
    /// </summary>
    public static class FarPoint
    {
        /// <summary>How many spans away before a point counts as far.</summary>
        public const double Times = 10.0;

        /// <summary>Minimum distance, in millimetres, before the ask may come
        /// up at all — so a tiny or one-point drawing can never trip it, and
        /// neither can a stray click a few millimetres off.</summary>
        public const double MinMm = 5000000.0;

        /// <summary>The keyword for placing the point anyway.</summary>
        public const string Yes = "Yes";

        /// <summary>The keyword for "not this time".</summary>
        public const string No = "No";

        /// <summary>What the command says when the point is refused.</summary>
        public const string NotPlaced = "Not placed: click or type the point again.";

        /// <summary>
        /// The clearance of (<paramref name="x"/>, <paramref name="y"/>) from
        /// the box [minX..maxX] x [minY..maxY] — zero when the point is inside
        /// it.
        /// </summary>
        public static double DistanceToBox(double x, double y, double minX, double minY, double maxX, double maxY)
        {
            // Each axis is clamped separately, so a point level with the box on one axis is
            // measured straight across on the other.
            double dx = x < minX ? minX - x : (x > maxX ? x - maxX : 0.0);
            double dy = y < minY ? minY - y : (y > maxY ? y - maxY : 0.0);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>The longer side of the box, drawing units (never below
        /// zero — a one-point drawing has no span).</summary>
        public static double Span(double minX, double minY, double maxX, double maxY)
        {
            // A box with max below min on an axis gives zero on that axis rather than a negative
            // span.
            return Math.Max(Math.Max(0.0, maxX - minX), Math.Max(0.0, maxY - minY));
        }

        /// <summary>
        /// Is this distance far? Both are in DRAWING UNITS; the comparison is
        /// in MILLIMETRES (mmPerUnit converts). False for a bad input or a
        /// non-positive scale.
        /// </summary>
        public static bool IsFar(double distU, double spanU, double mmPerU)
        {
            // A NaN or infinite distance, or a zero or negative scale, never asks.
            if (double.IsNaN(distU) || double.IsInfinity(distU) || mmPerU <= 0.0)
            {
                return false;
            }

            // Both measures are converted to millimetres so Times and MinMm hold in any drawing
            // unit.
            double distMm = distU * mmPerU;
            double spanMm = Math.Max(0.0, spanU) * mmPerU;
            // Both tests must pass: with a span of 100 m, a point 1,500 m off is past ten spans
            // but still under the 5 km floor, so it is not far.
            return distMm > Times * spanMm && distMm >= MinMm;
        }

        /// <summary>
        /// The same test against a box, which CAN be absent: true only with a
        /// box AND a far distance. Returns the two measures through the out
        /// parameters so the command can word the ask with the same numbers
        /// it decided on.
        /// </summary>
        public static bool IsFar(bool hasBox, double x, double y, double minX, double minY, double maxX, double maxY,
            double mmPerU, out double distU, out double spanU)
        {
            // The outs are zeroed first, so a caller that reads them after a false answer with no
            // box gets zeros.
            distU = spanU = 0.0;
            if (!hasBox)
            {
                return false;
            }

            // The same two values are returned through the outs and tested, so the question the
            // user reads quotes exactly the numbers that were judged.
            distU = DistanceToBox(x, y, minX, minY, maxX, maxY);
            spanU = Span(minX, minY, maxX, maxY);
            return IsFar(distU, spanU, mmPerU);
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// A distance in the drawing's units: miles from one mile up in an
        /// imperial drawing, feet and inches below that; kilometres from one
        /// kilometre up in a metric drawing, the drawing's own unit below that.
        /// </summary>
        public static string Distance(double mm, string unit)
        {
            // A unit that does not normalise falls back to millimetres.
            string u = MadeUnits.Norm(unit) ?? "mm";
            if (MadeUnits.IsImperial(u))
            {
                // 1609344 mm is one international mile; anything shorter is given in feet and
                // inches.
                if (mm >= 1609344.0)
                {
                    return Big(mm / 1609344.0) + " mi";
                }
                return MadeUnits.FeetInches(mm);
            }
            // 1,000,000 mm is one kilometre.
            if (mm >= 1000000.0)
            {
                return Big(mm / 1000000.0) + " km";
            }
            return MadeUnits.SaidIn(mm, u);
        }

        // Tens and above print with no decimal.
        static string Big(double v)
        {
            // Ten or more prints as a whole number with group separators, for example 12,345 km;
            // below ten it keeps one decimal, for example 2.5 mi, and drops a trailing zero.
            return v >= Times
                ? Math.Round(v, 0, MidpointRounding.AwayFromZero).ToString("#,0", Inv)
                : Math.Round(v, 1, MidpointRounding.AwayFromZero).ToString("0.#", Inv);
        }

        /// <summary>The question printed on the command line before placing
        /// a far point, in the units the drawing is dimensioned in.</summary>
        public static string Question(double distMm, double spanMm, string unit)
        {
            return "That point is " + Distance(distMm, unit) + " from everything else in this drawing (it spans "
                + Distance(spanMm, unit) + "). Place it there?";
        }
    }
}
