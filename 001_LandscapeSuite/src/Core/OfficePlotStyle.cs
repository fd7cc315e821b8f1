/*
 * Stores the office plot style table as a name in the settings and finds the file for it. Chosen
 * and Choose read and write that setting, falling back to LS-Office.ctb. Read looks first in
 * AutoCAD's plot styles folder, found through AcadDir, and then for a shipped copy, which
 * ShippedPath finds by walking ShippedDirs in order. Where reports the same search in words, and
 * Offered lists the tables to pick from. Most lookups return null or a fallback when something
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The office's plot style table, kept as a choice in the settings. A table
    /// is read from AutoCAD's plot styles folder, or else from the copies that
    /// ship beside the suite; the suite never writes AutoCAD's folder.
    /// </summary>
    public static class OfficePlotStyle
    {
        /// <summary>The standard table.</summary>
        public const string Office = "LS-Office.ctb";

        /// <summary>The presentation table.</summary>
        public const string Presentation = "LS-Presentation.ctb";

        public const string SettingKey = "lp_office_ctb";

        /// <summary>The chosen table, the standard one when none is chosen.</summary>
        public static string Chosen()
        {
            try
            {
                // A setting that is blank or cannot be read gives the standard table.
                var name = (Db.GetSetting(SettingKey) ?? "").Trim();
                return name.Length > 0 ? name : Office;
            }
            catch { return Office; }
        }

        /// <summary>
        /// Stores the trimmed name; an empty name makes Chosen fall back to the standard table.
        /// </summary>
        public static void Choose(string name) => Db.SetSetting(SettingKey, (name ?? "").Trim());

        /// <summary>The PlotStyles folder beside the suite's assembly.</summary>
        public static string ShippedDir()
        {
            try
            {
                var at = typeof(OfficePlotStyle).Assembly.Location;
                // Returns null when the assembly has no location, as when it is loaded from bytes.
                return string.IsNullOrEmpty(at) ? null : Path.Combine(Path.GetDirectoryName(at), "PlotStyles");
            }
            catch { return null; }
        }

        /// <summary>The folders where shipped copies may lie, each once.</summary>
        public static List<string> ShippedDirs(string dllDir)
        {
            var found = new List<string>();
            if (string.IsNullOrEmpty(dllDir)) return found;
            Action<string> add = d =>
            {
                // Duplicate folders are compared without regard to case.
                if (!string.IsNullOrEmpty(d) && !found.Exists(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase)))
                    found.Add(d);
            };
            // The order of adding is the search order: beside the assembly first, then the
            // parent's PlotStyles and "Plot Styles", then PlotStyles under each listed build
            // folder of the parent.
            add(Path.Combine(dllDir, "PlotStyles"));
            string parent = null;
            // Trailing separators are trimmed so that the parent is the folder above dllDir, not
            // dllDir itself.
            try { parent = Path.GetDirectoryName(dllDir.TrimEnd('\\', '/')); }
            catch { parent = null; }
            if (!string.IsNullOrEmpty(parent))
            {
                add(Path.Combine(parent, "PlotStyles"));
                add(Path.Combine(parent, "Plot Styles"));
                foreach (var build in new[] { "net10", "net8", "net48", "net10.0-windows", "net8.0-windows" })
                    add(Path.Combine(parent, build, "PlotStyles"));
            }
            return found;
        }

        /// <summary>The path of a shipped copy, or null.</summary>
        public static string ShippedPath(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string dllDir = null;
            try
            {
                var at = typeof(OfficePlotStyle).Assembly.Location;
                dllDir = string.IsNullOrEmpty(at) ? null : Path.GetDirectoryName(at);
            }
            catch { dllDir = null; }
            // The first folder that holds the file wins; a folder that fails to check is skipped.
            foreach (var dir in ShippedDirs(dllDir))
            {
                try
                {
                    var path = Path.Combine(dir, name);
                    if (File.Exists(path)) return path;
                }
                catch { }
            }
            return null;
        }

        /// <summary>AutoCAD's plot styles folder, or null.</summary>
        public static string AcadDir()
        {
            // In headless runs, AutoCAD is not asked at all.
            if (PluginEntry.Headless) return null;
            try { return AcadDirCom(); }
            catch { return null; }
        }

        /// <summary>
        /// AutoCAD's Application is touched only inside this method. A failure there, even one
        /// while loading AutoCAD's types, therefore surfaces at the call inside AcadDir's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string AcadDirCom()
        {
            dynamic prefs = Application.Preferences;
            // The setting can list several folders separated by semicolons; the first one that
            // exists is used.
            string paths = (string)prefs.Files.PrinterStyleSheetPath;
            if (string.IsNullOrWhiteSpace(paths)) return null;
            foreach (var p in paths.Split(';'))
                if (p.Trim().Length > 0 && Directory.Exists(p.Trim()))
                    return p.Trim();
            return null;
        }

        public static bool InAutoCad(string name)
        {
            var dir = AcadDir();
            return dir != null && !string.IsNullOrEmpty(name) && File.Exists(Path.Combine(dir, name));
        }

        /// <summary>
        /// Discards the description of where the table came from.
        /// </summary>
        public static PlotStyleFile Read(string name) => Read(name, out _);

        /// <summary>Reads a table from AutoCAD's folder, else from the suite's copy;
        /// <paramref name="from"/> says where it came from or why it could not be read.</summary>
        public static PlotStyleFile Read(string name, out string from)
        {
            from = "";
            try
            {
                var dir = AcadDir();
                // AutoCAD's own copy wins over the shipped one when both exist.
                if (dir != null && File.Exists(Path.Combine(dir, name ?? "")))
                {
                    from = "AutoCAD's plot styles folder";
                    return PlotStyleFile.ReadFile(Path.Combine(dir, name));
                }
                var shipped = ShippedPath(name);
                if (shipped == null)
                {
                    from = (name ?? "the table") + " was not found, in AutoCAD's plot styles folder or beside the suite";
                    return null;
                }
                from = "the suite's copy, " + shipped;
                return PlotStyleFile.ReadFile(shipped);
            }
            catch (Exception ex)
            {
                // A failure is noted, reported through from, and null is returned.
                Fault.Note("OfficePlotStyle.Read(" + name + ")", ex);
                from = (name ?? "the table") + " could not be read: " + ex.Message;
                return null;
            }
        }

        /// <summary>Where a table is, in words.</summary>
        public static string Where(string name)
        {
            if (InAutoCad(name)) return name + " is in AutoCAD's plot styles folder.";
            var shipped = ShippedPath(name);
            if (shipped == null) return name + " was not found, in AutoCAD's plot styles folder or beside the suite.";
            return name + " is not in AutoCAD's plot styles folder yet: the suite's copy is " + shipped + " — copy it there (the suite never writes that folder).";
        }

        public static System.Collections.Generic.List<string> Offered()
        {
            // The two suite tables are always offered, even if no file for them exists. The set
            // sorts the names and removes duplicates without regard to case.
            var names = new System.Collections.Generic.SortedSet<string>(StringComparer.OrdinalIgnoreCase)
                { Office, OfficePlotStyle.Presentation };
            try
            {
                var dir = AcadDir();
                if (dir != null)
                    foreach (var f in Directory.GetFiles(dir, "*.ctb"))
                        names.Add(Path.GetFileName(f));
            }
            catch { }
            return new System.Collections.Generic.List<string>(names);
        }
    }
}
