using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Small shared steps of Db's parts: line lists in settings, an item's files in a snapshot,
    /// counted writes, a drawing's path moved through the project, and two one-time library steps.
    /// </summary>
    public static partial class Db
    {
        /// <summary>How long each step of the last CreateProject took.</summary>
        public static string LastCreateTiming { get; private set; }

        // ---------------- line lists ----------------

        /// <summary>
        /// A "\n" list with every line drop matches taken out and the lines of add put back at its
        /// end. True when the text changes; result is the new text.
        /// </summary>
        private static bool Relined(string raw, Func<string, bool> drop, List<string> add, out string result)
        {
            var lines = new List<string>();
            foreach (string part in (raw ?? "").Split('\n'))
            {
                string line = part.TrimEnd('\r');
                if (line.Length == 0) continue;
                if (drop != null && drop(line)) continue;
                lines.Add(line);
            }
            if (add != null)
                foreach (string line in add)
                    if (!string.IsNullOrEmpty(line)) lines.Add(line);
            result = string.Join("\n", lines.ToArray());
            return !string.Equals(result, raw ?? "", StringComparison.Ordinal);
        }

        /// <summary>True when a setting's value names a path same() takes as the drawing (one path per line, tab or bar).</summary>
        private static bool ValueHoldsPath(string value, Func<string, bool> same)
        {
            if (string.IsNullOrEmpty(value) || same == null) return false;
            foreach (string part in value.Split(new[] { '\n', '\t', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim().TrimEnd('\r');
                if (p.Length == 0) continue;
                try { if (same(p)) return true; } catch { }
            }
            return false;
        }

        /// <summary>The distinct non-empty first-column values a query gives.</summary>
        private static List<string> Distinct(SqliteConnection c, string sql)
        {
            var o = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        if (r.IsDBNull(0)) continue;
                        string v = Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture);
                        if (!string.IsNullOrEmpty(v) && seen.Add(v)) o.Add(v);
                    }
            }
            return o;
        }

        /// <summary>ExecParam that answers how many rows changed.</summary>
        private static int ExecParamCount(SqliteConnection c, string sql, params string[] kv)
        {
            GuardWrite();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < kv.Length; i += 2)
                    cmd.Parameters.AddWithValue(kv[i], kv[i + 1] ?? (object)DBNull.Value);
                try { return cmd.ExecuteNonQuery(); }
                catch (SqliteException ex)
                {
                    var reading = ReadingSpoken(ex);
                    if (reading != null) throw reading;
                    throw;
                }
            }
        }

        // ---------------- an item's files in a snapshot ----------------

        /// <summary>Keeps every file under itemsDir\rel in the snapshot, by its path below itemsDir.</summary>
        private static void KeepFiles(JobSnapshot s, string itemsDir, string rel)
        {
            if (s == null || string.IsNullOrEmpty(itemsDir) || string.IsNullOrEmpty(rel)) return;
            string dir = Path.Combine(itemsDir, rel);
            if (!Directory.Exists(dir)) return;
            string root = Path.GetFullPath(itemsDir).TrimEnd('\\', '/');
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                string full = Path.GetFullPath(file);
                s.Files.Add(new SnapFile { Rel = full.Substring(root.Length).TrimStart('\\', '/'), Bytes = File.ReadAllBytes(full) });
            }
        }

        /// <summary>Puts one kept file back under dir.</summary>
        private static void WriteBack(string dir, SnapFile f)
        {
            if (f == null || string.IsNullOrEmpty(f.Rel)) return;
            string path = Path.Combine(dir, f.Rel);
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, f.Bytes ?? new byte[0]);
        }

        /// <summary>After a restore, the item's own folder holds exactly the files the snapshot kept.</summary>
        private static void PruneItemDir(JobSnapshot s)
        {
            string itemsDir = JobItemsDirNoCreate();
            if (itemsDir == null || string.IsNullOrEmpty(s.ItemDir)) return;
            string dir = Path.Combine(itemsDir, s.ItemDir);
            if (!Directory.Exists(dir)) return;
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SnapFile f in s.Files) keep.Add(Path.GetFullPath(Path.Combine(itemsDir, f.Rel)));
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                if (!keep.Contains(Path.GetFullPath(file)))
                    try { File.Delete(file); }
                    catch (Exception ex) { Fault.Note("Db.RestoreSnapshot — " + file + " was not removed", ex); }
        }

        // ---------------- a drawing's path moved ----------------

        /// <summary>
        /// Moves everything the open project keeps under a drawing's old path onto its new one: the
        /// drawing list and sheets, the per-drawing tables and the path-keyed settings. False, with
        /// why, when nothing moved.
        /// </summary>
        public static bool RePath(string pid, string oldPath, string newPath, out int rows, out string why)
        {
            rows = 0;
            why = null;
            if (string.IsNullOrEmpty(pid) || string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
            { why = "no project or no path"; return false; }
            EnsureCreated();
            if (!string.Equals(ScopeId(), pid, StringComparison.Ordinal)) { why = "the project is not the one open"; return false; }
            if (!MayWriteProject("a drawing's move")) { why = WritesRefused ? WriteRefusal : ReadingRefusal; return false; }
            try
            {
                using (var c = Open())
                {
                    Exec(c, "BEGIN IMMEDIATE;");
                    try
                    {
                        rows += ExecParamCount(c, "UPDATE project_drawings SET path=$n WHERE project_id=$p AND path=$o;",
                            "$n", newPath, "$p", pid, "$o", oldPath);
                        rows += ExecParamCount(c, "UPDATE project_sheets SET path=$n WHERE project_id=$p AND path=$o;",
                            "$n", newPath, "$p", pid, "$o", oldPath);
                        var have = new HashSet<string>(TablesOf(c, "proj"), StringComparer.OrdinalIgnoreCase);
                        foreach (RePathTable t in RePathTables)
                        {
                            if (!have.Contains(t.Table)) continue;
                            ExecParamCount(c, t.ClearTarget, "$new", newPath);
                            rows += ExecParamCount(c, t.Move, "$new", newPath, "$old", oldPath);
                        }
                        Exec(c, "COMMIT;");
                    }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                }
                foreach (string fam in PathKeyFamilies)
                {
                    string from = DrawingPath.KeyOf(fam, oldPath), to = DrawingPath.KeyOf(fam, newPath);
                    if (from == null || to == null || string.Equals(from, to, StringComparison.Ordinal)) continue;
                    string value = GetSetting(from);
                    if (value == null) continue;
                    if (GetSetting(to) == null) SetSetting(to, value);
                    DropSetting(from);
                    rows++;
                }
            }
            catch (Exception ex)
            {
                why = ex.Message;
                Fault.Note("Db.RePath — " + Path.GetFileName(oldPath) + " → " + Path.GetFileName(newPath), ex);
                return false;
            }
            TouchProject(pid, "re-pointed " + Path.GetFileName(newPath));
            return true;
        }

        /// <summary>The .pat file a pattern name is read from: this PC's project patterns, the library's hatches, then AutoCAD's support folders; null when none.</summary>
        public static string FindPatFile(string patternName)
        {
            if (string.IsNullOrWhiteSpace(patternName)) return null;
            string file = patternName.Trim() + ".pat";
            var dirs = new List<string>();
            try { dirs.Add(PatternsDir); } catch { }
            try { dirs.Add(HatchImporter.HatchesDir); } catch { }
            try { dirs.AddRange(AcadPatterns.KnownSupportFolders()); } catch { }
            foreach (string d in dirs)
            {
                if (string.IsNullOrEmpty(d)) continue;
                try { string p = Path.Combine(d, file); if (File.Exists(p)) return p; } catch { }
            }
            return null;
        }

        // ---------------- v117: prices leave the cards for the BOQ ----------------

        /// <summary>The card fields a price was once kept in.</summary>
        private static readonly string[] PriceFields = { "unit_price", "price", "rate", "unit_rate" };

        /// <summary>The price fields' parameter names, "($f0,$f1,...)"; PriceFieldArgs binds them.</summary>
        private static string PriceFieldList()
        {
            var q = new List<string>();
            for (int i = 0; i < PriceFields.Length; i++) q.Add("$f" + i.ToString(CultureInfo.InvariantCulture));
            return "(" + string.Join(",", q.ToArray()) + ")";
        }

        /// <summary>Name/value pairs binding PriceFieldList's parameters to PriceFields.</summary>
        private static string[] PriceFieldArgs()
        {
            var kv = new List<string>();
            for (int i = 0; i < PriceFields.Length; i++) { kv.Add("$f" + i.ToString(CultureInfo.InvariantCulture)); kv.Add(PriceFields[i]); }
            return kv.ToArray();
        }

        /// <summary>Drops the cards' price fields that hold nothing.</summary>
        private static void Sc2DropEmptyPriceFields(SqliteConnection c)
        {
            if (!TableExistsOn(c, "block_props")) return;
            ExecParam(c, "DELETE FROM block_props WHERE lower(field) IN " + PriceFieldList()
                + " AND TRIM(COALESCE(value,''))='';", PriceFieldArgs());
        }

        /// <summary>Moves each card price that reads as a number into the price book, dated today, and off the card.</summary>
        private static void Sc2MovePricesToBoq(SqliteConnection c)
        {
            if (!TableExistsOn(c, "block_props") || !TableExistsOn(c, "prices")) return;
            var found = new List<string[]>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT block_id, field, value FROM block_props WHERE lower(field) IN " + PriceFieldList() + ";";
                string[] kv = PriceFieldArgs();
                for (int i = 0; i < kv.Length; i += 2) cmd.Parameters.AddWithValue(kv[i], kv[i + 1]);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        found.Add(new[] { r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
                                          r.IsDBNull(2) ? "" : Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture) });
            }
            if (found.Count == 0) return;
            string currency = ScalarTextParam(c, "SELECT value FROM settings WHERE key=$k;", "$k", "boq_currency") ?? "";
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Exec(c, "BEGIN IMMEDIATE;");
            try
            {
                foreach (string[] f in found)
                {
                    double v;
                    string text = (f[2] ?? "").Trim().TrimStart('$', '£', '€', '¥').Replace(",", "");
                    if (f[0].Length == 0 || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                    ExecParam(c, "INSERT INTO prices(id,block_id,value,currency,unit,price_date,source,note) VALUES($i,$b,$v,$c,'',$d,'card',$n);",
                        "$i", Guid.NewGuid().ToString(), "$b", f[0], "$v", v.ToString("R", CultureInfo.InvariantCulture),
                        "$c", currency, "$d", today, "$n", "moved from the card's " + f[1]);
                    ExecParam(c, "DELETE FROM block_props WHERE block_id=$b AND field=$f;", "$b", f[0], "$f", f[1]);
                }
                Exec(c, "COMMIT;");
            }
            catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
        }
    }
}
