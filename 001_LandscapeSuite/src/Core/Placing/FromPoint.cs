/*
 * Works out where a piece lands when it is placed at a distance and direction from a base point,
 * and the words shown while placing it. Lay joins three steps: WorldDeg picks the direction,
 * CentresMm turns the typed distance into a centre-to-centre one, and Spot turns that into
 * coordinates. A typed angle of NaN means follow the cursor, and WorldDeg, ParseAngle, AngleBox,
 * AngleBoxWords, Following and Toggled all share that rule. Hit and BaseOf choose the base from
 * what lies under a click, and After decides whether the next piece is measured from the same base
 * or from the one just placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    public static class FromPoint
    {
        public const string DistanceKey = "Distance", MeasuredKey = "Measured", FacingKey = "Facing", PointKeyword = "Point",
            CursorWord = "Cursor";

        public const string AngleTip = "The direction, in degrees of the current UCS (0° = its X axis, counter-clockwise). Follow the Cursor gives it back to the cursor, AutoCAD's Polar and Ortho snapping it.";

        public const string DistanceTip = "How far from the point: between the centres, or the clear gap between the edges (Measured).";
        public const string MeasureTip  = "Centres: point to piece. Clear Gap: edge to edge — the point's size when it has one, and half the placed one's spread.";
        public const string BaseTip     = "Base Stays: every one measured from the same point. Base Follows: the next is measured from the one just placed.";
        public const string FacingTip   = "Which way its front looks: as drawn, toward the point, or away from it.";
        public const string Hint = "From a Point: click the point, then move; each click places one. Point picks another.";
        public const string AngleKey = "Angle";
        public const string FollowCursor = "Follow the Cursor";
        public const string FollowTip = "Follow the Cursor: the direction is the cursor's, AutoCAD's Polar and Ortho snapping it; the box shows it live. Press again to type an angle (degrees of the current UCS, 0° its X axis, counter-clockwise).";
        public static readonly string[] MeasureWords = { "Centres", "Clear Gap" };
        public static readonly string[] BaseWords = { "Stays", "Follows" };
        public static readonly string[] FacingWords = { "As Drawn", "Toward the Point", "Away From It" };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Brings any angle into [0, 360). NaN or infinity gives 0, and a negative remainder gets
        /// 360 added, so -90 gives 270. Values a hair below 360 snap to 0, so they never show as
        /// 360.
        /// </summary>
        public static double Norm(double deg)
        {
            if (double.IsNaN(deg) || double.IsInfinity(deg)) return 0;
            deg %= 360; if (deg < 0) deg += 360;
            if (deg >= 359.999999999) deg = 0;
            return deg;
        }

        /// <summary>
        /// A type with a Piece takes its footprint. Otherwise the installation spread wins over the
        /// mature spread, both held in metres and returned in millimetres, so 0.6 gives 600. Zero
        /// means no size is known.
        /// </summary>
        public static double PlacedSizeMm(PlacingType t, double footprintMm)
        {
            if (t == null) return 0;
            if (t.Piece != null) return footprintMm > 0 ? footprintMm : 0;
            if (t.InstallSpreadM > 0) return t.InstallSpreadM * 1000.0;
            if (t.SpreadM > 0) return t.SpreadM * 1000.0;
            return 0;
        }

        /// <summary>
        /// Centres returns the distance floored at zero. Clear Gap adds half of each size: a base
        /// of 600, a gap of 300 and a placed size of 1000 give 300 + 300 + 500 = 1100.
        /// </summary>
        public static double CentresMm(double distMm, PointMeasure m, double baseSizeMm, double placedSizeMm)
        {
            distMm = Math.Max(0, distMm);
            if (m != PointMeasure.ClearGap) return distMm;
            return Math.Max(0, baseSizeMm) / 2.0 + distMm + Math.Max(0, placedSizeMm) / 2.0;
        }

        /// <summary>
        /// A typed angle is in UCS degrees, so the UCS rotation is added: typed 30 with a UCS of 10
        /// gives 40. Without one, the direction runs from the base to the cursor. A cursor sitting
        /// on the base keeps the last direction, because Atan2 of a zero vector gives no real
        /// direction.
        /// </summary>
        public static double WorldDeg(double bx, double by, double cx, double cy,
            double typedUcsDeg, double ucsDeg, double lastDeg)
        {
            if (!double.IsNaN(typedUcsDeg)) return Norm(ucsDeg + typedUcsDeg);
            double dx = cx - bx, dy = cy - by;
            if (Math.Sqrt(dx * dx + dy * dy) < 1e-9) return Norm(lastDeg);
            return Norm(Math.Atan2(dy, dx) * 180.0 / Math.PI);
        }

        public static void Spot(double bx, double by, double centresU,
            double worldDeg, out double x, out double y)
        {
            double a = worldDeg * Math.PI / 180.0;
            x = bx + centresU * Math.Cos(a);
            y = by + centresU * Math.Sin(a);
        }

        /// <summary>
        /// Turns the millimetre centre distance into drawing units, using 1 when mmPerU is not
        /// positive. It returns the world angle it used, which the next call can take as lastDeg.
        /// </summary>
        public static double Lay(PointBase b, PlaceValues v, double cx, double cy,
            double ucsDeg, double lastDeg, double placedSizeMm, double mmPerU,
            out double x, out double y)
        {
            double a = WorldDeg(b.X, b.Y, cx, cy, v.AngleDeg, ucsDeg, lastDeg);
            double c = CentresMm(v.DistanceMm, v.Measure, b.SizeMm, placedSizeMm)
                       / (mmPerU > 0 ? mmPerU : 1);
            Spot(b.X, b.Y, c, a, out x, out y);
            return a;
        }

        public static double UcsAngle(double worldDeg, double ucsDeg) { return Norm(worldDeg - ucsDeg); }

        /// <summary>
        /// Rounds before normalising, so 359.96 becomes 360.0 and then 0, and shows "0°" rather
        /// than "360°".
        /// </summary>
        public static string AngleWords(double ucsAngleDeg)
        {
            return Norm(Math.Round(ucsAngleDeg, 1)).ToString("0.#", Inv) + "°";
        }

        public static string AngleBox(double typedUcsDeg)
        {
            return double.IsNaN(typedUcsDeg)
                ? CursorWord
                : Norm(typedUcsDeg).ToString("0.##", Inv);
        }

        /// <summary>
        /// Drops the degree sign and reads a comma as a decimal point. Empty text or the cursor
        /// word, in any case, succeeds with NaN, which means follow the cursor. Unreadable text
        /// fails, and "-45" gives 315.
        /// </summary>
        public static bool ParseAngle(string text, out double deg)
        {
            deg = double.NaN;
            string t = (text ?? "").Replace("°", "").Replace(',', '.').Trim();
            if (t.Length == 0 || string.Equals(t, CursorWord, StringComparison.OrdinalIgnoreCase)) return true;
            double v; if (!double.TryParse(t, NumberStyles.Float, Inv, out v) || double.IsNaN(v) || double.IsInfinity(v)) return false;
            deg = Norm(v); return true;
        }

        /// <summary>
        /// worldDeg points from the base out to the piece, so Toward turns it by 180 to face back
        /// at the base. Away keeps it, and any other value keeps the drawn rotation.
        /// </summary>
        public static double FacingDeg(PointFacing f, double worldDeg, double asDrawnDeg)
        {
            switch (f)
            {
                case PointFacing.Toward: return Norm(worldDeg + 180.0);
                case PointFacing.Away:   return Norm(worldDeg);
                default:                 return Norm(asDrawnDeg);
            }
        }

        /// <summary>
        /// In Clear Gap mode it says "clear of" only for a base that is not Plain and has a
        /// positive size; otherwise it says "clear, from". A negative placed count shows as 0.
        /// </summary>
        public static string LiveLine(double distMm, PointMeasure m, PointBase b,
            double ucsAngleDeg, int placed, string unit)
        {
            string dist = MadeUnits.SaidIn(Math.Max(0, distMm), unit);
            string txt = m == PointMeasure.ClearGap
                ? (b == null || b.Plain || !(b.SizeMm > 0)
                      ? dist + " clear, from " + (b == null ? "the point" : b.Words(unit))
                      : dist + " clear of " + b.Words(unit))
                : dist + " from " + (b == null ? "the point" : b.Words(unit));
            return txt + " · " + AngleWords(ucsAngleDeg) + " · "
                   + Math.Max(0, placed).ToString(Inv) + " placed";
        }

        public static string StatusLine(double distMm, PointMeasure m, double ucsAngleDeg,
            int placed, string unit)
        {
            return MadeUnits.SaidIn(Math.Max(0, distMm), unit)
                   + (m == PointMeasure.ClearGap ? " clear" : "")
                   + " · " + AngleWords(ucsAngleDeg) + " · " + Math.Max(0, placed).ToString(Inv) + " placed";
        }

        public static string PromptLead(double distMm, PointMeasure m, PointBase b, string unit)
        {
            string where = b == null ? "the point" : b.Words(unit);
            return "From " + where + ", " + MadeUnits.SaidIn(Math.Max(0, distMm), unit)
                   + (m == PointMeasure.ClearGap ? " clear" : "");
        }

        public static string Prompt(double distMm, PointMeasure m, PointBase b,
            string unit, string setName = null)
        {
            return PromptLead(distMm, m, b, unit) + ": click to place one"
                   + (string.IsNullOrWhiteSpace(setName) ? "" : " " + setName.Trim())
                   + ", or [Point] (Esc ends): ";
        }

        public static bool Following(double typedUcsDeg) { return double.IsNaN(typedUcsDeg); }

        public static string AngleBoxWords(double typedUcsDeg, double liveUcsDeg)
        {
            if (!double.IsNaN(typedUcsDeg)) return Norm(typedUcsDeg).ToString("0.##", Inv);
            return double.IsNaN(liveUcsDeg) ? "" : Norm(Math.Round(liveUcsDeg, 1)).ToString("0.#", Inv);
        }

        /// <summary>
        /// Switching to follow returns NaN. Switching away freezes the live angle, rounded to one
        /// decimal, as the typed angle, or gives 0 when there is no live angle yet.
        /// </summary>
        public static double Toggled(bool follow, double liveUcsDeg)
        {
            if (follow) return double.NaN;
            return double.IsNaN(liveUcsDeg) ? 0.0 : Norm(Math.Round(liveUcsDeg, 1));
        }

        /// <summary>
        /// Only Clear Gap gets a breakdown, and it adds up the same way as CentresMm: half the
        /// base, then the gap, then half the placed size. When placedKnown is false, the line says
        /// it is measured from the piece's centre.
        /// </summary>
        public static string GapLine(double distMm, PointMeasure m, double baseSizeMm,
            double placedSizeMm, bool placedKnown, string unit)
        {
            if (m != PointMeasure.ClearGap) return null;
            double centres = CentresMm(distMm, m, baseSizeMm, placedSizeMm);
            string s = "Centres " + MadeUnits.SaidIn(centres, unit) + ": "
                       + FurnitureShapes.Show(Math.Max(0, baseSizeMm) / 2.0, unit) + " + "
                       + FurnitureShapes.Show(Math.Max(0, distMm), unit) + " + "
                       + FurnitureShapes.Show(Math.Max(0, placedSizeMm) / 2.0, unit);
            return placedKnown ? s : s + " (its own size is not known: measured from its centre)";
        }

        /// <summary>
        /// With Base Stays the same base object comes back. With Base Follows a new base is made at
        /// the placed spot, carrying its size, its name ("the one placed" when blank) and its plant
        /// flag.
        /// </summary>
        public static PointBase After(PointBase b, bool follows, double x, double y, double z,
            double placedSizeMm, string name, bool plant)
        {
            if (!follows) return b;
            return new PointBase
            {
                X = x, Y = y, Z = z, SizeMm = Math.Max(0, placedSizeMm),
                Name = string.IsNullOrWhiteSpace(name) ? "the one placed" : name.Trim(),
                Spread = plant
            };
        }

        /// <summary>
        /// A click on nothing gives a base at the click with no size. A hit gives its own position,
        /// with its size turned from drawing units into millimetres. Circles are named "the
        /// circle", Suite items keep their bare name, other blocks get "the" in front, and an empty
        /// name becomes "the block".
        /// </summary>
        public static PointBase BaseOf(PointThing hit, double clickX, double clickY, double clickZ, double mmPerU)
        {
            if (hit == null)
                return new PointBase { X = clickX, Y = clickY, Z = clickZ };
            string name = hit.IsCircle ? "the circle"
                        : hit.Suite ? (hit.Name ?? "").Trim()
                        : "the " + (hit.Name ?? "block").Trim();
            if (name.Length == 0) name = "the block";
            return new PointBase { X = hit.X, Y = hit.Y, Z = hit.Z,
                SizeMm = Math.Max(0, hit.SizeU) * mmPerU, Name = name, Spread = hit.Plant };
        }

        /// <summary>
        /// A circle counts when the click is near its centre or near its rim, a radius of SizeU /
        /// 2. Anything else counts near its insertion point, near its middle, or near a ring of
        /// that radius around the middle. Among all matches the smallest wins, so a piece inside a
        /// larger one can still be picked; on equal sizes the first one found stays.
        /// </summary>
        public static PointThing Hit(double x, double y, IEnumerable<PointThing> things, double tolU)
        {
            if (things == null) return null;
            tolU = Math.Max(1e-9, tolU);
            PointThing best = null;
            foreach (PointThing t in things)
            {
                if (t == null) continue;
                bool on;
                double dist = Dist(x, y, t.X, t.Y);
                if (t.IsCircle)
                    on = dist <= tolU || Math.Abs(dist - t.SizeU / 2.0) <= tolU;
                else
                {
                    double toMid = Dist(x, y, t.MidX, t.MidY);
                    on = dist <= tolU || toMid <= tolU
                         || (t.SizeU > 0 && Math.Abs(toMid - t.SizeU / 2.0) <= tolU);
                }
                if (on && (best == null || t.SizeU < best.SizeU)) best = t;
            }
            return best;
        }

        static double Dist(double ax, double ay, double bx, double by)
        {
            double dx = ax - bx, dy = ay - by;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
