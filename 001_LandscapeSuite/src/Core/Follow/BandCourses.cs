using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using Clipper2Lib;

namespace LandscapeSuite.Core.Follow
{
    public static class BandCourses
    {
        public const int MaxCourses = 8;
        public const double MinRunPerWidth = 3, ThirdHair = 0.5, ExactTol = 1;
        public const double HiddenNear = 40;  // mm - how close one side's outer line must sit to an un-picked long line

        internal static string N1(double v)
        {
            // Values within 0.05 of a whole number print without a decimal. For example, 600.02
            // prints as "600" and 12.5 prints as "12.5".
            return Math.Abs(v - Math.Round(v)) < 0.05 ? v.ToString("0", Inv) : v.ToString("0.#", Inv);
        }

        // How far off a whole number of courses a width may be and still count as a near fit.
        public static double NearFitMax(double joint)
        {
            // The allowance is never under 10 mm. For example, a 3 mm joint allows 10 mm, and a 30
            // mm joint allows 15 mm.
            return Math.Max(10, Math.Max(0, joint) / 3 + 5);
        }

        public static double MaxWidth(double unitW, double joint)
        {
            // This is the widest band that eight courses with joints between them can fill. For
            // example, 8 × 300 + 7 × 5 = 2435.
            return MaxCourses * unitW + (MaxCourses - 1) * Math.Max(0, joint);
        }

        // The PLAN for one leg - the widths the band is made of, along that leg's own line.
        // Pass a cut to force it, or none to be asked.
        public static CoursePlan Plan(double W, double w, double j, CourseCut? forced, out CourseCut deflt)
        {
            j = Math.Max(0, j);
            CoursePlan p = new CoursePlan { W = W, Unit = w, Joint = j };
            deflt = CourseCut.Equal;

            // This is the nearest whole number of courses, counting one joint per course plus a
            // missing final joint.
            int whole = Math.Max(1, (int)Math.Round((W + j) / (w + j)));
            // A band within ExactTol of whole courses, or no wider than one piece, needs no
            // planned cut. A narrow band is treated as one course cut to the band's width.
            if (Math.Abs(W - (whole * w + (whole - 1) * j)) <= ExactTol || W <= w + ExactTol)
            {
                p.Exact = true;
                p.Whole = W <= w + ExactTol ? 1 : whole;
                if (p.Whole == 1) p.Widths.Add(W);
                else { for (int k = 0; k < whole; k++) p.Widths.Add(w); }
                p.Cut = CourseCut.Equal;
                return p;
            }

            // N whole courses and ONE spare strip; a spare no wider than the tolerance gives a course back.
            int n = (int)Math.Floor((W + j) / (w + j) + 1e-9);
            // The spare is what remains after n pieces and n joints. The joint between the last
            // whole course and the strip is counted within n.
            double extra = W - n * w - n * j;
            if (extra <= ExactTol) { n--; extra = W - n * w - n * j; }
            // The cut goes to one edge by default when the strip is wider than a third of a piece
            // plus a hair. Otherwise the spare is shared equally.
            deflt = extra > w / MinRunPerWidth + ThirdHair ? CourseCut.ThisEdge : CourseCut.Equal;
            CourseCut cut = forced ?? deflt;

            // Equal - the spare shared between both edges. An edge no wider than a hair gives up one
            // whole course, and courses are given up until each edge is at least a third of a piece.
            if (cut == CourseCut.Equal)
            {
                // With Equal there are two cut edges, so span whole courses need span + 1 joints.
                // For example, W 1000, w 300, j 10 gives span 3, and each edge is (1000 − 900 −
                // 40) / 2 = 30.
                int span = (int)Math.Floor((W - j) / (w + j) + 1e-9);
                double each = (W - span * w - (span + 1) * j) / 2;
                if (each <= ThirdHair) { span--; each = (W - span * w - (span + 1) * j) / 2; }
                // Narrow edges give courses back until each is at least w/3. In the example, 30 is
                // under 100, so span becomes 2 and each edge is 185.
                while (span > 0 && each < w / MinRunPerWidth - 1e-6) { span--; each = (W - span * w - (span + 1) * j) / 2; }
                p.Whole = span; p.CutW = each; p.Cut = CourseCut.Equal;
                p.Widths.Add(each);
                for (int k = 0; k < span; k++) p.Widths.Add(w);
                p.Widths.Add(each);
                return p;
            }
            // For a one-side cut the Widths list stays empty here. Side fills it once the cut edge
            // is known.
            p.Whole = n; p.CutW = extra; p.Cut = cut;
            return p;
        }

