using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>One line addressed to the user: the project's code, where its file
        /// was looked for, and — when there is work not yet written back — where that
        /// work is kept on this PC.</summary>
        public static string MissingLine(string code, string path, string keptCopy)
        {
            // Falls back to the generic "This project" when the code is blank, so the line never
            // starts with an empty name.
            string head = (string.IsNullOrWhiteSpace(code) ? "This project" : code.Trim())
                          + "'s project file is not at " + path + " · Projects ▸ Load a Project File";
            // The kept-copy clause appears only when there is unsent work; a null or empty copy
            // path leaves the line at the bare notice.
            if (!string.IsNullOrEmpty(keptCopy))
                head += " · your work not yet written back is kept on this PC at " + keptCopy;
            return head;
        }

        /// <summary>The local copy that holds work the source file was not given,
        /// when there really is unsent work — else null. A copy whose change counter
        /// matches the one marked at the last write-back is not unsent work.</summary>
        private static string UnsentCopy(SqliteConnection open, string pid)
        {
            try
            {
                // Without work-on-copy mode or a project id there is no local copy to speak of, so
                // nothing is reported as unsent.
                if (!WorkOnCopy || string.IsNullOrEmpty(pid)) return null;
                // Reads through the caller's open connection when one is given, so no second
                // connection is opened here.
                string local = WorkPath(open != null ? SettingOn(open, KWork + pid) : GetSetting(KWork + pid));
                if (string.IsNullOrEmpty(local) || !File.Exists(local)) return null;
                int marked;
                // The copy is unsent work unless the sync marker parses as an integer and equals
                // the copy's change counter now. A missing or unreadable marker counts as unsent,
                // so the copy is named rather than silently dropped.
                if (int.TryParse(open != null ? SettingOn(open, KSync + pid) : GetSetting(KSync + pid),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out marked)
                    && ChangeCounter(local) == marked) return null;
                // Any failure reading the marker or the counter yields null: the notice then
                // leaves out the kept-copy clause.
                return local;
            }
            catch { return null; }
        }

        /// <summary>A project's code from its id — on the open connection when one is
        /// to hand, so the line can be made without opening another one.</summary>
        private static string CodeOn(SqliteConnection open, string pid)
        {
            try
            {
                // With no connection to hand the ordinary lookup is used instead.
                if (open == null) return CodeOf(pid);
                using (SqliteCommand c = open.CreateCommand())
                {
                    c.CommandText = "SELECT code FROM projects WHERE id=$i;";
                    c.Parameters.AddWithValue("$i", pid);
                    string code = c.ExecuteScalar() as string;
                    // A project with no code row, or a blank code, is named by its id so the line
                    // always names something.
                    return string.IsNullOrWhiteSpace(code) ? pid : code;
                }
            }
            catch { return pid; }
        }

        /// <summary>Say it once per file: a project's file missing where it used to be is
        /// news; every refused open after that is the same news, and a user only learns it
        /// once. A notice merged into one already pending is not noted again.</summary>
        private static void NoteMissing(SqliteConnection open, string pid, string path, bool dropped, bool sayAlways)
        {
            // Code and kept copy are read before the gate lock is taken, so the lock is never held
            // across database reads.
            MissingProject add = new MissingProject { Id = pid ?? "", Path = path ?? "", Dropped = dropped,
                Code = CodeOn(open, pid), KeptCopy = UnsentCopy(open, pid) };
            add.Line = MissingLine(add.Code, add.Path, add.KeptCopy);
            lock (GateLock)
            {
                // The key is id plus path, so the same project missing at a new path is news
                // again.
                bool first = _fileMissingSaid.Add(add.Id + "|" + add.Path);
                add.Say = first || sayAlways;
                // A repeat that is neither forced nor a drop adds nothing the user has not heard,
                // so it is dropped here before any note is written.
                if (!add.Say && !add.Dropped) return;
                MissingProject p = _missingPending;
                // Only one notice waits at a time. A second notice for the same project folds into
                // it: a drop sticks once any merged notice was a drop, and saying sticks once any
                // wanted saying.
                if (p != null && p.Id == add.Id)
                {
                    p.Dropped = p.Dropped || add.Dropped;
                    p.Say = p.Say || add.Say;
                    // The kept copy is only filled in, never cleared. The line is replaced with it
                    // so the text the user sees names the copy.
                    if (p.KeptCopy == null && add.KeptCopy != null) { p.KeptCopy = add.KeptCopy; p.Line = add.Line; }
                    return;
                }
                // A notice for a different project replaces the pending one.
                _missingPending = add;
            }
            // The note is written outside the lock. A merged notice returns before this point, so
            // it is never written twice.
            Fault.Note("Db.ProjectGate — " + add.Code + " is no project: its file is not at " + add.Path
                       + (dropped ? " (it was current and was dropped, as Close This Project does)" : " (it was not opened)")
                       + "; nothing was made in its place and nothing was searched for"
                       + (add.KeptCopy != null ? "; the work not yet written back stays at " + add.KeptCopy : ""),
                new FileNotFoundException(add.Path));
        }

        /// <summary>The open project's file is missing: drop it the way Close This Project
        /// does — current_project cleared, memos and home marker out, id handed back — and
        /// say so once. For the open gate's use: a missing project must be gone, not remembered.</summary>
        private static bool DropMissingProject(SqliteConnection c, ProjectFileMissingException ex)
        {
            // With no current project there is nothing to drop; false tells the caller nothing was
            // done.
            string pid = SettingOn(c, CurrentProjectKey) ?? "";
            if (pid.Length == 0) return false;
            // The notice is queued first, while the project id is still known, and only then is
            // the session cleared.
            NoteMissing(c, pid, ex.Path, true, false);
            SetSessionProject("", false);
            DropProjSet();
            // The attach memo and the home memo are cleared, so the next open does not reuse state
            // for the dropped project.
            _attachHit = null;
            ForgetHomeSeen();
            return true;
        }

        /// <summary>
        /// True while this thread holds any of the data locks. Listeners must not be called then,
        /// since they may reach back into the data and wait on a lock.
        /// </summary>
        private static bool UnderDbLock()
        {
            return Monitor.IsEntered(SettingsLock) || Monitor.IsEntered(PropsLock) || Monitor.IsEntered(OverLock)
                   || Monitor.IsEntered(CopyLock) || Monitor.IsEntered(PicLock) || Monitor.IsEntered(GateLock);
        }

        private static void RaiseMissing()
        {
            // Raising is deferred while a data lock is held, and a re-entrant raise from a
            // listener is refused; the pending notice waits for a later call. The unlocked read is
            // only a quick exit, and the locked swap below decides.
            if (_missingPending == null || _missingRaising || UnderDbLock()) return;
            MissingProject pending;
            // Taken and cleared under the lock, so two threads cannot both deliver the same
            // notice.
            lock (GateLock) { pending = _missingPending; _missingPending = null; }
            if (pending == null) return;
            // Marks that a raise is under way; the finally below always clears it, even when a
            // listener throws.
            _missingRaising = true;
            try
            {
                // The close-time cleanup runs here, outside any data lock, and not in the drop
                // itself. Each step is guarded so one failure does not skip the rest.
                if (pending.Dropped)
                {
                    // The same as a close: the jobs' copies, the project's claim, the seats'
                    // memory, the symbol map and the project-changed listeners.
                    try { ForgetJobCaches(); } catch { }
                    try { ProjectClaim.Release(pending.Id); } catch { }
                    try { Seat.ForgetSeen(); } catch { }
                    try { CountEngine.VariantMapChanged(); } catch { }
                    try { Action pc = ProjectChanged; if (pc != null) pc(); }
                    catch (Exception ex) { Fault.Note("Db.ProjectGate — a ProjectChanged listener failed on the drop", ex); }
                }
                Action<MissingProject> h;
                lock (GateLock)
                {
                    h = _missingHandlers;
                    // With no handler attached yet, the notice is kept for later delivery rather
                    // than lost.
                    if (h == null) _missingUndelivered.Add(pending);
                }
                if (h != null)
                {
                    try { h(pending); }
                    catch (Exception ex) { Fault.Note("Db.ProjectFileMissing — a listener failed", ex); }
                }
            }
            finally { _missingRaising = false; }
        }

        /// <summary>True when the project's current file is not on disk. A home that cannot be
        /// reached stays "not proved": the share may simply be down, and announcing a missing
        /// project then would be a lie.</summary>
        public static bool ProjectFileGone(string pid, out string path)
        {
            path = null;
            // No project id means nothing to check, and the answer is "not missing".
            if (string.IsNullOrEmpty(pid)) return false;
            try
            {
                path = ProjectFileOf(pid);
                // A project with no recorded file is not called missing.
                if (string.IsNullOrEmpty(path)) return false;
                // A home whose share is known to be away is not called missing.
                if (ServerAway(pid)) return false;
                // A file that is present answers at once, with no probe of its home.
                if (File.Exists(path)) return false;
                HomeLook h = LookAtHome(path);
                // Only a home proved gone counts as missing. An unreachable home is remembered as
                // away and reported as not missing.
                if (h == HomeLook.Unreachable)
                {
                    // Remember the share is away, so the next check does not re-probe the dead address.
                    MarkServerAway(pid, path, CodeOf(pid));
                    return false;
                }
                // Any home state other than Gone or Unreachable also answers false.
                return h == HomeLook.Gone;
            }
            catch (Exception ex) { NoteOnce("Db.ProjectFileGone — could not tell; not called missing", ex); return false; }
        }

        /// <summary>When the project's file is gone, note it and raise the notice; true when it was gone.</summary>
        public static bool SayIfProjectFileGone(string pid)
        {
            string path;
            // The path comes back from the check itself, so the notice names the exact place that
            // was looked at.
            if (!ProjectFileGone(pid, out path)) return false;
            // Not a drop: the project is not current here, so nothing is cleared; only the notice
            // is queued and raised.
            NoteMissing(null, pid, path, false, false);
            RaiseMissing();
            return true;
        }

        /// <summary>Ask whether the current project's file is real and say so when it is not —
        /// the one-project version of the startup check, for the live app. The remembered home
        /// is forgotten first so this open is a fresh look.</summary>
        public static void CheckProjectFile()
        {
            try
            {
                // With no current project there is nothing to open, but a notice already waiting
                // is still delivered.
                if (ScopeId().Length == 0) { RaiseMissing(); return; }
                // The cached home answer would otherwise let this open skip the disk.
                ForgetHomeSeen();
                // Opening runs the open gate, which makes the missing-file check and raises the
                // notice; the connection itself is not used.
                using (Open()) { }
            }
            catch (Exception ex) { NoteOnce("Db.CheckProjectFile — the project's file could not be checked now", ex); }
        }

        private static bool HomeThere(string home)
        {
            // A cached "there" answer is trusted for HomeSeenFor ticks. A "not there" result is
            // never cached, so every miss looks at the disk again.
            long now = DateTime.UtcNow.Ticks;
            HomeSeen seen = _homeSeen;
            // The path compare ignores case, as Windows paths do.
            if (seen != null && string.Equals(seen.Path, home, StringComparison.OrdinalIgnoreCase)
                && now - seen.Ticks < HomeSeenFor) return true;
            bool there;
            // An exception while probing counts as absent and clears the cache.
            try { there = File.Exists(home); } catch { there = false; }
            _homeSeen = there ? new HomeSeen { Path = home, Ticks = now } : null;
            return there;
        }

        internal static void ForgetHomeSeen() { _homeSeen = null; }

        // --- project-only data that must reach back to the library ----

        /// <summary>Lays the library's project-only data into the open project's own copy, once per
        /// set: each set is seeded while its marker is not set in the project, and the marker is set
        /// after. A set that fails is tried again next open.</summary>
        internal static void ProjectOnlySeedsOnce(string pid)
        {
            // With no project, nothing is seeded and no marker is set.
            if (string.IsNullOrEmpty(pid)) return;
            try
            {
                // The marker is set only after the seed returns. A throw skips it, so the set is
                // tried again on the next open; a set that ran but changed nothing still counts as
                // done.
                if (ProjectMeta(pid, SeedDrawAsMarker) != "1")
                {
                    int n = SeedDrawAsIntoCopies();
                    SetProjectMeta(pid, SeedDrawAsMarker, "1");
                    if (n > 0) Fault.Act("project › " + n + " item(s) took their Draw As from the library into the project's own copy, once (PIO1)");
                }
            }
            catch (Exception ex) { Fault.Note("Db.ProjectOnlySeedsOnce — Draw As was not seeded into the copies; tried again next open", ex); }
            // Each set has its own try, so one failed set does not stop the sets after it.
            try
            {
                if (ProjectMeta(pid, SeedShelvesMarker) != "1")
                {
                    string done = SeedShelvesIntoProject();
                    SetProjectMeta(pid, SeedShelvesMarker, "1");
                    if (done.Length > 0) Fault.Act("project › " + done + " — taken from the library into the project once, so the library no longer reaches it (PIO1)");
                }
            }
            catch (Exception ex) { Fault.Note("Db.ProjectOnlySeedsOnce — the shelf words, prefixes and office defaults were not seeded; tried again next open", ex); }
            try
            {
                if (ProjectMeta(pid, SeedCopiesMarker) != "1")
                {
                    string done = SeedProjectCopies();
                    SetProjectMeta(pid, SeedCopiesMarker, "1");
                    if (done.Length > 0) Fault.Act("project › " + done + " — taken from the library into the project once, so the library no longer reaches it (PIO1)");
                }
            }
            catch (Exception ex) { Fault.Note("Db.ProjectOnlySeedsOnce — the shelves, the kind table and the line types were not laid in; tried again next open", ex); }
            // The remaining once-per-project seeds run in this order after the three above.
            ShelvesByPathOnce(pid);
            SeedToolKindsOnce(pid);
            ShelfKindsOnce(pid);
            SiteElementsOnce(pid);
            AnnoStandardOnce(pid);
            SymbolNamesOnce(pid);
            BubblesCopyOnce(pid);
            ThrowsToMmOnce(pid);
            PlanterPrefixProjectOnce(pid);
            UsageWordsProjectOnce(pid);
        }

        /// <summary>A shelf's insert layer as the project has it. <paramref name="layer"/> null when
        /// unset or when no project is open. One key per shelf id.</summary>
        public static bool ProjectCategoryLayer(string categoryId, out string layer)
        {
            layer = null;
            // The layer is read from the project's settings and never from the library, so with no
            // project open it is left null.
            if (string.IsNullOrEmpty(categoryId) || ScopeId().Length == 0) return false;
            layer = GetSetting(CatLayerKey + categoryId);
            // An empty string is a set value here: true with "" means the project was given an
            // empty layer on purpose.
            return layer != null;
        }

        /// <summary>Lays the library's drawings shelf words, prefixes and office defaults into
        /// the project once: fills each project item's missing category path and domain, copies the
        /// library's prefixes, deposits the insert layers of every shelf the project's items use and
        /// their ancestors, and seeds the office defaults. Returns a short report for the Fault
        /// message, "" when nothing was taken.</summary>
        internal static string SeedShelvesIntoProject()
        {
            // Each non-empty part goes into the comma-joined report, for example "3 item(s)' shelf
            // words, 12 shelf prefix(es)"; nothing taken gives "".
            System.Collections.Generic.List<string> done = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<Category> all = LibraryCategories();
            var byId = new System.Collections.Generic.Dictionary<string, Category>(StringComparer.Ordinal);
            // A later duplicate id overwrites an earlier one.
            foreach (Category c in all) if (c != null && !string.IsNullOrEmpty(c.Id)) byId[c.Id] = c;
            int cleared = 0;
            var used = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Raises the job-copy depth for the reads and writes below, and the finally lowers it
            // again whatever happens.
            _jobCopyDepth++;
            try
            {
                // All rows are read on one connection, then written on another, so no reader is
                // open while the update runs.
                var rows = new System.Collections.Generic.List<string[]>();
                using (SqliteConnection c = Open())
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT block_id, category_id, COALESCE(category_path,''), COALESCE(domain,'') FROM proj.job_blocks;";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read()) rows.Add(new[] { r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetString(2), r.GetString(3) });
                }
                using (SqliteConnection c = Open())
                {
                    // An IMMEDIATE transaction takes the write lock up front, so all the row
                    // updates land together or none do.
                    Exec(c, "BEGIN IMMEDIATE;");
                    try
                    {
                        foreach (string[] row in rows)
                        {
                            // Used shelves are gathered from every row, including rows already
                            // complete, so their layers are still seeded.
                            if (row[1].Length > 0) used.Add(row[1]);
                            if (row[2].Length > 0 && row[3].Length > 0) continue;   // already has its address
                            // Only a missing part is derived, and a part already there is kept. A
                            // row with a blank category id gets whatever the helpers return for
                            // "".
                            string path = row[2].Length > 0 ? row[2] : CategoryPathOf(row[1], all);
                            string dom = row[3].Length > 0 ? row[3] : Domain.OfCategory(row[1], all);
                            ExecParam(c, "UPDATE proj.job_blocks SET category_path=$p, domain=$d WHERE block_id=$b;",
                                "$p", path, "$d", dom, "$b", row[0]);
                            cleared++;
                        }
                        Exec(c, "COMMIT;");
                    }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                }
            }
            finally { _jobCopyDepth--; }
            // Cached job copies are dropped only after the commit, and only when a row actually
            // changed.
            if (cleared > 0) { InvalidateJobCopies(); done.Add(cleared + " item(s)' shelf words"); }

            // Every prefix the library has, for the project's own run.
            int prefixes = CopyLibraryPrefixesToProject(onlyMissing: false);
            if (prefixes > 0) done.Add(prefixes + " shelf prefix(es)");

            // The insert layer each shelf places its drawing on, for the shelves this project uses
            // and their ancestors; never a value the project already has.
            int layers = 0;
            // Ancestors shared by several shelves are checked each time, but a layer the project
            // already has is skipped, so each is deposited only once.
            foreach (string cid in used) layers += SeedShelfLayers(cid, byId);
            if (layers > 0) done.Add(layers + " shelf layer(s)");

            int defaults = SeedOfficeDefaults();
            if (defaults > 0) done.Add(defaults + " office default(s)");
            return string.Join(", ", done.ToArray());
        }

        /// <summary>Deposit the insert layers of a shelf and its ancestors into the project, where the
        /// project has none yet (a library NULL deposits as ""). Returns how many were deposited.</summary>
        private static int SeedShelfLayers(string categoryId, System.Collections.Generic.Dictionary<string, Category> byId)
        {
            int n = 0;
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            string id = categoryId;
            // The seen set stops a cycle in the parent chain; an id not in the library ends the
            // walk.
            while (!string.IsNullOrEmpty(id) && seen.Add(id))
            {
                Category cat;
                if (!byId.TryGetValue(id, out cat) || cat == null) break;
                string proj;
                // Only an unset layer is written, so a layer the project chose is never
                // overwritten.
                if (!ProjectCategoryLayer(cat.Id, out proj))
                {
                    // A null library layer is stored as "", which still counts as set and ends
                    // future seeding for that shelf.
                    SetSetting(CatLayerKey + cat.Id, cat.InsertLayer ?? "");
                    n++;
                }
                id = cat.ParentId;
            }
            return n;
        }

        /// <summary>Deposit one library shelf's prefix and layer, its name and its line types into the
        /// open project — for the shelf and its ancestors. Each of the three steps is independent: one
        /// failing does not skip the others.</summary>
        internal static void SeedShelfOf(string categoryId)
        {
            // With no open project there is nowhere to deposit, so nothing is done.
            if (string.IsNullOrEmpty(categoryId) || ScopeId().Length == 0) return;
            try
            {
                var byId = new System.Collections.Generic.Dictionary<string, Category>(StringComparer.Ordinal);
                foreach (Category c in LibraryCategories()) if (c != null && !string.IsNullOrEmpty(c.Id)) byId[c.Id] = c;
                // The prefixes of the shelf and its ancestors that the project does not have yet.
                var codes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                var runSeen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                string rid = categoryId;
                // The parent walk stops on a cycle or an unknown id, the same as in
                // SeedShelfLayers.
                while (!string.IsNullOrEmpty(rid) && runSeen.Add(rid))
                {
                    Category cat;
                    if (!byId.TryGetValue(rid, out cat) || cat == null) break;
                    // A prefix the project already has is never replaced; a null library code is
                    // stored as "".
                    if (ProjectCategoryCode(cat.Id) == null) codes[cat.Id] = cat.Code ?? "";
                    rid = cat.ParentId;
                }
                // All the collected prefixes are written in a single call.
                if (codes.Count > 0) SetProjectCategoryCodes(codes);
                SeedShelfLayers(categoryId, byId);
            }
            catch (Exception ex) { Fault.Note("Db.SeedShelfOf — the shelf's prefix and layer were not taken into the project", ex); }
            // Runs even when the prefix and layer step threw.
            try { SeedCategoriesInto(new[] { categoryId }); }
            catch (Exception ex) { Fault.Note("Db.SeedShelfOf — the shelf's name was not taken into the project; the next open lays it in", ex); }
            try { SeedShelfLineTypes(new[] { categoryId }); }
            catch (Exception ex) { Fault.Note("Db.SeedShelfOf — the shelf's line types were not copied into the project", ex); }
        }

        /// <summary>Copies the library's Draw As fields of every project item into the project's
        /// own copy where they differ, then carry each symbol the copies reference into the job.
        /// Returns how many items were changed.</summary>
        internal static int SeedDrawAsIntoCopies()
        {
            int cleared = 0;
            _jobCopyDepth++;
            try
            {
                using (SqliteConnection c = Open())
                {
                    var rows = new System.Collections.Generic.List<string[]>();
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.CommandText =
                            "SELECT j.block_id, b.field, b.value,\r\n" +
                            "                                                   (SELECT p.value FROM proj.job_block_props p\r\n" +
                            "                                                     WHERE p.block_id=j.block_id AND p.field=b.field)\r\n" +
                            "                                            FROM proj.job_blocks j\r\n" +
                            "                                            JOIN main.block_props b ON b.block_id=j.block_id\r\n" +
                            "                                            WHERE b.field IN ($f0,$f1);";
                        // Both Draw As fields are bound as parameters, so the library's values for
                        // exactly those two are compared with the project's copy.
                        cmd.Parameters.AddWithValue("$f0", DrawAsFields[0]);
                        cmd.Parameters.AddWithValue("$f1", DrawAsFields[1]);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read()) rows.Add(new[] { r.GetString(0), r.GetString(1),
                                r.IsDBNull(2) ? "" : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3) });
                    }
                    var changed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                    Exec(c, "BEGIN IMMEDIATE;");
                    try
                    {
                        foreach (string[] row in rows)
                        {
                            // The compare ignores surrounding whitespace: values that differ only
                            // in spaces are left as they are, and a value that is written is
                            // written trimmed.
                            if (row[3] != null && string.Equals(row[3].Trim(), row[2].Trim(), StringComparison.Ordinal)) continue;
                            ExecParam(c, "INSERT INTO proj.job_block_props(block_id,field,value) VALUES($b,$f,$v)\r\n" +
                                         "                                           ON CONFLICT(block_id,field) DO UPDATE SET value=$v;",
                                "$b", row[0], "$f", row[1], "$v", row[2].Trim());
                            // An item counts once however many of its fields changed.
                            changed.Add(row[0]);
                        }
                        Exec(c, "COMMIT;");
                    }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                    cleared = changed.Count;
                }
            }
            finally { _jobCopyDepth--; }
            // The symbol copy below runs even when nothing changed, so symbols left out by an
            // earlier run are still carried in.
            if (cleared > 0) InvalidateJobCopies();
            // Carry each distinct symbol the project's copies reference into the job.
            foreach (string sid in PlantsSymbolIdsOnCopies())
            {
                // One symbol failing does not stop the rest.
                try { CopySymbolIntoJob(sid, false); }
                catch (Exception ex) { Fault.Note("Db.SeedDrawAsIntoCopies — a plants symbol was not copied into the project", ex); }
            }
            return cleared;
        }

        /// <summary>Distinct symbol ids the project's own copies reference through Draw As,
        /// trimmed; a read error yields an empty list.</summary>
        private static System.Collections.Generic.List<string> PlantsSymbolIdsOnCopies()
        {
            var ids = new System.Collections.Generic.List<string>();
            try
            {
                using (SqliteConnection c = Open())
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    // Only the second Draw As field holds a symbol id; blank and null values are
                    // left out in SQL.
                    cmd.CommandText = "SELECT DISTINCT value FROM proj.job_block_props WHERE field=$f AND COALESCE(value,'')<>'';";
                    cmd.Parameters.AddWithValue("$f", DrawAsFields[1]);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read()) if (!r.IsDBNull(0)) ids.Add(r.GetString(0).Trim());
                }
            }
            catch (Exception ex) { Fault.Note("Db.PlantsSymbolIdsOnCopies — not read", ex); }
            return ids;
        }

        /// <summary>A drawing file the open project does not carry — say it once (the library's file
        /// is not used). As an expected matter when Health names it, else as a note.</summary>
        private static void NoteMissingFile(BlockDef def)
        {
            if (def == null) return;
            // The "f:" prefix keeps file keys apart from symbol keys in the shared set; each item
            // is reported once until the set is cleared.
            lock (_missingSaid) { if (!_missingSaid.Add("f:" + (def.Id ?? def.Name ?? ""))) return; }
            string what = "Db.ResolveSource — " + (def.Name ?? def.Id)
                + ": its drawing file is missing from the project; the library's file is not used (PIO1). Project Health ▸ Take Them From the Library";
            // A gap that Health names is logged as expected; any other relative file is logged as
            // a note.
            if (IsMissingFileHealthSays(def))
                Fault.Expected(what,
                    new FileNotFoundException(def.SourceRelPath ?? ""),
                    "a project copy without its file: Health's No Copy of Their File row names it, Take Them From the Library");
            else Fault.Note("Db.ResolveSource, not a project copy — " + (def.Name ?? def.Id)
                + ": a relative drawing file on a project, not on Health's No Copy of Their File row (PIO1)",
                new FileNotFoundException(def.SourceRelPath ?? ""));
        }

        /// <summary>True when the item is a project copy whose drawing file is not in the project's folder.</summary>
        internal static bool IsMissingFileHealthSays(BlockDef def)
        {
            try
            {
                // Only a project copy can be on Health's row; any failure answers false.
                if (def == null || string.IsNullOrEmpty(def.Id) || !IsJobCopy(def.Id)) return false;
                return !ProjectFileThere(JobItemsDirNoCreate(), def.SourceRelPath);
            }
            catch { return false; }
        }

        /// <summary>A symbol the open project has no copy of — say it once.</summary>
        private static void NoteMissingSymbol(string symbolId)
        {
            // Once per symbol id until the set is cleared.
            lock (_missingSaid) { if (!_missingSaid.Add("s:" + symbolId)) return; }
            Fault.Note("Db.GetCategorySymbol — symbol " + symbolId + " has no copy on the open project; the library's is not used (PIO1). Project Health ▸ Take Them From the Library");
        }

        /// <summary>The open project's items whose files are not in its own folder, read from the open
        /// copy: a drawing file, or a symbol body (absent from job_symbols while the library has it, or
        /// its file gone). Empty with no open project.</summary>
        public static System.Collections.Generic.List<MissingFile> MissingFiles()
        {
            var list = new System.Collections.Generic.List<MissingFile>();
            string pid = ScopeId();
            // No project open gives an empty list rather than an error.
            if (pid.Length == 0) return list;
            _jobCopyDepth++;
            try
            {
                string folder = JobItemsDirNoCreate();
                // Symbol ids map to their stored file path; a null path becomes "", which counts
                // as present.
                var jobSrc = new Dictionary<string, string>(StringComparer.Ordinal);
                using (SqliteConnection c = Open())
                {
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id, source_path, kind FROM proj.job_symbols;";
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read()) jobSrc[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                    }
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.CommandText =
                            "SELECT j.block_id, j.name, j.source_path,\r\n" +
                            "                                                   COALESCE(NULLIF((SELECT p.symbol_id FROM proj.project_items p\r\n" +
                            "                                                                     WHERE p.project_id=$p AND p.block_id=j.block_id),''),\r\n" +
                            "                                                            j.lib_symbol_id)\r\n" +
                            "                                            FROM proj.job_blocks j ORDER BY j.name;";
                        cmd.Parameters.AddWithValue("$p", pid);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                string bid = r.GetString(0), nm = r.IsDBNull(1) ? "" : r.GetString(1);
                                string src = r.IsDBNull(2) ? "" : r.GetString(2), sid = r.IsDBNull(3) ? "" : r.GetString(3);
                                // One item can give two entries: one for its drawing file and one
                                // for its symbol.
                                if (src.Length > 0 && !ProjectFileThere(folder, src))
                                    list.Add(new MissingFile { BlockId = bid, Name = nm, What = "source" });
                                if (sid.Length > 0)
                                {
                                    // The project's own symbol row decides. A symbol with no row is
                                    // missing only when the library has it to give.
                                    string path;
                                    if (!jobSrc.TryGetValue(sid, out path))
                                    {
                                        // A symbol the project never copied is reported only when
                                        // the library has a row to give it from.
                                        if (LibrarySymbolRow(sid) != null)
                                            list.Add(new MissingFile { BlockId = bid, Name = nm, What = "symbol", SymbolId = sid });
                                    }
                                    else if (path.Length > 0 && !ProjectFileThere(folder, path))
                                        list.Add(new MissingFile { BlockId = bid, Name = nm, What = "symbol", SymbolId = sid });
                                }
                            }
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.MissingFiles — the project's files were not checked", ex); }
            finally { _jobCopyDepth--; }
            // On a read error the list holds whatever was found before the failure.
            return list;
        }

        private static bool ProjectFileThere(string folder, string stored)
        {
            // An empty stored path counts as present, so items with no file are never reported as
            // missing.
            if (string.IsNullOrEmpty(stored)) return true;
            // A stored path outside the items area counts as absent, even when that file exists.
            if (!IsItemsPath(stored)) return false;   // an outside path the project is not told about
            // A project with no items folder yet has none of its files.
            if (folder == null) return false;
            try { return File.Exists(ResolveJobPath(folder, stored, false)); } catch { return false; }
        }

        /// <summary>Copy the named project items' files out of the library into the project's own folder
        /// and re-point them at the project. Returns how many re-pointed.</summary>
        public static int TakeFilesFromLibrary(System.Collections.Generic.IEnumerable<string> blockIds)
        {
            int n = 0;
            // Returns 0 when no ids are given or no project is open.
            if (blockIds == null || ScopeId().Length == 0) return 0;
            // JobItemsDir is used here, not the no-create form, since files are about to be
            // written into the folder.
            string folder = JobItemsDir();
            if (folder == null) { Fault.Note("Db.TakeFilesFromLibrary — the project has no folder for its files"); return 0; }
            var want = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (string id in blockIds) if (!string.IsNullOrEmpty(id)) want.Add(id);
            // Taking a file only adds copies, so one check up front stays true for the whole pass.
            var missing = MissingFiles();   // checked ONCE: the pass only adds copies
            _jobCopyDepth++;
            try
            {
                var takenIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (MissingFile m in missing)
                {
                    if (!want.Contains(m.BlockId)) continue;
                    try
                    {
                        if (m.What == "symbol")
                        {
                            // Returns null when the library has no such symbol either, and that
                            // entry is skipped.
                            CategorySymbol take = PrepareSymbolCopy(m.SymbolId, folder, true);
                            if (take == null) continue;      // not in the library either
                            using (SqliteConnection c = Open())
                                ExecParam(c, "INSERT INTO proj.job_symbols(id,category_id,name,source_path,units,is_dynamic,thumb_path,kind,\r\n" +
                                             "                                                 hatch_pattern,hatch_scale,hatch_angle,hatch_color,linear_linetype,linear_width,linear_color,linear_ltscale)\r\n" +
                                             "                                               VALUES($id,$c,$n,$s,$u,$dy,$t,$k,$hp,$hs,$ha,$hc,$ll,$lw,$lc,$ls)\r\n" +
                                             "                                               ON CONFLICT(id) DO UPDATE SET source_path=$s, thumb_path=COALESCE(NULLIF(job_symbols.thumb_path,''),$t);",
                                    "$id", take.Id, "$c", take.CategoryId, "$n", take.Name, "$s", take.SourceRelPath,
                                    "$u", take.Units, "$dy", take.IsDynamic ? "1" : "0", "$t", take.ThumbPath, "$k", take.Kind,
                                    "$hp", take.HatchPattern, "$hs", take.HatchScale.ToString("R", CultureInfo.InvariantCulture),
                                    "$ha", take.HatchAngle.ToString("R", CultureInfo.InvariantCulture), "$hc", take.HatchColor,
                                    "$ll", take.LinearLinetype, "$lw", take.LinearWidth.ToString("R", CultureInfo.InvariantCulture),
                                    "$lc", take.LinearColor, "$ls", take.LinearLtScale.ToString("R", CultureInfo.InvariantCulture));
                            // Counted only when the stored path now points inside the items area,
                            // or is empty; an outside path would still read as missing.
                            if (IsItemsPath(take.SourceRelPath) || string.IsNullOrEmpty(take.SourceRelPath))
                                takenIds.Add(m.BlockId);
                        }
                        else
                        {
                            BlockDef lib;
                            using (SqliteConnection c = Open()) lib = ReadLibraryBlockOn(c, m.BlockId);
                            if (lib == null || string.IsNullOrEmpty(lib.SourceRelPath))
                            {
                                Fault.Note("Db.TakeFilesFromLibrary — " + m.Name + ": the library no longer has its drawing file"); continue;
                            }
                            var miss = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            // The copy takes a name from the item's id. A null result means the
                            // copy did not happen, and the row is left pointing where it did.
                            string moved = CopyIntoJob(ResolveJobPath(null, lib.SourceRelPath, false), folder, SafeName(m.BlockId), miss, true, "source DWG", m.BlockId);
                            if (moved == null) continue;
                            using (SqliteConnection c = Open())
                                ExecParam(c, "UPDATE proj.job_blocks SET source_path=$s WHERE block_id=$b;", "$s", moved, "$b", m.BlockId);
                            takenIds.Add(m.BlockId);
                        }
                    }
                    catch (Exception ex) { Fault.Note("Db.TakeFilesFromLibrary — " + m.Name + "'s file was not taken from the library", ex); }
                }
                // Counts items, not files, so an item whose source and symbol were both taken
                // counts once.
                n = takenIds.Count;
            }
            finally { _jobCopyDepth--; }
            // Runs even when nothing was taken.
            InvalidateJobCopies();   // a re-pointed path read while the copies were copied is no longer true
            // Clearing lets items that are still missing be reported again after the pass.
            lock (_missingSaid) _missingSaid.Clear();   // a new project folder must speak for itself
            return n;
        }
    }
}
