/*
 * Rescales a hatch's pattern by a factor and checks that nothing else about it changed. Apply
 * reads the hatch's pattern settings, then computes a new pattern scale, or for a user-defined
 * hatch a new spacing. It rebuilds the pattern inside a LayHatch.OcsUcs frame made from the
 * hatch's normal and a twist. FirstLine's angle for the first pattern line, read before and after,
 * drives an optional second pass. Angle, origin, double and scale are then verified, and any
 * failure returns false with a reason in why.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = System.Exception;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Scales a hatch's pattern by a factor: the pattern scale of a
    /// predefined or custom hatch, the spacing of a user-defined one.
    /// Angle, origin and the double setting are kept, and the rebuilt
    /// lines are checked against the ones read before.
    /// </summary>
    internal static class HatchRescale
    {
        public static bool Apply(Hatch hw, double factor, out string why)
        {
            why = null;
            // NaN fails the factor > 0 test, so NaN, zero and negative factors are all rejected.
            if (hw == null || !(factor > 0))
            {
                why = "nothing to scale";
                return false;
            }
            HatchPatternType type = hw.PatternType;
            string name = hw.PatternName;
            double angle = hw.PatternAngle;
            double scale = hw.PatternScale;
            double space;
            bool dbl;
            Point2d origin = hw.Origin;
            // A read that throws counts as 0 spacing or no double; a user-defined hatch whose
            // spacing cannot be read then stops at the spacing check.
            try { space = hw.PatternSpace; }
            catch { space = 0; }
            try { dbl = hw.PatternDouble; }
            catch { dbl = false; }
            bool user = type == HatchPatternType.UserDefined;
            if (user && !(space > 0))
            {
                why = "a user-defined hatch with no spacing";
                return false;
            }
            // Only one value changes: with factor 2, a predefined scale of 0.5 becomes 1.0, while
            // a user-defined spacing of 10 becomes 20.
            double newScale = user ? scale : scale * factor;
            double newSpace = user ? space * factor : space;
            double[] normal = { hw.Normal.X, hw.Normal.Y, hw.Normal.Z };
            double before;
            bool hasLine = FirstLine(hw, out before);
            double twist = 0;
            JobPatternReach.Ensure(user ? null : name);

            // A second pass corrects a turn the first build left behind.
            for (int pass = 0; pass < 2; pass++)
            {
                try
                {
                    // On pass 0 the twist is 0; if HatchTurn.Off reports the first line off by
                    // 0.01 rad, pass 1 rebuilds with a twist of 0.01.
                    using (LayHatch.OcsUcs(hw.Database, normal, twist))
                    {
                        // Set runs before and after SetHatchPattern, so the new values are in
                        // place when the pattern is built and are written again once it is set.
                        Set(hw, user, angle, newScale, newSpace, dbl);
                        hw.SetHatchPattern(type, name);
                        Set(hw, user, angle, newScale, newSpace, dbl);
                        hw.Origin = origin;
                        hw.EvaluateHatch(true);
                    }
                }
                catch (Exception ex)
                {
                    why = "AutoCAD did not build its pattern again (" + ex.Message + ")";
                    return false;
                }
                // With no first line read beforehand there is nothing to compare, so a single pass
                // is kept.
                if (!hasLine) break;
                double after;
                if (!FirstLine(hw, out after))
                {
                    why = "its lines could not be read back";
                    return false;
                }
                double off = HatchTurn.Off(before, after);
                if (double.IsNaN(off))
                {
                    why = "its lines could not be read back";
                    return false;
                }
                if (Math.Abs(off) <= 1e-8) break;
                // Still off after the corrected pass: the residue is reported in degrees.
                if (pass == 1)
                {
                    why = "its lines turned "
                        + (off * 180.0 / Math.PI).ToString("0.###", CultureInfo.InvariantCulture) + "°";
                    return false;
                }
                twist += off;
            }

            double turn = HatchTurn.Off(angle, hw.PatternAngle);
            if (double.IsNaN(turn) || Math.Abs(turn) > 1e-8)
            {
                why = "its angle changed";
                return false;
            }
            // The tolerance grows with the origin's distance from zero: an origin at (3000, 4000)
            // allows 5e-6.
            if ((hw.Origin - origin).Length > 1e-9 * Math.Max(1.0, origin.GetAsVector().Length))
            {
                why = "its origin moved";
                return false;
            }
            if (user)
            {
                bool now;
                // A read that throws counts as unchanged.
                try { now = hw.PatternDouble; }
                catch { now = dbl; }
                if (now != dbl)
                {
                    why = "its double changed";
                    return false;
                }
            }
            // Scale is checked only for non-user hatches, the only ones where Set writes it.
            if (!user && Math.Abs(hw.PatternScale - newScale) > 1e-9 * Math.Max(1.0, newScale))
            {
                why = "its scale did not take";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The angle is always written. A user-defined hatch gets its spacing and double, with a
        /// failed double write ignored. Any other type gets its scale.
        /// </summary>
        private static void Set(Hatch hw, bool user, double ang, double scale, double space, bool dbl)
        {
            hw.PatternAngle = ang;
            if (user)
            {
                hw.PatternSpace = space;
                try { hw.PatternDouble = dbl; }
                catch { }
            }
            else
            {
                hw.PatternScale = scale;
            }
        }

        // The first pattern line's angle, in radians; false when there
        // is none or it cannot be read.
        private static bool FirstLine(Hatch h, out double angle)
        {
            angle = 0;
            try
            {
                // A hatch with no definitions yields false and an angle of 0.
                if (h.NumberOfPatternDefinitions == 0) return false;
                angle = h.GetPatternDefinitionAt(0).Angle;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
