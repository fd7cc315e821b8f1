/*
 * Reads and writes per-block library data in SQLite under two scopes: app-wide rows
 * (block_hatches, or block_variants rows whose project_id is NULL or empty) and rows keyed to the
 * project id that ScopeId returns, where an empty id means no project is open. Public methods call
 * EnsureCreated, then open a connection with Open and dispose it before returning, so no
 * connection state is carried between calls. Variant lists feed the checks and the tile grid,
 * hatch allocations and paper spacing are read and set per slot, and plant cards are upserted in
 * one transaction. ReadPaperTier and SetBlockHatchPaper rely on the paper_mm and paper_typed
 * columns that HatchPaperStep and HatchPaperTypedStep add. The display lookups, GetVariantCounts
 * and ProjectHatchPairs, catch faults and note them through Fault.Note instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
public static partial class Db
{
/// <summary>The block ids a project has made any mark on: its hatches,
/// its own declared variants and its placed items.</summary>
public static List<string> ProjectBlockIds(string projectId)
{
    EnsureCreated();
    var ids = new List<string>();
    // EnsureCreated has already run, but a null or empty project id returns an empty list without
    // querying.
    if (string.IsNullOrEmpty(projectId)) return ids;
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        // UNION drops duplicates across the three sources. block_variants compares
        // COALESCE(project_id,'') so that a NULL id reads as empty, but with a real project id
        // only that project's own variant rows match. Placed items count only when they carry a
        // non-empty symbol_id.
        cmd.CommandText = @"SELECT DISTINCT block_id FROM project_hatches WHERE project_id=$p
                      UNION
                      SELECT DISTINCT block_id FROM block_variants
                      WHERE COALESCE(project_id,'')=$p
                      UNION
                      SELECT DISTINCT block_id FROM project_items
                      WHERE project_id=$p AND COALESCE(symbol_id,'')<>'';";
        cmd.Parameters.AddWithValue("$p", projectId);
        using (var r = cmd.ExecuteReader())
            while (r.Read()) if (!r.IsDBNull(0)) ids.Add(r.GetString(0));
    }
    return ids;
}

/// <summary>The item names a project's quote and issued snapshots call them by,
/// each item's current name.</summary>
public static List<string> ProjectItemNames(string projectId)
{
    EnsureCreated();
    var names = new List<string>();
    if (string.IsNullOrEmpty(projectId)) return names;
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        cmd.CommandText = @"SELECT DISTINCT item_key FROM boq_rates WHERE project_id=$p
                      UNION
                      SELECT DISTINCT s.item_key FROM issue_snapshots s
                        JOIN project_revisions r ON r.id = s.revision_id
                       WHERE r.project_id = $p;";
        cmd.Parameters.AddWithValue("$p", projectId);
        using (var r = cmd.ExecuteReader())
            while (r.Read()) if (!r.IsDBNull(0))
            {
                var cur = CountEngine.CurrentItemKey(r.GetString(0));
                int sep = cur.IndexOf('\u0001');
                string nm = (sep >= 0 ? cur.Substring(0, sep) : cur).Trim();
                // Different stored keys can map to one current name, so the list check keeps each
                // name once and drops blank ones.
                if (nm.Length > 0 && !names.Contains(nm)) names.Add(nm);
            }
    }
    return names;
}

/// <summary>The hatch patterns this project has used, each once.</summary>
public static List<string> ProjectPatterns(string projectId)
{
    EnsureCreated();
    var names = new List<string>();
    if (string.IsNullOrEmpty(projectId)) return names;
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        cmd.CommandText = @"SELECT DISTINCT pattern FROM project_hatches
                                    WHERE project_id=$p AND pattern IS NOT NULL;";
        cmd.Parameters.AddWithValue("$p", projectId);
        using (var r = cmd.ExecuteReader())
            while (r.Read()) if (!r.IsDBNull(0))
            {
                var pat = r.GetString(0);
                // Empty pattern strings are skipped even though NULLs are already filtered in SQL.
                if (pat.Length > 0 && !names.Contains(pat)) names.Add(pat);
            }
    }
    return names;
}

        public static void RemoveBlockVariant(string blockId, string variantKey)
        {
            EnsureCreated();
            // With a project open this deletes both the project's row and the app-wide row for the
            // key. With no project, $p is empty and both conditions match only app-wide rows. A
            // null variantKey binds as empty.
            using (var conn = Open()) ExecParam(conn,
                @"DELETE FROM block_variants
                               WHERE block_id=$b AND variant_key=$vk
                                 AND (COALESCE(project_id,'')=$p
                                      OR COALESCE(project_id,'')='');",
                "$b", blockId, "$vk", variantKey ?? "", "$p", ScopeId());
            // Runs after the delete has executed on a connection that is already disposed, so
            // CountEngine is told only once the row is gone.
            CountEngine.VariantMapChanged();
        }

/// <summary>The variants declared for a block, in the scope the checks
/// read - its project row or the app's.</summary>
public static List<string> GetDeclaredVariants(string blockId)
{
    EnsureCreated();
    var list = new List<string>();
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        // There is no DISTINCT, so a key declared both app-wide and for the open project is
        // returned twice; results are sorted by key.
        cmd.CommandText = @"SELECT variant_key FROM block_variants
                      WHERE block_id=$b
                        AND (COALESCE(project_id,'')=$p OR COALESCE(project_id,'')='')
                      ORDER BY variant_key;";
        // A null block id binds as empty and so matches only rows stored with an empty block_id.
        cmd.Parameters.AddWithValue("$b", blockId ?? "");
        cmd.Parameters.AddWithValue("$p", ScopeId());
        using (var r = cmd.ExecuteReader())
            while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
    }
    return list;
}

/// <summary>All declared variants at once, keyed by block id, in the same
/// two-place scope GetDeclaredVariants reads, over one connection.</summary>
public static Dictionary<string, List<string>> GetDeclaredVariantsAll()
{
    EnsureCreated();
    var map = new Dictionary<string, List<string>>();
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        cmd.CommandText = @"SELECT block_id, variant_key FROM block_variants
                      WHERE COALESCE(project_id,'')=$p OR COALESCE(project_id,'')=''
                      ORDER BY block_id, variant_key;";
        cmd.Parameters.AddWithValue("$p", ScopeId());
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                if (!r.IsDBNull(0) && !r.IsDBNull(1))
                {
                    List<string> keys;
                    // Rows arrive ordered by block_id, then variant_key, so each list is already
                    // sorted. Keys use the default case-sensitive comparer, unlike
                    // GetVariantCounts.
                    if (!map.TryGetValue(r.GetString(0), out keys))
                        map[r.GetString(0)] = keys = new List<string>();
                    keys.Add(r.GetString(1));
                }
    }
    return map;
}

        /// <summary>The variants a block has hatches for: the app's basic
        /// row plus this project's own rows.</summary>
        public static List<string> GetAllocatedVariants(string blockId)
        {
            EnsureCreated();
            var list = new List<string>();
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                // Only the basic ('') variant comes from the app table, while every variant of the
                // open project comes from project_hatches. UNION removes the duplicate when both
                // tiers hold the basic row, and ORDER BY sorts the combined result.
                cmd.CommandText = @"SELECT DISTINCT variant_key FROM block_hatches
                      WHERE block_id=$b AND variant_key=''
                      UNION
                      SELECT DISTINCT variant_key FROM project_hatches
                      WHERE block_id=$b AND project_id=$p
                      ORDER BY variant_key;";
                cmd.Parameters.AddWithValue("$b", blockId ?? "");
                cmd.Parameters.AddWithValue("$p", ScopeId());
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(r.IsDBNull(0)
                        ? "" : r.GetString(0));
            }
            return list;
        }

/// <summary>All of this project's non-basic hatch variants at once, keyed
/// by block id, over one connection.</summary>
public static Dictionary<string, List<string>> GetAllocatedVariantsAll()
{
    EnsureCreated();
    var map = new Dictionary<string, List<string>>();
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        // Basic allocations (NULL or empty variant) and app-wide block_hatches rows are left out,
        // so a block with only a basic allocation gets no entry.
        cmd.CommandText = @"SELECT DISTINCT block_id, variant_key FROM project_hatches
                      WHERE project_id=$p AND COALESCE(variant_key,'')<>''
                      ORDER BY block_id, variant_key;";
        cmd.Parameters.AddWithValue("$p", ScopeId());
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                if (!r.IsDBNull(0) && !r.IsDBNull(1))
                {
                    List<string> keys;
                    if (!map.TryGetValue(r.GetString(0), out keys))
                        map[r.GetString(0)] = keys = new List<string>();
                    keys.Add(r.GetString(1));
                }
    }
    return map;
}

        public static void ClearBlockHatches(string blockId, string variantKey)
        {
            EnsureCreated();
            // ScopeId must return non-null here, since pid.Length is read; an empty id selects the
            // app-table branch below.
            string pid = ScopeId();
            using (var conn = Open())
            {
                // First case: a named variant inside a project deletes only that project's rows
                // for the variant, and the app table is never touched.
                if (!string.IsNullOrEmpty(variantKey) && pid.Length > 0)
                { ExecParam(conn, @"DELETE FROM project_hatches
                                   WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                      "$p", pid, "$b", blockId, "$vk", variantKey ?? ""); return; }
                // With a project open, only its own basic allocation is cleared.
                if (pid.Length > 0)
                { ExecParam(conn, @"DELETE FROM project_hatches
                                       WHERE project_id=$p AND block_id=$b AND variant_key='';",
                              "$p", pid, "$b", blockId); return; }
                // This runs only when no project is open, so clearing the basic allocation inside
                // a project leaves the app's basic row in place.
                ExecParam(conn,
                    @"DELETE FROM block_hatches
                                   WHERE block_id=$b AND variant_key=$vk;",
                    "$b", blockId, "$vk", variantKey ?? "");
            }
        }

/// <summary>Drop a block's gallery of photographs.</summary>
public static void ClearBlockPhotos(string blockId)
{
    EnsureCreated();
    // Only the gallery rows are removed; the photo files themselves are not touched.
    using (var conn = Open()) ExecParam(conn,
        "DELETE FROM block_photos WHERE block_id=$k;", "$k", blockId);
}

/// <summary>Give a block one of its own photographs, in a stated
/// order; nothing is copied, the file stays where it is.</summary>
public static void AddBlockPhoto(string blockId, string path, int sort)
{
    // The path is converted with LibraryHome.ToStored before storing, the same conversion
    // BulkUpsertPlants uses, so the (block_id,path) conflict key matches for the same file added
    // by either route.
    path = LibraryHome.ToStored(path);
    EnsureCreated();
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        // Re-adding a path the block already has only moves it to the new sort position and does
        // not create a second row.
        cmd.CommandText =
            @"INSERT INTO block_photos(block_id,path,sort)
                                    VALUES($b,$p,$s)
                                    ON CONFLICT(block_id,path) DO UPDATE SET sort=$s;";
        cmd.Parameters.AddWithValue("$b", blockId);
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$s", sort);
        cmd.ExecuteNonQuery();
    }
}
        /// <summary>Write taxonomy cards in one transaction. Match by
        /// case-insensitive name WITHIN the category.</summary>
        public static void BulkUpsertPlants(
            List<PlantCard> cards, out int added, out int updated)
        {
            EnsureCreated();
            // Both counters are assigned before any database work, as out parameters require.
            added = 0; updated = 0;
            // Every read and write for all cards runs in this one transaction. If anything throws
            // before Commit, disposing the uncommitted transaction rolls it back and no card is
            // written.
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                // Microsoft.Data.Sqlite requires each command on a connection with an open
                // transaction to carry that transaction, so every command is built through this
                // helper.
                SqliteCommand Cmd() { var c = conn.CreateCommand();
                    c.Transaction = tx; return c; }
                foreach (var c in cards)
                {
                    string id = null;
                    using (var q = Cmd())
                    {
                        // One id per name within a category, so a category
                        // that already holds duplicates folds onto one row.
                        q.CommandText =
                            "SELECT id FROM blocks\n" +
                            "WHERE category_id=$c AND name=$n COLLATE NOCASE LIMIT 1;";
                        q.Parameters.AddWithValue("$c", c.CategoryId);
                        q.Parameters.AddWithValue("$n", c.Name);
                        var o = q.ExecuteScalar();
                        // ExecuteScalar gives null when no row matches, so a null id means the
                        // card is new.
                        id = (o == null || o == DBNull.Value)
                            ? null : (string)o;
                    }
                    if (id == null)
                    {
                        // A new block gets a fresh GUID id, a NULL source_path and units,
                        // is_dynamic 0 and a round-trip ("o") UTC timestamp. Its thumbnail and
                        // photo both take the card's stored PhotoPath, or NULL.
                        id = Guid.NewGuid().ToString();
                        using (var ins = Cmd())
                        {
                            ins.CommandText =
                                @"INSERT INTO blocks
                                (id,category_id,name,source_path,thumb_path,description,
                                 tags,is_dynamic,created_utc,units,photo_path)
                                VALUES($id,$c,$n,NULL,$th,$d,$t,0,$ts,NULL,$ph);";
                            ins.Parameters.AddWithValue("$id", id);
                            ins.Parameters.AddWithValue("$c", c.CategoryId);
                            ins.Parameters.AddWithValue("$n", c.Name);
                            ins.Parameters.AddWithValue("$th", (object)LibraryHome.ToStored(c.PhotoPath) ?? DBNull.Value);
                            ins.Parameters.AddWithValue("$d",
                                (object)c.Description ?? DBNull.Value);
                            ins.Parameters.AddWithValue("$t",
                                (object)c.Tags ?? DBNull.Value);
                            ins.Parameters.AddWithValue("$ts",
                                DateTime.UtcNow.ToString("o"));
                            ins.Parameters.AddWithValue("$ph", (object)LibraryHome.ToStored(c.PhotoPath) ?? DBNull.Value);
                            ins.ExecuteNonQuery();
                        }
                        added++;
                    }
                    else
                    {
                        using (var upd = Cmd())
                        {
                            // Name and category stay as they are. Description and tags are
                            // overwritten even with NULL, while photo and thumbnail change only
                            // when $ph binds a value, because COALESCE keeps the old path when $ph
                            // is NULL.
                            upd.CommandText =
                                @"UPDATE blocks SET
                                description=$d, tags=$t,
                                photo_path=COALESCE($ph, photo_path),
                                thumb_path=COALESCE($ph, thumb_path)
                                WHERE id=$id;";
                            upd.Parameters.AddWithValue("$id", id);
                            upd.Parameters.AddWithValue("$d",
                                (object)c.Description ?? DBNull.Value);
                            upd.Parameters.AddWithValue("$t",
                                (object)c.Tags ?? DBNull.Value);
                            upd.Parameters.AddWithValue("$ph", (object)LibraryHome.ToStored(c.PhotoPath) ?? DBNull.Value);
                            upd.ExecuteNonQuery();
                        }
                        updated++;
                    }
                    // Blank or whitespace-only property values are skipped, so they never
                    // overwrite a stored value. Others are trimmed and upserted per (block_id,
                    // field).
                    foreach (var pr in c.Props)
                        if (!string.IsNullOrWhiteSpace(pr.Value))
                        {
                            using (var up = Cmd())
                            {
                                up.CommandText =
                                    @"INSERT INTO block_props(block_id,field,value) VALUES($b,$f,$v)
                                  ON CONFLICT(block_id,field) DO UPDATE SET value=$v;";
                                up.Parameters.AddWithValue("$b", id);
                                up.Parameters.AddWithValue("$f", pr.Key);
                                up.Parameters.AddWithValue("$v", pr.Value.Trim());
                                up.ExecuteNonQuery();
                            }
                        }
                    // Numbering restarts for each card at 1. Alternate photos already stored but
                    // absent from this card keep their old rows and sort.
                    int order = 0;
                    foreach (var alt in c.AltPhotos)
                        using (var ph = Cmd())
                        {
                            ph.CommandText =
                                @"INSERT INTO block_photos(block_id,path,sort)
                                VALUES($b,$p,$s)
                                ON CONFLICT(block_id,path) DO UPDATE SET sort=$s;";
                            ph.Parameters.AddWithValue("$b", id);
                            ph.Parameters.AddWithValue("$p", LibraryHome.ToStored(alt));
                            ph.Parameters.AddWithValue("$s", ++order);
                            ph.ExecuteNonQuery();
                        }
                }
                tx.Commit();
            }
            // Runs only after a successful commit, so the block properties cache is invalidated
            // for the data just written.
            InvalidateBlockProps();
        }

        /// <summary>How many variants each block carries, in the app's scope
        /// and the open project's. A failure yields empty, naming it: the
        /// cards' counts are a display, and a dead lookup must not take the
        /// tile grid down.
        /// </summary>
        public static Dictionary<string, int> GetVariantCounts()
        {
            EnsureCreated();
            // Keys compare case-insensitively, so block ids differing only in case share one entry
            // and the later row's count replaces the earlier one.
            var counts = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var conn = Open())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        @"SELECT block_id, COUNT(*) FROM block_variants
                          WHERE COALESCE(project_id,'')=$p OR COALESCE(project_id,'')=''
                          GROUP BY block_id;";
                    cmd.Parameters.AddWithValue("$p", ScopeId());
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            if (!r.IsDBNull(0))
                                counts[r.GetString(0)] = r.GetInt32(1);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.GetVariantCounts — the cards show no counts", ex);
            }
            return counts;
        }

        internal static void HatchPaperTypedStep(SqliteConnection c)
        {
            // Whether a hatch's paper spacing was typed by hand:
            // 1 = typed; 0/NULL = not. Additive - older rows read 0.
            foreach (var tbl in new[] { "block_hatches", "project_hatches" })
            {
                try
                {
                    // Only the two literal table names from the array are concatenated into the
                    // statement. A second run throws on the existing column and the catch below
                    // swallows it, so the step can run on every start.
                    Exec(c, "ALTER TABLE " + tbl
                         + " ADD COLUMN paper_typed INTEGER DEFAULT 0;");
                }
                catch { /* the column already exists on a second run */ }
            }
        }

        internal static void HatchPaperStep(SqliteConnection c)
        {
            // A hatch's stored paper spacing. 0 = the measured (auto) size
            // for its pattern; >0 = the person's chosen spacing on the paper,
            // in mm. Additive - an older database simply reads 0 everywhere.
            foreach (var tbl in new[] { "block_hatches", "project_hatches" })
            {
                try
                {
                    // Rows that existed before this column read its DEFAULT of 0, which
                    // ReadPaperTier treats as the measured Auto size.
                    Exec(c, "ALTER TABLE " + tbl
                         + " ADD COLUMN paper_mm REAL DEFAULT 0;");
                }
                catch { /* the column already exists on a second run */ }
            }
        }

