/*
 * Stores settings and a per-project code registry in SQLite, routing each write either to the
 * shared `settings` table or to the open project's `proj` schema. A project setting whose write to
 * the project file fails is queued in `_projUnsaved` and also written to the shared table under
 * its scoped key. The next successful project write replays the queue and deletes those stand-by
 * rows. The `_settings` and `_projSet` caches are updated under `SettingsLock` right after each
 * database write, so reads see the write. Path-bearing keys and scan rows are folded onto one
 * spelling once per project, guarded by a meta marker. Category prefixes and `project_codes` rows
 * (keyed by project, block and variant key) are read, recorded, retired, stamped, cleared and
 * carried across variant renames.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Routes one key/value write: the current-project key goes to the session, a scoped key
        /// goes to the open project's file, and any other key goes to the shared table. A scoped
        /// key that cannot reach the project file falls through to the shared-table write under its
        /// scoped spelling.
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            EnsureCreated();
            // Counted before any routing, so refused and queued writes are counted too.
            Interlocked.Increment(ref _settingWrites);
            // The current-project key is handed to the session and never written to the settings
            // table here.
            if (key == CurrentProjectKey) { SetSessionProject(value, false); return; }
            if (IsScoped(key))
            {
                // An empty scope id means no project is open; a project setting is then dropped
                // with a note rather than leaking into the shared table.
                string pid = ScopeId();
                if (pid.Length == 0)
                {
                    Fault.Note("Db.SetSetting — \"" + key + "\" is a project's setting and no project is open; not written",
                        new InvalidOperationException(key));
                    return;
                }
                if (pid.Length > 0)
                {
                    try
                    {
                        using (var c = Open())
                        {
                            // The upsert overwrites an existing value, so repeated writes of one
                            // key leave one row holding the latest value.
                            ExecParam(c,
                                "INSERT INTO proj.settings(key,value) VALUES($k,$v)\r\n" +
                                "                                           ON CONFLICT(key) DO UPDATE SET value=$v;",
                                "$k", key, "$v", value);
                            // Runs on the same connection right after the fresh write, so queued
                            // values from earlier failures land once the project file answers
                            // again.
                            FlushProjUnsaved(c, pid, key);
                        }
                        // The project cache is touched only when it is loaded for this same
                        // project; a cache for another project is left alone.
                        lock (SettingsLock)
                            if (_projSet != null && _projSetPid == pid) _projSet[key] = value;
                        return;
                    }
                    catch (ProjectFileMissingException) { throw; }
                    catch
                    {
                        // When job writes are refused for this project, nothing is queued and
                        // nothing is written to the shared table.
                        if (DeniesJobWrites(pid))
                        {
                            Fault.Note("Db.SetSetting — \"" + key + "\" not written: " + ReadingRefusal,
                                new InvalidOperationException(key));
                            SayReadingRefused();
                            return;
                        }
                        string unprefixed = key;
                        // The key is swapped for its scoped spelling on purpose: after the catch,
                        // control falls through to the shared-table write below, which stores the
                        // stand-by row that `DropProjFallback` later removes.
                        key = ScopedKey(pid, key);
                        lock (SettingsLock)
                        {
                            Dictionary<string, string> pending;
                            if (!_projUnsaved.TryGetValue(pid, out pending))
                                _projUnsaved[pid] = pending =
                                    new Dictionary<string, string>(StringComparer.Ordinal);
                            // Keyed by the unprefixed key, so a later failed write of the same key
                            // replaces the queued value and only the last one is replayed.
                            pending[unprefixed] = value;
                            // The project cache gets the value at once, so reads in this session
                            // see it although the project file does not hold it yet.
                            if (_projSet != null && _projSetPid == pid)
                                _projSet[unprefixed] = value;
                        }
                    }
                }
            }
            // Reached by unscoped keys and by a failed scoped write; in the second case `key` is
            // already the scoped spelling.
            using (var c = Open())
            {
                ExecParam(c,
                    "INSERT INTO settings(key,value) VALUES($k,$v)\r\n" +
                    "                               ON CONFLICT(key) DO UPDATE SET value=$v;",
                    "$k", key, "$v", value);
            }
            // Cached under whatever spelling was written, so a stand-by row also shows up in
            // `_settings` until it is dropped.
            lock (SettingsLock)
                if (_settings != null) _settings[key] = value;   // keep the cache in step with the write
            if (key == CurrentProjectKey) DropProjSet();          // a different project loads its own facts
        }

        /// <summary>
        /// Replays the queued values for `pid` into `proj.settings` and deletes their stand-by
        /// rows. Example: queue {a:1, b:2}, then a=3 is written: the queued a is discarded and its
        /// stand-by row deleted; b=2 is written and its row deleted. The map is then empty and is
        /// removed.
        /// </summary>
        private static void FlushProjUnsaved(SqliteConnection c, string pid, string justWritten)
        {
            List<KeyValuePair<string, string>> pending;
            bool hit;
            lock (SettingsLock)
            {
                Dictionary<string, string> map;
                if (!_projUnsaved.TryGetValue(pid, out map)) return;
                // The key just written already holds a fresher value, so its queued value is
                // dropped instead of replayed over it.
                hit = map.Remove(justWritten);
                // A copy is taken so the loop can write to the database without holding
                // `SettingsLock`.
                pending = new List<KeyValuePair<string, string>>(map);
            }
            try
            {
                if (hit) DropProjFallback(c, pid, justWritten);
                foreach (var kv in pending)
                {
                    ExecParam(c,
                        "INSERT INTO proj.settings(key,value) VALUES($k,$v)\r\n" +
                        "                                   ON CONFLICT(key) DO UPDATE SET value=$v;",
                        "$k", kv.Key, "$v", kv.Value);
                    // The stand-by row is deleted only after the project write succeeds, so a
                    // failure here leaves the shared-table value readable.
                    DropProjFallback(c, pid, kv.Key);
                    lock (SettingsLock)
                    {
                        Dictionary<string, string> map;
                        string latest;
                        // An entry is removed only if it still holds the value just written. If
                        // `SetSetting` queued a newer value meanwhile, that value stays for the
                        // next flush.
                        if (_projUnsaved.TryGetValue(pid, out map)
                            && map.TryGetValue(kv.Key, out latest)
                            && string.Equals(latest, kv.Value, StringComparison.Ordinal))
                            map.Remove(kv.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries not yet written stay queued; the failure is noted, not thrown, so the
                // write that triggered the flush still counts as done.
                Fault.Note("Db.FlushProjUnsaved — the project file is still busy; " +
                    "what is left waits for the next write", ex);
            }
            lock (SettingsLock)
            {
                Dictionary<string, string> map;
                // Drops the project's map once it is empty, so `TryGetValue` finding a map means
                // something is still pending.
                if (_projUnsaved.TryGetValue(pid, out map) && map.Count == 0) _projUnsaved.Remove(pid);
            }
        }

        /// <summary>
        /// Removes the shared-table stand-by row for one project key and its cached copy, so reads
        /// stop falling back to the stale value.
        /// </summary>
        private static void DropProjFallback(SqliteConnection c, string pid, string key)
        {
            string prefixed = ScopedKey(pid, key);
            ExecParam(c, "DELETE FROM settings WHERE key=$k;", "$k", prefixed);
            lock (SettingsLock)
                if (_settings != null) _settings.Remove(prefixed);
        }

        /// <summary>
        /// Returns the key rewritten with its path in folded form, or null when the key belongs to
        /// no path family, cannot be folded, or is already folded. The first family the key starts
        /// with decides; later families are not tried.
        /// </summary>
        public static string FoldedPathKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (string fam in PathKeyFamilies)
            {
                if (!key.StartsWith(fam, StringComparison.Ordinal)) continue;
                string path = key.Substring(fam.Length);
                string suffix = "";
                // Sheet keys carry a tail after the first '|'. Example: "pj_sheetlookon_P|2" folds
                // only "P" and keeps "|2" as it is.
                if (fam == "pj_sheetlookon_")
                {
                    int bar = path.IndexOf('|');
                    if (bar >= 0) { suffix = path.Substring(bar); path = path.Substring(0, bar); }
                }
                string folded = DrawingPath.Key(path);
                if (folded == null) return null;
                string newKey = fam + folded + suffix;
                // A key that folds to itself yields null, so callers move nothing.
                return string.Equals(newKey, key, StringComparison.Ordinal) ? null : newKey;
            }
            return null;
        }

        /// <summary>
        /// Moves settings and scan rows stored under other spellings of a drawing path onto one
        /// spelling. It runs in three passes: path-family keys, hashed size-follow keys per
        /// drawing, then scan rows. The result counts the moves, including a partial count when a
        /// later pass fails.
        /// </summary>
        public static int PathFoldOnce(string pid, bool force = false)
        {
            if (string.IsNullOrEmpty(pid)) return 0;
            int moved = 0;
            try
            {
                // Once the marker is "1", later opens skip the fold unless `force` is set.
                if (!force && ProjectMeta(pid, PathFoldMarker) == "1")
                    return 0;

                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string fam in PathKeyFamilies)
                    foreach (string k in SettingKeysWithPrefix(fam))
                    {
                        // A key matched by more than one family prefix is handled once.
                        if (!seen.Add(k)) continue;
                        string newKey = FoldedPathKey(k);
                        if (newKey == null) continue;
                        string value = GetSetting(k);
                        // A value already stored under the folded key wins; the old key is dropped
                        // either way, so its value is lost when both exist.
                        if (GetSetting(newKey) == null && value != null) SetSetting(newKey, value);
                        DropSetting(k);
                        moved++;
                    }

                foreach (ProjectDrawing row in GetProjectDrawings(pid))
                {
                    if (row == null || string.IsNullOrWhiteSpace(row.Path)) continue;
                    string followNew = LandscapeSuite.Core.Types.TypeFollow.FollowedKey(row.Path);
                    var oldRaws = new List<string>();
                    // Each spelling contributes two candidates: the trimmed lower-case text and
                    // the lower-case full path. Hashing both catches keys written from either
                    // form.
                    foreach (string raw in DrawingPath.Spellings(row.Path))
                    {
                        string t = raw.Trim().ToLowerInvariant();
                        if (!oldRaws.Contains(t)) oldRaws.Add(t);
                        string full = SafeFull(raw);
                        if (!oldRaws.Contains(full)) oldRaws.Add(full);
                    }
                    foreach (string raw in oldRaws)
                    {
                        string oldKey = "pj_sizefollowed_" + FurnitureShapes.Hash8(raw);
                        // Skips the candidate that already hashes to the current key, so the live
                        // value is never dropped.
                        if (string.Equals(oldKey, followNew, StringComparison.Ordinal)) continue;
                        string value = GetSetting(oldKey);
                        if (value == null) continue;
                        if (GetSetting(followNew) == null) SetSetting(followNew, value);
                        DropSetting(oldKey);
                        moved++;
                    }
                }
                int folded = FoldScanSpellings(pid);
                // A failed scan fold becomes an exception, so the catch below skips setting the
                // marker and the fold runs again on the next open.
                if (folded < 0) throw new InvalidOperationException("scan rows were not folded");
                moved += folded;
                // Set only after all three passes succeed.
                SetProjectMeta(pid, PathFoldMarker, "1");
                if (moved > 0) Fault.Act("project › " + moved +
                    " drawing key(s) now spelled one way (a mapped drive read as " +
                    "the share's own name), so every seat reads the same facts");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.PathFoldOnce — the drawing keys were not folded into " +
                    "one spelling; tried again next open", ex);
            }
            return moved;
        }

        /// <summary>
        /// Lower-cased full path of `p`. When `GetFullPath` throws, the trimmed lower-cased input
        /// is used instead, with null read as empty.
        /// </summary>
        private static string SafeFull(string p)
        {
            try { return Path.GetFullPath(p).ToLowerInvariant(); }
            catch { return (p ?? "").Trim().ToLowerInvariant(); }
        }

        /// <summary>
        /// Folds scan, count and style rows stored under a path spelling that is not in the drawing
        /// list onto the listed spelling. All of it runs in one immediate transaction. Returns how
        /// many spellings were merged, or -1 when the fold failed and nothing was kept.
        /// </summary>
        public static int FoldScanSpellings(string pid)
        {
            int merged = 0;
            try
            {
                var listed = new List<string>();
                foreach (ProjectDrawing row in GetProjectDrawings(pid))
                    if (row != null && !string.IsNullOrEmpty(row.Path)) listed.Add(row.Path);
                if (listed.Count == 0) return 0;
                // Matching ignores case, so a stored path differing from a listed one only in case
                // counts as listed and is not folded.
                var listedSet = new HashSet<string>(listed, StringComparer.OrdinalIgnoreCase);

                var under = new List<string>();
                using (var c = Open())
                using (var q = c.CreateCommand())
                {
                    // `UNION` returns each stored path once, however many of the three tables hold
                    // it.
                    q.CommandText = "SELECT path FROM proj.drawing_scans UNION SELECT path FROM proj.drawing_counts\r\n" +
                                    "                                        UNION SELECT path FROM proj.drawing_styles;";
                    using (var rd = q.ExecuteReader())
                        while (rd.Read())
                        {
                            string k = rd.IsDBNull(0) ? "" : rd.GetString(0);
                            // Empty or null paths are skipped; only spellings missing from the
                            // list go on to be folded.
                            if (k.Length > 0 && !listedSet.Contains(k)) under.Add(k);
                        }
                }
                if (under.Count == 0) return 0;

                using (var c = Open())
                {
                    // `BEGIN IMMEDIATE` takes the write lock before the first read of `ScannedAt`,
                    // so no other writer can change the rows between the comparison and the moves.
                    Exec(c, "BEGIN IMMEDIATE;");
                    try
                    {
                        foreach (string raw in under)
                        {
                            string listedKey = DrawingPath.AsListed(raw, listed);
                            // A spelling that does not map onto a listed path is left where it is
                            // and is not counted.
                            if (!listedSet.Contains(listedKey)) continue;
                            // The comparison is ordinal on the two `ScannedAt` strings. A null
                            // stamp sorts first, so a raw spelling with no stamp never wins, and a
                            // tie keeps the listed rows.
                            bool newerUnderRaw = string.CompareOrdinal(ScannedAt(c, raw), ScannedAt(c, listedKey)) > 0;
                            foreach (var t in ScanTables)
                            {
                                // Each `ScanTables` entry holds three statements. When the raw
                                // spelling is newer, the first runs on the listed key and the
                                // second on both keys; otherwise only the third runs on the raw
                                // spelling.
                                if (newerUnderRaw)
                                {
                                    ExecParam(c, t[0], "$t", listedKey);
                                    ExecParam(c, t[1], "$t", listedKey, "$s", raw);
                                }
                                else
                                    ExecParam(c, t[2], "$s", raw);
                            }
                            merged++;
                        }
                        Exec(c, "COMMIT;");
                    }
                    catch
                    {
                        // A failed rollback is swallowed so the original exception reaches the
                        // outer catch, which returns -1.
                        try { Exec(c, "ROLLBACK;"); } catch { }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.FoldScanSpellings — snapshots under another spelling were not folded", ex);
                return -1;
            }
            return merged;
        }

        /// <summary>
        /// Reads the open project's prefix for one category, first from the project cache and then
        /// from the scoped stand-by row in the shared table. It returns null when the project sets
        /// none and "" when the stored value is null, so "no prefix" and "blank prefix" differ.
        /// </summary>
        public static string ProjectCategoryCode(string categoryId)
        {
            if (string.IsNullOrEmpty(categoryId)) return null;
            EnsureCreated();
            string pid = ScopeId();
            if (pid.Length == 0) return null;
            string codeKey = CatCodeKey + categoryId;
            lock (SettingsLock)
            {
                string code;
                if (ProjSet(pid).TryGetValue(codeKey, out code)) return code ?? "";
                if (SettingsLocked().TryGetValue(ScopedKey(pid, codeKey), out code)) return code ?? "";
            }
            return null;
        }

        public static string CategoryCodeFor(Category cat)
        {
            if (cat == null) return null;
            // With no project open, the library's own code applies.
            if (ScopeId().Length == 0) return cat.Code;
            try
            {
                return ProjectCategoryCode(cat.Id);
            }
            catch (Exception ex)
            {
                // With a project open, a failed read gives null and does not fall back to
                // `cat.Code`.
                Fault.Note("Db.CategoryCodeFor — the project's own prefix was not read; " +
                    "read as blank (never the library's)", ex);
            }
            return null;
        }

        /// <summary>
        /// Writes category prefixes into the project file in one transaction, reusing one command
        /// and its two parameters for every row. Each value is trimmed and upper-cased (" ab "
        /// becomes "AB"), and rows with an empty id are skipped and not counted. Exceptions are not
        /// caught here, so a failure before `Commit` leaves nothing written and reaches the caller.
        /// </summary>
        public static int SetProjectCategoryCodes(IDictionary<string, string> codes)
        {
            if (codes == null || codes.Count == 0) return 0;
            EnsureCreated();
            string pid = ScopeId();
            if (pid.Length == 0) throw new InvalidOperationException(
                "a category prefix is the project's — open a project first");
            // `GuardWrite` runs before any connection is opened, so a refused write touches
            // nothing.
            GuardWrite();            int n = 0;
            using (var c = Open())
            {
                using (var tx = c.BeginTransaction())
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO proj.settings(key,value) VALUES($k,$v)\r\n" +
                                      "                                    ON CONFLICT(key) DO UPDATE SET value=$v;";
                    var k = cmd.Parameters.Add("$k", SqliteType.Text);
                    var v = cmd.Parameters.Add("$v", SqliteType.Text);
                    foreach (var kv in codes)
                    {
                        if (string.IsNullOrEmpty(kv.Key)) continue;
                        k.Value = CatCodeKey + kv.Key;
                        v.Value = (kv.Value ?? "").Trim().ToUpperInvariant();
                        cmd.ExecuteNonQuery();
                        n++;
                    }
                    tx.Commit();
                }
            }
            lock (SettingsLock)
            {
                // The cache is updated after the commit with the same trimming and upper-casing as
                // the stored rows.
                if (_projSet != null && _projSetPid == pid)
                    foreach (var kv in codes)
                        if (!string.IsNullOrEmpty(kv.Key))
                            _projSet[CatCodeKey + kv.Key] = (kv.Value ?? "").Trim().ToUpperInvariant();
            }
            // Called only after a successful commit.
            LibraryChanged();
            return n;
        }

        /// <summary>
        /// Copies each library category's code into the project, with a null code stored as "".
        /// With `onlyMissing`, a category whose project prefix is set, even to blank, is kept.
        /// </summary>
        public static int CopyLibraryPrefixesToProject(bool onlyMissing)
        {
            EnsureCreated();
            if (ScopeId().Length == 0) return 0;
            var batch = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Category c in LibraryCategories())
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                if (onlyMissing && ProjectCategoryCode(c.Id) != null) continue;
                batch[c.Id] = c.Code ?? "";
            }
            return batch.Count == 0 ? 0 : SetProjectCategoryCodes(batch);
        }

        /// <summary>
        /// Seeds project prefixes once the `codeprefix_done` setting reads "1", and only when the
        /// project holds no category code in its cache or as a stand-by row. Each category takes
        /// its saved `codeprefix_was_` value, then the library code, then "".
        /// </summary>
        public static int AdoptPrefixesIfNone()
        {
            if (AdoptPrefixesOff) return 0;
            EnsureCreated();
            string pid = ScopeId();
            if (pid.Length == 0) return 0;
            if (GetSetting("codeprefix_done") != "1") return 0;

            // A key in the shared table starting with this text counts as an existing project
            // prefix and stops the seeding.
            string codePrefix = JobFieldPrefix + pid + ":" + CatCodeKey;
            lock (SettingsLock)
            {
                foreach (string k in ProjSet(pid).Keys)
                    if (k.StartsWith(CatCodeKey, StringComparison.Ordinal)) return 0;
                foreach (string k in SettingsLocked().Keys)
                    if (k != null && k.StartsWith(codePrefix, StringComparison.Ordinal)) return 0;
            }

            var batch = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Category c in LibraryCategories())
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                batch[c.Id] = GetSetting("codeprefix_was_" + c.Id) ?? c.Code ?? "";
            }
            int moved = batch.Count == 0 ? 0 : SetProjectCategoryCodes(batch);

            // For each of the two app families, a saved code is copied into the `hs_appcode_` key
            // unless the project overrides it or a scoped value already exists. Empty saved codes
            // are skipped.
            foreach (string appFam in new[] { "paving", "cladding" })
            {
                string hsKey = "hs_appcode_" + appFam;
                if (IsProjectOverride(hsKey)) continue;
                string have;
                lock (SettingsLock)
                    have = SettingsLocked().TryGetValue(ScopedKey(pid, hsKey), out have) ? have : null;
                if (have != null) continue;
                string was = GetSetting("codeprefix_was_app_" + appFam);
                if (!string.IsNullOrEmpty(was)) SetSetting(hsKey, was);
            }
            return moved;
        }

        /// <summary>
        /// Collects every non-blank, trimmed `codeov_` value. On a read failure it returns the
        /// values gathered so far.
        /// </summary>
        public static List<string> ProjectCodeOverrides()
        {
            var codes = new List<string>();
            try
            {
                foreach (string key in SettingKeysWithPrefix("codeov_"))
                {
                    string v = GetSetting(key);
                    if (!string.IsNullOrWhiteSpace(v)) codes.Add(v.Trim());
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.ProjectCodeOverrides — the typed codes were not all read", ex);
            }
            return codes;
        }

        public static string GetCodeOverride(string blockId, string variantKey)
        {
            // A blank stored override reads as null, the same as no override.
            string v = GetSetting(CodeOverrideKey(blockId, variantKey));
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }

        public static void SetCodeOverride(string blockId, string variantKey, string code)
        {
            // A null code is stored as "", which `GetCodeOverride` reads back as null, so this
            // also clears an override.
            SetSetting(CodeOverrideKey(blockId, variantKey), code ?? "");
        }

        /// <summary>
        /// Example: block "B1" with slug "x" gives "codeov_B1_vx"; an empty slug gives "codeov_B1".
        /// </summary>
        private static string CodeOverrideKey(string blockId, string variantKey)
        {
            string slug = CountEngine.VariantSlug(variantKey);
            return "codeov_" + blockId + (slug.Length == 0 ? "" : "_v" + slug);
        }

        public static List<CodeAssignment> GetProjectCodes()
        {
            // Folds a failed read into an empty list; callers that must tell a failure from an
            // empty registry use `GetProjectCodesOrNull`.
            return GetProjectCodesOrNull() ?? new List<CodeAssignment>();
        }

        public static List<CodeAssignment> GetProjectCodesOrNull()
        {
            var list = new List<CodeAssignment>();
            string pid = ScopeId();
            // With no project open the result is an empty list, not null; null is kept for a
            // failed read.
            if (string.IsNullOrEmpty(pid)) return list;
            EnsureCreated();
            try
            {
                using (var c = Open())
                using (var q = c.CreateCommand())
                {
                    q.CommandText =
                        "SELECT block_id,variant_key,code,variant_id,item_name,\r\n" +
                        "                                               assigned_utc,assigned_by,assigned_rev,retired_utc\r\n" +
                        "                                        FROM project_codes WHERE project_id=$p;";
                    q.Parameters.AddWithValue("$p", pid);
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                            list.Add(new CodeAssignment
                            {
                                BlockId = S(r, 0),
                                VariantKey = S(r, 1),
                                Code = S(r, 2),
                                VariantId = S(r, 3),
                                ItemName = S(r, 4),
                                AssignedUtc = S(r, 5),
                                AssignedBy = S(r, 6),
                                AssignedRev = S(r, 7),
                                RetiredUtc = S(r, 8),
                            });
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.GetProjectCodes — the code registry could not be read; nothing is numbered " +
                    "on this read (a failed read never renumbers)", ex);
                return null;
            }
            return list;
        }

        /// <summary>
        /// Reserves codes for the open project and returns how many rows were newly inserted. An
        /// existing row for the same block and variant key is left as it is; the conflict inserts
        /// nothing and adds 0. The whole batch shares one timestamp and the seat label. Revision
        /// and retirement start empty.
        /// </summary>
        public static int RecordProjectCodes(List<CodeAssignment> rows)
        {
            if (rows == null || rows.Count == 0) return 0;
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return 0;
            EnsureCreated();
            int wrote = 0;
            try
            {
                string now = Iso.Second(DateTime.UtcNow);
                using (var c = Open())
                {
                    foreach (CodeAssignment r in rows)
                    {
                        // Rows with no block id or a blank code are skipped and not counted.
                        if (r == null || string.IsNullOrEmpty(r.BlockId)
                            || string.IsNullOrWhiteSpace(r.Code)) continue;
                        using (var q = c.CreateCommand())
                        {
                            q.CommandText =
                                "INSERT INTO project_codes\r\n" +
                                "                                    (project_id,block_id,variant_key,code,variant_id,\r\n" +
                                "                                     item_name,assigned_utc,assigned_by,assigned_rev,retired_utc)\r\n" +
                                "                                  VALUES($p,$b,$vk,$c,$vi,$nm,$t,$by,'','')\r\n" +
                                "                                  ON CONFLICT(project_id,block_id,variant_key) DO NOTHING;";
                            q.Parameters.AddWithValue("$p", pid);
                            q.Parameters.AddWithValue("$b", r.BlockId);
                            q.Parameters.AddWithValue("$vk", r.VariantKey ?? "");
                            q.Parameters.AddWithValue("$c", r.Code.Trim());
                            q.Parameters.AddWithValue("$vi", r.VariantId ?? "");
                            q.Parameters.AddWithValue("$nm", r.ItemName ?? "");
                            q.Parameters.AddWithValue("$t", now);
                            q.Parameters.AddWithValue("$by", Seat.Label);
                            wrote += q.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No transaction wraps the loop, so rows inserted before the failure stay, and
                // their count is returned.
                Fault.Note("Db.RecordProjectCodes — only " + wrote +
                    " assignment(s) were reserved; the rest are printed but unregistered", ex);
                return wrote;
            }
            // The project is touched only after the whole batch succeeded.
            if (wrote > 0) TouchProject(pid, wrote + " code(s) assigned");
            return wrote;
        }

        /// <summary>
        /// Sets or clears the retirement stamp; clearing writes "". Each in-memory row gets the
        /// same stamp even when no stored row matched it. A failure midway leaves earlier rows
        /// updated.
        /// </summary>
        public static void SetCodeRetired(List<CodeAssignment> rows, bool retired)
        {
            if (rows == null || rows.Count == 0) return;
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return;
            EnsureCreated();
            try
            {
                string stamp = retired ? Iso.Second(DateTime.UtcNow) : "";
                using (var c = Open())
                {
                    foreach (CodeAssignment r in rows)
                    {
                        if (r == null || string.IsNullOrEmpty(r.BlockId)) continue;
                        ExecParam(c,
                            "UPDATE project_codes SET retired_utc=$r\r\n" +
                            "                                       WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                            "$r", stamp, "$p", pid, "$b", r.BlockId, "$vk", r.VariantKey ?? "");
                        r.RetiredUtc = stamp;
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.SetCodeRetired - the retirement stamp was not written; the gap will look unexplained", ex);
            }
        }

        /// <summary>
        /// Writes `rev` only on live rows whose revision is still empty (NULL counts as empty), so
        /// the first revision stamped on a code is kept.
        /// </summary>
        public static void StampCodeRevision(string rev)
        {
            if (string.IsNullOrWhiteSpace(rev)) return;
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return;
            EnsureCreated();
            try
            {
                using (var c = Open())
                    ExecParam(c,
                        "UPDATE project_codes SET assigned_rev=$r\r\n" +
                        "                                   WHERE project_id=$p AND COALESCE(assigned_rev,'')=''\r\n" +
                        "                                     AND COALESCE(retired_utc,'')='';",
                        "$r", rev.Trim(), "$p", pid);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.StampCodeRevision - codes were not stamped with their first issue", ex);
            }
        }

        /// <summary>
        /// Deletes every registry row of the open project and returns the count; any failure
        /// returns 0.
        /// </summary>
        public static int ClearProjectCodes()
        {
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return 0;
            EnsureCreated();
            try
            {
                using (var c = Open())
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "DELETE FROM project_codes WHERE project_id=$p;";
                    q.Parameters.AddWithValue("$p", pid);
                    return q.ExecuteNonQuery();
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Deletes the given rows by block and variant key. Without `includeRetired`, retired rows
        /// survive. On failure it returns the count deleted before the error.
        /// </summary>
        public static int ClearProjectCodes(List<CodeAssignment> rows, bool includeRetired)
        {
            if (rows == null || rows.Count == 0) return 0;
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return 0;
            EnsureCreated();
            int n = 0;
            try
            {
                using (var c = Open())
                {
                    foreach (CodeAssignment r in rows)
                    {
                        if (r == null || string.IsNullOrEmpty(r.BlockId)) continue;
                        using (var q = c.CreateCommand())
                        {
                            q.CommandText =
                                "DELETE FROM project_codes WHERE project_id=$p AND block_id=$b AND variant_key=$vk" +
                                (includeRetired ? ";" : " AND COALESCE(retired_utc,'')='';");
                            q.Parameters.AddWithValue("$p", pid);
                            q.Parameters.AddWithValue("$b", r.BlockId);
                            q.Parameters.AddWithValue("$vk", r.VariantKey ?? "");
                            n += q.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch { return n; }
            return n;
        }

        /// <summary>
        /// Carries a live code from `oldKey` to `newKey` when a variant is renamed.
        /// `CodeFollowsRename` decides whether the code still fits. If it does not, the code is
        /// retired (unless `keepOld`) and nothing moves. If the decision itself fails, including a
        /// failed registry read, the code moves as before.
        /// </summary>
        private static void MoveCodeAssignment(string blockId, string oldKey, string newKey, bool keepOld)
        {
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(blockId)) return;
            try
            {
                var held = GetProjectCodesOrNull();
                CodeAssignment mine = null;
                // Only the first live row for the block under the old key is judged; when there is
                // none, the move below runs without a check.
                foreach (var r in held)
                    if (r != null && !r.Retired && r.BlockId == blockId
                        && string.Equals(r.VariantKey ?? "", oldKey ?? "", StringComparison.Ordinal)) { mine = r; break; }
                if (mine != null)
                {
                    CodeRuleSet applied = CodeRuleSet.Current();
                    Func<string, string> prefixOf = null;
                    // The application prefix is passed only when the hard library runs in the mode
                    // set for new projects.
                    if (applied.Mode("hard") == NewProjectHsMode)
                        prefixOf = applied.AppPrefix;
                    Func<string, bool> conforms = null;
                    try
                    {
                        BlockDef def = BlockJobFirst(blockId);
                        System.Collections.Generic.List<Category> cats = GetCategoriesFlat();
                        if (def != null && cats != null)
                        {
                            var byId = new System.Collections.Generic.Dictionary<string, Category>(
                                System.StringComparer.Ordinal);
                            foreach (var c in cats)
                                if (c != null && c.Id != null && !byId.ContainsKey(c.Id)) byId[c.Id] = c;
                            CodeShape shape = LandscapeSuite.Core.CodeRules.ShapeFor(
                                applied, LandscapeSuite.Core.CodeRules.RootsOf(cats), byId,
                                def, newKey ?? "");
                            // The conformance check is set only when the new key's shape belongs
                            // to the hard library.
                            if (shape != null && shape.Library == "hard")
                                conforms = c => LandscapeSuite.Core.CodeRules.Conforms(c, shape);
                        }
                    }
                    catch (Exception exc)
                    {
                        Fault.Note("Db.MoveCodeAssignment — the new key's code shape was not read; " +
                            "judged by the application prefix", exc);
                    }
                    if (!LandscapeSuite.Core.CodeRules.CodeFollowsRename(mine, oldKey, newKey,
                        prefixOf, conforms))
                    {
                        if (!keepOld) SetCodeRetired(new List<CodeAssignment>{ mine }, true);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Fault.Note("Db.MoveCodeAssignment — the application change was not judged; " +
                    "the code follows the rename as before", exc);
            }
            try
            {
                using (var c = Open())
                {
                    // With `keepOld`, the row is copied under the new key and the old one stays.
                    // `INSERT OR IGNORE` leaves an existing new-key row in place.
                    if (keepOld)
                        ExecParam(c,
                            "INSERT OR IGNORE INTO project_codes\r\n" +
                            "                                       (project_id,block_id,variant_key,code,variant_id,\r\n" +
                            "                                        item_name,assigned_utc,assigned_by,assigned_rev,retired_utc)\r\n" +
                            "                                       SELECT project_id,block_id,$nk,code,variant_id,\r\n" +
                            "                                              item_name,assigned_utc,assigned_by,assigned_rev,retired_utc\r\n" +
                            "                                       FROM project_codes\r\n" +
                            "                                       WHERE project_id=$p AND block_id=$b AND variant_key=$ok;",
                            "$nk", newKey ?? "", "$p", pid, "$b", blockId, "$ok", oldKey ?? "");
                    else
                        ExecParam(c,
                            "UPDATE OR IGNORE project_codes SET variant_key=$nk\r\n" +
                            "                                       WHERE project_id=$p AND block_id=$b AND variant_key=$ok;",
                            "$nk", newKey ?? "", "$p", pid, "$b", blockId, "$ok", oldKey ?? "");
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.MoveCodeAssignment — the code did not follow the rename; the variant " +
                    "will be renumbered", ex);
            }
        }

        /// <summary>
        /// Writes a random 8-character token through `SetSetting`, reads it back, deletes the row
        /// from the shared table and clears the cache, then reports a match or mismatch along with
        /// the database path.
        /// </summary>
        public static string TestRoundTrip()
        {
            EnsureCreated();
            string token = Guid.NewGuid().ToString("N").Substring(0, 8);
            SetSetting("__test", token);
            string back = GetSetting("__test");
            using (var c = Open()) Exec(c, "DELETE FROM settings WHERE key='__test';");
            InvalidateSettings();
            return back != token ? "FAILED: wrote '" + token + "', read '" + (back ?? "null") + "'"
                                 : "write + read OK (token " + token + ") · " + DbPath;
        }
    }
}
