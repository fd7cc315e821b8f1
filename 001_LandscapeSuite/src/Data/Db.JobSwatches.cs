/*
 * Stores a block's size list, creates library cards that have no drawing source, and manages items
 * kept for one project only: laying patterns, finishes, applications and sizes, plus a history of
 * code changes. Project-only patterns and finishes are a JSON array under one setting key each,
 * while applications and sizes are newline-separated text. Each edit reads the whole list, changes
 * it in memory and writes it all back. Promote methods copy an entry into the library and then
 * take it off the project. Library writes go through SQLite connections, and the size list is
 * replaced inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// The library schema (v7 generic model: nested categories, blocks,
    /// sizes, variants, pictures, video links, PDF manuals). Version-stamped
    /// and safe to re-run; never touches user projects.
    /// </summary>
    public static partial class Db
    {
        /// <summary>Replaces a block's full size (and weight) list</summary>
        public static void SetBlockSizes(string blockId, List<BlockSize> sizes)
        {
            // Both calls run before the connection opens. The delete and every insert share one
            // transaction, so a failure part way disposes it uncommitted and the old size list
            // stays in place.
            CardEdited();
            EnsureCreated();
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The whole list is replaced: the block's existing rows go first, then each
                    // non-empty entry is inserted again. Callers must pass every size they want to
                    // keep, not only new ones; a null or empty list leaves the block with no
                    // sizes.
                    cmd.CommandText = "DELETE FROM block_sizes WHERE block_id=$b;";
                    cmd.Parameters.AddWithValue("$b", blockId);
                    cmd.ExecuteNonQuery();
                }
                // sort counts only stored rows, so stored order follows list order with no gaps.
                // For entries [A, blank, B], A gets 0 and B gets 1. An entry's own Sort value is
                // not written.
                int sort = 0;
                if (sizes != null)
                    foreach (var s in sizes)
                    {
                        //A piece with nothing entered is not a size; it is a row the seat is
                        //typing. Storing it gives the catalogue a blank line to show and the
                        //project saves a blank size to use.
                        bool empty = string.IsNullOrWhiteSpace(s.Label) &&
                                     string.IsNullOrWhiteSpace(s.L) &&
                                     string.IsNullOrWhiteSpace(s.W) &&
                                     string.IsNullOrWhiteSpace(s.Thickness) &&
                                     string.IsNullOrWhiteSpace(s.Code) &&
                                     string.IsNullOrWhiteSpace(s.Diameter) &&
                                     string.IsNullOrWhiteSpace(s.Shape);
                        // Only the seven fields tested above decide emptiness, so a row that has
                        // just Unit, Weight or another field filled is still dropped.
                        if (empty) continue;
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText =
                                @"INSERT INTO block_sizes
                                (id,block_id,label,l,w,thickness,unit,sort,
                                 code,seat_height,weight,cad_url,datasheet_url,
                                 materials,finish,fixing,capacity,diameter,
                                 shape,shape_vals,seat_side,
                                 install_height_m,install_spread_m,pot_size_cm,clear_stem_m,construction)
                                VALUES($id,$b,$la,$l,$w,$t,$u,$s,
                                       $co,$sh,$wt,$cad,$ds,
                                       $mat,$fin,$fix,$cap,$dia,
                                       $shp,$shv,$sts,
                                       $pih,$pis,$ppc,$pcs,$cons);";
                            // Of the placeholders in the statement, only $pih, $pis, $ppc and $pcs
                            // get no value in this method, so this call must supply them.
                            // Microsoft.Data.Sqlite refuses to run a command that has a
                            // placeholder with no value.
                            AddPlantSizeParams(cmd, s);
                            // Missing text fields are stored as empty strings rather than NULL, so
                            // readers of block_sizes see "" for a blank value.
                            cmd.Parameters.AddWithValue("$cons", s.Construction ?? "");
                            cmd.Parameters.AddWithValue("$co", s.Code ?? "");
                            cmd.Parameters.AddWithValue("$sh", s.SeatHeight ?? "");
                            cmd.Parameters.AddWithValue("$wt", s.Weight ?? "");
                            cmd.Parameters.AddWithValue("$cad", s.CadUrl ?? "");
                            cmd.Parameters.AddWithValue("$ds", s.DatasheetUrl ?? "");
                            cmd.Parameters.AddWithValue("$mat", s.Materials ?? "");
                            cmd.Parameters.AddWithValue("$fin", s.Finish ?? "");
                            cmd.Parameters.AddWithValue("$fix", s.Fixing ?? "");
                            cmd.Parameters.AddWithValue("$cap", s.Capacity ?? "");
                            cmd.Parameters.AddWithValue("$dia", s.Diameter ?? "");
                            cmd.Parameters.AddWithValue("$shp", s.Shape ?? "");
                            cmd.Parameters.AddWithValue("$shv", s.ShapeVals ?? "");
                            cmd.Parameters.AddWithValue("$sts", s.SeatSide ?? "");
                            // An entry that already has an id keeps it, so a size re-saved through
                            // this method keeps its identity across the delete and insert. A new
                            // entry gets a fresh GUID.
                            cmd.Parameters.AddWithValue("$id", string.IsNullOrEmpty(s.Id)
                                ? Guid.NewGuid().ToString() : s.Id);
                            cmd.Parameters.AddWithValue("$b", blockId);
                            cmd.Parameters.AddWithValue("$la", s.Label ?? "");
                            cmd.Parameters.AddWithValue("$l", s.L ?? "");
                            cmd.Parameters.AddWithValue("$w", s.W ?? "");
                            cmd.Parameters.AddWithValue("$t", s.Thickness ?? "");
                            cmd.Parameters.AddWithValue("$u", s.Unit ?? "");
                            cmd.Parameters.AddWithValue("$s", sort++);
                            cmd.ExecuteNonQuery();
                        }
                    }
                // Nothing above is visible to other connections until this commit.
                tx.Commit();
            }
        }

        /// <summary>Creates a data-only library card (no drawing source) and returns its id</summary>
        public static string CreateDataCard(string categoryId, string name, string description,
                                            string tags, string photoPath, Dictionary<string, string> props)
        {
            LibraryChanged();
            EnsureCreated();
            // The id is made before the insert so that the same value goes into the blocks row,
            // the props rows and the return value.
            var id = Guid.NewGuid().ToString();
            using (var c = Open())
            {
                // BEGIN IMMEDIATE takes the write lock at the start, so the card and its props are
                // stored together or not at all. Because the transaction is begun as plain SQL,
                // the commands below need no Transaction property set.
                Exec(c, "BEGIN IMMEDIATE;");
                try
                {
                    using (var cmd = c.CreateCommand())
                    {
                        // A data card has NULL source_path and units and is_dynamic 0, which is
                        // what marks it as having no drawing source.
                        cmd.CommandText =
                            @"INSERT INTO blocks
                            (id,category_id,name,source_path,thumb_path,description,
                             tags,is_dynamic,created_utc,units,photo_path)
                            VALUES($id,$c,$n,NULL,$th,$d,$t,0,$ts,NULL,$ph);";
                        cmd.Parameters.AddWithValue("$id", id);
                        cmd.Parameters.AddWithValue("$c", categoryId);
                        cmd.Parameters.AddWithValue("$n", name);
                        // The one photoPath fills both thumb_path and photo_path. A null path
                        // becomes NULL in both.
                        cmd.Parameters.AddWithValue("$th", (object)photoPath ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("$d", (object)description ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("$t", (object)tags ?? DBNull.Value);
                        // The "o" format writes round-trip ISO 8601 UTC text, which sorts in time
                        // order when compared as text.
                        cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
                        cmd.Parameters.AddWithValue("$ph", (object)photoPath ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                    // SetBlockPropsOn gets the same connection, so its writes fall inside the open
                    // transaction and are undone by the rollback below.
                    if (props != null && props.Count > 0)
                        SetBlockPropsOn(c, id, props);
                    Exec(c, "COMMIT;");
                }
                catch
                {
                    // The rollback is wrapped so that an error from it cannot replace the first
                    // exception, which the bare throw passes on with its stack intact.
                    try { Exec(c, "ROLLBACK;"); } catch { }
                    throw;
                }
            }
            // The props cache is invalidated only after the commit succeeds, and only when props
            // were written.
            if (props != null && props.Count > 0)
                InvalidateBlockProps();
            return id;
        }

        /// <summary>True when the category already holds an item of this name (case-insensitive)</summary>
        public static bool BlockNameExists(string categoryId, string name)
        {
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // COLLATE NOCASE applies to the name test only. SQLite's NOCASE folds ASCII
                // letters only, so "Paver" matches "PAVER" but names that differ in the case of
                // non-ASCII letters do not match.
                cmd.CommandText =
                    @"SELECT id FROM blocks
                    WHERE category_id=$c AND name=$n COLLATE NOCASE LIMIT 1;";
                cmd.Parameters.AddWithValue("$c", categoryId);
                cmd.Parameters.AddWithValue("$n", name);
                var found = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches. The DBNull test covers a
                // matching row whose id is NULL.
                return found != null && found != DBNull.Value;
            }
        }

        // ---- PROJECT-CATALOGUE ADDITIONS ------------------------------------
        // A library entry kept for one project: the seat keeps an added item
        // without it reaching the office library. Stored as a project setting;
        // a Promote call moves it into the library and off the project.

        private static List<JobSwatch> ReadJobSwatches(string key)
        {
            // On any failure inside the try, such as malformed JSON, the fault is noted and the
            // rows read before it are returned instead of an exception.
            var rows = new List<JobSwatch>();
            try
            {
                var json = GetSetting(key);
                if (string.IsNullOrEmpty(json)) return rows;
                var root = Core.Json.Parse(json);
                if (root == null || root.Items == null) return rows;
                foreach (var item in root.Items)
                {
                    var id = item["id"]?.AsString;
                    // Entries with no id are skipped, since every lookup, edit and promotion below
                    // matches on id.
                    if (string.IsNullOrEmpty(id)) continue;
                    var name = item["name"]?.AsString;
                    var thumb = item["thumb"]?.AsString;
                    var bond = item["bond"]?.AsString;
                    var angleText = item["angle"]?.AsString;
                    // angle stays 0 when it is missing or unparsable, because TryParse sets its
                    // out value to 0 on failure. The invariant culture reads "22.5" the same on
                    // every machine.
                    double angle = 0;
                    if (angleText != null)
                        double.TryParse(angleText, NumberStyles.Float, CultureInfo.InvariantCulture, out angle);
                    var jmaxText = item["jmax"]?.AsString;
                    double? jointMax = null;
                    double jm;
                    // jmax must parse and be above zero. "0", "-1" or "abc" all leave JointMax
                    // null.
                    if (jmaxText != null &&
                        double.TryParse(jmaxText, NumberStyles.Float, CultureInfo.InvariantCulture, out jm) &&
                        jm > 0)
                        jointMax = jm;
                    rows.Add(new JobSwatch {
                        Id = id, Name = name ?? "", Thumb = thumb, Bond = bond, Angle = angle, JointMax = jointMax
                    });
                }
            }
            catch (Exception ex)
            { Core.Fault.Note("Db.ReadJobSwatches — this project's own " + key + " entries are not listed", ex); }
            return rows;
        }

        /// <summary>
        /// Writes the full list as a JSON array, replacing what the key held. An empty list stores
        /// "" rather than "[]", and ReadJobSwatches reads "" back as no rows.
        /// </summary>
        private static void WriteJobSwatches(string key, List<JobSwatch> rows)
        {
            var sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('{');
                Core.Json.Prop(sb, "id", rows[i].Id, true);
                Core.Json.Prop(sb, "name", rows[i].Name, true);
                Core.Json.Prop(sb, "thumb", rows[i].Thumb, true);
                // The angle is written only together with a bond. A pattern with no bond loses its
                // angle on save and reads back as 0.
                if (rows[i].Bond != null)
                {
                    Core.Json.Prop(sb, "bond", rows[i].Bond, true);
                    // Numbers are written as invariant-culture strings, which matches the way
                    // ReadJobSwatches parses them back.
                    Core.Json.Prop(sb, "angle", rows[i].Angle.ToString(CultureInfo.InvariantCulture), true);
                }
                if (rows[i].JointMax.HasValue)
                    Core.Json.Prop(sb, "jmax", rows[i].JointMax.Value.ToString(CultureInfo.InvariantCulture), true);
                sb.Append('}');
            }
            sb.Append(']');
            SetSetting(key, rows.Count == 0 ? "" : sb.ToString());
        }

        /// <summary>This project's own laying patterns</summary>
        public static List<LayingPattern> JobLayingPatterns()
        {
            var list = new List<LayingPattern>();
            // Each call reads and parses the setting again; nothing is cached. Every entry is
            // marked JobOnly with Sort fixed at 9000, and the thumb goes through ResolvePicture.
            foreach (var s in ReadJobSwatches(JobPatKey))
                list.Add(new LayingPattern {
                    Id = s.Id, Name = s.Name, ThumbPath = ResolvePicture(s.Thumb), JobOnly = true, Sort = 9000,
                    Bond = s.Bond, BondAngle = s.Angle, JointMax = s.JointMax
                });
            return list;
        }

        /// <summary>
        /// The bond is trimmed and upper-cased, and a null bond becomes "". Because "" is not null,
        /// WriteJobSwatches then writes both bond and angle. The setting is rewritten even when no
        /// id matches.
        /// </summary>
        private static void SetJobLayingPatternBond(string id, string bond, double angle)
        {
            var rows = ReadJobSwatches(JobPatKey);
            foreach (var s in rows)
                if (s.Id == id)
                {
                    s.Bond = (bond ?? "").Trim().ToUpperInvariant();
                    s.Angle = angle;
                }
            WriteJobSwatches(JobPatKey, rows);
        }

        /// <summary>
        /// A null, zero or negative limit clears the value, the same rule ReadJobSwatches applies
        /// on load, so a stored jmax is always positive.
        /// </summary>
        private static void SetJobLayingPatternJointMax(string id, double? jointMax)
        {
            var rows = ReadJobSwatches(JobPatKey);
            foreach (var s in rows)
                if (s.Id == id)
                    s.JointMax = jointMax.HasValue && jointMax.Value > 0 ? jointMax : null;
            WriteJobSwatches(JobPatKey, rows);
        }

        /// <summary>This project's own finishes</summary>
        public static List<Finish> JobFinishes()
        {
            var list = new List<Finish>();
            foreach (var s in ReadJobSwatches(JobFinKey))
                list.Add(new Finish {
                    Id = s.Id, Name = s.Name, ThumbPath = ResolvePicture(s.Thumb), JobOnly = true, Sort = 9000
                });
            return list;
        }

        /// <summary>
        /// Each test reads the setting afresh through FindJobSwatch.
        /// </summary>
        public static bool IsJobLayingPattern(string id) => FindJobSwatch(JobPatKey, id) != null;
        public static bool IsJobFinish(string id) => FindJobSwatch(JobFinKey, id) != null;

        /// <summary>
        /// A null or empty id returns null without reading the setting. Ids are compared ignoring
        /// case, and the first match wins.
        /// </summary>
        private static JobSwatch FindJobSwatch(string key, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var s in ReadJobSwatches(key))
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        public static string AddJobLayingPattern(string name, string thumbPath) => AddJobSwatch(JobPatKey, name, thumbPath);
        public static string AddJobFinish(string name, string thumbPath) => AddJobSwatch(JobFinKey, name, thumbPath);

        /// <summary>
        /// A new entry has no bond or joint limit. Its name is trimmed, with null becoming "", and
        /// the returned GUID is the handle for later edits and promotion.
        /// </summary>
        private static string AddJobSwatch(string key, string name, string thumbPath)
        {
            var rows = ReadJobSwatches(key);
            var id = Guid.NewGuid().ToString();
            rows.Add(new JobSwatch { Id = id, Name = (name ?? "").Trim(), Thumb = thumbPath });
            WriteJobSwatches(key, rows);
            return id;
        }

        public static void SetJobLayingPatternThumb(string id, string thumbPath) => SetJobSwatchThumb(JobPatKey, id, thumbPath);
        public static void SetJobFinishThumb(string id, string thumbPath) => SetJobSwatchThumb(JobFinKey, id, thumbPath);

        /// <summary>
        /// Only the first entry whose id matches ignoring case is changed. The setting is written
        /// only when a match is found, so an unknown id leaves it untouched.
        /// </summary>
        private static void SetJobSwatchThumb(string key, string id, string thumbPath)
        {
            var rows = ReadJobSwatches(key);
            foreach (var s in rows)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    s.Thumb = thumbPath;
                    WriteJobSwatches(key, rows);
                    return;
                }
        }

        public static void RenameJobLayingPattern(string id, string name) => RenameJobSwatch(JobPatKey, id, name);
        public static void RenameJobFinish(string id, string name) => RenameJobSwatch(JobFinKey, id, name);

        /// <summary>
        /// Like the thumb setter, this changes only the first match and writes nothing for an
        /// unknown id. A null name is stored as "".
        /// </summary>
        private static void RenameJobSwatch(string key, string id, string name)
        {
            var rows = ReadJobSwatches(key);
            foreach (var s in rows)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    s.Name = (name ?? "").Trim();
                    WriteJobSwatches(key, rows);
                    return;
                }
        }

        public static void RemoveJobLayingPattern(string id) => RemoveJobSwatch(JobPatKey, id);
        public static void RemoveJobFinish(string id) => RemoveJobSwatch(JobFinKey, id);

        /// <summary>
        /// RemoveAll drops every entry whose id matches, and the setting is rewritten even when
        /// none matched. Removing the last entry stores "".
        /// </summary>
        private static void RemoveJobSwatch(string key, string id)
        {
            var rows = ReadJobSwatches(key);
            rows.RemoveAll(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            WriteJobSwatches(key, rows);
        }

        /// <summary>Moves a project laying pattern into the library</summary>
        public static void PromoteLayingPattern(string id)
        {
            // An id that is not a project pattern does nothing, and no connection is opened.
            var s = FindJobSwatch(JobPatKey, id);
            if (s == null) return;
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // INSERT OR REPLACE overwrites any library row with the same id. The sort
                // sub-select puts the row one past the current maximum, or at 0 in an empty table;
                // with sorts 0 and 3, the new row gets 4.
                cmd.CommandText =
                    @"INSERT OR REPLACE INTO laying_patterns(id,name,thumb_path,sort,bond,bond_angle,joint_max)
                    VALUES($id,$n,$t,(SELECT COALESCE(MAX(sort),-1)+1 FROM laying_patterns),$b,$a,$j);";
                cmd.Parameters.AddWithValue("$id", s.Id);
                cmd.Parameters.AddWithValue("$n", s.Name ?? "");
                cmd.Parameters.AddWithValue("$t", (object)s.Thumb ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$b", (object)s.Bond ?? DBNull.Value);
                // The angle is always stored, as 0 when the pattern had none. A missing bond or
                // joint limit is stored as NULL.
                cmd.Parameters.AddWithValue("$a", s.Angle);
                cmd.Parameters.AddWithValue("$j", s.JointMax.HasValue ? (object)s.JointMax.Value : DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // The project entry is removed only after the insert returns. If the insert throws,
            // the exception passes out and the entry stays on the project.
            RemoveJobSwatch(JobPatKey, id);
        }

        /// <summary>Moves a project finish into the library</summary>
        public static void PromoteFinish(string id)
        {
            // Only id, name and thumb are carried across for a finish. The same overwrite-by-id,
            // next-sort and remove-after-insert order applies as for patterns.
            var s = FindJobSwatch(JobFinKey, id);
            if (s == null) return;
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    @"INSERT OR REPLACE INTO finishes(id,name,thumb_path,sort)
                    VALUES($id,$n,$t,(SELECT COALESCE(MAX(sort),-1)+1 FROM finishes));";
                cmd.Parameters.AddWithValue("$id", s.Id);
                cmd.Parameters.AddWithValue("$n", s.Name ?? "");
                cmd.Parameters.AddWithValue("$t", (object)s.Thumb ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            RemoveJobSwatch(JobFinKey, id);
        }

        /// <summary>This project's own applications, one per line in the setting</summary>
        public static List<string> JobApplications()
        {
            var list = new List<string>();
            try
            {
                var raw = GetSetting(JobAppKey);
                if (string.IsNullOrWhiteSpace(raw)) return list;
                // Splitting on '\n' and trimming also strips a trailing '\r', so text saved with
                // CRLF reads the same. Blank lines are dropped.
                foreach (var line in raw.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.Length > 0) list.Add(t);
                }
            }
            catch (Exception ex)
            { Core.Fault.Note("Db.JobApplications — this project's own applications are not listed", ex); }
            return list;
        }

        /// <summary>
        /// The argument is trimmed and compared ignoring case, so " Paving " matches "paving".
        /// </summary>
        public static bool IsJobApplication(string app)
        {
            if (string.IsNullOrWhiteSpace(app)) return false;
            foreach (var a in JobApplications())
                if (string.Equals(a, app.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Adds an application to the project unless the library already has it</summary>
        public static void AddJobApplication(string app)
        {
            // Blank input is ignored. Only the library list is checked for a match here; the
            // project list is appended to as it stands.
            if (string.IsNullOrWhiteSpace(app)) return;
            var t = app.Trim();
            foreach (var a in GetApplications())
                if (string.Equals(a, t, StringComparison.OrdinalIgnoreCase)) return;
            var list = JobApplications();
            list.Add(t);
            // The list is stored as one "\n"-joined string, the form JobApplications splits.
            SetSetting(JobAppKey, string.Join("\n", list.ToArray()));
        }

        public static void RemoveJobApplication(string app)
        {
            if (string.IsNullOrWhiteSpace(app)) return;
            var list = JobApplications();
            list.RemoveAll(a => string.Equals(a, app.Trim(), StringComparison.OrdinalIgnoreCase));
            // An empty result stores "" rather than a string of separators.
            SetSetting(JobAppKey, list.Count == 0 ? "" : string.Join("\n", list.ToArray()));
        }

        /// <summary>
        /// The name leaves the project before AddApplication runs, and a name that is not a project
        /// application is left alone.
        /// </summary>
        public static void PromoteApplication(string app)
        {
            if (!IsJobApplication(app)) return;
            var t = app.Trim();
            RemoveJobApplication(t);
            AddApplication(t);
        }

        /// <summary>
        /// Each block has its own setting key, "pj_szadd_" plus the block id, so sizes added for
        /// one block never show on another.
        /// </summary>
        private static string JobSizeKey(string blockId) => "pj_szadd_" + blockId;

        /// <summary>This project's own size labels for one block</summary>
        public static List<string> JobSizes(string blockId)
        {
            var list = new List<string>();
            // An empty block id returns an empty list without reading any setting.
            if (string.IsNullOrEmpty(blockId)) return list;
            try
            {
                var raw = GetSetting(JobSizeKey(blockId));
                if (string.IsNullOrWhiteSpace(raw)) return list;
                foreach (var line in raw.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.Length > 0) list.Add(t);
                }
            }
            catch (Exception ex)
            { Core.Fault.Note("Db.JobSizes — this project's own sizes are not listed", ex); }
            return list;
        }

        public static bool IsJobSize(string blockId, string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return false;
            foreach (var s in JobSizes(blockId))
                if (string.Equals(s, label.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// This overload always checks the library first.
        /// </summary>
        public static void AddJobSize(string blockId, string label) => AddJobSize(blockId, label, true);

        /// <summary>Adds a size to the project; when the catalogue is shown, a size the library already has is skipped</summary>
        public static void AddJobSize(string blockId, string label, bool catalogueShown)
        {
            // Blank input is ignored. The label is trimmed before every comparison and before it
            // is stored.
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrWhiteSpace(label)) return;
            var t = label.Trim();
            if (catalogueShown)
            {
                // If the library sizes cannot be read, the fault is noted and the add goes on as
                // if the library had no match.
                try
                {
                    foreach (var s in GetBlockSizes(blockId))
                        if (string.Equals((s.Label ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)) return;
                }
                catch (Exception ex)
                { Core.Fault.Note("Db.AddJobSize — the library sizes could not be checked", ex); }
            }
            // A label already on the project, ignoring case, is not added twice.
            var list = JobSizes(blockId);
            foreach (var s in list)
                if (string.Equals(s, t, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(t);
            SetSetting(JobSizeKey(blockId), string.Join("\n", list.ToArray()));
        }

        public static void RemoveJobSize(string blockId, string label)
        {
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrWhiteSpace(label)) return;
            var list = JobSizes(blockId);
            list.RemoveAll(s => string.Equals(s, label.Trim(), StringComparison.OrdinalIgnoreCase));
            // An empty result stores "" for the block's key.
            SetSetting(JobSizeKey(blockId), list.Count == 0 ? "" : string.Join("\n", list.ToArray()));
        }

        /// <summary>Moves a project size into the library; on failure it goes back to the project</summary>
        public static void PromoteSize(string blockId, string label)
        {
            // Only a label already held on the project is promoted. It is taken off the project
            // before the library is read.
            if (!IsJobSize(blockId, label)) return;
            var t = label.Trim();
            RemoveJobSize(blockId, t);
            try
            {
                var sizes = GetBlockSizes(blockId);
                // When the library already holds the label, the method returns with the size gone
                // from the project and nothing added.
                foreach (var s in sizes)
                    if (string.Equals((s.Label ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)) return;
                // New sizes get unit "m²". Sort is set to the next index, but SetBlockSizes
                // numbers rows by list position, so the new size goes last either way.
                var added = new BlockSize { Unit = "m²", Sort = sizes.Count };
                SplitSizeLabel(added, t);
                sizes.Add(added);
                // The whole list is passed, since SetBlockSizes replaces every row for the block.
                SetBlockSizes(blockId, sizes);
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.PromoteSize — the size was taken off the project but the library did not take it", ex);
                // The label goes back through the overload that checks the library. If the library
                // took the size before the error, the label is not added back.
                AddJobSize(blockId, t);
            }
        }

        /// <summary>Adds a size straight to the library; false when it is already there</summary>
        public static bool AddLibrarySize(string blockId, string label)
        {
            // Returns false for blank input or for a label already present, compared after
            // trimming and ignoring case. Errors from reading or writing the list pass to the
            // caller.
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrWhiteSpace(label)) return false;
            var t = label.Trim();
            var sizes = GetBlockSizes(blockId);
            foreach (var s in sizes)
                if (string.Equals((s.Label ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)) return false;
            var added = new BlockSize { Unit = "m²", Sort = sizes.Count };
            SplitSizeLabel(added, t);
            sizes.Add(added);
            SetBlockSizes(blockId, sizes);
            return true;
        }

        public static void RemoveLibrarySize(string blockId, string label)
        {
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrWhiteSpace(label)) return;
            var t = label.Trim();
            var sizes = GetBlockSizes(blockId);
            // Every size whose trimmed label matches is removed. The list is written back only
            // when at least one was removed.
            if (sizes.RemoveAll(s => string.Equals((s.Label ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)) > 0)
                SetBlockSizes(blockId, sizes);
        }

        /// <summary>Reads "L×W×T" (x or X also accepted) into the size's dimensions</summary>
        private static void SplitSizeLabel(BlockSize s, string text)
        {
            // Label always keeps the full text, whether or not dimensions are found.
            s.Label = text;
            if (string.IsNullOrWhiteSpace(text)) return;
            // "600x300x50" gives L "600", W "300" and Thickness "50". "600×300" sets L and W and
            // leaves Thickness as it was. "Large" has one part, so no dimension is set. Parts past
            // the third are ignored.
            var parts = text.Replace('x', '×').Replace('X', '×').Split('×');
            if (parts.Length < 2) return;
            s.L = parts[0].Trim();
            s.W = parts[1].Trim();
            if (parts.Length > 2) s.Thickness = parts[2].Trim();
        }

        // ---- CODE-MOVE HISTORY ----------------------------------------------
        // Every change of an item's code, kept on the project.
        //
        //   kind = 'closed'  old_code = the code RETIRED when the item closed
        //   kind = 'slid'    the project's codes were moved from old_code to new_code
        /// <summary>Creates the history table in a plugin file's own connection</summary>
        internal static void EnsureCodeHistoryTable(SqliteConnection fileConn)
        {
            // The caller owns fileConn; this runs CodeHistDdl on it and leaves it open.
            using (var cmd = fileConn.CreateCommand())
            {
                cmd.CommandText = CodeHistDdl;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>Idempotent, once per project</summary>
        private static void CodeHistEnsure(SqliteConnection c, string pid)
        {
            // The static _codeHistMadeFor holds the last project id the DDL ran for, compared with
            // case. Repeat calls for that project skip it, and switching projects runs it again.
            if (string.Equals(_codeHistMadeFor, pid, StringComparison.Ordinal)) return;
            using (var cmd = c.CreateCommand()) { cmd.CommandText = CodeHistDdlProj; cmd.ExecuteNonQuery(); }
            // The field is set only after the DDL returns, so a failed run is tried again on the
            // next call.
            _codeHistMadeFor = pid;
        }
        /// <summary>All history rows for the open project, in the order recorded</summary>
        public static List<CodeHistoryRow> CodeHistory()
        {
            var rows = new List<CodeHistoryRow>();
            // With no project scope, an empty list comes back and the database is not touched.
            var pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return rows;
            EnsureCreated();
            try
            {
                using (var c = Open())
                {
                    // The table check runs on this same connection before the SELECT, since the
                    // query reads proj.job_code_history through it.
                    CodeHistEnsure(c, pid);
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText =
                            @"SELECT id,block_id,variant_key,item_name,kind,old_code,new_code,rev,at_utc,by_seat
                                            FROM proj.job_code_history WHERE project_id=$p ORDER BY at_utc, rowid;";
                        cmd.Parameters.AddWithValue("$p", pid);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                rows.Add(new CodeHistoryRow {
                                    Id = S(r,0), BlockId = S(r,1), VariantKey = S(r,2), ItemName = S(r,3),
                                    Kind = S(r,4), OldCode = S(r,5), NewCode = S(r,6), Rev = S(r,7),
                                    AtUtc = S(r,8), By = S(r,9)
                                });
                    }
                }
            }
            catch (Exception ex) { Core.Fault.Note("Db.CodeHistory — the code history could not be read", ex); }
            // After a read error, the rows gathered before it are returned.
            return rows;
        }
        /// <summary>
        /// The codes this project retired when items closed, so a new plan can
        /// keep them out of use.
        /// </summary>
        public static List<Core.Codes.Remembered> RememberedCodes()
        {
            var owned = new List<Core.Codes.Remembered>();
            // Only 'closed' rows with a non-empty old code are kept, since those hold a retired
            // code.
            foreach (var h in CodeHistory())
                if (h.Kind == "closed" && h.OldCode.Length > 0)
                    owned.Add(new Core.Codes.Remembered {
                        Key = h.Key, ItemName = h.ItemName, OldCode = h.OldCode, AtUtc = h.AtUtc
                    });
            return owned;
        }
        /// <summary>
        /// One line per recorded move, for the project's health check.
        /// </summary>
        public static List<string> CodeMoveHealthLines()
        {
            // Only 'slid' rows that carry a rev become health lines, one line per row in recorded
            // order.
            var rows = new List<string>();
            foreach (var h in CodeHistory())
                if (h.Kind == "slid" && h.Rev.Length > 0)
                    rows.Add(Core.Codes.GapPlan.HealthLine(h.OldCode, h.NewCode, h.Rev));
            return rows;
        }
        /// <summary>Name of an Items(Codes) library_gap_category; unknown ids group as Other.</summary>
        public static string GapLibraryName(string library)
        {
            // A null id becomes "" and falls to the default. Matching is exact, so "Soft" reads as
            // "Other Codes".
            switch (library ?? "")
            {
                case "soft":  return "Softscape";
                case "hard":  return "Hardscape";
                case "light": return "Lighting";
                case "furn":  return "Furniture";
                default:      return "Other Codes";
            }
        }

        /// <summary>Library id -> library_gap_category, built once per pass (not per history row)</summary>
        private static Dictionary<string, string> LibraryOfItems()
        {
            // Ids are compared ordinally. When the same id appears twice, the later entry's
            // category replaces the earlier one.
            var by = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var cats = GetCategoriesFlat();
                // Entries that are null or have no id are skipped.
                foreach (var d in BlocksJobFirst())
                    if (d != null && !string.IsNullOrEmpty(d.Id))
                        by[d.Id] = Core.Domain.Of(d, cats);
            }
            catch (Exception ex)
            { Core.Fault.Note("Db.LibraryOfItems — the project's items could not be read; every code reads as Other Codes", ex); }
            // After a failure, the map holds whatever was added before the error, and any id
            // missing from it is left for the caller to treat.
            return by;
        }
    }
}