        // ONE side off - which end takes the cut and where the whole pieces go. Called once when
        // the plan is made and again whenever the work states the other edge.
        internal static void Side(CoursePlan p, int side)
        {
            // Exact and Equal plans are symmetrical, so there is no side to choose.
            if (p.Exact || p.Cut == CourseCut.Equal) return;
            p.Widths.Clear();
            if (side < 0) p.Widths.Add(p.CutW);
            for (int k = 0; k < p.Whole; k++) p.Widths.Add(p.Unit);
            if (side > 0) p.Widths.Add(p.CutW);
        }

        // A band that is just off a whole number of courses, and what laying it would take.
        public static BandNearFit NearFit(double W, double w, double j)
        {
            j = Math.Max(0, j);
            int whole = Math.Max(1, (int)Math.Round((W + j) / (w + j)));
            double span = whole * w + (whole - 1) * j;
            double off = W - span;
            // Null comes back for a band that already fits and for one too far off for a near fit
            // to be worth reporting.
            if (Math.Abs(off) <= ExactTol || Math.Abs(off) > NearFitMax(j)) return null;
            BandNearFit r = new BandNearFit { Width = W, Unit = w, Joint = j, Off = off, Suggest = span, Courses = whole };
            string head = "Band " + N1(W) + " wide, tiles " + N1(w) + ": ";
            if (whole == 1 && off < 0)
                r.Text = head + "every piece cut " + MadeUnits.Said(-off) + " along its length";
            else
            {
                CourseCut deflt;
                CoursePlan p = Plan(W, w, j, null, out deflt);
                // The wording describes the cut as falling on the positive side.
                Side(p, 1);
                r.Text = head + MadeUnits.Said(Math.Abs(off)) + " " + (off < 0 ? "short of " : "over ") + Words(whole) + " whole courses, laid " + p.Words;
            }
            return r;
        }

