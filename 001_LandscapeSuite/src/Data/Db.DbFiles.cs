/*
 * Reads, copies, checks and rewrites the studio's SQLite library databases, and reads an item's
 * light variants merged with project-level settings. Moving a library goes in two steps:
 * ReadMoveRefs gathers, without writing, every path-like text value and each item's files, and
 * RewriteDbPaths later writes back whatever a caller-supplied mapping changes, in one transaction.
 * The helpers that open a named file go through OpenFile, with pooling off so each connection
 * releases the file when disposed. The light-variant code instead uses the shared Open()
 * connection. Project additions are stored as a JSON array in a setting keyed by block id, and
 * project edits are looked up per variant id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// The studio library (<c>library.db</c>) and the copy each job keeps of it.
    ///
    /// Light variants belong to a PRODUCT. They are catalogue data, so they live in the
    /// library, one row per configuration in <c>light_variants</c>. A project's own
    /// additions and edits are kept as settings and merged in when variants are read.
    /// </summary>
    public static partial class Db
    {

        // ---------------------------------------------------------------------
        // MOVE-LIBRARY — the references INSIDE the library.
        //
        // Every path-like text value stored in a library database is read, so it can be
        // mapped to its new place, and then rewritten in the database itself.
        // ---------------------------------------------------------------------

        // Opens a database file directly, optionally read-only.
        static SqliteConnection OpenFile(string file, bool readOnly)
        {
            // Without Mode=ReadOnly the default mode creates a missing file, which SnapshotDbFile
            // relies on for its temporary copy. Pooling=False makes disposing the connection close
            // the file, so a later File.Delete or File.Move on it can proceed. Commands wait up to
            // 10 seconds by default.
            var c = new SqliteConnection(
                "Data Source=" + file + (readOnly ? ";Mode=ReadOnly" : "")
                + ";Default Timeout=10;Pooling=False");
            c.Open();
            return c;
        }

        /// <summary>Every file the library references for one item: its source, photo and
        /// thumbnail paths, then the paths in the block_photos table, in their sort order.</summary>
        public static List<string> LibraryFilesOfItem(string blockId) {
            var o = new List<string>();
            // An empty or null id gives an empty list without opening a connection.
            if (string.IsNullOrEmpty(blockId)) return o;
            using (var c = Open())
            {
                using (var cmd = c.CreateCommand())
                {
                    // The main. prefix pins the query to the connection's primary database rather
                    // than any attached schema. Empty or NULL paths are skipped, so an item with
                    // only a source path gives a one-element list.
                    cmd.CommandText = "SELECT source_path, photo_path, thumb_path FROM main.blocks WHERE id=$b;";
                    cmd.Parameters.AddWithValue("$b", blockId);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            for (int i = 0; i < 3; i++)
                                if (!r.IsDBNull(i) && r.GetString(i).Length > 0)
                                    o.Add(r.GetString(i));
                }
                using (var cmd = c.CreateCommand())
                {
                    // Extra photos follow the three block columns in ascending sort order. Note
                    // that ReadMoveRefs orders them differently, placing photo and thumbnail after
                    // these.
                    cmd.CommandText = "SELECT path FROM main.block_photos WHERE block_id=$b ORDER BY sort;";
                    cmd.Parameters.AddWithValue("$b", blockId);
                    using (var r = cmd.ExecuteReader()) while (r.Read())
                        if (!r.IsDBNull(0) && r.GetString(0).Length > 0) o.Add(r.GetString(0));
                }
            }
            return o;
        }

        // A text value that could be a file path: 4 to 400 characters, one line, no URL
        // scheme, no bad path characters, a short extension and at least one separator.
        internal static bool LooksLikePath(string s)
        {
            // The same 4 to 400 bounds are applied in SQL by ReadMoveRefs and RewriteDbPaths, so
            // most non-candidates are dropped before reaching this check.
            if (string.IsNullOrEmpty(s) || s.Length > 400 || s.Length < 4) return false;
            if (s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0
                || s.IndexOf("://", StringComparison.Ordinal) >= 0) return false;
            if (LibraryLayout.HasBadPathChars(s)) return false;
            // The last dot must sit within the final six characters, which allows an extension of
            // up to five letters. Example: "a/b.jpeg" has length 8 and its dot is at 3, and 3 >=
            // 2, so it passes. "notes.txt" fails for want of a separator, and "dir/name" fails for
            // want of a dot.
            int dot = s.LastIndexOf('.');
            return dot > 0 && dot >= s.Length - 6 && (s.IndexOf('\\') >= 0 || s.IndexOf('/') >= 0);
        }

        // Every user table with its text-like columns (declared TEXT, CHAR or untyped).
        private static List<KeyValuePair<string, List<string>>> TextColumns(SqliteConnection c)
        {
            var tables = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                // Views and SQLite's own sqlite_ tables are left out.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) tables.Add(r.GetString(0));
            }
            var o = new List<KeyValuePair<string, List<string>>>();
            foreach (string table in tables)
            {
                var cols = new List<string>();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT name, type FROM pragma_table_info($t);";
                    cmd.Parameters.AddWithValue("$t", table);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // A NULL or empty declared type counts as text-like, and so does any
                            // type containing TEXT or CHAR. Example: "VARCHAR(80)" qualifies and
                            // "INTEGER" does not. Tables without any such column are not returned.
                            string type = r.IsDBNull(1) ? "" : r.GetString(1).ToUpperInvariant();
                            if (type.Length == 0 || type.Contains("TEXT") || type.Contains("CHAR"))
                                cols.Add(r.GetString(0));
                        }
                }
                if (cols.Count > 0) o.Add(new KeyValuePair<string, List<string>>(table, cols));
            }
            return o;
        }

        // A quoted SQL identifier.
        private static string Q(string ident)
        {
            // Doubles embedded quotes, so my"t becomes "my""t". This lets table and column names
            // read from the schema be spliced into SQL text.
            return "\"" + ident.Replace("\"", "\"\"") + "\"";
        }

        private static bool HasTable(SqliteConnection c, string t)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$t;";
                cmd.Parameters.AddWithValue("$t", t);
                // ExecuteScalar returning null is treated as a count of zero.
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0L;
            }
        }

        private static bool HasColumn(SqliteConnection c, string t, string col)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($t) WHERE name=$c;";
                cmd.Parameters.AddWithValue("$t", t);
                cmd.Parameters.AddWithValue("$c", col);
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0L;
            }
        }

        /// <summary>Reads, without writing, what a library database refers to: categories,
        /// items with their files, category symbols and every path-like text value with
        /// how often it occurs.</summary>
        public static MoveRefs ReadMoveRefs(string dbFile)
        {
            // Temporary key suffix that holds an item's photo and thumbnail in ItemFiles until the
            // extra photos have been appended. The leading control character keeps it apart from
            // ordinary ids.
            const string tail = "\u0001tail";
            var refs = new MoveRefs();
            // Every section is guarded by HasTable, so an older or partial library yields empty
            // lists for what it lacks instead of failing.
            using (var c = OpenFile(dbFile, true))
            {
                if (HasTable(c, "categories"))
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id, parent_id, name FROM categories;";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                refs.Categories.Add(new Category {
                                    Id = r.GetString(0),
                                    ParentId = r.IsDBNull(1) || r.GetString(1).Length == 0 ? null : r.GetString(1),
                                    Name = r.IsDBNull(2) ? "" : r.GetString(2)
                                });
                    }
                }
                if (HasTable(c, "blocks"))
                {
                    // When photo_path is absent, NULL is selected in its place so the column
                    // positions 0 to 4 stay the same.
                    bool hasPhoto = HasColumn(c, "blocks", "photo_path");
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id, category_id, source_path, " + (hasPhoto ? "photo_path" : "NULL")
                                          + ", thumb_path FROM blocks ORDER BY rowid;";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                string id = r.GetString(0);
                                refs.Items.Add(new KeyValuePair<string, string>(id, r.IsDBNull(1) ? null : r.GetString(1)));
                                var files = new List<string>();
                                // Only the source path goes in first. Example: source S, photo P,
                                // thumb T and extra photos E1 and E2 end up as [S, E1, E2, P, T]
                                // after the merge below.
                                if (!r.IsDBNull(2) && r.GetString(2).Length > 0) files.Add(r.GetString(2));
                                refs.ItemFiles[id] = files;
                                // photo and thumbnail come after the item's extra photos
                                var after = new List<string>();
                                if (!r.IsDBNull(3) && r.GetString(3).Length > 0) after.Add(r.GetString(3));
                                if (!r.IsDBNull(4) && r.GetString(4).Length > 0) after.Add(r.GetString(4));
                                // Rows with the same id overwrite earlier entries in both keys,
                                // though Items keeps one pair per row.
                                refs.ItemFiles[id + tail] = after;
                            }
                    }
                    if (HasTable(c, "block_photos"))
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            // Photos whose block_id has no blocks row, or whose path is empty, are
                            // skipped by the TryGetValue check below.
                            cmd.CommandText = "SELECT block_id, path FROM block_photos ORDER BY block_id, sort, rowid;";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    List<string> files;
                                    if (!r.IsDBNull(1) && r.GetString(1).Length != 0
                                        && refs.ItemFiles.TryGetValue(r.GetString(0), out files))
                                        files.Add(r.GetString(1));
                                }
                        }
                    }
                    foreach (var item in refs.Items)
                    {
                        string key = item.Key + tail;
                        // Appends the held-back photo and thumbnail after the extra photos, then
                        // drops the temporary key so ItemFiles holds only real ids.
                        refs.ItemFiles[item.Key].AddRange(refs.ItemFiles[key]);
                        refs.ItemFiles.Remove(key);
                    }
                }
                if (HasTable(c, "category_symbols"))
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT category_id, source_path FROM category_symbols WHERE source_path IS NOT NULL AND source_path<>'' ORDER BY rowid;";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                refs.Symbols.Add(new KeyValuePair<string, string>(
                                    r.IsDBNull(0) ? null : r.GetString(0), r.GetString(1)));
                    }
                }
                // Scans every text-like column of every table, not just the known ones.
                // Values[path] counts each occurrence, so a path stored in three rows gives 3.
                foreach (var table in TextColumns(c))
                {
                    foreach (string col in table.Value)
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            // typeof(...)='text' skips numbers and blobs stored in untyped
                            // columns, so GetString below only sees text.
                            cmd.CommandText = "SELECT " + Q(col) + " FROM " + Q(table.Key) + " WHERE typeof(" + Q(col)
                                              + ")='text' AND length(" + Q(col) + ") BETWEEN 4 AND 400;";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    string value = r.GetString(0);
                                    if (!LooksLikePath(value)) continue;
                                    int n;
                                    // TryGetValue leaves n at 0 for a first sighting, so new keys
                                    // start at 1.
                                    refs.Values.TryGetValue(value, out n);
                                    refs.Values[value] = n + 1;
                                }
                        }
                    }
                }
            }
            return refs;
        }

        /// <summary>Copies a database with SQLite's backup API to a temporary file next to
        /// the target, then puts it in place of the target.</summary>
        public static void SnapshotDbFile(string src, string dst)
        {
            // Directory.CreateDirectory is skipped for a bare file name, which has no directory
            // part.
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing to a side file means a failed backup leaves any existing target untouched. A
            // leftover from an earlier run is removed first.
            string temp = dst + ".copying";
            if (File.Exists(temp)) File.Delete(temp);
            // The target connection is opened read-write, so the temporary file is created. Both
            // connections are disposed before the move, which lets the file be renamed.
            using (var source = OpenFile(src, true))
            using (var target = OpenFile(temp, false))
                source.BackupDatabase(target);
            // File.Move does not overwrite, so the old target is deleted first.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(temp, dst);
        }

        /// <summary>Row count of every user table.</summary>
        public static Dictionary<string, long> TableCounts(string dbFile)
        {
            // Every user table gets an entry, including empty ones with a count of 0. Names are
            // compared ordinally.
            var o = new Dictionary<string, long>(StringComparer.Ordinal);
            using (var c = OpenFile(dbFile, true))
            {
                var tables = new List<string>();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) tables.Add(r.GetString(0));
                }
                foreach (string table in tables)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM " + Q(table) + ";";
                        o[table] = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
                    }
                }
            }
            return o;
        }

        /// <summary>The first line of <c>PRAGMA quick_check</c> ("ok" when sound).</summary>
        public static string QuickCheck(string dbFile)
        {
            using (var c = OpenFile(dbFile, true))
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA quick_check;";
                return Convert.ToString(cmd.ExecuteScalar()) ?? "";
            }
        }

        /// <summary>Rewrites every path-like text value for which <paramref name="map"/> gives
        /// a different spelling, in one transaction, and clears the stored library root.</summary>
        public static RewriteCount RewriteDbPaths(string dbFile, Func<string, string> map)
        {
            var count = new RewriteCount();
            using (var c = OpenFile(dbFile, false))
            {
                using (var cmd = c.CreateCommand())
                {
                    // Switching to rollback-journal mode keeps the committed changes in the
                    // database file itself, not in a write-ahead log beside it.
                    cmd.CommandText = "PRAGMA journal_mode=DELETE;";
                    cmd.ExecuteScalar();
                }
                // The column list is read before the transaction starts and is used for every
                // table.
                var columns = TextColumns(c);
                // Disposing the transaction without reaching Commit rolls everything back, so an
                // exception in map or in an update leaves the file unchanged.
                using (var tx = c.BeginTransaction())
                {
                    foreach (var table in columns)
                    {
                        // WITHOUT ROWID tables are updated by value instead
                        bool hasRowid = true;
                        // Selecting rowid fails with a SqliteException on a WITHOUT ROWID table,
                        // and that failure is what selects the by-value update path.
                        try
                        {
                            using (var cmd = c.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = "SELECT rowid FROM " + Q(table.Key) + " LIMIT 1;";
                                cmd.ExecuteScalar();
                            }
                        }
                        catch (SqliteException)
                        {
                            hasRowid = false;
                        }
                        foreach (string col in table.Value)
                        {
                            // Changes are collected first and applied only after the reader is
                            // disposed, so no row is updated while the same table is still being
                            // read.
                            var changes = new List<KeyValuePair<object, string[]>>();
                            using (var cmd = c.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = "SELECT " + (hasRowid ? "rowid" : "NULL") + ", " + Q(col) + " FROM " + Q(table.Key)
                                                  + " WHERE typeof(" + Q(col) + ")='text' AND length(" + Q(col) + ") BETWEEN 4 AND 400;";
                                using (var r = cmd.ExecuteReader())
                                    while (r.Read())
                                    {
                                        string oldValue = r.GetString(1);
                                        if (!LooksLikePath(oldValue)) continue;
                                        string newValue = map(oldValue);
                                        // A null mapping or an unchanged spelling means "leave as
                                        // is". The ordinal compare counts a change in letter case
                                        // alone as a change.
                                        if (newValue != null && !string.Equals(newValue, oldValue, StringComparison.Ordinal))
                                            changes.Add(new KeyValuePair<object, string[]>(
                                                hasRowid ? r.GetValue(0) : null, new[] { oldValue, newValue }));
                                    }
                            }
                            foreach (var change in changes)
                            {
                                using (var cmd = c.CreateCommand())
                                {
                                    cmd.Transaction = tx;
                                    if (hasRowid)
                                    {
                                        cmd.CommandText = "UPDATE " + Q(table.Key) + " SET " + Q(col) + "=$v WHERE rowid=$r;";
                                        cmd.Parameters.AddWithValue("$r", change.Key);
                                    }
                                    else
                                    {
                                        // Without a rowid, every row holding the old value is
                                        // updated at once. Later entries with the same old value
                                        // then match no rows and add 0 to Rows.
                                        cmd.CommandText = "UPDATE " + Q(table.Key) + " SET " + Q(col) + "=$v WHERE " + Q(col) + "=$o;";
                                        cmd.Parameters.AddWithValue("$o", change.Value[0]);
                                    }
                                    cmd.Parameters.AddWithValue("$v", change.Value[1]);
                                    // Rows adds what ExecuteNonQuery reports. WereAbsolute and
                                    // NewValues are counted once per change entry, whatever the
                                    // row count.
                                    count.Rows += cmd.ExecuteNonQuery();
                                    // Path.IsPathRooted is true for values like "C:\x\a.dwg" or
                                    // "/x/a.dwg" and false for "x/a.dwg".
                                    if (Path.IsPathRooted(change.Value[0])) count.WereAbsolute++;
                                    count.NewValues.Add(change.Value[1]);
                                }
                            }
                        }
                    }
                    // Clearing library_root happens inside the same transaction, so it commits or
                    // rolls back together with the path rewrites.
                    if (HasTable(c, "settings"))
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = "UPDATE settings SET value='' WHERE key='library_root';";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
            }
            return count;
        }

        /// <summary>Light variants of one item: schedule, schema and report.</summary>
        public static List<LightVariant> GetLightVariants(string blockId)
        {
            // The catalogue rows (or the job copy's own table), minus the variants the
            // project hides, with the project's edits applied and its additions appended.
            if (ScopeId().Length > 0 && !IsJobCopy(blockId)) return new List<LightVariant>();
            // When ScopeId is non-empty, only job copies reach this point. Those are read from the
            // proj schema's own table; library items are read from light_variants.
            var o = IsJobCopy(blockId)
                ? ReadLightVariants(blockId, "proj.job_light_variants")
                : GetLibraryLightVariants(blockId);
            // Reading the rows above is outside the try, so failures there propagate. Failures in
            // hiding, edits or additions are caught, and whatever steps finished before the
            // failure stay applied.
            try {
                var hidden = HiddenLightCodes(blockId);
                if (hidden.Count > 0) {
                    // Hidden codes are matched against variant ids. Variants without an id are
                    // never removed.
                    o.RemoveAll(v => v != null && !string.IsNullOrEmpty(v.Id) && hidden.Contains(v.Id));
                }
                foreach (var v in o) ApplyJobEdit(v);
                o.AddRange(ReadJobAdds(blockId));
                // Orders by Sort, then by Code ignoring case, with null codes treated as "".
                // Example: with equal Sort, "a1" comes before "B2". This places the appended
                // additions among the catalogue rows.
                o.Sort((a, b) => {
                    int c = a.Sort.CompareTo(b.Sort);
                    return c != 0 ? c : string.Compare(a.Code ?? "", b.Code ?? "",
                                                        StringComparison.OrdinalIgnoreCase);
                });
            } catch (Exception e) {
                // The catalogue rows are still returned; the failure is reported.
                Fault.Note("Db.GetLightVariants — the project's own codes and edits are not shown; the catalogue rows are", e);
            }
            return o;
        }

        // Binds $hm/$wm/$dm from the numeric height/width/depth of the variant. When none
        // of the three is set, the legacy `dims` text is parsed instead. A missing value
        // is bound as SQL NULL.
        private static void BindDims(SqliteCommand cmd, LightVariant lv)
        {
            double? height = lv.HeightMm;
            double? width = lv.WidthMm;
            double? depth = lv.DepthMm;
            // Dims is parsed only when all three numbers are missing. If any one is set, the
            // others stay NULL even if Dims holds them.
            if (!height.HasValue && !width.HasValue && !depth.HasValue && !string.IsNullOrEmpty(lv.Dims))
            {
                ArticleDims parsed = ParseArticleDims(lv.Dims);
                height = parsed.HeightMm;
                width = parsed.WidthMm;
                depth = parsed.DepthMm;
            }
            // The (object) cast is needed so both branches of the conditional share a type with
            // DBNull.Value.
            cmd.Parameters.AddWithValue("$hm", height.HasValue ? (object)height.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$wm", width.HasValue ? (object)width.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$dm", depth.HasValue ? (object)depth.Value : DBNull.Value);
        }

        // Light variants of an ITEM TYPE, straight from the library, editable.
        public static List<LightVariant> GetLibraryLightVariants(string blockId)
        {
            return ReadLightVariants(blockId, "light_variants");
        }

        private static List<LightVariant> ReadLightVariants(string blockId, string table)
        {
            // The table name is concatenated into the SQL, so callers pass fixed names:
            // light_variants or proj.job_light_variants.
            EnsureCreated();
            const string cols = @"id,block_id,code,label,wattage,lumen,cct,cri,beam,
                                           ip,ik,dims,materials,finish,mounting,notes,
                                           cad_url,datasheet_url,ies_url,source_url,sort,
                                           IFNULL(page_url,''),IFNULL(symbol_id,''),
                                           height_mm,width_mm,depth_mm";
            var o = new List<LightVariant>();
            // An empty id returns before any query, though EnsureCreated has already run.
            if (string.IsNullOrEmpty(blockId)) return o;
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // Rows come back ordered by sort, then code. id and block_id are read with
                // GetString directly and are expected to be non-NULL. A NULL sort becomes 0, and
                // NULL sizes stay null.
                cmd.CommandText = "SELECT " + cols + " FROM " + table + " WHERE block_id=$b" +
                                    " ORDER BY sort, code;";
                cmd.Parameters.AddWithValue("$b", blockId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        o.Add(new LightVariant {
                            Id = r.GetString(0), BlockId = r.GetString(1),
                            Code = S(r, 2), Label = S(r, 3), Wattage = S(r, 4), Lumen = S(r, 5),
                            Cct = S(r, 6), Cri = S(r, 7), Beam = S(r, 8), Ip = S(r, 9), Ik = S(r, 10),
                            Dims = S(r, 11), Materials = S(r, 12), Finish = S(r, 13),
                            Mounting = S(r, 14), Notes = S(r, 15), CadUrl = S(r, 16),
                            DatasheetUrl = S(r, 17), IesUrl = S(r, 18), SourceUrl = S(r, 19),
                            Sort = r.IsDBNull(20) ? 0 : r.GetInt32(20),
                            PageUrl = S(r, 21), SymbolId = S(r, 22),
                            HeightMm = r.IsDBNull(23) ? (double?)null : r.GetDouble(23),
                            WidthMm = r.IsDBNull(24) ? (double?)null : r.GetDouble(24),
                            DepthMm = r.IsDBNull(25) ? (double?)null : r.GetDouble(25)
                        });
            }
            return o;
        }

        /// <summary>One light variant as a JSON object.</summary>
        private static string LvJson(LightVariant v)
        {
            // Only these fields and sort are written. The IES and source URLs, symbol id and
            // numeric sizes are not, so they do not survive a round trip through WriteJobAdds and
            // JobAddsFrom.
            var s = new System.Text.StringBuilder();
            s.Append('{');
            Json.Prop(s, "id", v.Id, true); Json.Prop(s, "block_id", v.BlockId, true);
            Json.Prop(s, "code", v.Code, true); Json.Prop(s, "label", v.Label, true);
            Json.Prop(s, "wattage", v.Wattage, true); Json.Prop(s, "lumen", v.Lumen, true);
            Json.Prop(s, "cct", v.Cct, true); Json.Prop(s, "cri", v.Cri, true);
            Json.Prop(s, "beam", v.Beam, true); Json.Prop(s, "ip", v.Ip, true);
            Json.Prop(s, "ik", v.Ik, true); Json.Prop(s, "dims", v.Dims, true);
            Json.Prop(s, "materials", v.Materials, true); Json.Prop(s, "finish", v.Finish, true);
            Json.Prop(s, "mounting", v.Mounting, true); Json.Prop(s, "notes", v.Notes, true);
            Json.Prop(s, "cad_url", v.CadUrl, true);
            Json.Prop(s, "datasheet_url", v.DatasheetUrl, true);
            Json.Prop(s, "page_url", v.PageUrl, true);
            Json.PropNum(s, "sort", v.Sort, false);
            s.Append('}');
            return s.ToString();
        }

        private static string J(Json.Node n, string key) {
            // Gives null for a null node or a missing key, so absent fields stay null on the
            // variant.
            Json.Node j = n == null ? null : n[key];
            return j != null ? j.AsString : null;
        }

        private static LightVariant LvFrom(Json.Node n)
        {
            if (n == null) return null;
            var v = new LightVariant {
                Id = J(n, "id"), BlockId = J(n, "block_id"), Code = J(n, "code"), Label = J(n, "label"),
                Wattage = J(n, "wattage"), Lumen = J(n, "lumen"), Cct = J(n, "cct"), Cri = J(n, "cri"),
                Beam = J(n, "beam"), Ip = J(n, "ip"), Ik = J(n, "ik"), Dims = J(n, "dims"),
                Materials = J(n, "materials"), Finish = J(n, "finish"), Mounting = J(n, "mounting"),
                Notes = J(n, "notes"), CadUrl = J(n, "cad_url"), DatasheetUrl = J(n, "datasheet_url"),
                PageUrl = J(n, "page_url")
            };
            Json.Node so = n["sort"];
            // A missing sort becomes 0. A present one is narrowed from long to int.
            v.Sort = so != null ? (int)so.AsLong : 0;
            return v;
        }

        // Variants the user added to a PROJECT'S copy of an item, stored as a JSON array
        // in the setting JobAddKey + blockId. GetLightVariants above is where they surface.
        private static List<LightVariant> ReadJobAdds(string blockId)
        {
            var o = new List<LightVariant>();
            // An empty id returns an empty list without reading any setting.
            if (string.IsNullOrEmpty(blockId)) return o;
            return JobAddsFrom(blockId, GetSetting(JobAddKey + blockId));
        }

        /// <summary>Parse the stored JSON array of added variants; each one with an id is
        /// given <paramref name="blockId"/>.</summary>
        internal static List<LightVariant> JobAddsFrom(string blockId, string raw)
        {
            var o = new List<LightVariant>();
            if (string.IsNullOrEmpty(raw)) return o;
            // Empty text gives an empty list. So does text that does not parse to an array, in
            // which case root or root.Items is null.
            Json.Node root = Json.Parse(raw);
            if (root == null || root.Items == null) return o;
            foreach (var n in root.Items) {
                LightVariant v = LvFrom(n);
                // Entries without an id are dropped. BlockId is always replaced by the given id,
                // whatever the stored JSON says.
                if (v != null && !string.IsNullOrEmpty(v.Id)) { v.BlockId = blockId; o.Add(v); }
            }
            return o;
        }

        private static void WriteJobAdds(string blockId, List<LightVariant> rows)
        {
            var s = new System.Text.StringBuilder();
            s.Append('[');
            for (int i = 0; i < rows.Count; i++) {
                if (i > 0) s.Append(',');
                s.Append(LvJson(rows[i]));
            }
            s.Append(']');
            // An empty list is stored as "" rather than "[]". JobAddsFrom turns both into an empty
            // list.
            SetSetting(JobAddKey + blockId, rows.Count == 0 ? "" : s.ToString());
        }

        /// <summary>Apply the project's stored edits to one variant.</summary>
        private static void ApplyJobEdit(LightVariant v)
        {
            // Edits are keyed by variant id, not by block, so a variant without an id gets no
            // edit.
            if (v == null || string.IsNullOrEmpty(v.Id)) return;
            ApplyJobEditFrom(v, GetSetting(JobEditKey + v.Id));
        }
    }
}
