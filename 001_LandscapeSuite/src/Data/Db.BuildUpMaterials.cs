/*
 * Keeps a shared catalogue of build-up materials in the main database, gathers every project's
 * build-up rows into BuildUpSource entries, and holds the code profiles table together with the
 * job's profile settings. BuildUpSources opens one connection per project and hands it to
 * SourcesIn, which finds each block and variant pair and groups that pair's layers. During
 * migration, CreateBuildUpMaterials takes the names OldLayerNamesInFiles gathered from the mapped
 * project files and adds each missing one to the catalogue. LinkLayersToMaterials then stamps
 * material ids, matched by name, onto the unlinked rows of those files. Most public methods call
 * EnsureCreated before they open a connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// One shared catalogue of build-up materials that the build-up rows of every
    /// job point at, together with the code profiles a job draws its car parks by.
    /// </summary>
    public static partial class Db
    {
        /// <summary>
        /// Every job's build-ups, the current project first, grouped by block and
        /// variant. A project whose file cannot be read is passed over rather than
        /// stopping the list.
        /// </summary>
        public static List<BuildUpSource> BuildUpSources()
        {
            var srcs = new List<BuildUpSource>();
            EnsureCreated();
            string mine = CurProjectId();
            var projs = new List<Project>();
            // If listing fails, the error is noted and projs stays empty, so the two passes below
            // add nothing from it.
            try { projs = GetProjects() ?? new List<Project>(); }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("Db.BuildUpSources — the projects were not listed; This Project only", ex); }
            var all = new List<Project>();
            // Two passes put the current project first and keep GetProjects' order for the rest;
            // null entries are dropped in both.
            foreach (Project p in projs) if (p != null && p.Id == mine) all.Add(p);
            foreach (Project p in projs) if (p != null && p.Id != mine) all.Add(p);
            // With no projects listed and no current project, a placeholder with an empty id
            // stands in, so rows filed under project_id '' are still read.
            if (all.Count == 0 && mine.Length == 0) all.Add(new Project { Id = "", Name = "No Project" });
            foreach (Project p in all)
            {
                try
                {
                    // Other projects are skipped when their file is not on disk, while the current
                    // project is opened without this check. A null path from ProjectFileOf becomes
                    // "", which File.Exists reports as missing.
                    if (p.Id != mine && !System.IO.File.Exists(ProjectFileOf(p.Id) ?? "")) continue;
                    // thisJob is true only for the current project, and it changes where
                    // ItemNameOn looks for block names. A failure here is caught per project, so
                    // one unreadable file does not stop the rest.
                    using (var c = OpenForProject(p.Id)) SourcesIn(c, p, p.Id == mine, srcs);
                }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("Db.BuildUpSources — " + (p.Name ?? p.Id) + "'s build-ups were not read", ex); }
            }
            return srcs;
        }
        /// <summary>
        /// Adds one BuildUpSource to o for each distinct block and variant pair of project p in
        /// connection c. The pairs are read first, then each pair's layers are read in a second
        /// pass.
        /// </summary>
        static void SourcesIn(SqliteConnection c, Project p, bool thisJob, List<BuildUpSource> o)
        {
            var keys = new List<string[]>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT DISTINCT block_id, variant_key FROM variant_layers\r\n" +
                                    "                                    WHERE project_id=$p ORDER BY block_id, variant_key;";
                cmd.Parameters.AddWithValue("$p", p.Id ?? "");
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) keys.Add(new[] {
                        r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1) });
            }
            foreach (var key in keys)
            {
                var raw = new List<BuildUpLayer>();
                ReadLayers(c, key[0], key[1], p.Id ?? "", raw);
                // A pair whose layers come back empty from ReadLayers gets no source.
                if (raw.Count == 0) continue;
                o.Add(new BuildUpSource {
                    ProjectId = p.Id ?? "", ProjectName = p.Name ?? p.Code ?? "",
                    BlockId = key[0], VariantKey = key[1],
                    ItemName = ItemNameOn(c, key[0], thisJob),
                    ThisJob = thisJob,
                    BuildUps = GroupBuildUps(raw)
                });
            }
        }

        /// <summary>
        /// A block's name as the work knows it: the job's block list first, then the
        /// block definition, else the block id itself.
        /// </summary>
        static string ItemNameOn(SqliteConnection c, string blockId, bool attached)
        {
            // For the current job, the proj schema's job_blocks is tried first and main's blocks
            // table second; for any other job, only the file's own job_blocks is tried. For
            // example, if job_blocks has no row but blocks names the id 'Bench', 'Bench' is
            // returned.
            foreach (string src in attached ? new[] { "proj.job_blocks", "blocks" }
                                            : new[] { "job_blocks" })
            {
                try
                {
                    // The table name comes only from the fixed list above, and the block id is
                    // bound as a parameter. The blocks table keys on id, while job_blocks keys on
                    // block_id.
                    string n = ScalarTextParam(c, "SELECT name FROM " + src + " WHERE " +
                        (src == "blocks" ? "id" : "block_id") + "=$b;", "$b", blockId);
                    // An empty or null name falls through to the next source. A missing table or
                    // failed query is swallowed, and the next source is tried.
                    if (!string.IsNullOrEmpty(n)) return n;
                }
                catch { }
            }
            // BlockJobFirst is the last lookup. If it throws or gives no name, the raw block id is
            // returned.
            try { var d = BlockJobFirst(blockId); if (d != null && !string.IsNullOrEmpty(d.Name)) return d.Name; }
            catch { }
            return blockId;
        }

        // ---------------------------------------------------------------
        // BUILD-UP MATERIALS
        // ---------------------------------------------------------------

        public static List<BuildUpMaterial> GetBuildUpMaterials()
        {
            EnsureCreated();
            var l = new List<BuildUpMaterial>();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // Rows are ordered by sort, then by name without regard to case. COALESCE turns a
                // null lets_water into 0.
                cmd.CommandText =
                    "SELECT id,name,kind,pattern,scale,angle,usual_mm,linetype,paper_mm,words,sort,COALESCE(lets_water,0)\r\n" +
                    "                                    FROM main.build_up_materials ORDER BY sort, name COLLATE NOCASE;";
                // Values are normalised as they are read: any kind other than 'membrane' reads as
                // band, empty pattern and linetype read as null, and a scale that is null, zero or
                // negative reads as 1. For example, a row with kind 'hatch' and scale 0 comes back
                // as a band with scale 1.
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) l.Add(new BuildUpMaterial
                    {
                        Id = r.GetString(0),
                        Name = r.IsDBNull(1) ? "" : r.GetString(1),
                        Kind = r.IsDBNull(2) || r.GetString(2) != "membrane" ? "band" : "membrane",
                        Pattern = r.IsDBNull(3) || r.GetString(3).Length == 0 ? null : r.GetString(3),
                        Scale = r.IsDBNull(4) || r.GetDouble(4) <= 0 ? 1 : r.GetDouble(4),
                        Angle = r.IsDBNull(5) ? 0 : r.GetDouble(5),
                        UsualMm = r.IsDBNull(6) ? 0 : r.GetDouble(6),
                        Linetype = r.IsDBNull(7) || r.GetString(7).Length == 0 ? null : r.GetString(7),
                        PaperMm = r.IsDBNull(8) ? 0 : r.GetDouble(8),
                        Words = r.IsDBNull(9) ? null : r.GetString(9),
                        Sort = r.IsDBNull(10) ? 0 : r.GetInt32(10),
                        LetsWater = !r.IsDBNull(11) && r.GetInt64(11) != 0
                    });
            }
            return l;
        }

        /// <summary>The material a job build-up row points at — by id when it has one,
        /// else by its name.</summary>
        public static BuildUpMaterial FindBuildUpMaterial(string id, string name)
        {
            // Every call reloads the whole catalogue, so each lookup costs one query.
            var all = GetBuildUpMaterials();
            // The id match is exact and case-sensitive. An id that is given but not found still
            // falls through to the name match.
            if (!string.IsNullOrEmpty(id))
                foreach (BuildUpMaterial m in all) if (m.Id == id) return m;
            // The name match trims both sides and ignores case, so " Gravel " finds "gravel". The
            // first match in sort order wins.
            string want = (name ?? "").Trim();
            if (want.Length > 0)
                foreach (BuildUpMaterial m in all)
                    if (string.Equals((m.Name ?? "").Trim(), want,
                        StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        /// <summary>
        /// Returns the new material's id and writes it back onto m. It throws ArgumentException
        /// when the name is blank or already used.
        /// </summary>
        public static string AddBuildUpMaterial(BuildUpMaterial m)
        {
            if (m == null || string.IsNullOrWhiteSpace(m.Name))
                throw new System.ArgumentException("A material needs a name.");
            // Duplicate names are rejected before anything is written, using the same trimmed,
            // case-insensitive match as FindBuildUpMaterial.
            if (FindBuildUpMaterial(null, m.Name) != null)
                throw new System.ArgumentException(m.Name.Trim() + " is already in the list.");
            EnsureCreated();
            // The caller's id is kept when one is set; otherwise a new GUID in "N" form (32 hex
            // digits, no hyphens) is made.
            string id = string.IsNullOrEmpty(m.Id) ? System.Guid.NewGuid().ToString("N") : m.Id;
            // With a null sort, InsertMaterial puts the row at MAX(sort)+1, or at 0 when the table
            // is empty. lets_water is set by a second statement because InsertMaterial does not
            // write that column.
            using (var c = Open()) { InsertMaterial(c, id, m, null);
                ExecParam(c, "UPDATE main.build_up_materials SET lets_water=$w WHERE id=$i;",
                    "$i", id, "$w", m.LetsWater ? "1" : "0"); }
            m.Id = id;
            return id;
        }

        /// <summary>
        /// The sort argument is spliced into the SQL as raw text rather than bound; null selects
        /// the next-sort expression. m.Name must not be null, because it is trimmed here.
        /// </summary>
        static void InsertMaterial(SqliteConnection c, string id, BuildUpMaterial m, string sort)
        {
            // Null pattern, linetype and words are stored as "". On reading, GetBuildUpMaterials
            // turns pattern and linetype back into null, but words stays "". Scale of zero or less
            // is stored as 1, and negative thicknesses are stored as 0. For example, UsualMm -5 is
            // stored as 0.
            ExecParam(c, "INSERT INTO main.build_up_materials(id,name,kind,pattern,scale,angle,usual_mm,linetype,\r\n" +
                                                               "                                                               paper_mm,words,sort)\r\n" +
                           "                           VALUES($i,$n,$k,$p,$s,$a,$u,$l,$w,$d,\r\n" +
                           "                                  " + (sort ?? "COALESCE((SELECT MAX(sort)+1 FROM main.build_up_materials),0)") + ");",
                "$i", id, "$n", m.Name.Trim(),
                "$k", m.IsMembrane ? "membrane" : "band",
                "$p", m.Pattern ?? "",
                "$s", Inv(m.Scale > 0 ? m.Scale : 1), "$a", Inv(m.Angle),
                "$u", Inv(m.UsualMm < 0 ? 0 : m.UsualMm),
                "$l", m.Linetype ?? "", "$w", Inv(m.PaperMm < 0 ? 0 : m.PaperMm),
                "$d", m.Words ?? "");
        }

        public static void SaveBuildUpMaterial(BuildUpMaterial m)
        {
            // A material without an id is ignored silently rather than inserted.
            if (m == null || string.IsNullOrEmpty(m.Id)) return;
            if (string.IsNullOrWhiteSpace(m.Name))
                throw new System.ArgumentException("A material needs a name.");
            // Another material with the same trimmed, case-insensitive name blocks the save. A
            // match on this material's own id is allowed, so a change of case alone saves.
            BuildUpMaterial other = FindBuildUpMaterial(null, m.Name);
            if (other != null && other.Id != m.Id)
                throw new System.ArgumentException(m.Name.Trim() + " is already in the list.");
            EnsureCreated();
            // An id that is not in the table updates nothing and raises no error. The sort column
            // is left as it was.
            using (var c = Open())
                ExecParam(c, "UPDATE main.build_up_materials SET name=$n, kind=$k, pattern=$p, scale=$s, angle=$a,\r\n" +
                                      "                                      usual_mm=$u, linetype=$l, paper_mm=$w, words=$d, lets_water=$lw WHERE id=$i;",
                    "$i", m.Id, "$n", m.Name.Trim(),
                    "$k", m.IsMembrane ? "membrane" : "band",
                    "$p", m.Pattern ?? "",
                    "$s", Inv(m.Scale > 0 ? m.Scale : 1), "$a", Inv(m.Angle),
                    "$u", Inv(m.UsualMm < 0 ? 0 : m.UsualMm),
                    "$l", m.Linetype ?? "", "$w", Inv(m.PaperMm < 0 ? 0 : m.PaperMm),
                    "$d", m.Words ?? "", "$lw", m.LetsWater ? "1" : "0");
        }

        /// <summary>Take a material off the list. The build-up rows that point at it
        /// are left alone.</summary>
        public static void RemoveBuildUpMaterial(string id)
        {
            // A null or empty id does nothing; an id that is not in the table deletes nothing.
            if (string.IsNullOrEmpty(id)) return;
            EnsureCreated();
            using (var c = Open())
                ExecParam(c, "DELETE FROM main.build_up_materials WHERE id=$i;", "$i", id);
        }

        /// <summary>How many of the current project's build-up rows point at a material;
        /// names count when a row has not been linked yet.</summary>
        public static int BuildUpMaterialUses(BuildUpMaterial m)
        {
            if (m == null) return 0;
            EnsureCreated();
            // Only the current project's rows are counted, and is_item=0 leaves item rows out.
            string proj = CurProjectId();
            using (var c = Open())
            {
                int n;
                // A row counts when its material_id equals the material's id, or when it has no
                // material_id and its trimmed, lower-cased name matches. For example, an unlinked
                // row named ' Sand ' counts for material 'sand'. The count comes back as text and
                // is parsed; a null or unparsable result gives 0.
                return int.TryParse(ScalarTextParam3(c,
                    "SELECT COUNT(*) FROM variant_layers WHERE project_id=$p AND is_item=0 AND\r\n" +
                    "                                               (material_id=$i OR (COALESCE(material_id,'')='' AND\r\n" +
                    "                                                lower(trim(name))=lower(trim($n))));",
                    "$p", proj, "$i", m.Id ?? "", "$n", m.Name ?? ""), out n) ? n : 0;
            }
        }

        /// <summary>
        /// kv alternates parameter name and value. The i+1 bound ignores a trailing name that has
        /// no value, and null values are bound as "".
        /// </summary>
        static string ScalarTextParam3(SqliteConnection c, string sql, params string[] kv)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i + 1 < kv.Length; i += 2)
                    cmd.Parameters.AddWithValue(kv[i], kv[i + 1] ?? "");
                object o = cmd.ExecuteScalar();
                // A null or DBNull result gives null; anything else is formatted with the
                // invariant culture, so a COUNT of 3 comes back as "3".
                return o == null || o == System.DBNull.Value ? null
                    : Convert.ToString(o, CultureInfo.InvariantCulture);
            }
        }

        // ---------------------------------------------------------------
        // V85 — the old layer lists become the one build-up catalogue
        // ---------------------------------------------------------------

        /// <summary>The build-up names the mapped project files hold, which the link
        /// keys on.</summary>
        internal static List<OldLayerName> OldLayerNamesInFiles(SqliteConnection c)
        {
            var o = new List<OldLayerName>();
            foreach (string file in MappedProjectFiles(c))
            {
                try
                {
                    // Each file's schema is brought up to date before its names are read.
                    EnsureFileSchema(file);
                    // The connection is not pooled, so disposing it closes the file. The timeout
                    // of 3 seconds bounds how long a busy file is waited on.
                    using (var fc = new SqliteConnection(
                        "Data Source=" + file + ";Default Timeout=3;Pooling=False"))
                    {
                        // All files feed one list, and ReadOldNames drops names already present,
                        // so the first file that holds a name decides its attributes.
                        fc.Open(); ReadOldNames(fc, "variant_layers", o);
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure is noted for that file only, and the loop goes on with the next
                    // file.
                    LandscapeSuite.Core.Fault.Note("Db.Migrate v85 — the build-up names of "
                        + file + " were not read (they link by name)", ex);
                }
            }
            return o;
        }

        static List<string> MappedProjectFiles(SqliteConnection c)
        {
            var o = new List<string>();
            try
            {
                using (var cmd = c.CreateCommand())
                {
                    // '_' is one of LIKE's wildcards, so it is escaped.
                    cmd.CommandText = "SELECT value FROM settings WHERE key LIKE 'projfile\\_%' ESCAPE '\\';";
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            string f = rd.IsDBNull(0) ? "" : rd.GetString(0);
                            // Only paths that are non-empty and exist on disk are kept, and
                            // duplicates are dropped without regard to case. Two keys holding the
                            // same path in different case give one entry.
                            if (f.Length > 0 && System.IO.File.Exists(f)
                                && !o.Exists(x => string.Equals(x, f,
                                    StringComparison.OrdinalIgnoreCase))) o.Add(f);
                        }
                }
            }
            catch (System.Exception ex)
            {
                // A failure part way through returns whatever paths were gathered before it.
                LandscapeSuite.Core.Fault.Note("Db.Migrate v85 — the project files were not listed", ex);
            }
            return o;
        }

        static void ReadOldNames(SqliteConnection c, string table, List<OldLayerName> o)
        {
            // The table name is concatenated into the SQL, so callers pass fixed names. A table
            // that is not there adds nothing.
            if (ScalarText(c, "SELECT name FROM sqlite_master WHERE type='table' AND name='"
                + table + "';") == null) return;
            // The is_item filter is left off only for build_up_layers.
            bool split = table != "build_up_layers";
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT name, kind, pattern, scale, angle, linetype, description, thickness_mm"
                    + " FROM " + table + (split ? " WHERE COALESCE(is_item,0)=0" : "") + " ORDER BY sort;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string n = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
                        // Names are trimmed, empty ones are skipped, and a name already in o is
                        // skipped without regard to case. This also covers names added by earlier
                        // tables or files.
                        if (n.Length == 0 || o.Exists(x => string.Equals(x.Name, n,
                            StringComparison.OrdinalIgnoreCase))) continue;
                        o.Add(new OldLayerName {
                            Name = n,
                            Kind = !r.IsDBNull(1) && r.GetString(1) == "membrane" ? "membrane" : "band",
                            Pattern = r.IsDBNull(2) ? null : r.GetString(2),
                            Scale = r.IsDBNull(3) ? 1 : r.GetDouble(3),
                            Angle = r.IsDBNull(4) ? 0 : r.GetDouble(4),
                            Linetype = r.IsDBNull(5) ? null : r.GetString(5),
                            Words = r.IsDBNull(6) ? null : r.GetString(6),
                            Thick = r.IsDBNull(7) ? 0 : r.GetDouble(7) });
                    }
            }
        }

        internal static void CreateBuildUpMaterials(SqliteConnection c, List<OldLayerName> fromFiles)
        {
            // Each new column is added to whichever of the two tables exist. The ALTER fails and
            // is ignored when the column is already there.
            Exec(c, BuildUpMaterialsDdl);
            foreach (string t in new[] { "variant_layers", "zz_legacy_variant_layers" })
                if (ScalarText(c, "SELECT name FROM sqlite_master WHERE type='table' AND name='" + t + "';") != null)
                    foreach (string ddl in BuildUpV85Cols)
                        try { Exec(c, "ALTER TABLE main." + t + " ADD COLUMN " + ddl + ";"); }
                        catch { } // the column is already there

            // Every distinct name the old build-up lists carry, main's own and the
            // project files', each added once when the catalogue lacks it.
            var o = new List<OldLayerName>();
            // Main's three tables are read first and the file names second. When a name appears in
            // both, main's version is kept.
            foreach (string t in new[] { "variant_layers", "zz_legacy_variant_layers", "build_up_layers" })
            {
                try { ReadOldNames(c, t, o); }
                catch (System.Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("Db.Migrate v85 — main's " + t
                        + " names were not read", ex);
                }
            }
            if (fromFiles != null)
                foreach (OldLayerName r in fromFiles)
                    if (!o.Exists(x => string.Equals(x.Name, r.Name,
                        StringComparison.OrdinalIgnoreCase))) o.Add(r);
            foreach (OldLayerName r in o)
            {
                // The stored name is trimmed and lower-cased, and r.Name is already trimmed, so a
                // catalogue entry differing only in case or spacing blocks the insert.
                if (!string.IsNullOrEmpty(ScalarTextParam3(c,
                    "SELECT id FROM main.build_up_materials WHERE lower(trim(name))=lower($n);", "$n", r.Name))) continue;
                // Membranes keep only their linetype and words. Bands keep pattern, angle and
                // thickness (as UsualMm) but drop linetype. Scale always restarts at 1. For
                // example, a band 'Gravel' with thickness 150 and angle 45 becomes UsualMm 150,
                // Angle 45, with no linetype.
                BuildUpMaterial m = new BuildUpMaterial { Name = r.Name, Kind = r.Kind,
                    Pattern = r.Kind == "membrane" || string.IsNullOrEmpty(r.Pattern) ? null : r.Pattern,
                    Scale = 1, Angle = r.Kind == "membrane" ? 0 : r.Angle,
                    UsualMm = r.Kind == "membrane" ? 0 : r.Thick,
                    Linetype = r.Kind == "membrane" ? r.Linetype : null, Words = r.Words };
                // Each new material gets a fresh "N" GUID and goes to the end of the sort order.
                InsertMaterial(c, System.Guid.NewGuid().ToString("N"), m, null);
            }
        }

        /// <summary>Point the build-up rows of every mapped project file at their
        /// material, by name.</summary>
        internal static void LinkLayersToMaterials(SqliteConnection c)
        {
            // Each pair holds a material's name as key and its id as value, so the SQL below binds
            // $i to the id and $n to the name.
            var mats = new List<KeyValuePair<string, string>>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id, name FROM main.build_up_materials;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) mats.Add(new KeyValuePair<string, string>(
                        r.IsDBNull(1) ? "" : r.GetString(1), r.GetString(0)));
            }
            // One file failing is noted and does not stop the others.
            foreach (string file in MappedProjectFiles(c))
            {
                try
                {
                    // Each file gets a connection of its own.
                    using (var fc = new SqliteConnection(
                        "Data Source=" + file + ";Default Timeout=3;Pooling=False"))
                    {
                        fc.Open();
                        LinkIn(fc, mats);
                    }
                }
                catch (System.Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("Db.Migrate v85 — the layers of " + file
                        + " were not linked to the list (they link by name)", ex);
                }
            }
        }

        internal static void LinkIn(SqliteConnection f, List<KeyValuePair<string, string>> mats)
        {
            // A file without variant_layers is left untouched.
            if (ScalarText(f, "SELECT name FROM sqlite_master WHERE type='table' AND name='variant_layers';") == null)
                return;
            // BEGIN IMMEDIATE takes the write lock at once, so the stack fill and all the links
            // commit together or not at all.
            Exec(f, "BEGIN IMMEDIATE;");
            try
            {
                // Rows with a null or zero stack and no stack_name are given the name 'On Grade'.
                Exec(f, "UPDATE variant_layers SET stack_name='On Grade' WHERE COALESCE(stack,0)=0 AND COALESCE(stack_name,'')='';");
                // Only non-item rows that are still unlinked are matched, by trimmed name without
                // regard to case. A row linked by an earlier material is not touched again, and
                // rows already linked keep their link.
                foreach (var kv in mats)
                    ExecParam(f, "UPDATE variant_layers SET material_id=$i\r\n" +
                        "                                   WHERE COALESCE(is_item,0)=0 AND COALESCE(material_id,'')=''\r\n" +
                        "                                     AND lower(trim(name))=lower(trim($n));",
                        "$i", kv.Value, "$n", kv.Key);
                Exec(f, "COMMIT;");
            }
            catch
            {
                // A failed ROLLBACK is swallowed, so the original exception is the one rethrown.
                try { Exec(f, "ROLLBACK;"); }
                catch { }
                throw;
            }
        }

        // ---------------------------------------------------------------
        // CATEGORY SYMBOLS — catalogue
        // ---------------------------------------------------------------
        /// <summary>
        /// Every symbol the catalogue holds, read in one connection rather
        /// than one per symbol.
        /// </summary>
        public static Dictionary<string, CategorySymbol> AllCategorySymbols()
                {
            EnsureCreated();
            // Keys are compared ordinally, so symbol ids differing only in case stay apart.
            var d = new Dictionary<string, CategorySymbol>(StringComparer.Ordinal);
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT id,category_id,name,source_path,units,\r\n" +
                    "                    is_dynamic,thumb_path,is_default,sort,kind,hatch_pattern,\r\n" +
                    "                    hatch_scale,hatch_angle,hatch_color,\r\n" +
                    "                    linear_linetype,linear_width,linear_color,linear_ltscale FROM category_symbols;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var s = ReadSymbol(r);
                        // Rows that ReadSymbol gives as null or without an id are skipped. A later
                        // row with the same id replaces an earlier one.
                        if (s != null && !string.IsNullOrEmpty(s.Id)) d[s.Id] = s;
                    }
            }
            return d;
        }

        /// <summary>
        /// The blocks that own a hatch in slot 0 or 1 — the block's own and, when a
        /// project is in scope, the project's.
        /// </summary>
        public static HashSet<string> OverlayHatchOwners()
        {
            EnsureCreated();
            // With a scope, block_hatches counts only base-variant rows (variant_key '') together
            // with this project's project_hatches; without one, block_hatches rows of any variant
            // count.
            string proj = ScopeId();
            var d = new HashSet<string>(StringComparer.Ordinal);
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // UNION already removes duplicate ids, and the HashSet would absorb any that were
                // left.
                cmd.CommandText = proj.Length > 0 ?
                    "SELECT DISTINCT block_id FROM block_hatches\r\n" +
                    "                        WHERE variant_key='' AND slot IN (0,1)\r\n" +
                    "                        UNION\r\n" +
                    "                        SELECT DISTINCT block_id FROM project_hatches\r\n" +
                    "                        WHERE project_id=$p AND slot IN (0,1);" :
                    "SELECT DISTINCT block_id FROM block_hatches\r\n" +
                    "                        WHERE slot IN (0,1);";
                if (proj.Length > 0) cmd.Parameters.AddWithValue("$p", proj);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) if (!r.IsDBNull(0)) d.Add(r.GetString(0));
            }
            return d;
        }

        // ---------------------------------------------------------------
        // CODE PROFILES
        // ---------------------------------------------------------------

        static void CreateCodeProfiles(SqliteConnection c)
        {
            Exec(c, "CREATE TABLE IF NOT EXISTS code_profiles(\r\n" +
                        "                        id TEXT PRIMARY KEY, name TEXT NOT NULL, region TEXT, edition TEXT, json TEXT,\r\n" +
                        "                        builtin INTEGER DEFAULT 0);");
            // Each seed array supplies id, name, region, edition and json in that order, and every
            // seed is marked builtin. INSERT OR IGNORE leaves any row whose id already exists as
            // it is, so stored edits survive a re-seed.
            foreach (string[] s in Core.CarParks.CarParkProfile.Seeds())
                ExecParam(c, "INSERT OR IGNORE INTO code_profiles(id,name,region,edition,json,builtin)\r\n" +
                               "                               VALUES($i,$n,$r,$e,$j,1);",
                    "$i", s[0], "$n", s[1], "$r", s[2], "$e", s[3], "$j", s[4]);
        }

        public static List<CodeProfileRow> CodeProfiles()
        {
            var l = new List<CodeProfileRow>();
            EnsureCreated();
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // Built-ins come first, then the rest by name.
                    cmd.CommandText =
                        "SELECT id,name,region,edition,json,builtin FROM main.code_profiles ORDER BY builtin DESC, name;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            l.Add(ReadProfile(r));
                }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("Db.CodeProfiles — the Code Profiles could not be read", ex); }
            return l;
        }

        public static CodeProfileRow CodeProfile(string id)
        {
            // A null or empty id, an id that is not found, and a read error all return null.
            if (string.IsNullOrEmpty(id)) return null;
            EnsureCreated();
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT id,name,region,edition,json,builtin FROM main.code_profiles WHERE id=$i;";
                    cmd.Parameters.AddWithValue("$i", id);
                    using (var r = cmd.ExecuteReader())
                        if (r.Read()) return ReadProfile(r);
                }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("Db.CodeProfile — a Code Profile could not be read", ex); }
            return null;
        }

        static CodeProfileRow ReadProfile(SqliteDataReader r)
        {
            // Null text columns become "", and builtin is true for any non-zero value.
            return new CodeProfileRow
            {
                Id = r.GetString(0), Name = r.IsDBNull(1) ? "" : r.GetString(1),
                Region = r.IsDBNull(2) ? "" : r.GetString(2),
                Edition = r.IsDBNull(3) ? "" : r.GetString(3),
                Json = r.IsDBNull(4) ? "" : r.GetString(4),
                Builtin = !r.IsDBNull(5) && r.GetInt64(5) != 0
            };
        }

        public static string SaveCodeProfile(CodeProfileRow row)
        {
            if (row == null) return null;
            EnsureCreated();
            // A new id here is a GUID in the default hyphenated form, unlike the "N" form used for
            // materials.
            if (string.IsNullOrEmpty(row.Id)) row.Id = System.Guid.NewGuid().ToString();
            // This is an upsert: a new row takes the given builtin flag, while an existing row
            // keeps its stored builtin and has only its name, region, edition and json replaced.
            using (var c = Open())
                ExecParam(c, "INSERT INTO main.code_profiles(id,name,region,edition,json,builtin) VALUES($i,$n,$r,$e,$j,$b)\r\n" +
                               "                               ON CONFLICT(id) DO UPDATE SET name=$n, region=$r, edition=$e, json=$j;",
                    "$i", row.Id, "$n", row.Name ?? "", "$r", row.Region ?? "", "$e", row.Edition ?? "",
                    "$j", row.Json ?? "", "$b", row.Builtin ? "1" : "0");
            return row.Id;
        }

        /// <summary>
        /// An unset job profile reads as "".
        /// </summary>
        public static string JobCodeProfileId() { return GetSetting("pj_code_profile") ?? ""; }

        public static void SetJobCodeProfile(string id) { SetSetting("pj_code_profile", id ?? ""); }

        public static void SetJobProfileOverride(string key, double value, string why)
        {
            // The value is stored with the round-trip "R" format in the invariant culture, so 2.5
            // is stored as "2.5" whatever the machine's culture. The reason goes under a parallel
            // pj_cp_why_ key.
            SetSetting("pj_cp_ov_"  + key, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            SetSetting("pj_cp_why_" + key, why ?? "");
        }

        public static void SetJobProfileOverrideText(string key, string text, string why)
        {
            // This uses the same keys as the numeric form, so a text override replaces a number
            // override for the same key, and the other way round.
            SetSetting("pj_cp_ov_"  + key, text ?? "");
            SetSetting("pj_cp_why_" + key, why ?? "");
        }

        public static void ClearJobProfileOverride(string key)
        {
            // Both the value and its reason are dropped.
            DropSetting("pj_cp_ov_"  + key);
            DropSetting("pj_cp_why_" + key);
        }

        // ---- One Code Profile ---------------
        // The middle built-in becomes the one "Default" profile; the other two
        // built-ins go, and every setting that named them is pointed at the Default.
        internal static void OneDefaultProfile(SqliteConnection c)
        {
            // The table and its seed rows are ensured first, so the rows exist before they are
            // renamed or deleted below.
            CreateCodeProfiles(c);
            // The kept profile is renamed to Default, and its region and edition are cleared.
            ExecParam(c, "UPDATE code_profiles SET name=$n, region='', edition='' WHERE id=$i;",
                "$n", "Default", "$i", "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b02");
            // The other two ids are deleted only while they are still marked builtin.
            ExecParam(c, "DELETE FROM code_profiles WHERE builtin=1 AND id IN ($d,$e);",
                "$d", "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b01", "$e", "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b03");
            // A setting is repointed to the kept profile when its key equals pj_code_profile or
            // matches the pattern '%pj_code_profile' and its value is one of the two deleted ids.
            // For example, a key 'x_pj_code_profile' holding one of those ids then holds the kept
            // id.
            ExecParam(c, "UPDATE settings SET value=$g\r\n" +
                           "                           WHERE (key=$k OR key LIKE $like) AND value IN ($d,$e);",
                "$g", "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b02",
                "$k", "pj_code_profile", "$like", "%pj_code_profile",
                "$d", "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b01", "$e", "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b03");
        }
    }
}
