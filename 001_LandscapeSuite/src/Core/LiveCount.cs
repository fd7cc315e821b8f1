using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using DrawingApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Core
{
    // The count that follows the drawing, kept up to date while the panel is open.
    //
    // A database event marks a handle; when the drawing settles the handles
    // marked are read again or taken out, and what has not changed is summed
    // again without touching the drawing at all. While the tally is suspect the
    // whole model space is walked instead.
    public static class LiveCount
    {
        public const string IncrementalKey = "sched.LiveIncremental";

        private static readonly LiveTally Tally = new LiveTally();
        private static readonly HashSet<string> Pending = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, ObjectId> PendingIds =
            new Dictionary<string, ObjectId>(StringComparer.Ordinal);
        private static bool _suspect = true; // nothing computed until a walk has really happened
        private static int _nameStampAt = -1; // the definition names the tally was last built under
        // Measured in milliseconds of real time, so the settle backoff compares
        // like with like.
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private static Dispatcher _ui;
        private static Document _doc;
        private static bool _hooked;
        private static bool _visible;
        private static bool _dirty;
        private static bool _idleHooked;
        private static int _hookPending;
        private static DispatcherTimer _backoff;

        private static long _lastRunAt;             // milliseconds, from Clock
        private const int PendingCap = 4000;

        private static List<BlockDef> _blocks;
        private static List<Category> _cats;

        // Set when another document becomes active.
        public static bool SwitchedDoc;

        public static event Action Settled;
        // Raised once the drawing settles after any change, whether or not the
        // count itself moved.
        public static event Action DrawingSettled;
        private static bool _quietDirty;

        public static bool Incremental
        {
            get
            {
                string v = Db.GetSetting(IncrementalKey);
                // An unset or empty setting means on; only "0" turns the incremental drain off.
                return string.IsNullOrEmpty(v) || v != "0";
            }
        }

        public static List<CountRow> Rows()
        {
            // While the drawing is locked here, report an empty list.
            if (DrawingLock.LockedHere()) return new List<CountRow>();
            // The guard is checked only when work is owed; a clean tally is returned even under
            // the guard.
            if ((_suspect || _dirty) && RedoGuard.Holds())
            {
                // Sitting in a redo walk: leave the mark standing and let
                // DrawingSettled repair the panel once the guard drops. The
                // panel keeps its previous numbers meanwhile.
                SettleAfterTheGuard();
                return Tally.Rows();
            }
            // A drain can itself find the tally suspect, hence the second check and walk.
            if (_suspect) FullRescan();
            else if (_dirty)
            {
                _dirty = false;
                Drain();
                if (_suspect) FullRescan();
            }
            return Tally.Rows();
        }

        // The rows, or null when only a full walk could give them.
        public static List<CountRow> RowsIfKept()
        {
            if (DrawingLock.LockedHere()) return new List<CountRow>();
            // Callers that must not trigger a full walk get null and decide for themselves.
            if (_suspect) return null;
            return Rows();
        }

        // Handles the tally counted alike with the given one, or null when the
        // tally gave up.
        public static List<string> HandlesLike(string handle, int cap)
        {
            return _suspect || string.IsNullOrEmpty(handle) ? null : Tally.HandlesLike(handle, cap);
        }

        public static List<string[]> HandleKeysIfKept()
        {
            if (_suspect || DrawingLock.LockedHere()) return null;
            return Tally.HandleKeys();
        }

        public static int Tracked => Tally.TrackedObjects;

        // How long the last recompute took, in milliseconds.
        public static long LastMs { get; private set; }
        public static string Trouble => CountEngine.TroubleNote();

        public static void Start(List<BlockDef> blocks, List<Category> cats)
        {
            // Let RedoGuard re-arm the drain when the guard drops.
            RedoGuard.Poke = HookIdle;
            _blocks = blocks; _cats = cats;
            if (_ui == null) _ui = Dispatcher.CurrentDispatcher;
            try
            {
                Document doc = DrawingApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The same document already hooked only needs the definitions bound again;
                // re-adding the handlers would attach them twice.
                if (_hooked && ReferenceEquals(doc, _doc)) { Rebind(); return; }
                Unhook();
                _doc = doc;
                Database db = doc.Database;
                db.ObjectAppended += OnAppended;
                db.ObjectErased += OnErased;
                db.ObjectModified += OnModified;
                try { CarParkGone.Hook(doc); } catch { }
                DrawingApp.DocumentManager.DocumentActivated += OnDocActivated;
                _hooked = true;
                // A newly hooked document is counted from scratch.
                _suspect = true;
                Rebind();
            }
            catch { _suspect = true; }
        }

        public static void Stop() => Unhook();

        private static void Unhook()
        {
            UnhookIdle();
            try
            {
                if (_doc != null && _doc.Database != null)
                {
                    _doc.Database.ObjectAppended -= OnAppended;
                    _doc.Database.ObjectErased -= OnErased;
                    _doc.Database.ObjectModified -= OnModified;
                }
                DrawingApp.DocumentManager.DocumentActivated -= OnDocActivated;
            }
            catch { }
            // Handlers are removed from the stored document, not the active one, since activation
            // may already have moved on.
            _hooked = false; _doc = null;
        }

        public static void Rebind(List<BlockDef> blocks = null, List<Category> cats = null)
        {
            if (blocks != null) _blocks = blocks;
            if (cats != null) _cats = cats;
            // An Add / Update / Delete behind the panel's back: every count this
            // tally reads under the old block names is about to be wrong.
            try
            {
                int s = Db.NameStamp;
                // The stamp starts at -1, so the first Rebind marks the tally suspect unless
                // NameStamp is also -1.
                if (s != _nameStampAt) { _nameStampAt = s; MarkSuspect(); }
            }
            catch { }
            try
            {
                Document doc = DrawingApp.DocumentManager.MdiActiveDocument;
                double per = 1.0;
                if (doc != null) per = CountEngine.JobPer(ThumbnailService.UnitShortOf(doc.Database));
                // With no active document the job factor stays at 1.0.
                Tally.Bind(_blocks, _cats, per);
            }
            catch { }
            Fire();
        }

        public static void SetVisible(bool visible)
        {
            _visible = visible;
            if (!visible) return;
            // Nothing has been recomputed while it was not looked at.
            if (_suspect) FullRescan(); else Drain();
            _dirty = false;
            // Recording this moment makes the next Idle backoff measure from this catch-up.
            _lastRunAt = Clock.ElapsedMilliseconds;
            Fire();
        }

        public static void FullRescan()
        {
            CountEngine.WalkTrouble walk = new CountEngine.WalkTrouble { Where = "the live count" };
            try
            {
                Document doc = DrawingApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The tally is emptied before the walk. A walk that fails leaves partial counts
                // but keeps _suspect set, so RowsIfKept and HandlesLike refuse them.
                Tally.Clear(); Pending.Clear(); PendingIds.Clear();
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    foreach (ObjectId oid in ms)
                    {
                        if (!CountEngine.MayBeOurs(oid)) continue;
                        DBObject o;
                        try { o = tr.GetObject(oid, OpenMode.ForRead); }
                        catch { walk.Unread++; continue; }
                        try { Tally.Apply(o, tr); }
                        catch { walk.Unread++; }
                    }
                    tr.Commit();
                }
                // This is reached only after the whole model space was read and committed.
                _suspect = false;
            }
            catch (Exception ex)
            {
                _suspect = true;
                walk.Truncated = true; walk.Why = CountEngine.Brief(ex);
                Fault.Note("LiveCount.FullRescan", ex);
            }
            // Untracked, unclassified and unjudged counts are collected whether the walk finished
            // or not.
            walk.Unread += Tally.TakeUntracked();
            walk.Unsure += Tally.TakeUnclassified();
            walk.Unjudged += Tally.TakeUnjudged();
            CountEngine.Report(walk);
        }

        public static void MarkSuspect()
        {
            _suspect = true;
            // Recount once the drawing goes idle.
            MarkDirty();
        }

        // Marks the drawing as changed, so DrawingSettled fires on the next idle
        // after the redo guard drops.
        internal static void SettleAfterTheGuard() => _quietDirty = true;

        private static void OnAppended(object s, ObjectEventArgs e)
        {
            // A read by this suite raises the same event as an edit; it is not counted.
            if (SuiteReading.Active) return;
            Touch(e.DBObject);
        }
        private static void OnModified(object s, ObjectEventArgs e)
        {
            if (SuiteReading.Active) return;
            Touch(e.DBObject);
        }
        private static void OnErased(object s, ObjectErasedEventArgs e)
        {
            if (SuiteReading.Active) return;
            if (e.Erased)
            {
                // An erased object cannot be read again: only a handle the tally
                // already knows is marked, so the drain takes it out.
                TouchAny(e.DBObject);
                // An erased object the tally cannot count still counts as a drawing change,
                // through TouchAny, but is not marked.
                if (!Countable(e.DBObject)) return;
                string h = null;
                try { h = e.DBObject.Handle.ToString(); } catch { }
                // Without a handle the tally cannot tell what went, so only a full walk can put it
                // right.
                if (h == null) { _suspect = true; return; }
                bool k;
                // Knows and Add happen under the same lock as Touch, so a drain cannot take the
                // list between them.
                lock (Pending) { k = Tally.Knows(h); if (k) { Pending.Add(h); PendingIds.Remove(h); } }
                if (k) MarkDirty();
            }
            else Touch(e.DBObject);
        }

        private static void OnDocActivated(object s, EventArgs e)
        {
            // A redo guard held for the old document does not carry over to the new one.
            RedoGuard.Reset();
            // What the tally holds belongs to the document that just went away.
            _suspect = true;
            SwitchedDoc = true;
            // While AutoCAD is quitting, nothing is hooked again or read.
            if (NativePreviewGate.Quitting) return;
            Start(_blocks, _cats);
            if (_visible)
            {
                // Reading from inside AutoCAD's event goes through the gate.
                using (NativePreviewGate.InEvent()) { FullRescan(); Fire(); }
            }
        }

        // Block references, hatches and curves are what the tally may count.
        private static bool Countable(DBObject o) =>
            o is BlockReference || o is Hatch || o is Curve;

        // Any drawing change, before the object is asked about.
        internal static void TouchAny(DBObject o)
        {
            if (o == null) return;
            _quietDirty = true;
            HookIdle();
        }

        private static void Touch(DBObject o)
        {
            TouchAny(o);
            if (o == null || !Countable(o)) return;
            try
            {
                string h = o.Handle.ToString();
                lock (Pending)
                {
                    // Too many marks: the tally gives up here instead, until the next walk.
                    if (Pending.Count >= PendingCap) { Pending.Clear(); PendingIds.Clear(); _suspect = true; }
                    else { Pending.Add(h); PendingIds[h] = o.ObjectId; }
                }
            }
            catch { _suspect = true; }
            MarkDirty();
        }

        // Every edit passes through here; the Idle handler is hooked only once.
        private static void MarkDirty()
        {
            _dirty = true;
            HookIdle();
        }

        private static void HookIdle()
        {
            try
            {
                Dispatcher ui = _ui;
                // Off the UI thread the hookup is posted there, once.
                if (ui != null && !ui.CheckAccess())
                {
                    // Only one hookup is posted to the UI thread at a time. The flag is cleared
                    // before HookIdle runs there, so a mark arriving after that posts afresh.
                    if (Interlocked.Exchange(ref _hookPending, 1) == 1) return;
                    ui.BeginInvoke(new Action(() =>
                    {
                        Interlocked.Exchange(ref _hookPending, 0);
                        HookIdle();
                    }));
                    return;
                }
                if (_idleHooked) return;
                _idleHooked = true;
                DrawingApp.Idle += OnIdle;
            }
            catch { _idleHooked = false; }
        }

        private static void UnhookIdle()
        {
            try { if (_idleHooked) DrawingApp.Idle -= OnIdle; }
            catch (Exception e) { Fault.Note("LiveCount.UnhookIdle", e); }
            _idleHooked = false;
            try { if (_backoff != null) _backoff.Stop(); }
            catch { }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            UnhookIdle();
            // The handler is taken off before anything else, so each hookup yields exactly one
            // pass; a later edit or one of the timers hooks it again.
            if (!_dirty && !_quietDirty) return;
            // Still inside the redo walk: the marks stay, and the next recompute
            // after the guard drops settles them.
            if (RedoGuard.Holds()) return;
            // A command is running: wait it out.
            if (DrawingApp.DocumentManager.MdiActiveDocument != null && Quiescence.Busy()) { WaitOutTheCommand(); return; }
            // The quiet flag is cleared only once the guard and busy checks have passed, so a wait
            // keeps it.
            if (_quietDirty)
            {
                _quietDirty = false;
                FireQuiet();
            }
            // The quiet event goes out even while the panel is hidden; the count itself is only
            // redone when visible.
            if (!_dirty || !_visible) return;

            // When the last recompute took long, space the next one out instead
            // of running it back to back with the edits that caused it.
            long cost = LastMs > 120 ? LastMs * 3 : 0;
            if (cost > 0 && Clock.ElapsedMilliseconds - _lastRunAt < cost)
            {
                ArmBackoff(cost - (Clock.ElapsedMilliseconds - _lastRunAt));
                return;
            }
            _dirty = false;
            Recompute();
        }

        private static void ArmBackoff(long ms)
        {
            try
            {
                Dispatcher ui = _ui;
                // With no dispatcher there is nothing to time on, so the recompute runs now.
                if (ui == null) { _dirty = false; Recompute(); return; }
                if (_backoff == null)
                {
                    _backoff = new DispatcherTimer(DispatcherPriority.Background, ui);
                    // The tick hooks Idle again instead of recomputing directly, so the redo guard
                    // and busy checks are passed once more before any drawing read.
                    _backoff.Tick += delegate { _backoff.Stop(); HookIdle(); };
                }
                // The wait is kept between 50 ms and 2 s, whatever the last run cost.
                _backoff.Interval = TimeSpan.FromMilliseconds(Math.Max(50, Math.Min(2000, ms)));
                _backoff.Stop();
                _backoff.Start();
            }
            catch { _dirty = false; Recompute(); }
        }

        // The marks stand; a timer hooks the drain again once the running
        // command has had time to finish.
        private static void WaitOutTheCommand()
        {
            try
            {
                if (_busyWait == null)
                {
                    _busyWait = new DispatcherTimer(DispatcherPriority.Background,
                        _ui ?? Dispatcher.CurrentDispatcher)
                    { Interval = TimeSpan.FromMilliseconds(500) };
                    // The timer only re-hooks Idle; if the command is still running, OnIdle sends
                    // it back here for another 500 ms.
                    _busyWait.Tick += delegate { _busyWait.Stop(); HookIdle(); };
                }
                _busyWait.Stop();
                _busyWait.Start();
            }
            catch (Exception e)
            {
                Fault.Note("LiveCount.WaitOutTheCommand — the count waits for the next edit", e);
            }
        }

        private static DispatcherTimer _busyWait;

        private static void Recompute()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // A suspect tally, or the incremental setting turned off, always takes the full
                // walk.
                if (_suspect || !Incremental) { FullRescan(); Fire(); return; }
                // No marks means nothing to read; the panel is not repainted.
                lock (Pending) { if (Pending.Count == 0) return; }
                // A change that moves nothing the count reads does not repaint the panel.
                long before = Tally.Fingerprint();
                Drain();
                if (Tally.Fingerprint() == before) return;
                Fire();
            }
            finally
            { LastMs = sw.ElapsedMilliseconds; _lastRunAt = Clock.ElapsedMilliseconds; }
        }

        private static void Drain()
        {
            List<string> handles;
            Dictionary<string, ObjectId> ids;
            lock (Pending)
            {
                if (Pending.Count == 0) return;
                // The marks are copied and cleared under the lock. Edits raised while the drain
                // reads the drawing land in the next round rather than in this list.
                handles = new List<string>(Pending);
                ids = new Dictionary<string, ObjectId>(PendingIds, StringComparer.Ordinal);
                Pending.Clear(); PendingIds.Clear();
            }
            CountEngine.WalkTrouble walk = new CountEngine.WalkTrouble { Where = "the live count" };
            try
            {
                Document doc = DrawingApp.DocumentManager.MdiActiveDocument;
                // The drained marks are already gone, so the tally is marked suspect to have them
                // recovered by a full walk.
                if (doc == null) { _suspect = true; return; } // nowhere to look; a later full rescan heals it
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (string h in handles)
                    {
                        ObjectId oid;
                        // A handle with no id came from the erase path, which drops the id on
                        // purpose. It can only be taken out of the tally.
                        if (!ids.TryGetValue(h, out oid)) { Tally.Remove(h); continue; }
                        DBObject o = null; bool erased = false;
                        try { o = tr.GetObject(oid, OpenMode.ForRead); }
                        catch (Exception ex)
                        {
                            string w = CountEngine.Brief(ex);
                            // These failures mean the object is gone, and it is removed like an
                            // erased one. Any other failure leaves the object unread and the tally
                            // suspect.
                            erased = w == "WasErased" || w == "NullObjectId"
                                     || w == "UnknownHandle" || w == "InvalidObjectId";
                            // Only the first reason is kept for the report.
                            if (!erased) { _suspect = true; walk.Unread++; if (walk.Why == null) walk.Why = w; continue; }
                        }
                        if (erased || o == null || o.IsErased) { Tally.Remove(h); continue; }
                        try { Tally.Apply(o, tr); }
                        catch { _suspect = true; walk.Unread++; }
                    }
                    tr.Commit();
                }
            }
            catch (Exception e)
            {
                Fault.Note("LiveCount.Drain", e);
                _suspect = true; walk.Truncated = true; if (walk.Why == null) walk.Why = CountEngine.Brief(e);
            }
            walk.Unread += Tally.TakeUntracked();
            walk.Unsure += Tally.TakeUnclassified();
            walk.Unjudged += Tally.TakeUnjudged();
            // This report passes false, where the full walk uses the default.
            CountEngine.Report(walk, false);
        }

        private static void Fire()
        {
            Action h = Settled;
            if (h == null) return;
            // A failing listener is noted and does not stop the recompute that raised it.
            try { h(); } catch (Exception e) { Fault.Note("LiveCount.Settled", e); }
        }

        private static void FireQuiet()
        {
            Action h = DrawingSettled;
            if (h == null) return;
            try { h(); } catch (Exception e) { Fault.Note("LiveCount.DrawingSettled", e); }
        }
    }
}
