using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A harvested block (from a file or from the drawing) filed as a plan symbol on a shelf:
    /// into the library's Symbols folder for the office, or into the project's own
    /// Items\Symbols folder for a symbol only this project keeps. The figure is copied (a
    /// DXF converted), its thumbnail drawn, and the symbol recorded.
    /// </summary>
    public static class SymbolIntake
    {
        /// <summary>The word a shelf's unnamed symbols are called by ("Trees" gives "Tree").</summary>
        public static string CategoryBaseName(Category shelf)
        {
            return SymbolNames.ShelfWord(shelf == null ? "" : shelf.Name);
        }

        /// <summary>File the harvest in the library on the shelf under the shelf's next
        /// numbered name; returns the new symbol's id, or null when nothing was filed.</summary>
        public static string FileAndAddSymbol(Category shelf, BlockHarvester.Harvest h, string baseName)
        {
            if (shelf == null || h == null || string.IsNullOrEmpty(h.SourcePath)) return null;
            try
            {
                var names = Db.GetCategorySymbols(shelf.Id).Select(s => s.Name);
                string name = SymbolNames.NextShelfName(string.IsNullOrWhiteSpace(baseName) ? shelf.Name : baseName, names, 0);
                string dir = Path.Combine(LibraryHome.Dir(LibraryHome.Kind.Symbols), BlockHarvester.Sanitize(shelf.Name ?? "Symbols"));
                string dest = Copy(h, dir, name);
                string thumb = null;
                try { thumb = ThumbnailService.RenderSymbolThumb(dest, "sym_" + Guid.NewGuid().ToString("N")); }
                catch (Exception ex) { Fault.Note("SymbolIntake — " + name + " has no thumbnail yet", ex); }
                return Db.AddCategorySymbol(shelf.Id, name, LibraryHome.Rel(dest), h.DetectedUnits, false, thumb);
            }
            catch (Exception ex)
            {
                Fault.Note("SymbolIntake.FileAndAddSymbol — " + Path.GetFileName(h.SourcePath) + " was not filed", ex);
                return null;
            }
        }

        /// <summary>File the harvest as a symbol of this project only, on the shelf, under
        /// the name; a symbol of that name already on the shelf is used again. Returns its id,
        /// or null when the project could not take it.</summary>
        public static string FileJobSymbol(Category shelf, BlockHarvester.Harvest h, string fileName)
        {
            if (shelf == null || h == null || string.IsNullOrEmpty(h.SourcePath)) return null;
            string name = BlockHarvester.Sanitize(string.IsNullOrWhiteSpace(fileName) ? CategoryBaseName(shelf) : fileName);
            try
            {
                string have = Db.JobOnlySymbolNamed(shelf.Id, name);
                if (have != null)
                {
                    if (h.IsTemp) { try { File.Delete(h.SourcePath); } catch { } }
                    return have;
                }
                string id = Guid.NewGuid().ToString();
                string dir = Db.JobSymbolFolderAbs(id);
                if (dir == null) return null;
                string dest = Copy(h, dir, name);
                var sym = new CategorySymbol
                {
                    Id = id, CategoryId = shelf.Id ?? "", Name = name, Kind = "block",
                    SourceRelPath = Db.JobSymbolFolderRel(id) + "\\" + Path.GetFileName(dest),
                    Units = h.DetectedUnits,
                };
                try
                {
                    string png = ThumbnailService.RenderSymbolThumb(dest, "sym_" + Guid.NewGuid().ToString("N"));
                    if (!string.IsNullOrEmpty(png) && File.Exists(png))
                    {
                        string thumb = "thumb" + Path.GetExtension(png);
                        File.Copy(png, Path.Combine(dir, thumb), true);
                        sym.ThumbPath = Db.JobSymbolFolderRel(id) + "\\" + thumb;
                    }
                }
                catch (Exception ex) { Fault.Note("SymbolIntake — " + name + " has no thumbnail yet", ex); }
                return Db.AddJobOnlySymbol(sym) ? id : null;
            }
            catch (Exception ex)
            {
                Fault.Note("SymbolIntake.FileJobSymbol — " + name + " was not filed for the project", ex);
                return null;
            }
        }

        // The figure copied into the folder as <name>.dwg (numbered when taken); a DXF is
        // converted on the way. A temporary harvest is deleted once copied.
        private static string Copy(BlockHarvester.Harvest h, string dir, string name)
        {
            Directory.CreateDirectory(dir);
            string stem = BlockHarvester.Sanitize(name);
            string dest = Path.Combine(dir, stem + ".dwg");
            for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, stem + " (" + n + ").dwg");
            if (h.NeedsDxfConvert)
            {
                using (var db = new Database(false, true))
                {
                    WorkingKeep.DxfIn(db, h.SourcePath, "SymbolIntake");
                    db.SaveAs(dest, DwgVersion.Current);
                }
            }
            else File.Copy(h.SourcePath, dest, false);
            if (h.IsTemp) { try { File.Delete(h.SourcePath); } catch { } }
            return dest;
        }
    }
}
