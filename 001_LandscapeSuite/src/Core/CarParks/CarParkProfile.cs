using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.CarParks
{
    public sealed class CarParkProfile
    {
        public const string JobKey = "pj_code_profile";
        // The Code Profile the app ships with, and the one a project runs on until someone
        // chooses otherwise.
        public const string DefaultId   = "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b02";
        public const string DefaultName = "Default";
        // Kept under their own names only so an existing project's saved id can still be
        // recognised and read as Default.
        public const string DubaiId        = "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b01";
        /// <summary>
        /// The same string as DefaultId, so the shipped seed, the fall-back lookup and the built-in
        /// profile all land on the Default row.
        /// </summary>
        public const string GenericId      = "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b02";
        public const string EgyptId        = "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b03";
        // True for a profile that is no longer shipped; a project still saved against one
        // of those ids reads through to Default. Anything else is used as saved.
        public static bool Retired(string id)
        {
            // Only these two ids are retired. GenericId is not, since it is Default's own id.
            return id == DubaiId || id == EgyptId;
        }
        // Setting keys for a project's own override of a figure or word, and the reason given.
        public const string OverridePrefix = "pj_cp_ov_";
        public const string WhyPrefix      = "pj_cp_why_";
        public static string TextDefault(string key)
        {
            switch (key)
            {
                case "kc_kind": return "flares";
                case "ws_material": return "Precast Concrete";
                case "ws_colour": return "Yellow";
                case "cr_type": return "Zebra";
                case "cr_paint": return "White";
                case "su_play": return "Off";
                // An unknown key gives the empty string, never null.
                default: return "";
            }
        }
        public static Dictionary<string, string> TextDefaults()
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var k in TextKeys) d[k] = TextDefault(k);
            return d;
        }
        readonly Dictionary<string, string> _textOv = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Text(string key)
        {
            string s;
            // An empty override counts as no override, so storing "" through SetText drops back to
            // the saved word or the default.
            if (_textOv.TryGetValue(key ?? "", out s) && !string.IsNullOrEmpty(s)) return s;
            Json.Node n;
            // A word saved in the profile JSON is kept in _other as a string node. It wins over
            // the shipped default only when it is a non-empty string.
            if (_other.TryGetValue(key ?? "", out n) && n != null
                && n.Kind == Json.Kind.Str && !string.IsNullOrEmpty(n.Text)) return n.Text;
            return TextDefault(key);
        }
        public void SetText(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            _textOv[key] = value ?? "";
        }
        // Every figure a fresh profile starts with, plus the defaults of the rule sets that
        // keep their own figures on a profile.
        public static Dictionary<string, double> Defaults()
        {
            var d = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                { "bay_w", 2500 }, { "bay_l", 5500 }, { "bay_l_par", 6000 },
                { "aisle_90", 6000 }, { "aisle_60", 4500 }, { "aisle_45", 3600 }, { "aisle_par", 3600 },
                { "bay_w_max", 3600 }, { "acc_share", 0.02 }, { "acc_zone", 1200 },
                { "screen_setback", 1500 }, { "shade_share", 0.5 }, { "crown", 10000 },
                { "walk_w", 1500 }, { "walk_w_2", 1800 }, { "walk_w_3", 2000 },
                { "sight_a", 2400 }, { "sight_b", 25000 }, { "splay", 2000 },
                { "cross_aisle_bays", 25 }, { "island_every", 10 }, { "end_island_min", 1500 },
                { "island_fillet", 1000 }, { "strip_w", 1500 },
                { "ws_l", 1800 }, { "ws_w", 150 }, { "ws_h", 100 }, { "ws_off", 750 },
                { "kc_w", 1200 }, { "kc_w_min", 900 }, { "kc_slope", 12 }, { "kc_flare_slope", 12 },
                { "kc_lip", 15 }, { "kc_tactile", 600 }, { "kc_behind", 900 }, { "kc_low_slope", 12 },
                { "kc_kerb_h", 150 }, { "kc_up_max", 150 },
                { "cr_w", 2400 }, { "cr_bar", 500 }, { "cr_bar_gap", 500 }, { "cr_line", 120 },
                { "cr_dash", 600 }, { "cr_dash_gap", 300 }, { "cr_ramp", 1500 }, { "cr_height", 100 },
                { "cr_tactile", 600 },
                { "aisle_1w", 3000 }, { "aisle_kerb", 250 }, { "aisle_paint", 500 },
                { "bend_1w", 3650 }, { "bend_2w", 7300 }, { "bend_kerb_in", 300 }, { "bend_kerb_out", 600 },
                { "bend_r_in", 2600 }, { "bend_r_out_1w", 6250 }, { "bend_r_out_2w", 9900 },
                { "bend_divider", 500 }, { "aisle_meet_deg", 30 },
                { "island_min", 1500 }, { "island_min_l", 2500 }, { "island_gap", 1500 },
                { "bend_widen_below_r", 30000 }, { "island_start", 2500 }, { "notch_run_bays", 5 },
                { "walk_least", 1200 }, { "walk_pass_w", 1800 }, { "walk_pass_l", 2000 },
                { "walk_pass_every", 50000 }, { "walk_bumper", 600 }, { "walk_cross_w", 2400 },
                { "walk_gentle", 20 }, { "walk_ramp", 12 }, { "walk_land_rise", 500 },
                { "walk_land_after", 9000 }, { "walk_land_l", 1500 }, { "walk_land_w", 1500 },
                { "walk_step_rise", 150 }, { "walk_step_going", 300 },
                { "su_soft", 0.3 }, { "su_perm", 0.4 }, { "su_shade", 0.25 },
                { "su_fire_w", 3700 }, { "su_fire_r", 6000 }, { "su_seat_m2", 10 },
                { "su_seat_len", 600 }, { "su_legroom", 600 }, { "su_screen_cover", 0.9 },
                { "su_play_margin", 500 }, { "su_bin_walk", 25000 }, { "su_walk_clear", 1500 },
                { "su_seat_mix", 1.0 / 3 }, { "su_seat_h_lo", 470 }, { "su_seat_h_hi", 480 },
                { "su_trunk", 1500 }
            };
            // These sets are merged in order after the built-in figures. A key that more than one
            // set defines takes the value of the last set merged.
            foreach (var kv in Parts.PartCheckRules.Defaults) d[kv.Key] = kv.Value;
            foreach (var kv in SiteElements.PlanterSoilRules.Defaults) d[kv.Key] = kv.Value;
            foreach (var kv in Access.AccessProfile.OwnDefaults()) d[kv.Key] = kv.Value;
            return d;
        }
        public string Id = "";
        public string Name = DefaultName;
        readonly HashSet<string> _unconfirmed = new HashSet<string>(StringComparer.Ordinal);
        // A figure a project has overruled, mapped to the reason given for it, so the panel
        // and the estimate can show it as overruled.
        public readonly Dictionary<string, string> Overridden = new Dictionary<string, string>(StringComparer.Ordinal);

        // Values carried as something other than a number that this build does not know by
        // name — a project saved by a later build, or one written by another app sharing the
        // database. Written back unchanged, so opening such a project here loses nothing.
        readonly Dictionary<string, Json.Node> _other = new Dictionary<string, Json.Node>(StringComparer.Ordinal);

        public CarParkProfile()
        {
            _v = Defaults();
            // A fresh profile treats every assumption as unconfirmed. FromJson and Resolve take
            // keys off this list once a value for them is written.
            foreach (var k in YoursToFill) _unconfirmed.Add(k);
            foreach (var k in Access.AccessProfile.Keys) _unconfirmed.Add(k);
        }
        readonly Dictionary<string, double> _v;
        public double this[string key]
        {
            // An unknown key reads as 0.0 rather than throwing, so a misspelt key shows up as a
            // zero figure.
            get { double v; return _v.TryGetValue(key, out v) ? v : 0.0; }
            set { _v[key] = value; }
        }
        // True while the figure is still an assumption nobody has confirmed.
        public bool Unconfirmed(string key) { return _unconfirmed.Contains(key); }
        public IEnumerable<string> UnconfirmedKeys { get { return _unconfirmed; } }

        // The well-known ones, so the existing code can keep reading them by name.
        public double BayW        { get { return this["bay_w"]; } }
        public double BayL        { get { return this["bay_l"]; } }
        public double BayWMax     { get { return this["bay_w_max"]; } }
        public double Setback     { get { return this["screen_setback"]; } }
        /// <summary>
        /// Math.Round rounds halves to even, so 10.5 gives 10. Nothing here stops the result from
        /// being zero or negative.
        /// </summary>
        public int    IslandEvery { get { return (int)System.Math.Round(this["island_every"]); } }
        // Never fewer than one bay between cross aisles.
        public int    CrossAisleBays {
            // The Max keeps a saved 0 or 0.4 from becoming zero bays. It still gives 1.
            get { return System.Math.Max(1, (int)System.Math.Round(this["cross_aisle_bays"])); }
        }
        // An angled rank never gets an aisle narrower than a one-way aisle.
        public double Aisle(int angle)
        {
            if (angle >= 90) return this["aisle_90"];
            // For example, with aisle_60 at 4500 and aisle_1w at 3000 this gives 4500. If aisle_60
            // were overridden to 2800, it would give 3000.
            if (angle >= 60) return System.Math.Max(this["aisle_60"], this["aisle_1w"]);
            if (angle > 0)   return System.Math.Max(this["aisle_45"], this["aisle_1w"]);
            // An angle of zero or below is treated as parallel parking.
            return this["aisle_par"];
        }
        public CarParkProfile Copy()
        {
            var p = new CarParkProfile { Id = Id, Name = Name };
            foreach (var kv in _v) p._v[kv.Key] = kv.Value;
            // The constructor has already filled the list with the shipped assumptions. It is
            // cleared so the copy carries exactly this profile's list, including any keys that
            // have since been confirmed.
            p._unconfirmed.Clear();
            foreach (var k in _unconfirmed) p._unconfirmed.Add(k);
            foreach (var kv in Overridden) p.Overridden[kv.Key] = kv.Value;
            foreach (var kv in _other) p._other[kv.Key] = kv.Value;
            foreach (var kv in _textOv) p._textOv[kv.Key] = kv.Value;
            return p;
        }
        // ── Persisted as JSON ───────────────────────────────────────────────────
        public string ToJson()
        {
            var sb = new System.Text.StringBuilder("{");
            bool first = true;
            // Every entry after the first is preceded by a comma. The lambda shares "first" across
            // all the sections written below.
            Action<string> key = k => { if (!first) sb.Append(','); first = false; Json.Str(sb, k); sb.Append(':'); };
            // The "R" format with the invariant culture gives a figure that parses back to the
            // same double, and it always uses a decimal point, even where the machine's culture
            // uses a comma.
            foreach (var k in Keys) { key(k); sb.Append(this[k].ToString("R", System.Globalization.CultureInfo.InvariantCulture)); }
            // Any other figures this build does not know by name, written back as they were.
            var extra = new List<string>();
            // This picks up the kerb, aisle, crossing, walk, site-use and other rule-set figures,
            // which are not in Keys. They are sorted so the same profile always writes the same
            // text.
            foreach (var k in _v.Keys) if (Array.IndexOf(Keys, k) < 0) extra.Add(k);
            extra.Sort(StringComparer.Ordinal);
            foreach (var k in extra) { key(k); sb.Append(_v[k].ToString("R", System.Globalization.CultureInfo.InvariantCulture)); }
            // Words are written through Text(), so a project's in-memory word override is saved
            // into this JSON.
            foreach (var k in TextKeys) { key(k); Json.Str(sb, Text(k)); }
            if (_unconfirmed.Count > 0)
            {
                key("unconfirmed"); sb.Append('[');
                var list = new List<string>(_unconfirmed);
                // Known figures keep their order from Keys. Any other key follows, ordered by
                // ordinal comparison.
                list.Sort(delegate(string a, string b)
                {
                    int x = Array.IndexOf(Keys, a), y = Array.IndexOf(Keys, b);
                    if (x < 0) x = int.MaxValue;
                    if (y < 0) y = int.MaxValue;
                    return x == y ? string.CompareOrdinal(a, b) : x.CompareTo(y);
                });
                for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); Json.Str(sb, list[i]); }
                sb.Append(']');
            }
            // Whatever else it was given, written back unchanged.
            var unknown = new List<string>();
            // Text keys are skipped here because they were already written above. Writing them
            // again would repeat a property name.
            foreach (var k in _other.Keys) if (Array.IndexOf(TextKeys, k) < 0) unknown.Add(k);
            unknown.Sort(StringComparer.Ordinal);
            foreach (var k in unknown) { key(k); Write(sb, _other[k]); }
            sb.Append('}');
            return sb.ToString();
        }
        // Writes a parsed JSON value back as it was given — str, num, bool, null, arr, obj.
        internal static void Write(System.Text.StringBuilder sb, Json.Node n)
        {
            if (n == null) { sb.Append("null"); return; }
            switch (n.Kind)
            {
                case Json.Kind.Str:  Json.Str(sb, n.Text); break;
                case Json.Kind.Bool:
                // Numbers and booleans are written as the text they were parsed from, so a value
                // such as 1e3 keeps its form.
                case Json.Kind.Num:  sb.Append(n.Text);    break;
                case Json.Kind.Arr:
                    sb.Append('[');
                    for (int i = 0; i < n.Count; i++) { if (i > 0) sb.Append(','); Write(sb, n.Items[i]); }
                    sb.Append(']');
                    break;
                case Json.Kind.Obj:
                    sb.Append('{');
                    bool first = true;
                    if (n.Props != null) foreach (var kv in n.Props)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Json.Str(sb, kv.Key); sb.Append(':'); Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                default: sb.Append("null"); break;
            }
        }
        public static CarParkProfile FromJson(string json, string id = "", string name = "")
        {
            var p = new CarParkProfile { Id = id ?? "", Name = string.IsNullOrEmpty(name) ? DefaultName : name };
            // Missing or blank JSON gives the built-in defaults, with every assumption still
            // unconfirmed.
            if (string.IsNullOrWhiteSpace(json)) return p;
            try
            {
                var n = Json.Parse(json);
                var got = new HashSet<string>(StringComparer.Ordinal);
                var loaded = new HashSet<string>(StringComparer.Ordinal);
                if (n != null && n.Props != null)
                foreach (var kv in n.Props)
                {
                    // Only an array counts as the saved list. Anything else under this name is
                    // neither loaded nor kept.
                    if (kv.Key == "unconfirmed" && kv.Value != null && kv.Value.Kind == Json.Kind.Arr)
                    {
                        foreach (var item in kv.Value.Items)
                            if (item != null && item.Text != null) { p._unconfirmed.Add(item.Text); loaded.Add(item.Text); }
                        continue;
                    }
                    double d;
                    if (kv.Value != null && kv.Value.Kind == Json.Kind.Num
                        && double.TryParse(kv.Value.Text, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out d))
                    { p._v[kv.Key] = d; got.Add(kv.Key); }
                    else if (kv.Key != "unconfirmed") p._other[kv.Key] = kv.Value;
                }
                // An assumption stands until someone writes that key — a figure, or a word,
                // unless the saved list still names it as unconfirmed.
                foreach (var k in YoursToFill.Concat(Access.AccessProfile.Keys))
                    if (got.Contains(k) || (p._other.ContainsKey(k) && p._other[k] != null
                                            && p._other[k].Kind == Json.Kind.Str))
                        if (!loaded.Contains(k)) p._unconfirmed.Remove(k);
            }
            catch (Exception ex) { Fault.Note("CarParkProfile.FromJson — unreadable profile, the defaults stand", ex); }
            return p;
        }
        // The profiles that ship with the app.
        public static List<string[]> Seeds()
        {
            var seeds = new List<string[]>();
            var generic = new CarParkProfile { Id = GenericId, Name = DefaultName };
            // Only Default is seeded. The two empty columns are written as empty strings.
            seeds.Add(new[] { GenericId, generic.Name, "", "", generic.ToJson() });
            return seeds;
        }
        // The profile in force on this open, and why it is not the one the project chose.
        public static CarParkProfile Resolve(out string why)
        {
            why = "";
            try
            {
                // Retired ids are mapped first, so their rows, even if still stored, are never
                // used.
                var id = LandscapeSuite.Data.Db.GetSetting(JobKey);
                // A project saved against a retired profile reads as Default.
                if (Retired(id)) id = GenericId;
                // No project has chosen one, or the recorded choice is gone. Fall back to Default.
                LandscapeSuite.Data.Db.CodeProfileRow set = string.IsNullOrEmpty(id) ? null : LandscapeSuite.Data.Db.CodeProfile(id);
                if (set == null)
                {
                    set = LandscapeSuite.Data.Db.CodeProfile(GenericId);
                    why = string.IsNullOrEmpty(id)
                        ? "the project has no Code Profile chosen — Default's numbers are used"
                        : "the project's Code Profile is gone — Default's numbers are used";
                }
                // If even the Default row is missing, the built-in figures are used, with no
                // reason given.
                var profile = set != null ? FromJson(set.Json, set.Id, set.Name)
                    : new CarParkProfile { Id = GenericId, Name = DefaultName };
                // This project's own overrides, on top, each with the reason given for it.
                var keys = new List<string>(Keys);
                keys.AddRange(KerbKeys);
                keys.AddRange(AisleKeys);
                keys.AddRange(CrossKeys);
                keys.AddRange(WalkKeys);
                keys.AddRange(SiteUseKeys);
                keys.AddRange(Access.AccessProfile.Keys);
                keys.AddRange(Parts.PartCheckRules.Keys);
                keys.AddRange(SiteElements.PlanterSoilRules.Keys);
                foreach (var k in keys)
                {
                    var ov = LandscapeSuite.Data.Db.GetSetting(OverridePrefix + k);
                    double d;
                    // An override that does not parse as an invariant-culture number is skipped
                    // without notice, and the profile's own figure stands.
                    if (string.IsNullOrEmpty(ov) || !double.TryParse(ov, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d)) continue;
                    profile[k] = d;
                    // A missing reason is stored as "", so the key still counts as overridden.
                    profile.Overridden[k] = LandscapeSuite.Data.Db.GetSetting(WhyPrefix + k) ?? "";
                    profile._unconfirmed.Remove(k); // someone's word, taken as given
                }
                // The words.
                foreach (var k in TextKeys)
                {
                    var ov = LandscapeSuite.Data.Db.GetSetting(OverridePrefix + k);
                    // An empty word override is ignored. A non-empty one replaces whatever the
                    // profile saved.
                    if (string.IsNullOrEmpty(ov)) continue;
                    profile.SetText(k, ov);
                    profile.Overridden[k] = LandscapeSuite.Data.Db.GetSetting(WhyPrefix + k) ?? "";
                    profile._unconfirmed.Remove(k);
                }
                return profile;
            }
            catch (Exception ex)
            {
                Fault.Note("CarParkProfile.Resolve", ex);
                why = "the Code Profile could not be read — Default's numbers are used";
                // The Default built here comes from code alone. It carries no saved profile and no
                // project overrides.
                return new CarParkProfile { Id = GenericId, Name = DefaultName };
            }
        }
        // The well-known figures, in the order they are written.
        public static readonly string[] Keys = { "bay_w", "bay_l", "bay_l_par", "aisle_90", "aisle_60", "aisle_45", "aisle_par", "bay_w_max",
            "acc_share", "acc_zone", "screen_setback", "shade_share", "crown", "walk_w", "walk_w_2", "walk_w_3",
            "sight_a", "sight_b", "splay", "cross_aisle_bays", "island_every", "end_island_min", "island_fillet", "strip_w",
            "ws_l", "ws_w", "ws_h", "ws_off", "island_min", "island_min_l", "island_gap", "island_start", "notch_run_bays" };
        // ── The kerb-control line ───────────────────────────────────────────────
        public static readonly string[] KerbKeys = { "kc_w", "kc_w_min", "kc_slope", "kc_flare_slope", "kc_lip", "kc_tactile", "kc_behind", "kc_low_slope", "kc_kerb_h", "kc_up_max" };
        public static readonly string[] CrossKeys = { "cr_w", "cr_bar", "cr_bar_gap", "cr_line", "cr_dash", "cr_dash_gap", "cr_ramp", "cr_height", "cr_tactile" };
        public static readonly string[] WalkKeys = { "walk_least", "walk_pass_w", "walk_pass_l", "walk_pass_every", "walk_bumper", "walk_cross_w",
            "walk_gentle", "walk_ramp", "walk_land_rise", "walk_land_after", "walk_land_l", "walk_land_w", "walk_step_rise", "walk_step_going" };
        public static readonly string[] AisleKeys = { "aisle_1w", "aisle_kerb", "aisle_paint",
            "bend_1w", "bend_2w", "bend_kerb_in", "bend_kerb_out",
            "bend_r_in", "bend_r_out_1w", "bend_r_out_2w", "bend_divider",
            "bend_widen_below_r", "aisle_meet_deg" };
        // The Site Use rules — the figures the landscape estimate reads off a profile.
        public static readonly string[] SiteUseKeys = { "su_soft", "su_perm", "su_shade",
            "su_fire_w", "su_fire_r", "su_seat_m2", "su_seat_len", "su_legroom",
            "su_screen_cover", "su_play_margin", "su_bin_walk", "su_walk_clear",
            "su_seat_mix", "su_seat_h_lo", "su_seat_h_hi", "su_trunk" };
        // Wording, not a distance.
        public static readonly string[] TextKeys = { "kc_kind", "ws_material", "ws_colour", "cr_type", "cr_paint", "su_play" };
        // Assumptions that stand until someone writes the key.
        public static readonly string[] YoursToFill = { "kc_up_max", "island_fillet", "strip_w", "ws_l", "ws_w", "ws_h", "ws_off",
            "ws_material", "ws_colour", "island_min", "island_min_l", "island_gap", "bend_widen_below_r", "aisle_meet_deg",
            "island_start", "notch_run_bays" };
    }
}
