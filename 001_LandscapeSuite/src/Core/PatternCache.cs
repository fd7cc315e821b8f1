using System;
using System.Collections.Generic;
using System.IO;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Where the suite's .pat files live and are found: this PC's pattern folder (on AutoCAD's
    /// search path, where every pattern the suite makes is written), the project's own pattern
    /// folder, and the Library's Hatches. Written files are plain ASCII, whole or not at all
    /// (see LayPatFile).
    /// </summary>
    public static class PatternCache
    {
        /// <summary>This PC's pattern folder, where generated patterns are written.</summary>
        public static string Dir { get { return ThisPc.EnsurePatterns() ?? ThisPc.Patterns; } }

        /// <summary>The folders a pattern is looked for in, first match winning.</summary>
        private static IEnumerable<string> Dirs()
        {
            yield return ThisPc.Patterns;
            string job = null;
            try { job = Db.JobPatternsDir(false); } catch { job = null; }
            if (!string.IsNullOrEmpty(job)) yield return job;
            string lib = null;
            try { lib = HatchImporter.HatchesDir; } catch { lib = null; }
            if (!string.IsNullOrEmpty(lib)) yield return lib;
            yield return ThisPc.OldPatterns;
        }

        /// <summary>The path of a pattern's .pat file, or null when no folder holds one.</summary>
        public static string Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string file = name.Trim() + ".pat";
            foreach (string d in Dirs())
            {
                if (string.IsNullOrEmpty(d)) continue;
                try
                {
                    string p = Path.Combine(d, file);
                    if (File.Exists(p)) return p;
                }
                catch (ArgumentException) { }
            }
            return null;
        }

        public static bool Exists(string name) { return Find(name) != null; }

        /// <summary>A pattern of the project's own (captured from a hatch): written into the
        /// project's pattern folder, and into this PC's so AutoCAD finds it now.</summary>
        public static void Own(string name, string text)
        {
            string job = Db.JobPatternsDir(true);
            if (!string.IsNullOrEmpty(job)) LayPatFile.Ensure(name, text, job);
            LayPatFile.Ensure(name, text, Dir);
        }

        /// <summary>A band's pattern, made from its units: written to this PC's folder. False
        /// when it could not be made ready.</summary>
        public static bool Band(string name, string text) { return Ready(name, text, "PatternCache.Band"); }

        /// <summary>A pattern the suite generates for a print look: written to this PC's
        /// folder. False when it could not be made ready.</summary>
        public static bool Generated(string name, string text) { return Ready(name, text, "PatternCache.Generated"); }

        private static bool Ready(string name, string text, string where)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(text)) return false;
            try { return LayPatFile.Ready(name, text, Dir); }
            catch (Exception ex) { Fault.Note(where + " — " + name + ".pat was not written", ex); return false; }
        }
    }
}
