// Stand-in for the AutoCAD API: Table, a grid of cells placed from its top-left corner (rows run
// down, columns along its direction). Each cell holds text or a block, an alignment and its border
// visibilities; merged ranges are kept. Cells, rows and columns are handed out as views onto the
// table's own lists.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Table
    {
        internal sealed class CellData
        {
            public string Text = ""; public CellAlignment Align = CellAlignment.TopLeft;
            public ObjectId Block; public double Scale = 1; public bool AutoScale = true;
            public bool? Top, Bottom;
        }
        internal List<double> _rowH = new List<double>(), _colW = new List<double>();
        internal List<CellData> _cells = new List<CellData>();
        List<int[]> _merges = new List<int[]>();
        ObjectId _style;
        [NonSerialized] int[] _sub;

        public Table() { }

        public ObjectId TableStyle { get => _style; set { AssertWriteEnabled(); _style = value; } }
        /// <summary>The direction the columns run in (the table's rotation in its plane).</summary>
        public Vector3d Direction
        {
            get => Geo.OcsX(Normal) * Math.Cos(Rotation) + Geo.OcsY(Normal) * Math.Sin(Rotation);
            set => Rotation = Geo.AngleInOcs(value, Normal);
        }
        public int NumRows => _rowH.Count;
        public int NumColumns => _colW.Count;
        public double Width { get { double w = 0; foreach (var c in _colW) w += c; return w; } }
        public double Height { get { double h = 0; foreach (var r in _rowH) h += r; return h; } }

        TableStyle Style => Symbols.Open(_style) as TableStyle;
        internal double TextHeightOf(int row) =>
            Style?.TextHeight(row == 0 ? RowType.TitleRow : row == 1 ? RowType.HeaderRow : RowType.DataRow) ?? 4.5;
        double VMargin => Style?.VerticalCellMargin ?? 1.5;
        double HMargin => Style?.HorizontalCellMargin ?? 1.5;

        /// <summary>Sets the number of rows and columns; new ones take the height and width a line of text needs.</summary>
        public void SetSize(int rows, int columns)
        {
            if (rows < 1 || columns < 1) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            AssertWriteEnabled();
            var old = _cells; int oldCols = _colW.Count;
            while (_rowH.Count > rows) _rowH.RemoveAt(_rowH.Count - 1);
            while (_rowH.Count < rows) _rowH.Add(TextHeightOf(_rowH.Count) + 2 * VMargin);
            while (_colW.Count > columns) _colW.RemoveAt(_colW.Count - 1);
            while (_colW.Count < columns) _colW.Add(TextHeightOf(2) * 10 + 2 * HMargin);
            _cells = new List<CellData>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    _cells.Add(c < oldCols && r * oldCols + c < old.Count ? old[r * oldCols + c] : new CellData());
            _merges.RemoveAll(m => m[2] >= rows || m[3] >= columns);
        }

        internal CellData At(int row, int col)
        {
            if (row < 0 || row >= _rowH.Count || col < 0 || col >= _colW.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            return _cells[row * _colW.Count + col];
        }

        public CellRange Cells => new CellRange(this, 0, 0, _rowH.Count - 1, _colW.Count - 1);
        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);

        public void MergeCells(CellRange range)
        {
            AssertWriteEnabled();
            _merges.RemoveAll(m => !(m[2] < range.TopRow || m[0] > range.BottomRow || m[3] < range.LeftColumn || m[1] > range.RightColumn));
            _merges.Add(new[] { range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn });
        }
        /// <summary>The merged range a cell lies in; null when it is not merged.</summary>
        public CellRange GetMergeRange(int row, int column)
        {
            foreach (var m in _merges) if (row >= m[0] && row <= m[2] && column >= m[1] && column <= m[3]) return new CellRange(this, m[0], m[1], m[2], m[3]);
            return null;
        }

        /// <summary>A block shown in the cell (its scale fitted to the cell when autoFit).</summary>
        public void SetBlockTableRecordId(int row, int column, ObjectId blockId, bool autoFit)
        {
            AssertWriteEnabled();
            var c = At(row, column);
            c.Block = blockId; c.AutoScale = autoFit; c.Text = "";
            if (autoFit) c.Scale = FitScale(row, column);
        }
        double FitScale(int row, int column)
        {
            var c = At(row, column);
            if (!(Symbols.Open(c.Block) is BlockTableRecord btr)) return 1;
            var pts = new List<Point3d>();
            foreach (ObjectId id in btr) if (Symbols.Open(id) is Entity e) foreach (var p in e.Pieces()) p.AddExtents(pts);
            if (pts.Count == 0) return 1;
            var ext = Geo.Extents(pts);
            double w = ext.MaxPoint.X - ext.MinPoint.X, h = ext.MaxPoint.Y - ext.MinPoint.Y;
            double cw = _colW[column] - 2 * HMargin, ch = _rowH[row] - 2 * VMargin;
            double s = double.MaxValue;
            if (w > 0) s = Math.Min(s, cw / w);
            if (h > 0) s = Math.Min(s, ch / h);
            return s == double.MaxValue || s <= 0 ? 1 : s;
        }

        public bool HasSubSelection => _sub != null;
        public CellRange SubSelection => _sub == null ? null : new CellRange(this, _sub[0], _sub[1], _sub[2], _sub[3]);

        /// <summary>Grows each row to what its cells need: their lines of text, or their blocks at scale.</summary>
        public void GenerateLayout()
        {
            for (int r = 0; r < _rowH.Count; r++)
                for (int c = 0; c < _colW.Count; c++)
                {
                    var m = GetMergeRange(r, c);
                    if (m != null && (m.TopRow != r || m.LeftColumn != c || m.BottomRow != m.TopRow)) continue;
                    var cell = At(r, c);
                    double need = 0;
                    if (cell.Text.Length > 0)
                    {
                        double th = TextHeightOf(r);
                        int lines = MText.Paragraphs(cell.Text).Count;
                        need = th + (lines - 1) * th * 5.0 / 3.0 + 2 * VMargin;
                    }
                    else if (!cell.Block.IsNull && cell.AutoScale) cell.Scale = FitScale(r, c);
                    if (need > _rowH[r]) _rowH[r] = need;
                }
        }

        // ---- geometry: rows run down from the position, columns along the direction ----
        Vector3d Across => Direction;
        Vector3d Down => -Normal.GetNormal().CrossProduct(Direction);
        Point3d Corner(int row, int col)
        {
            double x = 0, y = 0;
            for (int i = 0; i < col; i++) x += _colW[i];
            for (int i = 0; i < row; i++) y += _rowH[i];
            return Position + Across * x + Down * y;
        }
        internal override List<Piece> Pieces()
        {
            Point3d a = Corner(0, 0), b = Corner(0, _colW.Count), c = Corner(_rowH.Count, _colW.Count), d = Corner(_rowH.Count, 0);
            return new List<Piece> { new LinePiece(a, b), new LinePiece(b, c), new LinePiece(c, d), new LinePiece(d, a) };
        }

        /// <summary>The grid lines (hidden borders and the insides of merged ranges left out), an MText for
        /// each cell's text and a block reference for each cell's block.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            void Add(Entity e) { e.SetPropertiesFrom(this); entitySet.Add(e); }
            for (int r = 0; r < _rowH.Count; r++)
                for (int c = 0; c < _colW.Count; c++)
                {
                    var m = GetMergeRange(r, c) ?? new CellRange(this, r, c, r, c);
                    var cell = At(r, c);
                    // each cell draws its top and left edges; the last row and column their bottom and right
                    if (m.TopRow == r && Visible(cell.Top, r > 0 ? At(r - 1, c).Bottom : null)) Add(new Line(Corner(r, c), Corner(r, c + 1)));
                    if (m.LeftColumn == c) Add(new Line(Corner(r, c), Corner(r + 1, c)));
                    if (r == _rowH.Count - 1 && Visible(cell.Bottom, null)) Add(new Line(Corner(r + 1, c), Corner(r + 1, c + 1)));
                    if (c == _colW.Count - 1) Add(new Line(Corner(r, c + 1), Corner(r + 1, c + 1)));
                    if (m.TopRow != r || m.LeftColumn != c) continue;
                    Point3d tl = Corner(r, c), br = Corner(m.BottomRow + 1, m.RightColumn + 1);
                    if (cell.Text.Length > 0)
                    {
                        int a = (int)cell.Align, row = (a - 1) / 3, col = (a - 1) % 3;
                        var w = br - tl; double cw = w.DotProduct(Across), ch = w.DotProduct(Down);
                        var at = tl + Across * (HMargin + (cw - 2 * HMargin) * col / 2.0) + Down * (VMargin + (ch - 2 * VMargin) * row / 2.0);
                        Add(new MText { Contents = cell.Text, Location = at, Attachment = (AttachmentPoint)a, TextHeight = TextHeightOf(r), Normal = Normal, Rotation = Rotation, TextStyleId = Style?.TextStyle(RowType.DataRow) ?? ObjectId.Null });
                    }
                    else if (!cell.Block.IsNull)
                        Add(new BlockReference(tl + (br - tl) * 0.5, cell.Block) { ScaleFactors = new Scale3d(cell.Scale), Rotation = Rotation, Normal = Normal });
                }
        }
        static bool Visible(bool? mine, bool? neighbour) => (mine ?? true) && (neighbour ?? true);

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            double s = ScaleIn(Normal, transform);
            var n2 = Carry(Normal, transform);
            Rotation = CarryAngle(Rotation, Normal, n2, transform);
            Position = Position.TransformBy(transform);
            Normal = n2;
            for (int i = 0; i < _rowH.Count; i++) _rowH[i] *= s;
            for (int i = 0; i < _colW.Count; i++) _colW[i] *= s;
        }
    }

    /// <summary>A rectangle of a table's cells.</summary>
    public partial class CellRange
    {
        internal readonly Table Table;
        internal CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        { Table = table; TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, Math.Min(topRow, bottomRow), Math.Min(leftColumn, rightColumn), Math.Max(topRow, bottomRow), Math.Max(leftColumn, rightColumn));

        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public Cell this[int row, int column] => new Cell(Table, row, column);

        IEnumerable<Table.CellData> All()
        {
            for (int r = TopRow; r <= BottomRow; r++) for (int c = LeftColumn; c <= RightColumn; c++) yield return Table.At(r, c);
        }
        /// <summary>The text of the range's first cell; setting it sets every cell of the range.</summary>
        public string TextString
        {
            get => Table.At(TopRow, LeftColumn).Text;
            set { Table.AssertWriteEnabled(); foreach (var c in All()) { c.Text = value ?? ""; c.Block = ObjectId.Null; } }
        }
        public CellAlignment Alignment
        {
            get => Table.At(TopRow, LeftColumn).Align;
            set { Table.AssertWriteEnabled(); foreach (var c in All()) c.Align = value; }
        }
        public CellBorders Borders => new CellBorders(this);
        public CellContentsCollection Contents => new CellContentsCollection(Table, TopRow, LeftColumn);
    }

    public partial class CellBorders
    {
        readonly CellRange _range;
        internal CellBorders(CellRange range) { _range = range; }
        /// <summary>
        /// Only the top and bottom borders are kept in this stub. AutoCAD's CellBorders also has
        /// left, right, inside horizontal and inside vertical borders. Here the side lines of each
        /// cell are always drawn when the table is exploded.
        /// </summary>
        public CellBorder Top => new CellBorder(_range, true);
        public CellBorder Bottom => new CellBorder(_range, false);
    }

    /// <summary>The top or bottom side of the cells of a range: only the cells on that edge of the range take it.</summary>
    public partial class CellBorder
    {
        readonly CellRange _range; readonly bool _top;
        internal CellBorder(CellRange range, bool top) { _range = range; _top = top; }
        IEnumerable<Table.CellData> Edge()
        {
            int r = _top ? _range.TopRow : _range.BottomRow;
            for (int c = _range.LeftColumn; c <= _range.RightColumn; c++) yield return _range.Table.At(r, c);
        }
        public bool? IsVisible
        {
            get { foreach (var c in Edge()) return (_top ? c.Top : c.Bottom) ?? true; return null; }
            set
            {
                _range.Table.AssertWriteEnabled();
                foreach (var c in Edge()) if (_top) c.Top = value; else c.Bottom = value;
            }
        }
    }

    /// <summary>What a cell shows: one content, its text or its block (none when the cell is empty).</summary>
    public partial class CellContentsCollection
    {
        readonly Table _t; readonly int _r, _c;
        internal CellContentsCollection(Table t, int r, int c) { _t = t; _r = r; _c = c; }
        /// <summary>
        /// A cell reports one content at most here: its text, or else its block. An AutoCAD cell
        /// can hold several contents at once, but this stub does not keep more than one.
        /// </summary>
        public int Count { get { var d = _t.At(_r, _c); return d.Text.Length > 0 || !d.Block.IsNull ? 1 : 0; } }
        public CellContent this[int index]
        {
            get { if (index < 0 || index >= Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); return new CellContent(_t, _r, _c); }
        }
    }

    public class CellContent
    {
        readonly Table _t; readonly int _r, _c;
        internal CellContent(Table t, int r, int c) { _t = t; _r = r; _c = c; }
        public string TextString { get => _t.At(_r, _c).Text; set { _t.AssertWriteEnabled(); _t.At(_r, _c).Text = value ?? ""; } }
        public ObjectId BlockTableRecordId => _t.At(_r, _c).Block;
        public double Scale { get => _t.At(_r, _c).Scale; set { _t.AssertWriteEnabled(); _t.At(_r, _c).Scale = value; } }
        public bool IsAutoScale { get => _t.At(_r, _c).AutoScale; set { _t.AssertWriteEnabled(); _t.At(_r, _c).AutoScale = value; } }
    }

    public partial class RowsCollection : IEnumerable<Row>
    {
        readonly Table _t;
        internal RowsCollection(Table t) { _t = t; }
        public int Count => _t._rowH.Count;
        public Row this[int index] { get { if (index < 0 || index >= Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); return new Row(_t, index); } }
        public IEnumerator<Row> GetEnumerator() { for (int i = 0; i < Count; i++) yield return new Row(_t, i); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ColumnsCollection : IEnumerable<Column>
    {
        readonly Table _t;
        internal ColumnsCollection(Table t) { _t = t; }
        public int Count => _t._colW.Count;
        public Column this[int index] { get { if (index < 0 || index >= Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); return new Column(_t, index); } }
        public IEnumerator<Column> GetEnumerator() { for (int i = 0; i < Count; i++) yield return new Column(_t, i); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
