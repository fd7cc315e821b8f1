/*
 * Gathers what each drawing is doing now (open here, in front, unsaved, held by another seat, size
 * and last save) and turns that into the "taken as" wording a snapshot records. ByHand and
 * Automatic each build a Snapshots.Request from the project's folder and file, the stored date
 * form and the drawings, then hand it to Snapshots.Take. BeforeWrite runs Automatic first and
 * gives every drawing the snapshot did not cover a BackupShelves copy instead. Counts come from a
 * live walk of the drawing in front when that matches its saved file, and from the stored counts
 * otherwise. The date form and recent reasons live as Db settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // Taking a snapshot of drawings: what each drawing is doing right now, a reason, and the
    // request handed to Snapshots, which does the copying.
    public static class SnapshotTake
    {
        /// <summary>
        /// One drawing's situation at the moment States ran; Bytes and Saved keep their defaults
        /// when the file cannot be read, and HeldBy stays empty unless another seat holds it.
        /// </summary>
        public sealed class State
        {
            public string Path;
            public bool OpenHere, Active, Changed;
            public long Bytes;
            public DateTime Saved;
            public string HeldBy = "";
        }

        // What is in front of the user for each file named.
        public static List<State> States(IEnumerable<string> paths)
        {
            var list = new List<State>();
            // The front drawing's saved path is read once, before the loop, so every path is
            // compared against the same document; any failure leaves it null, and then no drawing
            // is marked Active.
            string doc = null;
            try { Document d = Application.DocumentManager.MdiActiveDocument; doc = d == null ? null : DrawingPath.Saved(d.Name); }
            catch { doc = null; }

            // A null sequence gives an empty list, and empty entries are skipped, so the result
            // can be shorter than what was passed in.
            foreach (string p in paths ?? new List<string>())
            {
                if (string.IsNullOrEmpty(p)) continue;
                var s = new State { Path = p };
                try
                {
                    var fi = new FileInfo(p);
                    // A missing file keeps Bytes at 0 and Saved at DateTime.MinValue.
                    if (fi.Exists) { s.Bytes = fi.Length; s.Saved = fi.LastWriteTime; }
                }
                catch { }
                try { s.OpenHere = DrawingFactsReader.OpenDocFor(p) != null; } catch { s.OpenHere = false; }
                s.Active = s.OpenHere && doc != null && XrefPaths.SamePath(doc, p);
                // DBMOD describes only the drawing in front, so Changed is read for the active
                // drawing alone and stays false for all others.
                if (s.Active) s.Changed = ActiveChanged();
                // Only drawings not open here are checked for another holder; the name comes from
                // the .dwl beside the drawing, falling back to "another seat" when none is named
                // or the check throws.
                if (!s.OpenHere)
                    try { if (SafeDwg.HeldElsewhere(p)) s.HeldBy = DrawingFactsReader.HolderFromDwlPublic(Path.ChangeExtension(p, ".dwl")) ?? "another seat"; }
                    catch { s.HeldBy = "another seat"; }
                list.Add(s);
            }
            return list;
        }

        // A version's count for one drawing.
        public static List<Data.DrawingCountRow> CountsFor(string path) { return CountsFor(path, false); }

        // The drawing in front is counted afresh when asked to, or when it has not changed since it was
        // last saved; everything else is read from the stored counts.
        public static List<Data.DrawingCountRow> CountsFor(string path, bool now)
        {
            if (string.IsNullOrEmpty(path)) return new List<Data.DrawingCountRow>();
            // Live rows are labelled with the scanner's listed spelling, so they line up with how
            // the drawing is listed elsewhere.
            string listed = DrawingScanner.ListedSpelling(path) ?? path;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                string inFront = doc == null ? null : DrawingPath.Saved(doc.Name);
                // The live walk is used only for the drawing in front, and only when forced or
                // when DBMOD is clear, so by default the count matches the file on disk rather
                // than unsaved edits.
                if (inFront != null && XrefPaths.SamePath(inFront, path) && (now || !ActiveChanged()))
                {
                    var rows = LiveCount.Rows();
                    // An empty live walk falls through to the stored counts.
                    if (rows != null && rows.Count > 0)
                        return DrawingScanner.ToSnapshotRows(listed, rows, null);
                }
            }
            catch (System.Exception e) { Fault.Note("SnapshotTake.CountsFor — the drawing in front was not walked", e); }
            // The reader is also called with null by StoredCounts, for its last pass over every
            // stored row.
            return StoredCounts(path, listed, p => Db.GetDrawingCounts(p));
        }

        // The stored counts for a drawing, however its name was spelled: the listed spelling first,
        // then the path as handed over, then every stored row that is the same file. Nothing stored
        // is changed.
        public static List<Data.DrawingCountRow> StoredCounts(string path, string listed,
            Func<string, List<Data.DrawingCountRow>> read)
        {
            // With no listed spelling, the first read uses the path as handed over.
            var got = read(listed ?? path) ?? new List<Data.DrawingCountRow>();
            if (got.Count > 0) return got;
            // The path as handed over gets its own read only when its spelling differs from the
            // listed one.
            if (!string.Equals(listed, path, StringComparison.Ordinal))
            {
                got = read(path) ?? new List<Data.DrawingCountRow>();
                if (got.Count > 0) return got;
            }
            // The last pass compares normalised keys, so any spelling of the same file matches; a
            // path without a key yields an empty list.
            string key = DrawingPath.Key(path);
            var found = new List<Data.DrawingCountRow>();
            if (key == null) return found;
            foreach (var r in read(null) ?? new List<Data.DrawingCountRow>())
                if (r != null && string.Equals(DrawingPath.Key(r.Path), key, StringComparison.Ordinal))
                    found.Add(r);
            return found;
        }

        // Whether the drawing in front has unsaved changes, read from DBMOD and never cleared here.
        public static bool ActiveChanged()
        {
            // A read failure counts as changed, so callers treat an unreadable state as unsaved.
            try { return Convert.ToInt32(Application.GetSystemVariable("DBMOD")) != 0; }
            catch { return true; }
        }

        // The drawing in front reads DBMOD; any other open drawing asks its document whether it is saved.
        public static bool Dirty(Document doc)
        {
            try
            {
                // A missing document counts as dirty.
                if (doc == null) return true;
                Document act = Application.DocumentManager.MdiActiveDocument;
                if (act != null && ReferenceEquals(act, doc)) return ActiveChanged();
                // Other open drawings are asked through the COM document's Saved property; no COM
                // object, or any failure, counts as dirty.
                object dyn = doc.GetAcadDocument();
                if (dyn == null) return true;
                dynamic aDoc = dyn;
                return !(bool)aDoc.Saved;
            }
            catch { return true; }
        }

        public static List<SnapshotRestore.Dwg> RestoreStates(IEnumerable<string> paths)
        {
            var list = new List<SnapshotRestore.Dwg>();
            foreach (State s in States(paths))
            {
                var d = new SnapshotRestore.Dwg
                {
                    Path = s.Path,
                    OpenHere = s.OpenHere,
                    Active = s.Active,
                    HeldBy = s.HeldBy ?? ""
                };
                // Dirty and ReadOnly are read only for drawings open here; closed ones keep false
                // for both.
                if (s.OpenHere) { Document doc = null; try { doc = DrawingFactsReader.OpenDocFor(s.Path); } catch { doc = null; } d.Dirty = Dirty(doc); try { d.ReadOnly = doc != null && doc.IsReadOnly; } catch { d.ReadOnly = false; } }
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Runs QSAVE on the drawing in front and reports success only if DBMOD is clear
        /// afterwards; no document or a failed command returns false.
        /// </summary>
        public static bool SaveActive()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            try { doc.Editor.Command("_.QSAVE"); }
            catch (Exception e) { Fault.Note("SnapshotTake.SaveActive — QSAVE did not run; the last save is taken", e); return false; }
            return !ActiveChanged();
        }

        public static string TakenAs(State s, bool savedNow)
        {
            // A held drawing is checked first, and since HeldBy is set only for drawings not open
            // here, the open branches never see one. "saved now" needs both the caller's save and
            // the drawing being in front; any other open drawing is "last save".
            if (s == null) return "closed";
            if (s.HeldBy.Length > 0) return "as saved " + s.Saved.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) + " by " + s.HeldBy;
            if (s.OpenHere) return savedNow && s.Active ? "saved now" : "last save";
            return "closed";
        }

        // Everything a snapshot of the set needs to know about the project: the folder, the project id,
        // and where the project file lives and is named now.
        public static bool Project(out string folder, out string pid, out string projectFrom, out string projectName)
        {
            // Every output is cleared first; a false return can still carry pid when the project
            // has no file.
            folder = pid = projectFrom = projectName = null;
            try
            {
                pid = Db.CurrentProjectId();
                string pf = Db.ProjectFileOf(pid);
                if (string.IsNullOrEmpty(pf)) return false;
                folder = Path.GetDirectoryName(pf);
                // The copy is taken from the live file while keeping the project file's own name.
                projectFrom = Db.LiveFileOf(pid);
                projectName = Path.GetFileName(pf);
                return !string.IsNullOrEmpty(folder);
            }
            catch (Exception e) { Fault.Note("SnapshotTake.Project", e); return false; }
        }

        public static string DateForm()
        {
            // An unset or unreadable setting falls back to the first of SnapshotNames.DateForms.
            try { return Db.GetSetting("snap_date_form") ?? SnapshotNames.DateForms[0]; }
            catch { return SnapshotNames.DateForms[0]; }
        }

        public static void SetDateForm(int index)
        {
            // An out-of-range index stores the first form.
            if (index < 0 || index >= SnapshotNames.DateForms.Length) index = 0;
            try { Db.SetSetting("snap_date_form", SnapshotNames.DateForms[index]); }
            catch (Exception e) { Fault.Note("SnapshotTake.SetDateForm", e); }
        }

        // The reasons already used, so the next snapshot can be given its reason again without retyping it.
        public static List<string> Recent()
        {
            // An unreadable setting gives an empty list.
            try { return SnapshotNames.SplitRecent(Db.GetSetting("snap_recent_reasons")); }
            catch { return new List<string>(); }
        }

        // Taking one by hand; each drawing's state is judged here, once.
        public static Snapshots.Snap ByHand(List<string> drawings, bool wholeSet, bool projectFile, string reason, bool savedNow, out string error)
        {
            error = null;
            string folder, pid, pfrom, pname;
            if (!Project(out folder, out pid, out pfrom, out pname)) { error = "the project has no file of its own yet — Projects ▸ Load a Project File"; return null; }
            var req = new Snapshots.Request
            {
                CountsOf = CountsFor, ProjectFile = Path.Combine(folder, pname), ProjectFolder = folder, ProjectId = pid,
                Drawings = drawings ?? new List<string>(), Reason = reason, WholeSet = wholeSet, DateForm = DateForm(), Automatic = false,
            };
            // The project file joins the snapshot only for the whole set or when asked for.
            if (wholeSet || projectFile) { req.ProjectFileFrom = pfrom; req.ProjectFileName = pname; }
            // TakenAs is keyed by full path, so the wording matches however the drawing's path was
            // spelled.
            foreach (State s in States(req.Drawings)) req.TakenAs[Full(s.Path)] = TakenAs(s, savedNow);
            var snap = Snapshots.Take(req, out error);
            if (snap != null)
            {
                // The reason is remembered only after a snapshot succeeds; a failure to store it
                // does not affect the result.
                try { Db.SetSetting("snap_recent_reasons", SnapshotNames.JoinRecent(SnapshotNames.Remember(Recent(), reason))); } catch { }
                Fault.Act("snapshot › " + snap.Name + " · " + snap.Items.Count + " file(s) · " + SnapshotNames.Size(snap.Bytes));
            }
            return snap;
        }

        // The automatic one: the drawings about to be changed.
        public static Snapshots.Snap Automatic(IEnumerable<string> drawings, string act, out string error)
        {
            error = null;
            var keep = new List<string>();
            // Only files that exist are kept; with none left, null is returned and error stays
            // null.
            foreach (string p in drawings ?? new List<string>()) if (!string.IsNullOrEmpty(p) && File.Exists(p)) keep.Add(p);
            if (keep.Count == 0) return null;
            string folder, pid, pfrom, pname;
            // No project file means no automatic snapshot, again with error left null.
            if (!Project(out folder, out pid, out pfrom, out pname)) return null;
            var req = new Snapshots.Request
            {
                CountsOf = CountsFor, ProjectFile = Path.Combine(folder, pname), ProjectFolder = folder, ProjectId = pid,
                Drawings = keep, Reason = SnapshotNames.ActReason(act), Automatic = true, Act = act, DateForm = DateForm(),
            };
            // An automatic snapshot never counts as saved now, so open drawings are taken as their
            // last save.
            foreach (State s in States(keep)) req.TakenAs[Full(s.Path)] = TakenAs(s, false);
            var snap = Snapshots.Take(req, out error);
            if (snap != null)
            {
                Fault.Act("snapshot › automatic, " + snap.Name + " · " + snap.Items.Count + " drawing(s) · " + SnapshotNames.Size(snap.Bytes));
                // Pruning runs only after a successful snapshot, and a pruning failure is noted
                // rather than returned as the error.
                try { Snapshots.PruneAutomatic(req.ProjectFile); } catch (Exception e) { Fault.Note("SnapshotTake.Automatic — pruning", e); }
            }
            return snap;
        }

        // Before drawings are written: an automatic snapshot first, and a backup copy of each drawing the
        // snapshot did not cover. Returns the paths that are covered by one or the other; a drawing whose
        // copy failed is left out.
        public static HashSet<string> BeforeWrite(IEnumerable<string> drawings, string act, out string said)
        {
            said = null;
            // Full paths compared without case, so an item's original and a passed path match
            // whatever their casing.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var paths = new List<string>();
            foreach (string p in drawings ?? new List<string>()) if (!string.IsNullOrEmpty(p) && File.Exists(p)) paths.Add(Full(p));
            if (paths.Count == 0) return done;
            string snapErr = null;
            Snapshots.Snap snap = null;
            // A snapshot failure becomes snapErr and the copies are still attempted.
            try { snap = Automatic(paths, act, out snapErr); } catch (Exception e) { snapErr = e.Message; Fault.Note("SnapshotTake.BeforeWrite — the snapshot", e); }
            if (snap != null)
            {
                // The project file's item is left out; originals are made full paths so they match
                // the paths list.
                foreach (Snapshots.Item it in snap.Items) if (!it.ProjectFile) done.Add(Full(it.Original));
                said = "a snapshot first: " + snap.Shown;
            }
            int copies = 0;
            // Each uncovered drawing is copied under its file name plus the act's reason; if the
            // copy fails it stays out of the returned set, so the caller does not write it.
            foreach (string p in paths) if (!done.Contains(p))
                try { BackupShelves.CopyBefore(p, Path.GetFileNameWithoutExtension(p) + " " + SnapshotNames.ActReason(act)); done.Add(p); copies++; }
                catch (Exception e) { Fault.Note("SnapshotTake.BeforeWrite — no copy of " + Path.GetFileName(p) + ", so it is not written", e); }
            // With a snapshot and two copies this reads "a snapshot first: … · 2 copies in …"; the
            // snapshot error is added only when one was recorded.
            if (copies > 0) said = (said == null ? "" : said + " · ") + copies + " cop" + (copies == 1 ? "y" : "ies") + " in the library's Backups\\Before a Change" + (snapErr != null ? " (no snapshot: " + snapErr + ")" : "");
            return done;
        }

        /// <summary>
        /// A path GetFullPath rejects is returned unchanged.
        /// </summary>
        private static string Full(string p) { try { return Path.GetFullPath(p); } catch { return p; } }
    }
}