/// <summary>Read a tier's stored paper spacing into an already-built list,
/// and give each hatch the variant's module. On any fault the spacing is
/// left unread - every caller must survive the column not being there yet;
/// see HatchPaperStep.</summary>
private static void ReadPaperTier(SqliteConnection c, string projectId,
    string blockId, string variantKey, List<AllocatedHatch> list)
{
    // A null or empty list returns at once, and no module is set.
    if (list == null || list.Count == 0) return;
    // The module comes from the variant key alone and is applied before the query, so hatches keep
    // it even when the read below fails.
    double module = HatchPaper.ModuleOfKey(variantKey);
    foreach (var h in list) if (h != null) h.ModuleMm = module;
    try
    {
        using (var cmd = c.CreateCommand())
        {
            // Only a null projectId selects the app table; an empty string would query
            // project_hatches for project_id ''.
            cmd.CommandText = projectId != null
                ? "SELECT slot, paper_mm, paper_typed FROM project_hatches WHERE project_id=$p AND block_id=$b AND variant_key=$vk;"
                : "SELECT slot, paper_mm, paper_typed FROM block_hatches WHERE block_id=$b AND variant_key=$vk;";
            if (projectId != null) cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$b", blockId ?? "");
            cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                {
                    int slot = rd.GetInt32(0);
                    double mm = rd.IsDBNull(1) ? 0 : rd.GetDouble(1);
                    // The value is read through GetValue and Convert.ToInt64 rather than a typed
                    // getter, so any stored numeric form converts. NULL counts as not typed.
                    bool typed = !rd.IsDBNull(2)
                                 && Convert.ToInt64(rd.GetValue(2)) != 0;
                    foreach (var h in list)
                        if (h != null && h.Slot == slot)
                        {
                            // A spacing counts only when it was typed and is positive: typed=1
                            // with mm=0 gives PaperTyped false and PaperMm 0, and typed=0 with
                            // mm=5 also gives 0. Every hatch in the list with that slot is set,
                            // and hatches with no matching row keep their previous values.
                            h.PaperTyped = typed && mm > 0.0;
                            h.PaperMm = h.PaperTyped ? mm : 0.0;
                        }
                }
        }
    }
    catch (Exception ex)
    {
        Fault.Note("Db.ReadPaperTier — the hatches' paper spacing was not read; they draw at their scale", ex);
    }
}

