using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Types
{
    /// <summary>The markings FOLLOW their type's words through an item edit: for each key
    /// kept through the edit whose words changed, the code and rate move from the old words
    /// to the new through MoveVariantAncillary.</summary>
    public static class TypeKeyMove
    {
        /// <summary>
        /// Returns (old words, new words) pairs for keys present both before and after whose words
        /// differ by ordinal comparison. Keys that were added or removed produce no move.
        /// </summary>
        public static List<KeyValuePair<string, string>> Changed(
            IEnumerable<KeyValuePair<string, string>> before,
            IEnumerable<KeyValuePair<string, string>> after)
        {
            var outp = new List<KeyValuePair<string, string>>();
            if (before == null || after == null) return outp;
            // key -> the words it has after the edit (the first row under a key wins)
            var words = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in after)
                if (!string.IsNullOrEmpty(a.Key) && !words.ContainsKey(a.Key)) words[a.Key] = a.Value ?? "";
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in before)
            {
                string now;
                // Only the first row under a repeated key counts, matching the first-wins rule for
                // the after-edit words.
                if (string.IsNullOrEmpty(b.Key) || !seen.Add(b.Key) || !words.TryGetValue(b.Key, out now)) continue;
                string old = b.Value ?? "";
                if (!string.Equals(old, now, StringComparison.Ordinal)) outp.Add(new KeyValuePair<string, string>(old, now));
            }
            return outp;
        }

        public static int Apply(string itemId, string itemName, IEnumerable<KeyValuePair<string, string>> moves)
        {
            if (string.IsNullOrEmpty(itemId) || moves == null) return 0;
            int n = 0;
            foreach (var m in moves)
            {
                // Each move is tried on its own. A failed move is noted and skipped, so it does
                // not stop later moves, and the returned count includes only the moves that
                // succeeded.
                try
                {
                    LandscapeSuite.Data.Db.MoveVariantAncillary(itemId, itemName ?? "", m.Key ?? "", m.Value ?? "", false);
                    n++;
                }
                catch (Exception ex) { Fault.Note("TypeKeyMove.Apply — " + (itemName ?? itemId) + ": the code and rate of '" + m.Key + "' did not follow its new words", ex); }
            }
            // The count map is refreshed once, and only if something moved. A failure during the
            // refresh is swallowed, so the moves already made still count.
            if (n > 0) try { CountEngine.VariantMapChanged(); } catch { }
            return n;
        }

        public static int Apply(string itemId, string itemName, string oldKey, string newKey)
        {
            // Equal keys mean there is nothing to move, so the call returns 0 without reaching the
            // database.
            if (string.Equals(oldKey ?? "", newKey ?? "", StringComparison.Ordinal)) return 0;
            return Apply(itemId, itemName, new[] { new KeyValuePair<string, string>(oldKey ?? "", newKey ?? "") });
        }
    }
}
