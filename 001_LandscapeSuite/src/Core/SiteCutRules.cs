using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The Site Cut's words and the save's printed answers — pure, so
    /// every sentence is testable.
    /// </summary>
    public static class SiteCutRules
    {
        /// <summary>The bottom line when the pieces are on screen.</summary>
        public const string HelpLine = "Click a piece · ✕ takes it out · ＋ adds one · nothing changes until Save";

        /// <summary>A site edge off the pieces can make no frame.</summary>
        public const string OutsideLine = "The site's edge is outside the pieces";

        /// <summary>The fit button and the labels of its choices.</summary>
        public const string FitAgainWord = "Fit Again";
        public const string FitKept = "Fit to the Kept Outline";
        public const string FitPick = "Pick Another Outline…";
        public const string FitItems = "Fit to Your Items' Box";
        public const string FitButton = "Fit to the Site ▾";

        /// <summary>The button's label.</summary>
        public const string DrawWord = "Draw the Pieces on the Drawing";

        /// <summary>The title line's opening when the site does not fit
        /// the scale.</summary>
        public const string TooBigStart = "The site is too big for this scale";

        /// <summary>The title line for a kept cut, with why it was
        /// kept.</summary>
        public static string KeptWords(int rows, int cols, string why)
        {
            return "Kept the last cut: " + GridWords(rows, cols)
                + (string.IsNullOrWhiteSpace(why)
                    ? "" : " · " + why.Trim());
        }

        /// <summary>The cut's own size in words — one spelling on every
        /// line the Cut window prints about it.</summary>
        public static string GridWords(int rows, int cols)
        {
            return SheetSite.Count(rows, "row", "rows") + " × "
                + SheetSite.Count(cols, "column", "columns");
        }

        /// <summary>One length for the page, in the given unit: metres,
        /// centimetres and millimetres as plain figures, inches and feet
        /// with their own marks.</summary>
        public static string Len(double mm, string unit)
        {
            // A null unit reads as mm. Unknown units also fall to plain millimetres with no mark.
            switch ((unit ?? "mm").Trim().ToLowerInvariant())
            {
                // Example: 12345 mm prints "12.3" in m and "1,235" in cm.
                case "m": return (mm / 1000.0).ToString("#,0.#", Inv);
                case "cm": return (mm / 10.0).ToString("#,0", Inv);
                case "in": return (mm / 25.4).ToString("#,0", Inv) + "\"";
                case "ft": return (mm / 304.8).ToString("#,0.#", Inv) + "'";
                default: return mm.ToString("#,0", Inv);
            }
        }

        /// <summary>The unit as the page speaks it — mm/m/cm as words,
        /// imperial keeps its own marks.</summary>
        private static string Word(string unit)
        {
            string u = (unit ?? "mm").Trim().ToLowerInvariant();
            // Unknown units print " mm", to match Len's millimetre default.
            return u == "in" || u == "ft" ? "" : " " + (u == "m" || u == "cm" ? u : "mm");
        }

        /// <summary>A piece's size (empty when there is no plan).</summary>
        public static string Ground(SheetSet.KeyPlan k, string unit)
        {
            if (k == null) return "";
            return "Each piece " + Len(k.Fw, unit) + " × " + Len(k.Fh, unit)
                + Word(unit);
        }

        /// <summary>An area in square metres or square feet, rounded to
        /// two significant places above ten.</summary>
        public static string Area(double mm2, string unit)
        {
            // 92903.04 mm² is one square foot; 1e6 mm² is one square metre.
            double a = BillUnits.IsImperialUnit(unit) ? (mm2 / 92903.04) : (mm2 / 1e6);
            // Rounds to tens from 10 and to hundreds from 1000. Example: 1234 gives 1,200; 47
            // gives 50; 3.4 gives 3.
            double r = a >= 1000 ? Math.Round(a / 100.0) * 100.0
                : (a >= 10 ? Math.Round(a / 10.0) * 10.0
                    : Math.Round(a));
            return r.ToString("#,0", Inv) + " " + BillUnits.AreaWordOf(unit);
        }

        /// <summary>How much of the site a plan holds: "holds none" below
        /// half a square metre (half a square foot in imperial), else
        /// "holds NNN m²". Empty when the site is not known.</summary>
        public static string Holds(string label, double mm2, bool siteKnown, string unit)
        {
            if (!siteKnown)
                return "";
            // 500000 mm² is half a square metre and 46451.52 mm² half a square foot; && binds
            // before ||.
            if (mm2 < 500000 && !BillUnits.IsImperialUnit(unit)
                || BillUnits.IsImperialUnit(unit) && mm2 < 46451.52)
                return label + " holds none of the site";
            return label + " holds " + Area(mm2, unit)
                + " of the site";
        }

        /// <summary>How many sheets a plan carries.</summary>
        public static string Carries(int n)
        {
            return n > 0 ? "carries " + SheetSite.Count(n, "sheet", "sheets") : "carries no sheet yet";
        }

        /// <summary>The question asked before a plan is taken out, naming
        /// up to three of its sheets.</summary>
        public static string TakeOutSentence(string label,
            IList<string> sheets)
        {
            int n = sheets == null ? 0 : sheets.Count;
            // Example: five sheets give "A, B, C and 2 more".
            string names = n == 0 ? ""
                : (n <= 3 ? string.Join(", ", sheets.ToArray())
                    : string.Join(", ", sheets.Take(3).ToArray())
                        + " and " + (n - 3) + " more");
            return "Take " + label + " out? It carries "
                + (n == 1 ? "1 sheet, " : n + " sheets: ") + names + ".";
        }

        /// <summary>The confirmation's sub-line — what the Save will do.</summary>
        public static string TakeOutDetail(int n)
        {
            return (n == 1 ? "Its sheet loses its piece" : "Its sheets lose their piece")
                + " when you Save and " + (n == 1 ? "waits" : "wait")
                + " in Sheets ▸ Before the Issue. Nothing changes until Save.";
        }

        /// <summary>The Fit Again confirmation: how many pending changes it
        /// forgets, naming up to four. Null when there are none.</summary>
        public static string FitAgainSentence(IList<string> hand)
        {
            if (hand == null || hand.Count == 0) return null;
            var lines = hand.Take(4).ToList();
            return FitAgainWord + " Forgets " + hand.Count + (hand.Count == 1 ? " Change" : " Changes")
                + " (" + string.Join(", ", lines.ToArray()) + (hand.Count > 4 ? ", +" + (hand.Count - 4) : "") + ")";
        }

        /// <summary>The plan renames a fit would make, as 'a becomes b'
        /// lines in the order of <paramref name="before"/>, saying when
        /// sheet titles follow. <paramref name="sheetsOn"/> counts a
        /// plan's sheets.</summary>
        public static List<string> Renames(List<SheetSet.Frame> before,
            List<SheetSet.Frame> after, Func<string, int> sheetsOn)
        {
            var l = new List<string>();
            if (before == null || after == null) return l;
            foreach (SheetSet.Frame f in before)
            {
                // The first frame in after with the same key is used; frames with no match are not
                // reported.
                var to = after.FirstOrDefault(x => x.Key == f.Key);
                if (to != null && !string.Equals(to.Label,
                    f.Label, StringComparison.Ordinal))
                {
                    int n = sheetsOn == null ? 0 : sheetsOn(f.Key);
                    l.Add(f.Label + " becomes " + to.Label
                        + (n == 1 ? " (its sheet's title too)"
                            : (n > 1 ? " (its "
                                + n + " sheets' titles too)" : "")));
                }
            }
            return l;
        }

        /// <summary>The Source row's words for where the site came
        /// from.</summary>
        public static string SiteWords(string source)
        {
            if (source == "outline") return "The site: your outline";
            if (source == "items")
                return "The site: the box round your items";
            return "No site yet · " + FitButton + " picks one";
        }

        /// <summary>The head of the fold holding plans without sheets,
        /// with its open/closed arrow.</summary>
        public static string FoldWords(int n, bool open)
        {
            return n + (n == 1 ? " more plan has no sheets "
                : " more plans have no sheets ") + (open ? "▾" : "▸");
        }

        /// <summary>The plans in page order: those with sheets first, then
        /// the rest, leaving out "General".</summary>
        public static List<string> PlansOrder(IList<string> all,
            Func<string, int> sheets)
        {
            var plans = new List<string>(all ?? new List<string>()).Where(c => !IsGeneral(c)).ToList();
            var with = plans.Where(c => sheets != null && sheets(c) > 0).ToList();
            // A plan with sheets listed twice in all appears twice at the front and not again in
            // the rest.
            return with.Concat(plans.Where(c => !with.Contains(c))).ToList();
        }

        public static bool IsGeneral(string c)
        {
            return string.Equals((c ?? "").Trim(), "General",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The save's printed answer — the sheet part added when a
        /// saved cut dropped sheets currently on the page.</summary>
        /// <param name="pieces">The cut's own piece count.</param>
        /// <param name="drawn">Whether the pieces reached the page.</param>
        /// <param name="lost">Sheets that lost their piece with the cut.</param>
        public static string SavedWords(int pieces, bool drawn, int lost)
        {
            string s = "Saved · " + SheetSite.Count(pieces, "piece", "pieces")
                + (drawn ? " · the pieces on the drawing follow, one Ctrl+Z"
                    : " · not on the drawing (" + DrawWord + " puts them there)");
            if (lost > 0)
                s += " · " + lost
                    + (lost == 1 ? " sheet lost its piece" : " sheets lost their piece")
                    + " · Sheets ▸ Before the Issue";
            return s;
        }

        /// <summary>One line telling the paper, the frame size in play and
        /// where that size came from.</summary>
        public static string PaperLine(string paper, double frameW,
            double frameH, string from)
        {
            return (String.IsNullOrEmpty(paper) ? "Own paper" : paper)
                + " · frame " + frameW.ToString("0", Inv) + " × "
                + frameH.ToString("0", Inv) + " mm"
                + (String.IsNullOrEmpty(from) ? "" : ", " + from);
        }

        private static readonly System.Globalization.CultureInfo
            Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
