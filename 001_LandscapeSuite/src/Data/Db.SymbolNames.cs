/*
 * Reads, plans and applies name and identity changes for library and project symbols, callout
 * blocks and duplicated hatches through SQLite connections. Readers turn table rows into
 * SymbolNames records, SymbolNames plans the changes, and the Apply/Remove methods write them back
 * with parameterised or identifier-quoted SQL. Duplicate hatches are mapped to a twin, every
 * reference is redirected to it, and the mapping is kept in the settings row under HatchTwinsKey,
 * with a locked static cache behind HatchTwinOf. The one-time steps run when their marker is not
 * yet "1" and leave it unset on failure so the next load tries again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;
using CoreFault = LandscapeSuite.Core.Fault;

namespace LandscapeSuite.Data {
public static partial class Db {
// The reads the symbol-name forms need, on a connection the caller owns.
// Only table names and parameters go into the queries; the data never becomes SQL.
internal static List<SymbolNames.SymRow> SymRowsOn(SqliteConnection c, string symTable, IList<string> catTables, string altSymTable) {
    // Shelf id to shelf name from every catalogue table given; the first table holding an id wins
    // because later ones are not written over.
    var shelfNames = new Dictionary<string, string>(StringComparer.Ordinal);
    // Each table is read on its own so that a missing table (filtered by NoSuchThing) only drops
    // its own names.
    foreach (string table in catTables ?? new string[0]) {
        try {
            using (SqliteCommand cmd = c.CreateCommand()) {
                cmd.CommandText = ShelfSql(table);
                using (SqliteDataReader r = cmd.ExecuteReader()) {
                    while (r.Read()) {
                        if (r.IsDBNull(0)) continue;
                        string id = r.GetString(0);
                        if (!shelfNames.ContainsKey(id)) shelfNames[id] = r.GetString(1);
                    }
                }
            }
        } catch (Exception ex) when (NoSuchThing(ex)) {
        }
    }

    // Symbol id to alternate source; unlike the shelf names, a later row for the same id
    // overwrites an earlier one.
    var altSources = new Dictionary<string, string>(StringComparer.Ordinal);
    if (!string.IsNullOrEmpty(altSymTable)) {
        try {
            using (SqliteCommand cmd = c.CreateCommand()) {
                cmd.CommandText = AltSql(altSymTable);
                using (SqliteDataReader r = cmd.ExecuteReader()) {
                    while (r.Read()) {
                        if (r.IsDBNull(0)) continue;
                        altSources[r.GetString(0)] = r.GetString(1);
                    }
                }
            }
        } catch (Exception ex) when (NoSuchThing(ex)) {
        }
    }

    var rows = new List<SymbolNames.SymRow>();
    try {
        using (SqliteCommand cmd = c.CreateCommand()) {
            cmd.CommandText = SymSql(symTable);
            using (SqliteDataReader r = cmd.ExecuteReader()) {
                while (r.Read()) {
                    // Rows with a null id are skipped; other columns are read with GetString, so
                    // the query text from SymSql must not hand back nulls for them.
                    if (r.IsDBNull(0)) continue;
                    var row = new SymbolNames.SymRow {
                        Id = r.GetString(0),
                        ShelfId = r.GetString(1),
                        Name = r.GetString(2),
                        Source = r.GetString(3),
                        Kind = r.GetString(4),
                        HatchPattern = r.GetString(5),
                        Sort = Convert.ToInt32(r.GetValue(6), CultureInfo.InvariantCulture),
                        HatchScale = Convert.ToDouble(r.GetValue(7), CultureInfo.InvariantCulture),
                        HatchAngle = Convert.ToDouble(r.GetValue(8), CultureInfo.InvariantCulture),
                        HatchColor = Convert.ToString(r.GetValue(9), CultureInfo.InvariantCulture),
                        Thumb = r.GetString(10),
                        Created = Convert.ToString(r.GetValue(11), CultureInfo.InvariantCulture)
                    };
                    string shelfName;
                    // A symbol whose shelf is in none of the catalogue tables gets an empty shelf
                    // name rather than null.
                    row.ShelfName = shelfNames.TryGetValue(row.ShelfId, out shelfName) ? shelfName : "";
                    string alt;
                    // AltSource is only set when the alternate table has the id, so it keeps the
                    // record's default otherwise.
                    if (altSources.TryGetValue(row.Id, out alt)) row.AltSource = alt;
                    rows.Add(row);
                }
            }
        }
    } catch (Exception ex) when (NoSuchThing(ex)) {
    }
    // A missing symbol table yields an empty list rather than an error.
    return rows;
}

internal static List<SymbolNames.CobRow> CalloutRowsOn(SqliteConnection c) {
    var rows = new List<SymbolNames.CobRow>();
    try {
        using (SqliteCommand cmd = c.CreateCommand()) {
            // COALESCE keeps the later GetString calls off null columns; a missing sort reads as
            // 0.
            cmd.CommandText = "SELECT id, COALESCE(name,''), COALESCE(source_path,''), COALESCE(sort,0) FROM main.callout_blocks;";
            using (SqliteDataReader r = cmd.ExecuteReader()) {
                while (r.Read()) {
                    if (r.IsDBNull(0)) continue;
                    rows.Add(new SymbolNames.CobRow {
                        Id = r.GetString(0),
                        Name = r.GetString(1),
                        Source = r.GetString(2),
                        Sort = Convert.ToInt32(r.GetValue(3), CultureInfo.InvariantCulture)
                    });
                }
            }
        }
    } catch (Exception ex) when (NoSuchThing(ex)) {
    }
    return rows;
}

internal static List<SymbolNames.CobChange> PlanCalloutsOn(SqliteConnection c, string libRoot) {
    // The existence test handed to the planner is true when the file sits under libRoot. An empty
    // root gives false, and any path or IO exception gives true, so the file counts as present.
    return SymbolNames.PlanCallouts(CalloutRowsOn(c), rel => {
        try {
            return !string.IsNullOrEmpty(libRoot) && File.Exists(Path.Combine(libRoot, rel.Replace('/', '\\')));
        } catch {
            return true;
        }
    });
}

internal static string MigLibraryRoot(SqliteConnection c) {
    string root = null;
    try {
        // Any failure reading the setting is treated as the setting being absent.
        root = ScalarText(c, "SELECT value FROM main.settings WHERE key='library_root';");
    } catch {
    }
    // With no stored root the default RootDir is used; a stored root that is not an existing
    // directory gives null, which callers take as "skip the file step".
    if (string.IsNullOrEmpty(root)) return RootDir;
    try {
        return Directory.Exists(root) ? root : null;
    } catch {
        return null;
    }
}

internal static string HatchTwinOf(string symbolId) {
    if (string.IsNullOrEmpty(symbolId)) return null;
    Dictionary<string, string> twins;
    // The cache is only swapped under the lock. Two callers that both find it empty both load it,
    // and whichever stores last is the one kept.
    lock (TwinsLock) {
        twins = _twins;
    }
    if (twins == null) {
        twins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
            using (SqliteConnection conn = Open()) {
                // If reading or parsing fails the empty dictionary is cached, so lookups return
                // null until ForgetHatchTwins clears the cache.
                twins = SymbolNames.ParseTwins(ScalarTextParam(conn, "SELECT value FROM main.settings WHERE key=$k;", "$k", HatchTwinsKey));
            }
        } catch {
        }
        lock (TwinsLock) {
            _twins = twins;
        }
    }
    string twin;
    // Null is returned both for an unknown id and for an id mapped to itself (compared
    // case-insensitively), so callers only get a different id.
    if (!twins.TryGetValue(symbolId, out twin) || string.Equals(twin, symbolId, StringComparison.OrdinalIgnoreCase)) return null;
    return twin;
}

static void ForgetHatchTwins() {
    lock (TwinsLock) {
        _twins = null;
    }
}

/// <summary>
/// Reads the stored duplicate-to-twin map on the caller's connection, bypassing the cache; a
/// missing settings table gives an empty case-insensitive map.
/// </summary>
internal static Dictionary<string, string> KeptHatchTwins(SqliteConnection c) {
    try {
        return SymbolNames.ParseTwins(ScalarTextParam(c, "SELECT value FROM main.settings WHERE key=$k;", "$k", HatchTwinsKey));
    } catch (Exception ex) when (NoSuchThing(ex)) {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Quotes an identifier for SQLite by wrapping it in double quotes and doubling any inside, e.g.
/// a"b becomes "a""b"; null becomes "".
/// </summary>
static string Ident(string s) {
    return "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
}

static List<KeyValuePair<string, List<string>>> TwinTablesOf(SqliteConnection c, string schema) {
    var tables = new List<string>();
    using (SqliteCommand cmd = c.CreateCommand()) {
        // Only "proj" reads the attached project schema; any other value lists the tables of main.
        cmd.CommandText = schema == "proj"
            ? "SELECT name FROM proj.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%';"
            : "SELECT name FROM main.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%';";
        using (SqliteDataReader r = cmd.ExecuteReader()) {
            while (r.Read()) tables.Add(r.GetString(0));
        }
    }

    // The table names are read in full before the per-table column queries run, so only one reader
    // is open at a time.
    var result = new List<KeyValuePair<string, List<string>>>();
    foreach (string table in tables) {
        var columns = new List<string>();
        using (SqliteCommand cmd = c.CreateCommand()) {
            cmd.CommandText = "SELECT name FROM pragma_table_info($t, $s);";
            cmd.Parameters.AddWithValue("$t", table);
            cmd.Parameters.AddWithValue("$s", schema);
            using (SqliteDataReader r = cmd.ExecuteReader()) {
                while (r.Read()) columns.Add(r.GetString(0));
            }
        }
        result.Add(new KeyValuePair<string, List<string>>(table, columns));
    }
    return result;
}

/// <summary>
/// The temp table is emptied and refilled on each call, so the SQL that follows sees exactly this
/// map; INSERT OR REPLACE keeps the last pair for a repeated duplicate id.
/// </summary>
static void LoadTwinMap(SqliteConnection c, IDictionary<string, string> map) {
    Exec(c, "CREATE TEMP TABLE IF NOT EXISTS symtwins(dup TEXT PRIMARY KEY, twin TEXT NOT NULL);");
    Exec(c, "DELETE FROM temp.symtwins;");
    foreach (KeyValuePair<string, string> pair in map)
        ExecParam(c, "INSERT OR REPLACE INTO temp.symtwins(dup,twin) VALUES($d,$w);", new[] { "$d", pair.Key, "$w", pair.Value });
}

/// <summary>
/// Counts the places that still name a duplicate. A row is counted once for each column whose whole
/// value equals a duplicate id, and again if it is a key/value row matching in the second query, so
/// the total can exceed the number of rows. An empty or null map returns 0 without touching the
/// temp table.
/// </summary>
internal static int CountTwinRefs(SqliteConnection c, string schema, IDictionary<string, string> map) {
    if (map == null || map.Count == 0) return 0;
    LoadTwinMap(c, map);
    int count = 0;
    foreach (KeyValuePair<string, List<string>> table in TwinTablesOf(c, schema)) {
        foreach (string column in table.Value) {
            string sql = "SELECT COUNT(*) FROM " + schema + "." + Ident(table.Key) + " WHERE " + Ident(column) + " IN (SELECT dup FROM temp.symtwins);";
            int n;
            if (int.TryParse(ScalarText(c, sql), out n)) count += n;
        }
        if (table.Value.Contains("key") && table.Value.Contains("value")) {
            // Key/value tables are also searched for a duplicate id inside a key or a value.
            // Values equal to the id are left out here because the column loop already counted
            // them, and the row holding the twin map itself is skipped.
            string sql = "SELECT COUNT(*) FROM " + schema + "." + Ident(table.Key) + " WHERE key <> '" + HatchTwinsKey + "' AND EXISTS (SELECT 1 FROM temp.symtwins m WHERE instr(key, m.dup) > 0 OR (instr(value, m.dup) > 0 AND value <> m.dup));";
            int n;
            if (int.TryParse(ScalarText(c, sql), out n)) count += n;
        }
    }
    return count;
}

internal static int RemoveHatchTwins(SqliteConnection c, string schema, IDictionary<string, string> map, IDictionary<string, string> twinNames) {
    // Works on the normalised map, so the temp table and the loops below see the same pairs.
    map = SymbolNames.NormalizeTwins(map);
    if (map.Count == 0) return 0;
    bool isProj = schema == "proj";
    string symTable = isProj ? "job_symbols" : "category_symbols";
    LoadTwinMap(c, map);

    foreach (KeyValuePair<string, List<string>> table in TwinTablesOf(c, schema)) {
        // The symbol table itself is left to the last loop, which decides per row whether to
        // delete or re-id it.
        if (string.Equals(table.Key, symTable, StringComparison.OrdinalIgnoreCase)) continue;
        string qualified = schema + "." + Ident(table.Key);
        foreach (string column in table.Value) {
            string col = Ident(column);
            // Every column equal to a duplicate id is pointed at its twin. OR IGNORE skips rows
            // where that would break a uniqueness constraint, and the DELETE that follows drops
            // whatever still names the duplicate, so no row is left with it.
            Exec(c, "UPDATE OR IGNORE " + qualified + " SET " + col + " = (SELECT twin FROM temp.symtwins WHERE dup = " + Ident(table.Key) + "." + col + ") WHERE " + col + " IN (SELECT dup FROM temp.symtwins);");
            Exec(c, "DELETE FROM " + qualified + " WHERE " + col + " IN (SELECT dup FROM temp.symtwins);");
        }
        if (table.Value.Contains("key") && table.Value.Contains("value")) {
            foreach (KeyValuePair<string, string> pair in map) {
                // Inside key/value rows the id is replaced as a substring. The twin-map row is
                // spared so the stored mapping keeps naming its duplicates.
                ExecParam(c, "UPDATE " + qualified + " SET value = replace(value, $d, $w) WHERE instr(value, $d) > 0 AND key <> $x;", new[] { "$d", pair.Key, "$w", pair.Value, "$x", HatchTwinsKey });
                ExecParam(c, "UPDATE OR IGNORE " + qualified + " SET key = replace(key, $d, $w) WHERE instr(key, $d) > 0;", new[] { "$d", pair.Key, "$w", pair.Value });
                // Keys that could not be renamed because the twin's key already exists are
                // deleted, leaving the existing twin entry.
                ExecParam(c, "DELETE FROM " + qualified + " WHERE instr(key, $d) > 0;", new[] { "$d", pair.Key });
            }
        }
    }

    int removed = 0;
    foreach (KeyValuePair<string, string> pair in map) {
        // In the library the duplicate row is simply deleted, and only counted when it existed.
        if (!isProj) {
            if (ScalarTextParam(c, "SELECT id FROM main.category_symbols WHERE id=$d;", "$d", pair.Key) != null) {
                ExecParam(c, "DELETE FROM main.category_symbols WHERE id=$d;", new[] { "$d", pair.Key });
                removed++;
            }
            continue;
        }
        string dupName;
        try {
            dupName = ScalarTextParam(c, "SELECT name FROM proj.job_symbols WHERE id=$d;", "$d", pair.Key);
        } catch (Exception ex) when (NoSuchThing(ex)) {
            // A project without a job_symbols table stops here with what was removed so far.
            return removed;
        }
        if (dupName == null) continue;
        // If the project already holds the twin, the duplicate row goes. Otherwise the row is
        // re-identified as the twin under a name taken from twinNames, then the library row, then
        // HatchPlainName, then its own name.
        if (ScalarTextParam(c, "SELECT id FROM proj.job_symbols WHERE id=$w;", "$w", pair.Value) != null) {
            ExecParam(c, "DELETE FROM proj.job_symbols WHERE id=$d;", new[] { "$d", pair.Key });
        } else {
            string name = null;
            if (twinNames != null) twinNames.TryGetValue(pair.Value, out name);
            if (string.IsNullOrEmpty(name)) name = ScalarTextParam(c, "SELECT name FROM main.category_symbols WHERE id=$w;", "$w", pair.Value);
            if (string.IsNullOrEmpty(name)) name = SymbolNames.HatchPlainName(dupName, null) ?? dupName;
            ExecParam(c, "UPDATE proj.job_symbols SET id=$w, name=$n WHERE id=$d;", new[] { "$w", pair.Value, "$n", name, "$d", pair.Key });
        }
        removed++;
    }
    return removed;
}

/// <summary>
/// Thumb paths are de-duplicated case-insensitively and empty ones skipped. A picture is only
/// deleted when no library symbol still names it and the file exists; relative paths are resolved
/// under libRoot with '/' turned into '\'.
/// </summary>
internal static int DeleteOrphanThumbs(SqliteConnection c, string libRoot, IEnumerable<string> thumbs) {
    int deleted = 0;
    if (string.IsNullOrEmpty(libRoot)) return 0;
    foreach (string thumb in (thumbs ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase)) {
        try {
            if (ScalarTextParam(c, "SELECT id FROM main.category_symbols WHERE thumb_path=$t LIMIT 1;", "$t", thumb) != null) continue;
            string path = Path.IsPathRooted(thumb) ? thumb : Path.Combine(libRoot, thumb.Replace('/', '\\'));
            if (!File.Exists(path)) continue;
            File.Delete(path);
            deleted++;
        } catch (Exception ex) {
            // A failure on one picture is noted and the loop goes on with the rest.
            CoreFault.Note("Db.DeleteOrphanThumbs — a removed duplicate hatch's picture stays on disk (harmless)", ex);
        }
    }
    return deleted;
}

internal static int RemoveLibraryHatchTwins(SqliteConnection c, IList<SymbolNames.HatchTwin> twins) {
    if (twins == null || twins.Count == 0) return 0;
    // A case-insensitive map in which a later HatchTwin with the same DupId overrides an earlier
    // one.
    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (SymbolNames.HatchTwin twin in twins) map[twin.DupId] = twin.TwinId;
    int removed = RemoveHatchTwins(c, "main", map, null);
    Dictionary<string, string> kept = KeptHatchTwins(c);
    // The new pairs are merged over the stored map, so earlier decisions are kept and re-stated
    // ones are replaced.
    foreach (KeyValuePair<string, string> pair in map) kept[pair.Key] = pair.Value;
    ExecParam(c, "INSERT INTO main.settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", HatchTwinsKey, "$v", SymbolNames.TwinsText(kept) });
    // The cache is cleared after the settings write so HatchTwinOf reloads the merged map.
    ForgetHatchTwins();
    return removed;
}

/// <summary>
/// Returns how many rename statements ran, not how many rows changed; a null plan does nothing.
/// </summary>
internal static int ApplySymbolNames(SqliteConnection c, string symTable, SymbolNames.Plan plan) {
    int renamed = 0;
    if (plan == null) return 0;
    foreach (SymbolNames.Rename rename in plan.Renames) {
        ExecParam(c, RenameSql(symTable), new[] { "$n", rename.To, "$i", rename.Id });
        renamed++;
    }
    return renamed;
}

internal static int ApplyCalloutNames(SqliteConnection c, IEnumerable<SymbolNames.CobChange> changes) {
    int renamed = 0;
    foreach (SymbolNames.CobChange change in changes ?? Enumerable.Empty<SymbolNames.CobChange>()) {
        // Only changes flagged Renamed touch the database; file moves are left to
        // MoveCalloutFiles.
        if (!change.Renamed) continue;
        ExecParam(c, "UPDATE main.callout_blocks SET name=$n WHERE id=$i;", new[] { "$n", change.ToName, "$i", change.Id });
        renamed++;
    }
    return renamed;
}

internal static string LibraryNamesStep(SqliteConnection c, IList<SymbolNames.HatchTwin> twins, List<SymbolNames.CobChange> cobs) {
    // Twins are removed before planning so the name plan is built from the rows that remain.
    int removed = RemoveLibraryHatchTwins(c, twins);
    SymbolNames.Plan plan = PlanSymbolsOn(c, MainSyms, new[] { MainShelves }, null);
    int symbols = ApplySymbolNames(c, MainSyms, plan);
    int bubbles = ApplyCalloutNames(c, cobs);
    return SymbolNamesSaid(symbols, bubbles, plan, removed);
}

/// <summary>
/// Builds a summary joined with " · ", e.g. removed 1 and symbols 3 gives "1 duplicated hatch entry
/// removed, … · 3 symbol name(s) now read …"; nothing to report gives "".
/// </summary>
internal static string SymbolNamesSaid(int symbols, int bubbles, SymbolNames.Plan plan, int removed = 0) {
    var parts = new List<string>();
    if (removed > 0)
        parts.Add(removed + " duplicated hatch entr" + (removed == 1 ? "y" : "ies") + " removed, everything that named one moved to its twin");
    if (symbols > 0)
        parts.Add(symbols + " symbol name(s) now read their shelf's word and code's number");
    if (bubbles > 0)
        parts.Add(bubbles + " bubble(s) named by their shape");
    if (plan != null && plan.KeptHatches.Count > 0)
        parts.Add(plan.KeptHatches.Count + " hatch entr" + (plan.KeptHatches.Count == 1 ? "y keeps" : "ies keep") + " its \" (n)\" because the shelf already holds the plain name (first: " + plan.KeptHatches[0] + ")");
    if (plan != null && plan.Left.Count > 0)
        parts.Add(plan.Left.Count + " left as they were (first: " + plan.Left[0] + ")");
    return string.Join(" · ", parts);
}

/// <summary>
/// The return value is the number of files held back (target exists, file in use, or an IO/access
/// error), and moved counts the files renamed. An empty root returns 0 with nothing done.
/// </summary>
internal static int MoveCalloutFiles(SqliteConnection c, string libRoot, out int moved) {
    moved = 0;
    int held = 0;
    if (string.IsNullOrEmpty(libRoot)) return 0;
    foreach (SymbolNames.CobChange change in PlanCalloutsOn(c, libRoot)) {
        if (!change.Moved) continue;
        string from = Path.Combine(libRoot, change.FromSource.Replace('/', '\\'));
        string to = Path.Combine(libRoot, change.ToSource.Replace('/', '\\'));
        try {
            // A source file that is not on disk is skipped without being counted as held.
            if (!File.Exists(from)) continue;
            if (File.Exists(to)) { held++; continue; }
            bool busy;
            try {
                busy = SafeDwg.HeldElsewhere(from);
            } catch {
                // If the in-use check itself fails, the file is treated as in use rather than
                // moved.
                busy = true;
            }
            if (busy) { held++; continue; }
            File.Move(from, to);
            try {
                ExecParam(c, "UPDATE main.callout_blocks SET source_path=$s WHERE id=$i;", new[] { "$s", change.ToSource, "$i", change.Id });
            } catch {
                // When recording the new path fails, the file is moved back so disk and database
                // agree. The error is then rethrown, and only IO or access errors are caught below
                // as held.
                try { File.Move(to, from); } catch { }
                throw;
            }
            moved++;
        } catch (IOException) {
            held++;
        } catch (UnauthorizedAccessException) {
            held++;
        }
    }
    return held;
}

static void CalloutFilesByCodeOnce(SqliteConnection c) {
    try {
        if (ScalarText(c, "SELECT value FROM settings WHERE key='" + CalloutFilesMarker + "';") == "1") return;
        string libRoot = MigLibraryRoot(c);
        // No usable library root returns without setting the marker, so the step runs again next
        // load.
        if (libRoot == null) return;
        int moved;
        int held = MoveCalloutFiles(c, libRoot, out moved);
        if (moved > 0)
            CoreFault.Act("library › " + moved + " callout bubble file(s) renamed by code (LS-CALL-00n), their ids unchanged (v140)");
        // The marker is only written when nothing was held back, so held files are retried on a
        // later load.
        if (held == 0)
            ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,'1') ON CONFLICT(key) DO UPDATE SET value='1';", new[] { "$k", CalloutFilesMarker });
        else
            CoreFault.Note("Db.CalloutFilesByCodeOnce — " + held + " callout bubble file(s) are open elsewhere and keep their old file name until the next load", null);
    } catch (Exception ex) {
        CoreFault.Note("Db.CalloutFilesByCodeOnce — the bubbles' files were not renamed by code; tried again next load", ex);
    }
}

internal static void SymbolNamesOnce(string pid) {
    try {
        // The marker is written only after RenameProjectSymbols returns without throwing, so a
        // failure leaves it unset and the rename is tried on the next open.
        if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, SymbolNamesMarker) == "1") return;
        string said = RenameProjectSymbols(pid);
        SetProjectMeta(pid, SymbolNamesMarker, "1");
        if (!string.IsNullOrEmpty(said))
            CoreFault.Act("project › " + said + " (once; the project file was copied onto Before a Change first, v141)");
    } catch (Exception ex) {
        CoreFault.Note("Db.SymbolNamesOnce — the project's symbol copies kept their old names; tried again next open", ex);
    }
}

internal static string RenameProjectSymbols(string pid) {
    // Runs only for the project that is currently in scope; any other id, or no scope, returns "".
    if (ScopeId().Length == 0 || !string.Equals(ScopeId(), pid, StringComparison.Ordinal)) return "";
    EnsureCreated();
    using (SqliteConnection c = Open()) {
        // The backup delegate reports success when CopyBeforeShelfKinds returns a non-null result.
        string said = RenameProjectSymbolsOn(c, () => CopyBeforeShelfKinds(c, "proj", ProjectWords(pid) + " Before Symbol Names", ProjectExt(pid)) != null);
        // Job copies and library listeners are only refreshed when the summary is non-empty.
        if (said.Length > 0) {
            InvalidateJobCopies();
            LibraryChanged();
        }
        return said;
    }
}

internal static string RenameProjectSymbolsOn(SqliteConnection c, Func<bool> backup) {
    Dictionary<string, string> twins = KeptHatchTwins(c);
    // Known library hatches are the stored twin targets plus every library symbol of kind 'hatch';
    // project hatches are matched against this set.
    var libraryHatches = new HashSet<string>(twins.Values, StringComparer.OrdinalIgnoreCase);
    try {
        using (SqliteCommand cmd = c.CreateCommand()) {
            cmd.CommandText = "SELECT id FROM main.category_symbols WHERE kind='hatch';";
            using (SqliteDataReader r = cmd.ExecuteReader()) {
                while (r.Read()) {
                    if (!r.IsDBNull(0)) libraryHatches.Add(r.GetString(0));
                }
            }
        }
    } catch (Exception ex) when (NoSuchThing(ex)) {
    }

    var twinNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (SymbolNames.HatchTwin twin in PlanHatchTwinsOn(c, ProjSyms, new[] { ProjShelves, MainShelves }, libraryHatches)) {
        // A duplicate already in the stored map keeps its stored twin; new ones are added, and
        // twinNames records the name each twin should carry.
        if (!twins.ContainsKey(twin.DupId)) twins[twin.DupId] = twin.TwinId;
        twinNames[twin.TwinId] = twin.TwinName;
    }
    twins = SymbolNames.NormalizeTwins(twins);
    int refs = CountTwinRefs(c, "proj", twins);
    SymbolNames.Plan plan = PlanSymbolsOn(c, ProjSyms, new[] { ProjShelves, MainShelves }, MainSyms);
    // Nothing to redirect and nothing to rename returns before any backup or write.
    if (refs == 0 && plan.Renames.Count == 0) return "";
    // The backup is taken before the transaction, and a failed one aborts with IOException before
    // anything is changed.
    if (backup != null && !backup())
        throw new IOException("the project file could not be copied onto Before a Change, so its symbols kept their names");

    int removed = 0;
    int renamed;
    // IMMEDIATE takes the write lock at the start, so the reads and writes below see no
    // interleaved writer.
    Exec(c, "BEGIN IMMEDIATE;");
    try {
        if (refs > 0) removed = RemoveHatchTwins(c, "proj", twins, twinNames);
        // The plan is rebuilt inside the transaction because removing twins may have deleted or
        // re-identified the rows the first plan saw.
        plan = PlanSymbolsOn(c, ProjSyms, new[] { ProjShelves, MainShelves }, MainSyms);
        renamed = ApplySymbolNames(c, ProjSyms, plan);
        Exec(c, "COMMIT;");
    } catch {
        // Any failure rolls back every change in the transaction; a failed rollback is ignored so
        // the original error is the one rethrown.
        try { Exec(c, "ROLLBACK;"); } catch { }
        throw;
    }
    return SymbolNamesSaid(renamed, 0, plan, removed);
}

/// <summary>
/// Runs the job title-block DDL on whatever connection is passed, with no caching, so it runs on
/// every call.
/// </summary>
internal static void EnsureTitleBlockTable(SqliteConnection fileConn) {
    using (SqliteCommand cmd = fileConn.CreateCommand()) {
        cmd.CommandText = TbJobDdl;
        cmd.ExecuteNonQuery();
    }
}

static void TbEnsureShelf(SqliteConnection c) {
    // The static flag is set only after the DDL succeeds. It is process-wide, so once it runs on
    // one connection the step is skipped for every later connection.
    if (_tbShelfMade) return;
    using (SqliteCommand cmd = c.CreateCommand()) {
        cmd.CommandText = TbShelfDdl;
        cmd.ExecuteNonQuery();
    }
    _tbShelfMade = true;
}

static bool TbHasJob() {
    try {
        // Any failure reading the scope is reported as "no job".
        return ScopeId().Length > 0;
    } catch {
        return false;
    }
}
}
}
