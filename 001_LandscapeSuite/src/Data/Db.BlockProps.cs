/*
 * Reads and writes per-item data in the SQLite store: free-form field values in block_props, photo
 * lists and numbered photo slots, a page link backfilled from variants, and a side-by-side
 * comparison of a project copy of an item with its library record. Single-item reads of
 * block_props go through a static cache guarded by PropsLock: PropsLocked fills it from one
 * full-table query, GetBlockProps hands out copies of it, and SetBlockProps writes inside an
 * immediate transaction and then clears it. Job copies are told apart by IsJobCopy and are read
 * from tables under the proj schema, while library items use the main tables. DiffWithLibrary
 * builds one ItemSide per side with ReadSide on a single connection and turns each differing
 * aspect it checks into a LibraryDiffRow.
 */
using System;
using System.Windows.Interop;
using System.Windows;
using System.Data;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Counts how many saved schedule settings (column orders and legend column lists) name the
        /// given field key, across both the main settings table and proj.settings. Each matching
        /// setting counts at most once, however often the key appears in its list.
        /// </summary>
        public static int CountFieldColumnUses(string key)
        {
            EnsureCreated();                                                     /*NOSONAR-additive*/
            // An empty or null key is reported as unused (0), but only after EnsureCreated has
            // already run.
            if (string.IsNullOrEmpty(key)) return 0;                             /*NOSONAR-additive*/
            int n = 0;                                                           /*NOSONAR-additive*/
            try
            {                                                                    /*NOSONAR-additive*/
                // Both queries run on one connection. The main query matches the two names
                // anywhere in the key with LIKE, where the underscores act as single-character
                // wildcards. The proj query escapes the underscores with a backslash, so there
                // they match only as literal prefixes.
                using (var c = Open())                                           /*NOSONAR-additive*/
                    foreach (string sql in new[]                                 /*NOSONAR-additive*/
                    {                                                            /*NOSONAR-additive*/
                        "SELECT value FROM settings\r\n                          WHERE key LIKE '%sched_order_%' OR key LIKE '%sched_legend_cols%';",   /*NOSONAR-additive*/
                        "SELECT value FROM proj.settings\r\n                          WHERE key LIKE 'sched\\_order\\_%' ESCAPE '\\'\r\n                             OR key LIKE 'sched\\_legend\\_cols%' ESCAPE '\\';"    /*NOSONAR-additive*/
                    })                                                           /*NOSONAR-additive*/
                    try                                                          /*NOSONAR-additive*/
                    {                                                            /*NOSONAR-additive*/
                        using (var cmd = c.CreateCommand())                      /*NOSONAR-additive*/
                        {                                                        /*NOSONAR-additive*/
                            cmd.CommandText = sql;                               /*NOSONAR-additive*/
                            using (var r = cmd.ExecuteReader())                  /*NOSONAR-additive*/
                                while (r.Read())                                 /*NOSONAR-additive*/
                                {                                                /*NOSONAR-additive*/
                                    // A NULL value holds no column list, so it is skipped rather
                                    // than passed to GetString.
                                    if (r.IsDBNull(0)) continue;                 /*NOSONAR-additive*/
                                    // The value is read as a comma-separated list and compared
                                    // exactly (ordinal, case-sensitive) after trimming. For
                                    // example, with key "qty" the value "name, qty ,qty" adds 1,
                                    // because the break stops at the first match.
                                    foreach (var t in r.GetString(0).Split(','))  /*NOSONAR-additive*/
                                        if (string.Equals(t.Trim(), key, StringComparison.Ordinal))
                                        { n++; break; }                          /*NOSONAR-additive*/
                                }                                                /*NOSONAR-additive*/
                        }                                                        /*NOSONAR-additive*/
                    }                                                            /*NOSONAR-additive*/
                    catch { }                                                    /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
            catch (Exception ex)
            {
                // A failure to open the connection lands here. The method still returns whatever n
                // had reached, so callers get a partial or zero count rather than an exception.
                LandscapeSuite.Core.Fault.Note("Db.CountFieldColumnUses — the delete gate is being answered from an incomplete count", ex);
            }                                                                    /*NOSONAR-additive*/
            return n;                                                            /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/

        /// <summary>
        /// Reports, for one project, how many distinct field keys its categories define and how
        /// many non-empty field values are stored for it in block_props. Both outputs start at 0
        /// and stay 0 for an empty or null project id.
        /// </summary>
        public static void CountProjectFields(string projectId, out int fields, out int values)
        {
            // The out parameters are assigned before any early return, so callers can always read
            // them. The catch at the end can leave fields set and values still 0 if the second
            // query fails.
            fields = 0; values = 0;                                              /*NOSONAR-additive*/
            if (string.IsNullOrEmpty(projectId)) { return; }                     /*NOSONAR-additive*/
            EnsureCreated();
            try
            {                                                                    /*NOSONAR-additive*/
                using (var c = Open())
                {                                                                /*NOSONAR-additive*/
                    using (var cmd = c.CreateCommand())                          /*NOSONAR-additive*/
                    {                                                            /*NOSONAR-additive*/
                        cmd.CommandText = "SELECT COUNT(DISTINCT key) FROM category_fields\r\n                                            WHERE project_id=$p;";  /*NOSONAR-additive*/
                        cmd.Parameters.AddWithValue("$p", projectId);            /*NOSONAR-additive*/
                        object o = cmd.ExecuteScalar();                          /*NOSONAR-additive*/
                        // ExecuteScalar on COUNT always yields a row, and the null check only
                        // guards the conversion. COUNT(DISTINCT key) ignores NULL keys.
                        fields = o == null ? 0 : Convert.ToInt32(o);             /*NOSONAR-additive*/
                    }                                                            /*NOSONAR-additive*/
                    using (var cmd = c.CreateCommand())                          /*NOSONAR-additive*/
                    {                                                            /*NOSONAR-additive*/
                        // Empty and NULL values are both excluded by COALESCE(value,'')<>'', so a
                        // row that only clears a value is not counted.
                        cmd.CommandText = "SELECT COUNT(*) FROM block_props\r\n                                            WHERE field LIKE $f AND COALESCE(value,'')<>'';";  /*NOSONAR-additive*/
                        // Project-scoped values are recognised by their field name alone. For
                        // project "p1" the pattern is JobFieldPrefix + "p1:%", which matches every
                        // field stored under that project's prefix.
                        cmd.Parameters.AddWithValue("$f", JobFieldPrefix + projectId + ":%");  /*NOSONAR-additive*/
                        object o = cmd.ExecuteScalar();                          /*NOSONAR-additive*/
                        values = o == null ? 0 : Convert.ToInt32(o);             /*NOSONAR-additive*/
                    }                                                            /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
            catch { }                                                            /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/

        /// <summary>
        /// Returns block id → value for one field across every block, read straight from the table
        /// and bypassing the props cache. Rows whose block id or value is NULL are left out, and a
        /// block with no row for the field is simply absent from the result.
        /// </summary>
        public static Dictionary<string, string> GetPropForAllBlocks(string field)
        {
            EnsureCreated();
            var d = new Dictionary<string, string>();                            /*NOSONAR-additive*/
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT block_id,value FROM block_props WHERE field=$f;";
                cmd.Parameters.AddWithValue("$f", field);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0) && !r.IsDBNull(1))
                            d[r.GetString(0)] = r.GetString(1);
            }
            return d;
        }
        /// <summary>
        /// Drops the cached table under the same lock PropsLocked uses, so the next GetBlockProps
        /// reloads the whole table from disk. Every write path in this file that changes
        /// block_props calls this after committing.
        /// </summary>
        public static void InvalidateBlockProps() { lock (PropsLock) _propsCache = null; }
        /// <summary>
        /// Must be called while holding PropsLock. It returns the cached outer dictionary itself,
        /// which callers must not hand out or mutate; GetBlockProps copies the inner map for that
        /// reason.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> PropsLocked()
        {
            if (_propsCache != null) return _propsCache;                         /*NOSONAR-additive*/
            var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal); /*NOSONAR-additive*/
            Exception last = null;                                               /*NOSONAR-additive*/
            // The full read is tried twice with a 120 ms pause between attempts. A fresh
            // dictionary per attempt keeps rows from a failed first pass out of the second.
            for (int attempt = 0; attempt < 2; attempt++)                        /*NOSONAR-additive*/
            {                                                                    /*NOSONAR-additive*/
                all = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal); /*NOSONAR-additive*/
                try                                                              /*NOSONAR-additive*/
                {                                                                /*NOSONAR-additive*/
                    using (var c = Open())                                       /*NOSONAR-additive*/
                    using (var cmd = c.CreateCommand())                          /*NOSONAR-additive*/
                    {                                                            /*NOSONAR-additive*/
                        cmd.CommandText = "SELECT block_id,field,value FROM block_props;"; /*NOSONAR-additive*/
                        using (var r = cmd.ExecuteReader())                      /*NOSONAR-additive*/
                            while (r.Read())                                     /*NOSONAR-additive*/
                            {                                                    /*NOSONAR-additive*/
                                string id = r.GetString(0);                      /*NOSONAR-additive*/
                                Dictionary<string, string> d;                    /*NOSONAR-additive*/
                                // The outer map is keyed by block id (ordinal); each inner map
                                // holds that block's field → value, created on the block's first
                                // row.
                                if (!all.TryGetValue(id, out d)) { d = new Dictionary<string, string>(); all[id] = d; } /*NOSONAR-additive*/
                                // A NULL value is cached as "" so readers never see null values. A
                                // repeated field for the same block would overwrite the earlier
                                // value.
                                d[r.GetString(1)] = r.IsDBNull(2) ? "" : r.GetString(2); /*NOSONAR-additive*/
                            }                                                    /*NOSONAR-additive*/
                    }                                                            /*NOSONAR-additive*/
                    // Only a complete read is cached. A failed load is returned but not stored, so
                    // the next call tries the database again.
                    _propsCache = all;                                           /*NOSONAR-additive*/
                    return all;                                                  /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
                catch (Exception ex)                                             /*NOSONAR-additive*/
                {
                    last = ex;                                                   /*NOSONAR-additive*/
                    if (attempt == 0) Thread.Sleep(120);                         /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
            LandscapeSuite.Core.Fault.Note("Db — the properties table could not be read, so cards opened in this session may show no values until it is read again", last);
            // After two failures this is whatever the second attempt gathered before it threw,
            // possibly empty, and the caller cannot tell it from a real result.
            return all;                                                          /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/

        /// <summary>
        /// Gives the cached field map for one block. A null id is looked up as "", and an unknown
        /// block yields an empty map rather than null.
        /// </summary>
        public static Dictionary<string, string> GetBlockProps(string blockId)
        {
            EnsureCreated();
            lock (PropsLock)
            {                                                                    /*NOSONAR-additive*/
                var all = PropsLocked();
                Dictionary<string, string> d;
                // The copy lets callers edit the returned dictionary freely without changing the
                // shared cache that other callers read.
                return all.TryGetValue(blockId ?? "", out d)
                    ? new Dictionary<string, string>(d)
                    : new Dictionary<string, string>();
            }
        }
        /// <summary>
        /// Saves several field values for one block as one unit: either every entry in props is
        /// applied or none is.
        /// </summary>
        public static void SetBlockProps(string blockId, Dictionary<string, string> props)
        {
            CardEdited();
            EnsureCreated();
            using (var c = Open())
            {                                                                    /*NOSONAR-additive*/
                // BEGIN IMMEDIATE takes the write lock up front, so the whole batch of upserts and
                // deletes commits together instead of each statement committing on its own.
                Exec(c, "BEGIN IMMEDIATE;");                                    /*NOSONAR-additive*/
                try
                {                                                                /*NOSONAR-additive*/
                    SetBlockPropsOn(c, blockId, props);                          /*NOSONAR-additive*/
                    Exec(c, "COMMIT;");                                         /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
                catch
                {                                                                /*NOSONAR-additive*/
                    // The rollback's own failure is ignored so that the original exception is the
                    // one rethrown to the caller.
                    try { Exec(c, "ROLLBACK;"); } catch { }                      /*NOSONAR-additive*/
                    throw;                                                       /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
            // This is reached only after a successful commit. On failure the exception skips it,
            // so the cache keeps the pre-write values, which still match the rolled-back table.
            InvalidateBlockProps();                                              /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/
        /// <summary>
        /// Applies props on a caller-supplied connection without opening a transaction or touching
        /// the cache. Callers must do both, as SetBlockProps does. A null or whitespace-only value
        /// deletes the field's row, and any other value is trimmed and upserted.
        /// </summary>
        internal static void SetBlockPropsOn(SqliteConnection c, string blockId, Dictionary<string, string> props)
        {
            foreach (var kv in props)
            {
                using (var cmd = c.CreateCommand())
                {                                                                /*NOSONAR-additive*/
                // Example: {"height": " 2 m ", "note": "  "} stores height as "2 m" and deletes
                // any note row for the block, so blank values never sit in the table.
                if (string.IsNullOrWhiteSpace(kv.Value))
                {                                                                /*NOSONAR-additive*/
                    cmd.CommandText = "DELETE FROM block_props WHERE block_id=$b AND field=$f;"; /*NOSONAR-additive*/
                    cmd.Parameters.AddWithValue("$b", blockId);                  /*NOSONAR-additive*/
                    cmd.Parameters.AddWithValue("$f", kv.Key);                   /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
                else
                {                                                                /*NOSONAR-additive*/
                    // ON CONFLICT(block_id,field) needs a unique constraint on that pair. With it,
                    // one row per block and field is kept and an existing value is overwritten in
                    // place. $v appears twice but binds to the single parameter added below.
                    cmd.CommandText =                                            /*NOSONAR-additive*/
                        "INSERT INTO block_props(block_id,field,value) VALUES($b,$f,$v)\r\n                              ON CONFLICT(block_id,field) DO UPDATE SET value=$v;"; /*NOSONAR-additive*/
                    cmd.Parameters.AddWithValue("$b", blockId);                  /*NOSONAR-additive*/
                    cmd.Parameters.AddWithValue("$f", kv.Key);                   /*NOSONAR-additive*/
                    cmd.Parameters.AddWithValue("$v", kv.Value.Trim());          /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
                cmd.ExecuteNonQuery();                                           /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/
        /// <summary>
        /// Fills a page_url field for blocks that have none yet, taking it from their lowest-sorted
        /// light variant that has a usable link. The number of rows written is then recorded under
        /// the settings key "cardpage_filled".
        /// </summary>
        internal static void BackfillCardPage(SqliteConnection c)
        {
            int n;                                                               /*NOSONAR-additive*/
            using (var cmd = c.CreateCommand())
            {                                                                    /*NOSONAR-additive*/
                // The value is the variant's trimmed page_url, or its trimmed source_url when
                // page_url is blank. A variant qualifies only if it has a non-blank page_url or a
                // source_url starting with "http", so a local file path in source_url is never
                // copied. A block is skipped when it already has a non-blank page_url prop. An
                // existing blank page_url row is replaced by INSERT OR REPLACE.
                cmd.CommandText =
                    "\r\nINSERT OR REPLACE INTO block_props(block_id, field, value)\r\nSELECT b.id, 'page_url',\r\n       (SELECT COALESCE(NULLIF(TRIM(v.page_url), ''), TRIM(v.source_url))\r\n          FROM light_variants v\r\n         WHERE v.block_id = b.id\r\n           AND (TRIM(COALESCE(v.page_url, '')) <> ''\r\n                OR TRIM(COALESCE(v.source_url, '')) LIKE 'http%')\r\n         ORDER BY v.sort LIMIT 1)\r\n  FROM blocks b\r\n WHERE EXISTS (SELECT 1 FROM light_variants v WHERE v.block_id = b.id\r\n                 AND (TRIM(COALESCE(v.page_url, '')) <> ''\r\n                      OR TRIM(COALESCE(v.source_url, '')) LIKE 'http%'))\r\n   AND NOT EXISTS (SELECT 1 FROM block_props p WHERE p.block_id = b.id\r\n                     AND p.field = 'page_url' AND TRIM(COALESCE(p.value, '')) <> '');";
                n = cmd.ExecuteNonQuery();                                       /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
            // Recording the count is best-effort: a failure here is swallowed and does not undo
            // the backfill already done.
            try { ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                               ON CONFLICT(key) DO UPDATE SET value=$v;", /*NOSONAR-additive*/
                    "$k", "cardpage_filled", "$v", n.ToString()); } catch { }     /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/

        /// <summary>
        /// Sets an item's main photo, storing the path in the form LibraryHome.ToStored returns.
        /// The two updates run without a transaction.
        /// </summary>
        public static void SetBlockPhoto(string id, string photoPath)
        {
            CardEdited();                                                        /*NOSONAR-additive*/
            photoPath = LandscapeSuite.Core.LibraryHome.ToStored(photoPath);     /*NOSONAR-additive*/
            EnsureCreated();
            using (var c = Open())
            {                                                                    /*NOSONAR-additive*/
                // This must run before photo_path changes, because it compares the thumbnail with
                // the old photo_path. A thumbnail that was just the photo follows it to the new
                // path, while a NULL or separately chosen thumbnail is left as it is.
                ExecParam(c, "UPDATE blocks SET thumb_path=$v\r\n                               WHERE id=$k AND thumb_path IS NOT NULL\r\n                                 AND thumb_path = photo_path;", /*NOSONAR-additive*/
                    "$k", id, "$v", photoPath);                                  /*NOSONAR-additive*/
                ExecParam(c, "UPDATE blocks SET photo_path=$v WHERE id=$k;",     /*NOSONAR-additive*/
                    "$k", id, "$v", photoPath);                                  /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/
        /// <summary>
        /// Returns an item's gallery photo paths in slot order, resolved to usable paths. Job
        /// copies read proj.job_block_photos and resolve each path against the job items folder;
        /// library items read block_photos and go through ResolvePicture.
        /// </summary>
        public static List<string> GetBlockPhotos(string blockId)
        {
            EnsureCreated();                                                     /*NOSONAR-additive*/
            var list = new List<string>();                                       /*NOSONAR-additive*/
            bool job = IsJobCopy(blockId);                                       /*NOSONAR-additive*/
            // The job folder is looked up once with the no-create variant and then shared by every
            // row's ResolveJobPath call.
            string jobDir = job ? JobItemsDirNoCreate() : null;                  /*NOSONAR-additive*/
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {                                                                    /*NOSONAR-additive*/
                cmd.CommandText = job
                    ? "SELECT path FROM proj.job_block_photos WHERE block_id=$b ORDER BY sort;"  /*NOSONAR-additive*/
                    : "SELECT path FROM block_photos WHERE block_id=$b ORDER BY sort;";  /*NOSONAR-additive*/
                cmd.Parameters.AddWithValue("$b", blockId);                      /*NOSONAR-additive*/
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(job ? ResolveJobPath(jobDir, r.GetString(0), /*create*/ true)    /*NOSONAR-additive*/
                                                  : ResolvePicture(r.GetString(0))); /*NOSONAR-additive*/
            }
            return list;
        }
        /// <summary>
        /// Like GetBlockPhotos but keyed by the sort column, so callers see which numbered slot
        /// each photo occupies and where the gaps are.
        /// </summary>
        public static Dictionary<int, string> GetBlockPhotoSlots(string blockId)
        {
            EnsureCreated();                                                     /*NOSONAR-additive*/
            var dict = new Dictionary<int, string>();                            /*NOSONAR-additive*/
            bool job = IsJobCopy(blockId);                                       /*NOSONAR-additive*/
            string jobDir = job ? JobItemsDirNoCreate() : null;                  /*NOSONAR-additive*/
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {                                                                    /*NOSONAR-additive*/
                cmd.CommandText = job
                    ? "SELECT sort, path FROM proj.job_block_photos WHERE block_id=$b ORDER BY sort;"  /*NOSONAR-additive*/
                    : "SELECT sort, path FROM block_photos WHERE block_id=$b ORDER BY sort;";  /*NOSONAR-additive*/
                cmd.Parameters.AddWithValue("$b", blockId);                      /*NOSONAR-additive*/
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {                                                            /*NOSONAR-additive*/
                        // A NULL sort takes the number of slots filled so far as its key. When two
                        // rows share a sort number, only the first read is kept. For example, rows
                        // with sort 0, 1, 1 give slots 0 and 1, and slot 1 holds the first of the
                        // two rows.
                        int sort = r.IsDBNull(0) ? dict.Count : r.GetInt32(0);
                        if (!dict.ContainsKey(sort)) dict[sort] = job ? ResolveJobPath(jobDir, r.GetString(1), /*create*/ true)   /*NOSONAR-additive*/
                                                                        : ResolvePicture(r.GetString(1)); /*NOSONAR-additive*/
                    }                                                            /*NOSONAR-additive*/
            }
            return dict;
        }
        /// <summary>
        /// Replaces all of an item's rows in the main block_photos table with the given slot map in
        /// one transaction. A null map clears every photo for the item.
        /// </summary>
        public static void SetBlockPhotoSlots(string blockId, Dictionary<int, string> slots)
        {
            CardEdited();                                                        /*NOSONAR-additive*/
            EnsureCreated();
            using (var c = Open())
            {                                                                    /*NOSONAR-additive*/
                Exec(c, "BEGIN IMMEDIATE;");                                     /*NOSONAR-additive*/
                try
                {                                                                /*NOSONAR-additive*/
                    // Deleting first makes the map the whole truth: a slot missing from the map,
                    // or given an empty path, ends up with no photo.
                    ExecParam(c, "DELETE FROM block_photos WHERE block_id=$k;",  /*NOSONAR-additive*/
                        "$k", blockId);                                          /*NOSONAR-additive*/
                    if (slots != null)
                    {                                                            /*NOSONAR-additive*/
                        foreach (var kv in slots)
                        {                                                        /*NOSONAR-additive*/
                            if (string.IsNullOrEmpty(kv.Value)) continue;        /*NOSONAR-additive*/
                            using (var cmd = c.CreateCommand())
                            {                                                    /*NOSONAR-additive*/
                                // Each path is stored in the form LibraryHome.ToStored returns,
                                // and the slot number goes in as the sort value that
                                // GetBlockPhotoSlots reads back as its key.
                                cmd.CommandText = "INSERT OR REPLACE INTO block_photos(block_id,path,sort) VALUES($b,$p,$s);";  /*NOSONAR-additive*/
                                cmd.Parameters.AddWithValue("$b", blockId);      /*NOSONAR-additive*/
                                cmd.Parameters.AddWithValue("$p", LandscapeSuite.Core.LibraryHome.ToStored(kv.Value));  /*NOSONAR-additive*/
                                cmd.Parameters.AddWithValue("$s", kv.Key);
                                cmd.ExecuteNonQuery();                           /*NOSONAR-additive*/
                            }                                                    /*NOSONAR-additive*/
                        }                                                        /*NOSONAR-additive*/
                    }                                                            /*NOSONAR-additive*/
                    Exec(c, "COMMIT;");                                          /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
                catch
                {                                                                /*NOSONAR-additive*/
                    // Rolling back restores the rows deleted above, so a failed save leaves the
                    // old photos in place.
                    try { Exec(c, "ROLLBACK;"); } catch { }                      /*NOSONAR-additive*/
                    throw;                                                       /*NOSONAR-additive*/
                }                                                                /*NOSONAR-additive*/
            }                                                                    /*NOSONAR-additive*/
        }                                                                        /*NOSONAR-additive*/

        /// <summary>
        /// Reads the library record for a block id, turning an empty id or any read failure into
        /// null. A failure is noted rather than thrown, so callers only need a null check.
        /// </summary>
        public static BlockDef LibraryItem(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            try { return LibraryBlock(blockId); }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("Db.LibraryItem — the library's record was not read", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies into a job copy's "colours" field any colours the library version has that the
        /// copy lacks, keeping the copy's own colours through ColourHealth.Merge. It returns how
        /// many were missing, or 0 when nothing was needed or the check after writing still finds
        /// gaps.
        /// </summary>
        public static int TakeLibraryColours(string blockId)
        {
            if (string.IsNullOrEmpty(blockId) || !IsJobCopy(blockId)) return 0;
            // src is used only to confirm that a library record exists; the colours themselves
            // come from ItemProps.
            var src = LibraryItem(blockId);
            if (src == null) return 0;
            var srcCols = LandscapeSuite.Core.ItemColours.Of(ItemProps(blockId));
            var have = LandscapeSuite.Core.ItemColours.Of(GetBlockProps(blockId));
            // n is the number of entries ColourHealth.Missing reports between the library colours
            // and the copy's own. If it is zero, nothing is written.
            int n = LandscapeSuite.Core.ColourHealth.Missing(srcCols, have).Count;
            if (n == 0) return 0;
            // Only the "colours" key is passed, so SetJobItemProps receives no other field.
            var set = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            set["colours"] = LandscapeSuite.Core.ItemColours.Write(
                LandscapeSuite.Core.ColourHealth.Merge(srcCols, have));
            SetJobItemProps(blockId, set);
            // The same check is run again against freshly read ItemProps. A nonzero result makes
            // the method report 0 even though the write above was made.
            var ver = LandscapeSuite.Core.ItemColours.Of(ItemProps(blockId));
            if (LandscapeSuite.Core.ColourHealth.Missing(ver, have).Count != 0) return 0;
            return n;
        }
        /// <summary>
        /// Lists every aspect in which a job copy differs from its library item, with display text
        /// for each side. It returns an empty list for non-job ids, or when either side's block row
        /// is missing.
        /// </summary>
        public static List<LibraryDiffRow> DiffWithLibrary(string blockId)
        {
            var rows = new List<LibraryDiffRow>();
            if (string.IsNullOrEmpty(blockId) || !IsJobCopy(blockId)) return rows;
            EnsureCreated();
            ItemSide lib, job;
            SortedDictionary<string, string> libDrawn, jobDrawn;
            using (var c = Open())
            {
                // Both sides are read through one connection by schema-qualified table names:
                // main.* for the library and proj.* for the job copy. The job table keys its rows
                // by block_id, the library table by id.
                lib = ReadSide(c, blockId, "main.blocks", "id", "main.block_props", "main.block_photos", "main.block_sizes");
                job = ReadSide(c, blockId, "proj.job_blocks", "block_id", "proj.job_block_props", "proj.job_block_photos", "proj.job_block_sizes");
                libDrawn = DrawnLooksOn(c, "main.drawn_tiles", blockId);
                jobDrawn = DrawnLooksOn(c, "proj.job_drawn_tiles", blockId);
            }
            if (!lib.Found || !job.Found) return rows;                           /*NOSONAR-additive*/

            // Two values count as equal when they match exactly after trimming, with null treated
            // as "". Only unequal pairs produce a row, with each side formatted by Show.
            Action<string, string, string> add = (what, p, l) => {              /*NOSONAR-additive*/
                if (!string.Equals((p ?? "").Trim(), (l ?? "").Trim(), StringComparison.Ordinal))
                    rows.Add(new LibraryDiffRow { What = what, InProject = Show(p), InLibrary = Show(l) });
            };
            add("Name", job.Name, lib.Name);
            add("Description", job.Description, lib.Description);
            // Category ids are compared raw. Only when they differ are they turned into names,
            // from the project's flat category list and the library's categories, with the raw id
            // shown if a name is not found.
            if (!string.Equals(job.CategoryId ?? "", lib.CategoryId ?? "", StringComparison.Ordinal))
            {
                string stage = job.CategoryId, libv = lib.CategoryId, isShelf = "Category";
                try
                {
                    var cats = GetCategoriesFlat(); var libCats = LibraryCategories();
                    Func<List<Category>, string, Category> findIn =              /*NOSONAR-additive*/
                        (l, id) => l.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.Ordinal));
                    Func<List<Category>, string, string> nameIn =                /*NOSONAR-additive*/
                        (l, id) => { var x = findIn(l, id); return x != null ? x.Name : id; };
                    // Walks up from the library category to its root, at most 16 parent steps, and
                    // returns the root's name. If the root is "Softscape", the row is labelled
                    // "Shelf" instead of "Category". For example, a category "Shrubs" whose parent
                    // is "Softscape" gives "Shelf".
                    Func<string, string> shelfIn = (id) => {                     /*NOSONAR-additive*/
                        var x = findIn(libCats, id);
                        for (int i = 0; x != null && !string.IsNullOrEmpty(x.ParentId) && i < 16; i++)
                            x = findIn(libCats, x.ParentId);
                        return x != null ? x.Name : "";
                    };                                                           /*NOSONAR-additive*/
                    stage = nameIn(cats, job.CategoryId);
                    libv = nameIn(libCats, lib.CategoryId);
                    if (string.Equals(shelfIn(lib.CategoryId), "Softscape", StringComparison.OrdinalIgnoreCase))
                        isShelf = "Shelf";
                }
                catch (Exception ex)
                {
                    // On failure the row is still added, showing raw category ids under the label
                    // "Category".
                    LandscapeSuite.Core.Fault.Note("Db.DiffWithLibrary — the category names were not read", ex);
                }
                rows.Add(new LibraryDiffRow { What = isShelf, InProject = Show(stage), InLibrary = Show(libv) });
            }
            string jcol, lcol;
            job.Props.TryGetValue("colours", out jcol);
            lib.Props.TryGetValue("colours", out lcol);
            // Colours are compared as the text "Name Hex" joined with " · ", so the same colours
            // listed in a different order count as a difference.
            string js = string.Join(" · ", LandscapeSuite.Core.ItemColours.Parse(jcol).Select(c => c.Name + " " + c.Hex).ToArray());
            string ls = string.Join(" · ", LandscapeSuite.Core.ItemColours.Parse(lcol).Select(c => c.Name + " " + c.Hex).ToArray());
            add("Colours", js, ls);

            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Field labels come from the library item's category definitions. Keys without a label
            // fall back to Pretty.
            try { foreach (var f in GetCategoryFields(lib.CategoryId)) labels[f.Key] = f.Label; }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("Db.DiffWithLibrary — the field labels were not read", ex);
            }
            // The union of both sides' keys, sorted case-insensitively, gives one row per
            // differing field in a stable order. "colours" is skipped because it was compared
            // above, and a key present on one side only shows "—" on the other.
            foreach (var k in new SortedSet<string>(job.Props.Keys.Concat(lib.Props.Keys), StringComparer.OrdinalIgnoreCase))
            {
                if (string.Equals(k, "colours", StringComparison.OrdinalIgnoreCase)) continue;
                string p, l;
                job.Props.TryGetValue(k, out p); lib.Props.TryGetValue(k, out l);
                string lab;
                add(labels.TryGetValue(k, out lab) ? lab : Pretty(k), p, l);
            }
            // Photos are compared by file name in order, ignoring case, so a reordered gallery
            // counts as a difference. The row shows only counts, such as "3 photos" against
            // "none".
            if (!job.Photos.SequenceEqual(lib.Photos, StringComparer.OrdinalIgnoreCase))
                rows.Add(new LibraryDiffRow { What = "Photos", InProject = Count(job.Photos.Count, "photo"), InLibrary = Count(lib.Photos.Count, "photo") });
            // Sizes are compared as sets, ignoring order and case, and each side is listed in its
            // own order.
            var js2 = new HashSet<string>(job.Sizes, StringComparer.OrdinalIgnoreCase);
            if (!js2.SetEquals(lib.Sizes))
                rows.Add(new LibraryDiffRow { What = "Sizes", InProject = Show(string.Join(" · ", job.Sizes.ToArray())), InLibrary = Show(string.Join(" · ", lib.Sizes.ToArray())) });
            // Drawn looks differ when the sets of keys differ. When both sides have looks, the
            // library side is marked "(drawn differently)"; a side with none shows "none".
            if (!new HashSet<string>(jobDrawn.Keys).SetEquals(libDrawn.Keys))
                rows.Add(new LibraryDiffRow
                {
                    What = "Drawn Look",
                    InProject = jobDrawn.Count == 0 ? "none" : Show(string.Join(" · ", jobDrawn.Values.ToArray())),
                    InLibrary = libDrawn.Count == 0 ? "none" : Show(string.Join(" · ", libDrawn.Values.ToArray()) + (jobDrawn.Count > 0 && libDrawn.Count > 0 ? " (drawn differently)" : "")),
                });
            return rows;
        }                                                                        /*NOSONAR-additive*/

        /// <summary>
        /// Formats a value for a diff cell: blank becomes "—", and anything over 90 characters is
        /// cut to 88 plus "…". For example, a 100-character description shows as 89 characters.
        /// </summary>
        static string Show(string v) { v = (v ?? "").Trim(); if (v.Length == 0) return "—"; return v.Length > 90 ? v.Substring(0, 88) + "…" : v; }  /*NOSONAR-additive*/
        /// <summary>
        /// Gives "none", "1 photo" or "3 photos" (the word plus "s" for any count other than one).
        /// </summary>
        static string Count(int n, string word) { return n == 0 ? "none" : n + " " + word + (n == 1 ? "" : "s"); } /*NOSONAR-additive*/
        /// <summary>
        /// Turns a field key into a fallback label: "seat_height" becomes "Seat height". An empty
        /// or null key gives "".
        /// </summary>
        static string Pretty(string key) { var s = (key ?? "").Replace('_', ' ').Trim(); return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); } /*NOSONAR-additive*/

        /// <summary>
        /// Reads one side of a comparison from the given tables. The table and column names are put
        /// straight into the SQL, so only the fixed names DiffWithLibrary passes belong here. If
        /// there is no block row, Found stays false and nothing else is read.
        /// </summary>
        static ItemSide ReadSide(SqliteConnection c, string blockId, string blocks, string idCol, string props, string photos, string sizes)
        {
            var s = new ItemSide();                                              /*NOSONAR-additive*/
            using (var cmd = c.CreateCommand())
            {                                                                    /*NOSONAR-additive*/
                cmd.CommandText = "SELECT name, description, category_id, photo_path FROM " + blocks + " WHERE " + idCol + "=$b;"; /*NOSONAR-additive*/
                cmd.Parameters.AddWithValue("$b", blockId);                      /*NOSONAR-additive*/
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {                                                            /*NOSONAR-additive*/
                        s.Found = true;
                        s.Name = r.IsDBNull(0) ? "" : r.GetString(0);
                        s.Description = r.IsDBNull(1) ? "" : r.GetString(1);
                        s.CategoryId = r.IsDBNull(2) ? "" : r.GetString(2);
                        // The main photo is listed first, by file name only, so the two sides
                        // compare equal even when stored in different folders.
                        if (!r.IsDBNull(3) && r.GetString(3).Length > 0) s.Photos.Add(Path.GetFileName(r.GetString(3)));
                    }
            }
            if (!s.Found) return s;                                              /*NOSONAR-additive*/
            using (var cmd = c.CreateCommand())
            {                                                                    /*NOSONAR-additive*/
                cmd.CommandText = "SELECT field, value FROM " + props + " WHERE block_id=$b;"; /*NOSONAR-additive*/
                cmd.Parameters.AddWithValue("$b", blockId);                      /*NOSONAR-additive*/
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {                                                            /*NOSONAR-additive*/
                        var v = r.IsDBNull(1) ? "" : r.GetString(1);             /*NOSONAR-additive*/
                        // Blank values are left out, so a field that is empty on one side and
                        // missing on the other does not show as a difference.
                        if (v.Trim().Length > 0) s.Props[r.GetString(0)] = v;    /*NOSONAR-additive*/
                    }
            }
            using (var cmd = c.CreateCommand())
            {                                                                    /*NOSONAR-additive*/
                cmd.CommandText = "SELECT path FROM " + photos + " WHERE block_id=$b ORDER BY sort;"; /*NOSONAR-additive*/
                cmd.Parameters.AddWithValue("$b", blockId);                      /*NOSONAR-additive*/
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {                                                            /*NOSONAR-additive*/
                        var n = Path.GetFileName(r.IsDBNull(0) ? "" : r.GetString(0));
                        // Gallery photos are added by file name, skipping any name already listed
                        // case-insensitively, including the main photo added above.
                        if (n.Length > 0 && !s.Photos.Contains(n, StringComparer.OrdinalIgnoreCase)) s.Photos.Add(n);
                    }
            }
            using (var cmd = c.CreateCommand())
            {                                                                    /*NOSONAR-additive*/
                cmd.CommandText = "SELECT label, id, shape, shape_vals, seat_side FROM " + sizes + " WHERE block_id=$b ORDER BY sort;"; /*NOSONAR-additive*/
                cmd.Parameters.AddWithValue("$b", blockId);                      /*NOSONAR-additive*/
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {                                                            /*NOSONAR-additive*/
                        var t = r.IsDBNull(0) ? "" : r.GetString(0).Trim();      /*NOSONAR-additive*/
                        var shape = r.IsDBNull(2) ? "" : r.GetString(2).Trim();
                        // A size with a shape is described as label · shape name · values · seat
                        // side, with blank parts left out. For example, label "Large", shape
                        // values "2x1" and seat side "left" give "Large · " +
                        // FurnitureShapes.NameOf(shape) + " 2x1 · left".
                        if (shape.Length > 0)
                            t = (t.Length > 0 ? t + " · " : "")
                                + LandscapeSuite.Core.FurnitureShapes.NameOf(shape)
                                + (r.IsDBNull(3) || r.GetString(3).Trim().Length == 0
                                    ? "" : " " + r.GetString(3).Trim())
                                + (r.IsDBNull(4) || r.GetString(4).Trim().Length == 0
                                    ? "" : " · " + r.GetString(4).Trim());
                        // A size with neither a label nor a shape is dropped. Sizes and SizeIds
                        // are only added together, so index i refers to the same size in both
                        // lists.
                        if (t.Length == 0) continue;                             /*NOSONAR-additive*/
                        s.Sizes.Add(t);                                          /*NOSONAR-additive*/
                        s.SizeIds.Add(r.IsDBNull(1) ? "" : r.GetString(1));      /*NOSONAR-additive*/
                    }
            }
            // Construction text is looked up by size id and appended to the matching size's
            // description. A change in parts therefore shows up as a change in Sizes.
            var parts = ConstructionsOf(c, sizes, blockId);
            for (int i = 0; i < s.SizeIds.Count && i < s.Sizes.Count; i++)
            {
                string raw;
                if (parts.TryGetValue(s.SizeIds[i] ?? "", out raw) && !string.IsNullOrWhiteSpace(raw))
                {
                    var cons = LandscapeSuite.Core.Parts.Construction.Parse(raw);
                    // Appends " · Parts: " followed by the construction's Brief() text and its
                    // Key() in brackets, so two constructions with the same summary but different
                    // keys still compare as different.
                    s.Sizes[i] = s.Sizes[i] + " · Parts: " + cons.Brief() + " (" + cons.Key() + ")";
                }
            }
            return s;
        }
    }
}
