using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// JobHatches: filing a drawing's hatch as a catalogue row of the project, and the .pat the project carries beside itself.
    /// </summary>
    public static class JobHatches
    {
        /// <summary>Files one catalogue row for a captured hatch into the job, with a swatch when one can be drawn.</summary>
        public static CategorySymbol File(HatchImporter.Captured cap, string categoryId, out string note)
        {
            note = null;
            if (cap == null || string.IsNullOrEmpty(cap.Pattern)) { note = "That hatch has no pattern to take."; return null; }
            if (Db.GetCurrentProject() == null) { note = "No project is open: a hatch from the drawing is filed for a project."; return null; }
            // A failed .pat write only sets the note and does not stop the filing; a later failure
            // overwrites that note.
            note = WritePatIfMissing(cap);
            string id = Guid.NewGuid().ToString();
            CategorySymbol s = new CategorySymbol
            {
                Id = id,
                CategoryId = categoryId ?? "",
                Name = cap.Pattern,
                Kind = "hatch",
                HatchPattern = cap.Pattern,
                HatchScale = cap.Scale > 0d ? cap.Scale : 1d,
                HatchAngle = cap.AngleDeg,
                HatchColor = cap.Color
            };
            try
            {
                string folderAbs = Db.JobSymbolFolderAbs(id);
                // When there is no folder, nothing is filed, and the .pat note from above is lost.
                if (folderAbs == null) { note = "This project has no folder of its own yet — nothing filed."; return null; }
                string png = ThumbnailService.RenderHatchSwatch(s, "sym_" + Guid.NewGuid().ToString("N"));
                if (!string.IsNullOrEmpty(png) && System.IO.File.Exists(png))
                {
                    string dest = "swatch" + Path.GetExtension(png);
                    // The swatch is always named "swatch" plus the extension, so filing again into
                    // the same folder overwrites it.
                    System.IO.File.Copy(png, Path.Combine(folderAbs, dest), true);
                    s.ThumbPath = Db.JobSymbolFolderRel(id) + "\\" + dest;
                }
            }
            catch (Exception e) { Fault.Note("JobHatches.File — the swatch was not drawn; the tile shows its words", e); }
            if (!Db.AddJobOnlySymbol(s)) { note = "The project did not take the hatch (see the log)."; return null; }
            // The stored row is preferred, with the one built here used if the lookup returns
            // null.
            return Db.GetCategorySymbol(id) ?? s;
        }

        /// <summary>The pattern's .pat beside the project, from the hatch's own lines. Null when there is
        /// nothing to write (an Acad* pattern, or one already found wherever AutoCAD looks - writing a copy
        /// then would only make two definitions to pick between); the message when a custom pattern's lines
        /// could not be read, so the file never pretends to be self-sufficient.</summary>
        public static string WritePatIfMissing(HatchImporter.Captured cap)
        {
            // The checks run from cheapest to dearest, and the live database is only asked about a
            // custom pattern not on disk.
            if (cap == null || !cap.IsCustom || cap.PatOnDisk) return null;
            if (AcadPatterns.IsAcad(cap.Pattern)) return null;
            if (AcadPatterns.InAutoCad)
            {
                // The working database is asked directly.
                try { if (FoundNow(cap.Pattern)) return null; } catch { }
            }
            if (string.IsNullOrEmpty(cap.PatText))
                return cap.Pattern + " is a custom pattern with no .pat file, and its lines could not be read: add its .pat file.";
            return WritePat(cap);
        }

        // The lookup sits in its own non-inlined frame, so the host's database is never demanded from the paths above
        // when nothing needs it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool FoundNow(string pattern) { return HatchImporter.PatternFound(pattern, Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase); }

        private static string WritePat(HatchImporter.Captured cap)
        {
            // Passing true presumably creates the folder; an empty result still means there is
            // nowhere to write the file.
            if (string.IsNullOrEmpty(Db.JobPatternsDir(true))) return cap.Pattern + " is a custom pattern with no .pat file and this project has no folder for one.";
            try
            {
                PatternCache.Own(PatWriter.SafeName(cap.Pattern), cap.PatText);
                // The support path is made sure of only after the pattern is stored.
                HatchImporter.EnsureSupportPath();
                return cap.Pattern + ".pat written from the hatch's own lines into this project's file (and this PC's pattern folder).";
            }
            catch (Exception e) { Fault.Note("JobHatches.WritePatIfMissing — " + cap.Pattern + ".pat", e); return cap.Pattern + ".pat could not be written: " + e.Message; }
        }
    }
}
