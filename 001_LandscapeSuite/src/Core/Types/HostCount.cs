using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Types
{
    /// <summary>A per-package-line host count. A count's TEXT is records joined by U+001E, each
    /// record <c>key=count</c>, 0 dropped, one key once; the key is the host's item and variant
    /// joined by U+001F.</summary>
    public static class HostCount
    {
        /// <summary>The record and unit separators (control characters).</summary>
        public const char Rec = '\u001E';
        public const char Unit = '\u001F';

        /// <summary>The name a host takes when no code is known for it.</summary>
        public const string OffSchedule = "a tree off the schedule";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The key one count carries: the item and variant, separators removed and '='
        /// encoded, joined by Unit.</summary>
        public static string Key(string itemKey, string variantKey)
        {
            // Both parts are cleaned, so the key holds exactly one Unit and Split can find the
            // item and variant again.
            return Clean(itemKey) + Unit + Clean(variantKey);
        }

        static string Clean(string s)
        {
            // '=' becomes '═' because Read splits a record at its last '='. An '=' left inside a
            // key would change where the count starts.
            return (s ?? "").Replace(Rec.ToString(), "").Replace(Unit.ToString(), "").Replace("=", "═");
        }

        /// <summary>The host reference a key carries (the name, then the variant).</summary>
        public static void Split(string key, out string itemKey, out string variantKey)
        {
            string k = key ?? "";
            int i = k.IndexOf(Unit);
            // Without a Unit the whole key is the item and the variant is empty. '═' turns back
            // into '=', so a name that really holds '═' comes back as '='.
            itemKey = (i < 0 ? k : k.Substring(0, i)).Replace("═", "=");
            variantKey = (i < 0 ? "" : k.Substring(i + 1)).Replace("═", "=");
        }

        /// <summary>The records' counts in order, repeated keys added together; 0 and malformed
        /// records dropped. The LAST '=' splits key and count.</summary>
        public static List<KeyValuePair<string, long>> Read(string text)
        {
            var list = new List<KeyValuePair<string, long>>();
            if (string.IsNullOrEmpty(text))
            {
                return list;
            }
            // An empty record (e.g. from two separators in a row) has no '=' and is dropped.
            foreach (string record in text.Split(new[] { Rec }))
            {
                int x = record.LastIndexOf('=');
                long n;
                // x > 0 drops records with an empty key, such as "=3". Negative counts are kept
                // here, so Take can work with them, and only zero is dropped.
                if (x > 0 && long.TryParse(record.Substring(x + 1), NumberStyles.Integer, Inv, out n)
                         && n != 0)
                {
                    string key = record.Substring(0, x);
                    // The search is linear per record, so reading n records costs O(n²). This
                    // keeps the first-seen order of keys.
                    int i = list.FindIndex(kv => kv.Key == key);
                    if (i >= 0)
                    {
                        list[i] = new KeyValuePair<string, long>(key, list[i].Value + n);
                    }
                    else
                    {
                        list.Add(new KeyValuePair<string, long>(key, n));
                    }
                }
            }
            return list;
        }

        /// <summary>Counts (zeros and empty keys dropped) back to text, in given order.</summary>
        public static string Write(IEnumerable<KeyValuePair<string, long>> counts)
        {
            if (counts == null)
            {
                return "";
            }
            // Invariant culture makes sure a count is written as plain digits that Read can parse
            // back in any culture.
            return string.Join(Rec.ToString(),
                counts.Where(kv => kv.Value != 0 && !string.IsNullOrEmpty(kv.Key))
                      .Select(kv => kv.Key + "=" + kv.Value.ToString(Inv))
                      .ToArray<string>());
        }

        /// <summary>Adds or takes the counts of b to or from a, per key; only positive counts
        /// remain.</summary>
        public static string Add(string a, string b) { return AddSigned(a, b, 1); }
        public static string Take(string a, string b) { return AddSigned(a, b, -1); }

        static string AddSigned(string a, string b, int sign)
        {
            // An empty b returns a unchanged, not rewritten. Zero or non-positive records in a are
            // kept as they stand, where any other call drops them.
            if (string.IsNullOrEmpty(b))
            {
                return a ?? "";
            }
            var list = Read(a);
            foreach (KeyValuePair<string, long> kv in Read(b))
            {
                int i = list.FindIndex(x => x.Key == kv.Key);
                // With sign -1 a key missing from a starts at 0 and goes negative, so line 116
                // drops it. Taking more than exists clears the key and never leaves a debt. For
                // example, "k=2" minus "k=5" gives "".
                long v = (i >= 0 ? list[i].Value : 0) + sign * kv.Value;
                if (i >= 0)
                {
                    list[i] = new KeyValuePair<string, long>(kv.Key, v);
                }
                else
                {
                    list.Add(new KeyValuePair<string, long>(kv.Key, v));
                }
            }
            return Write(list.Where(kv => kv.Value > 0));
        }

        /// <summary>One host under its key, where there is one — or the text unchanged.</summary>
        public static string One(string text, string hostKey)
        {
            // hostKey is used as it is, so it should already come from Key. An '=' or Rec inside
            // it would split into other records.
            return string.IsNullOrEmpty(hostKey) ? (text ?? "") : Add(text, hostKey + "=1");
        }

        /// <summary>The "Round …" line: the text's positive counts grouped by code (case-insensitive),
        /// <see cref="OffSchedule"/> where no code is known; descending count, off-schedule after
        /// the named ones, then by name. The empty string when the text holds none.</summary>
        public static string Line(string text, System.Func<string, string> codeOf)
        {
            var byCode = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var seen = new List<string>();
            foreach (KeyValuePair<string, long> kv in Read(text))
            {
                if (kv.Value <= 0)
                {
                    continue;
                }
                string name = null;
                try
                {
                    // If codeOf throws or returns blank, the count goes under OffSchedule rather
                    // than failing the whole line.
                    name = codeOf == null ? null : codeOf(kv.Key);
                }
                catch
                {
                    name = null;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = OffSchedule;
                }
                // The name is trimmed and grouped without regard to case, so "Ac" and "ac " count
                // together. The first spelling seen is the one shown.
                name = name.Trim();
                long have;
                if (byCode.TryGetValue(name, out have))
                {
                    byCode[name] = have + kv.Value;
                }
                else
                {
                    byCode[name] = kv.Value;
                    seen.Add(name);
                }
            }
            if (byCode.Count == 0)
            {
                return "";
            }
            // The OffSchedule tiebreak only applies when counts are equal. A larger off-schedule
            // count still comes first. For example, {Ac:3, off:3, Bp:5} gives "Bp ×5, Ac ×3, a
            // tree off the schedule ×3".
            var parts = seen.OrderByDescending(c => byCode[c])
                            .ThenBy(c => c == OffSchedule ? 1 : 0).ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
                            .Select(c => c + " ×" + byCode[c].ToString(Inv)).ToArray();
            // The line ends with a tab.
            return "Round " + string.Join(", ", parts) + "\t";
        }
    }
}
