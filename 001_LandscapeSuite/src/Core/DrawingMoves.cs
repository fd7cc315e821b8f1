/*
 * Keeps project rows in step with drawings that are moved, copied or saved under a new name.
 * Follow moves a project's rows from the old path to the new one and reports the move. Twin copies
 * of a listed drawing are stored as tab-separated state and path lines in a setting keyed by the
 * row's id. A save-as map records the source each new file came from. AfterClosedRead uses
 * DrawingRecognise to either give a row the file's id or record the file as a twin of a row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    public static class DrawingMoves
    {
        /// <summary>
        /// This prefix plus the cleaned row id forms the setting key that NoteTwin reads and
        /// writes.
        /// </summary>
        public const string TwinPrefix = "pj_dwgtwin_";
        /// <summary>
        /// The state a newly noted twin gets. WriteTwins also writes it for a null State.
        /// </summary>
        public const string Asked = "ask";
        public const string LeaveAsCopy = "copy";

        /// <summary>
        /// The folder holding the project's file, or null when there is none or the lookup fails.
        /// </summary>
        static string ProjectFolder(string pid)
        {
            try
            {
                string project = Data.Db.ProjectFileOf(pid);
                return string.IsNullOrEmpty(project) ? null : Path.GetDirectoryName(project);
            }
            catch { return null; }
        }

        public static bool Follow(string pid, string oldPath, string newPath, Action<string> say)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrWhiteSpace(oldPath)
                || string.IsNullOrWhiteSpace(newPath))
                return false;
            // On failure the reason is noted and false is returned. The caller can try again the
            // next time the drawing is in front.
            if (!Data.Db.RePath(pid, oldPath, newPath, out int rows, out string why))
            {
                Fault.Note("DrawingMoves.Follow — " + Path.GetFileName(oldPath)
                    + " was recognised at its new place but its rows did not move (" + why + "); tried again when it is next in front", null);
                return false;
            }
            // The report and the recent-list entry are best effort, and their failures do not
            // change the result.
            try { if (say != null) say(DrawingRecognise.MovedLine(oldPath, newPath, ProjectFolder(pid))); }
            catch { }
            try { Data.Db.LatelyAdd("drawing", Path.GetFileNameWithoutExtension(oldPath) + " moved to "
                + DrawingRecognise.Where(newPath, ProjectFolder(pid))); }
            catch { }
            return true;
        }

        public sealed class TwinFile
        {
            public string State;
            public string Path;
        }

        public static List<TwinFile> ParseTwins(string value)
        {
            var files = new List<TwinFile>();
            foreach (string line in (value ?? "").Split('\n'))
            {
                string row = line.TrimEnd('\r');
                int tab = row.IndexOf('\t');
                // A tab in the first or last place means an empty state or path, so that line is
                // dropped. Only the first tab splits, so "ask\tC:\a.dwg" gives State "ask" and the
                // rest as Path.
                if (tab > 0 && tab < row.Length - 1)
                    files.Add(new TwinFile { State = row.Substring(0, tab), Path = row.Substring(tab + 1) });
            }
            return files;
        }

        public static string WriteTwins(IEnumerable<TwinFile> files)
        {
            // Entries that are null or have no path are left out, and lines are joined with a bare
            // newline.
            return string.Join("\n", (files ?? Enumerable.Empty<TwinFile>())
                .Where(f => f != null && !string.IsNullOrEmpty(f.Path))
                .Select(f => (f.State ?? Asked) + "\t" + f.Path).ToArray());
        }

        public static void NoteTwin(string pid, string rowId, string path)
        {
            string id = DrawingId.Clean(rowId);
            if (string.IsNullOrEmpty(pid) || id == null || string.IsNullOrWhiteSpace(path))
                return;
            string key = TwinPrefix + id;
            var files = ParseTwins(Data.Db.GetSetting(key));
            // A path already listed, compared with DrawingPath.Same, is not added again, and
            // nothing is written.
            if (files.Any(f => DrawingPath.Same(f.Path, path))) return;
            files.Add(new TwinFile { State = Asked, Path = DrawingPath.Normalize(path) ?? path });
            Data.Db.SetSetting(key, WriteTwins(files));
        }

        /// <summary>
        /// Keyed by the normalised destination, ignoring case, with the source as given. A later
        /// save-as to the same destination replaces the entry.
        /// </summary>
        static readonly Dictionary<string, string> _saveAs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void SawSaveAs(string from, string to)
        {
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return;
            lock (_saveAs) _saveAs[DrawingPath.Normalize(to) ?? to] = from;
        }

        public static string SaveAsFrom(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            lock (_saveAs)
                return _saveAs.TryGetValue(DrawingPath.Normalize(path) ?? path, out string from) ? from : null;
        }

        public static void ForgetSaveAs(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            lock (_saveAs) _saveAs.Remove(DrawingPath.Normalize(path) ?? path);
        }

        public static void AfterClosedRead(string pid, string path, string fileId)
        {
            // Needs a project and a file id that cleans.
            if (string.IsNullOrEmpty(pid) || DrawingId.Clean(fileId) == null) return;
            var rec = DrawingRecognise.Of(path, fileId, Data.Db.ListedDrawings(pid), File.Exists, null);
            // Only these two outcomes change stored data, and any other kind is left alone.
            if (rec.Kind == Recognised.RowTakesFileId)
                Data.Db.SetDrawingId(pid, path, rec.FileId);
            else if (rec.Kind == Recognised.Twin && rec.Row != null)
                NoteTwin(pid, rec.Row.Id, path);
        }
    }
}
