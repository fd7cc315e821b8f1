using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Db — the one data spine: a SQLite library file plus the current project attached as "proj".
    /// One connection per call, parameterised values only. Seeding is idempotent: re-running adds
    /// nothing missing and never overwrites a user row.
    /// </summary>
    public static partial class Db
    {
        // ── Title block shelf — the library's saved title blocks ──
        // The shelf lives in the library (main); the current title block lives only in the project.

        /// <summary>Every saved title block in the library, the office block first, then by name.</summary>
        public static List<TbShelfRow> TbShelf()
        {
            EnsureCreated();
            var list = new List<TbShelfRow>();
            using (var c = Open())
            {
                TbEnsureShelf(c);
                using (var cmd = c.CreateCommand())
                {
                    // office DESC puts the office block, stored as 1, ahead of all other rows.
                    cmd.CommandText = "SELECT id,name,body,office,updated_utc FROM main.title_block_shelf ORDER BY office DESC, name COLLATE NOCASE;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new TbShelfRow
                            {
                                Id = r.GetString(0), Name = r.IsDBNull(1) ? "" : r.GetString(1),
                                Body = r.IsDBNull(2) ? "" : r.GetString(2),
                                Office = !r.IsDBNull(3) && r.GetInt64(3) != 0,
                                Updated = r.IsDBNull(4) ? "" : r.GetString(4),
                            });
                }
            }
            return list;
        }

        /// <summary>One shelf row wholesale, or null.</summary>
        public static TbShelfRow TbShelfGet(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // This reads the whole shelf and matches the id exactly, with case counting.
            foreach (var r in TbShelf())
                if (r.Id == id) return r;
            return null;
        }

        /// <summary>The library's office block, or null while this machine has none set.</summary>
        public static TbShelfRow TbShelfOffice()
        {
            foreach (var r in TbShelf())
                if (r.Office) return r;
            return null;
        }

        /// <summary>Save (insert or update) one library block; making it the office block clears the flag
        /// on every other row first. It does NOT copy into any drawing.</summary>
        public static void TbShelfPut(string id, string name, string body, bool office)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("a shelf row needs an id");
            EnsureCreated();
            using (var c = Open())
            {
                TbEnsureShelf(c);
                // Clearing every office flag before the upsert keeps at most one office row,
                // because the row written next carries the only 1.
                if (office) Exec(c, "UPDATE main.title_block_shelf SET office=0;");
                ExecParam(c,
                    @"INSERT INTO main.title_block_shelf(id,name,body,office,updated_utc) VALUES($i,$n,$b,$o,$u)
                               ON CONFLICT(id) DO UPDATE SET name=$n, body=$b, office=$o, updated_utc=$u;",
                    "$i", id, "$n", name ?? "", "$b", body ?? "", "$o", office ? "1" : "0", "$u", DateTime.UtcNow.ToString("o"));
            }
        }

        /// <summary>Mark exactly one shelf row as the office block (or none).</summary>
        public static void TbShelfSetOffice(string id)
        {
            EnsureCreated();
            using (var c = Open())
            {
                TbEnsureShelf(c);
                Exec(c, "UPDATE main.title_block_shelf SET office=0;");
                // A null or empty id clears the office flag on every row and sets none.
                if (!string.IsNullOrEmpty(id))
                    ExecParam(c, "UPDATE main.title_block_shelf SET office=1 WHERE id=$i;", "$i", id);
            }
        }

        /// <summary>Delete one library row wholesale.</summary>
        public static void TbShelfDelete(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            EnsureCreated();
            using (var c = Open())
            {
                TbEnsureShelf(c);
                ExecParam(c, "DELETE FROM main.title_block_shelf WHERE id=$i;", "$i", id);
            }
        }

        // ── This job's title blocks — the project's own copies ─
        // Several per job, ONE current.

        /// <summary>Every block carried by THIS job (project file).</summary>
        public static List<TbJobRow> TbJob()
        {
            EnsureCreated();
            var list = new List<TbJobRow>();
            // With no project file, an empty list is returned before any query against "proj" is
            // made.
            if (!TbHasJob()) return list;
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT id,name,body,shelf_id,shelf_name,shelf_sig,shelf_body,is_current,updated_utc
                                    FROM proj.job_title_blocks ORDER BY is_current DESC, name COLLATE NOCASE;";
                try
                {
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new TbJobRow {
                                Id = r.GetString(0), Name = r.IsDBNull(1) ? "" : r.GetString(1),
                                Body = r.IsDBNull(2) ? "" : r.GetString(2),
                                ShelfId = r.IsDBNull(3) ? "" : r.GetString(3),
                                ShelfName = r.IsDBNull(4) ? "" : r.GetString(4),
                                ShelfSig = r.IsDBNull(5) ? "" : r.GetString(5),
                                ShelfBody = r.IsDBNull(6) ? "" : r.GetString(6),
                                Current = !r.IsDBNull(7) && r.GetInt64(7) != 0,
                                Updated = r.IsDBNull(8) ? "" : r.GetString(8),
                            });
                }
                catch (SqliteException bad)   // malformed / locked job file — nothing to list, and surfaced
                { Fault.Note("Db.TbJob — the project's title blocks could not be read", bad); }
            }
            return list;
        }

        /// <summary>Another project's current (else first) title block, read only. Null when that project
        /// carries none, or cannot be read.</summary>
        public static TbJobRow TbJobOf(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return null;
            EnsureCreated();
            try
            {
                bool current = projectId == (GetSetting(CurrentProjectKey) ?? "");
                using (var c = OpenForProject(projectId))
                using (var cmd = c.CreateCommand())
                {
                    // For the current project the table is read through the attached "proj"
                    // schema. Any other project is read through its own connection under the
                    // unqualified name.
                    cmd.CommandText = current
                        ? "SELECT id,name,body FROM proj.job_title_blocks ORDER BY is_current DESC, name COLLATE NOCASE LIMIT 1;"
                        : "SELECT id,name,body FROM job_title_blocks ORDER BY is_current DESC, name COLLATE NOCASE LIMIT 1;";
                    using (var r = cmd.ExecuteReader())
                        if (r.Read()) return new TbJobRow { Id = r.GetString(0),
                            Name = r.IsDBNull(1) ? "" : r.GetString(1), Body = r.IsDBNull(2) ? "" : r.GetString(2) };
                }
            }
            catch (Exception bad)
            { Fault.Note("Db.TbJobOf — another project's title block could not be read", bad); }
            return null;
        }

        /// <summary>This job's current block, else its first, else nothing.</summary>
        public static TbJobRow TbJobCurrent()
        {
            var all = TbJob();
            foreach (var j in all) if (j.Current) return j;
            // With no flagged row, the first in name order is returned, and null when the job has
            // none.
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>Insert (or update by id) one job block; makeCurrent clears the flag elsewhere first.
        /// Returns false when the row has no id or there is no project file to write to.</summary>
        public static bool TbJobSave(TbJobRow row, bool makeCurrent)
        {
            if (row == null || string.IsNullOrEmpty(row.Id)) return false;
            EnsureCreated();
            // This returns false before opening a connection, so nothing is written to a missing
            // project.
            if (!TbHasJob()) return false;               // no project file yet — nothing to write to
            using (var c = Open())
            {
                // This clears the flag before the upsert so that only the row saved below ends up
                // current.
                if (makeCurrent) Exec(c, "UPDATE proj.job_title_blocks SET is_current=0;");
                // On conflict, is_current can only be raised to 1 and is never lowered. Saving a
                // row with $c = '0' keeps whatever flag it already had, so re-saving the current
                // block does not leave the job with no current block.
                ExecParam(c,
                    @"INSERT INTO proj.job_title_blocks(id,name,body,shelf_id,shelf_name,shelf_sig,shelf_body,is_current,updated_utc)
                               VALUES($i,$n,$b,$si,$sn,$ss,$sb,$c,$u)
                               ON CONFLICT(id) DO UPDATE SET name=$n, body=$b, shelf_id=$si, shelf_name=$sn, shelf_sig=$ss, shelf_body=$sb,
                                   is_current=CASE WHEN $c='1' THEN 1 ELSE is_current END, updated_utc=$u;",
                    "$i", row.Id, "$n", row.Name ?? "", "$b", row.Body ?? "",
                    "$si", row.ShelfId ?? "", "$sn", row.ShelfName ?? "", "$ss", row.ShelfSig ?? "", "$sb", row.ShelfBody ?? "",
                    "$c", (makeCurrent || row.Current) ? "1" : "0", "$u", DateTime.UtcNow.ToString("o"));
            }
            return true;
        }

        /// <summary>Mark exactly one job block as this job's current.</summary>
        public static void TbJobSetCurrent(string id)
        {
            EnsureCreated();
            // If the id matches no row, the clear above still runs and the job is left with no
            // current block.
            if (!TbHasJob() || string.IsNullOrEmpty(id)) return;
            using (var c = Open())
            {
                Exec(c, "UPDATE proj.job_title_blocks SET is_current=0;");
                ExecParam(c, "UPDATE proj.job_title_blocks SET is_current=1 WHERE id=$i;", "$i", id);
            }
        }

        /// <summary>Drop one job block (the drawing's own copy is untouched).</summary>
        public static void TbJobDelete(string id)
        {
            EnsureCreated();
            if (!TbHasJob() || string.IsNullOrEmpty(id)) return;
            using (var c = Open())
                ExecParam(c, "DELETE FROM proj.job_title_blocks WHERE id=$i;", "$i", id);
        }

        // ── Layers — the tool kinds' office names, laid into a job on open ──
        /// <summary>The tool kinds' office layer names into a job's override book; skips kinds with no
        /// usable name, and never overwrites an override already there. Returns the count laid.</summary>
        internal static int SeedToolKinds()
        {
            // With no scope, nothing is laid and 0 is returned.
            if (ScopeId().Length == 0) return 0;
            int laid = 0;
            foreach (var layer in LandscapeSuite.Core.ToolLayers.All)
            {
                var key = LandscapeSuite.Core.LayerKinds.JobKey(layer.Domain, layer.Kind, "Plan");
                // An existing project override always wins. Seeding only fills gaps and never
                // replaces a name the job already holds.
                if (IsProjectOverride(key)) { continue; }           // the memory holds
                var name = LandscapeSuite.Core.ToolLayers.CopyValue(
                    LayerKindOffice(layer.Domain, layer.Kind, "Plan"), layer);
                // A kind whose office value copies to an empty name gets no row, so the suite's
                // standard name stays in effect for it.
                if (string.IsNullOrEmpty(name)) { continue; }       // nothing to lay — standard stands
                SetSetting(key, name);                              // into the JOB (override base)
                laid++;
            }
            var keyPlan = LandscapeSuite.Core.ToolLayers.KeyPlan;   // the key plan layer is laid
            var keyNote = LandscapeSuite.Core.LayerKinds.JobKey(    // whenever no override holds it
                keyPlan.Domain, keyPlan.Kind, "Plan");
            // The key plan layer is written whenever no override holds it, with no check for an
            // empty name.
            if (!IsProjectOverride(keyNote))
            {
                SetSetting(keyNote, LandscapeSuite.Core.ToolLayers.CopyValue(
                    LayerKindOffice(keyPlan.Domain, keyPlan.Kind, "Plan"), keyPlan));
                laid++;
            }
            // LibraryChanged is only raised when at least one row was laid, so a re-seed that adds
            // nothing causes no refresh.
            if (laid > 0) LibraryChanged();
            return laid;
        }

        /// <summary>The on-open seed — the once-only marker lives IN the job, so a job never seeds twice.</summary>
        internal static void SeedToolKindsOnce(string pid)
        {
            try
            {
                if (string.IsNullOrEmpty(pid)) return;
                // The marker is read from the job itself, so copying the job file carries the
                // "already seeded" state with it.
                if (ProjectMeta(pid, SeedToolKindsMarker) == "1") return;   // already laid, once — held
                int laid = SeedToolKinds();
                // The marker is written even when nothing was laid, so a job whose kinds all had
                // overrides or no name is still marked as seeded. If SeedToolKinds throws, this
                // line is never reached and the seed is tried again on the next open.
                SetProjectMeta(pid, SeedToolKindsMarker, "1");
                if (laid > 0)
                    Fault.Act($"project › {laid} tool layer row(s) — taken from the office (else " +
                              $"the suite's own names) into the project once, so the office no " +
                              $"longer reaches them (LP1 2b, v121)");
            }
            catch (Exception bad)
            { Fault.Note("Db.SeedToolKindsOnce — the tools' layer rows were not laid in; tried again next open (their own names stand meanwhile)", bad); }
        }

        // ── Turn-each — a placed item's own turn setting, keyed by the item's id ──
        // Without its own setting an item falls back to its kind's default.
        /// <summary>A placed item's effective turn-each — its own setting, else its kind's.</summary>
        public static bool TurnEachOf(string itemId, string kind)
        {
            if (string.IsNullOrEmpty(itemId)) return PlaceTurn.TurnEachDefault(kind);
            try
            {
                // With no project in scope, no per-item setting is read, and the kind's default
                // applies.
                if (ScopeId().Length == 0) return PlaceTurn.TurnEachDefault(kind);
                // The setting key is the prefix plus the item id, so each placed item has its own
                // entry in the project.
                return PlaceTurn.TurnEachOf(GetSetting(TurnEachPrefix + itemId), kind);
            }
            catch (Exception bad)
            { Fault.Note("Db.TurnEachOf", bad); return PlaceTurn.TurnEachDefault(kind); }
        }

        /// <summary>Record a placed item's turn setting in the project.</summary>
        public static void SetTurnEach(string itemId, bool on)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            try
            {
                // Without a project there is nowhere to keep the setting, so it is dropped.
                if (ScopeId().Length == 0) return;
                SetSetting(TurnEachPrefix + itemId, PlaceTurn.TurnEachKept(on));
            }
            catch (Exception bad) { Fault.Note("Db.SetTurnEach", bad); }
        }

        // ── Block sizes — the project overlay ahead of the library ──

        /// <summary>Every block size by id → its block id + its size, RE-READ every call. The project
        /// overlay is read first, so a project's size wins over the library's for the same id.</summary>
        public static Dictionary<string, KeyValuePair<string, BlockSize>> SizesById()
        {
            // Ids are matched case-insensitively, so "A1" in the project shadows "a1" in the
            // library.
            var map = new Dictionary<string, KeyValuePair<string, BlockSize>>(StringComparer.OrdinalIgnoreCase);
            try { EnsureCreated();
                using (var c = Open())
                {
                    // every call re-reads — never a cache. The PROJECT overlay first so a project's size wins,
                    // the library after. Each read is wrapped separately so one failing read never loses the other.
                    if (ScopeId().Length > 0)
                    {
                        // This read sits in its own try, so a failure here leaves the library read
                        // below untouched.
                        try { ReadSizesInto(c, "proj.job_block_sizes", map); }
                        catch { } // expected: the project size table is absent in a library-only context — the library below serves
                    }
                    try { ReadSizesInto(c, "block_sizes", map); }
                    catch (Exception bad) { Fault.Note("Db.SizesById — the library's sizes were not read", bad); }
                }
            }
            catch (Exception bad) { Fault.Note("Db.SizesById", bad); }
            return map;
        }

        private static void ReadSizesInto(SqliteConnection c, string table,
            Dictionary<string, KeyValuePair<string, BlockSize>> map)
        {
            // The select list grows by four columns only when they exist. Columns 14 to 17 are
            // read only under the same flag, so the indices stay aligned with the query.
            bool plant = SizeTableHasPlantColumns(c, table);  // an older table has no plant columns
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,block_id,label,l,w,thickness,unit,sort,code,finish,diameter,shape,shape_vals,seat_side"
                    + (plant ? ",install_height_m,install_spread_m,pot_size_cm,clear_stem_m" : "")
                    + " FROM " + table + ";";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // A row whose id is NULL is skipped rather than failing the whole read.
                        if (r.IsDBNull(0)) continue;            // a corrupt (NULL-id) row is skipped
                        var id = r.GetString(0);
                        // The first reader of an id keeps it. The project table is read before the
                        // library, so the project's size wins and the library's row with the same
                        // id is skipped, case-insensitively.
                        if (string.IsNullOrEmpty(id) || map.ContainsKey(id)) continue;
                        Func<int, string> V = i => r.IsDBNull(i) ? "" : r.GetValue(i).ToString();
                        var s = new BlockSize { Id = id, Label = V(2), L = V(3), W = V(4),
                            Thickness = V(5), Unit = V(6),
                            Code = V(8), Finish = V(9), Diameter = V(10), Shape = V(11), ShapeVals = V(12), SeatSide = V(13) };
                        // A sort value that is empty or not an integer, for example "3.5", leaves
                        // Sort at its default.
                        if (int.TryParse(V(7), out int so)) s.Sort = so;
                        if (plant) { s.InstallHeightM = V(14); s.InstallSpreadM = V(15); s.PotSizeCm = V(16); s.ClearStemM = V(17); }
                        map[id] = new KeyValuePair<string, BlockSize>(V(1), s);
                    }
            }
        }

        /// <summary>Bind a size's four plant values ("" where absent) to $pih, $pis, $ppc and $pcs.</summary>
        internal static void AddPlantSizeParams(SqliteCommand cmd, BlockSize s)
        {
            // Absent sizes and absent values bind as "" rather than NULL, so all four parameters
            // are always present.
            cmd.Parameters.AddWithValue("$pih", s?.InstallHeightM ?? "");
            cmd.Parameters.AddWithValue("$pis", s?.InstallSpreadM ?? "");
            cmd.Parameters.AddWithValue("$ppc", s?.PotSizeCm ?? "");
            cmd.Parameters.AddWithValue("$pcs", s?.ClearStemM ?? "");
        }

        /// <summary>Append nullable plant columns to a block_sizes table that lacks them. Idempotent.</summary>
        internal static void AddPlantSizeColumns(SqliteConnection c)
        {
            foreach (var col in PlantSizeColumns)
            {
                // Each entry is a column definition. The text before the first space is the column
                // name used for the existence check, and the whole entry is appended unchanged.
                var name = col.Split(' ')[0];
                // The existence check makes a repeat run a no-op, because ALTER TABLE ADD COLUMN
                // fails on a column that is already there.
                if (!ColumnExists(c, "block_sizes", name))
                    Exec(c, "ALTER TABLE block_sizes ADD COLUMN " + col + ";");
            }
        }

        /// <summary>True when `table` carries the plant columns (an older table may lack them).</summary>
        private static bool SizeTableHasPlantColumns(SqliteConnection c, string table)
        {
            try
            {
                // A qualified name such as "proj.job_block_sizes" splits into schema "proj" and
                // table "job_block_sizes". An unqualified name is looked up in "main".
                string schema = "main", tname = table; int dot = table.IndexOf('.');
                if (dot > 0) { schema = table.Substring(0, dot); tname = table.Substring(dot + 1); }
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA " + schema + ".table_info(" + tname + ");";
                    using (var r = cmd.ExecuteReader()) while (r.Read())
                        if (string.Equals(r.GetString(1), "install_spread_m", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { } // expected: table absent → no plant columns
            return false;
        }

        /// <summary>How many size rows each item has — so the palette can say "4 sizes" without fetching.
        /// A project row for an item REPLACES the library's count, never adds. Never throws.</summary>
        public static Dictionary<string, int> SizeCountsByItem()
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    var overlay = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    if (ScopeId().Length > 0)
                        try { CountInto(c, "proj.job_block_sizes", overlay); } catch { } // expected: project size rows are absent until the project authors a size
                    var baseline = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    try { CountInto(c, "block_sizes", baseline); }
                    catch (Exception bad) { Fault.Note("Db.SizeCountsByItem — the library's sizes were not counted", bad); }
                    // Library counts first, skipping items the project has copied; the project's counts
                    // then replace the library's for their own items.
                    HashSet<string> copied = null;  // items the project overlay already copied from the library
                    // Library counts are dropped for items the project has copied, even when the
                    // overlay holds no rows for them. If the library has 4 sizes and the project's
                    // copy has 2, the palette shows 2, not 6.
                    try { copied = ScopeId().Length > 0 ? CopyIds() : null; } catch { copied = null; }
                    foreach (var e in baseline)
                        if (copied == null || !copied.Contains(e.Key)) map[e.Key] = e.Value;
                    // Project counts overwrite the library's per item and are never added to them.
                    foreach (var e in overlay) map[e.Key] = e.Value;
                }
            }
            catch (Exception bad) { Fault.Note("Db.SizeCountsByItem", bad); }
            return map;
        }

        private static void CountInto(SqliteConnection c, string table, Dictionary<string, int> into)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT block_id, COUNT(*) FROM " + table + " GROUP BY block_id;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0)) into[r.GetString(0)] = Convert.ToInt32(r.GetValue(1));
            }
        }

        /// <summary>Every size's FurnitureSizes key, by size id, so the palette can ask which pieces a tool
        /// can offer without fetching. A size that cannot be read simply has no entry; never throws.</summary>
        public static Dictionary<string, string> SizeKeysById()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // SizesById re-reads the database, so each call reflects the current project overlay.
            foreach (var kv in SizesById())
                try { map[kv.Key] = FurnitureSizes.KeyOf(kv.Value.Value) ?? ""; } catch { } // skip one unreadable size, keep the rest
            return map;
        }

        // ── Usages — the library's pools + a project's own changes ──
        // The library holds the shared usages (main.usages); a project layers its own rows
        // (proj.job_usages) over them, which may add, change or hide a library usage.

        internal static void CreateUsages(SqliteConnection c)
        {
            Exec(c, UsagesDdl);
            // INSERT OR IGNORE leaves any row whose id already exists untouched, so user edits to
            // a seeded usage survive a re-seed. New rows are marked builtin=1.
            foreach (var u in UsageSeed.All())
                ExecParam(c,
                    @"INSERT OR IGNORE INTO main.usages(id,pool,code,name,colour,offered,words,note,source,sort,builtin)
                               VALUES($i,$p,$c,$n,$k,$o,$w,$t,$s,$r,1);",
                    "$i", u.Id, "$p", u.Pool, "$c", u.Code ?? "", "$n", u.Name, "$k", u.Colour ?? "",
                    "$o", JoinKinds(u.OfferedTo), "$w", u.Words ?? "", "$t", u.Note ?? "", "$s", u.Source ?? "",
                    "$r", u.Sort.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The tool-kind markers (pool 'mk') on a library connection, idempotent. Once laid they
        /// are the office's own; an existing row is never overwritten.</summary>
        internal static void CreateMarkerUsages(SqliteConnection c)
        {
            Exec(c, UsagesDdl);
            // As with the usage seed, an existing marker id is never overwritten.
            foreach (var u in MarkerKinds.All())
                ExecParam(c,
                    @"INSERT OR IGNORE INTO main.usages(id,pool,code,name,colour,offered,words,note,source,sort,builtin)
                               VALUES($i,$p,$c,$n,$k,$o,$w,$t,$s,$r,1);",
                    "$i", u.Id, "$p", u.Pool, "$c", u.Code ?? "", "$n", u.Name, "$k", u.Colour ?? "",
                    "$o", JoinKinds(u.OfferedTo), "$w", u.Words ?? "", "$t", u.Note ?? "", "$s", u.Source ?? "",
                    "$r", u.Sort.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Every tool-kind marker: the library's pool 'mk' rows merged with the current project's,
        /// in sort order. Never empty — the shipped markers stand when none are read.</summary>
        public static List<Usage> MarkerUsages()
        {
            try
            {
                EnsureCreated();
                List<Usage> library;
                var project = new List<Usage>();
                using (var c = Open())
                {
                    library = ReadUsages(c, "SELECT id,pool,code,name,colour,offered,words,note,source,sort FROM main.usages WHERE pool='mk' ORDER BY sort, name COLLATE NOCASE;", false);

                    // This project's overlay and hides are part of the project, not the machine's library.
                    if (ScopeId().Length > 0)
                    {
                        // A failure reading the project is noted and the library markers still
                        // stand.
                        try { project = ReadUsages(c, "SELECT id,pool,code,name,colour,offered,words,note,source,sort,origin,hidden FROM proj.job_usages WHERE pool='mk' ORDER BY sort, name COLLATE NOCASE;", true); }
                        catch (Exception bad) { Fault.Note("Db.MarkerUsages — this project's markers were not read (the library's stand)", bad); }
                    }
                }
                var merged = MergeUsages(library, project, false);
                // An empty merge, for example every marker hidden or no rows at all, falls back to
                // the shipped markers, so callers always get a list.
                return merged.Count > 0 ? merged : MarkerKinds.All();   // never empty
            }
            catch (Exception bad) { Fault.Note("Db.MarkerUsages — the markers' list was not read (the shipped seven stand)", bad); return MarkerKinds.All(); }
        }

        private static string JoinKinds(IEnumerable<string> kinds)
        { return string.Join("|", (kinds ?? new List<string>()).Select(k => (k ?? "").Trim()).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)); }

        private static List<string> SplitKinds(string s)
        { return (s ?? "").Split(new[] { '|' }).Select(k => k.Trim()).Where(k => k.Length > 0).ToList(); }

        private static Usage ReadUsage(SqliteDataReader r)
        {
            return new Usage {
                Id = r.GetString(0), Pool = UsS(r, 1), Code = UsS(r, 2), Name = UsS(r, 3),
                Colour = UsS(r, 4), OfferedTo = SplitKinds(UsS(r, 5)), Words = UsS(r, 6),
                Note = UsS(r, 7), Source = UsS(r, 8),
                Sort = r.IsDBNull(9) ? 0 : Convert.ToInt32(r.GetValue(9), CultureInfo.InvariantCulture),
            };
        }
        private static string UsS(SqliteDataReader r, int i)
        { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }

        private static List<Usage> ReadUsages(SqliteConnection c, string sql, bool job)
        {
            var list = new List<Usage>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var u = ReadUsage(r);
                        if (job)
                        {
                            // Any origin other than "changed", including NULL, is read as
                            // "project".
                            u.Origin = UsS(r, 10) == "changed" ? "changed" : "project";
                            // hidden counts as true for any non-zero value, and NULL counts as
                            // false.
                            u.Hidden = !r.IsDBNull(11) && Convert.ToInt64(r.GetValue(11), CultureInfo.InvariantCulture) != 0;
                        }
                        else u.Origin = "library";
                        list.Add(u);
                    }
            }
            return list;
        }

        /// <summary>Every library usage (no project merge, no markers) — the Office usage editor.</summary>
        public static List<Usage> LibraryUsages()
        {
            EnsureCreated();
            using (var c = Open())
                return ReadUsages(c, "SELECT id,pool,code,name,colour,offered,words,note,source,sort FROM main.usages WHERE pool<>'mk' ORDER BY pool, sort, name COLLATE NOCASE;", false);
        }

        /// <summary>Every usage (markers excluded): the library's, with the current project's rows merged
        /// over them. Without a project, or when the project's rows cannot be read, the library's alone.</summary>
        public static List<Usage> Usages(bool includeHidden = false)
        {
            var library = LibraryUsages();
            // With no project in scope, the library list is returned as is, with nothing merged
            // over it.
            if (ScopeId().Length == 0) return library;
            List<Usage> project;
            try { using (var c = Open()) project = ReadUsages(c, "SELECT id,pool,code,name,colour,offered,words,note,source,sort,origin,hidden FROM proj.job_usages WHERE pool<>'mk' ORDER BY pool, sort, name COLLATE NOCASE;", true); }
            catch (Exception bad) { Fault.Note("Db.Usages — this project's changes to the usage lists were not read (the library's stand)", bad); return library; }
            return MergeUsages(library, project, includeHidden);
        }
    }
}
