using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Laying
{
    // Lay ▸ Area refuses an outline under 10 x 10 cm: area 0, no corners, nothing taken. LayTooSmall.Size
    // measures the bounding box along the working UCS X and Y axes, and the plain reasons name the size in the
    // drawing's own units. Pure: no CAD types, so it runs under a unit test.
    public static class LayTooSmall
    {
        // 0.1 m × 0.1 m in m²: named in one place, shared by the count and the plain reason, so they never disagree.
        public const double MinM2 = 0.01;

        /// <summary>
        /// Shown when an outline is refused; it names the 10 × 10 cm limit that MinM2 holds as an
        /// area.
        /// </summary>
        public const string LayTip = "That outline was smaller than 10 × 10 cm and was not taken: pick a bigger one";

        // Under threshold? m² is NaN when nothing has been fixed: that is not a refusal.
        public static bool Refuses(double m2)
        {
            // NaN compares false with everything, so the NaN test is for clarity; a 99 × 100 mm
            // outline is 0.0099 m² and is refused.
            return !double.IsNaN(m2) && m2 < MinM2;
        }

        // Bounding box along the working UCS axes, mm.
        public static void Size(IList<LayPt> loopMm, double ucsAngleRad, out double wMm, out double hMm)
        {
            // An empty or null loop reports 0 × 0 rather than the MaxValue/MinValue starting
            // extremes.
            wMm = hMm = 0.0;
            if (loopMm == null || loopMm.Count == 0) { return; }
            // Rotating by minus the UCS angle brings each point into UCS axes; at 90°, a world
            // point (0, 100) maps to (100, 0).
            double c = Math.Cos(-ucsAngleRad), s = Math.Sin(-ucsAngleRad);
            double lo = double.MaxValue, vo = double.MaxValue, lh = double.MinValue, lv = double.MinValue;
            foreach (LayPt q in loopMm)
            {
                // Standard 2D rotation of (X, Y) by the negated angle: a is along UCS X, b along
                // UCS Y.
                double a = q.X * c - q.Y * s, b = q.X * s + q.Y * c;
                if (a < lo) { lo = a; } if (a > lh) { lh = a; }
                if (b < vo) { vo = b; } if (b > lv) { lv = b; }
            }
            // Max(0, …) keeps the width non-negative; a single point gives exactly zero.
            wMm = Math.Max(0, lh - lo);
            hMm = Math.Max(0, lv - vo);
        }

        // "100 mm × 2400 mm" on a metric project, feet and inches on an imperial one.
        public static string Dims(double wMm, double hMm, string unit)
        {
            // An unknown or null unit label falls back to millimetres.
            string u = MadeUnits.Norm(unit) ?? "mm";
            if (MadeUnits.IsImperial(u)) { return MadeUnits.FeetInches(wMm) + " × " + MadeUnits.FeetInches(hMm); }
            return MadeUnits.PlainIn(wMm, u) + " × " + MadeUnits.PlainIn(hMm, u) + " " + u;
        }

        // "0.0064 m²" on a metric drawing, square feet on an imperial one.
        public static string Area(double m2, string unit)
        {
            // 10.763910416709722 is square feet per square metre, so 0.01 m² reads as about 0.1076
            // SF; the format keeps up to eight decimals and drops trailing zeros.
            return MadeUnits.IsImperial(unit)
                ? (m2 * 10.763910416709722).ToString("0.########", Inv) + " SF"
                : m2.ToString("0.########", Inv) + " m²";
        }

        /// <summary>
        /// The plain reason for a refused paving outline, with both size and area so the user sees
        /// why it failed.
        /// </summary>
        public static string Line(double wMm, double hMm, double m2, string unit)
        {
            return "That outline is " + Dims(wMm, hMm, unit) + " (" + Area(m2, unit) + "): too small to be paving, not taken.";
        }

        // The live note, while the tool is under way.
        public static string Live(double wMm, double hMm, string unit)
        {
            return "Too small: " + Dims(wMm, hMm, unit);
        }

        // A note when the drawing's unit label differs from the project's, empty otherwise.
        public static string UnitNote(string drawingUnit, string projectUnit)
        {
            // Returns the empty string when the labels match, so callers can append it
            // unconditionally.
            return !UnitLabel.Differs(drawingUnit, projectUnit)
                ? ""
                : " This drawing is labelled " + drawingUnit + ", the project is " + projectUnit + ": see Health ▸ the unit row.";
        }

        // The same refusal, telling a Fill rather than a paving.
        public static string FillLine(double wMm, double hMm, double m2, string unit)
        {
            return "That outline is " + Dims(wMm, hMm, unit) + " (" + Area(m2, unit) + "): too small to plant, not taken.";
        }

        // Fill's refusal by area alone.
        public static string FillAreaLine(double m2, string unit)
        {
            return "That outline is " + Area(m2, unit) + ": too small to plant, not taken.";
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
