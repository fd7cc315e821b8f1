using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Lighting-library helpers: reads and writes of light variants, the
    /// per-project hidden codes and mounting heights, and the safety copy and
    /// report taken before a lighting cleanup.
    /// </summary>
    public static partial class Db
    {
        public static void SetBlockTags(string blockId, string tags)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId)) return;
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE blocks SET tags=$t WHERE id=$b;";
            cmd.Parameters.AddWithValue("$b", blockId);
            cmd.Parameters.AddWithValue("$t", (object)tags ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        public static bool MoveBlockCategory(string blockId, string categoryId)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(categoryId)) return false;

            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"UPDATE blocks SET category_id=$c
                                     WHERE id=$b AND category_id <> $c;";
            cmd.Parameters.AddWithValue("$b", blockId);
            cmd.Parameters.AddWithValue("$c", categoryId);
            int n = cmd.ExecuteNonQuery();
            // A category change must reach every view of the library.
            if (n > 0) LibraryChanged();
            return n > 0;
        }

        public static void DeleteLightVariantsFor(string blockId)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId)) return;
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM light_variants WHERE block_id=$b;";
            cmd.Parameters.AddWithValue("$b", blockId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// How many light variants each fitting has — one query over the whole
        /// library for the Lighting browser's Notes column. Fittings without a
        /// row are simply absent from the result, and the caller reads that as
        /// zero; nothing here guesses a note.
        /// </summary>
        public static Dictionary<string, int> GetLightVariantCounts()
        {
            EnsureCreated();
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT block_id, COUNT(*) FROM light_variants GROUP BY block_id;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) dict[r.GetString(0)] = r.GetInt32(1);
            }
            return dict;
        }

        /// <summary>For every fitting in the library: block id → (field → value),
        /// for the few properties worth a column — IP, wattage, type, manufacturer,
        /// brand, family, mounting, colour temperature and beam angle. Keyed by
        /// the property's field name.</summary>
        public static Dictionary<string, Dictionary<string, string>> GetLightCardSpecs()
        {
            EnsureCreated();
            var dict = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT block_id, field, value FROM block_props
                                    WHERE field IN ('ip_rating','wattage','light_type',
                                                    'manufacturer','brand','family','mounting','colour_temp',
                                                    'beam_angle');";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string id = r.GetString(0);
                        if (!dict.TryGetValue(id, out var f))
                            dict[id] = f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // A NULL value is stored as "", so a field that is present but empty is
                        // still a key in the inner map.
                        f[r.GetString(1)] = r.IsDBNull(2) ? "" : r.GetString(2);
                    }
            }
            return dict;
        }

        /// <summary>Tags → fitting id for the fittings that HAVE light variants —
        /// what the bulk import menu item offers to fill.</summary>
        public static Dictionary<string, string> GetLightImportKeys()
        {
            EnsureCreated();
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT DISTINCT b.tags, b.id FROM blocks b
                                    WHERE b.id IN (SELECT block_id FROM light_variants)
                                      AND b.tags IS NOT NULL AND b.tags <> '';";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) if (!r.IsDBNull(0) && !dict.ContainsKey(r.GetString(0))) dict[r.GetString(0)] = r.GetString(1);
            }
            return dict;
        }

        /// <summary>Rewrites every spec column of the variant row whose id is
        /// LightVariant.Id; the row is found by id, never by code.</summary>
        public static void UpdateLightVariant(LightVariant lv)
        {
            EnsureCreated();
            if (lv == null || string.IsNullOrEmpty(lv.Id)) return;
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // Only these spec columns are written. The URLs, sort and the mm dimensions keep
                // their stored values, and an unknown id changes nothing without any error.
                cmd.CommandText = @"UPDATE light_variants SET
                    code=$co, label=$la, wattage=$w, lumen=$lm, cct=$cct, cri=$cri,
                    beam=$be, ip=$ip, ik=$ik, dims=$di, materials=$ma, finish=$fi,
                    mounting=$mo, notes=$no WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", lv.Id);
                cmd.Parameters.AddWithValue("$co", (object)lv.Code ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$la", (object)lv.Label ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$w", (object)lv.Wattage ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$lm", (object)lv.Lumen ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cct", (object)lv.Cct ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cri", (object)lv.Cri ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$be", (object)lv.Beam ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ip", (object)lv.Ip ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ik", (object)lv.Ik ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$di", (object)lv.Dims ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ma", (object)lv.Materials ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$fi", (object)lv.Finish ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$mo", (object)lv.Mounting ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$no", (object)lv.Notes ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        public static void DeleteLightVariant(string id)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(id)) return;
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM light_variants WHERE id=$id;";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }

            // Also remove the settings kept for this variant — its symbol
            // colour, beam angle and beam throw — so no key outlives the row.
            // Best-effort.
            try
            {
                using var c = Open();
                using var cmd = c.CreateCommand();
                // Each pattern starts with % and ends with the id, so it matches any key prefix
                // that ends in that id. The id is placed into the pattern as it is, so a _ or %
                // inside an id also acts as a wildcard.
                cmd.CommandText = "DELETE FROM settings WHERE key LIKE $a OR key LIKE $b OR key LIKE $c;";
                cmd.Parameters.AddWithValue("$a", "%varsym_" + id);
                cmd.Parameters.AddWithValue("$b", "%beamdeg_" + id);
                cmd.Parameters.AddWithValue("$c", "%beamthrow_" + id);
                cmd.ExecuteNonQuery();
            }
            catch { /* nothing to remove */ }
        }

        /// <summary>Where safety copies of the library go before a cleanup: the
        /// folder Core.BackupShelves names for the library, or a Backups folder
        /// beside the app's data when it names none.</summary>
        public static string CleanupBackupDir
        {
            get
            {
                // Falls back to RootDir\Backups only when BeforeAChange returns null.
                return LandscapeSuite.Core.BackupShelves.BeforeAChange(LibraryRoot)
                    ?? System.IO.Path.Combine(RootDir, "Backups");
            }
        }

        /// <summary>
        /// A safe copy of the database, taken BEFORE an automated cleanup changes
        /// it. Called first thing, so no cleanup can run without something to go
        /// back to.
        /// </summary>
        /// <returns>the backup file, or null if it could NOT be made — in which
        /// case the caller must not touch the database.</returns>
        public static string BackupBeforeCleanup(string label)
        {
            try
            {
                EnsureCreated();
                string db = DbPath;
                // With no database file there is nothing to copy, and returning null here also
                // stops the cleanup.
                if (!File.Exists(db)) return null;

                // Fold the write-ahead log into the main file first, so the copy
                // carries every change made so far and not just part of them.
                try
                {
                    using var c = Open();
                    using var cmd = c.CreateCommand();
                    // TRUNCATE also empties the -wal file, so in the normal case the copied log
                    // files add nothing to the main copy.
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    cmd.ExecuteNonQuery();
                }
                catch { /* carry on without the checkpoint; the log files are copied too */ }

                string dir = CleanupBackupDir;
                Directory.CreateDirectory(dir);
                string path = BackupShelves.CopyPath(dir,
                    "Library Before " + BackupShelves.Words(label ?? "cleanup"),
                    System.DateTime.Now, ".db");
                // An existing file at the target path is never overwritten. The call returns null
                // instead, and the cleanup is blocked.
                if (File.Exists(path)) return null;

                // Copy the database and its log files; a failure removes the
                // half-made copy and is reported below.
                try
                {
                    BackupService.CopyWholeOrNothing(db, path, "the copy of the database", false);
                    foreach (string suffix in new[] { "-wal", "-shm" })
                        if (File.Exists(db + suffix))
                            BackupService.CopyWholeOrNothing(db + suffix, path + suffix,
                                "the copy of the database's " + suffix.Substring(1), false);
                }
                catch
                {
                    foreach (string f in new[] { path, path + "-wal", path + "-shm" })
                        try { if (File.Exists(f)) File.Delete(f); } catch { }
                    throw;
                }

                // A zero-length copy counts as no copy: it is deleted and null is returned, the
                // same as a failed copy.
                if (new FileInfo(path).Length <= 0L) { try { File.Delete(path); } catch { } return null; }
                // This keeps copies by the rule PruneBeforeAChange applies with 10 and 30. A
                // pruning failure does not undo the copy that was just made.
                try { BackupShelves.PruneBeforeAChange(dir, System.DateTime.Now, 10, 30); }
                catch { /* the copy exists; old ones wait for the next one */ }

                // Mirror the copy and its log files.
                BackupService.MirrorBeforeAChange(new[] { path, path + "-wal", path + "-shm" });
                // The path is returned only after the mirror call. An exception from mirroring
                // still reaches the outer catch and yields null, even though a local copy exists.
                return path;
            }
            catch (Exception ex)
            {
                // No copy means no cleanup. Saying so here is what keeps that
                // promise; never letting it throw saves every caller from
                // guarding it.
                Fault.Note("Db.BackupBeforeCleanup — no copy was made, so the cleanup must not run: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>Sets a plain-English record of a lighting cleanup beside the
        /// backup copy, or in its own file when no copy was possible — so whatever
        /// makes a change to the lighting library leaves behind what it did and
        /// where to get it back.</summary>
        public static string WriteLightingCleanupReport(string backupPath, string title, string body)
        {
            try
            {
                string path;
                if (!string.IsNullOrEmpty(backupPath))
                    path = Path.Combine(Path.GetDirectoryName(backupPath),
                        Path.GetFileNameWithoutExtension(backupPath) + ".txt");
                else
                {
                    Directory.CreateDirectory(CleanupBackupDir);
                    path = BackupShelves.CopyPath(CleanupBackupDir, "Lighting Cleanup", System.DateTime.Now, ".txt");
                }
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(title ?? "Lighting cleanup");
                // The invariant culture keeps the timestamp in this fixed form whatever the
                // machine's locale is.
                sb.AppendLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(backupPath)) sb.AppendLine("Database copied to: " + backupPath);
                sb.AppendLine(new string('=', 72));
                sb.Append(body ?? "");
                // UTF8Encoding(true) writes a byte-order mark, so editors that guess the encoding
                // read the file as UTF-8.
                File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
                return path;
            }
            catch (Exception ex)
            {
                // The changes have been made; it is the written report of them
                // that was lost. Say so, rather than pretending it exists.
                Fault.Note("Db.WriteLightingCleanupReport — the changes were made, the written record of them was not", ex);
                return null;
            }
        }

        /// <summary>EVERY library light variant, grouped by the fitting it belongs to.
        /// One query for the lot rather than one per fitting.</summary>
        public static Dictionary<string, List<LightVariant>> AllLightVariantsByCard()
        {
            EnsureCreated();
            // Ordinal keys here, unlike the case-insensitive maps above, so block ids that differ
            // only in case form separate groups.
            var map = new Dictionary<string, List<LightVariant>>(StringComparer.Ordinal);
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT id,block_id,code,label,wattage,lumen,cct,cri,beam,
                                           ip,ik,dims,materials,finish,mounting,notes,
                                           cad_url,datasheet_url,ies_url,source_url,sort,
                                           IFNULL(page_url,'')
                                    FROM light_variants ORDER BY block_id, sort, code;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var lv = new LightVariant
                {
                    Id = r.GetString(0), BlockId = r.GetString(1), Code = S(r, 2), Label = S(r, 3),
                    Wattage = S(r, 4), Lumen = S(r, 5), Cct = S(r, 6), Cri = S(r, 7), Beam = S(r, 8),
                    Ip = S(r, 9), Ik = S(r, 10), Dims = S(r, 11), Materials = S(r, 12), Finish = S(r, 13),
                    Mounting = S(r, 14), Notes = S(r, 15),
                    CadUrl = S(r, 16), DatasheetUrl = S(r, 17), IesUrl = S(r, 18), SourceUrl = S(r, 19),
                    Sort = r.IsDBNull(20) ? 0 : r.GetInt32(20), PageUrl = S(r, 21)
                };
                if (!map.TryGetValue(lv.BlockId, out var list)) map[lv.BlockId] = list = new List<LightVariant>();
                list.Add(lv);
            }
            return map;
        }

        /// <summary>Re-attach a light variant to a different library fitting. Only
        /// light_variants.block_id moves; the variant's id, code and every spec go
        /// with it. Returns false when nothing changed (already there, or the id
        /// is unknown), which the caller reports.</summary>
        public static bool MoveLightVariant(string variantId, string newBlockId)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(variantId) || string.IsNullOrEmpty(newBlockId)) return false;
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE light_variants SET block_id=$b WHERE id=$id AND block_id<>$b;";
            cmd.Parameters.AddWithValue("$id", variantId);
            cmd.Parameters.AddWithValue("$b", newBlockId);
            int n = cmd.ExecuteNonQuery();
            // The change is signalled only when a row actually moved, so a no-op move raises no
            // library refresh.
            if (n > 0) LibraryChanged();
            return n > 0;
        }

        /// <summary>Every name and item id any project has registered in its
        /// drawing_counts table (registered=1 rows), across all projects.
        /// Never throws; an unreadable project just contributes nothing.</summary>
        public static HashSet<string> PlacedItemKeysAcrossJobs()
        {
            EnsureCreated();
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<Project> projects;
            try { projects = GetProjects(); }
            catch { projects = new List<Project>(); }

            foreach (var p in projects)
            {
                if (p == null || string.IsNullOrEmpty(p.Id)) continue;
                try
                {
                    using var c = OpenForProject(p.Id);
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "SELECT name, IFNULL(item_id,'') FROM drawing_counts WHERE registered=1;";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string name   = r.IsDBNull(0) ? "" : r.GetString(0);
                        string itemId = r.IsDBNull(1) ? "" : r.GetString(1);
                        // Names and item ids share one case-insensitive set, so a name that equals
                        // some item id is not told apart from it.
                        if (name.Length > 0)   keys.Add(name);
                        if (itemId.Length > 0) keys.Add(itemId);
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("Db.PlacedItemKeysAcrossJobs — project " + p.Id + " not read", ex);
                }
            }
            return keys;
        }

        /// <summary>A per-project override of a variant's MOUNTING HEIGHT in metres,
        /// stored per variant id in the project's settings. Returns null when there
        /// is nothing reliable to report: no key, an unset/zero value, or an
        /// unreadable project.</summary>
        public static double? MountHeightOf(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return null;
            try
            {
                string s = GetSetting(MountKey + variantId);
                if (string.IsNullOrWhiteSpace(s)) return null;
                double v;
                // NumberStyles.Any with the invariant culture also accepts thousands separators
                // and currency symbols, so "1,500" parses as 1500.
                if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return null;
                // Zero, negative and unparsable values all read as "no override", which matches
                // SetMountHeight storing "" for anything not positive.
                return v > 0 ? (double?)v : null;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.MountHeightOf — the project's mounting height is not read", ex);
                return null;
            }
        }

        /// <summary>Save (or, when metres is null or not positive, clear) this job's
        /// mounting-height override for a fitting. See MountHeightOf.</summary>
        public static void SetMountHeight(string variantId, double? metres)
        {
            if (string.IsNullOrEmpty(variantId)) return;
            try
            {
                SetSetting(MountKey + variantId,
                    metres != null && metres.Value > 0
                        ? metres.Value.ToString("0.###", CultureInfo.InvariantCulture) : "");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.SetMountHeight — the mounting height was not saved", ex);
            }
        }

        // ----------------------------------------------------------------
        // Hidden light codes: one setting per fitting, keyed by the fitting's
        // id and holding the hidden variant ids tab-joined, so one fitting's
        // list cannot reach any other fitting.
        // ----------------------------------------------------------------

        /// <summary>The ids of one fitting's light codes THIS PROJECT has hidden.
        /// Ids, never names, so two variants that share a wording are told
        /// apart.</summary>
        public static HashSet<string> HiddenLightCodes(string blockId)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(blockId)) return set;
            try
            {
                string v = GetSetting(HideKey + blockId);
                if (string.IsNullOrEmpty(v)) return set;
                // Empty pieces are dropped, so stray or doubled tabs in the stored value do not
                // add an empty id.
                foreach (var id in v.Split(new[] { '\t' }))
                    if (!string.IsNullOrEmpty(id)) set.Add(id);
            }
            catch (Exception ex)
            {
                // On a read failure the set comes back empty, meaning nothing is hidden.
                // SetLightCodeHidden would then write a list built from that empty set.
                Fault.Note("Db.HiddenLightCodes — the project's hidden codes are not read, so every code is listed", ex);
            }
            return set;
        }

        private static void WriteHidden(string blockId, HashSet<string> ids)
        {
            var arr = new string[ids.Count];
            ids.CopyTo(arr);
            // An empty set is stored as "" rather than removed, and an empty value reads back as
            // nothing hidden.
            SetSetting(HideKey + blockId, ids.Count == 0 ? "" : string.Join("\t", arr));
        }

        /// <summary>Take one code off / put it back on THIS project's list for one
        /// fitting. Only that fitting's list is written.</summary>
        public static void SetLightCodeHidden(string blockId, string variantId, bool hidden)
        {
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(variantId)) return;
            try
            {
                var set = HiddenLightCodes(blockId);
                // The list is written only when the add or remove actually changed it. Hiding an
                // id that is already hidden, or showing one that is not, writes nothing.
                if (hidden ? set.Add(variantId) : set.Remove(variantId))
                    WriteHidden(blockId, set);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.SetLightCodeHidden — the project's code list was not changed", ex);
            }
        }

        /// <summary>The put-back: clear the list, so every code this fitting has
        /// appears again. Only this fitting's key is cleared.</summary>
        public static void ClearHiddenLightCodes(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            try { SetSetting(HideKey + blockId, ""); }
            catch (Exception ex)
            {
                Fault.Note("Db.ClearHiddenLightCodes — the list was not restored", ex);
            }
        }

        /// <summary>The fitting's own light variants THIS PROJECT has taken off,
        /// in the library's own order. Empty when none are hidden.</summary>
        public static List<LightVariant> HiddenLightVariants(string blockId)
        {
            var list = new List<LightVariant>();
            if (string.IsNullOrEmpty(blockId)) return list;
            try
            {
                var hidden = HiddenLightCodes(blockId);
                if (hidden.Count == 0) return list;
                // The library's order comes from GetLibraryLightVariants. Hidden ids that no
                // longer belong to this fitting are simply not matched.
                foreach (var v in GetLibraryLightVariants(blockId))
                    if (v != null && !string.IsNullOrEmpty(v.Id) && hidden.Contains(v.Id)) list.Add(v);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.HiddenLightVariants — the codes taken off this project are not listed", ex);
            }
            return list;
        }

        /// <summary>Replace one fitting's light variants with `rows`, keeping
        /// each row's ID wherever we can. Matching is by CODE: a row whose code
        /// matches an existing, not yet claimed one UPDATES that row in place and
        /// takes its id; any other row is INSERTED with a fresh id. Every existing
        /// row left unclaimed is DELETED — unless `keepGone`, where it is left as
        /// it is and only counted. Rows are renumbered in the order given. All of
        /// it runs in one transaction, rolled back and rethrown on a failure.</summary>
        public static LightRowsResult ReplaceLightVariantsKeepingIds(string blockId, List<LightVariant> rows, bool keepGone)
        {
            EnsureCreated();
            var result = new LightRowsResult();
            // An empty list is not the same as null. An empty list still runs and deletes every
            // row, unless keepGone is set, while null changes nothing.
            if (string.IsNullOrEmpty(blockId) || rows == null) return result;
            using var c = Open();
            // BEGIN IMMEDIATE takes the write lock before the read below, so no other writer can
            // change this fitting's rows between reading the codes and rewriting them.
            Exec(c, "BEGIN IMMEDIATE;");
            try
            {
                // Existing variants by code (first one in sort order wins), and
                // every existing id in that order.
                var byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var all = new List<string>();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT id, IFNULL(code,'') FROM light_variants WHERE block_id=$b ORDER BY sort, code;";
                    cmd.Parameters.AddWithValue("$b", blockId);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string id = r.GetString(0);
                        string code = (r.IsDBNull(1) ? "" : r.GetString(1)).Trim();
                        all.Add(id);
                        // Codes are trimmed and compared ignoring case, so " A1 " and "a1" find
                        // the same row. When two existing rows share a code, only the first in
                        // sort order can be matched; the other is left unclaimed.
                        if (code.Length > 0 && !byCode.ContainsKey(code)) byCode[code] = id;
                    }
                }

                var matched = new HashSet<string>(StringComparer.Ordinal);
                int sort = 0;
                foreach (var row in rows)
                {
                    if (row == null) continue;
                    row.BlockId = blockId;
                    // Sort is renumbered from 0 in the order given, skipping null rows. For rows
                    // [X, null, Y], X gets 0 and Y gets 1.
                    row.Sort = sort++;
                    string code = (row.Code ?? "").Trim();
                    // A code claims an existing row only once. When the new list repeats a code,
                    // the first occurrence takes the old id and every later one is inserted as a
                    // new row. Blank codes never match, so they are always inserted.
                    if (code.Length > 0 && byCode.TryGetValue(code, out var existing) && !matched.Contains(existing))
                    {
                        row.Id = existing;
                        matched.Add(existing);
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = @"UPDATE light_variants SET
                                    code=$co, label=$la, wattage=$w, lumen=$lm, cct=$cct, cri=$cri, beam=$be,
                                    ip=$ip, ik=$ik, dims=$di, materials=$ma, finish=$fi, mounting=$mo, notes=$no,
                                    cad_url=$cad, datasheet_url=$ds, ies_url=$ies, source_url=$src, page_url=$pg,
                                    sort=$s, height_mm=$hm, width_mm=$wm, depth_mm=$dm
                                    WHERE id=$id;";
                            cmd.Parameters.AddWithValue("$id", existing);
                            BindRowForRebuild(cmd, row);
                            cmd.ExecuteNonQuery();
                        }
                        result.Updated++;
                    }
                    else
                    {
                        // An unmatched row gets a fresh id even if it arrived carrying one, so an
                        // id from another fitting or another library can never overwrite a row
                        // here.
                        row.Id = Guid.NewGuid().ToString();
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = @"INSERT INTO light_variants
                                    (id,block_id,code,label,wattage,lumen,cct,cri,beam,ip,ik,dims,
                                     materials,finish,mounting,notes,cad_url,datasheet_url,ies_url,
                                     source_url,page_url,sort,height_mm,width_mm,depth_mm)
                                    VALUES($id,$b,$co,$la,$w,$lm,$cct,$cri,$be,$ip,$ik,$di,
                                           $ma,$fi,$mo,$no,$cad,$ds,$ies,$src,$pg,$s,$hm,$wm,$dm);";
                            cmd.Parameters.AddWithValue("$id", row.Id);
                            cmd.Parameters.AddWithValue("$b", blockId);
                            BindRowForRebuild(cmd, row);
                            cmd.ExecuteNonQuery();
                        }
                        result.Added++;
                    }
                }

                // Removals — or, with keepGone, rows left standing and counted.
                foreach (var id in all)
                {
                    if (matched.Contains(id)) continue;
                    if (keepGone)
                    {
                        result.KeptGone++;
                    }
                    else
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM light_variants WHERE id=$id;";
                            cmd.Parameters.AddWithValue("$id", id);
                            cmd.ExecuteNonQuery();
                        }
                        result.Removed++;
                    }
                }
                Exec(c, "COMMIT;");
            }
            catch
            {
                // The rollback's own failure is swallowed so that the original exception, not the
                // rollback's, is what the caller sees.
                try { Exec(c, "ROLLBACK;"); } catch { }
                throw;
            }
            return result;
        }
    }
}
