using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The application of a hardscape item — what it IS made of — as the small
    // group it belongs to, with what that means said in plain words.
    //
    // Data.HardKind folds several words into one colour. This table is the
    // reverse reading — given the word, what was decided about it. The two
    // are not the same job: HardKind decides a paint, this decides a page.
    //
    // Colours and codes do NOT live in this table; they come from the
    // settings seeds and whatever the Codes window last saved. What is left
    // here is what needs no window: the plain meaning of each word, and the
    // word that draws each kind when a chooser has none left to draw.
    public static class WhatIsIt
    {
        public const string Row = "Application";
        public const string Head = "Its application decides how it is drawn, what it is counted in and its code.";

        // The reminder for the words that are counted as an area only.
        public const string ForNow = "m² only for now";

        public const string ExposedAggregate = "Exposed Aggregate";

        // The groups, in chooser order, each with the kind it is coloured as.
        public static readonly Group[] Groups = new Group[]
        {
            new Group { Id = "ground", Title = "On the Ground", Short = "on the ground",
                        Kind = "Surfaces", Words = new string[] { "Paving" } },
            new Group { Id = "wall", Title = "On a Wall", Short = "on a wall",
                        Kind = "Surfaces", Words = new string[] { "Cladding" } },
            new Group { Id = "line", Title = "Along a Line", Short = "along a line",
                        Kind = "Runs", ForNow = false,
                        Words = new string[] { "Kerb", "Edging", "Coping", "Channel", "Wall", "Fence" } },
            new Group { Id = "flight", Title = "Steps and Ramps", Short = "a flight",
                        Kind = "Flights", Words = new string[] { "Steps", "Ramp" } },
            new Group { Id = "loose", Title = "Loose", Short = "loose",
                        Kind = "Loose", ForNow = true, Words = new string[] { "Gravel", "Mulch", "Bark" } },
            new Group { Id = "poured", Title = "Poured", Short = "poured",
                        Kind = "Poured", ForNow = true,
                        Words = new string[] { "Resin-Bound", "Asphalt", "Concrete", "Wet Pour", ExposedAggregate } },
        };

        // All the words, in group order.
        private static string[] AllWords()
        {
            List<string> all = new List<string>();
            foreach (Group g in Groups)
            {
                all.AddRange(g.Words);
            }
            return all.ToArray();
        }

        /// <summary>
        /// Built once, from Groups declared above; Groups must stay before this field, or static
        /// initialisation would find it null.
        /// </summary>
        public static readonly string[] Words = AllWords();

        // The words held back from the chooser while they are being
        // restudied. A withheld word is still found and drawn; only the
        // chooser does not offer it.
        public static readonly string[] Restudied = new string[] { "Channel", "Wall", "Fence" };
        public const string RestudyNote = "being restudied";

        // Every word the chooser offers, the restudied ones left out.
        private static string[] AllOffered()
        {
            List<string> all = new List<string>();
            foreach (Group g in Groups)
            {
                all.AddRange(OfferedIn(g));
            }
            return all.ToArray();
        }

        /// <summary>
        /// Also depends on Restudied being initialised before it, since OfferedIn asks IsRestudied;
        /// moving Restudied below this line would make the offer list empty.
        /// </summary>
        public static readonly string[] Offered = AllOffered();

        public static bool IsRestudied(string word)
        {
            // Through Canon, so "fence" or "FENCE" is withheld just as "Fence" is.
            string w = Canon(word);
            foreach (string r in Restudied)
            {
                if (r == w)
                {
                    return true;
                }
            }
            return false;
        }

        // The chip shown beside a word that is being restudied.
        public static string RestudyChip(string word)
        {
            return Canon(word) + " · being restudied";
        }

        // What the chooser offers under a group's own heading: the restudied
        // words are withheld.
        public static string[] OfferedIn(Group g)
        {
            List<string> kept = new List<string>();
            if (g != null)
            {
                foreach (string w in g.Words)
                {
                    if (!IsRestudied(w))
                    {
                        kept.Add(w);
                    }
                }
            }
            return kept.ToArray();
        }

        // The word as the table spells it, from any casing or a known
        // alternative spelling; "" when it is not one of the words.
        public static string Canon(string word)
        {
            string w = (word ?? "").Trim();
            if (w.Length == 0)
            {
                return "";
            }
            // The table's own words first, ignoring case; the spelling variants below are only
            // tried after that fails.
            foreach (string d in Words)
            {
                if (string.Equals(d, w, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
            // Hyphens become spaces before the match, so "Wet-Pour" and "wet pour" meet the same
            // case; "resin" alone is taken as Resin-Bound.
            switch (w.ToLowerInvariant().Replace("-", " "))
            {
                case "curb": return "Kerb";
                case "step": return "Steps";
                case "resin":
                case "resin bound": return "Resin-Bound";
                case "wetpour":
                case "wet pour": return "Wet Pour";
                case "in situ concrete": return "Concrete";
                case "exposedaggregate":
                case "aggregate":
                case "exposed aggregate": return ExposedAggregate;
                default: return "";
            }
        }

        // Is it one the application names? Case is not the question.
        public static bool Known(string word)
        {
            return Canon(word).Length > 0;
        }

        // The group a word stands in, or null. Hardscape colouring asks this
        // rather than keeping its own list of words.
        public static Group GroupOf(string word)
        {
            string w = Canon(word);
            if (w.Length == 0)
            {
                return null;
            }
            foreach (Group g in Groups)
            {
                foreach (string x in g.Words)
                {
                    if (x == w)
                    {
                        return g;
                    }
                }
            }
            return null;
        }

        // The item's Kind ("Surfaces", "Runs" …) as the app already colours it,
        // so a word that is not an application still gets the colour it always
        // had.
        public static string KindOf(string word)
        {
            Group g = GroupOf(word);
            return g != null ? g.Kind : "";
        }

        // The word a built-in kind is drawn under when nothing else says what
        // it is: the first word of the kind's group, and Paving for surfaces.
        public static string FirstWordOf(string kind)
        {
            string k = HardKind.Norm(kind);
            // An empty or unrecognised-as-blank kind is drawn as Paving, as are surfaces, even
            // though Cladding shares that kind.
            if (k == "Surfaces" || k.Length == 0)
            {
                return "Paving";
            }
            foreach (Group g in Groups)
            {
                if (g.Kind == k)
                {
                    // The first word in the group's list, so reordering Words changes what a kind
                    // is drawn under; Runs draws as Kerb.
                    return g.Words[0];
                }
            }
            return "";
        }

        // The Application row's value: the word and where it is laid, or the
        // text as it came when it is not one of the words.
        public static string RowValue(string word)
        {
            string w = (word ?? "").Trim();
            Group g = GroupOf(w);
            if (g != null)
            {
                return Canon(w) + " · " + g.Short;
            }
            return w;
        }

        // What the word means: how it is drawn and what it is counted in.
        public static string Means(string word)
        {
            // The specific words are checked first; anything else in a group falls back to the
            // wording for its kind.
            switch (Canon(word))
            {
                case "Paving":
                    return "laid on the ground, counted in m² and pieces";
                case "Cladding":
                    return "laid on a wall face, counted in m²";
                case "Wall":
                    return "drawn along a line, counted as coping metres and face m²";
                case "Fence":
                    return "drawn along a line, counted in posts, panels and gates";
                case "Steps":
                    return "placed by two clicks, bottom then top, counted in flights, risers and tread metres";
                case "Ramp":
                    return "placed by two clicks, bottom then top, counted in flights and metres";
            }
            string kind = KindOf(word);
            if (kind == "Runs")
            {
                return "drawn along a line, counted in metres and pieces";
            }
            if (kind == "Loose" || kind == "Poured")
            {
                return "laid with Lay as an area, counted in m² only for now";
            }
            return "";
        }

        // A reading for a word: "Paving: laid on the ground, …, code PV-…".
        // The prefix is passed in by the caller.
        public static string Said(string word, string prefix)
        {
            string w = Canon(word);
            if (w.Length == 0)
            {
                return "";
            }
            string p = (prefix ?? "").Trim();
            return w + ": " + Means(w)
                + (p.Length > 0 ? ", code " + p + "-…" : ", coded by the Hardscape style in the Codes window");
        }

        // The line for a word taken from the item's shelf.
        public static string FromShelf(string word)
        {
            return Canon(word) + " · from its shelf, change it here";
        }

        // One word with its article.
        public static string A(string word)
        {
            string w = (word ?? "").Trim();
            if (w.Length == 0)
            {
                return "it";
            }
            // Judged by the first letter only, so a word that starts with a vowel letter but not a
            // vowel sound still gets "an".
            return ("AEIOU".IndexOf(char.ToUpperInvariant(w[0])) >= 0 ? "an " : "a ") + w;
        }

        // Whether an item changed from one word to another can keep what is
        // already laid: a run stays a run, and a filled area stays a filled
        // area.
        public static bool ReLaysInPlace(string from, string to)
        {
            string a = KindOf(from);
            string b = KindOf(to);
            if (a.Length == 0 || b.Length == 0)
            {
                // A word outside the table has no kind, so changing to or from it never keeps what
                // is laid.
                return false;
            }
            if (a == "Runs" && b == "Runs")
            {
                return true;
            }
            bool fromFilled = a == "Surfaces" || a == "Loose" || a == "Poured";
            bool toFilled = b == "Surfaces" || b == "Loose" || b == "Poured";
            // Surfaces, Loose and Poured are all filled areas and may swap; Flights only re-lay by
            // going elsewhere, never in place.
            return fromFilled && toFilled;
        }

        public sealed class Group
        {
            public string Id;
            public string Title;
            public string Short;
            public string Kind;
            public string[] Words;
            public bool ForNow;
        }
    }
}
