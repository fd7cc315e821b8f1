/*
 * Reads and writes the project's SQLite settings and tables for car parks, car park types, element
 * catalog fields, applications with their codes, and laying patterns. The job-scoped calls first
 * run EnsureCreated and then check ScopeId. When no job is open, writes return false and reads
 * return empty lists. Reads catch failures, pass them to Fault.Note and return what was gathered.
 * The seeding methods insert only rows that are missing, so they can run again without overwriting
 * what is already stored. Reads that depend on columns an older schema lacks retry or skip when
 * NoSuchThing recognises the error.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Single access point for the project's SQLite database.
    /// </summary>
    public static partial class Db
    {
        /// <summary>
        /// Records a kerb cut's name and drawing under one setting keyed by KerbCutPrefix plus the
        /// id. Nothing is stored without an id or an open project, and failures are only noted.
        /// </summary>
        public static void KeepKerbCutName(string id, string name, string drawing)
        {
            if (string.IsNullOrEmpty(id) || CurrentProjectId().Length == 0) return;
            // The value is stored as name, a bar, then the drawing. For example, "Gate A" on
            // "site.dwg" is stored as "Gate A|site.dwg", and KerbCutNames reads the part before
            // the first bar.
            try { SetSettingIfChanged(KerbCutPrefix + id, name + "|" + drawing); }
            catch (Exception ex) { Fault.Note("Db.KeepKerbCutName", ex); }
        }

        /// <summary>
        /// Lists the stored kerb cut names by reading every setting under KerbCutPrefix and keeping
        /// the text before the first bar.
        /// </summary>
        public static List<string> KerbCutNames()
        {
            var names = new List<string>();
            try
            {
                foreach (var key in SettingKeysWithPrefix(KerbCutPrefix))
                {
                    // Keys that start with "pj_kc_last_" are not kerb cut entries, so they are
                    // skipped.
                    if (key.StartsWith("pj_kc_last_", StringComparison.OrdinalIgnoreCase)) continue;
                    var value = GetSetting(key) ?? "";
                    var bar = value.IndexOf('|');
                    // A value with no bar is taken whole as the name. A value with a leading bar
                    // gives an empty name, which the next line drops.
                    var name = bar < 0 ? value : value.Substring(0, bar);
                    if (name.Length > 0) names.Add(name);
                }
            }
            catch (Exception ex) { Fault.Note("Db.KerbCutNames", ex); }
            // Sorting happens after the catch, so a partial list read before a failure still comes
            // back ordered, ignoring case. Duplicate names are kept.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        // ------------------------------------------------------------------ //
        //  Installer tasks
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Rebase a setting that still holds a retired profile id onto the surviving
        /// one. <paramref name="conn"/> is the open connection.
        /// </summary>
        internal static void RepointRetiredProfiles(SqliteConnection conn)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Rewrites the pj_code_profile setting to the $good id only when it currently
                // holds one of the two ids in $a or $b. Any other value, or a missing row, leaves
                // settings untouched.
                cmd.CommandText =
                    "UPDATE settings SET value=$good WHERE key=$k AND value IN ($a,$b);";
                cmd.Parameters.AddWithValue("$good", "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b02");
                cmd.Parameters.AddWithValue("$k",    "pj_code_profile");
                cmd.Parameters.AddWithValue("$a",    "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b01");
                cmd.Parameters.AddWithValue("$b",    "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b03");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Serialise car-park stops to a stable JSON array: [{"item":…,"name":…,"n":…}].</summary>
        public static string CarParkStopsToJson(IEnumerable<CarParkStopRow> rows)
        {
            // Builds the JSON by hand, one object per stop, in the order the rows are given.
            var s = new System.Text.StringBuilder("[");
            bool first = true;
            // Null input gives "[]". Rows that are null or have a count of zero or less are left
            // out, so no such stop is ever written.
            if (rows != null)
                foreach (var r in rows)
                {
                    if (r == null || r.N <= 0) continue;
                    // The comma goes before every object except the first kept one, so skipped
                    // rows never leave a stray comma.
                    if (!first) s.Append(',');
                    first = false;
                    s.Append('{');
                    Json.Prop(s, "item", r.Item ?? "", true);
                    Json.Prop(s, "name", r.Name ?? "", true);
                    Json.PropNum(s, "n", r.N, false);
                    s.Append('}');
                }
            return s.Append(']').ToString();
        }

        /// <summary>
        /// Read the wheel-stop list a car park stores in its <c>stops</c> cell. A
        /// blank cell, or one this build cannot parse, reads as no stops.
        /// </summary>
        public static List<CarParkStopRow> CarParkStopsFromJson(string text)
        {
            // Turns the text written by CarParkStopsToJson back into rows and applies the same
            // rule that a count must be above zero.
            var outRows = new List<CarParkStopRow>();
            if (string.IsNullOrWhiteSpace(text)) return outRows;
            try
            {
                var root = Json.Parse(text);
                // A root that is not an array reads as no stops, with no error noted.
                if (root == null || root.Kind != Json.Kind.Arr || root.Items == null) return outRows;
                foreach (var node in root.Items)
                {
                    // Entries that are not objects are skipped one at a time, so one bad entry
                    // does not lose the others.
                    if (node == null || node.Kind != Json.Kind.Obj) continue;
                    var jItem = node["item"]; var jName = node["name"]; var jN = node["n"];
                    // A missing "n" reads as 0, and the row is then dropped. A missing item or
                    // name becomes an empty string.
                    var n = jN == null ? 0 : (int)jN.AsLong;
                    if (n <= 0) continue;
                    outRows.Add(new CarParkStopRow
                    {
                        Item = jItem == null ? "" : (jItem.AsString ?? ""),
                        Name = jName == null ? "" : (jName.AsString ?? ""),
                        N    = n
                    });
                }
            }
            catch (Exception ex) { Fault.Note("Db.CarParkStopsFromJson — a car park's wheel stops could not be read (none counted)", ex); }
            return outRows;
        }

        // Car parks in the job — one mirror row per car park. No open job reads as empty.

        /// <summary>
        /// Insert or replace one job car park mirror row. Returns false when no job is open.
        /// </summary>
        public static bool CarParkMirrorUpsert(Db.CarParkMirrorRow m)
        {
            // A row without an id is refused before the database is touched.
            if (m == null || string.IsNullOrEmpty(m.Id)) return false;
            EnsureCreated();
            // Returns false when no job is open, so the caller can tell that no mirror was
            // written.
            if (ScopeId().Length == 0) return false;

            string seat;
            // If the seat label cannot be read, the row is still saved, with an empty by_seat.
            try { seat = LandscapeSuite.Core.Seat.Label; } catch { seat = ""; }

            // Upserts on id, so writing again updates every column except id. Ints are bound
            // through CpI and LineMm with the "R" format under the invariant culture, so the text
            // parses back to the same double under any culture. Stops are stored as JSON from
            // CarParkStopsToJson.
            using (var c = Open())
                ExecParam(c, @"INSERT INTO proj.job_carparks(id,name,drawing_path,profile_id,layout,bays,acc,ev,fam,par,islands,line_mm,updated_utc,by_seat,stops)
                               VALUES($i,$n,$d,$p,$l,$b,$a,$e,$f,$q,$s,$m,$u,$w,$t)
                               ON CONFLICT(id) DO UPDATE SET name=$n, drawing_path=$d, profile_id=$p, layout=$l, bays=$b, acc=$a,
                                 ev=$e, fam=$f, par=$q, islands=$s, line_mm=$m, updated_utc=$u, by_seat=$w, stops=$t;",
                    "$i", m.Id, "$n", m.Name ?? "", "$d", m.DrawingPath ?? "", "$p", m.ProfileId ?? "",
                    "$l", m.Layout ?? "", "$b", CpI(m.Bays), "$a", CpI(m.Acc), "$e", CpI(m.Ev),
                    "$f", CpI(m.Fam), "$q", CpI(m.Par), "$s", CpI(m.Islands),
                    "$m", m.LineMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    "$u", Core.Iso.Second(DateTime.UtcNow), "$w", seat ?? "",
                    "$t", CarParkStopsToJson(m.Stops));
            // True means a job was open and the statement ran. It does not say whether the row was
            // inserted or updated.
            return true;
        }

        /// <summary>
        /// Remove a job car park mirror row. Returns false when no project holds the
        /// car park (the home has no open job, so there is no mirror to clear).
        /// </summary>
        public static bool CarParkMirrorDelete(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            EnsureCreated();
            // Returns true once the delete has run, even if no row had that id.
            if (ScopeId().Length == 0) return false;

            using (var c = Open())
                ExecParam(c, "DELETE FROM proj.job_carparks WHERE id=$i;", "$i", id);
            return true;
        }

        /// <summary>Format an int for a SQLite bind — invariant so the mirror reads the same under any machine culture.</summary>
        private static string CpI(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Every car park row the project holds, ordered by name. Empty when no job is open.
        /// </summary>
        public static List<Db.CarParkMirrorRow> CarParkMirrors()
        {
            // Reads every mirror row in name order, then points export-format drawing paths at the
            // project's registered drawings.
            var outRows = new List<Db.CarParkMirrorRow>();
            EnsureCreated();
            if (ScopeId().Length == 0) return outRows;
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // The column order here differs from the insert. The reader indexes follow
                    // this list, so par is column 13 and stops is column 14.
                    cmd.CommandText = @"SELECT id,name,drawing_path,profile_id,layout,bays,acc,ev,fam,islands,line_mm,updated_utc,by_seat,par,stops
                                        FROM proj.job_carparks ORDER BY name;";
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            outRows.Add(new Db.CarParkMirrorRow
                            {
                                Id          = rdr.GetString(0),
                                Name        = CpS(rdr, 1),
                                DrawingPath = CpS(rdr, 2),
                                ProfileId   = CpS(rdr, 3),
                                Layout      = CpS(rdr, 4),
                                Bays        = CpN(rdr, 5),
                                Acc         = CpN(rdr, 6),
                                Ev          = CpN(rdr, 7),
                                Fam         = CpN(rdr, 8),
                                Islands     = CpN(rdr, 9),
                                LineMm      = rdr.IsDBNull(10) ? 0.0 : rdr.GetDouble(10),
                                UpdatedUtc  = CpS(rdr, 11),
                                BySeat      = CpS(rdr, 12),
                                Par         = CpN(rdr, 13),
                                Stops       = CarParkStopsFromJson(CpS(rdr, 14))
                            });
                }
            }
            catch (Exception ex) { Fault.Note("Db.CarParkMirrors — the project's car parks could not be read", ex); }

            // A car park recorded against an exported copy of a drawing is pointed at the
            // project's registered drawing of that name, when there is one.
            List<string> known = null;
            // This step runs after the read, so rows read before any failure still get their paths
            // repointed.
            foreach (var row in outRows)
            {
                if (!LandscapeSuite.Core.DrawingPath.IsExportFormat(row.DrawingPath)) continue;
                // The list of registered drawings is fetched at most once, and only if at least
                // one row has an export-format path.
                if (known == null)
                {
                    known = new List<string>();
                    // If the project drawings cannot be listed, the list stays empty or partial
                    // and the lookup simply finds fewer matches.
                    try { foreach (var g in GetProjectDrawings(ScopeId())) known.Add(g.Path); } catch { }
                }
                // When RegisteredNamesake finds no match it returns null, and the stored path is
                // kept.
                row.DrawingPath = LandscapeSuite.Core.DrawingPath.RegisteredNamesake(row.DrawingPath, known) ?? row.DrawingPath;
            }

            return outRows;
        }

        /// <summary>
        /// Reads a column as invariant-culture text. A NULL value reads as an empty string.
        /// </summary>
        private static string CpS(SqliteDataReader r, int i)
            { return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads a column as an int under the invariant culture. A NULL value reads as 0.
        /// </summary>
        private static int CpN(SqliteDataReader r, int i)
            { return r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture); }

        // Car park type definitions — one row per bay/stop/element type for the current job.

        /// <summary>
        /// Add any of the seeded types the job doesn't have yet. Row ids never change
        /// once issued, so a re-run only ever fills gaps. Sort is a picker order,
        /// assigned only when a row is first made.
        /// </summary>
        public static bool SeedJobCarParkTypes()
        {
            // Each seed row supplies id, kind and name. Its sort is its index in CarParkTypeSeeds,
            // so the third seed gets sort 2. INSERT OR IGNORE leaves any existing id untouched,
            // including a sort the user changed.
            EnsureCreated();
            if (ScopeId().Length == 0) return false;
            using (var c = Open())
                for (var i = 0; i < CarParkTypeSeeds.Length; i++)
                    ExecParam(c, @"INSERT OR IGNORE INTO proj.job_carpark_types(id,kind,name,json,sort,builtin) VALUES($i,$k,$n,'{}',$s,1);",
                        "$i", CarParkTypeSeeds[i][0], "$k", CarParkTypeSeeds[i][1],
                        "$n", CarParkTypeSeeds[i][2], "$s", CpI(i));
            // Returns true whenever a job is open, whether or not any seed was new.
            return true;
        }

        /// <summary>
        /// Lists the job's car park types grouped by kind, then ordered by sort and then by name.
        /// Returns an empty list when no job is open.
        /// </summary>
        public static List<Db.CarParkTypeRow> JobCarParkTypes()
        {
            var outRows = new List<Db.CarParkTypeRow>();
            EnsureCreated();
            if (ScopeId().Length == 0) return outRows;
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // Rows with the same kind and sort are ordered by name.
                    cmd.CommandText = "SELECT id,kind,name,json,sort,builtin FROM proj.job_carpark_types ORDER BY kind, sort, name;";
                    using (var rdr = cmd.ExecuteReader())
                        while (rdr.Read())
                            outRows.Add(new Db.CarParkTypeRow
                            {
                                Id = rdr.GetString(0), Kind = CpS(rdr, 1), Name = CpS(rdr, 2),
                                Json = CpS(rdr, 3), Sort = CpN(rdr, 4), Builtin = CpN(rdr, 5) != 0
                            });
                }
            }
            catch (Exception ex) { Fault.Note("Db.JobCarParkTypes — the project's car park types could not be read", ex); }
            return outRows;
        }

        public static bool SaveJobCarParkType(Db.CarParkTypeRow t)
        {
            // A type without an id is refused.
            if (t == null || string.IsNullOrEmpty(t.Id)) return false;
            EnsureCreated();
            if (ScopeId().Length == 0) return false;
            // A missing kind is saved as "bay" and empty Json as "{}". On conflict every field
            // except builtin is updated, so a row's builtin flag stays as it was first inserted.
            using (var c = Open())
                ExecParam(c, @"INSERT INTO proj.job_carpark_types(id,kind,name,json,sort,builtin) VALUES($i,$k,$n,$j,$s,$b)
                               ON CONFLICT(id) DO UPDATE SET kind=$k, name=$n, json=$j, sort=$s;",
                    "$i", t.Id, "$k", t.Kind ?? "bay", "$n", t.Name ?? "",
                    "$j", string.IsNullOrEmpty(t.Json) ? "{}" : t.Json,
                    "$s", CpI(t.Sort), "$b", t.Builtin ? "1" : "0");
            return true;
        }

        /// <summary>Deleting a built-in row is refused.</summary>
        public static bool DeleteJobCarParkType(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            EnsureCreated();
            if (ScopeId().Length == 0) return false;
            // The builtin=0 condition means a built-in row survives. The method still returns
            // true, so true only means a job was open.
            using (var c = Open())
                ExecParam(c, "DELETE FROM proj.job_carpark_types WHERE id=$i AND builtin=0;", "$i", id);
            return true;
        }

        /// <summary>
        /// Seeds fields for the "Furniture" root category and its direct children. Deeper
        /// descendants get nothing.
        /// </summary>
        private static void SeedFurnitureFields(SqliteConnection c, List<Category> cats)
        {
            var root = RootNamedIn(cats, "Furniture");
            if (root == null) return;
            var children = new List<Category>();
            // Collects the root's direct children by ParentId.
            foreach (var cc in cats) if (cc.ParentId == root.Id) children.Add(cc);

            var allIds = new List<string> { root.Id };
            foreach (var kid in children) allIds.Add(kid.Id);

            // The root and every direct child get all FurnitureCore fields, with sort values 1 to
            // n.
            foreach (var catId in allIds)
                for (int i = 0; i < FurnitureCore.GetLength(0); i++)
                    SeedField(c, catId, FurnitureCore[i, 0], FurnitureCore[i, 1], i + 1);

            // Each kind also gets its own extra fields, numbered after the core ones.
            foreach (var kid in children)
            {
                // Extra fields for a child start after the core count. If FurnitureCore has 4
                // rows, a child's first matching extra field gets sort 5, its second gets 6.
                int sort = FurnitureCore.GetLength(0);
                // A FurnitureShelfFields row belongs to a child when its first column matches the
                // child's name, ignoring case. Children with no match get only the core fields.
                for (int i = 0; i < FurnitureShelfFields.GetLength(0); i++)
                    if (string.Equals(FurnitureShelfFields[i, 0], kid.Name, StringComparison.OrdinalIgnoreCase))
                        SeedField(c, kid.Id, FurnitureShelfFields[i, 1], FurnitureShelfFields[i, 2], ++sort);
            }
        }

        private static void SeedField(SqliteConnection c, string catId, string key, string label, int sort)
        {
            using (var cmd = c.CreateCommand())
            {
                // DO NOTHING on an existing category and key keeps that field's current label and
                // sort, so a re-run only adds fields that are missing.
                cmd.CommandText =
                    @"INSERT INTO category_fields(category_id,key,label,sort)
                      VALUES($c,$k,$l,$s)
                      ON CONFLICT(category_id,key) DO NOTHING;";
                cmd.Parameters.AddWithValue("$c", catId);
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$l", label);
                cmd.Parameters.AddWithValue("$s", sort);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Bring the element library's kinds up to date, so a kind introduced in a later
        /// build gets its fields too. Cheap to run on every open: it only fills in what is
        /// missing.
        /// </summary>
        public static void EnsureElementCatalog()
        {
            // Reads the library categories before opening the connection. The three seeders then
            // share one connection.
            EnsureCreated();
            var cats = LibraryCategories();
            using (var c = Open())
            {
                // Hardscape and Lighting get one flat field set for the root and its direct
                // children. Furniture also adds fields for each kind.
                SeedDomainFields(c, cats, "Hardscape", HardscapeFields);
                SeedDomainFields(c, cats, "Lighting",  LightingFields);
                SeedFurnitureFields(c, cats);
            }
        }

        /// <summary>
        /// Gives the root named rootName and its direct children every row of fields. Each row is a
        /// key and a label, and its sort is its index plus 1.
        /// </summary>
        private static void SeedDomainFields(SqliteConnection c, List<Category> cats,
                                             string rootName, string[,] fields)
        {
            var root = RootNamedIn(cats, rootName);
            if (root == null) return;

            var allIds = new List<string> { root.Id };
            foreach (var cc in cats)
                if (cc.ParentId == root.Id) allIds.Add(cc.Id);

            // This is the same insert-if-missing statement as SeedField, so a field already
            // present keeps its label and sort.
            foreach (var catId in allIds)
                for (int i = 0; i < fields.GetLength(0); i++)
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText =
                            @"INSERT INTO category_fields(category_id,key,label,sort)
                              VALUES($c,$k,$l,$s)
                              ON CONFLICT(category_id,key) DO NOTHING;";
                        cmd.Parameters.AddWithValue("$c", catId);
                        cmd.Parameters.AddWithValue("$k", fields[i, 0]);
                        cmd.Parameters.AddWithValue("$l", fields[i, 1]);
                        cmd.Parameters.AddWithValue("$s", i + 1);
                        cmd.ExecuteNonQuery();
                    }
        }

        // ------------------------------------------------------------------ //
        //  Applications and installation codes
        // ------------------------------------------------------------------ //

        public static List<string> GetLibraryApplications()
        {
            // The setting holds one application per line.
            string raw = GetSetting("catalog_applications");
            // With no setting stored, a new copy of DefaultApplications is returned, so callers
            // may change the list freely.
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>(DefaultApplications);
            var list = new List<string>();
            // Trimming each line also removes a trailing carriage return, and blank lines are
            // dropped.
            foreach (var line in raw.Split('\n'))
            {
                var v = line.Trim();
                if (v.Length > 0) list.Add(v);
            }
            // A list the user emptied reads as the defaults.
            return list.Count > 0 ? list : new List<string>(DefaultApplications);
        }

        /// <summary>
        /// Every application a form can be placed under. An application the job's own
        /// forms already use is always in it, so a code still referenced by a laying or
        /// edging form can never become unpickable just because somebody removed it.
        /// </summary>
        public static List<string> GetApplications()
        {
            // Library entries come first, in their stored order. Job applications not already
            // listed follow, compared without case.
            var list = GetLibraryApplications();
            foreach (var name in JobApplications())
            {
                bool have = false;
                foreach (var a in list)
                    if (string.Equals(name, a, StringComparison.OrdinalIgnoreCase)) { have = true; break; }
                // For example, a library of "Paving" plus a job that uses "paving" and "Steps"
                // gives "Paving", then "Steps".
                if (!have) list.Add(name);
            }
            return list;
        }

        /// <summary>
        /// The applications a form of a kind can be placed under
        /// (Core.HardKind.PlacedAsChoices).
        /// </summary>
        public static List<string> GetApplicationsFor(string kind)
        {
            // Passes the full list, including the job's own applications, to
            // HardKind.PlacedAsChoices, which picks the entries for this kind.
            return LandscapeSuite.Core.HardKind.PlacedAsChoices(kind, GetApplications());
        }

        /// <summary>
        /// Replace the global application list. Duplicates and blanks are dropped;
        /// the order given is the order the dropdown lists them in.
        /// </summary>
        public static void SetApplications(List<string> apps)
        {
            // The first spelling of a name is kept and later case variants are dropped. For
            // example, "Edging", " edging ", "" becomes "Edging".
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var kept = new List<string>();
            if (apps != null)
                foreach (var raw in apps)
                {
                    var v = (raw ?? "").Trim();
                    if (v.Length > 0 && seen.Add(v)) kept.Add(v);
                }
            // An empty result is stored as an empty string, which GetLibraryApplications reads
            // back as the defaults.
            SetSetting("catalog_applications", string.Join("\n", kept.ToArray()));
        }

        /// <summary>
        /// Appends one application to the library list unless it is blank or already offered.
        /// </summary>
        public static void AddApplication(string app)
        {
            if (string.IsNullOrWhiteSpace(app)) return;
            // The check runs against GetApplications, which includes the job's own applications. A
            // name used only by job forms is therefore not added to the library list.
            foreach (var existing in GetApplications())
                if (string.Equals(existing, app.Trim(), StringComparison.OrdinalIgnoreCase)) return;

            // The new entry is added to the library list alone, so job applications are not
            // written into the global setting. SetApplications then removes duplicates.
            var list = GetLibraryApplications();
            list.Add(app.Trim());
            SetApplications(list);
        }

        /// <summary>
        /// Returns the code for an application, looking it up under the lowercased, trimmed name so
        /// that case and spacing in the name do not matter.
        /// </summary>
        public static string GetAppCode(string name)
        {
            // A blank name gives "XX" without any lookup.
            if (string.IsNullOrWhiteSpace(name)) return "XX";
            string v = GetSetting("hs_appcode_" + name.Trim().ToLowerInvariant());
            // A stored code is returned trimmed and upper-cased. A blank or whitespace stored code
            // falls through to the default derived from the name.
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim().ToUpperInvariant();
            // Fallback: the default code derived from the name
            return LandscapeSuite.Core.CodeRules.DefaultAppCode(name);
        }

        /// <summary>
        /// The office-wide code for an application's name, read from the settings cache.
        /// Empty when none is set.
        /// </summary>
        public static string GetOfficeAppCode(string name)
        {
            // Unlike GetAppCode, this reads only the settings cache and has no fallback, so an
            // unset code reads as an empty string.
            if (string.IsNullOrWhiteSpace(name)) return "";
            EnsureCreated();
            string v;
            // The cache is read under SettingsLock, the same lock SetOfficeAppCode holds when it
            // updates the cache.
            lock (SettingsLock) SettingsLocked().TryGetValue("hs_appcode_" + name.Trim().ToLowerInvariant(), out v);
            return (v ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>Set the office-wide code for an application.</summary>
        public static void SetOfficeAppCode(string name, string code)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            EnsureCreated();
            var key = "hs_appcode_" + name.Trim().ToLowerInvariant();
            // The code is stored trimmed and upper-cased, and a blank code means remove it.
            var c = (code ?? "").Trim().ToUpperInvariant();
            using (var cn = Open())
            {
                // Writes to main.settings directly: an empty code deletes the key, and anything
                // else upserts it.
                if (c.Length == 0)
                    ExecParam(cn, "DELETE FROM main.settings WHERE key=$k;", "$k", key);
                else
                    ExecParam(cn, @"INSERT INTO main.settings(key,value) VALUES($k,$v)
                                    ON CONFLICT(key) DO UPDATE SET value=$v;", "$k", key, "$v", c);
            }
            // The cache is updated only after the database write returns, so a failed write leaves
            // the cache as it was.
            lock (SettingsLock)
            {
                var cache = SettingsLocked();
                if (c.Length == 0) cache.Remove(key); else cache[key] = c;
            }
        }

        /// <summary>
        /// Stores the code through SetSetting. Unlike SetOfficeAppCode, a blank code is stored as
        /// an empty value, which GetAppCode then treats as unset.
        /// </summary>
        public static void SetAppCode(string name, string code)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            SetSetting("hs_appcode_" + name.Trim().ToLowerInvariant(), (code ?? "").Trim().ToUpperInvariant());
        }

        // ------------------------------------------------------------------ //
        //  Laying patterns
        // ------------------------------------------------------------------ //

        private static void FillStandardBonds(SqliteConnection c)
        {
            // Each StandardBonds entry maps a pattern name to its bond and angle. Only rows whose
            // bond is still NULL are filled, names are matched without case, and a bond already
            // set is never overwritten.
            foreach (var kv in StandardBonds)
                ExecParam(c,
                    "UPDATE laying_patterns SET bond=$b, bond_angle=$a\n" +
                    "                               WHERE name=$n COLLATE NOCASE AND bond IS NULL;",
                    "$b", kv.Value.Key,
                    "$a", kv.Value.Value.ToString(CultureInfo.InvariantCulture),
                    "$n", kv.Key);
        }

        /// <summary>
        /// Runs OneRowPerName, adds any standard pattern names the table lacks, then fills the
        /// standard bonds. A bond fill that fails on an older schema is skipped without a note.
        /// </summary>
        public static void EnsureLayingPatterns()
        {
            EnsureCreated();
            using (var c = Open())
            {
                OneRowPerName(c, "laying_patterns");
                // Existing names are compared without case, and NULL names are not counted.
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM laying_patterns;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) if (!r.IsDBNull(0)) existing.Add(r.GetString(0));
                }
                // New rows are numbered after the existing count. For example, with 5 names
                // already present and 2 missing standards, the new rows get sort 5 and 6.
                int sort = existing.Count;
                for (int i = 0; i < StandardPatterns.Length; i++)
                {
                    if (!existing.Contains(StandardPatterns[i]))
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText =
                                @"INSERT INTO laying_patterns(id,name,thumb_path,sort)
                                            VALUES($id,$n,NULL,$s);";
                            // Each seeded row gets a fresh GUID as its id. Rows are matched by
                            // name, not id, on a re-run.
                            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                            cmd.Parameters.AddWithValue("$n",  StandardPatterns[i]);
                            cmd.Parameters.AddWithValue("$s",  sort++);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                // An older database without the bond columns skips the fill quietly.
                try { FillStandardBonds(c); }
                catch (Exception ex) { if (!NoSuchThing(ex)) Fault.Note("Db.EnsureLayingPatterns — the seeded bonds were not filled", ex); }
            }
        }

        /// <summary>
        /// The laying pattern of this name, the job's own included, or null when none.
        /// </summary>
        public static LayingPattern LayingPatternByName(string name)
        {
            // Searches GetLayingPatterns, which has the library rows first in sort order and the
            // job's own after. The first name that matches, trimmed and ignoring case, wins.
            if (string.IsNullOrWhiteSpace(name)) return null;
            foreach (var p in GetLayingPatterns())
                if (string.Equals((p.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }

        /// <summary>
        /// Set a laying pattern's bond and bond angle.
        /// </summary>
        public static void SetLayingPatternBond(string id, string bond, double angle)
        {
            // An empty id does nothing.
            if (string.IsNullOrEmpty(id)) return;
            EnsureCreated();
            // Ids that belong to the job's own patterns go to SetJobLayingPatternBond, and the
            // library table is not touched.
            if (IsJobLayingPattern(id)) { SetJobLayingPatternBond(id, bond, angle); return; }      // the job's own row
            using (var c = Open())
                ExecParam(c, "UPDATE laying_patterns SET bond=$b, bond_angle=$a WHERE id=$i;",
                    "$b", (bond ?? "").Trim().ToUpperInvariant(),
                    "$a", angle.ToString(CultureInfo.InvariantCulture), "$i", id);
        }

        /// <summary>
        /// Reads the library patterns in sort order, adds the joint maximums where that column
        /// exists, then appends the job's own patterns.
        /// </summary>
        public static List<LayingPattern> GetLayingPatterns()
        {
            EnsureCreated();
            var list = new List<LayingPattern>();
            using (var c = Open())
            {
                // A database whose schema predates the bond columns reads as if it had no bond data yet.
                bool hasBond = true;
                // There are at most two passes. The first asks for the bond columns, and if
                // NoSuchThing recognises the error the second reads without them.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Rows from a pass that failed partway are cleared before the retry.
                    list.Clear();
                    try
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = hasBond
                                ? "SELECT id,name,thumb_path,sort,bond,bond_angle FROM laying_patterns ORDER BY sort;"
                                : "SELECT id,name,thumb_path,sort FROM laying_patterns ORDER BY sort;";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    list.Add(new LayingPattern
                                    {
                                        Id        = r.GetString(0),
                                        Name      = r.IsDBNull(1) ? "" : r.GetString(1),
                                        ThumbPath = ResolvePicture(r.IsDBNull(2) ? null : r.GetString(2)),
                                        Sort      = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                                        Bond      = hasBond && !r.IsDBNull(4) ? r.GetString(4) : null,
                                        BondAngle = hasBond && !r.IsDBNull(5) ? r.GetDouble(5) : 0
                                    });
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any error other than a missing column is rethrown, and so is any error
                        // in the second pass.
                        if (!hasBond || !NoSuchThing(ex)) throw;
                        // Without the bond columns, Bond stays null and BondAngle stays 0 for
                        // every row.
                        hasBond = false;
                    }
                }
                // A database without the joint_max column leaves the joint maximums unset.
                try
                {
                    // The joint maximums come from a separate query and are matched to rows by id,
                    // so a schema without joint_max still returns the patterns.
                    var byId = new Dictionary<string, LayingPattern>();
                    foreach (var p in list) byId[p.Id] = p;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id, joint_max FROM laying_patterns WHERE joint_max IS NOT NULL;";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                LayingPattern p;
                                // Ids not in the first read are ignored.
                                if (!r.IsDBNull(0) && byId.TryGetValue(r.GetString(0), out p))
                                    p.JointMax = r.GetDouble(1);
                            }
                    }
                }
                catch (Exception ex)
                {
                    // A missing column is expected and not noted. Any other error is noted, and
                    // JointMax keeps its default.
                    if (!NoSuchThing(ex)) Fault.Note("Db.GetLayingPatterns — the joint maximums read as by the unit", ex);
                }
            }
            // AppendOwn receives the job's patterns with Name as the key. The library rows stay
            // ahead of them in the list.
            AppendOwn(list, JobLayingPatterns(), p => p.Name);   // the job's own patterns alongside
            return list;
        }

        /// <summary>Insert a new layout pattern row; returns its UUID.</summary>
        public static string AddLayingPattern(string name)
        {
            EnsureCreated();
            var newId = Guid.NewGuid().ToString();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // The new row takes the next sort after the current maximum, so an empty table
                // starts at 0 through COALESCE(-1)+1.
                cmd.CommandText =
                    @"INSERT INTO laying_patterns(id,name,thumb_path,sort)
                    VALUES($id,$n,NULL,(SELECT COALESCE(MAX(sort),-1)+1 FROM laying_patterns));";
                cmd.Parameters.AddWithValue("$id", newId);
                // A null name becomes "Pattern", and any name is trimmed. Blank names are not
                // checked.
                cmd.Parameters.AddWithValue("$n",  (name ?? "Pattern").Trim());
                cmd.ExecuteNonQuery();
            }
            return newId;
        }

        /// <summary>Save or clear the drawing-thumbnail path for a layout pattern.</summary>
        public static void SetLayingPatternThumb(string id, string thumbPath)
        {
            EnsureCreated();
            // The path is converted with LibraryHome.ToStored before saving. GetLayingPatterns
            // turns it back with ResolvePicture.
            using (var c = Open())
                ExecParam(c, "UPDATE laying_patterns SET thumb_path=$v WHERE id=$k;", "$k", id, "$v", LibraryHome.ToStored(thumbPath));
        }

        /// <summary>Delete a layout pattern row by UUID.</summary>
        public static void RemoveLayingPattern(string id)
        {
            // Deletes from the library table only. Job-owned patterns are not handled here.
            EnsureCreated();
            using (var c = Open())
                ExecParam(c, "DELETE FROM laying_patterns WHERE id=$k;", "$k", id);
        }

        /// <summary>All non-null thumb paths in the table, resolved.</summary>
        public static List<string> GetAllLayingPatternThumbPaths()
        {
            EnsureCreated();
            var list = new List<string>();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // Only the library table's thumbnails are listed, each passed through
                // ResolvePicture as GetLayingPatterns does.
                cmd.CommandText = "SELECT thumb_path FROM laying_patterns WHERE thumb_path IS NOT NULL;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0)) list.Add(ResolvePicture(r.GetString(0)));
            }
            return list;
        }
    }
}
