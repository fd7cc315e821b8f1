/*
 * Migration steps for a SQLite library and the per-job .ls files split out of it. The split steps
 * read job rows, attach each target file under the alias mig, copy rows across with INSERT OR
 * REPLACE, and check row counts before renaming the library's own tables to zz_legacy_ names. The
 * other steps backfill ids, fill in category codes, correct plant spellings and recode some
 * category and paving/cladding codes. They share state through the library's settings table:
 * projfile_<id> holds each job's file path, written by either split step and read by the other and
 * by CodePrefixesOnce, and markers such as projsplit_done, busplit_done, plantspell.v1/v2 and
 * codeprefix_done record which steps have run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Stamp a fresh variant id on every variant that lacks one, in the
        /// library or, with a prefix, in an attached file.
        /// </summary>
        static void BackfillVariantIds(SqliteConnection c, string dbPrefix)
        {
            // An empty prefix targets the main library table; a prefix such as "mig" gives
            // "mig.block_variants" in the attached file.
            string bv = (string.IsNullOrEmpty(dbPrefix) ? "" : dbPrefix + ".") + "block_variants";
            List<string[]> rows = new List<string[]>();
            using (SqliteCommand qq = c.CreateCommand())
            {
                // COALESCE makes a NULL id and an empty id both count as missing.
                qq.CommandText = "SELECT block_id, variant_key FROM " + bv + " WHERE COALESCE(variant_id,'')='';";
                using (SqliteDataReader rr = qq.ExecuteReader())
                    while (rr.Read())
                        rows.Add(new string[] { rr.IsDBNull(0) ? "" : rr.GetString(0),
                                                rr.IsDBNull(1) ? "" : rr.GetString(1) });
            }
            // Rows are gathered first and updated afterwards, so the reader is closed before any
            // write runs. Each update matches on block_id and variant_key, so rows that share both
            // values and lack an id all receive the one id made for that pair.
            foreach (string[] z in rows)
                ExecParam(c, "UPDATE " + bv + " SET variant_id=$i WHERE block_id=$b AND variant_key=$vk AND COALESCE(variant_id,'')='';",
                    "$i", Guid.NewGuid().ToString("N"), "$b", z[0], "$vk", z[1]);
        }

        /// <summary>
        /// Split a library that still holds jobs' tables: note the tables'
        /// schema, copy each job's rows into its own .ls file, remember where
        /// that file is, and set the library's tables aside.
        /// </summary>
        static void SplitProjectsIntoFiles(SqliteConnection c)
        {
            // Each job table's CREATE TABLE text is saved under projschema_<table>. A table absent
            // from the library returns no sql and is skipped. The upsert lets a rerun overwrite
            // the value instead of failing on the key.
            foreach (string t in ProjTables)
            {
                string sql = ScalarText(c, "SELECT sql FROM sqlite_master WHERE type='table' AND name='" + t + "';");
                if (!string.IsNullOrEmpty(sql))
                    ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                                   ON CONFLICT(key) DO UPDATE SET value=$v;",
                        "$k", "projschema_" + t, "$v", sql);
            }

            List<string> indexes = new List<string>();
            using (SqliteCommand q = c.CreateCommand())
            {
                // Automatic indexes have NULL sql, so only explicitly created indexes on the job
                // tables are collected here.
                q.CommandText = "SELECT sql FROM sqlite_master\r\n" +
                    "                                    WHERE type='index' AND sql IS NOT NULL\r\n" +
                    "                                      AND tbl_name IN ('" + string.Join("','", ProjTables) + "');";
                using (SqliteDataReader r = q.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0)) indexes.Add(r.GetString(0));
            }
            if (indexes.Count > 0)
                ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                               ON CONFLICT(key) DO UPDATE SET value=$v;",
                    "$k", "projschema_ix", "$v", string.Join("\u0007", indexes.ToArray()));

            // Every project is read into a list first, so the reader is closed before any ATTACH
            // or write runs.
            List<KeyValuePair<string, string>> projects = new List<KeyValuePair<string, string>>();
            using (SqliteCommand ss = c.CreateCommand())
            { ss.CommandText = "SELECT id, code FROM projects;";
              using (SqliteDataReader r = ss.ExecuteReader())
                  while (r.Read())
                      projects.Add(new KeyValuePair<string, string>(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1))); }

            foreach (KeyValuePair<string, string> p in projects)
            {
                // Quotes are doubled because the id is spliced into SQL literals below: a'b
                // becomes a''b.
                string pid = p.Key.Replace("'", "''");
                // A path already recorded for the job is reused, so a rerun copies into the same
                // file rather than making a new one.
                string path = ScalarText(c, "SELECT value FROM settings WHERE key='projfile_" + pid + "';");
                if (string.IsNullOrEmpty(path))
                {
                    // The file name comes from the code, or the id when the code is empty, with
                    // invalid file-name characters changed to '_'. If Jobs.ls exists, the loop
                    // tries Jobs_2.ls, then Jobs_3.ls, and so on, with ProjExt as the extension.
                    string nm = p.Value.Length > 0 ? p.Value : p.Key;
                    foreach (char b in Path.GetInvalidFileNameChars()) nm = nm.Replace(b, '_');
                    path = Path.Combine(DefaultProjDir, nm + ProjExt);
                    for (int n = 2; File.Exists(path); n++)
                        path = Path.Combine(DefaultProjDir, nm + "_" + n + ProjExt);
                }
                // The target file gets its schema before it is attached, so the inserts below find
                // their tables.
                using (MintScope()) EnsureFileSchema(path);
                // Quotes in the path are doubled because the path sits inside a SQL string
                // literal.
                Exec(c, "ATTACH DATABASE '" + path.Replace("'", "''") + "' AS mig;");
                try
                {
                    foreach (string t in ProjTables)
                    {
                        // A job table that the library lacks has nothing to copy.
                        if (ScalarText(c, "SELECT name FROM sqlite_master WHERE type='table' AND name='" + t + "';") == null) continue;
                        // issue_snapshots rows belong to a job through its revisions, and
                        // rev_snapshot_rows rows through its snapshots. block_variants takes the
                        // job's rows plus rows with no project, so every job file gets its own
                        // copy of those shared rows. All other tables filter on project_id.
                        string w = t == "issue_snapshots" ? "revision_id IN (SELECT id FROM project_revisions WHERE project_id='" + pid + "')"
                                 : t == "rev_snapshot_rows" ? "snapshot_id IN (SELECT id FROM rev_snapshots WHERE project_id='" + pid + "')"
                                 : t == "block_variants" ? "COALESCE(project_id,'') IN ('" + pid + "','')"
                                 : "project_id='" + pid + "'";
                        // SELECT * relies on the file's columns being in the same order as the
                        // library's. OR REPLACE lets a rerun overwrite rows the file already
                        // holds.
                        Exec(c, "INSERT OR REPLACE INTO mig." + t + " SELECT * FROM " + t + " WHERE " + w + ";");
                        // The file may already hold more rows than were just copied, so only a
                        // shortfall fails. For example, 40 library rows against 38 in mig throws,
                        // and the method stops before any table is renamed or the marker is set.
                        string n = ScalarText(c, "SELECT COUNT(*) FROM " + t + " WHERE " + w + ";");
                        string o = ScalarText(c, "SELECT COUNT(*) FROM mig." + t + ";");
                        // A null count is read as 0.
                        long nn, oo; long.TryParse(n ?? "0", out nn); if (o == null) o = "0"; long.TryParse(o, out oo);
                        if (oo < nn) throw new Exception("copy of " + t + " for " + p.Value + " came back short (" + oo + " < " + nn + ")");
                    }
                }
                finally { try { Exec(c, "DETACH DATABASE mig;"); } catch { } }
                // The job's path is recorded only after all of its tables have copied.
                ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                               ON CONFLICT(key) DO UPDATE SET value=$v;",
                    "$k", "projfile_" + p.Key, "$v", path);
            }
            // The renames run only after every job has copied. The old rows are kept under
            // zz_legacy_ names rather than dropped.
            foreach (string t in ProjTables)
            {
                if (ScalarText(c, "SELECT name FROM sqlite_master WHERE type='table' AND name='" + t + "';") != null)
                    Exec(c, "ALTER TABLE " + t + " RENAME TO zz_legacy_" + t + ";");
            }
            // CodePrefixesOnce reads this marker to decide whether jobs have their own files.
            ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                           ON CONFLICT(key) DO UPDATE SET value=$v;",
                "$k", "projsplit_done", "$v", "1");
        }

        /// <summary>
        /// Split the library's build-ups out into the files, the way the jobs'
        /// rows were: every variant layer and build-up row moves to the file of
        /// its project, a row of no project to the scratch file, and the
        /// library's tables are then set aside.
        /// </summary>
        static void SplitBuildUpsIntoFiles(SqliteConnection c)
        {
            /// <summary>The library's design rows, and the columns they copy whole.</summary>
            var libTables = new Dictionary<string, string>
            {
                { "variant_layers",  "id,block_id,variant_key,project_id,sort,kind,is_item,name,function,thickness_mm,pattern,scale,angle,color,linetype,global_width,description,shapes,origin_x,origin_y" },
                { "block_build_ups", "block_id,variant_key,project_id,build_up_id" },
            };

            // Each entry pairs a project id with its destination path.
            List<KeyValuePair<string, string>> dests = new List<KeyValuePair<string, string>>();
            List<string[]> ids = new List<string[]>();
            using (SqliteCommand ss = c.CreateCommand())
            { ss.CommandText = "SELECT id, code FROM projects;";
              using (SqliteDataReader r = ss.ExecuteReader())
                  while (r.Read()) ids.Add(new string[] { r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1) }); }
            foreach (var p in ids)
            {
                string pid = p[0].Replace("'", "''");
                string path = ScalarText(c, "SELECT value FROM settings WHERE key='projfile_" + pid + "';");
                // Unlike SplitProjectsIntoFiles, a newly chosen path is recorded here at once,
                // before anything is copied into it.
                if (string.IsNullOrEmpty(path))
                {
                    string nm = p[1].Length > 0 ? p[1] : p[0];
                    foreach (char b in Path.GetInvalidFileNameChars()) nm = nm.Replace(b, '_');
                    path = Path.Combine(DefaultProjDir, nm + ProjExt);
                    for (int n = 2; File.Exists(path); n++)
                        path = Path.Combine(DefaultProjDir, nm + "_" + n + ProjExt);
                    ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                                   ON CONFLICT(key) DO UPDATE SET value=$v;",
                        "$k", "projfile_" + p[0], "$v", path);
                }
                dests.Add(new KeyValuePair<string, string>(p[0], path));
            }
            // The empty key collects rows with no project, and they go to the scratch file.
            dests.Add(new KeyValuePair<string, string>("", ScratchProjPath));

            foreach (KeyValuePair<string, string> dest in dests)
            {
                string dk = dest.Key.Replace("'", "''");
                bool any = false;
                foreach (string t in libTables.Keys)
                {
                    // A library with no such table cannot hold any rows of it, so the
                    // count below would fail rather than find nothing.
                    if (ScalarText(c, "SELECT name FROM sqlite_master WHERE type='table' AND name='" + t + "';") == null) continue;
                    // COALESCE lets NULL project_id rows match the scratch destination's empty
                    // key.
                    string cnt = ScalarText(c, "SELECT COUNT(*) FROM " + t + " WHERE COALESCE(project_id,'')='" + dk + "';");
                    if (cnt != "0") { any = true; break; }
                }
                // A destination with no rows in any table is neither schema-prepared nor attached,
                // so no file is made for it.
                if (!any) continue;
                using (MintScope()) EnsureFileSchema(dest.Value);
                Exec(c, "ATTACH DATABASE '" + dest.Value.Replace("'", "''") + "' AS mig;");
                try
                {
                    foreach (KeyValuePair<string, string> tc in libTables)
                    {
                        if (ScalarText(c, "SELECT name FROM sqlite_master WHERE type='table' AND name='" + tc.Key + "';") == null) continue;
                        string w = "COALESCE(project_id,'')='" + dk + "'";
                        // OR REPLACE lets rows already present in the file be overwritten on a
                        // rerun.
                        Exec(c, "INSERT OR REPLACE INTO mig." + tc.Key + "(" + tc.Value + ") SELECT " + tc.Value + " FROM " + tc.Key + " WHERE " + w + ";");
                        string n = ScalarText(c, "SELECT COUNT(*) FROM " + tc.Key + " WHERE " + w + ";");
                        string o = ScalarText(c, "SELECT COUNT(*) FROM mig." + tc.Key + ";");
                        long nn, oo; long.TryParse(n ?? "0", out nn); if (o == null) o = "0"; long.TryParse(o, out oo);
                        // The destination count covers the whole table, including rows that were
                        // there before, so only a smaller count fails, as in the job split.
                        if (oo < nn) throw new Exception("copy of " + tc.Key + " came back short (" + oo + " < " + nn + ")");
                    }
                }
                finally { try { Exec(c, "DETACH DATABASE mig;"); } catch { } }
            }
            // Renamed only after every destination has been copied and checked.
            foreach (string t in libTables.Keys)
            {
                if (ScalarText(c, "SELECT name FROM sqlite_master WHERE type='table' AND name='" + t + "';") != null)
                    Exec(c, "ALTER TABLE " + t + " RENAME TO zz_legacy_" + t + ";");
            }
            // The marker is set last, so a throw above leaves it unset.
            ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                           ON CONFLICT(key) DO UPDATE SET value=$v;",
                "$k", "busplit_done", "$v", "1");
        }


        /// <summary>
        /// Give each category with a recognised name and no code of its own
        /// the code it always used.
        /// </summary>
        static void SeedCategoryCodes(SqliteConnection c)
        {
            // Names must match a category's stored name exactly. Only a NULL or empty code is
            // filled, so running this again changes nothing already set.
            var codes = new Dictionary<string, string>
            {
                { "Trees", "TR" }, { "Palms", "PA" }, { "Palm-like", "PK" },
                { "Shrubs", "SH" }, { "Groundcover", "GC" }, { "Climbers", "CL" },
                { "Hedges", "HG" }, { "Lawn", "LW" }, { "Seasonal", "SE" },
                { "Cacti & Succulents", "CS" }, { "Aquatic Plants", "AQ" },
                { "Ornamental Grass", "OG" }, { "Indoor Plants", "IN" },
                { "Softscape", "SS" }, { "Hardscape", "HS" }, { "Furniture", "FN" },
                { "Lighting", "LT" }, { "Irrigation", "IR" },
            };
            foreach (KeyValuePair<string, string> kv in codes)
            {
                using (SqliteCommand q = c.CreateCommand())
                {
                    // One parameterised update runs for each name/code pair.
                    q.CommandText = "UPDATE categories SET code=$code\r\n                        WHERE name=$n AND (code IS NULL OR code='');";
                    q.Parameters.AddWithValue("$code", kv.Value);
                    q.Parameters.AddWithValue("$n", kv.Key);
                    q.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Hand every category with a known name and no code its usual code,
        /// once per category: a category seeded before keeps whatever code it
        /// now has, or none.
        /// </summary>
        public static void EnsureCategoryCodes()
        {
            // Unlike SeedCategoryCodes, this pass respects code_seeded. A row that is 0 or NULL
            // may receive a code, and then every such row is flagged 1, including rows with no
            // known name or with a code of their own. For example, Trees gets TR and is flagged;
            // if its code is later cleared, the next call leaves it empty.
            EnsureCreated();
            using (SqliteConnection c = Open())
            {
                foreach (KeyValuePair<string, string> kv in KnownCategoryCodes)
                    ExecParam(c, "UPDATE categories SET code=$code\r\n" +
                                 "                                   WHERE name=$n AND (code IS NULL OR code='')\r\n" +
                                 "                                     AND COALESCE(code_seeded,0)=0;",
                        "$code", kv.Value, "$n", kv.Key);
                // The flag is set after the updates, so a category is given a code at most once.
                Exec(c, "UPDATE categories SET code_seeded=1 WHERE COALESCE(code_seeded,0)=0;");
            }
        }

        /// <summary>The import-time spelling rules, laid over every plant that
        /// is already in the library, once.</summary>
        internal static void PlantSpellingOnce(SqliteConnection c)
        {
            // Each NameFixes pair is used as old spelling at index 0 and new spelling at index 1.
            foreach (var pair in Core.PlantFields.NameFixes)
            {
                // Both names are split at the first space, so the part after the genus word can be
                // matched against the species field on its own.
                string[] b = pair[1].Split(new char[] { ' ' }, 2);
                string[] w = pair[0].Split(new char[] { ' ' }, 2);
                // The species update finds blocks by their old full name. It must therefore run
                // before the blocks rename below, after which the subquery would match nothing.
                if (b.Length == 2 && w.Length == 2)
                    ExecParam(c, "UPDATE block_props SET value=$v WHERE field='species' AND value=$w AND block_id IN (SELECT id FROM blocks WHERE name=$n);",
                        "$v", b[1], "$w", w[1], "$n", pair[0]);
                // botanical_name is compared and replaced as the whole name.
                ExecParam(c, "UPDATE block_props SET value=$v WHERE field='botanical_name' AND value=$w;", "$v", pair[1], "$w", pair[0]);
                ExecParam(c, "UPDATE blocks SET name=$v WHERE name=$w;", "$v", pair[1], "$w", pair[0]);
            }
            // The marker is written once the loop finishes.
            ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,'1') ON CONFLICT(key) DO UPDATE SET value='1';", "$k", "plantspell.v1");
        }

        /// <summary>
        /// The second pass of the spelling rules: every property, description
        /// and tag text that still holds an old spelling is corrected, once.
        /// </summary>
        internal static void PlantSpellingFieldsOnce(SqliteConnection c)
        {
            // Ids of blocks whose name IsCorrectedName accepts; FixText is told whether each row
            // belongs to one of them.
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            using (var p = c.CreateCommand())
            { p.CommandText = "SELECT id, name FROM blocks;";
              using (var r = p.ExecuteReader())
                  while (r.Read())
                      if (!r.IsDBNull(1) && Core.PlantFields.IsCorrectedName(r.GetString(1)))
                          known.Add(r.GetString(0)); }
            foreach (var pair in Core.PlantFields.NameFixes)
            {
                string[] kx = pair[0].Split(new char[] { ' ' }, 2);
                // A fix with no space has no second word to search for and is skipped.
                if (kx.Length != 2) continue;
                // Lowering both the pattern and the column makes the search case-insensitive. This
                // only gathers candidates; FixText decides whether anything changes.
                string lc = "%" + kx[1].ToLowerInvariant() + "%";
                List<string[]> rows = new List<string[]>();
                using (var q = c.CreateCommand())
                {
                    // Rows are read into a list before any update, so the reader is closed before
                    // writes run.
                    q.CommandText = "SELECT block_id, field, value FROM block_props WHERE lower(value) LIKE $l;";
                    q.Parameters.AddWithValue("$l", lc);
                    using (var r = q.ExecuteReader())
                        while (r.Read()) rows.Add(new string[] { r.GetString(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2) });
                }
                foreach (string[] d in rows)
                {
                    string fx = Core.PlantFields.FixText(d[2], known.Contains(d[0]));
                    // A row is written only when FixText actually changed its text, compared
                    // ordinally.
                    if (!string.Equals(fx, d[2], StringComparison.Ordinal))
                        ExecParam(c, "UPDATE block_props SET value=$v WHERE block_id=$b AND field=$f;",
                            "$v", fx, "$b", d[0], "$f", d[1]);
                }
                foreach (string col in new string[] { "description", "tags" })
                {
                    var rows2 = new List<string[]>();
                    // Only the read is guarded. A SqliteException, such as one from a blocks table
                    // lacking the column, skips that column for this fix.
                    try
                    {
                        using (var q = c.CreateCommand())
                        {
                            q.CommandText = "SELECT id, " + col + " FROM blocks WHERE lower(" + col + ") LIKE $l;";
                            q.Parameters.AddWithValue("$l", lc);
                            using (var r = q.ExecuteReader())
                                while (r.Read()) rows2.Add(new string[] { r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1) });
                        }
                    }
                    catch (SqliteException) { continue; }
                    foreach (string[] d in rows2)
                    {
                        string fx = Core.PlantFields.FixText(d[1], known.Contains(d[0]));
                        if (!string.Equals(fx, d[1], StringComparison.Ordinal))
                            ExecParam(c, "UPDATE blocks SET " + col + "=$v WHERE id=$b;",
                                "$v", fx, "$b", d[0]);
                    }
                }
            }
            // The marker is written once every fix has been applied.
            ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,'1') ON CONFLICT(key) DO UPDATE SET value='1';", "$k", "plantspell.v2");
        }

        #region codeprefix_done — category code prefixes

        /// <summary>
        /// Give every job its own copy of the category codes and of the paving
        /// and cladding codes: in the job's file once the jobs are split and the
        /// file can take them, else in the library's rows for that job. Then
        /// note the codes about to change and change them: Bollards to BD,
        /// Seasonal to SN, paving to PV and cladding to CD. Once only.
        /// </summary>
        static void CodePrefixesOnce(SqliteConnection c)
        {
            // Codes are captured before the recoding below, so each job's copy keeps the codes as
            // they were before the change.
            var cats = new List<KeyValuePair<string, string>>();
            using (var q = c.CreateCommand())
            {
                q.CommandText = "SELECT id, COALESCE(code,'') FROM categories;";
                using (var r = q.ExecuteReader())
                    while (r.Read())
                        cats.Add(new KeyValuePair<string, string>(
                            r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
            }

            // A blank paving or cladding setting falls back to the first two letters uppercased,
            // PA or CL. These are exactly the values recoded to PV and CD further down.
            var appCache = new List<KeyValuePair<string, string>>();
            foreach (string k2 in new string[] { "Paving", "Cladding" })
            {
                string key = "hs_appcode_" + k2.ToLowerInvariant();
                string v = ScalarTextParam(c, "SELECT value FROM settings WHERE key=$k;", "$k", key);
                appCache.Add(new KeyValuePair<string, string>(key,
                    !string.IsNullOrWhiteSpace(v) ? v.Trim().ToUpperInvariant() : k2.Substring(0, 2).ToUpperInvariant()));
            }

            var projIds = new List<string>();
            using (var q = c.CreateCommand())
            { q.CommandText = "SELECT id FROM projects;";
              using (var r = q.ExecuteReader())
                  while (r.Read()) projIds.Add(r.GetString(0)); }

            // A job's codes go to its own file where the jobs are split and the
            // file can be reached; otherwise the library keeps them for the job.
            bool split = ScalarText(c, "SELECT value FROM settings WHERE key='projsplit_done';") == "1";
            foreach (var proj in projIds)
            {
                // Category codes are always copied. The paving/cladding codes are copied only when
                // the library holds no job-specific value for them.
                var copy = new List<KeyValuePair<string, string>>();
                foreach (var cc in cats) copy.Add(new KeyValuePair<string, string>(CatCodeKey + cc.Key, cc.Value));
                foreach (var ac in appCache)
                {
                    string jk = JobFieldPrefix + proj + ":" + ac.Key;
                    if (ScalarTextParam(c, "SELECT value FROM settings WHERE key=$k;", "$k", jk) == null)
                        copy.Add(ac);
                }
                bool wrote = false;
                if (split)
                {
                    // The file path is used only when it is recorded and the file exists;
                    // otherwise the codes fall back to the library.
                    string fp = ScalarTextParam(c, "SELECT value FROM settings WHERE key=$k;", "$k", "projfile_" + proj);
                    if (!string.IsNullOrEmpty(fp) && File.Exists(fp))
                    {
                        try
                        {
                            EnsureFileSchema(fp);
                            // Default Timeout sets a 3-second wait on a locked file. Pooling=False
                            // means the connection is not pooled.
                            using (var fc = new SqliteConnection("Data Source=" + fp + ";Default Timeout=3;Pooling=False"))
                            {
                                fc.Open();
                                using (var tr = fc.BeginTransaction())
                                using (var fcmd = fc.CreateCommand())
                                {
                                    fcmd.Transaction = tr;
                                    // OR IGNORE keeps any value the file already has. One
                                    // transaction covers all rows, and the two parameters are
                                    // reused for each row.
                                    fcmd.CommandText = "INSERT OR IGNORE INTO settings(key,value) VALUES($k,$v);";
                                    var pk = fcmd.Parameters.Add("$k", SqliteType.Text);
                                    var pv = fcmd.Parameters.Add("$v", SqliteType.Text);
                                    foreach (var pair in copy) { pk.Value = pair.Key; pv.Value = pair.Value ?? ""; fcmd.ExecuteNonQuery(); }
                                    tr.Commit();
                                }
                            }
                            // Reached only after the commit. Any failure falls through to the
                            // library fallback below.
                            wrote = true;
                        }
                        catch (Exception ex) { Fault.Note("Db — project " + proj + "'s file could not take its own prefixes; they are kept in the library's rows for it instead", ex); }
                    }
                }
                // In the library, each key carries JobFieldPrefix, the job id and a colon, so the
                // values of different jobs stay apart.
                if (!wrote)
                    foreach (var pair in copy)
                        ExecParam(c, "INSERT OR IGNORE INTO settings(key,value) VALUES($k,$v);",
                            "$k", JobFieldPrefix + proj + ":" + pair.Key,
                            "$v", pair.Value ?? "");
            }

            // Note the code each category about to be recoded held, and the
            // paving and cladding codes, before they change.
            foreach (string[] rename in new string[][] {
                new string[] { "Bollards", "BO", "Furniture" },
                new string[] { "Seasonal", "SE", "Softscape" } })
            {
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT id, COALESCE(code,'') FROM categories\r\n" +
                        "                                        WHERE name=$n AND (code IS NULL OR code='' OR UPPER(code)=$was)\r\n" +
                        "                                          AND parent_id IN (SELECT id FROM categories WHERE parent_id IS NULL AND name=$root);";
                    q.Parameters.AddWithValue("$n", rename[0]);
                    q.Parameters.AddWithValue("$was", rename[1]);
                    q.Parameters.AddWithValue("$root", rename[2]);
                    var hit = new List<KeyValuePair<string, string>>();
                    using (var r = q.ExecuteReader())
                        while (r.Read()) hit.Add(new KeyValuePair<string, string>(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
                    foreach (var c0 in hit)
                        ExecParam(c, "INSERT OR IGNORE INTO settings(key,value) VALUES($k,$v);", "$k", "codeprefix_was_" + c0.Key, "$v", c0.Value);
                }
            }
            // Noted as codeprefix_was_app_paving or codeprefix_was_app_cladding.
            foreach (var pair in appCache)
                ExecParam(c, "INSERT OR IGNORE INTO settings(key,value) VALUES($k,$v);",
                    "$k", "codeprefix_was_app_" + pair.Key.Substring("hs_appcode_".Length), "$v", pair.Value);

            // Uses the same match as the note above: a Bollards code of bo, BO or empty becomes
            // BD.
            ExecParam(c, "UPDATE categories SET code=$to\r\n" +
                         "                           WHERE name=$n AND (code IS NULL OR code='' OR UPPER(code)=$was)\r\n" +
                         "                             AND parent_id IN (SELECT id FROM categories WHERE parent_id IS NULL AND name=$root);",
                "$to", "BD", "$n", "Bollards", "$was", "BO", "$root", "Furniture");
            ExecParam(c, "UPDATE categories SET code=$to\r\n" +
                         "                           WHERE name=$n AND (code IS NULL OR code='' OR UPPER(code)=$was)\r\n" +
                         "                             AND parent_id IN (SELECT id FROM categories WHERE parent_id IS NULL AND name=$root);",
                "$to", "SN", "$n", "Seasonal", "$was", "SE", "$root", "Softscape");
            // Only the default values change. A custom paving or cladding code other than PA or CL
            // is kept.
            ExecParam(c, "UPDATE settings SET value='PV' WHERE key='hs_appcode_paving' AND UPPER(TRIM(value))='PA';");
            ExecParam(c, "UPDATE settings SET value='CD' WHERE key='hs_appcode_cladding' AND UPPER(TRIM(value))='CL';");

            ExecParam(c, "INSERT INTO settings(key,value) VALUES('codeprefix_done','1')\r\n                           ON CONFLICT(key) DO UPDATE SET value='1';");
            // Runs after every settings write above.
            InvalidateSettings();
            DropProjSet();
        }

        /// <summary>For tests: runs CodePrefixesOnce again on the library.</summary>
        internal static void CodePrefixesOnceForTest()
        {
            EnsureCreated();
            // The library is opened with the same connection string used for job files.
            using (SqliteConnection c = new SqliteConnection("Data Source=" + DbPath + ";Default Timeout=3;Pooling=False"))
            {
                c.Open();
                // Clearing the marker forces a full rerun. Notes and job copies written by OR
                // IGNORE keep their first values.
                Exec(c, "DELETE FROM settings WHERE key='codeprefix_done';");
                CodePrefixesOnce(c);
            }
        }
        #endregion

        #region Furniture shelves — Fence / Rope / Site Furniture

        /// <summary>Add the standard Furniture shelves — Fence, Rope and Site
        /// Furniture — to a library made before them. Once only: the marker is
        /// set as soon as they have been added.</summary>
        public static void EnsureFurnitureShelves()
        {
            EnsureCreated();
            // The marker is set only when AddFurnitureShelves reports true, so a call that adds
            // nothing will try again next time.
            if (GetSetting(FurnShelvesMarker) == "1") return;
            bool added;
            // The connection is closed before the marker is written.
            using (SqliteConnection c = Open()) added = AddFurnitureShelves(c);
            if (added) SetSetting(FurnShelvesMarker, "1");
        }


        public static void SetCategoryCode(string categoryId, string code)
        {
            EnsureCreated();
            // The code is stored as given, with no check against other categories.
            using (SqliteConnection c = Open())
                ExecParam(c, "UPDATE categories SET code=$v WHERE id=$k;", "$k", categoryId, "$v", code);
            // Called after the connection has closed.
            LibraryChanged();
        }

        /// <summary>
        /// Rename a category. Blocks reference categories by id, so every block
        /// of it rides along.
        /// </summary>
        public static void RenameCategory(string categoryId, string newName)
        {
            EnsureCreated();
            // Only the name changes; the id stays the same.
            using (SqliteConnection c = Open())
                ExecParam(c, "UPDATE categories SET name=$v WHERE id=$k;", "$k", categoryId, "$v", newName);
        }

        #endregion

        #region Drawings

        /// <summary>Add the drawing_id column to a file made before it, and give
        /// every row without one its id. Idempotent, and silent once it is there.</summary>
        internal static void EnsureDrawingIdColumn(SqliteConnection f)
        {
            // This fails when the column already exists or the table is missing, and either case
            // is ignored.
            try
            {
                using (SqliteCommand c = f.CreateCommand())
                { c.CommandText = "ALTER TABLE project_drawings ADD COLUMN drawing_id TEXT DEFAULT '';"; c.ExecuteNonQuery(); }
            }
            catch { /* already there */ }
            // And every row without one.
            try
            {
                // Pairs are read first so the reader is closed before the updates. Rows that share
                // a project and path with no id all receive the one id BackfillIdOf gives for that
                // pair.
                var stale = new List<KeyValuePair<string, string>>();
                using (SqliteCommand c = f.CreateCommand())
                {
                    c.CommandText = "SELECT project_id, path FROM project_drawings WHERE COALESCE(drawing_id,'')='';";
                    using (SqliteDataReader r = c.ExecuteReader())
                        while (r.Read())
                            stale.Add(new KeyValuePair<string, string>(
                                r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
                }
                foreach (KeyValuePair<string, string> row in stale)
                    using (SqliteCommand c = f.CreateCommand())
                    {
                        // The empty-id condition keeps an id that is already set from being
                        // overwritten.
                        c.CommandText = "UPDATE project_drawings SET drawing_id=$i WHERE project_id=$p AND path=$f AND COALESCE(drawing_id,'')='';";
                        c.Parameters.AddWithValue("$i", BackfillIdOf(row.Key, row.Value));
                        c.Parameters.AddWithValue("$p", row.Key);
                        c.Parameters.AddWithValue("$f", row.Value);
                        c.ExecuteNonQuery();
                    }
            }
            catch { /* a file without the table is none of this */ }
        }
        #endregion
    }
}
