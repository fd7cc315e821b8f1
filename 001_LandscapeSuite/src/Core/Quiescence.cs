using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>When the suite may act on a live AutoCAD — the one place that knows.</summary>
    public static class Quiescence
    {
        /// <summary>True while the suite may not act on the active drawing: there is none, it cannot be read, a transaction is open, or a command not the suite's own is running.</summary>
        public static bool Busy()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return true;
                if (WhyNotUsable(doc) != null) return true;
                // A null command in progress is read as none running.
                return BusyFor(doc.CommandInProgress ?? "", TransactionOpen(doc));
            }
            catch { return true; /* no drawing to ask is no place to do it in */ }
        }

        /// <summary>The door's clause over the gate's answer, pure: not busy, or a door that opens drawings while there is no drawing.</summary>
        public static bool DoorMayRun(bool busy, bool noDocument, string door)
        {
            // A door is let through a busy gate only when there is no drawing and it begins with
            // one of these four prefixes, matched case-sensitively. With a drawing open, no door
            // passes a busy gate.
            return !busy || (door != null
                && (door.StartsWith("dopen:", StringComparison.Ordinal)
                    || door.StartsWith("dopenall:", StringComparison.Ordinal)
                    || door.StartsWith("dopenthen:", StringComparison.Ordinal)
                    || door.StartsWith("dgroupall:", StringComparison.Ordinal))
                && noDocument);
        }

        /// <summary>TransactionManager.TopTransaction is how a transaction in progress is seen without Document.LockDocument,
        /// which enters a command and would change what is being measured.</summary>
        public static bool TransactionOpen(Document d)
        {
            // An unusable drawing counts as an open transaction, so every caller reads it as busy.
            if (WhyNotUsable(d) != null) return true; // no live transaction manager to ask
            // If asking throws, that too counts as an open transaction.
            try { return d != null && d.Database != null && d.Database.TransactionManager.TopTransaction != null; }
            catch { return true; }
        }

        /// <summary>The one place that decides whether a drawing may be touched.</summary>
        public static bool Usable(Document d) { return WhyNotUsable(d) == null; }

        /// <summary>Why a drawing may not be touched, pure; null when it may.</summary>
        public static string UsableFor(bool isNull, bool disposed, bool quitting, bool closing,
            bool inManager, bool dbNull, bool dbDisposed, bool isActive, bool workingIsOwn)
        {
            // Order matters: the first failing check names the reason, so a disposed drawing is
            // never reported as closing.
            if (isNull) return "no drawing";
            if (disposed) return "the drawing is disposed";
            if (quitting) return "AutoCAD is quitting";
            if (closing) return "the drawing is closing";
            if (!inManager) return "the drawing is no longer open";
            if (dbNull) return "the drawing has no database";
            if (dbDisposed) return "the drawing's database is disposed";
            // Only the active drawing is held to the working database. A background drawing passes
            // with workingIsOwn left true.
            if (isActive && !workingIsOwn) return "another database is the working one";
            return null;
        }

        /// <summary>Reads the live drawing's answers and hands them to <see cref="UsableFor"/>: the door is shut while
        /// AutoCAD is quitting, the drawing is closing, or it is no longer among the open drawings.</summary>
        public static string WhyNotUsable(Document d)
        {
            // No drawing gives the reason through the pure table, so the wording lives in one
            // place.
            if (d == null) return UsableFor(true, false, false, false, false, false, false, false, false);
            try
            {
                if (d.IsDisposed) return UsableFor(false, true, false, false, false, false, false, false, false);
                // The hooks go in before quitting and closing are read, so the signals are watched
                // from the first ask.
                Install();
                bool quitting = NativePreviewGate.Quitting;
                DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
                bool closing;
                // The list is pruned lazily on the first read after a drawing is destroyed.
                // Disposed or unlisted entries are dropped, and membership is by reference.
                lock (_closing) { if (_closingPrune) { _closingPrune = false; _closing.RemoveAll(delegate(Document x) { return x == null || x.IsDisposed || !InManager(dm, x); }); } closing = _closing.Exists(delegate(Document x) { return ReferenceEquals(x, d); }); }
                // The walk of open drawings is skipped when quitting or closing already decides
                // the answer.
                bool inManager = !quitting && !closing && InManager(dm, d);
                if (quitting || closing || !inManager) return UsableFor(false, false, quitting, closing, inManager, false, (false), false, (false));
                Database db = d.Database;
                bool dbNull = db == null, dbDisposed = db != null && db.IsDisposed;
                // WorkingDatabase is asked only when this drawing is the active one.
                bool isActive = ReferenceEquals(dm.MdiActiveDocument, d);
                bool workingIsOwn = true;
                if (isActive && !dbNull && !dbDisposed)
                    workingIsOwn = SameDrawing.Is(HostApplicationServices.WorkingDatabase, db);
                return UsableFor(false, false, false, false, true, dbNull, dbDisposed, isActive, workingIsOwn);
            }
            catch (Exception ex) { return "the drawing could not be read (" + ex.GetType().Name + ")"; }
        }

        private static bool InManager(DocumentCollection dm, Document d)
        {
            // Identity, not name, decides membership. Two drawings with the same path are still
            // told apart.
            foreach (object o in dm) if (ReferenceEquals(o, d)) return true;
            return false;
        }

        private static readonly List<Document> _closing = new List<Document>();

        /// <summary>Hooks what the drawing knows of itself: a document's own destroying signal, and AutoCAD's quit through the preview gate.</summary>
        public static void Install()
        {
            // This runs once per process. The flag is set before the attempts, so a hook that
            // failed is not tried again.
            if (_closingHooked) return;
            _closingHooked = true;
            try { NativePreviewGate.Install(); } catch { /* the gate's own signal still stands alone */ }
            try
            {
                DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
                // A drawing joins the closing list before it is destroyed. This makes it unusable
                // while it is still listed as open.
                dm.DocumentToBeDestroyed += delegate(object s, DocumentCollectionEventArgs e)
                    { try { if (e.Document != null) lock (_closing) _closing.Add(e.Document); } catch { /* closing is a refinement of the open test */ } };
                // Destruction only flags a prune. The list is cleaned under the lock on the next
                // WhyNotUsable.
                dm.DocumentDestroyed += delegate(object s, DocumentDestroyedEventArgs e)
                    { lock (_closing) _closingPrune = true; };
            }
            catch (Exception ex) { Fault.Note("Quiescence — closing drawings are not watched; the open-drawing test still stands", ex); }
        }

        /// <summary>True when one of the suite's own runs is in progress; true also when that cannot be told.</summary>
        public static bool SuiteRunOn()
        {
            try
            {
                // Any failure asking the runs counts as a run in progress.
                return Drawing.PlacingRun.On
                    || Drawing.TableRun.Running
                    || Drawing.Laying.LayRun.Now != null
                    || Drawing.Kerbs.KerbRun.IsBusy
                    || Drawing.CoordTags.IsBusy;
            }
            catch { return true; }
        }

        private static bool _closingHooked;
        private static bool _closingPrune;

        /// <summary>Whether a running command may be cancelled for the suite's own work: always when none runs, never for
        /// automatic work, and otherwise only when the command is the suite's own.</summary>
        public static bool MayCancelFor(string commandInProgress, bool automatic)
        {
            string cmd = commandInProgress ?? "";
            // For example, "" gives true; "LINE" gives false when automatic; "LSPLACE" gives true
            // when not automatic.
            if (cmd.Length == 0) return true;
            if (automatic) return false;
            return Ours(cmd);
        }

        /// <summary>True when the running command is the suite's own (LS…).</summary>
        public static bool Ours(string cmd)
        {
            // Any command beginning "LS", in any letter case, counts as the suite's own.
            return !string.IsNullOrEmpty(cmd) && cmd.StartsWith("LS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the drawing's own line will take orders from outside: readable, and not busy.</summary>
        public static bool Quiet(Document d)
        {
            try
            {
                // Unlike Busy, no drawing here means not quiet. Both answers hold the suite back.
                if (d == null) return false;
                if (WhyNotUsable(d) != null) return false;
                return !BusyFor(d.CommandInProgress ?? "", TransactionOpen(d));
            }
            catch { return false; }
        }

        /// <summary>Pure: busy while a transaction is open or a command not the suite's own is running.</summary>
        public static bool BusyFor(string commandInProgress, bool transactionOpen)
        {
            // An open transaction makes it busy even while the suite's own command runs.
            if (transactionOpen) return true;
            string cmd = commandInProgress ?? "";
            if (Ours(cmd)) return false;
            // The suite's own command, or none at all, is not busy.
            return cmd.Length > 0;
        }
    }
}
