using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Library database: a SQLite file in the library folder.
    /// </summary>
    public static partial class Db
    {
        /// <summary>
        /// REMEMBER a library that exists (holds library.db or landscape_suite.db), on this machine.
        /// </summary>
        internal static void Remember(string dir)
        {
            try {
                if (!HasDb(dir)) return;
                // having a db is not enough when it is EMPTY. When the pointer already names another
                // folder, an empty library here is a stand-in: it is reported, not remembered, so the
                // pointer keeps naming the real library.
                if (!HasRealDb(dir) && !string.IsNullOrEmpty(RootPointerSaid)
                        && !string.Equals(RootPointerSaid, dir, StringComparison.OrdinalIgnoreCase)) {
                    LibraryNotFound = RootPointerSaid;
                    LibraryStandIn = dir;
                    return;
                }
                var f = RootPointerPath;
                var fdir = System.IO.Path.GetDirectoryName(f);
                if (!Directory.Exists(fdir)) Directory.CreateDirectory(fdir);
                // be idempotent when it is already right: a pointer that already names this folder is
                // not rewritten. The comparison is on the FULL PATH.
                if (File.Exists(f))
                {
                    // The comparison ignores case and the file's surrounding whitespace, so
                    // "C:\Lib" and "c:\lib " count as the same and the file is left untouched.
                    if (string.Equals((File.ReadAllText(f) ?? "").Trim(), dir,
                            StringComparison.OrdinalIgnoreCase)) return;
                }
                File.WriteAllText(f, dir);
            } catch { }
        }
        // the library the pointer names and the empty stand-in being used instead of it; both null
        // unless Remember found such a stand-in
        public static string LibraryNotFound { get; private set; }
        public static string LibraryStandIn  { get; private set; }

        // how many records are in THIS LIBRARY — or -1 when the file cannot be read, so the failure
        // can be told apart from the empty answer
        public static int ItemCount()
        {
            try {
                using (var c = Open())
                using (var cmd = c.CreateCommand()) {
                    cmd.CommandText = "SELECT COUNT(*) FROM blocks;";
                    // COUNT(*) always returns one row; the null fallback only guards the
                    // conversion.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            } catch { return -1; }
        }

        // Say which library THIS machine is using. This remembers it ON THIS MACHINE only.
        //
        // It will not accept a folder with no library.db (or its original name) in it, nor an empty library.
        public static bool UseLibrary(string dir, out string why)
        {
            why = null;
            try {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { why = "that folder does not exist."; return false; }
                if (!HasDb(dir)) { why = "there is no library database (library.db or landscape_suite.db) in that folder."; return false; }
                if (!HasRealDb(dir)) { why = "that library is empty — it holds no items. Pick the folder that holds your real library, or keep the one you are on."; return false; }
                var cur = RootPointerPath;
                var cdir = System.IO.Path.GetDirectoryName(cur);
                if (!Directory.Exists(cdir)) Directory.CreateDirectory(cdir);
                // The pointer is written only after every check has passed; a rejected folder
                // leaves the current library in place.
                File.WriteAllText(cur, dir);
                // forget the library and the caches kept for it so the next use rebinds
                LibraryNotFound = null; LibraryStandIn = null;
                // _root is cleared so RootDir is worked out again from the new pointer on next
                // use.
                _root = null; _ready = false;
                try { ReleaseAllConnections(); } catch { }
                try { InvalidateSettings(); } catch { }
                try { DropProjSet(); } catch { }
                try { InvalidateJobItemProps(); } catch { }
                try { InvalidateOwnColumns(); } catch { }
                lock (LibLock) { _libAsked = null; _libUse = null; }
                // Setting the flag back to 0 lets StartJobScanOnce run again for the new library.
                System.Threading.Interlocked.Exchange(ref _jobScanStarted, 0);
                return true;
            } catch (Exception ex) { why = ex.Message; return false; }
        }
        /// <summary>True when the folder has a library file in it.</summary>
        public static bool IsLibraryFolder(string dir)
        { return HasDb(dir); }

        // the raw pointer this machine wrote itself, or null
        public static string RootPointerSaid
        {
            get
            {
                try {
                    var p = RootPointerReadPath;
                    return (p != null && File.Exists(p)) ? (File.ReadAllText(p) ?? "").Trim() : null;
                } catch { return null; }
            }
        }

        public static string DbPath { get { return LandscapeSuite.Core.LibraryHome.DbFileIn(RootDir); } }

        /// <summary>
        /// Say which folder is to become the library. When the folder ALREADY holds one, that is the same as
        /// using it; when it does not, one is started there only when createIfEmpty is true.
        /// </summary>
        public static string SwitchLibrary(string dir, bool createIfEmpty)
        {
            if (string.IsNullOrWhiteSpace(dir)) throw new ArgumentException("no folder");
            // The trailing backslash is trimmed before the path is made full, so "D:\Lib\" and
            // "D:\Lib" give the same string for the pointer and for the comparisons below.
            dir = Path.GetFullPath(dir.Trim().TrimEnd('\\'));
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException(dir);
            bool had = IsLibraryFolder(dir);
            if (!had && !createIfEmpty)
                throw new InvalidOperationException("no library in " + dir + " — there is no library database (library.db or landscape_suite.db) in that folder");

            if (!had) LibraryHome.NewLibraryHere(dir);

            // release every connection the OLD library had open before it is forgotten
            try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { }

            LibraryHome.Forget();
            try { ClearPictureCache(); } catch { }

            // Under ReadyLock, so EnsureCreated cannot mark ready for the old root while the
            // switch is under way.
            lock (ReadyLock) { _ready = false; _root = dir; }
            lock (LibLock) { _libAsked = null; _libUse = null; LibraryMoved = null; }
            LibraryNotFound = null; LibraryStandIn = null;
            InvalidateSettings();
            try { InvalidateBlockProps(); } catch { }
            try { InvalidateJobItemProps(); } catch { }
            try { InvalidateOwnColumns(); } catch { }
            try { InvalidateJobCopies(); } catch { }
            try { LibraryChanged(); } catch { }
            lock (FactsLock) { _facts.Clear(); }
            // a test session follows the switch through its own knob
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT")))
                Environment.SetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT", dir);
            // Remember the chosen folder on this machine
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT")))
            {
                try {
                    var f = RootPointerPath;
                    var fdir = Path.GetDirectoryName(f);
                    if (!string.IsNullOrEmpty(fdir) && !Directory.Exists(fdir)) Directory.CreateDirectory(fdir);
                    File.WriteAllText(f, dir);
                } catch (Exception pex) { Fault.Note("Db.SwitchLibrary — the pointer was not written; next launch works it out again", pex); }
            }

            // This runs after the root and pointer change, so the tables are made in the new
            // folder.
            EnsureCreated();   // COMMITS: every table the new folder might not have yet
            try { Seeder.Run(); } catch (Exception sex) { Fault.Note("Db.SwitchLibrary — the new library was not seeded", sex); }

            try { SetSessionProject("", true); } catch { }

            // a library_root setting that names another folder is cleared; one that already agrees needs no write
            try {
                var lr = GetSetting("library_root");
                // The stored value gets the same trim and full path as dir, so an equal path
                // written another way is not cleared.
                if (!string.IsNullOrEmpty(lr) && !string.Equals(System.IO.Path.GetFullPath(lr.TrimEnd('\\')), dir, StringComparison.OrdinalIgnoreCase)) SetSetting("library_root", "");
            } catch { }

            // Cleared a second time: the GetSetting and SetSetting calls above may have been
            // answered from the new settings before library_root was reset.
            lock (LibLock) { _libAsked = null; _libUse = null; LibraryMoved = null; }
            // the projects folder is read again for the new library
            System.Threading.Interlocked.Exchange(ref _jobScanStarted, 0);
            try { StartJobScanOnce(); } catch (Exception sex) { Fault.Note("Db.SwitchLibrary — the projects folder was not read again; the next start reads it", sex); }
            try { LandscapeSuite.Core.AcadPatterns.TidyAtLoad(); }
            catch (Exception cex) { Fault.Note("Db.SwitchLibrary — the AutoCAD-named patterns were not tidied", cex); }

            int n = 0; try { n = ItemCount(); } catch { n = 0; }
            // With n = 1 this reads "1 item", otherwise "items"; a failed count shows as "-1
            // items".
            return (had ? "library is now " : "new empty library started at ") + dir + " · " + n + " item" + (n == 1 ? "" : "s");
        }

        /// <summary>
        /// THE ROOT CATEGORY WITH THIS NAME AMONG THE GIVEN ONES, the one with the MOST CHILDREN — ties going
        /// to the earliest.
        /// </summary>
        public static Category RootNamedIn(List<Category> cats, string name)
        {
            if (cats == null) return null;
            if (string.IsNullOrEmpty(name)) return null;
            Category best = null; int bestKids = -1;
            foreach (var cr in cats)
            {
                if (cr == null || cr.ParentId != null) continue;      // roots only
                if (!string.Equals(cr.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                // Children are counted across the whole list, so the cost grows with the square of
                // the list for each root that matches.
                int kids = 0; foreach (var x in cats) if (x != null && x.ParentId == cr.Id) kids++;
                // The strict > keeps the earliest root when counts tie; bestKids starts at -1 so a
                // root with no children still wins when it is the only match.
                if (kids > bestKids) { bestKids = kids; best = cr; }
            }
            return best;
        }

        // the library root recorded in the library's settings, or RootDir when none is recorded or the
        // recorded folder is not on this PC
        public static string LibraryRoot
        {
            get
            {
                var s = GetSetting("library_root");
                if (string.IsNullOrEmpty(s)) return RootDir;
                lock (LibLock) {
                    // The folder check is cached per recorded value; a different value triggers a
                    // fresh Directory.Exists test.
                    if (string.Equals(s, _libAsked, StringComparison.OrdinalIgnoreCase)) return _libUse ?? RootDir;
                    _libAsked = s;
                    bool ok = false; try { ok = Directory.Exists(s); } catch { }
                    // RootDir is only a fallback. The setting is not changed, so the recorded
                    // folder is used again once it can be reached.
                    _libUse = ok ? s : RootDir;
                    if (ok) LibraryMoved = null;
                    else {
                        LibraryMoved = "The library folder recorded in this database is \"" + s +
                            "\", which is not on this PC. Using " + RootDir + " instead for now " +
                            "— the recorded folder is left alone, so it will be used again as soon as it is reachable. " +
                            "Settings ▸ library folder is where to point it at this machine's library.";
                        try { Fault.Note("Db.LibraryRoot — recorded library \"" + s + "\" is not on this PC; using " + RootDir, new DirectoryNotFoundException(s)); } catch { }
                    }
                    return _libUse;
                }
            }
            set { SetSetting("library_root", value); lock (LibLock) { _libAsked = null; _libUse = null; LibraryMoved = null; } }
        }

        /// <summary>
        /// WHERE WE FELL BACK to, or null. This is a STATUS, not an event.
        /// </summary>
        public static string LibraryMoved { get; private set; }

        public static bool IsReady
        {
            get { return ReadyForThisRoot(); }
        }

        // whether the process started with the test-root knob set; sampled once
        static bool KnobAtStart
        {
            get
            {
                // 0 means not sampled yet, 1 knob set, 2 unset. Later changes to the variable do
                // not change this answer.
                if (_knobAtStart == 0)
                    _knobAtStart = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT")) ? 2 : 1;
                return _knobAtStart == 1;
            }
        }

        // ready, and — in a test session — ready for the root the knob names now
        static bool ReadyForThisRoot()
        {
            if (!_ready) return false;
            if (!KnobAtStart) return true;
            var knob = Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT");
            // A knob cleared during the session keeps the current root ready.
            return string.IsNullOrEmpty(knob) || string.Equals(knob, _readyRoot, StringComparison.OrdinalIgnoreCase);
        }

        // the test root moved: drop every connection and cache that belonged to the old one
        static void LetGoOfTheOldTestRoot()
        {
            _ready = false;
            try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { }
            try { LibraryHome.Forget(); } catch { }
            try { ClearPictureCache(); } catch { }
            lock (LibLock) { _libAsked = null; _libUse = null; LibraryMoved = null; }
            LibraryNotFound = null; LibraryStandIn = null;
            try { InvalidateSettings(); } catch { }
            try { DropProjSet(); } catch { }
            try { InvalidateBlockProps(); } catch { }
            try { InvalidateJobItemProps(); } catch { }
            try { InvalidateOwnColumns(); } catch { }
            try { InvalidateJobCopies(); } catch { }
            lock (FactsLock) { _facts.Clear(); }
        }

        public static void EnsureCreated()
        {
            if (KnobAtStart)
            {
                var touched = TestRootTouched;
                if (touched != null) { try { touched(RootDir); } catch { } }
            }
            if (ReadyForThisRoot()) return;
            lock (ReadyLock)
            {
                // Checked again under the lock: another thread may have finished the setup while
                // this one waited.
                if (ReadyForThisRoot()) return;
                // _ready with a different ready root means a test session moved its knob; the old
                // root's pools and caches are dropped before this one is opened.
                if (_ready) LetGoOfTheOldTestRoot();
                Directory.CreateDirectory(RootDir);
                // Init is tried every time setup runs; a second call throwing is swallowed so
                // setup carries on.
                try { SQLitePCL.Batteries_V2.Init(); } catch { }
                using (var c = Open())
                {
                    // WAL lets readers keep reading while the background project scan writes; the
                    // 3 second busy timeout makes a locked write wait before it fails.
                    Exec(c, "PRAGMA main.journal_mode=WAL;");
                    Exec(c, "PRAGMA busy_timeout=3000;");
                    Exec(c, "CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);");
                    Migrate(c);
                    // the attached project file gets its own tables when it has none yet
                    try {
                        bool hasSheets = false;
                        string projFile = null;
                        using (var cmd = c.CreateCommand()) {
                            // No row means no "proj" database is attached, and projFile stays null
                            // so nothing is created. An empty file name is a temporary attachment,
                            // so its schema goes to ScratchProjPath instead.
                            cmd.CommandText = "SELECT file FROM pragma_database_list WHERE name='proj';";
                            using (var r = cmd.ExecuteReader())
                                if (r.Read()) projFile = r.IsDBNull(0) ? "" : r.GetString(0);
                        }
                        if (projFile != null) {
                            using (var cmd = c.CreateCommand()) {
                                cmd.CommandText = "SELECT 1 FROM proj.sqlite_master WHERE type='table' AND name='project_sheets';";
                                hasSheets = cmd.ExecuteScalar() != null;
                            }
                            if (!hasSheets) EnsureFileSchema(projFile.Length == 0 ? ScratchProjPath : projFile);
                        }
                    } catch (Exception ex) { Fault.Note("Db.EnsureCreated — the scratch project file's schema", ex); }
                }
                // A test session never writes the machine's pointer, so it cannot redirect the
                // real library.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT")))
                    Remember(RootDir);
                // _readyRoot is set before _ready, so a reader that sees _ready true compares
                // against this root.
                _readyRoot = RootDir;
                _ready = true;
            }
        }

        // the projects folder is scanned once per session, on a background thread; never in a test session
        internal static void StartJobScanOnce()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT"))) return;
            // The exchange guarantees only the first caller queues the scan, however many threads
            // call at once.
            if (Interlocked.Exchange(ref _jobScanStarted, 1) == 1) return;
            try {
                // The paths are captured now, so a library switch during the scan does not change
                // the files this scan uses.
                var dbPath = DbPath; var jobsDir = JobsFolder;
                ThreadPool.QueueUserWorkItem(_ => {
                    try { StampEveryJobFileOnce(dbPath, jobsDir); }
                    catch (Exception ex) { Fault.Note("Db — project files were not stamped", ex); }
                    int found = 0;
                    // The flag is reset before each pass; the reconcile sets it when a lock
                    // stopped it.
                    ReconcileLostToLock = false;
                    try { found = ReconcileJobsFromFiles(dbPath, jobsDir); }
                    catch (Exception ex) { Fault.Note("Db — the project list was not rebuilt", ex); }
                    try { var h = JobsIndexed; if (h != null) h(found); }
                    catch (Exception ex) { Fault.Note("Db — the project list was not announced", ex); }
                    // a pass that lost a lock gets one more pass, 45 seconds later
                    if (ReconcileLostToLock) {
                        // The timer is kept in a local that the callback disposes, so it fires
                        // only once. The 45000 ms due time with an Infinite period means a single
                        // later pass.
                        System.Threading.Timer again = null;
                        again = new System.Threading.Timer(state => {
                            try { again.Dispose(); } catch { }
                            ReconcileLostToLock = false;
                            try { found = ReconcileJobsFromFiles(dbPath, jobsDir); }
                            catch (Exception ex) { Fault.Note("Db — the project list was not rebuilt (second pass)", ex); }
                            try { var h = JobsIndexed; if (h != null) h(found); }
                            catch (Exception ex) { Fault.Note("Db — the project list was not announced (second pass)", ex); }
                        }, null, 45000, Timeout.Infinite);
                    }
                });
            } catch (Exception ex) { Fault.Note("Db — the project scan was not started", ex); }
        }

        // fires when the projects folder scan finishes, with the number of projects found
        public static event Action<int> JobsIndexed;

        static bool ColumnExists(Microsoft.Data.Sqlite.SqliteConnection c, string table, string column)
        {
            using (var cmd = c.CreateCommand()) {
                // The table name is put straight into the SQL text, so it must be a fixed name
                // from this code.
                cmd.CommandText = "PRAGMA table_info(" + table + ");";
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// The schema_version an install wrote that this build does not know, or 0.
        /// </summary>
        public static int SchemaAhead { get; private set; }

        static void MigFail(int version, string what, Exception ex)
        {
            // The message states that the stamp stops at version - 1, which matches what MigStop
            // writes.
            Fault.Note("Db.Migrate v" + version + " — " + what + " DID NOT RUN; it was rolled back whole, " +
                "the schema is stamped through v" + (version - 1) + " only, and the next launch retries it", ex);
        }

        // Run one migration block as a unit; true on success, false when it could not run. Never
        // rethrows: a failure is rolled back at once, so the connection stays reusable.
        static bool MigAtomic(int version, string what, Microsoft.Data.Sqlite.SqliteConnection c, Action body)
        {
            // IMMEDIATE takes the write lock before the body runs, so a busy database fails here,
            // with nothing done, instead of partway through the block.
            try { Exec(c, "BEGIN IMMEDIATE;"); }
            catch (Exception ex) { MigFail(version, what + " (the database would not give up a write lock)", ex); return false; }
            try { body(); Exec(c, "COMMIT;"); return true; }
            catch (Exception ex)
            {
                // The rollback must come before MigFail returns false; an open transaction left on
                // this connection would make the next block's BEGIN fail.
                try { Exec(c, "ROLLBACK;"); } catch { }
                MigFail(version, what, ex);
                return false;
            }
        }

        /// <summary>
        /// THE VERSION A MIGRATION WAS INTERRUPTED AT, or 0 — set by a migration block that could not run
        /// to the end.
        /// </summary>
        public static int MigrationStoppedAt { get; private set; }
        public static string MigrationStoppedWhy { get; private set; }

        // stamps the schema version; an existing higher stamp is never lowered
        static void StampSchema(Microsoft.Data.Sqlite.SqliteConnection c, int version)
        {
            // The CASE keeps the larger of the stored and new versions, compared as integers: with
            // 7 stored, stamping 5 leaves 7 and stamping 9 writes 9. A text comparison would rank
            // "10" below "9".
            ExecParam(c, @"INSERT INTO settings(key,value) VALUES('schema_version',$v)
                           ON CONFLICT(key) DO UPDATE SET value =
                             CASE WHEN CAST(settings.value AS INTEGER) > CAST($v AS INTEGER)
                                  THEN settings.value ELSE $v END;",
                "$v", version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // A migration block that could not finish: the sentinel is set and kept in the settings table,
        // and the stamp names only the versions before it.
        static void MigStop(Microsoft.Data.Sqlite.SqliteConnection c, int version, string what)
        {
            MigrationStoppedAt = version;
            MigrationStoppedWhy = "v" + version + " — " + what;
            // Stamping version - 1 means a stop at v12 leaves the stamp at 11, so the next launch
            // starts again at the block that failed. StampSchema never lowers a higher stamp
            // already there.
            try { StampSchema(c, version - 1); } catch { }   // never claim the block it could not do
            try {
                ExecParam(c, @"INSERT INTO settings(key,value) VALUES($k,$v)
                               ON CONFLICT(key) DO UPDATE SET value=$v;",
                    "$k", "migrate_stopped_at", "$v", version.ToString(System.Globalization.CultureInfo.InvariantCulture));
                ExecParam(c, @"INSERT INTO settings(key,value) VALUES($k,$v)
                               ON CONFLICT(key) DO UPDATE SET value=$v;",
                    "$k", "migrate_stopped_why", "$v", MigrationStoppedWhy ?? "");
            } catch { }
        }
    }
}
