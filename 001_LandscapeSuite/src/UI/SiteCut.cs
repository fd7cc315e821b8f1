using System;
using System.Collections.Generic;

namespace LandscapeSuite.UI
{
    // The words and the small rules the Site tab's two wheel modes share: the wheels step
    // along the haul path the site's user picked, and list and drawing ask the same
    // questions.
    public static class SiteCut
    {
        public const string PickPathWords = "Pick the Path…";

        public const string FitWords =
            "Fit to the Site lays the pieces over the site, the fewest that hold ground, "
          + "centred on it: your kept outline, another outline picked on the drawing, or the "
          + "box round your items. When you have added or taken out pieces by hand it asks "
          + "first.";

        public static string PathHint(int points)
        {
            // Fewer than two points cannot make a path, so the hint asks for one instead.
            if (points >= 2)
                return "The pieces follow the path picked (" + points + " points) · "
                     + PickPathWords + " picks another.";
            return "Along a Path needs its path: " + PickPathWords + " picks it on the drawing "
                 + "now and the pieces follow it here (Save asks for it if none is picked).";
        }

        public static bool SamePath(List<double[]> a, List<double[]> b)
        {
            // Two null paths count as the same; one null and one list never do.
            if (a == null || b == null) return ReferenceEquals(a, b);
            if (a.Count != b.Count) return false;
            // Points match when both coordinates lie within 0.5 of each other, so a path picked
            // again with slight jitter reads as unchanged. Each point must hold at least two
            // values.
            for (int i = 0; i < a.Count; i++)
                if (Math.Abs(a[i][0] - b[i][0]) > 0.5 || Math.Abs(a[i][1] - b[i][1]) > 0.5)
                    return false;
            return true;
        }
    }
}
