using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Items that share one hatch. A sunken fountain, a pond and a reflecting
    /// pool that all use the same fill cannot be told apart on the plan or in
    /// the legend. This gathers the items whose hatches draw the same picture
    /// and raises one informational finding per group, with a door to show the
    /// items and a door to pick a different hatch.
    /// "Same hatch" compares the PICTURE (pattern, scale and angle of every
    /// slot), not just the patterns' names.
    /// Pure: nothing here touches the drawing. The caller gathers the wearers
    /// and hands them over.
    /// </summary>
    public static class SharedHatchHealth
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The Problem.Producer word of this rule.</summary>
        public const string Producer = "sharedhatch";

        /// <summary>The prefix of every key and door this rule writes.</summary>
        public const string KeyHead = "sharedhatch:";
        /// <summary>Opens the Pick a Hatch dialog.</summary>
        public const string DoorPick = "sharedhatch:pick:";
        /// <summary>Shows the items that wear the hatch.</summary>
        public const string DoorShow = "sharedhatch:show:";

        public const string Subject = "Items Wearing One Hatch";
        /// <summary>The deliberate hatch edit the FixDoor names.</summary>
        public const string PickWord = "Change Its Hatch…";
        public const string ShowWord = "Show";

        /// <summary>
        /// The finding's sentence: which items look the same and which hatch
        /// they wear.
        /// </summary>
        public static string Line(IList<Wearer> wearers, string patternNames)
        {
            // Fewer than two wearers make no finding, so an empty string is returned instead of a
            // sentence.
            if (wearers == null || wearers.Count < 2) return "";
            string who = Names(wearers.Select(w => w.Who).ToList());
            string head;
            if (wearers.Count == 2)
            {
                string a = wearers[0].Kind ?? "", b = wearers[1].Kind ?? "";
                // Kinds that differ are compared ignoring case, and only the first is capitalised:
                // "A pond and a fountain look the same on the plan".
                head = a.Length > 0 && b.Length > 0 && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                    ? Cap(a) + " and " + b + " look the same on the plan"
                    : (a.Length > 0 && b.Length > 0 ? "Two " + a.Substring(a.IndexOf(' ') + 1) + " items look the same on the plan" : "Two items look the same on the plan");
                return head + ": " + who + " both wear " + patternNames;
            }
            head = Cap(CountWord(wearers.Count)) + " items look the same on the plan";
            return head + ": " + who + " all wear " + patternNames;
        }

        /// <summary>
        /// What the picker says above its list of items that look identical.
        /// </summary>
        public static string Head(int n)
        {
            // Math.Max keeps the sentence plural even for n below 2.
            return "On the plan and in the legend these " + CountWord(Math.Max(2, n)) + " look identical. "
                 + "Which one takes a new hatch?";
        }

        /// <summary>
        /// A number as a word for 2..10; beyond that the figures carry it.
        /// </summary>
        public static string CountWord(int n)
        {
            switch (n)
            {
                case 2: return "two";
                case 3: return "three";
                case 4: return "four";
                case 5: return "five";
                case 6: return "six";
                case 7: return "seven";
                case 8: return "eight";
                case 9: return "nine";
                case 10: return "ten";
                // Numbers outside 2..10, including 0, 1 and negatives, print as figures in the
                // invariant culture.
                default: return n.ToString(Inv);
            }
        }

        private static string Cap(string s)
        {
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// The rule's word for a kind of shelf; a flight reads as "a ramp" or
        /// "a flight of steps" by its sort.
        /// </summary>
        public static string KindWord(string shelfName, string hardKind, string flightSort)
        {
            // Flights are named by their sort alone, and the shelf name is ignored. Any sort other
            // than "Ramp" reads as steps.
            if (HardKind.Norm(hardKind) == "Flights")
                return string.Equals(flightSort, "Ramp", StringComparison.OrdinalIgnoreCase)
                    ? "a ramp" : "a flight of steps";
            return KindWord(shelfName);
        }

        /// <summary>
        /// The one word for a kind of shelf — "steps", "seasonal" and "palm-like"
        /// get their own phrases; anything else is a plural noun, singularised
        /// crudely, with its article.
        /// </summary>
        public static string KindWord(string shelfName)
        {
            string id = (shelfName ?? "").Trim();
            if (id.Length == 0) return "";
            switch (id.ToLowerInvariant())
            {
                case "steps": return "a flight of steps";
                case "seasonal": return "a seasonal plant";
                case "palm-like": return "a palm-like plant";
                case "lawn": return "a lawn";
                case "groundcover": case "groundcovers": return "a groundcover";
            }
            string s = id.ToLowerInvariant();
            // Crude singularising: "Shrubs" gives "shrub", "Berries" gives "berry", "Hedges" gives
            // "hedge" and "Benches" gives "bench". Words ending in "ss" keep their s. The length
            // guards stop a bare "s" or "ies" from becoming empty before s[0] is read.
            if (s.EndsWith("ies") && s.Length > 3) s = s.Substring(0, s.Length - 3) + "y";
            else if ((s.EndsWith("ches") || s.EndsWith("shes") || s.EndsWith("xes") || s.EndsWith("sses")) && s.Length > 4) s = s.Substring(0, s.Length - 2);
            else if (s.EndsWith("s") && !s.EndsWith("ss") && s.Length > 2) s = s.Substring(0, s.Length - 1);
            // The article looks only at the first letter, so "unit" reads "an unit" and "hour"
            // reads "a hour".
            return ("aeiou".IndexOf(s[0]) >= 0 ? "an " : "a ") + s;
        }

        /// <summary>
        /// "A", "A and B", "A, B and C" — a list with its commas in the right
        /// place.
        /// </summary>
        public static string Names(IList<string> names)
        {
            if (names == null || names.Count == 0) return "";
            if (names.Count == 1) return names[0];
            // There is no Oxford comma: "A, B and C". Null entries in the list print as empty.
            return string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        /// <summary>
        /// A plain rotation into 0..360; a full turn reads as 0. NaN/Infinity
        /// read as no turn rather than print as such.
        /// </summary>
        private static double Turn(double deg)
        {
            if (double.IsNaN(deg) || double.IsInfinity(deg)) return 0;
            // C# % keeps the sign of the dividend, so -90 % 360 is -90; the next line lifts it to
            // 270.
            double t = deg % 360.0;
            if (t < 0) t += 360.0;
            // This catches values like 359.996, which would otherwise print as "360" under "0.##".
            // Example: -0.004 % 360 is -0.004, plus 360 is 359.996, which reads as 0.
            return Math.Abs(t - 360.0) < 0.005 ? 0.0 : t;
        }

        /// <summary>
        /// The picture as ONE comparable string — the GROUPING KEY. Two shelves
        /// whose slots draw the same pattern at different scales, or turned
        /// differently, look different on the plan, so scale and angle are part
        /// of it.
        /// </summary>
        public static string Signature(IEnumerable<Slot> slots)
        {
            var parts = new List<string>();
            foreach (Slot s in slots ?? Enumerable.Empty<Slot>())
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Pattern)) continue;
                parts.Add(s.Pattern.Trim().ToUpperInvariant()
                    + "@" + Num(s.Scale > 0 ? s.Scale : 1, "0.####")
                    + "@" + Num(Turn(s.Angle), "0.##"));
            }
            return string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// The words of a picture for a sentence — "NATIVE GRASS × 0.64 at 90°",
        /// with no angle said when there is no turn.
        /// </summary>
        public static string Words(IEnumerable<Slot> slots)
        {
            var parts = new List<string>();
            foreach (Slot s in slots ?? Enumerable.Empty<Slot>())
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Pattern)) continue;
                double deg = Turn(s.Angle);
                parts.Add(s.Pattern.Trim().ToUpperInvariant()
                    + " × " + Num(s.Scale > 0 ? s.Scale : 1, "0.####")
                    + (Math.Abs(deg) > 0.005 ? " at " + Num(deg, "0.##") + "°" : ""));
            }
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>
        /// The picture as pattern NAMES — what a row's subject and its sentence
        /// show.
        /// </summary>
        public static string PatternNames(IEnumerable<Slot> slots)
        {
            var parts = new List<string>();
            foreach (Slot s in slots ?? Enumerable.Empty<Slot>())
            {
                if (s != null && !string.IsNullOrWhiteSpace(s.Pattern)) parts.Add(s.Pattern.Trim().ToUpperInvariant());
            }
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>
        /// The whole picture in words for a row's DETAIL line — every pattern
        /// with its scale and turn.
        /// </summary>
        public static string Detail(IEnumerable<Slot> slots)
        {
            var parts = new List<string>();
            foreach (Slot s in slots ?? Enumerable.Empty<Slot>())
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Pattern)) continue;
                parts.Add(s.Pattern.Trim().ToUpperInvariant()
                    + " at scale " + Num(s.Scale > 0 ? s.Scale : 1, "0.####")
                    + ", " + Num(Turn(s.Angle), "0.##") + "°");
            }
            return string.Join(" + ", parts.ToArray());
        }

        private static string Num(double v, string fmt)
        {
            // Rounding to four places first keeps the key stable against tiny floating noise.
            // Values that differ only past the format's digits share a key and so group together.
            return Math.Round(v, 4).ToString(fmt, Inv);
        }

        /// <summary>
        /// Groups the wearers by the picture they draw. Each item and variant
        /// counts once; a wearer with no hatch draws nothing and is skipped.
        /// Only groups of two or more are returned, wearers with a code first,
        /// in code then name order.
        /// </summary>
        public static List<Group> Gather(IEnumerable<Wearer> wearers)
        {
            var bySignature = new Dictionary<string, Group>(StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Wearer w in wearers ?? Enumerable.Empty<Wearer>())
            {
                if (w == null || string.IsNullOrEmpty(w.ItemId)) continue;
                string sig = Signature(w.Slots);
                if (sig.Length == 0 || !seen.Add(w.ItemId + "\u0002" + w.VariantKey)) continue;
                Group found;
                if (!bySignature.TryGetValue(sig, out found))
                {
                    found = new Group { Signature = sig, Words = Words(w.Slots) };
                    bySignature[sig] = found;
                }
                found.Wearers.Add(w);
            }

            var groups = new List<Group>();
            foreach (Group each in bySignature.Values)
            {
                if (each.Wearers.Count < 2) continue;
                // Wearers with a code sort first, then by code and then name. So wearers[0]
                // decides the group's place in the order below, and Who lists in this order.
                each.Wearers = each.Wearers
                    .OrderBy(x => string.IsNullOrEmpty(x.Code) ? 1 : 0)
                    .ThenBy(x => x.Code ?? "", StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Name ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToList();
                groups.Add(each);
            }
            // Groups whose first wearer has no code come last. Ties fall to the picture's words.
            return groups
                .OrderBy(g => string.IsNullOrEmpty(g.Wearers[0].Code) ? 1 : 0)
                .ThenBy(g => g.Wearers[0].Code ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Words, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>One hatch the item draws.</summary>
        public sealed class Slot
        {
            public string Pattern = "";
            public double Scale = 1;
            public double Angle;
        }

        /// <summary>
        /// One item wearing a hatch.
        /// </summary>
        public sealed class Wearer
        {
            /// <summary>The name a sentence uses: the ID code when present,
            /// otherwise the name.</summary>
            public string Who { get { return string.IsNullOrEmpty(Code) ? (Name ?? "") : Code; } }
            public string ItemId = "";
            public string VariantKey = "";
            public string Code = "";
            public string Name = "";
            public string Kind = "";
            public bool Plant;
            public List<Slot> Slots = new List<Slot>();
        }

        /// <summary>The wearers of one picture.</summary>
        public sealed class Group
        {
            public string Signature = "";
            public string Words = "";
            public List<Wearer> Wearers = new List<Wearer>();
        }

        /// <summary>
        /// ONE group's finding: an informational row that names the hatch and
        /// its wearers, with a door to show them and a door to pick a new hatch.
        /// </summary>
        public static Problem Row(Group g)
        {
            if (g == null || g.Wearers == null || g.Wearers.Count < 2) return null;

            string who = Names(g.Wearers.Select(w => w.Who).ToList());
            // The first wearer's slots stand for the group. Every member shares its signature, so
            // any member would render the same way.
            List<Slot> pattern = g.Wearers[0].Slots;
            return new Problem
            {
                Producer = Producer,
                Key = KeyHead + g.Signature,
                Family = "setup",
                Kind = Producer,
                Sev = Severity.Know,
                Rank = 47,
                Icon = "ℹ",
                Subject = PatternNames(pattern),
                What = "worn by " + who,
                Text = Line(g.Wearers, PatternNames(pattern)),
                Tip = Detail(pattern),
                Locates = Locates.Nowhere,
                ItemIds = g.Wearers.Select(w => w.ItemId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Times = g.Wearers.Count,
                Go = ShowWord,
                Door = DoorShow + g.Signature,
                Fix = PickWord,
                FixWord = PickWord,
                FixDoor = DoorPick + g.Signature,
                NoteAct = true,
                Consequence = "Opens Pick a Hatch on one of them; nothing changes until you pick. "
                            + "Its card's hatch is the project's: the ones already drawn follow as a plant's card does, or show as Drawn Differently for a hardscape variant."
            };
        }

        /// <summary>
        /// Reads a door of this rule: "pick" or "show" with the signature it
        /// carries; "?" for an unknown door under the rule's prefix.
        /// </summary>
        public static bool SplitDoor(string door, out string kind, out string signature)
        {
            kind = null;
            signature = null;
            // The pick and show doors both begin with KeyHead, so this prefix test covers both.
            if (door == null || !door.StartsWith(KeyHead, StringComparison.Ordinal)) return false;
            if (door.StartsWith(DoorPick, StringComparison.Ordinal))
            {
                kind = "pick";
                signature = door.Substring(DoorPick.Length);
                return true;
            }
            if (door.StartsWith(DoorShow, StringComparison.Ordinal))
            {
                kind = "show";
                signature = door.Substring(DoorShow.Length);
                return true;
            }
            // An unrecognised door under the rule's prefix still returns true, so the caller knows
            // the rule owns it. In that case the signature stays null.
            kind = "?";
            return true;
        }

        /// <summary>The group that draws the given picture, or null.</summary>
        public static Group Find(IEnumerable<Wearer> wearers, string signature)
        {
            if (string.IsNullOrEmpty(signature)) return null;
            // Find gathers the wearers again instead of caching. A door only resolves while the
            // current wearers still make a group of two or more with that exact signature.
            return Gather(wearers).FirstOrDefault(g => string.Equals(g.Signature, signature, StringComparison.Ordinal));
        }
    }
}
