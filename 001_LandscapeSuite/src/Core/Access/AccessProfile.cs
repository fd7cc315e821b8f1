/*
 * Assembles the Access number set from two sources: eight walking keys borrowed from the car-park
 * code profile, and thirteen Access-only keys with their own defaults. Resolve reads the current
 * profile and any per-key job overrides stored in settings, then passes both to From. From fills
 * each key from the override, then the profile, then the default, and marks which keys were
 * overridden and which still owe a confirmed figure. Word and IsSlope give the settings display
 * its labels and tell it which keys are 1:N gradients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.Access
{
    // The walking rules as a numbers set, read from the shared code profile (CarParkProfile), with the
    // ramp and steps numbers the car-park profile has no analogue for.
    public static class AccessProfile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The numbers Access itself reads — ramp, steps, rail offsets and groove.</summary>
        public static Dictionary<string, double> OwnDefaults()
        {
            return new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["ramp_w"] = 1500, ["ramp_turn_l"] = 1800, ["ramp_fold_gap"] = 200, ["ramp_rails_from"] = 600,
                ["rail_over"] = 300, ["rail_inset"] = 50,
                ["step_w"] = 1200, ["step_riser_min"] = 100, ["step_flight_rise"] = 1800, ["step_land_l"] = 1200,
                ["step_rails_from"] = 600, ["groove_w"] = 20, ["groove_d"] = 15,
            };
        }

        public static Dictionary<string, double> Defaults()
        {
            var d = OwnDefaults();
            var car = CarParks.CarParkProfile.Defaults();
            // Only walking keys that the car-park defaults contain are copied, and From later
            // indexes d[k] for every reused key, so each one must be present there.
            foreach (string k in ReusedKeys) if (car.TryGetValue(k, out double v)) d[k] = v;
            return d;
        }

        /// <summary>The words the settings shows a key under.</summary>
        public static string Word(string key)
        {
            switch (key)
            {
                case "ramp_w": return "Ramp Width";
                case "ramp_turn_l": return "Turning Landing";
                case "ramp_fold_gap": return "Between Two Flights";
                case "ramp_rails_from": return "Ramp Rails From a Rise Of";
                case "rail_over": return "Rail Past Each End";
                case "rail_inset": return "Rail In From the Edge";
                case "step_w": return "Steps Width";
                case "step_riser_min": return "Least Riser";
                case "step_flight_rise": return "Most Rise in One Flight";
                case "step_land_l": return "Landing Between Flights";
                case "step_rails_from": return "Steps Rails From a Rise Of";
                case "groove_w": return "LED Groove Width";
                case "groove_d": return "LED Groove Depth";
                case "walk_gentle": return "Gentle Slope";
                case "walk_ramp": return "Ramp Slope";
                case "walk_land_rise": return "A Landing After a Rise Of";
                case "walk_land_after": return "A Landing After a Ramp Of";
                case "walk_land_l": return "Landing Length";
                case "walk_land_w": return "Landing Width";
                case "walk_step_rise": return "Riser at Most";
                case "walk_step_going": return "Going";
                default: return key ?? "";
            }
        }

        /// <summary>Gradients are set as 1:N, not as a millimetre figure.</summary>
        public static bool IsSlope(string key) { return key == "walk_gentle" || key == "walk_ramp"; }

        public static AccessNumbers From(CarParks.CarParkProfile p, IDictionary<string, double> overrides)
        {
            var n = new AccessNumbers();
            var d = Defaults();
            if (p != null) { n.ProfileName = p.Name ?? "Default"; n.ProfileId = p.Id ?? ""; }
            foreach (string k in ReusedKeys)
            {
                // A missing profile reads as 0, and 0 falls back to the default.
                double v = p == null ? 0 : p[k];
                n[k] = v > 0 ? v : d[k];
                bool over = p != null && p.Overridden.ContainsKey(k);
                // A walking key is owed a figure when the profile does not override it and there
                // is no profile, the profile marks it unconfirmed, or its value is not positive.
                // For example, a confirmed profile value of 0 gives the default with fill=true.
                n.Mark(k, !over && (p == null || p.Unconfirmed(k) || !(v > 0)), over);
            }
            foreach (string k in Keys)
            {
                // A positive job override wins outright: it is stored, marked overridden and never
                // owed. Zero or negative overrides are ignored.
                if (overrides != null && overrides.TryGetValue(k, out double ov) && ov > 0) { n[k] = ov; n.Mark(k, false, true); continue; }
                double v = p == null ? 0 : p[k];
                bool set = v > 0;
                n[k] = set ? v : d[k];
                // With no profile, set is false and the || stops there, so p.Unconfirmed is never
                // reached with a null p.
                n.Mark(k, !set || p.Unconfirmed(k), false);
            }
            return n;
        }

        public static AccessNumbers Resolve(out string why)
        {
            why = "";
            try
            {
                CarParks.CarParkProfile p = CarParks.CarParkProfile.Resolve(out why);
                var ov = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (string k in Keys)
                {
                    // Each Access key may have an override saved under the pj_cp_ov_ prefix, and a
                    // failed read counts as none.
                    string s = null; try { s = LandscapeSuite.Data.Db.GetSetting("pj_cp_ov_" + k); } catch { s = null; }
                    // The value is parsed with invariant culture so stored text reads the same in
                    // any locale, and non-positive values are dropped.
                    if (!string.IsNullOrEmpty(s) && double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0) ov[k] = v;
                }
                var n = From(p, ov);
                n.Why = why ?? "";
                return n;
            }
            catch (Exception ex)
            {
                Fault.Note("AccessProfile.Resolve", ex);
                // On any failure, From(null, null) gives every key its default and marks every key
                // as owing a figure.
                why = "the Code Profile could not be read — Default's placeholders are used";
                var d = From(null, null);
                d.Why = why;
                return d;
            }
        }

        /// <summary>Every number Access reads, and the order the settings shows them.</summary>
        public static readonly string[] Keys =
        {
            "ramp_w", "ramp_turn_l", "ramp_fold_gap", "ramp_rails_from", "rail_over", "rail_inset",
            "step_w", "step_riser_min", "step_flight_rise", "step_land_l", "step_rails_from",
            "groove_w", "groove_d",
        };

        /// <summary>The eight walking keys shared with the car-park profile.</summary>
        public static readonly string[] ReusedKeys =
        {
            "walk_gentle", "walk_ramp", "walk_land_rise", "walk_land_after", "walk_land_l", "walk_land_w",
            "walk_step_rise", "walk_step_going",
        };
    }
}
