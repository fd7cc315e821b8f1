using System;
using System.Collections.Generic;
using System.IO;

#nullable enable

namespace LandscapeSuite.Core
{
    /// <summary>The backup folder's name, its three shelves, where copies go, and how old copies are pruned.
    ///
    /// Deletes only inside the folder it is handed, and returns how many items it deleted.</summary>
    public static class BackupShelves
    {
        /// <summary>The backup folder's name, INSIDE the library folder.</summary>
        public const string BackupsName = "Backups";

        public const string DailyName = "Daily";
        public const string BeforeAChangeName = "Before a Change";
        public const string ProjectsName = "Projects";

        public const string OffsiteName = "Landscape Suite Backups";

        /// <summary>The earlier name of the offsite backup folder.</summary>
        public const string OldOffsiteName = "LandscapeSuite-Backups";

        /// <summary>The first shelf name, before there were three.</summary>
        public const string OldAutoName = "Auto";

        /// <summary>How many "Before a Change" copies are kept.</summary>
        public const int BeforeAChangeKeep = 10;

        /// <summary>…and not to be removed while younger than this many days, whatever the above says.</summary>
        public const int BeforeAChangeDays = 30;

        /// <summary>How many copies of the whole library are kept.</summary>
        public const int ProjectsKeep = 3;

        /// <summary>The shelves a disk is counted on. Shelf names, not paths — the name of a folder is the shelf.</summary>
        public static readonly string[] ShelfNames = { DailyName, BeforeAChangeName, ProjectsName };

        public static string Root(string? libraryRoot)
        {
            // A null or empty library folder gives a null root, and Shelf carries that null on, so
            // every shelf path is null when there is no library.
            return string.IsNullOrEmpty(libraryRoot) ? null : Path.Combine(libraryRoot, BackupsName);
        }
        public static string Shelf(string? root, string shelf)
        {
            return string.IsNullOrEmpty(root) ? null : Path.Combine(root, shelf);
        }
        public static string Daily(string? libraryRoot)
        {
            return Shelf(Root(libraryRoot), DailyName);
        }
        public static string BeforeAChange(string? libraryRoot)
        {
            return Shelf(Root(libraryRoot), BeforeAChangeName);
        }
        public static string Projects(string? libraryRoot)
        {
            return Shelf(Root(libraryRoot), ProjectsName);
        }
        public static string OldAuto(string? libraryRoot)
        {
            return Shelf(Root(libraryRoot), OldAutoName);
        }
        /// <summary>The path of a new copy on a shelf: the cleaned name, a time stamp and the extension, made free of any
        /// copy already there.</summary>
        public static string CopyPath(string? shelfDir, string? what, DateTime when, string? ext)
        {
            ext = ext ?? "";
            // An extension without its dot gets one: "dwg" becomes ".dwg". A null or empty
            // extension adds nothing.
            if (ext.Length > 0 && ext[0] != '.') ext = "." + ext;
            string stem = ProjectHomes.Clean(what, "Copy");
            // The stamp sits between name and extension, and FreePath keeps an existing copy from
            // being overwritten.
            return ProjectHomes.FreePath(Path.Combine(shelfDir, stem + " " + ProjectHomes.Stamp(when) + ext));
        }

        /// <summary>Words out of a label: separators are spaces, and a word does not start with a lower-case letter.</summary>
        public static string Words(string? label)
        {
            string[] words = (label ?? "").Replace('_', ' ').Replace('-', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i];
                // Only a lower-case first letter is raised, so "north_bed-a" becomes "North Bed A"
                // and the rest of each word is kept as it is.
                if (w.Length > 0 && char.IsLower(w[0])) words[i] = char.ToUpperInvariant(w[0]) + w.Substring(1);
            }
            return string.Join(" ", words);
        }

