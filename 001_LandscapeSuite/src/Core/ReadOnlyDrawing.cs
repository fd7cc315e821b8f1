using System.IO;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>The answer to "is this drawing read-only", in one place: the file may be read-only on the disk,
    /// or the drawing may have been opened read-only here while another seat holds it, and both mean the same thing —
    /// nothing the suite may write here.</summary>
    public static class ReadOnlyDrawing
    {
        /// <summary>Pure: true when either the live drawing or the file behind it is read-only.</summary>
        public static bool Is(bool docReadOnly, string path)
        {
            // The drawing's own flag wins without touching the disk.
            if (docReadOnly) return true;
            try
            {
                // A missing file, or one that cannot be asked, is not read-only. Only a file seen
                // marked read-only counts.
                return !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).IsReadOnly;
            }
            catch { return false; }
        }

        /// <summary>The line said when a read-only drawing is Added, naming what to do. Pure.</summary>
        public static string AddedLine(string path, string projectCode)
        {
            string file;
            // When the path holds characters GetFileName refuses, the whole path is shown instead.
            try { file = Path.GetFileName(path ?? ""); }
            catch { file = path ?? ""; }
            // A null project code reads "the project".
            return file + " is read-only: " + (projectCode ?? "the project") + " remembers it by where it is. "
                + "Nothing is written into it. If it moves, Add it again.";
        }

        /// <summary>The line said when a read-only file carrying another project's stamp cannot be moved. Pure.</summary>
        public static string CannotMoveLine(string path, string owner)
        {
            string file;
            try { file = Path.GetFileName(path ?? ""); }
            catch { file = path ?? ""; }
            // A null owner reads "another project".
            return file + " is read-only and carries " + (owner ?? "another project") + "'s stamp: it cannot be moved, "
                + "because nothing can be written into it. Make the file writable and Add it again.";
        }
    }
}
