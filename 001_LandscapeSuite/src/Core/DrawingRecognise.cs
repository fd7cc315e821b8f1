/*
 * Matches a hooked drawing path, and the drawing id read from that file, against the listed
 * drawing rows, and sorts the outcome into a Recognised kind carried by a Recognition. Of first
 * turns away blank paths, relative names and DXF/DWT/DWS exports. It then finds the first row with
 * the same path and the first other row holding the same cleaned id. The path match is weighed
 * first; the id match only decides when no path matches. The other methods build the user-facing
 * lines for a moved or copied drawing, naming the folder relative to the project folder when it
 * lies inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core
{
    public sealed class Recognition
    {
        public Recognised Kind;
        public ListedDrawing Row;   // the matched or correlated row, or null
        public string Path;         // provenance, carried through unchanged
        public string FileId;       // normalised
    }

    public static class DrawingRecognise
    {
        // `saveAsFrom` is the path the active document was saved as from, or null.
        public static Recognition Of(string path, string fileId, IList<ListedDrawing> rows,
            Func<string, bool> exists, string saveAsFrom)
        {
            // FileId is cleaned once here so every comparison below uses the same form as
            // DrawingId.Clean(row.Id).
            var r = new Recognition { Path = path, FileId = DrawingId.Clean(fileId) };
            if (string.IsNullOrWhiteSpace(path) || DrawingPath.Saved(path) == null || DrawingPath.IsExportFormat(path))
                return r;  // an unnamed file's temporary, and also a DXF/DWT/DWS that AutoCAD opened afterwards (Save As / Export): never a drawing row.
            rows = rows ?? new List<ListedDrawing>();
            exists = exists ?? File.Exists;

            ListedDrawing byPath = null, byId = null;
            foreach (var row in rows)
            {
                if (row == null || string.IsNullOrEmpty(row.Path)) continue;
                if (byPath == null && DrawingPath.Same(row.Path, path)) byPath = row;   // first match wins
            }
            // byId excludes byPath, so it only ever names a different row carrying the file's id;
            // rows without a path are skipped.
            if (r.FileId != null)
                foreach (var row in rows)
                    if (row != null && row != byPath && !string.IsNullOrEmpty(row.Path)
                        && string.Equals(DrawingId.Clean(row.Id), r.FileId, StringComparison.Ordinal))
                    { byId = row; break; }

            if (byPath != null)
            {
                r.Row = byPath;
                string rowId = DrawingId.Clean(byPath.Id);
                // With a path match: no file id gives Adopt when the row has no id either, else
                // TakeRowId; equal ids give Same; a different id that no other row holds gives
                // RowTakesFileId; if another row holds it, Row switches to that row and the kind
                // is Twin.
                if (r.FileId == null) r.Kind = rowId == null ? Recognised.Adopt : Recognised.TakeRowId;
                else if (string.Equals(rowId, r.FileId, StringComparison.Ordinal)) r.Kind = Recognised.Same;
                else if (byId == null) r.Kind = Recognised.RowTakesFileId;
                else { r.Row = byId; r.Kind = Recognised.Twin; }
                return r;
            }

            // No path match and no row holding the file's id leaves Kind at its default and Row
            // null.
            if (r.FileId == null || byId == null) return r;
            r.Row = byId;
            // Saving as from the row's own path marks a copy without asking the disk.
            if (!string.IsNullOrEmpty(saveAsFrom) && DrawingPath.Same(saveAsFrom, byId.Path))
                r.Kind = Recognised.Copy;
            else
            {
                bool cpExists;
                // If the existence check throws, the original is taken to be still there, so the
                // answer leans to Copy rather than Moved.
                try { cpExists = exists(byId.Path); } catch { cpExists = true; }
                r.Kind = cpExists ? Recognised.Copy : Recognised.Moved;
            }
            return r;
        }

        private static string Stem(string p) { try { return Path.GetFileNameWithoutExtension(p ?? "") ?? ""; } catch { return p ?? ""; } }

        private static string FileName(string p) { try { return Path.GetFileName(p ?? "") ?? ""; } catch { return p ?? ""; } }

        // ---- WHERE the drawing is now. Inside the project the folder is named
        // relative to the project's folder; outside it the full folder is.
        public static string Where(string path, string projectFolder)
        {
            string dir;
            try { dir = Path.GetDirectoryName(DrawingPath.Normalize(path) ?? path) ?? ""; }
            catch { dir = ""; }
            string folder = string.IsNullOrEmpty(projectFolder)
                ? null : (DrawingPath.Normalize(projectFolder) ?? projectFolder).TrimEnd('\\', '/');
            // The separator check keeps a sibling such as C:\Proj2 from counting as inside
            // C:\Proj; dir C:\Proj\Plans with folder C:\Proj gives "Plans\".
            if (!string.IsNullOrEmpty(folder) && dir.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                && (dir.Length == folder.Length || dir[folder.Length] == '\\' || dir[folder.Length] == '/'))
            {
                string rest = dir.Substring(folder.Length).TrimStart('\\', '/');
                return rest.Length == 0 ? "the project's folder" : rest + "\\";
            }
            return dir.Length == 0 ? "a new place" : dir + "\\";
        }

        public static string MovedLine(string oldPath, string newPath, string projectFolder)
        {
            string oldStem = Stem(oldPath);
            // The new file name is only mentioned when it differs, ignoring case, from the old
            // one.
            bool renamed = !string.Equals(FileName(oldPath), FileName(newPath), StringComparison.OrdinalIgnoreCase);
            return oldStem + " is now " + (renamed ? FileName(newPath) + ", " : "") + "at " + Where(newPath, projectFolder)
                   + " — its counts, role, scale and issues came with it.";
        }

        public static string CopyLine(string copyPath, string originalPath)
        {
            return Stem(copyPath) + " is a copy of " + Stem(originalPath)
                   + ": it has its own drawing id now, kept at its next save. Add This Drawing adds it as a new drawing.";
        }
    }
}
