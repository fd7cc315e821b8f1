using System;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The stored words of a site element's card fields, and the words they show as.
    /// </summary>
    public static class SiteVals
    {
        public const string Yes = "yes";
        public const string No = "no";
        public static readonly string[] YesNo = { Yes, No };
        public static readonly string[] YesNoWords = { "Yes", "No" };

        /// <summary>The word a stored value shows as; unrecognised reads the first.</summary>
        public static string Word(string[] values, string[] words, string v)
        {
            int i = Array.IndexOf(values ?? new string[0], v ?? "");
            // An unknown value, or one with no matching word, shows as the first word; with no
            // words at all it shows as empty.
            return i < 0 || words == null || i >= words.Length ? (words == null || words.Length == 0 ? "" : words[0]) : words[i];
        }
    }
}