        /// <summary>Keyed by name with NO extension and NO case, so a file and its companions collect together.</summary>
        private static string GroupKey(FileSystemInfo f)
        {
            string name = f.Name;
            if (f is DirectoryInfo) return name; // a linked set is ITS FOLDER
            // "lib.db-wal" and "lib.db-shm" both come down to "lib", the same key as "lib.db".
            foreach (string companion in new[] { "-wal", "-shm" }) // the recovery journal goes with the others, or a copy is removed while its journal is not
                if (name.EndsWith(companion, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - companion.Length);
            string ext = Path.GetExtension(name);
            return ext.Length > 0 ? name.Substring(0, name.Length - ext.Length) : name;
        }

        /// <summary>Takes away all but the newest few of the "Before a Change" copies that are older than the rule allows.
        /// The most recent ones are never taken, whatever their age — those are the ones that can still save something.</summary>
        public static int PruneBeforeAChange(string? dir, DateTime now, int keep = 10, int days = 30)
        {
            int gone = 0;
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
                var groups = new Dictionary<string, List<FileSystemInfo>>(
                    StringComparer.OrdinalIgnoreCase);
                var newest = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (var info in new DirectoryInfo(dir).GetFileSystemInfos())
                {
                    // Partial copies are never grouped, so they are never pruned here either.
                    if (info.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) continue;   // an abandoned copy is nobody's memory
                    string stem = GroupKey(info);
                    List<FileSystemInfo> g;
                    if (!groups.TryGetValue(stem, out g)) groups[stem] = g = new List<FileSystemInfo>();
                    g.Add(info);
                    DateTime t;
                    // A group's age is that of its newest member, so a fresh journal keeps an
                    // older database copy young.
                    if (!newest.TryGetValue(stem, out t) || info.LastWriteTime > t) newest[stem] = info.LastWriteTime;
                }
                var orderedStems = new List<string>(groups.Keys);
                orderedStems.Sort((a, b) => newest[b].CompareTo(newest[a]));
                // At least one group is always kept, even when keep is zero or negative. With keep
                // 10, the eleventh newest group onward may go.
                for (int i = Math.Max(1, keep); i < orderedStems.Count; i++)
                {
                    // A group past the count is still kept while younger than the given days, e.g.
                    // 29.9 days against 30.
                    if ((now - newest[orderedStems[i]]).TotalDays < days) continue;
                    bool removed = true;
                    foreach (var info in groups[orderedStems[i]])
                    {
                        try
                        {
                            if (info is DirectoryInfo d) d.Delete(true);   // a linked set is its folder — with the files inside
                            else info.Delete();
                        }
                        catch { removed = false; }
                    }
                    if (removed) gone++;
                }
            }
            catch { }
            return gone;   // an item is counted when ALL of it is taken
        }
        /// <summary>Keeps the newest few zip copies, ordered by their write time in UTC, and deletes the rest.</summary>
        public static int PruneZips(string? dir, int keep = 3)
        {
            int gone = 0;
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
                var zips = new List<FileInfo>(new DirectoryInfo(dir).GetFiles("*.zip"));
                // Newest first by UTC write time, so a change of clocks does not reorder the
                // copies.
                zips.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                // As with the other prune, at least one zip always survives.
                for (int i = Math.Max(1, keep); i < zips.Count; i++)
                {
                    try { zips[i].Delete(); gone++; }
                    catch { }
                }
            }
            catch { }
            return gone;
        }
        /// <summary>The folder the library lives in — null when there is none or it cannot be read.</summary>
        public static string LibraryRoot()
        {
            // Any failure reading the library folder gives null rather than an exception.
            try { var r = Data.Db.LibraryRoot; return string.IsNullOrEmpty(r) ? null : r; } catch { return null; }
        }

        /// <summary>Sets a named copy aside of a FILE that is about to be remade, in the Before a Change shelf, prunes that shelf
        /// and mirrors the copy. Returns the copy's path.</summary>
        public static string CopyBefore(string? file, string what)
        {
            string dir = BeforeAChange(LibraryRoot());
            // Nothing is copied when there is no library folder; the caller gets an IOException
            // instead.
            if (dir == null) throw new IOException("there is no library folder to keep the copy in");
            Directory.CreateDirectory(dir);
            string dest = CopyPath(dir, what, DateTime.Now, Path.GetExtension(file));
            BackupService.CopyWholeOrNothing(file, dest, "the copy of " + Path.GetFileName(file) + " before the change", true);
            // A failed prune never loses the copy just made. It runs after the copy, so the new
            // copy counts among the newest kept.
            try { PruneBeforeAChange(dir, DateTime.Now, BeforeAChangeKeep, BeforeAChangeDays); }
            catch { }
            // Mirroring comes after pruning and only sees the new copy.
            BackupService.MirrorBeforeAChange(new[] { dest });
            return dest;
        }
    }
}
