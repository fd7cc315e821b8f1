using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // ---- folding another file into this one against their common base ----
        //
        // A change is taken from the other file only where that file differs from the base. Where this file
        // differs from the base as well, the row is reported as changed on both sides, or the fold is
        // abandoned when that is not allowed.

        internal static FoldOutcome Fold(string basePath, string mine, string theirs, bool allowBoth)
        {
            var o = new FoldOutcome();
            // Without pooling, disposing the connection closes the file. The timeout lets the fold
            // wait up to 10 seconds for a lock.
            using (var cn = new SqliteConnection("Data Source=" + mine + ";Default Timeout=10;Pooling=False"))
            {
                cn.Open();
                // ATTACH comes before BEGIN because SQLite refuses to attach a database inside an
                // open transaction. Both files are then reachable from one connection as b and t.
                FoldExec(cn, "ATTACH DATABASE " + Lit(basePath) + " AS b;");
                FoldExec(cn, "ATTACH DATABASE " + Lit(theirs) + " AS t;");
                bool began = false;
                try
                {
                    // IMMEDIATE takes the write lock at once, so no other writer can change this
                    // file between the reads below and the writes made from them.
                    FoldExec(cn, "BEGIN IMMEDIATE;");
                    // began is true only while the transaction is open. The finally block rolls
                    // back only in that state, and COMMIT clears it so a committed fold is never
                    // rolled back.
                    began = true;
                    var mineTables = TablesIn(cn, "main");
                    var theirTables = new HashSet<string>(TablesIn(cn, "t"), StringComparer.Ordinal);
                    var baseTables = new HashSet<string>(TablesIn(cn, "b"), StringComparer.Ordinal);
                    var mineSet = new HashSet<string>(mineTables, StringComparer.Ordinal);

                    foreach (string tbl in theirTables)
                    {
                        // Only tables this file lacks are created here. Tables both files carry
                        // are folded in the next loop.
                        if (mineSet.Contains(tbl)) continue;
                        // A table this file does not carry: its definition is carried across with its contents.
                        string def = ScalarTextParam(cn,
                            "SELECT sql FROM t.sqlite_master WHERE type='table' AND name=$n;", "$n", tbl);
                        // The other file's definition is run as SQL text. It must be a single
                        // CREATE TABLE, so no second statement can ride along after a semicolon.
                        if (string.IsNullOrEmpty(def) || !IsOneCreate(def)) throw new InvalidOperationException("the table " + tbl + " cannot be made here");
                        FoldExec(cn, def + ";");
                        FoldExec(cn, "INSERT INTO main." + Quote(tbl) + " SELECT * FROM t." + Quote(tbl) + ";");
                        o.Brought++;
                    }

                    foreach (string tbl in mineTables)
                    {
                        // A table only this file carries is left as it is.
                        if (!theirTables.Contains(tbl)) continue;
                        {
                            // A column in the other file that this build does not know stops the fold.
                            var mineNames = new HashSet<string>(StringComparer.Ordinal);
                            foreach (Col c in ColsIn(cn, "main", tbl)) mineNames.Add(c.Name);
                            foreach (Col c in ColsIn(cn, "t", tbl))
                                if (!mineNames.Contains(c.Name))
                                    throw new InvalidOperationException(
                                        "the server's copy has a column this build does not know (" + tbl + "." + c.Name + ")");
                            // Scan tables are not folded row by row. FoldScans takes them path by
                            // path after this loop.
                            if (Array.IndexOf(ScanGroup, tbl) >= 0) continue;
                            // The id lists are merged entry by entry before the row fold. FilterOf
                            // leaves their keys out of FoldTable, so the merged value is not
                            // overwritten by the other file's whole value.
                            if (tbl == "settings" && baseTables.Contains(tbl))
                                FoldIdLists(cn, o);
                            FoldTable(cn, tbl, baseTables.Contains(tbl), allowBoth, o);
                        }
                    }
                    // Scans run after the table loop, so the checks on unknown columns have
                    // already covered the scan tables.
                    FoldScans(cn, mineSet, theirTables, baseTables, allowBoth, o);
                    // FoldCodes is told whether the other file carries project_codes at all.
                    if (mineSet.Contains("project_codes"))
                        FoldCodes(cn, theirTables.Contains("project_codes"), o);

                    FoldExec(cn, "COMMIT;"); began = false;
                }
                catch (BothChanged)
                {
                    // NeedsKeep tells the caller the fold stopped on a row changed on both sides,
                    // not on an error. The rollback in finally has already undone every write.
                    o.NeedsKeep = true;
                    // The rows already counted describe a fold that did not land.
                    o.Both.Clear();
                    o.Recoded.Clear();
                    o.Brought = 0;
                }
                catch (Exception ex)
                {
                    // anything else leaves the folding undone
                    o.Error = ex.Message;
                    Fault.Note("Db.Fold — the other seat's changes were not folded in; the copy is as it was", ex);
                }
                finally
                {
                    // Any exit before COMMIT, including BothChanged, rolls back every change made
                    // in the fold. The detaches run only after that, because a database cannot be
                    // detached while the transaction is open.
                    if (began) try { FoldExec(cn, "ROLLBACK;"); } catch { }
                    try { FoldExec(cn, "DETACH DATABASE t;"); } catch { }
                    try { FoldExec(cn, "DETACH DATABASE b;"); } catch { }
                }
            }
            return o;
        }

        // A text rendered as an SQL string literal for the attach.
        private static string Lit(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

        // Whether a table definition is a single CREATE TABLE statement with nothing after it: a semicolon
        // outside quotes and comments would start another statement.
        private static bool IsOneCreate(string sql)
        {
            // Anything that does not open with CREATE TABLE is refused before the scan.
            if (!sql.TrimStart().StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase)) return false;
            for (int i = 0; i < sql.Length; i++)
            {
                char ch = sql[i];
                if (ch == '\'' || ch == '"' || ch == '`' || ch == '[')
                {
                    // Quoted text and names are skipped whole, so a semicolon inside them does not
                    // count. An unclosed quote makes the text unreadable and returns false.
                    int j = sql.IndexOf(ch == '[' ? ']' : ch, i + 1);
                    if (j < 0) return false;
                    i = j;
                }
                else if (ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    int j = sql.IndexOf('\n', i + 2);
                    // A line comment with no newline after it runs to the end, so nothing after it
                    // can start a statement.
                    if (j < 0) return true;
                    i = j;
                }
                else if (ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (j < 0) return false;
                    i = j + 1;
                }
                else if (ch == ';') return false;
            }
            return true;
        }

        // The user tables of one attached schema, by name.
        private static List<string> TablesIn(SqliteConnection c, string schema)
        {
            var names = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                // Internal sqlite_ tables are left out. The order by name keeps the walk over
                // tables the same on every run.
                cmd.CommandText = "SELECT name FROM " + schema + ".sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        names.Add(r.GetString(0));
            }
            return names;
        }

        // The columns of one table in one attached schema, with their place in the primary key.
        private static List<Col> ColsIn(SqliteConnection c, string schema, string table)
        {
            var cols = new List<Col>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA " + schema + ".table_info(" + Quote(table) + ");";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        cols.Add(new Col { Name = r.GetString(1), Pk = r.GetInt32(5) });
            }
            return cols;
        }

        // A column's value as a typed signature: N for NULL, I for an integer, R for a real, T for text and
        // B with a digest for a blob, so values from different files compare by type and content.
        private static string Sig(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return "N";
            object v = r.GetValue(i);
            var bytes = v as byte[];
            if (bytes != null)
            {
                using (var sha = SHA1.Create())
                    return "B" + Convert.ToBase64String(sha.ComputeHash(bytes));
            }
            // The type prefix keeps the integer 5 ("I5") apart from the text "5" ("T5"). A blob is
            // compared by its SHA-1 digest rather than by its bytes.
            if (v is long || v is int) return "I" + Convert.ToString(v, CultureInfo.InvariantCulture);
            // The "R" format round-trips, so two doubles give the same text only when they are
            // equal.
            if (v is double) return "R" + ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return "T" + Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // The keys of `meta` and `settings` that are never folded row by row.
        private static string FilterOf(string table)
        {
            // meta leaves out StampKeys and settings leaves out IdListKeys. Every other table is
            // read whole.
            string[] keys = table == "meta" ? StampKeys : table == "settings" ? IdListKeys : null;
            if (keys == null) return null;
            var sb = new StringBuilder(" WHERE key NOT IN (");
            for (int i = 0; i < keys.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Lit(keys[i]));
            }
            return sb.Append(')').ToString();
        }

        // The rows of one table, each keyed by the signature of its key columns and valued by the signature
        // of the rest.
        private static Dictionary<string, string> RowsOf(SqliteConnection c, string schema, string table, List<string> cols, List<string> keyCols, string filter)
        {
            var rows = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var cmd = c.CreateCommand())
            {
                var all = new List<string>(keyCols);
                foreach (string col in cols) all.Add(col);
                var list = new StringBuilder();
                for (int i = 0; i < all.Count; i++)
                {
                    if (i > 0) list.Append(',');
                    list.Append(Quote(all[i]));
                }
                cmd.CommandText = "SELECT " + list + " FROM " + schema + "." + Quote(table) + filter + ";";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var key = new StringBuilder();
                        var value = new StringBuilder();
                        for (int i = 0; i < keyCols.Count; i++) key.Append(Sig(r, i)).Append('\u001F');
                        for (int i = keyCols.Count; i < all.Count; i++) value.Append(Sig(r, i)).Append('\u001F');
                        // Rows with the same key signature keep only the last one read.
                        rows[key.ToString()] = value.ToString();
                    }
            }
            return rows;
        }

        // One table folded against the project's. The base's rows are what both sides share, so the other
        // file's copy of a row is only taken when it differs from the base.
        private static void FoldTable(SqliteConnection c, string table, bool inBase, bool allowBoth, FoldOutcome o)
        {
            var mineCols = ColsIn(c, "main", table);
            var theirCols = new HashSet<string>(StringComparer.Ordinal);
            foreach (Col col in ColsIn(c, "t", table)) theirCols.Add(col.Name);
            var baseCols = new HashSet<string>(StringComparer.Ordinal);
            if (inBase) foreach (Col col in ColsIn(c, "b", table)) baseCols.Add(col.Name);

            // The columns both files carry, in the project's own order, split at the key: the key names
            // the row in every file, and the rest is what decides whether the file's copy of it differs.
            var keyCols = new List<string>();
            var dataCols = new List<string>();
            foreach (Col col in mineCols)
            {
                if (!theirCols.Contains(col.Name)) continue;
                if (col.Pk > 0) keyCols.Add(col.Name);
                else dataCols.Add(col.Name);
            }
            // a table without a primary key is keyed by the whole row
            bool keyed = keyCols.Count > 0;
            if (!keyed)
            {
                keyCols.AddRange(dataCols);
                dataCols.Clear();
            }
            // No columns are shared, so there is nothing to compare.
            if (keyCols.Count == 0) return;

            // the base is only read when it carries every column compared
            bool wholeKey = inBase;
            // Any compared column the base lacks means the base cannot be read as the common
            // version. When the base carries the table at all, the fold stops.
            foreach (string col in keyCols) if (!baseCols.Contains(col)) wholeKey = false;
            foreach (string col in dataCols) if (!baseCols.Contains(col)) wholeKey = false;
            if (!wholeKey && inBase) throw new InvalidOperationException("the base does not carry every column of " + table);

            string filter = FilterOf(table);
            var theirs = RowsOf(c: c, schema: "t", table: table, cols: dataCols, keyCols: keyCols, filter: filter);
            var mine = RowsOf(c: c, schema: "main", table: table, cols: dataCols, keyCols: keyCols, filter: filter);
            var based = wholeKey ? RowsOf(c: c, schema: "b", table: table, cols: dataCols, keyCols: keyCols, filter: filter)
                                 : new Dictionary<string, string>(StringComparer.Ordinal);

            var universe = new HashSet<string>(theirs.Keys, StringComparer.Ordinal);
            universe.UnionWith(based.Keys);
            foreach (string key in universe)
            {
                string tv; bool tHas = theirs.TryGetValue(key, out tv);
                string bv; bool bHas = based.TryGetValue(key, out bv);
                string mv; bool mHas = mine.TryGetValue(key, out mv);
                // unchanged in the other file
                if (tHas == bHas && (!tHas || tv == bv)) continue;
                // already the same in the project
                if (mHas == tHas && (!mHas || mv == tv)) continue;
                // This file also differs from the base, so the row changed on both sides. The
                // other file's copy still wins once allowBoth permits it.
                if (mHas != bHas || (mHas && mv != bv))
                {
                    if (!allowBoth) throw new BothChanged();
                    // The label is the table and its key parts joined by spaces, e.g. "plants I7".
                    o.Both.Add(table + " " + key.Replace('\u001F', ' ').Trim());
                }
                o.Brought++;
                // The row is always deleted first and reinserted only when the other file holds
                // it. A row the other file removed therefore ends up removed here too.
                DeleteKey(c: c, table: table, keyCols: keyCols, key: key, keyed: keyed);
                if (tHas) CopyKey(c: c, table: table, keyCols: keyCols, cols: dataCols, key: key, keyed: keyed);
            }
        }

        // The id lists in `settings`, merged entry by entry rather than taken whole.
        private static void FoldIdLists(SqliteConnection c, FoldOutcome o)
        {
            foreach (var key in IdListKeys)
            {
                string baseV = SettingIn(c: c, schema: "b", key: key);
                string theirV = SettingIn(c: c, schema: "t", key: key);
                string mineV = SettingIn(c: c, schema: "main", key: key);
                string merged = MergeIdList(baseList: baseV, theirs: theirV, mine: mineV);
                // Null means the other file neither added nor removed entries against the base, so
                // this file's value stays.
                if (merged == null) continue;
                using (var cmd = c.CreateCommand())
                {
                    // The upsert needs a unique constraint on key in main.settings. It inserts a
                    // missing key and updates an existing one.
                    cmd.CommandText = "INSERT INTO main.settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;";
                    cmd.Parameters.AddWithValue("$k", key);
                    cmd.Parameters.AddWithValue("$v", merged);
                    cmd.ExecuteNonQuery();
                }
                o.Brought++;
            }
        }

        private static string SettingIn(SqliteConnection c, string schema, string key)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM " + schema + ".settings WHERE key=$k;";
                cmd.Parameters.AddWithValue("$k", key);
                var v = cmd.ExecuteScalar();
                // A missing row and a NULL value both read as null, which MergeIdList treats as an
                // empty list.
                return v == null || v == DBNull.Value ? null : v.ToString();
            }
        }

        // What another file's view of an id list brings over this file's: entries the other side added
        // against the base are appended, entries it removed from the base are dropped, and the rest of this
        // file's list keeps its order. Null when there is nothing to bring. Entries are compared trimmed and
        // without regard to case.
        internal static string MergeIdList(string baseList, string theirs, string mine)
        {
            Func<string, List<string>> split = s =>
            {
                var r = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Entries are split on newlines, trimmed, and stripped of blanks. Repeats are
                // dropped, keeping the first spelling.
                foreach (var part in (s ?? "").Split('\n'))
                {
                    string t = part.Trim();
                    if (t.Length > 0 && seen.Add(t)) r.Add(t);
                }
                return r;
            };
            var bl = split(baseList);
            var th = split(theirs);
            var mn = split(mine);
            var inBase = new HashSet<string>(bl, StringComparer.OrdinalIgnoreCase);
            var inTheirs = new HashSet<string>(th, StringComparer.OrdinalIgnoreCase);
            var add = new List<string>();
            foreach (var s in th) if (!inBase.Contains(s)) add.Add(s);
            var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in bl) if (!inTheirs.Contains(s)) removed.Add(s);
            // This file's list is never consulted when the other file brought nothing.
            if (add.Count == 0 && removed.Count == 0) return null;
            var outList = new List<string>();
            var seenOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: base "a,b", theirs "b,c", mine "b,d" gives added c and removed a, so the
            // result is "b\nd\nc".
            foreach (var s in mn) if (!removed.Contains(s) && seenOut.Add(s)) outList.Add(s);
            foreach (var s in add) if (seenOut.Add(s)) outList.Add(s);
            return string.Join("\n", outList.ToArray());
        }

        // The where clause naming one row by its key as the signature read it. A NULL key part is matched
        // as NULL rather than through a parameter, an integer, real or text part is bound with its own type,
        // and a key holding a blob cannot be matched.
        private static string Where(List<string> keyCols, SqliteCommand cmd, string key)
        {
            var parts = key.Split('\u001F');
            var w = new StringBuilder();
            for (int i = 0; i < keyCols.Count; i++)
            {
                if (i > 0) w.Append(" AND ");
                // A missing key part is treated as NULL.
                string p = i < parts.Length ? parts[i] : "N";
                if (p == "N") { w.Append(Quote(keyCols[i])).Append(" IS NULL"); continue; }
                // A blob key only has its digest left, which cannot name the row.
                if (p[0] == 'B') throw new InvalidOperationException("a row keyed by a picture cannot be folded");
                string par = "$k" + i.ToString(CultureInfo.InvariantCulture);
                // IS rather than = also matches a bound NULL, and stays an equality test for other
                // values.
                w.Append(Quote(keyCols[i])).Append(" IS ").Append(par);
                object v;
                if (p[0] == 'I') v = long.Parse(p.Substring(1), CultureInfo.InvariantCulture);
                else if (p[0] == 'R') v = double.Parse(p.Substring(1), CultureInfo.InvariantCulture);
                else v = p.Substring(1);
                cmd.Parameters.AddWithValue(par, v);
            }
            return w.ToString();
        }

        private static void DeleteKey(SqliteConnection c, string table, List<string> keyCols, string key, bool keyed)
        {
            using (var cmd = c.CreateCommand())
            {
                string where = Where(keyCols, cmd, key);
                cmd.CommandText = keyed
                    ? "DELETE FROM main." + Quote(table) + " WHERE " + where + ";"
                    : "DELETE FROM main." + Quote(table) + " WHERE rowid IN (SELECT rowid FROM main." + Quote(table) + " WHERE " + where + " LIMIT 1);";
                cmd.ExecuteNonQuery();
            }
        }

        private static void CopyKey(SqliteConnection c, string table, List<string> keyCols, List<string> cols, string key, bool keyed)
        {
            var all = new List<string>(keyCols);
            all.AddRange(cols);
            var list = new StringBuilder();
            for (int i = 0; i < all.Count; i++)
            {
                if (i > 0) list.Append(',');
                list.Append(Quote(all[i]));
            }
            using (var cmd = c.CreateCommand())
            {
                string where = Where(keyCols, cmd, key);
                // OR REPLACE: a row already holding the same unique value in this file is replaced.
                cmd.CommandText = "INSERT OR REPLACE INTO main." + Quote(table) + "(" + list + ") SELECT " + list
                                  + " FROM t." + Quote(table) + " WHERE " + where + (keyed ? "" : " LIMIT 1") + ";";
                cmd.ExecuteNonQuery();
            }
        }

        // The scan tables, folded one path at a time. Each file's rows are read with their columns sorted by
        // name and rendered to one line each, and the lines of all scan tables for a path form that path's
        // signature; a path whose signature differs from the base in the other file has all its scan rows
        // carried across.
        private static void FoldScans(SqliteConnection c, HashSet<string> mineTables, HashSet<string> theirTables,
                                        HashSet<string> baseTables, bool allowBoth, FoldOutcome o)
        {
            var present = new List<string>();
            foreach (string t in ScanGroup)
                if (mineTables.Contains(t) && theirTables.Contains(t))
                    present.Add(t);
            if (present.Count == 0) return;

            Func<string, Dictionary<string, string>> findings = schema =>
            {
                // Paths are grouped without regard to case, so paths differing only in case fold
                // as one.
                var rows = new Dictionary<string, StringBuilder>(StringComparer.OrdinalIgnoreCase);
                foreach (string t in present)
                {
                    // A scan table missing from the base adds nothing to the base signature of any
                    // path.
                    if (schema == "b" && !baseTables.Contains(t)) continue;
                    var cols = new List<string>();
                    foreach (Col col in ColsIn(c, schema, t)) if (col.Name != "path") cols.Add(col.Name);
                    // Sorting columns by name lets two files with differently ordered columns give
                    // the same line for the same row.
                    cols.Sort(StringComparer.Ordinal);
                    var by = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = c.CreateCommand())
                    {
                        var sel = new StringBuilder("path");
                        foreach (string n in cols) sel.Append(',').Append(Quote(n));
                        cmd.CommandText = "SELECT " + sel + " FROM " + schema + "." + Quote(t) + ";";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                // A NULL path groups with the empty path.
                                string path = r.IsDBNull(0) ? "" : r.GetString(0);
                                var line = new StringBuilder(t).Append(':');
                                for (int j = 1; j <= cols.Count; j++) line.Append(cols[j - 1]).Append('=').Append(Sig(r, j)).Append('\u001F');
                                List<string> ls;
                                if (!by.TryGetValue(path, out ls)) by[path] = ls = new List<string>();
                                ls.Add(line.ToString());
                            }
                    }
                    foreach (var kv in by)
                    {
                        // Sorting the lines makes a path's signature independent of the order the
                        // rows were read in.
                        kv.Value.Sort(StringComparer.Ordinal);
                        StringBuilder sb;
                        if (!rows.TryGetValue(kv.Key, out sb)) rows[kv.Key] = sb = new StringBuilder();
                        foreach (string l in kv.Value) sb.Append(l).Append('\n');
                    }
                }
                var done = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in rows) done[kv.Key] = kv.Value.ToString();
                return done;
            };
            var theirs = findings("t");
            var mine = findings("main");
            var basef = findings("b");

            var universe = new HashSet<string>(theirs.Keys, StringComparer.OrdinalIgnoreCase);
            universe.UnionWith(basef.Keys);
            foreach (string key in universe)
            {
                string tv; bool tHas = theirs.TryGetValue(key, out tv);
                string bv; bool bHas = basef.TryGetValue(key, out bv);
                string mv; bool mHas = mine.TryGetValue(key, out mv);
                if (tHas == bHas && (!tHas || tv == bv)) continue;
                if (mHas == tHas && (!mHas || mv == tv)) continue;
                if (mHas != bHas || (mHas && mv != bv))
                {
                    if (!allowBoth) throw new BothChanged();
                    // The label uses the file name of the path, not the whole path.
                    o.Both.Add("the count of " + System.IO.Path.GetFileName(key));
                }
                o.Brought++;
                foreach (string t in present)
                {
                    // the columns both files carry, in the project's order
                    var mOrder = new HashSet<string>(StringComparer.Ordinal);
                    // Only columns both files carry are copied. Columns only this file has take
                    // their defaults.
                    foreach (Col col in ColsIn(c, "t", t)) mOrder.Add(col.Name);
                    var common = new StringBuilder();
                    foreach (Col col in ColsIn(c, "main", t)) if (mOrder.Contains(col.Name))
                    {
                        if (common.Length > 0) common.Append(',');
                        common.Append(Quote(col.Name));
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        // Both statements run in one command. Every row for the path is replaced
                        // by the other file's rows, and a path the other file dropped is left
                        // empty.
                        cmd.CommandText = "DELETE FROM main." + Quote(t) + " WHERE path=$p;"
                                          + "INSERT OR REPLACE INTO main." + Quote(t) + "(" + common + ") SELECT " + common
                                          + " FROM t." + Quote(t) + " WHERE path=$p;";
                        cmd.Parameters.AddWithValue("$p", key);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        // A column's value as invariant text, empty for NULL.
        private static string Str(SqliteDataReader r, int i)
        {
            // NULL and an empty text both read as "".
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }
    }
}
