using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace LandscapeSuite.Core
{
    // Transient graphics are not disposed where they are taken down: one
    // disposed mid-command can still be drawn by the work in progress. A
    // burial waits FenceMs, then comes down on the next Idle at which no
    // command is busy. One only dropped with its document (never erased) is
    // held until that document has closed.
    public static class TransientGraveyard
    {
        public static void Bury(IDisposable d, bool dropped)
        { Bury(d, dropped, null); }

        // `owner` is the document the transient drew into. A transient that
        // is only DROPPED is held until that document is gone.
        public static void Bury(IDisposable d, bool dropped, Autodesk.AutoCAD.ApplicationServices.Document owner)
        {
            if (d == null) return;
            // TickCount is taken at bury time; the fence is measured from here.
            lock (_buried)
                _buried.Add(new Burial {
                    D = d, Dropped = dropped, Owner = dropped ? owner : null,
                    At = Environment.TickCount });
            // A document's closing is the moment such a burial becomes due,
            // so the closing re-arms the pass.
            if (dropped && owner != null) HookDestroyed();
            Arm();
        }

        static bool _armed;

        static System.Windows.Forms.Timer _later;

        static bool _destroyHooked;

        // How long a burial waits before it may come down.
        const int FenceMs = 750;

        /// <summary>
        /// Called from Bury, the timer and the document-destroyed handler; the flag keeps Idle at
        /// one subscription.
        /// </summary>
        static void Arm()
        {
            if (_armed) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                _armed = true;
            }
            catch { DisposeDue(everything: true); }   // the session is already gone
        }

        // Makes sure a later Idle arrives: OnIdle takes its subscription off
        // whatever it decides, so while burials remain, a short timer arms
        // it again.
        static void ArmLater()
        {
            try
            {
                if (_later == null)
                {
                    _later = new System.Windows.Forms.Timer();
                    _later.Interval = TransientGraveyard.FenceMs;
                    // The timer stops itself before re-arming, so each ArmLater gives at most one
                    // extra Idle.
                    _later.Tick += delegate { try { _later.Stop(); } catch { } Arm(); };
                }
                // A timer already counting is left alone rather than restarted, so repeated calls
                // do not push the pass back.
                if (!_later.Enabled) _later.Start();
            }
            catch { Arm(); }   // no timer available — re-arm directly
        }

        static void HookDestroyed()
        {
            if (_destroyHooked) return;
            // Set before subscribing so a second caller does not also subscribe; it is reset if
            // the subscription throws.
            _destroyHooked = true;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed += delegate(object sender,
                    Autodesk.AutoCAD.ApplicationServices.DocumentDestroyedEventArgs e)
                { Arm(); };
            }
            catch { _destroyHooked = false; }
        }

        // The pass at Idle — never mid-command. While a command is busy the
        // pass waits; after it, the net stays up as long as anything besides
        // the burials held for open documents remains.
        static void OnIdle(object s, EventArgs e)
        {
            // The handler unsubscribes on every entry; ArmLater or Bury is what brings it back.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; }
            catch { }
            _armed = false;
            if (Quiescence.Busy()) { ArmLater(); return; }
            int held = DisposeDue(everything: false);
            // Held burials wait for a document to close, which re-arms the pass, so the timer is
            // kept only for burials still inside the fence.
            if (Pending > held) ArmLater();
        }

        // Whether a document is no longer open in this session.
        static bool DocGone(Autodesk.AutoCAD.ApplicationServices.Document d)
        {
            // A null owner counts as gone, so a dropped burial with no owner is disposed once its
            // fence passes.
            if (d == null) return true;
            try
            {
                foreach (Autodesk.AutoCAD.ApplicationServices.Document x in
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (ReferenceEquals(x, d)) return false;
                }
                return true;
            }
            catch { return false; }
        }

        // Disposes the burials that are due (all of them with `everything`),
        // and answers how many were held for a document still open.
        static int DisposeDue(bool everything)
        {
            List<Burial> defer;
            int held = 0;
            lock (_buried)
            {
                if (_buried.Count == 0) return 0;
                defer = new List<Burial>();
                int now = Environment.TickCount;
                // The loop walks backwards so RemoveAt does not shift the items still to be
                // visited.
                for (int i = _buried.Count - 1; i >= 0; i--)
                {
                    Burial b = _buried[i];
                    // The same wrapping subtraction as in ToolLayers, with 750 ms: a burial from
                    // tick 1000 is due from tick 1750.
                    if (!everything && now - b.At < FenceMs) continue;
                    if (b.Dropped && !DocGone(b.Owner)) { held++; continue; }
                    defer.Add(b);
                    _buried.RemoveAt(i);
                }
            }
            // Disposal runs outside the lock, so a Dispose that calls back into Bury cannot
            // deadlock.
            if (defer.Count == 0) return held;
            int disposed = 0, erased = 0, droppedN = 0;
            foreach (Burial b in defer)
            {
                if (b.Dropped) droppedN++; else erased++;
                // One Dispose that throws is logged and the rest still run; that burial is not put
                // back.
                try { b.D.Dispose(); disposed++; }
                catch (Exception ex) { Fault.Note("TransientGraveyard — one drawable did not dispose", ex); }
            }
            try { Fault.Act("marks › graveyard: " + disposed.ToString() + " drawable(s) disposed on idle (" + erased.ToString() + " erased · " + droppedN.ToString() + " dropped with a closed drawing)" + (held > 0 ? " · " + held.ToString() + " waiting on a document still open" : "")); }
            catch { }
            return held;
        }

        static readonly List<Burial> _buried = new List<Burial>();

        public static int Pending { get { lock (_buried) return _buried.Count; } }
        /// <summary>
        /// The number of transients whose erase was declined; they are never disposed here.
        /// </summary>
        public static int Kept { get { lock (_kept) return _kept.Count; } }

        // Erases a transient and buries it; one whose erase is declined is
        // kept, undisposed, rather than disposed while it may still be drawn.
        public static void EraseAndBury(TransientManager tm, IDisposable d,
            IntegerCollection ints)
        {
            if (d == null) return;
            bool erased = false;
            try
            {
                Drawable dr = d as Drawable;
                if (tm != null && dr != null) erased = tm.EraseTransient(dr, ints);
            }
            catch { erased = false; }   // the family went already — keep it
            // Only a transient that was erased goes to the fence; one still on screen must not be
            // disposed.
            if (erased) Bury(d, false);
            else lock (_kept) _kept.Add(d);
        }

        static readonly List<IDisposable> _kept = new List<IDisposable>();

        class Burial {
            public IDisposable D;
            public bool Dropped;
            public Autodesk.AutoCAD.ApplicationServices.Document Owner;
            public int At;
        }
    }
}
