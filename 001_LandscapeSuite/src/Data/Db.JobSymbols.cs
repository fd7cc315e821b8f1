/*
 * Reads and writes the open project's own copies of library symbols and blocks, held in the proj
 * tables beside the library's main tables. Symbol copies are read by CopySymbols into a dictionary
 * cached per project id. CopyLock guards that cache, and a generation counter lets writers, which
 * call InvalidateJobCopies after they commit, make an in-flight read unpublishable. Block rows are
 * read with their pictures resolved against the project's folder, while library rows come back
 * with paths as stored or resolved through ResolvePicture. Writers that replace a whole set of
 * rows stage any files first and then rewrite the rows inside one BEGIN IMMEDIATE transaction that
 * rolls back and rethrows on failure. Size edits snapshot the size keys before the write and
 * compare them with the keys after it, so that changed codes can be moved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Data
{
    // The project's own copies of library symbols and blocks. Symbol copies are read once per project and cached; a read
    // is only cached when no invalidation happened while it ran.
    public static partial class Db
    {
        // True when the open project holds its own copy of this symbol.
        internal static bool IsProjectSymbolCopy(string symbolId)
        {
            // An empty id is never a copy, and the database is not touched.
            if (string.IsNullOrEmpty(symbolId)) return false;
            try
            {
                // An empty ScopeId short-circuits to false before any read, so no query runs
                // without a project scope.
                return ScopeId().Length > 0 && CopySymbols().ContainsKey(symbolId);
            }
            catch
            {
                // Any failure while reading the copies counts as "not a copy", so callers fall
                // back to the library instead of failing.
                return false;
            }
        }

        /// <summary>
        /// The cache is checked under the lock, the table is read outside it, and the result is
        /// published under the lock again only if the generation did not move. For example, if
        /// generation 4 is captured, an invalidation during the read bumps it to 5, and this read
        /// is returned but not cached. The returned dictionary is the cached instance, so callers
        /// must not change it; JobSymbol hands out copies for that reason.
        /// </summary>
        private static Dictionary<string, CategorySymbol> CopySymbols()
        {
            string pid = ScopeId();
            int gen;
            lock (CopyLock)
            {
                // A cache hit needs both a built dictionary and the same project id, compared
                // ordinally. Switching projects therefore always forces a re-read.
                if (_copySyms != null && string.Equals(_copyPid, pid, StringComparison.Ordinal)) return _copySyms;
                // The generation is captured before the read starts, and it is compared after the
                // read to detect an invalidation that happened meanwhile.
                gen = _copyGen;
            }
            // Keys ignore case, so "Tree01" and "tree01" are one entry. The row read last wins at
            // the assignment below.
            var syms = new Dictionary<string, CategorySymbol>(StringComparer.OrdinalIgnoreCase);
            // With no project id, an empty dictionary comes back uncached, and the fields are left
            // untouched.
            if (pid.Length == 0) return syms;
            // Raised for the duration of the read and lowered in the finally block, so it is
            // restored even when the query throws.
            _jobCopyDepth++;
            try
            {
                string dir = JobItemsDirNoCreate();
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT id,category_id,name,source_path,units,\r\n" +
                        "                    is_dynamic,thumb_path,is_default,sort,kind,hatch_pattern,\r\n" +
                        "                    hatch_scale,hatch_angle,hatch_color,\r\n" +
                        "                    linear_linetype,linear_width,linear_color,linear_ltscale FROM proj.job_symbols;";
                    // This query lists the same columns in the same order as
                    // ReadLibrarySymbolRaw's query, because both feed ReadSymbolRaw.
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            CategorySymbol s = ReadSymbolRaw(r);
                            // Only sources under Items are rebased onto the project's folder; any
                            // other source keeps its stored library path. The thumbnail is always
                            // passed through ResolveJobPath with the picture flag.
                            if (IsItemsPath(s.SourceRelPath)) s.SourceRelPath = ResolveJobPath(dir, s.SourceRelPath, false);
                            s.ThumbPath = ResolveJobPath(dir, s.ThumbPath, true);
                            syms[s.Id] = s;
                        }
                }
            }
            finally
            {
                _jobCopyDepth--;
            }
            lock (CopyLock)
            {
                // Not cached if the copies were invalidated while they were read — the next call rebuilds.
                if (gen != _copyGen) return syms;
                // A different project id also drops the other per-project caches (ids, props,
                // descriptions), so none of them can outlive the project they were built for.
                if (!string.Equals(_copyPid, pid, StringComparison.Ordinal)) { _copyPid = pid; _copyIds = null; _copyProps = null; _copyDesc = null; }
                _copySyms = syms;
            }
            return syms;
        }

        // The project's copy of a symbol, handed back as a fresh object so callers never change the cached one.
        private static CategorySymbol JobSymbol(string symbolId)
        {
            if (string.IsNullOrEmpty(symbolId)) return null;
            try
            {
                if (ScopeId().Length == 0) return null;
                // A miss in the cache means null, and the caller then uses the library's symbol.
                if (!CopySymbols().TryGetValue(symbolId, out CategorySymbol s)) return null;
                // Every field is copied by hand. A field added to CategorySymbol must be added
                // here too, or the copy will lose it.
                return new CategorySymbol
                {
                    Id = s.Id, CategoryId = s.CategoryId, Name = s.Name, SourceRelPath = s.SourceRelPath, Units = s.Units,
                    IsDynamic = s.IsDynamic, ThumbPath = s.ThumbPath, IsDefault = s.IsDefault, Sort = s.Sort, Kind = s.Kind,
                    HatchPattern = s.HatchPattern, HatchScale = s.HatchScale, HatchAngle = s.HatchAngle, HatchColor = s.HatchColor,
                    LinearLinetype = s.LinearLinetype, LinearWidth = s.LinearWidth, LinearColor = s.LinearColor, LinearLtScale = s.LinearLtScale,
                };
            }
            catch (Exception ex)
            {
                // Errors are noted rather than thrown, and the null return makes the library
                // version answer.
                Fault.Note("Db.JobSymbol — the project's symbol copies were not read; the library answers", ex);
                return null;
            }
        }

        // Reads one proj.job_blocks row: pictures resolve against the project's folder, and a staged source under Items
        // is used only when its file exists.
        private static BlockDef ReadJobBlockRow(SqliteDataReader r, string folder)
        {
            // Column 3 is the source as staged in the project; column 13, read just below, is the
            // staging value that takes precedence for the relative path.
            string staged = r.IsDBNull(3) ? null : r.GetString(3);
            string staging = r.IsDBNull(13) ? null : r.GetString(13);
            var d = new BlockDef
            {
                Id = r.GetString(0), CategoryId = r.IsDBNull(1) ? "" : r.GetString(1), Name = r.IsDBNull(2) ? "" : r.GetString(2),
                ThumbPath = ResolveJobPath(folder, r.IsDBNull(4) ? null : r.GetString(4), true), Description = r.IsDBNull(5) ? "" : r.GetString(5),
                Tags = r.IsDBNull(6) ? "" : r.GetString(6),
                IsDynamic = !r.IsDBNull(7) && r.GetInt32(7) == 1, Units = r.IsDBNull(8) ? null : r.GetString(8),
                PhotoPath = ResolveJobPath(folder, r.IsDBNull(9) ? null : r.GetString(9), true),
                Domain = r.IsDBNull(11) ? null : r.GetString(11)
            };
            // lib_symbol_id wins where it is written.
            string libSym = r.IsDBNull(12) ? null : r.GetString(12);
            // Column 12 wins only when it is non-empty. With column 12 empty and column 10 "S1",
            // the result is "S1"; with column 12 "S2", the result is "S2" whatever column 10
            // holds.
            d.SymbolId = !string.IsNullOrEmpty(libSym) ? libSym : r.IsDBNull(10) ? null : r.GetString(10);
            // For an Items source, the absolute path is filled only when the file is really
            // present on disk. The relative path prefers the staging column, and the staged value
            // is used when staging is empty.
            if (IsItemsPath(staged))
            {
                // A null folder gives no absolute path, so SourceAbsPath stays null.
                string abs = folder == null ? null : ResolveJobPath(folder, staged, false);
                // An exception from File.Exists is swallowed, and local stays false.
                bool local = false; try { local = abs != null && File.Exists(abs); } catch { }
                d.SourceAbsPath = local ? abs : null;
                d.SourceRelPath = !string.IsNullOrEmpty(staging) ? staging : staged;
            }
            else d.SourceRelPath = staged;
            return d;
        }

        // The library's block row on the caller's connection, paths as stored. Null when the block is unknown.
        private static BlockDef ReadLibraryBlockOn(SqliteConnection c, string id)
        {
            // The query runs on the connection the caller passes in, and only the first matching
            // row is read.
            BlockDef d = null;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT id,category_id,name,source_path,thumb_path,description,tags,\r\n" +
                    "                                           is_dynamic,units,photo_path,symbol_id FROM main.blocks WHERE id=$i;";
                cmd.Parameters.AddWithValue("$i", id);
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                        d = new BlockDef
                        {
                            Id = r.GetString(0), CategoryId = r.IsDBNull(1) ? "" : r.GetString(1), Name = r.IsDBNull(2) ? "" : r.GetString(2),
                            SourceRelPath = r.IsDBNull(3) ? null : r.GetString(3), ThumbPath = r.IsDBNull(4) ? null : r.GetString(4),
                            Description = r.IsDBNull(5) ? "" : r.GetString(5), Tags = r.IsDBNull(6) ? "" : r.GetString(6),
                            IsDynamic = !r.IsDBNull(7) && r.GetInt32(7) == 1, Units = r.IsDBNull(8) ? null : r.GetString(8),
                            PhotoPath = r.IsDBNull(9) ? null : r.GetString(9),
                            SymbolId = r.IsDBNull(10) ? null : r.GetString(10)
                        };
            }
            return d;
        }

        // Reads a library block by id, with its pictures resolved and its attributes. Reads from main — never the
        // project's staged copy.
        private static BlockDef LibraryBlock(string id)
        {
            // EnsureCreated runs before the connection is opened.
            EnsureCreated();
            BlockDef d;
            using (var c = Open())
            {
                d = ReadLibraryBlockOn(c, id);
                // An unknown id returns null before any picture is resolved or any attribute is
                // read.
                if (d == null) return null;
                // Library pictures go through ResolvePicture, while project copies use
                // ResolveJobPath against the project folder.
                d.ThumbPath = ResolvePicture(d.ThumbPath); d.PhotoPath = ResolvePicture(d.PhotoPath);
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT field,value FROM main.block_attrs WHERE block_id=$b;";
                    cmd.Parameters.AddWithValue("$b", id);
                    // A repeated field name overwrites the earlier value, and a NULL value is
                    // stored as "".
                    using (var r = cmd.ExecuteReader()) while (r.Read()) d.Attrs[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                }
            }
            return d;
        }

        // Does the project hold its own copy of this block?
        private static bool HasCopyOn(SqliteConnection c, string blockId)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT 1 FROM proj.job_blocks WHERE block_id=$b LIMIT 1;";
                cmd.Parameters.AddWithValue("$b", blockId);
                // ExecuteScalar yields null when no row matches, so any row at all means the block
                // has a copy.
                return cmd.ExecuteScalar() != null;
            }
        }

        // A symbol row with its paths as stored.
        private static CategorySymbol ReadSymbolRaw(SqliteDataReader r)
        {
            return ReadSymbol(r, false);
        }

        // The library's symbol row by id, paths as stored, or null when there is none.
        private static CategorySymbol ReadLibrarySymbolRaw(string symbolId)
        {
            // An empty id returns null without opening a connection.
            if (string.IsNullOrEmpty(symbolId)) return null;
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT id,category_id,name,source_path,units,\r\n" +
                    "                    is_dynamic,thumb_path,is_default,sort,kind,hatch_pattern,\r\n" +
                    "                    hatch_scale,hatch_angle,hatch_color,\r\n" +
                    "                    linear_linetype,linear_width,linear_color,linear_ltscale FROM main.category_symbols WHERE id=$i;";
                cmd.Parameters.AddWithValue("$i", symbolId);
                using (var r = cmd.ExecuteReader())
                    if (r.Read()) return ReadSymbolRaw(r);
            }
            return null;
        }

        // The library's symbol row, with its source and thumbnail copied into the project's folder when one is given.
        // Null when the library has no such symbol.
        private static CategorySymbol PrepareSymbolCopy(string symbolId, string folder, bool overwrite)
        {
            CategorySymbol s = ReadLibrarySymbolRaw(symbolId);
            if (s == null) return null;
            if (folder != null)
            {
                // The files land under a per-symbol subfolder named by SafeName. For example, id
                // "A/B" gives "Symbols\A_B".
                string rel = "Symbols\\" + SafeName(symbolId);
                // A single set, compared without case, is shared by both CopyIntoJob calls for
                // this symbol.
                var mapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The source is located with ResolveJobPath and no folder, while the thumbnail
                // below goes through ResolvePicture.
                string source = CopyIntoJob(ResolveJobPath(null, s.SourceRelPath, false), folder, rel, mapped, overwrite, "symbol source", symbolId);
                // When CopyIntoJob yields null, the stored library path is kept unchanged.
                if (source != null) s.SourceRelPath = source;
                string thumb = CopyIntoJob(ResolvePicture(s.ThumbPath), folder, rel, mapped, overwrite, "symbol thumbnail", symbolId);
                if (thumb != null) s.ThumbPath = thumb;
            }
            return s;
        }

        // Copies one library symbol into the open project. Without overwrite an existing copy is kept as it is.
        internal static bool CopySymbolIntoJob(string symbolId, bool overwrite)
        {
            if (string.IsNullOrEmpty(symbolId)) return false;
            EnsureCreated();
            // Without a project scope, nothing is copied and false is returned.
            if (ScopeId().Length == 0) return false;
            // The depth is raised before the early return below, and the finally block lowers it
            // on every path.
            _jobCopyDepth++;
            try
            {
                // With overwrite off, an existing copy means success, and neither files nor rows
                // are touched. If JobSymbol fails, it returns null, and the INSERT OR IGNORE below
                // still keeps an existing row.
                if (!overwrite && JobSymbol(symbolId) != null) return true;
                // The files are copied before the transaction starts, so no file work happens
                // while the write lock is held.
                CategorySymbol s = PrepareSymbolCopy(symbolId, JobItemsDir(), overwrite);
                if (s == null) return false;
                using (var c = Open())
                {
                    // BEGIN IMMEDIATE takes SQLite's write lock at the start, so the insert cannot
                    // meet a lock upgrade part-way.
                    Exec(c, "BEGIN IMMEDIATE;");
                    try
                    {
                        WriteJobSymbolOn(c, s, overwrite);
                        Exec(c, "COMMIT;");
                    }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                }
                // The cache is invalidated only after a commit, so the next read picks up the new
                // row.
                InvalidateJobCopies();
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.CopySymbolIntoJob(" + symbolId + ") — the project did not take its copy of the symbol", ex);
                return false;
            }
            finally
            {
                _jobCopyDepth--;
            }
        }

        // Makes sure the project holds the symbol a variant's mark uses.
        internal static void CopyMarkSymbolIntoJob(string variantId, string symbolId)
        {
            if (string.IsNullOrEmpty(variantId) || string.IsNullOrEmpty(symbolId)) return;
            try
            {
                if (ScopeId().Length == 0) return;
                // Overwrite is off, so an existing copy is kept. The bool result is not used, and
                // failures are noted, never thrown.
                CopySymbolIntoJob(symbolId, false);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.CopyMarkSymbolIntoJob — the mark's symbol was not copied into the project", ex);
            }
        }

        // Writes a symbol row into the project's copies: replacing an existing one with overwrite, else leaving it be.
        private static void WriteJobSymbolOn(SqliteConnection c, CategorySymbol s, bool overwrite)
        {
            // Booleans are written as "1"/"0", and numbers use the invariant culture. Doubles use
            // "R" so they read back equal; for example, a HatchScale of 0.1 is stored as "0.1",
            // never "0,1".
            ExecParam(c, (overwrite ? "INSERT OR REPLACE" : "INSERT OR IGNORE") + " INTO proj.job_symbols\r\n" +
                "                           (id,category_id,name,source_path,units,is_dynamic,thumb_path,is_default,sort,kind,\r\n" +
                "                            hatch_pattern,hatch_scale,hatch_angle,hatch_color,\r\n" +
                "                            linear_linetype,linear_width,linear_color,linear_ltscale)\r\n" +
                "                         VALUES($id,$c,$n,$s,$u,$dy,$t,$def,$sort,$k,$hp,$hs,$ha,$hc,$ll,$lw,$lc,$ls);",
                "$id", s.Id, "$c", s.CategoryId, "$n", s.Name, "$s", s.SourceRelPath, "$u", s.Units,
                "$dy", s.IsDynamic ? "1" : "0", "$t", s.ThumbPath, "$def", s.IsDefault ? "1" : "0",
                "$sort", s.Sort.ToString(CultureInfo.InvariantCulture), "$k", s.Kind,
                "$hp", s.HatchPattern, "$hs", s.HatchScale.ToString("R", CultureInfo.InvariantCulture),
                "$ha", s.HatchAngle.ToString("R", CultureInfo.InvariantCulture), "$hc", s.HatchColor,
                "$ll", s.LinearLinetype, "$lw", s.LinearWidth.ToString("R", CultureInfo.InvariantCulture), "$lc", s.LinearColor,
                "$ls", s.LinearLtScale.ToString("R", CultureInfo.InvariantCulture));
        }

        // Removes the project's symbol copies that nothing refers to any more and returns their ids.
        private static List<string> SweepJobSymbolsOn(SqliteConnection c, string pid)
        {
            // This set ignores case, matching the comparer of the cached dictionary of copies.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                // Kept: symbols named by a block copy, by one of this project's items, or by a variant or size setting
                // whose variant or size still exists.
                cmd.CommandText =
                    "SELECT lib_symbol_id FROM proj.job_blocks WHERE COALESCE(lib_symbol_id,'')<>''\r\n" +
                    "                                    UNION\r\n" +
                    "                                    SELECT symbol_id FROM proj.project_items\r\n" +
                    "                                    WHERE project_id=$p AND COALESCE(symbol_id,'')<>''\r\n" +
                    "                                    UNION\r\n" +
                    "                                    SELECT s.value FROM proj.settings s\r\n" +
                    "                                    WHERE s.key LIKE 'pj\\_varsym\\_%' ESCAPE '\\' AND COALESCE(s.value,'')<>''\r\n" +
                    "                                      AND EXISTS (SELECT 1 FROM proj.job_light_variants v\r\n" +
                    "                                                  WHERE 'pj_varsym_' || v.id = s.key)\r\n" +
                    "                                    UNION\r\n" +
                    "                                    SELECT s.value FROM proj.settings s\r\n" +
                    "                                    WHERE s.key LIKE 'pj\\_sizeblk\\_%' ESCAPE '\\' AND COALESCE(s.value,'')<>''\r\n" +
                    "                                      AND EXISTS (SELECT 1 FROM proj.job_block_sizes z\r\n" +
                    "                                                  WHERE 'pj_sizeblk_' || z.id = s.key);";
                // Only project_items is filtered by this project id; the block copies and settings
                // parts of the query are not filtered.
                cmd.Parameters.AddWithValue("$p", pid);
                // A setting keeps its symbol only while its variant or size row exists. For
                // example, key "pj_varsym_V7" counts only if a variant with id V7 is present.
                using (var r = cmd.ExecuteReader()) while (r.Read()) if (!r.IsDBNull(0)) keep.Add(r.GetString(0));
            }
            // The ids to delete are collected first and deleted after the reader is disposed, so
            // no delete runs while the reader is open.
            var swept = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM proj.job_symbols;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string id = r.IsDBNull(0) ? null : r.GetString(0);
                        // Null or empty ids are never swept.
                        if (!string.IsNullOrEmpty(id) && !keep.Contains(id)) swept.Add(id);
                    }
            }
            foreach (string id in swept) ExecParam(c, "DELETE FROM proj.job_symbols WHERE id=$i;", "$i", id);
            return swept;
        }

        // Reduces an id to a usable file name: every character Windows forbids becomes '_'.
        private static string SafeName(string id)
        {
            string n = id ?? "";
            // The set of invalid characters comes from the runtime's platform. On Windows it
            // includes '/', '\\' and ':', so "a:b" becomes "a_b".
            foreach (char ic in Path.GetInvalidFileNameChars()) n = n.Replace(ic, '_');
            // A null or empty id becomes "_", so the folder name is never empty.
            return n.Length == 0 ? "_" : n;
        }

        /// <summary>
        /// Only block copies can be edited. Each field is written only when supplied: a blank name,
        /// an empty category, and a null description or unit are skipped, while "" clears the
        /// description or units. Each field is its own UPDATE, and the cache is invalidated and
        /// listeners are told afterwards.
        /// </summary>
        public static bool UpdateJobBlock(string blockId, string name, string categoryId, string description, string units)
        {
            if (!IsJobCopy(blockId)) return false;
            try
            {
                using (var c = Open())
                {
                    // The name is trimmed before it is written.
                    if (!string.IsNullOrWhiteSpace(name)) ExecParam(c, "UPDATE proj.job_blocks SET name=$v WHERE block_id=$k;", "$k", blockId, "$v", name.Trim());
                    if (!string.IsNullOrEmpty(categoryId))
                    {
                        ExecParam(c, "UPDATE proj.job_blocks SET category_id=$v WHERE block_id=$k;", "$k", blockId, "$v", categoryId);
                        string path = null; string dom = null;
                        // The category path and domain are best effort; if the lookup fails, those
                        // columns keep their old values.
                        try { var cats = GetCategoriesFlat(); path = CategoryPathOf(categoryId, cats); dom = Domain.OfCategory(categoryId, cats); } catch { }
                        if (path != null) ExecParam(c, "UPDATE proj.job_blocks SET category_path=$v WHERE block_id=$k;", "$k", blockId, "$v", path);
                        if (dom != null) ExecParam(c, "UPDATE proj.job_blocks SET domain=$v WHERE block_id=$k;", "$k", blockId, "$v", dom);
                    }
                    if (description != null) ExecParam(c, "UPDATE proj.job_blocks SET description=$v WHERE block_id=$k;", "$k", blockId, "$v", description);
                    // This writes the copy only, never the library block.
                    if (units != null) ExecParam(c, "UPDATE proj.job_blocks SET units=$v WHERE block_id=$k;", "$k", blockId, "$v", units);
                }
                InvalidateJobCopies();
                LibraryChanged(); return true;
            }
            catch (Exception ex) { Fault.Note("Db.UpdateJobBlock — the project's copy was not renamed", ex); return false; }
        }

        // Sets the project copy's photo; the picture is brought into the project first.
        public static bool SetJobBlockPhoto(string blockId, string photoPath)
        {
            if (!IsJobCopy(blockId)) return false;
            try
            {
                // An empty or null photo path clears the photo to "".
                string p = "";
                if (!string.IsNullOrEmpty(photoPath))
                {
                    // When BringIntoJob gives null, the path as passed in is stored.
                    p = BringIntoJob(blockId, photoPath, "photo") ?? photoPath;
                }
                using (var c = Open())
                {
                    // The thumbnail follows the photo only where it was empty or following the old one.
                    ExecParam(c, "UPDATE proj.job_blocks SET thumb_path=$v\r\n" +
                        "                                   WHERE block_id=$k AND (thumb_path IS NULL OR thumb_path='' OR thumb_path = photo_path);", "$k", blockId, "$v", p);
                    ExecParam(c, "UPDATE proj.job_blocks SET photo_path=$v WHERE block_id=$k;", "$k", blockId, "$v", p);
                }
                InvalidateJobCopies(); LibraryChanged(); return true;
            }
            catch (Exception ex) { Fault.Note("Db.SetJobBlockPhoto — the project's copy kept its old photo", ex); return false; }
        }

        // The project copy's per-slot photos; each slot is brought into the project under its own name.
        public static bool SetJobBlockPhotoSlots(string blockId, Dictionary<int, string> slots)
        {
            if (!IsJobCopy(blockId)) return false;
            try
            {
                // The files first, the rows second.
                var staged = new List<KeyValuePair<int, string>>();
                // Empty slot values are dropped. Each remaining file is brought in before the
                // transaction, and the original path is kept when BringIntoJob gives null.
                if (slots != null) foreach (var kv in slots)
                    if (!string.IsNullOrEmpty(kv.Value)) staged.Add(new KeyValuePair<int, string>(kv.Key, BringIntoJob(blockId, kv.Value, "photo " + kv.Key) ?? kv.Value));
                using (var c = Open())
                {
                    Exec(c, "BEGIN IMMEDIATE;");          // atomic: no reader sees a half-rewritten set
                    try
                    {
                        // The old set is deleted and the new one inserted inside the same
                        // transaction, so a failure rolls back to the old photos.
                        ExecParam(c, "DELETE FROM proj.job_block_photos WHERE block_id=$k;", "$k", blockId);
                        foreach (var kv in staged) using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "INSERT OR REPLACE INTO proj.job_block_photos(block_id,path,sort) VALUES($b,$p,$s);";
                            // The slot number becomes the sort value, so slots {2:"x", 0:"y"} are
                            // stored with sort values 2 and 0.
                            cmd.Parameters.AddWithValue("$b", blockId); cmd.Parameters.AddWithValue("$p", kv.Value); cmd.Parameters.AddWithValue("$s", kv.Key);
                            cmd.ExecuteNonQuery();
                        }
                        Exec(c, "COMMIT;");
                    }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                }
                InvalidateJobCopies(); LibraryChanged(); return true;
            }
            catch (Exception ex) { Fault.Note("Db.SetJobBlockPhotoSlots — the project's copy kept its old photos", ex); return false; }
        }

        // The project copy's size list. Codes that changed are moved in the drawings afterwards.
        public static bool SetJobBlockSizes(string blockId, List<BlockSize> sizes)
        {
            if (!IsJobCopy(blockId)) return false;
            // The before-snapshot is taken ahead of the delete. If it fails, it comes back empty,
            // and no code move happens afterwards.
            List<KeyValuePair<string, string>> keys1 = SizeKeysOf(blockId);
            try
            {
                using (var c = Open())
                {
                    Exec(c, "BEGIN IMMEDIATE;");
                    try
                    {
                        // The whole list is replaced; sizes missing from the new list are gone
                        // after the commit.
                        ExecParam(c, "DELETE FROM proj.job_block_sizes WHERE block_id=$b;", "$b", blockId);
                        int i = 0;
                        if (sizes != null) foreach (var s in sizes)
                            {
                                // A size with every identifying field blank is skipped and does
                                // not use a sort slot.
                                if (s == null || (string.IsNullOrWhiteSpace(s.Label) && string.IsNullOrWhiteSpace(s.L) && string.IsNullOrWhiteSpace(s.W)
                                    && string.IsNullOrWhiteSpace(s.Thickness) && string.IsNullOrWhiteSpace(s.Code)
                                    && string.IsNullOrWhiteSpace(s.Diameter) && string.IsNullOrWhiteSpace(s.Shape))) continue;
                                using (var cmd = c.CreateCommand())
                                {
                                    cmd.CommandText =
                                        "INSERT INTO proj.job_block_sizes\r\n" +
                                        "                                        (id,block_id,label,l,w,thickness,unit,sort,\r\n" +
                                        "                                         code,seat_height,weight,cad_url,datasheet_url,\r\n" +
                                        "                                         materials,finish,fixing,capacity,diameter,\r\n" +
                                        "                                         shape,shape_vals,seat_side,\r\n" +
                                        "                                         install_height_m,install_spread_m,pot_size_cm,clear_stem_m,construction)\r\n" +
                                        "                                        VALUES($id,$b,$la,$l,$w,$t,$u,$s,\r\n" +
                                        "                                               $co,$sh,$wt,$cad,$ds,\r\n" +
                                        "                                               $mat,$fin,$fix,$cap,$dia,\r\n" +
                                        "                                               $shp,$shv,$sts,\r\n" +
                                        "                                               $pih,$pis,$ppc,$pcs,$cons);";
                                    AddPlantSizeParams(cmd, s);
                                    cmd.Parameters.AddWithValue("$cons", s.Construction ?? "");
                                    // A supplied id is kept and a missing one gets a new GUID, so
                                    // an unchanged size has the same id in both key snapshots.
                                    cmd.Parameters.AddWithValue("$id", string.IsNullOrEmpty(s.Id) ? Guid.NewGuid().ToString() : s.Id);
                                    cmd.Parameters.AddWithValue("$b", blockId);
                                    cmd.Parameters.AddWithValue("$la", s.Label ?? "");     // the measurement fields may arrive null from the dialog
                                    cmd.Parameters.AddWithValue("$l", s.L ?? "");
                                    cmd.Parameters.AddWithValue("$w", s.W ?? "");
                                    cmd.Parameters.AddWithValue("$t", s.Thickness ?? "");
                                    cmd.Parameters.AddWithValue("$u", s.Unit ?? "");
                                    // The sort value counts only the rows written. For example,
                                    // [A, blank, B] is stored as A=0 and B=1.
                                    cmd.Parameters.AddWithValue("$s", i++);
                                    cmd.Parameters.AddWithValue("$co", s.Code ?? "");
                                    cmd.Parameters.AddWithValue("$sh", s.SeatHeight ?? "");
                                    cmd.Parameters.AddWithValue("$wt", s.Weight ?? "");
                                    cmd.Parameters.AddWithValue("$cad", s.CadUrl ?? "");
                                    cmd.Parameters.AddWithValue("$ds", s.DatasheetUrl ?? "");
                                    cmd.Parameters.AddWithValue("$mat", s.Materials ?? "");
                                    cmd.Parameters.AddWithValue("$fin", s.Finish ?? "");
                                    cmd.Parameters.AddWithValue("$fix", s.Fixing ?? "");
                                    cmd.Parameters.AddWithValue("$cap", s.Capacity ?? "");
                                    cmd.Parameters.AddWithValue("$dia", s.Diameter ?? "");
                                    cmd.Parameters.AddWithValue("$shp", s.Shape ?? "");
                                    cmd.Parameters.AddWithValue("$shv", s.ShapeVals ?? "");
                                    cmd.Parameters.AddWithValue("$sts", s.SeatSide ?? "");
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        Exec(c, "COMMIT;");
                    }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                }
                // The second SizeKeysOf below runs after the commit, so it reads the rows just
                // written.
                InvalidateJobCopies(); LibraryChanged();
                // An empty before-snapshot moves nothing, including when the block had no sizes
                // before.
                if (keys1.Count > 0)
                {
                    var moves = TypeKeyMove.Changed(keys1, SizeKeysOf(blockId));
                    if (moves.Count > 0)
                    {
                        string nm = null;
                        // The block name is best effort; a failed lookup passes null to Apply.
                        try { var jb = GetJobBlock(blockId); nm = jb != null ? jb.Name : null; } catch { nm = null; }
                        // An exception here lands in the catch below, so false can come back after
                        // the new sizes were already committed.
                        TypeKeyMove.Apply(blockId, nm, moves);
                    }
                }
                return true;
            }
            catch (Exception ex) { Fault.Note("Db.SetJobBlockSizes — the project's copy kept its old sizes", ex); return false; }
        }

        // The block's size list as (id, key) pairs — the 'before' half of the code diff.
        private static List<KeyValuePair<string, string>> SizeKeysOf(string blockId)
        {
            var keys = new List<KeyValuePair<string, string>>();
            // Sizes without an id are left out, and a null key is stored as "". On failure the
            // list is empty, or partial if the read stopped part-way.
            try { foreach (BlockSize b in ReadBlockSizes(blockId, true)) if (b != null && !string.IsNullOrEmpty(b.Id)) keys.Add(new KeyValuePair<string, string>(b.Id, FurnitureSizes.KeyOf(b) ?? "")); }
            catch (Exception ex) { Fault.Note("Db.SizeKeysOf — the sizes' keys were not read; a relabel moves no code", ex); }
            return keys;
        }
    }
}
