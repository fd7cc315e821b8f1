/*
 * Keeps a per-drawing cache of scan results in SQLite and a project's list of registered drawings,
 * and also stores a revision's reply folder. The cache has one scan record per drawing path, plus
 * count lines keyed by path and item key, plus style rows. Saving a scan rewrites all three tables
 * for one path inside a single IMMEDIATE transaction, while marking a failed scan changes only the
 * scan record. When the cache lacks newer columns, writes fall back one column at a time. Reads
 * also fall back: the count reader drops the pieces columns on retry, then fetches each optional
 * text column in its own query and joins it back by path and item key.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        //  ── The folder a revision's reply goes out from ────
        public static void SetRevisionReplyDir(string revisionId, string dir)
        {
            // A null or empty id writes nothing. A null dir is stored as an empty string, and an
            // id that matches no revision updates zero rows without raising an error.
            if (string.IsNullOrEmpty(revisionId)) return;
            EnsureCreated();
            using (var c = Open())
                ExecParam(c, "UPDATE project_revisions SET reply_dir=$d WHERE id=$i;",
                          "$d", dir ?? "", "$i", revisionId);
        }

        //  ── Registered drawings ────
        // Project-scoped: project_drawings carries project_id, so
        // removing a row only touches the given project's list; the
        // drawing's count/scan/style caches are cleared with it.
        public static void RemoveProjectDrawing(string projectId, string path)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(projectId)) return;
            // The stored current project decides the route. A missing setting becomes an empty
            // string, which cannot equal projectId here, because empty ids have already returned
            // above.
            var active = GetSetting(CurrentProjectKey) ?? "";
            // The loaded project goes through the usual connection;
            // any other project's un-tagging goes to that project's
            // own file.
            if (string.Equals(projectId, active, StringComparison.Ordinal))
            {
                using (var c = Open())
                {
                    // Only this project's registration row for this path is deleted. A null path
                    // is matched as an empty string, both here and in the cache deletes.
                    ExecParam(c, "DELETE FROM project_drawings WHERE project_id=$p AND path=$f;",
                              "$p", projectId, "$f", path ?? "");
                    // The three cache deletes match on path alone, not on project, and they run
                    // outside any transaction. The first one that fails stops the rest of this
                    // block, and the failure is swallowed, so the registration row deleted above
                    // stays deleted.
                    try
                    {
                        ExecParam(c, "DELETE FROM drawing_scans WHERE path=$f;", "$f", path ?? "");
                        ExecParam(c, "DELETE FROM drawing_counts WHERE path=$f;", "$f", path ?? "");
                        ExecParam(c, "DELETE FROM drawing_styles WHERE path=$f;", "$f", path ?? "");
                    }
                    catch { }
                }
                // Runs only once the connection's using block has closed, and runs even when a
                // cache delete failed.
                TouchProject(projectId, "register");
                return;
            }
            // Any other project is reached through its own database file. If no file is known or
            // it is not on disk, the method returns without deleting anything and without calling
            // TouchProject.
            var f = ProjectFileOf(projectId);
            if (string.IsNullOrEmpty(f) || !System.IO.File.Exists(f)) return;
            // Every failure in this block is swallowed, including failure to open the other
            // project's file, and TouchProject below still runs.
            try
            {
                // With Pooling=False, disposing the connection closes the file rather than parking
                // it in a pool. Default Timeout=3 bounds each command at three seconds.
                using (var c = new SqliteConnection(
                    "Data Source=" + f + ";Default Timeout=3;Pooling=False"))
                {
                    // This connection is built by hand here rather than obtained from Open(), so
                    // it has to be opened before the first ExecParam uses it.
                    c.Open();
                    // These are the same four deletes as in the loaded-project branch, run against
                    // the other project's file, with the same swallow around the cache deletes.
                    ExecParam(c, "DELETE FROM project_drawings WHERE project_id=$p AND path=$f;",
                              "$p", projectId, "$f", path ?? "");
                    try
                    {
                        ExecParam(c, "DELETE FROM drawing_scans WHERE path=$f;",  "$f", path ?? "");
                        ExecParam(c, "DELETE FROM drawing_counts WHERE path=$f;", "$f", path ?? "");
                        ExecParam(c, "DELETE FROM drawing_styles WHERE path=$f;", "$f", path ?? "");
                    }
                    catch { }
                }
            }
            catch { }
            TouchProject(projectId, "register");
        }


        /// <summary>
        /// Replaces everything cached for one drawing: it upserts the scan record as ok, then
        /// deletes and reinserts the drawing's style rows and count lines. A null rows or styles
        /// list still clears the old rows and leaves none. Area, length and piece counts are bound
        /// with the invariant culture, so an area of 2.5 is stored as "2.5" even under a culture
        /// that writes "2,5". Those values are parsed back with the same culture when the counts
        /// are read.
        /// </summary>
        public static void SaveDrawingScan(string path, string mtime, long size,
                                           List<DrawingCountRow> rows,
                                           List<DrawingStyleRow> styles = null)
        {
            // An empty path returns before anything is opened. A refused write permission on the
            // next check also returns quietly, with nothing changed.
            if (string.IsNullOrEmpty(path)) return;
            EnsureCreated();
            if (!MayWriteProject("a drawing's counts (drawing_scans)")) return; // a viewer can't write
            // One connection carries the whole save, so the BEGIN below and every statement after
            // it share one transaction.
            using (var c = Open())
            {
                // One save is one writer's read-modify-write of this
                // drawing's count+scan+style rows. Holding IMMEDIATE
                // serializes whole saves; any failure rolls the save
                // back as a whole.
                Exec(c, "BEGIN IMMEDIATE;");
                // Everything up to COMMIT belongs to that transaction. Any exception not caught by
                // an inner handler reaches the catch at the end, which rolls back and rethrows.
                try
                {
                // The upsert keeps one scan row per path. A first scan inserts it; a rescan
                // overwrites mtime, size and scan time and resets ok to 1 and the note to empty,
                // which clears an earlier failure written by MarkDrawingScan.
                ExecParam(c,
                    @"INSERT INTO drawing_scans(path,file_mtime,file_size,
                                     scanned_utc,ok,note)
                                   VALUES($f,$m,$s,$u,1,'')
                                   ON CONFLICT(path) DO UPDATE SET
                                     file_mtime=$m, file_size=$s, scanned_utc=$u,
                                     ok=1, note='';",
                    "$f", path, "$m", mtime ?? "", "$s", size.ToString(),
                    "$u", Core.Iso.Second(DateTime.UtcNow));

                // Old count lines are deleted before any new ones go in, so the drawing never
                // holds both sets at once. With rows null, the drawing is left with no count
                // lines.
                ExecParam(c, "DELETE FROM drawing_counts WHERE path=$f;", "$f", path);
                // Styles are guarded on their own. A failing delete or insert is swallowed inside
                // the transaction, so styles inserted before the failing one remain and the counts
                // still save.
                try
                {
                    ExecParam(c, "DELETE FROM drawing_styles WHERE path=$f;", "$f", path);
                    // A null styles list inserts nothing after the delete. Each style's N is bound
                    // as its integer text.
                    if (styles != null)
                        foreach (var r in styles)
                            ExecParam(c, @"INSERT INTO drawing_styles
                                                 (path,item_key,kind,value,n)
                                               VALUES($f,$k,$d,$v,$n);",
                                      "$f", path, "$k", r.ItemKey ?? "", "$d", r.Kind ?? "",
                                      "$v", r.Value ?? "", "$n", r.N.ToString());
                }
                catch { }
                if (rows != null)
                {
                    // A cache that predates the new columns has no
                    // pieces / pieces_colour / pieces_by / plant_beds /
                    // strip / pieces_size / hosts / furn_bill columns —
                    // degrade to the columns that are there.
                    bool wide = true, colored = true, expanded = true, planted = true,
                         woven = true, sized = true,
                         perhost = true, furnbilled = true;
                    // The fallback flags are declared outside the loop. Once one row shows a
                    // column is missing, later rows skip that column instead of failing on it
                    // again. Each flag starts true, and only a SqliteException turns it off.
                    foreach (var r in rows)
                    {
                        // The parameters shared by both insert shapes.
                        var common = new List<string>
                        {
                            "$f", path, "$k", r.ItemKey ?? "", "$n", r.Name ?? "",
                            "$i", r.ItemId ?? "", "$v", r.VariantKey ?? "",
                            "$c", r.Category ?? "", "$un", r.Units ?? "",
                            "$rg", r.Registered ? "1" : "0",
                            "$q", r.Qty.ToString(),
                            "$a", r.AreaM2.ToString(CultureInfo.InvariantCulture),
                            "$l", r.LenM.ToString(CultureInfo.InvariantCulture),
                            "$h", r.Handles ?? ""
                        };
                        // The wide insert adds the three pieces columns. When it succeeds, the
                        // optional text columns are filled by separate UPDATEs on the row just
                        // inserted, and continue skips the narrow insert.
                        if (wide)
                        {
                            try
                            {
                                // This is a copy of common, so appending the pieces parameters
                                // leaves common untouched for the narrow fallback.
                                var p = new List<string>(common)
                                {
                                    "$p", r.Pieces.ToString(CultureInfo.InvariantCulture),
                                    "$pc", r.PiecesCut.ToString(CultureInfo.InvariantCulture),
                                    "$pe", r.PiecesEst ? "1" : "0"
                                };
                                ExecParam(c, @"INSERT INTO drawing_counts(path,item_key,name,
                                                     variant_key,category,units,registered,
                                                     qty,area_m2,len_m,handles,item_id,pieces,pieces_cut,pieces_est)
                                                   VALUES($f,$k,$n,$v,$c,$un,$rg,$q,$a,$l,$h,$i,$p,$pc,$pe);",
                                          p.ToArray());
                                // Each optional column is written only when its value is non-empty
                                // and its flag is still on. The UPDATE matches on path and
                                // item_key, the same pair the row was inserted with.
                                if (colored && !string.IsNullOrEmpty(r.PiecesColour))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET pieces_colour=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.PiecesColour, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { colored = false; }
                                }
                                if (expanded && !string.IsNullOrEmpty(r.PiecesBy))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET pieces_by=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.PiecesBy, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { expanded = false; }
                                }
                                if (planted && !string.IsNullOrEmpty(r.PlantBeds))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET plant_beds=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.PlantBeds, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { planted = false; }
                                }
                                if (woven && !string.IsNullOrEmpty(r.Strip))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET strip=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.Strip, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { woven = false; }
                                }
                                // The "runs in these beds" detail; older caches
                                // lack the column and skip it.
                                if (!string.IsNullOrEmpty(r.InBeds))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET in_beds=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.InBeds, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { }
                                }
                                if (!string.IsNullOrEmpty(r.RunBill))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET run_bill=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.RunBill, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { }
                                }
                                // pieces_size, hosts and furn_bill follow the same flag pattern as
                                // colour, pieces_by, plant_beds and strip above.
                                if (sized && !string.IsNullOrEmpty(r.PiecesSize))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET pieces_size=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.PiecesSize, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { sized = false; }
                                }
                                if (perhost && !string.IsNullOrEmpty(r.Hosts))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET hosts=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.Hosts, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { perhost = false; }
                                }
                                if (furnbilled && !string.IsNullOrEmpty(r.FurnBill))
                                {
                                    try
                                    {
                                        ExecParam(c, "UPDATE drawing_counts SET furn_bill=$b WHERE path=$f AND item_key=$k;",
                                                  "$b", r.FurnBill, "$f", path, "$k", r.ItemKey ?? "");
                                    }
                                    catch (SqliteException) { furnbilled = false; }
                                }
                                // The row is finished here. Execution reaches the narrow insert
                                // below only when wide was already off or has just been turned
                                // off.
                                continue;
                            }
                            catch (SqliteException ex) when (ex.Message.IndexOf("pieces", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Only an error whose message mentions "pieces" lands here, such
                                // as a missing pieces column; any other error goes to the outer
                                // rollback. The failed insert adds no row. wide stays off for the
                                // rest of this save, and this row falls through to the narrow
                                // insert.
                                wide = false;   // cache not migrated yet
                            }
                        }
                        // The narrow insert writes the twelve base columns only. Pieces and every
                        // optional text column are left unset for this row.
                        ExecParam(c, @"INSERT INTO drawing_counts(path,item_key,name,
                                             variant_key,category,units,registered,
                                             qty,area_m2,len_m,handles,item_id)
                                           VALUES($f,$k,$n,$v,$c,$un,$rg,$q,$a,$l,$h,$i);",
                                  common.ToArray());
                    }
                }
                    // COMMIT runs only after every count row has gone in. The scan record, counts
                    // and styles therefore become visible together.
                    Exec(c, "COMMIT;");
                }
                catch
                {
                    // A failing ROLLBACK is swallowed, so the caller receives the exception that
                    // stopped the save, not the rollback's.
                    try { Exec(c, "ROLLBACK;"); } catch { }
                    throw;
                }
            }
        }

        // A scan that finished with nothing readable in the drawing.
        // Records ok=0 with a reason but leaves any previous counts
        // alone, so the browser can show why instead of a blank.
        public static void MarkDrawingScan(string path, string note)
        {
            if (string.IsNullOrEmpty(path)) return;
            EnsureCreated();
            if (!MayWriteProject("a drawing's counts (drawing_scans)")) return;
            // A first failed scan inserts a row with an empty mtime and zero size. An existing row
            // keeps its mtime and size, and only its scan time, ok flag and note change. A null
            // note is stored as an empty string.
            using (var c = Open())
                ExecParam(c,
                    @"INSERT INTO drawing_scans(path,file_mtime,file_size,
                                 scanned_utc,ok,note)
                               VALUES($f,'',0,$u,0,$n)
                               ON CONFLICT(path) DO UPDATE SET
                                 scanned_utc=$u, ok=0, note=$n;",
                    "$f", path, "$n", note ?? "",
                    "$u", Core.Iso.Second(DateTime.UtcNow));
        }

        /// <summary>
        /// Returns every scan record, with no path filter.
        /// </summary>
        public static List<DrawingScanInfo> GetDrawingScans()
        {
            EnsureCreated();
            var l = new List<DrawingScanInfo>();
            // Any failure, including a missing table, is swallowed, and the method returns the
            // rows read before it, possibly none.
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // COALESCE turns a NULL note into an empty string. The other columns come back
                    // as stored.
                    cmd.CommandText = @"SELECT path,file_mtime,file_size,scanned_utc,ok,
                                          COALESCE(note,'') FROM drawing_scans;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // A size that does not parse as a long stays 0. Ok is true only when
                            // column 4 equals "1", so any other stored value reads as a failed
                            // scan.
                            long sz; long.TryParse(S(r, 2), out sz);
                            l.Add(new DrawingScanInfo
                            {
                                Path = S(r, 0), Mtime = S(r, 1), Size = sz,
                                ScannedUtc = S(r, 3), Ok = S(r, 4) == "1", Note = S(r, 5)
                            });
                        }
                }
            }
            catch { }
            return l;
        }

        //  ── external appearance, per drawing ────
        // A null path reads the styles of every drawing.
        public static List<DrawingStyleRow> GetDrawingStyles(string path)
        {
            EnsureCreated();
            var l = new List<DrawingStyleRow>();
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // The WHERE clause and its parameter are added together. A null path builds a
                    // query with no $f and reads every drawing, while an empty-string path filters
                    // to rows whose path is empty.
                    cmd.CommandText = @"SELECT path,item_key,kind,value,n
                                        FROM drawing_styles" + (path != null ? " WHERE path=$f;" : ";");
                    if (path != null) cmd.Parameters.AddWithValue("$f", path);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            // A count that does not parse as an int becomes 0.
                            int n; int.TryParse(S(r, 4), out n);
                            l.Add(new DrawingStyleRow
                            {
                                Path = S(r, 0), ItemKey = S(r, 1),
                                Kind = S(r, 2), Value = S(r, 3), N = n
                            });
                        }
                }
            }
            catch { }
            // This line is reached after a swallowed failure too, returning whatever rows had been
            // read.
            return l;
        }

        /// <summary>
        /// Reads count lines for one path, or for every drawing when path is null, in two stages.
        /// First comes a base query, retried without the pieces columns if needed. Then one small
        /// query per optional text column is joined back onto the rows by path and item key. Unlike
        /// the other readers here, a failure is not swallowed: it is noted and rethrown as
        /// InvalidOperationException.
        /// </summary>
        public static List<DrawingCountRow> GetDrawingCounts(string path)
        {
            EnsureCreated();
            var l = new List<DrawingCountRow>();
            try
            {
                using (var c = Open())
                {
                    // The pieces columns may be missing from a cache that
                    // predates them: the first read asks for them, and a
                    // rejection naming them retries with the old columns.
                    bool wide = true;
                    // The loop makes at most two passes. Pass 0 asks for the pieces columns; if it
                    // fails with a message mentioning pieces, pass 1 runs without them.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        try
                        {
                            l.Clear();   // never let a rejected first read leave garbage
                            using (var cmd = c.CreateCommand())
                            {
                                // A wide read returns 15 columns, indexes 0 to 14. A narrow read
                                // stops at index 11, so indexes 12 to 14 are read only while wide
                                // is true.
                                cmd.CommandText =
                                    @"SELECT path,item_key,name,variant_key,category,
                                                      units,registered,qty,area_m2,len_m,
                                                      COALESCE(handles,''), COALESCE(item_id,'')"
                                    + (wide ? ", COALESCE(pieces,0), COALESCE(pieces_cut,0), COALESCE(pieces_est,0)" : "") + @"
                                                    FROM drawing_counts"
                                    + (path != null ? " WHERE path=$f;" : ";");
                                if (path != null) cmd.Parameters.AddWithValue("$f", path);
                                using (var r = cmd.ExecuteReader())
                                    while (r.Read())
                                    {
                                        // Unparseable numbers become 0. Area and length are parsed
                                        // with the invariant culture to match how SaveDrawingScan
                                        // wrote them, so "2.5" reads back as 2.5 in any locale.
                                        int q; int.TryParse(S(r, 7), out q);
                                        double a; double.TryParse(S(r, 8), NumberStyles.Any,
                                            CultureInfo.InvariantCulture, out a);
                                        double len; double.TryParse(S(r, 9), NumberStyles.Any,
                                            CultureInfo.InvariantCulture, out len);
                                        // On a narrow read, pieces and cut stay 0, and PiecesEst
                                        // is false because of the wide check.
                                        long pieces = 0, cut = 0;
                                        if (wide)
                                        {
                                            long.TryParse(S(r, 12), out pieces);
                                            long.TryParse(S(r, 13), out cut);
                                        }
                                        l.Add(new DrawingCountRow
                                        {
                                            Path = S(r, 0), ItemKey = S(r, 1), Name = S(r, 2),
                                            VariantKey = S(r, 3), Category = S(r, 4), Units = S(r, 5),
                                            Registered = S(r, 6) == "1", Qty = q,
                                            AreaM2 = a, LenM = len, Handles = S(r, 10), ItemId = S(r, 11),
                                            Pieces = pieces, PiecesCut = cut, PiecesEst = wide && S(r, 14) == "1"
                                        });
                                    }
                            }
                            // break skips the second pass once a read completes, so a wide read
                            // that worked is never repeated.
                            break;
                        }
                        catch (SqliteException ex) when (wide && ex.Message.IndexOf("pieces", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The filter requires wide to still be true. A failure on the narrow
                            // pass, or any error not mentioning pieces, therefore goes to the
                            // outer catch.
                            wide = false;   // cache not migrated yet — degrade to the old columns
                        }
                    }
                    // The colour of the pieces. A separate query (and a
                    // swallow) rather than more columns on the one above,
                    // so an older cache that lacks pieces_colour still reads.
                    if (wide && l.Count > 0)
                    {
                        // This lookup is skipped when the list is empty, since there are no rows
                        // to attach values to, and after a narrow read. Only non-empty colours are
                        // fetched.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText =
                                    "SELECT path,item_key,pieces_colour FROM drawing_counts"
                                    + " WHERE COALESCE(pieces_colour,'')<>''"
                                    + (path != null ? " AND path=$f;" : ";");
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            // Rows with no entry in the map are left unchanged.
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string col;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out col))
                                        row.PiecesColour = col;
                                }
                        }
                        catch (SqliteException) { /* column missing: older cache */ }
                    }
                    // What the pieces are made of, per line.
                    if (wide && l.Count > 0)
                    {
                        // This follows the same pattern as the colour lookup and is also gated on
                        // wide.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText =
                                    "SELECT path,item_key,pieces_by FROM drawing_counts"
                                    + " WHERE COALESCE(pieces_by,'')<>''"
                                    + (path != null ? " AND path=$f;" : ";");
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string by;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out by))
                                        row.PiecesBy = by;
                                }
                        }
                        catch (SqliteException) { /* column missing: older cache */ }
                    }
                    // Which planting beds a count rolled up from.
                    if (l.Count > 0)
                    {
                        // This lookup is not gated on wide, so planting beds are attached even
                        // after a narrow read. A missing plant_beds column skips only this block.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText =
                                    "SELECT path,item_key,plant_beds FROM drawing_counts"
                                    + " WHERE COALESCE(plant_beds,'')<>''"
                                    + (path != null ? " AND path=$f;" : ";");
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string pb;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out pb))
                                        row.PlantBeds = pb;
                                }
                        }
                        catch (SqliteException) { /* column missing: older cache */ }
                    }
                    // The strip stamp.
                    if (l.Count > 0)
                    {
                        // The strip lookup is not gated on wide either. Its swallow covers a
                        // missing strip column.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText =
                                    "SELECT path,item_key,strip FROM drawing_counts"
                                    + " WHERE COALESCE(strip,'')<>''"
                                    + (path != null ? " AND path=$f;" : ";");
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string st;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out st))
                                        row.Strip = st;
                                }
                        }
                        catch (SqliteException) { /* column missing: older cache */ }
                    }
                    // "Runs in these beds" per count line.
                    if (l.Count > 0)
                    {
                        // Both query forms are written out whole rather than by appending the path
                        // clause, with the same effect as the blocks above.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText = path != null
                                    ? "SELECT path,item_key,in_beds FROM drawing_counts WHERE COALESCE(in_beds,'')<>'' AND path=$f;"
                                    : "SELECT path,item_key,in_beds FROM drawing_counts WHERE COALESCE(in_beds,'')<>'';";
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string v;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out v)) row.InBeds = v;
                                }
                        }
                        catch (SqliteException) { }
                    }
                    // The run bill per count line.
                    if (l.Count > 0)
                    {
                        // Like in_beds, this lookup has no wide gate, and its errors are swallowed
                        // without a note.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText = path != null
                                    ? "SELECT path,item_key,run_bill FROM drawing_counts WHERE COALESCE(run_bill,'')<>'' AND path=$f;"
                                    : "SELECT path,item_key,run_bill FROM drawing_counts WHERE COALESCE(run_bill,'')<>'';";
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string v;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out v)) row.RunBill = v;
                                }
                        }
                        catch (SqliteException) { }
                    }
                    // The pieces' size stamp.
                    if (wide && l.Count > 0)
                    {
                        // This lookup is gated on wide, like colour and pieces_by.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText =
                                    "SELECT path,item_key,pieces_size FROM drawing_counts"
                                    + " WHERE COALESCE(pieces_size,'')<>''"
                                    + (path != null ? " AND path=$f;" : ";");
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string sz;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out sz))
                                        row.PiecesSize = sz;
                                }
                        }
                        catch (SqliteException) { /* column missing: older cache */ }
                    }
                    // The per-host split of a count line.
                    if (l.Count > 0)
                    {
                        // The hosts lookup runs whenever the list is non-empty, whatever wide is.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText =
                                    "SELECT path,item_key,hosts FROM drawing_counts"
                                    + " WHERE COALESCE(hosts,'')<>''"
                                    + (path != null ? " AND path=$f;" : ";");
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string ht;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out ht))
                                        row.Hosts = ht;
                                }
                        }
                        catch (SqliteException) { /* column missing: older cache */ }
                    }
                    // The furniture billing composition.
                    if (l.Count > 0)
                    {
                        // The furn_bill lookup runs whenever the list is non-empty, and its catch
                        // covers a missing furn_bill column.
                        try
                        {
                            var map = new Dictionary<string, string>(StringComparer.Ordinal);
                            using (var cmd2 = c.CreateCommand())
                            {
                                cmd2.CommandText =
                                    "SELECT path,item_key,furn_bill FROM drawing_counts"
                                    + " WHERE COALESCE(furn_bill,'')<>''"
                                    + (path != null ? " AND path=$f;" : ";");
                                if (path != null) cmd2.Parameters.AddWithValue("$f", path);
                                using (var r2 = cmd2.ExecuteReader())
                                    while (r2.Read()) map[S(r2, 0) + "\u0001" + S(r2, 1)] = S(r2, 2);
                            }
                            if (map.Count > 0)
                                foreach (var row in l)
                                {
                                    string fb;
                                    if (map.TryGetValue(row.Path + "\u0001" + row.ItemKey, out fb))
                                        row.FurnBill = fb;
                                }
                        }
                        catch (SqliteException) { /* column missing: pre-billing cache */ }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read that fails midway must not come back as a partial
                // list that looks like a complete one. Say that the read did
                // not finish, so every caller can tell "the folder has no
                // counts" from "the counts could not be read".
                Core.Fault.Note("Db.GetDrawingCounts(" + (path ?? "every drawing")
                                + ") — the read failed after "
                                + l.Count.ToString() + " row(s); "
                                + "refusing to return them as if they were the whole count", ex);
                // The original exception is kept as the inner exception. The message names the
                // path, or omits it when every drawing was being read.
                throw new InvalidOperationException(
                    "The stored counts could not be read in full"
                    + (path == null ? "" : " for " + path)
                    + ", so no total is being reported from them.",
                    ex);
            }
            // Reached only when the base read finished and each lookup either succeeded or threw a
            // SqliteException that its own catch swallowed.
            return l;
        }
    }
}