/// <summary>Set a hatch cell's stored paper spacing: mm > 0 = the person's
/// chosen spacing, 0 = the measured Auto size. Into the two-tier
/// scheme - the project's own project_hatches row when a project is open,
/// else the app's own block_hatches - and nothing else.</summary>
public static void SetBlockHatchPaper(string blockId, string variantKey,
    int slot, double paperMm)
{
    // A null or empty block id returns before EnsureCreated and writes nothing.
    if (string.IsNullOrEmpty(blockId)) return;
    EnsureCreated();
    using (var conn = Open())
    {
        string pid = ScopeId();
        bool scoped = pid.Length > 0;
        // For the basic variant in a project, SeedJobHatchCopy runs first on the same connection.
        // The statement below is an UPDATE, so it changes only rows that already exist and writes
        // nothing when no row matches.
        if (scoped && string.IsNullOrEmpty(variantKey))
            SeedJobHatchCopy(conn, pid, blockId);
        using (var cmd = conn.CreateCommand())
        {
            // paper_typed marks a spacing the person typed.
            cmd.CommandText = scoped
                ? "UPDATE project_hatches SET paper_mm=$mm, paper_typed=$t WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=$s;"
                : "UPDATE block_hatches SET paper_mm=$mm, paper_typed=$t WHERE block_id=$b AND variant_key=$vk AND slot=$s;";
            // paper_typed is 1 only for a positive spacing, so setting 0 returns the cell to Auto.
            cmd.Parameters.AddWithValue("$t", paperMm > 0 ? 1 : 0);
            if (scoped) cmd.Parameters.AddWithValue("$pid", pid);
            cmd.Parameters.AddWithValue("$b", blockId);
            cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
            cmd.Parameters.AddWithValue("$s", slot);
            // mm > 0 : explicit - 0 IS the measured Auto size, not a pick.
            cmd.Parameters.AddWithValue("$mm", paperMm > 0 ? paperMm : 0.0);
            cmd.ExecuteNonQuery();
        }
    }
}
        
        /// <summary>Every background/overlay hatch pair stored for this
        /// project - or the app's block hatches when no project is open -
        /// once each, as bare pairs of {BlockId, VariantKey, Background,
        /// Overlay} over one connection. Empty on any fault, which is noted.
        /// </summary>
        public static List<LandscapeSuite.Core.HatchPickRules.Pair>
            ProjectHatchPairs()
        {
            EnsureCreated();
            // Ordinal keys built from the block id and variant joined by \x02 collect slot 0 and
            // slot 1 of one cell into a single pair.
            var map = new Dictionary<string, LandscapeSuite.Core.HatchPickRules.Pair>
                (StringComparer.Ordinal);
            try
            {
                string pid = ScopeId();
                using (var conn = Open())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = pid.Length > 0
                        ? "SELECT block_id, variant_key, slot, pattern FROM project_hatches WHERE project_id=$p AND slot IN (0,1) AND pattern IS NOT NULL AND pattern<>'';"
                        : "SELECT block_id, variant_key, slot, pattern FROM block_hatches WHERE slot IN (0,1) AND pattern IS NOT NULL AND pattern<>'';";
                    if (pid.Length > 0) cmd.Parameters.AddWithValue("$p", pid);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            // NULL block or variant values are read as "", so such rows group
                            // under an empty id.
                            string b = rd.IsDBNull(0) ? "" : rd.GetString(0);
                            string v = rd.IsDBNull(1) ? "" : rd.GetString(1);
                            string k = b + "\x02" + v;
                            LandscapeSuite.Core.HatchPickRules.Pair p;
                            if (!map.TryGetValue(k, out p))
                            {
                                p = new LandscapeSuite.Core.HatchPickRules.Pair
                                    { BlockId = b, VariantKey = v };
                                map[k] = p;
                            }
                            // Slot 0 fills Background and slot 1 fills Overlay, since only those
                            // slots are queried. A pair can end with just one of the two set when
                            // only one slot has a pattern.
                            if (rd.GetInt32(2) == 0) p.Background = rd.GetString(3);
                            else p.Overlay = rd.GetString(3);
                        }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.ProjectHatchPairs — no tile greys as a look-alike", ex);
            }
            return new List<LandscapeSuite.Core.HatchPickRules.Pair>(map.Values);
        }

        // ---------------- HEALED ----------------

        internal static void EnsureHealedTable(SqliteConnection fileConn)
        {
            // The DDL runs on the connection the caller passes in, not one from Open.
            using (var c = fileConn.CreateCommand())
            { c.CommandText = HealedDdl; c.ExecuteNonQuery(); }
        }

