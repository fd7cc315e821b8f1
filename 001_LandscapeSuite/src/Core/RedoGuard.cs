using System;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Tracks whether AutoCAD's redo is still reachable after an undo.
    /// U/UNDO/REDO/MREDO arm the hold. Any other drawing command lifts it.
    /// View commands such as ZOOM pass through untouched.
    /// While the hold is armed, a toll that would end redo is withheld.
    /// Poke re-presses that toll once the hold lifts.
    /// </summary>
    public static class RedoGuard
    {
        static bool _armed, _withheld, _afterUndo;
        static string _suiteCmd;
        static bool _armedInside;
        public static event Action Changed;
        static void Tell() { var h = Changed; if (h != null) try { h(); } catch { } }

        /// <summary>Is the redo hold armed right now? (the dock's Redo button)</summary>
        public static bool Armed { get { return _armed; } }

        /// <summary>A command has begun: undo commands arm the hold, other drawing commands lift it.</summary>
        public static void Saw(string globalCommandName)
        {
            // Names arrive with leading underscores, dots or apostrophes and in any case;
            // stripping them lets "_.undo" and "UNDO" compare equal.
            var c = Bare(globalCommandName);
            // Empty names and those starting with '#' or '(' are ignored entirely: they neither
            // arm nor lift the hold.
            if (c.Length == 0 || c[0] == '#' || c[0] == '(') return;
            if (IsUndoFamily(c))
            {
                // The suite's own walk-back neither arms nor lifts the hold.
                if (SuiteUndoNow()) return;
                var was = _armed;
                _armed = true;
                // REDO or MREDO alone never sets the after-undo flag; they only keep one that an
                // earlier U or UNDO already set.
                _afterUndo = (c != "REDO" && c != "MREDO") || _afterUndo;
                // An undo inside a running suite command: that command's end lifts the hold.
                if (_suiteCmd != null) _armedInside = true;
                // Changed fires only on the transition to armed, so repeated undos do not
                // re-notify.
                if (!was) Tell();
                return;
            }
            // ZOOM and other view commands do not consume AutoCAD's redo stack.
            if (Transparent(c)) return;
            // Clearing the queued mark here means a queued walk-back that never ran cannot make a
            // later user undo look like the suite's own.
            _queuedAt = 0;                  // a drawing command: the next undo is a fresh walk-back
            // Only LS-prefixed commands are remembered, so Ended can lift the hold when that same
            // command finishes.
            if (c.StartsWith("LS", StringComparison.Ordinal)) _suiteCmd = c;
            Lift();
        }

        static string Bare(string globalCommandName)
            => (globalCommandName ?? "").Trim().TrimStart('_', '.', '\'').ToUpperInvariant();

        /// <summary>
        /// Disarm the hold. A withheld toll is re-pressed through Poke.
        /// </summary>
        static void Lift()
        {
            _armedInside = false;
            if (_armed)
            {
                _armed = false;
                // The flag is cleared before Poke runs, so a Poke that calls Holds again is not
                // lost, and a throwing Poke still lets Tell run.
                if (_withheld) { _withheld = false; var p = Poke; if (p != null) { try { p(); } catch { } } }
                Tell();
            }
        }

        static bool IsUndoFamily(string c) => c == "U" || c == "UNDO" || c == "REDO" || c == "MREDO";

        sealed class SuiteMark : IDisposable { bool _done;
            public void Dispose() { if (_done) return; _done = true; if (_suiteDepth > 0) _suiteDepth--; } }

        static int _suiteDepth, _suiteAt;
        // A queued walk-back undo, marked by its start time (0 = none).
        static int _queuedAt;
        public const int SuiteMarkMaxMs = 15000;

        /// <summary>Mark a _.UNDO sent by the suite as its own walk-back, with a safety window so an AutoCAD that never re-reports cannot hold it open.</summary>
        public static IDisposable SuiteUndo()
        {
            _suiteDepth++;
            _suiteAt = Environment.TickCount;
            return new SuiteMark();
        }

        /// <summary>Mark an UNDO that is queued to run later as the suite's own walk-back.</summary>
        public static void SuiteUndoQueued()
        {
            _queuedAt = Environment.TickCount;
            // TickCount can be exactly 0, and 0 means "none" here; 1 keeps the mark set.
            if (_queuedAt == 0) _queuedAt = 1;
        }

        /// <summary>True while the suite's own walk-back undo is under way, within the safety window.</summary>
        public static bool SuiteUndoNow()
        {
            var n = Environment.TickCount;
            // The subtraction stays correct across TickCount wrap-around, since the int difference
            // wraps too.
            if (_suiteDepth > 0 && n - _suiteAt < SuiteMarkMaxMs) return true;
            // Once the window has passed, unreleased marks are dropped so a missing Dispose cannot
            // hold the suite state forever.
            if (_suiteDepth > 0) _suiteDepth = 0;
            if (_queuedAt != 0 && n - _queuedAt < SuiteMarkMaxMs) return true;
            _queuedAt = 0;
            return false;
        }

        /// <summary>A command has ended. When the suite command that saw the undo ends, release the hold.</summary>
        public static void Ended(string globalCommandName)
        {
            var c = Bare(globalCommandName);
            if (c.Length == 0) return;
            // Undo commands are not the end of the command that armed the hold.
            if (IsUndoFamily(c))
            {
                // With no open SuiteUndo scope, the end of an undo consumes the queued mark, so it
                // covers only one walk-back.
                if (_suiteDepth == 0) _queuedAt = 0;
                return;
            }
            // Ended for any other command, including view commands, leaves the hold alone.
            if (_suiteCmd == null || c != _suiteCmd) return;
            _suiteCmd = null;           // one CommandEnded per command
            // The hold lifts here only if the undo happened inside this command; otherwise the
            // next drawing command lifts it.
            if (_armedInside) Lift();
        }

        /// <summary>
        /// A command that would pay a toll calls this. When the hold is armed, the toll
        /// is withheld until the hold lifts.
        ///
        /// Returns true when the toll is held.
        /// </summary>
        public static bool Holds()
        {
            if (!_armed) return false;
            // Remembering that a toll was refused lets Lift re-press it through Poke exactly once.
            _withheld = true;
            return true;
        }

        /// <summary>
        /// Drop the hold, any withheld toll and all walk-back marks.
        /// </summary>
        public static void Reset()
        {
            var was = _armed;
            _armed = false;
            _withheld = false;
            _afterUndo = false;
            ClearSuite();
            if (was) Tell();
        }

        /// <summary>
        /// Drop the walk-back marks only; shared by Reset and ResetForTests.
        /// </summary>
        static void ClearSuite()
        {
            _armedInside = false;
            _suiteCmd = null;
            _queuedAt = 0;
            _suiteDepth = 0;
        }

        /// <summary>True once after an undo, when the hold is no longer armed.</summary>
        public static bool TakeAfterUndo()
        {
            // While still armed this returns false and keeps the flag, so the caller sees it on
            // the first call after the lift.
            if (_armed || !_afterUndo) return false;
            _afterUndo = false;
            return true;
        }

        public static Action Poke;          // re-presses the withheld toll when the hold lifts

        public const string WaitWords = "Undone: the numbers follow at your next command (so REDO stays possible).";

        /// <summary>True for view commands, which do not touch AutoCAD's redo history.</summary>
        public static bool IsViewCommand(string globalCommandName)
        {
            var c = (globalCommandName ?? "").Trim().TrimStart('_', '.', '\'').ToUpperInvariant();
            return c.Length > 0 && Transparent(c);
        }

        // ZOOM, PAN and 3D navigation report the active command while they
        // do not use AutoCAD's redo history.
        static bool Transparent(string c)
            => c.StartsWith("ZOOM", StringComparison.Ordinal)
            || c.StartsWith("PAN", StringComparison.Ordinal)
            || c.StartsWith("REGEN", StringComparison.Ordinal)
            || c.StartsWith("REDRAW", StringComparison.Ordinal)
            || c.StartsWith("3DORBIT", StringComparison.Ordinal)
            || c.StartsWith("NAVSWHEEL", StringComparison.Ordinal)
            || c == "VIEW"
            || c == "LSSHOWIT"
            || c == "INTELLIZOOM"
            || c == "INTELLIPAN"
            || c == "3DPAN" || c == "3DZOOM" || c == "3DFORBIT" || c == "3DCORBIT" || c == "3DSWIVEL" || c == "3DDISTANCE" || c == "STEERINGWHEEL" || c == "STEERINGWHEELS";

        /// <summary>For tests: back to the cold state.</summary>
        internal static void ResetForTests()
        {
            _armed = _withheld = _afterUndo = false;
            ClearSuite();
        }
    }
}
