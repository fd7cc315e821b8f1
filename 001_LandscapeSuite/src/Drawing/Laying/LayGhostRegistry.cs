using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// The floor under the laying drawings' ghosts. Every drawable a laying run hands to the
    /// transient manager is listed here with the document that was in front when it came, and
    /// so is every overrule a run registers, so that all of it can be taken off again: when a
    /// new run starts, when a drawing comes to the front or is destroyed, or through
    /// LSGHOSTCLEAR, which works without a laying run open.
    /// </summary>
    internal static class LayGhostRegistry
    {
        /// <summary>
        /// One lock guards the ghost list, the overrule list and the canvas list; document calls,
        /// canvas kills and erases are all made outside it.
        /// </summary>
        private static readonly object Gate = new object();
        private sealed class Entry { public DBObject D; public IntegerCollection Ints; public Document Doc; }
        private static readonly List<Entry> _live = new List<Entry>();
        private static readonly List<KeyValuePair<RXClass, Overrule>> _rules = new List<KeyValuePair<RXClass, Overrule>>();
        private static readonly List<WeakReference> _canvases = new List<WeakReference>();
        private static bool _hooked;
        /// <summary>
        /// Null when the document manager cannot be reached, so callers treat "no drawing in front"
        /// and "no manager" alike.
        /// </summary>
        private static Document Active { get { try { return Application.DocumentManager.MdiActiveDocument; } catch { return null; } } }

        public static int Live { get { lock (Gate) return _live.Count; } }

        // The overrules registered by laying runs.
        public static int Rules { get { lock (Gate) return _rules.Count; } }

        /// <summary>A drawable that came onto the transient manager: it is a ghost, and the
        /// registry owns putting it back off.</summary>
        public static void Added(DBObject d, IntegerCollection ints)
        {
            if (d == null) return;
            Hook();
            // The owning drawing is whichever one is in front at the moment of the add, and it may
            // be null; a null owner counts as every drawing's.
            lock (Gate) _live.Add(new Entry { D = d, Ints = ints, Doc = Active });
        }

        /// <summary>Off the screen and out of the registry. The erase is only made while the
        /// drawing it was drawn on is the one in front; otherwise it stays listed until that
        /// drawing comes to the front or goes.</summary>
        public static void Erase(DBObject d, IntegerCollection ints)
        {
            if (d == null) return;
            Entry e;
            // Only the first entry that holds this very object is taken, so a drawable that was
            // added twice keeps one entry after one erase.
            lock (Gate) e = _live.FirstOrDefault(x => ReferenceEquals(x.D, d));
            Document doc = e != null ? e.Doc : Active;
            // A ghost that belongs to another drawing is left both listed and on the screen, to be
            // cleared by Retry or Dropped. An unlisted drawable with no drawing in front still
            // goes on to be erased.
            if (doc != null && !ReferenceEquals(doc, Active)) return;
            lock (Gate) { if (e != null) _live.Remove(e); }
            TransientManager tm = null;
            try { tm = TransientManager.CurrentTransientManager; } catch { }
            // The registry's own integer collection takes precedence over the caller's, because
            // the erase has to use the same collection the add used.
            TransientGraveyard.EraseAndBury(tm, d, e != null ? e.Ints : ints);
        }

        public static void RuleAdded(RXClass cls, Overrule r)
        {
            if (r == null) return;
            lock (Gate) _rules.Add(new KeyValuePair<RXClass, Overrule>(cls, r));
        }

        public static void RuleRemoved(Overrule r)
        {
            lock (Gate) _rules.RemoveAll(x => ReferenceEquals(x.Value, r));
        }

        /// <summary>
        /// A laying run that is starting takes the ground of any run before it off the screen,
        /// and is then listed itself.
        /// </summary>
        public static void NewCanvas(LayCanvas c)
        {
            // The earlier ghosts are cleared before the new canvas is listed, so ClearAll with a
            // null keep cannot kill the canvas that is just starting.
            int n = ClearAll(null);
            if (n > 0) Fault.Act("LayGhostRegistry: a new laying run took " + n + " ghost drawable(s) of an earlier run off the screen");
            lock (Gate)
            {
                // Canvases that have been collected are pruned here and nowhere else.
                _canvases.RemoveAll(w => !w.IsAlive);
                _canvases.Add(new WeakReference(c));
            }
        }

        /// <summary>Every canvas but the one to keep is killed, and every ghost of the drawing in
        /// front (or of no drawing) comes off the screen. With no canvas to keep, the registered
        /// overrules are removed too. Returns how many ghosts were taken off.</summary>
        public static int ClearAll(LayCanvas keep)
        {
            List<LayCanvas> cs;
            // The canvas list is copied under the lock and the canvases are killed outside it,
            // since Kill may come back into the registry.
            lock (Gate) cs = _canvases.Select(w => w.Target as LayCanvas).Where(c => c != null && !ReferenceEquals(c, keep)).ToList();
            foreach (LayCanvas c in cs) { try { c.Kill(); } catch (Exception ex) { Fault.Note("LayGhostRegistry — a canvas did not clear", ex); } }

            int n = 0;
            Document doc = Active;
            List<Entry> snap;
            // The list is copied first because Erase takes the lock again and removes entries
            // while the loop runs.
            lock (Gate) snap = _live.Where(e => e.Doc == null || ReferenceEquals(e.Doc, doc)).ToList();
            // Each ghost is counted even when Erase passes over it, so the count means "tried",
            // not "proved gone".
            foreach (Entry e in snap) { Erase(e.D, e.Ints); n++; }

            List<KeyValuePair<RXClass, Overrule>> rs;
            // The rules are copied and cleared under the lock, and RemoveOverrule is called
            // outside it.
            lock (Gate) { rs = _rules.ToList(); if (keep == null) _rules.Clear(); }
            if (keep == null)
            {
                foreach (KeyValuePair<RXClass, Overrule> r in rs)
                    { try { Overrule.RemoveOverrule(r.Key, r.Value); } catch { } }
            }
            try { Application.UpdateScreen(); } catch { }
            return n;
        }

        private static void Hook()
        {
            // This check is not made under the lock, so two first adds that run together could
            // hook the events twice.
            if (_hooked) return;
            try
            {
                var dm = Application.DocumentManager;
                dm.DocumentActivated += (s, e) => { try { Retry(e.Document); } catch { } };
                dm.DocumentToBeDestroyed += (s, e) => { try { Dropped(e.Document); } catch { } };
                // Set only after both handlers are attached; if the attach throws, the next Added
                // tries again.
                _hooked = true;
            }
            catch (Exception ex) { Fault.Note("LayGhostRegistry — the document events", ex); }
        }

        /// <summary>
        /// A drawing that comes back to the front with no canvas of ours drawing on it has the
        /// ghosts it still owns taken off the screen.
        /// </summary>
        private static void Retry(Document doc)
        {
            if (doc == null) return;
            bool own;
            // A drawing that one of our live canvases still draws on is left to that canvas.
            lock (Gate) own = _canvases.Select(w => w.Target as LayCanvas).Any(c => c != null && c.DrawsOn(doc));
            if (own) return; // its own canvas looks after it
            List<Entry> lost;
            lock (Gate) lost = _live.Where(e => ReferenceEquals(e.Doc, doc)).ToList();
            foreach (Entry e in lost) Erase(e.D, e.Ints);
            // The screen is refreshed only when something was erased, so switching between
            // drawings that hold no ghosts costs no redraw.
            if (lost.Count > 0) { try { Application.UpdateScreen(); } catch { } }
        }

        /// <summary>The drawing is about to be destroyed: the canvases drawing on it are killed,
        /// and every ghost it owned leaves the registry and is buried with it.</summary>
        private static void Dropped(Document doc)
        {
            if (doc == null) return;
            List<LayCanvas> cs;
            lock (Gate) cs = _canvases.Select(w => w.Target as LayCanvas).Where(c => c != null && c.DrawsOn(doc)).ToList();
            foreach (LayCanvas c in cs) { try { c.Kill(); } catch { } }

            List<Entry> lost;
            lock (Gate)
            {
                lost = _live.Where(e => ReferenceEquals(e.Doc, doc)).ToList();
                // The entries leave the registry before the burial, so no later Retry or ClearAll
                // can reach a drawable of the drawing that is going.
                foreach (Entry e in lost) _live.Remove(e);
            }
            foreach (Entry e in lost)
                { try { TransientGraveyard.Bury(e.D, true, doc); } catch { } }
        }
    }

    /// <summary>
    /// The switch that puts every ghost off the screen, whatever mode ran last and wherever the
    /// drawing has got to.
    /// </summary>
    public sealed class LayGhostCommands
    {
        /// <summary>
        /// The Session flag lets the command run from any drawing and while no laying run is open.
        /// </summary>
        [CommandMethod("LSGHOSTCLEAR", CommandFlags.Session)]
        public void GhostClear()
        {
            int gone = 0;
            try { gone = LayGhostRegistry.ClearAll(null); }
            catch (Exception ex) { Fault.Note("LSGHOSTCLEAR", ex); }
            // Live is read after the clear, so the count left over is the ghosts held back for
            // drawings that are not in front.
            int keep = LayGhostRegistry.Live;
            try
            {
                Autodesk.AutoCAD.EditorInput.Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null)
                    ed.WriteMessage("\n" + Brand.LinePrefix + " LSGHOSTCLEAR › " +
                        (gone > 0
                            ? "the laying ghost is off the screen (" + gone + (gone == 1 ? " drawing" : " drawings") + " taken off)"
                            : "no laying ghost of ours was on this drawing") +
                        (keep > 0 ? "; " + keep + " more wait for their own drawing and come off when it is in front" : "") +
                        ". Nothing in the drawing was changed. If something still shows, type REGEN.\n");
            }
            catch { }
        }
    }
}
