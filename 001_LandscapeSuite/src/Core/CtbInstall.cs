using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Puts the shipped .ctb files into AutoCAD's <b>Plot Styles</b> folder.  The rule is
    /// kept as a pure function so it can be tested.
    ///
    /// <list type="bullet">
    /// <item>A file missing there is copied.</item>
    /// <item>A file that still matches the hash recorded when it was last put in is
    /// replaced by the shipped version.</item>
    /// <item>A file that was changed on this PC since then, or that was never put in by
    /// us, is kept and named in <see cref="ChangedAtLoad"/>.</item>
    /// </list>
    /// </summary>
    public static class CtbInstall
    {
        public enum Verdict { NotShipped, Copy, Replace, UpToDate, Changed }

        public static readonly string[] Shipped = { "LS-Office.ctb", "LS-Presentation.ctb" };

        /// <summary>The files found changed on this PC and kept, on this load.</summary>
        public static readonly List<string> ChangedAtLoad = new List<string>();

        /// <summary>The decision, with nothing of the disk in it.</summary>
        public static Verdict Decide(string shippedHash, string destHash, string recorded)
        {
            if (string.IsNullOrEmpty(shippedHash)) return Verdict.NotShipped;
            if (string.IsNullOrEmpty(destHash))    return Verdict.Copy;

            // A file already equal to the shipped one counts as up to date even when no record
            // exists, so it is recorded as ours from then on.
            if (Same(destHash, shippedHash))       return Verdict.UpToDate;

            // Only a file that is still exactly what we put there is replaced; anything
            // else belongs to this PC and is kept.
            if (!string.IsNullOrEmpty(recorded) && Same(destHash, recorded)) return Verdict.Replace;
            return Verdict.Changed;
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>SHA-256 of a file, read with FileShare.ReadWrite so a ctb AutoCAD has
        /// open can still be read.</summary>
        public static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        /// <summary>The record of what was put in, kept as <c>file=hash</c> lines in a plain
        /// text file in this PC's cache.</summary>
        public const string RecordFile = "ctb_put.txt";

        public static Dictionary<string, string> ParseRecords(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in (text ?? "").Split('\n'))
            {
                int eq = line.IndexOf('=');
                // eq > 0 drops lines with no key; values keep everything after the first '=', and
                // a later line for the same key overwrites an earlier one.
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        static string RecordPath() { return ThisPc.Cache(RecordFile); }

        static Dictionary<string, string> ReadRecords()
        {
            try
            {
                string p = RecordPath();
                // A missing or unreadable record reads as empty, which makes every differing file
                // count as Changed and be kept.
                return ParseRecords(File.Exists(p) ? File.ReadAllText(p) : "");
            }
            catch { return ParseRecords(""); }
        }

        static void WriteRecords(Dictionary<string, string> d)
        {
            try
            {
                string p = RecordPath();
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                var lines = new List<string>();
                foreach (var kv in d) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllText(p, string.Join("\n", lines.ToArray()));
            }
            catch (Exception e)
            {
                Fault.Note("CtbInstall — the record of the CTBs put was not written", e);
            }
        }

        /// <summary>
        /// Puts the ctb files into AutoCAD's Plot Styles folder, copying or replacing each as
        /// <see cref="Decide"/> says.  Returns what was put in, or null when nothing changed.
        /// </summary>
        public static string Run()
        {
            // Cleared each run so the list names only this load's kept files.
            ChangedAtLoad.Clear();
            string dest;
            try { dest = OfficePlotStyle.AcadDir(); }
            catch { dest = null; }
            if (string.IsNullOrEmpty(dest)) return null;

            var putIn = new List<string>();
            var rec   = ReadRecords();
            foreach (string name in Shipped)
            {
                try
                {
                    string src = OfficePlotStyle.ShippedPath(name);
                    if (src == null) continue;   // not one we ship
                    string dst = Path.Combine(dest, name);

                    string shipped = Hash(src);
                    string has     = File.Exists(dst) ? Hash(dst) : null;
                    string was;
                    rec.TryGetValue(name, out was);

                    Verdict v = Decide(shipped, has, was);
                    if (v == Verdict.Copy || v == Verdict.Replace)
                    {
                        // Overwrite is true because a Replace verdict means the destination
                        // exists.
                        File.Copy(src, dst, true);
                        putIn.Add(name + (v == Verdict.Replace ? " (newer)" : ""));
                    }
                    // Changed files keep their old record so a later return to our version makes
                    // them replaceable again.
                    if (v == Verdict.Copy || v == Verdict.Replace || v == Verdict.UpToDate)
                        rec[name] = shipped;   // what is there now is ours
                    if (v == Verdict.Changed) ChangedAtLoad.Add(name);
                }
                catch (Exception e)
                {
                    Fault.Note("CtbInstall — " + name + " was not put in Plot Styles", e);
                }
            }
            // Records are written even when nothing was copied, so UpToDate files get recorded.
            WriteRecords(rec);
            // Kept files are reported only when something was also put in; otherwise the caller
            // reads ChangedAtLoad.
            if (putIn.Count == 0) return null;
            return string.Join(" and ", putIn.ToArray())
                 + " put in AutoCAD's Plot Styles (" + dest + ")"
                 + (ChangedAtLoad.Count > 0
                        ? "; " + string.Join(", ", ChangedAtLoad.ToArray())
                          + " changed on this PC, kept"
                        : "") + ".";
        }
    }
}
