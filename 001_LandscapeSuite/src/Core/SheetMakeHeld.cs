using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core
{
    /// <summary>Refuses to line up a drawing someone else is writing — and to save a sheet
    /// file another AutoCAD holds, which otherwise fails with nothing to explain why.</summary>
    public static class SheetMakeHeld
    {
        /// <summary>True when another AutoCAD holds the file — a reader's open is the check.
        /// A file that is not there yet is not held.</summary>
        public static bool BeingWritten(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                if (!File.Exists(path)) return false;
                // The open lets others read, write and delete. It fails only when another handle
                // refuses that sharing, which is taken as held.
                using (new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return false; }   // read-only is not the same as held
            catch { return false; }
        }

        /// <summary>One reading of a held drawing — who, not just that.</summary>
        public static string Words(string path, string holder)
        {
            string pth;
            // If the path cannot be split, the whole text is shown instead of the file name.
            try { pth = Path.GetFileName(path ?? ""); } catch { pth = path ?? ""; }
            if (pth == null || pth.Length == 0) pth = "a work file";
            return pth + " is being saved by " + SheetMakeHeld.Who(holder) + "; try again in a moment";
        }

        /// <summary>Names the computer a drawing is open on, rather than only that it is open.</summary>
        public static string Who(string holder)
        {
            string h = (holder ?? "").Trim();
            if (h.Length == 0) return "another AutoCAD";
            // A holder of "PC-12 · acad" is named "PC-12". A separator at the very start is left
            // in place.
            int cut = h.IndexOf(" · ", StringComparison.Ordinal);
            if (cut > 0) h = h.Substring(0, cut).Trim();    // the process is not the thing to name
            return h.Length > 0 ? h : "another AutoCAD";
        }

        /// <summary>The reading for the first of the drawings that is held, or null when none is.</summary>
        public static string FirstHeld(IEnumerable<string> work,
            Func<string, bool> beingWritten, Func<string, string> holderOf)
        {
            if (work == null || beingWritten == null) return null;
            foreach (string pth in work)
            {
                if (string.IsNullOrEmpty(pth)) continue;
                bool held;
                // A check that throws counts as not held. Only the first held drawing is reported.
                try { held = beingWritten(pth); } catch { held = false; }
                if (held)
                {
                    string who = null;
                    // If the holder cannot be found, Who falls back to "another AutoCAD".
                    try { who = holderOf == null ? null : holderOf(pth); } catch { who = null; }
                    return Words(pth, who);
                }
            }
            return null;
        }
    }
}
