/*
 * Carries out Change Item's Keep on the active drawing's changed objects, given as handles.
 * AdoptWornSymbol copies the definition of the first block reference among them into the project
 * as a symbol. It records that symbol as the item's own, or as its plants' symbol for an area
 * card. SizeToSpread scales each of those references evenly so its larger plan side matches the
 * item's spread, converted from metres into the drawing's unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Change Item's Keep: the block the changed things wear becomes the item's symbol on this
    /// project, and, when asked, each kept block is sized to the item's spread.
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// The block the kept things wear, copied into this project as a symbol and made the
        /// item's — its plants' symbol when the card draws as an area.
        /// </summary>
        private void AdoptWornSymbol(BlockDef to, List<string> handles, bool areaCard)
        {
            if (to == null || handles == null || handles.Count == 0) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            ObjectId defId = ObjectId.Null;
            string blockName = null;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Only the first handle that resolves to a block reference counts; if the things
                // wear different blocks, whichever comes first is adopted.
                foreach (ObjectId id in IdsOfHandles(doc, handles))
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    defId = br.BlockTableRecord;
                    blockName = br.Name;
                    break;
                }
                tr.Commit();
            }
            if (defId.IsNull) { Log("change item › the changed things wear no block to keep — " + to.Name + " keeps its own symbol."); return; }
            // The harvest is released in the finally block, whether the filing succeeded or threw.
            BlockHarvester.Harvest harvest = null;
            string symId = null;
            try
            {
                harvest = BlockHarvester.FromBlockDefinition(doc, defId);
                // When the item's category is not among those loaded, a new Category with only the
                // item's category id and an empty name is used.
                var category = _cats.FirstOrDefault(c => c != null && c.Id == to.CategoryId) ?? new Category { Id = to.CategoryId, Name = "" };
                symId = harvest == null ? null : SymbolIntake.FileJobSymbol(category, harvest, SymbolNameFor(blockName, harvest, to));
            }
            catch (Exception ex) { Fault.Note("SuitePalette.AdoptWornSymbol — the worn block was not copied into the project", ex); }
            finally { DropHarvest(harvest); }
            if (string.IsNullOrEmpty(symId)) { Log("change item › " + blockName + " could not be copied into this project — " + to.Name + " keeps its own symbol."); return; }
            try
            {
                // An area card records the symbol for its plants through DrawAs. Otherwise the
                // block's symbol is saved, and the in-memory BlockDef is updated to match.
                if (areaCard) LandscapeSuite.Core.Placing.DrawAs.SetPlantsSymbol(to.Id, symId);
                else { Db.SetBlockSymbol(to.Id, symId); to.SymbolId = symId; }
                Log("change item › " + blockName + " is now " + to.Name + "'s " + (areaCard ? "plants' symbol" : "symbol") + " on this project.");
            }
            catch (Exception ex) { Fault.Note("SuitePalette.AdoptWornSymbol — the symbol was not recorded", ex); Log("change item › the symbol was not recorded: " + ex.Message); }
        }

        /// <summary>Each kept block scaled evenly so its larger side is the item's spread, in the drawing's unit.</summary>
        private void SizeToSpread(BlockDef to, List<string> handles, double spreadMeters)
        {
            // The negated comparison also rejects NaN, so only a positive spread resizes anything.
            if (to == null || handles == null || handles.Count == 0 || !(spreadMeters > 0)) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            double perUnit = CountEngine.MetersPer(ThumbnailService.UnitShortOf(doc.Database));
            if (!(perUnit > 0)) { Log("change item › the drawing's unit is unread — the blocks keep their size."); return; }
            // This converts the spread into drawing units: 2.4 m in a drawing at 0.001 m per unit
            // is 2400.
            double want = spreadMeters / perUnit;
            List<ObjectId> ids = IdsOfHandles(doc, handles);
            int sized = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (ObjectId id in ids)
                {
                    var br = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
                    if (br == null) continue;
                    Extents3d ext;
                    try { ext = br.GeometricExtents; } catch { continue; }
                    // The extents already include the current scale, so multiplying each factor by
                    // want/side brings the larger side to the target. For example, a side of 1200
                    // with want 2400 gives f = 2. A block with no width or height is skipped, so
                    // nothing is divided by zero.
                    double side = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y);
                    if (!(side > 1e-9)) continue;
                    double f = want / side;
                    Scale3d s = br.ScaleFactors;
                    br.ScaleFactors = new Scale3d(s.X * f, s.Y * f, s.Z * f);
                    sized++;
                }
            });
            Log("change item › " + sized + " kept block(s) sized to " + to.Name + "'s spread, " + spreadMeters.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " m.");
        }
    }
}
