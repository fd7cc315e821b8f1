using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace LandscapeSuite.Core
{
    /// <summary>The running build's own opinion of when it was made — one sortable
    ///   string per build, baked at compile time.</summary>
    public static class BuildMark
    {
        /// <summary>The AssemblyMetadataAttribute key name.</summary>
        public const string MetaKey = "build_mark";

        public const string VersionKey = "file_version_build";

        private static string _this;

        /// <summary>Override hook for tests.</summary>
        internal static string Override { get; set; }

        /// <summary>This build's own mark — from its AssemblyMetadata when present,
        ///   else the file time.</summary>
        public static string This
        {
            get
            {
                var o = Override;
                if (!string.IsNullOrEmpty(o)) return o;
                // Cached after the first read, so later attribute or file changes are not seen in
                // this process.
                if (_this != null) return _this;
                string got = null;
                try
                {
                    foreach (var a in typeof(BuildMark).Assembly.GetCustomAttributes(
                                 typeof(AssemblyMetadataAttribute), false))
                    {
                        var m = (AssemblyMetadataAttribute)a;
                        // The key read here is "LsBuildMark", not MetaKey; the value is Unix
                        // seconds turned to a UTC mark.
                        if (m.Key == "LsBuildMark" && !string.IsNullOrEmpty(m.Value)) got = FromUnix(m.Value);
                    }
                }
                catch { got = null; }
                if (string.IsNullOrEmpty(got))
                    try { got = System.IO.File.GetLastWriteTimeUtc(typeof(BuildMark).Assembly.Location)
                        .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture); }
                    catch { got = "00000000000000"; }
                _this = got;
                return got;
            }
        }

        /// <summary>The un-overridden mark, for write paths.</summary>
        internal static string Real
        {
            // Override is cleared only for the read and restored even if This throws.
            get { var o = Override; Override = null; try { return This; } finally { Override = o; } }
        }

        /// <summary>Unix seconds (UTC) as the <code>yyyyMMddHHmmss</code> string —
        ///   null when the value is absent, not a number, or not positive.</summary>
        internal static string FromUnix(string seconds)
        {
            long s;
            if (!long.TryParse((seconds ?? "").Trim(), NumberStyles.Integer,
                               CultureInfo.InvariantCulture, out s) || s <= 0) return null;
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            epoch = epoch.AddSeconds(s);
            // 86400 seconds gives "19700102000000".
            return epoch.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        internal static string DaysBefore(string mark, int days)
        {
            DateTime d;
            // AssumeUniversal with AdjustToUniversal keeps the parsed mark in UTC, so subtracting
            // days does not shift by the local offset.
            if (!DateTime.TryParseExact(mark ?? "", "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out d))
                d = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return d.AddDays(-days).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>True when a's mark is strictly newer than b's.</summary>
        /// <remarks>Fixed-width UTC strings sort correctly under ordinal comparison.</remarks>
        public static bool Newer(string a, string b)
        {
            // Only fixed-width marks order correctly; an empty or null mark sorts oldest.
            return string.CompareOrdinal(Norm(a), Norm(b)) > 0;
        }

        private static string Norm(string m)
        {
            return string.IsNullOrEmpty(m) ? "" : m.Trim();
        }

        public static string Words(string mark)
        {
            DateTime d;
            if (!string.IsNullOrEmpty(mark) && DateTime.TryParseExact(mark.Trim(), "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out d))
                return "the build of " + d.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
            return "an unknown build";
        }

        /// <summary>The refusal shown when a project was last saved by a newer build.</summary>
        public static string OlderSentence(string code, string homeMark)
        {
            return (string.IsNullOrEmpty(code) ? "This project" : code) + " was last saved by a newer " + Brand.Product + " (" + Words(homeMark) + "; this PC runs " + Words(This) + "), so this PC reads it only: nothing done here is written to the project. Close AutoCAD and the newer build installs.";
        }

        /// <summary>The question asked before this build raises a project's own mark.</summary>
        public static string RaiseQuestion(string code, string homeMark)
        {
            return "Saving " + (string.IsNullOrEmpty(code) ? "this project" : code) + " with " + Words(This) + " means every seat still on " + Words(homeMark) + " (or older) reads it only until it installs this one.";
        }

        /// <summary>The one question a raise may become, posed by the host.</summary>
        public static Func<string, string, bool> AskRaise;

        private static readonly Dictionary<string, bool> _answered = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly object Gate = new object();

        /// <summary>True when this build may write a project whose own mark is older; the
        ///   question is asked at most once per (project, home mark, this mark) for the life
        ///   of the process.</summary>
        public static bool MayRaise(string pid, string code, string homeMark, bool mayAsk)
        {
            // An empty home mark, or one this build is not strictly newer than, needs no question.
            if (!Newer(This, homeMark) || string.IsNullOrEmpty(Norm(homeMark))) return true;    // not a raise at all
            // This is in the key so a different build asks again for the same project.
            string key = pid + "|" + Norm(homeMark) + "|" + This;
            lock (Gate) { bool hit; if (_answered.TryGetValue(key, out hit)) return hit; }
            var ask = AskRaise;
            // With no host to ask, the raise is allowed.
            if (ask == null) return true;
            // When asking is not allowed the refusal is not remembered, so a later call that may
            // ask still asks.
            if (!mayAsk) return false;
            bool yes;
            try { yes = ask(code, homeMark); }
            catch (Exception ex) { Fault.Note("BuildMark.MayRaise — the question was not asked; Not Now", ex); yes = false; }
            // Two callers may both ask before either stores; the last answer stored wins.
            lock (Gate) { _answered[key] = yes; }
            return yes;
        }

        /// <summary>Clears the per-process ask memory.</summary>
        internal static void ForgetAnswers()
        {
            lock (Gate) { _answered.Clear(); }
        }
    }
}
