using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// The walkway's checks: whether its ends reach something, whether it is wide
    /// enough, whether it asks for passing places, and what its crossings, ramps and
    /// openings onto the carriageway have to say.
    /// </summary>
    public static class WalkwayChecks
    {
        /// <summary>
        /// AS/NZS 2890 footnote 2, quoted in the car park's checks: "Access aisles
        /// in excess of 1400 mm (except where reversing) would encourage use by
        /// cars". A path, crossing or access that opens onto the carriageway at
        /// more than this is information.
        /// </summary>
        public const double FlushOpeningMm = 1400;

        /// <summary>
        /// A profile value of zero or below counts as unset, so the default stands; a missing
        /// profile reads as zero and gives the default too.
        /// </summary>
        private static double Prof(CarParkProfile p, string k, double d)
        {
            double v = p == null ? 0 : p[k];
            return v > 0 ? v : d;
        }

        /// <summary>
        /// The passing places a walkway asks of itself. A path at or above the
        /// passing width needs none; below it, one every passing interval of its
        /// length. This is stated and entered by the tech, never added here.
        /// </summary>
        public static int PassingAsked(double lengthMm, double widthMm, CarParkProfile p)
        {
            double pw = Prof(p, "walk_pass_w", 1800);
            double every = Prof(p, "walk_pass_every", 50000);
            // The half millimetre lets a width typed as 1799.6 pass as 1800. A passing interval of
            // zero or less asks for none rather than dividing by zero.
            if (widthMm >= pw - 0.5 || every <= 0)
            {
                return 0;
            }
            // Whole intervals only, so 120 m at 50 m asks 2 and 49.9 m asks 0; the small nudge
            // keeps an exact 100 m from flooring to 1 through rounding.
            return (int)Math.Floor((lengthMm / every) + 1e-9);
        }

        /// <summary>
        /// What to say about one walkway, in plain English, in the order the tech
        /// should look at it.
        /// </summary>
        public static List<WalkwayPoint> Points(Walkway w, WalkwayType t, WalkwayPlanResult plan, CarParkProfile p, Func<double, string> len)
        {
            // With no plan there is nothing to say, so the list comes back empty rather than null.
            if (plan != null)
            {
                return Points(w, t, WalkwayFacts.Of(plan), p, len);
            }
            return new List<WalkwayPoint>();
        }

        /// <summary>
        /// What to say, for the line and for the roll-up, in plain English, in the
        /// order the tech should look at it.
        /// </summary>
        public static List<WalkwayPoint> Points(Walkway w, WalkwayType t, WalkwayFacts f, CarParkProfile p, Func<double, string> len)
        {
            var o = new List<WalkwayPoint>();
            // A missing walkway or missing facts give an empty list, never a null.
            if (w == null || f == null)
            {
                return o;
            }
            if (len == null)
            {
                // Without a formatter, lengths print as whole millimetres with the invariant
                // culture, so "1200" never becomes "1 200" or "1.200".
                len = v => v.ToString("0", Inv);
            }

            // --- the ends ---------------------------------------------------
            if (!f.Closed)
            {
                if (!f.StartReaches)
                {
                    o.Add(new WalkwayPoint { Kind = "door", Sev = 1, At = f.StartAt, Act = "show", Text = "its start " + f.StartWord });
                }
                if (!f.EndReaches)
                {
                    o.Add(new WalkwayPoint { Kind = "door", Sev = 1, At = f.EndAt, Act = "show", Text = "its end " + f.EndWord });
                }
            }

            // --- the width --------------------------------------------------
            double least = Prof(p, "walk_least", 1200);
            double tw = t == null ? 0 : t.WidthOf(p);
            // Under the least width is severity 0 and the type's width is not checked as well;
            // only a path that clears the least width is held to its type.
            if (f.WidthMm < least - 0.5)
            {
                o.Add(new WalkwayPoint
                {
                    Kind = "width", Sev = 0, Act = "edit",
                    Text = "width " + len(f.WidthMm) + ", under the least clear width " + len(least)
                });
            }
            else if (tw > 0 && f.WidthMm < tw - 0.5)
            {
                o.Add(new WalkwayPoint
                {
                    Kind = "width", Sev = 1, Act = "edit",
                    Text = "width " + len(f.WidthMm) + ", narrower than its type's " + len(tw)
                });
            }

            // --- passing places ---------------------------------------------
            int asked = PassingAsked(f.LengthMm, f.WidthMm, p);
            // Only a shortfall is reported; placing more passing places than asked says nothing.
            if (asked > w.Passing.Count)
            {
                o.Add(new WalkwayPoint
                {
                    Kind = "passing", Sev = 1, Act = "passing", At = f.Mid,
                    Text = "a long narrow path: " + len(f.LengthMm) + " at " + len(f.WidthMm) + " wide asks "
                           + asked + " passing place" + (asked == 1 ? "" : "s")
                           + " (one every " + len(Prof(p, "walk_pass_every", 50000)) + "), "
                           + w.Passing.Count + " placed — Add Passing Place where you want one"
                });
            }

            // --- crossings that were asked for but could not be cut -----------
            foreach (string s in f.Skipped)
            {
                // A skipped crossing whose sentence offers a refuge gets the refuge action, so the
                // wording of that sentence decides the action.
                o.Add(new WalkwayPoint { Kind = "nocut", Sev = 1, Act = s.Contains("Cut a Refuge Here") ? "refuge" : "show", Text = s });
            }

            // --- refuges: information, with both ends tactile -----------------
            foreach (string s in f.RefugeWords)
            {
                o.Add(new WalkwayPoint { Kind = "refuge", Sev = 2, Act = "show", At = f.Mid, Text = s + " — one crossing on each aisle, tactile at both ends" });
            }

            // --- the ramps --------------------------------------------------
            foreach (string s in f.LevelSay)
            {
                o.Add(new WalkwayPoint { Kind = "level", Sev = 1, Act = "level", At = f.Mid, Text = s });
            }
            foreach (string s in f.LevelInfo)
            {
                o.Add(new WalkwayPoint { Kind = "steps", Sev = 2, Act = "show", At = f.Mid, Text = s });
            }

            // --- openings onto the carriageway: information, not action -------
            foreach (WalkwayFacts.Opening op in f.Openings)
            {
                o.Add(new WalkwayPoint
                {
                    Kind = "flush", Sev = 2, Act = "show", At = op.At,
                    Text = "a car could enter here: "
                           + op.Word.Replace("{0}", len(op.Mm))
                           + " (over " + len(FlushOpeningMm) + ") — information; nothing is placed by itself"
                });
            }

            // --- the line when there is nothing else to say -------------------
            if (o.Count == 0 || o.All(x => x.Sev >= 2))
            {
                int cr = f.CrossingCount;
                int cu = f.CutCount;
                o.Insert(0, new WalkwayPoint
                {
                    Kind = "ok", Sev = 3, Act = "show",
                    Text = f.Ends + " · width " + len(f.WidthMm) + " · " + cr + " crossing" + (cr == 1 ? "" : "s")
                           + " · " + cu + " kerb cut" + (cu == 1 ? "" : "s")
                           + (f.Units.Length > 0 ? " · " + f.Units : "")
                           + (f.LevelWords.Length > 0 ? " · " + f.LevelWords : "")
                });
            }
            return o;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
