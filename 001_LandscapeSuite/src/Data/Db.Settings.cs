/*
 * Keeps the program's stored data on SQLite: the latest rate for an item across all projects,
 * per-project favourites, revision snapshots with their rows, allocation and geometry, cleaner
 * profiles matched by name, and the settings lookup. Settings have two tiers. The office table is
 * cached in _settings. Project-scoped keys are read from the attached project file's
 * proj.settings, cached in _projSet with unsaved overrides laid on top, and then from a
 * library-saved row under a scoped key. GetSetting tries the project's own value first, then the
 * library row, then answers unset. Cache reads and changes are wrapped in SettingsLock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using IoPath = System.IO.Path;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // The most recent positive rate saved for an item in any project, with the date it was saved and
        // the code of the job it came from. Returns 0 when no project has one.
        public static double LastRateAnywhere(string itemKey, out string fromWhen, out string fromJob)
        {
            // The out values are cleared first, so the early return for an empty key still leaves
            // them empty.
            fromWhen = "";
            fromJob = "";
            if (string.IsNullOrEmpty(itemKey)) return 0d;
            EnsureCreated();
            double best = 0d;
            string bestWhen = "";
            string bestJob = "";
            // Rows may be stored under the current key or its legacy form, so both are searched;
            // when there is no legacy form, both parameters carry the same key.
            string legacyKey = CountEngine.LegacyItemKey(itemKey);
            // Each project is opened through its own connection, and only its newest positive rate
            // competes with the other projects.
            foreach (Project p in GetProjects())
            {
                try
                {
                    using (SqliteConnection c = OpenForProject(p.Id))
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT rate,updated FROM boq_rates
                                            WHERE (item_key=$k OR item_key=$k2) AND rate>0
                                            ORDER BY updated DESC LIMIT 1;";
                        cmd.Parameters.AddWithValue("$k", itemKey);
                        cmd.Parameters.AddWithValue("$k2", legacyKey ?? itemKey);
                        using (SqliteDataReader r = cmd.ExecuteReader())
                        {
                            if (r.Read() && !r.IsDBNull(0))
                            {
                                double rate = r.GetDouble(0);
                                // A NaN or infinite rate counts as no rate, so the positive check
                                // below rejects it.
                                if (double.IsNaN(rate) || double.IsInfinity(rate)) rate = 0d;
                                string when = S(r, 1);
                                // The updated values are compared ordinally as text, which puts
                                // them in time order only for ISO-style stamps. The first positive
                                // rate is taken even with an empty date, because best is still 0.
                                // Example: project A gives 12 with an older stamp and project B
                                // gives 15 with a newer one, so the result is 15 with B's code; on
                                // equal stamps the earlier project keeps its place.
                                if (rate > 0d && (string.CompareOrdinal(when, bestWhen) > 0 || best <= 0d))
                                {
                                    best = rate;
                                    bestWhen = when;
                                    bestJob = p.Code ?? "";
                                }
                            }
                        }
                    }
                }
                catch { } // a project whose file cannot be read offers no rate
            }
            // The out values are set only here, after every project has been read.
            fromWhen = bestWhen;
            fromJob = bestJob;
            return best;
        }

        /// <summary>
        /// Favourites are stored per project, under "fav_" plus the current project id, or
        /// "fav_global" when no project is open, so the list changes whenever the current project
        /// changes.
        /// </summary>
        private static string FavKey()
        {
            Project p = GetCurrentProject();
            return "fav_" + (p != null ? p.Id : "global");
        }

        public static List<string> GetFavouriteIds()
        {
            var ids = new List<string>();
            string stored = GetSetting(FavKey());
            if (!string.IsNullOrEmpty(stored))
            {
                // The list is stored as newline-separated ids. Trim drops stray spaces and
                // carriage returns, blank lines are skipped, and repeated ids keep only their
                // first place.
                foreach (string line in stored.Split('\n'))
                {
                    string id = line.Trim();
                    if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
                }
            }
            return ids;
        }

        private static void SetFavouriteIds(List<string> ids)
        {
            // The whole list is rewritten as one setting value each time.
            SetSetting(FavKey(), string.Join("\n", ids.ToArray()));
        }

        /// <summary>
        /// Returns false for an empty id or one already in the list, and true only after the list
        /// was written with the new id at the end.
        /// </summary>
        public static bool AddFavourite(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            List<string> ids = GetFavouriteIds();
            if (ids.Contains(blockId)) return false;
            ids.Add(blockId);
            SetFavouriteIds(ids);
            return true;
        }

        public static void RemoveFavourite(string blockId)
        {
            List<string> ids = GetFavouriteIds();
            // The list is written back only when the id was actually present.
            if (ids.Remove(blockId)) SetFavouriteIds(ids);
        }

        public static bool IsFavourite(string blockId)
        {
            // A null id is answered false without reading the setting.
            return blockId != null && GetFavouriteIds().Contains(blockId);
        }

        /// <summary>
        /// Saves the snapshot header and all its rows, then returns the new 32-hex-digit id that
        /// the other snapshot methods take. A null project id is stored as "", which
        /// GetRevSnapshots also uses for null, so such snapshots can still be listed.
        /// </summary>
        public static string SaveRevSnapshot(string projectId, string drawing, string label, List<RevSnapRow> rows)
        {
            EnsureCreated();
            string id = Guid.NewGuid().ToString("N");
            string created = Iso.Minute(DateTime.Now);
            using (SqliteConnection c = Open())
            {
                bool committed = false;
                // BEGIN IMMEDIATE takes the write lock at the start, so the header and its rows
                // are committed together or not at all.
                Exec(c, "BEGIN IMMEDIATE;");
                try
                {
                    ExecParam(c, @"INSERT INTO rev_snapshots(id,project_id,drawing,label,created)
                                   VALUES($i,$p,$d,$l,$c);",
                        new string[] { "$i", id, "$p", projectId ?? "", "$d", drawing ?? "", "$l", label ?? "", "$c", created });
                    foreach (RevSnapRow row in rows ?? new List<RevSnapRow>())
                    {
                        // Qty is written with the invariant culture, so 2.5 is stored as "2.5" on
                        // any machine; GetRevSnapshotRows reads it back the same way.
                        ExecParam(c, @"INSERT INTO rev_snapshot_rows(snapshot_id,name,category,unit,qty)
                                       VALUES($s,$n,$cat,$u,$q);",
                            new string[] { "$s", id, "$n", row.Name ?? "", "$cat", row.Category ?? "", "$u", row.Unit ?? "",
                                           "$q", row.Qty.ToString(CultureInfo.InvariantCulture) });
                    }
                    Exec(c, "COMMIT;");
                    committed = true;
                }
                finally
                {
                    // Any exception before COMMIT leaves committed false, and the transaction is
                    // rolled back here while the exception carries on to the caller.
                    if (!committed)
                    {
                        // A failing ROLLBACK is swallowed so that the exception that caused it is
                        // the one that surfaces.
                        try { Exec(c, "ROLLBACK;"); } catch { }
                    }
                }
            }
            return id;
        }

        public static List<CleanerProfile> GetCleanerProfiles()
        {
            EnsureCreated();
            var list = new List<CleanerProfile>();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Profiles come most recently used first, and ties are ordered by name.
                cmd.CommandText = @"SELECT id,name,consultant,mappings,options
                                    FROM cleaner_profiles ORDER BY last_used DESC, name;";
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new CleanerProfile
                        {
                            Id = r.GetString(0),
                            Name = r.GetString(1),
                            Consultant = r.IsDBNull(2) ? "" : r.GetString(2),
                            Mappings = r.IsDBNull(3) ? "" : r.GetString(3),
                            Options = r.IsDBNull(4) ? "" : r.GetString(4)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Upserts by name: existing rows are updated first, and only when none matched is a new
        /// profile inserted with a fresh id and an empty consultant. Either way last_used is set to
        /// now, which moves the profile to the front of GetCleanerProfiles.
        /// </summary>
        public static void SaveCleanerProfile(string name, string mappings, string options)
        {
            EnsureCreated();
            string now = Iso.Minute(DateTime.Now);
            using (SqliteConnection c = Open())
            {
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"UPDATE cleaner_profiles
                                        SET mappings=$m, options=$o, last_used=$t WHERE name=$n;";
                    cmd.Parameters.AddWithValue("$n", name);
                    cmd.Parameters.AddWithValue("$m", mappings ?? "");
                    cmd.Parameters.AddWithValue("$o", options ?? "");
                    cmd.Parameters.AddWithValue("$t", now);
                    // Returning here disposes the command and the connection without inserting.
                    if (cmd.ExecuteNonQuery() > 0) return; // an existing profile of that name was updated
                }
                ExecParam(c, @"INSERT INTO cleaner_profiles(id,name,consultant,mappings,options,last_used)
                               VALUES($i,$n,'',$m,$o,$t);",
                    new string[] { "$i", Guid.NewGuid().ToString("N"), "$n", name, "$m", mappings ?? "", "$o", options ?? "", "$t", now });
            }
        }

        public static void SetRevSnapshotAlloc(string snapId, string json)
        {
            EnsureCreated();
            using (SqliteConnection c = Open())
                ExecParam(c, "UPDATE rev_snapshots SET alloc=$a WHERE id=$i;", new string[] { "$i", snapId, "$a", json ?? "" });
        }

        public static string GetRevSnapshotAlloc(string snapId)
        {
            EnsureCreated();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT alloc FROM rev_snapshots WHERE id=$i;";
                cmd.Parameters.AddWithValue("$i", snapId);
                object o = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no snapshot has the id and DBNull when the column
                // is empty; both answer null.
                return o == null || o == DBNull.Value ? null : (string)o;
            }
        }

        public static void SetRevSnapshotGeometry(string snapId, string geoFile, string ucs)
        {
            EnsureCreated();
            using (SqliteConnection c = Open())
                ExecParam(c, "UPDATE rev_snapshots SET geo_file=$f, ucs=$u WHERE id=$i;",
                    new string[] { "$i", snapId, "$f", geoFile ?? "", "$u", ucs ?? "" });
        }

        public static void GetRevSnapshotGeometry(string snapId, out string geoFile, out string ucs)
        {
            // The outs start as null and stay null when no row matches.
            geoFile = null;
            ucs = null;
            EnsureCreated();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT geo_file, ucs FROM rev_snapshots WHERE id=$i;";
                cmd.Parameters.AddWithValue("$i", snapId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        geoFile = r.IsDBNull(0) ? null : r.GetString(0);
                        ucs = r.IsDBNull(1) ? null : r.GetString(1);
                    }
                }
            }
        }

        public static List<RevSnapshot> GetRevSnapshots(string projectId)
        {
            EnsureCreated();
            var list = new List<RevSnapshot>();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Newest first, by the created text that SaveRevSnapshot writes with Iso.Minute.
                cmd.CommandText = @"SELECT id,label,created,drawing FROM rev_snapshots
                                    WHERE project_id=$p ORDER BY created DESC;";
                cmd.Parameters.AddWithValue("$p", projectId ?? "");
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new RevSnapshot
                        {
                            Id = r.GetString(0),
                            Label = r.IsDBNull(1) ? "" : r.GetString(1),
                            Created = r.IsDBNull(2) ? "" : r.GetString(2),
                            Drawing = r.IsDBNull(3) ? "" : r.GetString(3)
                        });
                    }
                }
            }
            return list;
        }

        public static List<RevSnapRow> GetRevSnapshotRows(string snapshotId)
        {
            EnsureCreated();
            var list = new List<RevSnapRow>();
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // There is no ORDER BY, so the rows come back in whatever order SQLite returns
                // them.
                cmd.CommandText = @"SELECT name,category,unit,qty FROM rev_snapshot_rows
                                    WHERE snapshot_id=$s;";
                cmd.Parameters.AddWithValue("$s", snapshotId ?? "");
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        list.Add(new RevSnapRow
                        {
                            Name = r.IsDBNull(0) ? "" : r.GetString(0),
                            Category = r.IsDBNull(1) ? "" : r.GetString(1),
                            Unit = r.IsDBNull(2) ? "" : r.GetString(2),
                            Qty = r.IsDBNull(3) ? 0d : Convert.ToDouble(r.GetValue(3), CultureInfo.InvariantCulture)
                        });
                    }
                }
            }
            return list;
        }

        public static void DeleteRevSnapshot(string snapshotId)
        {
            EnsureCreated();
            using (SqliteConnection c = Open())
            {
                // The rows are deleted before their header. The two deletes are separate
                // statements, not a single transaction.
                ExecParam(c, "DELETE FROM rev_snapshot_rows WHERE snapshot_id=$s;", new string[] { "$s", snapshotId });
                ExecParam(c, "DELETE FROM rev_snapshots WHERE id=$s;", new string[] { "$s", snapshotId });
            }
        }

        public static void InvalidateSettings()
        {
            // Only the office cache is dropped, and the next read reloads it. Cached project
            // settings are kept.
            lock (SettingsLock) { _settings = null; }
        }

        // The whole settings table, cached. A failed read answers empty and is not cached.
        private static Dictionary<string, string> SettingsLocked()
        {
            if (_settings != null) return _settings;
            // Keys compare ordinally. A NULL value is kept as a null entry, so TryGetValue still
            // finds the key and hands back null.
            var all = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using (SqliteConnection c = Open())
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT key,value FROM settings;";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            all[r.GetString(0)] = r.IsDBNull(1) ? null : r.GetString(1);
                }
            }
            catch (Exception e)
            {
                Fault.Note("Db.SettingsLocked — the settings table could not be read; this answer is empty and is NOT cached, so the next read tries again", e);
                return all;
            }
            _settings = all;
            return all;
        }

        /// <summary>
        /// The session's current project id. Callers treat a zero length as no project open.
        /// </summary>
        private static string ScopeId() { return SessionProject(null); }

        /// <summary>
        /// A key is project-scoped when it starts with any prefix in ProjectScopedPrefixes. Null or
        /// empty keys never are.
        /// </summary>
        private static bool IsScoped(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            foreach (string prefix in ProjectScopedPrefixes)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) return true;
            return false;
        }

        public static bool IsProjectSetting(string key) { return IsScoped(key); }

        /// <summary>
        /// Builds JobFieldPrefix + pid + ":" + key, so project "a1" and key "k" give the prefix
        /// followed by "a1:k".
        /// </summary>
        private static string ScopedKey(string projectId, string key) { return JobFieldPrefix + projectId + ":" + key; }

        // The current project's own settings, read from the attached project file, with any unsaved
        // overrides laid on top. A failed read answers empty and is not cached.
        private static Dictionary<string, string> ProjSet(string pid)
        {
            lock (SettingsLock)
            {
                // The cache is reused only for the same project id. Any other id reads the file
                // again.
                if (_projSet != null && _projSetPid == pid) return _projSet;
            }
            var read = new Dictionary<string, string>(StringComparer.Ordinal);
            string file = null;
            try
            {
                using (SqliteConnection c = Open())
                {
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT key, value FROM proj.settings;";
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                                read[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                    }
                    // The file the data came from is remembered so ProjSetFollowsAttach can tell
                    // when another file is attached.
                    file = AttachedProjFile(c);
                }
            }
            catch (Exception e)
            {
                Fault.Note("Db.ProjSet — the project's own settings could not be read; this answer is empty and is NOT cached, so the next read tries again", e);
                // The failure time is kept in _projSetFailedAt, and a later successful read clears
                // it.
                _projSetFailedAt = DateTime.UtcNow;
                return read;
            }
            _projSetFailedAt = DateTime.MinValue;
            lock (SettingsLock)
            {
                Dictionary<string, string> unsaved;
                if (_projUnsaved.TryGetValue(pid, out unsaved))
                    foreach (var kv in unsaved) read[kv.Key] = kv.Value;
                _projSet = read;
                _projSetPid = pid;
                _projSetFile = file;
            }
            return read;
        }

        private static void DropProjSet()
        {
            lock (SettingsLock)
            {
                // The settings, their project id and their source file are forgotten together, so
                // the next ProjSet call reads the file again.
                _projSet = null;
                _projSetPid = null;
                _projSetFile = null;
            }
        }

        // Drops the cached project settings when they were read from a different file than the one now attached.
        private static void ProjSetFollowsAttach(string file)
        {
            lock (SettingsLock)
            {
                // With no cache, or with either path unknown, there is nothing to compare and the
                // cache is kept.
                if (_projSet == null || string.IsNullOrEmpty(_projSetFile) || string.IsNullOrEmpty(file)) return;
                bool same;
                // The paths are compared in full form without regard to case. A path that cannot
                // be resolved counts as different, and the cache is dropped.
                try { same = string.Equals(IoPath.GetFullPath(_projSetFile), IoPath.GetFullPath(file), StringComparison.OrdinalIgnoreCase); }
                catch { same = false; }
                if (!same)
                {
                    _projSet = null;
                    _projSetPid = null;
                    _projSetFile = null;
                }
            }
        }

        private static string AttachedProjFile(SqliteConnection c)
        {
            try
            {
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    // Asks SQLite which file is attached under the schema name proj. With nothing
                    // attached, ExecuteScalar gives null, and Convert.ToString turns that into "".
                    // Any error answers null.
                    cmd.CommandText = "SELECT file FROM pragma_database_list WHERE name='proj';";
                    return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
            catch { return null; }
        }

        // Whether the current project's settings can be opened; the answer is remembered for two seconds
        // as long as the project and the presence of its file stay the same.
        public static bool ProjectSettingsReadable()
        {
            try
            {
                string pid = ScopeId();
                // With no project open there is nothing project-specific to read, so the answer is
                // true.
                if (pid.Length == 0) return true;
                DateTime now = DateTime.UtcNow;
                bool home;
                try
                {
                    string f = ProjectFileOf(pid);
                    // Whether the project file exists is part of the cache key, so the file
                    // appearing or vanishing forces a new probe within the two seconds.
                    home = !string.IsNullOrEmpty(f) && System.IO.File.Exists(f);
                }
                catch { home = false; }
                if (_probePid == pid && _probeHome == home && (now - _probeAt).TotalSeconds < 2d) return _probeOk;
                bool ok;
                try
                {
                    // The probe is only whether Open succeeds. The connection is closed at once.
                    using (Open()) { }
                    ok = true;
                }
                catch { ok = false; }
                _probePid = pid;
                _probeAt = now;
                _probeOk = ok;
                _probeHome = home;
                // A success clears the recorded failure time, and a failure stamps it with now.
                _projSetFailedAt = ok ? DateTime.MinValue : now;
                return ok;
            }
            catch { return false; }
        }

        public static bool IsProjectOverride(string key)
        {
            string pid = ScopeId();
            // True only with a project open, a scoped key, and the key present in the project's
            // own settings, unsaved overrides included. A library-saved row under the scoped key
            // does not count.
            if (pid.Length == 0 || !IsScoped(key)) return false;
            lock (SettingsLock) { return ProjSet(pid).ContainsKey(key); }
        }

        public static void ClearProjectOverride(string key)
        {
            string pid = ScopeId();
            if (pid.Length == 0 || !IsScoped(key)) return;
            EnsureCreated();
            bool deleted = false;
            string scoped = ScopedKey(pid, key);
            try
            {
                using (SqliteConnection c = Open())
                {
                    // Both the project file's row and the library-saved row under the scoped key
                    // are deleted.
                    ExecParam(c, "DELETE FROM proj.settings WHERE key=$k;", new string[] { "$k", key });
                    ExecParam(c, "DELETE FROM settings WHERE key=$k;", new string[] { "$k", scoped });
                }
                deleted = true;
            }
            catch (Exception e)
            {
                Fault.Note("Db.ClearProjectOverride(" + key + ") — the override row was NOT deleted, and the caches keep it so the UI goes on saying so", e);
            }
            // If the delete failed, the caches are left as they were.
            if (!deleted) return;
            lock (SettingsLock)
            {
                // Both deleted rows are also removed from the caches, so reads agree with the
                // database without a full reload.
                if (_settings != null) _settings.Remove(scoped);
                if (_projSet != null && _projSetPid == pid) _projSet.Remove(key);
            }
            string office;
            lock (SettingsLock) { SettingsLocked().TryGetValue(key, out office); }
            // If the office table holds a non-null value for the plain key, that value is written
            // again through SetSetting. Otherwise nothing more is written.
            if (office != null) SetSetting(key, office);
        }

        public static string GetSetting(string key)
        {
            // EnsureCreated runs even for a null key, before the key is checked.
            EnsureCreated();
            if (key == null) return null;
            // The current-project key is answered from the session, not from the table.
            if (key == CurrentProjectKey) return SessionProject(null);
            // When the test seam for "setting-from-library" is tripped, scoped keys skip the
            // project lookup and fall through to the office table.
            if (IsScoped(key) && !TestSeam.Fault("setting-from-library"))
            {
                string pid = ScopeId();
                if (pid.Length > 0)
                {
                    string v;
                    lock (SettingsLock)
                    {
                        if (ProjSet(pid).TryGetValue(key, out v)) return v; // own local OVERRIDE (NULL value ⇒ an EXPLICIT override to "")
                    }
                    lock (SettingsLock) { if (SettingsLocked().TryGetValue(ScopedKey(pid, key), out v)) return v; } // a LIBRARY-SAVED (per-project) value
                    return null; // NO OVERRIDE ⇒ UNSET — NEVER the office default
                }
            }
            // Unscoped keys, or any key with no project open, come from the office table, with
            // null for a missing key.
            lock (SettingsLock) { string v; return SettingsLocked().TryGetValue(key, out v) ? v : null; }
        }

        /// <summary>
        /// Copies office values for scoped keys into the current project's file, where the project
        /// has neither its own value nor a library-saved one. Keys under any NotOfficeDefaults
        /// prefix are skipped. Returns how many keys were sent, and 0 with no project open or
        /// nothing missing.
        /// </summary>
        internal static int SeedOfficeDefaults()
        {
            string pid = ScopeId();
            if (pid.Length == 0) return 0; // No project to seed.
            var missing = new List<KeyValuePair<string, string>>();
            lock (SettingsLock)
            {
                Dictionary<string, string> mine = ProjSet(pid);
                foreach (var e in SettingsLocked())
                {
                    string k = e.Key;
                    if (string.IsNullOrEmpty(k)) continue;
                    if (k.StartsWith(JobFieldPrefix, StringComparison.Ordinal)) continue; // a JOB'S OWN cached value lives under "p:<pid>:<key>" — it is NOT an office setting; treating it as one would silently put a job's value into OTHER projects.
                    if (!IsScoped(k)) continue; // Only the keys a project overrides end up in the project's file.
                    if (mine.ContainsKey(k)) continue;
                    if (SettingsLocked().ContainsKey(ScopedKey(pid, k))) continue;
                    bool namespace_ = false;
                    for (int n = 0; n < NotOfficeDefaults.Length; n++)
                        if (k.StartsWith(NotOfficeDefaults[n], StringComparison.Ordinal)) { namespace_ = true; break; }
                    if (!namespace_)
                        missing.Add(new KeyValuePair<string, string>(k, e.Value));
                }
            }
            if (missing.Count == 0) return 0;
            GuardWrite();
            using (SqliteConnection c = Open())
            using (SqliteTransaction t = c.BeginTransaction())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = t;
                // INSERT OR IGNORE keeps any value that reached the file after the scan, although
                // such a key is still counted in the result.
                cmd.CommandText = "INSERT OR IGNORE INTO proj.settings(key,value) VALUES($k,$v);";
                // One command is reused for every key, with only the two parameter values
                // changing.
                SqliteParameter pk = cmd.Parameters.Add("$k", SqliteType.Text), pv = cmd.Parameters.Add("$v", SqliteType.Text);
                foreach (var kv in missing)
                {
                    // A null office value is stored as NULL, which ProjSet reads back as "".
                    pk.Value = kv.Key; pv.Value = (object)kv.Value ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
                // Everything commits at once; if an insert throws, the transaction is disposed
                // without committing.
                t.Commit();
            }
            DropProjSet(); // the seed changed project data the cache does not know about.
            return missing.Count;
        }

        /// <summary>
        /// Builds explanatory UI text for a scoped key, with a different message for no project
        /// open, the project's own value, or no value of its own yet. Unscoped keys and any error
        /// give "".
        /// </summary>
        public static string SettingTierLine(string key)
        {
            try
            {
                if (!IsScoped(key)) return "";
                if (ScopeId().Length == 0) return
                    "No project is open — these are the OFFICE DEFAULTS that every new project" +
                    " starts from.";
                Project c = GetCurrentProject();
                string code = c != null && !string.IsNullOrWhiteSpace(c.Code) ? "\"" + c.Code.Trim() + "\"" : "this project";
                return IsProjectOverride(key)
                    ? "These are " + code + "'s own settings — the office defaults are untouched."
                    : "These are " + code + "'s settings. It has no value of its own for this yet " +
                      "(a change to the office defaults never reaches it); saving a change makes the" +
                      " style this project's own.";
            }
            catch { return ""; } // a label, never a gate.
        }

        // The current project's own setting keys that start with the prefix, sorted ordinally.
        public static List<string> SettingKeysWithPrefix(string prefix)
        {
            var keys = new List<string>();
            if (string.IsNullOrEmpty(prefix)) return keys;
            EnsureCreated();
            string pid = ScopeId();
            if (pid.Length == 0) return keys;
            lock (SettingsLock)
            {
                // Only the project's own set is searched, unsaved overrides included. Office
                // values and library-saved rows are not.
                foreach (string k in ProjSet(pid).Keys)
                    if (k.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(k);
            }
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        public static void DropSetting(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            EnsureCreated();
            // Dropping the current-project key also clears the session's current project.
            if (key == CurrentProjectKey) SetSessionProject("", false);
            try
            {
                using (SqliteConnection c = Open())
                {
                    if (IsScoped(key))
                    {
                        // A failing delete in the project file is ignored, so the office row is
                        // still deleted.
                        try { ExecParam(c, "DELETE FROM proj.settings WHERE key=$k;", new string[] { "$k", key }); } catch { }
                    }
                    ExecParam(c, "DELETE FROM settings WHERE key=$k;", new string[] { "$k", key });
                }
                lock (SettingsLock)
                {
                    // The key is removed from the office cache and the project cache whatever
                    // project they hold, and from every project's unsaved overrides.
                    if (_settings != null) _settings.Remove(key);
                    if (_projSet != null) _projSet.Remove(key);
                    foreach (Dictionary<string, string> unsaved in _projUnsaved.Values) unsaved.Remove(key);
                }
            }
            catch (Exception e)
            {
                Fault.Note("Db.DropSetting", e);
            }
        }

        public static int SettingWrites
        {
            // Volatile.Read makes a count written on another thread visible here.
            get { return System.Threading.Volatile.Read(ref _settingWrites); }
        }

        public static bool SetSettingIfChanged(string key, string value)
        {
            if (key == null) return false;
            string current = null;
            // If the read throws, the current value counts as null, so the write still happens.
            try { current = GetSetting(key); } catch { }
            // Null and "" are compared as equal text, but an unset key that is set to "" is still
            // written. Examples: current null and new "" writes; current "" and new null does not;
            // null and null does not. Returns true only when SetSetting was called.
            if (string.Equals(current ?? "", value ?? "", StringComparison.Ordinal)
                && (current != null || value == null)) return false; // nothing to do
            SetSetting(key, value);
            return true;
        }
    }
}
