/*
 * Lays rectangular units of length L and width W in a chosen bond over a polygon region or a ring
 * segment, and marks each placed piece as full, cut or sliver. Tiles builds an oversized grid of
 * unit rectangles in a rotated frame. LayField keeps the tiles that touch the region, using
 * PolyGrid as a fast inside, edge or outside pre-test before exact clipping and judging. BestField
 * repeats LayField over a grid of origin shifts and keeps the layout with the fewest slivers, then
 * the fewest cuts, optionally after ShareSlivers merges slivers into neighbours. Bent, Steps and
 * CutAtCurves apply this machinery to ring segments in three different ways.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    /// <summary>Pattern tiling + grid-based inside test + phase search.</summary>
    public static class FollowPattern
    {
        /// <summary>One pattern's repeat period along grain.</summary>
        public static double Period(FollowBond bond, double L)
        {
            // For herringbone the along-grain repeat is the unit length divided by √2, so L=200
            // gives about 141.4; basket and every other bond repeat at L.
            switch (bond)
            {
                case FollowBond.Basket: return L;
                case FollowBond.Herring: return L / Math.Sqrt(2);
                default: return L;
            }
        }

        /// <summary>Outer-edge opening per row on a bent layer (along-grain period scaled down onto the outside).</summary>
        public static double BentOpening(FollowBond bond, double L, double w, double R)
            => Period(bond, L) * w / R;

        // ── tiling ──
        private sealed class Tile { public List<LayPt> Poly; public double Th; }

        /// <summary>
        /// Returns unit rectangles in world coordinates that cover box (x0, y0, x1, y1) with spare
        /// margins, laid in a frame rotated by angDeg about o; each tile records its grain angle
        /// Th, turned a further 90° for tiles laid across the frame.
        /// </summary>
        private static List<Tile> Tiles(FollowBond bond, double L, double W, double[] box, LayPt o, double angDeg)
        {
            var outp = new List<Tile>();
            double th = angDeg * Math.PI / 180, cs = Math.Cos(th), sn = Math.Sin(th);
            // W2 maps pattern coordinates to world by rotating by th about o; b is its inverse,
            // used only to find the box's extent in the pattern frame.
            System.Func<LayPt, LayPt> W2 = q => new LayPt(o.X + q.X * cs - q.Y * sn, o.Y + q.X * sn + q.Y * cs);
            System.Func<LayPt, LayPt> b = q => { LayPt y = q - o; return new LayPt(y.X * cs + y.Y * sn, -y.X * sn + y.Y * cs); };
            var x = new[] { new LayPt(box[0], box[1]), new LayPt(box[2], box[1]), new LayPt(box[2], box[3]), new LayPt(box[0], box[3]) }.Select(b).ToArray();
            // a..d and e..f are the box's u and v extents in the pattern frame; each bond loop
            // below widens them by a few units so that rotated corners are still covered.
            double a = x.Min(c => c.X), d = x.Max(c => c.X), e = x.Min(c => c.Y), f = x.Max(c => c.Y);

            // lay one box + record rotation (along u by along v)
            Action<double, double, double, double, bool> g = (X0, Y0, X1, Y1, rot) => outp.Add(new Tile
            {
                Poly = new List<LayPt> { W2(new LayPt(X0, Y0)), W2(new LayPt(X1, Y0)), W2(new LayPt(X1, Y1)), W2(new LayPt(X0, Y1)) },
                Th = th + (rot ? Math.PI / 2 : 0)
            });
            if (bond == FollowBond.Herring)
            {
                // Each row j moves diagonally by W in both u and v and holds, every 2L along u,
                // one L×W tile and one W×L tile turned a quarter turn, which interlock; the row
                // range starts 2L below e because the rows also climb upward.
                double L2 = W; // half-unit = field width
                for (int j = (int)Math.Floor((e - 2 * L) / L2) - 2; j <= (int)Math.Ceiling(f / L2) + 2; j++)
                {
                    // m and n bound the repeat index so that the row's tiles, which start at j·W,
                    // span a..d with two spare repeats on each side.
                    int m = (int)Math.Floor((a - j * L2) / (2 * L)) - 2, n = (int)Math.Ceiling((d - j * L2) / (2 * L)) + 2;
                    for (int o2 = m; o2 <= n; o2++)
                    {
                        double u = j * L2 + o2 * 2 * L, v = j * L2;
                        g(u + L2, v, u + L2 + L, v + L2, false);
                        g(u, v, u + L2, v + L, true);
                    }
                }
            }
            else if (bond == FollowBond.Basket)
            {
                for (int j = (int)Math.Floor(e / L) - 1; j <= (int)Math.Ceiling(f / L) + 1; j++)
                    for (int i = (int)Math.Floor(a / L) - 1; i <= (int)Math.Ceiling(d / L) + 1; i++)
                    {
                        double bx = i * L, by = j * L;
                        // Parity is forced non-negative because C# % keeps the sign of a negative
                        // i+j. Even L×L cells hold two strips of heights W and L−W laid along u,
                        // and odd cells hold two strips of widths W and L−W laid across, so with
                        // L=2W each cell is two units turned opposite to its neighbours.
                        if (((j + i) % 2 + 2) % 2 == 0) { g(bx, by, bx + L, by + W, false); g(bx, by + W, bx + L, by + L, false); }
                        else { g(bx, by, bx + W, by + L, true); g(bx + W, by, bx + L, by + L, true); }
                    }
            }
            else
            {
                // Run2 offsets each row by half a unit and Run3 by a third; any other bond stacks
                // its rows with no offset.
                double step = bond == FollowBond.Run2 ? L / 2 : bond == FollowBond.Run3 ? L / 3 : 0;
                for (int j = (int)Math.Floor(e / W) - 1; j <= (int)Math.Ceiling(f / W) + 1; j++)
                {
                    // stag is the row offset reduced into [0, L): with L=300 and Run3, row j=−2
                    // gives −200 % 300 = −200, then adding 300 and taking % 300 gives 100.
                    double stag = step != 0 ? (((j * step) % L) + L) % L : 0;
                    for (int i = (int)Math.Floor((a - stag) / L) - 1; i <= (int)Math.Ceiling((d - stag) / L) + 1; i++)
                        g(i * L + stag, j * W, (i + 1) * L + stag, (j + 1) * W, false);
                }
            }

            return outp;
        }

        /// <summary>
        /// Bounding box of one polygon as [x0, y0, x1, y1], the layout that Tiles and
        /// PolyGrid.Where expect.
        /// </summary>
        private static double[] Box(IList<LayPt> p)
        {
            FollowGeom.BBox(new[] { p }, out double x0, out double y0, out double x1, out double y1);
            return new[] { x0, y0, x1, y1 };
        }

        // ── PolyGrid: boundary cells + cached inside sign per cell ──
        private sealed class PolyGrid
        {
            /// <summary>
            /// x0,y0 is the grid origin, one cell below and to the left of the polygon's bounding
            /// box.
            /// </summary>
            private double cell, x0, y0;
            private int nx, ny;
            /// <summary>
            /// edge flags cells within one cell of the outline; st caches the inside test per cell,
            /// where 0 means not yet computed, 1 inside and −1 outside.
            /// </summary>
            private byte[] edge;
            private sbyte[] st;
            private IList<LayPt> poly;
            /// <summary>
            /// The polygon's bounding box, used for the quick outside rejection in Where.
            /// </summary>
            private double bx0, by0, bx1, by1;
            public PolyGrid(IList<LayPt> poly, double cell)
            {
                this.poly = poly; this.cell = cell;
                FollowGeom.BBox(new[] { poly }, out bx0, out by0, out bx1, out by1);
                // One spare cell on each side keeps the 3×3 marking below inside the grid for
                // points on the bounding box.
                nx = Math.Max(1, (int)Math.Ceiling((bx1 - bx0) / cell) + 2);
                ny = Math.Max(1, (int)Math.Ceiling((by1 - by0) / cell) + 2);
                x0 = bx0 - cell; y0 = by0 - cell;
                edge = new byte[nx * ny]; st = new sbyte[nx * ny];
                for (int i = 0; i < poly.Count; i++)
                {
                    LayPt a = poly[i], b = poly[(i + 1) % poly.Count];
                    // Each edge is sampled at a spacing of at most a third of a cell so that no
                    // crossed cell is skipped, and every sample marks its 3×3 block, which leaves
                    // a one-cell band around the outline.
                    int n = Math.Max(1, (int)Math.Ceiling(FollowGeom.Len(b - a) / (cell / 3)));
                    for (int k = 0; k <= n; k++)
                    {
                        LayPt q = FollowGeom.Lerp(a, b, (double)k / n);
                        int ci = (int)Math.Floor((q.X - x0) / cell), cj = (int)Math.Floor((q.Y - y0) / cell);
                        for (int dj = -1; dj <= 1; dj++) for (int di = -1; di <= 1; di++)
                        {
                            // Both offsets run over −1..1, so the whole 3×3 block is marked; cells
                            // outside the grid are skipped.
                            int ii = ci + dj, jj = cj + di;
                            if (ii >= 0 && jj >= 0 && ii < nx && jj < ny) edge[jj * nx + ii] = 1;
                        }
                    }
                }
            }
            /// <summary>i=inside / o=outside / e=edge</summary>
            public char Where(double[] bb)
            {
                // A box disjoint from the polygon's bounding box is outside without any cell
                // lookup.
                if (bb[2] < bx0 || bb[0] > bx1 || bb[3] < by0 || bb[1] > by1) return 'o';
                int i0 = Math.Max(0, (int)Math.Floor((bb[0] - x0) / cell));
                int i1 = Math.Min(nx - 1, (int)Math.Floor((bb[2] - x0) / cell));
                int j0 = Math.Max(0, (int)Math.Floor((bb[1] - y0) / cell));
                int j1 = Math.Min(ny - 1, (int)Math.Floor((bb[3] - y0) / cell));
                // Any flagged cell under the box means the outline may cross it, so the caller
                // must clip exactly.
                for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++) if (edge[j * nx + i] != 0) return 'e';
                // With no flagged cell the box is taken to lie wholly on one side, so only the
                // centre of its first cell is tested with FollowGeom.Inside, and the answer is
                // cached for later tiles that start in that cell.
                int k = j0 * nx + i0;
                if (st[k] == 0) st[k] = FollowGeom.Inside(poly, new LayPt(x0 + (i0 + 0.5) * cell, y0 + (j0 + 0.5) * cell)) ? (sbyte)1 : (sbyte)-1;
                return st[k] > 0 ? 'i' : 'o';
            }
        }

        /// <summary>Tiles clipped to the region and judged (full/cut/sliver).
        /// Area covered by holes is subtracted before the coverage is judged.</summary>
        public static List<FollowPiece> LayField(IList<LayPt> outer, IList<IList<LayPt>> holes, FollowBond bond, double L, double W, LayPt o, double ang, IList<Func<LayPt, double>> extraClip = null)
        {
            double[] b = Box(outer);
            var list = new List<FollowPiece>();
            // Grid cells are half the unit's short side but at least 20: L=200, W=100 gives 50,
            // and W=30 gives 20, which bounds the grid size for small units.
            double cellS = Math.Max(20, Math.Min(L, W) / 2);
            var gridOut = new PolyGrid(outer, cellS); // boundary cells + interior sign
            var gridH = (holes ?? new List<IList<LayPt>>()).Select(h => new PolyGrid(h, cellS)).ToList();
            foreach (var t in Tiles(bond, L, W, b, o, ang))
            {
                double[] tb = Box(t.Poly);
                char wo = gridOut.Where(tb);
                if (wo == 'o') continue;                                  // outside → discard
                var wh = gridH.Select(h => h.Where(tb)).ToList();
                if (wh.Contains('i')) continue;                           // within hole → exclude
                if (wo == 'i' && !wh.Contains('e') && extraClip == null)
                    list.Add(new FollowPiece { Poly = t.Poly, Kind = FollowKind.Full, Th = t.Th }); // fully interior, no hole edge, no extra clip
                else
                {
                    // A tile wholly inside the outer polygon is only copied; other tiles are
                    // clipped against the outer polygon, and fewer than three vertices means
                    // nothing is left.
                    List<LayPt> pp = wo == 'i' ? new List<LayPt>(t.Poly) : FollowGeom.ClipConvex(outer, t.Poly);
                    if (pp.Count < 3) continue;
                    // Each extraClip function cuts the piece by one half-plane in turn, and a
                    // piece that falls below three vertices is dropped.
                    if (extraClip != null) { foreach (var hp in extraClip) pp = FollowGeom.ClipHalf(pp, hp); if (pp.Count < 3) continue; }
                    double ar = Math.Abs(FollowGeom.Area(pp));
                    // Pieces under one square unit are treated as numerical leftovers and dropped.
                    if (ar < 1) continue;
                    if (holes != null) foreach (var h in holes)
                    {
                        // Hole overlap is measured against the unclipped tile, and subtracting it
                        // makes cov the share of the unit that remains once holes are taken out.
                        var pi = FollowGeom.ClipConvex(h, t.Poly);
                        if (pi.Count > 2) ar -= Math.Abs(FollowGeom.Area(pi));
                    }
                    double cov = ar / (L * W);
                    // With L=200 and W=100 the unit area is 20000, so pieces under 80 are dropped
                    // and only pieces over 19920 count as full without calling Judge.
                    if (cov < .004) continue;
                    var kind = cov > .996 ? FollowKind.Full : FollowGeom.Judge(pp, L, W, t.Th);
                    // Judge may call a piece full on its shape alone; if its coverage misses the
                    // 0.996 mark it is demoted to a cut.
                    if (kind == FollowKind.Full && cov <= .996) kind = FollowKind.Cut;
                    list.Add(new FollowPiece { Poly = pp, Kind = kind, Th = t.Th });

                }
            }
            return list;
        }

        /// <summary>Grid phase search (steps×steps), score = 1000×slivers + cut pieces.
        /// With share=true, slivers are shared with neighbours first, then the score is evaluated.</summary>
        public sealed class Best { public int Score; public List<FollowPiece> F; public LayPt O; public int Moved; }
        /// <summary>
        /// Returns the score, pieces, origin and moved count of the winning shift. Ties keep the
        /// first shift tried, so the unshifted origin wins when nothing beats it, and steps ≤ 0
        /// returns null.
        /// </summary>
        public static Best BestField(IList<LayPt> outer, IList<IList<LayPt>> holes, FollowBond bond, double L, double W, LayPt o, double ang,
            int steps = 6, IList<Func<LayPt, double>> extraClip = null, bool share = false)
        {
            Best best = null;
            double th = ang * Math.PI / 180;
            var ux = new LayPt(Math.Cos(th), Math.Sin(th));
            var uy = FollowGeom.Perp(ux);
            // u is one full repeat along grain: 2L for herringbone and basket and L for other
            // bonds. Across grain the shift covers the same u for those two bonds and W otherwise.
            double u = bond == FollowBond.Herring || bond == FollowBond.Basket ? 2 * L : L;
            for (int i = 0; i < steps; i++)
                for (int j = 0; j < steps; j++)
                {
                    // With steps=6, L=200 and W=100 in a running bond, the along shifts are 0,
                    // 33.3 … 166.7 and the across shifts are 0, 16.7 … 83.3, giving 36 layouts in
                    // all.
                    LayPt oo = o + ux * (u * i / steps) + uy * ((bond == FollowBond.Herring || bond == FollowBond.Basket ? u : W) * j / steps);
                    var fl = LayField(outer, holes, bond, L, W, oo, ang, extraClip);
                    int moved = 0;
                    if (share) { var sr = ShareSlivers(fl, L, W); fl = sr.List; moved = sr.Moved; }
                    int sliv = 0, cuts = 0;
                    foreach (var q in fl) { if (q.Kind == FollowKind.Sliver) sliv++; else if (q.Kind != FollowKind.Full) cuts++; }
                    // Weighting slivers by 1000 makes one sliver cost more than any realistic
                    // count of cuts; full pieces add nothing and every other kind counts as a cut.
                    int s = sliv * 1000 + cuts;
                    if (best == null || s < best.Score) best = new Best { Score = s, F = fl, O = oo, Moved = moved };
                }
            return best;
        }

        /// <summary>Absorb sliver pieces into a neighbour sharing an edge, or split that neighbour with them.
        /// Sliver: short side under 1/3 of the unit or area under 1/9 of a whole piece.</summary>
        public sealed class Shared { public List<FollowPiece> List; public int Moved, Odd; }
        public static Shared ShareSlivers(List<FollowPiece> list, double L, double W, double tol = .6)
        {
            // Works on new piece objects with new Extra lists, so the caller's pieces keep their
            // own Extra, though the Poly lists are shared with them.
            var cur = list.Select(q => new FollowPiece { Poly = q.Poly, Extra = q.Extra != null ? new List<List<LayPt>>(q.Extra) : new List<List<LayPt>>(), Kind = q.Kind, Th = q.Th }).ToList();
            int moved = 0;
            // A piece may own several polygons, its Poly plus the absorbed ones in Extra; area,
            // points and edges are taken over all of them.
            Func<FollowPiece, List<List<LayPt>>> parts = q => { var a = new List<List<LayPt>> { q.Poly }; a.AddRange(q.Extra); return a; };
            Func<FollowPiece, List<LayPt>> allPts = q => parts(q).SelectMany(x => x).ToList();
            Func<FollowPiece, double> areaOf = q => parts(q).Sum(pl => Math.Abs(FollowGeom.Area(pl)));
            // ext gives the extent of the points along direction th and across it, that is, in the
            // piece's grain frame.
            Func<List<LayPt>, double, double[]> ext = (pts, th) =>
            {
                double cs = Math.Cos(th), sn = Math.Sin(th), m1 = 1e18, M1 = -1e18, m2 = 1e18, M2 = -1e18;
                foreach (var q in pts) { double a = q.X * cs + q.Y * sn, p = -q.X * sn + q.Y * cs; m1 = Math.Min(m1, a); M1 = Math.Max(M1, a); m2 = Math.Min(m2, p); M2 = Math.Max(M2, p); }
                return new[] { M1 - m1, M2 - m2 };
            };
            // fits accepts a point set whose extents fit one L×W unit in either orientation, with
            // 1 unit of slack.
            Func<List<LayPt>, double, bool> fits = (pts, th) => { var e = ext(pts, th); return (e[0] <= L + 1 && e[1] <= W + 1) || (e[0] <= W + 1 && e[1] <= L + 1); };
            Func<FollowPiece, FollowKind> judge = q =>
            {
                double area = areaOf(q) / (L * W);
                var e = ext(allPts(q), q.Th);
                // sh is the short side as a share of the matching unit side, capped at 1; when the
                // across extent is larger, the piece is read as laid crosswise and W and L are
                // swapped. With L=200 and W=100, a 200×30 piece gives sh 0.3 and is a sliver, even
                // though its area share of 0.3 passes 1/9.
                double sh = Math.Min(Math.Min(e[0] / L, e[1] / W), 1);
                if (e[0] < e[1]) sh = Math.Min(Math.Min(e[0] / W, e[1] / L), 1);
                // This judge yields only Cut or Sliver, never Full.
                return sh >= 1.0 / 3 - 1e-6 && area >= 1.0 / 9
                       ? FollowKind.Cut : FollowKind.Sliver;
            };
            Func<FollowPiece, List<LayPt[]>> segs = q => { var r = new List<LayPt[]>(); foreach (var pl in parts(q)) for (int k = 0; k < pl.Count; k++) r.Add(new[] { pl[k], pl[(k + 1) % pl.Count] }); return r; };
            Func<IEnumerable<IList<LayPt>>, double[]> bb = ps => { FollowGeom.BBox(ps, out double x0, out double y0, out double x1, out double y1); return new[] { x0, y0, x1, y1 }; };
            // At most four passes are run, so pieces changed by one pass can take part in the
            // next; a pass that moves nothing ends the loop early.
            for (int pass = 0; pass < 4; pass++)
            {
                bool did = false;
                for (int si = 0; si < cur.Count; si++)
                {
                    // Absorbed slivers are set to null in place so that indices into cur stay
                    // valid during the pass.
                    var s = cur[si]; if (s == null || s.Kind != FollowKind.Sliver) continue;
                    // look for neighbours sharing a long edge with the sliver
                    var cand = new List<Tuple<double, int, LayPt, LayPt, LayPt>>();
                    var sb = bb(parts(s));
                    for (int ti = 0; ti < cur.Count; ti++)
                    {
                        if (ti == si) continue;
                        var t = cur[ti]; if (t == null) continue;
                        var tbv = bb(parts(t));
                        // Pieces whose bounding boxes are more than tol apart cannot share an edge
                        // and are skipped.
                        if (sb[0] > tbv[2] + tol || tbv[0] > sb[2] + tol || sb[1] > tbv[3] + tol || tbv[1] > sb[3] + tol) continue;
                        // find the longest overlapping segment (same-direction shared edge)
                        Tuple<double, int, LayPt, LayPt, LayPt> tb2 = null;
                        var keep = segs(s);
                        foreach (var w in segs(t))
                        {
                            // Neighbour edges shorter than 1 are ignored; u2 is the edge's unit
                            // direction and n2 its normal.
                            LayPt dir = w[1] - w[0]; double len = FollowGeom.Len(dir); if (len < 1) continue;
                            LayPt u2 = dir * (1 / len), n2 = FollowGeom.Perp(u2);
                            foreach (var kk in keep)
                            {
                                double n1 = (kk[0] - w[0]).Dot(n2), n12 = (kk[1] - w[0]).Dot(n2);
                                // A sliver edge counts only if both its ends lie within tol of the
                                // neighbour edge's line; its projection onto that edge, clipped to
                                // 0..len, gives the shared length, and only the longest shared
                                // length over 1 is kept per neighbour.
                                if (Math.Abs(n1) > tol || Math.Abs(n12) > tol) continue;
                                double a1 = (kk[0] - w[0]).Dot(u2), a2 = (kk[1] - w[0]).Dot(u2);
                                double ov = Math.Min(Math.Max(a1, a2), len) - Math.Max(Math.Min(a1, a2), 0);
                                if (ov > 1 && (tb2 == null || ov > tb2.Item1)) tb2 = Tuple.Create(ov, ti, w[0], u2, n2);
                            }
                        }
                        if (tb2 != null) cand.Add(tb2);
                    }
                    // Neighbours with the longest shared edge are tried first.
                    cand = cand.OrderByDescending(c => c.Item1).ToList();
                    bool done = false;
                    for (int ci = 0; ci < cand.Count && !done; ci++)
                    {
                        var c = cand[ci]; var t = cur[c.Item2];
                        var np = new List<List<LayPt>>(t.Extra); np.Add(s.Poly); np.AddRange(s.Extra);
                        var p = new FollowPiece { Poly = t.Poly, Extra = np, Th = t.Th };
                        // First try: the neighbour keeps its Poly and takes the sliver's polygons
                        // into Extra. This is accepted when the union still fits one unit, and the
                        // sliver's slot then becomes null.
                        if (fits(allPts(p), t.Th)) { p.Kind = judge(p); cur[c.Item2] = p; cur[si] = null; moved++; done = true; break; }
                        // Otherwise, a neighbour that is not itself a sliver and has absorbed
                        // nothing is split.
                        if (t.Kind != FollowKind.Sliver && t.Extra.Count <= 0)
                        {
                            // split the neighbour parallel to the shared edge so the sliver joins a part of half the combined area
                            LayPt o0 = c.Item3, nn = c.Item5;
                            // sign of penetration direction
                            Func<LayPt, double> ins = q => (q - o0).Dot(nn);
                            // sgn points from the shared edge into the neighbour; it comes from
                            // the sign of the summed signed distances of the neighbour's vertices.
                            double mnin = 0; foreach (var a in t.Poly) mnin += ins(a); double sgn = mnin >= 0 ? 1 : -1;
                            double areaS = areaOf(s), affa = Math.Abs(FollowGeom.Area(t.Poly));
                            // want is the neighbour area that must join the sliver for both sides
                            // to be equal: a sliver of 4000 and a neighbour of 20000 give want
                            // 8000, so each side ends at 12000.
                            double want = (areaS + affa) / 2 - areaS;
                            // dmin ends as the neighbour's greatest depth from the shared edge,
                            // which is the upper bound for the cut line.
                            double dmin = 0; foreach (var a in t.Poly) dmin = Math.Max(dmin, sgn * ins(a));
                            double lo = 0, hi = dmin;
                            // Forty bisection steps find the depth at which the strip of the
                            // neighbour nearer the edge reaches want; the lo/hi updates rely on
                            // the strip's area growing with mid.
                            for (int it = 0; it < 40; it++) { double mid = (lo + hi) / 2; var pb = FollowGeom.ClipHalf(t.Poly, q => mid - sgn * ins(q)); if ((pb.Count > 2 ? Math.Abs(FollowGeom.Area(pb)) : 0) < want) lo = mid; else hi = mid; }
                            double dz = (lo + hi) / 2;
                            // np1 is that strip and np2 is the rest of the neighbour; both must be
                            // real polygons for the split to go ahead.
                            var np1 = FollowGeom.ClipHalf(t.Poly, q => dz - sgn * ins(q));
                            var np2 = FollowGeom.ClipHalf(t.Poly, q => sgn * ins(q) - dz);
                            if (np1.Count >= 3 && np2.Count >= 3)
                            {
                                var splitExtra = new List<List<LayPt>> { s.Poly }; splitExtra.AddRange(s.Extra);
                                var a1 = new FollowPiece { Poly = np1, Extra = splitExtra, Th = t.Th };
                                // The split is kept only if strip plus sliver fits one unit and
                                // neither new piece is judged a sliver. The sliver's slot then
                                // holds the joined strip and the neighbour's slot holds the
                                // remainder.
                                if (fits(allPts(a1), t.Th)) { a1.Kind = judge(a1); var a2 = new FollowPiece { Poly = np2, Extra = new List<List<LayPt>>(), Th = t.Th }; a2.Kind = judge(a2); if (a1.Kind != FollowKind.Sliver && a2.Kind != FollowKind.Sliver) { cur[si] = a1; cur[c.Item2] = a2; moved++; done = true; } }
                            }
                        }
                    }
                    if (done) did = true;
                }
                if (!did) break;
            }
            var res = cur.Where(q => q != null).ToList();
            // Empty Extra lists are turned back into null, and Odd counts the slivers left
            // unresolved.
            foreach (var qq in res) if (qq.Extra != null && qq.Extra.Count == 0) qq.Extra = null;
            return new Shared { List = res, Moved = moved, Odd = res.Count(q => q.Kind == FollowKind.Sliver) };
        }

        /// <summary>Fill a ring segment: one pattern laid along the arc at r0, each tile turned onto the tangent at its centre.</summary>
        public static Shared Bent(FollowBond bond, double L, double W, LayPt c, double r0, double r1, double a0, double a1)
        {
            // arc is the strip length measured at the inner radius r0 and bw its radial width;
            // tiles are laid in a flat strip with x along the arc and y outward, then moved onto
            // the ring.
            double arc = r0 * (a1 - a0);
            double bw = r1 - r0;
            var arcR = FollowGeom.ArcRegion(c, r0, r1, a0, a1);
            Shared best = null;
            int bestS = int.MaxValue;
            // 36 origin shifts of 2L/6 steps in both directions are tried, and herringbone is laid
            // at 45° in the flat strip.
            for (int oi = 0; oi < 6; oi++)
                for (int oj = 0; oj < 6; oj++)
                {
                    LayPt o = new LayPt(-(2 * L) * oi / 6, -(2 * L) * oj / 6);
                    var all = new List<FollowPiece>();
                    // Tiles cover the strip plus a 3L margin; a tile whose centre lies more than L
                    // outside the strip is dropped at once.
                    foreach (var t in Tiles(bond, L, W, new[] { -L * 3, -L * 3, arc + L * 3, bw + L * 3 }, o, bond == FollowBond.Herring ? 45 : 0))
                    {
                        LayPt ctr = new LayPt(0, 0); foreach (var q in t.Poly) ctr += q * .25;
                        if (ctr.X < -L || ctr.X > arc + L || ctr.Y < -L || ctr.Y > bw + L) continue;
                        // The centre's x becomes an angle by dividing by r0 (r0=1000 and x=500
                        // give a0+0.5 rad), and its y becomes a radius. The tile is then moved
                        // rigidly into the tangent/radial frame at that point, not bent.
                        double midA = a0 + ctr.X / r0, rd = r0 + ctr.Y;
                        LayPt C = c + new LayPt(rd * Math.Cos(midA), rd * Math.Sin(midA));
                        LayPt tg = new LayPt(-Math.Sin(midA), Math.Cos(midA)), rr = new LayPt(Math.Cos(midA), Math.Sin(midA));
                        var q2 = t.Poly.Select(q => { LayPt v = q - ctr; return C + tg * v.X + rr * v.Y; }).ToList();
                        var clip = FollowGeom.ClipConvex(arcR, q2); if (clip.Count < 3) continue;
                        double cov = Math.Abs(FollowGeom.Area(clip));
                        if (cov < 1) continue;
                        // The grain follows the tile's first edge when that edge is the long side,
                        // longer than (L+W)/2, and is turned 90° otherwise.
                        double tangA = Math.Atan2(q2[1].Y - q2[0].Y, q2[1].X - q2[0].X);
                        double cover = cov / (L * W);
                        double th = FollowGeom.Len(q2[1] - q2[0]) > (L + W) / 2 ? tangA : tangA + Math.PI / 2;
                        // Pieces covering over 98% of a unit count as full here without calling
                        // Judge.
                        all.Add(new FollowPiece { Poly = clip, Kind = cover > .98 ? FollowKind.Full : FollowGeom.Judge(clip, L, W, th), Th = th });
                    }
                    // share slivers (tol=8): slivers at the boundary → absorb into neighbour or split with it
                    var sh = ShareSlivers(all, L, W, 8);
                    int sliv = sh.List.Count(q => q.Kind == FollowKind.Sliver), cut = sh.List.Count(q => q.Kind == FollowKind.Cut);
                    // The same score as BestField, 1000 per sliver plus one per cut, with the
                    // first layout kept on ties.
                    if (best == null || sliv * 1000 + cut < bestS) { bestS = sliv * 1000 + cut; best = sh; }
                }
            best.Odd = best.List.Count(q => q.Kind == FollowKind.Sliver);
            return best;
        }

        /// <summary>Stepped mode: the arc is split into segments of about stepDeg; the pattern restarts in each segment.
        /// Returns piece list + stop radial lines (r0–r1 radial).</summary>
        public sealed class Stepped
        {
            public List<FollowPiece> List = new List<FollowPiece>();
            public List<LayPt[]> Lines = new List<LayPt[]>();
            /// <summary>
            /// N is the segment count, and Moved totals the slivers moved by sharing over all
            /// segments.
            /// </summary>
            public int N, Moved;
        }
        public static Stepped Steps(FollowBond bond, double L, double W, LayPt c, double r0, double r1, double a0, double a1, double stepDeg = 7.5)
        {
            var st = new Stepped();
            // N is the sweep divided by stepDeg and rounded, so a 90° sweep at 7.5° gives 12; a
            // sweep under half a step gives 0 and an empty result.
            st.N = (int)Math.Round((a1 - a0) / (stepDeg * Math.PI / 180));
            for (int k = 0; k < st.N; k++)
            {
                // Segments are equal, each sweep/N wide, which is near but not exactly stepDeg.
                double aa = a0 + (a1 - a0) * k / st.N, bb = a0 + (a1 - a0) * (k + 1) / st.N, mid = (aa + bb) / 2;
                var reg = FollowGeom.ArcRegion(c, r0, r1, aa, bb);
                LayPt o = c + new LayPt(r0 * Math.Cos(mid), r0 * Math.Sin(mid));
                // Each segment is laid by BestField from a point on the inner arc at its mid
                // angle, with grain along the tangent (mid in degrees plus 90) and herringbone
                // turned a further 45°, using 6×6 shifts and sliver sharing.
                var br = BestField(reg, null, bond, L, W, o, mid / Math.PI * 180 + 90 + (bond == FollowBond.Herring ? 45 : 0), 6, null, true);
                st.List.AddRange(br.F); st.Moved += br.Moved;
                // Stop lines run radially from r0 to r1 at each inner segment boundary, so N
                // segments give N−1 lines.
                if (k > 0) st.Lines.Add(new[] { c + new LayPt(r0 * Math.Cos(aa), r0 * Math.Sin(aa)), c + new LayPt(r1 * Math.Cos(aa), r1 * Math.Sin(aa)) });
            }
            return st;
        }

        /// <summary>Ring by cutting alone: arc strip filled as one field, winner chosen by phase search.</summary>
        public static Best CutAtCurves(FollowBond bond, double L, double W, LayPt c, double r0, double r1, double a0, double a1)
        {
            // One straight field covers the whole ring segment with its grain along the tangent at
            // the mid angle, so pieces away from the middle are cut by the curved edges; an 8×8
            // phase search with sharing picks the layout.
            double mid = (a0 + a1) / 2;
            var arcR = FollowGeom.ArcRegion(c, r0, r1, a0, a1);
            LayPt o = c + new LayPt(r0 * Math.Cos(mid), r0 * Math.Sin(mid));
            return BestField(arcR, null, bond, L, W, o, mid / Math.PI * 180 + 90 + (bond == FollowBond.Herring ? 45 : 0), 8, null, true);
        }
    }
}
