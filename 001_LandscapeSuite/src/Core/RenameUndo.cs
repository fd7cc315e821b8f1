using System;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>LSRENAME: give a variant's hatch colour to another variant.

    /// Two rows change and nothing else may: the renamed variant is gone from the legend, and the
    /// one that has it now owns a colour that was somebody else's.  So the rename is one command:
    /// both rows' before and after together.</summary>
    public static class RenameUndo
    {
        /// <summary>What the two keys pointed at before the command, taken before anything is written.</summary>
        public static Snap Take(string blockId, string oldKey, string newKey)
        {
            // Equal keys or a missing id produce no snapshot; every later step then returns early
            // on null.
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(oldKey)
                || string.IsNullOrEmpty(newKey) || string.Equals(oldKey, newKey, StringComparison.Ordinal)) return null;
            try
            {
                return new Snap
                {
                    BlockId = blockId, OldKey = oldKey, NewKey = newKey,
                    OldBefore = Db.SnapshotVariantForRename(blockId, oldKey),
                    NewBefore = Db.SnapshotVariantForRename(blockId, newKey),
                };
            }
            // A snapshot that could not be taken ties the rename to no command, and so cannot be undone at all.
            catch (Exception ex) { Fault.Note("RenameUndo.Take — the rename is not tied to the undo", ex); return null; }
        }

        /// <summary>Seal the two rows after the command's writes.</summary>
        public static void Finish(Snap s)
        {
            if (s == null) return;
            try
            {
                // These must be taken after all of the command's writes, or redo would restore a
                // half-written state.
                s.OldAfter = Db.SnapshotVariantForRename(s.BlockId, s.OldKey);
                s.NewAfter = Db.SnapshotVariantForRename(s.BlockId, s.NewKey);
                // Apply and ActOf refuse an unfinished snap, so a failed Finish leaves no undo
                // entry at all.
                s.Finished = true;
            }
            catch (Exception ex) { Fault.Note("RenameUndo.Finish — the rename is not tied to the undo", ex); }
        }

        /// <summary>Put the two rows back as they were (undo) or as this command left them (redo).</summary>
        public static bool Apply(Snap s, bool undo)
        {
            if (s == null || !s.Finished) return false;
            // Restores run in reverse order for undo and forward order for redo, so whichever row
            // is written last leaves the final state.
            if (undo) { Db.RestoreSnapshot(s.NewBefore); Db.RestoreSnapshot(s.OldBefore); }
            else      { Db.RestoreSnapshot(s.OldAfter);  Db.RestoreSnapshot(s.NewAfter);  }
            // Both notifications follow the two restores, so listeners never see just one row
            // changed.
            Db.LibraryChanged();
            CountEngine.VariantMapChanged();
            return true;
        }

        /// <summary>The undo/redo entry for the rename.</summary>
        public static ActUndo.Act ActOf(Snap s, string oldWords, string newWords)
        {
            if (s == null || !s.Finished) return null;
            return ActUndo.Make("The variant is back to " + (oldWords ?? s.OldKey) + ", its hatches with it.",
                                "The variant is " + (newWords ?? s.NewKey) + " again, its hatches with it.",
                                undo => Apply(s, undo));
        }

        /// <summary>The two rows before and after the rename.</summary>
        public sealed class Snap
        {
            internal Db.JobSnapshot OldBefore;
            internal Db.JobSnapshot NewBefore;
            internal Db.JobSnapshot OldAfter;
            internal Db.JobSnapshot NewAfter;
            public bool Finished;
            public string BlockId = "";
            public string OldKey = "";
            public string NewKey = "";
        }
    }
}
