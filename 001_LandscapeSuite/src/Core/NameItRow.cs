/*
 * Builds the wording shown when placed things in a drawing name an item the project lacks, and for
 * its two answers: bringing the item's copy in from the library, or changing the placed things to
 * an item the project has. Most methods trim the names they get and fall back to generic words
 * when a name or project is blank. Text joins the finding with the sentence from Answers. The
 * Matched and Brought methods word the outcome once a match or copy is in place.
 */
using System;
using System.Linq;

namespace LandscapeSuite.Core
{
    public static class NameItRow
    {
        public const string BringWord = "Bring It In";
        public const string ChangeWord = "Change Them To…";
        public const string BringDoorHead = "dbringin:";

        /// <summary>
        /// A blank or whitespace project reads as "the project"; otherwise it is trimmed.
        /// </summary>
        static string ProjectWord(string project)
        {
            return string.IsNullOrWhiteSpace(project) ? "the project" : project.Trim();
        }

        public static string Subject(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? "Placed things of an item no one here knows" : name.Trim();
        }

        // The one-line finding.
        public static string What(int n, string name, string project)
        {
            string proj = ProjectWord(project);
            // With no name, n=1 gives "1 placed thing here names an item the project does not
            // have", and n=2 gives "2 placed things here name an item …", so the s moves from the
            // verb to the noun.
            if (string.IsNullOrWhiteSpace(name))
                return n + " placed thing" + (n == 1 ? "" : "s") + " here name"
                    + (n == 1 ? "s" : "") + " an item " + proj + " does not have";
            string item = name.Trim();
            // For example, n=3, name " Oak " and a blank project give "3 Oak placed here, but the
            // project has no Oak".
            return n + " " + item + " placed here, but " + proj + " has no " + item;
        }

        public static string Text(int n, string name, string project, string files, bool inLibrary)
        {
            string proj = ProjectWord(project);
            // item stays null for a blank name so the ?? fallbacks below pick generic words, and
            // Answers then uses its own "the item".
            string item = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            // Only null or empty falls back to "the drawing"; a whitespace string is used as
            // given.
            string files2 = string.IsNullOrEmpty(files) ? "the drawing" : files;
            string them = n == 1 ? "it" : "them";
            return (item ?? "These placed things") + " — " + n + " placed in " + files2 + ", but "
                + proj + " has no " + (item ?? "item of theirs") + " (taken off its list, or the"
                + " drawing came from another project), so nothing counts or bills " + them + ". "
                + Answers(n, item, proj, inLibrary) + ".";
        }

        // The row's second sentence, on its own. Singular when n is one.
        public static string Answers(int n, string name, string project, bool inLibrary)
        {
            string proj = ProjectWord(project);
            string item = string.IsNullOrWhiteSpace(name) ? "the item" : name.Trim();
            // Either branch is followed by the Change Them To… answer after a middle dot.
            string front = inLibrary
                ? BringWord + " takes " + item + "'s copy from the library and the " + n + " count"
                    + " as it"
                : NotInLibraryWords(item);
            return front + " · " + ChangeWord + " makes " + (n == 1 ? "it" : "them") + " an item "
                + proj + " has, in place, one Ctrl+Z";
        }

        public static string BringTip(int n, string name, string project, bool inLibrary)
        {
            string item = string.IsNullOrWhiteSpace(name) ? "the item" : name.Trim();
            return inLibrary
                ? "Puts " + item + " on " + ProjectWord(project) + "'s list with its own copy from"
                    + " the library (by its id, else by its name); the " + n + " placed then count"
                    + " as it. No drawing is written."
                : NotInLibraryWords(item) + ": " + ChangeWord
                    + " an item the project has.";
        }

        public static string NotInLibraryWords(string name)
        {
            // Answers and BringTip pass an already resolved name, so from them a blank name reads
            // "The library has no the item either"; the id wording shows only on direct calls.
            return "The library has no " + (string.IsNullOrWhiteSpace(name) ? "item of that id"
                : name.Trim()) + " either";
        }

        public static string MatchedWhat(string itemName, string project, bool byId)
        {
            return "counted as " + (string.IsNullOrWhiteSpace(itemName) ? "its item" : itemName.Trim())
                + " in " + ProjectWord(project) + " (matched by " + (byId ? "its id" : "name") + ")";
        }

        public static string MatchedText(string placed, string itemName, string project, bool byId)
        {
            string proj = ProjectWord(project);
            // byId decides whether placed is worded as a stamp or a drawn name, and MatchedWhat
            // gets the same flag so the parenthesis agrees.
            return (byId
                ? "Placed things stamped " + placed + " are "
                : "Placed things drawn as " + placed + " are ") + MatchedWhat(itemName, project, byId) + ": your " + BringWord + " ruled it. Only "
                + proj + " reads this match — the library and other projects are untouched.";
        }

        public static string BroughtWords(int n, string name, string project)
        {
            // Here only a null name falls back to "The item"; a blank or untrimmed name is used as
            // given.
            return (name ?? "The item") + " is on " + ProjectWord(project)
                + " now, its own copy from the library; the " + n + " placed count as it.";
        }
    }
}
