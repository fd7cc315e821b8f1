/*
 * Keeps each project's working copy on this PC in step with the project file, and keeps a lock
 * file beside the copy that says which local process owns it. EndWork ends a session. It waits for
 * the background pulse, asks whether this seat may write back, writes back, and then either
 * discards the copy or keeps it, putting a whole copy aside when the change counter shows unsent
 * work. CheckLeftover and RefreshWorkCopy deal with copies left from an earlier session or older
 * than the server's. While the project is held elsewhere they record a deferred refresh in
 * _refreshOwed, which RefreshIfOwed later runs. The owner lock's first line reads "pid|start
 * ticks|machine". ClaimLock writes that line and keeps the stream open in _heldLocks,
 * OtherLiveOwner reads it and checks whether the process is alive, and every change to _heldLocks
 * happens under OwnerGate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Returns the write-back outcome and decides the copy's fate. The order matters: the pulse
        /// is allowed to finish, then write permission is decided, then the state is captured, and
        /// only after that are connections released and the copy written back or discarded.
        /// </summary>
        public static WriteBackOutcome EndWork(string pid, string why, bool keepCurrent)
        {
            // Stays NoCopy and returns untouched when copy mode is off, the pid is empty or no
            // copy is recorded for it.
            var outcome = new WriteBackOutcome { Result = WriteBackResult.NoCopy };
            if (!WorkOnCopy || string.IsNullOrEmpty(pid) || WorkCopyOf(pid) == null) return outcome;

            using (LandscapeSuite.Core.SwitchLog.Time("the copy's pulse finished (WaitIdle)"))
            {
                // Any failure of WaitIdle is swallowed so closing still goes on.
                try { LandscapeSuite.Core.WorkCopyPulse.WaitIdle(); } catch { }
            }

            bool mayWrite;
            using (LandscapeSuite.Core.SwitchLog.Time("may this seat write back (MayWriteBack)"))
                mayWrite = MayWriteBack(pid);

            if (mayWrite)
            {
                using (LandscapeSuite.Core.SwitchLog.Time("before the write-back (RunBeforeWriteBack)"))
                    RunBeforeWriteBack(pid);
            }

            WorkState state;
            using (LandscapeSuite.Core.SwitchLog.Time("the copy's state read (WorkStateOf)"))
                state = WorkStateOf(pid, !keepCurrent);

            try
            {
                // The current-project setting is cleared only when it still names this pid; a
                // failure is noted and closing continues.
                if (string.Equals(GetSetting(CurrentProjectKey) ?? "", pid, StringComparison.Ordinal))
                    SetSetting(CurrentProjectKey, "");
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("Db.EndWork — the project was not closed first", ex);
            }

            using (LandscapeSuite.Core.SwitchLog.Time("the connections let go"))
                ReleaseAllConnections();

            if (mayWrite)
            {
                using (LandscapeSuite.Core.SwitchLog.Time("the copy written back to the project file (WriteBackByPath)"))
                    outcome = WriteBackByPath(state, LandscapeSuite.Core.Seat.Id, LandscapeSuite.Core.Seat.Label);
                using (LandscapeSuite.Core.SwitchLog.Time("the write-back's bookkeeping (ApplyWriteBack)"))
                    ApplyWriteBack(state, outcome);
            }

            // When this seat may not write, or the write-back reports Reading, unsent work (change
            // counter differing from Synced, e.g. 15 against 12) is set aside and the result
            // becomes Newer so the user is told.
            if (!mayWrite || outcome.Result == WriteBackResult.Reading)
            {
                outcome.Result = WriteBackResult.Reading;
                if (state != null && ChangeCounter(state.Local) != state.Synced)
                {
                    outcome.KeptAt = KeepAside(state.Local, state.Code);
                    outcome.Said = state.Code + " is held by another seat, so your copy was not written back. Your work is kept whole"
                        + (outcome.KeptAt == null ? " on this PC." : " at " + outcome.KeptAt + ".");
                    outcome.Result = WriteBackResult.Newer;
                }
            }

            // These results leave work that can still go back later, so the copy stays on this PC
            // instead of being discarded.
            var keepCopy = outcome.Result == WriteBackResult.Busy
                || outcome.Result == WriteBackResult.Failed
                || outcome.Result == WriteBackResult.HomeMissing
                || outcome.Result == WriteBackResult.NotNow
                || outcome.Result == WriteBackResult.ServerAway;

            // Even when the copy is kept, a second whole copy is set aside if there is unsent
            // work; an earlier KeptAt and message are preserved and extended.
            if (keepCopy && state != null && System.IO.File.Exists(state.Local)
                && ChangeCounter(state.Local) != state.Synced)
            {
                var kept = KeepAside(state.Local, state.Code);
                if (kept != null)
                {
                    outcome.KeptAt = outcome.KeptAt ?? kept;
                    outcome.Said = (outcome.Said ?? state.Code + " was not written back now.")
                        + " A whole copy of your work is kept at " + kept
                        + "; the work also stays on this PC and goes back by itself the next time "
                        + state.Code + " is opened here.";
                }
            }

            // A Written result is silent unless it was folded; the non-short-circuit "|" makes
            // keepCopy alone enough to mark the message as a warning.
            if (outcome.Said != null
                && (outcome.Result != WriteBackResult.Written || outcome.Folded))
                Say(outcome.Said, IsWarning(outcome) | keepCopy);

            // For these results, unsent work with nothing kept aside would be lost by discarding,
            // so the copy is held instead.
            if ((outcome.Result == WriteBackResult.Newer
                    || outcome.Result == WriteBackResult.OlderBuild
                    || outcome.Result == WriteBackResult.Refused)
                && outcome.KeptAt == null && state != null && System.IO.File.Exists(state.Local)
                && ChangeCounter(state.Local) != state.Synced)
                keepCopy = true;

            // A kept copy is not deleted, but its owner lock is released so a later process can
            // claim it; _attachHit is cleared alongside.
            if (!keepCopy)
            {
                using (LandscapeSuite.Core.SwitchLog.Time("the copy let go (DiscardWorkCopy)"))
                    DiscardWorkCopy(pid);
            }
            else if (state != null)
            {
                _attachHit = null;
                ReleaseCopy(state.Local);
            }

            // With keepCurrent the session project is set again after the cleanup above.
            if (keepCurrent) SetSessionProject(pid, false);
            return outcome;
        }

        /// <summary>
        /// Runs the refresh deferred by RefreshWorkCopy or CheckLeftover. The owed pair is [pid,
        /// reason] and is read once into a local; it runs only for the same pid and only once the
        /// project is no longer StillHeld.
        /// </summary>
        public static void RefreshIfOwed(string pid)
        {
            var owed = _refreshOwed;
            if (owed == null || string.IsNullOrEmpty(pid) || owed[0] != pid || StillHeld(pid)) return;
            RefreshWorkCopy(pid, owed[1]);
        }

        /// <summary>
        /// Replaces this PC's copy with the server's. The home falls back to ProjectFileOf when no
        /// KHome setting exists. If the project is held, the refresh is recorded in _refreshOwed
        /// and nothing changes.
        /// </summary>
        public static void RefreshWorkCopy(string pid, string why)
        {
            if (!WorkOnCopy || WorkCopyOf(pid) == null) return;
            var home = GetSetting(KHome + pid);
            if (string.IsNullOrEmpty(home)) home = ProjectFileOf(pid);
            if (StillHeld(pid) || HeldNow(pid, home, CodeOf(pid)))
            {
                _refreshOwed = new[] { pid, why ?? "" };
                return;
            }
            _refreshOwed = null;
            // With several seats on, unsent work is first rebased onto the newer home; when
            // FoldOnto returns true the copy stays and nothing is discarded.
            if (WorkHasUnsent(pid) && LandscapeSuite.Core.ManySeats.On && FoldOnto(pid, why)) return;
            // Otherwise unsent work must be set aside before discarding; if the state is missing
            // or KeepAside fails, the method returns without discarding, so that work remains on
            // this PC.
            if (WorkHasUnsent(pid))
            {
                var state = WorkStateOf(pid);
                if (state == null) return;
                var kept = KeepAside(state.Local, state.Code);
                if (kept == null) return;
                Say(state.Code + ": " + why + ", so the server's copy is taken; the work on this PC that was not written back is kept whole at "
                    + kept + ".", true);
            }
            DiscardWorkCopy(pid);
        }

        /// <summary>
        /// Prepares for a restore by retiring this PC's copy. It returns true when the restore may
        /// proceed, or false with a refusal sentence. Settings are read through RawSetting rather
        /// than the usual path.
        /// </summary>
        public static bool RetireWorkCopyForRestore(string pid, bool keepAlways, out string keptAt, out string refusal)
        {
            keptAt = null;
            refusal = null;
            if (string.IsNullOrEmpty(pid)) return true;

            string copy = null;
            string projFile = null;
            try
            {
                // A failure reading either setting refuses the restore rather than guessing at the
                // copy's location.
                copy = WorkPath(RawSetting(KWork + pid));
                projFile = RawSetting("projfile_" + pid);
            }
            catch (Exception ex)
            {
                refusal = "this PC's copy of the project could not be looked at (" + ex.Message + ")";
                return false;
            }

            string named = null;
            try
            {
                // Also checks the path a copy would have under WorkDir\pid when named after the
                // project file, since another process may own a copy there.
                if (!string.IsNullOrEmpty(projFile))
                    named = System.IO.Path.Combine(WorkDir, pid, System.IO.Path.GetFileName(projFile));
            }
            catch { named = null; }

            var other = string.IsNullOrEmpty(copy) ? null : OtherLiveOwner(copy);
            if (other == null) other = string.IsNullOrEmpty(named) ? null : OtherLiveOwner(named);
            if (other != null)
            {
                refusal = other + " works on this project; close it there first, then restore again";
                return false;
            }
            // Without a recorded copy there is nothing to retire.
            if (string.IsNullOrEmpty(copy)) return true;

            LandscapeSuite.Core.RealProfileGuard.Check(copy, "Db.RetireWorkCopyForRestore");
            try { LandscapeSuite.Core.WorkCopyPulse.WaitIdle(); } catch { }

            var code = CodeOf(pid);
            if (System.IO.File.Exists(copy))
            {
                var unsent = true;
                int synced;
                // If the synced counter is missing or unparsable, unsent stays true and the copy
                // is kept aside to be sure.
                if (int.TryParse(RawSetting(KSync + pid), NumberStyles.Integer, CultureInfo.InvariantCulture, out synced))
                    unsent = ChangeCounter(copy) != synced;
                if (keepAlways | unsent)
                {
                    // Connections are released before KeepAside copies the file.
                    ReleaseAllConnections();
                    keptAt = KeepAside(copy, code);
                    if (keptAt == null)
                    {
                        refusal = "this PC's copy of " + code + " could not be kept aside in Unsent";
                        return false;
                    }
                }
            }

            // The time is taken before discarding so the check below can tell a newly written copy
            // from the old one left behind.
            var since = DateTime.UtcNow;
            DiscardWorkCopy(pid);

            string after;
            try { after = WorkPath(RawSetting(KWork + pid)); }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("Db.RetireWorkCopyForRestore — the bookkeeping could not be read back", ex);
                // If the bookkeeping cannot be read back, the old path is tested instead, so an
                // old file still present there leads to a refusal.
                after = copy;
            }

            var fresh = false;
            try
            {
                // A file at the recorded path counts as fresh only if it was written at or after
                // the discard began; an empty path counts as fully retired.
                fresh = !string.IsNullOrEmpty(after) && System.IO.File.Exists(after)
                    && System.IO.File.GetLastWriteTimeUtc(after) >= since;
            }
            catch { fresh = false; }

            if (!string.IsNullOrEmpty(after) && !fresh)
            {
                refusal = "this PC's copy of " + code + " could not be let go"
                    + (keptAt == null ? "" : " (it is kept at " + keptAt + ")");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one value from the settings table through its own read-only, unpooled connection
        /// with a 3-second timeout, independent of the shared connections.
        /// </summary>
        private static string RawSetting(string key)
        {
            using (var conn = new SqliteConnection("Data Source=" + DbPath + ";Mode=ReadOnly;Default Timeout=3;Pooling=False"))
            {
                conn.Open();
                return ScalarTextParam(conn, "SELECT value FROM settings WHERE key=$k;", "$k", key);
            }
        }

        /// <summary>
        /// Makes a restored file's version exceed floor. With floor 7 and file version 5 the file
        /// is stamped 8; a version of 9 is left as is. A negative floor or missing file does
        /// nothing.
        /// </summary>
        public static void StampRestoredVersion(string path, long floor)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) || floor < 0) return;
            if (FileVersion(path) > floor) return;
            SetMetaByPath(path, new[]
            {
                new KeyValuePair<string, string>("file_version", (floor + 1).ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("file_version_by", "restored from a backup"),
                new KeyValuePair<string, string>("file_version_seat", LandscapeSuite.Core.Seat.Id ?? ""),
                new KeyValuePair<string, string>("file_version_utc",
                    LandscapeSuite.Core.SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture))
            });
        }

        /// <summary>
        /// Returns true when the copy needs no refresh or was rebased onto the home file; false
        /// sends the caller on to keep aside and discard.
        /// </summary>
        private static bool FoldOnto(string pid, string why)
        {
            var state = WorkStateOf(pid);
            if (state == null || string.IsNullOrEmpty(state.Home) || !System.IO.File.Exists(state.Home)) return false;
            string by, seat;
            var homeVersion = FileVersion(state.Home, out by, out seat);
            if (homeVersion < 0) return false;
            // The home has not moved past this copy's base (e.g. Base 4, home 4), so there is
            // nothing to fold.
            if (homeVersion <= state.Base) return true;
            string clash;
            var fold = Rebase(state.Home, state.Local, state.Code, out clash);
            if (fold == null) return false;
            // The base becomes the home version just folded onto, so a later FoldOnto or
            // write-back compares against it.
            SetSetting(KBase + pid, fold.HomeVersion.ToString(CultureInfo.InvariantCulture));
            ForgetFolded();
            Say(state.Code + ": " + why + ". " + FoldSentence(state.Code, fold, by, clash)
                + " Your work stays on this PC"
                + (DeniesJobWrites(pid) ? " until you hold the project again." : " and goes back at the next save."),
                clash != null);
            return true;
        }

        /// <summary>
        /// Handles a copy left from an earlier session when a project opens. It skips copies
        /// another live process owns, rescues a half-copied file, and handles a moved project file.
        /// Then it either defers, discards, writes back or keeps the work aside.
        /// </summary>
        public static void CheckLeftover(string pid)
        {
            if (!WorkOnCopy || string.IsNullOrEmpty(pid)) return;
            string copy;
            try { copy = WorkPath(GetSetting(KWork + pid)); }
            catch { return; }
            if (string.IsNullOrEmpty(copy)) return;
            LandscapeSuite.Core.RealProfileGuard.Check(copy, "Db.CheckLeftover");
            if (OtherLiveOwner(copy) != null) return;

            if (System.IO.File.Exists(copy + ".copying"))
            {
                long baseVersion;
                // If the base setting does not parse, baseVersion stays 0.
                long.TryParse(GetSetting(KBase + pid) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out baseVersion);
                RescueCopying(copy + ".copying", pid, CodeOf(pid), baseVersion);
            }
            // With no copy file left, only the bookkeeping is cleared.
            if (!System.IO.File.Exists(copy))
            {
                DiscardWorkCopy(pid);
                return;
            }

            var state = WorkStateOf(pid);
            if (state == null) return;
            var projFile = ProjectFileOf(pid);
            if (!SamePath(state.Home, projFile))
            {
                // The project counts as moved only if its current file exists, the recorded home
                // is gone and the current file carries this pid.
                var moved = !string.IsNullOrEmpty(projFile) && System.IO.File.Exists(projFile)
                    && !System.IO.File.Exists(state.Home)
                    && string.Equals(PeekJobFileId(projFile) ?? "", pid, StringComparison.Ordinal);
                if (!moved)
                {
                    // Not moved means the copy belongs to a home no longer used; unsent work must
                    // be kept aside first, and a failed KeepAside returns without discarding.
                    if (ChangeCounter(copy) != state.Synced && KeepAside(copy, state.Code) == null) return;
                    DiscardWorkCopy(pid);
                    return;
                }
                // The home setting is pointed at the moved file; with nothing unsent the copy is
                // simply discarded.
                var unsent = ChangeCounter(copy) != state.Synced;
                SetSetting(KHome + pid, projFile);
                _attachHit = null;
                if (!unsent)
                {
                    DiscardWorkCopy(pid);
                    return;
                }
                try
                {
                    // Stored drawing paths are re-rooted to the moved file's folder; a failure is
                    // noted and does not stop the write-back.
                    RerootDrawingPaths(copy, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(projFile)));
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("Db.CheckLeftover — the kept copy's drawing paths were not re-rooted to the moved file's folder", ex);
                }
                state = WorkStateOf(pid);
                if (state == null) return;
                if (ChangeCounter(copy) != state.Synced)
                {
                    var movedVersion = FileVersion(state.Home);
                    // Writes back only if the moved file has not passed this copy's base;
                    // otherwise control falls to the general checks below.
                    if (movedVersion >= 0 && movedVersion <= state.Base && MayWriteBack(pid))
                    {
                        if (WriteBack(pid, "the work kept while the file was missing").Result == WriteBackResult.Written)
                            Say(state.Code + ": the work kept on this PC while its file was missing was written back to "
                                + state.Home + ".", false);
                        return;
                    }
                }
            }

            if (!System.IO.File.Exists(state.Home)) return;
            // While the home is held, a synced copy gets a deferred refresh; a copy with unsent
            // work is left untouched.
            if (HeldNow(pid, state.Home, state.Code))
            {
                if (ChangeCounter(copy) == state.Synced)
                    _refreshOwed = new[] { pid, "the project file was in use when it opened" };
                return;
            }
            if (ChangeCounter(copy) == state.Synced)
            {
                DiscardWorkCopy(pid);
                return;
            }

            var homeVersion = FileVersion(state.Home);
            var mayWrite = MayWriteBack(pid);
            // The home is not newer than the base (e.g. Base 10, home 10), so this copy is the
            // newest and is written back.
            if (homeVersion >= 0 && homeVersion <= state.Base && mayWrite)
            {
                Say(state.Code + ": the work left on this PC when AutoCAD last stopped is the newest copy; it is kept and written back.", false);
                if (WriteBack(pid, "the work from the last session").Result == WriteBackResult.Written)
                    Say(state.Code + ": the work from the last session was written back.", false);
                return;
            }
            // The home is newer, but with several seats and a base file present a write-back is
            // tried. Newer or OlderBuild discards the copy, NotNow or Busy leaves it for later,
            // and any other result falls through to keeping aside.
            if (homeVersion > state.Base && mayWrite && LandscapeSuite.Core.ManySeats.On
                && System.IO.File.Exists(BaseOf(copy)))
            {
                var result = WriteBack(pid, "the work from the last session");
                if (result.Result == WriteBackResult.Written) return;
                if (result.Result == WriteBackResult.Newer || result.Result == WriteBackResult.OlderBuild)
                {
                    DiscardWorkCopy(pid);
                    return;
                }
                if (result.Result == WriteBackResult.NotNow || result.Result == WriteBackResult.Busy) return;
            }

            // The work is set aside and the copy discarded only if KeepAside succeeded, so a
            // failed keep leaves the work in place.
            var kept = KeepAside(copy, state.Code);
            Say(state.Code + ": the work left on this PC when AutoCAD last stopped was not written back — "
                + (homeVersion > state.Base
                    ? "the server's copy is newer (another seat wrote it since)"
                    : "another seat holds the project")
                + ". Nothing of theirs was replaced. Your work is kept whole"
                + (kept == null ? " on this PC." : " at " + kept + "."), true);
            if (kept != null) DiscardWorkCopy(pid);
        }

        /// <summary>
        /// Rewrites stored paths in PathColumns columns that start with the old drawings_root,
        /// returning the number of rows changed. For old root "C:\A\" and newDir "D:\B",
        /// "C:\A\x\1.dwg" becomes "D:\B\x\1.dwg".
        /// </summary>
        public static int RerootDrawingPaths(string dbFile, string newDir)
        {
            if (string.IsNullOrEmpty(dbFile) || string.IsNullOrEmpty(newDir) || !System.IO.File.Exists(dbFile)) return 0;
            var root = newDir.TrimEnd('\\', '/') + "\\";
            var changed = 0;
            using (var conn = new SqliteConnection("Data Source=" + dbFile + ";Default Timeout=5;Pooling=False"))
            {
                conn.Open();
                // The meta table is created if absent so the read and the final upsert work on any
                // file.
                Exec(conn, "CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);");
                var oldRoot = ScalarTextParam(conn, "SELECT value FROM meta WHERE key=$k;", "$k", "drawings_root");
                if (!string.IsNullOrEmpty(oldRoot)) oldRoot = oldRoot.TrimEnd('\\', '/') + "\\";

                // Rows are rewritten only when an old root exists and differs, compared
                // case-insensitively.
                if (!string.IsNullOrEmpty(oldRoot) && !string.Equals(oldRoot, root, StringComparison.OrdinalIgnoreCase))
                {
                    var tables = new List<string>();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) tables.Add(r.GetString(0));
                    }

                    using (var tx = conn.BeginTransaction())
                    {
                        foreach (var table in tables)
                        {
                            var columns = new List<string>();
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = "PRAGMA table_info(" + Quote(table) + ");";
                                using (var r = cmd.ExecuteReader())
                                    while (r.Read()) columns.Add(r.GetString(1));
                            }

                            foreach (var column in columns)
                            {
                                var isPath = false;
                                foreach (var known in PathColumns)
                                    if (string.Equals(known, column, StringComparison.OrdinalIgnoreCase)) isPath = true;
                                if (!isPath) continue;

                                var values = new List<string>();
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.Transaction = tx;
                                    // The prefix is matched case-insensitively through
                                    // lower(substr) with the old root's length as a parameter.
                                    cmd.CommandText = "SELECT DISTINCT " + Quote(column) + " FROM " + Quote(table)
                                        + " WHERE lower(substr(" + Quote(column) + ", 1, $len)) = lower($o);";
                                    cmd.Parameters.AddWithValue("$o", oldRoot);
                                    cmd.Parameters.AddWithValue("$len", oldRoot.Length);
                                    using (var r = cmd.ExecuteReader())
                                        while (r.Read())
                                            if (!r.IsDBNull(0)) values.Add(r.GetString(0));
                                }

                                foreach (var oldPath in values)
                                {
                                    var newPath = root + oldPath.Substring(oldRoot.Length);
                                    var stillThere = false;
                                    // A path whose old file still exists while the new one does
                                    // not is left alone, so it is not pointed at a missing file;
                                    // if the check throws, the path is rewritten.
                                    try { stillThere = System.IO.File.Exists(oldPath) && !System.IO.File.Exists(newPath); }
                                    catch { }
                                    if (stillThere) continue;
                                    using (var cmd = conn.CreateCommand())
                                    {
                                        cmd.Transaction = tx;
                                        // UPDATE OR REPLACE makes SQLite delete any row whose
                                        // unique key would clash with the new value instead of
                                        // failing.
                                        cmd.CommandText = "UPDATE OR REPLACE " + Quote(table) + " SET " + Quote(column)
                                            + " = $n WHERE " + Quote(column) + " = $o;";
                                        cmd.Parameters.AddWithValue("$n", newPath);
                                        cmd.Parameters.AddWithValue("$o", oldPath);
                                        changed += cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                        // Every rewrite across all tables commits together, or none does.
                        tx.Commit();
                    }
                }

                // The new root is recorded so later calls compare against it; an absent root is
                // recorded too.
                if (!string.Equals(oldRoot ?? "", root, StringComparison.OrdinalIgnoreCase))
                    ExecParam(conn, "INSERT INTO meta(key,value) VALUES('drawings_root',$v) ON CONFLICT(key) DO UPDATE SET value=$v;",
                        new[] { "$v", root });
            }
            return changed;
        }

        /// <summary>
        /// When set and returning a non-empty string, this overrides the process identity SelfOwner
        /// reports.
        /// </summary>
        internal static Func<string> TestSelfOwner { get; set; }

        /// <summary>
        /// Builds "pid|start UTC ticks|machine" once and caches it in _selfOwner, falling back to
        /// "0|0|machine" if process details are unavailable. A hook value is never cached.
        /// </summary>
        internal static string SelfOwner()
        {
            var hook = TestSelfOwner;
            if (hook != null)
            {
                var forced = hook();
                if (!string.IsNullOrEmpty(forced)) return forced;
            }
            if (_selfOwner != null) return _selfOwner;
            try
            {
                using (var p = System.Diagnostics.Process.GetCurrentProcess())
                    _selfOwner = p.Id.ToString(CultureInfo.InvariantCulture) + "|"
                        + p.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + "|"
                        + Environment.MachineName;
            }
            catch { _selfOwner = "0|0|" + Environment.MachineName; }
            return _selfOwner;
        }

        /// <summary>
        /// The lock lies in the copy's folder under OwnerLockName, so copies sharing a folder share
        /// one lock; a bad or empty path gives null.
        /// </summary>
        internal static string OwnerLockOf(string copy)
        {
            if (string.IsNullOrEmpty(copy)) return null;
            try
            {
                var d = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(copy));
                return string.IsNullOrEmpty(d) ? null :
                    System.IO.Path.Combine(d, OwnerLockName);
            }
            catch { return null; }
        }

        /// <summary>
        /// An owner is alive only if it names this machine, a positive pid and a running process
        /// whose start time is within 10,000,000 ticks (one second) of the recorded one, so a
        /// reused pid fails. Results are cached per owner string for 2 seconds.
        /// </summary>
        internal static bool OwnerAlive(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return false;
            lock (OwnerGate)
            {
                KeyValuePair<bool, DateTime> c;
                if (_aliveSeen.TryGetValue(owner, out c)
                    && (DateTime.UtcNow - c.Value).TotalSeconds < 2)
                    return c.Key;
            }
            bool alive = false;
            try
            {
                var parts = owner.Split('|');
                int pid;
                long started;
                if (parts.Length >= 3
                    && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)
                    && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out started)
                    && string.Equals(parts[2], Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    && pid > 0)
                {
                    using (var p = System.Diagnostics.Process.GetProcessById(pid))
                        alive = !p.HasExited
                            && Math.Abs(p.StartTime.ToUniversalTime().Ticks - started) < 10000000L;
                }
            }
            catch { alive = false; }
            lock (OwnerGate) _aliveSeen[owner] = new KeyValuePair<bool, DateTime>(alive, DateTime.UtcNow);
            return alive;
        }

        /// <summary>
        /// Returns the trimmed first line, null if the file is missing or unreadable, and "" if
        /// empty. Write and Delete sharing let it read while the owner keeps its write stream open.
        /// </summary>
        private static string ReadOwner(string lockPath)
        {
            try
            {
                if (string.IsNullOrEmpty(lockPath) || !System.IO.File.Exists(lockPath)) return null;
                using (var fs = new System.IO.FileStream(lockPath,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                using (var r = new System.IO.StreamReader(fs))
                    return (r.ReadLine() ?? "").Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null when there is no lock, the lock is this process's own or its owner is dead;
        /// otherwise it returns a sentence naming the owner's pid.
        /// </summary>
        internal static string OtherLiveOwner(string copy)
        {
            var owner = ReadOwner(OwnerLockOf(copy));
            if (string.IsNullOrEmpty(owner)
                || string.Equals(owner, SelfOwner(), StringComparison.Ordinal)) return null;
            if (!OwnerAlive(owner)) return null;
            var pid = owner.Split('|')[0];
            return "another AutoCAD on this PC (process " + pid + ")";
        }

        /// <summary>
        /// With no lock path the copy counts as claimed.
        /// </summary>
        internal static bool ClaimCopy(string copy)
        {
            var lk = OwnerLockOf(copy);
            if (lk == null) return true;
            return ClaimLock(lk);
        }

        /// <summary>
        /// Takes the lock unless another process has it, returning false in that case. An existing
        /// file whose first line is still empty is reread up to 5 times, 40 ms apart, in case its
        /// writer is mid-write.
        /// </summary>
        private static bool ClaimLock(string lk)
        {
            lock (OwnerGate)
            {
                var self = SelfOwner();
                string owner = null; var exists = false;
                for (var i = 0; i < 5; i++)
                {
                    exists = System.IO.File.Exists(lk);
                    if (!exists) break;
                    owner = ReadOwner(lk);
                    if (!string.IsNullOrEmpty(owner)) break;
                    System.Threading.Thread.Sleep(40);
                }
                System.IO.FileStream held;
                // Already ours with the stream still held, so nothing needs rewriting.
                if (exists && string.Equals(owner, self, StringComparison.Ordinal)
                    && _heldLocks.TryGetValue(lk, out held))
                    return true;
                // An unreadable lock is treated as owned by someone else.
                if (exists && owner == null) return false;
                if (exists && owner.Length == 0)
                {
                    DateTime whenMade;
                    try { whenMade = System.IO.File.GetLastWriteTimeUtc(lk); }
                    catch { return false; }
                    // An empty lock younger than EmptyLockOwnedFor is treated as being written by
                    // another claimant; an older one is taken over.
                    if ((DateTime.UtcNow - whenMade) < EmptyLockOwnedFor) return false;
                }
                if (exists && owner.Length > 0
                    && !string.Equals(owner, self, StringComparison.Ordinal)
                    && OwnerAlive(owner)) return false;
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lk));
                    if (_heldLocks.TryGetValue(lk, out held))
                    { try { held.Dispose(); } catch { } _heldLocks.Remove(lk); }
                    // The stream stays open in _heldLocks with share Read only, so other processes
                    // can read the owner but not rewrite the file.
                    var fs = new System.IO.FileStream(lk, System.IO.FileMode.OpenOrCreate,
                        System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(
                        self + Environment.NewLine
                        + "This file says which AutoCAD on this PC works on the copy beside it. Never edit it."
                        + Environment.NewLine);
                    fs.Seek(0, System.IO.SeekOrigin.Begin);
                    fs.Write(bytes, 0, bytes.Length);
                    // Truncating removes any tail left from longer earlier content.
                    fs.SetLength(bytes.Length);
                    fs.Flush(true);
                    _heldLocks[lk] = fs;
                }
                catch (Exception ex)
                {
                    bool here;
                    try { here = System.IO.File.Exists(lk); } catch { here = true; }
                    LandscapeSuite.Core.Fault.Note("Db.ClaimCopy — the owner lock was not written: "
                        + lk + (here ? " (it is there: the copy is not taken)" : ""), ex);
                    // If writing failed but the file exists, the claim fails; if the file does not
                    // exist, the claim is still reported as taken.
                    if (here) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Closes every held lock stream without deleting the files and returns their paths for
        /// RetakeOwnerLocks. The files keep this process's identity, so ClaimLock will reopen them.
        /// </summary>
        internal static List<string> LetGoOwnerLocks()
        {
            var done = new List<string>();
            lock (OwnerGate)
            {
                foreach (var kv in _heldLocks)
                {
                    try { kv.Value.Dispose(); } catch { }
                    done.Add(kv.Key);
                }
                _heldLocks.Clear();
            }
            return done;
        }

        /// <summary>
        /// Reclaims the given locks, remapping paths under from to the same place under to (e.g.
        /// from "C:\W", "C:\W\p1\lock" becomes "D:\W\p1\lock"). Missing files are skipped, and
        /// failures are noted without stopping the loop.
        /// </summary>
        internal static void RetakeOwnerLocks(IEnumerable<string> locks, string from, string to)
        {
            if (locks == null) return;
            foreach (var lk in locks)
            {
                var at = lk;
                try
                {
                    if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
                    {
                        var fromFull = System.IO.Path.GetFullPath(from).TrimEnd('\\', '/') + "\\";
                        var full = System.IO.Path.GetFullPath(at);
                        if (full.StartsWith(fromFull, StringComparison.OrdinalIgnoreCase))
                            at = System.IO.Path.Combine(System.IO.Path.GetFullPath(to),
                                full.Substring(fromFull.Length));
                    }
                    if (!System.IO.File.Exists(at)) continue;
                    if (!ClaimLock(at))
                        LandscapeSuite.Core.Fault.Note("Db.RetakeOwnerLocks — another AutoCAD holds "
                            + at + " now",
                            new System.IO.IOException(at));
                }
                catch (Exception ex)
                { LandscapeSuite.Core.Fault.Note("Db.RetakeOwnerLocks — " + at, ex); }
            }
        }

        /// <summary>
        /// Checks both the fixed copy.ls path under WorkDir\pid and the recorded copy path; any
        /// exception counts as no other owner.
        /// </summary>
        public static bool OtherAcadWorksOn(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return false;
            try
            {
                if (OtherLiveOwner(System.IO.Path.Combine(WorkDir, pid, "copy.ls")) != null)
                    return true;
                var copy = WorkPath(GetSetting(KWork + pid));
                return !string.IsNullOrEmpty(copy) && OtherLiveOwner(copy) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans each WorkDir subfolder that has a lock, treats the folder name as a pid, and
        /// matches its project file against home.
        /// </summary>
        public static bool OtherAcadWorksOnHome(string home)
        {
            if (string.IsNullOrEmpty(home)) return false;
            try
            {
                if (!System.IO.Directory.Exists(WorkDir)) return false;
                foreach (var dir in System.IO.Directory.GetDirectories(WorkDir))
                {
                    if (!System.IO.File.Exists(System.IO.Path.Combine(dir, OwnerLockName))) continue;
                    var pid = System.IO.Path.GetFileName(dir);
                    if (OtherLiveOwner(System.IO.Path.Combine(dir, "copy.ls")) == null) continue;
                    if (SamePath(ProjectFileOf(pid), home)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The owner is read before the stream closes; the file is deleted only if its first line
        /// is this process's identity. A failure leaves the lock in place and is noted.
        /// </summary>
        internal static void ReleaseCopy(string copy)
        {
            var lk = OwnerLockOf(copy);
            if (lk == null) return;
            lock (OwnerGate)
            {
                try
                {
                    var mine = string.Equals(ReadOwner(lk), SelfOwner(), StringComparison.Ordinal);
                    System.IO.FileStream held;
                    if (_heldLocks.TryGetValue(lk, out held)) { held.Dispose(); _heldLocks.Remove(lk); }
                    if (mine) System.IO.File.Delete(lk);
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("Db.ReleaseCopy — the owner lock stays (it goes stale"
                        + " when this AutoCAD closes): " + lk, ex);
                }
            }
        }

        /// <summary>
        /// Closes any held stream and deletes the lock whoever owns it; an exception from the
        /// delete is not caught here.
        /// </summary>
        internal static void DropOwnerLock(string copy)
        {
            var lk = OwnerLockOf(copy);
            if (lk == null) return;
            lock (OwnerGate)
            {
                System.IO.FileStream held;
                if (_heldLocks.TryGetValue(lk, out held)) { try { held.Dispose(); } catch { } _heldLocks.Remove(lk); }
                if (System.IO.File.Exists(lk)) System.IO.File.Delete(lk);
            }
        }

        public static string OtherAcadRefusal { get { return _otherAcadWhy; } }
    }
}
