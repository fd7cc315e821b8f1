using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Data;

#nullable enable

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The library's backups: a copy is whole or it is not there (a half-written copy never
    /// stands under the real name); a copy set aside before a change is mirrored offsite; the
    /// whole library is written as an archive (.lsb — a zip of the database, the library's files
    /// and a manifest) when AutoCAD closes and, once a day, when it starts; and an archive is
    /// read back and restored without losing anything here: rows and files the library lacks
    /// are added, and where a row differs the person chooses, kind by kind.
    /// </summary>
    public static class BackupService
    {
        public const string Ext = ".lsb";
        /// <summary>The choices for a kind whose rows differ.</summary>
        public const string KeepMine = "keep", TakeTheirs = "take";

        private const string ManifestEntry = "manifest.txt", DbEntry = "library.db", FilesPrefix = "files/";
        /// <summary>How many daily archives are kept.</summary>
        private const int DailyKeep = 7;
        private static int _running;

        // ------------------------------------------------------------------ copies

        /// <summary>Copies a file so the copy is whole or absent: it is written beside its
        /// destination as .partial, checked (byte for byte when <paramref name="verify"/>, else
        /// by length) and only then given its name. Throws an IOException naming
        /// <paramref name="what"/> when it fails; nothing is left behind.</summary>
        public static void CopyWholeOrNothing(string? src, string? dest, string what, bool verify)
        {
            if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dest)) throw new IOException(what + " has no file to copy or no place to go");
            string partial = dest + ".partial";
            try
            {
                if (File.Exists(partial)) File.Delete(partial);
                // The source is opened for reading while others may write it, as the library's
                // database and log can be open.
                using (var from = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var to = new FileStream(partial, FileMode.CreateNew, FileAccess.Write))
                {
                    from.CopyTo(to);
                    to.Flush(true);
                }
                if (!Same(src!, partial, verify)) throw new IOException(what + " does not match its source");
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(partial, dest);
            }
            catch (Exception ex)
            {
                try { if (File.Exists(partial)) File.Delete(partial); } catch { }
                throw ex as IOException ?? new IOException(what + " could not be made: " + ex.Message, ex);
            }
        }

        private static bool Same(string a, string b, bool bytes)
        {
            var fa = new FileInfo(a); var fb = new FileInfo(b);
            if (fa.Length != fb.Length) return false;
            if (!bytes) return true;
            using (var sa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var ba = new byte[81920]; var bb = new byte[81920];
                int na;
                while ((na = sa.Read(ba, 0, ba.Length)) > 0)
                {
                    int nb = 0;
                    while (nb < na) { int k = sb.Read(bb, nb, na - nb); if (k <= 0) return false; nb += k; }
                    for (int i = 0; i < na; i++) if (ba[i] != bb[i]) return false;
                }
            }
            return true;
        }

        /// <summary>The offsite folder: the backups folder in the synced OneDrive, when there
        /// is one on this PC; null otherwise.</summary>
        private static string? Offsite()
        {
            try
            {
                string od = UserFolders.OneDrive;
                return !string.IsNullOrEmpty(od) && Directory.Exists(od) ? Path.Combine(od, BackupShelves.OffsiteName) : null;
            }
            catch { return null; }
        }

        /// <summary>Mirrors copies set aside before a change into the offsite Before a Change
        /// shelf, when there is an offsite folder. A path that is not there is skipped; a
        /// mirror that fails is noted and never stops the change.</summary>
        public static void MirrorBeforeAChange(IEnumerable<string?> paths)
        {
            string? dir = BackupShelves.BeforeAChange(Offsite());
            if (dir == null || paths == null) return;
            foreach (string? p in paths)
            {
                if (string.IsNullOrEmpty(p) || !File.Exists(p)) continue;
                try
                {
                    Directory.CreateDirectory(dir);
                    CopyWholeOrNothing(p, Path.Combine(dir, Path.GetFileName(p)), "the offsite copy of " + Path.GetFileName(p), false);
                }
                catch (Exception ex) { Fault.Note("BackupService.MirrorBeforeAChange — " + Path.GetFileName(p) + " was not mirrored", ex); }
            }
            try { BackupShelves.PruneBeforeAChange(dir, DateTime.Now, BackupShelves.BeforeAChangeKeep, BackupShelves.BeforeAChangeDays); } catch { }
        }

        // ------------------------------------------------------------------ archives

        /// <summary>Writes the whole library as an archive at <paramref name="dest"/>: the
        /// database (through SQLite's own backup, so a database in use copies whole), every file
        /// under the library folder but its backups, and the manifest.</summary>
        public static void WriteArchive(string dest, string why)
        {
            string root = BackupShelves.LibraryRoot() ?? throw new IOException("there is no library folder to back up");
            string tmpDb = Path.Combine(Path.GetTempPath(), "ls-backup-" + Guid.NewGuid().ToString("N") + ".db");
            string partial = dest + ".partial";
            try
            {
                using (var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Db.DbPath, Mode = SqliteOpenMode.ReadOnly }.ToString()))
                using (var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tmpDb }.ToString()))
                {
                    src.Open(); to.Open();
                    src.BackupDatabase(to);
                }
                SqliteConnection.ClearAllPools();
                if (File.Exists(partial)) File.Delete(partial);
                using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
                {
                    var man = zip.CreateEntry(ManifestEntry);
                    using (var w = new StreamWriter(man.Open(), new UTF8Encoding(false)))
                    {
                        w.WriteLine("product=" + Brand.Product);
                        w.WriteLine("made=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                        w.WriteLine("pc=" + Environment.MachineName);
                        w.WriteLine("why=" + why);
                        w.WriteLine("library=" + root);
                    }
                    zip.CreateEntryFromFile(tmpDb, DbEntry, CompressionLevel.Optimal);
                    string backups = BackupShelves.Root(root) ?? "";
                    string dbFull = Path.GetFullPath(Db.DbPath);
                    foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        string full = Path.GetFullPath(f);
                        // The backups themselves, the live database and its log are not files of
                        // the library: the database travels as its own copy above.
                        if (backups.Length > 0 && full.StartsWith(Path.GetFullPath(backups), StringComparison.OrdinalIgnoreCase)) continue;
                        if (full.StartsWith(dbFull, StringComparison.OrdinalIgnoreCase)) continue;
                        string rel = full.Substring(Path.GetFullPath(root).TrimEnd('\\', '/').Length).TrimStart('\\', '/').Replace('\\', '/');
                        try { zip.CreateEntryFromFile(full, FilesPrefix + rel, CompressionLevel.Optimal); }
                        catch (IOException ex) { Fault.Note("BackupService — " + rel + " was left out of the archive", ex); }
                    }
                }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(partial, dest);
            }
            catch (Exception ex)
            {
                try { if (File.Exists(partial)) File.Delete(partial); } catch { }
                throw new ArchiveWriteFailed(ex);
            }
            finally { try { if (File.Exists(tmpDb)) File.Delete(tmpDb); } catch { } }
        }

        /// <summary>The daily archive: written to the Daily shelf, the shelf pruned, the archive
        /// mirrored. Null when there is no library or another backup is running.</summary>
        private static string? Daily(string why)
        {
            if (Interlocked.Exchange(ref _running, 1) == 1) return null;
            try
            {
                string? dir = BackupShelves.Daily(BackupShelves.LibraryRoot());
                if (dir == null || !File.Exists(Db.DbPath)) return null;
                Directory.CreateDirectory(dir);
                string dest = BackupShelves.CopyPath(dir, "Library", DateTime.Now, Ext);
                WriteArchive(dest, why);
                try { BackupShelves.PruneBeforeAChange(dir, DateTime.Now, DailyKeep, DailyKeep); } catch { }
                string? off = BackupShelves.Daily(Offsite());
                if (off != null)
                    try { Directory.CreateDirectory(off); CopyWholeOrNothing(dest, Path.Combine(off, Path.GetFileName(dest)), "the offsite copy of the daily backup", false); }
                    catch (Exception ex) { Fault.Note("BackupService — the daily backup was not mirrored", ex); }
                return dest;
            }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        /// <summary>The backup when AutoCAD closes: the library as it is left.</summary>
        public static void AutoOnExit()
        {
            try { Daily("AutoCAD closed"); }
            catch (Exception ex) { Fault.Note("BackupService.AutoOnExit — the library was not backed up", ex); }
        }

        /// <summary>At start: when the newest daily archive is a day old or there is none, one
        /// is written in the background.</summary>
        public static void ScheduleLibraryBackup()
        {
            string? dir = BackupShelves.Daily(BackupShelves.LibraryRoot());
            if (dir == null) return;
            DateTime newest = DateTime.MinValue;
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*" + Ext))
                { var t = File.GetLastWriteTime(f); if (t > newest) newest = t; }
            if ((DateTime.Now - newest).TotalHours < 24) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Daily("the day's first start"); }
                catch (Exception ex) { Fault.Note("BackupService.ScheduleLibraryBackup — the library was not backed up", ex); }
            });
        }

        // ------------------------------------------------------------------ restore

        /// <summary>One kind of thing whose rows differ between the archive and here.</summary>
        public sealed class Collision
        {
            /// <summary>The kind's table.</summary>
            public string Group = "";
            public string Label = "";
            public int Rows;
        }

        /// <summary>What the archive holds, kind by kind.</summary>
        public sealed class ThingsRead
        {
            public string Text = "";
            public Dictionary<string, int> Rows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The archive as a package: its files and whether it reads whole.</summary>
        public sealed class PackageRead
        {
            public int Files, Missing;
            public long Bytes;
            public string FilesText = "", Verdict = "";
        }

        /// <summary>The reading of an archive before anything is written.</summary>
        public sealed class Preview
        {
            public bool Ok;
            public string Error = "";
            public string Origin = "";
            public ThingsRead Things = new ThingsRead();
            public PackageRead Package = new PackageRead();
            public bool IsIssueSnapshot;
            public string RevLetter = "", IssueTag = "";
            public List<Collision> Collisions = new List<Collision>();
            public List<string> Lines = new List<string>();
        }

        /// <summary>The person's choice for each kind that differs; a kind not asked keeps what
        /// is here.</summary>
        public sealed class RestorePlan
        {
            private readonly Dictionary<string, string> _choice = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public void Set(string group, string choice) { _choice[group ?? ""] = choice ?? KeepMine; }
            public string Choice(string group)
            {
                string c;
                return _choice.TryGetValue(group ?? "", out c) ? c : KeepMine;
            }
        }

        /// <summary>What a restore did.</summary>
        public sealed class Report
        {
            public bool Ok;
            public string Text = "", Headline = "", Origin = "";
        }

        private static Dictionary<string, string> ReadManifest(ZipArchive zip)
        {
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var e = zip.GetEntry(ManifestEntry);
            if (e == null) return m;
            using (var r = new StreamReader(e.Open(), Encoding.UTF8))
            {
                string? line;
                while ((line = r.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) m[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return m;
        }

        private static string Q(string name) { return "\"" + (name ?? "").Replace("\"", "\"\"") + "\""; }

        /// <summary>The tables both databases hold with the same columns, each with its key
        /// columns.</summary>
        private sealed class Kind
        {
            public string Table = "";
            public List<string> Keys = new List<string>();
            /// <summary>The columns, quoted and in this library's order.</summary>
            public string Cols = "";
        }

        private static List<Kind> Kinds(SqliteConnection c)
        {
            var kinds = new List<Kind>();
            var names = new List<string>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM arc.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
                using (var r = cmd.ExecuteReader()) while (r.Read()) names.Add(r.GetString(0));
            }
            foreach (string t in names)
            {
                var mine = Columns(c, "main", t); var theirs = Columns(c, "arc", t);
                if (mine.Count == 0 || mine.Count != theirs.Count || mine.Any(x => !theirs.ContainsKey(x.Key))) continue;
                kinds.Add(new Kind { Table = t, Keys = mine.Where(x => x.Value > 0).OrderBy(x => x.Value).Select(x => x.Key).ToList(),
                                     Cols = string.Join(", ", mine.Keys.Select(Q).ToArray()) });
            }
            return kinds;
        }

        private static Dictionary<string, int> Columns(SqliteConnection c, string schema, string table)
        {
            // Insertion order is the table's column order.
            var cols = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA " + schema + ".table_info(" + Q(table) + ");";
                using (var r = cmd.ExecuteReader()) while (r.Read()) cols[r.GetString(1)] = r.GetInt32(5);
            }
            return cols;
        }

        private static int Count(SqliteConnection c, string sql)
        {
            using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }

        private static string KeyMatch(List<string> keys, string a, string b)
        {
            return string.Join(" AND ", keys.Select(k => a + "." + Q(k) + " IS " + b + "." + Q(k)).ToArray());
        }

        /// <summary>The archive's rows this library lacks, and those it holds differently.</summary>
        private static string NewRows(Kind k)
        {
            string t = Q(k.Table);
            return k.Keys.Count == 0
                ? "SELECT " + k.Cols + " FROM arc." + t + " EXCEPT SELECT " + k.Cols + " FROM main." + t
                : "SELECT " + k.Cols + " FROM arc." + t + " b WHERE NOT EXISTS (SELECT 1 FROM main." + t + " a WHERE " + KeyMatch(k.Keys, "a", "b") + ")";
        }

        private static string DifferingRows(Kind k)
        {
            string t = Q(k.Table);
            return "SELECT " + k.Cols + " FROM arc." + t + " b WHERE EXISTS (SELECT 1 FROM main." + t + " a WHERE " + KeyMatch(k.Keys, "a", "b")
                + ") EXCEPT SELECT " + k.Cols + " FROM main." + t;
        }

        /// <summary>Opens the library with the archive's database attached as "arc".</summary>
        private static SqliteConnection Attached(string arcDb, bool write)
        {
            var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Db.DbPath, Mode = write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly }.ToString());
            c.Open();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "ATTACH DATABASE $p AS arc;";
                cmd.Parameters.AddWithValue("$p", arcDb);
                cmd.ExecuteNonQuery();
            }
            return c;
        }

        private static string Extract(ZipArchive zip)
        {
            var e = zip.GetEntry(DbEntry) ?? throw new InvalidDataException("the archive holds no library database");
            string tmp = Path.Combine(Path.GetTempPath(), "ls-restore-" + Guid.NewGuid().ToString("N") + ".db");
            e.ExtractToFile(tmp);
            return tmp;
        }

        /// <summary>Reads an archive: where it came from, what it holds, which of its files
        /// this library lacks, and which kinds differ. Writes nothing.</summary>
        public static Preview Inspect(string path)
        {
            var p = new Preview();
            string? tmp = null;
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var m = ReadManifest(zip);
                    string v;
                    p.Origin = "Made " + (m.TryGetValue("made", out v) ? v : File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                        + (m.TryGetValue("pc", out v) && v.Length > 0 ? " on " + v : "")
                        + (m.TryGetValue("why", out v) && v.Length > 0 ? " (" + v + ")" : "");
                    p.IsIssueSnapshot = m.TryGetValue("issue", out v) && v == "yes";
                    p.RevLetter = m.TryGetValue("rev", out v) ? v : "";
                    p.IssueTag = m.TryGetValue("issuetag", out v) ? v : "";
                    string root = BackupShelves.LibraryRoot() ?? "";
                    var bad = new List<string>();
                    foreach (var e in zip.Entries.Where(x => x.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal) && x.Name.Length > 0))
                    {
                        p.Package.Files++; p.Package.Bytes += e.Length;
                        if (root.Length > 0 && !File.Exists(Path.Combine(root, e.FullName.Substring(FilesPrefix.Length)))) p.Package.Missing++;
                        // Every entry is read through once, so a damaged archive shows here, before
                        // any gate.
                        try { using (var s = e.Open()) s.CopyTo(Stream.Null); } catch (InvalidDataException) { bad.Add(e.FullName); }
                    }
                    p.Package.FilesText = p.Package.Files + " file" + (p.Package.Files == 1 ? "" : "s") + " (block drawings, thumbnails, photos), "
                        + (p.Package.Bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB · " + p.Package.Missing + " missing here";
                    p.Package.Verdict = bad.Count == 0 ? "The archive reads whole." : bad.Count + " of its files are damaged and will be left out.";
                    tmp = Extract(zip);
                }
                using (var c = Attached(tmp, false))
                {
                    var things = new List<string>();
                    foreach (var kind in Kinds(c))
                    {
                        string word = BackupShelves.Words(kind.Table);
                        int rows = Count(c, "SELECT COUNT(*) FROM arc." + Q(kind.Table) + ";");
                        p.Things.Rows[kind.Table] = rows;
                        if (rows > 0) things.Add(rows + " " + word);
                        int added = Count(c, "SELECT COUNT(*) FROM (" + NewRows(kind) + ");");
                        int differ = kind.Keys.Count == 0 ? 0 : Count(c, "SELECT COUNT(*) FROM (" + DifferingRows(kind) + ");");
                        p.Lines.Add(word + ": " + rows + " in the archive · " + added + " new here · " + differ + " differ");
                        if (differ > 0) p.Collisions.Add(new Collision { Group = kind.Table, Label = word + " (" + differ + " differ)", Rows = differ });
                    }
                    p.Things.Text = things.Count == 0 ? "The archive's library is empty." : "It holds " + string.Join(", ", things.ToArray()) + ".";
                }
                // The first three lines say where it came from, what it holds and its files; the
                // kinds follow.
                p.Lines.InsertRange(0, new[] { p.Origin, p.Things.Text, p.Package.FilesText });
                p.Ok = true;
            }
            catch (Exception ex) { p.Ok = false; p.Error = ex.Message; }
            finally { Drop(tmp); }
            return p;
        }

        private static void Drop(string? tmp)
        {
            SqliteConnection.ClearAllPools();
            try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { }
        }

        /// <summary>Restores an archive under the plan: the library is copied aside first;
        /// rows it lacks are added; rows that differ are taken only for the kinds the plan says
        /// so; files are written only where they are missing here.</summary>
        public static Report Restore(string path, RestorePlan plan)
        {
            var rep = new Report();
            plan = plan ?? new RestorePlan();
            string? tmp = null;
            try
            {
                string? before = Db.BackupBeforeCleanup("restore");
                if (before == null) { rep.Headline = "not restored: the library could not be copied aside first"; rep.Text = rep.Headline + " — nothing was written."; return rep; }
                int added = 0, taken = 0, files = 0;
                using (var zip = ZipFile.OpenRead(path))
                {
                    tmp = Extract(zip);
                    using (var c = Attached(tmp, true))
                    using (var tx = c.BeginTransaction())
                    {
                        foreach (var kind in Kinds(c))
                        {
                            using (var cmd = c.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = "INSERT INTO main." + Q(kind.Table) + " (" + kind.Cols + ") " + NewRows(kind) + ";";
                                added += cmd.ExecuteNonQuery();
                                if (kind.Keys.Count > 0 && plan.Choice(kind.Table) == TakeTheirs)
                                {
                                    cmd.CommandText = "INSERT OR REPLACE INTO main." + Q(kind.Table) + " (" + kind.Cols + ") " + DifferingRows(kind) + ";";
                                    taken += cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        tx.Commit();
                    }
                    string root = BackupShelves.LibraryRoot() ?? throw new IOException("there is no library folder to restore into");
                    foreach (var e in zip.Entries.Where(x => x.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal) && x.Name.Length > 0))
                    {
                        string rel = e.FullName.Substring(FilesPrefix.Length).Replace('/', Path.DirectorySeparatorChar);
                        string dest = Path.GetFullPath(Path.Combine(root, rel));
                        // An entry that would land outside the library is never written.
                        if (!dest.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) || File.Exists(dest)) continue;
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                            string partial = dest + ".partial";
                            e.ExtractToFile(partial, true);
                            File.Move(partial, dest);
                            files++;
                        }
                        catch (Exception ex) { Fault.Note("BackupService.Restore — " + rel + " was not written", ex); }
                    }
                }
                rep.Ok = true;
                rep.Headline = added + " row" + (added == 1 ? "" : "s") + " added, " + taken + " taken from the archive, " + files + " file" + (files == 1 ? "" : "s") + " written";
                rep.Text = "restored: " + rep.Headline + ". The library as it was is kept at " + before + ".";
            }
            catch (Exception ex)
            {
                rep.Ok = false;
                rep.Headline = "restore failed: " + ex.Message;
                rep.Text = rep.Headline + " — the database was left as it was.";
                Fault.Note("BackupService.Restore", ex);
            }
            finally { Drop(tmp); }
            return rep;
        }
    }
}
