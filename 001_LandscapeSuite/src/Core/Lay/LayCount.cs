/*
 * Counts the pieces a tile pattern lays over a floor outline, sorts them into full, cut and sliver
 * pieces, and searches for the placement that scores best. Rects builds each cell rectangle in the
 * pattern's own frame over a box, either from a set's repeat laid on its lattice or from the
 * bond's module. TilesEnum maps those rectangles to world quads through a LayPlace. Count,
 * CountLoops, CountFloor and Classify each turn the outline's bounds into a local box, walk those
 * tiles, clip them against the loops and judge each one by its kept area fraction and its
 * narrowest kept width. Solve and SolveLoops step the origin through an n by n grid of phases and
 * keep the placement with the highest Score. A per-thread stop predicate, set through StopWhen,
 * lets the walks in CountLoops and CountFloor end early.
 */
namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// The only static state is the per-thread stop predicate. Every other member works only on its
    /// arguments, going through LayMath for geometry, LayPattern for modules and repeats, and
    /// LayPlace for the local-to-world transform.
    /// </summary>
    public static class LayCount
    {
        /// <summary>
        /// Thread-static, so each thread sees its own predicate and null means no stop check.
        /// CountLoops and CountFloor copy it into a local when they start, so swapping it while a
        /// walk runs does not affect that walk.
        /// </summary>
        [System.ThreadStatic] private static System.Func<bool> _stop;
        /// <summary>
        /// Installs the predicate for the calling thread and returns a scope whose Dispose puts
        /// back the one it replaced. Nested scopes therefore unwind in order. Because the field is
        /// thread-static, the scope has to be disposed on the thread that created it.
        /// </summary>
        public static System.IDisposable StopWhen(System.Func<bool> stop)
        {
            var prev = _stop;
            _stop = stop;
            return new StopScope(prev);
        }
        /// <summary>
        /// Holds the predicate that was in force before StopWhen, so that Dispose can restore it
        /// rather than clearing it.
        /// </summary>
        private sealed class StopScope : System.IDisposable
        {
            private readonly System.Func<bool> _prev;
            public StopScope(System.Func<bool> prev) { _prev = prev; }
            /// <summary>
            /// Disposing more than once writes the same earlier predicate back again.
            /// </summary>
            public void Dispose() { _stop = _prev; }
        }
        /// <summary>
        /// Materialises TilesEnum into a list. Count walks this list, while CountLoops, CountFloor
        /// and Classify stream the enumerators instead.
        /// </summary>
        public static System.Collections.Generic.List<LayPt[]> Tiles(LaySpec s,
            double x0, double y0, double x1, double y1, LayPlace place)
        {
            return new System.Collections.Generic.List<LayPt[]>(TilesEnum(s, x0, y0, x1, y1, place));
        }

        /// <summary>
        /// The box x0..y1 is in the pattern's local frame. Each yielded quad has its corners in the
        /// order (x0,y0), (x1,y0), (x1,y1), (x0,y1) of the cell rectangle, each passed through
        /// place.ToWorld.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<LayPt[]> TilesEnum(LaySpec s,
            double x0, double y0, double x1, double y1, LayPlace place)
        {
            // Rects insets each rectangle by half the gap, so neighbouring quads are one gap apart
            // and none of them include the joint.
            foreach (var b in Rects(s, x0, y0, x1, y1))
                yield return new[]
                {
                    place.ToWorld(new LayPt(b[0], b[1])),
                    place.ToWorld(new LayPt(b[2], b[1])),
                    place.ToWorld(new LayPt(b[2], b[3])),
                    place.ToWorld(new LayPt(b[0], b[3])),
                };
        }

        /// <summary>
        /// Same cells as TilesEnum, carrying their sizes role.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<LayPt[], int>> TilesRoleEnum(LaySpec s,
            double x0, double y0, double x1, double y1, LayPlace place)
        {
            // Set rectangles from SetRects always carry a fifth entry holding the role. Rectangles
            // from a plain bond have only four entries, so their role reads as 0.
            foreach (var b in Rects(s, x0, y0, x1, y1))
                yield return new System.Collections.Generic.KeyValuePair<LayPt[], int>(
                    new[]
                    {
                        place.ToWorld(new LayPt(b[0], b[1])),
                        place.ToWorld(new LayPt(b[2], b[1])),
                        place.ToWorld(new LayPt(b[2], b[3])),
                        place.ToWorld(new LayPt(b[0], b[3])),
                    }, b.Length > 4 ? (int)b[4] : 0);
        }

        /// <summary>
        /// Gives per-size tallies alongside the overall total, which is returned through total. The
        /// array has one entry per size of a set (the Sizes length if given, else the role count of
        /// the bond's kind) and one entry otherwise. CountLoops adds only roles inside that range
        /// to it, so a piece whose role falls outside is counted in total alone.
        /// </summary>
        public static LayCountResult[] CountBySize(
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops,
            LaySpec s, LayPlace place, out LayCountResult total)
        {
            int n = (s != null && s.IsSet)
                ? (s.Sizes != null ? s.Sizes.Length
                                   : SizeSets.Roles(SizeSets.KindOf(s.Bond)).Length)
                : 1;
            var by = new LayCountResult[n];
            // Every slot is filled first so that CountLoops can increment byRole entries without
            // checking them for null.
            for (int i = 0; i < n; i++) by[i] = new LayCountResult();
            total = CountLoops(loops, s, place, false, by);
            return by;
        }

        /// <summary>
        /// Gives each role's share of the rectangles in one repeat, counted by rectangles and not
        /// by area. For example, a repeat of four rectangles with roles 0, 0, 1 and 2 gives [0.5,
        /// 0.25, 0.25]. Roles out of range are dropped, so the shares can sum to less than 1. An
        /// empty repeat leaves every share at 0 without dividing.
        /// </summary>
        public static double[] RoleShares(LaySpec s)
        {
            if (s == null || !s.IsSet) return new[] { 1.0 };
            LayPt A, B;
            var rep = LayPattern.RepeatRects(s, out A, out B);
            int k = s.Sizes != null ? s.Sizes.Length
                : SizeSets.Roles(SizeSets.KindOf(s.Bond)).Length;
            var share = new double[k];
            foreach (var r in rep)
            {
                int role = r.Length > 4 ? (int)r[4] : 0;
                if (role >= 0 && role < k) share[role] += 1.0 / rep.Count;
            }
            return share;
        }

        /// <summary>Every cell's rect, in local coords, covering the box.</summary>
        private static System.Collections.Generic.IEnumerable<double[]> Rects(LaySpec s, double x0, double y0, double x1, double y1)
        {
            // Sets lay their repeat on a lattice and skip the bond-specific layouts below.
            if (s.IsSet)
            {
                foreach (var r in SetRects(s, x0, y0, x1, y1)) yield return r;
                yield break;
            }
            var m = LayPattern.Module(s);
            // Each rectangle is shrunk by h on all four sides, leaving EffGap between neighbours.
            // The loops run one module past the box on each side so that pieces straddling the box
            // edge are still produced.
            double A = m.A, B = m.B, h = s.EffGap / 2;
            // In a Basket bond, A by A squares alternate like a checkerboard. Squares of even
            // parity are split into k strips of height u stacked along y, and odd ones into k
            // strips of width u side by side along x.
            if (s.Bond == LayBond.Basket)
            {
                double u = m.U; int k = m.K;
                for (long r = (long)System.Math.Floor(x0 / A) - 1; r <= (long)System.Math.Ceiling(x1 / A) + 1; r++)
                    for (long c = (long)System.Math.Floor(y0 / A) - 1; c <= (long)System.Math.Ceiling(y1 / A) + 1; c++)
                    {
                        // C# % keeps the sign of the dividend, so adding 2 and taking % again
                        // gives 0 or 1 for negative indices too. For example, r + c = -3 gives -1,
                        // then 1, then 1.
                        if (((r + c) % 2 + 2) % 2 == 0)
                        {
                            for (int t = 0; t < k; t++)
                                yield return new[] { r * A + h, c * A + t * u + h, (r + 1) * A - h, c * A + (t + 1) * u - h };
                        }
                        else
                        {
                            for (int t = 0; t < k; t++)
                                yield return new[] { r * A + t * u + h, c * A + h, r * A + (t + 1) * u - h, (c + 1) * A - h };
                        }
                    }
                yield break;
            }
            // Every bond other than Basket, Stack and Run2 to Run4 uses this staircase layout.
            // Step rr sits at (rr*u, rr*u) along the diagonal and carries a horizontal piece k
            // units long plus a vertical piece k units tall. The pair repeats along x every 2k
            // units.
            if (s.Bond != LayBond.Stack && s.Bond != LayBond.Run2 && s.Bond != LayBond.Run3 && s.Bond != LayBond.Run4)
            {
                double u = m.U; int k = m.K;
                double off = u / 2.0;                 // a pair splits each piece at half a unit
                var pairs = s.Bond == LayBond.DHerring;
                // Rows start k + 1 steps below y0 because a vertical piece from step rr reaches up
                // to rr*u + k*u, so steps below the box can still reach into it.
                for (long rr = (long)System.Math.Floor(y0 / u) - (k + 1); rr <= (long)System.Math.Ceiling(y1 / u) + 1; rr++)
                {
                    // A group at index cc reaches right to px + (k+1)u, so it can touch the box
                    // only when cc is at least (x0 - rr*u - (k+1)u)/(2ku). For example, k = 2, u =
                    // 100, rr = 0 and x0 = 1000 give 1.75, which floors to 1 and then 0 after the
                    // one-step margin.
                    long first = (long)System.Math.Floor((x0 - rr * u - (k + 1) * u) / (2 * k * u)) - 1;
                    long last = (long)System.Math.Ceiling((x1 - rr * u) / (2 * k * u)) + 1;
                    for (long cc = first; cc <= last; cc++)
                    {
                        double px = rr * u + cc * 2 * k * u, py = rr * u;
                        // DHerring splits each piece in two at half a unit across its short side.
                        // Heads are split in y and legs in x, so each step yields four rectangles
                        // instead of two.
                        if (pairs)                                     // two heads + two legs
                        {
                            // These are the head halves: the lower one spans py to py + off and
                            // the upper one spans py + off to py + u, both running from px + u to
                            // px + (k+1)u.
                            yield return new[] { px + u + h, py + h, px + (k + 1) * u - h, py + off - h };
                            yield return new[] { px + u + h, py + off + h, px + (k + 1) * u - h, py + u - h };
                            // These are the leg halves: each is half a unit wide and k units tall,
                            // sitting side by side at px.
                            yield return new[] { px + h, py + h, px + off - h, py + k * u - h };
                            yield return new[] { px + off + h, py + h, px + u - h, py + k * u - h };
                        }
                        else
                        {
                            // The head runs along x from px + u for k units. The leg below fills
                            // the column at px, one unit wide and k units tall.
                            yield return new[] { px + u + h, py + h, px + (k + 1) * u - h, py + u - h };
                            yield return new[] { px + h, py + h, px + u - h, py + k * u - h };
                        }
                    }
                }
                yield break;
            }
            // Stack and Run bonds lay rows of A by B cells, and RunN shifts row r by ((-r mod N)
            // times A/N). For Run2 with A = 200, r = 0 gives 0 and r = 1 or r = -1 gives 100. For
            // Run3 with A = 300, r = 1 gives 200 and r = 2 gives 100. Stack has period 1 and so no
            // shift.
            int period = s.Bond == LayBond.Run2 ? 2 : s.Bond == LayBond.Run3 ? 3 : s.Bond == LayBond.Run4 ? 4 : 1;
            double shift = period > 1 ? A / period : 0.0;
            for (long r = (long)System.Math.Floor(y0 / B) - 1; r <= (long)System.Math.Ceiling(y1 / B) + 1; r++)
            {
                double off = shift > 0 ? ((-r % period + period) % period) * shift : 0.0;
                // The column range is taken after removing the row's offset, so a shifted row
                // still covers the box with one cell of margin at each end.
                for (long c = (long)System.Math.Floor((x0 - off) / A) - 1; c <= (long)System.Math.Ceiling((x1 - off) / A) + 1; c++)
                {
                    yield return new[] { c * A + off + h, r * B + h, (c + 1) * A + off - h, (r + 1) * B - h };
                }
            }
        }

        /// <summary>
        /// Set cells: the set's repeat (LayPattern.RepeatRects) laid on its lattice over the box,
        /// each rect inset by half the gap and carrying its role.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<double[]> SetRects(LaySpec s, double x0, double y0, double x1, double y1)
        {
            // RepeatRects returns the rectangles of one repeat, each as x0, y0, x1, y1 and an
            // optional role, relative to a lattice point, together with the lattice vectors A and
            // B in the local frame.
            LayPt A, B;
            var rep = LayPattern.RepeatRects(s, out A, out B);
            if (rep.Count == 0) yield break;
            double h = s.EffGap / 2;
            // This is the determinant of the lattice basis. When it is near zero, A and B are
            // parallel and span no lattice, so nothing is yielded.
            double det = A.X * B.Y - A.Y * B.X;
            if (System.Math.Abs(det) < 1e-9) yield break;
            // These are the bounds of the whole repeat relative to its lattice point. They are
            // used to find which lattice points can place any rectangle in the box.
            double rx0 = double.MaxValue, ry0 = double.MaxValue, rx1 = double.MinValue, ry1 = double.MinValue;
            foreach (var r in rep)
            {
                rx0 = System.Math.Min(rx0, r[0]); ry0 = System.Math.Min(ry0, r[1]);
                rx1 = System.Math.Max(rx1, r[2]); ry1 = System.Math.Max(ry1, r[3]);
            }
            // A repeat at origin o can reach the box only when o.x lies in [x0 - rx1, x1 - rx0]
            // and o.y lies in [y0 - ry1, y1 - ry0]. This gives a box of candidate origins.
            double ax = x0 - rx1, ay = y0 - ry1, bx = x1 - rx0, by = y1 - ry0;
            double i0 = double.MaxValue, i1 = double.MinValue, j0 = double.MaxValue, j1 = double.MinValue;
            // Each corner of the origin box is solved for lattice coordinates by Cramer's rule.
            // Since the map is linear, the min and max over the four corners bound i and j. For
            // example, A = (100,0), B = (0,50) and pt = (250,120) give det = 5000, i = 2.5 and j =
            // 2.4.
            foreach (var pt in new[] { new LayPt(ax, ay), new LayPt(bx, ay), new LayPt(bx, by), new LayPt(ax, by) })
            {
                double i = (pt.X * B.Y - pt.Y * B.X) / det, j = (A.X * pt.Y - A.Y * pt.X) / det;
                i0 = System.Math.Min(i0, i); i1 = System.Math.Max(i1, i);
                j0 = System.Math.Min(j0, j); j1 = System.Math.Max(j1, j);
            }
            // The loop widens the range by one step on each side to absorb the flooring and
            // ceiling of fractional coordinates.
            for (long i = (long)System.Math.Floor(i0) - 1; i <= (long)System.Math.Ceiling(i1) + 1; i++)
                for (long j = (long)System.Math.Floor(j0) - 1; j <= (long)System.Math.Ceiling(j1) + 1; j++)
                {
                    double ox = i * A.X + j * B.X, oy = i * A.Y + j * B.Y;
                    // The whole repeat is skipped when its bounding rectangle at this origin
                    // misses the box, which saves testing each of its rectangles.
                    if (ox + rx1 < x0 || ox + rx0 > x1 || oy + ry1 < y0 || oy + ry0 > y1) continue;
                    foreach (var r in rep)
                    {
                        double cx0 = ox + r[0], cy0 = oy + r[1], cx1 = ox + r[2], cy1 = oy + r[3];
                        // A rectangle that only touches the box edge is still yielded, because the
                        // tests are strict.
                        if (cx1 < x0 || cx0 > x1 || cy1 < y0 || cy0 > y1) continue;
                        // The inset by h is applied after placement, and the role goes in a fifth
                        // slot so TilesRoleEnum and RoleShares can read it. The slot is 0 when the
                        // repeat gave none.
                        yield return new[] { cx0 + h, cy0 + h, cx1 - h, cy1 - h,
                            r.Length > 4 ? r[4] : 0 };
                    }
                }
        }

        /// <summary>Total area in mm2, holes subtracted.</summary>
        public static double AreaMm2(System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops)
        {
            // Each loop's sign comes from how many other loops contain its first vertex: even
            // depth adds its area and odd depth subtracts it. For example, a 10 m² outline with a
            // 2 m² hole gives 10 - 2 = 8, and an island inside that hole would add again. Null
            // loops and loops with fewer than three points are skipped both as subjects and as
            // containers.
            if (loops == null) return 0;
            double total = 0;
            for (int i = 0; i < loops.Count; i++)
            {
                if (loops[i] == null || loops[i].Count < 3) continue;
                int depth = 0;
                for (int j = 0; j < loops.Count; j++)
                    if (j != i && loops[j] != null && loops[j].Count >= 3 && LayMath.Inside(loops[j], loops[i][0]))
                        depth++;
                double a = System.Math.Abs(LayMath.Area(loops[i]));
                total += ((depth & 1) == 0 ? 1 : -1) * a;
            }
            return total;
        }

        /// <summary>
        /// Returns false when s is null. Otherwise it is true when the count must come from area,
        /// or when the area estimate exceeds CountCap. AreaMm2 is evaluated only when
        /// CountsFromArea is false.
        /// </summary>
        public static bool OverCap(LaySpec s, System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops)
        {
            return s != null && (CountsFromArea(s) || EstimatePieces(s, AreaMm2(loops)) > CountCap);
        }

        /// <summary>
        /// True where the count must come from area over one tile rather than from the walk:
        /// only a drawn tile with no procedural look folds.
        /// </summary>
        public static bool CountsFromArea(LaySpec s)
        {
            // Returns true only for a named drawn tile whose definition is found and is not a
            // look. A missing definition returns false.
            if (s == null || string.IsNullOrEmpty(s.Drawn)) return false;
            var defn = DrawnTile.Find(s.Drawn);
            return defn != null && !defn.IsLook;
        }

        /// <summary>
        /// Gives an unrounded piece count from area by one of three rules. A drawn tile gives area
        /// over the tile's Cw by Ch times its pieces per tile. A set gives area over the lattice
        /// cell area |A × B| times the rectangles per repeat. A plain bond gives area over (L +
        /// gap)(W + gap). For example, L = 200, W = 100 and gap 4 give 21216 mm² per piece, so 1e6
        /// mm² gives about 47.1 pieces.
        /// </summary>
        public static double EstimatePieces(LaySpec s, double areaMm2)
        {
            if (CountsFromArea(s))
            {
                var folded = DrawnTile.For(s);
                // A drawn tile that failed to build, has no size, or has no piece list gives 0
                // rather than dividing by zero.
                if (folded == null || !folded.Ok || folded.Cw * folded.Ch <= 0 || folded.Pieces == null)
                    return 0;
                return (areaMm2 / (folded.Cw * folded.Ch)) * folded.Pieces.Count;
            }
            if (s.IsSet)
            {
                LayPt A2, B2;
                var rep = LayPattern.RepeatRects(s, out A2, out B2);
                double det = System.Math.Abs(A2.Cross(B2));
                // After Abs, det can only fail this test by being zero, which happens when the
                // lattice vectors are parallel.
                if (det <= 0) return 0;
                return (areaMm2 / det) * rep.Count;
            }
            double cw = s.L + s.EffGap, ch = s.W + s.EffGap;
            double cell = cw * ch;
            if (cell <= 0) return 0;
            return areaMm2 / cell;
        }

        /// <summary>
        /// Counts one outline with separate holes. Each hole's overlap with a tile is subtracted
        /// from the outline's overlap. This version does not use the grid shortcut or the stop
        /// check that CountLoops has. With keepTiles, the cut and sliver quads are also collected.
        /// </summary>
        public static LayCountResult Count(System.Collections.Generic.IList<LayPt> outer,
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> holes,
            LaySpec s, LayPlace place, bool keepTiles = false)
        {
            var r = new LayCountResult();
            if (keepTiles) { r.CutTiles = new System.Collections.Generic.List<LayPt[]>(); r.SliverTiles = new System.Collections.Generic.List<LayPt[]>(); }
            // A missing or degenerate outline still returns a result, with empty lists when
            // keepTiles was asked for.
            if (outer == null || outer.Count < 3) return r;

            double bx0, by0, bx1, by1;
            LayMath.Bounds(outer, out bx0, out by0, out bx1, out by1);
            var localBox = new[]
            {
                new LayPt(bx0, by0), new LayPt(bx1, by0),
                new LayPt(bx1, by1), new LayPt(bx0, by1),
            };
            double lx0 = double.MaxValue, ly0 = double.MaxValue, lx1 = double.MinValue, ly1 = double.MinValue;
            // The world bounding box's four corners are taken into the local frame and bounded
            // there. This gives a local box that covers the whole outline at any rotation, at the
            // cost of extra tiles at angles between the axes.
            foreach (var p in localBox)
            {
                var q = place.ToLocal(p);
                lx0 = System.Math.Min(lx0, q.X); ly0 = System.Math.Min(ly0, q.Y);
                lx1 = System.Math.Max(lx1, q.X); ly1 = System.Math.Max(ly1, q.Y);
            }

            var tiles = Tiles(s, lx0, ly0, lx1, ly1, place);
            bool haveHoles = holes != null && holes.Count > 0;

            foreach (var t in tiles)
            {
                double tx0, ty0, tx1, ty1;
                LayMath.Bounds(t, out tx0, out ty0, out tx1, out ty1);
                // This is a cheap rejection by world bounds before any clipping is done.
                if (tx1 < bx0 || tx0 > bx1 || ty1 < by0 || ty0 > by1) continue;

                // The outline is clipped to this tile. Its area is the tile's covered area before
                // holes are removed.
                var parts = LayMath.ClipConvex(outer, t);
                double area = parts.Count > 2 ? System.Math.Abs(LayMath.Area(parts)) : 0;
                System.Collections.Generic.List<System.Collections.Generic.List<LayPt>> kept = null;
                if (haveHoles)
                {
                    // When a hole overlaps the tile, kept is started with the outline's part and
                    // then each overlapping hole part is added. KeptWidth can then cut the hole
                    // out before it measures the width.
                    foreach (var h in holes)
                    {
                        var clipped = LayMath.ClipConvex(h, t);
                        if (clipped.Count <= 2) continue;
                        area -= System.Math.Abs(LayMath.Area(clipped));
                        if (kept == null)
                        {
                            kept = new System.Collections.Generic.List<System.Collections.Generic.List<LayPt>>();
                            kept.Add(parts);
                        }
                        kept.Add(clipped);
                    }
                }

                double tileArea = System.Math.Abs(LayMath.Area(t));
                if (tileArea <= 0) continue;
                // Below 0.4% coverage the tile is treated as not laid, and above 99.6% it counts
                // as full. For example, a 200 by 100 tile of 20000 mm² is dropped under 80 mm² and
                // counts full over 19920 mm².
                double frac = area / tileArea;
                if (frac < 0.004) continue;
                if (frac > 0.996) { r.Full++; continue; }

                double tw, th;
                // Widths are measured in the pattern's axes, and the kept fraction is the smaller
                // of the two axis ratios, capped at 1. For example, a 200 by 100 tile keeping 200
                // by 30 gives min(1, 0.3) = 0.3, which is below SliverWidth.
                Extent(t, place, out tw, out th);
                double kw, kh;
                if (parts.Count > 2) Extent(parts, place, out kw, out kh);
                else { kw = tw; kh = th; }
                double keptWidth = System.Math.Min(System.Math.Min(kw / tw, kh / th), 1.0);
                // A tile with a hole in it is measured on the union of its outline and hole parts,
                // not on the raw outline part's extent.
                double smallest = kept != null ? KeptWidth(t, place, kept, null) : keptWidth;

                // A piece is a sliver when either its kept width or its kept area fraction is too
                // small. Otherwise it is a cut piece. Smallest tracks the narrowest kept width
                // across every cut or sliver piece.
                if (smallest < SliverWidth || frac < SliverFace) { r.Slivers++; if (keepTiles) r.SliverTiles.Add(t); }
                else { r.Cut++; if (keepTiles) r.CutTiles.Add(t); }
                r.Smallest = System.Math.Min(r.Smallest, smallest);
            }
            return r;
        }

        /// <summary>
        /// Counts a floor given as loops, where nesting decides which are holes, and can add
        /// per-role tallies into byRole. A grid over the floor's bounds settles most tiles without
        /// clipping. The predicate captured from StopWhen can end the walk early, with Stopped set.
        /// </summary>
        public static LayCountResult CountLoops(
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops,
            LaySpec s, LayPlace place, bool keepTiles = false, LayCountResult[] byRole = null)
        {
            var r = new LayCountResult();
            if (keepTiles) { r.CutTiles = new System.Collections.Generic.List<LayPt[]>(); r.SliverTiles = new System.Collections.Generic.List<LayPt[]>(); }
            if (loops == null) return r;
            var use = new System.Collections.Generic.List<System.Collections.Generic.IList<LayPt>>();
            // Short and null loops are removed before nesting is worked out, so they neither count
            // as area nor contain others.
            foreach (var l in loops) if (l != null && l.Count >= 3) use.Add(l);
            if (use.Count == 0) return r;

            // signed by nesting depth, like AreaMm2: a hole subtracts
            var sign = new int[use.Count];
            // When no loop is a hole, no copies of clipped parts are made for KeptWidth.
            bool anyHole = false;
            for (int i = 0; i < use.Count; i++)
            {
                int depth = 0;
                for (int j = 0; j < use.Count; j++)
                    if (j != i && LayMath.Inside(use[j], use[i][0])) depth++;
                sign[i] = (depth & 1) == 0 ? 1 : -1;
                if (sign[i] < 0) anyHole = true;
            }
            var keptPts = new System.Collections.Generic.List<LayPt>();
            foreach (var l in use) keptPts.AddRange(l);

            double bx0, by0, bx1, by1;
            // These are the bounds of every loop point, which is the world box that the grid and
            // the tile rejection are built on.
            LayMath.Bounds(keptPts, out bx0, out by0, out bx1, out by1);
            var localBox = new[]
            {
                new LayPt(bx0, by0), new LayPt(bx1, by0),
                new LayPt(bx1, by1), new LayPt(bx0, by1),
            };
            double lx0 = double.MaxValue, ly0 = double.MaxValue, lx1 = double.MinValue, ly1 = double.MinValue;
            foreach (var p in localBox)
            {
                var q = place.ToLocal(p);
                lx0 = System.Math.Min(lx0, q.X); ly0 = System.Math.Min(ly0, q.Y);
                lx1 = System.Math.Max(lx1, q.X); ly1 = System.Math.Max(ly1, q.Y);
            }

            // Each loop's world bounds are kept so that the clip loop can skip loops far from a
            // tile.
            var bb = new double[use.Count][];
            for (int k = 0; k < use.Count; k++)
            {
                double a, b, c, d;
                LayMath.Bounds(use[k], out a, out b, out c, out d);
                bb[k] = new[] { a, b, c, d };
            }

            // Inside/outside decided once per grid cell, with cells about twice the module: a tile
            // whose cells no loop edge crosses is classified without clipping it against every loop.
            double module = LayPattern.Module(s).A;
            // The cell edge is twice the largest of the module's A, B and the piece length, with
            // at least 1e-6. Each axis is capped at 512 cells. For example, a 10000 by 4000 mm
            // floor with A = 200, B = 100 and L = 200 gets 400 mm cells and a 25 by 10 grid. A
            // floor over 204800 mm across would hit the cap and get wider cells.
            double cell = System.Math.Max(1e-6, 2.0 * System.Math.Max(
                System.Math.Max(module, LayPattern.Module(s).B), s.L));
            int gx = (int)System.Math.Max(1, System.Math.Min(512, System.Math.Ceiling((bx1 - bx0) / cell)));
            int gy = (int)System.Math.Max(1, System.Math.Min(512, System.Math.Ceiling((by1 - by0) / cell)));
            // These are the actual cell sizes once the count has been rounded up. The floor at
            // 1e-9 keeps the divisions defined when the box has zero width or height.
            double cw = System.Math.Max(1e-9, (bx1 - bx0) / gx);
            double chh = System.Math.Max(1e-9, (by1 - by0) / gy);
            // Each edge marks every cell its bounding box spans, plus one cell all round. This
            // flags every cell the edge runs through or near, erring towards more cells.
            var nearEdge = new bool[gx * gy];
            foreach (var lp in use)
            {
                for (int i = 0; i < lp.Count; i++)
                {
                    var a = lp[i]; var b2 = lp[(i + 1) % lp.Count];
                    int gx0 = Clamp((int)System.Math.Floor((System.Math.Min(a.X, b2.X) - bx0) / cw) - 1, 0, gx - 1);
                    int gx1 = Clamp((int)System.Math.Floor((System.Math.Max(a.X, b2.X) - bx0) / cw) + 1, 0, gx - 1);
                    int gy0 = Clamp((int)System.Math.Floor((System.Math.Min(a.Y, b2.Y) - by0) / chh) - 1, 0, gy - 1);
                    int gy1 = Clamp((int)System.Math.Floor((System.Math.Max(a.Y, b2.Y) - by0) / chh) + 1, 0, gy - 1);
                    for (int j = gy0; j <= gy1; j++)
                        for (int x = gx0; x <= gx1; x++) nearEdge[j * gx + x] = true;
                }
            }
            // the cell's centre, tested in full: a cell no edge crosses is entirely inside or outside
            // every loop, so its centre classifies all of it
            var cellIn = new sbyte[gx * gy];
            // Caches each cell's state in cellIn: 0 for unknown, 1 for kept and -1 for not kept. A
            // cell is kept when its centre lies inside an odd number of loops, which is the same
            // parity rule as the signs. It is called only for cells with no edge nearby.
            System.Func<int, bool> keptAt = idx =>
            {
                if (cellIn[idx] == 0)
                {
                    var c = new LayPt(bx0 + ((idx % gx) + 0.5) * cw, by0 + ((idx / gx) + 0.5) * chh);
                    int cnt = 0;
                    foreach (var lp in use) if (LayMath.Inside(lp, c)) cnt++;
                    cellIn[idx] = (sbyte)((cnt & 1) == 1 ? 1 : -1);
                }
                return cellIn[idx] == 1;
            };

            // The predicate is read once here so that the whole walk uses the same one.
            var stop = _stop;
            int sq = 0;
            foreach (var entry in TilesRoleEnum(s, lx0, ly0, lx1, ly1, place))
            {
                var t = entry.Key;
                // Without byRole, or when the role falls outside it, roleCount is null and the
                // piece counts only in the total.
                LayCountResult roleCount = byRole != null && entry.Value >= 0 && entry.Value < byRole.Length
                    ? byRole[entry.Value] : null;
                // Every tile drawn from the enumerator, including ones rejected just below,
                // advances sq. The predicate is asked on every 4096th. On stop, the partial totals
                // come back with Stopped set, and byRole keeps the tallies made so far.
                if (stop != null && (++sq & 4095) == 0 && stop()) { r.Stopped = true; return r; }
                double tx0, ty0, tx1, ty1;
                LayMath.Bounds(t, out tx0, out ty0, out tx1, out ty1);
                if (tx1 < bx0 || tx0 > bx1 || ty1 < by0 || ty0 > by1) continue;

                // classify by the grid: every cell this tile covers, which must all agree before they
                // are trusted. A covered cell an edge crosses sends the tile to the clip below, so
                // only a tile standing wholly off or wholly inside skips it.
                int c0 = Clamp((int)System.Math.Floor((tx0 - bx0) / cw), 0, gx - 1);
                // Indices are clamped into the grid, so a tile reaching past the floor box is
                // judged by the edge cells only. The interior test below keeps such a tile from
                // counting as full on the grid alone.
                int c1 = Clamp((int)System.Math.Floor((tx1 - bx0) / cw), 0, gx - 1);
                int r0 = Clamp((int)System.Math.Floor((ty0 - by0) / chh), 0, gy - 1);
                int r1 = Clamp((int)System.Math.Floor((ty1 - by0) / chh), 0, gy - 1);
                bool hit = false, allIn = true, allOut = true;
                // Once a near-edge cell is found, both loops stop, the outer one through its !hit
                // condition. The tile then goes to clipping.
                for (int j = r0; j <= r1 && !hit; j++)
                    for (int x = c0; x <= c1; x++)
                    {
                        int idx = j * gx + x;
                        if (nearEdge[idx]) { hit = true; break; }
                        if (keptAt(idx)) allOut = false; else allIn = false;
                    }
                // True only when the tile's bounds lie within the floor's bounding box, so no part
                // of it is outside the cells that were checked.
                bool interior = tx0 >= bx0 && tx1 <= bx1 && ty0 >= by0 && ty1 <= by1;

                // If every covered cell is clear of edges and not kept, the tile lies wholly off
                // the floor.
                if (!hit && allOut) continue;
                if (!hit && allIn && interior) { r.Full++; if (roleCount != null) roleCount.Full++; continue; }

                double area = 0;
                System.Collections.Generic.List<LayPt> keep = null;
                System.Collections.Generic.List<System.Collections.Generic.List<LayPt>> kept = null;
                bool needKept = false;
                // Loops whose bounds miss the tile are skipped. Outer loops add their clipped area
                // and holes subtract theirs.
                for (int i = 0; i < use.Count; i++)
                {
                    var b = bb[i];
                    if (tx1 < b[0] || tx0 > b[2] || ty1 < b[1] || ty0 > b[3]) continue;
                    var parts = LayMath.ClipConvex(use[i], t);
                    if (parts.Count < 3) continue;
                    double a = System.Math.Abs(LayMath.Area(parts));
                    area += sign[i] * a;
                    if (anyHole)
                    {
                        if (kept == null) kept = new System.Collections.Generic.List<System.Collections.Generic.List<LayPt>>();
                        // Parts is copied because keep may be this same list, and keep.AddRange
                        // later appends to it. The copy in kept stays one clipped polygon.
                        kept.Add(new System.Collections.Generic.List<LayPt>(parts));
                        if (sign[i] < 0) needKept = true;
                    }
                    // Keep only gathers points from the positive parts for Extent, which uses only
                    // their min and max, so mixing several polygons' points is fine here.
                    if (sign[i] > 0) { if (keep == null) keep = parts; else keep.AddRange(parts); }
                }
                double tileArea = System.Math.Abs(LayMath.Area(t));
                if (tileArea <= 0) continue;
                double frac = area / tileArea;
                if (frac < 0.004) continue;
                if (frac > 0.996) { r.Full++; if (roleCount != null) roleCount.Full++; continue; }

                double tw, th;
                Extent(t, place, out tw, out th);
                double kw, kh;
                if (keep != null) Extent(keep, place, out kw, out kh);
                else { kw = tw; kh = th; }
                double keptWidth = System.Math.Min(System.Math.Min(kw / tw, kh / th), 1.0);
                // The union through KeptWidth is used only when a hole touched this tile.
                // Otherwise the bounding extent of the positive parts is the kept width.
                double smallest = needKept ? KeptWidth(t, place, kept, null) : keptWidth;

                if (smallest < SliverWidth || frac < SliverFace)
                { r.Slivers++; if (roleCount != null) roleCount.Slivers++; if (keepTiles) r.SliverTiles.Add(t); }
                else
                { r.Cut++; if (roleCount != null) roleCount.Cut++; if (keepTiles) r.CutTiles.Add(t); }
                r.Smallest = System.Math.Min(r.Smallest, smallest);
                if (roleCount != null) roleCount.Smallest = System.Math.Min(roleCount.Smallest, smallest);
            }
            return r;
        }

        /// <summary>
        /// CountLoops's grid, telling which area each piece falls in -- the floor as one rather than
        /// each area separately. Entry 0 is the whole floor, entry 1 + i is area i.
        /// </summary>
        public static LayCountResult[] CountFloor(
            System.Collections.Generic.IList<System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>>> areas,
            LaySpec s, LayPlace place)
        {
            // Entry 0 is the whole floor and entry 1 + i is area i. Every entry comes back
            // allocated even when the input is empty or s is null.
            int n = areas == null ? 0 : areas.Count;
            var res = new LayCountResult[n + 1];
            for (int k = 0; k <= n; k++) res[k] = new LayCountResult();
            if (n == 0 || s == null) return res;

            var use = new System.Collections.Generic.List<System.Collections.Generic.IList<LayPt>>();
            // which area each loop belongs to, and its sign by nesting depth within that area
            var own = new System.Collections.Generic.List<int>();
            // A loop's sign counts only loops of its own area, so one area's outline lying inside
            // another's does not make it a hole.
            var sign = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++)
            {
                // A null area list contributes no loops, but its index stays reserved so result
                // slots still line up with areas.
                var list = areas[i]; if (list == null) continue;
                for (int k = 0; k < list.Count; k++)
                {
                    var l = list[k];
                    if (l == null || l.Count < 3) continue;
                    int depth = 0;
                    for (int j = 0; j < list.Count; j++)
                        if (j != k && list[j] != null && list[j].Count >= 3 && LayMath.Inside(list[j], l[0])) depth++;
                    use.Add(l); own.Add(i); sign.Add((depth & 1) == 0 ? 1 : -1);
                }
            }
            if (use.Count == 0) return res;
            // When no area has a hole, no clipped parts are collected for KeptWidth.
            bool anyHole = sign.Contains(-1);
            var keptPts = new System.Collections.Generic.List<LayPt>();
            foreach (var l in use) keptPts.AddRange(l);

            double bx0, by0, bx1, by1;
            LayMath.Bounds(keptPts, out bx0, out by0, out bx1, out by1);
            var localBox = new[] { new LayPt(bx0, by0), new LayPt(bx1, by0), new LayPt(bx1, by1), new LayPt(bx0, by1) };
            double lx0 = double.MaxValue, ly0 = double.MaxValue, lx1 = double.MinValue, ly1 = double.MinValue;
            foreach (var p in localBox)
            {
                var q = place.ToLocal(p);
                lx0 = System.Math.Min(lx0, q.X); ly0 = System.Math.Min(ly0, q.Y);
                lx1 = System.Math.Max(lx1, q.X); ly1 = System.Math.Max(ly1, q.Y);
            }
            var bb = new double[use.Count][];
            for (int k = 0; k < use.Count; k++) { double a, b, c, d; LayMath.Bounds(use[k], out a, out b, out c, out d); bb[k] = new[] { a, b, c, d }; }

            // which area (or -1 for none) holds a point
            System.Func<LayPt, int> areaAt = p =>
            {
                // Returns the first area, in index order, whose own loops contain p an odd number
                // of times. Where areas overlap, the lower index wins. It returns -1 when no area
                // holds p.
                for (int a = 0; a < n; a++)
                {
                    int depth = 0;
                    for (int k = 0; k < use.Count; k++)
                        if (own[k] == a && LayMath.Inside(use[k], p)) depth++;
                    if ((depth & 1) == 1) return a;
                }
                return -1;
            };

            double module = LayPattern.Module(s).A;
            // The grid is sized and marked exactly as in CountLoops: cells are twice the largest
            // of A, B and L, each axis is capped at 512, and each edge flags its span plus one
            // cell.
            double cell = System.Math.Max(1e-6, 2.0 * System.Math.Max(System.Math.Max(module, LayPattern.Module(s).B), s.L));
            int gx = (int)System.Math.Max(1, System.Math.Min(512, System.Math.Ceiling((bx1 - bx0) / cell)));
            int gy = (int)System.Math.Max(1, System.Math.Min(512, System.Math.Ceiling((by1 - by0) / cell)));
            double cw = System.Math.Max(1e-9, (bx1 - bx0) / gx);
            double chh = System.Math.Max(1e-9, (by1 - by0) / gy);
            var nearEdge = new bool[gx * gy];
            foreach (var lp in use)
            {
                for (int i = 0; i < lp.Count; i++)
                {
                    var a = lp[i]; var b2 = lp[(i + 1) % lp.Count];
                    int gx0 = Clamp((int)System.Math.Floor((System.Math.Min(a.X, b2.X) - bx0) / cw) - 1, 0, gx - 1);
                    int gx1 = Clamp((int)System.Math.Floor((System.Math.Max(a.X, b2.X) - bx0) / cw) + 1, 0, gx - 1);
                    int gy0 = Clamp((int)System.Math.Floor((System.Math.Min(a.Y, b2.Y) - by0) / chh) - 1, 0, gy - 1);
                    int gy1 = Clamp((int)System.Math.Floor((System.Math.Max(a.Y, b2.Y) - by0) / chh) + 1, 0, gy - 1);
                    for (int j = gy0; j <= gy1; j++) for (int x = gx0; x <= gx1; x++) nearEdge[j * gx + x] = true;
                }
            }
            int[] cellArea = new int[gx * gy];   // -1 none, 0 unknown, else area+1
            // Resolves a cell's area from its centre the first time the cell is asked for, then
            // reads the cached value. It is called only for cells with no edge near them.
            System.Func<int, int> whereAt = idx =>
            {
                if (cellArea[idx] == 0)
                {
                    var c = new LayPt(bx0 + ((idx % gx) + 0.5) * cw, by0 + ((idx / gx) + 0.5) * chh);
                    int a = areaAt(c);
                    cellArea[idx] = a < 0 ? -1 : a + 1;
                }
                return cellArea[idx] >= 0 ? cellArea[idx] - 1 : -1;
            };

            var stop = _stop;
            int sq = 0;
            // This array is reused for every tile and cleared before each clip pass, so it holds
            // only the current tile's per-area net area.
            var asum = new double[n];   // area each area caught in this tile
            foreach (var t in TilesEnum(s, lx0, ly0, lx1, ly1, place))
            {
                // On stop, every entry is marked Stopped, including entry 0 and the area entries,
                // and the partial tallies are returned.
                if (stop != null && (++sq & 4095) == 0 && stop())
                { foreach (var rc in res) rc.Stopped = true; return res; }
                double tx0, ty0, tx1, ty1;
                LayMath.Bounds(t, out tx0, out ty0, out tx1, out ty1);
                if (tx1 < bx0 || tx0 > bx1 || ty1 < by0 || ty0 > by1) continue;
                int c0 = Clamp((int)System.Math.Floor((tx0 - bx0) / cw), 0, gx - 1);
                int c1 = Clamp((int)System.Math.Floor((tx1 - bx0) / cw), 0, gx - 1);
                int r0 = Clamp((int)System.Math.Floor((ty0 - by0) / chh), 0, gy - 1);
                int r1 = Clamp((int)System.Math.Floor((ty1 - by0) / chh), 0, gy - 1);
                bool hit = false, allOut = true;
                int one = -2;   // -2 unknown, -3 mixed, else an area
                for (int j = r0; j <= r1 && !hit; j++)
                    for (int x = c0; x <= c1; x++)
                    {
                        int idx = j * gx + x;
                        if (nearEdge[idx]) { hit = true; break; }
                        int w = whereAt(idx);
                        // The first kept cell sets one to its area. A later cell in another area,
                        // or any cell outside every area, makes it mixed (-3).
                        if (w >= 0) { allOut = false; one = one == -2 ? w : (one == w ? w : -3); }
                        else one = -3;
                    }
                bool interior = tx0 >= bx0 && tx1 <= bx1 && ty0 >= by0 && ty1 <= by1;
                if (!hit && allOut) continue;
                // A tile counts full on the grid alone only when all of its cells lie in a single
                // area and it sits inside the floor box.
                if (!hit && one >= 0 && interior) { res[0].Full++; res[1 + one].Full++; continue; }

                System.Array.Clear(asum, 0, n);
                double area = 0;
                System.Collections.Generic.List<LayPt> keep = null;
                System.Collections.Generic.List<System.Collections.Generic.List<LayPt>> kept = null;
                System.Collections.Generic.List<int> keptGrp = null;
                bool needKept = false;
                for (int i = 0; i < use.Count; i++)
                {
                    var b = bb[i];
                    if (tx1 < b[0] || tx0 > b[2] || ty1 < b[1] || ty0 > b[3]) continue;
                    var parts = LayMath.ClipConvex(use[i], t);
                    if (parts.Count < 3) continue;
                    double a = System.Math.Abs(LayMath.Area(parts));
                    area += sign[i] * a;
                    // Each area gets its own signed clip area, so a hole reduces only the area
                    // that owns it.
                    asum[own[i]] += sign[i] * a;
                    if (anyHole)
                    {
                        if (kept == null) { kept = new System.Collections.Generic.List<System.Collections.Generic.List<LayPt>>(); keptGrp = new System.Collections.Generic.List<int>(); }
                        kept.Add(new System.Collections.Generic.List<LayPt>(parts));
                        // The owning area is recorded with each part, so KeptWidth unions each
                        // area's parts on their own before merging the areas.
                        keptGrp.Add(own[i]);
                        if (sign[i] < 0) needKept = true;
                    }
                    if (sign[i] > 0) { if (keep == null) keep = parts; else keep.AddRange(parts); }
                }
                double tileArea = System.Math.Abs(LayMath.Area(t));
                if (tileArea <= 0) continue;
                double frac = area / tileArea;
                if (frac < 0.004) continue;
                // the area the piece lay on most
                int z = 0;
                // The piece goes to the area with the largest net clipped area, with ties going to
                // the lower index. For example, asum = [30, 70] gives z = 1. If no area's sum
                // exceeds area 0's, z stays 0.
                for (int k = 1; k < n; k++) if (asum[k] > asum[z]) z = k;
                if (frac > 0.996) { res[0].Full++; res[1 + z].Full++; continue; }
                double tw, th;
                Extent(t, place, out tw, out th);
                double gw, gh;
                if (keep != null) Extent(keep, place, out gw, out gh);
                else { gw = tw; gh = th; }
                double keptWidth = System.Math.Min(System.Math.Min(gw / tw, gh / th), 1.0);
                double smallest = needKept ? KeptWidth(t, place, kept, keptGrp) : keptWidth;
                bool thin = smallest < SliverWidth || frac < SliverFace;
                // Each piece is tallied twice, once for the whole floor and once for its area,
                // with the same sliver test as CountLoops.
                foreach (var rc in new[] { res[0], res[1 + z] })
                {
                    if (thin) rc.Slivers++; else rc.Cut++;
                    rc.Smallest = System.Math.Min(rc.Smallest, smallest);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns all the pieces that would be laid on the lines found in <paramref name="loops"/>.
        ///
        /// Pieces are classified by their narrowest remaining width:
        /// - <see cref="SliverWidth"/>
        /// - <see cref="SliverFace"/>
        ///
        /// The returned list contains the pieces classified for all the lines.
        /// </summary>
        /// <param name="loops">The lines to map</param>
        /// <param name="s">The specification</param>
        /// <param name="place">Where the specification is placed</param>
        /// <returns>The pieces that are laid on the lines in <paramref name="loops"/></returns>
        public static System.Collections.Generic.List<Piece> Classify(
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops,
            LaySpec s, LayPlace place)
        {
            // Lists one Piece for each laid tile, in the enumerator's order, carrying its world
            // quad, its role and Kind 1 (full), 2 (cut) or 3 (sliver). Unlike CountLoops, it has
            // no grid shortcut and no stop check. Tiles under 0.4% coverage are left out entirely.
            var result = new System.Collections.Generic.List<Piece>();
            if (loops == null)
            {
                return result;
            }

            var use = new System.Collections.Generic.List<System.Collections.Generic.IList<LayPt>>();
            foreach (var l in loops) if (l != null && l.Count >= 3) use.Add(l);
            if (use.Count == 0) return result;

            // Nesting and signs follow the same rule as CountLoops: an odd depth among the kept
            // loops marks a hole.
            var sign = new int[use.Count];
            bool anyHole = false;
            for (int i = 0; i < use.Count; i++)
            {
                int depth = 0;
                for (int j = 0; j < use.Count; j++)
                    if (j != i && LayMath.Inside(use[j], use[i][0])) depth++;
                sign[i] = (depth & 1) == 0 ? 1 : -1;
                if (sign[i] < 0) anyHole = true;
            }
            var keptPts = new System.Collections.Generic.List<LayPt>();
            foreach (var l in use) keptPts.AddRange(l);

            double bx0, by0, bx1, by1;
            LayMath.Bounds(keptPts, out bx0, out by0, out bx1, out by1);
            var localBox = new[]
            {
                new LayPt(bx0, by0), new LayPt(bx1, by0),
                new LayPt(bx1, by1), new LayPt(bx0, by1),
            };
            // The local box is built the same way as in the other counters, by bounding the world
            // box's corners after mapping them through place.ToLocal.
            double lx0 = double.MaxValue, ly0 = double.MaxValue, lx1 = double.MinValue, ly1 = double.MinValue;
            foreach (var p in localBox)
            {
                var q = place.ToLocal(p);
                lx0 = System.Math.Min(lx0, q.X); ly0 = System.Math.Min(ly0, q.Y);
                lx1 = System.Math.Max(lx1, q.X); ly1 = System.Math.Max(ly1, q.Y);
            }

            var bb = new double[use.Count][];
            for (int k = 0; k < use.Count; k++)
            {
                double a, b, c, d;
                LayMath.Bounds(use[k], out a, out b, out c, out d);
                bb[k] = new[] { a, b, c, d };
            }

            foreach (var entry in TilesRoleEnum(s, lx0, ly0, lx1, ly1, place))
            {
                var t = entry.Key;

                double tx0, ty0, tx1, ty1;
                LayMath.Bounds(t, out tx0, out ty0, out tx1, out ty1);
                if (tx1 < bx0 || tx0 > bx1 || ty1 < by0 || ty0 > by1)
                {
                    continue;
                }


                double area = 0;
                System.Collections.Generic.List<LayPt> keep = null;
                System.Collections.Generic.List<System.Collections.Generic.List<LayPt>> kept = null;
                bool needKept = false;
                for (int i = 0; i < use.Count; i++)
                {
                    var b = bb[i];
                    if (tx1 < b[0] || tx0 > b[2] || ty1 < b[1] || ty0 > b[3])
                    {
                        continue;
                    }

                    var parts = LayMath.ClipConvex(use[i], t);
                    if (parts.Count < 3) continue;
                    double a = System.Math.Abs(LayMath.Area(parts));
                    area += sign[i] * a;
                    if (anyHole)
                    {
                        if (kept == null) kept = new System.Collections.Generic.List<System.Collections.Generic.List<LayPt>>();
                        // This copy keeps the polygon intact when keep, which may be this same
                        // list, grows through AddRange below.
                        kept.Add(new System.Collections.Generic.List<LayPt>(parts));
                        if (sign[i] < 0) needKept = true;
                    }
                    if (sign[i] > 0) { if (keep == null) keep = parts; else keep.AddRange(parts); }
                }

                double tileArea = System.Math.Abs(LayMath.Area(t));
                if (tileArea <= 0) continue;
                double frac = area / tileArea;
                if (frac < 0.004)
                {
                    continue;
                }
                else if (frac > 0.996)
                {
                    // Nearly whole tiles skip the width test and are listed as full.
                    result.Add(
                        new Piece
                        {
                            Tile = t,
                            Kind = 1,
                            Role = entry.Value,
                        }
                    );
                    continue;
                }

                double tw, th;
                Extent(t, place, out tw, out th);
                double kw, kh;
                if (keep != null) Extent(keep, place, out kw, out kh);
                else { kw = tw; kh = th; }
                double keptWidth = System.Math.Min(System.Math.Min(kw / tw, kh / th), 1.0);
                // The width rule matches CountLoops, so a given tile is counted as a sliver by
                // CountLoops exactly when it is listed as a sliver here.
                double smallest = needKept ? KeptWidth(t, place, kept, null) : keptWidth;

                result.Add(
                    new Piece
                    {
                        Tile = t,
                        Role = entry.Value,
                        Kind = smallest < SliverWidth || frac < SliverFace ? 3 : 2
                    }
                );
            }

            return result;
        }

        /// <summary>
        /// Used to keep grid indices computed from coordinates at or beyond the box bounds inside
        /// 0..gx-1 or 0..gy-1.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>Narrowest extent of the kept points as a fraction of the tile's own, at most 1;
        /// 0 when nothing is kept.</summary>
        public static double WidthRatio(System.Collections.Generic.IList<LayPt> keptPts, System.Collections.Generic.IList<LayPt> tile, LayPlace place)
        {
            // An empty set of kept points gives 0, the narrowest possible. Otherwise the smaller
            // of the width and height ratios is returned, capped at 1.
            if (keptPts == null || keptPts.Count == 0) return 0;
            double tw, th; Extent(tile, place, out tw, out th);
            double kw, kh; Extent(keptPts, place, out kw, out kh);
            return System.Math.Min(System.Math.Min(kw / tw, kh / th), 1.0);
        }

        /// <summary>
        /// Narrowest width of the union of the kept parts, as a fraction of the tile. Parts are
        /// unioned within each of <paramref name="groups"/> first, then the groups together.
        /// </summary>
        private static double KeptWidth(System.Collections.Generic.IList<LayPt> tile, LayPlace place,
            System.Collections.Generic.List<System.Collections.Generic.List<LayPt>> clips,
            System.Collections.Generic.List<int> groups)
        {
            // Parts are bucketed by group, with every part in group 0 when groups is null. Each
            // bucket is unioned with EvenOdd, so a hole part overlapping an outline part covers
            // its region twice and drops out. The buckets are then merged with NonZero, so
            // overlapping areas add rather than cancel.
            var regions = new System.Collections.Generic.Dictionary<int, Clipper2Lib.PathsD>();
            for (int i = 0; i < clips.Count; i++)
            {
                int g = groups != null && i < groups.Count ? groups[i] : 0;
                Clipper2Lib.PathsD paths;
                if (!regions.TryGetValue(g, out paths)) regions[g] = paths = new Clipper2Lib.PathsD();
                var path = new Clipper2Lib.PathD();
                foreach (var q in clips[i]) path.Add(new Clipper2Lib.PointD(q.X, q.Y));
                paths.Add(path);
            }
            var unioned = new Clipper2Lib.PathsD();
            foreach (var paths in regions.Values)
                unioned.AddRange(Clipper2Lib.Clipper.Union(paths, null, Clipper2Lib.FillRule.EvenOdd, 3));
            // With a single group there is nothing to merge, so its even-odd union is used as is.
            var union = regions.Count > 1 ? Clipper2Lib.Clipper.Union(unioned, null, Clipper2Lib.FillRule.NonZero, 3) : unioned;
            var pts = new System.Collections.Generic.List<LayPt>();
            // Only the vertices of the resulting polygons are measured, and their extent is what
            // the width ratio is taken from.
            foreach (var path in union) foreach (var q in path) pts.Add(new LayPt(q.x, q.y));
            return WidthRatio(pts, tile, place);
        }

        /// <summary>Width and height of a set of points, in the pattern's own axes.</summary>
        private static void Extent(System.Collections.Generic.IList<LayPt> pts, LayPlace place,
            out double w, out double h)
        {
            // Each point is rotated by minus the placement angle, giving coordinates along the
            // pattern's x and y axes.
            double u = place.AngleDeg * System.Math.PI / 180.0;
            double c = System.Math.Cos(u), sn = System.Math.Sin(u);
            double a0 = double.MaxValue, b0 = double.MaxValue, a1 = double.MinValue, b1 = double.MinValue;
            foreach (var p in pts)
            {
                double a = p.X * c + p.Y * sn, b = -p.X * sn + p.Y * c;
                a0 = System.Math.Min(a0, a); a1 = System.Math.Max(a1, a);
                b0 = System.Math.Min(b0, b); b1 = System.Math.Max(b1, b);
            }
            // Both results are floored at 1e-9, so width ratios never divide by zero. With no
            // points, MinValue minus MaxValue overflows to negative infinity, and the floor turns
            // that into 1e-9.
            w = System.Math.Max(a1 - a0, 1e-9);
            h = System.Math.Max(b1 - b0, 1e-9);
        }

        /// <summary>Keep the bond's angle, slide its phase for the fewest cuts. Does not hunt for
        /// a rotation: the given rotation is taken as it is.</summary>
        public static LayCount.SolveResult Solve(System.Collections.Generic.IList<LayPt> outer,
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> holes,
            LaySpec s, LayPlace start, int n = 8)
        {
            // The origin steps through n by n phases within one module: A/n along the pattern's x
            // axis and B/n along its y axis, both in world directions. For example, n = 8 and A =
            // 200 give 25 mm steps. Each phase is a full Count, so the work grows with n².
            var m = LayPattern.Module(s);
            double u = start.AngleDeg * System.Math.PI / 180.0;
            var ex = new LayPt(System.Math.Cos(u), System.Math.Sin(u));
            var ey = new LayPt(-System.Math.Sin(u), System.Math.Cos(u));
            var result = new LayCount.SolveResult { N = n };
            double best = double.MinValue;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    var origin = start.O + ex * (m.A * i / n) + ey * (m.B * j / n);
                    var place = new LayPlace(origin, start.AngleDeg);
                    var got = LayCount.Count(outer, holes, s, place);
                    // Phase (0, 0) is the starting placement itself, so its count is kept for
                    // comparison with the best.
                    if (i == 0 && j == 0) result.StartCount = got;
                    double score = Score(got);
                    // A strict comparison keeps the first phase reached in scan order, j then i,
                    // among equal scores.
                    if (score > best) { best = score; result.Best = place; result.BestCount = got; }
                }
            return result;
        }

        public static LayCount.SolveResult SolveLoops(
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops,
            LaySpec s, LayPlace start, int n = 8)
        {
            var m = LayPattern.Module(s);
            double u = start.AngleDeg * System.Math.PI / 180.0;
            var ex = new LayPt(System.Math.Cos(u), System.Math.Sin(u));
            var ey = new LayPt(-System.Math.Sin(u), System.Math.Cos(u));
            var result = new LayCount.SolveResult { N = n };
            double best = double.MinValue;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    var place = new LayPlace(start.O + ex * (m.A * i / n) + ey * (m.B * j / n), start.AngleDeg);
                    var r = LayCount.CountLoops(loops, s, place);
                    // On a stop, the search returns at once. Best is set to the start only when
                    // the stop came on the first phase. Otherwise Best and BestCount hold the best
                    // phase found so far.
                    if (r.Stopped) { if (i == 0 && j == 0) result.Best = place; result.Stopped = true; return result; }
                    if (i == 0 && j == 0) result.StartCount = r;
                    double score = Score(r);
                    if (score > best) { best = score; result.Best = place; result.BestCount = r; }
                }
            return result;
        }

        /// <summary>A sliver is a flaw, so it outweighs any count of pieces; next comes the narrowest
        /// kept width, and the number of cut pieces weighs least. Shared by both solvers.</summary>
        public static double Score(LayCountResult c)
        {
            // Slivers dominate because each one costs 1000. The narrowest kept width, weighted by
            // 100, comes next, and each cut piece costs 0.01. A floor with no cut pieces treats
            // its width as 1. For example, 10 cut pieces, no slivers and a smallest width of 0.5
            // score 50 - 0.1 = 49.9. Adding one sliver of width 0.2 drops the score to -1000 + 20
            // - 0.11.
            return -c.Slivers * 1000 + (c.Cut + c.Slivers > 0 ? c.Smallest : 1.0) * 100
                - (c.Cut + c.Slivers) * 0.01;
        }

        /// <summary>
        /// Returns the index of the vertex that starts the longest edge. The edge from the last
        /// vertex back to the first is included. Among equal lengths the first wins, and an empty
        /// outline returns 0.
        /// </summary>
        public static int LongestEdge(System.Collections.Generic.IList<LayPt> outer)
        {
            int best = 0; double bestLen = -1;
            for (int i = 0; i < outer.Count; i++)
            {
                double len = (outer[(i + 1) % outer.Count] - outer[i]).Length;
                if (len > bestLen) { bestLen = len; best = i; }
            }
            return best;
        }

        public static LayPlace KeepOn(
            System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops,
            LaySpec s, LayPlace p)
        {
            // an origin already on the area stays; otherwise it moves by whole lattice steps
            // towards the largest loop
            if (loops == null || loops.Count == 0 || s == null) return p;
            // OnArea counts a point within 0.5 of any loop edge as on the area, so an origin lying
            // on a boundary stays where it is.
            if (OnArea(loops, p.O)) return p;
            LayPt cA, cB;
            // The lattice vectors come from RepeatRects in the local frame and are rotated by the
            // placement angle into world directions.
            LayPattern.RepeatRects(s, out cA, out cB);
            double u = p.AngleDeg * System.Math.PI / 180.0;
            double c = System.Math.Cos(u), sn = System.Math.Sin(u);
            var A = new LayPt(cA.X * c - cA.Y * sn, cA.X * sn + cA.Y * c);
            var B = new LayPt(cB.X * c - cB.Y * sn, cB.X * sn + cB.Y * c);
            double det = A.X * B.Y - A.Y * B.X;
            // Parallel lattice vectors cannot be inverted, so the placement is returned unchanged.
            if (System.Math.Abs(det) < 1e-9) return p;
            System.Collections.Generic.IList<LayPt> target = null;
            double best = -1;
            // The target is the loop with the largest absolute area. Short or null loops are
            // skipped.
            foreach (var l in loops)
            {
                if (l == null || l.Count < 3) continue;
                double ar = System.Math.Abs(LayMath.Area(l));
                if (ar > best) { best = ar; target = l; }
            }
            if (target == null) return p;
            var near = NearestOn(target, p.O);
            var d = near - p.O;
            // The offset to the nearest boundary point is solved for lattice coordinates and
            // floored. For example, A = (100,0), B = (0,50) and d = (250,-30) give det = 5000, i =
            // floor(2.5) = 2 and j = floor(-0.6) = -1.
            int i = (int)System.Math.Floor((d.X * B.Y - d.Y * B.X) / det);
            int j = (int)System.Math.Floor((A.X * d.Y - A.Y * d.X) / det);
            // the rounded-down multiple may land off the area; try the neighbouring multiples and
            // keep the whole-cell origin on the area nearest the target
            var chosen = p.O + A * i + B * j;
            // If none of the 16 candidates lies on the area, the floored multiple is used, even
            // though it may be off the area.
            double bestErr = double.MaxValue;
            // Offsets from -1 to 2 cover the floored multiple, the ceiling one step above it, and
            // one step beyond each of those along both vectors.
            for (int di = -1; di <= 2; di++)
                for (int dj = -1; dj <= 2; dj++)
                {
                    var cand = p.O + A * (i + di) + B * (j + dj);
                    if (!OnArea(loops, cand)) continue;
                    double err = (cand - near).Length;
                    if (err < bestErr) { bestErr = err; chosen = cand; }
                }
            return new LayPlace(chosen, p.AngleDeg);
        }

        private static bool OnArea(System.Collections.Generic.IList<System.Collections.Generic.IList<LayPt>> loops, LayPt pt)
        {
            // Being within 0.5 of any loop edge counts as on the area. Otherwise the point is on
            // the area when an odd number of loops contain it, which is the same parity rule the
            // counters use.
            int depth = 0;
            foreach (var lp in loops)
            {
                if (lp == null || lp.Count < 3) continue;
                if ((NearestOn(lp, pt) - pt).Length < 0.5) return true;
                if (LayMath.Inside(lp, pt)) depth++;
            }
            return (depth & 1) == 1;
        }

        private static LayPt NearestOn(System.Collections.Generic.IList<LayPt> loop, LayPt p)
        {
            // Projects p onto each edge, including the closing edge, clamping to the segment. A
            // zero-length edge uses its start point. For example, edge (0,0) to (10,0) and p =
            // (14,3) give t clamped to 1 and q = (10,0).
            var best = loop[0]; double bestD = double.MaxValue;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i]; var e = loop[(i + 1) % loop.Count] - a;
                double l2 = e.Dot(e);
                double t = l2 > 0 ? System.Math.Max(0, System.Math.Min(1, (p - a).Dot(e) / l2)) : 0;
                var q = a + e * t;
                double d = (q - p).Length;
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        /// <summary>Origin that puts the middle of the pattern at the middle of the area.</summary>
        public static LayPt CentredOrigin(System.Collections.Generic.IList<LayPt> outer, LaySpec s, double angleDeg)
        {
            // The box centre is offset by half a module along each rotated pattern axis. For
            // example, at angle 0 with A = 200 and B = 100, the origin is the centre minus (100,
            // 50). The centre used is the bounding box's, not the outline's centroid.
            double bx0, by0, bx1, by1;
            LayMath.Bounds(outer, out bx0, out by0, out bx1, out by1);
            var m = LayPattern.Module(s);
            double u = angleDeg * System.Math.PI / 180.0;
            double cx = (bx0 + bx1) / 2, cy = (by0 + by1) / 2;
            return new LayPt(cx - (m.A / 2) * System.Math.Cos(u) + (m.B / 2) * System.Math.Sin(u),
                             cy - (m.A / 2) * System.Math.Sin(u) - (m.B / 2) * System.Math.Cos(u));
        }

        /// <summary>
        /// One piece of a <see cref="LayCount.Classify"/> call, retaining its meaning.
        /// </summary>
        public sealed class Piece
        {
            /// <summary>The area where the piece was laid</summary>
            public LayPt[] Tile;
            /// <summary>How the piece was classified: 1 full, 2 cut, 3 sliver.</summary>
            public int Kind;
            /// <summary>The size the piece was cut from; 0 outside a set.</summary>
            public int Role;
        }

        /// <summary>The kinds a <see cref="Piece"/> is classified as.</summary>
        public static class PieceKind
        {
            /// <summary>
            /// These values match the literals that Classify assigns to Piece.Kind.
            /// </summary>
            public const int Full = 1, Cut = 2, Sliver = 3;
        }

        /// <summary>
        /// Returned by one of the solver functions to explain the optimal lay
        /// </summary>
        public sealed class SolveResult
        {
            /// <summary>The actual result of the solver</summary>
            public LayPlace Best;
            /// <summary>The counts for the proposed layout</summary>
            public LayCountResult BestCount;
            /// <summary>The counts for the starting placement</summary>
            public LayCountResult StartCount;
            /// <summary>The size of the grid used to search the result</summary>
            public int N;
            /// <summary>Did the search stop before completion?</summary>
            public bool Stopped;
        }

        /// <summary>
        /// Kept width, as a fraction of the piece, below which a cut piece is a sliver.
        /// </summary>
        public const double SliverWidth = 1.0 / 3.0;

        /// <summary>
        /// Kept fraction of the face area below which a cut piece is a sliver.
        /// </summary>
        public const double SliverFace = 1.0 / 9.0;
        /// <summary>A layout estimated to lay more pieces than this is over the cap.</summary>
        public const double CountCap = 5000000;
    }
}
