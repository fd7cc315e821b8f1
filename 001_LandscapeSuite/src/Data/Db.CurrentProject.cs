using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // --- One project's own shelf standards -----------------------------
        // The same WORDS a project has used, looked up under the names
        // ANOTHER project used: a drawing brought to the office carries its
        // own maker's names, and the standards that maker saw for those
        // names are the ones the drawing was measured against. Read straight
        // out of the maker's file, so no setting moves and no BEGIN waits.

        // Copy the rows each one would get on its own.
        //
        // Between two PROJECTS only: a project's shelves live in the file
        // (proj.job_categories) — never in the library — so a library
        // destination would write into a table nothing reads, reported as a
        // copy while the words vanish on re-open. The CALLERS all name a
        // project, and the two that own file+settings together
        // (StandardsImport's update commit, MaintenanceResetToLibrary) drive
        // the connection path directly rather than come through here — hence
        // the NAME says so, where the old comment only asserted it.
        public static int CopyProjectStandards(string fromId, string toId)
        {
            // An empty id on either side, or a copy onto itself, copies nothing and reports 0;
            // nothing is opened or written.
            if (string.IsNullOrEmpty(fromId) || string.IsNullOrEmpty(toId)
                || fromId == toId) return 0;
            EnsureCreated();

            // The whole of the source, however stored: settings of the library
            // and every structural fact
            var src = new Dictionary<string, string>(
                StringComparer.Ordinal);
            // Settings kept in the shared table carry the source project's id as a key prefix, for
            // example "<JobFieldPrefix>abc:shelf_x". The prefix is stripped, so the keys match the
            // bare ones read from the project file.
            string prefix = JobFieldPrefix + fromId + ":";
            // The shared settings are read under SettingsLock only long enough to take a snapshot;
            // the destination write below happens outside the lock.
            lock (SettingsLock)
            {
                foreach (var kv in SettingsLocked())
                    // The LIKE '_' wildcards cannot be told apart from a literal
                    // underscore in the key (JobFieldPrefix'ed keys are internal
                    // generated-UUID values, so this only ever fires on a
                    // hand-edited row) — re-check positionally (0.16.93
                    // fixed the same gap in UndoableStandardsProps).
                    if (kv.Key != null && kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                        src[kv.Key.Substring(prefix.Length)] = kv.Value;
            }
            // This runs after the prefixed pass, so for a key that appears in both places, the
            // value from the source's own project file wins.
            foreach (var kv in ProjectFileSettings(fromId)) src[kv.Key] = kv.Value;

            int copied = 0;
            // If the destination is the open project, this is the attached session connection.
            // Otherwise it is a detached connection to that project's file, which may be created
            // here if it has no file yet.
            using (var c = OpenSettingsFor(toId))
            {
                // This throws before the transaction starts if the target table cannot be
                // determined, so a failed probe writes nothing at all.
                string toSettings = SettingsTableOn(c);
                // A write, made into ANOTHER project's standards from whatever
                // project happens to be open (0.12.29): the write gate, the rule
                // SetSetting keeps for every write on this connection.
                GuardWrite();
                // All copied rows commit together. An exception before Commit leaves the
                // destination unchanged, because the transaction is rolled back when it is
                // disposed.
                using (var tx = c.BeginTransaction())
                using (var up = c.CreateCommand())
                {
                    up.Transaction = tx;
                    // Row by row, so the codeov_ rows the destination may already have
                    // are left as they were: the rule, not a side effect
                    up.CommandText = "INSERT INTO " + toSettings + "(key,value) VALUES($k,$v)\r\n                                       ON CONFLICT(key) DO UPDATE SET value=$v;";
                    var k = up.Parameters.Add("$k", SqliteType.Text);
                    var v = up.Parameters.Add("$v", SqliteType.Text);
                    foreach (var kv in src)
                    {
                        // Copying a guard code's from/to setting would overwrite
                        // the destination's own away-set codes with the source's
                        // — the exact leak inverted. The code OVERRIDES get their
                        // own hereditary handling further below (EnsureCodeOverrides
                        // / ImportDesignStandards); today this copy carries none
                        // (codeov_* is a NEW key, never present on an older
                        // source), so this guard is forward protection only.
                        if (kv.Key == null || kv.Key.StartsWith("codeov_", StringComparison.Ordinal))
                            continue;
                        // The programme's OWN settings are not the source's to copy over:
                        // pj_workspace is why this operation ran at all, pj_menu_mode is
                        // the office's choice (the same 0.13.15 call the two import
                        // commits made: removing a destination's setting is not the way
                        // to leave a project alone). Only scoped structural keys are
                        // copied HERE (0.12.61: a shelf
                        // name, a fixture path, a linetype, a kind name, a switch, a
                        // rotation, an override, EVERY block/tool key).
                        if (kv.Key.StartsWith("pj_", StringComparison.Ordinal)) continue;
                        // Only keys that IsScoped accepts are written. The rest of the snapshot,
                        // including anything in the shared table under the prefix, is dropped
                        // here.
                        if (!IsScoped(kv.Key)) continue;
                        k.Value = kv.Key;
                        // A null source value is stored as SQL NULL, not as an empty string.
                        v.Value = (object)kv.Value ?? DBNull.Value;
                        up.ExecuteNonQuery();
                        // The count covers rows written, including ones whose value did not
                        // change, so it is not a count of differences.
                        copied++;
                    }
                    tx.Commit();
                }
            }
            // A project copied ONTO is usually the open one (the DWG save-in
            // copy in Routing, where the destination was detached AFTER) —
            // refresh its handle cache so the very next read is right, not
            // 10 s stale.
            if (string.Equals(toId, GetSetting(CurrentProjectKey) ?? "",
                    StringComparison.Ordinal))
                DropProjSet();
            return copied;
        }

        // The structural keys of ANY project file,
        // independent of the project being open or of the destination —
        // CopyProjectStandards' from-project was read through the "current
        // project only" codeov branch (0.12.57: shelves
        // copied when the destination was the open project, silently NOTHING
        // otherwise — a migration step claimed success copying nothing).
        static Dictionary<string, string> ProjectFileSettings(string pid)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // An empty id yields an empty set, which the caller then copies as nothing.
            if (string.IsNullOrEmpty(pid)) return d;
            // Any failure, including a missing file or table, is logged and the partial dictionary
            // gathered so far is returned. The caller cannot tell this apart from a project with
            // fewer settings.
            try
            {
                using (var c = OpenSettingsFor(pid))
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT key, value FROM "
                                      + SettingsTableOn(c) + ";";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string k = r.GetString(0);
                            if (IsScoped(k))
                                d[k] = r.IsDBNull(1) ? "" : r.GetString(1);
                        }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.ProjectFileSettings — the standards being copied are incomplete, and the copy will report success", ex);
            }
            return d;
        }

        // The connection the write actually lands in (0.12.21): a write
        // addressed to the project OPEN IN THIS SESSION goes through the
        // attached connection the project's standards are read from, so the
        // write and its reader are the same table's 'main' and the question
        // "which table did this write hit?" has one answer. A write to self
        // through a DETACHED connection would write the OFFICE defaults while
        // the reader looks at the project file — the class SetCurrentProject
        // 0.11.6 could not see (unscoped writes against a closed project).
        // Everything else keeps the existing fallbacks: a seed of a project
        // that has never been opened builds its file and writes it detached
        // (the seeding exception), and "no current
        // project" is the 'main' case by design.
        static SqliteConnection OpenSettingsFor(string pid)
        {
            // The open project, or no id at all, uses the session connection, where the project
            // file is attached as 'proj'.
            string current = GetSetting(CurrentProjectKey) ?? "";
            string path;
            if (string.IsNullOrEmpty(pid) || pid == current)
                return Open();

            // An empty path means the project has no recorded file.
            path = ProjectFileOf(pid);
            // A project old enough to have no projfile_ record has never been
            // opened: give it one from its own name in the working folder
            // (2026-08-15).
            bool mint = string.IsNullOrEmpty(path);
            if (mint)
            {
                string nm = null;
                foreach (Project p in GetProjects())
                    if (string.Equals(p.Id, pid, StringComparison.Ordinal))
                    { nm = string.IsNullOrEmpty(p.Code) ? p.Name : p.Code; break; }
                // The code is preferred over the name, and the id itself is the last fallback, so
                // the file name is never empty.
                if (string.IsNullOrWhiteSpace(nm)) nm = pid;
                // Every character Windows forbids in a file name becomes '_', so a name like "A/B"
                // becomes "A_B".
                foreach (char ch in Path.GetInvalidFileNameChars())
                    nm = nm.Replace(ch, '_');
                path = Path.Combine(DefaultProjDir, nm + ProjExt);
                // Existing files are never reused. If "Park.ext" exists, the next candidates are
                // "Park_2.ext", then "Park_3.ext", and so on.
                int n = 2;
                while (File.Exists(path))
                {
                    path = Path.Combine(DefaultProjDir,
                        nm + "_" + n + ProjExt);
                    n++;
                }
                // Recorded now, so a pid with no file settings anywhere (a
                // seed of one that never was) reads back as mint again and
                // lands in the SAME file, rather than a fresh one each time.
                SetSetting("projfile_" + pid, path);
            }
            // The mint's own schema write, like MintScope — nested inside the
            // seed lock, which is what the schema write's own gate stepped out
            // from under (0.12.17)
            using (mint ? (IDisposable)MintScope() : null) EnsureFileSchema(path);

            // Pooling is off, so disposing the connection releases the file handle straight away.
            // The 3-second timeout bounds how long a write waits on another holder's lock.
            var c2 = new SqliteConnection(
                "Data Source=" + path
                + ";Default Timeout=3;Pooling=False");
            // The caller owns this connection and must dispose it.
            c2.Open();
            return c2;
        }

        // The table a settings write BELONGS in (0.12.21): the project's own
        // settings live in the file's proj.settings once the second database
        // is attached, and that is where every READ of
        // them already goes (GetSettingLocked, SettingsLocked,
        // StandardsImport). Every write used to go to settings regardless,
        // which on an attached connection is the OFFICE table.
        //
        // An exception herein is converted into 'action unknown and refused'
        // rather than guessed: a guessed 'settings' would write the project's
        // standards over the office defaults.
        static string SettingsTableOn(SqliteConnection c)
        {
            try
            {
                using (var probe = c.CreateCommand())
                {
                    probe.CommandText =
                        "SELECT COUNT(*) FROM pragma_database_list WHERE name='proj';";
                    object pr = probe.ExecuteScalar();
                    // A connection counts as attached exactly when a database named 'proj' is
                    // listed.
                    bool attached = pr != null && Convert.ToInt64(pr) > 0;
                    return attached ? "proj.settings" : "settings";
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.SettingsTableOn — REFUSED. Could not tell whether this connection has the project's file attached, so the write was abandoned rather than sent to the office defaults",
                    ex);
                // The caller always receives an exception here and never a fallback table name.
                throw new InvalidOperationException(
                    "Could not tell which settings table this connection should use, so nothing was written. "
                    + "Writing to the office defaults instead would have overwritten them with this project's "
                    + "standards.", ex);
            }
        }

        // --- Projects (projects.json's successor) -----
        // Minted by code only; a settings record per project carries its
        // overwrite time.
        public static Project GetCurrentProject()
        {
            string id = GetSetting(CurrentProjectKey);
            // Notices the pre-gate main read could not raise — usually raised
            // already by the callee's own pre-gate read, so this is the net
            // for paths that read the setting HERE
            RaiseMissing();
            // With no current project there is nothing to look up, and null means "no project".
            if (string.IsNullOrEmpty(id)) return null;
            var list = GetProjects();
            // Re-read (0.12.12, the 0.11.14/0.11.17 answer again): on a switch
            // this Get runs BEFORE SetCurrentProject finishes, so the handle
            // cache can re-mint an entry from the attached project's file with
            // Removable=false under a switch about to RETURN false
            // ("nothing of the project is open"). Without the class the open
            // is offered off a value the write-back then refused — the user
            // loses the offer for nothing.
            if (!string.Equals(GetSetting(CurrentProjectKey) ?? "", id,
                    StringComparison.Ordinal))
                return null;
            foreach (var p in list)
                if (p.Id == id) return p;
            return null;
        }

        // The CURRENT project has CHANGED — a switch, a new project, a
        // remove. Every command-boundary cache keyed by item id (the resource
        // viewer's target choice above all) compares its own stored project
        // against a READ on every QShowWindow, which put a main-file write
        // lock INSIDE the dialog's QI re-check and hung AutoCAD on the first
        // Create right after a switch.
        // A cache subscribes once and drops itself when this PAYLOAD is
        // present; the dialog then opens straight off the attached project's
        // own handles with no read at all.
        public static event Action ProjectChanged;

        public static void SetCurrentProject(string id)
        {
            // The test project OVERRIDES no project (2026-07-15, test only):
            // it never becomes CURRENT_PROJECT, everything that reads
            // GetCurrentProject sees none, and no write-back runs. The switch
            // FROM a real project into the test one is the user's own entry
            // and proceeds (EndNoProjectSession below)
            if (NoProjectThisSession)
            {
                // Test mode: a switch to a real
                // project IS the user's own entry into one, and the empty id
                // is the clear that follows the clean-exit decision
                if (string.IsNullOrEmpty(id)) return;
                EndNoProjectSession();
            }
            // id == "" means no current project (the deleted row kept one).
            string prev = GetSetting(CurrentProjectKey) ?? "";
            SwitchLog.Begin("Db.SetCurrentProject");
            bool droppedOnEntry = false;
            // The log entry is closed in finally, so a switch that throws is still recorded with
            // its from and to.
            try { droppedOnEntry = SetCurrentProjectTimed(id); }
            finally
            {
                // The a-ha table: "what is left, from this session's timings" no longer reads blind
                SwitchLog.End(() => "Db.SetCurrentProject " + (prev.Length == 0 ? "(no project)" : CodeOf(prev)) + " → "
                                    + (string.IsNullOrEmpty(id) ? "(no project)" : CodeOf(id)), droppedOnEntry);
            }
        }

        private static bool SetCurrentProjectTimed(string id)
        {
            // null and "" both mean no current project; every comparison below treats them as
            // equal.
            string prev = GetSetting(CurrentProjectKey);

            // 0.16.1: refuse BEFORE
            // dropping the outgoing project's claim and before running any
            // of its write-back code below — a switch INTO a project whose
            // file the office drive no longer holds (deleted, or moved, after
            // the config file or the one-item shortcut last recorded it) was
            // otherwise accepted silently, and the resulting failure often
            // surfaced much later, away from the switch itself. A project with
            // NO projfile_ record at all is deliberately not refused here:
            // ProjectFileOf lazy-mints one, and an empty id means "no current
            // project" — refusing that would strand the user, not protect them.
            string missingFile = null;
            bool gone;
            // An empty id skips the file check, so a switch to no project always goes ahead.
            using (SwitchLog.Time("the project file is where it was (PF2 gate)"))
                gone = !string.IsNullOrEmpty(id)
                       && ProjectFileGone(id, out missingFile);
            if (gone)
            {
                bool wasCurrent = string.Equals(prev ?? "", id,
                    StringComparison.Ordinal);
                NoteMissing(null, id, missingFile, wasCurrent, !wasCurrent);
                // The target is a different project whose file is gone. The switch is refused
                // before any claim or write-back, and the current project stays as it was. The
                // true return marks that something happened.
                if (!wasCurrent)
                {
                    RaiseMissing();
                    return true;
                }
                // An attached project's file vanished OUT FROM UNDER us
                // (moved/deleted mid-session) — treated exactly like an
                // ordinary switch to no project below (the same refusal at a
                // different time).
                id = "";
                prev = GetSetting(CurrentProjectKey);
            }

            // Everything about the project LEFT is at hand NOW, so its handle
            // cache retires HERE rather than at the top of the Open that
            // rebuilds for the project entered — which repaired the drawing
            // for a project already gone, and left the new one handle-less
            // (DrawingHandles: a cache built on another project's table would
            // write onto a DIFFERENT project's same-name item, and the Open
            // would look ready). The rebuild itself stays where it is: it
            // cannot share the attach's connection, which still holds this
            // project's database open.
            ForgetHomeSeen();

            // Ordinal comparison; null and "" count as the same project.
            bool changed = !string.Equals(prev ?? "", id ?? "",
                StringComparison.Ordinal);

            // Put the project being left back where the office has it, WORK ON
            // COPY on: left to stand on this PC it would run
            // under the next user's name, and what was done
            // to it must not die with the handle, or be mistaken for lost work.
            bool switchExitedCopy = false;
            if (WorkOnCopy)
            {
                // A clear always settles; only a forced re-attach (prev == id)
                // of the open project skips it.
                string leaving = changed ? prev : null;
                // This is the same id, switched again. A write-back runs only when the stored home
                // no longer matches the project's current file path.
                if (!changed && !string.IsNullOrEmpty(id))
                {
                    // Forced re-attach (recovery wizard move-match and
                    // published-path repair): prev == id, but the attach
                    // COPY's source is ProjectFileOf(id) — when the stored
                    // home no longer names that file, the work done since
                    // is written back before the re-attach.
                    string stored = GetSetting(KHome + id);
                    if (!string.IsNullOrEmpty(stored)
                        && !SamePath(stored, ProjectFileOf(id)))
                        leaving = id;
                }
                if (!string.IsNullOrEmpty(leaving))
                    using (SwitchLog.Time("the write-back of the project being left (EndWork)"))
                    {
                        switchExitedCopy = true;
                        // A failed write-back does not stop the switch. The copy stays on this PC.
                        try
                        {
                            WriteBackOutcome ex = EndWork(leaving, "the project closed");
                            SwitchLog.Note("write-back: " + ex.Result.ToString());
                            if (ex.Result == WriteBackResult.Written)
                                Say(ex.Said, false);
                        }
                        catch (Exception ex)
                        {
                            Fault.Note("Db.SetCurrentProject — the project being left was not written back; its copy stays on this PC and is sent next time", ex);
                        }
                    }
            }

            // The OFFICE's claim on that project ends with its opening session — unclaimed
            // is what the send looks for, the send asking is what decides whether more work
            // gets done on the project
            if (changed)
                using (SwitchLog.Time("the claim on the project being left let go"))
                    try { ProjectClaim.Release(prev); }
                    catch { }

            // The project entered is claimed for this session
            if (changed && !string.IsNullOrEmpty(id))
                using (SwitchLog.Time("the claim on the project entered"))
                    try { ProjectClaim.Pulse(id); }
                    catch { }

            // A copy left by the last session is picked up for the project
            // being opened now — once, as its Open is offered, and only when
            // that project is the one to carry the work back (WorkOnCopy).
            if (changed && WorkOnCopy && !string.IsNullOrEmpty(id))
                using (SwitchLog.Time("a copy left from the last session (CheckLeftover)"))
                    try { CheckLeftover(id); }
                    catch (Exception ex)
                    {
                        Fault.Note("Db.SetCurrentProject — the copy left from the last session was not checked", ex);
                    }
            // This counter is raised for the section below and always lowered in finally, even
            // when something throws.
            _switchHoldsCopiesPass++;
            try
            {
                using (SwitchLog.Time("current_project written (the first Open after it attaches the project)")) SetSessionProject(id, SwitchIsAnAct);

                // Re-root each pattern's stored fixture path to THIS
                // project's user folder so two projects' same-named fixtures no longer
                // collapse onto one shared file. Runs at the project level (the same
                // moment on Open Project / New Project / Project Switch), NOT at every
                // drawing open. Only on a real project switch, with no work on a copy,
                // and only when the project takes writes.
                if (changed && !WorkOnCopy && !string.IsNullOrEmpty(id) && !DeniesJobWrites(id))
                    using (SwitchLog.Time("the drawing paths re-rooted to the file's folder"))
                try
                {
                    string file = ProjectFileOf(id);
                    if (!string.IsNullOrEmpty(file) && File.Exists(file))
                        RerootDrawingPaths(file,
                            Path.GetDirectoryName(Path.GetFullPath(file)));
                } catch (Exception ex) { Fault.Note("Db.SetCurrentProject — the drawing paths were not re-rooted to the file's folder", ex); }

                // The project's caches are dropped once the switch is written,
                // so the next reader of the terms and fixtures reads them fresh
                using (SwitchLog.Time("the project's caches forgotten, the claim pulsed"))
                {
                    try { InvalidateJobItemProps(); } catch { }   // the project's own terms and its fixtures
                    try { InvalidateOwnColumns(); } catch { }     // this PC's own settings
                    // The seat's own cache reads FRESH after a switch rather
                    // than the old project's answer
                    try { Seat.ForgetSeen(); } catch { }
                    // The new project's claim is pulsed a second time, after the session setting
                    // is written. An empty id is passed through here too.
                    try { ProjectClaim.Pulse(id); } catch { }
                }
            }
            finally { _switchHoldsCopiesPass--; }
            // This runs on every call, including a forced re-attach with no change.
            using (SwitchLog.Time("the project's copies checked (the once-per-open pass)")) JobCopiesAfterAttach();

            // The steps from here run only when the project actually changed. A re-attach to the
            // same project skips them.
            if (!string.Equals(prev ?? "", id ?? "", StringComparison.Ordinal))
            {
                if (!string.IsNullOrEmpty(id))
                    using (SwitchLog.Time("the project's own prefixes (AdoptPrefixesIfNone)"))
                    try { AdoptPrefixesIfNone(); } catch (Exception ex)
                    {
                        Fault.Note("Db.SetCurrentProject — the project's own prefixes were not adopted; it reads the library's", ex);
                    }
                using (SwitchLog.Time("the variant map forgotten (CountEngine)"))
                try { CountEngine.VariantMapChanged(); } catch { }
                // The project's patterns written out (the location-independence
                // work), so a second PC gets patterns
                // that match the drawing they read
                if (!string.IsNullOrEmpty(id))
                    using (SwitchLog.Time("the project's patterns written out (UnpackJobPatterns)"))
                    try { UnpackJobPatterns(id); }
                    catch (Exception ex) { Fault.Note("Db.SetCurrentProject — the project's patterns were not written out", ex); }
                // Active listeners named in a log —
                // RaiseProjectChanged() is otherwise a black box
                RaiseProjectChanged();
            }
            RaiseMissing();
            // The result is true when the project changed, or when a write-back of the project
            // being left was attempted even without a change.
            return changed || switchExitedCopy;
        }

        // Every listener of one switch spends against the host's busy-notify
        // budget equally, so a cache that is cheap at rest can starve a later
        // command when it subscribes late — the per-listener spans decide who
        // is spending it
        static void RaiseProjectChanged()
        {
            try
            {
                var h = ProjectChanged;
                if (h == null) return;
                // Without switch logging, the multicast delegate is invoked directly with no
                // per-listener timing.
                if (!SwitchLog.Active) { h(); return; }
                foreach (Delegate d in h.GetInvocationList())
                {
                    string who;
                    try
                    {
                        // Only the listener's name for the log is worked out here. A failure while
                        // naming it falls back to a generic label.
                        who = (d.Method.DeclaringType != null
                            ? d.Method.DeclaringType.Name + "." : "") + d.Method.Name;
                    }
                    catch { who = "a listener"; }
                    using (SwitchLog.Time("ProjectChanged → " + who))
                        ((Action)d)();
                }
            }
            catch (Exception ex)
            {
                // An exception from any listener is logged here and not rethrown to the switch.
                Fault.Note("Db.SetCurrentProject — a listener failed on the switch", ex);
            }
        }

        // --- Categories (art pickers) --------------------------------------
        // The library's shelves, flat, then the focused project's own OVERLAY.
        // A shelf id exists in exactly one of the two
        // tables — a project's own id is a fresh GUID or a hard mirror of its
        // library original — so the overlay extends trees rather than fighting
        // over ids, and a project opened from a file on ANOTHER PC sees its
        // own words just as the maker's session saw them.
        public static List<Category> GetCategoriesFlat()
        {
            var lib = LibraryCategories();
            // With no project in scope, only the library shelves are returned.
            if (ScopeId().Length == 0) return lib;           // the library's own session: what it stocks
            List<Category> rows;
            try { rows = ProjectCategoryRows(); }
            catch (Exception ex)
            {
                // No such table, on a file that pre-dates 19 — every file built
                // since carries it, but the read reaches BEFORE the file's
                // schema does on the first open of a MIGRATED project.
                // 0.16.98: narrowed to "no such
                // table" like every other read in this file — any other
                // exception class (IO/disk/corruption) now logs instead of
                // silently dropping the project's own words without a trace.
                if (!NoSuchThing(ex))
                    Fault.Note("Db.GetCategoriesFlat — the project's own shelves were not read; the library's words show", ex);
                // If the project rows cannot be read, the library list is still shown.
                return lib;
            }
            return ProjectShelves.Overlay(lib, rows, ProjectShelfCode, ProjectShelfLayer);
        }

        static string ProjectShelfCode(string id) { return ProjectCategoryCode(id); }
        static string ProjectShelfLayer(string id)
        {
            string l;
            return ProjectCategoryLayer(id, out l) ? l : null;
        }

        static List<Category> LibraryCategories()
        {
            EnsureCreated();
            var list = new List<Category>();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,parent_id,name,sort,"
                    + "insert_layer,code,insert_color,insert_linetype,insert_lineweight "
                    + "FROM " + MainShelves + " ORDER BY sort,name;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new Category
                        {
                            Id = r.GetString(0),
                            ParentId = r.IsDBNull(1) ? null : r.GetString(1),
                            Name = r.GetString(2),
                            Sort = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                            InsertLayer = r.IsDBNull(4) ? null : r.GetString(4),
                            Code = r.IsDBNull(5) ? null : r.GetString(5),
                            InsertColor = r.IsDBNull(6) ? null : r.GetString(6),
                            InsertLinetype = r.IsDBNull(7) ? null : r.GetString(7),
                            InsertLineweight = r.IsDBNull(8) ? null : r.GetString(8)
                        });
                // The hub lanes this branch once dropped (0.14.4): the picker tree's own shelves now carry their kind
                FillShelfKinds(c, MainShelves, list);
            }
            return list;
        }

        // The project's own shelves as Category rows (id/parent_id/name/sort/
        // layer overrides), for the file-independence export that must carry
        // the project's whole stock. Empty unless a project is the current session scope.
        public static List<Category> ProjectCategoryRows()
        {
            var list = new List<Category>();
            // An empty list is returned when no project is in scope, so callers do not need to
            // check the scope first.
            if (ScopeId().Length == 0) return list;
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,parent_id,name,sort,insert_color,insert_linetype,insert_lineweight "
                    + "FROM " + ProjShelves + " ORDER BY sort,name;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new Category
                        {
                            Id = r.GetString(0),
                            ParentId = r.IsDBNull(1) || r.GetString(1).Length == 0 ? null : r.GetString(1),
                            Name = r.IsDBNull(2) ? "" : r.GetString(2),
                            Sort = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                            InsertColor = r.IsDBNull(4) ? null : r.GetString(4),
                            InsertLinetype = r.IsDBNull(5) ? null : r.GetString(5),
                            InsertLineweight = r.IsDBNull(6) ? null : r.GetString(6)
                        });
                // Hub lanes (0.14.4): the export rides the overlay below
                FillShelfKinds(c, ProjShelves, list);
            }
            return list;
        }

        // A project's new shelf name — the
        // maker-file pick-up path: copy the pending LIBRARY rows the listed
        // shelves need into the project, parents before children, INSIDE THE
        // PROJECT FILE (proj.job_categories). Ids KEEP their library identity
        // (seeding is one-way forever, so the project's shelf matches the
        // library's own later edits); a hard mirror carries its library kind.
        // Existing project ids are never touched. Returns the count seeded.
        internal static int SeedCategoriesInto(IEnumerable<string> shelfIds)
        {
            // Nothing is seeded without a project in scope or without ids to seed.
            if (shelfIds == null || ScopeId().Length == 0) return 0;

            var catById = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (Category c in LibraryCategories())
                if (c != null && !string.IsNullOrEmpty(c.Id)) catById[c.Id] = c;

            // Shelves already in the project are passed along, so only missing ones, along with
            // their missing ancestors, are taken.
            var already = new HashSet<string>(ProjectCategoryRows().Select(x => x.Id),
                StringComparer.Ordinal);
            // The order matters: parents come before children, so each row's parent already exists
            // when it is inserted.
            List<Category> ordered = ProjectShelves.ChainsToTake(shelfIds, catById, already);
            if (ordered.Count == 0) return 0;

            // One ISO-8601 UTC timestamp is shared by every row of this batch.
            string now = DateTime.UtcNow.ToString("o");
            using (var c = Open())
            {
                // BEGIN IMMEDIATE takes the write lock up front, so the batch either gets the lock
                // or fails before inserting anything.
                Exec(c, "BEGIN IMMEDIATE;");
                try
                {
                    foreach (Category cat in ordered)
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText =
                                "INSERT OR IGNORE INTO " + ProjShelves + "(id,parent_id,name,sort,"
                                + "insert_color,insert_linetype,insert_lineweight,copied_utc,hard_kind)\r\n"
                                + "                VALUES($i,$p,$n,$s,$c,$t,$w,$u,$k);";
                            cmd.Parameters.AddWithValue("$i", cat.Id);
                            cmd.Parameters.AddWithValue("$p", (object)cat.ParentId ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$n", cat.Name ?? "");
                            cmd.Parameters.AddWithValue("$s", cat.Sort);
                            cmd.Parameters.AddWithValue("$c", (object)cat.InsertColor ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$t", (object)cat.InsertLinetype ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$w", (object)cat.InsertLineweight ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$u", now);
                            cmd.Parameters.AddWithValue("$k", string.IsNullOrEmpty(cat.Kind)
                                ? (object)DBNull.Value : cat.Kind);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    Exec(c, "COMMIT;");
                }
                catch
                {
                    // On any failure the rollback is attempted, and the original exception is
                    // rethrown even if the rollback itself fails.
                    try { Exec(c, "ROLLBACK;"); } catch { }
                    throw;
                }
            }

            LibraryChanged();   // the new shelves appear in the project's picker
            return ordered.Count;
        }

        // Set one of the project's OWN shelf names' insert layer (a
        // project's retag of its own shelf, never the library's): row-only, no
        // drawing article.
        public static void SetProjectCategoryLayer(string categoryId, string layer,
            string color, string linetype, string lineweight)
        {
            if (string.IsNullOrEmpty(categoryId)) return;
            // A project shelf layer is refused outright when no project is open, rather than being
            // written to the library.
            if (ScopeId().Length == 0)
                throw new InvalidOperationException("a project's own shelf layer needs the project open");
            EnsureCreated();
            // The layer is always written. A null layer is stored as "", which clears it.
            SetSetting(CatLayerKey + categoryId, (layer ?? "").Trim());
            if (color != null || linetype != null || lineweight != null)
            {
                // The shelf is seeded first, because the UPDATEs below match by id and would
                // change no row if the shelf were not yet in the project.
                SeedCategoriesInto(new[] { categoryId });      // copies it in first if it is not there yet
                using (var c = Open())
                {
                    // Only the arguments that are not null are changed. Passing null leaves that
                    // column as it was, while "" clears it.
                    if (color != null)
                        ExecParam(c, "UPDATE " + ProjShelves + " SET insert_color=$v WHERE id=$i;",
                            "$v", color.Trim(), "$i", categoryId);
                    if (linetype != null)
                        ExecParam(c, "UPDATE " + ProjShelves + " SET insert_linetype=$v WHERE id=$i;",
                            "$v", linetype.Trim(), "$i", categoryId);
                    if (lineweight != null)
                        ExecParam(c, "UPDATE " + ProjShelves + " SET insert_lineweight=$v WHERE id=$i;",
                            "$v", lineweight.Trim(), "$i", categoryId);
                }
            }
            LibraryChanged();
        }

        // The library shelves the project's already-copied blocks hang off —
        // the shelves every project HAS, as opposed to the ones this design
        // reaches for tonight. The project's COPIES define what its drawings
        // need (the same property that makes the copies the project's whole
        // set — EnsureProjectCopies), and 0.13.12 established that the copies
        // sit under exactly these shelves.
        static List<string> ShelvesOfCopies()
        {
            var ids = new List<string>();
            // It reads this project's own copies — the picker-copies exemption,
            // lifted for exactly this call
            _jobCopyDepth++;
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT DISTINCT category_id FROM proj.job_blocks "
                                      + "WHERE COALESCE(category_id,'')<>'';";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) { if (!r.IsDBNull(0)) ids.Add(r.GetString(0)); }
                }
            }
            finally { _jobCopyDepth--; }
            return ids;
        }

        // The office's kind table brought into the project (0.13.14): every kind row with a layer becomes the project's own
        // setting, unless the project already overrides it.
        internal static int SeedOfficeKinds()
        {
            if (ScopeId().Length == 0) return 0;
            int n = 0;
            foreach (LayerKindRow r in GetLayerKinds())
            {
                string L = (r.Layer ?? "").Trim();
                // Kind rows with no layer are skipped and not counted.
                if (L.Length == 0) continue;
                // The canonical domain is used when it is not empty; otherwise the raw domain
                // forms the key.
                string dm = LandscapeSuite.Core.LayerKinds.Canon(r.Domain);
                string pk = LandscapeSuite.Core.LayerKinds.JobKey(dm.Length > 0 ? dm : r.Domain, r.Kind, r.Context);
                // A value the project already set itself is never overwritten, so running this
                // seeding again only fills gaps.
                if (IsProjectOverride(pk)) continue;
                SetSetting(pk, L);
                n++;
            }
            if (n > 0) LibraryChanged();
            return n;
        }

        // A shelf's signature clones brought across (0.14.5) — what used to
        // ride in on every open (0.13.12, now the dialog's once-per-project
        // offer)
        internal static int SeedShelfLineTypes(IEnumerable<string> shelfIds)
        {
            if (shelfIds == null || ScopeId().Length == 0) return 0;
            int n = 0;
            // Empty and repeated shelf ids are dropped, so each shelf is read once.
            foreach (string shelfId in shelfIds.Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.Ordinal))
            {
                List<CategorySymbol> offered;
                try { offered = GetCategorySymbols(shelfId); }
                catch (Exception ex) { Fault.Note("Db.SeedShelfLineTypes — a shelf's line types were not read from the library", ex); continue; }
                foreach (CategorySymbol sy in offered)
                {
                    if (sy == null || !sy.IsLinear) continue;
                    // A symbol the project already has is skipped, so seeding again adds nothing
                    // twice.
                    if (JobSymbol(sy.Id) != null) continue;        // already carried
                    if (CopySymbolIntoJob(sy.Id, false)) n++;
                }
            }
            return n;
        }

        // The project's clones of a shelf's line types, under its own name
        // (0.14.5 — a line type is a PROJECT FILE fact, so the picker stock
        // and the kind write agree). The default first, then by sort and name.
        public static List<CategorySymbol> ProjectLineTypes(string categoryId)
        {
            var list = new List<CategorySymbol>();
            if (string.IsNullOrEmpty(categoryId) || ScopeId().Length == 0) return list;
            try
            {
                foreach (CategorySymbol cs in CopySymbols().Values)
                {
                    if (cs == null || !cs.IsLinear) continue;
                    if (!string.Equals(cs.CategoryId ?? "", categoryId, StringComparison.Ordinal)) continue;
                    CategorySymbol j = JobSymbol(cs.Id);
                    if (j != null) list.Add(j);
                }
            }
            catch (Exception ex) { Fault.Note("Db.ProjectLineTypes — the project's line types were not read", ex); }
            // The default comes first, then by Sort, then by name ignoring case. A null name sorts
            // as "".
            return list.OrderByDescending(s => s.IsDefault).ThenBy(s => s.Sort)
                       .ThenBy(s => s.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        }

        // One project seeding: the shelves the project's copies hang off,
        // then the office kind table, then the shelves' line types. Returns a
        // compact summary for the operation's own report line ("the batch
        // does not stay silent", 09)
        internal static string SeedProjectCopies()
        {
            var said = new List<string>();
            // The shelf list is read once and used for both shelves and line types, so the line
            // types follow the same shelves that were seeded.
            List<string> shelves = ShelvesOfCopies();
            int cats = SeedCategoriesInto(shelves);
            if (cats > 0) said.Add(cats + " shelf name(s)");
            int kinds = SeedOfficeKinds();
            if (kinds > 0) said.Add(kinds + " kind table row(s)");
            int lt = SeedShelfLineTypes(shelves);
            if (lt > 0) said.Add(lt + " line type(s)");
            // An empty string means nothing was seeded in any of the three steps.
            return string.Join(", ", said.ToArray());
        }

        // Project-is-missing notices: a listener that subscribes late is
        // handed the ones raised before it, and a failing listener is logged
        public static event Action<MissingProject> ProjectFileMissing
        {
            add
            {
                List<MissingProject> flush;
                // The backlog is taken under the lock but delivered outside it, so a listener's
                // own work cannot hold GateLock.
                lock (GateLock)
                {
                    _missingHandlers += value;
                    // The backlog goes only to the first subscriber after it built up; it is
                    // cleared, so later subscribers do not receive the same notices.
                    flush = new List<MissingProject>(_missingUndelivered);
                    _missingUndelivered.Clear();
                }
                foreach (var n in flush)
                    try { value(n); }
                    catch (Exception ex) { Fault.Note("Db.ProjectFileMissing — a listener failed", ex); }
            }
            remove { lock (GateLock) _missingHandlers -= value; }
        }
    }
}
