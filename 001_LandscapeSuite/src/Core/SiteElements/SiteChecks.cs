using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The drawing health checks the two pours made audible, in order (Build 19.3.E&#x200B;2):
    /// a count of what the engineer advises, never a verdict.
    /// <para>Each is a pure truth table beside the doors: the dialog wires name the live facts
    /// (the run's length, what wears the ground, the card's open fields) and the checks speak the
    /// answers.</para></summary>
    public static class SiteChecks
    {
        /// <summary>The health lines' titles — a panel longer than its joints, a retaining wall
        /// without weep holes, a fence panel outrunning its posts, a channel without an outlet,
        /// and a load class below what its ground is used for. People, never codes (19.3.E 3).</summary>
        public const string JointsTitle = "a Panel Longer Than Its Joints";
        public const string WeepsTitle = "Retaining Wall Without Weep Holes";
        public const string PanelTitle = "a Fence Panel Longer Than Its Post Centres";
        public const string OutletTitle = "a Channel Without an Outlet";
        public const string LoadTitle = "a Load Class Below Its Ground";

        /// <summary>The one-click mend of each signal — worded as what the click does.
        /// The title names the sentence; the click repairs it.</summary>
        public const string JointsAct = "Turn On Joints";
        public const string WeepsAct = "Turn Them On";
        public const string PanelAct = "Re-Lay";
        public const string OutletAct = "Place One…";

        /// <summary>The tolerance the measured checks judge by (1 mm: a construction telling in
        /// whole millimetres, not noise).</summary>
        public const double Tol = 1.0;

        /// <summary>The joint spacing the wall's own material advises (0 = none advised).</summary>
        public static double AdvisedJoints(WallCard w)
        {
            return w == null ? 0 : WallVals.JointsOf(w.BuiltOf);
        }

        /// <summary>A run whose panels outrun its own joints, worded for the run's foot — null
        /// when the wall is good for what it measured, or when nothing is advised.</summary>
        public static string PanelPastJoints(WallCard w, double runMm)
        {
            // A zero, negative or NaN length has nothing to measure, so it gives no line.
            if (w == null || !(runMm > 0)) return null;
            double joints = AdvisedJoints(w);
            if (!(joints > 0)) return null;
            double longest = w.LongestPanel(new[] { runMm });
            // The 1 mm tolerance keeps a panel exactly at the advised spacing, or just over it,
            // from being flagged.
            if (!(longest > joints + Tol)) return null;
            string built = SiteVals.Word(WallVals.Builds, WallVals.BuildWords, w.BuiltOf).ToLowerInvariant();
            // Joints off means the whole run is one panel, so the run's own length is quoted
            // twice.
            return !(w.JointsEvery > 0)
                ? MadeUnits.Words(runMm) + " with joints turned off: one " + MadeUnits.Words(runMm)
                  + " panel, " + MadeUnits.Words(joints) + " advised for " + built
                : "joints every " + MadeUnits.Words(w.JointsEvery) + ": panels of "
                  + MadeUnits.Words(longest) + ", " + MadeUnits.Words(joints) + " advised for " + built;
        }

        /// <summary>A retaining wall with weep holes off on the face it retains, so water builds
        /// behind it; null when it does not retain or its weep holes are on.</summary>
        public static string NoWeepHoles(WallCard w, double runMm)
        {
            if (w == null || !w.Retaining || w.Weeps) return null;
            return "retains " + MadeUnits.Words(w.SoilH) + " on "
                   + (w.Retains == "a" ? "Face A" : "Face B")
                   + ", weep holes off · " + MadeUnits.Words(runMm);
        }

        /// <summary>The settlement-free note: a retaining wall is drawn and
        /// counted, never sized — words the board can carry.</summary>
        public static string EngineerWords(WallCard w)
        {
            if (w == null || !w.Retaining) return null;
            return "retains " + MadeUnits.Words(w.SoilH)
                 + ": have an engineer size it · the suite draws and counts, never sizes it";
        }

        public static string PanelPastCentres(FenceCard f, double longestMm)
        {
            if (f == null || !(longestMm > 0)) return null;
            double s = f.Spacing;
            // A fence with no spacing is never flagged; with 1 mm tolerance, a 2401 mm panel at
            // 2400 centres is not flagged but 2402 is.
            return s > 0 && longestMm > s + Tol
                ? "a " + MadeUnits.Words(longestMm) + " panel at " + MadeUnits.Words(s) + " centres"
                : null;
        }

        /// <summary>The run's longest panel recorded on its bill (the draw's _panelmax line) —
        /// 0 when unknown.</summary>
        public static double LongestPanelMm(IEnumerable<SiteBillLine> runBill)
        {
            return (runBill ?? Enumerable.Empty<SiteBillLine>())
                .Where(x => x != null && x.Key == "_panelmax").Select(x => x.Qty * 1000d)
                .DefaultIfEmpty(0).Max();
        }

        /// <summary>The outlets and connections on the run's bill.</summary>
        public static int Outlets(IEnumerable<SiteBillLine> runBill)
        {
            // Outlets and connections are summed and rounded to the nearest whole count.
            return (int)Math.Round((runBill ?? Enumerable.Empty<SiteBillLine>())
                .Where(x => x != null && (x.Key == "outlets" || x.Key == "connections")).Sum(x => x.Qty));
        }

        /// <summary>A channel with no outlet on it (null when it has one; an inside channel is
        /// told by "connection").</summary>
        public static string NoOutlet(ChannelCard c, int outlets, double runMm)
        {
            // One outlet or connection is enough to clear the line; with no card, nothing is said.
            return c == null || outlets > 0 ? null
                : MadeUnits.Words(runMm) + ", no " + (c.Inside ? "connection" : "outlet") + " clicked";
        }

        /// <summary>The least load class a ground usage calls for, "" on an
        /// unknown usage.</summary>
        public static string LeastFor(string usageName)
        {
            // Names must match exactly after trimming; any other spelling gets "" and asks for
            // nothing.
            switch ((usageName ?? "").Trim())
            {
                case "Vehicular Carriageway": case "Fire Access Route": case "Vehicle Crossover":
                case "Emergency Vehicle Hardstanding": case "Service / Delivery Yard": case "Shared Surface":
                    return "D400";
                case "Road Edge":
                    return "C250";
                case "Pedestrian Footway": case "Maintenance Access": case "Car Parking Bay":
                case "Accessible Parking Bay": case "Plaza / Event Space": case "Car Park Edge":
                    return "B125";
                case "Pool Deck": case "Accessible Route": case "Cycle Track": case "Terrace":
                case "Seating Area": case "Play Surface":
                    return "A15";
                default:
                    return "";
            }
        }

        /// <summary>The icons' truth — a usage's own id → (its name, its least load class)
        /// (19.4.4.3).</summary>
        public static Dictionary<string, KeyValuePair<string, string>> ById()
        {
            Dictionary<string, KeyValuePair<string, string>> d = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string u in new[] { "Vehicular Carriageway", "Fire Access Route", "Emergency Vehicle Hardstanding",
                "Service / Delivery Yard", "Vehicle Crossover", "Shared Surface", "Road Edge", "Pedestrian Footway",
                "Car Parking Bay", "Accessible Parking Bay", "Plaza / Event Space", "Maintenance Access",
                "Car Park Edge", "Accessible Route", "Cycle Track", "Terrace", "Pool Deck", "Seating Area", "Play Surface" })
                d[UsageSeed.IdOf("hs", u)] = new KeyValuePair<string, string>(u, LeastFor(u));
            return d;
        }

        /// <summary>The strictest least across the run's ground usages, by
        /// <see cref="ChannelVals.Rank"/>: who the engineer would size for. "" when none asks;
        /// <paramref name="byUsage"/> names who asked.</summary>
        public static string Strictest(IEnumerable<string> usageNames, out string byUsage)
        {
            byUsage = "";
            string best = "";
            int bestRank = -1;
            foreach (string u in usageNames ?? Enumerable.Empty<string>())
            {
                string w = LeastFor(u);
                int r = ChannelVals.Rank(w);
                // Only a strictly higher rank replaces the current choice, so on a tie the first
                // usage asking is kept.
                if (r <= bestRank) continue;
                bestRank = r; best = w; byUsage = u;
            }
            return best;
        }

        /// <summary>The below-its-ground line's truth: null when the load
        /// is sufficient for the ground's strictest usage (or none asks); else the note naming
        /// the usage and the class it calls for, in <paramref name="asked"/>.</summary>
        public static string LoadBelow(string load, IEnumerable<string> groundUsages,
                                       out string asked)
        {
            string byUsage;
            asked = Strictest(groundUsages, out byUsage);
            // No usage asks for a class, so any load passes.
            if (asked.Length == 0) return null;
            int g = ChannelVals.Rank(load);
            // A sufficient load clears asked as well, so callers see "" whenever the answer is
            // null.
            if (g >= ChannelVals.Rank(asked)) { asked = ""; return null; }
            // A negative rank means the load is unknown to the rank list, so the note says "no
            // load class" instead of indexing Loads.
            return (g < 0 ? "no load class" : ChannelVals.Loads[g]) + " in "
                   + Article(byUsage) + " " + byUsage + " usage: " + asked + " is the class for it";
        }

        private static string Article(string w)
        {
            // Chosen by first letter only, so "Accessible Route" gets "an".
            return string.IsNullOrEmpty(w) || "AEIOU".IndexOf(char.ToUpperInvariant(w[0])) < 0
                ? "a" : "an";
        }
    }
}
