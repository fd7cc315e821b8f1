using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>The site-use checks' dials, filled from the active profile; a rules object that is never filled keeps the defaults below.</summary>
    public sealed class SiteUseRules
    {
        /// <summary>The base a key's share is measured against.</summary>
        public const string BasePlot = "plot", BasePaving = "paving";

        /// <summary>
        /// Fractions of their base, so 0.3 means 30 %; the fire dials are millimetres.
        /// </summary>
        public double SoftTarget = 0.3, PermTarget = 0.4, ShadeTarget = 0.25,
            FireWidthMm = 3700, FireRadiusMm = 6000;
        public double SeatEveryM2 = 10, SeatLenMm = 600, LegroomMm = 600;

        /// <summary>Screen Depth, mm — how far inside the street boundary a Screening counts.</summary>
        public double ScreenDepthMm = 1500;

        /// <summary>Covered at Least, a fraction of the frontage.</summary>
        public double ScreenCover = 0.9;

        public double PlayMarginMm = 500;
        public bool PlayOn;
        /// <summary>
        /// SeatMix is a fraction, one third by default; the two seat heights bound a range in
        /// millimetres, 470 to 480 by default.
        /// </summary>
        public double BinWalkMm = 25000, WalkClearMm = 1500, SeatMix = 1.0 / 3, SeatHLoMm = 470, SeatHHiMm = 480, TrunkMm = 1500;

        public string ProfileId = "", ProfileName = "Default", Why = "";
        /// <summary>Each overridden key of the profile, mapped to the text the profile held for it.</summary>
        public readonly Dictionary<string, string> Overridden = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The profile keys these dials read.</summary>
        public static readonly string[] Keys = new[]
        {
            "su_soft", "su_perm", "su_shade", "su_fire_w", "su_fire_r", "su_seat_m2", "su_legroom", "screen_setback",
            "su_screen_cover", "su_play", "su_play_margin", "su_bin_walk", "su_walk_clear", "su_seat_mix", "su_seat_h_lo", "su_seat_h_hi", "su_trunk" };

        /// <summary>A key's base — the paving for the shade target, else the plot.</summary>
        public static string Base(string key) =>
            key == "su_shade" ? BasePaving : BasePlot;

        /// <summary>One profile, as dials; a null profile keeps the defaults. The last six dials only take a profile value above zero.</summary>
        public static SiteUseRules From(CarParkProfile p)
        {
            // A fresh object, so every dial holds its default before any profile value is read.
            var r = new SiteUseRules();
            if (p == null) return r;
            r.ProfileId = p.Id ?? ""; r.ProfileName = p.Name ?? "Default";
            // These dials take the profile value as read, zero included, so a profile that holds
            // zero sets the dial to zero.
            r.SoftTarget = p["su_soft"]; r.PermTarget = p["su_perm"]; r.ShadeTarget = p["su_shade"];
            r.FireWidthMm = p["su_fire_w"]; r.FireRadiusMm = p["su_fire_r"];
            r.SeatEveryM2 = p["su_seat_m2"]; r.SeatLenMm = p["su_seat_len"]; r.LegroomMm = p["su_legroom"];
            r.ScreenDepthMm = p["screen_setback"];
            r.ScreenCover = p["su_screen_cover"];
            r.PlayMarginMm = p["su_play_margin"];
            // A profile value of zero or below leaves each of these at its default.
            if (p["su_bin_walk"] > 0) r.BinWalkMm = p["su_bin_walk"];
            if (p["su_walk_clear"] > 0) r.WalkClearMm = p["su_walk_clear"];
            if (p["su_seat_mix"] > 0) r.SeatMix = p["su_seat_mix"];
            if (p["su_seat_h_lo"] > 0) r.SeatHLoMm = p["su_seat_h_lo"];
            if (p["su_seat_h_hi"] > 0) r.SeatHHiMm = p["su_seat_h_hi"];
            if (p["su_trunk"] > 0) r.TrunkMm = p["su_trunk"];
            // The play check is a text switch: only "On", in any case and with spaces trimmed,
            // turns it on; missing text reads as off.
            r.PlayOn = string.Equals((p.Text("su_play") ?? "").Trim(), "On", StringComparison.OrdinalIgnoreCase);
            // A key seen twice keeps its last text; the map belongs to this rules object.
            foreach (var o in p.Overridden) r.Overridden[o.Key] = o.Value;
            return r;
        }

        /// <summary>The active profile's dials; Why carries the resolver's explanation.</summary>
        public static SiteUseRules Resolve()
        {
            string why;
            // Why is kept as "" rather than null, so callers can show it without a check.
            var r = From(CarParkProfile.Resolve(out why));
            r.Why = why ?? "";
            return r;
        }

        /// <summary>A clearance key — each part lowercased, non-alphanumerics as '_', under "clr.", the size label after '@' when given.</summary>
        public static string ClearanceKey(string lib, string shelf, string what, string sizeLabel = null)
        {
            // Each part is trimmed and lowercased, and anything not a letter or digit becomes '_';
            // null becomes "". For example ("Lib", "Bench A", "legroom", "1.8 m") gives
            // "clr.lib.bench_a.legroom@1_8_m".
            string S(string t) => new string((t ?? "").Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
            return "clr." + S(lib) + "." + S(shelf) + "." + S(what) + (string.IsNullOrWhiteSpace(sizeLabel) ? "" : "@" + S(sizeLabel));
        }

        /// <summary>A clearance from the profile — the size's own key first, then the item's key, then for legroom the general legroom dial; 0 when none is set.</summary>
        public static double Clearance(CarParkProfile p, string lib, string shelf, string what, string sizeLabel = null)
        {
            if (p == null) return 0;
            if (!string.IsNullOrWhiteSpace(sizeLabel))
            {
                // A value of zero or below counts as unset and falls through to the item's key.
                double bySize = p[ClearanceKey(lib, shelf, what, sizeLabel)];
                if (bySize > 0) return bySize;
            }
            double v = p[ClearanceKey(lib, shelf, what)];
            if (v > 0) return v;
            // Only this fallback ignores case; the keys above are already lowercased.
            return string.Equals(what, "legroom", StringComparison.OrdinalIgnoreCase) ? p["su_legroom"] : 0;
        }

        /// <summary>The profile keys one usage carries as dials; unknown usages carry none.</summary>
        public static string[] KeysOfUsage(string usageId)
            => usageId != null && ByUsage.Value.TryGetValue(usageId, out string[] ks) ? ks : Array.Empty<string>();

        /// <summary>
        /// The map is built once, on first use, from ids given by UsageSeed.IdOf, so a pool and
        /// name pair must match the seed's to find its keys.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string[]>> ByUsage = new Lazy<Dictionary<string, string[]>>(() =>
        {
            var d = new Dictionary<string, string[]>(StringComparer.Ordinal);
            void Put(string pool, string name, string[] keys)
            {
                string id = UsageSeed.IdOf(pool, name);
                // A second Put for the same id replaces the first.
                d[id] = keys;
            }
            Put("hs", "Fire Access Route",               new[] { "su_fire_w", "su_fire_r" });
            Put("hs", "Seating Area",                    new[] { "su_seat_m2" });
            Put("sf", "Rest Stop",                      new[] { "su_seat_m2", "su_legroom", "su_bin_walk" });
            Put("sf", "Litter",                         new[] { "su_bin_walk", "su_walk_clear" });
            Put("hs", "Service / Delivery Yard",       new[] { "su_walk_clear" });
            Put("mk", "Entrance",                        new[] { "su_bin_walk", "su_walk_clear" });
            Put("mk", "Bus Stop",                        new[] { "su_bin_walk", "su_walk_clear" });
            Put("mk", "Drop-off",                        new[] { "su_walk_clear" });
            Put("sf", "Social Seating",                 new[] { "su_seat_m2", "su_legroom" });
            Put("sf", "Fire Route Barrier (Removable)",new[] { "su_fire_w" });
            Put("ss", "Screening",                       new[] { "screen_setback", "su_screen_cover" });
            Put("hs", "Play Surface",                   new[] { "su_play", "su_play_margin" });
            return d;
        });
    }
}
