using System;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The one place a PROJECT's files live. Every reader asks HERE for its folder; every
    /// writer is made by the same answer.
    ///
    /// TWO SEPARATE ROOTS BESIDE THE PROJECT FILE.
    ///   "&lt;kit&gt; Exports\"  the things PEOPLE READ: the sheets, the spec pack, the trail, the
    ///                     evidence, the aggregate.
    ///   "&lt;kit&gt; Snapshots\" the CHECKPOINTS — working data, and not the answer to
    ///                     "where are my exports".
    ///
    /// ONE RECORD PER EVENT. Every export is named "&lt;name&gt; &lt;what&gt; &lt;yyyy-MM-dd HHmm&gt;".
    ///
    /// No COM: this is paths and text.
    /// </summary>
    public static class ProjectHomes
    {
        /// <summary>The words the shelves are made of. Shared so every root is named one way.</summary>
        public const string ExportsWord = "Exports";
        public const string SnapshotsWord = "Snapshots";
        public const string Schedules = "Schedules";
        public const string Boq = "BOQ";
        public const string Issues = "Issues";
        public const string Handover = "Handover";

        /// <summary>The words a record is named with, instead of a blank.</summary>
        public const string NoProjectWord = "Project";
        public const string StampFormat = "yyyy-MM-dd HHmm";

        /// <summary>
        /// A name that can be a file name and a folder name: the characters a platform will not take
        /// are replaced, whitespace runs are collapsed, and an empty result becomes the fallback.
        /// </summary>
        public static string Clean(string s, string fallback = NoProjectWord)
        {
            // Invalid characters become '-' rather than being dropped, so word boundaries survive.
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            bool gap = false;
            var text = (s ?? "").Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                char ch = Array.IndexOf(invalid, c) >= 0 ? '-' : c;
                if (char.IsWhiteSpace(ch))
                {
                    // Leading gaps never start the result, and any run of whitespace becomes one
                    // space: "  a \t b " gives "a b".
                    if (!gap && sb.Length > 0) sb.Append(' ');
                    gap = true;
                }
                else
                {
                    gap = false;
                    sb.Append(ch);
                }
            }
            // Trailing dots are trimmed too, because Windows will not keep a folder or file name
            // ending in a dot.
            var clean = sb.ToString().Trim(' ', '.');
            // A null fallback still yields "Project", but an empty fallback returns empty, which
            // FolderName relies on to leave out a blank what.
            return clean.Length > 0 ? clean : (fallback ?? NoProjectWord);
        }

        /// <summary>THE timestamp every dated export carries, one format for every one of them.</summary>
        public static string Stamp(DateTime when)
        {
            // The invariant culture keeps the digits and separators fixed whatever the user's
            // locale, so names sort and parse alike everywhere.
            return when.ToString(StampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A dated RECORD's name: "&lt;project&gt; &lt;what&gt; &lt;stamp&gt;"; a blank what is left out.
        /// </summary>
        public static string FolderName(string project, string what, DateTime when)
        {
            string w = Clean(what, "");
            // For example, "009-2026", "Library Extract" and 14:05 on a given day give "009-2026
            // Library Extract <yyyy-MM-dd> 1405".
            return Clean(project) + (w.Length > 0 ? " " + w : "") + " " + Stamp(when);
        }

        public static string FileName(string project, string what, DateTime when, string ext)
        {
            ext = ext ?? "";
            // "pdf" and ".pdf" both give ".pdf"; a null or empty ext gives no extension.
            if (ext.Length > 0 && ext[0] != '.') ext = "." + ext;
            return FolderName(project, what, when) + ext;
        }

        // ----- the root, given the file ------------------------------------

        /// <summary>The kit's name without its extension.</summary>
        public static string Stem(string projectFile)
        {
            if (string.IsNullOrEmpty(projectFile)) return null;
            try { string s = Path.GetFileNameWithoutExtension(projectFile); return string.IsNullOrEmpty(s) ? null : s; }
            catch { return null; }
        }

        static string FolderOf(string projectFile)
        {
            if (string.IsNullOrEmpty(projectFile)) return null;
            try { return Path.GetDirectoryName(Path.GetFullPath(projectFile)); } catch { return null; }
        }

        /// <summary>"&lt;kit&gt; Exports" beside the project file, or null with no file.</summary>
        public static string ExportsOf(string projectFile)
        {
            var dir = FolderOf(projectFile);
            var stem = Stem(projectFile);
            // The stem is cleaned but the folder is not, so "C:\Jobs\a:b.dwg" maps beside it to
            // "a-b Exports" when the path is otherwise valid.
            return dir != null && stem != null ? Path.Combine(dir, Clean(stem) + " " + ExportsWord) : null;
        }

        /// <summary>"&lt;kit&gt; Snapshots" beside the project file, or null with no file.</summary>
        public static string SnapshotsOf(string projectFile)
        {
            var dir = FolderOf(projectFile);
            var stem = Stem(projectFile);
            return dir != null && stem != null ? Path.Combine(dir, Clean(stem) + " " + SnapshotsWord) : null;
        }

        /// <summary>
        /// The snapshot root an OLDER suite wrote: a "Snapshots" folder INSIDE the project folder.
        /// </summary>
        public static string OldSnapshotsOf(string projectFolder)
        {
            return !string.IsNullOrEmpty(projectFolder) ? Path.Combine(projectFolder, SnapshotsWord) : null;
        }

        /// <summary>True for a folder named "Snapshots" or ending in " Snapshots".</summary>
        public static bool IsSnapshotsFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Matches both the old bare "Snapshots" and the new "<kit> Snapshots" folders,
            // ignoring case.
            return string.Equals(name, SnapshotsWord, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(" " + SnapshotsWord, StringComparison.OrdinalIgnoreCase);
        }

        public static string Documents
        {
            get { return UserFolders.Documents; }
        }

        /// <summary>
        /// The EXPORTS root a command writes under. A chosen folder wins; then the kit's
        /// "&lt;kit&gt; Exports" folder; with no project file, "&lt;project&gt; Exports" in Documents.
        /// Snapshots are NOT here.
        /// </summary>
        public static string ExportsRoot(string projectFile, string projectWord, string chosen)
        {
            // A chosen folder is used as typed, trimmed but not cleaned or checked for existence.
            if (!string.IsNullOrWhiteSpace(chosen)) return chosen.Trim();
            var exports = ExportsOf(projectFile);
            if (exports != null) return exports;
            // With no project file, two projects sharing a word share this Documents folder.
            return Path.Combine(Documents, Clean(projectWord) + " " + ExportsWord);
        }

        /// <summary>The shelf within an exports root; a null shelf is the root itself.</summary>
        public static string Shelf(string exportsRoot, string shelf)
        {
            if (string.IsNullOrEmpty(exportsRoot)) return null;
            return !string.IsNullOrEmpty(shelf) ? Path.Combine(exportsRoot, shelf) : exportsRoot;
        }

        /// <summary>
        /// The next free path by appending " (2)", " (3)"…, applied to the file NAME and never to
        /// its folders. A path nothing has taken is returned unchanged.
        /// </summary>
        public static string FreePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // A name is taken when either a file or a folder holds it, so a free name never
            // collides with either.
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            var dir = Path.GetDirectoryName(path) ?? "";
            var stem = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            // The loop has no upper bound; it ends at the first candidate that is free. "plan.pdf"
            // becomes "plan (2).pdf", then "plan (3).pdf".
            for (int n = 2; ; n++)
            {
                var cand = Path.Combine(dir, stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + ext);
                if (!File.Exists(cand) && !Directory.Exists(cand)) return cand;
            }
        }

        /// <summary>
        /// A project's WORD in a file name: its CODE, because the suite names a project by its
        /// number ("009-2026"). Falls back to the name, then to a fixed word, and is cleaned.
        /// </summary>
        public static string Word(Project p)
        {
            if (p == null) return NoProjectWord;
            // A blank code falls back to the name, and Clean turns a blank name into "Project".
            return Clean(string.IsNullOrWhiteSpace(p.Code) ? p.Name : p.Code);
        }

        public static string CurrentWord()
        {
            try { return Word(Db.GetCurrentProject()); }
            catch { return NoProjectWord; }
        }

        public static string CurrentProjectFile()
        {
            try
            {
                var id = Db.CurrentProjectId();
                return string.IsNullOrEmpty(id) ? null : Db.ProjectFileOf(id);
            }
            catch { return null; }
        }

        /// <summary>The current project's Exports root, honouring a chosen export folder.</summary>
        public static string CurrentExports()
        {
            string chosen = null;
            try { chosen = Db.GetSetting("sched_export_dir"); } catch { chosen = null; }
            Project p = null;
            try { p = Db.GetCurrentProject(); } catch { p = null; }
            // With no current project the file is not looked up, so the root falls to the chosen
            // folder or Documents.
            return ExportsRoot(p == null ? null : CurrentProjectFile(), Word(p), chosen);
        }

        public static string CurrentShelf(string shelf)
        {
            return Shelf(CurrentExports(), shelf);
        }

        /// <summary>The current project's SNAPSHOT root — working data, kept beside the kit.</summary>
        public static string CurrentSnapshots()
        {
            return SnapshotsOf(CurrentProjectFile());
        }

        /// <summary>
        /// Where an OLDER suite put its exports: an Exports folder under the suite's root folder.
        /// </summary>
        public static string OldExports()
        {
            try { return Path.Combine(Db.RootDir, ExportsWord); } catch { return null; }
        }

        public static string[] ReadPlaces(string shelf)
        {
            return Distinct(CurrentShelf(shelf), CurrentExports(), OldExports());
        }

        /// <summary>Case-insensitive, order-preserving, no nulls and no empties.</summary>
        public static string[] Distinct(params string[] dirs)
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (var d in dirs ?? new string[0])
            {
                if (string.IsNullOrEmpty(d)) continue;
                bool seen = false;
                foreach (var have in list)
                    if (string.Equals(have.TrimEnd('\\'), d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { seen = true; break; }
                if (!seen) list.Add(d);
            }
            return list.ToArray();
        }

        /// <summary>
        /// The most recent dated record of a kind across the given folders: its BASE name
        /// (no ".txt"), or "" when nothing is dated yet.
        /// </summary>
        public static string NewestRecord(string[] dirs, string project, string what)
        {
            string best = null;
            DateTime bestAt = DateTime.MinValue;
            string name = Clean(project);
            // Both orders of project and kind are accepted.
            string[] patterns = { name + " " + what + " *.txt", what + " " + name + " *.txt" };
            foreach (var dir in dirs ?? new string[0])
            {
                try
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    foreach (var pat in patterns)
                    foreach (var f in Directory.GetFiles(dir, pat))
                    {
                        var t = File.GetLastWriteTime(f);
                        // Newest by last write time, not by the stamp in the name; on a tie the
                        // first one found stays.
                        if (t > bestAt) { bestAt = t; best = f; }
                    }
                }
                catch { }
            }
            return best != null ? Path.GetFileNameWithoutExtension(best) : "";
        }

        /// <summary>The shelves within a project's exports root.</summary>
        public static readonly string[] Shelves =
            { Schedules, Boq, Issues, Handover };
    }
}
