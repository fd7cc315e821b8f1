/*
 * Backs up, compares and restores the suite database one table at a time, handles the per-project
 * files that travel with a backup, and opens connections that carry the open project's file
 * attached as "proj". DumpTable turns a table into text rows plus its key columns. CompareTable
 * and RestoreTable match an incoming dump against a fresh dump of the live table through the key
 * string built by KeyOf, and both leave alone any table that IsProjectScopedTable assigns to the
 * project file. Open is the shared entry point: it attaches the project file, retries once after
 * dropping a project whose file is missing, and refuses the connection unless AttachedTo confirms
 * the attachment. The project meta helpers go through Open for the open project and through a
 * plain connection on the file for any other project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Clears every pooled connection so that no pooled handle keeps a database or project file
        /// open, then drops the cached settings and the DropProjSet state so later reads go back to
        /// the files. If clearing the pools fails, the caches are still dropped.
        /// </summary>
        public static void ReleaseAllConnections()
        {
            try { SqliteConnection.ClearAllPools(); }
            catch { /* nothing was holding anything */ }
            InvalidateSettings();
            DropProjSet();
        }

        /// <summary>Every table in the suite database, with SQLite's own tables and the
        /// zz_legacy_* tables left out.</summary>
        public static List<string> UserTables()
        {
            EnsureCreated();
            var list = new List<string>();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // The result is sorted by name, so two calls on an unchanged database list the
                // tables in the same order.
                cmd.CommandText = @"SELECT name FROM sqlite_master WHERE type='table'
                                    AND name NOT LIKE 'sqlite_%'
                                    AND name NOT LIKE 'zz_legacy_%' ORDER BY name;";
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(r.GetString(0));
            }
            return list;
        }

        /// <summary>Table belongs in the project file (not the suite database). Used by
        /// comparison / restore so project-scoped tables are left alone.</summary>
        public static bool IsProjectScopedTable(string name)
        {
            // A null or empty name is never project-scoped. The checks run from prefixes to fixed
            // names to the ProjTables and CutTables lists, all ignoring case; for example
            // "JOB_lines" returns true through the job_ prefix.
            if (string.IsNullOrEmpty(name)) return false;
            if (name.StartsWith("zz_legacy_", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("zz_cut_", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("job_", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, "drawing_scans", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "drawing_counts", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "drawing_styles", StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var t in ProjTables)
                if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var t in CutTables)
                if (string.Equals(t, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ---- Project files in a backup -----------------------------------------------
        // A project's own rows live in ITS file, not in the suite database, so these files
        // travel WITH a backup.

        /// <summary>Every project file the suite knows of, for the backup: id, code (or name)
        /// and full path. The open project's file is checkpointed first, so the copy is the
        /// whole state; a file that is not there is left out.</summary>
        public static List<string[]> ProjectFilesForBackup()
        {
            EnsureCreated();
            try
            {
                // TRUNCATE folds the write-ahead log of the attached "proj" file into its main
                // file and empties the log, so copying only the main file captures every committed
                // row. If the checkpoint fails, this is noted and the listing still goes ahead.
                using (var pc = Open())
                    Exec(pc, "PRAGMA proj.wal_checkpoint(TRUNCATE);");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.ProjectFilesForBackup — the open project's file was NOT checkpointed; the copy in the backup may be stale", ex);
            }
            var list = new List<string[]>();
            // A project is left out when it has no address, when GetFullPath rejects its path, or
            // when no file exists at that path.
            foreach (var proj in GetProjects())
            {
                string p = LiveFileOf(proj.Id);
                if (string.IsNullOrEmpty(p)) continue;
                string full;
                try { full = Path.GetFullPath(p); } catch { continue; }
                if (!File.Exists(full)) continue;
                // Each entry is [id, label, full path]. The label is Code, or Name when Code is
                // empty, or "" when both are missing.
                list.Add(new[] { proj.Id, string.IsNullOrEmpty(proj.Code) ? (proj.Name ?? "") : proj.Code, full });
            }
            return list;
        }

        /// <summary>Where a restored project file should be written: the address the suite holds
        /// for the project, else a file of that name in <see cref="DefaultProjDir"/>.</summary>
        public static string ProjectFileRestoreTarget(string projectId, string origFileName)
        {
            EnsureCreated();
            // An address held under "projfile_<id>" wins and is returned exactly as stored, even
            // when no file exists there yet; only the fallback name below is sanitized.
            string cur = string.IsNullOrEmpty(projectId) ? null : GetSetting("projfile_" + projectId);
            if (!string.IsNullOrEmpty(cur)) return cur;
            // For example, projectId "p7" with an empty origFileName gives "p7" + ProjExt; a null
            // id with no name gives "project" + ProjExt.
            string name = string.IsNullOrEmpty(origFileName) ? (projectId ?? "project") + ProjExt : origFileName;
            // Every character that is invalid in a file name becomes '_', so "a/b.x" turns into
            // "a_b.x".
            foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            return Path.Combine(DefaultProjDir, name);
        }

        /// <summary>Columns, key columns and every row of a table, as text.</summary>
        public static TableDump DumpTable(string table)
        {
            EnsureCreated();
            var dump = new TableDump { Name = table };
            using (var c = Open())
            {
                using (var cmd = c.CreateCommand())
                {
                    // table_info returns one row per column in declaration order. Field 1 is the
                    // column name and field 5 is its position in the primary key (0 when it is not
                    // part of the key), so Keys ends up holding the primary key columns in
                    // declaration order.
                    cmd.CommandText = "PRAGMA table_info(" + Quote(table) + ");";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            dump.Columns.Add(r.GetString(1));
                            if (r.GetInt32(5) > 0) dump.Keys.Add(r.GetString(1));
                        }
                }
                // A table that does not exist yields no table_info rows, so an empty dump with no
                // columns tells CompareTable and RestoreTable that the table is absent.
                if (dump.Columns.Count == 0) return dump;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM " + Quote(table) + ";";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            var row = new string[dump.Columns.Count];
                            // Values are read by position. NULL stays null so it can be told apart
                            // from empty text; every other value is converted with the invariant
                            // culture, so 1.5 dumps as "1.5" under any locale.
                            for (int i = 0; i < dump.Columns.Count && i < r.FieldCount; i++)
                                row[i] = r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
                            dump.Rows.Add(row);
                        }
                }
            }
            return dump;
        }

        /// <summary>Counts how many incoming rows are new, changed or the same as in the
        /// database. Project-scoped tables are not compared.</summary>
        public static void CompareTable(TableDump inc, out int isNew, out int changed, out int same)
        {
            isNew = 0;
            changed = 0;
            same = 0;
            // For a project-scoped table all three counts stay zero.
            if (IsProjectScopedTable(inc.Name)) return;
            EnsureCreated();
            var cur = DumpTable(inc.Name);
            // When the table does not exist in the database, every incoming row counts as new.
            if (cur.Columns.Count == 0)
            {
                isNew = inc.Rows.Count;
                return;
            }
            // The incoming key columns take precedence; the table's own primary key is used only
            // when the dump carries none. With no key on either side, KeyOf returns null and every
            // incoming row counts as new.
            var keys = inc.Keys.Count > 0 ? inc.Keys : cur.Keys;
            var byKey = new Dictionary<string, string[]>();
            foreach (var row in cur.Rows)
            {
                string k = KeyOf(cur.Columns, keys, row);
                // When two stored rows share a key, the later one is kept in the map.
                if (k != null) byKey[k] = row;
            }
            foreach (var row in inc.Rows)
            {
                string k = KeyOf(inc.Columns, keys, row);
                string[] existing;
                if (k == null || !byKey.TryGetValue(k, out existing))
                {
                    isNew++;
                    continue;
                }
                bool equal = true;
                // Only columns present in both dumps are compared, matched by name, and null
                // compares equal to "". For example, incoming {id 1, qty "3"} against stored {id
                // 1, qty "4"} counts as changed; the first mismatch ends the loop.
                for (int i = 0; i < inc.Columns.Count; i++)
                {
                    int j = cur.Columns.IndexOf(inc.Columns[i]);
                    if (j < 0) continue;
                    string a = row[i] ?? "";
                    string b = j < existing.Length ? existing[j] : null;
                    if (!string.Equals(a, b ?? "", StringComparison.Ordinal))
                    {
                        equal = false;
                        break;
                    }
                }
                if (equal) same++;
                else changed++;
            }
        }

        /// <summary>Writes the incoming rows into the table. Rows whose key already exists are
        /// replaced, or skipped when <paramref name="policy"/> is "skip"; new rows are added.
        /// Project-scoped tables are skipped whole.</summary>
        public static void RestoreTable(TableDump inc, string policy, out int added, out int updated, out int skipped)
        {
            added = 0;
            updated = 0;
            skipped = 0;
            // For a project-scoped table every row is reported as skipped and nothing is written.
            if (IsProjectScopedTable(inc.Name))
            {
                skipped = inc.Rows.Count;
                return;
            }
            EnsureCreated();
            // Cached settings and block properties are dropped before writing, so later reads
            // fetch the restored rows instead of stale cached values.
            InvalidateSettings();
            InvalidateBlockProps();
            var cur = DumpTable(inc.Name);
            // A table missing from the database is never created here; all of its rows are
            // reported as skipped.
            if (cur.Columns.Count == 0)
            {
                skipped = inc.Rows.Count;
                return;
            }
            var keys = inc.Keys.Count > 0 ? inc.Keys : cur.Keys;
            // colIdx holds the positions in the incoming dump of the columns the table also has.
            // Incoming columns the table lacks are dropped, and table columns missing from the
            // dump are left for the insert to fill with their defaults.
            var colIdx = new List<int>();
            foreach (var col in inc.Columns)
                if (cur.Columns.Contains(col)) colIdx.Add(inc.Columns.IndexOf(col));
            // Key presence is judged against the table as it stood before this restore began.
            var existing = new HashSet<string>();
            foreach (var row in cur.Rows)
            {
                string k = KeyOf(cur.Columns, keys, row);
                if (k != null) existing.Add(k);
            }
            // All writes share one transaction that is committed at the end. If an exception comes
            // before Commit, the transaction is disposed without committing, so the whole table's
            // restore rolls back.
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                foreach (var row in inc.Rows)
                {
                    string k = KeyOf(inc.Columns, keys, row);
                    bool exists = k != null && existing.Contains(k);
                    // Any policy other than "skip", including null, replaces the rows that already
                    // exist.
                    if (exists && policy == "skip")
                    {
                        skipped++;
                        continue;
                    }
                    var cols = new List<string>();
                    var pars = new List<string>();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Parameters are named $p0, $p1 and so on, in colIdx order. Null values
                        // are passed as DBNull so they are stored as NULL.
                        for (int i = 0; i < colIdx.Count; i++)
                        {
                            cols.Add(Quote(inc.Columns[colIdx[i]]));
                            pars.Add("$p" + i);
                            cmd.Parameters.AddWithValue("$p" + i, (object)row[colIdx[i]] ?? DBNull.Value);
                        }
                        // A row that shares no column with the table counts as skipped; continue
                        // leaves the using block, so the command is still disposed.
                        if (cols.Count == 0)
                        {
                            skipped++;
                            continue;
                        }
                        // For an existing key, INSERT OR REPLACE overwrites the stored row; for a
                        // new key, INSERT OR IGNORE writes nothing if another constraint already
                        // holds a matching row. The counters follow the key test, not what SQLite
                        // reports.
                        cmd.CommandText = (exists ? "INSERT OR REPLACE INTO " : "INSERT OR IGNORE INTO ") + Quote(inc.Name)
                            + "(" + string.Join(",", cols.ToArray()) + ") VALUES(" + string.Join(",", pars.ToArray()) + ");";
                        cmd.ExecuteNonQuery();
                    }
                    if (exists) updated++;
                    else added++;
                }
                tx.Commit();
            }
        }

        private static string KeyOf(List<string> cols, List<string> keys, string[] row)
        {
            // Returns null when there are no key columns, or when a key column is missing from
            // cols or lies past the end of the row; callers treat null as "cannot be matched".
            if (keys == null || keys.Count == 0) return null;
            var sb = new StringBuilder();
            foreach (var key in keys)
            {
                int i = cols.IndexOf(key);
                if (i < 0 || i >= row.Length) return null;
                sb.Append(row[i] ?? "\0").Append('\u0001');
            }
            return sb.ToString();
        }

        private static string Quote(string ident)
        {
            // Wraps the name in double quotes and doubles any quote inside it, so my"tab becomes
            // "my""tab"; null becomes "".
            return "\"" + (ident ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>A connection to the suite database with the open project's file attached as
        /// "proj". A connection that cannot prove which project it is on is refused.</summary>
        private static SqliteConnection Open()
        {
            // Perf.CountDb and RealProfileGuard.Check run before any connection to DbPath is made.
            Perf.CountDb();
            RealProfileGuard.Check(DbPath, "Db.Open");
            // Default Timeout=3 waits up to three seconds on a busy database; pooling is on for
            // these connections.
            var c = new SqliteConnection("Data Source=" + DbPath + ";Default Timeout=3;Pooling=True");
            c.Open();
            string expected = null;
            // The write seal is set false before attaching and set true only at the points where
            // the connection is handed out, after the attachment has been settled.
            SetWriteSeal(c, false);
            try
            {
                // EnsureProjAttached reports in expected the file it meant to attach; AttachedTo
                // later checks the connection against that path.
                EnsureProjAttached(c, out expected);
            }
            catch (ProjectFileMissingException missing)
            {
                // For a missing project file, DropMissingProject is tried and the attach is
                // retried once. If the project is not dropped, the pools are cleared, the
                // connection is disposed and the original exception is rethrown. An exception
                // thrown inside a catch clause is not caught by the sibling catch below, so this
                // rethrow and the one after a failed retry both go straight to the caller.
                bool dropped = false;
                try { dropped = DropMissingProject(c, missing); }
                catch (Exception ex) { NoteOnce("Db.Open — the project whose file is missing could not be dropped", ex); }
                if (!dropped)
                {
                    NoteOnce("Db.Open — the project's file is missing; refused, nothing made: " + missing.Path, missing);
                    try { SqliteConnection.ClearAllPools(); } catch { }
                    try { c.Dispose(); } catch { }
                    throw;
                }
                try
                {
                    EnsureProjAttached(c, out expected);
                }
                catch (Exception ex)
                {
                    // If the retry throws but the connection is still on the expected file,
                    // control falls through to the normal hand-out at the end.
                    if (!AttachedTo(c, expected))
                    {
                        NoteOnce("Db.Open — the stand-in could not be attached after the missing project was dropped; refused", ex);
                        try { SqliteConnection.ClearAllPools(); } catch { }
                        try { c.Dispose(); } catch { }
                        throw new InvalidOperationException("No project is open (" + missing.Path
                            + " is not there), and the database could not settle on that. Nothing was read or written. See "
                            + Fault.ReportPath + ".", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // For any other attach failure, the connection is handed out only if AttachedTo
                // confirms the expected file, and then JobCopiesAfterAttach and RaiseMissing are
                // not run. When expected is still null, AttachedTo returns false and the
                // connection is refused.
                if (AttachedTo(c, expected))
                {
                    NoteOnce("Db.Open — the attach path failed but the connection IS on the right project file, so it was allowed through", ex);
                    SetWriteSeal(c, true);
                    return c;
                }
                NoteOnce("Db.Open — the project file could not be attached, so this connection cannot prove which project it would read and write; it was REFUSED rather than handed out", ex);
                try { SqliteConnection.ClearAllPools(); } catch { }
                try { c.Dispose(); } catch { }
                throw new InvalidOperationException("The project file could not be attached, so the database cannot tell which project it is working on. Nothing was read or written. "
                    + (string.IsNullOrEmpty(expected) ? "" : "Expected: " + expected + ". ")
                    + "See " + Fault.ReportPath + ".", ex);
            }
            SetWriteSeal(c, true);
            // On the normal path only, after sealing, the job copies run first and the
            // missing-file notice second.
            JobCopiesAfterAttach();
            RaiseMissing();
            return c;
        }

        /// <summary>True when the connection's "proj" attachment is the wanted file; an
        /// attachment without a file counts as the scratch file.</summary>
        private static bool AttachedTo(SqliteConnection c, string wanted)
        {
            // A null connection or an empty wanted path gives false.
            if (c == null || string.IsNullOrEmpty(wanted)) return false;
            try
            {
                string file = null;
                bool found = false;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT file FROM pragma_database_list WHERE name='proj';";
                    using (var r = cmd.ExecuteReader())
                        if (r.Read())
                        {
                            found = true;
                            file = r.IsDBNull(0) ? "" : r.GetString(0);
                        }
                }
                if (!found) return false;
                // An empty file name is compared as ScratchProjPath. Both sides are made into full
                // paths and compared ignoring case; any exception gives false.
                return string.Equals(Path.GetFullPath(string.IsNullOrEmpty(file) ? ScratchProjPath : file),
                                     Path.GetFullPath(wanted), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>.lsproj → .ls on every project file's own name, once — and the file's
        /// address with it. A file whose new name is already taken is left exactly as it is.</summary>
        public static void MigrateProjectFileExtensions()
        {
            try
            {
                string s = DbPath;
                // Without the suite database file there is nothing to migrate.
                if (!File.Exists(s)) return;

                // Every remembered address, read with a plain connection — the settings table is
                // the suite's own and needs no project attached to be read.
                var found = new List<KeyValuePair<string, string>>();
                // Pooling=False makes the connection close fully when disposed, so it does not
                // keep the database file held afterwards.
                using (var raw = new SqliteConnection("Data Source=" + s + ";Pooling=False"))
                {
                    raw.Open();
                    using (var cmd = raw.CreateCommand())
                    {
                        // ESCAPE '\' makes the underscore literal, so only keys that begin exactly
                        // with "projfile_" match; "projfileX1" does not.
                        cmd.CommandText = @"SELECT key,value FROM settings
                                            WHERE key LIKE 'projfile\_%' ESCAPE '\';";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                found.Add(new KeyValuePair<string, string>(r.GetString(0),
                                                                           r.IsDBNull(1) ? null : r.GetString(1)));
                    }

                    foreach (var pair in found)
                    {
                        string p = pair.Value;
                        // Only addresses that end in ProjExtLegacy are processed, so running this
                        // again after a successful pass changes nothing.
                        if (string.IsNullOrEmpty(p) || !p.EndsWith(ProjExtLegacy, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!File.Exists(p)) continue;                  // gone — nothing to carry over
                        // For example, ".../site" + ProjExtLegacy becomes ".../site" + ProjExt.
                        string np = p.Substring(0, p.Length - ProjExtLegacy.Length) + ProjExt;
                        if (File.Exists(np)) continue;                  // new name already taken

                        bool moved = false;
                        try
                        {
                            File.Move(p, np);
                            moved = true;
                            // The -wal and -shm side files follow the main file; a failure to move
                            // either one is ignored.
                            foreach (string sfx in new[] { "-wal", "-shm" })
                                try { if (File.Exists(p + sfx)) File.Move(p + sfx, np + sfx); } catch { }

                            // The address.
                            using (var cmd = raw.CreateCommand())
                            {
                                // The address is updated only after the file has moved, so the
                                // setting and the file name change together.
                                cmd.CommandText = "UPDATE settings SET value=$v WHERE key=$k;";
                                cmd.Parameters.AddWithValue("$v", np);
                                cmd.Parameters.AddWithValue("$k", pair.Key);
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The address still names the old file, so the file goes back under it.
                            if (moved)
                            {
                                // When the address update fails, the main file is moved back
                                // first; side files are returned only where nothing already sits
                                // under the old name.
                                try { File.Move(np, p); } catch { }
                                foreach (string sfx in new[] { "-wal", "-shm" })
                                    try { if (File.Exists(np + sfx) && !File.Exists(p + sfx)) File.Move(np + sfx, p + sfx); } catch { }
                            }
                            Fault.Note("Db.MigrateProjectFileExtensions — " + p, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-file block, such as opening the database or reading
                // settings, is noted and ends the pass.
                Fault.Note("Db.MigrateProjectFileExtensions", ex);
            }
        }

        private static string SettingOn(SqliteConnection c, string key)
        {
            // The current-project key is not read from the settings table; SessionProject answers
            // it for this connection.
            if (key == CurrentProjectKey) return SessionProject(c);
            try
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM settings WHERE key=$k;";
                    cmd.Parameters.AddWithValue("$k", key);
                    return cmd.ExecuteScalar() as string;
                }
            }
            catch (Exception ex)
            {
                // Any read failure returns null, which callers read as "no project open". A
                // missing settings table on a fresh database is logged as expected; other failures
                // are noted once.
                if (Fault.IsNoSettingsTableYet(ex))
                    Fault.Expected("Db.SettingOn(" + key + ")", ex,
                                   "a fresh database before its settings table: no project open, which is true");
                else
                    NoteOnce("Db.SettingOn(" + key + ") — reads as \"no project open\"; the project may be answered from the scratch file", ex);
                return null;
            }
        }

        /// <summary>The file the suite holds for a project, or null.</summary>
        public static string ProjectFileOf(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return null;
            string p = GetSetting("projfile_" + pid);
            // An empty stored address is treated the same as none and yields null.
            if (!string.IsNullOrEmpty(p)) return p;
            return null;
        }

        public static void SetProjectFile(string pid, string path)
        {
            if (string.IsNullOrEmpty(pid)) return;
            // A null path is stored as "", which ProjectFileOf reads back as null.
            SetSetting("projfile_" + pid, path ?? "");
        }

        /// <summary>A value from a project's own meta table — through the attachment for the
        /// open project, from its file otherwise. Null when it cannot be read.</summary>
        public static string ProjectMeta(string pid, string key)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(key)) return null;
            EnsureCreated();
            try
            {
                string current = GetSetting(CurrentProjectKey) ?? "";
                // The open project, matched ordinally against CurrentProjectKey, is read through
                // Open's "proj" attachment. Any other project is read through its own connection
                // on its file, whose table is plain "meta" with no schema prefix.
                if (string.Equals(pid, current, StringComparison.Ordinal))
                {
                    using (var c = Open())
                        return ScalarTextParam(c, "SELECT value FROM proj.meta WHERE key=$k;", "$k", key);
                }
                string file = ProjectFileOf(pid);
                // No address or no file on disk gives null, as does any exception; because
                // ScalarTextParam uses as string, a missing row or a non-text value also reads as
                // null.
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
                using (var c = new SqliteConnection("Data Source=" + file + ";Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    return ScalarTextParam(c, "SELECT value FROM meta WHERE key=$k;", "$k", key);
                }
            }
            catch
            {
                return null;
            }
        }

        public static void SetProjectMeta(string pid, string key, string value)
        {
            // Uses the same routing as ProjectMeta. The upsert keeps one row per key, a null value
            // is stored as "", and failures are swallowed, so the caller gets no signal that the
            // write failed.
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(key)) return;
            EnsureCreated();
            try
            {
                string current = GetSetting(CurrentProjectKey) ?? "";
                if (string.Equals(pid, current, StringComparison.Ordinal))
                {
                    using (var c = Open())
                        ExecParam(c, @"INSERT INTO proj.meta(key,value) VALUES($k,$v)
                                       ON CONFLICT(key) DO UPDATE SET value=$v;",
                                  new[] { "$k", key, "$v", value ?? "" });
                    return;
                }
                string file = ProjectFileOf(pid);
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
                using (var c = new SqliteConnection("Data Source=" + file + ";Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    ExecParam(c, @"INSERT INTO meta(key,value) VALUES($k,$v)
                                    ON CONFLICT(key) DO UPDATE SET value=$v;",
                              new[] { "$k", key, "$v", value ?? "" });
                }
            }
            catch
            {
            }
        }

        public static void SetProjectMetaMany(string pid, IEnumerable<KeyValuePair<string, string>> rows)
        {
            if (string.IsNullOrEmpty(pid) || rows == null) return;
            EnsureCreated();
            try
            {
                string current = GetSetting(CurrentProjectKey) ?? "";
                // The route is chosen once. For a project that is not open and has no file on
                // disk, the method returns without writing anything.
                bool isOpen = string.Equals(pid, current, StringComparison.Ordinal);
                string file = null;
                if (!isOpen)
                {
                    file = ProjectFileOf(pid);
                    if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
                }
                // GuardWrite is called before any connection is opened, on both paths.
                GuardWrite();
                using (var c = isOpen ? Open() : new SqliteConnection("Data Source=" + file + ";Default Timeout=3;Pooling=False"))
                {
                    // Open() returns an already opened connection, while the plain file connection
                    // has to be opened here.
                    if (!isOpen) c.Open();
                    using (var tx = c.BeginTransaction())
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // One command, with its two parameters reused for every row, runs inside
                        // one transaction, so an exception before Commit writes none of the rows.
                        // Rows with an empty key are skipped and a null value is stored as "".
                        cmd.CommandText = "INSERT INTO " + (isOpen ? "proj.meta" : "meta")
                            + "(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;";
                        var pk = cmd.Parameters.Add("$k", SqliteType.Text);
                        var pv = cmd.Parameters.Add("$v", SqliteType.Text);
                        foreach (var row in rows)
                        {
                            if (string.IsNullOrEmpty(row.Key)) continue;
                            pk.Value = row.Key;
                            pv.Value = row.Value ?? "";
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Records in the project's meta which seat last touched it, when, and why.</summary>
        public static void TouchProject(string pid, string what)
        {
            if (string.IsNullOrEmpty(pid)) return;
            try
            {
                // The four keys go into one transaction through SetProjectMetaMany. The time is
                // written in UTC in round-trip "o" form, which ends in Z. Failures are swallowed.
                SetProjectMetaMany(pid, new[]
                {
                    new KeyValuePair<string, string>("last_touch_seat", Seat.Id),
                    new KeyValuePair<string, string>("last_touch_label", Seat.Label),
                    new KeyValuePair<string, string>("last_touch_utc", DateTime.UtcNow.ToString("o")),
                    new KeyValuePair<string, string>("last_touch_what", what ?? "")
                });
            }
            catch
            {
            }
        }

        private static string ScalarTextParam(SqliteConnection c, string sql, string p, string v)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue(p, v);
                // The single parameter is bound by name; as string gives null when there is no
                // row, when the value is NULL or when it is not text.
                return cmd.ExecuteScalar() as string;
            }
        }

        private static bool IsScratchPath(string path)
        {
            try
            {
                // A null or empty path gives false. Otherwise both paths are made full and
                // compared ignoring case, and a path that GetFullPath rejects also gives false.
                return !string.IsNullOrEmpty(path)
                    && string.Equals(Path.GetFullPath(path), Path.GetFullPath(ScratchProjPath), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The stand-in project file used while no project is open.</summary>
        private static string ScratchProjPath
        {
            // The path is a fixed file name under the user's temp folder, so every call returns
            // the same path.
            get { return Path.Combine(Path.GetTempPath(), "ls_noproject.lsproj"); }
        }

        /// <summary>A connection for the given project: the usual one for the open project (or
        /// when its file is unknown), a plain one on its file otherwise.</summary>
        private static SqliteConnection OpenForProject(string pid)
        {
            string current = GetSetting(CurrentProjectKey) ?? "";
            // An empty pid, or the open project, gets the usual Open() connection; so does a
            // project whose address is unknown or whose file is missing.
            if (string.IsNullOrEmpty(pid) || pid == current) return Open();
            string file = ProjectFileOf(pid);
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return Open();
            // For any other project, the plain connection has pooling off and no "proj"
            // attachment, so that project's tables are addressed without a schema prefix.
            var c = new SqliteConnection("Data Source=" + file + ";Default Timeout=3;Pooling=False");
            c.Open();
            return c;
        }

        public static string DefaultProjDir
        {
            // Resolves to "Projects" beside the suite database; if DbPath has no directory part,
            // the result is the relative path "Projects".
            get { return Path.Combine(Path.GetDirectoryName(DbPath) ?? "", "Projects"); }
        }

        /// <summary>Creates a project's file, stamps the project's id, code and name into its
        /// meta table and records the file as the project's address.</summary>
        public static void InitProjectFile(string pid, string path)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(path)) return;
            // The file's schema is created inside a MintScope that ends when EnsureFileSchema
            // returns.
            using (MintScope())
                EnsureFileSchema(path);
            try
            {
                string code = null;
                string name = null;
                // The project's code and name are read from the suite's projects table; an unknown
                // id leaves both null, and they are then stamped as "".
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT code, name FROM projects WHERE id=$i;";
                    cmd.Parameters.AddWithValue("$i", pid);
                    using (var r = cmd.ExecuteReader())
                        if (r.Read())
                        {
                            code = r.IsDBNull(0) ? null : r.GetString(0);
                            name = r.IsDBNull(1) ? null : r.GetString(1);
                        }
                }
                using (var f = new SqliteConnection("Data Source=" + path + ";Default Timeout=3;Pooling=False"))
                {
                    f.Open();
                    // The three identity rows are upserted in one transaction with reused
                    // parameters, so a rerun overwrites them instead of adding duplicates.
                    using (var tx = f.BeginTransaction())
                    using (var cmd = f.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO meta(key,value) VALUES($k,$v)
                                            ON CONFLICT(key) DO UPDATE SET value=$v;";
                        var pk = cmd.Parameters.Add("$k", SqliteType.Text);
                        var pv = cmd.Parameters.Add("$v", SqliteType.Text);
                        foreach (var row in new[]
                        {
                            new KeyValuePair<string, string>("project_id", pid),
                            new KeyValuePair<string, string>("project_code", code ?? ""),
                            new KeyValuePair<string, string>("project_name", name ?? "")
                        })
                        {
                            pk.Value = row.Key;
                            pv.Value = row.Value;
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed stamp is only noted; the project's address below is recorded anyway.
                NoteOnce("Db.InitProjectFile - identity stamp into the new project file failed", ex);
            }
            string previous = null;
            // The previous address is read before it is overwritten, so TidyReplacedProjectFile
            // receives both the old and the new path; failures of the lookup or of the tidy are
            // ignored.
            try { previous = GetSetting("projfile_" + pid); } catch { }
            SetProjectFile(pid, path);
            try { TidyReplacedProjectFile(pid, previous, path); } catch { }
        }
    }
}
