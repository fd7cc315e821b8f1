/*
 * Copies a library block's full record into the open project's proj.job_* tables, reads those
 * copies back, and writes later edits to their properties. CopyItemIntoJob reads the library rows
 * on one connection and copies the block's files and symbols without a transaction. It then writes
 * every table inside a single BEGIN IMMEDIATE transaction, and only after that commit does it run
 * the follow-up steps. CopyIds and CopyProps keep memos of the copy ids, properties and
 * descriptions, keyed by project id and guarded by CopyLock and _copyGen. Every method that
 * changes the copies calls InvalidateJobCopies once its write has committed. Database work runs
 * with _jobCopyDepth raised and lowers it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Text;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // ---------------------------------------------------------------------------------
        // Copy a block into the open project
        // ---------------------------------------------------------------------------------

        /// <summary>Copies the whole record for <paramref name="blockId"/> out of the library into
        /// the project's own <c>proj.job_*</c> tables. Returns false when no project is open, the id
        /// is unknown to the library, or the copy could not be written.
        ///
        /// <para>A write failure rolls the whole block back, so no half-copied block is left behind.
        /// With <paramref name="overwriteFacts"/> off, an existing copy only has its empty fields
        /// filled in; with it on, the copy is replaced by the library's current record.</para></summary>
        public static bool CopyItemIntoJob(string blockId, bool overwriteFacts)
        {
            // A null or empty id fails before any database or counter work, so _jobCopyDepth is
            // never raised for it.
            if (string.IsNullOrEmpty(blockId)) return false;
            EnsureCreated();
            string projectId = ScopeId();
            // ScopeId returns an empty string when no project is open; in that case nothing is
            // read or written.
            if (projectId.Length == 0) return false;

            // The depth is raised before the try, so the finally below lowers it exactly once on
            // every exit, including the early return false when the block is unknown.
            _jobCopyDepth++;
            try
            {
                BlockDef def;
                bool hadCopy;
                var photos = new List<KeyValuePair<string, int>>();
                var symbolIds = new List<string>();
                string categoryPath = null;
                string domain = null;

                using (SqliteConnection conn = Open())
                {
                    // A null def means the library has no such block, and the method returns false
                    // before touching the project. The using block and the finally still run.
                    def = ReadLibraryBlockOn(conn, blockId);
                    if (def == null) return false;
                    // hadCopy picks one of three write modes below: insert a new copy, replace it
                    // (overwriteFacts), or fill in only its empty fields.
                    hadCopy = HasCopyOn(conn, blockId);

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT path, sort FROM main.block_photos WHERE block_id=$b ORDER BY sort;";
                        cmd.Parameters.AddWithValue("$b", blockId);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                                if (!r.IsDBNull(0))
                                    photos.Add(new KeyValuePair<string, int>(r.GetString(0), r.IsDBNull(1) ? photos.Count : r.GetInt32(1)));
                    }

                    // symbolIds collects the library block's symbol, the symbol the project item
                    // points at, and any symbol stored in settings for each light variant.
                    // Contains checks keep each id only once.
                    if (!string.IsNullOrEmpty(def.SymbolId)) symbolIds.Add(def.SymbolId);

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // ExecuteScalar returns null when the project has no project_items row for
                        // this block, so no symbol is added.
                        cmd.CommandText = "SELECT symbol_id FROM proj.project_items WHERE project_id=$p AND block_id=$b;";
                        cmd.Parameters.AddWithValue("$p", projectId);
                        cmd.Parameters.AddWithValue("$b", blockId);
                        string projectSymbol = cmd.ExecuteScalar() as string;
                        if (!string.IsNullOrEmpty(projectSymbol) && !symbolIds.Contains(projectSymbol)) symbolIds.Add(projectSymbol);
                    }

                    var variantIds = new List<string>();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id FROM main.light_variants WHERE block_id=$b;";
                        cmd.Parameters.AddWithValue("$b", blockId);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                                if (!r.IsDBNull(0)) variantIds.Add(r.GetString(0));
                    }
                    foreach (string variantId in variantIds)
                    {
                        // Variant symbols come from settings keyed by VarSymKey followed by the
                        // variant id, not from the light_variants row.
                        string variantSymbol = GetSetting(VarSymKey + variantId);
                        if (!string.IsNullOrEmpty(variantSymbol) && !symbolIds.Contains(variantSymbol)) symbolIds.Add(variantSymbol);
                    }
                }

                // A failure to read the categories is only noted. categoryPath and domain then
                // stay null, and the copy still goes ahead with those null values.
                try
                {
                    List<Category> categories = GetCategoriesFlat();
                    categoryPath = CategoryPathOf(def.CategoryId, categories);
                    domain = Domain.OfCategory(def.CategoryId, categories);
                }
                catch (Exception e) { Fault.Note("Db.CopyItemIntoJob — the category path was not read", e); }

                Dictionary<string, string> legacy = null;
                // Legacy overrides are read only for a first copy. Their description entry
                // replaces the library description, and their other entries become job properties.
                if (!hadCopy) legacy = LegacyOverridesFor(blockId);

                string itemsDir = JobItemsDir();
                bool haveDir = itemsDir != null;
                // safeName, copiedNames and overwriteFiles are shared by every CopyIntoJob call
                // for this block, so each call sees the names taken by the ones before it.
                string safeName = SafeName(blockId);
                var copiedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string sourcePath = def.SourceRelPath;
                string thumbPath = def.ThumbPath;
                string photoPath = def.PhotoPath;
                var photoRows = new List<KeyValuePair<string, int>>();

                if (haveDir)
                {
                    // Files are overwritten when the facts are being replaced or when this is a
                    // first copy. In fill-in mode, files already in the project are passed with
                    // overwrite off.
                    bool overwriteFiles = overwriteFacts || !hadCopy;
                    string copiedSource = CopyIntoJob(ResolveJobPath(null, def.SourceRelPath, false), itemsDir, safeName, copiedNames, overwriteFiles, "source DWG", blockId);
                    // When CopyIntoJob returns null, the library path is kept. The path stored in
                    // the project then points at the library file.
                    if (copiedSource != null) sourcePath = copiedSource;
                    string copiedThumb = CopyIntoJob(ResolvePicture(def.ThumbPath), itemsDir, safeName, copiedNames, overwriteFiles, "thumbnail", blockId);
                    if (copiedThumb != null) thumbPath = copiedThumb;
                    string copiedPhoto = CopyIntoJob(ResolvePicture(def.PhotoPath), itemsDir, safeName, copiedNames, overwriteFiles, "photo", blockId);
                    if (copiedPhoto != null) photoPath = copiedPhoto;
                    foreach (KeyValuePair<string, int> photo in photos)
                    {
                        string copied = CopyIntoJob(ResolvePicture(photo.Key), itemsDir, safeName, copiedNames, overwriteFiles, "photo", blockId);
                        // Each extra photo keeps its sort value. Its path becomes the copied file
                        // when the copy succeeded, else the library path.
                        photoRows.Add(new KeyValuePair<string, int>(copied ?? photo.Key, photo.Value));
                    }
                }
                else
                {
                    // With no items directory, no files are copied and the photo rows keep their
                    // library paths unchanged.
                    foreach (KeyValuePair<string, int> photo in photos) photoRows.Add(photo);
                }

                var symbols = new List<CategorySymbol>();
                foreach (string symbolId in symbolIds)
                {
                    // Symbol copies are prepared before the transaction opens. Only the non-null
                    // results are written inside it, by WriteJobSymbolOn.
                    CategorySymbol symbol = PrepareSymbolCopy(symbolId, itemsDir, overwriteFacts);
                    if (symbol != null) symbols.Add(symbol);
                }

                // The round-trip "o" UTC timestamp becomes copied_utc on a first copy and
                // taken_utc on a replace. Fill-in mode writes neither.
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteConnection conn = Open())
                {
                    // BEGIN IMMEDIATE takes SQLite's write lock at the start, so every statement
                    // up to COMMIT lands together or not at all.
                    Exec(conn, "BEGIN IMMEDIATE;");
                    try
                    {
                        if (!hadCopy)
                        {
                            // A first copy stores taken_utc as NULL and copied_utc as now. The
                            // description comes from the legacy overrides when they hold
                            // JobDescField.
                            ExecParam(conn, @"INSERT INTO proj.job_blocks(block_id,category_id,category_path,domain,name,
                                             source_path,thumb_path,description,tags,is_dynamic,units,photo_path,
                                             lib_symbol_id,copied_utc,taken_utc)
                                           VALUES($b,$c,$cp,$d,$n,$s,$t,$de,$tg,$dy,$u,$p,$sy,$now,NULL);",
                                new string[] { "$b", blockId, "$c", def.CategoryId, "$cp", categoryPath, "$d", domain, "$n", def.Name,
                                    "$s", sourcePath, "$t", thumbPath,
                                    "$de", legacy != null && legacy.ContainsKey(JobDescField) ? legacy[JobDescField] : def.Description,
                                    "$tg", def.Tags, "$dy", def.IsDynamic ? "1" : "0", "$u", def.Units, "$p", photoPath,
                                    "$sy", def.SymbolId, "$now", now });
                        }
                        else if (overwriteFacts)
                        {
                            // Replace mode overwrites every fact column with the library's current
                            // values, but leaves copied_utc as it was.
                            ExecParam(conn, @"UPDATE proj.job_blocks SET category_id=$c, category_path=$cp, domain=$d,
                                             name=$n, source_path=$s, thumb_path=$t, description=$de, tags=$tg,
                                             is_dynamic=$dy, units=$u, photo_path=$p, lib_symbol_id=$sy, taken_utc=$now
                                           WHERE block_id=$b;",
                                new string[] { "$b", blockId, "$c", def.CategoryId, "$cp", categoryPath, "$d", domain, "$n", def.Name,
                                    "$s", sourcePath, "$t", thumbPath, "$de", def.Description, "$tg", def.Tags,
                                    "$dy", def.IsDynamic ? "1" : "0", "$u", def.Units, "$p", photoPath, "$sy", def.SymbolId, "$now", now });
                        }
                        else
                        {
                            // Fill-in mode keeps any non-empty value and takes the library's value
                            // only where the column is NULL or ''. For example, units '' becomes
                            // the library's units, while a category_id already set stays. Name,
                            // description, tags and is_dynamic are not touched.
                            ExecParam(conn, @"UPDATE proj.job_blocks SET
                                             category_id   = COALESCE(NULLIF(category_id,''), $c),
                                             category_path = COALESCE(NULLIF(category_path,''), $cp),
                                             domain        = COALESCE(NULLIF(domain,''), $d),
                                             source_path   = COALESCE(NULLIF(source_path,''), $s),
                                             thumb_path    = COALESCE(NULLIF(thumb_path,''), $t),
                                             units         = COALESCE(NULLIF(units,''), $u),
                                             photo_path    = COALESCE(NULLIF(photo_path,''), $p),
                                             lib_symbol_id = COALESCE(NULLIF(lib_symbol_id,''), $sy)
                                           WHERE block_id=$b;",
                                new string[] { "$b", blockId, "$c", def.CategoryId, "$cp", categoryPath, "$d", domain,
                                    "$s", sourcePath, "$t", thumbPath, "$u", def.Units, "$p", photoPath, "$sy", def.SymbolId });
                        }

                        // First copies and replaces use INSERT OR REPLACE. Fill-in mode uses
                        // INSERT OR IGNORE, so rows the project already has are kept and only
                        // missing keys are added.
                        string insert = overwriteFacts || !hadCopy ? "INSERT OR REPLACE" : "INSERT OR IGNORE";

                        if (overwriteFacts && hadCopy)
                        {
                            // On a replace, the existing child rows are deleted first. Rows that
                            // the library no longer has then disappear from the copy instead of
                            // lingering beside the new ones.
                            foreach (string table in new string[] { "job_block_attrs", "job_block_props", "job_block_photos", "job_block_sizes", "job_light_variants", "job_block_hatches", "job_drawn_tiles" })
                                ExecParam(conn, "DELETE FROM proj." + table + " WHERE block_id=$b;", new string[] { "$b", blockId });
                        }

                        ExecParam(conn, insert + @" INTO proj.job_block_attrs(block_id,field,value)
                                       SELECT block_id,field,value FROM main.block_attrs WHERE block_id=$b;", new string[] { "$b", blockId });
                        ExecParam(conn, insert + @" INTO proj.job_block_props(block_id,field,value)
                                       SELECT block_id,field,value FROM main.block_props WHERE block_id=$b;", new string[] { "$b", blockId });

                        // Legacy entries are written after the library properties with INSERT OR
                        // REPLACE, so on a shared field the legacy value wins. The description
                        // entry is skipped because it already went into job_blocks.
                        if (legacy != null)
                        {
                            foreach (KeyValuePair<string, string> kv in legacy)
                            {
                                if (string.Equals(kv.Key, JobDescField, StringComparison.OrdinalIgnoreCase)) continue;
                                ExecParam(conn, @"INSERT OR REPLACE INTO proj.job_block_props(block_id,field,value)
                                               VALUES($b,$f,$v);", new string[] { "$b", blockId, "$f", kv.Key, "$v", kv.Value ?? "" });
                            }
                        }

                        // Photo rows use the same insert verb, so in fill-in mode a photo row the
                        // project already holds keeps its stored values.
                        foreach (KeyValuePair<string, int> row in photoRows)
                            ExecParam(conn, insert + " INTO proj.job_block_photos(block_id,path,sort) VALUES($b,$p,$s);",
                                new string[] { "$b", blockId, "$p", row.Key, "$s", row.Value.ToString() });

                        ExecParam(conn, insert + @" INTO proj.job_block_sizes
                                         (id,block_id,label,l,w,thickness,unit,price,sort,code,seat_height,weight,
                                          cad_url,datasheet_url,materials,finish,fixing,capacity,diameter,
                                          shape,shape_vals,seat_side,install_height_m,install_spread_m,pot_size_cm,clear_stem_m,construction)
                                       SELECT id,block_id,label,l,w,thickness,unit,price,sort,code,seat_height,weight,
                                              cad_url,datasheet_url,materials,finish,fixing,capacity,diameter,
                                              shape,shape_vals,seat_side,install_height_m,install_spread_m,pot_size_cm,clear_stem_m,construction
                                       FROM main.block_sizes WHERE block_id=$b;", new string[] { "$b", blockId });
                        ExecParam(conn, insert + @" INTO proj.job_light_variants
                                         (id,block_id,code,label,wattage,lumen,cct,cri,beam,ip,ik,dims,materials,finish,
                                          mounting,notes,cad_url,datasheet_url,ies_url,source_url,sort,page_url,symbol_id,
                                          height_mm,width_mm,depth_mm)
                                       SELECT id,block_id,code,label,wattage,lumen,cct,cri,beam,ip,ik,dims,materials,finish,
                                              mounting,notes,cad_url,datasheet_url,ies_url,source_url,sort,page_url,symbol_id,
                                              height_mm,width_mm,depth_mm
                                       FROM main.light_variants WHERE block_id=$b;", new string[] { "$b", blockId });
                        // Missing hatch origins are stored as 0 rather than NULL.
                        ExecParam(conn, insert + @" INTO proj.job_block_hatches
                                         (block_id,variant_key,slot,pattern,scale,angle,color,transparency,origin_x,origin_y)
                                       SELECT block_id,variant_key,slot,pattern,scale,angle,color,transparency,
                                              COALESCE(origin_x,0),COALESCE(origin_y,0)
                                       FROM main.block_hatches WHERE block_id=$b;", new string[] { "$b", blockId });
                        // Only drawn tiles of kind 'look' are copied with the block; tiles of any
                        // other kind stay in the library.
                        ExecParam(conn, insert + @" INTO proj.job_drawn_tiles(id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base,updated)
                                       SELECT id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base,updated FROM main.drawn_tiles WHERE block_id=$b AND kind='look';", new string[] { "$b", blockId });

                        // Symbols are written inside the same transaction, so a failure here also
                        // rolls back the block rows.
                        foreach (CategorySymbol symbol in symbols)
                            WriteJobSymbolOn(conn, symbol, overwriteFacts);

                        Exec(conn, "COMMIT;");
                    }
                    catch
                    {
                        // Any error in the rollback itself is swallowed, so the original exception
                        // is what gets rethrown. The outer catch then notes it and returns false.
                        try { Exec(conn, "ROLLBACK;"); } catch { }
                        throw;
                    }
                }

                // The legacy override is dropped only after the commit succeeded and only if it
                // had entries, so a failed copy leaves it in place for the next try.
                if (legacy != null && legacy.Count > 0) DropLegacyOverride(blockId);
                SeedShelfOf(def.CategoryId);
                // Taking the library's site type runs for first copies only. Its failure is noted
                // but still returns true, because the block itself is already committed.
                if (!hadCopy)
                {
                    try { TakeLibrarySiteType(blockId, def.CategoryId); }
                    catch (Exception e) { Fault.Note("Db.CopyItemIntoJob — the library type's rows were not copied into the project's type", e); }
                }
                // The memos are cleared so that the next CopyIds or CopyProps call reads the new
                // rows.
                InvalidateJobCopies();
                return true;
            }
            catch (Exception e)
            {
                Fault.Note("Db.CopyItemIntoJob(" + blockId + ") — the project did not take its copy", e);
                return false;
            }
            finally
            {
                _jobCopyDepth--;
            }
        }

        /// <summary>Replaces the project's copy with the library's current record.</summary>
        public static bool TakeLibraryVersion(string blockId)
        {
            // Same as CopyItemIntoJob with overwriteFacts on, and it returns false under the same
            // conditions.
            return CopyItemIntoJob(blockId, true);
        }

        /// <summary>True when the open project holds its own copy of <paramref name="blockId"/>.</summary>
        public static bool IsJobCopy(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            try
            {
                // With no project open, the memo is not consulted and the answer is false.
                if (ScopeId().Length == 0) return false;
                // The lookup goes through the cached id set, which compares ids
                // case-insensitively.
                return CopyIds().Contains(blockId);
            }
            catch (Exception e)
            {
                Fault.Note("Db.IsJobCopy — treated as a library item", e);
                return false;
            }
        }

        /// <summary>Like <see cref="IsJobCopy"/>, but null when the project's list could not be read.</summary>
        public static bool? JobCopyKnown(string blockId)
        {
            // An empty id and a closed project are definite "no" answers. Only a failure while
            // reading gives null.
            if (string.IsNullOrEmpty(blockId)) return false;
            try
            {
                if (ScopeId().Length == 0) return false;
                return CopyIds().Contains(blockId);
            }
            catch (Exception e)
            {
                Fault.Note("Db.JobCopyKnown — the project's list could not be read; answered \"don't know\"", e);
                return null;
            }
        }

        /// <summary>Removes the project's copy of <paramref name="blockId"/>, its rows, its files and
        /// any symbols no longer used by the project.</summary>
        public static void RemoveJobCopy(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            EnsureCreated();
            string projectId = ScopeId();
            if (projectId.Length == 0) return;

            _jobCopyDepth++;
            try
            {
                // Stays empty if the transaction fails. In that case the catch below handles the
                // error and no folder is deleted.
                List<string> sweptSymbols = new List<string>();
                using (SqliteConnection conn = Open())
                {
                    Exec(conn, "BEGIN IMMEDIATE;");
                    try
                    {
                        // Every table in JobCopyRowTables loses this block's rows inside one
                        // transaction, so the copy is either removed whole or left whole.
                        foreach (string table in JobCopyRowTables)
                            ExecParam(conn, "DELETE FROM proj." + table + " WHERE block_id=$b;", new string[] { "$b", blockId });
                        // The symbols are swept after the block rows are gone, so symbols used
                        // only by this block count as unused. The ids it returns name the symbol
                        // folders to delete later.
                        sweptSymbols = SweepJobSymbolsOn(conn, projectId);
                        MarkClearedOnPurpose(conn);
                        Exec(conn, "COMMIT;");
                    }
                    catch
                    {
                        try { Exec(conn, "ROLLBACK;"); } catch { }
                        throw;
                    }
                }
                // The memos are cleared right after the commit, before any file work. A failure
                // while deleting files then cannot leave a stale copy id in the cache.
                InvalidateJobCopies();

                // Folders are deleted only after the rows are committed. If no items directory is
                // found, nothing on disk is touched.
                string itemsDir = JobItemsDirNoCreate();
                if (itemsDir != null)
                {
                    DeleteJobDir(Path.Combine(itemsDir, SafeName(blockId)));
                    foreach (string symbolId in sweptSymbols)
                        DeleteJobDir(Path.Combine(itemsDir, ItemsSymbolsFolder, SafeName(symbolId)));
                }
            }
            catch (Exception e)
            {
                // Failures are noted and not rethrown, so callers get no signal that the removal
                // failed.
                Fault.Note("Db.RemoveJobCopy(" + blockId + ") — the project's copy was not removed", e);
            }
            finally
            {
                _jobCopyDepth--;
            }
        }

        // ---------------------------------------------------------------------------------
        // Reading the project's copies
        // ---------------------------------------------------------------------------------

        /// <summary>Every block the open project holds a copy of, by name, with its attributes.</summary>
        public static List<BlockDef> GetJobBlocks()
        {
            EnsureCreated();
            var blocks = new List<BlockDef>();
            string projectId = ScopeId();
            // With no project open, the empty list is returned without touching the database.
            if (projectId.Length == 0) return blocks;

            _jobCopyDepth++;
            try
            {
                string itemsDir = JobItemsDirNoCreate();
                var byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                using (SqliteConnection conn = Open())
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // The two subqueries add the project item's symbol and the library's
                        // source path for each copy. Both columns come back NULL when there is no
                        // matching row.
                        cmd.CommandText = @"SELECT j.block_id,j.category_id,j.name,j.source_path,j.thumb_path,
                                                   j.description,j.tags,j.is_dynamic,j.units,j.photo_path,
                                                   j.lib_symbol_id,j.domain,
                                                   (SELECT p.symbol_id FROM proj.project_items p
                                                     WHERE p.project_id=$p AND p.block_id=j.block_id),
                                                   (SELECT b.source_path FROM main.blocks b WHERE b.id=j.block_id)
                                            FROM proj.job_blocks j ORDER BY j.name;";
                        cmd.Parameters.AddWithValue("$p", projectId);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                BlockDef def = ReadJobBlockRow(r, itemsDir);
                                blocks.Add(def);
                                // byId lets the attribute pass below find each block in one lookup
                                // per row. Later duplicates of an id replace earlier ones in the
                                // map only.
                                byId[def.Id] = def;
                            }
                    }
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // All attribute rows are read in one query. Rows whose block_id has no
                        // job_blocks entry find no match and are skipped.
                        cmd.CommandText = "SELECT block_id,field,value FROM proj.job_block_attrs;";
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                BlockDef def;
                                if (byId.TryGetValue(r.GetString(0), out def))
                                    def.Attrs[r.GetString(1)] = r.IsDBNull(2) ? "" : r.GetString(2);
                            }
                    }
                }
                // Exceptions are not caught here; they reach the caller after the finally lowers
                // the depth.
                return blocks;
            }
            finally
            {
                _jobCopyDepth--;
            }
        }

        /// <summary>The project's copy of <paramref name="blockId"/>, or null when it holds none.</summary>
        public static BlockDef GetJobBlock(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            EnsureCreated();
            string projectId = ScopeId();
            if (projectId.Length == 0) return null;

            _jobCopyDepth++;
            try
            {
                string itemsDir = JobItemsDirNoCreate();
                BlockDef def = null;
                using (SqliteConnection conn = Open())
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT j.block_id,j.category_id,j.name,j.source_path,j.thumb_path,
                                                   j.description,j.tags,j.is_dynamic,j.units,j.photo_path,
                                                   j.lib_symbol_id,j.domain,
                                                   (SELECT p.symbol_id FROM proj.project_items p
                                                     WHERE p.project_id=$p AND p.block_id=j.block_id),
                                                   (SELECT b.source_path FROM main.blocks b WHERE b.id=j.block_id)
                                            FROM proj.job_blocks j WHERE j.block_id=$b;";
                        cmd.Parameters.AddWithValue("$p", projectId);
                        cmd.Parameters.AddWithValue("$b", blockId);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            if (r.Read()) def = ReadJobBlockRow(r, itemsDir);
                    }
                    // Returning inside the using still closes the connection and runs the finally.
                    if (def == null) return null;

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT field,value FROM proj.job_block_attrs WHERE block_id=$b;";
                        cmd.Parameters.AddWithValue("$b", blockId);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                                def.Attrs[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                    }
                }
                return def;
            }
            finally
            {
                _jobCopyDepth--;
            }
        }

        /// <summary>
        /// Returns only the project's copies, through GetJobBlocks, with no library blocks mixed
        /// in.
        /// </summary>
        public static List<BlockDef> BlocksJobFirst()
        {
            return GetJobBlocks();
        }

        /// <summary>
        /// Checks the cached id set first, so a block with no copy costs no query. Otherwise it
        /// returns the full copy from GetJobBlock.
        /// </summary>
        public static BlockDef BlockJobFirst(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            // IsJobCopy answers false on a read error as well, so that case also returns null
            // here.
            if (!IsJobCopy(blockId)) return null;
            return GetJobBlock(blockId);
        }

        /// <summary>The source drawing to insert for <paramref name="def"/>: the project's copy when it
        /// exists, else a rooted path, else the library's file when no project is open.</summary>
        public static string ResolveSource(BlockDef def)
        {
            if (def == null) return null;
            try
            {
                // A copied file that exists on disk wins. An error while checking is only noted,
                // and the code falls through to the path rules below.
                if (!string.IsNullOrEmpty(def.SourceAbsPath) && File.Exists(def.SourceAbsPath))
                    return def.SourceAbsPath;
            }
            catch (Exception e) { Fault.Note("Db.ResolveSource — the project's copy could not be checked", e); }

            if (string.IsNullOrEmpty(def.SourceRelPath)) return null;
            // A rooted path is returned as it is, without checking that the file exists.
            if (Path.IsPathRooted(def.SourceRelPath)) return def.SourceRelPath;
            // With a project open, a relative path is not resolved against the library. The
            // missing file is noted and null is returned. For example, a copy whose file was
            // deleted yields null, not the library's drawing.
            if (ScopeId().Length > 0)
            {
                NoteMissingFile(def);
                return null;
            }
            // Only when no project is open is the relative path resolved under LibraryHome.
            return LibraryHome.Full(def.SourceRelPath);
        }

        // ---------------------------------------------------------------------------------
        // The project copy's memo
        // ---------------------------------------------------------------------------------

        static HashSet<string> CopyIds()
        {
            string projectId = ScopeId();
            int gen;
            lock (CopyLock)
            {
                // The cached set is reused only while it belongs to the same project id. Otherwise
                // it is rebuilt.
                if (_copyIds != null && string.Equals(_copyPid, projectId, StringComparison.Ordinal))
                    return _copyIds;
                // The generation is taken under the lock before the read. The check below can then
                // tell whether the memo was reset while the query ran.
                gen = _copyGen;
            }

            // Ids are compared case-insensitively, so "Bench" and "bench" count as the same copy.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no project open, an empty set is returned and nothing is cached.
            if (projectId.Length == 0) return ids;

            _jobCopyDepth++;
            try
            {
                using (SqliteConnection conn = Open())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT block_id FROM proj.job_blocks;";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            if (!r.IsDBNull(0)) ids.Add(r.GetString(0));
                }
            }
            finally
            {
                _jobCopyDepth--;
            }

            lock (CopyLock)
            {
                // If _copyGen changed during the read, the result is returned to this caller but
                // not stored, since it may already be stale.
                if (gen != _copyGen) return ids;
                // Moving to a new project drops the property, description and symbol memos of the
                // old one before the new id set is stored.
                if (!string.Equals(_copyPid, projectId, StringComparison.Ordinal))
                {
                    _copyPid = projectId;
                    _copyProps = null;
                    _copyDesc = null;
                    _copySyms = null;
                }
                _copyIds = ids;
            }
            return ids;
        }

        static Dictionary<string, Dictionary<string, string>> CopyProps(out Dictionary<string, string> desc)
        {
            string projectId = ScopeId();
            int gen;
            lock (CopyLock)
            {
                // Properties and descriptions are cached as a pair, so a hit needs both to be
                // present.
                if (_copyProps != null && _copyDesc != null && string.Equals(_copyPid, projectId, StringComparison.Ordinal))
                {
                    desc = _copyDesc;
                    return _copyProps;
                }
                gen = _copyGen;
            }

            var props = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // desc is set before any early return, so callers always get a non-null dictionary,
            // even with no project open.
            desc = descriptions;
            if (projectId.Length == 0) return props;

            _jobCopyDepth++;
            try
            {
                using (SqliteConnection conn = Open())
                {
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT block_id,field,value FROM proj.job_block_props;";
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                string id = r.GetString(0);
                                Dictionary<string, string> fields;
                                if (!props.TryGetValue(id, out fields))
                                {
                                    fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    props[id] = fields;
                                }
                                // A NULL value is stored as "", and field names are matched
                                // case-insensitively within each block.
                                fields[r.GetString(1)] = r.IsDBNull(2) ? "" : r.GetString(2);
                            }
                    }
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // COALESCE makes a copy with no description map to "", not be missing from
                        // the map.
                        cmd.CommandText = "SELECT block_id, COALESCE(description,'') FROM proj.job_blocks;";
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                                descriptions[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                    }
                }
            }
            finally
            {
                _jobCopyDepth--;
            }

            lock (CopyLock)
            {
                // Same generation check as in CopyIds: a read that overlapped a reset is returned
                // but not cached.
                if (gen != _copyGen) return props;
                if (!string.Equals(_copyPid, projectId, StringComparison.Ordinal))
                {
                    _copyPid = projectId;
                    _copyIds = null;
                    _copySyms = null;
                }
                _copyProps = props;
                _copyDesc = descriptions;
            }
            return props;
        }

        static Dictionary<string, string> JobCopyProps(string blockId)
        {
            // The fields are copied into a new dictionary, so callers can change the result
            // without touching the shared memo.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(blockId)) return result;
            Dictionary<string, string> desc, fields;
            if (CopyProps(out desc).TryGetValue(blockId, out fields))
                foreach (KeyValuePair<string, string> kv in fields)
                    result[kv.Key] = kv.Value;
            return result;
        }

        /// <summary>
        /// Returns null when the project holds no copy of the block, and "" when the copy has no
        /// description.
        /// </summary>
        static string JobCopyDescription(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            Dictionary<string, string> desc;
            CopyProps(out desc);
            string description;
            if (!desc.TryGetValue(blockId, out description)) return null;
            return description;
        }

        // ---------------------------------------------------------------------------------
        // Writing the project copy's properties
        // ---------------------------------------------------------------------------------

        static void WriteJobCopyProps(string blockId, Dictionary<string, string> values, string description, bool setDescription)
        {
            using (SqliteConnection conn = Open())
            {
                Exec(conn, "BEGIN IMMEDIATE;");
                try
                {
                    if (values != null)
                    {
                        foreach (KeyValuePair<string, string> kv in values)
                        {
                            // Entries with a null key are skipped. Values are trimmed and null
                            // becomes "", so " 2 m " is stored as "2 m".
                            if (kv.Key == null) continue;
                            // The upsert relies on a unique (block_id, field) key. An existing
                            // field has its value replaced; a new one is inserted.
                            ExecParam(conn, @"INSERT INTO proj.job_block_props(block_id,field,value) VALUES($b,$f,$v)
                                           ON CONFLICT(block_id,field) DO UPDATE SET value=$v;",
                                new string[] { "$b", blockId, "$f", kv.Key, "$v", (kv.Value ?? "").Trim() });
                        }
                    }
                    // setDescription, not a null description, decides whether to write. When set,
                    // null clears the description to "".
                    if (setDescription)
                        ExecParam(conn, "UPDATE proj.job_blocks SET description=$d WHERE block_id=$b;",
                            new string[] { "$b", blockId, "$d", description ?? "" });
                    Exec(conn, "COMMIT;");
                }
                catch
                {
                    try { Exec(conn, "ROLLBACK;"); } catch { }
                    throw;
                }
            }
            // The memos are cleared only after the commit. If the write throws, it rolls back and
            // the memos are left as they were.
            InvalidateJobCopies();
        }

        static void DeleteJobCopyProp(string blockId, string field)
        {
            // A single DELETE needs no explicit transaction. Deleting a field that does not exist
            // changes nothing, but the memos are still cleared.
            using (SqliteConnection conn = Open())
                ExecParam(conn, "DELETE FROM proj.job_block_props WHERE block_id=$b AND field=$f;", new string[] { "$b", blockId, "$f", field });
            InvalidateJobCopies();
        }
    }
}
