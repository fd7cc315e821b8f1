using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;
using DbR = System.Data.Common.DbDataReader;
using DbT = System.Data.Common.DbTransaction;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>Copies a file a block points at into this project's own folder, under the
        /// block's name, and hands back the path the project stores. A file already inside that
        /// folder only has its path made relative. Null when it could not be brought in.</summary>
        private static string BringIntoJob(string blockId, string absPath, string what)
        {
            try
            {
                string items = JobItemsDir();
                if (items == null || string.IsNullOrEmpty(absPath) || !File.Exists(absPath)) return null;
                string full = Path.GetFullPath(absPath);
                string root = Path.GetFullPath(items).TrimEnd('\\') + "\\";
                // The root gets a trailing backslash so that a sibling folder whose name only
                // starts with the same letters is not taken as inside it. A file already under the
                // folder keeps its place, and only its path is made relative, for example
                // "Items\B1\a.png".
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "Items\\" + full.Substring(root.Length);
                // The names already in the block's folder, so a file of the same name is not overwritten.
                var taken = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    string own = Path.Combine(items, blockId);
                    if (Directory.Exists(own))
                        foreach (string existing in Directory.GetFiles(own))
                            taken.Add("name:" + Path.GetFileName(existing).ToLowerInvariant());
                }
                catch { }
                // The block's id is used both as the subfolder and as the owner named in a fault
                // note. Because the set is built fresh on each call, only the names on disk can be
                // taken here, never an earlier source.
                return CopyIntoJob(full, items, blockId, taken, false, what, blockId);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.BringIntoJob — the " + what + " was not copied into the project", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies one file into the project's folder under relDir and hands back the project's
        /// path for it. The set remembers, across calls, which names are taken and where each
        /// source went: a source already copied gets its earlier path, and a name already taken
        /// gets a number in front. Null when there was nothing to copy or the copy failed.
        /// </summary>
        private static string CopyIntoJob(string srcAbs, string itemsDir, string relDir, HashSet<string> used, bool overwrite, string what, string ownerId)
        {
            if (string.IsNullOrEmpty(srcAbs) || string.IsNullOrEmpty(itemsDir)) return null;
            try
            {
                if (!File.Exists(srcAbs)) return null;
                string name = Path.GetFileName(srcAbs);
                if (string.IsNullOrEmpty(name)) return null;
                // The set holds three kinds of entry: "src:<source>" marks a source already
                // copied, "name:<target>" marks a target name in use, and "map:<source>|<relative
                // path>" records where that source went. All of them are lowercased, so the
                // matching ignores case.
                string src = srcAbs.ToLowerInvariant();
                string mapPrefix = "map:" + src + "|";
                // The "src:" entry is checked first, so the scan for the matching "map:" entry
                // only runs when a hit is known to exist. If no map entry is found, the source is
                // copied again under a fresh name.
                if (used.Contains("src:" + src))
                    foreach (string entry in used)
                        if (entry.StartsWith(mapPrefix, StringComparison.Ordinal)) return entry.Substring(mapPrefix.Length);
                string target = name;
                // The number is put in front of the bare name each time, not on top of an earlier
                // try. If "photo.jpg" is taken, the next try is "1_photo.jpg", then "2_photo.jpg",
                // and so on.
                for (int n = 1; used.Contains("name:" + target.ToLowerInvariant()); n++) target = n + "_" + name;
                string folder = Path.Combine(itemsDir, relDir);
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, target);
                // Without overwrite, a file already at the target is kept as it is, and the
                // returned path then points at those existing bytes.
                if (overwrite || !File.Exists(file)) File.Copy(srcAbs, file, true);
                // The stored path always uses backslashes and starts with "Items\". CacheTarget
                // and the sweep expect exactly this form.
                string rel = "Items\\" + relDir + "\\" + target;
                // The set is only updated after the copy succeeds. A failed copy therefore
                // reserves no name and maps no source.
                used.Add("src:" + src);
                used.Add("name:" + target.ToLowerInvariant());
                used.Add(mapPrefix + rel);
                return rel;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.CopyItemIntoJob — the " + what + " of " + ownerId + " was not copied into the project; the library's file is used", ex);
                return null;
            }
        }

        /// <summary>Deletes a folder of the project's own files; a failure is noted, not thrown.</summary>
        private static void DeleteJobDir(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception ex) { Fault.Note("Db.RemoveJobCopy — the folder " + dir + " was not deleted", ex); }
        }

        /// <summary>A category's full path, root first, joined with " ▸ " — null when it is not found.</summary>
        private static string CategoryPathOf(string catId, List<Category> cats)
        {
            if (cats == null || string.IsNullOrEmpty(catId)) return null;
            var byId = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (Category entry in cats)
                if (entry != null && !string.IsNullOrEmpty(entry.Id)) byId[entry.Id] = entry;
            var names = new List<string>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            // Walks up to the root; a parent met twice ends the walk.
            for (string id = catId; !string.IsNullOrEmpty(id) && visited.Add(id); )
            {
                Category cat;
                // A missing parent cuts the path short at the names found so far, rather than
                // returning nothing.
                if (!byId.TryGetValue(id, out cat) || cat == null) break;
                // Each name is put in front of the others, so the root comes first. For example,
                // Trees under Plants gives "Plants ▸ Trees".
                names.Insert(0, cat.Name ?? "");
                id = cat.ParentId;
            }
            // If the starting id itself is unknown, no names are collected and the result is null.
            return names.Count == 0 ? null : string.Join(" ▸ ", names);
        }

        /// <summary>Creates the tables a one-file project keeps its own files and patterns in,
        /// and marks a fresh project as one-file.</summary>
        internal static void EnsureOneFileTables(SqliteConnection f, bool fresh)
        {
            using (var q = f.CreateCommand())
            {
                q.CommandText =
                    "CREATE TABLE IF NOT EXISTS job_files(path TEXT PRIMARY KEY, data BLOB, size INTEGER, sha TEXT, stored_utc TEXT);" +
                    "CREATE TABLE IF NOT EXISTS job_patterns(name TEXT PRIMARY KEY, body TEXT NOT NULL, kind TEXT, made_utc TEXT);" +
                    "CREATE TABLE IF NOT EXISTS job_pattern_use(path TEXT NOT NULL, name TEXT NOT NULL, PRIMARY KEY(path, name));";
                q.ExecuteNonQuery();
            }
            // A fresh project is one-file from the start.
            if (fresh)
            {
                using (var q = f.CreateCommand())
                {
                    // The upsert keeps a single one_file row even when the meta table already has
                    // one.
                    q.CommandText = "INSERT INTO meta(key,value) VALUES('one_file','1') ON CONFLICT(key) DO UPDATE SET value='1';";
                    q.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Forgets what was read about a save, so the next ask looks again.</summary>
        internal static void ForgetOneFile()
        {
            lock (OneFileLock) { _oneFile.Clear(); _unpacked.Clear(); }
        }

        /// <summary>Whether this save keeps its own copy of what it drew. A project saved
        /// before that was written is read as two-file.</summary>
        public static bool IsOneFile(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return false;
            // The answer is cached per project until ForgetOneFile is called, so the project file
            // is read only once.
            lock (OneFileLock) { bool v; if (_oneFile.TryGetValue(pid, out v)) return v; }
            bool one = false;
            try
            {
                string f = LiveFileOf(pid);
                // A project not yet saved is one-file: the pictures it brought are only under
                // its own folder, and reading it as two-file would make every picture it placed
                // read as missing.
                if (!string.IsNullOrEmpty(f) && File.Exists(f)) one = MetaByPath(f, "one_file") == "1";
                else one = true;
            }
            catch { one = false; }
            lock (OneFileLock) _oneFile[pid] = one;
            return one;
        }

        /// <summary>Where a one-file project's own files live once unpacked — per project,
        /// under its work folder, never somewhere another job's pictures pile up in.</summary>
        public static string OneFileItemsDir(string pid)
        {
            return System.IO.Path.Combine(WorkDir, pid, ItemsFolder);
        }

        /// <summary>
        /// Unpacks a one-file project's files once per session and hands back where they are.
        /// </summary>
        private static string UnpackedItemsDir(string pid)
        {
            string d = OneFileItemsDir(pid);
            bool first;
            // The HashSet's Add returns true only for the first call per project, so unpacking
            // happens once per session. The unpacking itself runs outside the lock. A failed
            // unpack is still marked as done and is not retried until ForgetOneFile.
            lock (OneFileLock) first = _unpacked.Add(pid);
            if (first) try { UnpackJobFiles(pid, d); }
                    catch (Exception ex) { Fault.Note("Db.UnpackJobFiles — the project's files were not unpacked; pictures and blocks may read as missing", ex); }
            return d;
        }

        /// <summary>
        /// Copies every stored file out to where the project looks for it. A file already there
        /// at the stored size is left as it is. Returns how many were written.
        /// </summary>
        public static int UnpackJobFiles(string pid, string dir)
        {
            string f = LiveFileOf(pid);
            if (string.IsNullOrEmpty(f) || !File.Exists(f)) return 0;
            int done = 0;
            // The file is opened read-only with pooling off, so no pooled connection keeps it open
            // after this returns.
            using (var c = new SqliteConnection("Data Source=" + f + ";Mode=ReadOnly;Default Timeout=5;Pooling=False"))
            {
                c.Open();
                bool hasTable;
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='job_files';";
                    hasTable = Convert.ToInt64(q.ExecuteScalar()) > 0;
                }
                // A project saved before the table existed has nothing to unpack.
                if (!hasTable) return 0;
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT path, size, data FROM job_files;";
                    using (var r = q.ExecuteReader()) while (r.Read())
                        {
                            string rel = r.GetString(0);
                            string target = CacheTarget(dir, rel);
                            if (target == null) continue;
                            // A null size becomes -1. That never equals a file's length, so such a
                            // row is always written out again.
                            long size = r.IsDBNull(1) ? -1 : r.GetInt64(1);
                            try
                            {
                                // Only the length is compared. A cached file of the same size but
                                // different content is left as it is.
                                if (File.Exists(target) && new FileInfo(target).Length == size) continue;
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                // A null blob is written as an empty file.
                                byte[] b = r.IsDBNull(2) ? new byte[0] : (byte[])r.GetValue(2);
                                File.WriteAllBytes(target, b);
                                done++;
                            }
                            catch (Exception ex) { Fault.Note("Db.UnpackJobFiles — " + rel, ex); }
                        }
                }
            }
            return done;
        }

        /// <summary>Turns a stored path into where it is kept on this computer, refusing any
        /// that would climb out of it.</summary>
        private static string CacheTarget(string dir, string rel)
        {
            if (!IsItemsPath(rel)) return null;
            // This removes "Items" and the separator after it, and unifies the slashes. For
            // example, "Items/Symbols/a.png" becomes "Symbols\a.png" under dir.
            string small = rel.Substring(ItemsFolder.Length + 1).Replace('/', '\\');
            // This rejects any path containing "..", which also refuses a harmless name that
            // happens to have two dots in a row.
            if (small.Contains("..")) return null;
            return Path.Combine(dir, small);
        }

        /// <summary>A small fingerprint of the bytes — SHA-1 is enough to tell whether a stored
        /// file has changed.</summary>
        private static string Sha1Hex(byte[] b)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(b);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte x in h) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes every file in the folder into the project and takes away anything that has
        /// left it. A picture is shrunk first so the copy that saves does not carry the photo a
        /// photographer dropped in. Does nothing unless the project is read/write, is one-file,
        /// and is the one in this session.
        /// </summary>
        public static int PackJobFiles(string pid)
        {
            // A project that denies writes, or a session that refuses them, gets nothing packed
            // and nothing swept.
            if (string.IsNullOrEmpty(pid) || DeniesJobWrites(pid) || WritesRefused) return 0;
            // Only the project open in this session is packed. The folder read below belongs to it
            // alone.
            if (!string.Equals(pid, ScopeId(), StringComparison.Ordinal) || !IsOneFile(pid)) return 0;
            // This also makes sure the stored files are unpacked before the folder is compared
            // against them.
            string dirNow = UnpackedItemsDir(pid);
            int done = 0;
            using (var c = Open())
            {
                // What the project holds, with the fingerprint of the copy last written, so a
                // picture that had not changed is not shrunk and written again every save.
                var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT path, sha FROM proj.job_files;";
                    using (var r = q.ExecuteReader()) while (r.Read())
                            have[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                }
                if (Directory.Exists(dirNow))
                {
                    using (var tx = c.BeginTransaction())
                    {
                        foreach (string path in Directory.GetFiles(dirNow, "*", SearchOption.AllDirectories))
                        {
                            // The relative path is built with backslashes to match what
                            // CopyIntoJob stores. The lookup in have ignores case.
                            string rel = "Items\\" + path.Substring(dirNow.Length).TrimStart('\\', '/');
                            // A file whose size and time are unchanged since the last save was
                            // almost certainly written then and never touched — skip reading it again.
                            string seen = null;
                            // The stamp has the form "<length>|<write-time ticks>". If the file
                            // cannot be stat'ed, seen stays null and the file is read in full.
                            try { FileInfo info0 = new FileInfo(path); seen = info0.Length + "|" + info0.LastWriteTimeUtc.Ticks; } catch { }
                            string prior;
                            lock (OneFileLock) _packSeen.TryGetValue(pid + "|" + rel, out prior);
                            // A row missing from the project is always written, even when the
                            // stamp matches. This covers a row the sweep or someone else removed.
                            if (seen != null && prior == seen && have.ContainsKey(rel)) continue;
                            byte[] data;
                            try { data = File.ReadAllBytes(path); }
                            catch (Exception ex) { Fault.Note("Db.PackJobFiles — " + rel + " was not read", ex); continue; }
                            string sha = Sha1Hex(data);
                            // oldSha stays null when the path has no row yet. It is compared again
                            // after shrinking.
                            if (have.TryGetValue(rel, out var oldSha) && oldSha == sha)
                            {
                                // already the same bytes — remember the stat so the next
                                // save skips reading this file at all.
                                Seen(pid, rel, path);
                                continue;
                            }
                            // Shrink hands back the same array when it leaves the bytes alone. A
                            // different array means the picture was reduced.
                            byte[] small = PhotoShrink.Shrink(path, data);
                            if (!ReferenceEquals(small, data))
                            {
                                // the cached copy becomes the slimmed one too, so the next
                                // save finds the same bytes.
                                try { File.WriteAllBytes(path, small); }
                                catch (Exception ex) { Fault.Note("Db.PackJobFiles — the cache keeps the larger picture", ex); }
                                sha = Sha1Hex(small);
                                // If the shrunk bytes match what is already stored, there is no
                                // need to write the row again.
                                if (oldSha == sha) { Seen(pid, rel, path); continue; }
                            }
                            using (var cmd = c.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText =
                                    "INSERT INTO proj.job_files(path,data,size,sha,stored_utc) VALUES($p,$d,$s,$h,$t) " +
                                    "ON CONFLICT(path) DO UPDATE SET data=$d, size=$s, sha=$h, stored_utc=$t;";
                                cmd.Parameters.AddWithValue("$p", rel);
                                cmd.Parameters.Add("$d", SqliteType.Blob).Value = small;
                                cmd.Parameters.AddWithValue("$s", (long)small.Length);
                                cmd.Parameters.AddWithValue("$h", sha);
                                cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("o"));
                                cmd.ExecuteNonQuery();
                            }
                            Seen(pid, rel, path);
                            done++;
                        }
                        // There is a single commit for all files. An exception from an insert
                        // leaves the loop and rolls back every row written on this pass.
                        tx.Commit();
                    }
                }
                // The sweep runs outside the transaction, and it runs even when the folder does
                // not exist.
                SweepJobFiles(c, dirNow);
            }
            return done;
        }

        /// <summary>Records what a file looked like when it was last kept, so the next save can
        /// see it is unchanged without reading it.</summary>
        private static void Seen(string pid, string rel, string file)
        {
            try { FileInfo fi = new FileInfo(file); lock (OneFileLock) _packSeen[pid + "|" + rel] = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks; } catch { }
        }

        /// <summary>
        /// Drops what the project has let go of, so it carries only what it actually uses.
        /// A picture not taken, a block removed, a symbol swapped for another: all of these
        /// come off the next time the project is saved. Only runs against a project with
        /// computed blocks in it; a half-read project is not emptied.
        /// </summary>
        private static void SweepJobFiles(SqliteConnection c, string dir)
        {
            if (!SweepMayRun(c)) return;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var syms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var q = c.CreateCommand())
            {
                q.CommandText = "SELECT block_id FROM proj.job_blocks;";
                using (var r = q.ExecuteReader())
                    while (r.Read()) if (!r.IsDBNull(0)) used.Add(SafeName(r.GetString(0)));
                q.CommandText = "SELECT id FROM proj.job_symbols;";
                using (var r = q.ExecuteReader()) while (r.Read()) if (!r.IsDBNull(0)) syms.Add(SafeName(r.GetString(0)));
            }
            // Only what the project really points at is kept. Everything is read out first so
            // nothing is deleted while the reader over the same connection is still open.
            HashSet<string> useLogos;
            try
            {
                useLogos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT value FROM proj.settings WHERE key LIKE 'pj_party_logo_%';";
                    using (var r = q.ExecuteReader())
                        while (r.Read()) if (!r.IsDBNull(0)) useLogos.Add(r.GetString(0).Replace('/', '\\'));
                }
            }
            catch (Exception ex) { Fault.Note("Db.SweepJobFiles — the logos were not read; every stored logo is kept", ex); useLogos = null; }

            // Likewise from sheets and callout picture folders — a sheet taken off, or a
            // bubble deleted, must not keep its picture in every save. A read that fails
            // keeps everything, the sweep's rule when it cannot see.
            HashSet<string> usePics;
            try
            {
                usePics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT id FROM project_sheets;";
                    using (var r = q.ExecuteReader())
                        while (r.Read()) if (!r.IsDBNull(0)) usePics.Add(Path.GetFileName(SheetPictures.FileIn("", r.GetString(0))));
                }
            }
            catch (Exception ex) { Fault.Note("Db.SweepJobFiles — the sheets were not read; every stored sheet picture is kept", ex); usePics = null; }
            HashSet<string> useBubbles;
            try { useBubbles = CalloutCopyFolders(c); } // null = could not read: keep them all
            catch (Exception ex) { Fault.Note("Db.SweepJobFiles — the project's bubbles were not read; every stored bubble is kept", ex); useBubbles = null; }

            // The stale paths are only collected here. They are deleted after the reader is
            // closed.
            var stale = new List<string>();
            using (var q = c.CreateCommand())
            {
                q.CommandText = "SELECT path FROM proj.job_files;";
                using (var r = q.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string rel = r.GetString(0);
                        string[] p = rel.Replace('/', '\\').Split('\\');
                        // Items\Symbols\<id>\...
                        if (p.Length < 3 || !string.Equals(p[0], ItemsFolder, StringComparison.OrdinalIgnoreCase)) continue;
                        if (string.Equals(p[1], ItemsSymbolsFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            // Only files inside an id folder are judged. A file lying directly in
                            // the symbols folder is kept.
                            if (p.Length >= 4 && !syms.Contains(p[2])) stale.Add(rel);
                        }
                        else if (string.Equals(p[1], "Tiles", StringComparison.OrdinalIgnoreCase))
                        {
                            // stored aerial tiles are never swept here.
                        }
                        else if (string.Equals(p[1], ItemsCalloutsFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            // The third part of the path is the callout's copy folder. A null set,
                            // meaning it could not be read, keeps them all.
                            if (useBubbles != null && p.Length >= 4 && !useBubbles.Contains(p[2])) stale.Add(rel);
                        }
                        else if (string.Equals(p[1], "SheetPics", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the file name is compared, whatever subfolders the path has.
                            if (usePics != null && !usePics.Contains(p[p.Length - 1])) stale.Add(rel);
                        }
                        else if (string.Equals(p[1], "Logos", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the logos the settings still point at are kept — a replaced
                            // logo does not sit inside every saved project.
                            if (useLogos != null && !useLogos.Contains(rel.Replace('/', '\\'))) stale.Add(rel);
                        }
                        else if (!used.Contains(p[1])) stale.Add(rel);
                    }
                }
            }
            foreach (string rel in stale)
            {
                ExecParam(c, "DELETE FROM proj.job_files WHERE path=$p;", new[] { "$p", rel });
                // and the cached copy on this computer goes too, so the same file is not
                // copied out again on the next run.
                try
                {
                    string t = CacheTarget(dir, rel);
                    // The relative path is checked the same way as in unpacking, so nothing
                    // outside dir is deleted.
                    if (t != null && File.Exists(t)) File.Delete(t);
                }
                catch { }
            }
        }

        /// <summary>
        /// Whether the project holds what SweepJobFiles must be able to read before it may
        /// delete anything — its items and its computed blocks. A half-read or empty
        /// project is not emptied.
        /// </summary>
        internal static bool SweepMayRun(SqliteConnection c)
        {
            try
            {
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT EXISTS(SELECT 1 FROM proj.project_items) AND EXISTS(SELECT 1 FROM proj.job_blocks);";
                    // Both tables must hold at least one row. A missing table throws, and that
                    // counts as not allowed to run.
                    return Convert.ToInt64(q.ExecuteScalar()) != 0;
                }
            }
            catch (Exception ex) { Fault.Note("Db.SweepJobFiles — the project's items were not read; nothing is swept", ex); return false; }
        }

        /// <summary>How many files a project carries; -1 when it cannot be read.</summary>
        public static int JobFileCount(string dbFile)
        {
            try
            {
                using (var c = new SqliteConnection("Data Source=" + dbFile + ";Mode=ReadOnly;Pooling=False"))
                {
                    c.Open();
                    // A project with no job_files table throws here and is reported as -1, the
                    // same as an unreadable one.
                    using (var q = c.CreateCommand()) { q.CommandText = "SELECT COUNT(*) FROM job_files;"; return Convert.ToInt32(q.ExecuteScalar()); }
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Forgets what was read of this project's overrides and copies, so the next read
        /// looks again.
        /// </summary>
        public static void InvalidateJobItemProps()
        {
            // The override cache, the copy cache and the copies pass are all cleared, so the next
            // read rebuilds each of them.
            lock (OverLock) _overCache = null;
            InvalidateJobCopies();
            ForgetJobCopiesPass();
        }

        /// <summary>
        /// The legacy overrides, read once from the project's setting and kept until forgotten:
        /// one line per value, block, property and value separated by tabs. Call under OverLock.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> OverLocked()
        {
            if (_overCache != null) return _overCache;
            var map = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string raw = GetSetting(JobItemOverKey);
                if (!string.IsNullOrEmpty(raw))
                    foreach (string line in raw.Split('\n'))
                    {
                        if (line.Length == 0) continue;
                        // A line with fewer than three fields is skipped, and any fields after the
                        // third are ignored. If the same block and property appear on a later
                        // line, the later value wins.
                        string[] p = line.Split('\t');
                        if (p.Length < 3) continue;
                        string bid = p[0].Trim();
                        if (bid.Length == 0) continue;
                        Dictionary<string, string> props;
                        if (!map.TryGetValue(bid, out props)) { props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); map[bid] = props; }
                        // This turns the two-character sequences "\t" and "\n" back into a tab and
                        // a newline.
                        props[p[1]] = p[2].Replace("\\t", "\t").Replace("\\n", "\n");
                    }
            }
            catch (Exception ex) { Fault.Note("Db.JobItemProps — this project's overrides are not read", ex); return map; }
            _overCache = map;
            return map;
        }

        /// <summary>
        /// A block's legacy overrides — what GetJobItemProps returns for a block this project
        /// holds no copy of.
        /// </summary>
        private static Dictionary<string, string> LegacyOverridesFor(string blockId)
        {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(blockId)) return o;
            lock (OverLock)
                if (OverLocked().TryGetValue(blockId, out var p))
                    foreach (var kv in p) o[kv.Key] = kv.Value;
            return o;
        }

        /// <summary>Takes a block's legacy override away once the copy has folded it over.</summary>
        private static void DropLegacyOverride(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            try
            {
                lock (OverLock)
                {
                    var a = OverLocked();
                    // If the block has no legacy override, nothing is removed and the setting is
                    // not rewritten.
                    if (!a.Remove(blockId)) return; // nothing was there
                    WriteOverLocked(a);
                }
            }
            catch (Exception ex) { Fault.Note("Db.JobItemProps — the folded override was not dropped; the copy still wins", ex); }
        }

        /// <summary>The library's own description, and whether the block exists there.</summary>
        private static string LibraryDescription(string blockId, out bool exists)
        {
            exists = false;
            using (var c = Open())
            using (var q = c.CreateCommand())
            {
                q.CommandText = "SELECT COALESCE(description,'') FROM main.blocks WHERE id=$b;";
                q.Parameters.AddWithValue("$b", blockId);
                object o = q.ExecuteScalar();
                // No row means the block is not in the library. A row with a null description
                // reads as empty, because of COALESCE.
                if (o == null || o == DBNull.Value) return null;
                exists = true;
                return o.ToString();
            }
        }

        /// <summary>
        /// Where this project's values for a block differ from the library's.
        ///
        /// For a block this project holds a copy of, a value still equal to the library's is
        /// left out, and the description is included only when it differs from the library's.
        /// For any other block, the legacy overrides.
        /// </summary>
        public static Dictionary<string, string> GetJobItemProps(string blockId)
        {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(blockId)) return o;
            if (IsJobCopy(blockId))
            {
                try
                {
                    var copied = JobCopyProps(blockId);
                    string libDesc = LibraryDescription(blockId, out bool libExists);
                    Dictionary<string, string> libProps = libExists ? GetBlockProps(blockId) : new Dictionary<string, string>();
                    foreach (var kv in copied)
                    {
                        string libVal;
                        // A value equal to the library's is left out. A null value and an empty
                        // one count as the same.
                        if (libExists && libProps.TryGetValue(kv.Key, out libVal)) { if (string.Equals(kv.Value ?? "", libVal ?? "", StringComparison.Ordinal)) continue; }
                        else if (libExists && !libProps.ContainsKey(kv.Key) && string.IsNullOrEmpty(kv.Value)) continue;
                        o[kv.Key] = kv.Value ?? "";
                    }
                    string d = JobCopyDescription(blockId);
                    // When the library has no block, any non-empty description counts as a
                    // difference. Otherwise the description must differ from the library's
                    // character for character.
                    if (d != null && (!libExists ? d.Length > 0 : !string.Equals(d, libDesc ?? "", StringComparison.Ordinal)))
                        o[JobDescField] = d; // library word-for-word otherwise — nothing to carry
                }
                catch (Exception ex) { Fault.Note("Db.GetJobItemProps — the project's differences were not computed", ex); }
                return o;
            }
            return LegacyOverridesFor(blockId);
        }

        /// <summary>The values this project holds for a block — WITHOUT the library filling in
        /// what this project never chose. With no project, the library's own; for a block the
        /// project holds no copy of, nothing.</summary>
        public static Dictionary<string, string> ItemProps(string blockId)
        {
            // With no project open, the library answers directly.
            if (ScopeId().Length == 0) return GetBlockProps(blockId); // default library: no project
            if (IsJobCopy(blockId)) try { return JobCopyProps(blockId); } catch (Exception ex) { Fault.Note("Db.ItemProps — the project's copy was not read; nothing answers (never the library)", ex); }
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // not in this project: nothing here
        }

        /// <summary>The project's own description of a block; the library's when there is no
        /// project, and empty when the project holds none.</summary>
        public static string ItemDescription(string blockId, string libraryDescription)
        {
            if (ScopeId().Length == 0) return libraryDescription;
            if (IsJobCopy(blockId)) try { string d = JobCopyDescription(blockId); if (d != null) return d; } catch (Exception ex) { Fault.Note("Db.ItemDescription — the project's copy was not read; nothing answers (never the library)", ex); }
            return "";
        }

        public static bool HasJobItemProps(string blockId)
        {
            return GetJobItemProps(blockId).Count > 0;
        }

        /// <summary>
        /// Writes a block's values for this project — into its copy when it holds one,
        /// otherwise as legacy overrides that keep only what differs from the library.
        /// </summary>
        public static void SetJobItemProps(string blockId, Dictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            try
            {
                if (IsJobCopy(blockId))
                {
                    var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string desc = null; bool hasDesc = false;
                    if (values != null)
                        foreach (var kv in values)
                            if (kv.Key != null)
                            {
                                if (kv.Key.Equals(JobDescField, StringComparison.OrdinalIgnoreCase)) { desc = kv.Value ?? ""; hasDesc = true; }
                                else p[kv.Key] = kv.Value ?? ""; // every value verbatim
                            }
                    WriteJobCopyProps(blockId, p, desc, hasDesc);
                    return;
                }
                // A block without a copy keeps only what differs from the library, under the
                // library's own property names.
                var libProps = GetBlockProps(blockId);
                lock (OverLock)
                {
                    var all = OverLocked();
                    var keep = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (values != null)
                        foreach (var kv in values)
                        {
                            if (kv.Key == null) continue;
                            string v = kv.Value ?? "";
                            if (!kv.Key.Equals(JobDescField, StringComparison.OrdinalIgnoreCase))
                            {
                                libProps.TryGetValue(kv.Key, out var lv);
                                // The description is never compared with the library's, so when it
                                // is given it is always kept.
                                if (string.Equals(v, lv ?? "", StringComparison.Ordinal)) continue; // back to the library's own => no change
                            }
                            keep[kv.Key] = v;
                        }
                    // If nothing differs from the library, the block's entry is removed altogether
                    // instead of being stored empty.
                    if (keep.Count == 0) all.Remove(blockId);
                    else all[blockId] = keep;
                    WriteOverLocked(all);
                }
            }
            catch (Exception ex) { Fault.Note("Db.SetJobItemProps — this project's value was not written", ex); }
        }
    }
}
