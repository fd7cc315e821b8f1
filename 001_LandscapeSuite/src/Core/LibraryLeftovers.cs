/*
 * Finds what is left in an old library folder after a move, and then either sends each chosen item
 * to the Recycle Bin or moves it into This PC's inbox or onto the new library's backup shelves.
 * Find walks the old root's top-level entries. It folds the database files into one row, gives
 * every other entry a reason and a default tick by its name, and locks any row that holds a
 * project file; it also adds an older Documents library and the bundle's set-aside copies. Foot
 * and ActWords summarise the ticked, unlocked rows, and Apply acts on the ticked ones, checking
 * each again against the library in use and the new one. When Remove is refused, HeldFiles, IsHeld
 * and HolderOf find which files are open and by whom, and RefusedWords turns that into the message
 * of a Refused exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LandscapeSuite.Core
{
    public static class LibraryLeftovers
    {
        /// <summary>
        /// Shell delete settings for SHFileOperation: FOF_ALLOWUNDO sends items to the Recycle Bin,
        /// and the silent, no-confirmation and no-error-UI flags keep dialogs from appearing, so a
        /// failure comes back only as a return code.
        /// </summary>
        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x4;
        private const ushort FOF_NOCONFIRMATION = 0x10;
        private const ushort FOF_ALLOWUNDO = 0x40;
        private const ushort FOF_NOERRORUI = 0x0400;

        /// <summary>
        /// Used only by IsHeld. Asking for DELETE access while sharing read, write and delete fails
        /// only when another open handle does not share delete, and backup semantics lets
        /// CreateFileW open the path without any other access.
        /// </summary>
        private const uint DELETE = 0x00010000;
        private const uint FILE_SHARE_ALL = 1 | 2 | 4;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        /// <summary>
        /// SetLastError is on so that IsHeld can read the Win32 error after a failed open.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// Restart Manager calls that HolderOf makes in this order: start a session, register the
        /// files, call RmGetList twice, and end the session.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint session, int flags, string key);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint session);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint session, uint nFiles, string[] files,
                                                      uint nApps, IntPtr apps, uint nServices, string[] services);

        /// <summary>
        /// The first call passes a null array to learn how many entries are needed, and the second
        /// call fills an array of that size.
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint session, out uint needed, ref uint count,
                                            [In, Out] RM_PROCESS_INFO[] info, ref uint rebootReasons);

        /// <summary>
        /// One line in the leftovers list. Path and Also name what is acted on, Files and Bytes
        /// come from Measure, Act picks the action, Ticked decides whether Apply acts on it, and
        /// Locked makes Apply keep the row whatever the tick says.
        /// </summary>
        public sealed class Row
        {
            /// <summary>
            /// The first or only path; the library row puts its other files in Also.
            /// </summary>
            public string Path;
            public string What;
            public string Why;
            /// <summary>
            /// Totals found by Measure or Size. A file that cannot be read counts 0 bytes.
            /// </summary>
            public long Bytes;
            public int Files;
            public Act Act;
            /// <summary>
            /// Foot and ActWords count a row only when it is ticked and not locked. LockIfProject
            /// clears this flag whenever it locks a row.
            /// </summary>
            public bool Ticked;
            public bool Locked;
            public string LockedWhy;
            // The old database's files belong together: one row for all of them.
            public readonly List<string> Also = new List<string>();
        }

        /// <summary>
        /// Remove goes through Remove and the Recycle Bin. The other two move files instead,
        /// through MoveInto and MoveOntoShelves, and so never delete the data.
        /// </summary>
        public enum Act
        {
            Remove,
            // The imports the last job fetched, not yet written into anything.
            ToInbox,
            // Backups go onto the new library's backup shelves.
            ToBackups,
        }

        /// <summary>
        /// Apply's tally. Removed, Moved and Kept count rows, not files. Bytes adds the Bytes of
        /// each row removed or moved. Problems holds one line for each row that was not done.
        /// </summary>
        public sealed class Outcome
        {
            public int Removed;
            public int Moved;
            public int Kept;
            public long Bytes;
            public readonly List<string> Problems = new List<string>();
            // Why a named folder was kept, keyed by path.
            public readonly Dictionary<string, string> Notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Built at the end of Apply, for example "2 removed · 1 moved · " followed by the size
            /// in the form LibraryMove.Mb gives.
            /// </summary>
            public string Said;
        }

        /// <summary>
        /// Returns an empty list when oldRoot is null, empty or missing. Otherwise each top-level
        /// entry gives one row, except the move note and the database files, which all share the
        /// single library row.
        /// </summary>
        public static List<Row> Find(string oldRoot, string newRoot)
        {
            var rows = new List<Row>();
            if (String.IsNullOrEmpty(oldRoot) || !Directory.Exists(oldRoot)) return rows;
            // Per-name counts from the last move's log, used for the "N of its M files were
            // copied" wording below. The map is empty when there is no log.
            var copied = CopiedCounts(newRoot);
            // The database and library.json are one library: one row.
            Row library = new Row { What = "The Old Database", Act = Act.Remove, Ticked = false };

            // Entries are sorted ignoring case, so the rows come out in a stable order. If the
            // folder cannot be listed, there are no rows.
            foreach (var p in Entries(oldRoot))
            {
                string name = Path.GetFileName(p);
                // The note left where the library used to be is not debris.
                if (String.Equals(name, "This Library Moved.txt", StringComparison.OrdinalIgnoreCase)) continue;
                bool dir = Directory.Exists(p);
                // A file whose name starts with landscape_suite.db, or that is library.json, joins
                // the library row. The first one found becomes Path, the rest go in Also, and
                // sizes and counts add up.
                if (!dir && (name.StartsWith("landscape_suite.db", StringComparison.OrdinalIgnoreCase) || name.Equals("library.json", StringComparison.OrdinalIgnoreCase)))
                {
                    if (library.Path == null) library.Path = p; else library.Also.Add(p);
                    library.Bytes += Size(p);
                    library.Files++;
                    continue;
                }

                // Measure runs before the switch so that Files is known when the reason text is
                // built.
                var r = new Row { Path = p, Act = Act.Remove };
                Measure(r);
                // Matched on the lowercased name, so the case of a folder's name does not change
                // how it is treated.
                switch (name.ToLowerInvariant())
                {
                    case "symbols":
                    case "hatches":        // band patterns and edge tiles
                    case "blocks":
                    case "photos":
                    case "thumbs":
                    case "callouts":       // the old machine's diagram overlays
                    case "linetypes":
                    case "tiles":
                    case "presentation":   // the old machine's render-back cache
                    case "fromprojects":   // renderings the old machine brought from other projects
                    case "plot styles":    // the old machine's CTB pens — system, not library
                        // What the move copied is in the new library; the rest
                        // is used by nothing.
                        int copiedN;
                        // A name missing from the log leaves copiedN at 0. For example, Files 120
                        // and copiedN 100 give "100 of its 120 files were copied into the new
                        // library; the rest are used by nothing (…)". When copiedN is at least
                        // Files, the tail after the semicolon is left off.
                        copied.TryGetValue(name, out copiedN);
                        r.What = name;
                        r.Why = copiedN.ToString("#,##0", CultureInfo.InvariantCulture) + " of its " + r.Files.ToString("#,##0", CultureInfo.InvariantCulture)
                              + " files were copied into the new library"
                              + (r.Files > copiedN
                                   ? "; the rest are used by nothing (no item points at them"
                                     + (name.Equals("hatches", StringComparison.OrdinalIgnoreCase) ? ", or generated band patterns the suite makes again" : "")
                                     + ")"
                                   : "");
                        // These folders start ticked, while backups, exports, snapshots, projects
                        // and unknown entries start unticked.
                        r.Ticked = true;
                        break;
                    case "imports":
                        r.What = "Imports"; r.Act = Act.ToInbox; r.Ticked = true;
                        r.Why = "what the importers fetched: moved into " + ThisPc.Inbox + ", nothing written over";
                        break;
                    case "backups":
                        r.What = "Backups"; r.Act = Act.ToBackups; r.Ticked = false;
                        r.Why = "the old archives and before-a-change copies: moved onto the new library's Backups shelves";
                        break;
                    case "exports":
                        r.What = "Exports"; r.Ticked = false;
                        r.Why = "logs, old schedules and the DWG copies made before a restyle; a project's output is beside its file now";
                        break;
                    case "projectcache":
                    case "tablecrops":
                        r.What = name.Equals("projectcache", StringComparison.OrdinalIgnoreCase) ? "Project Cache" : "Table Crops";
                        r.Ticked = true; r.Why = "a cache that rebuilds itself, on This PC now";
                        break;
                    case "crash report":
                        r.What = "Crash Report"; r.Ticked = true;
                        r.Why = "old crash reports; new ones are in This PC's Logs";
                        break;
                    case "snapshots":
                        r.What = "Snapshots"; r.Ticked = false;
                        r.Why = "the library's old snapshot folder; a project's snapshots are beside its file now";
                        break;
                    case "projects":
                        r.What = "Projects"; r.Ticked = false;
                        r.Why = "projects kept inside the library before PF1";
                        break;
                    default:
                        r.What = name; r.Ticked = false;
                        r.Why = dir ? "a folder the suite does not use" : "a file the suite does not use";
                        break;
                }
                // Runs after the switch, so a project file found anywhere below overrides the
                // default tick of any row.
                LockIfProject(r);
                rows.Add(r);
            }
            // The library row is added only when at least one database or library.json file was
            // found. It goes first and stays unticked.
            if (library.Path != null)
            {
                library.Why = "copied as library.db, and kept on the new library's Before a Change shelf";
                rows.Insert(0, library);
            }
            // The old machine's own folder, when a library points elsewhere:
            // Documents\LandscapeSuite, holding an older database.
            try
            {
                // Added only when this folder exists, holds landscape_suite.db, and is none of the
                // old root, the new root or the current Db.RootDir by Same's full-path comparison.
                // Any exception skips the row.
                string pcHome = Path.Combine(UserFolders.Documents, "LandscapeSuite");
                if (Directory.Exists(pcHome) && !Same(pcHome, oldRoot) && !Same(pcHome, newRoot) && !Same(pcHome, LandscapeSuite.Data.Db.RootDir)
                    && File.Exists(Path.Combine(pcHome, "landscape_suite.db")))
                {
                    var r = new Row { Path = pcHome, What = @"Documents\LandscapeSuite", Act = Act.Remove, Ticked = false };
                    Measure(r);
                    // The database's last-write time is shown in "d MMM yyyy" form with the
                    // invariant culture, so the month name is English.
                    DateTime wrote = File.GetLastWriteTime(Path.Combine(pcHome, "landscape_suite.db"));
                    r.Why = "an older library (its database of " + wrote.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                          + ") the suite no longer uses";
                    LockIfProject(r);
                    rows.Add(r);
                }
            }
            catch {}
            // The bundle's leftovers: a bundle install can set a locked copy of
            // a file aside (.locked-<date>). Nothing points at them; they only
            // make the folder look busier. Not looked for under test.
            try
            {
                // Skipped entirely when the test-root variable is set.
                if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT")))
                {
                    // Searches the folder that ContentsOf returns for this assembly's folder,
                    // recursively. Each *.locked-* file becomes one ticked, one-file row that is
                    // not passed through LockIfProject.
                    string contents = BuildDates.ContentsOf(Path.GetDirectoryName(typeof(LibraryLeftovers).Assembly.Location));
                    if (!string.IsNullOrEmpty(contents))
                        foreach (string lk in Directory.GetFiles(contents, "*.locked-*", SearchOption.AllDirectories))
                        {
                            var r = new Row { Path = lk, What = "Bundle: " + Path.GetFileName(lk), Act = Act.Remove, Ticked = true, Files = 1, Bytes = Size(lk) };
                            r.Why = "an old copy of the program left by an install while AutoCAD held it";
                            rows.Add(r);
                        }
                }
            }
            catch {}
            return rows;
        }

        // What the last move tallied, per top-level name.
        private static Dictionary<string, int> CopiedCounts(string newRoot)
        {
            // Counts the lines of library.moves.tsv by the text before the first '/'. Lines with
            // no slash, or one at the start, are skipped. Names match ignoring case, so
            // "symbols/a" and "Symbols/b" give symbols = 2. A missing or unreadable file gives an
            // empty map.
            var n = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string tsv = Path.Combine(newRoot ?? "", "library.moves.tsv");
                if (!File.Exists(tsv)) return n;
                foreach (string ln in File.ReadAllLines(tsv, System.Text.Encoding.UTF8))
                {
                    int slash = ln.IndexOf('/');
                    if (slash <= 0) continue;
                    string top = ln.Substring(0, slash);
                    int c; n.TryGetValue(top, out c); n[top] = c + 1;
                }
            }
            catch {}
            return n;
        }

        private static List<string> Entries(string dir)
        {
            try
            {
                var names = new List<string>(Directory.GetFileSystemEntries(dir));
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return names;
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Returns 0 for a file that is gone or cannot be read.
        /// </summary>
        private static long Size(string f) { try { return new FileInfo(f).Length; } catch { return 0; } }

        /// <summary>
        /// A file counts as 1 file of its own length. A folder adds up every file below it,
        /// recursively. If an error happens part way, the totals reached so far are kept.
        /// </summary>
        private static void Measure(Row r)
        {
            try
            {
                if (File.Exists(r.Path)) { r.Files = 1; r.Bytes = Size(r.Path); return; }
                foreach (var fi in new DirectoryInfo(r.Path).GetFiles("*", SearchOption.AllDirectories)) { r.Files++; r.Bytes += fi.Length; }
            }
            catch {}
        }

        // A project keeps its own files; the library's copy is a copy and must
        // never take them with it.
        private static void LockIfProject(Row r)
        {
            // Looks below a folder for *.ls files and then *.lsproj files, and the first match
            // names the reason. A row that is a file is left as it is. Locked is only ever set
            // here, never cleared. A folder whose search throws is locked too, so anything
            // unreadable is kept.
            try
            {
                if (!Directory.Exists(r.Path)) return;
                foreach (string pat in new[] { "*.ls", "*.lsproj" })
                {
                    var f = Directory.GetFiles(r.Path, pat, SearchOption.AllDirectories);
                    if (f.Length > 0)
                    {
                        r.Locked = true; r.Ticked = false;
                        r.LockedWhy = "holds " + Path.GetFileName(f[0]) + ": a project stays where it is saved; open it from there";
                        return;
                    }
                }
            }
            catch { r.Locked = true; r.Ticked = false; r.LockedWhy = "could not be read whole, so it is kept"; }
        }

        /// <summary>
        /// Compares full paths without a trailing backslash, ignoring case. An empty path, or one
        /// that cannot be resolved, counts as not the same.
        /// </summary>
        private static bool Same(string a, string b)
        {
            if (String.IsNullOrEmpty(a) || String.IsNullOrEmpty(b)) return false;
            try { return String.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        // Whether a path lies inside a folder. Used so that nothing is removed
        // that contains, or sits inside, the library now being used.
        private static bool Inside(string path, string folder)
        {
            // Appending a backslash to both paths keeps C:\Lib2 from counting as inside C:\Lib,
            // and it makes a folder count as inside itself. An empty argument gives false. A path
            // that cannot be resolved gives true, so Apply keeps that row.
            if (String.IsNullOrEmpty(path) || String.IsNullOrEmpty(folder)) return false;
            try
            {
                string child = Path.GetFullPath(path).TrimEnd('\\') + "\\";
                string parent = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
                return child.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        // What deletes. The Recycle Bin is where a mistake is undone; a line
        // that isn't ticked never happens.
        public static Outcome Apply(IEnumerable<Row> rows, string newRoot)
        {
            // Only ticked, non-null rows are acted on. Each row ends up counted in exactly one of
            // Removed, Moved, Kept or Problems.
            var o = new Outcome();
            // The library in use now; never removed.
            string oldRoot = null;
            try { oldRoot = LandscapeSuite.Data.Db.RootDir; } catch {}
            var doomed = new List<Row>();
            // Two passes put every ticked move row ahead of every ticked remove row, so all moves
            // happen before any removal.
            foreach (var r in rows) if (r != null && r.Ticked && r.Act != Act.Remove) doomed.Add(r);
            foreach (var r in rows) if (r != null && r.Ticked && r.Act == Act.Remove) doomed.Add(r);
            foreach (var r in doomed)
            {
                // Every path of the row, including Also, goes through the checks below. One path
                // that must be kept keeps the whole row.
                var paths = new List<string> { r.Path }; paths.AddRange(r.Also);
                // A pointer can change between the list and the go; never delete
                // what is pointed at NOW, whatever the list said earlier.
                bool keep = r.Locked;
                // A row is kept if any of its paths is inside, or contains, the new root or the
                // library in use now, is the move note, or is a folder holding library.db. When
                // either root is null, Inside gives false for that pair.
                foreach (var each in paths)
                    if (Inside(each, newRoot) || Inside(newRoot, each) || Inside(oldRoot, each) || Inside(each, oldRoot)
                        || String.Equals(Path.GetFileName(each), "This Library Moved.txt", StringComparison.OrdinalIgnoreCase)
                        || System.IO.File.Exists(Path.Combine(each, "library.db"))) keep = true;
                // A folder where a project was saved after Find built the list is locked now, even
                // though it was ticked then.
                if (!keep) { LockIfProject(r); keep = r.Locked; }      // re-check now: a project saved since the list was drawn
                // A kept row adds nothing to Bytes, and its Problems line uses LockedWhy when the
                // lock gave one.
                if (keep) { o.Kept++; o.Problems.Add(r.What + ": kept (" + (r.LockedWhy ?? "the library in use, or the new one") + ")"); continue; }
                try
                {
                    // A moved row uses only Path, never Also. The helper counts the row as moved
                    // itself.
                    if (r.Act == Act.ToInbox) MoveInto(r.Path, ThisPc.Inbox, o);
                    else if (r.Act == Act.ToBackups) MoveOntoShelves(r.Path, newRoot, o);
                    else
                    {
                        string why = null;
                        // Every path is tried even after one is refused. The first refusal's words
                        // become the row's Problems entry and are stored in Notes under the row's
                        // Path, and the row is then not counted as removed and adds no bytes. A
                        // path that was already gone counts as removed.
                        foreach (var each in paths)
                        {
                            try { Remove(each); }
                            // A refusal that already explains itself is not logged
                            // again; the list below says the count already.
                            catch (Refused x) { if (why == null) why = x.Message; if (!x.Explained) Fault.Note("LibraryLeftovers.Apply — " + each + ": " + x.Message, x); }
                        }
                        if (why != null) { o.Problems.Add(r.What + ": " + why); o.Notes[r.Path] = why; continue; }
                        o.Removed++;
                    }
                    o.Bytes += r.Bytes;
                }
                catch (Exception ex) { o.Problems.Add(r.What + ": " + ex.Message); Fault.Note("LibraryLeftovers.Apply — " + r.Path, ex); }
            }
            // For example, Removed 2 and Moved 1 give "2 removed · 1 moved · " with the size.
            // Nothing done plus one problem gives "Nothing changed · 1 not done: " followed by the
            // first problem.
            o.Said = (o.Removed > 0 ? o.Removed + " removed" : "") + (o.Moved > 0 ? (o.Removed > 0 ? " · " : "") + o.Moved + " moved" : "")
                   + (o.Removed + o.Moved == 0 ? "Nothing changed" : " · " + LibraryMove.Mb(o.Bytes))
                   + (o.Problems.Count > 0 ? " · " + o.Problems.Count + " not done: " + o.Problems[0] : "");
            return o;
        }

        // Into a folder, by name; nothing is written over.
        private static void MoveInto(string src, string dstDir, Outcome o)
        {
            // A single file moves into dstDir under its own name. A folder's files keep their
            // relative paths under dstDir, and the emptied folders are then removed. A name
            // already taken at the target gets a free name from MoveFile.
            Directory.CreateDirectory(dstDir);
            if (File.Exists(src)) { MoveFile(src, Path.Combine(dstDir, Path.GetFileName(src))); o.Moved++; return; }
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // The trimmed length plus one also skips the separator: "D:\Old\Imports\a\b.txt"
                // under "D:\Old\Imports" gives "a\b.txt".
                string rel = f.Substring(src.TrimEnd('\\').Length + 1);
                MoveFile(f, Path.Combine(dstDir, rel));
            }
            RemoveEmptyDirs(src);
            o.Moved++;
        }

        // Old archives and before-a-change copies land on the new library's
        // backup shelves.
        private static void MoveOntoShelves(string src, string newRoot, Outcome o)
        {
            // Every file is flattened by name onto one of three shelves, so its subfolders are not
            // kept. .lsb, .ssbak and names starting with "LandscapeSuite_" go to Daily; a .zip
            // whose name starts with "Jobs" goes to Projects; everything else goes to Before a
            // Change.
            foreach (string f in File.Exists(src) ? new[] { src } : Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string ext = (Path.GetExtension(f) ?? "").ToLowerInvariant();
                string nm = Path.GetFileName(f);
                string shelf = ext == ".lsb" || ext == ".ssbak" || nm.StartsWith("LandscapeSuite_", StringComparison.OrdinalIgnoreCase)
                             ? "Daily"
                             : (ext == ".zip" && nm.StartsWith("Jobs", StringComparison.OrdinalIgnoreCase) ? "Projects" : "Before a Change");
                MoveFile(f, Path.Combine(BackupShelves.Shelf(BackupShelves.Root(newRoot), shelf), nm));
            }
            if (Directory.Exists(src)) RemoveEmptyDirs(src);
            o.Moved++;
        }

        /// <summary>
        /// A taken target name is swapped for the one ThisPc.FreeName returns, and the move throws
        /// when FreeName returns null. Any IOException from File.Move, not only a move across
        /// drives, leads to the copy path. Copy never overwrites, and the source is deleted only
        /// after the lengths match.
        /// </summary>
        private static void MoveFile(string src, string dst)
        {
            string dir = Path.GetDirectoryName(dst);
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (File.Exists(dst)) dst = ThisPc.FreeName(dst) ?? throw new IOException(Path.GetFileName(dst) + " is taken there 99 times over");
            try { File.Move(src, dst); }
            catch (IOException)
            {
                // Across drives: copy, check, then and only then delete.
                File.Copy(src, dst, false);
                if (new FileInfo(dst).Length != new FileInfo(src).Length) { File.Delete(dst); throw new IOException(Path.GetFileName(src) + " did not arrive whole"); }
                File.Delete(src);
            }
        }

        /// <summary>
        /// Goes depth-first, so a folder whose children were just removed can go too. A
        /// non-recursive delete runs only on a folder with no entries, and errors just leave
        /// folders in place.
        /// </summary>
        private static void RemoveEmptyDirs(string dir)
        {
            try
            {
                foreach (string d in Directory.GetDirectories(dir)) RemoveEmptyDirs(d);
                if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir, false);
            }
            catch {}
        }

        /// <summary>
        /// For example, three ticked, unlocked rows give "3 ticked · " followed by LibraryMove.Mb
        /// of their combined bytes.
        /// </summary>
        public static string Foot(IEnumerable<Row> rows)
        {
            int n = 0; long per = 0;
            foreach (var r in rows) if (r.Ticked && !r.Locked) { n++; per += r.Bytes; }
            return n + " ticked · " + LibraryMove.Mb(per);
        }

        /// <summary>
        /// Two removes and one move give "Remove 2 and Move 1". When nothing is ticked, the result
        /// is "Remove 0".
        /// </summary>
        public static string ActWords(IEnumerable<Row> rows)
        {
            int remove = 0, move = 0;
            foreach (var r in rows) if (r.Ticked && !r.Locked) { if (r.Act == Act.Remove) remove++; else move++; }
            if (remove > 0 && move > 0) return "Remove " + remove + " and Move " + move;
            if (move > 0) return "Move " + move;
            return "Remove " + remove;
        }

        /// <summary>
        /// AlreadyGone means nothing existed at the path when Remove was called.
        /// </summary>
        internal enum Gone { Removed, AlreadyGone }

        // Recycle Bin first, so Undo works like every other delete in Windows.
        // What the bin does not take is thrown back as a Refused, in words.
        internal static Gone Remove(string path)
        {
            // Returns or throws, but never leaves a refusal unreported: it gives Removed or
            // AlreadyGone, or it throws Refused with the words that explain the refusal.
            if (!File.Exists(path) && !Directory.Exists(path)) return Gone.AlreadyGone;
            int rc; bool aborted = false;
            // The two exception types map to codes 5 and 32, so RefusedWords words a test failure
            // the same way it words a shell failure.
            if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT")))
            {
                // Under test there is no Recycle Bin worth keeping stuff in.
                // A user never sets this; everyone else still gets the bin.
                try
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
                    rc = 0;
                }
                catch (UnauthorizedAccessException) { rc = 5; }
                catch (IOException) { rc = 32; }
            }
            else
            {
                // pFrom has to be the double-null-terminated full path that ShellFrom builds. No
                // target and no window handle are set.
                var op = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE, pFrom = ShellFrom(path),
                    fFlags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI
                };
                // The shell sets fAnyOperationsAborted in the struct, and it is read back through
                // the ref argument.
                rc = SHFileOperation(ref op); aborted = op.fAnyOperationsAborted;
            }
            // Whatever the code says, a path that is gone was removed.
            if (rc == 0 && !aborted) return Gone.Removed;
            // A path that no longer exists counts as removed whatever the return code says, so
            // only a path that is still there is explained.
            if (!File.Exists(path) && !Directory.Exists(path)) return Gone.Removed;
            // Why the bin refused it, said so the person can act on it instead
            // of copying a number that tells them nothing.
            int held; bool explained;
            // Up to 3 held files are named, while held counts all of them. The holder is looked up
            // only when at least one file is held.
            var files = HeldFiles(path, 3, out held);
            throw new Refused(RefusedWords(rc, aborted, Directory.Exists(path), held, files, held > 0 ? HolderOf(files) : null, out explained), explained);
        }

        /// <summary>
        /// Changes '/' to '\', rewrites "\\?\UNC\host\share\dir" to "\\host\share\dir", drops a
        /// plain "\\?\" prefix, and makes the path full. Trailing backslashes are trimmed, except
        /// that a root like "C:\" keeps its own.
        /// </summary>
        internal static string ShellFrom(string path)
        {
            // A full path ending in two nulls, as the shell wants it. The bin
            // itself will not take \\?\ or \\?\UNC.
            string p = (path ?? "").Replace('/', '\\');
            if (p.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) p = "\\\\" + p.Substring(8);
            else if (p.StartsWith("\\\\?\\", StringComparison.Ordinal)) p = p.Substring(4);
            string v = Path.GetFullPath(p);
            string root = Path.GetPathRoot(v) ?? "";
            while (v.Length > root.Length && v.EndsWith("\\", StringComparison.Ordinal)) v = v.Substring(0, v.Length - 1);
            return v + "\0\0";
        }

        /// <summary>
        /// Held files take precedence over the return code. For a folder with 4 held files of which
        /// 3 were named, the result reads "4 files in it are open in X (a, b, c, …)". explained is
        /// false only for codes not listed below, so Apply logs just those.
        /// </summary>
        internal static string RefusedWords(int rc, bool aborted, bool folder, int held, IList<string> names, string holder, out bool explained)
        {
            explained = true;
            if (held > 0)
            {
                string who = String.IsNullOrEmpty(holder) ? "another program" : holder;
                // The extra AutoCAD advice is chosen only when the holder's name starts with
                // "AutoCAD", which HolderOf gives when this process is the holder.
                bool acad = who.StartsWith("AutoCAD", StringComparison.OrdinalIgnoreCase);
                var ns = new List<string>();
                if (names != null) foreach (string n in names) ns.Add(Path.GetFileName(n));
                string sample = String.Join(", ", ns.ToArray()) + (held > ns.Count ? ", …" : "");
                string what = !folder ? "it is open in " + who
                            : (held == 1 ? "1 file in it is open in " : held.ToString("#,##0", CultureInfo.InvariantCulture) + " files in it are open in ") + who + (sample.Length > 0 ? " (" + sample + ")" : "");
                return "Kept: " + what + (acad ? " — AutoCAD holds the pictures a table in an open drawing shows" : "")
                     + ". Windows will not put " + (folder ? "a folder in the Recycle Bin while a file in it is open" : "a file in the Recycle Bin while it is open")
                     + (acad ? ": close those drawings or restart AutoCAD, then remove it." : ": close " + (folder && held > 1 ? "them" : "it") + ", then remove it.");
            }
            switch (rc)
            {
                case 5:     // access denied
                case 120:   // access to the source denied
                    return "Kept: Windows refused access to it (read-only, or another user's). Nothing was removed.";
                case 121:   // path too deep
                case 129:   // file name too long
                case 183:   // past MAX_PATH during the operation
                case 206:   // filename or extension too long
                    return "Kept: a path inside it is too long for the Recycle Bin. Nothing was removed.";
                case 117:   // the operation was cancelled
                case 1223:  // the person said no
                    return "Kept: the removal was cancelled. Nothing was removed.";
                default:
                    // A return code of 0 with the aborted flag set means the shell stopped part
                    // way through.
                    if (rc == 0 && aborted) return "Kept: the removal was cancelled part-way; what is left is listed again.";
                    explained = false;
                    return "Kept: the Recycle Bin refused it (Windows code " + rc + (rc == 124 ? ", 'invalid files'" : "") + "). Nothing was removed.";
            }
        }

        // Which files under a path are open elsewhere: how many, and the first
        // few by name.
        internal static List<string> HeldFiles(string path, int max, out int count)
        {
            // Counts every held file below the path but names only the first max. An enumeration
            // error stops the count and keeps what was found.
            count = 0;
            var held = new List<string>();
            try
            {
                IEnumerable<string> all = File.Exists(path)
                    ? (IEnumerable<string>)new[] { path }
                    : Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories);
                foreach (string f in all)
                    if (IsHeld(f)) { count++; if (held.Count < max) held.Add(f); }
            }
            catch {}
            return held;
        }

        /// <summary>
        /// A handle that opens means the file is not held; it is closed again at once by the using
        /// block. Any error other than a sharing or lock violation also counts as not held.
        /// </summary>
        private static bool IsHeld(string file)
        {
            using (SafeFileHandle h = CreateFileW(file, DELETE, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (!h.IsInvalid) return false;
                int err = Marshal.GetLastWin32Error();
                return err == 32 || err == 33;      // sharing / lock violation
            }
        }

        // Who holds the files open, by the names Restart Manager gives the
        // programs. When it is this AutoCAD, it is called AutoCAD.
        internal static string HolderOf(IList<string> files)
        {
            // Returns null on any failure, and on finding no holders. The session key is a fresh
            // GUID, and the finally block ends a session only when one was started.
            if (files == null || files.Count == 0) return null;
            uint session;
            try { if (RmStartSession(out session, 0, Guid.NewGuid().ToString("N")) != 0) return null; }
            catch { return null; }
            try
            {
                var list = new string[files.Count];
                files.CopyTo(list, 0);
                if (RmRegisterResources(session, (uint)list.Length, list, 0, IntPtr.Zero, 0, null) != 0) return null;
                uint needed, count = 0, reasons = 0;
                // With a null array and count 0, the first call is expected to report "more data"
                // along with the size needed. Any other result, including success with no holders,
                // gives null.
                if (RmGetList(session, out needed, ref count, null, ref reasons) != 234 || needed == 0) return null;   // 234: more data
                var info = new RM_PROCESS_INFO[needed];
                // count tells the second call how many entries the array can take, and on return
                // it holds how many were filled.
                count = needed;
                if (RmGetList(session, out needed, ref count, info, ref reasons) != 0) return null;
                var who = new List<string>();
                int me = Process.GetCurrentProcess().Id;
                string myName = Process.GetCurrentProcess().ProcessName ?? "";
                for (int i = 0; i < count; i++)
                {
                    // A holder is named "AutoCAD" only when it is this process and this process's
                    // name starts with "acad". Other holders use their app name, and duplicates
                    // are dropped before the names are joined with " and ".
                    string n = info[i].Process.dwProcessId == me && myName.StartsWith("acad", StringComparison.OrdinalIgnoreCase)
                             ? "AutoCAD" : (info[i].strAppName ?? "").Trim();
                    if (n.Length > 0 && !who.Contains(n)) who.Add(n);
                }
                return who.Count == 0 ? null : String.Join(" and ", who.ToArray());
            }
            catch { return null; }
            finally { try { RmEndSession(session); } catch {} }
        }

        /// <summary>
        /// Sequential layout makes these structs match the native Restart Manager structures field
        /// by field. The ByValTStr strings are fixed inline character buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        /// <summary>
        /// The shell reads this struct and writes fAnyOperationsAborted back into it. fFlags is 16
        /// bits wide, matching the ushort flag constants above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        // Thrown when a removal is refused, carrying the words that explain it,
        // and whether those words explain it well enough that the caller need
        // not log it.
        internal sealed class Refused : IOException
        {
            /// <summary>
            /// Apply reads this to decide whether a refusal also goes to Fault.Note, and does so
            /// only when it is false.
            /// </summary>
            public readonly bool Explained;
            public Refused(string words, bool explained) : base(words) { Explained = explained; }
        }
    }
}
