using System;
namespace LandscapeSuite.Core.Follow
{
    /// <summary>
    /// One place asks whether a lay has been told to stop, and the maths ask here ten
    /// thousand times a second. A cancelled lay stops when the job is pushed out by a
    /// newer one, or thrown out by a drawing that cannot stand it. This ask belongs to
    /// that thread while a lay runs, and every other thread it is never.
    /// </summary>
    public static class FollowStop
    {
        /// <summary>
        /// Thread-static, so a stop set by one lay's thread is never seen by another thread;
        /// threads that never called When always get null here.
        /// </summary>
        [System.ThreadStatic]
        static Func<bool> _stop;

        /// <summary>Ask here while this runs, and the lay stops when the ask says so.</summary>
        public static System.IDisposable When(Func<bool> stop)
        {
            // The previous ask is kept so nested When calls unwind in order, each Dispose putting
            // back the one that was in place before.
            var was = _stop; _stop = stop;
            return new Back(() => _stop = was);
        }

        /// <summary>Ask here if the lay has been told to stop, and it stops by throwing.</summary>
        public static void Check()
        {
            // Read into a local once so the null test and the call both use the same delegate.
            var stop = _stop;
            if (stop != null && stop()) throw new OperationCanceledException("the followed lay was stopped");
        }

        /// <summary>
        /// Dispose runs the restore every time it is called, so disposing twice puts the saved ask
        /// back twice.
        /// </summary>
        sealed class Back : System.IDisposable
        {
            readonly Action _a;
            public Back(Action a) { _a = a; }
            public void Dispose() { _a(); }
        }
    }
}
