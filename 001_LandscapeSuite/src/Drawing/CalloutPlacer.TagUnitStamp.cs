/*
 * Places a count leader for one group of same-plant blocks: the user picks blocks one at a time
 * while a live preview line follows the cursor, a polyline spine is built through the picks, and a
 * native multileader carrying the count is placed at the last pick and linked back to the spine.
 * If the leader is not placed, the spine is erased. The same class keeps a per-drawing stamp of
 * the quantity unit in the project settings. The stamp is either written at once or held in
 * _pendingTagUnit, together with the project it was taken under in _pendingTagUnitScope, until the
 * drawing's next save. A SaveComplete handler then defers to Idle, moves the held entry to a Save
 * As name and writes it unless the project was switched. BeginComputedTags loads the settings and
 * tag kit once and measures the bubble outline, leader lengths and attribute style into a
 * ComputedTagSession.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Places count leaders and tags for Suite plants, keeps the per-drawing
    /// tag-unit stamp, and prepares computed-tag sessions.
    /// </summary>
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// The whole interaction runs inside ExecuteInCommandContextAsync so that prompts,
        /// transactions and the undo group run in command context. onDone is reached once on each
        /// path shown: at the early return when there is no drawing, on cancel before the undo
        /// group, or after the finally block.
        /// </summary>
        public static void TagCountGroup(System.Action onDone = null)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing the caller is still released through Done, so whatever waits
            // on onDone is not left hanging.
            if (doc == null) { Application.ShowAlertDialog("Open a drawing first."); Done(onDone); return; }
            // Focus is moved to the drawing view so the first pick goes to the drawing; any
            // failure here is ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            Application.DocumentManager.ExecuteInCommandContextAsync(async _ =>
            {
                IsBusy = true;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                // Both are declared outside the try so the finally block can detach the preview
                // handler and close the undo group only when Open reported it was opened.
                PointMonitorEventHandler shadowMon = null;
                bool ugg = false;
                try
                {
                    SweepOrphanSpines(doc, db);
                    Ctx ctx = LoadCtx();
                    Kit kit;
                    // The kit is built once in its own committed transaction and then reused for
                    // the tag layer, the leader style name and the adoption of the placed leader.
                    using (var tx = db.TransactionManager.StartTransaction())
                    { kit = BuildKit(db, tx, ctx.P); tx.Commit(); }
                    ed.WriteMessage("\n" + Brand.LinePrefix + " COUNT LEADER — pick the plants of ONE group one by one (a line joins them; each block counts once); press Enter/right-click when done to place the count tag.\n");
                    // The first accepted pick fixes groupPid, groupPname and groupVkey; centers
                    // and memberIds grow together, one entry per accepted block, in pick order.
                    string groupPid = null, groupPname = null, groupVkey = ""; var centers = new List<Point3d>(); var memberIds = new List<ObjectId>();
                    // Holds only accepted blocks: each rejected pick is removed again, so a
                    // skipped entity can still be picked later without being reported as already
                    // counted.
                    var counted = new HashSet<ObjectId>();
                    // Preview: a line through the picked plants, on to the cursor.
                    shadowMon = (s, ev) =>
                    {
                        try
                        {
                            // Nothing is drawn until the first plant is accepted.
                            if (centers.Count == 0) return;
                            var d = ev.Context.DrawContext; if (d == null) return;
                            try { d.SubEntityTraits.Color = 3; } catch { }
                            // With three picks this draws two fixed segments between them, and the
                            // next line adds a third rubber-band segment from the last pick to the
                            // cursor.
                            for (int i = 1; i < centers.Count; i++) d.Geometry.WorldLine(centers[i - 1], centers[i]);
                            d.Geometry.WorldLine(centers[centers.Count - 1], ev.Context.ComputedPoint);
                        }
                        catch { }
                    };
                    // The monitor is attached before the loop and detached right after it; the
                    // finally block detaches it again so an exception cannot leave the preview
                    // running.
                    ed.PointMonitor += shadowMon;
                    while (true)
                    {
                        var peo = new PromptEntityOptions(
                            groupPid == null ? "\n" + Brand.LinePrefix + " Select the FIRST plant of the group  [Esc = cancel]: "
                                             : "\n" + Brand.LinePrefix + " Select next  (" + centers.Count + " picked)  [Enter = finish]: ");
                        peo.SetRejectMessage("\nPick a Suite-placed plant.");
                        // Hatches are allowed through the filter on purpose, so a picked hatch
                        // gets a specific message pointing to Tag One instead of a generic reject.
                        peo.AddAllowedClass(typeof(BlockReference), false);
                        peo.AddAllowedClass(typeof(Hatch), false);
                        // AllowNone makes Enter or right-click return None, which ends the loop
                        // like Esc does; whether anything is placed then depends only on whether a
                        // plant was accepted.
                        peo.AllowNone = true;
                        var per = ed.GetEntity(peo);
                        if (per.Status == PromptStatus.None || per.Status != PromptStatus.OK) break;
                        // HashSet.Add returns false for a block already in the group, so each
                        // block counts once.
                        if (!counted.Add(per.ObjectId)) { ed.WriteMessage("\n  already counted — pick a different one.\n"); continue; }
                        string pid, pname, vkey = ""; Point3d pc; bool isHatch;
                        using (var tx = db.TransactionManager.StartTransaction())
                        {
                            var ent = (Entity)tx.GetObject(per.ObjectId, OpenMode.ForRead);
                            // ReadPlant leaves pid null for an entity that is not a Suite plant;
                            // the variant key is read here but only kept from the first accepted
                            // pick.
                            ReadPlant(ent, out pid, out pname); vkey = VariantOf(ent);
                            isHatch = ent is Hatch; pc = EntityPoint(ent);
                            tx.Commit();
                        }
                        // Removing the id from counted keeps the set equal to the accepted
                        // members.
                        if (isHatch) { ed.WriteMessage("\n  " + Brand.LinePrefix + " Group tags join blocks — tag a hatch with Tag One. Skipped.\n"); counted.Remove(per.ObjectId); continue; }
                        if (pid == null) { ed.WriteMessage("\n  not a Suite plant — skipped.\n"); counted.Remove(per.ObjectId); continue; }
                        // Later picks must share the first pick's pid; a different plant is
                        // refused and the group stays unchanged.
                        if (groupPid == null) { groupPid = pid; groupPname = pname; groupVkey = vkey; }
                        else if (pid != groupPid) { ed.WriteMessage($"\n  that's a different plant ({pname}) — this group is {groupPname}. Skipped.\n"); counted.Remove(per.ObjectId); continue; }
                        centers.Add(pc); memberIds.Add(per.ObjectId);
                        ed.WriteMessage($"\n  + {pname}  ({centers.Count} in group)\n");
                    }
                    ed.PointMonitor -= shadowMon;
                    // Esc or Enter before any accepted pick lands here. Done runs and the return
                    // skips the final Done call, so onDone is not run twice.
                    if (groupPid == null || centers.Count == 0)
                    { ed.WriteMessage("\n" + Brand.LinePrefix + " Count leader cancelled.\n"); Done(onDone); return; }
                    // The undo group opens only after picking ends, so the spine, the tag and
                    // their stamps undo as one step.
                    ugg = await UndoGroup.Open(ed);
                    ObjectId spineId = ObjectId.Null;
                    var memberHandles = new List<string>();
                    using (var tx = db.TransactionManager.StartTransaction())
                    {
                        var ms = ModelSpace(db, tx);
                        // Vertices follow pick order and use only X and Y; the picks' Z values are
                        // dropped.
                        var spine = new Polyline(centers.Count);
                        for (int i = 0; i < centers.Count; i++)
                            spine.AddVertexAt(i, new Point2d(centers[i].X, centers[i].Y), 0, 0, 0);
                        ApplyWireStyle(spine, ctx.P.WireStyle);
                        // When no tag layer id is found, the spine keeps its default layer.
                        var qlid2 = TagLayerId(db, tx, kit, groupPid);
                        if (!qlid2.IsNull) spine.LayerId = qlid2;
                        ms.AppendEntity(spine); tx.AddNewlyCreatedDBObject(spine, true);
                        spineId = spine.ObjectId;
                        // The spine is stamped with the group's plant and its count as text, for
                        // example "5" for five picks.
                        StampCallout(spine, db, tx, groupPid, groupPname, centers.Count.ToString());
                        // Member handles are read in the same transaction; a member that cannot be
                        // read is skipped, so memberHandles can be shorter than memberIds.
                        foreach (var mid in memberIds) { try { memberHandles.Add(tx.GetObject(mid, OpenMode.ForRead).Handle.ToString()); } catch { } }
                        tx.Commit();
                    }
                    int count = centers.Count;
                    string code = CodeOnly(ctx, groupPid, groupPname, groupVkey);
                    string qty = count.ToString();
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Place the count tag for {0} [{1} ×{2}].\n", groupPname, code, count);
                    var lastC = centers[centers.Count - 1];
                    // The leader starts at the last picked plant and uses the style name the kit
                    // resolved for this plant.
                    var landing = await RunNativeMLeader(doc, db, lastC, ctx.P, null, kit.ForItem(groupPid).StyleNameUsed);
                    // A null id means no leader was placed, and the else branch removes the spine
                    // so it does not stay behind without a tag.
                    if (!landing.IsNull)
                    {
                        AdoptCallout(db, landing, kit, code, qty, groupPid, groupPname, lastC, CountEngine.VariantSlug(groupVkey));
                        using (var tx = db.TransactionManager.StartTransaction())
                        {
                            // Opening with openErased true plus the pattern test means an erased
                            // or non-polyline spine is skipped instead of throwing.
                            if (tx.GetObject(spineId, OpenMode.ForWrite, false, true) is Polyline sp)
                            {
                                // If the leader's handle cannot be read, StampGroup is still
                                // called with null, so the member handles are recorded anyway.
                                string lh = null; try { lh = tx.GetObject(landing, OpenMode.ForRead).Handle.ToString(); } catch { }
                                StampGroup(sp, db, tx, lh, memberHandles);
                            }
                            try
                            {
                                if (tx.GetObject(landing, OpenMode.ForWrite, false, true) is Entity le)
                                    MarkCountTag(le, db, tx);
                            }
                            catch { }
                            tx.Commit();
                        }
                        ed.WriteMessage("\n" + Brand.LinePrefix + " Count leader done — {0} ×{1}.\n", code, count);
                    }
                    else
                    {
                        // The spine is erased only when it still exists, so a spine already
                        // removed is not touched again.
                        if (!spineId.IsNull) using (var tx = db.TransactionManager.StartTransaction())
                            { if (tx.GetObject(spineId, OpenMode.ForWrite, false, true) is Entity sp && !sp.IsErased) sp.Erase(); tx.Commit(); }
                        ed.WriteMessage("\n" + Brand.LinePrefix + " Count leader cancelled.\n");
                    }
                }
                catch (System.Exception ex) { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Count leader failed: {0}\n", ex.Message); }
                finally
                {
                    // This covers the exception path; on the normal path the monitor was already
                    // removed after the loop.
                    try { if (shadowMon != null) ed.PointMonitor -= shadowMon; } catch { }
                    await UndoGroup.Close(ed, ugg);
                }
                Done(onDone);
            }, null);
        }

        #region Per-drawing tag-unit stamp
        // The unit of a count tag's quantity belongs to the drawing: it is stamped per
        // drawing in the project settings, under a pj_tagqty_ key.

        /// <summary>Writes the stamp if the project may be written. False when nothing was written.</summary>
        private static bool WriteTagUnitStamp(string k, string v)
        {
            // A null key means an unnamed drawing, which has no stamp slot.
            if (k == null) return false;
            // When the project may not be written, nothing is stored and false lets callers keep
            // the stamp held.
            if (!Data.Db.MayWriteProject("the tag-unit stamp (pj_tagqty_)")) return false;
            Data.Db.SetSetting(k, v);
            return true;
        }

        /// <summary>Stamps the given drawing's unit at once.</summary>
        private static void StampTagUnitFor(string path, bool anyUnitBearing)
        {
            try
            {
                string k = TagUnitKeyFor(path);
                if (k == null) return;
                // Writes at once and ignores any held stamp. The value is the linear unit when the
                // quantity carries one, and otherwise empty; a null unit also becomes empty.
                WriteTagUnitStamp(k, anyUnitBearing ? (CountEngine.LinUnit() ?? "") : "");
            }
            catch { }
        }

        /// <summary>Stamps the drawing's unit only when no stamp is pending, the drawing has
        /// no unsaved changes and the project unit is readable.</summary>
        private static void StampTagUnitFactIfClean(Document doc, string path, bool anyUnitBearing)
        {
            try
            {
                string k = TagUnitKeyFor(path);
                // A held stamp is left for the save path, so a clean write here never races it.
                if (k == null || _pendingTagUnit.ContainsKey(k)) return;
                // A drawing with unsaved changes is skipped: its file does not yet hold the
                // quantities the stamp would describe.
                if (DocIsDirty(doc)) return;
                // An unreadable project unit stops the write instead of recording a guessed unit.
                if (anyUnitBearing && string.IsNullOrEmpty(ThumbnailService.ProjectUnitName())) return;
                WriteTagUnitStamp(k, anyUnitBearing ? (CountEngine.LinUnit() ?? "") : "");
            }
            catch { }
        }

        /// <summary>True when the document has unsaved changes, or when that can't be told.</summary>
        private static bool DocIsDirty(Document doc)
        {
            try
            {
                // Null, and every failure below, count as dirty, so callers err toward not
                // writing.
                if (doc == null) return true;
                Document active = Application.DocumentManager.MdiActiveDocument;
                // DBMOD is read only for the active document, because the system variable reflects
                // that drawing; any nonzero value means unsaved changes.
                if (active != null && ReferenceEquals(active, doc))
                {
                    object dbmod = Application.GetSystemVariable("DBMOD");
                    return dbmod == null || Convert.ToInt32(dbmod) != 0;
                }
                // Other open drawings are checked through the COM document's Saved property via
                // dynamic; a missing COM object counts as dirty.
                object acad = DocumentExtension.GetAcadDocument(doc);
                if (acad == null) return true;
                return !(bool)((dynamic)acad).Saved;
            }
            catch { return true; }
        }

        /// <summary>Holds the given drawing's unit as pending until its next save.</summary>
        private static void StampTagUnitPendingFor(Document doc, string path, bool anyUnitBearing)
        {
            try
            {
                string k = TagUnitKeyFor(path);
                if (k == null) return;
                // Same guard as the other stamp paths: an unreadable unit leaves any existing
                // stamp untouched and only notes the fault.
                if (anyUnitBearing && string.IsNullOrEmpty(ThumbnailService.ProjectUnitName()))
                {
                    Fault.Note("StampTagUnitPendingFor — the project unit was unreadable; the stamp was left alone rather than recorded as mm");
                    return;
                }
                _pendingTagUnit[k] = anyUnitBearing ? (CountEngine.LinUnit() ?? "") : "";
                // The project is stored as "" when the setting is null. If reading it throws, no
                // scope is stored and the save path skips the project check for this key.
                try { _pendingTagUnitScope[k] = Data.Db.GetSetting("current_project") ?? ""; } catch { }
                HookTagUnitSave(doc);
            }
            catch { }
        }

        /// <summary>The settings key of a drawing's tag-unit stamp; null for an unnamed drawing.</summary>
        internal static string TagUnitKeyFor(string path)
        {
            // Unnamed drawings have no key, and every stamp method returns early on null.
            if (string.IsNullOrEmpty(path)) return null;
            return DrawingPath.KeyOf("pj_tagqty_", path);
        }

        /// <summary>Drops a pending non-empty stamp that no longer matches the declared unit.</summary>
        internal static void ForgetPendingTagUnitIfReverted(string path, string declaredNow)
        {
            try
            {
                string k = TagUnitKeyFor(path);
                string pendingVal;
                // Only a held non-empty unit can be reverted; a held empty stamp, meaning no unit
                // suffix, is kept.
                if (k == null || !_pendingTagUnit.TryGetValue(k, out pendingVal) || string.IsNullOrEmpty(pendingVal)) return;
                // The comparison ignores case: held "ft" against a declared "FT" is kept, while
                // against "m" the held stamp and its scope are dropped.
                if (!string.Equals(pendingVal, declaredNow ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    _pendingTagUnit.Remove(k);
                    _pendingTagUnitScope.Remove(k);
                }
            }
            catch { }
        }

        /// <summary>The drawing's pending stamp, or null when none is pending.</summary>
        internal static string PendingTagUnit(string path)
        {
            try
            {
                string k = TagUnitKeyFor(path);
                string pendingVal;
                // A held "" is returned as "", which is distinct from the null returned when
                // nothing is held.
                if (k != null && _pendingTagUnit.TryGetValue(k, out pendingVal)) return pendingVal;
            }
            catch { }
            return null;
        }

        /// <summary>Hooks the drawing's save once: after a save, the pending stamp is moved to
        /// the new file name (Save As) and written, unless the project was switched since.</summary>
        private static void HookTagUnitSave(Document doc)
        {
            // knownName is shared by the save handler and updated after each save, so a chain of
            // Save As operations keeps moving the stamp from the latest name.
            string knownName;
            try
            {
                Database db = doc == null ? null : doc.Database;
                // Each database is hooked once; repeated stamping of the same drawing reuses the
                // first handler.
                if (db == null || _tagUnitHooked.Contains(db)) return;
                try
                {
                    // Forget databases of drawings that are no longer open.
                    var live = new HashSet<Database>();
                    // Databases of closed drawings are pruned so the set holds only open ones.
                    foreach (Document d in Application.DocumentManager)
                    {
                        try { if (d.Database != null) live.Add(d.Database); } catch { }
                    }
                    _tagUnitHooked.RemoveWhere(x => !live.Contains(x));
                }
                catch { }
                _tagUnitHooked.Add(db);
                // The close hook is installed on the first save hook of the session.
                HookTagUnitClose();
                knownName = null;
                try { knownName = doc.Name; } catch { }
                db.SaveComplete += (s, e) =>
                {
                    string f = null;
                    try { f = e != null ? e.FileName : null; } catch { }
                    // When the event gives no file name, the document's name is used instead.
                    if (string.IsNullOrEmpty(f)) { try { f = doc.Name; } catch { } }
                    string captured = f;
                    string was = knownName;
                    // knownName is advanced at once, so the next save compares against this file
                    // name even before the Idle work runs.
                    knownName = captured;
                    System.EventHandler h = null;
                    // The work is deferred to the next Idle. The handler unhooks itself first, so
                    // it runs once per save.
                    h = (s2, e2) =>
                    {
                        try { Application.Idle -= h; } catch { }
                        try
                        {
                            string newKey = TagUnitKeyFor(captured);
                            string oldKey = TagUnitKeyFor(was);
                            // Save As case: the old and new keys differ. For example, a stamp held
                            // for A.dwg is moved to B.dwg's key with its scope, and A's entries
                            // are removed even when nothing was held.
                            if (newKey != null && oldKey != null && !string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase))
                            {
                                string moved;
                                if (_pendingTagUnit.TryGetValue(oldKey, out moved))
                                {
                                    _pendingTagUnit[newKey] = moved;
                                    string movedScope;
                                    if (_pendingTagUnitScope.TryGetValue(oldKey, out movedScope)) _pendingTagUnitScope[newKey] = movedScope;
                                }
                                _pendingTagUnit.Remove(oldKey);
                                _pendingTagUnitScope.Remove(oldKey);
                            }
                            string val;
                            // A plain save with nothing held writes nothing.
                            if (newKey != null && _pendingTagUnit.TryGetValue(newKey, out val))
                            {
                                string scope;
                                _pendingTagUnitScope.TryGetValue(newKey, out scope);
                                string current = null;
                                try { current = Data.Db.GetSetting("current_project"); } catch { }
                                // If the project changed between tagging and saving, the stamp
                                // stays held instead of being written into the wrong project.
                                if (scope != null && !string.Equals(scope, current ?? "", StringComparison.OrdinalIgnoreCase))
                                {
                                    Fault.Note("CalloutPlacer.TagUnitPromote", new InvalidOperationException("project switched between tagging and saving — stamp for " + captured + " held, not misfiled"));
                                    return;
                                }
                                // If the write is refused, the entries stay held and are tried
                                // again at the next save.
                                if (!WriteTagUnitStamp(newKey, val)) return;
                                _pendingTagUnit.Remove(newKey);
                                _pendingTagUnitScope.Remove(newKey);
                            }
                        }
                        catch { }
                    };
                    try { Application.Idle += h; } catch { }
                };
            }
            catch { }
        }

        /// <summary>Hooks document close once, so a closed drawing's pending stamp is forgotten
        /// instead of lingering for the rest of the session.</summary>
        private static void HookTagUnitClose()
        {
            // A static flag limits this to one DocumentToBeDestroyed handler per session; it is
            // reset below if subscribing fails.
            if (_tagUnitCloseHooked) return;
            _tagUnitCloseHooked = true;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += (s, e) =>
                {
                    string n = null;
                    try { n = (e != null && e.Document != null) ? e.Document.Name : null; } catch { }
                    // Unnamed drawings never held a stamp, so there is nothing to forget.
                    string k = TagUnitKeyFor(n);
                    if (k == null) return;
                    // Forget on the next Idle, once the document is gone.
                    System.EventHandler h = null;
                    h = (s2, e2) =>
                    {
                        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= h; } catch { }
                        // Only this drawing's key is removed; a drawing reopened later starts with
                        // no held stamp.
                        try { _pendingTagUnit.Remove(k); _pendingTagUnitScope.Remove(k); } catch { }
                    };
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += h; } catch { }
                };
            }
            catch { _tagUnitCloseHooked = false; }
        }

        /// <summary>Stamps the ACTIVE drawing's quantity unit, held pending until its next save.</summary>
        internal static void StampTagUnit(bool anyUnitBearing) { StampTagUnit(anyUnitBearing, pending: true); }

        /// <summary>Stamps the ACTIVE drawing's quantity unit. <paramref name="anyUnitBearing"/>:
        /// the quantity carries a unit suffix (else the stamp is empty).</summary>
        /// <param name="pending">True holds the stamp until the drawing's next save; false writes
        /// it at once unless a save is already pending.</param>
        internal static void StampTagUnit(bool anyUnitBearing, bool pending)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Unnamed active drawings are never stamped.
                if (doc == null || string.IsNullOrEmpty(doc.Name)) return;
                string k = TagUnitKeyFor(doc.Name);
                if (k == null) return;
                string val = anyUnitBearing ? (CountEngine.LinUnit() ?? "") : "";    // "" = no unit suffix
                // Checked before the pending branch, so neither a held stamp nor a direct write
                // can record an unreadable unit.
                if (anyUnitBearing && string.IsNullOrEmpty(ThumbnailService.ProjectUnitName()))
                {
                    // The no-readable-unit answer may NEVER become stamp content:
                    // an unreadable project must not be recorded as a fact.
                    // So: leave the stamp alone entirely.
                    Fault.Note("StampTagUnit — the project unit was unreadable; the stamp was left alone rather than recorded as mm");
                    return;
                }
                // pending true always holds and hooks the save. pending false writes at once only
                // when nothing is held; otherwise it updates the held value.
                if (pending)
                {
                    _pendingTagUnit[k] = val;    // written once the save lands (SaveComplete → Idle)
                    // Remember whose project the stamp belongs to: a save after a project
                    // SWITCH must not write it into the wrong project.
                    try { _pendingTagUnitScope[k] = Data.Db.GetSetting("current_project") ?? ""; } catch { }
                    HookTagUnitSave(doc);
                }
                else if (_pendingTagUnit.ContainsKey(k))
                {
                    _pendingTagUnit[k] = val;    // a save is already pending — keep the fresher value
                    HookTagUnitSave(doc);
                }
                else
                    WriteTagUnitStamp(k, val);   // nothing pending: persist now
            }
            catch { }
        }

        /// <summary>Writes the ACTIVE drawing's held tag-unit stamp now, once the re-measure has
        /// proved it: the drawing has no unsaved changes (its file holds the quantities the stamp
        /// names) and the project is the one it was held under. A drawing with unsaved changes
        /// keeps it held for its save. True when the stamp was written.</summary>
        internal static bool PersistReadsProvedRecipes()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                string k = doc == null ? null : TagUnitKeyFor(doc.Name);
                string val, scope;
                // Returns false with nothing written when nothing is held or the drawing has
                // unsaved changes; the held stamp then waits for the save hook.
                if (k == null || !_pendingTagUnit.TryGetValue(k, out val) || DocIsDirty(doc)) return false;
                // A missing or null scope skips the project check; a scope from another project
                // keeps the stamp held.
                if (_pendingTagUnitScope.TryGetValue(k, out scope) && scope != null
                    && !string.Equals(scope, Data.Db.GetSetting("current_project") ?? "", StringComparison.OrdinalIgnoreCase)) return false;
                // Held entries are cleared only after a successful write.
                if (!WriteTagUnitStamp(k, val)) return false;
                _pendingTagUnit.Remove(k);
                _pendingTagUnitScope.Remove(k);
                return true;
            }
            catch { return false; }
        }

        /// <summary>True for "<c>12.5 ft</c>" (a suffixed unit), false for "<c>12.5</c>"
        /// (a raw number).</summary>
        internal static bool QtyCarriesUnit(string qty) { return !string.IsNullOrEmpty(qty) && qty.IndexOf(' ') >= 0; }

        #endregion
    }

    #region Computed-attribute session
    public static partial class CalloutPlacer
    {
        /// <summary>Starts a computed-tag session: the settings and the tag kit are loaded once,
        /// and the bubble outline, leader lengths and attribute text style are measured once
        /// for reuse across picks.</summary>
        public static ComputedTagSession BeginComputedTags(Document doc, Database db)
        {
            // Settings are loaded once per session, and the kit below is built from them.
            var c = LoadCtx();
            // Text measurements and the bubble-extents memo are cleared so each session measures
            // the current drawing afresh.
            TextMetrics.Clear();
            lock (_bubDefExt) { _bubDefExt.Clear(); }      // per-session memo; re-read fresh each BEGIN
            Kit k;
            using (var tx = db.TransactionManager.StartTransaction())
            {
                k = BuildKit(db, tx, c.P);
                tx.Commit();
            }
            // The UCS axes are captured at session start; a UCS change during the session is not
            // picked up.
            var cs = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
            // Leader lengths: the preferred one, and the plain floor and ceiling.
            double pref = Math.Max(k.Th, InkMm(db, c.P.LandingMm));
            double plainMin = Math.Max(k.Th * 0.5, InkMm(db, c.P.LandingMinPlain));
            // The ceiling is raised to the preferred length if the setting gives less, so pref
            // always lies within the maximum.
            double plainMax = Math.Max(pref, InkMm(db, c.P.LandingMaxPlain));
            // Fallback bubble half-sizes: with a text height of 2.5 they are 6 by 3.5. Measured
            // outlines below can only enlarge them.
            double halfW = k.Th * 2.4, halfH = k.Th * 1.4;
            double[] bubExt = null;                       // tag-block outline, AFTER its scale
            // The code attribute's text style and height on the real tag (block scale applied).
            Autodesk.AutoCAD.DatabaseServices.ObjectId attStyle = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            double attTextH = k.Th;
            try
            {
                using (var tx = db.TransactionManager.StartTransaction())
                {
                    var bl = (BlockTableRecord)tx.GetObject(k.Bubble, OpenMode.ForRead);
                    var ex = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
                    // any stays false for a block with no measurable entities, which keeps the
                    // fallbacks and leaves bubExt null.
                    bool any = false;
                    foreach (ObjectId id in bl)
                    {
                        var e = tx.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        Autodesk.AutoCAD.DatabaseServices.Extents3d xx;
                        if (LandscapeSuite.Core.SafeExtents.TryGet(e, out xx))
                        { try { ex.AddExtents(xx); any = true; } catch { } }
                    }
                    if (any)
                    {
                        // Block-local extents are scaled by the block scale. A bubble 10 wide at
                        // scale 0.5 gives a half-width of 2.5, so the fallback of 6 for text
                        // height 2.5 wins.
                        halfW = Math.Max(halfW, (ex.MaxPoint.X - ex.MinPoint.X) / 2.0 * k.BlockScale);
                        halfH = Math.Max(halfH, (ex.MaxPoint.Y - ex.MinPoint.Y) / 2.0 * k.BlockScale);
                        // Stored as min X, min Y, max X, max Y, scaled about the block origin.
                        bubExt = new[] { ex.MinPoint.X * k.BlockScale, ex.MinPoint.Y * k.BlockScale,
                                         ex.MaxPoint.X * k.BlockScale, ex.MaxPoint.Y * k.BlockScale };
                    }
                    if (k.ByKind != null && k.ByKind.Count > 0)
                    {
                        // RunOutline is consulted only when the kit has per-kind entries; its
                        // result is used unscaled, in the same min/max order, and replaces the
                        // insert outline.
                        var bo = RunOutline(tx, k, bubExt);
                        if (bo != null)
                        {
                            bubExt = bo;                       // overrides the insert outline
                            halfW = Math.Max(halfW, (bo[2] - bo[0]) / 2.0);
                            halfH = Math.Max(halfH, (bo[3] - bo[1]) / 2.0);
                        }
                    }
                    try
                    {
                        var ad = k.CodeAttDef.IsNull ? null : tx.GetObject(k.CodeAttDef, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.AttributeDefinition;
                        if (ad != null)
                        {
                            attStyle = ad.TextStyleId;
                            // A zero or near-zero attribute height leaves the kit's text height in
                            // place; otherwise the attribute height is scaled by the block scale.
                            if (ad.Height > 1e-9) attTextH = ad.Height * k.BlockScale;
                        }
                    }
                    catch { }
                    tx.Commit();
                }
            }
            catch { }
            // A failure while measuring leaves the fallback sizes, a null outline and the default
            // style. LenMin is capped at pref: for example, a floor of 5 and a preferred length of
            // 4 give a minimum of 4.
            return new ComputedTagSession
            {
                C = c, K = k,
                X = cs.Xaxis, Y = cs.Yaxis, Dogleg = RealDogleg(db, k),
                BubbleHalfW = halfW, BubbleHalfH = halfH,
                LenPref = pref, LenMin = Math.Min(plainMin, pref), LenMax = plainMax,
                TextH = k.Th,                // tag text height
                AttStyle = attStyle, AttTextH = attTextH,
                BubExt = bubExt              // tag-block outline AFTER the instance scale
            };
        }
    }
    #endregion
}
