/*
 * Counts database calls, thumbnail renders, decodes, code-context computations and picture asks in
 * process-wide counters, and times named stretches of work. A caller wraps work in a using block
 * on Watch. The Scope snapshots three of the counters when made. On Dispose it logs the elapsed
 * time and how far each of those counters moved, but only when the perf_log setting allows.
 */
using System;
using System.Diagnostics;
using System.Threading;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Core
{
    public static class Perf
    {
        /// <summary>
        /// -1 means not yet read. The setting is read once and kept, so later changes to it are not
        /// seen by this process.
        /// </summary>
        private static int _on = -1;
        public static bool On
        {
            get
            {
                if (_on < 0)
                {
                    // A missing setting counts as on, and so does a failed read. Only exactly "0"
                    // turns logging off.
                    try { _on = (Db.GetSetting("perf_log") ?? "1") != "0" ? 1 : 0; }
                    catch { _on = 1; }
                }
                return _on == 1;
            }
        }

        private static int _db, _thumbs, _decodes, _codeCtx, _pictureAsks;
        public static int DbCount { get { return _db; } }
        public static int DecodeCount { get { return _decodes; } }
        public static void CountDb() { Interlocked.Increment(ref _db); }
        public static void CountThumbRender() { Interlocked.Increment(ref _thumbs); }
        public static void CountDecode() { Interlocked.Increment(ref _decodes); }
        /// <summary>How many code-context computations were counted.</summary>
        public static int CodeCtxCount { get { return _codeCtx; } }
        /// <summary>How many picture asks were counted.</summary>
        public static int PictureAskCount { get { return _pictureAsks; } }
        public static void CountCodeCtx() { Interlocked.Increment(ref _codeCtx); }
        public static void CountPictureAsk() { Interlocked.Increment(ref _pictureAsks); }

        public static Scope Watch(string what)
        {
            return new Scope(what);
        }

        public sealed class Scope : IDisposable
        {
            private readonly string _what;
            private readonly Stopwatch _sw;
            private readonly int _db0, _th0, _dec0;
            public int Items;
            public string Note;
            internal Scope(string what)
            {
                _what = what;
                // The deltas come from shared counters, so anything counted on other threads
                // during the scope is included too. For example, _db at 40 here and 47 at Dispose
                // logs "7 db".
                _db0 = _db; _th0 = _thumbs; _dec0 = _decodes;
                _sw = Stopwatch.StartNew();
            }
            public void Dispose()
            {
                _sw.Stop();
                var db = _db - _db0; var th = _thumbs - _th0; var dec = _decodes - _dec0;
                try
                {
                    // The stopwatch stops before this check. Any failure while logging is
                    // swallowed, so Dispose never throws.
                    if (!Perf.On) return;
                    var msg = "perf › " + _what + ": " + _sw.ElapsedMilliseconds + " ms · " +
                              Items + " items · " + db + " db · " + th + " thumbs RENDERED · " + dec + " decoded";
                    if (!string.IsNullOrEmpty(Note)) msg += " (" + Note + ")";
                    HatchTagLog.Line(msg);
                }
                catch { }
            }
        }
    }
}
