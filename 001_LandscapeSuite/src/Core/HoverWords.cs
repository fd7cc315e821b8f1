using System;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core
{
    /// <summary>The small wordings the hover surface composes: the id chip ("Code · Name"), the
    /// quantity chips, the tag lines.</summary>
    public static class HoverWords
    {
        /// <summary>The words of the action that opens an item in Health.</summary>
        public const string HealthLookWords = "Look at It in Health";

        /// <summary>"n to look at · right-click ▸ Look at It in Health", null when there is nothing.</summary>
        public static string HealthChip(int n) => n <= 0 ? null : n + " to look at · right-click ▸ Look at It in Health";

        /// <summary>"Look at It in Health (n)", never a negative count.</summary>
        public static string HealthLookMenu(int n) => "Look at It in Health (" + (n < 0 ? 0 : n) + ")";

        public static string Label(string code, string name)
        {
            string c = (code ?? "").Trim(), n = (name ?? "").Trim();
            // Either part alone prints without the " · " joiner; both empty give "".
            return c.Length == 0 ? n : n.Length == 0 ? c : c + " · " + n;
        }

        /// <summary>A number with its unit: a count ("no." or no unit) rounds plain, small values keep two decimals.</summary>
        public static string Qty(double v, string unit)
        {
            // Only "no." or no unit counts as a count; it prints with no unit word, e.g. 12.6
            // gives "13".
            string u = (unit ?? "").Trim();
            if (u.Length == 0 || u == "no.")
                return Math.Round(v).ToString("#,0", CultureInfo.InvariantCulture);
            // Under 10 up to two decimals, e.g. 2.345 m gives "2.35 m"; from 10 up one decimal
            // with grouping, e.g. 1234.56 gives "1,234.6 m".
            string f = Math.Abs(v) < 10 ? "0.##" : "#,0.#";
            return v.ToString(f, CultureInfo.InvariantCulture) + " " + u;
        }

        /// <summary>"n in this drawing · n in the project", each part only when known.</summary>
        public static string Counts(double here, double job, string unit, bool jobKnown)
        {
            var parts = new System.Collections.Generic.List<string>();
            // A negative count means unknown and is left out; if both are left out the result is
            // "".
            if (here >= 0) parts.Add(Qty(here, unit) + " in this drawing");
            if (jobKnown && job >= 0) parts.Add(Qty(job, unit) + " in the project");
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>The card's "Like This" row.</summary>
        public static string LikeThis(int n, bool capped, bool lit)
            => n <= 0
                ? "no other like this in view"
                : (capped ? "≈ " : "") + n.ToString(CultureInfo.InvariantCulture) + " like this in view" + (lit ? ", lit" : "");

        /// <summary>"its run of n", with ", in blue" when it is lit.</summary>
        public static string BedLit(string noun, int count, bool lit)
        {
            // A null or empty noun falls back to "run".
            string n = string.IsNullOrEmpty(noun) ? "run" : noun;
            return "its " + n + " of " + count.ToString(CultureInfo.InvariantCulture) + (lit ? ", in blue" : "");
        }

        /// <summary>"the other n of this run", or that nothing else is in it.</summary>
        public static string OthersOf(int n, string noun, bool lit)
        {
            string w = string.IsNullOrEmpty(noun) ? "run" : noun;
            if (n <= 0) return "nothing else in this " + w;
            return "the other " + n.ToString(CultureInfo.InvariantCulture) + " of this " + w + (lit ? " lit" : "");
        }

        static bool Num(string s, out double v) => double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        /// <summary>A tag's label: an area tag says its area with its unit, a count tag says "×n".</summary>
        public static string TagLabel(string code, string name, string qty, bool area, string areaUnit)
        {
            // The code wins over the name; with neither the label is the bare "Tag ".
            string who = "Tag " + ((code ?? "").Trim() is string c && c.Length > 0 ? c : (name ?? "").Trim());
            double v;
            if (Num(qty, out v))
            {
                // The area prints as typed, not reformatted; a zero or negative area falls back to
                // the bare label.
                if (area && v > 0) return who + " · " + qty.Trim() + " " + (string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit);
                // A count of one or less prints no "×"; 2.6 rounds to "×3".
                if (!area && v > 1) return who + " ×" + Math.Round(v).ToString(CultureInfo.InvariantCulture);
            }
            return who;
        }

        /// <summary>What a tag does: tags an area, counts several, or tags one.</summary>
        public static string TagCounts(string name, string qty, bool area)
        {
            string n = (name ?? "").Trim();
            if (area) return "tags the area of " + (n.Length > 0 ? n : "its item");
            double v;
            // A quantity that does not parse, or is 1 or less, reads as a single item.
            if (Num(qty, out v) && v > 1)
                return "counts the " + Math.Round(v).ToString(CultureInfo.InvariantCulture) + " " + (n.Length > 0 ? n : "it names");
            return "tags one " + (n.Length > 0 ? n : "placed item");
        }

        /// <summary>What a tag still names in the drawing.</summary>
        public static string TagLit(int n, bool area, bool lit)
        {
            if (n <= 0) return "what it names is no longer in the drawing";
            if (area)
                return (n == 1 ? "its area" : "its " + n.ToString(CultureInfo.InvariantCulture) + " areas") + (lit ? " lit" : "");
            return (n == 1 ? "the one it tags" : "the " + n.ToString(CultureInfo.InvariantCulture) + " it counts") + (lit ? ", lit" : "");
        }

        /// <summary>Which unit the drawing's own tags wear: the project's unit once set, else the drawing's
        /// insertion units, else mm.</summary>
        public static string DrawingUnit(string insunits, string projectUnit)
        {
            string p = (projectUnit ?? "").Trim().ToLowerInvariant();
            // A project unit wins only when it is one of PlantUnits.All; anything else falls
            // through to the drawing's units.
            if (Array.IndexOf(PlantUnits.All, p) >= 0) return p;
            string i = (insunits ?? "").Trim().ToLowerInvariant();
            // Neither value known gives "mm".
            return Array.IndexOf(PlantUnits.All, i) >= 0 ? i : "mm";
        }

        /// <summary>The area chip's unit word ("mm²"/"m²").</summary>
        public static string AreaWord(string unit) => (string.IsNullOrEmpty(unit) ? "mm" : unit) + "²";

        /// <summary>A length in mm said in the given unit.</summary>
        public static string LenMm(double mm, string unit) => MadeUnits.SaidIn(mm, unit);

        /// <summary>Text cut to max characters at a word break when it can, ending in "…".</summary>
        public static string Trim(string text, int max)
        {
            string t = (text ?? "").Trim();
            // A max under 2 returns the whole text uncut.
            if (max < 2 || t.Length <= max) return t;
            // One character is kept back for the "…", so the result is at most max long.
            string cut = t.Substring(0, max - 1);
            int sp = cut.LastIndexOf(' ');
            // A word break is used only past the midpoint; e.g. max 10 on "ab cdefghijkl" cuts
            // hard to "ab cdefgh…".
            if (sp > max / 2) cut = cut.Substring(0, sp);
            return cut.TrimEnd(' ', '·', ',', ';') + "…";
        }

    }

    /// <summary>The hover card's geometry: one number set for every surface, no bottom cut-off.</summary>
    public static class HoverFit
    {
        public const double Width = 280;                 // fixed card width
        public const double MaxHeight = 260;             // the card's room — the same for every map
        public const double HardMax = 440;               // no card grows past this

        public const double TextWidth = Width - 18;      // the text's hard width
        public const double BandTextWidth = 245;         // the band's reading block beside the figure and padding

        // Card geometry — the band's action row and chips stand on it too.
        public const double Chrome = 9 + 9;              // top + bottom padding
        public const double FactRow = 13 + 2;            // a fact's line + row gap
        public const double Band = 26 + 12;              // band height + its bottom gap
        public const double CountsLine = 16;             // the "n in this drawing · n in the project" line
        public const double NoteLine = 13 + 2;           // one line of the item's own note
        public const double Gap = 6;                     // between footer sections

        /// <summary>How many lines a text wraps to at a font size in a width.</summary>
        public static int LinesOf(string text, double size, double width)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Width over 0.56 of the font size estimates characters per line, never under 8: 262
            // wide at 11 gives 42 per line.
            double perLine = Math.Max(8, Math.Floor(width / (size * 0.56)));
            // Any non-empty text takes at least one line; 100 characters at 42 per line take 3.
            return Math.Max(1, (int)Math.Ceiling(text.Length / perLine));
        }

        /// <summary>The corner mark's size and its inset from the card's bottom-right.</summary>
        public const double CornerSymbol = 30;
        public const double CornerInset = 4;
        /// <summary>The card's corner's clear space: every widget's content stops at this box's left edge.</summary>
        public const double CornerSquare = 36;
        public static double[] CornerBox(double w, double h)
            => new[] { w - CornerInset - CornerSquare, h - CornerInset - CornerSquare };

        /// <summary>How many of the fact rows the card has room to paint within <see cref="MaxHeight"/>.</summary>
        public static int Rows(double headH, bool band, bool counts,
                               int extraLines, int factRows)
        {
            // Must match Height term for term, or the rows counted here will not fit the height
            // drawn.
            double body = Chrome + Math.Max(0, headH) + (band ? HoverFit.Band + HoverFit.Gap : 0) + (counts ? HoverFit.CountsLine + HoverFit.Gap : 0)
                        + Math.Max(0, extraLines) * HoverFit.NoteLine;
            // The 6 is the gap above the fact rows, also added in Height.
            if (factRows > 0) body += 6;
            // The small epsilon keeps an exact fit from rounding down one row.
            int fit = (int)Math.Floor((HoverFit.MaxHeight - body) / HoverFit.FactRow + 1e-9);
            // Never more rows than there are, never negative.
            return Math.Max(0, Math.Min(factRows, fit));
        }

        /// <summary>A surface's card height for the rows it shows: chrome, the head's real height, band,
        /// counts, note lines and fact rows.</summary>
        public static double Height(double headH, bool band, bool counts,
                                    int extraLines, int rowsShown)
        {
            double h = Chrome + Math.Max(0, headH) + (band ? HoverFit.Band + HoverFit.Gap : 0) + (counts ? HoverFit.CountsLine + HoverFit.Gap : 0)
                     + Math.Max(0, extraLines) * HoverFit.NoteLine;
            if (rowsShown > 0) h += 6 + rowsShown * HoverFit.FactRow;
            return h;
        }
    }

    /// <summary>The fact lists per item kind: pure ordering and wording. Each map reads
    /// its native item facts and hands them here.</summary>
    public static class HoverFacts
    {
        public const int SizeRowMax = 34;                // the card's one-line character width for the size row

        static string Get(System.Collections.Generic.IDictionary<string, string> p, string key)
        {
            string v;
            return p != null && key != null && p.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        }

        /// <summary>One size, converted and with its unit word; a non-numeric value wears no word.</summary>
        static string Size(System.Collections.Generic.IDictionary<string, string> p, string key, string unit)
        {
            string v = Get(p, key);
            if (v == null) return null;
            string u = PlantUnits.Of(unit);
            string shown = PlantUnits.Show(v, key, u);
            double d;
            // PlantUnits.Show runs first so symbols still get their shown form, just without a
            // unit word.
            if (!double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return shown;   // a symbol value wears no word
            return PlantUnits.WithWord(shown, u);
        }

        /// <summary>"Now … · Mature …" when both are set, else whichever is.</summary>
        static string NowMature(string now, string mature)
        {
            if (now != null && mature != null) return "Now " + now + " · Mature " + mature;
            if (mature != null) return "Mature " + mature;
            if (now != null) return "Now " + now;
            return null;
        }

        static string Bare(System.Collections.Generic.IDictionary<string, string> p, string key, string unit)
        {
            string v = Get(p, key);
            if (v == null) return null;
            double d;
            string shown = PlantUnits.Show(v, key, unit);
            // A non-numeric value gives null so the single size row needs all four sizes numeric.
            return double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? shown : null;
        }

        /// <summary>The stored bloom months as the 12 month flags the strip draws, null if none parse.</summary>
        public static bool[] FlowerMonths(string csv)
        {
            var months = LandscapeSuite.Core.PlantFields.Months(csv);
            if (months.Count == 0) return null;
            var f = new bool[12];
            // Assumes PlantFields.Months gives months 1 to 12; anything else would index outside
            // the array.
            foreach (int m in months) f[m - 1] = true;
            return f;
        }

        public static System.Collections.Generic.List<HoverFact> Plant(
            System.Collections.Generic.IDictionary<string, string> props, string unit, string tag)
        {
            var facts = new System.Collections.Generic.List<HoverFact>();
            unit = PlantUnits.SizeUnitFor(unit);
            // Imperial units carry no trailing unit word.
            string u = PlantUnits.Of(unit), suf = MadeUnits.IsImperial(u) ? "" : " " + u;   // the unit word, appended after each size pair
            // One row when all four sizes are set and it fits: "Now 3 × 1.2 m · Mature 5.2 × 5 m".
            // Otherwise height and spread as two rows, each converted with its unit.
            string h = Bare(props, "install_height_m", u), s = Bare(props, "install_spread_m", u),
                   mh = Bare(props, "mature_height_m", u), ms = Bare(props, "mature_spread_m", u);
            bool sized = false;
            if (h != null && s != null && mh != null && ms != null)
            {
                string both = "Now " + h + " × " + s + suf
                            + " · Mature " + mh + " × " + ms + suf;
                // A row longer than 34 characters falls back to separate height and spread rows.
                if (both.Length <= HoverFacts.SizeRowMax)
                {
                    facts.Add(new HoverFact("Size", both));
                    sized = true;
                }
            }
            if (!sized)
            {
                string hh = NowMature(Size(props, "install_height_m", unit), Size(props, "mature_height_m", unit));
                if (hh != null) facts.Add(new HoverFact("Height", hh));
                string ss = NowMature(Size(props, "install_spread_m", unit), Size(props, "mature_spread_m", unit));
                if (ss != null) facts.Add(new HoverFact("Spread", ss));
            }
            // water_category wins over water when both are set.
            string water = Get(props, "water_category") ?? Get(props, "water");
            string water_group = Get(props, "water_group");
            if (water != null || water_group != null)
                facts.Add(new HoverFact("Water", water != null && water_group != null ? water + " · group " + water_group
                    : (water ?? ("group " + water_group))));
            string sun = Get(props, "sun");
            if (sun != null) facts.Add(new HoverFact("Sun", sun));
            // In Flower, appended only when bloom months are known.
            var flower = FlowerMonths(Get(props, "bloom_months"));
            if (flower != null) facts.Add(new HoverFact("In Flower", "") { Months = flower });   // the strip is the value
            if (tag != null)
                facts.Add(new HoverFact("Tag", tag.Length > 0 ? tag : "no tag found") { Quiet = tag.Length == 0 });
            return facts;
        }

        public static System.Collections.Generic.List<HoverFact> Area(double area, string areaUnit,
            long pieces, long cut, long slivers, bool estimated, string laid, string colours, string buildUp, string floor)
        {
            var facts = new System.Collections.Generic.List<HoverFact>();
            // The area unit goes to Qty, so a "no." or empty unit prints as a count.
            string a = area > 0 ? HoverWords.Qty(area, areaUnit) : "";
            string p = "";
            if (pieces > 0)
            {
                // Cut and sliver counts only when the pieces were tallied, not estimated.
                p = (estimated ? "≈ " : "") + pieces.ToString("#,0", CultureInfo.InvariantCulture) + " pieces";
                var chips = new System.Collections.Generic.List<string>();
                if (!estimated) chips.Add(cut.ToString("#,0", CultureInfo.InvariantCulture) + " cut");
                // A negative sliver count means untallied and is left out; the cut count is always
                // shown when tallied.
                if (!estimated && slivers >= 0) chips.Add(slivers.ToString("#,0", CultureInfo.InvariantCulture) + (slivers == 1 ? " sliver" : " slivers"));
                if (chips.Count > 0) p = p + " (" + string.Join(", ", chips.ToArray()) + ")";
            }
            // The area in the drawing's own unit, with the pieces beside it
            string both3 = string.Join(" · ", new[] { a, p }.Where(x => x.Length > 0).ToArray());
            if (both3.Length > 0) facts.Add(new HoverFact("This Area", both3));
            if (!string.IsNullOrWhiteSpace(laid)) facts.Add(new HoverFact("Laid", laid.Trim()));
            if (!string.IsNullOrWhiteSpace(colours)) facts.Add(new HoverFact("Colours", colours.Trim()));
            if (!string.IsNullOrWhiteSpace(buildUp)) facts.Add(new HoverFact("Build-Up", buildUp.Trim()));
            if (!string.IsNullOrWhiteSpace(floor)) facts.Add(new HoverFact("Floor", floor.Trim()));
            return facts;
        }

        public static System.Collections.Generic.List<HoverFact> Light(
            string mark, string watts, string beam, string cct, string height)
        {
            var facts = new System.Collections.Generic.List<HoverFact>();
            if (!string.IsNullOrWhiteSpace(mark)) facts.Add(new HoverFact("Mark", mark.Trim()));
            string wc = Unit(watts, "W"), bc = Unit(beam, "°"), kc = Unit(cct, "K");
            // Watts and colour temperature share one row; beam gets its own.
            string wBk = string.Join(" · ", new[] { wc, kc }.Where(x => x.Length > 0).ToArray());
            if (wBk.Length > 0) facts.Add(new HoverFact("Watts", wBk));
            if (bc.Length > 0) facts.Add(new HoverFact("Beam", bc));
            if (!string.IsNullOrWhiteSpace(height)) facts.Add(new HoverFact("Height", height.Trim()));
            return facts;
        }

        public static System.Collections.Generic.List<HoverFact> Furniture(string size, string clearance)
        {
            var facts = new System.Collections.Generic.List<HoverFact>();
            if (!string.IsNullOrWhiteSpace(size)) facts.Add(new HoverFact("Size", size.Trim()));
            // Absence is stated absence: a missing clearance reads "none set", greyed through the Quiet flag.
            facts.Add(new HoverFact("Clearance",
                !string.IsNullOrWhiteSpace(clearance) ? clearance.Trim() : "none set in the Code Profile") { Quiet = string.IsNullOrWhiteSpace(clearance) });
            return facts;
        }

        /// <summary>A catalog number with its unit appended, ° rides tight.</summary>
        public static string Unit(string v, string unit)
        {
            string t = (v ?? "").Trim();
            double d;
            // Non-numeric text comes back as typed with no unit; "°" attaches with no space, e.g.
            // "36°" but "12 W".
            return t.Length == 0 ? ""
                : !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? t
                : t + (unit == "°" ? "°" : " " + unit);
        }
    }
}
