using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace LandscapeSuite.Core
{
    // One thumbnail at a time, in AutoCAD's own idle moments.
    //
    // A thumbnail is a small model-space picture of a drawing or block,
    // rendered through AutoCAD's own engine into a temporary drawing.
    // The library page wanted one per block, and asked for them all when
    // it opened, so the opening used to wait for every render. They are
    // made now in the gaps between the jobs the user gave AutoCAD, one
    // per idle moment, and most of them are already on disc by the time
    // the page is looked at.
    //
    // One render at a time is deliberate: two renders running together
    // make two temporary drawings, and two AutoCAD errors from them.
    // And the render is begun only from Idle, at which point AutoCAD has
    // nothing else of its own to do — that is the whole of the contract
    // with the user's work.
    public static class ThumbQueue
    {
        /// <summary>
        /// Jobs run first in, first out: RunOne always takes index 0, so thumbnails come out in the
        /// order they were asked for.
        /// </summary>
        static readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// Keys still waiting; a key leaves this set only after its render has run, so a request
        /// made while it renders is dropped.
        /// </summary>
        static readonly HashSet<string> _queued = new HashSet<string>(
            System.StringComparer.Ordinal);
        /// <summary>
        /// Keys whose render threw or gave no path; they are refused until ForgetFailures clears
        /// the set.
        /// </summary>
        static readonly HashSet<string> _failed = new HashSet<string>(
            System.StringComparer.Ordinal);
        /// <summary>
        /// True while OnIdle is subscribed to Idle. Only Hook and Unhook change it, so a second
        /// subscription is never added.
        /// </summary>
        static bool _hooked;
        /// <summary>
        /// Counts only renders that gave a path; Drained is raised at the end of a batch only when
        /// this is above zero.
        /// </summary>
        static int _doneThisBatch;

        public static event System.Action Drained;

        public static int Pending { get { lock (_jobs) return _jobs.Count; } }

        // Asks for a thumbnail to be made. The render runs later, when
        // AutoCAD is idle; the caller does not wait. One already asked
        // for is not asked again.
        public static void Request(string key, System.Func<string> render)
        {
            // A null or empty key cannot be looked up in the sets, so the request is ignored
            // instead of queued.
            if (string.IsNullOrEmpty(key) || render == null)
                return;
            lock (_jobs)
            {
                if (_failed.Contains(key)) return;   // it would fail again
                // Add returns false for a key already waiting, which is how a repeated request is
                // collapsed into one.
                if (!_queued.Add(key)) return;       // already waiting
                _jobs.Add(new Job { Key = key, Render = render });
            }
            // Hook runs outside the lock, because subscribing to Idle does not touch the job list.
            Hook();
        }

        static void Hook()
        {
            // Several requests in a row reach here; only the first one subscribes.
            if (_hooked) return;
            try
            {
                Application.Idle += OnIdle;
                // Set after the subscription succeeds, so a throw leaves the flag false and the
                // next request tries again.
                _hooked = true;
            }
            catch { _hooked = false; }
        }

        static void Unhook()
        {
            if (!_hooked) return;
            try { Application.Idle -= OnIdle; }
            catch (System.Exception ex) { Fault.Note("ThumbQueue.Unhook", ex); }
            // Cleared even when removal threw, so the next Hook subscribes again instead of
            // trusting a handler that may be stale.
            _hooked = false;
        }

        // One job, then AutoCAD gets the thread back. Idle fires again as
        // soon as it has done that; when the queue is empty the hook is
        // taken away again, so an editor left open adds nothing.
        static void OnIdle(object sender, System.EventArgs e)
        {
            // AutoCAD's own work in progress is not an "idle" for this —
            // the command line wanting its next line is the clearest
            // measure of it the suite has.
            if (MustWait()) { Unhook(); ArmRetry(); return; }
            // RunOne is true when a job was taken, even one that failed, so the hook stays up
            // until the queue gives nothing.
            if (RunOne()) return;   // more to do — stay hooked
            Unhook();
            // A batch in which every render failed raises no Drained.
            if (_doneThisBatch > 0)
            {
                // Reset before the handlers run, so a handler that queues more work starts a fresh
                // count.
                _doneThisBatch = 0;
                var d = Drained;
                // Handlers are copied first so an unsubscribe during the call is harmless; a
                // handler that throws cannot stop the queue.
                if (d != null) { try { d(); } catch { } }
            }
        }

        // Makes one thumbnail now, outside the idle pump — for a caller
        // that has asked for the whole queue at once (the once-only
        // library sweep). The caller is
        // itself on AutoCAD's idle moment, so the render happens where the
        // work gets done; awaiting the page's textures between jobs lets
        // the window paint what has arrived. False when nothing was waiting.
        public static bool PumpOne()
        {
            // Uses the same MustWait gate as the idle path, so it returns false while AutoCAD is
            // busy even when jobs are waiting.
            return RunOne();
        }

        // The native preview gate, then the same gate the open drawing's
        // own rebuilds wait behind (Fix commands): no command in flight,
        // no transaction open.
        internal static bool MustWait()
        {
            try
            {
                // A non-null reason from the gate means wait; the active document is then not
                // consulted.
                if (NativePreviewGate.WhyNotNow() != null) return true;
                // With no active document the command and transaction gate does not apply, so only
                // the preview gate can hold the queue.
                var doc = Application.DocumentManager.MdiActiveDocument;
                return doc != null &&
                    Quiescence.BusyFor(doc.CommandInProgress ?? "",
                        Quiescence.TransactionOpen(doc));
            }
            catch { return true; }
        }

        /// <summary>
        /// Having unhooked from Idle because AutoCAD was busy, the queue would otherwise never
        /// wake. This timer hooks it again one second later, if jobs are still waiting.
        /// </summary>
        static void ArmRetry()
        {
            try
            {
                if (_retry == null)
                {
                    _retry = new System.Windows.Threading.DispatcherTimer(
                        System.Windows.Threading.DispatcherPriority.Background)
                    { Interval = System.TimeSpan.FromSeconds(1) };
                    // The tick is one-shot: it stops itself, and hooks only when something is
                    // still pending.
                    _retry.Tick += (s, e) =>
                    {
                        _retry.Stop();
                        if (Pending > 0) Hook();
                    };
                }
                // Stop then Start restarts the one-second wait from now, rather than keeping an
                // earlier countdown.
                _retry.Stop();
                _retry.Start();
            }
            catch (System.Exception ex) { Fault.Note("ThumbQueue.ArmRetry — the queue drains at the next request", ex); }
        }

        static System.Windows.Threading.DispatcherTimer _retry;

        // A single failed render is not retried — the caller's own idle
        // fallback may still build that one, once, from its own pane.
        static bool RunOne()
        {
            // Checked again here because PumpOne reaches this without passing through OnIdle.
            if (MustWait()) return false;
            Job job = null;
            lock (_jobs)
            {
                // Taken out under the lock and rendered outside it, so a Request made during a
                // long render is not blocked.
                if (_jobs.Count > 0) { job = _jobs[0]; _jobs.RemoveAt(0); }
            }
            if (job == null) return false;

            string path = null;
            // Renders under a world UCS scope. An exception counts the same as an empty path: a
            // failure.
            try { using (new Core.ThumbnailService.WorldUcsScope()) path = job.Render(); }
            catch { path = null; }
            lock (_jobs)
            {
                // The key leaves the waiting set either way; a later Request for a successful key
                // renders it again.
                _queued.Remove(job.Key);
                if (string.IsNullOrEmpty(path)) _failed.Add(job.Key);
            }
            if (!string.IsNullOrEmpty(path)) _doneThisBatch++;
            // Counted for every job taken, whether it succeeded or failed.
            Perf.CountThumbRender();
            return true;
        }

        // A shrink or a restart is a fresh chance for the renders that
        // failed before — the file may be there now, or the drawing
        // free.
        public static void ForgetFailures()
        {
            // Only the failure list is cleared; jobs already waiting are untouched.
            lock (_jobs) _failed.Clear();
        }

        /// <summary>
        /// Key is the dedupe identity; Render returns the path of the file it wrote, or null or
        /// empty on failure.
        /// </summary>
        class Job { public string Key; public System.Func<string> Render; }
    }
}
