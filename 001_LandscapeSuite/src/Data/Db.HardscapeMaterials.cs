/*
 * Several separate jobs share this part of Db. One binds a light variant's fields as command
 * parameters. One moves the open project's cone beam throws to millimetres a single time: a
 * project-meta marker guards it, and the project file is copied onto Before a Change first. One
 * keeps the Hardscape materials list: it finds which categories fall under Hardscape by walking
 * each category's parent chain, seeds the list from the catalogue and from the project files, and
 * saves edits in one transaction that renames matching items. The last stores named UCSs in the
 * attached proj schema, creating the table at most once per open project id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Fills every parameter a rebuild statement expects from one variant. The caller's SQL
        /// must use exactly these names, plus whatever BindDims adds.
        /// </summary>
        private static void BindRowForRebuild(SqliteCommand cmd, LightVariant lv)
        {
            // A null field is sent as DBNull.Value, because Microsoft.Data.Sqlite rejects a
            // parameter whose value is plain null when the command runs. The cast to object lets
            // ?? mix strings and nullable numbers with DBNull.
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
            cmd.Parameters.AddWithValue("$cad", (object)lv.CadUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ds", (object)lv.DatasheetUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ies", (object)lv.IesUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$src", (object)lv.SourceUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pg", (object)lv.PageUrl ?? DBNull.Value);
            // Sort is bound as it is, with no null substitution.
            cmd.Parameters.AddWithValue("$s", lv.Sort);
            BindDims(cmd, lv);
        }

        /// <summary>Once a project, silently and only when it is the open one:
        /// the project's cone throws are read once in the unit the job says,
        /// kept in millimetres, shown back in the job's unit. A project-meta
        /// marker says the read happened, so a second open reads nothing.</summary>
        internal static void ThrowsToMmOnce(string pid)
        {
            // Any exception is only noted. The marker is written after the conversion, so a
            // failure before that leaves it unset and the next open tries again.
            try
            {
                // An empty id does nothing, and so does a marker already set to "1".
                if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, ThrowsMmMarker) == "1") return;
                // A project that is not the open one returns without setting the marker, so it
                // still converts when it is opened later.
                if (!string.Equals(ScopeId(), pid, StringComparison.Ordinal)) return;
                string unit;
                int n = ThrowsToMmProject(pid, out unit);
                // The marker is set even when nothing moved (n is 0), so a project with no throws
                // is not scanned again.
                SetProjectMeta(pid, ThrowsMmMarker, "1");
                // Only a non-zero count is reported; n == 1 picks the singular wording.
                if (n > 0) Fault.Act("project › " + n + (n == 1 ? " cone's throw" : " cones' throws")
                    + " read once in the project's unit (" + (string.IsNullOrEmpty(unit) ? "none set: up to 60 as metres" : unit)
                    + ") and kept in millimetres, shown in the project's unit from now on; the project file "
                    + "was copied onto Before a Change first (Lighting at Every Scale, v143)");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.ThrowsToMmOnce — the cones' throws were not moved to millimetres; tried again next open", ex);
            }
        }

        /// <summary>Move the open project's cone beam throws to millimetres, once,
        /// in the unit its job reads. Returns the number moved.</summary>
        internal static int ThrowsToMmProject(string pid, out string unit)
        {
            // Every early return leaves unit null.
            unit = null;
            // The scope check is repeated because this method can be called directly. An empty
            // scope id means no project is open.
            if (ScopeId().Length == 0 || !string.Equals(ScopeId(), pid, StringComparison.Ordinal)) return 0;
            // A failure to read the project unit is treated the same as no unit set.
            try { unit = Core.BillUnits.ProjectUnit(); } catch { unit = null; }
            // The unit is normalised: blank becomes null, anything else is trimmed and
            // lower-cased, so " Feet " becomes "feet".
            unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim().ToLowerInvariant();
            var keys = new List<KeyValuePair<string, double>>();
            // Only settings under BeamThrowPrefix whose value parses as a positive
            // invariant-culture double are kept. Values that are zero, negative or unparsable stay
            // untouched.
            foreach (string k in SettingKeysWithPrefix(BeamThrowPrefix))
            {
                double t;
                if (double.TryParse(GetSetting(k) ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out t) && t > 0)
                    keys.Add(new KeyValuePair<string, double>(k, t));
            }
            // With nothing to move, no backup copy of the file is made.
            if (keys.Count == 0) return 0;
            // One Before a Change shelf, for throws, copying the file once, and only because we are about to move its rows.
            using (var conn = Open())
            {
                // The file is copied before any row changes. If the copy fails, the IOException
                // reaches ThrowsToMmOnce, which leaves the marker unset. The connection only
                // serves the copy and is closed before the writes.
                if (CopyBeforeShelfKinds(conn, "proj", ProjectWords(pid) + " Before Throws in Millimetres", ProjectExt(pid)) == null)
                    throw new IOException("the project file could not be copied onto Before a Change, so its throws were not moved to millimetres");
            }
            // Each throw is converted with the unit and written back with at most three decimals,
            // so a result of 12.3456 is stored as "12.346". The writes are separate, not one
            // transaction.
            foreach (var kv in keys)
                SetSetting(kv.Key, Core.Lighting.LightScale.OldThrowToMm(kv.Value, unit)
                    .ToString("0.###", CultureInfo.InvariantCulture));
            return keys.Count;
        }

        // ---------------------------------------------------- hardscape materials
        // The Hardscape category's own list of materials, so a material's name
        // can be corrected everywhere it is used, once. Each phrase found for the
        // Hardscape category becomes a material row, named as typed; no drawn-as
        // is guessed here.

        /// The ids that count as the Hardscape category: its own, and any
        /// category whose top ancestor is Hardscape.
        private static HashSet<string> HardscapeCategoryIds(SqliteConnection c)
        {
            // Maps from category id to parent id and to name; a missing parent or name is stored
            // as "".
            var parent = new Dictionary<string, string>(StringComparer.Ordinal);
            var name = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id, parent_id, name FROM main.categories;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Rows with a null or empty id are skipped, so they never take part in a
                        // walk.
                        string id = r.IsDBNull(0) ? "" : r.GetString(0);
                        if (id.Length == 0) continue;
                        parent[id] = r.IsDBNull(1) ? "" : r.GetString(1);
                        name[id] = r.IsDBNull(2) ? "" : r.GetString(2);
                    }
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (string start in parent.Keys)
            {
                string cur = start; string p;
                // Climbs while the parent is non-empty and is itself a known category, for at most
                // 16 steps so a cycle cannot loop forever. For Pavers → Stone → Hardscape, cur
                // ends at Hardscape, whose parent is "", and Pavers is added. Only the top
                // ancestor's name is checked, so a category named Hardscape that has a known
                // parent of its own does not count. A category whose parent id is not in the table
                // stops at itself.
                for (int i = 0; i < 16 && parent.TryGetValue(cur, out p) && !string.IsNullOrEmpty(p) && parent.ContainsKey(p); i++) cur = p;
                string n;
                // The name is compared ignoring case.
                if (name.TryGetValue(cur, out n) && string.Equals(n, "Hardscape", StringComparison.OrdinalIgnoreCase)) ids.Add(start);
            }
            return ids;
        }

        /// Every non-empty material on an item that lives in a Hardscape category,
        /// from every project file, the catalogue excepted. Read off the files'
        /// own job tables.
        internal static List<string> TypedMaterialsInFiles(SqliteConnection c)
        {
            var found = new List<string>();
            HashSet<string> hard;
            // If the categories cannot be read, no file is read and the empty list is returned.
            try { hard = HardscapeCategoryIds(c); }
            catch (Exception ex) { Fault.Note("Db.Migrate v89 — the Hardscape categories were not read; the projects' materials are not read", ex); return found; }
            // Each file gets its own connection with pooling off, so the file is not held open
            // afterwards. The 3-second timeout bounds waits on a locked file.
            foreach (string path in MappedProjectFiles(c))
            {
                try
                {
                    using (var pc = new SqliteConnection("Data Source=" + path + ";Default Timeout=3;Pooling=False"))
                    {
                        pc.Open();
                        // A file without the job tables has nothing to read.
                        if (ScalarText(pc, "SELECT name FROM sqlite_master WHERE type='table' AND name='job_block_props';") == null
                            || ScalarText(pc, "SELECT name FROM sqlite_master WHERE type='table' AND name='job_blocks';") == null) continue;
                        using (var cmd = pc.CreateCommand())
                        {
                            // The category test runs in C# against the main database's Hardscape
                            // set, because the categories are not in the project file. Values are
                            // ordered case-insensitively within each file, and duplicates are
                            // kept.
                            cmd.CommandText = @"SELECT b.category_id, p.value FROM job_block_props p JOIN job_blocks b ON b.block_id=p.block_id
                                                WHERE p.field='material' ORDER BY p.value COLLATE NOCASE;";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    if (!r.IsDBNull(0) && hard.Contains(r.GetString(0)) && !r.IsDBNull(1))
                                        found.Add(r.GetString(1));
                        }
                    }
                }
                catch (Exception ex) { Fault.Note("Db.Migrate v89 — the materials of " + path + " were not read (its items keep them)", ex); }
            }
            return found;
        }

        /// Make the table, then start it from what the Hardscape category holds
        /// now: every material on a catalogue item, then every value found in
        /// the project files. Names already on the list are skipped.
        internal static void CreateHardscapeMaterials(SqliteConnection c, List<string> fromFiles)
        {
            // IF NOT EXISTS makes a second run harmless; the seeding below skips names already
            // present.
            Exec(c, @"CREATE TABLE IF NOT EXISTS hardscape_materials(
                        id TEXT PRIMARY KEY, name TEXT NOT NULL, drawn_as TEXT DEFAULT '', sort INTEGER DEFAULT 0);");
            var words = new List<string>();
            var hard = HardscapeCategoryIds(c);
            using (var cmd = c.CreateCommand())
            {
                // Catalogue materials come first, ordered case-insensitively, and only those whose
                // block sits in a Hardscape category.
                cmd.CommandText = @"SELECT b.category_id, p.value FROM main.block_props p JOIN main.blocks b ON b.id=p.block_id
                                    WHERE p.field='material' ORDER BY p.value COLLATE NOCASE;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0) && hard.Contains(r.GetString(0)) && !r.IsDBNull(1))
                            words.Add(r.GetString(1));
            }
            // Values from the files follow, sorted case-insensitively; a null list counts as
            // empty.
            words.AddRange((fromFiles ?? new List<string>()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            var existing = ReadHardscapeMaterials(c);
            // New rows sort after the current highest: with existing sorts 0 to 4, the first new
            // row gets 5.
            int sort = existing.Count == 0 ? 0 : existing.Max(m => m.Sort) + 1;
            foreach (var m in Core.HardscapeMaterials.FromTyped(words))
            {
                // Each added material is appended to existing, so a repeat later in the same batch
                // is also caught by Find.
                if (Core.HardscapeMaterials.Find(existing, m.Name) != null) continue;
                // The sort number is written into the SQL as invariant digits and only advances
                // when a row is inserted. OR IGNORE absorbs an id that is already taken.
                ExecParam(c, "INSERT OR IGNORE INTO hardscape_materials(id,name,drawn_as,sort) VALUES($i,$n,$d," + sort++.ToString(CultureInfo.InvariantCulture) + ");",
                    "$i", m.Id, "$n", m.Name.Trim(), "$d", m.DrawnAs ?? "");
                existing.Add(m);
            }
        }

        private static List<Core.HardscapeMaterial> ReadHardscapeMaterials(SqliteConnection c)
        {
            var list = new List<Core.HardscapeMaterial>();
            using (var cmd = c.CreateCommand())
            {
                // Ordered by sort, then by name ignoring case. drawn_as passes through NormDrawn,
                // so readers always see the normalised form.
                cmd.CommandText = "SELECT id, name, drawn_as, sort FROM main.hardscape_materials ORDER BY sort, name COLLATE NOCASE;";
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        list.Add(new Core.HardscapeMaterial {
                            Id = rd.GetString(0), Name = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            DrawnAs = Core.HardscapeMaterials.NormDrawn(rd.IsDBNull(2) ? "" : rd.GetString(2)),
                            Sort = rd.IsDBNull(3) ? 0 : rd.GetInt32(3) });
            }
            return list;
        }

        /// The list, for the management dialog, in stored order.
        public static List<Core.HardscapeMaterial> GetHardscapeMaterials()
        {
            EnsureCreated();
            // A read failure is noted and gives an empty list, never an exception.
            try { using (var conn = Open()) return ReadHardscapeMaterials(conn); }
            catch (Exception ex) { Fault.Note("Db.GetHardscapeMaterials — the list was not read", ex); return new List<Core.HardscapeMaterial>(); }
        }

        /// How many items in a Hardscape category carry a name.
        public static int HardscapeMaterialUses(string name)
        {
            string want = (name ?? "").Trim();
            // A blank name counts as 0 without opening the database.
            if (want.Length == 0) return 0;
            EnsureCreated();
            using (var conn = Open())
            {
                var hard = HardscapeCategoryIds(conn);
                int n = 0;
                using (var cmd = conn.CreateCommand())
                {
                    // Both sides are compared trimmed and with NOCASE, so a stored " Granite "
                    // matches "granite"; SQLite's NOCASE folds ASCII letters only. Errors here are
                    // not caught and reach the caller.
                    cmd.CommandText = @"SELECT b.category_id FROM main.block_props p JOIN main.blocks b ON b.id=p.block_id
                                        WHERE p.field='material' AND TRIM(p.value)=$n COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$n", want);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            if (!r.IsDBNull(0) && hard.Contains(r.GetString(0))) n++;
                }
                return n;
            }
        }

        /// Write the list, in one transaction, renaming the items whose
        /// material's name changed. Returns the number of items renamed.
        public static int SaveHardscapeMaterials(System.Collections.Generic.IList<Core.HardscapeMaterial> now)
        {
            // The whole list is validated before anything is written; any problem becomes the
            // ArgumentException's message.
            string why = Core.HardscapeMaterials.Problem(now);
            if (why != null) throw new ArgumentException(why);
            EnsureCreated();
            int changed = 0;
            using (var conn = Open())
            {
                // BEGIN IMMEDIATE takes the write lock before the read of then, so the comparison
                // and the writes see the same rows.
                Exec(conn, "BEGIN IMMEDIATE;");
                try
                {
                    var then = ReadHardscapeMaterials(conn);
                    var hard = HardscapeCategoryIds(conn);
                    // A stored row whose id is missing from the new list is deleted.
                    foreach (var m in then)
                        if (!now.Any(n => n.Id == m.Id))
                            ExecParam(conn, "DELETE FROM main.hardscape_materials WHERE id=$i;", "$i", m.Id);
                    // Each row's position in the list becomes its sort, so the stored order
                    // follows the dialog's order.
                    for (int i = 0; i < now.Count; i++)
                    {
                        var m = now[i];
                        var before = then.FirstOrDefault(x => x.Id == m.Id);
                        string nm = (m.Name ?? "").Trim();
                        if (before == null)
                        {
                            // A new row with no id gets a 32-hex-digit GUID ("N" form), written
                            // back into the caller's object. A row with an id that is not stored
                            // yet is inserted under that id.
                            if (string.IsNullOrEmpty(m.Id)) m.Id = Guid.NewGuid().ToString("N");
                            ExecParam(conn, "INSERT INTO main.hardscape_materials(id,name,drawn_as,sort) VALUES($i,$n,$d,$s);",
                                "$i", m.Id, "$n", nm, "$d", Core.HardscapeMaterials.NormDrawn(m.DrawnAs), "$s", i.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            ExecParam(conn, "UPDATE main.hardscape_materials SET name=$n, drawn_as=$d, sort=$s WHERE id=$i;",
                                "$i", m.Id, "$n", nm, "$d", Core.HardscapeMaterials.NormDrawn(m.DrawnAs), "$s", i.ToString(CultureInfo.InvariantCulture));
                            // The comparison is ordinal, so a change of case alone, such as
                            // "granite" to "Granite", also renames the items.
                            if (!string.Equals((before.Name ?? "").Trim(), nm, StringComparison.Ordinal))
                                changed += RenameItemsMaterial(conn, hard, (before.Name ?? "").Trim(), nm);
                        }
                    }
                    Exec(conn, "COMMIT;");
                }
                catch
                {
                    // The rollback's own failure is swallowed, so the original exception is the
                    // one rethrown.
                    try { Exec(conn, "ROLLBACK;"); } catch { }
                    throw;
                }
            }
            // The block-props cache is cleared only after a commit that renamed items.
            if (changed > 0) InvalidateBlockProps();
            return changed;
        }

        private static int RenameItemsMaterial(SqliteConnection c, HashSet<string> hard, string from, string to)
        {
            // An empty old name renames nothing; otherwise it would match every blank material.
            if (from.Length == 0) return 0;
            var ids = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                // Block ids are gathered first and updated only after the reader closes. The match
                // is trimmed and ignores case, and only blocks in a Hardscape category are kept.
                cmd.CommandText = @"SELECT p.block_id, b.category_id FROM main.block_props p JOIN main.blocks b ON b.id=p.block_id
                                    WHERE p.field='material' AND TRIM(p.value)=$f COLLATE NOCASE;";
                cmd.Parameters.AddWithValue("$f", from);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(1) && hard.Contains(r.GetString(1))) ids.Add(r.GetString(0));
            }
            foreach (var id in ids)
                ExecParam(c, "UPDATE main.block_props SET value=$t WHERE block_id=$b AND field='material';", "$t", to, "$b", id);
            return ids.Count;
        }

        // Named UCSs: a CRUD surface over a project's job_ucs table. A pure
        // record store: no drawing-database work.

        /// <summary>Make sure a project file's named-UCS table is there.
        /// Idempotent and cheap; call before a first touch.</summary>
        internal static void EnsureNamedUcsTable(SqliteConnection fileConn)
        {
            // Runs on a connection to the file itself, so the table has no schema prefix; its
            // columns mirror NamedUcsEnsure's.
            using (var c = fileConn.CreateCommand())
            {
                c.CommandText = @"CREATE TABLE IF NOT EXISTS job_ucs(
  id TEXT PRIMARY KEY,
  name TEXT NOT NULL,
  ox REAL NOT NULL DEFAULT 0,
  oy REAL NOT NULL DEFAULT 0,
  oz REAL NOT NULL DEFAULT 0,
  angle REAL NOT NULL DEFAULT 0,
  sort INTEGER NOT NULL DEFAULT 0,
  created TEXT NOT NULL DEFAULT '',
  modified TEXT NOT NULL DEFAULT '');";
                c.ExecuteNonQuery();
            }
        }

        static void NamedUcsEnsure(SqliteConnection c, string pid)
        {
            // _namedUcsMadeFor holds the last project id whose table was ensured, so the CREATE
            // runs once per switch of project. It is set only after the statement succeeds, so a
            // failure retries next call.
            if (string.Equals(_namedUcsMadeFor, pid, StringComparison.Ordinal)) return;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS proj.job_ucs(
  id TEXT PRIMARY KEY,
  name TEXT NOT NULL,
  ox REAL NOT NULL DEFAULT 0,
  oy REAL NOT NULL DEFAULT 0,
  oz REAL NOT NULL DEFAULT 0,
  angle REAL NOT NULL DEFAULT 0,
  sort INTEGER NOT NULL DEFAULT 0,
  created TEXT NOT NULL DEFAULT '',
  modified TEXT NOT NULL DEFAULT '');";
                cmd.ExecuteNonQuery();
            }
            _namedUcsMadeFor = pid;
        }

        static string NowWords()
        {
            // UTC to the second in a fixed format, so these stamps sort as text in time order.
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);
        }

        /// <summary>The current project's custom UCSs, in show order (sort,
        /// then name). Empty when no project is open or the list cannot be
        /// read.</summary>
        public static List<NamedUcs> NamedUcsList()
        {
            var list = new List<NamedUcs>();
            string pid = ScopeId();
            // With no project open, the list is empty and the database is not opened.
            if (string.IsNullOrEmpty(pid)) return list;
            EnsureCreated();
            try
            {
                using (var conn = Open())
                {
                    NamedUcsEnsure(conn, pid);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id,name,ox,oy,oz,angle,sort,created,modified FROM proj.job_ucs ORDER BY sort, name COLLATE NOCASE;";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                list.Add(new NamedUcs
                                {
                                    Id = S(r, 0), Name = S(r, 1),
                                    Ox = r.IsDBNull(2) ? 0 : r.GetDouble(2),
                                    Oy = r.IsDBNull(3) ? 0 : r.GetDouble(3),
                                    Oz = r.IsDBNull(4) ? 0 : r.GetDouble(4),
                                    Angle = r.IsDBNull(5) ? 0 : r.GetDouble(5),
                                    Sort = r.IsDBNull(6) ? 0 : r.GetInt32(6),
                                    Created = S(r, 7), Modified = S(r, 8)
                                });
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.NamedUcsList — the project's named UCSs could not be read", ex); }
            return list;
        }

        /// <summary>A named UCS by name, or null (one per name per
        /// project).</summary>
        public static NamedUcs NamedUcsByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Scans the whole list, comparing the trimmed name ignoring case; the first match
            // wins.
            foreach (var u in NamedUcsList())
                if (string.Equals(u.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) return u;
            return null;
        }

        /// <summary>Create or update one named UCS in the current project's
        /// file. Validates the name (trimmed; unique within the project).
        /// Returns false, with a user-readable <paramref name="why"/>, when it
        /// cannot be saved.</summary>
        public static bool NamedUcsSave(NamedUcs u, out string why)
        {
            why = null;
            if (u == null) { why = "Nothing to save."; return false; }
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) { why = "No project is open: a named UCS belongs to a project."; return false; }
            var existing = NamedUcsList();
            var others = new List<string>();
            // The UCS being saved is left out of others, so keeping its own name does not count as
            // a clash.
            foreach (var e in existing) if (e.Id != u.Id) others.Add(e.Name);
            why = NamedUcsMath.NameProblem(u.Name, others, null);
            if (why != null) return false;
            u.Name = u.Name.Trim();
            u.Angle = NamedUcsMath.Norm(u.Angle);
            // It is new when it has no id, or its id is not stored yet; an unstored id supplied by
            // the caller is inserted as given.
            bool isNew = string.IsNullOrEmpty(u.Id)
                         || !existing.Exists(e => e.Id == u.Id);
            // Ids made here use the default GUID format with dashes.
            if (string.IsNullOrEmpty(u.Id)) u.Id = Guid.NewGuid().ToString();
            string now = NowWords();
            if (isNew)
            {
                u.Created = now;
                // A sort of 0 means "put it last": with stored sorts 1, 2 and 5 the new one gets
                // 6, and with none it gets 1.
                if (u.Sort == 0)
                {
                    int max = 0;
                    foreach (var e in existing) max = Math.Max(max, e.Sort);
                    u.Sort = max + 1;
                }
            }
            // Modified is stamped on every save. Created is set only for new rows, and the UPDATE
            // leaves the stored created column alone.
            u.Modified = now;
            try
            {
                using (var conn = Open())
                {
                    NamedUcsEnsure(conn, pid);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = isNew
                            ? "INSERT INTO proj.job_ucs(id,name,ox,oy,oz,angle,sort,created,modified) VALUES($i,$n,$x,$y,$z,$a,$s,$c,$m);"
                            : "UPDATE proj.job_ucs SET name=$n, ox=$x, oy=$y, oz=$z, angle=$a, sort=$s, modified=$m WHERE id=$i;";
                        cmd.Parameters.AddWithValue("$i", u.Id);
                        cmd.Parameters.AddWithValue("$n", u.Name);
                        cmd.Parameters.AddWithValue("$x", u.Ox);
                        cmd.Parameters.AddWithValue("$y", u.Oy);
                        cmd.Parameters.AddWithValue("$z", u.Oz);
                        cmd.Parameters.AddWithValue("$a", u.Angle);
                        cmd.Parameters.AddWithValue("$s", u.Sort);
                        cmd.Parameters.AddWithValue("$c", u.Created ?? "");
                        cmd.Parameters.AddWithValue("$m", u.Modified);
                        // GuardWrite runs inside the try, so anything it throws becomes false with
                        // the exception's message in why.
                        GuardWrite();
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.NamedUcsSave — " + u.Name, ex);
                why = "The project file could not be written: " + ex.Message;
                return false;
            }
        }
    }
}
