using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The issue PDF: its file name, which sheets it is made of, and the publish settings it
    // goes out with. AutoCAD's own PUBLISH makes the sheets; this decides what goes in.
    public static class IssuePdf
    {
        // The file name of a disk of issued drawings under the letter framing.
        public static string FileName(string project, string letter, DateTime when)
        {
            return ProjectHomes.FileName(
                string.IsNullOrEmpty(project) ? "Project" : project,
                "Issue Rev " + (letter ?? "").Trim().ToUpperInvariant(),
                when, ".pdf");
        }

        // The file name when the issue has its own name; that name's short form is used.
        public static string FileNameOf(string project, string issueName, DateTime when)
        {
            return ProjectHomes.FileName(
                string.IsNullOrEmpty(project) ? "Project" : project,
                string.IsNullOrWhiteSpace(issueName) ? "Issue" : IssueName.Short(issueName.Trim()),
                when, ".pdf");
        }

        // The gather, pure: which pages the issue disk is made of, one per picked sheet, each
        // drawing and layout once. What cannot go is named in `left`.
        public static List<Page> Pages(IEnumerable<ProjectSheet> picked,
            Func<string, bool> exists, Func<ProjectSheet, string> titleOf, List<string> left)
        {
            var pages = new List<Page>();
            var seenIt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no check passed, the real file system is asked.
            exists = exists ?? File.Exists;

            foreach (ProjectSheet r in picked ?? new ProjectSheet[0])
            {
                if (r == null) continue;
                // A sheet with no number is named by its layout in messages and as a fallback
                // title.
                string id = !string.IsNullOrWhiteSpace(r.Number) ? r.Number : (r.Layout ?? "");
                if (string.IsNullOrEmpty(r.Path) || string.IsNullOrEmpty(r.Layout))
                {
                    if (left != null) left.Add(id + " has no drawing or layout");
                    continue;
                }

                // The same drawing and layout picked twice gives one page and no message for the
                // repeat.
                if (!seenIt.Add(r.Path + "|" + r.Layout)) continue;     // said once

                bool found;
                // A check that throws counts as not found, so one bad path never stops the rest.
                try { found = exists(r.Path); } catch { found = false; }
                if (!found)
                {
                    if (left != null) left.Add(id + " — " + Path.GetFileName(r.Path) + " is not on disk");
                    continue;
                }

                string title = null;
                // A failing title lookup falls back to the number or layout rather than dropping
                // the page.
                try { title = titleOf != null ? titleOf(r) : null; } catch { title = null; }

                pages.Add(new Page { Path = r.Path, Layout = r.Layout,
                    Title = string.IsNullOrWhiteSpace(title) ? id : title });
            }
            return pages;
        }

        // The issue record's line for the disk.
        public static string Line(string file, int pages)
        {
            return file + " · " + pages + " page" + (pages == 1 ? "" : "s")
                 + " through AutoCAD's PUBLISH, once the title blocks took the letter";
        }

        // No dialog for naming the disk: the prompt flag in a .dsd is turned off.
        public static string NoPrompt(string dsdText)
        {
            if (string.IsNullOrEmpty(dsdText)) return dsdText ?? "";
            // Only the exact upper-case text is replaced; any other spelling is left untouched.
            return dsdText.Replace("PromptForDwfName=TRUE", "PromptForDwfName=FALSE");
        }

        // The same flip for the bytes a .dsd file is made of.
        //
        // A .dsd file may be Unicode (with a byte order mark) or single-byte, so single-byte
        // files are read as LATIN-1 — every byte survives that round trip exactly, so a file
        // that does not hold the flag comes back byte-for-byte as it went in.
        public static byte[] NoPromptBytes(byte[] dsd)
        {
            if (dsd == null || dsd.Length == 0) return dsd ?? new byte[0];

            Encoding enc;
            int at = 0;
            // FF FE is little-endian UTF-16 and FE FF big-endian; the mark is kept as it was and
            // only the text after it is re-encoded.
            if (dsd.Length >= 2 && dsd[0] == 0xFF && dsd[1] == 0xFE) { enc = new UnicodeEncoding(false, false); at = 2; }
            else if (dsd.Length >= 2 && dsd[0] == 0xFE && dsd[1] == 0xFF) { enc = new UnicodeEncoding(true, false); at = 2; }
            else enc = Encoding.GetEncoding(28591);                  // LATIN-1

            string text = enc.GetString(dsd, at, dsd.Length - at);
            string fixedText = NoPrompt(text);
            // An unchanged text returns the very same array, so the caller can tell nothing was
            // flipped.
            if (string.Equals(fixedText, text, StringComparison.Ordinal)) return dsd;

            byte[] body = enc.GetBytes(fixedText);
            var outx = new byte[at + body.Length];
            Array.Copy(dsd, outx, at);
            Array.Copy(body, 0, outx, at, body.Length);
            return outx;
        }


        public sealed class Page
        {
            public string Path = "";
            public string Layout = "";
            /// <summary>The page's title: the sheet's own title when there is one, otherwise
            /// its number or layout.</summary>
            public string Title = "";
        }
    }
}
