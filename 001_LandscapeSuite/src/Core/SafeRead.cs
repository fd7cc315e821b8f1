/*
 * Reads drawing files into a Database only after their header passes DwgHeader.IsDwg, and logs
 * each attempt. Both Read overloads route through Gatekeep, which checks the header and writes a
 * line to a size-capped log file. For a file that is not a drawing, Gatekeep reports it once
 * through Fault.Act and throws NotADrawingException before ReadDwgFile can run. IsDwg first runs
 * EnsureMax so the header check's MaxVersion is taken from the loaded DwgVersion enum. Gate guards
 * the read counter, the set of reported skips and the log file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>The sanctioned way to read a drawing from disk.
    ///
    /// Before any Database.ReadDwgFile runs, the candidate's header is checked: a file that is
    /// not a drawing stops here with a reportable reason. Every read is logged with its caller;
    /// every skipped file costs one fault line per file.</summary>
    public static class SafeRead
    {
        public const string LogName = "dwgread.log";
        const long MaxLogBytes = 1024 * 1024;

        /// <summary>
        /// EnsureMax runs before the check, so DwgHeader.MaxVersion is set from the enum, when it
        /// can be, before any header is judged.
        /// </summary>
        public static bool IsDwg(string path, out string why) { EnsureMax(); return DwgHeader.IsDwg(path, out why); }
        public static bool IsDwg(string path) { string w; return IsDwg(path, out w); }

        /// <summary>
        /// The caller-info attributes fill file, member and line, so callers pass only the read
        /// arguments; Gatekeep throws for a non-drawing, so ReadDwgFile is never reached for it.
        /// </summary>
        public static void Read(Database db, string path, FileOpenMode mode, bool allowCPConversion = true, string password = null,
                                [CallerFilePath] string file = null, [CallerMemberName] string member = null, [CallerLineNumber] int line = 0)
        { Gatekeep(path, Who(file, member, line)); db.ReadDwgFile(path, mode, allowCPConversion, password); }

        public static void Read(Database db, string path, FileShare share, bool allowCPConversion, string password,
                                [CallerFilePath] string file = null, [CallerMemberName] string member = null, [CallerLineNumber] int line = 0)
        { Gatekeep(path, Who(file, member, line)); db.ReadDwgFile(path, share, allowCPConversion, password); }

        static readonly object Gate = new object();
        /// <summary>
        /// Paths already reported to Fault.Act, compared ignoring case: repeated attempts on one
        /// bad file each add a log line but only one fault line.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> _skipSaid =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static void Gatekeep(string path, string who)
        {
            string why;
            bool dwg = IsDwg(path, out why);
            // Every attempt is counted, skipped ones included, so skips also use up the
            // CrumbFirstReads allowance below.
            int n; lock (Gate) n = ++_reads;
            // Length is looked up only for drawings; if the lookup fails the log shows -1.
            long len = -1; try { if (dwg) len = new FileInfo(path).Length; } catch { }
            Line((dwg ? "read  " : "SKIP  ") + who + " · " + path + (dwg ? " · " + len.ToString("N0", CultureInfo.InvariantCulture) + " bytes" : " · " + why));
            if (!dwg)
            {
                // Add returns false for a path seen before, which suppresses a repeat fault line;
                // a null path is stored as "".
                bool first; lock (Gate) first = _skipSaid.Add(path ?? "");
                if (first) try { Fault.Act("dwg read › skipped " + Path.GetFileName(path ?? "") + ": " + why + " (" + who + ")"); } catch { }
                throw new NotADrawingException(path, why);
            }
            // Only the first 60 attempts leave a breadcrumb; the 61st read is still logged but
            // does not call Fault.Act.
            if (n <= CrumbFirstReads)
                try { Fault.Act("dwg read › " + who + " · " + Path.GetFileName(path ?? "")); } catch { }
        }
        const int CrumbFirstReads = 60;
        static int _reads;

        static string Who(string file, string member, int line)
        { try { return (file == null ? "?" : Path.GetFileNameWithoutExtension(file)) + "." + (member ?? "?") + ":" + line.ToString(); } catch { return member ?? "?"; } }

        // The highest drawing version this AutoCAD knows, taken once from its DwgVersion enum.
        static bool _maxSet;
        static void EnsureMax()
        {
            // The flag is set before the scan, so a failed scan is never retried.
            if (_maxSet) return; _maxSet = true;
            try
            {
                int top = 0;
                // Only six-character names starting with AC10 count; AC1032 yields 1032 from its
                // digits, and the highest value wins.
                foreach (string name in Enum.GetNames(typeof(DwgVersion)))
                    if (name.Length == 6 && name.StartsWith("AC10", StringComparison.Ordinal)
                        && int.TryParse(name.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out int v) && v > top) top = v;
                // A result below 1032 leaves MaxVersion unchanged.
                if (top >= 1032) DwgHeader.MaxVersion = top;
            }
            catch { }
        }

        static void Line(string text)
        {
            try
            {
                string logs = ThisPc.Logs;
                if (string.IsNullOrEmpty(logs)) return;
                lock (Gate)
                {
                    Directory.CreateDirectory(logs);
                    string path = Path.Combine(logs, LogName);
                    try
                    {
                        var f = new FileInfo(path);
                        // Past 1 MiB the log is renamed to dwgread.log.1, replacing any older one;
                        // rotation failures are ignored and the append still runs.
                        if (f.Exists && f.Length > MaxLogBytes)
                        {
                            string old = path + ".1"; if (File.Exists(old)) File.Delete(old); File.Move(path, old);
                        }
                    }
                    catch { }
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + text + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
