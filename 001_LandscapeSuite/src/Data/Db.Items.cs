/*
 * Reads and writes per-item records in the SQLite store and compares the items of another project
 * file with the open project's. Project-level rows in project_hatches and the project's settings
 * take the open project's id from ScopeId; an empty id means no project is open, and then only the
 * shared tables are touched. Border marks are read with a project-first, shared-second lookup, and
 * joint maximums are normalised so that non-positive values are stored as NULL. BringInAnalyze
 * opens the other file read-only beside the own connection, which exposes the project's tables
 * under the "proj" schema. It sorts each item into new, identical or different by comparing
 * order-independent text signatures built from the same list of item tables on both sides.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Builds a case-insensitive map from each open-project setting whose key starts with
        /// AssignNamePrefix (an ordinal, case-sensitive match), keyed by the rest of the key. For
        /// example, a key of the prefix followed by "A12" with the value "Gate" gives map["A12"] =
        /// "Gate". Null keys and empty values are skipped. Keys that differ only by case collapse,
        /// and the last one read wins. With no project open or on any error, the returned map is
        /// empty or partial.
        /// </summary>
        public static Dictionary<string, string> AssignedNames()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string pid = ScopeId();
                if (pid.Length == 0) return map;

                lock (SettingsLock)
                {
                    foreach (var kv in ProjSet(pid))
                    {
                        if (kv.Key == null || !kv.Key.StartsWith(AssignNamePrefix, StringComparison.Ordinal)) continue;
                        if (string.IsNullOrEmpty(kv.Value)) continue;
                        map[kv.Key.Substring(AssignNamePrefix.Length)] = kv.Value;
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.AssignedNames", ex); }
            return map;
        }

        public static void GetVariantBorder(string blockId, string variantKey,
            out bool cutToSize, out bool cornerUnit)
        {
            cutToSize = false;
            cornerUnit = false;
            if (string.IsNullOrEmpty(blockId)) return;
            try
            {
                EnsureCreated();
                string pid = ScopeId();
                using (var con = Open())
                using (var cmd = con.CreateCommand())
                {
                    // Pass 0 reads the open project's row in project_hatches and pass 1 reads the
                    // shared row in block_hatches. Only slot 0 is consulted.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        bool jobRow = pass == 0;
                        if (jobRow && pid.Length == 0) continue;

                        // The one command is reused across both passes, so its parameters are
                        // cleared first; otherwise the pass-0 bindings would stay and $b and $vk
                        // would be added a second time.
                        cmd.Parameters.Clear();
                        cmd.CommandText = jobRow
                            ? @"SELECT cut_to_size, corner_unit FROM project_hatches
                                WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=0;"
                            : @"SELECT cut_to_size, corner_unit FROM block_hatches
                                WHERE block_id=$b AND variant_key=$vk AND slot=0;";
                        if (jobRow) cmd.Parameters.AddWithValue("$pid", pid);
                        cmd.Parameters.AddWithValue("$b", blockId);
                        // A null variant key is matched as the empty string.
                        cmd.Parameters.AddWithValue("$vk", variantKey ?? "");

                        using (var r = cmd.ExecuteReader())
                        {
                            if (!r.Read())
                            {
                                // A missing project row for a named variant ends the lookup with
                                // both marks false. Only the empty variant key falls back to
                                // block_hatches, so variantKey "" with no project row reads the
                                // shared table, while variantKey "X" with no project row does not.
                                if (jobRow && !string.IsNullOrEmpty(variantKey)) return;
                                continue;
                            }

                            // A NULL or 0 column reads as false, and any other integer reads as
                            // true.
                            cutToSize = !r.IsDBNull(0) && r.GetInt64(0) != 0;
                            cornerUnit = !r.IsDBNull(1) && r.GetInt64(1) != 0;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors for which NoSuchThing returns true are not noted. In every failing case
                // both marks are reset to false.
                if (!NoSuchThing(ex)) Fault.Note("Db.GetVariantBorder — the variant's border marks read as unset", ex);
                cutToSize = cornerUnit = false;
            }
        }

        /// <summary>
        /// Updates the slot-0 row of project_hatches when a project is open, otherwise the slot-0
        /// row of block_hatches. The method never inserts, so it returns false when no row matched.
        /// Errors are not caught here and reach the caller.
        /// </summary>
        public static bool SetVariantBorder(string blockId, string variantKey,
            bool cutToSize, bool cornerUnit)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            EnsureCreated();
            using (var con = Open())
            {
                string pid = ScopeId();
                bool jobIt = pid.Length > 0;

                // SeedJobHatchCopy runs first, on the same connection, and only for the empty
                // variant key. The UPDATE below can match only rows that already exist in
                // project_hatches.
                if (jobIt && string.IsNullOrEmpty(variantKey))
                    SeedJobHatchCopy(con, pid, blockId);

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = jobIt
                        ? @"UPDATE project_hatches SET cut_to_size=$c, corner_unit=$k
                            WHERE project_id=$pid AND block_id=$b AND variant_key=$vk AND slot=0;"
                        : @"UPDATE block_hatches SET cut_to_size=$c, corner_unit=$k
                            WHERE block_id=$b AND variant_key=$vk AND slot=0;";
                    if (jobIt) cmd.Parameters.AddWithValue("$pid", pid);
                    cmd.Parameters.AddWithValue("$b", blockId);
                    cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
                    cmd.Parameters.AddWithValue("$c", cutToSize ? 1 : 0);
                    cmd.Parameters.AddWithValue("$k", cornerUnit ? 1 : 0);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Stores the joint maximum of a laying pattern, either through SetJobLayingPatternJointMax
        /// for project patterns or in laying_patterns for the others.
        /// </summary>
        public static void SetLayingPatternJointMax(string id, double? jointMax)
        {
            if (string.IsNullOrEmpty(id)) return;
            EnsureCreated();
            // A null, zero or negative value becomes null and is written as NULL. For example, 0
            // is stored as NULL and 12.5 is stored as 12.5.
            double? keep = jointMax.HasValue && jointMax.Value > 0 ? jointMax : null;

            if (IsJobLayingPattern(id))
            {
                SetJobLayingPatternJointMax(id, keep);
                return;
            }

            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "UPDATE laying_patterns SET joint_max=$j WHERE id=$i;";
                cmd.Parameters.AddWithValue("$j", keep.HasValue ? (object)keep.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("$i", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Takes the pattern part that CountEngine.SplitVariantKey extracts from the key. It
        /// returns null when that part is empty, otherwise whatever LayingPatternByName returns for
        /// it.
        /// </summary>
        public static LayingPattern LayingPatternOfVariant(string variantKey)
        {
            string size, mat, pattern, ill;
            CountEngine.SplitVariantKey(variantKey, out size, out mat, out pattern, out ill);
            return string.IsNullOrEmpty(pattern) ? null : LayingPatternByName(pattern);
        }

        /// <summary>
        /// jointMax starts at BorderRules.DefaultJointMax(longSide). It is replaced, with
        /// jointMaxSet true, only when the variant's laying pattern carries a positive JointMax.
        /// The border marks come from GetVariantBorder.
        /// </summary>
        public static void BorderFactsOf(string blockId, string variantKey, double longSide,
            out double jointMax, out bool jointMaxSet,
            out bool cutToSize, out bool cornerUnit)
        {
            jointMax = BorderRules.DefaultJointMax(longSide);
            jointMaxSet = false;

            try
            {
                var pattern = LayingPatternOfVariant(variantKey);
                if (pattern != null && pattern.JointMax.HasValue && pattern.JointMax.Value > 0)
                {
                    jointMax = pattern.JointMax.Value;
                    jointMaxSet = true;
                }
            }
            catch (Exception ex)
            {
                // On failure the default joint maximum stays in place and jointMaxSet stays false.
                Fault.Note("Db.BorderFactsOf — the laying pattern's joint maximum reads as by the unit", ex);
            }

            // GetVariantBorder catches its own errors, so this call leaves both marks false rather
            // than throwing.
            GetVariantBorder(blockId, variantKey, out cutToSize, out cornerUnit);
        }

        private static List<string> ColsOf(SqliteConnection c, string schema, string table)
        {
            var cols = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA " + (string.IsNullOrEmpty(schema) ? "" : schema + ".")
                    + "table_info(" + Quote(table) + ");";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) cols.Add(r.GetString(1));
            }
            return cols;
        }

        private static List<string> TablesOf(SqliteConnection c, string schema)
        {
            var tables = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                // The underscore in the LIKE pattern matches any single character, so every table
                // whose name begins with "sqlite" followed by any character is left out.
                cmd.CommandText = "SELECT name FROM " + (string.IsNullOrEmpty(schema) ? "" : schema + ".")
                    + "sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) tables.Add(r.GetString(0));
            }
            return tables;
        }

        /// <summary>
        /// qual is spliced in as given, so callers quote it themselves; the column name is quoted
        /// and the value is bound as a parameter. Each row is a case-insensitive column-to-value
        /// map with DBNull turned into null.
        /// </summary>
        private static List<Dictionary<string, object>> RowsWhere(SqliteConnection c, string qual, string col, string val)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM " + qual + " WHERE " + Quote(col) + "=$v;";
                cmd.Parameters.AddWithValue("$v", val);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < r.FieldCount; i++)
                            row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        /// <summary>
        /// Writes only the target columns that the row actually holds, binding them as $p0, $p1 and
        /// so on in order. Columns that are absent keep their table defaults, and a row sharing no
        /// column with the targets writes nothing. replace chooses INSERT OR REPLACE, which
        /// overwrites a conflicting row, over INSERT OR IGNORE, which keeps the existing one.
        /// </summary>
        private static void InsertRow(SqliteConnection c, string qual, List<string> targetCols,
            Dictionary<string, object> row, bool replace)
        {
            var names = new List<string>();
            var holders = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                int n = 0;
                foreach (string col in targetCols)
                {
                    object v;
                    if (!row.TryGetValue(col, out v)) continue;
                    names.Add(Quote(col));
                    holders.Add("$p" + n);
                    cmd.Parameters.AddWithValue("$p" + n, v ?? DBNull.Value);
                    n++;
                }
                if (names.Count == 0) return;
                cmd.CommandText = (replace ? "INSERT OR REPLACE INTO " : "INSERT OR IGNORE INTO ") + qual + "("
                    + string.Join(",", names) + ") VALUES(" + string.Join(",", holders) + ");";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Emits one "table:signature" line per table, in the given order, for the rows whose
        /// block_id equals id. Two signatures are comparable only when both are built from the same
        /// table list, which BringInAnalyze ensures.
        /// </summary>
        private static string ItemSignature(SqliteConnection c, string schema, string id, List<string> tables)
        {
            var sb = new StringBuilder();
            foreach (string t in tables)
            {
                var rows = RowsWhere(c, (schema == null ? "" : schema + ".") + Quote(t), "block_id", id);
                sb.Append(t).Append(':').Append(TableSignature(rows)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The project id and the copy, take and update stamps are left out, so rows that match
        /// apart from them compare equal across files.
        /// </summary>
        private static bool SignatureSkips(string col)
        {
            return col == "copied_utc" || col == "taken_utc" || col == "project_id" || col == "updated";
        }

        /// <summary>
        /// True only for category_id when the row also has a category_path column (both matched
        /// case-insensitively). When a row carries both, only the path takes part in the signature.
        /// </summary>
        internal static bool ShelfIdBesidePath(string col, ICollection<string> cols)
        {
            bool numericId = string.Equals(col, "category_id", StringComparison.OrdinalIgnoreCase);
            bool hasPath = cols != null && cols.Any(c => string.Equals(c,
                "category_path", StringComparison.OrdinalIgnoreCase));
            return numericId && hasPath;
        }

        /// <summary>
        /// Each row becomes its columns sorted case-insensitively as "col=value\x01", with byte
        /// arrays in Base64 and other values in the invariant culture. The row strings are then
        /// sorted ordinally and joined with \x02, so neither row order nor column order affects the
        /// result. For example, rows {b=2,a=1} and {a=0} give "a=0\x01" and "a=1\x01b=2\x01" in
        /// that order. A null value prints as empty text, the same as an empty string, and an empty
        /// row list gives "".
        /// </summary>
        internal static string TableSignature(List<Dictionary<string, object>> rows)
        {
            var keyed = new List<string>();
            foreach (var row in rows)
            {
                var cols = new List<string>(row.Keys);
                cols.Sort(StringComparer.OrdinalIgnoreCase);

                var sb = new StringBuilder();
                foreach (string col in cols)
                {
                    if (SignatureSkips(col)) continue;
                    if (ShelfIdBesidePath(col, cols)) continue;
                    sb.Append(col).Append('=')
                      .Append(row[col] is byte[]
                          ? Convert.ToBase64String((byte[])row[col])
                          : Convert.ToString(row[col], CultureInfo.InvariantCulture))
                      .Append('\x01');
                }
                keyed.Add(sb.ToString());
            }
            keyed.Sort(StringComparer.Ordinal);
            return string.Join("\x02", keyed);
        }

        /// <summary>
        /// Maps field to value from job_block_props. Duplicate fields, compared case-insensitively,
        /// keep the last row read.
        /// </summary>
        private static Dictionary<string, string> PropsOf(SqliteConnection c, string schema, string id)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in RowsWhere(c, (schema == null ? "" : schema + ".") + "job_block_props", "block_id", id))
                map[Convert.ToString(r["field"])] = Convert.ToString(r["value"]);
            return map;
        }

        private static int CountWhere(SqliteConnection c, string qual, string id)
        {
            // Any exception, such as a table absent from one side, counts as zero rows.
            try { return RowsWhere(c, qual, "block_id", id).Count; }
            catch { return 0; }
        }

        /// <summary>
        /// Keeps each table of the other file that also exists under the own "proj" schema, is
        /// either prefixed "job_" or listed in ItemDecisionTables, and has a block_id column in the
        /// other file. The block_id check is a case-sensitive list match.
        /// </summary>
        private static List<string> ItemTables(SqliteConnection mine, SqliteConnection theirs)
        {
            var list = new List<string>();
            var here = new HashSet<string>(TablesOf(mine, "proj"), StringComparer.OrdinalIgnoreCase);
            foreach (string t in TablesOf(theirs, null))
            {
                if (!here.Contains(t)) continue;
                bool carrier = t.StartsWith("job_", StringComparison.OrdinalIgnoreCase);
                bool decision = Array.IndexOf(ItemDecisionTables, t) >= 0;
                if (!carrier && !decision) continue;
                if (ColsOf(theirs, null, t).Contains("block_id")) list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Uses the other file's project_code from its meta table. It falls back to the file name
        /// without extension when the code is empty or the file cannot be read.
        /// </summary>
        private static string DisplayName(string other)
        {
            try
            {
                string cs = "Data Source=" + other + ";Mode=ReadOnly;Pooling=False";
                using (var c = new SqliteConnection(cs))
                {
                    c.Open();
                    string code = ScalarTextParam(c, "SELECT value FROM meta WHERE key=$k;", "$k", "project_code");
                    if (!string.IsNullOrEmpty(code)) return code;
                }
            }
            catch { }
            return Path.GetFileNameWithoutExtension(other);
        }

        /// <summary>
        /// Produces one BringRow per item of the other file, in name order, with Status "new",
        /// "identical" or "different". It throws when no project is open, or when the other file is
        /// this project's own file.
        /// </summary>
        public static List<BringRow> BringInAnalyze(string otherFile, out string otherName)
        {
            otherName = DisplayName(otherFile);

            var rows = new List<BringRow>();
            string own = ScopeId();
            if (own.Length == 0) throw new InvalidOperationException("No project is open to bring items into.");
            // The file is refused only when both its code and its path match the open project; a
            // copy at another path passes.
            if (string.Equals(otherName, CodeOf(own), StringComparison.Ordinal)
                && SamePath(otherFile, ProjectFileOf(own)))
                throw new InvalidOperationException("That is this project's own file.");

            // The other file is opened read-only with a five-second busy timeout. Pooling is off
            // so that disposal releases the file.
            string cs = "Data Source=" + otherFile + ";Mode=ReadOnly;Default Timeout=5;Pooling=False";
            using (var theirs = new SqliteConnection(cs))
            using (var mine = Open())
            {
                theirs.Open();
                var tables = ItemTables(mine, theirs);

                var here = new HashSet<string>(StringComparer.Ordinal);
                using (var cmd = mine.CreateCommand())
                {
                    cmd.CommandText = "SELECT block_id FROM proj.job_blocks;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) here.Add(r.GetString(0));
                }

                var theirIds = new List<string[]>();
                using (var cmd = theirs.CreateCommand())
                {
                    cmd.CommandText = "SELECT block_id, name, category_path FROM job_blocks ORDER BY name;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            theirIds.Add(new[] { r.GetString(0),
                                r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2) });
                }

                foreach (var t in theirIds)
                {
                    // Root is derived from the category path, and CarryKind is derived from Root.
                    // Each read below is guarded on its own, so one failed read still leaves a row
                    // in the result.
                    var row = new BringRow { Id = t[0], Name = t[1], Category = t[2], Root = RootOfPath(t[2]) };
                    try { row.Ident = IdentOf(theirs, null, t[0], t[1]); }
                    catch (Exception ex) { Fault.Note("Db.BringInAnalyze — what tells " + t[1] + " apart was not read", ex); }
                    row.CarryKind = CarryKindOf(row.Root);
                    try
                    {
                        row.TheirsCarry = CarriedOf(theirs, null, t[0], row.CarryKind);
                        // OursCarry is read only when the item already exists in this project.
                        if (here.Contains(t[0])) row.OursCarry = CarriedOf(mine, "proj", t[0], row.CarryKind);
                    }
                    catch (Exception ex) { Fault.Note("Db.BringInAnalyze — what " + t[1] + " carries was not read", ex); }

                    // An item absent here is preselected with Take true, and its facts come from
                    // their side only.
                    if (!here.Contains(t[0]))
                    {
                        row.Status = "new";
                        row.Take = true;
                        try { row.TheirFacts = MainFactsOf(theirs, t[0]); NoIdsIn(row.TheirFacts); }
                        catch (Exception ex) { Fault.Note("Db.BringInAnalyze — their facts of " + t[1] + " were not read", ex); }
                        rows.Add(row);
                        continue;
                    }

                    string ourSig = ItemSignature(mine, "proj", t[0], tables);
                    string theirSig = ItemSignature(theirs, null, t[0], tables);
                    // Identical means the signatures match across every shared item table. Take
                    // keeps the BringRow default.
                    if (ourSig == theirSig)
                    {
                        row.Status = "identical";
                        rows.Add(row);
                        continue;
                    }

                    // A differing item is not preselected. Each entry added to Facts is a triple
                    // of label, this project's value and theirs.
                    row.Status = "different";
                    row.Take = false;
                    string oName = ScalarTextParam(mine, "SELECT name FROM proj.job_blocks WHERE block_id=$k;", "$k", t[0]) ?? "";
                    if (oName != t[1]) row.Facts.Add(new[] { "Name", oName, t[1] });

                    var oProps = PropsOf(mine, "proj", t[0]);
                    var tProps = PropsOf(theirs, null, t[0]);
                    // The union of both sides' property fields is walked in sorted order, and
                    // underscores in labels become spaces. An empty or missing value shows as "—".
                    // For example, a field "joint_width" of "5" here and absent there gives
                    // {"joint width", "5", "—"}.
                    var keys = new SortedSet<string>(oProps.Keys, StringComparer.OrdinalIgnoreCase);
                    foreach (var k in tProps.Keys) keys.Add(k);
                    foreach (var k in keys)
                    {
                        string ov;
                        oProps.TryGetValue(k, out ov);
                        string tv;
                        tProps.TryGetValue(k, out tv);
                        if ((ov ?? "") != (tv ?? ""))
                            row.Facts.Add(new[] { k.Replace('_', ' '),
                                string.IsNullOrEmpty(ov) ? "—" : ov, string.IsNullOrEmpty(tv) ? "—" : tv });
                    }

                    // Photo and size rows are compared only by count, and a table missing on
                    // either side counts as zero.
                    int oPics = CountWhere(mine, "proj.job_block_photos", t[0]);
                    int tPics = CountWhere(theirs, "job_block_photos", t[0]);
                    if (oPics != tPics) row.Facts.Add(new[] { "Photos", oPics.ToString(), tPics.ToString() });

                    int oSizes = CountWhere(mine, "proj.job_block_sizes", t[0]);
                    int tSizes = CountWhere(theirs, "job_block_sizes", t[0]);
                    if (oSizes != tSizes) row.Facts.Add(new[] { "Sizes", oSizes.ToString(), tSizes.ToString() });

                    try { NameTheDifferences(row, mine, theirs, t[0], tables); }
                    catch (Exception ex) { Fault.Note("Db.BringInAnalyze — the differing fields of " + t[1] + " were not named", ex); }
                    // The signatures differed but no named fact explains why, so a generic entry
                    // keeps the row from showing an empty difference list.
                    if (row.Facts.Count == 0) row.Facts.Add(new[] { "What Differs", "this project's", "a field or a picture of theirs" });
                    NoIdsIn(row.Facts);
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Collects the job_files entries of the other file whose path lies under
        /// "Items\&lt;id&gt;\" or "Items\Symbols\&lt;symbol&gt;\", with names passed through
        /// SafeName and matched case-insensitively. A NULL blob becomes an empty array. The result
        /// is empty when the other file has no job_files table.
        /// </summary>
        private static Dictionary<string, byte[]> TheirFiles(SqliteConnection theirs, string otherFile,
            string id, IEnumerable<string> symIds)
        {
            var prefixes = new List<string> { "Items\\" + SafeName(id) + "\\" };
            foreach (string s in symIds) prefixes.Add("Items\\Symbols\\" + SafeName(s) + "\\");

            var got = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (TablesOf(theirs, null).Contains("job_files"))
            {
                using (var cmd = theirs.CreateCommand())
                {
                    cmd.CommandText = "SELECT path, data FROM job_files;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string p = r.GetString(0);
                            foreach (string pre in prefixes)
                                if (p.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                                {
                                    got[p] = r.IsDBNull(1) ? new byte[0] : (byte[])r.GetValue(1);
                                    break;
                                }
                        }
                }
            }
            return got;
        }
    }
}
