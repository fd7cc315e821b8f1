using System;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Making sure AutoCAD can reach a pattern before a hatch is set to it: a pattern the
    /// project or the Library holds is copied into this PC's pattern folder, and that folder is
    /// put on the Support File Search Path. When a pattern still cannot be set, it says why.
    /// </summary>
    public static class JobPatternReach
    {
        private static bool _pathMade;

        /// <summary>Readies a pattern for a hatch about to be set to it. AutoCAD's own patterns
        /// and a blank name need nothing.</summary>
        public static void Ensure(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern) || AcadPatterns.IsAcad(pattern)) return;
            try
            {
                string found = PatternCache.Find(pattern);
                string here = Path.Combine(PatternCache.Dir, pattern.Trim() + ".pat");
                // A pattern held elsewhere is copied beside the suite's own, where the search
                // path reaches; an existing copy is left as it is.
                if (found != null && !File.Exists(here))
                    BackupService.CopyWholeOrNothing(found, here, "the copy of " + pattern + ".pat", false);
                if (!_pathMade) { HatchImporter.EnsureSupportPath(); _pathMade = true; }
            }
            catch (Exception ex) { Fault.Note("JobPatternReach.Ensure — " + pattern + ".pat was not made reachable", ex); }
        }

        /// <summary>Whether a Support File Search Path holds a folder (case, trailing slashes
        /// and environment variables aside).</summary>
        public static bool PathHolds(string supportPath, string dir)
        {
            if (string.IsNullOrWhiteSpace(supportPath) || string.IsNullOrWhiteSpace(dir)) return false;
            string want = Norm(dir);
            return supportPath.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0)
                .Any(p => string.Equals(Norm(p), want, StringComparison.OrdinalIgnoreCase));
        }

        private static string Norm(string p)
        {
            string s = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'));
            try { s = Path.GetFullPath(s); } catch { }
            return s.TrimEnd('\\', '/');
        }

        /// <summary>Why a pattern could not be set: no file anywhere, a folder the search path
        /// does not reach, or a file AutoCAD would not take.</summary>
        public static string WhyNotSet(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return "no pattern was named";
            if (AcadPatterns.IsAcad(pattern)) return pattern + " is AutoCAD's own pattern, and AutoCAD did not take it";
            string found = PatternCache.Find(pattern);
            if (found == null)
                return pattern + ".pat is in none of the pattern folders (this PC's, the project's, the Library's Hatches)";
            bool? holds = HatchImporter.SupportPathHolds(Path.GetDirectoryName(found));
            if (holds == false)
                return Path.GetDirectoryName(found) + " is not on AutoCAD's Support File Search Path";
            return pattern + ".pat was found at " + found + " but AutoCAD did not take it (its lines may not read)";
        }

        /// <summary>What the command line says when a pattern was drawn as another.</summary>
        public static string Fallback(string pattern, string itemName, string drawnAs)
        {
            string who = string.IsNullOrWhiteSpace(itemName) ? "" : itemName.Trim() + ": ";
            return who + "its pattern " + pattern + " could not be set, so it is drawn as "
                + (string.IsNullOrWhiteSpace(drawnAs) ? "AutoCAD's own" : drawnAs.Trim()) + " — " + WhyNotSet(pattern) + ".";
        }
    }
}
