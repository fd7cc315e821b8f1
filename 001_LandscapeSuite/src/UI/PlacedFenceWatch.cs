/*
 * Watches the pick-first selection in every open document and shows a ribbon tab while that
 * selection holds placed fences. Install hooks document events once. Selection changes and command
 * ends schedule a single Check on the next Idle. Check vets the active document, the project and
 * the selection, then asks FenceEdit.ReadPick for the fences and calls either Show or Hide. Show
 * keeps the document, pick and face ids in static fields, which Press snapshots before hiding the
 * tab and running the chosen edit through ActCommands. Hide clears that state, including the
 * signature, so the next Show redisplays the tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Kerbs;
using LandscapeSuite.Drawing.Laying;

namespace LandscapeSuite.UI
{
    /// <summary>Follows the pick and, while placed fences are picked, shows
    /// their ribbon tab. Its presses edit the picked runs or open their data
    /// sheet. See <see cref="PlacedFencePick"/> for what is read from the
    /// pick.</summary>
    static class PlacedFenceWatch
    {
        /// <summary>
        /// Selections with more objects than this hide the tab instead of being read.
        /// </summary>
        internal const int MaxPicked = 60;

        /// <summary>
        /// Holds the documents already hooked, so their events are subscribed once; a document
        /// leaves the set when it is destroyed.
        /// </summary>
        static readonly HashSet<Document> _hooked = new HashSet<Document>();
        static List<ObjectId> _ids = new List<ObjectId>();

        /// <summary>
        /// True while an Idle handler is pending, so a burst of events queues only one Check.
        /// </summary>
        static bool _owed;
        static bool _installed;
        /// <summary>
        /// Retry count passed to PickFirst.Again while the selection read answers Wait. It is reset
        /// by new selection or command events and after any read that is not Wait.
        /// </summary>
        static int _again;
        static Document _doc;
        static PlacedFencePick _pick;
        /// <summary>
        /// Signature of the pick last shown; Show compares it to avoid redisplaying the same tab.
        /// </summary>
        static string _sig;
        static LayingTabHost _host;

        internal static void Install()
        {
            // Makes repeated Install calls harmless, so handlers are never added twice.
            if (_installed) return;
            _installed = true;
            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                dm.DocumentActivated += (s, e) => { Hook(e.Document); Hide(); };
                dm.DocumentToBeDestroyed += (s, e) =>
                {
                    // Hides the tab only when the closing document is the one it was shown for.
                    if (ReferenceEquals(e.Document, _doc)) Hide();
                    _hooked.Remove(e.Document);
                };
                // Documents open before Install get hooked here; later ones are hooked when
                // activated.
                foreach (Document d in dm) Hook(d);
                PickFirst.Install();
            }
            catch (Exception ex) { Fault.Note("PlacedFenceWatch.Install — a placed fence's tab does not follow picks", ex); }
        }

        static void Hook(Document d)
        {
            if (d == null || !_hooked.Add(d)) return;
            try
            {
                d.ImpliedSelectionChanged += (s, e) => { _again = 0; CheckOnIdle(); };
                // Any command starting in the tab's own document takes the tab down.
                d.CommandWillStart += (s, e) => { if (ReferenceEquals(d, _doc)) Hide(); };
                d.CommandEnded += (s, e) => { _again = 0; CheckOnIdle(); };
            }
            catch (Exception ex) { Fault.Note("PlacedFenceWatch.Hook", ex); }
        }

        static void CheckOnIdle()
        {
            if (_owed) return;
            _owed = true;
            EventHandler h = null;
            // The handler unsubscribes itself so it runs once. _owed is cleared before Check, so a
            // retry from Check can queue a fresh handler.
            h = (a, b) =>
            {
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= h; } catch { }
                _owed = false;
                try { Check(); } catch (Exception e) { Fault.Note("PlacedFenceWatch.Check", e); }
            };
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += h; }
            catch { _owed = false; }
        }

        static void Check()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The tab is not offered while a command or a laying run is going,
            // nor while RedoGuard is armed.
            if (doc == null || !string.IsNullOrEmpty(doc.CommandInProgress) || LayRun.Now != null || RedoGuard.Armed)
            { Hide(); return; }
            if (Db.GetCurrentProject() == null) { Hide(); return; }

            var gate = PickFirst.ReadImplied(doc, out ObjectId[] ids, false);
            if (gate == PickFirst.Gate.Busy) { Hide(); return; }
            if (gate == PickFirst.Gate.Wait)
            {
                // While waiting, the tab is left as it is and Check is scheduled again with a
                // rising retry count.
                PickFirst.Again(CheckOnIdle, _again++);
                return;
            }
            _again = 0;
            // An empty selection, or one larger than MaxPicked, hides the tab.
            if (ids == null || ids.Length == 0 || ids.Length > MaxPicked) { Hide(); return; }

            List<ObjectId> faces;
            PlacedFencePick pick = FenceEdit.ReadPick(doc, ids, out faces);
            if (pick == null || !pick.Any) { Hide(); return; }
            Show(doc, pick, faces);
        }

        static void Show(Document doc, PlacedFencePick pick, List<ObjectId> faces)
        {
            _doc = doc;
            _pick = pick;
            // A null face list is stored as empty, so Press can always copy it.
            _ids = faces ?? new List<ObjectId>();

            // The host is built once and reused; only Title and Panels are refreshed on each Show.
            if (_host == null)
            {
                _host = new LayingTabHost
                {
                    TabId = "LS_PLACEDFENCE_TAB",
                    KeyTip = "PF",
                    Sticky = false,
                    Press = Press,
                    ListFor = act =>
                    {
                        var l = FenceTab.ListOf(act);
                        // A null list passes through; otherwise a copy is returned.
                        return l == null ? null : l.ToList();
                    },
                    Picked = (act, i) => Press(act, i, 0)
                };
            }

            _host.Title = FenceTab.TitleOf(pick);
            _host.Panels = FenceTab.Panels(pick);

            // The tab is only shown again when the selection's signature
            // changes, so it does not flicker each idle tick while nothing
            // about the selection has changed.
            bool same = pick.Sig == _sig && LayingRibbon.Shown == "LS_PLACEDFENCE_TAB";
            _sig = pick.Sig;
            // Redisplays only when the signature changed or another tab replaced this one.
            if (!same) LayingRibbon.Show(_host);
        }

        static void Hide()
        {
            _sig = null;
            _pick = null;
            _ids = new List<ObjectId>();
            // Leaves the ribbon alone when some other tab is showing.
            try { if (LayingRibbon.Shown == "LS_PLACEDFENCE_TAB") LayingRibbon.Hide(); }
            catch (Exception ex) { Fault.Note("PlacedFenceWatch.Hide", ex); }
        }

        static void Press(string act, double? number, double step)
        {
            try
            {
                // The state is read into locals first because Hide below clears the fields. The
                // ids are copied so the queued command keeps its own list.
                var doc = _doc;
                var pick = _pick;
                var ids = new List<ObjectId>(_ids);
                if (doc == null || pick == null || !pick.Editable || string.IsNullOrEmpty(act)) return;
                // Presses are ignored unless the tab's document is still the active one.
                if (!ReferenceEquals(doc, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)) return;

                var runIds = pick.Fences.Select(f => f.RunId).ToList();
                var first = pick.Fences[0];

                // The data sheet is handled before the number check, so it opens whatever number
                // and step arrive.
                if (act == "FenceCard")
                {
                    Hide();
                    ActCommands.Run("LSFENCECARD", () =>
                    {
                        // Remembered before the sheet opens.
                        try { ThisOnePick.Remember(doc, ids.ToArray(), first.ItemId); }
                        catch (Exception e) { Fault.Note("Placed Fence — This One was not read", e); }
                        HatchContextMenu.OpenDataSheet?.Invoke(first.ItemId, first.VariantKey);
                    });
                    return;
                }

                // A stepping press without a value does nothing: Press(act, null, 1) returns,
                // while Press(act, null, 0) carries on.
                if (!number.HasValue && step != 0) return;

                Hide();
                // FenceRelay and FenceGates have their own handlers; any other action name goes to
                // FenceEdit.Apply with the number.
                if (act == "FenceRelay")
                    ActCommands.Run("LSFENCESET", () => FenceEdit.Relay(doc, runIds));
                else if (act == "FenceGates")
                    ActCommands.Run("LSFENCESET", () =>
                        { foreach (var rid in runIds) KerbRun.AddGates(doc, rid); });
                else
                    ActCommands.Run("LSFENCESET", () => FenceEdit.Apply(doc, runIds, act, number));
            }
            catch (Exception ex) { Fault.Note("PlacedFenceWatch.Press " + act, ex); }
        }
    }
}
