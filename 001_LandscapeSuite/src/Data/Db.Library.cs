/*
 * Keeps each Drawing's identity within a project, and stores drawn tiles, both their definition
 * rows and their .dwg drawings, either in the library database (main) or in the attached project
 * (proj). SaveDrawnTile writes a tile row, and for a project tile it first copies the current row
 * into a set-aside table so that PutBackPreviousDrawnTile or TakeBackFirstDrawnTile can undo the
 * save. KeepTileFile does the same for the drawing, in a Tiles folder or as a job_files blob, and
 * SweepTileFiles then drops tile drawings that no row names. Reads go through OneDrawn and
 * ReadDrawn, and the by-id and by-base lookups try the project table before the library one.
 * JobScoped decides which side a tile belongs to, and the set-aside table is created lazily once
 * per project, tracked in _tilePrevMadeFor.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // ---- per-Drawing identity ----
        // A Drawing's own number, stored with its record in the project, so a renamed
        // file is still the same Drawing.

        /// <summary>A stable identity derived deterministically from the project and the
        /// stored path of a Drawing.</summary>
        public static string BackfillIdOf(string projectId, string storedPath)
        {
            // The id is the first 16 of SHA-256's 32 bytes as lowercase hex, so it is always 32
            // characters. The path is trimmed and lowercased first, so " C:\X.dwg" and "c:\x.dwg"
            // give the same id within one project, and a null path hashes like an empty one.
            using (var s = SHA256.Create())
            {
                var raw = Encoding.UTF8.GetBytes("di1|" + projectId + "|" + (storedPath ?? "").Trim().ToLowerInvariant());
                var h = s.ComputeHash(raw);
                var sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // This Drawing's identity in this project. Null when the project holds no
        // record for the path.
        public static string DrawingIdOf(string projectId, string path)
        {
            // No project or no path means no lookup at all, rather than a scan that cannot match.
            if (string.IsNullOrEmpty(projectId) || string.IsNullOrWhiteSpace(path)) return null;
            // The first record DrawingPath.Same accepts wins, and the result is whatever
            // DrawingId.Clean makes of its stored number.
            foreach (var d in GetProjectDrawings(projectId))
                if (d != null && DrawingPath.Same(d.Path, path)) return DrawingId.Clean(d.DrawingId);
            return null;
        }

        /// <summary>The Drawing record carrying this number, or null when the number is
        /// not one this project has seen.</summary>
        public static ProjectDrawing DrawingWithId(string projectId, string drawingId)
        {
            // Both the wanted number and each stored one go through DrawingId.Clean and are
            // compared ordinally, so numbers that clean to the same text match.
            string n = DrawingId.Clean(drawingId);
            if (n == null || string.IsNullOrEmpty(projectId)) return null;
            foreach (var d in GetProjectDrawings(projectId))
                if (d != null && string.Equals(DrawingId.Clean(d.DrawingId), n, StringComparison.Ordinal))
                    return d;
            return null;
        }

        /// <summary>Give the Drawing this number. Returns whether the stored value was
        /// changed.</summary>
        public static bool SetDrawingId(string projectId, string path, string drawingId)
        {
            // False here means nothing was written: the cleaned number, the project or the path is
            // missing.
            string want = DrawingId.Clean(drawingId);
            if (want == null || string.IsNullOrEmpty(projectId) || string.IsNullOrWhiteSpace(path)) return false;
            string storedPath = null;
            // The scan finds the path exactly as it is stored, because the UPDATE below matches
            // path by plain equality while DrawingPath.Same may accept another spelling of it.
            foreach (var d in GetProjectDrawings(projectId))
            {
                if (d != null && DrawingPath.Same(d.Path, path))
                {
                    storedPath = d.Path;
                    // An unchanged number returns false without touching the database.
                    if (DrawingId.Clean(d.DrawingId) == want) return false;
                    break;
                }
            }
            // A path the project holds no record for is never inserted; the call just reports no
            // change.
            if (storedPath == null) return false;

            EnsureCreated();
            using (var conn = Open())
                ExecParam(conn, "UPDATE project_drawings SET drawing_id=$i WHERE project_id=$p AND path=$f;",
                    "$i", want, "$p", projectId, "$f", storedPath);
            return true;
        }

        /// <summary>Every Drawing this project holds a record for, with its number.</summary>
        public static List<ListedDrawing> ListedDrawings(string projectId)
        {
            // Records with no path are skipped, and Id may be null when DrawingId.Clean rejects
            // the stored value.
            var outp = new List<ListedDrawing>();
            foreach (var d in GetProjectDrawings(projectId))
                if (d != null && !string.IsNullOrEmpty(d.Path))
                    outp.Add(new ListedDrawing { Path = d.Path, Id = DrawingId.Clean(d.DrawingId) });
            return outp;
        }

        // ===== Drawn tiles =====

        private static void CreateDrawnTiles(SqliteConnection c)
        {
            // w and h are the only required numbers. The columns match the project's set-aside
            // table except for its extra kept_utc.
            Exec(c, @"CREATE TABLE IF NOT EXISTS drawn_tiles(
                        id TEXT PRIMARY KEY,
                        kind TEXT NOT NULL,
                        name TEXT,
                        block_id TEXT,
                        size_word TEXT,
                        pattern_id TEXT,
                        w REAL NOT NULL,
                        h REAL NOT NULL,
                        sym TEXT,
                        rule TEXT,
                        latt TEXT,
                        segs TEXT,
                        block_name TEXT,
                        pat_base TEXT,
                        updated TEXT);");
            // pat_base is indexed because DrawnTileByBase looks tiles up by it.
            Exec(c, "CREATE INDEX IF NOT EXISTS ix_drawn_tiles_base ON drawn_tiles(pat_base);");
        }

        /// <summary>The library's Tiles folder.</summary>
        public static string DrawnTilesDir
        {
            get { return LibraryHome.Dir(LibraryHome.Kind.Tiles); }
        }

        /// <summary>Where a drawn tile's drawing is kept: the project's Tiles folder for a
        /// tile kept in the project, otherwise the library's.</summary>
        public static string DrawnTilesDirFor(DrawnTileDef d)
        {
            // A project tile's folder is the project items folder's Tiles subfolder, or null when
            // JobItemsDir gives no folder.
            if (d != null && JobScoped(d))
            {
                string job = JobItemsDir();
                return job == null ? null : Path.Combine(job, "Tiles");
            }
            return DrawnTilesDir;
        }

        public static string DrawnTileFile(DrawnTileDef d)
        {
            // Finds the tile's .dwg from its block name, returning null when it has no block name
            // or no copy is found.
            if (d == null || string.IsNullOrEmpty(d.BlockName)) return null;
            // For a tile kept in its project, look in that project's folder first, then
            // in the library, so a tile kept elsewhere still reads from where it is.
            string dir = d.Job ? DrawnTilesDirFor(d) : null;
            // This uses the tile's stored Job flag rather than JobScoped, so a tile read from the
            // project table searches the project side even if its scope has since changed.
            if (d.Job && dir == null)
            {
                // No project folder here, so ask the project file itself.
                string fromProject = TileFromJobFiles(d.BlockName);
                if (fromProject != null) return fromProject;
            }
            // Null places are skipped, so a library tile or a project with no folder only checks
            // the library's Tiles folder.
            foreach (string place in new string[] { dir, DrawnTilesDir })
            {
                if (place != null && File.Exists(Path.Combine(place, d.BlockName + ".dwg")))
                    return Path.Combine(place, d.BlockName + ".dwg");
            }
            return null;
        }

        // ===== A drawn tile's drawing, kept in the project file =====

        /// <summary>The tile's job_files row name.</summary>
        private static string TileRel(string name) { return "Items\\Tiles\\" + name + ".dwg"; }

        /// <summary>The name of the one drawing a save sets aside for a tile.</summary>
        public static string TilePrevName(string name)
        {
            // For example "LS_DT_A" sets aside as "LS_DT_A_prev". There is one such name per tile,
            // so each save overwrites the last set-aside.
            return name + "_prev";
        }

        /// <summary>Put a saved tile's drawing where it stays — its folder when there is
        /// one, otherwise the project file — and remove the file that was written.
        /// Returns the kept drawing's path, or null with the error.</summary>
        public static string KeepTileFile(DrawnTileDef d, string written, out string error)
        {
            error = null;
            // A missing or non-existent written file is reported as an error rather than kept.
            if (d == null || string.IsNullOrEmpty(d.BlockName) || string.IsNullOrEmpty(written) || !File.Exists(written))
            {
                error = "nothing was written";
                return null;
            }
            try
            {
                // scoped is only used to decide whether to sweep; the folder choice itself comes
                // from DrawnTilesDirFor.
                bool scoped = JobScoped(d);
                string scopedDir = DrawnTilesDirFor(d);
                byte[] data;
                // Folder branch: the current drawing is copied to the set-aside name before being
                // overwritten, so an undo has the old drawing to return to. Deleting the written
                // file is best-effort.
                if (scopedDir != null)
                {
                    Directory.CreateDirectory(scopedDir);
                    string here = Path.Combine(scopedDir, d.BlockName + ".dwg");
                    string hereOld = Path.Combine(scopedDir, TilePrevName(d.BlockName) + ".dwg");
                    if (File.Exists(here)) File.Copy(here, hereOld, true);
                    File.Copy(written, here, true);
                    try { File.Delete(written); } catch { }
                    // Library tiles never trigger the sweep, which only looks at project drawings.
                    if (scoped) SweepTileFiles();   // a name a later edit left unused goes with the file
                    return here;
                }
                // No folder: the bytes are read before the written file is deleted, and they go
                // into the project file as a blob.
                data = File.ReadAllBytes(written);
                try { File.Delete(written); } catch { }
                using (var c = Open())
                {
                    // Rows are named "Items\Tiles\<name>.dwg". The next statement copies any
                    // existing row for the name onto the set-aside row, replacing an older
                    // set-aside.
                    string r = TileRel(d.BlockName);
                    string prev = TileRel(TilePrevName(d.BlockName));
                    // If a drawing of this name is already in the project file, it is set
                    // aside first under the set-aside name.
                    ExecParam(c, "INSERT INTO proj.job_files(path,data,size,sha,stored_utc) SELECT $q, data, size, sha, stored_utc FROM proj.job_files WHERE path=$p\r\n                                   ON CONFLICT(path) DO UPDATE SET data=excluded.data, size=excluded.size, sha=excluded.sha, stored_utc=excluded.stored_utc;",
                        "$p", r, "$q", prev);
                    // The new drawing replaces the row under its own name, with an empty sha and
                    // the current UTC time in round-trip form.
                    using (var xx = c.CreateCommand())
                    {
                        xx.CommandText = @"INSERT INTO proj.job_files(path,data,size,sha,stored_utc) VALUES($p,$d,$s,'',$t)
                                            ON CONFLICT(path) DO UPDATE SET data=$d, size=$s, sha='', stored_utc=$t;";
                        xx.Parameters.AddWithValue("$p", r);
                        xx.Parameters.Add("$d", SqliteType.Blob).Value = data;
                        xx.Parameters.AddWithValue("$s", (long)data.Length);
                        xx.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                        xx.ExecuteNonQuery();
                    }
                }
                // The sweep runs after both writes, so the set-aside row survives only while some
                // tile or set-aside row still names it.
                SweepTileFiles();
                // Read back the project file's copy.
                return TileFromJobFiles(d.BlockName);
            }
            catch (Exception ex)
            {
                // Any failure ends here with a null path and the exception's message; an earlier
                // step may already have been written.
                Fault.Note("Db.KeepTileFile — the tile's drawing was not kept", ex);
                error = ex.Message;
                return null;
            }
        }

        /// <summary>Read a tile's drawing out of the project file into a temporary
        /// folder. Null when the project file has no such row.</summary>
        private static string TileFromJobFiles(string name)
        {
            try
            {
                // Requires an attached project: an empty ScopeId returns null before any query.
                EnsureCreated();
                if (ScopeId().Length == 0) return null;
                using (var c = Open())
                using (var r = c.CreateCommand())
                {
                    r.CommandText = "SELECT data FROM proj.job_files WHERE path=$p;";
                    r.Parameters.AddWithValue("$p", TileRel(name));
                    var o = r.ExecuteScalar();
                    if (o == null || o is DBNull) return null;
                    // Copies go into a temp folder per project scope, and each call overwrites the
                    // previous copy of the same name.
                    string dir = Path.Combine(Path.GetTempPath(), "Landscape Suite Tiles", ScopeId());
                    Directory.CreateDirectory(dir);
                    string dest = Path.Combine(dir, name + ".dwg");
                    File.WriteAllBytes(dest, (byte[])o);
                    return dest;
                }
            }
            catch (Exception ex)
            {
                // Errors NoSuchThing accepts, such as a missing table, read as no row without
                // being logged.
                if (!NoSuchThing(ex)) Fault.Note("Db.TileFromJobFiles — the tile's drawing was not read from the project file", ex);
                return null;
            }
        }

        /// <summary>Remove tile drawings no tile or set-aside names any more, from the
        /// project file and from the project's Tiles folder. Returns how many were
        /// removed.</summary>
        public static int SweepTileFiles()
        {
            int removed = 0;
            try
            {
                EnsureCreated();
                // No project means nothing to sweep, and 0 is returned.
                if (ScopeId().Length == 0) return 0;
                using (var c = Open())
                {
                    // The set-aside table must exist before it is queried below, or the whole
                    // sweep would fail on a fresh project.
                    EnsureTilePrev(c);
                    // Names are kept case-insensitively, so a row naming LS_DT_A protects a file
                    // named ls_dt_a.dwg.
                    var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string sql in new[] { "SELECT block_name FROM proj.job_drawn_tiles;",
                                                   "SELECT block_name FROM proj.job_drawn_tile_prev;" })
                    using (var q = c.CreateCommand())
                    {
                        q.CommandText = sql;
                        using (var r = q.ExecuteReader())
                            while (r.Read()) if (!r.IsDBNull(0)) named.Add(r.GetString(0));
                    }
                    // Only names with these two prefixes are ever removed; any other drawing in
                    // the Tiles places is left alone.
                    Func<string, bool> tileName = nm => nm.StartsWith("LS_DT_", StringComparison.OrdinalIgnoreCase)
                                                     || nm.StartsWith("LS_TILE_", StringComparison.OrdinalIgnoreCase);
                    var drop = new List<string>();
                    using (var q = c.CreateCommand())
                    {
                        // The backslashes are literal in SQLite, and LIKE has no escape character
                        // here, so this matches every path beginning with Items\Tiles\.
                        q.CommandText = "SELECT path FROM proj.job_files WHERE path LIKE 'Items\\Tiles\\%';";
                        using (var r = q.ExecuteReader())
                            while (r.Read())
                            {
                                string nm = Path.GetFileNameWithoutExtension(r.GetString(0));
                                // For example, with rows for LS_DT_A.dwg and LS_DT_A_prev.dwg
                                // where only LS_DT_A is named, the _prev row is dropped. While a
                                // set-aside row names LS_DT_A_prev, it stays.
                                if (tileName(nm) && !named.Contains(nm)) drop.Add(r.GetString(0));
                            }
                    }
                    // Deletes happen only after the reader is closed, from the list collected
                    // above.
                    foreach (string p in drop)
                    {
                        ExecParam(c, "DELETE FROM proj.job_files WHERE path=$p;", "$p", p);
                        removed++;
                    }
                    // The NoCreate variant keeps a sweep from creating a project folder that does
                    // not exist yet.
                    string dir = JobItemsDirNoCreate();
                    string tilesDir = dir == null ? null : Path.Combine(dir, "Tiles");
                    if (tilesDir != null && Directory.Exists(tilesDir))
                    {
                        foreach (string f in Directory.GetFiles(tilesDir, "*.dwg"))
                        {
                            string nm = Path.GetFileNameWithoutExtension(f);
                            if (tileName(nm) && !named.Contains(nm))
                            {
                                // A file that cannot be deleted is noted and skipped; the rest of
                                // the sweep goes on.
                                try { File.Delete(f); removed++; }
                                catch (Exception ex) { Fault.Note("Db.SweepTileFiles — " + nm + " stays in this PC's cache", ex); }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part way leaves removed counting only what was already deleted.
                if (!NoSuchThing(ex)) Fault.Note("Db.SweepTileFiles — the old tile drawings stay", ex);
            }
            return removed;
        }

        /// <summary>Create the tiles' set-aside table on a project file opened on its
        /// own connection.</summary>
        internal static void EnsureTilePrevTable(SqliteConnection fileConn)
        {
            // Unqualified table name, for a connection opened on the project file itself. The
            // columns are those of the job's tile table plus kept_utc.
            using (var x = fileConn.CreateCommand())
            {
                x.CommandText = "CREATE TABLE IF NOT EXISTS job_drawn_tile_prev(\r\n  id TEXT PRIMARY KEY, kind TEXT NOT NULL, name TEXT, block_id TEXT, size_word TEXT, pattern_id TEXT,\r\n  w REAL NOT NULL, h REAL NOT NULL, sym TEXT, rule TEXT, latt TEXT, segs TEXT, block_name TEXT, pat_base TEXT, updated TEXT, kept_utc TEXT);";
                x.ExecuteNonQuery();
            }
        }

        /// <summary>Create the tiles' set-aside table in the attached project, once per
        /// project.</summary>
        private static void EnsureTilePrev(SqliteConnection c)
        {
            string scope = ScopeId();
            // _tilePrevMadeFor remembers the scope the table was last made for, so the CREATE runs
            // once per project rather than on every call.
            if (scope.Length == 0 || string.Equals(_tilePrevMadeFor, scope, StringComparison.Ordinal)) return;
            using (var x = c.CreateCommand())
            {
                x.CommandText = "CREATE TABLE IF NOT EXISTS proj.job_drawn_tile_prev(\r\n  id TEXT PRIMARY KEY, kind TEXT NOT NULL, name TEXT, block_id TEXT, size_word TEXT, pattern_id TEXT,\r\n  w REAL NOT NULL, h REAL NOT NULL, sym TEXT, rule TEXT, latt TEXT, segs TEXT, block_name TEXT, pat_base TEXT, updated TEXT, kept_utc TEXT);";
                x.ExecuteNonQuery();
            }
            // Set only after the CREATE succeeded, so a failed attempt is tried again next time.
            _tilePrevMadeFor = scope;
        }

        /// <summary>The tile as its previous save in this project left it. Null when
        /// there is none or no project.</summary>
        public static DrawnTileDef PreviousDrawnTile(string id)
        {
            // Reads the set-aside row for a tile id, or null when there is none.
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                EnsureCreated();
                if (ScopeId().Length == 0) return null;
                using (var c = Open())
                {
                    // Creating the table first lets a project with no set-aside yet read as none
                    // instead of failing.
                    EnsureTilePrev(c);
                    using (var r = c.CreateCommand())
                    {
                        r.CommandText = @"SELECT id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base
                                          FROM proj.job_drawn_tile_prev WHERE id=$i;";
                        r.Parameters.AddWithValue("$i", id);
                        using (var x = r.ExecuteReader())
                        {
                            if (!x.Read()) return null;
                            // Set-asides exist only in the project, so Job is always true, and
                            // BlockName may be the set-aside drawing's name that SaveDrawnTile
                            // gave it.
                            var p = ReadDrawn(x); p.Job = true;
                            return p;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!NoSuchThing(ex)) Fault.Note("Db.PreviousDrawnTile — read as none", ex);
                return null;
            }
        }

        /// <summary>Undo of the first save a tile had: the row was new then, so putting
        /// it back means taking it out. True when a row was removed.</summary>
        public static bool TakeBackFirstDrawnTile(DrawnTileDef d)
        {
            // Undoes a tile's first save by deleting its row, since that row did not exist before.
            if (d == null || string.IsNullOrEmpty(d.Id)) return false;
            try
            {
                EnsureCreated();
                // Scope is worked out again the way SaveDrawnTile did, so the delete targets the
                // table the row went into.
                bool scoped = JobScoped(d);   // the same scope switch the save made
                // A project tile without an attached project cannot be taken back, and false is
                // returned.
                if (scoped && ScopeId().Length == 0) return false;
                string tbl = scoped ? "proj.job_drawn_tiles" : "main.drawn_tiles";
                using (var c = Open())
                {
                    // Only a row the save actually made.
                    if (string.IsNullOrEmpty(ScalarTextParam(c, "SELECT id FROM " + tbl + " WHERE id=$i;", "$i", d.Id)))
                        return false;
                    // The table name is one of two fixed strings, and only the id is bound.
                    ExecParam(c, "DELETE FROM " + tbl + " WHERE id=$i;", "$i", d.Id);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.TakeBackFirstDrawnTile — the first tile stays kept as saved", ex);
                return false;
            }
        }

        /// <summary>Put a tile's set-aside back in its place. False with nothing changed
        /// where there is no set-aside or no project.</summary>
        public static bool PutBackPreviousDrawnTile(string id)
        {
            // Restores a tile's set-aside row into the project table.
            if (string.IsNullOrEmpty(id)) return false;
            try
            {
                EnsureCreated();
                if (ScopeId().Length == 0) return false;
                using (var c = Open())
                {
                    EnsureTilePrev(c);
                    // Without a set-aside for the id, nothing is touched and false is returned.
                    if (string.IsNullOrEmpty(ScalarTextParam(c, "SELECT id FROM proj.job_drawn_tile_prev WHERE id=$i;", "$i", id))) return false;
                    // Upsert from the set-aside row: it restores a deleted row or overwrites the
                    // current one. block_name comes back as stored there, which may be the
                    // set-aside drawing's name.
                    ExecParam(c, @"INSERT INTO proj.job_drawn_tiles(id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base,updated)
                                   SELECT id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base,updated
                                   FROM proj.job_drawn_tile_prev WHERE id=$i
                                   ON CONFLICT(id) DO UPDATE SET kind=excluded.kind,name=excluded.name,block_id=excluded.block_id,size_word=excluded.size_word,
                                   pattern_id=excluded.pattern_id,w=excluded.w,h=excluded.h,sym=excluded.sym,rule=excluded.rule,latt=excluded.latt,segs=excluded.segs,
                                   block_name=excluded.block_name,pat_base=excluded.pat_base,updated=excluded.updated;", "$i", id);
                    // Removing the set-aside means a second put-back for the same id returns
                    // false.
                    ExecParam(c, "DELETE FROM proj.job_drawn_tile_prev WHERE id=$i;", "$i", id);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.PutBackPreviousDrawnTile — the previous tile was not put back", ex);
                return false;
            }
        }

        /// <summary>Whether this tile is kept in the project: a look when its block is a
        /// job copy, pieces when its laying pattern is the job's.</summary>
        private static bool JobScoped(DrawnTileDef d)
        {
            // A look follows its block (IsJobCopy), and a pieces tile follows its laying pattern
            // (IsJobLayingPattern).
            return d != null && (d.IsLook ? IsJobCopy(d.BlockId) : IsJobLayingPattern(d.PatternId));
        }

        /// <summary>The size key a drawn look is kept under: length and width rounded to
        /// three decimals.</summary>
        public static string SizeKey(double l, double w)
        {
            // For example, l=2.5 and w=1.23456 give "2.5x1.235", and 1.0 gives "1" because "0.###"
            // drops trailing zeros. Math.Round here rounds halves to even.
            return Math.Round(l, 3).ToString("0.###", CultureInfo.InvariantCulture)
                 + "x" + Math.Round(w, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Column positions must match the SELECT lists in OneDrawn, GetDrawnTiles and
        /// PreviousDrawnTile.
        /// </summary>
        private static DrawnTileDef ReadDrawn(SqliteDataReader r)
        {
            // Null text reads as "". Empty sym, rule and latt fall back to none, same and grid,
            // and a null w or h reads as 0. Job is left for the caller to set.
            Func<int, string> T = i => r.IsDBNull(i) ? "" : r.GetString(i);
            return new DrawnTileDef
            {
                Id = T(0), Kind = T(1), Name = T(2), BlockId = T(3), SizeWord = T(4), PatternId = T(5),
                W = r.IsDBNull(6) ? 0 : r.GetDouble(6), H = r.IsDBNull(7) ? 0 : r.GetDouble(7),
                Sym = T(8).Length == 0 ? "none" : T(8), Rule = T(9).Length == 0 ? "same" : T(9),
                Latt = T(10).Length == 0 ? "grid" : T(10), Segs = DrawnTile.ParseSegs(T(11)),
                BlockName = T(12), PatBase = T(13)
            };
        }

        /// <summary>
        /// where is spliced into the SQL while values are bound. kv alternates parameter name and
        /// value, and a null value binds as DBNull.
        /// </summary>
        private static DrawnTileDef OneDrawn(bool job, string where, params string[] kv)
        {
            try
            {
                EnsureCreated();
                // A project lookup without an attached project returns null, so callers can fall
                // back to the library.
                if (job && ScopeId().Length == 0) return null;
                string tbl = job ? "proj.job_drawn_tiles" : "main.drawn_tiles";
                using (var c = Open())
                using (var r = c.CreateCommand())
                {
                    // With several matching rows, the one updated most recently is returned.
                    r.CommandText = @"SELECT id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base
                                      FROM " + tbl + " WHERE " + where + " ORDER BY updated DESC LIMIT 1;";
                    for (int i = 0; i < kv.Length; i += 2) r.Parameters.AddWithValue(kv[i], kv[i + 1] ?? (object)DBNull.Value);
                    using (var x = r.ExecuteReader())
                        if (!x.Read()) return null;
                        else { var d = ReadDrawn(x); d.Job = job; return d; }
                }
            }
            catch (Exception ex)
            {
                if (!NoSuchThing(ex)) Fault.Note("Db.DrawnTiles — a drawn tile could not be read", ex);
                return null;
            }
        }

        public static DrawnTileDef DrawnTileById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The project table is tried first, so a project row shadows a library row with the
            // same id.
            return OneDrawn(true, "id=$i", "$i", id) ?? OneDrawn(false, "id=$i", "$i", id);
        }

        public static DrawnTileDef DrawnTileByBase(string patBase)
        {
            if (string.IsNullOrEmpty(patBase)) return null;
            // pat_base is matched case-insensitively, again with the project first.
            return OneDrawn(true, "pat_base=$b COLLATE NOCASE", "$b", patBase)
                ?? OneDrawn(false, "pat_base=$b COLLATE NOCASE", "$b", patBase);
        }

        public static DrawnTileDef DrawnLookFor(string blockId, double l, double w)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            // Only one table is searched, chosen by whether the block is a job copy. size_word
            // must equal the text SizeKey makes for the same l and w.
            return OneDrawn(IsJobCopy(blockId), "kind='look' AND block_id=$b AND size_word=$s",
                            "$b", blockId, "$s", SizeKey(l, w));
        }

        public static DrawnTileDef DrawnPiecesFor(string patternId)
        {
            if (string.IsNullOrEmpty(patternId)) return null;
            // Only one table is searched, chosen by whether the pattern is the job's.
            return OneDrawn(IsJobLayingPattern(patternId), "kind='pieces' AND pattern_id=$p", "$p", patternId);
        }

        /// <summary>Every drawn look a block carries in one table, keyed by
        /// "size|pattern-base", with a label of its size and rule.</summary>
        internal static SortedDictionary<string, string> DrawnLooksOn(SqliteConnection c, string table, string blockId)
        {
            // For example, size_word "2.5x1.25", pat_base "P" and rule same give key "2.5x1.25|P"
            // with label "2.5 × 1.25 " plus RuleName("same"). A later row with the same key
            // replaces the earlier one.
            var outp = new SortedDictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT size_word, rule, pat_base FROM " + table + " WHERE block_id=$b AND kind='look';";
                    q.Parameters.AddWithValue("$b", blockId);
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                            outp[(r.IsDBNull(0) ? "" : r.GetString(0))
                                 + "|" + (r.IsDBNull(2) ? "" : r.GetString(2))]
                                = (r.IsDBNull(0) ? "" : r.GetString(0).Replace("x", " × ")) + " "
                                  + DrawnTile.RuleName(r.IsDBNull(1) ? "same" : r.GetString(1));
                }
            }
            catch (Exception ex)
            {
                // On failure, whatever was read so far is returned.
                if (!NoSuchThing(ex)) Fault.Note("Db.DrawnLooksOn — the drawn looks were not compared", ex);
            }
            return outp;
        }

        public static void SaveDrawnTile(DrawnTileDef d)
        {
            if (d == null) return;
            // PatBase is filled before the scope is decided and before both writes, so the
            // set-aside and the new row carry it.
            if (string.IsNullOrEmpty(d.PatBase)) d.PatBase = DrawnTile.PatBaseFor(d);
            EnsureCreated();
            // The caller's Job flag is replaced by JobScoped, so scope always follows the block or
            // pattern.
            d.Job = JobScoped(d);
            using (var c = Open())
            {
                if (d.Job)
                {
                    // The set-aside first: this row as it is now, so a later undo can put
                    // it back. Where it carries the block name being saved, the set-aside
                    // takes the set-aside drawing's name.
                    try
                    {
                        EnsureTilePrev(c);
                        // The old set-aside goes first. If there is no current row (a first save),
                        // none is made, which is the case TakeBackFirstDrawnTile undoes.
                        ExecParam(c, "DELETE FROM proj.job_drawn_tile_prev WHERE id=$id;", "$id", d.Id);
                        // For example, block_name LS_DT_A becomes LS_DT_A_prev in the set-aside,
                        // the name KeepTileFile gives the set-aside drawing, so the two are kept
                        // together.
                        ExecParam(c, @"INSERT INTO proj.job_drawn_tile_prev(id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base,updated,kept_utc)
                                       SELECT id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,
                                              CASE WHEN block_name=$bn THEN $bp ELSE block_name END, pat_base, updated, $u
                                       FROM proj.job_drawn_tiles WHERE id=$id;",
                            "$id", d.Id, "$bn", d.BlockName ?? "", "$bp", TilePrevName(d.BlockName),
                            "$u", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    }
                    catch (Exception ex) { Fault.Note("Db.SaveDrawnTile — the previous tile was not kept (a Ctrl+Z cannot put it back)", ex); }
                }
                // Upsert by id. w and h are written with "R" so doubles read back unchanged, and
                // missing texts get the same defaults ReadDrawn applies. Library tiles get no
                // set-aside.
                ExecParam(c, @"INSERT INTO " + (d.Job ? "proj.job_drawn_tiles" : "main.drawn_tiles") + @"(id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base,updated)
                               VALUES($id,$k,$n,$b,$s,$p,$w,$h,$sy,$r,$l,$g,$bn,$pb,$u)
                               ON CONFLICT(id) DO UPDATE SET kind=$k,name=$n,block_id=$b,size_word=$s,pattern_id=$p,w=$w,h=$h,
                                   sym=$sy,rule=$r,latt=$l,segs=$g,block_name=$bn,pat_base=$pb,updated=$u;",
                    "$id", d.Id, "$k", d.IsLook ? "look" : "pieces", "$n", d.Name ?? "",
                    "$b", d.BlockId ?? "", "$s", d.SizeWord ?? "",
                    "$p", d.PatternId ?? "", "$w", d.W.ToString("R", CultureInfo.InvariantCulture),
                    "$h", d.H.ToString("R", CultureInfo.InvariantCulture), "$sy", d.Sym ?? "none",
                    "$r", d.Rule ?? "same", "$l", d.Latt ?? "grid",
                    "$g", DrawnTile.SegsText(d.Segs), "$bn", d.BlockName ?? "", "$pb", d.PatBase,
                    "$u", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public static List<DrawnTileDef> GetDrawnTiles()
        {
            // Only the library table is listed, newest first, and Job stays at its default.
            var outp = new List<DrawnTileDef>();
            try
            {
                EnsureCreated();
                using (var c = Open())
                using (var r = c.CreateCommand())
                {
                    r.CommandText = @"SELECT id,kind,name,block_id,size_word,pattern_id,w,h,sym,rule,latt,segs,block_name,pat_base
                                      FROM main.drawn_tiles ORDER BY updated DESC;";
                    using (var x = r.ExecuteReader())
                        while (x.Read()) outp.Add(ReadDrawn(x));
                }
            }
            catch (Exception ex)
            {
                if (!NoSuchThing(ex)) Fault.Note("Db.GetDrawnTiles — the drawn tiles read as none", ex);
            }
            return outp;
        }

        // Each drawn tile is listed as a laying pattern: it is given one under a unique
        // name, and then saved.
        public static string AddDrawnLayingPattern(DrawnTileDef d)
        {
            // For example, if "Drawn Pattern" and "Drawn Pattern 2" are taken, the tile gets
            // "Drawn Pattern 3".
            string name = string.IsNullOrWhiteSpace(d.Name) ? "Drawn Pattern" : d.Name.Trim();
            string unique = name;
            for (int i = 2; LayingPatternByName(unique) != null; i++) unique = name + " " + i;
            d.Name = unique;
            // With an attached project the pattern is the job's, otherwise the library's.
            string id = ScopeId().Length > 0 ? AddJobLayingPattern(unique, null) : AddLayingPattern(unique);
            SetLayingPatternBond(id, "DRAWN", 0);
            // PatternId is set before saving, so JobScoped picks the table by the new pattern.
            d.PatternId = id;
            SaveDrawnTile(d);
            return id;
        }

        // Note a fault once per session per place; later ones are dropped.
        private static void NoteOnce(string where, Exception ex)
        {
            // The whole note is wrapped so that a failure in logging never reaches the query path.
            try
            {
                lock (_saidOnce)
                {
                    // _saidOnce is a shared set, locked for the check; only the first Add for a
                    // place returns true.
                    if (!_saidOnce.Add(where)) return;
                }
                Fault.Note(where + "  [first occurrence only — this sits on the per-query path and is recorded once per session]", ex);
            }
            catch { }
        }
    }
}
