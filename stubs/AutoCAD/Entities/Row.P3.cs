// Stand-in for the AutoCAD API: a table row, a range across all columns, with its height.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Row
    {
        internal Row(Table table, int index) : base(table, index, 0, index, table.NumColumns - 1) { }
        public double Height
        {
            get => Table._rowH[TopRow];
            set { Table.AssertWriteEnabled(); Table._rowH[TopRow] = value; }
        }
    }
}
