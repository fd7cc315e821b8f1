using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The irrigation allowance per plant, after the water need plan
    // (Figure 6.d — Plants Water Need Table).
    //
    // Two things in this file, and they are kept apart:
    //
    //   THE FIGURE. The eleven groups (Palms, Palm-like, Large trees, Small
    //   trees, Large shrubs, Shrubs, Groundcovers, Ornamental grass,
    //   Climbers, Succulents, Lawn) and the litres each takes a day. A plant
    //   is counted by its group, so every plant of a group costs the same;
    //   groundcovers and lawn are counted by the square metre.
    //
    //   THE HEIGHTS that split a shelf in two. "Large" and "Small" in the
    //   figure are not two shelves of palette plants — a tree is a tree and a
    //   shrub is a shrub — they are a height, taken from each plant's own
    //   recorded mature height. So a large tree is a tree at least 8 m and a
    //   large shrub a shrub at least 2 m, both metres being changeable and
    //   both remembered per project.
    public static class WaterNeed
    {
        public const string Source = "Figure 6.d — Plants Water Need Table, Northgate Design (Egypt)";

        // One setting holding the eleven rate pairs, tab separated, in table
        // order. These are the numbers every job takes until its own table
        // is written.
        public const string KeyRates = "water_rates";

        // The same eleven pairs for ONE job, when its table differs from the
        // library's. Absent means "use the library".
        public const string KeyJobRates = "pj_water_rates";

        // Defaults; the settings hold the project's own.
        public const double LibraryLargeTree = 8d; // large tree ≥ 8 m
        public const double LibraryLargeShrub = 2d; // large shrub ≥ 2 m
        public const string KeyLargeTree = "pj_water_large_tree_m";
        public const string KeyLargeShrub = "pj_water_large_shrub_m";

        // Whether palms on this project are counted within the planted areas'
        // water or on their own 100 L/day. Anything but "0" means in beds.
        public const string KeyPalmsInBeds = "pj_water_palms_beds";

        // The palm overrule, per plant: where one palm stands, stored under
        // this prefix and the plant's id.
        public const string KeyStandPrefix = "pj_water_stand_";

        // Where one palm stands.
        public const string StandBed = "bed";
        public const string StandAlone = "alone";

        public static Rate[] Figure6d()
        {
            return new Rate[]
            {
                new Rate("palms",       "Palms",                 70,   80,   false,
                         "100 L/day/plant if the palm is not in a planted area"),
                new Rate("palm_like",   "Palm-like",             30,   35,   false, ""),
                new Rate("large_trees", "Large trees",           60,   80,   false, ""),
                new Rate("small_trees", "Small trees",           40,   50,   false, ""),
                new Rate("large_shrubs","Large shrubs",          25,   30,   false, ""),
                new Rate("shrubs",      "Shrubs",                10,   15,   false, ""),
                new Rate("groundcovers","Groundcovers",           8,   10,   true,  "from the hatch area"),
                new Rate("grass",       "Ornamental grass",       5,    7,   false, "except for Festuca"),
                new Rate("climbers",    "Climbers",              15,   15,   false, ""),
                new Rate("succulents",  "Succulents and cacti",   2,    3,   false,
                         "small spreading succulents may take the groundcover rate, per m²"),
                new Rate("lawn",        "Lawn",                  10,   12,   true,  "from the hatch area"),
            };
        }

        public static double LargeTreeFrom()
        {
            // Unset or unparsable falls back to 8 m; any parsed number is used as it stands, zero
            // or negative included, so every measured tree would then count as large.
            return NumSetting(KeyLargeTree, LibraryLargeTree);
        }

        public static double LargeShrubFrom()
        {
            // The same rule with a 2 m fallback: a plant of exactly 2 m is a large shrub, since
            // the test is "at least".
            return NumSetting(KeyLargeShrub, LibraryLargeShrub);
        }

        public static string StandOf(string blockId)
        {
            if (string.IsNullOrEmpty(blockId))
            {
                return "";
            }
            try
            {
                string value = Db.GetSetting(KeyStandPrefix + blockId);
                value = (value ?? "").Trim();
                // Only the two known stands survive; any other stored text reads as "no stand
                // set", so the project switch decides.
                return value == StandBed || value == StandAlone ? value : "";
            }
            catch (Exception ex)
            {
                Fault.Note("WaterNeed — where this palm stands was not read", ex);
                return "";
            }
        }

        public static void SetStand(string blockId, string stand)
        {
            if (string.IsNullOrEmpty(blockId))
            {
                return;
            }
            try
            {
                // A null stand is stored as "", which StandOf reads back as "no stand", so passing
                // null clears the plant's overrule.
                Db.SetSetting(KeyStandPrefix + blockId, stand ?? "");
            }
            catch (Exception ex)
            {
                Fault.Note("WaterNeed — where this palm stands was not saved", ex);
            }
        }

        // Whether a palm is counted in the planted areas' litres or on its own
        // 100 L/day. The stand the plant carries wins; a palm with none set
        // falls back to the project switch.
        public static bool InBeds(string blockId)
        {
            string stand = StandOf(blockId);
            if (stand == StandBed)
            {
                return true;
            }
            if (stand == StandAlone)
            {
                return false;
            }
            return PalmsInBeds();
        }

        public static bool PalmsInBeds()
        {
            string value = Db.GetSetting(KeyPalmsInBeds);
            // Absent or blank means in beds; only a stored "0" puts palms on their own 100 L/day.
            return string.IsNullOrEmpty(value) || value.Trim() != "0";
        }

        private static double NumSetting(string key, double fallback)
        {
            // The project's setting, or the default when it is absent or unreadable.
            double value;
            string text = Db.GetSetting(key);
            if (string.IsNullOrWhiteSpace(text)
                || !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }
            return value;
        }

        public static bool JobHasOwnRates()
        {
            // Databases from before this table have no job setting at all, so
            // every job reads false and keeps the library.
            try
            {
                // No open project means no job rates, whatever the setting holds.
                return !string.IsNullOrEmpty(Db.CurrentProjectId())
                    && !string.IsNullOrWhiteSpace(Db.GetSetting(KeyJobRates));
            }
            catch
            {
                return false;
            }
        }

        // The rates the whole program reads: the job's own, when it has some,
        // otherwise the library's. Every place that asks for water asks here,
        // so there is exactly one number read off one table.
        public static List<Rate> Rates()
        {
            // Parse never yields an empty list for non-blank text (it refills every group from the
            // figure), so the Count test only guards the null case.
            List<Rate> own = JobHasOwnRates() ? Parse(Db.GetSetting(KeyJobRates)) : null;
            if (own != null && own.Count > 0)
            {
                return own;
            }
            return LibraryRates();
        }

        public static List<Rate> LibraryRates()
        {
            // A fresh list of fresh Rate objects on every call, so a caller editing one cannot
            // change the figure for anyone else.
            return new List<Rate>(Figure6d());
        }

        // The eleven, tab separated with a decimal point only — read back by
        // the same InvariantCulture parse, so the stores agree no matter
        // whose machine wrote them.
        public static string Serialize(IEnumerable<Rate> rates)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Rate r in rates)
            {
                // One row per line: key, tab, From, tab, To. Label, unit and note are not stored;
                // Parse takes them back from the figure by key. Example: "shrubs\t10\t15\n".
                sb.Append(r.Key).Append('\t')
                  .Append(r.From.ToString("0.###", inv)).Append('\t')
                  .Append(r.To.ToString("0.###", inv)).Append('\n');
            }
            return sb.ToString();
        }

        // An empty store is NULL, not an empty table, so the caller uses the
        // library instead of filling the grid with zeroes.
        private static List<Rate> Parse(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
            {
                return null;
            }

            // A row left out keeps its library numbers rather than dropping
            // out of the work — a job saved before a group existed must not
            // quietly lose that group.
            Dictionary<string, Rate> shipped = new Dictionary<string, Rate>(StringComparer.Ordinal);
            foreach (Rate r in Figure6d())
            {
                shipped[r.Key] = r;
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            List<Rate> read = new List<Rate>();
            // A trailing "\n" leaves an empty last piece; it fails the three-field test and is
            // skipped like any malformed row.
            foreach (string line in stored.Split('\n'))
            {
                string[] f = line.Trim().Split('\t');
                Rate basis;
                double from;
                double to;
                // A row is kept only if its key is one of the eleven and both numbers parse; an
                // unknown key or bad number drops just that row, which the fill-in below then
                // restores from the figure.
                if (f.Length >= 3 && shipped.TryGetValue(f[0].Trim(), out basis)
                    && double.TryParse(f[1].Trim(), NumberStyles.Float, inv, out from)
                    && double.TryParse(f[2].Trim(), NumberStyles.Float, inv, out to))
                {
                    // Copy the figure's row so the label, per-m² flag and note stay the figure's;
                    // only the two numbers come from storage.
                    Rate r = basis.Copy();
                    r.From = from;
                    r.To = to;
                    read.Add(r);
                }
            }
            foreach (Rate r in Figure6d())
            {
                bool present = false;
                foreach (Rate e in read)
                {
                    // Where a key was saved twice, both copies stay in the read list, but the
                    // ordering pass below keeps only the first.
                    if (e.Key == r.Key)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                {
                    read.Add(r.Copy());
                }
            }

            // The table's own order, whatever order a row was saved in.
            List<Rate> ordered = new List<Rate>();
            foreach (Rate shape in Figure6d())
            {
                foreach (Rate r in read)
                {
                    if (r.Key == shape.Key)
                    {
                        ordered.Add(r);
                        break;
                    }
                }
            }
            return ordered;
        }

        public static void SaveJobRates(IEnumerable<Rate> rates)
        {
            Db.SetSetting(KeyJobRates, Serialize(rates));
        }

        public static void DropJobRates()
        {
            // Back to the library.
            Db.SetSetting(KeyJobRates, "");
        }

        // Which Figure 6.d group a plant belongs to.
        // Checked in this order, first hit wins:
        //   1. A plant's own "water_group", when it is exactly a group's
        //      label (a plant that names a group is that group).
        //   2. The shelf: palm-like, palm, groundcover, ornamental grass,
        //      climber, succulent or cactus, lawn or turf.
        //   3. Trees and shrubs, where the plant's own mature height decides
        //      big from small against the project's metres. A tree or shrub
        //      with no measured height is counted in no group: guessing a
        //      height would guess a multiple of the water.
        public static string GroupOf(string shelf, Dictionary<string, string> props)
        {
            string declared;
            if (props != null && props.TryGetValue("water_group", out declared)
                && !string.IsNullOrWhiteSpace(declared))
            {
                foreach (Rate r in Figure6d())
                {
                    // Matched against the label, such as "Large trees", not the key: "large_trees"
                    // in water_group matches nothing and falls through to the shelf.
                    if (string.Equals(r.Label, declared.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return r.Key;
                    }
                }
            }

            string s = Plain(shelf);
            if (s.Length == 0)
            {
                return null;
            }

            // Palm-like must be tested before palm, since "palmlike" also starts with "palm".
            if (s.StartsWith("palmlike"))
            {
                return "palm_like";
            }
            if (s.StartsWith("palm"))
            {
                return "palms";
            }
            if (s.StartsWith("tree"))
            {
                double h;
                if (!Height(props, out h))
                {
                    return null;
                }
                // Example with the 8 m default: a tree of exactly 8 m is large, one of 7.9 m is
                // small.
                return h >= LargeTreeFrom() ? "large_trees" : "small_trees";
            }
            if (s.StartsWith("shrub"))
            {
                double h;
                if (!Height(props, out h))
                {
                    return null;
                }
                return h >= LargeShrubFrom() ? "large_shrubs" : "shrubs";
            }
            if (s.StartsWith("groundcover"))
            {
                return "groundcovers";
            }
            // Plain "grass" or "grasses" only; other words that merely begin with "grass" are not
            // taken as ornamental grass.
            if (s.StartsWith("ornamentalgrass") || s == "grass" || s == "grasses")
            {
                return "grass";
            }
            if (s.StartsWith("climber"))
            {
                return "climbers";
            }
            // Contains rather than StartsWith, so a shelf such as "Cacti and Succulents" still
            // lands here.
            if (s.Contains("succulent") || s.Contains("cact"))
            {
                return "succulents";
            }
            if (s.StartsWith("lawn") || s.StartsWith("turf"))
            {
                return "lawn";
            }
            return null;
        }

        public static string RateText(string shelf, Dictionary<string, string> props, string blockId)
        {
            // Anything that cannot be read about a plant is no note, not a
            // broken list.
            try
            {
                string key = GroupOf(shelf, props);
                if (string.IsNullOrEmpty(key))
                {
                    return "";
                }
                // A palm standing alone is shown at a flat 100 L/day, whatever the job's palm
                // rate.
                if (key == "palms" && !InBeds(blockId))
                {
                    return "100 L/day";
                }
                Rate r = RateFor(key, Rates());
                if (r == null)
                {
                    return "";
                }
                // Per-m² groups (groundcovers, lawn) read per square metre, e.g. "8 – 10
                // L/day/m²"; the rest per plant.
                return r.RangeText() + (r.PerM2 ? " L/day/m²" : " L/day");
            }
            catch
            {
                return "";
            }
        }

        // The group NAME for the column beside the L/day figure, from the same
        // GroupOf the total uses — so a plant never gets a group title and a
        // quantity that disagree about which group it is in. "" when no group
        // can be decided, the same condition as RateText.
        public static string GroupLabel(string shelf, Dictionary<string, string> props)
        {
            try
            {
                string key = GroupOf(shelf, props);
                if (string.IsNullOrEmpty(key))
                {
                    return "";
                }
                // The label comes from the figure, not the job's rates, so it is the same
                // whichever table is in use.
                foreach (Rate r in Figure6d())
                {
                    if (string.Equals(r.Key, key, StringComparison.Ordinal))
                    {
                        return r.Label ?? "";
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        private static bool Height(Dictionary<string, string> props, out double h)
        {
            h = 0;
            string text;
            if (props != null && props.TryGetValue("mature_height_m", out text))
            {
                if (double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                {
                    // Zero is the absence of a height, not a 0 m plant.
                    return h > 0;
                }
            }
            return false;
        }

        // The shelf reduced to what it is — lower case, letters only — so
        // "Trees", "Trees / Large" and the rest all read as one word.
        private static string Plain(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string t = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                // Drops spaces, digits, slashes and hyphens: "Palm-like" becomes "palmlike", which
                // GroupOf depends on.
                if (char.IsLetter(t[i]))
                {
                    sb.Append(t[i]);
                }
            }
            return sb.ToString();
        }

        public static Rate RateFor(string key, List<Rate> rates)
        {
            if (key == null)
            {
                return null;
            }
            // Throws when rates is null; callers pass Rates(), which is never null.
            foreach (Rate r in rates)
            {
                if (r.Key == key)
                {
                    return r;
                }
            }
            return null;
        }

        public static string CardLine(string shelf, Dictionary<string, string> props)
        {
            return CardLine(shelf, props, null);
        }

        // Beneath the Cost button: the rate, and the group it was read as. A
        // tree or shrub whose size cannot be read is said so. `blockId` is the
        // plant whose own palm stand this is, or null where there is no plant
        // to read one from.
        public static string CardLine(string shelf, Dictionary<string, string> props, string blockId)
        {
            string key = GroupOf(shelf, props);
            if (key == null)
            {
                string s = Plain(shelf);
                // GroupOf gives null for a tree or shrub only when its height is missing, so that
                // is the message here.
                if (s.StartsWith("tree") || s.StartsWith("shrub"))
                {
                    return "Water need — no mature height, so it cannot be placed";
                }
                return "Water need — no rate for " + (string.IsNullOrEmpty(shelf) ? "this shelf" : shelf.ToLowerInvariant());
            }
            Rate r = RateFor(key, Rates());
            if (r == null)
            {
                return "";
            }
            string said = r.Label.ToLowerInvariant();
            if (key == "large_trees" || key == "small_trees" || key == "large_shrubs" || key == "shrubs")
            {
                double h;
                if (Height(props, out h))
                {
                    // Drops a trailing "s" to name one plant: "Large trees" becomes "a large tree
                    // (9.5 m)".
                    string each = r.Label.EndsWith("s") ? r.Label.Substring(0, r.Label.Length - 1) : r.Label;
                    said = "a " + each.ToLowerInvariant() + " (" + h.ToString("0.#", CultureInfo.InvariantCulture) + " m)";
                }
            }
            // Tested after the trees-and-shrubs wording, but it returns before the group's rate is
            // printed, so a lone palm never shows its group's range.
            if (key == "palms" && !InBeds(blockId))
            {
                return "Water need 100 L/day — " + (StandOf(blockId) == StandAlone
                    ? "this palm stands alone" : "palms on this project stand alone");
            }
            return "Water need " + r.RangeText() + (r.PerM2 ? " L/day/m²" : " L/day") + " as " + said;
        }

        // The litres a day of the counted softscape, group by group. This is
        // the single count every tab reads; there is no second count.
        public static Result Compute(List<CountRow> rows)
        {
            Result result = new Result();
            if (rows == null || rows.Count == 0)
            {
                return result;
            }
            // The rates are read once, so every row in this count uses the same table.
            List<Rate> rates = Rates();

            // The shelf each plant is taken from, and the parent each shelf
            // sits under — only shelves under Softscape are counted.
            List<Category> all = Db.GetCategoriesFlat();
            Dictionary<string, string> shelfOfItem = new Dictionary<string, string>();
            Dictionary<string, string> parentOfShelf = new Dictionary<string, string>();
            string softscape = null;
            foreach (Category c in all)
            {
                // Holds every category's name, not just those of items; a shelf's name is looked
                // up by the item's CategoryId.
                shelfOfItem[c.Id] = c.Name;
                if (c.ParentId != null)
                {
                    parentOfShelf[c.Id] = c.ParentId;
                }
                else if (string.Equals(c.Name, "Softscape", StringComparison.OrdinalIgnoreCase))
                {
                    softscape = c.Id;
                }
            }
            if (softscape == null)
            {
                // With no Softscape category nothing can be counted, so the result stays empty.
                return result;
            }

            Dictionary<string, BlockDef> itemOfId = new Dictionary<string, BlockDef>();
            foreach (BlockDef i in Db.BlocksJobFirst())
            {
                // The first entry for an id wins, and job blocks come first, so a job's own block
                // overrides a library block with the same id.
                if (i != null && !string.IsNullOrEmpty(i.Id) && !itemOfId.ContainsKey(i.Id))
                {
                    itemOfId[i.Id] = i;
                }
            }

            double m2PerUnit = AreaToM2();
            result.AreaNote = AreaNote();

            Dictionary<string, Line> byGroup = new Dictionary<string, Line>();

            foreach (CountRow r in rows)
            {
                BlockDef item;
                string parent;
                if (string.IsNullOrEmpty(r.Id) || !itemOfId.TryGetValue(r.Id, out item))
                {
                    continue;
                }
                // Only items whose shelf sits directly under Softscape count; an item filed
                // straight under Softscape, or two levels down, is skipped.
                if (!parentOfShelf.TryGetValue(item.CategoryId, out parent) || parent != softscape)
                {
                    continue;
                }

                string shelf;
                shelfOfItem.TryGetValue(item.CategoryId, out shelf);

                Dictionary<string, string> itemProps = null;
                try
                {
                    // Unreadable properties leave props null; the plant then groups by its shelf
                    // alone, and a tree or shrub falls out as ungrouped.
                    itemProps = Db.ItemProps(item.Id);
                }
                catch
                {
                }

                string key = GroupOf(shelf, itemProps);
                if (key == null)
                {
                    // An area row counts as one ungrouped entry; a plant row counts its quantity,
                    // at least 1, so a zero quantity is still reported.
                    result.Ungrouped += r.IsArea ? 1 : System.Math.Max(1, r.Qty);
                    if (!result.UngroupedNames.Contains(item.Name))
                    {
                        result.UngroupedNames.Add(item.Name);
                    }
                    continue;
                }

                Rate rate = RateFor(key, rates);
                if (rate == null)
                {
                    continue;
                }

                Line line;
                if (!byGroup.TryGetValue(key, out line))
                {
                    line = new Line { Rate = rate };
                    byGroup[key] = line;
                }

                if (rate.PerM2)
                {
                    // Hatch area in drawing units squared, times the factor. Example: 2 500 000
                    // mm² × 0.000001 = 2.5 m²; at 8–10 L/day/m² that is 20–25 L/day.
                    double m2 = r.AreaM2 * m2PerUnit;
                    if (m2 <= 0)
                    {
                        continue;
                    }
                    line.M2 += m2;
                    line.From += m2 * rate.From;
                    line.To += m2 * rate.To;
                    result.M2 += m2;
                }
                else
                {
                    // Rows with no quantity add nothing; their group may still hold an empty Line,
                    // which is then listed with zero litres.
                    int qty = r.Qty;
                    if (qty <= 0)
                    {
                        continue;
                    }
                    // A palm that stands alone, outside any planted area, is
                    // watered at 100 L/day/plant instead of the group's rate.
                    double from = rate.From;
                    double to = rate.To;
                    if (key == "palms" && !InBeds(item.Id))
                    {
                        from = 100;
                        to = 100;
                    }
                    line.Plants += qty;
                    line.From += qty * from;
                    line.To += qty * to;
                    result.Plants += qty;
                }
            }

            // Lines follow the rate table's order, not the order the rows came in; totals are
            // summed from the listed lines only.
            foreach (Rate rate in rates)
            {
                Line line;
                if (byGroup.TryGetValue(rate.Key, out line))
                {
                    result.Lines.Add(line);
                    result.From += line.From;
                    result.To += line.To;
                }
            }

            return result;
        }

        public static string InfoLine(Result r)
        {
            if (r == null || (r.Lines.Count == 0 && r.Ungrouped == 0))
            {
                return "";
            }
            // Nothing worth saying — too little water and nothing left out.
            if (r.Ungrouped == 0 && r.To / 1000d < 0.05)
            {
                return "";
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("irrigation ≈ ");
            if (r.Lines.Count == 0)
            {
                sb.Append("—");
            }
            else
            {
                double low = r.From / 1000d;
                double high = r.To / 1000d;
                sb.Append(low.ToString("0.0", inv));
                // A single figure when low and high would print the same to one decimal; e.g. 1.20
                // and 1.24 show as "1.2".
                if (System.Math.Abs(low - high) > 0.05)
                {
                    sb.Append(" – ").Append(high.ToString("0.0", inv));
                }
                sb.Append(" m³/day");
            }
            if (JobHasOwnRates())
            {
                sb.Append("  ·  this project's rates");
            }
            if (r.Ungrouped > 0)
            {
                sb.Append(" · ").Append(r.Ungrouped).Append(" ungrouped");
            }
            return sb.ToString();
        }

        // A hatch is drawn in whatever the drawing's units are, so its square
        // unit is not always a square metre.
        private static double AreaToM2()
        {
            string unit = "m";
            try
            {
                unit = CountEngine.LinUnit() ?? "m";
            }
            catch
            {
            }
            // Factors are the unit length squared in m²: ft 0.3048² = 0.09290304, in 0.0254² =
            // 0.00064516. An unknown unit is treated as metres.
            switch ((unit ?? "m").Trim().ToLowerInvariant())
            {
                case "mm": return 0.000001;
                case "cm": return 0.0001;
                case "m": return 1.0;
                case "ft": return 0.09290304;
                case "in": return 0.00064516;
                default: return 1.0;
            }
        }

        private static string AreaNote()
        {
            string unit = "m";
            try
            {
                unit = CountEngine.LinUnit() ?? "m";
            }
            catch
            {
            }
            unit = (unit ?? "m").Trim().ToLowerInvariant();
            // Uses the same unit reading as AreaToM2, so the note matches the factor applied,
            // except an unknown unit is named here while its factor is 1.
            return unit == "m" ? "areas from the hatches, in m²" : "areas from the hatches, taken from " + unit + "² into m²";
        }

        // The figure's own footnotes, printed beneath the table.
        public static readonly string[] Footnotes = new string[]
        {
            "¹ Amount can vary in hot dry climate (Sharm El-Sheikh, Saudi Arabia) and in humid coastal areas (Alexandria, Marsa Matrouh).",
            "² In case of using small spreading succulents, the irrigation water amount can be used as in groundcover / m².",
        };

        public sealed class Rate
        {
            public string Key;
            public string Label;
            public double From;
            public double To;
            public bool PerM2;
            public string Note;

            public Rate(string key, string label, double from, double to, bool perM2, string note)
            {
                Key = key;
                Label = label;
                From = from;
                To = to;
                PerM2 = perM2;
                Note = note;
            }

            public Rate Copy()
            {
                return new Rate(Key, Label, From, To, PerM2, Note);
            }

            public string RangeText()
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Tolerance so a rate saved through text and read back, like 15 and 15.0, still
                // shows as one number.
                if (System.Math.Abs(From - To) < 0.0001)
                {
                    return From.ToString("0.#", inv);
                }
                return From.ToString("0.#", inv) + " – " + To.ToString("0.#", inv);
            }
        }

        public sealed class Line
        {
            public Rate Rate;
            public int Plants;
            public double M2;
            public double From;
            public double To;
        }

        public sealed class Result
        {
            public double From;
            public double To;
            public List<Line> Lines = new List<Line>();
            public int Plants;
            public int Ungrouped;
            public List<string> UngroupedNames = new List<string>();
            public double M2;
            public string AreaNote;
        }
    }
}
