using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Access
{
    /// <summary>One access feature's length of access material, read back out of its Xdata
    /// words for billing.</summary>
    public static class AccessCount
    {
        /// <summary>The kinds of length a feature can bill.</summary>
        public const string Nosing = "nosing";
        public const string Riser = "riser";
        public const string Tread = "tread";
        public const string Rail = "rail";
        public const string Upstand = "upstand";

        // Which part of a feature a length sits on.
        public const string NosingPart = "nosing";
        public const string UpstandPart = "upstand";

        /// <summary>The role the length is spent in, for the upstand.</summary>
        public const string UpstandRole = "upstand";

        /// <summary>What every tally word starts with.</summary>
        public const string WordPrefix = "CT:";

        /// <summary>
        /// A control character is used as the separator so kinds, parts and locators cannot contain
        /// it by accident.
        /// </summary>
        private const char Sep = '\u0002';

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Adds one tally: kind, the part it sits on, its catalogue locator, then
        /// the length. A locator must be an item id and a variant joined by a bar.</summary>
        public static void Add(List<Tally> into, string itemKey, string part, string kind, double mm)
        {
            // Zero, negative and NaN lengths are dropped; !(mm > 0) also rejects NaN.
            if (into == null || !(mm > 0.0)) return;
            itemKey = (itemKey ?? "").Trim();
            if (itemKey.Length == 0 && string.IsNullOrEmpty(part)) return;
            // A locator needs a bar with a non-empty item id in front of it, as in "id|variant".
            if (itemKey.Length > 0 && itemKey.IndexOf('|') <= 0) return;

            // A tally that names an item keeps no part of its own.
            into.Add(new Tally { Kind = kind ?? "", Part = itemKey.Length > 0 ? "" : (part ?? ""),
                ItemKey = itemKey, Mm = mm });
        }

        /// <summary>Joins a catalogue locator to each tally. A tally that already names an
        /// item keeps what it names; the rest take the flight's.</summary>
        public static List<Tally> WithFlight(IEnumerable<Tally> tallies, string flightKey)
        {
            var list = new List<Tally>();
            if (tallies == null) return list;
            foreach (Tally t in tallies)
            {
                // A tally with its own item keeps it; the rest take the flight's key. Any tally
                // still without a valid locator is dropped.
                string key = !string.IsNullOrEmpty(t.ItemKey) ? t.ItemKey : (flightKey ?? "");
                // A locator is the item id then the variant, joined by a bar. A line that
                // bills nothing does not belong on the counter.
                if (key.IndexOf('|') > 0)
                    list.Add(new Tally { Kind = t.Kind, Part = t.Part, ItemKey = key, Mm = t.Mm });
            }
            return list;
        }

        /// <summary>One word per tally, for the Xdata list: the kind, the part, the
        /// catalogue locator and the length.</summary>
        public static List<string> Words(IEnumerable<Tally> tallies)
        {
            var words = new List<string>();
            if (tallies == null) return words;
            foreach (Tally t in tallies)
                words.Add(WordPrefix + t.Kind + Sep + t.Part + Sep + t.ItemKey
                    + Sep + Math.Round(t.Mm, 3).ToString("R", Inv));
            return words;
        }

        /// <summary>The tallies a word set carries, in the order they were written.</summary>
        public static List<Tally> Parse(IEnumerable<string> words)
        {
            var list = new List<Tally>();
            if (words == null) return list;
            foreach (string w in words)
            {
                if (w == null || !w.StartsWith(WordPrefix, StringComparison.Ordinal)) continue;
                string[] f = w.Substring(WordPrefix.Length).Split(Sep);
                // Words with fewer than four fields are skipped; fields past the fourth are
                // ignored.
                if (f.Length < 4) continue;
                if (!double.TryParse(f[3], NumberStyles.Float, Inv, out double mm)) continue;
                if (mm > 0.0) list.Add(new Tally { Kind = f[0], Part = f[1], ItemKey = f[2], Mm = mm });
            }
            return list;
        }

        /// <summary>The length of one kind, summed.</summary>
        public static double Mm(IEnumerable<Tally> tallies, string kind)
        {
            return tallies == null ? 0.0 : tallies.Where(t => t.Kind == kind).Sum(t => t.Mm);
        }

        /// <summary>The display word for a part.</summary>
        public static string PartWord(string part)
        {
            return part == NosingPart ? "Nosing" : part == UpstandPart ? "Upstand" : "";
        }

        public sealed class Tally
        {
            public string Kind = "";

            /// <summary>Which part of the feature the length sits on, when there is more than
            /// one to ask about. Empty when it does not matter.</summary>
            public string Part = "";

            /// <summary>What the feature was drawn from, as a locator — empty when it drew
            /// nothing.</summary>
            public string ItemKey = "";

            public double Mm;

            public string ItemId
            {
                // Text before the first bar; empty when there is no item id.
                get { int i = (ItemKey ?? "").IndexOf('|'); return i > 0 ? ItemKey.Substring(0, i) : ""; }
            }

            public string VariantKey
            {
                // Everything after the first bar, so a variant may itself hold bars.
                get { int i = (ItemKey ?? "").IndexOf('|'); return i > 0 ? ItemKey.Substring(i + 1) : ""; }
            }
        }
    }
}
