using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    // ==================================================================
    // walkway levels — the levels set along a walkway pick the route: every
    // change between two levels is resolved to a way to make it (a gentle
    // path, a ramp with flights and landings, or steps), and each one says
    // why when it does not fit.
    // ==================================================================
    public static class WalkwayLevels
    {
        /// <summary>
        /// Order matters to Try, which reports the ways in this order; PickWord maps any text onto
        /// one of these three or onto "".
        /// </summary>
        public static readonly string[] Picks = new[] { "gentle", "ramp", "steps" };

        // a profile row, or the default when the profile has none
        private static double Prof(CarParkProfile p, string k, double d)
        {
            // A missing profile, or a row at zero or below, falls back to the default, so a
            // profile cannot set a limit to zero.
            double v = p == null ? 0 : p[k];
            return v > 0 ? v : d;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string PickWord(string s)
        {
            string t = (s ?? "").Trim().ToLowerInvariant();
            // Only the first letter counts: "Ramped", "r" and "RAMP" all read as "ramp", and
            // anything else, blank included, is "" (not picked).
            return t.StartsWith("g", StringComparison.Ordinal) ? "gentle"
                : t.StartsWith("r", StringComparison.Ordinal) ? "ramp"
                : t.StartsWith("s", StringComparison.Ordinal) ? "steps" : "";
        }

        public static string Word(string pick)
        {
            switch (PickWord(pick)) { case "gentle": return "Gentle"; case "ramp": return "Ramp"; case "steps": return "Steps"; }
            return "Not Picked";
        }

        // a slope as 1:n (n = run per rise); zero or less is level
        public static string SlopeWord(double n)
        {
            if (!(n > 0)) return "level";
            // From 100 up the ratio is rounded to a whole number; below that one decimal is kept,
            // so 12.345 shows as "1:12.3".
            return "1:" + (n >= 100 ? Math.Round(n).ToString("0", Inv) : n.ToString("0.#", Inv));
        }

        // a level in drawing units with its sign, decimals by unit (mm 0, cm 1, else 2)
        public static string LevelWord(double mm, double mmPerU, string unit)
        {
            // A non-positive mmPerU is taken as 1, so the level shows in mm rather than dividing
            // by zero.
            double v = mm / (mmPerU > 0 ? mmPerU : 1);
            int dp = unit == "mm" ? 0 : unit == "cm" ? 1 : 2;
            string num = Math.Abs(v).ToString("F" + dp, Inv);
            // A value that rounds to zero at the chosen decimals shows as "±", so -0.004 m shows
            // "±0.00", never "-0.00".
            return (Math.Abs(v) < 0.5 * Math.Pow(10, -dp) ? "±" : v > 0 ? "+" : "-") + num;
        }

        // -----------------------------------------------------------------
        // THE PLAN — one path, every level it is set to, every change between
        // them resolved to a way to make it. A way is picked per change; with
        // nothing picked the change is only reported, never tried.
        // -----------------------------------------------------------------

        /// <summary>The ordered PLAN — one outcome per change between the levels the path is set to,
        /// in running order, and a say line for anything that does not fit.</summary>
        public static WalkwayLevelPlan Plan(WalkwayLine line,
                                            IList<WalkwayLevel> levels,
                                            double widthMm, CarParkProfile p,
                                            Func<double, string> len)
        {
            var plan = new WalkwayLevelPlan();
            // Fewer than two levels or a path under 1 unit long give an empty plan, with no
            // changes and nothing said.
            if (line == null || levels == null || levels.Count < 2 || line.Length < 1) return plan;
            if (len == null) len = v => v.ToString("0", Inv);

            // (level, where on the path) — ordered along it, coincident ones kept in their given order
            var pts = levels.Where(l => l != null)
                            .Select(l => (L: l, S: Walkway.Nearest(line, l.At)))
                            .OrderBy(x => x.S)
                            .ToList();

            // Each change belongs to its later level: b's Pick decides how the stretch from a to b
            // is made, so the first level's pick is never read.
            for (int j = 1; j < pts.Count; j++)
            {
                var a = pts[j - 1];
                var b = pts[j];
                var ch = Change(a.S, b.S, a.L.LevelMm, b.L.LevelMm, b.L.Pick, widthMm, p, len);
                plan.Changes.Add(ch);
                // A change with nothing picked is always Fits, yet it still goes to Say so the
                // user is told to choose.
                if (!ch.Fits || ch.Pick == "") plan.Say.Add(ch.Why);
                else if (ch.Pick == "steps") plan.Info.Add(ch.Why);
                // a gentle or ramped change that fits says nothing
            }
            return plan;
        }

        /// <summary>ONE change, resolved: which way, how it looks, and WHY when there
        /// is no good way.</summary>
        public static WalkwayLevelChange Change(double s0, double s1, double z0, double z1,
                                                string pick, double widthMm,
                                                CarParkProfile p, Func<double, string> len)
        {
            var c = new WalkwayLevelChange { S0 = s0, S1 = s1, From = z0, To = z1, Pick = PickWord(pick) };
            // Rise is unsigned; which way is up is left to c.Up.
            double rise = Math.Abs(z1 - z0);
            double run = s1 - s0;
            string at = "from " + Lv(z0, len) + " to " + Lv(z1, len) + " over " + len(run);

            // Under 1 mm of rise counts as level whatever was picked, and with nothing picked it
            // is marked gentle.
            if (rise < 1)                                                   // no rise at all
            {
                c.Word = "level " + len(run);
                c.Why = "level " + at;
                c.SlopeN = 0;
                c.Pick = c.Pick == "" ? "gentle" : c.Pick;
                return c;
            }
            // Levels under 1 unit apart along the path cannot carry a rise, so no way is tried.
            if (run < 1) { c.Fits = false; c.Word = "a rise of " + len(rise) + " in no length"; c.Why = "two levels at one point " + at + " — move one along the path"; return c; }

            double gentleMax = Prof(p, "walk_gentle", 20);     // at least 1:20 (gentle)
            double rampMax = Prof(p, "walk_ramp", 12);         // at least 1:12 (ramp)

            switch (c.Pick)
            {
                case "gentle":
                    c.SlopeN = run / rise;
                    c.Flights.Add(new WalkwaySpan { S0 = s0, S1 = s1, Up = c.Up, SlopeN = c.SlopeN });
                    // A larger n is flatter, so fitting means run/rise at least gentleMax; the
                    // 1e-6 lets an exact 1:20 pass.
                    c.Fits = c.SlopeN >= gentleMax - 1e-6;
                    c.Word = "a gentle path " + SlopeWord(c.SlopeN) + " over " + len(run);
                    c.Why = c.Fits
                        ? "a gentle path " + SlopeWord(c.SlopeN) + " " + at + " — no rails, no landings"
                        : "too steep for a gentle path: " + SlopeWord(c.SlopeN) + " " + at
                            + "; a gentle path is " + SlopeWord(gentleMax) + " at most (it needs " + len(rise * gentleMax) + ") — pick Ramp or Steps";
                    break;

                case "ramp":                                 // flights and landings, steeper than gentle
                {
                    // enough flights that no flight rises more than landingRise
                    // nor runs longer than landingRun
                    double landingRise = Prof(p, "walk_land_rise", 500);
                    double landingRun = Prof(p, "walk_land_after", 9000);
                    double landingL = Prof(p, "walk_land_l", 1500);
                    // Fewest flights so none rises more than landingRise: a rise of 1200 with 500
                    // per flight gives ceil(2.4) = 3. The 1e-9 keeps an exact 1000 at 2, not 3.
                    int n = Math.Max(1, (int)Math.Ceiling(rise / landingRise - 1e-9));
                    // Flights are added until each, after landings take their length, runs no
                    // longer than landingRun; capped at 200 flights.
                    while (n < 200)
                    {
                        double flightLen = (run - (n - 1) * landingL) / n;
                        if (flightLen <= 0 || flightLen <= landingRun + 1e-6) break;
                        n++;
                    }
                    // Run 20000 with 3 flights and 1500 landings: (20000 - 3000) / 3 ≈ 5667 per
                    // flight.
                    double perRun = (run - (n - 1) * landingL) / n;
                    double hh = rise / n;
                    c.SlopeN = perRun > 0 ? perRun / hh : 0;
                    // Landings eat run without rise, so the flights themselves must still be no
                    // steeper than 1:rampMax.
                    c.Fits = perRun > 0 && c.SlopeN >= rampMax - 1e-6;
                    if (!c.Fits)
                    {
                        // The length it would need is worked out afresh at exactly 1:rampMax:
                        // enough flights that none runs past landingRun, plus their landings.
                        int n0 = Math.Max(1, (int)Math.Ceiling(rise / landingRise - 1e-9));
                        while (n0 < 200 && (rise / n0) * rampMax > landingRun + 1e-6) n0++;
                        double need = rise * rampMax + (n0 - 1) * landingL;
                        c.Word = "a ramp that does not fit (" + len(run) + " of " + len(need) + ")";
                        c.Why = "too short for a ramp " + at + ": at " + SlopeWord(rampMax) + " it needs " + len(need)
                            + " (" + n0 + " flight" + (n0 == 1 ? "" : "s") + (n0 > 1 ? " and " + (n0 - 1) + " landing" + (n0 == 2 ? "" : "s") + " of " + len(landingL) : "") + ") — pick Steps, or move a level to give it room";
                        // A ramp that does not fit is still drawn as one flight over the whole
                        // run, so it shows where it stands.
                        c.Flights.Add(new WalkwaySpan { S0 = s0, S1 = s1, Up = c.Up, SlopeN = run / rise });
                        c.SlopeN = run / rise;
                        break;
                    }

                    // Flights and landings are laid end to end from s0, and they fill the run
                    // exactly, since n flights plus n-1 landings make it up.
                    double at_ = s0;
                    for (int i = 0; i < n; i++)
                    {
                        c.Flights.Add(new WalkwaySpan { S0 = at_, S1 = at_ + perRun, Up = c.Up, SlopeN = c.SlopeN });
                        at_ += perRun;
                        if (i + 1 < n) { c.Landings.Add(new WalkwaySpan { S0 = at_, S1 = at_ + landingL }); at_ += landingL; }
                    }
                    c.Word = "a ramp " + SlopeWord(c.SlopeN) + " in " + n + " flight" + (n == 1 ? "" : "s")
                        + (n > 1 ? ", " + (n - 1) + " landing" + (n == 2 ? "" : "s") : "");
                    c.Why = c.Word + " " + at + " (a landing after " + len(landingRise) + " of rise or " + len(landingRun) + " of ramp, "
                        + len(landingL) + " × " + len(LandingWidth(widthMm, p)) + ")";
                    break;
                }

                case "steps":                                                // a path with risers
                {
                    double riserTry = Prof(p, "walk_step_rise", 150);
                    double goingT = Prof(p, "walk_step_going", 300);
                    // Riser count is the fewest that keep each at or under riserTry; the rise is
                    // then shared evenly, so 400 gives 3 risers of about 133.
                    int n = Math.Max(1, (int)Math.Ceiling(rise / riserTry - 1e-9));
                    c.RiserMm = rise / n;
                    c.GoingMm = goingT;
                    // n risers take n-1 goings between them; one riser needs no run.
                    double spanForSteps = (n - 1) * goingT;
                    c.Fits = spanForSteps <= run + 1e-6;
                    double mid = (s0 + s1) / 2;
                    // The flight of steps is centred on the change and starts no earlier than s0.
                    double from = Math.Max(s0, mid - spanForSteps / 2);
                    // When the steps do not fit, risers past the end are clamped to s1 and bunch
                    // there.
                    for (int i = 0; i < n; i++) c.Risers.Add(Math.Min(s1, from + i * goingT));
                    c.Word = "steps " + n + " × " + Math.Round(c.RiserMm).ToString("0", Inv) + " mm, " + (n - 1) + " going" + (n - 1 == 1 ? "" : "s") + " × " + len(goingT);
                    c.Why = c.Fits
                        ? c.Word + " " + at + " — steps are never the only way on an accessible route (information)"
                        : "too short for the steps " + at + ": " + n + " risers need " + len(spanForSteps) + " of goings — move a level to give them room";
                    break;
                }

                default:                                                // nothing picked: reported, never tried
                    c.Fits = true;
                    c.SlopeN = run / rise;
                    c.Word = "a change of " + len(rise) + " not picked";
                    c.Why = "a change of " + len(rise) + " " + at + " (" + SlopeWord(c.SlopeN) + ") with nothing picked — pick Gentle, Ramp or Steps (the path never tries by itself)";
                    return c;
            }
            return c;
        }

        /// <summary>Landing width — the path, wider only if the profile's
        /// walk_land_w asks for more.</summary>
        public static double LandingWidth(double widthMm, CarParkProfile p)
        {
            // The profile can only widen a landing; it is never narrower than the path.
            return Math.Max(widthMm, Prof(p, "walk_land_w", 1500));
        }

        /// <summary>The same change, each way, with what every one comes to —
        /// the comparison is what a choice is made FOR.</summary>
        public static string Try(double s0, double s1, double z0, double z1, double widthMm,
                                 CarParkProfile p, Func<double, string> len)
        {
            var outs = new List<string>();
            foreach (var pk in Picks)
            {
                var ch = Change(s0, s1, z0, z1, pk, widthMm, p, len);
                // Each way is worked out in full on the same change, even if it does not fit.
                outs.Add(Word(pk) + ": " + (ch.Fits ? ch.Word : "does not fit"));
            }
            return string.Join(" · ", outs);
        }

        private static string Lv(double mm, Func<double, string> len)
        {
            // A level within half a mm of zero is shown as ±, as LevelWord does.
            return (mm > 0.5 ? "+" : mm < -0.5 ? "-" : "±") + len(Math.Abs(mm));
        }
    }

    // -------------------------------------------------------------------
    // A LEVEL LABEL'S reading — one number with an optional level word in
    // front, an optional sign and an optional unit (mm, cm, m).
    // -------------------------------------------------------------------
    public static class LevelLabel
    {
        // FFL/FGL/SSL/TOC…: the level words a label may start with; the whole
        // text must be the label, nothing else around it.
        private static readonly Regex Rx = new Regex(
            @"^\s*(?:(?:FFL|FGL|SSL|TOC|TOW|BOW|TOP|BOT|LVL|LEVEL|EL|ELEV|FL|SL|GL|IL|CL|TL|RL)\.?\s*[:=]?\s*)?([+\-±]|\+/-)?\s*(\d+(?:[.,]\d+)?)\s*(mm|cm|m)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // value, unit word: "-1.22" -> (-1.22, ""); "m" "cm" "mm".
        public static bool Parse(string text, out double value, out string unitWord)
        {
            value = 0; unitWord = "";
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The minus sign U+2212 and the AutoCAD %%p / %%P plus-minus codes are made plain
            // before the match.
            var t = text.Replace('−', '-').Replace("%%p", "±").Replace("%%P", "±");
            var m = Rx.Match(t);
            if (!m.Success) return false;
            double v;
            // A comma decimal is turned into a point, so "1,25" reads as 1.25 whatever the
            // machine's culture.
            if (!double.TryParse(m.Groups[2].Value.Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v)) return false;
            string sign = m.Groups[1].Value;
            // Only a plain "-" makes the value negative; "+", "±" and "+/-" all leave it positive.
            value = sign == "-" ? -v : v;
            unitWord = m.Groups[3].Value.ToLowerInvariant();
            return true;
        }

        // the label's level in mm WITH ITS SIGN (m -> 1000, cm -> 10, mm -> 1);
        // a unit-less label takes mmPerU, the drawing's own mm per unit.
        public static bool Mm(string text, double mmPerU, out double mm)
        {
            mm = 0;
            double v;
            string w;
            if (!Parse(text, out v, out w)) return false;
            // A label with no unit takes the drawing's unit; a mmPerU of zero or below is taken as
            // mm.
            double u = w == "m" ? 1000 : w == "cm" ? 10 : w == "mm" ? 1 : (mmPerU > 0 ? mmPerU : 1);
            mm = v * u;
            return true;
        }
    }
}
