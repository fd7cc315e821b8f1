using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Free-form car parks.  A layout is just the union of traps; we decompose
    /// it into maximal trapezoids by a line sweep with scanbeams at every
    /// vertex height, and join the traps back into areas with holes.
    /// </summary>
    public static class CarParkFree
    {
        private const double YTol = 0.01;

        /// <summary>Trapezoids covering the included shapes minus the excluded
        /// ones, one scanbeam per distinct vertex height.</summary>
        public static List<Trap> Traps(IList<IList<IList<LayPt>>> incl,
                                       IList<IList<IList<LayPt>>> excl)
        {
            var traps = new List<Trap>();
            int n = incl?.Count ?? 0, m = excl?.Count ?? 0;
            if (n == 0) return traps;

            // One edge list over both colours so the sweep can track parity.
            var edges = new List<Edge>();
            var ys = new List<double>();
            double ylo = double.MaxValue, yhi = double.MinValue;
            Action<IList<IList<LayPt>>, int, bool> add = (shape, owner, bound) =>
            {
                if (shape == null) return;
                foreach (var ring in shape)
                {
                    if (ring == null || ring.Count < 3) continue;
                    for (int k = 0; k < ring.Count; k++)
                    {
                        var a = ring[k];
                        var b = ring[(k + 1) % ring.Count];
                        ys.Add(a.Y);
                        // Only included shapes set the vertical range, so exclusions reaching
                        // above or below them add no scanbeam lines outside it.
                        if (bound) { ylo = Math.Min(ylo, a.Y); yhi = Math.Max(yhi, a.Y); }
                        // A horizontal edge never crosses a beam's mid height, but its vertex
                        // heights were still recorded above so beams break there.
                        if (Math.Abs(a.Y - b.Y) < 1e-9) continue;   // horizontal: no crossings
                        // Edges are stored with Y0 below Y1, which the sort by Y0, the activation
                        // test and At all rely on.
                        edges.Add(a.Y < b.Y
                            ? new Edge { X0 = a.X, Y0 = a.Y, X1 = b.X, Y1 = b.Y, Owner = owner }
                            : new Edge { X0 = b.X, Y0 = b.Y, X1 = a.X, Y1 = a.Y, Owner = owner });
                    }
                }
            };
            for (int i = 0; i < n; i++) add(incl[i], i, true);
            for (int i = 0; i < m; i++) add(excl[i], n + i, false);
            // Nothing included, or every included vertex at one height, leaves no solid area to
            // emit.
            if (ylo >= yhi) return traps;

            ys.Sort();
            var lines = new List<double>();
            foreach (var y in ys)
                if (y >= ylo - YTol && y <= yhi + YTol && (lines.Count == 0 || y - lines[lines.Count - 1] > YTol))
                    lines.Add(y);
            edges.Sort((a, b) => a.Y0.CompareTo(b.Y0));

            var parity = new bool[n + m];
            int next = 0;
            var active = new List<Edge>();
            var hits = new List<KeyValuePair<double, Edge>>();
            var crossers = new List<Edge>();
            var stack = new Stack<double[]>();   // [y0,y1,depth]

            // A scanbeam is a horizontal slab between two vertex heights, so
            // within it every edge is one straight line.  Inside the beam,
            // sort by x, walk parity, and record the intervals where the layout
            // is solid; each becomes a trapezoid.
            // The recursion can otherwise run away on near-duplicate vertices;
            // the limit is a safety net, not a quality setting.
            const int maxDepth = 12;
            for (int i = 0; i + 1 < lines.Count; i++)
            {
                double bottom = lines[i], top = lines[i + 1];
                double mid = (bottom + top) / 2;
                while (next < edges.Count && edges[next].Y0 <= mid) active.Add(edges[next++]);
                // An edge ending at or below mid cannot span this beam; the edges array is sorted
                // by Y0 only, so this removal is what retires edges.
                active.RemoveAll(e => e.Y1 <= mid);
                crossers.Clear();
                foreach (var e in active)
                    if (e.Y0 <= mid && e.Y1 >= mid) crossers.Add(e);

                stack.Clear();
                stack.Push(new[] { bottom, top, 0 });
                while (stack.Count > 0)
                {
                    var slab = stack.Pop();
                    double y0 = slab[0], y1 = slab[1], ym = (y0 + y1) / 2;
                    hits.Clear();
                    foreach (var e in crossers) hits.Add(new KeyValuePair<double, Edge>(e.At(ym), e));
                    hits.Sort((a, b) => a.Key.CompareTo(b.Key));

                    // Where two edges swap order inside the slab, cut there
                    // instead of sampling.
                    var cuts = new List<double>();
                    // Past maxDepth the slab is emitted as sampled at ym, even if edges still
                    // cross inside it.
                    if (slab[2] < maxDepth)
                        for (int k = 0; k + 1 < hits.Count; k++)
                        {
                            var a1 = hits[k].Value; var b1 = hits[k + 1].Value;
                            // Hits are sorted at ym, so a1 is left of b1 there. A positive d0 or
                            // d1 means they are in the other order at that end, so they cross
                            // inside the slab.
                            double d0 = a1.At(y0) - b1.At(y0), d1 = a1.At(y1) - b1.At(y1);
                            if (d0 <= 1e-6 && d1 <= 1e-6) continue;   // ordered at both ends
                            foreach (var seg in new[] {
                                new[] { y0, d0, ym, hits[k].Key - hits[k + 1].Key },
                                new[] { ym, hits[k].Key - hits[k + 1].Key, y1, d1 } })
                            {
                                // A half of the slab contains the crossing only where the sign of
                                // the difference changes between its ends.
                                if ((seg[1] > 1e-6) == (seg[3] > 1e-6)) continue;
                                // Linear zero of the difference. For example, d0 = 2 at y0 = 0 and
                                // -2 at ym = 1 give t = 0.5 and a cut at 0.5.
                                double t = seg[1] / (seg[1] - seg[3]);
                                double c = seg[0] + (seg[2] - seg[0]) * t;
                                // Cuts within 1e-3 of the slab ends are ignored, which stops a
                                // slab from being cut at its own boundary forever.
                                if (c > y0 + 1e-3 && c < y1 - 1e-3) cuts.Add(c);
                            }
                        }
                    if (cuts.Count > 0)
                    {
                        // Topology changed inside: recurse with finer slices.
                        cuts.Add(y0); cuts.Add(y1);
                        cuts.Sort();
                        // Pushing from the top down pops the sub-slabs bottom first, so traps come
                        // out in increasing y.
                        for (int k = cuts.Count - 2; k >= 0; k--)
                            if (cuts[k + 1] - cuts[k] > 0.0001)
                                stack.Push(new[] { cuts[k], cuts[k + 1], slab[2] + 1 });
                        continue;
                    }
                    // No crossing was found, so the x order at ym holds across the whole slab and
                    // a single set of trapezoids describes it.
                    EmitSlab(traps, hits, y0, y1, ym, parity, n);
                }
            }
            return traps;
        }

        private sealed class Edge
        {
            public double X0, Y0, X1, Y1;
            public int Owner;
            /// <summary>
            /// A near-horizontal edge returns X0 instead of dividing by almost zero.
            /// </summary>
            public double At(double y) => Y1 - Y0 < 1e-12 ? X0 : X0 + (y - Y0) * (X1 - X0) / (Y1 - Y0);
        }

        private static void EmitSlab(List<Trap> o, List<KeyValuePair<double, Edge>> xs,
                                     double y0, double y1, double ym, bool[] parity, int ni)
        {
            // incl and excl count how many owners are currently inside. The layout is solid where
            // at least one included shape is open and no excluded shape is.
            int incl = 0, excl = 0;
            Edge left = null;
            for (int i = 0; i < xs.Count; )
            {
                bool was = incl > 0 && excl == 0;
                // Cross every edge at an equal x together, so an intersection
                // inside the beam cannot open a trap of zero width at y0 and
                // flip another at y1.
                int j = i;
                while (j < xs.Count && xs[j].Key - xs[i].Key < 1e-6)
                {
                    var e = xs[j].Value;
                    // Parity is kept per owner, so a ring of one shape nested in another ring of
                    // the same shape toggles that shape out again, giving even-odd holes within a
                    // shape.
                    parity[e.Owner] = !parity[e.Owner];
                    int d = parity[e.Owner] ? 1 : -1;
                    if (e.Owner < ni) incl += d; else excl += d;
                    j++;
                }
                bool now = incl > 0 && excl == 0;
                // The first edge of a coincident group stands as the boundary for the whole group.
                var edge = xs[i].Value;
                if (!was && now) left = edge;
                else if (was && !now && left != null)
                {
                    var t = new Trap { Y0 = y0, Y1 = y1, L0 = left.At(y0), L1 = left.At(y1), R0 = edge.At(y0), R1 = edge.At(y1) };
                    // An infinitesimal overlap reads as L > R; that is never a
                    // real negative width, it is a shared boundary seen from
                    // one side, so collapse it to a sliver on the boundary.
                    if (t.L0 > t.R0) t.L0 = t.R0 = (t.L0 + t.R0) / 2;
                    if (t.L1 > t.R1) t.L1 = t.R1 = (t.L1 + t.R1) / 2;
                    // Trapezoids narrower than 0.5 at mid height are discarded.
                    if (xs[i].Key - left.At(ym) > 0.5) o.Add(t);
                    left = null;
                }
                i = j;
            }
            // The parity array is shared across slabs; resetting the owners touched here leaves it
            // all false for the next call.
            foreach (var e in xs) parity[e.Value.Owner] = false;
        }

        /// <summary>Reassemble traps into areas as the perimeter of the union:
        /// every trap side lying on another trap cancels, what is left is the
        /// boundary all round, as directed segments.  Not a planar graph walk,
        /// so it is robust to traps that overlap or merely abut.</summary>
        public static List<CarParkArea> Join(IList<Trap> traps, ICollection<double> cutAt = null)
        {
            // With cut lines given, group the traps into bands between them
            // and join each band on its own.
            if (cutAt != null && cutAt.Count > 0)
            {
                var breakAt = cutAt.OrderBy(y => y).ToList();
                var parts = new Dictionary<int, List<Trap>>();
                foreach (var t in traps)
                {
                    // The band index is the number of cut lines at or below the trap's bottom. For
                    // example, cuts at 10 and 20 put a trap with Y0 = 15 in band 1.
                    int band = breakAt.Count(y => y <= t.Y0 + 1e-6);
                    if (!parts.TryGetValue(band, out var g)) parts[band] = g = new List<Trap>();
                    g.Add(t);
                }
                var done = new List<CarParkArea>();
                foreach (var g in parts.Values)
                    done.AddRange(Join(g));
                return done;
            }

            // Emit the trap sides with a common orientation: where traps
            // share a boundary only the uncovered parts survive, which is the
            // perimeter of the union regardless of how the traps were cut or
            // in what order.  Survivors are stitched head-to-tail, turning
            // right-most at each node, so the outline follows the trap edges.
            var segs = new List<LayPt[]>();

            // Horizontal boundaries: every scanbeam line, X-fragmented
            // against what is above and below so that the segments cover the
            // whole union boundary, including edges part-way along a trap.
            var byLine = new Dictionary<double, List<double[]>[]>();
            Func<double, List<double[]>[]> lineAt = y =>
            {
                if (!byLine.TryGetValue(y, out var s)) byLine[y] = s = new[] { new List<double[]>(), new List<double[]>() };
                return s;
            };
            foreach (var t in traps)
            {
                if (t.Y1 - t.Y0 > 1e-9)
                {
                    // The right side runs upwards and the left side downwards, so every trap is
                    // traversed anticlockwise. Outer loops then have positive area and holes
                    // negative.
                    segs.Add(new[] { new LayPt(t.R0, t.Y0), new LayPt(t.R1, t.Y1) });
                    segs.Add(new[] { new LayPt(t.L1, t.Y1), new LayPt(t.L0, t.Y0) });
                }
                // Index 0 collects bottom edges of traps lying on this line and index 1 collects
                // top edges. A fragment covered by only one side is a boundary.
                if (t.R0 - t.L0 > 1e-6) lineAt(t.Y0)[0].Add(new[] { t.L0, t.R0 });
                if (t.R1 - t.L1 > 1e-6) lineAt(t.Y1)[1].Add(new[] { t.L1, t.R1 });
            }
            foreach (var kv in byLine)
            {
                double y = kv.Key;
                var up = kv.Value[0]; var down = kv.Value[1];
                // Line keys are exact doubles from trap coordinates, while matching against cut
                // lines uses a 1e-6 tolerance.
                bool cut = cutAt != null && cutAt.Any(c => Math.Abs(c - y) < 1e-6);
                var cs = new List<double>();
                foreach (var iv in up) { cs.Add(iv[0]); cs.Add(iv[1]); }
                foreach (var iv in down) { cs.Add(iv[0]); cs.Add(iv[1]); }
                cs.Sort();
                for (int i = 0; i + 1 < cs.Count; i++)
                {
                    double lo = cs[i], hi = cs[i + 1];
                    if (hi - lo < 1e-6) continue;
                    var mp = (lo + hi) / 2;
                    bool below = up.Any(iv => iv[0] <= mp && iv[1] >= mp);
                    bool above = down.Any(iv => iv[0] <= mp && iv[1] >= mp);
                    // On a cut line both sides keep their edge, so the traps
                    // either side of it stay apart.
                    if (below && (!above || cut)) segs.Add(new[] { new LayPt(lo, y), new LayPt(hi, y) });
                    // The top of a trap runs right to left, for the same reason.
                    if (above && (!below || cut)) segs.Add(new[] { new LayPt(hi, y), new LayPt(lo, y) });
                }
            }

            // Snap endpoints to nodes so chains can be walked through vertices.
            var cells = new Dictionary<Key, List<int>>();
            var nodes = new List<LayPt>();
            Func<LayPt, int> nodeOf = q =>
            {
                // Nodes are bucketed in unit grid cells. The 0.02 match tolerance is much smaller
                // than a cell, so the 3x3 neighbourhood finds any match. The first node found
                // within tolerance wins.
                long cx = (long)Math.Floor(q.X), cy = (long)Math.Floor(q.Y);
                for (long a = cx - 1; a <= cx + 1; a++)
                    for (long b = cy - 1; b <= cy + 1; b++)
                        if (cells.TryGetValue(new Key { X = a, Y = b }, out var cand))
                            foreach (var id in cand)
                                if (Math.Abs(nodes[id].X - q.X) < 0.02 && Math.Abs(nodes[id].Y - q.Y) < 0.02) return id;
                nodes.Add(q);
                var key = new Key { X = cx, Y = cy };
                if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>();
                list.Add(nodes.Count - 1);
                return nodes.Count - 1;
            };
            var a0 = new int[segs.Count]; var b0 = new int[segs.Count];
            for (int i = 0; i < segs.Count; i++) { a0[i] = nodeOf(segs[i][0]); b0[i] = nodeOf(segs[i][1]); }

            // Node adjacency, exact keys.
            var byNode = new Dictionary<int, List<int>>();
            for (int i = 0; i < segs.Count; i++)
            {
                // Segments that collapse to one node after snapping carry no direction and are
                // left out of the walk.
                if (a0[i] == b0[i]) continue;
                if (!byNode.TryGetValue(a0[i], out var l)) byNode[a0[i]] = l = new List<int>();
                l.Add(i);
            }

            var used = new bool[segs.Count];
            var loops = new List<List<LayPt>>();
            for (int start = 0; start < segs.Count; start++)
            {
                // A collapsed segment is skipped as a start because it would close immediately.
                if (used[start] || a0[start] == b0[start]) continue;
                var chain = new List<LayPt>();
                int cur = start, startNode = a0[start];
                // The guard bounds the walk to the number of segments even if the chain never
                // returns to its start.
                for (int guard = 0; guard < segs.Count + 2 && cur >= 0 && !used[cur]; guard++)
                {
                    used[cur] = true;
                    chain.Add(nodes[a0[cur]]);
                    int other = b0[cur];
                    // Reaching the start node closes the loop; the final segment's end is not
                    // added again because it equals the first point.
                    if (other == startNode) { cur = -1; break; }   // closed

                    int next = -1;
                    double best = double.MaxValue;
                    var din = segs[cur][1] - segs[cur][0];  // incoming direction
                    if (byNode.TryGetValue(other, out var conts))
                        foreach (int c in conts)
                        {
                            if (used[c]) continue;
                            var dout = segs[c][1] - segs[c][0];
                            // Both the segments and these direction vectors are
                            // coorientated, so the true continuation is the one
                            // turning right most (clockwise), ie the angle swept
                            // rather than the angle between.
                            double sweep = Math.Atan2(din.Cross(dout), din.Dot(dout));
                            // Atan2 gives a signed turn in (-π, π]. The smallest value is the most
                            // clockwise turn, which keeps the walk hugging the area at a node
                            // shared by two loops.
                            if (sweep < best) { best = sweep; next = c; }
                        }
                    if (next < 0)
                    {
                        // No exact continuation: reconnect to the nearest
                        // unused segment endpoint within a small gap, since
                        // Clipper coordinates and polygon vertices differ by
                        // rounding and routinely aren't bit-exact together.
                        var here = nodes[other];
                        // A dead end within 2 of the start is treated as closed.
                        if (CarParkGeom.Dist(here, nodes[startNode]) < 2) { cur = -1; break; }
                        long cx = (long)Math.Floor(here.X), cy = (long)Math.Floor(here.Y);
                        // The gap search looks at cells within 2 units and takes the nearest node
                        // that still has an unused outgoing segment.
                        double gap = 2;
                        for (long a = cx - 2; a <= cx + 2; a++)
                            for (long b = cy - 2; b <= cy + 2; b++)
                            {
                                if (!cells.TryGetValue(new Key { X = a, Y = b }, out var cand)) continue;
                                foreach (var id in cand)
                                {
                                    double d = CarParkGeom.Dist(nodes[id], here);
                                    if (d >= gap) continue;
                                    if (!byNode.TryGetValue(id, out var cc)) continue;
                                    foreach (int c in cc)
                                    {
                                        if (used[c]) continue;
                                        gap = d; next = c; break;
                                    }
                                }
                            }
                    }
                    cur = next;
                }
                // Fewer than three points cannot enclose any area.
                if (chain.Count < 3) continue;
                var loop = Straighten(chain);
                // Loops with an absolute area of 100 or less are dropped, both outers and holes.
                if (loop.Count >= 3 && Math.Abs(CarParkGeom.SignedArea(loop)) > 100) loops.Add(loop);
            }

            var result = new List<CarParkArea>();
            var holes = new List<List<LayPt>>();
            foreach (var loop in loops)
                if (CarParkGeom.SignedArea(loop) > 0) result.Add(new CarParkArea { Outer = loop });
                else holes.Add(loop);   // CW: a hole
            // Outers are sorted by ascending area so that FirstOrDefault below yields the smallest
            // containing outer. That is the direct parent when outers nest.
            result.Sort((a, b) => CarParkGeom.Area(a.Outer).CompareTo(CarParkGeom.Area(b.Outer)));
            foreach (var h in holes)
            {
                // Give the hole to the smallest area that holds a probe point
                // just off its longest edge.
                var probe = Inside(h);
                var owner = result.FirstOrDefault(a => CarParkGeom.InPoly(probe, a.Outer));
                // A hole whose probe lies in no outer is dropped.
                owner?.Holes.Add(h);
            }
            return result;
        }

        /// <summary>A point off the midpoint of the longest edge, at most one
        /// unit along its right-hand normal.</summary>
        private static LayPt Inside(List<LayPt> h)
        {
            int be = 0;
            double len = -1;
            for (int i = 0; i < h.Count; i++)
            {
                double d = CarParkGeom.Dist(h[i], h[(i + 1) % h.Count]);
                if (d > len) { len = d; be = i; }
            }
            var a = h[be]; var b = h[(be + 1) % h.Count];
            var mid = (a + b) * 0.5;
            // Unit direction of the longest edge; the 1e-9 floor keeps a degenerate loop from
            // dividing by zero.
            var u = (b - a) * (1.0 / Math.Max(1e-9, len));
            // The offset is one unit, or a quarter of the edge when that is shorter. For example,
            // an edge of length 2 gives an offset of 0.5, so the probe stays near the edge even on
            // small holes.
            return mid + new LayPt(u.Y, -u.X) * Math.Min(1.0, len / 4);
        }

        public static List<CarParkArea> Pieces(IList<Trap> traps)
        {
            return Pieces(traps, 0);
        }

        /// <summary>Areas per connected component of traps.  Where a component
        /// joins into an area with a hole, the component is cut at each hole's
        /// top boundary and the bands are re-joined.  Each hole costs one more
        /// level of cuts, bounded at six levels; past that the holes are
        /// dropped.</summary>
        private static List<CarParkArea> Pieces(IList<Trap> traps, int depth)
        {
            var all = new List<CarParkArea>();
            foreach (var comp in Components(traps))
            {
                // Each component is joined on its own so that unrelated pieces never share nodes
                // in the walk.
                var areas = Join(comp);
                bool hasHole = areas.Any(a => a.Holes.Count > 0);
                // At the depth limit any holes are stripped and only the outer is kept.
                if (!hasHole || depth >= 6)
                {
                    foreach (var a in areas)
                        all.Add(a.Holes.Count == 0 ? a : new CarParkArea { Outer = a.Outer });
                    continue;
                }
                // Cut at every hole boundary, not the deepest alone, snapped
                // to the nearest trap bottom of the component.
                var ys = comp.Select(t => t.Y0).Distinct().ToList();
                var cutYs = new List<double>();
                foreach (var a in areas)
                    foreach (var h in a.Holes)
                    {
                        // The topmost vertex height of the hole is what gets snapped to a cut
                        // line.
                        double top = h.Max(v => v.Y);
                        cutYs.Add(ys.OrderBy(y => Math.Abs(y - top)).First());
                    }
                cutYs = cutYs.Distinct().OrderBy(y => y).ToList();
                var groups = new Dictionary<int, List<Trap>>();
                foreach (var t in comp)
                {
                    int band = cutYs.Count(y => y <= t.Y0 + 1e-6);
                    if (!groups.TryGetValue(band, out var g)) groups[band] = g = new List<Trap>();
                    g.Add(t);
                }
                foreach (var grp in groups.Values)
                    all.AddRange(Pieces(grp, depth + 1));
            }
            return all;
        }

        /// <summary>Connected components of the trap adjacency graph: two traps
        /// are linked where one's bottom edge overlaps the other's top edge on
        /// the same scanline.</summary>
        public static List<List<Trap>> Components(IList<Trap> traps)
        {
            int t = traps.Count;
            var parent = new int[t];
            for (int i = 0; i < t; i++) parent[i] = i;
            Func<int, int> find = null;
            // Path halving keeps find close to constant time without recursion.
            find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };

            // Link traps whose boundaries overlap along a scanbeam line:
            // bottom edges on the line against top edges on the same line.
            var byY0 = new Dictionary<double, List<int>>();
            var byY1 = new Dictionary<double, List<int>>();
            for (int i = 0; i < t; i++)
            {
                if (!byY0.TryGetValue(traps[i].Y0, out var l0)) byY0[traps[i].Y0] = l0 = new List<int>();
                l0.Add(i);
                if (!byY1.TryGetValue(traps[i].Y1, out var l1)) byY1[traps[i].Y1] = l1 = new List<int>();
                l1.Add(i);
            }
            foreach (var kv in byY0)
            {
                // Keys are exact doubles. Linking relies on traps that meet at a line sharing the
                // same scanbeam value bit for bit, which holds when they come from the same Traps
                // call.
                if (!byY1.TryGetValue(kv.Key, out var top)) continue;
                var bot = kv.Value.OrderBy(i => traps[i].L0).ToList();
                top = top.OrderBy(i => traps[i].L1).ToList();
                int bi = 0, ti = 0;
                // A merge walk over both lists sorted by left x; whichever interval ends first is
                // advanced, so every overlapping pair is visited once.
                while (bi < bot.Count && ti < top.Count)
                {
                    var tb = traps[bot[bi]]; var tt = traps[top[ti]];
                    double lo = Math.Max(tb.L0, tt.L1);
                    // Touching at a single point, or overlapping by 1e-6 or less, does not link.
                    if (Math.Min(tb.R0, tt.R1) - lo > 1e-6)
                    {
                        int ra = find(bot[bi]), rb = find(top[ti]);
                        if (ra != rb) parent[ra] = rb;
                    }
                    if (tb.R0 < tt.R1) bi++; else ti++;
                }
            }
            var groups = new Dictionary<int, List<Trap>>();
            for (int i = 0; i < t; i++)
            {
                int r = find(i);
                if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<Trap>();
                g.Add(traps[i]);
            }
            return groups.Values.ToList();
        }

        /// <summary>Hit test: inside the outer boundary and not inside any
        /// hole.</summary>
        public static bool InArea(LayPt p, CarParkArea a)
        {
            if (!CarParkGeom.InPoly(p, a.Outer)) return false;
            foreach (var h in a.Holes) if (CarParkGeom.InPoly(p, h)) return false;
            return true;
        }

        /// <summary>Union of the shapes as areas with holes.</summary>
        public static List<CarParkArea> Union(IList<IList<IList<LayPt>>> shapes)
        {
            return Join(Traps(shapes, null), null);
        }

        private struct Key : IEquatable<Key>
        {
            public long X, Y;
            /// <summary>
            /// This constructor rounds to thousandths, while the grid in Join builds keys directly
            /// from floored coordinates.
            /// </summary>
            public Key(LayPt p) { X = (long)Math.Round(p.X * 1e3); Y = (long)Math.Round(p.Y * 1e3); }
            public bool Equals(Key k) => X == k.X && Y == k.Y;
            public override bool Equals(object o) => o is Key && Equals((Key)o);
            /// <summary>
            /// The shifted high words are folded in so that large coordinates still spread across
            /// hash buckets.
            /// </summary>
            public override int GetHashCode() => unchecked((int)(X * 397) ^ (int)(Y * 7919) ^ (int)(X >> 32) ^ (int)(Y >> 29));
        }

        public sealed class Trap
        {
            public double Y0, Y1, L0, L1, R0, R1;
            public double Mid => (Y0 + Y1) / 2;
            public LayPt Centre => new LayPt((L0 + L1 + R0 + R1) / 4, (Y0 + Y1) / 2);
            /// <summary>
            /// Cleaning removes the repeated corners of a trap that narrows to a point at either
            /// end.
            /// </summary>
            public List<LayPt> Poly => CarParkGeom.Clean(new List<LayPt>
            {
                new LayPt(L0, Y0), new LayPt(R0, Y0), new LayPt(R1, Y1), new LayPt(L1, Y1),
            }, 0.001);
        }

        /// <summary>Remove spurs (an adjoining edge under 0.05 long) and
        /// near-collinear vertices, iterated until stable.</summary>
        public static List<LayPt> Straighten(List<LayPt> p)
        {
            var r = CarParkGeom.Clean(p, 0.001);
            // At most 8 passes; each removal can expose a new spur or collinear run that the next
            // pass catches.
            for (int pass = 0; pass < 8; pass++)
            {
                bool removed = false;
                // Stopping at three vertices keeps at least a triangle.
                for (int i = 0; i < r.Count && r.Count > 3; i++)
                {
                    var a = r[(i - 1 + r.Count) % r.Count];
                    var b = r[i];
                    var c = r[(i + 1) % r.Count];
                    var d1 = b - a;
                    var d2 = c - b;
                    double l1 = d1.Length;
                    double l2 = d2.Length;
                    bool spur = l1 < 0.05 || l2 < 0.05;

                    // Straight: heading on, with under 0.05 of lateral
                    // deviation from the chord.
                    double dev = Math.Abs(d1.Cross(c - a)) / Math.Max(1e-9, (c - a).Length);
                    // A positive dot product excludes an edge doubling back on itself. That case
                    // counts as a spur only if an edge is short.
                    bool straight = d1.Dot(d2) > 0 && dev < 0.05;

                    if (spur || straight)
                    {
                        r.RemoveAt(i);
                        // Stepping back re-examines the vertex that has just moved into position
                        // i.
                        i--;
                        removed = true;
                    }
                }
                if (!removed) break;
            }
            return r;
        }
    }
}
