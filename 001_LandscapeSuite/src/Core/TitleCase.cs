using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    // Title Case — every word's first letter up, each small connective word
    // (a, an, and, the, of…) after the first left as typed. One rule for the
    // whole suite: a title that is drawn, a folder filed under a typed name
    // and the title a screen offers first all go through here, so they
    // cannot disagree.
    public static class TitleCase
    {
        /// <summary>
        /// Ordinal matching against lower-case entries; callers lower-case the word with
        /// ToLowerInvariant first.
        /// </summary>
        static readonly HashSet<string> Small = new HashSet<string>(
            new[] { "a", "an", "and", "the", "of", "in", "on", "at",
                    "to", "for", "by", "or", "with", "its", "vs" },
            System.StringComparer.Ordinal);

        // Whether a word is one of the small connective words.
        public static bool IsSmall(string word) =>
            !string.IsNullOrEmpty(word) &&
            Small.Contains(word.ToLowerInvariant());

        // Title Case a string, keeping its punctuation and spacing. Only a
        // word's first letter is raised; the rest is left as typed, so an
        // acronym stays whole.
        public static string Of(string s)
        {
            // A null input comes back as "", never null; an empty input comes back as itself.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Split on single spaces only: runs of spaces give empty entries that are kept, so
            // Join rebuilds the spacing exactly.
            string[] words = s.Split(' ');
            bool first = true;
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i];
                if (w.Length == 0) continue;
                // Skips leading non-letters, so "(the" becomes "(The" when raised. The small-word
                // test uses the whole token with its punctuation, so "(the" never counts as small.
                int at = 0;
                while (at < w.Length && !char.IsLetter(w[at])) at++;
                // A token with no letter at all, such as "-" or "12", leaves first unchanged, so
                // the next word still counts as first.
                if (at >= w.Length) continue;
                // The first word is always raised, so "the garden" becomes "The Garden", but "walk
                // of fame" becomes "Walk of Fame".
                if (first || !Small.Contains(w.ToLowerInvariant()))
                    words[i] = w.Substring(0, at) +
                        char.ToUpperInvariant(w[at]) + w.Substring(at + 1);
                first = false;
            }
            return string.Join(" ", words);
        }
    }
}
