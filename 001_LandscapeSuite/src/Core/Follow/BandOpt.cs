/*
 * Defines the run, spec and score records for laying a band of pieces, plus the thickness
 * ("needle") tests and the sliver repair built on them. WidthAt measures a polygon's thickness
 * along one cross-line. Breaks samples that across a piece, while Breaks1D reaches the same
 * verdict from end heights and lengths alone. Tails finds breaking pieces, groups touching ones
 * with Clipper, then either merges each group into the neighbour it overlaps most or leaves it as
 * flagged sliver strips, editing the pieces list in place. RunOnTo walks along a direction with
 * WidthAt to find where thickness first falls below a third.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    public sealed class BandRun
    {
        public int Id;
        public double R;
        public List<int> Legs = new List<int>();
        public List<bool> Back = new List<bool>();
        public List<double[]> Spans = new List<double[]>();
        public List<BandPieceKind> Kinds = new List<BandPieceKind>();
        public List<double> LegFrom = new List<double>();
        public bool Soft0, Soft1;
        public double H0, H1;
        public int LegEnd0, LegEnd1;
        public BandEnd End0, End1;
        public int Whole;
        public double Cut0, Cut1;

        public override string ToString()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture keeps the text the same on any locale, and the "0" format rounds R
            // and both cuts to whole numbers.
            return "run " + Id + " R " + R.ToString("0", inv) + " · " + Whole + " whole · cuts " + Cut0.ToString("0", inv) + " / " + Cut1.ToString("0", inv);
        }
    }

    public sealed class BandSpec
    {
        public double P = 600, J = 5;  // piece bounds, mortar
        public BandCurve Curve = BandCurve.B;
        public BandWeights Weights = BandWeights.Signed;
        public Dictionary<string, int> Fixed = new Dictionary<string, int>();
        public long ExhaustiveMax = 2000000;
        public int Restarts = 40;
    }

    public sealed class BandScore
    {
        public int Square, Mitres, Tapered, Corner, Slivers, Pieces;
        public double Cost;
        public int[] Choice;
        public List<BandRun> Runs;
        /// <summary>
        /// Choice gets its own array, so changing the copy's choices leaves the original alone, but
        /// Runs is the same list object in both.
        /// </summary>
        public BandScore Copy() => new BandScore { Square = Square, Mitres = Mitres, Tapered = Tapered, Corner = Corner, Slivers = Slivers, Pieces = Pieces, Cost = Cost,
            Choice = Choice == null ? null : (int[])Choice.Clone(), Runs = Runs };
        public string Words() => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "cost {0:0.#} · {1} square cuts · {2} mitre cuts · {3} tapered · {4} corner pieces · {5} slivers · {6} pieces", Cost, Square, Mitres, Tapered, Corner, Slivers, Pieces);
    }

    #region Needle

    public static class BandNeedle
    {
        /// <summary>
        /// A piece breaks the needle once its thickness falls below this share of its width, in
        /// both Breaks and Breaks1D.
        /// </summary>
        public const double Share = 1.0 / 3.0;

        /// <summary>Thickness of poly perpendicular to dir through point p: the chords cut on the line through p.</summary>
        public static double WidthAt(IList<LayPt> poly, LayPt p, LayPt dir)
        {
            // The cuts are positions along perp where polygon edges cross the line through p that
            // runs perpendicular to dir.
            LayPt perp = BandGraph.Perp(dir); var cuts = new List<double>(); int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt u = poly[i], v = poly[(i + 1) % n];
                // du and dv are the signed distances of the edge ends along dir, and the edge
                // crosses the line only when their signs differ.
                double du = (u - p).Dot(dir), dv = (v - p).Dot(dir);
                // A zero distance counts as not positive, so a vertex lying on the line is counted
                // once rather than by both edges that meet there.
                if ((du > 0) != (dv > 0)) { LayPt q = u + (v - u) * (du / (du - dv)); cuts.Add((q - p).Dot(perp)); }
            }
            // Sorted crossings pair up as enter and leave, so the summed gaps give the total
            // inside length even for a concave polygon cut several times; an odd last crossing is
            // dropped.
            cuts.Sort(); double w = 0; for (int i = 0; i + 1 < cuts.Count; i += 2) w += cuts[i + 1] - cuts[i];
            return w;
        }

        /// <summary>True where the piece's thickness, sampled across its middle two-thirds, falls below a third of
        /// its width.</summary>
        public static bool Breaks(BandPiece pc)
        {
            // Pieces lacking a usable polygon, direction, width or length are never called
            // breaking.
            if (pc == null || pc.Poly == null || pc.Poly.Count < 3 || pc.Dir.Length < 0.5 || pc.Width <= 0 || pc.Length <= 1) return false;
            // The 0.5 slack stops rounding noise from flagging a piece sitting right at a third;
            // for width 300 the floor is 99.5.
            double floor = pc.Width * Share - 0.5;
            for (int i = 0; i <= 6; i++)
            {
                // Seven stations from -L/3 to +L/3 about Mid, L/9 apart; for L = 600 that is -200,
                // -133.3, … 200.
                double s = -pc.Length / 3 + i * (pc.Length * 2 / 3) / 6;
                if (WidthAt(pc.Poly, pc.Mid + pc.Dir * s, pc.Dir) < floor) return true;
            }
            return false;
        }

        /// <summary>1-D need along a run: march stations across the middle two-thirds and take the smallest share
        /// either end leaves there.</summary>
        public static bool Breaks1D(double len, bool hasStart, double h0, double s0, bool apex0, bool hasEnd, double h1, double s1, bool apex1)
        {
            if (len <= 1) return false;
            for (int i = 0; i <= 6; i++)
            {
                // Stations run from len/6 to 5len/6 in len/9 steps; each end's share is read at
                // its own distance, s from the start and len - s from the end.
                double s = len / 6 + i * (len * 2 / 3) / 6; double f = 1;
                if (hasStart) f = Math.Min(f, EndShare(s, h0, s0, apex0));
                if (hasEnd) f = Math.Min(f, EndShare(len - s, h1, s1, apex1));
                if (f < Share - 1e-6) return true;
            }
            return false;
        }

        /// <summary>The share at t from a run end: t / s for an apex end, (t + h) / (h + s) otherwise, clamped to 0..1.</summary>
        static double EndShare(double t, double h, double s, bool apex)
        {
            // Worked case: s = 300 at an apex end gives share 1/3 at t = 100 (passes) and 1/6 at t
            // = 50 (breaks).
            if (apex) return (s) <= 0.01 ? 1 : Math.Max(0, Math.Min(1, t / s));
            // A near-zero denominator counts as full share rather than dividing by it.
            return (h + s) <= 0.01 ? 1 : Math.Max(0, Math.Min(1, (t + h) / (h + s)));
        }

        static PathD Path(IList<LayPt> p) => BandFill.Path(p);

        #region Sliver repair

        /// <summary>Joins each cluster of needle-breaking pieces with the neighbour it overlaps most, where the union
        /// stays one piece within P and unitW and keeps the needle. Otherwise the cluster stays as flagged slivers.
        /// Returns the number of slivers flagged; taken counts the pieces absorbed.</summary>
        public static int Tails(List<BandPiece> pieces, double P, double unitW, out int taken)
        {
            taken = 0; int status = 0;
            // Pieces already flagged are left out, so running Tails again does not re-handle
            // earlier slivers.
            var flagged = pieces.Where(p => !p.Flagged && BandNeedle.Breaks(p)).ToList(); var consumed = new HashSet<BandPiece>();
            foreach (var seed in flagged)
            {
                if (consumed.Contains(seed)) continue;
                // Component: seed plus every breaking piece whose polygon meets an inflated member already in it.
                var comp = new List<BandPiece> { seed }; consumed.Add(seed);
                // comp grows while it is walked, so each added member is inflated in turn and the
                // search spreads to breaking pieces that touch only through one another.
                for (int ci = 0; ci < comp.Count; ci++)
                {
                    var aComp = new Clipper2Lib.PathsD(); aComp.Add(Path(comp[ci].Poly));
                    // A 3-unit inflate lets pieces separated by a mortar-sized gap still count as
                    // touching; overlap must reach area 1.
                    var inflComp = Clipper.InflatePaths(aComp, 3, JoinType.Miter, EndType.Polygon, 2, 2);
                    foreach (var z in flagged)
                    {
                        if (consumed.Contains(z)) continue;
                        var a2 = new Clipper2Lib.PathsD(); a2.Add(Path(z.Poly));
                        if (Clipper.Intersect(inflComp, a2, FillRule.NonZero, 2).Sum(p => Math.Abs(Clipper.Area(p))) >= 1) { comp.Add(z); consumed.Add(z); }
                    }
                }
                // The largest member supplies the leg, width, direction and list position for any
                // sliver made later.
                var seedPc = comp.OrderByDescending(p => Math.Abs(FollowGeom.Area(p.Poly))).First();
                var subs = Clipper.Union(new Clipper2Lib.PathsD(comp.Select(p => Path(p.Poly))), null, FillRule.NonZero, 2);
                // Inflating by 3 then by -3 closes the gaps between members; keeping positive-area
                // paths drops holes, so the group is mergeable only when exactly one outline
                // remains.
                var merged = Clipper.InflatePaths(Clipper.InflatePaths(subs, 3, JoinType.Miter, EndType.Polygon, 2, 2), -3, JoinType.Miter, EndType.Polygon, 2, 2).Where(p => Clipper.Area(p) > 0).ToList();
                if (merged.Count != 1) { foreach (var cw in comp) Flag(cw); status += comp.Count; continue; }
                var pts = Pts(merged[0]);
                BandPiece absorb = null; List<LayPt> chosen = null; double gain = 0;
                var ma = new Clipper2Lib.PathsD(); ma.Add(Path(pts)); var inflM = Clipper.InflatePaths(ma, 3, JoinType.Miter, EndType.Polygon, 2, 2);
                foreach (var unit in pieces)
                {
                    // Only unflagged pieces outside the group are candidates to take it.
                    if (comp.Contains(unit) || unit.Poly == null || unit.Flagged) continue;
                    var ua = new Clipper2Lib.PathsD(); ua.Add(Path(unit.Poly));
                    double over = Clipper.Intersect(inflM, ua, FillRule.NonZero, 2).Sum(p => Math.Abs(Clipper.Area(p)));
                    if (over < 1) continue;
                    var un = new Clipper2Lib.PathsD(); un.Add(Path(pts)); un.Add(Path(unit.Poly));
                    // The same closing is applied to group plus neighbour, and a pair that does
                    // not close into one outline is skipped.
                    var mb = Clipper.InflatePaths(Clipper.InflatePaths(Clipper.Union(un, null, FillRule.NonZero, 2), 3, JoinType.Miter, EndType.Polygon, 2, 2), -3, JoinType.Miter, EndType.Polygon, 2, 2).Where(p => Clipper.Area(p) > 0).ToList();
                    if (mb.Count != 1) continue;
                    // The candidate takes the neighbour's direction and width, so Length and
                    // Across are measured in the neighbour's frame.
                    var cand = new BandPiece { Poly = Pts(mb[0]), Dir = unit.Dir, Width = unit.Width };
                    BandFill.Measure(cand);
                    if (cand.Length > P + 0.5 || cand.Across > unitW + 0.5) continue;
                    if (BandNeedle.Breaks(cand)) continue;
                    // Overlap must beat the best so far strictly, so among equal overlaps the
                    // first neighbour in list order wins.
                    if (over <= gain) continue; gain = over; absorb = unit; chosen = cand.Poly;
                }
                if (absorb != null)
                {
                    absorb.Poly = chosen; absorb.Fitted = true;
                    if (absorb.Kind == BandPieceKind.Whole) absorb.Kind = BandPieceKind.CutToFit;
                    // Measure runs on the new outline but the neighbour's direction is put back
                    // afterwards.
                    var d = absorb.Dir; BandFill.Measure(absorb); absorb.Dir = d;
                    // Absorbed pieces go into taken, not into the returned sliver count.
                    foreach (var cw in comp) pieces.Remove(cw);
                    taken += comp.Count; continue;
                }
                // No neighbour can take it: the component stays as one flagged sliver, split into strips within P
                // where it runs longer.
                var cPiece = new BandPiece { Poly = pts, Kind = BandPieceKind.Sliver, Run = -2, Leg = seedPc.Leg, Width = seedPc.Width, Dir = seedPc.Dir, Fitted = true, Flagged = true, Tail = true };
                BandFill.Measure(cPiece);
                // The position is read before removal and then clamped, since removing members can
                // shrink the list below it.
                int at = pieces.IndexOf(seedPc); foreach (var cw in comp) pieces.Remove(cw); at = Math.Max(0, Math.Min(pieces.Count, at));
                if (cPiece.Length <= P + 0.5) { pieces.Insert(at, cPiece); status += 1; continue; }
                var dir = cPiece.Dir; var across = BandGraph.Perp(dir);
                double u0 = pts.Min(q => q.Dot(dir)), u1 = pts.Max(q => q.Dot(dir));
                double v0 = pts.Min(q => q.Dot(across)) - 1, v1 = pts.Max(q => q.Dot(across)) + 1;
                // Strips are equal in length, none over P: an extent of 1300 with P = 600 gives 3
                // strips of 433.3, and 1200 gives 2 of 600 because the 1e-9 keeps an exact
                // multiple from rounding up.
                int count = (int)Math.Ceiling((u1 - u0) / P - 1e-9); double step = (u1 - u0) / count;
                // Rebuilds a point from its coordinates along dir and across; this inverts the
                // projections above only when both are unit length and perpendicular.
                Func<double, double, PointD> corner = (u, v) => { LayPt q = dir * u + across * v; return new PointD(q.X, q.Y); };
                for (int si = 0; si < count; si++)
                {
                    // Each box spans the whole outline across dir, widened by 1 each side, so the
                    // intersection keeps every part of that slice.
                    var box = new PathD { corner(u0 + si * step, v0), corner(u0 + (si + 1) * step, v0), corner(u0 + (si + 1) * step, v1), corner(u0 + si * step, v1) };
                    var clip = new Clipper2Lib.PathsD(); clip.Add(box);
                    var body = new Clipper2Lib.PathsD(); body.Add(Path(pts));
                    foreach (var part in Clipper.Intersect(clip, body, FillRule.NonZero, 2))
                    {
                        // Parts under area 1 are dropped, and one slice may still yield several
                        // strips if the outline is concave there.
                        if (Math.Abs(Clipper.Area(part)) < 1) continue;
                        var strip = new BandPiece { Poly = Pts(part), Kind = BandPieceKind.Sliver, Run = -2, Leg = seedPc.Leg, Width = seedPc.Width, Dir = dir, Fitted = true, Flagged = true, Tail = true };
                        BandFill.Measure(strip);
                        pieces.Insert(at++, strip); status += 1;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// A group that cannot become one outline keeps its original pieces, each marked as a
        /// sliver tail.
        /// </summary>
        static void Flag(BandPiece p) { p.Flagged = true; p.Tail = true; p.Kind = BandPieceKind.Sliver; }
        /// <summary>
        /// Reversing when the area is negative gives every returned outline the positive
        /// orientation.
        /// </summary>
        static List<LayPt> Pts(Clipper2Lib.PathD p) { var l = BandFill.Pts(p); if (FollowGeom.Area(l) < 0) l.Reverse(); return l; }

        /// <summary>Furthest offset along d, past from, at which the width across d stays at least a third of w,
        /// stepped by max(5, w/30); umax where it never drops.</summary>
        public static double RunOnTo(List<LayPt> bare, LayPt at, LayPt d, double from, double umax, double w)
        {
            // With w = 300 the floor is 100 and the step 10; the step never falls below 5.
            double floor = w * BandNeedle.Share, step = Math.Max(5, w / 30);
            // Returns the last station before the first drop, never less than from; if the width
            // first falls at from + 30 the result is from + 20, and umax when it never falls.
            for (double u = from + step; u <= umax; u += step)
                if (BandNeedle.WidthAt(bare, at + d * u, d) < floor) return Math.Max(from, u - step);
            return umax;
        }

        #endregion
    }

    #endregion
}
