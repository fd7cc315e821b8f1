using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.SiteUse
{
    // The drawn record of usages: tag values of the form "US:id,id,...".
    //
    // Several usages on one thing are written as comma-separated ids,
    // spread over several tags when one would grow too long.
    public static class UsageTag
    {
        /// <summary>
        /// Compared ordinally and case-sensitively, so "us:" is not a usage tag.
        /// </summary>
        public const string Prefix = "US:";

        // The length of one tag value, kept well inside AutoCAD's 255.
        private const int MaxChars = 240;

        public static bool Is(string value)
        {
            // A null value is never a usage tag.
            return value != null && value.StartsWith(Prefix, StringComparison.Ordinal);
        }

        // Writes of 1..many tags covering the ids: each chunk fills up to
        // MaxChars, so a list that outgrows one tag spills into the next.
        // An empty list gives no tags.
        public static List<string> Encode(IEnumerable<string> ids)
        {
            // A single id longer than the limit still goes into a chunk of its own, so one chunk
            // can go past MaxChars.
            var chunks = new List<string>();
            var clean = Clean(ids);
            string cur = "";
            foreach (string id in clean)
            {
                string sep = cur.Length == 0 ? id : "," + id;
                // With 32-character ids and a 3-character prefix, seven ids fill 3 + 32 + 6 × 33 =
                // 233 characters; an eighth would reach 266, so it starts the next tag.
                if (Prefix.Length + cur.Length + sep.Length > MaxChars && cur.Length > 0)
                {
                    chunks.Add(Prefix + cur);
                    cur = id;
                }
                else cur += sep;
            }
            // An empty list leaves cur empty, so no tag is written.
            if (cur.Length > 0) chunks.Add(Prefix + cur);
            return chunks;
        }

        // Every id on any tag of this list, each once (empty when none).
        public static List<string> Decode(IEnumerable<string> values)
        {
            var ids = new List<string>();
            foreach (var v in values ?? new List<string>())
            {
                // Values that are not usage tags are skipped, so foreign tags are ignored.
                if (!Is(v)) continue;
                foreach (string part in v.Substring(Prefix.Length).Split(','))
                {
                    string id = part.Trim();
                    // The first occurrence sets the order; repeats across tags are dropped.
                    if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
                }
            }
            return ids;
        }

        // The list minus every US: tag, plus tags covering the ids, so the
        // other values stay untouched.
        public static List<string> Replace(IEnumerable<string> values, IEnumerable<string> ids)
        {
            // A null list is read as empty.
            var keep = new List<string>(values ?? new List<string>());
            // Every old usage tag is removed first, so the stored ids exactly match the new list;
            // an empty id list removes all usage tags.
            keep.RemoveAll(v => Is(v));
            keep.AddRange(Encode(ids));
            return keep;
        }

        // Trims each id, drops commas, empties and repeats.
        private static List<string> Clean(IEnumerable<string> ids)
        {
            var o = new List<string>();
            foreach (string raw in ids ?? new List<string>())
            {
                // Commas are stripped because they would split one id into two when decoded.
                string t = (raw ?? "").Trim().Replace(",", "");
                if (t.Length > 0 && !o.Contains(t)) o.Add(t);
            }
            return o;
        }
    }
}
