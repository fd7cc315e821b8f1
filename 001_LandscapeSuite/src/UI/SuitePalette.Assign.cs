/*
 * Handles two jobs through the change window: assigning foreign blocks and hatches in the active
 * drawing to project items, and replacing the suite's own objects with another item. Several entry
 * points funnel into AssignOrReplace: a Health row by block name or hatch key, a mixed selection
 * split into parts, and an every-one request queued from the items list. AssignOrReplace resets
 * the shared _actCount, _actIds and _actDetail, builds an AssignAsk, shows the window, and hands
 * the chosen item to the light, hatch or block engine. It then stores the choice in the project
 * database when allowed, and shows the changed objects with a glow. ChangeEveryOneFromItems leaves
 * its request in _every just before sending LSCHANGETO, and TakeEveryPrePick later takes it once,
 * for the same drawing and only while it is still recent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Types;
using AssignRules = LandscapeSuite.Core.AssignRules;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        /// <summary>
        /// Asks a Yes/No keyword question with Yes as the default; true for Enter or Yes, false for
        /// No, Escape or any exception, which is noted through Fault.Note.
        /// </summary>
        static bool OfferOtherDoor(Document doc, string words)
        {
            try
            {
                var kw = new PromptKeywordOptions("\n" + Brand.LinePrefix + " " + words + " ");
                kw.Keywords.Add("Yes"); kw.Keywords.Add("No");
                // AllowNone lets a bare Enter come back as PromptStatus.None instead of
                // re-prompting, which the next line maps to Yes.
                kw.Keywords.Default = "Yes"; kw.AllowNone = true;
                var kr = doc.Editor.GetKeywords(kw);
                if (kr.Status == PromptStatus.None) return true;     // Enter takes the default
                return kr.Status == PromptStatus.OK && kr.StringResult == "Yes";
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.OfferOtherDoor", ex); return false; }
        }

        /// <summary>
        /// Splits a survey into up to four parts (own blocks, own hatches, foreign blocks, foreign
        /// hatches), each paired with its ids; own parts carry the item name only when exactly one
        /// own item is present.
        /// </summary>
        static List<PickPartIds> PartsOf(AssignEngine.Survey all)
        {
            SplitKinds(all.Ours, out var ourBlocks, out var ourHatches);
            SplitKinds(all.Foreign, out var forBlocks, out var forHatches);
            string oursWhat = all.OursItems.Count == 1 ? all.OursItemName : null;
            var made = new List<PickPartIds>
            {
                new PickPartIds { Part = new AssignRules.PickPart { Ours = true,  Hatch = false, Count = ourBlocks.Count, What = oursWhat }, Ids = ourBlocks },
                new PickPartIds { Part = new AssignRules.PickPart { Ours = true,  Hatch = true,  Count = ourHatches.Count, What = oursWhat }, Ids = ourHatches },
                new PickPartIds { Part = new AssignRules.PickPart { Ours = false, Hatch = false, Count = forBlocks.Count, What = all.Name }, Ids = forBlocks },
                new PickPartIds { Part = new AssignRules.PickPart { Ours = false, Hatch = true,  Count = forHatches.Count, What = null }, Ids = forHatches },
            };
            // AssignRules.Ordered decides the order, and each part is matched back to its ids by
            // reference, so Ordered must return the very PickPart objects it was given.
            return AssignRules.Ordered(made.Select(m => m.Part)).Select(p => made.First(m => ReferenceEquals(m.Part, p))).ToList();
        }

        /// Blocks and hatches apart; anything else is left out.
        static void SplitKinds(IEnumerable<ObjectId> ids,
                               out List<ObjectId> blocks, out List<ObjectId> hatches)
        {
            blocks = new List<ObjectId>();
            hatches = new List<ObjectId>();
            // The class descriptors are read once, and IsDerivedFrom lets subclasses of
            // BlockReference and Hatch count as well.
            var cls = RXObject.GetClass(typeof(BlockReference));
            var hcl = RXObject.GetClass(typeof(Hatch));
            // A null id list behaves like an empty one, giving two empty lists.
            foreach (var id in ids ?? new ObjectId[0])
            {
                // Null ids are skipped before ObjectClass is read.
                if (id.IsNull) continue;
                if (id.ObjectClass.IsDerivedFrom(cls)) blocks.Add(id);
                else if (id.ObjectClass.IsDerivedFrom(hcl)) hatches.Add(id);
            }
        }

        /// Acts on each part of a mixed selection in turn, inside one undo group.
        void ActOnParts(Document doc, List<PickPartIds> parts)
        {
            // Announces all parts on the command line before any of them is acted on.
            Cmd(doc, AssignRules.PartsWords(parts.Select(p => p.Part).ToList()));
            bool changed = false;
            int changedCount = 0;
            var allGrowth = new List<ObjectId>();
            // The lock wraps the whole loop, so every part's change happens under the same group.
            using (UndoGroup.ActLock(doc))
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // Each part is surveyed again from its own ids; a refused part is reported with
                // its act and words and skipped, and the loop goes on.
                var part = ReadPick(doc, p.Ids, out var partIds, out int pl);
                if (part.Refusal != null) { Cmd(doc, p.Part.Act + " — " + p.Part.Words + ": " + part.Refusal); continue; }
                // startPick 2 and glowInto route every part's changed ids into allGrowth instead
                // of a glow per part; the skip words know whether more parts follow and whether
                // anything has changed yet. _actCount is added right after each call because the
                // next call resets it to zero.
                if (AssignOrReplace(doc, part, partIds, pl, null, null, startPick: 2, whatOverride: null,
                    remember: true, afterChosen: null, cancelWords: AssignRules.PartSkippedWords(p.Part, i < parts.Count - 1, changed),
                    glowInto: allGrowth))
                { changed = true; changedCount += _actCount; }
            }
            // ONE glow for the whole pass, not one per part.
            if (changed)
                GlowChanged(doc, allGrowth, AssignRules.AllChangedWords(changedCount), LightLook.ChangedChip(changedCount, null));
        }

        /// Assigns the plain blocks of the row's name; a hatch row's key goes to the
        /// hatch door instead.
        internal bool AssignNameIn(Problem pr, Document doc)
        {
            // Without a row or a drawing there is nothing to assign.
            if (pr == null || doc == null) return false;
            // A hatch row carries its remember key after the row-key prefix.
            if ((pr.Key ?? "").StartsWith(AssignHatchRowKey, StringComparison.OrdinalIgnoreCase))
                return AssignHatchKeyIn(pr.Key.Substring(AssignHatchRowKey.Length),
                                        pr.ItemId, doc);
            // A row with no subject searches for the empty name.
            string name = pr.Subject ?? "";
            List<ObjectId> hits;
            // A short transaction, committed straight away, only to list foreign blocks of that
            // name.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            { hits = AssignEngine.ForeignNamed(doc.Database, tr, name); tr.Commit(); }
            // Zero hits logs the drawing's file name and returns false without opening the window.
            if (hits.Count == 0)
            { Log("Δ › no " + name + " left as plain blocks in " + Path.GetFileName(doc.Name ?? "") + "."); return false; }
            var sv = ReadPick(doc, hits, out var ids, out int lockedAll);
            if (sv.Refusal != null) { Cmd(doc, "Assign To — " + sv.Refusal); return false; }
            // startPick 1 opens the window on pick 1 whenever hits were found, and the row's item
            // is preselected.
            return AssignOrReplace(doc, sv, ids, lockedAll, pr.ItemId, null, 1);
        }

        /// Assigns the plain hatches drawn like the remembered key, preselecting the
        /// item the project already remembers for them.
        internal bool AssignHatchKeyIn(string rememberKey, string itemId, Document doc)
        {
            // An empty remember key or no drawing gives false.
            if (string.IsNullOrEmpty(rememberKey) || doc == null) return false;
            List<ObjectId> ids;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            { ids = AssignEngine.ForeignHatchesLike(doc.Database, tr, rememberKey); tr.Commit(); }
            // The hatch key is turned into readable words for the log and messages.
            string wordsH = AssignRules.HatchKeyWords(rememberKey);
            if (ids.Count == 0)
            { Log("Δ › no plain hatches drawn " + wordsH + " left in " + Path.GetFileName(doc.Name ?? "") + "."); return false; }
            var svH = ReadPick(doc, ids, out var all2, out int l2);
            if (svH.Refusal != null) { Cmd(doc, "Assign To — " + svH.Refusal); return false; }
            string vkH;
            // Reads the item and variant already stored for this key; vkH is passed as the
            // preselected variant.
            string iidH = Db.AssignedItemForHatch(rememberKey, out vkH);
            // allOf is the survey's foreign hatches, lockedAll is 0, and an item id from the
            // caller wins over the remembered one.
            return AssignOrReplace(doc, svH, new List<ObjectId>(svH.Foreign), 0, itemId ?? iidH, vkH, 1);
        }

        /// Change To for every one of an item, started from the items list: the ask is
        /// remembered with the current preselection and the command is sent to the
        /// drawing, which reads it back.
        internal void ChangeEveryOneFromItems(BlockDef def, string variantKey)
        {
            // Both the LockedDoor gate and a null item end the request silently.
            if (LockedDoor("change to")) return;
            if (def == null) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                { ItemsSay("Change To › open a drawing first.", true); return; }
                // The ask is stamped with the drawing name and UTC time, the two things
                // TakeEveryPrePick checks before using it.
                var ea = new EveryAsk { ItemId = def.Id, Vk = variantKey ?? "", Name = def.Name,
                                        Doc = doc.Name, At = DateTime.UtcNow };
                try                        // the preselection survives into the next read
                {
                    // SelectImplied reads the current pickfirst set; its ids are kept as handle
                    // strings, and any failure just leaves the ask without a preselection.
                    var pr = doc.Editor.SelectImplied();
                    if (pr.Status == PromptStatus.OK && pr.Value != null)
                        foreach (var id in pr.Value.GetObjectIds()) ea.Handles.Add(id.Handle.ToString());
                }
                catch { }
                // TakeEveryPrePick reads and clears this field when the queued command runs.
                _every = ea;                               // RIGHT BEFORE the send
                ItemsSay("Change To › every " + def.Name +
                         " in this drawing — pick what they become in the window.", false);
                QueuedCommand.Mark();
                // The two \x03 characters cancel any running command, the "_." prefix calls the
                // command by its global built-in form, and the trailing space enters it; the flags
                // activate the document, do not wrap up an inactive one, and echo the command.
                doc.SendStringToExecute("\x03\x03_.LSCHANGETO ", true, false, true);
                // Moves focus into the drawing view; failure is ignored.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch (System.Exception ex)
            { Fault.Note("SuitePalette.ChangeEveryOneFromItems", ex); Log("change to › " + ex.Message); }
        }

        /// Takes the pending ask ONCE; an ask for another drawing or an old one is no answer.
        static EveryAsk TakeEveryPrePick(Document doc)
        {
            // The field is cleared before any check, so a rejected ask is gone as well and cannot
            // answer a later command.
            var ea = _every; _every = null;
            if (ea == null || doc == null || string.IsNullOrEmpty(ea.ItemId)) return null;
            // Drawing names are compared case-insensitively.
            if (!string.Equals(ea.Doc, doc.Name, StringComparison.OrdinalIgnoreCase)) return null;
            // An ask older than SettleHealthHeartbeatSec seconds counts as stale and yields null.
            if ((DateTime.UtcNow - ea.At).TotalSeconds > SettleHealthHeartbeatSec) return null;
            return ea;
        }

        static ObjectId[] EveryOneOf(Document doc, EveryAsk e)
        {
            // Any failure is noted and gives an empty array, so the caller sees nothing to change.
            try { return AssignEngine.EveryOneOf(doc.Database, e.ItemId, e.Vk).ToArray(); }
            catch (System.Exception ex)
            { Fault.Note("Change To — every one of the item was not read", ex); return new ObjectId[0]; }
        }

        /// <summary>
        /// Turns stored handle strings back into ObjectIds; handles that no longer resolve are
        /// dropped, duplicates collapse, and null gives an empty set.
        /// </summary>
        static HashSet<ObjectId> PickedOf(Document doc, List<string> handles)
        {
            var set = new HashSet<ObjectId>();
            if (handles == null) return set;
            foreach (string h in handles)
            { ObjectId id; if (CalloutPlacer.TryHandle(doc.Database, h, out id)) set.Add(id); }
            return set;
        }

        /// Assigns foreign objects to an item, or replaces the suite's own ones, through
        /// the change window; remembers the choice when asked to.
        internal bool AssignOrReplace(Document doc, AssignEngine.Survey sv,
                                      List<ObjectId> allOf, int lockedAll, string preItemId,
                                      string preVk, int startPick = 2, string whatOverride = null,
                                      bool remember = true, Action<BlockDef> afterChosen = null,
                                      string cancelWords = null, List<ObjectId> glowInto = null)
        {
            // Every fact this pass reports starts at zero.
            _actCount = 0;
            // _actIds and _actDetail are cleared with the count, because callers such as
            // ActOnParts read all three right after this call returns.
            _actIds.Clear();
            _actDetail = null;
            bool hatch = sv.Kind == "hatch";
            bool ours = sv.IsOurs;
            // Orphans only matter when assigning foreign objects.
            bool orphans = !ours && sv.IsOrphans;
            if (sv.Orphans.Count > 0) remember = false;     // orphans are not remembered
            // Replacing works on the survey's own ids, assigning on its foreign ids.
            List<ObjectId> selection = new List<ObjectId>(ours ? sv.Ours : sv.Foreign);
            // With a picked set from an every-one pass, allOf becomes the whole survey and the
            // selection shrinks to the picked ones; for example, 10 own pieces with 3 picked give
            // allOf 10 and selection 3, starting on pick 1.
            bool regoVerb = ours && _everyPicked != null;
            if (regoVerb) { allOf = new List<ObjectId>(selection); lockedAll = 0;
                            selection = selection.Where(_everyPicked.Contains).ToList(); startPick = 1; }
            // A replace needs the own item on this project, otherwise it is refused with a
            // message.
            BlockDef ourItem = ours ? Db.BlockJobFirst(sv.OursItemId) : null;
            if (ours && ourItem == null)
            { Cmd(doc, "Change To — " + (sv.OursItemName ?? "this item") + " is not on this project."); return false; }
            var q0 = new AssignAsk { Act = ours ? "replace" : "assign", Orphan = orphans };
            // Foreign names fall back in order: orphan name, hatch pattern or "Hatch", block name
            // or "These Blocks"; replacing always shows the own item's name, unless the caller
            // overrides it.
            q0.What = whatOverride ?? (!ours
                ? (orphans && !string.IsNullOrEmpty(sv.OrphanName) ? sv.OrphanName : hatch ? sv.HatchPattern ?? "Hatch" : sv.Name ?? "These Blocks")
                : ourItem.Name);
            q0.WhatCode = !ours ? "" : ItemLooks.Code(ItemLooks.CodeCtx(), ourItem, "") ?? "";
            q0.DrawnAs = sv.Kind; q0.Selection = selection.Count; q0.AllOfName = allOf.Count;
            // Pick 1 is used only when asked for and there is something in allOf; otherwise the
            // window starts on pick 2.
            q0.Pick = (startPick == 1 && allOf.Count > 0) ? 1 : 2;
            q0.DomainOpen = !ours;
            // The off-middle note applies only to plain foreign blocks.
            q0.OffMiddle = !ours && !orphans && !hatch && AssignRules.SaysMiddle(sv.OffMiddle);
            q0.Left = sv.Left();
            var q = q0;
            // " in all" is inserted into the locked words, so the count reads as covering every
            // object of the name, not just the selection.
            if (lockedAll > 0) q.Left.Add(AssignRules.LockedWords(lockedAll).Replace(" was left", " in all was left").Replace(" were left", " in all were left"));
            // The run is only read for own blocks outside an every-one pass; range comes back for
            // the rhythm step after the act.
            List<ObjectId> run = ReadPieceRun(doc, sv, ours && !hatch && !regoVerb, q, out string range);
            // The pieces of the same size, when the whole selection is among them.
            if (ours && !hatch && !sv.FirstId.IsNull && !regoVerb)
            {
                try
                {
                    // Counts the pieces the same size as the first one.
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var same = SameSize.As(doc.Database, tr, sv.FirstId, out string why);
                        var sameSet = new HashSet<ObjectId>(same);
                        // The size option is offered only when every selected id is among them;
                        // for example, 4 selected inside 12 of that size sets it, but one selected
                        // piece outside the 12 leaves it unset.
                        if (same.Count > 0 && selection.All(sameSet.Contains)) { q.SizeIds = same; q.SizeWords = why; }
                        tr.Commit();
                    }
                }
                catch (System.Exception ex) { Fault.Note("Change To — the pieces of this size were not counted", ex); }
            }
            string vkName = null;
            // Foreign blocks read the remembered item by name, and foreign hatches by remember key
            // together with its variant.
            string soFarName = !hatch && !ours ? Db.AssignedItemForName(sv.Name)
                : hatch && !ours ? Db.AssignedItemForHatch(sv.HatchRememberKey, out vkName) : null;   // OURS: nothing to read back
            BlockDef soFarDef = null;
            try { soFarDef = string.IsNullOrEmpty(soFarName) ? null : Db.BlockJobFirst(soFarName); }
            catch { soFarDef = null; }   // a dead stored ItemId must never stop the pass
            // What the name already stands for on this project is shown in the window.
            if (soFarDef != null) { q.NameMeans = soFarDef.Name; q.NameMeansId = soFarDef.Id; }
            if (preItemId == null && soFarDef != null)      // preselect what the project remembers
            { preItemId = soFarDef.Id; if (preVk == null) preVk = vkName; }
            // What the objects look like now: the item's swatch for our own, the block's
            // thumbnail or the first hatch's swatch for foreign ones.
            BlockHarvester.Harvest theirs = null;
            double curM = 0;
            // Metres per drawing unit for the size words; any failure leaves 0.
            try { curM = CountEngine.MetersPer(ThumbnailService.UnitShortOf(doc.Database)); } catch { }
            if (ours)
            {
                q.TheirsWords = "what they wear now";
                try { q.TheirsPicture = hatch ? HatchReplacer.PlantSwatchCached(ourItem) : BlockReplacer.BlockSwatchCached(ourItem); }
                catch (System.Exception ex) { Fault.Note("Replace — what they wear has no picture yet", ex); }
            }
            else if (!hatch && !sv.DefId.IsNull)
            {
                // The harvest may own a temporary file, so every exit below passes it to
                // DropHarvest.
                theirs = BlockHarvester.FromBlockDefinition(doc, sv.DefId);
                q.TheirsWords = AssignRules.TheirsWords(sv.Width, curM);
                // A fresh Guid in "N" form (32 hex digits) gives each thumbnail its own key.
                try { if (theirs != null)
                      q.TheirsPicture = ThumbnailService.RenderSymbolThumb(theirs.SourcePath, "as1_" + Guid.NewGuid().ToString("N")); }
                catch (System.Exception ex) { Fault.Note("Assign — his block's picture was not drawn", ex); }
            }
            else if (hatch)
            {
                q.TheirsWords = "his hatch, " + sv.HatchPattern;
                try
                { var hs = HatchOfFirst(doc, sv.FirstId); if (hs != null)
                        q.TheirsPicture = ThumbnailService.RenderHatchSwatch(hs, "as1_" + Guid.NewGuid().ToString("N")); }
                catch (System.Exception ex) { Fault.Note("Assign — his hatch's swatch was not drawn", ex); }
            }
            // The callback captures the drawing, survey, selection list and ask, and calls
            // SelectMoreFor with them when the window invokes it.
            q.SelectMore = w => SelectMoreFor(doc, w, sv, selection, q);
            // The starting domain is the own item's domain, or "hard" for hatches and "soft" for
            // blocks, and a remembered item's domain overrides it for foreign objects.
            string dom = ours ? Domain.Of(ourItem, _cats) : hatch ? "hard" : "soft";
            if (!ours && soFarDef != null) dom = Domain.Of(soFarDef, _cats);
            // Takes the first root category (no parent) whose name maps to that domain.
            var cat = _cats.FirstOrDefault(c => c != null && string.IsNullOrEmpty(c.ParentId)
                                                && Domain.FromRoot(c.Name) == dom);
            // Own items pass their code domain; foreign ones pass the root category's name, or the
            // bare domain when none matches.
            var win = new ChangeItemWindow(q, ourItem, _cats, dom, ours ? CodeDomainOf(ourItem) : (cat != null ? cat.Name : dom));
            win.FromLibraryRequested = f => BringInForChange(f, win);
            win.NewVariantRequested = d => OpenJobItemCard(d, DispOf(d), null, true, null, false, true, null);
            if (ours)
            { win.OpenHealthRequested = () => ShowHealthFor(null);
              // Only own blocks get a keep refusal.
              if (!hatch) win.KeepRefusal = KeepRefusal(ourItem, null); }
            if (!string.IsNullOrEmpty(preItemId)) win.PrePick(preItemId, preVk);
            // The act goes on only when the dialog returns true and an item was chosen.
            bool windowOpenRego = win.ShowDialog() == true && win.Chosen != null;
            string actWords = ours || orphans ? "Change To" : "Assign To";
            // Because ?? binds looser than +, the caller's cancel words replace the whole default
            // message.
            if (!windowOpenRego) { DropHarvest(theirs); Cmd(doc, cancelWords ?? actWords + " — cancelled, nothing changed."); return false; }
            BlockDef newItem = GuardGuest(win.Chosen);
            // When GuardGuest returns null the pass ends quietly, without a message.
            if (newItem == null) { DropHarvest(theirs); return false; }
            // A replace may not cross domains; an own item may only become another item of the
            // same domain.
            if (ours && Domain.Of(newItem, _cats) != Domain.Of(ourItem, _cats))
            { DropHarvest(theirs); Cmd(doc, actWords + " — " + AssignRules.DomainWords(ourItem.Name, Domain.RootName(ourItem.CategoryId, _cats), newItem.Name, Domain.RootName(newItem.CategoryId, _cats))); return false; }
            // ScopeIds turns the chosen pick into the ids to change; none left ends the pass.
            var ids = ScopeIds(q, sv, selection, allOf, run);
            if (ids.Count == 0) { DropHarvest(theirs); Cmd(doc, actWords + " — nothing left to change."); return false; }
            // The domain chosen in the window decides the engine: light, hatch or block.
            string windowDom = win.ChosenDomain;
            // A light chosen in the window goes to the light engine whatever the objects are;
            // otherwise the hatch or block engine follows their kind. theirs goes by ref, so the
            // harvest dropped next is whatever the engine leaves there.
            bool act = windowDom == "light" ? ActLight(doc, sv, ids, newItem, win, ref theirs)
                     : hatch ? AssignHatches(doc, sv, ids, newItem, win) : AssignBlocks(doc, sv, ids, newItem, win, ref theirs);
            DropHarvest(theirs);
            // The run's rhythm is written only for pick 3 with a range, using the changed count;
            // soft items store no variant.
            if (act && q.Pick == 3 && range != null) { try { RunRhythmAfter(range, q.EveryN, newItem, windowDom == "soft" ? "" : win.ChosenVk ?? "").Invoke(_actCount); } catch (System.Exception ex) { Fault.Note("Change To — the run's Rhythm was not written", ex); } }
            if (act && afterChosen != null) { try { afterChosen(newItem); } catch (System.Exception ex) { Fault.Note("Assign — after the act", ex); } }
            if (act && remember && !ours)
            {
                // AssignRules decides from the pick, and from whether these are named blocks, if
                // the name is stored for the project's other drawings.
                if (AssignRules.Remembers(q.Pick, !hatch && sv.Name != null))
                {
                    try { Db.RememberAssignedName(sv.Name, newItem.Id); Log("assign › this project remembers " + sv.Name + " = " + newItem.Name + ": its other drawings get a Health row."); }
                    catch (System.Exception ex) { Fault.Note("Assign — the name was not remembered", ex); }
                }
            }
            // Hatches are stored by their remember key, with the chosen variant except for soft
            // items.
            if (act && remember && !ours && hatch && AssignRules.RemembersHatch(q.Pick) && !string.IsNullOrEmpty(sv.HatchRememberKey))
            {   // The hatch twin: the chosen variant rides along, soft remembers none.
                try { Db.RememberAssignedHatch(sv.HatchRememberKey, newItem.Id, windowDom == "soft" ? "" : win.ChosenVk ?? "");
                      Log("assign › this project remembers hatches drawn " + AssignRules.HatchKeyWords(sv.HatchRememberKey) + " = " + newItem.Name + ": its other drawings get a Health row."); }
                catch (System.Exception ex) { Fault.Note("Assign — the hatch was not remembered", ex); }
            }
            if (act)
            {
                // Into the caller's glow for a whole pass, or a glow of its own.
                if (glowInto != null) { glowInto.AddRange(_actIds);
                    // Inside a pass only the command line reports this part; the glow is left to
                    // the caller.
                    Cmd(doc, AssignRules.ChangedWords(_actCount, ActItemWords(newItem, win), _actDetail, false)); }
                else GlowChanged(doc, _actIds, AssignRules.ChangedWords(_actCount, ActItemWords(newItem, win), _actDetail, true), LightLook.ChangedChip(_actCount, ActItemWords(newItem, win)));
                // The log line uses the same words in both cases.
                Log((ours ? "change to › " : "assign › ") + AssignRules.ChangedWords(_actCount, ActItemWords(newItem, win), _actDetail, false));
                AfterAssign();   // registry may have created new rows; Health counts follow
            }
            return act;
        }

        /// The item's name, followed by the chosen light variant's code when there is one.
        static string ActItemWords(BlockDef to, ChangeItemWindow win)
        {
            // The item name, with a light code added when one was chosen; for example "Oak" with
            // code "L2" gives "Oak L2".
            var lv = win != null ? win.ChosenLight : null;
            return (to != null ? to.Name : "") + (lv != null && !string.IsNullOrEmpty(lv.Code) ? " " + lv.Code : "");
        }

        /// Adds the blocks the import path re-homed to the changed set.
        void NoteRebuilt(Database db)
        {
            // Nothing to add when no rehome was recorded; each handle that resolves joins _actIds.
            var rh = BlockPlacer.LastRehome;
            if (rh == null) return;
            foreach (var h in rh.Values)
            { ObjectId id; if (CalloutPlacer.TryHandle(db, h, out id)) _actIds.Add(id); }
        }
        /// Add real landing handles to the changed set.
        void NoteHandles(Database db, IEnumerable<string> handles)
        {
            // Handles that do not resolve in this database are skipped.
            if (handles == null) return;
            foreach (var h in handles)
            { ObjectId id; if (CalloutPlacer.TryHandle(db, h, out id)) _actIds.Add(id); }
        }

        /// Highlights the changed objects with a line and a chip.
        static void GlowChanged(Document doc, List<ObjectId> ids, string line, string chip)
        { ChangeGlow.Show(doc, ids, line, chip); }

        /// The symbol's block name, unless it is empty, a suite definition or a look
        /// name: then the item's sanitized name.
        static string SymbolNameFor(string blockName, BlockHarvester.Harvest theirs, BlockDef to)
        {
            // For example an empty block name with item "Oak" gives the sanitized "Oak", and with
            // no item it gives "Symbol".
            if (string.IsNullOrEmpty(blockName)
                || (theirs != null && theirs.SuiteDef) || PresNames.IsLook(blockName))
                return BlockHarvester.Sanitize(to != null ? to.Name : "Symbol");
            return blockName;
        }

        /// Deletes the harvest's temporary file once it is no longer needed.
        static void DropHarvest(LandscapeSuite.Core.BlockHarvester.Harvest h)
        {
            // Only temporary harvests with a path are deleted; a missing file or a failed delete
            // is ignored.
            if (h == null || !h.IsTemp || string.IsNullOrEmpty(h.SourcePath)) return;
            try { if (System.IO.File.Exists(h.SourcePath)) System.IO.File.Delete(h.SourcePath); }
            catch { }
        }
    }
}
