using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// The project's home on the office server as this PC sees it (there, away or gone), the
    /// checks a work copy passes before it is written back over the home, and the lines said
    /// about both.
    /// </summary>
    public static partial class Db
    {
        // ---------------- the server ----------------

        /// <summary>Raised once per outage with the record of the project whose server stopped answering.</summary>
        public static event Action<ServerAwayInfo> ServerAwayFound;

        /// <summary>The outage this process knows of, or null.</summary>
        public static ServerAwayInfo ServerAwayNow { get { return _away; } }

        /// <summary>True while the project's server is known not to answer.</summary>
        public static bool ServerAway(string pid)
        {
            ServerAwayInfo a = _away;
            return a != null && !string.IsNullOrEmpty(pid) && string.Equals(a.Pid, pid, StringComparison.Ordinal);
        }

        private static string AwayLine(string code)
        {
            return (string.IsNullOrEmpty(code) ? "The project" : code)
                + "'s file on the office server cannot be reached. The work goes on on this PC's copy"
                + " and is written back when the server answers again.";
        }

        /// <summary>What a project command says while the project's server is away.</summary>
        public static string ServerAwayRefusal(string what)
        {
            ServerAwayInfo a = _away;
            string code = a == null || string.IsNullOrEmpty(a.Code) ? "the project" : a.Code;
            return (string.IsNullOrEmpty(what) ? "This" : what) + " waits: the office server holding "
                + code + " is not answering. Nothing was done; try again when it answers.";
        }

        /// <summary>The line said when the server answers again, with what the write-back came to (o may be null).</summary>
        public static string BackLine(string code, int unsent, WriteBackOutcome o)
        {
            string head = (string.IsNullOrEmpty(code) ? "The project" : code) + "'s server answers again";
            if (o == null)
                return head + (unsent > 0
                    ? "; " + unsent.ToString(CultureInfo.InvariantCulture) + (unsent == 1 ? " change waits" : " changes wait") + " to be written back."
                    : "; nothing waits to be written back.");
            switch (o.Result)
            {
                case WriteBackResult.Written:
                    return head + "; your work was written back.";
                case WriteBackResult.Nothing:
                    return head + "; nothing waited to be written back.";
                case WriteBackResult.Reading:
                    return head + "; another seat holds the project, so your work stays on this PC.";
                default:
                    return head + (string.IsNullOrEmpty(o.Said) ? "; your work stays on this PC." : ". " + o.Said);
            }
        }

        /// <summary>
        /// Looks at a home that did not answer as there: its folder lists without the file (or an
        /// ancestor lists without the next folder) — Gone; the server refuses or does not answer —
        /// Unreachable; the file is there after all — Fine.
        /// </summary>
        public static HomeLook LookAtHome(string home)
        {
            if (string.IsNullOrEmpty(home)) return HomeLook.Gone;
            HomeFacts f = HomeFactsOf(home);
            if (f.FileThere || f.FileListed) return HomeLook.Fine;
            if (f.FolderListed) return HomeLook.Gone;
            if (!f.RootAnswers || f.FolderError == HomeError.Denied || f.FolderError == HomeError.Network)
                return HomeLook.Unreachable;
            if (f.FolderError == HomeError.NotFound && f.AncestorLacksNext) return HomeLook.Gone;
            return HomeLook.Unreachable;
        }

        private static HomeFacts HomeFactsOf(string home)
        {
            var f = new HomeFacts();
            try { f.FileThere = File.Exists(home); } catch { f.FileThere = false; }
            string folder = null, name = null, root = null;
            try
            {
                string full = Path.GetFullPath(home);
                folder = Path.GetDirectoryName(full);
                name = Path.GetFileName(full);
                root = Path.GetPathRoot(full);
            }
            catch { f.FolderError = HomeError.Other; return f; }
            try { f.RootAnswers = !string.IsNullOrEmpty(root) && Directory.Exists(root); } catch { f.RootAnswers = false; }
            try
            {
                foreach (string e in Directory.GetFiles(folder))
                    if (string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) { f.FileListed = true; break; }
                f.FolderListed = true;
                f.FolderError = HomeError.None;
            }
            catch (UnauthorizedAccessException) { f.FolderError = HomeError.Denied; }
            catch (DirectoryNotFoundException) { f.FolderError = HomeError.NotFound; }
            catch (IOException) { f.FolderError = HomeError.Network; }
            catch { f.FolderError = HomeError.Other; }
            if (f.FolderError == HomeError.NotFound && f.RootAnswers)
            {
                // Walk up to the first folder that lists, and ask whether it lacks the next one down.
                string child = folder;
                string parent = SafeParent(child);
                while (parent != null)
                {
                    try
                    {
                        if (Directory.Exists(parent))
                        {
                            string want = Path.GetFileName(child.TrimEnd('\\', '/'));
                            bool has = false;
                            foreach (string d in Directory.GetDirectories(parent))
                                if (string.Equals(Path.GetFileName(d), want, StringComparison.OrdinalIgnoreCase)) { has = true; break; }
                            f.AncestorLacksNext = !has;
                            break;
                        }
                    }
                    catch { break; }
                    child = parent;
                    parent = SafeParent(child);
                }
            }
            return f;
        }

        private static string SafeParent(string dir)
        {
            try { return Path.GetDirectoryName(dir.TrimEnd('\\', '/')); } catch { return null; }
        }

        // ---------------- a work copy's own checks ----------------

        /// <summary>A database file's project id, row counts of its key tables and its cleared marks.</summary>
        private static FileFacts FileFactsOf(string path)
        {
            var f = new FileFacts();
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return f;
                f.Size = new FileInfo(path).Length;
                using (var c = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    var tables = new HashSet<string>(TablesOf(c, null), StringComparer.OrdinalIgnoreCase);
                    if (tables.Contains("meta"))
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "SELECT key, value FROM meta;";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    string k = r.IsDBNull(0) ? "" : r.GetString(0);
                                    string v = r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1), CultureInfo.InvariantCulture);
                                    if (k == "project_id") f.ProjectId = v;
                                    else if (k.StartsWith(ClearedMark, StringComparison.Ordinal)) f.Cleared[k.Substring(ClearedMark.Length)] = v;
                                }
                        }
                    foreach (string t in FactTables)
                    {
                        if (!tables.Contains(t)) continue;
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "SELECT COUNT(*) FROM " + Quote(t) + ";";
                            f.Rows[t] = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
                        }
                    }
                }
                f.Read = true;
            }
            catch (Exception ex) { NoteOnce("Db.FileFacts — " + path + " could not be read", ex); f.Read = false; }
            return f;
        }

        /// <summary>The tables whose rows say a project file holds the project.</summary>
        private static readonly string[] FactTables = { "settings", "job_blocks", "project_items", "project_drawings", "project_sheets", "project_codes" };
        /// <summary>The meta key family a deliberate clearing is marked under.</summary>
        private const string ClearedMark = "cleared_";

        /// <summary>Marks in the project's meta that its item rows were cleared on purpose, so an emptied copy is not taken for a damaged one.</summary>
        private static void MarkClearedOnPurpose(SqliteConnection c)
        {
            ExecParam(c, "INSERT INTO proj.meta(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;",
                "$k", ClearedMark + "job_blocks", "$v", Iso.Second(DateTime.UtcNow));
        }

        /// <summary>Why this PC's copy is not a whole copy of the project, or null when it is.</summary>
        private static string CopyNotTheProjects(string work, string pid, string home)
        {
            FileFacts mine = FileFactsOf(work);
            if (!mine.Read) return "it could not be read";
            if (!string.IsNullOrEmpty(mine.ProjectId) && !string.IsNullOrEmpty(pid)
                && !string.Equals(mine.ProjectId, pid, StringComparison.Ordinal))
                return "it is another project's file (" + mine.ProjectId + ")";
            if (mine.KeyRows == 0 && mine.Cleared.Count == 0 && !string.IsNullOrEmpty(home) && File.Exists(home))
            {
                FileFacts theirs = FileFactsOf(home);
                if (theirs.Read && theirs.KeyRows > 0) return "it holds none of the project's rows";
            }
            return null;
        }

        /// <summary>Why the copy may not replace the home, or null when it may.</summary>
        private static string WriteBackSanity(string local, string home)
        {
            FileFacts mine = FileFactsOf(local);
            if (!mine.Read) return "this PC's copy could not be read";
            FileFacts theirs = FileFactsOf(home);
            if (!theirs.Read) return null;
            if (!string.IsNullOrEmpty(mine.ProjectId) && !string.IsNullOrEmpty(theirs.ProjectId)
                && !string.Equals(mine.ProjectId, theirs.ProjectId, StringComparison.Ordinal))
                return "this PC's copy is of another project (" + mine.ProjectId + ", the file on the server is " + theirs.ProjectId + ")";
            if (theirs.KeyRows > 0 && mine.KeyRows == 0 && mine.Cleared.Count == 0)
                return "this PC's copy holds none of the project's rows while the file on the server holds "
                    + theirs.KeyRows.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        private static RefusedWrite _refused;

        /// <summary>The last write-back refused by its checks, or null.</summary>
        public static RefusedWrite RefusedWriteNow { get { return _refused; } }

        public static string RefusedSentence(string code, string why, string keptAt)
        {
            return (string.IsNullOrEmpty(code) ? "The project" : code) + " was not written back: "
                + (string.IsNullOrEmpty(why) ? "its copy did not pass the checks" : why)
                + ". The project file is unchanged; your work is kept " + (string.IsNullOrEmpty(keptAt) ? "on this PC" : "at " + keptAt) + ".";
        }

        private static WriteBackOutcome RefuseWriteBack(WorkState s, WriteBackOutcome o, string refused, int counter)
        {
            o.Result = WriteBackResult.Refused;
            o.KeptAt = KeepAside(s.Local, s.Code);
            o.Said = RefusedSentence(s.Code, refused, o.KeptAt);
            _refused = new RefusedWrite
            {
                KeptAt = o.KeptAt, WhenUtc = DateTime.UtcNow, Counter = counter,
                Pid = s.Pid ?? "", Code = s.Code ?? "", Why = refused ?? ""
            };
            Fault.Note("Db.WriteBack — refused: " + o.Said, new InvalidOperationException(refused));
            return o;
        }

        /// <summary>
        /// A half-way copy left by a copy that was cut short: kept aside in Unsent when it is a
        /// whole database that is not just the base it was copied from, then removed.
        /// </summary>
        private static void RescueCopying(string tmp, string pid, string code, long baseVersion)
        {
            if (string.IsNullOrEmpty(tmp) || !File.Exists(tmp)) return;
            bool whole = false;
            try
            {
                using (var c = new SqliteConnection("Data Source=" + tmp + ";Mode=ReadOnly;Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA quick_check;";
                        whole = string.Equals(cmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
                    }
                }
                SqliteConnection.ClearAllPools();
            }
            catch { whole = false; }
            if (whole && (pid == null || FileVersion(tmp) != baseVersion))
            {
                string kept = KeepAside(tmp, string.IsNullOrEmpty(code) ? pid : code);
                // Work that could not be kept aside stays where it is.
                if (kept == null) return;
                Fault.Act("a copy cut short was kept at " + kept);
            }
            foreach (string f in new[] { tmp, tmp + "-wal", tmp + "-shm", tmp + "-journal" })
                try { if (File.Exists(f)) File.Delete(f); }
                catch (Exception ex) { Fault.Note("Db.RescueCopying — " + f + " was not removed", ex); }
        }

        /// <summary>Several settings read raw from the library's own table (not the cache); every asked key is in the answer, null when unset.</summary>
        private static Dictionary<string, string> RawMainSettings(params string[] keys)
        {
            var o = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string k in keys) o[k] = null;
            using (var c = new SqliteConnection("Data Source=" + DbPath + ";Default Timeout=3;Pooling=False"))
            {
                c.Open();
                foreach (string k in keys)
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT value FROM settings WHERE key=$k;";
                        cmd.Parameters.AddWithValue("$k", k);
                        o[k] = cmd.ExecuteScalar() as string;
                    }
            }
            return o;
        }

        /// <summary>Writes a whole copy of the project's file (this PC's work copy when there is one) to path; returns the line said.</summary>
        public static string SendACopy(string pid, string path)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrWhiteSpace(path)) return "No copy was written: no project or no file was named.";
            EnsureCreated();
            string code = CodeOf(pid);
            string src = null;
            try { src = WorkCopyOf(pid); } catch { src = null; }
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) src = ProjectFileOf(pid);
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return "No copy was written: " + code + "'s file is not there.";
            if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                return "No copy was written: that is the project's own file.";
            // The open project's log is folded into its file first, so the copy is the whole state.
            if (string.Equals(ScopeId(), pid, StringComparison.Ordinal))
                try { using (var c = Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA proj.wal_checkpoint(TRUNCATE);"; cmd.ExecuteNonQuery(); } }
                catch (Exception ex) { Fault.Note("Db.SendACopy — the project's log was not folded in first", ex); }
            CopyDbWhole(src, path);
            return "A copy of " + code + " was written to " + path + ".";
        }
    }
}
