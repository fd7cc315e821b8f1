using System.Collections.Generic;
using System.Data;
using System.Linq;
using System;
using System.IO;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing
{

    /// <summary>
    /// What a drawing's layers should BE, and the one job that brings it there.
    /// The reason the office needs one layer set is so a hatch drawn by one person
    /// is a hatch on everyone else's screen, lined and weighted as the Office's
    /// standard has it.
    /// 
    /// Where a layer exists and the standard asks for something else, the colour,
    /// the weight, the linetype, the plot and the description get BROUGHT in line —
    /// reported, one undo. Bringing them is the point of a standard.
    /// </summary>
    public static class LayerActs
    {
        public const string BringAct = "Bringing the Layers to the Office Standard";

        private static void Say(string s)
        {
            try
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                // Messages go to the command line only when a drawing is active. Any failure here
                // is swallowed, so reporting can never cancel an act that has finished.
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n");
            }
            catch { }
        }

        /// <summary>The active drawing read, for the Standard tab.</summary>
        public static DrawingLayers ReadActive()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            DrawingLayers d = null;
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The census is keyed by the saved path where one exists, and falls back to the
                // document's name for a drawing that has never been saved.
                d = LayerCensus.Read(doc.Database, tr, DrawingPath.Saved(doc.Name) ?? doc.Name);
                tr.Commit();
            }
            return d;
        }

        /// <summary>Bring the active drawing's layers to the standard.</summary>
        public static int BringToStandard()
        {
            string named;
            return BringToStandard(out named);
        }

        /// <summary>
        /// Bring the active drawing's layers to the standard, saying — afterwards —
        /// exactly what was done: how many layers had their properties brought in
        /// line, and which were removed because nothing ever drew on them. Returns
        /// the number of layers touched (brought into line or removed); the tally
        /// travels by the out parameter. The snapshot round: the drawing is saved
        /// and copied to the snapshot store before anything here writes, so an act
        /// nobody can undo is still one anybody can reach back past.
        /// </summary>
        public static int BringToStandard(out string done)
        {
            done = "";
            int changed = 0;
            List<LayerDiff> putBack = new List<LayerDiff>();
            List<string> gone = new List<string>();
            var standard = StandardBook.JudgedStandard();
            if (standard.Count == 0)
            {
                Say("LSLAYERFIX: no office standard yet — nothing changed. The Standard ▸ Import From the Office .dwt… brings one in.");
                return 0;
            }
            HashSet<string> named = LayerState.MapNames();
            string said;
            // The snapshot is taken before RunInDocument opens its transaction. If it fails, the
            // drawing is left untouched and the return is 0.
            if (!SnapshotFirst(standard, named, out said)) return 0;
            bool ok = CommandBridge.RunInDocument((doc, tr) =>
            {
                Database db = doc.Database;
                LayerDrift.Plan plan = LayerDrift.PlanFor(
                    LayerCensus.Read(db, tr, DrawingPath.Saved(doc.Name) ?? doc.Name),
                    standard, named);

                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                Dictionary<string, StandardLayer> want = standard.ToDictionary(
                    s => s.Name, s => s, StringComparer.OrdinalIgnoreCase);
                foreach (var group in plan.Changes.GroupBy(c => c.Layer, StringComparer.OrdinalIgnoreCase))
                {
                    // A layer the plan names but that is gone from the table by now is skipped.
                    // The indexer on the next line would throw for a missing name.
                    if (!lt.Has(group.Key)) continue;
                    LayerTableRecord rec = (LayerTableRecord)tr.GetObject(lt[group.Key], OpenMode.ForWrite);
                    // This assumes every layer in the plan's changes is in the standard. A name
                    // the dictionary lacks throws outside the per-property try, and that ends the
                    // whole act.
                    StandardLayer s = want[group.Key];
                    bool didIt = false;
                    foreach (LayerDiff c in group)
                    {
                        try
                        {
                            // Only a property that was actually written goes into putBack, so the
                            // report afterwards lists exactly what changed. A colour or linetype
                            // that cannot be resolved drops out silently.
                            bool didThis = true;           // the property changed below — shown afterwards
                            switch (c.What)
                            {
                                case "colour":
                                    Color col = HatchImporter.SpecToColor(s.Color);
                                    if (col != null) rec.Color = col; else didThis = false;
                                    break;
                                case "weight":
                                    rec.LineWeight = LayerState.WeightOf(s.Lineweight); break;
                                case "linetype":
                                    ObjectId lt2 = LayerState.EnsureLinetype(db, tr, s.Linetype);
                                    if (lt2.IsNull) { didThis = false; break; }   // linetype missing — say nothing, change nothing
                                    rec.LinetypeObjectId = lt2;
                                    break;
                                case "plot":
                                    rec.IsPlottable = s.Plot; break;
                                case "description":
                                    rec.Description = s.Description; break;
                                default:
                                    didThis = false; break;
                            }
                            if (didThis) { putBack.Add(c); didIt = true; }
                        }
                        catch (Exception ex) { Fault.Note("LayerActs.BringToStandard — " + group.Key + " " + c.What + " kept as it was", ex); }
                    }
                    // The count is per layer, not per property. A layer that had its colour and
                    // its weight changed adds 1.
                    if (didIt) changed++;
                }

                gone = Purge(db, tr, plan.Remove);
            });
            if (ok)
            {
                done = LayerDrift.Done(putBack, gone);
                Say("LSLAYERFIX: " + (done.Length == 0 ? "nothing changed" : done)
                    + " — " + StandardBook.StandardName() + ", one undo"
                    + (said != null ? " · " + said : "") + ".");
            }
            // The result adds layers brought in line to layers removed. For example, 3 changed and
            // 2 purged gives 5. A failed transaction gives 0 even if some work ran.
            return ok ? changed + gone.Count : 0;
        }

        /// <summary>
        /// The snapshot round before an act that writes: the drawing saved and copied
        /// to the snapshot store, named for itself. False when nothing was written —
        /// the saving failed or the save was cancelled, and the person saw why.
        /// An act on a drawing with no path (a new, never-saved drawing) goes ahead:
        /// there is no real file to keep a copy of.
        /// </summary>
        private static bool SnapshotFirst(System.Collections.Generic.List<StandardLayer> standard,
                                          HashSet<string> named, out string said)
        {
            said = null;
            try
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                string saved = doc == null ? null : DrawingPath.Saved(doc.Name);
                // A drawing that has never been saved, or whose saved file no longer exists on
                // disk, goes ahead with no copy taken.
                if (string.IsNullOrEmpty(saved) || !File.Exists(saved)) return true;
                DrawingLayers d = ReadActive();
                // The plan is worked out here on a read-only census, and again inside the write
                // transaction. A snapshot is only taken when that first plan finds something to
                // change.
                if (d == null || LayerDrift.PlanFor(d, standard, named).Nothing) return true;   // nothing to write, nothing to keep
                string why;
                Snapshots.Snap snap = SnapshotTake.Automatic(new[] { saved }, BringAct, out why);
                // When the snapshot is null and there is no reason, the act goes ahead without
                // one, with no message. Only a reported reason stops it.
                if (snap == null && why != null)
                {
                    Say("LSLAYERFIX: nothing changed — the snapshot before it could not be taken (" + why + ").");
                    return false;
                }
                if (snap != null) said = "a snapshot first: " + snap.Shown;
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("LayerActs.SnapshotFirst — the snapshot before Bring to Standard", ex);
                Say("LSLAYERFIX: nothing changed — the snapshot before it could not be taken (" + ex.Message + ").");
                return false;
            }
        }

        /// <summary>Remove the named layers that nothing xrefs and nothing depends on.</summary>
        private static List<string> Purge(Database db, Transaction tr, System.Collections.Generic.IEnumerable<string> names)
        {
            List<string> gone = new List<string>();
            if (names == null) return gone;
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name) || name == "0" || name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)) continue;
                if (!lt.Has(name)) continue;
                ObjectId id = lt[name];
                // A database cannot lose its current layer; it is skipped here even when the plan
                // lists it, so the purge never tries to erase it.
                if (id == db.Clayer) continue;                  // the current layer stays
                LayerTableRecord l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (l.IsDependent) continue;                    // an external reference's layer
                ids.Add(id);
            }
            if (ids.Count == 0) return gone;
            // Database.Purge narrows ids in place to the records nothing references, so any id
            // still in the collection after this call can be erased without leaving a dangling
            // reference.
            db.Purge(ids);                                      // keeps only the layers nothing uses...
            foreach (ObjectId id in ids)                        // ...and those are erased
            {
                try
                {
                    LayerTableRecord l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                    string n = l.Name;
                    // Erase happens inside the transaction, so a layer removed here comes back
                    // with the same single undo as everything else the act did.
                    l.Erase(true);
                    gone.Add(n);
                }
                catch (Exception ex) { Fault.Note("LayerActs.Purge — a layer stays", ex); }
            }
            return gone;
        }

        /// <summary>
        /// Put every classified thing that sits on layer 0 on the layer it is sorted
        /// to (what, in which drawing type). Everything else stays where it is.
        /// Returns the number moved; says what was done and what was let be, once.
        /// </summary>
        public static int PutOnTheirLayer()
        {
            System.Collections.Generic.List<Category> cats;
            int moved = 0, stayed = 0;
            try { cats = Db.GetCategoriesFlat(); } catch { cats = new System.Collections.Generic.List<Category>(); }
            bool detail = DrawingKind.ActiveIsDetail();
            // A locked layer is unlocked for the move and locked again afterwards.
            bool ok = CommandBridge.RunInDocument((doc, tr) =>
            {
                Database db = doc.Database;
                ObjectId zero = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))["0"];
                var relock = new System.Collections.Generic.List<LayerTableRecord>();
                Action<ObjectId> unlock = lid =>
                {
                    LayerTableRecord lr = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                    // Each layer joins the relock list once, because only a layer that is still
                    // locked is added. Later moves onto a layer this loop already unlocked skip
                    // it.
                    if (lr.IsLocked) { lr.UpgradeOpen(); lr.IsLocked = false; relock.Add(lr); }
                };
                unlock(zero);
                var blocks = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                foreach (ObjectId bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                    if (!btr.IsLayout) continue;
                    foreach (ObjectId eid in btr)
                    {
                        Entity e; 
                        try { e = tr.GetObject(eid, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (e == null || e.LayerId != zero) continue;     // not on layer 0
                        string key; try { key = CountEngine.ItemKeyFromXData(e); } catch { key = null; }
                        if (string.IsNullOrEmpty(key)) continue;           // unclassified: leave it
                        BlockDef b;
                        // The lookup result is cached by item key, a null included, so each key
                        // reaches the database once, however many entities share it.
                        if (!blocks.TryGetValue(key, out b))
                        {
                            try { b = Db.BlockJobFirst(key); }
                            catch { b = null; }
                            blocks[key] = b;
                        }
                        if (b == null) { stayed++; continue; }             // named but the Office does not know it
                        // The entity's kind picks the mapping group. A hatch counts as an area, a
                        // block reference as a symbol, and anything else, lines and polylines
                        // included, as a run.
                        string group = e is Hatch ? "Areas" : e is BlockReference ? "Symbols" : "Runs";
                        string wanted = LayerState.MappedLayer(b, cats, group, detail);
                        // A category that maps back to "0" counts as undecided and is tallied with
                        // the unknown items, so the message reports both together.
                        if (wanted == "0") { stayed++; continue; }
                        ObjectId id = LayerState.Ensure(db, tr, wanted, 0);
                        unlock(id);
                        e.UpgradeOpen();
                        e.LayerId = id;
                        moved++;
                    }
                }
                // Relocking waits until every entity has moved. Locking each layer straight after
                // its first move would stop later entities on layer 0 from being rewritten.
                foreach (LayerTableRecord lr in relock) lr.IsLocked = true;
            });
            if (ok)
                Say("LSLAYERPUT: " + moved + (moved == 1 ? " thing" : " things") + " put on their layer"
                    + (stayed > 0 ? "; " + stayed + " stay on 0 (nothing decides their layer yet: "
                        + "their category and the kind table say none)" : "")
                    + " — one undo.");
            return ok ? moved : 0;
        }

        /// <summary>
        /// Merge one layer into another: every thing that drew on <paramref name="from"/>
        /// is drawn on <paramref name="into"/> instead, and the old layer leaves when
        /// nothing names it any more. An xref's layer is refused up front, because
        /// there is no honest place to move their things and the drawing is theirs.
        /// Returns the number moved; -1 is a refusal the dialogue turns into a sentence.
        /// </summary>
        public static int MergeInto(string from, string into)
        {
            string why = MergeRefusal(from, into);
            if (why != null)
            {
                Say("LSLAYERMERGE: " + why);
                return -1;
            }
            int moved = 0; bool gone = false;
            bool ok = CommandBridge.RunInDocument((doc, tr) =>
            {
                Database db = doc.Database;
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Throwing here rolls the transaction back. The false that RunInDocument returns
                // then becomes the -1 result.
                if (!lt.Has(from)) throw new InvalidOperationException(from + " is not in this drawing");
                ObjectId fromId = lt[from];
                ObjectId intoId = LayerState.Ensure(db, tr, into, 0);
                // locked layers are unlocked for the merge and locked again afterwards,
                // so the merge of locked scaffolding works
                var relock = new List<LayerTableRecord>();
                foreach (ObjectId lid in new ObjectId[] { fromId, intoId })
                {
                    LayerTableRecord lr = (LayerTableRecord)tr.GetObject(lid, OpenMode.ForRead);
                    if (!lr.IsLocked) continue;
                    lr.UpgradeOpen(); lr.IsLocked = false;
                    relock.Add(lr);
                }
                foreach (ObjectId bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                    // Only this drawing's own things: a block from an xref is that
                    // drawing's.
                    if (btr.IsFromExternalReference || btr.IsDependent) continue;
                    foreach (ObjectId eid in btr)
                    {
                        Entity e;
                        try { e = tr.GetObject(eid, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (e == null || e.LayerId != fromId) continue;
                        e.UpgradeOpen();
                        e.LayerId = intoId;
                        moved++;
                    }
                }
                // This has to run before the purge below: while the source layer is still current,
                // Purge treats it as in use and the layer would be kept.
                if (db.Clayer == fromId) db.Clayer = intoId;   // the current layer never dangles
                foreach (LayerTableRecord lr in relock)
                    if (lr.ObjectId != fromId) lr.IsLocked = true;
                // Purge checks the name against the layer table again and skips "0", Defpoints,
                // the current layer and dependent layers, so this count is 0 or 1.
                gone = Purge(db, tr, new[] { from }).Count > 0; // erased if truly free, kept if something still names it
            });
            if (ok)
                Say("LSLAYERMERGE: " + moved + (moved == 1 ? " thing" : " things") + " moved from " + from
                    + " into " + into + (gone ? ", " + from + " removed" : ", " + from
                        + " kept (something still names it)") + " — one undo.");
            // -1 covers both a refusal up front and a failed transaction. A merge that succeeds
            // but moves nothing returns 0.
            return ok ? moved : -1;
        }

        /// <summary>
        /// Why a merge is refused, or null when it may go ahead. "0" and "Defpoints"
        /// are AutoCAD's own and stay; an "xref|layer" is the consultant's — its
        /// things cannot be moved, you merge them in their own file; an AutoCAD-
        /// impossible name is refused here rather than inside LayerState.Ensure.
        /// </summary>
        public static string MergeRefusal(string from, string into)
        {
            string f = (from ?? "").Trim(), t = (into ?? "").Trim();
            if (f.Length == 0 || t.Length == 0) return "pick the layer to merge into.";
            if (string.Equals(f, t, StringComparison.OrdinalIgnoreCase))
                return "a layer cannot merge into itself.";
            if (f == "0" || f.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
                return f + " is AutoCAD's own and stays.";
            if (f.IndexOf('|') >= 0 || t.IndexOf('|') >= 0)
                return "an xref's layers are the consultant's: merge them in their own file.";
            // Only the target name is checked for characters AutoCAD refuses. The source name has
            // to exist already, and a missing one is caught inside the transaction.
            if ("<>/\\\":;?*|,=`".Any(ch => t.IndexOf(ch) >= 0))
                return "AutoCAD will not accept that name.";
            return null;
        }

        /// <summary>
        /// Empty AND not an xref's AND not the standard's AND the Office's: the only
        /// layers the sweep offers to remove. A layer the standard wants is not
        /// offered, ever; and a layer that is not ours is never offered, even empty,
        /// because a file can never say who it belongs to.
        /// </summary>
        public static List<string> EmptyCandidates(DrawingLayers d,
                                                   System.Collections.Generic.ICollection<string> standardNames,
                                                   OurLayers ours)
        {
            List<string> names = new List<string>();
            if (d == null) return names;
            // The comparison ignores case, because AutoCAD layer names are case-insensitive.
            // "TREES" and "Trees" are treated as the same layer.
            HashSet<string> want = new HashSet<string>(standardNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (LayerFact l in d.Layers)
            {
                if (l == null || !l.Empty || l.Xref) continue;
                if (l.Name == "0" || l.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(l.Name, d.Current, StringComparison.OrdinalIgnoreCase)) continue; // the current layer stays
                if (want.Contains(l.Name)) continue;
                // A null ours turns the ownership check off, so with no ownership list any empty
                // layer not excluded above is offered.
                if (ours != null && !ours.Has(l.Name)) continue;   // someone else's layer: never offered
                names.Add(l.Name);
            }
            return names;                                         // the layer table's own order
        }

        /// <summary>Remove the named layers where nothing uses them.</summary>
        public static int RemoveEmpty(IList<string> names)
        {
            int n = 0;
            bool ok = CommandBridge.RunInDocument((doc, tr) => { n = Purge(doc.Database, tr, names).Count; });
            if (ok)
                Say("LSLAYERPURGE: " + n + " empty " + (n == 1 ? "layer" : "layers") + " removed"
                    + (names != null && n < names.Count ? "; " + (names.Count - n) + " kept (something still names them: a block, a layer state, a viewport)" : "") + " — one undo.");
            return ok ? n : 0;
        }

        /// <summary>
        /// Thaw and turn on the named layers: the active drawing's hidden, populated
        /// layers when none are named. Returns how many were handled.
        /// </summary>
        public static int ShowHidden(IList<string> names)
        {
            int n = 0;
            bool ok = CommandBridge.RunInDocument((doc, tr) =>
            {
                Database db = doc.Database;
                if (names == null || names.Count == 0)
                {
                    DrawingLayers d = LayerCensus.Read(db, tr, doc.Name);
                    // With no names given, only hidden layers with at least one item drawn on them
                    // are shown. Empty hidden layers stay hidden.
                    names = d.Layers.Where(l => l.Hidden && l.Billed > 0).Select(l => l.Name).ToList();
                }
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (string name in names)
                {
                    if (!lt.Has(name)) continue;
                    LayerTableRecord l = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForWrite);
                    // AutoCAD will not set the freeze state of the current layer, so that layer is
                    // only turned on.
                    if (l.IsFrozen && l.ObjectId != db.Clayer) l.IsFrozen = false;   // the current layer is left as it is
                    if (l.IsOff) l.IsOff = false;
                    // Every layer found is counted, including ones already thawed and on, so n is
                    // the number handled, not the number changed.
                    n++;
                }
            });
            if (ok) Say("LSLAYERSHOW: " + n + (n == 1 ? " layer" : " layers") + " thawed and turned on — one undo.");
            return ok ? n : 0;
        }
    }
}
