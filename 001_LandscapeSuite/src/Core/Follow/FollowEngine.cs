/*
 * Lays paving courses along the edges of an outlined area, in millimetres, since areas are divided
 * by 1e6 to report m² and the union grid comment calls 4000 four metres. Lay runs LayCore, which
 * cleans and orients the loops with Wind and splits each loop into keyed edges and numbered sides
 * with Edges. It then picks a mode from the loop count, the sharpness of the corners and the mean
 * width, and either hands narrow shapes to the course graph in LayGraph or builds a reference
 * curve with per-sample widths for FollowBand. Edge keys of the form loop:vertex tie the result to
 * the user's Toggled, Only and Swapped choices. Herring diverts herringbone and basketweave to
 * whole-field patterns, and SplitAtBends may re-run LayCore on a part cut off at sharp bends.
 * Unless FollowSettle.Apply returns true, the pieces' summed area is then compared with their
 * union to report double-laid area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using Clipper2Lib;

namespace LandscapeSuite.Core.Follow
{
    // Follow an Edge: lay courses along a curved or straight edge of an area.
    public static class FollowEngine
    {
        /// <summary>
        /// SharpDeg is the turn in degrees above which a vertex is a corner, and StraightDeg the
        /// turn below which it counts as straight. Step and ArcStep are the sample spacings of
        /// straight and arc references. CentreStone is the radius kept clear for a disc's centre
        /// stone, MinPart the smallest split-off area kept, and OverlapSay the double-laid area
        /// (0.01 m²) that earns a note.
        /// </summary>
        public const double SharpDeg = 15.0, StraightDeg = 0.05, Step = 15, ArcStep = 10, CentreStone = 300, MinPart = 100, OverlapSay = 10000;
        /// <summary>
        /// CheckOverlap removes any earlier note starting with this text before it writes a new
        /// one, and its own note starts with the same words.
        /// </summary>
        public const string OverlapWord = "pieces lie on pieces";

        #region wind and turn

        // The signed turn at b, in degrees.
        static double Turn(LayPt a, LayPt b, LayPt c)
        {
            // The result is the angle between the incoming and the outgoing direction, positive
            // for a left (anticlockwise) turn: a=(0,0), b=(1,0), c=(1,1) gives cross 1 and dot 0,
            // so +90.
            var d1 = b - a; var d2 = c - b;
            return Math.Atan2(d1.X * d2.Y - d1.Y * d2.X, d1.Dot(d2)) / (Math.PI / 180);
        }

        // The biggest loop first and anticlockwise, the rest after it as holes, clockwise.
        public static List<List<LayPt>> Wind(IList<IList<LayPt>> loops, List<List<int[]>> arcsIn, out List<List<int[]>> arcsOut)
        {
            // arcsOut stays null when no arc data came in, so callers can test it in place of
            // arcsIn.
            arcsOut = arcsIn == null ? null : new List<List<int[]>>();
            // Cleaning can drop or merge points, so the arc index pairs are replaced by the
            // cleaned ones to keep them pointing at the same facets.
            if (loops != null && loops.Any(l => !LoopClean.IsClean(l, 0.5))) { loops = LoopClean.CleanAll(loops, arcsIn, out var cleanArcs, 0.5); arcsIn = cleanArcs; }
            // The loop with the largest absolute area becomes the outer one; on equal areas the
            // earlier loop wins because the test is strict.
            int big = 0; double bigArea = -1;
            for (int i = 0; i < loops.Count; i++)
            {
                double a = Math.Abs(FollowGeom.Area(loops[i]));
                if (a > bigArea) { bigArea = a; big = i; }
            }
            var order = new List<int> { big };
            for (int i = 0; i < loops.Count; i++) { if (i != big) order.Add(i); }
            var outs = new List<List<LayPt>>();
            foreach (int i in order)
            {
                // A loop closed by repeating its first point has that copy removed, so vertex and
                // facet counts agree with the modular indexing used later.
                var l = loops[i].ToList(); if (l.Count > 1 && FollowGeom.Len(l[0] - l[l.Count - 1]) < 1e-6) l.RemoveAt(l.Count - 1);
                var ar = arcsIn != null && i < arcsIn.Count ? arcsIn[i] : null;
                // A positive signed area is taken as anticlockwise; the outer loop must have it
                // and every hole must not.
                bool area = FollowGeom.Area(l) > 0; bool wantBig = i == big;
                // The reversal keeps l[0] first and reverses the rest, so facet i (from vertex i
                // to i+1) becomes facet n-1-i and each arc pair [s,e] becomes [n-1-e, n-1-s]. With
                // n=6, arc [1,2] becomes [3,4].
                if (area != wantBig) { int n = l.Count; var r = new List<LayPt> { l[0] }; for (int j = n - 1; j >= 1; j--) r.Add(l[j]); if (ar != null) ar = ar.Select(x => new[] { ((n - 1 - x[1]) % n + n) % n, ((n - 1 - x[0]) % n + n) % n }).ToList(); l = r; }
                outs.Add(l);
                // One arc list is emitted per loop, even an empty one, so arcsOut[i] lines up with
                // the returned loops.
                if (arcsOut != null) arcsOut.Add(ar ?? new List<int[]>());
            }
            return outs;
        }

        #endregion

        #region the sides

        // Splits a loop into edges at sharp turns and where a curve meets a straight,
        // and numbers the sides that sharp corners bound.
        public static List<FollowEdge> Edges(IList<LayPt> P, int loop, List<int[]> arcs = null)
        {
            int n = P.Count;
            // turn[i] is the signed turn at vertex i, and fl[i] is the length of facet i from
            // vertex i to vertex i+1.
            var turn = new double[n]; var fl = new double[n];
            for (int i = 0; i < n; i++) { turn[i] = Turn(P[(i - 1 + n) % n], P[i], P[(i + 1) % n]); fl[i] = FollowGeom.Len(P[(i + 1) % n] - P[i]); }
            // An arc pair marks every facet from its first index to its second, walking forward
            // and wrapping past n-1; the walk stops after n facets at most, and out-of-range pairs
            // are ignored.
            var arcFacet = new bool[n];
            if (arcs != null)
                foreach (var a in arcs)
                    if (a[0] >= 0 && a[0] < n && a[1] >= 0 && a[1] < n)
                        for (int i = a[0], k = 0; k < n; k++) { arcFacet[i] = true; if (i == a[1]) break; i = (i + 1) % n; }
            // && binds tighter than ||. A vertex is sharp when it turns more than SharpDeg and is
            // not between two arc facets, or, when no arc data was given, when it bends at all and
            // both facets beside it are longer than 1000. The second clause catches slight bends
            // between long straight runs.
            Func<int, bool> sharp = i => (!arcFacet[i] || !arcFacet[(i - 1 + n) % n]) && Math.Abs(turn[i]) > SharpDeg || Math.Abs(turn[i]) >= StraightDeg && Math.Min(fl[i], fl[(i - 1 + n) % n]) > 1000 && arcs == null;
            Func<int, bool> curveV = i => !sharp(i) && Math.Abs(turn[i]) >= StraightDeg;
            // A facet is curved when it belongs to an arc, or when it is at most three times its
            // shorter neighbour, both its ends bend, and at least one end is a gentle curve
            // vertex. A 40 facet between facets of 30 and 50 passes the length test because 40 <=
            // 90.
            var cf = new bool[n];
            for (int i = 0; i < n; i++)
                cf[i] = arcFacet[i] ||
                    fl[i] <= 3 * Math.Min(fl[(i - 1 + n) % n], fl[(i + 1) % n]) + 1e-9 &&
                    (curveV(i) || sharp(i)) && (curveV((i + 1) % n) || sharp((i + 1) % n)) &&
                    (curveV(i) || curveV((i + 1) % n));
            // An edge starts at a sharp vertex, where curved and straight facets meet, at any bend
            // after a straight facet, or where a curve reverses its turn between two curved facets
            // (an S-bend).
            Func<int, bool> start = j =>
            {
                int p = (j - 1 + n) % n, a = j;
                if (sharp(a)) return true;
                if (cf[p] != cf[j]) return true;
                if (!cf[j] && Math.Abs(turn[a]) >= StraightDeg) return true;
                if (cf[j] && cf[p])
                {
                    // q is the same vertex as p: the sign test compares the turn at the edge's
                    // start with the turn one vertex before it.
                    int q = (a - 1 + n) % n;
                    if (curveV(a) && curveV(q) && Math.Sign(turn[a]) != Math.Sign(turn[q])) return true;
                }
                return false;
            };
            var starts = new List<int>();
            for (int j = 0; j < n; j++) if (start(j)) starts.Add(j);
            var edges = new List<FollowEdge>();
            // With no start vertex anywhere, such as a smooth closed curve, the whole loop becomes
            // one edge keyed loop:0 with the loop's total length and turn.
            if (starts.Count == 0)
            {
                var whole = new FollowEdge { Loop = loop, I0 = 0, I1 = 0, Whole = true, Curved = cf.Any(x => x), Length = fl.Sum(), Turn = turn.Sum(), Key = loop + ":0", Pts = P.ToList() };
                edges.Add(whole); return edges;
            }
            for (int s = 0; s < starts.Count; s++)
            {
                int a = starts[s], b = starts[(s + 1) % starts.Count];
                // An edge's key is its loop and start vertex, the form that Toggled, Only and
                // Swapped use.
                var e = new FollowEdge { Loop = loop, I0 = a, I1 = b, Curved = cf[a], SharpStart = sharp(a), Key = loop + ":" + a.ToString(CultureInfo.InvariantCulture), Pts = new List<LayPt>() };
                int i = a;
                // The walk adds facets from a up to b and the turns of interior vertices only, so
                // the start and end corners count toward no edge's Turn.
                do { e.Pts.Add(P[i]); e.Length += fl[i]; if (i != a) e.Turn += turn[i]; i = (i + 1) % n; } while (i != b);
                e.Pts.Add(P[b]);
                // With one start vertex the single edge goes all the way round from a back to a,
                // and its Pts close on the start point.
                if (starts.Count == 1) e.Whole = false;
                edges.Add(e);
            }
            // Sides are counted up by one at each edge that starts on a sharp vertex, so edges
            // joined by smooth transitions share a side number.
            int side = 0;
            for (int i = 0; i < edges.Count; i++)
            {
                if (i > 0 && sharp(edges[i].I0)) side++;
                edges[i].Side = side;
            }
            // The last side runs on into the first when no sharp corner parts them.
            if (edges.Count > 1 && !sharp(edges[0].I0))
            {
                // With edges on sides 0, 1 and 1 and a smooth start on edge 0, the last side 1
                // wraps into side 0, so all three edges end on side 0.
                int last = edges[edges.Count - 1].Side;
                foreach (var e in edges) if (e.Side == last) e.Side = 0;
            }
            return edges;
        }

        #endregion

        #region line or circle

        static bool Circ(LayPt a, LayPt b, LayPt c, out LayPt o, out double r)
        {
            o = new LayPt(0, 0); r = 0;
            // d is twice the cross product of the triangle's sides, so it is zero for collinear
            // points; the centre is then the standard circumcentre formula divided by d.
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-9) return false;
            double a2 = a.Dot(a), b2 = b.Dot(b), c2 = c.Dot(c);
            o = new LayPt((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d, (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
            r = FollowGeom.Len(a - o); return true;
        }
        public static bool OnCircle(IList<LayPt> pts, out LayPt c, out double r)
        {
            c = new LayPt(0, 0); r = 0;
            int n = pts.Count;
            if (n < 5) return false;
            // The test circle runs through the first point and the points a third and two thirds
            // of the way along the list, so all three are spread round the curve; fewer than five
            // points never counts as a circle.
            if (!Circ(pts[0], pts[n / 3], pts[2 * n / 3], out c, out r)) return false;
            // The tolerance grows with the radius: r=5000 allows 0.5, and r=20000 allows 2.
            double tol = Math.Max(0.5, r * 1e-4);
            foreach (var p in pts) if (Math.Abs(FollowGeom.Len(p - c) - r) > tol) return false;
            // Radii of 1e7 or more are refused, because near-straight runs fit such huge circles.
            return r < 1e7;
        }

        static List<LayPt> Dense(IList<LayPt> pts, bool closed)
        {
            var o = new List<LayPt>();
            int n = pts.Count; int Count = closed ? n : n - 1;
            for (int i = 0; i < Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                o.Add(a);
                // Each segment is split into k equal pieces no longer than Step: 40 gives k=3 and
                // points 13.3 apart, 30 gives k=2, and 15 gives k=1, since the 1e-9 keeps 15/15
                // from rounding up.
                int k = (int)Math.Ceiling(FollowGeom.Len(b - a) / Step - 1e-9);
                for (int j = 1; j < k; j++) o.Add(FollowGeom.Lerp(a, b, (double)j / k));
            }
            // An open polyline gets its last point added here, because the loop above adds only
            // segment starts.
            if (!closed) o.Add(pts[n - 1]);
            return o;
        }

        // True when any segment is longer than one step.
        static bool Sparse(IList<LayPt> pts) { for (int i = 1; i < pts.Count; i++) if (FollowGeom.Len(pts[i] - pts[i - 1]) > Step + 1e-9) return true; return false; }
        static FollowCurve OpenRef(List<LayPt> pts)
        {
            LayPt c; double r;
            // A circle is resampled as a true arc only when the points are sparse; dense points
            // already follow the curve closely enough to be used after Dense.
            if (Sparse(pts) && OnCircle(pts, out c, out r))
            {
                double a0 = Math.Atan2(pts[0].Y - c.Y, pts[0].X - c.X);
                double a60 = Math.Atan2(pts[pts.Count / 2].Y - c.Y, pts[pts.Count / 2].X - c.X);
                double a1 = Math.Atan2(pts[pts.Count - 1].Y - c.Y, pts[pts.Count - 1].X - c.X);
                // The sweep runs through the middle point, so arcs over half a turn and their
                // direction come out right: angles 0°, 100° and 200° give 100°+100°=200°, where a
                // direct wrap of 200° would give -160°.
                double td = Wrap(a60 - a0) + Wrap(a1 - a60);
                return FollowCurve.Of(FollowGeom.ArcPts(c, r, a0, a0 + td, ArcStep), false);
            }
            return FollowCurve.Of(Dense(pts, false), false);
        }
        /// <summary>
        /// Folds an angle into the range -π to π by whole turns.
        /// </summary>
        static double Wrap(double a) { while (a > Math.PI) a -= 2 * Math.PI; while (a < -Math.PI) a += 2 * Math.PI; return a; }

        // How far a ray from q along n goes before it meets one of the segments.
        static double Ray(LayPt q, LayPt n, IList<LayPt[]> segs)
        {
            double best = double.PositiveInfinity;
            foreach (var s in segs)
            {
                var d = s[1] - s[0];
                // This solves q + t·n = s0 + along·d with 2D cross products; den is zero for rays
                // parallel to the segment, which are skipped. t is measured in lengths of n.
                double den = n.X * d.Y - n.Y * d.X;
                if (Math.Abs(den) < 1e-12) continue;
                var f = s[0] - q;
                double t = (f.X * d.Y - f.Y * d.X) / den;
                double along = (f.X * n.Y - f.Y * n.X) / den;
                // The slack lets the ray hit up to 2 units beyond either end of the segment, so
                // rays through a vertex between two segments are not lost.
                double slack = 2 / Math.Max(1e-9, FollowGeom.Len(d));
                // Hits nearer than 0.5 are ignored, so the segment the ray starts on is not found
                // at distance zero.
                if (t > 0.5 && along >= -slack && along <= 1 + slack && t < best) best = t;
            }
            // The result is positive infinity when no segment is hit.
            return best;
        }

        static List<LayPt[]> Segs(IList<LayPt> loop, bool closed = true)
        {
            var o = new List<LayPt[]>();
            int n = loop.Count;
            // A closed loop gets the wrap segment from the last point back to the first; an open
            // one has one segment fewer.
            for (int i = 0; i < (closed ? n : n - 1); i++) o.Add(new[] { loop[i], loop[(i + 1) % n] });
            return o;
        }

        static double[] Widths(FollowCurve r, IList<LayPt[]> segs, out double constant)
        {
            var w = new double[r.Pts.Count];
            // Each sample casts a ray along the perpendicular of its tangent, and the first
            // boundary hit is the usable width there.
            for (int i = 0; i < w.Length; i++) w[i] = Ray(r.Pts[i], FollowGeom.Perp(r.Tan[i]), segs);
            var hit = w.Where(x => !double.IsInfinity(x)).OrderBy(x => x).ToList();
            constant = double.NaN;
            // A constant width is reported only when every ray hit and the hits spread less than
            // 1; it is the median, rounded to two decimals.
            if (hit.Count > 0 && hit.Count == w.Length && hit[hit.Count - 1] - hit[0] < 1) constant = Math.Round(hit[hit.Count / 2], 2);
            // Missed rays become width 0, so the array holds finite values only.
            for (int i = 0; i < w.Length; i++) if (double.IsInfinity(w[i])) w[i] = 0;
            return w;
        }

        // The radius of the largest circle touching the curve at each sample that
        // holds none of the boundary points, capped at half the ray width.
        internal static double[] Balls(FollowCurve rf, IList<LayPt> bnd, double[] ray)
        {
            int n = rf.Pts.Count;
            var o = new double[n];
            // Points within 2° of the tangent line are ignored, since they would give huge or
            // unstable radii.
            double sin = Math.Sin(2 * Math.PI / 180);
            for (int i = 0; i < n; i++)
            {
                var p = rf.Pts[i];
                var nrm = FollowGeom.Perp(rf.Tan[i]);
                double best = ray != null && i < ray.Length && ray[i] > 0 ? ray[i] / 2 : double.PositiveInfinity;
                foreach (var b in bnd)
                {
                    double dx = b.X - p.X, dy = b.Y - p.Y;
                    double d2 = dx * dx + dy * dy;
                    // Points within 1 of the sample, normally the sample itself, are skipped, and
                    // so are points farther than 2·best, since a circle of radius best reaches no
                    // farther than that from p.
                    if (d2 < 1 || d2 > 4 * best * best) continue;
                    double along = dx * nrm.X + dy * nrm.Y;
                    // Points level with or behind the tangent, on the side away from the normal,
                    // cannot touch a circle on the normal side.
                    if (along <= sin * Math.Sqrt(d2)) continue;
                    // For a circle tangent at p with centre p + rad·nrm to pass through b, |b-p|²
                    // = 2·rad·along. With along=100 and a sideways offset of 50, d2=12500 and
                    // rad=62.5.
                    double rad = d2 / (2 * along);
                    if (rad < best) best = rad;
                }
                // A sample with no cap and no qualifying point gets 0.
                o[i] = double.IsInfinity(best) ? 0 : best;
            }
            return o;
        }

        static double[] NoFold(FollowCurve rf, double[] w)
        {
            // Balls is run against the reference's own samples with no cap, so each radius is the
            // largest empty circle on the normal side of the curve itself. A width beyond that
            // radius is cut down to it, so the offset courses do not pass the centre of that
            // circle.
            var half = Balls(rf, rf.Pts, null);
            for (int i = 0; i < w.Length && i < half.Length; i++) if (half[i] > 0 && half[i] < w[i]) w[i] = half[i];
            return w;
        }

        #endregion

        #region laying

        public static FollowLay Lay(FollowInput inp)
        {
            // Settling runs on the finished lay; the overlap check follows only when
            // FollowSettle.Apply returns false.
            var res = LayCore(inp);
            if (!FollowSettle.Apply(inp, res)) CheckOverlap(res);
            return res;
        }

        internal static void CheckOverlap(FollowLay res)
        {
            // The overlap and its note are reset first, so a repeat call does not stack notes.
            res.Overlap = 0;
            res.Notes.RemoveAll(x => x != null && x.StartsWith(OverlapWord, StringComparison.Ordinal));
            // A single piece cannot overlap another piece, so the overlap stays 0.
            if (res.Pieces.Count < 2) return;
            var paths = new PathsD();
            double sum = 0;
            foreach (var pc in res.Pieces)
                foreach (var poly in new[] { pc.Poly }.Concat(pc.Extra ?? new List<List<LayPt>>()))
                {
                    if (poly == null || poly.Count < 3) continue;
                    var path = new PathD(poly.Count);
                    foreach (var p in poly) path.Add(new PointD(p.X, p.Y));
                    paths.Add(path);
                    // sum adds each polygon's area on its own, including a piece's Extra polygons.
                    sum += Math.Abs(Clipper.Area(path));
                }
            double union;
            // A failed union other than a cancellation leaves Overlap at 0 and writes no note;
            // cancellation is passed on.
            try { union = UnionArea(paths); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return; }
            // Area covered twice counts once in the union, so the difference is the double-laid
            // area: a sum of 1,250,000 against a union of 1,200,000 gives 50,000, which is over
            // OverlapSay and is reported as 0.05 m².
            res.Overlap = Math.Max(0, sum - union);
            if (res.Overlap > OverlapSay)
                res.Notes.Insert(0, "pieces lie on pieces: " + (res.Overlap / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m² laid twice — the courses cross a saw line (tell us: send this drawing)");
        }

        // The area of the union; many paths are united cell by cell on a 4 m grid.
        static double UnionArea(PathsD paths)
        {
            // Below 400 paths the union is taken in one call, with coordinates rounded to two
            // decimals.
            if (paths.Count < 400) return Math.Abs(Clipper.Union(paths, null, FillRule.NonZero, 2).Sum(p => Clipper.Area(p)));
            const double Cell = 4000;
            var cells = new Dictionary<long, PathsD>();
            // The key packs the cell's x index into the high 32 bits and the low 32 bits of y into
            // the low part, so negative cells get keys too.
            Func<long, long, long> key = (x, y) => (x << 32) ^ (y & 4294967295L);
            foreach (var path in paths)
            {
                var b = Clipper.GetBounds(path);
                // Cell indices come from the path's bounds; a path spanning several cells is
                // listed in each of them.
                long x0 = (long)Math.Floor(b.left / Cell), x1 = (long)Math.Floor(b.right / Cell);
                long y0 = (long)Math.Floor(b.top / Cell), y1 = (long)Math.Floor(b.bottom / Cell);
                for (long i = x0; i <= x1; i++)
                    for (long j = y0; j <= y1; j++)
                    {
                        if (!cells.TryGetValue(key(i, j), out var cell)) cells[key(i, j)] = cell = new PathsD();
                        // A path inside one cell is added whole; a spanning path is clipped to
                        // each cell, so the cells hold pieces that do not overlap each other and
                        // the cell unions add up to the whole union.
                        if (x0 == x1 && y0 == y1) cell.Add(path);
                        else cell.AddRange(Clipper.RectClip(new RectD(i * Cell, j * Cell, (i + 1) * Cell, (j + 1) * Cell), new PathsD { path }, 2));
                    }
            }
            double total = 0;
            foreach (var cell in cells.Values)
            {
                // Cells created for a path whose clip came back empty are skipped.
                if (cell.Count == 0) continue;
                FollowStop.Check();
                total += Math.Abs(Clipper.Union(cell, null, FillRule.NonZero, 2).Sum(p => Clipper.Area(p)));
            }
            return total;
        }

        static FollowLay LayCore(FollowInput inp)
        {
            var res = new FollowLay();
            var u = inp.Unit;
            // Without a unit of positive length and width or any loop, the lay is empty with one
            // note.
            if (u == null || u.L <= 0 || u.W <= 0 || inp.Loops == null || inp.Loops.Count == 0)
            {
                res.Notes.Add("nothing to follow: the area or its unit could not be read");
                return res;
            }
            // The input's loops and arcs are replaced by their cleaned form, so later code and any
            // re-lay of the same input see the cleaned outline.
            if (inp.Loops.Any(l => !LoopClean.IsClean(l, 0.5)))
            {
                var clean = LoopClean.CleanAll(inp.Loops, inp.Arcs, out var cleanArcs, 0.5);
                if (clean.Count == 0)
                {
                    res.Notes.Add("nothing to follow: the outline has fewer than three distinct points");
                    return res;
                }
                inp.Loops = clean;
                inp.Arcs = cleanArcs;
            }
            // The circular, arcs and scallops patterns are laid elsewhere and skip everything
            // below.
            if (inp.Pattern == "circular" || inp.Pattern == "arcs" || inp.Pattern == "scallops") return FollowPatterns.Lay(inp);
            // In the curve pattern with Only set, the single edge whose key equals Only is the one
            // followed.
            bool only = inp.Pattern == "curve" && !string.IsNullOrEmpty(inp.Only);
            var loops = Wind(inp.Loops, inp.Arcs, out var arcs);
            for (int i = 0; i < loops.Count; i++) res.Edges.AddRange(Edges(loops[i], i, arcs != null ? arcs[i] : null));
            // The field area is the outer loop's area minus its holes.
            double area = Math.Abs(FollowGeom.Area(loops[0])) - loops.Skip(1).Sum(l => Math.Abs(FollowGeom.Area(l)));
            double perim = loops.Sum(l => FollowGeom.PathLen(l.Concat(new[] { l[0] }).ToList()));
            // Twice the area over the perimeter is the mean width of a strip: 10000 by 600 gives
            // 2·6,000,000/21,200 ≈ 566.
            res.Width = perim > 0 ? 2 * area / perim : 0;
            // The area is narrow when it is less than two unit lengths across, for example under
            // 800 for L=400.
            res.Narrow = res.Width < 2 * u.L - 1e-6;
            var outer = res.Edges.Where(e => e.Loop == 0).ToList();
            bool outerSmooth = !res.Edges.Any(e => e.Loop == 0 && e.SharpStart);
            bool two = loops.Count == 2;
            bool innerSmooth = two && !res.Edges.Any(e => e.Loop == 1 && e.SharpStart);
            // Two smooth loops make a ring, two loops with a narrow band whose hole lies across
            // from the outer edge make a band, one smooth loop with a curve makes a disc, and
            // anything else is laid by sides.
            if (two && outerSmooth && innerSmooth) res.Mode = FollowMode.Ring;
            else if (two && res.Narrow && HoleIsFarSide(loops)) res.Mode = FollowMode.Band;
            else if (loops.Count == 1 && outerSmooth && outer.Any(e => e.Curved)) res.Mode = FollowMode.Disc;
            else res.Mode = FollowMode.Sides;
            // The course graph is tried first for Sides and Band areas at most one unit width wide
            // (plus ArcStep slack), or, with Courses set, for narrow Sides areas up to
            // BandCourses.MaxWidth. Herring and basket bonds and the Only case never try it, and a
            // true result from LayGraph ends the lay.
            if (!inp.NoGraph && !only
                && (res.Width <= u.W + ArcStep || inp.Courses && res.Mode == FollowMode.Sides && res.Narrow && res.Width <= BandCourses.MaxWidth(u.W, u.Gap) + ArcStep)
                && (res.Mode == FollowMode.Sides || res.Mode == FollowMode.Band)
                && u.Bond != FollowBond.Herring && u.Bond != FollowBond.Basket
                && LayGraph(res, loops, arcs, inp))
                return res;
            // Suggestions are made after the mode is known, since Ring, Band and Disc suggest the
            // whole outer loop.
            Suggest(res, loops, u);
            foreach (var e in res.Edges)
                e.Followed = only ? e.Key == inp.Only : inp.Pattern != "curve" && (inp.AllEdges ? res.Mode != FollowMode.Sides || e.Loop == 0 : e.Suggested ^ inp.Toggled.Contains(e.Key));
            // LaySides is followed by SplitAtBends, which may replace the lay with one of the main
            // part cut off at sharp corners.
            switch (res.Mode)
            {
                case FollowMode.Ring: LayRing(res, loops, inp); break;
                case FollowMode.Band: LayBandMode(res, loops, inp); break;
                case FollowMode.Disc: LayDisc(res, loops, inp); break;
                default: LaySides(res, loops, inp); SplitAtBends(res, loops, inp); break;
            }
            return res;
        }

        // Most of the outer loop's normals reach the hole before the outer loop itself.
        static bool HoleIsFarSide(List<List<LayPt>> loops)
        {
            // The outer loop is densified so that each sample, spaced at most Step apart, casts
            // one ray along its normal.
            var rf = FollowCurve.Of(Dense(loops[0], true), true);
            var outer = Segs(loops[0], true);
            var inner = Segs(loops[1], true);
            int far = 0;
            for (int i = 0; i < rf.Pts.Count; i++)
            {
                var nrm = FollowGeom.Perp(rf.Tan[i]);
                if (Ray(rf.Pts[i], nrm, inner) < Ray(rf.Pts[i], nrm, outer)) far++;
            }
            // At least 80% of the rays must reach the hole before they reach the outer loop
            // itself.
            return far >= 0.8 * rf.Pts.Count;
        }

        static bool NoSharp(IList<LayPt> P)
        {
            // True when no vertex turns more than SharpDeg; arc data is not consulted here.
            for (int i = 0; i < P.Count; i++) if (SharpAt(P, i)) return false;
            return true;
        }

        static bool SharpAt(IList<LayPt> P, int i)
        {
            int n = P.Count;
            // The same turn test as Edges' first clause, but with no arc exemption.
            return Math.Abs(Turn(P[(i - 1 + n) % n], P[i], P[(i + 1) % n])) > SharpDeg;
        }

        static void Suggest(FollowLay res, List<List<LayPt>> loops, FollowUnit u)
        {
            // Ring, Band and Disc suggest every outer-loop edge and nothing on a hole.
            if (res.Mode == FollowMode.Ring || res.Mode == FollowMode.Band || res.Mode == FollowMode.Disc)
            {
                foreach (var e in res.Edges) e.Suggested = e.Loop == 0;
                return;
            }
            // Outer-loop edges are grouped by side number, in order of first appearance.
            var sides = res.Edges.Where(e => e.Loop == 0).GroupBy(e => e.Side).Select(g => g.ToList()).ToList();
            // A side counts as curved when its curved edges total at least four times u.P.
            var curved = sides.Where(s => s.Any(e => e.Curved) && s.Where(e => e.Curved).Sum(e => e.Length) >= 4 * u.P).ToList();
            // A narrow area with no curved side still suggests its longest side.
            if (curved.Count == 0 && res.Narrow)
            {
                var longest = sides.OrderByDescending(s => s.Sum(e => e.Length)).FirstOrDefault();
                if (longest != null) curved.Add(longest);
            }
            var kept = new List<List<FollowEdge>>();
            // Of two sides that run parallel, the shorter one is kept, and only if it is shorter
            // by more than 1; sides are taken in side order, so ties keep the earlier side.
            foreach (var s in curved.OrderBy(x => sides.IndexOf(x)))
            {
                int i = kept.FindIndex(x => Parallel(x, s, loops) || Parallel(s, x, loops));
                if (i < 0) kept.Add(s);
                else if (s.Sum(e => e.Length) < kept[i].Sum(e => e.Length) - 1) kept[i] = s;
            }
            foreach (var s in kept)
                foreach (var e in s) e.Suggested = true;
        }

        static List<LayPt> SidePts(List<FollowEdge> side)
        {
            var o = new List<LayPt>();
            foreach (var e in side)
            {
                // Each later edge starts on the previous edge's last point, so that shared point
                // is skipped.
                if (o.Count > 0) o.AddRange(e.Pts.Skip(1));
                else o.AddRange(e.Pts);
            }
            return o;
        }

        // Side b runs at a steady distance across from side a.
        static bool Parallel(List<FollowEdge> a, List<FollowEdge> b, List<List<LayPt>> loops)
        {
            // Side a is densified so its normals sample it at least every Step.
            var rf = FollowCurve.Of(Dense(SidePts(a), false), false);
            var segs = new List<LayPt[]>();
            var pb = SidePts(b);
            for (int i = 0; i + 1 < pb.Count; i++) segs.Add(new[] { pb[i], pb[i + 1] });
            double lo = double.MaxValue, hi = double.MinValue;
            int hits = 0;
            for (int j = 0; j < rf.Pts.Count; j++)
            {
                // Rays from a go toward side b only, and misses are skipped.
                double d = Ray(rf.Pts[j], FollowGeom.Perp(rf.Tan[j]), segs);
                if (double.IsInfinity(d)) continue;
                hits++;
                lo = Math.Min(lo, d);
                hi = Math.Max(hi, d);
            }
            // More than half the samples must hit b, and the hit distances must vary by less than
            // 5. The test is one way only, so callers try both orders.
            return hits > rf.Pts.Count / 2 && hi - lo < 5;
        }

        static double Depth(FollowUnit u, double w)
        {
            // The NaN-safe test returns the unit depth D for a non-positive or missing width and
            // for a width of D or more; a narrower width becomes the depth itself, so a 150 ring
            // takes one 150 course with D=200.
            if (!(w > 0) || !(w < u.D)) return u.D;
            return w;
        }

        static Func<int, double> Shift(FollowUnit u)
        {
            // Running bonds return course k's offset as a fraction: Run2 gives 0, 0.5, 1…, Run3
            // k/3 and Run4 k/4; other bonds return null.
            if (u.Bond == FollowBond.Run2) return k => k * 0.5;
            if (u.Bond == FollowBond.Run3) return k => k / 3.0;
            if (u.Bond == FollowBond.Run4) return k => k * 0.25;
            return null;
        }

        // Where a loop's courses start: the start of its most curved edge.
        static int LoopStart(List<LayPt> P)
        {
            // Edges are found with no arc data; a loop of one edge, or all curved, starts at
            // vertex 0.
            var es = Edges(P, 0, null);
            if (es.Count <= 1 || es.All(e => e.Curved)) return 0;
            // The curved edge with the largest absolute turn wins, ties going to the lowest start
            // vertex; with no curved edge the start is vertex 0.
            var best = es.Where(e => e.Curved).OrderByDescending(e => Math.Abs(e.Turn)).ThenBy(e => e.I0).FirstOrDefault();
            return best != null ? best.I0 : 0;
        }

        static FollowEdge StartEdge(List<FollowEdge> es)
        {
            // Same choice as LoopStart but over given edges, returning the edge itself and falling
            // back to the first edge.
            if (es.Count <= 1 || es.All(e => e.Curved)) return es[0];
            return es.Where(e => e.Curved).OrderByDescending(e => Math.Abs(e.Turn)).ThenBy(e => e.I0).FirstOrDefault() ?? es[0];
        }

        static bool FitCircle(IList<LayPt> pts, out LayPt c, out double r)
        {
            c = new LayPt(0, 0); r = 0;
            int n = pts.Count;
            if (n < 3) return false;
            // Unlike OnCircle, this fits through the first, middle and last point and accepts any
            // three or more points.
            if (!Circ(pts[0], pts[n / 2], pts[n - 1], out c, out r) || r > 1e7) return false;
            double tol = Math.Max(0.5, r * 1e-4);
            foreach (var p in pts) if (Math.Abs(FollowGeom.Len(p - c) - r) > tol) return false;
            return true;
        }

        // A reference curve sampled from the edges: true arcs where an edge fits a circle, straight steps elsewhere.
        static FollowCurve RefFrom(IList<FollowEdge> es, bool closed, out Dictionary<int, int> sampleOf)
        {
            var rf = new FollowCurve { Closed = closed };
            sampleOf = new Dictionary<int, int>();
            foreach (var e in es)
            {
                // sampleOf maps each edge's start vertex to its first sample, so vertex-based
                // starts and runs can be turned into sample indices.
                sampleOf[e.I0] = rf.Pts.Count;
                var pts = new List<LayPt>(e.Pts);
                // A whole-loop edge gets its first point appended so the arc or straight steps
                // close the loop.
                if (e.Whole && pts.Count > 0) pts.Add(pts[0]);
                // The sweep is summed step by step between consecutive points, so arcs over half a
                // turn keep their full angle and sign.
                if (e.Curved && FitCircle(pts, out var c, out double r))
                {
                    double a0 = Math.Atan2(pts[0].Y - c.Y, pts[0].X - c.X);
                    double sweep = 0;
                    for (int k = 0; k + 1 < pts.Count; k++)
                        sweep += Wrap(Math.Atan2(pts[k + 1].Y - c.Y, pts[k + 1].X - c.X) - Math.Atan2(pts[k].Y - c.Y, pts[k].X - c.X));
                    // Samples are spaced about ArcStep along the arc: r=1000 over 90° is 1571
                    // long, giving 158 steps.
                    int steps = Math.Max(1, (int)Math.Ceiling(r * Math.Abs(sweep) / ArcStep));
                    double dir = Math.Sign(sweep);
                    for (int k = 0; k < steps; k++)
                    {
                        double t = a0 + sweep * k / steps;
                        rf.Pts.Add(new LayPt(c.X + r * Math.Cos(t), c.Y + r * Math.Sin(t)));
                        // (-sin t, cos t) is the unit tangent of an anticlockwise arc; dir flips
                        // it for a clockwise sweep.
                        rf.Tan.Add(new LayPt(-Math.Sin(t) * dir, Math.Cos(t) * dir));
                    }
                }
                else
                {
                    // Each straight segment is split into at most Step-long pieces; its end point
                    // is left to the next segment or edge, so joints are not sampled twice.
                    for (int k = 0; k + 1 < pts.Count; k++)
                    {
                        var a = pts[k]; var b = pts[k + 1];
                        var t = FollowGeom.Unit(b - a);
                        int m = Math.Max(1, (int)Math.Ceiling(FollowGeom.Len(b - a) / Step - 1e-9));
                        for (int s = 0; s < m; s++)
                        {
                            rf.Pts.Add(FollowGeom.Lerp(a, b, (double)s / m));
                            rf.Tan.Add(t);
                        }
                    }
                }
            }
            // An open reference gets its final point here, reusing the last tangent, or (1,0) when
            // nothing was sampled.
            if (!closed && es.Count > 0)
            {
                var end = es[es.Count - 1].Pts;
                rf.Pts.Add(end[end.Count - 1]);
                rf.Tan.Add(rf.Tan.Count > 0 ? rf.Tan[rf.Tan.Count - 1] : new LayPt(1, 0));
            }
            return rf;
        }

        static void LayRing(FollowLay res, List<List<LayPt>> loops, FollowInput inp)
        {
            var u = inp.Unit;
            // Both loops are tested as circles; concentric ones within 0.5 get an exact width r0 -
            // r1.
            bool outerRound = OnCircle(loops[0], out var c0, out double r0);
            bool innerRound = OnCircle(loops[1], out var c1, out double r1);
            double exact = outerRound & innerRound && FollowGeom.Len(c0 - c1) < 0.5 ? r0 - r1 : double.NaN;
            // A ring of one course is laid from the outer loop, a wider ring from the hole
            // outward: r0=3000, r1=2500 and D=200 give 500 and the inner reference.
            bool oneCourse = (double.IsNaN(exact) ? res.Width : exact) <= u.D + 1e-6;
            int refLoop = oneCourse ? 0 : 1;
            FollowCurve rf;
            int start;
            Dictionary<int, int> sampleOf = null;
            // A sparse round loop gets a true circle, a sparse other loop is resampled from its
            // edges, and a dense loop is used point for point.
            if ((refLoop == 0 ? outerRound : innerRound) && Sparse(loops[refLoop]))
            {
                rf = FollowCurve.Circle(refLoop == 0 ? c0 : c1, refLoop == 0 ? r0 : r1, refLoop == 1, ArcStep);
                start = 0;
            }
            else if (Sparse(loops[refLoop]))
            {
                var refEdges = res.Edges.Where(e => e.Loop == refLoop).ToList();
                rf = RefFrom(refEdges, true, out sampleOf);
                start = sampleOf[StartEdge(refEdges).I0];
            }
            else
            {
                // A dense loop is its own reference, so its vertex indices are sample indices and
                // LoopStart's vertex works as the start sample.
                rf = FollowCurve.Of(loops[refLoop], true);
                start = LoopStart(loops[refLoop]);
            }
            // Widths are measured from the reference to the other loop only.
            var widths = Widths(rf, Segs(loops[1 - refLoop], true), out double constant);
            // The exact concentric width overrides the measured one.
            if (!double.IsNaN(exact)) constant = Math.Round(exact, 6);
            // Without a constant, the widest ray sets the course count and depth.
            double width = !double.IsNaN(constant) ? constant : widths.Max();
            double depth = Depth(u, width);
            var spec = new FollowBandSpec { Ref = rf, D = depth, P = u.P, GMax = u.JointMax, Mode = inp.Curves, Shift = Shift(u), Start = start };
            if (!double.IsNaN(constant)) spec.WidthConst = constant;
            else
            {
                // The band asks widths counted from its start sample, so the index is shifted by
                // start and wrapped round the sample count.
                int s0 = start, N = rf.Pts.Count;
                spec.Width = (i, q, t) => widths[(i + s0) % N];
            }
            var loopEdges = res.Edges.Where(e => e.Loop == refLoop).ToList();
            bool all = loopEdges.All(e => e.Followed);
            // Only a one-course ring laid from the outer loop can leave edges out. A sparse round
            // outer loop is excluded because its true-circle reference has no sample map for the
            // edges.
            if (!all && Math.Ceiling(width / depth - 1e-9) <= 1 && refLoop == 0 && (!outerRound || !Sparse(loops[0])))
            {
                if (!loopEdges.Any(e => e.Followed))
                {
                    res.Notes.Add("no edge is followed: click an edge to follow it");
                    return;
                }
                var map = sampleOf;
                int count = rf.Pts.Count;
                // With no map the reference is the loop itself, so vertex indices serve directly;
                // otherwise sampleOf turns them into sample indices.
                spec.Runs = map == null ? Runs(loopEdges, loops[0].Count, out start, null) : Runs(loopEdges, count, out start, v => map[v]);
                spec.Start = start;
            }
            else if (!all)
                res.Notes.Add("every course of a ring this wide follows the whole loop; an edge is left out only on a ring one course wide");
            Herring(res, inp, spec, loops);
            if (res.Pattern != null) return;
            var band = FollowBand.Lay(spec);
            Take(res, band, rf, spec);
            // The saw line is the other loop, closed on its first point.
            res.Saw.Add(loops[1 - refLoop].Concat(new[] { loops[1 - refLoop][0] }).ToList());
            // The run is the reference's length, closed for a closed reference.
            res.Run = FollowGeom.PathLen(rf.Pts) + (rf.Closed ? FollowGeom.Len(rf.Pts[0] - rf.Pts[rf.Pts.Count - 1]) : 0);
            if (spec.Runs == null)
            {
                // The note's course count is the width over the depth, rounded up.
                double courses = Math.Ceiling(width / depth - 1e-9);
                res.Notes.Add(courses <= 1 ? "one run round the ring, " + Closing(band) : ((int)courses).ToString() + " courses round the loop, from the " + (refLoop == 1 ? "inside edge out" : "edge in"));
            }
        }

        static string Closing(FollowBandResult b)
        {
            var first = b.Info.Count > 0 ? b.Info[0] : null;
            // A spread in the first course's info is reported per joint, otherwise one closing
            // cut.
            if (first != null && first.Spread > 0) return "the closing gap spread through the joints (" + MadeUnits.Said(first.Spread) + " each)";
            return "one closing cut";
        }

        // The loop as runs of followed and unfollowed edges, counted from the first followed run.
        static List<FollowRun> Runs(List<FollowEdge> mine, int n, out int start, Func<int, int> at = null)
        {
            // Without a map, vertex indices are used as positions unchanged.
            if (at == null) at = v => v;
            var ordered = mine.OrderBy(e => e.I0).ToList();
            var spans = new List<Tuple<int, int, bool>>();
            foreach (var e in ordered)
            {
                // Consecutive edges with the same followed flag merge into one span from the first
                // edge's start to the last one's end.
                if (spans.Count > 0 && spans[spans.Count - 1].Item3 == e.Followed)
                    spans[spans.Count - 1] = Tuple.Create(spans[spans.Count - 1].Item1, e.I1, e.Followed);
                else
                    spans.Add(Tuple.Create(e.I0, e.I1, e.Followed));
            }
            // A span that wraps past the highest vertex back to the first is joined into one.
            if (spans.Count > 1 && spans[0].Item3 == spans[spans.Count - 1].Item3)
            {
                spans[0] = Tuple.Create(spans[spans.Count - 1].Item1, spans[0].Item2, spans[0].Item3);
                spans.RemoveAt(spans.Count - 1);
            }
            // Counting starts at the followed span with the lowest start; the caller ensures that
            // at least one edge is followed.
            var first = spans.Where(s => s.Item3).OrderBy(s => s.Item1).First();
            start = at(first.Item1);
            int s0 = start;
            // Positions are made relative to the start and wrapped into 0..n-1.
            Func<int, int> rel = i => ((at(i) - s0) % n + n) % n;
            var runs = new List<FollowRun>();
            int f = spans.IndexOf(first);
            for (int j = 0; j < spans.Count; j++)
            {
                var k = spans[(f + j) % spans.Count];
                int a = rel(k.Item1), b = rel(k.Item2);
                // An end that falls back on the start means the run goes all the way to n: with
                // n=100, a followed span 10–40 and an unfollowed span 40–10 give runs (0,30)
                // followed and (30,100) not.
                if (b == 0) b = n;
                runs.Add(new FollowRun(a, b, !k.Item3));
            }
            return runs;
        }

        public static Dictionary<string, int> GraphFixed(IEnumerable<string> swapped)
        {
            // Only tokens starting with g:, a: or c: and ending in ~ and an integer count;
            // "g:12~1" maps key "g:12" to option 1, and a later token for the same key wins.
            var o = new Dictionary<string, int>(StringComparer.Ordinal);
            if (swapped == null) return o;
            foreach (var t in swapped)
            {
                if (t == null || (!t.StartsWith("g:", StringComparison.Ordinal) && !t.StartsWith("a:", StringComparison.Ordinal) && !t.StartsWith("c:", StringComparison.Ordinal))) continue;
                int at = t.LastIndexOf('~'); int v;
                if (at > 2 && int.TryParse(t.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    o[t.Substring(0, at)] = v;
            }
            return o;
        }
        static IEnumerable<FollowCorner> GraphCorners(BandLayResult r, Dictionary<string, int> fixedOpts)
        {
            for (int k = 0; k < r.Graph.Decisions.Count; k++)
            {
                var d = r.Graph.Decisions[k];
                // The enumeration is lazy and yields one corner per graph decision, using the
                // score's chosen option; a corner counts as swapped when the user fixed its key.
                yield return new FollowCorner { Loop = -1, Vertex = k, Key = d.Key, At = d.At, Option = r.Score.Choice[k], Options = d.Options.Count, Names = d.Options.Select(o => o.Name).ToArray(), Swapped = fixedOpts.ContainsKey(d.Key), ArrivingRuns = r.Score.Choice[k] == 0 };
            }
        }

        /// <summary>
        /// Corner pieces and cut-to-fit pieces are both reported as Fit, and every other non-listed
        /// kind as Cut.
        /// </summary>
        static FollowKind KindOf(BandPieceKind k) { switch (k) { case BandPieceKind.Whole: return FollowKind.Full; case BandPieceKind.Tapered: return FollowKind.Taper; case BandPieceKind.CornerPiece: case BandPieceKind.CutToFit: return FollowKind.Fit; case BandPieceKind.Sliver: return FollowKind.Sliver; default: return FollowKind.Cut; } }

        static bool LayGraph(FollowLay res, List<List<LayPt>> loops, List<List<int[]>> arcs, FollowInput inp)
        {
            var u = inp.Unit; string why;
            BandLayResult r;
            // Any failure other than cancellation becomes a note, and the caller falls back to the
            // other modes.
            try { r = BandLay.TryLay(loops.Cast<IList<LayPt>>().ToList(), arcs, u.L, u.W, u.Gap, inp.CurveWay, GraphFixed(inp.Swapped), inp.Hidden, out why); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { r = null; why = ex.Message; }
            if (r == null) { res.Notes.Add("not laid along every edge: " + why); return false; }
            var fixedOpts = GraphFixed(inp.Swapped);
            // A graph lay in courses that would leave any piece under a third is refused. The
            // corners the user had fixed are listed in Refused.
            if (r.Courses.Count > 0 && r.Score.Slivers > 0)
            {
                res.Notes.Add("not laid along every edge in courses: " + r.Score.Slivers.ToString(CultureInfo.InvariantCulture) + " pieces would be under a third; laid as before");
                if (fixedOpts.Count > 0) res.Refused.AddRange(GraphCorners(r, fixedOpts));
                return false;
            }
            // From here the graph lay replaces the chosen mode, width and narrowness.
            res.Mode = FollowMode.Graph; res.Graph = r; res.Width = r.Graph.W; res.Narrow = true;
            res.Run = r.Run;
            // The graph lays along every edge, so all edges are marked suggested and followed.
            foreach (var e in res.Edges) { e.Suggested = true; e.Followed = true; }
            // Negative run and course numbers are clamped to 0, and Llo and Lhi are ordered from
            // the piece's left and right values.
            foreach (var p in r.Pieces)
                res.Pieces.Add(new FollowPiece { Poly = p.Poly, Kind = KindOf(p.Kind), Run = Math.Max(0, p.Run), Course = Math.Max(0, p.Course), End = p.Kind != BandPieceKind.Whole, Llo = Math.Min(p.Left, p.Right), Lhi = Math.Max(p.Left, p.Right) });
            res.Corners.AddRange(GraphCorners(r, fixedOpts));
            for (int k = 0; k < r.CourseChoices.Count; k++)
            {
                var c = r.CourseChoices[k];
                // Course choices are numbered after the graph decisions so every corner vertex is
                // distinct; option 1 shows at AtOther, and each choice has three options.
                res.Corners.Add(new FollowCorner { Loop = -1, Vertex = r.Graph.Decisions.Count + k, Key = c.Key, At = c.Option == 1 ? c.AtOther : c.At, Option = c.Option, Options = 3, Names = (string[])BandCourseChoice.Names.Clone(), Swapped = c.Fixed });
            }
            res.Notes.AddRange(r.Notes);
            return true;
        }

        static void Take(FollowLay res, FollowBandResult b, FollowCurve rf, FollowBandSpec spec)
        {
            // Each laid band adds its spec, pieces, moved count and a family, so several calls
            // build up one result.
            res.Specs.Add(spec);
            res.Pieces.AddRange(b.Pieces);
            res.Moved += b.Moved;
            var fam = new FollowFamily { Ref = rf, Info = b.Info, Length = FollowGeom.PathLen(rf.Pts) };
            res.Families.Add(fam);
            foreach (var c in b.Info)
            {
                // Open is the largest opening plus spread over whole courses; PastLimit is set
                // when a whole course opens more than 0.01 past GMax.
                if (c.Whole) res.Open = Math.Max(res.Open, c.Open + c.Spread);
                if (c.Whole && c.Open > spec.GMax + 0.01) res.PastLimit = true;
            }
        }

        static void LayBandMode(FollowLay res, List<List<LayPt>> loops, FollowInput inp)
        {
            var u = inp.Unit;
            var P = loops[0];
            int n = P.Count;
            double width = res.Width;
            // The band's width is measured from the densified outer loop to the hole.
            var w = Widths(FollowCurve.Of(Dense(P, true), true), Segs(loops[1], true), out double constant);
            // A constant ray width wins, otherwise the median of the rays that hit; with no hits
            // the mean width from LayCore stays.
            if (!double.IsNaN(constant)) width = constant;
            else
            {
                var hit = w.Where(x => x > 0).OrderBy(x => x).ToList();
                if (hit.Count > 0) width = hit[hit.Count / 2];
            }
            // The width is split into courses by Rows.
            var rows = Rows(u, width);
            var curveOf = new string[n];
            var es = res.Edges.Where(e => e.Loop == 0).ToList();
            // Each vertex from a curved edge's start up to its end is tagged with that edge's key,
            // so the border courses know which curve a facet belongs to.
            foreach (var edge in es)
            {
                if (!edge.Curved) continue;
                int i = edge.I0;
                do { curveOf[i] = edge.Key; i = (i + 1) % n; } while (i != edge.I1);
            }
            // Every vertex is followed: the band always runs round its whole loop, and unfollowed
            // edges only swap in fitted pieces below.
            var follow = Enumerable.Repeat(true, n).ToList();
            var swapped = new HashSet<int>();
            foreach (var key in inp.Swapped)
            {
                var parts = key.Split(':');
                // Only Swapped keys of the form 0:vertex affect the band's corners.
                if (parts.Length == 2 && parts[0] == "0" && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) swapped.Add(v);
            }
            var lay = new CurveLay { Rule = inp.Curves, JointMax = u.JointMax, LaidGap = u.Gap };
            // The main lay runs each course from its end; a second, equal-makeup lay is made only
            // when some edge is not followed.
            var main = BorderEngine.Courses(P, follow, rows, BorderMakeUp.RunEnd, BorderCorner.Butt, false, curveOf, lay, swapped);
            var fitted = es.Any(e => !e.Followed) ? BorderEngine.Courses(P, follow, rows, BorderMakeUp.Equal, BorderCorner.Butt, false, curveOf, lay, swapped) : null;
            // An edge owns facet f when f lies from its start up to, but not including, its end.
            Func<int, FollowEdge> edgeAt = f => es.FirstOrDefault(e => In(f, e.I0, e.I1, n));
            // This check comes after both lays are made and stops before anything is added to the
            // result.
            if (!es.Any(e => e.Followed))
            {
                res.Notes.Add("no edge is followed: click an edge to follow it");
                return;
            }
            Action<BorderPiece, bool> add = (pc, fit) =>
            {
                var kind = pc.Kind == PieceKind.Full ? FollowKind.Full : pc.Kind == PieceKind.Taper ? FollowKind.Taper : pc.Kind == PieceKind.Sliver ? FollowKind.Sliver : fit ? FollowKind.Fit : FollowKind.Cut;
                res.Pieces.Add(new FollowPiece { Poly = pc.Poly, Kind = kind, Course = pc.Course, End = true, Llo = pc.TaperIn, Lhi = pc.TaperOut });
            };
            // Pieces on followed edges, or on no edge, come from the main lay.
            foreach (var pc in main.Pieces)
            {
                var edge = pc.Edge >= 0 ? edgeAt(pc.Edge) : null;
                if (edge == null || edge.Followed) add(pc, false);
            }
            // On unfollowed edges the equally made-up pieces are used and reported as Fit.
            if (fitted != null)
                foreach (var pc in fitted.Pieces)
                {
                    var edge = pc.Edge >= 0 ? edgeAt(pc.Edge) : null;
                    if (edge != null && !edge.Followed) add(pc, true);
                }
            foreach (var bc in main.Corners)
                res.Corners.Add(new FollowCorner { Loop = 0, Vertex = bc.Index, Key = "0:" + bc.Index.ToString(CultureInfo.InvariantCulture), At = bc.At, ArrivingRuns = bc.HThrough, Swapped = swapped.Contains(bc.Index) });
            res.Run = main.Run;
            res.Open = main.CurveOpen;
            res.PastLimit = main.CurvePastLimit;
            // The main lay's inner outline, closed, is the saw line.
            res.Saw.Add(main.Inner.Concat(new[] { main.Inner[0] }).ToList());
            res.Notes.Add("the band follows its whole loop; each corner turns once, one leg running to the end (click a corner to swap it)");
        }

        static bool In(int f, int i0, int i1, int n)
        {
            // Equal ends mean a whole-loop edge, which owns every facet.
            if (i0 == i1) return true;
            for (int i = i0; i != i1; i = (i + 1) % n) if (i == f) return true;
            return false;
        }

        // Whole courses across the width; a remainder under a third of a course is shared with the last whole one.
        public static List<BorderCourse> Rows(FollowUnit u, double width)
        {
            double d = u.D;
            var rows = new List<BorderCourse>();
            // A width of one course or less gives one course of that width, at least 1.
            if (width <= d + 1e-6)
            {
                rows.Add(new BorderCourse(u.P, Math.Max(width, 1)));
                return rows;
            }
            // The 1e-9 keeps an exact multiple, such as 600/200, from losing a course to rounding.
            int whole = (int)Math.Floor(width / d + 1e-9);
            double rest = width - whole * d;
            // A rest under 0.5 is dropped: 600.3 with D=200 gives three 200 courses.
            if (rest < 0.5)
            {
                for (int i = 0; i < whole; i++) rows.Add(new BorderCourse(u.P, d));
            }
            else if (rest >= d / 3)
            {
                // A rest of at least a third of a course becomes its own course: 700 gives 200,
                // 200, 200 and 100.
                for (int i = 0; i < whole; i++) rows.Add(new BorderCourse(u.P, d));
                rows.Add(new BorderCourse(u.P, rest));
            }
            else
            {
                // A smaller rest is shared with the last whole course as two equal courses: 650
                // gives 200, 200, 125 and 125.
                for (int i = 0; i < whole - 1; i++) rows.Add(new BorderCourse(u.P, d));
                rows.Add(new BorderCourse(u.P, (d + rest) / 2));
                rows.Add(new BorderCourse(u.P, (d + rest) / 2));
            }
            return rows;
        }

        static void LayDisc(FollowLay res, List<List<LayPt>> loops, FollowInput inp)
        {
            var u = inp.Unit;
            // A disc follows its one loop only when that edge is chosen.
            if (!res.Edges.Any(e => e.Followed))
            {
                res.Notes.Add("no edge is followed: click the edge to follow it");
                return;
            }
            // A loop on a circle is laid as rings round a centre stone; any other smooth loop goes
            // to the shared lay below.
            if (OnCircle(loops[0], out var c, out double r))
            {
                // A sparse circle gets a true arc reference, a dense one its own points.
                var circle = Sparse(loops[0]) ? FollowCurve.Circle(c, r, false, ArcStep) : FollowCurve.Of(loops[0], true);
                // Courses cover all but CentreStone of the radius and at least one depth: r=2000
                // and D=200 give 1700 and a 300 stone, while r=400 gives 200 and a 200 stone.
                var discSpec = new FollowBandSpec { Ref = circle, D = u.D, P = u.P, GMax = u.JointMax, Mode = inp.Curves, Shift = Shift(u), WidthConst = Math.Max(u.D, r - CentreStone) };
                Herring(res, inp, discSpec, loops);
                if (res.Pattern != null) return;
                var discBand = FollowBand.Lay(discSpec);
                Take(res, discBand, circle, discSpec);
                // rc is what the courses leave of the radius, the centre stone's radius.
                double rc = r - discSpec.WidthConst;
                // The centre stone is a 72-sided disc on course 99, a number above the band's
                // courses.
                res.Pieces.Add(new FollowPiece { Poly = FollowGeom.Disc(c, rc, 72), Kind = FollowKind.Fit, Course = 99, End = true, Centre = true });
                res.Saw.Add(FollowGeom.Disc(c, rc, 72));
                res.Run = 2 * Math.PI * r;
                int tapered = discBand.Info.Count(x => !x.Whole);
                res.Notes.Add(discBand.Info.Count.ToString() + " courses from the edge in" + (tapered > 0 ? ", the last " + tapered.ToString() + " tapered" : "") + "; a centre stone Ø " + (2 * rc).ToString("0", CultureInfo.InvariantCulture) + " cut to fit from one slab");
                return;
            }
            var P = loops[0];
            Dictionary<int, int> sampleOf = null;
            var es = res.Edges.Where(e => e.Loop == 0).ToList();
            // The width is measured across the loop to the loop itself.
            var rf = Sparse(P) ? RefFrom(es, true, out sampleOf) : FollowCurve.Of(P, true);
            // Balls gets the reference samples and the loop's vertices as boundary and is capped
            // at half the ray width, so the courses stop where empty circles from opposite sides
            // meet, near the middle of the shape.
            var w = Widths(rf, Segs(loops[0], true), out _);
            var half = Balls(rf, rf.Pts.Concat(P).ToList(), w);
            var spec = new FollowBandSpec { Ref = rf, D = u.D, P = u.P, GMax = u.JointMax, Mode = inp.Curves, Shift = Shift(u), Start = sampleOf != null ? sampleOf[StartEdge(es).I0] : LoopStart(P) };
            int s0 = spec.Start, N = rf.Pts.Count;
            // Widths are counted from the start sample and wrapped, like the ring.
            spec.Width = (i, q, t) => half[(i + s0) % N];
            spec.ShareHandover = true;
            var band = FollowBand.Lay(spec);
            Take(res, band, rf, spec);
            // The run is the loop's perimeter, closed back to its first point.
            res.Run = FollowGeom.PathLen(P) + FollowGeom.Len(P[0] - P[P.Count - 1]);
            res.Notes.Add("courses from the edge in, meeting on one saw line in the middle");
        }

        static void LaySides(FollowLay res, List<List<LayPt>> loops, FollowInput inp)
        {
            var u = inp.Unit;
            var P = loops[0];
            int n = P.Count;
            var es = res.Edges.Where(e => e.Loop == 0).ToList();
            // A side's edges are sorted by how far each start lies after the start of the group's
            // first listed edge, wrapping round n.
            var sides = es.GroupBy(e => e.Side).Select(g => g.OrderBy(e => ((e.I0 - g.First().I0) % n + n) % n).ToList()).ToList();
            var fol = sides.Where(s => s.Any(e => e.Followed)).ToList();
            // Sides with a curve come first, then by side order, so the first family is the curved
            // one.
            fol = fol.OrderByDescending(s => s.Any(e => e.Curved)).ThenBy(s => sides.IndexOf(s)).ToList();
            if (fol.Count == 0)
            {
                res.Notes.Add(res.Edges.Any(e => e.Curved) ? "no edge is followed: click an edge to follow it" : "the area has no curve to follow: click an edge to lay the courses along it");
                return;
            }
            // A wide area with three or more followed sides, or two that meet at a corner, is
            // shared out by nearness instead.
            if (!res.Narrow && (fol.Count > 2 || fol.Count == 2 && Adjacent(fol[0], fol[1])))
            {
                LayShared(res, loops, inp, fol, es);
                ClipToHoles(res, loops, u);
                SayUnreached(res, loops);
                return;
            }
            // Otherwise at most two sides are laid: the first two in the order above.
            if (fol.Count > 2)
            {
                res.Notes.Add("two edges are followed together; the others are cut along them");
                fol = fol.Take(2).ToList();
            }
            res.FollowedSides = fol;
            // In a wide area the holes are cut out afterwards, so rays then see only the outer
            // loop; in a narrow one the holes bound the widths directly.
            bool clipHoles = !res.Narrow && loops.Count > 1;
            var segs = new List<LayPt[]>();
            foreach (var l in clipHoles ? loops.Take(1) : loops) segs.AddRange(Segs(l, true));
            var refs = new List<FollowCurve>();
            var widths = new List<double[]>();
            foreach (var side in fol)
            {
                var pts = SidePts(side);
                bool straightPair = fol.Count == 2 && !side.Any(e => e.Curved);
                // In a pair of straight sides each reference is stretched past both ends by half
                // the larger side of the area's bounding box, so its courses reach across the
                // whole area.
                if (straightPair) pts = Extend(pts, Math.Sqrt(A2(P)));
                // Straight pairs and dense sides get OpenRef (which may still detect a circle);
                // sparse sides are resampled from their edges.
                var rf = !Sparse(pts) || straightPair ? OpenRef(pts) : RefFrom(side, false, out _);
                refs.Add(rf);
                // The side's own segments are excluded by key, so its rays do not stop on the side
                // itself.
                var own = new HashSet<string>();
                for (int i = 0; i + 1 < pts.Count; i++) own.Add(SegKey(pts[i], pts[i + 1]));
                var others = segs.Where(g => !own.Contains(SegKey(g[0], g[1]))).ToList();
                // NoFold then caps each width where the side bends back on itself.
                widths.Add(NoFold(rf, Widths(rf, others, out _)));
                // The edges of every laid side are marked followed, including ones the user left
                // off.
                foreach (var edge in side) if (!edge.Followed) edge.Followed = true;
            }
            List<LayPt> saw = null;
            double cap = double.PositiveInfinity;
            if (fol.Count == 2)
            {
                // The two families meet at half the first side's narrowest positive width, rounded
                // up to whole courses: 1700 with D=200 gives 850, then 5 courses and a cap of
                // 1000.
                double halfWay = widths[0].Where(x => x > 0).DefaultIfEmpty(0).Min() / 2;
                cap = Math.Ceiling(halfWay / u.D - 1e-9) * u.D;
                var r0 = refs[0];
                // The saw line is the first reference offset by the cap along its normals.
                saw = r0.Pts.Select((q, i) => q + FollowGeom.Perp(r0.Tan[i]) * cap).ToList();
                var sawSegs = new List<LayPt[]>();
                for (int i = 0; i + 1 < saw.Count; i++) sawSegs.Add(new[] { saw[i], saw[i + 1] });
                var r1 = refs[1];
                var w1 = widths[1];
                // The second side's widths stop where its rays reach that saw line.
                for (int i = 0; i < w1.Length; i++)
                {
                    double d = Ray(r1.Pts[i], FollowGeom.Perp(r1.Tan[i]), sawSegs);
                    if (!double.IsInfinity(d)) w1[i] = Math.Min(w1[i], d);
                }
                // The first side's widths are capped at the saw line too.
                for (int i = 0; i < widths[0].Length; i++) widths[0][i] = Math.Min(widths[0][i], cap);
            }
            for (int k = 0; k < fol.Count; k++)
            {
                var side = fol[k];
                var rf = refs[k];
                var w = widths[k];
                var spec = new FollowBandSpec { Ref = rf, D = u.D, P = u.P, GMax = u.JointMax, Mode = inp.Curves, Shift = Shift(u) };
                double lo = w.Min(), hi = w.Max();
                // Widths spreading under 0.5 are laid as one constant, the middle sample's width.
                if (hi - lo < 0.5) spec.WidthConst = Math.Round(w[w.Length / 2], 2);
                else spec.Width = (i, q, t) => w[i];
                bool curved = side.Any(e => e.Curved);
                // A rectangular stack bond on a curve passes the widest width to the band.
                if (u.Bond == FollowBond.Stack && u.Rect && curved) spec.StackFrom = hi;
                // End cuts follow the neighbouring edges; for a straight pair they are added even
                // where a neighbour is near perpendicular to the side.
                spec.Half = EndCuts(side, es, P, rf, fol.Count == 2 && !curved);
                if (k == 1 && saw != null)
                {
                    var r0p = refs[0].Pts;
                    double cp = cap;
                    // For the second side this adds the distance from the first reference minus
                    // the cap, which is negative on the first side's part of the saw line.
                    spec.Half.Add(q => DistTo(r0p, q) - cp);
                    spec.Reach = true;
                    spec.ReachOne = true;
                }
                if (k == 0)
                {
                    // Only the first family may be replaced by a herringbone or basketweave field;
                    // when it is, no band is laid for either side, only their runs are added.
                    Herring(res, inp, spec, loops);
                    if (res.Pattern != null)
                    {
                        res.Run += FollowGeom.PathLen(rf.Pts);
                        continue;
                    }
                }
                var band = FollowBand.Lay(spec);
                Take(res, band, rf, spec);
                res.Families[res.Families.Count - 1].Edges.AddRange(side.Select(e => e.Key));
                res.Run += FollowGeom.PathLen(rf.Pts);
                // Each family's saw line is its reference offset by its own width at each sample.
                res.Saw.Add(rf.Pts.Select((q, i) => q + FollowGeom.Perp(rf.Tan[i]) * (spec.Width != null ? w[i] : spec.WidthConst)).ToList());
                res.Notes.Add(band.Info.Count.ToString() + (band.Info.Count == 1 ? " course follows " : " courses follow ") + (curved ? "the curve" : "the edge")
                    + (band.Info.All(c => c.Whole) ? ", every course whole" : band.Info.All(c => !c.Whole) ? ", cut to tapers" : ", " + band.Info.Count(c => !c.Whole).ToString() + " cut to tapers")
                    + "; each whole from its start and cut once at its end");
            }
            // The shared saw line between two families is added after both are laid.
            if (saw != null) res.Saw.Add(saw);
            if (clipHoles) ClipToHoles(res, loops, u);
            SayUnreached(res, loops);
        }

        static void SayUnreached(FollowLay res, List<List<LayPt>> loops)
        {
            // The unreached area is the field minus all laid polygons, Extra parts included.
            double area = Math.Abs(FollowGeom.Area(loops[0])) - loops.Skip(1).Sum(l => Math.Abs(FollowGeom.Area(l)));
            double laid = res.Pieces.Sum(pc => Math.Abs(FollowGeom.Area(pc.Poly)) + (pc.Extra == null ? 0 : pc.Extra.Sum(x => Math.Abs(FollowGeom.Area(x)))));
            // A note is written only when no pattern was laid and more than 3% of the field is
            // left.
            res.Unreached = Math.Max(0, area - laid);
            if (res.Pattern == null && res.Unreached > 0.03 * area)
                res.Notes.Add((res.Unreached / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m² is not reached by the followed edges (past a sharp bend): lay it as its own area");
        }

        static bool Adjacent(List<FollowEdge> a, List<FollowEdge> b)
        {
            // Two sides are adjacent when one ends on the vertex where the other begins.
            return a[a.Count - 1].I1 == b[0].I0 || b[b.Count - 1].I1 == a[0].I0;
        }

        static double DistTo(IList<LayPt> pl, LayPt q)
        {
            double best = double.PositiveInfinity;
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                var a = pl[i]; var d = pl[i + 1] - a;
                double den = d.Dot(d);
                double t = den > 1e-12 ? Math.Max(0, Math.Min(1, (q - a).Dot(d) / den)) : 0;
                best = Math.Min(best, FollowGeom.Len(q - (a + d * t)));
            }
            // A single point has no segment, so its distance is measured to the point.
            if (pl.Count == 1) best = FollowGeom.Len(q - pl[0]);
            return best;
        }

        // Each followed side lays over the part of the field nearest it; the families meet on one saw line.
        static void LayShared(FollowLay res, List<List<LayPt>> loops, FollowInput inp, List<List<FollowEdge>> fol, List<FollowEdge> es)
        {
            var u = inp.Unit;
            var P = loops[0];
            res.FollowedSides = fol;
            // Widths see only the outer loop; the caller cuts pieces at the holes afterwards.
            var segs = Segs(P, true);
            var sidePts = fol.Select(SidePts).ToList();
            var near = sidePts.Select(x => new NearLine(x)).ToList();
            for (int j = 0; j < fol.Count; j++)
            {
                var side = fol[j];
                var pts = sidePts[j];
                // Sparse sides are resampled from their edges, dense ones go through OpenRef.
                var rf = Sparse(pts) ? RefFrom(side, false, out _) : OpenRef(pts);
                var own = new HashSet<string>();
                for (int i = 0; i + 1 < pts.Count; i++) own.Add(SegKey(pts[i], pts[i + 1]));
                // The side's own segments are left out and the widths are capped where the side
                // folds.
                var w = NoFold(rf, Widths(rf, segs.Where(g => !own.Contains(SegKey(g[0], g[1]))).ToList(), out _));
                foreach (var edge in side) if (!edge.Followed) edge.Followed = true;
                var spec = new FollowBandSpec { Ref = rf, D = u.D, P = u.P, GMax = u.JointMax, Mode = inp.Curves, Shift = Shift(u) };
                double lo = w.Min(), hi = w.Max();
                if (hi - lo < 0.5) spec.WidthConst = Math.Round(w[w.Length / 2], 2);
                else spec.Width = (i, q, t) => w[i];
                bool curved = side.Any(e => e.Curved);
                if (u.Bond == FollowBond.Stack && u.Rect && curved) spec.StackFrom = hi;
                spec.Half = EndCuts(side, es, P, rf, false);
                spec.Reach = true;
                if (fol.Count > 1)
                {
                    int ff = j;
                    // The search for other sides reaches only 8 unit sizes beyond this side's own
                    // distance.
                    double cap = 8 * Math.Max(u.P, u.D);
                    // The result is positive where this side is nearer than every other side,
                    // negative where another is nearer, and at most cap. Sides whose bounding box
                    // already lies beyond the best distance found are not searched.
                    Func<LayPt, double> saw = q =>
                    {
                        double mine = near[ff].Dist(q, double.PositiveInfinity);
                        double other = mine + cap;
                        for (int c = 0; c < near.Count; c++)
                            if (c != ff && !(near[c].BoxDist(q) >= other)) other = Math.Min(other, near[c].Dist(q, other));
                        return other - mine;
                    };
                    spec.Half.Add(saw);
                    bool have = false;
                    var q0 = new LayPt(0, 0);
                    double v0 = 0;
                    // Only the last half-plane, the saw, gets a fast test; the end cuts keep null.
                    spec.HalfOk = spec.Half.Select(h => (Func<LayPt, bool>)null).ToList();
                    spec.HalfOk[spec.HalfOk.Count - 1] = q =>
                    {
                        // A point nearer the last one than half its margin shares its answer.
                        if (have && v0 != 0)
                        {
                            double dx = q.X - q0.X, dy = q.Y - q0.Y;
                            if (2 * Math.Sqrt(dx * dx + dy * dy) < Math.Abs(v0) - 0.001) return v0 > 0;
                        }
                        // The distance to a polyline changes no faster than the point moves, so
                        // the saw value changes at most twice as fast; a move under half of |v0|
                        // cannot change its sign. The cache is kept per side, since each pass of
                        // the loop makes a new closure.
                        double v = saw(q);
                        have = true; q0 = q; v0 = v;
                        return v >= 0;
                    };
                }
                // As in LaySides, only the first family may become a pattern, after which no band
                // is laid for any side.
                if (j == 0)
                {
                    Herring(res, inp, spec, loops);
                    if (res.Pattern != null)
                    {
                        res.Run += FollowGeom.PathLen(rf.Pts);
                        continue;
                    }
                }
                var band = FollowBand.Lay(spec);
                Take(res, band, rf, spec);
                res.Families[res.Families.Count - 1].Edges.AddRange(side.Select(e => e.Key));
                res.Run += FollowGeom.PathLen(rf.Pts);
                res.Notes.Add(band.Info.Count.ToString() + (band.Info.Count == 1 ? " course follows " : " courses follow ") + (curved ? "the curve" : "the edge")
                    + (band.Info.All(c => c.Whole) ? ", every course whole" : band.Info.All(c => !c.Whole) ? ", cut to tapers" : ", " + band.Info.Count(c => !c.Whole).ToString() + " cut to tapers")
                    + "; each whole from its start and cut once at its end");
            }
            // The summary note is left out when a pattern took the place of the courses.
            if (res.Pattern == null)
                res.Notes.Add(fol.Count.ToString() + " edges are followed, each over the part of the field nearest it; two families meet on one saw line, mitred at a corner");
        }

        static void ClipToHoles(FollowLay res, List<List<LayPt>> loops, FollowUnit u)
        {
            // With no hole there is nothing to clip.
            if (loops.Count < 2) return;
            var holes = loops.Skip(1).Cast<IList<LayPt>>().ToList();
            // A hole's bounding box is a quick test that leaves most pieces untouched.
            var boxes = holes.Select(h =>
            {
                FollowGeom.BBox(new[] { h }, out double x0, out double y0, out double x1, out double y1);
                return new[] { x0, y0, x1, y1 };
            }).ToList();
            Func<IList<LayPt>, bool> touches = poly =>
            {
                FollowGeom.BBox(new[] { poly }, out double x0, out double y0, out double x1, out double y1);
                // Boxes that only touch at a side do not count, because the comparisons are
                // strict.
                return boxes.Any(b => x1 > b[0] && x0 < b[2] && y1 > b[1] && y0 < b[3]);
            };
            var kept = new List<FollowPiece>();
            foreach (var pc in res.Pieces)
            {
                // A piece is kept as it is when neither its polygon nor any Extra part reaches a
                // hole's box.
                if (!touches(pc.Poly) && (pc.Extra == null || !pc.Extra.Any(x => touches(x))))
                {
                    kept.Add(pc);
                    continue;
                }
                var parts = new[] { pc.Poly }.Concat(pc.Extra ?? new List<List<LayPt>>()).ToList();
                double before = parts.Sum(x => Math.Abs(FollowGeom.Area(x)));
                var left = new List<List<LayPt>>();
                foreach (var part in parts)
                {
                    if (!touches(part)) { left.Add(part); continue; }
                    // Only results without holes and of area at least 1 are kept.
                    foreach (var a in CarParkClip.Difference(new IList<LayPt>[] { part }, holes))
                        if (a.Holes.Count == 0 && Math.Abs(FollowGeom.Area(a.Outer)) >= 1) left.Add(a.Outer.ToList());
                }
                // A piece wholly inside a hole is dropped.
                if (left.Count == 0) continue;
                // A piece keeping 99.5% or more of its area stays unchanged; otherwise each
                // remaining part becomes its own piece with its kind judged afresh.
                if (left.Sum(x => Math.Abs(FollowGeom.Area(x))) >= 0.995 * before) kept.Add(pc);
                else
                    foreach (var m in left)
                        kept.Add(new FollowPiece { Poly = m, Kind = FollowGeom.Judge(m, u.P, u.D, pc.Th), Course = pc.Course, Run = pc.Run, End = true, Mid = false, Part = pc.Part, M1 = pc.M1, M2 = pc.M2, Th = pc.Th });
            }
            res.Pieces = kept;
        }

        static double A2(IList<LayPt> l)
        {
            FollowGeom.BBox(new[] { l }, out double x0, out double y0, out double x1, out double y1);
            double m = Math.Max(x1 - x0, y1 - y0);
            // The square root of this is half the larger side of the bounding box.
            return m * m / 4;
        }

        static List<LayPt> Extend(List<LayPt> pts, double by)
        {
            // The points are stretched along the line from the first point to the last: (0,0) to
            // (3000,0) with by=1500 gains (-1500,0) and (4500,0).
            var a = pts[0]; var b = pts[pts.Count - 1];
            var d = FollowGeom.Unit(b - a);
            var o = new List<LayPt> { a - d * by };
            o.AddRange(pts);
            o.Add(b + d * by);
            return o;
        }

        static string SegKey(LayPt a, LayPt b)
        {
            // Points are rounded to three decimals and the two ends are ordered, so a segment gets
            // the same key in either direction.
            Func<LayPt, string> key = p => Math.Round(p.X, 3).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(p.Y, 3).ToString(CultureInfo.InvariantCulture);
            string ka = key(a), kb = key(b);
            return string.CompareOrdinal(ka, kb) >= 0 ? kb + "|" + ka : ka + "|" + kb;
        }

        // A half-plane at each end of a side, on the line of the neighbouring edge.
        static List<Func<LayPt, double>> EndCuts(List<FollowEdge> side, List<FollowEdge> all, IList<LayPt> P, FollowCurve rf, bool always)
        {
            var cuts = new List<Func<LayPt, double>>();
            var first = side[0];
            var last = side[side.Count - 1];
            // The neighbours are the edges outside the side that end on its first vertex and start
            // at its last vertex.
            var before = all.FirstOrDefault(e => e.I1 == first.I0 && !side.Contains(e));
            var after = all.FirstOrDefault(e => e.I0 == last.I1 && !side.Contains(e));
            // A point one unit along the middle sample's normal marks the side the courses lie on.
            var inside = rf.Pts[rf.Pts.Count / 2] + FollowGeom.Perp(rf.Tan[rf.Pts.Count / 2]) * 1;
            foreach (var end in new[] { Tuple.Create(before, 0), Tuple.Create(after, rf.Pts.Count - 1) })
            {
                var edge = end.Item1;
                if (edge == null) continue;
                var A = edge.Pts[0];
                var B = edge.Pts[edge.Pts.Count - 1];
                var d = B - A;
                if (FollowGeom.Len(d) < 1e-6) continue;
                double cos = Math.Abs(FollowGeom.Unit(d).Dot(rf.Tan[end.Item2]));
                // Unless always is set, a neighbour within 1° of perpendicular to the side's end
                // tangent adds no cut.
                if (!always && cos < Math.Sin(Math.PI / 180)) continue;
                // s is chosen so each cut function is positive on the same side of the neighbour's
                // line as that inside point; its size grows with the edge length as well as the
                // distance.
                double s = (B.X - A.X) * (inside.Y - A.Y) - (B.Y - A.Y) * (inside.X - A.X) >= 0 ? 1 : -1;
                cuts.Add(q => s * ((B.X - A.X) * (q.Y - A.Y) - (B.Y - A.Y) * (q.X - A.X)));
            }
            return cuts;
        }

        // Past a sharp bend the followed courses do not reach: cut the area there and lay the main part alone.
        static void SplitAtBends(FollowLay res, List<List<LayPt>> loops, FollowInput inp)
        {
            // Only a lay of sides, with something followed and no pattern, is split.
            if (inp.NoSplit || res.FollowedSides.Count == 0 || res.Pattern != null) return;
            // Areas with holes are split by the polygon-clipping path.
            if (loops.Count > 1) { SplitWithHoles(res, loops, inp); return; }
            var P = loops[0];
            int n = P.Count;
            double area = Math.Abs(FollowGeom.Area(P));
            // A split is tried only when more than 3% of the area is unreached.
            if (res.Unreached <= 0.03 * area) return;
            var sharp = Enumerable.Range(0, n).Where(i => SharpAt(P, i)).ToList();
            var ends = new List<KeyValuePair<int, HashSet<int>>>();
            // Each followed side's start and end vertices are collected, each with every vertex
            // the side covers.
            foreach (var s in res.FollowedSides)
            {
                var on = new HashSet<int>();
                foreach (var e in s)
                {
                    int w = e.I0;
                    for (int y = 0; y <= n; y++)
                    {
                        on.Add(w);
                        if (w == e.I1) break;
                        w = (w + 1) % n;
                    }
                }
                ends.Add(new KeyValuePair<int, HashSet<int>>(s[0].I0, on));
                ends.Add(new KeyValuePair<int, HashSet<int>>(s[s.Count - 1].I1, on));
            }
            // Cuts can be no longer than four times the larger of the width and u.P.
            double reach = 4 * Math.Max(res.Width, inp.Unit.P);
            var chords = new List<int[]>();
            foreach (var end in ends)
            {
                int a = end.Key;
                var mine = end.Value;
                // A cut starts only from an end that is itself a sharp corner.
                if (!SharpAt(P, a)) continue;
                int best = -1;
                double bestLen = reach;
                foreach (int b in sharp)
                {
                    // Targets on the same side or next to the end are skipped, including
                    // neighbours across the wrap from n-1 to 0.
                    if (b == a || mine.Contains(b) || Math.Abs(b - a) == 1 || Math.Abs(b - a) == n - 1) continue;
                    double len = FollowGeom.Len(P[b] - P[a]);
                    // The nearest sharp vertex under the reach whose chord lies inside the loop is
                    // taken.
                    if (!(len >= bestLen) && ChordInside(P, a, b)) { bestLen = len; best = b; }
                }
                // A chord found from both of its ends is kept once.
                if (best >= 0 && !chords.Any(c => c[0] == a && c[1] == best || c[0] == best && c[1] == a)) chords.Add(new[] { a, best });
            }
            if (chords.Count == 0) return;
            // Parts are lists of vertex indices, starting with the whole loop.
            var parts = new List<List<int>> { Enumerable.Range(0, n).ToList() };
            foreach (var chord in chords)
            {
                int at = parts.FindIndex(l => l.Contains(chord[0]) && l.Contains(chord[1]));
                if (at < 0) continue;
                var part = parts[at];
                // The part holding both ends splits into two polygons that share the chord: for
                // indices 0..7 and chord (2,6), one is 2..6 and the other 6,7,0,1,2.
                int i0 = part.IndexOf(chord[0]), i1 = part.IndexOf(chord[1]);
                if (i0 > i1) { int t = i0; i0 = i1; i1 = t; }
                var one = part.GetRange(i0, i1 - i0 + 1);
                var two = part.Skip(i1).Concat(part.Take(i0 + 1)).ToList();
                // A split that would leave a part with fewer than three vertices is skipped.
                if (one.Count >= 3 && two.Count >= 3) { parts[at] = one; parts.Add(two); }
            }
            if (parts.Count < 2) return;
            // The main part is the one holding the middle edge of the first followed side; failing
            // that, any part holding its start vertex.
            var firstSide = res.FollowedSides[0];
            var midE = firstSide[firstSide.Count / 2];
            int mid = (midE.I0 + 1) % n;
            int mi = parts.FindIndex(l => l.Contains(mid) && l.Contains(midE.I0) && l.Contains(midE.I0 == midE.I1 ? mid : midE.I1));
            if (mi < 0) mi = parts.FindIndex(l => l.Contains(midE.I0));
            if (mi < 0) return;
            Func<List<int>, List<LayPt>> ptsOf = l => l.Select(i => P[i]).ToList();
            var main = ptsOf(parts[mi]);
            // Parts of MinPart area or less are dropped from the rest.
            var rest = parts.Where((l, i) => i != mi).Select(ptsOf).Where(l => Math.Abs(FollowGeom.Area(l)) > MinPart).ToList();
            if (rest.Count == 0) return;
            // The main part is laid again on its own with NoSplit set, so this lay does not split
            // again.
            var sub = LayCore(new FollowInput { Loops = new List<IList<LayPt>> { main }, Unit = inp.Unit, Curves = inp.Curves, Turning = inp.Turning, AllEdges = inp.AllEdges, NoSplit = true });
            // The split is kept only when the main part is laid and reaches all but 3% of its
            // area; otherwise the first lay stands.
            if (sub.Pieces.Count == 0 || sub.Unreached > 0.03 * Math.Abs(FollowGeom.Area(main))) return;
            res.Pieces = sub.Pieces;
            res.Families = sub.Families;
            res.Saw = sub.Saw;
            res.Specs = sub.Specs;
            res.Moved = sub.Moved;
            res.Run = sub.Run;
            res.Open = sub.Open;
            res.PastLimit = sub.PastLimit;
            res.Unreached = 0;
            res.Main = main;
            res.Parts = rest;
            // Each chord is added as a saw line to the re-laid main part.
            foreach (var chord in chords) res.Saw.Add(new List<LayPt> { P[chord[0]], P[chord[1]] });
            // Earlier graph refusal notes are kept, together with the new lay's notes other than
            // its own unreached and graph notes.
            res.Notes = res.Notes.Where(x => x.StartsWith("not laid along every edge", StringComparison.Ordinal))
                .Concat(sub.Notes.Where(x => !x.Contains("not reached") && !x.StartsWith("not laid along every edge", StringComparison.Ordinal))).ToList();
            double left = rest.Sum(l => Math.Abs(FollowGeom.Area(l)));
            res.Notes.Add("split at its sharp " + (chords.Count == 1 ? "bend" : "bends") + ": " + rest.Count.ToString() + (rest.Count == 1 ? " part" : " parts") + " left (" + (left / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m²), each laid Along an Edge with it");
        }

        static void SplitWithHoles(FollowLay res, List<List<LayPt>> loops, FollowInput inp)
        {
            double area = Math.Abs(FollowGeom.Area(loops[0])) - loops.Skip(1).Sum(l => Math.Abs(FollowGeom.Area(l)));
            // A split is tried only when the field has area and more than 3% of it is unreached.
            if (area <= 0 || res.Unreached <= 0.03 * area) return;
            var sharp = new List<int[]>();
            // Sharp corners are gathered from every loop as pairs of loop and vertex.
            for (int p = 0; p < loops.Count; p++)
                for (int r = 0; r < loops[p].Count; r++)
                    if (SharpAt(loops[p], r)) sharp.Add(new[] { p, r });
            double reach = 4 * Math.Max(res.Width, inp.Unit.P);
            var chords = new List<LayPt[]>();
            var seen = new HashSet<string>();
            foreach (var t in sharp)
            {
                var A = loops[t[0]][t[1]];
                int[] best = null;
                double bestLen = reach;
                foreach (var o in sharp)
                {
                    // On the same loop, neighbouring vertices, including those across the wrap,
                    // are not joined.
                    if (o[0] == t[0])
                    {
                        int cnt = loops[t[0]].Count;
                        int gap = Math.Abs(o[1] - t[1]);
                        if (gap <= 1 || gap >= cnt - 1) continue;
                    }
                    var B = loops[o[0]][o[1]];
                    double len = FollowGeom.Len(B - A);
                    // A chord must be at least 1 long, shorter than the best so far (starting at
                    // reach), and must stay inside the field.
                    if (!(len < 1) && !(len >= bestLen) && ChordInsideAll(loops, A, B)) { bestLen = len; best = o; }
                }
                if (best == null) continue;
                string k1 = t[0].ToString() + ":" + t[1].ToString(), k2 = best[0].ToString() + ":" + best[1].ToString();
                // The key orders both ends, so a chord found from either end is added once.
                string key = string.CompareOrdinal(k1, k2) < 0 ? k1 + "|" + k2 : k2 + "|" + k1;
                if (seen.Add(key)) chords.Add(new[] { A, loops[best[0]][best[1]] });
            }
            if (chords.Count == 0) return;
            // The field is the outer loop minus its holes, and its rings are the outlines to be
            // cut.
            var field = CarParkClip.Difference(new IList<LayPt>[] { loops[0] }, loops.Skip(1).Cast<IList<LayPt>>());
            var rings = new List<IList<LayPt>>();
            foreach (var a in field)
            {
                rings.Add(a.Outer);
                rings.AddRange(a.Holes);
            }
            var cuts = new List<IList<LayPt>>();
            foreach (var chord in chords)
            {
                // Each chord becomes a strip 0.02 wide that runs 1 unit past both ends, so it cuts
                // through the boundary at its corners.
                var d = FollowGeom.Unit(chord[1] - chord[0]);
                var side = FollowGeom.Perp(d) * 0.01;
                var p0 = chord[0] - d;
                var p1 = chord[1] + d;
                cuts.Add(new List<LayPt> { p0 - side, p1 - side, p1 + side, p0 + side });
            }
            // Components of MinPart area or less are dropped.
            var comps = CarParkClip.Difference(rings, cuts).Where(x => Math.Abs(FollowGeom.Area(x.Outer)) > MinPart).ToList();
            // The split needs at least two parts, each without a hole, because each is laid as a
            // single loop.
            if (comps.Count < 2 || comps.Any(x => x.Holes.Count > 0)) return;
            // The main part is the one holding the most piece centroids from the current lay.
            var centres = res.Pieces.Select(pc => LayMath.Centroid(pc.Poly)).ToList();
            int mi = -1, most = 0;
            for (int i = 0; i < comps.Count; i++)
            {
                var outer = comps[i].Outer;
                int inside = centres.Count(q => FollowGeom.Inside(outer, q));
                if (inside > most) { most = inside; mi = i; }
            }
            if (mi < 0) return;
            var main = comps[mi].Outer;
            var rest = comps.Where((x, i) => i != mi).Select(x => x.Outer).ToList();
            // As in SplitAtBends, the main part is laid alone with NoSplit and kept only if it
            // reaches all but 3%.
            var sub = LayCore(new FollowInput { Loops = new List<IList<LayPt>> { main }, Unit = inp.Unit, Curves = inp.Curves, Turning = inp.Turning, AllEdges = inp.AllEdges, NoSplit = true });
            if (sub.Pieces.Count == 0 || sub.Unreached > 0.03 * Math.Abs(FollowGeom.Area(main))) return;
            res.Pieces = sub.Pieces;
            res.Families = sub.Families;
            res.Saw = sub.Saw;
            res.Specs = sub.Specs;
            res.Moved = sub.Moved;
            res.Run = sub.Run;
            res.Open = sub.Open;
            res.PastLimit = sub.PastLimit;
            res.Unreached = 0;
            res.Main = main;
            res.Parts = rest;
            foreach (var chord in chords) res.Saw.Add(new List<LayPt> { chord[0], chord[1] });
            res.Notes = res.Notes.Where(x => x.StartsWith("not laid along every edge", StringComparison.Ordinal))
                .Concat(sub.Notes.Where(x => !x.Contains("not reached") && !x.StartsWith("not laid along every edge", StringComparison.Ordinal))).ToList();
            double left = rest.Sum(l => Math.Abs(FollowGeom.Area(l)));
            res.Notes.Add("split at its sharp bends: " + rest.Count.ToString() + (rest.Count == 1 ? " part" : " parts") + " left (" + (left / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m²), each laid Along an Edge with it");
        }

        static bool ChordInsideAll(List<List<LayPt>> loops, LayPt A, LayPt B)
        {
            // The midpoint must lie in the outer loop and in no hole.
            var m = (A + B) * 0.5;
            if (!FollowGeom.Inside(loops[0], m)) return false;
            for (int i = 1; i < loops.Count; i++) if (FollowGeom.Inside(loops[i], m)) return false;
            // Boundary segments touching either chord end are skipped, so the chord's own corners
            // do not count as crossings.
            foreach (var l in loops)
                for (int i = 0; i < l.Count; i++)
                {
                    var f = l[i]; var g = l[(i + 1) % l.Count];
                    if (FollowGeom.Len(f - A) < 1e-6 || FollowGeom.Len(g - A) < 1e-6 || FollowGeom.Len(f - B) < 1e-6 || FollowGeom.Len(g - B) < 1e-6) continue;
                    if (Cross(A, B, f, g)) return false;
                }
            return true;
        }

        static bool ChordInside(IList<LayPt> P, int a, int b)
        {
            int n = P.Count;
            var A = P[a]; var B = P[b];
            // The chord's midpoint must lie inside the loop.
            if (!FollowGeom.Inside(P, (A + B) * 0.5)) return false;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Segments that start or end on either chord vertex are not tested.
                if (i != a && j != a && i != b && j != b && Cross(A, B, P[i], P[j])) return false;
            }
            return true;
        }

        static bool Cross(LayPt a, LayPt b, LayPt c, LayPt d)
        {
            Func<LayPt, LayPt, LayPt, double> side = (p, q, r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            // Each point is tested against the other segment's line. A crossing needs both pairs
            // on opposite sides and c and d clear of the first line, so touching and collinear
            // cases do not count.
            double s1 = side(a, b, c), s2 = side(a, b, d), s3 = side(c, d, a), s4 = side(c, d, b);
            return s1 > 0 != s2 > 0 && s3 > 0 != s4 > 0 && Math.Abs(s1) > 1e-9 && Math.Abs(s2) > 1e-9;
        }

        public static int LongestEdge(IList<LayPt> part)
        {
            // The index of the longest facet i to i+1 is returned, the first on ties; an empty
            // part gives 0.
            int best = 0; double bestLen = -1;
            for (int i = 0; i < part.Count; i++)
            {
                double len = FollowGeom.Len(part[(i + 1) % part.Count] - part[i]);
                if (len > bestLen) { bestLen = len; best = i; }
            }
            return best;
        }

        // Herringbone and basketweave: bent whole round one arc, turned in steps, or cut at the curves.
        static void Herring(FollowLay res, FollowInput inp, FollowBandSpec spec, List<List<LayPt>> loops)
        {
            var u = inp.Unit;
            if (u.Bond != FollowBond.Herring && u.Bond != FollowBond.Basket) return;
            var rf = spec.Ref;
            // The band width is its constant or, when it varies, the widest sample.
            double width = spec.Width == null ? spec.WidthConst : rf.Pts.Select((q, i) => spec.Width(i, q, rf.Tan[i])).Max();
            // A reference that is not one circle gets a whole-field pattern aligned with its
            // middle tangent, turned 45° more for herringbone.
            if (!OnCircle(rf.Pts, out var c, out double r))
            {
                double angle = Math.Atan2(rf.Tan[rf.Tan.Count / 2].Y, rf.Tan[rf.Tan.Count / 2].X) / (Math.PI / 180) + (u.Bond == FollowBond.Herring ? 45 : 0);
                var field = FollowPattern.BestField(loops[0], loops.Skip(1).Cast<IList<LayPt>>().ToList(), u.Bond, u.L, u.W, rf.Pts[0], angle, 6, null, true);
                res.Pieces.AddRange(field.F);
                res.Moved += field.Moved;
                res.Pattern = "cut";
                res.Notes.Add(Name(u) + " follows a curve drawn as one arc; this one is not, so it is cut at the curves");
                return;
            }
            // The second radius is taken at the band's far side from the first sample, and r0 and
            // r1 are the inner and outer radii of the band's annulus.
            double far = FollowGeom.Len(rf.Pts[0] + FollowGeom.Perp(rf.Tan[0]) * width - c);
            double r0 = Math.Min(r, far), r1 = Math.Max(r, far);
            double a0, a1;
            // A closed reference covers the full turn.
            if (rf.Closed) { a0 = 0; a1 = 2 * Math.PI; }
            else
            {
                double s = Math.Atan2(rf.Pts[0].Y - c.Y, rf.Pts[0].X - c.X);
                double e = Math.Atan2(rf.Pts[rf.Pts.Count - 1].Y - c.Y, rf.Pts[rf.Pts.Count - 1].X - c.X);
                double m = Math.Atan2(rf.Pts[rf.Pts.Count / 2].Y - c.Y, rf.Pts[rf.Pts.Count / 2].X - c.X);
                // The sweep runs through the middle sample as in OpenRef; a0 is the smaller end,
                // so the range a0 to a1 always runs anticlockwise.
                double sweep = Wrap(m - s) + Wrap(e - m);
                a0 = sweep >= 0 ? s : s + sweep;
                a1 = a0 + Math.Abs(sweep);
            }
            // The opening at the outside decides how the pattern is laid. The Whole rule always
            // bends the pattern whole round the arc, while ByUnit bends it only when the opening
            // is within JointMax.
            double open = FollowPattern.BentOpening(u.Bond, u.L, r1 - r0, r0);
            res.PatternOpen = open;
            if (inp.Curves == CurveRule.Whole || inp.Curves == CurveRule.ByUnit && open <= u.JointMax + 1e-9)
            {
                var bent = FollowPattern.Bent(u.Bond, u.L, u.W, c, r0, r1, a0, a1);
                res.Pieces.AddRange(bent.List);
                res.Moved += bent.Moved;
                res.Pattern = "bent";
                // PastLimit is set when a forced bend opens wider than JointMax.
                res.PastLimit = open > u.JointMax + 1e-9;
                res.Notes.Add(Name(u) + " bends whole round R " + MadeUnits.Said(r0) + ": each repeat opens ≈ " + MadeUnits.Said(open) + " at the outside" + (res.PastLimit ? " — past the " + MadeUnits.Said(u.JointMax) + " the unit takes" : ""));
                return;
            }
            // Otherwise the pattern is turned in 7.5° steps with saw lines between them, or laid
            // straight and cut at the curves.
            if (inp.Turning == FollowTurning.Steps)
            {
                var steps = FollowPattern.Steps(u.Bond, u.L, u.W, c, r0, r1, a0, a1, 7.5);
                res.Pieces.AddRange(steps.List);
                res.Moved += steps.Moved;
                res.Pattern = "steps";
                foreach (var line in steps.Lines) res.Saw.Add(line.ToList());
                res.Notes.Add(Name(u) + " would open " + MadeUnits.Said(open) + " bent whole: turned in " + steps.N.ToString() + " steps of 7.5°, " + steps.Lines.Count.ToString() + " saw lines between them");
                return;
            }
            var cut = FollowPattern.CutAtCurves(u.Bond, u.L, u.W, c, r0, r1, a0, a1);
            res.Pieces.AddRange(cut.F);
            res.Moved += cut.Moved;
            res.Pattern = "cut";
            res.Notes.Add(Name(u) + " would open " + MadeUnits.Said(open) + " bent whole: laid straight, cut at the curves");
        }

        static string Name(FollowUnit u)
        {
            // Every bond other than herringbone is named basketweave here; Herring calls it only
            // for those two.
            return u.Bond != FollowBond.Herring ? "Basketweave" : "Herringbone";
        }

        #endregion

        // The nearest distance from a point to a polyline, searched through boxes of
        // eight segments and groups of eight boxes.
        internal sealed class NearLine
        {
            /// <summary>
            /// Each box covers Chunk segments and each group box Group boxes, so the search can
            /// skip whole groups at once.
            /// </summary>
            const int Chunk = 8, Group = 8;
            readonly List<LayPt> _p;
            readonly double[] _box;
            readonly double[] _gbox;
            readonly double _x0, _y0, _x1, _y1;
            int _hint; // the segment that last gave the answer, asked first next time

            public NearLine(IList<LayPt> pl)
            {
                _p = pl.ToList();
                // m is the segment count; a 20-point line has 19 segments, (19+7)/8 = 3 boxes and
                // one group.
                int m = Math.Max(0, _p.Count - 1);
                int nb = (m + Chunk - 1) / Chunk; _box = new double[nb * 4];
                _x0 = _y0 = double.PositiveInfinity; _x1 = _y1 = double.NegativeInfinity;
                for (int j = 0; j < _p.Count; j++) { var q = _p[j]; _x0 = Math.Min(_x0, q.X); _y0 = Math.Min(_y0, q.Y); _x1 = Math.Max(_x1, q.X); _y1 = Math.Max(_y1, q.Y); }
                for (int c = 0; c < nb; c++)
                {
                    double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
                    // Box c covers points c·8 to (c+1)·8, the nine points of its eight segments,
                    // so a segment's bounds lie wholly in its box.
                    for (int j = c * Chunk; j <= Math.Min(m, (c + 1) * Chunk); j++) { var q = _p[j]; x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
                    _box[4 * c] = x0; _box[4 * c + 1] = y0; _box[4 * c + 2] = x1; _box[4 * c + 3] = y1;
                }
                // Group boxes bound the boxes they group.
                int ng = (nb + Group - 1) / Group; _gbox = new double[ng * 4];
                for (int g = 0; g < ng; g++)
                {
                    double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
                    for (int c = g * Group; c < Math.Min(nb, (g + 1) * Group); c++)
                    {
                        x0 = Math.Min(x0, _box[4 * c]); y0 = Math.Min(y0, _box[4 * c + 1]);
                        x1 = Math.Max(x1, _box[4 * c + 2]); y1 = Math.Max(y1, _box[4 * c + 3]);
                    }
                    _gbox[4 * g] = x0; _gbox[4 * g + 1] = y0; _gbox[4 * g + 2] = x1; _gbox[4 * g + 3] = y1;
                }
            }

            /// <summary>
            /// The point is projected onto the segment and clamped to it; a zero-length segment
            /// uses its start.
            /// </summary>
            double SegDist(LayPt q, int i)
            {
                var a = _p[i]; var d = _p[i + 1] - a;
                double den = d.Dot(d);
                double t = den > 1e-12 ? Math.Max(0, Math.Min(1, (q - a).Dot(d) / den)) : 0;
                return FollowGeom.Len(q - (a + d * t));
            }

            // How far a point is outside a box; zero inside it.
            static double Box(LayPt q, double x0, double y0, double x1, double y1)
            {
                // The distance from a point to a box is a lower bound for the distance to anything
                // inside it.
                double dy = q.X < x0 ? x0 - q.X : (q.X > x1 ? q.X - x1 : 0);
                double dx = q.Y < y0 ? y0 - q.Y : (q.Y > y1 ? q.Y - y1 : 0);
                return Math.Sqrt(dy * dy + dx * dx);
            }

            /// <summary>
            /// A lower bound on Dist, from the whole line's box; an empty line is infinitely far.
            /// </summary>
            public double BoxDist(LayPt q)
            { return _p.Count == 0 ? double.PositiveInfinity : Box(q, _x0, _y0, _x1, _y1); }

            public double Dist(LayPt q, double cut)
            {
                // A single point has no segment, so its distance is measured directly.
                if (_p.Count == 1) return FollowGeom.Len(q - _p[0]);
                // cut is an upper bound: nothing at or beyond it is searched, and it is returned
                // as-is when no segment is nearer.
                double best = cut; int m = _p.Count - 1, seg = -1;
                if (m <= 0) return best;
                // The segment that answered last is tried first, which often narrows best at once
                // so more boxes get skipped.
                if (_hint < m) { double s0 = SegDist(q, _hint); if (s0 < best) { best = s0; seg = _hint; } }
                int nb = _box.Length / 4;
                for (int g = 0; 4 * g < _gbox.Length; g++)
                {
                    // A group or box no nearer than the best distance so far cannot hold a nearer
                    // segment.
                    if (Box(q, _gbox[4 * g], _gbox[4 * g + 1], _gbox[4 * g + 2], _gbox[4 * g + 3]) >= best) continue;
                    for (int c = g * Group; c < Math.Min(nb, (g + 1) * Group); c++)
                    {
                        if (Box(q, _box[4 * c], _box[4 * c + 1], _box[4 * c + 2], _box[4 * c + 3]) >= best) continue;
                        // j stops before m, so the last box's final point is used only as a
                        // segment end.
                        for (int j = c * Chunk; j < Math.Min(m, (c + 1) * Chunk); j++)
                        {
                            double d = SegDist(q, j);
                            if (d < best) { best = d; seg = j; }
                        }
                    }
                }
                // The hint moves only when a segment beat the cut.
                if (seg >= 0) _hint = seg;
                return best;
            }
        }
    }
}
