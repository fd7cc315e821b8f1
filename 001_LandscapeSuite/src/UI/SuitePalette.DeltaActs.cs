using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // ═══ Decision deltas: the drawing differs from what the project decided ═════
        // Each act below either brings the drawing's instances back to the decision (one undo per
        // drawing) or makes the drawn style the project's decision (data only, no drawing changed).

        // Data wins for one item in one drawing: the instances are redrawn to the decided symbol or
        // hatch. A missing item or symbol is refused before anything is drawn.
        private int FixStyleIn(Document doc, Problem pr)
        {
            var def = DefById(pr.ItemId);
            if (def == null) { Log("Δ › the item is not in this project any more."); return -1; }
            string kind = pr.Kind ?? "", vk = pr.VariantKey ?? "";
            string decided = pr.Decided != null ? pr.Decided.Style : null;
            var conf = ConflictsOf(pr);
            // A conflict's current value overrides the finding's own decided style; the first
            // conflict is taken as the decision.
            if (conf.Count > 0 && !string.IsNullOrEmpty(conf[0].Current)) decided = conf[0].Current;
            string fileName = System.IO.Path.GetFileName(doc.Name ?? "");
            string styleName = decided;
            var pulse = new ActPulse(doc.Editor);
            int n;
            if (kind == "sym")
            {
                var sym = Db.GetCategorySymbol(decided);
                // Checked here so a vanished symbol is refused before any redraw starts.
                if (sym == null) { Log("Δ › the decided symbol no longer exists."); return -1; }
                styleName = sym.Name;
                n = RedrawSymbolToData(def, vk, decided, pulse);
                // A negative count from the redraw means the decided symbol vanished between the
                // check above and the redraw.
                if (n < 0) { Log("Δ › the decided symbol no longer exists."); return -1; }
            }
            else if (kind == "ph")
            {
                // The plant's hatch symbol replaces what is drawn for the item.
                var hatch = Db.GetCategorySymbol(def.SymbolId);
                if (hatch == null) { Log("Δ › the plant's hatch symbol no longer exists."); return -1; }
                // The log label pairs the decided style with the hatch symbol's name, e.g. "Meadow
                // (Grass fill)".
                styleName = decided + " (" + hatch.Name + ")";
                n = BlockPlacer.ReplacePlantSymbolHere(def, hatch, LayerFor(def), 0, pulse);
            }
            else if (IsSoftscape(def.CategoryId, SoftscapeRootId()))
            {
                // Softscape: the plant hatches are restyled from the item's first allocated pattern.
                AllocatedHatch slot1 = null;
                // Only slot 0 with a non-empty pattern qualifies; when none exists nothing is
                // restyled and the count stays 0.
                foreach (var a in Db.GetBlockHatches(def.Id, vk))
                    if (a.Slot == 0 && !string.IsNullOrEmpty(a.Pattern)) { slot1 = a; break; }
                n = slot1 != null ? HatchPlacer.RestylePlantHatches(def.Id, slot1, pulse) : 0;
            }
            else
                n = HatchPlacer.UpdateAllocatedInDrawing(def.Id, vk, Db.GetBlockHatches(def.Id, vk),
                                                         false, pulse);
            // Checked after every branch so an Esc inside any placer reports nothing changed
            // instead of a count.
            if (pulse.Cancelled)
            {
                Log("Δ › " + def.Name + ": nothing changed — Esc. Read All Drawings Again in Health.");
                return -1;
            }
            Log("Δ › " + def.Name + ": redrew " + n + " in " + fileName + " to match the data (" + (styleName ?? "?") + ") — one undo.");
            NoteConflict("Δ " + def.Name + " — the DATA won: " + n + " in " + fileName + " redrawn to the decision (" + (styleName ?? "?") + ").");
            // The dress follow-up runs only for symbol and plant-hatch fixes, and only when
            // something was redrawn.
            if (n > 0) { if (kind == "sym" || kind == "ph") DressFollows("fix"); }
            return n;
        }

        // One symbol redrawn to the data: a light's marks when the variant resolves to a light,
        // sized furniture pieces when the variant has a size block, else the decided symbol.
        // Returns -1 when the decided symbol is gone.
        private int RedrawSymbolToData(BlockDef def, string variantKey, string current, ActPulse pulse)
        {
            // The resolution cache is local, so every call resolves the light afresh.
            var resLock = new Dictionary<string, Dictionary<string, string>>();
            string lightId = null;
            // A failed resolution is only noted; lightId stays null and the non-light paths below
            // are used.
            try { lightId = LightIdForKey(def, variantKey, resLock); }
            catch (System.Exception ex) { Fault.Note("SuitePalette.RedrawSymbolToData — the code could not be resolved; the item-wide redraw stands in", ex); }
            // A light's marks are redrawn without consulting the decided symbol, so this path
            // never returns -1 for a missing symbol.
            if (lightId != null) return RedrawLightMarks(def, lightId, pulse);
            var sym = Db.GetCategorySymbol(current);
            if (sym == null) return -1;
            // Sized furniture takes the piece redraw only when a variant key is given and a size
            // block is stored for it.
            if (!string.IsNullOrEmpty(variantKey) && Domain.Of(def, _cats) == "furn" &&
                !string.IsNullOrEmpty(Db.SizeBlockForKey(def.Id, variantKey)))
                return RedrawPiecesHere(AcApp.DocumentManager.MdiActiveDocument, def, variantKey, null, pulse);
            return BlockPlacer.ReplacePlantSymbolHere(def, sym, LayerFor(def), 0, pulse);
        }

        // The one write loop the decision acts share. The drawing must be the one in front; every
        // instance is written under one transaction (one undo). Over more than 200 targets a progress
        // note goes to the command line and Esc is checked. before(tr,ids): optional pass before the
        // writes; act(e,tr)→ok: one target's write; after(tr): optional pass after them. Any refusal
        // discards the whole change and returns −1 with the reason in `refused`.
        private int WriteInstances(Document doc, Problem pr, HashSet<string> wantStyles,
            string verb, Action<Transaction, List<ObjectId>> before,
            Func<Entity, Transaction, bool> act, Action<Transaction> after, out string refused)
        {
            string why = null;
            int done = 0;
            // Instances are gathered before the front-drawing check, so an empty result returns 0
            // with a reason even for a drawing in the back.
            var ids = InstancesOf(doc, pr, wantStyles);
            if (ids.Count == 0) { refused = "nothing of it is here any more"; return 0; }
            // A drawing in the back is refused because the write runs through the active document.
            if (!ReferenceEquals(AcApp.DocumentManager.MdiActiveDocument, doc))
            { refused = "that drawing is not in front"; return -1; }
            if (!CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                // The before pass sees the whole id list ahead of any write, e.g. so layers can be
                // unlocked first.
                if (before != null) before(tr, ids);
                int i = 0;
                foreach (var id in ids)
                {
                    i++;
                    // Over 200 targets a note goes out every 50th instance: 450 targets give notes
                    // at 50, 100, …, 450.
                    if (ids.Count > 200 && i % 50 == 0)
                        try { d.Editor.WriteMessage("\n" + Brand.LinePrefix + " Δ › " + i + " of " + ids.Count + "…"); }
                        catch { }
                    // Esc between instances abandons the whole transaction ("nothing changed") instead
                    // of leaving a split state — checked only over more than 200 changes.
                    if (ids.Count > 200 && HostApplicationServices.Current.UserBreak())
                    { why = "Esc — nothing changed"; throw new System.OperationCanceledException(why); }
                    // Every failure below throws after setting `why`, so the bridge discards the
                    // transaction and no partial write stays.
                    Entity e;
                    try { e = tr.GetObject(id, OpenMode.ForWrite) as Entity; }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    { why = i + " of " + ids.Count + " could not be touched (" + ex.ErrorStatus + ")"; throw new System.InvalidOperationException(why); }
                    if (e == null) { why = i + " of " + ids.Count + " is not an entity any more"; throw new System.InvalidOperationException(why); }
                    if (!act(e, tr)) { why = i + " of " + ids.Count + " refused"; throw new System.InvalidOperationException(why); }
                    done++;
                }
                // The after pass runs only when every instance was written, inside the same
                // transaction.
                if (after != null) after(tr);
            }))
            {
                // The change was discarded; `why` holds the refusal or Esc text when there is one.
                why = "nothing changed — " + (why ?? "AutoCAD refused the act") + ". Read All Drawings Again in Health.";
                // Callers treat -1 as discarded; on success `refused` stays null.
                done = -1;
            }
            refused = why;
            return done;
        }

        // Move: each instance goes onto the decided layer (ensured first). Locked layers the
        // instances sit on are unlocked for the write and relocked afterwards. One undo.
        private int MoveToLayer(Document doc, Problem pr)
        {
            var conf = ConflictsOf(pr);
            if (conf.Count == 0) return -1;
            // The first conflict's current layer is the target; an empty one is refused.
            string want = conf[0].Current ?? "";
            if (want.Length == 0) { Log("Δ › nothing decided to move to."); return -1; }
            var onLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only instances on layers seen in the conflicts are gathered, case-insensitively.
            foreach (var c in conf) if (!string.IsNullOrEmpty(c.Observed)) onLayer.Add(c.Observed);
            var relock = new List<ObjectId>();
            string refused;
            int n = WriteInstances(doc, pr, onLayer, "move",
                delegate(Transaction tr, List<ObjectId> ids)
                {
                    foreach (var id in ids)
                    {
                        Entity e;
                        // Unreadable or non-entity ids are skipped here; the write loop reports
                        // them.
                        try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (e == null) continue;
                        var lt = (LayerTable)tr.GetObject(e.Database.LayerTableId, OpenMode.ForRead);
                        if (lt.Has(e.Layer))
                        {
                            var rid = lt[e.Layer];
                            // Each locked layer is unlocked once and remembered for relocking in
                            // the after pass.
                            if (!relock.Contains(rid))
                            {
                                var r = (LayerTableRecord)tr.GetObject(rid, OpenMode.ForRead);
                                if (r.IsLocked) { r.UpgradeOpen(); r.IsLocked = false; relock.Add(rid); }
                            }
                        }
                    }
                },
                delegate(Entity e, Transaction tr)
                {
                    // The target layer is ensured before each assignment, so a missing layer is
                    // created inside the same undo.
                    LayerState.Ensure(e.Database, tr, want, 0);
                    e.Layer = want;
                    // Reading the layer back turns a silently ignored assignment into a refusal,
                    // discarding the whole move.
                    return string.Equals(e.Layer, want, StringComparison.OrdinalIgnoreCase);
                },
                delegate(Transaction tr)
                {
                    // Relocking happens only on success; when the change is discarded the unlock
                    // is undone with it.
                    foreach (var rid in relock)
                        ((LayerTableRecord)tr.GetObject(rid, OpenMode.ForWrite)).IsLocked = true;
                }, out refused);
            // A non-null `refused` with a count of 0 covers the "nothing here any more" case.
            if (n < 0 || refused != null)
            {
                Log("Δ › " + NameOf(pr) + ": " + (refused ?? "nothing changed") + ".");
                return -1;
            }
            Log("Δ › " + NameOf(pr) + ": " + n + " moved to " + want + " in " +
                System.IO.Path.GetFileName(doc.Name ?? "") + (relock.Count > 0 ? " (a locked layer was unlocked and relocked)" : "") + " — one undo.");
            return n;
        }

        // Becomes ByLayer: the colour, lineweight and linetype overrides are removed on every instance.
        private int ClearOverrides(Document doc, Problem pr)
        {
            string refused;
            int n = WriteInstances(doc, pr, null, "clear", null, delegate(Entity e, Transaction tr)
            {
                // Colour index 256 is the ByLayer colour index.
                e.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
                e.LineWeight = LineWeight.ByLayer;
                e.Linetype = "ByLayer";
                return true;
            }, null, out refused);
            if (n < 0 || refused != null)
            {
                Log("Δ › " + NameOf(pr) + ": " + (refused ?? "nothing changed") + ".");
                return -1;
            }
            Log("Δ › " + NameOf(pr) + ": " + n + " set back to ByLayer in " + System.IO.Path.GetFileName(doc.Name ?? "")
                + " — one undo.");
            return n;
        }

        // Re-lay: each area hatch is laid again; a moved border band is redrawn first. One undo;
        // the lay's own lines go to the log.
        private int ReLayAreas(Document doc, Problem pr)
        {
            // With no observed layers the instance filter is null rather than an empty set, so
            // every instance is taken.
            var onLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ConflictsOf(pr))
                if (!string.IsNullOrEmpty(c.Observed)) onLayer.Add(c.Observed);
            var lines = new List<string>();
            // The band set is shared across all instances so each band is redrawn once per act.
            var bands = new HashSet<string>(StringComparer.Ordinal);
            string refused;
            int n = WriteInstances(doc, pr, onLayer.Count > 0 ? onLayer : null, "re-lay", null,
                delegate(Entity e, Transaction tr)
                {
                    var h = e as Hatch;
                    // A non-hatch target is a refusal and discards the whole re-lay.
                    if (h == null) return false;
                    if ((BorderDraw.StyleValue(h, tr) ?? "").Contains("|moved"))
                    {
                        string retired;
                        if (!BorderDraw.Redraw(tr, e.Database, h, bands, out retired)) return false;
                        if (retired != null) lines.Add(retired);
                        // A border redraw can erase the hatch; it then counts as done without
                        // being laid.
                        if (h.IsErased) return true;
                    }
                    string sub;
                    bool ok = LayPlacer.ReLay(tr, e.Database, h, out sub);
                    if (sub != null) lines.Add(sub);
                    return ok;
                }, null, out refused);
            if (n < 0 || refused != null)
            {
                Log("Δ › " + NameOf(pr) + ": " + (refused ?? "nothing changed") + ".");
                return -1;
            }
            // Collected lines are logged only after success, so a discarded change logs only the
            // refusal.
            foreach (string s in lines) Log("Δ › LSLAY › " + s);
            Log("Δ › " + NameOf(pr) + ": " + n + " re-laid in " + System.IO.Path.GetFileName(doc.Name ?? "") + " — one undo.");
            // The dress follow-up runs only when the fixed drawing is still the one in front.
            if (n > 0 && ReferenceEquals(doc, AcApp.DocumentManager.MdiActiveDocument))
                DressFollows("re-lay");
            return n;
        }

        // Keep-as-edited: each area keeps its drawn state against the variant's tile word; the
        // border keep runs on every instance too. One undo. An unread tile is noted and kept against none.
        private int KeepAsEdited(Document doc, Problem pr)
        {
            var onLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ConflictsOf(pr))
                if (!string.IsNullOrEmpty(c.Observed)) onLayer.Add(c.Observed);
            string want = "";
            try
            {
                var ly = LandscapeSuite.Core.Lay.LaySource.For(pr.ItemId, pr.VariantKey ?? "");
                // A variant that cannot be laid keeps its areas against an empty tile word.
                want = ly.CanLay ? LayHatch.TileWord(ly.Spec) : "";
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.KeepAsEdited — the variant's tile was not read; kept against none", ex); }
            string refused;
            int n = WriteInstances(doc, pr, onLayer.Count > 0 ? onLayer : null, "keep", null,
                delegate(Entity e, Transaction tr)
                {
                    bool kept = LayHatch.KeepAsEdited(tr, e.Database, e as Hatch, want);
                    bool border = BorderDraw.KeepAsEdited(tr, e.Database, e as Hatch);
                    // The non-short-circuit `|` runs both keeps on every instance; the write
                    // counts as done when either kept.
                    return kept | border;
                }, null, out refused);
            if (n < 0 || refused != null)
            {
                Log("Δ › " + NameOf(pr) + ": " + (refused ?? "nothing changed") + ".");
                return -1;
            }
            Log("Δ › " + NameOf(pr) + ": " + n + (n == 1 ? " area kept" : " areas kept")
                + " as you left " + (n == 1 ? "it" : "them") + " in " + System.IO.Path.GetFileName(doc.Name ?? "")
                + " — your own edit; one undo.");
            return n;
        }

        // Re-lay and edit: the instances are handed to the lay editor through the health re-lay door.
        private int ReLayAndEdit(Document doc, Problem pr)
        {
            var onLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ConflictsOf(pr))
                if (!string.IsNullOrEmpty(c.Observed)) onLayer.Add(c.Observed);
            var ids = InstancesOf(doc, pr, onLayer.Count > 0 ? onLayer : null);
            if (ids.Count == 0) { Log("Δ › " + NameOf(pr) + ": nothing of it is here any more."); return -1; }
            LayPlacer.OpenOn(doc.Database, ids, LandscapeSuite.Core.Laying.LayDoor.HealthReLay);
            // The lay editor takes over the change, so 0 is returned with no count and no undo
            // reported here.
            return 0;
        }

        // Redraw in run: the instances are handed to the lay editor through the health border door.
        private int RedrawInRun(Document doc, Problem pr)
        {
            var onLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ConflictsOf(pr))
                if (!string.IsNullOrEmpty(c.Observed)) onLayer.Add(c.Observed);
            var ids = InstancesOf(doc, pr, onLayer.Count > 0 ? onLayer : null);
            if (ids.Count == 0) { Log("Δ › " + NameOf(pr) + ": nothing of it is here any more."); return -1; }
            LayPlacer.OpenOn(doc.Database, ids, LandscapeSuite.Core.Laying.LayDoor.HealthBorder);
            return 0;
        }

        // Border redraw: each hatch's border is redrawn once; the border's own lines go to the log.
        // One undo; the count reported is the number of borders redrawn.
        private int RedrawBorders(Document doc, Problem pr)
        {
            var onLayer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ConflictsOf(pr))
                if (!string.IsNullOrEmpty(c.Observed)) onLayer.Add(c.Observed);
            var lines = new List<string>();
            // The redrawn-borders set spans all instances, so a border shared by several hatches
            // is redrawn once and counted once.
            var done = new HashSet<string>(StringComparer.Ordinal);
            string refused;
            int n = WriteInstances(doc, pr, onLayer.Count > 0 ? onLayer : null, "redraw", null,
                delegate(Entity e, Transaction tr)
                {
                    var h = e as Hatch;
                    if (h == null) return false;
                    string sub;
                    bool ok = BorderDraw.Redraw(tr, e.Database, h, done, out sub);
                    if (sub != null) lines.Add(sub);
                    return ok;
                }, null, out refused);
            if (n < 0 || refused != null)
            {
                Log("Delta > " + NameOf(pr) + ": " + (refused ?? "nothing changed") + ".");
                return -1;
            }
            foreach (string s in lines) Log("Delta > LSBORDER > " + s);
            // The count logged is distinct borders, which can be fewer than the instances
            // returned.
            Log("Delta > " + NameOf(pr) + ": " + done.Count
                + (done.Count == 1 ? " border" : " borders") + " redrawn in "
                + System.IO.Path.GetFileName(doc.Name ?? "") + " — one undo.");
            return n;
        }

        // Reset-scale: each block reference's factors snap to the even scale the audit rule gives,
        // keeping each factor's sign. One undo.
        private int ResetScale(Document doc, Problem pr)
        {
            string refused;
            int n = WriteInstances(doc, pr, null, "reset", null, delegate(Entity e, Transaction tr)
            {
                var br = e as BlockReference;
                if (br == null) return false;
                var sc = br.ScaleFactors;
                double even;
                // When the audit rule gives no even scale the instance is left as drawn but still
                // counts as done.
                if (!AuditRules.ScaleResetTo(sc.X, sc.Y, out even)) return true;     // by design → no-op
                // Each factor keeps its own sign, so a mirrored insert stays mirrored: (-0.98,
                // 1.02, 1) with even 1 becomes (-1, 1, 1).
                double sx = sc.X < 0 ? -even : even, sy = sc.Y < 0 ? -even : even, sz = sc.Z < 0 ? -even : even;
                br.ScaleFactors = new Scale3d(sx, sy, sz);
                return true;
            }, null, out refused);
            if (n < 0 || refused != null)
            {
                Log("Δ › " + NameOf(pr) + ": " + (refused ?? "nothing changed") + ".");
                return -1;
            }
            Log("Δ › " + NameOf(pr) + ": " + n + " reset to an even scale in " + System.IO.Path.GetFileName(doc.Name ?? "")
                + " — one undo.");
            return n;
        }

        // Use This: after a confirmation, the drawn style of one item becomes the project's decision
        // (symbol or hatch only). Returns true when the decision was written.
        private bool DoorUseThis(string key, string style)
        {
            var pr = FindingFor(key);
            if (pr == null) { Flash("that finding is gone — the list was read again."); return false; }
            var def = DefById(pr.ItemId);
            if (def == null) { Flash("the item is not in this project any more."); return false; }
            string kind = pr.Kind ?? "";
            // Only symbol and the two hatch slots can be adopted; other kinds must be fixed in the
            // drawing.
            if (kind != "sym" && kind != "h1" && kind != "h2")
            { Flash("there is nothing to adopt for this one — put the drawing right instead."); return false; }
            StyleConflict chosen = null;
            foreach (var c in ConflictsOf(pr))
                if (string.Equals(c.Observed ?? "", style ?? "", StringComparison.OrdinalIgnoreCase)
                    || ((kind != "sym") && HatchStyleEquals(c.Observed, style)))
                { chosen = c; break; }
            if (chosen == null) { Flash("that style is not drawn any more — the list was read again."); return false; }
            // A symbol must still exist in the library before it can become the decision.
            if (kind == "sym" && Db.GetCategorySymbol(chosen.Observed) == null)
            { Flash("this symbol is not in the library any more — it cannot become the decision."); return false; }
            string noun = kind == "sym" ? (Domain.Of(def, _cats) == "light" ? "mark" : "plan symbol")
                                        : (kind == "h1" ? "Background Hatch" : "Overlay Hatch");
            string target = kind == "sym" ? (Domain.Of(def, _cats) == "soft" ? "plants" : "blocks") : "areas";
            string nowName = kind == "sym" ? Db.GetCategorySymbol(chosen.Observed).Name
                                           : PrettyHatchStyle(chosen.Observed);
            var losers = new List<string>();
            foreach (var c in ConflictsOf(pr))
                if (!ReferenceEquals(c, chosen))
                    losers.Add((kind == "sym" ? SymName(c.Observed) : PrettyHatchStyle(c.Observed)) + " ×" + c.N);
            // Instances that already agree with the decision become the odd ones after adoption,
            // so they are listed as losers too.
            int audited; _deltaAgree.TryGetValue(def.Id + "\n" + pr.VariantKey + "\n" + kind, out audited);
            if (audited > 0 && pr.Decided != null) losers.Add(pr.Decided.Label + " ×" + audited);
            string vw = VariantWords(pr.VariantKey);
            // Anything but Yes leaves the data untouched.
            if (System.Windows.MessageBox.Show(
                    "This changes the project's decision, not the drawing: " + def.Name
                    + (vw.Length > 0 ? " (" + vw + ")" : "") + "'s " + noun + " becomes " + nowName
                    + " on this project only — the library is untouched.\n\nThe " + target + " that become the odd ones: " + (losers.Count > 0 ? string.Join(" · ", losers.ToArray()) : "none") + ".\n\nGo ahead?",
                    Brand.Product, System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return false;
            try
            {
                // UseThis writes data only; the refresh and follow-up run only when it did not
                // throw.
                UseThis(def, chosen);
                Log("Δ › " + def.Name + ": drawn " + nowName + " is now the project's " + noun + " — data only, no drawing changed.");
                NoteConflict("Δ " + def.Name + (vw.Length > 0 ? " (" + vw + ")" : "") + " — " + noun + ": the DRAWING'S style \""
                    + nowName + "\" became the project's decision (" + chosen.N + "× in "
                    + string.Join(", ", new List<string>(chosen.PerFile.Keys).ToArray()) + ").");
                RefreshDeltaCards();
                AfterDeltaDoor(key);
                return true;
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.DoorUseThis", ex); Flash("the decision was not written: " + ex.Message); return false; }
        }

        // Writes the chosen drawn style into the project data: a symbol goes to the light's variant
        // mark when the variant resolves to a light, else to the item; a hatch goes to its slot,
        // keeping the current row's values where the drawn style does not carry them.
        private void UseThis(BlockDef def, StyleConflict c)
        {
            if (c.Kind == "sym")
            {
                var resUT = new Dictionary<string, Dictionary<string, string>>();
                string lightUT = null;
                // A failed light resolution writes the item-wide symbol instead of the variant's
                // mark.
                try { lightUT = LightIdForKey(def, c.VariantKey, resUT); }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("Δ Use This — the code could not be resolved; the item default is written instead", ex); }
                if (lightUT != null) Db.SetVariantMark(lightUT, c.Observed);
                else Db.SetBlockSymbol(def.Id, c.Observed);
            }
            else
            {
                // "h1" is slot 0 (background) and anything else reaching here is slot 1 (overlay).
                int slot = c.Kind == "h1" ? 0 : 1;
                AllocatedHatch cur = null;
                foreach (var a in Db.GetBlockHatches(def.Id, c.VariantKey))
                    if (a.Slot == slot) { cur = a; break; }
                string pat; double? ascale; int? trans;
                SplitHatchStyle(c.Observed, out pat, out ascale, out trans);
                // Values the drawn style lacks come from the current slot row, else defaults of
                // scale 1.0, angle 0, no colour and transparency 0; the angle and colour always
                // come from that row.
                Db.SetBlockHatch(def.Id, c.VariantKey, slot, pat,
                    ascale.HasValue ? ascale.Value : (cur != null ? cur.Scale : 1.0),
                    cur != null ? cur.Angle : 0.0, cur != null ? cur.Color : null,
                    trans.HasValue ? trans.Value : (cur != null ? cur.Transparency : 0));
            }
        }
    }
}
