using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Threading;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Remember that the open project left this callout bubble as it is against its library's present
        /// state, so it is not offered again until the library changes once more.
        /// </summary>
        public static void LeaveLibraryBubble(string id)
        {
            // ScopeId is wrapped so that a failure to find the working project reads as no
            // project, and the Leave It becomes a quiet no-op rather than a fault.
            string pid = "";
            try { pid = ScopeId() ?? ""; } catch { pid = ""; }
            if (pid.Length == 0 || string.IsNullOrEmpty(id)) return;
            // A bubble whose library block cannot be found has no signature to remember, so
            // nothing is written for it.
            var blk = GetCalloutBlock(id);
            if (blk == null) return;
            try
            {
                using (SqliteConnection conn = Open())
                {
                    // The table is made first so the UPDATE has something to hit on a project that
                    // has not held a callout copy yet. An id with no row is updated zero times,
                    // without error.
                    JobCalloutsEnsure(conn, pid);
                    // The stored left_sig is the library's signature at the moment of the Leave
                    // It. BubblesToOffer compares against it, so the bubble comes back only once
                    // the library's signature moves on.
                    ExecParam(conn,
                        "UPDATE proj.job_callouts SET left_sig=$s WHERE id=$i;",
                        "$s", LibrarySig(blk), "$i", id);
                }
            }
            catch (Exception ex) { Fault.Note("Db.LeaveLibraryBubble — the Leave It was not kept; it is offered again at the next Save", ex); }
        }

        /// <summary>
        /// The project's worn bubbles that now differ from their libraries and have not been Left It
        /// against the library's present state.
        /// </summary>
        public static List<string> BubblesToOffer()
        {
            var done = new List<string>();
            string pid = "";
            try { pid = ScopeId() ?? ""; } catch { pid = ""; }
            if (pid.Length == 0) return done;
            // Maps each copied bubble id to its left_sig, with an empty string for never Left It.
            // Ordinal matches the exact id text the rows hold.
            var left = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using (SqliteConnection conn = Open())
                {
                    JobCalloutsEnsure(conn, pid);
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // COALESCE turns a NULL left_sig into an empty string, so GetString never
                        // meets a DBNull and "never left" is simply a length of 0.
                        cmd.CommandText = "SELECT id, COALESCE(left_sig,'') FROM proj.job_callouts;";
                        using (SqliteDataReader rd = cmd.ExecuteReader())
                            while (rd.Read()) left[rd.GetString(0)] = rd.GetString(1);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.BubblesToOffer", ex); return done; }
            // Only bubbles both worn in the drawing and held in the project's callout table are
            // considered. A read failure above returns an empty list instead of offering
            // everything.
            foreach (string id in WornBubbleIds())
            {
                string push;
                if (!left.TryGetValue(id, out push)) continue;                // not in the project's callout table
                var blk = GetCalloutBlock(id); if (blk == null) continue;
                // the library moved again since the Leave It — offer once more, else stay out of the way.
                if (push.Length > 0 && string.Equals(push, LibrarySig(blk), StringComparison.Ordinal)) continue;
                // The Leave It check comes before the diff, so a left bubble costs one signature
                // comparison rather than a full comparison against the library.
                if (DiffBubbleWithLibrary(id).Count > 0) done.Add(id);
            }
            return done;
        }

        /// <summary>
        /// The folder names of the project's callout copies — one per row of job_callouts, none when
        /// the table is not there yet.
        /// </summary>
        internal static HashSet<string> CalloutCopyFolders(SqliteConnection c)
        {
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // The table is looked up in the attached proj schema first, because selecting from
                // a missing table throws. A file that never held callouts yields an empty set.
                cmd.CommandText = "SELECT COUNT(*) FROM proj.sqlite_master WHERE type='table' AND name='job_callouts';";
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) return folders;
                cmd.CommandText = "SELECT id FROM proj.job_callouts;";
                using (SqliteDataReader rd = cmd.ExecuteReader())
                    while (rd.Read())
                        if (!rd.IsDBNull(0)) folders.Add(SafeName(rd.GetString(0)));
            }
            return folders;
        }

        /// <summary>
        /// Bring another file's callouts into a project as whole bubbles — their rows and the drawing
        /// bytes the other file holds under their Items folders. Dedup is by id; rows already present
        /// are left alone.
        /// </summary>
        internal static int BringInCallouts(SqliteConnection mine, SqliteConnection theirs,
                                            Dictionary<string, byte[]> files)
        {
            // When the other file has no callout table there is nothing to bring, and this file's
            // schema is left untouched.
            if (!TablesOf(theirs, null).Contains(JobCalloutsTable)) return 0;
            using (SqliteCommand cmd = mine.CreateCommand())
            {
                // A file opened before the table existed gets it here.
                cmd.CommandText =
                    @"CREATE TABLE IF NOT EXISTS proj.job_callouts(
  id TEXT PRIMARY KEY,
  name TEXT NOT NULL DEFAULT '',
  source_path TEXT,
  code_attr TEXT, qty_attr TEXT, east_attr TEXT, north_attr TEXT,
  lib_sig TEXT, left_sig TEXT, copied_utc TEXT);";
                cmd.ExecuteNonQuery();
            }
            // The columns are read from this file's table, so InsertRow writes only what this
            // schema knows. Extra columns from a newer source file are dropped.
            var cols = ColsOf(mine, "proj", JobCalloutsTable);
            var rows = new List<Dictionary<string, object>>();
            using (SqliteCommand cmd = theirs.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM job_callouts;";
                using (SqliteDataReader rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // Column names are matched case-insensitively, so d["id"] finds the key
                        // whatever casing the other file used.
                        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < rd.FieldCount; i++) d[rd.GetName(i)] = rd.IsDBNull(i) ? null : rd.GetValue(i);
                        rows.Add(d);
                    }
            }
            int made = 0;
            var folders = new List<string>();                                // the paths the new bubbles own
            foreach (var d in rows)
            {
                string id = Convert.ToString(d["id"]);
                // name is not unique in either store — dedup by id so two parks' school callouts arrive apart.
                if (string.IsNullOrEmpty(id) || ScalarTextParam(mine,
                        "SELECT id FROM proj.job_callouts WHERE id=$k;", "$k", id) != null) continue;
                // Rows come across as they stand, left_sig included, so a Leave It taken in the
                // other file travels with the bubble.
                InsertRow(mine, "proj.job_callouts", cols, d, false);
                // The trailing separator stops id "ab" from claiming the files of id "abc". Paths
                // are compared with backslashes, so job_files paths are normalised below.
                folders.Add("Items\\Callouts\\" + SafeName(id) + "\\");
                made++;
            }
            // The drawing bytes ride the other file's own Items copies.
            if (folders.Count > 0 && TablesOf(theirs, null).Contains("job_files"))
                using (SqliteCommand cmd = theirs.CreateCommand())
                {
                    cmd.CommandText = "SELECT path, data FROM job_files;";
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            string p = rd.GetString(0).Replace('/', '\\');
                            foreach (string f in folders)
                                if (p.StartsWith(f, StringComparison.OrdinalIgnoreCase) && !rd.IsDBNull(1))
                                { files[p] = (byte[])rd.GetValue(1); break; }
                        }
                }
            // Cached callout state is dropped only when a row actually arrived. When no row is
            // new, the cache stays valid.
            if (made > 0) ForgetJobCallouts();
            return made;
        }

        /// <summary>
        /// The library changed underneath this process — a symbol saved, a category edited. Everything
        /// remembered about the job's copies is forgotten.
        /// </summary>
        internal static void InvalidateJobCopies()
        {
            // Bumping _copyGen lets a reader that took its snapshot before this call recognise
            // that the snapshot is stale.
            lock (CopyLock) { _copyGen++; _copyPid = null; _copyIds = null; _copyProps = null; _copyDesc = null; _copySyms = null; }
            LibraryChanged();
        }

        /// <summary>
        /// Forget that the copies pass ran for a project, so the next attach runs it again.
        /// </summary>
        internal static void ForgetJobCopiesPass() { lock (CopyGate) { _copiesEnsuredFor = null; } }

        private static string JobItemsDirNoCreate()
        {
            string pid = ScopeId();
            if (pid.Length == 0) return null;
            return JobItemsDirOf(pid);
        }

        /// <summary>
        /// The Items folder of a project, by its id, or <c>null</c> when it has none — a private document's
        /// project, or a project that is not kept in one file.
        /// </summary>
        public static string JobItemsDirOf(string pid)
        {
            // Returns null, never a path, for an empty id, for a project with no file, and for one
            // not kept as a single file.
            if (string.IsNullOrEmpty(pid)) return null;
            if (string.IsNullOrEmpty(ProjectFileOf(pid))) return null;       // a private document's project: no root
            // A packed file's Items folder exists only as the unpacked copy of its open file; anyone
            // else is told there is nowhere — never handed a fresh empty folder.
            return IsOneFile(pid) ? UnpackedItemsDir(pid) : null;
        }

        /// <summary>The working project's Items folder — made on demand — or <c>null</c> when it has none.</summary>
        public static string JobItemsDir()
        {
            try
            {
                string dir = JobItemsDirNoCreate();
                if (dir == null) return null;
                // CreateDirectory does nothing when the folder already exists, so calling this
                // every time costs nothing. Any IO failure becomes a null result through
                // Fault.Note.
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (Exception ex) { Fault.Note("Db.JobItemsDir — the project's Items folder could not be made", ex); return null; }
        }

        // Items\ is the job-local namespace: a relative path starting with Items\ is never resolved against the
        // library; everything stored under it is a job copy and lives in the job.
        private static bool IsItemsPath(string stored)
        {
            return !string.IsNullOrEmpty(stored)
                && (stored.StartsWith(ItemsFolder + "\\", StringComparison.OrdinalIgnoreCase)
                    || stored.StartsWith(ItemsFolder + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolve a stored path that may be job-local. <c>Items\…</c> paths resolve against the given Items
        /// folder, and stay as stored when there is none; anything else goes through the picture or library
        /// resolution.
        /// </summary>
        private static string ResolveJobPath(string itemsDir, string stored, bool picture)
        {
            if (string.IsNullOrEmpty(stored)) return null;
            if (IsItemsPath(stored))
            {
                // Skips "Items" and its one separator, e.g. "Items\Callouts\x.dwg" leaves
                // "Callouts\x.dwg" to combine with the folder.
                string rest = stored.Substring(ItemsFolder.Length + 1);
                // With no Items folder, the stored relative path is returned unresolved rather
                // than looked up in the library.
                return itemsDir != null ? Path.Combine(itemsDir, rest) : stored;
            }
            return picture ? ResolvePicture(stored) : LibraryHome.Full(stored);
        }

        // The job's own copy tables, created when missing, with the columns older files lack added.
        internal static void EnsureJobCopyTables(SqliteConnection fileConn)
        {
            using (SqliteCommand cmd = fileConn.CreateCommand())
            {
                cmd.CommandText =
                    "\r\nCREATE TABLE IF NOT EXISTS job_blocks(\r\n  block_id TEXT PRIMARY KEY, category_id TEXT, category_path TEXT, domain TEXT,\r\n  name TEXT NOT NULL, source_path TEXT, thumb_path TEXT, description TEXT, tags TEXT,\r\n  is_dynamic INTEGER DEFAULT 0, units TEXT, photo_path TEXT, lib_symbol_id TEXT,\r\n  copied_utc TEXT, taken_utc TEXT);\r\nCREATE TABLE IF NOT EXISTS job_block_attrs(\r\n  block_id TEXT NOT NULL, field TEXT NOT NULL, value TEXT,\r\n  PRIMARY KEY(block_id, field));\r\nCREATE TABLE IF NOT EXISTS job_block_props(\r\n  block_id TEXT NOT NULL, field TEXT NOT NULL, value TEXT,\r\n  PRIMARY KEY(block_id, field));\r\nCREATE TABLE IF NOT EXISTS job_block_photos(\r\n  block_id TEXT NOT NULL, path TEXT NOT NULL, sort INTEGER DEFAULT 0,\r\n  PRIMARY KEY(block_id, path));\r\nCREATE TABLE IF NOT EXISTS job_block_sizes(\r\n  id TEXT PRIMARY KEY, block_id TEXT NOT NULL, label TEXT, l TEXT, w TEXT, thickness TEXT,\r\n  unit TEXT, price TEXT, sort INTEGER, code TEXT, seat_height TEXT, weight TEXT,\r\n  cad_url TEXT, datasheet_url TEXT, materials TEXT, finish TEXT, fixing TEXT,\r\n  capacity TEXT, diameter TEXT, shape TEXT, shape_vals TEXT, seat_side TEXT);\r\nCREATE INDEX IF NOT EXISTS ix_job_block_sizes_block ON job_block_sizes(block_id);\r\nCREATE TABLE IF NOT EXISTS job_light_variants(\r\n  id TEXT PRIMARY KEY, block_id TEXT NOT NULL, code TEXT, label TEXT, wattage TEXT,\r\n  lumen TEXT, cct TEXT, cri TEXT, beam TEXT, ip TEXT, ik TEXT, dims TEXT, materials TEXT,\r\n  finish TEXT, mounting TEXT, notes TEXT, cad_url TEXT, datasheet_url TEXT, ies_url TEXT,\r\n  source_url TEXT, sort INTEGER NOT NULL DEFAULT 0, page_url TEXT, symbol_id TEXT,\r\n  height_mm REAL, width_mm REAL, depth_mm REAL);\r\nCREATE INDEX IF NOT EXISTS ix_job_lightvar_block ON job_light_variants(block_id);\r\nCREATE TABLE IF NOT EXISTS job_symbols(\r\n  id TEXT PRIMARY KEY, category_id TEXT, name TEXT, source_path TEXT, units TEXT,\r\n  is_dynamic INTEGER DEFAULT 0, thumb_path TEXT, is_default INTEGER DEFAULT 0,\r\n  sort INTEGER DEFAULT 0, kind TEXT, hatch_pattern TEXT, hatch_scale REAL,\r\n  hatch_angle REAL, hatch_color TEXT, linear_linetype TEXT, linear_width REAL,\r\n  linear_color TEXT, linear_ltscale REAL);\r\nCREATE TABLE IF NOT EXISTS job_block_hatches(\r\n  block_id TEXT NOT NULL, variant_key TEXT NOT NULL DEFAULT '', slot INTEGER NOT NULL,\r\n  pattern TEXT, scale REAL, angle REAL, color TEXT, transparency INTEGER DEFAULT 0,\r\n  origin_x REAL DEFAULT 0, origin_y REAL DEFAULT 0,\r\n  PRIMARY KEY(block_id, variant_key, slot));";
                cmd.ExecuteNonQuery();
            }
            using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = JobCategoriesDdl; cmd.ExecuteNonQuery(); }
            // An older job file's catalog was taken before the setting existed — the add runs at least once and is harmless after.
            try { using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = "ALTER TABLE job_categories ADD COLUMN hard_kind TEXT;"; cmd.ExecuteNonQuery(); } } catch { }
            // An older job file's size ladders predate these columns; the add runs at least once and is harmless after.
            foreach (string col in new[] { "shape TEXT", "shape_vals TEXT", "seat_side TEXT" })
                try { using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = "ALTER TABLE job_block_sizes ADD COLUMN " + col + ";"; cmd.ExecuteNonQuery(); } } catch { }
            // Each column is added in its own try, so one that already exists does not stop the
            // others from being added.
            foreach (string col in PlantSizeColumns)
                try { using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = "ALTER TABLE job_block_sizes ADD COLUMN " + col + ";"; cmd.ExecuteNonQuery(); } } catch { }
            // The construction column older files' sizes lack.
            try { using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = "ALTER TABLE job_block_sizes ADD COLUMN construction TEXT;"; cmd.ExecuteNonQuery(); } } catch { }
            using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = JobDrawnDdl; cmd.ExecuteNonQuery(); }
            using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = CarParkJobDdl; cmd.ExecuteNonQuery(); }
            using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = UsagesJobDdl; cmd.ExecuteNonQuery(); }
            // A park saved before the Parking colour took the gap has no `par`; the add runs at least once and the copy carries it thereafter.
            try { using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = "ALTER TABLE job_carparks ADD COLUMN par INTEGER;"; cmd.ExecuteNonQuery(); } } catch { }
            // And the stops a park draws to.
            try { using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = "ALTER TABLE job_carparks ADD COLUMN stops TEXT;"; cmd.ExecuteNonQuery(); } } catch { }
            using (SqliteCommand cmd = fileConn.CreateCommand()) { cmd.CommandText = AccessJobDdl; cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Called once a file is attached: a job's copies are a property of the file, so every working day
        /// on it starts with the reconcile already done. Guarded against reentry, since the reconcile is itself
        /// a working day on the job's id, and run once per project per sitting.
        /// </summary>
        internal static void JobCopiesAfterAttach()
        {
            // _jobCopyDepth is raised by EnsureJobCopies, so an attach made during the pass
            // returns here instead of starting a nested pass.
            if (!_ready || _jobCopyDepth > 0 || _switchHoldsCopiesPass > 0) return;
            // Never while the caller holds a library or project lock: the copies' reconcile takes those.
            if (Monitor.IsEntered(SettingsLock) || Monitor.IsEntered(PropsLock) || Monitor.IsEntered(OverLock)
                || Monitor.IsEntered(CopyLock) || Monitor.IsEntered(PicLock)) return;
            // A pass must never attach the project being read out of; nor run while writes are refused.
            try { if (WritesRefused || _readingPid != null) return; } catch { return; }
            // One pass outstanding at a time — a second connection opening behind an open job
            // would otherwise start its own reconcile.
            lock (CopyGate) { if (_copiesBusy) return; _copiesBusy = true; }
            try
            {
                string pid = ScopeId();
                if (pid.Length == 0) return;                                 // a private document's project — none
                // Once per project per sitting: the sweep is idempotent, but every attach would run it again for nothing.
                lock (CopyGate)
                {
                    // The project is marked done before the work runs. A pass that fails is
                    // therefore not retried in this sitting until ForgetJobCopiesPass clears the
                    // mark.
                    if (string.Equals(_copiesEnsuredFor, pid, StringComparison.Ordinal)) return;
                    _copiesEnsuredFor = pid;
                }
                // Copies are reconciled before the intakes, so the seeds and folds that follow see
                // the project's item copies already in place.
                EnsureJobCopies();
                // The one-time project intakes and repairs, in the project's own order.
                ProjectOnlySeedsOnce(pid);
                NumberOldIssuesOnce(pid, false);
                PathFoldOnce(pid, false);
                // Plus the two idempotent sweeps.
                FoldScanSpellings(pid);
                DropUnregisteredScans(pid);
            }
            catch (Exception ex) { Fault.Note("Db.JobCopiesAfterAttach — the project's copies were not checked on open", ex); }
            finally { lock (CopyGate) _copiesBusy = false; }
        }

        /// <summary>
        /// Sweep a project's drawing snapshots for paths its drawing list does not hold, deleting them from all
        /// three snapshot tables in one transaction, and name what was removed with <c>Fault.Act</c>.
        /// </summary>
        private static void DropUnregisteredScans(string pid)
        {
            try
            {
                // Drawing paths are compared ignoring case, so a snapshot whose path differs from
                // the list only in letter case is kept.
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ProjectDrawing d in GetProjectDrawings(pid))
                    if (d != null && !string.IsNullOrEmpty(d.Path)) keep.Add(d.Path);
                var extra = new List<string>();
                using (SqliteConnection conn = Open())
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            @"SELECT path FROM proj.drawing_scans
                        UNION SELECT path FROM proj.drawing_counts
                        UNION SELECT path FROM proj.drawing_styles;";
                        using (SqliteDataReader rd = cmd.ExecuteReader())
                            while (rd.Read())
                            {
                                string p = rd.IsDBNull(0) ? "" : rd.GetString(0);
                                // The UNION already removes exact duplicates. The extra.Contains
                                // check also folds paths that differ only in case into one
                                // deletion.
                                if (p.Length > 0 && !keep.Contains(p) && !extra.Contains(p)) extra.Add(p);
                            }
                    }
                }
                // Nothing stale means no write transaction at all, so a clean project opens
                // without taking the write lock.
                if (extra.Count == 0) return;
                using (SqliteConnection conn = Open())
                {
                    // BEGIN IMMEDIATE takes the write lock before the first delete, so the three
                    // tables are cleared together or not at all.
                    Exec(conn, "BEGIN IMMEDIATE;");
                    try
                    {
                        foreach (string p in extra)
                        {
                            ExecParam(conn, "DELETE FROM proj.drawing_styles WHERE path=$p;", "$p", p);
                            ExecParam(conn, "DELETE FROM proj.drawing_counts WHERE path=$p;", "$p", p);
                            ExecParam(conn, "DELETE FROM proj.drawing_scans  WHERE path=$p;", "$p", p);
                        }
                        Exec(conn, "COMMIT;");
                    }
                    catch { try { Exec(conn, "ROLLBACK;"); } catch { } throw; }
                }
                var names = new List<string>();
                foreach (string p in extra)
                    try { names.Add(Path.GetFileName(p)); } catch { names.Add(p); }
                Fault.Act("project › dropped the snapshots of " + extra.Count + " drawing(s) that are not on"
                    + " this project's list: " + string.Join(", ", names.ToArray())
                    + " — a drawing joins a project through Add This Drawing");
            }
            catch (Exception ex) { Fault.Note("Db.DropUnregisteredScans — stale snapshots were not swept", ex); }
        }

        /// <summary>
        /// Copy every item the open job declares — its <c>pj_items</c> setting and its project block ids — into
        /// the job, then remove the copies no longer declared. The removal only runs when the declared ids were
        /// actually read, so a failed read cannot wipe copies. Returns the number of copies made.
        /// </summary>
        public static int EnsureJobCopies()
        {
            EnsureCreated();
            string pid = ScopeId();
            if (pid.Length == 0) return 0;                                   // private document — no job copies
            _jobCopyDepth++;
            try
            {
                var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool settingOk = true;
                // A missing pj_items (null) means the job never declared a list. In that case
                // nothing is removed, which keeps copies in a job that has not started declaring.
                bool hadSetting = false;                                       // declared ids present (sweep only when)
                try
                {
                    string items = GetSetting(JobItemsKey);
                    // An empty but present setting counts as declared. With no block ids, every
                    // existing copy is then removed.
                    hadSetting = items != null;
                    if (!string.IsNullOrWhiteSpace(items))
                        foreach (string id in items.Split('\n')) { string t = id.Trim(); if (t.Length > 0) needed.Add(t); }
                }
                catch (Exception ex) { settingOk = false; Fault.Note("Db.EnsureJobCopies — pj_items was not read; nothing is removed", ex); }
                // Working-day inserts are declared in pj_blocks — copy those even before pj_items lists them.
                try { foreach (string id in ProjectBlockIds(pid)) needed.Add(id); }
                catch (Exception ex) { settingOk = false; Fault.Note("Db.EnsureJobCopies — the project's declared ids were not read; nothing is removed", ex); }
                var have = new HashSet<string>(CopyIds(), StringComparer.OrdinalIgnoreCase);
                int made = 0;
                foreach (string item in needed)
                    if (!have.Contains(item) && CopyItemIntoJob(item, false)) made++;
                // Removal needs both reads to have succeeded and the setting to exist. A failed
                // read leaves "needed" incomplete and would otherwise delete copies still in use.
                if (settingOk && hadSetting)
                    foreach (string item in have)
                        if (!needed.Contains(item)) RemoveJobCopy(item);
                // The marker is written only when it differs, avoiding a project write on every
                // open. A failed write is noted, and the pass runs again on the next open.
                try { if (ProjectMeta(pid, JobCopyMarkerKey) != "1") SetProjectMeta(pid, JobCopyMarkerKey, "1"); }
                catch (Exception ex) { Fault.Note("Db.EnsureJobCopies — the marker was not written; the pass runs again next open", ex); }
                return made;
            }
            finally { _jobCopyDepth--; }
        }
    }
}
