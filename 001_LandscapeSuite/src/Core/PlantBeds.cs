using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>The plant count under a schedule's beds column: each bed's m² × the plant's Plants per m², rounded up per bed, then added.</summary>
    /// <remarks>The Excel sheet, the on-sheet table, the tag, the BOQ supply line and the hover all take the one Of/ForRow/TagSuffix.</remarks>
    public static class PlantBeds
    {
        /// <summary>The register's own column key.</summary>
        public const string ColumnKey = "plants";

        /// <summary>The column header.</summary>
        public const string ColumnHeader = "Plants";

        public const string NumberKey = "__qp";

        public const string AmberKey = "__plants_amber";

        public const string Dash = "—";

        /// <summary>The project setting prefix with which a plant is counted in m² only.</summary>
        public const string M2OnlyPrefix = "pj_m2only_";

        /// <summary>The project-wide tag option: a plant tag carries its bed count.</summary>
        public const string TagKey = "pj_bed_tag_plants";

        public const string ShownKey = "sched_plants_auto";

        /// <summary>The NoDensity hover's words.</summary>
        public const string NoDensityWords = "No Plants per m² on its card: counted in m² only until it has one";
        public const string SupplyKeySuffix = "\u0001plants";
        public const string PlantingWords = "Planting";
        public const string SupplyWords = "Supply";
        /// <summary>The key tail marking a per-size supply line of a row.</summary>
        public const string SizeKeySuffix = "\u0001size:";
        public const string LayingWords = "Laying";

        /// <summary>One bed's written form: "m²", or "m²@crown=touch" when a Touching plant's row count at that crown rides along.</summary>
        public static string Write(Bed b)
        {
            // The negated test also turns away a NaN area, so a bed that is NaN, zero or negative
            // writes as "" and is never stored.
            if (b == null || !(b.M2 > 0)) return "";
            string s = b.M2.ToString("0.######", Inv);
            // A bed without a laid-out count (Touch -1 or no crown) writes its m² alone.
            if (b.HasTouch) s += "@" + b.Crown.ToString("0.######", Inv) + "=" + b.Touch.ToString(Inv);
            return s;
        }

        public static string Write(IEnumerable<Bed> beds)
        {
            if (beds == null) return "";
            // Empty results are dropped so the joined cell never holds an empty ";;" segment.
            return string.Join(";", beds.Select(Write).Where(x => x.Length > 0).ToArray());
        }

        /// <summary>A cell back to its beds, in writing order. A ';'-joined cell is several beds.</summary>
        public static List<Bed> Parse(string text)
        {
            // A malformed segment is skipped rather than failing the whole cell, so the other beds
            // still count.
            var beds = new List<Bed>();
            if (string.IsNullOrEmpty(text)) return beds;
            foreach (string raw in text.Split(';'))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                string m2Text = part, crownText = null, touchText = null;
                int at = part.IndexOf('@');
                // The '@' must follow some m² text. A leading '@' leaves the whole segment as the
                // m² text, which then fails to parse and is skipped.
                if (at > 0)
                {
                    m2Text = part.Substring(0, at);
                    string rest = part.Substring(at + 1);
                    int eq = rest.IndexOf('=');
                    if (eq > 0)
                    {
                        crownText = rest.Substring(0, eq);
                        touchText = rest.Substring(eq + 1);
                    }
                }
                double m2;
                // A bed whose m² does not parse, or is not above zero, is dropped.
                if (!double.TryParse(m2Text, NumberStyles.Float, Inv, out m2) || !(m2 > 0)) continue;
                var b = new Bed { M2 = m2 };
                double crown;
                int touch;
                // A bad crown or touch part keeps the bed with its m² only (Touch stays -1), so it
                // is estimated rather than lost.
                if (crownText != null && double.TryParse(crownText, NumberStyles.Float, Inv, out crown) && crown > 0
                    && int.TryParse(touchText, NumberStyles.Integer, Inv, out touch) && touch >= 0)
                { b.Crown = crown; b.Touch = touch; }
                beds.Add(b);
            }
            return beds;
        }

        /// <summary>Two bed cells joined into one.</summary>
        public static string Add(string a, string b)
        {
            // Either side may be null or empty. Two empty sides give "", never null.
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            return a + ";" + b;
        }

        /// <summary>The count over a plant's beds: each bed's m² × Plants per m², rounded up, then added. A Touching plant counts a bed's rows laid out at its crown, else estimates from the m². With no Plants per m² the plant is counted in m² only, or has no density.</summary>
        public static Count Of(IList<Bed> beds, double perM2, double touchingCrown, bool m2Only)
        {
            var c = new Count();
            // With no beds the count stays State.None, which every text helper treats as nothing
            // to show.
            if (beds == null || beds.Count == 0) return c;
            c.Beds = beds.Count;
            c.M2 = beds.Sum(b => b.M2);
            // A Touching crown is checked before the density, so a Touching plant is never
            // NoDensity. Its density is derived from the crown when the card has none.
            c.Touching = touchingCrown > 0;
            c.Crown = touchingCrown;
            c.PerM2 = perM2 > 0 ? perM2 : 0;
            if (c.Touching)
            {
                if (!(c.PerM2 > 0)) c.PerM2 = PlantDensity.DensityPerM2For(touchingCrown, PlantDensity.Lattice.Staggered);
                foreach (Bed b in beds)
                    if (b.HasTouch && Math.Abs(b.Crown - touchingCrown) < 1e-6) c.Plants += b.Touch;
                    else { c.Plants += PlantDensity.CountFor(b.M2, c.PerM2); c.Estimated = true; }
                c.State = State.Counted;
                c.How = "Touching: the rows of " + PlantDensity.Fmt(touchingCrown) + " m crowns that fit"
                    + (c.Beds > 1 ? " each bed, added" : " the bed") + (c.Estimated ? " (≈: a bed not yet laid out at this crown counts its m² × " + PlantDensity.Fmt(c.PerM2) + " /m²)" : "");
                return c;
            }
            // The m² Only answer changes only the state. Both AreaOnly and NoDensity leave Plants
            // at 0.
            if (!(c.PerM2 > 0)) { c.State = m2Only ? State.AreaOnly : State.NoDensity; return c; }
            // Rounding is applied per bed, not to the total, so the sum can exceed the pooled
            // figure. For example, two 1.1 m² beds at 5 /m² give 6 + 6 = 12, where 2.2 m² × 5
            // would give 11.
            foreach (Bed b in beds) c.Plants += PlantDensity.CountFor(b.M2, c.PerM2);
            c.State = State.Counted;
            c.How = c.Beds == 1
                ? M2Words(c.M2) + " × " + PlantDensity.Fmt(c.PerM2) + " /m², rounded up"
                : c.Beds + " beds, each its m² × " + PlantDensity.Fmt(c.PerM2) + " /m² rounded up, then added (" + M2Words(c.M2) + " in all)";
            return c;
        }

        /// <summary>The hover's m² words: 2 decimals.</summary>
        public static string M2Words(double m2)
        {
            return m2.ToString("0.00", Inv) + " m²";
        }

        /// <summary>The count cell's text: the number, a '≈' when some bed was estimated, a '—' when the plant has no density.</summary>
        public static string CellText(Count c)
        {
            if (c == null) return "";
            // "N0" with invariant culture puts ',' between thousands, e.g. 1234 shows as "1,234".
            if (c.State == State.Counted) return (c.Estimated ? "≈ " : "") + c.Plants.ToString("N0", Inv);
            // Only NoDensity shows the dash. AreaOnly deliberately shows an empty cell, since that
            // plant has its answer.
            if (c.State == State.NoDensity) return Dash;
            return "";
        }

        /// <summary>The tag suffix (' · ×total'). Empty when nothing is counted.</summary>
        public static string TagSuffix(Count c)
        {
            // A zero count adds no suffix, so a tag never reads "×0".
            return c != null && c.State == State.Counted && c.Plants > 0 ? " · ×" + c.Plants.ToString(Inv) : "";
        }

        /// <summary>The tag's quantity with the count appended when the option is on.</summary>
        public static string TagQty(string qty, Count c, bool optionOn)
        {
            // An empty quantity stays empty rather than becoming the suffix alone.
            if (!optionOn || string.IsNullOrEmpty(qty)) return qty;
            return qty + TagSuffix(c);
        }

        /// <summary>The cell's hover text: the count and its arithmetic, or the m² only reason.</summary>
        public static string HoverText(Count c)
        {
            if (c == null || c.State == State.None) return null;
            if (c.State == State.Counted) return CellText(c) + " · " + c.How;
            if (c.State == State.AreaOnly) return "Counted in m² only (Leave It, m² Only)";
            return null;
        }

        /// <summary>The hover fact: quiet for a plant with no density or counted in m² only.</summary>
        public static HoverFact HoverFactOf(Count c)
        {
            if (c == null || c.State == State.None) return null;
            // NoDensity is reported here but kept quiet; the problems row carries the prompt
            // instead.
            if (c.State == State.NoDensity) return new HoverFact(ColumnHeader, NoDensityWords) { Quiet = true };
            string line = HoverText(c);
            return line == null ? null : new HoverFact(ColumnHeader, line) { Quiet = c.State == State.AreaOnly };
        }

        /// <summary>One plant's line: "<code> <name>: <m²> <unit> drawn as an area, no Plants per m², so it counts in m² only".</summary>
        public static string HealthLine(string code, string name, double m2, string areaUnit, int drawings)
        {
            string who = !string.IsNullOrEmpty(code) ? (code + (string.IsNullOrEmpty(name) ? "" : " " + name)) : (name ?? "This plant");
            return who + ": " + ScheduleBuilder.FmtMeasure(m2) + " " + (areaUnit ?? "m²") + " drawn as an area"
                + (drawings > 1 ? " in " + drawings + " drawings" : "") + ", no Plants per m², so it counts in m² only";
        }

        /// <summary>The takeoff's lines for one register row: the row's own line, its kerb, site-run, plant supply, per-size supply and furnishing lines.</summary>
        public static List<BoqLine> BoqLinesFor(CountRow c, PlantBeds.Count pc)
        {
            var lines = new List<BoqLine>();
            if (c == null) return lines;
            // A bed with a mulch depth is billed as mulch.
            if (c.BedRuleDepthMm > 0)
            {
                // Mulch returns at once: a mulch-depth bed gets no strip, kerb, planting, supply
                // or furnishing lines.
                lines.Add(BedMulch.BoqLine(c));
                return lines;
            }
            // A measured strip boundary bills its length.
            var line = new BoqLine { Unit = c.QtyUnit, Qty = c.BilledQty };
            double metres; bool bord;
            if (StripMeasure.Measure(c, out metres, out bord))
            {
                line.Unit = BillUnits.LenWord();
                line.Qty = BillUnits.Len(metres);
            }
            // The row's own line is added before the later steps, which still change its Words
            // through the same reference.
            line.KeySuffix = StripMeasure.PartSuffix(c.Part);
            lines.Add(line);
            Kerbs.KerbBoq.Split(c, line, lines);
            // A site run's bill: its own lines in parts, else the words of the rate.
            if (!string.IsNullOrEmpty(c.RunBill))
            {
                string runWay = SiteElements.SiteBill.WayOf(RunWay == null ? "" : RunWay(c.Key));
                if (runWay == "parts")
                    lines.AddRange(SiteElements.SiteBill.BoqLines(c.RunBill, runWay));
                else { string site = SiteElements.SiteBill.InTheRate(c.RunBill); if (site.Length > 0) line.Words = site; }
            }
            // Planting words replace any site-run words set above. Plant supply is billed only for
            // area rows with a counted, non-zero number.
            if (pc != null && pc.State == State.Counted && pc.Plants > 0 && c.IsArea)
            {
                line.Words = PlantingWords;
                // The supply line's key tail keeps it apart from the row's own line in the
                // takeoff.
                lines.Add(new BoqLine { KeySuffix = SupplyKeySuffix, Unit = BillUnits.CountWord(), Qty = pc.Plants, Words = SupplyWords });
            }
            // Pieces laid by size: one supply line per size.
            if (!string.IsNullOrEmpty(c.PiecesBySize) && c.Pieces > 0)
            {
                string first, second, third, fourth;
                CountEngine.SplitVariantKey(VariantKeyOfRow(c), out first, out second, out third, out fourth);
                // The first part of the variant key is passed on (empty when absent) to order the
                // sizes.
                List<KeyValuePair<string, long[]>> sizes = Lay.SetCount.Ordered(c.PiecesBySize, first ?? "");
                if (sizes.Count > 0)
                {
                    // Laying words are set after planting, so a row with pieces by size reads
                    // Laying even when plants were counted.
                    line.Words = LayingWords;
                    foreach (KeyValuePair<string, long[]> size in sizes)
                        lines.Add(new BoqLine { KeySuffix = line.KeySuffix + SizeKeySuffix + size.Key, Unit = BillUnits.CountWord(), Qty = size.Value[0],
                            Words = "Supply " + (size.Key == "?" ? "other pieces" : Lay.SetCount.Words(size.Key)) });
                }
            }
            Parts.FurnBill.Lines(c, lines);
            return lines;
        }

        /// <summary>The row's variant key, empty when it has none or it cannot be read.</summary>
        private static string VariantKeyOfRow(CountRow c)
        {
            if (c == null || c.Variant == null) return "";
            // Any failure reading the variant yields "", so the takeoff still builds.
            try { return CountEngine.VariantKey(c.Variant) ?? ""; } catch { return ""; }
        }

        /// <summary>The number of plants of a Touching crown that fit a bed, laid out in rows.</summary>
        public static int TouchRows(Placing.FillArea area, double crown, Placing.RowFrame frame)
        {
            if (area == null || area.Outers.Count == 0 || !(crown > 0) || frame == null) return 0;
            bool exact;
            // Only the number of placed plants is used; the exactness flag is ignored.
            return Placing.FillTouch.Bed(area, crown, frame, out exact).Count;
        }

        public static Placing.RowFrame FrameOf(Placing.FillArea area, double ucsAngle)
        {
            if (area == null || area.Outers.Count == 0) return null;
            // The frame follows the long edge of the largest outer loop. The absolute value makes
            // its size independent of winding direction.
            var frame = Placing.FillEngine.LongEdge(
                area.Outers.OrderByDescending(l => Math.Abs(Placing.FillEngine.SignedArea(l))).First(), ucsAngle);
            // When no usable long-edge frame is found, the rows fall back to the UCS angle.
            return frame.Clear ? frame : Placing.FillEngine.Ucs(ucsAngle, area);
        }

        /// <summary>One plant's facts: its Plants per m², its Touching crown and its m² Only flag, kept for two seconds per plant.</summary>
        public static Facts FactsOf(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return new Facts();
            // Environment.TickCount wraps, so an age that comes out negative is treated as stale
            // rather than fresh.
            int now = Environment.TickCount;
            lock (_gate)
            {
                KeyValuePair<int, Facts> hit;
                // Facts are served from the cache for under 2000 ms.
                if (_facts.TryGetValue(itemId, out hit) && now - hit.Key >= 0 && now - hit.Key < 2000) return hit.Value;
            }
            var f = new Facts();
            // The database is read outside the lock, so two callers may both read the same plant;
            // the last write wins.
            try
            {
                Dictionary<string, string> props = Db.ItemProps(itemId);
                string mode, crownFrom;
                if (props != null && props.TryGetValue("spacing_mode", out mode) && PlantDensity.IsTouching(mode))
                    f.TouchingCrown = PlantDensity.CrownSpread(props, out crownFrom);
                PlantDensity.Reading reading = PlantDensity.Resolve(itemId);
                f.PerM2 = reading != null && reading.Known ? reading.PerM2 : 0;
                f.M2Only = IsM2Only(itemId);
            }
            catch (Exception e) { Fault.Note("PlantBeds.FactsOf — the plant's density was not read", e); }
            lock (_gate)
            {
                // Past 4000 entries the whole cache is dropped, not trimmed, which bounds memory
                // at the cost of rereads.
                if (_facts.Count > 4000) _facts.Clear();
                _facts[itemId] = new KeyValuePair<int, Facts>(now, f);
            }
            return f;
        }

        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<int, Facts>> _facts
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<int, Facts>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _gate = new object();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Drops the kept facts, so a changed setting is seen at once.</summary>
        public static void Forget()
        {
            lock (_gate) { _facts.Clear(); }
        }

        /// <summary>Whether this project counts the plant in m² only.</summary>
        public static bool IsM2Only(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            // Only the exact value "1" means on. An unset setting or a failed read counts as off.
            try { return Db.GetSetting(M2OnlyPrefix + itemId) == "1"; }
            catch { return false; }
        }

        /// <summary>Sets (on) or clears (off) the plant's m² only answer for this project. FALSE when there is no project or the write failed.</summary>
        public static bool SetM2Only(string itemId, bool on)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            try
            {
                // With no open project nothing is written and FALSE is returned.
                if (Db.GetCurrentProject() == null) return false;
                if (on) Db.SetSetting(M2OnlyPrefix + itemId, "1");
                else Db.DropSetting(M2OnlyPrefix + itemId);
                // The cache is cleared so the next count sees the new answer without waiting out
                // the two seconds.
                Forget();
                return true;
            }
            catch (Exception e) { Fault.Note("PlantBeds.SetM2Only", e); return false; }
        }

        /// <summary>The tag option's read. Off by default.</summary>
        public static bool TagOptionOn()
        {
            try { return Db.GetSetting(TagKey) == "1"; }
            catch { return false; }
        }

        /// <summary>The count for one register row, from its beds and its plant's facts.</summary>
        public static Count ForRow(CountRow cr)
        {
            // A row with no bed text gets State.None without reading the plant's facts.
            if (cr == null || string.IsNullOrEmpty(cr.PlantBeds)) return new Count();
            Facts f = FactsOf(cr.Id);
            return Of(Parse(cr.PlantBeds), f.PerM2, f.TouchingCrown, f.M2Only);
        }

        /// <summary>The same count for one bed.</summary>
        public static Count ForBed(string itemId, Bed bed)
        {
            if (bed == null) return new Count();
            Facts f = FactsOf(itemId);
            return Of(new List<Bed> { bed }, f.PerM2, f.TouchingCrown, f.M2Only);
        }

        /// <summary>Whether a block definition is softscape: its own domain, else the root of its category.</summary>
        public static bool IsSoft(BlockDef def, System.Collections.Generic.IDictionary<string, string> catName, System.Collections.Generic.IDictionary<string, string> parent)
        {
            if (def == null) return false;
            // A block's own domain, when set, decides alone; the category is only a fallback.
            if (!string.IsNullOrEmpty(def.Domain)) return def.Domain == "soft";
            if (string.IsNullOrEmpty(def.CategoryId) || catName == null) return false;
            string root = null;
            string p;
            // When the category has a known parent, the parent's name is used as the root.
            // Otherwise the category's own name is used.
            if (parent != null && parent.TryGetValue(def.CategoryId, out p) && p != null) catName.TryGetValue(p, out root);
            else catName.TryGetValue(def.CategoryId, out root);
            return Domain.FromRoot(root) == "soft";
        }

        /// <summary>A site run's way setting by its key; empty when unset or unreadable.</summary>
        public static Func<string, string> RunWay = delegate(string id) { try { return string.IsNullOrEmpty(id) ? "" : (Db.GetSetting(SiteElements.SiteBill.SettingKey(id)) ?? ""); } catch { return ""; } };

        /// <summary>One bed: its m², and for a Touching plant the crown and the plants laid out at it.</summary>
        public sealed class Bed
        {
            public double M2;
            public double Crown;
            /// <summary>
            /// -1 means not laid out. A count of 0 is a valid layout with no plants fitting.
            /// </summary>
            public int Touch = -1;

            public bool HasTouch
            {
                // Both a count and a positive crown are needed, so that a count cannot be matched
                // at a zero crown.
                get { return Touch >= 0 && Crown > 0; }
            }
        }

        /// <summary>One count and how it was made.</summary>
        public sealed class Count
        {
            public State State;
            public long Plants;
            public bool Estimated;
            public int Beds;
            public double M2;
            public double PerM2;
            public bool Touching;
            public double Crown;
            public string How = "";

            public bool Known
            {
                get { return State == State.Counted; }
            }
        }

        /// <summary>One takeoff line.</summary>
        public sealed class BoqLine
        {
            public double Qty;
            public string KeySuffix = "";
            public string Unit = "";
            public string Words = "";
        }

        /// <summary>One plant's facts.</summary>
        public sealed class Facts
        {
            public double PerM2;
            public double TouchingCrown;
            public bool M2Only;
        }

        public enum State
        {
            /// <summary>
            /// None is the default and means there was nothing to count.
            /// </summary>
            None = 0,
            Counted = 1,
            NoDensity = 2,
            AreaOnly = 3,
        }
    }
}
