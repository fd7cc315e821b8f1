using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A mute on a drawing's difference lasts as long as the difference: once a clean read no
    /// longer finds it, its mute goes from the project's mutes (the "pj_mutes" setting: entries
    /// split by commas, each its key, then its label and date after U+001F), so the same
    /// difference coming back later is seen again.
    /// </summary>
    public static class DeltaMutes
    {
        public const string SettingKey = "pj_mutes";
        private const string DeltaPrefix = "delta:";
        private static readonly string[] TagPrefixes = { "tagdis:", "tagh:", "tagwires:" };
        private const string CodePrefix = "codestyle:";

        /// <summary>Takes away the mutes the test says are gone; returns how many went.</summary>
        private static int Expire(Func<string, bool> gone)
        {
            string raw = Db.GetSetting(SettingKey) ?? "";
            var kept = new List<string>();
            int n = 0;
            foreach (string entry in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = entry.Split('\u001F')[0];
                if (!string.IsNullOrEmpty(key) && gone(key)) { n++; continue; }
                kept.Add(entry);
            }
            if (n > 0) Db.SetSetting(SettingKey, string.Join(",", kept.ToArray()));
            return n;
        }

        /// <summary>After a clean read of the drawings' differences: the Δ mutes whose finding
        /// is no longer among the keys found now.</summary>
        public static int ExpireInStore(ICollection<string> keysNow)
        {
            var now = new HashSet<string>(keysNow ?? new string[0], StringComparer.Ordinal);
            return Expire(k => k.StartsWith(DeltaPrefix, StringComparison.Ordinal) && !now.Contains(k));
        }

        /// <summary>After the tag and code checks: a tag mute goes when its drawing was examined
        /// and the finding is not present; a code-style mute when the code check ran and it is
        /// not present. With no examined drawings, no tag mute goes.</summary>
        public static int ExpireFamilyInStore(ICollection<string> present, ICollection<string> examined, bool codesRan)
        {
            var have = new HashSet<string>(present ?? new string[0], StringComparer.Ordinal);
            var paths = (examined ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).ToList();
            return Expire(k =>
            {
                if (have.Contains(k)) return false;
                if (codesRan && k.StartsWith(CodePrefix, StringComparison.Ordinal)) return true;
                foreach (string pre in TagPrefixes)
                {
                    if (!k.StartsWith(pre, StringComparison.Ordinal)) continue;
                    string rest = k.Substring(pre.Length);
                    // The drawing the key is about must have been read this time; the key goes
                    // on from its path with a '|' or ':' or ends there.
                    return paths.Any(p => rest.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                        && (rest.Length == p.Length || rest[p.Length] == '|' || rest[p.Length] == ':'));
                }
                return false;
            });
        }
    }
}
