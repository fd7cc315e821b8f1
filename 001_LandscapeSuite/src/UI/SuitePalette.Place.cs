using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Laying;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // Paves an area with the block in the active drawing.
        private void LayPaving(BlockDef def, string vk)
        {
            var doc = Acad.DocumentManager.MdiActiveDocument;
            if (doc == null) { Log("lay › open a drawing first."); return; }
            try { LayRun.Pave(doc.Database, def.Id, vk, def.Name); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.LayPaving — LSLAY was not started", ex); Log("lay › " + ex.Message); }
        }

        // A guest's item is merged into the user's library first; the merged copy is what gets placed.
        // Anything but OK places nothing.
        private BlockDef GuardGuest(BlockDef def)
        {
            // Items already in the user's library pass through unchanged.
            if (!IsGuestDef(def)) return def;
            if (MessageBox.Show("\"" + def.Name + "\" belongs to " + ProjectLibrary.OpenName +
                " — it is not in your library.\n\nPlacing it makes it yours: it will be merged into your library first, then placed as your item.\n\nMerge & place?",
                "Merge & place", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return null;
            string why; var mine = Adopt.MergeOne(def, out why);
            // A failed merge reports its reason twice, in the log and in a warning box, and places
            // nothing.
            if (mine == null) { Log("place › " + why); MessageBox.Show(why, "Merge & place", MessageBoxButton.OK, MessageBoxImage.Warning); return null; }
            // The library is reloaded before the lookup below; without it the merged item would
            // not be among the blocks yet.
            ReloadLibrary(); AfterProjectLibChanged();
            // The merged copy is looked up in the reloaded library by ordinal id match, so the
            // placed object is the one the palette now holds; when it is not found, the copy Adopt
            // returned is used instead.
            var queued = _blocks.FirstOrDefault(b => string.Equals(b.Id, mine.Id, StringComparison.Ordinal)) ?? mine;
            Log("place › merged \"" + queued.Name + "\" into your library.");
            return queued;
        }

        // Data cards are placed through a symbol; plain blocks switch to the drawing and
        // are placed directly.
        private void PlacePlant(BlockDef def, int pathMode = 0, Dictionary<string, string> preset = null)
        {
            if (LockedDoor("place")) return;
            def = GuardGuest(def);
            if (def == null) return;
            // The symbol recorded for the job wins over the definition's own.
            try
            {
                // A read failure here is only noted; the definition keeps its own symbol.
                var jobPick = Db.BlockJobFirst(def.Id);
                if (jobPick != null && !string.IsNullOrEmpty(jobPick.SymbolId)) def.SymbolId = jobPick.SymbolId;
            }
            catch (System.Exception ex) { Fault.Note("PlacePlant — reading the recorded symbol", ex); }
            // Furniture leaves before the fields below are cleared, because PlaceFurniture clears
            // and resolves them itself.
            if (DomainOfDef(def) == "furn") { PlaceFurniture(def, pathMode, preset); return; }
            // The placement fields are cleared before the preset is read, so values from an
            // earlier placement of the same definition never carry over.
            def.PlacementSize = null;
            def.PlacementApp = null;
            def.PlacementPattern = null;
            def.PlacementFinish = null;
            def.PlacementColours = null;
            try
            {
                if (preset != null)
                {
                    string v;
                    if (preset.TryGetValue("dimensions", out v)) def.PlacementSize = v;
                    if (preset.TryGetValue("application", out v)) def.PlacementApp = v;
                    if (preset.TryGetValue("laying_pattern", out v)) def.PlacementPattern = v;
                    if (preset.TryGetValue("finish", out v)) def.PlacementFinish = v;
                    if (preset.TryGetValue("colours", out v)) def.PlacementColours = v;
                }
                // Hardscape reads no sizes here.
                var sizes = IsHardscapeItem(def) ? new List<BlockSize>() : Db.GetBlockSizes(def.Id);
                // A single offered size is taken as the size when no preset gave one, so one-size
                // items place without asking.
                if (sizes.Count == 1 && string.IsNullOrEmpty(def.PlacementSize))
                    def.PlacementSize = FurnitureSizes.LabelOf(sizes[0]);
                // Several sizes and none chosen: placing stops here and the user is asked to pick
                // on the item list; nothing is drawn on this call.
                if (sizes.Count > 1 && string.IsNullOrEmpty(def.PlacementSize))
                {
                    ItemsSay("Pick a size to draw it.", true);
                    return;
                }
                var chosen = new List<string>();
                if (!string.IsNullOrEmpty(def.PlacementSize)) chosen.Add(def.PlacementSize);
                if (!string.IsNullOrEmpty(def.PlacementApp)) chosen.Add(def.PlacementApp);
                if (!string.IsNullOrEmpty(def.PlacementPattern)) chosen.Add(def.PlacementPattern);
                if (!string.IsNullOrEmpty(def.PlacementFinish)) chosen.Add(def.PlacementFinish);
                if (chosen.Count > 0)
                    Log("place › " + def.Name + " — " + string.Join(" · ", chosen) + ".");
            }
            catch { }
            // The layer is worked out once, after the preset and size are settled, and every path
            // below places onto it.
            string layer = LayerFor(def);

            if (def.IsDataCard)
            {
                // The shelf's OWN symbols come first; its project's come after them.
                string programme = SoftscapeRootId();
                if (IsSoftscape(def.CategoryId, programme))
                {
                    // The base hatch look, when one is allocated and the tile wears nothing of its own:
                    // it IS the surface's look, so there is nothing to ask.
                    var bhl = WornSymbol(def) == null && !DrawAsSaysPlants(def) ? BaseHatchLook.Of(def.Id) : null;
                    if (bhl != null)
                    {
                        PlacePlantSymbol(def, new CategorySymbol
                        {
                            CategoryId = def.CategoryId, Name = bhl.Pattern, Kind = "hatch",
                            HatchPattern = bhl.Pattern, HatchScale = bhl.Scale > 0 ? bhl.Scale : 1, HatchAngle = bhl.Angle, HatchColor = bhl.Color
                        }, layer, false, pathMode);
                        return;
                    }
                    // Softscape: the shelf's own shapes and the programme's hatch patterns. A symbol
                    // the definition already wears still wins without asking.
                    var shapes = Db.GetCategorySymbols(def.CategoryId).Where(s => !s.IsHatch && !s.IsLinear).ToList();
                    // Softscape takes only the shelf's non-hatch, non-linear shapes, and from the
                    // programme only its hatches.
                    if (programme != null) shapes.AddRange(Db.GetCategorySymbols(programme).Where(s => s.IsHatch));
                    // With no shapes at all, a symbol id stored on the card is tried first; the
                    // picker opens only when that id finds nothing, and a cancelled pick places
                    // nothing.
                    if (shapes.Count == 0)
                    {
                        // Legacy cards stored the shape name on the card itself.
                        var legacy = string.IsNullOrEmpty(def.SymbolId) ? null : Db.GetCategorySymbol(def.SymbolId);
                        if (legacy == null)
                        {
                            legacy = PickSymbolNow(def, shapes, JobCount.KeysInJob(), false);
                            if (legacy == null) return;
                        }
                        PlacePlantSymbol(def, legacy, layer, false, pathMode);
                        return;
                    }
                    if (!string.IsNullOrEmpty(def.SymbolId))
                    {
                        // The worn symbol is searched in the gathered shapes first, then read from
                        // the database, so a symbol outside this shelf still places.
                        var worn = shapes.FirstOrDefault(s => s.Id == def.SymbolId) ?? Db.GetCategorySymbol(def.SymbolId);
                        if (worn != null) { PlacePlantSymbol(def, worn, layer, false, pathMode); return; }
                    }
                    var present = JobCount.KeysInJob();
                    if (shapes.Count == 1)
                    {
                        // Another definition in the job already wears the one shape: ask.
                        bool mine = Db.GetSymbolUsers(shapes[0].Id).Any(u => u.Id != def.Id && present.Contains(CountEngine.KeyOf(u)));
                        if (mine)
                        {
                            var pickNow = PickSymbolNow(def, shapes, present, false);
                            if (pickNow != null) PlacePlantSymbol(def, pickNow, layer, false, pathMode);
                            return;
                        }
                        PlacePlantSymbol(def, shapes[0], layer, false, pathMode);
                        return;
                    }
                    // A definition that CAN be a hatch gets the hatch picker first, carrying its
                    // shelf's symbols with it.
                    if (PlantHatchPick.PicksHatch(def, _cats))
                    {
                        var hatch = PickPlantHatchNow(def, shapes, present);
                        if (hatch != null) PlacePlantSymbol(def, hatch, layer, false, pathMode);
                        return;
                    }
                    var pg = new SymbolPickerWindow(def, _cats, shapes, present, BorrowCats(def.CategoryId));
                    if (pg.ShowDialog() == true && pg.Chosen != null)
                        PlacePlantSymbol(def, pg.Chosen, layer, false, pathMode);
                    return;
                }

                // Hardscape: the symbol is the BLOCK the area is filled with.
                if (IsHardscapeItem(def)) { PlaceHardscapeAllocated(def, layer, preset != null && preset.Count > 0); return; }

                // A light's variant is asked BEFORE the shape; a refusal places nothing.
                if (!AskLightVariant(def)) return;
                var shapesIn = Db.GetCategorySymbols(def.CategoryId).Where(s => !s.IsLinear).ToList();
                // The programme's hatches are added only when the programme is another category,
                // and each id at most once.
                if (programme != null && programme != def.CategoryId)
                    foreach (var s in Db.GetCategorySymbols(programme).Where(x => x.IsHatch))
                        if (!shapesIn.Any(x => x.Id == s.Id)) shapesIn.Add(s);
                if (!string.IsNullOrEmpty(def.SymbolId))
                {
                    var worn = shapesIn.FirstOrDefault(s => s.Id == def.SymbolId) ?? Db.GetCategorySymbol(def.SymbolId);
                    if (worn != null) { PlacePlantSymbol(def, worn, layer, true, pathMode); return; }
                }
                if (shapesIn.Count == 0)
                {
                    // The last argument asks for block symbols only when the domain is light or
                    // furniture.
                    var pickNow = PickSymbolNow(def, shapesIn, JobCount.KeysInJob(), DomainOfDef(def) == "light" || DomainOfDef(def) == "furn");
                    if (pickNow != null) PlacePlantSymbol(def, pickNow, layer, true, pathMode);
                    return;
                }
                if (shapesIn.Count == 1) { PlacePlantSymbol(def, shapesIn[0], layer, true, pathMode); return; }
                var pg2 = new SymbolPickerWindow(def, _cats, shapesIn, JobCount.KeysInJob());
                if (pg2.ShowDialog() == true && pg2.Chosen != null)
                    PlacePlantSymbol(def, pg2.Chosen, layer, true, pathMode);
                return;
            }

            Log("place › " + def.Name + " — switching to the drawing…");
            // The unit code is looked up by the index of the definition's units, which UnitIndex
            // must keep within UnitCodes.
            string unitCode = UnitCodes[UnitIndex(def.Units)];
            // pathMode 3 fills an area, 1 places along a path, and any other value places in a
            // loop at points.
            int made = pathMode == 3 ? BlockPlacer.FillArea(def, layer, unitCode, 0, def.Name)
                     : pathMode == 1 ? BlockPlacer.PlaceAlongPath(def, layer, unitCode, 0, def.Name)
                     : BlockPlacer.PlaceLoop(def, layer, unitCode);
            Log(made > 0 ? "place › " + made + " × " + def.Name + " placed on layer " + layer + "." : "place › nothing placed.");
        }

        // Furniture: the size is resolved first; then the piece is drawn from the size's own block,
        // the recorded block, a shape made from the size, or the shelf's block, in that order.
        private void PlaceFurniture(BlockDef def, int pathMode, Dictionary<string, string> preset)
        {
            // Every placement field is cleared first, the light variant and size id included, so
            // an earlier placement leaves nothing behind on the shared definition.
            def.PlacementSize = null; def.PlacementApp = null; def.PlacementPattern = null;
            def.PlacementFinish = null; def.PlacementColours = null;
            def.PlacementLightVariantId = null;
            def.PlacementSizeId = null;
            // Furniture cannot be filled into an area, so mode 3 stops before any size is asked.
            if (pathMode == 3)
            {
                Log("place › " + def.Name + " is a piece — it is placed at a point or along a path, not filled into an area.");
                return;
            }
            BlockSize chosen;
            if (!AskFurnitureSize(def, preset, out chosen)) return;
            string layer = LayerFor(def);
            // A plain block skips the symbol lookup below and is placed as itself.
            if (!def.IsDataCard)
            {
                string unitCode = UnitCodes[UnitIndex(def.Units)];
                Log("place › " + def.Name + " — switching to the drawing…");
                int loose = pathMode == 1 ? BlockPlacer.PlaceAlongPath(def, layer, unitCode, 0, def.Name)
                                          : BlockPlacer.PlaceLoop(def, layer, unitCode);
                Log(loose > 0 ? "place › " + loose + " × " + def.Name + " placed on layer " + layer + "." : "place › nothing placed.");
                return;
            }
            // The size's OWN block is drawn when it has one.
            CategorySymbol linked = SizeFurnitureBlock(chosen);
            // The block order is: the size's own block, then the recorded block, then a shape made
            // from the size, and last the shelf's block.
            if (linked != null) { PlaceFurnitureBlock(def, linked, layer, pathMode, FurnitureSizes.InterimSpanMeters(chosen)); return; }
            var sym = ChosenFurnitureBlock(def);
            if (sym != null) { PlaceFurnitureBlock(def, sym, layer, pathMode, FurnitureSizes.InterimSpanMeters(chosen)); return; }

            // A shape made from the size's own words.
            string why;
            var made = FurnitureShapes.MadeFor(chosen, out why);
            if (made != null) { PlaceMadeBlock(def, made, layer, pathMode); return; }
            Log("place › " + def.Name + " — " + why + ", so a block from its shelf is used.");

            // Never ask per placement which block a size that has none has.
            var block = FurnitureBlock(def, false);
            if (block == null) return;
            PlaceFurnitureBlock(def, block, layer, pathMode, FurnitureSizes.InterimSpanMeters(chosen));
        }

        // The block recorded against a size; null when there is none or it is not a block symbol.
        private static CategorySymbol SizeFurnitureBlock(BlockSize size)
        {
            if (size == null || string.IsNullOrEmpty(size.Id)) return null;
            try
            {
                string bid = Db.SizeBlockOf(size.Id);
                if (string.IsNullOrEmpty(bid)) return null;
                var sym = Db.GetCategorySymbol(bid);
                return FurnitureSizes.IsBlockSymbol(sym) ? sym : null;
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.SizeFurnitureBlock — the size's block was not read", ex); return null; }
        }

        private CategorySymbol ChosenFurnitureBlock(BlockDef def)
        {
            if (def == null) return null;
            string id = def.SymbolId;
            // The job's recorded symbol overrides the definition's own when it has one.
            try { var job = Db.BlockJobFirst(def.Id); if (job != null && !string.IsNullOrEmpty(job.SymbolId)) id = job.SymbolId; }
            catch (System.Exception ex) { Fault.Note("SuitePalette.ChosenFurnitureBlock — the recorded symbol was not read", ex); }
            if (string.IsNullOrEmpty(id)) return null;
            try { var sym = Db.GetCategorySymbol(id); return FurnitureSizes.IsBlockSymbol(sym) ? sym : null; }
            catch (System.Exception ex) { Fault.Note("SuitePalette.ChosenFurnitureBlock — the symbol was not read", ex); return null; }
        }

        // A piece drawn from the shape made for its size, through the same placement loop.
        private void PlaceMadeBlock(BlockDef piece, MadeBlock made, string layer, int pathMode)
        {
            var item = new BlockDef
            {
                Id = piece.Id, CategoryId = piece.CategoryId, Name = made.Name, Units = made.Units, Attrs = piece.Attrs,
                Domain = piece.Domain, PlacementSize = piece.PlacementSize, PlacementFinish = piece.PlacementFinish, PlacementSizeId = piece.PlacementSizeId, MadeBlock = made
            };
            // The note on unknown geometry is logged only when FirstSay allows it for that kind.
            if (!made.Geom.Known && FurnitureShapes.FirstSay(made.Geom.Kind))
                Log("place › " + made.Geom.Note);
            Log("place › " + piece.Name + " — its own shape, made from " + made.SizeWords + " (" + made.Name + ")" + (pathMode == 1 ? " — place along path…" : " — switching to the drawing…"));
            int made2 = pathMode == 1 ? BlockPlacer.PlaceAlongPath(item, layer, null, 0, piece.Name)
                                      : BlockPlacer.PlaceLoop(item, layer, (string)null, 0, piece.Name);
            Log(made2 > 0 ? "place › " + made2 + " × " + piece.Name + " placed on " + layer + "." : "place › nothing placed.");
        }

        // Resolves the piece's size from the offered sizes and the preset; asks for a pick when
        // the size stays open.
        private bool AskFurnitureSize(BlockDef def, Dictionary<string, string> preset, out BlockSize chosen)
        {
            chosen = null;
            // A failed read places the piece as itself.
            List<BlockSize> sizes;
            // A failed read leaves the list empty, so the piece places with no size.
            try { sizes = Db.GetBlockSizes(def.Id); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.AskFurnitureSize — the sizes were not read; the piece places as itself", ex); sizes = new List<BlockSize>(); }
            // Sizes taken off are not offered.
            try { sizes = FurnitureList.Offered(sizes, Db.FurnitureSizesOff(def.Id)); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.AskFurnitureSize — the sizes taken off were not read", ex); }
            string trySize = null, tryFinish = null, trySizeId = null;
            if (preset != null) { preset.TryGetValue("size_id", out trySizeId); preset.TryGetValue("dimensions", out trySize); preset.TryGetValue("finish", out tryFinish); }
            var resolved = FurnitureSizes.Resolve(sizes, trySizeId, trySize, tryFinish);
            if (resolved.Ask == FurnitureSizes.Ask.Pick)
            {
                ItemsSay("Pick a size to draw it.", true);
                return false;
            }
            chosen = resolved.Size;
            if (chosen != null)
            {
                def.PlacementSize = FurnitureSizes.LabelOf(chosen);
                def.PlacementSizeId = chosen.Id;
                // The size's own finish, or none.
                var fin = (chosen.Finish ?? "").Trim();
                // A blank or whitespace finish is stored as null, never as an empty string.
                def.PlacementFinish = fin.Length > 0 ? fin : null;
                Log("place › " + def.Name + " — " + FurnitureSizes.Summary(chosen) + ".");
            }
            else if (!string.IsNullOrEmpty(resolved.LooseLabel))
            {
                def.PlacementSize = resolved.LooseLabel;
                Log("place › " + def.Name + " — " + resolved.LooseLabel + ".");
            }
            return true;
        }

        // The block a furniture piece is drawn as: the recorded one, the shelf's only one, or the
        // user's pick, which is then recorded.
        private CategorySymbol FurnitureBlock(BlockDef def, bool ask)
        {
            if (def == null) return null;
            CategorySymbol kept = null;
            try { kept = string.IsNullOrEmpty(def.SymbolId) ? null : Db.GetCategorySymbol(def.SymbolId); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.FurnitureBlock — the recorded symbol was not read", ex); }
            // With ask false, a valid recorded block wins before the shelf is read.
            if (!ask && FurnitureSizes.IsBlockSymbol(kept)) return kept;
            List<CategorySymbol> blocks;
            try { blocks = Db.GetCategorySymbols(def.CategoryId).Where(FurnitureSizes.IsBlockSymbol).ToList(); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.FurnitureBlock — the shelf's blocks were not read", ex); blocks = new List<CategorySymbol>(); }
            if (!ask && blocks.Count == 1) return blocks[0];
            // A shelf without its own block: pick one now.
            if (blocks.Count == 0) return PickSymbolNow(def, blocks, JobCount.KeysInJob(), true);
            SymbolPickerWindow pg;
            try { pg = new SymbolPickerWindow(def, _cats, blocks, JobCount.KeysInJob(), BorrowCats(def.CategoryId), true); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.FurnitureBlock — the symbol picker did not open", ex); Log("place › the symbol picker did not open: " + ex.Message); return null; }
            // A cancelled dialog or a pick that is not a block symbol changes nothing.
            if (pg.ShowDialog() != true || !FurnitureSizes.IsBlockSymbol(pg.Chosen)) { Log("place › cancelled — nothing changed."); return null; }
            // The pick is written to the database before the definition, so a failed write leaves
            // the definition unchanged; the pick is still returned and used for this placement.
            try { Db.SetBlockSymbol(def.Id, pg.Chosen.Id); def.SymbolId = pg.Chosen.Id; }
            catch (System.Exception ex) { Fault.Note("SuitePalette.FurnitureBlock — the pick was not recorded", ex); }
            return pg.Chosen;
        }

        // A piece drawn as a shelf block, scaled to the size's span when it has one, at a point
        // or along a path.
        private void PlaceFurnitureBlock(BlockDef piece, CategorySymbol sym, string layer, int pathMode, double spanM)
        {
            var blockDef = new BlockDef
            {
                Id = piece.Id, CategoryId = piece.CategoryId, Name = "LS_P_*",
                SourceRelPath = sym.SourceRelPath, Units = sym.Units, IsDynamic = sym.IsDynamic,
                Attrs = piece.Attrs, Domain = piece.Domain, PlacementSize = piece.PlacementSize, PlacementFinish = piece.PlacementFinish, PlacementSizeId = piece.PlacementSizeId, SymbolId = sym.Id
            };
            // Example: a span of 1.8 is logged as "drawn 1.8 m across"; with a span of 0 the block
            // keeps its drawn size.
            Log("place › " + piece.Name + " (" + sym.Name + ")" + (spanM > 0
                ? " drawn " + spanM.ToString("0.###", CultureInfo.InvariantCulture) + " m across (the size's own span)"
                : " drawn as the block is (the size gives no length or Ø)") +
                (pathMode == 1 ? " — place along path…" : " — switching to the drawing…"));
            int made = pathMode == 1 ? BlockPlacer.PlaceAlongPath(blockDef, layer, null, spanM, piece.Name)
                                     : BlockPlacer.PlaceLoop(blockDef, layer, (string)null, spanM, piece.Name);
            Log(made > 0 ? "place › " + made + " × " + piece.Name + " placed on " + layer + "." : "place › nothing placed.");
        }

        // Draws runs of a linear definition with its line type.
        private void DoLinear(BlockDef def)
        {
            if (LockedDoor("place")) return;
            def = GuardGuest(def);
            if (def == null) return;
            // Only one linear run can be in progress at a time.
            if (LinearPlacer.IsBusy) { Log("linear › finish the current run first."); return; }
            var sym = LinearSymOf(def, true);
            if (sym == null) { ItemsSay(def.Name + "'s shelf has no line type yet: add one in Symbols, then draw the run.", true); return; }
            DoLinearDraw(def, sym);
        }

        // The definition's own line type first, then the default of the shelf's line types.
        // say tells the user which default is used.
        private CategorySymbol LinearSymOf(BlockDef def, bool say)
        {
            CategorySymbol sym = null;
            try
            {
                // The job's record is preferred; the definition itself is used when the job holds
                // none.
                var jobDef = Db.BlockJobFirst(def.Id) ?? def;
                var bound = string.IsNullOrEmpty(jobDef.SymbolId) ? null : Db.GetCategorySymbol(jobDef.SymbolId);
                // A recorded symbol that is not a line type is ignored.
                if (bound != null && bound.IsLinear) sym = bound;
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.DoLinear — the recorded line type was not read", ex); }
            if (sym != null) return sym;
            // Inside a project the project's line types are used; otherwise the shelf's linear ones by Sort.
            bool prog = Db.CurrentProjectId().Length > 0;
            List<CategorySymbol> lines;
            try { lines = prog ? Db.ProjectLineTypes(def.CategoryId)
                               : Db.GetCategorySymbols(def.CategoryId).Where(s => s.IsLinear).OrderBy(s => s.Sort).ToList(); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.DoLinear — the shelf's line types were not read", ex); lines = new List<CategorySymbol>(); }
            sym = ProjectShelves.DefaultLineType(lines);
            if (sym != null && say) ItemsSay("Drawing " + def.Name + " with its shelf's line type, " + sym.Name + ".", false);
            return sym;
        }

        // The layer a definition is drawn on, as the layer mapping gives it.
        private string LayerFor(BlockDef def)
        {
            return LayerState.MappedLayer(def, _cats);
        }

        // The mapped layer for a kind of drawing content, on a detail sheet when the active drawing is one.
        private string LayerFor(BlockDef def, string kind)
        {
            return LayerState.MappedLayer(def, _cats, kind, DrawingKind.ActiveIsDetail());
        }

        private void DoLinearDraw(BlockDef def, CategorySymbol sym)
        {
            string layer = LayerFor(def, "Runs");
            Log("linear › drawing runs of " + def.Name + " — use PLINE, Esc when done…");
            LinearPlacer.DrawLoop(def, sym, layer, (made, metres) =>
            {
                // The callback is marshalled back to the palette's dispatcher, since it updates
                // the database, the log and the view from outside the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A successful run records the line type it was drawn with.
                    if (made > 0)
                    {
                        // A failure to record the line type is ignored; the run already stands in
                        // the drawing.
                        try { Db.SetBlockSymbol(def.Id, sym.Id); }
                        catch { }
                    }
                    Log(made > 0 ? "linear › " + made + " run(s) of " + def.Name + " — " + BillUnits.Said(BillUnits.Len(metres), "0.##", BillUnits.LenWord()) + " on " + layer + "."
                                 : "linear › nothing drawn.");
                    RefreshCoverage(true);
                }));
            });
        }
    }
}
