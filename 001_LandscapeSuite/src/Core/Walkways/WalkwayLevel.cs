using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// One level pick on a walkway: the point picked, the level there, where it came
    /// from, how it was picked, and the label given to it so the plan can show it.
    /// Stored as one word per pick, picks joined by semicolons.
    /// </summary>
    public sealed class WalkwayLevel
    {
        public LayPt At;
        public double LevelMm;

        /// <summary>How the level was picked; empty for a level that was typed.</summary>
        public string Pick = "";
        public string From = "typed";
        public string Label = "";   // the user's own words for this one, empty until given

        public string ToWord()
        {
            // X and Y are rounded to 0.1 mm; the level keeps round-trip precision. Pipes and
            // semicolons in the label become spaces, since they separate fields and picks.
            return R(At.X) + "," + R(At.Y) + "|" + LevelMm.ToString("R", Inv)
                 + "|" + From + "|" + Pick + "|" + (Label ?? "").Replace("|", " ").Replace(";", " ");
        }

        public static WalkwayLevel Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            string[] p = s.Split('|');
            // Point and level are needed; the fields after them are optional and fall back to
            // "typed" and empty, so shorter older words still read.
            if (p.Length < 2) return null;
            string[] xy = p[0].Split(',');
            double x, y, l;
            // Any unreadable number drops the whole pick by returning null rather than throwing.
            if (xy.Length != 2 || !double.TryParse(xy[0], NumberStyles.Float, Inv, out x)
                || !double.TryParse(xy[1], NumberStyles.Float, Inv, out y)
                || !double.TryParse(p[1], NumberStyles.Float, Inv, out l)) return null;
            return new WalkwayLevel { At = new LayPt(x, y), LevelMm = l,
                From = p.Length > 2 ? p[2] : "typed",
                Pick = p.Length > 3 ? WalkwayLevels.PickWord(p[3]) : "",
                Label = p.Length > 4 ? p[4] : "" };
        }

        public static string Words(IEnumerable<WalkwayLevel> l)
        {
            // Null picks are left out, and a null list writes as an empty string.
            return string.Join(";", (l ?? new WalkwayLevel[0]).Where(x => x != null).Select(x => x.ToWord()));
        }

        public static List<WalkwayLevel> FromWords(string s)
        {
            var o = new List<WalkwayLevel>();
            // Empty items are skipped and unreadable picks dropped, so one bad pick does not lose
            // the rest.
            foreach (string v in (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                WalkwayLevel w = Parse(v);
                if (w != null) o.Add(w);
            }
            return o;
        }

        private static string R(double v) { return Math.Round(v, 1).ToString("R", Inv); }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// One stretch of a level change, a flight or a landing, between S0 and S1
    /// along the path. Up is the direction of climb.
    /// </summary>
    public sealed class WalkwaySpan
    {
        public double S0, S1;
        public bool Up;
        public double SlopeN;
    }

    /// <summary>
    /// One level change along a walkway: where it runs, the levels at each end, its
    /// grade and steps, and how it is split into flights and landings. Fits records
    /// whether the change could be taken within the allowed grade.
    /// </summary>
    public sealed class WalkwayLevelChange
    {
        public double S0, S1;
        public double From, To;

        public double SlopeN;
        public double RiserMm, GoingMm;
        public string Pick = "";

        public bool Fits = true;

        public List<WalkwaySpan> Flights = new List<WalkwaySpan>();
        public List<WalkwaySpan> Landings = new List<WalkwaySpan>();
        public List<double> Risers = new List<double>();   // the riser height each flight is cut to, mm
        public string Word = "";
        public string Why = "";

        public double RunMm { get { return S1 - S0; } }
        public double RiseMm { get { return To - From; } }
        public bool Up { get { return To > From; } }
    }

    /// <summary>
    /// The level plan over the picks: its level changes, and the sentences to be
    /// acted on and read for information.
    /// </summary>
    public sealed class WalkwayLevelPlan
    {
        public List<WalkwayLevelChange> Changes = new List<WalkwayLevelChange>();
        public List<string> Say = new List<string>();
        public List<string> Info = new List<string>();

        public double RiseMm
        {
            get
            {
                if (Changes.Count == 0) return 0;
                // The rise is highest level less lowest over all changes, not the sum of each
                // change, so up 300 then down 300 gives 300.
                return Changes.Max(c => Math.Max(c.From, c.To)) - Changes.Min(c => Math.Min(c.From, c.To));
            }
        }

        public string Words(Func<double, string> len)
        {
            if (Changes.Count == 0) return "";
            return "levels " + string.Join(" · ", Changes.Select(c => c.Word));
        }
    }
}
