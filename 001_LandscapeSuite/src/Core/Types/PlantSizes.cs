using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Types
{
    // A plant row holds several spec'd sizes, one specification per size, in the same four
    // columns everywhere.
    public static class PlantSizes
    {
        public const string InstallHeight = "install_height_m";
        public const string InstallSpread = "install_spread_m";
        public const string Pot = "pot_size_cm";
        public const string ClearStem = "clear_stem_m";
        public static readonly string[] Keys = { ClearStem, InstallHeight, InstallSpread, Pot };

        // A column's title, falling back to the key itself.
        public static string Head(string key)
        {
            switch (key)
            {
                case ClearStem: return "Clear Stem";
                case InstallHeight: return "Install Height";
                case InstallSpread: return "Install Spread";
                case Pot: return "Pot / Box";
                default: return key;
            }
        }

        // The box only appears when the row holds more than one size.
        public static bool Shows(IList<BlockSize> rows)
        {
            // Only non-null rows count, so a list of one size plus nulls shows no box.
            return rows != null && rows.Count(r => r != null) >= 2;
        }

        public static string Get(BlockSize s, string key)
        {
            if (s == null) return "";
            switch (key)
            {
                // Null fields read as "", so callers can test Length without a null check.
                case InstallHeight: return s.InstallHeightM ?? "";
                case InstallSpread: return s.InstallSpreadM ?? "";
                case Pot: return s.PotSizeCm ?? "";
                case ClearStem: return s.ClearStemM ?? "";
                default: return "";
            }
        }

        public static void Set(BlockSize s, string key, string v)
        {
            if (s == null) return;
            // Values are stored trimmed and never null, so Get's blank check and Fold's length
            // test hold.
            v = (v ?? "").Trim();
            switch (key)
            {
                case InstallHeight: s.InstallHeightM = v; break;
                case InstallSpread: s.InstallSpreadM = v; break;
                case Pot: s.PotSizeCm = v; break;
                case ClearStem: s.ClearStemM = v; break;
            }
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static double Num(string v)
        {
            // Blank or unreadable text counts as 0, which LabelFrom and SpreadM treat as no
            // figure.
            double d; return double.TryParse((v ?? "").Trim(), NumberStyles.Float, Inv, out d) ? d : 0;
        }

        // What a size is called: its clear stem where it has one, else its height, else its
        // place in the list.
        public static string LabelFrom(string clearStemM, string heightM, int n)
        {
            double cs = Num(clearStemM), h = Num(heightM);
            if (cs > 0) return cs.ToString("0.0", Inv) + " m CT";
            if (h > 0) return h.ToString("0.0", Inv) + " m";
            // A place below 1 is still said as "Size 1".
            return "Size " + Math.Max(1, n).ToString(Inv);
        }

        // A row's first sizes: its own spec'd size, and the same figures again for a second
        // one, to be changed by hand.
        public static List<BlockSize> Start(IDictionary<string, string> props)
        {
            Func<string, string> v = k =>
            {
                string s;
                return props != null && props.TryGetValue(k, out s) ? (s ?? "").Trim() : "";
            };
            var one = new BlockSize
            {
                Id = Guid.NewGuid().ToString(),
                Sort = 0,
                InstallHeightM = v(InstallHeight),
                InstallSpreadM = v(InstallSpread),
                PotSizeCm = v(Pot),
                ClearStemM = v(ClearStem),
            };
            // A clear stem of "2" labels the size "2.0 m CT". With no stem or height it becomes
            // "Size 1".
            one.Label = LabelFrom(one.ClearStemM, one.InstallHeightM, 1);
            // The second size copies the first's figures but, through Copy, gets an id of its own.
            var two = Copy(one);
            two.Sort = 1;
            two.Label = "Size 2";
            return new List<BlockSize> { one, two };
        }

        // Another size, a copy of the last one in the list.
        public static BlockSize Another(IList<BlockSize> rows)
        {
            var last = rows == null ? null : rows.LastOrDefault(r => r != null);
            // Copy cannot take null, so an empty list is given a blank size to copy.
            var n = Copy(last ?? new BlockSize());
            // The new size sorts after all existing ones and is named from that place. Three rows
            // give Sort 3 and "Size 4".
            n.Sort = rows == null ? 0 : rows.Count;
            n.Label = "Size " + (n.Sort + 1).ToString(Inv);
            return n;
        }

        // A copy of a size under a FRESH id: the same row's spec'd sizes must not share one.
        public static BlockSize Copy(BlockSize s)
        {
            return new BlockSize
            {
                Id = Guid.NewGuid().ToString(),
                Label = s.Label,
                Sort = s.Sort,
                InstallHeightM = s.InstallHeightM,
                InstallSpreadM = s.InstallSpreadM,
                PotSizeCm = s.PotSizeCm,
                ClearStemM = s.ClearStemM,
            };
        }

        // The last size's non-blank figures, by column.
        public static Dictionary<string, string> Fold(BlockSize last)
        {
            var from = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (last == null) return from;
            // Keys fixes the column order: clear stem, height, spread, pot.
            foreach (var k in Keys)
            {
                var v = Get(last, k);
                // Blank figures are left out, so a later merge does not overwrite filled columns
                // with empties.
                if (v.Length > 0) from[k] = v;
            }
            return from;
        }

        // The picked label where the list still holds it, else the list's first.
        public static string PickOrFirst(IList<string> labels, string picked)
        {
            if (labels == null) return "";
            // Labels are compared trimmed, and the list's own spelling is returned, not the picked
            // one's.
            var kept = labels.Select(l => (l ?? "").Trim()).Where(l => l.Length > 0).ToList();
            if (kept.Count == 0) return "";
            var p = (picked ?? "").Trim();
            if (p.Length > 0)
            {
                // Matching ignores case, so "size 2" still finds "Size 2".
                var hit = kept.FirstOrDefault(l => string.Equals(l, p, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
            return kept[0];
        }

        // A row's size labels by Sort, then by list order; blank and repeated names are skipped.
        public static List<string> LabelsInOrder(IEnumerable<BlockSize> rows)
        {
            if (rows == null) return new List<string>();
            // The index is taken before sorting, so rows with equal Sort keep their list order.
            return rows.Where(r => r != null)
                .Select((r, i) => new { r, i })
                .OrderBy(x => x.r.Sort).ThenBy(x => x.i)
                .Select(x => (FurnitureSizes.LabelOf(x.r) ?? "").Trim())
                .Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Which of the row's own sizes a label names; null when it names none.
        public static BlockSize ByLabel(IEnumerable<BlockSize> rows, string label)
        {
            if (rows == null || string.IsNullOrWhiteSpace(label)) return null;
            return rows.FirstOrDefault(r => r != null &&
                string.Equals((FurnitureSizes.LabelOf(r) ?? "").Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // Which of the row's own sizes a block's variant key names.
        public static BlockSize ByKey(IEnumerable<BlockSize> rows, string variantKey)
        {
            if (rows == null || string.IsNullOrEmpty(variantKey)) return null;
            string first, second, third, fourth;
            CountEngine.SplitVariantKey(variantKey, out first, out second, out third, out fourth);
            // Only the first part of the variant key names the size, and it is matched as a label.
            return ByLabel(rows, first);
        }

        public static Dictionary<string, string> CellsFor(BlockSize s)
        {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (s == null) return o;
            foreach (var k in Keys)
            {
                var v = Get(s, k);
                if (v.Length > 0) o[k] = v;
            }
            return o;
        }

        // A size's install spread in metres; 0 where it holds none.
        public static double SpreadM(BlockSize s)
        {
            return s == null ? 0 : Num(s.InstallSpreadM);
        }

        // What the save button says of itself.
        public static string SaveWord(int plants)
        {
            // With no plants to re-stamp, the button says just "Save".
            return plants <= 0 ? "Save" : "Save · Re-Stamps " + TypeWords.Pieces(plants, "Plant", "Plants");
        }
    }

    // What a placed piece comes to: a stand's bikes and a bin's litres from its Capacity, a
    // seat's places from its shape.
    public static class Provides
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        public const double StandSpacingMm = 1000;
        public const double StandKerbMm = 600;
        public const double StandAisleMm = 1500;
        public static string WordOf(string unit, string shelf)
        {
            var u = (unit ?? "").Trim().ToLowerInvariant();
            // Bikes itself ("bikes") is listed among the unit spellings, so a cell already in this
            // form reads back as bikes.
            if (u == "bike" || u == Bikes || u == "cycles" || u == "cycle" || u == "spaces") return Bikes;
            if (u == "l" || u == "lt" || u == "ltr" || u == "litre" || u == "litres" || u == "liter" || u == "liters") return Litres;
            // The shelf only decides when the unit word is blank or unknown, so "2" on a cycle
            // shelf counts as bikes.
            var s = (shelf ?? "").ToLowerInvariant();
            if (s.Contains("cycle") || s.Contains("bike")) return Bikes;
            if (s.Contains("bin") || s.Contains("litter")) return Litres;
            return "";
        }
        public const string Key = "provides";
        public const string Header = "Provides";
        public const string Bikes = "bikes";
        public const string Litres = "l";
        public const string Seats = "seats";
        public static readonly string[] Source = {
            "Qty × the size's bikes, litres or seats",
            "a stand's bikes and a bin's litres from the size's Capacity, a seat's places from its shape (SF8)",
        };

        static readonly System.Text.RegularExpressions.Regex Lead =
            new System.Text.RegularExpressions.Regex(@"^\s*([0-9]+(?:[.,][0-9]+)?)\s*([A-Za-z]*)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public struct Provision { public double Per; public string Word; public bool Any { get { return Per > 0 && !string.IsNullOrEmpty(Word); } } }

        public static Provision Of(string capacityCell, int seats, string shelf)
        {
            var none = new Provision { Per = 0, Word = "" };
            var m = Lead.Match(capacityCell ?? "");
            double per;
            // A decimal comma is read as a point, so a Capacity of "1,5" gives 1.5.
            if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, Inv, out per) && per > 0)
            {
                var w = WordOf(m.Groups[2].Value, shelf);
                if (w.Length > 0) return new Provision { Per = per, Word = w };
            }
            // Seats only count when the Capacity cell gives no usable figure and word, so a bench
            // whose Capacity reads "120 l" provides litres, not seats.
            if (seats > 0) return new Provision { Per = seats, Word = Seats };
            return none;
        }

        // How many pieces an asked count needs, rounded up; none where a piece holds no figure.
        public static int PiecesFor(double asked, double per)
        {
            if (!(asked > 0) || !(per > 0)) return 0;
            // The small nudge keeps float noise from adding a piece: 9 bikes at 3 a stand is 3
            // stands, even when 9 / 3 comes out a hair above 3.0. A real shortfall such as 10 / 3
            // still rounds up to 4.
            return (int)Math.Ceiling(asked / per - 1e-9);
        }
        // A whole number is said without decimals: nine bikes, never nine point zero.
        public static string Say(double n, string word)
        {
            // Whole numbers lose their decimals and others keep one: 9.0 says "9", 7.5 says "7.5".
            var s = Math.Abs(n - Math.Round(n)) < 1e-09 ? Math.Round(n).ToString("0", Inv) : n.ToString("0.#", Inv);
            // Litres take no plural, so both 1 and 240 read with "l".
            if (word == Litres) return s + " l";
            bool one = Math.Abs(n - 1) < 1e-9;
            if (word == Bikes) return s + (one ? " bike" : " bikes");
            if (word == Seats) return s + (one ? " seat" : " seats");
            return s + (string.IsNullOrEmpty(word) ? "" : " " + word);
        }

        // A row's cell: Qty × what its size provides; '' where the size holds no figure.
        public static string Cell(int qty, Provision p)
        {
            // A zero or negative Qty, or a size with no figure, leaves the cell blank rather than
            // "0". Qty 4 at 2 bikes a stand says "8 bikes".
            if (qty <= 0 || !p.Any) return "";
            return Say(qty * p.Per, p.Word);
        }

        // A column's foot: distinct measures summed separately, in the order first met,
        // joined with a middot.
        public static string Total(IEnumerable<string> cells)
        {
            // Ordinal is enough because every key is one of the normalised words from WordOf or
            // Seats.
            var sum = new Dictionary<string, double>(StringComparer.Ordinal);
            var order = new List<string>();
            if (cells != null) foreach (var c in cells)
            {
                var m = Lead.Match(c ?? "");
                double v;
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out v))
                {
                    var w = WordOf(m.Groups[2].Value, "");
                    // WordOf never answers Seats, so seat cells are matched here by their own
                    // word. Any other unit's cells are left out of the foot.
                    if (w.Length == 0)
                    {
                        var lw = m.Groups[2].Value.ToLowerInvariant();
                        if (lw != Seats && lw != "seat") continue;
                        w = Seats;
                    }
                    // The first time a measure appears fixes its place in the foot. Cells of "8
                    // bikes", "240 l" and "2 bikes" total "10 bikes · 240 l".
                    if (!sum.ContainsKey(w)) { sum[w] = 0; order.Add(w); }
                    sum[w] += v;
                }
            }
            var parts = new List<string>();
            foreach (var w in order) parts.Add(Say(sum[w], w));
            return string.Join(" · ", parts.ToArray());
        }

        public static bool ShowsColumn(string cell)
        {
            var m = Lead.Match(cell ?? "");
            if (!m.Success) return false;
            var w = WordOf(m.Groups[2].Value, "");
            // Seat cells never show the column, because WordOf gives no word for seats.
            return w == Bikes || w == Litres;
        }

        public static string RunWords(double asked, Provision p, int wanted, int laid, string name, string aisleWords)
        {
            if (!(asked > 0) || !p.Any) return "";
            // Asking for 9 bikes from 2-bike stands with wanted 5 reads "For 9 bikes: 5 × stand, 2
            // bikes each".
            var s = "For " + Say(asked, p.Word) + ": " + wanted.ToString(Inv) + " × " + (name ?? "piece") + ", " + Say(p.Per, p.Word) + " each";
            // The shortfall is only added when the path lays fewer pieces than the count needs.
            if (laid < wanted)
                s += " · the path holds " + laid.ToString(Inv) + " (" + Say(laid * p.Per, p.Word) + "): lengthen it or pick a longer path";
            // The aisle note is added for bikes only, and only when aisle words are given.
            if (p.Word == Bikes && !string.IsNullOrEmpty(aisleWords))
                s += " · keep a " + aisleWords + " aisle behind the bikes (BS 8596)";
            return s;
        }
    }

    // The shipped item sizes' extra columns.
    public static class ShippedColumns
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        public const string Seats = "seats";
        public const string SeatsAll = "seats_all";
        public const string SeatsAllHeader = "Seats in All";

        // key -> [rule, source]
        public static readonly System.Collections.Generic.Dictionary<string, string[]> Sources =
            new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"seats", new[]{"rounddown(seat edge ÷ 600)",
                "600 mm a seat · a planning figure, yours until a source is found (SF8)"}},
            {"seats_all", new[]{"Qty × Seats", "the row's count times its size's seats"}},
            {"provides", Provides.Source},
        };
        // the column line's tooltip: 'header = rule · source'
        public static string SourceOf(string key, string header)
        {
            string[] s;
            if (string.IsNullOrEmpty(key) || !Sources.TryGetValue(key, out s)) return null;
            // The tooltip falls back to the key where no header is given.
            return (string.IsNullOrEmpty(header) ? key : header) + " = " + s[0] + " · " + s[1];
        }

        // Qty times the size's seats; '' where either is not a positive whole number.
        public static string SeatsAllText(int qty, string seatsText)
        {
            int n;
            // Seat counts must be positive whole numbers. "2.5", "0" or blank leave the cell
            // empty.
            if (qty <= 0 || string.IsNullOrWhiteSpace(seatsText) ||
                !int.TryParse(seatsText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out n) || n <= 0)
                return "";
            return (qty * n).ToString(Inv);
        }

        public static string Total(IEnumerable<string> cells)
        {
            long t = 0; bool any = false;
            if (cells != null) foreach (var c in cells)
            {
                long v;
                // Cells that are not whole numbers are skipped instead of failing the total.
                if (!string.IsNullOrWhiteSpace(c) && long.TryParse(c.Trim(),
                    System.Globalization.NumberStyles.Integer, Inv, out v)) { t += v; any = true; }
            }
            // An empty foot, rather than "0", means no cell held a whole number.
            return any ? t.ToString(Inv) : "";
        }

    }

    // A size's own block: its look is 'size:'-prefixed with the size's id. 'LS_T_<id8>_<hash8>'
    // names are the legacy form.
    public static class SizeBlocks
    {
        public const string LookPrefix = "size:"; // look store: size:<size id>
        public const string LegacyPrefix = "LS_T_";

        public static string LookOf(string sizeId) { return LookPrefix + sizeId; }
        public static bool IsSizeLook(string look) { return !string.IsNullOrEmpty(look) && look.StartsWith(LookPrefix, StringComparison.Ordinal); }
        /// <summary>
        /// A look without the prefix gives null, never a partial id.
        /// </summary>
        public static string SizeIdOf(string look) { return IsSizeLook(look) ? look.Substring(LookPrefix.Length) : null; }

        // The size's shape version as 8 hex; null where the spec will not read.
        public static string VerOf(BlockSize size)
        {
            if (size == null) return null;
            var spec = FurnitureShapes.ReadSpec(size);
            // The version follows the shape's geometry key alone, so edits outside that key leave
            // stamps Same.
            return spec == null ? null : FurnitureShapes.Hash8(FurnitureShapes.GeometryKey(spec));
        }

        public static bool IsLegacyName(string name) { string id8, h; return LegacyParts(name, out id8, out h); }
        public static bool LegacyParts(string name, out string id8, out string hash)
        {
            // Both outs are null whenever the name does not parse.
            id8 = hash = null;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            var parts = name.Substring(LegacyPrefix.Length).Split('_');
            // The legacy shape is exactly two parts: an id8 of 1 to 8 characters and an
            // 8-character hash.
            if (parts.Length != 2 || parts[1].Length != 8 || parts[0].Length < 1 || parts[0].Length > 8) return false;
            // NOID is the Id8 of a size with no hex in its id, so names built from such sizes
            // still parse.
            if (!parts[0].All(Uri.IsHexDigit) && parts[0] != "NOID") return false;
            if (!parts[1].All(Uri.IsHexDigit)) return false;
            id8 = parts[0].ToUpperInvariant(); hash = parts[1].ToUpperInvariant(); return true;
        }

        // The first eight hex characters of a size's id, or NOID where it has none.
        public static string Id8(string sizeId)
        {
            // Dashes and other non-hex characters are dropped before taking eight, so a GUID id
            // yields its first eight hex digits in upper case.
            var clean = new string((sizeId ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (clean.Length == 0) return "NOID";
            return clean.Length > 8 ? clean.Substring(0, 8) : clean;
        }

        public static BlockSize SizeOfLegacy(string name, IEnumerable<BlockSize> sizes)
        {
            string id8, h;
            if (!LegacyParts(name, out id8, out h) || sizes == null) return null;
            var hit = sizes.Where(s => s != null && Id8(s.Id) == id8).ToList();
            return hit.Count == 1 ? hit[0] : null; // two ids agreeing in their first characters: ask no one
        }

        // A size's suffix: its label's words not already in the item name, else its dims,
        // then its finish words, else its id8.
        public static string SuffixOf(string itemName, BlockSize size)
        {
            if (size == null) return "";
            var itemWords = new HashSet<string>(Split(itemName), StringComparer.OrdinalIgnoreCase);
            var words = Split(FurnitureSizes.LabelOf(size)).Where(w => !itemWords.Contains(w)).ToList();
            // Dims are split into words without their unit and the × signs, so "600 × 400 mm"
            // gives "600 400".
            if (words.Count == 0) words = Split(FurnitureSizes.Dims(size).Replace(" mm", "")).Where(w => w != "×").ToList();
            // Finish words are appended once each, compared without case.
            foreach (var w in Split((size.Finish ?? "").Trim()))
                if (!words.Contains(w, StringComparer.OrdinalIgnoreCase)) words.Add(w);
            // Only when label, dims and finish all give nothing does the id8 become the suffix.
            if (words.Count == 0) words.Add(Id8(size.Id));
            return string.Join(" ", words.ToArray());
        }
        static IEnumerable<string> Split(string s)
        {
            return (s ?? "").Split(new[] { ' ', '-', '·', ',', '/', '(', ')', '\t' },
                StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => w.Length > 0);
        }

        public static PlacementDefs.Mark MarkFor(string itemId, string sizeId, string ver)
        {
            // Sym is always blank for a size's own block, and a null version is stored as "".
            return new PlacementDefs.Mark { Item = itemId ?? "", Look = LookOf(sizeId), Sym = "", Units = "mm", Ver = ver ?? "" };
        }

        public static string KeepOf(string verNow) { return "size@" + verNow; }
        public enum State { Same, Changed, Kept, Unknown }

        // A stamp against the size's current shape version.
        public static State Judge(PlacementDefs.Mark m, BlockSize sizeNow)
        {
            if (m == null || sizeNow == null) return State.Unknown;
            var ver = VerOf(sizeNow);
            // A size whose spec will not read cannot be compared, so it is neither Same nor
            // Changed.
            if (string.IsNullOrEmpty(ver)) return State.Unknown;
            // A matching version wins before the kept mark is checked, so a stamp that agrees with
            // the current shape is always Same.
            if (string.Equals(m.Ver ?? "", ver, StringComparison.OrdinalIgnoreCase)) return State.Same;
            // Kept only holds while the mark's Keep names the current version. Once the shape
            // changes again, KeepOf gives a new text and the stamp reads Changed.
            if (!string.IsNullOrEmpty(m.Keep) && string.Equals(m.Keep, KeepOf(ver), StringComparison.OrdinalIgnoreCase))
                return State.Kept;
            return State.Changed;
        }
    }

}
