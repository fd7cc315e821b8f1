/*
 * Records spreadsheet edits as a flat list of ops instead of building a workbook. Worksheets,
 * cells, ranges, columns, rows and the style wrappers each append an object array, a short verb
 * plus the worksheet's index and coordinates, to the owning XlWorkbook's Ops. The handles are made
 * fresh on each call and hold only coordinates, so the order of calls is the state that matters.
 * SaveAs hands the whole list, in call order, to ExcelRoom.Write and notes each problem it returns
 * through Fault.Note.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core.Xl
{
    // A workbook the sheet writes by calling, and a .xlsx comes out.
    public sealed class XlWorkbook : IDisposable
    {
        // The ops in the order they were called.
        internal readonly List<object[]> Ops = new List<object[]>();
        /// <summary>
        /// Sheets in creation order; a sheet's position here is the Index carried by every op it
        /// emits.
        /// </summary>
        internal readonly List<XlWorksheet> SheetList = new List<XlWorksheet>();
        public XlWorkbook() { Worksheets = new XlWorksheets(this); }
        public XlWorksheets Worksheets { get; private set; }
        public XlWorksheet AddWorksheet(string name) { return Worksheets.Add(name); }
        /// <summary>
        /// Nothing is written before this call, and the gathered ops go out in one batch. A null
        /// result means no problems; each returned string becomes an InvalidOperationException
        /// noted under the file's name.
        /// </summary>
        public void SaveAs(string path)
        {
            // Every op is one line; a problem arising comes back as a
            // sentence and is noted.
            var issues = ExcelRoom.Write(Ops, path);
            if (issues == null) return;
            foreach (var i in issues)
                Fault.Note("Excel room · " + Path.GetFileName(path ?? ""), new InvalidOperationException(i));
        }

        internal int Count { get { return Ops.Count; } }
        /// <summary>
        /// Holds no resources; it lets callers wrap the workbook in a using block.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class XlWorksheets
    {
        readonly XlWorkbook _wb;
        internal XlWorksheets(XlWorkbook wb) { _wb = wb; }
        /// <summary>
        /// The new sheet takes the next index (0 for the first) before it is added, so index and
        /// list position agree. A null name is sent as "Sheet" in the op but stays null on the
        /// returned sheet's Name.
        /// </summary>
        public XlWorksheet Add(string name)
        {
            var ws = new XlWorksheet(_wb, _wb.SheetList.Count, name);
            _wb.SheetList.Add(ws);
            _wb.Ops.Add(new object[] { "sheet", name ?? "Sheet" });
            return ws;
        }
        public int Count { get { return _wb.SheetList.Count; } }
    }

    // ClosedXML's IXLWorksheet — by 0-based index; the name is remembered
    // from the creation.
    public sealed class XlWorksheet
    {
        internal readonly XlWorkbook Book;
        internal readonly int Index;
        public string Name { get; private set; }
        /// <summary>
        /// Widths set through XlColumn, kept so the Width getter can answer without the writer.
        /// </summary>
        internal readonly Dictionary<int, double> Widths = new Dictionary<int, double>();
        internal XlWorksheet(XlWorkbook wb, int index, string name) { Book = wb; Index = index; Name = name; }
        /// <summary>
        /// Cell, Range, Column and Row return a new handle on every call. Two handles for the same
        /// cell write to the same place.
        /// </summary>
        public XlCell Cell(int row, int col) { return new XlCell(this, row, col); }
        public XlRange Range(int r1, int c1, int r2, int c2) { return new XlRange(this, r1, c1, r2, c2); }
        public XlColumn Column(int col) { return new XlColumn(this, col); }
        public XlRow Row(int row) { return new XlRow(this, row); }
        /// <summary>
        /// Only records the request. No widths are worked out here, and the Widths cache is not
        /// updated.
        /// </summary>
        public void AdjustColumnsToContents() { Book.Ops.Add(new object[] { "adjust", Index }); }
        /// <summary>
        /// Sizes and flags are passed through untouched; a null path is sent as an empty string.
        /// </summary>
        public void AddPictureFitted(int row, int col, string path, double boxW, double boxH, bool always,
                                      int cellW, int cellH, double rowHeight)
        { Book.Ops.Add(new object[] { "picfit", Index, row, col, path ?? "", boxW, boxH, always, cellW, cellH, rowHeight }); }
        public void AddPictureSized(int row, int col, string path, int offX, int offY, int w, int h)
        { Book.Ops.Add(new object[] { "picsize", Index, row, col, path ?? "", offX, offY, w, h }); }
        /// <summary>
        /// The shared sink for all child handles: each op is appended to the book's list exactly as
        /// given.
        /// </summary>
        internal void Op(params object[] op) { Book.Ops.Add(op); }
    }

    public sealed class XlCell
    {
        readonly XlWorksheet _ws;
        public int Row { get; private set; }
        public int Col { get; private set; }
        internal XlCell(XlWorksheet ws, int row, int col) { _ws = ws; Row = row; Col = col; }
        // Text, a yes/no and a double go as they are; any other number
        // becomes a double, and anything else becomes the text it shows.
        public object Value
        {
            set
            {
                object v = value;
                if (v != null && !(v is string) && !(v is bool) && !(v is double))
                {
                    // Only these eight numeric types are converted; e.g. 5 (int) is sent as 5.0
                    // and 2.5m as 2.5. A DateTime goes to the text branch, and null passes through
                    // as null.
                    if (v is int || v is long || v is float || v is decimal || v is short
                        || v is byte || v is uint || v is ulong)
                        v = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                    else
                        v = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                }
                _ws.Op("v", _ws.Index, Row, Col, v);
            }
        }
        /// <summary>
        /// The formula text goes as given; null becomes an empty string.
        /// </summary>
        public string FormulaA1 { set { _ws.Op("f", _ws.Index, Row, Col, value ?? ""); } }
        /// <summary>
        /// A one-cell style: kind "r" with the cell as both corners.
        /// </summary>
        public XlStyle Style { get { return new XlStyle(_ws, "r", Row, Col, Row, Col); } }
    }

    public sealed class XlRange
    {
        readonly XlWorksheet _ws;
        readonly int _r1, _c1, _r2, _c2;
        internal XlRange(XlWorksheet ws, int r1, int c1, int r2, int c2) { _ws = ws; _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2; }
        /// <summary>
        /// Returns itself, so a style can be chained after merging.
        /// </summary>
        public XlRange Merge() { _ws.Op("merge", _ws.Index, _r1, _c1, _r2, _c2); return this; }
        public XlStyle Style { get { return new XlStyle(_ws, "r", _r1, _c1, _r2, _c2); } }
    }

    public sealed class XlColumn
    {
        readonly XlWorksheet _ws;
        readonly int _c;
        internal XlColumn(XlWorksheet ws, int c) { _ws = ws; _c = c; }
        public double Width
        {
            // Answers from the cache and falls back to 8.43 for any column whose width was never
            // set here.
            get { double w; return _ws.Widths.TryGetValue(_c, out w) ? w : 8.43; }
            // The cache is updated before the op is added, so later reads see the new width.
            set { _ws.Widths[_c] = value; _ws.Op("cw", _ws.Index, _c, value); }
        }
        /// <summary>
        /// Column styles use kind "col", with 0 for both row coordinates.
        /// </summary>
        public XlStyle Style { get { return new XlStyle(_ws, "col", 0, _c, 0, _c); } }
    }

    public sealed class XlRow
    {
        readonly XlWorksheet _ws;
        readonly int _r;
        internal XlRow(XlWorksheet ws, int r) { _ws = ws; _r = r; }
        /// <summary>
        /// Write-only: heights are not cached, unlike column widths.
        /// </summary>
        public double Height { set { _ws.Op("rh", _ws.Index, _r, value); } }
    }

    public sealed class XlStyle
    {
        readonly XlWorksheet _ws;
        readonly string _kind;
        readonly int _r1, _c1, _r2, _c2;
        internal XlStyle(XlWorksheet ws, string kind, int r1, int c1, int r2, int c2)
        { _ws = ws; _kind = kind; _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2; }
        /// <summary>
        /// Each style setting becomes one "st" op carrying the kind, the four corners, a property
        /// name and its value.
        /// </summary>
        internal void Set(string prop, object v) { _ws.Op("st", _ws.Index, _kind, _r1, _c1, _r2, _c2, prop, v); }
        /// <summary>
        /// Font, Fill, Alignment, NumberFormat and Border wrap this style and forward every setter
        /// to Set.
        /// </summary>
        public XlFont Font { get { return new XlFont(this); } }
        public XlFill Fill { get { return new XlFill(this); } }
        public XlAlignment Alignment { get { return new XlAlignment(this); } }
        public XlNumberFormat NumberFormat { get { return new XlNumberFormat(this); } }
        public XlBorder Border { get { return new XlBorder(this); } }
    }

    public sealed class XlFont
    {
        readonly XlStyle _s;
        internal XlFont(XlStyle s) { _s = s; }
        public bool Bold { set { _s.Set("bold", value); } }
        public bool Strikethrough { set { _s.Set("strike", value); } }
        public double FontSize { set { _s.Set("size", value); } }
        /// <summary>
        /// Only the packed 24-bit number is sent, not the XlColor itself.
        /// </summary>
        public XlColor FontColor { set { _s.Set("fcolor", value.Rgb); } }
    }

    public sealed class XlFill
    {
        readonly XlStyle _s;
        internal XlFill(XlStyle s) { _s = s; }
        public XlColor BackgroundColor { set { _s.Set("fill", value.Rgb); } }
    }

    public sealed class XlAlignment
    {
        readonly XlStyle _s;
        internal XlAlignment(XlStyle s) { _s = s; }
        /// <summary>
        /// Alignment and border enums are sent as their integer values.
        /// </summary>
        public XlH Horizontal { set { _s.Set("h", (int)value); } }
        public XlV Vertical { set { _s.Set("v", (int)value); } }
        public bool WrapText { set { _s.Set("wrap", value); } }
    }

    public sealed class XlNumberFormat
    {
        readonly XlStyle _s;
        internal XlNumberFormat(XlStyle s) { _s = s; }
        public string Format { set { _s.Set("numfmt", value ?? ""); } }
    }

    public sealed class XlBorder
    {
        readonly XlStyle _s;
        internal XlBorder(XlStyle s) { _s = s; }
        public XlBorderStyle TopBorder { set { _s.Set("btop", (int)value); } }
        public XlBorderStyle OutsideBorder { set { _s.Set("bout", (int)value); } }
        public XlBorderStyle InsideBorder { set { _s.Set("bin", (int)value); } }
    }
}
