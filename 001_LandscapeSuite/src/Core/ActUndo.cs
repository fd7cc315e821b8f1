using System;

namespace LandscapeSuite.Core
{
    /// <summary>Undo and redo for data that lives outside the drawing:
    /// an Act carries the words for its undo and its redo and the hook
    /// that applies the change to the project's data.</summary>
    public static class ActUndo
    {
        /// <summary>One use — its words and the work behind it.
        /// Apply takes TRUE to be UNDONE, FALSE to be REDONE, the returned
        /// bool saying whether the data followed.</summary>
        public sealed class Act
        {
            public string Pid = "";
            public string UndoWords = "";
            public string RedoWords = "";
            internal Func<bool, bool> Apply;
        }

        /// <summary>Makes an Act for the current project; null without a hook.</summary>
        public static Act Make(string undoWords, string redoWords, Func<bool, bool> apply)
        {
            // With no hook there is nothing to undo, so no Act is made and callers must handle
            // null.
            if (apply == null) return null;
            string pid = "";
            // When no project is open, or the lookup fails, Pid is "", and the Act then runs only
            // while no project is open.
            try { var p = LandscapeSuite.Data.Db.GetCurrentProject(); pid = p != null ? p.Id ?? "" : ""; }
            catch (Exception ex) { Fault.Note("ActUndo.Make", ex); }
            return new Act { Pid = pid, UndoWords = undoWords ?? "", RedoWords = redoWords ?? "", Apply = apply };
        }

        /// <summary>Raised after an Act was applied, so open windows follow it.</summary>
        public static event Action<Act, bool> Followed;   // undone | redone

        /// <summary>Applies the Act when its project is still the current one.</summary>
        public static bool Run(Act a, bool undo)
        {
            if (a == null || a.Apply == null) return false;
            try
            {
                var p = LandscapeSuite.Data.Db.GetCurrentProject();
                string cur = p != null ? p.Id ?? "" : "";
                // The Act is applied only to the project it was made for; after a switch the undo
                // is recorded but the data is left untouched.
                if (!string.Equals(cur, a.Pid, StringComparison.Ordinal))
                {
                    Fault.Act("ActUndo — not " + (undo ? "undone" : "redone")
                        + " in the project's data: another project is open now ("
                        + (undo ? a.UndoWords : a.RedoWords) + ")");
                    return false;
                }
                bool ok = a.Apply(undo);
                Fault.Act("ActUndo — " + (undo ? a.UndoWords : a.RedoWords));
                // The handler is copied first so a window unsubscribing on another thread cannot
                // null it between the check and the call.
                var followed = Followed;
                if (followed != null)
                    try { followed(a, undo); }
                    catch (Exception ex) { Fault.Note("ActUndo — a window did not follow the undo", ex); }
                // Followed is raised even when Apply returns false; the result is still passed
                // back to the caller.
                return ok;
            }
            catch (Exception ex)
            {
                // A throw from Apply is logged and reported as false, so an undo in the drawing is
                // never stopped by the project's data.
                Fault.Note("ActUndo.Run — the project's data did not follow the " + (undo ? "undo" : "redo"), ex);
                return false;
            }
        }
    }
}
