/*
 * Rebuilds and maintains the library database's project list from the SQLite job files in a jobs
 * folder. ReadJobFile turns one job file's meta table into a Project. ReconcileJobsFromFiles
 * groups files by project id, then records a projfile_<id> mapping setting and upserts a projects
 * row for each id that has exactly one file. StampEveryJobFileOnce repeats a per-project stamping
 * pass until a marker setting says it has fully succeeded. The same partial class also keeps a
 * per-job Lately log in the attached proj schema, reads and writes a variant's lay (job row first,
 * then library), and works out a variant's tile size. Its last part packs layer and layout facts
 * into flat strings and row dictionaries for storage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Any exception, including a KeyNotFoundException when SelfKeys lacks one of the four keys
        /// indexed below, makes the result null, so callers only ever see a Project or null.
        /// </summary>
        static Project ReadJobFile(string path)
        {
            try
            {
                using (var fc = ByPath(path, readOnly: true))
                {
                    using (var lc = fc.CreateCommand())
                    {
                        // The meta table's existence is checked first, so a SQLite file without it
                        // is rejected before any query against meta runs.
                        lc.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='meta');";
                        if (Convert.ToInt64(lc.ExecuteScalar() ?? 0L) == 0L) return null;
                    }
                    // Only a null result lets the file through: a format value that is present
                    // makes the file count as not a job file, even when that value is empty.
                    if (ScalarTextParam(fc, "SELECT value FROM meta WHERE key=$k;", "$k", "format") != null) return null;
                    if (!string.IsNullOrEmpty(ScalarTextParam(fc, "SELECT value FROM meta WHERE key=$k;", "$k", "moved_to"))) return null;
                    var meta = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Every key in SelfKeys gets an entry, with "" standing in for a missing
                    // value, so the indexer reads further down do not throw for listed keys.
                    var keys = SelfKeys;
                    for (int i = 0; i < keys.Length; i++)
                        meta[keys[i]] = ScalarTextParam(fc, "SELECT value FROM meta WHERE key=$k;", "$k", keys[i]) ?? "";
                    string id = (meta["project_id"] ?? "").Trim();
                    if (id.Length == 0) return null;
                    string deletedFlag = ScalarTextParam(fc, "SELECT value FROM meta WHERE key=$k;", "$k", "project_deleted");
                    // Any non-empty value other than "0" counts as deleted. That covers the '1'
                    // written by MarkJobFileDeleted, and also any other text such as "yes".
                    if (!string.IsNullOrEmpty(deletedFlag) && deletedFlag != "0") return null;
                    return new Project {
                        Id = id,
                        Code = meta["project_code"] ?? "",
                        Name = meta["project_name"] ?? "",
                        Client = meta["project_client"] ?? "",
                        Status = "Active"
                    };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Upserts project_deleted='1' into the file's meta table, so ReadJobFile returns null for
        /// it and later reconcile passes skip it. The ON CONFLICT(key) clause needs a unique
        /// constraint on meta.key. Failures are noted and never thrown.
        /// </summary>
        internal static void MarkJobFileDeleted(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                using (var fc = ByPath(path, readOnly: false))
                    ExecParam(fc, @"INSERT INTO meta(key,value) VALUES($k,'1')
                                   ON CONFLICT(key) DO UPDATE SET value='1';",
                        new[] { "$k", "project_deleted" });
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.MarkJobFileDeleted — " + Path.GetFileName(path), ex);
            }
        }

        public static int ReconcileJobsFromFiles()
        {
            return ReconcileJobsFromFiles(DbPath, JobsFolder);
        }

        /// <summary>
        /// The return value counts project ids that have exactly one file. The count is taken
        /// before the mapping and upsert are tried, so an id whose write failed is still counted.
        /// Missing paths give 0.
        /// </summary>
        public static int ReconcileJobsFromFiles(string dbPath, string jobsDir)
        {
            int indexed = 0;
            try
            {
                if (string.IsNullOrEmpty(dbPath) || !Directory.Exists(jobsDir)) return 0;
                var files = new List<string>();
                // Both patterns are listed, and a failure to list one of them is ignored so the
                // other can still contribute files.
                foreach (string pat in new[] { "*" + Db.ProjExt, "*.lsproj" })
                {
                    try { files.AddRange(Directory.GetFiles(jobsDir, pat)); } catch { }
                }
                // byId keeps every file that claims an id, so duplicates can be found. jobById
                // keeps the Project read from the last such file.
                var byId = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                var jobById = new Dictionary<string, Project>(StringComparer.Ordinal);
                foreach (string f in files)
                {
                    Project j = ReadJobFile(f);
                    if (j == null) continue;
                    List<string> owned;
                    if (!byId.TryGetValue(j.Id, out owned)) byId[j.Id] = owned = new List<string>();
                    owned.Add(f);
                    jobById[j.Id] = j;
                }
                foreach (var kv in byId)
                {
                    Project job = jobById[kv.Key];
                    // An id claimed by two or more files is neither mapped nor upserted nor
                    // counted. Which file is the real project is left for someone to decide.
                    if (kv.Value.Count > 1)
                    {
                        var names = new List<string>();
                        foreach (string f in kv.Value) names.Add(Path.GetFileName(f));
                        Core.Fault.Note("Db.ReconcileJobsFromFiles",
                            new InvalidOperationException("Db.ReconcileJobsFromFiles — " + (job.Code ?? job.Id)
                                + " is claimed by " + kv.Value.Count + " files (" + string.Join(", ", names.ToArray())
                                + "). The mapping was left alone; one of them is not the project."));
                        continue;
                    }
                    string path = kv.Value[0];
                    indexed++;
                    try
                    {
                        // The mapping is written only when none exists or the mapped file is gone.
                        // If a different existing file is mapped, it is kept and a note is raised.
                        // The projects row is upserted in both cases.
                        string existing = ScanGetSetting(dbPath, "projfile_" + job.Id);
                        if (string.IsNullOrEmpty(existing) || !File.Exists(existing))
                            ScanSetSetting(dbPath, "projfile_" + job.Id, path);
                        else if (!SamePath(existing, path))
                            Core.Fault.Note("Db.ReconcileJobsFromFiles",
                                new InvalidOperationException("Db.ReconcileJobsFromFiles — " + (job.Code ?? job.Id)
                                    + " is in the projects folder as " + Path.GetFileName(path)
                                    + ", but the library's mapping names " + existing
                                    + ". Both exist and only one is the project; the mapping was left alone. "
                                    + "If the project opens empty, this is why."));
                        // The upsert inserts a new row as Active with the current UTC time. On an
                        // existing id it only replaces code, name and client with non-empty
                        // values, and never touches status or created_utc. Example: a file with
                        // client "" leaves a stored client "Acme" in place.
                        Busy(() =>
                        {
                            using (var c = ByPath(dbPath, readOnly: false))
                                ExecParam(c, @"INSERT INTO projects(id,code,name,client,status,created_utc)
                                      VALUES($id,$c,$n,$cl,'Active',$ts)
                                      ON CONFLICT(id) DO UPDATE SET
                                        code=CASE WHEN $c<>'' THEN $c ELSE projects.code END,
                                        name=CASE WHEN $n<>'' THEN $n ELSE projects.name END,
                                        client=CASE WHEN $cl<>'' THEN $cl ELSE projects.client END;",
                                    new[] { "$id", job.Id, "$c", job.Code ?? "", "$n", job.Name ?? "", "$cl", job.Client ?? "",
                                            "$ts", DateTime.UtcNow.ToString("o") });
                        });
                    }
                    catch (Exception ex)
                    {
                        // A busy-lock failure sets ReconcileLostToLock. The note is still raised
                        // and the loop moves on to the next id.
                        if (ex is SqliteException sx && IsBusy(sx)) ReconcileLostToLock = true;
                        Core.Fault.Note("Db.ReconcileJobsFromFiles — one project was not indexed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.ReconcileJobsFromFiles", ex);
            }
            // Settings are invalidated only when at least one id was counted. Any failure while
            // doing so is swallowed so the count is still returned.
            if (indexed > 0)
            {
                try { InvalidateSettings(); }
                catch { }
            }
            return indexed;
        }

        /// <summary>
        /// Looks for jobsDir/&lt;code&gt;&lt;ProjExt&gt; and returns that path only when the file
        /// exists. Example: code "J12" gives Path.Combine(jobsDir, "J12" + ProjExt). An empty code,
        /// or bad path characters in either argument, gives null.
        /// </summary>
        internal static string DefaultJobFileGuess(string jobsDir, string code)
        {
            if (string.IsNullOrEmpty(code) || Core.LibraryLayout.HasBadPathChars(code) || Core.LibraryLayout.HasBadPathChars(jobsDir)) return null;
            try
            {
                string fn = Path.Combine(jobsDir ?? "", code + ProjExt);
                return File.Exists(fn) ? fn : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// A SelfDescribingMarker setting of "1" means the pass has already succeeded, so the
        /// method returns at once. Otherwise each project's file is found through its mapping or
        /// the default guess and handed to StampJobFileByPath.
        /// </summary>
        internal static void StampEveryJobFileOnce(string dbPath, string jobsDir)
        {
            try
            {
                if (string.IsNullOrEmpty(dbPath)) return;
                if ((ScanGetSetting(dbPath, SelfDescribingMarker) ?? "") == "1") return;
                // A null list means the table could not be read, which is kept apart from an empty
                // list. The marker is left unset so the pass runs again.
                var all = ScanGetProjects(dbPath);
                if (all == null)
                {
                    Core.Fault.Note("Db.StampEveryJobFileOnce",
                        new InvalidOperationException("Db.StampEveryJobFileOnce — the project table could not be read; nothing stamped, the pass will run again."));
                    return;
                }
                int stamped = 0, skipped = 0;
                foreach (Project j in all)
                {
                    // Null or id-less entries are passed over without adding to skipped, so they
                    // cannot block the marker.
                    if (j == null || string.IsNullOrEmpty(j.Id)) continue;
                    try
                    {
                        string path = ScanGetSetting(dbPath, "projfile_" + j.Id);
                        if (string.IsNullOrEmpty(path)) path = DefaultJobFileGuess(jobsDir, j.Code);
                        // The default guess is tried only when there is no mapping. A mapping that
                        // names a missing file counts as skipped and does not fall back to the
                        // guess.
                        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { skipped++; continue; }
                        if (StampJobFileByPath(path, j)) stamped++; else skipped++;
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        Core.Fault.Note("Db.StampEveryJobFileOnce — project " + (j.Code ?? j.Id), ex);
                    }
                }
                int mapped = ScanCountMappings(dbPath);
                // The marker is set only when nothing was skipped and either some file was stamped
                // or there are no projects and no mappings. Example: 0 projects, 3 mappings and 0
                // skipped raises a note and leaves the marker unset. So does 4 stamped with 1
                // skipped.
                bool libraryIsEmpty = all.Count == 0 && mapped == 0;
                if (skipped == 0 && (stamped > 0 || libraryIsEmpty))
                    ScanSetSetting(dbPath, SelfDescribingMarker, "1");
                else if (skipped == 0)
                    Core.Fault.Note("Db.StampEveryJobFileOnce",
                        new InvalidOperationException("Db.StampEveryJobFileOnce — the project table is empty but "
                            + mapped + " project mapping(s) exist; nothing stamped, the marker is left unset so the pass runs again."));
                else
                    Core.Fault.Note("Db.StampEveryJobFileOnce",
                        new InvalidOperationException("Db.StampEveryJobFileOnce — " + stamped + " project file(s) stamped, "
                            + skipped + " could not be reached; the pass will run again next session."));
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.StampEveryJobFileOnce", ex);
            }
        }

        // Lately: the recent acts on a job, kept in the job file itself.
        internal static void EnsureLatelyTable(SqliteConnection fileConn)
        {
            // Creates job_lately in the given connection's main schema, which is the job file
            // itself. The column list must stay in step with the proj.job_lately definition in
            // LatelyEnsure.
            using (var c = fileConn.CreateCommand())
            {
                c.CommandText = @"CREATE TABLE IF NOT EXISTS job_lately(
  id TEXT PRIMARY KEY,
  at TEXT NOT NULL DEFAULT '',
  who TEXT NOT NULL DEFAULT '',
  kind TEXT NOT NULL DEFAULT '',
  words TEXT NOT NULL DEFAULT '');";
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates job_lately in the attached proj schema. _latelyMadeFor remembers the last
        /// project id it ran for, so the CREATE runs again only after the scope changes to another
        /// id.
        /// </summary>
        static void LatelyEnsure(SqliteConnection c, string pid)
        {
            if (string.Equals(_latelyMadeFor, pid, StringComparison.Ordinal)) return;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS proj.job_lately(
  id TEXT PRIMARY KEY,
  at TEXT NOT NULL DEFAULT '',
  who TEXT NOT NULL DEFAULT '',
  kind TEXT NOT NULL DEFAULT '',
  words TEXT NOT NULL DEFAULT '');";
                cmd.ExecuteNonQuery();
            }
            // Recorded only after the CREATE succeeds, so a failed attempt is retried on the next
            // call.
            _latelyMadeFor = pid;
        }

        /// <summary>
        /// Core.Seat.Label is used when it is non-blank. Any exception from it is swallowed, and
        /// the OS user name is the fallback.
        /// </summary>
        static string LatelyWho()
        {
            try
            {
                string seat = Core.Seat.Label;
                if (!string.IsNullOrWhiteSpace(seat)) return seat;
            }
            catch { }
            return Environment.UserName ?? "";
        }

        /// <summary>
        /// Returns false, writing nothing, when words is blank or there is no scoped project.
        /// Otherwise it inserts one row with a fresh GUID id, then trims the log to the newest
        /// LatelyKeep rows. Any failure is noted and gives false.
        /// </summary>
        public static bool LatelyAdd(string kind, string words)
        {
            if (string.IsNullOrWhiteSpace(words)) return false;
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return false;
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    LatelyEnsure(c, pid);
                    GuardWrite();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO proj.job_lately(id,at,who,kind,words) VALUES($i,$a,$w,$k,$t);";
                        cmd.Parameters.AddWithValue("$i", Guid.NewGuid().ToString());
                        // This local-time format sorts as text in time order, which the ORDER BY
                        // at clauses below depend on. rowid breaks ties within the same
                        // millisecond.
                        cmd.Parameters.AddWithValue("$a", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("$w", LatelyWho());
                        cmd.Parameters.AddWithValue("$k", (kind ?? "").Trim());
                        cmd.Parameters.AddWithValue("$t", words.Trim());
                        cmd.ExecuteNonQuery();
                    }
                    using (var trim = c.CreateCommand())
                    {
                        // Every row outside the newest LatelyKeep rows, ordered by at and then
                        // rowid, is deleted. Example: with a keep count of 3 and four rows, only
                        // the row with the earliest at goes.
                        trim.CommandText = "DELETE FROM proj.job_lately WHERE rowid NOT IN (SELECT rowid FROM proj.job_lately ORDER BY at DESC, rowid DESC LIMIT $n);";
                        trim.Parameters.AddWithValue("$n", LatelyKeep);
                        trim.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.LatelyAdd — the act was not recorded in Lately: " + words, ex);
                return false;
            }
        }

        /// <summary>
        /// Gives the newest max rows, newest first. No scope, or a max of zero or less, gives an
        /// empty list. On a read error the list keeps whatever rows were read before the failure.
        /// </summary>
        public static List<LatelyRow> LatelyList(int max)
        {
            var rows = new List<LatelyRow>();
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid) || max <= 0) return rows;
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    LatelyEnsure(c, pid);
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id,at,who,kind,words FROM proj.job_lately ORDER BY at DESC, rowid DESC LIMIT $n;";
                        cmd.Parameters.AddWithValue("$n", max);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                rows.Add(new LatelyRow { Id = S(r, 0), At = S(r, 1), Who = S(r, 2), Kind = S(r, 3), Words = S(r, 4) });
                    }
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.LatelyList — Lately could not be read", ex);
            }
            return rows;
        }

        // A variant's lay: its joint ("one" or "two" lines) and the gap between them.
        // The job's own copy is read first, then the library's.
        public static void GetVariantLay(string blockId, string variantKey, out string joint, out double gap)
        {
            // These defaults are what the caller gets whenever no row is found or an error occurs.
            joint = "one";
            gap = 0d;
            if (string.IsNullOrEmpty(blockId)) return;
            try
            {
                EnsureCreated();
                string pid = ScopeId();
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // Pass 0 reads the job's project_hatches row and pass 1 the library's
                    // block_hatches row, using slot 0 only. The job pass is skipped when there is
                    // no scoped project.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        bool inJob = pass == 0;
                        if (inJob && pid.Length == 0) continue;
                        cmd.Parameters.Clear();
                        cmd.CommandText = inJob
                            ? @"SELECT lay_joint, lay_gap FROM project_hatches
                                WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=0;"
                            : @"SELECT lay_joint, lay_gap FROM block_hatches
                                WHERE block_id=$b AND variant_key=$vk AND slot=0;";
                        if (inJob) cmd.Parameters.AddWithValue("$pid", pid);
                        cmd.Parameters.AddWithValue("$b", blockId);
                        cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
                        using (var r = cmd.ExecuteReader())
                        {
                            if (!r.Read())
                            {
                                // A missing job row for a non-empty variant key ends the search
                                // with the defaults. Only the base variant (empty key) falls
                                // through to the library row.
                                if (inJob && !string.IsNullOrEmpty(variantKey)) return;
                                continue;
                            }
                            string stored = r.IsDBNull(0) ? "" : r.GetString(0);
                            // Any stored text other than "two", compared ignoring case, reads as
                            // "one". A NULL gap reads as 0.
                            joint = string.Equals(stored, "two", StringComparison.OrdinalIgnoreCase) ? "two" : "one";
                            gap = r.IsDBNull(1) ? 0d : r.GetDouble(1);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors for which NoSuchThing is true are not noted. Either way the outputs are
                // reset to the defaults.
                if (!NoSuchThing(ex))
                    Core.Fault.Note("Db.GetVariantLay — the variant's joint reads as One Line", ex);
                joint = "one";
                gap = 0d;
            }
        }

        /// <summary>
        /// Only updates an existing slot-0 row, in the job when a project is scoped and otherwise
        /// in the library, and returns false when no row matched. For the job's base variant,
        /// SeedJobHatchCopy is called first. Exceptions are not caught here.
        /// </summary>
        public static bool SetVariantLay(string blockId, string variantKey, string joint, double gap)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            EnsureCreated();
            using (var c = Open())
            {
                string pid = ScopeId();
                bool inJob = pid.Length > 0;
                if (inJob && string.IsNullOrEmpty(variantKey)) SeedJobHatchCopy(c, pid, blockId);
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = inJob
                        ? @"UPDATE project_hatches SET lay_joint=$j, lay_gap=$g
                            WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=0;"
                        : @"UPDATE block_hatches SET lay_joint=$j, lay_gap=$g
                            WHERE block_id=$b AND variant_key=$vk AND slot=0;";
                    if (inJob) cmd.Parameters.AddWithValue("$pid", pid);
                    cmd.Parameters.AddWithValue("$b", blockId);
                    cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
                    // The joint is normalised the same way GetVariantLay reads it, so only "one"
                    // or "two" is ever stored.
                    cmd.Parameters.AddWithValue("$j", string.Equals(joint, "two", StringComparison.OrdinalIgnoreCase) ? "two" : "one");
                    cmd.Parameters.AddWithValue("$g", gap);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Same lookup as the overload below, with the matched size word dropped.
        /// </summary>
        public static bool SizeOfVariant(string blockId, string variantKey, out double l, out double w)
        {
            string word;
            return SizeOfVariant(blockId, variantKey, out l, out w, out word);
        }

        // A variant's tile size: a block size whose label is the variant's size word, then
        // one whose numbers match it, then one of the job's sizes, then the word's own numbers.
        public static bool SizeOfVariant(string blockId, string variantKey, out double l, out double w, out string word)
        {
            // Outputs start at zero, and every failure path, caught exceptions included, ends with
            // zeros and false.
            l = w = 0d;
            word = "";
            try
            {
                string size, second, third, fourth;
                // Only the first part of the split variant key, the size word, is used here.
                Core.CountEngine.SplitVariantKey(variantKey, out size, out second, out third, out fourth);
                word = (size ?? "").Trim();
                if (word.Length == 0) return false;
                double wordL, wordW;
                // numeric is true only when the word splits into two positive numbers. The second
                // and fourth steps below depend on it.
                bool numeric = TwoNumbers(word, out wordL, out wordW);
                List<BlockSize> sizes = GetBlockSizes(blockId);
                // A label match counts only when both of the block size's numbers parse as
                // positive. Otherwise the search goes on to the next size.
                foreach (BlockSize bs in sizes)
                    if (string.Equals((bs.Label ?? "").Trim(), word, StringComparison.OrdinalIgnoreCase) && Num(bs.L, out l) && Num(bs.W, out w))
                        return true;
                if (numeric)
                {
                    foreach (BlockSize bs in sizes)
                    {
                        double bl, bw;
                        // Numbers are compared with a 1e-6 tolerance, so "400" and "400.0" match.
                        if (Num(bs.L, out bl) && Num(bs.W, out bw) && Math.Abs(bl - wordL) < 1e-6 && Math.Abs(bw - wordW) < 1e-6)
                        {
                            l = bl; w = bw;
                            return true;
                        }
                    }
                }
                foreach (string js in JobSizes(blockId))
                {
                    double jl, jw;
                    // A job size must parse as two numbers. It then matches either by identical
                    // text, ignoring case, or, when the word is numeric, by equal numbers.
                    if (TwoNumbers(js, out jl, out jw)
                        && (string.Equals(js.Trim(), word, StringComparison.OrdinalIgnoreCase)
                            || numeric && Math.Abs(jl - wordL) < 1e-6 && Math.Abs(jw - wordW) < 1e-6))
                    {
                        l = jl; w = jw;
                        return true;
                    }
                }
                // As a last resort the word's own numbers are used, even though no stored size
                // backs them.
                if (numeric)
                {
                    l = wordL; w = wordW;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.SizeOfVariant — the variant's tile size reads as unknown", ex);
            }
            l = w = 0d;
            return false;
        }

        /// <summary>
        /// Accepts only a positive number after stripping "mm" and reading a comma as the decimal
        /// point. Example: " 1,5 MM " becomes "1.5", giving 1.5 and true. "0" gives false.
        /// </summary>
        static bool Num(string s, out double v)
        {
            v = 0d;
            return double.TryParse((s ?? "").Trim().ToLowerInvariant().Replace("mm", "").Replace(',', '.').Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0d;
        }

        /// <summary>
        /// True only when both the first and second parts from SplitSize pass Num. The rest part is
        /// ignored.
        /// </summary>
        static bool TwoNumbers(string text, out double l, out double w)
        {
            l = w = 0d;
            string first, second, rest;
            Core.VariantCode.SplitSize(text, out first, out second, out rest);
            return Num(first, out l) && Num(second, out w);
        }

        /// <summary>
        /// Both fact tables are created from their DDL constants before the column additions, which
        /// assume job_layer_facts exists.
        /// </summary>
        internal static void EnsureLayerFactsTable(SqliteConnection fileConn)
        {
            using (var c = fileConn.CreateCommand()) { c.CommandText = LayerFactsDdl; c.ExecuteNonQuery(); }
            using (var c = fileConn.CreateCommand()) { c.CommandText = LayoutFactsDdl; c.ExecuteNonQuery(); }
            // A job file from before this column: add it. Idempotent by design.
            try { using (var c = fileConn.CreateCommand()) { c.CommandText = "ALTER TABLE job_layer_facts ADD COLUMN reads TEXT;"; c.ExecuteNonQuery(); } }
            catch { }
            // Each ALTER sits in its own try, so a failure on the reads column does not stop the
            // styles column from being added.
            try { using (var c = fileConn.CreateCommand()) { c.CommandText = "ALTER TABLE job_layer_facts ADD COLUMN styles TEXT;"; c.ExecuteNonQuery(); } }
            catch { }
        }

        // A count-per-key map flattened to one string: key=count entries separated by tabs.
        static string Pack(Dictionary<string, int> d)
        {
            // Tabs and '=' in keys are replaced with spaces so they cannot break the format.
            // Example: {"a=b":2, "c":5} packs to "a b=2<TAB>c=5". A null map packs to "".
            var sb = new System.Text.StringBuilder();
            if (d != null) foreach (var kv in d)
            {
                if (sb.Length > 0) sb.Append('\t');
                sb.Append((kv.Key ?? "").Replace('\t', ' ').Replace('=', ' ')).Append('=')
                  .Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each tab-separated part is split at its last '=', and parts with an empty key or a
        /// non-integer count are dropped. Example: "a b=2&lt;TAB&gt;c=5" gives {"a b":2, "c":5}. A
        /// repeated key keeps its last count, and an empty string gives an empty map.
        /// </summary>
        static Dictionary<string, int> Unpack(string s)
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string part in (s ?? "").Split('\t'))
            {
                int e = part.LastIndexOf('='), n;
                if (e > 0 && Int32.TryParse(part.Substring(e + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    d[part.Substring(0, e)] = n;
            }
            return d;
        }

        // A layer's hatch and text readings and the drawing's Den and scale, packed into one
        // '|'-separated string. Numbers are culture-invariant and round-trip exact.
        static string ReadsOf(LandscapeSuite.Core.LayerFact l, LandscapeSuite.Core.DrawingLayers s)
        {
            Func<double, string> n = v => v.ToString("R", CultureInfo.InvariantCulture);
            // Eight fields, in the order ReadsInto reads them back: hatch ground mm, text ground
            // mm, pattern, type, scale, angle, Den and MmPerUnit. A '|' in the pattern becomes a
            // space.
            return n(l.HatchGroundMm) + "|" + n(l.TextGroundMm) + "|"
                + (l.HatchPattern ?? "").Replace("|", " ") + "|" + l.HatchType + "|"
                + n(l.HatchScale) + "|" + n(l.HatchAngle) + "|" + n(s.Den) + "|" + n(s.MmPerUnit);
        }

        /// <summary>
        /// A string with fewer than eight fields leaves both targets untouched. Fields after the
        /// eighth are ignored, unparsable numbers read as 0, and the hatch type is truncated to an
        /// int.
        /// </summary>
        static void ReadsInto(string s, LandscapeSuite.Core.LayerFact f, LandscapeSuite.Core.DrawingLayers s2)
        {
            string[] p = (s ?? "").Split('|');
            if (p.Length < 8) return;
            Func<string, double> n = t =>
            {
                double v;
                return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0d;
            };
            f.HatchGroundMm = n(p[0]); f.TextGroundMm = n(p[1]); f.HatchPattern = p[2];
            f.HatchType = (int)n(p[3]); f.HatchScale = n(p[4]); f.HatchAngle = n(p[5]);
            s2.Den = n(p[6]); s2.MmPerUnit = n(p[7]);
        }

        // When a job file's layer facts were last read.
        public static DateTime LayerFactsReadAt(string path)
        {
            // A null or empty path, or one never recorded, gives default(DateTime). The dictionary
            // is its own lock, so writers must lock the same object.
            if (string.IsNullOrEmpty(path)) return default(DateTime);
            lock (_layerFactsReadAt)
            {
                DateTime t;
                return _layerFactsReadAt.TryGetValue(path, out t) ? t : default(DateTime);
            }
        }

        /// <summary>
        /// Builds one column-name-to-value row per layer. Flags are stored as 1 or 0, and current
        /// is set when the layer's name equals s.Current ignoring case.
        /// </summary>
        static List<IDictionary<string, object>> LayerRowsOf(LandscapeSuite.Core.DrawingLayers s)
        {
            var rows = new List<IDictionary<string, object>>();
            foreach (var l in s.Layers)
            {
                var items = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var kv in l.Items)
                {
                    string kind;
                    l.ItemKind.TryGetValue(kv.Key, out kind);
                    // Each item key is joined to its kind with U+001F. When no kind is recorded,
                    // kind is null and the key just ends with the separator.
                    items[kv.Key + "\u001F" + kind] = kv.Value;
                }
                rows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "name", l.Name ?? "" }, { "color", l.Color ?? "" }, { "linetype", l.Linetype ?? "" },
                    { "weight", l.Weight ?? "" }, { "description", l.Description ?? "" },
                    { "plot", l.Plot ? 1 : 0 }, { "off", l.Off ? 1 : 0 }, { "frozen", l.Frozen ? 1 : 0 }, { "locked", l.Locked ? 1 : 0 },
                    { "xref", l.Xref ? 1 : 0 }, { "things", l.Things }, { "tags", l.Tags },
                    { "items", Pack(items) }, { "kinds", Pack(l.ByKind) },
                    { "current", string.Equals(l.Name, s.Current, StringComparison.OrdinalIgnoreCase) ? 1 : 0 },
                    { "reads", ReadsOf(l, s) },
                    { "styles", Pack(l.Styles) }
                });
            }
            return rows;
        }

        /// <summary>
        /// One row per layout with its style sheet name, and its two flags stored as 1 or 0.
        /// </summary>
        static List<IDictionary<string, object>> LayoutRowsOf(LandscapeSuite.Core.DrawingLayers s)
        {
            var rows = new List<IDictionary<string, object>>();
            foreach (var l in s.Layouts)
                rows.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "name", l.Name ?? "" }, { "style_sheet", l.StyleSheet ?? "" },
                    { "plot_styles", l.PlotStyles ? 1 : 0 }, { "transparency", l.Transparency ? 1 : 0 }
                });
            return rows;
        }

        /// <summary>
        /// Runs sql inside tx with $p bound to path, and maps result columns to the given names by
        /// position. The query must select at least as many columns as there are names, in the same
        /// order. A NULL becomes null in the row.
        /// </summary>
        static List<IDictionary<string, object>> StoredRows(SqliteConnection c, SqliteTransaction tx, string sql, string[] columns, string path)
        {
            var rows = new List<IDictionary<string, object>>();
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx; cmd.CommandText = sql; cmd.Parameters.AddWithValue("$p", path);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new Dictionary<string, object>(StringComparer.Ordinal);
                        for (int i = 0; i < columns.Length; i++)
                            row[columns[i]] = r.IsDBNull(i) ? null : r.GetValue(i);
                        rows.Add(row);
                    }
            }
            return rows;
        }
    }
}
