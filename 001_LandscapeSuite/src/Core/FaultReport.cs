/*
 * Assembles a plain-text diagnostic report in a StringBuilder and writes it as one UTF-8 file with
 * a byte-order mark. Build appends a fixed header and the session header from Fault. If a
 * diagnostics folder exists, it adds the three newest crash reports whole and the tails of
 * report.log and bootstrap.txt. It then adds the tails of every path OtherLogs lists. Each file
 * goes through Quote, which skips absent files and turns a read failure into a line of the report
 * instead of an exception. Reveal then opens Explorer on the path Build returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core {

    /// <summary>The plain-language report a seat can send when something did not work.
    /// One text file, on the Desktop: what the suite recorded this session, the newest crash
    /// reports in its diagnostics folder, and the tail of each log.
    /// NOT included — geometry, text, layer names, client data, or any drawing's own contents.
    /// Everything else here is names, counts and states.</summary>
    public static class FaultReport {
        /// <summary>
        /// 61,440 bytes, the most read from the end of any log; crash reports pass int.MaxValue
        /// instead, so they are always quoted whole.
        /// </summary>
        private const int TailBytes = 60 * 1024;

        /// <summary>Writes the report to the Desktop, falling back to the diagnostics folder
        /// when the Desktop is not writable (a redirected one can be offline). Returns the path
        /// of the file that was written, or null with the reason in <paramref name="error"/>.</summary>
        public static string Build(out string error) {
            // The outer try catches any failure before or during the fallback write, puts its
            // message in error and returns null.
            error = null;
            try {
                var sb = new StringBuilder();
                sb.Append("LANDSCAPE SUITE — DIAGNOSTIC REPORT\n");
                sb.Append("Built ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture))
                    .Append(" by ").Append("Fault 1.0")
                    .Append(", by hand, on request.\n");
                sb.Append("Contains: file names, counts and states. NOT contained: geometry, text, layer\n"
                          + "names, client data, or the contents of any drawing. Autodesk crash dumps are\n"
                          + "named by path only — never copied, because a dump is a copy of the drawing.\n");

                sb.Append("\n──── THIS SESSION ────────────────────────────────────────────\n");
                sb.Append(Fault.Header());

                var dir = Fault.Folder;
                if (dir == null) {
                    sb.Append("\n(no diagnostics folder was writable this session — nothing was recorded on disk)\n");
                } else {
                    sb.Append("\n──── FOLDER ").Append(dir).Append(" ────\n");
                    // The newest three crash reports first, each whole.
                    foreach (var f in Newest(dir, "crash-*.txt", 3))
                        Quote(sb, f, "CRASH REPORT", int.MaxValue);
                    // Quote returns without a trace for a file that does not exist, so an absent
                    // log leaves no heading.
                    Quote(sb, Path.Combine(dir, "report.log"), "FAULT LOG", TailBytes);
                    Quote(sb, Path.Combine(dir, "bootstrap.txt"), "FAULTS INSIDE THE FAULT HANDLER", TailBytes);
                }

                sb.Append("\n──── THE SUITE'S OTHER LOGS (tails) ──────────────────────────\n");
                foreach (var log in OtherLogs())
                    Quote(sb, log, Path.GetFileName(log).ToUpperInvariant(), TailBytes);

                // The name has minute resolution: two builds in the same minute on one seat get
                // the same name, and WriteAllText replaces the earlier file.
                var name = "LandscapeSuite-report-" + Safe(Environment.MachineName) + "-"
                    + DateTime.Now.ToString("yyyy-MM-dd-HHmm", System.Globalization.CultureInfo.InvariantCulture)
                    + ".txt";
                string at = null;
                try {
                    // Any exception here, whether from resolving the Desktop or from the write,
                    // sends the report to the diagnostics folder. With no folder, at stays null
                    // and the reason goes to error.
                    at = Path.Combine(UserFolders.Desktop, name);
                    File.WriteAllText(at, sb.ToString(), new UTF8Encoding(true));
                } catch {
                    at = null;
                    if (dir != null) {
                        at = Path.Combine(dir, name);
                        File.WriteAllText(at, sb.ToString(), new UTF8Encoding(true));
                    }
                }
                if (at == null) {
                    error = "nowhere writable to put the report";
                    return null;
                }
                return at;
            } catch (Exception ex) {
                error = ex.Message;
                Fault.Note("FaultReport.Build", ex);
                return null;
            }
        }

        /// <summary>Opens Windows Explorer showing the file (or its folder).</summary>
        public static void Reveal(string path) {
            try {
                if (string.IsNullOrEmpty(path))
                    return;
                // "/select," opens the containing folder with the file highlighted; a directory is
                // opened itself, and a path that is neither does nothing.
                if (File.Exists(path))
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path))
                    Process.Start("explorer.exe", "\"" + path + "\"");
            } catch (Exception ex) {
                Fault.Note("FaultReport.Reveal", ex);
            }
        }

        // ───────────────────────── internals ─────────────────────────

        private static List<string> Newest(string dir, string pattern, int take) {
            var found = new List<string>();
            try {
                var all = new List<string>(Directory.GetFiles(dir, pattern));
                // Comparing b to a sorts by last write time, newest first, so the loop below takes
                // the most recent take files.
                all.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                for (var i = 0; i < all.Count && i < take; i++)
                    found.Add(all[i]);
            } catch { }
            return found;
        }

        private static void Quote(StringBuilder sb, string path, string title, int tail) {
            try {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return;
                var fi = new FileInfo(path);
                sb.Append("\n════ ").Append(title).Append("  ·  ").Append(path)
                    .Append("  ·  ").Append(fi.Length).Append(" bytes, last written ")
                    .Append(fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture))
                    .Append(" ════\n");
                string text;
                // FileShare.ReadWrite lets a log be read while another writer still holds it open.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // The END of a log is where the fault is; the beginning is history.
                    var from = fs.Length > tail ? fs.Length - tail : 0;
                    if (from > 0) {
                        fs.Seek(from, SeekOrigin.Begin);
                        sb.Append("[the first ").Append(from).Append(" bytes of this file are NOT included — the tail follows]\n");
                    }
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        text = sr.ReadToEnd();
                }
                sb.Append(text);
                // Each quoted section ends on a newline so the next heading starts on its own
                // line.
                if (!text.EndsWith("\n"))
                    sb.Append('\n');
            } catch (Exception ex) {
                // A file that exists but cannot be read still gets a heading, with the exception
                // message in place of its text.
                sb.Append("\n════ ").Append(title).Append(" — could not be read (").Append(ex.Message).Append(") ════\n");
            }
        }

        internal static List<string> OtherLogs() {
            var list = new List<string>();
            try {
                // If ThisPc.Log throws, the loop stops, and the names added before it are kept.
                foreach (var f in new[] { "htag.log", "anno.log", "render.log", "laycanvas.log", "delta.log",
                        "table.log", "export.log", "watch.log", "switch.log" })
                    list.Add(ThisPc.Log(f));
            } catch { }
            // Each extra path has its own try, so one failure cannot drop the other. acad.err is
            // looked for in the current working directory.
            try { list.Add(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ls_callout_error.log")); } catch { }
            try { list.Add(System.IO.Path.Combine(Environment.CurrentDirectory, "acad.err")); } catch { }
            return list;
        }

        private static string Safe(string s) {
            // A null or empty machine name becomes "seat".
            if (string.IsNullOrEmpty(s))
                return "seat";
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-');
            return sb.ToString();
        }
    }
}
