// Stand-in for the AutoCAD API: how entities find the symbol-table records they name (layers,
// linetypes, text styles, dimension styles) and read a referenced object.
namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class Symbols
    {
        internal enum Table { Layer, Linetype, TextStyle, DimStyle }

        /// <summary>The record of that name in the database's table; Null when there is none.</summary>
        public static ObjectId IdOf(Database db, Table table, string name)
        {
            if (db == null || string.IsNullOrEmpty(name)) return ObjectId.Null;
            var tableId = table == Table.Layer ? db.LayerTableId : table == Table.Linetype ? db.LinetypeTableId
                : table == Table.TextStyle ? db.TextStyleTableId : db.DimStyleTableId;
            var st = tableId.Target as SymbolTable;
            return st != null && st.Has(name) ? st[name] : ObjectId.Null;
        }

        public static string NameOf(ObjectId id) => id.IsNull ? null : (id.Target as SymbolTableRecord)?.Name;

        /// <summary>The object behind an id, as it stands (no transaction needed).</summary>
        public static DBObject Open(ObjectId id) => id.IsNull || id.IsErased ? null : id.Target;
    }
}
