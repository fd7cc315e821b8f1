/*
 * Works out how paving units lie along each segment of a walkway path: straight runs, curves laid
 * in courses, and curves cut from a bond that cannot bend. Make walks the segments, splits the
 * width into courses one unit depth wide, and places joints along each course with Joints. It
 * counts pieces as full, cut, slivers or tapers by their area, and on curves it gathers joint
 * lines and a text note for each segment. On curves, Opening sets how wide a whole unit's joint
 * would open, and the CurveRule chooses between whole and tapered units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Walkways
{
    public static class WalkwaySurface
    {
        /// <summary>
        /// Returns the widest joint a whole unit of the given pitch opens at its outer edge, using
        /// the angle the pitch subtends at the inner radius, plus the laid gap. Example: pitch 200,
        /// depth 100, radius 2000 gives 2·asin(0.05)·100 ≈ 10.0 mm plus the gap. Radii at or below
        /// 1 mm, NaN or infinite return the gap alone.
        /// </summary>
        public static double Opening(double pitchMm, double depthMm, double innerRadiusMm, double gapMm)
        {
            if (!(innerRadiusMm > 1) || double.IsInfinity(innerRadiusMm)) return gapMm;
            return 2 * Math.Asin(Math.Min(1, pitchMm / (2 * innerRadiusMm))) * depthMm + gapMm;
        }

        /// <summary>
        /// Names the unit class by length for the curve note: up to 150 is setts, up to 200 is
        /// blocks, longer is flags.
        /// </summary>
        static string Kind(double l)
        {
            return l <= 150 ? "setts" : (l <= 200.000000001 ? "blocks" : "flags");
        }

        /// <summary>
        /// Segments shorter than 1 mm are skipped, but they still use up an Index, because the
        /// index is taken before that check. The len formatter defaults to metres with two
        /// decimals.
        /// </summary>
        public static WalkwaySurfaceResult Make(WalkwayLine line, double widthMm, WalkwayUnit u, CurveRule rule = CurveRule.ByUnit, Func<double, string> len = null)
        {
            if (len == null) len = Num;
            var r = new WalkwaySurfaceResult { Unit = u };
            if (line == null || u == null || !(widthMm > 1)) return r;
            double p = u.Pitch, d = u.Depth;
            double dir_half = widthMm / 2.0;
            // The 1e-9 keeps an exact multiple from gaining a course. For a 200×100 unit, width
            // 1500 gives 15 courses, and width 1550 gives 16 with a last span of 50.
            int courses = Math.Max(1, (int)Math.Ceiling(widthMm / d - 1e-9));
            int gi = 0;
            foreach (var s in line.Segs)
            {
                var g = new WalkwaySurfaceSeg { Index = gi++, Arc = !s.Straight };
                double length = s.Length;
                if (length < 1) continue;
                g.AreaM2 = length * widthMm / 1e6;
                var t = s.TangentAt(0);
                var right = new LayPt(-t.Y, t.X);
                // The origin is moved half the width off the start point, onto one edge of the
                // path.
                g.Origin = s.A - right * dir_half;
                g.AngleDeg = Math.Atan2(t.Y, t.X) * 180.0 / Math.PI;
                if (s.Straight)
                {
                    for (int c = 0; c < courses; c++)
                    {
                        double span = Math.Min(d, widthMm - c * d);
                        var jo = Joints(0, length, p, u.ShiftOf(c));
                        // Each course takes its own bond shift, and each piece is counted against
                        // the area of one full unit.
                        for (int k = 0; k + 1 < jo.Count; k++) Count(g.Tally, (jo[k + 1] - jo[k]) * span, p * d);
                    }
                    g.Way = "lay";
                    r.Segs.Add(g);
                    continue;
                }
                g.RadiusMm = s.Radius;
                var ctr = s.Centre;
                double sweep = s.Sweep, R = s.Radius;
                // Maps an offset across the width to a radius, so offsets run toward the centre
                // when the sweep is positive and away from it when it is negative.
                Func<double, double> rad_of = o => sweep > 0 ? R - o : R + o;
                if (!u.Courses)
                {
                    var ch = s.B - s.A;
                    var cl = ch.Length;
                    var ut = cl > 1e-9 ? ch * (1 / cl) : t;
                    var uright = new LayPt(-ut.Y, ut.X);
                    g.Origin = s.A - uright * dir_half;
                    g.AngleDeg = Math.Atan2(ut.Y, ut.X) * 180.0 / Math.PI;
                    g.Way = "cut";
                    // A bond that is not laid in courses is rotated to the chord. 85% of the unit
                    // count, rounded down, is booked as full and the rest of the rounded-up count
                    // as cut. Example: 3000×1500 with 200×100 units gives 225 units, 191 full and
                    // 34 cut.
                    double cells = Math.Floor(length * widthMm / (u.L * u.W) * 0.85);
                    g.Tally.Full = (int)cells;
                    g.Tally.Cut = (int)Math.Ceiling(length * widthMm / (u.L * u.W)) - (int)cells;
                    g.Word = "R " + len(R) + ": cut at the curve (" + BondWord(u.Bond) + " does not bend in courses)";
                    r.Segs.Add(g);
                    continue;
                }
                double a0 = Math.Atan2(s.A.Y - ctr.Y, s.A.X - ctr.X), dir = Math.Sign(sweep), astep = Math.Abs(sweep);
                bool any_direct = false, any_tap = false;
                double openD = 0, openT = 0;
                for (int c = 0; c < courses; c++)
                {
                    double o0 = -dir_half + c * d, span = Math.Min(d, widthMm - c * d), o1 = o0 + span;
                    double ra = rad_of(o0), rb = rad_of(o1), in_r = Math.Min(ra, rb), out_r = Math.Max(ra, rb);
                    if (!(in_r > 1)) in_r = 1;
                    double open = Opening(p, span, in_r, u.Gap);
                    // Whole always lays whole, Tapered never does, and ByUnit lays whole only
                    // while the opening stays within JointMax. So "mixed" can only come from
                    // ByUnit.
                    bool direct = rule == CurveRule.Whole || (rule == CurveRule.ByUnit && open <= u.JointMax + 1e-9);
                    if (direct) { any_direct = true; openD = Math.Max(openD, open); }
                    else { any_tap = true; openT = Math.Max(openT, open); }
                    // Whole units are set out along the inner radius, and tapered ones along the
                    // course's mid radius. The arc length to place joints on follows from that
                    // radius.
                    double rs = direct ? in_r : (in_r + out_r) * 0.5;
                    double astep_c = rs * astep;
                    var jo = Joints(0, astep_c, p, u.ShiftOf(c));
                    Func<double, double, LayPt> at = (s0, rc) =>
                    {
                        double a = a0 + dir * s0 / rs;
                        return new LayPt(ctr.X + rc * Math.Cos(a), ctr.Y + rc * Math.Sin(a));
                    };
                    for (int k = 0; k + 1 < jo.Count; k++)
                    {
                        double s1 = jo[k], s2 = jo[k + 1];
                        if (direct)
                        {
                            var pIn = at(s1, in_r);
                            var qIn = at(s2, in_r);
                            var dvec = qIn - pIn;
                            double dl = dvec.Length;
                            if (dl < 1e-9) continue;
                            var nrm = new LayPt(-dvec.Y / dl, dvec.X / dl);
                            // The normal is turned to point away from the centre. The outer joint
                            // end then sits a full span out, so each unit stays rectangular and
                            // the joint opens as a wedge.
                            if (((pIn + qIn) * 0.5 - ctr).Dot(nrm) < 0) nrm = nrm * -1;
                            var pOut = pIn + nrm * span;
                            var qOut = qIn + nrm * span;
                            bool first = k == 0, last = k + 2 == jo.Count;
                            // The first and last outer ends are moved onto the true outer arc so
                            // the course ends match the segment ends.
                            if (first) pOut = at(s1, out_r);
                            if (last) qOut = at(s2, out_r);
                            // The joint at the walkway's very start is left out, and each
                            // segment's end joint is drawn as the next segment's start joint.
                            if (!first || g.Index > 0) g.Joints.Add(new[] { pIn, pOut });
                            if (!last) g.Joints.Add(new[] { qIn, qOut });
                            Count(g.Tally, (s2 - s1) * span, p * d);
                        }
                        else
                        {
                            var po = at(s1, in_r);
                            var qo = at(s1, out_r);
                            if (k > 0 || g.Index > 0) g.Joints.Add(new[] { po, qo });
                            double frac = (s2 - s1) * span / (p * d);
                            // A tapered piece under a third of a unit is a sliver. Both kinds
                            // lower Smallest.
                            if (frac < 1.0 / 3.0) { g.Tally.Slivers++; g.Tally.Smallest = Math.Min(g.Tally.Smallest, frac); }
                            else { g.Tally.Tapers++; g.Tally.Smallest = Math.Min(g.Tally.Smallest, frac); }
                        }
                    }
                    if (c + 1 < courses)
                    {
                        double rj = rad_of(o1);
                        // This is the chord length whose sagitta is 2 mm, with a floor of 50 mm.
                        // Example: rj 4000 gives about 253 mm, so a 0.5 rad arc is drawn as 8
                        // straight pieces.
                        double seg = Math.Sqrt(8.0 * rj * 2.0);
                        int n = Math.Max(1, (int)Math.Ceiling(astep * rj / Math.Max(50, seg)));
                        for (int k = 0; k < n; k++)
                        {
                            double a1 = a0 + dir * astep * k / n, a2 = a0 + dir * astep * (k + 1) / n;
                            g.Joints.Add(new[]
                            {
                                new LayPt(ctr.X + rj * Math.Cos(a1), ctr.Y + rj * Math.Sin(a1)),
                                new LayPt(ctr.X + rj * Math.Cos(a2), ctr.Y + rj * Math.Sin(a2))
                            });
                        }
                    }
                }
                g.OpenMm = Math.Max(openD, openT);
                g.Way = any_tap && !any_direct ? "tapered" : "whole";
                string hardS = Kind(u.L) + " take " + u.JointMax.ToString("0.#", Inv) + " mm";
                if (any_direct && !any_tap)
                    g.Word = "R " + len(R) + ": whole, joints open " + Num1(openD) + " mm, " + hardS
                        + (rule == CurveRule.Whole && openD > u.JointMax + 1e-9 ? " — laid whole as asked, past the limit" : "");
                else if (any_tap && !any_direct)
                    g.Word = "R " + len(R) + ": tapered, whole they would open " + Num1(openT) + " mm, " + hardS
                        + (rule == CurveRule.Tapered ? " (tapered as asked)" : "");
                else
                {
                    g.Way = "mixed";
                    g.Word = "R " + len(R) + ": the inner courses tapered (whole they would open " + Num1(openT) + " mm),"
                        + " the outer whole (" + Num1(openD) + " mm), " + hardS;
                }
                g.Joints = BandPattern.Merge(g.Joints);
                r.Segs.Add(g);
            }
            return r;
        }

        /// <summary>
        /// Lists the joint positions from a to b: a, then a+shift (or a+p when there is no shift),
        /// then steps of p, then b. Points within 1e-6 of either end are dropped. Example: 0..500,
        /// p 200, shift 100 gives 0, 100, 300, 500.
        /// </summary>
        static List<double> Joints(double a, double b, double p, double shift)
        {
            var o = new List<double> { a };
            double at = shift > 1e-9 ? a + shift : a + p;
            for (double x = at; x < b - 1e-6; x += p) if (x > a + 1e-6) o.Add(x);
            o.Add(b);
            return o;
        }

        /// <summary>
        /// Books a piece by its share of a full unit: under a third is a sliver, 0.98 or more is
        /// full, and anything else is cut. A full area of zero or less counts as a sliver.
        /// </summary>
        static void Count(BorderTally t, double area, double full)
        {
            double f = full > 0 ? area / full : 0;
            if (f < 1.0 / 3.0) { t.Slivers++; t.Smallest = Math.Min(t.Smallest, f); return; }
            if (f >= 0.98) { t.Full++; return; }
            t.Cut++; t.Smallest = Math.Min(t.Smallest, f);
        }

        static string BondWord(Core.Lay.LayBond b)
        {
            switch (b)
            {
                case Core.Lay.LayBond.Herring: return "herringbone";
                case Core.Lay.LayBond.DHerring: return "double herringbone";
                case Core.Lay.LayBond.Basket: return "basket weave";
                default: return "its bond";
            }
        }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Turns millimetres into metres with two decimals, so 2500 becomes "2.50".
        /// </summary>
        static string Num(double mm) { return (mm / 1000.0).ToString("0.00", Inv); }
        static string Num1(double mm) { return mm.ToString("0.0", Inv); }
    }
}
