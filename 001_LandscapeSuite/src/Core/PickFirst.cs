/*
 * Decides whether the active drawing's pre-selected objects can be read right now, and reads them
 * with a short-lived cache. GateOf gathers live document state and passes it to GateFor, which
 * maps it to Read, Busy or Wait. ReadImplied reads the selection only on Read, and reuses the last
 * result for the same document within KeepMs as long as the generation counter has not moved.
 * Install subscribes once to document-manager events, and Hook adds per-document selection and
 * command events; every one of these bumps that counter, which invalidates the cache. Again
 * schedules a retry on a Windows Forms timer, up to MaxAgain attempts.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Core
{
    public static class PickFirst
    {
        public const int KeepMs = 300;
        public const int AgainMs = 150;
        public const int MaxAgain = 20;
        /// <summary>
        /// Generation counter; a cached selection is valid only while this still equals _keptGen.
        /// </summary>
        static int _gen;
        /// <summary>
        /// Starting at -1 guarantees a miss on the first read, since _gen starts at 0.
        /// </summary>
        static int _keptGen = -1, _keptAt;
        static Document _keptDoc;
        static ObjectId[] _kept;
        static bool _installed;
        public enum Gate { Read, Busy, Wait }
        /// <summary>
        /// Checks run in order and the first match wins, so a command in progress gives Busy even
        /// when a queued command would otherwise give Wait.
        /// </summary>
        public static Gate GateFor(bool noDocument, bool usable, string commandInProgress, int cmdActive, bool editorQuiescent, bool queuedRecent)
        {
            if (noDocument) return Gate.Busy;
            if (!usable) return Gate.Wait;
            if (!string.IsNullOrEmpty(commandInProgress)) return Gate.Busy;
            if (queuedRecent) return Gate.Wait;
            if (cmdActive != 0) return Gate.Wait;
            if (!editorQuiescent) return Gate.Wait;
            return Gate.Read;
        }

        /// <summary>
        /// Documents whose events are already subscribed; an entry is removed when its document is
        /// destroyed.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<Document> _hooked = new System.Collections.Generic.HashSet<Document>();
        public static Gate GateOf(Document doc)
        {
            try
            {
                if (doc == null) return Gate.Busy;
                if (RedoGuard.Armed) return Gate.Busy;
                bool usable = Quiescence.Usable(doc);
                // CommandInProgress is read only for a usable document, and null becomes "" so
                // GateFor sees no command.
                string cip = usable ? (doc.CommandInProgress ?? "") : "";
                // If CMDACTIVE cannot be read, it is treated as active, which yields Wait rather
                // than Read.
                int cmd = 0; try { cmd = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")); } catch { cmd = 1; }
                bool quiet = false; try { quiet = usable && doc.Editor.IsQuiescent; } catch { quiet = false; }
                return GateFor(false, usable, cip, cmd, quiet, QueuedCommand.Recent());
            }
            catch { return Gate.Wait; }
        }
        public static Gate ReadImplied(Document doc, out ObjectId[] ids, bool fresh = false)
        {
            ids = null;
            Install();
            Gate g = GateOf(doc);
            if (g != Gate.Read) return g;
            int now = Environment.TickCount;
            // Cache hit example: kept at tick 1000, a call at 1250 differs by 250 and is within
            // KeepMs, while a call at 1400 misses. A cached null (no selection) is also returned
            // as a hit.
            if (!fresh && ReferenceEquals(doc, _keptDoc) && _keptGen == _gen && now - _keptAt >= 0 && now - _keptAt <= PickFirst.KeepMs) { ids = _kept; return Gate.Read; }
            try
            {
                PromptSelectionResult r = doc.Editor.SelectImplied();
                // ids stays null when nothing is selected or the prompt does not return OK.
                if (r.Status == PromptStatus.OK && r.Value != null && r.Value.Count > 0) ids = r.Value.GetObjectIds();
            }
            catch { ids = null; }
            // The result is stored even when it is null, so an empty selection is cached too.
            _keptDoc = doc; _keptGen = _gen; _keptAt = now; _kept = ids;
            return Gate.Read;
        }
        public static bool Again(Action again, int tries)
        {
            if (again == null || tries >= MaxAgain) return false;
            try
            {
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                // Example: if MsLeft returns 500 the interval is max(150, min(520, 2000)) = 520;
                // if it returns 0 the interval is 150.
                t.Interval = Math.Max(AgainMs, Math.Min(QueuedCommand.MsLeft() + MaxAgain, 2000));
                // The timer is stopped and disposed before the callback runs, so it fires only
                // once; exceptions thrown by the callback are swallowed.
                t.Tick += delegate { try { t.Stop(); t.Dispose(); } catch { } try { again(); } catch { } };
                t.Start();
                return true;
            }
            catch { return false; }
        }
        public static void Install()
        {
            if (_installed) return;
            // The flag is set before subscribing and cleared on failure, so a later call can try
            // again.
            _installed = true;
            try
            {
                DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                dm.DocumentActivated += delegate(object s, DocumentCollectionEventArgs e) { _gen++; Hook(e.Document); };
                dm.DocumentCreated += delegate(object s, DocumentCollectionEventArgs e) { Hook(e.Document); };
                dm.DocumentToBeDestroyed += delegate(object s, DocumentCollectionEventArgs e) { _gen++; _hooked.Remove(e.Document); if (ReferenceEquals(e.Document, _keptDoc)) { _keptDoc = null; _kept = null; } };
                // Hooks the documents that are already open when Install runs.
                foreach (object o in dm) Hook((Document)o);
            }
            catch { _installed = false; }
        }
        static void Hook(Document d)
        {
            // Add returns false for a document that is already hooked, which avoids subscribing
            // its handlers twice.
            if (d == null || !_hooked.Add(d)) return;
            try
            {
                d.ImpliedSelectionChanged += delegate { _gen++; };
                d.CommandWillStart += delegate { _gen++; };
                d.CommandEnded += delegate { _gen++; };
                d.CommandCancelled += delegate { _gen++; };
                d.CommandFailed += delegate { _gen++; };
            }
            catch { }
        }

    }
}
