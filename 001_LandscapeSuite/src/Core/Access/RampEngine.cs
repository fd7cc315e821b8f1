using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// The ramp arithmetic, in the same numbers the manual writes.
    ///
    ///   • RISE   = how much height to lose = the LEVELS you clicked along the path.
    ///              NOT the land you drew over — ramp fall ≜ level rise along the path.
    ///   • RUN    = the ramp map's RAMP LENGTH = rise × gradient.
    ///   • FLIGHT = one run = ramp length ÷ number of flights.
    ///   • PATH   = landing at the foot + ramp length + (landings between) × landing length.
    ///
    /// A ramp fits when the clicked path is at least as long as the ramp with its landings.
    ///
    /// Switchbacks always take an even number of flights, half on each arm.
    ///
    /// No AutoCAD references. The result carries lines and named pieces in graph-relative
    /// millimetres.
    /// </summary>
    public static class RampEngine
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Half a millimetre of slack in the fit test, so a path that is short only by rounding
        /// still counts as long enough.
        /// </summary>
        private const double Eps = 0.5; // mm

        public static string Slope(double n) => "1:" + RampSpec.N(n);

        /// <summary>
        /// The manual's question, turned around. You said how far you can go (the clicks) and
        /// which levels. This works out every ramp that fits that gap — straight, then each
        /// switchback side — and keeps the ones that fit.
        /// </summary>
        public static RampResult Fits(RampInput inp, Func<double, string> len)
        {
            // Without a formatter, lengths print as whole millimetres in the invariant culture,
            // e.g. 1234.6 becomes "1235".
            if (len == null) len = v => v.ToString("0", Inv);
            // Rise and path are copied before the null check so that even the "nothing to lay"
            // result reports them, as zero.
            var res = new RampResult { RiseMm = inp?.RiseMm ?? 0, PathMm = inp?.PathMm ?? 0 };

            if (inp == null || inp.Spec == null) { res.None = "nothing to lay"; return res; }
            // Under 100 mm between the clicks is read as a single click, not as a very short path.
            if (res.PathMm < 100) { res.None = "the two clicks are one point — click the low end, then the high end"; return res; }
            if (res.RiseMm < 1) { res.None = "the two levels are the same (" + Lv(inp.ZA, len) + ") — a level path needs no ramp"; return res; }
            // Path over rise is the slope the ground already has: 12000 mm over 500 mm is 1:24,
            // and with a gentle slope of 1:20 that is no steeper, so a note is added. A ramp is
            // still searched for.
            if (res.PathMm / res.RiseMm >= inp.Spec.Gentle - 1e-6)
                res.Notes.Add("your path itself is " + Slope(res.PathMm / res.RiseMm) +
                              ", no steeper than the gentle slope " + Slope(inp.Spec.Gentle) +
                              " — it could be a plain path with no ramp");

            foreach (double n in inp.Spec.Gradients)
            {
                // A zero or negative gradient would give a ramp of zero or negative length, so it
                // is skipped.
                if (n <= 0) continue;
                var s = Straight(inp, n, len);
                // A straight ramp that fits stops the search at this gradient, so no switchback is
                // offered beside it.
                if (s != null && s.Fits) { res.Fits.Add(s); continue; }
                if (s != null) res.Notes.Add(s.Words);

                var a = Switchback(inp, n, +1, len);
                var b = Switchback(inp, n, -1, len);
                var both = new[] { a, b }.Where(x => x != null).ToList();
                // Fitting switchbacks are ordered by least overlap with obstacles, and on a tie
                // the +1 side comes first.
                var open = both.Where(x => x.Fits).OrderBy(x => x.OverlapMm2).ThenBy(x => x.Side < 0 ? 1 : 0).ToList();
                if (open.Count == 0)
                {
                    // When neither side fits, only the first side's reason is kept, because both
                    // sides fail the same width test.
                    if (both.Count > 0) res.Notes.Add(both[0].Words);
                }
                else res.Fits.AddRange(open);
            }

            // The "your path itself" note is advice rather than a reason for failure, so it is
            // left out of the list of reasons.
            if (res.Fits.Count == 0)
                res.None = "no ramp fits between these clicks: " +
                           string.Join("; ", res.Notes.Where(x => !x.StartsWith("your path itself", StringComparison.Ordinal)));
            return res;
        }

        /// <summary>Flights for a given rise and total run, bearing the rule's cap.</summary>
        public static int FlightsFor(double rise, double run, RampSpec sp, bool even)
        {
            // no flight rising more than LandRise
            double flightAt = sp.LandRise > 0 ? sp.LandRise : rise;
            // A cap of zero or less turns that cap off. The whole rise or run then stands in for
            // it, and this rule adds no flights.
            double runAt = sp.LandAfter > 0 ? sp.LandAfter : run;
            // The 1e-9 stops a rise that is an exact multiple from gaining a flight through float
            // error. For example, 900 mm over a 300 mm cap gives 3 flights, not 4.
            int n = Math.Max(1, (int)Math.Ceiling(rise / flightAt - 1e-9));
            // and no run longer than LandAfter: add flights until the run fits
            while (n < 400 && run / n > runAt + 1e-6) n++;
            // and no flight longer than this grade's longest
            double longest = sp.LongestAt(rise > 0 ? run / rise : 0);
            while (n < 400 && run / n > longest + 1e-6) n++;
            // Rounding up to an even number comes last, so each switchback arm gets the same
            // count. For example, 3 flights becomes 4, which is 2 per arm.
            if (even && n % 2 == 1) n++;
            // The while loops stop at 400, so with a very small cap the result can be 400, or 401
            // when even is asked for.
            return n;
        }

        /// <summary>
        /// One arm, straight ahead, from A to B at the gradient.
        /// </summary>
        public static RampFit Straight(RampInput inp, double n, Func<double, string> len)
        {
            var sp = inp.Spec;
            double rise = inp.RiseMm, path = inp.PathMm;
            double W = sp.W, L = sp.LandL;
            double landBetween = sp.LandBetweenL;

            // The run is the rise times the gradient: a 600 mm rise at 1:15 gives a 9000 mm ramp.
            double ramp = rise * n;
            // Flights are at least 1, so the division by flights below never divides by zero.
            int flights = FlightsFor(rise, ramp, sp, false);
            double flight = ramp / flights;

            // PATH = landing at the foot + ramp + (landings between) × length.
            double needPath = L + ramp + (flights - 1) * landBetween;

            var fit = new RampFit
            {
                Kind = "straight", N = n, Flights = flights, LandingsBetween = flights - 1,
                FlightMm = flight, RampMm = ramp,
            };
            fit.Name = "Straight " + Slope(n);

            // When the path is too short, the result is returned with no pieces, lines or area.
            // Only the name and the reason are filled.
            if (path < needPath - Eps)
            {
                fit.Fits = false;
                fit.Words = fit.Name + " needs " + len(needPath) + " (" + flights + " flight" + (flights == 1 ? "" : "s") +
                            " of " + len(flight) +
                            (flights > 1 ? ", " + (flights - 1) + " landing" + (flights == 2 ? "" : "s") + " between" : "") +
                            ", a landing at the foot) — your path is " + len(path);
                return fit;
            }

            // The frame runs along A→B with u along the path and the ramp centred on it. A sits at
            // u = 0, the low end.
            var fr = new AccessFrame(inp.A, inp.B - inp.A, +1);         // u = along the path
            double Y0 = -W / 2, Y1 = W / 2;

            // ── landing at A (the foot) ──
            fit.FootMm = L + (path - needPath); // any extra run goes to the foot landing
            // Any path beyond the minimum lengthens the foot landing, so the top of the last
            // flight ends exactly at B. For example, with a 14000 mm path and needPath 12500, the
            // foot is L + 1500.
            fit.Pieces.Add(AccessGeom.Landing(fr, 0, L + (path - needPath), Y0, Y1, inp.ZA, "landing"));

            double x = L + (path - needPath), z = inp.ZA;
            // Each flight climbs an equal share of the rise. Despite its name, landRun is a
            // height, not a length.
            double landRun = rise / flights;
            for (int i = 0; i < flights; i++)
            {
                var f1 = AccessGeom.Flight(fr, x, x + flight, Y0, Y1, z, z + landRun, n, true);
                fit.Pieces.Add(f1);
                fit.Lines.Add(AccessGeom.Line(fr, "break", x, Y0, x, Y1));
                fit.Lines.Add(AccessGeom.RampMark(f1));
                fit.Texts.Add(new AccessText { Role = "slope", Text = Slope(n),
                    At = fr.At(x + flight / 2, Y1), Away = fr.N, AngleRad = Ang(fr.U) });

                x += flight; z += landRun;
                // A landing is added between flights only, never after the last one, so the ramp
                // ends at the top of a flight.
                if (i + 1 < flights)
                {
                    fit.Lines.Add(AccessGeom.Line(fr, "break", x, Y0, x, Y1));
                    fit.Pieces.Add(AccessGeom.Landing(fr, x, x + landBetween, Y0, Y1, z, "landing"));
                    x += landBetween;
                }
            }

            // ── rails / control edges along the sides ──
            int rails = sp.RailsFor(rise);
            // The rails start RailOver back onto the foot landing and run RailOver past B. This is
            // why they are longer than the ramp.
            double ry = L + (path - needPath) - sp.RailOver;       // from ON the landing
            double rend = path + sp.RailOver;
            if (rails >= 1) fit.Lines.Add(AccessGeom.Line(fr, "rail", ry, Y1 - sp.RailInset, rend, Y1 - sp.RailInset));
            if (rails >= 2) fit.Lines.Add(AccessGeom.Line(fr, "rail", ry, Y0 + sp.RailInset, rend, Y0 + sp.RailInset));
            foreach (var l in fit.Lines.Where(l => l.Role == "rail")) fit.Rails.Add(l.Length);

            // ── an upstand instead of a rail ──
            if (sp.OpenEdge == "upstand")
            {
                // The upstand runs along the Y1 edge only, from the top of the foot landing to B,
                // with no overrun.
                var up = AccessGeom.Line(fr, "upstand", L + (path - needPath), Y1, path, Y1);
                // This throws when OpenEdge is "upstand" but Upstand has no value.
                up.WidthMm = sp.Upstand.Value;
                fit.Lines.Add(up);
                fit.UpstandMm = up.Length;
            }

            // Grooves are added after the rails, because the "rail" groove mode copies the rail
            // lines that already exist.
            Grooves(fit, fr, sp, Y0, Y1);

            AccessCount.Add(fit.Counts, sp.RailItem, "", "rail", fit.Lines.Where(l => l.Role == "rail").Sum(l => l.Length));
            AccessCount.Add(fit.Counts, "", "upstand", "upstand", fit.UpstandMm);

            fit.Texts.Add(new AccessText { Role = "label", At = fr.At((L + (path - needPath)) / 2, Y0), Away = fr.N * -1, AngleRad = Ang(fr.U) });
            fit.Outline = AccessGeom.Outline(fit.Pieces);
            fit.AreaMm2 = fit.Pieces.Sum(p => p.AreaMm2);
            fit.WalkMm = path;

            double ov;
            fit.Hits = AccessGeom.Hits(fit.Pieces, inp.Obstacles, out ov);
            fit.OverlapMm2 = ov;
            fit.Words = Words(fit, len);
            return fit;
        }

        /// <summary>
        /// The folded ramp. Half the flights run out along one arm, a turn landing joins them
        /// at the fold, and the rest come back on a second arm beside the first.
        /// </summary>
        public static RampFit Switchback(RampInput inp, double n, int side, Func<double, string> len)
        {
            var sp = inp.Spec;
            double rise = inp.RiseMm, path = inp.PathMm;
            double W = sp.W, L = sp.LandL;

            double ramp = rise * n;
            int flights = FlightsFor(rise, ramp, sp, true);
            int per = flights / 2;
            // landing between flights on either arm
            double lBetween = sp.LandBetweenL;
            double flight = ramp / flights;

            // The arms' centres are one ramp width plus the fold gap apart: with W 1500 and a gap
            // of 100, sep is 1600.
            double sep = W + sp.FoldGap;                  // between the arms' centres
            // turn landing no shorter than a landing length
            double turn = Math.Max(sp.TurnL, L);

            var turnU = inp.B - inp.A; double tlen = turnU.Length;
            // When A and B coincide, +x is used as the direction so the frame stays defined.
            turnU = tlen > 1e-9 ? turnU * (1.0 / tlen) : new LayPt(1, 0);
            var turnN = new LayPt(-turnU.Y, turnU.X) * (side < 0 ? -1 : 1);

            // The frame is turned: flights run across A→B (along U), and the second arm is set off
            // toward B (along N). The side sign picks which way the fold points.
            var fr = new AccessFrame { O = inp.A, U = turnN, N = turnU };

            var fit = new RampFit
            {
                Kind = "switchback", N = n, Side = side < 0 ? -1 : 1, Flights = flights,
                LandingsBetween = flights - 2, FlightMm = flight, RampMm = ramp,
            };
            fit.Turn = AccessGeom.Compass(turnN);
            fit.Name = "Switchback " + Slope(n) + " · turn " + fit.Turn;

            // For a switchback, the clicked distance only has to hold the two arms side by side.
            // How far the arms run out is never checked against the path.
            if (path < sep - Eps)
            {
                fit.Fits = false;
                fit.Words = fit.Name + " needs its two flights side by side, " + len(sep) + " apart (" +
                            len(W) + " + " + len(sp.FoldGap) + " between) — your clicks are " + len(path) + " apart";
                return fit;
            }

            double z = inp.ZA, zr = rise / flights;

            // ── landing at the foot ──
            fit.Pieces.Add(AccessGeom.Landing(fr, 0, L, -W / 2, W / 2, z, "landing"));
            fit.FootMm = L;
            double x = L;

            // outbound arm
            for (int i = 0; i < per; i++)
            {
                var p = AccessGeom.Flight(fr, x, x + flight, -W / 2, W / 2, z, z + zr, n, true);
                fit.Pieces.Add(p);
                Marks(fit, fr, p, x, x + flight, -W / 2, W / 2, n, -1);
                x += flight; z += zr;
                if (i + 1 < per)
                {
                    fit.Pieces.Add(AccessGeom.Landing(fr, x, x + lBetween, -W / 2, W / 2, z, "landing"));
                    x += lBetween;
                }
            }

            // landing at the fold
            double x1 = x; fit.Pieces.Add(AccessGeom.Landing(fr, x1, x1 + turn, -W / 2, sep + W / 2, z, "turn"));
            // The return arm starts at the near edge of the turn landing and runs back toward u =
            // 0.
            x = x1;

            // return arm
            for (int i = 0; i < per; i++)
            {
                // The return flights are laid from x − flight up to x, and the false flag marks
                // that they climb the other way along U.
                var p = AccessGeom.Flight(fr, x - flight, x, sep - W / 2, sep + W / 2, z, z + zr, n, false);
                fit.Pieces.Add(p);
                Marks(fit, fr, p, x - flight, x, sep - W / 2, sep + W / 2, n, +1);
                x -= flight; z += zr;
                if (i + 1 < per)
                {
                    fit.Pieces.Add(AccessGeom.Landing(fr, x - lBetween, x, sep - W / 2, sep + W / 2, z, "landing"));
                    x -= lBetween;
                }
            }

            // landing at the foot of the return arm, carried to whichever of path or the
            // fold edge is further along
            double endN = Math.Max(sep + W / 2, path);
            // The top landing sits at level ZB and reaches across to B when the path is wider than
            // the two arms.
            fit.Pieces.Add(AccessGeom.Landing(fr, 0, L, sep - W / 2, endN, inp.ZB, "landing"));

            // ── rails down both sides of the whole run ──
            int rails = sp.RailsFor(rise);
            double inset = sp.RailInset;
            // Both arms end at u = L, so the rails start RailOver short of L, on the foot and top
            // landings.
            double rend = L - sp.RailOver;   // from ON the foot landing
            if (rails >= 1) fit.Lines.Add(new AccessLine { Role = "rail", Pts = new List<LayPt>
            {
                fr.At(rend, -W / 2 + inset),
                fr.At(x1 + turn - inset, -W / 2 + inset),   // around the turn
                fr.At(x1 + turn - inset, sep + W / 2 - inset),
                fr.At(rend, sep + W / 2 - inset),
            }});
            // The inner rail turns at x1, the near edge of the turn landing, inside the outer
            // rail, which turns at x1 + turn − inset.
            if (rails >= 2) fit.Lines.Add(new AccessLine { Role = "rail", Pts = new List<LayPt>
            {
                fr.At(rend, W / 2 - inset),
                fr.At(x1, W / 2 - inset),
                fr.At(x1, sep - W / 2 + inset),
                fr.At(rend, sep - W / 2 + inset),
            }});
            foreach (var l in fit.Lines.Where(l => l.Role == "rail")) fit.Rails.Add(l.Length);

            // grooves follow the folded edges too
            GroovesFold(fit, fr, sp, W, sep, x1, turn);

            AccessCount.Add(fit.Counts, sp.RailItem, "", "rail", fit.Lines.Where(l => l.Role == "rail").Sum(l => l.Length));

            fit.Texts.Add(new AccessText { Role = "label", At = fr.At(L / 2, -W / 2), Away = fr.N * -1, AngleRad = Ang(fr.U) });
            fit.Outline = AccessGeom.Outline(fit.Pieces);
            fit.AreaMm2 = fit.Pieces.Sum(p => p.AreaMm2);
            // along the centre line of one loop to the far end and back
            fit.WalkMm = (x1 + turn / 2) + sep + ((x1 + turn / 2) - L / 2) + Math.Max(0, path - sep);

            double ov;
            fit.Hits = AccessGeom.Hits(fit.Pieces, inp.Obstacles, out ov);
            fit.OverlapMm2 = ov;
            fit.Words = Words(fit, len);
            return fit;
        }

        private static void Marks(RampFit f, AccessFrame fr, AccessPiece p, double a0, double a1, double c0, double c1, double n, int textSide)
        {
            // break marks at both ends, then the ramp mark
            f.Lines.Add(AccessGeom.Line(fr, "break", a0, c0, a0, c1));
            f.Lines.Add(AccessGeom.Line(fr, "break", a1, c0, a1, c1));
            f.Lines.Add(AccessGeom.RampMark(p));
            f.Texts.Add(new AccessText { Role = "slope", Text = Slope(n),
                At = fr.At((a0 + a1) / 2, textSide < 0 ? c0 : c1), Away = fr.N * (textSide < 0 ? -1 : 1), AngleRad = Ang(fr.U) });
        }

        private static void Grooves(RampFit f, AccessFrame fr, RampSpec sp, double c0, double c1)
        {
            if (sp.GrooveWhere == "none") return;
            // This throws when grooves are wanted but GrooveW has no value.
            double w = sp.GrooveW.Value;
            if (sp.GrooveWhere == "rail")
            {
                // ToList takes a copy first, because this loop adds to the same Lines list it
                // reads.
                foreach (var l in f.Lines.Where(l => l.Role == "rail").ToList())
                    f.Lines.Add(new AccessLine { Role = "groove", Pts = new List<LayPt>(l.Pts), WidthMm = w });
                return;
            }
            // grooves along both edges of each flight
            foreach (var p in f.Pieces.Where(x => x.Role == "flight"))
            {
                // Each flight's u range is read back from its low corners, so it works for flights
                // running either way.
                double a0 = fr.U.Dot(p.LowA - fr.O), a1 = fr.U.Dot(p.HighA - fr.O);
                f.Lines.Add(AccessGeom.Line(fr, "groove", a0, c0 + w / 2, a1, c0 + w / 2)); f.Lines[f.Lines.Count - 1].WidthMm = w;
                f.Lines.Add(AccessGeom.Line(fr, "groove", a0, c1 - w / 2, a1, c1 - w / 2)); f.Lines[f.Lines.Count - 1].WidthMm = w;
            }
        }

        private static void GroovesFold(RampFit f, AccessFrame fr, RampSpec sp, double W, double sep, double X1, double turn)
        {
            if (sp.GrooveWhere == "none") return;
            double w = sp.GrooveW.Value;
            if (sp.GrooveWhere == "rail")
            {
                foreach (var l in f.Lines.Where(l => l.Role == "rail").ToList())
                    f.Lines.Add(new AccessLine { Role = "groove", Pts = new List<LayPt>(l.Pts), WidthMm = w });
                return;
            }
            foreach (var p in f.Pieces.Where(x => x.Role == "flight"))
            {
                double a0 = fr.U.Dot(p.LowA - fr.O), a1 = fr.U.Dot(p.HighA - fr.O);
                // The cross extent comes from the two low corners, and Min/Max orders it for the
                // outbound and return arms alike.
                double c0 = fr.N.Dot(p.LowA - fr.O), c1 = fr.N.Dot(p.LowB - fr.O);
                double lo = Math.Min(c0, c1), hi = Math.Max(c0, c1);
                f.Lines.Add(AccessGeom.Line(fr, "groove", a0, lo + w / 2, a1, lo + w / 2)); f.Lines[f.Lines.Count - 1].WidthMm = w;
                f.Lines.Add(AccessGeom.Line(fr, "groove", a0, hi - w / 2, a1, hi - w / 2)); f.Lines[f.Lines.Count - 1].WidthMm = w;
            }
        }

        public static string Words(RampFit f, Func<double, string> len)
        {
            var bits = new List<string>();
            bits.Add(f.Name);
            bits.Add(f.Flights + " flight" + (f.Flights == 1 ? "" : "s") + " of " + len(f.FlightMm) +
                     (f.LandingsBetween > 0 ? ", " + f.LandingsBetween + " landing" + (f.LandingsBetween == 1 ? "" : "s") + " between" : ""));
            if (!f.IsSwitchback) bits.Add("foot " + len(f.FootMm));
            bits.Add("walk " + len(f.WalkMm));
            if (f.Rails.Count > 0)
                bits.Add("rails " + (f.Rails.Count == 2 && Math.Abs(f.Rails[0] - f.Rails[1]) < 1
                    ? "2 × " + len(f.Rails[0]) : string.Join(" + ", f.Rails.Select(len))));
            else bits.Add("no rails");
            // The area is in mm², so dividing by 1e6 gives m².
            bits.Add((f.AreaMm2 / 1e6).ToString("0.0", Inv) + " m²");
            if (f.Hits.Count > 0) bits.Add("stands on " + string.Join(", ", f.Hits));
            return string.Join(" · ", bits);
        }

        private static double Ang(LayPt u) => Math.Atan2(u.Y, u.X);

        /// <summary>
        /// A level within half a millimetre of zero is shown as ±, otherwise with its sign and
        /// size.
        /// </summary>
        private static string Lv(double mm, Func<double, string> len)
            => (mm > +Eps ? "+" : mm < -Eps ? "-" : "±") + len(Math.Abs(mm));
    }
}
