// Stand-in for the AutoCAD API: a table cell, a range of one (its text, alignment, borders and
// contents come from CellRange, see Table.cs).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Cell
    {
        internal Cell(Table table, int row, int column) : base(table, row, column, row, column) { }
    }
}
