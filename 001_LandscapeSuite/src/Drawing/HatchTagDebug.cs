/*
 * Reads the hatch-tag spacing and on/off settings and expresses the spacing both in the job's
 * linear unit and in metres. SpacingPlain returns the stored value when it parses as a positive
 * invariant-culture number, and otherwise returns the 10 m default divided by metres-per-unit.
 * SpacingMetres multiplies that result back by metres-per-unit. Each reader catches every
 * exception and returns a fixed default instead.
 */
using System.Globalization;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>Hatch-tag spacing settings reader.</summary>
    public static class HatchTagDebug
    {
        public const double DefaultSpacingM = 10.0;
        public const string SpacingKey      = "htag_spacing_m";
        public const string SpacingOnKey    = "htag_spacing_on";

        /// <summary>Stored spacing as typed, in the job's linear unit. Default is 10 m expressed in that unit.</summary>
        public static double SpacingPlain()
        {
            try
            {
                double v;
                // A missing setting becomes an empty string, which does not parse, and zero or
                // negative values also fall through to the default.
                if (double.TryParse(Db.GetSetting(SpacingKey) ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out v) && v > 0)
                    return v;
            }
            catch { }
            return DefaultSpacingInJobUnits();
        }

        public static double DefaultSpacingInJobUnits()
        {
            try
            {
                double m = CountEngine.MetersPer(CountEngine.LinUnit());
                // Example: at 0.3048 m per unit the default is 10 / 0.3048 ≈ 32.81 units; a
                // non-positive factor keeps the plain 10.
                if (m > 0) return DefaultSpacingM / m;
            }
            catch { }
            return DefaultSpacingM;
        }

        public static string SpacingUnit()
        {
            try { return CountEngine.LinUnit(); } catch { return "m"; }
        }

        public static bool SpacingEnabled()
        {
            // A missing setting counts as on; only the exact string "0" turns spacing off.
            try { return (Db.GetSetting(SpacingOnKey) ?? "1") != "0"; } catch { return true; }
        }

        /// <summary>Spacing converted to metres for the engine: stored (in the job's unit) × metres-per-unit.</summary>
        public static double SpacingMetres()
        {
            try
            {
                double mPerUnit = CountEngine.MetersPer(CountEngine.LinUnit());
                double v = SpacingPlain() * (mPerUnit > 0 ? mPerUnit : 1.0);
                return v > 0 ? v : DefaultSpacingM;
            }
            catch { return DefaultSpacingM; }
        }
    }
}