private static bool HealedHasJob()
{
    // Any exception from ScopeId is treated as no open job, so HealedAdd returns without writing.
    try { return ScopeId().Length > 0; } catch { return false; }
}
internal static void HealedAdd(string id, DateTime at, string who,
    string path, string rule, string what, string handles, string state)
{
    EnsureCreated();
    if (!HealedHasJob()) return;   // no job to key it by
    using (var conn = Open())
    using (var cmd = conn.CreateCommand())
    {
        // The proj. prefix names an attached SQLite schema, so the job_healed table is reached
        // only when the connection Open returns has that database attached.
        cmd.CommandText = @"INSERT INTO proj.job_healed(id,at,who,path,rule,what,handles,state)
                                    VALUES($i,$a,$w,$p,$r,$x,$h,$s);";
        cmd.Parameters.AddWithValue("$i", id);
        // The time is stored as text through Iso.Second.
        cmd.Parameters.AddWithValue("$a", Iso.Second(at));
        cmd.Parameters.AddWithValue("$w", who ?? "");
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$r", rule);
        cmd.Parameters.AddWithValue("$x", what ?? "");
        cmd.Parameters.AddWithValue("$h", handles ?? "");
        // Missing who, what and handles are stored as empty text and a missing state as "unsaved";
        // id, path and rule are bound exactly as passed.
        cmd.Parameters.AddWithValue("$s", state ?? "unsaved");
        cmd.ExecuteNonQuery();
    }
}
    }
}
