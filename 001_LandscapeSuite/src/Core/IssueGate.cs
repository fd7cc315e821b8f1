namespace LandscapeSuite.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    using LandscapeSuite.Data;

    // The read the Issue dialog makes of its own set, before any name is
    // set. Three things are decided here:
    //
    //   - a drawing missing from disk, or one whose lock cannot be read,
    //     is a blocker.
    //
    //   - a drawing that is OPEN IN ANOTHER SESSION is held by an amber
    //     note, not a blocker: its last save is what goes out.
    //
    //   - a drawing that is OPEN HERE, and one allowed to go out, is saved
    //     TO DISK first. An issue sends the FILE, and an open drawing's
    //     edits reach that file only by a save.
    public static class IssueGate
    {
        // The job-scope setting key an issue's last save is kept under.
        public const string LastSaveKey = "pj_issue_lastsave_";

        public sealed class LastSave
        {
            public string Path = "";
            public string By = "";
            public DateTime? Saved;
            public string Name { get { return System.IO.Path.GetFileNameWithoutExtension(Path ?? "") ?? ""; } }
        }

        public sealed class Result
        {
            public List<string> Blockers = new List<string>();
            public List<string> SaveFirst = new List<string>();
            public List<LastSave> Elsewhere = new List<LastSave>();
        }

        // Pure. Every question it needs the answer to is a parameter — the
        // disk, AutoCAD's Documents list, the lock — so a headless run can
        // hold it to account. No lock to be read says "unknown", not "free".
        public static Result Read(
            IEnumerable<ProjectDrawing> dwgs, HashSet<string> onlyPaths, HashSet<string> shownWork,
            Func<string, bool> exists, Func<string, bool> openHere, Func<string, bool?> held,
            Func<string, string> holder, Func<string, DateTime?> savedAt)
        {
            var r = new Result();
            // A null set reads as empty, so the result carries no blockers at all.
            foreach (var d in dwgs ?? new ProjectDrawing[0])
            {
                if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                // A null onlyPaths means the whole set is checked; otherwise a drawing outside it
                // is skipped without a word.
                if (onlyPaths != null && !Has(onlyPaths, d.Path)) continue;

                string name = string.IsNullOrEmpty(d.FileName) ? System.IO.Path.GetFileName(d.Path) : d.FileName;

                bool on;
                // A probe that throws counts as missing, so a drawing whose existence cannot be
                // confirmed is blocked rather than sent.
                try { on = exists != null ? exists(d.Path) : File.Exists(d.Path); } catch { on = false; }
                if (!on)
                {
                    r.Blockers.Add("'" + name + "' is missing from disk.");
                    continue;
                }

                // A work file one of the issue's own sheets is drawn FROM is
                // to be saved and closed for the issue, never offered to be
                // saved while it stays open — so it is held as a blocker.
                bool worksFile = shownWork != null && Has(shownWork, d.Path);

                bool isOpen;
                // A probe that throws counts as not open here, so the drawing still goes on to the
                // lock check below.
                try { isOpen = openHere != null && openHere(d.Path); } catch { isOpen = false; }
                if (isOpen)
                {
                    // save, THEN issue — the user is pointed at it.
                    if (worksFile) r.Blockers.Add("'" + name + "' is opened — a work file a sheet shows is saved and closed for the issue.");
                    else r.SaveFirst.Add(d.Path);
                    continue;
                }

                bool? heldElsewhere = null;
                // With no lock probe at all the drawing is taken as free. Only a probe that throws
                // yields null, and that becomes a blocker.
                try { heldElsewhere = held != null ? held(d.Path) : false; }
                catch { heldElsewhere = null; }
                if (heldElsewhere == null)
                {
                    r.Blockers.Add("'" + name + "' — could not be checked for another session's lock. Not knowing is not the same as free, so it is held back.");
                    continue;
                }
                // Not held anywhere: nothing is recorded and the drawing goes out as it stands on
                // disk.
                if (heldElsewhere != true) continue;
                if (worksFile) r.Blockers.Add("'" + name + "' is opened in another session — a work file a sheet shows is saved and closed for the issue.");
                else
                {
                    // held, not blocked: its last save goes out, and who holds
                    // it and when it was saved are written in the issue.
                    string who = "";
                    DateTime? at = null;
                    // Either fact failing leaves the row with an empty holder or no time.
                    // ElsewhereLine then falls back to "in another session" and "its last save".
                    try { who = holder != null ? holder(d.Path) ?? "" : ""; } catch { who = ""; }
                    try { at = savedAt != null ? savedAt(d.Path) : null; } catch { at = null; }
                    r.Elsewhere.Add(new LastSave { Path = d.Path, By = who, Saved = at });
                }
            }
            return r;
        }

        // Wired to the live set: open here is AutoCAD's own Documents list,
        // the lock is SafeDwg's word, and the holder is read from the .dwl
        // file beside the drawing.
        public static Result Now(string projectId, HashSet<string> onlyPaths, HashSet<string> shownWork)
        {
            List<ProjectDrawing> dwgs;
            // If the project's drawings cannot be read, the set is empty and the result has no
            // blockers.
            try { dwgs = Db.GetProjectDrawings(projectId); } catch { dwgs = new List<ProjectDrawing>(); }

            return Read(dwgs, onlyPaths, shownWork, File.Exists,
                path => DrawingFactsReader.OpenDocFor(path) != null,
                path =>
                {
                    // The lock failure is noted and turned into null, so Read holds the drawing
                    // back instead of passing it as free.
                    try { return (bool?)SafeDwg.HeldElsewhere(path); }
                    catch (Exception ex) { Fault.Note("IssueGate — the lock of " + Path.GetFileName(path), ex); return null; }
                },
                path => DrawingFactsReader.HolderFromDwlPublic(Path.ChangeExtension(path, ".dwl")),
                path => { try { return (DateTime?)File.GetLastWriteTime(path); } catch { return null; } });
        }

        // A path is "in" the set whatever spelling it was given in.
        private static bool Has(HashSet<string> set, string path)
        {
            if (set.Contains(path)) return true;
            // Only the drawing's path is widened to a full path, so the set must hold either that
            // exact spelling or the full one. A path GetFullPath rejects is never in the set.
            try { return set.Contains(System.IO.Path.GetFullPath(path)); } catch { return false; }
        }

        // The dialog's own lines — the amber note names what will go out and
        // whose save it is, the red one cannot be cleared by any save.
        public static string SaveLine(string path) { return System.IO.Path.GetFileNameWithoutExtension(path ?? "") + " is open here — saved first, then issued"; }

        public static string ElsewhereLine(LastSave l)
        {
            if (l == null) return "";
            string who = string.IsNullOrWhiteSpace(l.By) ? "in another session" : "by " + l.By.Trim();
            // Invariant culture, so the text does not follow the user's locale, e.g. "3 Mar
            // 14:05".
            string when = l.Saved.HasValue ? l.Saved.Value.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) : "its last";
            return l.Name + " is open " + who + " — " + (l.Saved.HasValue ? "the save of " + when : "its last save") + " goes out and is written in the issue";
        }

        // {path, by, saved} — the sheet list's own spelling of the same rows.
        public static string Json(IEnumerable<LastSave> l)
        {
            var b = new StringBuilder();
            b.Append('[');
            int n = 0;
            foreach (var x in l ?? new LastSave[0])
            {
                if (x == null) continue;
                // A comma goes before every row but the first written; null rows are skipped and
                // do not count.
                if (n++ > 0) b.Append(',');
                b.Append('{');
                Core.Json.Prop(b, "path", x.Path ?? "", true);
                Core.Json.Prop(b, "by", x.By ?? "", true);
                // No known save time is written as an empty string rather than left out, so every
                // row keeps the same three keys.
                Core.Json.Prop(b, "saved", x.Saved.HasValue ? x.Saved.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "", false);
                b.Append('}');
            }
            b.Append(']');
            return b.ToString();
        }
    }
}
