using System;
using System.Threading;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The suite's own reading of a drawing, marked while it lasts, so the watchers that listen
    /// to a drawing's object events (the live count, the sheet watch, the dirty marks) know the
    /// events are the suite's own and leave them alone.
    /// </summary>
    public static class SuiteReading
    {
        private static int _open;

        /// <summary>Whether a suite read is in progress.</summary>
        public static bool Active { get { return Volatile.Read(ref _open) > 0; } }

        /// <summary>Marks a read; disposing the mark ends it. Reads nest.</summary>
        public static IDisposable Begin()
        {
            Interlocked.Increment(ref _open);
            return new Mark();
        }

        private sealed class Mark : IDisposable
        {
            private int _done;
            public void Dispose()
            {
                // A mark ends its read once, however often it is disposed.
                if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref _open);
            }
        }
    }
}
