using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Data;
using DrawingApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Brings a block into the library: read from a drawing file, or taken out of the drawing in
    /// front (written to a file of its own), with what it declares — its unit and its attributes
    /// — and filed on a shelf. Also the one rule for a file-safe name and the unit words a
    /// drawing's INSUNITS reads as.
    /// </summary>
    public static class BlockHarvester
    {
        /// <summary>A block ready to file: the drawing it lives in, whether that file is a temporary
        /// one (taken out of a drawing) or a DXF still to be converted, what it declares, and the
        /// name it came with.</summary>
        public sealed class Harvest
        {
            public string SourcePath;
            public bool IsTemp;
            public bool NeedsDxfConvert;
            public string DetectedUnits;                 // short word; null where it declares none
            public Dictionary<string, string> Attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string SuggestedName;
            public bool SuiteDef;                        // a definition the suite itself made
        }

        #region Names and units

        /// <summary>A name as a file or folder may carry it: every character the disk will not take
        /// becomes '-', outer spaces and dots go; "Unnamed" where nothing is left.</summary>
        public static string Sanitize(string name)
        {
            var bad = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }));
            var sb = new StringBuilder();
            foreach (char c in name ?? "") sb.Append(bad.Contains(c) || c < ' ' ? '-' : c);
            string s = sb.ToString().Trim().TrimEnd('.').Trim();
            return s.Length == 0 ? "Unnamed" : s;
        }

        /// <summary>A drawing unit's short word ("mm", "cm", "m", "in", "ft"); null where it names none.</summary>
        public static string UnitsShort(UnitsValue u)
        {
            switch (u)
            {
                case UnitsValue.Millimeters: return "mm";
                case UnitsValue.Centimeters: return "cm";
                case UnitsValue.Meters: return "m";
                case UnitsValue.Inches: return "in";
                case UnitsValue.Feet: return "ft";
                default: return null;
            }
        }

        /// <summary>The drawing unit a short word stands for; Undefined for any other.</summary>
        public static UnitsValue UnitsFromShort(string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "mm": return UnitsValue.Millimeters;
                case "cm": return UnitsValue.Centimeters;
                case "m": return UnitsValue.Meters;
                case "in": return UnitsValue.Inches;
                case "ft": return UnitsValue.Feet;
                default: return UnitsValue.Undefined;
            }
        }

        /// <summary>A short unit word as a sentence names it.</summary>
        public static string UnitsWord(string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "mm": return "millimetres";
                case "cm": return "centimetres";
                case "m": return "metres";
                case "in": return "inches";
                case "ft": return "feet";
                case "":
                case "unitless": return "no unit";
                default: return unit.Trim();
            }
        }

        // The suite's own definitions: its reserved object blocks and its LS_ / LS- named ones.
        static bool IsSuiteName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return CountEngine.IsSuiteObjectBlock(name)
                || name.StartsWith("LS_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("LS-", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Reading

        // What a block table record declares: its attribute definitions' tags and default texts.
        static void ReadAttrs(Transaction tr, BlockTableRecord btr, Dictionary<string, string> into)
        {
            foreach (ObjectId id in btr)
            {
                if (id.IsErased) continue;
                var ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (ad == null || string.IsNullOrEmpty(ad.Tag)) continue;
                string text = ad.IsMTextAttributeDefinition && ad.MTextAttributeDefinition != null
                    ? ad.MTextAttributeDefinition.Contents : ad.TextString;
                into[ad.Tag] = text ?? "";
            }
        }

        /// <summary>A drawing file as a harvest: its declared unit and the attributes its model space
        /// defines. A DXF is read through a side drawing and marked for conversion when filed.</summary>
        public static Harvest FromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new FileNotFoundException("no drawing file there", path);
            var h = new Harvest
            {
                SourcePath = path,
                NeedsDxfConvert = string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase),
                SuggestedName = Path.GetFileNameWithoutExtension(path)
            };
            h.SuiteDef = IsSuiteName(h.SuggestedName);
            using (var db = new Database(false, true))
            {
                if (h.NeedsDxfConvert) WorkingKeep.DxfIn(db, path, "BlockHarvester");
                else SafeRead.Read(db, path, FileShare.ReadWrite, true, "");
                h.DetectedUnits = UnitsShort(db.Insunits);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    ReadAttrs(tr, ms, h.Attrs);
                    tr.Commit();
                }
            }
            return h;
        }

        /// <summary>A block definition of the drawing in front, written out to a drawing of its own
        /// (a temporary file), as a harvest.</summary>
        public static Harvest FromBlockDefinition(Document doc, ObjectId defId)
        {
            if (doc == null || defId.IsNull) return null;
            Database db = doc.Database;
            var h = new Harvest { IsTemp = true, DetectedUnits = UnitsShort(db.Insunits) };
            using (UndoGroup.ReadLock(doc))
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var btr = tr.GetObject(defId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || btr.IsLayout || btr.IsFromExternalReference) { tr.Commit(); return null; }
                    h.SuggestedName = btr.Name;
                    h.SuiteDef = IsSuiteName(btr.Name);
                    ReadAttrs(tr, btr, h.Attrs);
                    tr.Commit();
                }
                string dir = Path.Combine(Path.GetTempPath(), "LandscapeSuite", "harvest");
                Directory.CreateDirectory(dir);
                h.SourcePath = Path.Combine(dir, Sanitize(h.SuggestedName) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dwg");
                using (Database wb = db.Wblock(defId))
                {
                    wb.Insunits = db.Insunits;
                    wb.SaveAs(h.SourcePath, DwgVersion.Current);
                }
            }
            return h;
        }

        /// <summary>Asks for blocks in the drawing in front and harvests each definition picked
        /// (once, however many of its inserts were picked). Empty when nothing is picked.</summary>
        public static List<Harvest> FromBlocksInDrawing()
        {
            var got = new List<Harvest>();
            Document doc = DrawingApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return got;
            var opts = new PromptSelectionOptions { MessageForAdding = "\n" + Brand.LinePrefix + " Pick the blocks to file as symbols (Enter when done): " };
            var res = doc.Editor.GetSelection(opts, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
            if (res.Status != PromptStatus.OK || res.Value == null) return got;
            var defs = new List<ObjectId>();
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in res.Value.GetObjectIds())
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    ObjectId def = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                    if (!defs.Contains(def)) defs.Add(def);
                }
                tr.Commit();
            }
            foreach (var def in defs)
            {
                try { var h = FromBlockDefinition(doc, def); if (h != null) got.Add(h); }
                catch (Exception ex) { Fault.Note("BlockHarvester.FromBlocksInDrawing — a block was not taken", ex); }
            }
            return got;
        }

        #endregion

        #region Filing

        /// <summary>Files a harvest on its shelf in the library (Blocks, by root and shelf; the domain's
        /// folder in the new layout) under the name given, the unit written into it where it
        /// declares none. Returns the path relative to the library. With overwrite false an existing
        /// file of that name is kept and the new one numbered.</summary>
        public static string FileIntoLibrary(Harvest h, string rootName, string shelfName, string name, string units, bool overwrite)
        {
            if (h == null || string.IsNullOrEmpty(h.SourcePath)) throw new ArgumentException("nothing to file");
            string root = Db.LibraryRoot;
            string dir = LibraryHome.IsNewLayout(root)
                ? Path.Combine(LibraryHome.Dir(LibraryHome.Kind.Blocks), LibraryHome.DomainFolder(rootName), Sanitize(shelfName))
                : Path.Combine(root, "Blocks", Sanitize(rootName), Sanitize(shelfName));
            Directory.CreateDirectory(dir);
            string stem = Sanitize(name);
            string dest = Path.Combine(dir, stem + ".dwg");
            for (int n = 2; !overwrite && File.Exists(dest); n++) dest = Path.Combine(dir, stem + " (" + n + ").dwg");

            UnitsValue want = UnitsFromShort(units);
            bool stamp = want != UnitsValue.Undefined && h.DetectedUnits == null;
            if (h.NeedsDxfConvert || stamp)
            {
                using (var db = new Database(false, true))
                {
                    if (h.NeedsDxfConvert) WorkingKeep.DxfIn(db, h.SourcePath, "BlockHarvester");
                    else { SafeRead.Read(db, h.SourcePath, FileShare.ReadWrite, true, ""); db.CloseInput(true); }
                    if (stamp) db.Insunits = want;
                    db.SaveAs(dest, DwgVersion.Current);
                }
            }
            else File.Copy(h.SourcePath, dest, overwrite);
            if (h.IsTemp) { try { File.Delete(h.SourcePath); } catch { } }
            return LibraryHome.Rel(dest);
        }

        #endregion
    }
}
