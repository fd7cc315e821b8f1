using System;
using System.IO;

namespace LandscapeSuite.Core
{
    /// <summary>The one thing under a test host that is never allowed to possess the owner's real files.</summary>
    /// <remarks>Under any test host an access to the real profile, or to a path outside the test sandbox, FAILS HARD rather than proceeding.</remarks>
    public static class RealProfileGuard
    {
        /// <summary>The one test-only injection in this file: forces the host answer in-process. Null restores the real detection.</summary>
        internal static bool? TestForceHost { get; set; }
        /// <summary>
        /// Only a "host" verdict latches. "Not a host" is re-asked once 5 seconds have passed since
        /// it was cached.
        /// </summary>
        private static int _host;                        // 0 unknown, 1 host, 2 not a host (re-asked after 5s)
        private static DateTime _hostAt;
        private static volatile string _okPath;          // memo: the last path cleared

        /// <summary>True when a test host is driving: the process is a named test runner, or one of its loaded assemblies
        /// is xunit or the suite's own test assembly. Re-asked after 5s while not a host so a runner that finishes loading after
        /// the first ask still counts.</summary>
        public static bool UnderTestHost {
            get {
                // A forced answer wins over both the cache and detection, and is never cached.
                bool? forced = TestForceHost;
                if (forced.HasValue) return forced.Value;
                if (_host == 1) return true;                       // definite, latched
                // Within 5 seconds of a "not a host" verdict, the process and assemblies are not
                // walked again.
                if (_host == 2 && (DateTime.UtcNow - _hostAt).TotalSeconds < 5) return false;
                bool testish = false;
                try
                {
                    string name; using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess()) { name = p.ProcessName ?? ""; }
                    // The process name is tried first. The assembly walk runs only when the name
                    // is not test-like.
                    if (name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                        || name.IndexOf("LandscapeSuite.Tests", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)) testish = true;
                    if (!testish)
                        foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            string n = a.GetName().Name ?? "";
                            if (n.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(n, "LandscapeSuite.Tests", StringComparison.OrdinalIgnoreCase)) { testish = true; break; }
                        }
                }
                catch { testish = false; }                        // no verdict: not a host, unlatched, retried
                // A failed detection is cached as not a host. It is retried after the 5 seconds
                // like any other.
                _host = testish ? 1 : 2;
                _hostAt = DateTime.UtcNow;
                return testish;
            }
        }

        /// <summary>Whether a path lies under a real profile, against an EXPLICIT profile, temp and sandbox so the assertion is
        /// testable without the host. A path under the sandbox or the machine temp is never the owner's real files.</summary>
        public static bool IsRealProfilePath(string path, string profile, string temp, string sandbox)
        {
            // Without a profile to compare against, nothing is judged real.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(profile)) return false;
            string full;
            try { full = Path.GetFullPath(path); }
            catch { return false; }
            // Sandbox and temp are tested before the profile, so a temp folder lying under the
            // profile is still not real.
            if (Under(full, sandbox) || Under(full, temp)) return false;   // the host's own sandbox and the machine temp are never the owner's real files
            return Under(full, profile);
        }

        private static bool Under(string full, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // A separator is appended so that C:\a\b does not claim C:\a\bc. The folder itself,
            // with or without a trailing separator, also counts as under.
            try { string d = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar; return full.StartsWith(d, StringComparison.OrdinalIgnoreCase) || string.Equals(full.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, d, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>Whether a path lies under the current user's profile or documents folder, outside the sandbox and the machine temp.</summary>
        public static bool IsRealProfilePath(string path)
        {
            string profile = null, temp = null;
            try { profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { profile = null; }
            try { temp = Path.GetTempPath(); } catch { temp = null; }
            if (IsRealProfilePath(path, profile, temp, UserFolders.TestRoot)) return true;
            // The documents folder is tested separately, since it may not lie under the profile.
            try { string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal); if (!string.IsNullOrEmpty(docs) && IsRealProfilePath(path, docs, temp, UserFolders.TestRoot)) return true; } catch { }
            return false;
        }

        /// <summary>True when the path lies under neither the sandbox nor the machine temp. A path over the local
        /// administrative share is judged as its drive path.</summary>
        public static bool IsOutsideSandbox(string path, string temp, string sandbox)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // The path is mapped off the local share before resolving, so a share path and its
            // drive path judge alike.
            string full; try { full = Path.GetFullPath(LocalOf(path)); } catch { return true; /* what cannot be resolved cannot be shown inside the sandbox */ }
            return !Under(full, LocalOf(sandbox)) && !Under(full, LocalOf(temp));
        }

        /// <summary>A path expressed over the local administrative share as its drive path. Pure.</summary>
        internal static string LocalOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            const string Share = @"\\localhost\";
            // For example, \\localhost\c$\x\y becomes c:\x\y: the letter after the share, a colon,
            // then the rest after the '$'.
            if (path.Length > Share.Length + 2 && path.StartsWith(Share, StringComparison.OrdinalIgnoreCase) && path[Share.Length + 1] == '$')
                return path[Share.Length].ToString() + ":" + path.Substring(Share.Length + 2);
            return path;
        }

        /// <summary>Pure: a path a test host may not touch — under a real profile, or outside the sandbox and the machine temp.</summary>
        public static bool RefusedUnderTestHost(string path, string profile, string temp, string sandbox)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Either test alone refuses. An empty path is never refused.
            return IsRealProfilePath(path, profile, temp, sandbox) || IsOutsideSandbox(path, temp, sandbox);
        }

        /// <summary>The same question against the current user's folders and the process's sandbox root.</summary>
        public static bool RefusedUnderTestHost(string path)
        {
            string temp = null;
            try { temp = Path.GetTempPath(); } catch { temp = null; }
            return IsRealProfilePath(path) || IsOutsideSandbox(path, temp, UserFolders.TestRoot);
        }

        /// <summary>Throws under a test host when the path may not be touched; the last cleared path is memoised unless the host answer is forced.</summary>
        public static void Check(string path, string what)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Only the last cleared path is remembered, compared case-sensitively. A forced answer
            // bypasses the memo.
            if (string.Equals(_okPath, path, StringComparison.Ordinal) && !TestForceHost.HasValue) return;
            // Outside a test host, nothing is checked or memoised.
            if (!UnderTestHost) return;
            if (RefusedUnderTestHost(path)) throw new RealProfileRefusedException(what, path);
            // The memo is filled only after a path passes, so a refused path is checked again
            // every time.
            if (!TestForceHost.HasValue) _okPath = path;   // never cache a forced (test) answer as the real host's verdict
        }

        /// <summary>Whether the path would be refused under the current host; false when that cannot be told.</summary>
        public static bool Refuses(string path)
        {
            // Any failure while asking reads as not refused.
            try { return UnderTestHost && RefusedUnderTestHost(path); }
            catch { return false; }
        }

        /// <summary>The root is about to be resolved: under a test host with no sandbox root this fails hard.
        /// A host answer forced to false lets it pass.</summary>
        public static void CheckRootResolve()
        {
            bool? forced = TestForceHost;
            const bool NotForced = false;
            // Only a host answer forced to false returns early. A forced true still needs a
            // sandbox root.
            if (forced.GetValueOrDefault() == NotForced && forced.HasValue) return;
            // A test host with no sandbox root throws before anything is resolved.
            if (UnderTestHost && string.IsNullOrEmpty(UserFolders.TestRoot))
                throw new RealProfileRefusedException("resolving the real library (Library.txt)", "no LANDSCAPESUITE_TEST_ROOT");
        }

        /// <summary>Thrown BEFORE the first dangerous operation: a test host touching the real profile — fail hard, never proceed.</summary>
        public sealed class RealProfileRefusedException : InvalidOperationException
        {
            public RealProfileRefusedException(string what, string path)
                : base("Refused: " + what + " under a test host or seat would act on the owner's REAL files — his profile, his library or a real project (" + path + "). "
                       + "Set LANDSCAPESUITE_TEST_ROOT to a sandbox. Nothing was read, written or deleted.") { }
        }
    }
}
