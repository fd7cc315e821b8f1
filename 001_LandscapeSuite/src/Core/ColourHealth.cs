using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The two colour findings of the project Health. Both are TEXT findings — they change
    /// data, not a drawing, so no jump can show them.
    ///
    /// A project schedules real colours (ItemColours), and a colour that is typed in instead
    /// prints nothing on the schedule — the colour is grey in Presentation and never says
    /// what it is. Every item of this project has a copy in its WORK and, when the item is
    /// still in the library, its own copy IN the library. Taking the library's colours
    /// copies the library's colour set ONTO the project's copy — the colours only, in the
    /// library's order, after the ones the copy already has.
    ///
    /// This class is the whole judgement and the whole transformation, kept as functions so
    /// they can be tested with no database. The gather sits in ColourHealthGather.
    ///
    /// Two rules:
    ///  • An item with no colour at all is NOT a finding, and an item with a typed colour
    ///    AND real colours is fine: the typed one simply stops printing.
    ///  • Only the library is offered. Health never types a colour into a project.
    /// </summary>
    public static class ColourHealth
    {
        /// <summary>
        /// The Health producer's own page ('colours') and the two keys it reads. Each of
        /// the two rules is its own key, so they are dismissed apart.
        /// </summary>
        public const string Producer = "colours";
        /// <summary>
        /// Each rule has its own key, so dismissing one leaves the other showing.
        /// </summary>
        public const string KeyTyped = Producer + ":typed";
        public const string KeyLibrary = Producer + ":library";

        /// <summary>
        /// The doors the App routes. The per-item taking door is the key's stem plus the
        /// item's id; the all-items door takes every item of the project at once.
        /// </summary>
        public const string DoorTake = Producer + ":take:";
        /// <summary>
        /// This door has no id after it; SplitDoor hands it back with an empty item id.
        /// </summary>
        public const string DoorTakeAll = Producer + ":takeall";
        /// <summary>
        /// Opens one item's own library card — the only place a colour is chosen, named or
        /// added.
        /// </summary>
        public const string DoorCard = Producer + ":card:";
        private static string S(int n, string one, string many)
            { return n + " " + (n == 1 ? one : many); }

        /// <summary>
        /// True when ONLY the typed line holds the item's colour — see the class comment.
        /// </summary>
        public static bool OnlyTyped(Facts f)
        {
            // A copy with its own real colours, or a library card that can supply some, is not
            // "only typed". An item with no colour at all fails the Typed check and is never a
            // finding.
            return f != null && (f.Mine == null || f.Mine.Count == 0)
                && !string.IsNullOrWhiteSpace(f.Typed)
                && (!f.InLibrary || f.Library == null || f.Library.Count == 0);
        }

        /// <summary>
        /// The findings of one gathered reading — testable with no database
        /// </summary>
        public static List<Problem> Rows(IList<Facts> items)
        {
            var list = new List<Problem>();
            if (items == null) return list;

            // Rule 1 — only a typed colour. ONE finding, whatever the count below.
            var typed = items.Where(OnlyTyped)
                .OrderBy((f) => f.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            if (typed.Count > 0)
            {
                // The row's one door goes to the first item that still has a library card, so it
                // never points at a card that does not exist.
                Facts first = typed.FirstOrDefault((f) => f.InLibrary) ?? typed[0];
                var r = Row(KeyTyped, "Only a Typed Colour",
                    typed.Count == 1 ? typed[0].Name + " · \"" + typed[0].Typed.Trim() + "\"" : S(typed.Count, "item", "items"),
                    "Open the Library Card",
                    first.InLibrary ? DoorCard + first.ItemId : null);
                // The typed colours are named in alphabetical order, ignoring case, so the list
                // reads the same on every pass.
                r.Text = "Only a Typed Colour — " + S(typed.Count, "item of this project has", "items of this project have")
                    + " only the colour typed before real colours existed. It is kept, and the schedule still prints it; in Presentation "
                    + (typed.Count == 1 ? "it shows" : "they show") + " grey until real colours are added on the library card (16 stone colours, or any colour with its name). Health then offers to take them into this project.";
                // The items named, each with its own door
                r.Lines = typed.Select((f) => new ProblemLine
                {
                    Text = f.Name,
                    Detail = "typed \"" + f.Typed.Trim() + "\" · shows grey" + (f.InLibrary ? "" : " · the library no longer has it"),
                    Word = "Open the Library Card",
                    Door = DoorCard + f.ItemId,
                    Enabled = f.InLibrary,
                    Tip = f.InLibrary ? "The item's library card: add the colours it comes in" : "Not in the library any more: there is no card to add its colours on"
                }).ToList();
                list.Add(r);
            }

            // Rule 2 — the library's colours the project's copy is missing
            var add = items.Where((f) => f != null && f.InLibrary && Missing(f.Mine, f.Library).Count > 0)
                .OrderBy((f) => f.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            // One row covers every item. The colour total adds each item's missing count: two
            // items missing 2 and 3 colours read "2 items · 5 colours".
            if (add.Count > 0)
            {
                int colours = add.Sum((f) => Missing(f.Mine, f.Library).Count);
                var r = Row(KeyLibrary, "Colours Added in the Library",
                    add.Count == 1 ? add[0].Name + " · " + Names(Missing(add[0].Mine, add[0].Library))
                        : S(add.Count, "item", "items") + " · " + S(colours, "colour", "colours"),
                    "Take the Library's Colours",
                    // one item → its own door; many → every item at once
                    add.Count == 1 ? DoorTake + add[0].ItemId : DoorTakeAll);
                r.Text = "Colours Added in the Library — " + S(add.Count, "item's", "items'") + " library card"
                    + (add.Count == 1 ? " lists " : "s list ") + S(colours, "colour", "colours")
                    + " this project's copy does not have. Take the Library's Colours adds them to the project's copy — the colours only, after the ones it has, so its first colour stays first; its variants, codes, hatches and drawings stay as they are. An item that only had a typed colour then prints its first real colour in the schedule.";
                r.Lines = add.Select((f) => new ProblemLine
                {
                    Text = f.Name,
                    Detail = "the library adds " + Names(Missing(f.Mine, f.Library))
                        + (f.Mine.Count == 0 && !string.IsNullOrWhiteSpace(f.Typed) ? " · now only typed \"" + f.Typed.Trim() + "\"" : ""),
                    Word = "Take the Library's Colours",
                    Door = DoorTake + f.ItemId,
                    Tip = "Adds these colours to this project's copy of the item — nothing else of it changes"
                }).ToList();
                list.Add(r);
            }

            return list;
        }

        private static string Names(IEnumerable<ItemColour> cs) { return string.Join(" · ", cs.Select((c) => c.Name).ToArray()); }

        /// <summary>
        /// The library's colours a project's copy is missing — identity-wise: an id
        /// already there is the same colour; failing that a colour with the same hex is.
        /// A library colour with no hex is not offered. Kept in the library's order, so
        /// the project's own colours stay first and the first one still colours the schedule.
        /// </summary>
        public static List<ItemColour> Missing(IList<ItemColour> mine, IList<ItemColour> library)
        {
            var add = new List<ItemColour>();
            if (library == null) return add;
            // An item with no id counts as the empty string here. A library colour with an empty
            // id is skipped below, so the two never match.
            var have = new HashSet<string>((mine ?? new List<ItemColour>()).Where((c) => c != null)
                .Select((c) => c.Id ?? ""), StringComparer.OrdinalIgnoreCase);
            // A copy colour with no usable hex adds "" to this set. A library colour without a hex
            // is dropped before it is looked up, so "" matches nothing.
            var haveHex = new HashSet<string>((mine ?? new List<ItemColour>()).Where((c) => c != null)
                .Select((c) => ItemColours.NormHex(c.Hex) ?? ""), StringComparer.OrdinalIgnoreCase);
            foreach (ItemColour c in library)
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                if (have.Contains(c.Id)) continue;       // the project's own colour — left as it is
                var hex = ItemColours.NormHex(c.Hex);
                if (hex == null || haveHex.Contains(hex)) continue;   // no hex, or the same hex already colours this copy
                add.Add(c);
                // The colour just taken is added to both sets, so a second library entry with the
                // same id or hex is not offered twice.
                have.Add(c.Id);
                haveHex.Add(hex);
            }
            return add;
        }

        /// <summary>
        /// The project's copy with the library's missing colours APPENDED, each taking a
        /// code the copy does not carry, in the library's order. Never replaces, reorders
        /// or renames a colour the copy has.
        /// </summary>
        public static List<ItemColour> Merge(IList<ItemColour> mine, IList<ItemColour> library)
        {
            // The copy's own colours are copied field by field and come first in their own order;
            // the library's colours only follow them.
            var outList = (mine ?? new List<ItemColour>()).Where((c) => c != null)
                .Select((c) => new ItemColour { Id = c.Id, Name = c.Name, Hex = c.Hex, Code = c.Code }).ToList();
            foreach (ItemColour c in Missing(mine, library))
                outList.Add(new ItemColour { Id = c.Id, Name = c.Name, Hex = c.Hex, Code = ItemColours.UniqueCode(outList, c.Code) });
            return outList;
        }

        private static Problem Row(string key, string subject, string what, string fix, string door)
        {
            // Without a door, both the fix text and its word stay null, so the finding shows no
            // button it could not act on.
            return new Problem
            {
                Producer = Producer, Family = Producer, Key = key,
                Sev = Severity.Decide, Rank = 60, Icon = "◐",
                Subject = subject, What = what,
                Fix = door == null ? null : fix,   // a producer never shows a door it cannot open
                FixDoor = door, FixWord = door == null ? null : fix, Locates = Locates.Nowhere
            };
        }

        /// <summary>
        /// The door's two halves, for the App's one router: kind ('take' / 'takeall' /
        /// 'card') and the item's row id where it is one. False when the door is not this
        /// producer's.
        /// </summary>
        public static bool SplitDoor(string door, out string kind, out string itemId)
        {
            kind = itemId = null;
            if (string.IsNullOrEmpty(door) || !door.StartsWith(Producer + ":", StringComparison.Ordinal)) return false;
            // For "colours:take:abc" the kind is "take" and the id "abc"; for "colours:takeall"
            // the kind is "takeall" and the id empty.
            string rest = door.Substring(Producer.Length + 1);
            int colon = rest.IndexOf(':');
            // A bare "colours:" leaves an empty kind, which returns false.
            if (colon < 0) { kind = rest; itemId = ""; return kind.Length > 0; }   // takeall
            kind = rest.Substring(0, colon); itemId = rest.Substring(colon + 1);
            return kind.Length > 0;
        }

        /// <summary>
        /// One library item as the two findings need it — its work's own colours, its
        /// library card's own colours, and whether the item is in the library at all.
        /// The typed line is carried so the finding can SHOW what the label was.
        /// </summary>
        public sealed class Facts
        {
            public string ItemId = "";
            public string Name = "";
            public string Typed = "";
            public bool InLibrary;
            public List<ItemColour> Mine = new List<ItemColour>();
            public List<ItemColour> Library = new List<ItemColour>();
        }
    }
}
