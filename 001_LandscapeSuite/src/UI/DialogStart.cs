using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Microsoft.Win32;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Where a file dialog OPENS: the project's own folders where the file belongs to the project, the
    /// library's folder (or the library root) for library files, and the dialog's own default (the Desktop)
    /// only when neither applies. A directory that no longer exists is never passed in.
    /// </summary>
    internal static class DialogStart
    {
        /// <summary>The first of the given folders that exists — or null, which lets the dialog use its own
        /// default rather than being handed a path that is not there.</summary>
        internal static string Existing(params string[] dirs)
        {
            if (dirs == null) return null;
            foreach (string d in dirs)
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                // Full path so the dialog gets an absolute folder; a path that throws is skipped,
                // not fatal.
                try { if (Directory.Exists(d)) return Path.GetFullPath(d); }
                catch { /* an unreadable path is no path */ }
            }
            return null;
        }

        /// <summary>The folder a remembered file path lies in, when that folder still exists — so a dialog that
        /// already has something chosen starts beside it.</summary>
        internal static string FolderOf(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // GetFullPath first so a relative remembered path still yields a folder.
            try { return Existing(Path.GetDirectoryName(Path.GetFullPath(path))); }
            catch { return null; }
        }

        /// <summary>The current project's Exports folder, created on first use — or null when no project is
        /// open.</summary>
        internal static string Exports()
        {
            try
            {
                if (string.IsNullOrEmpty(Db.CurrentProjectId())) return null;   // no project → Desktop
                string dir = ProjectHomes.CurrentExports();
                if (string.IsNullOrWhiteSpace(dir)) return null;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (Exception e)
            {
                // A dialog must still open somewhere — degrade to the dialog's default.
                Fault.Note("DialogStart — the project's Exports folder was not made; the dialog opens where Windows likes", e);
                return null;
            }
        }

        /// <summary>The current project's own folder — where its project file lives. Null when there is none,
        /// so a caller falls through to the next rung.</summary>
        internal static string ProjectFolder()
        {
            try
            {
                string file = ProjectHomes.CurrentProjectFile();
                return string.IsNullOrEmpty(file) ? null : Existing(Path.GetDirectoryName(Path.GetFullPath(file)));
            }
            catch { return null; }
        }

        /// <summary>The folder most of the project's registered drawings live in, falling back to the project
        /// folder.</summary>
        internal static string Drawings()
        {
            try
            {
                string pid = Db.CurrentProjectId();
                if (!string.IsNullOrEmpty(pid))
                {
                    // The folder most registered drawings live in — not the first row's.
                    var dirs = new List<string>();
                    foreach (var d in Db.GetProjectDrawings(pid) ?? new List<ProjectDrawing>())
                        if (d != null && !string.IsNullOrEmpty(d.Path))
                            try { dirs.Add(Path.GetDirectoryName(Path.GetFullPath(d.Path))); }
                            catch { /* an unreadable row is skipped */ }
                    string best = MostCommon(dirs, Directory.Exists);
                    if (best != null) return best;
                }
            }
            catch { /* fall through to the project folder */ }
            return ProjectFolder();
        }

        /// <summary>The directory holding the most entries of the given list — ties go to the EARLIER path. A
        /// folder only counts when the caller's test says it EXISTS. Separate so the tie rule and the existence
        /// guard can be checked without a database being open.</summary>
        internal static string MostCommon(IEnumerable<string> dirs, Func<string, bool> exists)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (string d in dirs ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                // Keys compare ignoring case, so "C:\Plans" and "c:\plans" are one folder; order
                // keeps first sight for the tie rule.
                if (!counts.TryGetValue(d, out int n)) order.Add(d);
                counts[d] = n + 1;
            }
            string best = null;
            int bestN = 0;
            foreach (string d in order)
            {
                bool there;
                // A null test counts every folder; a throwing test counts it as absent.
                try { there = exists == null || exists(d); } catch { there = false; }
                // Strictly greater: a later folder with equal count never replaces an earlier one.
                // Example: A,B,B,A gives A.
                if (there && counts[d] > bestN) { best = d; bestN = counts[d]; }
            }
            return best;
        }

        /// <summary>A library's own folder, falling back to the library root.</summary>
        internal static string Library(LibraryHome.Kind k)
        {
            string named = null; try { named = LibraryHome.Dir(k); } catch { named = null; }
            string root = null; try { root = Db.LibraryRoot; } catch { root = null; }
            // The named folder wins; the root is used only when it is missing or does not exist.
            return Existing(named, root);
        }

        /// <summary>The library ROOT, when it exists.</summary>
        internal static string LibraryRoot()
        {
            try { return Existing(Db.LibraryRoot); } catch { return null; }
        }

        /// <summary>Stamps the chosen directory onto a FileDialog and hands it back, so a call site stays a
        /// one-liner. Silent no-op for a null directory (the dialog's default then applies) or for a
        /// path the dialog refuses — a dialog must still OPEN when this cannot help.</summary>
        internal static T At<T>(T dlg, string dir) where T : FileDialog
        {
            if (dlg == null) return dlg;
            string d = Existing(dir);
            // InitialDirectory can reject a path; the dialog then keeps its own default.
            if (d != null) { try { dlg.InitialDirectory = d; } catch { } }
            return dlg;
        }
    }
}
