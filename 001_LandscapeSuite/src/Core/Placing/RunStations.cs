using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The along-path station model behind Place Along and Place Straight.
    /// One piece every spacing centre to centre along a path; Spacing Rules
    /// chooses how the last kept piece meets the end (Ends Together) and what
    /// happens when a run has to turn a corner (Corner Turnings).
    /// </summary>
    public static class RunStations
    {
        /// <summary>Beyond this change of direction a carrier has a corner (Spacing Rules).</summary>
        public const double CornerTurnDeg = 10.0;

        /// <summary>The default overlap, in percent.</summary>
        public const double DefaultOverlapPct = 10.0;

        /// <summary>The default trunk depth (mm).</summary>
        public const double DefaultTrunkMm = 600.0;

        /// <summary>
        /// Along an open polyline of length <paramref name="L"/> (mm): stations
        /// every <paramref name="s"/>. FitEnds keeps Along's legacy shape (the
        /// first and last pieces on the ends, an even gap); Half keeps an even
        /// gap with at least a half gap at the ends; ToTheEnds stands the end
        /// pieces half a <paramref name="poolDia"/> in from each end and spaces
        /// the rest evenly, no gap wider than <paramref name="s"/>.
        /// <paramref name="poolDia"/> 0 (none taken) is ToTheEnds = Half.
        /// Anything else runs from the start, one every <paramref name="s"/>.
        /// </summary>
        public static List<double> Along(double L, double s, StartEnd rule, double poolDia)
        {
            var d = new List<double>();
            // A negative or NaN length fails the test and gives no stations; an infinite one would
            // never end the loops below.
            if (!(L >= 0.0) || double.IsInfinity(L)) return d;
            // A zero, negative or NaN spacing cannot step along the run, so it gets one station at
            // the start rather than looping for ever.
            if (!(s > 0.0)) { d.Add(0.0); return d; }
            switch (rule)
            {
                case StartEnd.FitEnds:
                    // The count of gaps is the nearest whole number of spacings, at least one: L
                    // 1000 and s 300 gives 3 gaps, so stations land at 0, 333.3, 666.7 and 1000.
                    int n = Math.Max(1, (int)Math.Floor(L / s + 0.5));
                    for (int i = 0; i <= n; i++) d.Add(L * i / n);
                    // On a zero-length run every station sits at 0, so only the first is kept.
                    if (L < 1e-9) d.RemoveRange(1, d.Count - 1); // one station at the start
                    return d;
                case StartEnd.Half:
                    return Half(L, s);
                case StartEnd.ToTheEnds:
                    return poolDia > 0.0 ? ToTheEnds(L, poolDia, s) : Half(L, s);
                default: // From Start
                    // The slack of a millionth of the length lets a last station that falls on L
                    // through float drift still count.
                    for (double x = 0.0; x <= L + 1e-6 * Math.Max(1.0, L); x += s)
                        d.Add(Math.Min(x, L));
                    return d;
            }
        }

        /// <summary>
        /// <see cref="Along"/> with the first piece pinned. For FitEnds and a
        /// <paramref name="firstAt"/> greater than 0 the FIRST piece stands
        /// that far from the run's start (held to the run's length) and the
        /// rest continue every <paramref name="s"/> from there while they stay
        /// on the run. Every other case is the bare <see cref="Along"/>.
        /// </summary>
        public static List<double> Along(double L, double s, StartEnd rule, double poolDia, double firstAt)
        {
            // Only FitEnds with a positive pin, a positive spacing and a finite non-negative
            // length takes the pinned path; every other case falls back to the bare overload.
            if (rule != StartEnd.FitEnds || !(firstAt > 0.0) || !(s > 0.0) || !(L >= 0.0)
                || double.IsInfinity(L))
                return Along(L, s, rule, poolDia);
            var d = new List<double>();
            // A pin longer than the run puts the single piece on the run's end.
            double first = Math.Min(L, firstAt);
            for (int k = 0; ; k++)
            {
                double x = first + k * s;
                // The loop only ends here, once a station passes the end beyond a tenth-millionth
                // of the length, so it needs the positive spacing checked above.
                if (x > L + 1e-7 * Math.Max(1.0, L)) break;
                d.Add(Math.Min(x, L)); // the continuation may run short of the end
            }
            return d;
        }

        /// <summary>
        /// Floor(L / s) stations (at least one), a gap apart and centred on
        /// <paramref name="L"/>, so each end keeps at least half a gap.
        /// </summary>
        public static List<double> Half(double L, double s)
        {
            var d = new List<double>();
            // The small epsilon keeps a length that is an exact multiple of s, read a hair short,
            // from losing a station: L 900 and s 300 gives 3 stations, not 2.
            int n = Math.Max(1, (int)Math.Floor(L / s + 1e-9));
            // The run left over after n - 1 gaps is split evenly between the two ends: L 1000 and
            // s 300 gives 3 stations at 200, 500 and 800, with 200 at each end.
            double end = (L - (n - 1) * s) / 2.0; // >= half a gap
            for (int i = 0; i < n; i++) d.Add(end + i * s);
            return d;
        }

        /// <summary>
        /// To the Ends: the end pieces stand half a <paramref name="poolDia"/>
        /// in from each end, the pieces between spaced evenly with no gap wider
        /// than <paramref name="cap"/>. A run no longer than the pool diameter
        /// (or no cap) gets one piece in the middle.
        /// </summary>
        public static List<double> ToTheEnds(double L, double poolDia, double cap)
        {
            var d = new List<double>();
            double half = poolDia / 2.0;
            // The end pieces' centres stand half a diameter in from each end, so the stretch
            // between them is L less one whole diameter.
            double span = L - poolDia; // between the two end pieces' centres
            if (span <= 1e-9 || !(cap > 0.0)) { d.Add(L / 2.0); return d; }
            int gaps = GapsToTheEnds(span, cap);
            // Every gap comes out at span / gaps, never wider than the cap: span 1000 and cap 300
            // gives 4 gaps of 250.
            double gap = span / gaps;
            for (int i = 0; i <= gaps; i++) d.Add(half + gap * i);
            return d;
        }

        /// <summary>
        /// The number of equal gaps across a span between the end pieces:
        /// Ceiling(span/cap), floored at 1. Shared by ToTheEnds and its callers,
        /// so they read the same span the pieces were placed on.
        /// </summary>
        public static int GapsToTheEnds(double span, double cap)
        {
            // The epsilon stops a span that is an exact multiple of the cap, read a hair long,
            // from adding one more gap.
            return Math.Max(1, (int)Math.Ceiling(span / cap - 1e-9));
        }

        /// <summary>
        /// The cap for the stretch rules: the pool diameter less the overlap
        /// share, the overlap held to 0..90 %; 0 without a pool diameter.
        /// </summary>
        public static double Cap(double poolDia, double overlapPct)
        {
            if (!(poolDia > 0.0)) return 0.0;
            // The overlap is held to 0..90 %, so the cap is never negative and never under a tenth
            // of the diameter: diameter 2000 and 10 % gives 1800.
            double ov = Math.Max(0.0, Math.Min(90.0, overlapPct));
            return poolDia * (1.0 - ov / 100.0);
        }

        /// <summary>
        /// The gap between the first two stations; 0 with fewer than two.
        /// </summary>
        public static double Gap(IList<double> d)
        {
            return d != null && d.Count >= 2 ? d[1] - d[0] : 0.0;
        }

        /// <summary>
        /// The stretches of a run that no crown covers. <paramref name="d"/>
        /// are the stations, <paramref name="r"/> is the crown radius (0 paints
        /// nothing), <paramref name="L"/> the path's length; on a
        /// <paramref name="loop"/> the crowns also wrap round past either end.
        /// Returns the uncovered gaps, [from, to] within 0 .. L, dropping
        /// slivers no wider than a thousandth of the radius.
        /// </summary>
        public static List<double[]> Dark(IList<double> d, double r, double L, bool loop)
        {
            var bright = new List<double[]>();
            if (d == null || !(r > 0.0) || !(L > 0.0)) return bright;
            var marks = new List<double[]>();
            for (int i = 0; i < d.Count; i++)
            {
                // Each crown covers a station plus or minus the radius.
                marks.Add(new[] { d[i] - r, d[i] + r });
                if (loop)
                {
                    // On a loop each crown is also copied one perimeter back and one forward, so
                    // cover that wraps past 0 or L is counted.
                    marks.Add(new[] { d[i] - r - L, d[i] + r - L });
                    marks.Add(new[] { d[i] - r + L, d[i] + r + L });
                }
            }
            // The sweep below needs the marks sorted by their start.
            marks.Sort((a, b) => a[0].CompareTo(b[0]));
            double cursor = 0.0, tiny = r * 1e-3;
            foreach (var m in marks)
            {
                // A mark that ends behind the cursor adds no cover.
                if (m[1] <= cursor) continue;
                // A gap opens only where the next mark starts more than a sliver past the covered
                // end, and only inside the path.
                if (m[0] > cursor + tiny && cursor < L)
                    bright.Add(new[] { cursor, Math.Min(m[0], L) });
                // The cursor never moves back, so a short mark inside a long one cannot reopen a
                // gap.
                cursor = Math.Max(cursor, m[1]);
                if (cursor >= L) break;
            }
            // Whatever lies between the last cover and the path's end is uncovered too.
            if (cursor < L - tiny) bright.Add(new[] { cursor, L });
            return bright.Where(iv => iv[1] - iv[0] > tiny).ToList(); // a sliver the eye reads as none
        }

        /// <summary>
        /// Around a closed ring's perimeter <paramref name="P"/>, at corner
        /// turnings: one rule cycle per side, each side starting at its
        /// corner. <paramref name="corners"/> are the turn distances measured
        /// round the loop. Ignore runs one every <paramref name="s"/> round the
        /// loop from the first corner (or 0); with no corners any other rule is
        /// one even gap round the loop, at least three pieces.
        /// </summary>
        public static List<double> Loop(double P, IList<double> corners, double s, Corners rule)
        {
            var d = new List<double>();
            if (!(P > 0.0) || !(s > 0.0)) return d;
            // Corners outside 0 .. P are dropped and a tiny negative one is read as 0, so the
            // sides below are taken in order round the loop.
            var corner = (corners ?? new System.Collections.Generic.List<double>())
                .Where(c => c >= -1e-9 && c < P - 1e-9).Select(c => Math.Max(0.0, c))
                .Distinct().OrderBy(c => c).ToList();
            if (rule == Corners.Ignore)
            {
                double off = corner.Count > 0 ? corner[0] : 0.0;
                // The stop just short of P keeps a last piece from landing on the first one again.
                for (double x = 0.0; x < P - 1e-6 * Math.Max(1.0, P); x += s)
                    d.Add(Wrap(off + x, P));
                return d;
            }
            if (corner.Count == 0)
            {
                // With no corners the loop gets one even gap round it and at least three pieces: P
                // 1000 and s 400 gives 3 pieces about 333 apart.
                int n = Math.Max(3, (int)Math.Floor(P / s + 0.5));
                for (int i = 0; i < n; i++) d.Add(P * i / n);
                return d;
            }
            for (int k = 0; k < corner.Count; k++)
            {
                double from = corner[k];
                // The last side closes the loop, running from the last corner round to the first
                // corner plus P.
                double to = (k + 1 < corner.Count ? corner[k + 1] : corner[0] + P);
                double span = to - from;
                if (span <= 1e-9) continue;
                if (rule == Corners.OnEvery)
                {
                    // Each side's piece count is the nearest whole number of spacings, at least
                    // one; the far corner is left to the next side, so no corner gets two pieces.
                    int n = Math.Max(1, (int)Math.Floor(span / s + 0.5));
                    for (int i = 0; i < n; i++) d.Add(Wrap(from + span * i / n, P));
                }
                else
                {
                    foreach (double off in Half(span, s))
                        d.Add(Wrap(from + off, P));
                }
            }
            return d;
        }

        /// <summary>
        /// The measures of <paramref name="corners"/>' sides around a ring of
        /// perimeter <paramref name="P"/> when a cycle of <paramref name="s"/>
        /// restarts at each corner: {side length, count, gap}. No corners is
        /// no sides.
        /// </summary>
        public static List<double[]> SideGaps(double P, IList<double> corners, double s)
        {
            var sides = new List<double[]>();
            // Unlike Loop this keeps a slightly negative corner as it is, so the first side can
            // read a hair longer.
            var corner = (corners ?? new System.Collections.Generic.List<double>())
                .Where(c => c >= -1e-9 && c < P - 1e-9).Distinct().OrderBy(c => c).ToList();
            for (int k = 0; k < corner.Count; k++)
            {
                double span = (k + 1 < corner.Count ? corner[k + 1] : corner[0] + P) - corner[k];
                if (span <= 1e-9) continue;
                // The count rounds the same way as FitEnds in Loop: a 1000 side at s 300 gives 3
                // pieces, a gap of 333.3.
                int n = Math.Max(1, (int)Math.Floor(span / s + 0.5));
                sides.Add(new[] { span, n, span / n });
            }
            return sides;
        }

        private static double Wrap(double x, double P)
        {
            // The C# remainder keeps the sign of x, so a negative result is moved up into 0 .. P.
            x %= P;
            if (x < 0.0) x += P;
            // A value a hair under P is read as 0, so a piece at the wrap is not placed twice.
            if (P - x < 1e-9 * Math.Max(1.0, P)) x = 0.0;
            return x;
        }

        /// <summary>Is the change of direction from inDeg to outDeg a corner?</summary>
        public static bool IsCorner(double inDeg, double outDeg)
        {
            return Math.Abs(Turn(inDeg, outDeg)) > CornerTurnDeg;
        }

        /// <summary>
        /// The signed turn from fromDeg to toDeg, (-180, +180]; a U-turn is +180.
        /// </summary>
        public static double Turn(double fromDeg, double toDeg)
        {
            // The remainder keeps the sign of the difference, and the two steps below bring it
            // into (-180, +180]: from 350 to 10 is +20.
            double d = (toDeg - fromDeg) % 360.0;
            if (d > 180.0) d -= 360.0;
            else if (d <= -180.0) d += 360.0;
            return d;
        }

        /// <summary>
        /// The facing a rule gives a piece on a path: Face Path turns the front
        /// to the path on the chosen side (+90 left, -90 right), Along leans it
        /// with the run, Fixed holds an explicit facing, None keeps the rotation.
        /// </summary>
        public static double FacingDeg(Facing f, double tangentDeg, int side, double fixedDeg, double noneDeg)
        {
            switch (f)
            {
                case Facing.FacePath: return Norm(tangentDeg + (side >= 0 ? 90.0 : -90.0));
                case Facing.Along: return Norm(tangentDeg);
                case Facing.Fixed: return Norm(fixedDeg);
                default: return Norm(noneDeg);
            }
        }

        /// <summary>
        /// A piece's rotation that puts its front on facingDeg. The front is the
        /// +X width axis or the +Y depth axis: on +X the rotation is the facing
        /// itself, on +Y a quarter turn ahead.
        /// </summary>
        public static double RotationFor(double facingDeg, bool frontIsPlusX)
        {
            return Norm(frontIsPlusX ? facingDeg : facingDeg + 90.0);
        }

        /// <summary>Normalise a heading to [0,360).</summary>
        public static double Norm(double deg)
        {
            double d = deg % 360.0;
            if (d < 0) d += 360.0;
            // A heading a hair under 360 is read as 0, so 359.9999999999 and 0 read as one facing.
            if (360.0 - d < 1e-9) d = 0.0;
            return d;
        }

        /// <summary>
        /// Where a tree goes when it follows a trunk: at distance
        /// <paramref name="dist"/> out from the trunk along sideDeg. The third
        /// value is the facing back toward the trunk.
        /// </summary>
        public static double[] AtTree(double trunkX, double trunkY, double sideDeg, double dist)
        {
            double a = sideDeg * Math.PI / 180.0;
            return new[]
            {
                trunkX + dist * Math.Cos(a),
                trunkY + dist * Math.Sin(a),
                Norm(sideDeg + 180.0)
            };
        }

        /// <summary>
        /// Has the piece been moved on its own since the run laid it?
        /// <list type="bullet">
        /// <item><description><paramref name="distU"/> ~0 or less: the caller's
        /// own comparison, <see cref="TreeGrilles.Moved"/>.</description></item>
        /// <item><description><paramref name="distU"/> positive: the bearing
        /// from the piece to the trunk must stay within half a degree of
        /// <paramref name="aimDeg"/>, and the distance within a hundredth of
        /// <paramref name="distU"/>, floored at a millimetre.</description></item>
        /// </list>
        /// </summary>
        public static bool HostMoved(double pieceX, double pieceY, double aimDeg,
            double trunkX, double trunkY, double distU, double unitMm)
        {
            double dx = trunkX - pieceX, dy = trunkY - pieceY;
            double distUnits = Math.Sqrt(dx * dx + dy * dy);
            // A stored distance that is zero or negative means no aim was recorded, and the check
            // is left to TreeGrilles.Moved.
            if (distU > 1e-9)
            {
                // A piece standing on its trunk has no bearing to test, so it counts as moved.
                if (distUnits < 1e-9) return true;
                double bearing = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                if (Math.Abs(Turn(aimDeg, bearing)) > 0.5) return true; // off the aim ray
                if (distU > 0.0)
                {
                    // The distance tolerance is a hundredth of the stored distance, but never less
                    // than one millimetre in drawing units: distU 500 at 1 mm a unit allows 5.
                    double tol = Math.Max(distU * 0.01, unitMm > 0.0 ? 1.0 / unitMm : 1e-6);
                    if (Math.Abs(distUnits - distU) > tol) return true;
                }
                return false;
            }
            return TreeGrilles.Moved(pieceX, pieceY, trunkX, trunkY, unitMm);
        }

        // --- the scripts' words for the rule kinds (for cards and captions) ---

        public static string Word(StartEnd e)
        {
            switch (e)
            {
                case StartEnd.FitEnds: return "Fit Ends";
                case StartEnd.Half: return "Half";
                case StartEnd.ToTheEnds: return "To the Ends";
                default: return "From Start";
            }
        }

        public static string Word(Facing f)
        {
            switch (f)
            {
                case Facing.Along: return "Along";
                case Facing.Fixed: return "Fixed";
                case Facing.None: return "None";
                default: return "Face Path";
            }
        }

        public static string Word(Corners c)
        {
            switch (c)
            {
                case Corners.LeftClear: return "Left Clear";
                case Corners.Ignore: return "Ignore";
                default: return "On Every Corner";
            }
        }

        public static string Word(WireKind w)
        {
            switch (w)
            {
                case WireKind.Lazy: return "Lazy";
                case WireKind.Straight: return "Straight";
                default: return "Off";
            }
        }

        /// <summary>An overlap shown the way the pages type it: 10 %.</summary>
        public static string Pct(double v)
        {
            // The invariant culture keeps the number free of local digit grouping; the value is
            // rounded to a whole percent.
            return Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %";
        }
    }
}
