namespace LandscapeSuite.Core.Tables;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Cast from the schedule model, once, for the totals bar, the
/// writers and the board: the spec's Type, As and Scope ride along, a look
/// decides what is printed and where the pictures go.</summary>
public sealed class TableSheet {
    public ScheduleBuilder.ScheduleType Type;
    public TableAs As;
    public TableScope Scope;
    public const string TotalLabel = "Total";
    public const double Inset = 0.85;
    public TableLook Look = new TableLook();
    public string Title = "";
    public List<SheetCol> Cols = new List<SheetCol>();
    public List<SheetRow> Rows = new List<SheetRow>();
    public List<UnitTotal> Totals = new List<UnitTotal>();
    /// <summary>The area and length words the totals are spoken in.</summary>
    public string AreaUnit = "m²";
    public string LinUnit = "m";

    public int QtyCol {
        get {
            for (int i = 0; i < Cols.Count; i++) if (Cols[i].IsQty) return i;
            return -1;
        }
    }

    public int PlantsCol {
        get {
            for (int i = 0; i < Cols.Count; i++) if (Cols[i].Key == "plants") return i;
            return -1;
        }
    }
    /// <summary>Every plant the schedule buys, sections and sub-lines
    /// left out.</summary>
    public long PlantsTotal {
        get { return Rows.Where(r => !r.Section && !r.Sub)
.Sum(r => r.Plants); }
    }
    /// <summary>The totals bar, when there is anything to total.</summary>
    public bool HasTotal { get { return Totals.Count > 0; } }
    public bool HasPictures { get { return Cols.Any(c => c.IsPicture); } }

    /// <summary>The data rows, sections and sub-lines left out.</summary>
    public int DataRows { get { return Rows.Count(r => !r.Section && !r.Sub); } }

    /// <summary>The column keys in order.</summary>
    public List<string> Keys() { return Cols.Select(c => c.Key).ToList(); }

