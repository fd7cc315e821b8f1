/*
 * Erases leftover preview marks and their two layers from each drawing, once per session. Install
 * hooks document activation and also queues the drawing that is active now. Soon records the
 * drawing's name in _checked and defers the work to a single Idle callback, which checks again
 * that AutoCAD is free and the same drawing is still active. Has makes a read-only test for either
 * layer, and only then does EraseNow run as an automatic act, handing Erase to the bridge's
 * transaction. Each deferral that cannot go ahead removes the name again, so a later activation
 * retries.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// A drawing still carrying a layer named L-ANNO-X-PREVIEW or L-ANNO-HTAG-PREVIEW holds
    /// marks from the old dry run's preview. This runs once per drawing at activation, when
    /// AutoCAD is idle, and erases the marks on those layers in every layout, and then the
    /// two layers themselves.
    /// </summary>
    internal static class PreviewLeftovers
    {
        /// <summary>
        /// Keeps Install idempotent; a second call would otherwise subscribe to DocumentActivated
        /// twice.
        /// </summary>
        private static bool _installed;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            try
            {
                // Exceptions are swallowed so that a failure in one drawing does not leave the
                // activation handler.
                Application.DocumentManager.DocumentActivated += (s, e) => { try { Soon(e.Document); } catch { } };
                Soon(Application.DocumentManager.MdiActiveDocument);
            }
            catch (Exception ex)
            { Fault.Note("PreviewLeftovers.Install", ex); }
        }

        private static void Soon(Document doc)
        {
            if (doc == null) return;
            string key;
            // Reading the name can throw, for example for a document being closed; such a document
            // is skipped.
            try { key = doc.Name; } catch { return; }
            // The name is the key, and _checked ignores case, so "A.dwg" and "a.dwg" count as one
            // drawing.
            if (string.IsNullOrEmpty(key) || _checked.Contains(key)) return;
            EventHandler h = null;
            h = (a, b) =>
            {
                // The handler unhooks itself first, so it runs on exactly one Idle event.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= h; } catch { }
                try
                {
                    // Each early return that removes the key defers the drawing to its next
                    // activation instead of marking it done.
                    if (Quiescence.Busy()) { _checked.Remove(key); return; }
                    // This edit may not interleave with an act's transaction.
                    if (RedoGuard.Holds()) { _checked.Remove(key); return; }
                    if (ActCommands.ModalNow) { _checked.Remove(key); return; }
                    Document cur = Application.DocumentManager.MdiActiveDocument;
                    if (cur == null || !ReferenceEquals(cur, doc)) { _checked.Remove(key); return; }
                    _checked.Add(key);
                    // A drawing that may not be written is left alone, and the verdict is taken once.
                    if (!ReadOnlyGate.MayWrite(doc, "the old preview layers erased")) return;
                    // A write lock held here defers like the earlier checks, but a refusal from
                    // ReadOnlyGate keeps the key, so that drawing is not tried again this session.
                    if (DrawingLock.LockedHere()) { _checked.Remove(key); return; }
                    if (Has(doc))
                        using (ActCommands.AutomaticActs())
                            ActCommands.Run("LSPREVIEWTIDY", () => EraseNow(doc, key));
                }
                catch (Exception ex) { Fault.Note("PreviewLeftovers.Soon", ex); }
            };
            // Added before Idle is hooked, so further activations before the callback fires do not
            // queue a second handler.
            _checked.Add(key);
            try { Application.Idle += h; }
            catch (Exception ex)
            {
                // Without a hook nothing will run, so the key is released for the next activation.
                _checked.Remove(key);
                Fault.Note("PreviewLeftovers — Idle not hooked", ex);
            }
        }

        private static void EraseNow(Document doc, string key)
        {
            // The drawing may no longer be the active one when the act runs: forget it,
            // and let its next activation try again.
            Document cur = Application.DocumentManager.MdiActiveDocument;
            if (cur == null || !ReferenceEquals(cur, doc)) { _checked.Remove(key); return; }
            CommandBridge.RunInDocument(Erase);
        }

        private static readonly string[] Layers =
            { "L-ANNO-X-PREVIEW", "L-ANNO-HTAG-PREVIEW" };

        private static bool Has(Document doc)
        {
            try
            {
                // Reads under UndoGroup.ReadLock and commits only to end the transaction; any
                // failure counts as no layers, so nothing is erased.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    bool any = false;
                    foreach (string l in Layers) if (lt.Has(l)) any = true;
                    tr.Commit();
                    return any;
                }
            }
            catch { return false; }
        }

        private static void Erase(Document doc, Transaction tr)
        {
            Database db = doc.Database;
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            int erased = 0;
            foreach (ObjectId id in bt)
            {
                BlockTableRecord rec;
                try { rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); }
                catch { continue; }
                // Only layout records are scanned (model space and paper spaces); marks inside
                // block definitions are left alone.
                if (!rec.IsLayout) continue;
                // Ids are gathered during the scan and erased only after it ends, so the record is
                // not edited while it is being enumerated.
                List<ObjectId> gone = new List<ObjectId>();
                foreach (ObjectId cid in rec)
                {
                    try
                    {
                        // Non-entities are skipped, and layer names are compared ignoring case.
                        Entity e = tr.GetObject(cid, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        foreach (string l in Layers)
                            if (string.Equals(e.Layer, l, StringComparison.OrdinalIgnoreCase))
                            { gone.Add(cid); break; }
                    }
                    catch { }
                }
                foreach (ObjectId cid in gone)
                {
                    // Each erase is caught on its own, so one failure does not stop the rest, and
                    // only successes are counted.
                    try { ((Entity)tr.GetObject(cid, OpenMode.ForWrite)).Erase(); erased++; }
                    catch { }
                }
            }
            // The layers go after their marks; one that will not go is left as it is.
            int layers = 0;
            foreach (string l in Layers)
                if (lt.Has(l))
                    try
                    {
                        ObjectIdCollection ids = new ObjectIdCollection(new ObjectId[] { lt[l] });
                        // Purge removes from ids anything still referenced; if the collection
                        // comes back empty, the layer is in use (for example by a mark inside a
                        // block definition) and is kept.
                        db.Purge(ids);
                        if (ids.Count == 0) continue;
                        ((LayerTableRecord)tr.GetObject(lt[l], OpenMode.ForWrite)).Erase(); layers++;
                    }
                    catch { }
            // The line is written even when both counts are zero.
            AnnoLog.Line("tags › the old dry run's leftovers: " + erased.ToString()
                + " mark(s) and " + layers.ToString() + " layer(s) erased.");
        }

        private static readonly System.Collections.Generic.HashSet<string> _checked
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
