/*
 * Copies items between the open project and SQLite libraries, over a connection from Open() that
 * reaches both a main (library) schema and a proj (project) schema. BringInApply reads another
 * library's database read-only and writes the ticked items into proj, with their symbols, the
 * patterns the project lacks, bubbles and shelves, all in one transaction; the files are written
 * only after that commit. AddJobItemToLibrary goes the other way: it copies one project item's
 * card, extras, symbols and hatches into main, and its files under the library root. LibraryDiffOf
 * compares the main and proj copies of one item. IdentOf, Few, Column and MainFactsOf turn an
 * item's codes, sizes and fields into short text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>Brings the ticked items from another library's database (read-only) into the open
        /// project: their rows, symbols and files, the patterns the project lacks, their bubbles and
        /// their shelves. Returns what was brought in; the other library is not touched.</summary>
        public static string BringInApply(string otherFile, IList<BringRow> rows)
        {
            string scope = ScopeId();
            if (scope.Length == 0) throw new InvalidOperationException("No project is open.");
            // Both refusals are thrown before any connection is opened, so a refused call writes
            // nothing.
            if (DeniesJobWrites(scope)) throw new InvalidOperationException(ReadingRefusal);
            var take = new List<BringRow>();
            // Only ticked rows whose status is not "identical" are kept. For example, three ticked
            // rows with one identical leave two to take.
            foreach (var r in rows) if (r.Take && r.Status != "identical") take.Add(r);
            if (take.Count == 0) return "Nothing was ticked: nothing was brought in.";
            // A null cache does not stop the import: files are still gathered, but the write loop
            // after the commit is skipped.
            string cache = JobItemsDir();
            int added = 0, changed = 0, copies = 0, patterns = 0, bubbles = 0;
            string otherName = DisplayName(otherFile);
            // The project's shelf count before, for the shelves brought in
            ShelfCarry stay = null; int priorShelves = 0;
            // A failing count is only noted and leaves priorShelves at 0, and the import goes on.
            try { priorShelves = ProjectShelfRowCount(); } catch (Exception ex0) { Fault.Note("Db.BringInApply — the project's shelves were not counted before", ex0); }
            // The other library is opened read-only with pooling off, so disposing this connection
            // releases its file at once.
            using (var src = new SqliteConnection("Data Source=" + otherFile + ";Mode=ReadOnly;Default Timeout=5;Pooling=False"))
            using (var c = Open())
            {
                src.Open();
                var inItems = ItemTables(c, src);
                // Keys compare case-insensitively. A later item's bytes for the same path replace
                // an earlier one's.
                var theirFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                using (var tx = c.BeginTransaction())
                {
                    foreach (var r in take)
                    {
                        var syms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var tbl in inItems)
                        {
                            // Every row the other library holds for this item in this table. It is
                            // written below against the project table's own column list.
                            var theirRows = RowsWhere(src, Quote(tbl), "block_id", r.Id);
                            var cols = ColsOf(c, "proj", tbl);
                            // A "different" item first loses the project's own rows, so theirs
                            // take their place rather than sit beside them. Where the table has
                            // project_id, only this project's rows and unscoped ('') rows are
                            // deleted.
                            if (r.Status == "different")
                                // This project's own copies, to be taken in their place
                                using (var del = c.CreateCommand())
                                {
                                    del.Transaction = tx;
                                    del.CommandText = "DELETE FROM proj." + Quote(tbl) + " WHERE block_id=$b" + (cols.Contains("project_id") ? " AND (project_id=$p OR project_id='')" : "") + ";";
                                    del.Parameters.AddWithValue("$b", r.Id);
                                    if (cols.Contains("project_id")) del.Parameters.AddWithValue("$p", scope);
                                    del.ExecuteNonQuery();
                                }
                            foreach (var row in theirRows)
                            {
                                // A non-empty project_id is rewritten to the open project. Null or
                                // empty values stay as they are, so unscoped rows stay unscoped.
                                if (row.ContainsKey("project_id") && row["project_id"] != null && Convert.ToString(row["project_id"]).Length > 0)
                                    row["project_id"] = scope;
                                // Symbol ids from either column are gathered per item, so the
                                // symbol rows they name can be copied once all tables are done.
                                foreach (var cSym in new[] { "lib_symbol_id", "symbol_id" })
                                {
                                    object so; if (row.TryGetValue(cSym, out so) && so != null && Convert.ToString(so).Length > 0) syms.Add(Convert.ToString(so));
                                }
                                InsertRow(c, "proj." + Quote(tbl), cols, row, true);
                            }
                        }
                        var projSymCols = ColsOf(c, "proj", "job_symbols");
                        foreach (var sid in syms)
                        {
                            // Every symbol id gathered for this item pulls its job_symbols rows
                            // from the other library into the project's symbols.
                            foreach (var srow in RowsWhere(src, "job_symbols", "id", sid))
                                InsertRow(c, ProjSyms, projSymCols, srow, false);
                        }
                        // Only the bytes are held here. Nothing reaches the disk until the
                        // transaction has committed.
                        foreach (var kv in TheirFiles(src, otherFile, r.Id, syms)) theirFiles[kv.Key] = kv.Value;
                        // Counted once per item, not per row. "new" counts as added, and any other
                        // status counts as changed.
                        if (r.Status == "new") added++; else changed++;
                    }
                    // Patterns: only absent ones are taken
                    if (TablesOf(src, null).Contains("job_patterns"))
                    {
                        var pc = ColsOf(c, "proj", "job_patterns");
                        using (var cmd = src.CreateCommand())
                        {
                            cmd.CommandText = "SELECT * FROM job_patterns;";
                            var list = new List<Dictionary<string, object>>();
                            using (var rders = cmd.ExecuteReader())
                                while (rders.Read())
                                {
                                    var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                    // DBNull becomes null, so InsertRow receives null rather than
                                    // DBNull.
                                    for (int i = 0; i < rders.FieldCount; i++) d[rders.GetName(i)] = rders.IsDBNull(i) ? null : rders.GetValue(i);
                                    list.Add(d);
                                }
                            // A pattern is inserted only when no project pattern has the same
                            // name. Patterns the project already has keep their own body and are
                            // not counted.
                            foreach (var p in list)
                                if (ScalarTextParam(c, "SELECT name FROM proj.job_patterns WHERE name=$k;", "$k", Convert.ToString(p["name"])) == null)
                                { InsertRow(c, "proj.job_patterns", pc, p, false); patterns++; }
                        }
                    }
                    // A failure here is only noted: bubbles stays 0 and the transaction still
                    // commits.
                    try { bubbles = BringInCallouts(c, src, theirFiles); }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Db.BringInApply — their bubbles did not come in (this project's tags keep their own)", ex); }
                    // The shelf result is kept so FinishBroughtShelves can finish the shelves
                    // after the connections close. An exception here is not caught, so the
                    // transaction is disposed uncommitted and rolls back.
                    stay = BringShelvesIn(c, src, take);
                    tx.Commit();
                }
                // Files: out of the other library's items folder now — its db stays open through this, so the copies do too
                if (cache != null)
                    foreach (var kv in theirFiles)
                    {
                        // A path for which CacheTarget gives null is skipped and not counted.
                        string t = CacheTarget(cache, kv.Key);
                        if (t == null) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(t));
                        // An existing file at the target is overwritten.
                        File.WriteAllBytes(t, kv.Value);
                        copies++;
                    }
            }
            // Everything after this point runs with both connections closed.
            InvalidateJobCopies();
            // The taken ids join the project's item list, which is then saved.
            var set = GetJobItems(); foreach (var r in take) set.Add(r.Id);
            SetJobItems(set);
            // A pack failure is only noted. The files are already in the cache at this point.
            try { PackJobFiles(scope); }
            catch (Exception ex3) { Fault.Note("Db.BringInApply — the files are in the cache; the pack runs again before the write-back", ex3); }
            // Failures while unpacking patterns are ignored.
            try { UnpackJobPatterns(scope); } catch { }
            // The shelf count taken before the import goes in with the carried state.
            int oks = FinishBroughtShelves(stay, priorShelves);
            try { MoveSiteElementsProject(scope); }
            catch (Exception ex2) { Fault.Note("Db.BringInApply — the walls, fences and channels brought in stay on the shelves they came on (they move at the next Bring In)", ex2); }
            TouchProject(scope, "bring in");
            // Example: 2 new and 1 different item with 4 files gives "Brought in 3 items from X (2
            // new, 1 taking theirs), 4 files · your library was not touched." Patterns, bubbles
            // and shelves appear only when above 0; files always appear.
            return "Brought in "
                + (added + changed) + " item" + ((added + changed) == 1 ? "" : "s")
                + " from " + otherName + (changed > 0 ? " (" + added + " new, " + changed + " taking theirs)" : "")
                + ", " + copies + " file" + (copies == 1 ? "" : "s")
                + (patterns > 0 ? ", " + patterns + " pattern" + (patterns == 1 ? "" : "s") : "")
                + (bubbles > 0 ? ", " + bubbles + " bubble" + (bubbles == 1 ? "" : "s") : "")
                + (oks > 0 ? ", " + oks + " shel" + (oks == 1 ? "f" : "ves") : "")
                + " · your library was not touched.";
        }

        /// <summary>
        /// True only when the project's job_blocks holds the id. Any error while reading answers
        /// false.
        /// </summary>
        private static bool HasJobRow(string blockId)
        {
            try { using (var c = Open()) return ScalarTextParam(c, "SELECT block_id FROM proj.job_blocks WHERE block_id=$k;", "$k", blockId) != null; }
            catch { return false; }
        }

        /// <summary>What differs between this library's copy of an item and the open project's: name, fields
        /// and the number of photos. Null where the item is no item of the project's or not in this library.</summary>
        public static System.Collections.Generic.List<string[]> LibraryDiffOf(string blockId)
        {
            // Returns null, not an empty list, when there is no id, no open project, or the item
            // is not the project's.
            if (string.IsNullOrEmpty(blockId) || ScopeId().Length == 0 || !HasJobRow(blockId)) return null;
            using (var c = Open())
            {
                var lib = ScalarTextParam(c, "SELECT name FROM main.blocks WHERE id=$k;", "$k", blockId);
                if (lib == null) return null;   // not in this library at all
                var diffs = new System.Collections.Generic.List<string[]>();
                var jn = ScalarTextParam(c, "SELECT name FROM proj.job_blocks WHERE block_id=$k;", "$k", blockId) ?? "";
                // Each difference is {label, library value, project value}. A missing project name
                // compares as "".
                if (lib != jn) diffs.Add(new[] { "Name", lib, jn });
                var lp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in RowsWhere(c, "main.block_props", "block_id", blockId))
                    lp[Convert.ToString(r["field"])] = Convert.ToString(r["value"]);
                var jp = PropsOf(c, "proj", blockId);
                // The union of both sides' field names, sorted without regard to case, so a field
                // held on one side only is still compared.
                var keys = new System.Collections.Generic.SortedSet<string>(lp.Keys, StringComparer.OrdinalIgnoreCase);
                foreach (var k in jp.Keys) keys.Add(k);
                foreach (var k in keys)
                {
                    string a, b; lp.TryGetValue(k, out a); jp.TryGetValue(k, out b);
                    // Missing and empty count as the same value and show as "—". Example: the
                    // library has pot_size "2L" and the project has none, which gives {"pot size",
                    // "2L", "—"}.
                    if ((a ?? "") != (b ?? ""))
                        diffs.Add(new[] { k.Replace('_', ' '), string.IsNullOrEmpty(a) ? "—" : a, string.IsNullOrEmpty(b) ? "—" : b });
                }
                // Only the counts are compared, so the same number of different photos reports no
                // difference.
                int photosLib = CountWhere(c, "main.block_photos", blockId), photosJob = CountWhere(c, "proj.job_block_photos", blockId);
                if (photosLib != photosJob) diffs.Add(new[] { "Photos", photosLib.ToString(), photosJob.ToString() });
                return diffs;
            }
        }

        /// <summary>Copies a project item into the open library so other projects can bring it in: its card,
        /// its extras, its symbol, its own hatches and patterns, and the files it needs, copied under the
        /// library's projects folder. The project keeps its own files. Already in the library under the same
        /// id: that row becomes the project's copy and its extras are replaced.</summary>
        public static string AddJobItemToLibrary(string blockId)
        {
            string scope = ScopeId();
            // Thrown rather than returned as a message, before anything is read or written.
            if (scope.Length == 0 || !HasJobRow(blockId)) throw new InvalidOperationException("This item is not one of the open project's.");
            string cache = JobItemsDir();
            // Besides rewriting paths, the map stops the same file being copied twice.
            var pathMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);  // project path -> library-relative path, ours to write
            string name;
            using (var c = Open())
            {
                var jobRows = RowsWhere(c, "proj.job_blocks", "block_id", blockId);
                if (jobRows.Count == 0) throw new InvalidOperationException("The project's copy was not found.");
                var r = jobRows[0];
                name = Convert.ToString(r["name"]);
                // Shelf: the project's own id if the library has it, else the one with the same path
                string targetCat = Convert.ToString(r["category_id"]);
                if (string.IsNullOrEmpty(targetCat) || ScalarTextParam(c, "SELECT id FROM main.categories WHERE id=$k;", "$k", targetCat) == null)
                {
                    targetCat = null;
                    string wantPath = Convert.ToString(r["category_path"]);
                    var cats0 = LibraryCategories();
                    foreach (var cat0 in cats0)
                        if (string.Equals(CategoryPathOf(cat0.Id, cats0), wantPath, StringComparison.OrdinalIgnoreCase)) { targetCat = cat0.Id; break; }
                }
                if (targetCat == null) throw new InvalidOperationException(
                    "Its shelf (" + Convert.ToString(r["category_path"]) + ") is not in your library: add the shelf first.");

                // Decides between update and insert, and whether created_utc is set or kept.
                bool existing = ScalarTextParam(c, "SELECT id FROM main.blocks WHERE id=$k;", "$k", blockId) != null;

                // The project's shown symbol, when there is one apart from lib_symbol_id
                var syms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // job-side symbol ids, e.g. T1
                object so;
                // Both the item's lib_symbol_id and the symbol the project shows are gathered. The
                // shown one (symRef) later wins as symbol_id.
                if (r.TryGetValue("lib_symbol_id", out so) && so != null && Convert.ToString(so).Length > 0) syms.Add(Convert.ToString(so));
                string symRef = ScalarTextParam3(c, "SELECT symbol_id FROM proj.project_items WHERE project_id=$p AND block_id=$b;", new[] { "$p", scope, "$b", blockId });
                if (!string.IsNullOrEmpty(symRef)) syms.Add(symRef);

                var skipped = new List<string>();
                // Files this may need a copy of, in the project's own store
                var wanted = new List<string>();
                // Only paths IsItemsPath accepts are considered for copying. Any other path is
                // written as it stands.
                foreach (var f in new[] { "source_path", "thumb_path", "photo_path" })
                {
                    var pv = Convert.ToString(r[f]);
                    if (IsItemsPath(pv)) wanted.Add(pv);
                }
                foreach (var p2 in RowsWhere(c, "proj.job_block_photos", "block_id", blockId))
                {
                    var pv = Convert.ToString(p2["path"]);
                    if (IsItemsPath(pv)) wanted.Add(pv);
                }
                var symRows = new List<Dictionary<string, object>>();
                foreach (var sid in syms)
                {
                    var srows = RowsWhere(c, ProjSyms, "id", sid);
                    foreach (var s2 in srows)
                    {
                        symRows.Add(s2);
                        foreach (var f in new[] { "source_path", "thumb_path" })
                        {
                            var pv = Convert.ToString(s2[f]);
                            if (IsItemsPath(pv)) wanted.Add(pv);
                        }
                    }
                    // The note is added only for the shown symbol, when neither the project nor
                    // the library holds it. The copy still goes on.
                    if (srows.Count == 0 && string.Equals(sid, symRef, StringComparison.OrdinalIgnoreCase) && ScalarTextParam(c, "SELECT id FROM main.category_symbols WHERE id=$k;", "$k", sid) == null)
                        skipped.Add("its symbol (the project holds no copy of it)");
                }
                // The project's own hatches; an ACAD hatch needs no file
                var jobHatch = new List<Dictionary<string, object>>();
                try
                {
                    // Only hatches scoped to this project with an empty variant_key are taken. An
                    // error NoSuchThing recognises leaves the list empty; any other error is
                    // rethrown.
                    foreach (var h in RowsWhere(c, "proj.project_hatches", "block_id", blockId))
                        if ((string.Equals(Convert.ToString(h["project_id"]), scope, StringComparison.Ordinal))
                           && (Convert.ToString(h["variant_key"] ?? "")).Length == 0) jobHatch.Add(h);
                }
                catch (Exception ex4) { if (!NoSuchThing(ex4)) throw; }
                foreach (var h in jobHatch)
                {
                    var pat = (Convert.ToString(h["pattern"]) ?? "").Trim();
                    // Empty names and ACAD patterns need no file.
                    if (pat.Length == 0 || AcadPatterns.IsAcad(pat)) continue;
                    try
                    {
                        // A pattern already filed in the hatches folder is left as it is.
                        if (File.Exists(Path.Combine(HatchImporter.HatchesDir, pat + ".pat"))) continue;   // already a library file
                        string body = ScalarTextParam(c, "SELECT body FROM proj.job_patterns WHERE name=$k;", "$k", pat);
                        if (body == null) continue;   // no body anywhere: nothing to write
                        // The pattern is filed under its upper-cased name, taking its body from
                        // the project's job_patterns.
                        HatchImporter.FilePattern(new HatchImporter.PatDef { Name = pat.ToUpperInvariant(), Body = body });
                    }
                    catch (Exception ex5)
                    {
                        // A pattern that cannot be filed is noted and listed among the things not
                        // taken, and the copy goes on.
                        Fault.Note("Db.AddJobItemToLibrary — the pattern " + pat + " was not filed in the library", ex5);
                        skipped.Add("the pattern " + pat + " (it could not be written into the library)");
                    }
                }

                // Each path is copied at most once. A path whose file is not in the cache stays
                // out of the map, so rows keep the project path.
                foreach (var pv in wanted)
                {
                    if (pathMap.ContainsKey(pv)) continue;
                    string src = cache == null ? null : CacheTarget(cache, pv);
                    if (src == null || !File.Exists(src)) continue;
                    // Drops the items folder name and the separator after it. For example, with
                    // ItemsFolder "items", "items\a\b.png" becomes "a\b.png".
                    string rel = pv.Substring(ItemsFolder.Length + 1);     // the path below the items folder
                    // The file goes below the library's FromProjects folder. Its path is stored
                    // relative to LibraryRoot, with backslashes.
                    string lr = LandscapeSuite.Core.LibraryHome.Rel(LibraryRoot, Path.Combine(LandscapeSuite.Core.LibraryHome.Dir(LandscapeSuite.Core.LibraryHome.Kind.FromProjects), rel)).Replace('/', '\\');
                    string dst = Path.Combine(LibraryRoot, lr);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    File.Copy(src, dst, true);
                    pathMap[pv] = lr;
                }
                // Swaps a string that was copied for its library path. Every other value passes
                // through unchanged.
                Func<object, object> Fix = o =>
                {
                    string s = o as string; string v;
                    return (s != null && pathMap.TryGetValue(s, out v)) ? v : o;
                };
                // Notes at most once when a symbol's drawing path was not copied.
                foreach (var s in symRows)
                {
                    string p = Convert.ToString(s["source_path"]);
                    if (IsItemsPath(p) && !pathMap.ContainsKey(p))
                    { skipped.Add("its symbol's drawing (the file is not with the project)"); break; }
                }

                using (var tx = c.BeginTransaction())
                {
                    var mainCols = ColsOf(c, "main", "blocks");
                    var mainProps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Every project column is carried over with paths fixed, and then id, shelf
                    // and symbol are set over it.
                    foreach (var kv in r) mainProps[kv.Key] = Fix(kv.Value);
                    mainProps["id"] = blockId;
                    mainProps["category_id"] = targetCat;
                    object lso;
                    // symbol_id comes from lib_symbol_id first, and the shown symbol (symRef)
                    // replaces it when present.
                    if (r.TryGetValue("lib_symbol_id", out lso)) mainProps["symbol_id"] = lso;
                    if (!string.IsNullOrEmpty(symRef)) mainProps["symbol_id"] = symRef;
                    // A new card gets the current UTC time in round-trip form. An existing card
                    // drops the key so its original time stays.
                    if (!existing) mainProps["created_utc"] = DateTime.UtcNow.ToString("o");
                    else mainProps.Remove("created_utc");

                    // The update sets only those main.blocks columns the project row supplies, as
                    // $p0, $p1 and so on, with null sent as DBNull.
                    if (existing)
                    {
                        var setCols = new List<string>();
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            int i = 0;
                            foreach (var fcol in mainCols)
                            {
                                if (fcol == "id" || fcol == "created_utc") continue;
                                object v;
                                if (!mainProps.TryGetValue(fcol, out v)) continue;
                                setCols.Add(Quote(fcol) + "=$p" + i); cmd.Parameters.AddWithValue("$p" + i, v ?? DBNull.Value); i++;
                            }
                            cmd.CommandText = "UPDATE main.blocks SET " + string.Join(",", setCols.ToArray()) + " WHERE id=$id;";
                            cmd.Parameters.AddWithValue("$id", blockId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else InsertRow(c, "main.blocks", mainCols, mainProps, false);

                    // Each pair names a project table and its library table. Library tables that
                    // do not exist are skipped. The extras are replaced whole: the library's rows
                    // are deleted first, then the project's rows are inserted.
                    foreach (var pair in LibraryPairs)
                    {
                        if (!TablesOf(c, "main").Contains(pair[1])) continue;
                        var cols = ColsOf(c, "main", pair[1]);
                        using (var del = c.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM main." + Quote(pair[1]) + " WHERE block_id=$b;"; del.Parameters.AddWithValue("$b", blockId); del.ExecuteNonQuery(); }
                        foreach (var pr in RowsWhere(c, "proj." + Quote(pair[0]), "block_id", blockId))
                        { var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); foreach (var kv in pr) d[kv.Key] = Fix(kv.Value); InsertRow(c, "main." + Quote(pair[1]), cols, d, true); }
                    }
                    {
                        var symCols = ColsOf(c, "main", "category_symbols");
                        foreach (var s2 in symRows)
                        {
                            var ds = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (var kv in s2) ds[kv.Key] = Fix(kv.Value);
                            // A symbol without a creation time gets the current one.
                            if (!ds.ContainsKey("created_utc") || ds["created_utc"] == null) ds["created_utc"] = DateTime.UtcNow.ToString("o");
                            string cid = Convert.ToString(ds.ContainsKey("category_id") ? ds["category_id"] : null);
                            // A symbol whose shelf the library lacks is put on the item's shelf.
                            if (string.IsNullOrEmpty(cid) || ScalarTextParam(c, "SELECT id FROM main.categories WHERE id=$k;", "$k", cid) == null)
                                ds["category_id"] = targetCat;
                            InsertRow(c, MainSyms, symCols, ds, false);
                        }
                    }
                    // The library's hatches are only replaced when the project has its own. Only
                    // rows with an empty variant_key are deleted.
                    if (jobHatch.Count > 0)
                    {
                        var fcols = ColsOf(c, "main", "block_hatches");
                        { ExecParam(c, "DELETE FROM main.block_hatches WHERE block_id=$b AND variant_key='';", new[] { "$b", blockId }); }
                        foreach (var h in jobHatch)
                        {
                            var foreign = new Dictionary<string, object>(h, StringComparer.OrdinalIgnoreCase);
                            foreign.Remove("project_id");   // the mirror store has no project scope
                            InsertRow(c, "main.block_hatches", fcols, foreign, true);
                        }
                    }
                    tx.Commit();
                }
                // The library's change is shown elsewhere at once
                InvalidateBlockProps();
                LibraryChanged();
                // Repeated notes are removed and the rest are joined with "; ".
                string also = skipped.Count == 0 ? "" : " Not taken: " + string.Join("; ", skipped.Distinct().ToArray()) + ".";
                return existing
                    ? "Your library's card for " + name + " is now this project's (its id kept). Other projects keep their own copies; nothing in a drawing changed." + also
                    : name + " is in your library now, with this project's photos, symbol, hatch, sizes and patterns. The project keeps its own copy; nothing in a drawing changed." + also;
            }
        }

        /// <summary>The root shelf of a shelf path: the part before the first separator.</summary>
        internal static string RootOfPath(string categoryPath)
        {
            // Example: "Trees / Fruit" and "Trees/Fruit" both give "Trees". " / " is looked for
            // first, and null gives "".
            var s = (categoryPath ?? "").Trim();
            int i = s.IndexOf(" / ", StringComparison.Ordinal);
            if (i < 0) i = s.IndexOf('/');
            return (i < 0 ? s : s.Substring(0, i)).Trim();
        }

        /// <summary>Family code, then the item's other codes; with no code at all, its maker or its sizes.</summary>
        internal static string IdentOf(SqliteConnection c, string schema, string id, string name)
        {
            // An empty schema means unqualified table names.
            var tables = new HashSet<string>(TablesOf(c, schema), StringComparer.OrdinalIgnoreCase);
            string pre = String.IsNullOrEmpty(schema) ? "" : schema + ".";
            var parts = new List<string>();
            // Fields are read only when the schema lists job_block_props. Otherwise the lookups
            // below find nothing.
            var props = tables.Contains("job_block_props") ? PropsOf(c, schema, id) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string code; props.TryGetValue("code", out code);
            if (!string.IsNullOrWhiteSpace(code)) parts.Add(code.Trim());
            // Article codes, else size codes, else the codes of its variants
            var codes = new List<string>();
            // Codes are taken from the first source that gives any: light variant codes, then size
            // codes, then codes made from the variant keys.
            if (tables.Contains("job_light_variants")) codes = Column(c, pre + "job_light_variants", "code", id, "sort");
            if (codes.Count == 0 && tables.Contains("job_block_sizes")) codes = Column(c, pre + "job_block_sizes", "code", id, "sort");
            if (codes.Count == 0 && tables.Contains("block_variants"))
            {
                var pat = VariantCode.Pattern();
                foreach (var k in Column(c, pre + "block_variants", "variant_key", id, "variant_key"))
                {
                    string vk, vl, fk, sk;
                    CountEngine.SplitVariantKey(k, out vk, out vl, out fk, out sk);
                    var mk = VariantCode.Of(name, vk, vl, fk, sk, pat);
                    if (!string.IsNullOrWhiteSpace(mk) && !codes.Contains(mk)) codes.Add(mk);
                }
            }
            // The family code is removed from the list so it is not shown twice.
            codes.RemoveAll(delegate (string x) { return string.Equals(x, code, StringComparison.OrdinalIgnoreCase); });
            // Example: code "AB" with codes [AB, X1, X2] gives "AB · X1 · X2".
            if (codes.Count > 0) parts.Add(Few(codes));
            // A maker or a size summary only when there is no code
            if (parts.Count == 0)
            {
                // brand, maker and manufacturer are tried in that order, and the first non-blank
                // one is used.
                string mk = null;
                foreach (var key in new[] { "brand", "maker", "manufacturer" })
                {
                    string v; if (props.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v)) { mk = v.Trim(); break; }
                }
                if (mk != null)
                {
                    parts.Add(mk);
                }
                else if (tables.Contains("job_block_sizes"))
                {
                    // Size labels are the last resort, used only when no maker is found.
                    var labels = Column(c, pre + "job_block_sizes", "label", id, "sort");
                    if (labels.Count > 0) parts.Add(Few(labels));
                }
            }
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>Codes and sizes join as written, up to three, then a count of the rest.</summary>
        private static string Few(List<string> l)
        {
            // Example: A, B, C, D and E give "A · B · C +2".
            if (l.Count <= 3) return string.Join(" · ", l.ToArray());
            return string.Join(" · ", l.GetRange(0, 3).ToArray()) + " +" + (l.Count - 3);
        }

        /// <summary>One column for one item, in a given order: its distinct values, empty ones left out.</summary>
        private static List<string> Column(SqliteConnection c, string qual, string col, string id, string order)
        {
            var outV = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                // The column and order names are quoted, but qual is inserted as given, so callers
                // pass it already qualified.
                cmd.CommandText = "SELECT " + Quote(col) + " FROM " + qual + " WHERE block_id=$b ORDER BY " + Quote(order) + ";";
                cmd.Parameters.AddWithValue("$b", id);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        if (r.IsDBNull(0)) continue;
                        // Values are read with the invariant culture. Blank values and exact
                        // repeats are dropped, and first occurrences keep their order.
                        string v = Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture).Trim();
                        if (v.Length > 0 && !outV.Contains(v)) outV.Add(v);
                    }
            }
            return outV;
        }

        /// <summary>
        /// Builds label/value pairs from another library's unqualified tables: up to 12 non-blank
        /// fields sorted by name, then an "And N more fields" line, then counts of sizes, article
        /// codes and photos.
        /// </summary>
        private static List<string[]> MainFactsOf(SqliteConnection theirs, string id)
        {
            var facts = new List<string[]>();
            var tables = new HashSet<string>(TablesOf(theirs, null), StringComparer.OrdinalIgnoreCase);
            if (tables.Contains("job_block_props"))
            {
                var props = PropsOf(theirs, null, id);
                var keys = new List<string>(props.Keys); keys.Sort(StringComparer.OrdinalIgnoreCase);
                int shown = 0, extra = 0;
                foreach (var k in keys)
                    if (!String.IsNullOrWhiteSpace(props[k]))
                    { if (shown < 12) { facts.Add(new[] { WordsOf(k), props[k] }); shown++; } else extra++; }
                if (extra > 0) facts.Add(new[] { "And", extra + " more field" + (extra == 1 ? "" : "s") });
            }
            foreach (var row in new[] { new[] { "job_block_sizes", "Sizes" }, new[] { "job_light_variants", "Article Codes" }, new[] { "job_block_photos", "Photos" } })
                if (tables.Contains(row[0]))
                {
                    // A count shows only when it is above 0.
                    int n = CountWhere(theirs, Quote(row[0]), id);
                    if (n > 0) facts.Add(new[] { row[1], n.ToString(CultureInfo.InvariantCulture) });
                }
            return facts;
        }
    }
}
