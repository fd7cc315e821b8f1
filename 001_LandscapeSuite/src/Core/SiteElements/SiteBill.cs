using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>One costing line: Key is the element's own key (_less for the
    /// all-in line), Words what the bill prints, Dims what it measures, Qty in Unit.</summary>
    public sealed class SiteBillLine
    {
        /// <summary>The units a line is counted in.</summary>
        public const string M = "m", M2 = "m2", M3 = "m3", No = "no";

        public string Key = "";
        public string Words = "";
        public string Dims = "";
        public string Unit = "m";            // m | m2 | m3 | no
        public double Qty;
        public bool Part;                    // reported, never billed separately
        /// <summary>
        /// Lines join on key and size together; the \x1 separator keeps a key from running into its
        /// dims.
        /// </summary>
        public string Id { get { return Key + "\x1" + Dims; } }
    }

    /// <summary>The Bill of Quantities' costing lines: their stored text, the
    /// printed rows, and the Priced Run's way of counting a product, which the
    /// bill keeps as a setting.</summary>
    public static class SiteBill
    {
        public const string WordPrefix = "B:";
        public const string LessKey = "_less";
        public const string PanelMaxKey = "_panelmax";
        public const string ByMetre = "metre";
        public const string ByParts = "parts";
        public const string SettingPrefix = "boq_runparts_";
        /// <summary>
        /// Starts with \x1 so a run key cannot be mistaken for a plain key.
        /// </summary>
        public const string KeySuffix = "\x1" + "run:";

        /// <summary>Missing lines, and lines whose key starts with an underscore, never print.</summary>
        public static bool Hidden(SiteBillLine l) { return l == null || (l.Key ?? "").StartsWith("_", StringComparison.Ordinal); }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly string[] Ways = { ByMetre, ByParts };
        public static readonly string[] WayWords = { "By the Metre", "By Its Parts" };

        /// <summary>Merges lines of one product and one size, in first-seen
        /// order — two kerb radii bill apart, two identical straights join.</summary>
        public static List<SiteBillLine> Merge(IEnumerable<SiteBillLine> lines)
        {
            var out_ = new List<SiteBillLine>();
            foreach (var l in lines ?? Enumerable.Empty<SiteBillLine>())
            {
                // Zero, negative and missing lines are dropped, so a stored bill never holds an
                // empty line.
                if (l == null || l.Qty <= 0) continue;
                // A match needs the same unit too: the same product counted in m and in no stays
                // as two lines.
                var found = out_.FirstOrDefault(x => x.Id == l.Id && x.Unit == l.Unit);
                if (found != null) found.Qty += l.Qty;
                else out_.Add(new SiteBillLine { Key = l.Key, Words = l.Words, Dims = l.Dims, Unit = l.Unit, Qty = l.Qty, Part = l.Part });
            }
            return out_;
        }

        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        static string U64(string s)
        {
            // Broken Base64 reads as empty text rather than failing the whole line.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? "")); }
            catch { return ""; }
        }

        public static string Word(SiteBillLine l)
        {
            // A pipe in the key becomes a slash so it cannot split the field; words and dims go as
            // Base64 and may hold pipes, semicolons or tabs freely.
            return WordPrefix + (l.Key ?? "").Replace("|", "/") + "|" + l.Unit + "|" +
                Math.Round(l.Qty, 6).ToString("R", Inv) + "|" + (l.Part ? "1" : "0") + "|" +
                B64(l.Words) + "|" + B64(l.Dims);
        }

        public static SiteBillLine FromWord(string w)
        {
            if (string.IsNullOrEmpty(w) || !w.StartsWith(WordPrefix, StringComparison.Ordinal)) return null;
            var p = w.Substring(WordPrefix.Length).Split('|');
            double qty;
            // Fewer than six fields or an unreadable quantity drops the line; Parse skips it.
            if (p.Length < 6 || !double.TryParse(p[2], NumberStyles.Float, Inv, out qty)) return null;
            return new SiteBillLine { Key = p[0], Unit = p[1], Qty = qty, Part = p[3] == "1", Words = U64(p[4]), Dims = U64(p[5]) };
        }

        public static string Text(IEnumerable<SiteBillLine> lines)
        {
            // Merging before storing means saved text holds each product and size once.
            return string.Join(";", Merge(lines).Select(Word).ToArray());
        }

        public static List<SiteBillLine> Parse(string text)
        {
            var out_ = new List<SiteBillLine>();
            foreach (var w in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var l = FromWord(w.Trim());
                if (l != null) out_.Add(l);
            }
            return out_;
        }

        /// <summary>Every element keeps its own line; merging folds them by their
        /// own size afterwards, which is where two radii belong apart.</summary>
        public static string Add(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            // Both sides are parsed and merged anew, so adding the same line twice doubles its
            // quantity rather than repeating it.
            return Text(Parse(a).Concat(Parse(b)));
        }

        // The stored number is Qty in its own unit; the printed figure converts it
        // to the bill's units.
        public static double Billed(SiteBillLine l)
        {
            if (l == null) return 0;
            switch (l.Unit)
            {
                // Qty in metres becomes millimetres for the length conversion: 2.5 m is passed as
                // 2500.
                case SiteBillLine.M: return BillUnits.LenFromMm(l.Qty * 1000.0);
                case SiteBillLine.M2: return BillUnits.AreaFromM2(l.Qty);
                case SiteBillLine.M3: return BillUnits.VolFromM3(l.Qty);
                default: return l.Qty;
            }
        }

        public static string UnitWord(SiteBillLine l)
        {
            if (l == null) return "";
            switch (l.Unit)
            {
                case SiteBillLine.M: return BillUnits.LenWord();
                case SiteBillLine.M2: return BillUnits.AreaWord();
                case SiteBillLine.M3: return BillUnits.VolWord();
                default: return BillUnits.CountWord();
            }
        }

        public static string Fig(SiteBillLine l)
        {
            if (l == null) return "";
            // Counts print whole: 3.6 prints "4"; every other unit prints with two decimals after
            // conversion.
            if (l.Unit == SiteBillLine.No) return Math.Round(l.Qty).ToString("0", Inv);
            return Billed(l).ToString("0.00", Inv);
        }

        /// <summary>The printed bill lines: words, then dims, then the figure.</summary>
        public static List<string> RowLines(string text)
        {
            var rows = new List<string>();
            foreach (var l in Parse(text).Where(x => !Hidden(x)))
                rows.Add(l.Words + (string.IsNullOrEmpty(l.Dims) ? "" : " · " + l.Dims) + " · " + Fig(l) + " " + UnitWord(l));
            return rows;
        }

        /// <summary>The sub-rows as tab-separated cells.</summary>
        public static List<string> SubLines(string text)
        {
            var rows = new List<string>();
            foreach (var l in Parse(text).Where(x => !Hidden(x)))
                rows.Add((l.Words ?? "").Replace('\t', ' ') + "\t\t\t" +
                    (l.Dims ?? "").Replace('\t', ' ') + "\t" + Fig(l) + " " + UnitWord(l));
            return rows;
        }

        /// <summary>The setting a product's way of counting is stored under.</summary>
        public static string SettingKey(string itemId) { return SettingPrefix + itemId; }

        public static string WayOf(string stored)
        {
            // Anything but "parts", including null or empty, counts by the metre.
            return stored == ByParts ? ByParts : ByMetre;
        }

        /// <summary>The Priced Run's own lines for one product: "By its parts" costs
        /// each by its own unit, "By the metre" returns none and the rate is the total.</summary>
        public static List<PlantBeds.BoqLine> BoqLines(string text, string way)
        {
            var lines = new List<PlantBeds.BoqLine>();
            if (WayOf(way) != ByParts) return lines;           // by the metre: the rate is the total
            // Part lines are reported only, so they never become priced lines of their own.
            foreach (var l in Parse(text).Where(x => !x.Part && !Hidden(x)))
                lines.Add(new PlantBeds.BoqLine
                {
                    KeySuffix = KeySuffix + l.Id,
                    Unit = UnitWord(l),
                    Qty = Billed(l),
                    Words = Cap(l.Words) + (string.IsNullOrEmpty(l.Dims) ? "" : ", " + l.Dims)
                });
            return lines;
        }

        /// <summary>The Run's note about kit already counted inside a rate.</summary>
        public static string InTheRate(string text)
        {
            // Each name appears once in the note even if several sizes carry it.
            var words = Parse(text).Where(x => !x.Part && !Hidden(x)).Select(x => x.Words).Distinct().ToList();
            return words.Count == 0 ? "" : "(" + string.Join(", ", words.ToArray()) + " in the rate)";
        }

        static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }
    }
}