        static string Words(int k)
        {
            string[] w = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
            // Counts above ten are written as digits.
            return k < w.Length ? w[k] : (k).ToString(Inv);
        }
        static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            LayPt ab = b - a; double l2 = ab.Dot(ab);
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / l2));
            return (p - (a + ab * t)).Length;
        }
        static double Dist(LayPt p, IList<LayPt> line, bool closed)
        {
            double d = double.MaxValue; int m = line.Count;
            for (int s = 0; s + 1 < m; s++) d = Math.Min(d, SegDist(p, line[s], line[s + 1]));
            if (closed && m > 2) d = Math.Min(d, SegDist(p, line[m - 1], line[0]));
            return d;
        }

        // Which side of a leg takes the cut: the side a hidden line runs along, when that is clear;
        // else the side nearer the outer loop; else the side further from the band's middle.
        internal static int ThisSide(BandGraph g, int leg, IList<List<LayPt>> loops, IList<IList<LayPt>> hidden, out string why)
        {
            BandLeg l = g.Legs[leg];
            double half = g.WOf(leg) / 2;
            int[] nearHidden = new int[2];
            double[] fromMid = new double[2];
            int[] onOuter = new int[2];
            LayPt middle = LayMath.Centroid(loops[0]);
            // The leg is sampled at nine evenly spaced midpoints, and each side's votes are
            // tallied.
            for (int k = 0; k < 9; k++)
            {
                LayPt tan;
                LayPt on = l.At(l.Len * (k + 0.5) / 9, out tan);
                LayPt across = BandGraph.Perp(tan);
                for (int side = 0; side < 2; side++)
                {
                    double sgn = side == 0 ? 1 : -1;
                    LayPt edge = on + across * (sgn * half);
                    if (hidden != null)
                    {
                        foreach (IList<LayPt> line in hidden)
                        {
                            // The probe sits 20 mm beyond the band edge. A hidden line within
                            // HiddenNear of it counts as running along that side.
                            if (line != null && line.Count >= 2 && Dist(on + across * (sgn * (half + 20)), line, false) <= HiddenNear)
                            {
                                nearHidden[side]++;
                                break;
                            }
                        }
                    }
                    fromMid[side] += (edge - middle).Length;
                    int nearest = -1;
                    double best = double.MaxValue;
                    for (int t = 0; t < loops.Count; t++)
                    {
                        double d = Dist(edge, loops[t], true);
                        if (d < best) { best = d; nearest = t; }
                    }
                    if (nearest == 0) onOuter[side]++;
                }
            }
            // The hidden-line rule applies only with at least three of the nine samples and a
            // clear majority. A tie falls through to the outer-loop rule.
            if (Math.Max(nearHidden[0], nearHidden[1]) >= 3 && nearHidden[0] != nearHidden[1])
            {
                why = "kerb";
                return nearHidden[0] > nearHidden[1] ? 1 : -1;
            }
            why = "outer";
            if (onOuter[0] != onOuter[1]) return onOuter[0] > onOuter[1] ? 1 : -1;
            // The last resort is the side further from the centroid of loops[0]. An exact tie goes
            // to the positive side.
            return fromMid[0] >= fromMid[1] ? 1 : -1;
        }

        // The strips one leg's courses occupy, split at the middle of each joint; the outer two and
        // both ends reach well past the band so every part of a piece falls in one of them.
        static List<PathD> Regions(BandLeg l, CoursePlan p, double ext)
        {
            List<double> lines = new List<double>();
            double x = -p.W / 2;
            // The first and last strips reach two band widths past each edge, so an outer piece
            // that overhangs is still caught.
            lines.Add(-p.W / 2 - 2 * p.W);
            for (int k = 0; k < p.Widths.Count - 1; k++)
            {
                x += p.Widths[k];
                // Courses are divided at the middle of each joint, so every joint is shared
                // between its two neighbours.
                lines.Add(x + p.Joint / 2);
                x += p.Joint;
            }
            lines.Add(p.W / 2 + 2 * p.W);

            List<double> along = new List<double> { -ext };
            if (l.Arc)
            {
                // An arc is sampled every 1% of its radius, clamped to between 5 and 100 mm. This
                // keeps the strip edges close to the curve.
                double step = Math.Max(5, Math.Min(100, l.R * 0.01));
                int n = Math.Max(2, (int)Math.Ceiling(l.Len / step));
                for (int k = 0; k <= n; k++) along.Add(l.Len * k / n);
            }
            else
            {
                along.Add(0);
                along.Add(l.Len);
            }
            along.Add(l.Len + ext);

            List<LayPt> pts = new List<LayPt>();
            List<LayPt> nrm = new List<LayPt>();
            foreach (double s in along)
            {
                LayPt tan;
                pts.Add(l.At(s, out tan));
                nrm.Add(BandGraph.Perp(tan));
            }
            // an offset towards an arc's centre never reaches past it
            Func<int, double, LayPt> offset = (i, o) =>
            {
                if (l.Arc)
                {
                    double toCentre = (l.C - pts[i]).Dot(nrm[i]);
                    // The offset is capped at 95% of the radius on the centre side. Without it the
                    // inner strip edge would pass through the centre and fold back on itself.
                    if (Math.Sign(o) == Math.Sign(toCentre) && Math.Abs(o) > 0.95 * l.R) o = Math.Sign(o) * 0.95 * l.R;
                }
                return pts[i] + nrm[i] * o;
            };

            List<PathD> regions = new List<PathD>();
            for (int q = 0; q + 1 < lines.Count; q++)
            {
                PathD path = new PathD();
                for (int s = 0; s < pts.Count; s++)
                {
                    LayPt t = offset(s, lines[q]);
                    path.Add(new PointD(t.X, t.Y));
                }
                for (int s = pts.Count - 1; s >= 0; s--)
                {
                    LayPt t = offset(s, lines[q + 1]);
                    path.Add(new PointD(t.X, t.Y));
                }
                regions.Add(path);
            }
            return regions;
        }

        // How much of the line through `o` along `d` lies inside the polygon.
        static double Chord(List<LayPt> poly, LayPt o, LayPt d)
        {
            List<double> hits = new List<double>();
            int m = poly.Count;
            LayPt n = BandGraph.Perp(d);
            for (int k = 0; k < m; k++)
            {
                LayPt a = poly[k], b = poly[(k + 1) % m];
                double sa = (a - o).Dot(n), sb = (b - o).Dot(n);
                // Edges parallel to the line are skipped to avoid dividing by zero.
                if ((sa > 0) != (sb > 0) && !(Math.Abs(sa - sb) < 1e-12))
                {
                    LayPt hit = a + (b - a) * (sa / (sa - sb));
                    hits.Add((hit - o).Dot(d));
                }
            }
            hits.Sort();
            double len = 0;
            // The crossings are paired in order, as entry and exit, so a concave outline adds up
            // only its inside spans.
            for (int k = 0; k + 1 < hits.Count; k += 2) len += hits[k + 1] - hits[k];
            return len;
        }

        // Cuts each piece that spans the band into one piece per course of its leg's plan. A piece
        // whose parts do not add back up to it is kept whole, as course 0.
        internal static List<BandPiece> Split(BandGraph g, Dictionary<int, CoursePlan> plans, List<BandPiece> pieces, double unitL)
        {
            List<BandPiece> result = new List<BandPiece>();
            Dictionary<int, List<PathD>> strips = new Dictionary<int, List<PathD>>();
            foreach (BandPiece piece in pieces)
            {
                CoursePlan plan;
                // A piece is passed through unsplit if it is already assigned to a course, belongs
                // to no leg, or its leg's plan has fewer than two courses.
                if (piece.Course >= 0 || piece.Leg < 0 || !plans.TryGetValue(piece.Leg, out plan) || plan.Widths.Count < 2)
                {
                    result.Add(piece);
                    continue;
                }
                List<PathD> regions;
                if (!strips.TryGetValue(piece.Leg, out regions))
                    strips[piece.Leg] = regions = Regions(g.Legs[piece.Leg], plan, 4 * plan.W + 4 * unitL);

                PathsD subject = new PathsD { BandFill.Path(piece.Poly) };
                double area = Math.Abs(FollowGeom.Area(piece.Poly));
                double got = 0;
                List<BandPiece> parts = new List<BandPiece>();
                for (int c = 0; c < regions.Count; c++)
                {
                    foreach (PathD part in Clipper.Intersect(subject, new PathsD { regions[c] }, FillRule.NonZero, 3))
                    {
                        double a = Math.Abs(Clipper.Area(part));
                        // Fragments under 1 mm² are clipping noise. They are left out of both the
                        // parts and the area check.
                        if (a < 1) continue;
                        List<LayPt> poly = part.Select(v => new LayPt(v.x, v.y)).ToList();
                        got += a;
                        BandPiece q = new BandPiece
                        {
                            Poly = poly, Kind = piece.Kind, Run = piece.Run, Leg = piece.Leg, Width = plan.Widths[c], Dir = piece.Dir,
                            Fitted = piece.Fitted, Flagged = piece.Flagged, Tail = piece.Tail, Course = c,
                            CourseW = plan.Exact || Math.Abs(plan.Widths[c] - plan.Unit) < 0.5 ? 0 : plan.Widths[c]
                        };
                        BandFill.Measure(q);
                        // Dir is restored after Measure so every part keeps the original piece's
                        // laying direction.
                        q.Dir = piece.Dir;
                        if (piece.Kind != BandPieceKind.Whole && piece.Kind != BandPieceKind.CutToFit)
                        {
                            LayPt across = BandGraph.Perp(q.Dir);
                            // Lengths are read just inside each long edge, by up to 2 mm, so the
                            // chord does not graze a vertex.
                            double inset = Math.Min(2, q.Across / 4);
                            LayPt left = q.Mid + across * (q.Across / 2 - inset);
                            LayPt right = q.Mid - across * (q.Across / 2 - inset);
                            double leftLen = Chord(poly, left, q.Dir);
                            double rightLen = Chord(poly, right, q.Dir);
                            if (leftLen > 0 && rightLen > 0)
                            {
                                q.Left = leftLen;
                                q.Right = rightLen;
                            }
                        }
                        if (piece.Kind == BandPieceKind.Whole)
                        {
                            q.Length = piece.Length;
                            q.Left = piece.Left;
                            q.Right = piece.Right;
                        }
                        parts.Add(q);
                    }
                }
                // If the parts miss the piece's area by more than 5 mm² or 0.1%, the split is
                // rejected and the piece is kept whole.
                if (parts.Count == 0 || Math.Abs(got - area) > Math.Max(5, 0.001 * area))
                {
                    piece.Course = 0;
                    result.Add(piece);
                }
                else result.AddRange(parts);
            }
            return result;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    public sealed class CoursePlan
    {
        public double W, Unit, Joint;
        public bool Exact;
        public CourseCut Cut;
        public double CutW;
        public int Whole;
        public List<double> Widths = new List<double>();
        public string Words => string.Join(" + ", Widths.Select(v => BandCourses.N1(v)).ToArray());
    }

    public sealed class BandCourseChoice
    {
        public static readonly string[] Names = { "Cut on This Edge", "Cut on the Other Edge", "Both Edges Equal" };
        public string Key;
        public int Leg, Option, Default;
        public LayPt At, AtOther;
        public bool Fixed;
        public string ThisSide;
        public CoursePlan Plan;
    }

    public sealed class BandNearFit
    {
        public double Width, Unit, Joint, Off;
        public double Suggest;     // the width a whole number of courses fits exactly
        public int Courses;
        public bool CanMake;
        public string Text;
    }

    public sealed class BandWeights
    {
        public double SquareCut = 1;
        public double MitreCut = 1.5;
        public double Tapered = 1.5;
        public double CornerPiece = 3;
        public double Sliver = 10;
        public static BandWeights Signed
        {
            get
            {
                return new BandWeights();
            }
        }
        public string Text()
        {
            return string.Format(CultureInfo.InvariantCulture, "square {0} · mitre {1} · tapered {2} · corner piece {3} · sliver {4}", SquareCut, MitreCut, Tapered, CornerPiece, Sliver);
        }
    }

    // One leg of a band: straight from A to B, or round a centre at a radius, from one angle to another.
    public sealed class BandLeg
    {
        public string Id;
        public int N0 = -1, N1 = -1;
        public bool Arc;
        public LayPt A, B;             // a line leg's ends
        public LayPt C;                // an arc's centre
        public double R, A0, A1;
        public double Len;
        public double W;               // the band's width

        public static BandLeg Line(string id, LayPt a, LayPt b)
        {
            return new BandLeg { Id = id, A = a, B = b, Len = (b - a).Length };
        }

        public static BandLeg ArcOf(string id, LayPt c, double r, double a0, double a1)
        {
            // Len is the arc length, so At and every distance along the leg are measured on the
            // curve.
            var leg = new BandLeg { Id = id, Arc = true, C = c, R = r, A0 = a0, A1 = a1, Len = r * Math.Abs(a1 - a0) };
            leg.A = leg.At(0);
            leg.B = leg.At(leg.Len);
            return leg;
        }

        public LayPt At(double s)
        {
            LayPt t;
            return At(s, out t);
        }

        // A point along the leg AND the unit direction of travel there. Off the end on a line this
        // carries straight on, which is what the courses' far ends need; on an arc it stays tangent.
        public LayPt At(double s, out LayPt tan)
        {
            if (!Arc)
            {
                LayPt d = Len > 1e-12 ? (B - A) * (1.0 / Len) : new LayPt(1, 0);
                tan = d;
                return A + d * s;
            }
            int sgn = A1 > A0 ? 1 : -1;
            // On an arc the position is clamped to the arc itself. Points beyond either end are
            // then carried along the end tangent.
            double u = Math.Max(0, Math.Min(Len, s));
            double a = A0 + sgn * u / R;
            LayPt p = new LayPt(C.X + R * Math.Cos(a), C.Y + R * Math.Sin(a));
            // The tangent follows the direction of travel: anticlockwise when A1 > A0, clockwise
            // otherwise.
            tan = new LayPt(-Math.Sin(a) * sgn, Math.Cos(a) * sgn);
            if (s < 0) p += tan * s;
            else if (s > Len) p += tan * (s - Len);
            return p;
        }

        // The direction out of the leg at end e: backwards at the start, forwards at the end.
        public LayPt Out(int e)
        {
            LayPt tan;
            At(e == 0 ? 0 : Len, out tan);
            return e == 0 ? tan * -1 : tan;
        }

        public LayPt EndPt(int e)
        {
            return e == 0 ? At(0) : At(Len);
        }

        public override string ToString()
        {
            return Id + (Arc ? " arc" : " line") + " " + Len.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
