using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>LandscapeSuite's SQLite data layer.</summary>
    public static partial class Db
    {
        #region Items inside a single project — snapshot and restore
        // A copy of one item, or of one of its variants, taken out of the open project and put
        // back into it. Each table is read as it stands: every line linked to the item is kept
        // with all of its columns and written back just as it was, so a column added to a
        // table later is carried without a list of columns to keep up to date.

        // Library items on the project's plan that have no copy of their own in the project,
        // with the name each one points at.
        public static List<MissingCopy> MembersWithoutCopy()
        {
            var out_ = new List<MissingCopy>();
            // An empty scope id means no project is open, so the result is an empty list rather
            // than a failure.
            if (ScopeId().Length == 0) return out_;
            try
            {
                var copies = CopyIds();
                foreach (var id in GetJobItems())
                {
                    // Items that already have a project copy are skipped, as are blank ids.
                    if (string.IsNullOrEmpty(id) || copies.Contains(id)) continue;
                    var b = LibraryItem(id);
                    out_.Add(new MissingCopy {
                        BlockId  = id,
                        InLibrary= b != null,
                        Name     = b != null && !string.IsNullOrWhiteSpace(b.Name) ? b.Name.Trim()
                                 : "an item no longer in the library" });
                }
                // Sorted by display name ignoring case. An item missing from the library sorts
                // under its fallback label.
                out_.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { Fault.Note("Db.MembersWithoutCopy — the project's list was not checked", ex); }
            return out_;
        }

        // Gives each of those the project's own copy of it, through the same copy the project
        // makes of an item it takes fresh from the library, and counts the ones that were taken.
        public static int TakeMissingCopies(IEnumerable<string> blockIds)
        {
            int taken = 0;
            if (blockIds == null || ScopeId().Length == 0) return 0;
            foreach (var id in blockIds)
                if (!string.IsNullOrEmpty(id) && !IsJobCopy(id) && CopyItemIntoJob(id, false))
                    taken++;
            return taken;
        }
        public static BlockDef ItemInScope(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            // When a project is open, the project's copy is looked up first. With no project open,
            // only the library is used.
            return ScopeId().Length > 0 ? BlockJobFirst(blockId) : LibraryItem(blockId);
        }

        // The codes one project assigns to the items on its plan, read from that project's own
        // file without opening it for writing; nothing is given when the file cannot be found.
        public static ProjectCodes PeekProjectCodes(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return null;
            string file;
            // When the file cannot be found, the result is null rather than an exception, so the
            // hover card shows no code.
            try { file = LiveFileOf(pid); } catch { return null; }
            return PeekProjectCodesAt(pid, file);
        }

        // The same, for a project file that was already found. A file whose project id is not
        // the one asked for is not read.
        public static ProjectCodes PeekProjectCodesAt(string pid, string file)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            var pc = new ProjectCodes { ProjectId = pid };
            try
            {
                // The file is opened read-only with a one-second busy timeout and no pooling, so a
                // hover card never writes to another project's file and the handle closes with the
                // using block.
                using (var conn = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Default Timeout=1;Pooling=False"))
                {
                    conn.Open();
                    string id = null, code = null, name = null;
                    try { using (var m = conn.CreateCommand()) {
                        m.CommandText = "SELECT key, value FROM meta WHERE key IN ('project_id','project_code','project_name');";
                        using (var r = m.ExecuteReader())
                            while (r.Read()) {
                                string k = r.IsDBNull(0)?"":r.GetString(0), v = r.IsDBNull(1)?"":r.GetString(1);
                                if (k=="project_id") id=v; else if (k=="project_code") code=v; else if (k=="project_name") name=v;
                            }
                    } } catch {}
                    // A file that names a different project id is rejected. A file with no id, or
                    // whose meta table could not be read, is still accepted.
                    if (!string.IsNullOrWhiteSpace(id) && !string.Equals(id.Trim(), pid, StringComparison.Ordinal))
                        return null;
                    // The code labels the project; where none is written, the name stands in.
                    pc.Label = !string.IsNullOrWhiteSpace(code) ? code.Trim() : (name ?? "").Trim();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT block_id, variant_key, code, retired_utc FROM project_codes WHERE project_id=$p;";
                        cmd.Parameters.AddWithValue("$p", pid);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                pc.Add(r.IsDBNull(0)?null:r.GetString(0), r.IsDBNull(1)?"":r.GetString(1),
                                       r.IsDBNull(2)?null:r.GetString(2), !r.IsDBNull(3) && r.GetString(3).Trim().Length > 0);
                    }
                    // The code overrides the project keeps in its settings.
                    try { using (var cmd = conn.CreateCommand()) {
                        // The ESCAPE clause makes the underscore literal, so only keys that begin
                        // with "codeov_" are matched.
                        cmd.CommandText = "SELECT key, value FROM settings WHERE key LIKE 'codeov\\_%' ESCAPE '\\';";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) pc.AddSetting(r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1));
                    } } catch {}
                }
            } catch (Exception ex) { NoteOnce("Db.PeekProjectCodes — a project's own file could not be read for the hover card; it shows no code", ex); return null; }
            return pc;
        }

        // A project's label from the registry: its code, or its name where it has none.
        public static string RegistryLabelOf(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return null;
            try
            {
                foreach (var p in GetProjects())
                    if (p != null && p.Id == pid) return string.IsNullOrWhiteSpace(p.Code) ? p.Name : p.Code;
            }
            catch { }
            return null;
        }

        // Where a project keeps its copies of the items, worked out from its file without
        // creating anything.
        internal static string ItemsDirForPeek(string pid, string file)
        {
            try
            {
                if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(file)) return null;
                // A one-file project keeps its items in its own folder. Otherwise the folder is
                // "<stem>.Items" next to the linked project file, falling back to the given file.
                // For example, C:\p\Park.lsp gives C:\p\Park.Items.
                if (MetaByPath(file, "one_file") == "1")
                    return OneFileItemsDir(pid);
                var linked = ProjectFileOf(pid) ?? file;
                var dir = Path.GetDirectoryName(linked);
                var stem = Path.GetFileNameWithoutExtension(linked);
                return string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem) ? null : Path.Combine(dir, stem + ".Items");
            }
            catch { return null; }
        }
        // How an item of a project is set to show — its own line, attributes and properties,
        // its lights, the symbols they use and its build-ups — read only.
        public static ProjectItemPeek PeekProjectItem(string pid, string itemId)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(itemId)) return null;
            string file;
            try { file = LiveFileOf(pid); } catch { return null; }
            return PeekProjectItemAt(pid, file, ItemsDirForPeek(pid, file), itemId);
        }
        // The item of a project whose file and Items folder were already found.
        public static ProjectItemPeek PeekProjectItemAt(string pid, string file, string itemsDir, string itemId)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            var pk = new ProjectItemPeek { ProjectId = pid, ItemId = itemId };
            try
            {
                using (var conn = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Default Timeout=1;Pooling=False"))
                {
                    conn.Open();
                    string owner0 = null;
                    try { owner0 = ScalarTextParam(conn, "SELECT value FROM meta WHERE key=$k;", "$k", "project_id"); }
                    catch { /* no owning id to check */ }
                    if (!string.IsNullOrWhiteSpace(owner0) && !string.Equals(owner0.Trim(), pid, StringComparison.Ordinal))
                        return null;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText =
                            "SELECT j.block_id,j.category_id,j.name,j.source_path,j.thumb_path,\r\n" +
                            "                                                   j.description,j.tags,j.is_dynamic,j.units,j.photo_path,\r\n" +
                            "                                                   j.lib_symbol_id,j.domain,\r\n" +
                            "                                                   (SELECT p.symbol_id FROM project_items p\r\n" +
                            "                                                     WHERE p.project_id=$p AND p.block_id=j.block_id),\r\n" +
                            "                                                   NULL\r\n" +
                            "                                            FROM job_blocks j WHERE j.block_id=$b;";
                        cmd.Parameters.AddWithValue("$p", pid);
                        cmd.Parameters.AddWithValue("$b", itemId);
                        using (var r = cmd.ExecuteReader())
                            if (r.Read()) pk.Def = ReadJobBlockRow(r, itemsDir);
                    }
                    // An item with no job_blocks line returns a peek with no Def instead of null,
                    // so the caller can tell a readable file from a missing item.
                    if (pk.Def == null) return pk;
                    Rows(conn, "SELECT field,value FROM job_block_attrs WHERE block_id=$b;", itemId,
                        r => pk.Def.Attrs[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1));
                    Rows(conn, "SELECT field,value FROM job_block_props WHERE block_id=$b;", itemId,
                        r => pk.Props[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1));
                    var own = new Dictionary<string, string>(StringComparer.Ordinal);
                    try { using (var cmd = conn.CreateCommand())
                        { cmd.CommandText =
                            "SELECT key,value FROM settings WHERE key=$a OR key=$pat\r\n" +
                            "                                                OR key LIKE 'pj\\_lvedit\\_%' ESCAPE '\\' OR key LIKE 'pj\\_varsym\\_%' ESCAPE '\\';";
                          cmd.Parameters.AddWithValue("$a", JobAddKey + itemId);
                          cmd.Parameters.AddWithValue("$pat", "hs_variant_code_pattern");
                          using (var r = cmd.ExecuteReader()) while (r.Read())
                            if (!r.IsDBNull(0)) own[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                    } } catch { /* no own values */ }
                    string pat;
                    if (own.TryGetValue("hs_variant_code_pattern", out pat) && !string.IsNullOrWhiteSpace(pat))
                        pk.VariantPattern = pat.Trim();
                    // Its lights, then the ones added to it, then what was changed on each
                    try { Rows(conn, "SELECT id,code,label,wattage,cct,beam,sort,IFNULL(symbol_id,''),height_mm\r\n                                  FROM job_light_variants WHERE block_id=$b ORDER BY sort, code;", itemId,
                        r => pk.Lights.Add(new LightVariant {
                            Id=r.GetString(0), BlockId=itemId, Code=S(r,1), Label=S(r,2), Wattage=S(r,3), Cct=S(r,4), Beam=S(r,5), Sort=r.IsDBNull(6)?0:r.GetInt32(6),
                            SymbolId=S(r,7), HeightMm = r.IsDBNull(8) ? (double?)null : r.GetDouble(8) })); }
                    catch { /* no light table in this file */ }
                    string adds;
                    // Added lights are appended after the table's lights. Edits and symbol marks
                    // are then applied to both kinds.
                    if (own.TryGetValue(JobAddKey + itemId, out adds)) pk.Lights.AddRange(JobAddsFrom(itemId, adds));
                    foreach (var l in pk.Lights)
                    {
                        if (l == null || string.IsNullOrEmpty(l.Id)) continue;
                        string ed;
                        if (own.TryGetValue(JobEditKey + l.Id, out ed)) ApplyJobEditFrom(l, ed);
                        string mark;
                        if (own.TryGetValue(VarSymKey + l.Id, out mark) && !string.IsNullOrEmpty(mark)) pk.Marks[l.Id] = mark;
                    }
                    // The project's own copies of the symbols
                    try { using (var cmd = conn.CreateCommand()) { cmd.CommandText =
                        "SELECT id,category_id,name,source_path,units,\r\n" +
                        "                    is_dynamic,thumb_path,is_default,sort,kind,hatch_pattern,\r\n" +
                        "                    hatch_scale,hatch_angle,hatch_color,\r\n" +
                        "                    linear_linetype,linear_width,linear_color,linear_ltscale FROM job_symbols;";
                        using (var r = cmd.ExecuteReader()) while (r.Read()) {
                            var s = ReadSymbolRaw(r);
                            // Only paths inside Items are resolved against the project's folder.
                            // The thumbnail is always resolved.
                            if (IsItemsPath(s.SourceRelPath)) s.SourceRelPath = ResolveJobPath(itemsDir, s.SourceRelPath, false);
                            s.ThumbPath = ResolveJobPath(itemsDir, s.ThumbPath, true);
                            pk.Symbols[s.Id] = s; } } }
                    catch { /* fall back to the library's */ }
                    // The project's own build-up layers for the item, grouped per variant.
                    try
                    {
                        var keys = new List<string>();
                        // A null variant key is read as "", so the item's base build-up is stored
                        // under the empty key.
                        Rows(conn, "SELECT DISTINCT variant_key FROM variant_layers WHERE block_id=$b AND project_id=$p;",
                             itemId, r => keys.Add(r.IsDBNull(0) ? "" : r.GetString(0)), pid);
                        foreach (var key in keys)
                        {
                            var ls = new List<BuildUpLayer>();
                            ReadLayers(conn, itemId, key, pid, ls);
                            if (ls.Count > 0) pk.BuildUps[key] = GroupBuildUps(ls);
                        }
                    }
                    catch { /* no build-ups where they cannot be asked */ }
                }
            }
            catch (Exception ex) { NoteOnce("Db.PeekProjectItem — a project's own copy of an item could not be read for the hover card; it shows only the drawing", ex); return null; }
            return pk;
        }

        // Runs a select bound to the item (and optionally the project) and hands each row on.
        private static void Rows(SqliteConnection c, string sql, string itemId, Action<SqliteDataReader> each,
                                 string pid = null)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$b", itemId);
                // $p is bound only when a project id is given. A query that uses $p without one
                // would fail.
                if (pid != null) cmd.Parameters.AddWithValue("$p", pid);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) each(r);
            }
        }
        public static JobSnapshot SnapshotJobItem(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) throw new ArgumentException("No item was named.");
            EnsureCreated();
            var pid = ScopeId();
            if (pid.Length == 0) throw new InvalidOperationException("No project is open.");
            var s = new JobSnapshot { ProjectId = pid, BlockId = blockId };
            // _jobCopyDepth is raised for the whole snapshot and lowered in finally, so it stays
            // balanced even when reading throws.
            _jobCopyDepth++;
            try
            {
                // Whether the item is on the plan list and on the taken-off list is recorded
                // before any rows, so restore can put it back in both places exactly as it was.
                s.OnList  = GetJobItems().Contains(blockId);
                s.WasOff  = JobItemsOff().Contains(blockId);
                KeepOwnLines(s);

                List<string> syms = new List<string>();
                string itemsDir;
                using (var conn = Open())
                {
                    // the item's own lines in the project's tables
                    foreach (var table in JobCopyRowTables)
                        KeepRows(conn, s, "proj." + table, "block_id=$b", "$b", blockId);
                    // its variants — the project's own and the shared ones
                    KeepRows(conn, s, "block_variants",
                        "block_id=$b AND (COALESCE(project_id,'')=$p OR COALESCE(project_id,'')='')",
                        "$b", blockId, "$p", pid);
                    // what this project holds for it: hatches, codes, layers, build-ups and its item line
                    foreach (var table in new[] { "project_hatches", "project_codes", "variant_layers", "block_build_ups", "project_items" })
                        KeepRows(conn, s, table, "project_id=$p AND block_id=$b", "$p", pid, "$b", blockId);
                    // its code overrides in settings, for the item and for each of its variants
                    var ov = CodeOverrideKey(blockId, "");
                    // This keeps the item's own override key plus every key beginning with that
                    // key followed by "_v", which are the per-variant overrides. substr is used
                    // instead of LIKE so that underscores in ids are not treated as wildcards.
                    KeepRows(conn, s, "proj.settings", "key=$k OR substr(key,1,length($pre))=$pre",
                             "$k", ov, "$pre", ov + "_v");
                    // the symbol set for each of its lights, keyed by the light
                    foreach (var vid in IdsOn(conn, "SELECT id FROM proj.job_light_variants WHERE block_id=$b;", "$b", blockId))
                        KeepRows(conn, s, "proj.settings", "key=$k", "$k", VarSymKey + vid);
                    // and the project's copies of the symbols it uses
                    syms = IdsOn(conn,
                        "SELECT j.id FROM proj.job_symbols j\r\n" +
                        "                          WHERE j.id IN (SELECT lib_symbol_id FROM proj.job_blocks WHERE block_id=$b\r\n" +
                        "                                         UNION SELECT symbol_id FROM project_items WHERE project_id=$p AND block_id=$b\r\n" +
                        "                                         UNION SELECT st.value FROM proj.settings st\r\n" +
                        "                                               WHERE st.key IN (SELECT 'pj_varsym_' || v.id FROM proj.job_light_variants v\r\n" +
                        "                                                                WHERE v.block_id=$b));", "$b", blockId, "$p", pid);
                    foreach (var sid in syms)
                        KeepRows(conn, s, ProjSyms, "id=$i", "$i", sid);
                }
                // the files of the item and of its symbols in the project's Items folder, if it exists
                itemsDir = JobItemsDirNoCreate();
                if (itemsDir != null)
                {
                    s.ItemDir = SafeName(blockId);
                    KeepFiles(s, itemsDir, s.ItemDir);
                    // The symbols' files sit under the symbols folder in Items, one folder per
                    // symbol id.
                    foreach (var sid in syms) KeepFiles(s, itemsDir, Path.Combine(ItemsSymbolsFolder, SafeName(sid)));
                }
                return s;
            }
            finally { _jobCopyDepth--; }
        }

        // One variant of an item in the open project: its variant line, its hatches, codes,
        // layers and build-ups in this project, its code override and its own lines. No files
        // are kept.
        public static JobSnapshot SnapshotVariant(string blockId, string variantKey)
        {
            if (string.IsNullOrEmpty(blockId))  throw new ArgumentException("No item was named.");
            if (string.IsNullOrEmpty(variantKey)) throw new ArgumentException("No variant was named.");
            EnsureCreated();
            var pid = ScopeId();
            if (pid.Length == 0) throw new InvalidOperationException("No project is open.");
            var s = new JobSnapshot { ProjectId = pid, BlockId = blockId, VariantKey = variantKey };
            _jobCopyDepth++;
            try
            {
                KeepOwnLines(s);
                using (var conn = Open())
                {
                    KeepRows(conn, s, "block_variants",
                        "block_id=$b AND variant_key=$vk AND (COALESCE(project_id,'')=$p OR COALESCE(project_id,'')='')",
                        "$b", blockId, "$vk", variantKey, "$p", pid);
                    foreach (var table in new[] { "project_hatches", "project_codes" })
                        KeepRows(conn, s, table, "project_id=$p AND block_id=$b AND variant_key=$vk",
                                 "$p", pid, "$b", blockId, "$vk", variantKey);
                    // the project's own layers and build-up for this variant
                    foreach (var table in new[] { "variant_layers", "block_build_ups" })
                        KeepRows(conn, s, table, "project_id=$p AND block_id=$b AND variant_key=$vk",
                                 "$p", pid, "$b", blockId, "$vk", variantKey);
                    KeepRows(conn, s, "proj.settings", "key=$k", "$k", CodeOverrideKey(blockId, variantKey));
                }
                return s;
            }
            finally { _jobCopyDepth--; }
        }
        public static void RestoreSnapshot(JobSnapshot s)
        {
            if (s == null) throw new ArgumentNullException("s");
            EnsureCreated();
            // A snapshot only goes back onto the project it came from, compared ordinally.
            if (!string.Equals(ScopeId(), s.ProjectId, StringComparison.Ordinal))
                throw new InvalidOperationException("Another project is open now — it goes back only on the project it was taken off.");
            GuardWrite();
            _jobCopyDepth++;
            try
            {
                // Files are written back before the transaction opens. If the database part then
                // fails, the files already written stay in place. The Items folder is only asked
                // for, and possibly made, when there are files to restore.
                var jobDir = s.Files.Count > 0 ? JobItemsDir() : null;
                if (s.Files.Count > 0 && jobDir == null) throw new InvalidOperationException("The project's Items folder could not be made — nothing was put back.");
                foreach (var f in s.Files) WriteBack(jobDir, f);

                string newList = null, newOff = null, newOwn = null;
                bool listChanged = false, offChanged = false;
                // the item goes back on the plan's list and the taken-off list exactly as it was on them
                if (s.IsItem)
                {
                    // Relined removes every line matching the id and puts back the id only if the
                    // item was on the list when it was taken. The returned flag means the setting
                    // is only rewritten when its text actually changes.
                    listChanged = Relined(GetSetting(JobItemsKey),    l => SameId(l, s.BlockId), s.OnList ? new List<string> { s.BlockId } : new List<string>(), out newList);
                    offChanged  = Relined(GetSetting(JobItemsOffKey), l => SameId(l, s.BlockId), s.WasOff ? new List<string> { s.BlockId } : new List<string>(), out newOff);
                }
                // its own value lines come back with it
                bool ownChanged = Relined(GetSetting(OwnValsKey), l => OwnLineIsTheirs(s, l), s.OwnLines, out newOwn);
                using (var conn = Open())
                {
                    // BEGIN IMMEDIATE takes the write lock before the first delete. The row
                    // replacements and the three list settings then commit together or roll back
                    // together.
                    Exec(conn, "BEGIN IMMEDIATE;");
                    try
                    {
                        foreach (var rs in s.Rows) PutRows(conn, rs);
                        if (listChanged) PutProjSetting(conn, JobItemsKey, newList);
                        if (offChanged)  PutProjSetting(conn, JobItemsOffKey, newOff);
                        if (ownChanged)  PutProjSetting(conn, OwnValsKey, newOwn);
                        Exec(conn, "COMMIT;");
                    }
                    catch { try { Exec(conn, "ROLLBACK;"); } catch { } throw; }
                }
                // Runs after the commit, so a failed database restore never prunes the item's
                // folder.
                if (s.IsItem && s.ItemDir != null) PruneItemDir(s);
            }
            finally { _jobCopyDepth--; InvalidateJobCopies(); DropProjSet(); InvalidateOwnColumns(); CountEngine.VariantMapChanged(); }
        }

        // A table's lines that belong to what is being taken, kept just as they stand, every
        // column with them — so a column added to the table later is carried all the same,
        // rather than looked for in a list that would then be out of date.
        private static void KeepRows(SqliteConnection c, JobSnapshot s, string table, string where, params string[] args)
        {
            var rs = new SnapRows { Table = table, Where = where, Args = args };
            try
            {
                using (var cmd = c.CreateCommand())
                {
                    // The table and filter text are joined into the SQL, while only the values are
                    // bound. The where text and its arguments are stored on the SnapRows, so
                    // PutRows deletes exactly the set that was read here.
                    cmd.CommandText = "SELECT * FROM " + table + " WHERE " + where + ";";
                    // Arguments come in name/value pairs, for example "$b", id, "$p", pid. A
                    // trailing name with no value is ignored.
                    for (int i = 0; i + 1 < args.Length; i += 2) cmd.Parameters.AddWithValue(args[i], args[i + 1] ?? (object)DBNull.Value);
                    using (var r = cmd.ExecuteReader())
                    {
                        for (int i = 0; i < r.FieldCount; i++) rs.Columns.Add(r.GetName(i));
                        while (r.Read())
                        {
                            var row = new object[r.FieldCount];
                            for (int i = 0; i < r.FieldCount; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                            rs.Values.Add(row);
                        }
                    }
                }
            }
            catch (SqliteException ex) { if (!NoSuchThing(ex)) throw; return; }   // an older file without this table: nothing to keep
            s.Rows.Add(rs);
        }

        // Whatever lines match now are replaced with the ones that were kept — so a line
        // gained since the snapshot is gone, and one removed since comes back.
        private static void PutRows(SqliteConnection c, SnapRows rs)
        {
            // Every line the snapshot's filter matches now is deleted first, then the kept lines
            // are inserted, all inside the caller's transaction. A line added since the snapshot
            // is dropped and one removed since comes back. When no lines were kept the table is
            // only emptied for that filter, which is how an item that had nothing there goes back
            // to having nothing.
            ExecParam(c, "DELETE FROM " + rs.Table + " WHERE " + rs.Where + ";", rs.Args);
            // With no kept lines, or a table that gave no column names, there is nothing to insert
            // after the delete.
            if (rs.Values.Count == 0 || rs.Columns.Count == 0) return;
            var cols = new System.Text.StringBuilder();
            var vals = new System.Text.StringBuilder();
            for (int i = 0; i < rs.Columns.Count; i++)
            {
                if (i > 0) { cols.Append(','); vals.Append(','); }
                cols.Append(Quote(rs.Columns[i]));
                vals.Append("$v").Append(i);
            }
            // One INSERT text serves every kept line, with parameters $v0, $v1 and so on in column
            // order. For three columns that is "(a,b,c) VALUES($v0,$v1,$v2)". Column names are
            // quoted because they come from the table itself.
            var sql = "INSERT INTO " + rs.Table + "(" + cols + ") VALUES(" + vals + ");";
            foreach (var row in rs.Values)
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // A kept null goes back as DBNull, so a null column is restored as null rather
                    // than being left to the column's default.
                    for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("$v" + i, row[i] ?? (object)DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        private static void PutProjSetting(SqliteConnection c, string key, string value)
        {
            // This is an upsert on key. A null value is stored as an empty string.
            ExecParam(c,
                "INSERT INTO proj.settings(key,value) VALUES($k,$v)\r\n" +
                "                           ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", key, "$v", value ?? "" });
        }
        private static List<string> IdsOn(SqliteConnection c, string sql, params string[] args)
        {
            var res = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i + 1 < args.Length; i += 2) cmd.Parameters.AddWithValue(args[i], args[i + 1] ?? (object)DBNull.Value);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0)) { var x = Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture); if (!string.IsNullOrEmpty(x) && !res.Contains(x)) res.Add(x); }
            }
            return res;
        }
        private static void KeepOwnLines(JobSnapshot s)
        {
            var v = GetSetting(OwnValsKey);
            if (string.IsNullOrEmpty(v)) return;
            // Lines are split on '\n' only, and empty lines are skipped.
            foreach (var line in v.Split('\n'))
                if (line.Length > 0 && OwnLineIsTheirs(s, line)) s.OwnLines.Add(line);
        }
        private static bool OwnLineIsTheirs(JobSnapshot s, string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            int t = line.IndexOf('\t');
            // The owner is the text before the first tab, or the whole line when it has no tab.
            var owner = (t < 0 ? line : line.Substring(0, t)).Trim();
            if (owner.Length == 0) return false;
            // For a variant snapshot the owner must equal the variant's owner string exactly. For
            // an item snapshot, the item id or any owner that starts with the id followed by "|"
            // counts, so the variants' lines come along with it. Both comparisons ignore case.
            if (!s.IsItem) return string.Equals(owner, OwnOwner(s.BlockId, s.VariantKey), StringComparison.OrdinalIgnoreCase);
            return string.Equals(owner, s.BlockId, StringComparison.OrdinalIgnoreCase)
                || owner.StartsWith(s.BlockId + "|", StringComparison.OrdinalIgnoreCase);
        }
        // One id in a plain id list, the way the running order holds them.
        private static bool SameId(string line, string id)
        {
            return string.Equals((line ?? "").Trim(), id, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
