using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Annotation
{
    /// <summary>
    /// Builds the ordered escalation list of leader footprints to try for one
    /// tag.
    /// </summary>
    public static class LeaderLadder
    {
        /// <summary>What a drawn leader runs into; cast to int it is the rung's round, the worse the later.</summary>
        public enum CollisionStatus { Clear = 1, Tag = 2, Plant = 3 }

        public class Candidate
        {
            public double AngleRad, Length, Side;
            public int Round;
            public string Quadrant;
            public Footprint Foot;
            public double BubbleAttach;
            public double Landing;   // landing length used by this candidate (world units)
            public string Describe
            {
                get
                {
                    var ci = CultureInfo.InvariantCulture;
                    return "r" + Round + " " + Quadrant + " ang=" + (AngleRad * 180 / Math.PI).ToString("0.#", ci)
                         + " len=" + Length.ToString("0.###", ci);
                }
            }
        }

        /// <summary>A 2D (already drawing-scaled) vector basis for tag-local
        /// anchors plus the text and bubble sizes and the length/landing
        /// series.</summary>
        public class Geometry
        {
            public Vector3d X;    // text landing-line axis (unit-ish vectors)
            public Vector3d Y;    // true text-up axis
            public double Landing;
            public double BubbleHalfW, BubbleHalfH, InkHalfW, TextH;
            public Geometry WithInk(double inkHalfW)
            {
                var g = (Geometry)MemberwiseClone();
                g.InkHalfW = inkHalfW;
                return g;
            }
            public double[] BubExt;   // explicit placement extent (wipeout ring), else +/-Bubble
            public double L0, LenMin, LenMax, LandMin, LandMax;   // length/landing series
            public string Cfg = "anno.";   // settings key prefix
            public double GapDu = -1, CorridorDu = -1;   // <0: fall back to the settings factors times TextH
        }

        public class Quad
        {
            public string Key;
            public double Angle;   // radians
            public double Side;    // +1 points right of anchor, -1 points left
        }

        public static List<Candidate> Build(Point2d anchor, Geometry g)
            => Build(anchor, g, false);

        /// <summary>uncapped keeps every rung; the default caps the list at
        /// the MaxCandidatesPerTag setting.</summary>
        public static List<Candidate> Build(Point2d anchor, Geometry g, bool uncapped)
        {
            var l = new List<Candidate>();
            var quads = Quadrants(g.Cfg);
            foreach (var q in quads) Add(l, Make(anchor, g, q.Angle, q.Side, g.L0, g.Landing, 1, q.Key));
            var multipliers = LengthSteps(g.L0, g.LenMin, g.LenMax, g.Cfg);
            foreach (var m in multipliers)
            {
                // The start length was already tried in round 1, so it is skipped here to avoid a
                // duplicate rung.
                if (Math.Abs(m - g.L0) < 1e-12) continue;
                foreach (var q in quads) Add(l, Make(anchor, g, q.Angle, q.Side, m, g.Landing, 2, q.Key));
            }
            // landing steps, retried at the first four leader lengths
            foreach (var land in LadderMath.LandSteps(g.Landing, g.LandMin, g.LandMax))
            {
                int n1 = 0;
                foreach (var m in multipliers)
                {
                    // Only the first four lengths (start first, then nearest to it) get landing
                    // retries; with quadrants Q and landing steps S this adds at most 4*Q*S rungs.
                    if (n1++ >= 4) break;
                    foreach (var q in quads)
                    {
                        var c3 = Make(anchor, g, q.Angle, q.Side, m, land, 2, q.Key);
                        // Landing is left at its default on other rungs; setting it only here
                        // marks which rungs carry a non-stock landing.
                        if (c3 != null) c3.Landing = land;   // the rung the landing step created
                        Add(l, c3);
                    }
                }
            }
            // With AbsoluteAngle set, only quadrant angles are tried and no rotation sweep is
            // added.
            if (AnnoSettings.Flag(g.Cfg + "AbsoluteAngle", false)) return l;
            // rotation sweeps: a coarse then a fine angle step, skipping angles
            // already enumerated, so nothing is tried twice
            double coarse = AnnoSettings.Num(g.Cfg + "AngleSweepCoarse", 30, 1, 180),
                   fine = AnnoSettings.Num(g.Cfg + "AngleSweepFine", 15, 1, 180);
            // Seeded with the quadrant angles so the sweeps never repeat a round 1 or 2 direction.
            var have = new List<double>();
            foreach (var q in quads) have.Add(Norm(q.Angle));
            foreach (double step in new[] { coarse, fine })
            {
                double deg = 0;
                // The bound just under 360 stops a last step landing on 360, which would repeat
                // zero.
                while (deg < 359.999999999)
                {
                    double ang = Norm(deg * Math.PI / 180);
                    bool clean = true;
                    foreach (double c in have) if (AngClose(ang, c)) { clean = false; break; }
                    if (clean)
                    {
                        have.Add(ang);
                        // both sides, the side the leader points to first
                        foreach (double side in Math.Cos(ang) >= 0 ? new[] { 1.0, -1.0 } : new[] { -1.0, 1.0 })
                        {
                            Add(l, Make(anchor, g, ang, side, g.L0, g.Landing, 3, side > 0 ? "SWEEP-R" : "SWEEP-L"));
                            foreach (double m in multipliers)
                            {
                                if (Math.Abs(m - g.L0) < 1e-12) continue;
                                Add(l, Make(anchor, g, ang, side, m, g.Landing, 3, side > 0 ? "SWEEP-R" : "SWEEP-L"));
                            }
                        }
                    }
                    deg += step;
                }
            }
            if (l.Count == 0)
            {
                AnnoLog.Line("  ladder EMPTY at (" + anchor.X.ToString("0.##", CultureInfo.InvariantCulture)
                    + ", " + anchor.Y.ToString("0.##", CultureInfo.InvariantCulture)
                    + ") — every rung had the leader crossing its own bubble");
            }
            // An empty list is returned as is; Cap passes lists at or under the limit through
            // unchanged.
            return uncapped ? l : Cap(l, g.Cfg);
        }

        /// <summary>Move the first round's first (start modulo round size)
        /// rungs behind the rest of that round, keeping the relative order
        /// inside each part.</summary>
        public static List<Candidate> MixFirstRound(List<Candidate> l, string cfg, int start)
        {
            if (l == null || start <= 0) return l;
            int n = 0;
            while (n < l.Count && l[n].Round == 1) n++;
            // With zero or one rung in round 1 there is nothing to rotate.
            if (n <= 1) return l;
            // Example: 4 round 1 rungs and start 6 give k 2, so order A B C D becomes C D A B.
            int k = start % n;
            if (k == 0) return l;
            var head = l.GetRange(0, n);
            l.RemoveRange(0, n);
            var dealt = head.GetRange(k, n - k);
            dealt.AddRange(head.GetRange(0, k));
            l.InsertRange(0, dealt);
            return l;
        }

        /// <summary>Keeps the round 1-2 rungs first, then spreads the
        /// remaining quota evenly over the sweep rungs.</summary>
        private static List<Candidate> Cap(List<Candidate> l, string cfg)
        {
            int cap = AnnoSettings.IntCapped(cfg + "MaxCandidatesPerTag", 500, 4, 100000);
            if (l == null || l.Count <= cap) return l;
            var base1 = new List<Candidate>();
            var ring = new List<Candidate>();
            foreach (var c in l) { if (c.Round >= 3) ring.Add(c); else base1.Add(c); }
            // When rounds 1-2 alone fill the cap, every sweep rung is dropped and later round 1-2
            // rungs are cut.
            if (base1.Count >= cap) return base1.GetRange(0, cap);
            int quota = cap - base1.Count;
            if (ring.Count > 0 && quota > 0)
            {
                // Example: 120 sweep rungs and a quota of 40 give stride 3, taking rungs 0, 3, 6
                // and so on, so every sweep angle keeps some share.
                double stride = (double)ring.Count / quota;      // even spread
                for (int i = 0; i < quota; i++)
                {
                    int k = (int)(i * stride);
                    // Guards against floating rounding pushing the last index past the end.
                    if (k >= ring.Count) break;
                    base1.Add(ring[k]);
                }
            }
            return base1;
        }

        /// <summary>Parse the QuadrantOrder setting, one token (UR, UL, LR,
        /// LL) per quadrant. Side is +1 where the text is to the pick's
        /// right, -1 to its left.</summary>
        public static List<Quad> Quadrants(string cfg = "anno.")
        {
            var words = AnnoSettings.Text(cfg + "QuadrantOrder", "UR,UL,LR,LL");
            double baseAng = AnnoSettings.Num(cfg + "QuadrantBaseAngle", 45.0, 0, 90);
            var l = new List<Quad>();
            foreach (var tok in words.Split(','))
            {
                string u = tok.Trim().ToUpperInvariant();
                double ang; int side;
                switch (u)
                {
                    case "UR": ang = baseAng;              side = +1; break;
                    case "UL": ang = 180 - baseAng;        side = -1; break;
                    case "LL": ang = 180 + baseAng;        side = -1; break;
                    case "LR": ang = 360 - baseAng;        side = +1; break;
                    // Unknown tokens are ignored rather than failing the parse.
                    default: continue;
                }
                double a = Norm(ang * Math.PI / 180);
                bool dup = false;
                // A repeated token, or two tokens giving the same angle and side, is added once;
                // the first wins.
                foreach (var e in l) if (AngClose(e.Angle, a) && Math.Abs(e.Side - side) < 0.5) { dup = true; break; }
                if (!dup) l.Add(new Quad { Key = u, Angle = a, Side = side });
            }
            if (l.Count == 0)   // no usable token: stock diagonal order
            {
                // The fallback uses fixed 45 degree diagonals and ignores QuadrantBaseAngle; LR at
                // -45 degrees is the same direction as 315.
                l.Add(new Quad { Key = "UR", Angle = 45 * Math.PI / 180, Side = 1 });
                l.Add(new Quad { Key = "UL", Angle = 135 * Math.PI / 180, Side = -1 });
                l.Add(new Quad { Key = "LR", Angle = -45 * Math.PI / 180, Side = 1 });
                l.Add(new Quad { Key = "LL", Angle = 225 * Math.PI / 180, Side = -1 });
            }
            return l;
        }

        // The length steps: the series start, then the bounded steps sorted by
        // distance from the start
        public static List<double> LengthSteps(double l0, double absMin = 0, double absMax = 0, string cfg = "anno.")
        {
            var r = new List<double> { l0 };
            int n = AnnoSettings.Int(cfg + "LeaderRangeSteps", 4, 1, 100);
            double fmin, fmax;
            // An absolute bound overrides only its own factor; the other end still comes from
            // settings.
            if (absMin > 0 || absMax > 0)
            {
                // Absolute bounds are divided by l0, so l0 must be non-zero when either is given.
                fmin = absMin > 0 ? absMin / l0 : AnnoSettings.Num(cfg + "LeaderRangeMinFactor", 0.5, 0.05, 10);
                fmax = absMax > 0 ? absMax / l0 : AnnoSettings.Num(cfg + "LeaderRangeMaxFactor", 2.0, 0.05, 50);
            }
            else
            {
                fmin = AnnoSettings.Num(cfg + "LeaderRangeMinFactor", 0.5, 0.05, 10);
                fmax = AnnoSettings.Num(cfg + "LeaderRangeMaxFactor", 2.0, 0.05, 50);
            }
            // Swapped bounds are reordered instead of producing an empty or reversed series.
            if (fmax < fmin) { double t = fmin; fmin = fmax; fmax = t; }
            var vals = new List<double>();
            for (int i = 0; i <= n; i++)
            {
                // n is at least 1 from the setting range, so the n == 0 branch only guards the
                // division.
                double f = n == 0 ? fmin : fmin + (fmax - fmin) * i / n;
                double v = l0 * f;
                // Values within a millionth of l0 count as the start length, which is already
                // first in the list.
                bool dup = Math.Abs(v - l0) < l0 * 1e-6;
                foreach (var e in vals) if (Math.Abs(e - v) < l0 * 1e-6) { dup = true; break; }
                if (!dup) vals.Add(v);
            }
            // Nearest-first order means the landing retries, which take the first four entries,
            // use the lengths closest to the start.
            vals.Sort((x, y) => Math.Abs(x - l0).CompareTo(Math.Abs(y - l0)));
            r.AddRange(vals);
            return r;
        }

        private static void Add(List<Candidate> l, Candidate c)
        {
            if (c != null) l.Add(c);
        }

        // A candidate at a chosen length and landing that never refuses a
        // leader crossing its own bubble; a non-stock landing is recorded.
        public static Candidate MakeAt(Point2d anchor, Geometry g, double ang,
            double side, double L, double landing, int round, string quad)
        {
            // Self-crossing is not refused here, so a caller-chosen length and landing always
            // yields a candidate.
            var c = Make(anchor, g, ang, side, L, landing, round, quad, false);
            // Landing is recorded only when it differs from the geometry default, matching how
            // Build marks landing rungs.
            if (c != null && Math.Abs(landing - g.Landing) > 1e-12) c.Landing = landing;
            return c;
        }

        private static Candidate Make(Point2d anchor, Geometry g, double ang,
            double side, double L, double landing, int round, string quad, bool refuseSelf = true)
        {
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            // leader direction in the tag's text basis
            double bx = g.X.X * ca + g.Y.X * sa;
            double by = g.X.Y * ca + g.Y.Y * sa;
            var B = new Point2d(anchor.X + bx * L, anchor.Y + by * L);
            var C = new Point2d(B.X + side * landing * g.X.X, B.Y + side * landing * g.X.Y);
            double bl = -g.BubbleHalfW, bb = -g.BubbleHalfH, br = g.BubbleHalfW, bt = g.BubbleHalfH;
            // BubExt is used only when it has four values with right above left and top above
            // bottom; otherwise the symmetric bubble half sizes apply.
            if (g.BubExt != null && g.BubExt.Length == 4
                && g.BubExt[2] > g.BubExt[0] && g.BubExt[3] > g.BubExt[1])
            {
                bl = g.BubExt[0]; bb = g.BubExt[1]; br = g.BubExt[2]; bt = g.BubExt[3];
            }
            // Leader attaches at the tag's own text edge:
            // side>0 (text right of pin): leader reaches the box's LEFT edge.
            double attach = side > 0 ? -bl : br;
            var bub = new Point2d(C.X + side * attach * g.X.X, C.Y + side * attach * g.X.Y);
            // An explicit gap or corridor is halved because it applies on each side; a negative
            // value selects the settings factor times TextH.
            double gap = g.GapDu >= 0 ? 0.5 * g.GapDu
                : AnnoSettings.Num(g.Cfg + "ClashMarginFactor", 0.25, 0, 5) * g.TextH;
            double corr = g.CorridorDu >= 0 ? 0.5 * g.CorridorDu
                : AnnoSettings.Num(g.Cfg + "LeaderCorridorFactor", 1, 0, 10) * g.TextH * 0.5;
            double bStart = bl, bEnd = br;   // box extent, widened to the ink when known
            // Ink wider than the box widens the footprint about the box centre; narrower ink never
            // shrinks it.
            if (g.InkHalfW > 0)
            {
                double cx = 0.5 * (bl + br);
                bStart = Math.Min(bl, cx - g.InkHalfW);
                bEnd = Math.Max(br, cx + g.InkHalfW);
            }
            double left = bStart - gap, right = bEnd + gap,
                   bot = bb - gap, top = bt + gap;
            // The axis-aligned bubble uses the largest half extent on each axis, so it encloses
            // the rotated box even when the box is off-centre.
            double hx = Math.Max(Math.Abs(left), Math.Abs(right));
            double hy = Math.Max(Math.Abs(bot), Math.Abs(top));
            // Projects the local half sizes onto world X and Y; for a 30 degree basis with hx 4
            // and hy 1, ex is about 0.87*4 + 0.5*1 = 3.96.
            double ex = Math.Abs(g.X.X) * hx + Math.Abs(g.Y.X) * hy;
            double ey = Math.Abs(g.X.Y) * hx + Math.Abs(g.Y.Y) * hy;
            var box = new Point2d[]
            {
                Off(bub, g, left, bot), Off(bub, g, right, bot),
                Off(bub, g, right, top), Off(bub, g, left, top),
            };
            // bubQ is the bubble without gap or ink widening, used for the self-crossing test and
            // stored as TrueQuad.
            var bubQ = new Point2d[]
            {
                Off(bub, g, bl, bb), Off(bub, g, br, bb),
                Off(bub, g, br, bt), Off(bub, g, bl, bt),
            };
            // the leader stops just short of its end so the attach point itself does not count
            var tip = new Point2d(B.X - bx * (L * 0.02), B.Y - by * (L * 0.02));
            // A null return means this rung is dropped; Build logs when every rung was dropped.
            if (refuseSelf && Geo.QuadsHit(Geo.SegAsQuad(anchor, tip, corr), bubQ)) return null;
            var cR = new Candidate();
            cR.AngleRad = ang;
            cR.Length = L;
            cR.Side = side;
            cR.Round = round;
            cR.Quadrant = quad;
            cR.BubbleAttach = attach;
            cR.Foot = new Footprint
            {
                Bubble = new double[] { bub.X - ex, bub.Y - ey, bub.X + ex, bub.Y + ey },
                Quad = box, TrueQuad = bubQ, LeaderA = anchor, LeaderB = B,
                LandingB = C, CorridorHalf = corr,
            };
            return cR;
        }

        private static Point2d Off(Point2d ctr, Geometry g, double u, double v)
        {
            return new Point2d(ctr.X + g.X.X * u + g.Y.X * v, ctr.Y + g.X.Y * u + g.Y.Y * v);
        }

        private static double Norm(double a)
        {
            while (a < 0) a += 2 * Math.PI;
            while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }

        private static bool AngClose(double a, double b)
        {
            double d = Math.Abs(Norm(a) - Norm(b));
            // Shortest arc, so angles near 0 and near 2 pi compare as equal.
            if (d > Math.PI) d = 2 * Math.PI - d;   // shortest arc: a 360 degree rung is the zero rung
            return d < 1e-6;
        }
    }
}
