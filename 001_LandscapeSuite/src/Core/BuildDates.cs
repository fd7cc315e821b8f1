using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LandscapeSuite.Core
{
    /// <summary>One build's installed binary: its name, when it was placed, whether it is
    ///   older than the newest, and whether it is the one running.</summary>
    public sealed class BuildDate
    {
        public string Name;
        public DateTime? When;
        public bool Old;
        public bool Loaded;
    }

    /// <summary>The moment each build of this product's binaries was placed under the
    ///   Contents tree next to the one running.</summary>
    public static class BuildDates
    {
        /// <summary>The builds this product ships, in display order.</summary>
        public static readonly string[] Names = { "net48", "net8", "net10" };

        /// <summary>How close two builds' moments may be and still read as installed
        ///   together.</summary>
        public static readonly TimeSpan Slack = TimeSpan.FromHours(1);

        /// <summary>The Contents directory a DLL's directory stands in — its parent when
        ///   that is named "Contents" — or null.</summary>
        public static string ContentsOf(string dllDir)
        {
            if (string.IsNullOrEmpty(dllDir)) return null;
            try
            {
                // Trailing separators are trimmed so "…\Contents\net48\" still yields its parent.
                var parent = Path.GetDirectoryName(dllDir.TrimEnd('\\', '/'));
                if (string.IsNullOrEmpty(parent)) return null;
                return string.Equals(Path.GetFileName(parent), "Contents",
                                     StringComparison.OrdinalIgnoreCase) ? parent : null;
            }
            catch { return null; }
        }

        /// <summary>Each build's Contents\<build>\LandscapeSuite.dll last-write time,
        ///   and whether that build is the loaded one. Never throws.</summary>
        public static List<BuildDate> Read(string contents, string loadedName)
        {
            var res = new List<BuildDate>();
            foreach (var n in Names)
            {
                DateTime? when = null;
                try
                {
                    var dll = Path.Combine(contents ?? "", n, "LandscapeSuite.dll");
                    // Builds whose binary is absent or unreadable keep a null When and show as
                    // missing.
                    if (!string.IsNullOrEmpty(contents) && File.Exists(dll))
                        when = File.GetLastWriteTime(dll);
                }
                catch { when = null; }
                res.Add(new BuildDate { Name = n, When = when,
                    Loaded = string.Equals(n, loadedName, StringComparison.OrdinalIgnoreCase) });
            }
            Mark(res);
            return res;
        }

        /// <summary>Sets each build's Old from its own When against the newest installed
        ///   one.</summary>
        public static void Mark(List<BuildDate> builds)
        {
            DateTime? newest = null;
            foreach (var b in builds)
                if (b.When != null && (newest == null || b.When.Value > newest.Value)) newest = b.When;
            foreach (var b in builds)
                b.Old = b.When != null && newest != null && (newest.Value - b.When.Value) > Slack;
        }

        /// <summary>One build's word for the panel ("5 Aug 09:55"), or "missing" when
        ///   its binary is not there.</summary>
        public static string Word(BuildDate b)
        {
            return b != null && b.When != null ? b.When.Value.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) : "missing";
        }

        /// <summary>The footer's small line: "built together", or the stale and missing
        ///   tallies.</summary>
        public static string Sub(List<BuildDate> builds)
        {
            int stale = 0, missing = 0;
            foreach (var b in builds)
            {
                if (b.Old) stale++;
                // A missing build counts only as missing, never as stale, since Old needs a When.
                if (b.When == null) missing++;
            }
            if (stale == 0 && missing == 0) return "built together";
            var parts = new List<string>();
            if (stale > 0) parts.Add(stale + " from an earlier install");
            if (missing > 0) parts.Add(missing + " missing");
            // One stale and two missing read "1 from an earlier install · 2 missing".
            return string.Join(" · ", parts);
        }
    }
}
