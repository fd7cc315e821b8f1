using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    /// <summary>Replaces picked blocks with an item's own block. Plants get a SIZE here, because the same count of plants is not the same amount of ground. Every pick is stated before anything changes: what it is there now, and how far the match grew.</summary>
    public static class BlockReplacer
    {
        public static bool IsBusy { get; private set; }

        public enum Look
        {
            None,
            Block,
            Hatch,
        }

        /// <summary>What THIS item is drawn as right now. A thing with both — its own shape, with an area-visual variant — is the block, because that is the shape Replace places.</summary>
        public static Look LookOf(BlockDef item, string variantKey, bool plantMode)
        {
            if (item == null) return Look.None;
            if (BlockSymbolOf(item) != null) return Look.Block;
            // A null variant key is read as empty.
            var areaApp = plantMode ? HatchReplacer.PlantAllocationOf(item) : HatchReplacer.AllocationOf(item.Id, variantKey ?? "");
            if (areaApp.Count > 0) return Look.Hatch;
            // A plant with no area allocation still counts as a hatch when it has a plant hatch
            // symbol.
            return HatchReplacer.PlantHatchSymbol(item) != null ? Look.Hatch : Look.None;
        }

        /// <summary>The BLOCK an item places — its own shape. It never FALLS BACK to the area visual: a region is not a shape. Only THIS item's own shape: a plant never borrows the symbol of a plant with the same look.</summary>
        public static CategorySymbol BlockSymbolOf(BlockDef item)
        {
            try
            {
                if (item == null) return null;
                if (!string.IsNullOrEmpty(item.SymbolId))
                {
                    var picked = Db.GetCategorySymbol(item.SymbolId);
                    // A picked symbol counts only when it is neither hatch nor linear and has a
                    // source path; otherwise the made block is tried.
                    if (picked != null && !picked.IsHatch && !picked.IsLinear
                        && !string.IsNullOrEmpty(picked.SourceRelPath)) return picked;
                }
                if (item.MadeBlock != null)
                    return new CategorySymbol
                    {
                        Id = null, Name = "its own shape, made from " + (item.MadeBlock.SizeWords ?? "its size"),
                        Units = item.MadeBlock.Units, Kind = "block", Made = item.MadeBlock
                    };
                return null;
            }
            catch { return null; }
        }

        /// <summary>The block-library thumbnail for an item's own shape, for the card. Only a REAL library shape: a shape made from a stated size has no thumbnail.</summary>
        public static string BlockSwatchCached(BlockDef item)
        {
            var s = BlockSymbolOf(item);
            // Made shapes return null, so the card shows no thumbnail for them.
            return s != null && s.Made == null ? ThumbnailService.SymbolThumbCached(s) : null;
        }

        /// <summary>What one drawing pick points at. Carried whole so the report and the apply work from the same list.</summary>
        internal class Target
        {
            public ObjectId Id;
            public double MinX, MinY, MaxX, MaxY;
            /// <summary>On a locked / frozen / off layer. Counted, never deleted.</summary>
            public bool Locked;
            /// <summary>Already placed by THIS item in THIS variant — replacing changes nothing about it, said out loud.</summary>
            public bool AlreadyThis;
            /// <summary>Something the suite did not draw: placing over it erases something the user made.</summary>
            public bool Foreign;
            /// <summary>Reached by the growth rule rather than picked.</summary>
            public bool Grew;
            public string CurrentWhat = "";
        }

        public enum WarnKind
        {
            /// <summary>Replacing changes nothing about it — said so instead of quietly redoing it.</summary>
            AlreadyThis,
            /// <summary>On a frozen / locked / off layer.</summary>
            Locked,
            /// <summary>The count went out: the growth rule reached more.</summary>
            MatchGrew,
            /// <summary>Not something the suite drew — the old block is erased and the new one drawn IN ITS PLACE.</summary>
            Foreign,
            /// <summary>Picked from a layout: Replace works in model space.</summary>
            OtherSpace,
        }

        public class WarnItem
        {
            public WarnKind Kind;
            public string Text;
            public int Count;
        }

        public class Plan
        {
            /// <summary>Blocks pointed at — drawings it would change (after the growth rule).</summary>
            public int TotalBlocks { get { return Targets.Count; } }
            /// <summary>How many of THOSE the pick made, directly — says how far the match grew.</summary>
            public int SelectedBlocks;
            public List<WarnItem> Warnings = new List<WarnItem>();
            public string CurrentSummary = "";
            /// <summary>Nothing to do AND why.</summary>
            public string Blocker;

            /// <summary>A count read out of the warnings.</summary>
            public int WarnCount(WarnKind k)
            {
                foreach (var w in Warnings) if (w.Kind == k) return w.Count;
                return 0;
            }

            internal List<Target> Targets = new List<Target>();
            internal BlockDef Item;
            internal CategorySymbol Symbol;
            internal string VariantKey = "";
            internal string Layer = "0";
            internal double Spread;

            public bool CanApply { get { return string.IsNullOrEmpty(Blocker) && Targets.Count > 0; } }
        }

        public static Plan Find(IList<ObjectId> picked, BlockDef item, string variantKey,
            string insertLayer, double spreadMeters, bool matchAll, bool plantMode)
        {
            // The size wins when it is on offer, so the size that is counted is the size that is drawn.
            List<BlockSize> sizeRows = null;
            BlockSize chosenSize = null;
            if (plantMode)
            {
                try { sizeRows = item == null ? null : Db.GetBlockSizes(item.Id); }
                catch (Exception ex)
                {
                    Fault.Note("BlockReplacer.Find — the plant's sizes were not read; it changes sizeless", ex);
                    sizeRows = null;
                }
                // The chosen size decides the variant key below, so it must be known before the
                // plan records the key.
                chosenSize = PlantSizePick.For(sizeRows, variantKey, false);
                // A plant that SHOWS sizes changes SIZES, so the variant follows the size.
                variantKey = PlantSizePick.KeyOf(chosenSize);
            }
            var plan = new Plan
            {
                VariantKey = variantKey ?? "",
                Layer = string.IsNullOrEmpty(insertLayer) ? "0" : insertLayer,
                Spread = spreadMeters
            };
            if (item == null) { plan.Blocker = plantMode ? "pick a plant first." : "pick an item first."; return plan; }
            // Plants are tested with an empty variant key, so a plant's look does not depend on
            // the size just chosen.
            if (LookOf(item, plantMode ? "" : plan.VariantKey, plantMode) == Look.Hatch)
            { plan.Blocker = "\"" + item.Name + "\" is drawn as a hatched AREA, not a block — replace its areas on the Hatches tab."; return plan; }
            plan.Symbol = BlockSymbolOf(item);
            if (plan.Symbol == null) { plan.Blocker = "\"" + item.Name + "\" has no block to place — give it one first (◈ Change block on its card)."; return plan; }
            plan.Item = WithVariant(item, plan.VariantKey);
            // WithVariant copies the item's own size id, so the chosen size is written over it
            // here.
            if (chosenSize != null) plan.Item.PlacementSizeId = chosenSize.Id;
            if (picked == null || picked.Count == 0) { plan.Blocker = "select the blocks to replace."; return plan; }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { plan.Blocker = "open a drawing first."; return plan; }
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var db = doc.Database;
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var model = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    var done = new HashSet<string>(StringComparer.Ordinal);
                    var sameKeys = new HashSet<string>(StringComparer.Ordinal);
                    int elsewhere = 0;
                    foreach (ObjectId p in picked)
                    {
                        // A pick listed twice is read once; the same set later keeps match-all
                        // growth from re-adding a pick or a block already reached.
                        if (p.IsNull || !done.Add(p.ToString())) continue;
                        BlockReference br = null;
                        try { br = tr.GetObject(p, OpenMode.ForRead) as BlockReference; } catch { }
                        if (br == null) continue;
                        // Blocks owned by a layout or another block are not targets; they are only
                        // counted for the OtherSpace warning.
                        if (br.OwnerId != model.ObjectId) { elsewhere++; continue; }
                        var t = Read(db, tr, br, plan);
                        if (t == null) continue;
                        plan.Targets.Add(t);
                        var k = HardscapeRetag.SameAsKey(br, tr);
                        if (k != null) sameKeys.Add(k);
                    }
                    // Taken before growth, so TotalBlocks minus SelectedBlocks is how many
                    // match-all added: 3 picks growing to 10 targets means 7 grew.
                    plan.SelectedBlocks = plan.Targets.Count;

                    // Match all: every model-space block whose key matches a pick's key, counted before anything changes.
                    if (matchAll && sameKeys.Count > 0)
                    {
                        // Walks every entity in model space, so the cost grows with the drawing,
                        // not with the pick.
                        foreach (ObjectId id in model)
                        {
                            if (done.Contains(id.ToString())) continue;
                            BlockReference br = null;
                            try { br = tr.GetObject(id, OpenMode.ForRead) as BlockReference; } catch { }
                            if (br == null) continue;
                            var key = HardscapeRetag.SameAsKey(br, tr);
                            if (key == null || !sameKeys.Contains(key)) continue;
                            var t = Read(db, tr, br, plan);
                            if (t == null) continue;
                            t.Grew = true;
                            // Marked done so a block reached once is never listed twice.
                            done.Add(id.ToString());
                            plan.Targets.Add(t);
                        }
                    }

                    Describe(plan, elsewhere);
                    // A pick from another domain blocks the replace, worded the way the hatch picks word it.
                    var domainWarn = BlockReplacer.DomainRefusal(tr, picked, item);
                    if (domainWarn != null) plan.Blocker = domainWarn;
                    // With no size chosen, picks of another item make the plant's own size the one drawn.
                    if (plantMode && chosenSize == null && PlantSizes.Shows(sizeRows) && AnyOtherItem(tr, plan.Targets, item.Id))
                    {
                        var ownSize = PlantSizePick.For(sizeRows, "", true);
                        if (ownSize != null)
                        {
                            plan.VariantKey = PlantSizePick.KeyOf(ownSize);
                            plan.Item = WithVariant(item, plan.VariantKey);
                            plan.Item.PlacementSizeId = ownSize.Id;
                        }
                    }
                    // Nothing was opened for write; committing just closes the read transaction.
                    tr.Commit();
                }
            }
            catch (Exception ex) { plan.Blocker = ex.Message; }
            return plan;
        }

        /// <summary>The first pick whose item belongs to another domain than the target item, worded as a refusal. Anything that does not resolve is read as not blocking.</summary>
        internal static string DomainRefusal(Transaction tr, IEnumerable<ObjectId> picked, BlockDef to)
        {
            if (tr == null || picked == null || to == null) return null;
            try
            {
                var cats = Db.GetCategoriesFlat();
                var want = Domain.Of(to, cats);
                foreach (var id in picked)
                {
                    DBObject ent;
                    try { ent = tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                    if (!HatchPlacer.TryReadBlockId(ent, out var blockId) || string.IsNullOrEmpty(blockId)) continue;
                    var item = Db.BlockJobFirst(blockId);
                    // Picks with no suite item, or in the same domain as the target, do not block;
                    // only the first clash is worded.
                    if (item == null || string.Equals(Domain.Of(item, cats), want, StringComparison.Ordinal)) continue;
                    return AssignRules.DomainWords(item.Name, Domain.RootName(item.CategoryId, cats),
                        to.Name, Domain.RootName(to.CategoryId, cats));
                }
            }
            catch (Exception ex) { Fault.Note("BlockReplacer.DomainRefusal — the domains were not compared", ex); }
            return null;
        }

        /// <summary>A pick that is not this item — so a SIZE found in such a drawing must not override the choice.</summary>
        private static bool AnyOtherItem(Transaction tr, IEnumerable<Target> targets, string itemId)
        {
            // A null target list counts as no other item.
            foreach (var t in targets ?? new List<Target>())
            {
                try
                {
                    // A pick with no readable block id, a different id, or one that fails to open
                    // counts as another item; ids compare case-insensitively.
                    if (!HatchPlacer.TryReadBlockId(tr.GetObject(t.Id, OpenMode.ForRead), out var bid)
                        || !string.Equals(bid ?? "", itemId ?? "", StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns a new BlockDef so the caller's item is never changed by the plan's variant.
        /// </summary>
        private static BlockDef WithVariant(BlockDef item, string variantKey)
        {
            // The variant key is split into size, appearance, pattern, finish and colours, which
            // replace those parts of the copy.
            CountEngine.SplitVariantKey(variantKey, out var size, out var app, out var pattern, out var finish, out var colours);
            return new BlockDef
            {
                Id = item.Id, CategoryId = item.CategoryId, Name = item.Name,
                SourceRelPath = item.SourceRelPath, SourceAbsPath = item.SourceAbsPath,
                Domain = item.Domain, PlacementLightVariantId = item.PlacementLightVariantId,
                PlacementSizeId = item.PlacementSizeId,
                Units = item.Units, IsDynamic = item.IsDynamic, SymbolId = item.SymbolId, Attrs = item.Attrs,
                PlacementSize = size, PlacementApp = app, PlacementPattern = pattern,
                PlacementFinish = finish, PlacementColours = colours
            };
        }

        private static Target Read(Database db, Transaction tr, BlockReference br, Plan plan)
        {
            try
            {
                // A dynamic block is judged by its own definition, not the anonymous one it is
                // drawn through.
                var btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                // Blocks from an external reference, or layout blocks, are never targets.
                if (btr.IsFromExternalReference || btr.IsLayout) return null;
                var t = new Target { Id = br.ObjectId };
                try
                {
                    // A block with no readable extents falls back to a zero-size box at its
                    // insertion point.
                    if (!SafeExtents.TryGet(br, out var e)) throw new InvalidOperationException("extents");
                    t.MinX = e.MinPoint.X; t.MinY = e.MinPoint.Y;
                    t.MaxX = e.MaxPoint.X; t.MaxY = e.MaxPoint.Y;
                }
                catch { t.MinX = t.MaxX = br.Position.X; t.MinY = t.MaxY = br.Position.Y; }
                t.Locked = LayerState.Blocked(db, tr, br.Layer);
                var hs = HardscapeRetag.SameAsKey(br, tr);
                // Only keys starting with "ours:" mark a suite drawing; any other key, or none,
                // makes the block Foreign.
                if (hs != null && hs.StartsWith("ours:", StringComparison.Ordinal))
                {
                    t.CurrentWhat = NameOfOurs(br);
                    // The key is rebuilt the way a suite drawing of this item and variant would
                    // carry it, so an equal string means the replace would change nothing.
                    var wantNow = "ours:" + plan.Item.Id + "|" + CountEngine.VariantKeyOfDef(plan.Item);
                    t.AlreadyThis = string.Equals(hs, wantNow, StringComparison.Ordinal);
                }
                else
                {
                    t.Foreign = true;
                    t.CurrentWhat = btr.Name;
                }
                return t;
            }
            catch { return null; }
        }

        private static string NameOfOurs(Entity ent)
        {
            try
            {
                var rb = ent.GetXDataForApplication("LS_PLANT");
                if (rb == null) return "a suite item";
                // Takes the second ASCII string in the LS_PLANT xdata as the name; other value
                // types are skipped and not counted.
                int i = 0; string v = null;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != (short)DxfCode.ExtendedDataAsciiString) continue;
                    if (i == 1) { v = tv.Value as string; break; }
                    i++;
                }
                // Missing xdata or a missing second string falls back to the generic wording.
                return v ?? "a suite item";
            }
            catch { return "a suite item"; }
        }

        private static void Describe(Plan plan, int elsewhere)
        {
            int already = 0, locked = 0, foreign = 0;
            // Names are tallied in first-seen order, so the summary reads like "2 × Oak · 1 ×
            // unnamed".
            var tally = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var t in plan.Targets)
            {
                if (t.AlreadyThis) already++;
                if (t.Locked) locked++;
                if (t.Foreign) foreign++;
                var what = string.IsNullOrEmpty(t.CurrentWhat) ? "unnamed" : t.CurrentWhat;
                if (!tally.ContainsKey(what)) { tally[what] = 0; order.Add(what); }
                tally[what]++;
            }
            var bits = new List<string>();
            foreach (var w in order) bits.Add(tally[w] + " × " + w);
            plan.CurrentSummary = string.Join(" · ", bits.ToArray());

            if (already > 0) plan.Warnings.Add(new WarnItem { Kind = WarnKind.AlreadyThis, Count = already,
                Text = already + " already " + plan.Item.Name + " in this variant — replacing changes nothing about them." });
            if (locked > 0) plan.Warnings.Add(new WarnItem { Kind = WarnKind.Locked, Count = locked,
                Text = locked + " on a locked/frozen/off layer — left untouched." });
            if (foreign > 0) plan.Warnings.Add(new WarnItem { Kind = WarnKind.Foreign, Count = foreign,
                Text = foreign + " not placed by the suite — they will be REDRAWN as " + plan.Item.Name + " (the original block is erased)." });
            // Only match-all adds targets after SelectedBlocks is taken, so a positive difference
            // means the match grew.
            int grew = plan.TotalBlocks - plan.SelectedBlocks;
            if (grew > 0) plan.Warnings.Add(new WarnItem { Kind = WarnKind.MatchGrew, Count = grew,
                Text = "the match grew from " + plan.SelectedBlocks + " selected to " + plan.TotalBlocks + " — " + grew + " more like them in the drawing." });
            if (elsewhere > 0) plan.Warnings.Add(new WarnItem { Kind = WarnKind.OtherSpace, Count = elsewhere,
                Text = elsewhere + " picked in a layout, NOT replaced — Replace works in model space. Switch to model space and pick them there." });
        }

        /// <summary>Do it: every unlocked block is erased and the new one inserted in its place (BlockPlacer.ReplaceInPlace). Blocks on locked layers are skipped and counted.</summary>
        public static void ApplyPlan(Plan plan, Action<int, int, string> onDone)
        {
            // A second call while one runs, or a null plan, returns without calling onDone.
            if (IsBusy || plan == null) return;
            if (!plan.CanApply) { Report(onDone, 0, 0, plan.Blocker ?? "nothing to replace."); return; }
            IsBusy = true;
            int replaced = 0, skipped = 0; string msg;
            try
            {
                HatchTagLog.Banner("REPLACE BLOCKS → " + plan.Item.Name);
                HatchTagLog.Line("targets=" + plan.TotalBlocks + " selected=" + plan.SelectedBlocks
                    + " symbol=" + (plan.Symbol == null ? "?" : plan.Symbol.Name)
                    + " spread=" + plan.Spread.ToString("0.###", CultureInfo.InvariantCulture));
                // The outline rectangle from the LAST hatches pick must not come with this one — it is stale by then, and to a user it reads as "the old hatch is still there".
                CalloutPlacer.ClearHighlights();
                var ids = new List<ObjectId>();
                foreach (var t in plan.Targets)
                {
                    // Locked targets are counted as skipped and never handed to the placer.
                    if (t.Locked) { skipped++; continue; }
                    ids.Add(t.Id);
                }
                // With every target locked nothing runs in the document, and the message reports 0
                // replaced.
                if (ids.Count > 0)
                    CommandBridge.RunInDocument((d, tr) =>
                    {
                        replaced = BlockPlacer.ReplaceInPlace(d, tr, ids, plan.Symbol,
                            plan.Item, plan.Spread, plan.Layer, null, false);
                    });
                msg = replaced + " block(s) replaced with " + plan.Item.Name
                    + (skipped > 0 ? " · " + skipped + " left (locked layer)" : "");
                HatchTagLog.Line(msg);
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // The message promises one undo; that holds only if RunInDocument groups the
                    // whole replace.
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + msg + ". Ctrl+Z undoes all of it.\n");
                    // A failed regen is ignored, since the replace is already done.
                    try { doc.Editor.Regen(); } catch { }
                }
            }
            catch (Exception ex)
            {
                msg = "replace failed: " + ex.Message;
                HatchTagLog.Line("EX " + ex);
            }
            finally { IsBusy = false; }
            Report(onDone, replaced, skipped, msg);
        }

        private static void Report(Action<int, int, string> onDone, int replaced, int skipped, string msg)
        {
            // Cleared here as well, because the early refusal above reports without going through
            // the finally.
            IsBusy = false;
            // An exception thrown by the callback is swallowed so it cannot undo the reported
            // result.
            if (onDone != null) { try { onDone(replaced, skipped, msg); } catch { } }
        }
    }
}
