using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;
using SiteUse = LandscapeSuite.Core.SiteUse;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// One suite database for all applications: the usage library, the projects' own usages, and the
    /// files a PC works on.
    /// </summary>
    public static partial class Db
    {
        /// <summary>The combined list: every library usage plus every usage this project carries — ids
        /// alone deciding which of the two a row is. A project copy of a library usage replaces it and
        /// reads "changed"; a row only the project carries reads "project". Hidden rows are left out
        /// unless asked for. Order: the pools (Usage.Pools), each pool's library rows then its project
        /// rows, and by Sort within that.</summary>
        public static List<Usage> MergeUsages(List<Usage> lib, List<Usage> job, bool includeHidden)
        {
            var jobById = new Dictionary<string, Usage>(StringComparer.Ordinal);
            foreach (var j in job ?? new List<Usage>())
            {
                if (!string.IsNullOrEmpty(j.Id)) jobById[j.Id] = j;
            }
            var rows = new List<Usage>();
            foreach (var l in lib ?? new List<Usage>())
            {
                Usage jr;
                // A library id the project also carries means the project copy takes its place;
                // the library row is then never added.
                if (jobById.TryGetValue(l.Id, out jr))
                {
                    // Removing the matched id leaves in jobById only the rows the library lacks,
                    // which the second loop then reads as "project".
                    jobById.Remove(l.Id);
                    if (jr.Origin != "changed") jr.Origin = "changed";
                    // A hidden project copy drops the library row too, since the library row is
                    // skipped by the continue either way.
                    if (!jr.Hidden || includeHidden) rows.Add(jr);
                    continue;
                }
                rows.Add(l);
            }
            foreach (var j in job ?? new List<Usage>())
            {
                // Only ids left in jobById are project-only; a job row with a null or empty id was
                // never put in and is never shown.
                if (jobById.ContainsKey(j.Id))
                {
                    j.Origin = "project";
                    if (!j.Hidden || includeHidden) rows.Add(j);
                }
            }
            var poolOrder = new List<string>(Usage.Pools);
            return rows
                .OrderBy(u => { var i = poolOrder.IndexOf(u.Pool); return i >= 0 ? i : 99; })
                .ThenBy(u => u.Origin == "project" ? 1 : 0) // library content first, then the project additions
                .ThenBy(u => u.Sort)
                .ToList();
        }

        /// <summary>One usage by its id — the library copy or a project's own addition, hidden ones
        /// included; null when none answers.</summary>
        public static Usage FindUsage(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Usages(true).FirstOrDefault(u => u.Id == id);
        }

        /// <summary>The visible rows of one pool.</summary>
        public static List<Usage> UsagesOfPool(string pool)
        {
            return Usages(false).Where(u => u.Pool == pool).ToList();
        }

        /// <summary>The rows offered to `kind`, most recently used first: a row never picked falls below
        /// the ones kept, in the offer's own order beneath them.</summary>
        public static List<Usage> UsagesOfferedTo(string kind)
        {
            var rows = Usages(false).Where(u => u.OfferedToKind(kind)).ToList();
            var last = UsagesLastUsed(kind);
            // Ids never picked get int.MaxValue; OrderBy is stable, so they keep the offer's own
            // order below the remembered ones.
            return rows.OrderBy(u => { var i = last.IndexOf(u.Id); return i >= 0 ? i : int.MaxValue; }).ToList();
        }

        /// <summary>Adds a usage to the Usage library. Returns its id.</summary>
        public static string AddLibraryUsage(Usage u)
        {
            CheckUsage(u, LibraryUsages());
            EnsureCreated();
            // A caller-given id is kept, so re-adding a seeded row keeps its id; otherwise a
            // 32-character hex Guid.
            var id = string.IsNullOrEmpty(u.Id) ? Guid.NewGuid().ToString("N") : u.Id;
            using (var c = Open())
            {
                // the new row goes last in its own pool
                ExecParam(c, "INSERT INTO main.usages(id,pool,code,name,colour,offered,words,note,source,sort,builtin)\r\n                               VALUES($i,$p,$c,$n,$k,$o,$w,$t,$s,COALESCE((SELECT MAX(sort)+1 FROM main.usages WHERE pool=$p),0),0);",
                    new[] { "$i", id, "$p", u.Pool, "$c", u.Code ?? "", "$n", u.Name.Trim(), "$k", u.Colour ?? "", "$o", JoinKinds(u.OfferedTo), "$w", u.Words ?? "", "$t", u.Note ?? "", "$s", u.Source ?? "" });
            }
            // The id and Origin are written back to the caller's object only after the insert
            // succeeds.
            u.Id = id;
            u.Origin = "library";
            return id;
        }

        /// <summary>Edits a usage in the library — its pool, name, code, colour, words and the kinds it
        /// is offered to.</summary>
        public static void SaveLibraryUsage(Usage u)
        {
            if (u == null || string.IsNullOrEmpty(u.Id)) return;
            CheckUsage(u, LibraryUsages());
            EnsureCreated();
            using (var c = Open())
            {
                // Note, source and sort are left out here, so an edit keeps the row's place and
                // its note.
                ExecParam(c, "UPDATE main.usages SET pool=$p, code=$c, name=$n, colour=$k, offered=$o, words=$w WHERE id=$i;",
                    new[] { "$i", u.Id, "$p", u.Pool, "$c", u.Code ?? "", "$n", u.Name.Trim(), "$k", u.Colour ?? "", "$o", JoinKinds(u.OfferedTo), "$w", u.Words ?? "" });
            }
        }

        /// <summary>Removes a library usage.</summary>
        public static void RemoveLibraryUsage(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            EnsureCreated();
            using (var c = Open()) { ExecParam(c, "DELETE FROM main.usages WHERE id=$i;", new[] { "$i", id }); }
        }

        /// <summary>Adds one of this project's own usages. Returns its id, or null when no project is
        /// open.</summary>
        public static string AddProjectUsage(Usage u)
        {
            // The name check runs against the visible merged list, so a hidden row's name can be
            // taken again in the same pool.
            CheckUsage(u, Usages(false));
            EnsureCreated();
            // EnsureCreated runs first so the scope lookup reads a built database; with no project
            // the row is dropped and null tells the caller.
            if (ScopeId().Length == 0) { Fault.Note("Db.AddProjectUsage — no project is open; not written", null); return null; }
            var id = string.IsNullOrEmpty(u.Id) ? Guid.NewGuid().ToString("N") : u.Id;
            u.Id = id;
            u.Origin = "project";
            u.Hidden = false;
            WriteJobUsage(u);
            return id;
        }

        /// <summary>Saves this project's copy of a library usage (so editing one library usage in one
        /// project does not rename it everywhere) — or edits a row the project added. A row the library
        /// still carries becomes this project's own change of it (Origin "changed"); a row only the
        /// project carries stays a project usage. Returns false when nothing was written.</summary>
        public static bool SaveProjectUsage(Usage u)
        {
            if (u == null || string.IsNullOrEmpty(u.Id)) return false;
            CheckUsage(u, Usages(false));
            EnsureCreated();
            if (ScopeId().Length == 0) { Fault.Note("Db.SaveProjectUsage — no project is open; not written", null); return false; }
            // Origin is decided here, not by the caller: a library id always saves as "changed",
            // so Reset can later undo it.
            var lib = LibraryUsages().Any(l => l.Id == u.Id);
            u.Origin = lib ? "changed" : "project";
            WriteJobUsage(u);
            return true;
        }

        /// <summary>Hides this project's own view of a usage: for a library row a copy marked
        /// hidden (the library keeps it, the project sees no row); for a row the project added,
        /// the row itself hidden. Returns false for no open scope.</summary>
        public static bool HideUsageInProject(string id)
        {
            var u = FindUsage(id);
            if (u == null || ScopeId().Length == 0) return false;
            // The row is copied so the cached or caller's Usage is not marked hidden by this
            // write.
            u = u.Copy();
            u.Hidden = true;
            // For a library id the hidden copy takes over the library row in MergeUsages, so the
            // project stops seeing it.
            u.Origin = LibraryUsages().Any(l => l.Id == id) ? "changed" : "project";
            WriteJobUsage(u);
            return true;
        }

        /// <summary>Sends this project's copy of a library usage back to the library's form by deleting
        /// the job_usages row that took it over.</summary>
        public static void ResetProjectUsage(string id)
        {
            if (string.IsNullOrEmpty(id) || ScopeId().Length == 0) return;
            // Only library ids are reset; a project-only row would otherwise be deleted outright
            // instead of going through RemoveProjectUsage.
            if (!LibraryUsages().Any(l => l.Id == id)) return;
            EnsureCreated();
            using (var c = Open()) { ExecParam(c, "DELETE FROM proj.job_usages WHERE id=$i;", new[] { "$i", id }); }
        }

        /// <summary>Removes one usage the project added; library usages go through HideUsageInProject.</summary>
        public static void RemoveProjectUsage(string id)
        {
            if (string.IsNullOrEmpty(id) || ScopeId().Length == 0) return;
            EnsureCreated();
            // origin='project' keeps this from deleting a changed or hidden library copy; those go
            // through ResetProjectUsage.
            using (var c = Open()) { ExecParam(c, "DELETE FROM proj.job_usages WHERE id=$i AND origin='project';", new[] { "$i", id }); }
        }

        private static void WriteJobUsage(Usage u)
        {
            using (var c = Open())
            {
                // The upsert keeps one row per id: saving the same usage twice updates rather than
                // duplicates it.
                ExecParam(c, "INSERT INTO proj.job_usages(id,pool,code,name,colour,offered,words,note,source,sort,origin,hidden)\r\n                               VALUES($i,$p,$c,$n,$k,$o,$w,$t,$s,$r,$g,$h)\r\n                               ON CONFLICT(id) DO UPDATE SET pool=$p, code=$c, name=$n, colour=$k, offered=$o, words=$w, note=$t,\r\n                                 source=$s, sort=$r, origin=$g, hidden=$h;",
                    new[] { "$i", u.Id, "$p", u.Pool, "$c", u.Code ?? "", "$n", u.Name.Trim(), "$k", u.Colour ?? "", "$o", JoinKinds(u.OfferedTo), "$w", u.Words ?? "", "$t", u.Note ?? "", "$s", u.Source ?? "",
                    "$r", u.Sort.ToString(CultureInfo.InvariantCulture), "$g", u.Origin ?? "project", "$h", u.Hidden ? "1" : "0" });
            }
        }

        private static void CheckUsage(Usage u, List<Usage> have)
        {
            if (u == null || string.IsNullOrWhiteSpace(u.Name)) throw new ArgumentException("A usage needs a name.");
            if (Array.IndexOf(Usage.Pools, u.Pool) < 0) throw new ArgumentException("A usage belongs to one of the four libraries.");
            var name = u.Name.Trim();
            foreach (var h in have ?? new List<Usage>())
            {
                // Names compare trimmed and case-blind, so "Lawn" and " lawn " clash; the row's
                // own id is skipped so saving it unchanged passes.
                if (h.Pool == u.Pool && h.Id != u.Id && string.Equals((h.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException(name + " is already in the list."); // uniqueness runs per pool, never across pools
            }
        }

        /// <summary>The settings key holding the last row ids picked for a kind, most recent first.</summary>
        private static string LastKey(string kind)
        {
            // Only lower-cased letters and digits survive, so "Hard-Scape" and "hardscape" share
            // one key; a null or empty kind maps to "any".
            var safe = new string((kind ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return "pj_us_last_" + (safe.Length == 0 ? "any" : safe);
        }
        public static List<string> UsagesLastUsed(string kind)
        {
            // A missing or unreadable setting gives an empty list, so callers never see an
            // exception from the recent-picks store.
            try { return (GetSetting(LastKey(kind)) ?? "").Split(',').Where(s => s.Length > 0).ToList(); }
            catch { return new List<string>(); }
        }

        /// <summary>Records that a kind's rows were picked — most recent first, kept at twelve.</summary>
        public static void NoteUsagesUsed(string kind, IEnumerable<string> ids)
        {
            // With no project open nothing is remembered.
            if (ScopeId().Length == 0) return;
            // The new picks lead in the order given; older ids follow without repeats, then the
            // list is cut to twelve. Example: old "a,b,c", picks "c,d" gives "c,d,a,b".
            var fresh = new List<string>((ids ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList());
            foreach (var old in UsagesLastUsed(kind)) { if (!fresh.Contains(old)) fresh.Add(old); }
            SetSetting(LastKey(kind), string.Join(",", fresh.Take(12)));
        }

        /// <summary>Moves the shipped site rows still carrying their old words to the kinds' new words,
        /// in the library (main.usages) or the project's own copies (proj.job_usages). A row that no
        /// longer carries the old words moves nothing; a database without the table is left alone.
        /// Returns the number of rows moved.</summary>
        internal static int UpdateShippedUsageWords(SqliteConnection c, string table)
        {
            var project = string.Equals(table, "proj.job_usages", StringComparison.Ordinal);
            if (!project && !string.Equals(table, "main.usages", StringComparison.Ordinal)) return 0;
            // The table check lets a database built before the usages table pass through
            // untouched, returning 0 moves.
            long have; long.TryParse(ScalarText(c, project ? "SELECT COUNT(*) FROM proj.sqlite_master WHERE type='table' AND name='job_usages';"
                : "SELECT COUNT(*) FROM main.sqlite_master WHERE type='table' AND name='usages';") ?? "0",
                NumberStyles.Integer, CultureInfo.InvariantCulture, out have);
            if (have == 0) return 0;
            var beforeQ3 = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var seed in SiteUse.UsageSeed.All())
            {
                // Only seeded rows of pool "hs" whose seeded name BeforeQ3 lists are candidates;
                // rows are matched by seed id, not by their current name.
                if (seed.Pool == "hs" && SiteUse.UsageKinds.BeforeQ3.ContainsKey(seed.Name)) beforeQ3[seed.Id] = seed.Name;
            }
            // Updates are collected first and run after the reader closes, so no write happens
            // while the SELECT is still open on the connection.
            var moves = new List<KeyValuePair<string, string>>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = project ? "SELECT id, pool, offered FROM proj.job_usages;" : "SELECT id, pool, offered FROM main.usages;";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var id = rd.IsDBNull(0) ? "" : Convert.ToString(rd.GetValue(0), CultureInfo.InvariantCulture);
                        string oldName;
                        if (!beforeQ3.TryGetValue(id, out oldName)) continue;
                        var to = SiteUse.UsageKinds.Updated(UsS(rd, 1), oldName, SplitKinds(UsS(rd, 2)));
                        // A null from Updated means the row no longer carries the old words and is
                        // left as it is.
                        if (to != null) moves.Add(new KeyValuePair<string, string>(id, JoinKinds(to)));
                    }
                }
            }
            foreach (var m in moves)
                ExecParam(c, project ? "UPDATE proj.job_usages SET offered=$o WHERE id=$i;" : "UPDATE main.usages SET offered=$o WHERE id=$i;",
                    new[] { "$o", m.Value, "$i", m.Key });
            return moves.Count;
        }

        /// <summary>The library's one step: <see cref="UpdateShippedUsageWords" /> over the library,
        /// then the marker written to the settings.</summary>
        internal static void UsageWordsLibraryOnce(SqliteConnection c)
        {
            var a = UpdateShippedUsageWords(c, "main.usages");
            // The marker is written even when nothing moved, so the library step is not run again.
            ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,'1') ON CONFLICT(key) DO UPDATE SET value='1';", new[] { "$k", UsageWordsMarker });
            if (a > 0) Fault.Act("library › " + a + " shipped usage(s) now offered to the kinds' words (Runs · Wall, Flights · Steps …), once (\"Mixed Items\" Q3 A)");
        }

        /// <summary>The project's own copies' step, marked per project (meta).</summary>
        internal static void UsageWordsProjectOnce(string pid)
        {
            try
            {
                // The per-project meta marker stops a second run; it is only set after the update
                // succeeds.
                if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, UsageWordsMarker) == "1") return;
                int a;
                using (var c = Open()) { a = UpdateShippedUsageWords(c, "proj.job_usages"); }
                // A failure before this line leaves the marker unset, so the catch below lets the
                // next open retry.
                SetProjectMeta(pid, UsageWordsMarker, "1");
                if (a > 0) Fault.Act("project › " + a + " of its own usage copies now offered to the kinds' words (Runs · Wall, Flights · Steps …), once (\"Mixed Items\" Q3 A)");
            }
            catch (Exception ex) { Fault.Note("Db.UsageWordsProjectOnce — the project's usage copies kept their old words; tried again next open (they still match by their sort)", ex); }
        }

        /// <summary>Whether an open project is worked on through this PC's own copy.</summary>
        public static bool WorkOnCopy { get; set; }

        public static string LocalRoot
        {
            get { return ThisPc.Root; }
        }

        public static string WorkDir
        {
            get { return ThisPc.Open; }
        }

        public static string UnsentDir
        {
            get { return ThisPc.Unsent; }
        }

        /// <summary>A stored live file's path re-stated at this PC.</summary>
        private static string WorkPath(string stored)
        {
            return ThisPc.Rebase(stored);
        }

        /// <summary>Raised when the working copy has something to tell the user: the text, and whether
        /// it is a warning.</summary>
        public static event Action<string, bool> WorkSaid;

        private static void Say(string text, bool warn)
        {
            try
            {
                var h = WorkSaid;
                // The handler is read into a local first so a listener unsubscribing between the
                // check and the call cannot cause a null call.
                if (h != null) h(text, warn);
            }
            catch (Exception ex) { Fault.Note("Db.WorkSaid — a listener failed", ex); }
        }

        /// <summary>Raised once per write-back, with the path of the file about to be written.</summary>
        public static event Action<string> BeforeWriteBack;

        /// <summary>
        /// A database's own change count (its data_version word in the file header: 4 bytes at offset 24,
        /// the counter every writer advances), 0 for a file too short to hold a header, or -1 when the
        /// file cannot be read.
        /// </summary>
        public static int ChangeCounter(string path)
        {
            try
            {
                // FileShare.ReadWrite | Delete lets the header be read while a live connection
                // holds the file open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A valid SQLite header is 100 bytes long; a shorter file (new or empty) reads
                    // as change count 0 rather than a failure.
                    if (fs.Length < 100) return 0;
                    var b = new byte[4];
                    fs.Seek(24, SeekOrigin.Begin);
                    if (fs.Read(b, 0, 4) != 4) return -1;
                    // SQLite stores the header fields big-endian, so the four bytes are joined
                    // high byte first; a counter above 2^31 comes back negative, never -1 itself
                    // for a readable file unless the word holds that value.
                    return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
                }
            }
            catch { return -1; }
        }

        /// <summary>The file version a database's meta table records, with who wrote it and when;
        /// -1 when the file is missing, held or unreadable.</summary>
        public static long FileVersion(string path, out string by, out string utc)
        {
            by = null;
            utc = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return -1;
            // A file another process holds is reported as -1 rather than opened, so no reader
            // waits on its lock.
            if (HeldOnDisk(path)) return -1;
            try
            {
                using (var c = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    long version = 0;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT key, value FROM meta WHERE key IN ('file_version','file_version_by','file_version_utc');";
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                var key = rd.GetString(0);
                                var value = rd.IsDBNull(1) ? "" : rd.GetString(1);
                                // A missing or non-numeric file_version reads as version 0, not
                                // -1; only a missing, held or unreadable file gives -1.
                                if (key == "file_version") long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
                                else if (key == "file_version_by") by = value;
                                else utc = value;
                            }
                        }
                    }
                    return version;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.FileVersion — " + path, ex);
                return -1;
            }
        }

        public static long FileVersion(string path)
        {
            string by, utc;
            return FileVersion(path, out by, out utc);
        }

        /// <summary>A delay in milliseconds put into every whole-file copy, to imitate a slow disk.</summary>
        internal static int SlowDiskMs { get; set; }

        private static void SlowDisk()
        {
            var ms = SlowDiskMs;
            if (ms > 0) Thread.Sleep(ms);
        }

        /// <summary>Copies a database whole: first to a half-way file beside the destination (an
        /// SQLite backup, else a plain file copy), then into place. A destination another process holds
        /// raises CopyDestinationHeldException; a failed copy removes its half-way file.</summary>
        internal static void CopyDbWhole(string src, string dst)
        {
            var dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = dst + ".copying";
            // A half-way file left by an earlier failed copy is rescued first, before it could be
            // overwritten.
            if (File.Exists(tmp)) RescueCopying(tmp, null, null, 0);
            // If a half-way file still stands, numbered names .copying2 to .copying19 are tried;
            // past that the last name is reused.
            for (var n = 2; File.Exists(tmp) && n < 20; n++) tmp = dst + ".copying" + n.ToString(CultureInfo.InvariantCulture);
            var done = false;
            try
            {
                try
                {
                    using (var from = new SqliteConnection("Data Source=" + src + ";Mode=ReadOnly;Default Timeout=5;Pooling=False"))
                    using (var to = new SqliteConnection("Data Source=" + tmp + ";Pooling=False"))
                    {
                        from.Open();
                        to.Open();
                        // The SQLite backup takes a consistent image even while the source is
                        // being written; the plain copy below may not.
                        from.BackupDatabase(to);
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("Db.CopyDbWhole — the SQLite copy failed, a plain file copy is used: " + src, ex);
                    File.Copy(src, tmp, true);
                }
                SlowDisk();
                try
                {
                    // File.Replace swaps in place over an existing destination; File.Move is used
                    // only when none exists, since Replace needs one.
                    if (File.Exists(dst)) File.Replace(tmp, dst, null);
                    else File.Move(tmp, dst);
                }
                catch (IOException ex) when (IsHeldError(ex))
                {
                    throw new CopyDestinationHeldException(dst, ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new CopyDestinationHeldException(dst, ex);
                }
                // done is set only after the file is in place, so the finally block deletes the
                // half-way file on any earlier failure.
                done = true;
            }
            finally
            {
                if (!done)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); }
                    catch (Exception ex) { Fault.Note("Db.CopyDbWhole — its own half-way file stays: " + tmp, ex); }
                }
            }
        }

        /// <summary>Writes key/value rows into a database file's meta table, in one transaction.</summary>
        private static void SetMetaByPath(string path, IEnumerable<KeyValuePair<string, string>> rows)
        {
            using (var c = new SqliteConnection("Data Source=" + path + ";Default Timeout=5;Pooling=False"))
            {
                c.Open();
                using (var tx = c.BeginTransaction())
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The meta table is created inside the same transaction, so a file without one
                    // gets it together with its first rows.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO meta(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;";
                    var k = cmd.Parameters.Add("$k", SqliteType.Text);
                    var v = cmd.Parameters.Add("$v", SqliteType.Text);
                    foreach (var row in rows)
                    {
                        k.Value = row.Key;
                        // A null value is stored as an empty string, never as NULL.
                        v.Value = row.Value ?? "";
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>One value from a database file's meta table; null when held, missing or unreadable.</summary>
        private static string MetaByPath(string path, string key)
        {
            if (HeldOnDisk(path)) return null;
            try
            {
                using (var c = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    return ScalarTextParam(c, "SELECT value FROM meta WHERE key=$k;", "$k", key);
                }
            }
            catch { return null; }
        }

        /// <summary>This PC's working copy of a project, or null when there is none to use: working on
        /// copies is off, the file is gone, or another live owner holds it.</summary>
        public static string WorkCopyOf(string pid)
        {
            if (!WorkOnCopy || string.IsNullOrEmpty(pid)) return null;
            var path = WorkPath(GetSetting(KWork + pid));
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // A copy another live owner holds is not used, so this PC falls back to the project's
            // own file.
            if (OtherLiveOwner(path) != null) return null;
            return path;
        }

        /// <summary>The file an open project is read from: the working copy, else the project's file.</summary>
        public static string LiveFileOf(string pid)
        {
            return WorkCopyOf(pid) ?? ProjectFileOf(pid);
        }

        /// <summary>Whether the working copy has changed since its last recorded sync.</summary>
        public static bool WorkHasUnsent(string pid)
        {
            var path = WorkCopyOf(pid);
            if (path == null) return false;
            int synced;
            // No recorded sync, or one that does not parse, counts as unsent so the copy is never
            // taken as already sent.
            if (!int.TryParse(GetSetting(KSync + pid), NumberStyles.Integer, CultureInfo.InvariantCulture, out synced)) return true;
            // Any difference counts, including a counter that went down or a header read failure
            // (-1).
            return ChangeCounter(path) != synced;
        }

        /// <summary>Writes one setting on an open connection and updates the cached settings.</summary>
        private static void RawSet(SqliteConnection c, string key, string value)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;";
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$v", (object)value ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            lock (SettingsLock)
            {
                // The cache is only updated when already loaded; a null cache is left to load
                // fresh from the database.
                if (_settings != null) _settings[key] = value;
            }
        }
    }
}
