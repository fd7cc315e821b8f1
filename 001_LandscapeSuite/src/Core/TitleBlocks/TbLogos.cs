using System;
using System.IO;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    // A party's logo is an ordinary picture, kept with the job's files. Its path
    // is looked up only when a title block asks for it.
    public static class TbLogos
    {
        // One key per party-role slug — pj_party_logo_client, pj_party_logo_consultant.
        public const string KeyPrefix = "pj_party_logo_";
        /// <summary>
        /// The match is case-insensitive and runs after forward slashes become backslashes, so
        /// "items/logos/a.png" counts as stored.
        /// </summary>
        private const string Stored = "Items\\Logos\\";

        // Tests stand in for the stored setting and the job-file directory, since
        // a headless test has no live project to read.
        public static Func<string, string> ReadForTests;
        /// <summary>
        /// Both hooks are static and shared; a test that sets one must clear it, or later calls
        /// keep reading from it.
        /// </summary>
        public static Func<string, string> ItemsDirForTests;

        // "Consultant" → "consultant", "Civil Engineer" → "civilengineer" — only
        // letters and digits are kept; an empty result becomes "party".
        public static string Slug(string role)
        {
            var sb = new System.Text.StringBuilder();
            string t = (role ?? "").ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.Length == 0 ? "party" : sb.ToString();
        }

        public static string Key(string role) { return KeyPrefix + Slug(role); }

        // The absolute path for a stored value. A value under Items\Logos\ is
        // relative to the job's items directory; any other value comes back
        // untouched.
        public static string Resolve(string projectId, string logo)
        {
            if (string.IsNullOrWhiteSpace(logo)) return null;
            string stored = logo.Trim().Replace('/', '\\');
            if (!stored.StartsWith(Stored, StringComparison.OrdinalIgnoreCase))
                return logo.Trim();
            string dir = ItemsDirForTests != null ? ItemsDirForTests(projectId) : Db.JobItemsDirOf(projectId);
            // The "Items\" head is dropped before joining, since the items directory already
            // stands for it: "Items\Logos\a.png" becomes dir + "Logos\a.png". No directory means
            // no path.
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, stored.Substring("Items\\".Length));
        }

        // The path of a party's image, or null when there is none — or when the
        // file is gone. Never throws.
        public static string Of(string projectId, string role)
        {
            try
            {
                string v; string pid = projectId;
                if (ReadForTests != null) v = ReadForTests(Key(role));
                else
                {
                    var p = Db.GetCurrentProject();
                    // A project id that names another project than the open one gives no logo,
                    // rather than reading the open project's setting.
                    if (p == null || (!string.IsNullOrEmpty(projectId) && p.Id != projectId)) return null;
                    pid = p.Id;
                    v = Db.GetSetting(Key(role));
                }
                string path = Resolve(pid, v);
                // A stored path whose file has been moved or deleted reads as no logo.
                return path != null && File.Exists(path) ? path : null;
            }
            catch (Exception ex) { Fault.Note("TbLogos.Of", ex); return null; }
        }
    }
}
