using System;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A plant card's sizes between the unit the card keeps them in and the unit the user reads
    /// them in. The card keeps each size in the unit its key names (mature_height_m in metres,
    /// pot_size_cm in centimetres); the user reads them in the unit chosen in Settings → Units.
    /// A value that is not a number (a word, a symbol) passes through untouched.
    /// </summary>
    public static class PlantUnits
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The units sizes can be read in.</summary>
        public static readonly string[] All = { "m", "cm", "mm", "ft", "in" };

        /// <summary>The card's sizes kept in a unit (the root's depth is a range kept as written).</summary>
        public static readonly string[] SizeKeys =
        {
            "install_height_m", "install_spread_m", "mature_height_min_m", "mature_height_m",
            "mature_spread_min_m", "mature_spread_m", "clear_stem_m", "pot_size_cm"
        };

        /// <summary>A unit as one of All; metres for none or one not known.</summary>
        public static string Of(string unit)
        {
            string u = MadeUnits.Norm(unit);
            return u ?? "m";
        }

        /// <summary>The unit plant sizes are read in beside a drawing unit: metres for a metric one,
        /// feet for an imperial one.</summary>
        public static string SizeUnitFor(string unit)
        {
            string u = MadeUnits.Norm(unit);
            if (u == null) return "m";
            return MadeUnits.IsImperial(u) ? "ft" : "m";
        }

        /// <summary>Whether a card key is a size kept in a unit.</summary>
        public static bool IsSize(string key)
        {
            return key != null && Array.IndexOf(SizeKeys, key) >= 0;
        }

        // The unit a key keeps its value in, by its ending.
        static string StoredUnit(string key)
        {
            string k = key ?? "";
            if (k.EndsWith("_cm", StringComparison.Ordinal)) return "cm";
            if (k.EndsWith("_mm", StringComparison.Ordinal)) return "mm";
            return "m";
        }

        /// <summary>The unit a size is shown in: the user's unit, but a pot stays in centimetres for a
        /// metric user and goes to inches for an imperial one.</summary>
        public static string ShownUnit(string key, string unit)
        {
            string u = Of(unit);
            if (StoredUnit(key) == "cm") return MadeUnits.IsImperial(u) ? "in" : "cm";
            return u;
        }

        /// <summary>A unit's name in a sentence.</summary>
        public static string Word(string unit)
        {
            switch (Of(unit))
            {
                case "cm": return "centimetres";
                case "mm": return "millimetres";
                case "ft": return "feet and inches";
                case "in": return "inches";
                default: return "metres";
            }
        }

        /// <summary>A figure in metres, as the user writes it in a unit (for the examples).</summary>
        public static string Example(double metres, string unit)
        {
            return MadeUnits.PlainIn(metres * 1000.0, Of(unit));
        }

        /// <summary>A kept size, shown in the user's unit; a word stays a word.</summary>
        public static string Show(string stored, string key, string unit)
        {
            string t = (stored ?? "").Trim();
            double v;
            if (t.Length == 0 || !double.TryParse(t, NumberStyles.Float, Inv, out v)) return t;
            double mm = MadeUnits.MmFrom(v, StoredUnit(key));
            return MadeUnits.PlainIn(mm, ShownUnit(key, unit));
        }

        /// <summary>What the user typed in their unit, as the card keeps it; a word stays a word.</summary>
        public static string Store(string typed, string key, string unit)
        {
            string t = (typed ?? "").Trim();
            if (t.Length == 0) return "";
            double mm;
            if (!MadeUnits.Parse(t, ShownUnit(key, unit), out mm)) return t;
            string su = StoredUnit(key);
            return StoredFmt(MadeUnits.NumberIn(mm, su), su);
        }

        /// <summary>A kept figure written as the card keeps it: metres to the millimetre,
        /// centimetres to the tenth, millimetres whole.</summary>
        public static string StoredFmt(double value, string storedUnit)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "";
            switch (storedUnit)
            {
                case "cm": return Math.Round(value, 1, MidpointRounding.AwayFromZero).ToString("0.#", Inv);
                case "mm": return Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", Inv);
                default: return Math.Round(value, 3, MidpointRounding.AwayFromZero).ToString("0.###", Inv);
            }
        }

        /// <summary>A kept size tidied to its own form ("1.80" to "1.8"); a word stays a word.</summary>
        public static string Tidy(string stored, string key)
        {
            string t = (stored ?? "").Trim();
            double v;
            if (t.Length == 0 || !double.TryParse(t, NumberStyles.Float, Inv, out v)) return t;
            return StoredFmt(v, StoredUnit(key));
        }

        /// <summary>A shown metric figure cut to three decimals at most; feet and inches as they are.</summary>
        public static string Three(string shown, string unit)
        {
            string t = (shown ?? "").Trim();
            if (MadeUnits.IsImperial(Of(unit))) return t;
            double v;
            if (!double.TryParse(t, NumberStyles.Float, Inv, out v)) return t;
            return Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString("0.###", Inv);
        }

        /// <summary>A shown figure with its unit word; feet and inches carry their own marks.</summary>
        public static string WithWord(string shown, string unit)
        {
            string t = (shown ?? "").Trim();
            if (t.Length == 0) return t;
            string u = Of(unit);
            return MadeUnits.IsImperial(u) ? t : t + " " + u;
        }
    }
}
