using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The bed rule: mulch laid at a set depth over the soft ground taken in as beds, billed by volume.
    /// The mulch rows of the rule's item and variant are folded into one row. That row covers the beds' area and
    /// the area that lies outside the beds.
    /// </summary>
    public static class BedMulch
    {
        private const double M2PerSF = 0.09290304;

        /// <summary>
        /// From soft ground taken in as beds: the mulch over it, as one row of the rule's item and variant.
        /// isBed picks the ground that counts as a bed; the caller passes it.
        /// Rows of the same item and variant are replaced; the area of theirs that lies outside the beds is kept as
        /// by-hand area.
        /// </summary>
        public static List<CountRow> Apply(List<CountRow> rows, string itemId, string variantKey,
            double depthMm, Func<CountRow, bool> isBed, string itemName, string category)
        {
            List<CountRow> input = rows ?? new List<CountRow>();
            // Without an item, a positive depth or a bed test there is nothing to fold, and the
            // input comes back as it is.
            if (string.IsNullOrEmpty(itemId) || depthMm <= 0 || isBed == null) return input;
            double get = 0;
            foreach (CountRow r in input)
            {
                // Only registered rows with positive area that the caller's test calls a bed add
                // to the bed area; null rows are passed over.
                if (r == null || !r.Registered || r.AreaM2 <= 0 || !isBed(r)) continue;
                get += r.AreaM2;
            }
            // With no bed area the rows come back untouched, so any mulch already placed stays as
            // placed.
            if (get <= 0) return input;
            string vk = variantKey ?? "";
            List<CountRow> mine = input.Where(r => r != null && string.Equals(r.Id, itemId, StringComparison.Ordinal)
                && string.Equals(CountEngine.VariantKey(r.Variant), vk, StringComparison.Ordinal)).ToList();
            double saved = 0;
            // Each mulch row keeps only its area outside the beds: AreaInBedsM2 is clamped to
            // 0..AreaM2, so a row of 10 m² with 4 m² in beds keeps 6 m², and one with 12 m² "in
            // beds" keeps nothing.
            foreach (CountRow s in mine) saved += Math.Max(0, s.AreaM2 - Math.Min(s.AreaM2, Math.Max(0, s.AreaInBedsM2)));
            // The kept rows lose every row of this item and variant, so running the rule again
            // swaps the folded row rather than adding a second one.
            List<CountRow> set = input.Where(r => !mine.Contains(r)).ToList();
            CountRow first = mine.FirstOrDefault();
            // The new row takes name, category, units and tags from the first matched row, so an
            // existing item's wording survives; the passed name and category serve only where none
            // matched.
            set.Add(new CountRow
            {
                Id = itemId, Name = first != null ? first.Name : itemName, Category = first != null ? first.Category : category,
                Units = first != null ? first.Units : null, Description = first != null ? first.Description : null,
                Registered = true, IsArea = true,
                AreaM2 = get + saved, BedRuleHandM2 = saved,
                Variant = first != null && first.Variant != null ? new Dictionary<string, string>(first.Variant) : TagsOf(vk),
                BedRuleDepthMm = depthMm
            });
            return set;
        }

        /// <summary>A block's tags, as the counter keeps them, from the variant key the rule chose.</summary>
        public static Dictionary<string, string> TagsOf(string variantKey)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(variantKey)) return d;
            string dim, app, lay, fin, col;
            CountEngine.SplitVariantKey(variantKey, out dim, out app, out lay, out fin, out col);
            if (dim != null) d["dimensions"] = dim;
            if (app != null) d["application"] = app;
            if (lay != null) d["laying_pattern"] = lay;
            if (fin != null) d["finish"] = fin;
            if (!string.IsNullOrEmpty(col)) d["colours"] = col;
            return d;
        }

        /// <summary>Whether these tags are mulch, by their application tag.</summary>
        public static bool IsMulch(IDictionary<string, string> tags)
        {
            string v;
            return tags != null && tags.TryGetValue("application", out v) && WhatIsIt.Canon(v) == "Mulch";
        }

        /// <summary>Reads the project's bed rule and applies it to the rows, with the soft area rows as beds.
        /// The rows stay as they are where there is no rule, no item for it, or reading or applying it fails.</summary>
        public static List<CountRow> ApplyProject(List<CountRow> rows,
            List<LandscapeSuite.Data.BlockDef> blocks, List<LandscapeSuite.Data.Category> cats)
        {
            if (rows == null) return null;
            Data.Db.BedRule rule;
            // The rule is read only when the database is ready and a project is open; a failed
            // read leaves the rows as placed.
            try { rule = Data.Db.IsReady && !string.IsNullOrEmpty(Data.Db.CurrentProjectId()) ? Data.Db.GetBedRule() : null; }
            catch (Exception ex)
            {
                Fault.Note("BedMulch — the project's bed rule was not read; the mulch counts as placed", ex); rule = null;
            }
            if (rule == null) return rows;
            Dictionary<string, Data.BlockDef> byId = new Dictionary<string, Data.BlockDef>(StringComparer.Ordinal);
            Dictionary<string, Data.BlockDef> byName = new Dictionary<string, Data.BlockDef>(StringComparer.OrdinalIgnoreCase);
            foreach (Data.BlockDef b in blocks ?? new List<Data.BlockDef>())
            {
                if (b == null) continue;
                // The first block with a given id or name wins; later duplicates are ignored.
                if (!string.IsNullOrEmpty(b.Id) && !byId.ContainsKey(b.Id)) byId[b.Id] = b;
                if (!string.IsNullOrEmpty(b.Name) && !byName.ContainsKey(b.Name)) byName[b.Name] = b;
            }
            Data.BlockDef mulch;
            // With no block for the rule's item there is nothing to bill the mulch as, so the rows
            // stay as they are.
            if (!byId.TryGetValue(rule.ItemId, out mulch) || mulch == null) return rows;
            List<Data.Category> cl = cats ?? new List<Data.Category>();
            string category = ""; foreach (Data.Category c in cl) { if (c != null && c.Id == mulch.CategoryId) { category = c.Name ?? ""; break; } }
            Func<CountRow, bool> isBed = r =>
            {
                // Only area rows whose block's domain is soft count as beds.
                if (!r.IsArea) return false;
                Data.BlockDef def = CountEngine.DefForKeyHead(r.Key, byId, byName);
                return def != null && Domain.Of(def, cl) == "soft";
            };
            try { return Apply(rows, rule.ItemId, rule.VariantKey, rule.DepthMm, isBed, mulch.Name, category); }
            catch (Exception ex) { Fault.Note("BedMulch — the bed rule was not applied; the mulch counts as placed", ex); return rows; }
        }

        /// <summary>The volume of a billed area of that word, at a depth in millimetres: cubic yards for square feet,
        /// cubic metres otherwise.</summary>
        public static double VolumeOf(double billedArea, string areaWord, double depthMm)
        {
            if (billedArea <= 0 || depthMm <= 0) return 0;
            // Square feet become square metres first (1 SF = 0.09290304 m²), then times depth in
            // metres gives cubic metres; 100 SF at 75 mm is 9.290304 × 0.075 ≈ 0.697 m³.
            double m2 = (areaWord == "SF" ? billedArea * M2PerSF : billedArea) * depthMm / 1000.0;
            // Cubic metres to cubic yards: 0.697 m³ × 1.30795 ≈ 0.911 CY.
            return areaWord == "SF" ? m2 * BillUnits.CyPerM3 : m2;
        }

        /// <summary>The volume word that goes with an area word.</summary>
        public static string VolumeWordOf(string areaWord)
        {
            return areaWord == "SF" ? "CY" : "m³";
        }

        /// <summary>The volume of a row's mulch, in the bill's volume word. Nothing where the row has no depth.</summary>
        public static double Volume(CountRow r)
        {
            if (r == null || r.BedRuleDepthMm <= 0) return 0;
            return VolumeOf(BillUnits.Area(r.AreaM2), BillUnits.AreaWord(), r.BedRuleDepthMm);
        }

        /// <summary>The words for a row's mulch: its volume, the depth of the beds, and the area added by hand
        /// outside the beds.</summary>
        public static string QtyWords(CountRow r)
        {
            // Rows without a bed depth did not come from the rule and get no mulch words.
            if (r == null || r.BedRuleDepthMm <= 0) return "";
            double m = Volume(r);
            string word = BillUnits.AreaWord();
            string depth = Types.MadeUnits.Said(r.BedRuleDepthMm);
            string said = (m > 0 ? m.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + VolumeWordOf(word) + " · " : "")
                + "beds at " + depth;
            if (r.BedRuleHandM2 > 0)
                said += " · " + BillUnits.Area(r.BedRuleHandM2).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + word + " by hand outside the beds";
            return said;
        }

        /// <summary>What a row's mulch counts in a bill: the volume, in the bill's volume word, with the depth.</summary>
        public static PlantBeds.BoqLine BoqLine(CountRow r)
        {
            string depth = Types.MadeUnits.Said(r.BedRuleDepthMm);
            return new PlantBeds.BoqLine
            {
                Unit = VolumeWordOf(BillUnits.AreaWord()), Qty = Volume(r),
                Words = "from the beds at " + depth
            };
        }

        /// <summary>Whether a point lies in a bed drawn as loops, even-odd: inside an odd number of its loops.</summary>
        public static bool InsideBed(double x, double y, IList<double[]> loops)
        {
            if (loops == null) return false;
            int inside = 0;
            foreach (double[] l in loops)
            {
                if (InsideLoop(x, y, l)) inside++;
            }
            // Even-odd: a point inside an outer loop and one hole lies in two loops and so is
            // outside the bed.
            return inside % 2 == 1;
        }

        /// <summary>Whether a point lies in a loop given as x, y, x, y…, by ray crossing. A loop of less than a
        /// triangle holds nothing.</summary>
        public static bool InsideLoop(double x, double y, double[] l)
        {
            // Fewer than three points (six numbers) cannot enclose anything; an odd last number is
            // ignored by the halving.
            if (l == null || l.Length < 6) return false;
            int n = l.Length / 2;
            bool inside = false;
            // j trails i by one, starting at the last corner, so the closing edge back to the
            // first corner is tested too.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = l[2 * i], yi = l[2 * i + 1], xj = l[2 * j], yj = l[2 * j + 1];
                // The edge counts only when it straddles the point's y, so a horizontal edge is
                // never divided by zero; a crossing left of the edge toggles the state.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        /// <summary>The average of a loop's corners.</summary>
        public static double[] Middle(double[] l)
        {
            if (l == null || l.Length < 2) return null;
            int n = l.Length / 2; double x = 0, y = 0;
            for (int i = 0; i < n; i++) { x += l[2 * i]; y += l[2 * i + 1]; }
            return new[] { x / n, y / n };
        }

        /// <summary>Per spot key, the sum of the areas of the spots whose point lies in a bed; each spot counts once,
        /// in the first bed that holds it. Nothing where there are no beds.</summary>
        public static Dictionary<string, double> InBeds(IEnumerable<KeyValuePair<string, double[]>> spots, IList<IList<double[]>> beds)
        {
            Dictionary<string, double> got = new Dictionary<string, double>(StringComparer.Ordinal);
            if (spots == null || beds == null || beds.Count == 0) return got;
            foreach (var s in spots)
            {
                // A spot needs x, y and area; shorter arrays are skipped.
                if (s.Value == null || s.Value.Length < 3) continue;
                foreach (var g in beds)
                {
                    if (!InsideBed(s.Value[0], s.Value[1], g)) continue;
                    double has;
                    // A missing key leaves has at zero, so the first spot of a key starts its sum.
                    got.TryGetValue(s.Key, out has);
                    got[s.Key] = has + s.Value[2];
                    // Stopping at the first bed that holds the spot keeps overlapping beds from
                    // counting its area twice.
                    break;
                }
            }
            return got;
        }
    }
}
