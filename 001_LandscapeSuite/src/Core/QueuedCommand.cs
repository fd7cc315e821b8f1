using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace LandscapeSuite.Core
{
    /// <summary>The line the menu queued is not the line the document starts.</summary>
    public static class QueuedCommand
    {
        /// <summary>Ticks with no further start after which the line is the document's.</summary>
        public const int QuietMs = 500;

        /// <summary>The longest a mark may stand without a start arriving.</summary>
        public const int PendingMaxMs = 2000;

        private static int _at;
        private static bool _ever;

        /// <summary>The mark is still waiting for its start.</summary>
        private static bool _pending;

        private static bool _hooked;

        /// <summary>Marks a queued line: the window opens now and waits for its start.</summary>
        public static void Mark()
        {
            // The mark's time goes on the shared host tick, so the window can be read against
            // Environment.TickCount.
            _at = Environment.TickCount;
            _ever = true;
            _pending = true;
            // Marking also hooks the host, at most once per process, so that a started command can
            // close the pending leg.
            Hook();
        }

        /// <summary>
        /// This marks like Mark and always answers true.
        /// </summary>
        public static bool Marked() { Mark(); return true; }

        /// <summary>True while the last mark is recent enough to still be its own line.</summary>
        public static bool Recent() { return RecentFor(Environment.TickCount, _at, _ever, _pending); }

        /// <summary>How many more ticks the window stands: 0 once it has closed.</summary>
        public static int MsLeft() { return MsLeftFor(Environment.TickCount, _at, _ever, _pending); }

        /// <summary>The window, pure: closed by the silence, or — for a mark still waiting for its start — by the longer of that and the pending ceiling.</summary>
        public static bool RecentFor(int nowTick, int markTick, bool ever, bool pending) { return MsLeftFor(nowTick, markTick, ever, pending) > 0; }

        /// <summary>The ticks a mark still stands, pure; 0 when it does not.</summary>
        public static int MsLeftFor(int nowTick, int markTick, bool ever, bool pending)
        {
            if (!ever) return 0;
            int elapsed = nowTick - markTick;
            // A now before the mark is read as closed. So is a gap past int range, about 24.9
            // days, since the tick subtraction wraps.
            if (elapsed < 0) return 0;
            // For example, a mark at 1000 read at 1300 leaves 200 ticks. If it is still pending,
            // max(200, 1700) leaves 1700. By 2600 both legs are spent, so it reads 0.
            int left = QuietMs - elapsed;
            if (pending) left = Math.Max(left, PendingMaxMs - elapsed);
            return left > 0 ? left : 0;
        }

        /// <summary>A command the host started: the line the mark queued is no longer queued.</summary>
        internal static void Started() { _pending = false; }

        private static void Hook()
        {
            // The flag is set before subscribing and cleared on failure, so a failed hook is tried
            // again on the next Mark.
            if (_hooked) return;
            _hooked = true;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.DocumentLockModeChanged
                    += delegate(object s, Autodesk.AutoCAD.ApplicationServices.DocumentLockModeChangedEventArgs e)
                    {
                        try
                        {
                            string name = e == null ? null : e.GlobalCommandName;
                            // An empty name, or one beginning with '#', is not taken as a start.
                            // Only a real name clears the pending leg.
                            if (!string.IsNullOrEmpty(name) && name[0] != '#') Started();
                        }
                        catch { }
                    };
            }
            catch { _hooked = false; /* the silence still stands alone */ }
        }
    }
}
