using System;
using System.IO;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The project's Exports folder and the shelves in it (Schedules, BOQ, Issues, Handover):
    /// a chosen folder wins, else the kit's own (see ProjectHomes). A shelf is made when it is
    /// asked for, so a file can be written straight into it.
    /// </summary>
    public static class ExportFolder
    {
        /// <summary>The project setting that holds a chosen Exports folder.</summary>
        public const string SettingKey = "sched_export_dir";

        /// <summary>The current project's Exports folder.</summary>
        public static string Path() { return ProjectHomes.CurrentExports(); }

        /// <summary>Chooses the Exports folder; a blank one goes back to the kit's own.</summary>
        public static void Set(string dir)
        {
            Db.SetSetting(SettingKey, (dir ?? "").Trim());
        }

        /// <summary>A shelf in the Exports folder, made when it is not there yet. Where it
        /// cannot be made, the path is still given and the writer says why it failed.</summary>
        public static string Shelf(string name)
        {
            string dir = ProjectHomes.CurrentShelf(name);
            if (string.IsNullOrEmpty(dir)) return dir;
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { Fault.Note("ExportFolder.Shelf — " + dir + " could not be made", ex); }
            return dir;
        }

        /// <summary>A folder as a short line reads it: its last two names, "…\Kit Exports\Schedules".</summary>
        public static string Short(string dir)
        {
            string d = (dir ?? "").Trim().TrimEnd('\\', '/');
            if (d.Length == 0) return "the project's Exports folder";
            string name = System.IO.Path.GetFileName(d);
            string parent = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(d) ?? "");
            if (string.IsNullOrEmpty(parent)) return d;
            string shown = "…\\" + parent + "\\" + name;
            return shown.Length < d.Length ? shown : d;
        }
    }
}
