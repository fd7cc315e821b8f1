using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>One suite tag's worth of evidence — its handle and the handles
    /// it points at — plus Spots: the spot on the drawing the tag stands at
    /// (empty when no coordinate was kept).</summary>
    public sealed class TwiceTag
    {
        public string Handle = "";
        public readonly List<string> Things = new List<string>();
        public string Spots = "";
    }

    /// <summary>One tagged thing as the census knows it: its key, the shape
    /// of its tag (a block, an area, or a bed), the thing's domain
    /// (soft/hard/light/furn; "" when unknown), and its display name.</summary>
    public sealed class TwiceThing
    {
        public string Key = "";
        public string Shape = "block";    // "block" | "area" | "bed"
        public string Domain = "";
        public string Name = "";
    }

    /// <summary>One line of tags pointing at the same things: the original
    /// tag, the newer copies, the things they name, and the signature of the
    /// whole set.</summary>
    public sealed class TwiceLine
    {
        public readonly List<string> Things = new List<string>();   // the censused things this line is about
        /// <remarks>Enumerated fresh on each read, so a later change to
        /// <see cref="Original"/> is always seen.</remarks>
        public IEnumerable<string> Tags { get { yield return Original; foreach (var c in Copies) yield return c; } }
        public string Sig => TagTwice.Sig(Tags);
        public string Original = "";
        public readonly List<string> Copies = new List<string>();   // everything after the original
    }

    /// <summary>
    /// The census of things the suite tagged twice — a pure model: finds the
    /// lines, words them for the drawer, and reads and writes the door names
    /// and the per-drawing keep marks.
    /// </summary>
    public static class TagTwice
    {
        public const string Producer = "tagtwice";

        /// <summary>The door key for this census's row.</summary>
        public const string Key = "tagtwice:row";

        /// <summary>The prefix every door name of this census starts with.</summary>
        public const string DoorPrefix = "tagtwice:";
        public const string ShowAct = "Show";
        /// <summary>The door's act words: Remove the Newer removes one line's
        /// newer tags; Keep Both leaves them as they are.</summary>
        public const string RemoveAct = "Remove the Newer";
        public const string KeepAct = "Keep Both";

        /// <summary>The setting the keep marks are stored in; each mark is a
        /// line's signature qualified by its drawing (<see cref="WithKeep"/>).</summary>
        public const string KeepSetting = "pj_tagtwice_keep";

        /// <summary>The tip shown beside the census.</summary>
        public const string Tip =
            "Only tags the suite made count here, and only what a tag records by handle: the plant, piece or area it was laid for, a clump's members, a bed. A bed tag ×N is one tag for its bed, never a double; two items' tags standing together are not one either; a copied tag is listed under Tags Not Made by the Suite instead.";

        /// <summary>Show's door name for the given handles.</summary>
        public static string ShowDoor(string handles) => DoorPrefix + "show:" + handles;

        /// <summary>Remove's door name for the given copies.</summary>
        public static string RemoveDoor(string copies) => DoorPrefix + "remove:" + copies;

        /// <summary>The door that removes every line's newer tags.</summary>
        public static string RemoveAllDoor => DoorPrefix + "removeall";

        public static string KeepDoor(string sig) => DoorPrefix + "keep:" + sig;
        /// <summary>The door that keeps every line of the row.</summary>
        public static string KeepAllDoor => DoorPrefix + "keepall";

        /// <summary>Reads one of this census's door names. out act: the word
        /// after the prefix; out arg: what follows the next colon, or null
        /// when there is none.</summary>
        public static bool ReadDoor(string door, out string act, out string arg)
        {
            act = null; arg = null;
            if (string.IsNullOrEmpty(door) || !door.StartsWith(DoorPrefix, StringComparison.Ordinal))
                return false;
            string rest = door.Substring(DoorPrefix.Length);
            int colon = rest.IndexOf(':');
            act = colon < 0 ? rest : rest.Substring(0, colon);
            arg = colon < 0 ? null : rest.Substring(colon + 1);
            return act.Length > 0;
        }

        /// <summary>Creation order, read from a tag's handle — AutoCAD
        /// generates handles within a drawing as an increasing sequence, so
        /// newer tags carry larger handles. An unreadable handle counts as
        /// the newest.</summary>
        public static long Age(string handle)
        {
            long n;
            // Handles are read as hex numbers; for example "1A" is 26, which is older than "2F" at
            // 47.
            return long.TryParse(handle ?? "", NumberStyles.HexNumber, Inv, out n)
                ? n : long.MaxValue;
        }

        /// <summary>
        /// The spot for a tag: the signature of its recorded set, when the
        /// set holds two or more handles and includes the tag's own;
        /// otherwise empty.
        /// </summary>
        public static string SpotsOf(string own, string recordedSet)
        {
            if (string.IsNullOrEmpty(own) || string.IsNullOrEmpty(recordedSet)) return "";
            var set = recordedSet.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // A set of one, or a set that leaves out the tag's own handle, gives no spot, so the
            // tag stands alone.
            if (set.Count < 2 || !set.Contains(own, StringComparer.OrdinalIgnoreCase)) return "";
            return Sig(set);
        }

        /// <summary>The signature of a set of tags: upper-cased, distinct,
        /// sorted and joined by ";".</summary>
        public static string Sig(IEnumerable<string> tags)
            => string.Join(";", (tags ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrEmpty(t))
                .Select(t => t.ToUpperInvariant()).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToArray());

        /// <summary>
        /// Which tag of a line's set is the original: the one recorded as it,
        /// when that one is still in the set, else the oldest by handle.
        /// </summary>
        public static string OriginalOf(IList<string> tags, string recorded)
        {
            if (tags == null || tags.Count == 0) return "";
            if (!string.IsNullOrEmpty(recorded))
                foreach (var t in tags)
                    if (string.Equals(t, recorded, StringComparison.OrdinalIgnoreCase)) return t;
            var orig = tags[0];
            // Ties go to the earlier tag in the list, since only a strictly older handle replaces
            // it.
            foreach (var t in tags) if (Age(t) < Age(orig)) orig = t;
            return orig;
        }

        /// <summary>
        /// The things two or more of the given tags point at, grouped into
        /// lines by the signature of their tags. Tags standing at the same
        /// spot count as one, named by the oldest of them. A line whose
        /// signature is in <paramref name="kept"/> is left out. Lines with
        /// the most copies come first, then those with the most things.
        /// </summary>
        public static List<TwiceLine> Find(IEnumerable<TwiceTag> tags,
            IDictionary<string, string> recorded, ICollection<string> kept)
        {
            var byThing = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var keyOrder = new List<string>();
            var canon = new Dictionary<string, string>(StringComparer.Ordinal);   // spot -> oldest tag standing there
            if (tags != null)
                foreach (var t in tags)
                    if (t != null && !string.IsNullOrEmpty(t.Handle) && !string.IsNullOrEmpty(t.Spots))
                    {
                        string first;
                        if (!canon.TryGetValue(t.Spots, out first) || Age(t.Handle) < Age(first)) canon[t.Spots] = t.Handle;
                    }
            if (tags != null)
                foreach (var t in tags)
                {
                    if (t == null || string.IsNullOrEmpty(t.Handle)) continue;
                    // Every tag with a spot was placed in canon in the first pass, so this lookup
                    // always finds it.
                    string sig = string.IsNullOrEmpty(t.Spots) ? t.Handle : canon[t.Spots];   // one word per spot
                    foreach (var key in t.Things.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        List<string> sigs;
                        if (!byThing.TryGetValue(key, out sigs)) { byThing[key] = sigs = new List<string>(); keyOrder.Add(key); }
                        // The same tag or spot word pointing at a thing twice is counted once, so
                        // one tag listing a thing twice is never a double.
                        if (!sigs.Contains(sig, StringComparer.OrdinalIgnoreCase)) sigs.Add(sig);
                    }
                }
            var lines = new Dictionary<string, TwiceLine>(StringComparer.Ordinal);
            var order = new List<TwiceLine>();
            foreach (var key in keyOrder)
            {
                var sigGroup = byThing[key];
                // A thing pointed at by only one tag or spot is not tagged twice.
                if (sigGroup.Count < 2) continue;
                string r = null;
                if (recorded != null) recorded.TryGetValue(key, out r);
                var orig = OriginalOf(sigGroup, r);
                var sig = Sig(sigGroup);
                // A kept signature is skipped before a line is made, so a user's Keep Both hides
                // every thing with that exact set of tags.
                if (kept != null && kept.Contains(sig)) continue;
                TwiceLine line;
                // Things with the same set of tags share one line; the first of them decides the
                // original and the copies.
                if (!lines.TryGetValue(sig, out line))
                {
                    line = new TwiceLine { Original = orig };
                    // Copies run oldest first, with unreadable handles last.
                    foreach (var c in sigGroup.Where(x => !string.Equals(x, orig, StringComparison.OrdinalIgnoreCase)).OrderBy(Age)) line.Copies.Add(c);
                    lines[sig] = line;
                    order.Add(line);
                }
                line.Things.Add(key);
            }
            // LINQ's ordering is stable, so lines with equal counts keep the order their first
            // things were met.
            return order.OrderByDescending(x => x.Copies.Count).ThenByDescending(x => x.Things.Count).ToList();
        }

        /// <summary>
        /// The handles judged not the suite's own: every handle whose verdict
        /// is set and is not "ours".
        /// </summary>
        public static HashSet<string> NotOurs(IEnumerable<KeyValuePair<string, string>> judged)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in judged ?? Enumerable.Empty<KeyValuePair<string, string>>())
                if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value) && kv.Value != "ours") set.Add(kv.Key);
            return set;
        }

        /// <summary>
        /// <see cref="Find"/> over the suite's own tags only: a tag in
        /// <paramref name="notOurs"/> is left out.
        /// </summary>
        public static List<TwiceLine> FindSuiteMade(IEnumerable<TwiceTag> tags,
            ICollection<string> notOurs, IDictionary<string, string> recorded,
            ICollection<string> kept)
            => Find((tags ?? Enumerable.Empty<TwiceTag>())
                        .Where(t => t != null && (notOurs == null || !notOurs.Contains(t.Handle ?? ""))),
                    recorded, kept);

        /// <summary>
        /// One thing's noun, from its domain and shape alone: soft = a plant,
        /// hard/furn = a piece, light = a fitting, an area = an area, and a
        /// bed — whatever its domain — is a bed. Unknown is just "thing".
        /// </summary>
        public static string Noun(TwiceThing t)
        {
            if (t == null) return "thing";
            if (t.Shape == "area") return "area";
            if (t.Shape == "bed") return "bed";
            switch (t.Domain ?? "")
            {
                case "soft": return "plant";
                case "light": return "fitting";
                case "furn": case "hard": return "piece";
                default: return "thing";
            }
        }

        private static string Plural(string n) => n == "thing" ? "things" : n + "s";
        private static string Title(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>A whole census's row noun: a uniform list takes its
        /// noun; a mixed list says "Things".</summary>
        public static string RowNoun(IEnumerable<TwiceThing> things)
        {
            var nouns = (things ?? Enumerable.Empty<TwiceThing>()).Select(Noun).Distinct().ToList();
            // An empty list also gives "Things", because no single noun is shared.
            return Title(Plural(nouns.Count == 1 ? nouns[0] : "thing"));
        }

        /// <summary>The record drawer's row line, the group's noun taking the
        /// count. <paramref name="rowNoun"/> comes from <see cref="RowNoun"/>.</summary>
        public static string Row(string rowNoun, int n)
            => (string.IsNullOrEmpty(rowNoun) ? "Things" : rowNoun) + " Tagged Twice · " + n.ToString(Inv) + " on this drawing";

        /// <summary>The drawer's plain summary line, in the census's own noun.
        /// <paramref name="rowNoun"/> comes from <see cref="RowNoun"/>.</summary>
        public static string What(string rowNoun, int lines, int copies)
        {
            var noun = (rowNoun ?? "Things").ToLowerInvariant();
            return (lines == 1 ? "one " + Single(noun) + " is"
                               : lines.ToString(Inv) + " " + noun + " are")
                   + " tagged twice by the suite itself — two tags made through a suite tag door (Tag One pressed"
                   + " twice, say). A copied tag is never here: it is under Tags Not Made by the Suite. Remove the Newer takes " + (copies == 1 ? "the newer tag" : "the " + copies.ToString(Inv) + " newer tags")
                   + " away and keeps the older (asks first, one Ctrl+Z); Keep Both leaves them as they are.";
        }

        // the singular of an already-plural noun, for its sentence's "one" lead.
        private static string Single(string pluralNoun)
            => pluralNoun.EndsWith("s", StringComparison.Ordinal) ? pluralNoun.Substring(0, pluralNoun.Length - 1) : pluralNoun;

        /// <summary>One line's words in the drawer: the first thing's name
        /// when it has one, else its noun; a group of things says their count
        /// and noun.</summary>
        public static string Line(IList<TwiceThing> things, int tags)
        {
            var first = things != null && things.Count > 0 ? things[0] : null;
            var name = first == null || string.IsNullOrWhiteSpace(first.Name) ? "" : first.Name.Trim();
            int nThings = things == null ? 0 : things.Count;
            if (nThings <= 1)
                return (name.Length > 0 ? name : "a " + Noun(first))
                       + " · tagged by " + tags.ToString(Inv) + " tags";
            var noun = RowNoun(things).ToLowerInvariant();
            return nThings.ToString(Inv) + " " + noun
                   + (name.Length > 0 ? " of " + name : "")
                   + " · each tagged by " + tags.ToString(Inv) + " tags";
        }

        /// <summary>
        /// The secondary column's words: how many tags the suite made for the
        /// line, and which go and which stays.
        /// </summary>
        public static string Detail(int copies)
            => copies == 1
                ? "both made by the suite; the newer goes, the older stays"
                : (copies + 1).ToString(Inv) + " made by the suite; the "
                  + copies.ToString(Inv) + " newer go, the oldest stays";

        /// <summary>
        /// The keep marks of one drawing, read from the setting value
        /// <paramref name="raw"/> (<see cref="WithKeep"/>): the drawing key
        /// is matched case-blind; other drawings' marks are not read here.
        /// </summary>
        public static HashSet<string> KeptIn(string raw, string drawingKey)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw)) return set;
            // Commas are stripped from the key here, the same way WithKeep does when writing, so a
            // path holding commas still matches.
            var prefix = (drawingKey ?? "").Replace(",", "") + "|";
            foreach (var part in raw.Split(','))
                if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && part.Length > prefix.Length)
                    set.Add(part.Substring(prefix.Length));
            return set;
        }

        /// <summary>The setting value with one drawing's mark added —
        /// deduplicated, the delimiter stripped from the key (paths can hold
        /// commas).</summary>
        public static string WithKeep(string raw, string drawingKey, string sig)
        {
            var parts = (raw ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var entry = (drawingKey ?? "").Replace(",", "") + "|" + sig;
            // Matching is case-blind, so the same drawing and signature in a different case is not
            // added twice.
            if (!parts.Contains(entry, StringComparer.OrdinalIgnoreCase)) parts.Add(entry);
            return string.Join(",", parts.ToArray());
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
