using System;
using System.Globalization;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The undo of a 'Save and Move Codes', which begins the season turn.
    ///
    /// The half of the act the drawing's own transaction RECORD carries: the moved codes
    /// live in Landscape's code table, which the drawing's undo never sees — so undoing the
    /// drawing's half brought the codes back while the tags stayed where the season
    /// turn had put them. This class keeps the job's code table and its tags as they stood
    /// before, and restores them when the act is undone — and again when it is redone.
    ///
    /// A code that is NEW in its move is removed BY the move, whatever the code table said
    /// before; restoring the snapshot puts it back and takes it off the drawing again, so
    /// the undone act leaves nothing waiting.
    /// </summary>
    public static class CodeUndo
    {
        /// <summary>
        /// What the current job's codes and tags were, taken before a move (null where
        /// the snapshot could not be taken)
        /// </summary>
        public static Snap Take()
        {
            // A failed snapshot returns null rather than throwing, so the move still goes ahead;
            // it simply has no undo line for its codes.
            try { return new Snap { Before = Db.SnapshotCodeState() }; }
            catch (Exception ex)
            {
                Fault.Note("CodeUndo.Take — the codes are not tied to the undo", ex);
                return null;
            }
        }

        /// <summary>
        /// Closes the snapshot: after codes say where they are NOW (done before the
        /// move's commit, while the codes table still holds the new state)
        /// </summary>
        public static void Finish(Snap s)
        {
            // Without a Before there is nothing to return to, so no After is taken and Finished
            // stays false.
            if (s == null || s.Before == null) return;
            try
            {
                // This must run before the move commits: read afterwards, After would already hold
                // whatever the commit left behind.
                s.After = Db.SnapshotCodeState();
                s.Finished = true;
            }
            catch (Exception ex)
            {
                Fault.Note("CodeUndo.Finish — the codes are not tied to the undo", ex);
            }
        }

        /// <summary>
        /// Restores the codes and the tags to undo's side (BEFORE) or redo's (AFTER). True
        /// when there was a snapshot to restore
        /// </summary>
        public static bool Apply(Snap s, bool undo)
        {
            // A snapshot that was never finished holds only one side, so neither undo nor redo may
            // restore from it.
            if (s == null || !s.Finished) return false;
            Db.RestoreCodeState(undo ? s.Before : s.After);
            return true;
        }

        /// <summary>
        /// The act it turns back: the codes' own 'Save and Move N Codes', or 'Save' where
        /// nothing was moved.
        /// </summary>
        public static string ActName(int moved)
        {
            // Zero or a negative count is named plain "Save". One code gives "Save and Move 1
            // Code", three give "Save and Move 3 Codes".
            if (moved <= 0) return "Save";
            return "Save and Move " + moved.ToString(CultureInfo.InvariantCulture) + " Code"
                + (moved == 1 ? "" : "s");
        }

        /// <summary>
        /// The words one Undo says back — said both ways round, since Undo and
        /// Redo run the same set.
        /// </summary>
        public static string FootWords(int moved)
        {
            return ActName(moved) + " — one Ctrl+Z puts the codes and the tags back.";
        }

        /// <summary>
        /// The codes' own line in the jobpad's undo, so one Ctrl+Z names the act it takes
        /// back. Undo and Redo run the same pair.
        /// </summary>
        public static ActUndo.Act ActOf(Snap s)
        {
            // A null or unfinished snapshot gives no undo line at all, so Ctrl+Z never names an
            // act it cannot turn back.
            if (s == null || !s.Finished) return null;
            string act = ActName(s.Moved);
            return ActUndo.Make(
                act + " undone: the codes, the schedule and the tags are back as they were.",
                act + " redone: the codes, the schedule and the tags moved again.",
                (undo) => Apply(s, undo));
        }

        /// <summary>
        /// Moved is set by the caller. Before and After are filled only by Take and Finish, and
        /// Finished is true only once both hold.
        /// </summary>
        public sealed class Snap
        {
            public int Moved;
            internal Db.JobSnapshot Before;
            internal Db.JobSnapshot After;
            public bool Finished;
        }
    }
}
