using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    // ----------------------------------------------------------- categories --

    // One row of the category list.
    public sealed class DwgCat
    {
        public string Name = "";
        public string Code = "";                 // the drawing code
        /// <summary>
        /// A fresh row gets this grey until a colour is set.
        /// </summary>
        public string Colour = "#9AA3AD";        // hex, e.g. "#C8102E"

        // Display names, comma-separated. One reader: WordList.
        public string Words = "";

        /// <summary>
        /// A field-by-field copy; all fields are strings, so editing the copy leaves the original
        /// unchanged.
        /// </summary>
        public DwgCat Copy() => new DwgCat
        {
            Name = Name, Code = Code, Colour = Colour,
            Words = Words
        };

        public List<string> WordList()
        {
            var words = new List<string>();
            // A null Words reads as empty, which gives an empty list.
            foreach (string w in (Words ?? "").Split(','))
            {
                string t = TabColours.Plain(w);
                // Entries are trimmed through TabColours.Plain; blanks are dropped, and repeats
                // are dropped with case mattering, so "A, A" gives one word.
                if (t.Length > 0 && !words.Contains(t)) words.Add(t);
            }
            return words;
        }

        public override string ToString() => Name;
    }

    // Every signal a sheet's title gives about ONE category, kept apart instead of
    // collapsed to a first match. Cat is set only when both signals name one category
    // (or only one speaks); Disagree stays visible for any reader.
    public sealed class NameRead
    {
        public DwgCat ByNumber;
        public DwgCat ByWords;
        public string NumberText;
        public string WordsText;
        public DwgCat Cat
        {
            get
            {
                // Matching is by name without regard to case, so two rows with the same name but
                // different codes still agree.
                if (ByNumber != null && ByWords != null)
                    return SameCat(ByNumber, ByWords) ? ByNumber : null;
                // If only one signal speaks it decides; if neither does, Cat is null.
                return ByNumber ?? ByWords;
            }
        }
        public bool Disagree => ByNumber != null && ByWords != null
                                && !SameCat(ByNumber, ByWords);
        private static bool SameCat(DwgCat a, DwgCat b) =>
            string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class TabCat
    {
        public DwgCat Cat;
        public TabSource From;
        public NameRead Read;
        public string Words = "";
    }

    // How one tab is to be drawn.
    public sealed class TabLook
    {
        public static TabLook Nothing() => new TabLook();
        public string Fill;                      // the sample's fill, hex - null = don't repaint it
        public bool Bold;
        public string Ink;                       // the name's text colour, hex; null = leave it
        public string Mark;                      // the change marker; null = none
        public bool Delta;
        public string MarkWords;
        public string Badge;
        public string BadgeWords;
        public string Comments;

        public string CommentWords;

        public string Ask;
        public string AskWords;
        public string Words = "";
        /// <summary>
        /// Delta and the text fields are left out of the test, so a look with only those set still
        /// counts as nothing.
        /// </summary>
        public bool IsNothing => Fill == null && !Bold && this.Ink == null && Mark == null
            && Badge == null && this.Comments == null && Ask == null;
    }

    public sealed class CatContext
    {
        public List<DwgCat> Cats = new List<DwgCat>();
        public Func<string, string> CodeOf;           // name -> code
        public Func<string, string> OfficeNameOfCode; // code -> office name
        public List<string> Markers = new List<string>();
    }
}
