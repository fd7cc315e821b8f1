using System;
using System.Globalization;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The ONE shape of the in-drawing Comments palette's launch button: its word carries
    /// the count of comments for you, and its tip carries both counts before the button's
    /// line. One shape here keeps every place that shows the button alike.
    /// </summary>
    public static class CommentsButton
    {
        public const string About = "Comments between people on the project: snap a spot, say what to fix, check the fix. The drawing is not touched until you Bind.";

        /// <summary>"Comments" (nothing for you) / "Comments · 2 for You" (two for you).</summary>
        public static string Word(int forYou)
        {
            // A zero or negative count shows the bare word with no count.
            return forYou <= 0 ? "Comments" : "Comments · " + forYou.ToString(CultureInfo.InvariantCulture) + " for You";
        }

        /// <summary>The tip: the button's line, the counts first when there is a count.</summary>
        public static string Tip(int forYou, int open)
        {
            // The tip carries counts only when at least one of them is positive; negative counts
            // print as 0.
            if (forYou <= 0 && open <= 0) return About;
            return Counts(forYou, open) + "\n" + About;
        }

        public static string Counts(int forYou, int open)
        {
            return Math.Max(0, forYou).ToString(CultureInfo.InvariantCulture) + " for you · "
                + Math.Max(0, open).ToString(CultureInfo.InvariantCulture) + " open";
        }
    }
}