    public static TableSheet From(ScheduleBuilder.Schedule sch, TableSpec spec,
            ScheduleBuilder.Casing cse, string areaUnit, string linUnit) {
        // Spec, then schedule, then fixed defaults; the look is copied so later changes to the
        // sheet's look never reach the spec's.
        var t = new TableSheet {
            Type = spec != null ? spec.Type : (sch != null ? sch.Type : ScheduleBuilder.ScheduleType.Softscape),
            As = spec != null ? spec.As : TableAs.Table,
            Scope = spec != null ? spec.Scope : TableScope.Project,
            Look = spec != null && spec.Look != null ? spec.Look.Copy() : new TableLook(),
            AreaUnit = string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit,
            LinUnit = string.IsNullOrEmpty(linUnit) ? "m" : linUnit,
        };
        t.Title = ScheduleBuilder.Head(TableRules.TitleOf(t.Type, t.As), cse);
        // With no schedule the sheet still carries its title and look, with no columns, rows or
        // totals.
        if (sch == null) return t;
        foreach (var c in sch.Columns) {
            var col = new SheetCol {
                Key = c.Key,
                Header = ScheduleBuilder.Head(c.Header, cse),
                Kind = c.Kind,
                IsQty = c.Key == "qty",
                IsRtl = TableRules.IsArabicColumn(c.Key, c.Header),
                Botanical = c.Key == "botanical_name",
            };
            // Right-to-left columns keep right alignment first; centre goes to quantities, codes
            // and pictures, left to prose or a width of 20 and over.
            if (col.IsRtl) col.Align = CellAlign.Right;
            else if (col.IsPicture || col.IsQty || c.Key == "code") col.Align = CellAlign.Center;
            else if (Prose.Contains(c.Key) || c.Width >= 20) col.Align = CellAlign.Left;
            else col.Align = CellAlign.Center;
            t.Cols.Add(col);
        }
        foreach (var r in sch.Rows) {
            // A section marker becomes a band row and carries no cells; header rows in the
            // schedule are skipped, since the sheet prints its own.
            if (r.TryGetValue("__section", out var sec)) {
                t.Rows.Add(new SheetRow {
                    Section = true, Key = sec?.Text ?? "", SectionName = ScheduleBuilder.Head(sec != null ? sec.Text : "", cse),
                });
                continue;
            }
            if (r.ContainsKey("__header")) continue;
            var qty = QtyOf(r);
            // Plant counts are rounded to whole plants; a missing or unparsable number reads as 0.
            var row = new SheetRow { Qty = qty, Plants = (long)Math.Round(Num(r, "__qp")), AreaM2 = Num(r, "__qam2") };
            row.Approx = r.ContainsKey("__qapprox");
            row.Part = Text(r, "__part");
            row.Omitted = LandscapeSuite.Core.Codes.OmittedSchedule.IsOmitted(r);
            foreach (var col in t.Cols) {
                r.TryGetValue(col.Key, out var cell);
                if (t.As == TableAs.Board) cell = TableBoard.TileCell(col, cell, r);
                bool tint = t.Look.Sc2 && cell != null && (int)cell.Swatch != 0;
                if (cell != null && cell.HatchCell != null && !tint
                        && (spec == null || spec.Look == null || !spec.Look.TrueTiles)) cell = cell.HatchCell;
                if (t.Look.Sc2 && cell != null && col.Kind == ScheduleBuilder.CellKind.Symbol
                        && SwatchImage != null) {
                    // A failed or absent swatch picture leaves the cell as it was; the clone keeps
                    // the schedule's cell unchanged.
                    try {
                        string img = SwatchImage(cell, t.Look, t.PictureMm, t.FrameHeightMm);
                        if (img != null) { cell = cell.Clone(); cell.ImagePath = img; }
                    } catch { }
                }
                row.Cells.Add(cell);
                // A picture column's text is null when the cell draws something and empty when it
                // does not, so writers can tell a blank picture from a drawn one.
                if (col.IsPicture) row.Texts.Add(cell != null && (cell.IsImage || cell.SymbolSource != null
                        || cell.HatchSymbolId != null || cell.OverlayBlockId != null || cell.TileSpec != null
                        || cell.FurnSizeId != null || (t.Look.Sc2 && (int)cell.Swatch != 0)) ? null : "");
                else if (col.IsQty) {
                    // Rows without count, area or length numbers print the cell's own text; an
                    // approximate quantity gets a leading "≈ ".
                    string qt = HasNumbers(r) ? TableRules.QtyText(row.Qty, t.AreaUnit, t.LinUnit) : (cell?.Text ?? "");
                    if (HasNumbers(r) && r.ContainsKey("__qapprox")) qt = "≈ " + qt;
                    row.Texts.Add(qt);
                }
                else row.Texts.Add(cell == null || cell.IsImage ? "" : cell.Text ?? "");
            }
            var key = Text(r, "code");
            // The row key falls back through name fields, then to "a row", so a row is never keyed
            // by an empty string or a dash.
            if (key.Length == 0 || key == "—") key = FirstOf(r, "name", "botanical_name", "common_name", "desc");
            if (key.Length == 0) key = "a row";
            row.Key = key;
            t.Rows.Add(row);
            foreach (var line in ScheduleBuilder.SubRows(r, sch.Columns)) {
                // Sub-lines follow their row directly and never print a picture.
                var sub = new SheetRow { Sub = true, Key = Text(line, "__subline") };
                foreach (var col in t.Cols) {
                    line.TryGetValue(col.Key, out var cell);
                    sub.Cells.Add(cell);
                    sub.Texts.Add(col.IsPicture ? "" : cell == null ? "" : cell.Text ?? "");
                }
                t.Rows.Add(sub);
            }
        }
        // a section with nothing under it owns nothing: dropped, so a run
        // of headings cannot open a band with no band behind it
        for (int i = t.Rows.Count - 1; i >= 0; i--) {
            // Walking backwards lets a removal leave the next row's index valid; a trailing
            // section or one followed by another section is dropped.
            if (t.Rows[i].Section && (i == t.Rows.Count - 1 || t.Rows[i + 1].Section)) t.Rows.RemoveAt(i);
        }
        // -SC2: the headings go out numbered as words, and each column is
        // aligned by what it holds. The plain words are kept first, for the
        // writers that print them plainly.
        if (t.Look.Sc2) {
            int lv = 0;
            // Sections are numbered 1, 2, 3 in order, and only after empty ones are gone, so the
            // numbers have no gaps.
            foreach (var r in t.Rows) if (r.Section) {
                    r.SectionPlain = r.SectionName;
                    r.SectionName = TableFace.SectionWords(++lv, r.SectionName);
                }
            for (int i = 0; i < t.Cols.Count; i++) {
                // The index is copied into the lambda so each column reads its own texts;
                // right-to-left columns keep their alignment.
                var col = t.Cols[i]; int at = i;
                col.Holds = TableFace.KindOf(col.Key, col.IsPicture,
                    t.Rows.Where(r => !r.Section && !r.Sub && at < r.Texts.Count).Select(r => r.Texts[at]));
                if (!col.IsRtl) col.Align = TableFace.AlignOf(col.Holds);
            }
        }
        if (t.As == TableAs.Board) TableBoard.Shape(t, spec);
        // Totals are summed over data rows and sub-lines, never section rows.
        if (TableRules.DrawsTotal(t.As, t.Look, t.QtyCol >= 0))
            t.Totals = TableRules.Totals(t.Rows.Where(x => !x.Section).Select(x => x.Qty),
                t.AreaUnit, t.LinUnit);
        return t;
    }

