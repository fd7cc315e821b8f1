using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    // Restoring a Scene Snapshot over drawings that may be open on this PC or another,
    // decided here so the tests get at every branch without AutoCAD behind them.
    public static class SnapshotRestore
    {
        // What the two choices for unsaved changes are called, so every place words them alike.
        public const string SaveAndRestore = "Save & Restore";
        public const string DiscardAndRestore = "Discard Changes & Restore";

        // The drawings held open on another PC, which the restore has to wait for.
        public static List<Dwg> Blocked(IEnumerable<Dwg> d)
            => (d ?? Enumerable.Empty<Dwg>()).Where(x => x != null && !x.OpenHere && (x.HeldBy ?? "").Length > 0).ToList();

        // The ones open on this PC.
        public static List<Dwg> OpenHere(IEnumerable<Dwg> d)
            => (d ?? Enumerable.Empty<Dwg>()).Where(x => x != null && x.OpenHere).ToList();

        public static List<Dwg> Unsaved(IEnumerable<Dwg> d)
            => OpenHere(d).Where(x => x.Dirty).ToList();

        // The button's words: the drawing's name when there is one, else how many.
        public static string GoWords(IList<Dwg> d)
        {
            // Unsaved changes need a choice, so the button names the save instead of the drawings.
            if (Unsaved(d).Count > 0) return SaveAndRestore;
            int n = d == null ? 0 : d.Count;
            // One drawing is named; several are counted, as in "3 Drawings".
            string what = n == 1 ? d[0].Name : n + " Drawings";
            return (OpenHere(d).Count > 0 ? "Close & Restore " : "Restore ") + what;
        }

        // The unsaved drawings a save will fail on because they are read-only, named;
        // null when there are none.
        public static string SaveRefused(IList<Dwg> d)
        {
            List<Dwg> ro = Unsaved(d).Where(x => x.ReadOnly).ToList();
            if (ro.Count == 0) return null;
            return string.Join(", ", ro.Select(x => x.Name).ToArray())
                + (ro.Count == 1 ? " is" : " are")
                + " open read-only: " + (ro.Count == 1 ? "its" : "their")
                + " changes cannot be saved — Discard Changes & Restore, or save a copy yourself first";
        }

        // What each drawing needs before it can be put back, in plain words.
        public static string NeedsLine(IList<Dwg> d)
        {
            List<string> why = new List<string>();
            foreach (Dwg x in d ?? new List<Dwg>())
            {
                if (x == null) continue;
                if (x.OpenHere) why.Add(x.Name + " is open here" + (x.Dirty ? " with changes not saved" : "") + ": closed, put back and opened again");
                else if ((x.HeldBy ?? "").Length > 0) why.Add(x.Name + " is open by " + x.HeldBy + ": it waits until closed there");
            }
            // With no entries the result is a predicate fragment that expects a subject before it.
            return why.Count == 0 ? (d != null && d.Count == 1 ? "closed on every PC — it is" : "closed on every PC — they are") : string.Join(" · ", why.ToArray());
        }

        public static string UnsavedLine(IList<Dwg> d)
        {
            List<Dwg> u = Unsaved(d);
            if (u.Count == 0) return null;
            string names = string.Join(", ", u.Select(x => x.Name).ToArray());
            return names + (u.Count == 1 ? " has" : " have") + " changes not saved. *Save & Restore* saves them first (AutoCAD's own save), so the snapshot of now keeps them; *Discard Changes & Restore* gives them up — the snapshot of now is " + (u.Count == 1 ? "its" : "their") + " last save.";
        }

        // The sequence, in the one order that works: save (when asked and needed), take
        // the snapshot of now, close the ones open here, replace, reopen, done.
        public static List<Step> Steps(IList<Dwg> d, bool save)
        {
            List<Step> order = new List<Step>();
            bool anyHere = OpenHere(d).Count > 0;
            // Saving must come before the snapshot of now, so that snapshot holds the saved
            // changes.
            if (save && Unsaved(d).Count > 0) order.Add(Step.Save);
            order.Add(Step.Snapshot);
            // Close comes after the snapshot and before Replace, because files open here cannot be
            // overwritten; Reopen follows Replace.
            if (anyHere) order.Add(Step.Close);
            order.Add(Step.Replace);
            if (anyHere) order.Add(Step.Reopen);
            order.Add(Step.Done);
            return order;
        }

        // What gets saved — the unsaved changes, when asked for; read-only ones cannot be.
        public static List<Dwg> ToSave(IList<Dwg> d, bool save)
            => save ? Unsaved(d).Where(x => !x.ReadOnly).ToList() : new List<Dwg>();

        // The order the open ones are closed and reopened in: the active drawing last, so
        // its tab ends up in front.
        public static List<Dwg> ReopenOrder(IList<Dwg> d)
            => OpenHere(d).OrderBy(x => x.Active ? 1 : 0).ToList();

        // The line the restore ends on; the parts with nothing in them are left out.
        public static string DoneLine(string snapName, IList<string> done, IList<string> notDone, string nowShown, IList<string> reopened)
            => (done != null && done.Count > 0 ? "Restored " + string.Join(", ", done.ToArray()) + " from " + snapName : "Nothing restored")
               + (nowShown != null ? " · the snapshot of now is " + nowShown : "")
               + (reopened != null && reopened.Count > 0 ? " · opened again: " + string.Join(", ", reopened.ToArray()) : "")
               + (notDone != null && notDone.Count > 0 ? " · not restored: " + string.Join("; ", notDone.ToArray()) : "");

        public enum Step { Save, Snapshot, Close, Replace, Reopen, Done }

        public sealed class Dwg
        {
            public string Path = "";
            // Whether the drawing is open on this PC.
            public bool OpenHere;
            public bool Active;
            // Who holds the drawing open elsewhere; empty when nobody does.
            public string HeldBy = "";
            public string Name => System.IO.Path.GetFileNameWithoutExtension(Path ?? "") ?? "";
            // Has anything been changed in this copy since it was opened or saved.
            public bool Dirty;
            // Opened read-only, so its changes cannot be saved.
            public bool ReadOnly;
        }
    }
}
