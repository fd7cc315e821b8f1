/*
 * Builds the costing schedules for one schedule type from the drawing's count rows, the library
 * blocks and the categories. Car park, site figures and setting-out tables are handed to their own
 * builders. For the other types, Build first settles the columns. AvailableColumns lists them and
 * caches the list per project and length unit. The caller's or stored selection is used, and while
 * that selection is untouched WithPieces, WithPlants and the itemize helpers may add automatic
 * columns and save the new order. Each registered count row is then resolved to a block, filled
 * from item properties, variant values, sizes, light codes and CodeMap's codes, and put in a
 * section keyed by category, by application (APP prefix) or, after RegroupByHeads, by head (HEAD
 * prefix). Sections are ordered, a saved order is laid over them, and each becomes a header row
 * followed by its rows sorted by SortByCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Turns the drawing's count into the schedules handed out for costing:
    /// planting, paving, lighting, furniture and site elements, plus the
    /// blocks that are not in the library. Every column is optional: the
    /// designer picks the columns, and the order they pick is kept per
    /// project in settings.
    ///
    /// One row per count row that resolves to a library item; a row whose
    /// key matches no item is left out and counted in Unresolved. Codes come
    /// from CodeMap alone. Rows are grouped into sections, and each section's
    /// rows are sorted by code.
    /// </summary>
    public static class ScheduleBuilder
    {
        /// <summary>
        /// CarPark, SiteFigures and SettingOut never reach the count-row code: Build and
        /// AvailableColumns hand them to their own table classes. Unregistered is built from the
        /// count rows that have no registered item.
        /// </summary>
        public enum ScheduleType { Softscape, Hardscape, Lighting, SiteFurniture, Unregistered, CarPark, SiteFigures, SettingOut, SiteElements }

        /// <summary>
        /// Project setting holding "app" or "cat"; GroupsByApplication reads it, and any other
        /// value falls back to the code mode setting.
        /// </summary>
        public const string GroupKey = "sched_group";
        /// <summary>
        /// Prefix of an application section id: the section id is this prefix plus the trimmed
        /// application text, and SectionNameOf strips it off again. A row with no application gets
        /// the prefix alone, which reads as an empty name.
        /// </summary>
        private const string APP = "\u0003app:";
        /// <summary>
        /// Prefix of a head section id made by RegroupByHeads; Build cuts it off to get the heading
        /// words.
        /// </summary>
        internal const string HEAD = "\u0003head:";
        /// <summary>
        /// Heading printed for the application section whose name is empty.
        /// </summary>
        public const string NoApplicationSection = "— No Application Set —";
        /// <summary>
        /// Written into a row's application cell when the row is sectioned by application but its
        /// variant names none.
        /// </summary>
        public const string NoApplicationCell = "Not Set — Set Its Application";
        /// <summary>
        /// Hidden cell holding the row's variant key; HeadOfRow and SortByCode read it back.
        /// </summary>
        public const string VariantKeyCol = "__variant";
        /// <summary>
        /// PutNumbers writes the count, area and length keys as round-trip invariant strings, so
        /// exporters can read the numbers back without the display formatting.
        /// </summary>
        public const string QtyCountKey = "__qn";
        public const string QtyAreaKey = "__qa";
        public const string QtyLengthKey = "__ql";
        /// <summary>
        /// Written only when the row has a bed rule depth and its measure reads, from
        /// BedMulch.Volume.
        /// </summary>
        public const string QtyVolumeKey = "__qv";
        /// <summary>
        /// Set to "1" on a strip row whose run length came back approximate.
        /// </summary>
        public const string QtyApproxKey = "__qapprox";
        /// <summary>
        /// The strip row's area as a round-trip number, next to the formatted area in AreaColKey.
        /// </summary>
        public const string AreaNumberKey = "__qam2";
        /// <summary>
        /// A row's part name; SortByCode puts the plain row of the same code, block and variant
        /// before its part row.
        /// </summary>
        public const string PartKey = "__part";
        public const string RowIdKey = "__rowid";
        /// <summary>
        /// Present only on the section header rows Build adds, holding the heading text.
        /// </summary>
        public const string SectionKey = "__section";
        public const string HeaderKey = "__header";
        /// <summary>
        /// Newline-separated lines, each a tab-separated label, pieces, optional mark, dimensions
        /// and quantity; SubRows and LineWords read them back with SplitLine and SplitMore.
        /// </summary>
        public const string MixLinesKey = "__mixlines";
        /// <summary>
        /// Set on each sub row SubRows makes, naming its parent code (or "mix"), mark and label.
        /// </summary>
        public const string SubLineKey = "__subline";
        public const string AreaColKey = "area_m2";
        /// <summary>
        /// Project flags set to "1" once Pieces, or Length and Cutting List, have been added
        /// automatically; once set, a column the user later removes is not added back.
        /// </summary>
        internal const string PiecesShownKey = "sched_pieces_auto";
        internal const string EdgesShownKey = "sched_edges_auto";
        /// <summary>
        /// Heading of the section for items whose category is on none of the project's lists but
        /// whose domain matches the schedule.
        /// </summary>
        public const string OffShelfSection = "Not on This Project's Shelves";
        /// <summary>
        /// Section id of the off-shelf group; Build moves it to the end of the section order.
        /// </summary>
        internal const string OffShelfKey = "\u0004offshelf";

        /// <summary>Per-build memo of each paving row's tile look.</summary>
        [ThreadStatic] private static Dictionary<string, Core.Lay.TileLook> _tileLooks;

        /// <summary>Per-build memo of each lighting block's code list.</summary>
        [ThreadStatic] private static Dictionary<string, List<LightVariant>> _lightCodeCache;

        /// <summary>
        /// Bracketed units such as "(mm)" that Head leaves in lower case.
        /// </summary>
        private static readonly HashSet<string> UnitWords = new HashSet<string>(StringComparer.Ordinal) { "m", "mm", "cm", "in", "ft" };
        /// <summary>
        /// Preview path per block name, case-insensitive. The thumbnail job also stores a null
        /// result, so a block whose preview failed is not queued again until
        /// ClearUnregisteredPreviews runs.
        /// </summary>
        private static readonly Dictionary<string, string> UnregCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Column lists per schedule type, valid only for the project and length unit held in
        /// _colCacheJob.
        /// </summary>
        private static readonly Dictionary<ScheduleType, List<Column>> ColCache = new Dictionary<ScheduleType, List<Column>>();

        /// <summary>The settings key that holds a type's hand-set section order.</summary>
        public static string SectionOrderKey(ScheduleType type, bool byApp)
        {
            // For example, Hardscape grouped by application gives "sched_secorder_Hardscape_app",
            // and by category "sched_secorder_Hardscape_cat".
            return "sched_secorder_" + type + (byApp ? "_app" : "_cat");
        }

        /// <summary>The saved section order first (only sections that still exist),
        /// then every other section in the order the counts gave.</summary>
        private static List<string> ApplyManualOrder(ScheduleType type, bool byApp, List<string> fallback)
        {
            string saved = Db.GetSetting(SectionOrderKey(type, byApp));
            if (string.IsNullOrEmpty(saved)) return fallback;
            List<string> order = new List<string>();
            // Saved ids that no longer name a section are dropped, and a repeated id counts once.
            // With saved "B, X, A" and fallback [A, B, C], this loop yields [B, A].
            foreach (string id in saved.Split(new[] { '\u0001' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (fallback.Contains(id) && !order.Contains(id)) order.Add(id);
            }
            // Sections the saved order does not mention keep their computed order after the saved
            // ones, so the example ends as [B, A, C].
            foreach (string id in fallback)
            {
                if (!order.Contains(id)) order.Add(id);
            }
            return order;
        }

        /// <summary>The head a paving row stands under.</summary>
        internal static string HeadOfRow(ScheduleType type, Dictionary<string, Cell> row)
        {
            // Reads the hidden block and variant cells that Build writes on each count row; a row
            // without a block goes under "Not Set Yet".
            string block = CellText(row, "__block");
            string variant = CellText(row, VariantKeyCol);
            if (string.IsNullOrEmpty(block)) return "Not Set Yet";
            // Site elements take their head from the variant's key word and the shelf of the
            // block's item; paving takes it from the variant's key word alone.
            if (type == ScheduleType.SiteElements)
                return Libraries.SiteHead(HardKind.KeyWord(variant), HardKind.Shelf(HardKind.ShelfOfItem(block)));
            return UseHead(variant);
        }

        internal static string UseHead(string variantKey)
        {
            // The canonical word for the variant's key word. An empty result falls back to the
            // same "Not Set Yet" literal that Build's head ordering and HeadWords test for.
            string head = WhatIsIt.Canon(HardKind.KeyWord(variantKey));
            return head.Length != 0 ? head : "Not Set Yet";
        }

        /// <summary>The one unit every row of a section bills in, or empty when
        /// the rows disagree or a quantity does not read.</summary>
        internal static string HeadUnit(IEnumerable<Dictionary<string, Cell>> rows)
        {
            // Stays null until the first row is read, so an empty or null row list returns "".
            string unit = null;
            foreach (Dictionary<string, Cell> row in rows ?? Enumerable.Empty<Dictionary<string, Cell>>())
            {
                // Skips a leading "≈" and spaces, takes the figure as one non-space run, and
                // captures the next word up to a space or a middle dot. "12.5 m² · 40 no." gives
                // "m²", "≈ 3.2 m" gives "m", and "— m²" still gives "m²".
                Match m = Regex.Match(CellText(row, "qty") ?? "", "^[≈\\s]*\\S+\\s+([^\\s·]+)");
                // A single row whose quantity does not match empties the result for the whole
                // section, as does one that disagrees on the unit.
                if (!m.Success) return "";
                string u = m.Groups[1].Value;
                if (unit == null) unit = u;
                else if (!string.Equals(unit, u, StringComparison.Ordinal)) return "";
            }
            return unit ?? "";
        }

        private static string HeadWords(ScheduleType type, string head, List<Dictionary<string, Cell>> rows)
        {
            // Only paving heads get the unit appended, and never the "Not Set Yet" head. For
            // example, a head "Paving" whose rows all bill in m² reads "Paving · m²".
            if (type != ScheduleType.Hardscape || head == "Not Set Yet") return head;
            string unit = HeadUnit(rows);
            return unit.Length != 0 ? head + " · " + unit : head;
        }

        /// <summary>Regroups every row under its head; the off-shelf pile keeps
        /// its own group.</summary>
        private static void RegroupByHeads(ScheduleType type, Dictionary<string, List<Dictionary<string, Cell>>> groups,
            Dictionary<string, Category> groupCat)
        {
            // Rebuilds groups keyed by HEAD plus the row's head, pooling rows from every category
            // or application group. The off-shelf group is carried over whole.
            var byHead = new Dictionary<string, List<Dictionary<string, Cell>>>();
            foreach (KeyValuePair<string, List<Dictionary<string, Cell>>> g in groups)
            {
                if (g.Key == OffShelfKey)
                {
                    byHead[g.Key] = g.Value;
                    continue;
                }
                foreach (Dictionary<string, Cell> row in g.Value)
                {
                    string head;
                    // A head that throws is logged and the row is kept under "Not Set Yet" rather
                    // than dropped.
                    try { head = HeadOfRow(type, row); }
                    catch (Exception ex)
                    {
                        Fault.Note("ScheduleBuilder — a row's head was not read; it stands under Not Set Yet", ex);
                        head = "Not Set Yet";
                    }
                    List<Dictionary<string, Cell>> list;
                    if (!byHead.TryGetValue(HEAD + head, out list))
                        byHead[HEAD + head] = list = new List<Dictionary<string, Cell>>();
                    list.Add(row);
                }
            }
            // The off-shelf category is read before the clear, because both dictionaries are
            // emptied and refilled in place so that the caller's references see the new keys.
            Category offCat;
            groupCat.TryGetValue(OffShelfKey, out offCat);
            groups.Clear();
            groupCat.Clear();
            foreach (KeyValuePair<string, List<Dictionary<string, Cell>>> g in byHead)
            {
                groups[g.Key] = g.Value;
                // Head groups get a null category; Build then takes their heading from the key,
                // not from a category.
                groupCat[g.Key] = g.Key == OffShelfKey ? offCat : null;
            }
        }

        private static string SectionNameOf(string key, Dictionary<string, Category> byKey)
        {
            // An application key returns the text after the prefix, which may be empty; any other
            // key returns its category's name, or "" when no category is known.
            if (key != null && key.StartsWith(APP, StringComparison.Ordinal)) return key.Substring(APP.Length);
            Category cat;
            if (byKey == null || !byKey.TryGetValue(key ?? "", out cat) || cat == null) return "";
            return cat.Name ?? "";
        }

        /// <summary>House order: planting, paving, site elements, lighting, furniture, then the rest.</summary>
        public static List<ScheduleType> InOrder()
        {
            // The result starts with the five listed types; the rest follow in declaration order,
            // so the full list is Softscape, Hardscape, SiteElements, Lighting, SiteFurniture,
            // Unregistered, CarPark, SiteFigures, SettingOut.
            List<ScheduleType> order = new List<ScheduleType>
            {
                ScheduleType.Softscape, ScheduleType.Hardscape, ScheduleType.SiteElements,
                ScheduleType.Lighting, ScheduleType.SiteFurniture,
            };
            foreach (ScheduleType t in Enum.GetValues(typeof(ScheduleType)))
            {
                if (!order.Contains(t)) order.Add(t);
            }
            return order;
        }

        public static bool IsHardLike(ScheduleType type)
        {
            // Site elements share paving's pieces, run, cutting list and area columns, its "hard"
            // domain and head sectioning.
            return type == ScheduleType.Hardscape || type == ScheduleType.SiteElements;
        }

        /// <summary>Whether a paving schedule is sectioned by application rather than category.</summary>
        public static bool GroupsByApplication(ScheduleType type)
        {
            // Only paving can be sectioned by application. An explicit "app" or "cat" setting
            // wins; otherwise the "appnum" code mode turns it on.
            if (type != ScheduleType.Hardscape) return false;
            string mode = Db.GetSetting(GroupKey);
            if (mode == "app") return true;
            if (mode == "cat") return false;
            return Db.GetSetting("hs_code_mode") == "appnum";
        }

        internal static long PutPlants(Dictionary<string, Cell> row, CountRow cr)
        {
            // Looks up the row's bed count, then writes the cells through the overload below.
            PlantBeds.Count pc = PlantBeds.ForRow(cr);
            return PutPlants(row, pc);
        }

        /// <summary>Writes a row's plants cell and returns the plants it adds to the total.</summary>
        internal static long PutPlants(Dictionary<string, Cell> row, PlantBeds.Count pc)
        {
            // The plants text is written whatever the state; the number and amber keys are cleared
            // first, so a row that is rebuilt does not keep the values of an earlier count.
            row["plants"] = Cell.T(PlantBeds.CellText(pc));
            row.Remove("__qp");
            row.Remove("__plants_amber");
            // A null count writes only the text and adds 0 to the total.
            if (pc == null) return 0;
            // A bed with no density is flagged amber; only a fully counted bed stores its number
            // and adds its plants to TotalPlants.
            if (pc.State == PlantBeds.State.NoDensity) row["__plants_amber"] = Cell.T("1");
            if (pc.State != PlantBeds.State.Counted) return 0;
            row["__qp"] = Cell.T(pc.Plants.ToString(CultureInfo.InvariantCulture));
            return pc.Plants;
        }

        /// <summary>The row's raw quantities, for the exporters that write numbers.</summary>
        private static void PutNumbers(Dictionary<string, Cell> row, double n, double a, double l, bool shows = true)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The count is always written; when the measure does not read (shows false), the area
            // and length keys are blank and not zero, so exporters can tell an unread figure from
            // a real 0.
            row[QtyCountKey] = Cell.T(n.ToString("R", inv));
            row[QtyAreaKey] = Cell.T(shows ? BillUnits.Area(a).ToString("R", inv) : "");
            row[QtyLengthKey] = Cell.T(shows ? BillUnits.Len(l).ToString("R", inv) : "");
        }

        /// <summary>One value out of a "key=value;key=value" row string.</summary>
        public static string CellOfRowValue(string rowValue, string cell)
        {
            // Reads key=value pairs separated by ';'. For "code=P1;qty=4" and "qty", the value is
            // "4".
            if (string.IsNullOrEmpty(rowValue) || string.IsNullOrEmpty(cell)) return "";
            string tag = cell + "=";
            // The key matches only at the start or right after a ';'. This keeps "qty" from
            // matching inside "xqty=".
            int at = rowValue.StartsWith(tag, StringComparison.Ordinal) ? 0 : -1;
            if (at < 0)
            {
                int mid = rowValue.IndexOf(";" + tag, StringComparison.Ordinal);
                if (mid < 0) return "";
                at = mid + 1;
            }
            int start = at + tag.Length;
            int end = rowValue.IndexOf(';', start);
            // The value runs to the next ';' or to the end, trimmed; an absent key or empty input
            // returns "".
            return (end < 0 ? rowValue.Substring(start) : rowValue.Substring(start, end - start)).Trim();
        }

        /// <summary>A header in the schedule's casing. A trailing bill unit and
        /// bracketed units keep their own case.</summary>
        public static string Head(string s, Casing c)
        {
            s = s ?? "";
            // A trailing " · unit" is split off only when it is a bill unit, then cased apart and
            // re-attached as is: "paving · m²" becomes "Paving · m²" in title casing and "PAVING ·
            // m²" in upper casing.
            int unitAt = s.LastIndexOf(" · ", StringComparison.Ordinal);
            // The index must be above 0, so a string that starts with " · " is not split.
            if (unitAt > 0 && IsBillUnit(s.Substring(unitAt + 3)))
                return Head(s.Substring(0, unitAt), c) + s.Substring(unitAt);
            if (c == Casing.Upper) return s.ToUpperInvariant();
            // Title casing capitalises the first letter of each space-separated word, for example
            // "mature height (m)" becomes "Mature Height (m)".
            string[] words = s.Split(' ');
            bool first = true;
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i];
                // The test runs before first is cleared, so the first word that has a letter is
                // always capitalised, even if TitleCase counts it as small.
                if (!first && TitleCase.IsSmall(w)) continue;
                if (w.Any(char.IsLetter)) first = false;
                // Words with ² or ³ and bracketed unit words such as "(mm)" keep their case.
                if (w.IndexOf('²') >= 0 || w.IndexOf('³') >= 0) continue;
                if (w.Length >= 3 && w[0] == '(' && w[w.Length - 1] == ')' && UnitWords.Contains(w.Substring(1, w.Length - 2))) continue;
                // The first letter is raised, not the first character, so "(left" becomes "(Left".
                for (int j = 0; j < w.Length; j++)
                {
                    if (char.IsLetter(w[j]))
                    {
                        words[i] = w.Substring(0, j) + char.ToUpperInvariant(w[j]) + w.Substring(j + 1);
                        break;
                    }
                }
            }
            return string.Join(" ", words);
        }

        private static bool IsBillUnit(string u)
        {
            // The input is trimmed before the match; any other text, including "M²" or "mm", is
            // not a bill unit.
            switch ((u ?? "").Trim())
            {
                case "m²":
                case "m³":
                case "SF":
                case "LF":
                case "CY":
                case "EA":
                case "m":
                case "no.":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A row's mix lines as indented rows of their own: the line's
        /// label in the name column, its pieces in the pieces (or qty) column.</summary>
        public static List<Dictionary<string, Cell>> SubRows(IDictionary<string, Cell> row, IList<Column> columns)
        {
            // A row with no mix lines, or null input, yields an empty list.
            List<Dictionary<string, Cell>> subs = new List<Dictionary<string, Cell>>();
            Cell mix;
            if (row == null || columns == null || !row.TryGetValue(MixLinesKey, out mix) || mix == null || string.IsNullOrEmpty(mix.Text))
                return subs;
            // The name goes in the first of these columns that the table has; failing all five, in
            // the first text column other than code, qty and pieces. With no text column at all
            // the label is not placed.
            string nameKey = null;
            foreach (string k in new[] { "name", "material", "botanical_name", "common_name", "desc" })
            {
                if (columns.Any(c => c.Key == k))
                {
                    nameKey = k;
                    break;
                }
            }
            if (nameKey == null)
            {
                Column first = columns.FirstOrDefault(c => c.Kind == CellKind.Text && c.Key != "code" && c.Key != "qty" && c.Key != "pieces");
                if (first != null) nameKey = first.Key;
            }
            bool hasPieces = columns.Any(c => c.Key == "pieces");
            // Pieces go in the pieces column when the table has one, else into qty with the count
            // word appended; with neither, they are not shown.
            string countKey = hasPieces ? "pieces" : columns.Any(c => c.Key == "qty") ? "qty" : null;
            Cell codeCell;
            string code = row.TryGetValue("code", out codeCell) && codeCell != null && !string.IsNullOrEmpty(codeCell.Text) ? codeCell.Text : "";
            // When the table has a Mark column the mark goes there; otherwise it is prefixed to
            // the label.
            bool markColumn = columns.Any(c => c.Key == "pieces_every");
            foreach (string line in mix.Text.Split('\n'))
            {
                string label, pcs, mark;
                // Lines that SplitLine rejects, such as blank lines or lines with no tab, are
                // skipped.
                if (!SplitLine(line, out label, out pcs, out mark)) continue;
                Dictionary<string, Cell> sub = new Dictionary<string, Cell>();
                foreach (Column col in columns)
                {
                    // Every text column starts blank, so each sub row holds a value for every text
                    // column the table shows.
                    if (col.Kind == CellKind.Text) sub[col.Key] = Cell.T("");
                }
                // For the line "Buff\t120\tA" on row P3 with a pieces column and no Mark column:
                // name "A · Buff", pieces "120", and SubLineKey "P3 · A · Buff".
                string text = mark.Length > 0 && !markColumn ? mark + " · " + label : label;
                if (nameKey != null) sub[nameKey] = Cell.T(text);
                if (markColumn && mark.Length > 0) sub["pieces_every"] = Cell.T(mark);
                if (countKey != null && pcs.Trim().Length > 0)
                    sub[countKey] = Cell.T(hasPieces ? pcs : pcs + " " + Tables.TableFace.CountWord);
                string dims, qty;
                // With five fields, the dimensions go to their own column if the table has one,
                // else onto the name; the quantity goes to qty only when that column exists.
                if (SplitMore(line, out dims, out qty))
                {
                    if (dims.Length > 0)
                    {
                        if (columns.Any(c => c.Key == "dimensions")) sub["dimensions"] = Cell.T(dims);
                        else if (nameKey != null) sub[nameKey] = Cell.T(text + " · " + dims);
                    }
                    if (qty.Length > 0 && columns.Any(c => c.Key == "qty")) sub["qty"] = Cell.T(qty);
                }
                // A row with no code names its sub lines with "mix".
                sub[SubLineKey] = Cell.T((code.Length > 0 ? code : "mix") + " · " + (mark.Length > 0 ? mark + " · " : "") + label);
                subs.Add(sub);
            }
            return subs;
        }

        /// <summary>The fourth and fifth tab fields of a mix line: dimensions and quantity.</summary>
        private static bool SplitMore(string line, out string dims, out string qty)
        {
            // Outputs are empty unless the line has at least five tab fields. For
            // "Buff\t120\tA\t600 × 300\t12 m²", dims is "600 × 300" and qty is "12 m²".
            dims = qty = "";
            string[] parts = (line ?? "").Split('\t');
            if (parts.Length < 5) return false;
            dims = parts[3].Trim();
            qty = parts[4].Trim();
            return true;
        }

        /// <summary>A mix line's label, pieces and optional mark.</summary>
        private static bool SplitLine(string line, out string label, out string pcs, out string mark)
        {
            // Needs at least two tab fields and a non-empty first field. The label is kept as
            // written, the mark is trimmed, and the pieces field is returned untrimmed.
            label = pcs = mark = "";
            if (string.IsNullOrEmpty(line)) return false;
            string[] parts = line.Split('\t');
            if (parts.Length < 2 || parts[0].Length == 0) return false;
            label = parts[0];
            pcs = parts[1];
            mark = parts.Length > 2 ? parts[2].Trim() : "";
            return true;
        }

        /// <summary>A row's pieces and mix lines as plain sentences.</summary>
        public static List<string> LineWords(IDictionary<string, Cell> row)
        {
            // Null row gives an empty list; the pieces cell, when not blank, comes first as
            // "Pieces …".
            List<string> words = new List<string>();
            if (row == null) return words;
            Cell pieces;
            if (row.TryGetValue("pieces", out pieces) && pieces != null && !string.IsNullOrWhiteSpace(pieces.Text))
                words.Add("Pieces " + pieces.Text.Trim());
            Cell mix;
            if (!row.TryGetValue(MixLinesKey, out mix) || mix == null || string.IsNullOrEmpty(mix.Text)) return words;
            foreach (string line in mix.Text.Split('\n'))
            {
                string label, pcs, mark;
                if (!SplitLine(line, out label, out pcs, out mark)) continue;
                // "Buff\t120\tA\t600 × 300\t12 m²" becomes "A · Buff · 120 <count word> · 600 ×
                // 300 · 12 m²"; blank pieces, dimensions or quantity are left out with their
                // separators.
                string text = (mark.Length > 0 ? mark + " · " : "") + label;
                if (pcs.Trim().Length > 0) text = text + " · " + pcs.Trim() + " " + Tables.TableFace.CountWord;
                string dims, qty;
                if (SplitMore(line, out dims, out qty))
                    text = text + (dims.Length > 0 ? " · " + dims : "") + (qty.Length > 0 ? " · " + qty : "");
                words.Add(text);
            }
            return words;
        }

        /// <summary>One schedule column: its key, header, kind and width weight.</summary>
        public class Column
        {
            /// <summary>
            /// Key is what stored selections, rows and exporters use; Header is only the shown
            /// heading and may be rewritten per type or unit; Width is a relative weight.
            /// </summary>
            public string Key;
            public string Header;
            public CellKind Kind;
            public int Width;
        }

        /// <summary>
        /// One table cell. It may hold text, a picture path, symbol and hatch ids, or the swatch
        /// data Sc2Symbol fills for paving.
        /// </summary>
        public class Cell
        {
            public string Text;
            public string ImagePath;
            public string SymbolSource;
            /// <summary>Set on a cell that shows a hatch symbol; null on a plain symbol cell.</summary>
            public string HatchSymbolId;
            public string OverlayBlockId;
            public Core.Lay.LaySpec TileSpec;
            public double TileAngle;
            /// <summary>The coloured tile picture, when it is on file. ImagePath is the
            /// stroked ink when that is on file, else the coloured picture.</summary>
            public string ScreenImagePath;
            /// <summary>
            /// The plain symbol or hatch cell kept beside a tile picture; SymbolCell sets it, and
            /// Sc2Symbol writes the same swatch data to both.
            /// </summary>
            public Cell HatchCell;
            /// <summary>
            /// Swatch, unit sizes, going, soldier, ramp and colours are set only by Sc2Symbol, on
            /// the symbol cells of paving and site element rows.
            /// </summary>
            public Tables.SwatchKind Swatch;
            public double UnitL;
            public double UnitW;
            public double GoingMm;
            public bool Soldier;
            public bool Ramp;
            public List<string> Colours;
            /// <summary>The finish's tile look, when it has one. Null is not an error.</summary>
            public Core.Lay.TileLook TileLook;
            /// <summary>The furniture item and size behind a furniture size picture.</summary>
            public string FurnItemId;
            public string FurnSizeId;
            /// <summary>True when this cell carries a picture.</summary>
            public bool IsImage => ImagePath != null;

            /// <summary>A shallow copy of the cell; the lists are shared.</summary>
            public Cell Clone() { return (Cell)MemberwiseClone(); }

            /// <summary>
            /// Null text becomes "", so readers of T cells never see null Text.
            /// </summary>
            public static Cell T(string t) { return new Cell { Text = t ?? "" }; }
            /// <summary>
            /// A picture cell's Text stays null; CellText turns that into "".
            /// </summary>
            public static Cell Img(string p) { return new Cell { ImagePath = p }; }
            /// <summary>
            /// Defaults to "" and is set only where the row has an overlay hatch.
            /// </summary>
            public string OverlayVariantKey = "";
        }

        /// <summary>
        /// Rows is flat: each section contributes a header row carrying SectionKey, then its own
        /// rows. Sections lists the same sections in the same order, as id and heading pairs.
        /// </summary>
        public class Schedule
        {
            public ScheduleType Type;
            public string Title;
            public Casing HeaderCase;
            public List<Column> Columns = new List<Column>();
            public List<Dictionary<string, Cell>> Rows = new List<Dictionary<string, Cell>>();
            public List<KeyValuePair<string, string>> Sections = new List<KeyValuePair<string, string>>(); // section id -> heading
            /// <summary>
            /// Sum of Qty over the rows added, measured rows included; area and length totals are
            /// in bill units, not raw metres.
            /// </summary>
            public int TotalQty;
            /// <summary>Summed area in the bill's area unit.</summary>
            public double TotalAreaM2;
            /// <summary>A total that summed a figure off the drawing: the footer keeps
            /// its units and shows the figure as unread instead of as a number.</summary>
            public bool TotalUnread;
            /// <summary>Summed length in the bill's length unit.</summary>
            public double TotalLengthM;
            /// <summary>Plants in their beds — beside the row totals, never added into them.</summary>
            public long TotalPlants;
            /// <summary>
            /// Registered count rows whose key matched no block.
            /// </summary>
            public int Unresolved;

            /// <summary>True when at least one column is a picture column.</summary>
            public bool HasImages { get { return Columns.Any(c => c.Kind != CellKind.Text); } }

            // Count · area · length · plants, each with its unit's word.
            public string TotalText
            {
                get
                {
                    // A total of zero or less is left out. For example, 1234 items and an area of
                    // 56.78 read "1,234 <count word> · 56.8 <area word>"; with no parts, "0 <count
                    // word>".
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    List<string> parts = new List<string>();
                    if (TotalQty > 0) parts.Add(TotalQty.ToString("N0", inv) + " " + Tables.TableFace.CountWord);
                    if (TotalAreaM2 > 0) parts.Add(TotalFig(TotalAreaM2) + " " + BillUnits.AreaWord());
                    if (TotalLengthM > 0) parts.Add(TotalFig(TotalLengthM) + " " + BillUnits.LenWord());
                    if (TotalPlants > 0) parts.Add(TotalPlants.ToString("N0", inv) + " plants in beds");
                    return parts.Count == 0 ? "0 " + Tables.TableFace.CountWord : string.Join(" · ", parts.ToArray());
                }
            }

            private string TotalFig(double v)
            {
                // Shows "—" for area and length whenever a row's measure was unread or BillUnits
                // reports unread, rather than a sum that leaves figures out.
                return TotalUnread || BillUnits.Unread() ? "—" : ScheduleBuilder.FmtMeasure(v);
            }

            public string TotalShort
            {
                get
                {
                    // Same parts as TotalText, but the count has no unit word and plants read "in
                    // beds".
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    List<string> parts = new List<string>();
                    if (TotalQty > 0) parts.Add(TotalQty.ToString("N0", inv));
                    if (TotalAreaM2 > 0) parts.Add(TotalFig(TotalAreaM2) + " " + BillUnits.AreaWord());
                    if (TotalLengthM > 0) parts.Add(TotalFig(TotalLengthM) + " " + BillUnits.LenWord());
                    if (TotalPlants > 0) parts.Add(TotalPlants.ToString("N0", inv) + " in beds");
                    return parts.Count == 0 ? "0" : string.Join(" · ", parts.ToArray());
                }
            }
        }

        public enum Casing { Title, Upper }
        public enum CellKind { Text, Photo, Symbol }

        /// <summary>The schedule type's name as a title.</summary>
        public static string TypeName(ScheduleType t)
        {
            // Types not listed use their enum name, for example "Softscape" or "Lighting".
            if (t == ScheduleType.SiteFurniture) return "Site Furniture";
            if (t == ScheduleType.SiteElements) return "Site Elements";
            if (t == ScheduleType.Unregistered) return "Unregistered";
            if (t == ScheduleType.SiteFigures) return "Site Figures";
            if (t == ScheduleType.SettingOut) return "Setting-Out Points";
            if (t == ScheduleType.CarPark) return "Car Park";
            return t.ToString();
        }

        /// <summary>One column's definition, for the built-in entries.</summary>
        private static Column Col(string k, string h, CellKind kind, int w)
        {
            // Builds one Column from its four fields.
            return new Column { Key = k, Header = h, Kind = kind, Width = w };
        }

        private static string UnregisteredPreview(string blockName)
        {
            // Blank names get no preview. A name seen before returns its cached result, which may
            // be null.
            if (string.IsNullOrWhiteSpace(blockName)) return null;
            string hit;
            if (UnregCache.TryGetValue(blockName, out hit)) return hit;

            string name = blockName;
            // A first request queues the thumbnail job and returns null, so the picture appears on
            // a later build once the job has stored its path.
            ThumbQueue.Request(
                "unreg:" + name,
                delegate
                {
                    string result = null;
                    // Any exception from the preview service is stored as null, so that block is
                    // not retried until the cache is cleared.
                    try { result = ThumbnailService.EnsureBlockNamePreview(name); }
                    catch { result = null; }
                    UnregCache[name] = result;
                    return result;
                });
            return null;
        }

        /// <summary>Drop the unregistered-block preview cache. Called when a
        /// project opens, because block previews live in a project-scoped folder.</summary>
        public static void ClearUnregisteredPreviews()
        {
            // Empties the preview cache so previews are looked up again on the next build.
            UnregCache.Clear();
        }

        /// <summary>Drop the column list cache. Called when a project opens.</summary>
        public static void ClearColumnCache()
        {
            ColCache.Clear();
            // Nulling the job key as well makes the next AvailableColumns call rebuild the lists
            // whatever project and unit it sees.
            _colCacheJob = null;
        }

        /// <summary>The project and length unit the cached column lists were built for.</summary>
        private static string _colCacheJob;

        /// <summary>Every column the field picker lists. The list is built once per
        /// (project, length unit) and kept: a change of project or unit clears it.</summary>
        public static List<Column> AvailableColumns(ScheduleType type, List<Category> cats)
        {
            // The cache key is project id plus the length unit, for example "p42|mm"; if reading
            // the project throws, the project part is "".
            string job = "";
            try { job = Db.CurrentProjectId(); }
            catch { }
            job = job + "|" + SizeUnit();
            // "\0" stands in for no key yet, so the first call always clears and records the key.
            // A later change of project or unit drops every cached list.
            if (!string.Equals(_colCacheJob ?? "\0", job, StringComparison.Ordinal))
            {
                ColCache.Clear();
                _colCacheJob = job;
            }
            // These three types are rebuilt by their own classes on every call and never enter the
            // cache.
            if (type == ScheduleType.CarPark)
            {
                return Core.CarParks.CarParkTakeoff.Columns();
            }
            if (type == ScheduleType.SiteFigures)
            {
                return Core.SiteUse.SiteFiguresTable.Columns(null);
            }
            if (type == ScheduleType.SettingOut)
            {
                return LandscapeSuite.Drawing.SetOut.SetOutRead.Columns();
            }
            List<Column> hit;
            // The cached list is returned as is, so callers share one list per type; Sc2Headers
            // wrote its headers at build time.
            if (ColCache.TryGetValue(type, out hit)) return hit;
            List<Column> built = AvailableColumnsUncached(type, cats);
            ColCache[type] = built;
            return built;
        }

        private static List<Column> AvailableColumnsUncached(ScheduleType type, List<Category> cats)
        {
            // Image, code and symbol always lead the list, in that order.
            List<Column> list = new List<Column>
            {
                Col("image", "Image", CellKind.Photo, 12),
                Col("code", "Code", CellKind.Text, 8),
                Col("symbol", "Symbol", CellKind.Symbol, 10),
            };
            // Field columns come from the type's root categories and their direct children, in
            // category order and then each category's field order.
            HashSet<string> roots = TypeCatIds(type, cats);
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Column c in list) added.Add(c.Key);
            // Folded into the mature height and spread cells, never columns of their own.
            added.Add("height_text");
            added.Add("spread_text");
            added.Add("mature_height_min_m");
            added.Add("mature_spread_min_m");
            foreach (string catId in roots)
            {
                foreach (CategoryField f in Db.GetCategoryFields(catId))
                {
                    // Price fields never become columns. A key already taken, compared without
                    // case, keeps its first definition.
                    if (CardLaw.IsPriceField(f.Key)) continue;
                    if (added.Add(f.Key))
                        list.Add(new Column { Key = f.Key,
                            Header = string.Equals(f.Key, "water_group", StringComparison.Ordinal)
                                ? "Water need" : SizeHeader(f.Label, f.Key, SizeUnit()),
                            Kind = CellKind.Text, Width = 12 });
                }
            }
            // The standard columns below are added only when no category field already uses the
            // key; most of them apply only to the types named in their conditions.
            if (added.Add("name")) list.Add(new Column { Key = "name", Header = "Name", Kind = CellKind.Text, Width = 22 });
            if (added.Add("desc")) list.Add(new Column { Key = "desc", Header = "Description", Kind = CellKind.Text, Width = 28 });
            if (added.Add("qty")) list.Add(new Column { Key = "qty", Header = "Qty", Kind = CellKind.Text, Width = 6 });
            if (IsHardLike(type) && added.Add("pieces")) list.Add(new Column { Key = "pieces", Header = "Pieces", Kind = CellKind.Text, Width = 12 });
            if (type == ScheduleType.Softscape && added.Add("plants")) list.Add(new Column { Key = "plants", Header = "Plants", Kind = CellKind.Text, Width = 8 });
            if (IsHardLike(type) && added.Add("run")) list.Add(new Column { Key = "run", Header = "Length", Kind = CellKind.Text, Width = 10 });
            if (IsHardLike(type) && added.Add("cutlist")) list.Add(new Column { Key = "cutlist", Header = "Cutting List", Kind = CellKind.Text, Width = 30 });
            if (IsHardLike(type) && added.Add("runs")) list.Add(new Column { Key = "runs", Header = "Every Run", Kind = CellKind.Text, Width = 40 });
            if (type == ScheduleType.SiteFurniture && added.Add("seats")) list.Add(new Column { Key = "seats", Header = "Seats", Kind = CellKind.Text, Width = 8 });
            if (type == ScheduleType.SiteFurniture && added.Add("seats_all")) list.Add(new Column { Key = "seats_all", Header = "Seats in All", Kind = CellKind.Text, Width = 10 });
            if (type == ScheduleType.SiteFurniture && added.Add("provides")) list.Add(new Column { Key = "provides", Header = "Provides", Kind = CellKind.Text, Width = 12 });
            if (type == ScheduleType.SiteFurniture && added.Add("pieces_every")) list.Add(new Column { Key = "pieces_every", Header = "Mark", Kind = CellKind.Text, Width = 44 });
            if (type == ScheduleType.SiteFurniture && added.Add("size")) list.Add(new Column { Key = "size", Header = "Size", Kind = CellKind.Text, Width = 14 });
            // The area header carries the current area word, so it changes with the bill unit;
            // that is one reason the cache is keyed on the unit.
            if (IsHardLike(type) && added.Add(AreaColKey)) list.Add(new Column { Key = AreaColKey, Header = "Area " + BillUnits.AreaWord(), Kind = CellKind.Text, Width = 10 });
            // The project's own columns for the type's domain come last; price keys and keys
            // already present are skipped.
            foreach (Db.OwnColumn oc in Db.OwnColumns(DomainOf(type)))
            {
                if (CardLaw.IsPriceField(oc.Key)) continue;
                if (added.Add(oc.Key)) list.Add(new Column { Key = oc.Key, Header = oc.Header(), Kind = CellKind.Text, Width = 14 });
            }

            // Per-type headings are written last, so they win over the field labels.
            Sc2Headers(type, list, SizeUnit());
            return list;
        }

        /// <summary>Per-type headers. The column KEYS never change -- every stored
        /// picker list and the exporters read them; only the heading does.</summary>
        internal static void Sc2Headers(ScheduleType type, List<Column> list, string sizeUnit)
        {
            // For planting, every column goes through SizeHeading and keeps its header when that
            // returns null; paving, lighting and furniture rename only the keys listed. A null
            // column or key is skipped.
            if (list == null) return;
            foreach (Column c in list)
            {
                if (c == null || c.Key == null) continue;
                string head = null;
                if (type == ScheduleType.Softscape)
                {
                    head = Tables.TableFace.SizeHeading(c.Key, sizeUnit);
                }
                else if (IsHardLike(type))
                {
                    if (c.Key == "dimensions") head = Tables.TableFace.DimensionsHeader;
                    else if (c.Key == "name") head = "Item";
                    else if (c.Key == "laying_pattern") head = "Pattern";
                }
                else
                {
                    if (type == ScheduleType.Lighting)
                    {
                        if (c.Key == "brand") head = "Brand";
                        else if (c.Key == "family") head = "Model No.";
                        else if (c.Key == "wattage") head = "Watt";
                        else if (c.Key == "colour_temp") head = "Colour Temp";
                        else if (c.Key == "beam_angle") head = "Beam";
                        else if (c.Key == "ip_rating") head = "IP";
                        else if (c.Key == "mounting") head = "Mounting";
                    }
                    else if (type == ScheduleType.SiteFurniture)
                    {
                        if (c.Key == "material") head = "Materials";
                        else if (c.Key == "finish") head = "Finish";
                        else if (c.Key == "brand") head = "Brand";
                    }
                }
                if (head != null) c.Header = head;
            }
        }

        /// <summary>
        /// Site elements share the "hard" domain with paving; types with no domain give "".
        /// </summary>
        public static string DomainOf(ScheduleType type)
        {
            if (IsHardLike(type)) return "hard";
            if (type == ScheduleType.Softscape) return "soft";
            if (type == ScheduleType.Lighting) return "light";
            if (type == ScheduleType.SiteFurniture) return "furn";
            return "";
        }

        /// <summary>
        /// Any domain other than soft, light or furn maps to Hardscape, so "hard" comes back as
        /// Hardscape, never as SiteElements.
        /// </summary>
        public static ScheduleType TypeOfDomain(string domain)
        {
            if (domain == "soft") return ScheduleType.Softscape;
            if (domain == "light") return ScheduleType.Lighting;
            if (domain == "furn") return ScheduleType.SiteFurniture;
            return ScheduleType.Hardscape;
        }

        /// <summary>Add one column to this project's stored order for the type,
        /// when an order is stored and does not carry it yet. Idempotent.</summary>
        public static void ShowColumn(ScheduleType type, string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                // Without an open project nothing is stored.
                if (Db.GetCurrentProject() == null) return;
                string raw = Db.GetSetting("sched_order_" + type);
                if (string.IsNullOrEmpty(raw)) return; // no list yet -- default appears
                // The stored order is comma-separated column keys; an existing key, compared
                // without case, leaves it unchanged, and a new key is appended at the end.
                List<string> order = new List<string>(raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                foreach (string k in order) if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return;
                order.Add(key);
                Db.SetSetting("sched_order_" + type, string.Join(",", order.ToArray()));
            }
            catch (Exception ex) { Fault.Note("ScheduleBuilder.ShowColumn — the column was not put on the table", ex); }
        }

        /// <summary>The project's switch for listing every kerb run. Off is the default.</summary>
        public static bool ItemizeRuns()
        {
            // Only the exact value "1" turns it on; no project, or any exception, reads as off.
            try { return Db.GetCurrentProject() != null && Db.GetSetting("pj_kerb_itemize") == "1"; }
            catch { return false; }
        }

        public static void SetItemizeRuns(bool on)
        {
            // Without an open project the switch is not stored.
            if (Db.GetCurrentProject() == null) return;
            Db.SetSetting("pj_kerb_itemize", on ? "1" : "0");
        }

        public static bool ItemizePieces()
        {
            // Same rule as ItemizeRuns, under the "pj_piece_itemize" key.
            try { return Db.GetCurrentProject() != null && Db.GetSetting("pj_piece_itemize") == "1"; }
            catch { return false; }
        }

        public static void SetItemizePieces(bool on)
        {
            // Without an open project the switch is not stored.
            if (Db.GetCurrentProject() == null) return;
            Db.SetSetting("pj_piece_itemize", on ? "1" : "0");
        }

        /// <summary>When edge pieces were counted, the Length and Cutting List
        /// columns join the paving table once per project, after Pieces (which
        /// joins too when missing).</summary>
        private static List<string> WithEdges(List<CountRow> counts, List<string> selected,
            IDictionary<string, Column> byKey)
        {
            // The selection is returned unchanged unless both columns exist for the type and "run"
            // is not yet selected.
            if (!byKey.ContainsKey("run") || !byKey.ContainsKey("cutlist") || selected.Contains("run")) return selected;
            // Only rows whose edge tally is not a stones-by motif count as counted edge pieces.
            if (!counts.Exists(c => c != null && !string.IsNullOrEmpty(c.PiecesBy)
                && !Lay.LayMotif.IsStonesBy(c.PiecesBy))) return selected;
            // The once-per-project flag: after the first automatic insert, a user who removes
            // Length keeps it out.
            if (Db.GetSetting(EdgesShownKey) == "1") return selected;
            // Keys the type no longer has are dropped, and duplicates keep their first place.
            List<string> next = selected.Where(k => byKey.ContainsKey(k)).Distinct().ToList();
            // When Pieces is absent it goes right after qty, or at the end without qty, and the
            // Pieces flag is set too, so WithPieces will not add it a second time.
            if (!next.Contains("pieces"))
            {
                int qty = next.IndexOf("qty");
                next.Insert(qty >= 0 ? qty + 1 : next.Count, "pieces");
                Db.SetSetting(PiecesShownKey, "1");
            }
            int p = next.IndexOf("pieces");
            // Length goes right after Pieces, and Cutting List after Length unless it is already
            // placed elsewhere. For example [symbol, code, qty] becomes [symbol, code, qty,
            // pieces, run, cutlist].
            next.Insert(p + 1, "run");
            if (!next.Contains("cutlist")) next.Insert(p + 2, "cutlist");
            // The caller stores the new order under its own schedule type.
            Db.SetSetting(EdgesShownKey, "1");
            return next;
        }

        /// <summary>"Pieces" joins the table beside the quantity once per project,
        /// and only when pieces were actually counted. A column the user takes out
        /// afterwards stays out.</summary>
        private static List<string> WithPieces(ScheduleType type, List<CountRow> counts,
            List<string> selected, IDictionary<string, Column> byKey)
        {
            try
            {
                // Applies only to paving and site elements with counts, a Pieces column and an
                // open project.
                if (!IsHardLike(type) || counts == null || !byKey.ContainsKey("pieces")) return selected;
                if (Db.GetCurrentProject() == null) return selected;
                List<string> beforeEdges = selected;
                // The edge columns are tried first. A new list object from WithEdges means they
                // were added, and that order is saved under this type's key.
                selected = WithEdges(counts, selected, byKey);
                if (!ReferenceEquals(beforeEdges, selected))
                    Db.SetSetting("sched_order_" + type, string.Join(",", selected.ToArray()));
                // Pieces is added only when some row counted pieces, the column is not already
                // selected, and it was not added before in this project.
                if (selected.Contains("pieces") || !counts.Exists(c => c != null && c.Pieces > 0)) return selected;
                if (Db.GetSetting(PiecesShownKey) == "1") return selected;

                List<string> next = selected.Where(k => byKey.ContainsKey(k)).Distinct().ToList();
                // For example [symbol, code, name, qty, area_m2] becomes [symbol, code, name, qty,
                // pieces, area_m2]; without qty, Pieces goes at the end.
                int a = next.IndexOf("qty");
                next.Insert(a >= 0 ? a + 1 : next.Count, "pieces");
                Db.SetSetting("sched_order_" + type, string.Join(",", next.ToArray()));
                Db.SetSetting(PiecesShownKey, "1");
                return next;
            }
            catch (Exception ex)
            {
                // Any failure is logged and the selection as it stood after the edge step is used.
                Fault.Note("ScheduleBuilder.WithPieces — the Pieces column was not put on the table", ex);
                return selected;
            }
        }

        /// <summary>The plants column's place beside Qty: the new order, or null
        /// when nothing changes.</summary>
        internal static List<string> PlantsColumnOrder(List<string> selected, bool anyBed,
            bool shownBefore, ICollection<string> available)
        {
            // Pure function: null means leave the selection as is. That is the answer when no bed
            // exists, it was added before, the type has no plants column, or it is already
            // selected.
            if (selected == null || !anyBed || shownBefore) return null;
            if (available == null || !available.Contains("plants")) return null;
            if (selected.Contains("plants")) return null;
            // For example [symbol, code, qty, pot_size_cm] becomes [symbol, code, qty, plants,
            // pot_size_cm]; keys the type lacks are dropped first.
            List<string> next = selected.Where(k => available.Contains(k)).Distinct().ToList();
            int q = next.IndexOf("qty");
            next.Insert(q >= 0 ? q + 1 : next.Count, "plants");
            return next;
        }

        /// <summary>"Plants" joins the planting table once per project, when any
        /// counted row has beds.</summary>
        private static List<string> WithPlants(ScheduleType type, List<CountRow> counts,
            List<string> selected, IDictionary<string, Column> byKey)
        {
            try
            {
                // Planting only, with counts, a plants column and an open project.
                if (type != ScheduleType.Softscape || counts == null || !byKey.ContainsKey("plants")) return selected;
                if (Db.GetCurrentProject() == null) return selected;
                // Only registered rows with bed data count as having beds.
                bool anyBed = counts.Exists(c => c != null && c.Registered && !string.IsNullOrEmpty(c.PlantBeds));
                if (!anyBed || selected.Contains("plants")) return selected;

                // The once-per-project flag comes from "sched_plants_auto"; after a change, the
                // new order and the flag are both saved.
                List<string> next = PlantsColumnOrder(selected, anyBed,
                    Db.GetSetting("sched_plants_auto") == "1", byKey.Keys);
                if (next == null) return selected;
                Db.SetSetting("sched_order_" + type, string.Join(",", next.ToArray()));
                Db.SetSetting("sched_plants_auto", "1");
                return next;
            }
            catch (Exception ex)
            {
                // Any failure is logged and the selection is left as passed.
                Fault.Note("ScheduleBuilder.WithPlants — the Plants column was not put on the table", ex);
                return selected;
            }
        }

        public static List<string> DefaultSelection(ScheduleType type, List<Column> available)
        {
            // Site figures show every column; setting-out points keep their own default.
            if (type == ScheduleType.SiteFigures) return available.Select(c => c.Key).ToList();
            // Setting-out points take their own default selection, whatever columns are available.
            if (type == ScheduleType.SettingOut) return SetOut.SetOutTable.DefaultSelection();
            HashSet<string> have = new HashSet<string>(available.Select(c => c.Key));
            // The type's default keys in their own order, keeping only those the type actually
            // has.
            List<string> keys = DefaultKeys(type).Where(k => have.Contains(k)).ToList();
            // A project's own property column belongs on the table by default.
            foreach (var col in available)
                if (Db.IsOwnColumn(col.Key) && !keys.Contains(col.Key)) keys.Add(col.Key);
            return keys;
        }

        /// <summary>
        /// Planting, paving and site elements list only keys from category fields or the built-in
        /// columns; a key the type lacks is filtered out by DefaultSelection. Types without a case
        /// of their own, such as Unregistered, fall to the last list.
        /// </summary>
        internal static string[] DefaultKeys(ScheduleType type)
        {
            switch (type)
            {
                case ScheduleType.Softscape:
                    return new[] { "symbol", "code", "botanical_name", "common_name",
                        "install_height_m", "install_spread_m", "mature_height_m",
                        "mature_spread_m", "pot_size_cm", "qty", "plants" };
                case ScheduleType.Hardscape:
                    return new[] { "symbol", "code", "name", "colour", "laying_pattern",
                        "finish", "dimensions", "qty", AreaColKey, "pieces" };
                case ScheduleType.Lighting:
                    return new[] { "symbol", "code", "name", "brand", "family", "wattage",
                        "colour_temp", "beam_angle", "ip_rating", "mounting", "qty" };
                case ScheduleType.SiteFurniture:
                    return new[] { "symbol", "code", "name", "brand", "size", "material",
                        "finish", "qty", "seats", "seats_all", "provides" };
                case ScheduleType.SiteElements:
                    return new[] { "symbol", "code", "name", "colour", "finish", "dimensions",
                        "qty", AreaColKey };
                default:
                    return new[] { "image", "code", "symbol", "name", "desc", "qty" };
            }
        }

        /// <summary>True when this item belongs on THIS schedule though its
        /// category is not on the project's list: its domain is the schedule's.</summary>
        internal static bool OffShelfFor(ScheduleType type, BlockDef b,
            IDictionary<string, Category> catById, List<Category> cats)
        {
            // An item whose category is found in the project's categories is never off-shelf;
            // Build then leaves it off a type whose list lacks that category.
            if (b == null) return false;
            if (!string.IsNullOrEmpty(b.CategoryId) && catById != null
                && catById.ContainsKey(b.CategoryId)) return false;
            string dom;
            // Only the four domain types can have an off-shelf section; site elements and the rest
            // return false.
            switch (type)
            {
                case ScheduleType.Softscape: dom = "soft"; break;
                case ScheduleType.Hardscape: dom = "hard"; break;
                case ScheduleType.Lighting: dom = "light"; break;
                case ScheduleType.SiteFurniture: dom = "furn"; break;
                default: return false;
            }
            string d;
            // The domain is read from the block and the categories; a failure is logged and the
            // item is left off.
            try { d = Domain.Of(b, cats ?? new List<Category>()); }
            catch (Exception ex) { Fault.Note("ScheduleBuilder — the domain of an item off the project's shelves was not read", ex); return false; }
            return string.Equals(d, dom, StringComparison.Ordinal);
        }

        /// <summary>The root category names each schedule type reads.</summary>
        private static readonly Dictionary<ScheduleType, string[]> TypeRoots = new Dictionary<ScheduleType, string[]>
        {
            { ScheduleType.Softscape, new[] { "Softscape" } },
            { ScheduleType.Hardscape, new[] { "Hardscape" } },
            { ScheduleType.Lighting, new[] { "Lighting" } },
            { ScheduleType.SiteFurniture, new[] { "Furniture" } },
            { ScheduleType.SiteElements, new[] { "Site Elements" } },
        };

        /// <summary>Category ids that belong to a schedule type: the type's root
        /// categories and their direct children.</summary>
        private static HashSet<string> TypeCatIds(ScheduleType type, List<Category> cats)
        {
            // Types without roots, such as Unregistered, read no categories.
            string[] roots;
            if (!TypeRoots.TryGetValue(type, out roots) || roots == null) return new HashSet<string>();
            // Roots are top-level categories whose name matches one of the type's names, ignoring
            // case.
            HashSet<string> rootIds = new HashSet<string>(cats
                .Where(c => c.ParentId == null && roots.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                .Select(c => c.Id));
            // One level of children only: with root h1, child h2 under h1 and h3 under h2, the set
            // is {h1, h2}.
            return new HashSet<string>(cats
                .Where(c => rootIds.Contains(c.Id) || (c.ParentId != null && rootIds.Contains(c.ParentId)))
                .Select(c => c.Id));
        }

        /// <summary>Code per item + variant key, dealt by PlantCode.BuildMap from
        /// the registered items the count placed.</summary>
        public static Dictionary<string, string> CodeMap(ScheduleType type, List<CountRow> counts,
            List<BlockDef> blocks, List<Category> cats,
            string ignoreOverrideFor = null, string ignoreOverrideVariant = null,
            // Codes as if nothing were locked; nothing is stored.
            bool asIfUnassigned = false,
            // A caller that has loaded the lock passes it; otherwise it is loaded here.
            CodeLock lockOverride = null,
            Dictionary<string, BlockDef> idIndex = null,
            Dictionary<string, BlockDef> nameIndex = null,
            // Reading surfaces never write a lock.
            bool readOnly = false,
            CodeRuleSet rules = null)
        {
            // The live count behind the open drawing, when there is one.
            List<CountRow> bound = JobCount.BillRows();
            // A live count behind the open drawing takes precedence over the counts passed in; bed
            // mulch rules are applied to whichever list is used.
            List<CountRow> placed0 = bound ?? counts ?? new List<CountRow>();
            placed0 = BedMulch.ApplyProject(placed0, blocks, cats) ?? placed0;
            // Indexes the caller did not pass are built here: by name, the first block wins
            // (case-insensitive); by id, a later block with the same id replaces an earlier one.
            Dictionary<string, BlockDef> nameIdx = nameIndex ?? (blocks ?? new List<BlockDef>())
                .GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, BlockDef> idIx = idIndex;
            if (idIx == null)
            {
                idIx = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                foreach (BlockDef b in blocks ?? new List<BlockDef>())
                    if (b != null && !string.IsNullOrEmpty(b.Id)) idIx[b.Id] = b;
            }
            // Each registered row's key is resolved to its block; rows that resolve to nothing are
            // skipped and each block appears once.
            List<BlockDef> registeredDefs = placed0.Where(c => c != null && c.Registered).Select(c => CountEngine.DefForKeyHead(c.Key, idIx, nameIdx))
                .Where(bb => bb != null).Distinct().ToList();
            Dictionary<string, HashSet<string>> placedVariants = CountEngine.PlacedVariantsFromRows(placed0);
            Dictionary<string, string> ignoreOverride = null;
            // A passed lock is used as is. Otherwise asIfUnassigned gives CodeLock.Off, and
            // CodeLock.Load receives true only when writing is allowed, a live count is bound, the
            // job universe is active and no override is being ignored.
            CodeLock effLock = lockOverride;
            if (lockOverride == null)
                effLock = asIfUnassigned ? CodeLock.Off
                    : CodeLock.Load(!readOnly && bound != null && JobCount.IsJobUniverse
                        && ignoreOverrideFor == null);
            // The map is keyed by PlantCode.CodeKey of item id and variant key, as Build and
            // HostCode look codes up.
            Dictionary<string, string> map = PlantCode.BuildMap(registeredDefs, cats, ignoreOverride,
                ignoreOverrideFor, placedVariants, ignoreOverrideVariant, effLock, rules);
            // Commit runs on whichever lock was used, including a passed-in one.
            effLock.Commit();
            return map;
        }

        /// <summary>The length unit the size columns' headers and cells read in.</summary>
        internal static string SizeUnit()
        {
            // Build reads this once per build so headers and size cells use the same unit.
            return Core.Types.MadeUnits.Unit();
        }

        /// <summary>The header speaks the unit the table reads in: a size column's
        /// bracketed unit is replaced (or added) with the shown unit. The key is
        /// untouched; other columns keep their label.</summary>
        internal static string SizeHeader(string label, string key, string unit)
        {
            // Non-size keys, a null label or a null unit are returned as is.
            if (unit == null || !PlantUnits.IsSize(key) || label == null) return label;
            string trimmed = label.TrimEnd();
            string word = Core.Types.MadeUnits.WordOf(PlantUnits.ShownUnit(key, unit));
            // The first bracketed unit at the end of the label is replaced, ignoring case: "Height
            // (m)" becomes "Height (<shown unit word>)". A label with no bracket gets the bracket
            // appended.
            foreach (string suffix in new[] { "(m)", "(cm)", "(mm)", "(in)", "(ft)" })
            {
                if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return trimmed.Substring(0, trimmed.Length - suffix.Length).TrimEnd() + " (" + word + ")";
            }
            return trimmed + " (" + word + ")";
        }

        /// <summary>A size cell through the header's unit; a range is two sizes
        /// with its en dash.</summary>
        internal static string SizeCell(string text, string key, string unit)
        {
            // Non-size keys, blank text or a null unit are returned as is.
            if (unit == null || !PlantUnits.IsSize(key) || string.IsNullOrWhiteSpace(text)) return text;
            // Splits on a spaced en dash, so both ends of "2 – 4" are converted separately and
            // joined again with the same dash.
            string[] parts = text.Split(new[] { " – " }, StringSplitOptions.None);
            return string.Join(" – ", parts.Select(p => PlantUnits.Show(p.Trim(), key, unit)).ToArray());
        }

        /// <summary>A custom field's cell: a Colours field's stored colour ids
        /// become names. Not a colour field: unchanged.</summary>
        internal static string PropCellText(string key, string stored)
        {
            // A field of the Colours kind turns its stored ids into names; any other key returns
            // the stored text, or "" for null.
            PlantFields.Field pf = PlantFields.Get(key);
            if (pf != null && pf.Kind == PlantFields.Kind.Colours) return PlantOwnColour.Names(stored);
            return stored ?? "";
        }


        /// <summary>
        /// Returns one Schedule. selected is the column order (null or empty means the stored or
        /// default order); pictures false leaves image and symbol cells blank; thisSheetOnly skips
        /// the omitted rows; heads false turns off head sectioning for paving.
        /// </summary>
        public static Schedule Build(ScheduleType type, List<CountRow> counts, List<BlockDef> blocks,
            List<Category> cats, List<string> selected = null, bool pictures = true,
            bool thisSheetOnly = false, bool? heads = null)
        {
            // Car parks, site figures and setting-out points carry their own tables.
            if (type == ScheduleType.CarPark)
                return Core.CarParks.CarParkTakeoff.BuildSchedule(new Schedule { Type = type }, thisSheetOnly);
            // These two get a fresh Schedule from their own builders and skip everything below.
            if (type == ScheduleType.SiteFigures)
                return Core.SiteUse.SiteFiguresTable.BuildSchedule(new Schedule { Type = type }, selected);
            if (type == ScheduleType.SettingOut)
                return LandscapeSuite.Drawing.SetOut.SetOutRead.Schedule(selected);

            // For example "Site Furniture Schedule".
            Schedule s = new Schedule { Type = type, Title = TypeName(type) + " Schedule" };

            // The quantity shown is what the drawing bills.
            if (type == ScheduleType.Hardscape) counts = BedMulch.ApplyProject(counts, blocks, cats);

            // A set's children are counted on rows of their own.
            if (type == ScheduleType.SiteFurniture)
            {
                // A set's children become count rows of their own; if that throws, it is logged
                // and the counts stay as they were.
                try
                {
                    counts = Core.Parts.PartLines.WithChildren(counts,
                        id => Db.GetBlockSizes(id) ?? new List<BlockSize>());
                }
                catch (Exception ex)
                {
                    Fault.Note("ScheduleBuilder — a set's children were not counted on their own rows", ex);
                }
            }
            // Both memos are per thread and start empty for each build, so tile looks and light
            // codes edited since the last build are read again.
            _lightCodeCache = null;
            _tileLooks = null;

            List<Column> all = AvailableColumns(type, cats);
            // Furniture piece lines under rows only appear when the project switch is on.
            bool pieceSplit = type == ScheduleType.SiteFurniture && ItemizePieces();
            string sizeUnit = SizeUnit();   // one read for the whole build: the size
                                             // columns' headers and cells agree
            Dictionary<string, Column> byKey = all.GroupBy(c => c.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // The automatic columns join only a selection the user has not changed:
            // the default, or the stored order exactly as it stands.
            bool untouched = selected == null || selected.Count == 0;
            // A passed selection counts as untouched only if it joins, comma-separated, to exactly
            // the stored order string; if reading the setting fails, it counts as changed.
            if (!untouched)
            {
                try { untouched = string.Join(",", selected.ToArray()) == (Db.GetSetting("sched_order_" + type) ?? ""); }
                catch { untouched = false; }
            }
            // Untouched is decided before this default is filled in, so an empty selection still
            // lets automatic columns join.
            if (selected == null || selected.Count == 0) selected = DefaultSelection(type, all);
            // The order matters: pieces (with the edge columns), then plants, then the kerb runs
            // and furniture piece columns, each working on the previous result.
            if (untouched) selected = WithPieces(type, counts, selected, byKey);
            if (untouched) selected = WithPlants(type, counts, selected, byKey);
            if (untouched && IsHardLike(type)) selected = Kerbs.KerbItemize.Columns(selected, ItemizeRuns(), byKey.ContainsKey("runs"));
            if (untouched && type == ScheduleType.SiteFurniture) selected = Types.PieceItemize.Columns(selected, ItemizePieces(), byKey.ContainsKey("pieces_every"));

            // Columns follow the selection order; keys the type lacks are dropped and a repeated
            // key is shown once.
            HashSet<string> seen = new HashSet<string>();
            Column picked;
            foreach (string k in selected)
                if (byKey.TryGetValue(k, out picked) && seen.Add(k))
                    s.Columns.Add(picked);
            // If nothing in the selection matched, the type's default columns are used instead.
            if (s.Columns.Count == 0)
                foreach (string k in DefaultSelection(type, all))
                    if (seen.Add(k)) s.Columns.Add(byKey[k]);

            bool byApp = GroupsByApplication(type);
            HashSet<string> catIds = TypeCatIds(type, cats);
            // Lookups for the loop: categories by id, blocks by id (a later duplicate id wins) and
            // by name ignoring case (the first wins).
            Dictionary<string, Category> catById = cats.ToDictionary(c => c.Id, c => c);
            Dictionary<string, BlockDef> byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            foreach (BlockDef b in blocks) if (b != null && !string.IsNullOrEmpty(b.Id)) byId[b.Id] = b;
            Dictionary<string, BlockDef> byName = blocks.GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The Unregistered table lists count rows with no registered item, sorted by name,
            // with no sections, codes or section header rows.
            if (type == ScheduleType.Unregistered)
            {
                // Blocks with no library entry: shown by name with a preview of the drawn block.
                foreach (CountRow c in counts.Where(c => !c.Registered).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // Area and length rows with no item id are skipped.
                    if ((c.IsArea || c.IsLinear) && string.IsNullOrEmpty(c.Id)) continue;
                    Dictionary<string, Cell> row = new Dictionary<string, Cell>();
                    row["name"] = Cell.T(c.Name ?? "");
                    row["code"] = Cell.T("");
                    // An empty id means the block is not in the library; an id means the item
                    // exists but is not on the project's list.
                    row["desc"] = Cell.T(string.IsNullOrEmpty(c.Id) ? "not in the library" : "not on the project's list");
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    bool urRead = BillUnits.Shows(c);   // false when the measure is off the drawing
                    // A plain count reads "<n> <count word>". A measure reads in bill units with
                    // "0.#" (for example, a converted area of 12.34 reads "12.3"), or "—" when it
                    // does not read.
                    row["qty"] = Cell.T(!c.IsArea && !c.IsLinear ? c.Qty.ToString(inv) + " " + Tables.TableFace.CountWord
                        : (c.IsArea ? (urRead ? BillUnits.Area(c.AreaM2).ToString("0.#", inv) : "—")
                            : (urRead ? BillUnits.Len(c.LengthM).ToString("0.#", inv) : "—"))
                            + " " + (c.IsArea ? BillUnits.AreaWord() : BillUnits.LenWord()));
                    // Measured rows store a count of 0 and only their own measure; TotalQty below
                    // still adds c.Qty.
                    PutNumbers(row, c.IsArea || c.IsLinear ? 0 : c.Qty, c.IsArea ? c.AreaM2 : 0,
                        c.IsLinear ? c.LengthM : 0, urRead);
                    string prev = pictures ? UnregisteredPreview(c.Name) : null;
                    if (prev != null) row["image"] = Cell.Img(prev);
                    // The hidden block cell holds the id, or the block name when there is no id.
                    row["__block"] = Cell.T(string.IsNullOrEmpty(c.Id) ? (c.Name ?? "") : c.Id);
                    // Only a stones-by motif gives these rows mix lines.
                    if (Lay.LayMotif.IsStonesBy(c.PiecesBy))
                        row[MixLinesKey] = Cell.T(Lay.LayMotif.LinesText(c.PiecesBy));
                    s.Rows.Add(row);
                    s.TotalQty += c.Qty;
                }
                return s;
            }

            // One code map for the whole type, built with the indexes above and allowed to write a
            // lock (readOnly false).
            Dictionary<string, string> codeFor = CodeMap(type, counts, blocks, cats, null, null, false, null, byId, byName, false, null);

            var groups = new Dictionary<string, List<Dictionary<string, Cell>>>();
            var groupCat = new Dictionary<string, Category>();
            int unresolved = 0;
            // Each item's sizes, read once.
            Dictionary<string, List<BlockSize>> furnSizeCache = new Dictionary<string, List<BlockSize>>(StringComparer.Ordinal);
            // Per-type code maps that HostCode fills as hosts are named, so each type's map is
            // built at most once per build.
            Dictionary<ScheduleType, Dictionary<string, string>> hostMaps = new Dictionary<ScheduleType, Dictionary<string, string>>();

            foreach (CountRow c in counts.Where(c => c.Registered))
            {
                // A row whose key matches no block is counted in Unresolved and left out.
                BlockDef b = CountEngine.DefForKeyHead(c.Key, byId, byName);
                if (b == null) { unresolved++; continue; }
                // A row whose category is on no list of this type still belongs on
                // the schedule when its domain is the schedule's: it goes to its own
                // section at the end.
                bool offShelf = false;
                // A category outside this type's roots and children drops the row unless
                // OffShelfFor puts it in the off-shelf section.
                if (!catIds.Contains(b.CategoryId))
                {
                    if (!OffShelfFor(type, b, catById, cats)) continue;
                    offShelf = true;
                }
                Category cat = null;
                // Off-shelf rows keep a null category.
                if (!offShelf) catById.TryGetValue(b.CategoryId, out cat);

                // The item's stored property values feed the remaining cells and the water, colour
                // and symbol logic below.
                Dictionary<string, string> vals = Db.ItemProps(b.Id);
                Dictionary<string, Cell> row = new Dictionary<string, Cell>();
                // The photo is used only when pictures are on and the file exists; otherwise the
                // cell is empty text.
                row["image"] = pictures && HasFile(b.PhotoPath) ? Cell.Img(b.PhotoPath) : Cell.T("");
                string rowKey = CountEngine.VariantKey(c.Variant);
                string code;
                // The code comes only from the map. When absent, a plain row falls back to the
                // item name and a variant row shows "—". For example, item "Oak" with no variant
                // and no code reads "Oak".
                if (!codeFor.TryGetValue(PlantCode.CodeKey(b.Id, rowKey), out code) || string.IsNullOrEmpty(code))
                    code = string.IsNullOrEmpty(rowKey) ? b.Name : "—";
                row["code"] = Cell.T(code);
                // Furniture uses its size-aware symbol chain; the other types use SymbolCell,
                // which tries tile pictures first on paving and site elements.
                row["symbol"] = !pictures ? Cell.T("") : type == ScheduleType.SiteFurniture
                    ? FurnSymbolCell(b, rowKey, vals, furnSizeCache) : SymbolCell(b, CountEngine.VariantKey(c.Variant), IsHardLike(type), vals);
                // Paving and site element symbols also get the swatch data the renderer needs.
                if (pictures && IsHardLike(type)) Sc2Symbol(row["symbol"], b, rowKey, c, vals);
                row["name"] = Cell.T(b.Name);
                string dsc;
                // If the description lookup throws, the block's own description is used.
                try { dsc = Db.ItemDescription(b.Id, b.Description ?? "") ?? ""; }
                catch { dsc = b.Description ?? ""; }
                row["desc"] = Cell.T(dsc);
                // Default quantity text and numbers; a strip row replaces both below.
                row["qty"] = Cell.T(FmtQty(c));
                bool urBill = BillUnits.Shows(c);
                PutNumbers(row, c.Qty, c.AreaM2, c.LengthM, urBill);
                // The volume number is written only for rows with a bed rule depth whose measure
                // reads.
                if (c.BedRuleDepthMm > 0 && urBill)
                    row[QtyVolumeKey] = Cell.T(BedMulch.Volume(c).ToString(
                        "R", System.Globalization.CultureInfo.InvariantCulture));
                // A strip row bills its run length.
                double stripL = 0; bool urStrip;
                // Marks the row as billed by run length: its total adds length only, not its area.
                bool unitShaped = false;
                if (IsHardLike(type) && StripMeasure.Measure(c, out stripL, out urStrip))
                {
                    unitShaped = true;
                    // For a converted run of 12.345 read approximately, with 3 pieces: "≈ 12.3
                    // <length word> · 3 <count word>". An unread run shows "—" in place of the
                    // figure.
                    row["qty"] = Cell.T((urStrip ? "≈ " : "") + (urBill ? FmtMeasure(BillUnits.Len(stripL)) : "—") + " "
                        + BillUnits.LenWord() + (c.Qty > 0 ? " · " + c.Qty.ToString(
                            CultureInfo.InvariantCulture) + " " + Tables.TableFace.CountWord : ""));
                    // The stored numbers for a strip row keep the count and length but set the
                    // area to 0.
                    PutNumbers(row, c.Qty, 0, stripL, urBill);
                    if (urStrip) row[QtyApproxKey] = Cell.T("1");
                    // The area still shows in its own column, formatted, with a raw copy under
                    // AreaNumberKey.
                    row[AreaColKey] = Cell.T(urBill ? FmtMeasure(BillUnits.Area(c.AreaM2)) : "—");
                    row[AreaNumberKey] = Cell.T(urBill ? BillUnits.Area(c.AreaM2).ToString(
                        "R", System.Globalization.CultureInfo.InvariantCulture) : "");
                }
                else
                    row[AreaColKey] = Cell.T("");
                if (!string.IsNullOrEmpty(c.Part)) row[PartKey] = Cell.T(c.Part);
                // These cells are written on every row whatever the columns shown, for exporters
                // and sub lines; they are blank when the row has no such data.
                row["pieces"] = Cell.T(PiecesText(c));
                row["run"] = Cell.T(RunText(c));
                row["cutlist"] = Cell.T(CutListText(c));
                row["runs"] = Cell.T(Kerbs.KerbItemize.Cell(code, c.RunsEvery, BillUnits.LenWord(), BillUnits.LenFactor()));
                // Bed plants add to TotalPlants, never to TotalQty.
                if (type == ScheduleType.Softscape) s.TotalPlants += PutPlants(row, c);
                if (type == ScheduleType.SiteFurniture)
                {
                    // Seats, seats in all and what the size provides are read from the size that
                    // matches the variant key, through the shared size cache.
                    row["seats"] = Cell.T(SeatsText(b.Id, rowKey, furnSizeCache));
                    row["seats_all"] = Cell.T(Types.ShippedColumns.SeatsAllText(c.Qty, row["seats"].Text));
                    row["provides"] = Cell.T(Types.Provides.Cell(c.Qty, ProvisionOf(b.Id, rowKey, furnSizeCache)));
                    row["pieces_every"] = Cell.T("");
                    // The size column shows the first field of the variant key, trimmed.
                    string shape; string _f1, _f2, _f3; CountEngine.SplitVariantKey(rowKey, out shape, out _f1, out _f2, out _f3);
                    row["size"] = Cell.T((shape ?? "").Trim());
                }

                // A sized plant's row reads its size's own cells.
                BlockSize mySz = null;
                // A planting item with sizes reads the sizes once per item through the same cache
                // furniture uses; a failed read caches an empty list.
                if (type == ScheduleType.Softscape && CountEngine.PlantHasSizes(b.Id))
                {
                    if (!furnSizeCache.TryGetValue(b.Id, out List<BlockSize> sz))
                    {
                        try { sz = Db.GetBlockSizes(b.Id) ?? new List<BlockSize>(); }
                        catch { sz = new List<BlockSize>(); }
                        furnSizeCache[b.Id] = sz;
                    }
                    // The size matching this row's variant key fills its own cells, which the
                    // property pass below does not overwrite.
                    mySz = Types.PlantSizes.ByKey(sz, rowKey);
                    if (mySz != null)
                    {
                        foreach (KeyValuePair<string, string> t in Types.PlantSizes.CellsFor(mySz))
                            row[t.Key] = Cell.T(PropCellText(t.Key, t.Value));
                    }
                }

                // Every remaining column from the item's own properties; a field the
                // item never recorded stays blank.
                foreach (Column col in all)
                {
                    // Cells already set by the code above win; every other column takes the item's
                    // stored value or "".
                    if (row.ContainsKey(col.Key)) continue;
                    string v;
                    row[col.Key] = Cell.T(PropCellText(col.Key, vals.TryGetValue(col.Key, out v) ? v : ""));
                }

                // A sized plant's botanical name gets the size's label appended after " · ".
                if (mySz != null && row.ContainsKey("botanical_name") && row["botanical_name"] != null)
                    row["botanical_name"] = Cell.T(row["botanical_name"].Text + " · " + FurnitureSizes.LabelOf(mySz));

                // In touching spacing mode the density is worked out from the crown; if that is
                // unknown the cell is blank.
                if (row.ContainsKey("spacing_per_m2") && vals.TryGetValue("spacing_mode", out string sm)
                    && PlantDensity.IsTouching(sm))
                {
                    PlantDensity.Reading rd = PlantDensity.FromCrown(vals);
                    row["spacing_per_m2"] = Cell.T(rd.Known ? PlantDensity.Approx(rd.PerM2) : "");
                }
                // Ranges are folded before words and before the unit pass, so a min of 2 and max
                // of 4 becomes "2 – 4" and then SizeCell converts both ends.
                FoldRange(row, vals, "mature_height_m", "mature_height_min_m");
                FoldRange(row, vals, "mature_spread_m", "mature_spread_min_m");
                // Words fill only a size cell still blank after folding.
                FoldWords(row, vals, "mature_height_m", "height_text");
                FoldWords(row, vals, "mature_spread_m", "spread_text");
                if (sizeUnit != null)
                    foreach (string szk in PlantUnits.SizeKeys)
                        if (row.ContainsKey(szk) && row[szk] != null)
                            row[szk] = Cell.T(SizeCell(row[szk].Text, szk, sizeUnit));
                // Water need: the recorded rate first, then the stored group, then
                // the group derived from the category.
                if (row.ContainsKey("water_group")) {
                    // A recorded rate wins. Otherwise the group derived from the category fills
                    // the cell only when no stored group is present.
                    string fromCat = cat != null ? cat.Name : null;
                    string rate = WaterNeed.RateText(fromCat, vals, b.Id);
                    if (!string.IsNullOrEmpty(rate)) row["water_group"] = Cell.T(rate);
                    else {
                        string present; bool hasValue = vals.TryGetValue("water_group", out present)
                                    && !string.IsNullOrWhiteSpace(present);
                        string derived = WaterNeed.GroupLabel(fromCat, vals);
                        if (!hasValue && !string.IsNullOrEmpty(derived))
                            row["water_group"] = Cell.T(derived);
                    }
                }
                // Non-empty variant values overwrite cells with the same key, including cells set
                // above; the own columns pass below still overrides them.
                if (c.Variant != null)
                    foreach (KeyValuePair<string, string> a in c.Variant)
                        if (!string.IsNullOrEmpty(a.Value)) row[a.Key] = Cell.T(a.Value);
                try
                {
                    // Named colours give the colour cell and one mix line per colour family;
                    // pieces by colour are passed only when pieces were counted.
                    List<ItemColour> named = ItemColours.Of(vals);
                    if (named.Count > 0)
                    {
                        string would = null;
                        if (c.Variant != null) c.Variant.TryGetValue("colours", out would);
                        row["colour"] = Cell.T(VariantColours.Names(named, would));
                        // One mix line per colour family.
                        List<KeyValuePair<string, string>> shades = Lay.LayMix.CountsLines(
                            VariantColours.Of(named, would), c.Pieces > 0 ? c.PiecesByColour : "", c.PiecesEstimated);
                        // Each mix line is the family text, a tab and its value, so SplitLine
                        // reads them as label and pieces.
                        if (shades.Count > 0)
                            row[MixLinesKey] = Cell.T(string.Join("\n", shades.Select(l => l.Key + "\t" + l.Value).ToArray()));
                    }
                    row.Remove("colours");   // the variant's colour ids never ride to the sheet
                }
                catch (Exception ex)
                {
                    Fault.Note("ScheduleBuilder — the variant's colours were not named", ex);
                }
                // A stones-by motif replaces any colour lines with its own lines; the size, host,
                // part, run and piece lines below are appended after whatever is there.
                if (Lay.LayMotif.IsStonesBy(c.PiecesBy))
                    row[MixLinesKey] = Cell.T(Lay.LayMotif.LinesText(c.PiecesBy));
                // Appended after a newline only when earlier lines exist.
                string szLines = SizeLines(c, rowKey);
                if (szLines.Length > 0)
                {
                    string had = row.TryGetValue(MixLinesKey, out Cell cur) && cur != null
                        && !string.IsNullOrEmpty(cur.Text) ? cur.Text + "\n" : "";
                    row[MixLinesKey] = Cell.T(had + szLines);
                }
                // The hosts a row holds, named by the codes their own schedule prints.
                if (!string.IsNullOrEmpty(c.Hosts))
                {
                    try
                    {
                        // Hosts are named by the code their own schedule prints, through HostCode
                        // and the per-type maps.
                        string hostLine = Types.HostCount.Line(c.Hosts,
                            hk => HostCode(hk, counts, blocks, cats, byId, byName, hostMaps));
                        if (hostLine.Length > 0)
                        {
                            string had = row.TryGetValue(MixLinesKey, out Cell cur) && cur != null
                                && !string.IsNullOrEmpty(cur.Text) ? cur.Text + "\n" : "";
                            row[MixLinesKey] = Cell.T(had + hostLine);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the row keeps its other lines.
                        Fault.Note("ScheduleBuilder — a row's trees were not named", ex);
                    }
                }
                // Set composition and parts show under the row.
                if (type == ScheduleType.SiteFurniture)
                {
                    try
                    {
                        // A set's composition first, then the parts of the size whose key matches
                        // the row's variant key.
                        List<string> lines = new List<string>();
                        if (!string.IsNullOrEmpty(c.SetLines)) lines.Add(c.SetLines);
                        if (!furnSizeCache.TryGetValue(b.Id, out List<BlockSize> szr))
                        {
                            szr = Db.GetBlockSizes(b.Id) ?? new List<BlockSize>();
                            furnSizeCache[b.Id] = szr;
                        }
                        BlockSize mine = szr.FirstOrDefault(z => z != null
                            && string.Equals(FurnitureSizes.KeyOf(z), rowKey, StringComparison.OrdinalIgnoreCase));
                        if (mine != null) lines.AddRange(Core.Parts.PartLines.RowLines(mine, c.Qty, Core.Parts.PartLines.ShowParts()));
                        if (lines.Count > 0)
                        {
                            string had = row.TryGetValue(MixLinesKey, out Cell cur) && cur != null && !string.IsNullOrEmpty(cur.Text) ? cur.Text + "\n" : "";
                            row[MixLinesKey] = Cell.T(had + string.Join("\n", lines.ToArray()));
                        }
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("ScheduleBuilder — a row's parts were not listed", ex);
                    }
                }
                // A run's own lines under its row.
                if (!string.IsNullOrEmpty(c.RunBill))
                {
                    try
                    {
                        // The run's bill lines follow any lines already on the row.
                        List<string> lines = Core.SiteElements.SiteBill.SubLines(c.RunBill);
                        if (lines.Count > 0)
                        {
                            string had = row.TryGetValue(MixLinesKey, out Cell cur) && cur != null && !string.IsNullOrEmpty(cur.Text) ? cur.Text + "\n" : "";
                            row[MixLinesKey] = Cell.T(had + string.Join("\n", lines.ToArray()));
                        }
                    }
                    catch (Exception ex) { Fault.Note("ScheduleBuilder — a run's lines under its row were not listed", ex); }
                }
                // Piece lines under furniture rows appear only when the project's piece itemize
                // switch is on.
                if (pieceSplit && !string.IsNullOrEmpty(c.PiecesEvery))
                {
                    try
                    {
                        List<string> lines = Types.PieceItemize.SubLines(c.PiecesEvery);
                        if (lines.Count > 0)
                        {
                            string had = row.TryGetValue(MixLinesKey, out Cell cur) && cur != null && !string.IsNullOrEmpty(cur.Text) ? cur.Text + "\n" : "";
                            row[MixLinesKey] = Cell.T(had + string.Join("\n", lines.ToArray()));
                        }
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("ScheduleBuilder — a row's pieces were not listed", ex);
                    }
                }
                // The Dimensions column speaks the variant's own L × W × D.
                if (IsHardLike(type) && !string.IsNullOrEmpty(rowKey))
                {
                    try
                    {
                        // A null result, meaning the variant has no size, leaves the typed
                        // Dimensions value.
                        string dim = DimensionsOf(b.Id, rowKey);
                        if (dim != null) row["dimensions"] = Cell.T(dim);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the typed Dimensions value stays.
                        Fault.Note("ScheduleBuilder — the Dimensions cell keeps the typed words", ex);
                    }
                }

                // A row with a stored light code reads that code's wattage, colour
                // temperature, beam, IP rating and mounting over the item's own.
                if (type == ScheduleType.Lighting)
                {
                    try
                    {
                        // The stored light code that matches the row's variant key; its non-blank
                        // fields override the item's own values, trimmed.
                        LightVariant hit = LightCodeFor(b, rowKey);
                        if (hit != null)
                        {
                            Action<string, string> put = (k, v) =>
                            {
                                if (!string.IsNullOrWhiteSpace(v)) row[k] = Cell.T(v.Trim());
                            };
                            put("wattage", hit.Wattage);
                            put("colour_temp", hit.Cct);
                            put("beam_angle", hit.Beam);
                            put("ip_rating", hit.Ip);
                            put("mounting", hit.Mounting);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the item's own values stay.
                        Fault.Note("ScheduleBuilder — the lighting code's words were not read; the item's stand", ex);
                    }
                }

                // A project's own columns read their own row values.
                foreach (Column col in all)
                    if (Db.IsOwnColumn(col.Key))
                        row[col.Key] = Cell.T(Db.OwnEffective(b.Id, rowKey, col.Key));

                // Hidden cells that HeadOfRow and SortByCode read back.
                row["__block"] = Cell.T(CountEngine.KeyOf(b));
                row[VariantKeyCol] = Cell.T(CountEngine.VariantKey(c.Variant));
                // The section is the item's category by default.
                string secId = b.CategoryId;
                if (byApp)
                {
                    string app = null;
                    if (c.Variant != null) c.Variant.TryGetValue("application", out app);
                    app = (app ?? "").Trim();
                    if (app.Length == 0) row["application"] = Cell.T(NoApplicationCell);
                    // For example, application "Driveway" gives the section id APP + "Driveway";
                    // an empty application gives the bare prefix and marks the application cell.
                    secId = APP + (app.Length == 0 ? "" : app);
                }
                // Off-shelf rows all share one section, whatever their category or application.
                if (offShelf) secId = OffShelfKey; // its own section at the end
                List<Dictionary<string, Cell>> rows;
                if (!groups.TryGetValue(secId, out rows))
                {
                    rows = new List<Dictionary<string, Cell>>();
                    groups[secId] = rows;
                    // The section's category comes from the first row to open it.
                    groupCat[secId] = cat;
                }
                // A band row names its course in the pattern column.
                if (c.Part == "band")
                {
                    try
                    {
                        double wMm = 0, lenMm = 0;
                        // The variant's width and length let CourseWord name the band's course.
                        if (!string.IsNullOrEmpty(rowKey))
                            Db.SizeOfVariant(b.Id, rowKey, out wMm, out lenMm);
                        row["laying_pattern"] = Cell.T(StripMeasure.CourseWord(new[] { c.BandLay }, wMm, lenMm));
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("ScheduleBuilder — the band's course was not named (Band)", ex);
                        // If the course cannot be named, the pattern reads "Band".
                        row["laying_pattern"] = Cell.T("Band");
                    }
                }
                {
                    string role = Core.Access.AccessCount.PartWord(c.Part);
                    // A part role is appended after " · " to the item's name.
                    if (role.Length > 0) row["name"] = Cell.T(b.Name + " · " + role);
                    rows.Add(row);
                    s.TotalQty += c.Qty;
                    // The footer must not invent a figure from a missing one.
                    if (!urBill && (c.AreaM2 > 0 || c.LengthM > 0 || unitShaped)) s.TotalUnread = true;
                    // A strip row adds its run length, converted, and none of its area; other rows
                    // add both their area and length.
                    if (unitShaped)
                        s.TotalLengthM += BillUnits.Len(stripL);
                    else
                    {
                        s.TotalAreaM2 += BillUnits.Area(c.AreaM2);
                        s.TotalLengthM += BillUnits.Len(c.LengthM);
                    }
                }
            }

            // Omitted rows join the groups unless only this sheet is wanted; a failure is logged
            // and the schedule shows only placed rows.
            if (!thisSheetOnly)
            {
                try { Core.Codes.OmittedSchedule.AddTo(type, groups, groupCat, blocks, cats, byApp); }
                catch (Exception ex)
                {
                    Fault.Note("ScheduleBuilder — the Omitted rows were not added; the schedule shows what is placed", ex);
                }
            }
            // Paving and site elements are sectioned by head unless heads is false. Otherwise
            // application sections come first by name presence, then larger count, then name;
            // category sections follow category Sort, with 999 for a null category, then name.
            List<string> sections;
            bool byHead = IsHardLike(type) && (heads ?? true);
            if (byHead)
            {
                // Paving and site elements are sectioned by head.
                RegroupByHeads(type, groups, groupCat);
                List<string> ordered = new List<string>();
                // Known head words in their set order, then "Not Set Yet", then any other key,
                // such as the off-shelf group.
                foreach (string w in (type == ScheduleType.SiteElements
                    ? Libraries.Heads("site") : WhatIsIt.Words).Concat(new[] { "Not Set Yet" }))
                    if (groups.ContainsKey(HEAD + w)) ordered.Add(HEAD + w);
                foreach (string k in groups.Keys) if (!ordered.Contains(k)) ordered.Add(k);
                sections = ordered;
            }
            // By application: named sections first, then the larger, then by name.
            else if (byApp)
            {
                // For example, Driveway with 5 rows, Patio with 5 and an unnamed section with 9
                // order as Driveway, Patio, then the unnamed one.
                Dictionary<string, int> appCount = new Dictionary<string, int>();
                foreach (KeyValuePair<string, List<Dictionary<string, Cell>>> pr in groups) appCount[pr.Key] = pr.Value.Count;
                sections = groups.Keys.OrderBy(k => SectionNameOf(k, groupCat).Length == 0 ? 1 : 0)
                    .ThenByDescending(k => appCount[k])
                    .ThenBy(k => SectionNameOf(k, groupCat), StringComparer.OrdinalIgnoreCase).ToList();
            }
            else sections = groups.Keys.OrderBy(id => groupCat[id] != null ? groupCat[id].Sort : 999)
                .ThenBy(id => groupCat[id] != null ? groupCat[id].Name : "", StringComparer.OrdinalIgnoreCase).ToList();
            // The off-shelf section always ends the computed order. ApplyManualOrder then lays the
            // saved order over it, using the application key only for application sections;
            // category and head sections both use the "_cat" key.
            if (sections.Remove(OffShelfKey)) sections.Add(OffShelfKey);
            // A saved section order wins over the order the counts give.
            sections = ApplyManualOrder(
                type, byApp && !byHead, sections);

            // Seats show only where some row has seats.
            if (type == ScheduleType.SiteFurniture)
            {
                // The seats columns are dropped when no row has seats; Provides likewise when no
                // row's provision shows.
                if (s.Columns.Any(c => c.Key == "seats"))
                {
                    bool any = groups.Values.Any(l => l.Any(r =>
                        r.TryGetValue("seats", out var sc) && sc != null && !string.IsNullOrWhiteSpace(sc.Text)));
                    if (!any) s.Columns.RemoveAll(c => c.Key == "seats" || c.Key == "seats_all");
                }
            }
            // "Provides" shows only where some row provides something.
            if (type == ScheduleType.SiteFurniture && s.Columns.Any(c => c.Key == "provides")
                    && !groups.Values.Any(l => l.Any(r =>
                        r.TryGetValue("provides", out var pv) && pv != null && Types.Provides.ShowsColumn(pv.Text))))
                s.Columns.RemoveAll(c => c.Key == "provides");
            // Each section writes a header row, then its rows sorted by code. Head sections take
            // their heading from the key, application sections from their name or the
            // no-application heading, and category sections from the category name or "Other".
            foreach (string id in sections)
            {
                Category cat = groupCat[id];
                Dictionary<string, Cell> h = new Dictionary<string, Cell>();
                string head = id == OffShelfKey ? OffShelfSection
                    : id.StartsWith(HEAD, StringComparison.Ordinal)
                        ? HeadWords(type, id.Substring(HEAD.Length), groups[id])
                        : byApp ? (SectionNameOf(id, groupCat).Length == 0 ? NoApplicationSection : SectionNameOf(id, groupCat))
                        : (cat != null ? cat.Name : "Other");
                h[SectionKey] = Cell.T(head);
                s.Rows.Add(h);
                s.Sections.Add(new KeyValuePair<string, string>(id, head));
                List<Dictionary<string, Cell>> secRows = groups[id];
                SortByCode(secRows);
                foreach (Dictionary<string, Cell> r in secRows) s.Rows.Add(r);
            }
            // Unresolved rows are only counted; none appear in Rows.
            s.Unresolved = unresolved;
            return s;
        }

        /// <summary>
        /// Rows by code: prefix, then the lowest number first, then the suffix;
        /// rows without a number at the end.
        /// </summary>
        private static void SortByCode(List<Dictionary<string, Cell>> rows)
        {
            // Sorts in place; fewer than two rows need no sort.
            if (rows == null || rows.Count < 2) return;
            rows.Sort((a, b) =>
            {
                // Codes without a number go after all numbered codes. Then prefix, number and
                // suffix decide. For example P2, P10, P2a, Tree and an empty code sort as P2, P2a,
                // P10, then "" and Tree.
                SplitCode(CellText(a, "code"), out string pa, out long na, out string sa);
                SplitCode(CellText(b, "code"), out string pb, out long nb, out string sb);
                bool ea = na < 0, eb = nb < 0;
                if (ea != eb) return ea ? 1 : -1;
                // Prefix comes before number, so "LT9" sorts before "P1".
                int c = string.Compare(pa, pb, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                if (!ea)
                {
                    if (na != nb) return na < nb ? -1 : 1;
                    c = string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                }
                // The same item and variant: the plain row comes before its part row.
                if (string.Equals(CellText(a, "code"), CellText(b, "code"), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(CellText(a, "__block"), CellText(b, "__block"), StringComparison.Ordinal)
                    && string.Equals(CellText(a, VariantKeyCol), CellText(b, VariantKeyCol), StringComparison.Ordinal))
                {
                    // For the same code, block and variant, the plain row comes before its part
                    // row.
                    int pa0 = CellText(a, PartKey).Length > 0 ? 1 : 0, pb0 = CellText(b, PartKey).Length > 0 ? 1 : 0;
                    if (pa0 != pb0) return pa0 - pb0;
                }
                // The last tie-break is the row's name, compared without case.
                return string.Compare(NameOf(a), NameOf(b), StringComparison.OrdinalIgnoreCase);
            });
        }

        private static void SplitCode(string code, out string prefix, out long number, out string suffix)
        {
            // "HS-012b" gives prefix "HS", number 12 and suffix "b"; the separators '-', ' ', '_'
            // and '.' are trimmed off the prefix, so "P-2" and "P2" sort together.
            prefix = code ?? ""; number = -1; suffix = "";
            string c = (code ?? "").Trim();
            // An empty code has prefix "" and number -1, so it sorts with the numberless codes.
            if (c.Length == 0) { prefix = ""; return; }
            int d = 0;
            while (d < c.Length && !char.IsDigit(c[d])) d++;
            // A code with no digit, such as "—", keeps the whole trimmed code as its prefix and no
            // number.
            if (d >= c.Length) { prefix = c; return; }
            int e = d;
            while (e < c.Length && char.IsDigit(c[e])) e++;
            long n;
            // Digits that long.TryParse rejects, such as a run beyond long's range, also leave the
            // code numberless.
            if (!long.TryParse(c.Substring(d, e - d), NumberStyles.None, CultureInfo.InvariantCulture, out n)) { prefix = c; return; }
            prefix = c.Substring(0, d).TrimEnd('-', ' ', '_', '.');
            number = n;
            suffix = c.Substring(e);
        }

        private static string CellText(Dictionary<string, Cell> row, string key)
        {
            Cell c;
            // A null row, an absent key, a null cell or null text all read as "".
            return row == null || !row.TryGetValue(key, out c) || c == null ? "" : (c.Text ?? "");
        }

        private static string NameOf(Dictionary<string, Cell> row)
        {
            // The first non-empty of name, botanical name, material and description.
            foreach (string k in new[] { "name", "botanical_name", "material", "desc" })
            {
                string v = CellText(row, k);
                if (v.Length > 0) return v;
            }
            return "";
        }

        /// <summary>A row's pieces split by colour family, as one line.</summary>
        internal static string PiecesColourText(CountRow cr, List<ItemColour> colours) {
            // Empty unless pieces were counted and split by colour.
            if (cr == null || cr.Pieces <= 0 || string.IsNullOrEmpty(cr.PiecesByColour)) return "";
            return Lay.LayMix.CountsLine(colours, cr.PiecesByColour, cr.PiecesEstimated);
        }

        internal static string PiecesText(CountRow cr)
        {
            // A stones-by motif speaks in its own words, even when no pieces were counted.
            if (cr != null && Lay.LayMotif.IsStonesBy(cr.PiecesBy))
                return Lay.LayMotif.PiecesWords(cr.PiecesBy);
            if (cr == null || cr.Pieces <= 0) return "";
            // For example, an estimate of 1234 reads "≈ 1,234".
            CultureInfo inv = CultureInfo.InvariantCulture;
            // An estimate is one prefixed figure, with no cut clause.
            if (cr.PiecesEstimated) return "≈ " + cr.Pieces.ToString("N0", inv);
            // When the edge tally covers every counted piece, only its kinds are shown.
            Borders.PieceTally tally = Borders.PieceTally.Parse(cr.PiecesBy);
            // When the edge tally accounts for every piece, it speaks alone.
            if (tally.Pieces > 0 && tally.Pieces == cr.Pieces)
                return tally.KindsText();
            // For example, 1234 pieces with 56 cut read "1,234 (56 cut)", followed by " — along
            // the edges …" when the tally holds some of the pieces.
            string line = cr.Pieces.ToString("N0", inv)
                + (cr.PiecesCut > 0 ? " (" + cr.PiecesCut.ToString("N0", inv) + " cut)" : "");
            if (tally.Pieces <= 0) return line;
            return line + " — along the edges " + tally.KindsText();
        }

        internal static string RunText(CountRow cr)
        {
            // Empty unless an edge tally is stored.
            if (cr == null || string.IsNullOrEmpty(cr.PiecesBy)) return "";
            Borders.PieceTally tally = Borders.PieceTally.Parse(cr.PiecesBy);
            // The test also rejects NaN, so only a positive run length shows.
            if (!(tally.RunMm > 0)) return "";
            // The run is converted from millimetres to the bill unit and printed with two
            // decimals.
            return BillUnits.LenFromMm(tally.RunMm).ToString("0.00", CultureInfo.InvariantCulture) + " " + BillUnits.LenWord();
        }

        internal static string CutListText(CountRow cr)
        {
            // The cutting list is whatever the parsed edge tally writes; empty without a tally.
            if (cr == null || string.IsNullOrEmpty(cr.PiecesBy)) return "";
            return Borders.PieceTally.Parse(cr.PiecesBy).CutListText();
        }

        internal static string FmtQty(CountRow cr)
        {
            List<string> parts = new List<string>();
            // For example, 4 items and a converted area of 12.345 read "4 <count word> · 12.3
            // <area word>"; zero parts are left out.
            if (cr.Qty > 0) parts.Add(cr.Qty.ToString(CultureInfo.InvariantCulture) + " " + Tables.TableFace.CountWord);
            // A measure that is off the drawing reads "—".
            bool urBill = BillUnits.Shows(cr);
            // An area or length that is off the drawing reads "—" but keeps its unit word.
            if (cr.AreaM2 > 0) parts.Add((urBill ? FmtMeasure(BillUnits.Area(cr.AreaM2)) : "—") + " " + BillUnits.AreaWord());
            if (cr.LengthM > 0) parts.Add((urBill ? FmtMeasure(BillUnits.Len(cr.LengthM)) : "—") + " " + BillUnits.LenWord());
            if (cr.BedRuleDepthMm > 0) parts.Add(BedMulch.QtyWords(cr));
            // A row with nothing to show reads "0".
            return parts.Count == 0 ? "0" : string.Join(" · ", parts.ToArray());
        }

        /// <summary>What a furniture size provides, read from its capacity and seats.</summary>
        public static Core.Types.Provides.Provision ProvisionOf(string itemId, string rowKey,
            Dictionary<string, List<BlockSize>> cache)
        {
            // The "none" provision is returned for a blank id or key, an unmatched size, or any
            // exception.
            Core.Types.Provides.Provision none = new Core.Types.Provides.Provision { Per = 0, Word = "" };
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(rowKey)) return none;
            try
            {
                List<BlockSize> list;
                // Sizes are read once per item and shared through the cache; a null cache reads
                // them on every call.
                if (cache == null || !cache.TryGetValue(itemId, out list))
                {
                    list = Db.GetBlockSizes(itemId) ?? new List<BlockSize>();
                    if (cache != null) cache[itemId] = list;
                }
                // The size whose key matches the row's variant key, ignoring case; what it
                // provides comes from its capacity and shape seats.
                BlockSize hit = list.FirstOrDefault(s => string.Equals(
                    FurnitureSizes.KeyOf(s), rowKey, StringComparison.OrdinalIgnoreCase));
                return hit == null ? none
                    : Core.Types.Provides.Of(hit.Capacity, FurnitureShapes.SeatsOf(hit), "");
            }
            catch (Exception ex)
            {
                Fault.Note("ScheduleBuilder.ProvisionOf — what the size provides was not worked out", ex);
                return none;
            }
        }

        public static string SeatsText(string itemId, string rowKey, Dictionary<string, List<BlockSize>> cache)
        {
            // Blank for a blank id or key, an unmatched size, zero seats or an exception; blank
            // means unknown, not zero.
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(rowKey)) return "";
            try
            {
                List<BlockSize> list;
                if (cache == null || !cache.TryGetValue(itemId, out list))
                {
                    list = Db.GetBlockSizes(itemId) ?? new List<BlockSize>();
                    if (cache != null) cache[itemId] = list;
                }
                BlockSize hit = list.FirstOrDefault(s => string.Equals(FurnitureSizes.KeyOf(s), rowKey, StringComparison.OrdinalIgnoreCase));
                if (hit == null) return "";
                // Blank means an unknown count.
                int shapeSeats = FurnitureShapes.SeatsOf(hit);
                return shapeSeats > 0 ? shapeSeats.ToString(CultureInfo.InvariantCulture) : "";
            }
            catch (Exception ex)
            {
                Fault.Note("ScheduleBuilder.SeatsText — the size's seats were not worked out", ex);
                return "";
            }
        }

        /// <summary>A measured figure, never shown as zero when it is above zero.</summary>
        public static string FmtMeasure(double v)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Zero or less reads "0". A value above 0 but under 0.005 reads "0.01", so a real
            // figure never rounds to zero.
            if (v <= 0) return "0";
            if (v < 0.005) return "0.01";
            // For example, 0.456 reads "0.46", 3.14159 reads "3.1", 12.0 reads "12" and 12.26
            // reads "12.3".
            if (v < 1) return v.ToString("0.00", inv);
            if (v < 10) return v.ToString("0.0", inv);
            return v.ToString("0.#", inv);
        }

        /// <summary>A symbol column's cell: on paving the tile picture when there is
        /// one; else the row's overlay hatch; else the light code's mark, the item's
        /// symbol or the category's default symbol; empty when none exists.</summary>
        private static ScheduleBuilder.Cell SymbolCell(BlockDef b, string variantKey,
            bool hardscape = false, Dictionary<string, string> props = null)
        {
            // On paving the tile picture answers first; its HatchCell is filled by calling this
            // method again without the tile step, so both pictures exist.
            if (hardscape)
            {
                Cell t = TrueTileCell(b, variantKey, props);
                if (t != null)
                {
                    t.HatchCell = SymbolCell(b, variantKey);
                    return t;
                }
            }
            // An overlay hatch gives its refreshed thumbnail. When that file is absent the cell
            // has no picture and null text, but it still points at the overlay.
            if (Db.HasOverlayHatch(b.Id, variantKey))
            {
                string op = ThumbnailService.RefreshOverlayThumb(b.Id, variantKey);
                Cell c = HasFile(op) ? Cell.Img(op) : new Cell();
                c.OverlayBlockId = b.Id;
                c.OverlayVariantKey = variantKey ?? "";
                return c;
            }
            // A light code's mark, when one matches, replaces the item's symbol id; a symbol that
            // cannot be found falls back to the category's default symbol, or its first.
            string mark = LightMarkFor(b, variantKey);
            CategorySymbol sym = Db.GetCategorySymbol(!string.IsNullOrEmpty(mark) ? mark : b.SymbolId);
            if (sym == null)
            {
                List<CategorySymbol> symbols = Db.GetCategorySymbols(b.CategoryId);
                sym = symbols.FirstOrDefault(x => x.IsDefault) ?? symbols.FirstOrDefault();
            }
            // With no symbol at all, the cell is empty text.
            if (sym == null) return Cell.T("");
            return SymCell(sym);
        }

        /// <summary>A category symbol as a table cell. A plain symbol carries its
        /// source file for the editor; a hatch symbol carries its id instead.</summary>
        private static Cell SymCell(CategorySymbol sym)
        {
            // The cell shows the cached thumbnail when the file exists. A hatch symbol carries its
            // id and no source; a plain symbol carries its source path.
            string p = ThumbnailService.SymbolThumbCached(sym);
            Cell c = HasFile(p) ? Cell.Img(p) : Cell.T("");
            c.SymbolSource = sym.IsHatch ? null : sym.SourceRelPath;
            c.HatchSymbolId = sym.IsHatch ? sym.Id : null;
            return c;
        }

        /// <summary>
        /// The furniture symbol cell: the size's own block symbol when it has one,
        /// then the item's symbol, then the size's generated picture; the plain
        /// symbol cell when none of them answers.
        /// </summary>
        internal static Cell FurnSymbolCell(BlockDef b, string rowKey, Dictionary<string, string> props,
            Dictionary<string, List<BlockSize>> sizeCache)
        {
            // Sizes are read through the shared cache when one is passed; a null block gives an
            // empty cell.
            if (b == null) return Cell.T("");
            try
            {
                List<BlockSize> sz;
                if (sizeCache == null || !sizeCache.TryGetValue(b.Id ?? "", out sz))
                {
                    sz = Db.GetBlockSizes(b.Id) ?? new List<BlockSize>();
                    if (sizeCache != null) sizeCache[b.Id ?? ""] = sz;
                }
                // The size that matches the row key is tried first, through its own block symbol,
                // counted only when it is a block symbol.
                BlockSize mine = Core.Types.SizePicture.SizeForRow(sz, rowKey);
                if (mine != null && !string.IsNullOrEmpty(mine.Id))
                {
                    // The row's own size block answers first.
                    string own = Db.SizeBlockOf(mine.Id); CategorySymbol drawn = string.IsNullOrEmpty(own) ? null : Db.GetCategorySymbol(own);
                    if (FurnitureSizes.IsBlockSymbol(drawn)) return SymCell(drawn);
                }
                // Then the item's symbol, preferring the job's first copy of the item.
                string symId = b.SymbolId;
                // The job's first copy of the item supplies the symbol id when it has one; a
                // failure there is ignored and the item's own id stays.
                try { BlockDef sot = Db.BlockJobFirst(b.Id); if (sot != null && !string.IsNullOrEmpty(sot.SymbolId)) symId = sot.SymbolId; } catch { }
                CategorySymbol own2 = string.IsNullOrEmpty(symId) ? null : Db.GetCategorySymbol(symId);
                if (FurnitureSizes.IsBlockSymbol(own2)) return SymCell(own2);
                if (mine != null)
                {
                    // Then the size's generated picture.
                    string _g; MadeBlock made = FurnitureShapes.MadeFor(mine, out _g);
                    // The generated picture is used only when the size has a made block; the cell
                    // keeps the item and size ids even when the picture file is absent.
                    if (made != null)
                    {
                        string m = Core.Types.SizePicture.PngFor(made);
                        Cell pic = HasFile(m) ? Cell.Img(m) : Cell.T("");
                        pic.FurnItemId = b.Id;
                        pic.FurnSizeId = mine.Id;
                        return pic;
                    }
                }
            }
            catch (Exception ex) { Fault.Note("ScheduleBuilder.FurnSymbolCell — the size's block was not shown (the shelf's symbol answers)", ex); }
            // The plain symbol chain is the last resort; if it throws too, the cell is empty.
            try { return SymbolCell(b, rowKey, false, props); }
            catch (Exception ex) { Fault.Note("ScheduleBuilder.FurnSymbolCell — no symbol", ex); return Cell.T(""); }
        }

        /// <summary>How a paving symbol cell renders its swatch: field, strip or
        /// steps, the unit's length and width, the going, the soldier course,
        /// the colours and the ramp flag. Data only; nothing is drawn here.</summary>
        private static void Sc2Symbol(Cell cell, BlockDef b, string rowKey, CountRow cr,
            Dictionary<string, string> props) {
            // Swatch data only; a failure is logged and the cell keeps its plain picture.
            if (cell == null || b == null) return;
            try {
                // The head starts as the variant's application; a Flights surface swaps it for the
                // flight's sort.
                string sHead = StripMeasure.ApplicationOf(cr != null ? cr.Variant : null);
                double dW = 0, dL = 0;
                if (!string.IsNullOrEmpty(rowKey)) Db.SizeOfVariant(b.Id, rowKey, out dW, out dL);
                Tables.SwatchKind kind = Tables.SwatchKind.Field;
                bool stripCell = cr != null && cr.Part == "band";
                string surf = cr != null && !string.IsNullOrEmpty(cr.Id) ? HardKind.OfVariant(cr.Id, CountEngine.VariantKey(cr.Variant)) : "";
                if (surf == "Flights") sHead = HardKind.FlightSort(cr.Id, CountEngine.VariantKey(cr.Variant));
                // A band row, a Runs surface, or a plain surface whose application is a strip
                // draws as a strip; otherwise an application containing "step" draws as steps,
                // else as a field.
                if (stripCell || surf == "Runs" || ((surf.Length == 0 || surf == "Surfaces")
                    && StripMeasure.IsStripApplication(sHead)))
                    kind = Tables.SwatchKind.Strip;
                else if (sHead.IndexOf("step", StringComparison.OrdinalIgnoreCase) >= 0)
                    kind = Tables.SwatchKind.Steps;
                double goMm = 0;
                // Steps: the variant's stored going, else the unit's length.
                if (kind == Tables.SwatchKind.Steps) {
                    // Steps read the going stored on the variant when it parses above 0; any
                    // failure is ignored.
                    try { string vid = Db.VariantIdFor(b.Id, rowKey);
                          Dictionary<string, string> parm = string.IsNullOrEmpty(vid) ? null : Db.VariantVals(vid);
                          string g;
                          if (parm != null && parm.TryGetValue("going", out g)
                              && double.TryParse((g ?? "").Trim(), NumberStyles.Float,
                              CultureInfo.InvariantCulture, out double gv) && gv > 0) goMm = gv;
                    } catch { }
                }
                // Otherwise the going falls back to the unit's length, or 0 with no size.
                if (!(goMm > 0)) goMm = dL > 0 ? dL : 0;
                // Only a band whose course is named "Soldier Course" draws soldiers.
                bool soldier = stripCell && StripMeasure.CourseWord(new[] { cr.BandLay }, dW, dL) == "Soldier Course";
                // Hex colours for the variant's colour slot, empty ones removed.
                List<string> colHex = Lay.TrueTiles.ColoursFor(ItemColours.Of(props ?? new Dictionary<string, string>()),
                    VariantColours.SlotOf(rowKey), out _).Select(c => c.Hex).Where(h => !string.IsNullOrEmpty(h)).ToList();
                // The tile cell and its hatch cell get the same swatch data, so either picture
                // renders alike.
                foreach (Cell target in new[] { cell, cell.HatchCell }) {
                    if (target == null) continue;
                    target.Swatch = kind;
                    // Length is the larger side and width the smaller. With 600 by 300 that gives
                    // 600 and 300; with a width of 0 and a length of 600, both are 600.
                    target.UnitL = Math.Max(dL, dW);
                    target.UnitW = Math.Min(dL, dW) > 0 ? Math.Min(dL, dW) : Math.Max(dL, dW);
                    target.GoingMm = goMm;
                    target.Soldier = soldier;
                    target.Colours = colHex;
                    // A ramp is a flight whose application names a ramp.
                    target.Ramp = kind == Tables.SwatchKind.Field && surf == "Flights"
                        && sHead.IndexOf("ramp", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            } catch (Exception ex) { Fault.Note("ScheduleBuilder.Sc2Symbol — the symbol keeps its plain picture", ex); }
        }

        /// <summary>
        /// A paving row's tile picture from the finish's tile look: the stroked ink
        /// when it is on file, else the coloured picture. Null when the row has no
        /// variant or no tile look, so the hatch picture answers instead.
        /// </summary>
        private static Cell TrueTileCell(BlockDef b, string variantKey, Dictionary<string, string> props)
        {
            try
            {
                // A row with no variant has no tile look, and the hatch picture answers.
                if (b == null || string.IsNullOrEmpty(variantKey)) return null;
                if (_tileLooks == null)
                    _tileLooks = new Dictionary<string, Core.Lay.TileLook>(StringComparer.Ordinal);
                // The memo key is item id and variant key. A null look is stored as well, so a row
                // with no tile look is not looked up again in this build.
                string k = b.Id + "|" + variantKey;
                Core.Lay.TileLook look;
                if (!_tileLooks.TryGetValue(k, out look))
                {
                    look = TrueTilePictures.LookFor(b.Id, variantKey, props);
                    _tileLooks[k] = look;
                }
                if (look == null) return null;
                string ink = TrueTilePictures.Ink(look);
                string png = TrueTilePictures.Colour(look);
                // The table picture prefers the stroked ink, then the coloured picture, else none;
                // the screen picture is the coloured one only.
                Cell c = new Cell { ImagePath = HasFile(ink) ? ink : (HasFile(png) ? png : null),
                    ScreenImagePath = HasFile(png) ? png : null,
                    TileSpec = look.Spec, TileAngle = look.Angle, TileLook = look };
                // A row with an overlay hatch keeps pointing at it.
                if (Db.HasOverlayHatch(b.Id, variantKey))
                {
                    // A row with an overlay hatch keeps its overlay ids, so the overlay can still
                    // be found from the tile cell.
                    c.OverlayBlockId = b.Id;
                    c.OverlayVariantKey = variantKey ?? "";
                }
                return c;
            }
            catch (Exception ex) { Fault.Note("ScheduleBuilder.TrueTileCell — the row keeps its hatch picture", ex); return null; }
        }

        /// <summary>A host's code for a hosts line: the code the host's own schedule
        /// prints, falling back to the host's name. Null when the host is unknown.</summary>
        internal static string HostCode(string hostKey, List<CountRow> counts, List<BlockDef> blocks, List<Category> cats,
            Dictionary<string, BlockDef> byId, Dictionary<string, BlockDef> byName,
            Dictionary<ScheduleType, Dictionary<string, string>> maps)
        {
            string head, variant;
            // The host key holds a block key and an optional variant; an unknown block gives null.
            Types.HostCount.Split(hostKey, out head, out variant);
            BlockDef host = CountEngine.DefForKeyHead(head, byId, byName);
            if (host == null) return null;
            // The first type whose categories include the host gives the code from its own code
            // map, built read-only and kept in maps for later hosts.
            foreach (ScheduleType t in TypeRoots.Keys)
            {
                if (!TypeCatIds(t, cats).Contains(host.CategoryId)) continue;
                Dictionary<string, string> map;
                if (maps == null || !maps.TryGetValue(t, out map))
                {
                    map = CodeMap(t, counts, blocks, cats, null, null, false, null, byId, byName, true, null);
                    if (maps != null) maps[t] = map;
                }
                if (map == null) break;
                string code;
                // With no map or no code for the host and variant, the loop stops and the host's
                // name is used.
                if (!map.TryGetValue(PlantCode.CodeKey(host.Id, variant ?? ""), out code) || string.IsNullOrEmpty(code)) break;
                return code;
            }
            // Reached also when the host's category belongs to no type.
            return host.Name;
        }

        /// <summary>A row's pieces by size, one line per size, under the row.</summary>
        internal static string SizeLines(CountRow cr, string variantKey)
        {
            // Empty unless pieces were counted and split by size.
            if (cr == null || cr.Pieces <= 0 || string.IsNullOrEmpty(cr.PiecesBySize)) return "";
            string sw, sl, sd, sf;
            CountEngine.SplitVariantKey(variantKey ?? "", out sw, out sl, out sd, out sf);
            // Sizes come in the order Lay.SetCount gives from the variant key's first field.
            List<KeyValuePair<string, long[]>> lines = Lay.SetCount.Ordered(cr.PiecesBySize, sw ?? "");
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Each line is the size words, a tab, and the count, so SplitLine reads label and
            // pieces. The "?" size reads "other pieces", an estimate gets "≈ " and no cut figure,
            // and otherwise cuts show as " (6 cut)".
            return string.Join("\n", lines.Select(kv => (kv.Key == "?" ? "other pieces"
                : Lay.SetCount.Words(kv.Key)) + "\t" + (cr.PiecesEstimated ? "≈ " : "")
                + kv.Value[0].ToString("N0", inv)
                + (!cr.PiecesEstimated && kv.Value[1] > 0 ? " (" + kv.Value[1].ToString("N0", inv) + " cut)" : "")).ToArray());
        }

        /// <summary>The Dimensions column for a sized variant: L × W × D, a set's
        /// parts joined with "+". Null when the variant has no size.</summary>
        internal static string DimensionsOf(string blockId, string variantKey) {
            double w, l; string grade;
            // A variant with no size gives null, so Build keeps the typed Dimensions value.
            if (!Db.SizeOfVariant(blockId, variantKey, out w, out l, out grade)) return null;
            double depth = Db.ThicknessOfVariant(blockId, variantKey);
            // For a set grade, each readable part shows its width and length, joined with " + ".
            // The depth is the variant's thickness, or else the first part depth above 0, appended
            // after " × ".
            if (Lay.SizeSets.IsSet(grade)) {
                List<string> pieces = new List<string>();
                double d = depth;
                foreach (string part in Lay.SizeSets.Parts(grade)) {
                    double pw, pl, pd2;
                    if (!Lay.SizeSets.ReadPart(part, out pw, out pl, out pd2)) continue;
                    pieces.Add(Tables.TableFace.DimensionsText(pw, pl, 0));
                    if (!(d > 0) && pd2 > 0) d = pd2;
                }
                if (pieces.Count > 0) return string.Join(" + ", pieces.ToArray())
                    + (d > 0 ? " × " + Core.Types.MadeUnits.Box(d) : "");
            }
            // Without a stored thickness, the size's third field gives the depth, for example
            // "40mm" gives 40.
            if (!(depth > 0) && !string.IsNullOrEmpty(grade)) {
                string g, sh, tr;
                VariantCode.SplitSize(grade, out g, out sh, out tr);
                double sized;
                if (double.TryParse((tr ?? "").Replace("mm", "").Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out sized) && sized > 0) depth = sized;
            }
            return Tables.TableFace.DimensionsText(w, l, depth);
        }

        /// <summary>The stored light code a row's variant key names: an exact key
        /// match first, then the code named in the key. Null when none matches.</summary>
        private static LightVariant LightCodeFor(BlockDef b, string variantKey)
        {
            // Returns null without a block or variant key. Light codes are read once per item per
            // build, and an empty result is cached too.
            if (b == null || string.IsNullOrEmpty(variantKey)) return null;
            if (_lightCodeCache == null)
                _lightCodeCache = new Dictionary<string, List<LightVariant>>(StringComparer.Ordinal);
            List<LightVariant> codes;
            if (!_lightCodeCache.TryGetValue(b.Id, out codes))
            {
                codes = Db.GetLightVariants(b.Id);
                _lightCodeCache[b.Id] = codes;
            }
            if (codes == null || codes.Count == 0) return null;
            // An exact key match wins; otherwise the code field of the key is matched against the
            // stored codes, ignoring case.
            foreach (LightVariant lv in codes)
            {
                if (string.Equals(CountEngine.LightVariantKey(lv), variantKey, StringComparison.Ordinal)) return lv;
            }
            string code, f2, f3, f4;
            CountEngine.SplitVariantKey(variantKey, out code, out f2, out f3, out f4);
            if (!string.IsNullOrEmpty(code))
            {
                foreach (LightVariant lv in codes)
                {
                    if (lv != null && string.Equals(lv.Code, code, StringComparison.OrdinalIgnoreCase)) return lv;
                }
            }
            return null;
        }

        /// <summary>The symbol mark of the light code a row's variant key names, or null.</summary>
        private static string LightMarkFor(BlockDef b, string variantKey)
        {
            try
            {
                // The same lookup as LightCodeFor, sharing its memo, but returning the matched
                // code's symbol mark. Any exception gives null, so the item's symbol answers.
                if (b == null || string.IsNullOrEmpty(variantKey)) return null;
                if (_lightCodeCache == null)
                    _lightCodeCache = new Dictionary<string, List<LightVariant>>(StringComparer.Ordinal);
                List<LightVariant> codes;
                if (!_lightCodeCache.TryGetValue(b.Id, out codes))
                {
                    codes = Db.GetLightVariants(b.Id);
                    _lightCodeCache[b.Id] = codes;
                }
                if (codes == null || codes.Count == 0) return null;
                foreach (LightVariant lv in codes)
                {
                    if (string.Equals(CountEngine.LightVariantKey(lv), variantKey, StringComparison.Ordinal))
                        return Db.LightMarkOf(lv.Id);
                }
                string code, f2, f3, f4;
                CountEngine.SplitVariantKey(variantKey, out code, out f2, out f3, out f4);
                if (!string.IsNullOrEmpty(code))
                {
                    foreach (LightVariant lv in codes)
                    {
                        if (lv != null && !string.IsNullOrEmpty(lv.Code) && string.Equals(lv.Code, code, StringComparison.OrdinalIgnoreCase))
                            return Db.LightMarkOf(lv.Id);
                    }
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>Turns a size cell into a "min – max" range when the item records
        /// a different minimum.</summary>
        internal static void FoldRange(Dictionary<string, Cell> row, Dictionary<string, string> props, string toKey, string fromKey)
        {
            // A blank cell, an absent or empty minimum, or a minimum equal to the maximum leaves
            // the cell unchanged.
            if (row == null || props == null || !row.ContainsKey(toKey)) return;
            Cell cell = row[toKey];
            string max = cell == null ? "" : (cell.Text ?? "").Trim();
            if (max.Length == 0) return;
            string min;
            if (!props.TryGetValue(fromKey, out min)) return;
            min = (min ?? "").Trim();
            if (min.Length == 0 || string.Equals(min, max, StringComparison.Ordinal)) return;
            // For example, min "2" and max "4" give "2 – 4" with a spaced en dash, which SizeCell
            // later splits again.
            row[toKey] = Cell.T(min + " – " + max);
        }

        /// <summary>An empty size cell reads the item's size words instead.</summary>
        internal static void FoldWords(Dictionary<string, Cell> row, Dictionary<string, string> props, string numberKey, string wordKey)
        {
            // A size cell that already has text is left alone; otherwise the item's size words,
            // trimmed, fill it when present.
            if (row == null || props == null || !row.ContainsKey(numberKey)) return;
            Cell cell = row[numberKey];
            if (cell != null && !string.IsNullOrWhiteSpace(cell.Text)) return;
            string words;
            if (!props.TryGetValue(wordKey, out words) || string.IsNullOrWhiteSpace(words)) return;
            row[numberKey] = Cell.T(words.Trim());
        }

        private static bool HasFile(string p)
        {
            // Null or empty paths count as absent; any other path is checked on disk at each call.
            return !string.IsNullOrEmpty(p) && File.Exists(p);
        }
    }
}
