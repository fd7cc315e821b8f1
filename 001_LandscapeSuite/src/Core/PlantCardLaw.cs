using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    ///The Plant Card's WORDS, at home — the one card, its views and four
    ///doors, the placed count word, the owned rows, the Sizes overlay's lines.
    ///The window draws what THIS holds and does not keep its own word.
    ///
    ///Holds only what is PURE: no CAD, no Excel, no window. The window READS
    ///what is here.
    /// </summary>
    public static class PlantCardLaw
    {
        // ── The four doors: each door is one way of opening the card. ──
        public enum Door { Library, Project, Planting, Placed }

        /// <summary>Triangular spacing for a density of plants per m², and
        /// the density for a spacing. Zero when the input is not positive.</summary>
        public static double SpacingOf(double perM2)
        {
            // The 0.866 is the area factor of a triangular grid: each plant holds about 0.866 ×
            // spacing². So 4 per m² gives √(1 / 3.464), about 0.537 m apart. Zero or negative
            // densities give 0, never a division by zero.
            return perM2 > 0 ? Math.Sqrt(1.0 / (0.866 * perM2)) : 0;
        }

        public static double PerM2Of(double spacingM)
        {
            // This is the inverse of SpacingOf, so the two round-trip. A spacing of 0.537 m gives
            // 1 / (0.866 × 0.2887), about 4 per m².
            return spacingM > 0 ? 1.0 / (0.866 * spacingM * spacingM) : 0;
        }

        /// <summary>What a picking wears: the bar's title, the mark before
        /// each word and what each word means.</summary>
        public static string PickBar(string key)
        {
            if (key == "wind") return "How Much Wind It Takes";
            if (key == "water_category") return "How Much Water It Needs";
            if (key == "sun") return "How Much Sun It Takes";
            return "Pick";
        }

        public static string PickMark(string key, string word)
        {
            // § the wind rope's resistances, said by their marks.
            if (key != "wind") return "";
            if (word == "Non-resistant") return "≈  ";
            if (word == "Semi-resistant") return "≈≈  ";
            if (word == "High-resistant") return "≈≈≈  ";
            return "";
        }

        public static string PickMeans(string key, string word)
        {
            // Key and word are matched as one string, so both must match exactly, case included.
            // Any unknown pair means nothing.
            switch (key + "|" + word)
            {
                case "wind|Non-resistant": return "needs shelter from wind";
                case "wind|Semi-resistant": return "takes some wind";
                case "wind|High-resistant": return "takes open, windy ground";
                case "water_category|Minimum": return "rain, once it is settled";
                case "water_category|Low": return "a little, now and then";
                case "water_category|Moderate": return "regular watering";
                case "water_category|High": return "plenty, kept moist";
                case "water_category|Submerged": return "stands in water";
                case "sun|Full Sun": return "sun all day";
                case "sun|Partial Sun": return "sun half the day";
                case "sun|Partial Shade": return "shade half the day";
                case "sun|Full Shade": return "little or no sun";
            }
            return "";
        }

        // ── § WHAT YOU PLANT and FULL GROWN: the size keys ─────────────────
        public static readonly string[] WhatYouPlant = { "install_height_m", "install_spread_m", "pot_size_cm" };
        public static readonly string[] FullGrown = { "mature_height_m", "mature_spread_m" };
        public static readonly string[] HowItDrawsRows = { "Symbol", "Placed At", "Draws As", "Spacing", "Tag" };
        public static readonly string[] PlacedAtWords = { "Installed", "Mature", "Typed" };
        public static readonly string[] DrawsAsWords = { "Plants", "Area" };

        /// <summary>The size keys in the card's order: what you plant, then full grown.</summary>
        public static string[] SizeOrder()
        {
            return WhatYouPlant.Concat(FullGrown).ToArray();
        }

        public static string SizeLabel(string key)
        {
            if (key == "install_height_m") return "Installation Height";
            if (key == "install_spread_m") return "Installation Spread";
            if (key == "pot_size_cm") return "Pot Size";
            if (key == "mature_height_m") return "Mature Height";
            if (key == "mature_spread_m") return "Mature Spread";
            // An unknown key is shown as the key itself, so a new size key still gets a label.
            return key ?? "";
        }

        /// <summary>§ ONE READING of the sizes a planting carries: each size as
        /// its line on the Sizes overlay — its code · its own name ·
        /// height × spread · pot. Sizes are read in their sort order, ties in
        /// the order given. A blank stays blank here.</summary>
        public static List<string> SizeLines(IList<BlockSize> sizes,
            Func<string, string> code, Func<string, string, string> show)
        {
            var rows = new List<string>();
            // When Shows rejects the sizes, the overlay gets no lines at all, not blank ones.
            if (!LandscapeSuite.Core.Types.PlantSizes.Shows(sizes)) return rows;
            int n = 0;
            // The index is captured before nulls are dropped, so sizes with equal Sort keep the
            // order they were given in. Null entries are skipped and take no number.
            var ordered = (from z in sizes.Select((s, i) => new { s, i }) where z.s != null
                           orderby z.s.Sort, z.i
                           select z.s).ToList();
            foreach (var s in ordered)
            {
                n++;
                var name = (FurnitureSizes.LabelOf(s) ?? "").Trim();
                // An unnamed size is named by its place in the sorted list, not in the list as
                // given. The third non-null size after sorting becomes "Size 3".
                if (name.Length == 0) name = "Size " + n;
                var row = new List<string>();
                // The code is looked up by the size's name, after the fallback name is set. A
                // blank or null code adds no part to the line.
                var c = code == null ? "" : (code(name) ?? "").Trim();
                if (c.Length > 0) row.Add(c);
                row.Add(name);
                // When show is given it formats each raw value, and a null result is treated as
                // blank. Without it the raw value is used as it is.
                Func<string, string> g = (k) => show != null ? show(k, LandscapeSuite.Core.Types.PlantSizes.Get(s, k)) ?? "" : LandscapeSuite.Core.Types.PlantSizes.Get(s, k) ?? "";
                var h = g("install_height_m"); var sp = g("install_spread_m");
                // A dash stands in for whichever of height or spread is blank, e.g. "1.2 × —". The
                // whole part is left out only when both are blank.
                if (h.Length > 0 || sp.Length > 0) row.Add((h.Length > 0 ? h : "—") + " × " + (sp.Length > 0 ? sp : "—"));
                var p = g("pot_size_cm");
                if (p.Length > 0) row.Add("Pot " + p);
                rows.Add(string.Join(" · ", row));
            }
            return rows;
        }

        /// <summary>§ THE GAP, SAID: one line lists what is unset, by their
        /// own words. Empty when everything is set.</summary>
        public static string NotSetLine(IEnumerable<KeyValuePair<string, string>> facts)
        {
            if (facts == null) return "";
            // Facts with a blank key are skipped even when their value is blank. A key repeated
            // with blank values is listed once per entry.
            var missing = facts.Where(kv => string.IsNullOrWhiteSpace(kv.Value) && !string.IsNullOrWhiteSpace(kv.Key))
                .Select(kv => kv.Key.Trim()).ToList();
            // Example: blank "Sun" and "Wind" give "Not set: Sun · Wind".
            return missing.Count == 0 ? "" : "Not set: " + string.Join(" · ", missing);
        }

        // ── § THE UPDATE DOOR'S SHOWING ───────────────────────────────────
        public static bool ShowsUpdateDoor(int differs)
        {
            // The update door shows only for a positive number of differences. Zero or negative
            // hides it.
            return differs > 0;
        }

        /// <summary>The text on one line, spaces collapsed, cut at a word
        /// near max and closed with an ellipsis.</summary>
        public static string FirstLine(string text, int max)
        {
            var line = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            while (line.Contains("  ")) line = line.Replace("  ", " ");
            // A max of 1 or less, zero or negative returns the whole line uncut.
            if (line.Length <= max || max <= 1) return line;
            // The search runs backward from index max, so a space sitting exactly at max is kept
            // as the cut. The result is at most max characters plus the ellipsis.
            var cut = line.LastIndexOf(' ', Math.Min(max, line.Length - 1));
            // This catches both no space at all (−1) and a space earlier than half of max. The
            // text is then cut hard at max, so one long word does not shrink the line to almost
            // nothing.
            if (cut < max / 2) cut = max;
            // Trailing punctuation and spaces are dropped so the ellipsis does not follow "," or
            // ";".
            return line.Substring(0, cut).TrimEnd(',', ';', '.', ' ') + "…";
        }

        public const string PhotoLine = "the first photo is the card · the photos row below opens all four";

        public static string FormWord(string form)
        {
            return (form ?? "").Trim();
        }

        /// <summary>§ THE CARD'S KEY: the Library's card carries no code; the
        /// project's own copy wears its code.</summary>
        public static string HeadCode(bool libraryCard, string projectCode)
        {
            // A blank or null project code on a project card also gives no code.
            return libraryCard ? "" : (projectCode ?? "").Trim();
        }

        public const string FullGrownSub = "Full Grown";

        public const string FullGrownCap = "FULL GROWN";

        public static string WindowTitle(Door d)
        {
            return ShowsHowItDraws(d) ? "Planting Card" : "Plant Card";
        }

        public static string StripLabel(Door d)
        {
            return ShowsHowItDraws(d) ? "Its Plantings" : "On Its Shelf";
        }

        public static bool ShowsHowItDraws(Door d)
        {
            // This one test sets the title, strip label, views, opening view and whether the How
            // It Draws rows show. Planting and Placed always agree on all of them.
            return d == Door.Planting || d == Door.Placed;
        }

        public static bool ShowsWhatItDrawsAs(Door d)
        {
            return d == Door.Project;
        }

        public static string[] Views(Door d)
        {
            // Opening on "Plan" relies on the Plan view being in this list. Only the Planting and
            // Placed doors have both.
            return ShowsHowItDraws(d) ? new[] { "Photo", "Plan", "Sizes" } : new[] { "Photo", "Sizes" };
        }

        public static string OpensOn(Door d)
        {
            return ShowsHowItDraws(d) ? "Plan" : "Photo";
        }

        public static string PlanTitle(string look, string spread)
        {
            look = string.IsNullOrEmpty(look) ? "Not chosen yet" : look;
            // An empty spread leaves the title as the look alone, with no "placed at" part.
            return string.IsNullOrEmpty(spread) ? look : look + " · placed at mature spread Ø" + spread;
        }

        public static string PlanLine(string apart)
        {
            return "Plan: five placed in a bed" + (string.IsNullOrEmpty(apart) ? "" : ", " + apart + " apart");
        }

        public static string PlantingLine(string code, string look)
        {
            var c = (code ?? "").Trim();
            var l = (look ?? "").Trim();
            if (l.Length == 0) l = "not chosen yet";
            // Without a code the line is only the look, with no leading separator.
            return c.Length == 0 ? l : c + " · " + l;
        }

        public static string PlantingSub(bool hatch, string spreadShown, int placed)
        {
            var how = hatch ? "area hatch" : "plan symbol";
            var spread = (spreadShown ?? "").Trim();
            if (spread.Length > 0) how += " at mature spread Ø" + spread;
            // The count is written as it is given, so 0 reads "0 placed".
            return how + " · " + placed + " placed";
        }

        public static string[] LedgerRows(Door d)
        {
            // The Placed door repeats the Planting door's rows with its three set-out rows first.
            // Both rows start with the same five entries as HowItDrawsRows.
            if (d == Door.Placed) return new[] { "Set-Out No.", "Usage", "Comments", "Symbol", "Placed At", "Draws As", "Spacing", "Tag", "Installed", FullGrownSub };
            if (d == Door.Planting) return new[] { "Symbol", "Placed At", "Draws As", "Spacing", "Tag", "Installed", FullGrownSub };
            return new[]
            {
                "Installation Height", "Installation Spread", "Pot Size",
                "Mature Height", "Mature Spread", "Growth Rate", "Plants per m²",
                "Age at Maturity", "Life Span", "Water", "Wind", "Sun"
            };
        }

        // ── § HONEST COUNTS ───────────────────────────────────────────────
        // Placed-on-project is driven by drawing content, never by the venue.

        /// <summary>The Plant Card's "N placed on the project": how many in
        /// the open drawing, in the whole project, and in how many drawings.</summary>
        public class Placed
        {
            public int InThisDrawing;
            public int InTheProject;
            public int Drawings;
        }

        public static Placed Count(IEnumerable<JobCount.PlacedFile> where)
        {
            var p = new Placed();
            if (where == null) return p;
            foreach (var f in where)
            {
                if (f == null) continue;
                // Math.Round rounds halves to even by default, so a quantity of 2.5 counts as 2
                // and 3.5 as 4.
                var n = (int)Math.Round(f.Qty);
                // The open drawing's count also goes into the project total. InThisDrawing is
                // never more than the sum over open files.
                if (f.IsOpen) p.InThisDrawing += n;
                p.InTheProject += n;
                // A file counts as a drawing only when its rounded quantity is above zero. A file
                // with 0.4 adds nothing to either count.
                if (n > 0) p.Drawings++;
            }
            return p;
        }

        public static string DrawingsWord(Placed p)
        {
            // The word depends on the project total, not on the drawing count. A non-positive
            // total always reads "Not Placed Yet".
            if (p == null || p.InTheProject <= 0) return "Not Placed Yet";
            return p.Drawings + (p.Drawings == 1 ? " Drawing" : " Drawings");
        }

        /// <summary>The shelf a file sits on: the folder that holds it, when
        /// the path is at least three parts deep.</summary>
        public static string ShelfFromPath(string relPath)
        {
            if (string.IsNullOrWhiteSpace(relPath)) return "";
            var parts = relPath.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // With "Plants/Trees/oak.dwg" the shelf is "Trees". A path of one or two parts, like
            // "Trees/oak.dwg", has no shelf. Backslashes and repeated slashes are normalised
            // first.
            return parts.Length >= 3 ? parts[parts.Length - 2] : "";
        }

        /// <summary>§ THE HEAD BAND'S NAMES: botanical → common → arabic, in
        /// that order, each one that is set.</summary>
        public static List<string> HeadNames(string botanical, string common, string arabic)
        {
            var heads = new List<string>();
            foreach (var t in new[] { botanical, common, arabic })
            {
                var s = (t ?? "").Trim();
                if (s.Length > 0) heads.Add(s);
            }
            return heads;
        }

        /// <summary>§ THE GLYPH'S WORD, BESIDE ITS SHAPE: when the symbol
        /// comes from another shelf than the plant's, the line says so.</summary>
        public static string SymbolShelfLine(string symbolShelf, string plantShelf, out bool otherShelf)
        {
            otherShelf = false;
            var sym = (symbolShelf ?? "").Trim();
            // With no symbol shelf there is nothing to say, and otherShelf stays false.
            if (sym.Length == 0) return "";
            var pl = (plantShelf ?? "").Trim();
            // Shelf names are compared ignoring case, so "Trees" and "trees" are one shelf. A
            // blank plant shelf is never called another shelf and falls through to the "from the …
            // shelf" wording.
            otherShelf = pl.Length > 0 && !string.Equals(sym, pl, StringComparison.OrdinalIgnoreCase);
            return otherShelf ? An(sym) + " " + sym + " symbol on " + An(pl) + " " + pl + " plant"
                : "from the " + sym + " shelf";
        }

        private static string An(string w)
        {
            // The article is chosen only by the first letter being a vowel.
            return w.Length > 0 && "AEIOUaeiou".IndexOf(w[0]) >= 0 ? "an" : "a";
        }

        public static string PhotosRow(int n, bool planting)
        {
            var tail = n == 0 ? "no photos yet" : n == 1 ? "1 photo" : n + " photos";
            tail += planting ? " · the Plant Card's"
                : n == 0 ? " · Paste or Browse in the door"
                : " · the first is the card";
            return tail;
        }

        public static string WhatYouPlantSub(Door d)
        {
            return d == Door.Library ? "What You Plant · a project's own" : "What You Plant · this project's own";
        }

        public static string WhatYouPlantCap(Door d)
        {
            return d == Door.Library ? "WHAT YOU PLANT · a project’s own" : "WHAT YOU PLANT";
        }

        public static string PlantingRow(string look, string spread)
        {
            look = (look ?? "").Trim(); if (look.Length == 0) look = "not chosen yet";
            spread = (spread ?? "").Trim();
            return spread.Length <= 0 ? look : look + " · at mature spread Ø " + spread;
        }

        public static string TagRow(string code)
        {
            var p = (code ?? "").Trim();
            return (p.Length > 0 ? p : "its code") + " · code only · its look in the door";
        }

        public static string WhereSub(int placed, string drawings)
        {
            // Any count of 0 or less reads as not placed. The drawings word is used only when the
            // count is positive.
            return placed <= 0 ? "0 · not placed yet" : placed + " · " + drawings;
        }

        public static string ChangesLine(IList<string> labels)
        {
            if (labels == null || labels.Count == 0) return "";
            // Singular "change" only for exactly one label.
            return labels.Count + (labels.Count == 1 ? " change: " : " changes: ")
                + string.Join(", ", labels);
        }

        public static string[] HeadVerbs(Door d)
        {
            if (d == Door.Library) return new[] { "Search ↗", "New Like This…", "Delete" };
            if (d == Door.Project) return new[] { "Search ↗", "More ▾" };
            // The Planting and Placed doors both get the single verb that opens the Plant Card.
            return new[] { OpenThePlantCard };
        }

        public static string[] Groups(Door d)
        {
            if (d == Door.Library) return new[] { "Sizes", "Water · Wind · Sun", MoreAboutIt, "Custom Properties" };
            if (d == Door.Project) return new[] { "Sizes", "Water · Wind · Sun", WhatItDrawsAs, "Placed", MoreAboutIt, "Custom Properties" };
            return new[] { HowItDraws, "Its Sizes", "Where It Is Drawn" };
        }

        /// <summary>The door's bottom line.</summary>
        public static string Foot(Door d, string code, int placed, int amber)
        {
            if (d == Door.Library) return "The library’s own record. A project that takes it gets its own copy.";
            if (d == Door.Project)
                return "This project’s own copy · " + placed + " placed on the project"
                    + (amber > 0 ? " · " + amber + (amber == 1 ? " value" : " values") + " this project’s (amber)" : "");
            var c = (code ?? "").Trim();
            return (c.Length > 0 ? c + " · " : "") + placed + " placed on the project · ▶ Place draws the next one";
        }

        public const string YoursToFill = "Yours to Fill";
        public const string SameAsLibrary = "✓ Same as the Library";
        public const string LibraryChanged = "The Library Changed · Update…";
        public const string MoreAboutIt = "More About It";
        public const string WhatItDrawsAs = "What It Draws As";
        public const string HowItDraws = "How It Draws";
        public const string PlantingCardDoor = "Planting Card ▸";
        public const string OpenThePlantCard = "Open the Plant Card";

        public const string ProjectTypesIt = "a project types it";
        public static bool TypesWhatYouPlant(Door d)
        {
            return d == Door.Project;
        }

        public const string AnotherLook = "＋ Another Look";

        public static string Gloss(string row, string a, string b, string c)
        {
            switch (row)
            {
                case "mature_height_m": return "— " + a + " high when full grown: the figure stands it beside a person " + b + ".";
                case "mature_spread_m": return "— " + a + " wide when full grown: the crown drawn beside a person " + b + ".";
                case "planting": return "— Its one planting. The symbol, its size and Change… live on the Planting Card (③), where it is placed from.";
                case "symbol": return "— " + a + ", from the " + b + " shelf of symbols: every placed " + c + " draws with it.";
                default: return "";
            }
        }

        public static string PhotoTitle(string name)
        {
            return (name ?? "").Trim() + " · its photo";
        }

        public static string SizesTitle(string name, string high, string wide, string unitWord)
        {
            // The overlay's line also names how tall and wide it is, when
            // those are known, with the unit word on the numbers.
            var unit = string.IsNullOrEmpty(unitWord) ? "" : " " + unitWord;
            var lead = new List<string> { (name ?? "").Trim() };
            if (!string.IsNullOrEmpty(high)) lead.Add(high + unit + " high");
            if (!string.IsNullOrEmpty(wide)) lead.Add(wide + unit + " wide");
            return string.Join(" · ", lead);
        }

        public static string SizesLine(string personShown, string unitWord)
        {
            return "Full grown, beside a person " + personShown + " · sizes in " + unitWord;
        }
    }
}
