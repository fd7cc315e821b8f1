using System;

namespace LandscapeSuite.Core.Placing
{
    // What turning a placed piece IS. One definition for the light, the
    // piece and the plant, so the rule, the prompt and the Properties tick cannot drift apart: the
    // flag is fitting.TurnEach, editable in the item's full Properties.
    public static class PlaceTurn
    {
        public const string TurnEachKey = "Turn Each";
        public const string TurnEachTip =
            "On: after each click it turns with the mouse; a second click (or Enter) sets its angle. "
            + "Off: one click places it, square to the UCS (or as the last one turned). Kept for this item on this project.";
        // Shown, greyed, where TURN EACH cannot work: the Way along a drawn line.
        public const string TurnEachDeadTip =
            "Turn Each works with Faces · Click the Way. Nearest Edge turns it by the edge (beyond 3 m a second click); "
            + "Fixed lands it as the last one, Space and Tab turn it.";

        // The angle from the placed point to the cursor; the previous angle while the cursor sits on the point.
        public static double AngleDeg(double atX, double atY, double curX, double curY, double prevDeg)
        {
            double vx = curX - atX, vy = curY - atY;
            // Within 1e-9 of the placed point the direction is undefined, so the previous angle is
            // kept rather than taking Atan2 of a near-zero vector. A cursor at (+1, +1) from the
            // point gives 45°.
            return Math.Sqrt(vx * vx + vy * vy) < 1e-9
                ? RunStations.Norm(prevDeg)
                : RunStations.Norm(Math.Atan2(vy, vx) * 180.0 / Math.PI);
        }

        // A light turns only with TURN EACH on, only when it has a beam: a beam of 355-360°
        // is a point that never sweeps, so it is placed square, no mouse turning shown.
        public static bool LightTurns(double beamDeg)
        {
            // Written as a negation so a NaN beam, which fails every comparison, still counts as
            // turning. A beam of 354.9° turns and one of 355° does not.
            return !(beamDeg >= 355.0);
        }
        public static bool LightTurns(double beamDeg, bool turnEach)
        {
            // Both conditions must hold; the flag is checked first, so a beamless light never
            // turns even with TURN EACH on.
            return turnEach && LightTurns(beamDeg);
        }

        // A piece turns only with TURN EACH on, only where the item has a front, and only
        // when it faces Click the Way.
        public static bool PieceTurns(bool hasFront, PieceFaces faces)
        {
            // An item with no front never turns, whatever its facing, because it has no direction
            // to show.
            return hasFront && faces == PieceFaces.ClickTheWay;
        }
        public static bool PieceTurns(bool hasFront, PieceFaces faces, bool turnEach)
        {
            return turnEach && PieceTurns(hasFront, faces);
        }

        // A plant turns as its TURN EACH flag says.
        public static bool PlantTurns(bool turnEach) { return turnEach; }

        // The widget's DEFAULT when the box has never been ticked: off for a plant, on for every
        // other kind.
        public static bool TurnEachDefault(string kind)
        {
            // A null or unknown kind is not "plant", so it defaults to on. The match ignores case,
            // so "Plant" also defaults to off.
            return !string.Equals(kind, "plant", StringComparison.OrdinalIgnoreCase);
        }

        // What the saved answer MEANS: "1" on, "0" off, anything else the kind's default.
        public static bool TurnEachOf(string kept, string kind)
        {
            // Null reads as empty and surrounding spaces are trimmed, so " 1 " is on. Anything
            // other than exactly "1" or "0", such as "true", falls back to the kind's default.
            string s = (kept ?? "").Trim();
            if (s == "1") return true;
            if (s == "0") return false;
            return TurnEachDefault(kind);
        }
        // The two ends of the box, named: Off, and On.
        public static readonly string[] TurnEachWords = { "Off", "On" };
        // What is WRITTEN back for the box.
        public static string TurnEachKept(bool on) { return on ? "1" : "0"; }

        // How many points the run's heading is worked out from: two when it turns, one when square.
        public static int PointsEach(bool turns) { return turns ? 2 : 1; }

        // Where a click with TURN EACH off takes the angle from: the last one placed in this
        // run, else the UCS itself.
        public static double StartDeg(double? lastDeg, double ucsDeg)
        {
            // A last angle from this run takes precedence over the UCS, even when it is 0°.
            return RunStations.Norm(lastDeg.HasValue ? lastDeg.Value : ucsDeg);
        }

        // Square to the UCS axes for a run with no direction of its own.
        public static double SquareToUcs(double ucsXx, double ucsXy)
        {
            // A UCS X axis of zero length has no direction, so 0° is returned instead of Atan2(0,
            // 0).
            return Math.Sqrt(ucsXx * ucsXx + ucsXy * ucsXy) < 1e-12
                ? 0.0
                : RunStations.Norm(Math.Atan2(ucsXy, ucsXx) * 180.0 / Math.PI);
        }

        // Where the heading starts for a Way: square to the UCS, whatever TURN EACH is or
        // was last left as.
        public static double WayStartDeg(string wayId, double ucsDeg)
        {
            // No last angle is passed, so a Way always starts from the UCS angle.
            return StartDeg(null, ucsDeg);
        }

        // The angle the place is finished at: a click, a keyword or Enter keeps the angle shown,
        // the seed angle only when no angle was shown; the returned angle is normalised.
        public static double AfterTurn(bool clicked, bool keyword, double shownDeg, double seedDeg)
        {
            // A click, a keyword or a bare Enter keeps what the user saw; only when no angle was
            // shown does it return to the seed.
            return RunStations.Norm(clicked || keyword || !double.IsNaN(shownDeg) ? shownDeg : seedDeg);
        }

        // Whether the turn's loop ends the run: a cancel or an error.
        public static bool TurnEndsRun(bool cancelled, bool error)
        {
            return cancelled || error;
        }

        // The prompt the turn narrates at: the mouse turns it, a click sets it.
        public static string Prompt(string name)
        {
            // The leading newline starts the prompt on a fresh command line. A null name reads as
            // "it".
            return "\n" + Brand.LinePrefix
                + " Turn " + (name ?? "it") + " with the mouse, click to set (Enter keeps this angle): ";
        }
    }
}
