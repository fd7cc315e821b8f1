/*
 * Settles laid border pieces against an area whose ground is built twice: once from the drawn
 * outline and once with drawn arcs refitted as fine true circles. Apply measures overlap and spill
 * against either ground and returns null untouched when both stay within Trigger. Otherwise,
 * rim-laid pieces from facing edges split their deep contact along the equal-depth line. Each
 * piece is then clipped to the ground and to earlier kept pieces, in list order. Band islands
 * between the kept pieces and the opened field become Course 99 pieces. g.Pieces is replaced in
 * place, and the reshaped field is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    // Settles the laid border pieces against the area: where pieces overlap
    // each other or run past the ground, they are re-cut, and the strips left
    // between the cut pieces and the open field are laid as narrow cut pieces.
    public static class BorderSettle
    {
        /// <summary>
        /// Decimal places Clipper rounds to in every boolean and offset call here.
        /// </summary>
        private const int Prec = 2;
        /// <summary>
        /// Area of overlap or spill each must exceed before Apply changes anything.
        /// </summary>
        public const double Trigger = 500;
        /// <summary>
        /// Pieces, contacts or cut parts with area at or below this count as slivers and are
        /// ignored.
        /// </summary>
        private const double Hair = 100;
        /// <summary>
        /// Smallest band island area that becomes a narrow piece.
        /// </summary>
        private const double LeastFill = 2000;

        #region Clipper interop
        private static PathD P(IList<LayPt> pts)
        {
            PathD p = new PathD(pts.Count);
            foreach (LayPt q in pts) p.Add(new PointD(q.X, q.Y));
            return p;
        }

        private static List<LayPt> L(PathD p) =>
            p.Select(q => new LayPt(q.x, q.y)).ToList();

        /// <summary>
        /// Signed areas are summed, so holes in opposite orientation subtract and the result is net
        /// area whatever the outer orientation.
        /// </summary>
        private static double Area(PathsD ps) => Math.Abs(ps.Sum(p => Clipper.Area(p)));

        private static PathsD Face(IList<LayPt> poly)
        {
            PathsD ps = new PathsD { P(poly) };
            // A NonZero self-union turns one raw polygon into Clipper's normalised,
            // non-self-intersecting form.
            return Clipper.Union(ps, (PathsD)null, FillRule.NonZero, Prec);
        }

        private static PathsD Grow(PathsD ps, double d) =>
            d == 0 ? ps : Clipper.InflatePaths(ps, d, JoinType.Miter, EndType.Polygon, 4, Prec);

        // with curves, every drawn arc of the outline and the holes is laid as
        // a fine run of its true circle rather than the chords it was drawn with
        private static PathsD Ground(PlanArea a, bool curves, ref double rmin)
        {
            // The closure collects the smallest fitted radius over the outline and all holes,
            // which is folded into rmin once at the end.
            double rm = double.MaxValue;
            Func<IList<LayPt>, List<int[]>, List<LayPt>> shape =
                (x, r) => curves ? True(x, r, ref rm) : x.ToList();
            PathsD o = Clipper.Union(new PathsD { P(shape(a.Outer, a.Arcs)) }, null, FillRule.NonZero, Prec);
            if (a.Holes.Count == 0) { rmin = Math.Min(rmin, rm); return o; }
            PathsD h = new PathsD();
            for (int i = 0; i < a.Holes.Count; i++)
            {
                List<LayPt> q = a.Holes[i];
                // Holes under three points are dropped, and a hole with no matching HoleArcs entry
                // gets null arcs.
                if (q != null && q.Count > 2)
                    h.Add(P(shape(q, i < a.HoleArcs.Count ? a.HoleArcs[i] : null)));
            }
            rmin = Math.Min(rmin, rm);
            return Clipper.Difference(o, Clipper.Union(h, null, FillRule.NonZero, Prec), FillRule.NonZero, Prec);
        }

        private static List<LayPt> True(IList<LayPt> P, List<int[]> given, ref double rmin)
        {
            int n = P.Count;
            List<int[]> arcs = FacetArcs.Of(P, given ?? new List<int[]>())
                .Where(r => r != null && r.Length > 1 && r[0] >= 0 && r[0] < n && r[1] >= 0 && r[1] < n).ToList();
            if (arcs.Count == 0) return P.ToList();
            Dictionary<int, int[]> byStart = new Dictionary<int, int[]>();
            foreach (int[] r in arcs) byStart[r[0]] = r;    // two drawn on one start: last wins
            // The walk starts at the first arc's start so no arc is split where the index wraps.
            int i0 = arcs[0][0];
            List<LayPt> o = new List<LayPt>();
            for (int g = 0; g < n;)
            {
                int i = (i0 + g) % n;
                o.Add(P[i]);
                int[] r;
                if (!byStart.TryGetValue(i, out r)) { g++; continue; }
                // k counts the edges the arc spans: with n = 10 and r = [8, 1], (1 − 8) mod 10 =
                // 3, plus 1 gives 4, so the arc runs from P[8] round to P[2].
                int k = ((r[1] - r[0]) % n + n) % n + 1;    // arc ends on its own drawn tick
                // An arc running past the walk's end would re-emit the starting points, so its
                // start is emitted as a plain tick.
                if (g + k > n) { g++; continue; }            // writing over the start: do not divert
                LayPt a = P[i], m = P[(i + (k + 1) / 2) % n], b = P[(i + k) % n];
                LayPt c = new LayPt(0, 0); double rad = 0, sta = 0, swp = 0;
                // a drawn arc is laid as a true arc only when every tick on it
                // lies on the circle through its ends and middle and it does
                // not close on itself; otherwise its ticks stay as drawn
                bool arc = k >= 2 && Circle3(a, m, b, out c, out rad) && rad > 1 && rad < 1e7;
                if (arc)
                {
                    sta = Math.Atan2(a.Y - c.Y, a.X - c.X);
                    double en = Math.Atan2(b.Y - c.Y, b.X - c.X);
                    // The sign of the turn between the two chords fixes the sweep sense; swp is
                    // then pushed into (0, 2π] or [−2π, 0).
                    bool ccw = (m - a).Cross(b - m) > 0;
                    swp = en - sta;
                    if (ccw) { while (swp <= 0) swp += 2 * Math.PI; }
                    else     { while (swp >= 0) swp -= 2 * Math.PI; }
                    // The tolerance is at least 1, or 0.2% of the radius: a 2000 radius allows 4.
                    double eps = Math.Max(1, 0.002 * rad);
                    for (int u = 0; u <= k && arc; u++)
                        if (Math.Abs((P[(i + u) % n] - c).Length - rad) > eps) arc = false;
                    // A sweep within 0.01 of a full turn would close on itself and is refused.
                    if (Math.Abs(swp) > 2 * Math.PI - 0.01) arc = false;
                }
                if (arc)
                {
                    rmin = Math.Min(rmin, rad);
                    // The angle step keeps each chord within 0.5 of the circle: at radius 100,
                    // acos(0.995) ≈ 0.1, giving a step ≈ 0.2, so a quarter turn gets 8 segments.
                    // There are never fewer segments than the drawn k.
                    double step = 2 * Math.Acos(Math.Max(-1, 1 - 0.5 / rad));
                    // Only interior points are added; the end P[i+k] is emitted by the next pass,
                    // since g advances by k.
                    for (int seg = Math.Max(k, (int)Math.Ceiling(Math.Abs(swp) / Math.Max(0.001, step))), t = 1; t < seg; t++)
                    {
                        double u = sta + swp * t / seg;
                        o.Add(new LayPt(c.X + rad * Math.Cos(u), c.Y + rad * Math.Sin(u)));
                    }
                }
                else for (int t = 1; t < k; t++) o.Add(P[(i + t) % n]);   // base polygon chord, kept as is
                g += k;
            }
            return o;
        }

        // centre and radius through three points, no tool kit involved
        private static bool Circle3(LayPt a, LayPt b, LayPt d, out LayPt c, out double r)
        {
            c = new LayPt(0, 0); r = 0;
            // den is zero when the three points are collinear, and no circle exists then.
            double den = 2 * (a.X * (b.Y - d.Y) + b.X * (d.Y - a.Y) + d.X * (a.Y - b.Y));
            if (Math.Abs(den) < 1e-9) return false;
            double A = a.X * a.X + a.Y * a.Y, B = b.X * b.X + b.Y * b.Y, D = d.X * d.X + d.Y * d.Y;
            c = new LayPt((A * (b.Y - d.Y) + B * (d.Y - a.Y) + D * (a.Y - b.Y)) / den,
                          (A * (d.X - b.X) + B * (a.X - d.X) + D * (b.X - a.X)) / den);
            r = (a - c).Length;
            return true;
        }
        #endregion

        /// <summary>Overlap between pieces and area of pieces outside the ground.</summary>
        public static void Measure(IList<BorderPiece> pieces, PathsD ground,
            out double overlap, out double outside)
        {
            PathsD all = new PathsD();
            double sum = 0;
            foreach (BorderPiece pc in pieces)
            {
                if (pc.Poly == null || pc.Poly.Count < 3) continue;
                PathsD f = Face(pc.Poly);
                all.AddRange(f);
                sum += Area(f);
            }
            PathsD u = Clipper.Union(all, null, FillRule.NonZero, Prec);
            overlap = Math.Max(0, sum - Area(u));
            outside = Area(Clipper.Difference(u, ground, FillRule.NonZero, Prec));
        }

        public static BorderField Apply(PlanArea a, PlanGeo g, BorderField field,
            BorderCourse course)
        {
            if (a == null || g == null || field == null ||
                g.Pieces.Count == 0 || a.Outer == null || a.Outer.Count < 3) return null;
            double rRound = double.MaxValue;
            double rSharp = double.MaxValue;
            PathsD sharp = Ground(a, false, ref rSharp);
            PathsD round = Ground(a, true, ref rRound);
            // tight holds only ground inside both outlines, and land holds ground inside either.
            PathsD tight = Clipper.Intersect(sharp, round, FillRule.NonZero, Prec);
            PathsD land = Clipper.Union(sharp, round, FillRule.NonZero, Prec);
            double overlap, outside;
            Measure(g.Pieces, land, out overlap, out outside);
            if (overlap <= Trigger && outside <= Trigger) return null;
            // each piece's own outline, its box, and for pieces laid along the
            // rim the start of that edge with its inward direction
            List<PathsD> fence = new List<PathsD>();
            List<LayPt[]> start = new List<LayPt[]>();
            List<double[]> aabb = new List<double[]>();
            // Rim edges of both grounds, so a piece can sit against either version of a curve.
            List<LayPt[]> rim0 = Rim(sharp); rim0.AddRange(Rim(round));
            for (int i = 0; i < g.Pieces.Count; i++)
            {
                BorderPiece pc = g.Pieces[i];
                if (pc.Poly == null || pc.Poly.Count < 3)
                {
                    fence.Add(null); start.Add(null); aabb.Add(null); continue;
                }
                fence.Add(Face(pc.Poly));
                aabb.Add(Box(pc.Poly));
                // Course 99 marks narrow pieces this method creates; they take no part in the
                // contact split.
                start.Add(pc.Course == 99 ? null : Home(pc.Poly, rim0));
            }
            // Two thirds of the course depth, at least 1: D = 300 gives 200.
            double reach = Math.Max(1, course.D) * 2.0 / 3.0;
            for (int i = 0; i < fence.Count; i++)
            {
                if (start[i] == null) continue;
                for (int j = i + 1; j < fence.Count; j++)
                {
                    if (start[j] == null || fence[i] == null || fence[j] == null
                        || !Meet(aabb[i], aabb[j])) continue;
                    LayPt s1 = start[i][0], e1 = start[i][1], s2 = start[j][0], e2 = start[j][1];
                    // Inward normals within 60° of each other mean the rims face the same way.
                    if (e1.X * e2.X + e1.Y * e2.Y > 0.5) continue;    // same direction: no shared lid
                    PathsD contact = Clipper.Intersect(fence[i], fence[j], FillRule.NonZero, Prec);
                    if (Area(contact) <= Hair) continue;
                    LayPt mid = Centroid(contact);
                    // The contact centroid's combined depth from both rims must reach reach.
                    // Shallow touches are left to the clipping below.
                    if ((mid - s1).Dot(e1) + (mid - s2).Dot(e2) < reach) continue;
                    LayPt dir = new LayPt(e1.X - e2.X, e1.Y - e2.Y);
                    if (dir.Length < 1e-9) continue;
                    // Points with (p − s1)·e1 = (p − s2)·e2, equal depth from both rims, satisfy
                    // p·dir = off. That is the dividing line.
                    double off = s1.Dot(e1) - s2.Dot(e2);
                    PathsD lo = Clipper.Intersect(contact, new PathsD { Half(dir, off, false) },
                        FillRule.NonZero, Prec);
                    PathsD hi = Clipper.Intersect(contact, new PathsD { Half(dir, off, true) },
                        FillRule.NonZero, Prec);
                    // Each piece loses the half of the contact lying deeper from its own rim than
                    // from the other's. Fences changed here feed later pairs.
                    fence[i] = Clipper.Difference(fence[i], lo, FillRule.NonZero, Prec);
                    fence[j] = Clipper.Difference(fence[j], hi, FillRule.NonZero, Prec);
                }
            }
            // every piece is cut to its outline within the ground, less what
            // earlier kept pieces already cover
            List<BorderPiece> kept = new List<BorderPiece>();
            List<PathD> paths = new List<PathD>();
            List<double[]> boxes = new List<double[]>();
            for (int i = 0; i < g.Pieces.Count; i++)
            {
                BorderPiece pc = g.Pieces[i];
                if (pc.Poly == null || pc.Poly.Count < 3 || fence[i] == null) continue;
                double full = Area(Face(pc.Poly));
                double[] box = Box(pc.Poly);
                // Pieces are clipped against their original outlines as stored by Keep, so an
                // earlier piece's fence trim does not free that area for later ones.
                PathsD mine = Clipper.Intersect(fence[i], land, FillRule.NonZero, Prec);
                PathsD above = new PathsD();
                for (int k = 0; k < paths.Count; k++)
                {
                    if (Meet(box, boxes[k])) above.Add(paths[k]);
                }
                if (above.Count > 0) mine = Clipper.Difference(mine, above, FillRule.NonZero, Prec);
                double got = Area(mine);
                // A piece losing no more than Hair is kept with its original outline.
                if (full - got <= Hair)
                {
                    Keep(pc, kept, paths, boxes);   // nothing cut off: piece unchanged
                    continue;
                }
                foreach (PathD q in mine)
                {
                    double got2 = Math.Abs(Clipper.Area(q));
                    if (got2 <= Hair) continue;
                    Keep(new BorderPiece
                    {
                        Poly = L(q), Kind = pc.Kind == default(PieceKind) ? PieceKind.Cut : pc.Kind,
                        Ratio = full > 0 ? pc.Ratio * got2 / full : pc.Ratio,
                        Edge = pc.Edge, Course = pc.Course, Seam = pc.Seam,
                        TaperOut = pc.TaperOut, TaperIn = pc.TaperIn, Loop = pc.Loop
                    }, kept, paths, boxes);
                }
            }
            // the open field: the given field within the ground, less the kept pieces
            PathsD readyP = new PathsD { P(field.Outer ?? new List<LayPt>()) };
            PathsD readyQ = Clipper.Union(readyP, null, FillRule.NonZero, Prec);
            PathsD holeP = new PathsD();
            foreach (IList<LayPt> h in field.Holes)
                if (h != null && h.Count > 2) holeP.Add(P(h));
            // The open field is the given field, less its holes, inside land and outside every
            // kept piece.
            PathsD free = Clipper.Intersect(
                Clipper.Difference(readyQ, Clipper.Union(holeP, null, FillRule.NonZero, Prec),
                    FillRule.NonZero, Prec), land, FillRule.NonZero, Prec);
            PathsD kp = Clipper.Union(new PathsD(paths), null, FillRule.NonZero, Prec);
            free = Clipper.Difference(free, kp, FillRule.NonZero, Prec);
            // the field opened by half a course, and the band left between it
            // and the kept pieces
            double half = Math.Max(1, course.D);
            // Shrinking then regrowing by half/2 drops parts narrower than about half. With D =
            // 300, strips under 300 wide vanish. The intersect trims mitred overshoot.
            PathsD inner = Grow(Grow(free, -half / 2), half / 2);
            inner = Clipper.Intersect(inner, free, FillRule.NonZero, Prec);
            // The band is tight less the kept pieces and the opened field, itself opened by 2 to
            // drop hairlines, then clipped back.
            PathsD band = Clipper.Intersect(
                Grow(Grow(Clipper.Difference(Clipper.Difference(tight, kp,
                        FillRule.NonZero, Prec), inner, FillRule.NonZero, Prec), -2), 2),
                Clipper.Difference(tight, kp, FillRule.NonZero, Prec),
                FillRule.NonZero, Prec);
            // each band island large enough becomes a narrow cut piece
            double gauge = Math.Max(1, course.P * course.D);
            foreach (PathD q in band)
            {
                // Only outer paths become pieces, and each area is the outer's alone, with band
                // holes not subtracted.
                if (!Clipper.IsPositive(q)) continue;
                double got = Math.Abs(Clipper.Area(q));
                if (got < LeastFill) continue;
                kept.Add(new BorderPiece
                {
                    Poly = L(q), Kind = PieceKind.Cut, Ratio = got / gauge, Course = 99
                });
                g.Narrow++;
                g.NarrowArea += got;
            }
            // The caller's list is emptied and refilled, so the settled pieces replace the input
            // pieces.
            g.Pieces.Clear();
            g.Pieces.AddRange(kept);
            // the largest island of the field is its outer, holes inside it follow
            List<PathD> sh = inner.Where(Clipper.IsPositive).OrderByDescending(p => Math.Abs(Clipper.Area(p))).ToList();
            BorderField f = new BorderField { Outer = new List<LayPt>() };
            // With nothing left open, an empty outer is returned rather than null.
            if (sh.Count == 0) return f;
            PathD o = sh[0];
            f.Outer = L(o);
            foreach (PathD q in inner)
            {
                if (Clipper.IsPositive(q) || q.Count <= 2) continue;
                // Only holes whose first point is not outside the largest island are kept; smaller
                // islands are dropped.
                if (Clipper.PointInPolygon(q[0], o) == PointInPolygonResult.IsOutside) continue;
                f.Holes.Add(L(q));
            }
            return f;
        }

        // every edge of the fitted ground as a segment
        private static List<LayPt[]> Rim(PathsD ground)
        {
            List<LayPt[]> o = new List<LayPt[]>();
            foreach (PathD p in ground)
                for (int i = 0; i < p.Count; i++)
                    o.Add(new[] { new LayPt(p[i].x, p[i].y), new LayPt(p[(i + 1) % p.Count].x, p[(i + 1) % p.Count].y) });
            return o;
        }

        // distance from a point to a run of the rim
        private static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            LayPt d = b - a;
            // The projection is clamped to the segment, and a zero-length segment measures to a.
            double l2 = d.Dot(d), s = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / l2));
            return (p - (a + d * s)).Length;
        }

        // the longest edge of a piece (over 10) that lies along the rim at a
        // tenth, the middle and nine tenths of its length: its start point and
        // the unit normal pointing into the piece
        private static LayPt[] Home(IList<LayPt> poly, List<LayPt[]> rim)
        {
            int n = poly.Count;
            // Starting at 10 ignores edges of length 10 or less and keeps only a strictly longer
            // edge.
            double best = 10;
            LayPt[] o = null;
            LayPt mid = new LayPt(poly.Average(q => q.X), poly.Average(q => q.Y));
            for (int i = 0; i < n; i++)
            {
                LayPt a = poly[i], e = poly[(i + 1) % n];
                double len = (e - a).Length;
                if (len <= best) continue;
                bool ok = true;
                foreach (double f in new[] { 0.1, 0.5, 0.9 })
                {
                    LayPt p = a + (e - a) * f;
                    double d = double.MaxValue;
                    // All three sample points must lie within 1.5 of some rim edge.
                    foreach (LayPt[] r in rim) { d = Math.Min(d, SegDist(p, r[0], r[1])); if (d < 1.5) break; }
                    if (d >= 1.5) { ok = false; break; }
                }
                if (!ok) continue;
                LayPt u = (e - a) * (1.0 / len);
                LayPt inward = new LayPt(-u.Y, u.X);
                // The normal is flipped toward the vertex average so it points into the piece.
                if ((mid - a).Dot(inward) < 0) inward = new LayPt(u.Y, -u.X);
                best = len;
                o = new[] { a, inward };
            }
            return o;
        }

        private static LayPt Centroid(PathsD ps)
        {
            double cx = 0, cy = 0, A = 0;
            foreach (PathD p in ps)
                for (int i = 0; i < p.Count; i++)
                {
                    PointD a = p[i], b = p[(i + 1) % p.Count];
                    double cr = a.x * b.y - b.x * a.y;
                    A += cr; cx += (a.x + b.x) * cr; cy += (a.y + b.y) * cr;
                }
            // Shoelace centroid over all paths, with holes subtracting through their sign; zero
            // area falls back to the first point.
            if (Math.Abs(A) < 1e-9) { PointD v = ps[0][0]; return new LayPt(v.x, v.y); }
            return new LayPt(cx / (3 * A), cy / (3 * A));
        }

        private static PathD Half(LayPt k, double off, bool below)
        {
            double l = k.Length;
            LayPt u = k * (1 / l);
            // k·p = off is the same line as u·p = off/|k|, so the base point sits off/|k| along u.
            double t = off / l;     // k.p = off moved onto u, not simply off
            LayPt bs = u * t;
            LayPt w = new LayPt(-u.Y, u.X);
            // The quad spans 1e8 each way along the line and 1e8 to one side: below toward −u,
            // otherwise toward +u, where p·k > off.
            LayPt tail = below ? u * -1e8 : u * 1e8;
            PathD q = new PathD
            {
                new PointD((bs - w * 1e8).X, (bs - w * 1e8).Y),
                new PointD((bs + w * 1e8).X, (bs + w * 1e8).Y),
                new PointD((bs + w * 1e8 + tail).X, (bs + w * 1e8 + tail).Y),
                new PointD((bs - w * 1e8 + tail).X, (bs - w * 1e8 + tail).Y)
            };
            // Reversed to positive orientation so Clipper treats the quad as filled.
            if (!Clipper.IsPositive(q)) q.Reverse();
            return q;
        }

        private static void Keep(BorderPiece pc, List<BorderPiece> kept,
            List<PathD> paths, List<double[]> boxes)
        {
            // kept, paths and boxes grow together, so one index addresses the same piece in all
            // three.
            kept.Add(pc);
            paths.Add(P(pc.Poly));
            boxes.Add(Box(pc.Poly));
        }

        private static double[] Box(IList<LayPt> p)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (LayPt q in p)
            { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
            // Laid out as [minX, minY, maxX, maxY].
            return new[] { x0, y0, x1, y1 };
        }

        private static bool Meet(double[] a, double[] b) =>
            a[0] < b[2] - 0.5 && b[0] < a[2] - 0.5 && a[1] < b[3] - 0.5 && b[1] < a[3] - 0.5;
	}
}
