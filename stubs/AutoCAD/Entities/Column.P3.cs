// Stand-in for the AutoCAD API: a table column, a range down all rows, with its width.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Column
    {
        internal Column(Table table, int index) : base(table, 0, index, table.NumRows - 1, index) { }
        public double Width
        {
            get => Table._colW[LeftColumn];
            set { Table.AssertWriteEnabled(); Table._colW[LeftColumn] = value; }
        }
    }
}
