using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>
    /// The rules of tables and legends in plain logic, so they are tested without the drawing editor:
    /// the column choice, what counts up, and the words themselves.
    /// </summary>
    public static class TableRules
    {
        /// <summary>The text heights a table may be drawn with, in millimetres.</summary>
        public static readonly double[] TextHeights = new[] { 1.8, 2.5, 3.5, 5.0 };
        public const double DefaultTextMm = 2.5;

        /// <summary>Every table in the rule's order — softscape, hardscape, elements, lighting,
        /// furniture, car park, figures, setting-out, then the unregistered blocks.</summary>
        public static readonly ScheduleBuilder.ScheduleType[] Order = new[]
        { ScheduleBuilder.ScheduleType.Softscape, ScheduleBuilder.ScheduleType.Hardscape,
          ScheduleBuilder.ScheduleType.SiteElements, ScheduleBuilder.ScheduleType.Lighting,
          ScheduleBuilder.ScheduleType.SiteFurniture, ScheduleBuilder.ScheduleType.CarPark,
          ScheduleBuilder.ScheduleType.SiteFigures, ScheduleBuilder.ScheduleType.SettingOut,
          ScheduleBuilder.ScheduleType.Unregistered };

        public const string Layer = "L-ANNO-TABLE";
        public const string InsertCommand = "LSTABLEINSERT";
        public const string UpdateCommand = "LSTABLEUPDATE";

        public static string LayerNow() => LayerKinds.SheetLayer("Tables", Layer);

        // Remembered, not asked twice. sched_tbl_as = table | legend.
        public const string TicksKey = "sched_tbl_ticks";
        public const string AsKey = "sched_tbl_as";
        public const string OutKey = "sched_tbl_out";
        // The table keeps its own text height key; "sched_text_ht" is the legend's older one.
        public const string TextKey = "sched_tbl_text";
        public const string LegacyTextKey = "sched_text_ht";
        public const string FitKey = "sched_symbol_fit";
        public const string TotalKey = "sched_tbl_total";
        /// <summary>How the swatch column is drawn in a table — hatch or tiles.</summary>
        public const string SymbolKey = "sched_tbl_symbol";
        /// <summary>How a solid code's colour is shown in the table: off, pale, or full.</summary>
        public const string ColourKey = "sched_tbl_colour";
        /// <summary>Whether finishing opens the exported sheet.</summary>
        public const string OpenAfterKey = "sched_tbl_open_after";
        public const string ExportDirKey = "sched_export_dir";

        /// <summary>The key a schedule's columns are saved under. The site furniture legend keeps the
        /// plain legend key; other legends, boards and tables have their own.</summary>
        public static string ColumnsKey(ScheduleBuilder.ScheduleType type, TableAs a)
        {
            // Site furniture's legend keeps "sched_legend_cols". Others get the type appended, as
            // in "sched_legend_cols_Softscape", "sched_board_cols_SiteFurniture" or
            // "sched_order_Lighting".
            if (a == TableAs.Legend) return type == ScheduleBuilder.ScheduleType.SiteFurniture ? "sched_legend_cols" : "sched_legend_cols_" + type;
            if (a == TableAs.Board) return "sched_board_cols_" + type;
            return "sched_order_" + type;
        }

        public static PictureFit FitOf(string stored)
        {
            var v = (stored ?? "").Trim().ToLowerInvariant();
            // Only "fill" or "full", in any case and with spaces trimmed, give Fill. Null, empty
            // or any other word gives Margin.
            return v == "fill" || v == "full" ? PictureFit.Fill : PictureFit.Margin;
        }

        public static string FitWord(PictureFit f) => f == PictureFit.Fill ? "fill" : "margin";

        /// <summary>The nearest of the four text heights — a size typed by hand still lands on one a
        /// sheet allows for.</summary>
        public static double SnapText(double mm)
        {
            // NaN, zero and negative sizes take the default, not the smallest height.
            if (double.IsNaN(mm) || mm <= 0) return DefaultTextMm;
            var best = TextHeights[0];
            // Strict '<' keeps the earlier, smaller height on a tie: 3.0 snaps to 2.5 and 4.25 to
            // 3.5.
            foreach (var h in TextHeights) if (Math.Abs(h - mm) < Math.Abs(best - mm)) best = h;
            return best;
        }

        /// <summary>What can be drawn — only some lists have a legend, and only site furniture has
        /// a board.</summary>
        public static bool CanGo(ScheduleBuilder.ScheduleType type, TableAs a)
        {
            if (a == TableAs.Legend && !HasLegend(type)) return false;
            if (a == TableAs.Board && type != ScheduleBuilder.ScheduleType.SiteFurniture) return false;
            return true;
        }

        public static bool HasLegend(ScheduleBuilder.ScheduleType type)
        {
            switch (type)
            {
                case ScheduleBuilder.ScheduleType.Unregistered: return false;
                case ScheduleBuilder.ScheduleType.SiteFigures: return false;     // no swatch — the number is the key
                case ScheduleBuilder.ScheduleType.SettingOut: return false;      // a point, not a mark
            }
            return true;
        }

        public static string Name(ScheduleBuilder.ScheduleType t)
        {
            switch (t)
            {
                case ScheduleBuilder.ScheduleType.SiteFurniture: return "Site Furniture";
                case ScheduleBuilder.ScheduleType.SiteElements: return "Site Elements";
                case ScheduleBuilder.ScheduleType.CarPark: return "Car Park";
                case ScheduleBuilder.ScheduleType.SiteFigures: return "Site Figures";
                case ScheduleBuilder.ScheduleType.SettingOut: return "Setting Out";
                default: return t.ToString();
            }
        }

        /// <summary>The schedule's title as it is placed, the dialog, and the list it prints — one place.</summary>
        public static string TitleOf(ScheduleBuilder.ScheduleType t, TableAs a)
        {
            if (t == ScheduleBuilder.ScheduleType.Unregistered) return "Unregistered Blocks"; // a listing, not a thing in the code
            if (t == ScheduleBuilder.ScheduleType.SiteFigures) return "Site Figures";          // a list — no legend, never a board
            if (t == ScheduleBuilder.ScheduleType.SettingOut) return "Setting-Out Points";     // a point list — no legend, no board
            if (a == TableAs.Board) return Name(t) + " Board";
            return Name(t) + (a == TableAs.Legend ? " Legend" : " Schedule");
        }

        /// <summary>"This Sheet" or "Whole Project" — the part of a title the dialog may change.</summary>
        public static string ScopeWord(TableScope s) => s == TableScope.Project ? "Whole Project" : "This Sheet";

        /// <summary>What the Lists pane says it shows — for the project the drawing count, for the
        /// sheet the drawing's name.</summary>
        public static string ListsCaption(TableScope s, int projectDrawings, string drawing)
        {
            if (s == TableScope.Project)
            {
                // The drawing count is floored at 1, so a project caption never says 0 drawings.
                var n = Math.Max(1, projectDrawings);
                return "Lists · " + n + (n == 1 ? " Drawing" : " Drawings");
            }
            return "Lists · " + (string.IsNullOrEmpty(drawing) ? "This Drawing" : drawing);
        }

        /// <summary>A schedule's own default — its own columns. A listing has no code to key on.</summary>
        public static List<string> TableDefault(ScheduleBuilder.ScheduleType type,
            IList<string> available, IList<string> builderDefault)
        {
            if (type == ScheduleBuilder.ScheduleType.Unregistered) return Keep(new[] { "image", "name", "desc", "qty" }, available);
            // An empty or missing builder default falls back to code, name and qty, as far as they
            // are available. A given default is copied, so the caller's list is not changed.
            if (builderDefault == null || builderDefault.Count == 0) return Keep(new[] { "code", "name", "qty" }, available);
            return new List<string>(builderDefault);
        }

        /// <summary>The legend's default per type. A legend has its own swatch column, named "symbol".</summary>
        public static List<string> LegendDefault(ScheduleBuilder.ScheduleType type, IList<string> available)
        {
            string[] want;
            switch (type)
            {
                case ScheduleBuilder.ScheduleType.Softscape: want = new[] { "symbol", "code", "botanical_name", "common_name", "qty" }; break;
                case ScheduleBuilder.ScheduleType.Hardscape: want = new[] { "symbol", "code", "name", "colour", "laying_pattern", "finish", "dimensions" }; break;
                case ScheduleBuilder.ScheduleType.Lighting: want = new[] { "symbol", "code", "name", "qty" }; break;
                case ScheduleBuilder.ScheduleType.SiteFurniture: want = new[] { "symbol", "code", "name" }; break;
                case ScheduleBuilder.ScheduleType.SiteElements: want = new[] { "symbol", "code", "name", "dimensions" }; break;
                // Types with no legend line here, such as the car park, get no default columns.
                default: want = new string[0]; break;
            }
            return Keep(want, available);
        }

        private static List<string> Keep(IEnumerable<string> want, IList<string> available)
        {
            var have = new List<string>();
            foreach (var k in want)
                if ((available == null || available.Contains(k)) && !have.Contains(k)) have.Add(k);
            return have;
        }

        /// <summary>Adds a column in front of Qty, where counted figures belong, or at the end when
        /// there is none. Unchanged when it is already there or the key is empty.</summary>
        public static List<string> AddColumn(IList<string> on, string key)
        {
            var c = new List<string>(on ?? (IList<string>)new List<string>());
            if (string.IsNullOrEmpty(key) || c.Contains(key)) return c;
            int qty = c.IndexOf("qty");
            // With ["code","name","qty"], adding "size" gives ["code","name","size","qty"].
            if (qty >= 0) c.Insert(qty, key); else c.Add(key);
            return c;
        }

        /// <summary>Moves a column along the list by one. dir is -1 or 1; an end stays where it is.</summary>
        public static List<string> MoveColumn(IList<string> on, string key, int dir)
        {
            var c = new List<string>(on ?? (IList<string>)new List<string>());
            int i = c.IndexOf(key);
            if (i < 0) return c;
            // Any dir that is not negative moves one step right, 0 included.
            int j = i + (dir < 0 ? -1 : 1);
            if (j < 0 || j >= c.Count) return c;
            var swap = c[i]; c[i] = c[j]; c[j] = swap;
            return c;
        }

        /// <summary>Takes a column off a schedule; a schedule keeps at least one column.</summary>
        public static List<string> RemoveColumn(IList<string> on, string key)
        {
            var c = new List<string>(on ?? (IList<string>)new List<string>());
            // A one-column list comes back unchanged, even when the key is not in it. A key that
            // is missing from a longer list changes nothing.
            if (c.Count <= 1) return c;
            c.Remove(key);
            return c;
        }

        /// <summary>The saved column choice — only available columns, each once, in the saved order.
        /// The fallback when nothing usable was saved.</summary>
        public static List<string> Columns(string saved, IList<string> available, List<string> fallback)
        {
            var cols = new List<string>();
            if (!string.IsNullOrWhiteSpace(saved))
            {
                foreach (var part in saved.Split(','))
                {
                    var k = part.Trim();
                    // Matching is ordinal and case-sensitive. "code, name,code,foo" with code and
                    // name available gives [code, name].
                    if (k.Length == 0 || cols.Contains(k)) continue;
                    if (available != null && !available.Contains(k)) continue;
                    cols.Add(k);
                }
            }
            if (cols.Count == 0) return new List<string>(fallback ?? new List<string>());
            return cols;
        }

        /// <summary>Whether a column is the Arabic name.</summary>
        public static bool IsArabicColumn(string key, string header)
        {
            var k = (key ?? "").ToLowerInvariant();
            var h = (header ?? "").ToLowerInvariant();
            // "name_ar", or a header such as "Arabic Name", also counts.
            return k == "arabic_name" || k.EndsWith("_ar") || h.Contains("arabic");
        }

        /// <summary>Whether the text holds any Arabic letters.</summary>
        public static bool HasArabic(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var ch in s)
                if ((ch >= 0x0600 && ch <= 0x06FF) || (ch >= 0x0750 && ch <= 0x077F) ||
                    (ch >= 0xFB50 && ch <= 0xFDFF) || (ch >= 0xFE70 && ch <= 0xFEFF)) return true;
            return false;
        }

        /// <summary>One total per unit, counts first. Mixed units on a schedule are shown apart,
        /// never added together.</summary>
        public static List<UnitTotal> Totals(IEnumerable<RowQty> rows, string areaUnit, string linUnit)
        {
            double n = 0, a = 0, l = 0, v = 0;
            // Each unit is summed on its own. Only a positive sum makes a line, in the fixed order
            // count, area, length, volume. Rows of 3 plants and 12.5 m² give two totals, never
            // 15.5.
            if (rows != null) foreach (var q in rows) { n += q.N; a += q.A; l += q.L; v += q.V; }
            var t = new List<UnitTotal>();
            if (n > 0) t.Add(new UnitTotal { Unit = TableFace.CountWord, Value = n, Count = true });
            if (a > 0) t.Add(new UnitTotal { Unit = string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit, Value = a });
            if (l > 0) t.Add(new UnitTotal { Unit = string.IsNullOrEmpty(linUnit) ? "m" : linUnit, Value = l });
            // Volume is given in the cube of the area's unit.
            if (v > 0) t.Add(new UnitTotal { Unit = BedMulch.VolumeWordOf(string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit), Value = v });
            return t;
        }

        /// <summary>Whether a run draws its Total — a Table only, and only when something is counted.</summary>
        public static bool DrawsTotal(TableAs a, TableLook look, bool hasQty)
            => a == TableAs.Table && look != null && look.Total && hasQty;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>One number: whole counts with thousands separators; other values above 0 never
        /// show as nothing — below 0.005 as "0.01", below 1 two decimals, below 10 one decimal.</summary>
        public static string FmtNumber(double v, bool count)
        {
            // A count is rounded to a whole number and skips the "above 0" floor: 1234.6 gives
            // "1,235". Other values: 0.003 gives "0.01", 0.456 gives "0.46", 3.14 gives "3.1",
            // 1234.56 gives "1,234.6", and 12 gives "12".
            if (count) return Math.Round(v).ToString("#,##0", Inv);
            if (v <= 0) return "0";
            if (v < 0.005) return "0.01";
            if (v < 1.0) return v.ToString("0.00", Inv);
            if (v < 10) return v.ToString("0.0", Inv);
            return v.ToString("#,##0.#", Inv);
        }

        /// <summary>One row's quantity as cell text — each unit's figure, joined by " · ".</summary>
        public static string QtyText(RowQty q, string areaUnit, string linUnit)
        {
            var parts = new List<string>();
            // A count reads with the count word, not a bare number.
            if (q.N > 0) parts.Add(FmtNumber(q.N, true) + " " + TableFace.CountWord);
            if (q.A > 0) parts.Add(FmtNumber(q.A, false) + " " + (string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit));
            if (q.L > 0) parts.Add(FmtNumber(q.L, false) + " " + (string.IsNullOrEmpty(linUnit) ? "m" : linUnit));
            // Volume is given in the cube of the area's unit.
            if (q.V > 0) parts.Add(FmtNumber(q.V, false) + " " + BedMulch.VolumeWordOf(string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit));
            // A row with no positive figure reads "0" and the count word, never empty.
            return parts.Count == 0 ? "0 " + TableFace.CountWord : string.Join(" · ", parts.ToArray());
        }

        /// <summary>The totals as lines, one per unit — the Total row's own form.</summary>
        public static List<string> TotalLines(IList<UnitTotal> totals)
        {
            var lines = new List<string>();
            if (totals != null)
                foreach (var t in totals)
                    lines.Add(FmtNumber(t.Value, t.Count) + " " + t.Unit);
            return lines;
        }

        /// <summary>The Total row — the same units on one line — or the rule's plain "nothing counted".</summary>
        public static string TotalsLine(IList<UnitTotal> totals)
        {
            var lines = TotalLines(totals);
            // The words used when no unit has a positive total.
            return lines.Count == 0 ? "nothing counted" : string.Join(" · ", lines.ToArray());
        }

        /// <summary>The Excel TOTAL cell formula — a SUMIF over the quantity column for one unit,
        /// never mixed units in one sum.</summary>
        public static string TotalFormula(string qtyColumnLetter, string unitColumnLetter,
            int firstRow, int lastRow, string unit)
            => "SUMIF(" + unitColumnLetter + firstRow + ":" + unitColumnLetter + lastRow +
               ",\"" + (unit ?? "").Replace("\"", "\"\"") + "\"," +
               qtyColumnLetter + firstRow + ":" + qtyColumnLetter + lastRow + ")";

        /// <summary>Excel-safe column letter from a 1-based column number (1→A, 27→AA).</summary>
        public static string ColumnLetter(int oneBased)
        {
            var sb = new StringBuilder();
            int n = Math.Max(1, oneBased);
            // Base-26 with no zero digit, so each step takes one off before dividing. 27 gives r =
            // 0 ('A'), then n = 1 gives 'A', so "AA"; 26 gives "Z". Zero or a negative number is
            // raised to 1 and gives "A".
            while (n > 0) { int r = (n - 1) % 26; sb.Insert(0, (char)('A' + r)); n = (n - 1) / 26; }
            return sb.ToString();
        }

        /// <summary>The project name safe to use as a file name part — reserved characters and spaces
        /// become dashes, which Windows would otherwise refuse.</summary>
        public static string SafeFilePart(string s)
        {
            var bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").Trim())
                sb.Append(Array.IndexOf(bad, c) >= 0 || c == ' ' ? '-' : c);
            // Dashes and dots are trimmed from the ends, and an empty result becomes "Project".
            // "My Park: Phase 1" gives "My-Park--Phase-1".
            string t = sb.ToString().Trim('-', '.');
            return t.Length == 0 ? "Project" : t;
        }

        /// <summary>The workbook's own file name for the project.</summary>
        public static string WorkbookName(string code, DateTime when) => ProjectHomes.FileName(code, "Schedules", when, ".xlsx");

        /// <summary>The CSV's name — the same shape.</summary>
        public static string CsvName(string code, ScheduleBuilder.ScheduleType type, DateTime when)
            => ProjectHomes.FileName(code, Name(type) + " Schedule", when, ".csv");

        /// <summary>The Excel workbook's second line — what its numbers cover, when they were
        /// counted, and the project.</summary>
        public static string ExcelSecondLine(TableScope scope, string drawing, int projectDrawings, DateTime counted, string projectName, string code)
        {
            var n = Math.Max(1, projectDrawings);
            string what = scope == TableScope.Project ? "Whole Project — " + n + (n == 1 ? " drawing" : " drawings")
                : "This Sheet — " + (string.IsNullOrEmpty(drawing) ? "this drawing" : drawing);
            string where = (projectName ?? "").Trim();
            // With name "Park" and code "P12", the tail is "Park (P12)". With the code alone it is
            // the code alone, and with neither it is left off.
            if (!string.IsNullOrEmpty(code)) where = where.Length > 0 ? where + " (" + code + ")" : code;
            return "Lists: " + what + " · Counted " + Iso.Minute(counted) + (where.Length > 0 ? " · " + where : "");
        }

        /// <summary>Plain words from an MText string — braces and formatting codes go; \\ \{ \} are
        /// the characters they escape; \P is a new line and \~ a space.</summary>
        public static string PlainText(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Only a backslash with a character after it starts an escape. A trailing
                // backslash, or one before a digit or symbol not handled below, is kept as text.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'P') { sb.Append('\n'); i++; continue; }
                    if (n == '\\' || n == '{' || n == '}') { sb.Append(n); i++; continue; }
                    if (n == '~') { sb.Append(' '); i++; continue; }
                    if (char.IsLetter(n))
                    {
                        // Formatting codes end with ';' except \L\l \O\o \K\k \N (single letter).
                        // Skip to the ';' when there is one.
                        int semi = s.IndexOf(';', i + 2);
                        // Skipping to the ';' also drops the code's argument, such as a font name
                        // or height. A single-letter toggle, or a code with no ';' after it, loses
                        // only its letter. Worked case: "{\fArial|b1;Hello}\PWorld" reads
                        // "Hello\nWorld".
                        if ("LlOoKkNn".IndexOf(n) < 0 && semi > 0) { i = semi; continue; }
                        i++;
                        continue;
                    }
                }
                if (c == '{' || c == '}') continue;
                sb.Append(c);
            }
            return sb.ToString().Replace("\r\n", "\n").Trim();
        }

        /// <summary>Plain words done into MText literally — backslashes, braces, lines.</summary>
        public static string ToMText(string plain)
            => (plain ?? "").Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}").Replace("\r\n", "\n").Replace("\n", "\\P");

        /// <summary>A struck-through run — \K…\k around the escaped words, or empty when there are none.</summary>
        public static string StruckMText(string plain)
        {
            string body = ToMText(plain);
            // "old" gives {\Kold\k}. The outer braces keep the strike from running into the text
            // after it.
            return body.Length == 0 ? "" : "{\\K" + body + "\\k}";
        }

        /// <summary>The words for what changed in a placed table.</summary>
        public static string ChangeWords(int rows, int quantities, bool other)
        {
            var parts = new List<string>();
            if (rows > 0) parts.Add(rows + (rows == 1 ? " row changed" : " rows changed"));
            if (quantities > 0) parts.Add(quantities + (quantities == 1 ? " quantity" : " quantities"));
            // "headings changed" shows only when no row or quantity changed. Two rows and one
            // quantity read "2 rows changed · 1 quantity".
            if (parts.Count == 0 && other) parts.Add("headings changed");
            return parts.Count == 0 ? "up to date" : string.Join(" · ", parts.ToArray());
        }

        /// <summary>One table's line for the health panel:
        /// "Softscape Schedule · Model · 2 rows changed".</summary>
        public static string HealthLine(ScheduleBuilder.ScheduleType type, TableAs a, string space, int rows, int quantities, bool other)
            => TitleOf(type, a) + " · " + (string.IsNullOrEmpty(space) ? "Model" : space) + " · " + ChangeWords(rows, quantities, other);

        /// <summary>A row's right-hand word in the placed list.</summary>
        public static string PlacedState(int changes, bool pendingLook, bool fresh)
        {
            // Changes outrank a pending look, and a pending look outranks the placed tick.
            if (changes > 0) return changes + (changes == 1 ? " change" : " changes");
            if (pendingLook) return "new look";
            return fresh ? "placed ✓" : "✓";
        }

        /// <summary>The menu's out-of-date count, at least one. Invariant digits.</summary>
        public static string StaleChip(int changes)
            => "Out of Date · " + Math.Max(1, changes).ToString(System.Globalization.CultureInfo.InvariantCulture) + " changed";

        public static string UpdateTablesWord(int stale)
            => stale <= 0 ? "Update Tables" : "Update Tables · " + stale.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Keyword handles for the Table builder dialog.</summary>
    public static class TableKey
    {
        public const string Next = "Next";
        public const string Finish = "Finish";
        public const string Again = "Again";
        public const string AsTable = "AsTable";
        public const string AsLegend = "AsLegend";
        public const string Sheet = "ThisSheet";
        public const string Project = "WholeProject";
        public const string Margin = "Margin";
        public const string Fill = "Fill";
        public const string TotalOn = "TotalOn";
        public const string TotalOff = "TotalOff";
        public const string SymHatch = "SymHatch";
        public const string SymTiles = "SymTiles";
        public const string ColOff = "ColOff";
        public const string ColPale = "ColPale";
        public const string ColFull = "ColFull";
        public const string What = "What";
        public const string Cols = "Cols";
        public const string Sections = "Sections";
        public const string Headings = "Headings";
        public const string TextPrefix = "Text";        // + index 0..3
        public static string Text(int i) => TextPrefix + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>What is known about one schedule's place on its drawing, handed across as data.</summary>
    public sealed class TableRunFacts
    {
        /// <summary>Width in millimetres.</summary>
        public double Wmm;
        /// <summary>Height in millimetres.</summary>
        public double Hmm;
        public int Rows;
        public int Sections;
        /// <summary>The face font.</summary>
        public string Shx;
        /// <summary>True when the list carries Arabic letters.</summary>
        public bool HasArabic;
        /// <summary>Empty when nothing was refused; otherwise the refusal words.</summary>
        public string Refused;
        public string Ctb;
    }

    /// <summary>The state of one Table builder run: the draft, the table now showing, and the
    /// tables already placed.</summary>
    public sealed class TableRunState
    {
        public TablesDraft Draft;
        public ScheduleBuilder.ScheduleType Current;
        public readonly List<ScheduleBuilder.ScheduleType> Done = new List<ScheduleBuilder.ScheduleType>();
        public int Placed;

        public static TableRunState Start(TablesDraft d)
        {
            var s = new TableRunState { Draft = d };
            s.Drawing = d?.DrawingPath ?? "";        // where this run reads from
            // The scope is reset before Going() runs, so the first list is chosen by the sheet's
            // counts, not a scope left over from the last run.
            if (d != null) d.Scope = TableScope.Sheet;   // each run starts on this sheet
            var going = s.Going();
            // When no list has rows, the run still needs a current type, and site furniture is
            // used.
            s.Current = going.Count > 0 ? going[0] : ScheduleBuilder.ScheduleType.SiteFurniture;
            return s;
        }

        /// <summary>True when the list has kinds to show in the draft's scope.</summary>
        public bool HasRows(ScheduleBuilder.ScheduleType t)
            => Draft != null && Draft.Info.TryGetValue(t, out var i) && i.KindsFor(Draft.Scope) > 0;

        /// <summary>The lists this run covers — the ticked ones with rows; when none of them has rows,
        /// every list with rows that can be drawn as asked.</summary>
        public List<ScheduleBuilder.ScheduleType> Going()
        {
            if (Draft == null) return new List<ScheduleBuilder.ScheduleType>();
            var g = Draft.Going().Where(HasRows).ToList();
            if (g.Count == 0)
                g = TableRules.Order.Where(t => Draft.Info.ContainsKey(t) && TableRules.CanGo(t, Draft.As) && HasRows(t)).ToList();
            return g;
        }

        /// <summary>Every list the form may jump to — the rule's order, with rows, and able to be
        /// drawn as the form is asking for.</summary>
        public List<ScheduleBuilder.ScheduleType> Offered()
        {
            if (Draft == null) return new List<ScheduleBuilder.ScheduleType>();
            return TableRules.Order.Where(t => Draft.Info.ContainsKey(t) && TableRules.CanGo(t, Draft.As) && HasRows(t)).ToList();
        }

        /// <summary>The current table's place in its run — "Table 1 of 2".</summary>
        public int At(out int of) { var going = Going(); if (!going.Contains(Current)) going.Add(Current); of = going.Count; return going.IndexOf(Current) + 1; }

        /// <summary>The next list after this one, skipping the ones already placed.</summary>
        public ScheduleBuilder.ScheduleType? After()
        {
            var going = Going();
            // When Current is not in the run, i is -1, so the search starts at the first list.
            int i = going.IndexOf(Current);
            for (int k = i + 1; k < going.Count; k++) if (!Done.Contains(going[k])) return going[k];
            return null;
        }

        /// <summary>Steps on to the next list along. False when there are none left — the run's end.</summary>
        public bool Next()
        {
            var n = After();
            if (n == null) return false;
            Current = n.Value;
            return true;
        }

        /// <summary>A table (or legend) was placed — remember it, and step on.</summary>
        public bool PlacedOne()
        {
            // Placed counts every placement, repeats included. Done holds each type once and only
            // steers After().
            Placed++;
            if (!Done.Contains(Current)) Done.Add(Current);
            return Next();
        }

        /// <summary>A list the form jumped to — ticked if it was not, and no longer counted as placed.</summary>
        public void Pick(ScheduleBuilder.ScheduleType t)
        {
            if (Draft == null || !Draft.Info.ContainsKey(t) || !TableRules.CanGo(t, Draft.As)) return;   // a listing a legend or board can not draw is not a jump
            if (!Draft.Ticked(t)) Draft.Add(t);
            Current = t;
            // Taking t out of Done lets a list jumped back to be placed again, and not skipped by
            // After().
            Done.Remove(t);
        }

        /// <summary>Table or Legend for the schedule NOW showing — a listing without a legend stays a table.</summary>
        public TableAs AsNow => Draft != null && Draft.As == TableAs.Legend && TableRules.HasLegend(Current) ? TableAs.Legend : TableAs.Table;

        /// <summary>The settings this placement will carry.</summary>
        public TableSpec Spec() => Draft != null ? Draft.SpecFor(Current) : new TableSpec { Type = Current };

        /// <summary>True when the schedule has to be drawn again — its settings differ from those
        /// <paramref name="onCursor"/> was placed with.</summary>
        public static bool Moved(TableSpec onCursor, TableSpec now)
            => onCursor != null && now != null && !string.Equals(onCursor.Signature(), now.Signature(), StringComparison.Ordinal);

        /// <summary>The dialog's title.</summary>
        public string Title => TableRules.TitleOf(Current, AsNow);

        /// <summary>One button press. True when something changed, so the caller redraws at once.</summary>
        public bool Press(string key)
        {
            var d = Draft;
            if (d == null || string.IsNullOrEmpty(key)) return false;
            // The selection moves to the current list on every press, even one that changes
            // nothing.
            d.SelPlaced = false;
            d.SelType = Current;
            switch (key)
            {
                case TableKey.AsTable:
                    if (d.As == TableAs.Table) return false;
                    d.SetAs(TableAs.Table); return true;
                case TableKey.AsLegend:
                    if (d.As == TableAs.Legend) return false;
                    d.SetAs(TableAs.Legend);
                    // A legend switch on a list with no legend moves to the first list in the run.
                    // When the run is empty, Current stays.
                    if (!TableRules.CanGo(Current, TableAs.Legend)) { if (Going().Count > 0) Current = Going()[0]; }
                    return true;
                case TableKey.Sheet:
                    if (d.Scope == TableScope.Sheet) return false;
                    d.SetScope(TableScope.Sheet); return true;
                case TableKey.Project:
                    if (d.Scope == TableScope.Project) return false;
                    d.SetScope(TableScope.Project); return true;
                case TableKey.Margin:
                    if (d.Look.Fit == PictureFit.Margin) return false;
                    d.SetFit(PictureFit.Margin); return true;
                case TableKey.Fill:
                    if (d.Look.Fit == PictureFit.Fill) return false;
                    d.SetFit(PictureFit.Fill); return true;
                case TableKey.TotalOn:
                    // A Total is drawn only on a Table, so both Total keys are refused while a
                    // legend is showing.
                    if (AsNow == TableAs.Legend || d.Look.Total) return false;
                    d.SetTotal(true); return true;
                case TableKey.TotalOff:
                    if (AsNow == TableAs.Legend || !d.Look.Total) return false;
                    d.SetTotal(false); return true;
                case TableKey.SymHatch:
                    if (!d.Look.TrueTiles) return false;
                    d.SetTrueTiles(false); return true;
                case TableKey.SymTiles:
                    if (d.Look.TrueTiles) return false;
                    d.SetTrueTiles(true); return true;
                case TableKey.ColOff:
                    if (d.Look.Colour == TableColour.Off) return false;
                    d.SetColour(TableColour.Off); return true;
                case TableKey.ColPale:
                    if (d.Look.Colour == TableColour.Pale) return false;
                    d.SetColour(TableColour.Pale); return true;
                case TableKey.ColFull:
                    if (d.Look.Colour == TableColour.Full) return false;
                    d.SetColour(TableColour.Full); return true;
            }
            // Text keys are "Text0" to "Text3", made by TableKey.Text. The index must fall inside
            // TextHeights; "Text2" picks 3.5 mm. Any other key falls through and returns false.
            if (key.StartsWith(TableKey.TextPrefix, StringComparison.Ordinal)
                && int.TryParse(key.Substring(TableKey.TextPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ti)
                && ti >= 0 && ti < TableRules.TextHeights.Length)
            {
                // The 1e-6 tolerance treats a stored height that matches the chosen one as no
                // change, so no redraw is asked for.
                if (Math.Abs(d.Look.TextMm - TableRules.TextHeights[ti]) < 1e-6) return false;
                d.SetText(TableRules.TextHeights[ti]); return true;
            }
            return false;
        }

        /// <summary>The dialog's column rows — ticked ones first in their saved order with a ✓.
        /// Returns the rows; <paramref name="keys"/> receives the parallel column key per row (so a
        /// click knows what it toggles).</summary>
        public List<string> ColumnRows(out List<string> keys)
        {
            keys = new List<string>();
            var rows = new List<string>();
            if (Draft == null || !Draft.Info.TryGetValue(Current, out var i)) return rows;
            var on = Draft.ColsOf(Current, AsNow);
            foreach (var k in on) { keys.Add(k); rows.Add("✓ " + i.HeaderOf(k)); }
            // Unticked rows are indented to line up with the "✓ " rows. keys stays parallel to
            // rows, so index i in one names index i in the other.
            foreach (var c in i.Available) if (!on.Contains(c.Key)) { keys.Add(c.Key); rows.Add("     " + c.Header); }
            return rows;
        }

        /// <summary>Ticks or unticks one column on the current list. False when it would take the last
        /// column away — a table keeps at least one column.</summary>
        public bool ToggleColumn(string key)
        {
            if (Draft == null || string.IsNullOrEmpty(key)) return false;
            Draft.SelPlaced = false;
            Draft.SelType = Current;
            var on = Draft.ColsOf(Current, AsNow);
            // The last ticked column is refused here, before the draft is touched.
            if (on.Contains(key)) { if (on.Count <= 1) return false; Draft.ColOff(key); }
            else Draft.ColOn(key);
            return true;
        }

        public int ColumnCount => Draft == null ? 0 : Draft.ColsOf(Current, AsNow).Count;

        /// <summary>The drawing this run reads from.</summary>
        public string Drawing = "";
    }
}
