using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace LandscapeSuite.Core
{
    /// <summary>The actor's locks taken outside any command's undo group.
    ///
    /// Unlike the black box, the guard and the guard's judges, this is an observer: it undoes nothing
    /// and refuses nothing. It leaves an address next to evidence already on disk. The thing it is
    /// here to witness — an AutoCAD motion service re-creating a save-prompt overlay after
    /// GetLockReadWriteAsync has already succeeded — has never been caught in the act, so it is
    /// built to be caught *without* becoming the cause: every word of it is wrapped, nothing on the
    /// way up is touched, and it gives up for the session at a cap.
    ///
    /// Seam for tests: the input is the strings PAT.GlobalCommandName and MyCurrentMode hand to the
    /// WILL handler. AutoCAD is never required.</summary>
    public static class LockWitness
    {
        public const string FileName = "locks-outside.log";
        public const int ThrottleMs = 2000;
        public const int MaxLines = 400;

        static readonly object Gate = new object();
        static readonly Dictionary<string, int> LastAt = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> HeldBack = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly HashSet<string> Crumbed = new HashSet<string>(StringComparer.Ordinal);
        static int _lines;
        static bool _closed;

        /// <summary>A lock put onto the document that nothing we did put there. "#" is the one true
        /// global name ("DOCUMENT LOCKED TO GLOBAL WRITE (#)"), and the mode check keeps mere
        /// selection motion from counting.</summary>
        public static bool IsOutside(string globalCommandName, string myCurrentMode)
        {
            // Only the exact "#" counts after trimming; a null name is treated as empty and so is
            // never outside.
            if ((globalCommandName ?? "").Trim() != "#") return false;
            string m = (myCurrentMode ?? "").Trim();
            // An empty mode or "NotLocked" (in any case) means no lock is held, so neither is
            // reported.
            return m.Length > 0 && !string.Equals(m, "NotLocked", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Between commands Redo is normally dead already, so those lines are noise. Worth a
        /// line when a lock arrives after an undo (REDO killed) or holds as Write at all — "Write" is
        /// what a sketch command holds and it is nameless to the redo stack.</summary>
        public static bool Worth(string myCurrentMode, bool afterUndo)
        {
            // After an undo, any lock at all is worth a line, whatever its mode.
            if (afterUndo) return true;
            // This is a substring test, so any mode whose name contains "Write" in any case
            // qualifies.
            return (myCurrentMode ?? "").Trim().IndexOf("Write", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Who put the lock there: the first frames of the taking stack that are ours, past
        /// the witness itself and the pending-purge worker (the worker's name across versions).
        /// Frames are class names without the namespace — analysis reads the suite's names and
        /// nothing else, and dropping the namespace keeps the file narrow.</summary>
        public static string CallerOf(IList<string> frames, int max = 4)
        {
            // A null list gives "?", which is not the same as a list with no suite frames in it.
            if (frames == null) return "?";
            var sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (var f in frames)
            {
                if (string.IsNullOrEmpty(f)) continue;
                if (!f.StartsWith("LandscapeSuite.", StringComparison.Ordinal)) continue;
                if (f.StartsWith("LandscapeSuite.Core.LockWitness", StringComparison.Ordinal)) continue;
                if (f.StartsWith("LandscapeSuite.UI.SuitePalette.<", StringComparison.Ordinal)) continue;
                if (f.StartsWith("LandscapeSuite.UI.SuitePalette+<", StringComparison.Ordinal)) continue;
                // Frames inside UndoGroup are the wrapper dressing every group — the guard's own
                // Abort() lock is its very next frame and it says nothing but that. Dropped
                // only from the head of a stack: once a real caller is named, the rest stays.
                if (n == 0 && f.StartsWith("LandscapeSuite.Core.UndoGroup.", StringComparison.Ordinal)) continue;
                if (sb.Length > 0) sb.Append(" < ");
                // The prefix is cut, so "LandscapeSuite.Core.Foo.Bar" is written as
                // "Core.Foo.Bar".
                sb.Append(f.Substring("LandscapeSuite.".Length));
                if (++n >= max) break;
            }
            // A stack that holds no suite frame is still recorded, named as coming from outside
            // the suite.
            return n > 0 ? sb.ToString() : "(no suite frame: AutoCAD or another add-in)";
        }

        public static void Saw(string globalCommandName, string myCurrentMode, string docName)
        {
            try
            {
                if (!IsOutside(globalCommandName, myCurrentMode)) return;
                // The guard's state is read once and then used both for the worth test and for the
                // line, so the two always agree.
                bool guard = RedoGuard.Armed;
                if (!Worth(myCurrentMode, guard)) return;

                var frames = new List<string>();
                try
                {
                    // Name only, no file/line: a release build must neither pay for source-line
                    // resolution nor depend on a private PDB reader existing.
                    var st = new StackTrace(1, false).GetFrames();
                    if (st != null)
                        foreach (var sf in st)
                        {
                            var m = sf.GetMethod();
                            if (m == null || m.DeclaringType == null) continue;
                            frames.Add((m.DeclaringType.FullName ?? "?") + "." + m.Name);
                            // The list stops at 41 frames, which is far more than CallerOf's four
                            // ever needs.
                            if (frames.Count > 40) break;
                        }
                }
                catch { }
                Record(CallerOf(frames), myCurrentMode, guard, docName, globalCommandName);
            }
            catch { }
        }

        static void Record(string caller, string mode, bool guard, string docName, string cmd)
        {
            // TickCount wraps about every 24.9 days; the now - last >= 0 test below treats a
            // negative gap as not throttled instead of holding a key back for that long.
            int now = Environment.TickCount;
            int held = 0;
            bool crumb;
            string line;
            lock (Gate)
            {
                if (_closed) return;
                // The throttle is kept per caller and mode, so one noisy caller cannot hide
                // another.
                string key = caller + "|" + mode;
                if (LastAt.TryGetValue(key, out int last) && now - last >= 0 && now - last < ThrottleMs)
                {
                    HeldBack.TryGetValue(key, out int c);
                    HeldBack[key] = c + 1;
                    return;
                }
                LastAt[key] = now;
                HeldBack.TryGetValue(key, out held);
                // The held-back count is taken into this line and then reset, so each line reports
                // only the sightings suppressed since the previous line.
                HeldBack[key] = 0;
                crumb = Crumbed.Add(key);
                // Line 401 is still written, but with its caller replaced by the closing notice;
                // after it, every call returns at the _closed check.
                if (++_lines > MaxLines)
                {
                    _closed = true;
                    caller = "(witness closed: " + MaxLines + " lines this session)";
                }
            }

            // The line is built outside the lock, so the file write never holds Gate.
            line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                 + "  " + (mode ?? "?")
                 + (guard ? " · AFTER AN UNDO (REDO killed)" : "")
                 + " · " + cmd + " · " + SafeName(docName) + " · " + caller
                 + (held > 0 ? " · +" + held + " more in the last " + (ThrottleMs / 1000) + " s" : "")
                 + "\n";
            try
            {
                var d = Fault.Folder;
                if (d != null)
                {
                    var path = Path.Combine(d, FileName);
                    // The header is written only when the file is created, ahead of its first
                    // line.
                    if (!File.Exists(path))
                        line = "LANDSCAPE SUITE — DOCUMENT LOCKS TAKEN OUTSIDE A COMMAND (redolive, 3 Nov 2026)\n"
                             + "A write lock here is one nameless Ctrl+Z step; any lock after an undo kills REDO. "
                             + "One line per caller every " + (ThrottleMs / 1000) + " s.\n" + line;
                    // UTF8Encoding(false) writes no byte-order mark, so appending never puts one
                    // in the middle of the file.
                    File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
                }
            }
            catch { }
            // A first sighting of a caller is enough reason to decorate the black box when it is
            // armed; later sightings change nothing worth rewriting for.
            if (crumb)
                try { Fault.Act("lock outside a command · " + (mode ?? "?") + (guard ? " after U" : "") + " · " + caller); }
                catch { }
        }

        static string SafeName(string p)
        {
            try { return string.IsNullOrEmpty(p) ? "?" : Path.GetFileName(p); }
            catch { return "?"; }
        }

        /// <summary>Tests only: AutoCAD's document collection is not available outside the editor.</summary>
        internal static void ResetForTests()
        {
            // Without this reset, a cap or throttle reached in one test would carry over into the
            // next.
            lock (Gate) { LastAt.Clear(); HeldBack.Clear(); Crumbed.Clear(); _lines = 0; _closed = false; }
        }
    }
}
