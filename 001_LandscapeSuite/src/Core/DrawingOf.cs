/*
 * Finds the file path a drawing database belongs to. For an export-format name it looks for an
 * open document with the same database and derives the path from that document's name, otherwise
 * it uses the twin DWG name, then the name itself.
 */
namespace LandscapeSuite.Core
{
    public static class DrawingOf
    {
        public static string Path(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // A null database, or a file name that cannot be read, gives "".
            if (db == null) return "";
            string name;
            try { name = db.Filename ?? ""; } catch { name = ""; }
            if (!DrawingPath.IsExportFormat(name)) return name;
            try
            {
                foreach (Autodesk.AutoCAD.ApplicationServices.Document bd in Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager)
                {
                    if (SameDrawing.Is(bd.Database, db))
                        return DrawingPath.Own(name, bd.Name);
                }
            }
            catch { }
            return DrawingPath.TwinDwg(name) ?? name;
        }
    }
}
