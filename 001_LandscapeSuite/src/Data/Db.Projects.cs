/*
 * Project-level storage over SQLite. It creates, lists and edits project rows, their stages and
 * their revisions, and reads a per-project summary for any job, either through the shared
 * connection or by opening another project's file read-only behind a cache keyed on file stamps
 * and guarded by FactsLock. It also collects every table entry and setting that names a drawing
 * path, runs one-shot moves of Planters shelf codes for the library and for each project, and
 * reads and writes a variant's Prints As, checking the current project before the library. Most
 * public entry points call EnsureCreated before they open a connection. CreateProject sets the
 * shared AdoptPrefixesOff flag only while it makes the new project current.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Reads the scan time stored for one drawing path in the attached project's drawing_scans
        /// table. The COALESCE turns a NULL time into "", and a path with no row makes
        /// ExecuteScalar return null, which also comes back as "".
        /// </summary>
        private static string ScannedAt(SqliteConnection c, string path)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(scanned_utc,'') FROM proj.drawing_scans WHERE path=$p;";
                cmd.Parameters.AddWithValue("$p", path);
                object o = cmd.ExecuteScalar();
                return (o == null || o is DBNull) ? "" : o.ToString();
            }
        }

        // Every place the project keeps a key or value that names this drawing path:
        // the re-pathable tables, the path-keyed setting families, the followed-type
        // and title keys, and the settings whose values hold the path.
        public static List<Db.PathKeyPlace> FindByPath(string pid, string path)
        {
            List<Db.PathKeyPlace> found = new List<Db.PathKeyPlace>();
            // A blank path returns an empty list before any connection is opened.
            if (string.IsNullOrWhiteSpace(path)) return found;
            // Stored keys are matched through DrawingPath.Same rather than plain string equality,
            // so every check below follows its rules.
            Func<string, bool> same = p => DrawingPath.Same(p, path);
            using (SqliteConnection c = Open())
            {
                foreach (Db.RePathTable table in RePathTables)
                {
                    // Each table is read under its own try, so a table that fails to read is
                    // skipped and the remaining tables are still searched.
                    try
                    {
                        foreach (string key in Distinct(c, table.Select))
                            if (same(key))
                                found.Add(new Db.PathKeyPlace { Census = table.Census, Store = table.Table + "." + table.Column, Key = key });
                    }
                    catch { }
                }
            }
            // Builds the list of key prefixes to scan: the shared PathKeyFamilies, then five paper
            // and title prefixes.
            List<KeyValuePair<string, string>> families = new List<KeyValuePair<string, string>>();
            foreach (string family in PathKeyFamilies)
                families.Add(new KeyValuePair<string, string>(family, family));
            foreach (string family in new string[] { "pj_paperrows:", "pj_paperleft:", "pj_papernot:", "pj_paperenl:", "pj_dwg_title_" })
                families.Add(new KeyValuePair<string, string>(family, family));
            // Records every key already reported, so a key that matches several prefixes, or is
            // found again by the direct lookups further down, is listed only once.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> family in families)
            {
                foreach (string key in SettingKeysWithPrefix(family.Key))
                {
                    if (!seen.Add(key)) continue;
                    // Strips the prefix and any '|' suffix. For example, "pj_paperleft:" + path +
                    // "|2" leaves just the path to compare.
                    string rest = key.Substring(family.Key.Length);
                    int bar = rest.IndexOf('|');
                    if (bar >= 0) rest = rest.Substring(0, bar);
                    // A key also counts when its remainder equals DrawingPath.Key(path), ignoring
                    // case, so families that store the keyed form of the path are found too.
                    if (same(rest) || string.Equals(rest, DrawingPath.Key(path), StringComparison.OrdinalIgnoreCase))
                        found.Add(new Db.PathKeyPlace { Census = family.Key, Store = "setting", Key = key });
                }
            }
            string followed = LandscapeSuite.Core.Types.TypeFollow.FollowedKey(path);
            // The followed-type key and the size key, which uses Hash8 of the trimmed, lower-cased
            // path, are built directly from the path. Each is reported only when the setting
            // exists and the prefix scan has not already listed it.
            foreach (string key in new string[] { followed, "pj_sizefollowed_" + FurnitureShapes.Hash8(path.Trim().ToLowerInvariant()) })
            {
                if (seen.Add(key) && GetSetting(key) != null)
                    found.Add(new Db.PathKeyPlace { Census = "pj_sizefollowed_", Store = "setting", Key = key });
            }
            // The drawing's title key is also checked directly, under the same seen-once rule.
            string titleKey = DrawingTitleKey(path);
            if (seen.Add(titleKey) && GetSetting(titleKey) != null)
                found.Add(new Db.PathKeyPlace { Census = "pj_dwg_title_", Store = "setting", Key = titleKey });
            // The value scan runs under one try. A failure ends this pass but keeps everything
            // already found.
            try
            {
                // Unlike the passes above, this one reports a setting because its value holds the
                // path, whatever its key is.
                foreach (string family in RePathValueFamilies)
                    foreach (string key in SettingKeysWithPrefix(family))
                        if (ValueHoldsPath(GetSetting(key), same))
                            found.Add(new Db.PathKeyPlace { Census = family, Store = "setting", Key = key });
            }
            catch { }
            return found;
        }

        // The site library's shelves headed "Planters".
        internal static List<Category> PlanterShelves(IList<Category> cats)
        {
            // A null category list gives an empty result.
            List<Category> shelves = new List<Category>();
            if (cats == null) return shelves;
            foreach (Category cat in cats)
            {
                // Keeps only categories that have a parent, belong to the "site" library and sit
                // under a shelf headed "Planters". Top-level categories are never returned.
                if (cat != null && !string.IsNullOrEmpty(cat.ParentId)
                    && Libraries.OfCategory(cat.Id, cats) == "site"
                    && Libraries.SiteHeadOfShelf(cat) == "Planters")
                    shelves.Add(cat);
            }
            return shelves;
        }

        // Moves the library's Planters shelves from the old PL prefix to PN, once.
        public static void PlanterPrefixOnce()
        {
            try
            {
                // The database must exist before the marker setting is read.
                EnsureCreated();
                // The marker makes this a one-shot move. Once it is "1", later launches return at
                // once.
                if (GetSetting(PlanterPrefixMarker) == "1") return;
                int changed = 0;
                foreach (Category cat in PlanterShelves(Db.Library.Categories()))
                {
                    // Compares the trimmed code with OldPlanterPrefix, ignoring case, so a stored
                    // " pl " also matches.
                    if (string.Equals((cat.Code ?? "").Trim(), OldPlanterPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        SetCategoryCode(cat.Id, "PN");
                        changed++;
                    }
                }
                // The marker is set even when no shelf changed, so later launches skip the scan.
                // An exception before this line leaves it unset, and the move runs again next
                // launch.
                SetSetting(PlanterPrefixMarker, "1");
                // The action is logged only when at least one shelf was recoded.
                if (changed > 0)
                    Fault.Act("library › the Planters shelf numbers by PN now (was PL), once (Planter Card, owner 3 Nov)");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.PlanterPrefixOnce — the Planters shelf keeps PL; tried again next launch", ex);
            }
        }

        // The same move for one project's own shelf codes, once per project.
        internal static void PlanterPrefixProjectOnce(string pid)
        {
            try
            {
                // The marker lives in the project's own meta, so each project is moved once,
                // whatever the library has done.
                if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, PlanterPrefixMarker) == "1") return;
                // Changes are gathered first and then written in a single SetProjectCategoryCodes
                // call.
                Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Category cat in PlanterShelves(GetCategoriesFlat()))
                {
                    // Reads the project's own code for each shelf rather than the library's code.
                    if (string.Equals((ProjectCategoryCode(cat.Id) ?? "").Trim(), OldPlanterPrefix, StringComparison.OrdinalIgnoreCase))
                        codes[cat.Id] = "PN";
                }
                if (codes.Count > 0) SetProjectCategoryCodes(codes);
                // The marker is written only after the codes are saved, so an exception while
                // writing leaves the project to be retried on its next open.
                SetProjectMeta(pid, PlanterPrefixMarker, "1");
                if (codes.Count > 0)
                    Fault.Act("project › its Planters shelf numbers by PN now (was PL), once (Planter Card, owner 3 Nov)");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.PlanterPrefixProjectOnce — the project's Planters shelf keeps PL; tried again next open", ex);
            }
        }

        // A variant's Prints As: the current project's row first, then the library's.
        // A named variant with no row in the project reads as not set.
        public static string GetVariantPrintsAs(string blockId, string variantKey)
        {
            // A blank block id reads as not set, with no database access.
            if (string.IsNullOrEmpty(blockId)) return "";
            try
            {
                EnsureCreated();
                // An empty scope means there is no current project, so only the library pass runs.
                string scope = ScopeId();
                using (SqliteConnection c = Open())
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    // Pass 0 reads project_hatches for the current project and pass 1 reads
                    // block_hatches. Only slot 0 is consulted.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        bool inProject = pass == 0;
                        if (inProject && scope.Length == 0) continue;
                        // The same command object serves both passes, so the parameters are
                        // cleared before each one is bound again.
                        cmd.Parameters.Clear();
                        cmd.CommandText = inProject
                            ? "SELECT prints_as FROM project_hatches WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=0;"
                            : "SELECT prints_as FROM block_hatches WHERE block_id=$b AND variant_key=$vk AND slot=0;";
                        if (inProject) cmd.Parameters.AddWithValue("$pid", scope);
                        cmd.Parameters.AddWithValue("$b", blockId);
                        // A null variant key is read as "", the base variant.
                        cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
                        using (SqliteDataReader r = cmd.ExecuteReader())
                        {
                            // With no project row, a named variant stops here and reads as not
                            // set, while the base variant falls through to the library's row. For
                            // example, variant "B" with no project row gives "" even if the
                            // library has one.
                            if (!r.Read())
                            {
                                if (inProject && !string.IsNullOrEmpty(variantKey)) return "";
                                continue;
                            }
                            // A NULL prints_as reads as "".
                            return r.IsDBNull(0) ? "" : r.GetString(0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors that NoSuchThing accepts are passed over silently, and any other error is
                // noted. Either way the result is "".
                if (!NoSuchThing(ex))
                    Fault.Note("Db.GetVariantPrintsAs — the variant's Prints As reads as not set", ex);
            }
            return "";
        }

        /// <summary>
        /// Only updates an existing slot-0 row and never inserts one. Returns true when at least
        /// one row changed, and false when nothing matched or the block id is blank.
        /// </summary>
        public static bool SetVariantPrintsAs(string blockId, string variantKey, string printsAs)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            EnsureCreated();
            using (SqliteConnection c = Open())
            {
                string scope = ScopeId();
                bool inProject = scope.Length > 0;
                // For the base variant inside a project, SeedJobHatchCopy runs first on the same
                // connection. Named variants skip it, so their update lands only if a project row
                // already exists.
                if (inProject && string.IsNullOrEmpty(variantKey)) SeedJobHatchCopy(c, scope, blockId);
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = inProject
                        ? "UPDATE project_hatches SET prints_as=$p WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=0;"
                        : "UPDATE block_hatches SET prints_as=$p WHERE block_id=$b AND variant_key=$vk AND slot=0;";
                    if (inProject) cmd.Parameters.AddWithValue("$pid", scope);
                    cmd.Parameters.AddWithValue("$b", blockId);
                    cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
                    cmd.Parameters.AddWithValue("$p", printsAs ?? "");
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Creates the project without applying a project file.
        /// </summary>
        public static Project CreateProject(string code, string name, string client, string location)
        {
            return CreateProject(code, name, client, location, null);
        }

        // Adds the project row, applies a chosen project file, makes it current and lays in
        // the library's prefixes and the office defaults. LastCreateTiming keeps how long each step took.
        public static Project CreateProject(string code, string name, string client, string location, string projFile)
        {
            EnsureCreated();
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            long inserted = 0L;
            long filed = 0L;
            long current = 0L;
            // Inputs are trimmed, and the code is also upper-cased. For example, " ab12 " is
            // stored as "AB12". A new project always starts as Active.
            Project p = new Project
            {
                Id = Guid.NewGuid().ToString(),
                Code = (code ?? "").Trim().ToUpperInvariant(),
                Name = (name ?? "").Trim(),
                Client = (client ?? "").Trim(),
                Location = (location ?? "").Trim(),
                Status = "Active"
            };
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO projects(id,code,name,client,location,status,created_utc)" +
                    " VALUES($id,$code,$name,$client,$loc,$st,$ts);";
                cmd.Parameters.AddWithValue("$id", p.Id);
                cmd.Parameters.AddWithValue("$code", p.Code);
                cmd.Parameters.AddWithValue("$name", p.Name);
                cmd.Parameters.AddWithValue("$client", p.Client);
                cmd.Parameters.AddWithValue("$loc", p.Location);
                cmd.Parameters.AddWithValue("$st", p.Status);
                // created_utc is stored in round-trip "o" format, the order GetProjects sorts by.
                cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            // The timing checkpoints are cumulative milliseconds from the start of creation.
            inserted = sw.ElapsedMilliseconds;
            // A project file that fails to apply is noted. The project row stays, and creation
            // carries on.
            if (!string.IsNullOrEmpty(projFile))
            {
                try { InitProjectFile(p.Id, projFile); }
                catch (Exception ex) { Fault.Note("Db.CreateProject — the chosen project file was not applied", ex); }
            }
            filed = sw.ElapsedMilliseconds;
            // The flag is on only while SetCurrentProject runs, and the finally block clears it
            // even if that call throws. The library's prefixes are then copied explicitly on the
            // next line.
            AdoptPrefixesOff = true;
            try { SetCurrentProject(p.Id); }
            finally { AdoptPrefixesOff = false; }
            current = sw.ElapsedMilliseconds;
            // Each seeding step has its own try, so one failure is noted and the remaining steps
            // still run.
            try { CopyLibraryPrefixesToProject(false); }
            catch (Exception ex) { Fault.Note("Db.CreateProject — the library's prefixes were not copied; this project reads the library's until it saves its own", ex); }
            try { SeedOfficeDefaults(); }
            catch (Exception ex) { Fault.Note("Db.CreateProject — the office defaults were not laid in; the first open lays them (v114)", ex); }
            try { NewProjectCodeStyle(); }
            catch (Exception ex) { Fault.Note("Db.CreateProject — the new project's Hardscape code style was not set; it reads Name Abbreviation until the Codes window saves one", ex); }
            try { SeedOfficeKinds(); }
            catch (Exception ex) { Fault.Note("Db.CreateProject — the office's kind table was not laid in; the first open lays it (v119)", ex); }
            try { SeedToolKinds(); }
            catch (Exception ex) { Fault.Note("Db.CreateProject — the tools' layer rows were not laid in; the first open lays them (v121)", ex); }
            StampJobFile(p);
            try { LandscapeSuite.Core.TitleBlocks.TbStore.TakeOfficeStandard(); }
            catch (Exception ex) { Fault.Note("Db.CreateProject — the Office Standard title block was not copied; The Title Block ▸ Start From… ▸ The Office Standard can take it", ex); }
            // Turns the checkpoints into per-step spans. For example, checkpoints at 12, 40 and 55
            // with 90 in total give "insert 12 · file 28 · current 15 · stamp 35". The stamp span
            // covers everything after making the project current.
            LastCreateTiming = "insert " + inserted.ToString()
                + " · file " + (filed - inserted).ToString()
                + " · current " + (current - filed).ToString()
                + " · stamp " + (sw.ElapsedMilliseconds - current).ToString();
            return p;
        }

        // A new project's Hardscape code style; a project that gets it also groups its schedule by it.
        internal static void NewProjectCodeStyle()
        {
            // Without a current project there is nowhere to write, so nothing happens.
            if (ScopeId().Length == 0) return;
            GuardWrite();
            using (SqliteConnection c = Open())
            using (SqliteTransaction tx = c.BeginTransaction())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // INSERT OR IGNORE keeps any code style the project already has.
                cmd.CommandText = "INSERT OR IGNORE INTO proj.settings(key,value) VALUES($k,$v);";
                SqliteParameter k = cmd.Parameters.Add("$k", SqliteType.Text);
                SqliteParameter v = cmd.Parameters.Add("$v", SqliteType.Text);
                k.Value = "hs_code_mode";
                v.Value = NewProjectHsMode;
                // The schedule grouping is written only when the code style row was newly
                // inserted. A project that already had a style keeps its grouping.
                if (cmd.ExecuteNonQuery() > 0)
                {
                    k.Value = "sched_group";
                    v.Value = "app";
                    cmd.ExecuteNonQuery();
                }
                // Both settings commit together, or neither does.
                tx.Commit();
            }
            DropProjSet();
        }

        // All projects, newest first.
        public static List<Project> GetProjects()
        {
            EnsureCreated();
            List<Project> list = new List<Project>();
            // If Open throws InvalidOperationException, a direct, unpooled connection to DbPath
            // with a 3-second timeout is used instead. The using block below disposes whichever
            // connection was opened.
            SqliteConnection c;
            try
            {
                c = Open();
            }
            catch (InvalidOperationException)
            {
                c = new SqliteConnection("Data Source=" + DbPath + ";Default Timeout=3;Pooling=False");
                c.Open();
            }
            using (c)
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,code,name,client,location,status," +
                    "consultant,type,started,notes" +
                    " FROM projects ORDER BY created_utc DESC;";
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new Project {
                            Id = r.GetString(0), Code = r.GetString(1), Name = S(r, 2), Client = S(r, 3),
                            Location = S(r, 4), Status = S(r, 5), Consultant = S(r, 6), Type = S(r, 7),
                            Started = S(r, 8), Notes = S(r, 9) });
            }
            return list;
        }

        /// <summary>
        /// Reads column i as a string, giving "" for NULL.
        /// </summary>
        private static string S(SqliteDataReader r, int i)
        {
            return r.IsDBNull(i) ? "" : r.GetString(i);
        }

        public static void UpdateProject(Project p)
        {
            // A null project, or one without an id, is ignored.
            if (p == null || string.IsNullOrEmpty(p.Id)) return;
            EnsureCreated();
            using (SqliteConnection c = Open())
            {
                // The code is not written here; SetProjectCode handles it. A null status is saved
                // as "Active" and other null fields as "".
                ExecParam(c, "UPDATE projects SET" +
                    " name=$n, client=$cl, location=$lo, status=$st," +
                    " consultant=$co, type=$ty, started=$sd, notes=$no" +
                    " WHERE id=$id;",
                    new string[] {
                        "$n", p.Name ?? "", "$cl", p.Client ?? "", "$lo", p.Location ?? "",
                        "$st", p.Status ?? "Active", "$co", p.Consultant ?? "", "$ty", p.Type ?? "",
                        "$sd", p.Started ?? "", "$no", p.Notes ?? "", "$id", p.Id });
            }
            // The job file is stamped after the row is updated.
            StampJobFile(p);
        }

        public static void SetProjectCode(string projectId, string code)
        {
            // A blank id or code is ignored.
            if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(code)) return;
            EnsureCreated();
            using (SqliteConnection c = Open())
            {
                // The code is trimmed but, unlike in CreateProject, not upper-cased.
                ExecParam(c, "UPDATE projects SET code=$c WHERE id=$id;", new string[] { "$c", code.Trim(), "$id", projectId });
            }
            // The projects row is already updated at this point. A failure writing the project's
            // meta is only noted.
            try
            {
                SetProjectMeta(projectId, "project_code", code.Trim());
            }
            catch (Exception ex)
            {
                Fault.Note("Db.SetProjectCode — the project file was not told its new code", ex);
            }
        }

        // Every stage in StageNames order, with what the project has recorded against each.
        public static List<ProjectStage> GetStages(string projectId)
        {
            EnsureCreated();
            // Rows are keyed by stage name, ignoring case. If two rows differ only in case, the
            // one read last wins.
            Dictionary<string, ProjectStage> byName = new Dictionary<string, ProjectStage>(StringComparer.OrdinalIgnoreCase);
            // An empty project id skips the query, so every stage comes back blank.
            if (!string.IsNullOrEmpty(projectId))
            {
                using (SqliteConnection c = Open())
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT stage,sort,started,completed,note FROM project_stages WHERE project_id=$p;";
                    cmd.Parameters.AddWithValue("$p", projectId);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            byName[S(r, 0)] = new ProjectStage {
                                Stage = S(r, 0), Sort = r.IsDBNull(1) ? 0 : r.GetInt32(1),
                                Started = S(r, 2), Completed = S(r, 3), Note = S(r, 4) };
                }
            }
            List<ProjectStage> list = new List<ProjectStage>();
            // Output follows StageNames order. Stored rows whose names are not in StageNames are
            // dropped, and missing stages appear blank.
            for (int i = 0; i < StageNames.Length; i++)
            {
                ProjectStage st;
                if (!byName.TryGetValue(StageNames[i], out st))
                    st = new ProjectStage { Stage = StageNames[i] };
                // Sort is overwritten with the StageNames index, whatever value was stored.
                st.Sort = i;
                list.Add(st);
            }
            return list;
        }

        public static void SetStage(string projectId, string stage, string started, string completed, string note)
        {
            if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(stage)) return;
            EnsureCreated();
            // A stage not in StageNames gets sort -1, and GetStages will not list it.
            int sort = Array.IndexOf(StageNames, stage);
            using (SqliteConnection c = Open())
            {
                // The upsert targets the (project_id, stage) unique key. An existing row has all
                // four fields replaced, with nulls stored as "".
                ExecParam(c, "INSERT INTO project_stages(project_id,stage,sort,started,completed,note)" +
                    " VALUES($p,$s,$o,$a,$b,$n)" +
                    " ON CONFLICT(project_id,stage) DO UPDATE SET" +
                    " started=$a, completed=$b, note=$n, sort=$o;",
                    new string[] {
                        "$p", projectId, "$s", stage, "$o", sort.ToString(),
                        "$a", started ?? "", "$b", completed ?? "", "$n", note ?? "" });
            }
        }

        // The last stage started and not yet completed, or "".
        public static string CurrentStage(string projectId)
        {
            // The last match in StageNames order wins. For example, if Concept is started and
            // completed, and Design and Tender are both started and not completed, the result is
            // Tender.
            ProjectStage open = null;
            foreach (ProjectStage st in GetStages(projectId))
            {
                if (!string.IsNullOrWhiteSpace(st.Started) && string.IsNullOrWhiteSpace(st.Completed))
                    open = st;
            }
            return open != null ? open.Stage : "";
        }

        // One project's standing: its open stage, last touch, latest revision, counts and
        // last health line. The current project reads through the open connection; any
        // other reads its own file read-only, cached against the file's and its -wal's stamp.
        // Nothing is written to either file.
        public static Db.JobFacts FactsOf(string pid)
        {
            // An empty id, a missing file or any failure returns an empty JobFacts, which is not
            // cached.
            Db.JobFacts f = new Db.JobFacts();
            if (string.IsNullOrEmpty(pid)) return f;
            try
            {
                EnsureCreated();
                // The current project id is compared ordinally.
                string cur = GetSetting(CurrentProjectKey) ?? "";
                bool onFile = false;
                string stamp = null;
                SqliteConnection c;
                if (string.Equals(pid, cur, StringComparison.Ordinal))
                {
                    c = Open();
                }
                else
                {
                    string file = ProjectFileOf(pid);
                    if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file)) return f;
                    // The cache key is the stamps of the database file and its -wal, in the form
                    // "ticks:length|ticks:length", or with "-" for an absent -wal.
                    string stampKey = FileStampOf(file) + "|" + FileStampOf(file + "-wal");
                    lock (FactsLock)
                    {
                        JobFacts cached;
                        // When both stamps still match the cached entry, that entry is returned
                        // without opening the file.
                        if (_facts.TryGetValue(pid, out cached) && cached.FileStamp == stampKey) return cached;
                    }
                    stamp = stampKey;
                    // The other project's file is opened read-only with a 1-second timeout and no
                    // pooling.
                    c = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Default Timeout=1;Pooling=False");
                    c.Open();
                    onFile = true;
                }
                using (c)
                {
                    string ps = "project_stages";
                    // In its own file, the project's tables carry no prefix. Through the shared
                    // connection, they sit under the proj schema.
                    string mt = onFile ? "meta" : "proj.meta";
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        // The open stage here is the one with the highest stored sort that is
                        // started and not completed, not the last one in StageNames order as in
                        // CurrentStage.
                        cmd.CommandText = "SELECT stage,sort FROM " + ps + " WHERE project_id=$p"
                            + " AND COALESCE(started,'')<>'' AND COALESCE(completed,'')=''"
                            + " ORDER BY sort DESC LIMIT 1;";
                        cmd.Parameters.AddWithValue("$p", pid);
                        object o = cmd.ExecuteScalar();
                        f.Stage = (o == null || o == DBNull.Value) ? "" : o.ToString();
                    }
                    // Who last touched the job, and when.
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT key,value FROM " + mt + " WHERE key IN ('last_touch_utc','last_touch_label');";
                        using (SqliteDataReader r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                string k = r.IsDBNull(0) ? "" : r.GetString(0);
                                string v = r.IsDBNull(1) ? "" : r.GetString(1);
                                if (k == "last_touch_utc") f.TouchedUtc = v;
                                else if (k == "last_touch_label") f.TouchedBy = v;
                            }
                    }
                    string pr = onFile ? "" : "proj.";
                    try
                    {
                        // An own issue shows by its name; a file without those columns
                        // falls back to the latest full revision.
                        using (SqliteCommand cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "SELECT rev, COALESCE(kind,'full'), COALESCE(issue_name,'') FROM " + pr + "project_revisions WHERE project_id=$p"
                                + " AND COALESCE(kind,'full') IN ('full','own') ORDER BY date DESC, rowid DESC LIMIT 1;";
                            cmd.Parameters.AddWithValue("$p", pid);
                            using (SqliteDataReader r = cmd.ExecuteReader())
                            {
                                // An "own" issue with a name shows that name. Otherwise the rev
                                // value shows, so for example a full revision "C" shows "C". No
                                // row shows "".
                                if (!r.Read()) f.Rev = "";
                                else if (r.GetString(1) == "own" && !r.IsDBNull(2) && r.GetString(2).Length > 0) f.Rev = r.GetString(2);
                                else f.Rev = r.IsDBNull(0) ? "" : r.GetValue(0).ToString();
                            }
                        }
                    }
                    catch
                    {
                        // The fallback reads only full revisions by rev, for files whose revision
                        // table lacks the newer columns. If it also fails, Rev is "".
                        try
                        {
                            using (SqliteCommand cmd = c.CreateCommand())
                            {
                                cmd.CommandText = "SELECT rev FROM " + pr + "project_revisions WHERE project_id=$p"
                                    + " AND COALESCE(kind,'full')='full' ORDER BY date DESC, rowid DESC LIMIT 1;";
                                cmd.Parameters.AddWithValue("$p", pid);
                                object o = cmd.ExecuteScalar();
                                f.Rev = (o == null || o == DBNull.Value) ? "" : o.ToString();
                            }
                        }
                        catch { f.Rev = ""; }
                    }
                    // Each count runs through CountOf, which gives 0 if its query fails.
                    f.Sheets = CountOf(c, "SELECT COUNT(*) FROM " + pr + "project_sheets WHERE project_id=$p;", pid);
                    f.Drawings = CountOf(c, "SELECT COUNT(*) FROM " + pr + "project_drawings WHERE project_id=$p;", pid);
                    // job_blocks is counted with no project filter.
                    f.Items = CountOf(c, "SELECT COUNT(*) FROM " + pr + "job_blocks;", null);
                    try
                    {
                        using (SqliteCommand cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "SELECT key,value FROM " + pr + "settings WHERE key='pj_health_last';";
                            using (SqliteDataReader r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    string k = r.IsDBNull(0) ? "" : r.GetString(0);
                                    string v = r.IsDBNull(1) ? "" : r.GetString(1);
                                    if (k == "pj_health_last")
                                    {
                                        // The value splits at the first '|'. For example, "ok|all
                                        // clear" gives Health "ok" and HealthWords "all clear".
                                        // Without a bar, the whole value is Health and HealthWords
                                        // is "".
                                        int hp = v.IndexOf('|');
                                        f.Health = hp < 0 ? v : v.Substring(0, hp);
                                        f.HealthWords = hp < 0 ? "" : v.Substring(hp + 1);
                                    }
                                }
                        }
                    }
                    catch { }
                }
                // Only reads of another project's file are cached, and only when neither stamp
                // came back as "?".
                if (stamp != null && stamp.IndexOf('?') < 0)
                {
                    f.FileStamp = stamp;
                    lock (FactsLock) { _facts[pid] = f; }
                }
                return f;
            }
            catch { return f; }
        }

        /// <summary>
        /// A null pid binds no parameter, for queries that have no $p. Any failure counts as 0.
        /// </summary>
        private static int CountOf(SqliteConnection c, string sql, string pid)
        {
            try
            {
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (pid != null) cmd.Parameters.AddWithValue("$p", pid);
                    object o = cmd.ExecuteScalar();
                    return (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);
                }
            }
            catch { return 0; }
        }

        // A cheap change-stamp for a file on disk — stamp only, no open and no
        // contents, which is the point of a cached read. "-": absent, so a
        // checkpoint deleting the -wal is itself the change. "?": unreadable,
        // and the caller does not cache that read at all.
        private static string FileStampOf(string path)
        {
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(path);
                if (!fi.Exists) return "-";
                // The stamp is the last write time in UTC ticks and the length in bytes, both in
                // invariant culture, so any rewrite or resize changes it.
                return fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Revisions of one job, newest first: by date, then issue number, then label.
        /// </summary>
        public static System.Collections.Generic.List<ProjectRevision> GetRevisions(string projectId)
        {
            EnsureCreated();
            System.Collections.Generic.List<ProjectRevision> list = new System.Collections.Generic.List<ProjectRevision>();
            // An empty project id gives an empty list.
            if (string.IsNullOrEmpty(projectId)) return list;
            using (SqliteConnection c = Open())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Within a date, a higher issue number comes first. Then a longer rev sorts ahead
                // of a shorter one, so "10" comes before "9" and "AA" before "B", and rowid breaks
                // any remaining tie.
                cmd.CommandText = "SELECT id,rev,date,description,by_who,stage," +
                    "COALESCE(kind,'full'),COALESCE(purpose,'')," +
                    "COALESCE(response_due,'')," +
                    "COALESCE(response_received,''),COALESCE(outcome,'')," +
                    "COALESCE(reply_dir,'')," +
                    "COALESCE(issue_no,0),COALESCE(issue_name,'')" +
                    " FROM project_revisions WHERE project_id=$p" +
                    " ORDER BY date DESC, COALESCE(issue_no,0) DESC, length(rev) DESC, rev DESC, rowid DESC;";
                cmd.Parameters.AddWithValue("$p", projectId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new ProjectRevision {
                            Id = S(r, 0), Rev = S(r, 1), Date = S(r, 2), Description = S(r, 3),
                            By = S(r, 4), Stage = S(r, 5), Kind = S(r, 6), Purpose = S(r, 7),
                            ResponseDue = S(r, 8),
                            ResponseReceived = S(r, 9), Outcome = S(r, 10),
                            ReplyDir = S(r, 11),
                            IssueNo = r.IsDBNull(12) ? 0 : (int)r.GetInt64(12), IssueName = S(r, 13) });
            }
            return list;
        }
    }
}
