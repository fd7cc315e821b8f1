using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // ==================================================================================
        // THE REPAIR LOG — rows the automatic repairs leave in the project file (job_healed).
        // ==================================================================================

        internal static void HealedAddMany(IList<HealedRow> rows)
        {
            // A null or empty batch returns before the database is created or opened.
            if (rows == null || rows.Count == 0) return;
            EnsureCreated();
            // Without a job attached there is no proj.job_healed table to write to, so the rows
            // are dropped rather than failing.
            if (!HealedHasJob()) return;
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            using (var c = conn.CreateCommand())
            {
                // Every insert runs inside one transaction, so a failure part-way leaves none of
                // the batch behind.
                c.Transaction = tx;
                c.CommandText = "INSERT INTO proj.job_healed(id,at,who,path,rule,what,handles,state)\r\n                                    VALUES($i,$a,$w,$p,$r,$x,$h,$s);";
                // The parameters are made once and their values reset per row, so one prepared
                // command serves the whole batch.
                var pId = c.Parameters.Add("$i", SqliteType.Text);
                var pAt = c.Parameters.Add("$a", SqliteType.Text);
                var pWho = c.Parameters.Add("$w", SqliteType.Text);
                var pPath = c.Parameters.Add("$p", SqliteType.Text);
                var pRule = c.Parameters.Add("$r", SqliteType.Text);
                var pWhat = c.Parameters.Add("$x", SqliteType.Text);
                var pHandles = c.Parameters.Add("$h", SqliteType.Text);
                var pState = c.Parameters.Add("$s", SqliteType.Text);
                foreach (var row in rows)
                {
                    // A null entry is skipped, not written as an empty row.
                    if (row == null) continue;
                    // A row without an id gets a fresh 32-character hex GUID, so the primary key
                    // is never empty.
                    pId.Value = row.Id ?? Guid.NewGuid().ToString("N");
                    pAt.Value = Iso.Second(row.At);
                    pWho.Value = row.Who ?? "";
                    pPath.Value = row.Path ?? "";
                    pRule.Value = row.Rule ?? "";
                    pWhat.Value = row.What ?? "";
                    pHandles.Value = row.Handles ?? "";
                    // A row that names no state is logged as "unsaved", the same default
                    // HealedRead gives a null state.
                    pState.Value = row.State ?? "unsaved";
                    c.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        internal static void HealedSetState(string path, string from, string to)
        {
            EnsureCreated();
            if (!HealedHasJob()) return;
            using (var conn = Open())
            using (var c = conn.CreateCommand())
            {
                // Only rows still in state "from" move, so calling it twice with the same pair
                // changes nothing the second time. The path is matched without regard to case.
                c.CommandText = "UPDATE proj.job_healed SET state=$t\r\n                                    WHERE state=$f AND lower(path)=lower($p);";
                c.Parameters.AddWithValue("$t", to);
                c.Parameters.AddWithValue("$f", from);
                c.Parameters.AddWithValue("$p", path);
                c.ExecuteNonQuery();
            }
        }

        internal static void HealedPrune(DateTime before)
        {
            EnsureCreated();
            if (!HealedHasJob()) return;
            using (var conn = Open())
            using (var c = conn.CreateCommand())
            {
                // The cut-off is compared as text against the stored "at", so both must be written
                // by Iso.Second in the same form for the order to hold.
                c.CommandText = "DELETE FROM proj.job_healed WHERE at < $b;";
                c.Parameters.AddWithValue("$b", Iso.Second(before));
                c.ExecuteNonQuery();
            }
        }

        internal static List<AutoFix.Healed> HealedRead(DateTime since)
        {
            EnsureCreated();
            var list = new List<AutoFix.Healed>();
            if (!HealedHasJob()) return list;
            using (var conn = Open())
            using (var c = conn.CreateCommand())
            {
                // Newest first; "since" is compared as text in the same Iso.Second form as the
                // stored values.
                c.CommandText = "SELECT id,at,who,path,rule,what,handles,state FROM proj.job_healed\r\n                                    WHERE at >= $s ORDER BY at DESC;";
                c.Parameters.AddWithValue("$s", Iso.Second(since));
                using (var r = c.ExecuteReader())
                    while (r.Read())
                    {
                        DateTime at;
                        // A stamp that does not parse becomes DateTime.MinValue, so the row is
                        // still listed rather than dropped or thrown.
                        if (!DateTime.TryParseExact(r.GetString(1), "yyyy-MM-dd HH:mm:ss",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out at))
                            at = DateTime.MinValue;
                        list.Add(new AutoFix.Healed
                        {
                            Id = r.GetString(0),
                            At = at,
                            Who = r.IsDBNull(2) ? "" : r.GetString(2),
                            Path = r.GetString(3),
                            Rule = r.GetString(4),
                            What = r.IsDBNull(5) ? "" : r.GetString(5),
                            Handles = r.IsDBNull(6) ? "" : r.GetString(6),
                            State = r.IsDBNull(7) ? "unsaved" : r.GetString(7)
                        });
                    }
            }
            return list;
        }

        // ==================================================================================
        // WAIT FOR THE FILE — a project's home on a network share that another program holds
        // (a backup, a virus scan, another seat mid-write, OneDrive) is waited for and copied
        // once it is let go; while it stays held the panel says so and it is looked at again
        // every few seconds.
        // ==================================================================================

        private const int HeldProbeMs = 100;      // first gap; the gap doubles up to 3200 ms
        /// <summary>
        /// Used both for the first look-again after a find and for every later one while the file
        /// stays held.
        /// </summary>
        private const int HeldRecheckSec = 3;      // an open project's file is looked at again every this long

        /// <summary>
        /// How long the next wait is: 0 before the first try, -1 when the budget is spent.
        /// Pure — the only inputs are numbers, no clock is read here.
        /// </summary>
        public static int HeldWaitMs(int tries, long spentMs, int budgetMs)
        {
            // The first try never waits, so a free file is copied at once.
            if (tries < 1) return 0;
            if (budgetMs <= 0 || spentMs < 0) return -1;   // give up!
            // Example: a budget of 5000 with 4600 spent leaves 400.
            long left = budgetMs - spentMs;
            // Example: 30 ms left gives -1 rather than a 30 ms wait followed by a failed try.
            if (left < 50) return -1;                      // no tiny last wait at the end of the budget
            // 100, 200, 400, 800, 1600, 3200, 3200 ... — capped
            long ms = (long)(HeldProbeMs << Math.Min(tries - 1, 5));
            // Example: 500 left on try 4 would give 800, so it becomes 475. The 25 ms margin
            // leaves room for the try after the wait.
            if (ms >= left) ms = left - 25;                 // and never past the budget
            // A trim that falls to 0 or below counts as the budget being spent.
            return ms >= 1 ? (int)ms : -1;
        }

        public static bool HeldLookDue(DateTime againUtc, DateTime nowUtc)
        {
            // Equal times count as due, so a look set for "now" happens now.
            return nowUtc >= againUtc;
        }

        /// <summary>A file held by another program: a sharing or lock violation, or SQLite busy/locked.</summary>
        public static bool IsHeldError(Exception ex)
        {
            // The whole InnerException chain is walked, so a sharing violation wrapped by the copy
            // code is still seen.
            for (var e = ex; e != null; e = e.InnerException)
            {
                // A held destination is not a held home. It stops the walk so the caller throws it
                // instead of waiting on the home.
                if (e is CopyDestinationHeldException) return false;
                var io = e as IOException;
                // Missing-file and missing-folder errors are IOExceptions too, but they are left
                // out so that "gone" is never read as "held".
                if (io != null && !(io is FileNotFoundException) && !(io is DirectoryNotFoundException))
                {
                    // The low 16 bits of HResult carry the Win32 error code.
                    int code = io.HResult & 0xFFFF;
                    if (code == 32 || code == 33) return true;   // sharing violation, lock violation
                }
                var sq = e as SqliteException;
                if (sq != null && (sq.SqliteErrorCode == 5 || sq.SqliteErrorCode == 6)) return true;  // SQLITE_BUSY, SQLITE_LOCKED
            }
            return false;
        }

        /// <summary>Is the file behind a path held right now by another program?</summary>
        public static bool HeldOnDisk(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // Opening for read while letting others read, write and delete fails only when
                // another program holds the file with a stricter share mode.
                using (new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                }
                // The stream is closed at once. Only whether the open succeeded matters.
                return false;
            }
            catch (FileNotFoundException) { return false; }     // gone, not held — a different word
            catch (DirectoryNotFoundException) { return false; }
            catch (IOException ex) { return IsHeldError(ex); }  // sharing violation = held
            catch (Exception) { return false; }                 // could not read — unknown, never "held"
        }

        public static event Action<HomeHeldInfo> HomeHeldFound;
        public static event Action<HomeHeldInfo> HomeHeldEnded;

        /// <summary>What THIS process has found held — or null.</summary>
        public static HomeHeldInfo HomeHeldNow { get { return _held; } }

        /// <summary>
        /// Matched by project code only. The home path is not compared.
        /// </summary>
        public static bool HomeHeld(string pid)
        {
            var h = _held;
            return h != null && !string.IsNullOrEmpty(pid) && string.Equals(h.Pid, pid, StringComparison.Ordinal);
        }

        public static string HeldLine(string home)
        {
            string name = null;
            // A path with invalid characters falls back to the generic wording instead of
            // throwing.
            try { name = Path.GetFileName(home ?? ""); } catch { name = null; }
            return (string.IsNullOrEmpty(name) ? "The project file" : name) + " is in use by another program · trying again";
        }

        /// <summary>
        /// The copying process FINDS the home held. A new find says so once and tells the
        /// listeners; the same find again only moves the next look.
        /// </summary>
        internal static void MarkHomeHeld(string pid, string home, string code)
        {
            // With no project code there is nothing to mark.
            if (string.IsNullOrEmpty(pid)) return;
            var now = DateTime.UtcNow;
            var prev = _held;
            // The same project with a different home is treated as a new find: it replaces the old
            // one and is announced again.
            if (prev != null && prev.Pid == pid)
            {
                // the same find again — only look-again moves
                if (string.Equals(prev.Home, home ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    // A repeat find only pushes the next look back. The fault is not logged again
                    // and listeners are not told again.
                    prev.AgainUtc = now.AddSeconds(HeldRecheckSec);
                    return;
                }
            }
            var info = new HomeHeldInfo
            {
                Pid = pid,
                Home = home ?? "",
                Code = string.IsNullOrEmpty(code) ? pid : code,
                SinceUtc = now,
                AgainUtc = now.AddSeconds(HeldRecheckSec)
            };
            info.Line = HeldLine(info.Home);
            // It is published before the listeners run, so a listener reading HomeHeldNow sees the
            // new find.
            _held = info;
            Fault.Expected("Db.HomeHeld — " + info.Code + "'s project file " + info.Home,
                new IOException("held by another program: " + info.Home),
                "another program has the file open (a backup, a scan, OneDrive, another seat "
                + "mid-write); the project stays on this PC's copy and the file is looked at "
                + "again every " + HeldRecheckSec + " s (Seat Maker S7-240351297, 3 Nov 2026)");
            // A failing listener is noted and swallowed, so the mark itself always stands.
            try
            {
                var fn = HomeHeldFound;
                if (fn != null) fn(info);
            }
            catch (Exception ex) { Fault.Note("Db.HomeHeldFound — a listener failed", ex); }
        }

        /// <summary>The finding process ends it — the file is seen and read (or copied) again.</summary>
        public static HomeHeldInfo ClearHomeHeld(string pid)
        {
            HomeHeldInfo prev = _held;
            // A null pid clears whatever is held. A different pid leaves another project's find
            // alone.
            if (prev == null || (pid != null && prev.Pid != pid)) return null;
            // Cleared before the listeners run, so they already see nothing held.
            _held = null;
            try
            {
                var fn = HomeHeldEnded;
                if (fn != null) fn(prev);
            }
            catch (Exception ex) { Fault.Note("Db.HomeHeldEnded — a listener failed", ex); }
            // The ended find is returned so the caller can tell how long the file was held.
            return prev;
        }

        /// <summary>
        /// Still held? Looks again once the next look is due. False when nothing is held for this code.
        /// </summary>
        public static bool StillHeld(string pid)
        {
            // Read once into a local, so a clear happening at the same time cannot swap the object
            // mid-check.
            var h = _held;
            if (h == null || string.IsNullOrEmpty(pid) || h.Pid != pid) return false;
            var now = DateTime.UtcNow;
            // Between looks the disk is not touched, so calling this often costs nothing.
            if (!HeldLookDue(h.AgainUtc, now)) return true;    // not yet due — still held as far as we know
            // Still held: the next look is set from a fresh clock, not from the stale due time.
            if (HeldOnDisk(h.Home)) { h.AgainUtc = DateTime.UtcNow.AddSeconds(HeldRecheckSec); return true; }
            ClearHomeHeld(pid);                                // the file is free — the panel goes back to its usual line
            return false;
        }

        /// <summary>Checked now rather than trusted: held, or not.</summary>
        internal static bool HeldNow(string pid, string home, string code)
        {
            // A held file is marked, or the mark is re-timed, so the panel and the events stay in
            // step with what was just seen.
            if (HeldOnDisk(home)) { MarkHomeHeld(pid, home, code); return true; }
            var prev = _held;
            // A free file ends only this project's find.
            if (prev != null && prev.Pid == pid) ClearHomeHeld(pid);
            return false;
        }

        /// <summary>
        /// Copies the project's home to <paramref name="dst"/>, waiting up to
        /// <paramref name="budgetMs"/> for another program to let go of it. False when the home
        /// is still held at the end of the wait (the home is then marked held); any other copy
        /// error is thrown.
        /// </summary>
        internal static bool CopyHomeBounded(string pid, string code, string home, string dst, int budgetMs)
        {
            // Both paths are checked before any read or write.
            RealProfileGuard.Check(home, "Db.CopyHomeBounded (a project's home read)");
            RealProfileGuard.Check(dst, "Db.CopyHomeBounded (a working copy made)");
            // The budget counts copy time as well as sleeps, since the stopwatch runs across both.
            var sw = Stopwatch.StartNew();
            int tries = 1;
            while (true)
            {
                // Probing first avoids starting a copy that would fail halfway on a held file.
                if (!HeldOnDisk(home))
                {
                    try
                    {
                        // After a successful copy, any earlier find for this project is ended so
                        // the panel drops its held line.
                        CopyDbWhole(home, dst);
                        var h = _held;
                        if (h != null && h.Pid == pid) ClearHomeHeld(pid);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Rethrown only when the failure is not a hold and the file is not held
                        // right now. A hold seen either way keeps the loop waiting.
                        if (!IsHeldError(ex) && !HeldOnDisk(home)) throw;
                        // held again — keep waiting, the budget decides
                    }
                }
                // Example of the waits: 100, 200, 400, 800, 1600, then 3200 ms each, until the
                // budget runs out.
                int wait = HeldWaitMs(tries, sw.ElapsedMilliseconds, budgetMs);
                if (wait < 0)
                {
                    // The home is marked only when giving up, not on each failed try.
                    MarkHomeHeld(pid, home, code);
                    return false;
                }
                System.Threading.Thread.Sleep(wait);
                tries++;
            }
        }

        // ==================================================================================
        // A PROJECT WEARS ITS BUBBLES. The library stocks bubbles to take; once a project has
        // taken one, its own copy (job_callouts in the project file) is the one its tags read,
        // whatever the library says later.
        // ==================================================================================

        private const string BubblesTableSql =
            "CREATE TABLE IF NOT EXISTS job_callouts(\r\n"
            + "  id TEXT PRIMARY KEY,\r\n"
            + "  name TEXT NOT NULL DEFAULT '',\r\n"
            + "  source_path TEXT,\r\n"
            + "  code_attr TEXT, qty_attr TEXT, east_attr TEXT, north_attr TEXT,\r\n"
            + "  lib_sig TEXT, left_sig TEXT, copied_utc TEXT);";
        /// <summary>
        /// Works on a connection to the project file itself, so the table name carries no "proj."
        /// prefix.
        /// </summary>
        internal static void EnsureJobCalloutsTable(SqliteConnection fileConn, bool fresh = false)
        {
            using (var c = fileConn.CreateCommand())
            {
                c.CommandText = BubblesTableSql;
                c.ExecuteNonQuery();
            }
            // a fresh project file starts out marked: its bubbles are its own from the start
            if (fresh)
            {
                using (var c = fileConn.CreateCommand())
                {
                    // The upsert leaves the marker at "1" even when the meta row already exists,
                    // so BubblesCopyOnce later skips a fresh project.
                    c.CommandText =
                        "INSERT INTO meta(key,value) VALUES('" + BubblesCopiedMarker + "','1')"
                        + " ON CONFLICT(key) DO UPDATE SET value='1';";
                    c.ExecuteNonQuery();
                }
            }
        }

        // the attached project file's table, ensured once per project
        private static void JobCalloutsEnsure(SqliteConnection c, string pid)
        {
            // Keyed by project code only. A call for a different project runs CREATE TABLE IF NOT
            // EXISTS again, which does no harm.
            if (string.Equals(_cobMadeFor, pid, StringComparison.Ordinal)) return;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS proj.job_callouts(\r\n"
                    + "  id TEXT PRIMARY KEY,\r\n"
                    + "  name TEXT NOT NULL DEFAULT '',\r\n"
                    + "  source_path TEXT,\r\n"
                    + "  code_attr TEXT, qty_attr TEXT, east_attr TEXT, north_attr TEXT,\r\n"
                    + "  lib_sig TEXT, left_sig TEXT, copied_utc TEXT);";
                cmd.ExecuteNonQuery();
            }
            _cobMadeFor = pid;
        }

        internal static void ForgetJobCallouts()
        {
            // Clearing under the same lock the readers use means the next JobCallouts call reads
            // from the file again.
            lock (CobLock)
            {
                _cob = null;
                _cobFor = null;
            }
        }

        // THE PROJECT'S OWN bubbles. Without a project it is empty (ScopeId() empty).
        // Read at most every few seconds per project; a copy forgets the cache.
        public static List<CalloutBlock> JobCallouts()
        {
            string owner = "";
            // ScopeId failing is treated the same as no project: the list is empty.
            try { owner = ScopeId() ?? ""; } catch { owner = ""; }
            if (owner.Length == 0) return new List<CalloutBlock>();
            lock (CobLock)
            {
                // A cache hit needs the same project and an entry under 5 seconds old. Otherwise
                // the file is read again.
                if (_cob != null && string.Equals(_cobFor, owner, StringComparison.Ordinal)
                    && (DateTime.UtcNow - _cobAt).TotalSeconds < 5)
                {
                    // A new list is returned so callers cannot change the cached one.
                    return new List<CalloutBlock>(_cob);
                }
            }
            var made = new List<CalloutBlock>();
            try
            {
                EnsureCreated();
                string dir = null;
                try { dir = JobItemsDirOf(owner); } catch { dir = null; }
                using (var mineConn = Open())
                {
                    JobCalloutsEnsure(mineConn, owner);
                    using (var cc = mineConn.CreateCommand())
                    {
                        cc.CommandText =
                            "SELECT id,name,source_path,code_attr,qty_attr,east_attr,north_attr,lib_sig,left_sig FROM proj.job_callouts ORDER BY name;";
                        using (var r = cc.ExecuteReader())
                            while (r.Read())
                            {
                                string p = r.IsDBNull(2) ? null : r.GetString(2);
                                string code = r.IsDBNull(3) ? null : r.GetString(3);
                                var cb = new CalloutBlock
                                {
                                    Id = r.GetString(0),
                                    Name = r.IsDBNull(1) ? "" : r.GetString(1),
                                    StoredPath = p,
                                    SourceRelPath = ResolveJobPath(dir, p, false),
                                    CodeAttr = code,
                                    QtyAttr = OneRole(code, r.IsDBNull(4) ? null : r.GetString(4)),
                                    EastAttr = r.IsDBNull(5) ? null : r.GetString(5),
                                    NorthAttr = r.IsDBNull(6) ? null : r.GetString(6),
                                    IsProjectCopy = true
                                };
                                made.Add(cb);
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.JobCallouts — the project's bubbles were not read; tags read the library's", ex);
                // A failed read returns what was read so far and leaves the cache alone, so the
                // next call tries again.
                return made;
            }
            lock (CobLock)
            {
                _cob = made;
                _cobFor = owner;
                _cobAt = DateTime.UtcNow;
            }
            return new List<CalloutBlock>(made);
        }

        // THE EFFECTIVE TAG SET — the library's bubbles, with the project's own copy replacing each by id.
        public static List<CalloutBlock> TagBubbles()
        {
            List<CalloutBlock> lib;
            // Either source failing becomes an empty list, so tags still get whatever the other
            // source gives.
            try { lib = GetCalloutBlocks(); }
            catch { lib = new List<CalloutBlock>(); }
            List<CalloutBlock> mine;
            try { mine = JobCallouts(); } catch { mine = new List<CalloutBlock>(); }
            return Overlay(lib, mine);
        }

        /// <summary>The library's bubbles with the project's own copy replacing each by id.</summary>
        public static List<CalloutBlock> Overlay(IList<CalloutBlock> lib, IList<CalloutBlock> mine)
        {
            return BubbleKinds.Overlay(lib, mine);
        }

        public static bool HasJobCallout(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            foreach (var c in JobCallouts())
                if (string.Equals(c.Id, id, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>A fingerprint of the LIBRARY's bubble "<paramref name="lib"/>" — its drawing's
        /// content, its name, and all four attribute mappings. A library edit changes it, and so does
        /// relinking its drawing to a different file.</summary>
        internal static string LibrarySig(CalloutBlock lib)
        {
            if (lib == null) return "";
            string content = "";
            try
            {
                // The library path may be stored with '/'. It is turned into '\' before being
                // joined to LibraryRoot.
                string src = System.IO.Path.Combine(LibraryRoot,
                    (lib.SourceRelPath ?? "").Replace('/', '\\'));
                // A missing or unreadable drawing gives an empty hash part, but the name and
                // mappings still go into the fingerprint.
                if (System.IO.File.Exists(src)) content = Sha1Hex(System.IO.File.ReadAllBytes(src));
            }
            catch { content = ""; }
            return content + "|" + lib.Name + "|" + lib.CodeAttr + "|" + lib.QtyAttr
                + "|" + lib.EastAttr + "|" + lib.NorthAttr;
        }

        /// <summary>
        /// Copy the library's bubble into the project: its drawing into the project's
        /// Items\Callouts\&lt;id&gt; folder and its row into job_callouts. Without
        /// <paramref name="overwrite"/> a bubble the project already has is left as it is.
        /// </summary>
        public static bool CopyCalloutIntoJob(string id, bool overwrite)
        {
            if (string.IsNullOrEmpty(id)) return false;
            string own = "";
            try { own = ScopeId() ?? ""; } catch { own = ""; }
            if (own.Length == 0) return false;
            // Without overwrite, a bubble that is already present counts as success, with no
            // library read and no copy.
            if (!overwrite && HasJobCallout(id)) return true;
            // A project that refuses writes reports false and copies nothing. The check throwing
            // counts as a refusal.
            try { if (DeniesJobWrites(own) || WritesRefused) return false; }
            catch { return false; }
            CalloutBlock src = GetCalloutBlock(id);
            // A library bubble with no drawing path cannot be copied.
            if (src == null || string.IsNullOrEmpty(src.SourceRelPath)) return false;
            try
            {
                string from = System.IO.Path.Combine(LibraryRoot, src.SourceRelPath.Replace('/', '\\'));
                if (!System.IO.File.Exists(from))
                {
                    Fault.Note("Db.CopyCalloutIntoJob — " + (src.Name ?? id) + "'s drawing is missing from the library; the project takes it when it is back", (Exception)null);
                    return false;
                }
                string fromDir = JobItemsDir();
                if (fromDir == null) return false;
                // one folder per bubble:
                //   <project>\Items\Callouts\<bubble id>\<the file>
                string fileName = System.IO.Path.GetFileName(from);
                // The bubble id is passed through SafeName before it becomes a folder name. The
                // file keeps its library name.
                string relPath = "Items\\Callouts\\" + SafeName(id) + "\\" + fileName;
                string to = CacheTarget(fromDir, relPath);
                if (to == null) return false;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to));
                // the bubble's folder keeps only its current drawing
                try
                {
                    // Every other file in the bubble's folder is removed first, so relinking to a
                    // differently named drawing leaves only one file there. A failed delete does
                    // not stop the copy.
                    foreach (string old in System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(to)))
                        if (!string.Equals(old, to, StringComparison.OrdinalIgnoreCase))
                            System.IO.File.Delete(old);
                }
                catch { }
                // The copy overwrites the target, so taking a bubble again replaces its drawing.
                System.IO.File.Copy(from, to, true);
                // The fingerprint is taken when the copy is made, so DiffBubbleWithLibrary and
                // later checks have a baseline. left_sig starts empty.
                string sig = LibrarySig(src);
                using (var c = Open())
                {
                    JobCalloutsEnsure(c, own);
                    ExecParam(c,
                        "INSERT OR REPLACE INTO proj.job_callouts(id,name,source_path,code_attr,qty_attr,east_attr,north_attr,lib_sig,left_sig,copied_utc) "
                        + "VALUES($i,$n,$s,$c,$q,$e,$no,$sig,'',$t);",
                        "$i", id, "$n", src.Name ?? "", "$s", relPath, "$c", src.CodeAttr, "$q", src.QtyAttr,
                        "$e", src.EastAttr, "$no", src.NorthAttr,
                        "$sig", sig, "$t", DateTime.UtcNow.ToString("o"));
                }
                // The cache is dropped after the row is written, so HasJobCallout and tags see the
                // new copy at once.
                ForgetJobCallouts();
                return true;
            }
            catch (Exception ex)
            {
                // the project keeps what it had (or the library's), said once, and the next open copies again
                Fault.Note("Db.CopyCalloutIntoJob — " + (src?.Name ?? id)
                    + " was not copied into the project; its tags read the library's until it is", ex);
                // The cache is dropped on failure too, so the check below reads the file and not a
                // stale list.
                ForgetJobCallouts();
                // A failed overwrite is always false. A failed first take counts as success only
                // when the project already had the bubble.
                return HasJobCallout(id) && !overwrite;
            }
        }

        /// <summary>What a project wears — every bubble the pick chooses per role, plus its coordinate bubble.</summary>
        public static List<string> WornBubbleIds()
        {
            var worn = new List<string>();
            // With no open project nothing is worn.
            if ((ScopeId() ?? "").Length == 0) return worn;
            var tagged = TagBubbles();
            // Each id is listed once, even when several roles pick the same bubble.
            foreach (var kv in BubbleKinds.PickAll(tagged, GetSetting))
                if (kv.Value != null && kv.Value.Block != null && !worn.Contains(kv.Value.Block.Id))
                    worn.Add(kv.Value.Block.Id);
            // The coordinate bubble is added beside the role picks, following the CoordOf rules.
            var coord = CoordOf(tagged, GetSetting("pj_coord_bubble"));
            if (coord != null && !worn.Contains(coord.Id)) worn.Add(coord.Id);
            return worn;
        }

        /// <summary>Take every library bubble the project wears that is not yet copied in. Returns
        /// how many the project now holds (already, or just taken).</summary>
        public static int CopyWornBubblesIntoJob()
        {
            string own = "";
            try { own = ScopeId() ?? ""; } catch { own = ""; }
            if (own.Length == 0) return 0;   // no project here — the library reads; nothing is copied
            try { if (DeniesJobWrites(own) || WritesRefused) return 0; }
            catch { return 0; }
            var tagged = TagBubbles();
            var all = BubbleKinds.PickAll(tagged, GetSetting);
            // the plain callout role names its bubble in the settings when none is named yet
            BubbleKinds.Choice pick;
            // The role with the empty key is the plain callout role.
            if (all.TryGetValue("", out pick) && pick != null && pick.Block != null)
            {
                string b = (GetSetting("callout_bubble") ?? "").Trim();
                // Only an empty setting is filled in. A bubble already named there is kept.
                if (b.Length == 0) SetSetting("callout_bubble", pick.Block.Id);
            }
            var ids = new List<string>();
            foreach (var kv in all)
                if (kv.Value != null && kv.Value.Block != null && !kv.Value.Block.IsProjectCopy
                    && !ids.Contains(kv.Value.Block.Id)) ids.Add(kv.Value.Block.Id);
            // the coordinate bubble is worn beside the others
            string coordId = (GetSetting("pj_coord_bubble") ?? "").Trim();
            var coord = CoordOf(tagged, coordId);
            if (coord != null)
            {
                // An unnamed coordinate bubble found by the only-one rule is recorded as the
                // choice, so later reads do not depend on that rule.
                if (coordId.Length == 0) ChooseCoordBubble(coord.Id);
                if (!coord.IsProjectCopy && !ids.Contains(coord.Id)) ids.Add(coord.Id);
            }
            int held = 0;
            // Without overwrite, a bubble already present still counts toward the total.
            foreach (var coid in ids) if (CopyCalloutIntoJob(coid, false)) held++;
            return held;
        }

        /// <summary>The project's coordinate bubble: the named one when it carries the role,
        /// else the only coordinate bubble in the list; none when there are none or several,
        /// or when "plain" is named.</summary>
        internal static CalloutBlock CoordOf(IList<CalloutBlock> list, string want)
        {
            if (list == null || list.Count == 0) return null;
            want = (want ?? "").Trim();
            // "plain" is checked before the name lookup, so a bubble with that id could never be
            // chosen.
            if (want == "plain") return null;                  // the one deliberate word: no cell at all
            // A name that does not match a coordinate bubble falls through to the only-one rule
            // rather than giving none.
            if (want.Length > 0)
                foreach (var c in list)
                    if (c != null && c.IsCoordBubble && string.Equals(c.Id, want, StringComparison.Ordinal)) return c;
            CalloutBlock only = null;
            int n = 0;
            foreach (var c in list)
                if (c != null && c.IsCoordBubble) { only = c; n++; }
            // Example: two coordinate bubbles and no valid name give null, not the first.
            return n == 1 ? only : null;
        }

        internal static void BubblesCopyOnce(string pid)
        {
            try
            {
                // a project already marked needs nothing
                if (string.IsNullOrEmpty(pid)
                    || ProjectMeta(pid, BubblesCopiedMarker) == "1") return;
                int n = CopyBubblesProject(pid);
                // The marker is set even when nothing needed copying, so the check runs only once
                // per project. If the copy throws, the marker is never set, so it is tried again.
                SetProjectMeta(pid, BubblesCopiedMarker, "1");
                if (n > 0) Fault.Act("project › " + n
                    + " bubble(s) it wears copied into the project file, once, so the"
                    + " library's bubbles no longer reach its tags; the project file was"
                    + " copied onto Before a Change first (More Bubbles, v142)");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.BubblesCopyOnce — the project's bubbles were not copied into it;"
                    + " tried again next open (its tags read the library's meanwhile)", ex);
            }
        }

        /// <summary>Copies the bubbles the project wears from the library, after copying the
        /// project file onto Before a Change. Nothing is done for a project that is not the open
        /// one, or when every worn bubble is already in it. Returns how many the project holds.</summary>
        internal static int CopyBubblesProject(string pid)
        {
            // Only the open project is copied, because WornBubbleIds and CopyWornBubblesIntoJob
            // read the open project's settings.
            if (ScopeId().Length == 0
                || !string.Equals(ScopeId(), pid, StringComparison.Ordinal)) return 0;
            bool any = false;
            // Stops at the first worn bubble that is missing from the project but still in the
            // library. That is enough to go ahead.
            foreach (string id in WornBubbleIds())
                if (!HasJobCallout(id) && GetCalloutBlock(id) != null) { any = true; break; }
            // If nothing is left to take, no snapshot is made.
            if (!any) return 0;
            using (var mineConn = Open())
            {
                // The project file is copied onto Before a Change before any bubble is written, so
                // the change can be undone.
                string shel = CopyBeforeShelfKinds(mineConn, "proj",
                    Db.ProjectWords(pid) + " Before Bubbles Copied", Db.ProjectExt(pid));
                // Throwing here stops the copy and keeps BubblesCopyOnce from setting its marker.
                if (shel == null) throw new IOException(
                    "the project file could not be copied onto Before a Change, so its bubbles were not copied into it");
            }
            return CopyWornBubblesIntoJob();
        }

        /// <summary>What differs between the project's copy of a bubble and the library's, one row per difference.</summary>
        public static List<LibraryDiffRow> DiffBubbleWithLibrary(string id)
        {
            var rows = new List<LibraryDiffRow>();
            CalloutBlock mine = null;
            foreach (var c in JobCallouts())
                if (string.Equals(c.Id, id, StringComparison.Ordinal)) { mine = c; break; }
            // A bubble the project has not taken gives no rows, and neither does one the library
            // no longer has.
            if (mine == null) return rows;
            CalloutBlock lib = GetCalloutBlock(id);
            if (lib == null) return rows;
            // Names are compared by exact case. Attribute roles below are compared ignoring case.
            if (!string.Equals(mine.Name ?? "", lib.Name ?? "", StringComparison.Ordinal))
                rows.Add(new LibraryDiffRow { What = "Name", InProject = Said(mine.Name), InLibrary = Said(lib.Name) });
            string mineHash = "", libHash = "";
            try
            {
                // The project's resolved path is read directly, so a drawing missing on this PC
                // gives an empty hash.
                if (System.IO.File.Exists(mine.SourceRelPath))
                    mineHash = Sha1Hex(System.IO.File.ReadAllBytes(mine.SourceRelPath));
            }
            catch { mineHash = ""; }
            try
            {
                string src = System.IO.Path.Combine(LibraryRoot, (lib.SourceRelPath ?? "").Replace('/', '\\'));
                if (System.IO.File.Exists(src)) libHash = Sha1Hex(System.IO.File.ReadAllBytes(src));
            }
            catch { libHash = ""; }
            // An unreadable library drawing gives no drawing row, since nothing can be said about
            // it.
            if (libHash.Length > 0 && !string.Equals(mineHash, libHash, StringComparison.Ordinal))
                rows.Add(new LibraryDiffRow
                {
                    What = "Its Drawing",
                    InProject = mineHash.Length == 0 ? "missing on this PC" : "as the project took it",
                    InLibrary = "drawn again in the library"
                });
            Role(rows, "CODE", mine.CodeAttr, lib.CodeAttr);
            Role(rows, "QTY", mine.QtyAttr, lib.QtyAttr);
            Role(rows, "Easting", mine.EastAttr, lib.EastAttr);
            Role(rows, "Northing", mine.NorthAttr, lib.NorthAttr);
            return rows;
        }

        private static string Said(string s)
        {
            return string.IsNullOrEmpty(s) ? "none" : s;
        }

        private static void Role(List<LibraryDiffRow> rows, string what, string mine, string lib)
        {
            // Null and empty mappings count as equal, so "not mapped" on both sides adds no row.
            if (string.Equals(mine ?? "", lib ?? "", StringComparison.OrdinalIgnoreCase)) return;
            rows.Add(new LibraryDiffRow
            {
                What = what,
                InProject = string.IsNullOrEmpty(mine) ? "not mapped" : "attribute " + mine,
                InLibrary = string.IsNullOrEmpty(lib) ? "not mapped" : "attribute " + lib
            });
        }

        /// <summary>Take the library's drawing and overwrite the project's copy with it.
        /// Confirmation belongs to the widget, not this data layer. Returns true when the copy was made.</summary>
        public static bool TakeLibraryBubble(string id)
        {
            // Only a bubble the project already holds can be refreshed. Otherwise this returns
            // false without copying.
            if (!HasJobCallout(id)) return false;
            return CopyCalloutIntoJob(id, true);
        }
    }
}
