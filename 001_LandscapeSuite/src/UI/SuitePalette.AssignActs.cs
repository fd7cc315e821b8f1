/*
 * Makes picked blocks or hatches into a chosen item, and makes every placed one of an item variant
 * into another item. Each act's writes run under one act lock. AssignBlocks and AssignHatches work
 * from a survey of the selection and the choices in the change window, and leave their count and
 * words in _actCount and _actDetail. SelectMoreFor grows the selection list the survey was read
 * from, and keeps only picks that read as the same kind. ChangeVariantItem finds every placed one
 * itself, splits hatches from block references and runs as a command, then recounts, refreshes the
 * schedules and rewords the tags when anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Autodesk.AutoCAD.EditorInput;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Assign To / Change To for blocks and for hatches, beside ActLight's for fittings: kept
    /// as they look (their look becomes the item's) or drawn again as the item, one Ctrl+Z.
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Blocks made the chosen item. Keep: they stay as they look, the block they wear is
        /// copied into the project and becomes the item's symbol, and they are stamped in place
        /// (sized to the spread when asked). Else they are drawn again as the item's own symbol.
        /// </summary>
        private bool AssignBlocks(Document doc, AssignEngine.Survey sv, List<ObjectId> ids,
            BlockDef to, ChangeItemWindow win, ref BlockHarvester.Harvest theirs)
        {
            // Our own or orphaned things say Change To and foreign things say Assign To, and that
            // word opens every log line below.
            string verb = sv.IsOurs || sv.IsOrphans ? "Change To" : "Assign To";
            string dom = Domain.Of(to, _cats);
            // No chosen variant becomes the empty key, never null, so the stamp, layer and
            // replacer calls all get a string.
            string vk = win.ChosenVk ?? "";
            string layer = LayerFor(to);
            // Keep path: the symbol the picks will wear is settled before anything is written, and
            // a failure returns false with nothing changed.
            if (win.KeepSymbol)
            {
                CategorySymbol mark;
                if (sv.IsOurs)
                {
                    // For our own, the symbol they already wear is read back from the picks.
                    mark = WornSymbolOf(doc, ids);
                    if (mark == null) { Cmd(doc, verb + " — what they wear cannot be read as a symbol: choose " + to.Name + "'s own symbol instead. Nothing changed."); return false; }
                }
                else
                {
                    // When the caller brought no harvest, one is taken from the survey's block
                    // definition. With neither, nothing is filed and the act stops below.
                    if (theirs == null && !sv.DefId.IsNull) theirs = BlockHarvester.FromBlockDefinition(doc, sv.DefId);
                    // An item whose category is not among those loaded still gets a bare category
                    // carrying the item's category id, so the filing has one to go under.
                    var category = _cats.FirstOrDefault(c => c != null && c.Id == to.CategoryId) ?? new Category { Id = to.CategoryId, Name = "" };
                    string goes = theirs == null ? null : SymbolIntake.FileJobSymbol(category, theirs, SymbolNameFor(sv.Name, theirs, to));
                    // The harvest is used once and cleared through the ref, so the caller never files it twice.
                    theirs = null;
                    // A null or empty filed id means the copy failed; the harvest is already
                    // cleared, so a retry harvests again.
                    mark = string.IsNullOrEmpty(goes) ? null : Db.GetCategorySymbol(goes);
                    if (mark == null) { Cmd(doc, verb + " — " + sv.Name + " could not be copied into this project (is the project's file in reach?). Nothing changed."); return false; }
                }
                // done counts the stamped picks and moved counts the picks put on the item's
                // layer. Both are set inside the document callback and read after it returns.
                int done = 0, moved = 0;
                var stamped = new List<string>();
                using (UndoGroup.ActLock(doc))
                {
                    // The item's symbol is set in the project data and on this in-memory def
                    // alike, so the stamp below and later reads of `to` agree.
                    Db.SetBlockSymbol(to.Id, mark.Id);
                    to.SymbolId = mark.Id;
                    CommandBridge.RunInDocument((d, tr) =>
                    {
                        // The kept symbol's id goes with each stamp. The strings returned are kept
                        // for the sizing step after the lock.
                        var made = AssignEngine.StampInPlace(d.Database, tr, ids, to, vk, mark.Id, null);
                        done = made.Count;
                        stamped.AddRange(made);
                        moved = AssignEngine.OntoLayer(d.Database, tr, ids, layer);
                        NoteHandles(d.Database, made);
                    });
                }
                // Sizing runs only when something was stamped and the window asked for it. A
                // spread of zero or less leaves the stamped ones as they are.
                if (done > 0 && win.SizeToSpread)
                {
                    double spread = ResolveSpread(to);
                    if (spread > 0) SizeToSpread(to, stamped, spread);
                }
                _actCount = done;
                // For our own, the words name the symbol kept; for foreign blocks, the name they
                // had. Only furniture passes its placement size into the words.
                _actDetail = (sv.IsOurs ? mark.Name : sv.Name) + " is " + AssignRules.KeptAsWords(dom, null, dom == "furn" ? to.PlacementSize : null)
                           + " on this project" + (moved > 0 ? ", on " + layer : "");
                return done > 0;
            }

            // Redraw path: the replacer plans the swap onto the item's symbol and layer; the last
            // argument is true only for the soft domain.
            var plan = BlockReplacer.Find(ids, to, vk, layer, 0, false, dom == "soft");
            // A plan that cannot apply reports its blocker, or a plain note when it has none, and
            // nothing is touched.
            if (!plan.CanApply) { Cmd(doc, verb + " — " + (plan.Blocker ?? "nothing to redraw.")); return false; }
            // Locked targets are counted, never touched.
            var go = plan.Targets.Where(t => !t.Locked).Select(t => t.Id).ToList();
            int redrawn = 0;
            using (UndoGroup.ActLock(doc))
            {
                // Memos of the targets are gathered before the rebuild under the word "reassigned"
                // and written onto the rebuilt ones in the same transaction.
                var memos = MemosOf(doc, go, "reassigned");
                CommandBridge.RunInDocument((d, tr) =>
                {
                    redrawn = BlockPlacer.ReplaceInPlace(d, tr, go, plan.Symbol, plan.Item, plan.Spread, layer, null, false);
                    NoteRebuilt(d.Database);
                    WriteMemosAfterRebuild(d.Database, tr, memos);
                });
            }
            // Only redrawn blocks count; locked targets left out above never add to it, so an
            // all-locked selection returns false.
            _actCount = redrawn;
            _actDetail = "drawn as " + to.Name;
            return redrawn > 0;
        }

        /// <summary>
        /// Hatches made the chosen item. Keep: they keep the pattern they wear and are stamped
        /// where they stand. Else each takes the item's (variant's) Background Hatch look first,
        /// keeping its own angle and origin.
        /// </summary>
        private bool AssignHatches(Document doc, AssignEngine.Survey sv, List<ObjectId> ids, BlockDef to, ChangeItemWindow win)
        {
            string verb = sv.IsOurs || sv.IsOrphans ? "Change To" : "Assign To";
            string vk = win.ChosenVk ?? "";
            string layer = LayerFor(to);
            bool keep = win.KeepSymbol;
            // Redrawing needs the item in this variant to own a hatch with a pattern in a slot no
            // later than SlotSecond. Keep needs none, because the hatches keep theirs.
            if (!keep && !Db.GetBlockHatches(to.Id, vk).Any(a => a.Slot <= AllocatedHatch.SlotSecond && !string.IsNullOrEmpty(a.Pattern)))
            {
                Cmd(doc, verb + " — " + to.Name + VariantSuffixForLog(vk) + " has no hatch of its own yet: keep the hatch they wear, or give it one on its card first. Nothing changed.");
                return false;
            }
            int done = 0, moved = 0, restyled = 0;
            using (UndoGroup.ActLock(doc))
            {
                CommandBridge.RunInDocument((d, tr) =>
                {
                    // Restyling comes before the stamp, so each hatch is stamped already wearing
                    // the item's look. Ids that are not hatches are skipped, and restyled counts
                    // only hatches whose look was applied.
                    if (!keep)
                        foreach (ObjectId id in ids)
                        {
                            var h = tr.GetObject(id, OpenMode.ForWrite) as Hatch;
                            if (h != null && HatchPlacer.ApplyAllocationLook(tr, d.Database, h, to.Id, vk) != null) restyled++;
                        }
                    // With Keep, no symbol id goes with the stamp; otherwise the item's own symbol
                    // id does.
                    var made = AssignEngine.StampInPlace(d.Database, tr, ids, to, vk, keep ? null : to.SymbolId, null);
                    done = made.Count;
                    moved = AssignEngine.OntoLayer(d.Database, tr, ids, layer);
                    NoteHandles(d.Database, made);
                });
            }
            _actCount = done;
            // For example, 3 restyled into Lawn reads "3 drawn in Lawn's hatch", with ", on" and
            // the layer added when any moved.
            _actDetail = keep ? "keeping the hatch they wear" : restyled + " drawn in " + to.Name + "'s hatch";
            if (moved > 0) _actDetail += ", on " + layer;
            return done > 0;
        }
        /// <summary>
        /// Select More: the window steps aside for more picks in the drawing; a picked thing joins
        /// the selection when it reads as the same kind of thing (the same item for our own, the
        /// same name or hatch for foreign ones). True when any joined.
        /// </summary>
        private bool SelectMoreFor(Document doc, System.Windows.Window w, AssignEngine.Survey sv, List<ObjectId> selection, AssignAsk q)
        {
            // Any missing input means nothing can join.
            if (doc == null || sv == null || selection == null || q == null) return false;
            PromptSelectionResult got;
            // The window steps out of the way while the editor takes picks, and comes back when
            // the interaction is disposed.
            using (doc.Editor.StartUserInteraction(w))
                got = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelect more of them: " });
            // A cancelled or empty pick adds nothing and leaves the count in q alone.
            if (got.Status != PromptStatus.OK || got.Value == null) return false;
            int added = 0;
            // Ids already held are looked up in a set, so a repeat pick, in this round or an
            // earlier one, is skipped.
            var have = new HashSet<ObjectId>(selection);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in got.Value.GetObjectIds())
                {
                    if (have.Contains(id)) continue;
                    // Each pick is surveyed alone, by the same reading as the first selection.
                    // Refused reads and other kinds are dropped.
                    AssignEngine.Survey one = AssignEngine.Read(doc.Database, tr, new[] { id });
                    if (one == null || one.Refusal != null || one.Kind != sv.Kind) continue;
                    // Our own join on the same item id, with exact case. Foreign hatches join on
                    // the hatch key and foreign blocks on the name, both ignoring case. An own
                    // thing never joins a foreign selection, nor the reverse.
                    bool same = sv.IsOurs
                        ? one.IsOurs && string.Equals(one.OursItemId, sv.OursItemId, StringComparison.Ordinal)
                        : !one.IsOurs && (sv.Kind == "hatch"
                            ? string.Equals(one.HatchKey, sv.HatchKey, StringComparison.OrdinalIgnoreCase)
                            : string.Equals(one.Name, sv.Name, StringComparison.OrdinalIgnoreCase));
                    if (!same) continue;
                    selection.Add(id); have.Add(id); added++;
                }
                tr.Commit();
            }
            // The ask takes the new total even when nothing joined.
            q.Selection = selection.Count;
            return added > 0;
        }
        /// <summary>
        /// Every placed one of an item in one variant, in the drawing in front, made another item
        /// in its variant (or one of its light codes): areas take the new variant's hatch, blocks
        /// are drawn again as it, fittings keep their place and wear the code's mark. One Ctrl+Z.
        /// </summary>
        private void ChangeVariantItem(BlockDef from, string vkFrom, BlockDef to, string vkTo, LightVariant lightTo)
        {
            if (from == null || to == null) return;
            // A locked door stops the change before anything is read.
            if (LockedDoor("change")) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { ItemsSay("Open a drawing first.", true); return; }
            List<ObjectId> ids;
            // Finding every placed one only reads, so a read lock is enough; the act lock is taken
            // later inside the command.
            using (UndoGroup.ReadLock(doc)) ids = AssignEngine.EveryOneOf(doc.Database, from.Id, vkFrom);
            if (ids.Count == 0) { Log("change item › nothing of " + from.Name + VariantSuffixForLog(vkFrom) + " is placed in this drawing."); return; }
            // A light code as target keys the variant from that code; otherwise the variant
            // chosen, with an empty key for none.
            string vk = lightTo != null ? CountEngine.LightVariantKey(lightTo) : (vkTo ?? "");
            string layer = LayerFor(to);
            var hatches = new List<ObjectId>();
            var blocks = new List<ObjectId>();
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Hatches are restyled and stamped, and block references are stamped or redrawn.
                // Any other object found is left as it is.
                foreach (ObjectId id in ids)
                {
                    DBObject o = tr.GetObject(id, OpenMode.ForRead);
                    if (o is Hatch) hatches.Add(id); else if (o is BlockReference) blocks.Add(id);
                }
                tr.Commit();
            }
            // The writes run as the LSCHANGE command, all under one act lock.
            ActCommands.Run("LSCHANGE", () =>
            {
                int changed = 0;
                using (UndoGroup.ActLock(doc))
                {
                    if (hatches.Count > 0)
                        CommandBridge.RunInDocument((d, tr) =>
                        {
                            foreach (ObjectId id in hatches)
                            {
                                var h = tr.GetObject(id, OpenMode.ForWrite) as Hatch;
                                // The look goes on before the stamp, as in AssignHatches.
                                if (h != null) HatchPlacer.ApplyAllocationLook(tr, d.Database, h, to.Id, vk);
                            }
                            changed += AssignEngine.StampInPlace(d.Database, tr, hatches, to, vk, to.SymbolId, null).Count;
                            AssignEngine.OntoLayer(d.Database, tr, hatches, layer);
                        });
                    // To a light code, fittings keep their blocks and are stamped with the code's
                    // mark, or with the item's symbol when the code has none; the code's marks are
                    // then drawn again.
                    if (blocks.Count > 0 && lightTo != null)
                    {
                        string mark = Db.LightMarkOf(lightTo.Id);
                        CommandBridge.RunInDocument((d, tr) =>
                        {
                            changed += AssignEngine.StampInPlace(d.Database, tr, blocks, to, vk, string.IsNullOrEmpty(mark) ? to.SymbolId : mark, lightTo.Id).Count;
                            AssignEngine.OntoLayer(d.Database, tr, blocks, layer);
                        });
                        RedrawLightMarks(to, lightTo.Id);
                    }
                    else if (blocks.Count > 0)
                    {
                        // Other blocks are redrawn as in AssignBlocks: locked ones are skipped and
                        // memos are carried over under the word "changed". A plan that cannot
                        // apply only logs.
                        var plan = BlockReplacer.Find(blocks, to, vk, layer, 0, false, Domain.Of(to, _cats) == "soft");
                        if (plan.CanApply)
                        {
                            var go = plan.Targets.Where(t => !t.Locked).Select(t => t.Id).ToList();
                            var memos = MemosOf(doc, go, "changed");
                            CommandBridge.RunInDocument((d, tr) =>
                            {
                                changed += BlockPlacer.ReplaceInPlace(d, tr, go, plan.Symbol, plan.Item, plan.Spread, layer, null, false);
                                WriteMemosAfterRebuild(d.Database, tr, memos);
                            });
                        }
                        else Log("change item › " + (plan.Blocker ?? "the blocks could not be drawn again") + ".");
                    }
                }
                Log(changed > 0 ? "change item › " + changed + " of " + from.Name + VariantSuffixForLog(vkFrom) + " → " + to.Name + VariantSuffixForLog(vk) + "."
                                : "change item › nothing was changed.");
                // Only a real change recounts, refreshes the schedules and rewords the tags. No
                // snapshot is passed, so no code move is closed.
                if (changed > 0)
                {
                    RunCount(false);
                    RefreshSchedulesNow();
                    UpdateTagsAfterCodeChange(null);
                }
            });
        }
    }
}