    /// <summary>The row's count, area, length and volume.</summary>
    internal static RowQty QtyOf(Dictionary<string, ScheduleBuilder.Cell> r) =>
        new RowQty(Num(r, "__qn"), Num(r, "__qa"), Num(r, "__ql"), Num(r, "__qv"));

    private static bool HasNumbers(Dictionary<string, ScheduleBuilder.Cell> r) =>
        r.ContainsKey("__qn") || r.ContainsKey("__qa") || r.ContainsKey("__ql");

    private static double Num(Dictionary<string, ScheduleBuilder.Cell> r, string k)
    {
        if (r == null || !r.TryGetValue(k, out var c) || c == null) return 0;
        return double.TryParse(c.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
    }

    private static string Text(Dictionary<string, ScheduleBuilder.Cell> r, string k)
    {
        if (r == null || !r.TryGetValue(k, out var c) || c == null || c.IsImage) return "";
        return (c.Text ?? "").Trim();
    }

    private static string FirstOf(Dictionary<string, ScheduleBuilder.Cell> r, params string[] keys)
    {
        foreach (var k in keys) { string v = Text(r, k); if (v.Length > 0) return v; }
        return "";
    }

    /// <summary>The Totals row, one value per column.</summary>
    public List<string> TotalCells() {
        var qtyAt = QtyCol;
        int plantsAt = PlantsCol;
        // The plant total shows only when there is a plants column, it sits right of Qty, and the
        // sum is above zero.
        long planted = plantsAt >= 0 ? PlantsTotal : 0;
        string text = string.Join("\n", TableRules.TotalLines(Totals).ToArray());
        var cells = new List<string>();
        for (int i = 0; i < Cols.Count; i++) {
            // When Qty is the first column the label shares its cell: "Total" on the first line,
            // the unit totals below.
            if (i == qtyAt) cells.Add(qtyAt == 0 ? TotalLabel + "\n" + text : text);
            else if (i == plantsAt && i > qtyAt && planted > 0)
                cells.Add(planted.ToString("N0", CultureInfo.InvariantCulture));
            // numerals that add: the seating and what a thing provides
            else if (i > qtyAt && Cols[i].Key == "seats_all")
                cells.Add(LandscapeSuite.Core.Types.ShippedColumns.Total(
                    Rows.Where(r => !r.Section && !r.Sub).Select(r => i < r.Texts.Count ? r.Texts[i] : "")))
;
            else if (i > qtyAt && Cols[i].Key == "provides")
                cells.Add(LandscapeSuite.Core.Types.Provides.Total(
                    Rows.Where(r => !r.Section && !r.Sub).Select(r => i < r.Texts.Count ? r.Texts[i] : "")));
            else if (i == 0) cells.Add(TotalLabel);
            else cells.Add("");
        }
        return cells;
    }

    /// <summary>The table flattened to words and numbers: one grammar for
    /// the rendered image and the Excel grid, so neither one can grow a
    /// subset the other lacks. Pictures become the blank words.</summary>
    public TableImage Image() {
        var im = new TableImage { Title = Title };
        foreach (var c in Cols) { im.ColKeys.Add(c.Key); im.ColHeads.Add(c.Header); }
        foreach (var r in Rows) {
            if (r.Section) {
                // A section fills only the first cell; the rest are padded so every image row has
                // one cell per column.
                var cells = new List<string> { r.SectionName ?? "" };
                for (int i = 1; i < Cols.Count; i++) cells.Add("");
                im.Rows.Add(new ImageRow { Kind = 's', Key = r.SectionName ?? "", Cells = cells });
                continue;
            }
            im.Rows.Add(new ImageRow { Kind = 'd', Key = r.Key,
                Cells = new List<string>(r.Texts) });
        }
        if (HasTotal)
            im.Rows.Add(new ImageRow { Kind = 't', Key = TotalLabel,
                Cells = TotalCells() });
        return im;
    }

    /// <summary>The sheet as rows of words: the section first, pictures
    /// left out, and Qty split into its count, area, volume and length
    /// lines, each with its number and its unit.</summary>
    public List<List<string>> TextRows() {
        var rows = new List<List<string>>();
        // The leading Section column repeats the band on every line, so the text survives sorting
        // in a spreadsheet.
        var head = new List<string> { "Section" };
        foreach (var c in Cols) if (!c.IsPicture) {
                if (c.IsQty) { head.Add("Qty"); head.Add("Unit"); }
                else head.Add((c.Header ?? "").Replace('\n', ' '));
            }
        rows.Add(head);
        string band = "";
        foreach (var r in Rows) {
            // The plain heading is preferred, so numbered words from the look never reach the
            // text.
            if (r.Section) { band = r.SectionPlain ?? r.SectionName ?? ""; continue; }
            var parts = QtyParts(r.Qty);
            // A row with no quantity still writes one line, with empty Qty and Unit.
            if (parts.Count == 0) parts.Add(new KeyValuePair<string, string>("", ""));
            for (int p = 0; p < parts.Count; p++) {
            // A quantity with, say, 12 plants and 4.5 m² gives two lines; only the first repeats
            // the other columns.
            var line = new List<string> { band };
                for (int i = 0; i < Cols.Count; i++) {
                    var c = Cols[i];
                    if (c.IsPicture) continue;
                    // A sub-line's Qty is its own text, with no unit split.
                    if (c.IsQty && r.Sub) { line.Add(r.Texts[i] ?? ""); line.Add(""); continue; }
                    if (c.IsQty) { line.Add(parts[p].Key); line.Add(parts[p].Value); continue; }
                    line.Add(p == 0 ? (r.Texts[i] ?? "") : "");
                }
                rows.Add(line);
            }
        }
        return rows;
    }

    public struct QtyValue { public double Value; public string Unit; public bool Count; }

    /// <summary>A quantity as written numbers and their unit words: a
    /// count whole, the rest to at most two decimals.</summary>
    public List<KeyValuePair<string, string>> QtyParts(RowQty q) {
        var parts = new List<KeyValuePair<string, string>>();
        var inv = CultureInfo.InvariantCulture;
        foreach (var v in QtyValues(q))
            parts.Add(new KeyValuePair<string, string>(
                v.Value.ToString(v.Count ? "0" : "0.##", inv), v.Unit));
        return parts;
    }

    /// <summary>The quantity as its numbers, unwritten: a count whole, then
    /// the area, the volume and the length, each in its own unit.</summary>
    public List<QtyValue> QtyValues(RowQty q) {
        var parts = new List<QtyValue>();
        // Only positive parts are listed, in the order count, area, volume, length; a zero or
        // negative quantity gives none.
        if (q.N > 0)
            parts.Add(new QtyValue { Value = Math.Round(q.N),
                Unit = TableFace.CountWord, Count = true });
        if (q.A > 0) parts.Add(new QtyValue { Value = q.A, Unit = AreaUnit });
        if (q.V > 0) parts.Add(new QtyValue { Value = q.V,
            Unit = BedMulch.VolumeWordOf(AreaUnit) });
        if (q.L > 0) parts.Add(new QtyValue { Value = q.L, Unit = LinUnit });
        return parts;
    }

    /// <summary>One number, one cell: a count as a count in the grid too,
    /// two decimals for areas and lengths.</summary>
    public static string XlQtyFormat(bool count) {
        return count ? "#,##0" : "#,##0.00";
    }

    /// <summary>Tab-joined, one row a line, for a reader that sizes its own
    /// columns: the plan's text.</summary>
    public string TabText() {
        var sb = new System.Text.StringBuilder();
        foreach (var row in TextRows())
            sb.Append(string.Join("\t", row.Select(v =>
                (v ?? "").Replace("\t", " ").Replace("\r\n", " ").Replace("\n", " "))
                .ToArray())).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>Every size derived from the text, so the step and the
    /// margin change together.</summary>
    public double Th { get { return Math.Max(0.5, Look != null ? Look.TextMm : 2.5); } }
    /// <summary>The cell margins, taken from the text size.</summary>
    public double HMarginMm { get { return TableFace.HMarginMm(Th); } }
    public double VMarginMm { get { return TableFace.VMarginMm(Th); } }
    public bool Sc2 { get { return Look != null && Look.Sc2; } }
    /// <summary>
    /// Without the look a picture step is three text heights, e.g. 7.5 mm at 2.5 mm text.
    /// </summary>
    public double PictureMm { get { return Sc2 ? TableFace.PictureRowMm(Th) : Th * 3.0; } }
    public double RowMm {
        get {
            // Without the look every row has the same height, the taller of the picture step and
            // one text line with margins.
            if (!Sc2) return Math.Max(PictureMm, Th + 2 * VMarginMm);
            return HasPictures ? TableFace.RowMm(Th, 1, true) : TableFace.TextRowMm(Th, 1);
        }
    }
    /// <summary>The title band: a taller text line, not a body row, when
    /// the look is on.</summary>
    public double TitleRowMm {
        get { return Sc2 ? 1.4 * Th + 2 * VMarginMm : RowMm; }
    }
    public double HeaderRowMm {
        get {
            if (!Sc2) return RowMm;
            int lines = 1;
            foreach (var c in Cols) lines = Math.Max(lines, TableFace.Lines(c.Header));
            return TableFace.TextRowMm(Th, lines);
        }
    }
    /// <summary>A row that shows a picture: a data row of a table with
    /// picture columns.</summary>
    public bool IsPictureRow(SheetRow r) {
        return r != null && !r.Section && !r.Sub && HasPictures;
    }
    /// <summary>How tall a row is when it must hold its own text,
    /// wrapped: words in two lines grow the row instead of running
    /// off one edge.</summary>
    public double RowHeightMm(SheetRow r) {
        // Section rows stay one line tall; only data and sub-line texts can grow a row.
        if (!Sc2 || r == null) return RowMm;
        int lines = 1;
        if (!r.Section) foreach (var t in r.Texts)
                if (t != null) lines = Math.Max(lines, TableFace.Lines(t));
        return TableFace.RowMm(Th, lines, IsPictureRow(r));
    }
    /// <summary>A photograph stands 4:3; every other picture keeps the 1.6
    /// the drawing has always used.</summary>
    public static double FrameAspect(ScheduleBuilder.CellKind k) {
        return k == ScheduleBuilder.CellKind.Photo ? (4.0 / 3) : 1.6;
    }

    /// <summary>
    /// Fitted pictures sit inside the row at 0.85 of the step; filled ones take all of it.
    /// </summary>
    public double FrameHeightMm { get { return PictureMm * (Look != null && Look.Fit == PictureFit.Fill ? 1.0 : Inset); } }
    /// <summary>The factor from the picture step to the window's grid.</summary>
    public double WindowScale { get { return TableFace.WindowScale(PictureMm); } }

    /// <summary>The longest line a column carries, header included, read back
    /// off the texts the drawing will print: the column is cut to its words
    /// and not to a fixed depth.</summary>
    public int MaxLen(int c) {
        if (c < 0 || c >= Cols.Count) return 0;
        int w = LongestLine(Cols[c].Header);
        foreach (var r in Rows) if (!r.Section && c < r.Texts.Count)
                w = Math.Max(w, LongestLine(r.Texts[c]));
        if (HasTotal) { var t = TotalCells();
            // Of the totals, only the Qty cell's text is measured.
            if (c < t.Count && c == QtyCol) w = Math.Max(w, LongestLine(t[c])); }
        return w;
    }

    private static int LongestLine(string s) {
        if (string.IsNullOrEmpty(s)) return 0;
        int w = 0;
        foreach (var l in s.Split(new[] { '\n' })) w = Math.Max(w, l.Length);
        return w;
    }

    /// <summary>A text column's width in mm: its longest line at 0.9 of the
    /// text size a letter, plus the margins and one text height. Capped, so
    /// one freak text cannot make the table ninety metres wide.</summary>
    public double TextWidthMm(int c) {
        // the capital's advance, not the median mark: the words are the
        // widest thing in a cell
        return Math.Min(MaxLen(c) * Th * 0.9
                        + 2 * HMarginMm + Th, Th * 120.0);
    }

    /// <summary>A picture cell: the frame by its aspect plus the margins,
    /// floored at the header so the heading still reads, and capped like a
    /// text column. Filled, it is the row's own height by the aspect.</summary>
    public double PictureWidthMm(int c, double aspect) {
        // With the look on, the column's own kind sets the aspect, overriding the one passed; a
        // zero or negative aspect becomes 1.
        if (Sc2 && c >= 0 && c < Cols.Count) aspect = FrameAspect(Cols[c].Kind);
        if (aspect <= 0) aspect = 1;
        double floor = LongestLine(c >= 0 && c < Cols.Count ? Cols[c].Header : "") * Th * 0.9 + Th;
        if (Look != null && Look.Fit == PictureFit.Fill)
            return Math.Max((Sc2 ? PictureMm : RowMm) * aspect, floor);
        return Math.Min(Math.Max(PictureMm * Inset * aspect + 2 * HMarginMm, floor + 2 * HMarginMm), Th * 120.0);
    }

    /// <summary>Tall enough for every line the totals print, the label
    /// included when it shares the Qty cell.</summary>
    public double TotalRowMm() {
        // One line per unit total plus one when the label shares the Qty cell; at least one line.
        int lines = Math.Max(1, Totals.Count + (QtyCol == 0 ? 1 : 0));
        if (Sc2) return TableFace.TextRowMm(Th, lines);
        return Math.Max(RowMm, lines * Th * 1.6 + 2 * VMarginMm);
    }

    /// <summary>Turns a swatch cell into a picture file; may be replaced.</summary>
    public static System.Func<ScheduleBuilder.Cell, LandscapeSuite.Core.Tables.TableLook, double, double, string> SwatchImage = (c, l, ph, fh) => SwatchPictures.For(c, l, ph, fh);

    private static readonly HashSet<string> Prose = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "name", "desc", "description", "botanical_name", "common_name",
          "material", "laying_pattern", "application", "classification", "notes", "note" };
}
