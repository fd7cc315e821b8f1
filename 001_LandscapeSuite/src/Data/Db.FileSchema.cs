using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Postgres-free data layer. A plain .sqlite3 file:
    ///   - Project File: one per project, committed with the drawings.
    ///   - Your Library: one per user, never leaves this PC -- each
    ///     person keeps their own block list and their last plan.
    /// SQL stays portable (parameters carry dates as ISO text), so a
    /// server database can take over later without a rewrite.
    /// </summary>
    public static partial class Db
    {
        /// <summary>
        /// Creates or upgrades the project file's schema in place. It is best-effort: apart from a
        /// refused mint, every failure is noted and the file is still attached with whatever schema
        /// it reached. Every statement is written to run again on an already-current file without
        /// harm.
        /// </summary>
        internal static void EnsureFileSchema(string path)
        {
            try
            {
                // This is checked before the connection opens, because opening creates the file;
                // after that a fresh file could not be told from an old one.
                bool fresh = !File.Exists(path);
                if (fresh)
                {
                    // A non-null stamp refuses to create a new project file. That refusal is the
                    // one failure that leaves this method, through the rethrow below.
                    string stamp = MintRefusal(path);
                    if (stamp != null) throw new NeverMintException(stamp);
                }
                string dir = Path.GetDirectoryName(path);
                // GetDirectoryName gives null or empty for a bare file name, and then there is no
                // folder to create.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Default Timeout=3 lets SQLite wait up to 3 s on a lock before it reports busy.
                // Pooling=False means closing the connection really releases the file.
                using (var c = new SqliteConnection(
                    "Data Source=" + path + ";Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    try
                    {
                        // The file is switched back to rollback-journal mode, which also keeps the
                        // file set to the database plus one -journal file. If another connection
                        // holds it, the switch fails and the file stays as it was.
                        using (var pm = c.CreateCommand())
                        { pm.CommandText = "PRAGMA journal_mode=DELETE;"; pm.ExecuteScalar(); }
                    }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — the project file stays in WAL mode for now", ex); }
                    // inTx records whether BEGIN actually ran, so COMMIT is only sent for a
                    // transaction that exists.
                    bool inTx = false;
                    try
                    {
                        // BEGIN IMMEDIATE takes the write lock up front, so the whole upgrade
                        // lands together or waits on Default Timeout. If it fails, each statement
                        // below autocommits on its own.
                        using (var tx = c.CreateCommand())
                        { tx.CommandText = "BEGIN IMMEDIATE;"; tx.ExecuteNonQuery(); inTx = true; }
                    }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — no transaction; statement by statement", ex); }
                    // Nothing in this block rolls back. The finally always commits whatever parts
                    // succeeded, so a partial upgrade stays in the file, and the next attach
                    // finishes it because every step can be repeated.
                    try
                    {
                    using (var cmd = c.CreateCommand())
                    {
                        // These are the tables the project file owns outright. IF NOT EXISTS makes
                        // this a no-op on an existing file, so new columns for them must come
                        // through ALTER below and not here.
                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS meta(
                                              key TEXT PRIMARY KEY, value TEXT);
                                            CREATE TABLE IF NOT EXISTS settings(
                                              key TEXT PRIMARY KEY, value TEXT);
                                            CREATE TABLE IF NOT EXISTS drawing_scans(
                                              path TEXT PRIMARY KEY,
                                              file_mtime TEXT, file_size INTEGER,
                                              scanned_utc TEXT,
                                              ok INTEGER DEFAULT 1, note TEXT);
                                            CREATE TABLE IF NOT EXISTS drawing_counts(
                                              path TEXT NOT NULL,
                                              item_key TEXT NOT NULL,
                                              name TEXT, variant_key TEXT,
                                              category TEXT, units TEXT,
                                              registered INTEGER DEFAULT 1,
                                              qty INTEGER DEFAULT 0,
                                              area_m2 REAL DEFAULT 0,
                                              len_m REAL DEFAULT 0,
                                              handles TEXT,
                                              PRIMARY KEY(path, item_key));
                                            CREATE TABLE IF NOT EXISTS drawing_styles(
                                              path TEXT NOT NULL,
                                              item_key TEXT NOT NULL,
                                              kind TEXT NOT NULL,
                                              value TEXT NOT NULL,
                                              n INTEGER DEFAULT 0,
                                              PRIMARY KEY(path, item_key, kind, value));
                                            CREATE TABLE IF NOT EXISTS project_codes(
                                              project_id  TEXT NOT NULL DEFAULT '',
                                              block_id    TEXT NOT NULL,
                                              variant_key TEXT NOT NULL DEFAULT '',
                                              code        TEXT NOT NULL,
                                              variant_id  TEXT,
                                              item_name   TEXT,
                                              assigned_utc TEXT,
                                              assigned_by  TEXT,
                                              assigned_rev TEXT,
                                              retired_utc  TEXT,
                                              PRIMARY KEY(project_id, block_id, variant_key));
                                            CREATE TABLE IF NOT EXISTS variant_layers(
                                              id TEXT PRIMARY KEY,
                                              block_id TEXT NOT NULL,
                                              variant_key TEXT NOT NULL DEFAULT '',
                                              project_id TEXT NOT NULL DEFAULT '',
                                              sort INTEGER NOT NULL,
                                              kind TEXT NOT NULL DEFAULT 'band',
                                              is_item INTEGER DEFAULT 0,
                                              name TEXT, function TEXT,
                                              thickness_mm REAL,
                                              pattern TEXT, scale REAL, angle REAL,
                                              color TEXT,
                                              linetype TEXT, global_width REAL,
                                              description TEXT, shapes REAL DEFAULT 0,
                                              origin_x REAL DEFAULT 0,
                                              origin_y REAL DEFAULT 0,
                                              stack INTEGER DEFAULT 0,
                                              stack_name TEXT DEFAULT '',
                                              material_id TEXT,
                                              paper_mm REAL DEFAULT 0);
                                            CREATE TABLE IF NOT EXISTS block_build_ups(
                                              block_id TEXT NOT NULL,
                                              variant_key TEXT NOT NULL DEFAULT '',
                                              project_id TEXT NOT NULL DEFAULT '',
                                              build_up_id TEXT NOT NULL,
                                              PRIMARY KEY(block_id, variant_key,
                                                          project_id));";
                        cmd.ExecuteNonQuery();
                    }
                    // a retired Code Profile is repointed to Default
                    try { RepointRetiredProfiles(c); }
                    catch (Exception exr)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — the project's Code Profile was not repointed to Default (it reads Default anyway)", exr); }
                    // the project's catalogue rows come from the CALLER's
                    // own CREATE text (the exact library column order). A
                    // database without that text gives the project file no
                    // such table (nothing of the project's own is lost).
                    foreach (string t in ProjTables)
                    {
                        // ownStamp comes back from RawMainSetting and is used only to tell the
                        // scratch-file case apart in the log.
                        bool ownStamp;
                        // The DDL is read from the main database's settings, so the project tables
                        // copy the library's exact column order. An empty value means that table
                        // is skipped for this file.
                        string projDdl = RawMainSetting("projschema_" + t, out ownStamp);
                        if (string.IsNullOrEmpty(projDdl))
                        {
                            // variant_layers, block_build_ups and project_codes are already
                            // created above, so a missing projschema entry for them is not logged.
                            if (t != "variant_layers" && t != "block_build_ups"
                                && t != "project_codes" && ownStamp && IsScratchPath(path))
                                LandscapeSuite.Core.Fault.Expected(
                                    "Db.EnsureFileSchema — no projschema_" + t + " yet (the scratch file)",
                                    new InvalidOperationException(path),
                                    "a fresh database before its settings table; EnsureCreated repairs the scratch file after Migrate");
                            else if (t != "variant_layers" && t != "block_build_ups"
                                && t != "project_codes")
                                LandscapeSuite.Core.Fault.Note(
                                    "Db.EnsureFileSchema — no projschema_" + t + " in this database; the project file is built without " + t,
                                    new InvalidOperationException(path));
                            // The table is skipped and not failed, so one missing definition does
                            // not stop the other tables.
                            continue;
                        }
                        using (var cmd = c.CreateCommand())
                        {
                            // Only the first words "CREATE TABLE " are rewritten, so the stored
                            // text has to use exactly that spelling and spacing, or a second
                            // attach fails on a table that already exists.
                            cmd.CommandText = projDdl.Replace("CREATE TABLE ",
                                                              "CREATE TABLE IF NOT EXISTS ");
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // ProductionV2a columns on an existing project file
                    // (ADD fails on a column already there -- ignore)
                    try
                    { using (var cmd = c.CreateCommand())
                      { cmd.CommandText = "ALTER TABLE block_variants ADD COLUMN variant_id TEXT;";
                            // SQLite has no ADD COLUMN IF NOT EXISTS. A duplicate column throws,
                            // and the empty catch is what makes this repeatable. The same pattern
                            // is used for every ALTER below.
                            cmd.ExecuteNonQuery(); } }
                    catch { }
                    // Each column gets its own try, so one that is already present does not stop
                    // the rest from being added.
                    foreach (string col in BuildUpV85Cols)
                    {
                        try
                        { using (var cmd = c.CreateCommand())
                          { cmd.CommandText = "ALTER TABLE variant_layers ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } }
                        catch { }
                    }
                    // a block in its band-only stage carries no id; give the
                    // file's own ones theirs now. A mint failing must
                    // not poison the schema: the next attach retries.
                    try { BackfillVariantIds(c, null); }
                    catch (Exception exv)
                    { NoteOnce("Db.EnsureFileSchema - variant-id backfill failed (retries next attach)", exv); }
                    // ProductionV2a: the counted item's variant id
                    try { using (var cmd = c.CreateCommand())
                    { cmd.CommandText = "ALTER TABLE drawing_counts ADD COLUMN item_id TEXT;";
                      cmd.ExecuteNonQuery(); } } catch { }
                    // ProductionV2c (v2.4): the nesting count carries its own
                    // cut/est split (ADD COLUMN on an existing project file fails
                    // quietly when the column is already there)
                    foreach (string col in new[] { "pieces INTEGER DEFAULT 0",
                                                   "pieces_cut INTEGER DEFAULT 0",
                                                   "pieces_est INTEGER DEFAULT 0" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE drawing_counts ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }

                    // further count ledgers (ADD COLUMN quietly fails
                    // when the column is already there)
                    foreach (string col in new[] {
                        "pieces_colour TEXT DEFAULT ''", "pieces_by TEXT DEFAULT ''",
                        "plant_beds TEXT DEFAULT ''", "strip TEXT DEFAULT ''",
                        "in_beds TEXT DEFAULT ''", "run_bill TEXT DEFAULT ''" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE drawing_counts ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }

                    // v2.7: the nesting count carries a per-size ledger
                    // ("1220x2440=20,610x2440=17") beside pieces (ADD COLUMN
                    // quietly fails when the column is already there).
                    foreach (string col in new[] {
                        "pieces_size TEXT DEFAULT ''" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE drawing_counts ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }

                    // v2.26: the counted item carries its host courses —
                    // ADD COLUMN quietly fails when already there.
                    foreach (string col in new[] {
                        "hosts TEXT DEFAULT ''" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE drawing_counts ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }

                    // v2.9: the furniture ledger (ADD COLUMN quietly
                    // fails when the column is already there)
                    foreach (string col in new[] {
                        "furn_bill TEXT DEFAULT ''" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE drawing_counts ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }

                    // v2.3: Send carries every settled thing about the
                    // sheet's own block (ADD COLUMNs quietly fail when
                    // the project file is already past this version)
                    foreach (string col in new[] {
                        "block_id TEXT", "variant_id TEXT",
                        "code TEXT", "rate REAL" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE issue_snapshots ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }
                    // v2.4.5: one-step revision (the released revision's own
                    // wording + stage, parked while an untracked edit waits)
                    foreach (string col in new[] {
                        "prev_rev TEXT", "prev_status TEXT", "prev_issued TEXT" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE project_sheets ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }
                    // further sheet columns (added quietly on every file
                    // that predates them)
                    // + title_own (v2.4.15: marks a sheet whose TITLE came typed)
                    foreach (string col in new[] { "cut INTEGER DEFAULT 0",
                                                   "title_own INTEGER DEFAULT 0",
                                                   "issued_number TEXT", "issued_title TEXT",
                                                   "level TEXT" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE project_sheets ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }
                    // the sheet's title pattern sign, seeded once from
                    // title_own when the column is first added
                    try
                    { using (var cmd = c.CreateCommand())
                      { cmd.CommandText = "ALTER TABLE project_sheets ADD COLUMN title_pattern INTEGER DEFAULT 1;";
                        // ADD COLUMN succeeds only on the first upgrade of a file. The seed below
                        // therefore runs exactly once, because on later attaches the ALTER throws
                        // first and the seed is skipped.
                        cmd.ExecuteNonQuery();
                        using (var cmd2 = c.CreateCommand())
                        { cmd2.CommandText = TitlePatternSeedSql;
                          cmd2.ExecuteNonQuery(); } } }
                    catch { }
                    // v2.4: the revision log remembers where the reply
                    // was looked for
                    try { using (var cmd = c.CreateCommand())
                    { cmd.CommandText = "ALTER TABLE project_revisions ADD COLUMN reply_dir TEXT;";
                      cmd.ExecuteNonQuery(); } } catch { }
                    // v2.17.44: a draft Issue records the cut
                    // revision's own issue number / title on its log row
                    foreach (string col in new[] {
                        "issue_no INTEGER DEFAULT 0", "issue_name TEXT" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE project_revisions ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }
                    // v2.13: the revision letter's stage remembered on the
                    // sheet, so Back out puts BOTH halves of a pending
                    // hop back
                    foreach (string col in new[] {
                        "rev_stage TEXT", "prev_rev_stage TEXT" })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE project_sheets ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }
                    // v2.5: hatch rows also keep the picked origin + lay direction
                    foreach (string col in new[] { "origin_x REAL DEFAULT 0",
                                                   "origin_y REAL DEFAULT 0",
                                                   "lay_joint TEXT", "lay_gap REAL",
                                                   "cut_to_size INTEGER DEFAULT 0",
                                                   "corner_unit INTEGER DEFAULT 0",
                                                   "prints_as TEXT",
                                                   PaperMmColumn,
                                                   // v2.4.3: which mark was TYPED
                                                   PaperTypedColumn })
                        try { using (var cmd = c.CreateCommand())
                        { cmd.CommandText = "ALTER TABLE project_hatches ADD COLUMN " + col + ";";
                          cmd.ExecuteNonQuery(); } } catch { }
                    // indexes: each line sits inside its own Try, so an older
                    // project file where the column isn't there yet is simply
                    // left unindexed rather than stopping the tables above.
                    string idxDdl = RawMainSetting("projschema_ix");
                    if (!string.IsNullOrEmpty(idxDdl))
                        foreach (string stmt in idxDdl.Split('\x07'))
                        {
                            // A trailing or doubled separator gives empty pieces, and those are
                            // skipped.
                            if (string.IsNullOrWhiteSpace(stmt)) continue;
                            try { using (var cmd = c.CreateCommand())
                            { cmd.CommandText = stmt.Replace("CREATE INDEX ",
                                                            "CREATE INDEX IF NOT EXISTS ");
                              cmd.ExecuteNonQuery(); } }
                            catch { }
                        }
                    // This runs after every table and column above, so retired tables are judged
                    // against the finished schema. It catches its own errors.
                    PaperworkCutOnce(c, path);
                    // v2.17.39 - the project's own copy of the item tables
                    try { EnsureJobCopyTables(c); }
                    catch (Exception exj)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — the project-copy tables were not created; project items read as the library's", exj); }
                    // v2.19.18-C - the one-file tables
                    try { EnsureOneFileTables(c, fresh); }
                    catch (Exception exo)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — the one-file tables were not created; the project's files are read from beside it", exo); }
                    // v2.19.21b-D - the automatic-fix ledger
                    try { EnsureHealedTable(c); }
                    catch (Exception exh)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_healed was not created; the automatic-fix ledger reads as empty", exh); }
                    // v2.18.13 - Health's lookaside
                    try { EnsureLayerFactsTable(c); }
                    catch (Exception exl)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_layer_facts was not created; Health reads only the drawing in front's layers", exl); }
                    // v2.18.16 - the project's own title-block library
                    try { EnsureTitleBlockTable(c); }
                    catch (Exception exq)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_title_blocks was not created; the project has no title block until the next attach", exq); }
                    // v3.0.6 - the drawing's own code history
                    try { EnsureCodeHistoryTable(c); }
                    catch (Exception exc)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_code_history was not created; it is made on first use", exc); }
                    // v3.0.7 - the drawn stamp's own sheet memory
                    try { EnsureTilePrevTable(c); }
                    catch (Exception ext)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_drawn_tile_prev was not created; it is made on first use", ext); }
                    // v3.0.16 - saved drawing axes
                    try { EnsureNamedUcsTable(c); }
                    catch (Exception exu)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_ucs was not created; it is made on first use", exu); }
                    // v3.0.16 - the project's own Last drawn shelf
                    try { EnsureLatelyTable(c); }
                    catch (Exception exla)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_lately was not created; it is made on first use", exla); }
                    // v3.0.16 - the drawing list's own ids
                    try { EnsureDrawingIdColumn(c); }
                    catch (Exception exi)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — the drawing list's ids were not given; they are given on the next attach", exi); }
                    // v3.0.16 - item No. callouts
                    try { EnsureJobCalloutsTable(c, fresh); }
                    catch (Exception excb)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — job_callouts was not created; it is made on first use", excb); }
                    // v3.0.16 - flat per-drawing rows
                    try { EnsureFrontRecordTable(c); }
                    catch (Exception exf)
                    { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — drawing_front_rows was not created; it is made on first use", exf); }
                    }
                    finally
                    {
                        // The commit runs even when a step above threw, keeping the steps that
                        // succeeded. If the commit itself fails, the error is only noted.
                        if (inTx)
                            try { using (var com = c.CreateCommand())
                                  { com.CommandText = "COMMIT;"; com.ExecuteNonQuery(); } }
                            catch (Exception ex2)
                            { LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — the schema commit failed", ex2); }
                    }
                }
            }
            catch (NeverMintException)
            {
                // A refused mint goes up to the caller. The general catch below would otherwise
                // turn it into a note.
                throw;
            }
            catch (Exception ex)
            {
                // best-effort on purpose: an old file keeps working with
                // every optional surface simply off -- but the note makes
                // a half schema findable instead of silent.
                LandscapeSuite.Core.Fault.Note("Db.EnsureFileSchema — the project file's schema is INCOMPLETE, and it will be attached anyway", ex);
            }
        }

        /// Retired tables are cut from the project file: an empty one is
        /// dropped, one with rows is renamed aside to zz_cut_ (recoverable
        /// from the file), or left in place when that name is taken.
        /// Once per file (meta key); a failure retries on the next attach.
        private static void PaperworkCutOnce(SqliteConnection f, string path)
        {
            try
            {
                using (var mk = f.CreateCommand())
                {
                    mk.CommandText = "SELECT value FROM meta WHERE key=$k;";
                    mk.Parameters.AddWithValue("$k", CutMarkerKey);
                    // If the read fails, for example because meta is unreadable, the catch below
                    // lets the cut go ahead. Running it again does no harm, since dropped or
                    // renamed tables are then skipped as absent.
                    if (mk.ExecuteScalar() as string == "1") return;
                }
            }
            catch { }
            var kept = new List<string>();
            bool finished = true;
            // CutTables names are joined straight into the SQL, so they must be plain identifiers.
            foreach (string table in CutTables)
            {
                try
                {
                    if (!TableExistsOn(f, table)) continue;
                    long rows = 0;
                    using (var n = f.CreateCommand())
                    {
                        n.CommandText = "SELECT COUNT(*) FROM " + table + ";";
                        object o = n.ExecuteScalar();
                        // COUNT(*) always returns a number. The null checks only keep rows at 0 if
                        // the driver returns nothing.
                        if (o != null && o != DBNull.Value) rows = Convert.ToInt64(o);
                    }
                    if (rows == 0) // a schema change is not data loss: nothing archived
                    {
                        using (var cmd = f.CreateCommand())
                        { cmd.CommandText = "DROP TABLE IF EXISTS " + table + ";";
                          cmd.ExecuteNonQuery(); }
                        continue;
                    }
                    // An earlier archive under the same name is never overwritten. The live table
                    // is left in place and reported instead, and this still counts as finished.
                    if (TableExistsOn(f, "zz_cut_" + table))
                    {
                        kept.Add(table + " (" + rows + " rows, left in place — zz_cut_" + table + " already there)");
                        continue;
                    }
                    using (var cmd = f.CreateCommand())
                    { cmd.CommandText = "ALTER TABLE " + table + " RENAME TO zz_cut_" + table + ";";
                      cmd.ExecuteNonQuery(); }
                    // For example, "plans (12 rows → zz_cut_plans)" is added to the message shown
                    // after the loop.
                    kept.Add(table + " (" + rows + " rows → zz_cut_" + table + ")");
                }
                catch { finished = false; } // retried on the next attach
            }
            if (finished)
                try { using (var cmd = f.CreateCommand())
                    { cmd.CommandText = "INSERT INTO meta(key,value) VALUES($k,'1')\r\n                                            ON CONFLICT(key) DO UPDATE SET value='1';";
                      cmd.Parameters.AddWithValue("$k", CutMarkerKey);
                      cmd.ExecuteNonQuery(); } }
                catch { }
            // Empty tables that were dropped are not listed. Only tables that still hold rows are
            // reported.
            if (kept.Count > 0)
                LandscapeSuite.Core.Fault.Act("Paperwork cut on " + Path.GetFileName(path)
                    + ": kept " + string.Join("; ", kept.ToArray()));
        }

        private static bool TableExistsOn(SqliteConnection f, string table)
        {
            using (var cmd = f.CreateCommand())
            {
                // sqlite_master matches the name with '=', which is case-sensitive here, so a
                // table stored under different casing reads as absent.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=$n;";
                cmd.Parameters.AddWithValue("$n", table);
                // With no match ExecuteScalar returns null, so any row found means the table
                // exists.
                return cmd.ExecuteScalar() != null;
            }
        }

        // writes go through here: a second seat gets a short wait
        // instead of an error (v2.4.13 S6 — see BusyRetryFor)
        private static void Exec(SqliteConnection c, string sql)
        {
            GuardWrite();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                try { cmd.ExecuteNonQuery(); }
                catch (SqliteException ex)
                {
                    var reading = ReadingSpoken(ex);
                    if (reading != null) throw reading;
                    if (!IsBusy(ex) || !LandscapeSuite.Core.ManySeats.On) throw;
                    RetryBusy(cmd, ex);
                }
            }
        }
        /// <summary>
        /// kv is read as name/value pairs, for example ("$k","a","$v",null). A null value is bound
        /// as SQL NULL. An odd count throws IndexOutOfRange on the last name.
        /// </summary>
        private static void ExecParam(SqliteConnection c, string sql,
                                      params string[] kv)
        {
            GuardWrite();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < kv.Length; i += 2)
                    cmd.Parameters.AddWithValue(kv[i], kv[i + 1] ?? (object)DBNull.Value);
                try { cmd.ExecuteNonQuery(); }
                catch (SqliteException ex)
                {
                    var reading = ReadingSpoken(ex);
                    if (reading != null) throw reading;
                    if (!IsBusy(ex) || !LandscapeSuite.Core.ManySeats.On) throw;
                    RetryBusy(cmd, ex);
                }
            }
        }
        /// <summary>the SAME statement again every 250 ms; when the file
        /// is still busy after BusyRetryFor the write fails and says so —
        /// nothing was written</summary>
        private static void RetryBusy(SqliteCommand cmd, SqliteException first)
        {
            DateTime until = DateTime.UtcNow + BusyRetryFor;
            // The user is told before the first wait, so a pause of up to BusyRetryFor does not
            // look like a hang.
            Say("The project file is busy on this PC (a write-back or another act"
                + " holds it); your change waits and is tried again for up to "
                + ((int)BusyRetryFor.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s.", false);
            SqliteException last = first;
            // The first try comes 250 ms after the original failure. Because the sleep happens
            // before each check, the last try can start close to the deadline. With a 3 s window
            // that is about 12 tries.
            while (DateTime.UtcNow < until)
            {
                System.Threading.Thread.Sleep(250);
                try
                {
                    cmd.ExecuteNonQuery();
                    Say("Your change landed in the project file.", false);
                    return;
                }
                catch (SqliteException ex)
                {
                    var reading = ReadingSpoken(ex);
                    if (reading != null) throw reading;
                    if (!IsBusy(ex)) throw;
                    last = ex;
                }
            }
            // The last busy error is kept as the inner exception so the cause can still be traced.
            throw new InvalidOperationException(
                "Your change was not written: the project file stayed busy on this PC for "
                + ((int)BusyRetryFor.TotalSeconds).ToString(CultureInfo.InvariantCulture)
                + " s. Nothing was written; save again in a moment.", last);
        }
        private static string ScalarText(SqliteConnection c, string sql)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                object o = cmd.ExecuteScalar();
                // Both NULL and no row at all come back as null, so callers cannot tell them
                // apart.
                return (o == null || o is DBNull) ? null : o.ToString();
            }
        }
        // ------------------------------------------------------------------
        // v2.16.20: what this PC took from the project file when it set its
        // work down — the base the reply is laid against.
        // 'theirs' is not a base (nothing was taken from there this time).

        /// <summary>the base file's path, beside the local copy</summary>
        public static string BaseOf(string local)
        {
            // For example, "C:\jobs\a.sqlite3" gives "C:\jobs\a.sqlite3.base". An empty or null
            // local path gives null, and KeepBase and DropBase then do nothing.
            return string.IsNullOrEmpty(local) ? null : local + ".base";
        }

        /// <summary>keep this PC's base: the file as it was taken down.
        /// A failure leaves no base behind — a base from an OLDER
        /// settlement would lay the next reply against the wrong contents.</summary>
        internal static void KeepBase(string src, string local)
        {
            string baseP = BaseOf(local);
            if (baseP == null) return;
            // A partial copy counts as worse than no base at all, so on failure the base path is
            // removed in the catch.
            try { CopyDbWhole(src, baseP); }
            catch (Exception ex)
            {
                // a base older than the settlement would lay the reply
                // against the WRONG contents -- so no base is the clean
                // outcome; a failing delete is ignored.
                LandscapeSuite.Core.Fault.Note("Db.KeepBase — the copy's base was not kept; a later write-back over a newer copy keeps the work in Unsent as before", ex);
                try { File.Delete(baseP); } catch { }
            }
        }

        /// <summary>drop this PC's base (and the reply pair): a base
        /// whose file is gone would lay the next reply against nothing,
        /// and a queue-less settlement must not leave a stale base next
        /// to a file that was never touched.</summary>
        internal static void DropBase(string local)
        {
            string baseP = BaseOf(local);
            if (baseP == null) return;
            // The base's rollback journal, its .next and the .theirs reply pair go with it, so no
            // leftover file is kept apart from the base. Each delete is tried on its own, so one
            // locked file does not leave the others behind.
            foreach (string p in new[] { baseP, baseP + "-journal",
                                         baseP + ".next", local + ".theirs",
                                         local + ".theirs-journal" })
                try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        /// <summary>
        /// Unlike Exec, this skips GuardWrite and the busy retry. A busy or failing statement
        /// throws straight to the caller.
        /// </summary>
        private static void FoldExec(SqliteConnection c, string sql)
        {
            using (var cmd = c.CreateCommand())
            { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        }
    }
}
